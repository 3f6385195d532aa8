using System;
using System.Collections.Generic;
using System.Linq;
using JalriTix.Core.Analysis;
using JalriTix.Core.Telemetry;

namespace JalriTix.Core.Speech;

/// <summary>
/// What one step of the watch did, worked out for the frames caught so far while driving.
/// </summary>
public enum LiveLaunchStep
{
    /// <summary>Nothing to say yet: the GO has not been caught, the 0.2 second gap since the last attempt has not
    /// passed, the moment has not come, or there is no reading yet.</summary>
    Wait,

    /// <summary>Say <see cref="LiveLaunchState.Said"/>.</summary>
    Speak,

    /// <summary>Nothing will ever be said this attempt (the chance has passed, five seconds after its moment).
    /// The watch ends.</summary>
    GiveUp
}

/// <summary>
/// For tracking the start.
/// Per GO we wait for the moment (a set number of seconds after GO), then try to build the launch line every
/// 0.2 seconds, for at most 5 seconds.
///
/// A pure class so that the watch's decisions can be followed while stepping frames already gathered. Runs from
/// <see cref="LiveLaunch"/>.
/// </summary>
public sealed class LiveLaunchState
{
    private readonly RunMeta _meta;
    private readonly Learned<LaunchLevel> _level;
    private readonly int _delaySeconds;
    private readonly UnitSystem _unit;
    private readonly string? _driven;
    private double? _green;
    private double _lastWork;

    /// <param name="driven">The driven axle known for this car, used when the run's own calibration finds none,
    /// or <see langword="null"/>.</param>
    public LiveLaunchState(RunMeta meta, Learned<LaunchLevel> level, int delaySeconds, UnitSystem unit, string? driven = null)
    {
        this._meta = meta;
        this._level = level;
        this._delaySeconds = delaySeconds;
        this._unit = unit;
        this._driven = driven;
        _lastWork = double.NegativeInfinity;
    }

    /// <summary>When GO was first seen, on the frames' own clock. <see langword="null"/> until GO
    /// has been seen.</summary>
    public double? Green => _green;

    /// <summary>The last reading that was turned into a line, or <see langword="null"/> before one.</summary>
    public LaunchReading? Reading { get; private set; }

    /// <summary>What that line is.</summary>
    public string? Said { get; private set; }

    /// <summary>Reads what has been caught so far. Anything wrong along the way is "wait".</summary>
    public LiveLaunchStep Step(IReadOnlyList<float[]> frames, double now)
    {
        if (frames.Count == 0) return LiveLaunchStep.Wait;
        if (_green is null)
        {
            // GO is the first frame whose stage time has started.
            if (frames[frames.Count - 1][(int)Ch.Time] <= 0) return LiveLaunchStep.Wait;
            for (var k = 0; k < frames.Count; k++)
            {
                if (frames[k][(int)Ch.Time] > 0) { _green = frames[k][(int)Ch.Clock] - frames[k][(int)Ch.Time]; break; }
            }
        }
        var green = _green!.Value;
        // Not yet the moment to speak.
        if (now < green + _delaySeconds) return LiveLaunchStep.Wait;
        // Caught too late: a line long after the start would no longer fit what the driver is doing.
        if (now > green + _delaySeconds + 5) return LiveLaunchStep.GiveUp;
        // Try at most every 0.2 seconds.
        if (now - _lastWork < 0.2) return LiveLaunchStep.Wait;
        _lastWork = now;
        var line = Work(frames, now - green);
        if (line is null) return LiveLaunchStep.Wait;
        Said = line;
        return LiveLaunchStep.Speak;
    }

    // Builds the launch line from the frames so far, the same way the debrief reads the launch.
    private string? Work(IReadOnlyList<float[]> frames, double sinceGreen)
    {
        try
        {
            var raw = Run.FromFrames(new RunMeta
            {
                Id = _meta.Id, Game = _meta.Game, Car = _meta.Car, StageKey = _meta.StageKey, Conditions = _meta.Conditions,
            }, frames);
            GroundSpeed.Apply(raw);
            var calibration = WheelSlip.Calibrate(raw);
            // The calibration found no driven axle: use the one known for this car.
            if (calibration.HasSlip && calibration.DrivenAxle is null && _driven is not null && _meta.Game is "wrc" or "dr2")
                calibration = calibration with { DrivenAxle = _driven };
            var trace = Trace.FromRun(raw, 1);
            // No corner found yet → no launch corner.
            double? launchCorner = trace.Count < 50
                ? null
                : StageMap.FindCorners(trace, StageMap.Curvature(trace), _meta.Pacenotes).FirstOrDefault() is { } corner
                    ? corner.Start * trace.Step
                    : null;
            var facts = Launch.Start(raw, calibration, launchCorner);
            // Wheel slip is only measured when there is slip and wheel data to measure it from.
            double? gripLoss = calibration.HasSlip && facts.HasWheels
                ? SlipRunFacts.LaunchSlip(raw, calibration, facts)
                : null;
            var reading = LaunchCoach.Judge(facts, gripLoss, _level, _meta.Game, SlipProfile.SurfaceOf(_meta), _unit);
            // A reading that does not count says nothing.
            if (reading is null || !reading.Counts) return null;
            // The checkpoint the learned level keeps the best time for.
            var level = _level.Value;
            var ground = level.BestToSecond is not null ? "100" : level.BestToFirst is not null ? "50" : "30m";
            // The distance driven so far; a run with no distance reads 0.
            var distance = raw[Ch.Distance].Length == 0 ? 0f : raw[Ch.Distance][^1];
            // Until the launch corner has been passed or 15 seconds have gone, only a reading at that checkpoint is said.
            var past = (launchCorner is { } launchPast && distance >= launchPast) || sinceGreen >= 15;
            if (!past && reading.Measure != ground) return null;
            Reading = reading;
            return SpokenText.Say(reading.Spoken);
        }
        catch (Exception)
        {
            // A watch that throws ends the watch, never the stage.
            return null;
        }
    }
}
