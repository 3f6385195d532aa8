/*
 * Drives the started program through each job a user reaches, mostly by typed commands and reading
 * back the one-line answers. The jobs are demo stages, listing, editing, exporting, importing, CSV
 * and deleting runs, game config files, setup screens, review and comparison, the spoken debrief,
 * the overlay, key bindings, video, setups, knowledge notes and live launch calls. Each test
 * builds its own Started on a fresh temp data folder and disposes it at the end, so no run carries
 * from one test to the next. Both classes join the "start" collection, which xUnit runs one test
 * at a time rather than in parallel.
 */
using System.Net.Sockets;
using JalriTix.Core.Analysis;
using JalriTix.Core.Games.Acr;
using JalriTix.Core.Screen;
using JalriTix.Core.Simulation;
using JalriTix.Core.Telemetry;
using Xunit;

namespace JalriTix.Tests;

/// <summary>Each job as the user reaches it: typed commands to the started program.</summary>
[Collection("start")]
public class StartJobsTests
{
    [Fact]
    public void RbrRunKeepsItsRawCaptureAndDerivesSpeedFromPosition()
    {
        using var s = new Started();
        var id = s.Simulate("rbr");
        // Beside the stored run, the rbr demo leaves its raw capture under captures in the data
        // folder, named by the run id with the .rbrcap extension.
        Assert.True(File.Exists(Path.Combine(s.Folder, "captures", id + ".rbrcap")));
        var run = s.App.Store.Load(id)!;
        // Ch.Speed is the channel the test name says comes from position, checked next to the
        // game's own Ch.GameSpeed; any sample above 10 shows real motion, not a channel left at
        // zero.
        Assert.Contains(run[Ch.Speed], v => v > 10);
        Assert.Contains(run[Ch.GameSpeed], v => v > 10);
    }

    [Fact]
    public void StandingStartDemosRecordForWrcAndDr2()
    {
        using var s = new Started();
        Assert.Contains("Recorded", s.Do("simulate wrc launch"));
        Assert.Contains("Recorded", s.Do("simulate dr2 launch"));
        // rbr has no standing-start demo, so its answer opens with that refusal instead of
        // Recorded.
        Assert.StartsWith("There is no standing-start", s.Do("simulate rbr launch"));
    }

    [Fact]
    public void RunsAreListedShownEditedExportedImportedWrittenAsCsvAndDeleted()
    {
        using var s = new Started();
        var id = s.Simulate("dr2");
        // The runs list and the show output are joined, so the label may come from either; the dr2
        // demo stage has no known name and shows its 3.00 km length.
        Assert.Contains("Unknown stage (3.00 km)", s.Do("runs") + s.Do($"show {id}"), StringComparison.Ordinal);
        // edit answers with the first eight characters of the run id, and everything after "notes"
        // becomes the notes text.
        Assert.StartsWith(id[..8], s.Do($"edit {id} notes wet in places"));
        Assert.Equal("wet in places", s.App.Store.GetMeta(id)!.Notes);
        var file = Path.Combine(s.Folder, "shared.rcrun");
        Assert.StartsWith("Exported", s.Do($"export {id} \"{file}\" me"));
        // A second Started has its own folder and ports, so importing there proves the exported
        // file carries the run on its own; it becomes that instance's only run, with source
        // "imported".
        using (var other = new Started())
        {
            Assert.StartsWith("Imported", other.Do($"import \"{file}\""));
            Assert.Equal("imported", other.App.Store.List().Single().Source);
        }
        var csv = Path.Combine(s.Folder, "run.csv");
        s.Do($"csv {id} \"{csv}\"");
        // The CSV's first line is a header, starting with time, distance and speed in that order.
        Assert.StartsWith("Time (s),Distance (m),Speed (km/h)", File.ReadLines(csv).First());
        Assert.StartsWith("Deleted", s.Do($"delete {id}"));
        // After the only run is deleted, the runs command reports an empty store.
        Assert.Equal("No runs yet.", s.Do("runs"));
    }

    [Fact]
    public void WrcTelemetryConfigIsInstalledCheckedAndRemoved()
    {
        using var s = new Started();
        var folder = Path.Combine(s.Folder, "wrc");
        Directory.CreateDirectory(folder);
        // A config.json with an empty packets list is enough for a WRC folder that reports "not
        // set up".
        File.WriteAllText(Path.Combine(folder, "config.json"), """{"udp":{"packets":[]}}""");
        Assert.Contains("not set up", s.Do("wrc-config"));
        Assert.Contains("ready", s.Do("wrc-config install"));
        // Install places jalritix.json in a udp subfolder next to config.json.
        Assert.True(File.Exists(Path.Combine(folder, "udp", "jalritix.json")));
        Assert.StartsWith("Removed", s.Do("wrc-config remove"));
        Assert.Contains("not set up", s.Do("wrc-config"));
        // With a config.json that is not valid JSON, install must not report a failure and must
        // leave the file exactly as it was.
        File.WriteAllText(Path.Combine(folder, "config.json"), "{not json");
        Assert.DoesNotContain("failed", s.Do("wrc-config install"));
        Assert.Equal("{not json", File.ReadAllText(Path.Combine(folder, "config.json")));
    }

