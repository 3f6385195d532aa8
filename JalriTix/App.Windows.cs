/*
 * Starts and stops the Windows-only parts of App. StartWindows creates a global hotkey for each
 * overlay binding and wheel button slots for them, routes every press through Press, and saves
 * newly bound wheel buttons into the settings. It also starts the ACR shared-memory reader, a 50
 * ms timer feeding the RBR gap block and, when text recognition exists, a 5 s screen-reading
 * timer. Every part it creates goes into _windows so Dispose can tear it down. StartRecording runs
 * at a run's start and StopRecording at its end, joining the video to a kept run or deleting it.
 * ShownSpeech prints what would be said when there is no voice.
 */
using System.Runtime.Versioning;
using JalriTix.Core.Games;
using JalriTix.Core.Games.Acr;
using JalriTix.Core.Games.Dr2;
using JalriTix.Core.Games.Rbr;
using JalriTix.Core.Games.Wrc;
using JalriTix.Core.Overlay;
using JalriTix.Core.Screen;
using JalriTix.Core.Speech;
using JalriTix.Core.Telemetry;
using JalriTix.Core.Video;
using JalriTix.Win;

namespace JalriTix;

// The parts that only run on Windows: voice, hotkeys, wheel buttons, screen reading, recording, ACR's shared memory
// and the RBR gap block.
public sealed partial class App
{
    /// <summary>
    /// One hotkey per binding name, filled only by StartWindows, so it stays empty off Windows.
    /// </summary>
    public Dictionary<string, GlobalHotkey> Hotkeys { get; } = new();
    public WheelButtons? Wheel { get; private set; }
    /// <summary>
    /// Holds the Open, Next and Select slots; the Speech binding is Wheel itself and never appears
    /// here.
    /// </summary>
    public Dictionary<string, WheelButtons.WheelSlot> WheelSlots { get; } = new();
    /// <summary>
    /// Set by StartRecording and taken back to null by StopRecording, which swaps it out
    /// atomically.
    /// </summary>
    private WindowsRecording? _recording;
    /// <summary>
    /// The run's start time, the zero point that VideoOffset is measured from.
    /// </summary>
    private DateTime _recordingStart;
    private WindowsScreenWatcher? _screens;
    private ScreenOcr? _ocr;

    /// <summary>What each binding does when its hotkey or wheel button is pressed.</summary>
    public void Press(string binding, OverlayOpenedBy by = OverlayOpenedBy.Keyboard)
    {
        // A binding name with no case here falls through and does nothing; only Open uses how the
        // overlay was opened.
        switch (binding)
        {
            case OverlayBindings.Speech: Voice.Toggle(); break;
            case OverlayBindings.Open: Overlay.Toggle(by); break;
            case OverlayBindings.Next: Overlay.Next(); break;
            case OverlayBindings.Select: Overlay.Select(); break;
        }
    }

    /// <summary>Each binding's wheel button, for the conflict check.</summary>
    [SupportedOSPlatform("windows")]
    public Dictionary<string, WheelBinding?> WheelBindings()
    {
        // Speech is added from Wheel because it is not a slot, so the result covers all four
        // bindings for OverlayBindings.WheelRefused.
        var taken = WheelSlots.ToDictionary(s => s.Key, s => (WheelBinding?)s.Value.Binding);
        if (Wheel is not null) taken[OverlayBindings.Speech] = Wheel.Binding;
        return taken;
    }

    /// <summary>
    /// Off Windows the fallback prints through _print, so the spoken text gets the same spelling
    /// pass as other output.
    /// </summary>
    private ISpeechOutput DefaultSpeech() => OperatingSystem.IsWindows() ? new WindowsSpeech() : new ShownSpeech(_print);

