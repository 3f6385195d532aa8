using JalriTix.Core.Analysis;
using JalriTix.Core.Games.Acr;
using JalriTix.Core.Telemetry;

namespace JalriTix.Core.Games.Dr2;

/// <summary>
/// Two cars the game's packets can't tell apart (same engine rates and gear count). When they drive different
/// axles, the wheel speeds settle which one is being driven.
/// </summary>
public static class Dr2Twins
{
    /// <summary>True for a pair of candidates that drive different axles, so the wheels can tell them apart.</summary>
    public static bool ByDrive(IReadOnlyList<Dr2Car> pair) => pair is [var a, var b] && a.Drive != b.Drive;

    /// <summary>A run of the frames so far, for reading the driven wheels mid-stage; the live frames and meta are
    /// left as they are.</summary>
    public static Run Partial(RunMeta meta, List<float[]> frames, AcrAxes.Convention axes)
    {
        var copy = frames.Select(f => (float[])f.Clone()).ToList();
        Dr2RunTracker.Rescale(copy);
        AcrAxes.Calibrate(copy, axes);
        return Run.FromFrames(new RunMeta
        {
            Id = meta.Id, Game = meta.Game, Car = meta.Car, StageKey = meta.StageKey, StageLength = meta.StageLength,
        }, copy);
    }

    /// <summary>The candidate whose driven axle the reading shows, once it has lasted long enough and the gap
    /// between the axles is clear of the line between driven and free; null until then.</summary>
    public static Dr2Car? FromWheels(IReadOnlyList<Dr2Car> pair, DriveReading? reading)
    {
        if (reading is not { Axle: not null } r || r.Seconds < CauseTuning.TwinDriveMinSeconds) return null;
        double driven = CauseTuning.SlipDrivenRise + CauseTuning.TwinDriveClearMargin;
        string? axle = r.Gap > driven ? "rear"
            : r.Gap < -driven ? "front"
            : Math.Abs(r.Gap) < CauseTuning.SlipDrivenRise - CauseTuning.TwinDriveClearMargin ? "both"
            : null;
        return axle is null ? null : pair.FirstOrDefault(c => c.Drive switch
        {
            "FWD" => "front",
            "RWD" => "rear",
            "4WD" => "both",
            _ => null,
        } == axle);
    }

    /// <summary>Names the car of the run, and says how it was settled (<see cref="Dr2CarSources"/>).</summary>
    public static void Apply(RunMeta meta, string carName, string source)
    {
        meta.Car = carName;
        meta.CarSource = source;
        if (Dr2Names.CarByName(carName) is { } car) meta.CarClass = car.Class;
    }
}