    [Fact]
    public void BorderlessIsReadAndSetForAcr()
    {
        using var s = new Started();
        // The file is written where Started pointed AcrConfig; with every fullscreen mode set to 0
        // the game reads as exclusive fullscreen.
        File.WriteAllText(Path.Combine(s.Folder, "GameUserSettings.ini"),
            "[/Script/Engine.GameUserSettings]\r\nFullscreenMode=0\r\nLastConfirmedFullscreenMode=0\r\nPreferredFullscreenMode=0\r\n");
        Assert.Equal("exclusive fullscreen", s.Do("borderless acr"));
        // Setting borderless answers that it is now borderless and mentions a backup.
        Assert.StartsWith("borderless (backup", s.Do("borderless acr set"));
    }

    [Fact]
    public void SetupScreensReadBeforeTheStageAreJoinedToTheRun()
    {
        using var s = new Started();
        // One setup screen: a "Car setup | Gravel" title, a Brakes label and a "Front bias" label
        // with the value 0.62 beside it.
        var screen = new ScreenText([
            new TextLine("Car setup | Gravel", .05, .05, .3, .03), new TextLine("Brakes", .75, .19, .1, .02),
            new TextLine("Front bias", .30, .30, .08, .02), new TextLine("0.62", .40, .30, .05, .02)]);
        // The screen is parsed and observed twice before any stage runs; the next acr run recorded
        // must carry what was read.
        for (int i = 0; i < 2; i++) s.App.AcrSetup.Observe(AcrScreenParser.Parse(screen), DateTime.UtcNow);
        var meta = s.App.Store.GetMeta(s.Simulate("acr"))!;
        // The 0.62 on screen is stored as "62%" under the key brakes.bias.
        Assert.Equal("62%", meta.Setup!.Values["brakes.bias"]);
    }

    [Fact]
    public void ReviewCompareHistoryAndStatsReadStoredRuns()
    {
        using var s = new Started();
        // Both runs are dr2 demos; the clubman one is compared against the default one as the
        // reference, so it must come out slower.
        var ace = s.Simulate("dr2");
        var club = s.Simulate("dr2 clubman");
        Assert.DoesNotContain("too short", s.Do($"review {club}"));
        var compare = s.Do($"compare {club} {ace}");
        Assert.Contains("slower than the reference", compare);
        // The compare output holds a value followed by " s" and two spaces, as in a column of
        // seconds.
        Assert.Contains(" s  ", compare);
        Assert.Contains("Theoretical best", s.Do($"history {ace}"));
        Assert.Contains("gear 1", s.Do($"stats {ace}"));
    }

    [Fact]
    public void SpokenDebriefSaysTheLatestRunInWords()
    {
        using var s = new Started();
        s.Simulate("dr2");
        // Waits for the voice's Running task so any speaking still going on after the run ends
        // before speak is issued.
        s.App.Voice.Running.Wait();
        Assert.Equal("Started", s.Do("speak"));
        // LastSaid holds the lines handed to speech for the debrief.
        var said = string.Join(" ", s.Speech.LastSaid);
        Assert.Contains("You finished in 1 minute", said);
        // No clock form such as 1:02.3 may remain; times must be spoken in words.
        Assert.DoesNotMatch(@"\d:\d\d\.\d", said);
    }

    [Fact]
    public void OverlayOpensStepsPinsAndCloses()
    {
        using var s = new Started();
        // A WRC run is recorded first so the overlay has a run to show.
        s.Simulate("wrc");
        Assert.Equal("Overlay open.", s.Do("overlay"));
        // next and select step through the overlay; only the pin that follows is checked.
        s.Do("next");
        s.Do("select");
        Assert.Equal("Pinned.", s.Do("pin softer rear springs"));
        // The pinned note is printed together with the top-right position it is shown at.
        Assert.Contains(s.Printed, l => l.Contains("softer rear springs") && l.Contains("top-right"));
        Assert.Equal("Overlay closed.", s.Do("overlay close"));
        // The overlay also prints its lines, each starting "[overlay] >>".
        Assert.Contains(s.Printed, l => l.StartsWith("[overlay] >>"));
    }

    [Fact]
    public void HotkeysAndWheelButtonsAnswerOffWindows()
    {
        using var s = new Started();
        // Off Windows the bind listing still shows speech with no key set, and binding answers
        // with a single refusal line.
        Assert.Contains("speech: key none", s.Do("bind"));
        Assert.Equal("Hotkeys and wheel buttons need Windows.", s.Do("bind overlay keys"));
    }

