/*
 * Builds learned slip profiles, one per game, car, surface and surface-state key, from per-run
 * slip facts. Build groups the facts by key, keeps the newest runs of each group and hands them to
 * BuildOne. BuildOne pools exit, braking, deceleration, full-throttle, locking and launch data,
 * each through its own learner. Every learner ends in Limit, which grades the result as learning,
 * early or settled and says how much more data is needed.
 */
using JalriTix.Core.Telemetry;

namespace JalriTix.Core.Analysis;

/// <summary>
/// Every Learned field except Launch is null when no run in the group slipped. SlipReason is set
/// only in that case. Driven defaults to null.
/// </summary>
public sealed record SlipProfile(
    string Game,
    string Car,
    string Surface,
    string SurfaceState,
    int Runs,
    int RunsWithSlip,
    string SlipReason,
    IReadOnlyDictionary<string, Learned<SlipLevel>> ExitSlip,
    Learned<PowerBand> Power,
    IReadOnlyDictionary<string, Learned<BrakingLevel>> BrakingSlip,
    Learned<DecelLevel> StrongestDecel,
    Learned<BrakingFinding> Locking,
    Learned<LaunchLevel> Launch,
    string Driven = null)
{
    /// <summary>
    /// Labels that LockedAgainst gives a braking finding.
    /// </summary>
    public const string LockedMore = "locked-slowed-more";
    public const string LockedLess = "locked-slowed-less";
    public const string LockedSame = "about-the-same";
    public const string NoLockUps = "no-lock-ups";
    /// <summary>
    /// Labels for how launch wheel slip relates to launch time.
    /// </summary>
    public const string MoreSpinSlower = "more-spin-slower";
    public const string MoreSpinQuicker = "more-spin-quicker";
    public const string NoClearLink = "no-clear-link";

    /// <summary>
    /// A missing surface becomes "Unrecorded" and a missing surface state becomes an empty string,
    /// so runs without conditions still get a stable key.
    /// </summary>
    public static string KeyOf(RunMeta meta) => KeyOf(meta.Game, meta.Car, SurfaceOf(meta), meta.Conditions?.SurfaceState?.Trim() ?? "");

    /// <summary>
    /// Fields are joined with '|' in a fixed order, so the key depends on which argument is passed
    /// in each position.
    /// </summary>
    public static string KeyOf(string game, string car, string surface, string state) => $"{game}|{car}|{surface}|{state}";

    public static string SurfaceOf(RunMeta meta)
    {
        if (!string.IsNullOrWhiteSpace(meta.Conditions?.Surface)) return meta.Conditions.Surface.Trim();
        return "Unrecorded";
    }

    /// <summary>
    /// The comparison is exact and ordinal, so only runs whose Source is exactly "recorded" count.
    /// </summary>
    public static bool Counts(RunMeta meta) => meta.Source == "recorded";

    public static Dictionary<string, SlipProfile> Build(IEnumerable<SlipRunFacts> runs)
    {
        var result = new Dictionary<string, SlipProfile>();
        foreach (var group in runs.GroupBy(f => f.Key))
        {
            // Newest runs come first, and RunId in ordinal order breaks ties in time, so the same
            // input always keeps the same subset.
            var kept = group.OrderByDescending(f => f.RecordedUtc).ThenBy(f => f.RunId, StringComparer.Ordinal).Take(CauseTuning.ProfileNewestRuns).ToList();
            result[group.Key] = BuildOne(kept);
        }
        return result;
    }

    private static SlipProfile BuildOne(List<SlipRunFacts> runs)
    {
        var first = runs[0];
        var slipped = runs.Where(r => r.HasSlip).ToList();
        // A reason is recorded only when nothing slipped: the first non-null SlipReason among the
        // kept runs, or "not-available".
        var reason = slipped.Count > 0 ? null : runs.Select(r => r.SlipReason).FirstOrDefault(r => r != null) ?? "not-available";
        // Launch is learned from every kept run, not only from runs that slipped, so it survives
        // the early return below.
        var launch = LearnLaunch(runs);
        if (slipped.Count == 0) return new SlipProfile(first.Game, first.Car, first.Surface, first.SurfaceState, runs.Count, 0, reason, null, null, null, null, null, launch);
        var exits = ByGrade(slipped.SelectMany(r => r.Exits.Select(e => (Grade: e.Severity, RunId: r.RunId, Value: (double?)e.MedianSlip))),
            v => new SlipLevel(Round(ProfileMath.Median(v), 4)));
        var brakings = slipped.SelectMany(r => r.Brakings.Where(b => b.Front != null).Select(b => (b.Severity, r.RunId, b.Front))).ToList();
        // If any slipped run carries a rear mark, rear braking slip is not pooled at all, and the
        // mark is passed on in its place.
        var rearMark = slipped.Select(r => r.RearMark).FirstOrDefault(m => m != null);
        List<(string Grade, string RunId, double? Value)> rears = rearMark == null
            ? slipped.SelectMany(r => r.Brakings.Where(b => b.Rear != null).Select(b => (b.Severity, r.RunId, b.Rear))).ToList()
            : new();
        var brakingSlip = ByGrade(brakings, v => new SlipLevel(Round(ProfileMath.Median(v), 4)));
        var rearSlip = ByGrade(rears, v => new SlipLevel(Round(ProfileMath.Median(v), 4)));
        var braking = new Dictionary<string, Learned<BrakingLevel>>();
        foreach (var grade in DriverProfiler.SeverityOrder)
        {
            brakingSlip.TryGetValue(grade, out var slip);
            rearSlip.TryGetValue(grade, out var rear);
            if (slip == null && rear == null) continue;
            // The front result decides the state, basis and remaining need. The rear result
            // decides them only for a grade that has no front corners.
            var status = slip ?? rear;
            // A rear value is added only when the rear result is itself ready, even if the front
            // result is ready.
            var summary = status.Ready
                ? new BrakingLevel(slip?.Value?.Slip, rear != null && rear.Ready ? rear.Value.Slip : null, rearMark)
                : null;
            braking[grade] = new Learned<BrakingLevel>(status.State, summary, status.Basis, status.StillNeeded, status.NeededOf);
        }
        var decels = slipped.SelectMany(r => r.Decels.Select(d => (RunId: r.RunId, Value: d))).ToList();
        // The strongest deceleration is the 90th percentile of every corner's value, rounded to
        // three places. Its run count is the number of distinct runs that gave at least one value.
        var strongest = Limit(decels.Select(d => d.RunId).Distinct().Count(), decels.Count, "corners", CauseTuning.ProfileCornersEarly, CauseTuning.ProfileCornersSettled,
            () => new DecelLevel(Round(CornerCauses.Percentile(decels.Select(d => d.Value).ToList(), 0.9), 3)),
            new ProfileBasis(decels.Select(d => d.RunId).Distinct().Count(), decels.Count, 0, 0), runsEarly: CauseTuning.ProfileRunsEarly, runsSettled: CauseTuning.ProfileRunsSettled);
        var power = LearnPower(slipped);
        var locking = LearnLocking(slipped, rearMark);
        // The most common drivetrain among slipped runs wins, and an ordinal comparison breaks
        // ties. Runs with no recorded value are ignored.
        var driven = slipped.Where(r => r.Driven != null).GroupBy(r => r.Driven)
            .OrderByDescending(g => g.Count()).ThenBy(g => g.Key, StringComparer.Ordinal).Select(g => g.Key).FirstOrDefault();
        return new SlipProfile(first.Game, first.Car, first.Surface, first.SurfaceState,
            runs.Count, slipped.Count, null, exits, power, braking, strongest, locking, launch, driven);
    }

    /// <summary>Slip per grade. A grade with fewer than six corners of its own also takes
    /// the corners of the grades beside it.</summary>
    private static Dictionary<string, Learned<TLevel>> ByGrade<TLevel>(
        IEnumerable<(string Grade, string RunId, double? Value)> corners,
        Func<List<double>, TLevel> summary) where TLevel : class
    {
        var order = DriverProfiler.SeverityOrder;
        // Corners with no value are dropped before pooling, so they count toward neither the
        // amount nor the runs.
        var pools = corners.Where(c => c.Value != null).ToLookup(c => c.Grade, c => (c.RunId, c.Value));
        var result = new Dictionary<string, Learned<TLevel>>();
        for (var i = 0; i < order.Length; i++)
        {
            var own = pools[order[i]].ToList();
            if (own.Count == 0) continue;
            var pool = own;
            // Example: a grade with 4 corners whose lower neighbour has 3 and upper neighbour has
            // 5 is judged on all 12. The borrowed corners stay in their own grades' pools as well.
            if (own.Count < 6)
            {
                pool = new List<(string, double?)>();
                pool.AddRange(own);
                pool.AddRange(i > 0 ? pools[order[i - 1]] : Array.Empty<(string, double?)>());
                pool.AddRange(i + 1 < order.Length ? pools[order[i + 1]] : Array.Empty<(string, double?)>());
            }
            // The run count is the number of distinct runs in the pool. With runsEarly at 1, one
            // run is enough to leave learning once the corner amount is met.
            var distinct = pool.Select(c => c.RunId).Distinct().Count();
            var basis = new ProfileBasis(distinct, pool.Count, 0, 0);
            result[order[i]] = Limit(distinct, pool.Count, "corners", CauseTuning.ProfileCornersEarly, CauseTuning.ProfileCornersSettled,
                () => summary(pool.Select(c => c.Value!.Value).ToList()), basis, runsEarly: 1, runsSettled: CauseTuning.ProfileRunsSettled);
        }
        return result;
    }

    // The two-part gate: learning until both the amount and the runs reach the early marks,
    // early until they reach the settled ones.
    private static Learned<T> Limit<T>(int runs, int amount, string of, int early, int settled,
        Func<T> value, ProfileBasis basis, int runsEarly = CauseTuning.ProfileRunsEarly, int runsSettled = CauseTuning.ProfileRunsSettled) where T : class
    {
        // Checks go in a fixed order, amount before runs and early marks before settled. The first
        // unmet mark is the one reported, with how many of that unit are still needed. Example:
        // early 20 and amount 12 give learning, still needing 8 of the given unit.
        if (amount < early) return new Learned<T>("learning", null, basis, early - amount, of);
        if (runs < runsEarly) return new Learned<T>("learning", null, basis, runsEarly - runs, "runs");
        // The value delegate runs only for the early and settled states, so a learner never
        // computes a summary from too little data.
        if (amount < settled) return new Learned<T>("early", value(), basis, settled - amount, of);
        if (runs < runsSettled) return new Learned<T>("early", value(), basis, runsSettled - runs, "runs");
        return new Learned<T>("settled", value(), basis, 0, null);
    }

    private static Learned<PowerBand> LearnPower(List<SlipRunFacts> runs)
    {
        var tally = PowerTally.Sum(runs.Select(r => r.Power));
        var bands = tally.Bands(SlipRunFacts.PowerEdges);
        var amount = tally.UsableSamples;
        var sufficient = bands.Count(b => b.Samples >= CauseTuning.ProfileBinMinSamples);
        var basis = new ProfileBasis(runs.Count(r => r.Power.Samples > 0), 0, 0, amount);
        // When there are enough samples but too few bands hold ProfileBinMinSamples each, the
        // result stays learning and counts the missing bands, not samples.
        if (sufficient < CauseTuning.ProfilePowerBandsEarly && amount >= CauseTuning.ProfilePowerSamplesEarly) return new Learned<PowerBand>("learning", null, basis, CauseTuning.ProfilePowerBandsEarly - sufficient, "slip bands");
        return Limit(runs.Count(r => r.Power.Samples > 0), amount, "full-throttle samples", CauseTuning.ProfilePowerSamplesEarly, CauseTuning.ProfilePowerSamplesSettled, () =>
        {
            var usableBands = bands.Where(b => b.Samples >= CauseTuning.ProfileBinMinSamples).ToList();
            // The best band is the usable band with the highest AgainstCellG.
            var best = usableBands.MaxBy(b => b.AgainstCellG)!;
            // overOnly is true when some usable band starting at or above the best band's upper
            // edge falls short of the best band by at least ProfileBandFallG.
            var overOnly = usableBands.Any(b => b.From >= best.To && b.AgainstCellG <= best.AgainstCellG - CauseTuning.ProfileBandFallG);
            // Cells are sorted by gear and speed.
            var cells = tally.Cells.Where(kv => kv.Value.N >= CauseTuning.ProfileBinMinSamples)
                .Select(kv => new PowerCell(kv.Key.Grid, kv.Key.Car, kv.Value.N, Round(kv.Value.Sum / kv.Value.N, 4)))
                .OrderBy(c => c.Gear).ThenBy(c => c.SpeedCell).ToList();
            return new PowerBand(best.From, best.To, overOnly, bands, cells);
        }, basis, runsEarly: CauseTuning.ProfileRunsEarly, runsSettled: CauseTuning.ProfileRunsSettled);
    }

    private static Learned<BrakingFinding> LearnLocking(List<SlipRunFacts> runs, string rearMark)
    {
        // Only the front tally sets the amount and the run count. The rear tally is compared for a
        // finding only when there is no rear mark.
        var front = PowerTally.Sum(runs.Select(r => r.BrakingFront));
        var rear = PowerTally.Sum(runs.Select(r => r.BrakingRear));
        var amount = front.UsableSamples;
        var runsWith = runs.Count(r => r.BrakingFront.Samples > 0);
        var basis = new ProfileBasis(runsWith, 0, 0, amount);
        return Limit(runsWith, amount, "braking samples", CauseTuning.ProfileBrakingSamplesEarly, CauseTuning.ProfileBrakingSamplesSettled,
            () => new BrakingFinding(LockedAgainst(front), rearMark == null ? LockedAgainst(rear) : null, rearMark), basis, runsEarly: CauseTuning.ProfileRunsEarly, runsSettled: CauseTuning.ProfileRunsSettled);
    }

    /// <summary>Compares the last braking band with the highest of the earlier bands that
    /// hold at least thirty samples.</summary>
    internal static LockFinding LockedAgainst(PowerTally t)
    {
        // An empty tally gives null rather than a finding.
        if (t.UsableSamples == 0) return null;
        var bands = t.Bands(SlipRunFacts.BrakingEdges);
        var lastBand = bands[bands.Count - 1];
        var higher = bands.Take(bands.Count - 1).Where(b => b.Samples >= CauseTuning.ProfileBinMinSamples).ToList();
        // No-lock-ups is reported when the last band is too thin or no earlier band is thick
        // enough to compare against. The sample count and the bands are still returned.
        if (lastBand.Samples < CauseTuning.ProfileBinMinSamples || higher.Count == 0)
            return new LockFinding(NoLockUps, null, lastBand.Samples, bands);
        // The delta is the last band minus the strongest earlier band. A value at least
        // ProfileLockDifferenceG above or below it is locked-slowed-more or locked-slowed-less. A
        // smaller value is about-the-same.
        var delta = Round(lastBand.AgainstCellG - higher.Max(b => b.AgainstCellG), 3);
        return new LockFinding(
            delta >= CauseTuning.ProfileLockDifferenceG ? LockedMore : delta <= -CauseTuning.ProfileLockDifferenceG ? LockedLess : LockedSame,
            delta, lastBand.Samples, bands);
    }

    internal static double? FieldMedian(IEnumerable<double?> v)
    {
        // Nulls are skipped. An input that is empty or all null gives null rather than zero.
        var values = v.OfType<double>().ToList();
        return values.Count == 0 ? null : Round(ProfileMath.Median(values), 3);
    }

    private static Learned<LaunchLevel> LearnLaunch(List<SlipRunFacts> runs)
    {
        var starts = runs.Select(r => r.Start).Where(s => s != null).ToList();
        var amount = starts.Count;
        var basis = new ProfileBasis(runs.Count, 0, starts.Count, 0);
        // The start count is passed as both runs and amount, and both run marks are 1. So the run
        // checks matter only when there are no starts at all, and the state otherwise follows the
        // start count alone.
        return Limit(amount, starts.Count, "starts", CauseTuning.ProfileStartsEarly, CauseTuning.ProfileStartsSettled, () =>
        {
            var reactions = starts.Select(s => s.Reaction).OfType<double>().ToList();
            var toFirst = starts.Select(s => s.ToFirst).OfType<double>().ToList();
            var toSecond = starts.Select(s => s.ToSecond).OfType<double>().ToList();
            var toShort = starts.Select(s => s.ToShort).OfType<double>().ToList();
            // Thirty-metre starts supersede fifty once they outnumber them.
            var byShort = 2 * toFirst.Count < starts.Count && toShort.Count > toFirst.Count;
            double? Target(StartSummary s) => byShort ? s.ToShort : s.ToFirst;
            var ranked = starts.Where(s => Target(s) != null).OrderBy(s => Target(s)).ToList();
            // Ceiling keeps at least one start even when there are few. A share of 0.25 would keep
            // 2 of 7 ranked starts.
            var quickest = ranked.Take(Math.Max(1, (int)Math.Ceiling(ranked.Count * CauseTuning.ProfileBestStartsShare))).ToList();
            var wheels = starts.Any(s => s.HasWheels);
            // Fit by least squares. A start without both readings is left out, not zeroed.
            var fit = starts.Where(s => s.Slip != null && Target(s) != null).Select(s => (x: s.Slip!.Value, y: Target(s)!.Value)).ToList();
            string spinLink = null;
            double? secondsPerTenPoints = null;
            // Without wheel data the spin link stays null. With wheel data but fewer than three
            // fitted starts it is no-clear-link.
            if (wheels && fit.Count >= 3)
            {
                // The slope per tenth of slip, and how closely slip and time go together.
                var meanX = fit.Average(p => p.x);
                var meanY = fit.Average(p => p.y);
                var fitNum = fit.Sum(p => (p.x - meanX) * (p.y - meanY));
                var fitXx = fit.Sum(p => (p.x - meanX) * (p.x - meanX));
                var fitYy = fit.Sum(p => (p.y - meanY) * (p.y - meanY));
                // This is Pearson's r. If slip or time does not vary, r is set to 0, and with no
                // spread in slip the slope is null.
                var correlation = fitXx > 0 && fitYy > 0 ? fitNum / Math.Sqrt(fitXx * fitYy) : 0d;
                // Example: slip 0.1, 0.2, 0.3 with times 2.0, 2.2, 2.4 give a slope of 2 s per
                // unit of slip, or 0.2 s per tenth, and r of 1. That reads as more-spin-slower,
                // since more slip goes with a longer time.
                secondsPerTenPoints = fitXx > 0 ? Round(fitNum / fitXx * 0.1, 3) : null;
                spinLink = Math.Abs(correlation) < CauseTuning.ProfileLaunchLinkR ? NoClearLink
                    : correlation > 0 ? MoreSpinSlower : MoreSpinQuicker;
            }
            else if (wheels) spinLink = NoClearLink;
            // Reaction and split times give the single best (minimum) and the median of all
            // starts. The slip, excess-speed, rpm and shift fields are medians over the quickest
            // starts only, and the slip-based fields are null without wheel data.
            return new LaunchLevel(reactions.Count > 0 ? Round(reactions.Min(), 3) : null, FieldMedian(reactions.Select(v => (double?)v)),
                toFirst.Count > 0 ? Round(toFirst.Min(), 3) : null, FieldMedian(toFirst.Select(v => (double?)v)),
                toSecond.Count > 0 ? Round(toSecond.Min(), 3) : null, FieldMedian(toSecond.Select(v => (double?)v)),
                wheels ? FieldMedian(quickest.Select(s => s.Slip)) : null, wheels ? FieldMedian(quickest.Select(s => s.ExcessKmh)) : null,
                FieldMedian(quickest.Select(s => s.RpmFall)), FieldMedian(quickest.Select(s => s.ShiftKmh)),
                FieldMedian(quickest.Select(s => s.ShiftSeconds)), wheels ? FieldMedian(starts.Select(s => s.Slip)) : null,
                spinLink, secondsPerTenPoints, toShort.Count > 0 ? Round(toShort.Min(), 3) : null, FieldMedian(quickest.Select(s => s.LowRpm)),
                byShort ? "30m" : "50");
        }, basis, runsEarly: 1, runsSettled: 1);
    }

    /// <summary>
    /// Math.Round with a place count rounds midpoints to even.
    /// </summary>
    private static double Round(double v, int places = 4) => Math.Round(v, places);
}