    [SupportedOSPlatform("windows")]
    private void StartWindows()
    {
        // A missing voice is only listed in NotRunning; startup goes on, and a saved VoiceId is
        // kept, the default filling in only when none was saved.
        if (WindowsSpeech.Voices().Count == 0) NotRunning.Add(("Windows voice", WindowsSpeech.NoVoices));
        Settings.VoiceId ??= WindowsSpeech.DefaultVoiceId;
        foreach (var binding in new[] { OverlayBindings.Speech, OverlayBindings.Open, OverlayBindings.Next, OverlayBindings.Select })
        {
            // The foreach variable is a fresh variable each iteration, so each hotkey's handler
            // reports its own binding.
            var hotkey = new GlobalHotkey();
            hotkey.Pressed += () => Press(binding);
            if (Settings.Hotkeys.TryGetValue(binding, out var keys)) hotkey.Set(keys, adopt: true);
            Hotkeys[binding] = hotkey;
            _windows.Add(hotkey);
        }
        // Refuse checks a newly chosen button against every current binding, so one wheel button
        // cannot serve two bindings.
        Wheel = new WheelButtons(() => StageInProgress)
        {
            Refuse = (slot, button) => OverlayBindings.WheelRefused(slot, button, WheelBindings()),
        };
        _windows.Add(Wheel);
        Wheel.Pressed += () => Press(OverlayBindings.Speech, OverlayOpenedBy.Wheel);
        // Bound events persist the button through Remember, which changes and saves settings under
        // one lock.
        Wheel.Bound += button => Remember(s => s.WheelButtons[OverlayBindings.Speech] = button);
        if (Settings.WheelButtons.TryGetValue(OverlayBindings.Speech, out var speechButton)) Wheel.Bind(speechButton);
        foreach (var binding in new[] { OverlayBindings.Open, OverlayBindings.Next, OverlayBindings.Select })
        {
            var slot = Wheel.AddSlot(binding, () => StageInProgress);
            slot.Pressed += () => Press(binding, OverlayOpenedBy.Wheel);
            slot.Bound += button => Remember(s => s.WheelButtons[binding] = button);
            if (Settings.WheelButtons.TryGetValue(binding, out var button)) slot.Bind(button);
            WheelSlots[binding] = slot;
        }
        WindowsRecording.Problem += problem => _print("Recording: " + problem);

        // The reader is handed a GameRunning check for ACR and the ACR capture that App also
        // disposes.
        var reader = new AcrReader(Acr, () => GameRunning(GameCatalog.Acr), _acrCapture);
        reader.Start();
        _windows.Add(reader);
        var block = new RbrGapBlock();
        _windows.Add(block);
        // Runs from the start and every 50 ms; Guard catches an exception from drawing so it is
        // saved as a crash and printed rather than escaping the timer thread. A null LastGap is
        // written as 0.
        var gapTimer = new Timer(_ => Guard("RBR live gap", () =>
        {
            var (show, text) = RbrGap.Draw();
            block.Write(show, text, 0.5f, 0.1f, (float)(RbrGap.LastGap ?? 0));
        }), null, TimeSpan.Zero, TimeSpan.FromMilliseconds(50));
        _windows.Add(gapTimer);

        // A null result leaves _ocr null and creates no screen timer, which is why WatchScreens
        // may take _ocr as non-null.
        _ocr = ScreenOcr.Create();
        if (_ocr is null) NotRunning.Add(("screen reading", "Windows has no text recognition language installed."));
        else
        {
            var screenTimer = new Timer(_ => Guard("screen reading", WatchScreens), null, TimeSpan.Zero, TimeSpan.FromSeconds(5));
            _windows.Add(screenTimer);
        }
    }

