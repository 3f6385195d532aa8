using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace JalriTix.Core.Video;

/// <summary>
/// Move finished videos from one folder to another, one by one, as a
/// background job that can wait aside and resume from a saved plan.
/// </summary>
public sealed class VideoMover
{
    /// <summary>The states an item in the plan moves through.</summary>
    public const string Waiting = "waiting";
    public const string Moved = "moved";
    public const string Failed = "failed";

    /// <summary>
    /// The copy while it is being made and checked, beside where it will
    /// end up, so nothing is taken for a finished video before it is one.
    /// </summary>
    public const string PartialEnding = ".partial";

    private const int InUseTries = 3;

    private readonly object _gate = new();
    private readonly string _planPath;
    private readonly Func<bool> _mustWait;
    private readonly Func<string, bool> _runExists;
    private VideoMovePlan? _plan;
    private Task _running = Task.CompletedTask;
    private CancellationTokenSource _stop = new();
    private volatile bool _paused;

    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    /// <param name="mustWait">True while the move has to wait aside.</param>
    /// <param name="runExists">Whether a run id still has a run under it</param>
    public VideoMover(string planPath, Func<bool> mustWait, Func<string, bool>? runExists = null)
    {
        _planPath = planPath;
        _mustWait = mustWait;
        _runExists = runExists ?? (_ => true);
        try
        {
            if (File.Exists(planPath))
            {
                _plan = JsonSerializer.Deserialize<VideoMovePlan>(File.ReadAllText(planPath), Json);
            }
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            _plan = null;
        }
    }

    /// <summary>Called with a short description after each step of a move.</summary>
    public Action<string>? AfterStep { get; init; }

    /// <summary>
    /// How many items to finish before this run stops; none means all of them.
    /// </summary>
    public int? StopAfter { get; set; }

    /// <summary>How long to wait before looking again while the move waits aside.</summary>
    public TimeSpan PollEvery { get; init; } = TimeSpan.FromSeconds(2);

    /// <summary>The copy's buffer, in bytes.</summary>
    public int ChunkBytes { get; init; } = 1024 * 1024;

    /// <summary>Whether to rename when both folders are on one drive.</summary>
    public bool RenameOnSameDrive { get; init; } = true;

    public event Action<string>? Problem;

    /// <summary>Whether a plan is on its way (or still has items waiting),
    /// so anything that stops the moving again can wait.</summary>
    public bool Moving
    {
        get
        {
            lock (_gate)
            {
                return _plan is not null && _plan.Items.Any(i => i.State == Waiting);
            }
        }
    }

    /// <summary>What to show the person: where it is, what has gone
    /// wrong, and whether it is waiting aside at the moment. None at all
    /// when there is no plan.</summary>
    public VideoMoveStatus? Status
    {
        get
        {
            lock (_gate)
            {
                if (_plan is null)
                {
                    return null;
                }
                var waiting = _plan.Items.Where(i => i.State == Waiting).ToList();
                return new VideoMoveStatus(
                    waiting.Count == 0 ? "done" : _paused ? "paused" : "moving",
                    _plan.Target,
                    _plan.Items.Count,
                    waiting.Count,
                    waiting.Sum(i => i.Bytes),
                    _plan.Items.Count(i => i.State == Moved),
                    _plan.Items.Where(i => i.State == Failed).Select(Copy).ToList(),
                    _plan.Items.Count(i => i.OldCopyLeft));
            }
        }
    }

    private static VideoMoveItem Copy(VideoMoveItem i) => new()
    {
        RunId = i.RunId,
        Name = i.Name,
        File = i.File,
        From = i.From,
        Bytes = i.Bytes,
        State = i.State,
        Reason = i.Reason,
        OldCopyLeft = i.OldCopyLeft,
        Tries = i.Tries,
    };

    /// <summary>
    /// Put a move underway: each of these to <paramref name="target"/>, in
    /// this order, a file at a time. Refused while another move still has
    /// items waiting.
    /// </summary>
    public bool Start(string target, IEnumerable<VideoMoveItem> items)
    {
        lock (_gate)
        {
            if (_plan is not null && _plan.Items.Any(i => i.State == Waiting))
            {
                return false;
            }
            _plan = new VideoMovePlan
            {
                Target = target,
                StartedUtc = DateTime.UtcNow,
                Items = items.Select(Copy).ToList(),
            };
            // Every item starts afresh.
            foreach (var item in _plan.Items)
            {
                item.State = Waiting;
                item.Reason = null;
                item.OldCopyLeft = false;
                item.Tries = 0;
            }
            Save();
            // A run still stopping, or still removing the last plan's old
            // copies, takes no more items: start afresh once it has ended.
            _ = _running.IsCompleted ? Resume() : _running.ContinueWith(_ => Resume(), TaskScheduler.Default);
        }
        return true;
    }

