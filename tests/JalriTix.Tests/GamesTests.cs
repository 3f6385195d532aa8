/*
 * Feeds each game's recording path with simulated input and checks what comes out: the WRC run
 * from a generated stage, WRC names from the game's ids file with numbers as fallback, the Dr2
 * pick between twin cars from wheel speeds, both on its own and live in the run tracker, RBR
 * packets through its tracker, RBR setup text parsed into limits, and the Dr2 launch demo. Each
 * test builds its own simulator or temporary folder, so none depends on another.
 */
using JalriTix.Core.Analysis;
using JalriTix.Core.Games.Dr2;
using JalriTix.Core.Games.Rbr;
using JalriTix.Core.Games.Wrc;
using JalriTix.Core.Simulation;
using JalriTix.Core.Telemetry;
using Xunit;

namespace JalriTix.Tests;

public class GamesTests
{
    [Fact]
    public void WrcLayoutDecodesASimulatedStage()
    {
        var stage = SimStage.Generate(3, 2500);
        var run = Simulator.Record(stage, SimDriver.Ace);
        Assert.NotNull(run);
        Assert.True(run.Meta.Finished);
        Assert.Equal("demo", run.Meta.Source);
        Assert.Equal("wrc:60001:60003", run.Meta.StageKey);
        // The recorded time matches the time of an identical drive to three decimals.
        Assert.Equal(Simulator.StageTime(Simulator.Drive(stage, SimDriver.Ace)), run.Meta.TimeSeconds, 3);
        Assert.Equal(2500, run.Meta.StageLength);
    }

