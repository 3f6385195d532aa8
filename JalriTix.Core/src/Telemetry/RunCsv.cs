using System.Globalization;
using System.IO;
using System.Text;
using JalriTix.Core.Analysis;

namespace JalriTix.Core.Telemetry;

/// <summary>
/// Exports a run as CSV. Empty channels are omitted (<c>Columns</c>), and the header carries each channel's unit where it has one.
/// </summary>
public static class RunCsv
{
    private const double KmhPerMetrePerSecond = 3.6;

    private static readonly HashSet<Ch> Speeds = new() { Ch.Speed, Ch.GameSpeed, Ch.WheelFL, Ch.WheelFR, Ch.WheelRL, Ch.WheelRR };

    /// <summary>Time and distance always, then every channel holding at least one non-zero sample.</summary>
    public static IReadOnlyList<Ch> Columns(Run run) =>
        Enum.GetValues<Ch>()
            .Where(ch => ch == Ch.Time || ch == Ch.Distance || Array.Exists(run[ch], v => v != 0f))
            .ToList();

    public static string Header(Ch ch) => (ch switch
    {
        Ch.Time or Ch.Clock or Ch.Penalty                                => "s",
        Ch.Distance or Ch.X or Ch.Y or Ch.Z or Ch.DriveLine              => Units.StoredShortLabel,
        Ch.SuspFL or Ch.SuspFR or Ch.SuspRL or Ch.SuspRR                 => Units.StoredShortLabel,
        _ when Speeds.Contains(ch)                                       => Units.StoredSpeedLabel,
        Ch.Throttle or Ch.Brake or Ch.Clutch or Ch.Handbrake             => "0 to 1",
        Ch.Steering                                                      => "-1 left to 1 right",
        Ch.Rpm                                                          => "rpm",
        Ch.LongG or Ch.LatG or Ch.VertG or Ch.GameLongG or Ch.GameLatG   => "g",
        Ch.SlipAngle                                                      => "deg",
        Ch.TyreFL or Ch.TyreFR or Ch.TyreRL or Ch.TyreRR                 => "0 fine; 1 punctured; 2 burst",
        Ch.VertSpeed or Ch.DamperSpeedFL or Ch.DamperSpeedFR or Ch.DamperSpeedRL or Ch.DamperSpeedRR => "m/s",
        Ch.TyrePressureFL or Ch.TyrePressureFR or Ch.TyrePressureRL or Ch.TyrePressureRR => "kPa",
        Ch.SpringForceFL or Ch.SpringForceFR or Ch.SpringForceRL or Ch.SpringForceRR or Ch.DamperForceFL
            or Ch.DamperForceFR or Ch.DamperForceRL or Ch.DamperForceRR or Ch.RollbarForceFL or Ch.RollbarForceFR
            or Ch.RollbarForceRL or Ch.RollbarForceRR or Ch.StrutForceFL or Ch.StrutForceFR or Ch.StrutForceRL
            or Ch.StrutForceRR                                                                              => "N",
        _ when ch.ToString().Contains("Temp", StringComparison.Ordinal)  => "C",
        _                                                                 => null,
    }) is { } unit
        ? $"{ch} ({unit})"
        : ch.ToString();

    private static string Value(Ch ch, float v)
    {
        if (float.IsNaN(v) || float.IsInfinity(v)) return "";
        return Speeds.Contains(ch) ? Math.Round(v * KmhPerMetrePerSecond, 3).ToString("0.###", CultureInfo.InvariantCulture)
                           : v.ToString(CultureInfo.InvariantCulture);
    }

    public static void Write(Run run, TextWriter output)
    {
        var columns = Columns(run);
        output.Write(string.Join(",", columns.Select(Header)));
        output.Write("\r\n");
        var arrays = columns.Select(c => run[c]).ToArray();
        var line = new StringBuilder(columns.Count * 10);
        for (int i = 0; i < run.Count; i++)
        {
            line.Clear();
            for (int c = 0; c < columns.Count; c++)
            {
                if (c > 0) line.Append(',');
                line.Append(Value(columns[c], arrays[c][i]));
            }
            line.Append("\r\n");
            output.Write(line);
        }
    }

    public static void WriteFile(Run run, string path)
    {
        // a dot-prefix on the file name alone would put the temp file somewhere unintended whenever the target is named relatively with no directory part of its own: Path.GetDirectoryName("out.csv") is the empty string, and not "." as a call returning no directory at all might suggest, so File.Move would be handed a name with no directory reference at all rather than one in the same one as the target
        var part = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path)) ?? ".", "." + Path.GetFileName(path) + "." + Guid.NewGuid().ToString("n")[..8] + ".tmp");
        try
        {
            using (var stream = new FileStream(part, FileMode.CreateNew, FileAccess.Write))
            using (var writer = new StreamWriter(stream, new UTF8Encoding(false), 1 << 16))
                Write(run, writer);

            File.Move(part, path, overwrite: true);
        }
        catch
        {
            try { if (File.Exists(part)) File.Delete(part); } catch (IOException) {} catch (UnauthorizedAccessException) {}
            throw;
        }
    }

    /// <summary>
    /// The file's name in the style ShareCard already settled for its own: which stage, which car, and what came of it, so one folder of
    /// them stays a list someone can scan rather than ninety near-identical run names for the channels alone.
    /// </summary>
    public static string FileName(RunMeta meta) => ShareCard.FileName(
        string.IsNullOrWhiteSpace(meta.Stage) ? meta.Location : meta.Stage,
        meta.Car,
        meta.Finished && meta.TimeSeconds > 0 ? StageTrend.StageTime(meta.TimeSeconds + meta.PenaltySeconds).Replace(':', '.') : "DNF",
        ".csv");
}
