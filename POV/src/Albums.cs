/*
 * Keeps named, hand-curated lists of clip names in memory and stores them as one JSON list in the
 * settings data folder. The list is loaded on first use and then shared. Each method that changes
 * it edits the shared list in place, then calls Save, which writes the file and raises Changed.
 * Album and clip names are matched ignoring case. Moved and Removed keep albums in step when a
 * clip is renamed or deleted.
 */
using System.IO;
using System.Text.Json;

namespace POV;

/// <summary>
/// A named, hand-curated set of clips. One clip can be in any number of albums.
/// Persists to albums.json in the app data folder, alongside the rest of settings.
/// </summary>
public sealed class Album
{
    public string Name { get; set; } = "";
    public DateTime Created { get; set; } = DateTime.Now;
    public List<string> Clips { get; set; } = new();
}

public static class Albums
{
    private static readonly string FilePath =
        Path.Combine(Settings.AppDataDir, "albums.json");

    public static event Action? Changed;

    private static List<Album>? albums;
    private static List<Album> List
    {
        get
        {
            // The list is read from disk only once. Later calls reuse the cached list, so changes
            // made to the file after that are not picked up.
            if (albums is not null)
                return albums;
            try
            {
                // A missing file, or JSON that reads as null, gives an empty list.
                albums = File.Exists(FilePath)
                    ? JsonSerializer.Deserialize<List<Album>>(File.ReadAllText(FilePath)) ?? new()
                    : new();
            }
            catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
            {
                albums = new();
            }
            // A stored null Clips is replaced with an empty list, so the rest of the code never
            // needs to check for null.
            foreach (var a in albums)
                a.Clips ??= new();
            return albums;
        }
    }

    /// <summary>
    /// Returns a new copy sorted newest first, so callers cannot reorder the stored list. The Album
    /// objects themselves are still shared.
    /// </summary>
    public static IReadOnlyList<Album> All => List.OrderByDescending(a => a.Created).ToList();

    public static Album? Find(string name) =>
        List.FirstOrDefault(a => a.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    public static bool Contains(string album, string clip) =>
        Find(album) is { } a && a.Clips.Contains(clip, StringComparer.OrdinalIgnoreCase);

    /// <summary>The names of the albums a clip belongs to.</summary>
    public static IEnumerable<string> Of(string clip) =>
        List.Where(a => a.Clips.Contains(clip, StringComparer.OrdinalIgnoreCase)).Select(a => a.Name);

    public static Album Create(string name)
    {
        name = name.Trim();
        // A name that differs only in case returns the existing album unchanged, and nothing is
        // saved.
        if (Find(name) is { } existing)
            return existing;
        var a = new Album { Name = name };
        List.Add(a);
        Save();
        return a;
    }

    public static bool Rename(string from, string to)
    {
        to = to.Trim();
        if (Find(from) is not { } a || to.Length == 0)
            return false;
        // Find matches ignoring case, so renaming "trips" to "Trips" finds the same album and is
        // allowed.
        if (Find(to) is { } clash && !ReferenceEquals(clash, a))
            return false;
        a.Name = to;
        Save();
        return true;
    }

    public static void Delete(string name)
    {
        if (Find(name) is { } a && List.Remove(a))
            Save();
    }

    /// <summary>Add a clip to an album, or take it off.</summary>
    public static void Set(string album, string clip, bool included)
    {
        if (Find(album) is not { } a)
            return;
        var i = a.Clips.FindIndex(c => c.Equals(clip, StringComparison.OrdinalIgnoreCase));
        // Does nothing when the clip is already in the wanted state. For example, included true
        // with i = 2 returns without saving.
        if (included == i >= 0)
            return;
        // New clips go to the front, so an album lists its newest additions first.
        if (included)
            a.Clips.Insert(0, clip);
        else
            a.Clips.RemoveAt(i);
        Save();
    }

    /// <summary>A clip was renamed.</summary>
    public static void Moved(string from, string to)
    {
        var touched = false;
        foreach (var a in List)
            for (var i = 0; i < a.Clips.Count; i++)
                if (a.Clips[i].Equals(from, StringComparison.OrdinalIgnoreCase))
                {
                    a.Clips[i] = to;
                    touched = true;
                }
        if (touched)
            Save();
    }

    /// <summary>A clip was deleted.</summary>
    public static void Removed(string clip)
    {
        var touched = false;
        foreach (var a in List)
            touched |= a.Clips.RemoveAll(c => c.Equals(clip, StringComparison.OrdinalIgnoreCase)) > 0;
        if (touched)
            Save();
    }

    private static void Save()
    {
        try
        {
            Directory.CreateDirectory(Settings.AppDataDir);
            SafeFile.WriteAllText(FilePath, JsonSerializer.Serialize(List));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // keep it on screen; the next change will try again
        }
        // Changed fires even if the write failed, so listeners still redraw from the in-memory
        // list.
        Changed?.Invoke();
    }
}
