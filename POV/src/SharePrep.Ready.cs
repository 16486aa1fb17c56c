using System.Collections.Concurrent;

namespace POV;

// The viewer starts the shared copy of a clip while its tracks are shown, so it's there by the
// time the clip is sent; this keeps those copies, one per clip and range, for this run.
public static partial class SharePrep
{
    /// <summary>A range end past any clip: "to its end".</summary>
    public const double WholeClip = 150_000;

    static readonly ConcurrentDictionary<string, Task<string>> copies = new();

    static string CopyKey(string path, double from, double to) =>
        string.Join("|", Path.GetFullPath(path).ToLowerInvariant(), from.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
            to.ToString("R", System.Globalization.CultureInfo.InvariantCulture));

    /// <summary>The shared copy of <paramref name="path"/> from..to as every place takes it (the
    /// plain request), started once; a failed one is started again on the next call.</summary>
    public static Task<string> Begin(string ffmpeg, Settings settings, string path, double from, double to)
    {
        var key = CopyKey(path, from, to);
        if (copies.TryGetValue(key, out var known) && (known.IsFaulted || known.IsCanceled)) copies.TryRemove(key, out _);
        return copies.GetOrAdd(key, _ => Task.Run(() => PrepareAsync(ffmpeg, settings, new Request(path, from, to))));
    }

    /// <summary>Whether the shared copy of that range has been made.</summary>
    public static bool IsReady(string path, double from, double to) =>
        copies.TryGetValue(CopyKey(path, from, to), out var task) && task.IsCompletedSuccessfully;
}
