using JalriTix.Core.Telemetry;

namespace JalriTix.Core.Analysis;

/// <summary>
/// Start-line measurements for a stage: reaction at green, time to 30 m, to 50
/// and to 100 km/h, wheelspin, clutch and first shift, and engine revs off the
/// line. Facts only.
/// </summary>
public static class Launch
{
    /// <summary>
    /// The start of a recorded run, measured from the frame where the stage
    /// clock begins to run.
    /// </summary>
    public static LaunchFacts Start(Telemetry.Run run, SlipCalibration? cal,
        double? firstCornerMetres = null, double? usualSlip = null)
        => Start(run.Data, run.Count, run.Meta.Game, cal, firstCornerMetres, usualSlip);

    /// <summary>
    /// The start of a run given as frames, one value per channel each. The
    /// frames are turned into channels and given ground speed before measuring.
    /// </summary>
    public static LaunchFacts Start(IReadOnlyList<float[]> frames, string? game, SlipCalibration? cal,
        double? firstCornerMetres = null, double? usualSlip = null)
    {
        var data = new float[Channels.Count][];
        for (var c = 0; c < data.Length; c++)
        {
            var row = new float[frames.Count];
            for (var i = 0; i < frames.Count; i++) row[i] = frames[i][c];
            data[c] = row;
        }
        GroundSpeed.Apply(new Telemetry.Run(new RunMeta { Game = game }, data));
        return Start(data, frames.Count, game, cal, firstCornerMetres, usualSlip);
    }

    private static LaunchFacts Start(float[][] d, int n, string? game, SlipCalibration? cal,
        double? firstCornerMetres, double? usualSlip)
    {
        var s = new Samples(d, n, game ?? "");
        if (n == 0) return new LaunchFacts { GreenMissing = "no-stage-clock" };

        // Green is the first frame where the stage time has begun to run.
        var from = -1;
        for (var i = 0; i < n; i++) if (s.Time[i] > 0) { from = i; break; }
        if (from < 0) return new LaunchFacts { GreenMissing = "no-stage-clock" };

        var origin = s.C(from) - s.Time[from];  // what the stage clock read at GREEN

        // More than a second into the stage and already moving: the recording
        // began after green.
        var late = s.Time[from] > 1.0 && s.Ground[from] * 3.6 > 9;
        if (late) return new LaunchFacts { GreenMissing = "recording-began-after-green" };

        // The frame before green, when there is one, holds what the car was
        // doing as the lights went out.
        var prev = from - 1;
        var window = CauseTuning.LaunchMaxAccel * Math.Max(0, s.C(from) - origin) * 3.6;
        var moved = (prev >= 0 && s.Ground[prev] * 3.6 > CauseTuning.LaunchMovedBeforeKmh)
                          || s.Ground[from] * 3.6 > window + CauseTuning.LaunchMovedBeforeKmh;
        double? reaction = null;
        string? reactionMissing = null;
        if (prev >= 0 ? s.Throttle[prev] > CauseTuning.LaunchThrottleOn : s.Throttle[from] > CauseTuning.LaunchThrottleOn) reactionMissing = "throttle-before-green";
        else for (var i = from; i < n; i++) if (s.Throttle[i] > CauseTuning.LaunchThrottleOn)
        {
            var at = s.C(i) - origin;
            if (at < CauseTuning.LaunchMinReaction) reactionMissing = "throttle-at-green";
            else reaction = Math.Round(at, 3);
            break;
        }

        double? moveReaction = null;
        if (!moved) for (var i = from; i < n; i++)
            if (s.Ground[i] * 3.6 > CauseTuning.LaunchMovingKmh) { moveReaction = Math.Round(Cross(s, i, CauseTuning.LaunchMovingKmh, origin) - origin, 3); break; }

        // A jump start is a rise in the penalty channel within the first five
        // seconds after green.
        var jump = false;
        var pen = s.Penalty[prev >= 0 ? prev : from];
        for (var i = from; i < n && s.C(i) - origin <= CauseTuning.LaunchJumpPenaltySeconds; i++)
            if (s.Penalty[i] > pen + 0.01f) { jump = true; break; }

        var f = Measure(s, prev >= 0 ? prev : from, origin, cal, firstCornerMetres, usualSlip);
        return f with
        {
            Kind = "start",
            From = Math.Round(origin, 3),
            ReactionThrottle = reaction,
            ReactionThrottleMissing = reactionMissing,
            ReactionMove = moveReaction,
            MovedBeforeGreen = moved,
            JumpStart = jump,
        };
    }

