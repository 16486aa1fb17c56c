namespace POV;

using System.IO;

/// <summary>Which clips were recorded with the camera burnt in (so the library can show a "Camera" chip, and the camera's section of the timeline is selectable only then).</summary>
public static class CameraClips
{
    /// <summary>
    /// Self-check runs get a per-process temp file, so they never touch the real list and
    /// concurrent runs don't share one.
    /// </summary>
    private static string FilePath => TestRig.Active ? System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"POV-selfcheck-camera-clips-{Environment.ProcessId}.json") : System.IO.Path.Combine(Settings.AppDataDir, "camera-clips.json");
    private static readonly object gate = new();
    /// <summary>
    /// Loaded lazily on first use; every read and write of it happens under gate.
    /// </summary>
    private static HashSet<string>? known;

    private static HashSet<string> Known()
    {
        lock (gate)
        {
            if (known != null)
            {
                return known;
            }
            try
            {
                // A missing, unreadable or corrupt file, or JSON null, starts an empty set.
                // Case-insensitive because Windows paths are.
                known = new HashSet<string>(System.Text.Json.JsonSerializer.Deserialize<List<string>>(File.ReadAllText(FilePath)) ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
            {
                known = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            }
            return known;
        }
    }

    /// <summary>
    /// Normalised to a full path, so a relative and an absolute spelling of the same clip match.
    /// </summary>
    public static bool Contains(string path)
    {
        lock (gate)
        {
            return Known().Contains(System.IO.Path.GetFullPath(path));
        }
    }

    public static void Add(string path) => Change(delegate (HashSet<string> set)
    {
        return set.Add(System.IO.Path.GetFullPath(path));
    });

    public static void Remove(string path) => Change(delegate (HashSet<string> set)
    {
        return set.Remove(System.IO.Path.GetFullPath(path));
    });

    private static void Change(Func<HashSet<string>, bool> change)
    {
        lock (gate)
        {
            // Known() takes the same lock again; Monitor locks are reentrant, so this doesn't
            // deadlock.
            HashSet<string> set = Known();
            // An Add of a path already known, or a Remove of one that isn't, writes nothing.
            if (!change(set))
            {
                return;
            }
            // Forget anything that disappeared from disk so the file doesn't grow forever.
            set.RemoveWhere(delegate (string p)
            {
                return !File.Exists(p);
            });
            try
            {
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(FilePath)!);
                // Sorted so the file's content is stable regardless of HashSet order.
                SafeFile.WriteAllText(FilePath, System.Text.Json.JsonSerializer.Serialize(set.OrderBy(delegate (string p)
                {
                    return p;
                }).ToList()));
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                // Not worth interrupting anything.
            }
        }
    }

    /// <summary>
    /// Pulls the camera's own video out as its own file beside the clip: the second video stream
    /// stream-copied (no re-encode), audio dropped, and "(camera)" in the name. Fails (no file) when the
    /// clip has no camera section (see <see cref="CameraRecorder.HasCameraAsync"/>).
    /// </summary>
    public static async Task<(string? output, string? error)> ExportCameraAsync(string ffmpeg, string clip)
    {
        if (!await CameraRecorder.HasCameraAsync(ffmpeg, clip))
        {
            return (null, Loc.T("cameraclips.this.clip.has.no.camera"));
        }
        string output = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(clip)!, System.IO.Path.GetFileNameWithoutExtension(clip) + " (camera).mp4");
        // "X (camera).mp4" is tried first, then "X (camera 2).mp4", "X (camera 3).mp4", and so on
        // until a free name turns up.
        for (int copy = 2; File.Exists(output); copy++)
        {
            output = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(clip)!, $"{System.IO.Path.GetFileNameWithoutExtension(clip)} (camera {copy}).mp4");
        }
        (int code, string err) = await Ffmpeg.RunAsync(
            ffmpeg,
            new[] { "-hide_banner", "-loglevel", "error", "-i", clip, "-map", "0:v:1", "-c", "copy", "-an", "-movflags", "+faststart", "-y", output },
            TimeSpan.FromMinutes(5));
        // A zero exit code alone isn't trusted; the file has to exist too.
        if (code != 0 || !File.Exists(output))
        {
            return (null, Loc.T("cameraclips.couldn.t.export.the.camera") + Ffmpeg.LastLine(err));
        }
        SavedClips.Mine.Add(output); // exists => it came from POV
        return (output, null);
    }

    /// <summary>
    /// Re-renders <paramref name="clip"/> with the camera composited in per the layout/shape settings, replacing the
    /// file. The original audio is copied through. Returns an error
    /// message, or null on success.
    /// </summary>
    public static async Task<string?> BurnInAsync(string ffmpeg, string clip, Settings settings, EncoderProfile? encoder)
    {
        var source = await EditRender.ProbeAsync(ffmpeg, clip);
        if (source == null || !source.HasCamera)
        {
            return "the clip has no camera";
        }
        var chains = new List<string>();
        int n = 0;
        // Hands out unique filter-graph labels b0, b1, b2, … for the chains and the final output.
        string NextLabel()
        {
            return "b" + n++;
        }
        string video;
        if (settings.CameraLayout == "vertical")
        {
            // Example: a 1080-high source gives height 1080 and width round(303.75)*2 = 608; an
            // odd 1081 is trimmed to 1080.
            int height = Math.Max(2, source.Height / 2 * 2);
            int width = Math.Max(2, (int)Math.Round(height * 9.0 / 16 / 2) * 2); // tall 9:16
            video = CameraComposite.Vertical(chains, NextLabel, "0:v:0", "0:v:1", width, height, settings.CameraSplit, mirror: false, fps: (int)Math.Round(source.Fps));
        }
        else
        {
            bool round = settings.CameraShape == "round";
            var rect = CameraMath.Corner(source.Width, source.Height, source.CameraAspect, settings.CameraX, settings.CameraY, settings.CameraSize, round);
            video = CameraComposite.Corner(chains, NextLabel, "0:v:0", "0:v:1", rect, round, mirror: false, fps: (int)Math.Round(source.Fps));
        }
        string final = NextLabel();
        // The final pad is forced to yuv420p so the encoders get a pixel format they accept.
        chains.Add($"[{video}]format=yuv420p[{final}]");
        // Rendered into a separate file and moved over the clip only after a verified success, so
        // a failed attempt leaves the clip as it was.
        string dir = CloudFolders.WorkRoot(System.IO.Path.GetDirectoryName(clip)!);
        string output = System.IO.Path.Combine(dir, ".camera-" + Guid.NewGuid().ToString("N")[..8] + ".mp4");
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(output)!);
        // With an encoder profile, its arguments are tried first and a CPU build second; the CPU
        // build swaps av1 for h264, and no profile means CPU h264 only.
        string? lastErr = null;
        // GPU first, CPU as fallback.
        foreach (string[] codec in encoder?.CodecArgs is { } primary ? new[] { primary, Encoders.Build("cpu", encoder?.Codec == "av1" ? "h264" : encoder?.Codec ?? "h264", settings).CodecArgs } : new[] { Encoders.Build("cpu", encoder?.Codec == "av1" ? "h264" : encoder?.Codec ?? "h264", settings).CodecArgs })
        {
            // "0:a?" makes audio optional, so clips without sound don't fail the mapping.
            var args = new List<string> { "-hide_banner", "-loglevel", "error", "-i", clip, "-filter_complex", string.Join(";", chains), "-map", "[" + final + "]", "-map", "0:a?", "-map_metadata", "0" };
            args.AddRange(codec);
            args.AddRange(new[] { "-c:a", "copy", "-movflags", "+faststart", "-y", output });
            (int code, string err) = await Ffmpeg.RunAsync(ffmpeg, args, TimeSpan.FromMinutes(20));
            // An empty output counts as a failure, just like a nonzero exit code.
            if (code == 0 && File.Exists(output) && new FileInfo(output).Length > 0)
            {
                FileRetry.Move(output, clip, overwrite: true);
                Remove(clip);                  // it now has a camera section, the flag is about the recording itself
                Thumbnails.Invalidate(clip); // replaced in place: the cached poster would otherwise keep serving the camera-less frame
                return null;
            }
            // Only the last attempt's error survives to be returned.
            lastErr = Ffmpeg.LastLine(err);
            try
            {
                // Clears any partial file before the next codec retries the same path.
                File.Delete(output);
            }
            catch (IOException)
            {
            }
        }
        return lastErr ?? "ffmpeg failed";
    }
}

