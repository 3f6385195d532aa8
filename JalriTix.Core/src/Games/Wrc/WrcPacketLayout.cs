using System.Buffers.Binary;
using System.Text;
using System.Text.Json;

namespace JalriTix.Core.Games.Wrc;

/// <summary>
/// The UDP packet layout, read from <c>jalritix.json</c>, the file that says which bytes mean which channel.
/// No channel offsets live in this code: the packets are assembled from the header channels and each
/// packet's channel list, in order.
/// </summary>
public sealed class WrcPacketLayout
{
    public const string StructureId = "jalritix";
    /// <summary>Earlier versions named their packet after RallyCoach; both are the same bytes.</summary>
    public const string LegacyStructureId = "rallycoach";

    public sealed class PacketDef
    {
        public required string Id { get; init; }                 // "session_update"
        public required string FourCC { get; init; }             // "SESU"
        public required Field[] Fields { get; init; }            // in byte order
        public required int Size { get; init; }
        public required Dictionary<string, Field> ByName { get; init; }

        public bool Has(string channel) => ByName.ContainsKey(channel);

        public double Get(ReadOnlySpan<byte> datagram, string channel) =>
            ByName.TryGetValue(channel, out var f) ? Read(datagram, f) : 0;
    }

    public readonly record struct Field(string Name, WrcType Type, int Offset, int Size);

    private readonly Dictionary<string, PacketDef> _byId = new();
    /// <summary>The same packets, keyed by what they say about themselves.</summary>
    private readonly Dictionary<uint, PacketDef> _byFourCC = new();
    private readonly int _fourCCOffset;   // same place in every packet, where the game says what it is

    private WrcPacketLayout(int fourCCOffset) => _fourCCOffset = fourCCOffset;

    public IReadOnlyDictionary<string, PacketDef> Packets => _byId;

    public static string EmbeddedStructureJson()
    {
        var asm = System.Reflection.Assembly.GetExecutingAssembly();
        var name = asm.GetManifestResourceNames()
            .Single(n => n.EndsWith($"{StructureId}.json", StringComparison.Ordinal));
        using var s = new System.IO.StreamReader(asm.GetManifestResourceStream(name)!);
        return s.ReadToEnd();
    }

    /// <summary>The layout embedded in this assembly.</summary>
    public static WrcPacketLayout Default() => Parse(EmbeddedStructureJson())!;

    /// <summary>
    /// <paramref name="channelsJson"/> optionally gives channel types; channels it doesn't type keep
    /// the built-in types, or are read as 32-bit floats.
    /// </summary>
    public static WrcPacketLayout Parse(string structureJson, string? channelsJson = null)
    {
        var types = new Dictionary<string, WrcType>(BuiltInTypes);
        if (channelsJson is not null)
        {
            using var ch = JsonDocument.Parse(channelsJson);
            foreach (var item in ch.RootElement.GetProperty("channels").EnumerateArray())
                if (ParseType(item.GetProperty("type").GetString()) is { } t)
                    types[item.GetProperty("id").GetString()!] = t;
        }

        using var doc = JsonDocument.Parse(structureJson);
        var root = doc.RootElement;

        // Header channels come first in every packet.
        var headerChannels = root.GetProperty("header").GetProperty("channels")
            .EnumerateArray().Select(e => e.GetString()!).ToList();
        var fourCCIdx = headerChannels.IndexOf("packet_4cc");
        if (fourCCIdx < 0)
            throw new InvalidDataException("Packet structure needs 'packet_4cc' in its header so packets can be told apart.");
        var layout = new WrcPacketLayout(
            headerChannels.Take(fourCCIdx).Sum(h => SizeOf(TypeOf(types, h))));

        foreach (var def in root.GetProperty("packets").EnumerateArray())
        {
            var id = def.GetProperty("id").GetString()!;
            if (!FourCCs.TryGetValue(id, out var fourCC)) continue;   // response packets are not UDP telemetry

            var fields = new List<Field>();
            var offset = 0;
            foreach (var ch in headerChannels.Concat(def.GetProperty("channels").EnumerateArray().Select(e => e.GetString()!)))
            {
                var type = TypeOf(types, ch);
                var size = SizeOf(type);
                fields.Add(new Field(ch, type, offset, size));
                offset += size;
            }

            var p = new PacketDef
            {
                Id = id,
                FourCC = fourCC,
                Fields = fields.ToArray(),
                Size = offset,
                ByName = fields.GroupBy(f => f.Name).ToDictionary(g => g.Key, g => g.First()),
            };
            layout._byId[id] = p;
            layout._byFourCC[BinaryPrimitives.ReadUInt32LittleEndian(Encoding.ASCII.GetBytes(fourCC))] = p;
        }

        return layout;
    }