    /// <summary>
    /// After every stop or reset (<see cref="Incident"/>), the first moment the
    /// car was below walking pace with the throttle down, measured as a start
    /// from there.
    /// </summary>
    public static List<LaunchFacts> Restarts(Telemetry.Run run, SlipCalibration? cal,
        IReadOnlyList<Incident> incidents)
    {
        var s = new Samples(run.Data, run.Count, run.Meta.Game);
        var outList = new List<LaunchFacts>();
        foreach (var e in incidents.Where(e => e.Kind is "stop" or "reset"))
        {
            var i = 0;
            while (i < s.N && s.Time[i] < e.Time) i++;
            while (i < s.N && s.Ground[i] * 3.6 >= CauseTuning.LaunchRestartStillKmh) i++;    // still moving
            while (i < s.N && s.Throttle[i] <= CauseTuning.LaunchThrottleOn) i++;     // on the throttle
            if (i >= s.N) continue;                           // no such instant in this run
            var f = Measure(s, i, s.C(i), cal, null, null);
            outList.Add(f with { Kind = "restart", From = Math.Round(s.C(i), 3) });
        }
        return outList;
    }

    /// <summary>
    /// When the car passed `kmh`, linear between the two samples around the
    /// crossing, and never earlier than `floor`.
    /// </summary>
    private static double Cross(Samples s, int i, double kmh, double floor)
    {
        if (i == 0) return Math.Max(floor, s.C(0));
        var a = s.Ground[i - 1] * 3.6;     // ground speed, so the distance
        var b = s.Ground[i] * 3.6;         // measures are the real ones too
        var prev = Math.Max(floor, s.C(i - 1));
        if (b <= a || prev >= s.C(i)) return s.C(i);
        var f = Math.Clamp((kmh - a) / (b - a), 0, 1);
        return prev + f * (s.C(i) - prev);
    }