    /// <summary>
    /// Keep going: on the next item still waiting, and on removing old
    /// copies that could not be removed before. A restart mid-copy leaves
    /// a .partial, which is simply copied again.
    /// </summary>
    public Task Resume()
    {
        lock (_gate)
        {
            if (!_running.IsCompleted)
            {
                return _running;
            }
            if (_plan is null || !_plan.Items.Any(i => i.State == Waiting || i.OldCopyLeft))
            {
                return Task.CompletedTask;
            }
            if (_stop.IsCancellationRequested)
            {
                _stop = new CancellationTokenSource();
            }
            var stop = _stop.Token;
            _running = Task.Run(() => RunAsync(stop));
            return _running;
        }
    }

    /// <summary>Stop for now; the next Resume takes up where this one
    /// stopped.</summary>
    public void Stop(TimeSpan wait)
    {
        Task running;
        lock (_gate)
        {
            _stop.Cancel();
            running = _running;
        }
        try
        {
            running.Wait(wait);
        }
        catch (AggregateException)
        {
        }
    }

    /// <summary>Remove a plan that has finished, so nothing goes on
    /// asking about it. A plan with moves that have not happened is kept.</summary>
    public void Forget()
    {
        lock (_gate)
        {
            if (_plan is null || _plan.Items.Any(i => i.State == Waiting))
            {
                return;
            }
            _plan = null;
            try
            {
                File.Delete(_planPath);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }
    }

    private async Task RunAsync(CancellationToken stop)
    {
        var done = 0;
        try
        {
            while (!stop.IsCancellationRequested)
            {
                VideoMoveItem? item;
                string target;
                lock (_gate)
                {
                    if (_plan is null)
                    {
                        return;
                    }
                    target = _plan.Target;
                    item = _plan.Items.FirstOrDefault(i => i.State == Waiting);
                }
                if (item is null)
                {
                    break;
                }
                if (_mustWait())
                {
                    _paused = true;
                    await Task.Delay(PollEvery, stop);
                    continue;
                }
                _paused = false;
                var outcome = MoveOne(item, target, stop);
                lock (_gate)
                {
                    Save();
                }
                if (outcome == Outcome.Interrupted)
                {
                    continue;
                }
                if (outcome == Outcome.InUse)
                {
                    await Task.Delay(PollEvery, stop);
                }
                if (outcome == Outcome.Done && StopAfter is { } n && ++done >= n)
                {
                    return;
                }
            }
            if (!stop.IsCancellationRequested)
            {
                RemoveOldCopies();
            }
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            _paused = false;
        }
    }

    private enum Outcome
    {
        Done,
        InUse,
        Interrupted,
    }

    private Outcome MoveOne(VideoMoveItem item, string target, CancellationToken stop)
    {
        var from = Path.Combine(item.From, item.File);
        var to = Path.Combine(target, item.File);
        if (!_runExists(item.RunId))
        {
            Set(item, Moved);
            return Outcome.Done;
        }
        try
        {
            if (!File.Exists(from))
            {
                // Arriving by another route, or removed since the choice:
                // either way there is nothing more to do for it.
                if (File.Exists(to))
                {
                    Set(item, Moved);
                }
                else
                {
                    Set(item, Failed, "It was not in the old folder any more.");
                }
                return Outcome.Done;
            }
            Directory.CreateDirectory(target);
            if (File.Exists(to))
            {
                if (SameContent(from, to))
                {
                    // A copy left behind by a move that was cut off:
                    // finishing that move is removing the original.
                    RemoveOld(item, from);
                    return Outcome.Done;
                }
                // A different file under this name: the checked copy below
                // takes its place.
            }
            else if (RenameOnSameDrive && SameVolume(from, to))
            {
                // One move of the file's entry, and whatever Dropbox or
                // OneDrive makes of a file that moves rather than changes.
                File.Move(from, to);
                Step($"{item.File}: renamed");
                Set(item, Moved);
                return Outcome.Done;
            }
            var partial = to + PartialEnding;
            var copied = CopyChecked(from, partial, stop);
            if (copied is null)
            {
                // The copy did not match the original: keep the original.
                Delete(partial);
                Set(item, Failed, "The copy in the new folder did not match the original, so the original was kept.");
                return Outcome.Done;
            }
            if (copied == false)
            {
                return Outcome.Interrupted;
            }
            File.Move(partial, to, overwrite: true);
            Step($"{item.File}: copy in place");
            if (!_runExists(item.RunId))
            {
                // The run went while it was copying: do not leave a
                // recording of nothing behind to be come across.
                Delete(to);
                Set(item, Moved);
                return Outcome.Done;
            }
            RemoveOld(item, from);
            return Outcome.Done;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (IOException ex) when (InUse(ex))
        {
            Delete(to + PartialEnding);
            if (++item.Tries >= InUseTries)
            {
                Set(item, Failed, "It was in use by another program, so it was left where it was.");
            }
            return Outcome.InUse;
        }
        catch (IOException ex) when (VideoFolders.IsDiskFull(ex))
        {
            Delete(to + PartialEnding);
            Set(item, Failed, "There was not enough space in the new folder.");
            return Outcome.Done;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Delete(to + PartialEnding);
            Problem?.Invoke($"Moving the video {item.File}: {ex.Message}");
            Set(item, Failed, ex is UnauthorizedAccessException
                ? "JalriTix was not allowed to copy it, so it was left where it was."
                : $"It could not be copied ({ex.Message.TrimEnd('.')}), so it was left where it was.");
            return Outcome.Done;
        }
    }

    /// <summary>
    /// Copy, hashing the original as it is read, and check the copy. Null
    /// when the copy does not match the original; false when the copy was
    /// cut off because the move has to wait.
    /// </summary>
    private bool? CopyChecked(string from, string partial, CancellationToken stop)
    {
        byte[] hash;
        long length;
        using (var reading = new FileStream(from, FileMode.Open, FileAccess.Read, FileShare.Read, ChunkBytes, FileOptions.SequentialScan))
        using (var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
        using (var writing = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None, ChunkBytes))
        {
            var buffer = new byte[ChunkBytes];
            int read;
            while ((read = reading.Read(buffer, 0, buffer.Length)) > 0)
            {
                if (stop.IsCancellationRequested || _mustWait())
                {
                    writing.Dispose();
                    Delete(partial);
                    Step($"{Path.GetFileName(partial)}: copy abandoned");
                    stop.ThrowIfCancellationRequested();
                    return false;
                }
                hasher.AppendData(buffer, 0, read);
                writing.Write(buffer, 0, read);
            }
            writing.Flush(flushToDisk: true);
            hash = hasher.GetHashAndReset();
            length = reading.Length;
        }
        Step($"{Path.GetFileName(partial)}: copied");
        var info = new FileInfo(partial);
        if (info.Length != length)
        {
            return null;
        }
        using var check = new FileStream(partial, FileMode.Open, FileAccess.Read, FileShare.Read, ChunkBytes, FileOptions.SequentialScan);
        if (!SHA256.HashData(check).SequenceEqual(hash))
        {
            return null;
        }
        return true;
    }

    private static bool SameContent(string a, string b)
    {
        if (new FileInfo(a).Length != new FileInfo(b).Length)
        {
            return false;
        }
        using var first = new FileStream(a, FileMode.Open, FileAccess.Read, FileShare.Read);
        using var second = new FileStream(b, FileMode.Open, FileAccess.Read, FileShare.Read);
        return SHA256.HashData(first).SequenceEqual(SHA256.HashData(second));
    }

    private void RemoveOld(VideoMoveItem item, string from)
    {
        try
        {
            File.Delete(from);
            item.OldCopyLeft = false;
            Step($"{item.File}: old one removed");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            item.OldCopyLeft = true;
        }
        Set(item, Moved);
    }

    private void RemoveOldCopies()
    {
        List<VideoMoveItem> left;
        string target;
        lock (_gate)
        {
            if (_plan is null)
            {
                return;
            }
            target = _plan.Target;
            left = _plan.Items.Where(i => i.OldCopyLeft).ToList();
        }
        foreach (var item in left)
        {
            if (_mustWait())
            {
                return;
            }
            var from = Path.Combine(item.From, item.File);
            var to = Path.Combine(target, item.File);
            if (!File.Exists(from))
            {
                item.OldCopyLeft = false;
            }
            else if (File.Exists(to) && SameContent(from, to))
            {
                RemoveOld(item, from);
            }
        }
        lock (_gate)
        {
            Save();
        }
    }

    private void Set(VideoMoveItem item, string state, string? reason = null)
    {
        lock (_gate)
        {
            item.State = state;
            item.Reason = reason;
        }
    }

    private void Step(string what)
    {
        AfterStep?.Invoke(what);
    }

    private static void Delete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    private static bool SameVolume(string a, string b)
    {
        var rootA = Path.GetPathRoot(Path.GetFullPath(a));
        var rootB = Path.GetPathRoot(Path.GetFullPath(b));
        return string.Equals(rootA, rootB, StringComparison.OrdinalIgnoreCase);
    }

    // The sharing-violation and lock-violation codes: the file is held
    // open by another program.
    private static bool InUse(IOException ex) => (ex.HResult & 0xFFFF) is 32 or 33;

    private void Save()
    {
        if (_plan is null)
        {
            return;
        }
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_planPath)!);
            var temp = _planPath + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(_plan, Json));
            File.Move(temp, _planPath, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Saving the plan is what keeps a move safe to resume, so a
            // failure to save it is reported.
            Problem?.Invoke($"The video move could not be saved: {ex.Message}");
        }
    }
}
