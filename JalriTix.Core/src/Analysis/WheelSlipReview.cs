using System;
using System.Collections.Generic;

namespace JalriTix.Core.Analysis;

/// <summary>
/// One revision's wheel-slip analysis ready for presentation: the site-calibrated classification, the launch endpoints
/// and restarts, the player's own usual level per surface, and the caveats. The launch facts arrive already read off
/// the trace.
/// </summary>
public sealed record WheelSlipReview(
    SlipCalibration Calibration,
    LaunchFacts Start,
    IReadOnlyList<LaunchFacts> Restarts,
    IReadOnlyDictionary<string, double> UsualExit,
    IReadOnlyDictionary<string, double> UsualBrakeFront,
    IReadOnlyDictionary<string, double> UsualBrakeRear)
{
    /// <summary>The caveats that travel with this review's advice; empty when none apply.</summary>
    public IReadOnlyList<string> Flags => Calibration.DrivetrainMismatch ? new[] { "drivetrain-mismatch" } : Array.Empty<string>();
}
