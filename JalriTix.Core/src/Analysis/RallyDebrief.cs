namespace JalriTix.Core.Analysis;

using JalriTix.Core.Telemetry;

/// <summary>One stage of the rally, as the player sees the board.</summary>
public sealed record RallyStageRow(
    int Stage, string RunId, string Location, string StageName,
    bool Finished, double? Seconds, double PenaltySeconds, int Incidents,
    double MeasuredSeconds, double EstimatedSeconds, string FocusTitle);

/// <summary>One thing the rally cost, summed across stages, in order.</summary>
public sealed record RallyCause(
    string Code, string Label,
    double Measured, double Estimated, int Count, string Article)
{
    public double Seconds => Measured + Estimated;
}

/// <summary>The coaching written for a rally, with what to work on next.</summary>
public sealed record RallyCoaching(
    IReadOnlyList<string> Paragraphs, string NextRally,
    IReadOnlyList<CoachPoint> Points)
{
    public string Text => string.Join("\n", Paragraphs.Append("Next rally: " + NextRally));
}

/// <summary>
/// Everything the rally tab shows, gathered without touching Avalonia.
/// The rally reads its stages' own reviews; it makes no measurement of
/// its own, so an old rally keeps yesterday's read of those stages.
/// </summary>
public sealed record RallyDebrief(
    string Id, string Game, string Car, DateTime StartUtc,
    int Stages, double TotalSeconds, double PenaltySeconds,
    string NotFinished, string AttemptsLine,
    IReadOnlyList<RallyStageRow> Rows,
    IReadOnlyList<RallyCause> WhereTheTimeWent,
    double Measured, double Estimated,
    RallyCoaching Coaching);

public static class RallyDebriefs
{
    public static RallyDebrief Build(Rally rally, IReadOnlyList<RallyRun> runs)
    {
        // Rally order, not whatever order the runs were handed over in.
        var ordered = runs.OrderBy(r =>
            rally.StageRunIds.ToList().IndexOf(r.Meta.Id)).ToList();

        var rows = ordered.Select((r, i) => new RallyStageRow(
            i + 1,
            r.Meta.Id,
            r.Meta.Location,
            r.Meta.Stage,
            r.Meta.Finished,
            r.Meta.Finished && r.Meta.TimeSeconds > 0
                ? r.Meta.TimeSeconds + r.Meta.PenaltySeconds
                : null,
            r.Meta.PenaltySeconds,
            r.Review.Incidents?.Count ?? 0,
            r.Review.MeasuredSeconds,
            r.Review.EstimatedSeconds,
            r.FocusTitle)).ToList();

        var causes = ordered
            .SelectMany(r => r.Review.Findings)
            .GroupBy(f => f.Row)
            .Select(g => new RallyCause(
                g.Key,
                Coach.Causes.TryGetValue(g.Key, out var c) ? c.Label : g.Key,
                g.Where(f => !f.Estimated).Sum(f => f.Seconds),
                g.Where(f => f.Estimated).Sum(f => f.Seconds),
                g.Count(),
                Coach.Causes.TryGetValue(g.Key, out var c2) ? c2.Article : null))
            .OrderByDescending(c => c.Seconds)
            .ThenBy(c => c.Code, StringComparer.Ordinal)
            .ToList();

        var metas = ordered.Select(r => r.Meta).ToList();
        int notFinished = metas.Count(m => !m.Finished);

        return new RallyDebrief(
            rally.Id, rally.Game, rally.Car, rally.StartUtc,
            Stages: rows.Count,
            TotalSeconds: Rallies.Total(metas),
            PenaltySeconds: metas.Where(m => m.Finished).Sum(m => m.PenaltySeconds),
            NotFinished: Rallies.NotFinishedLine(notFinished),
            AttemptsLine: Rallies.AttemptsLine(rally.AttemptIds.Count),
            Rows: rows,
            WhereTheTimeWent: causes,
            Measured: ordered.Sum(r => r.Review.MeasuredSeconds),
            Estimated: ordered.Sum(r => r.Review.EstimatedSeconds),
            Coaching: RallyCoach.Write(RallyCoach.FactsOf(ordered, causes)));
    }
}
