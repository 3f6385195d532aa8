using System.Text.RegularExpressions;

namespace JalriTix.Core.Games.Acr;

/// <summary>
/// AC's display mode lives in GameUserSettings.ini, which it rewrites from memory when it
/// exits — so a setting changed while the game runs never sticks. This reads what is on disk
/// and rewrites it for the next launch.
/// </summary>
public static partial class AcrDisplay
{
    public const int ExclusiveFullscreen = 0, Borderless = 1, Windowed = 2;

    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "acr", "Saved", "Config", "Windows", "GameUserSettings.ini");

    public static int? ReadMode(string path)
    {
        try
        {
            if (!File.Exists(path))
            {
                return null;
            }
            var match = ModeLine().Match(File.ReadAllText(path));
            return match.Success ? int.Parse(match.Groups[1].Value) : null;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public static string Describe(int? mode) => mode switch
    {
        ExclusiveFullscreen => "exclusive fullscreen",
        Borderless => "borderless",
        Windowed => "windowed",
        _ => "unknown"
    };

    /// <summary>Writes borderless mode for the next launch and keeps a copy of what was there.</summary>
    public static string SetBorderless(string path)
    {
        var text = File.ReadAllText(path);
        var backup = path + ".bak-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
        File.Copy(path, backup);
        // All three entries move together: FullscreenMode is the request, the other two are
        // what the game records as confirmed and preferred.
        foreach (var entry in new[] { "FullscreenMode", "LastConfirmedFullscreenMode", "PreferredFullscreenMode" })
        {
            text = Regex.Replace(text, @"(?m)^(" + entry + @")=\d", $"$1={Borderless}");
        }
        File.WriteAllText(path, text);
        return backup;
    }

    [GeneratedRegex(@"(?m)^FullscreenMode=(\d)")]
    private static partial Regex ModeLine();
}
