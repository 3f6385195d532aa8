/*
 * Reports a game's live state, raises events when a run starts, completes or is discarded, and
 * returns the frames recorded so far.
 */
namespace JalriTix.Core.Telemetry;

public interface IRunTracker
{
    string Game { get; }

    LiveState Live { get; }

    event Action<RunMeta, DateTime> RunStarted;

    event Action<Run> RunCompleted;

    event Action<string> RunDiscarded;

    IReadOnlyList<float[]> FramesSoFar();
}
