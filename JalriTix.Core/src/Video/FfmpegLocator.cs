using System;
using System.IO;
using System.Linq;

namespace JalriTix.Core.Video;

/// <summary>
/// Where the screen recorder's encoder is, wherever it came from. ffmpeg is
/// not bundled; this finds an installed copy.
/// </summary>
public static class FfmpegLocator
{
    /// <summary>
    /// The executable to run, named by a setting, then the app's own
    /// folder, then the PATH, then where winget puts a portable package.
    /// </summary>
    public static string? Find(string? configuredPath = null)
    {
        if (!string.IsNullOrWhiteSpace(configuredPath) && File.Exists(configuredPath))
        {
            return configuredPath;
        }
        var beside = Path.Combine(AppContext.BaseDirectory, "ffmpeg", "ffmpeg.exe");
        if (File.Exists(beside))
        {
            return beside;
        }
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            try
            {
                var candidate = Path.Combine(dir.Trim(), "ffmpeg.exe");
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }
            catch (ArgumentException)
            {
            }
        }
        // winget's package folder, for when the PATH this process was
        // started with does not include it yet.
        var packages = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Microsoft", "WinGet", "Packages");
        try
        {
            if (Directory.Exists(packages))
            {
                foreach (var dir in Directory.EnumerateDirectories(packages, "*FFmpeg*"))
                {
                    var exe = Directory.EnumerateFiles(dir, "ffmpeg.exe", SearchOption.AllDirectories).FirstOrDefault();
                    if (exe is not null)
                    {
                        return exe;
                    }
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
        return null;
    }
}
