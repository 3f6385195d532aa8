using System;
using System.Collections.Generic;
using System.Linq;
using JalriTix.Core.Telemetry;

namespace JalriTix.Core.Analysis;

// The one place that says whether a run was an attempt that never came off.
public static class Attempts
{
    // A quarter of the stage, capped at 2 km, so a short stage isn't held to the
    // distance a long one sets. 2 km when the stage length isn't known.
    public static double Threshold(RunMeta meta) =>
        meta.StageLength > 0 ? Math.Min(CauseTuning.AbandonedMetres, meta.StageLength * CauseTuning.AbandonedShare) : CauseTuning.AbandonedMetres;

    // The same test for a single run, from the distance it reached.
    public static bool IsAbandoned(RunMeta meta, double reachedMetres) =>
        !meta.Finished && reachedMetres < Threshold(meta);

    // What the meta alone can say: false for a finished run, true for one that stopped
    // short, and null when it can't tell.
    public static bool? FromMeta(RunMeta meta)
    {
        if (meta.Finished) return false;
        return meta.DistanceCovered < Threshold(meta) ? true : null;
    }

    // The most of a stage this recording covered before it was first reset.
    public static double Reached(Run run)
    {
        var distance = run[Ch.Distance];
        var time = run[Ch.Time];
        var firstReset = Incidents.Detect(run, UnitSystem.Metric)
            .Where(i => i.Kind == "reset")
            .Select(i => i.Time)
            .DefaultIfEmpty(double.MaxValue)
            .Min();

        double reached = 0;
        for (var k = 0; k < distance.Length; k++)
            if (time[k] < firstReset && distance[k] > reached)
                reached = distance[k];
        return reached;
    }

    // The latest run that wasn't an attempt, or the latest run of all if every one was.
    public static RunMeta? LastStage(IEnumerable<RunMeta> runs, AttemptIndex attempts)
    {
        var newestFirst = runs.OrderByDescending(m => m.RecordedUtc).ToList();
        return newestFirst.FirstOrDefault(m => !attempts.IsAbandoned(m.Id)) ?? newestFirst.FirstOrDefault();
    }

    // How many attempts were recorded after the given finished run.
    public static int Since(IEnumerable<RunMeta> runs, RunMeta last, AttemptIndex attempts) =>
        attempts.IsAbandoned(last.Id)
            ? 0
            : runs.Count(m => m.RecordedUtc > last.RecordedUtc && attempts.IsAbandoned(m.Id));

    internal static string GroupOf(RunMeta m) =>
        $"{m.StageKey}\u0001{m.Car}\u0001{(m.Source == "imported" ? "i:" + m.Driver : "own")}";

    // Runs are grouped by stage, car and whose they are, then walked oldest first.
    public static AttemptIndex Index(IEnumerable<RunMeta> all, Func<RunMeta, bool> isAbandoned)
    {
        var abandoned = new HashSet<string>();
        var streakOf = new Dictionary<string, string>();
        var streaks = new Dictionary<string, List<string>>();
        var after = new Dictionary<string, int>();

        foreach (var group in all.GroupBy(GroupOf))
        {
            List<string>? streak = null;
            var streakId = "";
            foreach (var run in group.OrderBy(m => m.RecordedUtc).ThenBy(m => m.Id, StringComparer.Ordinal))
            {
                if (isAbandoned(run))
                {
                    abandoned.Add(run.Id);
                    if (streak is null)
                    {
                        streak = [];
                        streakId = run.Id;
                        streaks[run.Id] = streak;
                    }
                    streakOf[run.Id] = streakId;
                    streak.Add(run.Id);
                }
                else
                {
                    if (streak is { Count: > 0 })
                        after[run.Id] = streak.Count;
                    streak = null;
                }
            }
        }
        return new(abandoned, streakOf, streaks, after);
    }
}

// Everything the index needs, derived once: which runs were attempts, which unbroken
// sequences of them there are, and how many attempts came right before each finished run.
public sealed class AttemptIndex
{
    private readonly HashSet<string> _abandoned;
    private readonly Dictionary<string, string> _streakOf;
    private readonly Dictionary<string, List<string>> _streaks;
    private readonly Dictionary<string, int> _after;

    internal AttemptIndex(HashSet<string> abandoned, Dictionary<string, string> streakOf,
        Dictionary<string, List<string>> streaks, Dictionary<string, int> after)
    {
        _abandoned = abandoned;
        _streakOf = streakOf;
        _streaks = streaks;
        _after = after;
    }

    public static AttemptIndex Empty { get; } = new([], [], [], []);

    // How many runs were attempts.
    public int Count => _abandoned.Count;

    public bool IsAbandoned(string runId) => _abandoned.Contains(runId);

    // The id of the sequence a run belongs to - the first attempt in it - or null
    // when the run wasn't an attempt.
    public string? StreakOf(string runId) => _streakOf.GetValueOrDefault(runId);
    public int StreakLength(string streakId) => _streaks.TryGetValue(streakId, out var ids) ? ids.Count : 0;

    // How many attempts went with no finished stage between them and this one - the four
    // spins before the 44 m stop, say. Not a count of how often the stage has been run.
    public int AfterAttempts(string runId) => _after.GetValueOrDefault(runId);
}
