using System.Globalization;
using JalriTix.Core.Telemetry;

namespace JalriTix.Core.Analysis;

/// <summary>Coaching for driving alone.</summary>
/// <remarks>
/// The comparison coach needs a benchmark: a mate, another stage, the crew's plan. Out on your own
/// there is none, but one run can still say what happened to it and what it cost, because that is
/// about the run rather than about anyone else. And because every car you own drives your metres
/// the same way, how you hold them is measurable once you have a few: a corner is held to your own
/// standard for that bend rather than to a number someone picked out of the air.
///
/// Time from what happened (stops, resets, impacts, penalties, the launch) is measured. Time a
/// corner could have saved is an opinion, and it is labelled <i>estimated</i>.
/// </remarks>
public static class SoloCoach
{
    // The standards. A corner held below this share of its grade's standard is slow; the standard is
    // the ninetieth percentile of what you held in that grade, from at least six corners.
    private const double BelowStandard   = 0.8;
    private const double TargetShare     = 0.9;
    private const double MaxSpeedGain    = 1.2;
    private const int    MinCornersForStandard = 6;

    // Coasting: a stretch of neither pedal has to last this long to be worth saying.
    private const double CoastAccel  = 3.0;
    private const double MinCoastSeconds = 0.7;

    // Late throttle: applying it this much later than your own usual for the same grade of corner.
    private const double LateThrottleMetres = 20.0;
    private const double SecondsPerLateMetre = 0.008;   // roughly how fast you take off
    private const double MaxLateThrottleSeconds = 0.4;

    /// <summary>Smallest amount worth a line of its own.</summary>
    public const double WorthMentioning = 0.05;

