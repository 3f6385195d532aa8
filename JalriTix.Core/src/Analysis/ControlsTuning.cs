/*
 * Holds the thresholds for the Controls screen's own read of a run as compile-time constants, kept
 * apart from the cause analysis limits.
 */
namespace JalriTix.Core.Analysis;

// What the Controls screen's own read of a run is allowed to claim.
public static class ControlsTuning
{
    public const int Runs = 5;

    public const double ThrottleFull = 0.98;

    public const double ThrottleBusySeconds = 20;

    public const double ThrottleBusy = 0.8;

    public const double Released = 0.02;

    public const double BrakeHigh = 0.9;

    public const int BrakePresses = 10;

    /// <summary>
    /// PressOn at 0.15 is three times PressOff at 0.05, so a value of 0.1 is below one and above
    /// the other.
    /// </summary>
    public const double PressOn = 0.15;

    public const double PressOff = 0.05;

    public const double SteeringOff = 0.03;

    public const double SteeringSeconds = 15;

    public const double SteeringRunSeconds = 5;

    public const double StraightKmh = 30;

    public const double StraightG = 0.1;

    public const double MaxStep = 0.25;
}
