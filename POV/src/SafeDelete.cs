using System.IO;
using System.Runtime.InteropServices;

namespace POV;

/// <summary>
/// Deleting clips the undoable way: into the Recycle Bin. A drive without one (a network share,
/// a USB stick) would delete for good, so there the file is left where it is instead.
/// </summary>
public static class SafeDelete
{
    /// <summary>Moves the file to the Recycle Bin. Throws IOException when that can't be done
    /// (no Recycle Bin on its drive, or the shell refused) and OperationCanceledException when
    /// the person cancelled the shell's prompt. The owner window parents any prompt.</summary>
    public static void ToRecycleBin(string path, IntPtr owner = default)
    {
        var full = Path.GetFullPath(path);
        if (!File.Exists(full)) throw new FileNotFoundException(Loc.T("safedelete.the.file.is.gone"), full);
        if (!HasRecycleBin(full)) throw new IOException(Loc.T("safedelete.this.drive.has.no.recycle.bin"));
        var op = new SHFILEOPSTRUCT
        {
            hwnd = owner,
            wFunc = FO_DELETE,
            // The list is ended by two NULs: the string's own and this one.
            pFrom = full + "\0",
            fFlags = (ushort)(FOF_ALLOWUNDO | FOF_NOCONFIRMATION | FOF_SILENT | (owner == IntPtr.Zero ? FOF_NOERRORUI : 0)),
        };
        var result = SHFileOperation(ref op);
        if (op.fAnyOperationsAborted) throw new OperationCanceledException();
        if (result != 0) throw new IOException(Loc.F("safedelete.couldn.t.move.it.to.the.recycle.bin.0", $"0x{result:X}"));
        // The shell can report success and still leave the file (it was held open).
        if (File.Exists(full)) throw new IOException(Loc.T("safedelete.the.file.is.in.use"));
    }

    /// <summary>Recycles the file and says true, or leaves it and says false (logging why) when
    /// it can't go to the Recycle Bin. Never deletes for good.</summary>
    public static bool RecycleOrSkip(string path, Action<string>? log = null)
    {
        try
        {
            ToRecycleBin(path);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or OperationCanceledException or ArgumentException)
        {
            log?.Invoke("kept " + path + ": " + ex.Message);
            return false;
        }
    }

    /// <summary>Only Windows has a Recycle Bin, and only on fixed drives.</summary>
    static bool HasRecycleBin(string full)
    {
        if (!OperatingSystem.IsWindows()) return false;
        var root = Path.GetPathRoot(full);
        if (string.IsNullOrEmpty(root) || root.StartsWith(@"\\", StringComparison.Ordinal)) return false;
        try
        {
            if (new DriveInfo(root).DriveType != DriveType.Fixed) return false;
        }
        catch (Exception ex) when (ex is IOException or ArgumentException) { return false; }
        var info = new SHQUERYRBINFO { cbSize = Marshal.SizeOf<SHQUERYRBINFO>() };
        return SHQueryRecycleBin(root, ref info) == 0;
    }

    const uint FO_DELETE = 3;
    const ushort FOF_SILENT = 0x0004, FOF_NOCONFIRMATION = 0x0010, FOF_ALLOWUNDO = 0x0040, FOF_NOERRORUI = 0x0400;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct SHFILEOPSTRUCT
    {
        public IntPtr hwnd;
        public uint wFunc;
        public string pFrom;
        public string? pTo;
        public ushort fFlags;
        [MarshalAs(UnmanagedType.Bool)] public bool fAnyOperationsAborted;
        public IntPtr hNameMappings;
        public string? lpszProgressTitle;
    }

    // Natural alignment, as shellapi.h lays it out for 64-bit Windows (24 bytes).
    [StructLayout(LayoutKind.Sequential)]
    struct SHQUERYRBINFO
    {
        public int cbSize;
        public long i64Size;
        public long i64NumItems;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    static extern int SHFileOperation(ref SHFILEOPSTRUCT op);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    static extern int SHQueryRecycleBin(string rootPath, ref SHQUERYRBINFO info);
}
