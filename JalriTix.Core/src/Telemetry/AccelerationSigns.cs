using System;

namespace JalriTix.Core.Telemetry;

/// <summary>
/// Semantic check on the Dirt Rally 2 lateral and longitudinal accelerations: whether
/// the sign convention in the file actually agrees with the motion. The channels are
/// checked against the motion rather than taken on faith, and a channel found to run
/// the opposite way round is negated in place.
/// 
/// The test is a time-windowed fit, not a difference between neighbouring samples.
/// Around every sample a window reaching up to half a second either side is taken;
/// the heading change across it gives the expected lateral acceleration and the speed
/// change across it gives the expected longitudinal one. Windows shorter than 0.4 s on
/// either side, or whose positions jump further than the speed allows, are skipped.
/// </summary>
public static class AccelerationSigns
{
    public const string Agrees = "agrees";
    public const string Flipped = "flipped";
    public const string NotChecked = "not checked";

    // Window half-width in seconds, speed floors in m/s and the accelerations (in g)
    // a sample must reach to count as evidence.
    public const double HalfWindow = 0.5;
    public const double MinCorneringSpeed = 8.0;
    public const double MinSpeed = 5.0;
    public const double CorneringG = 0.3;
    public const double SpeedChangeG = 0.2;

    // Evidence gates: enough seconds of strong motion to say anything, and the two
    // channels must pull one way — at least a quarter of the evidence behind the sign.
    public const double MinSeconds = 5.0;
    public const double Agreement = 0.25;

    private const double G = 9.80665;

    // DR2 only: other titles' markers differ and nothing here has been checked against
    // them, so the switch lives here rather than in each caller.
    public static bool CheckedFor(string game) => game == "dr2";

    public static Result? Apply(Run run) =>
        CheckedFor(run.Meta.Game) && run.Count > 0 ? Fix(run) : null;

    public static Result Fix(Run run)
    {
        var (lateral, longitudinal) = Measure(run);
        if (lateral.Outcome == Flipped) Negate(run[Ch.LatG]);
        if (longitudinal.Outcome == Flipped) Negate(run[Ch.LongG]);
        return new(lateral, longitudinal);
    }

    public static (Check Lateral, Check Longitudinal) Measure(Run run)
    {
        var n = run.Count;
        var time = run[Ch.Time]; var x = run[Ch.X]; var z = run[Ch.Z]; var speed = run[Ch.Speed];
        var lateral = run[Ch.LatG]; var longitudinal = run[Ch.LongG];

        var lat = new Sums();
        var lon = new Sums();
        var start = 0;
        var finish = 0;
        for (var i = 0; i < n; i++)
        {
            while (start < i && time[start] < time[i] - HalfWindow) start++;
            if (finish < i) finish = i;
            while (finish < n - 1 && time[finish + 1] <= time[i] + HalfWindow) finish++;
            var backward = time[i] - time[start];
            var forward = time[finish] - time[i];
            if (backward < 0.4 || forward < 0.4) continue;

            var width = i > 0 ? Math.Clamp(time[i] - time[i - 1], 0, 0.1) : 0d;
            var backX = x[i] - x[start]; var backZ = z[i] - z[start];
            var fwdX = x[finish] - x[i]; var fwdZ = z[finish] - z[i];
            var backDist = Math.Sqrt(backX * backX + backZ * backZ);
            var fwdDist = Math.Sqrt(fwdX * fwdX + fwdZ * fwdZ);
            var windowSpeed = Math.Max(speed[i], Math.Max(speed[start], speed[finish]));

            // A position that moves further than twice the window's top speed allows,
            // plus five metres, is a jump (a reset or restart), not driving.
            if (backDist > windowSpeed * backward * 2 + 5) continue;
            if (fwdDist > windowSpeed * forward * 2 + 5) continue;

            // Floor: at walking speed the speed change says nothing useful.
            if (speed[i] >= MinSpeed)
            {
                var frac = (speed[finish] - speed[start]) / (backward + forward);
                lon.Add(longitudinal[i], frac / G, Math.Abs(frac / G) >= SpeedChangeG ? width : 0);
            }

            // The yaw test needs a heading: cornering speed and at least a metre of
            // travel on each side of the sample.
            if (speed[i] >= MinCorneringSpeed && backDist >= 1 && fwdDist >= 1)
            {
                var turn = Math.Atan2(fwdX, fwdZ) - Math.Atan2(backX, backZ);
                while (turn > Math.PI) turn -= 2 * Math.PI;
                while (turn < -Math.PI) turn += 2 * Math.PI;
                var expected = speed[i] * turn / ((backward + forward) / 2) / G;
                lat.Add(lateral[i], expected, Math.Abs(expected) >= CorneringG ? width : 0);
            }
        }
        return (lat.Judge(), lon.Judge());
    }

    private static void Negate(float[] column)
    {
        for (var i = 0; i < column.Length; i++) column[i] = -column[i];
    }

    public sealed record Check(string Outcome, double Ratio, double Seconds);
    public sealed record Result(Check Lateral, Check Longitudinal)
    {
        public bool Changed => Lateral.Outcome == Flipped || Longitudinal.Outcome == Flipped;
    }

    private sealed class Sums
    {
        private double _signed, _absolute, _xx, _seconds;

        public void Add(double channel, double moved, double seconds)
        {
            var product = channel * moved;
            _signed += product;
            _absolute += Math.Abs(product);
            _xx += moved * moved;
            _seconds += seconds;
        }

        public Check Judge()
        {
            var ratio = _xx > 0 ? Math.Round(_signed / _xx, 3) : 0;
            var seconds = Math.Round(_seconds, 1);
            var agreeing = seconds >= MinSeconds && _absolute > 0 && _signed >= Agreement * _absolute;
            var flipped = seconds >= MinSeconds && _absolute > 0 && _signed <= -Agreement * _absolute;
            return new(agreeing ? Agrees : flipped ? Flipped : NotChecked, ratio, seconds);
        }
    }
}
