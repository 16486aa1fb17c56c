using System.Text.RegularExpressions;

namespace POV;

/// <summary>
/// Which encoders, and which codecs, to try for a given setting, as a list rather
/// than one answer: vendors don't always cover their own codecs, and the only way to
/// find out one won't encode YOUR input is to try it.
/// </summary>
/// <remarks>
/// The requested codec comes first, H.264 behind it; within each codec the hardware
/// encoders are tried in order, and the CPU encoder comes last.
/// </remarks>
public static class EncoderChain
{
    /// <param name="requested">auto, a vendor name, or an encoder name: what the setting says.</param>
    /// <param name="codec">The codec asked for; H.264 is always tried behind it.</param>
    /// <param name="intelDrivesScreen">Auto only: Quick Sync joins the chain, behind the
    /// discrete GPUs.</param>
    public static List<(string Name, string Codec)> Build(string requested, string codec,
                                                          bool intelDrivesScreen,
                                                          Func<string, string, bool>? failed = null)
    {
        failed ??= (_, _) => false;
        // H.264 asked for directly is listed once, not twice.
        string[] codecs = codec == "h264" ? new[] { "h264" } : new[] { codec, "h264" };
        string[] encoders = requested switch
        {
            "auto" => intelDrivesScreen
                ? new[] { "nvenc", "nvencnobf", "nvenccopy", "amf", "amfcopy", "qsv" }
                : new[] { "nvenc", "nvencnobf", "nvenccopy", "amf", "amfcopy" },
            "nvenc" => new[] { "nvenc", "nvencnobf", "nvenccopy" },
            "amf" => new[] { "amf", "amfcopy" },
            "cpu" => Array.Empty<string>(),
            // Any other name: try it as given.
            _ => new[] { requested },
        };
        var chain = new List<(string, string)>();
        foreach (var c in codecs)
            foreach (var ec in encoders)
                if (!failed(ec, c)) chain.Add((ec, c));
        // The CPU entry is always H.264 and is never checked against failed. A named encoder gets
        // it only when all of its pairs were dropped.
        if (requested == "auto" || requested == "cpu" || chain.Count == 0)
            chain.Add(("cpu", "h264"));
        return chain;
    }

    /// <summary>What to fall back to when this pair produced nothing.</summary>
    public static (string Name, string Codec)? After(List<(string, string)> chain, string name, string codec)
    {
        int i = chain.IndexOf((name, codec));
        // The last entry, or a pair not in the chain, has nothing to fall back to.
        return i >= 0 && i + 1 < chain.Count ? chain[i + 1] : null;
    }
}

/// <summary>
/// How far an encoder sits behind the recorded frame.
/// </summary>
public static class EncoderLatency
{
    public const double MuxAllowance = 0.15;

    private static readonly byte[] X264Tag = System.Text.Encoding.ASCII.GetBytes("x264 - core");

    /// <summary>
    /// The x264 options string libx264 writes into the stream, read from after "options:" up to
    /// the terminating NUL (or at most 4096 bytes). Null when there is none.
    /// </summary>
    public static string? FindX264Options(ReadOnlySpan<byte> data)
    {
        int at = data.IndexOf(X264Tag);
        if (at < 0) return null;
        var tail = data[at..];
        int end = tail.IndexOf((byte)0);
        // Without a NUL the text is cut at 4096 bytes, or at the end of the data if shorter.
        if (end < 0) end = Math.Min(tail.Length, 4096);
        string all = System.Text.Encoding.ASCII.GetString(tail[..end]);
        int idx = all.IndexOf("options:", StringComparison.Ordinal);
        // 8 is the length of "options:".
        return idx < 0 ? null : all[(idx + 8)..].Trim();
    }

    static int Num(string key, int fallback, string o) =>
        System.Text.RegularExpressions.Regex.Match(o, @"(?:^| )" + System.Text.RegularExpressions.Regex.Escape(key) + "=(\\d+)")
            is { Success: true } m ? int.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) : fallback;

    /// <summary>
    /// Seconds of pipeline before the first output, from a libx264 options string: the larger of
    /// bframes and rc_lookahead (the lookahead only when mbtree or a vbv buffer uses it), plus
    /// threads-1 unless slice threading, plus sync_lookahead+1, divided by the fps.
    /// </summary>
    public static double FromX264(string options, double fps)
    {
        int Option(string key, int fallback = 0) => Num(key, fallback, options);
        int bframes = Option("bframes"), la = Option("rc_lookahead");
        bool sliced = Option("sliced_threads") == 1;
        int extra = Math.Max(0, Option("threads", 1) - 1);
        bool windowUsed = Option("mbtree") == 1 || Option("vbv_bufsize") > 0;
        int window = Math.Max(bframes, windowUsed ? la : 0) + (sliced ? 0 : extra);
        // With bframes=3 rc_lookahead=40 mbtree=1 threads=12 sync_lookahead=0 at 60 fps: window
        // 40+11=51, so 52/60 ≈ 0.87 s. An fps below 1 counts as 1.
        return (window + Option("sync_lookahead") + 1) / Math.Max(1.0, fps);
    }

    /// <summary>
    /// Rough seconds behind the frame, by encoder family: frames (CPU 21, NVENC 10, AMF 3,
    /// anything else 4) divided by the fps.
    /// </summary>
    public static double Estimate(string encoder, double fps) =>
        (encoder switch
        {
            null => 4,
            "cpu" => 21,
            _ when encoder.StartsWith("nvenc", StringComparison.Ordinal) => 10,
            _ when encoder.StartsWith("amf", StringComparison.Ordinal) => 3,
            _ when encoder.StartsWith("qsv", StringComparison.Ordinal) => 4,
            _ => 4,
        }) / Math.Max(1, fps);

}
