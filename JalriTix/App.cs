/*
 * Builds the program for one data folder: the constructor loads settings and the run store, hooks
 * crash capture, creates the four trackers, captures, voice and overlay, subscribes to each
 * tracker's start, complete and discard events and starts the telemetry listeners. Tracker events
 * lead to OnRunStarted, OnRunCompleted and OnRunDiscarded, which bracket video recording, add the
 * ACR penalty and screen-read setup, save the run, print its review and hand it to the voice. A
 * one-second Tick drives the time-based trackers, overlay, update checks, profile statistics and
 * pre-stage briefing, and notices closed games. Guard turns exceptions in this work into saved
 * crashes and printed errors.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using JalriTix.Core.Analysis;
using JalriTix.Core.Crash;
using JalriTix.Core.Games;
using JalriTix.Core.Games.Acr;
using JalriTix.Core.Games.Dr2;
using JalriTix.Core.Games.Rbr;
using JalriTix.Core.Games.Wrc;
using JalriTix.Core.Knowledge;
using JalriTix.Core.Online;
using JalriTix.Core.Overlay;
using JalriTix.Core.Speech;
using JalriTix.Core.Survey;
using JalriTix.Core.Telemetry;
using JalriTix.Core.Text;
using JalriTix.Core.Versioning;
using JalriTix.Win;

namespace JalriTix;

/// <summary>How the program was started.</summary>
public sealed record AppOptions
{
    /// <summary>
    /// Created by the constructor if missing; settings, runs, notes, crashes and captures all live
    /// under it.
    /// </summary>
    public required string DataFolder { get; init; }
    /// <summary>
    /// Defaults to the operating system's user name.
    /// </summary>
    public string Driver { get; init; } = Environment.UserName;
    public UnitSystem Units { get; init; } = UnitSystem.Metric;
    /// <summary>EA WRC's telemetry folder (holds config.json, udp/ and readme/ids.json).</summary>
    public string? WrcFolder { get; init; }
    public string? RbrFolder { get; init; }
    /// <summary>Assetto Corsa Rally's save file, for the penalty of a finished stage.</summary>
    public string? AcrSave { get; init; }
    /// <summary>Assetto Corsa Rally's GameUserSettings.ini, for borderless.</summary>
    public string? AcrConfig { get; init; }
    /// <summary>The address of the server that takes crash reports, survey answers and profile stats and serves updates.</summary>
    public string? Server { get; init; }
    /// <summary>
    /// The default ports come from each listener; DiRT Rally 2.0 has no listener type here, so its
    /// default is written out below.
    /// </summary>
    public int WrcPort { get; init; } = WrcListener.DefaultUpdatePort;
    public int WrcEventPort { get; init; } = WrcListener.DefaultEventPort;
    public int RbrPort { get; init; } = RbrListener.DefaultPort;
    /// <summary>DiRT Rally 2.0's own telemetry port.</summary>
    public int Dr2Port { get; init; } = 20777;
}

/// <summary>
/// Creates every part of the program for one data folder and joins them: the four games' trackers to the run store,
/// the review and the voice; the overlay, hotkeys, wheel buttons, screen reading and recording on Windows.
/// </summary>
public sealed partial class App : IDisposable
{
    /// <summary>
    /// Sent to the server, stamped on crash reports and compared with the feed in CheckForUpdate,
    /// so it has to parse as a SemVersion.
    /// </summary>
    public const string Version = "1.0.0";

    public AppOptions Options { get; }
    public UnitSystem Units => Options.Units;
    public RunStore Store { get; }
    public Settings Settings { get; }
    public WrcRunTracker Wrc { get; }
    public Dr2RunTracker Dr2 { get; }
    public RbrRunTracker Rbr { get; }
    public AcrRunTracker Acr { get; }
    public IReadOnlyList<IRunTracker> Trackers { get; }
    public DebriefVoice Voice { get; }
    public LiveLaunch LiveLaunch { get; }
    public OverlayController Overlay { get; }
    public SlipProfileService Profiles { get; }
    /// <summary>
    /// Tick feeds it the live stage state and decides nothing itself; BriefingFor builds the text
    /// it is given.
    /// </summary>
    public BriefingGate Briefing { get; } = new();
    public CrashStore Crashes { get; }
    public RbrGapFeed RbrGap { get; }
    public WrcSetupCapture WrcSetup { get; } = new();
    public AcrSetupCapture AcrSetup { get; } = new();
    /// <summary>
    /// DiRT Rally 2.0 shares ACR's capture type; JoinScreens picks this one for Dr2 runs.
    /// </summary>
    public AcrSetupCapture Dr2Setup { get; } = new();
    public ServerLink Server { get; }
    public CrashSender CrashSender { get; }
    public ProfileStatsSender ProfileStatsSender { get; }
    public KnowledgeBase Knowledge { get; }
    /// <summary>The articles that come with the program, their figures in its figures folder.</summary>
    public static string ArticlesFolder => Path.Combine(AppContext.BaseDirectory, "articles");
    /// <summary>
    /// Made with the start time; Tick asks IsDue and marks each check Completed.
    /// </summary>
    private readonly UpdateSchedule _updates = new(DateTime.UtcNow);
    /// <summary>
    /// The briefing last printed; a reference comparison stops Tick printing the same briefing
    /// every second.
    /// </summary>
    private StageBriefing? _briefed;

    /// <summary>Parts that are not running, and why.</summary>
    public List<(string Part, string Why)> NotRunning { get; } = new();

    /// <summary>
    /// Passes every line through Spelling.Show before the caller's print.
    /// </summary>
    private readonly Action<string> _print;
    private readonly string _settingsPath;
    private readonly WrcListener _wrcListener;
    private readonly RbrListener _rbrListener;
    private readonly UdpClient? _dr2Socket;
    private readonly CancellationTokenSource _stop = new();
    private readonly Timer _tick;
    private readonly RbrCapture _rbrCapture;
    private readonly AcrCapture _acrCapture;
    private readonly CrashContext _crashContext;
    /// <summary>
    /// Serialises Store.Save, since run events arrive from listener threads and timers.
    /// </summary>
    private readonly object _saving = new();
    /// <summary>
    /// Ids of games seen running on earlier ticks; a game that leaves this set has closed.
    /// </summary>
    private readonly HashSet<string> _running = new();
    /// <summary>
    /// Windows-only parts, disposed in reverse order of creation.
    /// </summary>
    private readonly List<IDisposable> _windows = new();

    public App(AppOptions options, Action<string> print, ISpeechOutput? speech = null)
    {
        Options = options;
        _print = line => print(Spelling.Show(line));
        // The folder must exist before settings load and the run store is opened under it.
        Directory.CreateDirectory(options.DataFolder);
        _settingsPath = Path.Combine(options.DataFolder, "settings.json");
        Settings = Settings.Load(_settingsPath);
        Store = new RunStore(Path.Combine(options.DataFolder, "runs"));
        if (Settings.VideoFolder is { } videos) Store.UseVideoFolders(videos, Settings.EarlierVideoFolders);
        Server = new ServerLink(options.Server, Version, options.Driver);
        Knowledge = new KnowledgeBase(ArticlesFolder, Path.Combine(options.DataFolder, "notes"));

        Crashes = CrashStore.InDataFolder(options.DataFolder);
        // The Stage callback is read when a crash is recorded, so each report carries the stage
        // state of that moment.
        _crashContext = new CrashContext(CrashScrubber.ForThisPc(), Environment.TickCount64)
        {
            AppVersion = Version, Channel = Settings.Channel, Stage = () => (StageInProgress, ActiveGame ?? ""),
        };
        // Hooked before the trackers, listeners and timers start, so crashes on their threads are
        // saved.
        AppDomain.CurrentDomain.UnhandledException += OnUnhandled;
        TaskScheduler.UnobservedTaskException += OnUnobserved;
        // Old reports are pruned once at start, measured against the current time.
        Crashes.Prune(DateTime.UtcNow);
        CrashSender = new CrashSender(Crashes, Server.PostCrash, () => StageInProgress);
        ProfileStatsSender = new ProfileStatsSender(options.DataFolder, now => ProfileStats.Build(Store.List(), Version, now),
            Server.PutProfileStats, Server.DeleteProfileStats, () => StageInProgress);
        // Every change to the store tells the stats sender, which Tick later steps.
        Store.Changed += ProfileStatsSender.RunsChanged;

        // The four games.
        Wrc = new WrcRunTracker(WrcPacketLayout.Default(), WrcIds.Load(options.WrcFolder ?? WrcIds.DefaultTelemetryDirectory), () => Options.Driver);
        // DR2's car choice is looked up by signature in saved settings; CarDecided below writes
        // new choices back.
        Dr2 = new Dr2RunTracker(() => Options.Driver, signature => Settings.CarChoices.GetValueOrDefault(signature));
        Rbr = new RbrRunTracker(new RbrNames(() => Options.RbrFolder), () => Options.Driver,
            id => RbrPacenotes.Read(Options.RbrFolder, id));
        Acr = new AcrRunTracker(() => Options.Driver);
        Trackers = [Wrc, Dr2, Rbr, Acr];
        // Saved axes are restored before any listener starts, so the first packets use them.
        if (Settings.Axes.TryGetValue("dr2", out var dr2Axes)) Dr2.Axes = dr2Axes;
        if (Settings.Axes.TryGetValue("acr", out var acrAxes)) Acr.Axes = acrAxes;
        Dr2.CarDecided += (signature, car) => Remember(s => s.CarChoices[signature] = car);
        Dr2.AxesLearned += axes => Remember(s => s.Axes["dr2"] = axes);
        Acr.AxesLearned += axes => Remember(s => s.Axes["acr"] = axes);

        var captures = Path.Combine(options.DataFolder, "captures");
        Directory.CreateDirectory(captures);
        _rbrCapture = new RbrCapture(captures);
        _acrCapture = new AcrCapture(captures);
        // RBR packets are copied into its capture as they arrive; discarded RBR and ACR runs drop
        // their captures.
        Rbr.PacketSeen += _rbrCapture.OnPacket;
        Rbr.RunDiscarded += _rbrCapture.Discard;
        Acr.RunDiscarded += _acrCapture.Discard;
        // The gap feed gets BestReference as the way to find its reference run.
        RbrGap = new RbrGapFeed(Rbr, BestReference, () => Settings.RbrGap);

        // What follows a run: the voice, the live launch call-out, the overlay and the analysis.
        Voice = new DebriefVoice(speech ?? DefaultSpeech(), () => StageInProgress,
            () => new SpeechOptions(Settings.VoiceId ?? "", 1, 1), SpokenTextOf);
        Profiles = SlipProfileService.For(Store, () => StageInProgress);
        LiveLaunch = new LiveLaunch(Voice, () => (Settings.LiveLaunch, Settings.LiveLaunchDelay), Profiles.For, () => Units);
        Overlay = new OverlayController(new ConsoleOverlay(print, this), () => StageInProgress, () => Settings.OverlayCorner);
        foreach (var tracker in Trackers)
        {
            // Each handler captures its own tracker and runs inside Guard, so one game's failure
            // is saved and printed without stopping the others.
            tracker.RunStarted += (meta, startUtc) => Guard("run start", () => OnRunStarted(tracker, meta, startUtc));
            tracker.RunCompleted += run => Guard("run end", () => OnRunCompleted(tracker, run));
            tracker.RunDiscarded += id => Guard("run discarded", () => OnRunDiscarded(tracker, id));
        }

        _wrcListener = new WrcListener(Wrc, options.WrcPort, options.WrcEventPort);
        _wrcListener.Start();
        // A listener that could not start is listed in NotRunning instead of stopping startup.
        if (_wrcListener.Error is { } wrcError) NotRunning.Add(("EA WRC telemetry", wrcError));
        _rbrListener = new RbrListener(Rbr, options.RbrPort);
        _rbrListener.Start();
        if (_rbrListener.Error is { } rbrError) NotRunning.Add(("Richard Burns Rally telemetry", rbrError));
        try
        {
            // The socket listens on loopback only, with a 4 MiB receive buffer (1 << 22 =
            // 4,194,304 bytes); its receive loop runs on the thread pool until _stop is cancelled.
            _dr2Socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, options.Dr2Port)) { Client = { ReceiveBufferSize = 1 << 22 } };
            _ = Task.Run(() => ReceiveDr2(_dr2Socket, _stop.Token));
        }
        catch (SocketException ex) { NotRunning.Add(("DiRT Rally 2.0 telemetry", $"Could not listen on UDP port {options.Dr2Port}: {ex.Message}")); }
        // First tick after one second, then every second, each inside Guard.
        _tick = new Timer(_ => Guard("tick", Tick), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
        // The first refresh is started without waiting for it.
        _ = Profiles.Refresh();

        if (OperatingSystem.IsWindows()) StartWindows();
        else
        {
            const string why = "needs Windows";
            foreach (var part in new[] { "Windows voice", "hotkeys", "wheel buttons", "screen reading", "video recording",
                         "Assetto Corsa Rally shared memory", "RBR live gap block" })
                NotRunning.Add((part, why));
            print("No voice off Windows: what the voice would say is shown as text.");
        }
        // The survey and profile-stats prompts are printed only when their rules say so at
        // startup.
        if (SurveyRules.CardShown(SurveyStore.InDataFolder(options.DataFolder).Value, DateTime.UtcNow))
            _print("A two-minute survey helps shape the coach: survey questions, then survey answer, or survey not-now.");
        if (ProfileStatsOffer.Shown(options.Server is not null, Settings.ProfileStats, Settings.ProfileStatsAnswered, StageInProgress))
            _print("Show your stage statistics on your online profile? profile-stats on, or profile-stats off.");
    }

    /// <summary>True while a stage is being recorded in any game.</summary>
    public bool StageInProgress => Trackers.Any(t => t.Live.Recording);

    /// <summary>The game being driven, or null.</summary>
    public string? ActiveGame => Trackers.FirstOrDefault(t => t.Live.Recording)?.Game;

    /// <summary>The last run saved, for the voice and the commands that take no run id.</summary>
    public string? LastSavedId { get; private set; }

    /// <summary>
    /// Raised after the run is saved, printed and handed to the voice.
    /// </summary>
    public event Action<RunMeta>? RunSaved;

    private void Remember(Action<Settings> change)
    {
        // Locking Settings keeps concurrent callbacks from interleaving changes and file writes.
        lock (Settings) { change(Settings); Settings.Save(_settingsPath); }
    }

    /// <summary>
    /// An empty change simply writes the current settings under the same lock.
    /// </summary>
    public void SaveSettings() => Remember(_ => { });

    private void Guard(string where, Action action)
    {
        try { action(); }
        catch (Exception ex) { Crashed(where, ex); _print($"Error in {where}: {ex.Message}"); }
    }

    private void OnUnhandled(object? sender, UnhandledExceptionEventArgs e)
    {
        // An ExceptionObject that is not an Exception is not recorded.
        if (e.ExceptionObject is Exception ex) Crashed("unhandled", ex);
    }

    private void OnUnobserved(object? sender, UnobservedTaskExceptionEventArgs e) => Crashed("task", e.Exception);

    public void Crashed(string source, Exception ex)
    {
        // The tick count goes in with the time; any failure while saving is swallowed.
        try { Crashes.TrySave(_crashContext.FromException(source, ex, DateTime.UtcNow, Environment.TickCount64)); }
        catch (Exception) { } // a crash report never makes a second crash
    }

    /// <summary>
    /// Ends on cancellation or a disposed socket; other socket errors are skipped and receiving
    /// goes on.
    /// </summary>
    private async Task ReceiveDr2(UdpClient socket, CancellationToken stop)
    {
        while (!stop.IsCancellationRequested)
        {
            try
            {
                var result = await socket.ReceiveAsync(stop);
                Dr2.Handle(result.Buffer, DateTime.UtcNow);
            }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException) { break; }
            catch (SocketException) { }
        }
    }

    private void Tick()
    {
        var now = DateTime.UtcNow;
        Dr2.Tick(now);
        Acr.Tick(now);
        Overlay.Tick();
        // The first tracker at a stage start is used, else WRC's live state, as input for the
        // briefing.
        var live = Trackers.Select(t => t.Live).FirstOrDefault(l => l.AtStart) ?? Wrc.Live;
        // Marked completed before the check runs, so the next tick does not start another; only a
        // "Version ..." result, a newer version, is printed, and failures stay silent.
        if (Options.Server is not null && _updates.IsDue(now, StageInProgress))
        {
            _updates.Completed(now);
            _ = CheckForUpdate().ContinueWith(t => { if (t.IsCompletedSuccessfully && t.Result.StartsWith("Version")) _print(t.Result); });
        }
        // Sends the profile's statistics when they change, or their removal once turned off.
        if (Options.Server is not null)
            _ = ProfileStatsSender.StepAsync(Settings.ProfileStats).ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
        // BriefingFor is called only when the gate asks for a new briefing.
        Briefing.Update(live, Settings.Briefing, (l, _) => BriefingFor(l.Game, l.StageKey, l.Car, l.Stage));
        if (Briefing.Current is { } briefing && !ReferenceEquals(briefing, _briefed))
        {
            _briefed = briefing;
            _print(string.Join(Environment.NewLine, briefing.Lines.Select(l => l.Text).Prepend($"Before {briefing.Title}:")));
        }
        // A game that was running and is gone has ended its stage.
        foreach (var game in GameCatalog.All)
        {
            // A game that was running and no longer is counts as closed once, because Remove
            // succeeds only the first time.
            var running = GameRunning(game.Id);
            if (running) _running.Add(game.Id);
            else if (_running.Remove(game.Id))
            {
                // WRC is not told of a close; only RBR, DR2 and ACR are.
                if (game.Id == GameCatalog.Rbr) Rbr.GameClosed();
                else if (game.Id == GameCatalog.Dr2) Dr2.GameClosed();
                else if (game.Id == GameCatalog.Acr) Acr.GameClosed();
            }
        }
    }

    /// <summary>Whether the channel followed has a newer version than this one.</summary>
    public async Task<string> CheckForUpdate()
    {
        if (Options.Server is null) return "No server is set: start with --server <url>.";
        var channel = ReleaseChannels.Follow(Settings.Channel, null).Follow;
        // Feed entries that do not parse are dropped; with none left, Max gives null and the
        // newest-version reply is used.
        var versions = ReleaseChecks.FeedVersions(await Server.Feed(channel, CancellationToken.None))
            .Select(v => SemVersion.TryParse(v, out var s) ? s : null).OfType<SemVersion>().ToList();
        var newest = versions.Max();
        // An equal version counts as newest: only a strictly greater one is reported as out.
        return newest is not null && newest.CompareTo(SemVersion.Parse(Version)) > 0
            ? $"Version {newest} is out on the {channel} channel (this is {Version})."
            : $"This is the newest version on the {channel} channel ({Version}).";
    }

    public static bool GameRunning(string game)
    {
        if (GameCatalog.Find(game) is not { } info) return false;
        var processes = Process.GetProcessesByName(info.ProcessName);
        // The processes are disposed at once; only their count is used.
        foreach (var p in processes) p.Dispose();
        return processes.Length > 0;
    }

    private void OnRunStarted(IRunTracker tracker, RunMeta meta, DateTime startUtc)
    {
        Voice.StageStarted();
        Overlay.StageStarted();
        LiveLaunch.RunStarted(tracker, meta, startUtc);
        // Recording starts only on Windows and only when StartRecording's checks pass.
        if (OperatingSystem.IsWindows()) StartRecording(tracker.Game, meta, startUtc);
        _print($"Recording {GameCatalog.NameOf(meta.Game)}: {Title(meta)} in the {meta.Car}.");
    }

    private void OnRunCompleted(IRunTracker tracker, Run run)
    {
        LiveLaunch.RunEnded();
        var meta = run.Meta;
        if (OperatingSystem.IsWindows()) StopRecording(meta);
        // The penalty is read from the ACR save file only for finished ACR runs when that file
        // exists; a found penalty replaces the run's value.
        if (meta.Game == GameCatalog.Acr && meta.Finished && File.Exists(Options.AcrSave ?? AcrResults.DefaultSavePath))
        {
            var penalty = AcrResults.FindPenalty(File.ReadAllBytes(Options.AcrSave ?? AcrResults.DefaultSavePath), meta.TimeSeconds, meta.Car);
            if (penalty is { } p) meta.PenaltySeconds = p;
        }
        // Screens are joined and the video stopped before saving, so the stored run holds its
        // setup, conditions and video link.
        JoinScreens(meta);
        // LastSavedId is set after the save, so the voice never asks for a run id not yet stored.
        lock (_saving) Store.Save(run);
        LastSavedId = meta.Id;
        _print($"Saved {Describe(meta)}");
        _print(ReviewText(run));
        Voice.RunSaved(meta.Id, Settings.SpeakAfterRun);
        RunSaved?.Invoke(meta);
        _ = Profiles.Refresh();
    }

    private void OnRunDiscarded(IRunTracker tracker, string runId)
    {
        LiveLaunch.RunEnded();
        // Null meta makes StopRecording delete the video of a run that was not kept.
        if (OperatingSystem.IsWindows()) StopRecording(null);
        _print($"The {GameCatalog.NameOf(tracker.Game)} run was not kept: {tracker.Live.Note}");
    }

    /// <summary>The setup and conditions read off the game's screens before the stage, joined to its run.</summary>
    private void JoinScreens(RunMeta meta)
    {
        switch (meta.Game)
        {
            case GameCatalog.Wrc:
                // ??= keeps a setup the tracker already set; the screen-read one fills only a gap.
                meta.Setup ??= WrcSetup.ToSetup();
                // A surface is set only when one was read, creating Conditions if the run has
                // none.
                if (WrcSetup.Surface.Length > 0) (meta.Conditions ??= new RunConditions()).Surface = WrcSetupCapture.SurfaceName(WrcSetup.Surface);
                // Cleared after joining so the next run does not carry this run's screens.
                WrcSetup.Clear();
                break;
            case GameCatalog.Acr or GameCatalog.Dr2:
                var capture = meta.Game == GameCatalog.Acr ? AcrSetup : Dr2Setup;
                meta.Setup ??= capture.ToSetup();
                capture.ApplyConditions(meta);
                capture.Clear();
                break;
        }
    }

    /// <summary>The fastest finished run of the same stage in the same car, as the live gap's reference.</summary>
    private GapReference BestReference(RunMeta meta)
    {
        // The run itself is excluded; the fastest is chosen by TimeSeconds alone, without penalty.
        var best = Store.List().Where(m => m.Finished && m.Game == meta.Game && m.StageKey == meta.StageKey
                && m.Car == meta.Car && m.Id != meta.Id)
            .MinBy(m => m.TimeSeconds);
        // Null is returned when there is no such run or it cannot be loaded.
        return best is not null && Store.Load(best.Id) is { } run ? GapReference.From(run)! : null!;
    }

    /// <summary>
    /// Empty parts are skipped: stage "Col" with location "" gives "Col", not "Col, ".
    /// </summary>
    public static string Title(RunMeta m) => string.Join(", ", new[] { m.Stage, m.Location }.Where(s => !string.IsNullOrEmpty(s)));

    /// <summary>
    /// The shown time adds the penalty, e.g. 300.0 s plus 10 s shows 310 s, followed by "(+10 s
    /// penalty)".
    /// </summary>
    public static string Describe(RunMeta m) =>
        $"{m.Id[..8]}  {m.RecordedUtc.ToLocalTime():yyyy-MM-dd HH:mm}  {GameCatalog.NameOf(m.Game)}  {Title(m)}  {m.Car}  " +
        (m.Finished ? StageTrend.StageTime(m.TimeSeconds + m.PenaltySeconds) : "not finished") +
        (m.PenaltySeconds > 0 ? $" (+{m.PenaltySeconds:0.#} s penalty)" : "") + (m.Source != "recorded" ? $"  [{m.Source}]" : "");

    public void Dispose()
    {
        AppDomain.CurrentDomain.UnhandledException -= OnUnhandled;
        TaskScheduler.UnobservedTaskException -= OnUnobserved;
        // Cancelling first ends the DR2 receive loop before its socket is disposed; the Windows
        // parts are torn down in reverse order and the captures last.
        _stop.Cancel();
        _tick.Dispose();
        _wrcListener.Dispose();
        _rbrListener.Dispose();
        _dr2Socket?.Dispose();
        LiveLaunch.RunEnded();
        Voice.Stop();
        foreach (var part in Enumerable.Reverse(_windows)) part.Dispose();
        _rbrCapture.Dispose();
        _acrCapture.Dispose();
    }
}
