using System;
using System.IO;
using System.Text.RegularExpressions;

namespace JalriTix.Core.Games.Rbr;

/// <summary>
/// RBR's borderless switch. The game's exclusive fullscreen is allowed by the single line
/// <c>dxvk.allowFse = true</c> in <c>dxvk.conf</c> beside the executable; turning that
/// line off leaves the game in a borderless window.
///
/// The file is copied before the one-line edit, so reverting can put the user's exact
/// bytes back.
/// </summary>
public static partial class RbrDisplay
{
    public const string FileName = "dxvk.conf";
    public const string BackupSuffix = ".jalritix-backup";

    public static string PathIn(string gameFolder) => Path.Combine(gameFolder, FileName);

    /// <summary>
    /// The last <c>dxvk.allowFse</c> line's value, false when the file has no such line,
    /// or null when the file is absent or cannot be read.
    /// </summary>
    public static bool? ExclusiveAllowed(string? gameFolder)
    {
        if (gameFolder is null) return null;
        try
        {
            string path = PathIn(gameFolder);
            if (!File.Exists(path)) return null;
            bool value = false;
            foreach (Match match in Setting().Matches(File.ReadAllText(path)))
                value = match.Groups[1].Value.Equals("true", StringComparison.OrdinalIgnoreCase);
            return value;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// Turns the line off in place and returns where the original was kept. A missing
    /// file throws.
    /// </summary>
    public static string SetBorderless(string gameFolder)
    {
        string path = PathIn(gameFolder);
        string text = File.ReadAllText(path);
        string backup = path + BackupSuffix;
        if (!File.Exists(backup)) File.Copy(path, backup);
        // Only the value is set; the key and the spacing before it stay as they were.
        File.WriteAllText(path, Setting().Replace(text,
            m => m.Value[..(m.Groups[1].Index - m.Index)] + "False"));
        return backup;
    }

    // The dxvk.allowFse line, its value in group 1; a commented-out line does not match.
    [GeneratedRegex(@"(?im)^[ \t]*dxvk\.allowFse[ \t]*=[ \t]*(true|false)\b")]
    private static partial Regex Setting();
}
