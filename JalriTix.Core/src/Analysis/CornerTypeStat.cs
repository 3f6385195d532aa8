namespace JalriTix.Core.Analysis;

/// <summary>
/// One corner-type's row of the biometrics panel: how often the driver flattened it, how hard they
/// drove it, and the fingerprint of the <c>Type</c> choices they made on it.
/// </summary>
/// <param name="Severity">The band (corner type) it summarises.</param>
/// <param name="Label">Its label.</param>
/// <param name="Count">Corners in the band.</param>
/// <param name="Judged">Corners in it that weren't the first on the stage (the ones a driving lesson could play to).</param>
/// <param name="FlatOutPct">Share you flattened, 0–100.</param>
/// <param name="GripUsedPct">Share of the grip the band allowed (p95) that you used, 0–100 — where there's grip to use; null where there isn't (hairpins).</param>
/// <param name="RealisedPct">
/// How liftable this corner class was — its share of the peaks you could lift for (the car wasn't too
/// stable) at which you did. The path metric: 0 is hold it through everything, 100 drive through
/// whatever it offers, and a middling figure is adapting. Null where there's no line at least one can do.
/// </param>
/// <param name="BestLatG">The grip this band allowed (p95).</param>
/// <param name="MedianLatG">Median grip used.</param>
/// <param name="MedianMinKmh">Median minimum speed.</param>
/// <param name="MedianThrottleMetres">Median max-throttle distance (flat-out corners excluded); null where none.</param>
/// <param name="MedianCoastMetres">Median distance spent between the brake and the power.</param>
/// <param name="MedianSlipDeg">Median front/rear slip.</param>
/// <param name="LeftCount">Corners in it that turned left (−1), so a sets-up-one-way rarity reads here rather than in the sweepings of the whole class.</param>
/// <param name="RightCount">Corners in it that turned right (+1).</param>
/// <param name="LeftGripUsedPct">Share of the band's grip (p95) used over its left corners; null where there are none.</param>
/// <param name="RightGripUsedPct">Share of the band's grip (p95) used over its right corners; null where there are none.</param>
public sealed record CornerTypeStat(
    string Severity, string Label, int Count, int Judged,
    double FlatOutPct, double? GripUsedPct, double? RealisedPct,
    double BestLatG, double MedianLatG, double MedianMinKmh, double? MedianThrottleMetres,
    double MedianCoastMetres, double MedianSlipDeg, int LeftCount, int RightCount,
    double? LeftGripUsedPct, double? RightGripUsedPct);
