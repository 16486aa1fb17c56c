using System.Runtime.InteropServices;

namespace POV;

/// Windows scheduling levers for POV's own processes: opting out of power throttling
/// (efficiency mode and timer-resolution coalescing), lowering a helper's CPU and I/O
/// priority, and registering for a restart after a crash or update.
public static class ProcessTuning
{
    const int ProcessPowerThrottling = 0x4;            // PROCESS_INFORMATION_CLASS.ProcessPowerThrottlingState
    const uint PROCESS_POWER_THROTTLING_EXECUTION_SPEED = 0x1;
    const uint PROCESS_POWER_THROTTLING_IGNORE_TIMER_RESOLUTION = 0x4;
    const int ProcessIoPriority = 0x21;                // PROCESS_INFORMATION_CLASS.ProcessIoPriority (ntdll)
    const int IoPriorityLow = 1;

    const int RESTART_NO_PATCH = 0x4;
    const int RESTART_NO_REBOOT = 0x8;

    /// Turns power throttling off for execution speed and timer resolution; if Windows
    /// refuses the pair, for execution speed alone.
    public static void KeepFullSpeed(nint process)
    {
        if (!Throttle(process, PROCESS_POWER_THROTTLING_EXECUTION_SPEED | PROCESS_POWER_THROTTLING_IGNORE_TIMER_RESOLUTION))
            Throttle(process, PROCESS_POWER_THROTTLING_EXECUTION_SPEED);
    }

    public static void KeepFullSpeed(System.Diagnostics.Process process)
    {
        // Handle throws for a process that has exited or cannot be opened; tuning is then skipped.
        try { KeepFullSpeed(process.Handle); }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception) { }
    }

    /// A helper process whose work is not time-critical: lower CPU and I/O priority.
    public static void Background(System.Diagnostics.Process process)
    {
        try
        {
            // An exited process throws here, before the ntdll call is reached.
            process.PriorityClass = System.Diagnostics.ProcessPriorityClass.BelowNormal;
            var low = IoPriorityLow;
            // 4 bytes: the size of the int priority value.
            NtSetInformationProcess(process.Handle, ProcessIoPriority, ref low, 4);
        }
        // HasExited, or a process that is gone before it could be tuned.
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception) { }
    }

    /// After a crash, Windows relaunches the app in the background, without opening a window.
    public static void RestartAfterCrash()
    {
        // The flags rule out relaunching after an update install or a system reboot. Windows also
        // relaunches only a process that ran at least 60 seconds.
        try { RegisterApplicationRestart("--background", RESTART_NO_PATCH | RESTART_NO_REBOOT); }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { }
    }

    /// Returns false on the *known* refusals and throws nothing — older Windows has no such
    /// class, and a tuning that bricks the app on those would be worse than the old behaviour.
    static bool Throttle(nint process, uint flags)
    {
        // ControlMask selects which throttling kinds this call governs. A zero bit in StateMask
        // switches each of them off.
        var state = new PROCESS_POWER_THROTTLING_STATE
        {
            Version = 1,
            ControlMask = flags,
            StateMask = 0      // not 'on': off is the whole point
        };
        // A false return means Windows refused this class or these flags. KeepFullSpeed uses it to
        // retry with execution speed alone.
        try { return SetProcessInformation(process, ProcessPowerThrottling, ref state, Marshal.SizeOf<PROCESS_POWER_THROTTLING_STATE>()); }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { return false; }
    }

    /// <summary>
    /// Sequential layout of three uints matches the native struct, so Marshal.SizeOf gives 12
    /// bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct PROCESS_POWER_THROTTLING_STATE
    {
        public uint Version;
        public uint ControlMask;
        public uint StateMask;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool SetProcessInformation(nint process, int infoClass, ref PROCESS_POWER_THROTTLING_STATE info, int size);

    /// A separate information class, not SetProcessInformation's.
    [DllImport("ntdll.dll")]
    static extern int NtSetInformationProcess(nint process, int infoClass, ref int info, int size);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    static extern int RegisterApplicationRestart(string commandLine, int flags);
}
