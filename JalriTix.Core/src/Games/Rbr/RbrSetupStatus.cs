namespace JalriTix.Core.Games.Rbr;

/// How far the RBR telemetry setup is along, and whether it is ready for capture.
///
/// <param name="GameFolderFound">Whether the game folder was found.</param>
/// <param name="PluginFound">Whether the telemetry plugin was found in it.</param>
/// <param name="Enabled">Whether telemetry output is enabled.</param>
/// <param name="EndpointPresent">Whether the host and port for the packets are present at all.</param>
/// <param name="GameRunning">Whether RBR is running right now.</param>
/// <param name="GameFolder">The game folder, so the one who set this up does not have to find it again.</param>
/// <param name="Problem">What stands in the way, in one sentence, or empty when nothing does.</param>
public sealed record RbrSetupStatus(bool GameFolderFound, bool PluginFound, bool Enabled, bool EndpointPresent,
    bool GameRunning, string GameFolder, string Problem)
{
    public bool Ready => GameFolderFound && PluginFound && Enabled && EndpointPresent;

    /// RBR must be reopened before the current settings take effect.
    public bool RestartNeeded { get; init; }
}