    /// <summary>The type of a channel; channels with no known type are read as 32-bit floats.</summary>
    private static WrcType TypeOf(Dictionary<string, WrcType> types, string channel) =>
        types.TryGetValue(channel, out var t) ? t : WrcType.F32;

    // Type names as they appear in the channels JSON.
    private static WrcType? ParseType(string? s) => s switch
    {
        "boolean" => WrcType.Bool,
        "uint8" => WrcType.U8, "int8" => WrcType.I8,
        "uint16" => WrcType.U16, "int16" => WrcType.I16,
        "uint32" => WrcType.U32, "int32" => WrcType.I32,
        "uint64" => WrcType.U64, "int64" => WrcType.I64,
        "float32" => WrcType.F32, "float64" => WrcType.F64,
        "fourcc" => WrcType.FourCC,
        _ => null,
    };

    public static int SizeOf(WrcType t) => t switch
    {
        WrcType.Bool or WrcType.U8 or WrcType.I8 => 1,
        WrcType.U16 or WrcType.I16 => 2,
        WrcType.U32 or WrcType.I32 or WrcType.F32 or WrcType.FourCC => 4,
        _ => 8,
    };

    /// <summary>
    /// The packet this datagram is, by the four-character code in its header, matched regardless of
    /// letter case and in either byte order. Returns null if the datagram matches no packet or is too short.
    /// </summary>
    public PacketDef? Identify(ReadOnlySpan<byte> datagram)
    {
        if (datagram.Length < _fourCCOffset + 4) return null;
        var raw = BinaryPrimitives.ReadUInt32LittleEndian(datagram[_fourCCOffset..]) & 0xDFDFDFDFu;
        if (_byFourCC.TryGetValue(raw, out var packet)
            || _byFourCC.TryGetValue(BinaryPrimitives.ReverseEndianness(raw), out packet))
            return datagram.Length >= packet.Size ? packet : null;
        // Otherwise accept a datagram of exactly the session_update size as one.
        return _byId!.GetValueOrDefault("session_update") is { } sessionUpdate && datagram.Length == sessionUpdate.Size
            ? sessionUpdate : null;
    }

    /// <summary>Plain-language account of a datagram that matched nothing, for the session log.</summary>
    public string Describe(ReadOnlySpan<byte> datagram)
    {
        var head = Convert.ToHexString(datagram[..Math.Min(8, datagram.Length)]);
        var expected = string.Join(", ", _byId.Values.Select(p => $"{p.FourCC} {p.Size}"));
        return $"{datagram.Length} bytes starting {head}; expected one of: {expected}";
    }

    public static double Read(ReadOnlySpan<byte> d, Field f)
    {
        var s = d.Slice(f.Offset, f.Size);
        return f.Type switch
        {
            WrcType.Bool or WrcType.U8 => s[0],
            WrcType.I8 => (sbyte)s[0],
            WrcType.U16 => BinaryPrimitives.ReadUInt16LittleEndian(s),
            WrcType.I16 => BinaryPrimitives.ReadInt16LittleEndian(s),
            WrcType.U32 or WrcType.FourCC => BinaryPrimitives.ReadUInt32LittleEndian(s),
            WrcType.I32 => BinaryPrimitives.ReadInt32LittleEndian(s),
            WrcType.U64 => BinaryPrimitives.ReadUInt64LittleEndian(s),
            WrcType.I64 => BinaryPrimitives.ReadInt64LittleEndian(s),
            WrcType.F32 => BinaryPrimitives.ReadSingleLittleEndian(s),
            _ => BinaryPrimitives.ReadDoubleLittleEndian(s),
        };
    }

