/*
 * Labels each incident in a run with its most likely lead-up and writes that into the text of the
 * incident's finding. Apply walks the incidents. For each one, Judge reads the trace around it
 * against the run's corner zones, usual speeds and usual slides. Words then takes the resulting
 * reading, narrows a near-stop's three-reason list and appends the sentence that Sentence builds.
 * Judge tests its causes in a fixed order and returns the first that fits, so an earlier cause
 * hides any later one. The reading also lists the tests that were skipped for lack of data or
 * channels.
 */
using JalriTix.Core.Telemetry;

namespace JalriTix.Core.Analysis;

public static class LeadUps
{
    public const string NoBrake     = "incident-no-brake";
    public const string BrakedLate  = "incident-braked-late";
    public const string RearBraking = "incident-rear-braking";
    public const string OnPower     = "incident-on-power";
    public const string NoWarning   = "incident-no-warning";
    public const string HalfSpin    = "incident-half-spin";

    /// <summary>
    /// FindingIndex points into the findings list given to Apply. SlowestMetres, when present, lets
    /// the half-spin scan run past the incident point.
    /// </summary>
    public sealed record Incident(int FindingIndex, double Metres, string Kind,
        int? NearStopZone, double? SlowestMetres = null);

    public sealed record RunContext(IReadOnlyList<ZoneResult> CornerZones, IReadOnlyList<CornerReading> Corners,
        ChannelsSent Channels, IReadOnlyDictionary<string, double> UsualSlide, double StrongestBrakeG,
        IReadOnlyDictionary<string, double> UsualSlowestKmh);

    /// <summary>
    /// Listed in the same order in which Judge tests the causes.
    /// </summary>
    public static readonly string[] Ids = [NoBrake, BrakedLate, HalfSpin, RearBraking, OnPower, NoWarning];

    /// <summary>
    /// Words matches this exact ending with an ordinal comparison, so a detail that differs in any
    /// character is left unchanged.
    /// </summary>
    public const string ThreeReasons = ": a half-spin, a missed braking point or the wrong gear.";

    public static List<IncidentReading> Apply(Trace t, RunContext x, IReadOnlyList<Incident> incidents,
        List<Finding> findings, UnitSystem unit)
    {
        var readings = new List<IncidentReading>();
        foreach (var incident in incidents)
        {
            var r = Judge(t, x, incident, findings[incident.FindingIndex]);
            readings.Add(r);
            var f = findings[incident.FindingIndex];
            // Findings are records, so the entry is replaced by a copy with the new detail rather
            // than edited in place.
            findings[incident.FindingIndex] = f with { Detail = Words(f.Detail, r, unit) };
        }
        return readings;
    }

