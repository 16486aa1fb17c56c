using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace POV;

/// <summary>
/// The named things that must not be torn out from under an update: recording, an upload,
/// a compile. It only keeps track of what is running; whether "Restart to update" is safe
/// follows from that list being empty.
/// </summary>
public static class UpdateGuard
{
    private static readonly List<string> running = [];

    public static IDisposable Busy(string what)
    {
        lock (running)
        {
            // Duplicates are kept, one per Busy call, so two uploads stay listed until both tokens
            // are disposed.
            running.Add(what);
        }
        return new Token(what);
    }

    public static IReadOnlyList<string> Running()
    {
        lock (running)
        {
            // Each name appears once, and the copy is taken under the lock so callers never see
            // the list change.
            return running.Distinct().ToList();
        }
    }

    public static bool CanRestart => Running().Count == 0;

    /// <summary>
    /// For example, three items "recording", "an upload", "a compile" read "recording, an upload
    /// and a compile".
    /// </summary>
    public static string Describe(IReadOnlyList<string> items) => items.Count switch
    {
        0 => "",
        1 => items[0],
        _ => string.Join(", ", items.Take(items.Count - 1)) + " and " + items[items.Count - 1],
    };

    private sealed class Token(string what) : IDisposable
    {
        private bool done;

        public void Dispose()
        {
            // A second Dispose does nothing, so one token never removes an entry that another
            // holder of the same name still needs.
            if (done)
            {
                return;
            }
            done = true;
            lock (running)
            {
                running.Remove(what);
            }
        }
    }
}
