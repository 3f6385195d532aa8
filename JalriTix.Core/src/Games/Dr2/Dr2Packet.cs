/*
 * Wraps one fixed-size telemetry datagram of 66 little-endian floats (264 bytes) and reads each
 * float by slot index, with named properties and per-wheel accessors pointing at fixed slots.
 * TryRead copies the first 264 bytes of a received datagram into a private array, so the packet
 * does not share the caller's buffer. Dr2PacketBuilder writes the same slot layout into a zeroed
 * array and hands out copies, so its output can go back through TryRead. A default packet holds no
 * array, which HasData reports.
 */
using System.Buffers.Binary;

namespace JalriTix.Core.Games.Dr2;

/// <summary>
/// One telemetry datagram: sixty-six little-endian floats, read by index.
/// </summary>
public readonly struct Dr2Packet
{
    public const int Fields = 66;
    public const int Size = Fields * sizeof(float);
    /// <summary>
    /// Turns radians per second into revolutions per minute, e.g. 100 rad/s × 9.5493 ≈ 955 rpm.
    /// </summary>
    public const double RpmPerRadS = 9.549296585513721;   // 60 / (2π)

    private readonly byte[] _d;

    private Dr2Packet(byte[] d) => _d = d;

    public static bool TryRead(ReadOnlySpan<byte> datagram, out Dr2Packet packet)
    {
        // A short datagram yields false and a default packet with no array behind it.
        if (datagram.Length < Size) { packet = default; return false; }
        // Slicing to Size drops any trailing bytes, and ToArray copies, so reusing the receive
        // buffer later leaves this packet unchanged.
        packet = new Dr2Packet(datagram[..Size].ToArray());
        return true;
    }

    /// <summary>
    /// Field n starts at byte n × 4, so field 65 reads bytes 260–263; an index outside 0–65 throws.
    /// </summary>
    public float this[int field] => BinaryPrimitives.ReadSingleLittleEndian(_d.AsSpan(field * 4));

    // Clock
    public float RunTime   => this[0];
    public float StageTime => this[1];

    // Stage
    public float Distance    => this[2];
    public float Progress    => this[3];
    public float PositionX   => this[4];
    public float PositionY   => this[5];
    public float PositionZ   => this[6];
    public float Speed       => this[7];
    public float VelocityX   => this[8];
    public float VelocityY   => this[9];
    public float VelocityZ   => this[10];
    public (float X, float Y, float Z) AxisA => (this[11], this[12], this[13]);
    public (float X, float Y, float Z) AxisB => (this[14], this[15], this[16]);

    // Wheels, rear-left, rear-right, front-left, front-right
    public float SuspensionPosition(int wheel)  => this[17 + wheel];
    public float SuspensionVelocity(int wheel)  => this[21 + wheel];
    public float WheelSpeed(int wheel)          => this[25 + wheel];
    /// <summary>
    /// Brake temperatures sit apart from the other wheel blocks, in slots 51–54.
    /// </summary>
    public float BrakeTemperature(int wheel)    => this[51 + wheel];

    // Car controls
    public float Throttle  => this[29];
    public float Steering  => this[30];
    public float Brake     => this[31];
    public float Clutch    => this[32];
    public float Gear      => this[33];
    public float LateralG  => this[34];
    public float LongitudinalG => this[35];
    public float Lap       => this[36];
    public float EngineRate => this[37];
    public float Marker    => this[38];

    // Sectors
    public float Sector     => this[48];
    public float Sector1Time => this[49];
    public float Sector2Time => this[50];

    // Route / finish
    public float LapsCompleted => this[59];
    public float TotalLaps     => this[60];
    public float TrackLength   => this[61];
    public float LastLapTime   => this[62];
    public float MaxEngineRate  => this[63];
    public float IdleEngineRate => this[64];
    public float MaxGears        => this[65];

    /// <summary>True when every byte of the datagram is zero.</summary>
    public bool IsBlank
    {
        get
        {
            // Returns at the first nonzero byte, otherwise scans all 264.
            foreach (byte b in _d) if (b != 0) return false;
            return true;
        }
    }

    // ----- frame sameness ---------------------------------------------------

    /// <summary>True when this frame is a field-for-field repeat of <paramref name="other"/>, ignoring the run time.</summary>
    public bool SameMomentAs(Dr2Packet other) =>
        other._d is not null && _d.AsSpan(4).SequenceEqual(other._d.AsSpan(4));

    public bool HasData => _d is not null;

    /// <summary>The datagram verbatim — what a recorder stores.</summary>
    public ReadOnlySpan<byte> Bytes => _d;
}