    public static SoloReview Review(Run run, Comparison self, IReadOnlyList<CornerObservation> history,
        UnitSystem unit = UnitSystem.Metric, bool nameCauses = true, SlipProfile? profile = null)
    {
        string Sp(double v) => Units.WriteSpeed(v, unit);
        string Ln(double m) => Units.WriteShort(m, unit);

        var t = self.You;
        var zones = self.Zones;
        var findings = new List<Finding>();

        if (t.Count < 50 || zones.Count == 0)
            return new SoloReview(findings, Array.Empty<CauseTotal>(), 0, 0,
                "This run is too short to say anything about.", "", null, null, null, null, null, null);

        // This run's own corners: from the history if the run is already in it, otherwise observed
        // now and added to it.
        var mine = history.Where(o => o.RunId == run.Meta.Id).ToList();
        if (mine.Count == 0)
        {
            mine = DriverProfiler.Observe(run);
            history = history.Concat(mine).ToArray();
        }

        // Ranges around each incident: cornering and coasting near them are about the incident.
        var spoiled = new List<(double From, double To)>();
        // The same ranges, without penalties handed out before the first 40 metres.
        var owned = new List<(double From, double To)>();

        var issues = new List<string>();
        var anchors = new List<LeadUps.Incident>();

        int ZoneOf(double metres)
            => (zones.FirstOrDefault(z => metres >= z.StartMetres && metres < z.EndMetres) ?? zones[^1]).Zone.Index;

        bool Spoiled(double from, double to)
            => spoiled.Any(s => from < s.To + LateThrottleMetres && to > s.From - LateThrottleMetres);

        // One line per place, not per event: a place is one mistake, and where it is said is where it
        // was driven.
        foreach (var group in GroupIncidents(run, self.YouIncidents))
        {
            spoiled.Add((group.FromMetres, group.ToMetres));
            if (!group.Events.All(e => e.Kind == "penalty") || group.FromMetres >= 40)
                owned.Add((group.FromMetres, group.ToMetres));

            var first = group.Events[0];
            var also = group.Events.Count > 1
                ? " Also here: " + string.Join("; ", group.Events.Skip(1).Select(e => e.Title.ToLowerInvariant())) + "."
                : "";
            var cost = group.DrivingSeconds >= 0.1 ? $" It cost about {Sec(group.DrivingSeconds)} on the road{(group.Penalty > 0 ? $", plus the {Sec(group.Penalty)} penalty." : ".")}"
                : group.Penalty > 0 ? $" The penalty is {Sec(group.Penalty)}." : "";
            var seconds = group.DrivingSeconds + group.Penalty;
            if (seconds < WorthMentioning) continue;
            var isPenalty = group.Events.All(e => e.Kind == "penalty");
            issues.Add(new[] { "reset", "stop", "impact", "penalty" }
                .First(k => group.Events.Any(e => e.Kind == k)));
            findings.Add(new Finding(ZoneOf(first.Metres), isPenalty ? "penalty" : "incident", seconds,
                first.Title, first.Detail + also + cost, Array.Empty<string>(), Coach.Causes["incident"].Article));
            // A time penalty is not put on the map.
            if (isPenalty) continue;
            switch (first.Kind)
            {
                case "impact": case "stop": case "reset":
                    anchors.Add(new LeadUps.Incident(findings.Count - 1,
                        first.Kind == "impact" ? first.Metres : Math.Max(0, Math.Min(group.FromMetres, first.Metres)), first.Kind, null));
                    break;
            }
        }

        // Penalties with no place on the road go against the last zone.
        foreach (var add in self.YouIncidents.Where(e =>
            e.Kind == "penalty" && e.Metres < 0 && e.Penalty > 0))
        {
            issues.Add("penalty");
            findings.Add(new Finding(zones[^1].Zone.Index, "penalty", add.Penalty,
                add.Title, add.Detail, Array.Empty<string>(), Coach.Causes["incident"].Article));
        }

        // Own standards, per grade: a corner is held to the cornering you demonstrated in that class.
        var own   = Standards(history);
        // The usual slowest speed for each grade, so a corner half that speed can be judged as a
        // mistake rather than as cornering that could be that bit faster.
        var usual = history
            .Where(o => !o.FlatOut)
            .GroupBy(o => o.Severity)
            .Where(g => g.Count() >= MinCornersForStandard)
            .ToDictionary(g => g.Key, g => Median(g.Select(o => o.MinKmh)));
        // The usual distance to full throttle, the same way: a corner opened that much later than a
        // corner of the same class usually is, is owned to throttle hesitancy.
        var usualThrottle = history
            .Where(o => !o.FlatOut && o.ThrottleMetres.HasValue)
            .GroupBy(o => o.Severity)
            .Where(g => g.Count() >= MinCornersForStandard)
            .ToDictionary(g => g.Key, g => Median(g.Select(o => o.ThrottleMetres!.Value)));
        var corners = zones.Where(z => z.Zone.Corner is not null).ToList();
        // The metre the first corner starts at, which bounds the launch.
        double? launchEnd = corners.Count > 0 ? corners[0].Zone.Corner!.Start * t.Step : (double?)null;
        // The distance the launch owns: nothing before it is judged as cornering or coasting.
        var cleanFrom = nameCauses
            ? LaunchCoach.OwnedMetres(Launch.Start(run, null, launchEnd), profile?.Launch) ?? 0 : 0;

        var floor    = t[Ch.Time];
        var i0       = Math.Clamp((int)Math.Ceiling(cleanFrom / t.Step), 0, t.Count - 1);
        var judged   = new Dictionary<int, (bool Yes, double Slowest)>();
        var rolling  = new List<(double From, double To)>();

        for (int c = 0; c < corners.Count; c++)
        {
            var zone   = corners[c];
            var corner = zone.Zone.Corner!;
            var apex   = Math.Round(corner.Apex * t.Step);
            var obs    = mine.FirstOrDefault(o => Math.Abs(o.Metres - apex) < 0.6 && o.Severity == corner.Severity);
            if (obs is null || obs.FlatOut) continue;

            // Near an incident, the corner is about the incident rather than the cornering.
            if (Spoiled(corner.Start * t.Step, corner.End * t.Step)) continue;

            judged[zone.Zone.Index] = (own.TryGetValue(corner.Severity, out var standardAt)
                          && standardAt > 0.15 && Held(obs) < BelowStandard * standardAt,
                       Held(obs));

            // A corner still inside the launch is held to pulling away, not to cornering.
            var fromStandstill = cleanFrom > 0 && zone.You.MinAt <= cleanFrom;

            if (!fromStandstill && usual.TryGetValue(corner.Severity, out var usualSlow) && usualSlow >= 25
                && obs.MinKmh < 0.5 * usualSlow)
            {
                var pace = BelowStandard * usualSlow / 3.6;
                var lost = CrawlSeconds(t, corner, pace);
                if (lost >= 0.3)
                {
                    // Stopped or nearly. Almost always a wrong gear, a stall, a reset or a half-spin.
                    issues.Add("near-stop");
                    // The slow stretch before the slowest point, so that it is not also read as anything else.
                    var fs = t[Ch.Speed];
                    var apexI = Math.Clamp((int)Math.Round(zone.You.MinAt / t.Step), 0, t.Count - 1);
                    var fromI = apexI;
                    while (fromI > 0 && fs[fromI - 1] < BelowStandard * usualSlow / 3.6 && (apexI - fromI) * t.Step < 150f)
                        fromI--;
                    rolling.Add(((double)(fromI * t.Step), Math.Max(zone.You.MinAt, corner.End * t.Step)));
                    findings.Add(new Finding(zone.Zone.Index, "incident", lost, "Almost stopped",
                        $"You were down to {Sp(obs.MinKmh)} here. Your {Grade(corner.Severity, true)} usually go through at about {Sp(usualSlow)}, " +
                        $"so this was a mistake rather than caution: a half-spin, a missed braking point or the wrong gear.",
                        Array.Empty<string>(), Coach.Causes["incident"].Article, true));
                    anchors.Add(new LeadUps.Incident(findings.Count - 1, rolling[^1].From, "near-stop", zone.Zone.Index, zone.You.MinAt));
                    continue;   // the cornering speed has already been described
                }
            }

            var held = Held(obs);

            // Below its own standard. This is the difference the corner is actually costing, rather
            // than "you were 1.2 g below your peak" which no amount of driving could recover.
            if (own.TryGetValue(corner.Severity, out var standardG) && standardG > 0.15 && held < BelowStandard * standardG)
            {
                // The speed you gave away comes at a diminishing rate, so the gain is bounded.
                var gain = Math.Min(MaxSpeedGain, Math.Sqrt(TargetShare * standardG / held));
                // Time inside the launch is not counted here.
                var from  = (cleanFrom > 0 ? Math.Max(corner.Start, i0) : corner.Start);
                var slowLost  = corner.End > from
                    ? floor[Math.Min(corner.End, t.Count - 1)] - floor[Math.Min(from, t.Count - 1)]
                    : 0;
                var seconds   = slowLost * (1.0 - 1.0 / gain);
                if (seconds >= WorthMentioning)
                    findings.Add(new Finding(zone.Zone.Index, "below-own-best", seconds,
                        zone.Zone.Name,
                        $"You cornered at {G(held)} here. In your best {Grade(corner.Severity, true)} you hold {G(standardG)}, " +
                        $"so the car and the surface had more to give: about {Sp(obs.MinKmh * gain)} at the slowest point " +
                        $"instead of {Sp(obs.MinKmh)}.",
                        Array.Empty<string>(), Coach.Causes["below-own-best"].Article, true));
            }

            // Held back on the power, after the worst of the bend.
            if (!fromStandstill && obs.ThrottleMetres is { } thr && usualThrottle.TryGetValue(corner.Severity, out var usualThr)
                && thr - usualThr >= LateThrottleMetres)
            {
                // Only where full throttle came before the next corner began: beyond it, the wait
                // belongs to that corner.
                var nextEntry = c + 1 < corners.Count ? corners[c + 1].Zone.Corner!.Start * t.Step : double.MaxValue;
                var room = nextEntry - apex;
                if (room >= thr - 5)
                {
                    var seconds = Math.Min(MaxLateThrottleSeconds, SecondsPerLateMetre * (thr - usualThr));
                    findings.Add(new Finding(zone.Zone.Index, "late-throttle", seconds, zone.Zone.Name,
                        $"Full throttle came {Ln(thr)} after the slowest point. " +
                        (usualThr < 5 ? $"Out of your other {Grade(corner.Severity, true)} you are usually back on it straight away."
                                      : $"Out of your other {Grade(corner.Severity, true)} it usually comes after {Ln(usualThr)}."),
                        Array.Empty<string>(), Coach.Causes["late-throttle"].Article, true));
                }
            }
        }

        // Coasting: neither pedal, in time that cost you ground, gathered per zone as seconds and metres.
        var byZone = new Dictionary<int, (double Seconds, double Metres)>();
        foreach (var (from, to, driving) in CoastStretches(t))
        {
            if (Spoiled(from, to)) continue;        // a 360 is meant to coast to a stop
            if (to <= cleanFrom) continue;          // still under way from the start line
            var a = Math.Max(from, cleanFrom);
            var driven = driving * (to - a) / Math.Max(1e-9, to - from);
            var zoneIndex = ZoneOf((a + to) / 2);
            var (seconds, metres) = byZone.GetValueOrDefault(zoneIndex);
            byZone[zoneIndex] = (seconds + driven, metres + (to - a));
        }

        foreach (var (zoneIndex, (seconds, metres)) in byZone)
        {
            if (seconds < WorthMentioning) continue;
            var zone = zones.First(z => z.Zone.Index == zoneIndex);
            findings.Add(new Finding(zoneIndex, "coasting", seconds, zone.Zone.Name,
                Ln(metres) + " with neither pedal pressed. The car is slowing down without being asked to: stay on the throttle to the braking point, or go straight from one pedal to the other.",
                Array.Empty<string>(), Coach.Causes["coasting"].Article, true));
        }

        var readings = ReadCorners(run, self, corners, mine, history, own, usual, judged, owned, rolling, findings, unit, profile);

        LaunchReading? launch = null;
        if (nameCauses)
            try { launch = LaunchCoach.ForRun(run, profile, unit, readings.Slip, launchEnd); }
            catch { launch = null; }   // the rest of the review stands without it
        if (launch is { Counts: true, Lost: >= WorthMentioning })
        {
            // Time lost pulling away: said on its own line rather than against a corner.
            issues.Add("launch");
            findings.Add(new Finding(zones[0].Zone.Index, "launch", launch.Lost,
                "Launch", string.Join(" ", launch.Says),
                Array.Empty<string>(), "wheelspin-and-lockup"));
        }

        var incidentReadings = new List<IncidentReading>();
        if (nameCauses)
        {
            // The usual slowest speed per grade, for the lead-up readings.
            var median = CornerCauses.ByGrade(
                history.Where(o => !o.FlatOut).Select(o => (o.Severity, o.MinKmh)), CornerCauses.Median);
            incidentReadings = LeadUps.Apply(t, new LeadUps.RunContext(corners, readings.Readings, readings.Channels,
                readings.StandardGapG, readings.FastestG, median), anchors, findings, unit);
            findings = MergeByCorner(findings, readings.Readings, unit);
        }

        var ordered = findings.OrderByDescending(f => f.Seconds).ToList();

        var totals = ordered.GroupBy(f => f.Row).Select(g => new CauseTotal(
                g.Key, Coach.Causes[g.Key].Label, g.Sum(f => f.Seconds), g.Count(),
                Coach.Causes[g.Key].Article)).OrderByDescending(c => c.Seconds).ToList();

        var measured  = ordered.Where(f => !f.Estimated).Sum(f => f.Seconds);
        var estimated = ordered.Where(f => f.Estimated).Sum(f => f.Seconds);

        RunFocus? intentions = null;
        if (nameCauses)
        {
            try
            {
                intentions = Habits.Choose(readings.Readings, incidentReadings, readings.Channels, measured + estimated,
                    launch is { Counts: true } ? launch.Lost : 0);
            }
            catch
            {
                intentions = null;
            }
        }

        return new SoloReview(ordered, totals, measured, estimated,
            Headline(ordered, issues, measured, estimated),
            Basis(run, history, own.Count), readings.Readings, readings.Channels, incidentReadings, intentions,
            readings.Slip, launch);
    }

