using JalriTix.Core.Telemetry;

namespace JalriTix.Core.Games.Acr;

/// <summary>
/// Works out which telemetry channels a recording writes with the opposite sign to the shared
/// convention, or with the clutch range the other way round. It checks identities that should hold
/// over a whole session and flips only the channels whose identity clearly fails.
/// </summary>
public static class AcrAxes
{
    private const double SegmentMetres = 10;
    private const double MinSpeed = 8;

    /// <summary>What was wrong with a recording, and therefore what it took to seem right.</summary>
    public sealed record Result(
        bool MirroredX, bool FlippedLatG,
        bool FlippedLongG, bool FlippedSlip, bool FlippedWheels, bool InvertedClutch)
    {
        public bool Any => MirroredX || FlippedLatG || FlippedLongG || FlippedSlip || FlippedWheels || InvertedClutch;

        /// <summary>The acceleration signs in the shared telemetry vocabulary, as the DR2 tracker
        /// finds them after calibrating; none where they are not checked.</summary>
        public AccelerationSigns.Result? Signs { get; init; }
    }

    /// <summary>
    /// What a game's convention turned out to be. An axis that could not be settled is null.
    /// </summary>
    public sealed record Convention(
        bool? MirrorX = null, bool? FlipLatG = null,
        bool? FlipLongG = null, bool? FlipSlip = null, bool? FlipWheels = null, bool? InvertClutch = null);

    /// <summary>
    /// Corrects the frames in place and reports what was wrong with them. Also returns the
    /// convention that was found, so it can be handed to the next recording. Where a recording
    /// cannot settle an axis, the known convention is used for it. A recording too short to
    /// settle anything gets the known convention applied, and that convention is returned unchanged.
    /// </summary>
    public static (Result Result, Convention Convention) Calibrate(
        List<float[]> frames, Convention? known = null)
    {
        known ??= new Convention();
        if (frames.Count < 200)
        {
            return (Apply(frames, known), known);
        }

        bool? mirrorX = Against(Clearly(Turning(frames, f => f[6])), 1) ?? known.MirrorX;
        if (mirrorX == true) Negate(frames, Ch.X);

        bool? flipLatG = Against(Clearly(Correlate(frames, f => f[6] * f[14])), -1) ?? known.FlipLatG;
        if (flipLatG == true) Negate(frames, Ch.LatG);

        bool? flipLongG = Against(Clearly(Correlate(frames, f => f[4] * f[13])), 1) ?? known.FlipLongG;
        if (flipLongG == true) Negate(frames, Ch.LongG);

        bool? flipSlip = Against(Clearly(Turning(frames, f => f[15])), 1) ?? known.FlipSlip;
        if (flipSlip == true) Negate(frames, Ch.SlipAngle);

        bool? flipWheels = Against(Clearly(Correlate(frames, f => f[2] > 8d ? f[16] + f[17] + f[18] + f[19] : 0)), -1)
            ?? known.FlipWheels;
        if (flipWheels == true) NegateWheels(frames);

        // the clutch at full throttle and speed should sit low; a high median means it is inverted
        var clutch = frames.Where(f => f[3] > 0.95 && f[2] > 15).Select(f => f[5]).OrderBy(v => v).ToList();
        bool? invertClutch = clutch.Count > 50 ? clutch[clutch.Count / 2] > 0.5 : known.InvertClutch;
        if (invertClutch == true) InvertClutch(frames);

        var result = new Result(
            mirrorX == true, flipLatG == true, flipLongG == true,
            flipSlip == true, flipWheels == true, invertClutch == true);

        return (result, new Convention(mirrorX, flipLatG, flipLongG, flipSlip, flipWheels, invertClutch));
    }

    private static Result Apply(List<float[]> frames, Convention c)
    {
        if (c.MirrorX == true) Negate(frames, Ch.X);
        if (c.FlipLatG == true) Negate(frames, Ch.LatG);
        if (c.FlipLongG == true) Negate(frames, Ch.LongG);
        if (c.FlipSlip == true) Negate(frames, Ch.SlipAngle);
        if (c.FlipWheels == true) NegateWheels(frames);
        if (c.InvertClutch == true) InvertClutch(frames);

        return new Result(
            c.MirrorX == true, c.FlipLatG == true, c.FlipLongG == true,
            c.FlipSlip == true, c.FlipWheels == true, c.InvertClutch == true);
    }

    private static void NegateWheels(List<float[]> frames)
    {
        Negate(frames, Ch.WheelFL); Negate(frames, Ch.WheelFR);
        Negate(frames, Ch.WheelRL); Negate(frames, Ch.WheelRR);
    }

    private static void InvertClutch(List<float[]> frames)
    {
        foreach (var f in frames) f[5] = 1f - f[5];
    }

    /// <summary>
    /// How a channel agrees with the direction of turning that the positions imply, summed over
    /// the session. The turn is taken from two consecutive stretches of about 10 m each, normalised
    /// by their lengths, and weighted by the channel's value in the middle of them.
    /// </summary>
    private static (double Signed, double Absolute) Turning(List<float[]> frames, Func<float[], float> value)
    {
        double signed = 0, absolute = 0;
        int m = 0, e = 0;
        for (int i = 0; i < frames.Count; i++)
        {
            float start = frames[i][1];
            while (m < frames.Count - 1 && frames[m][1] < start + SegmentMetres) m++;
            while (e < frames.Count - 1 && frames[e][1] < frames[m][1] + SegmentMetres) e++;
            if (e >= frames.Count - 1) break;

            float[] a = frames[i], b = frames[m], c = frames[e];
            // too slow for the positions to show the turn
            if (b[2] < MinSpeed) continue;
            double qx = b[10] - a[10], qz = b[12] - a[12];
            double px = c[10] - b[10], pz = c[12] - b[12];
            double lengths = Math.Sqrt((qx * qx + qz * qz) * (px * px + pz * pz));
            if (lengths < 1) continue;

            double y = value(b) * (qx * pz - qz * px) / lengths;
            signed += y; absolute += Math.Abs(y);
        }
        return (signed, absolute);
    }

    private static (double Signed, double Absolute) Correlate(List<float[]> frames, Func<float[], double> product) =>
        (frames.Sum(product), frames.Sum(f => Math.Abs(product(f))));

    /// <summary>
    /// -1 or 1 if the evidence clearly points one way, that is its signed sum is at least a
    /// quarter of its absolute sum, otherwise 0.
    /// </summary>
    private static int Clearly((double Signed, double Absolute) evidence) =>
        evidence.Absolute > 0 && Math.Abs(evidence.Signed) >= 0.25 * evidence.Absolute
            ? Math.Sign(evidence.Signed) : 0;

    private static void Negate(List<float[]> frames, Ch channel)
    {
        foreach (var f in frames) f[(int)channel] = -f[(int)channel];
    }

    /// <summary>
    /// Whether an axis needs flipping, or null when the evidence cannot say.
    /// </summary>
    internal static bool? Against(int evidence, int needsFlipWhen) =>
        evidence == 0 ? null : evidence == needsFlipWhen;
}
