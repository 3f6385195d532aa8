/*
 * Finds the screen area to record for a named process. DXGI is asked for every display attached to
 * the desktop, and the process's main window client area is located in screen coordinates. The
 * display that holds the window's centre is chosen, the window is clipped to it, and the result is
 * turned into a region relative to that display through CaptureCrop.For. Without a usable window,
 * it falls back to the display at the desktop origin, or else to the first one listed. Window and
 * display rectangles are compared directly, so UsePhysicalPixels should run first so that both use
 * the same pixel space.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace JalriTix.Core.Video;

/// <summary>
/// Picks the part of a display to record: the game's window when it sits on a display, otherwise the primary
/// display.
/// </summary>
public static class CaptureTargets
{
    /// <summary>
    /// Wider than this and the display is a triple-screen setup, of which only the middle screen is recorded.
    /// </summary>
    internal const double SurroundAspect = 3.2;

    /// <summary>
    /// The largest side the video encoder takes.
    /// </summary>
    internal const int MaxEncoderSide = 4096;

    /// <summary>
    /// Returns an HRESULT, and a negative value means failure; EnumerateOutputs checks it before
    /// using the factory.
    /// </summary>
    [DllImport("dxgi.dll", EntryPoint = "CreateDXGIFactory1")]
    private static extern int CreateDXGIFactory1(ref Guid riid, [MarshalAs(UnmanagedType.Interface)] out IDXGIFactory1? factory);

    /// <summary>
    /// The client rectangle always has Left and Top at zero, so Right and Bottom are its width and
    /// height.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetClientRect")]
    private static extern bool GetClientRect(nint hwnd, out RECT rect);

    [DllImport("user32.dll", EntryPoint = "ClientToScreen")]
    private static extern bool ClientToScreen(nint hwnd, ref POINT point);

    /// <summary>
    /// Minimised windows are skipped, because their position does not show where the game is drawn.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "IsIconic")]
    private static extern bool IsIconic(nint hwnd);

    [DllImport("user32.dll", EntryPoint = "SetProcessDpiAwarenessContext")]
    private static extern bool SetProcessDpiAwarenessContext(nint context);

    /// <summary>
    /// The region to record for the game running as <paramref name="processName"/>, or null when no display
    /// can be found.
    /// </summary>
    public static CaptureRegion? ForProcess(string processName)
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        // InvalidCastException covers a COM object that does not expose the interface cast to. The
        // other exceptions cover failed DXGI calls or missing system libraries. Any of these gives
        // null rather than an error.
        try
        {
            var outputs = EnumerateOutputs();
            if (outputs.Count == 0)
            {
                return null;
            }

            // A window spanning two displays goes to the one holding its centre. For example, Left
            // 1800 and Right 3720 give a centre X of 2760, which falls on a display covering 1920
            // to 3840.
            if (GameWindow(processName) is { } game)
            {
                var centreX = (game.Left + game.Right) / 2;
                var centreY = (game.Top + game.Bottom) / 2;
                foreach (var output in outputs)
                {
                    // Bounds are half-open, so a centre lying exactly on a shared edge belongs to
                    // the display on its right or below.
                    if (centreX >= output.Bounds.Left && centreX < output.Bounds.Right
                        && centreY >= output.Bounds.Top && centreY < output.Bounds.Bottom)
                    {
                        var area = Intersect(game, output.Bounds);
                        // A clipped area under 320x200 is not used, and the code falls through to
                        // the primary display.
                        if (area.Right - area.Left >= 320 && area.Bottom - area.Top >= 200)
                        {
                            return Region(output, area, "game window");
                        }
                    }
                }
            }

            // The primary display is the one whose top-left corner is at desktop (0,0).
            var primary = outputs.FirstOrDefault(o => o.Bounds.Left == 0 && o.Bounds.Top == 0) ?? outputs[0];
            return Region(primary, primary.Bounds, "primary display");
        }
        catch (Exception ex) when (ex is COMException or DllNotFoundException or EntryPointNotFoundException
                                       or InvalidCastException)
        {
            return null;
        }
    }

    /// <summary>
    /// The area relative to its display, kept to the middle screen of a triple-screen setup, cropped to what the
    /// encoder takes and to even sides.
    /// </summary>
    private static CaptureRegion Region(OutputInfo output, RECT area, string what)
    {
        // CaptureCrop.For returns an offset and a size within the area, plus a note for the label.
        // The offset is added to the area's position relative to its display. For example, a
        // display at Left 1920, an area at Left 2000 and a crop X of 0 give x = 80.
        var crop = CaptureCrop.For(area.Right - area.Left, area.Bottom - area.Top, out var note);
        var x = area.Left - output.Bounds.Left + crop.X;
        var y = area.Top - output.Bounds.Top + crop.Y;
        var (width, height) = (crop.Width, crop.Height);
        return new CaptureRegion(output.Adapter, output.Output, x, y, width, height, $"{what}{note} ({width}x{height})");
    }

    /// <summary>
    /// The caller only passes a window whose centre lies inside b, so the result there is never
    /// empty.
    /// </summary>
    private static RECT Intersect(RECT a, RECT b)
    {
        return new RECT
        {
            Left = Math.Max(a.Left, b.Left),
            Top = Math.Max(a.Top, b.Top),
            Right = Math.Min(a.Right, b.Right),
            Bottom = Math.Min(a.Bottom, b.Bottom),
        };
    }

    /// <summary>
    /// The screen rectangle of the client area of the first visible, not minimised main window of the process.
    /// </summary>
    private static RECT? GameWindow(string processName)
    {
        foreach (var process in Process.GetProcessesByName(processName))
        {
            // Every Process returned is disposed, including those skipped or passed over after a
            // match.
            using var owned = process;
            nint handle;
            try
            {
                handle = process.MainWindowHandle;
            }
            catch (Exception)
            {
                // Reading the handle can throw, for example when the process has exited, and that
                // process is then skipped.
                continue;
            }

            if (handle != IntPtr.Zero && !IsIconic(handle) && GetClientRect(handle, out var client))
            {
                // The origin starts at the client area's top-left corner (0,0) and is converted to
                // screen coordinates.
                var origin = default(POINT);
                if (ClientToScreen(handle, ref origin))
                {
                    return new RECT
                    {
                        Left = origin.X,
                        Top = origin.Y,
                        Right = origin.X + client.Right,
                        Bottom = origin.Y + client.Bottom,
                    };
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Makes window and display sizes come back in real pixels rather than scaled ones.
    /// </summary>
    public static void UsePhysicalPixels()
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        // Only a missing library or entry point is caught here; the call's result is not read.
        try
        {
            // DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2
            SetProcessDpiAwarenessContext(new IntPtr(-4));
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
        }
    }

    [SupportedOSPlatform("windows")]
    private static List<OutputInfo> EnumerateOutputs()
    {
        var outputs = new List<OutputInfo>();
        // The interface ID comes from the Guid attribute on IDXGIFactory1.
        var iid = typeof(IDXGIFactory1).GUID;
        if (CreateDXGIFactory1(ref iid, out var factory) < 0 || factory == null)
        {
            return outputs;
        }

        try
        {
            // Indices are walked upward until DXGI returns a failure HRESULT, which marks the end
            // of the list.
            for (uint adapterIndex = 0; ; adapterIndex++)
            {
                if (factory.EnumAdapters1(adapterIndex, out var adapter) < 0 || adapter == null)
                {
                    break;
                }

                for (uint outputIndex = 0; ; outputIndex++)
                {
                    if (adapter.EnumOutputs(outputIndex, out var output) < 0 || output == null)
                    {
                        break;
                    }

                    if (output.GetDesc(out var desc) >= 0 && desc.AttachedToDesktop != 0)
                    {
                        // Adapter and output indices are kept so the chosen display can be found
                        // again by position. DesktopCoordinates share the window rectangles'
                        // coordinate space.
                        outputs.Add(new OutputInfo((int)adapterIndex, (int)outputIndex, desc.DesktopCoordinates));
                    }

                    Marshal.ReleaseComObject(output);
                }

                Marshal.ReleaseComObject(adapter);
            }
        }
        finally
        {
            // The factory is released even if enumerating throws part way through.
            Marshal.ReleaseComObject(factory);
        }

        return outputs;
    }

    private sealed record OutputInfo(int Adapter, int Output, RECT Bounds);

    /// <summary>
    /// The layout must match the native struct: the name is 32 wide characters, which is why
    /// CharSet.Unicode is set.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DXGI_OUTPUT_DESC
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string DeviceName;

        public RECT DesktopCoordinates;

        /// <summary>
        /// A Win32 BOOL, so any nonzero value means attached.
        /// </summary>
        public int AttachedToDesktop;

        public int Rotation;

        public nint Monitor;
    }

    /// <summary>
    /// The placeholder methods fill the earlier vtable slots in order, so EnumOutputs lands in the
    /// right slot. They must not be called, reordered or removed.
    /// </summary>
    [ComImport]
    [Guid("29038f61-3839-4626-91fd-086879011a05")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IDXGIAdapter1
    {
        void SetPrivateData();

        void SetPrivateDataInterface();

        void GetPrivateData();

        void GetParent();

        [PreserveSig]
        int EnumOutputs(uint index, [MarshalAs(UnmanagedType.Interface)] out IDXGIOutput? output);
    }

    /// <summary>
    /// Nine placeholders come before EnumAdapters1 so its slot matches the native factory's vtable.
    /// </summary>
    [ComImport]
    [Guid("770aae78-f26f-4dba-a829-253c83d1b387")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IDXGIFactory1
    {
        void SetPrivateData();

        void SetPrivateDataInterface();

        void GetPrivateData();

        void GetParent();

        void EnumAdapters();

        void MakeWindowAssociation();

        void GetWindowAssociation();

        void CreateSwapChain();

        void CreateSoftwareAdapter();

        [PreserveSig]
        int EnumAdapters1(uint index, [MarshalAs(UnmanagedType.Interface)] out IDXGIAdapter1? adapter);
    }

    /// <summary>
    /// GetDesc follows four placeholders, matching its position in the native vtable.
    /// </summary>
    [ComImport]
    [Guid("ae02eedb-c735-4690-8d52-5a8dc20213aa")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IDXGIOutput
    {
        void SetPrivateData();

        void SetPrivateDataInterface();

        void GetPrivateData();

        void GetParent();

        [PreserveSig]
        int GetDesc(out DXGI_OUTPUT_DESC desc);
    }

    private struct POINT
    {
        public int X;

        public int Y;
    }

    /// <summary>
    /// Matches the Win32 RECT layout; Right and Bottom are exclusive edges.
    /// </summary>
    private struct RECT
    {
        public int Left;

        public int Top;

        public int Right;

        public int Bottom;
    }
}
