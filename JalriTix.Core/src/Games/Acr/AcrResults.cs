using System.Buffers.Binary;
using System.Text;

namespace JalriTix.Core.Games.Acr;

/// <summary>
/// Reading "PlayerDataSaveSlot.sav", the game's one save file.
///
/// AC Rally's shared memory reports a stage's time but never what the stage cost in penalties,
/// so a run recorded from the game alone can claim a total it did not achieve. The save keeps
/// the records this module reads.
///
/// The records take no fixed position in the save, so these helpers scan it and find a record
/// wherever the save holds it.
/// </summary>
public static class AcrResults
{
    const float TimeTolerance = 0.0006f;
    const int CarWindow = 600;

    public static string DefaultSavePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "acr", "Saved", "SaveGames", "PlayerDataSaveSlot.sav");

    /// <summary>
    /// The penalty a stage's record shows, in seconds, or null when it is not in the save — or
    /// when the records found disagree. Records whose car name matches <paramref name="car"/>
    /// are preferred over the rest; with no single value there is no penalty to take.
    /// </summary>
    public static double? FindPenalty(ReadOnlySpan<byte> save, double stageSeconds, string car)
    {
        if (stageSeconds <= 0) { return null; }

        float stage = (float)stageSeconds;
        var carKey = Key(car);
        var matches = new List<(double W, bool Car)>();

        // A candidate record: an int slot of 1..64, the stage time, a positive value no larger
        // than the time, then a float that is not a small int and lies within an hour.
        for (int off = 4; off + 12 <= save.Length; off++)
        {
            float time = BinaryPrimitives.ReadSingleLittleEndian(save[off..]);
            if (Math.Abs(time - stage) > TimeTolerance) { continue; }

            int slot = BinaryPrimitives.ReadInt32LittleEndian(save[(off - 4)..]);
            if (slot is < 1 or > 64) { continue; }

            float penalty = BinaryPrimitives.ReadSingleLittleEndian(save[(off + 4)..]);
            if (!(penalty > 0 && penalty <= time + TimeTolerance)) { continue; }

            int waypoints = BinaryPrimitives.ReadInt32LittleEndian(save[(off + 8)..]);
            if (waypoints is >= 1 and <= 64) { continue; }

            float crash = BinaryPrimitives.ReadSingleLittleEndian(save[(off + 8)..]);
            if (!float.IsFinite(crash) || crash is < 0 or > 3600) { continue; }

            string savedCar;
            bool hit;
            int start = Math.Max(0, off - CarWindow);
            savedCar = Key(LastName(save[start..off]));
            hit = carKey.Length > 0 && savedCar.Length > 0 &&
                  (savedCar.Contains(carKey, StringComparison.Ordinal) || carKey.Contains(savedCar, StringComparison.Ordinal));
            matches.Add((Math.Round(crash, 3), hit));
        }

        var penalties = (matches.Any(c => c.Car) ? matches.Where(c => c.Car).ToList() : matches)
            .Select(c => c.W).Distinct().ToList();
        return penalties.Count == 1 ? penalties[0] : null;
    }

    static string Key(string text) => new(text.Where(char.IsAsciiLetterOrDigit).Select(char.ToLowerInvariant).ToArray());

    /// <summary>
    /// The last text in a span of the save: the last run of at least six ASCII letters, digits
    /// or underscores the span holds.
    /// </summary>
    static string LastName(ReadOnlySpan<byte> bytes)
    {
        int end = -1, length = 0;

        for (int i = bytes.Length - 1; i >= 0; i--)
        {
            byte b = bytes[i];
            bool letter = b is >= 0x41 and <= 0x5A or >= 0x61 and <= 0x7A or 0x5F;
            bool digit = b is >= 0x30 and <= 0x39;

            if (letter || digit)
            {
                if (end < 0) { end = i; }
                length++;
                continue;
            }

            if (end >= 0)
            {
                if (length >= 6) { return Encoding.ASCII.GetString(bytes[(i + 1)..(i + 1 + length)]); }
                end = -1;
                length = 0;
            }
        }

        return end >= 0 && length >= 6 ? Encoding.ASCII.GetString(bytes[..length]) : "";
    }
}
