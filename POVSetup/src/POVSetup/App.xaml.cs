/*
 * Starts the setup app: sets the UI language from the system culture, then either runs a silent
 * install driven by command-line switches and exits with a status code, or builds the main window.
 * With --preview, the window is rendered offscreen, optionally in the language given by --lang,
 * saved to the given path, and the app quits.
 */
using System.Windows;

namespace POVSetup;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        string[] args = e.Args;

        // Pick the language from the system culture before any window is built.
        POV.Loc.Use("");

        if (args.Contains("--silent", StringComparer.OrdinalIgnoreCase))
        {
            // Silent installs cannot show the consent dialog, so they must state it.
            if (!args.Contains("--accept-terms", StringComparer.OrdinalIgnoreCase))
            {
                Console.Error.WriteLine("Silent installs must pass --accept-terms to agree to the Terms of Service.");
                // Exit code 2 means consent was missing, kept apart from 1 for a failed install
                // and 0 for success.
                Shutdown(2);
                return;
            }

            int grantIndex = Array.FindIndex(args, a => a.Equals("--grant", StringComparison.OrdinalIgnoreCase));
            // Only the first --grant counts, and a trailing switch with no value is ignored.
            if (grantIndex >= 0 && grantIndex + 1 < args.Length)
                Installer.GrantSid = args[grantIndex + 1];

            int toIndex = Array.FindIndex(args, a => a.Equals("--installto", StringComparison.OrdinalIgnoreCase));
            // A missing or valueless --installto falls back to the default folder.
            string folder = toIndex >= 0 && toIndex + 1 < args.Length ? Installer.Normalize(args[toIndex + 1]) : Installer.DefaultFolder;
            // Running the install on the thread pool avoids waiting on the UI thread's context
            // while blocking it; a null result means success, and progress reports are discarded.
            string? failure = Task.Run(() => Installer.RunAsync(folder, _ => { })).GetAwaiter().GetResult();
            if (failure == null && !args.Contains("--norun", StringComparer.OrdinalIgnoreCase))
                Installer.Launch(folder);
            Shutdown(failure == null ? 0 : 1);
            return;
        }

        var window = new MainWindow();

        int previewIndex = Array.FindIndex(args, a => a.Equals("--preview", StringComparison.OrdinalIgnoreCase));
        if (previewIndex >= 0 && previewIndex + 1 < args.Length)
        {
            // --lang is read only in preview mode.
            int langIndex = Array.FindIndex(args, a => a.Equals("--lang", StringComparison.OrdinalIgnoreCase));
            if (langIndex >= 0 && langIndex + 1 < args.Length)
                window.UseLanguage(args[langIndex + 1]);

            // Dev-only: render the window states for a visual check, then exit. Offscreen,
            // so nothing shows on screen.
            window.Left = -3000;
            window.Show();
            window.SavePreviews(args[previewIndex + 1]);
            Shutdown();
            return;
        }

        window.Show();
    }
}
