/*
 * Gives the three profile states fixed lower-case string values.
 */
namespace JalriTix.Core.Analysis;

public static class ProfileStates
{
    public const string Learning = "learning";

    public const string Early = "early";

    public const string Settled = "settled";
}