/// <summary>
/// Pure camera layout/device logic, testable without ffmpeg or a capture card. Coordinates are pixels
/// in the target frame; "down" means increasing Y.
/// </summary>
public static class CameraMath
{
    /// <summary>Even so yuv420p stays legal (a lone odd column of footage would fail the whole encode).</summary>
    private static int Even(double v)
    {
        // Math.Round rounds halves to even, so 301 gives 300 but 303 gives 304; anything under 3
        // gives the 2px minimum.
        return Math.Max(2, (int)Math.Round(v / 2.0) * 2);
    }

    /// <summary>Even, but 0 is allowed: the position floor (x=0/y=0 = full left/top), where Even()'s 2px minimum would clamp to the floor instead.</summary>
    private static int EvenAt(double v)
    {
        return Math.Max(0, (int)Math.Round(v / 2.0) * 2);
    }

    /// <summary>
    /// Box for the camera overlay in the target frame: `size` = fraction of the frame width it takes
    /// (10%-50%); anchored so x/y place its top-left within the remaining travel (0..1). Aspect 16:9
    /// or, for the round bubble, square; the box never leaves the frame even before clamping.
    /// </summary>
    public static (int x, int y, int width, int height) Corner(int w, int h, double cameraAspect, double x, double y, double size, bool round)
    {
        size = Math.Clamp(size, 0.1, 0.5);
        cameraAspect = cameraAspect > 0.1 ? cameraAspect : 16.0 / 9;   // garbage in -> default, not an absurd box
        // Example: w=1920, size 0.25 → width 480, and at 16:9 height 270.
        int width = Even(size * w), height = round ? width : Even(width / cameraAspect);
        // Only a very tall, narrow frame gets here; the box is then sized from 90% of the frame
        // height.
        if (height > h)
        {
            height = Even(h * 0.9);
            width = round ? height : Even(height * cameraAspect);
        }
        // x=1 on 1920 with width 480 puts the box at 1440. The outer clamp keeps it inside the
        // frame after rounding.
        int px = Math.Clamp(EvenAt(Math.Clamp(x, 0.0, 1.0) * (w - width)), 0, Math.Max(0, w - width));
        int py = Math.Clamp(EvenAt(Math.Clamp(y, 0.0, 1.0) * (h - height)), 0, Math.Max(0, h - height));
        return (px, py, width, height);
    }

