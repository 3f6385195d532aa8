using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace JalriTix.Core.Crash;

// Where crash reports wait to be asked about, one JSON file per report. A save that
// fails says so and nothing more.
public sealed class CrashStore
{
    public const string FolderName = "crash-reports";

    // Where the entries wait: each one as `Folder/<id>.json`.
    public string Folder { get; }

    public static CrashStore InDataFolder(string dataDir) => new(Path.Combine(dataDir, FolderName));
    public CrashStore(string folder) => Folder = folder;

    private readonly object _gate = new();

    // Returns false when it could not be written, and says nothing else.
    public bool TrySave(CrashReport report)
    {
        try { Write(new(report, false, "", "", 0)); return true; }
        // Losing this one crash report is not something to crash over.
        catch { return false; }
    }

    public IReadOnlyList<CrashEntry> List()
    {
        var all = new List<CrashEntry>();
        string[] files;
        try { files = Directory.Exists(Folder) ? Directory.GetFiles(Folder, "*.json") : []; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return all; }

        foreach (var file in files)
        {
            var e = Load(file);
            if (e is not null) all.Add(e);
        }
        return all.OrderBy(e => e.Report.TimeUtc).ThenBy(e => e.Report.Id, StringComparer.Ordinal).ToList();
    }
    // One report's entry, or null if there isn't one (or its id is malformed). The
    // caller owns whatever that means; this is the lookup, not the list.
    public CrashEntry? Get(string id) => IsId(id) ? Load(PathOf(id)) : null;

    // Removes what is past MaxAge, the oldest beyond MaxKept, and anything left over
    // from a write that never finished. Returns the ids that went.
    public static readonly TimeSpan MaxAge = TimeSpan.FromDays(30);

    public IReadOnlyList<string> Prune(DateTime nowUtc)
    {
        var gone = new List<string>();
        var all = List();

        foreach (var e in all)
            if (nowUtc - e.Report.TimeUtc > MaxAge && Delete(e.Report.Id))
                gone.Add(e.Report.Id);

        var kept = all.Where(e => !gone.Contains(e.Report.Id)).ToList();
        foreach (var e in kept.Take(Math.Max(0, kept.Count - MaxKept)))
            if (Delete(e.Report.Id)) gone.Add(e.Report.Id);

        try
        {
            foreach (var t in Directory.Exists(Folder) ? Directory.GetFiles(Folder, "*.tmp") : [])
                File.Delete(t);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        return gone;
    }

    public const int MaxKept = 10;

    // False when the id is malformed, the report is already gone, or its file can't
    // be removed.
    public bool Delete(string id)
    {
        if (!IsId(id)) return false;
        try { lock (_gate) { var f = PathOf(id); if (!File.Exists(f)) return false; File.Delete(f); return true; } }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }

    // A report that fails this many times is dropped.
    public const int MaxTries = 3;

    // Marks the reports as approved to send, with the user's note and email.
    // Everything else about them stays as it was written.
    public void Approve(IEnumerable<string> ids, string note, string email)
    {
        foreach (var id in ids)
        {
            var e = Get(id);
            if (e is not null)
                TryWrite(e with { SendApproved = true, Note = CrashReport.NoteOf(note), Email = CrashReport.EmailOf(email) });
        }
    }

    // true when this try was the last one, and the entry is gone with it.
    public bool RecordFailure(string id)
    {
        var e = Get(id);
        if (e is null) return false;
        // The last allowed try takes the report with it; any earlier one is counted.
        if (e.Tries + 1 >= MaxTries) return Delete(id);
        TryWrite(e with { Tries = e.Tries + 1 });
        return false;
    }

    private string PathOf(string id) => Path.Combine(Folder, id + ".json");
    private static bool IsId(string id) => id is { Length: 32 } && id.All(char.IsAsciiHexDigitLower);

    private void TryWrite(CrashEntry entry) { try { Write(entry); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { } }
    private void Write(CrashEntry entry)
    {
        Directory.CreateDirectory(Folder);
        using var m = new MemoryStream();
        using (var w = new Utf8JsonWriter(m, Writing))
        {
            w.WriteStartObject();
            w.WriteStartObject("report"); entry.Report.WriteFields(w); w.WriteEndObject();
            w.WriteBoolean("sendApproved", entry.SendApproved);
            w.WriteString("note", entry.Note);
            w.WriteString("email", entry.Email);
            w.WriteNumber("tries", entry.Tries);
            w.WriteEndObject();
        }
        // One writer per store, whatever the thread.
        lock (_gate)
        {
            var dest = PathOf(entry.Report.Id);
            var tmp = dest + ".tmp";
            File.WriteAllBytes(tmp, m.ToArray());
            File.Move(tmp, dest, true);
        }
    }

    private static readonly JsonWriterOptions Writing = new()
    {
        Indented = true,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    private static CrashEntry? Load(string file)
    {
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(file, Encoding.UTF8));
            var root = doc.RootElement;
            static string S(JsonElement root, string name) => root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

            // Our own shape, one consumer: we wrote it, so there's nothing here to be
            // lenient about yet - a file of the wrong shape is just not one of ours.
            if (!(root.TryGetProperty("report", out var r) && r.ValueKind == JsonValueKind.Object))
                return null;
            var report = CrashReport.Read(r);

            // A file whose name isn't its own id is a file somebody else wrote.
            if (!IsId(report.Id) || Path.GetFileNameWithoutExtension(file) != report.Id)
                return null;

            // Anything missing reads as not approved, no note, no email, no tries.
            return new(report,
                root.TryGetProperty("sendApproved", out var a) && a.ValueKind == JsonValueKind.True,
                S(root, "note"),
                S(root, "email"),
                root.TryGetProperty("tries", out var t) && t.TryGetInt32(out var n) ? n : 0);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }

}

// One stored report, with whether it may be sent, what the user added, and how often
// sending it has failed.
public sealed record CrashEntry(CrashReport Report, bool SendApproved, string Note, string Email, int Tries);
