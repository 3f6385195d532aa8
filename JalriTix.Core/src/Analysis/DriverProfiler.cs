/*
 * Builds a driver's cornering profile from telemetry. Observe resamples one run into a trace,
 * finds its corners, skips any corner near an incident, and measures grip, braking, throttle
 * recovery, coasting and slip for each one. Build pools those observations and divides them by
 * ceilings taken from the driver's own 90th-percentile corners. It then rates each severity grade,
 * picks the weakest and strongest grades and any left–right bias, and Headline puts that into
 * words. Median and Percentile are plain sorted lookups that return 0 for an empty set.
 */
using JalriTix.Core.Telemetry;

namespace JalriTix.Core.Analysis;

public static class DriverProfiler
{
    /// <summary>One run to a list of observations, one per corner clear of any incident.</summary>
    public static List<CornerObservation> Observe(Run run)
    {
        var observations = new List<CornerObservation>();
        var trace = Trace.FromRun(run, step: 1f);
        // A trace shorter than 50 samples yields no observations at all.
        if (trace.Count < 50) return observations;
        var corners = StageMap.FindCorners(trace, StageMap.Curvature(trace));
        // Penalties and incidents with a negative position are dropped; only the metre positions
        // are kept, for the proximity check below.
        var incidents = Incidents.Detect(run, UnitSystem.Metric).Where(e => e.Kind != "penalty" && e.Metres >= 0).Select(e => e.Metres).ToList();

        var spd = trace[Ch.Speed];
        var latg = trace[Ch.LatG];
        var lonG = trace[Ch.LongG];
        var throttle = trace[Ch.Throttle];
        var brake = trace[Ch.Brake];
        var slip = trace[Ch.SlipAngle];
        var step = trace.Step;
        var last = trace.Count - 1;

        foreach (var c in corners)
        {
            var mFrom = c.Start * step;
            var mTo = c.End * step;
            // Samples are step metres apart. With step 1, a corner from 300 to 340 is skipped for
            // an incident at 210 but kept for one at 195, since the exclusion window runs from 100
            // m before the start to 50 m after the end.
            if (incidents.Any(m => m > mFrom - 100 && m < mTo + 50)) continue;
            // Clamping keeps every index below inside the trace, even if a corner's bounds reach
            // past either end.
            int apex = Math.Clamp(c.Apex, 0, last), a = Math.Clamp(c.Start, 0, last), b = Math.Clamp(c.End, 0, last);
            double peakLat = 0, maxSlip = 0, coast = 0; int offFlatSamples = 0, minAt = a;
            for (int i = a; i <= b; i++)
            {
                peakLat = Math.Max(peakLat, Math.Abs(latg[i]));
                // Speed is in m/s (it is multiplied by 3.6 for km/h below), so slip is read only
                // above 8 m/s.
                if (spd[i] > 8) maxSlip = Math.Max(maxSlip, Math.Abs(slip[i]));
                // Each sample with both pedals nearly released while moving adds one step of
                // distance to the coasting total.
                if (throttle[i] < 0.08f && brake[i] < 0.05f && spd[i] > 5) coast += step;
                if (throttle[i] < 0.9f || brake[i] > 0.05f) offFlatSamples++;
                if (spd[i] < spd[minAt]) minAt = i;
            }
            // Sustained cornering force through the apex zone rather than the single highest sample.
            double mid = 0;
            for (int i = a; i <= b; i++)
            {
                // The half-window is a quarter-second of travel, with a minimum of 2 samples. At
                // 20 m/s and step 1 that is 5 samples each side, so 11 samples are averaged.
                int w = Math.Max(2, (int)(spd[i] * 0.25 / step));
                int lo = Math.Max(a, i - w), hi = Math.Min(b, i + w);
                double s = 0;
                for (int j = lo; j <= hi; j++) s += Math.Abs(latg[j]);
                mid = Math.Max(mid, s / (hi - lo + 1));
            }
            // A corner spanning 41 samples (b - a = 40) counts as flat out with at most 2 samples
            // off full throttle or on the brake.
            bool flatOut = offFlatSamples <= (b - a) * 0.05;
            // This check comes after both loops, so a corner whose peak lateral G is 0.15 or
            // below, or above 3, is skipped only after it has been measured.
            if (peakLat is <= 0.15 or > 3) continue;

            // Peak braking going in, from the lead-in up to the apex.
            double peakBrk = 0;
            // The scan starts 130 m before the corner. Only braked samples count, and longitudinal
            // G is negated so that deceleration comes out positive.
            for (int i = Math.Max(0, a - (int)(130 / step)); i <= apex; i++) if (brake[i] > 0.05f) peakBrk = Math.Max(peakBrk, -lonG[i]);

            // How soon after the slowest point they are back on full throttle and hold it.
            double? flatMetres = null;
            // A full-throttle run must last 5 m worth of samples. With step 1, if throttle is held
            // from minAt+12 through minAt+16, the streak reaches 5 at minAt+16 and flatMetres = 16
            // - 5 + 1 = 12 m. If no such run occurs within 150 m, flatMetres stays null.
            int hold = Math.Max(1, (int)(5 / step)), streak = 0;
            for (int i = minAt; i <= Math.Min(last, minAt + (int)(150 / step)); i++)
            {
                streak = throttle[i] >= 0.9f ? streak + 1 : 0;
                if (streak >= hold) { flatMetres = (i - streak + 1 - minAt) * step; break; }
            }

            // The apex position is given in metres, speeds are converted to km/h, and the braking
            // peak is floored at zero.
            observations.Add(new CornerObservation(run.Meta.Id, run.Meta.StageKey,
                Math.Round(apex * step),
                c.Severity, c.Direction, Math.Round(c.Radius, 1),
                Math.Round(peakLat, 3), Math.Round(spd[minAt] * 3.6, 1), Math.Round(Math.Max(0, peakBrk), 3),
                flatMetres, Math.Round(coast), Math.Round(maxSlip, 1), flatOut,
                Math.Round(mid, 3), Math.Round(spd[b] * 3.6, 1)));
        }
        return observations;
    }

