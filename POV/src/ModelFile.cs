namespace POV;

/// <summary>
/// One downloadable model: what it is called on screen, the file it is kept as, its exact size and
/// SHA-256 (ModelFiles accepts a download only when both agree), and the places to fetch it from,
/// tried in order.
/// </summary>
public sealed record ModelFile(string Name, string FileName, long Bytes, string Sha256, string[] Urls)
{
    /// <summary>
    /// Whole decimal megabytes, as the settings' model choices name them: 59,707,625 bytes is "60 MB".
    /// The unit stays as it is in every language, as the other sizes in megabytes do.
    /// </summary>
    public string SizeText => $"{Math.Round(Bytes / 1_000_000d)} MB";
}
