using System;
using System.Collections.Generic;
using JalriTix.Core.Telemetry;

namespace JalriTix.Core.Games.Rbr;

/// <summary>
/// A finished run, reduced to what another driver's live gap needs: where the route went,
/// and for every kept packet its stage time and distance along the route.
/// </summary>
public sealed class GapReference
{
    public string RunId { get; }
    public string StageKey { get; }
    public string Car { get; }
    public double FinishTime { get; }
    public int Count => T.Length;

    // Parallel arrays, one entry per kept packet.
    internal readonly float[] X, Y, Height, T, D;

    private GapReference(
        RunMeta meta, float[] x, float[] y, float[] height, float[] t, float[] d)
    {
        RunId = meta.Id;
        StageKey = meta.StageKey;
        Car = meta.Car;
        FinishTime = meta.TimeSeconds;
        X = x;
        Y = y;
        Height = height;
        T = t;
        D = d;
    }

    /// <summary>
    /// Null for a run that did not finish, has no sensible time, or keeps fewer than two
    /// packets.
    /// </summary>
    public static GapReference? From(Run run)
    {
        if (!run.Meta.Finished || run.Meta.TimeSeconds <= 0 || run.Count < 2) return null;

        // Keeps the packets where stage time moves forward and stays within half a second
        // of the finish.
        var kept = new List<int>(run.Count);
        var t = run[Ch.Time];
        float furthest = float.NegativeInfinity;
        for (int i = 0; i < run.Count; i++)
        {
            if (!(t[i] > furthest) || t[i] > run.Meta.TimeSeconds + 0.5) continue;
            // The all-zero position of a car that does not exist yet.
            if (run[Ch.X][i] == 0 && run[Ch.Z][i] == 0 && run[Ch.Y][i] == 0) continue;
            kept.Add(i);
            furthest = t[i];
        }
        if (kept.Count < 2) return null;

        float[] Pick(float[] source)
        {
            var result = new float[kept.Count];
            for (int n = 0; n < result.Length; n++) result[n] = source[kept[n]];
            return result;
        }

        // The game's Y channel is the height.
        return new GapReference(
            run.Meta,
            x: Pick(run[Ch.X]),
            y: Pick(run[Ch.Z]),
            height: Pick(run[Ch.Y]),
            t: Pick(t),
            d: Pick(run[Ch.Distance]));
    }

    /// <summary>
    /// Closest point on the reference within segments [<paramref name="from"/>,<paramref name="to"/>)
    /// as (segment, fraction, distance), or segment -1 if the window is empty.
    /// </summary>
    internal (int Segment, double Along, double Off) Nearest(
        double x, double y, double h, int from, int to)
    {
        int segment = -1;
        double along = 0, best = double.MaxValue;
        for (int i = Math.Max(0, from); i < Math.Min(to, Count - 1); i++)
        {
            double x0 = X[i], y0 = Y[i], z0 = Height[i];
            double dx = X[i + 1] - x0, dy = Y[i + 1] - y0, dz = Height[i + 1] - z0;
            double lenSq = dx * dx + dy * dy + dz * dz;
            double a = lenSq > 1e-9
                ? ((x - x0) * dx + (y - y0) * dy + (h - z0) * dz) / lenSq
                : 0;
            a = Math.Clamp(a, 0, 1);

            double ex = x0 + a * dx - x, ey = y0 + a * dy - y, ez = z0 + a * dz - h;
            double off = ex * ex + ey * ey + ez * ez;
            if (off < best) { best = off; segment = i; along = a; }
        }
        return (segment, along, Math.Sqrt(best));
    }

    /// <summary>Stage time at a fraction along a segment.</summary>
    internal double TimeAt(int segment, double along) =>
        T[segment] + along * (T[segment + 1] - T[segment]);

    /// <summary>Distance along the line at a fraction along a segment.</summary>
    internal double DistanceAt(int segment, double along) =>
        D[segment] + along * (D[segment + 1] - D[segment]);
}
