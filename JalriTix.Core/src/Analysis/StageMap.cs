using JalriTix.Core.Telemetry;

namespace JalriTix.Core.Analysis;

/// <summary>A corner found from the driven line: its sample range and apex, the radius at the apex,
/// the angle turned, the direction (negative left, positive right), the rally severity and a name.</summary>
public sealed record Corner(int Start, int End, int Apex, double Radius, double AngleDeg, int Direction, string Severity, string Name);

/// <summary>Finds the corners and the straights from the driven line, where the curvature is large
/// and held, and lays the stage out in zones around them.</summary>
public static class StageMap
{
    private const double CornerCurvature = 1d / 180d;  // a corner is a radius under 180m
    private const double MergeGapMetres = 10d;   // corners closer than this are one sweeper
    private const double MinCornerMetres = 8d;
    private const double MinCornerAngleDeg = 10d;  // below this the road is straight for the corner's whole length
    private const double ApproachMetres = 120d;  // braking point
    private const double ExitMetres = 60d;       // full power
    private const double FallbackZoneMetres = 250d;
    private const double NoteBeforeMetres = 35d;
    private const double NoteAfterMetres = 10d;

    /// <summary>Curvature at each sample: the change of heading divided by the distance travelled.
    /// Heading is taken as the direction between two points 3 samples either side, which smooths
    /// the GPS noise without a filter that would bend into the corners.</summary>
    public static double[] Curvature(Trace t)
    {
        int n = t.Count;
        var c = new double[n];
        if (n < 20) return c;
        double[] x = Smooth(t[Ch.X], 2), z = Smooth(t[Ch.Z], 2);
        var heading = new double[n];
        for (int i = 0; i < n; i++)
        {
            int a = Math.Max(0, i - 3), b = Math.Min(n - 1, i + 3);
            heading[i] = Math.Atan2(x[b] - x[a], z[b] - z[a]);
        }
        for (int i = 1; i < n; i++)  // unwrap so a sweep across the compass is not read as a spin
        {
            double dh = heading[i] - heading[i - 1];
            while (dh > Math.PI) { heading[i] -= 2 * Math.PI; dh -= 2 * Math.PI; }
            while (dh < -Math.PI) { heading[i] += 2 * Math.PI; dh += 2 * Math.PI; }
        }
        var pos = new double[n];  // position along the road at each sample, from the same GPS
        for (int i = 1; i < n; i++)
            pos[i] = pos[i - 1] + Math.Sqrt(Sq(x[i] - x[i - 1]) + Sq(z[i] - z[i - 1]));
        // Turning divided by the road actually driven across the window, not the chord between its ends.
        for (int i = 0; i < n; i++)
        {
            int a = Math.Max(0, i - 4), b = Math.Min(n - 1, i + 4);
            double run = pos[b] - pos[a];
            c[i] = run > 1 ? (heading[b] - heading[a]) / run : 0;
        }
        return Smooth(c, 4);
    }

    /// <summary>Names each corner from the pace note that turns the same way and lies nearest its
    /// start, adding any crest, jump, bump or hazard notes within it. Corners without a matching
    /// note keep the name read from the curvature.</summary>
    public static System.Collections.Generic.List<Corner> FindCorners(Trace t, double[] curvature, System.Collections.Generic.IReadOnlyList<StageNote>? notes)
    {
        var corners = FindCorners(t, curvature);
        if (notes == null || notes.Count == 0) return corners;
        double step = t.Step;
        for (int i = 0; i < corners.Count; i++)
        {
            var c = corners[i];
            double cStart = c.Start * step, cEnd = c.End * step;
            var match = notes
                .Where(n => n.Kind == "corner" && n.Direction == c.Direction &&
                            n.Metres >= cStart - NoteBeforeMetres && n.Metres <= cEnd + NoteAfterMetres)
                .OrderBy(n => Math.Abs(n.Metres - cStart))
                .FirstOrDefault();
            if (match != null)
            {
                var hazards = notes
                    .Where(n => n.Kind is "crest" or "jump" or "bump" or "hazard" &&
                                n.Metres >= cStart - NoteBeforeMetres && n.Metres <= cEnd)
                    .Select(n => n.Text)
                    .Distinct()
                    .Take(2)
                    .ToList();
                string name = match.Text + (hazards.Count > 0 ? " " + string.Join(", ", hazards) : "")
                    + ((c.End - c.Start) * step > 90 ? " long" : "");
                corners[i] = c with { Name = name };
            }
        }
        return corners;
    }

    public static (int agree, int differ) NoteAgreement(Trace t, System.Collections.Generic.IReadOnlyList<StageNote> notes)
    {
        int agree = 0, differ = 0;
        double step = t.Step;
        foreach (var c in FindCorners(t, Curvature(t)))
        {
            double cStart = c.Start * step, cEnd = c.End * step;
            var match = notes
                .Where(n => n.Kind == "corner" && n.Direction != 0 && n.Metres >= cStart - NoteBeforeMetres && n.Metres <= cEnd + NoteAfterMetres)
                .OrderBy(n => Math.Abs(n.Metres - cStart))
                .FirstOrDefault();
            if (match != null)
            {
                if (match.Direction == c.Direction) agree++;
                else differ++;
            }
        }
        return (agree, differ);
    }

