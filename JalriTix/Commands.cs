/*
 * Turns typed lines into answers. Execute splits a line into words, looks the first word up in a
 * table of name, usage, description and handler, and passes the handler's text through
 * Core.Text.Spelling.Show. Handlers read their words with Arg, Opt and Rest, which throw
 * MissingArgument so that Execute can answer with the command's usage. Run commands name a run by
 * the start of its id, or by "last", and resolve it through Meta before touching the store. The
 * simulate command builds a demo stage and sends its packets over loopback UDP, or hands ACR
 * snapshots straight to the tracker, then waits for the App's RunSaved event to report what was
 * recorded.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using JalriTix.Core.Analysis;
using JalriTix.Core.Games;
using JalriTix.Core.Games.Acr;
using JalriTix.Core.Games.Dr2;
using JalriTix.Core.Games.Wrc;
using JalriTix.Core.Overlay;
using JalriTix.Core.Simulation;
using JalriTix.Core.Speech;
using JalriTix.Core.Telemetry;
using JalriTix.Win;

namespace JalriTix;

/// <summary>Reads typed commands and answers each with text.</summary>
public sealed partial class Commands
{
    private readonly App _app;
    /// <summary>
    /// Execute searches this list in order, so the first entry with a given name wins. Usage is
    /// both the help text and what a missing-argument answer shows.
    /// </summary>
    private readonly List<(string Name, string Usage, string What, Func<string[], string> Run)> _table;

    public Commands(App app)
    {
        _app = app;
        // The spread entries from AnalysisCommands and the other ...Commands methods sit where
        // they stand, so help lists them in this order. The quit entry's handler is never reached,
        // because Execute catches quit and exit before the lookup; the entry only serves the help
        // listing.
        _table =
        [
            ("help", "help", "this list", _ => Help()),
            ("status", "status", "what is running, and what is not and why", _ => Status()),
            ("runs", "runs", "the stored runs, newest first", _ => Runs()),
            ("show", "show <run>", "one run's details", a => Show(Arg(a, 1, "run"))),
            ("edit", "edit <run> notes|driver|stage|car <text>", "change a stored run's details", Edit),
            ("delete", "delete <run>", "delete a run and its video", a => Delete(Arg(a, 1, "run"))),
            ("export", "export <run> <file> [tag]", "write a run, with your driver card, to share", Export),
            ("import", "import <file>", "bring in a shared run as a reference", a => Import(Arg(a, 1, "file"))),
            ("csv", "csv <run> [file]", "write a run's channels as CSV", Csv),
            ("simulate", "simulate wrc|dr2|rbr|acr [launch|half] [clubman] [fast] [seed]", "drive a demo stage into the running program", Simulate),
            ("speak", "speak [run|sample|stop]", "the spoken debrief of the latest run, or a run", Speak),
            ("overlay", "overlay [close]", "open or close the overlay", a => Overlay(a)),
            ("next", "next", "the overlay's next line", _ => { _app.Overlay.Next(); return OverlayState(); }),
            ("select", "select", "choose the overlay's line", _ => { _app.Overlay.Select(); return OverlayState(); }),
            ("pin", "pin <text> | pin off | pin corner <corner>", "pin a line on the overlay", Pin),
            ("bind", "bind [speech|overlay|overlay-next|overlay-select] [keys|wheel|off]", "press a chord or a wheel button for a binding", Bind),
            .. AnalysisCommands(),
            .. GameCommands(),
            .. VideoCommands(),
            .. SetupCommands(),
            .. ServiceCommands(),
            ("quit", "quit", "stop the program", _ => ""),
        ];
    }

    /// <summary>True once `quit` was typed.</summary>
    public bool Quit { get; private set; }

    /// <summary>Answers one typed line.</summary>
    public string Execute(string line)
    {
        var args = Split(line);
        if (args.Length == 0) return "";
        // Only the command name is lowered. The arguments keep their case, so edit texts and file
        // paths stay as typed.
        var name = args[0].ToLowerInvariant();
        // exit is accepted here even though it has no table entry.
        if (name is "quit" or "exit") { Quit = true; return "Bye."; }
        // When no name matches, FirstOrDefault on a list of tuples gives a default tuple whose Run
        // is null, which the next line tests.
        var command = _table.FirstOrDefault(c => c.Name == name);
        if (command.Run is null) return $"Unknown command '{args[0]}'. Type help for the list.";
        // The MissingArgument catch has to stay ahead of the catch-all below, or a forgotten word
        // would be recorded as a crash.
        try { return Core.Text.Spelling.Show(command.Run(args)); }
        catch (MissingArgument missing) { return $"{missing.Message} Usage: {command.Usage}"; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException
                                       or FormatException or ArgumentException or NotSupportedException or PlatformNotSupportedException
                                       or HttpRequestException or TaskCanceledException or SharpGen.Runtime.SharpGenException)
        {
            // Expected failures from files, parsing, HTTP, timeouts and SharpGen interop are
            // answered as one line, without a crash report.
            return $"{command.Name}: {ex.Message}";
        }
        catch (Exception ex)
        {
            // Any other exception is handed to App.Crashed with the command's name, and the answer
            // points the user at crash list.
            _app.Crashed("command " + command.Name, ex);
            return $"{command.Name} failed: {ex.Message} A crash report was kept: see crash list.";
        }
    }

    /// <summary>Splits a line at spaces, keeping "quoted words" together.</summary>
    private static string[] Split(string line)
    {
        var parts = new List<string>();
        var word = new StringBuilder();
        bool quoted = false, any = false;
        foreach (var c in line)
        {
            // A quote toggles quoting, is dropped, and marks the word as started, so "" gives an
            // empty argument. Quotes inside a word join its pieces: a"b c"d gives the single word
            // ab cd.
            if (c == '"') { quoted = !quoted; any = true; continue; }
            // Whitespace inside quotes is kept. Outside quotes it ends a word, and runs of spaces
            // give no empty words because any is already false after the first space.
            if (char.IsWhiteSpace(c) && !quoted)
            {
                if (any) parts.Add(word.ToString());
                word.Clear();
                any = false;
                continue;
            }
            word.Append(c);
            any = true;
        }
        // An unclosed quote runs to the end of the line, and the last word is added here.
        if (any) parts.Add(word.ToString());
        return parts.ToArray();
    }

    /// <summary>
    /// Thrown only by Arg and Rest. Execute turns its message, such as "Missing run.", into an
    /// answer that includes the usage.
    /// </summary>
    private sealed class MissingArgument(string what) : Exception($"Missing {what}.");

    /// <summary>
    /// The command name is index 0, so the first argument is index 1.
    /// </summary>
    private static string Arg(string[] args, int index, string what) =>
        index < args.Length ? args[index] : throw new MissingArgument(what);

    /// <summary>
    /// Like Arg, but gives null instead of throwing when the word is absent, for optional
    /// arguments.
    /// </summary>
    private static string? Opt(string[] args, int index) => index < args.Length ? args[index] : null;

    /// <summary>
    /// Joins every word from the given index on with single spaces, so repeated spaces in the typed
    /// line are lost. For example, edit 3f notes  good  run stores "good run".
    /// </summary>
    private static string Rest(string[] args, int from, string what) =>
        from < args.Length ? string.Join(" ", args[from..]) : throw new MissingArgument(what);

    /// <summary>A stored run from the start of its id, or "last" for the latest.</summary>
    private RunMeta Meta(string id)
    {
        var metas = _app.Store.List();
        // "last" takes the first entry of List, which the runs command describes as the newest.
        if (id == "last") return metas.FirstOrDefault() ?? throw new InvalidOperationException("No run is stored yet.");
        // Matches a case-insensitive prefix of the id. With ids a1b2 and a1c3, "a1" fits two runs
        // and throws, while "a1b" fits one. An empty id fits every run.
        var found = metas.Where(m => m.Id.StartsWith(id, StringComparison.OrdinalIgnoreCase)).ToList();
        return found.Count switch
        {
            1 => found[0],
            0 => throw new InvalidOperationException($"No run '{id}'. Type runs for the list."),
            _ => throw new InvalidOperationException($"'{id}' fits {found.Count} runs: give more of the id."),
        };
    }

    /// <summary>
    /// Resolves the id like Meta does, then throws when the store gives null for it.
    /// </summary>
    private Run Load(string id) => _app.Store.Load(Meta(id).Id) ?? throw new InvalidOperationException($"Run '{id}' could not be read.");

    /// <summary>
    /// Usages shorter than 60 characters are padded to a 60-wide column. Longer ones get their
    /// description on the next line, indented by 61 spaces.
    /// </summary>
    private string Help() => string.Join(Environment.NewLine, _table.Select(c =>
        c.Usage.Length < 60 ? $"{c.Usage,-60} {c.What}" : $"{c.Usage}{Environment.NewLine}{"",-60} {c.What}"));

    private string Status()
    {
        var text = new StringBuilder();
        foreach (var t in _app.Trackers)
        {
            var l = t.Live;
            // Recording takes precedence over receiving, which takes precedence over waiting. The
            // tracker's note, when set, goes in brackets.
            text.AppendLine($"{GameCatalog.NameOf(t.Game)}: {(l.Recording ? "recording" : l.Receiving ? "receiving" : "waiting")}, " +
                $"{l.Packets} packets, {l.Unrecognised} unrecognised" + (string.IsNullOrEmpty(l.Note) ? "" : $" ({l.Note})"));
        }
        text.AppendLine($"Runs stored: {_app.Store.List().Count} in {_app.Store.Directory}");
        text.AppendLine($"Server: {_app.Options.Server ?? "none set"}");
        // Lists each part App reports in NotRunning, with the reason it gave.
        foreach (var (part, why) in _app.NotRunning) text.AppendLine($"Not running: {part}: {why}");
        return text.ToString().TrimEnd();
    }

    private string Runs()
    {
        var metas = _app.Store.List();
        return metas.Count == 0 ? "No runs yet." : string.Join(Environment.NewLine, metas.Select(App.Describe));
    }

    private string Show(string id)
    {
        var m = Meta(id);
        var text = new StringBuilder(App.Describe(m)).AppendLine();
        // The 0 format prints lengths as whole metres.
        text.AppendLine($"Id: {m.Id}, driver {m.Driver}, stage key {m.StageKey}, length {m.StageLength:0} m, class {m.CarClass}");
        text.AppendLine($"Status: {m.Status}, covered {m.DistanceCovered:0} m, {m.SampleCount} samples, source {m.Source}");
        if (m.Splits is { Count: > 0 }) text.AppendLine("Splits: " + string.Join(", ", m.Splits.Select(s => StageTrend.StageTime(s))));
        if (m.Conditions is { } c) text.AppendLine($"Conditions: {c.Surface} {c.SurfaceState} {c.Weather} {c.TimeOfDay}".TrimEnd());
        // The property pattern checks both that a setup exists and that it has values.
        if (m.Setup is { Values.Count: > 0 } setup)
            text.AppendLine("Setup: " + string.Join(", ", setup.Values.Select(v => $"{v.Key}={v.Value}")));
        if (_app.Store.VideoPath(m) is { } video) text.AppendLine("Video: " + video);
        if (!string.IsNullOrEmpty(m.Notes)) text.AppendLine("Notes: " + m.Notes);
        return text.ToString().TrimEnd();
    }

    private string Edit(string[] a)
    {
        var meta = Meta(Arg(a, 1, "run"));
        var field = Arg(a, 2, "field").ToLowerInvariant();
        var value = Rest(a, 3, "text");
        // The field is checked before anything is written. An unknown field throws
        // ArgumentException, which Execute answers as a plain message.
        Action<RunMeta> edit = field switch
        {
            "notes" => m => m.Notes = value,
            "driver" => m => m.Driver = value,
            "stage" => m => m.Stage = value,
            "car" => m => m.Car = value,
            _ => throw new ArgumentException("Only notes, driver, stage and car can be edited."),
        };
        // The ! asserts that UpdateMeta returns the changed run, which Meta has just found.
        return App.Describe(_app.Store.UpdateMeta(meta.Id, edit)!);
    }

    private string Delete(string id)
    {
        var meta = Meta(id);
        // The message describes the meta that was read before the delete.
        return _app.Store.Delete(meta.Id) ? $"Deleted {App.Describe(meta)}" : "Nothing deleted.";
    }

    private string Export(string[] a)
    {
        var meta = Meta(Arg(a, 1, "run"));
        var path = Arg(a, 2, "file");
        // A driver card is attached only when a tag is given as the third argument.
        var card = Opt(a, 3) is { } tag ? new DriverCard { Tag = tag } : null;
        // File.Create overwrites an existing file, and the using block closes it before the answer
        // is returned.
        using (var file = File.Create(path)) _app.Store.ExportTo(meta.Id, card, file);
        return $"Exported to {path}.";
    }

    private string Import(string path)
    {
        using var file = File.OpenRead(path);
        return "Imported " + App.Describe(_app.Store.Import(file));
    }

    private string Csv(string[] a)
    {
        var run = Load(Arg(a, 1, "run"));
        // With no file given, the CSV goes into the data folder, under the name RunCsv.FileName
        // builds from the run's meta.
        var path = Opt(a, 2) ?? Path.Combine(_app.Options.DataFolder, RunCsv.FileName(run.Meta));
        RunCsv.WriteFile(run, path);
        return $"Wrote {path}.";
    }

    private string Speak(string[] a)
    {
        // No argument toggles the debrief, sample and stop are keywords, and any other word is
        // resolved as a run id through Meta. A run whose id starts with sample or stop therefore
        // needs a longer prefix.
        var result = Opt(a, 1) switch
        {
            null => _app.Voice.Toggle(),
            "sample" => _app.Voice.PlaySample(),
            "stop" => Stopped(),
            var id => _app.Voice.Play(Meta(id).Id),
        };
        // Blocks for at most 30 seconds on Voice.Running before Problem is read.
        _app.Voice.Running.Wait(TimeSpan.FromSeconds(30));
        // Stage means no live stage is under way. Any other result shows Voice.Problem when it is
        // set, and otherwise the result's name.
        return result switch
        {
            SpeakResult.Stage => "Not over a live stage.",
            _ => _app.Voice.Problem ?? result.ToString(),
        };

        SpeakResult Stopped() { _app.Voice.Stop(); return SpeakResult.Stopped; }
    }

    private string Overlay(string[] a)
    {
        // Toggles unless close was asked and the overlay is already closed. So close on an open
        // overlay shuts it, and a plain overlay flips the state either way.
        if (Opt(a, 1) != "close" || _app.Overlay.State != Core.Overlay.OverlayState.Closed) _app.Overlay.Toggle(OverlayOpenedBy.Keyboard);
        return OverlayState();
    }

    /// <summary>
    /// A problem the overlay reports takes the place of its state.
    /// </summary>
    private string OverlayState() => _app.Overlay.Problem ?? $"Overlay {_app.Overlay.State.ToString().ToLowerInvariant()}.";

    private string Pin(string[] a)
    {
        // off and corner are keywords. Any other first word starts the text to pin.
        switch (Arg(a, 1, "text"))
        {
            case "off":
                // Only a pinned overlay is toggled, so off still answers Unpinned when nothing was
                // pinned.
                if (_app.Overlay.State == Core.Overlay.OverlayState.Pinned) _app.Overlay.Toggle(OverlayOpenedBy.Keyboard);
                return "Unpinned.";
            case "corner":
                var corner = Arg(a, 2, "corner");
                if (!OverlayController.Corners.Contains(corner))
                    return "The corner is one of " + string.Join(", ", OverlayController.Corners) + ".";
                // The corner is written to settings and saved at once.
                _app.Settings.OverlayCorner = corner;
                _app.SaveSettings();
                return $"Pinned lines show {corner}.";
            default:
                // Rest from index 1 keeps the first word in the pinned text.
                return _app.Overlay.Pin(Rest(a, 1, "text"), null) ? "Pinned." : _app.Overlay.Problem ?? "Not pinned.";
        }
    }

    private string Bind(string[] a)
    {
        var names = new[] { OverlayBindings.Speech, OverlayBindings.Open, OverlayBindings.Next, OverlayBindings.Select };
        // With no binding named, lists each binding's saved hotkey and wheel button, plus any
        // wheel capture still pending.
        if (a.Length < 2)
            return string.Join(Environment.NewLine, names.Select(n =>
                $"{n}: key {(_app.Settings.Hotkeys.TryGetValue(n, out var k) ? k.Label : "none")}, wheel {(_app.Settings.WheelButtons.TryGetValue(n, out var w) ? $"{w.DeviceName} {w.ButtonLabel}" : "none")}" +
                WheelCapture(n)));
        var binding = a[1];
        if (!names.Contains(binding)) return "Bindings: " + string.Join(", ", names) + ".";
        if (!OperatingSystem.IsWindows()) return "Hotkeys and wheel buttons need Windows.";
        var how = Arg(a, 2, "keys, wheel or off");
        if (how == "wheel")
        {
            // Speech uses the single App.Wheel, while each overlay binding has its own slot in
            // WheelSlots. The answer returns at once, and WheelCapture reports the capture's later
            // state in the listing.
            if (binding == OverlayBindings.Speech) _app.Wheel!.StartCapture();
            else _app.WheelSlots[binding].StartCapture();
            return "Press the wheel button now; bind lists it once taken.";
        }
        var hotkey = _app.Hotkeys[binding];
        if (how == "off")
        {
            // off clears both the hotkey and the wheel button, in memory and in the saved
            // settings.
            hotkey.Set(null);
            if (binding == OverlayBindings.Speech) _app.Wheel!.Bind(null);
            else _app.WheelSlots[binding].Bind(null);
            _app.Settings.Hotkeys.Remove(binding);
            _app.Settings.WheelButtons.Remove(binding);
            _app.SaveSettings();
            return $"{OverlayBindings.Purpose(binding)}: no hotkey or wheel button.";
        }
        if (how != "keys") return "bind takes keys, wheel or off.";
        // The next chord pressed anywhere is captured while the hotkey is paused.
        hotkey.Pause();
        // Polls every 50 ms for at most 10 seconds, which blocks the command loop meanwhile.
        var until = DateTime.UtcNow.AddSeconds(10);
        while (hotkey.Captured is null && DateTime.UtcNow < until) Thread.Sleep(50);
        // Each early answer resumes the hotkey, so it is not left paused.
        if (hotkey.Captured is not { } chord) { hotkey.Resume(); return "No keys were pressed."; }
        var keys = new HotkeyKeys(chord.Modifiers, chord.Key, chord.Label);
        // A chord with the Windows key, or one that GlobalHotkey.Valid rejects, is refused.
        if (chord.Windows || !GlobalHotkey.Valid(keys)) { hotkey.Resume(); return $"{chord.Label} can't be a hotkey."; }
        // Maps each binding to its current modifiers and key, or to null when unset, for
        // HotkeyRefused, which gives a refusal text or null.
        var taken = _app.Hotkeys.ToDictionary(h => h.Key, h => h.Value.Keys is { } k ? ((int, int)?)(k.Modifiers, k.Key) : null);
        if (OverlayBindings.HotkeyRefused(binding, (keys.Modifiers, keys.Key), taken) is { } refused) { hotkey.Resume(); return refused; }
        var state = hotkey.Set(keys);
        // Settings are saved only when the state is Set. Other states are still shown in the
        // answer.
        if (state == HotkeyState.Set)
        {
            _app.Settings.Hotkeys[binding] = keys;
            _app.SaveSettings();
        }
        return $"{OverlayBindings.Purpose(binding)}: {keys.Label} ({state}).";
    }

    /// <summary>A wheel button capture still waiting, refused or timed out, for the bind listing.</summary>
    private string WheelCapture(string binding)
    {
        // Empty off Windows or with no wheel, so the listing then shows no capture state.
        if (!OperatingSystem.IsWindows() || _app.Wheel is not { } wheel) return "";
        var (capture, refused) = binding == OverlayBindings.Speech ? (wheel.Capture, wheel.Refused)
            : (_app.WheelSlots[binding].Capture, _app.WheelSlots[binding].Refused);
        return capture switch
        {
            WheelCaptureState.Waiting => " (waiting for a wheel button)",
            WheelCaptureState.Refused => $" (wheel button refused: {refused})",
            WheelCaptureState.TimedOut => " (no wheel button was pressed in time)",
            _ => "",
        };
    }

    // ─── Demo drive ───────────────────────────────────────────────────────────

    private string Simulate(string[] a)
    {
        var game = Arg(a, 1, "game");
        var words = a.Skip(2).ToList();
        // A launch demo is always sent in real time. fast only speeds up full and half stage
        // demos.
        bool launch = words.Contains("launch"), half = words.Contains("half"), realTime = launch || !words.Contains("fast");
        var driver = words.Contains("clubman") ? SimDriver.Clubman : SimDriver.Ace;
        // The first word that parses as an integer is the seed, which defaults to 1.
        var seed = words.Select(w => int.TryParse(w, out var n) ? n : (int?)null).FirstOrDefault(n => n is not null) ?? 1;
        var stage = SimStage.Generate(seed, 3000);
        List<(double Time, byte[] Data)> packets;
        int port;
        switch (game)
        {
            case GameCatalog.Wrc:
                var layout = WrcPacketLayout.Default();
                packets = (launch ? Simulator.WrcLaunchPackets(layout, new SimLaunch())
                    : Simulator.WrcPackets(layout, stage, Simulator.Drive(stage, driver), driver)).ToList();
                // Half keeps the first half of the packets plus the last one. For example, 101
                // packets become 50 + 1 = 51.
                if (half) packets = [.. packets.Take(packets.Count / 2), packets[^1]];
                port = _app.Options.WrcPort;
                break;
            case GameCatalog.Dr2:
                // For DR2, the simulator itself stops at half or the full stage, instead of the
                // list being trimmed.
                var options = new Dr2SimOptions { StopAt = half ? 0.5 : 1.0 };
                packets = (launch ? Dr2Simulator.LaunchPackets(new SimLaunch(), options)
                    : Dr2Simulator.Packets(stage, Simulator.Drive(stage, driver), options)).ToList();
                port = _app.Options.Dr2Port;
                break;
            case GameCatalog.Rbr:
                if (launch) return "There is no standing-start demo for Richard Burns Rally.";
                packets = RbrSimulator.Packets(stage, Simulator.Drive(stage, driver)).ToList();
                // RBR's half demo is simply cut. The GameClosed call after sending ends the run.
                if (half) packets = packets.Take(packets.Count / 2).ToList();
                port = _app.Options.RbrPort;
                break;
            case GameCatalog.Acr:
                if (launch) return "There is no standing-start demo for Assetto Corsa Rally.";
                return SimulateAcr(stage, driver, half);
            default:
                return "simulate takes wrc, dr2, rbr or acr.";
        }

        // Counted before sending, so the RBR half demo can wait until the tracker has seen this
        // many more packets.
        var rbrBefore = _app.Rbr.Live.Packets;
        var saved = SavedAfter(() =>
        {
            using var udp = new UdpClient();
            var to = new IPEndPoint(IPAddress.Loopback, port);
            // Only WRC has a separate event port. Other games send everything to one port, so
            // isEvent stays false for them.
            var eventPort = game == GameCatalog.Wrc ? _app.Options.WrcEventPort : port;
            // At the game's own pace, as the trackers time a run by the clock: sent faster, the run's clock runs fast
            // too, and what is timed by it (the launch) comes out short.
            var clock = System.Diagnostics.Stopwatch.StartNew();
            for (int i = 0; i < packets.Count; i++)
            {
                var data = packets[i].Data;
                // Sleeps while a packet's time, measured from the first packet, is more than 1 ms
                // ahead of the stopwatch. For example, a packet 2.0 s in, reached 1.5 s after the
                // start, waits 0.5 s.
                if (realTime && packets[i].Time - packets[0].Time - clock.Elapsed.TotalSeconds is > 0.001 and var ahead)
                    Thread.Sleep(TimeSpan.FromSeconds(ahead));
                // WRC's start, end, pause and resume packets go to their own port, after the updates before them.
                var isEvent = game == GameCatalog.Wrc && eventPort != port && !data.AsSpan(0, 4).SequenceEqual("SESU"u8);
                // An event gets a 50 ms gap on both sides. Updates get a 1 ms pause after every
                // fifth packet.
                if (isEvent) Thread.Sleep(50);
                udp.Send(data, data.Length, isEvent ? new IPEndPoint(IPAddress.Loopback, eventPort) : to);
                if (isEvent) Thread.Sleep(50);
                else if (i % 5 == 4) Thread.Sleep(1);
            }
            // RBR's demo stops half way by the game quitting, once the tracker has taken what was sent; the other games
            // say so in their packets.
            if (half && game == GameCatalog.Rbr)
            {
                // Waits up to 5 seconds for the tracker's count to rise by the number sent, then
                // reports the game closed, whether or not the wait timed out.
                SpinWait.SpinUntil(() => _app.Rbr.Live.Packets - rbrBefore >= packets.Count, TimeSpan.FromSeconds(5));
                _app.Rbr.GameClosed();
            }
        });
        return $"Sent {packets.Count} packets to port {port}. " + Recorded(saved, game);
    }

    /// <summary>Runs <paramref name="send"/> and waits for the run it drives to be saved; null when none is.</summary>
    private RunMeta? SavedAfter(Action send)
    {
        // The handler is attached before send runs, so a run saved during sending is not missed.
        // It is removed in finally even if send throws, and TrySetResult keeps only the first run
        // saved.
        var saved = new TaskCompletionSource<RunMeta>();
        void OnSaved(RunMeta m) => saved.TrySetResult(m);
        _app.RunSaved += OnSaved;
        try
        {
            send();
            // The 15 seconds count from when send returns. No save in that time gives null.
            return saved.Task.Wait(TimeSpan.FromSeconds(15)) ? saved.Task.Result : null;
        }
        finally { _app.RunSaved -= OnSaved; }
    }

    /// <summary>
    /// Without a save, the game tracker's note gives the reason. First throws if no tracker has
    /// that game.
    /// </summary>
    private string Recorded(RunMeta? saved, string game) => saved is not null ? "Recorded " + App.Describe(saved)
        : "No run was recorded: " + _app.Trackers.First(t => t.Game == game).Live.Note;

    /// <summary>ACR is read from shared memory, which only the game writes: its demo goes straight to the tracker.</summary>
    private string SimulateAcr(SimStage stage, SimDriver driver, bool half)
    {
        // The demo drive is recorded through the DR2 simulator, then converted to ACR snapshots
        // for a fixed track and car.
        var drive = Dr2Simulator.Record(stage, driver) ?? throw new InvalidOperationException("The demo drive did not record.");
        var snapshots = AcrSimulator.Snapshots(drive, "ks_sweet_lamb", "", "ks_hyundai_i20_wrc").ToList();
        if (half) snapshots = snapshots.Take(snapshots.Count / 2).ToList();
        var saved = SavedAfter(() =>
        {
            var start = DateTime.UtcNow;
            // All snapshots are handed over at once, each stamped with the wall-clock start plus
            // its own time, rather than being sent at pace.
            foreach (var (time, snapshot) in snapshots) _app.Acr.Handle(snapshot, start.AddSeconds(time));
            // For a half demo, GameClosed ends the run that the snapshots left open.
            if (half) _app.Acr.GameClosed();
        });
        return $"Sent {snapshots.Count} snapshots. " + Recorded(saved, GameCatalog.Acr);
    }
}
