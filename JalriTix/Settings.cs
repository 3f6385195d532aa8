using System.Text.Json;
using JalriTix.Core.Games.Acr;
using JalriTix.Core.Overlay;
using JalriTix.Core.Speech;
using JalriTix.Win;

namespace JalriTix;

/// <summary>What the program remembers between starts, kept as settings.json in the data folder.</summary>
public sealed class Settings
{
    /// <summary>DR2 car signature to the car the driver or the driven wheels settled on.</summary>
    public Dictionary<string, string> CarChoices { get; set; } = new();

    /// <summary>Game id to the axis convention learned from its telemetry.</summary>
    public Dictionary<string, AcrAxes.Convention> Axes { get; set; } = new();

    public bool SpeakAfterRun { get; set; } = true;
    public bool LiveLaunch { get; set; } = true;
    public int LiveLaunchDelay { get; set; } = 5;
    public bool Briefing { get; set; } = true;
    public string? VoiceId { get; set; }
    public string OverlayCorner { get; set; } = OverlayController.TopRight;
    public Dictionary<string, HotkeyKeys> Hotkeys { get; set; } = new();
    public Dictionary<string, WheelBinding> WheelButtons { get; set; } = new();
    public bool Video { get; set; }
    public bool VideoSound { get; set; } = true;
    public string VideoSize { get; set; } = "1080p";
    public string? VideoFolder { get; set; }
    /// <summary>The folders videos went to before, where an unfinished move may have left some.</summary>
    public List<string> EarlierVideoFolders { get; set; } = new();
    public bool RbrGap { get; set; } = true;
    public List<string> DismissedControls { get; set; } = new();
    public string Channel { get; set; } = "stable";
    public bool ProfileStats { get; set; }
    public bool ProfileStatsAnswered { get; set; }

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public static Settings Load(string path)
    {
        try { return JsonSerializer.Deserialize<Settings>(File.ReadAllText(path), Json) ?? new(); }
        catch (Exception ex) when (ex is IOException or JsonException) { return new(); }
    }

    public void Save(string path) => File.WriteAllText(path, JsonSerializer.Serialize(this, Json));
}
