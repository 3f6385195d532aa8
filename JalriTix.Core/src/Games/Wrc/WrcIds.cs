using System.Text.Json;
using System.Text.RegularExpressions;

namespace JalriTix.Core.Games.Wrc;

/// <summary>
/// Names for the numbers the game sends: locations, routes, vehicles, classes, game modes and result statuses.
/// They come from the ids file the game ships in its telemetry folder, <c>readme/ids.json</c>, read as a JSON
/// object of sections, each a list of entries with a number and a name:
/// <code>{"locations": [{"id": 3, "name": "Rally Sweden"}], "routes": [...], "vehicles": [...],
///  "vehicle_classes": [...], "game_modes": [...], "stage_result_status": [...]}</code>
/// Other sections and fields are ignored. An id the file does not name, or every id when there is no file, reads
/// as its plain number.
/// </summary>
public sealed class WrcIds
{
    private readonly Dictionary<string, Dictionary<int, string>> _sections;

    private WrcIds(Dictionary<string, Dictionary<int, string>> sections) => _sections = sections;

    /// <summary>No names: every id reads as its number.</summary>
    public static WrcIds Empty { get; } = new(new());

    /// <summary>Where the game keeps its telemetry config: Documents\My Games\WRC\telemetry.</summary>
    public static string DefaultTelemetryDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "My Games", "WRC", "telemetry");

    /// <summary>The names in <c>readme/ids.json</c> under the telemetry folder; <see cref="Empty"/> when the file is
    /// missing or can't be read.</summary>
    public static WrcIds Load(string telemetryDirectory)
    {
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(telemetryDirectory, "readme", "ids.json")));
            var sections = new Dictionary<string, Dictionary<int, string>>();
            foreach (var section in doc.RootElement.EnumerateObject())
            {
                if (section.Value.ValueKind != JsonValueKind.Array) continue;
                var names = new Dictionary<int, string>();
                foreach (var e in section.Value.EnumerateArray())
                    if (e.ValueKind == JsonValueKind.Object
                        && e.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.Number && id.TryGetInt32(out var n)
                        && e.TryGetProperty("name", out var name) && name.ValueKind == JsonValueKind.String)
                        names[n] = name.GetString()!;
                sections[section.Name] = names;
            }
            return new WrcIds(sections);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException)
        {
            return Empty;
        }
    }

    private string Name(string section, int id) =>
        _sections.TryGetValue(section, out var names) && names.TryGetValue(id, out var name) ? name : id.ToString();

    public string Location(int id) => Name("locations", id);
    public string Route(int id) => Name("routes", id);
    public string Vehicle(int id) => Name("vehicles", id);
    public string VehicleClass(int id) => Name("vehicle_classes", id);
    public string GameMode(int id) => Name("game_modes", id);

    /// <summary>The run's status beside "finished" and "not_finished", so in the same snake_case ("Timed Out" reads
    /// "timed_out").</summary>
    public string ResultStatus(int id) =>
        Regex.Replace(Regex.Replace(Name("stage_result_status", id), "([a-z0-9])([A-Z])", "$1_$2").ToLowerInvariant(),
            "[^a-z0-9]+", "_").Trim('_');
}
