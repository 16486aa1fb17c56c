using System.Globalization;
using System.Text.RegularExpressions;

namespace POV;

/// <summary>How an <see cref="EditProject"/> becomes a file or a picture: one ffmpeg filter graph
/// built from the project, so the export, the editor's stills and the look tiles all draw the same
/// way. Also the probing the editor and its neighbours need.</summary>
public static partial class EditRender
{
    /// <summary>One overlay drawn to a transparent PNG at (X, Y) of the frame, shown Start..End.</summary>
    public sealed record OverlayImage(string File, int X, int Y, double Start, double End, double FadeIn, double FadeOut);

    /// <summary>What an export ended with: the file and its size, or why it failed.</summary>
    public sealed record Result(bool Ok, string Path, long Bytes, string Message);

    /// <summary>What an audio track carries, read off its title.</summary>
    public enum Role { Mix, Game, Voice, Mic, Extra, Silent }

    /// <summary>Draws the picture overlays (text, shapes, stickers) to PNGs at a frame size. Set by
    /// OverlayRenderer.Register, because only WPF can draw them; without it they are left out.</summary>
    public static Func<IReadOnlyList<EditOverlay>, int, int, string, Task<List<OverlayImage>>>? Painter { get; set; }

    /// <summary>The looks, by key, with their names; "none" first.</summary>
    public static readonly (string Key, string Name)[] Looks =
    [
        ("none", Loc.T("editor.look.none")),
        ("vivid", Loc.T("editor.look.vivid")),
        ("warm", Loc.T("editor.look.warm")),
        ("cool", Loc.T("editor.look.cool")),
        ("cinematic", Loc.T("editor.look.cinematic")),
        ("faded", Loc.T("editor.look.faded")),
        ("vintage", Loc.T("editor.look.vintage")),
        ("dramatic", Loc.T("editor.look.dramatic")),
        ("bw", Loc.T("editor.look.bw")),
        ("noir", Loc.T("editor.look.noir")),
    ];

    /// <summary>The ffmpeg filter of a look at full strength; null for none or an unknown key.</summary>
    internal static string? LookFilter(string? key) => key switch
    {
        "vivid" => "eq=saturation=1.6:contrast=1.08",
        "warm" => "colorbalance=rs=0.12:gs=0.02:bs=-0.12:rm=0.08:bm=-0.08,eq=saturation=1.1",
        "cool" => "colorbalance=rs=-0.1:bs=0.14:rm=-0.06:bm=0.1",
        "cinematic" => "colorbalance=rs=-0.08:bs=0.1:rh=0.1:bh=-0.08,eq=contrast=1.12:saturation=0.9",
        "faded" => "eq=contrast=0.8:brightness=0.06:saturation=0.65",
        "vintage" => "curves=preset=vintage",
        "dramatic" => "eq=contrast=1.35:saturation=1.2:brightness=-0.03",
        "bw" => "hue=s=0",
        "noir" => "hue=s=0,eq=contrast=1.45:brightness=-0.04",
        _ => null,
    };

    internal static string N(double v) => v.ToString("0.######", CultureInfo.InvariantCulture);
    static int Even(double v) => Math.Max(2, (int)Math.Round(v / 2) * 2);

    // ---- probing ---------------------------------------------------------------------------

    /// <summary>Size, rate, length, audio track titles and the camera of a file, read off ffmpeg's
    /// own listing of it; null when it has no picture or can't be read.</summary>
    public static async Task<SourceInfo?> ProbeAsync(string ffmpeg, string path)
    {
        if (!File.Exists(path)) return null;
        var (_, log) = await Ffmpeg.RunAsync(ffmpeg, new List<string> { "-hide_banner", "-i", path }, TimeSpan.FromSeconds(20));
        return Parse(log);
    }

    /// <summary>Reads an <c>ffmpeg -i</c> listing. The first video stream is the picture, a later
    /// one named Camera is the camera, and each audio stream's title (or handler name) is its
    /// track's title.</summary>
    internal static SourceInfo? Parse(string log)
    {
        int width = 0, height = 0, cameraW = 0, cameraH = 0, videos = 0;
        double fps = 0;
        var titles = new List<string>();
        string? kind = null;
        var sizes = new List<(int W, int H)>();
        foreach (var raw in log.Split('\n'))
        {
            var line = raw.Trim();
            if (line.StartsWith("Stream #", StringComparison.Ordinal))
            {
                kind = line.Contains(": Video:") ? "video" : line.Contains(": Audio:") ? "audio" : "other";
                if (kind == "video")
                {
                    var size = Regex.Match(line, @", (\d{2,5})x(\d{2,5})");
                    var w = size.Success ? int.Parse(size.Groups[1].Value) : 0;
                    var h = size.Success ? int.Parse(size.Groups[2].Value) : 0;
                    // Cover art and thumbnails ride along as attached pictures: not the picture.
                    if (line.Contains("(attached pic)")) { kind = "other"; continue; }
                    videos++;
                    sizes.Add((w, h));
                    if (videos == 1)
                    {
                        (width, height) = (w, h);
                        var rate = Regex.Match(line, @", ([\d.]+) (fps|tbr)");
                        if (rate.Success) double.TryParse(rate.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out fps);
                    }
                }
                else if (kind == "audio") titles.Add("");
                continue;
            }
            var meta = Regex.Match(line, @"^(title|handler_name)\s*:\s*(.*)$");
            if (!meta.Success) continue;
            var value = meta.Groups[2].Value.Trim();
            if (kind == "audio" && titles.Count > 0)
            {
                // A muxer's own handler names say nothing; a title wins over a handler name.
                if (meta.Groups[1].Value == "title" || titles[^1].Length == 0 && !IsDefaultHandler(value))
                    titles[^1] = value;
            }
            else if (kind == "video" && videos >= 2 && value == "Camera" && cameraW == 0)   // CameraRecorder.StreamTitle
                (cameraW, cameraH) = sizes[^1];
        }
        if (width <= 0 || height <= 0) return null;
        double seconds = ClipLibrary.HeaderSeconds(log) ?? 0;
        return new SourceInfo(width, height, fps > 0 ? fps : 30, seconds, titles.ToArray(),
            cameraW > 0 && cameraH > 0 ? (double)cameraW / cameraH : 0);
    }

