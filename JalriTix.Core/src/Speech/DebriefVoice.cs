using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using JalriTix.Core.Telemetry;

namespace JalriTix.Core.Speech;

/// <summary>
/// Makes Codriver speak aloud. It holds the rule that means you can get out of difficult situations
/// by clicking the Codriver button and nothing else:
///   - Clicking Codriver while it is talking stops it.
///   - While a stage is live, starting Codriver is refused.
///   - If Codriver was started it will automatically stop when you start/stop/pause/restart a stage.
///
/// One thing talks at a time. Starting anything while something is still talking stops that first.
/// </summary>
public sealed class DebriefVoice
{
    private readonly ISpeechOutput _output;
    private readonly Func<bool> _stageInProgress;
    private readonly Func<SpeechOptions> _options;
    private readonly Func<string, SpokenDebriefText?> _textOf;
    private readonly object _gate = new();
    private Session? _current;

    /// <param name="output">Speaks a line and gives back to you when done speaking.</param>
    /// <param name="stageInProgress">True while a stage is live.</param>
    /// <param name="options">The speaking voice and its settings.</param>
    /// <param name="textOf">The wording of a saved run, from what it knows of it. <see langword="null"/> if the run is gone.</param>
    public DebriefVoice(ISpeechOutput output, Func<bool> stageInProgress, Func<SpeechOptions> options,
                        Func<string, SpokenDebriefText?> textOf)
    {
        this._output = output;
        this._stageInProgress = stageInProgress;
        this._options = options;
        this._textOf = textOf;
    }

    /// <summary>True while something is speaking.</summary>
    public bool Speaking { get { lock (_gate) return _current is not null; } }

    /// <summary>
    /// The run being spoken, or <see langword="null"/> while the sample line is being. Lets the button look lit on its own
    /// card, and only there.
    /// </summary>
    public string? RunId { get { lock (_gate) return _current?.RunId; } }

    /// <summary>The reason the last attempt could not be spoken, or <see langword="null"/> when it could.
    /// Read after <see cref="Running"/> has finished.</summary>
    public string? Problem { get; private set; }

    /// <summary>
    /// The attempt to speak that is on its way, or already done (at once when there is nothing to speak). Kept
    /// hold of so as to wait on it, and the tests wait on it.
    /// </summary>
    public Task Running
    {
        get { lock (_gate) return _current?.Task ?? Task.CompletedTask; }
    }

    /// <summary>True while the live launch line is being spoken. Lets the panel's own button show what is
    /// happening.</summary>
    public bool LivePlaying { get { lock (_gate) return _current is { Live: true }; } }

    /// <summary>
    /// Speaks one of the launch's own spoken lines (<see cref="LiveLaunchState"/> decides the line), stopping
    /// whatever else is being spoken first.
    /// </summary>
    public SpeakResult SpeakLive(LiveLaunchLine line)
    {
        lock (_gate)
        {
            Start(null, false, line.Said);
            return SpeakResult.Started;
        }
    }

    /// <summary>Stops the live line if one is playing. A driven line never survives its run.</summary>
    public void StopLive() { lock (_gate) { if (_current is { Live: true }) StopLocked(); } }

    /// <summary>The Codriver button: stops, or starts, or is refused.</summary>
    public SpeakResult Toggle()
    {
        lock (_gate)
        {
            if (_stageInProgress()) // never over a live stage
            {
                // Only the live launch line can be stopped over a stage.
                if (_current is { Live: true })
                {
                    StopLocked();
                    return SpeakResult.Stopped;
                }
                return SpeakResult.Stage;
            }
            if (_current is not null)
            {
                StopLocked();
                return SpeakResult.Stopped;
            }
            Start(null, false);
            return SpeakResult.Started;
        }
    }

    /// <summary>"Speak" on one run's card. Refused over a live stage; pressed again on the same run, it stops.</summary>
    public SpeakResult Play(string runId)
    {
        lock (_gate)
        {
            if (_stageInProgress()) return SpeakResult.Stage;
            if (_current is { Sample: false } cur && cur.RunId == runId) // this run's own, so this press is stop
            {
                StopLocked();
                return SpeakResult.Stopped;
            }
            Start(runId, false);
            return SpeakResult.Started;
        }
    }

    /// <summary>The setup page's button for the sample line.</summary>
    public SpeakResult PlaySample()
    {
        lock (_gate)
        {
            if (_stageInProgress()) return SpeakResult.Stage;
            Start(null, true);
            return SpeakResult.Started;
        }
    }

    /// <summary>
    /// After a run is saved, if turned on: starts one debrief for it, stopping whatever else is speaking.
    /// </summary>
    public SpeakResult RunSaved(string runId, bool autoPlay)
    {
        if (!autoPlay) return SpeakResult.Stopped;
        lock (_gate)
        {
            if (_stageInProgress()) return SpeakResult.Stage;
            Start(runId, false);
            return SpeakResult.Started;
        }
    }

    /// <summary>
    /// A stage has started: whatever is speaking stops.
    /// </summary>
    public void StageStarted() => Stop();

    /// <summary>Stops whatever is speaking. Called on stop, and on pause and resume, since a new recording has started.</summary>
    public void Stop()
    {
        lock (_gate) StopLocked();
    }

    private void StopLocked()
    {
        if (_current is null) return;
        _current.Cancel.Cancel();
        _current = null;
    }

    // What is speaking now, and how to stop it.
    private sealed record Session(string? RunId, bool Sample, CancellationTokenSource Cancel, Task Task, bool Live = false);

    private void Start(string? runId, bool sample, string? live = null)
    {
        StopLocked();
        var cancel = new CancellationTokenSource();
        var started = new TaskCompletionSource();
        var task = Task.Run(async () =>
        {
            // Held back until _current is set, so an attempt that ends at once still clears its own session.
            await started.Task;
            IReadOnlyList<string> lines;
            try
            {
                if (live is not null)
                {
                    lines = new[] { live };
                }
                else if (sample)
                {
                    lines = new[] { SpokenText.Say("This is how your debrief will sound after each run.") };
                }
                else
                {
                    if (_textOf(runId!) is not { } text)
                    {
                        // The run is gone: nothing to say.
                        return;
                    }
                    lock (_gate)
                    {
                        // Started without a run: the session takes the run being spoken.
                        if (_current is { } cur && ReferenceEquals(cur.Cancel, cancel) && cur.RunId is null)
                            _current = cur with { RunId = text.RunId };
                    }
                    lines = text.Parts.Select(p => p.Said).Where(p => p.Length > 0).ToList();
                }
                // Stopped meanwhile, a stage has started, or nothing to say: stop quietly.
                if (cancel.IsCancellationRequested || (live is null && _stageInProgress()) || lines.Count == 0)
                {
                    return;
                }
                await _output.SpeakAsync(lines, _options(), cancel.Token);
                Problem = null;
            }
            catch (OperationCanceledException) { }
            catch (SpeechUnavailableException e) { Problem = e.Message; }
            catch (Exception e) { Problem = "The debrief could not be spoken: " + e.Message; }
            finally
            {
                lock (_gate)
                {
                    // Only clear the session if it is still this one.
                    if (ReferenceEquals(_current?.Cancel, cancel)) _current = null;
                }
                cancel.Dispose();
            }
        });
        _current = new Session(runId, sample, cancel, task, live is not null);
        started.SetResult();
    }
}
