using System.Globalization;
using System.IO;

namespace POV;

/// <summary>Exports a time range of a recording as a new MP4; the original file is left untouched.
///   - the first video stream is re-encoded to H.264, trying NVENC, AMF and QSV before libx264.
///   - a second video stream, if present, is copied as-is with <c>-disposition:v:1 0</c>.
///   - audio is copied; <c>-map_metadata 0</c> carries the source metadata over.
///   - output gets <c>+faststart</c>; a failed attempt's partial file is deleted.
/// Returns null on success, otherwise the last ffmpeg error line.</summary>
public static class ClipTrim
{
    public static async Task<string?> SaveAsync(string ffmpeg, string source, string output,
        double start, double end)
    {
        // -t takes a duration, not an end time: start 10, end 25 gives "-t 15". The trailing "?"
        // lets a missing second video or audio stream pass.
        var common = new List<string>
        {
            "-hide_banner", "-loglevel", "error",
            "-ss", Seconds(start), "-i", source, "-t", Seconds(end - start),
            "-map", "0:v:0", "-map", "0:v:1?", "-map", "0:a?",
            "-map_metadata", "0",
            "-c:a", "copy",
        };
        string? lastError = null;
        // try each encoder until one works
        foreach (var enc in new[]
        {
            new[] { "-c:v:0", "h264_nvenc", "-preset", "p5", "-cq", "19" },
            new[] { "-c:v:0", "h264_amf", "-quality", "quality", "-rc", "cqp", "-qp_i", "19", "-qp_p", "21" },
            new[] { "-c:v:0", "h264_qsv", "-global_quality", "19" },
            new[] { "-c:v:0", "libx264", "-preset", "fast", "-crf", "18", "-pix_fmt:v:0", "yuv420p" },
        })
        {
            // A fresh copy per attempt keeps one encoder's options out of the next.
            var args = new List<string>(common);
            args.AddRange(enc);
            args.AddRange(new[] { "-c:v:1", "copy", "-disposition:v:1", "0" });
            args.AddRange(new[] { "-movflags", "+faststart", "-f", "mp4", "-y", output });
            var (code, log) = await Ffmpeg.RunAsync(ffmpeg, args, TimeSpan.FromMinutes(30));
            // Exit code 0 alone is not accepted; an empty output also counts as failure.
            if (code == 0 && File.Exists(output) && new FileInfo(output).Length > 0) return null;
            lastError = Ffmpeg.LastLine(log);
            try { File.Delete(output); } catch (IOException) { }
        }
        return lastError ?? "ffmpeg failed";
    }

    /// <summary>
    /// Invariant culture keeps "." as the decimal separator on every locale; "0.###" rounds to
    /// milliseconds, so 12.34567 gives "12.346".
    /// </summary>
    internal static string Seconds(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);
}
