using System;
using System.Collections.Generic;
using JalriTix.Core.Games.Acr;
using JalriTix.Core.Telemetry;

namespace JalriTix.Core.Simulation;

/// ACR's shared memory re-created from a recorded drive, so a run shows what telemetry from the game itself would.
public static class AcrSimulator
{
    private struct SnapshotState
    {
        public Run drive;
        public int physics;
        public int graphics;
        public string track;
        public string configuration;
        public string car;
        public double length;
        public float sign;
    }

    private static AcrSnapshot At(double clock, string printed, float distance, int i, bool blank, ref SnapshotState a)
    {
        var speed = a.drive[Ch.Speed][i];
        var snapshot = new AcrSnapshot
        {
            PhysicsPacket = a.physics++,
            GraphicsPacket = a.graphics++,
            Status = AcrStart.Driving,
            CurrentTime = printed,
            CurrentTimeMs = (int)Math.Round(clock * 1000),
            DistanceTraveled = 37.5f + distance,
            Track = a.track,
            TrackConfiguration = a.configuration,
            CarModel = a.car,
            TrackSplineLength = (float)(a.length + 180),
            MaxRpm = 8000,
            TyreRadius = new float[] { 0.32f, 0.32f, 0.32f, 0.32f },

            // World axes the way ACR records them: lateral flipped when the axes are mirrored.
            X = a.sign * a.drive[Ch.X][i],
            Y = a.drive[Ch.Y][i],
            Z = a.drive[Ch.Z][i],
        };
        if (blank) return snapshot;

        var slip = a.drive[Ch.SlipAngle][i] * MathF.PI / 180f;
        snapshot.Gas = a.drive[Ch.Throttle][i];
        snapshot.Brake = a.drive[Ch.Brake][i];
        snapshot.Clutch = a.drive[Ch.Clutch][i];
        snapshot.Steer = a.drive[Ch.Steering][i];
        snapshot.Gear = (int)a.drive[Ch.Gear][i] + 1;
        snapshot.Rpm = (int)a.drive[Ch.Rpm][i];
        snapshot.SpeedKmh = speed * 3.6f;
        snapshot.AccG = new float[] { a.sign * a.drive[Ch.LatG][i], 1f, a.sign * a.drive[Ch.LongG][i] };
        snapshot.LocalVelocity = new float[] { a.sign * speed * MathF.Sin(slip), 0f, speed * MathF.Cos(slip) };
        snapshot.WheelAngularSpeed = new float[]
        {
            a.drive[Ch.WheelFL][i] / 0.32f, a.drive[Ch.WheelFR][i] / 0.32f, a.drive[Ch.WheelRL][i] / 0.32f, a.drive[Ch.WheelRR][i] / 0.32f,
        };
        snapshot.SuspensionTravel = new float[] { a.drive[Ch.SuspFL][i], a.drive[Ch.SuspFR][i], a.drive[Ch.SuspRL][i], a.drive[Ch.SuspRR][i] };
        snapshot.BrakeTemp = new float[]
        {
            a.drive[Ch.BrakeTempFL][i] + 273.15f, a.drive[Ch.BrakeTempFR][i] + 273.15f, a.drive[Ch.BrakeTempRL][i] + 273.15f, a.drive[Ch.BrakeTempRR][i] + 273.15f,
        };
        snapshot.AirTemp = 290f;
        snapshot.RoadTemp = 304f;
        snapshot.TyreCoreTemperature = new float[] { 353f, 353f, 353f, 353f };
        return snapshot;
    }

    /// A moment with no session, two seconds on the start line, then the drive, then - when it finished - a run past
    /// the finish line with the clock stopped, so the end of a stage is shown the way it happens - the snapshots keep arriving.
    public static IEnumerable<(double Time, AcrSnapshot Snapshot)> Snapshots(Run drive, string track, string configuration, string car, bool mirrorAxes = false)
    {
        SnapshotState a = new() { drive = drive, track = track, configuration = configuration, car = car, sign = mirrorAxes ? -1f : 1f, physics = 1, graphics = 1, length = drive.Meta.StageLength };

        for (var i = 0; i < 10; i++) yield return (-3 + i * 0.05, At(0, "", 0, 0, blank: true, ref a));
        for (var i = 0; i < 60; i++) yield return (-2.5 + i / 30.0, At(0, AcrLayout.FormatClock(0), 0, 0, false, ref a));

        var origin = a.drive[Ch.Time][0];
        for (var i = 0; i < a.drive.Count; i++)
        {
            var time = a.drive[Ch.Time][i] - origin + 0.001;
            yield return (time, At(time, AcrLayout.FormatClock(time), a.drive[Ch.Distance][i], i, false, ref a));
        }

        var end = a.drive.Count - 1;
        if (a.drive.Meta.Finished)
        {
            var total = a.drive[Ch.Time][end] - origin + 0.001;
            var printed = AcrLayout.FormatClock(total);
            for (var i = 1; i <= 40; i++) yield return (total + i / 60.0, At(total, printed, a.drive[Ch.Distance][end] + i * 0.8f, end, false, ref a));
        }

        for (var i = 0; i < 5; i++) yield return (a.drive[Ch.Time][end] - origin + 2f + i * 0.05, At(0, "", 0, end, blank: true, ref a));
    }

    /// The tracker reads exactly what it reads from the game, so the run it records is the drive's own, re-earned
    /// through the same layout.
    public static Run? Record(Run drive, string track, string configuration, string car, string driver, bool mirrorAxes = false)
    {
        var tracker = new AcrRunTracker(() => driver);
        Run? recorded = null;
        tracker.RunCompleted += run => recorded = run;
        var now = DateTime.UtcNow;
        foreach (var (time, snapshot) in Snapshots(drive, track, configuration, car, mirrorAxes))
        {
            var (physics, graphics, statics) = AcrLayout.Encode(snapshot);
            tracker.Handle(AcrLayout.Decode(physics, graphics, statics), now.AddSeconds(time + 5));
        }
        return recorded;
    }
}
