namespace JalriTix.Core.Analysis;

using JalriTix.Core.Telemetry;

/// <summary>A stage's saved attempts, laid out against the stage's own sections and corners. The theoretical best sets each section to its best time, so it can be faster than any one attempt and honest about which run each bit came from. Attempts are grouped by stage rather than road, so a fork on an out-and-return stage reads as one road.</summary>
public sealed record StageHistory(
    string StageKey,
    string Location,
    string Stage,
    string Car,
    string Driver,
    double? TheoreticalBest,
    string? WhyNoTheoreticalBest,
    double? BestActual,
    double Current,
    double StageMetres,
    int RunCount,
    int FinishedCount,
    int TotalSections,
    IReadOnlyList<ZoneBest> Zones,
    IReadOnlyList<HistoryRun> Runs)
{
    public double? CurrentGap => TheoreticalBest is { } t ? Current - t : null;
    public double? BestGap => BestActual is { } actual && TheoreticalBest is { } t ? actual - t : null;
}

/// <summary>Lays each attempt against the stage's own sections and turns those single readings into a theoretical time the car can actually produce.</summary>
public sealed class StageHistoryBuilder
{
    const double OutlierFactor = 1.6;
    const float Step = 1;

    readonly RunMeta _stage;
    readonly IReadOnlyList<Zone> _zones;
    readonly List<Attempt>[] _attempts;
    readonly double[] _zoneMinKmh;
    readonly double _stageMetres;

    static bool LooksLikeDifferentRoad(double attemptMinKmh, double roadMinKmh) => attemptMinKmh > roadMinKmh * 1.4 + 15;

    readonly List<HistoryRun> _runs = [];

    public StageHistoryBuilder(Run geometrySource)
    {
        // The sections are found on the stage's own geometry rather than carried over from whichever run is added later.
        _stage = geometrySource.Meta;
        var trace = Trace.FromRun(geometrySource, step: Step);
        var corners = StageMap.FindCorners(trace, StageMap.Curvature(trace), geometrySource.Meta.Pacenotes);
        _zones = StageMap.BuildZones(trace.Count, trace.Step, corners);

        _attempts = new List<Attempt>[_zones.Count];
        _zoneMinKmh = new double[_zones.Count];
        var speed = trace[Ch.Speed];
        for (var i = 0; i < _zones.Count; i++)
        {
            _attempts[i] = [];
            var min = double.MaxValue;
            for (var s = _zones[i].Start; s <= Math.Min(_zones[i].End, trace.Count - 1); s++)
                min = Math.Min(min, speed[s] * 3.6);
            _zoneMinKmh[i] = min;
        }

        _stageMetres = trace.Count > 0 ? trace.Metres(trace.Count - 1) : 0;
    }

    /// <summary>
    /// How many sections this history has a layout for, so a caller reassembling from stored times can match its count by index.
    /// </summary>
    public int ZoneCount => _zones.Count;

    /// <summary>The same layout Add uses to decide which runs feed each section, so a caller reassembling from stored times groups by the same rule rather than one that drifts.</summary>
    public IReadOnlyList<Zone> Zones => _zones;

    /// <summary>
    /// One attempt's time through a section, or <see langword="null"/> when that attempt has no time the road would allow there.
    /// </summary>
    public double? SectionSeconds(string runId, int zone)
    {
        if (zone < 0 || zone >= _attempts.Length)
            return null;
        var attempt = _attempts[zone].FirstOrDefault(a => a.RunId == runId);
        return attempt.RunId == runId ? attempt.Seconds : null;
    }

