/*
 * Keeps a case-insensitive map from clip to tagged users. It is loaded lazily from people.json the
 * first time any member touches it and written back after each change. A missing or unreadable
 * file starts an empty register. Moved and Removed keep the keys in step when clips are renamed or
 * deleted.
 */
using System.IO;
using System.Text.Json;

namespace POV;

/// This app's register of who is tagged in which clip, keyed by clip.
public static class People
{
    private static readonly string FilePath = Path.Combine(Settings.AppDataDir, "people.json");

    /// <summary>
    /// Null until first use; members reach it through Tags, never directly.
    /// </summary>
    private static Dictionary<string, List<PovUser>>? tags;

    private static Dictionary<string, List<PovUser>> Tags => tags ??= LoadTags();

    private static Dictionary<string, List<PovUser>> LoadTags()
    {
        try
        {
            // The deserialized map is copied into one with an OrdinalIgnoreCase comparer, because
            // the JSON itself carries no comparer.
            return File.Exists(FilePath)
                ? new Dictionary<string, List<PovUser>>(
                    JsonSerializer.Deserialize<Dictionary<string, List<PovUser>>>(File.ReadAllText(FilePath))
                        ?? [], StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, List<PovUser>>(StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return new Dictionary<string, List<PovUser>>(StringComparer.OrdinalIgnoreCase);
        }
    }

    /// Who is tagged in a clip, or nobody.
    public static IReadOnlyList<PovUser> In(string clip)
        => Tags.TryGetValue(clip, out var l) ? l : new List<PovUser>();

    public static bool IsTagged(string clip, string userId)
        => In(clip).Any(u => u.Id == userId);

    /// Every viewer tagged anywhere, most-tagged first -- the names that get
    /// suggested.
    public static IReadOnlyList<PovUser> Everyone()
        => Tags.Values.SelectMany(l => l).GroupBy(u => u.Id)
               .OrderByDescending(g => g.Count()).Select(g => g.Last()).ToList();

    /// Records a tag or an untag and persists the register.
    public static void Set(string clip, PovUser user, bool tagged)
    {
        // `tagged == at >= 0` compares tagged with whether the user was found. Tagging a present
        // user, or untagging an absent one, changes nothing and skips the save.
        var list = Tags.TryGetValue(clip, out var l) ? l : Tags[clip] = [];
        var at = list.FindIndex(u => u.Id == user.Id);
        if (tagged == at >= 0) return; // already as asked
        if (tagged) list.Add(user);
        else list.RemoveAt(at);
        // Clips without tags are dropped, so the file holds only clips that have someone tagged.
        if (list.Count == 0) Tags.Remove(clip);
        Save();
    }

    public static void Moved(string from, string to)
    {
        if (!Tags.Remove(from, out var l)) return;
        // Any tags already stored under the new name are overwritten.
        Tags[to] = l;
        Save();
    }

    public static void Removed(string clip)
    {
        if (Tags.Remove(clip)) Save();
    }

    private static void Save()
    {
        try
        {
            Directory.CreateDirectory(Settings.AppDataDir);
            // Save failures are ignored; the in-memory register stays current for this run.
            SafeFile.WriteAllText(FilePath, JsonSerializer.Serialize(Tags));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
