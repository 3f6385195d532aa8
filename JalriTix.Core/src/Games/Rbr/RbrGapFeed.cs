namespace JalriTix.Core.Games.Rbr;

using System.Diagnostics;

using System.Threading.Tasks;

using JalriTix.Core.Telemetry;

/// <summary>
/// The live gap, computed from the game's own packet.
/// </summary>
/// <remarks>
/// <para>
/// All of this work is timed and kept in the state, and published beside the gap once the stage ends.
/// </para>
/// <para>
/// Loading the reference and building its grid runs on the thread pool: it must never ride the packet thread. A
/// reference that arrives after the stage clock has started is not bound, so that stage simply has no gap.
/// </para>
/// <para>
/// The gap shows while the stage is running and its packets are fresh (PacketFreshMs). After the finish the last
/// gap is held for FinalHoldSeconds and then let go.
/// </para>
/// <para>
/// Fresh per stage: every running stage gets its own reference (via bestFor) and computes at ComputeEvery, never
/// reusing the previous stage's state.
/// </para>
/// </remarks>
public sealed class RbrGapFeed
{
    /// <summary>
    /// The gap is recomputed at most this often, in stage-clock seconds.
    /// </summary>
    public const double ComputeEvery = 0.05;

    /// <summary>
    /// How long the last gap is shown after the stage has finished. Five seconds: long enough to read, short enough
    /// that the screen does not keep showing a number about a stage the driver has already left.
    /// </summary>
    public const double FinalHoldSeconds = 5;

    /// <summary>
    /// How recent the last packet must be for the gap to show while the stage runs. Anything longer is a pause,
    /// menu, or lost link, and the number stops being shown.
    /// </summary>
    public const long PacketFreshMs = 400;

    private readonly Func<RunMeta, GapReference> _bestFor;
    private readonly Func<bool> _wanted;
    private readonly bool _background;
    private readonly Func<long> _clockMs;
    private volatile Stage _stage;

    public RbrGapFeed(RbrRunTracker rbr, Func<RunMeta, GapReference> bestFor, Func<bool> wanted,
                      bool loadInBackground = true, Func<long>? clockMs = null)
    {
        _bestFor = bestFor;
        _wanted = wanted;
        _background = loadInBackground;
        _clockMs = clockMs ?? (() => Environment.TickCount64);

        rbr.RunStarted += (meta, _) => OnRunStarted(meta, rbr.Live.Time);
        rbr.PacketSeen += OnPacket;
        rbr.RunCompleted += run => OnRunEnded(run.Meta.Id, run.Meta);
        rbr.RunDiscarded += id => OnRunEnded(id, null);
    }

    /// <summary>
    /// What the last stage cost, published where the panel's scorecard can show it.
    /// </summary>
    public StageCost? LastCost { get; private set; }

    /// <summary>
    /// The current gap in seconds with no rounding.
    /// </summary>
    public double? LastGap => _stage?.Raw;

    /// <summary>
    /// Whether there is a stage being followed.
    /// </summary>
    public bool Active => _stage != null;

    public (bool Show, string Text) Draw()
    {
        var s = _stage;
        if (s?.Text is not { } text) return (false, "");

        var now = _clockMs();
        if (s.Finished)
        {
            //The gap at the finish, a FinalHoldSeconds window only; after that the stage is let go.
            if (now <= s.HoldUntilMs) return (true, text);
            if (_stage == s) _stage = null;
            return (false, "");
        }

        if (!s.Green || now - s.LastPacketMs >= PacketFreshMs) return (false, "");
        return (true, text);
    }

    private void OnRunStarted(RunMeta meta, double clockNow)
    {
        if (!_wanted())
        {
            _stage = null;
            return;
        }

        var stage = new Stage { RunId = meta.Id, FromStart = clockNow <= 0.5 };
        _stage = stage;

        //A driver who started after the clock had begun has no distance 0 to anchor on: nowhere in the rest of the stage
        //will put their clock where the reference's clock is. Showing one would be confident and wrong, and read as
        //broken, which is closed by showing nothing.
        if (!stage.FromStart) return;

        if (_background)
            Task.Run(() => Load(stage, meta));
        else Load(stage, meta);
    }

    private void Load(Stage stage, RunMeta meta)
    {
        GapReference? best = null;
        try { best = _bestFor(meta); }
        catch (Exception) { /* a corrupt reference loses the gap, not the run */ }

        if (best is not null && !stage.Green && _stage == stage)
            stage.Gap = new RunningGap(best);
    }

