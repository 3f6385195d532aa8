using System.Runtime.InteropServices;

namespace JalriTix.Core.Crash;

/// <summary>
/// Renders a handled exception into a <see cref="CrashReport"/>, passing every text field
/// through the scrubber. It holds detections made at startup and the current page.
/// </summary>
public sealed class CrashContext
{
    public volatile string AppVersion = "";
    public volatile string Channel = "";
    public volatile string Windows = WindowsVersion();
    public volatile string Dotnet = SafeFramework();
    public volatile string WebView2 = "not started";
    public volatile string Page = "";
    public Func<(bool Recording, string Game)>? Stage;

    private readonly CrashScrubber _scrubber;
    private readonly long _startedTicks;

    public CrashContext(CrashScrubber scrubber, long startedTicks)
    {
        _scrubber = scrubber;
        _startedTicks = startedTicks;
    }

    /// <param name="source">
    /// Who observed it. A <see cref="System.AggregateException"/> with exactly one
    /// inner exception is described by that exception rather than as "one error of many".
    /// </param>
    public CrashReport FromException(string source, Exception ex, DateTime nowUtc, long nowTicks)
    {
        if (ex is AggregateException { InnerExceptions.Count: 1 } agg && agg.InnerException is not null)
            ex = agg.InnerException;

        string stack;
        try { stack = ex.ToString(); }
        catch { stack = ex.GetType().FullName ?? "Exception"; }

        string message;
        try { message = ex.Message; }
        catch { message = ""; }

        return Make(source, ex.GetType().FullName ?? ex.GetType().Name, message, stack, nowUtc, nowTicks);
    }

    public CrashReport Make(string source, string type, string message, string stackTrace,
        DateTime nowUtc, long nowTicks)
    {
        bool recording = false;
        string game = "";
        try
        {
            var stage = Stage;
            if (stage is not null)
            {
                var stageInfo = stage();
                recording = stageInfo.Recording;
                game = stageInfo.Game;
            }
        }
        catch { }

        return new CrashReport
        {
            Id = CrashReport.NewId(),
            Time = CrashReport.FormatTime(nowUtc),
            Source = source,
            AppVersion = _scrubber.Scrub(AppVersion),
            Channel = _scrubber.Scrub(Channel),
            Windows = _scrubber.Scrub(Windows),
            Dotnet = _scrubber.Scrub(Dotnet),
            WebView2 = _scrubber.Scrub(WebView2),
            MinutesSinceStart = (int)Math.Max(0, (nowTicks - _startedTicks) / 60000L),
            Page = _scrubber.Scrub(Page),
            StageRecording = recording,
            Game = recording ? game : "",
            ExceptionType = _scrubber.Scrub(type),
            Message = _scrubber.Scrub(message),
            StackTrace = _scrubber.Scrub(stackTrace)
        }.Normalised();
    }

    /// <summary>
    /// The part of a <c>#/…</c> URL fragment that identifies the view: at most four segments,
    /// with segments that look like dynamic identifiers masked.
    /// </summary>
    public static string PageOf(string? url)
    {
        if (string.IsNullOrEmpty(url)) return "";
        var hash = url.IndexOf('#');
        var frag = hash < 0 ? "" : url[(hash + 1)..];
        var q = frag.IndexOf('?');
        if (q >= 0) frag = frag[..q];
        var parts = frag.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return "#/home";
        if (parts[0] == "open") return "#/open";
        return "#/" + string.Join('/', parts.Take(4).Select(p => LooksDynamic(p) ? "<id>" : p));
    }

    internal static bool LooksDynamic(string p)
        => p.Length >= 8 && p.Count(char.IsAsciiDigit) >= 3 || p.Length > 40;

    private static string WindowsVersion()
    {
        try
        {
            var v = Environment.OSVersion.Version;
            // Windows 11 still reports major version 10; builds from 22000 on are Windows 11.
            string name = OperatingSystem.IsWindows()
                ? (v.Major == 10 && v.Build >= 22000 ? "Windows 11" : v.Major == 10 ? "Windows 10" : "Windows")
                : RuntimeInformation.OSDescription;
            // The update build revision is not in Environment.OSVersion; it is read from the registry.
            string ubr = "";
            if (OperatingSystem.IsWindows())
            {
                try
                {
                    using var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                        @"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
                    if (k?.GetValue("UBR") is int ubrNum) ubr = "." + ubrNum;
                }
                catch { }
            }
            return $"{name} {v.Major}.{v.Minor}.{v.Build}{ubr}";
        }
        catch { return "unknown"; }
    }

    private static string SafeFramework()
    {
        try
        {
            // e.g. ".NET 10.0.8" — no OS build, no paths.
            return RuntimeInformation.FrameworkDescription;
        }
        catch { return "unknown"; }
    }
}
