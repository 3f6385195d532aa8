using System.Diagnostics;
using System.Runtime.InteropServices;
using JalriTix.Core.Video;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Windows.Graphics;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;
using Windows.Graphics.DirectX.Direct3D11;
using WinRT;

namespace JalriTix.Win;

/// <summary>
/// One running WGC session. DISPOSABLE: the caller checks <see cref="Closed"/> and builds a
/// replacement, since a closed session never produces frames again.
/// </summary>
public sealed class WindowsCapture : IDisposable
{
    private readonly ID3D11Device _device;
    private readonly ID3D11DeviceContext _context;
    private readonly IDirect3DDevice _winrtDevice;
    private readonly GraphicsCaptureItem _item;
    private readonly Direct3D11CaptureFramePool _pool;
    private readonly GraphicsCaptureSession _session;
    private readonly Func<IDirect3DSurface, CropRect, TimeSpan, bool> _onFrame;
    private readonly TimeSpan _minInterval;
    private readonly FramePacer _pacer;
    private SizeInt32 _poolSize;
    private TimeSpan? _lastFrame;
    private bool _closed;
    private readonly object _gate = new();

    public static bool IsSupported
    {
        get
        {
            try { return GraphicsCaptureSession.IsSupported(); }
            catch (Exception) { return false; }
        }
    }

    public CaptureTarget Target { get; }
    public ID3D11Device Device => _device;
    /// <summary>The cropped texture behind a delivered surface, for readback on the device thread.</summary>
    public static ID3D11Texture2D TextureOf(IDirect3DSurface surface) => Interop.Texture(surface);
    public DateTime? LastFrameUtc { get; private set; }
    /// <summary>Frames delivered by the pool: 0 over time means it stopped producing.</summary>
    public int Offered => Volatile.Read(ref _offered);
    /// <summary>True once WGC has stopped (target window closed); the session never recovers.</summary>
    public bool Closed => _closed;
    public string LastError { get; private set; } = "";

    /// <summary>
    /// Keep-latest mode: a frame that arrives too soon is HELD instead of being skipped, and a
    /// trailing pass delivers it once the minimum spacing has elapsed, so a source that goes
    /// quiet right after a change never loses that change.
    /// </summary>
    private readonly bool _keepLatest;
    private readonly System.Threading.Timer? _trailing;
    /// <summary>Last frame's desktop, held for the trailing pass (own texture, keeps the shared slot free).</summary>
    private ID3D11Texture2D? _held;
    private CropRect _heldCrop;
    private bool _holding;
    private int _offered;

    private WindowsCapture(CaptureTarget target, Func<IDirect3DSurface, CropRect, TimeSpan, bool> onFrame,
        TimeSpan minInterval, bool keepLatest)
    {
        Target = target; _onFrame = onFrame; _minInterval = minInterval; _pacer = new(minInterval);
        _keepLatest = keepLatest;
        try
        {
            if (keepLatest)
            {
                // A quarter of the period (floor 20ms).
                var period = TimeSpan.FromTicks(Math.Max(TimeSpan.TicksPerMillisecond * 20, minInterval.Ticks / 4));
                _trailing = new(_ => PassOnHeld(), null, period, period);
            }

            // One hardware device per session.
            D3D11.D3D11CreateDevice(null, DriverType.Hardware, DeviceCreationFlags.BgraSupport,
                new[] { FeatureLevel.Level_11_1, FeatureLevel.Level_11_0 }, out _device).CheckError();
            _context = _device.ImmediateContext;
            // WinRT delivers captured frames on its own thread: the immediate context must be thread-safe.
            using (var mt = _device.QueryInterface<ID3D11Multithread>()) mt.SetMultithreadProtected(true);
            _winrtDevice = Interop.CreateDevice(_device);

            _item = target.Window != 0 ? Interop.ItemForWindow(target.Window) : Interop.ItemForMonitor(target.Monitor);
            // The captured window or display went away: the session never recovers.
            _item.Closed += (_, _) => _closed = true;
            _poolSize = _item.Size;
            _pool = Direct3D11CaptureFramePool.CreateFreeThreaded(_winrtDevice,
                DirectXPixelFormat.B8G8R8A8UIntNormalized, 2, _poolSize); // 2 buffers: 1 frame of latency, no backlog
            _pool.FrameArrived += OnFrameArrived;
            _session = _pool.CreateCaptureSession(_item);
            _session.IsCursorCaptureEnabled = false;
            TryHideBorder(_session);
            _session.StartCapture();
        }
        catch
        {
            _trailing?.Dispose();
            try { _session?.Dispose(); } catch (Exception) { }
            try { _pool?.Dispose(); } catch (Exception) { }
            try { ((IDisposable)_winrtDevice)?.Dispose(); } catch (Exception) { }
            _context?.Dispose();
            _device?.Dispose();
            throw;
        }
    }

