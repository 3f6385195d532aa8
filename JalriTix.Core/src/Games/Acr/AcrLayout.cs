/*
 * Maps the game's physics, graphics and static shared-memory pages to and from AcrSnapshot at
 * fixed little-endian byte offsets. Decode reads each field through bounds-checked helpers that
 * give 0 or an empty string past the end of a span. It then finds the player's slot in the car-id
 * table to pick its world coordinates, falling back to the average tyre contact point. Encode
 * writes the same offsets into new zeroed buffers of the page sizes, placing the player where
 * Decode will find it, so its output can be fed back through Decode. ParseClock and FormatClock
 * convert clock text to and from seconds.
 */
using System.Buffers.Binary;

namespace JalriTix.Core.Games.Acr;

/// <summary>
/// Byte layout of the game's three shared-memory pages, decoded into and encoded from
/// <see cref="AcrSnapshot"/>.
/// </summary>
public static class AcrLayout
{
    /// <summary>
    /// Mapping names in the Windows session-local namespace.
    /// </summary>
    public const string PhysicsName = "Local\\acpmf_physics";
    public const string GraphicsName = "Local\\acpmf_graphics";
    public const string StaticName = "Local\\acpmf_static";
    /// <summary>
    /// Byte lengths Encode allocates for each page.
    /// </summary>
    public const int PhysicsSize = 800, GraphicsSize = 1228, StaticSize = 592;
    /// <summary>
    /// Slots per graphics table: 60 x,y,z triples of 12 bytes fill 256 to 976, and 60 ids of 4
    /// bytes fill 976 to 1216, where GPlayerCarId begins.
    /// </summary>
    const int MaxCars = 60;

    // physics page
    const int PPacket = 0, PGas = 4, PBrake = 8, PGear = 16, PRpm = 20, PSteer = 24, PSpeed = 28,
        PVelocity = 32, PAccG = 44, PWheelAngular = 104, PTyreCore = 152, PSuspension = 184, PHeading = 208,
        PAirTemp = 288, PRoadTemp = 292, PBrakeTemp = 348, PClutch = 364, PContact = 420,
        PLocalVelocity = 568, PLocalAngular = 296, PTyreFy = 624, PSlipRatio = 640, PSlipAngle = 656;

    // graphics page
    const int GPacket = 0, GStatus = 4, GCurrentTime = 12, GCurrentTimeMs = 140, GDistance = 156,
        GNormalized = 248, GCoordinates = 256, GCarIds = 976, GPlayerCarId = 1216, GPenalty = 1220;
    /// <summary>
    /// Time text is 15 UTF-16 characters, 30 bytes.
    /// </summary>
    const int TimeChars = 15;

    // static page
    const int SCarModel = 68, STrack = 134, SMaxRpm = 412, STyreRadius = 436, SSplineLength = 520,
        SConfiguration = 524;
    /// <summary>
    /// Names are 33 UTF-16 characters, 66 bytes; car model at 68 ends at 134, where the track name
    /// starts.
    /// </summary>
    const int NameChars = 33;

