namespace JalriTix.Core.Telemetry;

/// <summary>
/// A plain-data snapshot of where the app is right now: what is arriving, what is being
/// recorded, and what the current pace is. It carries no behaviour and no events.
/// </summary>
public sealed record LiveState
{
    public string Game { get; init; } = "";
    public bool Receiving { get; init; }
    public bool Recording { get; init; }
    public bool Paused { get; init; }

    public long Packets { get; init; }
    public long Unrecognised { get; init; }
    public string UnrecognisedDetail { get; init; }

    public string Note { get; init; } = "";

    public DateTime? LastPacketUtc { get; init; }

    public string StageKey { get; init; } = "";
    public bool AtStart { get; init; }

    public string Location { get; init; } = "";
    public string Stage { get; init; } = "";
    public string Car { get; init; } = "";
    public double StageLength { get; init; }

    public double Time { get; init; }
    public double Distance { get; init; }
    public double SpeedKmh { get; init; }
    public int Gear { get; init; }
    public double Rpm { get; init; }
    public double RpmMax { get; init; }
    public double Throttle { get; init; }
    public double Brake { get; init; }
    public double Steering { get; init; }
    public double Handbrake { get; init; }

    /// <summary>Id of the most recent saved run.</summary>
    public string LastSavedRunId { get; init; }
}
