/*
 * Owns one system-wide hotkey and a chord recorder, both tied to a dedicated message-loop thread.
 * RegisterHotKey with no window posts WM_HOTKEY to the registering thread, and a low-level
 * keyboard hook calls back on the thread that installed it while that thread pumps messages, so
 * Set, Pause and Resume all go through Run, which queues work and wakes the loop with WM_APP.
 * Pause unregisters the chord and installs the hook, which keeps the newest chord in Captured;
 * Resume, called directly or by a one-shot timer after PauseLimit, removes the hook and registers
 * Keys again. State always holds the last outcome.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace JalriTix.Win;

/// <summary> A hotkey chord -- Modifiers are Alt (1), Ctrl (2) and Shift (4) bits, Key a virtual key code, Label its display text, e.g. (1, 66, "Alt + B") </summary>
public sealed record HotkeyKeys(int Modifiers, int Key, string Label);

/// <summary> A chord recorded while the hotkey is paused -- Seq grows with every capture, Windows tells whether a Windows key was held </summary>
public sealed record HotkeyCapture(int Seq, int Modifiers, int Key, bool Windows, string Label);

/// <summary> Global keyboard hotkey, registered on its own message-loop thread that raises Pressed
/// While paused the hotkey is unregistered and a low-level keyboard hook records chords into Captured; after PauseLimit it resumes by itself</summary>
public sealed class GlobalHotkey : IDisposable
{
	/// <summary>
	/// Passed to RegisterHotKey and UnregisterHotKey and matched against WM_HOTKEY's wParam.
	/// </summary>
	const int Id = 0x5253; // "RS"
	const int WM_HOTKEY = 0x0312;
	const int MOD_ALT = 0x0001;
	const int MOD_CONTROL = 0x0002;
	const int MOD_SHIFT = 0x0004;
	const int MOD_NOREPEAT = 0x4000;
	const int ERROR_HOTKEY_ALREADY_REGISTERED = 1409;

	readonly Thread _thread;
	uint _threadId;
	bool _registered;
	Timer? _pauseTimer;
	/// <summary>
	/// Sequence for captures; unchecked so it wraps instead of throwing.
	/// </summary>
	int _captures;
	/// <summary>
	/// Last non-modifier key recorded and not yet released, 0 if none; stops auto-repeat from
	/// recording it again.
	/// </summary>
	int _down;
	/// <summary>
	/// Zero while no hook is installed.
	/// </summary>
	nint _hook;
	HookCallback? _hookProc;
	static readonly TimeSpan PauseLimit = TimeSpan.FromMinutes(2);
	const int WM_APP = 0x8000;
	const int WM_QUIT = 0x0012;
	const int WH_KEYBOARD_LL = 13;
	const int WM_KEYDOWN = 0x0100;
	const int WM_KEYUP = 0x0101;
	const int WM_SYSKEYDOWN = 0x0104;
	const int WM_SYSKEYUP = 0x0105;
	readonly ManualResetEventSlim _ready = new();

	/// <summary>Raised on the hotkey thread when the hotkey is pressed</summary>
	public event Action? Pressed;

	/// <summary>Chord in use, null if hotkeys are off</summary>
	public HotkeyKeys? Keys { get; private set; }

	public HotkeyState State { get; private set; }

	public GlobalHotkey()
	{
		_thread = new Thread(Loop) { IsBackground = true, Name = "JalriTix hotkey" };
		_thread.Start();
		// Blocks until the loop has stored its thread id and created its queue, so the first Run
		// can post to it.
		_ready.Wait();
	}

	/// <summary>Register keys as the hotkey, null turns hotkeys off -- runs on the hotkey thread</summary>
	/// <param name="adopt">Keep keys as Keys even when registering them fails</param>
	public HotkeyState Set(HotkeyKeys? keys, bool adopt = false)
		=> Run(() =>
		{
			// Always unregisters first, so a failed change leaves no chord registered at all.
			Unregister();
			if (keys == null) { StopRecording(); Keys = null; return State = HotkeyState.None; }
			// An invalid chord leaves Keys unchanged and registers nothing.
			if (!Valid(keys)) return State = HotkeyState.Invalid;
			// Only the three modifier bits pass through; MOD_NOREPEAT makes a held chord raise one
			// WM_HOTKEY.
			if (RegisterHotKey(IntPtr.Zero, Id, (uint)((keys.Modifiers & (MOD_ALT | MOD_CONTROL | MOD_SHIFT)) | MOD_NOREPEAT), (uint)keys.Key))
			{
				// A successful register also ends any pause in progress.
				StopRecording();
				_registered = true;
				Keys = keys;
				return State = HotkeyState.Set;
			}

			int error = Marshal.GetLastWin32Error();
			// Resume passes adopt so the chord is kept for the next try even when another app
			// holds it.
			if (adopt) Keys = keys;
			return State = error == ERROR_HOTKEY_ALREADY_REGISTERED ? HotkeyState.InUse : HotkeyState.Invalid;
		});

	/// <summary>Unregister the hotkey and start recording chords; resumes after PauseLimit</summary>
	public void Pause()
		=> Run(() =>
		{
			Unregister();
			// With no Keys, State stays None while chords are still recorded.
			if (Keys != null)
				State = HotkeyState.Paused;
			// Removes any earlier hook and timer, so calling Pause twice never stacks them.
			StopRecording();
			// Cleared so only chords pressed during this pause are reported.
			Captured = null;
			_hookProc ??= HookProc; // kept in a field so the delegate stays alive while hooked
			_hook = SetWindowsHookEx(WH_KEYBOARD_LL, _hookProc, GetModuleHandle(null), 0);
			// One-shot; its callback runs on a pool thread, and Resume marshals back through Run.
			_pauseTimer = new Timer(_ => Resume(), null, PauseLimit, Timeout.InfiniteTimeSpan);
			return State;
		});

	/// <summary>Stop recording and register Keys again</summary>
	public HotkeyState Resume()
		=> Run(() =>
		{
			StopRecording();
			// Already on the hotkey thread, so Run inside Set runs inline; a null Keys turns into
			// None.
			return Set(Keys, true);
		});

	/// <summary> Latest chord recorded while paused </summary>
	public HotkeyCapture? Captured { get; private set; }

	nint HookProc(int code, nint message, nint data)
	{
		// A negative code must go straight to CallNextHookEx without being processed.
		if (code >= 0)
		{
			var hook = Marshal.PtrToStructure<KBDLLHOOKSTRUCT>(data);
			int key = (int)hook.vkCode;
			bool down = message == WM_KEYDOWN || message == WM_SYSKEYDOWN;
			bool up = message == WM_KEYUP || message == WM_SYSKEYUP;
			bool modifier = key is >= 0xA0 and <= 0xA5
				|| key is 0x10 or 0x11 or 0x12 or 0x5B or 0x5C;
			// Releasing the recorded key lets the same key be captured again.
			if (up && key == _down) _down = 0;
			// Example: holding Ctrl then pressing a letter records one capture with MOD_CONTROL;
			// repeated downs while the letter is held record nothing, and modifier presses alone
			// never record.
			if (down && !modifier && key != _down)
			{
				_down = key; // auto-repeat of a held key records nothing new
				// Modifier state is read at the moment of the key down, as the same bits
				// RegisterHotKey uses.
				int bits = (Held(0x10) ? MOD_SHIFT : 0) | (Held(0x11) ? MOD_CONTROL : 0) | (Held(0x12) ? MOD_ALT : 0);
				bool win = Held(0x5B) || Held(0x5C);
				// The Windows key is reported apart from the bits because Valid rejects it as a
				// modifier.
				Captured = new HotkeyCapture(_captures = unchecked(_captures + 1), bits, key, win, Label(bits, hook));
			}
		}

		// Every key is passed on, so recording never blocks input to other apps.
		return CallNextHookEx(IntPtr.Zero, code, message, data);
	}

	static bool Held(int vk) => (GetAsyncKeyState(vk) & 0x8000) != 0;

	static string Label(int mods, KBDLLHOOKSTRUCT key)
	{
		var name = new System.Text.StringBuilder(64);
		// A zero scan code, as injected input can have, is derived from the virtual key with
		// MapVirtualKey.
		uint scan = key.scanCode != 0 ? key.scanCode : MapVirtualKey(key.vkCode, 0);
		bool extended = (key.flags & 1) != 0 || key.scanCode == 0 && key.vkCode is (>= 0x21 and <= 0x2E) or 0x6F;
		// GetKeyNameText takes the scan code in bits 16-23 and the extended flag in bit 24; if it
		// returns nothing the label falls back to the numeric code.
		string keyName = GetKeyNameText((int)(scan & 0xFF) << 16 | (extended ? 1 : 0) << 24, name, name.Capacity) > 0 ? name.ToString() : $"Key {key.vkCode}";
		var parts = new List<string>();
		if ((mods & MOD_CONTROL) != 0) parts.Add("Ctrl");
		if ((mods & MOD_ALT) != 0) parts.Add("Alt");
		if ((mods & MOD_SHIFT) != 0) parts.Add("Shift");
		// Parts are always ordered Ctrl, Alt, Shift, whatever the press order; one-character names
		// are uppercased.
		parts.Add(keyName.Length == 1 ? keyName.ToUpperInvariant() : keyName);
		return string.Join(" + ", parts);
	}

	[DllImport("user32.dll", SetLastError = true)]
	static extern nint SetWindowsHookEx(int idHook, HookCallback fn, nint module, uint threadId);

	[DllImport("user32.dll")]
	[return: MarshalAs(UnmanagedType.Bool)]
	static extern bool UnhookWindowsHookEx(nint hook);

	[DllImport("user32.dll")] static extern nint CallNextHookEx(nint hook, int code, nint message, nint data);[DllImport("user32.dll")] static extern short GetAsyncKeyState(int vk);
	[DllImport("user32.dll")] static extern uint MapVirtualKey(uint code, uint mapType);
	[DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetKeyNameText(int lParam, System.Text.StringBuilder name, int size);[DllImport("kernel32.dll", CharSet = CharSet.Unicode)] static extern nint GetModuleHandle(string? name);
	[DllImport("user32.dll", SetLastError = true)] static extern bool RegisterHotKey(nint hWnd, int id, uint fsModifiers, uint vk);
	[DllImport("user32.dll", SetLastError = true)] static extern bool UnregisterHotKey(nint hWnd, int id);
	delegate nint HookCallback(int code, nint message, nint data);
	[StructLayout(LayoutKind.Sequential)] struct KBDLLHOOKSTRUCT { public uint vkCode, scanCode, flags, time; public nuint dwExtraInfo; }
	void StopRecording()
	{
		StopPauseTimer();
		// Safe to call when not recording: it only unhooks a nonzero handle and clears the timer.
		if (_hook != IntPtr.Zero) UnhookWindowsHookEx(_hook);
		_hook = IntPtr.Zero;
		_down = 0;
	}

	/// <summary> Can keys be a hotkey? Only Alt, Ctrl and Shift modifiers; no mouse buttons, modifier keys, Windows or Apps keys or F12 as key </summary>
	public static bool Valid(HotkeyKeys keys)
	{
		// Any other bit, including MOD_NOREPEAT or a Windows key bit, makes the chord invalid.
		if ((keys.Modifiers & ~(MOD_ALT | MOD_CONTROL | MOD_SHIFT)) != 0) return false;
		int key = keys.Key;
		if (key is < 0x08 or > 0xFE) return false;
		if (key is >= 0xA0 and <= 0xA5
			|| key is 0x10 or 0x11 or 0x12 or 0x5B or 0x5C or 0x5D or 0x7B) return false;
		if (key is 0x01 or 0x02 or 0x04 or 0x05 or 0x06) return false;
		return true;
	}

	void StopPauseTimer()
	{
		_pauseTimer?.Dispose();
		_pauseTimer = null;
	}

	void Unregister()
	{ if (_registered) UnregisterHotKey(IntPtr.Zero, Id); _registered = false; }

	/// <summary> Run work on the hotkey thread and return its result </summary>
	T Run<T>(Func<T> work)
	{
		// Runs inline on the hotkey thread, as when Resume calls Set, because waiting on itself
		// would deadlock.
		if (Environment.CurrentManagedThreadId == _thread.ManagedThreadId) return work();

		var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
		_work.Enqueue(() =>
		{
			try { done.SetResult(work()); }
			catch (Exception caught) { done.SetException(caught); }
		});
		// If the loop has exited, posting fails and the work runs on the caller's thread instead.
		if (!PostThreadMessage(_threadId, WM_APP, IntPtr.Zero, IntPtr.Zero)) return work(); // thread exited
		// Blocks the caller until the work has run; an exception from the work is rethrown here.
		return done.Task.GetAwaiter().GetResult();
	}

	readonly ConcurrentQueue<Action> _work = new();

	/// <summary>Message loop of the hotkey thread -- WM_HOTKEY raises Pressed, WM_APP runs queued work</summary>
	void Loop()
	{
		_threadId = GetCurrentThreadId();
		// A thread gets a message queue only after its first message call; without it
		// PostThreadMessage would fail.
		PeekMessage(out var _, IntPtr.Zero, 0, 0, 0); // creates the thread's message queue
		_ready.Set();
		// GetMessage returns 0 on WM_QUIT and -1 on error; both end the loop.
		while (GetMessage(out var message, IntPtr.Zero, 0, 0) > 0)
		{
			if (message.message == WM_HOTKEY && message.wParam == Id)
			{
				// Handler exceptions are swallowed so one failing subscriber cannot stop the loop.
				try { Pressed?.Invoke(); } catch (Exception) { }
				continue;
			}

			if (message.message != WM_APP) continue;
			// One WM_APP drains everything queued, so a later WM_APP finding an empty queue does
			// nothing.
			while (_work.TryDequeue(out var work))
				work();
		}

		// Cleanup happens here because the hotkey and hook belong to this thread; leftover work
		// then runs so no Run caller waits forever.
		Unregister();
		StopRecording();
		while (_work.TryDequeue(out var work))
			work();
	}

	public void Dispose()
	{
		StopPauseTimer();
		// WM_QUIT makes GetMessage return 0 and ends the loop.
		PostThreadMessage(_threadId, WM_QUIT, IntPtr.Zero, IntPtr.Zero);
		// Waits at most two seconds; the thread is a background thread, so it cannot keep the
		// process alive.
		_thread.Join(TimeSpan.FromSeconds(2));
		_ready.Dispose();
	}

	[DllImport("user32.dll")] static extern int GetMessage(out MSG lpMsg, nint hWnd, uint wMsgFilterMin, uint wMsgFilterMax);[DllImport("user32.dll")] static extern bool PeekMessage(out MSG lpMsg, nint hWnd, uint wMsgFilterMin, uint wMsgFilterMax, uint wRemoveMsg);
	[DllImport("user32.dll", SetLastError = true)] static extern bool PostThreadMessage(uint idThread, int msg, nint wParam, nint lParam);[DllImport("kernel32.dll")] static extern uint GetCurrentThreadId();

	[StructLayout(LayoutKind.Sequential)]
	struct MSG { public nint hwnd; public int message; public nint wParam, lParam; public uint time; public int ptX, ptY; }
}