    public static AcrSnapshot Decode(ReadOnlySpan<byte> physics, ReadOnlySpan<byte> graphics, ReadOnlySpan<byte> statics)
    {
        // Array fields take 4 bytes per element from their offset; TyreContactPoint reads 12
        // floats, 48 bytes from 420 to 468.
        var snap = new AcrSnapshot
        {
            PhysicsPacket = I32(physics, PPacket),
            Gas = F32(physics, PGas),
            Brake = F32(physics, PBrake),
            Gear = I32(physics, PGear),
            Rpm = I32(physics, PRpm),
            Steer = F32(physics, PSteer),
            SpeedKmh = F32(physics, PSpeed),
            Velocity = F32s(physics, PVelocity, 3),
            AccG = F32s(physics, PAccG, 3),
            WheelAngularSpeed = F32s(physics, PWheelAngular, 4),
            TyreCoreTemperature = F32s(physics, PTyreCore, 4),
            SuspensionTravel = F32s(physics, PSuspension, 4),
            Heading = F32(physics, PHeading),
            AirTemp = F32(physics, PAirTemp),
            RoadTemp = F32(physics, PRoadTemp),
            BrakeTemp = F32s(physics, PBrakeTemp, 4),
            Clutch = F32(physics, PClutch),
            TyreContactPoint = F32s(physics, PContact, 12),
            LocalVelocity = F32s(physics, PLocalVelocity, 3),
            LocalAngularVelocity = F32s(physics, PLocalAngular, 3),
            TyreLateralForce = F32s(physics, PTyreFy, 4),
            SlipRatio = F32s(physics, PSlipRatio, 4),
            SlipAngle = F32s(physics, PSlipAngle, 4),

            GraphicsPacket = I32(graphics, GPacket),
            Status = I32(graphics, GStatus),
            CurrentTime = Text(graphics, GCurrentTime, TimeChars),
            CurrentTimeMs = I32(graphics, GCurrentTimeMs),
            DistanceTraveled = F32(graphics, GDistance),
            NormalizedPosition = F32(graphics, GNormalized),
            PenaltyTime = F32(graphics, GPenalty),

            CarModel = Text(statics, SCarModel, NameChars),
            Track = Text(statics, STrack, NameChars),
            MaxRpm = I32(statics, SMaxRpm),
            TyreRadius = F32s(statics, STyreRadius, 4),
            TrackSplineLength = F32(statics, SSplineLength),
            TrackConfiguration = Text(statics, SConfiguration, NameChars)
        };
        var player = I32(graphics, GPlayerCarId);
        var index = -1;
        // When the player's id also indexes a slot holding that id, it is used directly; id 3 with
        // the int at 976 + 12 = 988 equal to 3 gives slot 3.
        if (player is >= 0 and < MaxCars && I32(graphics, GCarIds + (4 * player)) == player)
        {
            index = player;
        }
        else
        {
            // The player's id is not always its slot, so the id table is searched.
            for (var i = 0; index < 0 && i < MaxCars; i++)
            {
                if (I32(graphics, GCarIds + (4 * i)) == player)
                {
                    index = i;
                }
            }
        }
        if (index < 0)
        { // no resolvable player slot
            // The first triple, at 256, then supplies the coordinates.
            index = 0;
        }
        // Each slot has 12 bytes of coordinates; slot 2 reads x, y and z at 280, 284 and 288.
        snap.X = F32(graphics, GCoordinates + (3 * sizeof(float) * index));
        snap.Y = F32(graphics, GCoordinates + (3 * sizeof(float) * index) + 4);
        snap.Z = F32(graphics, GCoordinates + (3 * sizeof(float) * index) + 8);
        // An all-zero triple counts as no position.
        if (snap.X == 0 && snap.Y == 0 && snap.Z == 0)
        {
            // With no coordinates, the average of the contact patches gives a position,
            // as long as it is away from the origin.
            var c = snap.TyreContactPoint;
            // Each wheel's point is three floats, so the x values sit at 0, 3, 6 and 9, with y and
            // z after each.
            var x = (c[0] + c[3] + c[6] + c[9]) / 4;
            var y = (c[1] + c[4] + c[7] + c[10]) / 4;
            var z = (c[2] + c[5] + c[8] + c[11]) / 4;
            // Only x and z are tested, y being height; an average of (0.2, 5, 0.3) leaves the
            // position at zero.
            if (Math.Abs(x) > 0.5 || Math.Abs(z) > 0.5)
            {
                snap.X = x;
                snap.Y = y;
                snap.Z = z;
            }
        }
        return snap;
    }

    public static (byte[] Physics, byte[] Graphics, byte[] Static) Encode(AcrSnapshot snapshot)
    {
        // New arrays are zeroed, so any offset not written below reads back as 0.
        var physics = new byte[PhysicsSize];
        var graphics = new byte[GraphicsSize];
        var statics = new byte[StaticSize];

        W(physics, PPacket, snapshot.PhysicsPacket);
        W(physics, PGas, snapshot.Gas);
        W(physics, PBrake, snapshot.Brake);
        W(physics, PGear, snapshot.Gear);
        W(physics, PRpm, snapshot.Rpm);
        W(physics, PSteer, snapshot.Steer);
        W(physics, PSpeed, snapshot.SpeedKmh);
        W(physics, PVelocity, snapshot.Velocity);
        W(physics, PAccG, snapshot.AccG);
        W(physics, PWheelAngular, snapshot.WheelAngularSpeed);
        W(physics, PTyreCore, snapshot.TyreCoreTemperature);
        W(physics, PSuspension, snapshot.SuspensionTravel);
        W(physics, PHeading, snapshot.Heading);
        W(physics, PAirTemp, snapshot.AirTemp);
        W(physics, PRoadTemp, snapshot.RoadTemp);
        W(physics, PBrakeTemp, snapshot.BrakeTemp);
        W(physics, PClutch, snapshot.Clutch);
        W(physics, PContact, snapshot.TyreContactPoint);
        W(physics, PLocalVelocity, snapshot.LocalVelocity);
        W(physics, PLocalAngular, snapshot.LocalAngularVelocity);
        W(physics, PTyreFy, snapshot.TyreLateralForce);
        W(physics, PSlipRatio, snapshot.SlipRatio);
        W(physics, PSlipAngle, snapshot.SlipAngle);

        // Graphics fields not written here, including the other 59 car slots and their
        // coordinates, stay zero.
        W(graphics, GPacket, snapshot.GraphicsPacket);
        W(graphics, GStatus, snapshot.Status);
        WText(graphics, GCurrentTime, TimeChars, snapshot.CurrentTime);
        W(graphics, GCurrentTimeMs, snapshot.CurrentTimeMs);
        W(graphics, GDistance, snapshot.DistanceTraveled);
        W(graphics, GNormalized, snapshot.NormalizedPosition);
        // the player in slot 0 with id 0, so the decoder finds it by id
        W(graphics, GCoordinates, [snapshot.X, snapshot.Y, snapshot.Z]);
        // Slot 0 holding 0 and a player id of 0 send Decode down its direct path.
        W(graphics, GCarIds, 0);
        W(graphics, GPlayerCarId, 0);
        W(graphics, GPenalty, snapshot.PenaltyTime);

        WText(statics, SCarModel, NameChars, snapshot.CarModel);
        WText(statics, STrack, NameChars, snapshot.Track);
        W(statics, SMaxRpm, snapshot.MaxRpm);
        W(statics, STyreRadius, snapshot.TyreRadius);
        W(statics, SSplineLength, snapshot.TrackSplineLength);
        WText(statics, SConfiguration, NameChars, snapshot.TrackConfiguration);
        return (physics, graphics, statics);
    }

