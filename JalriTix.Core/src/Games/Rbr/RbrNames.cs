/*
 * Maps RBR stage ids and car grid slots to display names. Refresh rebuilds the stage and car
 * dictionaries from the JSON cache under rsfdata/cache when the game folder or either file's
 * last-write time changes, then swaps them in together under one lock. Stage reads from the stage
 * dictionary. Car re-reads Cars/Cars.ini on every call to find the slot's name and RSF id, then
 * takes the class from the car dictionary. Both call Refresh first, and an unknown number or
 * unreadable file yields a placeholder naming the number.
 */
using System.Globalization;
using System.Text.Json;

namespace JalriTix.Core.Games.Rbr;

public sealed record RbrStage(int Id, string Name, string Country, double Length, string Surface);
public sealed record RbrCar(string Name, string Class, int RsfId);

/// <summary>
/// Turns the numbers RBR sends into what the crew calls them.
///
/// The data already sits in the game folder's RSF cache. Stages and car classes
/// come from there, and nothing is hand-typed.
/// </summary>
///
/// <remarks>
/// A number with no entry degrades to saying the number.
/// </remarks>
public sealed class RbrNames
{
    /// <summary>
    /// Called on every lookup, so the folder may change between calls; null means no data is
    /// available.
    /// </summary>
    private readonly Func<string?> _gameFolder;
    private readonly object _gate = new();

    /// <summary>
    /// Replaced as a whole rather than mutated, so a reader holding the old dictionary is not
    /// affected by a reload.
    /// </summary>
    private Dictionary<int, RbrStage> _stages = new();
    private Dictionary<int, (string Class, string Model)> _carsById = new();
    /// <summary>
    /// Together with the two stamps, records what the current dictionaries were built from; Refresh
    /// skips the reload when all three still match.
    /// </summary>
    private string? _loadedFrom;
    /// <summary>
    /// Left at default when the file was missing at the last load.
    /// </summary>
    private DateTime _stagesStamp;
    private DateTime _carsStamp;

    public RbrNames(Func<string?> gameFolder) => _gameFolder = gameFolder;

    public RbrStage Stage(int id)
    {
        Refresh();
        lock (_gate)
        {
            if (_stages.TryGetValue(id, out var found)) return found;
        }
        // The placeholder is not stored, so a later reload can still supply the real name.
        return new RbrStage(id, $"Stage {id}", "", 0, "");
    }

    /// <summary>The car a crew picked by its grid slot, which is what the packet holds.</summary>
    public RbrCar Car(int slot)
    {
        Refresh();
        var folder = _gameFolder();
        // Returned when the folder, the ini file, the matching block or its CarName is missing.
        var unknown = new RbrCar($"Car {slot}", "", 0);
        if (folder == null) return unknown;

        try
        {
            var path = Path.Combine(folder, "Cars", "Cars.ini");
            if (!File.Exists(path)) return unknown;

            // Slot n is block [Car0n].
            var header = $"[Car{slot:00}]";
            string? modelGroup = null;
            var rsfId = 0;
            var inBlock = false;

            foreach (var raw in File.ReadLines(path, System.Text.Encoding.Latin1))
            {
                var line = raw.Trim();
                if (line.StartsWith('['))
                {
                    // The next header after the matching block ends the scan, so a later duplicate
                    // of the same header is never read.
                    if (inBlock) break;
                    inBlock = line.Equals(header, StringComparison.OrdinalIgnoreCase);
                    continue;
                }
                if (!inBlock) continue;

                var eq = line.IndexOf('=');
                // Skips lines with no '=' and lines whose key would be empty.
                if (eq <= 0) continue;
                var key = line[..eq].Trim();
                var value = line[(eq + 1)..].Trim().Trim('"');

                // An RSFCarID that fails to parse leaves rsfId at 0, and that id is then looked up
                // like any other.
                if (key.Equals("CarName", StringComparison.OrdinalIgnoreCase)) modelGroup = value;
                else if (key.Equals("RSFCarID", StringComparison.OrdinalIgnoreCase)) int.TryParse(value, out rsfId);
            }

            if (string.IsNullOrWhiteSpace(modelGroup)) return unknown;

            string cls;
            lock (_gate)
            {
                // A missing id yields a default tuple whose Class is null, hence the fallback to
                // "".
                cls = _carsById.GetValueOrDefault(rsfId).Class ?? "";
            }
            return new RbrCar(modelGroup, cls, rsfId);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return unknown;
        }
    }

