using JalriTix.Core.Telemetry;

namespace JalriTix.Core.Analysis;

/// <summary>One section of a run: its number, where on the road it starts and ends, and its time.</summary>
public sealed record StageSection(int Number, double From, double To, double Seconds);

/// <summary>
/// A run cut into sections of the road, and where that cutting came from. <see cref="Source"/> is one
/// of the two values on <see cref="Sections"/>.
/// </summary>
public sealed record SectionSet(string Source, IReadOnlyList<StageSection> Sections);

/// <summary>
/// Cutting a run into sections of the road. <see cref="For"/> takes the game's own splits, or else
/// an even cut of the stage.
/// </summary>
public static class Sections
{
    /// <summary>The tag given to a cut taken from splits the game recorded.</summary>
    public const string Game = "game";

    /// <summary>The tag given to any cut which is not the game's.</summary>
    public const string App = "app";

    /// <summary>The line we show for a cut that has no splits of its own.</summary>
    public const string OwnLine = "Sections worked out by JalriTix. This run has no splits from the game.";

    /// <summary>This run's sections, the game's if it has any else an even cut; null on a run too short to cut.</summary>
    public static SectionSet? For(Run run) => FromSplits(run) ?? Even(run);

    /// <summary>A run cut into equal parts of the road: two on a stage under 2000 m, else four.</summary>
    public static SectionSet? Even(Run run)
    {
        int n = run.Count;
        if (n < 2) return null;
        float[] dist = run[Ch.Distance];

        double farthestMetre = 0;
        for (int i = 0; i < n; i++)
            if (float.IsFinite(dist[i]) && dist[i] > farthestMetre)
                farthestMetre = dist[i];
        if (farthestMetre < CauseTuning.SectionMinRunMetres) return null;

        double length = run.Meta.StageLength > 0
            ? run.Meta.StageLength
            : run.Meta.Finished ? farthestMetre : 0;
        if (!(length > 0)) return null;

        int parts = length < CauseTuning.SectionShortStageMetres ? CauseTuning.SectionCountShort : CauseTuning.SectionCount;
        var edges = new List<Point>(parts - 1);
        for (int k = 1; k < parts; k++) edges.Add(Point.AtDistance(length * k / parts));

        return Cut(run, edges, App);
    }

    /// <summary>The game's list, kept when the game keeps one.</summary>
    public static SectionSet? FromSplits(Run run)
    {
        List<double>? times = run.Meta.Splits;
        if (times is null || times.Count == 0) return null;
        return Cut(run, times.Select(Point.AtTime), Game);
    }

    /// <summary>
    /// Cuts a run at the given points. A point given in seconds is placed on the road by the run's
    /// clock, a point given in metres is timed by the run's distance; a point the run does not reach
    /// is left out. Points that step back on the road or in time, or fall outside the stage, are
    /// dropped; the last section runs to the stage end.
    /// </summary>
    public static SectionSet? Cut(Run run, IEnumerable<Point> points, string source)
    {
        int n = run.Count;
        if (n < 2) return null;
        float[] time = run[Ch.Time];
        float[] dist = run[Ch.Distance];

        double stageLength = 0;
        for (int i = 0; i < n; i++)
            if (float.IsFinite(dist[i]) && dist[i] > stageLength)
                stageLength = dist[i];
        double finishSeconds = run.Meta.TimeSeconds > 0 ? run.Meta.TimeSeconds : time[n - 1];
        if (!(stageLength > 0) || !(finishSeconds > 0)) return null;

        var raw = new List<(double Metres, double Seconds)>();
        foreach (Point point in points)
        {
            if (point.Seconds is double seconds)
            {
                if (MetresAt(time, dist, n, seconds) is { } lengthIn)
                    raw.Add((lengthIn, seconds));
            }
            else if (point.Metres is double metres
                && SecondsAt(time, dist, n, metres) is { } secondsIn)
                raw.Add((metres, secondsIn));
        }

        // Cuts on the same distance are ordered by their clock.
        raw.Sort((a, b) => a.Metres != b.Metres ? a.Metres.CompareTo(b.Metres) : a.Seconds.CompareTo(b.Seconds));

        // A cut is kept only when it lies at least a metre past the last kept one, a metre short of
        // the stage end, later in time than the last kept one and before the finish.
        var usable = new List<(double Metres, double Seconds)> { (0, 0) };
        foreach (var cut in raw)
        {
            var previous = usable[^1];
            if (double.IsFinite(cut.Metres) && double.IsFinite(cut.Seconds)
                && cut.Metres >= previous.Metres + 1 && cut.Metres <= stageLength - 1
                && cut.Seconds > previous.Seconds && cut.Seconds < finishSeconds)
                usable.Add(cut);
        }
        if (usable.Count < 2) return null;

        // The last section ends at the stage end and the finish time.
        usable.Add((stageLength, finishSeconds));
        var sections = new List<StageSection>(usable.Count - 1);
        for (int k = 1; k < usable.Count; k++)
            sections.Add(new StageSection(k,
                Thousandth(usable[k - 1].Metres), Thousandth(usable[k].Metres),
                Thousandth(usable[k].Seconds - usable[k - 1].Seconds)));

        return new SectionSet(source, sections);
    }

    /// <summary>The metres at a moment, interpolated, or null if the run never reached it.</summary>
    public static double? MetresAt(float[] time, float[] distance, int count, double seconds)
    {
        for (int i = 0; i < count; i++)
        {
            if (time[i] >= seconds)
            {
                if (i == 0) return distance[0];
                double t0 = time[i - 1], t1 = time[i], d0 = distance[i - 1], d1 = distance[i];
                return t1 > t0 ? d0 + (d1 - d0) * (seconds - t0) / (t1 - t0) : d1;
            }
        }
        return null;
    }

    /// <summary>The moment at a metre, interpolated, or null if the run never reached it.</summary>
    public static double? SecondsAt(float[] time, float[] distance, int count, double metres)
    {
        for (int i = 0; i < count; i++)
        {
            if (distance[i] >= metres)
            {
                if (i == 0) return time[0];
                double t0 = time[i - 1], t1 = time[i], d0 = distance[i - 1], d1 = distance[i];
                return d1 > d0 ? t0 + (t1 - t0) * (metres - d0) / (d1 - d0) : t1;
            }
        }
        return null;
    }

    /// <summary>To the thousandth, midpoints away from zero.</summary>
    public static double Thousandth(double value) => Math.Round(value * 1000, MidpointRounding.AwayFromZero) / 1000;

    /// <summary>A cut point, given either in seconds of the run's clock or in metres of road.</summary>
    public readonly record struct Point(double? Seconds = null, double? Metres = null)
    {
        /// <summary>A cut point at a moment of the run.</summary>
        public static Point AtTime(double seconds) => new Point(seconds, null);

        /// <summary>A cut point at a distance along the road.</summary>
        public static Point AtDistance(double metres) => new Point(null, metres);
    }
}
