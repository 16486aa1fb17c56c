using System.IO;
using System.Text.Json;

namespace POV;

/// One entry in the problem history.
public sealed record Problem(DateTime Time, string Title, string Text, bool Unread);

/// Everything that went wrong is recorded here, not just shown once and forgotten,
/// so a bug report can actually say what happened. Kept on disk.
public static class Problems
{
    private static readonly string Path_ = System.IO.Path.Combine(Settings.AppDataDir, "problems.json");
    private static readonly object Gate = new();
    private const int Max = 50;

    private static List<Problem>? items;
    private static List<Problem> Load()
    {
        // Read from disk once and cached; every caller must hold Gate while touching the list.
        if (items is not null) return items;
        try
        {
            items = JsonSerializer.Deserialize<List<Problem>>(File.ReadAllText(Path_)) ?? new();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // A missing, unreadable or malformed file starts an empty history, which the next Save
            // writes over.
            items = new();  // first run — there is no history yet
        }
        return items;
    }
    static void Save()
    {
        try
        {
            Directory.CreateDirectory(Settings.AppDataDir);
            File.WriteAllText(Path_, JsonSerializer.Serialize(items!));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }  // the write IS the fallback
    }

    public static void Add(string title, string text)
    {
        lock (Gate)
        {
            var list = Load();
            list.Insert(0, new Problem(DateTime.Now, title, text ?? "", true));
            // Newest entries sit first, so trimming from Max keeps the 50 most recent.
            if (list.Count > Max) list.RemoveRange(Max, list.Count - Max);
            Save();
        }
        // Raised after Gate is released, so a handler never runs while holding the lock.
        Changed?.Invoke();
    }

    /// How many entries have not been seen yet.
    public static int Unread { get { lock (Gate) return Load().Count(p => p.Unread); } }
    /// <summary>
    /// A copy, so callers can iterate without the lock and never see later edits.
    /// </summary>
    public static IReadOnlyList<Problem> All { get { lock (Gate) return Load().ToList(); } }

    public static void MarkRead()
    {
        lock (Gate)
        {
            var list = Load();
            // Nothing unread: skip both the write and the Changed event.
            if (!list.Any(p => p.Unread)) return;
            for (var i = 0; i < list.Count; i++) list[i] = list[i] with { Unread = false };
            Save();
        }
        Changed?.Invoke();
    }

    public static event Action? Changed;

    public static void Clear()
    {
        lock (Gate) { items = new(); Save(); }
        Changed?.Invoke();
    }
}
