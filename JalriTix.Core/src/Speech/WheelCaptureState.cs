/*
 * States of a wheel capture. Idle is declared first, so it is the default value.
 */
namespace JalriTix.Core.Speech;

public enum WheelCaptureState
{
    Idle,
    Waiting,
    Captured,
    TimedOut,
    Refused,
}
