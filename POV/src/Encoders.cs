using System.IO;

namespace POV;

/// <summary>One ffmpeg video-encoder recipe, independent of the capture source and codec.</summary>
/// <param name="PrepareFilter">Filter chain that moves ddagrab frames to something this encoder
///     takes (ddagrab hands over D3D11). Null when the encoder reads the GPU frame directly.</param>
/// <param name="CodecArgs">Codec name plus its rate control.</param>
public record EncoderProfile(string Name, string Codec, string? PrepareFilter, string[] CodecArgs)
{
    /// <summary>How it shows up in the log.</summary>
    public string DisplayName => (Name.EndsWith("copy") ? Name[..^4] + " (compatible)" : Name) + " " + Codec;

    /// <summary>What this recipe uses: "nvenc", "amf", "qsv", or "cpu". The grouping behind
    /// quality-preset and custom rate-control handling.</summary>
    public string Family => Name switch
    {
        "qsv" => "qsv",
        "nvenc" or "nvencnobf" or "nvenccopy" => "nvenc",
        "amf" or "amfcopy" => "amf",
        _ => "cpu",
    };
}

public static class Encoders
{
    // Cache file left from an older version.
    static readonly string OldCacheFile = Path.Combine(Settings.AppDataDir, "encoder.txt");

    static readonly object historyGate = new();

    // Everything the self-check produces goes here instead, so the test leaves the app
    // exactly as it found it.
    private static string HistoryFile
    {
        get
        {
            if (!TestRig.Active) return Path.Combine(Settings.AppDataDir, "hardware.json");
            // Without a chosen file, each process gets its own temp file, so parallel self-checks
            // don't share history.
            return TestRig.HistoryFile ?? Path.Combine(Path.GetTempPath(), $"POV-selfcheck-hardware-{Environment.ProcessId}.json");
        }
    }

    // GPU driver versions, the ffmpeg build and the displays: what the remembered answers depend on.
    static string Fingerprint(string ffmpeg)
    {
        // The leading "3" is a fixed entry; changing it changes every fingerprint, so answers
        // saved under the old value stop matching.
        var parts = new List<string> { "3" };
        try
        {
            const string key = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}";
            using var gpus = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(key);
            foreach (var sub in gpus?.GetSubKeyNames() ?? Array.Empty<string>())
            {
                // Only subkeys whose names parse as integers are read as adapters; any other
                // subkey is skipped.
                if (!int.TryParse(sub, out _)) continue;
                using var gpu = gpus!.OpenSubKey(sub);
                if (gpu?.GetValue("DriverDesc") is string desc)
                    parts.Add($"{desc} {gpu.GetValue("DriverVersion")}");
            }
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException) { }
        // ffmpeg itself: a different build may support different encoders.
        try
        {
            var fi = new FileInfo(ffmpeg);
            // Size plus write time stand in for the ffmpeg build, so replacing the executable
            // changes the fingerprint.
            parts.Add($"{fi.Length}-{fi.LastWriteTimeUtc.Ticks}");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        parts.Add(string.Join(";", PcInfo.Displays().Select(d => $"{d.Adapter} {d.Width}x{d.Height}")));
        return string.Join("|", parts);
    }

    // Drops the in-memory copy so the next History call reads the file again.
    public static void ReloadHistory() { lock (historyGate) history = null; }

