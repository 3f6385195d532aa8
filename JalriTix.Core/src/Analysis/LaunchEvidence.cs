namespace JalriTix.Core.Analysis;

/// <summary>
/// The raw numbers behind a launch's verdict, each next to its best or usual
/// counterpart.
/// </summary>
public sealed record LaunchEvidence(
    double? Slip,
    double? BestSlip,
    double? ExcessKmh,
    double? BestExcessKmh,
    double? RpmFall,
    double? BestRpmFall,
    double? LowRpm,
    double? BestLowRpm,
    double? ShiftKmh,
    double? BestShiftKmh,
    double? Reaction,
    double? UsualReaction,
    string SpinLink,
    bool Limiter);
