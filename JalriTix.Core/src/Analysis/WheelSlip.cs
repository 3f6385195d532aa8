namespace JalriTix.Core.Analysis;

using JalriTix.Core.Telemetry;
using JalriTix.Core.Games.Dr2;

/// <summary>
/// Wheel slip from the per-wheel speeds against the car's own
/// ground speed: which axle drives the car, the per-sample slip
/// of every wheel and axle, and the driven exit and braking
/// bouts of each corner, summarised per corner severity.
/// </summary>
public static partial class WheelSlip {
    // Four wheels and their suspension, in the same fixed
    // order (FL, FR, RL, RR), and standard gravity.
    private static readonly Ch[] Wheels =
        [Ch.WheelFL, Ch.WheelFR, Ch.WheelRL, Ch.WheelRR];
    private static readonly Ch[] Susp =
        [Ch.SuspFL, Ch.SuspFR, Ch.SuspRL, Ch.SuspRR];
    private const double G = 9.80665;

    private static readonly HashSet<string> ScaleSent = ["wrc", "dr2"];

    // Games whose rear-axle braking cannot be told apart from
    // the handbrake.
    private static readonly HashSet<string> NoHandbrake = ["acr", "dr2"];

    /// <summary>
    /// What's off the tyres, for one run, decided once for all
    /// four wheels: the pauses (clock running ahead of the game
    /// time), the resets (car moved further than its speed
    /// allows), the owned incident intervals, the gear-change
    /// neighbourhoods, and the car's rate of turn.
    /// </summary>
    private sealed class Context {
        public bool[] Out = [];
        public string[] Why = [];
        public bool[] GearChange = [];
        // The car's rate of turn: the heading difference over
        // the time it took, signed so that its sum against the
        // lateral acceleration is positive.
        public double[] YawRate = [];

        public static Context Of(Run run) => Of(run.Data, run.Count, null);

