namespace POV;

/// <summary>
/// The entries a viewer steps through with next and previous: the page's list as it stood when
/// the viewer opened, or just the one entry opened on its own.
/// </summary>
public sealed class EntryList<T> : List<T>
{
    public EntryList(params T[] entries) : base(entries) { }

    public EntryList(IEnumerable<T> entries) : base(entries) { }
}
