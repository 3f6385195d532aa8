using System.Diagnostics.CodeAnalysis;

namespace JalriTix.Core.Video;

using System.Globalization;
using System.IO;

/// <summary>
/// Decisions about where stage videos are saved.
/// </summary>
public static class VideoFolders
{
    /// <summary>
    /// Start of the name of the throwaway file written to check that a folder can really be written.
    /// </summary>
    private const string ProbeName = ".jalritix-write-check";

    /// <summary>
    /// The warning shown when stage videos are saved in a folder OneDrive backs up, with the size of a
    /// 5-minute stage at the given resolution.
    /// </summary>
    public static string OneDriveWarning(VideoSizes.Choice? resolution = null)
    {
        return "Your stage videos are saved in a folder OneDrive backs up. "
            + "A 5-minute stage is about "
            + VideoSizes.FiveMinutes(resolution ?? VideoSizes.P1080) + ".";
    }

    /// <summary>
    /// The full path of a folder without surrounding spaces or a trailing separator, unless the folder is a
    /// drive's root.
    /// </summary>
    public static string Normalise(string path)
    {
        var full = Path.GetFullPath(path.Trim());
        var root = Path.GetPathRoot(full) ?? "";
        if (full.Length <= root.Length)
        {
            return full;
        }

        return full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }

