/*
 * Turns raw wheel-button reports into single counted presses, and can capture a new button to
 * bind. Report takes each device report: while a capture is Waiting it looks for a button that
 * newly goes down on any reporting device; otherwise it passes the bound button's state to a
 * ButtonPress latch that filters out bounce. StartCapture opens a capture window, and Tick or
 * Report closes it after CaptureMs. Resolve, Bind and Paused replace the latch so that a stale
 * held state cannot later count as a press.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JalriTix.Core.Speech;

public sealed class ButtonPress
{
    public const long SettleMs = 60;
    public const long MinGapMs = 250;

    private bool _down;
    /// <summary>
    /// Both fields start at half of long.MinValue so that nowMs minus them cannot overflow, and the
    /// very first press clears both gaps.
    /// </summary>
    private long _upSince = long.MinValue / 2;
    private long _lastCounted = long.MinValue / 2;

    public ButtonPress(bool down = false) => _down = down;

    public bool Update(bool down, long nowMs)
    {
        if (down == _down) return false;
        _down = down;
        if (!down) { _upSince = nowMs; return false; }
        // A press counts only if the button has been up at least 60 ms and 250 ms have passed
        // since the last counted press. For example, released at 1000 and pressed again at 1040 is
        // ignored as bounce, though _down still becomes true.
        if (nowMs - _upSince < SettleMs || nowMs - _lastCounted < MinGapMs) return false;
        _lastCounted = nowMs;
        return true;
    }
}

/// One wheel per listener: the button it is bound to, or time to take a new one from the next device report.
public sealed class WheelButtonWatch
{
    public const long CaptureMs = 10000;
    public const long SettleMs = 200;

    private readonly Dictionary<(string Path, int Button), bool> _seen = new(StringTupleComparer.Instance);
    private ButtonPress? _press;
    private string? _boundPath;
    private long _captureUntil;
    private long _captureFrom;

    public WheelBinding? Binding { get; private set; }
    public WheelCaptureState Capture { get; private set; }
    public WheelBinding? Captured { get; private set; }

    public bool ShouldListen(bool stageInProgress) => !stageInProgress && (Binding != null || Capture == WheelCaptureState.Waiting);

    /// The attached device this wheel currently means; its latch starts over when that is a different device.
    public ControllerInfo? Resolve(IEnumerable<ControllerInfo> connected)
    {
        var device = Binding is { } binding ? WheelDevices.Find(binding, connected) : null;
        // A change of path, including to none, gives a fresh latch that assumes the button is up.
        if (!string.Equals(device?.DevicePath, _boundPath, StringComparison.OrdinalIgnoreCase)) _press = new ButtonPress();
        _boundPath = device?.DevicePath;
        return device;
    }

    public void Bind(WheelBinding? binding, bool held = false)
    {
        Binding = binding;
        _boundPath = binding?.DevicePath;
        _press = binding == null ? null : new ButtonPress(held);
    }

    public void StartCapture(long nowMs)
    {
        _seen.Clear();
        Captured = null;
        Capture = WheelCaptureState.Waiting;
        _captureFrom = nowMs;
        _captureUntil = nowMs + CaptureMs;
    }

    public void Refuse(WheelBinding? previous) { Captured = null; Capture = WheelCaptureState.Refused; Bind(previous); }

    public void CancelCapture() => Capture = WheelCaptureState.Idle;

    public void Tick(long nowMs) { if (Capture == WheelCaptureState.Waiting && nowMs >= _captureUntil) Capture = WheelCaptureState.TimedOut; }

    public void Paused() { _seen.Clear(); if (Binding != null) _press = new ButtonPress(); }

    public WheelEvent Report(ControllerInfo device, IEnumerable<int> carried, IReadOnlySet<int> down, long nowMs)
    {
        if (Capture == WheelCaptureState.Waiting)
        {
            Tick(nowMs);
            if (Capture != WheelCaptureState.Waiting) return WheelEvent.None;
            // Reports in the first 200 ms still record each button's state, so a button already
            // held when capture began counts as previous and is only taken after it is released
            // and pressed again.
            var settling = nowMs - _captureFrom < SettleMs;
            foreach (var button in carried)
            {
                var isDown = down.Contains(button);
                var key = (device.DevicePath, button);
                var previous = _seen.TryGetValue(key, out var seen) && seen;
                _seen[key] = isDown;
                if (settling || !isDown || previous) continue;
                Captured = new WheelBinding(device.DevicePath, device.VendorId, device.ProductId, device.Name, button);
                Capture = WheelCaptureState.Captured;
                // held: true starts the latch as down, so the press that was captured is not also
                // counted as a press.
                Bind(Captured, held: true);
                return WheelEvent.Captured;
            }
            return WheelEvent.None;
        }

        // Reports from any other device path, compared ignoring case, are dropped.
        if (Binding == null || _press == null || !string.Equals(device.DevicePath, _boundPath, StringComparison.OrdinalIgnoreCase)) return WheelEvent.None;
        // A report that does not carry the bound button leaves the latch untouched instead of
        // reading the button as released.
        if (!carried.Contains(Binding.Button)) return WheelEvent.None;
        return _press.Update(down.Contains(Binding.Button), nowMs) ? WheelEvent.Pressed : WheelEvent.None;
    }

    /// <summary>
    /// Keys paths ignoring case, matching the path checks in Resolve and Report.
    /// </summary>
    private sealed class StringTupleComparer : IEqualityComparer<(string, int)>
    {
        public static readonly StringTupleComparer Instance = new();
        public bool Equals((string, int) x, (string, int) y) => x.Item2 == y.Item2 && string.Equals(x.Item1, y.Item1, StringComparison.OrdinalIgnoreCase);
        public int GetHashCode((string, int) k) => System.HashCode.Combine(StringComparer.OrdinalIgnoreCase.GetHashCode(k.Item1), k.Item2);
    }
}
