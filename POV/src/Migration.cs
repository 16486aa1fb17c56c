using System.IO;

namespace POV;

/// <summary>
/// What a start has to put right, from earlier runs and earlier versions, before the settings
/// and the clips folder are used.
/// </summary>
public static class Migration
{
    /// <summary>
    /// Runs before the settings load: clears the half-written copies that a crash in the middle of
    /// a SafeFile write leaves in the data folder (the files themselves are whole either way).
    /// </summary>
    public static void Run(Action<string> log)
    {
        try
        {
            if (!Directory.Exists(Settings.AppDataDir)) return;
            foreach (var temp in Directory.EnumerateFiles(Settings.AppDataDir, "*.tmp"))
            {
                try
                {
                    File.Delete(temp);
                    log("removed a half-written file left by a crash: " + Path.GetFileName(temp));
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Settles the clips folder before anything records into it, and says whether the settings
    /// changed (the caller saves them). A folder that can't be made or written to (a drive that is
    /// gone, a folder without rights) gives way to the Videos folder. Once, the clips that earlier
    /// versions kept in Videos\POV are moved into the clips folder, so the library is one folder.
    /// </summary>
    public static bool PrepareClipsFolder(Settings settings, Action<string> log)
    {
        var changed = false;
        if (!Writable(settings.ClipsFolder, out var why) && !SameFolder(settings.ClipsFolder, Settings.FallbackClipsFolder))
        {
            log($"clips folder {settings.ClipsFolder} can't be used ({why}); using {Settings.FallbackClipsFolder}");
            settings.ClipsFolder = Settings.FallbackClipsFolder;
            Writable(settings.ClipsFolder, out _);
            changed = true;
        }
        if (!settings.OldClipsFoldersMerged)
        {
            // A clips folder inside the old one (or around it) would be moved into itself.
            if (!Nested(settings.ClipsFolder, Settings.FallbackClipsFolder) && Directory.Exists(Settings.FallbackClipsFolder))
                Merge(Settings.FallbackClipsFolder, settings.ClipsFolder, log);
            settings.OldClipsFoldersMerged = true;
            changed = true;
        }
        return changed;
    }

    static bool Writable(string folder, out string why)
    {
        try
        {
            Directory.CreateDirectory(folder);
            var probe = Path.Combine(folder, ".pov-write-test");
            File.WriteAllText(probe, "");
            File.Delete(probe);
            why = "";
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            why = ex.Message;
            return false;
        }
    }

    /// <summary>Moves every file across, keeping its game folder; a taken name gets " (2)". A
    /// file that can't be moved stays where it is, and is logged.</summary>
    static void Merge(string from, string to, Action<string> log)
    {
        var moved = 0;
        List<string> files;
        try { files = Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories).ToList(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { log("old clips folder unreadable: " + ex.Message); return; }
        foreach (var file in files)
        {
            try
            {
                var target = Path.Combine(to, Path.GetRelativePath(from, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                var name = Path.GetFileNameWithoutExtension(target);
                for (var n = 2; File.Exists(target); n++)
                    target = Path.Combine(Path.GetDirectoryName(target)!, $"{name} ({n}){Path.GetExtension(file)}");
                var wasMine = SavedClips.Mine.Contains(file);
                FileRetry.Move(file, target);
                if (wasMine) SavedClips.Mine.Moved(file, target);
                Albums.Moved(file, target);
                moved++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                log($"couldn't move {file} into the clips folder: {ex.Message}");
            }
        }
        if (moved > 0) log($"moved {moved} files from the old clips folder {from} into {to}");
    }

    static bool Nested(string a, string b)
    {
        try
        {
            var x = Path.TrimEndingDirectorySeparator(Path.GetFullPath(a)) + Path.DirectorySeparatorChar;
            var y = Path.TrimEndingDirectorySeparator(Path.GetFullPath(b)) + Path.DirectorySeparatorChar;
            return x.StartsWith(y, StringComparison.OrdinalIgnoreCase) || y.StartsWith(x, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException) { return true; }
    }

    static bool SameFolder(string a, string b)
    {
        try
        {
            return Path.TrimEndingDirectorySeparator(Path.GetFullPath(a))
                .Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(b)), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException) { return false; }
    }
}
