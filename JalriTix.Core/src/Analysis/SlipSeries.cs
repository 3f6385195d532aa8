using System;

namespace JalriTix.Core.Analysis;

/// <summary>
/// One slip member sampled at a fixed step along distance, time for each side.
/// Used for trail breaking and full throttle analysis.
/// </summary>
public sealed class SlipSeries
{
    public int Count { get; init; }
    public float[][] Wheel { get; init; } = Array.Empty<float[]>();
    public float[][] WheelDiff { get; init; } = Array.Empty<float[]>();
    public float[][] WheelRaw { get; init; } = Array.Empty<float[]>();
    public float[] Front { get; init; } = Array.Empty<float>();
    public float[] Rear { get; init; } = Array.Empty<float>();
    public float[] FrontDiff { get; init; } = Array.Empty<float>();
    public float[] RearDiff { get; init; } = Array.Empty<float>();
    public string[] LeftOut { get; init; } = Array.Empty<string>();
    public bool[][] Air { get; init; } = Array.Empty<bool[]>();
    public bool[] LowSpeed { get; init; } = Array.Empty<bool>();
    public bool[] FrontLessExact { get; init; } = Array.Empty<bool>();
    public bool[] RearLessExact { get; init; } = Array.Empty<bool>();
    public float[] Ground { get; init; } = Array.Empty<float>();

    public float Axle(int axle, int i) => axle == 0 ? Front[i] : Rear[i];
    public float AxleDiff(int axle, int i) => axle == 0 ? FrontDiff[i] : RearDiff[i];

    /// <summary>True where either wheel of the axle is off the ground.</summary>
    public bool AxleOut(int axle, int i) =>
        LeftOut[i] != null || Air[axle * 2][i] || Air[axle * 2 + 1][i];
}
