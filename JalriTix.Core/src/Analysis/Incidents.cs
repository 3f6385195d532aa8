namespace JalriTix.Core.Analysis;

/// <summary>
/// A discrete, reviewable moment in a run: something that cost time or spoiled the run.
/// Derived from the log, because those events are rarely recorded as events anywhere.
/// </summary>
public sealed record Incident(string Kind, double Metres, double Time, double Penalty,
    double Duration, string Title, string Detail);

/// <summary>
/// Finds the things that the graphs show but never name: a car sitting still, a reset,
/// a penalty with no explanation, a tyre going flat, a crash. Everything here is read off
/// the log, so it can be wrong in ways the game itself would not be.
/// </summary>
public static class Incidents
{
    const double MergeSeconds = 2.5;
    const double ImpactDecel = 25;     // m/s², well above what the car can brake at
    const double StopSpeed = 1.5;      // m/s, below this the car is not moving
    const double MinStopSeconds = 1;

    public static List<Incident> Detect(Telemetry.Run run, UnitSystem unit = UnitSystem.Metric)
    {
        var inc = new List<Incident>();
        int n = run.Count;
        if (n < 10) return inc;

        var tm = run[Telemetry.Ch.Time]; var d = run[Telemetry.Ch.Distance];
        var v = run[Telemetry.Ch.Speed]; var x = run[Telemetry.Ch.X];
        var y = run[Telemetry.Ch.Y]; var z = run[Telemetry.Ch.Z]; var pen = run[Telemetry.Ch.Penalty];

        // Penalty increments, in order. The log has no reason codes, so a penalty is spotted
        // as it happens: a cumulative tally always ends at the eventual total, and comparing
        // with the saved result (further down) can only ever find one added afterwards.
        var steps = new List<(int I, double Add)>();
        for (int i = 1; i < n; i++) if (pen[i] - pen[i - 1] > .05f) steps.Add((i, pen[i] - pen[i - 1]));
        var used = new bool[steps.Count];
        string Sec(double s) => s.ToString(s >= 10 ? "0" : "0.0", System.Globalization.CultureInfo.InvariantCulture) + " s";
        string Spd(double v) => Units.WriteSpeedFromMetresPerSecond(v, unit);
        string Short(double m) => Units.WriteShort(m, unit);
        string Dist(double m) => Units.WriteDistance(m, unit, 2);

        // Stops: a run of samples with essentially no movement, past the start and long
        // enough to matter.
        var stopList = new List<(int A, int B)>();
        for (int i = 0; i < n; i++)
        {
            if (v[i] >= StopSpeed) continue;
            int a = i; while (i + 1 < n && v[i + 1] < StopSpeed) i++;
            if (d[a] > 30 && tm[i] - tm[a] >= MinStopSeconds)
                stopList.Add((a, i));
        }
        var stopUsed = new bool[stopList.Count];

        // Resets: a single sample where the car is suddenly further away than its speed could
        // have taken it. Across a long gap in the log, up to 30 m of extra displacement is
        // still taken as driving rather than a reset.
        double lastResetTime = double.NegativeInfinity;
        for (int i = 1; i < n; i++)
        {
            double dt = Math.Max(tm[i] - tm[i - 1], .001);
            double jump = Math.Sqrt(Sq(x[i] - x[i - 1]) + Sq(y[i] - y[i - 1]) + Sq(z[i] - z[i - 1]));
            double maxDriven = Math.Max(v[i], v[i - 1]) * dt;   // where it could have been instead
            bool reset = jump > 4 && jump > 3 * maxDriven + 2 && !(dt > 1 && jump < 3 * maxDriven + 30);
            if (!reset) continue;
            // A reset is one event in the log, but the game usually also adds the time penalty
            // for it, either on the same sample or within a fraction of a second: fold them
            // together so the same moment is not listed twice.
            if (tm[i] - lastResetTime < MergeSeconds) continue;
            lastResetTime = tm[i];
            double pv = 0, stopSum = 0;
            for (int k = 0; k < steps.Count; k++)
                if (!used[k] && Math.Abs(tm[steps[k].I] - tm[i]) <= 6)
                    { pv += steps[k].Add; used[k] = true; }
            for (int k = 0; k < stopList.Count; k++)
                if (!stopUsed[k] && tm[stopList[k].A] <= tm[i] + 3 && tm[stopList[k].B] >= tm[i] - 8)
                    { stopSum += tm[stopList[k].B] - tm[stopList[k].A]; stopUsed[k] = true; }

            inc.Add(new Incident("reset", d[i - 1], tm[i], pv,
                Duration: stopSum,
                Title: "Car reset" + (pv > 0 ? " (+" + Sec(pv) + " penalty)" : ""),
                Detail: $"The car was moved {Short(jump)} back onto the road at {Dist(d[i - 1])}."
                    + (stopSum > 0 ? " It was stationary for " + Sec(stopSum) + " around the reset." : "")
                    + (pv > 0 ? " The game added a " + Sec(pv) + " time penalty." : "")));
        }

        // Penalties not attributed to a reset: most often a jump start at the start line, or
        // leaving the course. The game's log says nothing about either.
        for (int k = 0; k < steps.Count; k++)
        {
            if (used[k]) continue;
            int i = steps[k].I;
            bool atStart = d[i] < 40 && tm[i] < 8;
            inc.Add(new Incident("penalty", d[i], tm[i], steps[k].Add, 0,
                "Time penalty +" + Sec(steps[k].Add),
                atStart
                    ? "Given at the start line, which usually means a jump start."
                    : "Given at " + Dist(d[i]) + " without a reset. The game does not say why; leaving "
                      + "the course to cut a corner is the usual cause."));
        }

        // A penalty in the saved result but not in the log's increments has no sample where
        // it happened: say so rather than leaving the total unexplained.
        double recorded = steps.Sum(p => p.Add) + pen[0];
        if (run.Meta.PenaltySeconds - recorded > .05)
        {
            double extra = run.Meta.PenaltySeconds - recorded;
            inc.Add(new Incident("penalty", -1, tm[n - 1], extra, 0, "Time penalty +" + Sec(extra),
                "Added to the result without a place on the stage (applied at the finish, or "
                + "recorded before this app tracked where penalties happen)."));
        }

        // Tyres: a clear rise in a tyre's damage reading. A high reading means a burst.
        foreach (var (ch, name) in new[] { (Telemetry.Ch.TyreFL, "Front-left"), (Telemetry.Ch.TyreFR, "Front-right"),
                                           (Telemetry.Ch.TyreRL, "Rear-left"), (Telemetry.Ch.TyreRR, "Rear-right") })
        {
            var t = run[ch];
            for (int i = 1; i < n; i++)
            {
                if (t[i] <= t[i - 1] + .5f) continue;
                bool burst = t[i] >= 1.5f;
                double atLeft = Math.Max(0f, d[n - 1] - d[i]);
                inc.Add(new Incident("puncture", d[i], tm[i], 0, 0,
                    name + " tire " + (burst ? "burst" : "punctured"),
                    $"At {Dist(d[i])}, traveling at {Spd(v[i])}. The remaining {Dist(atLeft)} of this "
                    + "run was driven on a damaged tire, so compare times after this point with care."));
            }
        }

        // Hard impacts: deceleration no brake can produce.
        double lastImpact = double.NegativeInfinity;
        for (int i = 0; i < n - 1; i++)
        {
            if (v[i] < 8) continue;
            int j = i + 1; while (j < n - 1 && tm[j] - tm[i] < .15) j++;
            double dt = tm[j] - tm[i];
            if (dt < .05 || dt > .4) continue;   // too short a span, or the samples are too sparse
            if ((v[i] - v[j]) / dt < ImpactDecel) continue;
            if (tm[i] - lastImpact < MergeSeconds) continue;
            lastImpact = tm[i];
            int end = j; while (end < n - 1 && tm[end] - tm[i] < .5) end++;
            double min = Enumerable.Range(i, end - i + 1).Min(s => v[s]);
            inc.Add(new Incident("impact", d[i], tm[i], 0, 0, "Hard impact, " + Spd(v[i] - min) + " lost",
                $"Speed fell from {Spd(v[i])} by {Spd(v[i] - min)} in under half a second at {Dist(d[i])}: more than "
                + "braking can do, so the car hit something. The game's data does not report body "
                + "or mechanical damage, so check how the car felt afterwards."));
        }

        foreach (var (i, j) in stopList.Where((s, k) => !stopUsed[k]))
        {
            if (j >= n - 2) continue;   // reaching the finish is not an incident
            double dur = tm[j] - tm[i];
            inc.Add(new Incident("stop", d[i], tm[i], 0, dur, "Stopped for " + Sec(dur),
                $"The car was stationary for {Sec(dur)} at {Dist(d[i])}: a spin, a stall or an off."));
        }

        return inc.OrderBy(e => e.Metres < 0 ? double.MaxValue : e.Metres).ToList();
    }
    static double Sq(double a) => a * a;

    public static readonly IReadOnlyDictionary<string, string> Labels = new Dictionary<string, string>
    {
        { "reset", "Car resets" }, { "penalty", "Time penalties" }, { "puncture", "Tire damage" },
        { "impact", "Hard impacts" }, { "stop", "Stops" },
    };
}
