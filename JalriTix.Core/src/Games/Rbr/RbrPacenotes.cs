using System.Buffers.Binary;
using System.Text.Json;
using JalriTix.Core.Telemetry;

namespace JalriTix.Core.Games.Rbr;

/// <param name="Type">Read against the codebook below.</param>
/// <param name="Flags">Stored as read, not interpreted.</param>
/// <param name="DriveLineMetres">The note's position along the stage, in the game's own distances.</param>
public readonly record struct RbrNote(int Type, int Flags, float DriveLineMetres);

/// <summary>
/// Reads the pacenote files RBR keeps under Maps, track-{id}_*.dls.
/// A stage with no such file has none.
/// </summary>
public static class RbrPacenotes
{
    // Types the codebook does not know are dropped rather than guessed at.
    private static readonly Dictionary<int, (string Kind, int Direction, string Text)> Types = new()
    {
        [0] = ("corner", -1, "Hairpin left"),  [1] = ("corner", -1, "Square left"),
        [2] = ("corner", -1, "K left"),  [3] = ("corner", -1, "Medium left"),
        [4] = ("corner", -1, "Fast left"),  [5] = ("corner", -1, "Easy left"),
        [6] = ("corner", 1, "Easy right"),  [7] = ("corner", 1, "Fast right"),
        [8] = ("corner", 1, "Medium right"),  [9] = ("corner", 1, "K right"),
        [10] = ("corner", 1, "Square right"),  [11] = ("corner", 1, "Hairpin right"),

        [26] = ("corner", -1, "Flat left"),    [25] = ("corner", 1, "Flat right"),
        [102] = ("corner", -1, "Two left"),    [112] = ("corner", 1, "Two right"),
        [120] = ("corner", -1, "Left"),        [121] = ("corner", 1, "Right"),

        [12] = ("line", 0, "twisty"),          [14] = ("hazard", 0, "narrows"),
        [15] = ("line", 0, "wide out"),        [16] = ("crest", 0, "over crest"),
        [340] = ("crest", 0, "crest"),         [17] = ("hazard", 0, "ford"),
        [18] = ("hazard", 0, "care"),          [32] = ("hazard", 0, "caution"),
        [19] = ("bump", 0, "bump"),            [20] = ("jump", 0, "jump"),
        [27] = ("hazard", 0, "bridge"),

        [28] = ("line", 0, "go straight"),     [29] = ("line", 0, "keep right"),
        [30] = ("line", 0, "keep left"),       [31] = ("line", 0, "keep middle"),
    };

    // Start (21) and finish (22) are deliberately absent from the codebook.
    public const int Start = 21;
    public const int Finish = 22;

    // The block count sits at 56, followed by a table of block offsets at 60,
    // eight bytes apiece. Each block of at least 68 bytes carries a note count
    // at +24 and the notes' offset at +56; a note is 12 bytes.
    private const int BlockCount = 56, BlockTable = 60, BlockSize = 68, CountInBlock = 24, NotesInBlock = 56,
                      NoteSize = 12;

    /// <summary>
    /// Every note on the stage, from the first matching file in ordinal order.
    /// </summary>
    public static IReadOnlyList<RbrNote> Read(string? gameFolder, int stageId)
    {
        if (gameFolder == null) return Array.Empty<RbrNote>();
        try
        {
            var maps = Path.Combine(gameFolder, "Maps");
            if (!Directory.Exists(maps)) return Array.Empty<RbrNote>();

            var file = Directory.EnumerateFiles(maps, $"track-{stageId}_*.dls")
                .OrderBy(f => f, StringComparer.OrdinalIgnoreCase).FirstOrDefault();
            return file != null ? Parse(File.ReadAllBytes(file)) : Array.Empty<RbrNote>();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Array.Empty<RbrNote>();
        }
    }

    public static IReadOnlyList<RbrNote> Parse(ReadOnlySpan<byte> file)
    {
        if (file.Length < BlockTable + 8) return Array.Empty<RbrNote>();

        var count = BinaryPrimitives.ReadInt32LittleEndian(file[BlockCount..]);
        if (count is <= 0 or > 16) return Array.Empty<RbrNote>();

        // Take the longest block.
        var best = new List<RbrNote>();
        for (var i = 0; i < count; i++)
        {
            var e = BlockTable + i * 8;
            if (e + 4 > file.Length) break;
            var block = BinaryPrimitives.ReadInt32LittleEndian(file[e..]);
            if (block < BlockTable || block + (long)BlockSize > file.Length) continue;

            var noteCount = BinaryPrimitives.ReadInt32LittleEndian(file[(block + CountInBlock)..]);
            var offset = BinaryPrimitives.ReadInt32LittleEndian(file[(block + NotesInBlock)..]);
            var notes = ReadBlock(file, noteCount, offset);
            if (notes.Count > best.Count) best = notes;
        }
        return best;
    }

    /// <summary>
    /// One block, or nothing: a count over 5000, an offset that does not fit, or
    /// any implausible note rejects the whole block.
    /// </summary>
    private static List<RbrNote> ReadBlock(ReadOnlySpan<byte> file, int count, int offset)
    {
        if (count is <= 0 or > 5000 || offset <= 0 || offset + count * (long)NoteSize > file.Length)
            return new List<RbrNote>();

        var notes = new List<RbrNote>(count);
        for (var n = 0; n < count; n++)
        {
            var p = file.Slice(offset + n * NoteSize, NoteSize);
            var type = BinaryPrimitives.ReadInt32LittleEndian(p);
            var metres = BinaryPrimitives.ReadSingleLittleEndian(p[8..]);
            if (type < 0 || !float.IsFinite(metres) || metres is < -1000 or > 200000)
                return new List<RbrNote>(); // a layout we have not measured
            notes.Add(new RbrNote(type, BinaryPrimitives.ReadInt32LittleEndian(p[4..]), metres));
        }
        return notes;
    }

    /// <param name="driveLineAtZero">Where the stage's first metre lies along the drive line. Null falls back to the start marker's position, or zero without one.</param>
    public static List<StageNote> ToStageNotes(IReadOnlyList<RbrNote> notes, double? driveLineAtZero = null)
    {
        var result = new List<StageNote>();
        if (notes.Count == 0) return result;

        var zero = driveLineAtZero ?? notes.Where(n => n.Type == Start).Select(n => (double?)n.DriveLineMetres).FirstOrDefault() ?? 0;

        foreach (var n in notes.OrderBy(n => n.DriveLineMetres))
        {
            if (!Types.TryGetValue(n.Type, out var meta)) continue;
            result.Add(new StageNote
            {
                Metres = Math.Round(n.DriveLineMetres - zero, 1),
                Kind = meta.Kind,
                Direction = meta.Direction,
                Text = meta.Text,
            });
        }
        return result;
    }
}
