/*
 * Checks the program's network services against a StandInServer on loopback, judging by the files
 * the server keeps on disk. xUnit builds a new instance for each test, so each test gets its own
 * server folder, port and Started. The constructor picks a free TCP port, starts the server on it
 * and points a Started at that address. Dispose undoes this in reverse: the program first, then it
 * cancels the server and waits for it before deleting its folder. Kept lists what the server
 * stored under one kind of subfolder.
 */
using System.Net;
using System.Net.Sockets;
using JalriTix.Server;
using Xunit;

namespace JalriTix.Tests;

/// <summary>The services, from the program's commands to the stand-in server on loopback.</summary>
[Collection("start")]
public sealed class StartServicesTests : IDisposable
{
    private readonly string _server = Directory.CreateTempSubdirectory("server-").FullName;
    private readonly CancellationTokenSource _stop = new();
    private readonly Task _running;
    private readonly Started _s;

    public StartServicesTests()
    {
        // Listening on port 0 makes the system choose a free port; the listener is stopped at once
        // so the server can bind that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _running = StandInServer.RunAsync(port, _server, _stop.Token);
        _s = new Started($"http://127.0.0.1:{port}/");
    }

    public void Dispose()
    {
        _s.Dispose();
        _stop.Cancel();
        // Waiting for the server to stop before its folder is deleted.
        _running.Wait();
        Directory.Delete(_server, true);
    }

    /// <summary>
    /// Gives an empty array when the server has not yet made that kind's folder.
    /// </summary>
    private string[] Kept(string kind) =>
        Directory.Exists(Path.Combine(_server, kind)) ? Directory.GetFiles(Path.Combine(_server, kind)) : [];

    [Fact]
    public void AnErrorInACommandLeavesACrashReportThatIsSentOnceApproved()
    {
        var id = _s.Simulate("acr");
        // Overwriting the stored run file makes the next review fail to load it and leave a crash
        // report.
        File.WriteAllText(_s.App.Store.GetPath(id)!, "not a run");
        Assert.Contains("crash report", _s.Do($"review {id}"));
        var report = _s.App.Crashes.List().Single().Report.Id;
        // A report not yet approved is not sent, so nothing is counted.
        Assert.Equal("Sent 0 of 0 approved reports.", _s.Do("crash send"));
        _s.Do($"crash approve {report} it happened after a stage");
        Assert.Equal("Sent 1 of 1 approved reports.", _s.Do("crash send"));
        // The note given when approving reaches the crash file on the server.
        Assert.Contains("it happened after a stage", File.ReadAllText(Kept("crash").Single()));
        Assert.Equal("No crash reports.", _s.Do("crash"));
    }

    [Fact]
    public void SurveyAnswersAndProfileStatsArriveAndAreDeletedOnRequest()
    {
        _s.Do("survey answer games=wrc,rbr controls=wheel");
        // The survey answers arrive with "rbr" as a quoted JSON string.
        Assert.Contains("\"rbr\"", File.ReadAllText(Kept("survey").Single()));
        _s.Do("survey delete");
        Assert.Empty(Kept("survey"));

        _s.Simulate("acr");
        Assert.Equal("Sent.", _s.Do("profile-stats on"));
        Assert.Single(Kept("profile-stats"));
        _s.Do("profile-stats off");
        // Removal on the server is polled for up to 150 × 100 ms, 15 s in all.
        for (int i = 0; i < 150 && Kept("profile-stats").Length > 0; i++) Thread.Sleep(100);
        Assert.Empty(Kept("profile-stats"));
    }

    [Fact]
    public void UpdateCheckReportsTheNewerVersionOfTheChannelFollowed()
    {
        Directory.CreateDirectory(Path.Combine(_server, "feed"));
        // The stable feed lists 1.0.0 and 1.4.2, and 1.4.2 is reported; on staging only 1.0.0 is
        // listed, and the running version counts as the newest there.
        File.WriteAllText(Path.Combine(_server, "feed", "stable.json"), """{"Assets":[{"Version":"1.0.0"},{"Version":"1.4.2"}]}""");
        File.WriteAllText(Path.Combine(_server, "feed", "staging.json"), """{"Assets":[{"Version":"1.0.0"}]}""");
        Assert.StartsWith("Version 1.4.2 is out on the stable channel", _s.Do("update"));
        Assert.StartsWith("This is the newest version on the staging channel", _s.Do("update channel staging"));
    }
}
