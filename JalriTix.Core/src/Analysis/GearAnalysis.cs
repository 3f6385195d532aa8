/*
 * Immutable positional records holding per-gear, gear-change and per-wheel figures; they only
 * carry results and contain no logic of their own.
 */
namespace JalriTix.Core.Analysis;

public sealed record GearStat(
    int Gear, double SharePct, double MaxKmh, double RpmPerKmh,
    double? UpshiftRpm, double? UpshiftKmh, int UpshiftCount = 0);
/// Abrupt gear-to-gear drop, for driving feedback.
public sealed record UpshiftGap(int From, int To, double DropPct, int Count);
public sealed record WheelStat(
    string Wheel, double TravelMm, double CompressedMm, double ExtendedMm,
    double BrakePeakC, double BrakeAvgC);
