/*
 * Compares a person's recent recorded runs in one game, splitting the newest third from the runs
 * before it, and sorts the resulting figure lines into better, worse, steady and too-little
 * groups. Eligible picks and orders the recordings, RunOf flattens each run and its review into a
 * ProgressRun, and Build turns those runs into a ProgressSection. Build feeds clean runs and
 * starts through CountLine, the per-distance figures through RateLine, and habits through Tally
 * and their share of corners. NextOf then picks one thing to work on from the same newest runs and
 * habit lines. Nothing is shared between calls; every member is static and works only on its
 * arguments.
 */
using System.Globalization;
using JalriTix.Core.Telemetry;

namespace JalriTix.Core.Analysis;

/// <summary>
/// The newest third of the recent runs against the runs before them. Habit lines
/// are read by their share of corners, never by one run.
/// </summary>
public static class Progress
{
    /// <summary>
    /// Verdict strings stored on each ProgressLine; Build groups the lines into the section's four
    /// lists by comparing against exactly these values.
    /// </summary>
    public const string Better = "better";
    public const string Worse = "worse";
    public const string Steady = "steady";
    public const string TooLittle = "too-little";

    /// <summary>
    /// Line and suggestion ids; habit lines use the cause string itself as their id instead of one
    /// of these.
    /// </summary>
    public const string CleanId = "clean";
    public const string IncidentsId = "incidents";
    public const string TimeLostId = "time-lost";
    public const string StartsId = "starts";
    public const string RoadId = "road";
    public const string NoneId = "none";

    /// <summary>The surface a recording belongs to, exactly as the run recorded it.</summary>
    public static string SurfaceOf(RunMeta meta) =>
        string.IsNullOrWhiteSpace(meta.Conditions?.Surface) ? "Unrecorded" : meta.Conditions!.Surface!.Trim();

    // -- Which runs count ----------------------------------------------------

    /// <summary>
    /// The runs one game's section is built from: a recording, in this game,
    /// in the car and on the surface the person has selected, and not one they
    /// left. Newest first, the run id ordering the ties.
    /// </summary>
    public static List<RunMeta> Eligible(IEnumerable<RunMeta> all, string game, string? car, string? surface,
        AttemptIndex attempts) =>
        all.Where(m => m.Source == "recorded" && m.Game == game && !attempts.IsAbandoned(m.Id))
            .Where(m => string.IsNullOrEmpty(car) || m.Car == car)
            .Where(m => string.IsNullOrEmpty(surface) || SurfaceOf(m) == surface)
            .OrderByDescending(m => m.RecordedUtc)
            .ThenByDescending(m => m.Id, StringComparer.Ordinal)
            .ToList();

    /// <summary>One run laid flat, what the figures count from.</summary>
    public static ProgressRun RunOf(RunMeta meta, SoloReview review)
    {
        // A review with no incident list counts as zero incidents rather than failing.
        var incidents = review.Incidents ?? Array.Empty<IncidentReading>();
        // Only findings that are not estimated and whose row is an incident or a penalty add their
        // seconds to the time lost.
        var penalties = review.Findings
            .Where(f => !f.Estimated && f.Row is "incident" or "penalty")
            .Sum(f => f.Seconds);
        // Only corners whose cause is a locked brake are kept, so both lock counts passed below
        // count from that subset.
        var corners = (review.Corners ?? Array.Empty<CornerReading>())
            .Where(c => c.Cause == "brake-locked").ToList();
        // Negative distance is clamped to zero, so such a run adds nothing to the per-distance
        // totals.
        return new ProgressRun(meta.Id, meta.RecordedUtc, meta.Car, SurfaceOf(meta), Math.Max(0, meta.DistanceCovered),
            incidents.Count, penalties, review.Focus?.Causes ?? Array.Empty<CauseCount>(),
            corners.Count, corners.Count(c => CornerCauses.LockOf(c) == "turn-in"),
            review.Launch?.Verdict);
    }

    // -- Too few runs --------------------------------------------------------

    public static ProgressSection TooFewRuns(int have) =>
        new(have, 0, $"Progress shows after 8 full runs in this game. You have {have}.",
            null, null,
            Array.Empty<ProgressLine>(), Array.Empty<ProgressLine>(), Array.Empty<ProgressLine>(), Array.Empty<ProgressLine>());

    // -- The newest third against the rest -----------------------------------