    public void Add(Run run)
    {
        var trace = Trace.FromRun(run, step: Step);
        var time = trace[Ch.Time];
        var speed = trace[Ch.Speed];

        // A car reset produces a distance reading that stops being the road it sits on and keeps it from then on, so anything carrying a section further down that run covered nothing it is given credit for.
        var carReset = Incidents
            .Detect(run, UnitSystem.Metric)
            .Where(e => e.Kind == "reset" && e.Metres >= 0)
            .Select(e => e.Metres)
            .DefaultIfEmpty(double.MaxValue)
            .Min();

        var sections = 0;
        var gaveNothing = 0;
        var whyNothing = "";
        for (var i = 0; i < _zones.Count; i++)
        {
            var zone = _zones[i];
            if (zone.End >= trace.Count)
                continue;
            var seconds = time[zone.End] - time[zone.Start];
            if (seconds <= 0)
                continue;

            // A car reset puts part of the run out of line with the road, and the distance reading does not tell you which part.
            // Distance is the axis the run is ordered on and the only one a reset touches, so it sits in front of both checks.
            if (zone.End * Step > carReset)
            {
                gaveNothing++;
                whyNothing = "after a car reset the distance no longer matches the road";
                continue;
            }

            var minKmh = double.MaxValue;
            for (var s = zone.Start; s <= zone.End; s++)
                minKmh = Math.Min(minKmh, speed[s] * 3.6);
            if (LooksLikeDifferentRoad(minKmh, _zoneMinKmh[i]))
            {
                gaveNothing++;
                if (whyNothing.Length == 0)
                    whyNothing = "the speed through these sections does not match the road";
                continue;
            }

            _attempts[i].Add(new Attempt(run.Meta.Id, run.Meta.RecordedUtc, seconds, minKmh));
            sections++;
        }
        _runs.Add(new HistoryRun(run.Meta.Id, run.Meta.Driver, run.Meta.RecordedUtc, run.Meta.TimeSeconds + run.Meta.PenaltySeconds, run.Meta.PenaltySeconds, run.Meta.Finished, run.Meta.Status, 0, sections, gaveNothing, whyNothing, false));
    }

    public StageHistory Build(string currentRunId)
    {
        var zones = new List<ZoneBest>(_zones.Count);
        var owned = new Dictionary<string, int>();
        var total = 0.0;

        for (var i = 0; i < _zones.Count; i++)
        {
            var attempts = _attempts[i];
            if (attempts.Count == 0)
                continue;

            // Outliers show how hard a section is to hit repeatedly, not how good it could be, so they are left out of the typical line.
            var best = attempts.MinBy(a => a.Seconds);
            total += best.Seconds;
            owned[best.RunId] = owned.GetValueOrDefault(best.RunId) + 1;

            var typical = attempts.Where(a => a.Seconds <= best.Seconds * OutlierFactor).Select(a => a.Seconds).OrderBy(s => s).ToList();
            var median = typical[typical.Count / 2];
            var mineAt = attempts.FindIndex(a => a.RunId == currentRunId);
            var mine = mineAt >= 0 ? (Attempt?)attempts[mineAt] : null;

            var zone = _zones[i];
            zones.Add(new ZoneBest(
                zone.Index, zone.Name, zone.Kind,
                zone.Start * Step, zone.End * Step,
                (zone.Corner?.Apex ?? (zone.Start + zone.End) / 2) * Step,
                zone.Corner?.Severity, zone.Corner?.Direction,
                Math.Round(best.Seconds, 3), best.RunId, best.RecordedUtc,
                best.RunId == currentRunId,
                Math.Round(median, 3),
                Math.Round(median - best.Seconds, 3),
                mine is { } m ? Math.Round(m.Seconds, 3) : null,
                mine is { } n ? Math.Round(n.Seconds - best.Seconds, 3) : null,
                Math.Round(best.MinKmh, 1),
                mine is { } o ? Math.Round(o.MinKmh, 1) : null,
                attempts.Count));
        }

        // Every attempt counts, while the finished ones stay pinned at the top, fastest first.
        var runs = _runs
            .Select(r => r with { ZonesOwned = owned.GetValueOrDefault(r.Id), IsCurrent = r.Id == currentRunId })
            .OrderBy(r => r.Finished ? 0 : 1)
            .ThenBy(r => r.TimeSeconds)
            .ToList();
        var finished = runs.Where(r => r.Finished).ToList();

        var currentRun = runs.FirstOrDefault(r => r.IsCurrent);
        var current = currentRun?.TimeSeconds ?? 0;

        var fullRuns = runs.Count(r => r.Covered > 0);
        var notShownCovered = _zones.Count - zones.Count;
        var why = fullRuns < 2
            ? "A theoretical best is pieced together from several runs. Drive this stage again in the same car and it will appear."
            : notShownCovered > 0
                ? $"{notShownCovered} of the stage's {_zones.Count} sections have no time you can count yet (a car reset puts the rest of that run out of line with the road), so the sections that do cannot add up to a time for the stage. A clean run fills them in."
                : "";

        return new StageHistory(
            _stage.StageKey, _stage.Location, _stage.Stage, _stage.Car, _stage.Driver,
            why.Length > 0 ? null : Math.Round(total, 3),
            why,
            finished.Count > 0 ? Math.Round(finished.Min(r => r.TimeSeconds), 3) : null,
            Math.Round(current, 3),
            Math.Round(_stageMetres),
            runs.Count, finished.Count, _zones.Count,
            zones, runs);
    }

    readonly record struct Attempt(string RunId, DateTime RecordedUtc, double Seconds, double MinKmh);
}
