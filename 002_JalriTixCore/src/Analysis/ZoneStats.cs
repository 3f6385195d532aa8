namespace JalriTix.Core.Analysis;

/// <summary>
/// What one driver did inside one zone. Everything here comes from one trace and is
/// deliberately coarse: start, lowest point, end, and where the pedal did its work.
/// </summary>
public sealed record ZoneStats
{
    /// <summary>Seconds spent in the zone.</summary>
    public required double Time { get; init; }
    /// <summary>km/h at the first sample of the zone.</summary>
    public required double EntryKmh { get; init; }
    /// <summary>Lowest speed in the zone. The figure that prices almost every corner.</summary>
    public required double MinKmh { get; init; }
    /// <summary>Seconds into the zone at which the minimum lands. Together with Time this
    /// tells which half of the corner cost the time.</summary>
    public required double MinAt { get; init; }
    /// <summary>km/h at the last sample of the zone.</summary>
    public required double ExitKmh { get; init; }
    /// <summary>Distance, in metres, between the start of the zone and the first brake
    /// sample. Null when the driver never braked. Counted in metres because the two traces
    /// are compared at the same place, not at the same instant.</summary>
    public required double? BrakePoint { get; init; }
    /// <summary>Peak pedal within the zone.</summary>
    public required double PeakBrake { get; init; }
    /// <summary>Distance from the zone start to the first throttle reading above threshold.
    /// Null if the zone ended on the brakes.</summary>
    public required double? ThrottlePoint { get; init; }
    /// <summary>Metres covered with neither pedal applied.</summary>
    public required double CoastMetres { get; init; }
    /// <summary>Fraction of the zone spent at full pedal (0..1).</summary>
    public required double FullThrottlePct { get; init; }
    /// <summary>Largest wheel slip angle, in degrees, inside the zone.</summary>
    public required double MaxSlipDeg { get; init; }
    /// <summary>Metres covered with the handbrake pulled.</summary>
    public required double HandbrakeMetres { get; init; }
    /// <summary>True when speed reached zero inside the zone.</summary>
    public required bool Stopped { get; init; }
    /// <summary>True when any wheel reported a hard impact.</summary>
    public required bool Impact { get; init; }
    /// <summary>Gear at the slowest sample of the zone. 0 is neutral, -1 is reverse.</summary>
    public required int GearAtMin { get; init; }
}
