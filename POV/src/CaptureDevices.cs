using System.Text.RegularExpressions;

namespace POV;

/// <summary>Talks to ffmpeg about the machine's capture cards: which ones exist,
/// what resolutions and framerates each offers, and which recording device
/// carries a card's audio.</summary>
public static partial class CaptureDevices
{
    /// <summary>Lists the capture devices dshow reports ("xxx (video)" lines).</summary>
    public static async Task<List<string>> ListAsync(string ffmpeg)
    {
        var outText = (await Ffmpeg.RunAsync(ffmpeg,
        [
            "-hide_banner", "-list_devices", "true", "-f", "dshow", "-i", "dummy"
        ], TimeSpan.FromSeconds(15))).Output;
        // Both "(video)" and "(none)" device lines are taken, and a name that appears more than
        // once is kept only once.
        return Regex.Matches(outText, "\"([^\"]+)\" \\((video|none)\\)")
            .Select(m => m.Groups[1].Value).Distinct().ToList();
    }

    /// <summary>True if a device with this exact name is plugged in.</summary>
    public static async Task<bool> PresentAsync(string ffmpeg, string name) =>
        (await ListAsync(ffmpeg))
        .Contains(name, StringComparer.OrdinalIgnoreCase);

    /// <summary>The capture modes a card offers, device-reported.</summary>
    public static async Task<List<Mode>> ModesAsync(string ffmpeg, string name)
    {
        var (_, outText) = await Ffmpeg.RunAsync(ffmpeg,
        [
            "-hide_banner", "-f", "dshow", "-list_options", "true",
            "-i", "video=" + name
        ], TimeSpan.FromSeconds(15));
        return ParseModes(outText);
    }

    /// <summary>Format × max capture size × framerate entries in dshow's
    /// "-list_options" output (both raw pixel formats and compressed codecs).</summary>
    public static List<Mode> ParseModes(string text)
    {
        var found = new List<Mode>();
        foreach (Match m in Regex.Matches(text,
            @"(pixel_format|vcodec)=([\w-]+)\s+min s=\d+x\d+ fps=[\d.]+\s+max s=(\d+)x(\d+) fps=([\d.]+)"))
        {
            // Fps is parsed with the invariant culture so "59.94" reads the same whatever the
            // system locale.
            var mode = new Mode(m.Groups[2].Value, m.Groups[1].Value == "vcodec",
                int.Parse(m.Groups[3].Value), int.Parse(m.Groups[4].Value),
                double.Parse(m.Groups[5].Value,
                    System.Globalization.CultureInfo.InvariantCulture));
            // Zero sizes or zero rates are dropped. Record equality compares all five fields, so a
            // mode listed twice (once per min size, say) is kept once.
            if (mode.Width > 0 && mode.Height > 0 && mode.Fps > 0 && !found.Contains(mode))
                found.Add(mode);
        }
        return found;
    }

    /// <summary>The mode we'd want given the choice: 59 fps or more first, then
    /// the biggest frame up to 1080 lines, then uncompressed before compressed,
    /// then the fastest (counted up to 60 fps). With only bigger modes offered
    /// (a 4K-max card), it picks among the smallest ones instead.</summary>
    public static Mode? PickBest(IReadOnlyList<Mode> modes)
    {
        if (modes.Count == 0) return null;
        // The cap is 1080 lines. If every mode is taller (only 2160 and 1440, say), all modes at
        // the smallest height (1440) stay in play.
        var usable = modes.Where(m => m.Height <= 1080).ToList();
        if (usable.Count == 0)
            usable = modes.Where(m => m.Height == modes.Min(x => x.Height)).ToList();

        // Prefer >= 59 fps over any slower option.
        return usable.OrderByDescending(m => Math.Min(m.Fps, 60) >= 59 ? 1 : 0)
                     .ThenByDescending(m => m.Height)
                     .ThenByDescending(m => m.Compressed ? 0 : 1)
                     .ThenByDescending(m => Math.Min(m.Fps, 60))
                     .ThenBy(m => m.Format is "nv12" ? 0 : m.Format is "yuyv422" ? 1 : 2)
                     .First();
    }

    /// <summary>True when a mode is an uncompressed 10-bit HDR pixel format.</summary>
    public static bool IsHdrFormat(Mode? mode) =>
        mode is { Compressed: false } && (mode.Format is "p010" or "p016" or "p210" or "v210" or "y210"
            or "p010le" or "p016le" or "p210le" or "x2rgb10le"
            || mode.Format.StartsWith("yuv420p10", StringComparison.Ordinal)
            || mode.Format.StartsWith("yuv422p10", StringComparison.Ordinal) );

    /// <summary>Tonemap chain to convert HDR → SDR.</summary>
    public const string HdrToSdr =
        "setparams=color_primaries=bt2020:color_trc=smpte2084:colorspace=bt2020nc:range=tv," +
        "zscale=t=linear:npl=100,format=gbrpf32le,zscale=p=bt709," +
        "tonemap=tonemap=hable:desat=0,zscale=t=bt709:m=bt709:r=tv";