    static bool IsDefaultHandler(string name) =>
        name is "SoundHandler" or "VideoHandler" or "Sound Media Handler" or "Video Media Handler"
            or "Core Media Audio" or "Core Media Video" or "";

    /// <summary>Every source of the project by path; null when one of them can't be read.</summary>
    public static async Task<Dictionary<string, SourceInfo>?> ProbeAllAsync(string ffmpeg, EditProject project)
    {
        var result = new Dictionary<string, SourceInfo>(StringComparer.OrdinalIgnoreCase);
        foreach (var path in project.Segments.Select(s => s.Path).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var info = await ProbeAsync(ffmpeg, path);
            if (info is null) return null;
            result[path] = info;
        }
        return result;
    }

    /// <summary>How long a sound file plays, in seconds; 0 when it can't be read.</summary>
    public static async Task<double> AudioLengthAsync(string ffmpeg, string path)
    {
        if (!File.Exists(path)) return 0;
        return await ClipLibrary.ProbeSecondsAsync(ffmpeg, path) ?? 0;
    }

    // ---- what plays ------------------------------------------------------------------------

    /// <summary>One role per audio title, in order. A lone track is the clip's sound. When the
    /// recorder split the sound out, its Mix is left silent so nothing plays twice.</summary>
    public static Role[] Roles(SourceInfo source)
    {
        var titles = source.AudioTitles;
        if (titles.Length == 1) return [Role.Game];
        static Role Of(string t) => t switch
        {
            "Mix" => Role.Mix,
            "Game" or "Desktop audio" => Role.Game,
            "Voice chat" => Role.Voice,
            "Microphone" => Role.Mic,
            "" => Role.Silent,
            _ => Role.Extra,
        };
        var roles = titles.Select(Of).ToArray();
        var split = roles.Any(r => r is Role.Game or Role.Voice or Role.Mic);
        // A Mix with nothing split out of it is the clip's sound itself.
        if (!split)
            for (var i = 0; i < roles.Length; i++)
                if (roles[i] == Role.Mix) roles[i] = Role.Game;
        // Untitled tracks alone (an imported file) are the clip's sound too.
        if (roles.Length > 0 && roles.All(r => r == Role.Silent)) roles[0] = Role.Game;
        return roles;
    }

    /// <summary>The level of each track: the clip's own volume times its role's level, times the
    /// segment's level for that title.</summary>
    public static float[] TrackGains(IReadOnlyList<string> titles, EditProject project, double volume, EditSegment segment)
    {
        var roles = Roles(new SourceInfo(0, 0, 0, 0, titles.ToArray()));
        var gains = new float[titles.Count];
        for (var i = 0; i < titles.Count; i++)
        {
            double level = roles[i] switch
            {
                Role.Game => project.GameVolume,
                Role.Voice => project.VoiceVolume,
                Role.Mic => project.MicVolume,
                Role.Extra => project.TrackVolume(titles[i]),
                _ => 0,
            };
            gains[i] = (float)Math.Max(0, volume * level * segment.TrackVolume(titles[i]));
        }
        return gains;
    }

    /// <summary>The project's brightness, contrast and saturation as one filter; null when neutral.</summary>
    public static string? ColorFilter(EditProject project) =>
        Math.Abs(project.Brightness) < 0.001 && Math.Abs(project.Contrast - 1) < 0.001 && Math.Abs(project.Saturation - 1) < 0.001
            ? null
            : $"eq=brightness={N(project.Brightness)}:contrast={N(project.Contrast)}:saturation={N(project.Saturation)}";

    /// <summary>The output frame: the first clip's size in the project's shape, at the export's
    /// quality ("1080" and "720" set the short side, "size" caps it at 1080), and its rate.</summary>
    public static (int Width, int Height, int Fps) Canvas(EditProject project, SourceInfo first)
    {
        var fps = project.Export.Fps > 0 ? project.Export.Fps : (int)Math.Clamp(Math.Round(first.Fps), 1, 240);
        if (project.Width > 0 && project.Height > 0) return (Even(project.Width), Even(project.Height), fps);
        double aspect = project.Aspect > 0 ? project.Aspect : (double)first.Width / Math.Max(1, first.Height);
        double shortSide = Math.Min(first.Width, first.Height);
        shortSide = project.Export.Quality switch
        {
            "1080" => 1080,
            "720" => 720,
            "size" => Math.Min(shortSide, 1080),
            _ => shortSide,
        };
        return aspect >= 1
            ? (Even(shortSide * aspect), Even(shortSide), fps)
            : (Even(shortSide), Even(shortSide / aspect), fps);
    }
}
