namespace JalriTix.Core.Simulation;

public sealed record Dr2SimOptions
{
    /// <summary>LENGTH field override (0: use the track's own length).</summary>
    public float TrackLength { get; init; }

    public float StartZ { get; init; }
    public (float X, float Y, float Z) Car { get; init; } = (816.81415f, 157.07964f, 5f);
    public Dr2Finish Finish { get; init; } = Dr2Finish.Counted;
    public float PenaltyAtEnd { get; init; }
    public float PenaltyOnClock { get; init; }

    /// <summary>Mirror X — produces the left-handed stage.</summary>
    public bool Mirror { get; init; }

    /// <summary>Send the forward axis before the right axis.</summary>
    public bool ForwardFirst { get; init; } = true;

    /// <summary>Seconds the simulated driver holds still mid-stage.</summary>
    public float Pause { get; init; }

    /// <summary>Stop sending after this fraction of the frames.</summary>
    public double StopAt { get; init; } = 1.0;

    public bool Marked { get; init; } = true;
}