    /// <param name="runs">Newest first; the newest third of them is this period.</param>
    public static ProgressSection Build(IReadOnlyList<ProgressRun> runs, int eligible,
        UnitSystem units = UnitSystem.Metric)
    {
        // Reorders newest first, with the same ordinal id tie-break as Eligible, so a caller's
        // order does not matter, then caps the list at the progress window.
        var ordered = runs
            .OrderByDescending(r => r.RecordedUtc)
            .ThenByDescending(r => r.RunId, StringComparer.Ordinal)
            .Take(CauseTuning.ProgressWindow).ToList();
        // The reported count is the eligible total when that is short, otherwise the number of
        // runs that survived the window.
        if (eligible < CauseTuning.ProgressMinRuns || ordered.Count < CauseTuning.ProgressMinRuns)
            return TooFewRuns(eligible < CauseTuning.ProgressMinRuns ? eligible : ordered.Count);

        // The newest third, rounded up: 8 runs give (8 + 2) / 3 = 3 now against 5 before, and 12
        // give 4 against 8.
        int thirds = (ordered.Count + 2) / 3;
        var now = ordered.Take(thirds).ToList();
        var before = ordered.Skip(thirds).ToList();

        var lines = new List<ProgressLine>();

        // A minimum of 1 on each side, so clean runs are judged as soon as both periods hold a
        // run.
        lines.Add(CountLine(CleanId, "Clean runs",
            now.Count(r => r.Clean), now.Count, before.Count(r => r.Clean), before.Count, 1));

        // Both distance lines are skipped entirely when either period has no distance, which keeps
        // the division below from dividing by zero.
        double nowKm = now.Sum(r => r.Metres) / 1000.0, beforeKm = before.Sum(r => r.Metres) / 1000.0;
        if (nowKm > 0 && beforeKm > 0)
        {
            // Per ten kilometres, so a rate does not hang on the distance driven.
            double beforeRate = 10 * before.Sum(r => r.Incidents) / beforeKm;
            // For example, 3 incidents over 15 km give 10 * 3 / 15 = 2.0 per ten kilometres. The
            // verdict is computed on these kilometre rates, and the unit system only changes the
            // text.
            double nowRate = 10 * now.Sum(r => r.Incidents) / nowKm;
            lines.Add(RateLine(IncidentsId, "Incidents", nowRate, beforeRate,
                CauseTuning.ProgressIncidentsPerTen,
                v => $"{Units.PerTenOf(v, units).ToString("0.0", CultureInfo.InvariantCulture)} {Units.PerTen(units)}",
                v => Units.PerTenOf(v, units).ToString("0.0", CultureInfo.InvariantCulture)));

            // Seconds lost to incidents and penalties, on the same per-ten-kilometre basis.
            double beforeLoss = 10.0 * before.Sum(r => r.IncidentSeconds) / beforeKm;
            double nowLoss = 10.0 * now.Sum(r => r.IncidentSeconds) / nowKm;
            lines.Add(RateLine(TimeLostId, "Time lost to incidents", nowLoss, beforeLoss,
                CauseTuning.ProgressSecondsPerTen,
                v => $"{Units.PerTenOf(v, units).ToString("0.0", CultureInfo.InvariantCulture)} s {Units.PerTen(units)}",
                v => $"{Units.PerTenOf(v, units).ToString("0.0", CultureInfo.InvariantCulture)} s"));
        }

        // Habits, by their share of corners in each period.
        var habitLines = new List<ProgressLine>();
        // Habits are visited in the order of CornerCauses.Habitual, and NextOf later uses that
        // same order to break ties.
        foreach (string cause in CornerCauses.Habitual)
        {
            (int nOnIt, int nOutOf) = Tally(now, cause);
            (int bOnIt, int bOutOf) = Tally(before, cause);
            // A period with no run that records the cause has a null share rather than zero.
            if (nOutOf == 0 && bOutOf == 0) continue; // neither period recorded it
            // Share of corners is the summed counted corners over the summed possible corners
            // across that period's runs.
            double? nowShare = nOutOf > 0 ? (double)nOnIt / nOutOf : null;
            double? beforeShare = bOutOf > 0 ? (double)bOnIt / bOutOf : null;
            // Showing in under one in twenty, in both periods, is no pattern, so it never earns a line.
            if ((nowShare ?? 0) < CauseTuning.ProgressHabitShown && (beforeShare ?? 0) < CauseTuning.ProgressHabitShown) continue;

            string name = StageTrend.CauseName(cause);
            // Either period below the corner minimum makes the line too little to judge, while
            // still showing both shares when both exist.
            if (nOutOf < CauseTuning.ProgressHabitMinCorners || bOutOf < CauseTuning.ProgressHabitMinCorners)
            {
                string words = nowShare is { } n && beforeShare is { } b
                    ? $"{name}: {Percent(n)} of {nOutOf} corners, against {Percent(b)} of {bOutOf} before. Too little to judge yet."
                    : name + ". Too little to judge yet.";
                habitLines.Add(new ProgressLine(cause, name, TooLittle, words, nowShare, beforeShare, null, null, null, null));
                continue;
            }
            // A fall in share past the habit threshold is better, a rise is worse, and anything
            // smaller is steady.
            double change = nowShare!.Value - beforeShare!.Value;
            string nowWords = Percent(nowShare.Value), beforeWords = Percent(beforeShare.Value);
            // The wording compares rounded percentages, so 12.4% against 12.3% reads as the same.
            string spoken = nowWords != beforeWords
                ? $"{name}: {nowWords} of corners, {(change > 0 ? "up" : "down")} from {beforeWords}."
                : name + ": " + nowWords + " of corners, the same as before.";
            habitLines.Add(new ProgressLine(cause, name,
                Past(Math.Abs(change), CauseTuning.ProgressHabitPoints) ? (change < 0 ? Better : Worse) : Steady,
                spoken, nowShare, beforeShare, null, null, null, null));
        }
        lines.AddRange(habitLines);

        // Starts judged about right, out of the starts that were judged.
        (int ok, int judged) StartTally(IEnumerable<ProgressRun> rs) => (
            rs.Count(r => r.LaunchVerdict == "about-right"),
            rs.Count(r => r.LaunchVerdict is not null and not "not-enough-starts"));
        (int nowOk, int nowJudged) = StartTally(now);
        (int beforeOk, int beforeJudged) = StartTally(before);
        // Only starts with a real verdict count, so runs with no verdict or too few starts do not
        // dilute the share.
        lines.Add(CountLine(StartsId, "Starts about right", nowOk, nowJudged, beforeOk, beforeJudged, CauseTuning.ProgressMinStarts));

        // The message is null here; only TooFewRuns fills it.
        return new ProgressSection(
            ordered.Count, now.Count,
            null,
            $"Your last {now.Count} runs against the {before.Count} before them",
            NextOf(now, habitLines),
            lines.Where(l => l.Verdict == Better).ToList(),
            lines.Where(l => l.Verdict == Worse).ToList(),
            lines.Where(l => l.Verdict == Steady).ToList(),
            lines.Where(l => l.Verdict == TooLittle).ToList());
    }