        public static Context Of(float[][] d, int n, IReadOnlyList<(double, double)>? owned) {
            var c = new Context {
                Out = new bool[n], Why = new string[n],
                GearChange = new bool[n], YawRate = new double[n]
            };
            var time = d[(int)Ch.Time];
            var clock = d[(int)Ch.Clock];
            var gear = d[(int)Ch.Gear];
            var x = d[(int)Ch.X];
            var z = d[(int)Ch.Z];
            var dist = d[(int)Ch.Distance];
            var speed = d[(int)Ch.Speed];
            var latG = d[(int)Ch.LatG];
            bool clockOk = n > 1 && clock[n - 1] - clock[0] > 1f;
            double ClockAt(int i) => clockOk ? clock[i] : time[i];
            for (int i = 1; i < n; i++) {
                double dt = ClockAt(i) - ClockAt(i - 1);
                double dtime = time[i] - time[i - 1];
                if (clockOk && time[i - 1] > 0.05
                    && dt > dtime + 0.3)
                    MarkRange(from: ClockAt(i) - 1,
                              to: ClockAt(i) + 1, "pause");
                double moved = Math.Sqrt(Math.Pow(x[i] - x[i - 1], 2)
                    + Math.Pow(z[i] - z[i - 1], 2));
                if (moved > Math.Max(5, speed[i] * Math.Max(dt, 0.02) * 3 + 2))
                    MarkRange(from: ClockAt(i) - 3,
                              to: ClockAt(i) + 3, "reset");
            }
            // Incident intervals (in metres of distance) marked
            // into every sample over them.
            if (owned != null)
                for (int i = 0; i < n; i++)
                    if (c.Why[i] == null && owned.Any(owned =>
                            dist[i] >= owned.Item1 && dist[i] <= owned.Item2)) {
                        c.Why[i] = "incident"; c.Out[i] = true;
                    }
            void MarkRange(double from, double to, string why) {
                for (int i = 0; i < n; i++)
                    if (ClockAt(i) >= from
                        && ClockAt(i) <= to && c.Why[i] == null)
                        { c.Why[i] = why; c.Out[i] = true; }
            }
            // The gear neighbourhoods, backwards and forwards
            // over three tenths of a second: any gear change
            // inside marks the sample.
            int lo = 0, hi = 0;
            for (int i = 0; i < n; i++) {
                while (hi < n - 1 && ClockAt(hi + 1) <= ClockAt(i) + CauseTuning.SlipGearChangeSeconds) hi++;
                while (lo < i && ClockAt(lo) < ClockAt(i) - CauseTuning.SlipGearChangeSeconds) lo++;
                for (int j = lo; j <= hi; j++)
                    if (gear[j] != gear[i]) { c.GearChange[i] = true; break; }
            }
            // The car's heading over a window of 0.15 s either
            // side, and its rate of turn from the heading at the
            // window's two ends.
            {
                var heading = new double[n];
                lo = 0; hi = 0;
                for (int i = 0; i < n; i++) {
                    while (hi < n - 1 && ClockAt(hi) < ClockAt(i) + 0.15) hi++;
                    while (lo < i && ClockAt(lo) < ClockAt(i) - 0.15) lo++;
                    double dx = x[hi] - x[lo], dz = z[hi] - z[lo];
                    heading[i] = Math.Sqrt(dx * dx + dz * dz) > 0.5
                        ? Math.Atan2(dx, dz) : double.NaN;
                }
                // The sense is taken from the data: the rate of
                // turn summed against the lateral acceleration
                // while the car is moving.
                double yaw = 0;
                lo = 0; hi = 0;
                for (int i = 0; i < n; i++) {
                    while (hi < n - 1 && ClockAt(hi) < ClockAt(i) + 0.15) hi++;
                    while (lo < i && ClockAt(lo) < ClockAt(i) - 0.15) lo++;
                    double span = ClockAt(hi) - ClockAt(lo);
                    if (span < 0.1 || double.IsNaN(heading[lo]) || double.IsNaN(heading[hi])) continue;
                    double dh = heading[hi] - heading[lo];
                    while (dh > Math.PI) dh -= 2 * Math.PI;
                    while (dh < -Math.PI) dh += 2 * Math.PI;
                    c.YawRate[i] = dh / span;
                    if (speed[i] > 10) yaw += c.YawRate[i] * latG[i];
                }
                if (yaw < 0)
                    for (int i = 0; i < n; i++) c.YawRate[i] = -c.YawRate[i];
            }
            return c;
        }
    }

    /// <summary>
    /// Which axle drives the car, read from the run itself:
    /// none for RBR, for very short runs and for runs whose
    /// wheel speeds are all zero.
    /// </summary>
    public static DriveReading ReadDrive(Run run) {
        try {
            int n = run.Count;
            if (run.Meta.Game == "rbr" || n < 10) return DriveReading.None;
            var speed = run[Ch.Speed];
            var w = Wheels.Select(c => run[c]).ToArray();
            if (w.All(col => col.All(v => Math.Abs(v) < 0.0001f))) return DriveReading.None;
            var ctx = Context.Of(run);
            var (droopEnd, droopLow) = DroopEnds(run);
            return ReadDrive(run, ctx,
                (wheel, i) => !double.IsNaN(droopEnd[wheel])
                    && (droopLow[wheel]
                        ? run[Susp[wheel]][i] <= droopEnd[wheel]
                        : run[Susp[wheel]][i] >= droopEnd[wheel]),
                i => speed[i] * 3.6 >= CauseTuning.SlipScaleMinKmh
                    && Math.Abs(run[Ch.LatG][i]) < CauseTuning.SlipScaleStraightG
                    && Math.Abs(run[Ch.SlipAngle][i]) < CauseTuning.SlipScaleSlideDeg
                    && run[Ch.Brake][i] < 0.02f
                    && run[Ch.Handbrake][i] < 0.02f
                    && !ctx.Out[i],
                (wheel, i) => w[wheel][i]
                    / (speed[i] * Math.Cos(run[Ch.SlipAngle][i] * Math.PI / 180)));
        } catch (Exception) { return DriveReading.None; }
    }