    /// <summary>
    /// True when <paramref name="folder"/> is <paramref name="root"/> or anywhere under it, compared
    /// case-insensitively. A sibling folder whose name begins with the root's is not inside it.
    /// </summary>
    public static bool IsInside(string folder, string root)
    {
        if (string.IsNullOrWhiteSpace(folder) || string.IsNullOrWhiteSpace(root))
        {
            return false;
        }

        string f;
        string r;
        try
        {
            f = Normalise(folder);
            r = Normalise(root);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }

        if (string.Equals(f, r, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        var trail = r.EndsWith(Path.DirectorySeparatorChar) ? r : r + Path.DirectorySeparatorChar;
        return f.StartsWith(trail, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The first of <paramref name="syncedRoots"/> the folder sits inside, or null.
    /// </summary>
    public static string? CoveringRoot(string folder, IEnumerable<string> syncedRoots)
    {
        return syncedRoots.FirstOrDefault(root => IsInside(folder, root));
    }

    /// <summary>
    /// The problem with saving stage videos in <paramref name="folder"/>, worded for the person, or null when
    /// they may pick it.
    /// <paramref name="forbidden"/> lists folders videos must not go into, such as the folder the program is
    /// installed in.
    /// </summary>
    public static string? Problem(string folder, IEnumerable<string>? forbidden = null)
    {
        if (string.IsNullOrWhiteSpace(folder) || !Path.IsPathFullyQualified(folder.Trim()))
        {
            return "Choose a folder on a drive, such as D:\\Videos.";
        }

        string full;
        try
        {
            full = Normalise(folder);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return "That is not a folder JalriTix can use.";
        }

        if (forbidden?.FirstOrDefault(f => IsInside(full, f)) != null)
        {
            return "That folder is where JalriTix itself is installed, and an update or an uninstall can clear "
                   + "it. Choose another folder.";
        }

        return CannotWrite(full);
    }

    /// <summary>
    /// Why files cannot be saved in <paramref name="folder"/>, worded for the person, or null when a test file
    /// could be written there.
    /// </summary>
    [SuppressMessage("Globalization", "CA1303:Do not pass literals as localized parameters",
        Justification = "The wording is English and stays English: this is not a localised build")]
    public static string? CannotWrite(string folder)
    {
        try
        {
            var root = Path.GetPathRoot(folder);
            if (!string.IsNullOrEmpty(root) && !Directory.Exists(root))
            {
                return "The drive " + root.TrimEnd('\\') + " is not there. If it is a drive that plugs in, "
                       + "plug it in and try again.";
            }

            Directory.CreateDirectory(folder);
            using var stream = new FileStream(
                Path.Combine(folder, ProbeName + "-" + Guid.NewGuid().ToString("n")[..8]),
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                1,
                FileOptions.DeleteOnClose);
            stream.WriteByte(1);
            stream.Flush(true);
            return null;
        }
        catch (UnauthorizedAccessException)
        {
            return "JalriTix is not allowed to save files there. Choose another folder.";
        }
        catch (DirectoryNotFoundException)
        {
            return "That folder cannot be reached. If it is on a drive that plugs in, plug it in and try again.";
        }
        catch (IOException io) when (IsDiskFull(io))
        {
            return "That drive is full.";
        }
        catch (IOException)
        {
            return "JalriTix could not save a file there. Choose another folder.";
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException)
        {
            return "That is not a folder JalriTix can use.";
        }
    }

    /// <summary>
    /// True when the error says the disk is full.
    /// </summary>
    public static bool IsDiskFull(IOException ex)
    {
        var code = ex.HResult & 0xFFFF;
        return code is ERROR_DISK_FULL or ERROR_HANDLE_DISK_FULL;
    }

    /// <summary>
    /// ERROR_DISK_FULL (112).
    /// </summary>
    private const int ERROR_DISK_FULL = 0x70;

    /// <summary>
    /// ERROR_HANDLE_DISK_FULL (39).
    /// </summary>
    private const int ERROR_HANDLE_DISK_FULL = 0x27;

    /// <summary>
    /// The notice shows when the folder sits in OneDrive, video is on and the person has not answered yet.
    /// </summary>
    public static bool ShowNotice(bool inOneDrive, bool videoEnabled, string answer)
    {
        return inOneDrive && videoEnabled && string.IsNullOrEmpty(answer);
    }

    /// <summary>
    /// A human size: GB at one decimal under 100 GB and no decimal above it; under 1 GB, whole MB and never
    /// less than 1 MB.
    /// </summary>
    public static string Size(long bytes)
    {
        const double gb = 1_073_741_824;
        const double mb = 1_048_576;
        if (bytes >= gb)
        {
            var value = bytes / gb;
            return value.ToString(bytes >= 100 * gb ? "0" : "0.0", CultureInfo.InvariantCulture) + " GB";
        }

        var mbValue = Math.Max(1, Math.Round(bytes / mb));
        return mbValue.ToString("0", CultureInfo.InvariantCulture) + " MB";
    }

    /// <summary>
    /// Phrasing, not a verdict: how many videos there are and how large they are between them.
    /// </summary>
    public static string MoveOffer(int count, long bytes)
    {
        return $"Move my {count} video{(count == 1 ? "" : "s")} ({Size(bytes)}) there too";
    }
}

/// <summary>
/// One folder change on its way: where the videos go, when it began and the videos to move.
/// </summary>
public sealed class VideoMovePlan
{
    public string Target { get; set; } = "";

    public DateTime StartedUtc { get; set; }

    public List<VideoMoveItem> Items { get; set; } = [];
}

public sealed class VideoMoveItem
{
    public string RunId { get; set; } = "";

    public string Name { get; set; } = "";

    public string File { get; set; } = "";

    /// <summary>
    /// Where the video is now.
    /// </summary>
    public string From { get; set; } = "";

    /// <summary>
    /// The size of the video in bytes.
    /// </summary>
    public long Bytes { get; set; }

    /// <summary>
    /// How far this video's move has got; it starts as waiting.
    /// </summary>
    public string State { get; set; } = "waiting";

    /// <summary>
    /// Why the move failed, said plainly.
    /// </summary>
    public string? Reason { get; set; }

    public bool OldCopyLeft { get; set; }

    public int Tries { get; set; }
}

/// <summary>
/// What the Manage videos window shows about a move.
/// </summary>
/// <param name="OldCopies">
/// How many videos still have an old copy left behind.
/// </param>
public sealed record VideoMoveStatus(
    string State,
    string Target,
    int Total,
    int Left,
    long BytesLeft,
    int Moved,
    IReadOnlyList<VideoMoveItem> Failed,
    int OldCopies);
