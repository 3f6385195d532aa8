namespace JalriTix.Core.Telemetry;

/// <summary>
/// Recovers the ground-frame accelerations for a game whose feed does not supply them.
///
/// Longitudinal acceleration is the slope of speed over time. Lateral acceleration is
/// speed times the turn rate, taken from yaw rate where it agrees with the path's
/// curvature and from the path otherwise.
///
/// The game's own readings are kept in the game channels when those were empty, and
/// the payload says which source the lateral reading came from.
/// </summary>
public static class GroundAcceleration
{
    public const string FromYawRate = "yaw rate";
    public const string FromPath = "path";

    /// <summary>
    /// Standard gravity, in m/s² per g.
    /// </summary>
    const double G = 9.80665;

    /// <summary>
    /// Below this speed a sample does not count towards the agreement between yaw rate
    /// and path curvature.
    /// </summary>
    const double MinCorneringSpeed = 8;

    public static bool FromMotionFor(string game) => game == "rbr";

    /// <summary>
    /// A game that supplies acceleration, or an empty run, passes through untouched and
    /// the result is null.
    /// </summary>
    public static Result? Apply(Run run)
    {
        if (!FromMotionFor(run.Meta.Game) || run.Count == 0)
        {
            return null;
        }

        float[] lonAccel = run[Ch.GameLongG], latAccel = run[Ch.GameLatG],
            longG = run[Ch.LongG], latG = run[Ch.LatG];

        if (!Array.Exists(lonAccel, v => v != 0) && !Array.Exists(latAccel, v => v != 0))
        {
            for (int i = 0; i < run.Count; i++)
            {
                lonAccel[i] = (float)(longG[i] * G);
                latAccel[i] = (float)(latG[i] * G);
            }
        }

        float[] t = run[Ch.Time], speed = run[Ch.Speed];
        int[] piece = GroundSpeed.Pieces(t, run[Ch.Clock], run[Ch.X], run[Ch.Y], run[Ch.Z]);
        Longitudinal(t, speed, piece).CopyTo(longG, 0);

        double[] pathTurn = PathTurn(t, run[Ch.X], run[Ch.Z], speed, piece);
        double[]? yawTurn = Array.Exists(run[Ch.YawRate], v => v != 0)
            ? YawTurn(t, run[Ch.YawRate], run[Ch.SlipAngle], piece)
            : null;

        var result = Choose(yawTurn, pathTurn, speed, t);
        double[] turn = result.Lateral == FromYawRate ? yawTurn! : pathTurn;
        for (int i = 0; i < run.Count; i++)
        {
            latG[i] = (float)(speed[i] * turn[i] / G);
        }

        return result;
    }

    /// <summary>
    /// d(speed)/dt per sample, in g, as the least-squares slope of speed over a window
    /// of ±0.35 s.
    ///
    /// A window never crosses a piece boundary, so the joint between two runs recorded
    /// into one telemetry file cannot manufacture a spike.
    /// </summary>
    static float[] Longitudinal(float[] t, float[] speed, int[] piece)
    {
        int n = t.Length;
        var result = new float[n];
        const double half = 0.35;
        int from = 0, to = 0;
        for (int i = 0; i < n; i++)
        {
            (from, to) = Window(t, piece, i, from, to, half);
            int count = to - from + 1;
            if (count < 3)
            {
                continue;
            }

            // Least squares, rather than the endpoints alone.
            double ct = 0, cs = 0;
            for (int k = from; k <= to; k++)
            {
                ct += t[k];
                cs += speed[k];
            }
            ct /= count;
            cs /= count;

            double sxx = 0, sxy = 0;
            for (int k = from; k <= to; k++)
            {
                double d = t[k] - ct;
                sxx += d * d;
                sxy += d * (speed[k] - cs);
            }

            if (sxx > 0)
            {
                result[i] = (float)(sxy / sxx / G);
            }
        }

        return result;
    }

    /// <summary>
    /// Turn rate in radians per second from the yaw rate channel, in degrees per second,
    /// averaged over a window of ±0.25 s, less the drift of the slip angle over the same
    /// window.
    /// </summary>
    /// <remarks>
    /// The slip angle is made continuous around the sample before it is fitted, so a
    /// wrap through ±180 does not read as a jump.
    /// </remarks>
    static double[] YawTurn(float[] t, float[] yawRate, float[] slip, int[] piece)
    {
        int n = t.Length;
        var result = new double[n];
        const double half = 0.25;
        int from = 0, to = 0;
        for (int i = 0; i < n; i++)
        {
            (from, to) = Window(t, piece, i, from, to, half);
            int count = to - from + 1;

            double sum = 0, ct = 0, heading = 0;
            for (int k = from; k <= to; k++)
            {
                sum += yawRate[k];
                ct += t[k];
                heading += Unwrapped(slip[k], slip[i]);
            }
            sum /= count;
            ct /= count;
            heading /= count;

            // The slope, rather than the endpoints of an unevenly spaced window.
            double sxx = 0, sxy = 0;
            for (int k = from; k <= to; k++)
            {
                double d = t[k] - ct;
                sxx += d * d;
                sxy += d * (Unwrapped(slip[k], slip[i]) - heading);
            }
            double drift = sxx > 0 ? sxy / sxx : 0;

            // Negated yaw rate less the slip angle's drift, from degrees to radians.
            result[i] = (-sum - drift) * Math.PI / 180.0;
        }

        return result;
    }

