using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace JalriTix.Core.Crash;

/// One crash report, as written to <c>crashes/*.json</c> and shown in step 3 of the crash dialogue.
/// Immutable; everything else builds a changed copy with the <c>with</c> expression.
public sealed record CrashReport
{
    public const string FromApp = "app";
    public const string FromLocalServer = "local server";
    public const string FromWindow = "window";

    /// The limits below are checked by the server too, so they are part of the contract.
    public const int MaxVersion = 64;
    public const int MaxChannel = 32;
    public const int MaxWindows = 200;
    public const int MaxDotnet = 100;
    public const int MaxWebView2 = 100;
    public const int MaxPage = 200;
    public const int MaxGame = 20;
    public const int MaxExceptionType = 300;
    public const int MaxMessage = 4000;
    public const int MaxStackTrace = 32000;
    public const int MaxNote = 1000;
    public const int MaxEmail = 254;

    /// The whole report as it is kept and as it is uploaded. The server refuses anything bigger.
    public const int MaxBytes = 64 * 1024;

    /// What the whole report may weigh once message and stack trace are cleaned and cut. Escaping
    /// for JSON can make the text grow, so the budget stays below the limit to leave room for the
    /// packet check to still pass afterwards.
    private const int SavedBudget = 58 * 1024;

    // Backing fields so the getters below can be hand-written; equality compares the fields below,
    // which the hand-written members here do not change.
    private readonly string _id;
    private readonly string _time;
    private readonly string _source;
    private readonly string _appVersion;
    private readonly string _channel;
    private readonly string _windows;
    private readonly string _dotnet;
    private readonly string _webView2;
    private readonly int _minutesSinceStart;
    private readonly string _page;
    private readonly bool _stageRecording;
    private readonly string _game;
    private readonly string _exceptionType;
    private readonly string _message;
    private readonly string _stackTrace;

    public string Id { get => _id; init => _id = value; }
    public string Time { get => _time; init => _time = value; }
    public string Source { get => _source; init => _source = value; }
    public string AppVersion { get => _appVersion; init => _appVersion = value; }
    public string Channel { get => _channel; init => _channel = value; }
    public string Windows { get => _windows; init => _windows = value; }
    public string Dotnet { get => _dotnet; init => _dotnet = value; }
    public string WebView2 { get => _webView2; init => _webView2 = value; }
    public int MinutesSinceStart { get => _minutesSinceStart; init => _minutesSinceStart = value; }
    public string Page { get => _page; init => _page = value; }
    public bool StageRecording { get => _stageRecording; init => _stageRecording = value; }
    public string Game { get => _game; init => _game = value; }
    public string ExceptionType { get => _exceptionType; init => _exceptionType = value; }
    public string Message { get => _message; init => _message = value; }
    public string StackTrace { get => _stackTrace; init => _stackTrace = value; }

    public CrashReport()
    {
        _id = "";
        _time = "";
        _source = FromApp;
        _appVersion = "";
        _channel = "";
        _windows = "";
        _dotnet = "";
        _webView2 = "";
        _minutesSinceStart = 0;
        _page = "";
        _stageRecording = false;
        _game = "";
        _exceptionType = "";
        _message = "";
        _stackTrace = "";
    }

    private CrashReport(CrashReport original)
    {
        _id = original._id;
        _time = original._time;
        _source = original._source;
        _appVersion = original._appVersion;
        _channel = original._channel;
        _windows = original._windows;
        _dotnet = original._dotnet;
        _webView2 = original._webView2;
        _minutesSinceStart = original._minutesSinceStart;
        _page = original._page;
        _stageRecording = original._stageRecording;
        _game = original._game;
        _exceptionType = original._exceptionType;
        _message = original._message;
        _stackTrace = original._stackTrace;
    }

    /// <summary>A random id: the 32-character hex strings the page and the server accept.</summary>
    public static string NewId() => Guid.NewGuid().ToString("N");