    /// <summary>Serialises a packet, for tests; missing channels are written as 0.</summary>
    public byte[] Encode(string packetId, IReadOnlyDictionary<string, double> values)
    {
        var def = _byId![packetId];
        var bytes = new byte[def.Size];
        foreach (var f in def.Fields)
        {
            var s = bytes.AsSpan(f.Offset, f.Size);
            if (f.Type == WrcType.FourCC) { Encoding.ASCII.GetBytes(def.FourCC.AsSpan(), s); continue; }
            var v = values.TryGetValue(f.Name, out var x) ? x : 0;
            switch (f.Type)
            {
                case WrcType.Bool: s[0] = (byte)(v != 0 ? 1 : 0); break;
                case WrcType.U8: s[0] = (byte)v; break;
                case WrcType.I8: s[0] = (byte)(sbyte)v; break;
                case WrcType.U16: BinaryPrimitives.WriteUInt16LittleEndian(s, (ushort)v); break;
                case WrcType.I16: BinaryPrimitives.WriteInt16LittleEndian(s, (short)v); break;
                case WrcType.U32: BinaryPrimitives.WriteUInt32LittleEndian(s, (uint)v); break;
                case WrcType.I32: BinaryPrimitives.WriteInt32LittleEndian(s, (int)v); break;
                case WrcType.U64: BinaryPrimitives.WriteUInt64LittleEndian(s, (ulong)v); break;
                case WrcType.I64: BinaryPrimitives.WriteInt64LittleEndian(s, (long)v); break;
                case WrcType.F32: BinaryPrimitives.WriteSingleLittleEndian(s, (float)v); break;
                default: BinaryPrimitives.WriteDoubleLittleEndian(s, v); break;
            }
        }
        return bytes;
    }

    public static readonly IReadOnlyDictionary<string, string> FourCCs = new Dictionary<string, string>
    {
        ["session_start"] = "SESS", ["session_update"] = "SESU", ["session_end"] = "SESE",
        ["session_pause"] = "SESP", ["session_resume"] = "SESR",
    };

    private static readonly Dictionary<string, WrcType> BuiltInTypes = new()
    {
        ["packet_4cc"] = WrcType.FourCC,
        ["packet_uid"] = WrcType.U64, ["game_frame_count"] = WrcType.U64,
        // Channels that are not 32-bit floats.
        ["shiftlights_rpm_valid"] = WrcType.Bool,
        ["vehicle_gear_index"] = WrcType.U8, ["vehicle_gear_index_neutral"] = WrcType.U8,
        ["vehicle_gear_index_reverse"] = WrcType.U8, ["vehicle_gear_maximum"] = WrcType.U8,
        ["stage_result_status"] = WrcType.U8,
        ["stage_current_distance"] = WrcType.F64, ["stage_length"] = WrcType.F64,
        ["vehicle_tyre_state_bl"] = WrcType.U8, ["vehicle_tyre_state_br"] = WrcType.U8,
        ["vehicle_tyre_state_fl"] = WrcType.U8, ["vehicle_tyre_state_fr"] = WrcType.U8,
        ["stage_shakedown"] = WrcType.Bool,
        ["game_mode"] = WrcType.U8,
        ["vehicle_id"] = WrcType.U16, ["vehicle_class_id"] = WrcType.U16,
        ["vehicle_manufacturer_id"] = WrcType.U16, ["location_id"] = WrcType.U16,
        ["route_id"] = WrcType.U16, ["vehicle_cluster_abs"] = WrcType.Bool,
    };
}
