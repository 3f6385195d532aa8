using System.Text.Json.Serialization;
using JalriTix.Core.Setups;

namespace JalriTix.Core.Telemetry;

/// <summary>The fixed channel set in a form anything else in the app can bind to: the count, and the names in the enum's own order.</summary>
public static class Channels
{
    /// <summary>How many channels a run has. Everything sized to it builds from this.</summary>
    public static readonly int Count = Enum.GetValues<Ch>().Length;

    /// <summary>The channel names in the enum's order, <c>Names[(int)ch] == ch.ToString()</c> for every channel.</summary>
    public static readonly string[] Names = Enum.GetNames<Ch>();

    /// <summary>How many of the leading channels every game's run carries.</summary>
    public static readonly int CoreCount = 34;
}

/// <summary>
/// What was on when the stage was driven, as the chart and the notes read them: damp, ice and gravel each change what a setup should be, and a run
/// made in one cannot be read against another unless it says which.
/// </summary>
public sealed class RunConditions
{
    public string Season { get; set; } = "";
    public string TimeOfDay { get; set; } = "";
    public string Weather { get; set; } = "";
    public string Surface { get; set; } = "";
    public string SurfaceState { get; set; } = "";
    public string Notes { get; set; } = "";

    public bool CarriedOver { get; set; }
}

/// <summary>
/// The setup the car was driven with: the game's own channels from where it supports
/// editing them, what a human keys in where it does not. <see cref="Origin"/> records which.
/// </summary>
public sealed class CarSetup
{
    public bool CarriedOver { get; set; }

    public CarSetup Clone() => new()
    {
        Name = Name,
        Values = new Dictionary<string, string>(Values),
        Notes = Notes,
        CarriedOver = CarriedOver,
        Origin = Origin,
        Labels = new Dictionary<string, string>(Labels),
        Ranges = new Dictionary<string, string>(Ranges),
        Steps = new Dictionary<string, string>(Steps),
    };

    public string Name { get; set; } = "";
    public Dictionary<string, string> Values { get; set; } = new();
    public string Notes { get; set; } = "";
    public string Origin { get; set; } = "";

    /// <summary>
    /// What the game calls each channel, the span between its ends, and what it steps by.
    /// </summary>
    public Dictionary<string, string> Labels { get; set; } = new();
    public Dictionary<string, string> Ranges { get; set; } = new();
    public Dictionary<string, string> Steps { get; set; } = new();
}

/// <summary>
/// A note a driver makes on a stage: where along it, which side, and what. Persisted with <see cref="RunMeta.Pacenotes"/> onto the run.
/// </summary>
public sealed class StageNote
{
    public double Metres { get; set; }

    public string Kind { get; set; } = "";

    public string Text { get; set; } = "";
    public int Direction { get; set; }
}

/// <summary>
/// Everything about a run that is not the samples themselves. Serialised as its own little JSON document.
/// </summary>
public sealed class RunMeta
{
    public int FormatVersion { get; set; } = 1;
    public string Id { get; set; } = Guid.NewGuid().ToString("n");
    public string Game { get; set; } = "";
    public string StageKey { get; set; } = "";

    /// <summary>Where the run was recorded, as the game names it.</summary>
    public string Location { get; set; } = "";

    public string Stage { get; set; } = "";

    public string Car { get; set; } = "";

    public string CarClass { get; set; } = "";

    /// <summary>Who drove it.</summary>
    public string Driver { get; set; } = "";

    public DateTime RecordedUtc { get; set; } = DateTime.UtcNow;

    public string Status { get; set; } = "";

    public double StageLength { get; set; }

    public string GameMode { get; set; } = "";
    public string Source { get; set; } = "recorded";
    public string Notes { get; set; } = "";

    /// <summary>
    /// The channel names in the enum's order, so a run file names its own columns.
    /// </summary>
    public string[] Channels { get; set; } = Array.Empty<string>();
    public int SampleCount { get; set; }
    public double DistanceCovered { get; set; }

    public List<string>? CarChoices { get; set; }

    public string CarSource { get; set; }

    public double TimeSeconds { get; set; }

    public double PenaltySeconds { get; set; }

    public List<double> Splits { get; set; }

    public bool Finished { get; set; }
    public bool IsReference { get; set; }

    public string VideoFile { get; set; }
    public double VideoOffset { get; set; }

    public DriverCard Card { get; set; }

    public RunConditions Conditions { get; set; }

    public CarSetup Setup { get; set; }

    public SetupHelpRecord SetupHelp { get; set; }

    public List<StageNote> Pacenotes { get; set; }
}

/// <summary>A recorded run: the metadata plus one equal-length array per channel.</summary>
public sealed class Run
{
    public RunMeta Meta { get; }
    public float[][] Data { get; }

    public Run(RunMeta meta, float[][] data)
    {
        Meta = meta;
        Data = data;
    }

    [System.Text.Json.Serialization.JsonIgnore]
    public int Count => Data.Length > 0 ? Data[0].Length : 0;
    public float[] this[Ch ch] => Data[(int)ch];

    [System.Text.Json.Serialization.JsonIgnore]
    public AccelerationSigns.Result Signs { get; set; }

    /// <summary>
    /// Builds a run from per-frame float arrays by
    /// transposing into the channel-major layout the store and analysis use.
    /// </summary>
    public static Run FromFrames(RunMeta meta, IReadOnlyList<float[]> frames)
    {
        var data = new float[Channels.Count][];
        for (int c = 0; c < data.Length; c++)
        {
            var column = new float[frames.Count];
            for (int i = 0; i < column.Length; i++) column[i] = frames[i][c];
            data[c] = column;
        }
        meta.SampleCount = frames.Count;
        meta.Channels = Channels.Names;
        return new Run(meta, data);
    }
}