    /// <summary>
    /// The drive reading from full-throttle samples on the
    /// straight with no wheel in the air: the median wheel to
    /// ground speed ratio of each axle, and the seconds counted.
    /// </summary>
    private static DriveReading ReadDrive(Run run, Context ctx,
        Func<int, int, bool> air, Func<int, bool> straight,
        Func<int, int, double> ratio) {
        int n = run.Count;
        bool Full(int j) => run[Ch.Throttle][j] >= CauseTuning.SlipDrivenThrottle && run[Ch.Clutch][j] < CauseTuning.SlipClutchIn && !ctx.GearChange[j];
        var f = new List<double>();
        var r = new List<double>();
        double seconds = 0;
        for (int i = 0; i < n; i++) {
            if (!(straight(i) && Full(i))) continue;
            bool counted = false;
            if (!air(0, i) && !air(1, i)) { f.Add((ratio(0, i) + ratio(1, i)) / 2); counted = true; }
            if (!air(2, i) && !air(3, i)) { r.Add((ratio(2, i) + ratio(3, i)) / 2); counted = true; }
            if (counted && i > 0 && !air(0, i) && !air(1, i) && !air(2, i) && !air(3, i))
                seconds += Math.Clamp(TimeOf(run, i) - TimeOf(run, i - 1), 0, 0.1);
        }
        if (f.Count < CauseTuning.SlipDrivenMinSamples || r.Count < CauseTuning.SlipDrivenMinSamples)
            return DriveReading.None with { Seconds = Math.Round(seconds, 3) };
        double fm = Median(f), rm = Median(r);
        string drive = rm - fm > CauseTuning.SlipDrivenRise ? "rear" : fm - rm > CauseTuning.SlipDrivenRise ? "front" : "both";
        return new DriveReading(drive, Math.Round(fm, 4), Math.Round(rm, 4), Math.Round(seconds, 3));
    }

    /// <summary>
    /// The car's known driven axle, for DiRT 2 only, from the
    /// game's own car list.
    /// </summary>
    public static string? KnownDrive(RunMeta meta) {
        if (meta.Game != "dr2") return null;
        return Dr2Names.AllCars.FirstOrDefault(c => c.Name == meta.Car)?.Drive switch {
            "FWD" => "front",
            "RWD" => "rear",
            "4WD" => "both",
            _ => null };
    }

    /// <summary>
    /// Where each wheel's suspension sits at the end of its
    /// travel (the wheel in the air): the end where the rolling
    /// samples pile up — always the low end for WRC and ACR —
    /// with at least five samples in the pile. NaN where the
    /// run does not say.
    /// </summary>
    private static (double[] end, bool[] low) DroopEnds(Run run) {
        var end = new double[4];
        var low = new bool[4];
        Array.Fill(end, double.NaN);
        for (int axle = 0; axle < 4; axle++) {
            var s = run[Susp[axle]];
            var rolling = new List<float>(s.Length);
            for (int i = 0; i < s.Length; i++)
                if (run[Ch.Speed][i] > 5f) rolling.Add(s[i]);
            if (rolling.Count < 100) continue;
            rolling.Sort();
            double lo = rolling[0], hi = rolling[^1];
            double range = hi - lo;
            if (range < 1e-4) continue;
            double pile = range * CauseTuning.SlipDroopPileShare;
            int nlo = rolling.Count(v => v <= lo + pile);
            int nhi = rolling.Count(v => v >= hi - pile);
            bool floorLow = run.Meta.Game is "wrc" or "acr" || nlo >= nhi;
            int near = floorLow ? nlo : nhi;
            if (near < CauseTuning.SlipDroopMinSamples) continue;
            low[axle] = floorLow;
            end[axle] = floorLow ? lo + range * CauseTuning.SlipDroopShare : hi - range * CauseTuning.SlipDroopShare;
        }
        return (end, low);
    }

    /// <summary>
    /// The per-sample wheel slip of one run, calibrated.
    /// </summary>
    public static SlipSeries Series(Run run, SlipCalibration cal) =>
        Series(run.Data, run.Count, run.Meta.Game, cal, Context.Of(run));

    /// <summary>
    /// The same for a trace: the run's channels on the trace's
    /// distance grid, with the owned incident intervals left out.
    /// </summary>
    public static SlipSeries Series(Trace trace, string game, SlipCalibration cal,
                                    IReadOnlyList<(double, double)>? owned = null) =>
        Series(trace.Data, trace.Count, game, cal, Context.Of(trace.Data, trace.Count, owned));

