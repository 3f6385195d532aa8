/*
 * Watches a wheel or controller for presses of bound buttons and reports them through slots, each
 * with its own binding and capture state. A background thread owns a hidden window and its message
 * pump. All Raw Input registration, device handles and parsed HID capabilities live on that
 * thread. Callers on other threads hand their changes over through Post and wait for them to run.
 * Each incoming report is turned into the set of button and hat usages it carries and the set held
 * down, then given to the capturing slot, or else to every slot not in a stage. Input is
 * registered only while some slot's watch asks for it, checked every 500 ms.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using JalriTix.Core.Speech;

namespace JalriTix.Win;

/// <summary>
/// Listens for presses of bound game controller buttons through Raw Input. The
/// registration lives on its own message-pump thread with a hidden window, and
/// input is only requested while some slot wants to listen. Devices are
/// registered with RIDEV_INPUTSINK, not exclusively, so every other application
/// keeps seeing the controller as usual.
/// </summary>
public sealed class WheelButtons : IDisposable
{
    private const int WM_INPUT = 255;
    private const int WM_INPUT_DEVICE_CHANGE = 254;
    private const int WM_TIMER = 275;
    private const int WM_APP = 32768;
    private const int WM_CLOSE = 16;
    private const uint RIDEV_REMOVE = 1u;
    private const uint RIDEV_INPUTSINK = 256u;
    private const uint RIDEV_DEVNOTIFY = 8192u;
    private const uint RID_INPUT = 268435459u;
    private const uint RIDI_PREPARSEDDATA = 536870917u;
    private const uint RIDI_DEVICENAME = 536870919u;
    private const uint RIDI_DEVICEINFO = 536870923u;
    private const int RIM_TYPEHID = 2;
    private const int HIDP_STATUS_SUCCESS = 1114112;
    private const ushort ButtonPage = 9;
    private const ushort HatUsage = 57;

    /// <summary>
    /// Generic-desktop usages accepted as controllers, both when filtering listed devices in
    /// Describe and when registering for input in Listen.
    /// </summary>
    private static readonly ushort[] Usages = { 4, 5, 8 };

    /// <summary>
    /// The slot named "speech" that the class-level events, properties and methods forward to.
    /// </summary>
    private readonly WheelSlot _main;
    private readonly Thread _thread;
    /// <summary>
    /// Held in a field so the delegate stays reachable while the native window class still points
    /// at it.
    /// </summary>
    private WndProc _proc;
    /// <summary>
    /// Set on the pump thread before _ready is signalled, so every other thread sees a valid window
    /// once the constructor returns.
    /// </summary>
    private nint _hwnd;
    /// <summary>
    /// Read and written only on the pump thread, through Listen, Unlisten and UpdateListening.
    /// </summary>
    private bool _listening;

    private readonly List<WheelSlot> _slots = new List<WheelSlot>();
    private readonly object _gate = new object();
    private readonly ManualResetEventSlim _ready = new ManualResetEventSlim();
    /// <summary>
    /// Work handed over by Post from other threads; drained on the pump thread each time WM_APP
    /// arrives.
    /// </summary>
    private readonly ConcurrentQueue<Action> _work = new ConcurrentQueue<Action>();
    /// <summary>
    /// Opened devices keyed by raw input handle; touched only on the pump thread, so it has no
    /// lock.
    /// </summary>
    private readonly Dictionary<nint, Device> _devices = new Dictionary<nint, Device>();
    /// <summary>
    /// Product names cached by device path, case-insensitively. A fallback name is cached too, so
    /// it is kept even if a later product string read would succeed.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _names = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// One reusable buffer for a WM_INPUT payload; messages larger than 1024 bytes are dropped in
    /// OnInput.
    /// </summary>
    private readonly byte[] _input = new byte[1024];

    [DllImport("user32.dll", EntryPoint = "RegisterClassEx", CharSet = CharSet.Unicode)]
    private static extern ushort RegisterClassEx(ref WNDCLASSEX cls);

    [DllImport("user32.dll", EntryPoint = "CreateWindowEx", CharSet = CharSet.Unicode)]
    private static extern nint CreateWindowEx(uint exStyle, string cls, string name, uint style, int x, int y, int w, int h, nint parent, nint menu, nint instance, nint param);

    [DllImport("user32.dll", EntryPoint = "DefWindowProc", CharSet = CharSet.Unicode)]
    private static extern nint DefWindowProc(nint hwnd, uint msg, nint wParam, nint lParam);

    [DllImport("user32.dll", EntryPoint = "GetMessage")]
    private static extern int GetMessage(out MSG msg, nint hwnd, uint min, uint max);

    [DllImport("user32.dll", EntryPoint = "TranslateMessage")]
    private static extern bool TranslateMessage(ref MSG msg);

    [DllImport("user32.dll", EntryPoint = "DispatchMessage")]
    private static extern nint DispatchMessage(ref MSG msg);

    [DllImport("user32.dll", EntryPoint = "PostMessage")]
    private static extern bool PostMessage(nint hwnd, int msg, nint wParam, nint lParam);

    [DllImport("user32.dll", EntryPoint = "PostQuitMessage")]
    private static extern void PostQuitMessage(int code);

    [DllImport("user32.dll", EntryPoint = "SetTimer")]
    private static extern nint SetTimer(nint hwnd, nint id, uint ms, nint proc);

    [DllImport("user32.dll", EntryPoint = "RegisterRawInputDevices", SetLastError = true)]
    private static extern bool RegisterRawInputDevices(RAWINPUTDEVICE[] devices, uint count, uint size);

    [DllImport("user32.dll", EntryPoint = "GetRawInputDeviceList", SetLastError = true)]
    private static extern uint GetRawInputDeviceList([Out] RAWINPUTDEVICELIST[] list, ref uint count, uint size);

    [DllImport("user32.dll", EntryPoint = "GetRawInputDeviceInfoW")]
    private static extern uint GetRawInputDeviceInfo(nint device, uint command, byte[] data, ref uint size);

    [DllImport("user32.dll", EntryPoint = "GetRawInputDeviceInfoW")]
    private static extern uint GetRawInputDeviceInfo(nint device, uint command, nint data, ref uint size);

    [DllImport("user32.dll", EntryPoint = "GetRawInputDeviceInfoW", CharSet = CharSet.Unicode)]
    private static extern uint GetRawInputDeviceInfoText(nint device, uint command, StringBuilder data, ref uint size);

    [DllImport("user32.dll", EntryPoint = "GetRawInputData")]
    private static extern uint GetRawInputData(nint input, uint command, nint data, ref uint size, uint headerSize);

    [DllImport("kernel32.dll", EntryPoint = "CreateFile", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint CreateFile(string name, uint access, uint share, nint security, uint disposition, uint flags, nint template);

    [DllImport("kernel32.dll", EntryPoint = "CloseHandle")]
    private static extern bool CloseHandle(nint handle);

    [DllImport("hid.dll", EntryPoint = "HidD_GetProductString")]
    private static extern bool HidD_GetProductString(nint device, byte[] buffer, int length);

    [DllImport("hid.dll", EntryPoint = "HidP_GetCaps")]
    private static extern unsafe int HidP_GetCaps(nint preparsed, byte* caps);

    [DllImport("hid.dll", EntryPoint = "HidP_GetButtonCaps")]
    private static extern unsafe int HidP_GetButtonCaps(int reportType, byte* caps, ref ushort length, nint preparsed);

    [DllImport("hid.dll", EntryPoint = "HidP_GetValueCaps")]
    private static extern unsafe int HidP_GetValueCaps(int reportType, byte* caps, ref ushort length, nint preparsed);

    [DllImport("hid.dll", EntryPoint = "HidP_GetUsageValue")]
    private static extern unsafe int HidP_GetUsageValue(int reportType, ushort usagePage, ushort linkCollection, ushort usage, out uint value, nint preparsed, byte* report, uint reportLength);

    [DllImport("hid.dll", EntryPoint = "HidP_MaxUsageListLength")]
    private static extern uint HidP_MaxUsageListLength(int reportType, ushort usagePage, nint preparsed);

    [DllImport("hid.dll", EntryPoint = "HidP_GetUsagesEx")]
    private static extern unsafe int HidP_GetUsagesEx(int reportType, ushort linkCollection, USAGE_AND_PAGE* list, ref uint length, nint preparsed, byte* report, uint reportLength);

    /// <summary>
    /// Asked with the slot's name and a freshly captured binding; a non-null
    /// answer refuses the binding and is shown as the reason.
    /// </summary>
    public Func<string, WheelBinding, string> Refuse { get; set; }

    /// <summary>
    /// The main slot is added before the thread starts. The constructor then blocks until the pump
    /// thread has created its window and timer.
    /// </summary>
    public WheelButtons(Func<bool> stageInProgress)
    {
        _main = new WheelSlot(this, "speech", stageInProgress);
        _slots.Add(_main);
        _thread = new Thread(Loop) { IsBackground = true, Name = "JalriTix wheel button" };
        _thread.Start();
        _ready.Wait();
    }

    /// <summary>
    /// The new slot is listened for from the next timer tick; its watch starts with no binding
    /// until Bind is called.
    /// </summary>
    public WheelSlot AddSlot(string name, Func<bool> stageInProgress)
    {
        var slot = new WheelSlot(this, name, stageInProgress);
        lock (_gate)
        {
            _slots.Add(slot);
        }
        return slot;
    }

    /// <summary>
    /// The events and members from here to CancelCapture only forward to the main slot.
    /// </summary>
    public event Action Pressed
    {
        add => _main.Pressed += value;
        remove => _main.Pressed -= value;
    }

    public event Action<WheelBinding> Bound
    {
        add => _main.Bound += value;
        remove => _main.Bound -= value;
    }

    public WheelBinding Binding => _main.Binding;

    public WheelCaptureState Capture => _main.Capture;

    public string Refused => _main.Refused;

    public bool Connected => _main.Connected;

    public void Bind(WheelBinding binding) => _main.Bind(binding);

    public void StartCapture() => _main.StartCapture();

    public void CancelCapture() => _main.CancelCapture();

    /// <summary>
    /// Uses the usual two-call pattern: ask for the count, then fill an array of that size. Any
    /// failure gives an empty list rather than an exception.
    /// </summary>
    public IReadOnlyList<ControllerInfo> ConnectedControllers()
    {
        var controllers = new List<ControllerInfo>();
        uint count = 0;
        uint size = (uint)Marshal.SizeOf<RAWINPUTDEVICELIST>();
        if (GetRawInputDeviceList(null, ref count, size) != 0 || count == 0)
        {
            return controllers;
        }
        var list = new RAWINPUTDEVICELIST[(int)count];
        // If devices were added between the two calls, the array is too small and this call fails,
        // so the result is an empty list. When it succeeds, count holds the number of entries
        // written.
        if (GetRawInputDeviceList(list, ref count, size) == uint.MaxValue)
        {
            return controllers;
        }
        foreach (var entry in list.Take((int)count))
        {
            if (entry.dwType != RIM_TYPEHID)
            {
                continue;
            }
            var info = Describe(entry.hDevice);
            if (info != null)
            {
                controllers.Add(info);
            }
        }
        return controllers;
    }

    /// <summary>
    /// Returns null for anything that is not a HID device on the same page and Usages that Listen
    /// registers, or whose path cannot be read.
    /// </summary>
    private ControllerInfo Describe(nint handle)
    {
        // RID_DEVICE_INFO: cbSize, dwType, then the HID part.
        var info = new byte[32];
        BitConverter.GetBytes(32u).CopyTo(info, 0);
        uint size = 32;
        if (GetRawInputDeviceInfo(handle, RIDI_DEVICEINFO, info, ref size) == uint.MaxValue)
        {
            return null;
        }
        if (BitConverter.ToInt32(info, 4) != RIM_TYPEHID)
        {
            return null;
        }
        // Offsets follow RID_DEVICE_INFO: vendor at 8, product at 12, usage page at 20 and usage
        // at 22.
        int vendor = (int)BitConverter.ToUInt32(info, 8);
        int product = (int)BitConverter.ToUInt32(info, 12);
        ushort usagePage = BitConverter.ToUInt16(info, 20);
        ushort usage = BitConverter.ToUInt16(info, 22);
        if (usagePage != 1 || Array.IndexOf(Usages, usage) < 0)
        {
            return null;
        }

        uint length = 0;
        // This first call only reports the path length in characters; the extra character in the
        // builder leaves room for the terminator.
        GetRawInputDeviceInfoText(handle, RIDI_DEVICENAME, null, ref length);
        if (length == 0)
        {
            return null;
        }
        var text = new StringBuilder((int)length + 1);
        if (GetRawInputDeviceInfoText(handle, RIDI_DEVICENAME, text, ref length) == uint.MaxValue)
        {
            return null;
        }
        string path = text.ToString();
        // With no product string, vendor 0x1234 and product 0xAB give "Game controller
        // (1234:00AB)".
        string name = _names.GetOrAdd(path, p => ProductName(p) ?? $"Game controller ({vendor:X4}:{product:X4})");
        return new ControllerInfo(path, vendor, product, name);
    }

    /// <summary>
    /// Returns null when the device cannot be opened or reports an empty product string, so
    /// Describe falls back to the vendor and product name.
    /// </summary>
    private static string ProductName(string path)
    {
        // No access rights are needed to read the product string.
        nint handle = CreateFile(path, 0, 3, IntPtr.Zero, 3, 0, IntPtr.Zero);
        // A handle of -1 is INVALID_HANDLE_VALUE, what CreateFile returns on failure.
        if (handle == new IntPtr(-1))
        {
            return null;
        }
        try
        {
            var buffer = new byte[256];
            if (!HidD_GetProductString(handle, buffer, buffer.Length))
            {
                return null;
            }
            // The 256-byte buffer holds up to 128 UTF-16 characters. The unused tail is zero, and
            // the nulls trimmed here come from it.
            string name = Encoding.Unicode.GetString(buffer).TrimEnd('\0').Trim();
            return name.Length > 0 ? name : null;
        }
        finally
        {
            CloseHandle(handle);
        }
    }

    /// <summary>
    /// Runs the whole life of the pump thread: create the window, pump messages until WM_QUIT, then
    /// release everything on this same thread.
    /// </summary>
    private void Loop()
    {
        _proc = WindowProc;
        var cls = new WNDCLASSEX
        {
            cbSize = Marshal.SizeOf<WNDCLASSEX>(),
            lpfnWndProc = _proc,
            lpszClassName = "JalriTixWheelButtons" + Guid.NewGuid().ToString("N")
        };
        RegisterClassEx(ref cls);
        _hwnd = CreateWindowEx(0, cls.lpszClassName, "", 0x80000000u, 0, 0, 0, 0, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
        // Timer id 1 fires WM_TIMER every 500 ms, driving watch ticks and the listen/unlisten
        // decision.
        SetTimer(_hwnd, 1, 500, IntPtr.Zero);
        _ready.Set();

        // GetMessage returns 0 for WM_QUIT, posted from the WM_CLOSE handler, and -1 on error;
        // either one ends the loop.
        while (GetMessage(out MSG message, IntPtr.Zero, 0, 0) > 0)
        {
            TranslateMessage(ref message);
            DispatchMessage(ref message);
        }

        // Cleanup runs here because _devices and the registration belong to this thread.
        Unlisten();
        foreach (var device in _devices.Values)
        {
            device.Dispose();
        }
        _devices.Clear();
    }

    /// <summary>
    /// Every message except WM_CLOSE still reaches DefWindowProc. Any exception thrown by a handler
    /// is swallowed, so one bad report cannot end the message loop.
    /// </summary>
    private nint WindowProc(nint hwnd, uint msg, nint wParam, nint lParam)
    {
        try
        {
            switch (msg)
            {
                case WM_INPUT:
                    OnInput(lParam);
                    break;

                case WM_INPUT_DEVICE_CHANGE:
                    // 2 is GIDC_REMOVAL.
                    if ((int)wParam == 2 && _devices.Remove(lParam, out var removed))
                    {
                        removed.Dispose();
                    }
                    // Runs on both arrival and removal, so each slot's watch is given the current
                    // controller list. The removed device is dropped from the cache first, so if
                    // it is plugged in again it is reopened fresh.
                    lock (_gate)
                    {
                        var controllers = ConnectedControllers();
                        foreach (var slot in _slots)
                        {
                            slot.Watch.Resolve(controllers);
                        }
                    }
                    break;

                // Every slot's watch is ticked with the current time, and then listening is
                // re-evaluated.
                case WM_TIMER:
                    lock (_gate)
                    {
                        foreach (var slot in _slots)
                        {
                            slot.Watch.Tick(Environment.TickCount64);
                        }
                    }
                    UpdateListening();
                    break;

                // Drains everything queued so far. One WM_APP can run several Post calls if their
                // messages were merged or delayed.
                case WM_APP:
                    while (_work.TryDequeue(out var work))
                    {
                        work();
                    }
                    break;

                // Returns at once without DefWindowProc, so WM_CLOSE only ends the pump; Loop then
                // unregisters and frees the devices.
                case WM_CLOSE:
                    PostQuitMessage(0);
                    return IntPtr.Zero;
            }
        }
        catch (Exception)
        {
        }
        return DefWindowProc(hwnd, msg, wParam, lParam);
    }

    /// <summary>
    /// Polls StageInProgress for every slot. On the tick where a stage starts, the watch is told it
    /// is paused. Raw input is registered while any watch wants to listen, and removed when none
    /// does.
    /// </summary>
    private void UpdateListening()
    {
        bool listen = false;
        lock (_gate)
        {
            foreach (var slot in _slots)
            {
                bool inStage = slot.StageInProgress();
                if (inStage && !slot.InStage)
                {
                    slot.Watch.Paused();
                }
                slot.InStage = inStage;
                // ShouldListen is called for every slot, even after one has already said yes,
                // because it runs inside the loop that updates InStage.
                listen |= slot.Watch.ShouldListen(inStage);
            }
        }
        if (listen && !_listening)
        {
            Listen();
        }
        else if (!listen && _listening)
        {
            Unlisten();
        }
    }

    /// <summary>
    /// Registers all Usages at once to the hidden window. RIDEV_INPUTSINK delivers input even while
    /// the window is not in the foreground, and RIDEV_DEVNOTIFY makes the system send
    /// WM_INPUT_DEVICE_CHANGE.
    /// </summary>
    private void Listen()
    {
        var devices = Usages.Select(u => new RAWINPUTDEVICE
        {
            usUsagePage = 1,
            usUsage = u,
            dwFlags = RIDEV_INPUTSINK | RIDEV_DEVNOTIFY,
            hwndTarget = _hwnd
        }).ToArray();
        // If registration fails, _listening stays false and the next timer tick tries again.
        _listening = RegisterRawInputDevices(devices, (uint)devices.Length, (uint)Marshal.SizeOf<RAWINPUTDEVICE>());
        if (!_listening)
        {
            return;
        }
        lock (_gate)
        {
            var controllers = ConnectedControllers();
            foreach (var slot in _slots)
            {
                slot.Watch.Resolve(controllers);
            }
        }
    }

    /// <summary>
    /// Removing a registration requires a null target window, so hwndTarget is zero here.
    /// </summary>
    private void Unlisten()
    {
        if (!_listening)
        {
            return;
        }
        var devices = Usages.Select(u => new RAWINPUTDEVICE
        {
            usUsagePage = 1,
            usUsage = u,
            dwFlags = RIDEV_REMOVE,
            hwndTarget = IntPtr.Zero
        }).ToArray();
        RegisterRawInputDevices(devices, (uint)devices.Length, (uint)Marshal.SizeOf<RAWINPUTDEVICE>());
        // Set false whether or not removal succeeded; every watch is then told it is paused.
        _listening = false;
        lock (_gate)
        {
            foreach (var slot in _slots)
            {
                slot.Watch.Paused();
            }
        }
    }

    /// <summary>
    /// Reads one WM_INPUT payload, finds or opens its device, and splits the RAWHID block into
    /// reports. Each report goes to the capturing slot if there is one, and otherwise to every slot
    /// not in a stage.
    /// </summary>
    private unsafe void OnInput(nint handle)
    {
        uint headerSize = (uint)Marshal.SizeOf<RAWINPUTHEADER>();
        uint size = 0;
        GetRawInputData(handle, RID_INPUT, IntPtr.Zero, ref size, headerSize);
        // The first call only asks for the size. Zero, or a payload larger than _input, means the
        // message is dropped.
        if (size == 0 || size > _input.Length)
        {
            return;
        }

        fixed (byte* data = _input)
        {
            if (GetRawInputData(handle, RID_INPUT, (nint)data, ref size, headerSize) == uint.MaxValue)
            {
                return;
            }
            var header = Marshal.PtrToStructure<RAWINPUTHEADER>((nint)data);
            if (header.dwType != RIM_TYPEHID)
            {
                return;
            }

            // Both snapshots are taken under _gate. StartCapture cancels other captures, so at
            // most one slot is Waiting and FirstOrDefault finds it.
            WheelSlot capturing;
            List<WheelBinding> bindings;
            lock (_gate)
            {
                capturing = _slots.FirstOrDefault(s => s.Watch.Capture == WheelCaptureState.Waiting);
                bindings = _slots
                    .Where(s => !s.InStage && s.Watch.Binding != null)
                    .Select(s => s.Watch.Binding)
                    .ToList();
            }

            // Devices are opened on their first report and then cached. When Describe returns
            // null, the cached entry has no Info and its input is ignored until the device is
            // removed.
            if (!_devices.TryGetValue(header.hDevice, out var device))
            {
                device = Device.Open(header.hDevice, Describe(header.hDevice));
                _devices[header.hDevice] = device;
            }
            if (device.Info == null || device.Preparsed == IntPtr.Zero)
            {
                return;
            }
            // When nothing is capturing, reports from a device that matches no binding of a slot
            // outside its stage are skipped before any parsing.
            if (capturing == null && !bindings.Any(b => WheelDevices.Match(b, device.Info) > 0))
            {
                return;
            }

            // RAWHID: dwSizeHid, dwCount, then dwCount reports of dwSizeHid bytes.
            byte* hid = data + headerSize;
            uint reportSize = *(uint*)hid;
            uint reportCount = *(uint*)(hid + 4);
            byte* report = hid + 8;
            long now = Environment.TickCount64;

            // Stops early if a report would run past the bytes actually read. On a 64-bit process
            // the header is 24 bytes, so two 16-byte reports need 24 + 8 + 32 = 64 bytes.
            for (uint i = 0; i < reportCount && headerSize + 8 + (i + 1) * reportSize <= size; i++)
            {
                // The held set is the same object on every call, so it is consumed under the lock
                // before the next report replaces it.
                var (carried, held) = device.Buttons(report, reportSize);
                var pressed = new List<WheelSlot>();
                WheelBinding bound = null;
                lock (_gate)
                {
                    if (capturing != null)
                    {
                        // The binding before capture is saved so that a refused capture can be
                        // restored through Watch.Refuse.
                        var previous = capturing.Watch.Binding;
                        if (capturing.Watch.Report(device.Info, carried, held, now) == WheelEvent.Captured
                            && capturing.Watch.Captured is { } captured)
                        {
                            // Refuse is called on the pump thread while _gate is held; a non-null
                            // result keeps the old binding and stores the reason in Refused.
                            string refusal = Refuse?.Invoke(capturing.Name, captured);
                            if (refusal != null)
                            {
                                capturing.Watch.Refuse(previous);
                                capturing.Refused = refusal;
                            }
                            else
                            {
                                bound = captured;
                            }
                            // After a capture, whether accepted or refused, the watch is given the
                            // controllers connected now.
                            capturing.Watch.Resolve(ConnectedControllers());
                        }
                    }
                    else
                    {
                        foreach (var slot in _slots)
                        {
                            if (!slot.InStage && slot.Watch.Report(device.Info, carried, held, now) == WheelEvent.Pressed)
                            {
                                pressed.Add(slot);
                            }
                        }
                    }
                }

                // Pressed and Bound handlers run after _gate is released, on the pump thread, one
                // report at a time.
                foreach (var slot in pressed)
                {
                    slot.OnPressed();
                }
                if (bound != null)
                {
                    capturing.OnBound(bound);
                }
                report += reportSize;
            }
        }
    }

    /// <summary>
    /// Runs the work on the pump thread. Called from that thread, it runs inline so it cannot wait
    /// on itself. From any other thread, the caller waits at most one second. If the post fails,
    /// the work stays queued until the next WM_APP drain.
    /// </summary>
    private void Post(Action work)
    {
        if (Environment.CurrentManagedThreadId == _thread.ManagedThreadId)
        {
            work();
            return;
        }
        var done = new ManualResetEventSlim();
        _work.Enqueue(() =>
        {
            try
            {
                work();
            }
            finally
            {
                done.Set();
            }
        });
        if (PostMessage(_hwnd, WM_APP, IntPtr.Zero, IntPtr.Zero))
        {
            done.Wait(TimeSpan.FromSeconds(1));
        }
    }

    /// <summary>
    /// WM_CLOSE makes the pump post WM_QUIT, so Loop unregisters and frees the devices on its own
    /// thread. The join waits at most two seconds.
    /// </summary>
    public void Dispose()
    {
        PostMessage(_hwnd, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
        _thread.Join(TimeSpan.FromSeconds(2));
        _ready.Dispose();
    }

    /// <summary>
    /// One named consumer of the wheel with its own binding, capture state and stage check. All
    /// Watch access happens under the owner's _gate, and changes are carried out on the pump thread
    /// through Post.
    /// </summary>
    public sealed class WheelSlot
    {
        private readonly WheelButtons _owner;
        /// <summary>
        /// Polled every 500 ms from the pump thread by UpdateListening.
        /// </summary>
        internal readonly Func<bool> StageInProgress;
        /// <summary>
        /// Written only by UpdateListening. While true, the slot gets no presses and its binding is
        /// not used to keep a device's reports.
        /// </summary>
        internal bool InStage;
        internal readonly WheelButtonWatch Watch = new WheelButtonWatch();

        internal WheelSlot(WheelButtons owner, string name, Func<bool> stageInProgress)
        {
            _owner = owner;
            Name = name;
            StageInProgress = stageInProgress;
        }

        public string Name { get; }

        public event Action Pressed;

        public event Action<WheelBinding> Bound;

        internal void OnPressed() => Pressed?.Invoke();

        internal void OnBound(WheelBinding binding) => Bound?.Invoke(binding);

        public WheelBinding Binding
        {
            get
            {
                lock (_owner._gate)
                {
                    return Watch.Binding;
                }
            }
        }

        public WheelCaptureState Capture
        {
            get
            {
                lock (_owner._gate)
                {
                    return Watch.Capture;
                }
            }
        }

        /// <summary>
        /// Set on the pump thread when a capture is refused, and cleared by Bind, StartCapture and
        /// CancelCapture.
        /// </summary>
        public string Refused { get; internal set; }

        /// <summary>
        /// Lists the connected controllers on the calling thread each time it is read, so it is not
        /// a cheap property.
        /// </summary>
        public bool Connected
        {
            get
            {
                var binding = Binding;
                return binding != null && WheelDevices.Find(binding, _owner.ConnectedControllers()) != null;
            }
        }

        /// <summary>
        /// Cancels any capture in progress, clears the refusal, applies the binding and resolves it
        /// against the current controllers, then re-evaluates listening.
        /// </summary>
        public void Bind(WheelBinding binding)
        {
            _owner.Post(() =>
            {
                lock (_owner._gate)
                {
                    Watch.CancelCapture();
                    Refused = null;
                    Watch.Bind(binding, false);
                    Watch.Resolve(_owner.ConnectedControllers());
                }
                _owner.UpdateListening();
            });
        }

        public void StartCapture()
        {
            _owner.Post(() =>
            {
                lock (_owner._gate)
                {
                    // Cancelling other capturing slots keeps at most one slot Waiting, which
                    // is what OnInput relies on.
                    foreach (var other in _owner._slots.Where(o => o != this && o.Watch.Capture == WheelCaptureState.Waiting))
                    {
                        other.Watch.CancelCapture();
                    }
                    Refused = null;
                    Watch.StartCapture(Environment.TickCount64);
                }
                _owner.UpdateListening();
            });
        }

        public void CancelCapture()
        {
            _owner.Post(() =>
            {
                lock (_owner._gate)
                {
                    Watch.CancelCapture();
                    Refused = null;
                    Watch.Resolve(_owner.ConnectedControllers());
                }
                _owner.UpdateListening();
            });
        }
    }

    /// <summary>
    /// Parsed HID capabilities for one device, used to turn a raw report into button usages and hat
    /// directions. It owns the preparsed data buffer until Dispose.
    /// </summary>
    private sealed class Device : IDisposable
    {
        private int _maxUsages;
        private (byte ReportId, ushort LinkCollection, int Min, int Max)? _hat;
        /// <summary>
        /// For each report ID, every button usage, plus the hat directions, that reports with this
        /// ID can carry.
        /// </summary>
        private readonly Dictionary<byte, int[]> _carried = new Dictionary<byte, int[]>();
        private USAGE_AND_PAGE[] _usages = Array.Empty<USAGE_AND_PAGE>();
        /// <summary>
        /// Reused for every report and cleared at the start of Buttons.
        /// </summary>
        private readonly HashSet<int> _down = new HashSet<int>();

        public ControllerInfo Info { get; private init; }

        public nint Preparsed { get; private set; }

        /// <summary>
        /// Always returns a Device. When Info is null or the preparsed data cannot be read,
        /// Preparsed stays zero and OnInput ignores the device.
        /// </summary>
        public static Device Open(nint handle, ControllerInfo info)
        {
            var device = new Device { Info = info };
            if (info == null)
            {
                return device;
            }
            uint size = 0;
            // The first call only reports the size of the preparsed data.
            GetRawInputDeviceInfo(handle, RIDI_PREPARSEDDATA, (byte[])null, ref size);
            if (size == 0)
            {
                return device;
            }
            device.Preparsed = Marshal.AllocHGlobal((int)size);
            if (GetRawInputDeviceInfo(handle, RIDI_PREPARSEDDATA, device.Preparsed, ref size) == uint.MaxValue)
            {
                device.Dispose();
                return device;
            }
            device.ReadCaps();
            return device;
        }

        /// <summary>
        /// Reads the input report capabilities: the counts of button and value caps, the usage list
        /// size, and then the button usages grouped by report ID. The hat switch is read through
        /// ReadHat.
        /// </summary>
        private unsafe void ReadCaps()
        {
            var caps = new byte[64];
            fixed (byte* pointer = caps)
            {
                if (HidP_GetCaps(Preparsed, pointer) != HIDP_STATUS_SUCCESS)
                {
                    return;
                }
            }
            // These offsets in HIDP_CAPS hold the number of input button caps and input value
            // caps.
            ushort buttonCaps = BitConverter.ToUInt16(caps, 46);
            ushort valueCaps = BitConverter.ToUInt16(caps, 48);
            // Report type 0 is the input report. The buffer always has at least one element, so
            // the fixed pointer in Buttons is valid.
            _maxUsages = (int)HidP_MaxUsageListLength(0, 0, Preparsed);
            _usages = new USAGE_AND_PAGE[Math.Max(_maxUsages, 1)];
            if (valueCaps > 0)
            {
                ReadHat(valueCaps);
            }

            // A device with a hat but no buttons still gets an entry, so its hat reports are
            // parsed.
            if (buttonCaps == 0)
            {
                if (_hat is { } onlyHat)
                {
                    _carried[onlyHat.ReportId] = HatSwitch.Directions.ToArray();
                }
                return;
            }

            // HIDP_BUTTON_CAPS is 72 bytes.
            var buttons = new byte[72 * buttonCaps];
            ushort count = buttonCaps;
            fixed (byte* pointer = buttons)
            {
                if (HidP_GetButtonCaps(0, pointer, ref count, Preparsed) != HIDP_STATUS_SUCCESS)
                {
                    return;
                }
            }

            // Each 72-byte entry gives a usage page at 0, a report ID at 2, an IsRange flag at 12
            // and usages at 56 and 58; entries not on the button page are skipped. A range of 1 to
            // 12 in report 1 gives _carried[1] = [1, 2, ..., 12].
            var byReport = new Dictionary<byte, SortedSet<int>>();
            for (int i = 0; i < count; i++)
            {
                int offset = i * 72;
                if (BitConverter.ToUInt16(buttons, offset) != ButtonPage)
                {
                    continue;
                }
                byte reportId = buttons[offset + 2];
                bool isRange = buttons[offset + 12] != 0;
                int min = BitConverter.ToUInt16(buttons, offset + 56);
                int max = isRange ? BitConverter.ToUInt16(buttons, offset + 58) : min;
                if (!byReport.TryGetValue(reportId, out var set))
                {
                    byReport[reportId] = set = new SortedSet<int>();
                }
                // A single range adds at most 1024 usages.
                for (int usage = min; usage <= max && usage - min < 1024; usage++)
                {
                    set.Add(usage);
                }
            }
            foreach (var (reportId, set) in byReport)
            {
                _carried[reportId] = set.ToArray();
            }

            // Hat directions are appended after the buttons of the hat's report ID, creating that
            // entry if it had no buttons.
            if (_hat is { } hat)
            {
                int[] existing = _carried.TryGetValue(hat.ReportId, out var found) ? found : Array.Empty<int>();
                _carried[hat.ReportId] = existing.Concat(HatSwitch.Directions).ToArray();
            }
        }

        /// <summary>
        /// Keeps the first input value cap on page 1 whose usage range includes HatUsage, with its
        /// report ID, link collection and logical minimum and maximum.
        /// </summary>
        private unsafe void ReadHat(ushort count)
        {
            // HIDP_VALUE_CAPS is 72 bytes.
            var values = new byte[72 * count];
            ushort length = count;
            fixed (byte* pointer = values)
            {
                if (HidP_GetValueCaps(0, pointer, ref length, Preparsed) != HIDP_STATUS_SUCCESS)
                {
                    return;
                }
            }
            for (int i = 0; i < length; i++)
            {
                int offset = i * 72;
                bool isRange = values[offset + 12] != 0;
                ushort min = BitConverter.ToUInt16(values, offset + 56);
                ushort max = isRange ? BitConverter.ToUInt16(values, offset + 58) : min;
                if (BitConverter.ToUInt16(values, offset) == 1 && min <= HatUsage && max >= HatUsage)
                {
                    _hat = (values[offset + 2],
                        BitConverter.ToUInt16(values, offset + 6),
                        BitConverter.ToInt32(values, offset + 40),
                        BitConverter.ToInt32(values, offset + 44));
                    return;
                }
            }
        }

        /// <summary>
        /// Returns the usages this report's ID can carry, along with those held now: pressed
        /// buttons, plus hat directions derived from the hat value. A report ID not in _carried
        /// gives an empty array.
        /// </summary>
        public unsafe (int[], IReadOnlySet<int>) Buttons(byte* report, uint length)
        {
            _down.Clear();
            // The first byte of a report is its report ID, the same value stored in the caps;
            // zero-length input is treated as ID 0.
            byte reportId = length > 0 ? *report : (byte)0;
            if (!_carried.TryGetValue(reportId, out var carried))
            {
                return (Array.Empty<int>(), _down);
            }

            // count goes in as the buffer size and comes back as the number of usages filled in.
            uint count = (uint)_usages.Length;
            fixed (USAGE_AND_PAGE* usages = _usages)
            {
                if (HidP_GetUsagesEx(0, 0, usages, ref count, Preparsed, report, length) != HIDP_STATUS_SUCCESS)
                {
                    // A report with no buttons may still carry the hat.
                    if (_hat?.ReportId != reportId)
                    {
                        return (Array.Empty<int>(), _down);
                    }
                    carried = carried.Intersect(HatSwitch.Directions).ToArray();
                    count = 0;
                }
                for (int i = 0; i < count; i++)
                {
                    if (usages[i].UsagePage == ButtonPage)
                    {
                        _down.Add(usages[i].Usage);
                    }
                }
            }

            // The hat is read only from reports with its ID. HatSwitch.Held maps the raw value,
            // within the logical minimum and maximum, to the directions held.
            if (_hat is { } hat
                && hat.ReportId == reportId
                && HidP_GetUsageValue(0, 1, hat.LinkCollection, HatUsage, out uint value, Preparsed, report, length) == HIDP_STATUS_SUCCESS)
            {
                foreach (int direction in HatSwitch.Held((int)value, hat.Min, hat.Max))
                {
                    _down.Add(direction);
                }
            }
            return (carried, _down);
        }

        /// <summary>
        /// Safe to call twice, because Preparsed is zeroed after it is freed.
        /// </summary>
        public void Dispose()
        {
            if (Preparsed != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(Preparsed);
            }
            Preparsed = IntPtr.Zero;
        }
    }

    /// <summary>
    /// These structures match their Win32 layouts field for field, because they are marshalled by
    /// value or read straight from native buffers.
    /// </summary>
    private struct MSG
    {
        public nint hwnd;
        public uint message;
        public nint wParam;
        public nint lParam;
        public uint time;
        public int x;
        public int y;
    }

    private struct RAWINPUTDEVICE
    {
        public ushort usUsagePage;
        public ushort usUsage;
        public uint dwFlags;
        public nint hwndTarget;
    }

    private struct RAWINPUTDEVICELIST
    {
        public nint hDevice;
        public int dwType;
    }

    private struct RAWINPUTHEADER
    {
        public int dwType;
        public int dwSize;
        public nint hDevice;
        public nint wParam;
    }

    private struct USAGE_AND_PAGE
    {
        public ushort Usage;
        public ushort UsagePage;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WNDCLASSEX
    {
        public int cbSize;
        public uint style;
        public WndProc lpfnWndProc;
        public int cbClsExtra;
        public int cbWndExtra;
        public nint hInstance;
        public nint hIcon;
        public nint hCursor;
        public nint hbrBackground;
        public string lpszMenuName;
        public string lpszClassName;
        public nint hIconSm;
    }

    /// <summary>
    /// Signature of the pump window's procedure; WNDCLASSEX marshals an instance of it as a native
    /// function pointer.
    /// </summary>
    private delegate nint WndProc(nint hwnd, uint msg, nint wParam, nint lParam);
}