    private static IncidentReading Judge(Trace t, RunContext x, Incident incident, Finding item)
    {
        float step = t.Step;
        int last = t.Count - 1;
        // Trace samples are spaced step metres apart, so a distance maps to the nearest sample,
        // clamped into the trace.
        int Index(double metres) => Math.Clamp((int)Math.Round(metres / step), 0, last);
        double End(int k) => x.CornerZones[k].Zone.Corner.End * step;
        double at = incident.Metres;

        float[] speed = t[Ch.Speed], brake = t[Ch.Brake], throttle = t[Ch.Throttle], slip = t[Ch.SlipAngle];
        float[] steering = t[Ch.Steering], handbrake = t[Ch.Handbrake], clock = t[Ch.Time];

        // The scan ends at the slowest point when one is given, otherwise at the incident itself;
        // it is later raised to at least hi.
        int end = Index(incident.SlowestMetres ?? at);

        int? corner = null;
        for (int k = 0; k < x.CornerZones.Count && corner == null; k++)
            if (x.CornerZones[k].Zone.Corner.Start * step - 30 <= at && at <= End(k) + 30) corner = k;
        // With a corner k, the preceding zone is k-1, which is -1 for the first zone. Without one,
        // it is the last zone ending before the incident, or -1 if there is none.
        var preceding = (corner - 1) ?? Enumerable.Range(0, x.CornerZones.Count).LastOrDefault(k => End(k) < at, -1);
        // The lead-up window starts a fixed approach distance back, but never before the end of
        // the preceding zone. For example, with the incident at 500 m, an approach of 200 m and
        // the previous corner ending at 380 m, the window starts at 380 m.
        double start = Math.Max(at - CauseTuning.LeadUpApproachMetres, preceding >= 0 ? Math.Min(End(preceding), at) : 0);

        int lo = Index(start), hi = Math.Max(lo, Index(at));
        end = Math.Max(end, hi);

        bool HandbrakeOn(int i) => handbrake[i] > CauseTuning.HandbrakeUsed;
        var skipped = new List<string>();

        var severity = corner is int c ? x.CornerZones[c].Zone.Corner.Severity : null;
        double? usualKmh = severity != null && x.UsualSlowestKmh.TryGetValue(severity, out var usual) ? usual : null;
        double? arrival = null, brakeKmh = null, had = null, needed = null, throttlePct = null;

        // This is always false when the trace has no handbrake channel.
        bool usedHandbrake() => x.Channels.Handbrake && Enumerable.Range(lo, hi - lo + 1).Any(HandbrakeOn);

        double slideMax = 0;
        // The peak slide in the window counts only samples above 8 speed units, so near-stationary
        // slip does not inflate it.
        for (int i = lo; i <= hi; i++) if (speed[i] > 8) slideMax = Math.Max(slideMax, Math.Abs(slip[i]));

        IncidentReading save(string? leadUp) => new(
            item.ZoneIndex,
            Math.Round(at),
            incident.Kind,
            item.Seconds,
            item.Estimated,
            leadUp,
            corner is int z ? x.CornerZones[z].Zone.Index : null,
            severity,
            arrival is double ar ? Math.Round(ar, 1) : null,
            usualKmh is double uk ? Math.Round(uk, 1) : null,
            brakeKmh is double b ? Math.Round(b, 1) : null,
            had is double h ? Math.Round(h) : null,
            needed is double nd ? Math.Round(nd) : null,
            throttlePct,
            x.Channels.Slide ? Math.Round(slideMax, 1) : null,
            skipped);

        // 1 No brake
        bool braked = false;
        // The no-brake and braked-late tests need both a corner and a usual minimum speed for its
        // severity.
        if (corner is int ci)
        {
            if (usualKmh == null)
                skipped.Add("no-standard");
            else
            {
                var zone = x.CornerZones[ci].Zone;
                int cs = Math.Clamp(zone.Corner.Start, 0, last), ce = Math.Clamp(zone.Corner.End, 0, last);
                // Speed is multiplied by 3.6, which turns metres per second into km/h. It is read
                // at the corner start, or at hi if the incident comes before that start.
                arrival = speed[Math.Min(cs, hi)] * 3.6;
                double maxBrake = 0;
                for (int i = lo; i <= hi; i++) maxBrake = Math.Max(maxBrake, brake[i]);
                if (arrival >= CauseTuning.NoBrakeOverUsual * usualKmh && maxBrake <= CauseTuning.NoBrakePedal && !usedHandbrake())
                    return save(NoBrake);

                const float D = 3;
                // D is a distance in metres, so need is the number of samples in 3 m, with at
                // least 1.
                int need = Math.Max(1, (int)(D / step));
                bool Holds(int slow)
                {
                    // Holds checks need + 1 samples from slow onwards. Any dip to 0.1 or lower
                    // means the pedal press was not held.
                    for (int j = slow; j <= Math.Min(last, slow + need); j++) if (brake[j] <= 0.1f) return false;
                    return true;
                }
                int? brakePoint = null;
                for (int j = lo; j <= hi && brakePoint == null; j++)
                    if (brake[j] > 0.15f && Holds(j)) brakePoint = j;

                // Without a usable best braking figure from the run, no stopping distance can be
                // worked out.
                if (x.StrongestBrakeG <= 0.1)
                    skipped.Add("no-standard");
                else
                {
                    // This flag is set even when no brake point is found. The no-warning test
                    // later relies on it.
                    braked = true;
                    if (brakePoint is int s)
                    {
                        double vs = speed[s], vu = usualKmh!.Value / 3.6;
                        brakeKmh = vs * 3.6;
                        // This is the distance from the brake point to the middle sample of the
                        // corner, using integer division, and it is never negative.
                        had = Math.Max(0f, ((cs + ce) / 2 - s) * step);
                        // Needed is the stopping distance at the run's strongest deceleration.
                        // From 30 m/s down to 15 m/s at 1.0 g it is (900 - 225) / 19.61, about
                        // 34.4 m.
                        needed = vs > vu ? (vs * vs - vu * vu) / (2 * x.StrongestBrakeG * 9.80665) : 0;
                        if (needed > had) return save(BrakedLate);
                    }
                }
            }
        }
        else skipped.Add("not-at-corner");

        // 2 Half-spin
        if (incident.NearStopZone is int && x.Channels.Slide)
        {
            int sliding = hi;
            int first = -1;
            // The largest slide seen before or after any judged corner, or 0 when none was judged,
            // sets the bar for an abnormal slide.
            double maxUsual = x.Corners.Where(c => c.Judged)
                .Select(c => Math.Max(c.Facts.SlideBeforeDeg ?? 0, c.Facts.SlideAfterDeg ?? 0))
                .DefaultIfEmpty(0).Max();
            for (int i = hi; i <= end; i++)
            {
                // Samples at 3 or less are skipped, but sliding starts at hi even when that sample
                // is slow.
                if (speed[i] <= 3) continue;
                if (Math.Abs(slip[i]) > Math.Abs(slip[sliding])) sliding = i;
                if (first < 0 && Math.Abs(slip[i]) > maxUsual) first = i;
            }
            double fell = double.MaxValue;
            for (int i = Math.Max(first, hi); first >= 0 && i <= end; i++)
                fell = Math.Min(fell, speed[i]);
            // It counts as a half-spin only when speed later falls more than 0.5 below the speed
            // at the first abnormal slide.
            if (first >= 0 && fell < speed[first] - 0.5)
            {
                // The reported slide becomes the peak after the incident rather than the lead-up
                // peak.
                slideMax = Math.Abs(slip[sliding]);
                return save(HalfSpin);
            }
        }
        // Falls back to the median across all severities when this severity has no usual slide.
        double? usualSlide = severity != null && x.UsualSlide.TryGetValue(severity, out var u) ? u
            : (x.UsualSlide.Count > 0 ? CornerCauses.Median(x.UsualSlide.Values.ToList()) : null);

        // 3 Rear brake
        if (!x.Channels.Slide) skipped.Add("no-slide");
        else if (!x.Channels.Handbrake) skipped.Add("no-handbrake");
        else if (corner is int ck)
        {
            if (usualSlide is double us && !usedHandbrake())
            {
                var corner2 = x.CornerZones[ck].Zone.Corner;
                for (int i = lo; i <= hi; i++)
                {
                    // Without steering data, any sample from the corner start onwards counts as
                    // turning.
                    bool turning = x.Channels.Steering
                        ? steering[i] * corner2.Direction >= 0.1
                        : i >= corner2.Start;
                    if (speed[i] > 8 && brake[i] > CauseTuning.RearBrakePedal && turning
                        && CornerCauses.ClearlyAbove(Math.Abs(slip[i]), us))
                        return save(RearBraking);
                }
            }
        }

        // 4 On power
        if (x.Channels.Slide)
        {
            int spot = hi;
            while (spot > lo && (speed[spot] < 8 || clock[spot] - clock[spot - 1] > 0.5)) spot--;
            var spots = new List<int> { spot };
            int worst = spot;
            // Searches back within the lookback time for a sample above 8 speed units with a
            // bigger slip than the spot.
            for (int i = spot; i > lo && clock[spot] - clock[i] <= CauseTuning.LeadUpSpinLookbackSeconds; i--)
                if (speed[i] > 8 && Math.Abs(slip[i]) > Math.Abs(slip[worst])) worst = i;
            if (worst != spot) spots.Add(worst);

            foreach (int p in spots)
            {
                int floor = lo;
                for (int i = lo; i <= p; i++) if (speed[i] < speed[floor]) floor = i;
                if (corner is int z)
                {
                    // The corner's slowest point, if it comes before p, replaces the slowest
                    // sample of the window as the earliest allowed onset.
                    int apex = Index(x.Corners[z].Facts.SlowestMetres);
                    if (apex < p) floor = apex;
                }
                int onset = p;
                while (onset > lo && clock[p] - clock[onset - 1] <= CauseTuning.LeadUpPowerSeconds) onset--;
                // The slip must grow by at least 3 between the onset and p.
                bool bigger = Math.Abs(slip[p]) - Math.Abs(slip[onset]) >= 3;
                if (onset >= floor && onset < p && throttle[onset] > CauseTuning.LeadUpPowerThrottle && bigger)
                {
                    // Throttle is treated as a fraction, so 0.85 is reported as 85.
                    throttlePct = Math.Round(throttle[onset] * 100);
                    return save(OnPower);
                }
            }
        }

        // 5 No warning
        bool crashHereBrake = skipped.Contains("not-at-corner") || braked;
        // A handbrake pull, or a peak slide not clearly above the usual one, means the slide
        // itself gave no warning.
        if (x.Channels.Slide && usualSlide is double us2
            && (usedHandbrake() || !CornerCauses.ClearlyAbove(slideMax, us2))
            && crashHereBrake)
            return save(NoWarning);

        // A null lead-up means no cause fitted; the skipped list tells why some tests did not run.
        return save(null);
    }