    /// <summary>
    /// Measures from `start`, with `from` as time zero, up to 15 seconds or the
    /// first corner when its distance is known.
    /// </summary>
    private static LaunchFacts Measure(Samples s, int start, double from, SlipCalibration? cal,
        double? firstCornerMetres, double? usualSlip)
    {
        var startDist = s.Distance[start];

        // The end of the measured run.
        var end = start;
        while (end + 1 < s.N && s.C(end + 1) - from <= CauseTuning.LaunchSeconds
               && (firstCornerMetres is not double corner || s.Distance[end + 1] <= corner))
            end++;

        // Time to 30 m.
        double? toShort = null;
        for (var i = start + 1; i < s.N && s.C(i) - from <= CauseTuning.LaunchSeconds; i++)
        {
            var metres = s.Distance[i] - startDist;
            if (metres < 30) continue;
            var before = s.Distance[i - 1] - startDist;
            var prev = Math.Max(from, s.C(i - 1));
            var t = metres > before ? Math.Clamp((30 - before) / (metres - before), 0, 1) : 1;
            toShort = Math.Round(prev + t * (s.C(i) - prev) - from, 3);
            break;
        }

        // Time and distance to 50 and to 100 km/h.
        double? toFirst = null, toFirstMetres = null, toSecond = null, toSecondMetres = null;
        for (var i = start; i <= end; i++)
        {
            var kmh = s.Ground[i] * 3.6;
            if (toFirst == null && kmh >= CauseTuning.LaunchFirstKmh)
            {
                toFirst = Math.Round(Cross(s, i, CauseTuning.LaunchFirstKmh, from) - from, 3);
                toFirstMetres = Math.Round(s.Distance[i] - startDist, 1);
            }
            if (toSecond == null && kmh >= CauseTuning.LaunchSecondKmh)
            {
                toSecond = Math.Round(Cross(s, i, CauseTuning.LaunchSecondKmh, from) - from, 3);
                toSecondMetres = Math.Round(s.Distance[i] - startDist, 1);
                break;
            }
        }

        // Wheelspin of the driven wheels over ground speed.
        var hasWheels = cal != null && cal.HasSlip && cal.DrivenAxle != null;
        double? maxExcess = null, maxExcessAt = null, maxSlip = null, maxSlipAt = null;
        double? aboveUsual = null, belowUsual = null;
        if (hasWheels)
        {
            var driven = cal!.DrivenAxle switch
            {
                "front" => new[] { 0, 1 },
                "rear" => new[] { 2, 3 },
                _ => new[] { 0, 1, 2, 3 },
            };
            double aboveSum = 0, belowSum = 0;
            for (var i = start; i <= end; i++)
            {
                var ground = Math.Max(0, s.Ground[i] * Math.Cos(s.Slide[i] * Math.PI / 180));
                var excess = driven.Average(w => s.Wheels[w][i] / cal.Scale[w]) - ground;
                var at = s.C(i) - from;
                var step = i + 1 <= end ? s.C(i + 1) - s.C(i) : 0;
                if (s.Ground[i] * 3.6 < CauseTuning.SlipLowSpeedKmh)
                {
                    if (maxExcess == null || excess * 3.6 > maxExcess)
                    {
                        maxExcess = Math.Round(excess * 3.6, 1);
                        maxExcessAt = Math.Round(at, 3);
                    }
                }
                else if (ground > 0.5)
                {
                    var slip = excess / ground;
                    if (maxSlip == null || slip > maxSlip)
                    {
                        maxSlip = Math.Round(slip, 4);
                        maxSlipAt = Math.Round(at, 3);
                    }
                    if (usualSlip is double usual)
                    {
                        if (slip > usual + CauseTuning.SlipAboveUsualMargin) aboveSum += step;
                        else belowSum += step;
                    }
                }
            }
            if (usualSlip != null)
            {
                aboveUsual = Math.Round(aboveSum, 3);
                belowUsual = Math.Round(belowSum, 3);
            }
        }

        // Mean throttle over the first three seconds.
        double throttleSum = 0;
        var throttleCount = 0;
        for (var i = start; i <= end && s.C(i) - from <= 3; i++)
        {
            throttleSum += s.Throttle[i];
            throttleCount++;
        }

        // The clutch coming out after it was pressed.
        double? clutchOut = null;
        var clutchIn = false;
        for (var i = start; i <= end; i++)
        {
            if (s.Clutch[i] > 0.1) clutchIn = true;
            else if (clutchIn)
            {
                clutchOut = Math.Round(s.C(i) - from, 3);
                break;
            }
        }

        // The first shift up from the gear the car moved off in.
        double? shiftAt = null, shiftKmh = null;
        int? shiftFrom = null, shiftTo = null;
        var gear = 0;
        var shiftIndex = -1;
        for (var i = start; i <= end; i++)
        {
            var g = (int)Math.Round((double)s.Gear[i]);
            if (gear <= 0)
            {
                if (g > 0 && s.Ground[i] * 3.6 > CauseTuning.LaunchMovingKmh) gear = g;
            }
            else if (g > gear)
            {
                shiftAt = Math.Round(s.C(i) - from, 3);
                shiftKmh = Math.Round(s.Ground[i] * 3.6, 1);
                shiftFrom = gear;
                shiftTo = g;
                shiftIndex = i;
                break;
            }
        }

        // Engine revs, when the recording has them.
        var hasRpm = false;
        for (var i = start; i <= end; i++)
            if (s.Rpm[i] > 1) { hasRpm = true; break; }

        double? rpmAtStart = null, peakRpm = null, lowestRpm = null, rpmFall = null;
        if (hasRpm)
        {
            rpmAtStart = Math.Round((double)s.Rpm[start]);
            var floor = start;
            while (floor < end && s.Throttle[floor] <= CauseTuning.LaunchBogThrottle) floor++;
            var floorAt = s.C(floor);
            var peak = double.NaN;
            for (var i = floor; i <= end && s.C(i) - floorAt <= CauseTuning.LaunchBogSeconds && (shiftIndex < 0 || i < shiftIndex); i++)
            {
                if (s.Throttle[i] <= CauseTuning.LaunchBogThrottle) continue;
                if (double.IsNaN(peak) || s.Rpm[i] > peak) peak = s.Rpm[i];
                var fall = peak - s.Rpm[i];
                if (rpmFall == null || fall > rpmFall)
                {
                    rpmFall = Math.Round(fall);
                    peakRpm = Math.Round(peak);
                    lowestRpm = Math.Round((double)s.Rpm[i]);
                }
            }
        }

        // Held at the top of the revs, on full throttle and moving, for 0.3 s.
        var limiter = false;
        if (hasRpm)
        {
            var last = shiftIndex >= 0 ? shiftIndex - 1 : end;
            double top = 0;
            for (var i = start; i <= last; i++)
                if (s.Throttle[i] > 0.8) top = Math.Max(top, s.Rpm[i]);
            double held = 0;
            for (var i = start; i < last && top > 0 && !limiter; i++)
            {
                held = s.Throttle[i] > 0.8 && s.Rpm[i] >= top * 0.99 && s.Ground[i] * 3.6 > 1
                    ? held + Math.Max(0, s.C(i + 1) - s.C(i))
                    : 0;
                limiter = held >= CauseTuning.LaunchLimiterSeconds;
            }
        }

        return new LaunchFacts
        {
            ToFirstSeconds = toFirst,
            ToFirstMetres = toFirstMetres,
            ToSecondSeconds = toSecond,
            ToSecondMetres = toSecondMetres,
            ToShortSeconds = toShort,
            LimiterHit = limiter,
            HasWheels = hasWheels,
            MaxExcessKmh = maxExcess,
            MaxExcessAt = maxExcessAt,
            MaxSlip = maxSlip,
            MaxSlipAt = maxSlipAt,
            SecondsAboveUsual = aboveUsual,
            SecondsBelowUsual = belowUsual,
            HasRpm = hasRpm,
            RpmAtStart = rpmAtStart,
            PeakRpm = peakRpm,
            LowestRpm = lowestRpm,
            RpmFall = rpmFall,
            ThrottleMean = throttleCount > 0 ? Math.Round(throttleSum / throttleCount, 3) : 0,
            ClutchOutAt = clutchOut,
            FirstShiftAt = shiftAt,
            FirstShiftKmh = shiftKmh,
            FirstShiftFrom = shiftFrom,
            FirstShiftTo = shiftTo,
        };
    }

