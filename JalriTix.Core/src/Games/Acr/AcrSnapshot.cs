namespace JalriTix.Core.Games.Acr;

/// <summary>
/// One decoded reading of the game's three shared-memory pages: physics, graphics and static.
/// Units are raw, as the game writes them.
/// </summary>
public sealed class AcrSnapshot
{
    // --- physics ------------------------------------------------------
    public int PhysicsPacket { get; set; }
    public float Gas { get; set; }
    public float Brake { get; set; }
    public int Gear { get; set; }
    public int Rpm { get; set; }
    public float Steer { get; set; }
    public float SpeedKmh { get; set; }
    /// <summary>x,y,z with y up.</summary>
    public float[] Velocity { get; set; } = new float[3];
    public float[] AccG { get; set; } = new float[3];
    public float[] WheelAngularSpeed { get; set; } = new float[4];
    public float[] TyreCoreTemperature { get; set; } = new float[4];
    public float[] SuspensionTravel { get; set; } = new float[4];
    public float Heading { get; set; }
    public float AirTemp { get; set; }
    public float RoadTemp { get; set; }
    public float[] BrakeTemp { get; set; } = new float[4];
    public float Clutch { get; set; }
    /// <summary>Contact patches in world space, x,y,z per wheel.</summary>
    public float[] TyreContactPoint { get; set; } = new float[12];
    public float[] LocalVelocity { get; set; } = new float[3];
    public float[] LocalAngularVelocity { get; set; } = new float[3];
    public float[] TyreLateralForce { get; set; } = new float[4];
    public float[] SlipRatio { get; set; } = new float[4];
    public float[] SlipAngle { get; set; } = new float[4];

    // --- graphics -----------------------------------------------------
    public int GraphicsPacket { get; set; }
    public int Status { get; set; }
    public string CurrentTime { get; set; } = "";
    public int CurrentTimeMs { get; set; }
    public float DistanceTraveled { get; set; }
    public float NormalizedPosition { get; set; }
    /// <summary>World x,y,z (y is height).</summary>
    public float X { get; set; }
    public float Y { get; set; }
    public float Z { get; set; }
    public float PenaltyTime { get; set; }

    // --- static -------------------------------------------------------
    /// <summary>Directory key of the car.</summary>
    public string CarModel { get; set; } = "";
    /// <summary>Directory key of the track.</summary>
    public string Track { get; set; } = "";
    public string TrackConfiguration { get; set; } = "";
    public int MaxRpm { get; set; }
    public float[] TyreRadius { get; set; } = new float[4];
    public float TrackSplineLength { get; set; }

    /// <summary>
    /// True while the page carries no temperatures at all, as when it has not been filled yet.
    /// </summary>
    public bool PhysicsBlank =>
        AirTemp == 0 && RoadTemp == 0 && TyreCoreTemperature.All(t => t == 0);

    public double? StageTime => AcrLayout.ParseClock(CurrentTime) ??
        (CurrentTimeMs > 0 ? CurrentTimeMs / 1000.0 : null);
}