    /// <summary>
    /// Reads what is in the trace rather than concluding from it, per corner: the facts measured
    /// there, why a corner was left out, and what the judge makes of the rest.
    /// </summary>
    /// <remarks>
    /// Returns the per-bend readings, the channel map, the per-grade medians of the slide before
    /// the bend, the strongest braking of the run, and the wheel-slip review (null when it could not
    /// be read).
    /// </remarks>
    private static (List<CornerReading> Readings, ChannelsSent Channels, Dictionary<string, double> StandardGapG, double FastestG, WheelSlipReview? Slip)
        ReadCorners(Run run, Comparison self, List<ZoneResult> cornerZones,
        IReadOnlyList<CornerObservation> mine,
        IReadOnlyList<CornerObservation> history,
        Dictionary<string, double> standards, Dictionary<string, double> usualSlowest,
        Dictionary<int, (bool Yes, double Slowest)> judged,
        List<(double From, double To)> owned, List<(double From, double To)> nearStops,
        List<Finding> findings, UnitSystem unit, SlipProfile? profile)
    {
        var t = self.You;
        var step = t.Step;

        var model = ChannelsSent.Of(run, t, cornerZones.Select(z => z.Zone.Corner!).ToList());

        // Places where something happened: a corner near one of them is not read as cornering.
        var incidents = owned.Concat(nearStops)
            .Concat(self.YouIncidents.Where(e => e.Metres >= 0 && (e.Kind != "penalty" || e.Metres >= 40))
                .Select(e => (From: e.Metres, To: e.Metres)))
            .ToList();
        var stops = self.YouIncidents.Where(e => e.Kind is "stop" or "reset" && e.Metres >= 0)
            .Select(e => e.Metres).Concat(nearStops.Select(n => n.To)).ToList();
        var clock = t[Ch.Clock];
        var time = t[Ch.Time];
        var last = t.Count - 1;

        string? LeftOut(int i)
        {
            var z = cornerZones[i];
            if (incidents.Any(m => m.To >= z.StartMetres - CauseTuning.IncidentBeforeMetres && m.From <= z.EndMetres))
                return "incident";

            double bend = z.Zone.Corner!.Start * step;
            double previous = i > 0 ? cornerZones[i - 1].Zone.Corner!.Start * step : double.NegativeInfinity;
            if (stops.Any(m => m < bend && m >= previous) || bend < 60)
                return "after-stop";

            // A gap in the clock beyond what the time channel shows is a pause in the recording.
            int a = Math.Clamp(z.Zone.Start, 0, last);
            int b = Math.Clamp(z.Zone.End, 0, last);
            var pause = 0d;
            for (int k = a + 1; k <= b; k++)
                if (time[k - 1] > WorthMentioning && clock[k] > 0)
                    pause += Math.Max(0f, clock[k] - clock[k - 1] - (time[k] - time[k - 1]));
            // Recording stopped or the run was lost at the end.
            bool ended = !run.Meta.Finished && b >= last - 1;
            return pause > CauseTuning.PauseSeconds || ended ? "pause" : null;
        }

        var facts = new CornerFacts[cornerZones.Count];
        var leftOut = new string?[cornerZones.Count];
        // Whether the next braking point comes within 30 metres of this corner's end.
        var runsIntoNext = new bool[cornerZones.Count];
        for (int c = 0; c < cornerZones.Count; c++)
        {
            var zone = cornerZones[c];
            double? nextBrakeM = c + 1 < cornerZones.Count
                ? cornerZones[c + 1].You.BrakePoint : (double?)null;
            facts[c] = CornerCauses.Measure(t, zone.Zone, zone.You, nextBrakeM, model);
            leftOut[c] = LeftOut(c);
            runsIntoNext[c] = nextBrakeM is { } next && next - zone.Zone.Corner!.End * step <= CauseTuning.LinkedMetres;
        }

        // Wheelspin out of corners and lock-ups into them, over the corners that were not left out.
        WheelSlipReview? slip = null;
        try
        {
            var levels = profile?.ExitSlip;
            Func<string, double?>? levelOf = levels is null ? null : grade =>
                levels.TryGetValue(grade, out var learned) && learned.Ready ? learned.Value.Slip : (double?)null;
            var (review, exits, brakes) = WheelSlip.Review(run, t, cornerZones,
                leftOut.Select(l => l == null).ToList(), owned.Concat(nearStops).ToList(),
                self.YouIncidents, levelOf);
            for (int c = 0; c < cornerZones.Count; c++)
                facts[c] = facts[c] with { ExitSlip = exits[c], BrakingSlip = brakes[c] };
            slip = review;
        }
        catch { slip = null; }

        var severityG = CornerCauses.ByGrade(
             Enumerable.Range(0, cornerZones.Count).Where(i => leftOut[i] == null && facts[i].SlideBeforeDeg.HasValue)
                .Select(i => (cornerZones[i].Zone.Corner!.Severity, facts[i].SlideBeforeDeg.Value)),
            CornerCauses.Median);
        // Per grade, so a fast sweeper is not held to a tight hairpin's exit speed.
        var faster = CornerCauses.ByGrade(
            history.Where(o => !o.FlatOut && o.ExitKmh > 0).Select(o => (o.Severity, o.ExitKmh)),
            values => CornerCauses.Percentile(values, TargetShare));
        var fastestG = Enumerable.Range(0, cornerZones.Count).Where(i => facts[i].SlideBeforeDeg.HasValue)
            .Select(i => facts[i].StrongestBrakeG).DefaultIfEmpty(0).Max();
        var mineFastest = mine.Select(Held).DefaultIfEmpty(0).Max();

        var readings = new List<CornerReading>(cornerZones.Count);
        for (int i = 0; i < cornerZones.Count; i++)
        {
            var zone = cornerZones[i];
            var corner = zone.Zone.Corner!;
            var here = findings.Where(f => f.ZoneIndex == zone.Zone.Index && f.Estimated
                && CornerCodes.Contains(f.Code)).ToList();
            var lost = here.Sum(f => f.Seconds);
            var (judgedYes, judgedSlowest) = judged.GetValueOrDefault(zone.Zone.Index);

            string? cause = null;
            IReadOnlyList<string> secondary = Array.Empty<string>();
            ExitSpin? spin = null;
            if (leftOut[i] == null)
            {
                var context = new CornerCauses.Context(judgedYes,
                    severityG.TryGetValue(corner.Severity, out var g0) ? g0 : (double?)null,
                    faster.TryGetValue(corner.Severity, out var f0) ? f0 : (double?)null,
                    fastestG, mineFastest, runsIntoNext[i],
                    here.Any(f => f.Code == "late-throttle"),
                    here.Any(f => f.Code == "coasting"),
                    lost > 0, model, FlaggedSlip(corner.Severity));
                (cause, secondary) = CornerCauses.Judge(facts[i], context);
                // What the wheel and the road did underneath the judged cause.
                spin = CornerCauses.SpinCheck(facts[i], context.Slip);
            }

            readings.Add(new CornerReading(zone.Zone.Index, zone.Zone.Name, corner.Severity,
                corner.Direction, Math.Round(zone.ApexMetres), facts[i], cause, leftOut[i],
                runsIntoNext[i], Math.Round(lost, 3), secondary, Math.Round(judgedSlowest, 3),
                standards.TryGetValue(corner.Severity, out var own) ? Math.Round(own, 3) : null,
                usualSlowest.TryGetValue(corner.Severity, out var usual) ? Math.Round(usual, 1) : null,
                faster.TryGetValue(corner.Severity, out var pace) ? Math.Round(pace, 1) : null,
                CornerCauses.EvidenceOf(cause, secondary), spin));
        }

        SlipContext? FlaggedSlip(string grade)
        {
            if (slip?.Calibration is not { HasSlip: true } calibration) return null;
            return new SlipContext(calibration, profile?.ExitSlip?.GetValueOrDefault(grade), profile?.Power, profile?.Locking);
        }

        return (readings, model, severityG, fastestG, slip);
    }

