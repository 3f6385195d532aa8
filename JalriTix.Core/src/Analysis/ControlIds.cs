/*
 * Defines the fixed string ids for control findings as constants, and gathers the same five ids
 * into one array for code that needs to enumerate them.
 */
namespace JalriTix.Core.Analysis;

/// <summary>
/// The closed set of control finding ids.
/// </summary>
public static class ControlIds
{
    public const string ThrottleNotFull = "throttle-not-full";
    public const string ThrottleNotReleased = "throttle-not-released";
    public const string BrakeNotReleased = "brake-not-released";
    public const string BrakeNeverHigh = "brake-never-high";
    public const string SteeringOffCenter = "steering-off-center";

    /// <summary>
    /// Lists the five constants above in declaration order; any new id must be added here as well
    /// as declared to be enumerated.
    /// </summary>
    public static readonly string[] All =
    {
        ThrottleNotFull, ThrottleNotReleased, BrakeNotReleased,
        BrakeNeverHigh, SteeringOffCenter,
    };
}
