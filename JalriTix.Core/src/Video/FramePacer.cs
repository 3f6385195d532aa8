namespace JalriTix.Core.Video;

/// <summary>
/// Which of the frames the game wrote belong in the video, at the video's own rate.
/// </summary>
/// <remarks>
/// Taken on the frames' timestamps and not on a stopwatch, because a stopwatch measures how long
/// the game took to produce a frame; the timestamp is when it says the frame was shown.
/// </remarks>
public sealed class FramePacer
{
    /// <summary>
    /// How far short of a target a frame may fall and still be the one that serves it.
    /// </summary>
    /// <remarks>
    /// The game can stamp frames at times that are not exact, so a frame landing just before a
    /// target is let stand for it rather than dropped.
    /// </remarks>
    public static readonly TimeSpan Early = TimeSpan.FromMilliseconds(1.5);

    private readonly TimeSpan _interval;
    private TimeSpan? _due;

    public FramePacer(TimeSpan interval) => _interval = interval;

    /// <summary>
    /// Whether this frame is the one the next slot asks for. A frame may stand in for a slot it
    /// only just falls short of (see <see cref="Early"/>).
    /// </summary>
    /// <remarks>
    /// A frame that lands within a frame of its slot moves the next slot on by one interval; a
    /// frame that lands later than that restarts the schedule from itself.
    /// </remarks>
    public bool Take(TimeSpan time)
    {
        if (_due is { } target && time < target - Early) return false;
        _due = (_due is { } t && time - t < _interval ? t : time) + _interval;
        return true;
    }
}
