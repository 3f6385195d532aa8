/*
 * Wraps one plugin datagram as a read-only view over a private copy of its bytes. TryRead accepts
 * only exactly 664 bytes, which is 152 + 4 × 128. Each property decodes its fixed little-endian
 * offset again on every read; nothing is cached. Per-wheel values go through W, which adds the
 * wheel's block start to the offset inside the block.
 */
using System.Buffers.Binary;

namespace JalriTix.Core.Games.Rbr;

/// <summary>
/// One telemetry datagram from the game's plugin: 664 little-endian bytes, a 152-byte car block followed by
/// four 128-byte suspension blocks (front-left, front-right, rear-left, rear-right).
/// </summary>
public readonly struct RbrPacket
{
    public const int Size = 664;
    /// <summary>
    /// Segments is where the per-segment tyre data starts inside a wheel block, not a count of
    /// segments.
    /// </summary>
    private const int WheelBlock = 152, WheelSize = 128, Segments = 64;

    /// <summary>
    /// Set only by TryRead; a default packet, as TryRead gives on failure, holds no array.
    /// </summary>
    private readonly byte[] _d;

    private RbrPacket(byte[] d) => _d = d;

    public static bool TryRead(ReadOnlySpan<byte> datagram, out RbrPacket packet)
    {
        // Length must match exactly, so a shorter or longer datagram gives false and a default
        // packet.
        if (datagram.Length != Size) { packet = default; return false; }
        packet = new RbrPacket(datagram.ToArray());
        return true;
    }

    /// <summary>The datagram as received (a copy: the receive buffer may be reused).</summary>
    public ReadOnlySpan<byte> Bytes => _d;

    private float F(int offset) => BinaryPrimitives.ReadSingleLittleEndian(_d.AsSpan(offset));
    private int I(int offset) => BinaryPrimitives.ReadInt32LittleEndian(_d.AsSpan(offset));
    /// <summary>
    /// Wheel blocks start at 152 + 128 × wheel, so rear-left (wheel 2) tyre pressure at offset 44
    /// reads byte 452.
    /// </summary>
    private float W(int wheel, int offset) => F(WheelBlock + WheelSize * wheel + offset);

    public uint TotalSteps => BinaryPrimitives.ReadUInt32LittleEndian(_d);
    public int StageIndex => I(4);
    public float Progress => F(8);
    public float RaceTime => F(12);
    public float DriveLineLocation => F(16);
    public float DistanceToEnd => F(20);

    // Controls
    public float Steering => F(24);
    public float Throttle => F(28);
    public float Brake => F(32);
    public float Handbrake => F(36);
    public float Clutch => F(40);
    /// <summary>0 = reverse, 1 = neutral, 2 = first.</summary>
    public int GearRaw => I(44);
    public float FootbrakePressure => F(48);
    public float HandbrakePressure => F(52);

    // Car
    public int CarIndex => I(56);
    public float SpeedKmh => F(60);
    public float PositionX => F(64);
    public float PositionY => F(68);
    public float PositionZ => F(72);
    public float Roll => F(76);
    public float Pitch => F(80);
    public float Yaw => F(84);
    public float Surge => F(88);
    public float Sway => F(92);
    public float Heave => F(96);
    public float RollRate => F(100);
    public float PitchRate => F(104);
    public float YawRate => F(108);
    public float SurgeAcceleration => F(112);
    public float SwayAcceleration => F(116);
    /// <summary>m/s².</summary>
    public float HeaveAcceleration => F(120);
    /// <summary>
    /// No property reads bytes 124 to 135.
    /// </summary>
    public float Rpm => F(136);
    /// <summary>Kelvin, as every temperature here.</summary>
    public float RadiatorCoolantTemperature => F(140);
    public float EngineCoolantTemperature => F(144);
    public float EngineTemperature => F(148);

    // Per wheel: 0..3 = FL, FR, RL, RR
    public float SpringDeflection(int wheel) => W(wheel, 0);
    public float RollbarForce(int wheel) => W(wheel, 4);
    public float SpringForce(int wheel) => W(wheel, 8);
    public float DamperForce(int wheel) => W(wheel, 12);
    public float StrutForce(int wheel) => W(wheel, 16);
    public float DamperDamage(int wheel) => W(wheel, 24);
    public float DamperVelocity(int wheel) => W(wheel, 28);
    public float BrakeDiskLayerTemperature(int wheel) => W(wheel, 32);
    public float BrakeDiskTemperature(int wheel) => W(wheel, 36);
    public float BrakeDiskWear(int wheel) => W(wheel, 40);
    /// <summary>Pa.</summary>
    public float TyrePressure(int wheel) => W(wheel, 44);
    public float TyreTemperature(int wheel) => W(wheel, 48);
    public float TyreCarcassTemperature(int wheel) => W(wheel, 52);
    public float TyreTreadTemperature(int wheel) => W(wheel, 56);
    /// <summary>
    /// Segment n's temperature sits at 64 + 8n inside the block and its wear 4 bytes later; segment
    /// 7 ends at byte 128, the block's end.
    /// </summary>
    public float TyreSegmentTemperature(int wheel, int segment) => W(wheel, Segments + segment * 8);
    public float TyreSegmentWear(int wheel, int segment) => W(wheel, Segments + segment * 8 + 4);
}
