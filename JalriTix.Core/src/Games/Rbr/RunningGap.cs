using System;

namespace JalriTix.Core.Games.Rbr;

/// <summary>
/// One driver's live position against another driver's run.
///
/// Both travel the same route, so the gap is where along it the car is and what time the
/// reference was there. <see cref="Update"/> scores each candidate spot by its distance
/// from the line, how far along the line it is from the last spot, and how much it would
/// move the gap.
///
/// Stateful and not thread-safe: one instance per viewing session.
/// </summary>
public sealed class RunningGap(GapReference reference)
{
    /// <summary>
    /// How far off the reference line, in metres, the car may be before it counts as lost;
    /// <see cref="Update"/> answers null then.
    /// </summary>
    public const double LostMetres = 25;

    /// <summary>Search window around the car's last spot, in metres along the route behind
    /// and ahead of it.</summary>
    public const double BackMetres = 30, AheadMetres = 120;

    /// <summary>
    /// How far the car may move between two updates, in metres, before its last spot is no
    /// longer trusted and the whole route is searched.
    /// </summary>
    public const double JumpMetres = 20;

    /// <summary>
    /// Along-route metres that cost as much as one metre off the line: ~1 m off the line
    /// and 50 m of travelled distance tie this way. This is the hysteresis: while the car
    /// keeps pace along the line, a short weave does not ping-pong between two stretches
    /// of the line.
    /// </summary>
    public const double AlongWeight = 0.02;

    /// <summary>Seconds of change in the gap that cost as much as one metre off the line.</summary>
    public const double SteadyWeight = 1;

    private readonly GapReference _ref = reference;
    private int _mirror;
    private double _lastX, _lastY, _lastH, _lastAlong, _lastGap;
    private int _segment = -1;

    /// <summary>
    /// Distance from the reference line, in metres, of the spot the last update chose.
    /// </summary>
    public double LastOffset { get; private set; } = double.NaN;

    public GapReference Reference => _ref;

    /// <summary>
    /// Which copy of the route the driver is driving: 0 until settled, 1 as stored, -1
    /// mirrored (lateral X negated).
    /// </summary>
    public int Mirror => _mirror;

    public double? Update(double x, double y, double height, double stageTime, double distance)
    {
        if (Mirror == 0 && !SettleMirror(x, y, height, distance)) return null;

        double me = Mirror * x;
        bool jump = _segment >= 0 && Math.Sqrt(Sq(me - _lastX) + Sq(y - _lastY) + Sq(height - _lastH)) > JumpMetres;
        _lastX = me; _lastY = y; _lastH = height;

        var windowed = (Segment: -1, Along: 0.0, Off: double.MaxValue);
        if (_segment >= 0 && !jump)
        {
            var (from, to) = Window(_segment);
            windowed = Best(
                me, y, height,
                from, to, _lastAlong,
                (stageTime, _lastGap));
        }
        // Left the window, lost the segment, or jumped: search everywhere.
        if (windowed.Segment < 0 || windowed.Off > LostMetres)
            windowed = Best(me, y, height, 0, _ref.Count, distance, null);

        LastOffset = windowed.Off;
        if (windowed.Segment < 0 || windowed.Off > LostMetres) return null;

        _segment = windowed.Segment;
        _lastAlong = _ref.DistanceAt(windowed.Segment, windowed.Along);
        return _lastGap = stageTime - _ref.TimeAt(windowed.Segment, windowed.Along);
    }

    /// <summary>The viewed driver's finish time minus the reference's.</summary>
    public double AtFinish(double finishTime) => finishTime - _ref.FinishTime;

    private (int Segment, double Along, double Off) Best(
        double x, double y, double h, int from, int to, double expectedAlong, (double, double)? steady)
    {
        int segment = -1;
        double along = 0, off = double.MaxValue, best = double.MaxValue;
        for (int i = Math.Max(0, from); i < Math.Min(to, _ref.Count - 1); i++)
        {
            var (at, f, distance) = _ref.Nearest(x, y, h, i, i + 1);
            if (at < 0) continue;
            double score = distance
                + AlongWeight * Math.Abs(_ref.DistanceAt(at, f) - expectedAlong);

            if (steady is (double time, double held))
                score += SteadyWeight * Math.Abs(time - _ref.TimeAt(at, f) - held);

            if (score < best)
            {
                best = score; segment = at; along = f; off = distance;
            }
        }
        return (segment, along, off);
    }

    /// <summary>
    /// Segments within <see cref="BackMetres"/> behind <paramref name="segment"/> and
    /// <see cref="AheadMetres"/> ahead of it, end exclusive.
    /// </summary>
    private (int From, int To) Window(int segment)
    {
        double at = _ref.D[segment];

        int from = segment;
        while (from > 0 && at - _ref.D[from - 1] < BackMetres) from--;

        int to = segment + 1;
        while (to < _ref.Count - 1 && _ref.D[to] - at < AheadMetres) to++;

        return (from, to + 1);   // Nearest's bounds are end-exclusive
    }

    /// <summary>
    /// Decides which copy of the route this driver is driving from where they are: a
    /// placement wins only when it is near the line and the other one is far from it.
    /// </summary>
    private bool SettleMirror(double x, double y, double h, double distance)
    {
        double plain = _ref.Nearest(x, y, h, 0, _ref.Count).Off;
        double mirror = _ref.Nearest(-x, y, h, 0, _ref.Count).Off;
        if (plain <= MirrorNear && mirror >= MirrorFar) _mirror = 1;
        else if (mirror <= MirrorNear && plain >= MirrorFar) _mirror = -1;
        return _mirror != 0;
    }
    private const double MirrorNear = 15 /* metres*/, MirrorFar = 40;
    private static double Sq(double v) => v * v;
}

/// <summary>
/// The gap as the overlay prints it.
/// </summary>
public static class GapText
{
    /// <summary>The gap to one decimal with its sign; "0.0" when it rounds to zero.</summary>
    public static string Format(double gap)
    {
        double rounded = Math.Round(gap * 10, MidpointRounding.AwayFromZero) / 10;
        if (rounded == 0) return "0.0";
        string magnitude = Math.Abs(rounded).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);
        return (rounded > 0 ? "+" : "-") + magnitude;
    }

    /// <summary>
    /// Keeps the shown value while the gap stays within a twentieth of a second plus
    /// <paramref name="margin"/> of it, so the figure does not flicker on a rounding
    /// boundary; otherwise the gap rounded to a tenth.
    /// </summary>
    public static double Steady(double shown, double gap, double margin = 0.010)
    {
        double rounded = Math.Round(gap * 10, MidpointRounding.AwayFromZero) / 10;
        return Math.Abs(gap - shown) > 0.05 + margin ? rounded : shown;
    }
}
