using System.IO;
using System.Text.RegularExpressions;

namespace POV;

// One picture in the corner of every clip, sized against the video itself so it looks
// the same at any resolution.
public static partial class Watermark
{
    /// <summary>
    /// 2 &lt;&lt; 20 is 2,097,152 bytes, or 2 MiB.
    /// </summary>
    public const long MaxBytes = 2 << 20;
    public const int MinSide = 32, MaxSide = 1024;

    // the picked picture is kept in the app's data folder
    public static string PathOf(string file) => file == null ? "" : Path.Combine(Settings.AppDataDir, file);

    // re-encodes the clip with the picture overlaid, trying the chosen encoder first and the CPU
    // one after; a second video stream and the audio are copied, and the output replaces the
    // clip only once it was written whole
    public static async Task<string> ApplyAsync(string ffmpeg, string clip, Settings settings, EncoderProfile encoder)
    {
        var picture = PathOf(settings.WatermarkFile);
        if (!settings.WatermarkEnabled || !File.Exists(picture)) return null;
        // The size comes from the first video stream in ffmpeg's probe output. With no match,
        // nothing is re-encoded.
        var size = Regex.Match((await Ffmpeg.RunAsync(ffmpeg, ["-hide_banner", "-i", clip], TimeSpan.FromSeconds(20))).Output,
            @"Video:.*?, (\d{2,5})x(\d{2,5})");
        if (!size.Success) return "couldn't read the video's size";
        var width = int.Parse(size.Groups[1].Value);
        // The picture is about 14% of the video width, kept between 48 and 480 and rounded down to
        // even. For example, 1920 wide gives 268.8, then 269, then 268; 320 wide gives 45, raised
        // to 48.
        var scale = Math.Clamp((int)Math.Round(width * 0.14), 48, 480) / 2 * 2;
        // The margin is 2% of the width, at least 8 pixels; 1920 wide gives 38.
        var margin = Math.Max(8, (int)Math.Round(width * 0.02));
        // Any other value, including "br", places the picture bottom right.
        var place = settings.WatermarkPosition switch
        {
            "tl" => $"x={margin}:y={margin}",
            "tr" => $"x=main_w-overlay_w-{margin}:y={margin}",
            "center" => "x=(main_w-overlay_w)/2:y=(main_h-overlay_h)/2",
            "bl" => $"x={margin}:y=main_h-overlay_h-{margin}",
            _ => $"x=main_w-overlay_w-{margin}:y=main_h-overlay_h-{margin}"
        };
        var graph = $"[1:v]scale={scale}:-2,format=rgba[wm];[0:v][wm]overlay={place}:format=auto,format=yuv420p[v]";
        var output = Path.Combine(Path.GetDirectoryName(clip), "watermarked.mp4");
        string error = null;
        // The CPU fallback keeps the chosen codec except av1, which becomes h264. With no encoder,
        // only the CPU attempt runs.
        var tried = new[] { encoder?.CodecArgs, Encoders.Build("cpu", encoder?.Codec == "av1" ? "h264" : encoder?.Codec ?? "h264", settings).CodecArgs }
            .Where(a => a != null).ToList();
        foreach (var attempt in tried)
        {
            var args = new List<string> { "-hide_banner", "-loglevel", "error",
                "-i", clip, "-i", picture, "-filter_complex", graph,
                "-map", "[v]", "-map", "0:v:1?", "-map", "0:a?", "-map_metadata", "0" };
            args.AddRange(attempt);
            // The optional second video stream is copied unchanged and not marked as default.
            args.AddRange(["-c:v:1", "copy", "-disposition:v:1", "0",
                "-c:a", "copy", "-movflags", "+faststart", "-y", output]);
            var (code, log) = await Ffmpeg.RunAsync(ffmpeg, args, TimeSpan.FromMinutes(10));
            // An exit code of 0 alone isn't enough: the output must exist and be non-empty before
            // it replaces the clip.
            if (code == 0 && File.Exists(output) && new FileInfo(output).Length > 0)
            { FileRetry.Move(output, clip, overwrite: true); return null; }
            // Only the last attempt's error is returned.
            error = Ffmpeg.LastLine(log);
            try { File.Delete(output); } catch (IOException) { }
        }
        return error ?? "ffmpeg failed";
    }

    public static readonly (string Name, string Id)[] Positions =
        [("Top left", "tl"), ("Top right", "tr"), ("Center", "center"), ("Bottom left", "bl"), ("Bottom right", "br")];
}
