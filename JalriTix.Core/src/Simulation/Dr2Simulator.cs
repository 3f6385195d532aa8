/*
 * Turns simulated drives and launches into a timed stream of DR2 telemetry packets, and can replay
 * that stream through a Dr2RunTracker to get the Run it records. Packets yields zero packets, then
 * idle pre-stage packets, then one packet per frame with an optional pause. It then yields a
 * finish sequence chosen by the options, followed by more zero packets. Make builds each driving
 * packet from a PacketState that holds the mirror sign, the reported length and the options.
 * Record and RecordLaunch replay the packets with times offset from the current UTC time, then
 * tick the tracker past its result wait.
 */
using JalriTix.Core.Games.Dr2;
using JalriTix.Core.Telemetry;

namespace JalriTix.Core.Simulation;

public static class Dr2Simulator
{
    private const double Rate = 60.0, G = 9.80665;

    /// <summary>
    /// State shared by ref with Make for one Packets call: mirror is -1 or 1 and negates every
    /// X-side value, and length is the stage length the packets report.
    /// </summary>
    private struct PacketState
    {
        public float mirror;
        public float length;
        public Dr2SimOptions o;
    }

    public static IEnumerable<(double Time, byte[] Data)> Packets(
        SimStage stage, List<SimFrame> frames, Dr2SimOptions? options = null)
    {
        var o = options ?? new Dr2SimOptions();
        var p = new PacketState
        {
            o = o,
            length = o.TrackLength > 0 ? o.TrackLength : stage.Length,
            mirror = o.Mirror ? -1 : 1,
        };

        // Scales simulated metres to reported distance; a TrackLength of 10000 on a 5000 m stage
        // gives 2, so a frame at 2500 m reports 5000.
        var scale = p.length / stage.Length;  // DR2 STAGE reports game distance
        var buf = new byte[Dr2Packet.Size];
        double session = 400;                  // session clock (lifetime counter)

        // Because this is an iterator, the check runs on first enumeration; with no frames nothing
        // at all is yielded.
        if (frames.Count == 0)
            yield break;

        // Pre-stage: engine running, stage loaded, nothing moving.
        var idle = frames[0] with { Speed = 0, Throttle = 0, Brake = 0, LongAccel = 0,
            RearWheelSpeed = 0, Rpm = 1500, Gear = 1 };
        // Ten packets from -3 s to -2.55 s in 0.05 s steps, all sharing the one zero-filled
        // buffer.
        for (var i = 0; i < 10; i++)
            yield return (-3 + i * 0.05, buf);
        for (var i = 0; i < 90; i++)
        {
            // Cycles 1500 to 1740 rpm in 40 rpm steps; idle packets report stage time 0 and
            // distance -2.5 from -2.5 s to about -1.02 s.
            var rpm = 1500 + 40 * (i % 7);  // idle rev hunt
            yield return (-2.5 + i / Rate, Make(idle with { Rpm = rpm }, 0, -2.5,
                session + i / Rate, false, 0, ref p));
        }

        // Advances the session clock by the 90 idle packets at 60 per second, so it carries on
        // past the idle sequence.
        session += 1.5;
        var stageTime = 0f;
        // The pause fires once, at the middle frame's time; MaxValue means never.
        var pauseTime = p.o.Pause > 0 ? frames[frames.Count / 2].Time : double.MaxValue;
        double t = 0;
        // StopAt is clamped to 0..1; for 1000 frames, 0.25 sends the first 250.
        var limit = (int)(frames.Count * Math.Clamp(p.o.StopAt, 0, 1));

        for (var i = 0; i < Math.Min(frames.Count, limit); i++)
        {
            var f = frames[i];
            if (f.Time >= pauseTime)
            {
                pauseTime = double.MaxValue;
                // Sends Pause × 60 copies of the previous frame with frozen stage time and
                // distance; t grows by one tick each, shifting every later packet and session
                // time.
                for (var n = 0; n < (int)(p.o.Pause * Rate); n++)
                {
                    t += 1 / Rate;
                    yield return (frames[i - 1].Time + t,
                        Make(frames[i - 1], (float)(frames[i - 1].Time + 1 / Rate) + stageTime,
                            frames[i - 1].Distance * scale, session + frames[i - 1].Time + t, false, 0, ref p));
                }
            }
            // clock penalty: the game banks it when sampled ~halfway
            if (p.o.PenaltyOnClock > 0 && stageTime == 0 && i >= frames.Count / 2)
                stageTime = p.o.PenaltyOnClock;

            // Stage time is one tick ahead of frame time plus any banked clock penalty.
            yield return (f.Time + t, Make(f, (float)(f.Time + 1 / Rate) + stageTime,
                f.Distance * scale, session + f.Time + t, false, 0, ref p));
        }

        var last = frames[^1];
        // tail is the last frame's time shifted by the pause.
        var tail = last.Time + t;

        // With an early stop, no finish sequence is sent, only five zero packets starting 0.1 s
        // after the last frame sent.
        if (limit < frames.Count)
        {
            // Stopped early: empty packets from where sending ended.
            for (var k = 0; k < 5; k++)
                yield return (frames[Math.Max(0, limit - 1)].Time + t + 0.1 + k * 0.05, buf);
            yield break;
        }

        var end = Simulator.StageTime(frames) + 1 / Rate;
        // The posted result adds the banked clock penalty and PenaltyAtEnd to the stage time from
        // Simulator.StageTime plus one tick.
        var elapsedAtFinish = (float)end + stageTime + p.o.PenaltyAtEnd;

        switch (p.o.Finish)
        {
            // The first packet past the line, at length plus one tick of travel, has no finished
            // flag; packets 2 to 29 carry it with elapsedAtFinish as the distance keeps growing at
            // the last speed.
            case Dr2Finish.Counted:
                // one sample past the line so the tracker's +1 elapsed matches the real game
                yield return (tail + 1 / Rate, Make(last, (float)(last.Time + 2 / Rate) + stageTime,
                    p.length + last.Speed / Rate, session + tail + 1 / Rate, false, 0, ref p));
                // then carrying on past the line with the result posted
                for (var k = 2; k < 30; k++)
                {
                    yield return (tail + k / Rate,
                        Make(last, (float)(last.Time + (k + 1) / Rate) + stageTime,
                            p.length + k * last.Speed / Rate,
                            session + tail + k / Rate, true, elapsedAtFinish, ref p));
                }
                break;

            // Twenty-nine idle packets with stage time and distance 0 and no finished flag.
            case Dr2Finish.ClockReset:
                // Clock back to 0 at STAGE 0, idling.
                for (var k = 1; k < 30; k++)
                    yield return (tail + k / Rate, Make(idle with { Rpm = 1500 + 40 * (k % 7) },
                        0, 0, session + tail + k / Rate, false, 0, ref p));
                break;
        }

        // Empty packets for the tail.
        for (var k = 0; k < 5; k++)
        {
            // Five zero packets starting one second after tail.
            yield return (tail + 1.0 + k * 0.05, buf);
        }
    }

