using System.IO;
namespace POV;

/// <summary>
/// The "Automatic" quality: what this PC records well, from its screen, processor, power and
/// whether a graphics card encodes. Also the lighter steps the recorder takes when it can't keep
/// up (1 to 4, each adding to the one before), and the preset an older settings file meant.
/// </summary>
public static class QualityPicker
{
    // The resolutions the settings offer, largest first, with the rate each gets at 60 FPS.
    static readonly (string Name, int Height, int Mbps)[] Ladder =
    [
        ("2160p", 2160, 60), ("1440p", 1440, 40), ("1080p", 1080, 30),
        ("720p", 720, 15), ("480p", 480, 8), ("360p", 360, 5),
    ];

    // The fixed presets of the quality page: low, standard and high.
    static readonly (string Preset, string Resolution, int Fps, int Mbps)[] Presets =
    [
        ("low", "360p", 24, 5), ("standard", "720p", 60, 15), ("high", "1080p", 60, 30),
    ];

    public const int Lightest = 4;

    /// <summary>
    /// A graphics card records up to 1080p at 60 FPS in the chosen codec. The processor alone
    /// records H.264, at a size its threads can carry: 16 or more 1080p 60, 8 or more 720p 60,
    /// 4 or more 720p 30, fewer 480p 30. Never above the screen's own size or refresh rate, and
    /// at most 30 FPS on battery.
    /// </summary>
    public static (string Resolution, int Fps, int BitrateMbps, string Codec) Choose(PcFacts facts, string codec)
    {
        var screen = ScreenStep(facts.ScreenHeight);
        int step;
        int fps;
        if (facts.GpuEncoder)
        {
            step = Index("1080p");
            fps = 60;
        }
        else
        {
            codec = "h264";
            (step, fps) = facts.Threads switch
            {
                >= 16 => (Index("1080p"), 60),
                >= 8 => (Index("720p"), 60),
                >= 4 => (Index("720p"), 30),
                _ => (Index("480p"), 30),
            };
        }
        step = Math.Max(step, screen);
        fps = Math.Min(fps, PcInfo.NominalHz(facts.RefreshHz));
        if (facts.OnBattery) fps = Math.Min(fps, 30);
        return (Ladder[step].Name, fps, Rate(step, fps), codec);
    }

    /// <summary>The settings the recorder uses: the automatic choice when the preset is
    /// "auto", the person's own values otherwise, then the lighter steps.</summary>
    public static Settings Effective(Settings s, PcFacts facts, int relief)
    {
        var e = s.Clone();
        if (s.QualityPreset == "auto")
            (e.Resolution, e.Fps, e.BitrateMbps, e.Codec) = Choose(facts, s.Codec);
        relief = Math.Clamp(relief, 0, Lightest);
        // 1: three quarters of the bitrate.
        if (relief >= 1) e.BitrateMbps = Math.Max(2, e.BitrateMbps * 3 / 4);
        // 2: at most 30 frames a second.
        if (relief >= 2) e.Fps = Math.Min(e.Fps, 30);
        // 3: one resolution lower than recorded ("native" counts as the screen's own step).
        if (relief >= 3)
        {
            var step = e.Resolution == "native" ? ScreenStep(facts.ScreenHeight) : Index(e.Resolution);
            e.Resolution = Ladder[Math.Min(Math.Max(step, 0) + 1, Ladder.Length - 1)].Name;
        }
        // 4, the lightest: 720p at most, with its 30 FPS rate at most.
        if (relief >= Lightest)
        {
            var step = Math.Max(Index(e.Resolution), Index("720p"));
            e.Resolution = Ladder[step].Name;
            e.BitrateMbps = Math.Min(e.BitrateMbps, Rate(step, 30));
        }
        return e;
    }

    /// <summary>What a lighter step does, for the log and the notice.</summary>
    public static string Describe(int step) => Math.Clamp(step, 0, Lightest) switch
    {
        0 => Loc.T("qualitypicker.full.quality"),
        1 => Loc.T("qualitypicker.lower.bitrate"),
        2 => Loc.T("qualitypicker.lower.bitrate.30.fps"),
        3 => Loc.T("qualitypicker.lower.resolution.30.fps"),
        _ => Loc.T("qualitypicker.720p.30.fps.at.most"),
    };

    /// <summary>
    /// The preset a settings file from before presets meant: its values if they are one of the
    /// fixed presets, "custom" if the person set their own, "auto" when nothing was set.
    /// </summary>
    public static string PresetFor(string? resolution, int fps, int bitrateMbps)
    {
        if (string.IsNullOrEmpty(resolution)) return "auto";
        foreach (var p in Presets)
            if (p.Resolution == resolution && p.Fps == fps && p.Mbps == bitrateMbps) return p.Preset;
        return "custom";
    }

    static int Index(string? resolution) => Array.FindIndex(Ladder, r => r.Name == resolution);

    /// <summary>The largest step that fits the screen's height (360p for anything smaller).</summary>
    static int ScreenStep(int height)
    {
        var step = Array.FindIndex(Ladder, r => r.Height <= height);
        return step < 0 ? Ladder.Length - 1 : step;
    }

    /// <summary>The step's 60 FPS rate; 30 FPS and under take 60% of it (1080p 30 gets 18).</summary>
    static int Rate(int step, int fps) =>
        fps > 30 ? Ladder[step].Mbps : Math.Max(2, (int)Math.Round(Ladder[step].Mbps * 0.6));
}
