/*
 * Keeps setups as one indented, camelCase JSON file each in a single directory, named after the
 * setup's cleaned Id. The constructor creates the directory, so List, Save and Delete can assume
 * it exists. List reads back whatever files are there, Save overwrites or adds one, and Delete
 * removes one. Save and Delete clean the id with the same SafeId pattern, so an id maps to the
 * same file in both.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace JalriTix.Core.Setups;

/// <summary>Your saved and downloaded setups, one JSON file per setup. Files are the library, so sharing one is sending a file.</summary>
public sealed partial class SetupLibrary
{
    static readonly JsonSerializerOptions Json = new() { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    readonly string _dir;

    public SetupLibrary(string directory)
    {
        _dir = directory;
        Directory.CreateDirectory(directory);
    }

    public IReadOnlyList<SavedSetup> List()
    {
        var setups = new List<SavedSetup>();
        foreach (var file in Directory.EnumerateFiles(_dir, "*.json"))
        {
            try
            {
                var setup = JsonSerializer.Deserialize<SavedSetup>(File.ReadAllText(file), Json);
                // A file holding just the JSON literal null deserialises to null and is left out
                // rather than added.
                if (setup is not null) setups.Add(setup);
            }
            catch (Exception ex) when (ex is JsonException or IOException) { /* skip a damaged file */ }
        }
        // Sorted by Car first, then newest save first within each car.
        return setups.OrderBy(s => s.Car).ThenByDescending(s => s.SavedUtc).ToList();
    }

    public SavedSetup Save(SavedSetup setup)
    {
        // SafeId removes every run of characters outside letters, digits, underscore and hyphen,
        // so "../my set" becomes "myset" and the file stays inside _dir; a blank id gets a fresh
        // GUID instead.
        setup.Id = SafeId().Replace(string.IsNullOrWhiteSpace(setup.Id) ? Guid.NewGuid().ToString("n") : setup.Id, "");
        // An id made only of removed characters, such as "!!", ends empty and is replaced here.
        if (setup.Id.Length == 0) setup.Id = Guid.NewGuid().ToString("n");
        setup.SavedUtc = DateTime.UtcNow;
        // Values that are empty or only whitespace are dropped and the rest are trimmed, so " 26.0
        // " is stored as "26.0".
        setup.Values = setup.Values.Where(kv => !string.IsNullOrWhiteSpace(kv.Value)).ToDictionary(kv => kv.Key, kv => kv.Value.Trim());
        File.WriteAllText(Path.Combine(_dir, setup.Id + ".json"), JsonSerializer.Serialize(setup, Json));
        return setup;
    }

    public bool Delete(string id)
    {
        var path = Path.Combine(_dir, SafeId().Replace(id, "") + ".json");
        if (!File.Exists(path)) return false;
        File.Delete(path);
        return true;
    }

    [GeneratedRegex("[^A-Za-z0-9_-]+")]
    private static partial Regex SafeId();
}
