using System.Globalization;
using JalriTix.Core.Telemetry;

namespace JalriTix.Core.Analysis;

/// <summary>
/// How one driver's runs at one stage in one car have changed: the runs are laid on the stage's own
/// sections (<see cref="StageHistoryBuilder"/>) and the newest run is held against the runs before it.
/// </summary>
public static class StageTrend
{
    /// <summary>The other runs of the view's game, stage and car, by the same driver, that were not
    /// given up; oldest first.</summary>
    public static IEnumerable<RunMeta> SameStageRuns(IEnumerable<RunMeta> all, RunMeta view, AttemptIndex attempts)
        => all.Where(m => m.Id != view.Id && m.Game == view.Game && Attempts.GroupOf(m) == Attempts.GroupOf(view)
                && !attempts.IsAbandoned(m.Id))
            .OrderBy(m => m.RecordedUtc).ThenBy(m => m.Id, StringComparer.Ordinal);

    /// <summary>A stage time as M:SS.t.</summary>
    public static string StageTime(double seconds) => Briefing.Time(seconds);

    /// <summary>The name a corner cause is shown under.</summary>
    public static string CauseName(string cause) => Coach.Causes[CornerCauses.RowOf(cause)].Label;

    /// <summary>
    /// The trend of one stage and car from its runs, oldest first, each with its review; the last run is
    /// the one looked at. The stage's sections come from the newest finished run.
    /// </summary>
    public static TrendFacts Build(IReadOnlyList<(Run Run, SoloReview Review)> runsOldestFirst)
    {
        var window = runsOldestFirst.TakeLast(CauseTuning.TrendWindow).ToList();
        var layout = new StageHistoryBuilder(window.LastOrDefault(w => w.Run.Meta.Finished).Run ?? window[^1].Run);
        foreach (var w in window)
            layout.Add(w.Run);
        // The layout is laid out at one metre a sample.
        var zones = layout.Zones.Select(z => new TrendZone(z.Index, z.Name, z.Start, z.End,
            z.Corner?.Apex ?? (z.Start + z.End) / 2.0, z.Corner is not null, z.Corner?.Severity)).ToList();
        var runs = window.Select(w =>
        {
            var m = w.Run.Meta;
            var incidents = w.Review.Incidents ?? Array.Empty<IncidentReading>();
            var launch = w.Review.Launch is { Counts: true } l ? l : null;
            return new TrendRun(m.Id, m.RecordedUtc, m.Finished && m.TimeSeconds > 0, m.TimeSeconds + m.PenaltySeconds,
                incidents.Count, incidents.Select(i => i.Metres).ToList(),
                incidents.Where(i => i.Kind is "stop" or "reset" or "near-stop").Select(i => i.Metres).ToList(),
                w.Review.Focus?.Causes ?? Array.Empty<CauseCount>(), w.Review.Focus?.Focus,
                zones.Select(z => layout.SectionSeconds(m.Id, z.Index)).ToList(), m.DistanceCovered,
                incidents.Select(i => i.LeadUp).ToList(), launch?.Lost, launch?.Verdict);
        }).ToList();
        return Facts(runs, zones);
    }

