using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using JalriTix.Core.Telemetry;

namespace JalriTix.Core.Analysis;

/// <summary>
/// The run's <see cref="Trace"/> as the wheel-slip heat bar reads it: one item of data per
/// decimated sample, in run order.
/// </summary>
/// <remarks>
/// <para>
/// <b>Availability, reason and driven axle travel with the trace</b>, as the calibration
/// gave them, together with the free-wheel median in per-cent.
/// </para>
/// <para>
/// <b>Gaps in the bar</b> are runs of samples the slip series leaves out, each with the
/// reason it gives. <see cref="Low"/> holds the stretches flagged as low speed, with the
/// wheel speed differences recorded there.
/// </para>
/// <para>
/// <b>A drawn item of data</b> is the logged slip where there is one, otherwise the wheel
/// speed difference over the ground speed; it is clamped to <c>±99.99</c> and scaled by 100.
/// Where the difference itself is missing the item is empty.
/// </para>
/// </remarks>
public sealed record SlipTrace(
    string Availability,
    string Reason,
    string Driven,
    double? FreeWheel,
    int?[] Front = null,
    int?[] Rear = null,
    int?[][] Wheels = null,
    IReadOnlyList<SlipGap> Gaps = null,
    IReadOnlyList<SlipLow> Low = null)
{
    /// <summary>
    /// <c>availability</c> when the trace could not be built; nothing else on the
    /// record is set then.
    /// </summary>
    public const string Error = "error";

    /// <summary>
    /// The run's <see cref="Trace"/> as the wheel-slip heat bar reads it: the first
    /// <paramref name="count"/> samples taken every <paramref name="stride"/> samples,
    /// calibrated as <see cref="WheelSlip.Calibrate(Run)"/> says, with each item of data
    /// drawn from the series <see cref="WheelSlip"/> gives for the run's game.
    /// </summary>
    /// <remarks>
    /// Never throws: any failure yields a trace whose <c>Availability</c> is <c>error</c>
    /// and nothing else.
    /// </remarks>
    public static SlipTrace Build(Run run, Trace trace, int count, int stride)
    {
        try { return BuildOrThrow(run, trace, count, stride); }
        catch (Exception) { return new SlipTrace(Availability: Error, Reason: null, Driven: null, FreeWheel: null); }
    }

    private static SlipTrace BuildOrThrow(Run run, Trace trace, int count, int stride)
    {
        var cal = WheelSlip.Calibrate(run);
        if (!cal.HasSlip)
        {
            return new SlipTrace(cal.Availability, cal.Reason, Driven: null, FreeWheel: null);
        }

        var series = WheelSlip.Series(trace, run.Meta.Game, cal);
        count = Math.Min(count, series.Count);
        int n = (count + stride - 1) / stride;
        var front = new int?[n];
        var rear = new int?[n];
        var wheels = new int?[4][] { new int?[n], new int?[n], new int?[n], new int?[n] };
        var gaps = new List<SlipGap>();
        var low = new List<SlipLow>();
        int gapFrom = -1;
        int lowFrom = -1;
        for (int i = 0; i < n; i++)
        {
            int j = i * stride;
            double ground = series.Ground[j];
            front[i] = Drawn(series.FrontDiff[j], float.NaN, ground);
            rear[i] = Drawn(series.RearDiff[j], float.NaN, ground);
            for (int wheel = 0; wheel < 4; wheel++)
            {
                wheels[wheel][i] = Drawn(series.WheelDiff[wheel][j], series.Wheel[wheel][j], ground);
            }

            string left = series.LeftOut[j];
            string held = i > 0 ? series.LeftOut[(i - 1) * stride] : null;
            if (left != held && gapFrom >= 0)
            {
                gaps.Add(new SlipGap(gapFrom, i - 1, held));
                gapFrom = -1;
            }
            if (left != null && gapFrom < 0)
            {
                gapFrom = i;
            }

            bool quiet = series.LowSpeed[j];
            if (!quiet && lowFrom >= 0)
            {
                low.Add(Stretch(series, lowFrom, i - 1, stride));
                lowFrom = -1;
            }
            if (quiet && lowFrom < 0)
            {
                lowFrom = i;
            }
        }
        if (gapFrom >= 0)
        {
            gaps.Add(new SlipGap(gapFrom, n - 1, series.LeftOut[(n - 1) * stride]));
        }
        if (lowFrom >= 0)
        {
            low.Add(Stretch(series, lowFrom, n - 1, stride));
        }

        double? freeWheel = cal.FreeWheelMedian is { } m ? Math.Round(m * 100, 1) : null;
        return new SlipTrace(
            cal.Availability, cal.Reason, cal.DrivenAxle, freeWheel, front, rear, wheels, gaps, low);
    }

    /// <summary>
    /// One item of data across a decimated run, or empty where the difference is missing.
    /// A drawn item of data is the slip number where the logger logged one; otherwise the
    /// wheel speed difference over the ground speed (at least 0.5). It is clamped to
    /// <c>±99.99</c> and scaled by 100.
    /// </summary>
    private static int? Drawn(float diff, float slip, double ground)
    {
        if (float.IsNaN(diff)) return null;
        double item = !float.IsNaN(slip)
            ? Math.Clamp(slip, -99.99, 99.99)
            : Math.Clamp(diff / Math.Max(ground, 0.5), -99.99, 99.99);
        return (int)Math.Round(item * 100);
    }

    /// <summary>
    /// One low-speed stretch of the decimated run: the wheel speed differences recorded
    /// there, in km/h to one decimal, or empty where a difference did not read.
    /// </summary>
    private static SlipLow Stretch(SlipSeries s, int from, int to, int stride)
    {
        int n = to - from + 1;
        static double?[] kmh(float[] diff, int from, int n, int stride)
        {
            var d = new double?[n];
            for (int i = 0; i < n; i++)
            {
                float v = diff[(from + i) * stride];
                d[i] = float.IsNaN(v) ? null : Math.Round(v * 3.6, 1);
            }

            return d;
        }

        return new SlipLow(from, to,
            kmh(s.FrontDiff, from, n, stride), kmh(s.RearDiff, from, n, stride),
            new[] { kmh(s.WheelDiff[0], from, n, stride), kmh(s.WheelDiff[1], from, n, stride),
                kmh(s.WheelDiff[2], from, n, stride), kmh(s.WheelDiff[3], from, n, stride) });
    }
}

/// <summary>
/// The reading of one run: the findings it put up, their totals by cause, the run's
/// measured and estimated seconds, the headline, and the <paramref name="Basis"/> the
/// estimate stands on, with the corner, channel, incident, focus, wheel-slip and launch
/// readings that go with it.
/// </summary>
public sealed record SoloReview(
    IReadOnlyList<Finding> Findings,
    IReadOnlyList<CauseTotal> Causes,
    double MeasuredSeconds,
    double EstimatedSeconds,
    string Headline,
    string Basis,
    IReadOnlyList<CornerReading> Corners = null,
    ChannelsSent Channels = null,
    IReadOnlyList<IncidentReading> Incidents = null,
    RunFocus Focus = null,
    WheelSlipReview Slip = null,
    LaunchReading Launch = null)
{
}