    /// <summary>Reads the screens of the game in front while no stage is being driven.</summary>
    [SupportedOSPlatform("windows")]
    private void WatchScreens()
    {
        // The game in front is the catalog game whose process name matches the foreground window's
        // process.
        var game = GameCatalog.All.FirstOrDefault(g => ForegroundWindow.ProcessName(ForegroundWindow.Get()) == g.ProcessName);
        // The live watcher is kept while it runs, a game is in front, its target has a process id
        // and no stage is driven; otherwise it is disposed and, if possible, started afresh.
        if (_screens is { HasExited: false } && game is not null && _screens.Target.ProcessId != 0 && !StageInProgress) return;
        _screens?.Dispose();
        _screens = null;
        // Nothing is watched during a stage, with no catalog game in front, or when no capture
        // target exists for it.
        if (game is null || StageInProgress || CaptureTarget.ForProcess(game.ProcessName) is not { } target) return;
        // Parsed screens go to the matching setup capture stamped with the current time; a game
        // without a case here is read but not parsed.
        _screens = WindowsScreenWatcher.Start(target, _ocr!, (text, gray, _) =>
        {
            var now = DateTime.UtcNow;
            switch (game.Id)
            {
                case GameCatalog.Wrc: WrcSetup.Observe(WrcScreenParser.Parse(text, gray), now); break;
                case GameCatalog.Acr: AcrSetup.Observe(AcrScreenParser.Parse(text), now); break;
                case GameCatalog.Dr2: Dr2Setup.Observe(Dr2ScreenParser.Parse(text, gray), now); break;
            }
            return Task.CompletedTask;
        });
    }

    [SupportedOSPlatform("windows")]
    private void StartRecording(string game, RunMeta meta, DateTime startUtc)
    {
        // Recording needs video turned on, a known game and a capture target for its process.
        if (!Settings.Video || GameCatalog.Find(game) is not { } info) return;
        if (CaptureTarget.ForProcess(info.ProcessName) is not { } target) return;
        var path = Path.Combine(Store.VideoDirectory, meta.Id + ".mp4");
        _recording = WindowsRecording.Start(target, path, Settings.VideoSound, VideoSizes.Of(Settings.VideoSize));
        _recordingStart = startUtc;
        // A capture that failed to start is only reported; StopRecording later finds null and
        // returns.
        if (_recording is null) _print("The stage is not being recorded: the capture did not start.");
    }

    /// <summary>Stops the stage's video and joins it to the run; a run that was not kept loses its video.</summary>
    [SupportedOSPlatform("windows")]
    private void StopRecording(RunMeta? meta)
    {
        // Interlocked.Exchange hands the recording to exactly one caller, so a second stop returns
        // at once.
        if (Interlocked.Exchange(ref _recording, null) is not { } recording) return;
        // Waits for the stop so the file is finished before it is checked, joined or deleted.
        recording.StopAsync().GetAwaiter().GetResult();
        if (recording.LastError.Length > 0) _print("Recording: " + recording.LastError);
        if (recording.FellBack) _print("Recording: " + VideoSizes.FellBackLine(recording.Size));
        // A discarded run passes null meta, so its video is deleted; a failed delete is ignored.
        if (meta is null || !File.Exists(recording.FilePath))
        {
            try { File.Delete(recording.FilePath); } catch (IOException) { }
            return;
        }
        meta.VideoFile = Path.GetFileName(recording.FilePath);
        // The offset is the capture's own start minus the run's start: a run at 10:00:00.0 with
        // capture at 10:00:00.4 gives 0.4 s; with no capture start it is 0.
        meta.VideoOffset = ((recording.StartUtc ?? _recordingStart) - _recordingStart).TotalSeconds;
    }
}

/// <summary>Off Windows there is no voice: what would be said is shown.</summary>
public sealed class ShownSpeech(Action<string> print) : ISpeechOutput
{
    /// <summary>The last pieces given to say.</summary>
    public IReadOnlyList<string> LastSaid { get; private set; } = [];

    /// <summary>
    /// Options and cancel are ignored and the task is already complete when returned.
    /// </summary>
    public Task SpeakAsync(IReadOnlyList<string> pieces, SpeechOptions options, CancellationToken cancel)
    {
        LastSaid = pieces;
        print("(voice) " + string.Join(" ", pieces));
        return Task.CompletedTask;
    }
}
