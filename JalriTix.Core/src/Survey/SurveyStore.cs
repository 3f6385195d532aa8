using System.Text.Json;
using System.Text.Json.Serialization;

namespace JalriTix.Core.Survey;

/// <summary>The survey's one record, read once and saved as each change is made.
///
/// <see cref="Update"/> is the only way to change this state: the change and the save happen under one
/// lock, so two changes cannot overwrite each other.
///
/// A file which is damaged or cannot be written loses no answer kept in memory: reading starts over, and
/// writing is tried again with the next change.</summary>
public sealed class SurveyStore
{
    private readonly string _path;
    private readonly object _gate = new();
    private SurveyState _value;

    public SurveyStore(string path)
    {
        _path = path;
        _value = Read(path);
    }

    public static SurveyStore InDataFolder(string dataDir)
        => new(Path.Combine(dataDir, FileName));

    public SurveyState Value
    {
        get
        {
            lock (_gate)
                return _value;
        }
    }

    /// <summary>Apply a change and save it, in one step. A failed write is ignored: the state stays in
    /// memory and is written with the next change.</summary>
    public SurveyState Update(Func<SurveyState, SurveyState> change)
    {
        lock (_gate)
        {
            _value = change(_value);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                var tmp = _path + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(_value, Json));
                File.Move(tmp, _path, overwrite: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Kept in memory for this process, which is enough for this sitting.
            }
            return _value;
        }
    }

    static SurveyState Read(string path)
    {
        try
        {
            if (File.Exists(path) && JsonSerializer.Deserialize<SurveyState>(File.ReadAllText(path), Json) is { } s)
                return s with { Answers = (s.Answers ?? new()).Clean() };
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException or NotSupportedException)
        {
            // Start again and ask again: the answers are optional at every step.
        }
        return new SurveyState();
    }

    public const string FileName = "survey.json";

    static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) }
    };
}
