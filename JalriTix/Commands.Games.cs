/*
 * Backs the game set-up, video, clip and setup commands, each a handler that takes the split
 * argument array and returns one reply. The game commands check, install or remove helper files
 * for a game, using folders and ports from _app.Options. The video commands change _app.Settings
 * and save them; moving the video folder hands each stored run's video to a VideoMover, which is
 * resumed and waited on before the reply. Clip cuts a window of a run's video with an overlay
 * strip through ClipRun, and Setups reads the catalogue, RBR car limits and the saved-setup
 * library under the data folder.
 */
using System.Text;
using JalriTix.Core.Games;
using JalriTix.Core.Games.Acr;
using JalriTix.Core.Games.Rbr;
using JalriTix.Core.Games.Wrc;
using JalriTix.Core.Setups;
using JalriTix.Core.Telemetry;
using JalriTix.Core.Video;
using JalriTix.Win;

namespace JalriTix;

// Game set-up, video and clips, and setups.
public sealed partial class Commands
{
    private IEnumerable<(string, string, string, Func<string[], string>)> GameCommands() =>
    [
        ("wrc-config", "wrc-config [check|install|remove]", "EA WRC's telemetry config in its telemetry folder", WrcConfig),
        ("rbr-plugin", "rbr-plugin [check|install|remove]", "the Richard Burns Rally plugin that shows the live gap", RbrPlugin),
        ("borderless", "borderless acr|rbr [set]", "whether the game may take exclusive fullscreen, and turn it borderless", Borderless),
    ];

    private IEnumerable<(string, string, string, Func<string[], string>)> VideoCommands() =>
    [
        ("video", "video [on|off|sound on|off|size <1080p|1440p|4k>|folder <path>|moves]", "recording the stages", Video),
        ("clip", "clip <run> <second> [10|20|30] [small|full]", "cut a clip from a run's video, with its throttle, brake and speed strip", Clip),
    ];

    private IEnumerable<(string, string, string, Func<string[], string>)> SetupCommands() =>
    [
        ("setups", "setups catalogue <game> [key] | limits <car folder> <surface> | list | save <name> <game> <key=value>... | delete <id> | template",
            "the setup catalogue, RBR's limits from the car files, and your saved setups", Setups),
    ];

    private string WrcConfig(string[] a)
    {
        // The game folder and both ports come from the start-up options.
        var setup = new WrcTelemetrySetup(_app.Options.WrcFolder, _app.Options.WrcPort, _app.Options.WrcEventPort);
        // No word means check. Install then falls through to the check, so the reply shows the new
        // state, while remove replies at once.
        switch (Opt(a, 1) ?? "check")
        {
            case "install": setup.Install(); break;
            case "remove": return setup.Remove() ? "Removed the telemetry config." : "Nothing of ours was there.";
        }
        var s = setup.Check();
        // The state reads "not found" without the game folder, "ready" (with a restart hint when
        // needed), or "not set up"; any problem is added in brackets in every case.
        return $"Telemetry folder {s.TelemetryDirectory}: " + (!s.GameFolderFound ? "not found" :
            s.Ready ? "ready" + (s.RestartNeeded ? ", restart the game" : "") : "not set up") + (s.Problem is { } p ? $" ({p})" : "");
    }

    /// <summary>
    /// The RBR folder is read through a delegate, so each use sees the current option; the record
    /// file sits in the data folder and the bundled copy is looked for beside the program.
    /// </summary>
    private RbrGapPlugin Plugin() => new(() => _app.Options.RbrFolder, Path.Combine(_app.Options.DataFolder, RbrGapPlugin.RecordName),
        RbrGapPlugin.BundledBeside(AppContext.BaseDirectory));

    private string RbrPlugin(string[] a)
    {
        var plugin = Plugin();
        // Install and remove are told whether RBR is running, and each replies with its own
        // message.
        var running = App.GameRunning(GameCatalog.Rbr);
        switch (Opt(a, 1) ?? "check")
        {
            case "install": return plugin.Install(running).Message;
            case "remove": return plugin.Remove(running).Message;
        }
        var s = plugin.Check();
        // The plugin file is named only when Check reports one.
        return $"Plugin: {s.State}" + (s.PluginFile is { } f ? $" ({f})" : "");
    }