    private static SlipSeries Series(float[][] d, int n, string game, SlipCalibration cal,
                                     Context ctx) {
        var speed = d[(int)Ch.Speed];
        var slide = d[(int)Ch.SlipAngle];
        var throttle = d[(int)Ch.Throttle];
        var brake = d[(int)Ch.Brake];
        var clutch = d[(int)Ch.Clutch];
        var hbrake = d[(int)Ch.Handbrake];
        var w = Wheels.Select(c => d[(int)c]).ToArray();
        var s = Susp.Select(c => d[(int)c]).ToArray();
        var r = new SlipSeries {
            Count = n,
            Wheel = new[] {
                new float[n], new float[n], new float[n], new float[n]
            },
            WheelDiff = new[] {
                new float[n], new float[n], new float[n], new float[n]
            },
            WheelRaw = new[] {
                new float[n], new float[n], new float[n], new float[n]      // Raw
            },
            Front = new float[n], Rear = new float[n], FrontDiff = new float[n],
            RearDiff = new float[n], LeftOut = new string[n],
            Air = new[] {
                new bool[n], new bool[n], new bool[n], new bool[n]
            },
            LowSpeed = new bool[n],
            FrontLessExact = new bool[n],
            RearLessExact = new bool[n],
            Ground = new float[n]
        };
        double width = cal.Track is { } track ? track / 2 : 0;
        for (int i = 0; i < n; i++) {
            string? why = ctx.Why[i];
            if (why == null && hbrake[i] > 0.3) why = "handbrake";
            if (why == null && ctx.GearChange[i]) why = "gear-change";
            if (why == null && clutch[i] > CauseTuning.SlipClutchIn) why = "clutch";
            if (why == null && brake[i] >= CauseTuning.SlipBothPedalsBrake && throttle[i] >= CauseTuning.SlipBothPedalsThrottle) why = "left-foot";
            r.LeftOut[i] = why;
            double cos = Math.Cos(slide[i] * Math.PI / 180);
            double ground = Math.Max(0, speed[i] * cos);
            // The ground speed along the car's heading, clamped
            // to zero.
            r.Ground[i] = (float)ground;
            bool slow = speed[i] * 3.6 < CauseTuning.SlipLowSpeedKmh;
            r.LowSpeed[i] = slow;
            // A large slip angle makes the comparison less exact:
            // over 20 degrees at the front and 30 at the rear.
            double angle = Math.Abs(slide[i]);
            r.FrontLessExact[i] = angle > CauseTuning.SlipFrontSlideDeg;
            r.RearLessExact[i] = angle > CauseTuning.SlipRearSlideDeg;
            double yaw = i < ctx.YawRate.Length ? ctx.YawRate[i] : 0;
            for (int wheel = 0; wheel < 4; wheel++) {
                r.Air[wheel][i] = cal.DroopEnd != null
                    && !double.IsNaN(cal.DroopEnd[wheel])
                    && (cal.DroopIsLow[wheel]
                        ? s[wheel][i] <= cal.DroopEnd[wheel]
                        : s[wheel][i] >= cal.DroopEnd[wheel]);
                bool isRight = wheel % 2 == 1;
                // Each wheel's own ground speed: the car's, plus
                // or minus half the track times the rate of turn
                // (the right wheels inside for a positive turn).
                double valid = Math.Max(0, ground + (isRight ? -1 : +1) * width * yaw);
                // The wheel speed in the game's own scale.
                double speedAt = w[wheel][i] / cal.Scale[wheel];
                bool gap = why != null || r.Air[wheel][i];
                r.WheelDiff[wheel][i] = gap ? float.NaN : (float)(speedAt - valid);
                r.Wheel[wheel][i] = gap || slow || valid < 0.5
                    ? float.NaN : (float)((speedAt - valid) / valid);
                r.WheelRaw[wheel][i] = r.Air[wheel][i] || slow || valid < 0.5      // Raw
                    ? float.NaN : (float)((speedAt - valid) / valid);                // Raw
            }
            for (int axle = 0; axle < 2; axle++) {
                bool gap = why != null
                    || r.Air[axle * 2][i] || r.Air[axle * 2 + 1][i];
                double rate = (w[axle * 2][i] / cal.Scale[axle * 2]
                             + w[axle * 2 + 1][i] / cal.Scale[axle * 2 + 1]) / 2;
                float diff = gap ? float.NaN : (float)(rate - ground);
                float slip = gap || slow || ground < 0.5
                    ? float.NaN : (float)((rate - ground) / ground);
                if (axle == 0) {
                    r.FrontDiff[i] = diff; r.Front[i] = slip;
                } else {
                    r.RearDiff[i] = diff; r.Rear[i] = slip;
                }
            }
        }
        return r;
    }