    [Fact]
    public void VideoSettingsKeepAndClipsEndWithTheNamedMediaFoundationError()
    {
        using var s = new Started();
        // Turning video on is kept in the settings, checked just below.
        Assert.StartsWith("Video on", s.Do("video on"));
        Assert.True(s.App.Settings.Video);
        var id = s.Simulate("wrc");
        Directory.CreateDirectory(s.App.Store.VideoDirectory);
        // A file of 1000 zero bytes stands as the run's video, and UpdateMeta links it by name so
        // clip and folder moves find it.
        File.WriteAllBytes(Path.Combine(s.App.Store.VideoDirectory, id + ".mp4"), new byte[1000]);
        s.App.Store.UpdateMeta(id, m => m.VideoFile = id + ".mp4");
        // Clipping this file ends with an answer naming the PlatformNotInitialized error.
        Assert.Contains("PlatformNotInitialized", s.Do($"clip {id} 30"));
        var moved = Directory.CreateTempSubdirectory("videos-").FullName;
        // Pointing the video folder elsewhere moves the one linked file and reports "1 of 1
        // moved".
        Assert.Contains("1 of 1 moved", s.Do($"video folder \"{moved}\""));
        Assert.True(File.Exists(Path.Combine(moved, id + ".mp4")));
        // This folder lies outside the data folder, so Started's Dispose would not delete it.
        Directory.Delete(moved, true);
    }

    [Fact]
    public void VideoFolderInsideTheProgramsOwnFolderIsRefusedAndTheDefaultOneAccepted()
    {
        using var s = new Started();
        // A video folder inside the program's own base directory is refused.
        Assert.Contains("where JalriTix itself is installed", s.Do($"video folder \"{Path.Combine(AppContext.BaseDirectory, "videos")}\""));
        // The default folder is accepted; video was never turned on in this instance, so the
        // answer reports it off.
        Assert.StartsWith("Video off", s.Do($"video folder \"{s.App.Store.DefaultVideoDirectory}\""));
    }

    [Fact]
    public void SetupCatalogueLibraryAndTemplate()
    {
        using var s = new Started();
        Assert.Contains("spring.frontRate", s.Do("setups catalogue dr2"));
        // setups save takes a name, a game and key=value pairs; one pair gives "1 values".
        Assert.StartsWith("Saved gravel with 1 values", s.Do("setups save gravel dr2 spring.frontRate=30"));
        Assert.Contains("gravel", s.Do("setups list"));
        Assert.Equal("Deleted.", s.Do("setups delete gravel"));
        Assert.NotEmpty(s.Do("setups template"));
    }

    [Fact]
    public void KnowledgeNotesAndSpelling()
    {
        using var s = new Started();
        var saved = s.Do("knowledge note Braking \"brake before the crest\"");
        // Cuts "Saved note " off the front and the last character off the end; "Saved note abc."
        // gives "abc".
        var id = saved["Saved note ".Length..^1];
        Assert.Contains("Braking", s.Do("knowledge list"));
        Assert.Contains("brake before the crest", s.Do($"knowledge show {id}"));
        Assert.Equal("Deleted.", s.Do($"knowledge delete {id}"));
        Assert.Equal("Spelling: british.", s.Do("spelling british"));
        // With british spelling chosen, a text after "spelling" comes back converted: "Tire color"
        // becomes "Tyre colour".
        Assert.Equal("Tyre colour", s.Do("spelling Tire color"));
        s.Do("spelling american");
    }
}

[Collection("start")]
public class StartLiveLaunchTests
{
    [Fact]
    public void LiveLaunchSaysItsLineOnAStandingStartOnceTheCarsStartsAreLearned()
    {
        using var s = new Started();
        for (int i = 0; i < 6; i++)
        {
            // Six standing starts with reactions from 0.2 s to 0.45 s in 0.05 s steps are saved
            // with source "recorded", not as simulator output, so the program can learn this car's
            // starts from them.
            var start = Simulator.RecordWrcLaunch(new SimLaunch { ReactionSeconds = 0.2 + 0.05 * i })!;
            start.Meta.Source = "recorded";
            s.App.Store.Save(start);
        }
        // Refresh rebuilds the profiles from the stored runs and is waited on, so the learned
        // starts are ready before the live launch.
        s.App.Profiles.Refresh().Wait();
        s.App.Settings.LiveLaunchDelay = 2;
        s.Simulate("wrc launch");
        var (said, at) = s.App.LiveLaunch.LastSaid!.Value;
        Assert.InRange(at, 2 + 2, 2 + 2 + 5); // after GO (a 2 s countdown) and the 2 s delay, never over 5 s late
        // The call must also be printed as a "(voice)" line; its first ten characters are enough
        // to match.
        Assert.Contains(s.Printed, l => l.StartsWith("(voice)") && l.Contains(said[..10]));
    }
}
