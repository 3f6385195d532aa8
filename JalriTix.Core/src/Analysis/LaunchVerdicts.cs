/*
 * Defines each start verdict id as a string constant and gathers all nine into Ids, so code can
 * refer to one verdict by name or go through every one.
 */
using JalriTix.Core.Telemetry;

namespace JalriTix.Core.Analysis;

/// <summary>
/// The verdicts a start can be given, by id.
/// </summary>
public static class LaunchVerdicts
{
    public const string JumpStart = "jump-start";
    public const string Bogged = "bogged-down";
    public const string TooMuchSpin = "too-much-wheelspin";
    public const string RevsHigh = "revs-held-high";
    public const string SlowOffLine = "slow-off-the-line";
    public const string Shift = "shifted-early-or-late";
    public const string Unclear = "slower-reason-unclear";
    public const string AboutRight = "about-right";
    public const string NotEnough = "not-enough-starts";

    /// <summary>
    /// Holds the constants above in the order they are declared; a new verdict id must be added
    /// here as well, or code that goes through Ids will not see it.
    /// </summary>
    public static readonly string[] Ids =
    [
        JumpStart, Bogged, TooMuchSpin, RevsHigh, SlowOffLine, Shift, Unclear,
        AboutRight, NotEnough,
    ];
}
