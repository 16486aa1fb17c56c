using System.Windows;
using System.Windows.Threading;

namespace POV;

/// <summary>
/// Words added to a status line on a screen too short for the whole page: the page is drawn once
/// more in full (more), and the note says so (label), so nothing is left out of sight unsaid.
/// </summary>
public static class ReadMoreNote
{
    // A page whose note is refreshed every second asks again each time; drawing it in full once is enough.
    static readonly HashSet<string> shown = [];

    public static string ReadMore(Action more, string label)
    {
        if (shown.Add(label))
            Application.Current?.Dispatcher.BeginInvoke(more, DispatcherPriority.ApplicationIdle);
        return " " + label;
    }
}
