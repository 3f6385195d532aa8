namespace JalriTix.Core.Games.Wrc;

/// <summary>
/// Where the game's telemetry configuration stands.
///
/// The game sends nothing until its config.json names every structure and
/// says where to send it, so "the game is installed" and "the helper can hear
/// it" are very different things. The split here lets the caller say which
/// step is missing rather than just "not configured".
/// </summary>
public sealed record WrcSetupStatus(
    bool GameFolderFound,
    bool StructureInstalled,
    bool ConfigInstalled,
    bool GameRunning,
    string TelemetryDirectory,
    string? Problem)
{
    /// <summary>Nothing further to do — the game will send us packets.</summary>
    public bool Ready => StructureInstalled && ConfigInstalled;

    /// <summary>The config is right but the game is running — it reads its
    /// config once at startup, so the edit has not yet had any effect.</summary>
    public bool RestartNeeded { get; init; }
}