    // -- What goes to work on next ------------------------------------------

    /// <summary>Finishing clean comes first, then the habit that shows most.</summary>
    private static ProgressNext NextOf(List<ProgressRun> now, List<ProgressLine> habits)
    {
        // Runs flagged not clean are what this counts as runs with an incident.
        int dirty = now.Count(r => !r.Clean);
        // Half of them or more, with a little slack for rounding.
        if (dirty >= CauseTuning.ProgressRoadShare * now.Count - 1e-9)
            return new ProgressNext(RoadId, "Keep it on the road",
                dirty == now.Count
                    ? $"All {now.Count} of your last {now.Count} runs had an incident. Finishing clean comes first."
                    : $"{dirty} of your last {now.Count} runs had an incident. Finishing clean comes first.",
                "Drive the next run at nine tenths and aim for no incidents at all.", WorkNextWords.Articles[RoadId]);
        // Only worse or steady habits at or above the next-share threshold qualify, so too-little
        // habits and improving ones are never chosen. The highest share wins, and ties go to the
        // earlier cause in Habitual.
        var worst = habits
            .Where(l => l.Verdict is Worse or Steady && l.Now >= CauseTuning.ProgressNextShare - 1e-9)
            .OrderByDescending(l => l.Now).ThenBy(l => Array.IndexOf(CornerCauses.Habitual, l.Id)).FirstOrDefault();
        // No eligible habit gives the none id with no name, tip or article.
        if (worst is null)
            return new ProgressNext(NoneId, null, $"Nothing stands out across your last {now.Count} runs.", null, null);
        // Only the first power-too-hard cause in each run is read.
        int power = now.Sum(r => r.Causes.FirstOrDefault(c => c.Cause == "power-too-hard")?.Counted ?? 0);
        // Counts the power-too-hard corners whose evidence was wheel slip.
        int spun = now.Sum(r => { var c = r.Causes.FirstOrDefault(c => c.Cause == "power-too-hard"); return c is null || c.Evidence != "slip" ? 0 : c.Counted; });
        // Spin advice applies when slip accounts for more than half of those corners: 3 slip out
        // of 5 counts, 2 of 4 does not.
        bool spin = power > 0 && 2 * spun > power;
        // At least half the locked corners at turn-in. With no locked corners, 0 >= 0 makes this
        // true.
        bool lockAtTurnIn = 2 * now.Sum(r => r.LockedAtTurnIn) >= now.Sum(r => r.LockedCorners);
        return new ProgressNext(worst.Id, worst.Name,
            $"It showed in {Percent(worst.Now!.Value)} of your corners over your last {now.Count} runs.",
            WorkNextWords.HabitTry(worst.Id, spin, lockAtTurnIn), WorkNextWords.HabitArticle(worst.Id, spin, lockAtTurnIn));
    }