    /// <summary>
    /// Build rates grades in this order, so a corner whose severity is not listed here never
    /// appears in the per-grade stats. Every listed grade needs an entry in Labels.
    /// </summary>
    public static readonly string[] SeverityOrder = ["hairpin", "1", "2", "3", "4", "5", "6"];
    static readonly Dictionary<string, string> Labels = new()
    {
        ["hairpin"] = "Hairpins", ["1"] = "Grade 1, tightest", ["2"] = "Grade 2", ["3"] = "Grade 3",
        ["4"] = "Grade 4", ["5"] = "Grade 5", ["6"] = "Grade 6, nearly flat",
    };

    const double WeakBelowPct = 88;
    public const int MinCornersPerType = 4;
    public const int MinRealisedCorners = 6;

    /// <summary>Grades a driver against what they have proven themselves: every figure here
    /// divides by the ceiling taken from this driver's own best corners.</summary>
    public static DriverProfile Build(string driver, string car, string surface,
        IReadOnlyList<CornerObservation> corners, int runCount,
        IReadOnlyList<string> surfaces, IReadOnlyList<string> cars)
    {
        // With fewer than 4 corners in all, an empty profile is returned, still carrying the
        // surfaces, cars and run count.
        if (corners.Count < MinCornersPerType)
            return DriverProfile.Empty(driver, car, surface) with { Surfaces = surfaces, Cars = cars, Runs = runCount };

        // The ceiling: what the most committed 10 per cent of their corners have proven
        // is available on this surface.
        double latCeiling = Percentile(corners.Select(c => c.PeakLatG), 0.90);
        // The braking ceiling uses only corners with a braking peak above 0.1.
        double brakeCeiling = Percentile(corners.Where(c => c.PeakBrakeG > 0.1).Select(c => c.PeakBrakeG), 0.90);
        // Grip used is the median peak lateral G of the non-flat-out corners, as a share of the
        // ceiling. A median of 0.81 against a ceiling of 0.90 gives 90.0. Fewer than 4 such
        // corners gives null.
        double? usage(IEnumerable<CornerObservation> set)
        {
            var cornerLatG = set.Where(c => !c.FlatOut).Select(c => c.PeakLatG).ToList();
            return cornerLatG.Count < 4 ? null : Math.Round(100 * Median(cornerLatG) / latCeiling, 1);
        }

        // This check comes before usage is first called, so usage never divides by a ceiling of
        // 0.1 or below.
        if (latCeiling <= 0.1)
            return DriverProfile.Empty(driver, car, surface) with { Surfaces = surfaces, Cars = cars, Runs = runCount };

        // Realisation first: of the grip the best corners prove exist, how much does each
        // corner type actually turn into? That takes out what the route demanded, so it
        // shows what is left for the driver.
        var realisation = new List<CornerTypeStat>();
        foreach (var severity in SeverityOrder)
        {
            var at = corners.Where(c => c.Severity == severity).ToList();
            if (at.Count == 0) continue;
            var fastish = at.Where(c => !c.FlatOut).ToList();
            var taken = at.Where(c => c.ThrottleMetres is not null).Select(c => c.ThrottleMetres!.Value).ToList();
            var cornerLatG = fastish.Select(c => c.PeakLatG).ToList();
            // The grade's own 90th percentile is the yardstick for realisation: how close the
            // typical corner of a grade comes to that grade's best.
            double conquered = cornerLatG.Count > 0 ? Percentile(cornerLatG, 0.9) : 0;
            // Realised needs at least 6 non-flat-out corners and a yardstick above 0.1. A median
            // of 0.72 against a yardstick of 0.80 gives 90.0.
            realisation.Add(new CornerTypeStat(severity, Labels[severity], at.Count, fastish.Count,
                Math.Round(100.0 * (at.Count - fastish.Count) / at.Count),
                usage(at),
                cornerLatG.Count < MinRealisedCorners || !(conquered > 0.1) ? null : Math.Round(100 * Median(cornerLatG) / conquered, 1),
                Math.Round(conquered, 2), Math.Round(Median(at.Select(c => c.PeakLatG)), 2), Math.Round(Median(at.Select(c => c.MinKmh))),
                taken.Count > 0 ? Math.Round(Median(taken)) : null, Math.Round(Median(at.Select(c => c.CoastMetres))),
                Math.Round(Median(at.Select(c => c.MaxSlipDeg))),
                at.Count(c => c.Direction < 0), at.Count(c => c.Direction > 0),
                // Grip used in left-handers and in right-handers separately.
                usage(at.Where(c => c.Direction < 0)), usage(at.Where(c => c.Direction > 0))));
        }

        // Realisation where we could measure it, grip where we could not.
        var ruled = realisation.Where(t => t.RealisedPct is not null).ToList();
        // When at least two grades have a realised figure, grades are ranked by it; otherwise they
        // are ranked by grip used. Either way, rated holds only grades whose chosen figure is
        // non-null, and with none, weakest and strongest come back null.
        var rated = ruled.Count >= 2 ? ruled : realisation.Where(t => t.GripUsedPct is not null).ToList();
        double score(CornerTypeStat t) => ruled.Count >= 2 ? t.RealisedPct!.Value : t.GripUsedPct!.Value;
        var weakest = rated.MinBy(score);
        var strongest = rated.MaxBy(score);

        // Do they carry more grip through one side than the other?
        var lefts = corners.Where(c => c.Direction < 0 && !c.FlatOut).Select(c => c.PeakLatG).ToList();
        var rights = corners.Where(c => c.Direction > 0 && !c.FlatOut).Select(c => c.PeakLatG).ToList();
        // Each side needs at least 10 non-flat-out corners. A positive value means more force in
        // left-handers: 0.85 against 0.80 with a ceiling of 1.0 gives 5.0.
        double? leftRight = lefts.Count < 10 || rights.Count < 10 ? null : Math.Round(100.0 * (Median(lefts) - Median(rights)) / latCeiling, 1);

        return new DriverProfile(driver, car, surface, runCount,
            corners.Select(c => c.StageKey).Distinct().Count(), corners.Count,
            Math.Round(latCeiling, 2), Math.Round(brakeCeiling, 2),
            realisation, weakest, strongest, leftRight,
            Headline(weakest, strongest, leftRight, rated.Count, byRealised: ruled.Count >= 2), surfaces, cars);
    }