    /// <summary>
    /// Brings an angle to within ±180 of a reference angle.
    /// </summary>
    static double Unwrapped(double angle, double near)
    {
        double d = angle - near;
        while (d > 180)
        {
            d -= 360;
        }
        while (d < -180)
        {
            d += 360;
        }

        return near + d;
    }

    /// <summary>
    /// The change of horizontal travel heading between the leg from the window's start
    /// to the sample and the leg from the sample to the window's end, per second.
    /// A sample whose either leg is shorter than half a metre reports no turn.
    /// </summary>
    static double[] PathTurn(float[] t, float[] x, float[] z, float[] speed, int[] piece)
    {
        int n = t.Length;
        var result = new double[n];
        const double half = 0.25;
        int from = 0, to = 0;
        for (int i = 0; i < n; i++)
        {
            (from, to) = Window(t, piece, i, from, to, half);
            double dt = t[i] - t[from];
            double span = t[to] - t[i];
            if (dt <= 0 || span <= 0)
            {
                continue;
            }

            double ax = x[i] - x[from], az = z[i] - z[from];
            double bx = x[to] - x[i], bz = z[to] - z[i];
            if (ax * ax + az * az < 0.25 || bx * bx + bz * bz < 0.25)
            {
                continue;
            }

            double delta = Math.Atan2(bx, bz) - Math.Atan2(ax, az);
            while (delta > Math.PI)
            {
                delta -= 2 * Math.PI;
            }
            while (delta < -Math.PI)
            {
                delta += 2 * Math.PI;
            }

            result[i] = delta / ((dt + span) / 2);
        }

        return result;
    }

    /// <summary>
    /// Compares the yaw-based and path-based turn over samples cornering at speed, and
    /// picks yaw rate where the two agree in slope and correlation, the path otherwise.
    ///
    /// Without yaw rate the path is used. With under five seconds of cornering, yaw rate
    /// is kept and no agreement is reported.
    /// </summary>
    static Result Choose(double[]? yaw, double[] path, float[] speed, float[] t)
    {
        if (yaw is null)
        {
            return new Result(FromPath, null, null, 0);
        }

        double ey = 0, pp = 0, yy = 0, seconds = 0;
        for (int i = 0; i < path.Length; i++)
        {
            if (speed[i] < MinCorneringSpeed || Math.Abs(speed[i] * path[i] / G) < 0.3)
            {
                continue;
            }

            ey += yaw[i] * path[i];
            pp += path[i] * path[i];
            yy += yaw[i] * yaw[i];
            if (i > 0)
            {
                seconds += Math.Clamp(t[i] - t[i - 1], 0, 0.1);
            }
        }

        seconds = Math.Round(seconds, 1);

        if (seconds < 5 || pp <= 0 || yy <= 0)
        {
            return new Result(FromYawRate, null, null, seconds);
        }

        double slope = Math.Round(ey / pp, 3), correlation = Math.Round(ey / Math.Sqrt(pp * yy), 3);

        bool near = correlation >= 0.7 && slope >= 0.8 && slope <= 1.25;

        return new Result(near ? FromYawRate : FromPath, slope, correlation, seconds);
    }

    /// <summary>
    /// [from, to] on this piece only, never reaching across a physics reset.
    /// The range only ever moves forwards, so a run costs a pointer walk instead of
    /// re-testing every sample.
    /// </summary>
    static (int From, int To) Window(float[] t, int[] piece, int i, int from, int to, double half)
    {
        while (from < i && (t[from] < t[i] - half || piece[from] != piece[i]))
        {
            from++;
        }

        if (to < i)
        {
            to = i;
        }

        while (to < t.Length - 1 && t[to + 1] <= t[i] + half && piece[to + 1] == piece[i])
        {
            to++;
        }

        return (from, to);
    }

    /// <summary>
    /// How the lateral acceleration was recovered, with the yaw/path agreement that
    /// decided it and the cornering time it was measured over.
    /// </summary>
    public sealed record Result(string Lateral, double? YawAgreement, double? YawCorrelation,
        double CorneringSeconds);
}