    public static System.Collections.Generic.List<Corner> FindCorners(Trace t, double[] curvature)
    {
        int n = t.Count;
        double step = t.Step;
        var raw = new System.Collections.Generic.List<(int start, int end, int dir)>();
        for (int i = 0; i < n;)
        {
            if (Math.Abs(curvature[i]) < CornerCurvature) { i++; continue; }
            int dir = Math.Sign(curvature[i]);
            int s = i;
            while (i < n && Math.Abs(curvature[i]) >= CornerCurvature && Math.Sign(curvature[i]) == dir) i++;
            int e = i - 1;
            if (raw.Count > 0 && raw[^1].dir == dir && (s - raw[^1].end) * step <= MergeGapMetres)
                raw[^1] = (raw[^1].start, e, dir);
            else raw.Add((s, e, dir));
        }
        var corners = new System.Collections.Generic.List<Corner>();
        foreach (var (s, e, dir) in raw)
        {
            if ((e - s) * step < MinCornerMetres) continue;
            // apex is where the curvature peaks
            int apex = s; double total = 0;
            for (int i = s; i <= e; i++) { if (Math.Abs(curvature[i]) > Math.Abs(curvature[apex])) apex = i; total += curvature[i] * step; }
            double angle = Math.Abs(total) * 180d / Math.PI;
            if (angle < MinCornerAngleDeg) continue;
            // the radius is read at the apex
            double drivenRadius = 1d / Math.Abs(curvature[apex]);
            string severity = Severity(drivenRadius, angle);
            corners.Add(new Corner(s, e, apex, drivenRadius, angle, dir, severity,
                $"{(dir < 0 ? "Left " : "Right ")}{severity}" + ((e - s) * step > 90 ? " long" : "")));
        }
        return corners;
    }

    // Rally corner steps track radius. A small radius with a turn of 140 degrees or more is a
    // hairpin too.
    private static string Severity(double radius, double angleDeg)
        => radius switch
        {
            < 13 => "hairpin",
            < 25 when angleDeg >= 140 => "hairpin",
            < 19 => "1",
            < 28 => "2",
            < 42 => "3",
            < 62 => "4",
            < 95 => "5",
            _ => "6",
        };

    /// <summary>Zones laid out end to end along the stage. Each corner takes in its braking and
    /// exit road so the driver sees what is coming and what to do with the power, the straights
    /// between them run to the next corner's braking point.</summary>
    public static System.Collections.Generic.List<Zone> BuildZones(int count, float step, System.Collections.Generic.IReadOnlyList<Corner> corners)
    {
        int last = count - 1;
        var zones = new System.Collections.Generic.List<Zone>();
        if (last <= 0) return zones;
        int M(double metres) => Math.Max(1, (int)Math.Round(metres / step));
        void Emit(string kind, string name, int start, int end, Corner? c)
        {
            if (end > start) zones.Add(new Zone(zones.Count, kind, name, start, end, c));
        }
        if (corners.Count == 0)
        {
            for (int i = 0; i < last; i += M(FallbackZoneMetres))
                Emit("straight", "Section", i, Math.Min(last, i + M(FallbackZoneMetres)), null);
            return zones;
        }
        int cursor = 0;
        for (int k = 0; k < corners.Count; k++)
        {
            var c = corners[k];
            if (c.Start - cursor > M(ApproachMetres) + M(ExitMetres))
            {
                int straightEnd = c.Start - M(ApproachMetres);
                Emit("straight", "Straight", cursor, straightEnd, null);
                cursor = straightEnd;
            }
            int end;
            if (k + 1 < corners.Count)
            {
                int gap = Math.Max(0, corners[k + 1].Start - c.End);
                end = c.End + Math.Min(M(ExitMetres), (int)(gap * 0.4));
            }
            else end = last - c.End > M(ExitMetres) * 2 ? c.End + M(ExitMetres) : last;
            end = Math.Clamp(end, cursor + 1, last);
            Emit("corner", c.Name, cursor, end, c);
            cursor = end;
        }
        if (cursor < last) Emit("straight", "Run to finish", cursor, last, null);
        return zones;
    }

    static double Sq(double v) => v * v;

    static double[] Smooth(float[] v, int half)
    {
        var o = new double[v.Length];
        for (int i = 0; i < v.Length; i++) o[i] = v[i];
        return Smooth(o, half);
    }

    static double[] Smooth(double[] v, int half)
    {
        int n = v.Length; var o = new double[n];
        double sum = 0; int hi = -1, lo = 0;
        for (int i = 0; i < n; i++)
        {
            int a = Math.Max(0, i - half), b = Math.Min(n - 1, i + half);
            while (hi < b) sum += v[++hi];
            while (lo < a) sum -= v[lo++];
            o[i] = sum / (hi - lo + 1);
        }
        return o;
    }
}