    private string Borderless(string[] a)
    {
        // "set" is read from the word after the game; without it, the mode is only read and
        // nothing is changed.
        var set = Opt(a, 2) == "set";
        switch (Arg(a, 1, "game"))
        {
            case GameCatalog.Acr:
                var path = _app.Options.AcrConfig ?? AcrDisplay.DefaultPath;
                // SetBorderless returns a backup path, which the reply names; reading alone makes
                // no backup.
                var backup = set ? AcrDisplay.SetBorderless(path) : null;
                return AcrDisplay.Describe(AcrDisplay.ReadMode(path)) + (backup is null ? "" : $" (backup {backup})");
            case GameCatalog.Rbr:
                // RBR needs the game folder given with --rbr, and without it an
                // InvalidOperationException is thrown.
                var folder = _app.Options.RbrFolder ?? throw new InvalidOperationException("Start with --rbr <game folder>.");
                var saved = set ? RbrDisplay.SetBorderless(folder) : null;
                // ExclusiveAllowed has three answers, and null means no dxvk.conf was found.
                return RbrDisplay.ExclusiveAllowed(folder) switch
                {
                    true => "Exclusive fullscreen is allowed.",
                    false => "Borderless: exclusive fullscreen is off.",
                    null => "No dxvk.conf in the game folder.",
                } + (saved is null ? "" : $" (backup {saved})");
            default:
                return "borderless takes acr or rbr.";
        }
    }

    // ─── Video ────────────────────────────────────────────────────────────────

    private VideoMover Mover() => new(Path.Combine(_app.Options.DataFolder, "video-move.json"), () => _app.StageInProgress,
        id => _app.Store.GetMeta(id) is not null) { RenameOnSameDrive = false };

    private string Video(string[] a)
    {
        var s = _app.Settings;
        // For on, off, sound and size, the handler falls through to the save and the status reply,
        // while moves and most folder changes reply on their own.
        switch (Opt(a, 1))
        {
            case "on": s.Video = true; break;
            case "off": s.Video = false; break;
            case "sound": s.VideoSound = Arg(a, 2, "on or off") == "on"; break;
            case "size":
                // A size passes the test only on Windows when the hardware encoder gives no reason
                // it cannot record that width, height, frame rate and bitrate; whether a stage is
                // running also goes to Choose.
                var answer = VideoSizes.Choose(s.VideoSize, Arg(a, 2, "size"), _app.StageInProgress,
                    c => OperatingSystem.IsWindows() && HardwareEncoder.CannotRecord(c.Width, c.Height, VideoSizes.FrameRate, VideoSizes.Bitrate(c)) is null);
                if (!answer.Ok) return answer.Error;
                // Only the chosen size's Id is stored.
                s.VideoSize = answer.Choice.Id;
                break;
            case "folder":
                // The path is the rest of the words from index 2, made absolute before it is
                // checked.
                var folder = Path.GetFullPath(Rest(a, 2, "folder"));
                if (VideoFolders.Problem(folder, [AppContext.BaseDirectory]) is { } problem) return problem;
                // The list of videos to move is built before the store switches folders, from each
                // run's current video path and file size.
                var items = _app.Store.List().Select(m => (Meta: m, Path: _app.Store.VideoPath(m))).Where(v => v.Path is not null)
                    .Select(v => new VideoMoveItem { RunId = v.Meta.Id, Name = App.Title(v.Meta), File = Path.GetFileName(v.Path!),
                        From = Path.GetDirectoryName(v.Path!)!, Bytes = new FileInfo(v.Path!).Length }).ToList();
                // The previous directories are kept as EarlierVideoFolders and passed to
                // UseVideoFolders along with the new folder.
                var old = _app.Store.VideoDirectories;
                s.VideoFolder = folder;
                s.EarlierVideoFolders = [.. old];
                _app.Store.UseVideoFolders(folder, old);
                _app.SaveSettings();
                // With no videos to move, the command falls through to the normal status reply.
                if (items.Count == 0) break;
                var mover = Mover();
                // Start returns false while another move is under way.
                if (!mover.Start(folder, items)) return "A move is still under way: see video moves.";
                // The command blocks until the resumed move finishes, so the status it reports is
                // final.
                mover.Resume().Wait();
                return $"Videos go to {folder}. " + MoveText(mover.Status);
            case "moves":
                var moving = Mover();
                moving.Resume().Wait();
                return MoveText(moving.Status);
        }
        _app.SaveSettings();
        // The reply names the size, sound, folder, the space five minutes of video takes, and a
        // note when the system is not Windows. A OneDrive warning is added when the video folder
        // lies under a synced root and ShowNotice allows it.
        return $"Video {(s.Video ? "on" : "off")}, {VideoSizes.Of(s.VideoSize).Name}, sound {(s.VideoSound ? "on" : "off")}, in {_app.Store.VideoDirectory}. " +
            VideoSizes.FiveMinutes(VideoSizes.Of(s.VideoSize)) + " for five minutes." +
            (OperatingSystem.IsWindows() ? "" : " Recording needs Windows.") +
            (VideoFolders.ShowNotice(VideoFolders.CoveringRoot(_app.Store.VideoDirectory, SyncedRoots()) is not null, s.Video, "")
                ? " " + VideoFolders.OneDriveWarning(VideoSizes.Of(s.VideoSize)) : "");
    }

