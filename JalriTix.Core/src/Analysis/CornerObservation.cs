namespace JalriTix.Core.Analysis;

/// <summary>
/// One processed corner, ready to crowd-sort: a coarse <c>Severity</c> band (the corner-type
/// label) to group by, plus the measures that said what the driver did and what the corner allowed.
/// </summary>
/// <param name="RunId">The run it came from.</param>
/// <param name="StageKey">The stage it ran on.</param>
/// <param name="Metres">Distance along the stage — where on the road the corner sits.</param>
/// <param name="Severity">Its coarse difficulty band (<c>make.CornerType.Label</c>) — the corner-type class.</param>
/// <param name="Direction">+1 right, -1 left.</param>
/// <param name="Radius">Signed effective radius, metres.</param>
/// <param name="PeakLatG">The grip it allowed — lateral g at the peak.</param>
/// <param name="MinKmh">Minimum speed through it.</param>
/// <param name="PeakBrakeG">How hard you braked (g).</param>
/// <param name="ThrottleMetres">Where you got back on it — distance to full throttle after the trough; null if it stayed off.</param>
/// <param name="CoastMetres">Distance spent between the brake and the power — the J-turn dead zone, zeroed when the cars were already straight.</param>
/// <param name="MaxSlipDeg">Front/rear lateral work mismatch (0 on FWD).</param>
/// <param name="FlatOut">Flat through without lifting.</param>
/// <param name="SustainedLatG">The grip the car held through the rounding — overdrive at the peak, the mean of the steady past it (<see cref="ComplexityAnalysis.Rounding"/>).</param>
/// <param name="ExitKmh">The speed back onto the power (<see cref="CornerShape.PowerAt"/>).</param>
public sealed record CornerObservation(
    string RunId, string StageKey, double Metres, string Severity, int Direction,
    double Radius, double PeakLatG, double MinKmh, double PeakBrakeG, double? ThrottleMetres,
    double CoastMetres, double MaxSlipDeg, bool FlatOut, double SustainedLatG = 0, double ExitKmh = 0);