    static string Headline(CornerTypeStat? weakest, CornerTypeStat? strongest, double? leftRight, int typesWithEnough, bool byRealised)
    {
        // The bias is mentioned only at 4 percentage points or more, and its sign chooses which
        // side is named first.
        bool lateral = Math.Abs(leftRight ?? 0) >= 4;
        string lean = ((leftRight ?? 0) > 0) ? "left" : "right";
        string other = ((leftRight ?? 0) > 0) ? "right" : "left";
        string also = lateral
            ? $" You also carry {Math.Abs(leftRight!.Value):0} per cent more cornering force in {lean}-handers than {other}-handers, which is worth a session on its own."
            : "";

        // With no weakest or strongest grade, or fewer than two rated grades, only the side bias
        // (if any) and a prompt to drive more are given.
        if (weakest is null || strongest is null || typesWithEnough < 2)
            return lateral
                ? $"You carry {Math.Abs(leftRight!.Value):0} per cent more cornering force in {lean}-handers than {other}-handers. Drive a few more stages and this will also tell you which corner types to practice^v."
                : "Drive a few more stages and this will tell you which corners to practice^v.";

        // Grip only: we know how much was there but not how much was driven.
        if (!byRealised)
        {
            double g = weakest.GripUsedPct!.Value;
            // In the grip-only case, a weakest grade at 88 per cent or above is described as even
            // commitment.
            return g >= WeakBelowPct
                ? "You commit evenly across every corner type you have driven enough of. Drive a few more stages and this will get sharper." + also
                : $"{weakest.Label} look like your weakest corner type so far, at {g:0} per cent of the grip you have proven you can use. A few more stages will confirm it.{also}";

        }

        double w = weakest.RealisedPct!.Value, s = strongest.RealisedPct!.Value;
        // In the realised case, a weakest grade at 88 per cent or above puts the time down to
        // braking and throttle rather than corner speed.
        bool weakMatchesStrong = w >= WeakBelowPct;
        return weakMatchesStrong
            ? $"You drive every corner type close to your own best: the weakest, {weakest.Label.ToLowerInvariant()}, still comes in at {w:0} per cent of what you manage in your best ones. Your time is in braking points and throttle rather than corner speed.{also}"
            : $"{weakest.Label} are your least repeatable corners: you typically reach {w:0} per cent of the cornering force you manage in your best one, against {s:0} per cent in {strongest.Label.ToLowerInvariant()}. You already know how to drive them, so this is a habit rather than a limit, and practicing it pays on every stage.{also}";

    }

    /// <summary>
    /// For an even count this returns the upper of the two middle values: 1, 2, 3, 4 gives 3.
    /// </summary>
    static double Median(IEnumerable<double> values)
    {
        var s = values.OrderBy(v => v).ToList();
        return s.Count == 0 ? 0 : s[s.Count / 2];
    }

    /// <summary>
    /// The index is truncated, not interpolated: 0.9 of 10 sorted values gives index (int)(0.9 × 9)
    /// = 8, the ninth smallest.
    /// </summary>
    static double Percentile(IEnumerable<double> values, double fraction)
    {
        var s = values.OrderBy(v => v).ToList();
        return s.Count == 0 ? 0 : s[Math.Clamp((int)(fraction * (s.Count - 1)), 0, s.Count - 1)];
    }
}
