using System.IO;
using System.Text.RegularExpressions;

namespace POV;

/// <summary>
/// A one-audio-track copy of a clip, made on the way into playback when the playback
/// engine isn't available and the clip has more than one audio track. The copy is a
/// stream copy, so there's no re-encode; it goes in a private temp folder, and only the
/// newest few copies are kept.
/// </summary>
public static class PlaybackCopy
{
    static readonly string Folder = Path.Combine(Path.GetTempPath(), "POV-play");
    /// <summary>
    /// Keys are compared case-insensitively, matching Windows paths.
    /// </summary>
    static readonly Dictionary<string, string> copies = new(StringComparer.OrdinalIgnoreCase);  // source clip → its copy
    const int Keep = 3;   // recent copies alive; one copy is at most as big as its clip

    /// <summary>
    /// The path to play from: the clip itself when the engine is available or the clip
    /// has fewer than two audio tracks, otherwise a copy with just the first. The clip
    /// itself also comes back when there's no ffmpeg or the copy failed.
    /// </summary>
    public static async Task<string?> GetAsync(string? ffmpeg, string clip)
    {
        // Without ffmpeg, or when the clip is missing, the path goes back unchanged for the player
        // to deal with.
        if (ffmpeg is null || !File.Exists(clip)) return clip;
        // The engine plays every audio track, so the clip needs no copy
        if (Playback.ClipPlayer.EngineAvailable) return clip;
        // A cached copy is reused only while its file still exists, since the temp folder can be
        // emptied outside the app.
        if (copies.TryGetValue(clip, out var done) && File.Exists(done)) return done;

        try
        {
            // ffmpeg -i dies on its own with "at least one output file must be specified", but
            // only after listing the streams: which is all that's wanted here
            var (_, log) = await Ffmpeg.RunAsync(ffmpeg,
                ["-hide_banner", "-i", clip], TimeSpan.FromSeconds(20));
            // Counts lines like "Stream #0:1(eng): Audio:". The lazy .*? lets a language tag sit
            // before the colon.
            if (Regex.Matches(log, @"Stream #\d+:\d+.*?: Audio:").Count < 2) return clip;

            Directory.CreateDirectory(Folder);
            // A GUID name keeps clips of the same name from different folders apart. Keeping the
            // extension keeps the container format.
            var copy = Path.Combine(Folder, Guid.NewGuid().ToString("N") + Path.GetExtension(clip));
            // -map 0:a:0 keeps the first audio track; -c copy avoids a re-encode.
            var (code, _) = await Ffmpeg.RunAsync(ffmpeg,
                ["-hide_banner", "-loglevel", "error", "-i", clip, "-map", "0:v:0", "-map", "0:a:0",
                 "-c", "copy", "-y", copy], TimeSpan.FromMinutes(5));
            // A failed run can leave a partial file, so it is removed.
            if (code != 0 || !File.Exists(copy)) { TryDelete(copy); return clip; }

            copies[clip] = copy;
            // keep only the newest few copies: each one is a second clip's worth of disk
            foreach (var old in copies.Keys.Except([clip]).Take(Math.Max(0, copies.Count - Keep)).ToList())
            {
                TryDelete(copies[old]);
                copies.Remove(old);
            }
            return copy;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            return clip;
        }
    }

    /// <summary>True for a playback copy made here.</summary>
    public static bool IsCopy(Uri? source) =>
        source is { IsFile: true } && source.LocalPath.StartsWith(Folder, StringComparison.OrdinalIgnoreCase);

    /// <summary>A clip is gone (deleted in the app): drop its copy so nothing opens it.</summary>
    public static void Forget(string clip)
    {
        if (copies.Remove(clip, out var copy)) TryDelete(copy);
    }

    /// <summary>The source clip was renamed: its copy follows the name.</summary>
    public static void Renamed(string from, string to)
    {
        // Only the key moves; the copy's file keeps its name.
        if (copies.Remove(from, out var copy)) copies[to] = copy;
    }

    /// <summary>
    /// Drops every copy. Only to be called while nothing is playing from this folder.
    /// </summary>
    public static void Cleanup()
    {
        // The map is cleared first, so no stale entry survives if a delete below fails.
        copies.Clear();
        try
        {
            if (!Directory.Exists(Folder)) return;
            // Deletes every file in the folder, including copies this map doesn't list.
            foreach (var file in Directory.GetFiles(Folder)) TryDelete(file);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    static void TryDelete(string file)
    {
        try { File.Delete(file); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
