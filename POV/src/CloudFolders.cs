using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace POV;

/// <summary>
/// Detects cloud-sync folders on this machine and reads or changes the file state those clients use.
/// `FileInfo.Length` cannot say whether a clip sits in a sync folder, nor whether its bytes are on this
/// disk right now; the attributes and the providers' own roots can.
/// </summary>
public static class CloudFolders
{
    // Cloud-file attribute bits, written through SetFileAttributes with their raw values.
    const FileAttributes Offline = FileAttributes.Offline;
    const FileAttributes RecallOnOpen = (FileAttributes)0x40000;
    const FileAttributes Pinned = (FileAttributes)0x80000;
    const FileAttributes Unpinned = (FileAttributes)0x100000;
    const FileAttributes RecallOnDataAccess = (FileAttributes)0x400000;

    // One-minute cache of the detected providers.
    static List<Provider>? detected;
    /// <summary>
    /// Kept in UTC so that local clock or time zone changes do not stretch or cut short the
    /// one-minute cache.
    /// </summary>
    static DateTime detectedAt;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool SetFileAttributes(string path, uint attributes);

    /// <summary>
    /// True when a clip's bytes are not on this disk, so that opening it downloads it.
    /// </summary>
    public static bool IsOnlineOnly(FileAttributes a) =>
        (a & (Offline | RecallOnOpen | RecallOnDataAccess)) != 0;

    /// <summary>
    /// A missing or unreadable path counts as not online-only.
    /// </summary>
    public static bool IsOnlineOnly(string path)
    {
        try { return IsOnlineOnly(File.GetAttributes(path)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>Which provider's root holds this path, if any. Prefix-on-separator rather than
    /// StartsWith — `...\OneDrive2` is not inside `...\OneDrive`.</summary>
    public static Provider? Holding(string path, IEnumerable<Provider> providers)
    {
        string full;
        // Both sides end in one separator, so the root folder itself also matches, e.g.
        // "C:\OneDrive" becomes "C:\OneDrive\".
        try { full = Path.GetFullPath(path).TrimEnd('\\') + '\\'; }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException) { return null; }

        // The first match in the list's order wins when roots are nested.
        return providers.FirstOrDefault(p =>
            full.StartsWith(Path.GetFullPath(p.Root).TrimEnd('\\') + '\\', StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Uses a provider list that can be up to a minute old.
    /// </summary>
    public static Provider? Holding(string path) => Holding(path, Detect());

    public static List<Provider> Detect()
    {
        // Every caller within the minute gets the same list instance.
        if (detected is not null && DateTime.UtcNow - detectedAt < TimeSpan.FromMinutes(1)) return detected;

        var list = new List<Provider>();
        void add(string name, string? root, string process)
        {
            // Unset variables and roots that do not exist right now are skipped.
            if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root)) return;
            // A root already listed keeps its first name. This is why the OneDrive variable, often
            // the same folder as OneDriveConsumer, comes last.
            if (list.Any(p => p.Root.Equals(root, StringComparison.OrdinalIgnoreCase))) return;
            list.Add(new Provider(name, root.TrimEnd('\\'), process));
        }

        // The environment variables come first; the registry walk only fills the gaps they leave.
        add("OneDrive", Environment.GetEnvironmentVariable("OneDriveConsumer"), "OneDrive");
        add(Loc.T("cloudfolders.onedrive.work.or.school"), Environment.GetEnvironmentVariable("OneDriveCommercial"), "OneDrive");
        add("OneDrive", Environment.GetEnvironmentVariable("OneDrive"), "OneDrive");
        // The registry is Windows' alone.
        if (OperatingSystem.IsWindows())
        try
        {
            using var acct = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\OneDrive\Accounts");
            // An absent key yields no names, so acct is non-null inside the loop.
            foreach (var n in acct?.GetSubKeyNames() ?? Array.Empty<string>())
            using (var k = acct!.OpenSubKey(n))
                add(n.StartsWith("Business", StringComparison.OrdinalIgnoreCase) ? Loc.T("cloudfolders.onedrive.work.or.school") : "OneDrive",
                    k?.GetValue("UserFolder") as string, "OneDrive");
        }
        catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException) { }

        // Dropbox keeps a well-known info file rather than a registry key.
        foreach (var info in new[] { Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolder.ApplicationData }
            .Select(f => Path.Combine(Environment.GetFolderPath(f), "Dropbox", "info.json")))
        try
        {
            // The continue moves on to the next candidate file, with LocalApplicationData tried
            // first.
            if (!File.Exists(info)) continue;
            using var doc = JsonDocument.Parse(File.ReadAllText(info));
            // Each top-level property is one account, and "business" gets its own name.
            foreach (var acct in doc.RootElement.EnumerateObject())
                if (acct.Value.TryGetProperty("path", out var p))
                    add(acct.Name == "business" ? "Dropbox (business)" : "Dropbox", p.GetString(), "Dropbox");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { }

        // Google Drive's home is either under the profile or on a drive labelled "Google Drive".
        add("Google Drive", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "My Drive"), "GoogleDriveFS");
        // Reading a drive's label can throw, and one failure ends the scan of the remaining
        // drives.
        try
        {
            foreach (var d in DriveInfo.GetDrives().Where(d => d.IsReady &&
                d.VolumeLabel.Equals("Google Drive", StringComparison.OrdinalIgnoreCase)))
                add("Google Drive", Path.Combine(d.RootDirectory.FullName, "My Drive"), "GoogleDriveFS");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }

        // The cache is only written after a full scan.
        detected = list;
        detectedAt = DateTime.UtcNow;
        return list;
    }

    /// <summary>
    /// Whether a provider's client is running, by its process name. Best-effort: when the process list
    /// cannot be read it is assumed to be running.
    /// </summary>
    public static bool IsRunning(Provider p)
    {
        // When it cannot tell, it reports true rather than treating the client as stopped.
        try { return Process.GetProcessesByName(p.Process).Length > 0; }
        catch (InvalidOperationException) { return true; }
    }

    /// <summary>
    /// Asks the provider to hand a clip's bytes back to the cloud, so the local budget stays bounded
    /// however large the library grows: clears the pinned bit and sets the unpinned one. A file already
    /// online-only or already unpinned is left as it is.
    /// </summary>
    public static bool FreeLocalCopy(string path)
    {
        try
        {
            var a = File.GetAttributes(path);
            // Nothing to change counts as success.
            if (IsOnlineOnly(a) || (a & Unpinned) != 0) return true;
            // All other attribute bits are kept, and false means the call failed.
            return SetFileAttributes(path, ((uint)a & ~(uint)Pinned) | (uint)Unpinned);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// Where work goes: the clips folder itself, unless it sits in a sync root, in which case a local
    /// folder outside it.
    /// </summary>
    public static string WorkRoot(string clipsFolder) => Holding(clipsFolder) is null
        ? clipsFolder
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "POV-Work");

    /// <summary>
    /// Root has no trailing separator, and Process is a bare process name.
    /// </summary>
    public sealed record Provider(string Name, string Root, string Process);
}