    /// <summary>
    /// The channels of a recording that the launch measures use.
    /// </summary>
    private sealed class Samples
    {
        public int N;
        public float[] Time = null!, Clock = null!, Speed = null!, Throttle = null!,
                       Clutch = null!, Gear = null!, Rpm = null!, Distance = null!,
                       Penalty = null!, Slide = null!, X = null!, Z = null!;
        public float[][] Wheels = null!;
        public float[] Ground = null!;     // m/s
        private bool _clockOk;

        /// <summary>When each sample happened, on the stage clock when the
        /// recording has one that runs, otherwise on the recording's own time.</summary>
        public double C(int i) => _clockOk ? Clock[i] : Time[i];

        public Samples(float[][] d, int n, string game)
        {
            N = n;
            Time = d[(int)Ch.Time]; Clock = d[(int)Ch.Clock]; Speed = d[(int)Ch.Speed];
            Throttle = d[(int)Ch.Throttle]; Clutch = d[(int)Ch.Clutch];
            Gear = d[(int)Ch.Gear]; Rpm = d[(int)Ch.Rpm]; Distance = d[(int)Ch.Distance];
            Penalty = d[(int)Ch.Penalty];
            Slide = d[(int)Ch.SlipAngle]; X = d[(int)Ch.X]; Z = d[(int)Ch.Z];
            Wheels = [d[(int)Ch.WheelFL], d[(int)Ch.WheelFR], d[(int)Ch.WheelRL], d[(int)Ch.WheelRR]];
            _clockOk = n > 1 && Clock[n - 1] - Clock[0] > .5;
            Ground = (float[])Speed.Clone();
        }
    }
}
