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
    /// <summary>Lowest speed around the corner (the corner and 15 m either side, inside the zone; the
    /// whole zone when it has none). The figure that prices almost every corner.</summary>
    public required double MinKmh { get; init; }
    /// <summary>Stage metres at which the minimum lands.</summary>
    public required double MinAt { get; init; }
    /// <summary>km/h at the last sample of the zone.</summary>
    public required double ExitKmh { get; init; }
    /// <summary>Stage metres where braking began (pedal above 15% and held above 10% for 3 m,
    /// before the minimum). Null when the driver never braked. Counted in metres because the two
    /// traces are compared at the same place, not at the same instant.</summary>
    public required double? BrakePoint { get; init; }
    /// <summary>Peak pedal within the zone.</summary>
    public required double PeakBrake { get; init; }
    /// <summary>Stage metres after the minimum from which the throttle stays at 70% or more
    /// for 5 m. Null if that never happened in the zone.</summary>
    public required double? ThrottlePoint { get; init; }
    /// <summary>Metres covered with neither pedal applied.</summary>
    public required double CoastMetres { get; init; }
    /// <summary>Share of the zone's metres at full pedal (above 95%), 0..100.</summary>
    public required double FullThrottlePct { get; init; }
    /// <summary>Largest wheel slip angle, in degrees, inside the zone.</summary>
    public required double MaxSlipDeg { get; init; }
    /// <summary>Metres covered with the handbrake pulled.</summary>
    public required double HandbrakeMetres { get; init; }
    /// <summary>True when speed fell below 2.5 m/s inside a zone starting past the first 60 m.</summary>
    public required bool Stopped { get; init; }
    /// <summary>True when, above 8 m/s, the car shed speed faster than 25 m/s² over 4 m.</summary>
    public required bool Impact { get; init; }
    /// <summary>Gear at the slowest sample of the zone. 0 is neutral, -1 is reverse.</summary>
    public required int GearAtMin { get; init; }
}
