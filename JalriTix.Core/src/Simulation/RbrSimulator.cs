using System.Buffers.Binary;
using JalriTix.Core.Games.Rbr;

namespace JalriTix.Core.Simulation;

/// <summary>
/// A simulated drive as the RBR plugin's datagrams (<see cref="RbrPacket"/>). The stage index is
/// <see cref="RbrRunTracker.SimulatedStageBase"/> plus the stage's id, so the run is marked as a demo; stage and car
/// have no names outside the game folder ("Stage n", "Car 0").
/// </summary>
public static class RbrSimulator
{
    private const int Car = 0;

    /// <summary>Seconds of datagrams on the start line with the clock at 0 before it runs, as the game sends through its countdown.</summary>
    public const double CountdownSeconds = 5;

    /// <summary>The countdown at negative times, one datagram per frame from the start line, then one on the finish line at the stage time.</summary>
    public static IEnumerable<(double Time, byte[] Data)> Packets(SimStage stage, List<SimFrame> frames)
    {
        if (frames.Count == 0) yield break;
        uint steps = 0;
        for (int i = (int)(CountdownSeconds * Simulator.FrameRate); i > 0; i--)
            yield return (-i / Simulator.FrameRate, Make(stage, frames[0], 0, 0, steps++));
        foreach (var f in frames)
            yield return (f.Time, Make(stage, f, f.Time, f.Distance, steps++));
        var end = Simulator.StageTime(frames);
        yield return (end, Make(stage, frames[^1], end, stage.Length, steps));
    }

    private static byte[] Make(SimStage stage, SimFrame f, double time, double distance, uint steps)
    {
        var d = new byte[RbrPacket.Size];
        void F(int offset, double v) => BinaryPrimitives.WriteSingleLittleEndian(d.AsSpan(offset), (float)v);
        void I(int offset, int v) => BinaryPrimitives.WriteInt32LittleEndian(d.AsSpan(offset), v);

        BinaryPrimitives.WriteUInt32LittleEndian(d, steps);
        I(4, RbrRunTracker.SimulatedStageBase + stage.Id);
        F(8, distance / stage.Length);                           // progress
        F(12, time);                                             // race time
        F(16, distance);                                         // drive line
        F(20, stage.Length - distance);                          // distance to the end
        F(24, f.Steering); F(28, f.Throttle); F(32, f.Brake); F(36, f.Handbrake); F(40, f.Clutch);
        I(44, f.Gear + 1);                                       // 0 reverse, 1 neutral
        I(56, Car);
        F(60, f.Speed * 3.6);
        F(64, f.X); F(68, f.Z);                                  // Z-up: the ground is X/Y, height stays 0
        var slip = f.SlipDeg * Math.PI / 180;
        F(88, f.Speed * Math.Cos(slip)); F(92, -f.Speed * Math.Sin(slip));   // surge, sway
        F(112, f.LongAccel); F(116, f.Speed * f.Speed * f.Curvature);       // m/s²
        F(136, f.Rpm);
        return d;
    }
}
