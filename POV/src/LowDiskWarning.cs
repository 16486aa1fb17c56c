using System.IO;
namespace POV;

/// <summary>
/// Decides when the free space on the clips drive is worth a warning. Below 10 GB is low, below
/// 2 GB critical. The same level is said again only after an hour, so every saved clip doesn't
/// repeat it; a drop to critical is said at once, and freeing space starts over.
/// </summary>
public sealed class LowDiskWarning
{
    public enum Level { None, Low, Critical }

    public const long LowBytes = 10L * 1024 * 1024 * 1024;
    public const long CriticalBytes = 2L * 1024 * 1024 * 1024;
    static readonly TimeSpan Again = TimeSpan.FromHours(1);

    Level lastLevel = Level.None;
    DateTime lastSaid;

    /// <summary>The level to warn about now, or None when nothing needs saying.</summary>
    public Level Check(long freeBytes, DateTime nowUtc)
    {
        var level = freeBytes < CriticalBytes ? Level.Critical : freeBytes < LowBytes ? Level.Low : Level.None;
        lock (this)
        {
            if (level == Level.None)
            {
                lastLevel = Level.None;
                return Level.None;
            }
            // Worse than last time, or the same after the quiet hour.
            if (level > lastLevel || nowUtc - lastSaid >= Again)
            {
                lastLevel = level;
                lastSaid = nowUtc;
                return level;
            }
            return Level.None;
        }
    }
}
