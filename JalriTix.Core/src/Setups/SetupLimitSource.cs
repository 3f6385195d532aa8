/*
 * Says where a setup limit came from. Unknown is declared first, so it is the default value.
 */
namespace JalriTix.Core.Setups;

public enum SetupLimitSource
{
    Unknown,
    Screen,
    CarFiles,
    NotNumeric,
}
