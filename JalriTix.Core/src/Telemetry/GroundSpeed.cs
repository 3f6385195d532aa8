namespace JalriTix.Core.Telemetry;

/// <summary>
/// Speed as distance over time from the position channels, for the game whose own
/// speed reading is not used.
/// </summary>
public static class GroundSpeed
{
    public static bool FromPositionFor(string game) => game == "rbr";

    /// <summary>
    /// Keeps the game's speed in its own channel if that channel was empty, then
    /// replaces speed and all four wheel speeds with the speed derived from position.
    /// A game that reports usable speed passes through untouched.
    /// </summary>
    public static void Apply(Run run)
    {
        if (!FromPositionFor(run.Meta.Game) || run.Count == 0)
        {
            return;
        }

        float[] game = run[Ch.GameSpeed], speed = run[Ch.Speed];

        if (!Array.Exists(game, v => v != 0))
        {
            speed.CopyTo(game, 0);
        }

        float[] derived = FromPosition(run[Ch.Time], run[Ch.Clock],
            run[Ch.X], run[Ch.Y], run[Ch.Z]);
        derived.CopyTo(speed, 0);

        // Every wheel travels at the car.
        foreach (Ch wheel in new[] { Ch.WheelFL, Ch.WheelFR, Ch.WheelRL, Ch.WheelRR })
        {
            derived.CopyTo(run[wheel], 0);
        }
    }

    /// <summary>
    /// How far the car travels per second, over a window of ±0.15 s.
    /// </summary>
    /// <remarks>
    /// The magnitude of the least squares fit of position against time in three
    /// dimensions.
    /// </remarks>
    public static float[] FromPosition(float[] time, float[] clock, float[] x, float[] y, float[] z)
    {
        int n = time.Length;
        var result = new float[n];
        if (n == 0)
        {
            return result;
        }

        const double half = 0.15;
        int[] piece = Pieces(time, clock, x, y, z);

        int from = 0, to = 0;
        for (int i = 0; i < n; i++)
        {
            double t = time[i];

            // Never reaching across a physics reset.
            while (from < i && (time[from] < t - half || piece[from] != piece[i]))
            {
                from++;
            }
            if (to < i)
            {
                to = i;
            }
            while (to < n - 1 && time[to + 1] <= t + half && piece[to + 1] == piece[i])
            {
                to++;
            }

            int count = to - from + 1;
            if (count < 2)
            {
                continue;
            }

            double ct = 0, cx = 0, cy = 0, cz = 0;
            for (int k = from; k <= to; k++)
            {
                ct += time[k];
                cx += x[k];
                cy += y[k];
                cz += z[k];
            }
            ct /= count;
            cx /= count;
            cy /= count;
            cz /= count;

            double xx = 0, xTime = 0, yTime = 0, zTime = 0;
            for (int k = from; k <= to; k++)
            {
                double dt = time[k] - ct;
                double dx = x[k] - cx, dy = y[k] - cy, dz = z[k] - cz;
                xx += dt * dt;
                xTime += dt * dx;
                yTime += dt * dy;
                zTime += dt * dz;
            }

            if (xx <= 0)
            {
                continue;
            }

            double s = Math.Sqrt(xTime * xTime + yTime * yTime + zTime * zTime) / xx;
            result[i] = double.IsFinite(s) ? (float)s : 0;
        }

        return result;
    }

    /// <summary>
    /// One number per sample, bumped where a new piece starts: where the position jumps
    /// further than the car could have travelled in the elapsed time, or, when the clock
    /// channel runs, where the clock advances more than half a second beyond the elapsed
    /// time.
    /// </summary>
    internal static int[] Pieces(float[] time, float[] clock, float[] x, float[] y, float[] z)
    {
        int n = time.Length;
        var piece = new int[n];
        bool clocked = n > 1 && clock[n - 1] - (double)clock[0] > 0.5;
        for (int i = 1; i < n; i++)
        {
            double dt = time[i] - (double)time[i - 1];
            double dx = x[i] - (double)x[i - 1], dy = y[i] - (double)y[i - 1], dz = z[i] - (double)z[i - 1];
            double separation = Math.Sqrt(dx * dx + dy * dy + dz * dz);
            bool teleport = separation > 4 && separation > 100 * Math.Max(dt, 0.001);
            bool glitch = clocked && clock[i] - (double)clock[i - 1] - dt > 0.5;
            piece[i] = piece[i - 1] + (teleport || glitch ? 1 : 0);
        }

        return piece;
    }
}