    private void OnPacket(RbrPacket p, string runId)
    {
        var s = _stage;
        if (s is null || runId != s.RunId) return;

        var start = Stopwatch.GetTimestamp();
        s.Packets++;

        var steps = p.TotalSteps;
        if (!s.StepsSeen)
        {
            s.FirstSteps = steps;
            s.StepsSeen = true;
        }
        s.LastSteps = steps;
        s.LastPacketMs = _clockMs();

        if (double.IsNaN(s.DriveLineZero)) s.DriveLineZero = p.DriveLineLocation;

        var time = p.RaceTime;
        if (time > 0) s.Green = true;

        var gap = s.Gap;
        if (gap is not null && !s.Finished && time > 0 && time - s.LastComputed >= ComputeEvery)
        {
            s.LastComputed = time;
            var travelled = Math.Max(0, p.DriveLineLocation - s.DriveLineZero);
            var raw = gap.Update(p.PositionX, p.PositionY, p.PositionZ, time, travelled);
            s.Raw = raw;
            if (raw is { } r)
            {
                s.Shown = s.Text is null
                    ? Math.Round(r * 10, MidpointRounding.AwayFromZero) / 10
                    : GapText.Steady(s.Shown, r, 0.01);
                s.Text = GapText.Format(s.Shown);
            }
            else s.Text = null;
            s.Updates++;
        }

        if (time > 0) s.LastTime = time;

        var spent = Stopwatch.GetTimestamp() - start;
        s.CpuTicks += spent;
        if (spent > s.MaxTicks) s.MaxTicks = spent;
    }

    /// <summary>
    /// Adds work done elsewhere for the running stage, in Stopwatch ticks, to that stage's cost.
    /// </summary>
    public void AddCost(long stopwatchTicks)
    {
        var s = _stage;
        if (s is { Finished: false }) s.CpuTicks += stopwatchTicks;
    }

    private void OnRunEnded(string runId, RunMeta? saved)
    {
        var s = _stage;
        if (s is null || s.RunId != runId) return;

        //The archived time is the outcome, so the stage's final gap is taken at that time.
        if (saved is { Finished: true, TimeSeconds: > 0 } && s.Gap is { } gap)
        {
            s.Raw = gap.AtFinish(saved.TimeSeconds);
            s.Text = GapText.Format(s.Raw.Value);
            s.HoldUntilMs = _clockMs() + (long)(FinalHoldSeconds * 1000);
            s.Finished = true;
            s.Updates++;
        }

        var expected = s.StepsSeen ? (long)s.LastSteps - s.FirstSteps + 1 : 0;
        LastCost = new StageCost(
            Seconds: Math.Round(s.LastTime, 1),
            Updates: s.Updates,
            CpuMs: Math.Round(Stopwatch.GetElapsedTime(0, s.CpuTicks).TotalMilliseconds, 2),
            MaxUpdateMs: Math.Round(Stopwatch.GetElapsedTime(0, s.MaxTicks).TotalMilliseconds, 3),
            Packets: s.Packets,
            Missing: Math.Max(0, expected - s.Packets),
            HadBest: s.Gap is not null,
            FinalText: s.Finished ? s.Text : null);
        //A finished run keeps its stage until the hold has shown, so the number can stay up at the finish line
        //and be gone within five seconds.
        if (!s.Finished) _stage = null;
    }

    /// <summary>
    /// What a stage's gap computation cost, published beside the stage.
    /// </summary>
    public sealed record StageCost(
        double Seconds, int Updates, double CpuMs, double MaxUpdateMs, long Packets, long Missing,
        //Whether a reference was bound for the stage.
        bool HadBest,
        //The gap shown at the finish; null when the stage did not finish with one.
        string? FinalText);

    private sealed class Stage
    {
        public required string RunId;
        public required bool FromStart;
        public volatile RunningGap? Gap;
        public volatile bool Green, Finished;
        public volatile string? Text;
        public double Shown;
        public double? Raw;
        public float LastTime;
        public long LastPacketMs, HoldUntilMs, CpuTicks, MaxTicks, Packets;
        public int Updates;
        public uint FirstSteps, LastSteps;
        public bool StepsSeen;
        public double LastComputed = double.NegativeInfinity;
        //Where the driving line reads at the stage's first packet.
        public double DriveLineZero = double.NaN;
    }
}
