/*
 * Lists four ProfileStatsAnswer outcomes. Done is declared first, so it is the enum's default
 * value.
 */
namespace JalriTix.Core.Online;

public enum ProfileStatsAnswer
{
    Done,
    TooSoon,
    SignedOut,
    NotDone,
}