    /// <summary>
    /// The trend from runs already laid flat, oldest first; the last is the run looked at, the ones
    /// before it (up to <see cref="CauseTuning.TrendWindow"/> in all) are what it is held against.
    /// </summary>
    public static TrendFacts Facts(IReadOnlyList<TrendRun> runsOldestFirst, IReadOnlyList<TrendZone> zones)
    {
        var window = runsOldestFirst.TakeLast(CauseTuning.TrendWindow).ToList();
        var now = window[^1];
        var before = window.Take(window.Count - 1).ToList();
        var items = new List<TrendItem>();

        // Time: against the earlier finished runs' average; a best needs more than one run to beat.
        string? change = null;
        double gap = 0;
        var times = before.Where(r => r.Finished).Select(r => r.TimeSeconds).ToList();
        if (now.Finished && times.Count > 0)
        {
            gap = Math.Abs(now.TimeSeconds - times.Average());
            change = times.Count > 1 && now.TimeSeconds < times.Min() ? "best"
                : !Past(gap, CauseTuning.TrendTimeShare * times.Average()) ? "steady"
                : now.TimeSeconds < times.Average() ? "quicker" : "slower";
        }

        double incidentsBefore = before.Count > 0 ? before.Average(r => r.Incidents) : 0;
        if (before.Count > 0 && Past(Math.Abs(now.Incidents - incidentsBefore), CauseTuning.TrendIncidents))
            items.Add(new TrendItem("incidents", "incidents", "Incidents", "incidents", incidentsBefore, now.Incidents));

        // A habit moves when it shows in enough more or fewer corners, and in a big enough share of them.
        foreach (var cause in CornerCauses.Habitual)
        {
            var mine = now.Causes.FirstOrDefault(c => c.Cause == cause);
            var earlier = before.Select(r => r.Causes.FirstOrDefault(c => c.Cause == cause))
                .OfType<CauseCount>().Where(c => c.Possible > 0).ToList();
            if (mine is not { Possible: > 0 } || earlier.Count == 0)
                continue;
            double counted = earlier.Average(c => c.Counted);
            double share = (double)earlier.Sum(c => c.Counted) / earlier.Sum(c => c.Possible);
            if (Past(Math.Abs(mine.Counted - counted), CauseTuning.TrendCauseCorners)
                && Past(Math.Abs((double)mine.Counted / mine.Possible - share), CauseTuning.TrendCauseShare))
                items.Add(new TrendItem("cause", cause, CauseName(cause), TrendCoach.HabitPhrase(cause), counted, mine.Counted));
        }

        // A corner moves on clean passes only: a pass with an incident in it is about the incident.
        double? Clean(TrendRun r, TrendZone z) => r.Sections.ElementAtOrDefault(z.Index) is { } s
            && !r.IncidentMetres.Any(m => In(m, z)) ? s : null;
        foreach (var z in zones.Where(z => z.IsCorner))
        {
            var passes = before.Select(r => Clean(r, z)).OfType<double>().ToList();
            if (Clean(now, z) is not { } mine || passes.Count == 0)
                continue;
            double usual = passes.Average(), moved = Math.Abs(mine - usual);
            if (Past(moved, CauseTuning.TrendCornerSeconds) && Past(moved, CauseTuning.TrendCornerShare * usual))
                items.Add(new TrendItem("corner", z.Index.ToString(CultureInfo.InvariantCulture), z.Name, z.Name,
                    usual, mine, z.StartMetres, z.EndMetres));
        }

        var launches = before.Select(r => r.LaunchLost).OfType<double>().ToList();
        if (now.LaunchLost is { } lost && launches.Count > 0
            && Past(Math.Abs(lost - launches.Average()), CauseTuning.LaunchTrendSeconds))
            items.Add(new TrendItem("launch", "launch", "Launch", "launch", launches.Average(), lost));

        // Biggest moves first, at most a list's worth of each kind.
        List<TrendItem> Side(bool better) => items.Where(i => i.Now < i.Before == better)
            .GroupBy(i => i.Kind).SelectMany(g => g.OrderByDescending(i => Math.Abs(i.Now - i.Before))
                .Take(CauseTuning.TrendListMax)).ToList();

        // A trouble spot: a corner with an incident in enough of the runs, with the lead-up its incidents share.
        var trouble = zones.Where(z => z.IsCorner)
            .Select(z => new TroubleSpot(z, window.Count(r => r.IncidentMetres.Any(m => In(m, z))),
                TrendCoach.SharedLeadUp(window.SelectMany(r => r.IncidentMetres
                    .Select((m, i) => (m, LeadUp: r.IncidentLeadUps?.ElementAtOrDefault(i)))
                    .Where(x => In(x.m, z)).Select(x => x.LeadUp!)))))
            .Where(t => t.Runs >= CauseTuning.TroubleMinRuns && Past(t.Runs, CauseTuning.TroubleMinShare * window.Count))
            .OrderByDescending(t => t.Runs).Take(CauseTuning.TroubleMax).ToList();

        // A habit keeps coming up when this run has it and enough of the earlier runs had it too.
        var keeps = CornerCauses.Habitual
            .Where(c => now.Causes.Any(n => n.Cause == c && n.Habit))
            .Select(c => (Cause: c, Earlier: before.Count(r => r.Causes.Any(n => n.Cause == c && n.Habit))))
            .Where(k => k.Earlier >= CauseTuning.KeepsMinEarlier && Past(k.Earlier, CauseTuning.KeepsShareOfEarlier * before.Count))
            .OrderByDescending(k => k.Earlier).FirstOrDefault();

        // The same launch verdict again and again, said only when no habit keeps coming up.
        string? keepsLaunch = null;
        int launchRuns = 0;
        if (keeps.Cause is null && now.LaunchVerdict is { } verdict and not (LaunchVerdicts.AboutRight or LaunchVerdicts.NotEnough))
        {
            launchRuns = window.Count(r => r.LaunchVerdict == verdict);
            if (launchRuns > 1 && Past(launchRuns, CauseTuning.LaunchKeepsShare * window.Count))
                keepsLaunch = verdict;
        }

        return new TrendFacts(window.Count, change, gap, now.Finished, incidentsBefore, now.Incidents,
            Side(true), Side(false), trouble, keeps.Cause, keeps.Cause is null ? 0 : keeps.Earlier + 1, zones,
            now.Causes.FirstOrDefault(c => c.Cause == CornerCauses.TooHard)?.Evidence, now.LaunchVerdict,
            keepsLaunch, keepsLaunch is null ? 0 : launchRuns);
    }

    /// <summary>The trouble spots as the pre-stage briefing names them.</summary>
    public static IReadOnlyList<TrendSpot> Spots(TrendFacts facts, UnitSystem unit)
        => facts.Trouble.Select(t => new TrendSpot(t.Zone.Name, Units.WriteDistance(t.Zone.ApexMetres, unit, 2),
            t.Zone.ApexMetres, t.LeadUp)).ToList();

    private static bool In(double metres, TrendZone z) => metres >= z.StartMetres && metres < z.EndMetres;

    private static bool Past(double change, double margin) => change >= margin - 1e-9;
}
