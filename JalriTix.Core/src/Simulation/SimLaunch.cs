namespace JalriTix.Core.Simulation;

/// <summary>How a standing start behaves: reactions, wheelspin and the driven-axle launch RPM.</summary>
/// <param name="ReactionSeconds">Driver reaction time, in seconds. Ignored when <see cref="ThrottleBeforeGreen"/> is set.</param>
/// <param name="BiteSeconds">Clutch-release time, in seconds.</param>
/// <param name="JumpSeconds">Seconds the driver leaves early; <c>0</c> for a legal start.</param>
/// <param name="JumpPenalty">Speed cost of an early start, in metres per second.</param>
/// <param name="Accel">Forward acceleration while the tyres slip, in metres per second squared.</param>
/// <param name="ExcessKmh">Speed above grip lost to wheelspin, in km/h.</param>
/// <param name="ExcessSeconds">How long that takes to recover, in seconds.</param>
/// <param name="SlipAfter">Slip gained on the throttle through the launch, as a fraction of <c>SlipThreshold</c>.</param>
/// <param name="Driven">Driving wheels: <c>"rear"</c> (the default), <c>"front"</c> or <c>"all"</c>.</param>
/// <param name="LaunchRpm">Engine RPM the driver dips the clutch at, on a manual gearbox.</param>
/// <param name="BogRpm">Engine RPM a dry automatic, which has no clutch to dip, lets the converter stall to.</param>
/// <param name="ShiftKmh">Speed, in km/h, below which the automatic holds its gear.</param>
/// <param name="Length">Straight available, ending at the jump, the end of the stage or the bend ahead, in metres.</param>
/// <param name="CountdownSeconds">The lights, from green to the race proper, in seconds.</param>
public sealed record SimLaunch
{
    public double ReactionSeconds { get; init; } = 0.25;

    /// <summary>Throttle before the green. When set, <see cref="ReactionSeconds"/> is not added to the time the
    /// driver starts moving.</summary>
    public bool ThrottleBeforeGreen { get; init; } = false;
    public double BiteSeconds { get; init; } = 0.05;
    public double JumpSeconds { get; init; }
    public double JumpPenalty { get; init; }
    public double Accel { get; init; } = 6;
    public double ExcessKmh { get; init; } = 30;
    public double ExcessSeconds { get; init; } = 1.5;
    public double SlipAfter { get; init; } = 0.06;
    public string Driven { get; init; } = "rear";
    public double LaunchRpm { get; init; } = 6000;
    public double BogRpm { get; init; } = 300;
    public double ShiftKmh { get; init; } = 60;
    public double Length { get; init; } = 500;
    public double CountdownSeconds { get; init; } = 2;

    /// <summary>Seconds from the green to the driver moving: the reaction (unless <see cref="ThrottleBeforeGreen"/> is
    /// set) plus the bite. An early start gives the jump as a negative value instead: the driver is already moving when
    /// the lights come on.</summary>
    public double MoveAt => JumpSeconds > 0 ? -JumpSeconds : (ThrottleBeforeGreen ? 0 : ReactionSeconds) + BiteSeconds;
}
