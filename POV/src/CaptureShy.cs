using System.Runtime.InteropServices;

namespace POV;

/// <summary>Keeps POV off its own recordings: a window with display-affinity
/// WDA_EXCLUDEFROMCAPTURE is skipped by screen-capture APIs but keeps rendering
/// normally for the person sitting at the machine.</summary>
public static class CaptureShy
{
    // WDA_EXCLUDEFROMCAPTURE (0x11): the window is left out of screen captures.
    private const uint WDA_EXCLUDEFROMCAPTURE = 0x00000011;
    private const int QUNS_RUNNING_D3D_FULL_SCREEN = 3;
    private const int QUNS_PRESENTATION_MODE = 4;

    /// <summary>
    /// A nonzero return from the API means success and marshals to true. A zero hwnd never reaches
    /// this call.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool SetWindowDisplayAffinity(IntPtr hwnd, uint affinity);

    [DllImport("shell32.dll")]
    private static extern int SHQueryUserNotificationState(out int state);

    /// <summary>Flags <paramref name="hwnd"/> as invisible to screen capture.
    /// Returns whether it took.</summary>
    public static bool HideFromCapture(IntPtr hwnd) =>
        hwnd != IntPtr.Zero && SetWindowDisplayAffinity(hwnd, WDA_EXCLUDEFROMCAPTURE);
}