    private static List<Finding> MergeByCorner(List<Finding> findings, List<CornerReading> readings,
        UnitSystem unit)
    {
        var output = findings.Where(f => !f.Estimated || !CornerCodes.Contains(f.Code)
            || !readings.Any(r => r.ZoneIndex == f.ZoneIndex)).ToList();
        foreach (var reading in readings)
        {
            var mine = findings.Where(f => f.ZoneIndex == reading.ZoneIndex && f.Estimated && CornerCodes.Contains(f.Code))
                .OrderByDescending(f => f.Seconds).ToList();
            if (mine.Count == 0) continue;

            var first = mine[0];
            var detail = (reading.Cause is not null ? CornerCauses.Wording(reading, unit) : null)
                ?? string.Join(" ", mine.Select(f => f.Detail));
            var row = reading.Cause is not null ? CornerCauses.RowOf(reading.Cause) : first.Code;
            var article = CornerCauses.ArticleOf(reading) ?? Coach.Causes[row].Article;
            output.Add(new Finding(reading.ZoneIndex, first.Code, mine.Sum(f => f.Seconds),
                first.Title, detail, mine.Skip(1).Select(f => f.Code).Distinct().ToArray(), article,
                Estimated: true, Cause: reading.Cause, Evidence: reading.Evidence));
        }
        return output;
    }