/// <summary>Build a full datagram by index, for the fake service and the tests.</summary>
public sealed class Dr2PacketBuilder
{
    /// <summary>
    /// New arrays start zeroed, so any field never set reads as 0.0.
    /// </summary>
    private readonly byte[] _d = new byte[Dr2Packet.Size];

    public Dr2PacketBuilder Set(int field, float value)
    {
        BinaryPrimitives.WriteSingleLittleEndian(_d.AsSpan(field * 4), value);
        return this;
    }

    public Dr2PacketBuilder Clock(float runTime, float stageTime) => Set(0, runTime).Set(1, stageTime);

    /// <summary>
    /// Progress is distance over length clamped to 0–1: 2500 of 10000 gives 0.25, 12000 gives 1,
    /// and a length of zero or less gives 0. TotalLaps is also set to 1.
    /// </summary>
    public Dr2PacketBuilder Stage(float trackLength, float distance) =>
        Set(61, trackLength)
            .Set(2, distance)
            .Set(3, trackLength > 0 ? Math.Clamp(distance / trackLength, 0, 1) : 0)
            .Set(60, 1);

    public Dr2PacketBuilder Car(float maxEngineRate, float idleEngineRate, float maxGears) =>
        Set(63, maxEngineRate).Set(64, idleEngineRate).Set(65, maxGears);

    public Dr2PacketBuilder Position(float x, float y, float z) => Set(4, x).Set(5, y).Set(6, z);
    public Dr2PacketBuilder Motion(float speed, float vx, float vy, float vz) =>
        Set(7, speed).Set(8, vx).Set(9, vy).Set(10, vz);
    public Dr2PacketBuilder Axes((float x, float y, float z) a, (float x, float y, float z) b) =>
        Set(11, a.x).Set(12, a.y).Set(13, a.z).Set(14, b.x).Set(15, b.y).Set(16, b.z);
    public Dr2PacketBuilder Controls(float throttle, float steering, float brake, float clutch, float gear, float engineRate) =>
        Set(29, throttle).Set(30, steering).Set(31, brake).Set(32, clutch).Set(33, gear).Set(37, engineRate);
    public Dr2PacketBuilder G(float lateral, float longitudinal) => Set(34, lateral).Set(35, longitudinal);
    public Dr2PacketBuilder Wheel(int wheel, float speed, float suspension, float suspensionVelocity, float brakeTemperature) =>
        Set(25 + wheel, speed).Set(17 + wheel, suspension).Set(21 + wheel, suspensionVelocity).Set(51 + wheel, brakeTemperature);
    public Dr2PacketBuilder Sectors(float sector, float sector1Time, float sector2Time) =>
        Set(48, sector).Set(49, sector1Time).Set(50, sector2Time);
    /// <summary>
    /// Sets LapsCompleted to 1, which equals the TotalLaps value Stage writes.
    /// </summary>
    public Dr2PacketBuilder Finished(float lastLapTime) => Set(59, 1).Set(62, lastLapTime);
    public Dr2PacketBuilder Marker(float value) => Set(38, value);

    /// <summary>
    /// Returns a copy, so the builder can be changed and built again without altering arrays
    /// already handed out.
    /// </summary>
    public byte[] Build() => (byte[])_d.Clone();
}