    public static WindowsCapture? Start(CaptureTarget target,
        Func<IDirect3DSurface, CropRect, TimeSpan, bool> onFrame, TimeSpan minInterval,
        bool keepLatest = false)
    {
        try { return new(target, onFrame, minInterval, keepLatest); }
        // Video is opportunistic: a failed start means no recording, never a crash.
        catch (Exception e) when (e is COMException or ArgumentException or InvalidOperationException or SharpGen.Runtime.SharpGenException) { return null; }
    }

    /// <summary>
    /// Suppress the yellow capture border where the system allows it. Best effort; any
    /// failure leaves the border on.
    /// </summary>
    private static void TryHideBorder(GraphicsCaptureSession session)
    {
        try
        {
            if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 20348)) return;
            if (!Windows.Foundation.Metadata.ApiInformation.IsPropertyPresent(
                    "Windows.Graphics.Capture.GraphicsCaptureSession", "IsBorderRequired")) return;
            GraphicsCaptureAccess.RequestAccessAsync(GraphicsCaptureAccessKind.Borderless);
            session.IsBorderRequired = false;
        }
        catch (Exception) { }
    }

    /// <summary>Our TimeSpan timebase (Stopwatch), the same clock frames are stamped in.</summary>
    public static TimeSpan SystemNow => TimeSpan.FromTicks((long)(Stopwatch.GetTimestamp()
        * (TimeSpan.TicksPerSecond / (double)Stopwatch.Frequency)));

    private void OnFrameArrived(Direct3D11CaptureFramePool pool, object _)
    {
        lock (_gate)
        {
            if (_closed) return;
            using var frame = pool.TryGetNextFrame();
            if (frame is null) return;
            LastFrameUtc = DateTime.UtcNow;
            _offered++;

            var size = frame.ContentSize;
            if (size.Width != _poolSize.Width || size.Height != _poolSize.Height)
            {
                _poolSize = size;
                pool.Recreate(_winrtDevice, DirectXPixelFormat.B8G8R8A8UIntNormalized, 2, size);
                return; // this frame is dropped; the next one arrives at the new size
            }

            var crop = CaptureCrop.For(size.Width, size.Height);
            if (crop.Width < 64 || crop.Height < 64) return;

            // Source clock, not wall clock.
            var t = frame.SystemRelativeTime;
            bool accept = _keepLatest ? _lastFrame is not { } last || t - last >= _minInterval
                                      : _pacer.Take(t);
            if (accept || !_keepLatest)
            {
                if (!accept) return; // without keep-latest a paced-out frame is simply skipped
                _holding = false;
                _lastFrame = frame.SystemRelativeTime;
                IDirect3DSurface? surface = null;
                try
                {
                    using var texture = Interop.Texture(frame.Surface);
                    surface = CopyRegion(texture, crop);
                    if (!_onFrame(surface, crop, frame.SystemRelativeTime)) return;
                    surface = null;
                    return;
                }
                catch (Exception e) { LastError = $"{e.GetType().Name}: {e.Message}"; return; }
                finally { surface?.Dispose(); }
            }
            // Keep-latest: hold only the freshest source frame; the trailing pass delivers it
            // once the minimum spacing has elapsed.
            try { using var texture = Interop.Texture(frame.Surface); Hold(texture, crop); }
            catch (Exception e) { LastError = $"{e.GetType().Name}: {e.Message}"; }
        }
    }

    /// <summary>
    /// Overwritable holding area for the newest frame when the minimum spacing has not
    /// elapsed. Own texture: the source texture behind a frame is recycled by the pool.
    /// Caller holds <see cref="_gate"/>.
    /// </summary>
    private void Hold(ID3D11Texture2D source, CropRect crop)
    {
        if (_held is null || _heldCrop.Width != crop.Width || _heldCrop.Height != crop.Height)
        {
            _held?.Dispose();
            _held = _device.CreateTexture2D(Description(crop));
        }
        _context.CopySubresourceRegion(_held, 0, 0, 0, 0, source, 0,
            new Vortice.Mathematics.Box(crop.X, crop.Y, 0, crop.X + crop.Width, crop.Y + crop.Height, 1));
        _heldCrop = crop;
        _holding = true;
    }

    /// <summary>Trailing counterpart to <see cref="OnFrameArrived"/>; skips while closed.</summary>
    private void PassOnHeld()
    {
        lock (_gate)
        {
            if (!_holding || _closed || _held is null) return;
            var now = SystemNow;
            if (_lastFrame is { } last && now - last < _minInterval) return;
            _holding = false;
            _lastFrame = now;
            IDirect3DSurface? surface = null;
            try
            {
                var crop = _heldCrop;
                crop.X = 0;
                crop.Y = 0;
                surface = CopyRegion(_held, crop);
                if (!_onFrame(surface, _heldCrop, now)) return;
                surface = null;
            }
            catch (Exception e) { LastError = $"{e.GetType().Name}: {e.Message}"; }
            finally { surface?.Dispose(); }
        }
    }

    private static Texture2DDescription Description(CropRect crop) => new()
    {
        Width = (uint)crop.Width, Height = (uint)crop.Height, MipLevels = 1, ArraySize = 1,
        Format = Vortice.DXGI.Format.B8G8R8A8_UNorm, SampleDescription = new(1, 0),
        Usage = ResourceUsage.Default, BindFlags = BindFlags.ShaderResource | BindFlags.RenderTarget,
    };

    /// <summary>
    /// Copies one cropped region into a fresh device-local texture, so the frame pool's own
    /// buffers (only 2 of them) are released promptly.
    /// </summary>
    private IDirect3DSurface CopyRegion(ID3D11Texture2D source, CropRect crop)
    {
        var layer = _device.CreateTexture2D(Description(crop));
        try
        {
            _context.CopySubresourceRegion(layer, 0, 0, 0, 0, source, 0,
                new Vortice.Mathematics.Box(crop.X, crop.Y, 0, crop.X + crop.Width, crop.Y + crop.Height, 1));
            return Interop.Surface(layer);
        }
        finally { layer.Dispose(); }
    }

    public void Dispose()
    {
        lock (_gate) { if (_closed && _session is null) return; _closed = true; }
        _trailing?.Dispose();
        lock (_gate) { _held?.Dispose(); _held = null; }
        try { _session.Dispose(); } catch (Exception) { }
        try { _pool.Dispose(); } catch (Exception) { }
        try { ((IDisposable)_winrtDevice)?.Dispose(); } catch (Exception) { }
        _context.Dispose();
        _device.Dispose();
    }

    /// <summary>Bridges between the D3D11 objects and their WinRT counterparts.</summary>
    private static class Interop
    {
        [DllImport("d3d11.dll", EntryPoint = "CreateDirect3D11DeviceFromDXGIDevice", ExactSpelling = true)]
        private static extern int CreateDirect3D11DeviceFromDXGIDevice(nint dxgiDevice, out nint graphicsDevice);

        [DllImport("d3d11.dll", EntryPoint = "CreateDirect3D11SurfaceFromDXGISurface", ExactSpelling = true)]
        private static extern int CreateDirect3D11SurfaceFromDXGISurface(nint dxgiSurface, out nint graphicsSurface);

        private static readonly Guid GraphicsCaptureItemIid = new("79C3F95B-31F7-4EC2-A464-632EF5D30760");
        private static readonly Guid Texture2DIid = typeof(ID3D11Texture2D).GUID;

        public static IDirect3DDevice CreateDevice(ID3D11Device device)
        {
            using var dxgiDevice = device.QueryInterface<IDXGIDevice>();
            Marshal.ThrowExceptionForHR(CreateDirect3D11DeviceFromDXGIDevice(dxgiDevice.NativePointer, out var abi));
            try { return MarshalInterface<IDirect3DDevice>.FromAbi(abi); }
            finally { Marshal.Release(abi); }
        }

        public static IDirect3DSurface Surface(ID3D11Texture2D texture)
        {
            using var dxgiSurface = texture.QueryInterface<IDXGISurface>();
            Marshal.ThrowExceptionForHR(CreateDirect3D11SurfaceFromDXGISurface(dxgiSurface.NativePointer, out var abi));
            try { return MarshalInterface<IDirect3DSurface>.FromAbi(abi); }
            finally { Marshal.Release(abi); }
        }

        public static ID3D11Texture2D Texture(IDirect3DSurface surface)
        {
            var access = surface.As<IDirect3DDxgiInterfaceAccess>();
            var iid = Texture2DIid;
            return new ID3D11Texture2D(access.GetInterface(ref iid));
        }

        private static IGraphicsCaptureItemInterop Factory =>
            ActivationFactory.Get("Windows.Graphics.Capture.GraphicsCaptureItem").AsInterface<IGraphicsCaptureItemInterop>();

        public static GraphicsCaptureItem ItemForWindow(nint window)
        {
            var iid = GraphicsCaptureItemIid;
            nint abi = Factory.CreateForWindow(window, ref iid);
            try { return GraphicsCaptureItem.FromAbi(abi); }
            finally { Marshal.Release(abi); }
        }

        public static GraphicsCaptureItem ItemForMonitor(nint monitor)
        {
            var iid = GraphicsCaptureItemIid;
            nint abi = Factory.CreateForMonitor(monitor, ref iid);
            try { return GraphicsCaptureItem.FromAbi(abi); }
            finally { Marshal.Release(abi); }
        }

        [ComImport]
        [Guid("A9B3D012-3DF2-4EE3-B8D1-8695F457D3C1")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IDirect3DDxgiInterfaceAccess
        {
            nint GetInterface([In] ref Guid iid);
        }

        [ComImport]
        [Guid("3628E81B-3CAC-4C60-B7F4-23CE0E0C3356")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IGraphicsCaptureItemInterop
        {
            nint CreateForWindow([In] nint window, [In] ref Guid iid);
            nint CreateForMonitor([In] nint monitor, [In] ref Guid iid);
        }
    }
}
