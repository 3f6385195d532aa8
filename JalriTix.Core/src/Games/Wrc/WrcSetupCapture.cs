namespace JalriTix.Core.Games.Wrc;

using JalriTix.Core.Telemetry;

/// <summary>
/// The car's setup, read off the game's own tuning screens.
///
/// Rows are keyed by their key on the screen; their names are kept as
/// labels. Ranges are transferred by key.
///
/// A reading is only believed once it has been seen on two frames in a row:
/// while the game animates a screen in, a row momentarily holds half of one
/// value and half of another, which is not a setting anyone chose.
/// </summary>
public sealed class WrcSetupCapture
{
    private readonly object _gate = new object();
    private readonly Dictionary<string, string> _values = new Dictionary<string, string>();
    private readonly Dictionary<string, string> _labels = new Dictionary<string, string>();
    private readonly Dictionary<string, string> _ranges = new Dictionary<string, string>();
    private readonly Dictionary<string, (string Value, int Seen)> _candidates = new Dictionary<string, (string Value, int Seen)>();
    private readonly Dictionary<string, string> _rangeSeen = new Dictionary<string, string>();
    private readonly List<string> _pages = new List<string>();
    private string _surface = "";
    private string _stage = "";
    private DateTime? _updatedUtc;

    /// <summary>How many readings are established so far.</summary>
    public int ValueCount { get { lock (_gate) return _values.Count; } }

    /// <summary>The screens that have contributed.</summary>
    public IReadOnlyList<string> PagesSeen { get { lock (_gate) return _pages.ToList(); } }

    /// <summary>All readings, keyed by row — plus "tyres.compound".</summary>
    public IReadOnlyDictionary<string, string> Values
    {
        get { lock (_gate) return new Dictionary<string, string>(_values); }
    }

    /// <summary>The stage's surface, e.g. "Tarmac" or "Gravel".</summary>
    public string Surface { get { lock (_gate) return _surface; } }

    /// <summary>The Stage Info name the screen was last seen on.</summary>
    public string Stage { get { lock (_gate) return _stage; } }

    /// <summary>When a reading last arrived or changed; null while idle.</summary>
    public DateTime? UpdatedUtc { get { lock (_gate) return _updatedUtc; } }

    /// <summary>Hand one frame to the capture — fed continuously while the
    /// reader is on.</summary>
    public void Observe(WrcScreen screen, DateTime nowUtc)
    {
        lock (_gate)
        {
            if (screen.IsTuningPage)
            {
                foreach (ScreenRow row in screen.Rows)
                {
                    if (row.Range.Length > 0)
                    {
                        if (_rangeSeen.TryGetValue(row.Key, out string? prior) && prior == row.Range)
                            _ranges[row.Key] = row.Range;
                        _rangeSeen[row.Key] = row.Range;
                    }

                    if (row.Value.Length == 0)
                        continue;

                    bool sameAsBefore = _candidates.TryGetValue(row.Key, out var prev) && prev.Value == row.Value;
                    var count = sameAsBefore ? prev.Seen + 1 : 1;
                    _candidates[row.Key] = (row.Value, count);
                    if (count < 2)
                        continue;

                    if (!_values.TryGetValue(row.Key, out string? old) || old != row.Value)
                        _updatedUtc = nowUtc;
                    _values[row.Key] = row.Value;
                    _labels[row.Key] = row.Label;
                    if (!_pages.Contains(screen.Page))
                        _pages.Add(screen.Page);
                }
            }

            if (screen.Facts.TryGetValue("tyres", out string? compound))
            {
                var sameAsBefore = _candidates.TryGetValue("tyres.compound", out var prev) && prev.Value == compound;
                var count = sameAsBefore ? prev.Seen + 1 : 1;
                _candidates["tyres.compound"] = (compound, count);
                if (count >= 2)
                {
                    if (!_values.TryGetValue("tyres.compound", out string? old) || old != compound)
                        _updatedUtc = nowUtc;
                    _values["tyres.compound"] = compound;
                    _labels["tyres.compound"] = "Tires";
                    if (!_pages.Contains(screen.Page))
                        _pages.Add(screen.Page);
                }
            }

            if (screen.Facts.TryGetValue("stage", out string? stage) && stage != _stage)
            {
                _stage = stage;
                _surface = "";
            }
            if (screen.Facts.TryGetValue("surface", out string? surface) && surface != _surface)
            {
                _surface = surface;
                _updatedUtc = nowUtc;
            }
        }
    }

    /// <summary>Drop everything read, e.g. when the game goes away.</summary>
    public void Clear()
    {
        lock (_gate)
        {
            _values.Clear();
            _labels.Clear();
            _ranges.Clear();
            _rangeSeen.Clear();
            _candidates.Clear();
            _pages.Clear();
            _surface = _stage = "";
            _updatedUtc = null;
        }
    }

    /// <summary>The readings in the shape the telemetry model expects. Only
    /// the screen rows (keys starting "wrc.") carry labels.</summary>
    public CarSetup? ToSetup()
    {
        lock (_gate)
        {
            if (_values.Count == 0)
                return null;
            return new CarSetup
            {
                Values = new Dictionary<string, string>(_values),
                Origin = "screen",
                Labels = _labels.Where(kv => kv.Key.StartsWith("wrc.", StringComparison.Ordinal))
                                .ToDictionary(kv => kv.Key, kv => kv.Value),
                Ranges = new Dictionary<string, string>(_ranges),
            };
        }
    }

    /// <summary>Names the dominant ground of "100% Asphalt" or "60% Asphalt,
    /// 40% Gravel". A part of at least 90% names the surface, "Asphalt"
    /// being named "Tarmac"; anything else is reported as mixed.</summary>
    public static string SurfaceName(string surfaceText)
    {
        if (string.IsNullOrWhiteSpace(surfaceText))
            return "";
        foreach (var part in surfaceText.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            int pct = part.IndexOf('%');
            if (pct <= 0 || !int.TryParse(part.AsSpan(0, pct), out int p) || p < 90)
                continue;
            string name = part[(pct + 1)..].Trim();
            return name.Equals("Asphalt", StringComparison.OrdinalIgnoreCase) ? "Tarmac" : name;
        }
        return $"Mixed ({surfaceText})";
    }
}
