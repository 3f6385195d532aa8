/*
 * Declares two immutable records holding analysis results: front and rear braking lock findings,
 * and launch best and usual values.
 */
namespace JalriTix.Core.Analysis;

public sealed record BrakingFinding(LockFinding Front, LockFinding Rear, string RearMark);

/// <summary>
/// Numeric values are nullable, so absent measurements stay null; the last three parameters have
/// defaults and callers may omit them.
/// </summary>
public sealed record LaunchLevel(
    double? BestReaction, double? UsualReaction,
    double? BestToFirst,  double? UsualToFirst,
    double? BestToSecond, double? UsualToSecond,
    double? BestStartSlip, double? BestStartExcessKmh,
    double? BestStartRpmFall,
    double? BestStartShiftKmh,
    double? BestStartShiftSeconds,
    double? UsualSlip, string SpinLink, double? SecondsPerTenPoints,
    double? BestToShort = null, double? BestStartLowRpm = null,
    string RankedBy = "50");
