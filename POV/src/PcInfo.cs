using System.IO;
using System.Runtime.InteropServices;

namespace POV;

/// <summary>
/// What the quality choice and the encoder checks need to know about this PC: its screens (in
/// the order Windows lists them, the same indexes MonitorIndex counts), their adapters and
/// refresh rates, its memory, its processor threads and whether it runs on battery.
/// </summary>
public static class PcInfo
{
    /// <summary>Physical memory, or the limit this process lives under if that is smaller.</summary>
    public static long TotalMemoryBytes => GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;

    /// <summary>The facts for the screen being recorded (the primary one when the index is out of range).</summary>
    public static PcFacts Facts(int monitorIndex, bool gpuEncoder)
    {
        var displays = Displays();
        var screen = monitorIndex >= 0 && monitorIndex < displays.Count
            ? displays[monitorIndex]
            : displays.FirstOrDefault(d => d.Primary) ?? displays.FirstOrDefault();
        // With no screen to read (no Windows, or a session without one), a plain 1080p 60 Hz
        // screen is assumed, the commonest there is.
        return new PcFacts(screen?.Adapter ?? "", screen?.Width ?? 1920, screen?.Height ?? 1080,
            screen?.RefreshHz ?? 60, Environment.ProcessorCount, OnBattery(), gpuEncoder);
    }

    /// <summary>
    /// Windows reports 59.94 Hz as 59 and 143.9 Hz as 143, and 0 or 1 for "the hardware's
    /// default". This gives the rate the screen is sold as: 59 → 60, 143 → 144, 0 → 60.
    /// </summary>
    public static int NominalHz(int refreshHz)
    {
        if (refreshHz <= 1) return 60;
        int[] nominal = [24, 25, 30, 48, 50, 60, 72, 75, 85, 90, 100, 120, 144, 165, 170, 175, 180, 200, 240, 280, 300, 360, 480, 500, 540];
        foreach (var hz in nominal)
            if (Math.Abs(hz - refreshHz) <= 1) return hz;
        return refreshHz;
    }

    /// <summary>The screens attached to the desktop, in Windows' order; empty off Windows.</summary>
    public static List<DisplayInfo> Displays()
    {
        var list = new List<DisplayInfo>();
        if (!OperatingSystem.IsWindows()) return list;
        var adapter = new DISPLAY_DEVICE { cb = Marshal.SizeOf<DISPLAY_DEVICE>() };
        for (uint i = 0; EnumDisplayDevices(null, i, ref adapter, 0); i++, adapter.cb = Marshal.SizeOf<DISPLAY_DEVICE>())
        {
            // Outputs with no screen on them are listed too; only attached ones count.
            if ((adapter.StateFlags & DISPLAY_DEVICE_ATTACHED_TO_DESKTOP) == 0) continue;
            var mode = new DEVMODE { dmSize = (short)Marshal.SizeOf<DEVMODE>() };
            if (!EnumDisplaySettings(adapter.DeviceName, ENUM_CURRENT_SETTINGS, ref mode)) continue;
            list.Add(new DisplayInfo(adapter.DeviceName, adapter.DeviceString, mode.dmPelsWidth, mode.dmPelsHeight,
                mode.dmDisplayFrequency, (adapter.StateFlags & DISPLAY_DEVICE_PRIMARY_DEVICE) != 0));
        }
        return list;
    }

    static bool OnBattery() =>
        OperatingSystem.IsWindows() && GetSystemPowerStatus(out var status) && status.ACLineStatus == 0;

    const int ENUM_CURRENT_SETTINGS = -1;
    const int DISPLAY_DEVICE_ATTACHED_TO_DESKTOP = 0x1, DISPLAY_DEVICE_PRIMARY_DEVICE = 0x4;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct DISPLAY_DEVICE
    {
        public int cb;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceString;
        public int StateFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceID;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceKey;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct DEVMODE
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmDeviceName;
        public short dmSpecVersion, dmDriverVersion, dmSize, dmDriverExtra;
        public int dmFields;
        public int dmPositionX, dmPositionY, dmDisplayOrientation, dmDisplayFixedOutput;
        public short dmColor, dmDuplex, dmYResolution, dmTTOption, dmCollate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmFormName;
        public short dmLogPixels;
        public int dmBitsPerPel, dmPelsWidth, dmPelsHeight, dmDisplayFlags, dmDisplayFrequency;
        public int dmICMMethod, dmICMIntent, dmMediaType, dmDitherType, dmReserved1, dmReserved2, dmPanningWidth, dmPanningHeight;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct SYSTEM_POWER_STATUS
    {
        public byte ACLineStatus, BatteryFlag, BatteryLifePercent, SystemStatusFlag;
        public int BatteryLifeTime, BatteryFullLifeTime;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern bool EnumDisplayDevices(string? device, uint index, ref DISPLAY_DEVICE info, uint flags);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern bool EnumDisplaySettings(string device, int mode, ref DEVMODE info);

    [DllImport("kernel32.dll")]
    static extern bool GetSystemPowerStatus(out SYSTEM_POWER_STATUS status);
}