    /// <summary>
    /// Runs of recorded incidents: events that happen while the car is still recovering from an
    /// earlier one join that one's place, so the place is said about once. Punctures are left out:
    /// they are warnings, not driving.
    /// </summary>
    private static List<IncidentGroup> GroupIncidents(Run run, IReadOnlyList<Incident> incidents)
    {
        var t = run[Ch.Time];
        var d = run[Ch.Distance];
        var s = run[Ch.Speed];
        int last = run.Count;
        var groups = new List<IncidentGroup>();
        double spoiled = double.NegativeInfinity;
        foreach (var e in incidents.Where(e => e.Metres >= 0 && e.Kind != "puncture").OrderBy(e => e.Time))
        {
            if (e.Time <= spoiled && groups.Count > 0)
            {
                var group = groups[^1];
                group.Events.Add(e);
                groups[^1] = group with { Penalty = group.Penalty + e.Penalty };
                continue;
            }
            if (e.Kind == "penalty")
            {
                groups.Add(new IncidentGroup(new List<Incident> { e }, 0, e.Penalty, e.Metres, e.Metres));
                continue;
            }

            // Where was this going when it stopped: the pace just before the off is what it cost.
            int before = 0;
            while (before < last - 1 && t[before] < e.Time) before++;
            var peak = 0d;
            for (int i = before; i >= 0 && t[before] - t[i] <= 2f; i--)
                peak = Math.Max(peak, s[i]);
            var stopped = e.Kind == "impact" ? 0.85 * peak : Math.Min(MinCoastSeconds * peak, 12);

            if (stopped < 3)
            {
                // A tap or a scrape: there is no stopped stretch to reclaim.
                groups.Add(new IncidentGroup(new List<Incident> { e }, e.Duration, e.Penalty, e.Metres, e.Metres));
                spoiled = e.Time + e.Duration;
                continue;
            }

            int stopAt = before;
            while (stopAt > 0 && s[stopAt] < stopped && t[before] - t[stopAt] < 8 + e.Duration) stopAt--;
            int resumeAt = before;
            double resume = e.Time + e.Duration;
            while (resumeAt < last - 1 && (t[resumeAt] < resume || s[resumeAt] < stopped)
                && t[resumeAt] - t[before] < 25 + e.Duration) resumeAt++;
            var stoppedSeconds = t[resumeAt] - t[stopAt];
            var stoppedMetres = Math.Max(0f, d[resumeAt] - d[stopAt]);
            var driving = Math.Clamp(stoppedSeconds - stoppedMetres / stopped, Math.Min(e.Duration, stoppedSeconds), Math.Max(stoppedSeconds, 0));
            groups.Add(new IncidentGroup(new List<Incident> { e }, driving, e.Penalty,
                Math.Min(d[stopAt], e.Metres), Math.Max(d[resumeAt], e.Metres)));
            spoiled = Math.Max(t[resumeAt], e.Time);
        }
        return groups;
    }

