using JalriTix.Core.Games;
using JalriTix.Core.Overlay;
using JalriTix.Win;

namespace JalriTix;

/// <summary>
/// The overlay in its plainest form: it prints what the overlay shows, its pinned line and corner, and steps through
/// the latest run's review with Next and Select. On Windows it checks for a game in exclusive fullscreen and gives the
/// focus back to the game when it closes.
/// </summary>
public sealed class ConsoleOverlay(Action<string> print, App app) : IOverlayHost
{
    private IntPtr _before;
    private string[] _lines = [];
    private int _at;

    public string ExclusiveFullscreenGame()
    {
        if (!OperatingSystem.IsWindows() || !ForegroundWindow.ExclusiveFullscreen()) return null!;
        var process = ForegroundWindow.ProcessName(ForegroundWindow.Get());
        return GameCatalog.All.FirstOrDefault(g => g.ProcessName == process)?.Name ?? process ?? "the game";
    }

    public void Show(OverlayOpenedBy by)
    {
        if (OperatingSystem.IsWindows()) _before = ForegroundWindow.Get();
        var latest = app.LastSavedId ?? app.Store.List().FirstOrDefault()?.Id;
        _lines = latest is not null && app.Store.Load(latest) is { } run
            ? app.ReviewText(run).Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            : ["No run yet."];
        _at = 0;
        print($"[overlay] {_lines[0]}");
    }

    public void Hide(bool restoreFocus)
    {
        print("[overlay] closed");
        if (restoreFocus && OperatingSystem.IsWindows() && _before != IntPtr.Zero) ForegroundWindow.Activate(_before);
    }

    public void ShowPinned(string change, string backup, string corner)
    {
        print($"[overlay {corner}] {change}" + (string.IsNullOrEmpty(backup) ? "" : $" (was {backup})"));
    }

    public void HidePinned()
    {
        print("[overlay] pinned line removed");
    }

    public void Next()
    {
        if (_lines.Length == 0) return;
        _at = (_at + 1) % _lines.Length;
        print($"[overlay] {_lines[_at]}");
    }

    public void Select()
    {
        if (_lines.Length > 0) print($"[overlay] >> {_lines[_at]}");
    }
}