    /// <summary>
    /// The axles that move the car, from the calibrated drive:
    /// none when the drive is unknown.
    /// </summary>
    public static int[] DrivenAxles(SlipCalibration cal) => cal.DrivenAxle switch {
        "front" => [0],
        "rear" => [1],
        "both" => [0, 1],
        _ => []
    };

    /// <summary>
    /// The driven axles' mean slip at one sample — NaN where any
    /// of them is gone.
    /// </summary>
    private static double DrivenSlip(SlipSeries s, int[] axles, int i) {
        double sum = 0;
        foreach (int a in axles) {
            float v = s.Axle(a, i);
            if (float.IsNaN(v)) return double.NaN;
            sum += v;
        }
        return axles.Length == 0 ? double.NaN : sum / axles.Length;
    }

    /// <summary>
    /// The driven bout in [from, to]: the samples on the power
    /// with a valid driven slip — its length, peak and median
    /// slip, the excess over the usual and the learned slip,
    /// the inside-minus-outside wheel gap per axle, the mean
    /// acceleration per gear and speed band, and how far the
    /// slip angle grew while over the bar. Null when there is
    /// no valid bout.
    /// </summary>
    public static ExitSlip? Exit(Trace t, SlipSeries s, SlipCalibration cal,
                                 int from, int to, int direction,
                                 double? usual, double? learned = null) {
        if (!cal.HasSlip) return null;
        var axles = DrivenAxles(cal);
        if (axles.Length == 0) return null;
        var throttle = t[Ch.Throttle];
        var time = t[Ch.Time];
        var speed = t[Ch.Speed];
        var gear = t[Ch.Gear];
        from = Math.Clamp(from, 0, t.Count - 1);
        to = Math.Clamp(to, 0, t.Count - 1);
        var bout = new List<int>();
        for (int i = from; i <= to; i++)
            if (throttle[i] > CauseTuning.SlipExitThrottle && !double.IsNaN(DrivenSlip(s, axles, i)))
                bout.Add(i);
        if (bout.Count == 0) return null;
        var magnitudes = bout.Select(i => DrivenSlip(s, axles, i)).ToList();
        int peak = bout[magnitudes.IndexOf(magnitudes.Max())];
        double step = t.Step;
        double slipT(int i) =>
            i + 1 < t.Count ? Math.Max(0, time[i + 1] - time[i]) : 0;
        // The samples beyond the usual slip, in metres and seconds.
        double? excess = null;
        double? excessSeconds = null;
        if (usual != null) {
            double u = usual.Value;
            var keep = bout.Where(i => DrivenSlip(s, axles, i) > u + CauseTuning.SlipAboveUsualMargin).ToList();
            excess = Math.Round(keep.Count * step, 1);
            excessSeconds = Math.Round(keep.Sum(slipT), 3);
        }
        var medians = new double?[2];
        foreach (int a in axles) {
            int inside = a * 2 + (direction >= 0 ? 1 : 0);
            int outside = a * 2 + (direction < 0 ? 1 : 0);
            var gap = bout.Select(i => (double)s.Wheel[inside][i] - s.Wheel[outside][i])
                          .Where(v => !double.IsNaN(v)).ToList();
            medians[a] = gap.Count == 0 ? null : Math.Round(Median(gap), 4);
        }
        double steps = 0;
        int bouts = 0;
        var cells = new Dictionary<(int, int), (int n, double steps)>();
        foreach (int i in bout) {
            if (i + 1 >= t.Count) continue;
            double dt = time[i + 1] - time[i];
            if (dt <= 0) continue;
            double accel = (speed[i + 1] - speed[i]) / dt;
            steps += accel;
            bouts++;
            var cell = ((int)Math.Round(gear[i]), (int)(speed[i] * 3.6 / 10));
            var prev = cells.GetValueOrDefault(cell);
            cells[cell] = (prev.n + 1, prev.steps + accel / G);
        }
        // The seconds beyond the learned slip.
        double? learnedSeconds = null;
        if (learned != null) {
            double l = learned.Value;
            var keep = bout.Where(i => DrivenSlip(s, axles, i) > l + CauseTuning.SlipAboveUsualMargin).ToList();
            learnedSeconds = Math.Round(keep.Sum(slipT), 3);
        }
        // How far the slip angle grew over the samples beyond the
        // learned slip, or the usual one where none is learned.
        double? slideGrowth = null;
        double? bar = learned ?? usual;
        if (bar != null) {
            var slide = t[Ch.SlipAngle];
            var over = bout.Where(i => DrivenSlip(s, axles, i) > bar.Value + CauseTuning.SlipAboveUsualMargin).ToList();
            if (over.Count > 0)
                slideGrowth = Math.Round(Math.Max(0f, over.Max(i => Math.Abs(slide[i]))
                                                      - Math.Abs(slide[over[0]])), 1);
        }
        return new ExitSlip(
            bout.Count,
            Math.Round(bout.Count * step, 1),
            Math.Round(bout.Sum(slipT), 3),
            Math.Round(magnitudes.Max(), 4),
            Math.Round(Median(magnitudes), 4),
            excess,
            excessSeconds,
            medians,
            bouts > 0 ? Math.Round(steps / bouts / G, 3) : 0,
            (int)Math.Round(gear[peak]),
            learnedSeconds,
            slideGrowth,
            cells.OrderBy(z => z.Key.Item1).ThenBy(z => z.Key.Item2)
                 .Select(z => new ExitCell(z.Key.Item1, z.Key.Item2, z.Value.n,
                                           Math.Round(z.Value.steps / z.Value.n, 4)))
                 .ToList());
    }

