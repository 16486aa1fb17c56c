using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.Json;
using POV;

namespace POVSetup;

// Installs the app by unpacking the bundled engine (POV-core-Setup.exe) and running it
// silently into the chosen folder, re-launching this exe elevated when the folder needs it.
public static class Installer
{
    public static string DefaultFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "POV");

    // The checkbox answers, saved where the app can pick them up.
    public static void SaveChoices(bool startWithWindows, string language = "")
    {
        try
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "POV");
            Directory.CreateDirectory(folder);
            // This writes, for example, {"startWithWindows":true,"language":""}.
            File.WriteAllText(Path.Combine(folder, "installer-choices.json"), JsonSerializer.Serialize(new { startWithWindows, language }));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { } // no POV folder, no memory - still installed
    }

    public static void DesktopShortcut(bool keep)
    {
        if (keep) return;                                                               // kept is the default; nothing to undo
        // The shortcut may be on the per-user or the all-users desktop. Each has its own try, so a
        // refusal on one still lets the other be deleted.
        foreach (var desktop in new[] { Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolder.CommonDesktopDirectory })
            try
            {
                var path = Path.Combine(Environment.GetFolderPath(desktop), "POV.lnk");
                if (File.Exists(path)) File.Delete(path);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    // Running as administrator already.
    public static bool IsElevated
    {
        get
        {
            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
    }

    // Set in the elevated copy of this exe (from --grant): once the engine has put the app
    // in place, hand its folder to that account so later, unelevated updates can still write there.
    public static string? GrantSid { get; set; }

    // True only when this process isn't elevated and is refused a write in the nearest existing folder.
    public static bool NeedsElevation(string folder)
    {
        // An elevated process never probes and never reruns itself.
        if (IsElevated) return false;
        // Walk up to the nearest folder that exists, so a folder not yet created is judged by its
        // parent. For example, a missing C:\Apps\POV is probed at C:\Apps.
        var at = folder;
        while (at != null && !Directory.Exists(at)) at = Path.GetDirectoryName(at);
        // No part of the path exists, so there is nothing to probe. Check reports this case as an
        // unavailable drive.
        if (at == null) return false;
        try
        {
            // A random name can't collide with, or delete, a file that is already there.
            var probe = Path.Combine(at, $".write-test-{Guid.NewGuid():N}");
            File.WriteAllText(probe, "");
            File.Delete(probe);
            return false;
        }
        catch (UnauthorizedAccessException) { return true; }
        catch (IOException) { return false; }
    }

    // One clean normalization point so there's no path variants
    public static string Normalize(string path)
    {
        // Pasted paths often carry quotes or spaces, and %VAR% forms are expanded before
        // GetFullPath.
        path = Environment.ExpandEnvironmentVariables(path.Trim().Trim('"'));
        var full = Path.GetFullPath(path).TrimEnd('\\', '/');
        // Case-insensitive. D:\pov stays as it is, while C:\Apps becomes C:\Apps\POV.
        return string.Equals(Path.GetFileName(full), "POV", StringComparison.OrdinalIgnoreCase)
            ? full : Path.Combine(full, "POV");                                         // just a parent folder
    }

    // What stops the install button right now, as the words to show - or null when the folder is fine.
    public static string? Check(string folder)
    {
        try
        {
            var root = Path.GetPathRoot(folder);
            // Relative or empty input has no root. It is sent back as a request for a full path.
            if (string.IsNullOrEmpty(root)) return Loc.T("installer.enter.path");
            // Anything already living there, unless it is an existing install (it has Update.exe),
            // means it is someone else's folder.
            if (Directory.Exists(folder) && Directory.EnumerateFileSystemEntries(folder).Any()
                && !File.Exists(Path.Combine(folder, "Update.exe")))
                return Loc.T("installer.folder.not.empty");
            var drive = new DriveInfo(root);
            // 600L << 20 is 600 MiB, or 629,145,600 bytes. A drive that isn't ready skips this
            // check instead of failing it.
            if (drive is { IsReady: true } && drive.AvailableFreeSpace < 600L << 20)
                return Loc.F("installer.no.space", drive.Name);
            // A refused write here is returned as fine, because RunAsync will rerun the install
            // elevated. Letting the probe below run would turn it into "can't write".
            if (NeedsElevation(folder)) return null;                                     // an admin can fix it - no need to fail here
            var at = folder;
            while (at != null && !Directory.Exists(at)) at = Path.GetDirectoryName(at);
            if (at == null) return Loc.T("installer.drive.unavailable");
            var probe = Path.Combine(at, $".write-test-{Guid.NewGuid():N}");
            File.WriteAllText(probe, "");                                                // before any data has to live there
            File.Delete(probe);
            return null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        { return Loc.T("installer.cant.write"); }
    }

    // Unpack the bundled engine to a temp folder, run it silently against the chosen folder
    // and wait; null on success, otherwise the words to show.
    public static async Task<string?> RunAsync(string folder, Action<string> status)
    {
        if (NeedsElevation(folder)) return await RunElevatedAsync(folder, status);

        // A fresh folder per run keeps two runs from sharing the engine or its log.
        var temp = Path.Combine(Path.GetTempPath(), "pov-setup-" + Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(temp);
            var engine = Path.Combine(temp, "POV-core-Setup.exe");
            status(Loc.T("installer.unpacking"));
            await using (var payload = Assembly.GetExecutingAssembly().GetManifestResourceStream("POV.core"))
            {
                if (payload is null) return Loc.T("installer.no.payload");
                await using var file = File.Create(engine);
                await payload.CopyToAsync(file);
            }
            status(Loc.T("installer.installing.status"));
            var log = Path.Combine(temp, "install.log");
            var start = new ProcessStartInfo(engine) { UseShellExecute = false, CreateNoWindow = true };
            foreach (var arg in new[] { "--silent", "--installto", folder, "--log", log })
                start.ArgumentList.Add(arg);
            using var process = Process.Start(start) ?? throw new InvalidOperationException("Couldn't start the installer.");
            await process.WaitForExitAsync();
            // Exit code 0 alone isn't taken as success. The installed current\POV.exe must also
            // exist.
            if (process.ExitCode != 0 || !File.Exists(Path.Combine(folder, "current", "POV.exe")))
            {
                // The log is copied out of temp first, because the finally block deletes the whole
                // temp folder.
                var kept = Path.Combine(Path.GetTempPath(), "pov-setup.log");
                try { if (File.Exists(log)) File.Copy(log, kept, true); } catch (IOException) { }
                return Loc.F("installer.failed.log", process.ExitCode, kept);
            }
            // This runs only in the elevated copy, and only after the install has been confirmed.
            // Its result is not checked.
            if (GrantSid is not null) await GrantAccessAsync(folder, GrantSid);
            return null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException or System.ComponentModel.Win32Exception)
        { return e.Message; }
        finally { try { Directory.Delete(temp, true); } catch (Exception) { } }
    }

    // Re-runs this exe elevated with the install arguments (and the user's SID to grant
    // access back to), waiting for it to finish.
    private static async Task<string?> RunElevatedAsync(string folder, Action<string> status)
    {
        status(Loc.T("installer.waiting.permission"));
        var sid = WindowsIdentity.GetCurrent().User?.Value;                             // SID, not name - it's what the grant speaks in
        // Verb "runas" only takes effect through the shell, so UseShellExecute must be true here.
        var start = new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden };
        foreach (var arg in new[] { "--silent", "--accept-terms", "--norun", "--installto", folder })
            start.ArgumentList.Add(arg);
        if (sid is not null) { start.ArgumentList.Add("--grant"); start.ArgumentList.Add(sid); }
        // 1223 is the Win32 code for a cancelled operation, which is what a declined elevation
        // prompt raises. It gets its own message rather than the raw exception text.
        try
        {
            using var process = Process.Start(start) ?? throw new InvalidOperationException("Couldn't start the installer.");
            status(Loc.T("installer.installing.status"));
            await process.WaitForExitAsync();
            return process.ExitCode == 0 && File.Exists(Path.Combine(folder, "current", "POV.exe"))
                ? null : Loc.F("installer.failed.code", process.ExitCode);
        }
        catch (System.ComponentModel.Win32Exception e) when (e.NativeErrorCode == 1223) { return Loc.T("installer.permission.declined"); }
        catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception) { return e.Message; }
    }

    // Gives the account with this SID Modify rights on the whole installed tree, so the app
    // can write there when it runs unelevated.
    private static async Task GrantAccessAsync(string folder, string sid)
    {
        // (OI)(CI) make files and folders created later inherit the grant. M is Modify, /T walks
        // the whole tree, and /Q suppresses success messages.
        var start = new ProcessStartInfo("icacls.exe") { UseShellExecute = false, CreateNoWindow = true };
        // *SID is how icacls spells "this account" - /C keeps going past any file it can't touch.
        foreach (var arg in new[] { folder, "/grant", "*" + sid + ":(OI)(CI)M", "/T", "/C", "/Q" })
            start.ArgumentList.Add(arg);
        using var process = Process.Start(start);
        if (process is not null) await process.WaitForExitAsync();
    }

    // Starts the installed app through the shell: the root shim if present, otherwise current\POV.exe.
    public static void Launch(string folder)
    {
        try
        {
            var shim = Path.Combine(folder, "POV.exe");
            var target = File.Exists(shim) ? shim : Path.Combine(folder, "current", "POV.exe");
            // The working directory is the install root, whichever exe is started.
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = true, WorkingDirectory = folder });
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or IOException) { }
    }

    // The terms text bundled with the installer, or empty when missing.
    public static string Terms()
    {
        using var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("POV.terms");
        return s is null ? "" : new StreamReader(s).ReadToEnd();
    }
}
