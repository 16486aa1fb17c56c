using System.Windows;
using Microsoft.Win32;

namespace POV;

/// <summary>
/// Keeps POV in Windows' per-user Run list when "Start with Windows" is on.
/// </summary>
public static class StartupRegistration
{
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    const string ValueName = "POV";

    /// <summary>Brings the Run entry in line with the setting. Called at launch and on every change.</summary>
    public static void Apply(bool enabled)
    {
        using RegistryKey? key = Registry.CurrentUser.OpenSubKey(RunKey, writable: true);
        // With no Run key, nothing is written or removed.
        if (key is null) return;
        // Quoting keeps a path with spaces as one argument. Without a known process path, the
        // entry is removed even when enabled.
        if (enabled && Environment.ProcessPath is not null)
            key.SetValue(ValueName, $"\"{Environment.ProcessPath}\" --background");
        else key.DeleteValue(ValueName, throwOnMissingValue: false);
    }
}
