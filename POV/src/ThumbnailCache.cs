using System.Collections.Concurrent;
using System.IO;
using System.Windows.Media;

namespace POV;

/// <summary>
/// Thumbnails held in memory for views that show the same clips again and again (the editor's
/// hover preview): the poster already on disk for a clip, or the picture itself for a
/// screenshot. Each is kept with its file's write time, so a poster made again (or deleted) is
/// read again rather than served stale. Never runs ffmpeg, so it can be asked on the UI thread.
/// </summary>
public static class ThumbnailCache
{
    static readonly ConcurrentDictionary<string, (DateTime Stamp, ImageSource Image)> images = new(StringComparer.OrdinalIgnoreCase);

    public static ImageSource? Get(string path)
    {
        var key = Path.GetFullPath(path);
        var poster = Thumbnails.PathFor(key);
        var source = File.Exists(poster) ? poster
            : Path.GetExtension(key).ToLowerInvariant() is ".png" or ".jpg" or ".jpeg" && File.Exists(key) ? key
            : null;
        if (source == null)
        {
            images.TryRemove(key, out _);
            return null;
        }
        var stamp = File.GetLastWriteTimeUtc(source);
        if (images.TryGetValue(key, out var known) && known.Stamp == stamp) return known.Image;
        var image = source == poster ? Thumbnails.Load(poster) : Thumbnails.Load(source, 480);
        if (image != null) images[key] = (stamp, image);
        return image;
    }
}