    static EncoderHistory? history;
    public static EncoderHistory History(string ffmpeg) { lock(historyGate) {
        if (history != null) return history;
        history = EncoderHistory.Load(HistoryFile, Fingerprint(ffmpeg));
        // encoder.txt is left from an older version; nothing reads it anymore.
        if (!TestRig.Active) try { File.Delete(OldCacheFile); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        return history;
    }}

    static void SaveHistory() { lock(historyGate) history?.Save(HistoryFile); }
    public static void SaveHistoryNow() => SaveHistory();

    public static void RecordFailure(string ffmpeg, EncoderProfile profile)
    {
        lock(historyGate) History(ffmpeg).RecordFailure(profile.Name, profile.Codec, EncoderHistory.ThisRun);
        SaveHistory();
    }

    // Clears the remembered winner so the next selection tests again.
    public static void Forget() { lock(historyGate) { if (history != null) history.Winner = null; } SaveHistory(); }

    // For the log: combos that failed before.
    public static string KnownFailing(string ffmpeg)
    {
        var h = History(ffmpeg);
        var all = h.Failed.Select(k => k + " (failed)").Concat(h.Suspect.Keys.Select(k => k + " (failed once)")).ToList();
        return all.Count == 0 ? "none" : string.Join(", ", all);
    }

    // True when an earlier test found no GPU encoder for this codec.
    public static bool CantRecord(string ffmpeg, string codec) {
        var h = History(ffmpeg);
        // h264 is never reported as unrecordable, matching TestAsync, which never adds h264 to
        // NoGpuFor.
        lock(historyGate) return codec != "h264" && h.NoGpuFor.Contains(codec);
    }

    // Whether the monitor being recorded (or the primary one) is driven by an Intel adapter.
    static bool IntelDrivesScreen(int monitor)
    {
        var displays = PcInfo.Displays();
        // An out-of-range index, such as a negative one, falls back to the primary display; with
        // no primary, the result is false.
        var d = monitor < 0 || monitor >= displays.Count
            ? displays.FirstOrDefault(x => x.Primary) : displays[monitor];
        return d?.Adapter.Contains("Intel", StringComparison.OrdinalIgnoreCase) == true;
    }

    // The recording chain for the user's encoder and codec settings, without the combos this
    // machine has rejected.
    public static List<(string name, string codec)> Chain(string ffmpeg, Settings s)
    {
        var h = History(ffmpeg);
        lock (historyGate) return EncoderChain.Build(s.Encoder, s.Codec, IntelDrivesScreen(s.MonitorIndex), h.IsFailed);
    }

    // Picks the encoder to record with. Every failure is logged so the log shows what the app
    // actually did.
    public static async Task<EncoderProfile?> SelectAsync(string ffmpeg, Settings s, Action<string> log)
    {
        if (TestRig.Active && TestRig.Encoder != "auto")
        {
            // Test mode isolates one recipe.
            var test = Build(TestRig.Encoder, TestRig.Encoder == "cpu" ? TestRig.Codec : s.Codec, s);
            // Only the value after "-preset" is replaced, in a copy of the arguments, and only
            // when that flag exists.
            if (TestRig.CpuPreset is { } preset && Array.IndexOf(test.CodecArgs, "-preset") is var pi and >= 0)
            {
                var args = (string[])test.CodecArgs.Clone();
                args[pi + 1] = preset;
                test = test with { CodecArgs = args };
            }
            var error = await TryAsync(ffmpeg, test, s);
            log(error == null ? "encoder selected: " + test.DisplayName + " (self-check)"
                : "encoder " + test.Name + " unavailable: " + error);
            return error == null ? test : null;
        }

        var chain = Chain(ffmpeg, s);

        // Hardware was picked before: when the chain still starts with the remembered winner,
        // use it without testing again.
        if (History(ffmpeg).RememberedWinner is { } remembered && chain.Count > 0 && chain[0] == remembered)
        {
            var profile = Build(remembered.Name, remembered.Codec, s);
            log("encoder selected: " + profile.DisplayName + " (remembered)");
            return profile;
        }

        return await TestAsync(ffmpeg, s, chain, log);
    }

    // Tries each entry of the chain in turn and takes the first that encodes.
    static async Task<EncoderProfile?> TestAsync(string ffmpeg, Settings s, List<(string name, string codec)> chain, Action<string> log)
    {
        var h = History(ffmpeg);
        foreach (var (name, codec) in chain)
        {
            var profile = Build(name, codec, s);
            var error = await TryAsync(ffmpeg, profile, s);
            if (error == null)
            {
                log("encoder selected: " + profile.DisplayName);
                lock (historyGate)
                {
                    h.RecordSuccess(name, codec);
                    // A fallback codec won, so the requested codec is marked as having no GPU
                    // encoder; h264 is never added, and a win on the requested codec clears its
                    // mark.
                    if (codec != s.Codec && s.Codec != "h264")
                    {
                        if (!h.NoGpuFor.Contains(s.Codec)) h.NoGpuFor.Add(s.Codec);
                    }
                    else if (codec == s.Codec) h.NoGpuFor.Remove(codec);
                }
                SaveHistory();
                return profile;
            }
            log($"encoder {name} {codec} unavailable: {error}");
            if (OldDriver(error)) log("encoder: " + OldDriverMessage);
            // CPU failures are not recorded, so the CPU entry is never filtered out of a later
            // chain.
            if (name != "cpu") RecordFailure(ffmpeg, profile);
        }
        return null;
    }

    // ddagrab is D3D11, so every encoder is handed frames it can take without a copy through
    // system memory. The fallback chain tests which encoders this driver actually supports.

    // The x264 recipe with its preset chosen for the given thread count.
    public static EncoderProfile BuildCpuStandIn(Settings capped, int threads)
    {
        var profile = Build("cpu", "h264", capped);
        var args = (string[])profile.CodecArgs.Clone();
        int preset = Array.IndexOf(args, "-preset");
        // Only the preset value changes; every other argument stays as Build made it.
        if (preset >= 0) args[preset + 1] = CpuStandIn.Preset(threads);
        return profile with { CodecArgs = args };
    }

    public static EncoderProfile Build(string name, string codec, Settings s)
    {
        var rate = s.EffectiveBitrateMbps;
        var bitrate = $"{rate}M";
        // For example, 8 Mbps gives a 12M max rate and a 16M buffer; a custom Max bitrate replaces
        // the max rate only when it is above zero.
        var maxrate = $"{(s.MaxBitrateMbps > 0 && s.QualityPreset == "custom" ? s.MaxBitrateMbps : rate * 3 / 2)}M";
        var bufsize = $"{rate * 2}M";
        var profile = BuildBase(name, codec, s, bitrate, maxrate, bufsize);
        // Custom rate control is applied only when QualityPreset is "custom"; otherwise the base
        // recipe is returned as built.
        return s.QualityPreset == "custom" ? profile with { CodecArgs = CustomRate(profile, s, maxrate) } : profile;
    }

    /// <summary>Applies QualityPreset=custom to a built recipe — rate-control mode and quality
    /// level; encoder speed joins the NVENC preset.</summary>
    private static string[] CustomRate(EncoderProfile p, Settings s, string maxrate)
    {
        var args = p.CodecArgs.ToList();
        void Set(string key, string value)
        {
            // Assumes each key is followed by its value: an existing value is replaced, otherwise
            // the pair is appended.
            int i = args.IndexOf(key); if (i >= 0) args[i + 1] = value; else args.AddRange([key, value]);
        }
        void Remove(string key) { int i = args.IndexOf(key); if (i >= 0) args.RemoveRange(i, 2); }

        // EncoderSpeed is clamped, so an out-of-range speed still gives a preset from p1 to p5.
        if (p.Family == "nvenc") Set("-preset", $"p{Math.Clamp(s.EncoderSpeed, 1, 5)}");
        if (s.RateControl == "quality")
        {
            // Each encoder's name for a constant-quality level; Max bitrate becomes its ceiling.
            var q = s.ConstantQuality.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // Constant quality drops the average bitrate and buffer; each branch below adds back
            // only what its encoder uses.
            Remove("-b:v"); Remove("-bufsize");
            switch (p.Name)
            {
                case "nvenc" or "nvencnobf" or "nvenccopy":
                    Set("-rc", "vbr"); Set("-cq", q); Set("-b:v", "0"); Set("-maxrate", maxrate);
                    break;
                case "amf" or "amfcopy":
                    Set("-rc", "cqp"); Set("-qp_i", q); Set("-qp_p", q); Remove("-maxrate");
                    break;
                case "qsv":
                    Set("-global_quality", q); Remove("-maxrate");
                    break;
                default: // libx264, libx265, libsvtav1
                    // The software encoders' buffer equals the max rate, which keeps the ceiling
                    // from being exceeded over long stretches.
                    Set("-crf", q); Set("-maxrate", maxrate); Set("-bufsize", maxrate);
                    break;
            }
        }
        return args.ToArray();
    }

    static EncoderProfile BuildBase(string name, string codec, Settings s, string bitrate, string maxrate, string bufsize)
    {
        if (name == "nvenc") return new(name, codec, null, new[] {
            "-c:v", codec + "_nvenc", "-preset", "p4", "-tune", "hq", "-rc", "vbr",
            "-forced-idr", "1", "-b:v", bitrate, "-maxrate", maxrate, "-bufsize", bufsize });
        // B frames cost one frame of encoder latency and bitrate — nothing a quick clip gains
        // from them.
        if (name == "nvencnobf") return new(name, codec, null, new[] {
            "-c:v", codec + "_nvenc", "-preset", "p4", "-tune", "hq", "-rc", "vbr",
            "-forced-idr", "1", "-bf", "0", "-b:v", bitrate, "-maxrate", maxrate, "-bufsize", bufsize });
        // Same thing for setups where the encoder can't take the hardware frame: frames go
        // back through system memory instead.
        if (name == "nvenccopy")
            return new(name, codec, "hwdownload,format=bgra,format=nv12", new[] {
            "-c:v", codec + "_nvenc", "-preset", "p4", "-tune", "hq", "-rc", "vbr",
            "-forced-idr", "1", "-bf", "0", "-b:v", bitrate, "-maxrate", maxrate, "-bufsize", bufsize });
        if (name == "amf") return new(name, codec, null, new[] {
            "-c:v", codec + "_amf", "-quality", "speed", "-rc", "vbr_peak",
            "-forced_idr", "1", "-b:v", bitrate, "-maxrate", maxrate });
        if (name == "amfcopy")
            return new(name, codec, "hwdownload,format=bgra,format=nv12", new[] {
            "-c:v", codec + "_amf", "-quality", "speed", "-rc", "vbr_peak",
            "-forced_idr", "1", "-b:v", bitrate, "-maxrate", maxrate });
        if (name == "qsv") return new(name, codec, "hwmap=derive_device=qsv,format=qsv", new[] {
            "-c:v", codec + "_qsv", "-preset", "veryfast", "-forced_idr", "1",
            "-b:v", bitrate, "-maxrate", maxrate });
        // CPU fallback moves the frame back to system memory with hwdownload,
        // then encodes it with the software encoder for the codec.
        string[] args;
        switch (codec)
        {
            case "hevc":
                args = new[] { "-c:v", "libx265", "-preset", "veryfast", "-pix_fmt", "yuv420p",
                    "-b:v", bitrate, "-maxrate", maxrate, "-bufsize", bufsize, "-tag:v", "hvc1" };
                break;
            // SVT-AV1 gets only an average bitrate; max rate and buffer reach it only through the
            // custom quality path.
            case "av1":
                args = new[] { "-c:v", "libsvtav1", "-preset", "10", "-pix_fmt", "yuv420p",
                    "-b:v", bitrate };
                break;
            default:
                args = new[] { "-c:v", "libx264", "-preset", "veryfast", "-pix_fmt", "yuv420p",
                    "-b:v", bitrate, "-maxrate", maxrate, "-bufsize", bufsize };
                break;
        }
        // The name is always "cpu" here, so any name not matched above gets the software recipe.
        return new("cpu", codec, "hwdownload,format=bgra", args);
    }

    // Stream encoders are always H.264. `basic` is the lighter recipe (faster preset, fewer
    // extra options).
    public static EncoderProfile Stream(string name, int kbps, bool basic = false)
    {
        var bitrate = $"{kbps}k";
        // Equal bitrate, max rate and buffer make the stream constant-rate; for example, 6000 kbps
        // gives "6000k" for all three, one second of buffer.
        var rate = new[] { "-b:v", bitrate, "-maxrate", bitrate, "-bufsize", bitrate };
        // AMF's VBR_PEAK is a variable bitrate with a peak cap, not a strict CBR, so streams use
        // AMF's actual CBR mode.
        var amfCbr = basic
            ? new List<string> { "-c:v", "h264_amf", "-quality", "balanced", "-rc", "cbr" }
            : new List<string> { "-c:v", "h264_amf", "-usage", "transcoding", "-quality", "quality", "-rc", "cbr" };
        amfCbr.AddRange(rate);
        // Filler data and HRD enforcement keep the output at the set rate; the basic recipe leaves
        // them out.
        if (!basic) amfCbr.AddRange(["-bf", "2", "-filler_data", "1", "-enforce_hrd", "1"]);
        amfCbr.AddRange(["-forced_idr", "1"]);
        switch (name)
        {
            case "nvenc":
                var nvenc = new List<string> { "-c:v", "h264_nvenc", "-preset", "p5", "-tune", "hq", "-rc", "cbr" };
                nvenc.AddRange(rate); nvenc.AddRange(["-bf", "2", "-profile:v", "high", "-forced-idr", "1"]);
                if (!basic) nvenc.AddRange(["-multipass", "qres", "-spatial-aq", "1", "-aq-strength", "8",
                    "-temporal-aq", "1", "-cbr_padding", "1", "-rc-lookahead", "8"]);
                return new(name, "h264", null, nvenc.ToArray());
            case "amf":
                return new(name, "h264", null, amfCbr.ToArray());
            case "amfcopy":
                return new(name, "h264", "hwdownload,format=bgra,format=nv12", amfCbr.ToArray());
            case "qsv":
                // ddagrab's GPU frames are D3D11, not QSV, so map into a QSV frame pool
                // rather than feed the encoder directly.
                var qsv = new List<string> { "-c:v", "h264_qsv", "-preset", basic ? "veryfast" : "medium" };
                qsv.AddRange(rate); qsv.AddRange(basic ? Array.Empty<string>() : new[] { "-bf", "3" }); qsv.AddRange(["-forced_idr", "1"]);
                return new(name, "h264", "hwmap=derive_device=qsv,format=qsv", qsv.ToArray());
            // Every other name, including nvencnobf and nvenccopy, gets the software recipe.
            default:
                // cpu fallback for stream encoding — frames come back through system memory.
                var cpu = new List<string> { "-c:v", "libx264", "-preset", "veryfast", "-pix_fmt", "yuv420p" };
                cpu.AddRange(rate);
                // Makes x264 signal CBR in the stream's HRD parameters, matching the equal rate
                // values above.
                cpu.AddRange(["-x264-params", "nal-hrd=cbr"]);
                return new("cpu", "h264", "hwdownload,format=bgra", cpu.ToArray());
        }
    }

    // Errors NVENC reports when the installed driver is too old.
    public static bool OldDriver(string error) =>
        error.Contains("minimum required Nvidia driver", StringComparison.OrdinalIgnoreCase)
        || error.Contains("Driver does not support the required nvenc API version", StringComparison.OrdinalIgnoreCase);

    public static string OldDriverMessage => Loc.T("encoders.recording.with.your.nvidia.graphics.card");

    public static async Task<bool> WorksAsync(string ffmpeg, EncoderProfile profile, Settings s) =>
        await TryAsync(ffmpeg, profile, s) == null;

    // Tiny test encode that reads frames back and discards them. Returns null on success,
    // otherwise one line of ffmpeg's own error text (possibly empty).
    static async Task<string?> TryAsync(string ffmpeg, EncoderProfile profile, Settings s)
    {
        // The self-check can make chosen encoders fail on purpose.
        if (TestRig.Active && TestRig.FailEncoders.Contains(profile.Name))
            return "failed on purpose (self-check)";

        // Use the exact recording output so setups with multiple adapters and outputs find the
        // monitor that is actually being captured; fall back to output 0 when it isn't found.
        var args = new List<string> { "-hide_banner", "-loglevel", "error", "-f", "lavfi", "-i",
            TestRig.Active ? "testsrc2=size=320x240:rate=30"
            : $"ddagrab=output_idx={CaptureTarget.DesktopDuplicationOutput(s.MonitorIndex)?.index ?? 0}:framerate=30",
            "-frames:v", "15" };
        // The self-check feeds testsrc2 frames from system memory, so the GPU-frame prepare
        // filters can't apply; only qsv and amfcopy get a plain nv12 conversion and every other
        // recipe gets no filter.
        var filter = TestRig.Active
            ? profile.Name is "qsv" or "amfcopy" ? "format=nv12" : null
            : profile.PrepareFilter;
        if (filter != null) args.AddRange(["-vf", filter]);
        args.AddRange(profile.CodecArgs);
        args.AddRange(["-f", "null", "-"]);
        // 15 frames at 30 fps take half a second; the 20-second limit covers ffmpeg start-up and
        // driver initialisation.
        var (code, err) = await Ffmpeg.RunAsync(ffmpeg, args, TimeSpan.FromSeconds(20));
        // A nonzero exit always means failure, even when the summary is an empty string, because
        // callers only treat null as success.
        return code == 0 ? null : Ffmpeg.ErrorSummary(err);
    }
}
