/*
 * Groups clip entries under a header and reports whether every entry is selected; AllSelected is
 * computed on each read, so callers must call Update after selections change to notify listeners.
 */
using System.ComponentModel;
using System.Linq;

namespace POV;

public sealed class ClipGroup : INotifyPropertyChanged
{
    public ClipGroup(string header, List<ClipEntry> items) { Header = header; Items = items; }

    public string Header { get; }
    public List<ClipEntry> Items { get; }
    /// <summary>
    /// An empty group reports false, overriding All, which returns true for an empty list.
    /// </summary>
    public bool AllSelected => Items.Count > 0 && Items.All(i => i.IsSelected);
    public void Update() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AllSelected)));

    public event PropertyChangedEventHandler? PropertyChanged;
}
