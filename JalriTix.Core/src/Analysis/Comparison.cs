using System.Collections.Generic;

namespace JalriTix.Core.Analysis;

/// <summary>
/// A per-run summary statistics block.
/// </summary>
public sealed record RunStats(
    double TopKmh, double AvgKmh, double FullThrottlePct, double BrakingPct, double CoastPct,
    double HandbrakeMetres, double MaxSlipDeg, int Incidents);

/// <summary>
/// The result of lining your run up against the reference and measuring everything.
/// </summary>
/// <param name="Delta">Cumulative time-gap track.</param>
/// <param name="Curvature">Road curvature at each resampled point.</param>
/// <param name="Zones">Per-zone results.</param>
/// <param name="Findings">Zones with a significant quantified difference.</param>
/// <param name="Causes">Where the total gap came from.</param>
public sealed record Comparison(
    Trace You,
    Trace Ref,
    int Count,
    float[] Delta,
    double[] Curvature,
    List<ZoneResult> Zones,
    List<Finding> Findings,
    List<CauseTotal> Causes,
    RunStats YouStats,
    RunStats RefStats,
    double TotalDelta,
    List<Incident> YouIncidents,
    List<Incident> RefIncidents);