    /// <summary>An instant as the server's form: ISO 8601 in UTC with a trailing Z (to the second).</summary>
    public static string FormatTime(DateTime utc) => utc.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);

    /// <summary>This report when it was made; a bad <see cref="Time"/> gives <see cref="DateTime.MinValue"/>.</summary>
    public DateTime TimeUtc =>
        DateTime.TryParseExact(Time, "yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var t) ? t : DateTime.MinValue;

    /// <summary>The report as it will be stored and uploaded: strings cleaned and cut to the limits,
    /// <see cref="Game"/> empty unless <see cref="StageRecording"/> is set,
    /// and a long <see cref="StackTrace"/> shortened until the whole report weighs under the limit.</summary>
    public CrashReport Normalised()
    {
        var s = this with
        {
            Id = IsHex32(Id) ? Id : NewId(),
            Time = TimeUtc == DateTime.MinValue ? FormatTime(DateTime.UtcNow) : Time,
            Source = Source is FromApp or FromLocalServer or FromWindow ? Source : FromApp,
            AppVersion = Allowed(Cut(OneLine(AppVersion), MaxVersion),
                c => char.IsAsciiLetterOrDigit(c) || c is '.' or '-' or '+', "0.0.0"),
            Channel = Allowed(Cut(OneLine(Channel), MaxChannel),
                c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_', ""),
            Windows = Cut(OneLine(Windows), MaxWindows),
            Dotnet = Cut(OneLine(Dotnet), MaxDotnet),
            WebView2 = Cut(OneLine(WebView2), MaxWebView2),
            MinutesSinceStart = Math.Clamp(MinutesSinceStart, 0, 10_000_000),
            Page = Cut(OneLine(Page), MaxPage),
            Game = StageRecording
                ? Allowed(Cut(OneLine(Game), MaxGame), c => char.IsAsciiLetterLower(c) || char.IsAsciiDigit(c), "")
                : "",
            ExceptionType = Cut(OneLine(ExceptionType), MaxExceptionType),
            Message = JsTrimEnd(Cut(Clean(Message), MaxMessage)),
            StackTrace = JsTrimEnd(Cut(Clean(StackTrace), MaxStackTrace)),
        };
        // Characters the page could not show would grow when encoded as JSON escapes, and the whole
        // report would then not fit the packet the server checks. Every other field is capped on its
        // own above; the stack trace is shortened until the report fits.
        while (s.StackTrace.Length > 200 && Encoding.UTF8.GetByteCount(s.ToJson()) > SavedBudget)
        {
            s = s with
            {
                StackTrace = JsTrimEnd(Cut(s.StackTrace, s.StackTrace.Length * 3 / 4))
                    + "\n[The rest was cut to fit the report.]",
            };
        }
        return s;
    }

    /// <summary>The report as plain text: what is sent in a search, copied for a message, and pasted
    /// into the page instead of pressing Send.</summary>
    public string ToText(string? note, string? email)
    {
        static string Or(string value, string fallback) => OneLine(value) is { Length: > 0 } one ? one : fallback;
        var n = NoteOf(note);
        var e = EmailOf(email);
        var message = JsTrimEnd(Clean(Message));
        var stack = JsTrimEnd(Clean(StackTrace));
        ReadOnlySpan<string> lines =
        [
            "What were you doing: " + (n.Length > 0 ? n : "(not written)"),
            "Reply to: " + (e.Length > 0 ? e : "(no email given)"),
            "",
            "Report id: " + OneLine(Id),
            "Time (UTC): " + OneLine(Time),
            "Source: " + OneLine(Source),
            $"App version: {OneLine(AppVersion)} ({Or(Channel, "unknown channel")})",
            "Windows: " + Or(Windows, "-"),
            ".NET: " + Or(Dotnet, "-"),
            "WebView2: " + Or(WebView2, "-"),
            "Minutes since start: " + MinutesSinceStart.ToString(CultureInfo.InvariantCulture),
            "Page: " + Or(Page, "-"),
            "Stage recording: " + (StageRecording ? "yes (" + Or(Game, "unknown game") + ")" : "no"),
            "Exception: " + Or(ExceptionType, "-"),
            "Message: " + (message.Length > 0 ? message : "-"),
            "",
            "Stack trace:",
            stack.Length > 0 ? stack : "-",
            "",
        ];
        return string.Join('\n', lines);
    }

    /// <summary>The packet the server expects: an object whose keys are exactly the fields above. A
    /// note and an email are only included when there is something in them.</summary>
    public string ToJson(string? note = null, string? email = null)
    {
        using var stream = new MemoryStream();
        using (var w = new Utf8JsonWriter(stream, new JsonWriterOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
        {
            w.WriteStartObject();
            WriteFields(w);
            var n = NoteOf(note);
            var e = EmailOf(email);
            if (n.Length > 0) w.WriteString("note", n);
            if (e.Length > 0) w.WriteString("email", e);
            w.WriteEndObject();
        }
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <summary>The fifteen report fields, exactly as the packet carries them.</summary>
    internal void WriteFields(Utf8JsonWriter w)
    {
        w.WriteString("id", Id);
        w.WriteString("time", Time);
        w.WriteString("source", Source);
        w.WriteString("appVersion", AppVersion);
        w.WriteString("channel", Channel);
        w.WriteString("windows", Windows);
        w.WriteString("dotnet", Dotnet);
        w.WriteString("webView2", WebView2);
        w.WriteNumber("minutesSinceStart", MinutesSinceStart);
        w.WriteString("page", Page);
        w.WriteBoolean("stageRecording", StageRecording);
        w.WriteString("game", Game);
        w.WriteString("exceptionType", ExceptionType);
        w.WriteString("message", Message);
        w.WriteString("stackTrace", StackTrace);
    }

    /// <summary>Reads a report back from one of the files; a missing or mistyped field becomes empty.</summary>
    public static CrashReport Read(JsonElement e)
    {
        string S(string name) => e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() ?? "" : "";
        return new CrashReport
        {
            Id = S("id"),
            Time = S("time"),
            Source = S("source"),
            AppVersion = S("appVersion"),
            Channel = S("channel"),
            Windows = S("windows"),
            Dotnet = S("dotnet"),
            WebView2 = S("webView2"),
            MinutesSinceStart = e.TryGetProperty("minutesSinceStart", out var m) && m.TryGetInt32(out var mi) ? mi : 0,
            Page = S("page"),
            StageRecording = e.TryGetProperty("stageRecording", out var r) && r.ValueKind == JsonValueKind.True,
            Game = S("game"),
            ExceptionType = S("exceptionType"),
            Message = S("message"),
            StackTrace = S("stackTrace"),
        };
    }

    /// <summary>The note: what the person wrote, with the limits the server keeps. Cleaned and cut.</summary>
    public static string NoteOf(string? note) => JsTrim(Cut(JsTrim(Clean(note ?? "")), MaxNote));

    /// <summary>The email: what the person wrote, with the limits the server keeps. Cleaned and cut.</summary>
    public static string EmailOf(string? email) => JsTrim(Cut(OneLine(email ?? ""), MaxEmail));

    /// <summary>The text as the packet carries it: line breaks become newlines, tabs become spaces,
    /// every other control character is dropped.</summary>
    public static string Clean(string text)
    {
        var sb = new StringBuilder(text.Length);
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (c == '\r')
            {
                sb.Append('\n');
                if (i + 1 < text.Length && text[i + 1] == '\n') i++;
            }
            else if (c == '\t')
            {
                sb.Append(' ');
            }
            else if (c == '\n' || (c is > (char)31 and not (>= (char)127 and <= (char)159)))
            {
                sb.Append(c);
            }
        }
        return sb.ToString();
    }

    /// <summary>The text on one line, for the fields that do not keep newlines.</summary>
    public static string OneLine(string text) => JsTrim(Clean(text).Replace('\n', ' '));

    /// <summary>At most this many characters, never ending in half a surrogate pair.</summary>
    public static string Cut(string text, int max)
    {
        if (text.Length <= max) return text;
        var end = max;
        if (end > 0 && char.IsHighSurrogate(text[end - 1])) end--;
        return text[..end];
    }

    /// <summary>What JavaScript's trim strips: white space, line terminators and the BOM. .NET's Trim
    /// strips a different set, which would make the desktop's search text differ from the
    /// browser's for the same note.</summary>
    private static bool IsJsSpace(char c) => c is '\t' or '\n' or '\v' or '\f' or '\r' or ' ' or '\u00A0' or '\u1680'
        or >= (char)8192 and <= (char)8202 or '\u2028' or '\u2029' or '\u202F' or '\u205F' or '\u3000' or '\uFEFF';

    public static string JsTrim(string text) => JsTrimEnd(JsTrimStart(text));

    private static string JsTrimStart(string text)
    {
        var i = 0;
        while (i < text.Length && IsJsSpace(text[i])) i++;
        return text[i..];
    }

    private static string JsTrimEnd(string text)
    {
        var end = text.Length;
        while (end > 0 && IsJsSpace(text[end - 1])) end--;
        return text[..end];
    }

    private static string Allowed(string text, Func<char, bool> ok, string fallback) =>
        text.Length > 0 && text.All(ok) ? text : fallback;

    private static bool IsHex32(string id) => id.Length == 32 && id.All(char.IsAsciiHexDigitLower);
}
