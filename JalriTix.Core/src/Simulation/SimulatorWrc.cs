/*
 * Builds a standing-start launch as per-frame samples and replays it through the WRC packet path.
 * Launch samples a time axis at the frame rate, starting at minus the countdown so that green
 * falls at t = 0, with constant acceleration once the car rolls. WrcLaunchPackets wraps those
 * frames in a session start, one update per frame and a session end. RecordWrcLaunch feeds the
 * packets to a WRC tracker at their times and returns the run it reports, or null if none
 * completes.
 */
using JalriTix.Core.Games.Wrc;
using JalriTix.Core.Telemetry;

namespace JalriTix.Core.Simulation;

public static partial class Simulator
{
    /// <summary>A standing start as frames: countdown, reaction, clutch bite, launch and a shift into second.</summary>
    public static List<SimFrame> Launch(SimLaunch l)
    {
        var frames = new List<SimFrame>();
        double moveAt = l.MoveAt;
        // A jump presses the throttle one bite time before rolling; otherwise it goes down at the
        // countdown's start or one reaction time after green.
        double throttleAt = l.JumpSeconds > 0 ? moveAt - l.BiteSeconds : l.ThrottleBeforeGreen ? -l.CountdownSeconds : l.ReactionSeconds;
        // Time to reach the shift speed at constant acceleration: 36 km/h is 10 m/s, so at 5 m/s²
        // the shift comes 2 s after rolling.
        double shiftAt = moveAt + l.ShiftKmh / 3.6 / l.Accel;
        // From rest, covering the length takes sqrt(2L/a): 100 m at 5 m/s² ends about 6.32 s after
        // rolling.
        double end = moveAt + Math.Sqrt(2 * l.Length / l.Accel);
        for (double t = -l.CountdownSeconds; t <= end; t += 1.0 / FrameRate)
        {
            double moving = t - moveAt;                              // seconds since the car started rolling
            double speed = moving > 0 ? l.Accel * moving : 0;
            double distance = moving > 0 ? 0.5 * l.Accel * moving * moving : 0;
            bool pressed = t >= throttleAt;
            double throttle = pressed ? 1 : 0;
            // Clutch stays fully in until the throttle is pressed, then releases linearly so it
            // reaches zero at the moment the car starts rolling.
            double clutch = !pressed ? 1 : moving > 0 ? 0 : Math.Clamp((moveAt - t) / l.BiteSeconds, 0, 1);
            // Extra wheel speed at launch fades linearly to nothing over the excess window.
            double excess = moving > 0 ? l.ExcessKmh / 3.6 * Math.Max(0, 1 - moving / l.ExcessSeconds) : 0;
            int gear = moving > 0 && t >= shiftAt ? 2 : 1;
            double rpm = pressed ? l.LaunchRpm : 1000;
            if (pressed && moving > 0)
            {
                // engine bogs down as the clutch takes up, then climbs with speed
                double bog = moving < 0.25 ? moving / 0.25 : moving < 0.35 ? 1 : moving < 0.8 ? 1 - (moving - 0.35) / 0.45 : 0;
                // Above 0.8 s the rpm rises with speed gained since then, 1500 rpm per
                // shift-speed's worth, scaled down after the shift.
                double climb = moving > 0.8 ? 1500 * (speed - l.Accel * 0.8) / (l.ShiftKmh / 3.6) : 0;
                rpm = l.LaunchRpm - l.BogRpm * bog + climb * (gear == 1 ? 1 : 0.6);
            }
            // Driven wheels turn at road speed plus whichever is larger: the fading excess or a
            // fixed share of speed.
            double spinning = speed + Math.Max(excess, speed * l.SlipAfter);
            double front = l.Driven is "front" or "both" ? spinning : speed;
            double rear = l.Driven is "rear" or "both" ? spinning : speed;
            frames.Add(new SimFrame(t, distance, speed, moving > 0 ? l.Accel : 0, 0, 0, 0, distance,
                throttle, 0, 0, 0, 0, gear, rpm, rear, front, clutch));
        }
        return frames;
    }

    /// <summary>A standing start as WRC packets: countdown, reaction, launch and shift.</summary>
    public static IEnumerable<(double Time, byte[] Packet)> WrcLaunchPackets(WrcPacketLayout layout, SimLaunch l)
    {
        var frames = Launch(l);
        var common = new Dictionary<string, double>
        {
            ["stage_length"] = l.Length, ["vehicle_id"] = 60001, ["vehicle_class_id"] = 60001, ["vehicle_manufacturer_id"] = 60001,
            ["location_id"] = 60001, ["route_id"] = 60900, ["vehicle_gear_index_neutral"] = 0, ["vehicle_gear_index_reverse"] = 10,
            ["vehicle_gear_maximum"] = 6, ["vehicle_engine_rpm_max"] = 8000, ["vehicle_engine_rpm_idle"] = 1000, ["game_mode"] = 0,
        };
        ulong uid = 0;
        yield return (frames[0].Time, layout.Encode("session_start", new Dictionary<string, double>(common) { ["packet_uid"] = uid++ }));
        foreach (var f in frames)
        {
            var ch = new Dictionary<string, double>(common)
            {
                ["packet_uid"] = uid++, ["game_total_time"] = 100 + f.Time, ["stage_current_time"] = Math.Max(0, f.Time),
                ["stage_current_distance"] = f.Distance, ["vehicle_speed"] = f.Speed, ["vehicle_gear_index"] = f.Gear,
                ["vehicle_engine_rpm_current"] = f.Rpm, ["vehicle_throttle"] = f.Throttle, ["vehicle_clutch"] = f.Clutch,
                ["vehicle_cp_forward_speed_fl"] = f.Front, ["vehicle_cp_forward_speed_fr"] = f.Front,
                ["vehicle_cp_forward_speed_bl"] = f.RearWheelSpeed, ["vehicle_cp_forward_speed_br"] = f.RearWheelSpeed,
                ["vehicle_position_z"] = f.Distance, ["vehicle_velocity_z"] = f.Speed, ["vehicle_acceleration_z"] = f.LongAccel,
                ["vehicle_forward_direction_z"] = 1, ["vehicle_left_direction_x"] = 1, ["vehicle_up_direction_y"] = 1,
                ["stage_result_time_penalty"] = f.Time >= 0 ? l.JumpPenalty : 0,
            };
            yield return (f.Time, layout.Encode("session_update", ch));
        }
        yield return (frames[^1].Time + 0.1, layout.Encode("session_end",
            new Dictionary<string, double> { ["packet_uid"] = uid, ["stage_current_time"] = frames[^1].Time, ["stage_current_distance"] = l.Length }));
    }

    /// <summary>Feed a launch into a WRC tracker at packet times, as the live capture would.</summary>
    public static Run? RecordWrcLaunch(SimLaunch l)
    {
        var layout = WrcPacketLayout.Default();
        var tracker = new WrcRunTracker(layout, WrcIds.Empty, () => "Sim");
        Run? recorded = null;
        // Subscribed before any packet is handled so a run completed mid-stream is still captured.
        tracker.RunCompleted += r => recorded = r;
        var epoch = DateTime.UtcNow;
        foreach (var (time, packet) in WrcLaunchPackets(layout, l)) tracker.Handle(packet, epoch.AddSeconds(time));
        return recorded;
    }
}