    /// <summary>
    /// The braking bout in [from, to]: the samples on the brake
    /// that are not left out and not slow — per axle its slip,
    /// its locked time and the left-minus-right wheel gap, which
    /// axle locked first, the mean deceleration, and whether a
    /// wheel was locked at the turn-in. Null when nothing was
    /// braked.
    /// </summary>
    public static BrakingSlip? Braking(Trace t, SlipSeries s, SlipCalibration cal, string game,
                                       int from, int to, int turnIn) {
        if (!cal.HasSlip) return null;
        var brake = t[Ch.Brake];
        var time = t[Ch.Time];
        var speed = t[Ch.Speed];
        from = Math.Clamp(from, 0, t.Count - 1);
        to = Math.Clamp(to, 0, t.Count - 1);
        var counted = new List<int>();
        for (int i = from; i <= to; i++)
            if (brake[i] > 0.1 && s.LeftOut[i] == null && !s.LowSpeed[i])
                counted.Add(i);
        if (counted.Count == 0) return null;
        double step = t.Step;
        var firstLock = new int?[2];
        bool Locked(int wheel, int i) =>
            !float.IsNaN(s.Wheel[wheel][i]) && s.Wheel[wheel][i] < -0.9;
        double slipT(int i) =>
            i + 1 < t.Count ? Math.Max(0, time[i + 1] - time[i]) : 0;
        AxleBraking? AxleOf(int axle) {
            var valid = counted.Where(i => !s.AxleOut(axle, i) && !float.IsNaN(s.Axle(axle, i))).ToList();
            if (valid.Count == 0) return null;
            var slips = valid.Select(i => (double)s.Axle(axle, i)).ToList();
            var locked = valid.Where(i => Locked(axle * 2, i) || Locked(axle * 2 + 1, i)).ToList();
            if (locked.Count > 0) firstLock[axle] = locked[0];
            var split = valid.Select(i => (double)s.Wheel[axle * 2][i] - s.Wheel[axle * 2 + 1][i])
                             .Where(v => !double.IsNaN(v)).ToList();
            string? note = axle == 1 && NoHandbrake.Contains(game)
                ? "cannot-be-told-from-the-handbrake" : null;
            return new AxleBraking(
                Math.Round(slips.Min(), 4),
                Math.Round(Median(slips), 4),
                Math.Round(locked.Count * step, 1),
                Math.Round(locked.Sum(slipT), 3),
                split.Count > 0 ? Math.Round(Median(split), 4) : 0,
                note);
        }
        var front = AxleOf(0);
        var rear = AxleOf(1);
        string? firstLocked = firstLock[0] is int frontAt
            ? (firstLock[1] is int rearAt && rearAt < frontAt ? "rear" : "front")
            : firstLock[1] != null ? "rear" : null;
        double decel = 0;
        int samples = 0;
        foreach (int i in counted) {
            if (i + 1 >= t.Count) continue;
            double dt = time[i + 1] - time[i];
            if (dt <= 0) continue;
            decel += (speed[i] - speed[i + 1]) / dt;
            samples++;
        }
        bool lockedAtTurnIn = false;
        int turn = Math.Clamp(turnIn, 0, t.Count - 1);
        if (turn >= from && turn <= to && counted.Contains(turn))
            lockedAtTurnIn = Locked(0, turn) || Locked(1, turn);
        return new BrakingSlip(counted.Count, Math.Round(counted.Count * step, 1),
                               front, rear, firstLocked,
                               samples > 0 ? Math.Round(decel / samples / G, 3) : 0,
                               lockedAtTurnIn);
    }