    private static byte[] Make(SimFrame f, float stageTime, double distance, double sessionTime,
        bool finished, float result, ref PacketState p)
    {
        var (x, z) = (f.X, f.Z);
        var sin = Math.Sin(f.Heading); var cos = Math.Cos(f.Heading);

        // Body axes, turned by the slip angle.
        var slip = f.Heading + f.SlipDeg * Math.PI / 180;
        // At heading 0 and no slip, fwd is (0,0,1) and right is (mirror,0,0); mirroring flips only
        // the X components.
        var fwd = ((float)(p.mirror * Math.Sin(slip)), 0f, (float)Math.Cos(slip));
        var right = ((float)(p.mirror * Math.Cos(slip)), 0f, (float)(-Math.Sin(slip)));

        // Lateral G is the centripetal v²·κ.
        // The forward and right axes, in the order ForwardFirst asks for.
        var forwardFirst = p.o.ForwardFirst;
        var a = forwardFirst ? fwd : right;
        var b = forwardFirst ? right : fwd;
        // For example, 20 m/s on curvature 0.02 gives 400 × 0.02 / 9.80665, about 0.82 g.
        var lat = (float)(f.Speed * f.Speed * f.Curvature / G);
        var builder = new Dr2PacketBuilder()
            .Clock((float)sessionTime, stageTime)
            .Stage(p.length, (float)distance)
            .Car(p.o.Car.X, p.o.Car.Y, p.o.Car.Z)
            .Position(p.mirror * (float)x, 120, (float)z + p.o.StartZ)
            .Motion((float)f.Speed, p.mirror * (float)(sin * f.Speed), 0, (float)(cos * f.Speed))
            .Axes(a, b)
            .Controls((float)f.Throttle, (float)f.Steering, (float)f.Brake, 0, f.Gear,
                (float)(f.Rpm / Dr2Packet.RpmPerRadS))
            .G(p.mirror * lat, (float)(f.LongAccel / G));

        // Wheels 0 and 1 take the rear wheel speed and 2 and 3 the car speed; even indexes get
        // +15·lat and odd ones -15·lat added to -20.
        for (var i = 0; i < 4; i++)
        {
            var rear = i < 2;
            var left = i % 2 == 0;
            builder.Wheel(i, (float)(rear ? f.RearWheelSpeed : f.Speed),
                -20f + (left ? 1 : -1) * 15 * lat,
                40 * lat,
                180f + (float)f.Brake * 250);
        }
        // The sector value that follows is floor(3·distance/length) clamped to 0..2, so half the
        // length gives 1 and past the line gives 2.
        if (p.o.Marked) builder.Marker(Dr2RunTracker.SimulatedMarker);

        // Sector splits: stepped as the profile goes by.
        builder.Sectors((float)Math.Clamp(Math.Floor(3 * distance / p.length), 0, 2), 0f, 0f);
        // Only the Counted finish loop sets finished.
        if (finished) builder.Finished(result);
        return builder.Build();
    }

