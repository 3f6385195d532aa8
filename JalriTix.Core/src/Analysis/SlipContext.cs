namespace JalriTix.Core.Analysis;

/// <summary>
/// What we know about the car before we've seen the corner.
/// Bundles the calibration with the three session-level baselines,
/// so they're always read and passed together.
/// <see cref="Locking"/> is only null when a sweep never called
/// <see cref="MaterialsBraking.GatherForSession"/>; MaterialsCorner
/// treats that as the finding staying silent.
/// </summary>
public sealed record SlipContext(
	SlipCalibration Calibration,
	Learned<SlipLevel> UsualExit,
	Learned<PowerBand> Power,
	Learned<BrakingFinding>? Locking = null);
