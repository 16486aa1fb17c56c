using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace POV;

/// <summary>What a take records: the screen (the monitor under the detected game's window, else
/// the configured one), the game window itself, or a console's network source.</summary>
public sealed record CaptureTarget(int MonitorIndex, GameInfo? Game,
                                   CaptureDevice? Device = null, bool ViaScreen = false)
{
    /// <summary>The plain screen; a console's network source comes instead from <see cref="ForDevice"/>.</summary>
    public static CaptureTarget Monitor(int index) => new(index, null);

    /// <summary>A detected game: its window's monitor, its window for the capture.</summary>
    public static CaptureTarget ForGame(GameInfo game, int fallbackMonitor) => new(fallbackMonitor, game);

    /// <summary>A console's network source (see <see cref="CaptureDevice"/>).</summary>
    public static CaptureTarget ForDevice(CaptureDevice device, int fallbackMonitor) => new(fallbackMonitor, null, device);

    public bool IsGame => Game != null;

    public bool IsDevice => Device != null;

    /// <summary>True when both targets are the same console source, whatever game it reports.</summary>
    public bool SameDevice(CaptureTarget other) =>
        Device != null && other.Device != null && (Device with { Game = "" }) == (other.Device with { Game = "" });

    // --- DDA/GFX monitor badge ------------------------------------------------------------
    [DllImport("user32.dll", EntryPoint = "MonitorFromPoint")]
    private static extern nint MonitorFromPoint(POINT pt, uint flags);

    [DllImport("dxgi.dll", EntryPoint = "CreateDXGIFactory1")]
    private static extern int CreateDXGIFactory1(in Guid riid, out IDXGIFactory1 factory);

    [StructLayout(LayoutKind.Sequential)]
    private struct POINT { public int X, Y; }

    /// <summary>True when Windows' own capture can leave out the capture border (build 20348 and later).</summary>
    public static bool GraphicsCaptureWithoutBorder { get; } = Environment.OSVersion.Version.Build >= 20348;

    /// <summary>Set once monitor capture through gfxcapture has failed; later takes use ddagrab instead.</summary>
    public static bool MonitorGraphicsCaptureFailed { get; set; }

    /// <summary>The "capture" command: "" auto, "dda" or "gfx". Not saved.</summary>
    public static string MonitorMethodOverride { get; set; }

    /// <summary>"dda"/"gfx" — the method a take records the monitor with right now.</summary>
    public static string CurrentMonitorMethod(CaptureTarget target, Settings s) =>
        target.Build(s).source.StartsWith("gfxcapture", StringComparison.Ordinal) ? "gfx" : "dda";

    /// <summary>What the target is called: the console's reported game, the game's name, or the desktop.</summary>
    public string Label => Device != null
        ? (string.IsNullOrWhiteSpace(Device.Game) ? "Console" : Device.Game)
        : Game?.DisplayName ?? "Desktop";

    /// <summary>The ffmpeg source recording it, the filter chain to append after the overlay, and
    /// whether that chain downloads the frames from the GPU. A game not forced through the screen
    /// records its own window through Windows' capture; otherwise the monitor is recorded by the
    /// override, else by Windows' capture when the desktop duplication output is missing or
    /// rotated or a resize is wanted, else by ddagrab.</summary>
    public (string source, string? afterOverlay, bool forceFilterDownload) Build(Settings s)
    {
        // A zero target width means no resize was asked for; every branch then leaves the frames
        // at their captured size and adds no scaling filter.
        var (ow, oh) = s.TargetSize;
        int showCursor = s.ShowCursor ? 1 : 0;
        // A game window is recorded directly only where Windows' capture can leave out its border;
        // a take forced through the screen skips this and records the window's monitor instead.
        if (Game != null && GraphicsCaptureWithoutBorder && !ViaScreen)
        {
            var sized = ow == 0 ? "width=-2:height=-2" : $"width={ow}:height={oh}:resize_mode=scale_aspect";
            return ($"gfxcapture=hwnd={Game.Window.ToInt64()}:max_framerate={s.Fps}:{sized}" +
                    $":capture_cursor={showCursor}", null, false);
        }
        // For a game, the monitor under its window wins over the configured index, so a game moved
        // to another screen is still recorded.
        var monitorIndex = Game == null ? MonitorIndex : MonitorOf(Game.Window, MonitorIndex);
        var output = DesktopDuplicationOutput(monitorIndex);
        // The "gfx" override ignores MonitorGraphicsCaptureFailed, so it still tries Windows'
        // capture after an earlier failure; a zero handle means no monitor was found.
        if (MonitorMethodOverride == "gfx" && GraphicsCaptureWithoutBorder &&
            MonitorHandle(monitorIndex) is { } overrideHandle && overrideHandle != 0)
        {
            var overrideSized = ow == 0 ? "" : $":width={ow}:height={oh}:resize_mode=scale_aspect";
            return ($"gfxcapture=hmonitor={overrideHandle}:max_framerate={s.Fps}{overrideSized}" +
                    $":capture_cursor={showCursor}", null, false);
        }
        // The "dda" override applies only to an existing, unrotated duplication output; otherwise
        // the automatic choice below decides.
        if (MonitorMethodOverride == "dda" && output is { rotated: false })
        {
            var overrideSource = $"ddagrab=output_idx={output.Value.index}:framerate={s.Fps}:draw_mouse={showCursor}";
            return ow == 0
                ? (overrideSource, null, false)
                : (overrideSource, $"hwdownload,format=bgra,scale={ow}:{oh}:force_original_aspect_ratio=decrease:flags=bilinear," +
                                $"pad={ow}:{oh}:(ow-iw)/2:(oh-ih)/2", true);
        }
        // A missing or rotated duplication output goes to Windows' capture when it can.
        if (output == null || output.Value.rotated)
        {
            if (GraphicsCaptureWithoutBorder && !MonitorGraphicsCaptureFailed && MonitorHandle(monitorIndex) is { } handle && handle != 0)
            {
                var sized = ow == 0 ? "" : $":width={ow}:height={oh}:resize_mode=scale_aspect";
                return ($"gfxcapture=hmonitor={handle}:max_framerate={s.Fps}{sized}:capture_cursor={showCursor}",
                        null, false);
            }
        }
        // With no duplication output found, the screen index is passed to ddagrab as the output
        // index.
        var ddaSource = $"ddagrab=output_idx={output?.index ?? monitorIndex}:framerate={s.Fps}:draw_mouse={showCursor}";
        if (ow == 0)
            return (ddaSource, null, false);
        // When a resize is wanted, Windows' capture scales by itself, which avoids the GPU
        // download the ddagrab chain below needs.
        if (GraphicsCaptureWithoutBorder && !MonitorGraphicsCaptureFailed && MonitorHandle(monitorIndex) is { } drawnHandle && drawnHandle != 0)
            return ($"gfxcapture=hmonitor={drawnHandle}:max_framerate={s.Fps}:width={ow}:height={oh}" +
                    $":resize_mode=scale_aspect:capture_cursor={showCursor}", null, false);
        // Fits inside the target and pads to centre: 1920x1200 into 1920x1080 scales to 1728x1080
        // and pads 96 columns on each side.
        return (ddaSource, $"hwdownload,format=bgra,scale={ow}:{oh}:force_original_aspect_ratio=decrease:flags=bilinear," +
                           $"pad={ow}:{oh}:(ow-iw)/2:(oh-ih)/2", true);
    }

    /// <summary>
    /// Window capture uses "hwnd=", so this matches only capture of a whole monitor.
    /// </summary>
    public static bool IsMonitorGraphicsCapture(string source) => source.StartsWith("gfxcapture=hmonitor=", StringComparison.Ordinal);

    /// <summary>The index of the screen showing <paramref name="window"/>, else <paramref name="fallback"/>.</summary>
    public static int MonitorOf(nint window, int fallback)
    {
        var screen = System.Windows.Forms.Screen.FromHandle(window);
        // IndexOf gives -1 when the screen isn't in AllScreens, which falls back to the given
        // index.
        int index = Array.IndexOf(System.Windows.Forms.Screen.AllScreens, screen);
        return index < 0 ? fallback : index;
    }

    /// <summary>The HMONITOR of screen <paramref name="index"/>, for gfxcapture=hmonitor=.</summary>
    public static long? MonitorHandle(int index)
    {
        var screens = System.Windows.Forms.Screen.AllScreens;
        if (index < 0 || index >= screens.Length) return null;
        var bounds = screens[index].Bounds;
        // Flag 0 is MONITOR_DEFAULTTONULL: a centre point on no monitor yields 0, which callers
        // treat as no handle.
        return MonitorFromPoint(new POINT { X = bounds.Left + bounds.Width / 2, Y = bounds.Top + bounds.Height / 2 }, 0).ToInt64();
    }

    /// <summary>The DXGI output of the first adapter serving screen <paramref name="screen"/>'s
    /// HMONITOR, and whether it is rotated.</summary>
    public static (int index, bool rotated)? DesktopDuplicationOutput(int screen)
    {
        // Without a valid HMONITOR nothing can be matched against the outputs' descriptions.
        if (MonitorHandle(screen) is not { } handle || handle == 0) return null;
        try
        {
            int hr = CreateDXGIFactory1(typeof(IDXGIFactory1).GUID, out var factory);
            if (hr != 0) return null;
            try
            {
                // Only adapter 0 is searched; a monitor attached to another adapter yields null.
                if (factory.EnumAdapters1(0, out var adapter) != 0) return null;
                try
                {
                    for (uint oi = 0; ; oi++)
                    {
                        // A nonzero result means the index is past the last output, which ends the
                        // search.
                        if (adapter.EnumOutputs(oi, out var output) != 0) break;
                        try
                        {
                            // DXGI rotation 0 is unspecified and 1 is identity; 2 and above are
                            // turned by 90, 180 or 270 degrees.
                            if (output.GetDesc(out var desc) == 0 && desc.Monitor.ToInt64() == handle)
                                return ((int)oi, desc.Rotation >= 2);
                        }
                        finally { Marshal.ReleaseComObject(output); }
                    }
                }
                finally { Marshal.ReleaseComObject(adapter); }
            }
            finally { Marshal.ReleaseComObject(factory); }
        }
        catch (Exception ex) when (ex is COMException or DllNotFoundException or EntryPointNotFoundException or InvalidCastException) { }
        // Reached when no output of the first adapter shows this monitor, or a DXGI or marshalling
        // call failed.
        return null;
    }

    /// <summary>The still-frame twin of <see cref="Build"/>: the game's window through Windows'
    /// capture, else the monitor by HMONITOR, else by index; ddagrab where Windows' capture would
    /// draw a border.</summary>
    public string ScreenshotSource(Settings s)
    {
        int showCursor = s.ShowCursor ? 1 : 0;
        int screen = Game == null ? MonitorIndex : MonitorOf(Game.Window, MonitorIndex);
        // Where Windows' capture would draw a border, still frames use desktop duplication.
        if (!GraphicsCaptureWithoutBorder)
            return $"ddagrab=output_idx={(DesktopDuplicationOutput(screen) is { } output ? output.index : screen)}:draw_mouse={showCursor}";
        if (Game != null)
            return $"gfxcapture=hwnd={(long)Game.Window}:width=-2:height=-2:capture_cursor={showCursor}";
        if (MonitorHandle(screen) is { } handle && handle != 0)
            return $"gfxcapture=hmonitor={handle}:width=-2:height=-2:capture_cursor={showCursor}";
        // Here Game is null, so MonitorIndex is the same screen the HMONITOR lookup above failed
        // for.
        return $"gfxcapture=monitor_idx={MonitorIndex}:capture_cursor={showCursor}";
    }

    /// <summary>
    /// Field order and sizes must match the native DXGI_OUTPUT_DESC, since GetDesc fills it by
    /// layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DXGI_OUTPUT_DESC
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string DeviceName;
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
        public int AttachedToDesktop;
        public int Rotation;
        public nint Monitor;
    }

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
        int EnumOutputs(uint index, out IDXGIOutput output);
    }

    [ComImport]
    [Guid("770aae78-f26f-4dba-a829-253c83d1b387")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IDXGIFactory1
    {
        /// <summary>
        /// IDXGIFactory's methods come before EnumAdapters1, so all must stay listed in this order.
        /// </summary>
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
        int EnumAdapters1(uint index, out IDXGIAdapter1 adapter);
    }

    [ComImport]
    [Guid("ae02eedb-c735-4690-8d52-5a8dc20213aa")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IDXGIOutput
    {
        /// <summary>
        /// Same slot-order rule as the other interfaces: GetDesc must stay the fifth declared
        /// method.
        /// </summary>
        void SetPrivateData();
        void SetPrivateDataInterface();
        void GetPrivateData();
        void GetParent();
        [PreserveSig]
        int GetDesc(out DXGI_OUTPUT_DESC desc);
    }
}