    // -- Lines ---------------------------------------------------------------

    private static ProgressLine CountLine(string id, string name, int kNow, int nNow, int kBefore, int nBefore,
        int minEachSide)
    {
        // Too little when either side is below the minimum or empty. Shares and counts are still
        // reported for any side that has runs, with null for an empty side.
        if (nNow < minEachSide || nBefore < minEachSide || nNow == 0 || nBefore == 0)
        {
            string words = nNow > 0 && nBefore > 0
                ? $"{name}: {kNow} of {nNow}, against {kBefore} of {nBefore} before. Too little to judge yet."
                : name + ". Too little to judge yet.";
            return new ProgressLine(id, name, TooLittle, words,
                nNow > 0 ? (double)kNow / nNow : null, nBefore > 0 ? (double)kBefore / nBefore : null,
                nNow > 0 ? kNow : null, nNow > 0 ? nNow : null, nBefore > 0 ? kBefore : null, nBefore > 0 ? nBefore : null);
        }
        // A higher share is better here, since both count lines count good outcomes.
        double sNow = (double)kNow / nNow, sBefore = (double)kBefore / nBefore;
        double diff = sNow - sBefore;
        // Equal shares from different counts, such as 2 of 4 against 3 of 6, get their own wording
        // instead of reading as unchanged.
        string spoken = Math.Abs(diff) >= 1e-9
            ? $"{name}: {kNow} of {nNow}, {(diff > 0 ? "up" : "down")} from {kBefore} of {nBefore}."
            : kNow == kBefore && nNow == nBefore
                ? $"{name}: {kNow} of {nNow}, the same as before."
                : $"{name}: {kNow} of {nNow}, the same share as {kBefore} of {nBefore} before.";
        return new ProgressLine(id, name, Past(Math.Abs(diff), CauseTuning.ProgressSharePoints) ? (diff > 0 ? Better : Worse) : Steady,
            spoken, sNow, sBefore, kNow, nNow, kBefore, nBefore);
    }

    /// <summary>
    /// A lower rate is better. The two formatters give the text with and without the unit.
    /// </summary>
    private static ProgressLine RateLine(string id, string name, double now, double before, double margin,
        Func<double, string> withUnit, Func<double, string> bare)
    {
        double diff = now - before;
        // A rate must move by both the absolute margin and a fraction of the earlier rate to count
        // as a change, so small earlier rates are not flagged for tiny shifts.
        bool moved = Past(Math.Abs(diff), margin) && Past(Math.Abs(diff), CauseTuning.ProgressRateShare * before);
        // Compares the displayed one-decimal strings, so differences lost to rounding read as the
        // same.
        string spoken = bare(now) != bare(before)
            ? $"{name}: {withUnit(now)}, {(diff > 0 ? "up" : "down")} from {bare(before)}."
            : name + ": " + withUnit(now) + ", the same as before.";
        return new ProgressLine(id, name, moved ? (diff < 0 ? Better : Worse) : Steady, spoken,
            now, before, null, null, null, null);
    }

    // -- The small things ----------------------------------------------------

    private static (int onIt, int outOf) Tally(IEnumerable<ProgressRun> side, string cause) =>
        side.Select(r => r.Causes.FirstOrDefault(c => c.Cause == cause))
            .Aggregate((0, 0), (t, c) => c is null ? t : (t.Item1 + c.Counted, t.Item2 + c.Possible));

    /// <summary>
    /// Compares with a 1e-9 allowance, so a change that equals the margin except for floating-point
    /// error still counts as passing it.
    /// </summary>
    private static bool Past(double change, double margin) => change >= margin - 1e-9;

    private static string Percent(double share)
    {
        // Rounds halves away from zero, so a share of 0.125 shows as 13%.
        double whole = Math.Round(100 * share, MidpointRounding.AwayFromZero);
        return whole.ToString("0", CultureInfo.InvariantCulture) + "%";
    }
}
