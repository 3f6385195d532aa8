/*
 * Three ways a Dr2 run can finish. Counted is declared first, so it is the default value.
 */
namespace JalriTix.Core.Simulation;

public enum Dr2Finish
{
    Counted,
    Blank,
    ClockReset,
}
