/*
 * Holds the measured facts about one launch as an immutable record whose properties can only be
 * set by an object initializer or a with-expression.
 */
namespace JalriTix.Core.Analysis;

/// <summary>
/// Being a record, two instances are equal when every property matches.
/// </summary>
public sealed record LaunchFacts
{
    /// <summary>
    /// Reads "start" unless an initializer sets it.
    /// </summary>
    public string Kind { get; init; } = "start";
    public double? From { get; init; }
    public string? GreenMissing { get; init; }
    public double? ReactionThrottle { get; init; }
    public string? ReactionThrottleMissing { get; init; }
    public double? ReactionMove { get; init; }
    public bool MovedBeforeGreen { get; init; }
    public bool JumpStart { get; init; }
    public double? ToFirstSeconds { get; init; }
    public double? ToFirstMetres { get; init; }
    public double? ToSecondSeconds { get; init; }
    public double? ToSecondMetres { get; init; }
    public double? ToShortSeconds { get; init; }
    /// <summary>
    /// Nothing here ties HasWheels or HasRpm to whether the matching nullable values are set.
    /// </summary>
    public bool HasWheels { get; init; }
    public double? MaxExcessKmh { get; init; }
    public double? MaxExcessAt { get; init; }
    public double? MaxSlip { get; init; }
    public double? MaxSlipAt { get; init; }
    public double? SecondsAboveUsual { get; init; }
    public double? SecondsBelowUsual { get; init; }
    public bool HasRpm { get; init; }
    public double? RpmAtStart { get; init; }
    public double? PeakRpm { get; init; }
    public double? LowestRpm { get; init; }
    public double? RpmFall { get; init; }
    public bool LimiterHit { get; init; }
    /// <summary>
    /// Not nullable, so this reads 0 when unset, where the other numbers read null.
    /// </summary>
    public double ThrottleMean { get; init; }
    public double? ClutchOutAt { get; init; }
    public double? FirstShiftAt { get; init; }
    public double? FirstShiftKmh { get; init; }
    /// <summary>
    /// Integers, unlike the other numeric facts.
    /// </summary>
    public int? FirstShiftFrom { get; init; }
    public int? FirstShiftTo { get; init; }
}
