namespace JalriTix.Core.Simulation;

/// <summary>A synthetic driver description: the psychology and physics parameters that an
/// individual driver contributes to a lap. The simulator does <b>not</b>
/// encode any particular stage's corners: it is three physics constraints and a
/// driver profile, replayed over whatever centerline the stage provides.</summary>
public sealed record SimDriver
{
    /// <summary>Driver name, used to label the simulated trace and its metadata.</summary>
    public string Name { get; init; } = "Sim Ace";

    /// <summary>Deterministic seed for the noise source; the same seed reproduces
    /// the same lap.</summary>
    public int Seed { get; init; } = 1;

    /// <summary>Maximum lateral acceleration in G, the lateral constraint on corner speed.</summary>
    public double LatG { get; init; } = 1.05;

    /// <summary>Braking deceleration in G, the longitudinal constraint on corner entry.</summary>
    public double BrakeG { get; init; } = 1.0;

    /// <summary>Traction-limited acceleration in G.</summary>
    public double TractionG { get; init; } = 0.75;

    /// <summary>Power-to-weight ratio in W/kg; together with speed and gear, this yields the
    /// unconstrained acceleration of the straights.</summary>
    public double PowerPerKg { get; init; } = 190.0;

    /// <summary>Straight-line top speed of the car/driver.</summary>
    public double TopSpeed { get; init; } = 52.0;

    /// <summary>Metres ahead to start braking earlier than the physics requires.</summary>
    public double BrakeEarlyMetres { get; init; }

    /// <summary>Metres of tarmac the driver waits between coming off the brakes and
    /// applying throttle.</summary>
    public double ThrottleDelayMetres { get; init; }

    /// <summary>Slip-angle scale.</summary>
    public double SlipFactor { get; init; } = 1.0;

    /// <summary>Whether the driver uses the handbrake in a slide.</summary>
    public bool UsesHandbrake { get; init; } = true;

    /// <summary>Zero-based indices of corners this driver takes well below physics (visible
    /// in the video as large speed dips: lifts, partial or full braking before the corner).</summary>
    public int[] TimidCorners { get; init; } = Array.Empty<int>();

    /// <summary>Corner indices where the driver slides and spins
    /// (an uncontrolled slide from excess speed).</summary>
    public int[] SpinCorners { get; init; } = Array.Empty<int>();

    /// <summary>SpinCorners that also draw a RESET control.</summary>
    public int[] ResetCorners { get; init; } = Array.Empty<int>();

    /// <summary>Progress fraction of the stage at which the DAMAGE control with a
    /// tyre region appears.</summary>
    public double PunctureAt { get; init; }

    /// <summary>The reference driver: fast and stable, with no timid, spin or reset corners.</summary>
    public static SimDriver Ace
    {
        get
        {
            return new SimDriver();
        }
    }

    /// <summary>A cautious clubman: slower through the corners, with timid corners, a spin
    /// that draws a reset, and a late puncture.</summary>
    public static SimDriver Clubman
    {
        get
        {
            return new SimDriver
            {
                Name = "Sim Clubman",
                Seed = 7,
                LatG = 0.93,
                BrakeG = 0.8,
                TractionG = 0.7,
                BrakeEarlyMetres = 14.0,
                ThrottleDelayMetres = 12.0,
                SlipFactor = 1.6,
                UsesHandbrake = false,
                TimidCorners = new int[2] { 2, 6 },
                SpinCorners = new int[1] { 4 },
                ResetCorners = new int[1] { 4 },
                PunctureAt = 0.8
            };
        }
    }
}
