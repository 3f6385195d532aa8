namespace JalriTix.Core.Versioning;

/// <summary>
/// Whether a running install should check for an update now. This holds no timer: the caller runs a
/// heartbeat and asks this scheduler on each tick whether a check is due. Keeping the timing here,
/// separate from that caller, is what lets it be tested.
///
/// The first check falls due a fixed time after startup, later ones a full interval after the previous
/// check completed. While recording no check is due; the check is postponed rather than skipped.
/// </summary>
public sealed class UpdateSchedule
{
    /// <summary>How long after startup the first check falls due.</summary>
    public static readonly TimeSpan FirstCheckAfter = TimeSpan.FromSeconds(30);

    /// <summary>How long between checks, from the moment this one completes.</summary>
    public static readonly TimeSpan Interval = TimeSpan.FromMinutes(60);

    /// <summary>
    /// The heartbeat the caller ticks at: finer than <see cref="Interval"/>, so a check is never
    /// much overdue, and cheap, since each tick is no more than a date comparison.
    /// </summary>
    public static readonly TimeSpan Tick = TimeSpan.FromSeconds(15);

    private readonly DateTime _startedUtc;

    public UpdateSchedule(DateTime startedUtc) { _startedUtc = startedUtc; }

    /// <summary>When the last check finished, or null when this process has not checked yet.</summary>
    public DateTime? LastCompletedUtc { get; private set; }

    /// <summary>
    /// True when a check is due now. While recording, never.
    /// </summary>
    public bool IsDue(DateTime nowUtc, bool recording)
    {
        if (recording) return false;
        if (LastCompletedUtc is not { } last) return nowUtc - _startedUtc >= FirstCheckAfter;
        return nowUtc - last >= Interval;
    }

    /// <summary>Marks a check as made, whatever it found, so the next one waits a full interval.</summary>
    public void Completed(DateTime nowUtc) { LastCompletedUtc = nowUtc; }

    /// <summary>When the next check falls due if it were not postponed by a recording.</summary>
    public DateTime NextDueUtc => LastCompletedUtc is { } last
        ? last + Interval
        : _startedUtc + FirstCheckAfter;
}
