using JalriTix.Core.Telemetry;

namespace JalriTix.Core.Analysis;

public sealed record Rally(
    string Id, string Game, string Car, DateTime StartUtc,
    IReadOnlyList<string> StageRunIds, IReadOnlyList<string> AttemptIds)
{
    public int Stages => StageRunIds.Count;

    public int StageNumber(string runId) => StageRunIds.ToList().IndexOf(runId) + 1;
}

/// Rallies, found rather than raced: the recordings of one game and car that run close together in
/// time.
public static class Rallies
{
    /// Walks the recorded runs in time order and chains those of the same game and car. A run joins
    /// the chain when it started within thirty minutes of the previous run's start, or of that run's
    /// end (as reported, else its start plus its time). A chain becomes a rally when it holds at
    /// least two stages that were not abandoned, on at least two different stages; abandoned
    /// attempts in the chain are kept beside them.
    public static List<Rally> Find(IEnumerable<RunMeta> all, AttemptIndex attempts,
        Func<RunMeta, DateTime?> endOf)
    {
        var gap = TimeSpan.FromMinutes(CauseTuning.RallyGapMinutes);
        var rallies = new List<Rally>();
        var chain = new List<RunMeta>();

        void End()
        {
            var stages = chain.Where(m => !attempts.IsAbandoned(m.Id)).ToList();
            if (stages.Count >= 2 && stages.Select(m => m.StageKey).Distinct().Count() >= 2)
                rallies.Add(new Rally(stages[0].Id, stages[0].Game, stages[0].Car, chain[0].RecordedUtc,
                    stages.Select(m => m.Id).ToList(),
                    chain.Where(m => attempts.IsAbandoned(m.Id)).Select(m => m.Id).ToList()));
            chain.Clear();
        }

        bool Join(RunMeta before, RunMeta next)
        {
            if (next.Game != before.Game || next.Car != before.Car) return false;
            if (next.RecordedUtc - before.RecordedUtc <= gap) return true;
            var ended = endOf(before) ?? before.RecordedUtc.AddSeconds(Math.Max(0, before.TimeSeconds));
            return next.RecordedUtc - ended <= gap;
        }

        foreach (var m in all.Where(m => m.Source == "recorded").OrderBy(m => m.RecordedUtc).ThenBy(m => m.Id,
            StringComparer.Ordinal))
        {
            if (chain.Count > 0 && !Join(chain[^1], m)) End();
            chain.Add(m);
        }
        End();
        return rallies;
    }

    public static Rally? Of(IEnumerable<Rally> rallies, string runId) =>
        rallies.FirstOrDefault(r => r.StageRunIds.Contains(runId) || r.AttemptIds.Contains(runId));

    // The lines themselves. Singular and plural agree ("1 stage" too, not only a pair); for the
    // not-finished and attempt lines a zero count is no line.
    public static string StagesLine(int stages) => stages == 1 ? "1 stage" : $"{stages} stages";
    public static string? NotFinishedLine(int n) => n switch { 0 => null, 1 => "1 stage not finished", _ => $"{n} stages not finished" };
    public static string? AttemptsLine(int n) => n switch { 0 => null, 1 => "1 abandoned attempt", _ => $"{n} abandoned attempts" };

    /// The rally's total: its finished stages' times and their own penalty.
    public static double Total(IEnumerable<RunMeta> stages) => stages
        .Where(m => m.Finished && m.TimeSeconds > 0)
        .Sum(m => m.TimeSeconds + m.PenaltySeconds);
}