    /// <summary>Appends the lead-up sentence to the finding's detail. For a near-stop
    /// whose detail lists three reasons, the list is narrowed to the one that applies.</summary>
    public static string Words(string detail, IncidentReading r, UnitSystem unit)
    {
        string? s = Sentence(r, unit);
        // Narrowing applies only to near-stops whose detail ends with the three-reason list.
        bool grouped = r.Kind == "near-stop" && detail.EndsWith(ThreeReasons, StringComparison.Ordinal);
        // Both braking causes narrow the list to a missed braking point. A half-spin just drops
        // the list, since the sentence that follows names it.
        if (grouped && r.LeadUp is NoBrake or BrakedLate)
            detail = detail[..^ThreeReasons.Length] + ": a missed braking point.";
        else if (grouped && r.LeadUp == HalfSpin)
            detail = detail[..^ThreeReasons.Length] + ".";
        return s == null ? detail : $"{detail} {s}";
    }

    public static string? Sentence(IncidentReading r, UnitSystem unit)
    {
        // A missing value is written as 0 rather than left out.
        string kmh(double? v) => Units.WriteSpeed(v ?? 0, unit);
        string m(double? metres) => Units.WriteShort(metres ?? 0, unit);
        // Hairpins get their own phrase; every other severity is named as a grade.
        var usual = r.Severity == "hairpin" ? "your hairpins usually go"
            : $"your grade {r.Severity} corners usually go";
        // Unknown or null lead-ups give no sentence, so Words leaves the detail as it is.
        return r.LeadUp switch
        {
            NoBrake => $"You did not brake for it. You arrived at {kmh(r.ArrivalKmh)}, and {usual} through at about {kmh(r.UsualKmh)}.",
            BrakedLate => $"You braked too late to make it. From {kmh(r.BrakeKmh)} you had {m(r.HadMetres)}. Your best braking in this run needed about {m(r.NeededMetres)} to get down to your usual {kmh(r.UsualKmh)}.",
            RearBraking => "The rear came round while you were braking and turning at the same time.",
            OnPower => $"It went on the way out. You were at {r.ThrottlePct?.ToString("0", System.Globalization.CultureInfo.InvariantCulture)}% throttle when the rear stepped out.",
            NoWarning => "Speed, braking and slide all looked normal before it, so the likely cause is the line: a cut, a bank or a rock at the edge of the road.",
            HalfSpin => $"The car slid to {Math.Round(r.SlideDeg ?? 0).ToString(System.Globalization.CultureInfo.InvariantCulture)} degrees and you had to gather it up: a half-spin.",
            _ => null,
        };
    }
}
