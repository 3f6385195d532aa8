namespace JalriTix.Core.Games.Wrc;

using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>
/// Writes the game's telemetry config, so the helper needs nothing done by hand.
///
/// The game sends nothing unless its config names each structure and
/// where to send it. This owns one structure file — overwritten on every
/// install, it is ours — and its config entries, added to whatever the player
/// already has. Their other structures are never touched.
/// </summary>
public sealed class WrcTelemetrySetup : IGameIntegration
{
    private readonly string _dir;
    private readonly int _updatePort;
    private readonly int _eventPort;

    public string Id => "wrc";
    public string Name => "EA SPORTS WRC";

    void IGameIntegration.RemoveFromGame() => Remove();

    public WrcTelemetrySetup(
        string? telemetryDirectory = null,
        int updatePort = WrcListener.DefaultUpdatePort,
        int eventPort = WrcListener.DefaultEventPort)
    {
        _dir = telemetryDirectory ?? WrcIds.DefaultTelemetryDirectory;
        _updatePort = updatePort;
        _eventPort = eventPort;
    }

    private string ConfigPath => Path.Combine(_dir, "config.json");
    private string StructurePath => Path.Combine(_dir, "udp", "jalritix.json");

    public WrcSetupStatus Check()
    {
        bool running = IsGameRunning();
        if (!File.Exists(ConfigPath))
            return new WrcSetupStatus(false, false, false, running, _dir,
                "EA SPORTS WRC's telemetry folder was not found. Start the game once so it creates it.");
        try
        {
            bool structure = File.Exists(StructurePath)
                && Normalise(File.ReadAllText(StructurePath)) == Normalise(WrcPacketLayout.EmbeddedStructureJson());

            var packets = JsonNode.Parse(File.ReadAllText(ConfigPath))?["udp"]?["packets"]?.AsArray();
            bool config = packets != null
                && WantedEntries().All(w => packets.Any(p => Matches(p, w)));

            // The game reads its config once at launch, so a config written
            // while it was running has no effect until the game is restarted.
            return new WrcSetupStatus(true, structure, config, running, _dir, null)
            {
                RestartNeeded = structure && config
                    && GameStartTime() is DateTime start
                    && start < File.GetLastWriteTime(ConfigPath),
            };
        }
        catch (Exception ex) when (ex is JsonException or IOException or InvalidOperationException)
        {
            return new WrcSetupStatus(true, false, false, running, _dir,
                $"Could not read the game's telemetry config: {ex.Message}");
        }
    }

    public WrcSetupStatus Install()
    {
        WrcSetupStatus status = Check();
        if (!status.GameFolderFound || status.Ready)
            return status;

        Directory.CreateDirectory(Path.GetDirectoryName(StructurePath)!);
        File.WriteAllText(StructurePath, WrcPacketLayout.EmbeddedStructureJson(), Utf8NoBom);

        // Read the game's own file as text and add to it — a round trip through
        // our model would lose any structure or option it knows that we don't.
        string original = File.ReadAllText(ConfigPath);
        JsonNode? parsed;
        try { parsed = JsonNode.Parse(original); }
        catch (JsonException) { return status with { Problem = "The game's config.json is not valid JSON; left untouched." }; }
        if (parsed is not JsonObject config)
            return status with { Problem = "The game's config.json is not a JSON object; left untouched." };

        string backup = ConfigPath + ".bak-jalritix";
        if (!File.Exists(backup))
            File.WriteAllText(backup, original, Utf8NoBom);

        if (config["udp"] is not JsonObject udp)
            config["udp"] = udp = new JsonObject();
        if (udp["packets"] is not JsonArray packets)
            udp["packets"] = packets = new JsonArray();

        // Replace our own entries, wherever they sit in the list.
        for (int i = packets.Count - 1; i >= 0; i--)
        {
            string? s = packets[i]?["structure"]?.GetValue<string>();
            if (string.Equals(s, "jalritix", StringComparison.OrdinalIgnoreCase)
                || string.Equals(s, "rallycoach", StringComparison.OrdinalIgnoreCase))
                packets.RemoveAt(i);
        }

        // An older build wrote its own structure file; leaving it in place
        // would keep the game feeding it.
        try
        {
            string stale = Path.Combine(_dir, "udp", "rallycoach.json");
            if (File.Exists(stale))
                File.Delete(stale);
        }
        catch (IOException) { }

        foreach (Wanted w in WantedEntries())
            packets.Add(new JsonObject
            {
                ["structure"] = "jalritix",
                ["packet"] = w.Packet,
                ["ip"] = "127.0.0.1",
                ["port"] = w.Port,
                ["frequencyHz"] = w.FrequencyHz,
                ["bEnabled"] = true,
            });

        File.WriteAllText(ConfigPath, config.ToJsonString(new JsonSerializerOptions { WriteIndented = true }), Utf8NoBom);
        return Check();
    }

