namespace POV;

/// <summary>
/// The clips of one folder as the library lists them: <see cref="Scan"/> reads the folder the way
/// the library reads the clips folder, so an entry found here is what the library would show.
/// </summary>
public sealed class SessionFolder(string folder)
{
    /// <summary>The clips found by the last <see cref="Scan"/>.</summary>
    public List<ClipEntry> Entries { get; } = [];

    public void Scan()
    {
        Entries.Clear();
        Entries.AddRange(ClipLibrary.Scan(new Settings { ClipsFolder = folder }));
    }
}
