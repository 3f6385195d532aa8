using System.Text;

namespace JalriTix.Core.Crash;

/// <summary>Takes out the private details of one PC from text about it, before that text is shown,
/// kept, or sent: this user's profile folder (and the names inside it), the user and computer names,
/// and secrets that anything writes by mistake (a Bearer token, an Authorization or Cookie header value).</summary>
/// <remarks>
/// The rules hold here and not in the page: the report on disk and the one sent are this output too.
/// </remarks>
public sealed class CrashScrubber
{
    /// <summary>What a profile folder becomes: the folder is always their own.</summary>
    public const string User = "<user>";

    /// <summary>What a computer name becomes.</summary>
    public const string Pc = "<pc>";

    private const string Removed = "<removed>";

    private readonly string[] _profileForms;
    private readonly string[] _userWords;
    private readonly string? _pcWord;

    public CrashScrubber(string profilePath, string userName, string machineName)
    {
        var home = (profilePath ?? "").TrimEnd('\\', '/');
        _profileForms = home.Length > 3
            ? new[] { home, home.Replace('\\', '/'), home.Replace('/', '\\'), home.Replace("\\", "\\\\") }
                .Distinct().OrderByDescending(f => f.Length).ToArray()
            : [];
        var leaf = home.Length > 3 ? Path.GetFileName(home.Replace('/', '\\').Split('\\').Last()) : "";
        _userWords = new[] { leaf, userName ?? "" }.Where(w => w.Length >= 2).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        _pcWord = machineName is { Length: >= 2 } ? machineName : null;
    }

    /// <summary>The checker for this PC and the account that runs the app.</summary>
    public static CrashScrubber ForThisPc()
    {
        var home = ""; var user = ""; var pc = "";
        try { home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile); } catch { }
        try { user = Environment.UserName; } catch { }
        try { pc = Environment.MachineName; } catch { }
        return new CrashScrubber(home, user, pc);
    }

    /// <summary>The text with the private details taken out. Empty stays empty; text that cannot be
    /// checked never comes through at all.</summary>
    public string Scrub(string text)
    {
        if (string.IsNullOrEmpty(text)) return "";
        try
        {
            foreach (var form in _profileForms) text = text.Replace(form, User, StringComparison.OrdinalIgnoreCase);
            foreach (var word in _userWords) text = ReplaceWord(text, word, User);
            if (_pcWord is not null) text = ReplaceWord(text, _pcWord, Pc);
            text = RemoveBearer(text);
            foreach (var name in new[] { "authorization", "proxy-authorization", "set-cookie", "cookie" })
                text = RemoveHeaderValue(text, name);
            return text;
        }
        catch
        {
            // A check that could not run must not let the text through.
            return "(this text could not be checked for private details, so it was left out)";
        }
    }

    /// <summary>The word where it stands alone, not as part of a longer one (a profile folder's name
    /// inside a path is left to the longer list above it).</summary>
    private static string ReplaceWord(string text, string word, string with)
    {
        var sb = new StringBuilder(text.Length);
        var at = 0;
        while (true)
        {
            var i = text.IndexOf(word, at, StringComparison.OrdinalIgnoreCase);
            if (i < 0) break;
            var before = i == 0 || !char.IsLetterOrDigit(text[i - 1]);
            var after = i + word.Length == text.Length || !char.IsLetterOrDigit(text[i + word.Length]);
            sb.Append(text, at, i - at).Append(before && after ? with : text[i..(i + word.Length)]);
            at = i + word.Length;
        }
        return sb.Append(text, at, text.Length - at).ToString();
    }

    /// <summary>Every "bearer" followed by the token that came with it (a Bearer in a sentence of its
    /// own is left alone: nothing there says what the token is).</summary>
    private static string RemoveBearer(string text)
    {
        var sb = new StringBuilder(text.Length);
        var at = 0;
        while (true)
        {
            var i = text.IndexOf("bearer", at, StringComparison.OrdinalIgnoreCase);
            if (i < 0) break;
            var start = i + 6;
            if ((i == 0 || !char.IsLetterOrDigit(text[i - 1])) && start < text.Length && text[start] is ' ' or '\t')
            {
                while (start < text.Length && text[start] is ' ' or '\t') start++;
                var end = start;
                while (end < text.Length && !char.IsWhiteSpace(text[end]) && text[end] is not ('"' or '\'' or ')' or ',' or ';')) end++;
                // A short word after "bearer" is ordinary text; tokens are far longer than twelve characters.
                if (end - start >= 12)
                {
                    sb.Append(text, at, start - at).Append(Removed);
                    at = end;
                    continue;
                }
            }
            sb.Append(text, at, start - at);
            at = start;
        }
        return sb.Append(text, at, text.Length - at).ToString();
    }

    /// <summary>The value of a request header (its own line or within one): what follows the name up
    /// to the end of the line, wherever a header line can begin.</summary>
    private static string RemoveHeaderValue(string text, string name)
    {
        var sb = new StringBuilder(text.Length);
        var at = 0;
        while (true)
        {
            var i = text.IndexOf(name, at, StringComparison.OrdinalIgnoreCase);
            if (i < 0) break;
            var colon = i + name.Length;
            var boundary = i == 0 || (!char.IsLetterOrDigit(text[i - 1]) && text[i - 1] != '-');
            var sep = colon;
            while (sep < text.Length && text[sep] is ' ' or '"' or '\t') sep++;
            if (boundary && sep < text.Length && text[sep] is ':' or '=')
            {
                var end = text.IndexOf('\n', sep);
                if (end < 0) end = text.Length;
                sb.Append(text, at, sep + 1 - at).Append(' ').Append(Removed);
                at = end;
                continue;
            }
            sb.Append(text, at, colon - at);
            at = colon;
        }
        return sb.Append(text, at, text.Length - at).ToString();
    }
}