    /// <summary>Take our entries back out, leaving the rest of the config as it was.
    /// True when something was actually removed.</summary>
    public bool Remove()
    {
        bool changed = false;
        try
        {
            if (File.Exists(ConfigPath) && JsonNode.Parse(File.ReadAllText(ConfigPath)) is JsonObject config
                && config["udp"]?["packets"] is JsonArray packets)
            {
                // Sweep our current name and the name an older build wrote, so
                // removing always clears a configuration in either state.
                for (int i = packets.Count - 1; i >= 0; i--)
                {
                    string? s = packets[i]?["structure"]?.GetValue<string>();
                    if (string.Equals(s, "jalritix", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(s, "rallycoach", StringComparison.OrdinalIgnoreCase))
                    {
                        packets.RemoveAt(i);
                        changed = true;
                    }
                }
                if (changed)
                    File.WriteAllText(ConfigPath, config.ToJsonString(new JsonSerializerOptions { WriteIndented = true }), Utf8NoBom);
            }
            foreach (string name in new[] { "jalritix", "rallycoach" })
            {
                string file = Path.Combine(_dir, "udp", name + ".json");
                if (File.Exists(file))
                {
                    File.Delete(file);
                    changed = true;
                }
            }
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException or InvalidOperationException) { }
        return changed;
    }

    /// <summary>The entries the game should be sending: the movement data and
    /// the stage events.</summary>
    private readonly record struct Wanted(string Packet, int Port, int FrequencyHz);

    private IEnumerable<Wanted> WantedEntries()
    {
        yield return new Wanted("session_update", _updatePort, 60);
        foreach (string p in EventPackets)
            yield return new Wanted(p, _eventPort, 0);
    }

    /// <summary>The stage events, sent to the event port.</summary>
    private static readonly string[] EventPackets =
    {
        "session_start", "session_end", "session_pause", "session_resume",
    };

    /// <summary>True when a config entry is one of ours, enabled, and points
    /// where we listen. Frequency is deliberately not part of it.</summary>
    private static bool Matches(JsonNode? entry, Wanted w)
    {
        try
        {
            return entry is JsonObject o
                && string.Equals(o["structure"]?.GetValue<string>(), "jalritix", StringComparison.OrdinalIgnoreCase)
                && o["packet"]?.GetValue<string>() == w.Packet
                && o["port"]?.GetValue<int>() == w.Port
                && o["bEnabled"]?.GetValue<bool>() == true;
        }
        catch (Exception ex) when (ex is InvalidOperationException or FormatException) { return false; }
    }

    /// <summary>Ignores whitespace so reformatting a file is not mistaken for a
    /// change of content.</summary>
    private static string Normalise(string json) =>
        new string(json.Where(c => !char.IsWhiteSpace(c)).ToArray());

    private static bool IsGameRunning()
    {
        try
        {
            var procs = System.Diagnostics.Process.GetProcessesByName("WRC");
            foreach (var p in procs)
                p.Dispose();
            return procs.Length > 0;
        }
        catch (Exception) { return false; }
    }

    /// <summary>When the earliest running game process started; null when
    /// none is running.</summary>
    private static DateTime? GameStartTime()
    {
        try
        {
            var procs = System.Diagnostics.Process.GetProcessesByName("WRC");
            try
            {
                return procs
                    .Select(p => (DateTime?)p.StartTime)
                    .Min();
            }
            finally
            {
                foreach (var p in procs)
                    p.Dispose();
            }
        }
        catch (Exception) { return null; }
    }

    private static readonly UTF8Encoding Utf8NoBom = new UTF8Encoding(false);
}
