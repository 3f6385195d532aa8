/*
 * Started starts the program as the tests use it: a fresh temp data folder, a free loopback UDP
 * port for each game's telemetry, and every printed and spoken line gathered into one queue. Do
 * passes one command line and returns the answer; Simulate runs a demo stage in fast mode, asserts
 * it was recorded and returns the id of the last saved run. StartTests then checks each game's
 * demo stage, half stages, a junk datagram and the one-line answers to bad commands.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using JalriTix.Core.Telemetry;
using Xunit;

namespace JalriTix.Tests;

/// <summary>The program as it is started: on a temp data folder, on ports of its own, answering typed commands.</summary>
public sealed class Started : IDisposable
{
    /// <summary>
    /// One new folder per instance; the game file paths below are set inside it unless given.
    /// </summary>
    public string Folder { get; } = Directory.CreateTempSubdirectory("jalritix-").FullName;
    /// <summary>
    /// A concurrent queue lets lines be added from any thread while tests read them.
    /// </summary>
    public ConcurrentQueue<string> Printed { get; } = new();
    public ShownSpeech Speech { get; }
    public App App { get; }
    public Commands Commands { get; }

    public Started(string? server = null, string? wrcFolder = null, string? rbrFolder = null)
    {
        // ShownSpeech writes what would be said into the same queue as printed output, which is
        // where the "(voice)" lines are found.
        Speech = new ShownSpeech(Printed.Enqueue);
        // WrcFolder defaults to a wrc folder inside the data folder, where the wrc-config tests
        // create their files; RbrFolder stays null unless given.
        App = new App(new AppOptions
        {
            DataFolder = Folder, Driver = "Tester", Server = server, WrcFolder = wrcFolder ?? Path.Combine(Folder, "wrc"),
            RbrFolder = rbrFolder, AcrSave = Path.Combine(Folder, "acr.sav"), AcrConfig = Path.Combine(Folder, "GameUserSettings.ini"),
            WrcPort = FreePort(), WrcEventPort = FreePort(), RbrPort = FreePort(), Dr2Port = FreePort(),
        }, Printed.Enqueue, Speech);
        Commands = new Commands(App);
    }

    public string Do(string line) => Commands.Execute(line);

    /// <summary>Drives a demo stage, as fast as the program takes it, and gives the id of the run it recorded.</summary>
    public string Simulate(string what)
    {
        // "fast" is always appended, so every demo stage runs at the program's fastest pace.
        var answer = Do("simulate " + what + " fast");
        Assert.Contains("Recorded", answer);
        // After a Recorded answer, LastSavedId names the run just saved.
        return App.LastSavedId!;
    }

    public static int FreePort()
    {
        // Binding to port 0 gets a free port; the socket is closed on leaving, so the App can bind
        // the same number.
        using var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
    }

    public void Dispose()
    {
        App.Dispose();
        // A delete that throws IOException is ignored, leaving the folder behind instead of
        // failing the test.
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}

[Collection("start")]
public class StartTests
{
    [Fact]
    public void SimulatedWrcStageSentOverLoopbackIsStoredAndReviewed()
    {
        using var s = new Started();
        var id = s.Simulate("wrc");
        var meta = s.App.Store.GetMeta(id)!;
        // The demo run is stored as wrc with source "demo" and marked finished.
        Assert.Equal(("wrc", "demo", true), (meta.Game, meta.Source, meta.Finished));
        Assert.Contains(s.Printed, line => line.StartsWith("Saved "));
        // The review printed after the run holds either a "Work next" line or a remark on a clean
        // run.
        Assert.Contains(s.Printed, line => line.Contains("Work next") || line.Contains("clean", StringComparison.OrdinalIgnoreCase));
        Assert.Contains(id[..8], s.Do("runs"));
        // The first eight characters of the id are enough to name the run.
        Assert.DoesNotContain("Unknown", s.Do($"review {id[..8]}"));
    }

    [Theory]
    [InlineData("dr2")]
    [InlineData("rbr")]
    [InlineData("acr")]
    public void EachGamesDemoStageIsRecordedFinished(string game)
    {
        using var s = new Started();
        var meta = s.App.Store.GetMeta(s.Simulate(game))!;
        Assert.Equal(game, meta.Game);
        Assert.True(meta.Finished);
        // Each full demo stage takes over a minute.
        Assert.True(meta.TimeSeconds > 60);
    }

    [Theory]
    [InlineData("wrc")]
    [InlineData("dr2")]
    [InlineData("rbr")]
    public void StageStoppedHalfWayLeavesANotFinishedRun(string game)
    {
        using var s = new Started();
        // The "half" suffix stops the demo part way, leaving a run not marked finished.
        var meta = s.App.Store.GetMeta(s.Simulate(game + " half"))!;
        Assert.False(meta.Finished);
    }

    [Fact]
    public void JunkDatagramIsCountedAndRecordsNothing()
    {
        using var s = new Started();
        using var udp = new UdpClient();
        // Seven zero bytes sent to the WRC telemetry port.
        udp.Send(new byte[7], 7, new IPEndPoint(IPAddress.Loopback, s.App.Options.WrcPort));
        // Polled for up to 50 × 20 ms, one second in all.
        for (int i = 0; i < 50 && s.App.Wrc.Live.Unrecognised == 0; i++) Thread.Sleep(20);
        Assert.Equal(1, s.App.Wrc.Live.Unrecognised);
        Assert.Empty(s.App.Store.List());
    }

    [Fact]
    public void UnknownCommandsMissingArgumentsAndUnknownIdsGetOneLine()
    {
        using var s = new Started();
        Assert.StartsWith("Unknown command", s.Do("fly"));
        Assert.StartsWith("Missing run.", s.Do("review"));
        Assert.StartsWith("review: No run", s.Do("review abc"));
        // Even compare with no arguments answers with a single line.
        Assert.DoesNotContain("\n", s.Do("compare"));
        Assert.Contains("Not running", s.Do("status"));
    }
}
