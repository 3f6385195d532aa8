namespace JalriTix.Core.Games.Rbr;

using System.Security.Cryptography;

/// <summary>
/// What the plugin's state is, in customer terms.
/// </summary>
public sealed record RbrPluginStatus(string State, string? GameFolder, string? PluginFile);

/// <summary>
/// Installs JalriTix's Richard Burns Rally plugin into the game's own Plugins folder.
/// </summary>
/// <remarks>
/// Only files proven to be ours, by their SHA-256 against the bundled copy or the recorded install, are ever
/// replaced or removed.
/// </remarks>
public sealed class RbrGapPlugin : IGameIntegration
{
    /// <summary>
    /// The file name the plugin goes by in the game's Plugins folder.
    /// </summary>
    public const string FileName = "JalriTix.dll";

    /// <summary>
    /// What a switched-off plugin is named with appended to its file name.
    /// </summary>
    public const string DisabledSuffix = ".disabled";

    public const string RecordName = "rbr-plugin.json";

    public const string BundleFolder = "rbr-plugin";

    public string Id => BundleFolder;
    public string Name => "Richard Burns Rally (JalriTix plugin)";

    private readonly Func<string?> _gameFolder;
    private readonly string _recordPath;
    private readonly string? _bundled;

    /// <summary>
    /// The SHA-256 of the plugin this copy of the application carries, null when it carries none.
    /// </summary>
    private string? BundledHash => _bundled is not null && File.Exists(_bundled) ? Hash(_bundled) : null;

    /// <param name="gameFolder">Where the game is.</param>
    /// <param name="recordPath">Where this installer remembers what it put down, so an update or a removal can tell its
    /// own file from a file of the same name that was there first.</param>
    public RbrGapPlugin(Func<string?> gameFolder, string recordPath, string? bundled) =>
        (_gameFolder, _recordPath, _bundled) = (gameFolder, recordPath, bundled);

    /// <summary>
    /// Where the plugin sits next to a copy of the application.
    /// </summary>
    public static string BundledBeside(string appFolder) => Path.Combine(appFolder, BundleFolder, FileName);

    private static string? Hash(string path)
    {
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            return Convert.ToHexString(SHA256.HashData(stream));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    private Record? ReadRecord()
    {
        try { return File.Exists(_recordPath) ? System.Text.Json.JsonSerializer.Deserialize<Record>(File.ReadAllText(_recordPath)) : null; }
        catch (Exception e) when (e is System.Text.Json.JsonException or IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// True when the file at this path is a copy of our own binary: the exact shipped build, or one a previous
    /// install recorded.
    /// </summary>
    private bool Ours(string path, string? bundledHash, Record? record)
    {
        var h = Hash(path);
        return h is not null && (h == bundledHash || h == record?.Sha256);
    }

    private static string? PluginsFolder(string? game) => game is null ? null : Path.Combine(game, "Plugins");

    public RbrPluginStatus Check()
    {
        var game = _gameFolder();
        if (game is null || !Directory.Exists(PluginsFolder(game)))
            return new("no-game", game, null);

        var target = Path.Combine(PluginsFolder(game)!, FileName);
        var bundled = BundledHash;
        var record = ReadRecord();

        if (File.Exists(target))
        {
            var h = Hash(target);
            if (h is not null && h == bundled) return new("installed", game, target);
            if (h is not null && h == record?.Sha256)
                return new(bundled is null ? "installed" : "out-of-date", game, target);
            return new("other-file", game, target);
        }

        if (File.Exists(target + DisabledSuffix) && Ours(target + DisabledSuffix, bundled, record))
            return new("switched-off", game, target + DisabledSuffix);

        return new(bundled is null ? "no-plugin" : "not-installed", game, null);
    }

    public (bool Ok, string Message) Install(bool gameRunning)
    {
        var status = Check();
        switch (status.State)
        {
            case "no-game": return (false, "Richard Burns Rally was not found, or its folder has no Plugins folder.");
            case "no-plugin": return (false, "This copy of JalriTix does not carry the plugin.");
            case "installed": return (true, "The plugin is already installed.");
            case "other-file":
                return (false, "The game's Plugins folder already has a JalriTix.dll that is not JalriTix's. It has been left as it is.");
            //The launcher's own switch. Not us to fight: the driver switches it on there, or removes the file.
            case "switched-off":
                return (false, "The RallySimFans launcher has switched the plugin off. Tick JalriTix under Plugins in the launcher, or remove it here.");
        }

        if (gameRunning) return (false, "Close Richard Burns Rally first: the game holds its plugins while it runs.");

        var destination = Path.Combine(PluginsFolder(status.GameFolder)!, FileName);
        var staging = destination + ".jalritix-new";
        try
        {
            //Copy, then move into place: a half-copied dll is a game that will not load, so the copy is staged and
            //only the move replaces the file.
            File.Copy(_bundled!, staging, overwrite: true);
            File.Move(staging, destination, overwrite: true);

            var hash = Hash(destination)
                ?? throw new IOException("The copied plugin could not be read back.");

            Directory.CreateDirectory(Path.GetDirectoryName(_recordPath)!);
            File.WriteAllText(_recordPath, System.Text.Json.JsonSerializer.Serialize(
                new Record(destination, hash, DateTime.UtcNow)));

            return (true, status.State == "out-of-date"
                ? "The plugin is up to date. It works from the next time the game starts."
                : "Plugin installed. Start Richard Burns Rally and drive a stage you have finished before in that car.");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            try { File.Delete(staging); } catch (Exception x) when (x is IOException or UnauthorizedAccessException) { }
            return (false, "The plugin could not be copied into the game's folder: " + e.Message);
        }
    }

    public (bool Ok, string Message) Remove(bool gameRunning)
    {
        var game = _gameFolder();
        var record = ReadRecord();
        var bundled = BundledHash;

        //Delete ONLY what is provably ours. The name is where we put it; the record is where we last put it; and the
        //hash is what proves the file there is the same file. None of the three is enough alone: a file of the same
        //name can always exist.
        var candidates = new List<string>();
        if (PluginsFolder(game) is { } folder) candidates.Add(Path.Combine(folder, FileName));
        if (record is not null && !candidates.Contains(record.File, StringComparer.OrdinalIgnoreCase)) candidates.Add(record.File);

        //Both the on and the off name are ours to remove.
        var owned = candidates.SelectMany(p => new[] { p, p + DisabledSuffix })
            .Where(p => File.Exists(p) && Ours(p, bundled, record)).ToList();

        if (owned.Count > 0 && gameRunning) return (false, "Close Richard Burns Rally first: the game holds its plugins while it runs.");

        try
        {
            foreach (var p in owned) File.Delete(p);
            if (File.Exists(_recordPath)) File.Delete(_recordPath);
            return (true, owned.Count > 0 ? "Plugin removed. The game's Plugins folder is as it was." : "The plugin was not installed.");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return (false, "The plugin could not be removed: " + e.Message);
        }
    }

    void IGameIntegration.RemoveFromGame() => Remove(gameRunning: false);

    private sealed record Record(string File, string Sha256, DateTime InstalledUtc);
}
