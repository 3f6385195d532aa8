/*
 * Wraps user32 and shell32 calls for a few things: whether an exclusive fullscreen Direct3D app is
 * running, which process owns a window, a window's rectangle and its monitor's rectangle, and
 * bringing a window to the front. Every method is stateless and takes a raw window handle; a zero
 * handle gives null, false, an empty rectangle, the primary monitor or no action. Results come
 * straight from Windows at call time, so a handle saved earlier may point to a window that is
 * gone.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;

namespace JalriTix.Win;

/// <summary> Queries about the foreground window and bringing a window to the front </summary>
public static class ForegroundWindow
{
	/// <summary>
	/// Value that SHQueryUserNotificationState reports for an exclusive fullscreen Direct3D app;
	/// other states count as not fullscreen.
	/// </summary>
	const int QUNS_RUNNING_D3D_FULL_SCREEN = 3;

	/// <summary> Reports QUNS_RUNNING_D3D_FULL_SCREEN while an exclusive fullscreen Direct3D app runs </summary>
	[DllImport("shell32.dll")]
	static extern int SHQueryUserNotificationState(out int state);

	[DllImport("user32.dll")]
	static extern IntPtr GetForegroundWindow();

	[DllImport("user32.dll")]
	static extern bool SetForegroundWindow(IntPtr window);

	[DllImport("user32.dll")]
	static extern bool IsWindow(IntPtr window);

	[DllImport("user32.dll")]
	static extern uint GetWindowThreadProcessId(IntPtr window, out uint pid);

	[DllImport("user32.dll")]
	static extern bool GetWindowRect(IntPtr window, out RECT rect);

	[DllImport("user32.dll")]
	static extern IntPtr GetDesktopWindow();

	[DllImport("user32.dll")]
	static extern IntPtr MonitorFromWindow(IntPtr window, uint flags);

	[DllImport("user32.dll")]
	static extern bool GetMonitorInfo(IntPtr monitor, ref MONITORINFO info);

	const uint MONITOR_DEFAULTTOPRIMARY = 1;
	const uint MONITOR_DEFAULTTONEAREST = 2;

	[StructLayout(LayoutKind.Sequential)]
	struct MONITORINFO { public int cbSize; public RECT rcMonitor; public RECT rcWork; public uint dwFlags; }

	[StructLayout(LayoutKind.Sequential)]
	struct RECT { public int Left; public int Top; public int Right; public int Bottom; }

	/// <summary>
	/// Raw foreground handle; may be zero when no window has focus.
	/// </summary>
	public static IntPtr Get() => GetForegroundWindow();

	/// <summary> Is an exclusive fullscreen Direct3D app running? </summary>
	public static bool ExclusiveFullscreen()
		=> SHQueryUserNotificationState(out int state) == 0 && state == QUNS_RUNNING_D3D_FULL_SCREEN;

	/// <summary> Name of the process that owns a window, or null if there is none or it is gone </summary>
	public static string? ProcessName(IntPtr window) {
		// GetProcessById throws ArgumentException when the process is no longer running, and the
		// ProcessName read can throw InvalidOperationException if it exits first; both give null.
		if (window == IntPtr.Zero) return null;
		if (GetWindowThreadProcessId(window, out uint processId) == 0) return null;
		try {
			using var process = Process.GetProcessById((int)processId);
			return process.ProcessName;
		} catch (ArgumentException) { return null; }
		catch (InvalidOperationException) { return null; }
	}

	/// <summary> Does this window belong to the current process? </summary>
	public static bool IsOurs(IntPtr window) {
		if (window == IntPtr.Zero) return false;
		// Compares the owner's process id with this process, so any window this app creates
		// counts, whatever thread made it.
		GetWindowThreadProcessId(window, out uint processId);
		return processId == Environment.ProcessId;
	}

	/// <summary> Window rectangle, screen pixels; empty if none </summary>
	public static Rectangle Bounds(IntPtr window)
		=> window != IntPtr.Zero && GetWindowRect(window, out var r) ? Rectangle.FromLTRB(r.Left, r.Top, r.Right, r.Bottom) : Rectangle.Empty;

	/// <summary> Rectangle of the monitor nearest the window (primary if no window), screen pixels </summary>
	public static Rectangle ScreenOf(IntPtr window) {
		// A zero handle falls back to the monitor of the desktop window, with a flag that picks
		// the primary monitor.
		IntPtr monitor = window != IntPtr.Zero
			? MonitorFromWindow(window, MONITOR_DEFAULTTONEAREST)
			: MonitorFromWindow(GetDesktopWindow(), MONITOR_DEFAULTTOPRIMARY);
		// GetMonitorInfo requires cbSize to be set first, or the call fails and an empty rectangle
		// is returned.
		var info = new MONITORINFO() { cbSize = Marshal.SizeOf<MONITORINFO>() };
		if (!GetMonitorInfo(monitor, ref info)) return Rectangle.Empty;
		// rcMonitor is the whole monitor, including any area the taskbar covers; rcWork is not
		// used.
		var m = info.rcMonitor;
		return Rectangle.FromLTRB(m.Left, m.Top, m.Right, m.Bottom);
	}

	/// <summary> Set window foreground; nothing if it no longer exists </summary>
	public static void Restore(IntPtr window) {
		// IsWindow guards a handle saved earlier whose window may have closed since; the result of
		// SetForegroundWindow is ignored, so a refused switch goes unnoticed.
		if (window != IntPtr.Zero && IsWindow(window))
			SetForegroundWindow(window);
	}

	/// <summary> Set window foreground; nothing if window is zero </summary>
	public static void Activate(IntPtr window) {
		// Unlike Restore, no IsWindow check: meant for handles that are current.
		if (window != IntPtr.Zero)
			SetForegroundWindow(window);
	}
}