    /// <summary>Vertical layout split: top band = screen, bottom = camera. Both even.</summary>
    public static (int top, int bottom) Bands(int h, double split)
    {
        // Example: h=1920 with split 0.5 → 960 and 960. A split outside 0.15–0.6 is pulled into
        // that range first.
        int top = Even(Math.Clamp(split, 0.15, 0.6) * h);
        return (top, h - top);
    }

    /// <summary>
    /// Capture mode worth using for the camera: candidates have a short side of at most 1080 and at least 14 fps.
    /// The sort: at least 24 fps first; then short side closest to 720 (720 itself, then above, then below);
    /// uncompressed preferred at or below 720, compressed above; 30 fps closest; then nv12, yuyv422, anything else.
    /// With no candidate at all, the lowest resolution of the list.
    /// </summary>
    public static CaptureDevices.Mode? PickCameraMode(IReadOnlyList<CaptureDevices.Mode> modes)
    {
        static int Short(CaptureDevices.Mode m)
        {
            return Math.Min(m.Width, m.Height); // landscape or portrait, a phone camera is still the camera
        }
        var candidates = modes.Where(m => Short(m) <= 1080 && m.Fps >= 14).ToList();
        if (candidates.Count == 0)
        {
            // An empty list returns null.
            return modes.OrderBy(Short).FirstOrDefault(); // nothing qualifies: the lowest resolution
        }
        // Resolution key example: 720 → 0, 1080 → 1.36, 480 → 2.24, so 720 wins, then the nearest
        // above, then the nearest below.
        return candidates.OrderByDescending(m => m.Fps >= 24 ? 1 : 0)
                   .ThenBy(m => Short(m) == 720 ? 0.0 : Short(m) > 720 ? 1 + (Short(m) - 720) / 1000.0 : 2 + (720 - Short(m)) / 1000.0)
                   .ThenByDescending(m => Short(m) > 720 ? (m.Compressed ? 1 : 0) : (m.Compressed ? 0 : 1))
                   .ThenBy(m => Math.Abs(m.Fps - 30))
                   .ThenBy(m => m.Format == "nv12" ? 0 : m.Format == "yuyv422" ? 1 : 2)
                   .First();
    }

