using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;

namespace POV;

/// <summary>
/// Where the replay buffer lives: in memory, or in a file on one of the fixed drives
/// (<c>X:\.pov-replay\&lt;user&gt;\buffer.povreplay</c>, its journal beside it), and how big each
/// has to be for the seconds kept.
/// </summary>
public static class ReplayStore
{
    public const string FileName = "buffer.povreplay";
    const string RootName = ".pov-replay";
    const long MiB = 1 << 20, GiB = 1L << 30;
    /// <summary>The estimates count each audio track at this rate (the settings' default).</summary>
    const int AudioKbps = 192;

    /// <summary>The replay folder on the drive <paramref name="root"/>, one per Windows user.</summary>
    public static string FolderOn(string root) => Path.Combine(root, RootName, SafeUser);

    static string SafeUser
    {
        get
        {
            var name = string.Concat(Environment.UserName.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)).Trim();
            return name.Length > 0 ? name : "user";
        }
    }

    /// <summary>Bytes a second of recording takes, the container's overhead included.</summary>
    static double BytesPerSecond(int mbps, int tracks) =>
        (Math.Max(1, mbps) * 125_000d + Math.Max(1, tracks) * AudioKbps * 125d) * 1.05;

    /// <summary>What the ring holds in memory for <paramref name="seconds"/>: two more chunks than
    /// the seconds ask for, plus the part-filled 64 KiB block each chunk ends in.</summary>
    public static long RamEstimate(int seconds, int mbps, int tracks)
    {
        long chunks = seconds / 2 + 3;
        return (long)((seconds + 4) * BytesPerSecond(mbps, tracks)) + chunks * BlockBuffer.BlockSize;
    }

    /// <summary>The replay file's size: the seconds kept and a few chunks to spare, at the peak rate
    /// the encoder may reach (one and a half times the average), in whole 64 MiB, at least 256 MiB.</summary>
    public static long FileBytes(int seconds, int mbps, int tracks)
    {
        long bytes = (long)((seconds + 6) * BytesPerSecond(mbps, tracks) * 1.5);
        long unit = 64 * MiB;
        return Math.Max(256 * MiB, (bytes + unit - 1) / unit * unit);
    }

    /// <summary>The most the replay may hold in memory: what it needs, but never more than a quarter
    /// of the PC's memory (when that is known).</summary>
    public static long RamCap(long ramBytes, long totalMemory) =>
        totalMemory > 0 ? Math.Max(64 * MiB, Math.Min(ramBytes, totalMemory / 4)) : ramBytes;

    /// <summary>How many seconds fit under the memory cap at this rate.</summary>
    public static int SecondsThatFitInRam(int mbps, int tracks, long totalMemory)
    {
        if (totalMemory <= 0) return int.MaxValue;
        long cap = RamCap(long.MaxValue, totalMemory);
        // The inverse of RamEstimate, the per-chunk block slack folded into the rate.
        double perSecond = BytesPerSecond(mbps, tracks) + BlockBuffer.BlockSize / 2d;
        return (int)Math.Max(0, Math.Min(int.MaxValue, (cap - 3L * BlockBuffer.BlockSize) / perSecond - 4));
    }

    /// <summary>"512 MB", "1.5 GB".</summary>
    public static string Size(long bytes) => bytes < GiB
        ? $"{Math.Max(0, bytes) / (double)MiB:0} MB"
        : $"{bytes / (double)GiB:0.#} GB";

    /// <summary>The size of a replay file already at <paramref name="file"/> (0 when there is none):
    /// it is reused, so its space counts as free for it.</summary>
    public static long ExistingFile(string file)
    {
        try { return File.Exists(file) ? new FileInfo(file).Length : 0; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return 0; }
    }

    /// <summary>Room a drive keeps after the replay file: 2 GiB or 5 % of it, whichever is more.</summary>
    static long Reserve(DriveFacts d) => Math.Max(2 * GiB, d.Total / 20);

    static bool Fits(DriveFacts d, long fileBytes, Func<string, long> existing) =>
        d.Fixed && d.Free + existing(Path.Combine(FolderOn(d.Root), FileName)) - fileBytes >= Reserve(d);

    /// <summary>
    /// Decides where the replay goes. <paramref name="storage"/> "ram" keeps it in memory; "disk" puts
    /// it on the chosen drive, or on the best other drive with room; "auto" puts it on the chosen drive
    /// or an SSD with room, else in memory (a hard drive only when memory can't hold it).
    /// </summary>
    public static ReplayPlace Choose(string storage, string drive, IReadOnlyList<DriveFacts> drives,
        long fileBytes, long ramBytes, long totalMemory, Func<string, long> existingFile)
    {
        long cap = RamCap(ramBytes, totalMemory);
        ReplayPlace InRam(string? reason) => new(false, null!, null!, fileBytes, cap, reason!);
        ReplayPlace OnDisk(DriveFacts d, string? reason) => new(true, null!, d.Root, fileBytes, cap, reason!);
        if (storage == "ram") return InRam(null);

        var room = drives.Where(d => Fits(d, fileBytes, existingFile))
            // SSDs first, then a drive Windows isn't on, then the most free space.
            .OrderByDescending(d => d.Ssd == true).ThenBy(d => d.IsSystem).ThenByDescending(d => d.Free)
            .ToList();
        var picked = string.IsNullOrEmpty(drive) ? null
            : drives.FirstOrDefault(d => d.Root.Equals(drive, StringComparison.OrdinalIgnoreCase));
        if (picked != null && room.Contains(picked)) return OnDisk(picked, null);
        // Said only when a drive was picked and it can't take the file.
        string? Moved(DriveFacts? to) => picked == null ? null : to != null
            ? Loc.F("replaystore.0.doesn.t.have.1.free.so", picked.Root.TrimEnd('\\'), Size(fileBytes), to.Root.TrimEnd('\\'))
            : Loc.F("replaystore.0.doesn.t.have.1.free.memory", picked.Root.TrimEnd('\\'), Size(fileBytes));

        if (storage == "disk")
            return room.Count > 0 ? OnDisk(room[0], Moved(room[0]))
                : InRam(Loc.F("replaystore.no.drive.has.0.free.for", Size(fileBytes)));

        // auto
        var ssd = room.FirstOrDefault(d => d.Ssd == true);
        if (ssd != null) return OnDisk(ssd, Moved(ssd));
        // Without an SSD, memory is the better place, unless it can't hold the replay.
        if (ramBytes <= cap || room.Count == 0) return InRam(Moved(null));
        return OnDisk(room[0], Moved(room[0]));
    }

    /// <summary>The drives the replay file could go on: their type, format, space and role.
    /// <paramref name="all"/> false leaves out drives that aren't fixed.</summary>
    public static List<DriveFacts> Drives(string clipsFolder, bool all = true)
    {
        string? system = null, clips = null;
        try { system = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows)); }
        catch (ArgumentException) { }
        try { clips = Path.GetPathRoot(Path.GetFullPath(clipsFolder)); }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException) { }
        var result = new List<DriveFacts>();
        foreach (var d in DriveInfo.GetDrives())
        {
            try
            {
                if (!d.IsReady) continue;
                bool isFixed = d.DriveType == DriveType.Fixed;
                if (!all && !isFixed) continue;
                result.Add(new DriveFacts(d.Name, isFixed, isFixed ? Ssd(d.Name) : null, d.DriveFormat,
                    d.AvailableFreeSpace, d.TotalSize,
                    string.Equals(d.Name, system, StringComparison.OrdinalIgnoreCase),
                    string.Equals(d.Name, clips, StringComparison.OrdinalIgnoreCase)));
            }
            // A drive that goes away while it's read is just left out.
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
        return result;
    }

    /// <summary>Makes the replay folder on <paramref name="drive"/> (readable by this user alone) and
    /// returns the replay file's path in it.</summary>
    public static string Prepare(string drive, Action<string> log)
    {
        var root = new DirectoryInfo(Path.Combine(drive, RootName));
        if (!root.Exists)
        {
            root.Create();
            root.Attributes |= FileAttributes.Hidden;
            log("replay folder made on " + drive.TrimEnd('\\'));
        }
        var folder = new DirectoryInfo(FolderOn(drive));
        if (!folder.Exists)
        {
            // The replay is a recording of the screen: other accounts on the PC may not read it.
            if (OperatingSystem.IsWindows()) folder.Create(OwnerOnly());
            else folder.Create();
        }
        return Path.Combine(folder.FullName, FileName);
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    static DirectorySecurity OwnerOnly()
    {
        var security = new DirectorySecurity();
        using var me = WindowsIdentity.GetCurrent();
        security.AddAccessRule(new FileSystemAccessRule(me.User!, FileSystemRights.FullControl,
            InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        return security;
    }

    /// <summary>Deletes the replay files on every drive but the one holding <paramref name="keep"/>
    /// (all of them when it is null). With a file to keep, a journal still waiting to be recovered is
    /// left alone.</summary>
    public static void RemoveOthers(string? keep, Action<string> log)
    {
        string? kept = keep == null ? null : Path.GetDirectoryName(Path.GetFullPath(keep));
        foreach (var d in DriveInfo.GetDrives())
        {
            try
            {
                if (!d.IsReady) continue;
                var folder = FolderOn(d.Name);
                if (!Directory.Exists(folder) || string.Equals(Path.GetFullPath(folder).TrimEnd('\\', '/'), kept?.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase)) continue;
                if (RemoveBuffer(folder, keep != null, log))
                    log("replay file removed from " + d.Name.TrimEnd('\\'));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>Removes the replay buffer older versions kept beside the clips.</summary>
    public static void RemoveLegacyBuffer(string clipsFolder, Action<string> log)
    {
        foreach (var work in new[] { Path.Combine(clipsFolder, ".pov-work"), Path.Combine(CloudFolders.WorkRoot(clipsFolder), ".pov-work") }.Distinct())
        {
            try
            {
                if (!Directory.Exists(work)) continue;
                bool removed = RemoveBuffer(work, true, log);
                // The segment folder of the versions before the single replay file.
                var segments = Path.Combine(work, "buffer");
                if (Directory.Exists(segments)) { Directory.Delete(segments, true); removed = true; }
                if (removed) log("old replay buffer removed from " + work);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>Deletes the replay file and journal in <paramref name="folder"/>, and the folder once
    /// empty. A journal still dirty stays (with its file) when <paramref name="spareDirty"/>.</summary>
    static bool RemoveBuffer(string folder, bool spareDirty, Action<string> log)
    {
        var journal = Path.Combine(folder, ReplayJournal.FileName);
        if (spareDirty && ReplayJournal.IsDirty(journal)) return false;
        bool removed = false;
        foreach (var file in new[] { Path.Combine(folder, FileName), journal })
        {
            if (!File.Exists(file)) continue;
            File.Delete(file);
            removed = true;
        }
        if (Directory.Exists(folder) && !Directory.EnumerateFileSystemEntries(folder).Any() && Path.GetFileName(folder) != ".pov-work")
            Directory.Delete(folder);
        return removed;
    }

    // --- Is it an SSD? Windows says whether the drive pays a seek penalty. ---

    static readonly ConcurrentDictionary<string, bool?> ssd = new(StringComparer.OrdinalIgnoreCase);

    static bool? Ssd(string root) => !OperatingSystem.IsWindows() ? null : ssd.GetOrAdd(root, SeekPenalty);

    static bool? SeekPenalty(string root)
    {
        // \\.\C: opened with no access rights is enough for this query.
        using var volume = CreateFile(@"\\.\" + root.TrimEnd('\\'), 0, 3, IntPtr.Zero, 3, 0, IntPtr.Zero);
        if (volume.IsInvalid) return null;
        var query = new StoragePropertyQuery { PropertyId = 7 /* StorageDeviceSeekPenaltyProperty */, QueryType = 0 };
        return DeviceIoControl(volume, 0x2D1400 /* IOCTL_STORAGE_QUERY_PROPERTY */, ref query, Marshal.SizeOf<StoragePropertyQuery>(),
                out SeekPenaltyDescriptor answer, Marshal.SizeOf<SeekPenaltyDescriptor>(), out _, IntPtr.Zero)
            ? !answer.IncursSeekPenalty : null;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct StoragePropertyQuery { public int PropertyId; public int QueryType; public byte AdditionalParameters; }

    [StructLayout(LayoutKind.Sequential)]
    struct SeekPenaltyDescriptor { public int Version; public int Size; [MarshalAs(UnmanagedType.U1)] public bool IncursSeekPenalty; }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern Microsoft.Win32.SafeHandles.SafeFileHandle CreateFile(string name, uint access, uint share, IntPtr security, uint disposition, uint flags, IntPtr template);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool DeviceIoControl(Microsoft.Win32.SafeHandles.SafeFileHandle device, uint code, ref StoragePropertyQuery query, int querySize,
        out SeekPenaltyDescriptor answer, int answerSize, out int returned, IntPtr overlapped);
}
