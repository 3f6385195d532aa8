using JalriTix.Core.Games.Wrc;
using JalriTix.Core.Telemetry;

namespace JalriTix.Core.Simulation;

/// <summary>
/// Turns a <see cref="SimStage"/> and a <see cref="SimDriver"/> into a timed list of frames: position
/// on the centreline, speed, and the pedal inputs required to hold that speed on this stage.
/// </summary>
/// <remarks>
/// The model is deliberately simple: the stage is a list of (x, z, heading, curvature) per metre
/// and the driver's capability is a handful of scalars, so the same corner taken by a faster
/// driver produces a faster line.
/// </remarks>
public static partial class Simulator
{
    private const double G = 9.80665;
    public const double FrameRate = 60;

    /// <summary>Per-metre speed solve, linearly interpolated to the frame rate.</summary>
    public static List<SimFrame> Drive(SimStage stage, SimDriver driver)
    {
        const double step = 1.0 / FrameRate;
        int n = stage.Length;
        var rnd = new Random(driver.Seed * 7919 + stage.Id);

        // corner factor: the driver's speed scale through each apex, up to the midpoints with its neighbours
        var factor = new double[n + 1]; Array.Fill(factor, 1.0);
        for (int c = 0; c < stage.Apexes.Count; c++)
        {
            double f = 0.97 + rnd.NextDouble() * 0.06;                 // run-to-run corner differences
            if (driver.TimidCorners.Contains(c)) f *= 0.78;            // timid corner
            int from = c == 0 ? 0 : (stage.Apexes[c - 1] + stage.Apexes[c]) / 2;
            int to   = c == stage.Apexes.Count - 1 ? n : (stage.Apexes[c] + stage.Apexes[c + 1]) / 2;
            for (int i = from; i <= to; i++) factor[i] = f;
        }

        // cornering limit: v = sqrt(a_lat/ρ), capped at top speed; straights need no cap
        var cap = new double[n + 1];
        for (int i = 0; i <= n; i++)
        {
            double rho = Math.Abs(stage.Curvature[i]);
            double v = rho > 1e-5 ? Math.Sqrt(driver.LatG * G / rho) * factor[i] : driver.TopSpeed;
            cap[i] = Math.Min(driver.TopSpeed, v);
        }
        foreach (int c in driver.SpinCorners)                           // lost it: slow to a walking pace through the corner
        {
            if (c >= stage.Apexes.Count) continue;
            int a = stage.Apexes[c];
            for (int i = a; i <= Math.Min(n, a + 3); i++) cap[i] = 1.2;
        }

        // backward pass: earliest place each speed can be shed
        var entry = (double[])cap.Clone();
        for (int i = n - 1; i >= 0; i--) entry[i] = Math.Min(entry[i], Math.Sqrt(entry[i + 1] * entry[i + 1] + 2 * driver.BrakeG * G));
        int early = (int)driver.BrakeEarlyMetres;
        if (early > 0)                                       // braking early: each metre takes the lowest target within reach ahead
        {
            var lifted = (double[])entry.Clone();
            for (int i = 0; i <= n; i++)
                for (int j = i; j <= Math.Min(n, i + early); j++) lifted[i] = Math.Min(lifted[i], entry[j]);
            entry = lifted;
        }
        var throttleHold = new bool[n + 1];                 // wheels straightening: wait before stepping in
        int hold = (int)driver.ThrottleDelayMetres;
        if (hold > 0) foreach (int a in stage.Apexes) for (int i = a; i <= Math.Min(n, a + hold); i++) throttleHold[i] = true;

        // forward pass: acceleration limited by power, tyres, and drag
        static double Accel(SimDriver d, double speed) =>
            Math.Max(0.2, Math.Min(d.TractionG * G, d.PowerPerKg / Math.Max(speed, 1)) - 0.00045 * speed * speed);

        var speedAt = new double[n + 1];
        speedAt[0] = 0.5;
        for (int i = 1; i <= n; i++)
        {
            double a = throttleHold[i] ? 0 : Accel(driver, speedAt[i - 1]);
            speedAt[i] = Math.Min(entry[i], Math.Sqrt(speedAt[i - 1] * speedAt[i - 1] + 2 * a));
        }

        // time parameterisation: the car covers each metre in 1/v_mean seconds
        var time = new double[n + 1];
        for (int i = 1; i <= n; i++) time[i] = time[i - 1] + 2.0 / (speedAt[i - 1] + speedAt[i]);

        var frames = new List<SimFrame>((int)(time[n] * FrameRate) + 2);
        int seg = 0;
        for (double t = 0; t < time[n]; t += step)
        {
            while (seg < n - 1 && time[seg + 1] <= t) seg++;
            double frac = (t - time[seg]) / (time[seg + 1] - time[seg]);
            double speed = speedAt[seg] + (speedAt[seg + 1] - speedAt[seg]) * frac;
            double distance = seg + frac;                       // metres
            double kappa = stage.Curvature[seg] + (stage.Curvature[seg + 1] - stage.Curvature[seg]) * frac;

            bool loaded = speed > cap[seg] * 0.97;
            double longAccel = (speedAt[seg + 1] * speedAt[seg + 1] - speedAt[seg] * speedAt[seg]) / 2.0;       // m/s^2 (metre-to-metre average)
            double throttle = 0, brake = 0;
            if (longAccel > 0.3) throttle = Math.Clamp(longAccel / Accel(driver, speed), 0.2, 1);
            else if (longAccel < -0.5) brake = Math.Clamp(-longAccel / (driver.BrakeG * G), 0.08, 1);
            else if (!throttleHold[seg] && loaded) throttle = 0.35;

            double radius = Math.Abs(kappa) > 1e-5 ? 1 / Math.Abs(kappa) : 1e9;
            bool tight = driver.UsesHandbrake && radius < 16 && stage.Apexes.Any(a => Math.Abs(a - seg) <= 4);
            // slip angle grows with corner demand, capped at 28°
            double steer = Math.Sign(kappa) * driver.SlipFactor * Math.Min(28, 6 * speed * speed * Math.Abs(kappa) / G + (radius < 20 ? 10 : 0));

            int gear = 1; while (gear < GearTop.Length && speed > GearTop[gear - 1]) gear++;
            double low = gear == 1 ? 0 : GearTop[gear - 2];
            double rpm = 2800 + 4700 * Math.Clamp((speed - low) / (GearTop[gear - 1] - low), 0, 1);
            // at low speed, full throttle on a high-slip car spins the driven wheels
            bool slip = throttle > 0.9 && speed < 15 && driver.SlipFactor > 1.3;
            double rear = speed * (slip ? 1.5 : 1) + (slip ? 2 : 0);

            frames.Add(new SimFrame(t, distance, speed, longAccel, kappa,
                stage.Heading[seg] + (stage.Heading[seg + 1] - stage.Heading[seg]) * frac,
                stage.X[seg]       + (stage.X[seg + 1]       - stage.X[seg])       * frac,
                stage.Z[seg]       + (stage.Z[seg + 1]       - stage.Z[seg])       * frac,
                throttle, brake, Math.Clamp(kappa * 14, -1, 1), tight ? 1 : 0, steer, gear, rpm, rear, double.NaN, 0));
        }
        return frames;
    }

