namespace POV;

public static class Program
{
    [STAThread]
    public static void Main()
    {
        // Velopack must see its hooks before anything else runs.
        Velopack.VelopackApp.Build()
            .OnBeforeUninstallFastCallback(_ => CleanUpForUninstall())
            .Run();

        // Self-check mode runs and exits before the app is built.
        var cli = Environment.GetCommandLineArgs().Skip(1).ToArray();
        if (SelfCheck.Requested(cli))
        {
            // Main is void, so the result reaches the shell through ExitCode.
            Environment.ExitCode = SelfCheck.Main(cli);
            return;
        }

        // A pending update is applied BEFORE the app is built.
        Updater.ApplyPendingAtStartup(cli);

        var app = new App();
        app.InitializeComponent();
        app.Run();
    }

    // Runs during uninstall, so every piece below is quick and best-effort.
    static void CleanUpForUninstall()
    {
        try { StartupRegistration.Apply(false); } catch (Exception) { }   // startup registration
        try { AutoClipper.RemoveGsiConfigs(); } catch (Exception) { }     // our GSI config files

        // Every process whose image path is under THIS install — not wherever the
        // game (or a manual clip) happens to be writing.
        foreach (var imageName in new[] { "POV", "ffmpeg" })
            foreach (var p in System.Diagnostics.Process.GetProcessesByName(imageName))
            {
                try
                {
                    // The uninstall hook runs inside a POV process; killing itself would end the
                    // cleanup early.
                    if (p.Id == Environment.ProcessId) continue;
                    // MainModule throws for processes it cannot inspect. The catch below skips
                    // them.
                    var image = p.MainModule?.FileName;
                    if (image is not null && image.StartsWith(AppContext.BaseDirectory, StringComparison.OrdinalIgnoreCase))
                    {
                        p.Kill(entireProcessTree: true);
                        // Waiting lets the killed processes release their files before the folders
                        // below are deleted.
                        p.WaitForExit(5000);
                    }
                }
                catch (Exception) { }
                finally { p.Dispose(); }
            }

        // Replay folders on every drive.
        try
        {
            ReplayStore.RemoveOthers(null, _ => { });
            var systemDrive = System.IO.Path.GetPathRoot(
                Environment.GetFolderPath(Environment.SpecialFolder.Windows)) ?? "C:\\";
            // An exception on any drive, such as one not ready, ends the sweep through the outer
            // catch.
            foreach (var drive in System.IO.DriveInfo.GetDrives())
            {
                var folder = ReplayStore.FolderOn(drive.Name);
                if (System.IO.Directory.Exists(folder)) System.IO.Directory.Delete(folder, recursive: true);
                var root = System.IO.Path.Combine(drive.Name, ".pov-replay");
                // Without recursion, the bare root is removed only once it is empty. The system
                // drive's root is never removed.
                if (!drive.Name.Equals(systemDrive, StringComparison.OrdinalIgnoreCase)
                    && System.IO.Directory.Exists(root)
                    && System.IO.Directory.GetFileSystemEntries(root).Length == 0)
                    System.IO.Directory.Delete(root);           // only if nothing else of ours survived
            }
        }
        catch (Exception) { }
    }
}
