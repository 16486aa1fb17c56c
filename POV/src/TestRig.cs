namespace POV;

/// Test mode for the capture pipeline: synthetic video and tone sources and
/// encoders that can be made to fail on purpose.
///
/// Nothing here takes effect until something calls <see cref="Enable"/>, which
/// sets <see cref="Active"/> and reads POV_TEST_SOURCE / POV_TEST_ENCODER /
/// POV_FAIL_ENCODERS from the environment.
public static class TestRig
{
    /// <summary>ffmpeg filter used in place of the screen and webcam grabbers.
    /// {fps} is replaced with the capture rate.</summary>
    public static string VideoSource { get; private set; } =
        "testsrc2=size=1280x720:rate={fps}";

    /// <summary>Encoder to request.</summary>
    public static string Encoder { get; private set; } = "cpu";

    /// <summary>Encoders that are made to fail on purpose.</summary>
    public static HashSet<string> FailEncoders { get; private set; } =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Only Enable sets this, and nothing shown clears it.
    /// </summary>
    public static bool Active { get; private set; }

    public static bool Mixer { get; set; }

    /// <summary>Per-row tone frequencies, so the mixer's per-row routing is
    /// observable by listening rather than by inference.</summary>
    public static readonly Dictionary<string, double> RowTones = new()
    {
        ["game"] = 440, ["voice"] = 660, ["mic"] = 880, ["other"] = 1100, ["music"] = 1320
    };

    /// <summary>
    /// An unknown kind yields an empty list, not an exception.
    /// </summary>
    public static List<(string Label, NAudio.Wave.IWaveIn Source)> RowSources(string kind)
    {
        // Each call builds a new ToneSource; the caller starts, stops and disposes it.
        return RowTones.TryGetValue(kind, out var hz)
            ? new List<(string, NAudio.Wave.IWaveIn)> { ($"test tone {hz:0} Hz", new ToneSource(hz)) }
            : new();
    }

    /// <summary>Codec to request.</summary>
    public static string Codec { get; set; } = "h264";

    public static string? CpuPreset { get; set; }

    /// <summary>Distinct tone per track, so mixer routing is checkable by listening.</summary>
    public static readonly double[] TrackTones = { 440, 660, 880 };

    public static bool SteadySource { get; set; }

    /// <summary>One tone source for the given track.</summary>
    public static List<(string Label, NAudio.Wave.IWaveIn Source)> Sources(int track)
        => new() { ($"test tone {TrackTones[track]:0} Hz", new ToneSource(TrackTones[track])) };

    public static string? ReplayFolder { get; set; }

    public static string? HistoryFile { get; set; }

    public static void Enable(string? video = null, string? encoder = null)
    {
        Active = true;
        // Every call rereads the environment; with no argument and no variable this resets to the
        // default instead of keeping an earlier value.
        VideoSource = video
            ?? Environment.GetEnvironmentVariable("POV_TEST_SOURCE")
            ?? "testsrc2=size=1280x720:rate={fps}";
        // Unlike VideoSource, this falls back to the current value, so an earlier choice survives.
        Encoder = encoder
            ?? Environment.GetEnvironmentVariable("POV_TEST_ENCODER")
            ?? Encoder;
        // "a, ,b" gives {a, b}, because blanks are dropped and entries trimmed; an unset variable
        // gives an empty set.
        FailEncoders = new HashSet<string>(
            (Environment.GetEnvironmentVariable("POV_FAIL_ENCODERS") ?? "")
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
            StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Replaces the whole set; calling it with no arguments clears it.
    /// </summary>
    public static void FailOnPurpose(params string[] encoders)
        => FailEncoders = new HashSet<string>(encoders, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// With fps 30 the default becomes "testsrc2=size=1280x720:rate=30"; the invariant culture
    /// keeps the digits plain.
    /// </summary>
    public static string VideoGraph(int fps)
        => VideoSource.Replace("{fps}", fps.ToString(System.Globalization.CultureInfo.InvariantCulture));
}
