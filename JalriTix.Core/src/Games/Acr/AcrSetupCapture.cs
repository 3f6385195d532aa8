using JalriTix.Core.Telemetry;

namespace JalriTix.Core.Games.Acr;

/// <summary>
/// Builds a setup from what is read on the ACR setup screens.
///
/// A value is only taken once it has been seen twice in a row with the same content, which
/// steadies it against a page caught mid-paint. A confirmed change of setup name discards the
/// values collected for the previous setup.
///
/// The conditions are read from the setup's own screens: the weather, the stage start time
/// and the surface.
/// </summary>
public sealed class AcrSetupCapture
{
    private readonly object _gate = new();
    private readonly Dictionary<string, string> _values = [];
    private readonly Dictionary<string, string> _labels = [];
    private readonly Dictionary<string, string> _facts = [];
    private readonly Dictionary<string, (string Value, int Seen)> _candidates = [];
    private readonly List<string> _pages = [];

    public int ValueCount { get { lock (_gate) return _values.Count; } }
    public IReadOnlyList<string> PagesSeen { get { lock (_gate) return [.. _pages]; } }
    public IReadOnlyDictionary<string, string> Values { get { lock (_gate) return new Dictionary<string, string>(_values); } }
    public IReadOnlyDictionary<string, string> Facts { get { lock (_gate) return new Dictionary<string, string>(_facts); } }

    public DateTime? UpdatedUtc { get; private set; }

    public void Observe(AcrScreen screen, DateTime nowUtc)
    {
        if (screen.Page.Length == 0) return;
        lock (_gate)
        {
            foreach (var (id, value) in screen.Values)
            {
                if (!Confirmed("v:" + id, value)) continue;
                if (!_values.TryGetValue(id, out var prev) || prev != value) UpdatedUtc = nowUtc;
                _values[id] = value;
                if (screen.Labels.TryGetValue(id, out var label)) _labels[id] = label;
                if (!_pages.Contains(screen.Page)) _pages.Add(screen.Page);
            }
            foreach (var (key, value) in screen.Facts)
            {
                if (!Confirmed("f:" + key, value)) continue;
                // A confirmed change of setup discards the previous one's values — they belong to a setup
                // that is no longer on screen.
                if (key == "setupName" && _facts.TryGetValue(key, out var prevName) && prevName != value)
                {
                    _values.Clear(); _labels.Clear(); _pages.Clear();
                }
                if (!_facts.TryGetValue(key, out var prevFact) || prevFact != value) UpdatedUtc = nowUtc;
                _facts[key] = value;
            }
        }
    }

    private bool Confirmed(string key, string value)
    {
        var (prev, seen) = _candidates.TryGetValue(key, out var c) && c.Value == value ? (value, c.Seen + 1) : (value, 1);
        _candidates[key] = (value, seen);
        return seen >= 2;
    }

    public void Clear()
    {
        lock (_gate) { _values.Clear(); _labels.Clear(); _facts.Clear(); _candidates.Clear(); _pages.Clear(); UpdatedUtc = null; }
    }

    public CarSetup? ToSetup()
    {
        lock (_gate)
            return _values.Count == 0 ? null : new CarSetup
            {
                Name = _facts.GetValueOrDefault("setupName") ?? "",
                Values = new Dictionary<string, string>(_values),
                Origin = "screen",
                Labels = new Dictionary<string, string>(_labels)
            };
    }

    /// <summary>
    /// Copies the values read on the setup screens onto the recording's conditions: weather, the
    /// stage start time (track time of day) and the surface. Returns whether anything was recorded.
    /// </summary>
    public bool ApplyConditions(RunMeta meta)
    {
        Dictionary<string, string> facts;
        lock (_gate) facts = new(_facts);
        var weather = facts.GetValueOrDefault("weather") ?? "";
        var startTime = facts.GetValueOrDefault("startTime") ?? "";
        var surface = facts.GetValueOrDefault("surface") ?? "";
        if (weather.Length == 0 && startTime.Length == 0 && surface.Length == 0) return false;

        meta.Conditions ??= new RunConditions();
        if (weather.Length > 0) meta.Conditions.Weather = weather;
        if (startTime.Length > 0)
        {
            meta.Conditions.TimeOfDay = AcrScreenParser.TimeOfDay(startTime);
            if (string.IsNullOrWhiteSpace(meta.Conditions.Notes)) meta.Conditions.Notes = "Stage start " + startTime;
        }
        if (surface.Length > 0) meta.Conditions.Surface = surface;
        meta.Conditions.CarriedOver = false;
        return true;
    }
}
