namespace JalriTix.Core.Analysis;

/// <summary>
/// One axle starting to spin up through the moments after the power went on.
/// </summary>
/// <remarks>
/// Measured against that axle's own drift at the apex.
/// <see cref="Costs"/> is whether this spun hard enough that the
/// driver must have felt it rather than just the system fighting it.
/// <see cref="AccelG"/> is how hard the car was being accelerated while the
/// spin was on, in g.
/// </remarks>
public sealed record ExitSpin(
	string Axle,
	double UsualSlip,
	double MedianSlip,
	double SecondsAbove,
	double AccelG,
	double BestG,
	bool Costs);
