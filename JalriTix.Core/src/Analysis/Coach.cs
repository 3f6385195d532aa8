using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using JalriTix.Core.Telemetry;

namespace JalriTix.Core.Analysis;

/// <summary>
/// Takes two runs and works out where you lost time and why.
///
/// Both runs are put on a common distance axis, the stage is split into zones around the
/// reference's corners, and each zone is measured for both runs (speeds, braking point, throttle
/// point, coasting, slip, handbrake, impacts). Each zone then gets at most one finding, and the
/// findings are totalled by cause.
/// </summary>
public static partial class Coach
{
    public static Comparison Compare(Run you, Run reference, UnitSystem unit = UnitSystem.Metric)
    {
        var here = Trace.FromRun(you);
        var there = Trace.FromRun(reference);
        int n = Math.Min(here.Count, there.Count);

        // Delta at equal distance: positive = you are this many seconds down on him.
        var delta = new float[n];
        for (int i = 0; i < n; i++)
            delta[i] = here[Ch.Time][i] - there[Ch.Time][i];

        // Zones are cut on THE REFERENCE'S line, not yours, so both runs are measured against
        // one definition of where each corner is.
        double[] curv = StageMap.Curvature(there);
        var corners = StageMap.FindCorners(there, curv, reference.Meta.Pacenotes ?? you.Meta.Pacenotes)
                              .Where(c => c.End < n).ToList();
        var zones = StageMap.BuildZones(n, there.Step, corners);

        // Penalties are not charged to a zone; every other incident is charged to the zone it
        // happened in.
        var all = Incidents.Detect(you, unit);
        var events = ReferenceEquals(you, reference) ? all : Incidents.Detect(reference, unit);

        // Per-corner slip attribution needs each run's slip series and a calibrated mapping for
        // it. If a run cannot be calibrated, its side of the per-zone slip reading is left empty.
        (CompareSlip? You, CompareSlip? Reference)? both = ReferenceEquals(you, reference)
            ? null
            : (CompareSlip.Of(you, here), CompareSlip.Of(reference, there));

        var results = new List<ZoneResult>(zones.Count);
        foreach (var zone in zones)
        {
            var ya = Stats(here, zone);
            var ra = Stats(there, zone);
            double dt = delta[zone.End] - delta[zone.Start];

            double a = here.Metres(zone.Start), b = here.Metres(zone.End);
            var incidents = all.Where(e => e.Kind != "penalty" && e.Metres >= a && e.Metres < b).ToList();

            var slip = both is { } s && zone.Corner != null
                ? new ZoneSlip(s.You?.At(zone, ya), s.Reference?.At(zone, ra), s.You?.Axle,
                               s.You?.LockedAt(zone, ya), s.Reference?.LockedAt(zone, ra))
                : null;

            var finding = Diagnose(zone, dt, ya, ra, incidents, unit, slip);
            int at = zone.Corner?.Apex ?? (zone.Start + zone.End) / 2;
            results.Add(new ZoneResult(zone, here.Metres(zone.Start), here.Metres(zone.End),
                                       here.Metres(at), dt, ya, ra, finding));
        }

        var findings = results.Where(r => r.Finding != null).Select(r => r.Finding!)
                              .OrderByDescending(f => f.Seconds).ToList();

        var totals = findings.Where(f => f.Seconds > 0).GroupBy(f => f.Code)
            .Select(g => new CauseTotal(g.Key, Causes[g.Key].Label,
                                        g.Sum(f => f.Seconds), g.Count(), Causes[g.Key].Article))
            .OrderByDescending(c => c.Seconds).ToList();

        return new Comparison(here, there, n, delta, curv, results,
                              findings, totals,
                              WholeRun(here, n), WholeRun(there, n),
                              n > 0 ? delta[n - 1] : 0, all, events);
    }

    // ---------------------------------------------------------------- stats

