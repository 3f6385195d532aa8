namespace JalriTix.Core.Versioning;

/// <summary>
/// The release channel names and the policy the installer and the client apply to them.
///
/// These names are fixed: they appear in the installer's `--channel` argument, in a stored choice, in
/// the feed manifest's `Channel`, in the feed's file name, and in the app's "what am I running" text.
/// Changing one is not a rename, it renames the place a client looks for its next version.
/// </summary>
public static class ReleaseChannels
{
    public const string Stable = "stable";
    public const string Staging = "staging";

    /// <summary>
    /// The alpha-era channel. From 1.0.0 it is retired: it receives no releases, and an install still
    /// on it is moved to Stable.
    /// </summary>
    public const string Testers = "alpha";

    /// <summary>
    /// The first release with no `-alpha` label: SemVer's own 1.0.0 (docs/VERSIONING.md).
    /// </summary>
    public static readonly SemVersion FirstFullRelease = SemVersion.Parse("1.0.0");

    /// <summary>The stable or staging channel name, whatever its case and surrounding spaces; null for any other value.</summary>
    public static string? Known(string? channel) => channel?.Trim().ToLowerInvariant() switch
    {
        "stable" => Stable,
        "staging" => Staging,
        _ => null,
    };

    /// <summary>
    /// The channel to follow given a chosen channel and the installed one: <c>Staging</c> when staging
    /// is chosen, or when nothing is chosen and staging is installed; <c>Stable</c> otherwise. The
    /// second item is true when the retired tester channel is chosen, or installed with nothing chosen,
    /// so the caller can move that install to Stable.
    /// </summary>
    public static (string Follow, bool LeaveTesters) Follow(string? chosen, string? installed)
    {
        var c = chosen?.Trim().ToLowerInvariant();
        var i = installed?.Trim().ToLowerInvariant();
        if (c == Staging || (string.IsNullOrEmpty(c) && i == Staging)) return (Staging, false);
        var leaveTesters = c == Testers || (string.IsNullOrEmpty(c) && i == Testers);
        return (Stable, leaveTesters);
    }
}
