using System.Collections.Concurrent;
using System.IO;
using System.Windows.Media;

namespace POV;

/// <summary>
/// Thumbnails held in memory for views that show the same clips again and again (the editor's
/// hover preview): the poster already on disk for a clip, or the picture itself for a
/// screenshot. Never runs ffmpeg, so it can be asked on the UI thread.
/// </summary>
public static class ThumbnailCache
{
    static readonly ConcurrentDictionary<string, ImageSource> images = new(StringComparer.OrdinalIgnoreCase);

    public static ImageSource? Get(string path)
    {
        var key = Path.GetFullPath(path);
        if (images.TryGetValue(key, out var known)) return known;
        var poster = Thumbnails.PathFor(key);
        var image = File.Exists(poster) ? Thumbnails.Load(poster)
            : Path.GetExtension(key).ToLowerInvariant() is ".png" or ".jpg" or ".jpeg" ? Thumbnails.Load(key, 480)
            : null;
        if (image != null) images[key] = image;
        return image;
    }

    /// <summary>Drops the clip's picture, after it was made again or deleted.</summary>
    public static void Forget(string path) => images.TryRemove(Path.GetFullPath(path), out _);
}
