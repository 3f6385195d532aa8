namespace JalriTix.Core.Video;

/// <summary>
/// One run of making a video clip, with its progress and how it ended.
/// </summary>
/// <remarks>
/// The making reports progress from zero to one and ends as saved, as failed with what went
/// wrong, as canceled, or as stopped because a stage started; the partial file is removed
/// whenever it does not end as saved.
/// </remarks>
public sealed class ClipRun
{
    /// <summary>How the UI words the state.</summary>
    public const string Making = "making", Saved = "saved", Failed = "failed", Canceled = "canceled", Stopped = "stopped";

    /// <summary>Where a running clip writes, so the file dialog does not offer it.</summary>
    public const string PartialEnding = ".partial";

    public ClipRun(string runId, string path) { RunId = runId; Path = path; }

    /// <summary>The run this is.</summary>
    public string RunId { get; }

    public string State { get; private set; } = Making;

    /// <summary>Where the finished clip goes.</summary>
    public string Path { get; }

    /// <summary>The file while it is still being written.</summary>
    public string Partial => Path + PartialEnding;

    /// <summary>Zero to one, as the making advances.</summary>
    public double Progress { get; private set; }

    /// <summary>The saved clip's size once it is <see cref="Saved"/>.</summary>
    public long Bytes { get; private set; }

    /// <summary>What went wrong once it is <see cref="Failed"/>.</summary>
    public string? Error { get; private set; }

    /// <summary>Whether the run was stopped because a stage started.</summary>
    private volatile bool _forStage;

    // One cancel shared by the caller and the stage watch.
    private readonly CancellationTokenSource _cancel = new();
    public void Cancel() => _cancel.Cancel();

    /// <summary>
    /// The making itself, through <paramref name="make"/>, with the partial file removed whatever
    /// goes wrong, and <paramref name="stageInProgress"/> watched while it works, so that a stage
    /// starting stops the clip.
    /// </summary>
    public void Run(Func<string, Action<double>, CancellationToken, long> make, Func<bool> stageInProgress, Func<Exception, string> describe, TimeSpan? watchEvery = null)
    {
        var timer = new Timer(_ =>
        {
            if (!stageInProgress()) return;
            _forStage = true;
            _cancel.Cancel();
        }, null, TimeSpan.Zero, watchEvery ?? TimeSpan.FromMilliseconds(200));
        try
        {
            // A stage already under way: the clip is not started at all.
            if (stageInProgress())
            {
                _forStage = true;
                throw new OperationCanceledException();
            }

            var bytes = make(Partial, p => { Progress = Math.Clamp(p, 0, 1); }, _cancel.Token);

            _cancel.Token.ThrowIfCancellationRequested();
            File.Move(Partial, Path, true);
            Bytes = bytes;
            Progress = 1;
            State = Saved;
        }
        catch (OperationCanceledException)
        {
            Remove(Partial);
            State = _forStage ? Stopped : Canceled;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Remove(Partial);
            Error = describe(ex);
            State = Failed;
        }
        finally { timer.Dispose(); }
    }

    /// <summary>Removes a file that may already be gone and has no business raising.</summary>
    private static void Remove(string path)
    {
        try { File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
