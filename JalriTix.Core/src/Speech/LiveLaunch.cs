using System;
using System.Threading;
using System.Threading.Tasks;
using JalriTix.Core.Analysis;
using JalriTix.Core.Telemetry;

namespace JalriTix.Core.Speech;

/// <summary>
/// In a stage with the live launch line turned on, watches the start and has the launch line spoken once
/// <see cref="LiveLaunchState"/> has one, then stops it if the stage ends, pauses or jumps back.
/// </summary>
public sealed class LiveLaunch
{
    /// <summary>How often the tracker's frames are looked at.</summary>
    public static int PollMilliseconds { get; set; } = 100;

    private readonly DebriefVoice _voice;
    // Read at each stage start, so a change in settings takes effect on the next stage.
    private readonly Func<(bool Enabled, int DelaySeconds)> _options;
    private readonly Func<RunMeta, SlipProfile?> _profileFor;
    private readonly Func<UnitSystem> _unit;
    private readonly object _gate = new();
    private CancellationTokenSource? _watch;

    public LiveLaunch(DebriefVoice voice, Func<(bool Enabled, int DelaySeconds)> options,
                      Func<RunMeta, SlipProfile?> profileFor, Func<UnitSystem> unit)
    {
        _voice = voice;
        _options = options;
        _profileFor = profileFor;
        _unit = unit;
    }

    /// <summary>True while a watch is on.</summary>
    public bool Watching { get { lock (_gate) return _watch is not null; } }

    /// <summary>The line just given, and when (seconds since the stage started), for the tests.</summary>
    public (string Said, double At)? LastSaid { get; private set; }

    /// <summary>
    /// A stage has started. Starts a watch if turned on and the car has a learned launch level, or if the car may
    /// still be changed.
    /// </summary>
    public void RunStarted(IRunTracker tracker, RunMeta meta, DateTime startUtc)
    {
        Cancel(); // one watch at a time
        var (enabled, delay) = _options();
        if (!enabled) return;
        delay = Math.Clamp(delay, SpeechLiveLimits.MinDelay, SpeechLiveLimits.MaxDelay);
        var units = _unit();
        LiveLaunchState? Start(RunMeta m)
        {
            var profile = _profileFor(m);
            if (profile?.Launch is not { Ready: true } level) return null;
            return new LiveLaunchState(m, level, delay, units, profile.Driven);
        }
        var state = Start(meta);
        var carMayChange = meta.Game == "dr2" && meta.CarChoices is { Count: > 1 };
        if (state is null && !carMayChange) return; // nothing to say about this car and no choice in sight
        var cancel = new CancellationTokenSource();
        lock (_gate) _watch = cancel;
        _ = Task.Run(async () =>
        {
            try { await Watch(tracker, meta, state, carMayChange ? Start : null, startUtc, cancel.Token); }
            catch (OperationCanceledException) { }
            catch (Exception) { } // a watch that throws ends the watch, never the stage
            finally
            {
                lock (_gate) { if (ReferenceEquals(_watch, cancel)) _watch = null; }
                cancel.Dispose();
            }
        });
    }

    /// <summary>
    /// The stage has ended: the watch stops and a driven line never follows the driver into the next run.
    /// </summary>
    public void RunEnded()
    {
        Cancel();
        _voice.StopLive();
    }

    private void Cancel()
    {
        lock (_gate) { _watch?.Cancel(); _watch = null; }
    }

    // Watches the start, then follows the spoken line until it ends.
    private async Task Watch(IRunTracker tracker, RunMeta meta, LiveLaunchState? state,
                             Func<RunMeta, LiveLaunchState?>? restate, DateTime startUtc, CancellationToken cancel)
    {
        double ClockSeconds() => (DateTime.UtcNow - startUtc).TotalSeconds;
        var car = meta.Car;
        for (; ; )
        {
            await Task.Delay(PollMilliseconds, cancel);
            if (!tracker.Live.Recording) return; // the stage has ended: there is nothing to say
            if (restate is not null && meta.Car != car) // the car was changed: read its own profile
            {
                car = meta.Car;
                state = restate(meta);
            }
            if (state is null) continue;
            var step = state.Step(tracker.FramesSoFar(), ClockSeconds());
            if (step == LiveLaunchStep.GiveUp) return;
            if (step == LiveLaunchStep.Speak) break;
        }
        // The game may have been paused meanwhile.
        if (tracker.Live.Paused || state is null) return;
        LastSaid = (state.Said!, ClockSeconds());
        _voice.SpeakLive(new LiveLaunchLine(state.Said!));
        // While the line plays, stop it if the stage ends or pauses, or the frames jump back (a rewind or a replay).
        var seen = tracker.FramesSoFar().Count;
        while (_voice.LivePlaying)
        {
            await Task.Delay(PollMilliseconds, cancel);
            var live = tracker.Live;
            var frames = tracker.FramesSoFar();
            if (!live.Recording || live.Paused || Reset(frames, seen))
            {
                _voice.StopLive();
                return;
            }
            seen = frames.Count;
        }
    }

    // A rewind or a replay: channel 1 going back by more than 4 between two frames, or a move between two frames
    // of more than 4 m and faster than 100 m/s.
    private static bool Reset(System.Collections.Generic.IReadOnlyList<float[]> frames, int from)
    {
        for (var k = Math.Max(1, from); k < frames.Count; k++)
        {
            var a = frames[k - 1];
            var b = frames[k];
            var dt = Math.Max(0.02, b[(int)Ch.Clock] - a[(int)Ch.Clock]);
            if (a[(int)Ch.Distance] - b[(int)Ch.Distance] > 4) return true;
            var dx = b[(int)Ch.X] - a[(int)Ch.X];
            var dz = b[(int)Ch.Z] - a[(int)Ch.Z];
            if (Math.Sqrt((dx * dx) + (dz * dz)) > Math.Max(4.0, 100.0 * dt)) return true;
        }
        return false;
    }
}