    /// <summary>The folders OneDrive backs up on this PC.</summary>
    private static IEnumerable<string> SyncedRoots() =>
        new[] { "OneDrive", "OneDriveConsumer", "OneDriveCommercial" }.Select(Environment.GetEnvironmentVariable).OfType<string>();

    /// <summary>
    /// A null status means there is no recorded move, and each failed file is added after a
    /// semicolon.
    /// </summary>
    private static string MoveText(VideoMoveStatus? s) => s is null ? "No move." :
        $"Move to {s.Target}: {s.State}, {s.Moved} of {s.Total} moved" +
        string.Concat(s.Failed.Select(f => $"; {f.File} failed: {f.Reason}"));

    private string Clip(string[] a)
    {
        var run = Load(Arg(a, 1, "run"));
        // The second is parsed with the invariant culture, so "12.5" works in any locale; text
        // that is not a number throws a FormatException.
        var moment = double.Parse(Arg(a, 2, "second"), System.Globalization.CultureInfo.InvariantCulture);
        // Only a whole-number third word is passed as the length; anything else passes null to
        // ClipPlan.Length.
        var length = ClipPlan.Length(Opt(a, 3) is { } l && int.TryParse(l, out var n) ? n : null);
        if (_app.Store.VideoPath(run.Meta) is not { } video) return "This run has no video.";
        var info = ClipMaker.Probe(video);
        // Window takes the moment, the length and the video's duration in seconds, and gives the
        // start and end used below.
        var (start, end) = ClipPlan.Window(moment, length, info.Duration.TotalSeconds);
        // The optional fourth word picks among the sizes offered for the source video's
        // dimensions, frame rate and bitrate.
        var size = ClipPlan.Choose(ClipPlan.Sizes(info.Width, info.Height, info.FrameRate, info.Bitrate), Opt(a, 4));
        // The clip is named by stage, car and start second rounded to a whole number, so a start
        // of 83.6 gives "84s".
        var path = Path.Combine(_app.Store.VideoDirectory, ClipPlan.FileName(run.Meta.Stage, run.Meta.Car, $"{start:0}s"));
        var strip = ClipStrip.For(run, run.Meta.VideoOffset, _app.Units);
        var clip = new ClipRun(run.Meta.Id, path);
        // ClipMaker.Make writes to the partial path that ClipRun hands it. The bitrate comes from
        // EncoderBitrate for the clip's length and audio, and the overlay is added only when a
        // strip exists; the stage-in-progress check and the exception-to-message mapping go to
        // ClipRun as well.
        clip.Run((partial, progress, stop) => ClipMaker.Make(new ClipMaker.Request(video, partial, TimeSpan.FromSeconds(start),
                TimeSpan.FromSeconds(end - start), size.Width, size.Height, size.FrameRate, ClipPlan.EncoderBitrate(size, end - start, info.HasAudio),
                info.HasAudio, strip is null ? null : new ClipStripOverlay(strip), size.Small), progress, stop).Bytes,
            () => _app.StageInProgress, ex => ex.Message);
        return clip.State == ClipRun.Saved ? $"Clip saved: {clip.Path} ({VideoFolders.Size(clip.Bytes)})." : $"Clip {clip.State}: {clip.Error}";
    }