    /// <summary>One place an incident was recorded, and what the run cost there.</summary>
    private sealed record IncidentGroup(List<Incident> Events, double DrivingSeconds, double Penalty, double FromMetres, double ToMetres);

    /// <summary>
    /// The grip a driver is expected to hold in each class of corner, from what they actually
    /// held in it, and only where there are enough corners to say that about.
    /// </summary>
    private static Dictionary<string, double> Standards(IReadOnlyList<CornerObservation> history)
    {
        var order = DriverProfiler.SeverityOrder;
        var held  = history.Where(o => !o.FlatOut).ToLookup(o => o.Severity, Held);
        var result = new Dictionary<string, double>();

        for (int i = 0; i < order.Length; i++)
        {
            var exact = held[order[i]].ToList();
            if (exact.Count == 0) continue;

            // With fewer than six corners of a grade, the neighbouring grades either side are drawn
            // on too.
            var values = exact.Count >= MinCornersForStandard ? exact : [
                .. exact,
                .. i > 0 ? held[order[i - 1]] : [],
                .. i + 1 < order.Length ? held[order[i + 1]] : [],
            ];
            if (values.Count < MinCornersForStandard) continue;
            result[order[i]] = Percentile(values, TargetShare);
        }
        return result;
    }

    /// <summary>
    /// The lateral grip held through the corner: the sustained figure where there is one, otherwise
    /// the peak.
    /// </summary>
    private static double Held(CornerObservation o)
        => o.SustainedLatG > 0 ? o.SustainedLatG : o.PeakLatG;