    /// <summary>
    /// Reads 'mm:ss.fff', 'mm:ss:fff' or a bare number of seconds. Text without digits or
    /// with a '-' gives null.
    /// </summary>
    public static double? ParseClock(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }
        text = text.Trim();
        // Text such as "abc" has no digit and gives null before any splitting.
        if (!text.Any(char.IsAsciiDigit) || text.Contains('-'))
        {
            return null;
        }
        var parts = text.Split(':');
        double seconds;
        int count;
        // A decimal point in the last part marks it as fractional seconds; "1:23.456" gives 23.456
        // with one minute part left to add.
        if (parts[^1].Contains('.'))
        {
            if (!double.TryParse(parts[^1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out seconds))
            {
                return null;
            }
            count = parts.Length - 1;
        }
        else if (parts.Length == 3 && parts[2].Length == 3)
        {
            // mm:ss:fff — the milliseconds follow a colon.
            if (!int.TryParse(parts[1], out var minutes) || !int.TryParse(parts[2], out var millis))
            {
                return null;
            }
            seconds = minutes + (millis / 1000.0);
            count = 1;
        }
        else
        {
            // Whole seconds, after any minutes.
            if (!double.TryParse(parts[^1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out seconds))
            {
                return null;
            }
            count = parts.Length - 1;
        }
        // Parts left of the seconds are read right to left, worth 60, then 3,600, and so on.
        var scale = 60.0;
        for (var i = count - 1; i >= 0; i--)
        {
            // A part that is not an integer, such as the "1.5" in "1.5:20", gives null.
            if (!int.TryParse(parts[i], out var n))
            {
                return null;
            }
            seconds += n * scale;
            scale *= 60;
        }
        return seconds;
    }

    /// <summary>
    /// 'mm:ss.fff', as ParseClock reads it.
    /// </summary>
    public static string FormatClock(double seconds) => string.Create(
        System.Globalization.CultureInfo.InvariantCulture,
        $"{(int)(seconds / 60):00}:{seconds - ((int)(seconds / 60) * 60):00.000}");

    /// <summary>
    /// Reads past the end give 0 instead of throwing, so a short or empty page decodes to zeros.
    /// </summary>
    static int I32(ReadOnlySpan<byte> b, int offset) =>
        offset + 4 <= b.Length ? BinaryPrimitives.ReadInt32LittleEndian(b[offset..]) : 0;

    static float F32(ReadOnlySpan<byte> b, int offset) =>
        offset + 4 <= b.Length ? BinaryPrimitives.ReadSingleLittleEndian(b[offset..]) : 0;

    static float[] F32s(ReadOnlySpan<byte> b, int offset, int count)
    {
        var values = new float[count];
        for (var i = 0; i < count; i++)
        {
            values[i] = F32(b, offset + (4 * i));
        }
        return values;
    }

    /// <summary>
    /// The length is capped at chars × 2 bytes and at what remains of the span, then rounded down
    /// to even so no half character is decoded; offset 134 in a 150-byte span reads 16 bytes, 8
    /// characters. The text stops at the first NUL and is trimmed.
    /// </summary>
    static string Text(ReadOnlySpan<byte> b, int offset, int chars)
    {
        var len = Math.Min(chars * 2, Math.Max(0, b.Length - offset));
        if (len <= 0)
        {
            return "";
        }
        var text = System.Text.Encoding.Unicode.GetString(b.Slice(offset, len & ~1));
        var nul = text.IndexOf('\0');
        return (nul >= 0 ? text[..nul] : text).Trim();
    }

    /// <summary>
    /// The writers need every value to fit inside the buffer; an array is written in 4-byte steps,
    /// so three floats at 256 go to 256, 260 and 264.
    /// </summary>
    static void W(byte[] b, int offset, int v) => BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(offset), v);
    static void W(byte[] b, int offset, float v) => BinaryPrimitives.WriteSingleLittleEndian(b.AsSpan(offset), v);
    static void W(byte[] b, int offset, float[] v)
    {
        for (var i = 0; i < v.Length; i++)
        {
            W(b, offset + (4 * i), v[i]);
        }
    }
    /// <summary>
    /// Text is UTF-16LE at 2 bytes a character; text of chars characters or more is cut to chars -
    /// 1, so the field's last character slot keeps the zero of the new buffer and Text stops at
    /// that NUL.
    /// </summary>
    static void WText(byte[] b, int offset, int chars, string text) =>
        System.Text.Encoding.Unicode.GetBytes(text.Length >= chars ? text[..(chars - 1)] : text).CopyTo(b, offset);
}
