/*
 * Record of a running game's process id, executable path, name and window.
 */
using System.IO;

namespace POV;

/// <summary>The game being played.</summary>
public sealed record GameInfo(int ProcessId, string ExePath, string DisplayName, nint Window)
{
    public string ExeName => Path.GetFileName(ExePath);
}
