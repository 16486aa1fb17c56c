using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace POV;

/// <summary>
/// Clip thumbnails, made by ffmpeg once and kept on disk in the local data folder, named by a
/// hash of the clip's path (so a clip folder in the cloud isn't filled with them). Beside each
/// poster (.jpg) live the clip's other cached pictures and numbers: the viewer's frame strip
/// (.strip.jpg), its waveform (.wave.png) and the length (.len); all follow the clip when it is
/// renamed, and go when it is replaced or deleted.
/// </summary>
public static class Thumbnails
{
    static readonly string[] Sidecars = [".jpg", ".strip.jpg", ".wave.png", ".len"];
    static readonly string[] Pictures = [".png", ".jpg", ".jpeg", ".bmp", ".gif"];
    // Library pages ask for dozens at once; two ffmpeg runs at a time keep the PC responsive.
    static readonly SemaphoreSlim making = new(2);

    public static string Folder { get; set; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "POV", "thumbnails");

    /// <summary>The poster's path for a clip (the other sidecars change its extension).</summary>
    public static string PathFor(string clip)
    {
        var key = Path.GetFullPath(clip).ToUpperInvariant();
        var hash = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(key)))[..20].ToLowerInvariant();
        return Path.Combine(Folder, hash + ".jpg");
    }

    /// <summary>
    /// The clip's poster: the cached one while it is newer than the clip, otherwise a frame from a
    /// second in (the first frame for shorter clips). A screenshot is its own picture. Null when
    /// no picture could be made.
    /// </summary>
    public static async Task<ImageSource?> GetAsync(string ffmpeg, string clip)
    {
        if (Pictures.Contains(Path.GetExtension(clip).ToLowerInvariant())) return Load(clip, 480);
        var poster = PathFor(clip);
        if (!Fresh(poster, clip))
        {
            await making.WaitAsync();
            try
            {
                // Another request may have made it while this one waited.
                if (!Fresh(poster, clip) && File.Exists(clip)) await MakeAsync(ffmpeg, clip, poster);
            }
            finally
            {
                making.Release();
            }
        }
        return File.Exists(poster) ? Load(poster) : null;
    }

    static bool Fresh(string poster, string clip) =>
        File.Exists(poster) && (!File.Exists(clip) || NewerThan(poster, clip));

    /// <summary>Whether the cached file was made after the clip last changed. Drives keep times
    /// to different steps (FAT to two seconds, rounded up), so two seconds' difference counts as
    /// the same moment.</summary>
    internal static bool NewerThan(string cached, string clip) =>
        File.GetLastWriteTimeUtc(cached) >= File.GetLastWriteTimeUtc(clip) - TimeSpan.FromSeconds(2);

    static async Task MakeAsync(string ffmpeg, string clip, string poster)
    {
        Directory.CreateDirectory(Folder);
        // Written under another name and moved in whole, so a reader never gets half a picture.
        var temp = Path.Combine(Folder, Guid.NewGuid().ToString("N") + ".jpg");
        try
        {
            foreach (var from in new[] { "1", "0" })
            {
                var (code, _) = await Ffmpeg.RunAsync(ffmpeg,
                    ["-hide_banner", "-loglevel", "error", "-ss", from, "-i", clip, "-frames:v", "1",
                     "-vf", "scale=480:-2", "-q:v", "4", "-y", temp], TimeSpan.FromSeconds(30));
                if (code == 0 && File.Exists(temp) && new FileInfo(temp).Length > 0)
                {
                    FileRetry.Move(temp, poster, overwrite: true);
                    return;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        finally
        {
            try { if (File.Exists(temp)) File.Delete(temp); } catch (IOException) { }
        }
    }

    /// <summary>
    /// A picture from disk, decoded to <paramref name="width"/> pixels wide when given (0 keeps its
    /// size). Read whole and frozen, so the file isn't held open and any thread may use it. Null
    /// when the file is missing or not a picture.
    /// </summary>
    public static ImageSource? Load(string file, int width = 0)
    {
        try
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
            bitmap.UriSource = new Uri(Path.GetFullPath(file));
            if (width > 0) bitmap.DecodePixelWidth = width;
            bitmap.EndInit();
            bitmap.Freeze();
            return bitmap;
        }
        catch (Exception ex) when (ex is IOException or NotSupportedException or UnauthorizedAccessException
                                   or ArgumentException or InvalidOperationException or UriFormatException)
        {
            return null;
        }
    }

    /// <summary>The clip changed in place (an edit, the camera burnt in): its pictures and length are made again.</summary>
    public static void Invalidate(string clip) => Delete(clip);

    /// <summary>The clip is gone: so are its cached pictures and length.</summary>
    public static void Delete(string clip)
    {
        var poster = PathFor(clip);
        foreach (var ext in Sidecars)
        {
            try { File.Delete(Path.ChangeExtension(poster, ext)); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }
}
