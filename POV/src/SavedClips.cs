using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace POV;

/// <summary>
/// The clips POV itself made (saved, imported, exported, recovered), kept as a JSON list of
/// paths in the data folder. The storage limit only ever removes files on this list, so a video
/// someone put in the clips folder by hand is never deleted. Paths compare without case.
/// </summary>
public sealed class SavedClips
{
    public static SavedClips Mine { get; } = new(Path.Combine(Settings.AppDataDir, "saved-clips.json"));

    readonly string file;
    readonly object gate = new();
    HashSet<string>? paths;

    public SavedClips(string file) => this.file = file;

    public bool Contains(string path)
    {
        lock (gate) return Paths().Contains(Path.GetFullPath(path));
    }

    public void Add(string path)
    {
        lock (gate)
        {
            if (Paths().Add(Path.GetFullPath(path))) Save();
        }
    }

    public void Removed(string path)
    {
        lock (gate)
        {
            if (Paths().Remove(Path.GetFullPath(path))) Save();
        }
    }

    /// <summary>A rename or move keeps the clip on the list under its new path.</summary>
    public void Moved(string from, string to)
    {
        lock (gate)
        {
            if (!Paths().Remove(Path.GetFullPath(from))) return;
            Paths().Add(Path.GetFullPath(to));
            Save();
        }
    }

    /// <summary>
    /// Versions before this list made clips too. The first time this runs, the clips already in
    /// the folder that carry the recorder's own name form ("Game 2026-12-15 20-31-05") are taken
    /// as POV's, whether or not a save has written the list before. Later calls do nothing.
    /// </summary>
    public void SeedOnce(string clipsFolder)
    {
        lock (gate)
        {
            // A mark beside the list says the seeding was done: the list itself may have been
            // written by a save first.
            var mark = file + ".seeded";
            if (File.Exists(mark)) return;
            var set = Paths();
            try
            {
                if (Directory.Exists(clipsFolder))
                    foreach (var clip in Directory.EnumerateFiles(clipsFolder, "*", SearchOption.AllDirectories))
                        if (RecorderName.IsMatch(Path.GetFileNameWithoutExtension(clip))
                            && !clip.Contains(Path.DirectorySeparatorChar + ".", StringComparison.Ordinal))
                            set.Add(Path.GetFullPath(clip));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            Save();
            try { File.WriteAllText(mark, ""); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    static readonly Regex RecorderName = new(@"^.+ \d{4}-\d{2}-\d{2} \d{2}-\d{2}(-\d{2})?( \(\d+\))?$");

    HashSet<string> Paths()
    {
        if (paths != null) return paths;
        try
        {
            // A missing or damaged file reads as an empty list.
            paths = new(File.Exists(file) ? JsonSerializer.Deserialize<List<string>>(File.ReadAllText(file)) ?? [] : [], StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            paths = new(StringComparer.OrdinalIgnoreCase);
        }
        return paths;
    }

    void Save()
    {
        // Files that are gone are dropped while writing anyway.
        paths!.RemoveWhere(p => !File.Exists(p));
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            SafeFile.WriteAllText(file, JsonSerializer.Serialize(paths.Order(StringComparer.OrdinalIgnoreCase).ToList()));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