    /// <summary>
    /// Both corners' measures in one pass over the run: the
    /// calibration, the launch and the restarts, and per corner
    /// zone the exit bout and the braking bout, with the judged
    /// corners' median slips per severity; the exits are then
    /// measured again against their severity's median.
    /// </summary>
    public static (WheelSlipReview review, ExitSlip[] exits, BrakingSlip[] braking)
        Review(Run run, Trace trace, IReadOnlyList<ZoneResult> cornerZones,
               IReadOnlyList<bool> judged, IReadOnlyList<(double, double)>? owned,
               IReadOnlyList<Incident> incidents,
               Func<string, double?>? learnedExit = null) {
        var cal = Calibrate(run);
        var launchEnd = cornerZones.Count > 0 ? cornerZones[0].Zone.Corner.Start * trace.Step : (double?)null;
        var launch = Launch.Start(run, cal, launchEnd, null);
        var restarts = Launch.Restarts(run, cal, incidents);
        var exits = new ExitSlip[cornerZones.Count];
        var exitBySeverity = new Dictionary<string, double>();
        var brakeFrontBySeverity = new Dictionary<string, double>();
        var brakeRearBySeverity = new Dictionary<string, double>();
        if (!cal.HasSlip || cornerZones.Count == 0)
            return (new WheelSlipReview(cal, launch, restarts, exitBySeverity,
                                        brakeFrontBySeverity, brakeRearBySeverity), exits,
                    new BrakingSlip[cornerZones.Count]);
        var s = Series(trace, run.Meta.Game, cal, owned);
        float step = trace.Step;
        int last = trace.Count - 1;
        int Idx(double metres) => Math.Clamp((int)Math.Round(metres / step), 0, last);
        var ends = new (int from, int to, int direction)[cornerZones.Count];
        var braking = new BrakingSlip[cornerZones.Count];
        var firstExit = new ExitSlip[cornerZones.Count];
        for (int zoneIndex = 0; zoneIndex < cornerZones.Count; zoneIndex++) {
            var cz = cornerZones[zoneIndex];
            var c = cz.Zone.Corner;
            int from = Idx(cz.You.MinAt);
            // The exit runs to the zone's end, at most 20 metres
            // past the corner.
            int to = Math.Min(Math.Clamp(cz.Zone.End, 0, last), c.End + (int)(20 / step));
            ends[zoneIndex] = (from, to, c.Direction);
            firstExit[zoneIndex] = Exit(trace, s, cal, from, to, c.Direction, null);
            // The braking bout runs from the player's own braking
            // point, or the zone's start where there is none, to
            // the minimum-speed point.
            int bfrom = cz.You.BrakePoint is double brakePoint
                ? Idx(brakePoint) : Math.Clamp(cz.Zone.Start, 0, last);
            braking[zoneIndex] = Braking(trace, s, cal, run.Meta.Game, bfrom, from,
                                         c.Start);
        }
        // Per severity, over the judged corners: the median of the
        // first exit's slip and of each braking bout's front and
        // rear slip.
        bool Judged(int i) => i < judged.Count && judged[i];
        var exitIdx = Enumerable.Range(0, cornerZones.Count)
            .Where(i => Judged(i) && firstExit[i] is not null);
        foreach (var (grade, v) in CornerCauses.ByGrade(exitIdx.Select(i =>
                (cornerZones[i].Zone.Corner.Severity, firstExit[i].MedianSlip)), CornerCauses.Median))
            exitBySeverity[grade] = Math.Round(v, 4);
        var frontIdx = Enumerable.Range(0, cornerZones.Count)
            .Where(i => Judged(i) && braking[i]?.Front != null);
        foreach (var (grade, v) in CornerCauses.ByGrade(frontIdx.Select(i =>
                (cornerZones[i].Zone.Corner.Severity, braking[i].Front!.MedianSlip)), CornerCauses.Median))
            brakeFrontBySeverity[grade] = Math.Round(v, 4);
        var rearIdx = Enumerable.Range(0, cornerZones.Count)
            .Where(i => Judged(i) && braking[i]?.Rear != null);
        foreach (var (grade, v) in CornerCauses.ByGrade(rearIdx.Select(i =>
                (cornerZones[i].Zone.Corner.Severity, braking[i].Rear!.MedianSlip)), CornerCauses.Median))
            brakeRearBySeverity[grade] = Math.Round(v, 4);
        // Each exit again, against its severity's median and the
        // learned slip.
        for (int zoneIndex = 0; zoneIndex < cornerZones.Count; zoneIndex++) {
            var grade = cornerZones[zoneIndex].Zone.Corner.Severity;
            var u = ends[zoneIndex];
            exits[zoneIndex] = firstExit[zoneIndex] == null ? null
                : Exit(trace, s, cal, u.from, u.to, u.direction,
                       exitBySeverity.TryGetValue(grade, out double gu) ? gu : null,
                       learnedExit?.Invoke(grade));
        }
        return (new WheelSlipReview(cal, launch, restarts, exitBySeverity,
                                    brakeFrontBySeverity, brakeRearBySeverity), exits, braking);
    }

