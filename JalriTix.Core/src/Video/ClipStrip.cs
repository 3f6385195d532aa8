using System.Globalization;
using JalriTix.Core.Analysis;
using JalriTix.Core.Telemetry;

namespace JalriTix.Core.Video;

/// <summary>
/// Everything the strip needs, pre-computed, so the strip is a handful of array reads with
/// nothing to recompute per frame. Gear and speed are carried alongside for the labels.
/// </summary>
public sealed class ClipStrip
{
    private readonly double[] _time;
    private readonly float[] _throttle, _brake, _clutch, _steering;
    private readonly float[] _speedKmh, _gear;

    /// <summary>A reading never above this is treated as never used, so a disconnected axis
    /// collapses to nothing instead of drawing a flat useless line.</summary>
    private const float Used = 0.02f;

    /// <summary>The span of telemetry the strip covers, in seconds, scrolling with the
    /// playhead.</summary>
    public const double WindowSeconds = 5;

    /// <summary>Where the playhead sits along the strip's width, as a fraction. Right of the
    /// middle, so more of what has just happened is on show than of what is coming.</summary>
    public const double Playhead = 0.68;

    /// <summary>The strip's share of the bottom of the frame.</summary>
    public const double BandShare = 0.155;

    public bool HasThrottle { get; }
    public bool HasBrake { get; }
    public bool HasClutch { get; }
    public bool HasGear { get; }
    public bool HasSpeed { get; }
    public bool HasSteering { get; }
    public UnitSystem Unit { get; }
    public string SpeedLabel => Units.SpeedLabel(Unit);
    public double TopSpeed { get; }
    public int Count => _time.Length;

    private ClipStrip(
        double[] time, float[] throttle, float[] brake, float[] clutch, float[] steering,
        float[] speedKmh, float[] gear, UnitSystem unit)
    {
        _time = time;
        _throttle = throttle;
        _brake = brake;
        _clutch = clutch;
        _steering = steering;
        _speedKmh = speedKmh;
        _gear = gear;
        Unit = unit;

        HasThrottle = throttle.Any(v => v > Used);
        HasBrake = brake.Any(v => v > Used);
        HasClutch = clutch.Any(v => v > Used);
        HasGear = gear.Any(v => v != 0);
        HasSpeed = speedKmh.Any(v => v > .5f);
        HasSteering = steering.Any(v => Math.Abs(v) > .001f);

        // The speed is drawn against its own peak in the clip rather than a fixed scale, so the
        // line uses the whole band whatever the car is doing in it.
        TopSpeed = Math.Max(1, Units.Speed(speedKmh.Length == 0 ? 0 : speedKmh.Max(), unit));
    }

    /// <summary>
    /// Lines a run up against the video's own clock. Returns null when there is nothing usable to
    /// draw - a clock that never advances, which is what a half-finished file looks like.
    /// </summary>
    public static ClipStrip? For(Run run, double videoOffset, UnitSystem unit)
    {
        if (run.Count < 2) return null;

        // Telemetry's own clock if the game wrote one, otherwise the physics time.
        var clock = run[Ch.Clock];
        if (!clock.Any(c => c > 0)) clock = run[Ch.Time];

        // The game's clock can repeat a value or step backwards at a pause or a reset, and an
        // interpolation between two readings at the same time is a divide by nothing - so keep
        // only the readings the clock moves forward on.
        var keep = new List<int>(run.Count);
        var last = double.NegativeInfinity;
        for (var i = 0; i < run.Count; i++)
        {
            var c = clock[i];
            if (double.IsFinite(c) && c > last)
            {
                keep.Add(i);
                last = c;
            }
        }
        if (keep.Count < 2) return null;

        // Gathered once at build time so that drawing the strip only reads flat arrays rather
        // than pulling values out of the run again each time.
        float[] Col(Ch ch, float scale = 1)
        {
            var src = run[ch];
            return keep.Select(i => src[i] * scale).ToArray();
        }

        return new ClipStrip(
            keep.Select(i => clock[i] - videoOffset).ToArray(),
            Col(Ch.Throttle),
            Col(Ch.Brake),
            Col(Ch.Clutch),
            Col(Ch.Steering),
            Col(Ch.Speed, 3.6f),
            Col(Ch.Gear),
            unit);
    }

    /// <summary>The two readings that bracket a time, and how far between them it falls.</summary>
    private (int Lo, int Hi, double Blend) Locate(double seconds)
    {
        // Last reading at or before the time, found by bisection.
        var lo = 0;
        var hi = _time.Length - 1;
        while (lo < hi)
        {
            var mid = (lo + hi) / 2;
            if (_time[mid] < seconds) lo = mid + 1;
            else hi = mid;
        }
        var a = Math.Max(0, lo - (_time[lo] > seconds ? 1 : 0));
        var b = Math.Min(_time.Length - 1, a + 1);

        var span = _time[b] - _time[a];
        var blend = span > 0 ? Math.Clamp((seconds - _time[a]) / span, 0.0, 1.0) : 0;
        return (a, b, blend);
    }

    /// <summary>What the car was doing as the video reaches a given point on its own clock,
    /// interpolated between the two bracketing readings rather than stepped.</summary>
    public Reading At(double videoSeconds)
    {
        var (lo, hi, blend) = Locate(videoSeconds);

        double Lerp(float[] v) => v[lo] + (v[hi] - v[lo]) * blend;
        double Pct(double v) => Math.Clamp(v * 100, 0, 100);

        return new Reading(
            Pct(Lerp(_throttle)), Pct(Lerp(_brake)), HasClutch ? Pct(Lerp(_clutch)) : 0,
            (int)Math.Round(_gear[lo]), Units.Speed(Lerp(_speedKmh), Unit), Math.Clamp(Lerp(_steering) * 100, -100, 100));
    }

    /// <summary>
    /// Every signal over the strip's span around a point, for drawing the strip's lines.
    /// Each value is a sample, not an interpolation.
    /// </summary>
    public IEnumerable<(double VideoSeconds, Reading Value)> Window(double videoSeconds)
    {
        // Where the window's left edge and right edge fall, each a bisection.
        double left = videoSeconds - WindowSeconds * Playhead;
        double right = left + WindowSeconds;
        var from = Math.Max(0, Locate(left).Lo - 1);
        var to = Math.Min(_time.Length - 1, Locate(right).Hi + 1);

        for (var i = from; i <= to; i++)
        {
            yield return (_time[i], new Reading(
                Math.Clamp(_throttle[i] * 100, 0, 100),
                Math.Clamp(_brake[i] * 100, 0, 100),
                HasClutch ? Math.Clamp(_clutch[i] * 100, 0, 100) : 0,
                (int)Math.Round(_gear[i]),
                Units.Speed(_speedKmh[i], Unit),
                Math.Clamp(_steering[i] * 100, -100, 100)));
        }
    }

    public static string GearText(int gear) => gear switch
    {
        0 => "N",
        < 0 => "R",
        _ => gear.ToString(CultureInfo.InvariantCulture),
    };

    public readonly record struct Reading(
        double Throttle, double Brake, double Clutch, int Gear, double Speed, double Steering);
}