    /// <summary>Packets of a simulated launch.</summary>
    public static IEnumerable<(double Time, byte[] Data)> LaunchPackets(
        SimLaunch l, Dr2SimOptions? options = null)
    {
        var o = options ?? new Dr2SimOptions();
        var frames = Simulator.Launch(l);
        // The straight is the start of a stage: the game reports no stage shorter than the tracker accepts.
        var length = o.TrackLength > 0 ? o.TrackLength : Math.Max((float)l.Length, Dr2RunTracker.ShortestStage);
        var session = 400.0;
        foreach (var frame in frames)
        {
            // Distance and Z are offset by -2.2 m, stage time is held at 0 for negative frame
            // times, and the axes are fixed with no steering or side motion.
            var b = new Dr2PacketBuilder()
                .Clock((float)(session + frame.Time), (float)Math.Max(0, frame.Time))
                .Stage(length, (float)(frame.Distance - 2.2))
                .Car(o.Car.X, o.Car.Y, o.Car.Z)
                .Position(0, 120, (float)(frame.Distance - 2.2) + o.StartZ)
                .Motion((float)frame.Speed, 0, 0, (float)frame.Speed)
                .Axes((1, 0, 0), (0, 0, 1))
                .Controls((float)frame.Throttle, 0, 0, (float)frame.Clutch, frame.Gear,
                    (float)(frame.Rpm / Dr2Packet.RpmPerRadS))
                .G(0, (float)(frame.LongAccel / G));
            for (var w = 0; w < 4; w++)
                b.Wheel(w, (float)(w < 2 ? frame.RearWheelSpeed : frame.Front), -20, 0, 180);
            if (o.Marked) b.Marker(Dr2RunTracker.SimulatedMarker);
            yield return (frame.Time, b.Build());
        }
        // Five zero packets starting one second after the last frame.
        for (var k = 0; k < 5; k++)
            yield return (frames[^1].Time + 1 + k * 0.05, new byte[Dr2Packet.Size]);
    }

    public static JalriTix.Core.Telemetry.Run? RecordLaunch(SimLaunch l, Dr2SimOptions? options = null)
    {
        var tracker = new Dr2RunTracker(() => "Sim");
        Run? recorded = null;
        tracker.RunCompleted += r => recorded = r;
        var t0 = DateTime.UtcNow;
        DateTime now = t0;
        foreach (var (time, data) in LaunchPackets(l, options))
        {
            // Adding 5 s keeps the negative pre-start times after t0.
            now = t0.AddSeconds(time + 5);
            tracker.Handle(data, now);
        }
        // Ticking one second past ResultWait after the last packet lets the tracker close out a
        // pending run.
        tracker.Tick(now + Dr2RunTracker.ResultWait + TimeSpan.FromSeconds(1));
        return recorded;
    }

    /// <summary>Packets → tracker → Run.</summary>
    public static JalriTix.Core.Telemetry.Run? Record(SimStage stage, SimDriver driver,
        Dr2SimOptions? options = null, Dr2RunTracker? tracker = null)
    {
        // A caller may pass its own tracker; the handler is removed afterwards so that tracker no
        // longer writes to this call's local.
        tracker ??= new Dr2RunTracker(() => driver.Name);
        Run? recorded = null;
        Action<Run> onCompleted = r => recorded = r;
        tracker.RunCompleted += onCompleted;
        var t0 = DateTime.UtcNow;
        DateTime now = t0;
        foreach (var (time, data) in Packets(stage, Simulator.Drive(stage, driver), options))
        {
            now = t0.AddSeconds(time + 5);
            tracker.Handle(data, now);
        }
        tracker.Tick(now + Dr2RunTracker.ResultWait + TimeSpan.FromSeconds(1));
        tracker.RunCompleted -= onCompleted;
        return recorded;
    }
}