    [Fact]
    public void WrcIdsNameFromTheGameFileAndFallBackToNumbers()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        // With no ids file, and below with a file that is not JSON, Load hands back the shared
        // Empty instance.
        Assert.Same(WrcIds.Empty, WrcIds.Load(dir));
        Directory.CreateDirectory(Path.Combine(dir, "readme"));
        File.WriteAllText(Path.Combine(dir, "readme", "ids.json"), "not json");
        Assert.Same(WrcIds.Empty, WrcIds.Load(dir));
        // The location entry with a string id and no name does not stop the rest loading, as the
        // next assertions show.
        File.WriteAllText(Path.Combine(dir, "readme", "ids.json"), """
            {"locations": [{"id": 3, "name": "Rally Sweden"}, {"id": "x"}],
             "routes": [{"id": 7, "name": "Hof-Finnskog"}],
             "stage_result_status": [{"id": 2, "name": "Timed Out"}, {"id": 3, "name": "Disqualified"}]}
            """);
        var ids = WrcIds.Load(dir);
        Assert.Equal("Rally Sweden", ids.Location(3));
        Assert.Equal("Hof-Finnskog", ids.Route(7));
        // Status names are lowercased with spaces turned to underscores: Timed Out becomes
        // timed_out.
        Assert.Equal("timed_out", ids.ResultStatus(2));
        Assert.Equal("disqualified", ids.ResultStatus(3));
        // An id the file does not name comes back as its number in text, and Empty answers every
        // id that way.
        Assert.Equal("8", ids.Route(8));
        Assert.Equal("60001", ids.Vehicle(60001));
        Assert.Equal("60001", WrcIds.Empty.Location(60001));
    }

    /// <summary>
    /// Only name and drive type differ between the two test cars.
    /// </summary>
    private static Dr2Car Car(string name, string drive) => new(1, name, "C", drive, "H", true, false, 800, 150, 5);

    [Theory]
    [InlineData(1.00, 1.10, 5.0, "R")]     // rear clearly ahead: the RWD twin
    [InlineData(1.10, 1.00, 5.0, null)]    // front driven: neither twin
    [InlineData(1.00, 1.005, 5.0, "4")]    // axles together: the 4WD twin
    [InlineData(1.00, 1.025, 5.0, null)]   // too close to the line to call
    [InlineData(1.00, 1.10, 1.0, null)]    // not long enough
    public void Dr2TwinFromWheelsPicksByAxle(double front, double rear, double seconds, string? expected)
    {
        var pair = new[] { Car("R", "RWD"), Car("4", "4WD") };
        // The axle the reading reports is taken with a 0.02 margin: 1.00 against 1.10 is rear,
        // 1.00 against 1.005 is both, and 1.00 against 1.025 is still rear, so its null
        // expectation shows FromWheels wants a wider lead before calling rear drive.
        var axle = rear - front > 0.02 ? "rear" : front - rear > 0.02 ? "front" : "both";
        Assert.Equal(expected, Dr2Twins.FromWheels(pair, new DriveReading(axle, front, rear, seconds))?.Name);
    }

    [Fact]
    public void Dr2TwinFromWheelsNeedsAReading()
    {
        var pair = new[] { Car("R", "RWD"), Car("4", "4WD") };
        // A reading with enough seconds but none of the axle data, or no reading, names no twin.
        Assert.Null(Dr2Twins.FromWheels(pair, DriveReading.None with { Seconds = 10 }));
        Assert.Null(Dr2Twins.FromWheels(pair, null));
    }

    [Fact]
    public void Dr2TwinIsSettledFromTheWheelsWhileDriving()
    {
        // Fiat 131 Abarth (RWD) and Impreza NR4 (4WD) send the same engine figures; the simulated car spins no wheel.
        var tracker = new Dr2RunTracker(() => "T");
        bool? live = null;
        // The ??= keeps the answer from the first CarDecided event only: whether frames had
        // already arrived when the car was decided.
        tracker.CarDecided += (_, _) => live ??= tracker.FramesSoFar().Count > 0;
        var run = Dr2Simulator.Record(SimStage.Generate(3, 3000), SimDriver.Ace,
            new Dr2SimOptions { Car = (837.758056640625f, 178.02359008789062f, 5f) }, tracker);
        Assert.True(live);
        Assert.Equal(("Subaru Impreza WRX STI NR4", "NR4/R4", Dr2CarSources.DrivenWheels), (run.Meta.Car, run.Meta.CarClass, run.Meta.CarSource));
    }

    [Fact]
    public void RbrSimulatedStageRecordsThroughTheTracker()
    {
        var stage = SimStage.Generate(5, 2200);
        var frames = Simulator.Drive(stage, SimDriver.Ace);
        // A names source that returns null leaves the car named by its number, Car 0 below.
        var tracker = new RbrRunTracker(new RbrNames(() => null), () => "T");
        Run? run = null;
        tracker.RunCompleted += r => run = r;
        var t0 = DateTime.UtcNow;
        // Each packet is stamped with the start time plus its simulated time, negative during the
        // countdown.
        foreach (var (time, data) in RbrSimulator.Packets(stage, frames)) tracker.Handle(data, t0.AddSeconds(time));
        // A 7-byte packet is not recognised: Handle returns false and the Unrecognised count rises
        // to one.
        Assert.False(tracker.Handle(new byte[7], t0));

        Assert.NotNull(run);
        Assert.True(run.Meta.Finished);
        Assert.Equal("demo", run.Meta.Source);
        Assert.Equal($"rbr:{RbrRunTracker.SimulatedStageBase + 5}", run.Meta.StageKey);
        Assert.Equal("Car 0", run.Meta.Car);
        Assert.Equal(2200, run.Meta.StageLength);
        Assert.Equal(Simulator.StageTime(frames), run.Meta.TimeSeconds, 3);
        Assert.Equal(frames[^1].Gear, run[Ch.Gear][^1]);
        Assert.Equal(1, tracker.Live.Unrecognised);
        // Packets counts every frame, the 7-byte packet and the countdown, CountdownSeconds times
        // FrameRate packets.
        Assert.Equal(frames.Count + 1 + RbrSimulator.CountdownSeconds * Simulator.FrameRate, tracker.Live.Packets);
    }

    [Fact]
    public void RbrSetupReadsNamedSectionPairs()
    {
        // Text after a semicolon is dropped, a parenthesised section takes its quoted name, and
        // each numeric key becomes Section.Key; Name Gravel is not a number, so the four tyre
        // values and two diff values make six entries, with 3.0e5 read as 300000.
        var limits = RbrResults.ParseSetup("""
            ; car setup
            ("TyreOptionsLF" Pressure 200000 PressureMin 150000 PressureMax 3.0e5 ; kPa x 1000
              PressureStep 5000)
            DriveOptions ("DriveOptions" Name "Gravel" CenterDiffTorqueMin 0 CenterDiffTorqueMax -1.5)
            """);
        Assert.Equal(150000, limits["TyreOptionsLF.PressureMin"]);
        Assert.Equal(300000, limits["TyreOptionsLF.PressureMax"]);
        Assert.Equal(5000, limits["TyreOptionsLF.PressureStep"]);
        Assert.Equal(-1.5, limits["DriveOptions.CenterDiffTorqueMax"]);
        Assert.Equal(6, limits.Count);
        // Text with no section in it yields an empty map rather than an error.
        Assert.Empty(RbrResults.ParseSetup("\u0001\u0002 garbage 12 (( 3"));
    }

    [Fact]
    public void Dr2LaunchDemoRecords()
    {
        var run = Dr2Simulator.RecordLaunch(new SimLaunch());
        Assert.NotNull(run);
        Assert.Equal("demo", run.Meta.Source);
        // The launch demo must record more than 400 of distance.
        Assert.True(run.Meta.DistanceCovered > 400);
    }
}