    /// <summary>
    /// The corner severity at every sample of the run
    /// ("straight" outside corners), from the corners found on
    /// the run's trace.
    /// </summary>
    private static string[] Grades(Run run) {
        var grade = Enumerable.Repeat("straight", run.Count).ToArray();
        var trace = Trace.FromRun(run, 1f);
        if (trace.Count < 50) return grade;
        var perTrace = new string[trace.Count];
        Array.Fill(perTrace, "straight");
        foreach (var corner in StageMap.FindCorners(trace, StageMap.Curvature(trace), run.Meta.Pacenotes)) {
            int end = Math.Min(corner.End, perTrace.Length - 1);
            for (int i = Math.Max(0, corner.Start); i <= end; i++) perTrace[i] = corner.Severity;
        }
        // Projected onto the run through its own Distance channel.
        var dist = run[Ch.Distance];
        for (int i = 0; i < run.Count; i++) {
            int j = (int)Math.Round(dist[i] / trace.Step);
            if (j >= 0 && j < perTrace.Length) grade[i] = perTrace[j];
        }
        return grade;
    }

    private static double TimeOf(Run run, int i) => run[Ch.Time][i];

    private static double Median(List<double> values) {
        values.Sort();
        int n = values.Count;
        if (n == 0) return double.NaN;
        return n % 2 == 1 ? values[n / 2] : (values[n / 2 - 1] + values[n / 2]) / 2;
    }
}