    /// <summary>
    /// Time spent below the given pace, from 60 metres before the corner to 60 metres after it.
    /// </summary>
    private static double CrawlSeconds(Trace t, Corner corner, double pace)
    {
        var speed = t[Ch.Speed];
        int margin = (int)(60f / t.Step), f = Math.Max(1, corner.Start - margin),
            l = Math.Min(t.Count - 1, corner.End + margin);
        double lost = 0;
        for (int i = f; i <= l; i++)
            if (speed[i] < pace)
                lost += t.Step / Math.Max(speed[i], 0.5f) - t.Step / pace;
        return lost;
    }

    /// <summary>
    /// Neither pedal, over ground, in a stretch where nothing called for it; the driving-model
    /// estimate of what that cost.
    /// </summary>
    private static IEnumerable<(double From, double To, double Driving)> CoastStretches(Trace t)
    {
        var speed = t[Ch.Speed];
        var throttle = t[Ch.Throttle];
        var brake = t[Ch.Brake];
        int start = -1;
        double duration = 0, speedSum = 0;
        int startup = (int)(40 / t.Step);
        for (int i = startup; i <= t.Count; i++)
        {
            bool coasting = i < t.Count && throttle[i] < 0.08f && brake[i] < 0.05f && speed[i] > 8;
            if (coasting)
            {
                if (start < 0) { start = i; duration = 0; speedSum = 0; }
                duration += t.Step / speed[i];
                speedSum += speed[i];
                continue;
            }
            if (start >= 0 && duration >= MinCoastSeconds)
            {
                var mean = speedSum / (i - start);
                yield return (start * t.Step, i * t.Step, 0.75 * duration * duration / mean);
            }
            start = -1;
        }
    }

