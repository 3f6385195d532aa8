/*
 * Lists directions for raising a setup value, mostly in opposite pairs. Unknown and NotNumeric
 * come last, so the default value is Softer.
 */
namespace JalriTix.Core.Setups;

public enum SetupRaise
{
    Softer,
    Stiffer,
    Lower,
    Higher,
    MoreLocking,
    LessLocking,
    Rearward,
    Forward,
    ShorterGearing,
    LongerGearing,
    MoreToeOut,
    LessToeOut,
    MoreNegativeCamber,
    LessNegativeCamber,
    LessPressure,
    MorePressure,
    MoreLock,
    LessLock,
    Unknown,
    NotNumeric,
}
