using System.Text.Json;

namespace POV;

/// <summary>
/// The set of clip paths the user has seen, persisted as a sorted JSON list in the data folder.
/// </summary>
public static class SeenClips
{
  private static readonly object gate = new();
  private static HashSet<string> seen; // the paths loaded from disk and added since, with missing files culled when a new one is saved

  /// <summary>
  /// The set file: the data dir normally, but a test rig re-points at a temp file so the self-check's files stay clear of the
  /// install's data.
  /// </summary>
  private static string FilePath => TestRig.Active
    ? Path.Combine(Path.GetTempPath(), $"POV-selfcheck-seen-{Environment.ProcessId}.json")
    : Path.Combine(Settings.AppDataDir, "seen-clips.json");

  /// <summary>
  /// The lazily loaded set; a missing or garbled file reads as an empty set.
  /// </summary>
  private static HashSet<string> Seen()
  {
    // Add already holds this lock when it calls here; the lock is re-entrant, so the nested entry
    // does not block.
    lock (gate)
    {
      if (seen != null) return seen;
      try
      {
        // A file holding JSON null reads as an empty set. Entries were saved as full paths, so
        // they match Contains without being normalized again.
        seen = new(JsonSerializer.Deserialize<List<string>>(File.ReadAllText(FilePath)) ?? new(), StringComparer.OrdinalIgnoreCase);
      }
      catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
      {
        seen = new(StringComparer.OrdinalIgnoreCase);
      }
      return seen;
    }
  }

  /// <summary>
  /// Whether the clip has been seen; compared case-insensitively on the full normalized path, so a relative path and its full form
  /// agree.
  /// </summary>
  public static bool Contains(string path) => Seen().Contains(Path.GetFullPath(path));

  /// <summary>
  /// Marks a clip seen and saves the set (sorted, with missing files culled).
  /// </summary>
  public static void Add(string path)
  {
    lock (gate)
    {
      var set = Seen();
      // A repeat add returns here, so only a new path causes a write.
      if (!set.Add(Path.GetFullPath(path))) return; // already seen
      set.RemoveWhere(p => !File.Exists(p)); // drop missing files, now that a save is due anyway
      var json = JsonSerializer.Serialize(set.OrderBy(p => p).ToList());
      // A failed save is swallowed, and the in-memory set keeps the mark for the rest of the
      // process.
      try
      {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        SafeFile.WriteAllText(FilePath, json);
      }
      catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
  }
}