    private void Refresh()
    {
        var folder = _gameFolder();
        if (folder == null) return;

        var data = Path.Combine(folder, "rsfdata", "cache");
        var stagesPath = Path.Combine(data, "stages_data.json");
        var carsPath = Path.Combine(data, "cars.json");

        try
        {
            // A missing file gets the default stamp, so if a file disappears the stamp changes and
            // the next load produces an empty dictionary.
            var stagesStamp = File.Exists(stagesPath) ? File.GetLastWriteTimeUtc(stagesPath) : default;
            var carsStamp = File.Exists(carsPath) ? File.GetLastWriteTimeUtc(carsPath) : default;

            lock (_gate)
            {
                // Returning early avoids re-reading the JSON on every lookup.
                if (_loadedFrom == folder && stagesStamp == _stagesStamp && carsStamp == _carsStamp)
                    return;
            }

            // The files are read outside the lock, so lookups are not held up by disk access. Two
            // callers may reload at once, and whichever stores last wins.
            var stages = stagesStamp == default
                ? new Dictionary<int, RbrStage>()
                : ReadStages(File.ReadAllText(stagesPath));
            // cargroups.json is only read when cars.json exists; without the groups file, every
            // class is empty.
            var cars = carsStamp == default
                ? new Dictionary<int, (string, string)>()
                : ReadCars(File.ReadAllText(carsPath), ReadGroups(Path.Combine(data, "cargroups.json")));

            lock (_gate)
            {
                _stages = stages;
                _carsById = cars;
                _loadedFrom = folder;
                _stagesStamp = stagesStamp;
                _carsStamp = carsStamp;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // Keep whatever was read last time.
        }
    }

    // Values are strings and numbers side by side and inconsistent between objects
    // within the file, so every one is lifted out as text first.
    private static string Text(JsonElement o, string name)
        => !o.TryGetProperty(name, out var v) ? ""
         : v.ValueKind == JsonValueKind.String ? v.GetString() ?? ""
         : v.ValueKind == JsonValueKind.Number ? v.GetRawText()
         : "";

    /// <summary>
    /// A missing or unparseable value becomes 0. The invariant culture makes "12.5" parse the same
    /// under any locale.
    /// </summary>
    private static double Number(JsonElement o, string name)
        => double.TryParse(Text(o, name), NumberStyles.Float, CultureInfo.InvariantCulture, out var n) ? n : 0;

    public static Dictionary<int, RbrStage> ReadStages(string json)
    {
        var result = new Dictionary<int, RbrStage>();
        using var doc = JsonDocument.Parse(json);
        if (doc.RootElement.ValueKind != JsonValueKind.Array) return result;

        foreach (var s in doc.RootElement.EnumerateArray())
        {
            // Entries without an integer id are skipped; when an id repeats, the later entry
            // replaces the earlier one.
            if (!int.TryParse(Text(s, "id"), out var id)) continue;

            var tarmac = Number(s, "tarmac");
            var gravel = Number(s, "gravel");
            var snow = Number(s, "snow");
            // The largest weight wins, and ties favour Snow, then Tarmac. For example, tarmac 40,
            // gravel 40 and snow 20 gives Tarmac, while all three at 0 gives "".
            var surface = tarmac == 0 && gravel == 0 && snow == 0
                ? ""
                : snow >= tarmac && snow >= gravel ? "Snow"
                : tarmac >= gravel ? "Tarmac" : "Gravel";

            result[id] = new RbrStage(
                id,
                Text(s, "name").Trim(),
                CountryName(Text(s, "short_country")),
                Number(s, "length"),
                surface);
        }
        return result;
    }

    private static Dictionary<string, string> ReadGroups(string path)
    {
        var result = new Dictionary<string, string>();
        if (!File.Exists(path)) return result;

        using var doc = JsonDocument.Parse(File.ReadAllText(path));
        if (doc.RootElement.ValueKind != JsonValueKind.Array) return result;

        foreach (var g in doc.RootElement.EnumerateArray())
            result[Text(g, "id")] = Text(g, "name").Trim();

        return result;
    }

    public static Dictionary<int, (string Class, string Model)> ReadCars(
        string json, IReadOnlyDictionary<string, string> groups)
    {
        var result = new Dictionary<int, (string, string)>();
        using var doc = JsonDocument.Parse(json);
        if (doc.RootElement.ValueKind != JsonValueKind.Array) return result;

        foreach (var c in doc.RootElement.EnumerateArray())
        {
            if (!int.TryParse(Text(c, "id"), out var id)) continue;
            // A base_group_id that is not in groups gives an empty class.
            result[id] = (
                groups.GetValueOrDefault(Text(c, "base_group_id")) ?? "",
                Text(c, "name").Trim());
        }
        return result;
    }

    /// <summary>
    /// A two-letter country code to its English name; anything else comes back
    /// trimmed and upper-cased.
    /// </summary>
    public static string CountryName(string code)
    {
        code = code.Trim().ToUpperInvariant();
        // Anything other than two characters, such as "" or "GBR", comes back trimmed and
        // upper-cased but otherwise unchanged.
        if (code.Length != 2) return code;
        // RegionInfo throws ArgumentException for a code it does not recognise, and the code
        // itself is returned instead.
        try { return new RegionInfo(code).EnglishName; }
        catch (ArgumentException) { return code; }
    }
}
