using System.Diagnostics;
using static JalriTix.Win.Native;

namespace JalriTix.Win;

/// <summary>
/// What the recorder captures. Prefer the game's own window; fall back to the primary display
/// when the game has no capturable window at that moment.
/// </summary>
public sealed record CaptureTarget(nint Window, nint Monitor, string Description, uint ProcessId = 0)
{
    /// <summary>The game's visible window, or the primary monitor if there isn't one right now.</summary>
    public static CaptureTarget? ForProcess(string processName)
    {
        var ids = new HashSet<uint>();
        foreach (var p in Process.GetProcessesByName(processName)) using (p) ids.Add((uint)p.Id);

        // The game may own several visible windows, so pick the biggest one belonging to any
        // of its processes.
        if (ids.Count > 0)
        {
            nint best = 0;
            long bestArea = 0;
            uint bestPid = 0;
            EnumWindows((hwnd, _) =>
            {
                GetWindowThreadProcessId(hwnd, out var pid);
                if (ids.Contains(pid) && IsWindowVisible(hwnd) && !IsIconic(hwnd)
                    && GetWindowRect(hwnd, out var r)
                    && r.Right - r.Left is >= 320 and var w && r.Bottom - r.Top is >= 200 and var h)
                {
                    long area = (long)w * h;
                    if (area > bestArea) { best = hwnd; bestArea = area; bestPid = pid; }
                }
                return true;
            }, 0);
            if (best != 0) return new CaptureTarget(best, 0, "game window", bestPid);
        }

        // No window to grab: capture the primary display instead.
        nint monitor = MonitorFromPoint(default, MONITOR_DEFAULTTOPRIMARY);
        return monitor != 0 ? new CaptureTarget(0, monitor, "primary display", ids.Count > 0 ? ids.Min() : 0) : null;
    }

    /// <summary>
    /// What to record instead when this window isn't capturable: the display the game's
    /// window is on.
    /// </summary>
    /// <returns>A display target, or null when there is nothing better to offer.</returns>
    public CaptureTarget? DisplayInstead()
    {
        if (Window == 0) return null;
        nint monitor = MonitorFromWindow(Window, MONITOR_DEFAULTTOPRIMARY);
        return monitor != 0 ? new CaptureTarget(0, monitor, "display the game is on", ProcessId) : null;
    }
}