    public static ZoneStats Stats(Trace t, Zone zone)
    {
        int a = zone.Start;
        int b = Math.Min(zone.End, t.Count - 1);
        if (b <= a) return new ZoneStats
        {
            Time = 0, EntryKmh = 0, MinKmh = 0, MinAt = 0, ExitKmh = 0, BrakePoint = null, PeakBrake = 0,
            ThrottlePoint = null, CoastMetres = 0, FullThrottlePct = 0, MaxSlipDeg = 0, HandbrakeMetres = 0,
            Stopped = false, Impact = false, GearAtMin = 0,
        };
        float step = t.Step;

        var speed  = t[Ch.Speed];
        var thr    = t[Ch.Throttle];
        var brk    = t[Ch.Brake];
        var hb     = t[Ch.Handbrake];
        var slipA  = t[Ch.SlipAngle];

        // The minimum speed is looked for in the APEX WINDOW, not the whole zone: the corner
        // itself plus 15 m either side, clipped to the zone. A zone with no corner inside it
        // (straights, the start) keeps its own bounds.
        int apexLo = a, apexHi = b;
        if (zone.Corner is { } cn)
        {
            apexLo = Math.Max(a, cn.Start - (int)(15f / step));
            apexHi = Math.Min(b, cn.End   + (int)(15f / step));
        }

        int lo = apexLo;
        for (int i = apexLo; i <= apexHi; i++) if (speed[i] < speed[lo]) lo = i;

        // Braking starts where the pedal is first pressed above 15% and held above 10% for the
        // next 3 m, searched from the start of the zone up to the minimum speed.
        int bStart = -1, bLen = Math.Max(1, (int)(3f / step));
        for (int i = a; i <= lo && bStart < 0; i++)
        {
            if (brk[i] <= 0.15f) continue;
            bool sustained = true;
            for (int j = i; j <= Math.Min(b, i + bLen); j++)
                sustained &= brk[j] > 0.10f;
            if (sustained) bStart = i;
        }

        // Back on the throttle: the first point after the minimum speed from which the throttle
        // stays at 70% or more for 5 m.
        int pLen = Math.Max(1, (int)(5.0f / step));
        int pStart = -1, run = 0;
        for (int i = lo; i <= b; i++)
        {
            run = thr[i] >= 0.7f ? run + 1 : 0;
            if (run >= pLen) { pStart = i - run + 1; break; }
        }

        double coast = 0, full = 0, held = 0, minS = double.MaxValue;
        double peakBrake = 0, maxSlip = 0;
        bool impact = false;
        int impactLen = Math.Max(1, (int)(4.0f / step));
        for (int i = a; i <= b; i++)
        {
            float v = speed[i];
            minS = Math.Min(minS, v);
            peakBrake = Math.Max(peakBrake, brk[i]);

            if (thr[i] < 0.08f && brk[i] < 0.05f && v > 5) coast += step;     // off, for distance rather than time
            if (thr[i] > 0.95f) full += step;
            if (hb[i]  > 0.3f)  held += step;
            if (v > 8) maxSlip = Math.Max(maxSlip, Math.Abs(slipA[i]));

            // Hit something: above 8 m/s, a deceleration over the next 4 m harder than 25 m/s².
            if (i + impactLen <= b && v > 8 && (v * v - speed[i + impactLen] * speed[i + impactLen])
                                              / (2 * impactLen * step) > 25) impact = true;
        }

        double zoneMetres = (b - a) * step;
        return new ZoneStats
        {
            Time       = t[Ch.Time][b] - t[Ch.Time][a],
            EntryKmh   = speed[a] * 3.6,
            MinKmh     = speed[lo] * 3.6,
            MinAt      = t.Metres(lo),
            ExitKmh    = speed[b] * 3.6,
            BrakePoint = bStart >= 0 ? t.Metres(bStart) : null,
            PeakBrake       = peakBrake,
            ThrottlePoint   = pStart >= 0 ? t.Metres(pStart) : null,
            CoastMetres     = coast,
            FullThrottlePct = zoneMetres > 0 ? 100 * full / zoneMetres : 0,
            MaxSlipDeg      = maxSlip,
            HandbrakeMetres = held,
            Stopped         = minS < 2.5 && a > (int)(60.0f / step),
            Impact          = impact,
            GearAtMin       = (int)MathF.Round(t[Ch.Gear][lo]),
        };
    }

    // ---------------------------------------------------------------- run-level stats

    private static RunStats WholeRun(Trace t, int n)
    {
        if (n < 2) return new RunStats(0, 0, 0, 0, 0, 0, 0, 0);

        // Stage-wide stats are the same measurement as every zone stat, taken over the whole
        // stage as one zone.
        var all = Stats(t, new Zone(0, "straight", "Stage", 0, n - 1, null));

        // Peak speed and braking distance are taken directly from the trace, here.
        double peak = 0, braking = 0;
        for (int i = 0; i < n; i++)
        {
            peak = Math.Max(peak, t[Ch.Speed][i]);
            if (t[Ch.Brake][i] > 0.10f) braking += t.Step;
        }
        double length = (n - 1) * t.Step;
        double time = t[Ch.Time][n - 1] - t[Ch.Time][0];
        return new RunStats(
            TopKmh:         peak * 3.6,
            AvgKmh:         time > 0 ? length / time * 3.6 : 0,
            FullThrottlePct: all.FullThrottlePct,
            BrakingPct:     100 * braking / length,
            CoastPct:       100 * all.CoastMetres / length,
            HandbrakeMetres: all.HandbrakeMetres,
            MaxSlipDeg:     all.MaxSlipDeg,
            Incidents:      (all.Stopped ? 1 : 0) + (all.Impact ? 1 : 0));
    }

    // ---------------------------------------------------------------- formatting

    private static string Sec(double s) => s.ToString("0.00", CultureInfo.InvariantCulture) + " s";

    private static string Deg(double d) => Math.Round(d).ToString(CultureInfo.InvariantCulture) + "°";