    private static string Headline(IReadOnlyList<Finding> findings, IReadOnlyList<string> happened,
        double measured, double estimated)
    {
        if (measured + estimated < 0.3)
            return "Nothing on this run stands out as time thrown away. By your own standards it was a tidy one; the next step is a faster run to compare it with.";

        string Of(params string[] kinds) => JoinWords(kinds
            .Select(k => (kind: k, n: happened.Count(h => h == k)))
            .Where(k => k.n > 0)
            .Select(k => k.kind == "launch" ? "the launch"
                : Count(k.n, k.kind == "penalty" ? "time penalty" : k.kind,
                    k.kind == "penalty" ? "time penalties" : null))
            .ToList());

        int Cases(string row) => findings.Count(f => f.Row == row);

        var parts = new List<string>();
        var nearStops = Of("near-stop");
        if (nearStops.Length > 0) parts.Add(nearStops);
        if (Cases("entry-too-fast") > 0) parts.Add(Count(Cases("entry-too-fast"), "corner", null) + " entered too fast");
        if (Cases("brake-locked") > 0) parts.Add(CornersWhere(Cases("brake-locked"), "the wheels locked under braking"));
        if (Cases("entry-too-slow") > 0) parts.Add(CornersWhere(Cases("entry-too-slow"), "you slowed more than you needed to"));
        if (Cases("power-too-hard") > 0) parts.Add(CornersWhere(Cases("power-too-hard"), "you were too hard on the power"));
        if (Cases("late-throttle") > 0) parts.Add(CornersWhere(Cases("late-throttle"), "the throttle came late"));
        if (Cases("coasting") > 0) parts.Add("coasting in " + Count(Cases("coasting"), "place", null));
        if (Cases("below-own-best") > 0) parts.Add(Count(Cases("below-own-best"), "corner", null) + " below your own standard with no clear cause");

        var total = "About " + Sec(measured + estimated) + " of this run looks avoidable";
        if (measured >= 0.1 && estimated >= 0.1)
            return $"{total}. {Sec(measured)} of it is measured: {Of("reset", "stop", "impact", "penalty", "launch")}. " +
                   $"Roughly {Sec(estimated)} more is estimated: {JoinWords(parts)}.";
        if (measured >= 0.1)
            return total + ", all of it measured: " + Of("reset", "stop", "impact", "penalty", "launch")
                + ". The rest of the run was close to your own standard.";
        return total + ". No stops, resets, impacts or penalties were recorded; this is an estimate from " + JoinWords(parts) + ".";
    }

    private static string Basis(Run run, IReadOnlyList<CornerObservation> history, int gradesWithStandard)
    {
        var otherRuns = history.Select(o => o.RunId).Distinct().Count();
        if (gradesWithStandard == 0)
            return "There are not yet enough corners to hold this run to a standard of your own, so only what happened and the coasting are counted. A few more stages in this car fix that.";
        var surface = string.IsNullOrWhiteSpace(run.Meta.Conditions?.Surface) ? "" :
            " on " + run.Meta.Conditions.Surface.Trim().ToLowerInvariant();
        return otherRuns > 1
            ? $"Corners are held to your own best corners of the same grade in the {run.Meta.Car}{surface}: {history.Count} corners from {otherRuns} runs."
            : $"Corners are held to the best corners of the same grade on this run ({history.Count} corners). It gets sharper with every stage you drive in the {run.Meta.Car}.";
    }

    private static string Grade(string severity, bool plural)
        => severity == "hairpin" ? (plural ? "hairpins" : "hairpin") : $"grade {severity} corner{(plural ? "s" : "")}";

    private static string Count(int n, string one, string? many = null)
        => n == 1 ? $"1 {one}" : $"{n} {many ?? one + "s"}";

    private static readonly HashSet<string> CornerCodes = ["below-own-best", "late-throttle", "coasting"];

    /// <summary>"3 corners where the throttle came late", for the headline.</summary>
    internal static string CornersWhere(int n, string what)
        => (n == 1 ? "1 corner" : $"{n} corners") + (n == 1 ? " where " : " where ") + what;

    private static string JoinWords(IReadOnlyList<string> items) => items.Count switch
    {
        0 => "",
        1 => items[0],
        _ => string.Join(", ", items.Take(items.Count - 1)) + " and " + items[^1],
    };

    private static string Sec(double s) => s.ToString(s >= 10 ? "0" : "0.0", CultureInfo.InvariantCulture) + " s";
    private static string G(double g) => g.ToString("0.00", CultureInfo.InvariantCulture) + " g";

    private static double Median(IEnumerable<double> values)
    {
        var v = values.OrderBy(v => v).ToList();
        return v.Count == 0 ? 0 : v[v.Count / 2];
    }

    private static double Percentile(IEnumerable<double> values, double fraction)
    {
        var v = values.OrderBy(v => v).ToList();
        return v.Count == 0 ? 0 : v[Math.Clamp((int)(fraction * (v.Count - 1)), 0, v.Count - 1)];
    }
}