    private static readonly double[] GearTop = { 12, 20, 29, 38, 47, 60 };  // m/s where each gear tops out at 7500 rpm
    public static double StageTime(List<SimFrame> frames) => frames.Count == 0 ? 0 : frames[^1].Time + 1.0 / FrameRate;

    /// <summary>
    /// Timed WRC packets for a completed simulation: session start, a 60 Hz update stream carrying the drive's own
    /// state mapped onto the WRC definitions, then the converged result and a session end. Each reset costs a
    /// 10 s penalty; a puncture marks the rear-left tyre.
    /// </summary>
    public static IEnumerable<(double Time, byte[] Packet)> WrcPackets(WrcPacketLayout layout, SimStage stage, List<SimFrame> frames, SimDriver? driver = null)
    {
        // stage distance at each reset (2 m past the apex)
        var resets = (driver?.ResetCorners ?? Array.Empty<int>()).Where(c => c < stage.Apexes.Count).Select(c => stage.Apexes[c] + 2.0).OrderBy(m => m).ToArray();
        double punctureFrom = driver is { PunctureAt: > 0 } ? driver.PunctureAt * stage.Length : double.MaxValue;
        double totalPenalty = resets.Length * 10.0;
        int route = 60000 + stage.Id;

        var common = new Dictionary<string, double>
        {
            ["stage_length"] = stage.Length, ["vehicle_id"] = 60001, ["vehicle_class_id"] = 60001, ["vehicle_manufacturer_id"] = 60001,
            ["location_id"] = 60001, ["route_id"] = route, ["vehicle_gear_index_neutral"] = 0, ["vehicle_gear_index_reverse"] = 10,
            ["vehicle_gear_maximum"] = 6, ["vehicle_engine_rpm_max"] = 7500, ["vehicle_engine_rpm_idle"] = 1200,
            ["shiftlights_rpm_start"] = 6500, ["shiftlights_rpm_end"] = 7300, ["game_mode"] = 0,
        };
        ulong uid = 0;

        yield return (0, layout.Encode("session_start", new Dictionary<string, double>(common) { ["packet_uid"] = uid++ }));

        foreach (var f in frames)
        {
            var ch = new Dictionary<string, double>(common)
            {
                ["packet_uid"] = uid++, ["game_total_time"] = 100 + f.Time, ["game_delta_time"] = 1.0 / FrameRate,
                ["stage_current_time"] = f.Time, ["stage_current_distance"] = f.Distance, ["stage_progress"] = f.Distance / stage.Length,
                ["vehicle_speed"] = f.Speed, ["vehicle_transmission_speed"] = f.Speed, ["vehicle_gear_index"] = f.Gear,
                ["vehicle_engine_rpm_current"] = f.Rpm, ["vehicle_throttle"] = f.Throttle, ["vehicle_brake"] = f.Brake,
                ["vehicle_steering"] = f.Steering, ["vehicle_handbrake"] = f.Handbrake,
                ["vehicle_cp_forward_speed_fl"] = f.Front, ["vehicle_cp_forward_speed_fr"] = f.Front,
                ["vehicle_cp_forward_speed_bl"] = f.RearWheelSpeed, ["vehicle_cp_forward_speed_br"] = f.RearWheelSpeed,
            };

            // orientation vectors, and a sideways offset over the 30 m before each reset
            double pxs = Math.Sin(f.Heading), pzs = Math.Cos(f.Heading);
            double bearS = f.Heading + f.SlipDeg * Math.PI / 180.0, cxs = Math.Sin(bearS), czs = Math.Cos(bearS);
            double latS = f.Speed * f.Speed * f.Curvature;                       // centripetal (Y-up)
            var d = 0.0; var back = 1.0;
            foreach (var r in resets)
                if (f.Distance >= r - 30 && f.Distance < r) { d = 12 * (f.Distance - (r - 30)) / 30.0; back = stage.Curvature[(int)r] >= 0 ? -1 : 1; }
            ch["stage_result_time_penalty"] = resets.Count(r => f.Distance >= r) * 10.0;
            if (f.Distance >= punctureFrom) ch["vehicle_tyre_state_bl"] = 1.0;

            ch["vehicle_position_x"] = -(f.X + (back * d) * pzs);
            ch["vehicle_position_z"] = f.Z - (back * d) * pxs;
            ch["vehicle_velocity_x"] = -pxs * f.Speed; ch["vehicle_velocity_z"] = pzs * f.Speed;
            ch["vehicle_acceleration_x"] = -pxs * f.LongAccel - pzs * latS; ch["vehicle_acceleration_z"] = pzs * f.LongAccel - pxs * latS;
            ch["vehicle_forward_direction_x"] = -cxs; ch["vehicle_forward_direction_z"] = czs;
            ch["vehicle_left_direction_x"] = czs; ch["vehicle_left_direction_z"] = cxs;
            ch["vehicle_up_direction_y"] = 1;
            yield return (f.Time, layout.Encode("session_update", ch));
        }

        // five result packets after the finish
        double result = StageTime(frames);
        for (int i = 0; i < 5; i++)
        {
            double t = result + i / FrameRate;
            yield return (t, layout.Encode("session_update", new Dictionary<string, double>(common)
            {
                ["packet_uid"] = uid++, ["stage_current_time"] = result + i / FrameRate,
                ["stage_current_distance"] = stage.Length + 1 + i, ["stage_result_status"] = 1, ["stage_result_time"] = result,
                ["stage_result_time_penalty"] = totalPenalty, ["vehicle_speed"] = frames.Count > 0 ? frames[^1].Speed : 0,
            }));
        }
        yield return (result + 0.2, layout.Encode("session_end",
            new Dictionary<string, double> { ["packet_uid"] = uid, ["stage_current_time"] = result, ["stage_current_distance"] = stage.Length }));
    }

    /// <summary>Feed an encoded drive into a WRC tracker at its packet times, as the live capture would.</summary>
    public static Run? Record(SimStage stage, SimDriver driver, WrcIds? ids = null)
    {
        var layout = WrcPacketLayout.Default();
        var tracker = new WrcRunTracker(layout, ids ?? WrcIds.Empty, () => driver.Name);
        Run? recorded = null;
        tracker.RunCompleted += r => recorded = r;

        var epoch = DateTime.UtcNow;
        foreach (var (time, packet) in WrcPackets(layout, stage, Drive(stage, driver), driver))
            tracker.Handle(packet, epoch.AddSeconds(time));
        return recorded;
    }
}