    /// <summary>
    /// Names that can't be the plugged-in camera: virtual/capture-style devices and NDI -- the same family
    /// as <see cref="CaptureDevices.IsCapture"/> but on ffmpeg's own list, where the name is what tells them apart.
    /// </summary>
    public static bool IsVirtual(string name)
    {
        string n = name.ToLowerInvariant();
        return n.Contains("virtual") || n.Contains("ndi") || n.Contains("xsplit") || n.Contains("streamlabs")
            || n.Contains("manycam") || n.Contains("snap camera") || n.Contains("mmhmm") || n.Contains("screen capture");
    }

    /// <summary>
    /// The first device that isn't virtual and isn't the capture card: the plugged-in webcam,
    /// the one thing we can pick without asking. Null when there's no
    /// candidate, which means ask (or there's no camera at all).
    /// </summary>
    public static string? DefaultDevice(IEnumerable<string> devices, string? captureCard)
    {
        // The list order decides; the first non-virtual, non-capture-card name wins.
        return devices.FirstOrDefault(d => !IsVirtual(d) && !d.Equals(captureCard ?? "", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The recurring dshow failures, as a sentence for the person instead of dshow's own words.
    /// Null when the line isn't one of them.
    /// </summary>
    public static string? CameraHint(string line)
    {
        // Checks run in order and the first match wins; matching is by substring, ignoring case.
        if (line.Contains("Could not run graph", StringComparison.OrdinalIgnoreCase)
            || line.Contains("already in use", StringComparison.OrdinalIgnoreCase))
        {
            return Loc.T("cameramath.your.camera.is.being.used.by");
        }
        if (line.Contains("Could not find video device", StringComparison.OrdinalIgnoreCase))
        {
            return Loc.T("cameramath.pov.can.t.find.your.camera");
        }
        if (line.Contains("Could not set video options", StringComparison.OrdinalIgnoreCase))
        {
            return Loc.T("cameramath.your.camera.doesn.t.accept.that");
        }
        return null;
    }

    /// <summary>
    /// Whether an `ffmpeg -i <clip>` listing has the camera's own video section: from the second video
    /// stream on, a title/handler_name/name metadata line ending in exactly ": <paramref name="title"/>".
    /// Pure and synchronous for the self-check.
    /// </summary>
    public static bool HasCameraIn(string ffmpegInfo, string title = "Camera")
    {
        // Split on '\n' only; the Trim below removes a trailing '\r'.
        string[] lines = ffmpegInfo.Split('\n');
        bool inVideo = false;
        int videoStreams = 0;
        foreach (string raw in lines)
        {
            string l = raw.Trim();
            if (l.StartsWith("Stream #", StringComparison.Ordinal))
            {
                // Tracks whether the stream block being read is video, so metadata under audio or
                // data streams is skipped.
                inVideo = l.Contains(": Video:");
                if (inVideo)
                {
                    videoStreams++;
                }
            }
            else if (inVideo && videoStreams >= 2 && (l.StartsWith("title", StringComparison.Ordinal) || l.StartsWith("handler_name", StringComparison.Ordinal) || l.StartsWith("name", StringComparison.Ordinal)))
            {
                // Exact, case-sensitive suffix, so "Camera 2" or "camera" don't match the default
                // title.
                if (l.EndsWith(": " + title, StringComparison.Ordinal))
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// ffmpeg video-filter chain fixing a camera's orientation before any crop/split
    /// (rotation = clockwise degrees, 0/90/180/270; mirror = horizontal flip).
    /// </summary>
    public static string Orientation(int rotation, bool mirror)
    {
        var steps = new List<string>();
        // Normalises negative and out-of-range angles: -90 → 270, 450 → 90. Other angles, e.g. 45,
        // add no rotation.
        switch (((rotation % 360) + 360) % 360)
        {
            case 90:
                steps.Add("transpose=1");
                break;   // CW
            case 180:
                steps.Add("hflip,vflip");
                break;
            case 270:
                steps.Add("transpose=2");
                break;  // CCW
        }
        // Applied after the rotation, so it mirrors the already-rotated picture.
        if (mirror)
        {
            steps.Add("hflip");
        }
        // With no rotation and no mirror this is an empty string.
        return string.Join(",", steps);
    }
}
