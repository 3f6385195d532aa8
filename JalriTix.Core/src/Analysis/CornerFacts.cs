namespace JalriTix.Core.Analysis;

/// <summary>
/// The lap read at one corner, in the units the driver drives in.
/// </summary>
/// <remarks>
/// Nullable fields are "this telemetry source doesn't carry it" — each
/// consumer already renders null as its own "—", so absence is normal,
/// not a bug. Distances are on-track metres (gates already dropped),
/// speeds are km/h. <c>SlowestKmh</c> is the road read — the speed on
/// <c>SlowestPct</c>'s trace value — so it can't contradict the chart;
/// <c>SlowingKmh</c> stays the camera one, which is what the driver's
/// "enters at X" call measures.
/// </remarks>
public sealed record CornerFacts
{
	/// <summary>Speed lost between the start line and the slowest point.</summary>
	public double SlowingKmh { get; init; }
	/// <summary>Where the camera's slowing figure was read from.</summary>
	public double SlowingMetres { get; init; }
	/// <summary>Where sustained single-bar braking started, or null if the car turned before braking finished.</summary>
	public double? BrakeMetres { get; init; }
	public double StrongestBrakeG { get; init; }
	public double? AverageBrakeG { get; init; }
	/// <summary>How many separate brake presses the corner used.</summary>
	public int BrakePresses { get; init; }
	/// <summary>Where the slowest point sat in the corner, in per cent of the way through (0 to 100).</summary>
	public double SlowestPct { get; init; }
	public double SlowestMetres { get; init; }
	public double SlowestKmh { get; init; }
	/// <summary>Lateral acceleration at the slowest point, in g.</summary>
	public double LatGAtSlowest { get; init; }
	public double CoastSeconds { get; init; }
	/// <summary>How long after the throttle went on before there was real power, or null if it never came.</summary>
	public double? SecondsToPower { get; init; }
	/// <summary>How long until the throttle reached its held value, or null if it never did.</summary>
	public double? SecondsToFullThrottle { get; init; }
	public int ThrottleLifts { get; init; }
	public int LiftsWithSlide { get; init; }
	public int LiftsWithOppositeLock { get; init; }
	public double? SlideBeforeDeg { get; init; }
	public double? SlideAfterDeg { get; init; }
	public int? CorrectionsBefore { get; init; }
	public int? CorrectionsAfter { get; init; }
	public bool? OppositeLock { get; init; }
	public double ExitKmh { get; init; }
	public int GearAtSlowest { get; init; }
	public bool? Handbrake { get; init; }
	public bool BothPedals { get; init; }
	public double BrakePastMiddle { get; init; }
	public ExitSlip ExitSlip { get; init; }
	public BrakingSlip BrakingSlip { get; init; }
}
