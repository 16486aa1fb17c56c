namespace POV;

/// <summary>
/// The storage cap's pure cleanup decision. The decision takes the files, the limit, and the caller's read-side answers as
/// arguments; the caller does all file deleting.
/// </summary>
public static class StorageLimit
{
  /// <summary>
  /// One file the limit maintenance looks at: its path, size in bytes, creation time, and whether the user green-stars it.
  /// </summary>
  public sealed record Candidate(string Path, long Size, DateTime Created, bool Favorite);

  /// <summary>
  /// Which of the clips folder's deletable files the size maintenance deletes: the oldest first, but never the newest file, a
  /// green-starred file, or a file the drafts use; and only files that are under the clips folder and that Pov itself recorded.
  /// Returns an empty list when nothing needs cutting.
  /// </summary>
  public static List<Candidate> Pick(IReadOnlyList<Candidate> files, long limitBytes, string clipsFolder, Func<string, bool> madeByPov, ISet<string> usedByDrafts)
  {
    // The trailing backslash stops a sibling folder such as "Clips2" from matching the "Clips"
    // prefix.
    string root = Path.GetFullPath(clipsFolder).TrimEnd('\\') + "\\";
    List<Candidate> candidates = files.Where(f => Path.GetFullPath(f.Path).StartsWith(root, StringComparison.OrdinalIgnoreCase)).ToList();
    long total = candidates.Sum(f => f.Size);
    Candidate newest = candidates.OrderByDescending(f => f.Created).FirstOrDefault();
    var picked = new List<Candidate>();
    foreach (Candidate f in candidates.OrderBy(f => f.Created))
    {
      // Checked before each pick, so cutting stops once the total fits, and a total already within
      // the limit gives an empty list.
      if (total <= limitBytes) break;
      // Spared files stay in the total, so the loop can end still over the limit.
      if (f == newest || f.Favorite || usedByDrafts.Contains(f.Path) || !madeByPov(f.Path)) continue;
      picked.Add(f);
      total -= f.Size;
    }
    return picked;
  }
}