    private static string Pct(double p) => Math.Round(p).ToString(CultureInfo.InvariantCulture) + "%";

    private static string P(double fraction) => Pct(fraction * 100);

    // ---------------------------------------------------------------- causes

    public static readonly IReadOnlyDictionary<string, Cause> Causes = new Dictionary<string, Cause>
    {
        ["incident"]       = new Cause("Offs, spins, resets and impacts", "stay-on-the-road"),
        ["brake-early"]    = new Cause("Braking too early", "braking-points"),
        ["brake-unneeded"] = new Cause("Braking where a lift is enough", "lift-or-brake"),
        ["overslow"]       = new Cause("Over-slowing the corner", "corner-speed"),
        ["late-throttle"]  = new Cause("Late back on the throttle", "throttle-application"),
        ["coasting"]       = new Cause("Coasting between pedals", "no-coasting"),
        ["too-sideways"]   = new Cause("Too much angle", "slip-angle"),
        ["rotation"]       = new Cause("Not rotating the car in tight corners", "handbrake-turns"),
        ["wheelspin"]      = new Cause("Wheelspin on exit", "wheelspin-and-lockup"),
        ["lift"]           = new Cause("Lifting on fast sections", "commitment"),
        ["slow-entry"]     = new Cause("Deficit carried from the previous section", "exits-matter"),
        ["line"]           = new Cause("Line and commitment", "rally-line"),
        ["gain"]           = new Cause("Faster than the reference", null),
        ["entry-too-fast"] = new Cause("Too fast into corners", "braking-points"),
        ["entry-too-slow"] = new Cause("Slowing too much for corners", "corner-speed"),
        ["power-too-hard"] = new Cause("Too hard on the power", "traction"),
        ["brake-locked"]   = new Cause("Locking the brakes", "threshold-braking"),
        ["below-own-best"] = new Cause("Corners below your own standard (cause unclear)", "corner-speed"),
        ["penalty"]        = new Cause("Time penalties", "stay-on-the-road"),
        ["launch"]         = new Cause("Launch", "wheelspin-and-lockup"),
    };

    public sealed record Cause(string Label, string? Article);

    // ---------------------------------------------------------------- per-corner slip attribution

    /// <summary>
    /// A run's slip, with the calibration and series that produced it, held together so the
    /// zone-level reading can be taken at each run's own apex and each run's own brake point
    /// rather than at indices borrowed across runs.
    /// </summary>
    private sealed class CompareSlip
    {
        private Trace trace;
        private SlipSeries series;
        private SlipCalibration calibration;
        private string game;

        public CompareSlip(Trace trace, SlipSeries series, SlipCalibration calibration, string game)
        {
            (this.trace, this.series, this.calibration, this.game) = (trace, series, calibration, game);
        }

        public string Axle => calibration.DrivenAxle;

        public static CompareSlip? Of(Run run, Trace trace)
        {
            try
            {
                // A run recorded without units, or a game with no slip rule, returns a
                // calibration saying so rather than failing; the comparison then reports no
                // per-zone slip attribution instead of a fabricated one.
                var calibration = WheelSlip.Calibrate(run);
                return calibration.HasSlip && calibration.DrivenAxle != null
                    ? new CompareSlip(trace, WheelSlip.Series(trace, run.Meta.Game, calibration), calibration, run.Meta.Game)
                    : null;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Metres of locked wheel at braking for a zone by this run, taken from its brake point
        /// (or the zone start when it did not brake) to its minimum speed. The front axle always
        /// counts; the rear counts only when it carries no mark.
        /// </summary>
        public double? LockedAt(Zone zone, ZoneStats stats)
        {
            int last = trace.Count - 1;
            int lo = Math.Clamp((int)Math.Round(stats.MinAt / trace.Step), 0, last);
            int at = stats.BrakePoint is { } bp ? Math.Clamp((int)Math.Round(bp / trace.Step), 0, last)
                                                : Math.Clamp(zone.Start, 0, last);
            var b = WheelSlip.Braking(trace, series, calibration, game, at, lo, zone.Corner!.Start);
            if (b == null) return null;
            return (b.Front?.LockedMetres ?? 0) + (b.Rear is { Mark: null } rear ? rear.LockedMetres : 0);
        }

        public ExitSlip? At(Zone zone, ZoneStats stats)
        {
            var c = zone.Corner!;
            int last = trace.Count - 1;
            int lo = Math.Clamp((int)Math.Round(stats.MinAt / trace.Step), 0, last);
            int hi = Math.Min(Math.Clamp(zone.End, 0, last), c.End + (int)(CauseTuning.ExitLookaheadMetres / trace.Step));
            if (hi <= lo) return null;
            return WheelSlip.Exit(trace, series, calibration, lo, hi, c.Direction, null);
        }
    }
}

internal sealed record ZoneSlip(ExitSlip? YouExit, ExitSlip? RefExit, string? Axle,
                                double? YouLockedMetres, double? RefLockedMetres);
