using JalriTix.Core.Telemetry;

namespace JalriTix.Core.Analysis;

// The facts about one run that a profile is built from - the slip, where it happens, and the
// start - tallied from that run alone.
public sealed record SlipRunFacts(
    string RunId, DateTime RecordedUtc,
    string Game, string Car, string Surface, string SurfaceState, bool HasSlip, string SlipReason,
    string Driven, string? RearMark,
    IReadOnlyList<(string Severity, double MedianSlip)> Exits,
    IReadOnlyList<(string Severity, double? Front, double? Rear)> Brakings,
    // The deceleration of every judged braking zone that had samples.
    IReadOnlyList<double> Decels,
    // Slip under power on the driven axles, and braking slip on each axle on its own.
    PowerTally Power, PowerTally BrakingFront, PowerTally BrakingRear,
    StartSummary Start)
{
    private const double G = 9.80665;

    public string Key => SlipProfile.KeyOf(Game, Car, Surface, SurfaceState);

    public static SlipRunFacts Of(Run run)
    {
        RunMeta meta = run.Meta;
        string surface = SlipProfile.SurfaceOf(meta);
        string state   = meta.Conditions?.SurfaceState?.Trim() ?? "";

        // A failed review leaves the tally empty, not halted.
        SoloReview? review = null;
        try { review = SoloCoach.Review(run, Coach.Compare(run, run, UnitSystem.Metric), [], UnitSystem.Metric, true, null); }
        catch (Exception) { }
        WheelSlipReview? wheelslip = review?.Slip;
        SlipCalibration cal = wheelslip?.Calibration ?? WheelSlip.Calibrate(run);

        List<(string, double)> exits                      = [];
        List<(string, double?, double?)> brakings         = [];
        List<double> decels                               = [];
        // The first braking's rear mark is kept as the run's.
        string? rearMark = null;
        // Only judged corners count.
        foreach (CornerReading c in review?.Corners ?? [])
        {
            if (!c.Judged) continue;
            if (c.Facts.ExitSlip is { } ex)
                exits.Add((c.Severity, ex.MedianSlip));
            if (c.Facts.BrakingSlip is { } br)
            {
                rearMark ??= br.Rear?.Mark;
                brakings.Add((c.Severity, br.Front?.MedianSlip, br.Rear?.Mark is null ? br.Rear?.MedianSlip : null));
                if (br.Samples > 0) decels.Add(br.DecelG);
            }
        }
        // With slip measured but no rear mark, these games get a fixed mark.
        if (rearMark is null && cal.HasSlip && meta.Game is "acr" or "dr2")
            rearMark = "cannot-be-told-from-the-handbrake";

        // Power, braking and launch slip are tallied only when the run's slip can be measured.
        PowerTally power = new(), brakingFront = new(), brakingRear = new();
        double? launch = null;
        if (cal.HasSlip)
        {
            SlipSeries series = WheelSlip.Series(run, cal);
            Tally(run, series, cal, power, brakingFront, brakingRear);
            launch = LaunchSlip(run, series, cal, wheelslip?.Start);
        }
        // A summary only for a real start with a green light and a time to the first or short mark.
        LaunchFacts? start = wheelslip?.Start;
        StartSummary? startSummary =
              start is { Kind: "start", GreenMissing: null }
              && (start.ToFirstSeconds is not null || start.ToShortSeconds is not null)
            ? new StartSummary(start.ReactionMove, start.ToFirstSeconds, start.ToSecondSeconds,
                start.HasWheels && cal.HasSlip,
                start.HasWheels ? launch : null,
                start.MaxExcessKmh, start.RpmFall,
                start.FirstShiftKmh, start.FirstShiftAt,
                start.ToShortSeconds, start.LowestRpm)
            : null;

        return new SlipRunFacts(meta.Id, meta.RecordedUtc, meta.Game, meta.Car, surface, state,
            cal.HasSlip, cal.Reason, cal.DrivenAxle, rearMark,
            exits, brakings, decels, power, brakingFront, brakingRear, startSummary);
    }

    private static Func<int, double> ClockOf(Run run)
    {
        float[] clock = run[Ch.Clock], time = run[Ch.Time];
        bool ok = run.Count > 1 && clock[run.Count - 1] - clock[0] > 1f;
        return i => ok ? clock[i] : time[i];
    }

    // What a powered sample needs: driven axles, wide open throttle, moving, and in gear.
    private const int MinPowerGear = 1, MinPowerKmh = 20;
    private const double MinPowerThrottle = 0.95;
    // The half-width of the window the speed step is taken over, and the shortest usable window.
    private const double TransitionWindow = 0.1, MinDt = 0.05;

    private static void Tally(Run run, SlipSeries s, SlipCalibration cal,
        PowerTally power, PowerTally front, PowerTally rear)
    {
        int n = run.Count; var clock = ClockOf(run);
        float[] speed = run[Ch.Speed], throttle = run[Ch.Throttle], brake = run[Ch.Brake], gear = run[Ch.Gear];
        int[] driven = WheelSlip.DrivenAxles(cal);
        int topPower = PowerEdges.Length - 1, topBraking = BrakingEdges.Length - 1;

        int from = 0, to = 0;
        for (int i = 0; i < n; i++)
        {
            // The window's ends only ever move forward as i does.
            while (from < i && clock(from) < clock(i) - TransitionWindow) from++;
            while (to < n - 1 && clock(to) < clock(i) + TransitionWindow) to++;

            if (s.LeftOut[i] is not null) continue;
            double dt = clock(to) - clock(from);
            if (dt < MinDt) continue;

            double ddx = ((speed[to] - speed[from]) / dt) / G;
            double kmh = speed[i] * 3.6;

            // The slip is the mean over the driven axles, and a sample counts only when every
            // driven axle was measured.
            if (driven.Length > 0 && throttle[i] > MinPowerThrottle && kmh > MinPowerKmh && gear[i] >= MinPowerGear)
            {
                double slipSum = 0; bool measured = true;
                foreach (int a in driven)
                {
                    float r = s.Axle(a, i);
                    if (float.IsNaN(r) || s.AxleOut(a, i)) { measured = false; break; }
                    slipSum += r;
                }
                if (measured)
                {
                    double slip = slipSum / driven.Length;
                    // Keyed by gear and 10 km/h speed band.
                    power.Add(((int)Math.Round(gear[i]), (int)(kmh / CauseTuning.ProfilePowerCellKmh)), Band(PowerEdges, slip), topPower, ddx);
                }
            }

            // Braking: pedal pressed, throttle off, over 30 km/h; each measured axle counts on
            // its own side, keyed by 20 km/h speed band and pedal band.
            if (brake[i] > CauseTuning.ProfileBrakingPedal && throttle[i] < CauseTuning.ProfileBrakingMaxThrottle && kmh > CauseTuning.ProfileBrakingMinKmh)
            {
                for (int a = 0; a < 2; a++)
                {
                    float r = s.Axle(a, i);
                    if (float.IsNaN(r) || s.AxleOut(a, i)) continue;
                    (a == 0 ? front : rear).Add(
                        ((int)(kmh / CauseTuning.ProfileBrakingCellKmh), (int)(brake[i] / CauseTuning.ProfileBrakingCellPedal)),
                        BrakingBand(r), topBraking, -ddx);
                }
            }
        }
    }

    // The band edges of the slip maps.
    public static readonly double[] PowerEdges = [0, 0.05, 0.10, 0.15, 0.20, 0.30, 0.50, 1.00, double.PositiveInfinity];
    public static readonly double[] BrakingEdges = [-0.05, -0.10, -0.20, -0.40, -0.70, -0.90, double.NegativeInfinity];

    private static int Band(double[] edges, double slip)
    {
        if (slip < edges[0]) return -1; // not in the table
        for (int i = 0; i < edges.Length - 1; i++)
            if (slip < edges[i + 1]) return i;
        return edges.Length - 2;
    }
    // A braking slip is negative, so its bands run downwards.
    private static int BrakingBand(double slip)
    {
        if (slip > BrakingEdges[0]) return -1; // not in the table
        for (int i = 0; i < BrakingEdges.Length - 1; i++)
            if (slip > BrakingEdges[i + 1]) return i;
        return BrakingEdges.Length - 2;
    }

    public static double? LaunchSlip(Run run, SlipCalibration cal, LaunchFacts? start) =>
        cal.HasSlip ? LaunchSlip(run, WheelSlip.Series(run, cal), cal, start) : null;

    private static double? LaunchSlip(Run run, SlipSeries s, SlipCalibration cal, LaunchFacts? start)
    {
        if (start?.From is not { } from) return null;
        double end = from + (start.ToFirstSeconds ?? start.ToShortSeconds ?? 15);
        var clock = ClockOf(run);
        int[] driven = WheelSlip.DrivenAxles(cal);
        // With no driven axle there is no number, rather than a slip-free 0.
        if (driven.Length == 0) return null;
        List<double> vals = [];
        for (int i = 0; i < run.Count; i++)
        {
            double t = clock(i);
            if (t < from) continue;
            if (t > end) break;
            // A sample left out only for the clutch still counts; any other reason skips it.
            if (s.LeftOut[i] is not null and not "clutch") continue;
            double sum = 0; bool measured = true;
            foreach (int a in driven)
            {
                float r = s.Axle(a, i);
                if (float.IsNaN(r)) { measured = false; break; }
                sum += r;
            }
            if (measured) vals.Add(sum / driven.Length);
        }
        return vals.Count > 0 ? Math.Round(vals.Median(), 4) : null;
    }
}

internal static class ProfileMath
{
    public static double Median(this List<double> values)
    {
        if (values.Count == 0) return double.NaN;
        var s = values.OrderBy(v => v).ToList();
        int m = s.Count / 2;
        return s.Count % 2 == 1 ? s[m] : (s[m - 1] + s[m]) / 2;
    }
}