    // ─── Setups ───────────────────────────────────────────────────────────────

    private SetupLibrary Library() => new(Path.Combine(_app.Options.DataFolder, "setups"));

    private string Setups(string[] a)
    {
        var text = new StringBuilder();
        switch (Arg(a, 1, "catalogue, limits, list, save, delete or template"))
        {
            case "catalogue":
                var game = SetupCatalogue.GameId(Arg(a, 2, "game"));
                if (Opt(a, 3) is { } key)
                {
                    // With a key, one entry is described, and an unknown key throws an
                    // ArgumentException.
                    var e = SetupCatalogue.Find(game, key) ?? throw new ArgumentException($"No setting '{key}' for {game}.");
                    return $"{e.Label} ({e.Tab}, {e.Family}): unit {e.Unit}, raise {e.Raise}, range from {e.RangeSource}, step from {e.StepSource}. {e.Why}";
                }
                // Keys are padded to 32 characters so that the labels line up.
                foreach (var e in SetupCatalogue.ForGame(game)) text.AppendLine($"{e.Key,-32} {e.Label} [{e.Unit}]");
                break;
            case "limits":
                var folder = _app.Options.RbrFolder ?? throw new InvalidOperationException("Start with --rbr <game folder>.");
                // The limits come from the car's files in the RBR folder, for the given car folder
                // and surface.
                var limits = SetupCatalogue.ReadRbrLimits(folder, Arg(a, 2, "car folder"), Arg(a, 3, "surface"));
                if (limits.Count == 0) return "No limits: the car's setup file is missing or unreadable.";
                // A blank setup holding every RBR catalogue key is filled with the limits, and its
                // Ranges and Steps are then printed.
                var setup = new CarSetup { Values = SetupCatalogue.ForGame(SetupCatalogue.Rbr).ToDictionary(e => e.Key, _ => "") };
                SetupCatalogue.FillRbrLimits(setup, limits);
                foreach (var (k, range) in setup.Ranges)
                    text.AppendLine($"{k,-32} {range}" + (setup.Steps.TryGetValue(k, out var step) ? $", step {step}" : ""));
                break;
            case "list":
                foreach (var s in Library().List()) text.AppendLine($"{s.Id}  {s.Name}  {s.Game} {s.Car}  {s.Values.Count} values");
                // An empty library returns a message in place of an empty reply.
                if (text.Length == 0) return "No saved setups.";
                break;
            case "save":
                // Words from index 4 on are split at the first "=", so "a=b=c" keeps "b=c" as the
                // value. Words without "=" are dropped, and a repeated key makes ToDictionary
                // throw.
                var values = a.Skip(4).Select(v => v.Split('=', 2)).Where(v => v.Length == 2).ToDictionary(v => v[0], v => v[1]);
                // The name word serves as both Id and Name.
                var saved = Library().Save(new SavedSetup { Id = Arg(a, 2, "name"), Name = a[2], Game = Arg(a, 3, "game"), Values = values });
                return $"Saved {saved.Id} with {saved.Values.Count} values.";
            case "delete":
                return Library().Delete(Arg(a, 2, "id")) ? "Deleted." : "No such setup.";
            case "template":
                foreach (var section in SetupTemplate.Sections)
                    text.AppendLine($"{section.Title}: " + string.Join(", ", section.Fields.Select(f => f.Key)));
                break;
            default:
                return "setups takes catalogue, limits, list, save, delete or template.";
        }
        return text.ToString().TrimEnd();
    }
}