    /// <summary>The -f dshow + -i args that open a device at its best mode.
    /// Ask for a 512 MB dshow queue and a 1024-frame ffmpeg thread queue so a
    /// hiccup downstream can't overrun the camera's buffers and kill the
    /// recording.</summary>
    public static List<string> InputArgs(string name, Mode? mode)
    {
        var args = new List<string> { "-f", "dshow", "-rtbufsize", "512M", "-thread_queue_size", "1024" };
        // "0.###" with the invariant culture gives "59.94" or "60", never "60.000" or a comma
        // decimal.
        if (mode is not null)
            args.AddRange(["-video_size", $"{mode.Width}x{mode.Height}",
                "-framerate", mode.Fps.ToString("0.###",
                    System.Globalization.CultureInfo.InvariantCulture)]);
        // Compressed modes go in as -vcodec, raw ones as -pixel_format, matching the key they were
        // parsed from.
        if (mode is not null)
            args.AddRange(mode.Compressed ? ["-vcodec", mode.Format]
                                          : ["-pixel_format", mode.Format]);
        args.AddRange(["-i", "video=" + name]);
        return args;
    }

    /// <summary>Which recording (capture) endpoint a capture card's audio shows up
    /// as — matched by name, since a card's digital audio is its own WASAPI device.
    /// Returns its id, or null (⇒ let dshow's audio flow in the stream).</summary>
    public static string? MatchAudio(string videoName,
        IEnumerable<(string id, string name)> recordingDevices)
    {
        var list = recordingDevices.ToList();
        // This is a substring match, and the first listed device that contains the card name wins.
        var containing = list.FirstOrDefault(d => d.name.Contains(videoName,
            StringComparison.OrdinalIgnoreCase));
        // With no match, FirstOrDefault yields a default tuple whose id is null.
        if (containing.id is not null) return containing.id;

        string[] generic = ["video", "audio", "capture", "device", "digital", "interface", "input", "usb", "hdmi", "microphone", "camera", "the"];
        // Short and generic words are dropped. "HDMI Capture Pro" leaves only "pro". A name made
        // only of such words gives no match.
        var words = Words(videoName).Where(w => w.Length >= 3 && !generic.Contains(w)).ToHashSet();
        if (words.Count == 0) return null;
        // Score is how many of the device's words are in the set. Ties keep the earlier device,
        // and an empty list scores 0, which returns null.
        var best = list.Select(d => (d.id, score: Words(d.name).Count(words.Contains)))
                       .OrderByDescending(x => x.score).FirstOrDefault();
        return best.score > 0 ? best.id : null;
    }

    /// <summary>
    /// Non-ASCII letters count as separators, so accented names split into ASCII fragments.
    /// </summary>
    private static IEnumerable<string> Words(string s) =>
        Regex.Split(s.ToLowerInvariant(), "[^a-z0-9]+").Where(w => w.Length > 0);

    /// <summary>A friendly sentence for the capture errors people actually
    /// hit, or null for anything else.</summary>
    public static string? ErrorHint(string line)
    {
        if (line.Contains("Could not run graph", StringComparison.OrdinalIgnoreCase)
            || line.Contains("already in use", StringComparison.OrdinalIgnoreCase))
            return Loc.T("capturedevices.your.capture.card.is.being.used");
        if (line.Contains("Could not find video device", StringComparison.OrdinalIgnoreCase))
            return Loc.T("capturedevices.pov.can.t.find.your.capture");
        if (line.Contains("Could not set video options", StringComparison.OrdinalIgnoreCase))
            return "Your capture card doesn't accept that mode. Pick another in Settings → Console.";
        return null;
    }

    public sealed record Mode(string Format, bool Compressed, int Width, int Height,
                              double Fps)
    {
        /// <summary>
        /// Key rounds fps to two decimals, so 59.9401 is stored as 59.94 and Parse(Key) may not
        /// equal the original mode.
        /// </summary>
        public string Key =>
            $"{Width}x{Height}@{Fps.ToString("0.##",
                System.Globalization.CultureInfo.InvariantCulture)}:{Format}"
            + (Compressed ? "*" : "");

        /// <summary>
        /// The label rounds the rate: 59.94 shows as "60 fps".
        /// </summary>
        public string Label => $"{Width}×{Height} at {Math.Round(Fps)} fps · "
            + (Compressed ? $"{Format.ToUpperInvariant()} (compressed, more CPU)" : Format);

        /// <summary>Rebuilds a mode from its Key; null if it doesn't parse.</summary>
        public static Mode? Parse(string key)
        {
            // A null key is treated as empty, fails the match and gives null.
            var m = Regex.Match(key ?? "", @"^(\d+)x(\d+)@([\d.]+):([\w-]+)(\*?)$");
            return m.Success ? new Mode(m.Groups[4].Value, m.Groups[5].Value == "*",
                int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value),
                double.Parse(m.Groups[3].Value,
                    System.Globalization.CultureInfo.InvariantCulture)) : null;
        }
    }
}
