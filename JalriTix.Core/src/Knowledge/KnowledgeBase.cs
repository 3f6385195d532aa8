/*
 * Merges Markdown articles from a read-only built-in folder with note files from a user folder,
 * and writes and deletes those notes. List, and Get through it, reread both folders on every call
 * and parse each file with TryRead. SaveNote writes the header format that TryRead parses and
 * returns the note read back from disk.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace JalriTix.Core.Knowledge;

/// <summary>
/// Reads articles from a built-in folder (shipped with the app, read-only) and note
/// files from the user's folder (writable).
/// </summary>
public sealed partial class KnowledgeBase
{
    private readonly string _builtInDir;
    private readonly string _userDir;

    public KnowledgeBase(string builtInDirectory, string userDirectory)
    {
        _builtInDir = builtInDirectory;
        _userDir = userDirectory;
        // Created up front because List enumerates the user folder without checking that it
        // exists.
        Directory.CreateDirectory(userDirectory);
    }

    public IReadOnlyList<Article> List()
    {
        var byId = new List<Article>();
        if (Directory.Exists(_builtInDir))
            byId.AddRange(Directory.EnumerateFiles(_builtInDir, "*.md").Select(p => TryRead(p, false)).OfType<Article>());
        var userNotes = Directory.EnumerateFiles(_userDir, "*.md").Select(p => TryRead(p, true)).OfType<Article>().ToList();
        // A user note hides any built-in article with the same id, whether that id came from its
        // header or its file name.
        byId.RemoveAll(a => userNotes.Any(u => u.Id == a.Id));
        byId.AddRange(userNotes);
        return byId.OrderBy(a => a.Category).ThenBy(a => a.Title).ToList();
    }

    public Article? Get(string id) => List().FirstOrDefault(a => a.Id == id);

    public Article SaveNote(string? id, string title, string category, string tags, string? stageKey, string body)
    {
        var isNew = string.IsNullOrWhiteSpace(id);
        // SafeId turns each run of other characters into one hyphen, so "my note!" becomes
        // "my-note-" and an existing note with that id is overwritten in place.
        id = isNew ? "note-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") : SafeId().Replace(id, "-");
        // A new note never overwrites one saved in the same second.
        for (var (stamp, n) = (id, 2); isNew && File.Exists(Path.Combine(_userDir, id + ".md")); n++) id = $"{stamp}-{n}";
        var sb = new StringBuilder();
        sb.AppendLine("---");
        sb.AppendLine("id: " + id);
        sb.AppendLine("title: " + OneLine(title));
        sb.AppendLine("category: " + OneLine(string.IsNullOrWhiteSpace(category) ? "My notes" : category));
        sb.AppendLine("tags: " + OneLine(tags));
        if (!string.IsNullOrWhiteSpace(stageKey)) sb.AppendLine("stage: " + OneLine(stageKey));
        sb.AppendLine("---");
        sb.AppendLine(body.Trim());
        var path = Path.Combine(_userDir, id + ".md");
        File.WriteAllText(path, sb.ToString());
        return TryRead(path, true)!;
    }

    public bool DeleteNote(string id)
    {
        var path = Path.Combine(_userDir, SafeId().Replace(id, "-") + ".md");
        if (!File.Exists(path)) return false;
        File.Delete(path);
        return true;
    }

    private static Article? TryRead(string path, bool userNote)
    {
        try
        {
            var text = File.ReadAllText(path).Replace("\r\n", "\n");
            var meta = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var body = text;
            if (text.StartsWith("---\n", StringComparison.Ordinal))
            {
                // The search starts at index 4, past the opening marker. For "---\nid:
                // a\n---\nBody", end is 9, the header is "id: a", and the body starts after the
                // newline at 13.
                var end = text.IndexOf("\n---", 4, StringComparison.Ordinal);
                if (end > 0)
                {
                    foreach (var line in text.Substring(4, end - 4).Split('\n'))
                    {
                        var colon = line.IndexOf(':');
                        // Splits at the first colon, so values may contain colons; a repeated key
                        // keeps its last value.
                        if (colon > 0) meta[line[..colon].Trim()] = line[(colon + 1)..].Trim();
                    }
                    var nl = text.IndexOf('\n', end + 1);
                    body = nl > 0 ? text[(nl + 1)..] : "";
                }
            }
            // Without a header, the id is the file name and the title is the id.
            var id = meta.GetValueOrDefault("id", Path.GetFileNameWithoutExtension(path));
            return new Article(id, meta.GetValueOrDefault("title", id),
                meta.GetValueOrDefault("category", userNote ? "My notes" : "General"),
                meta.GetValueOrDefault("summary", ""),
                meta.GetValueOrDefault("tags", "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
                body.Trim(), userNote, meta.TryGetValue("stage", out var sg) && sg.Length > 0 ? sg : null,
                File.GetLastWriteTimeUtc(path));
        }
        catch (IOException) { return null; }
    }

    /// <summary>
    /// Header values must stay on one line, or a newline in a title could end the header early or
    /// add a key.
    /// </summary>
    private static string OneLine(string s) => (s ?? "").Replace('\r', ' ').Replace('\n', ' ').Trim();

    [GeneratedRegex("[^A-Za-z0-9_-]+")]
    private static partial Regex SafeId();
}
