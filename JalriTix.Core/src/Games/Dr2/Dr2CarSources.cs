/*
 * Holds three lower-case string labels under the Dr2 games namespace.
 */
namespace JalriTix.Core.Games.Dr2;

public static class Dr2CarSources
{
    public const string DrivenWheels = "driven-wheels";

    public const string Driver = "driver";

    public const string Remembered = "remembered";
}
