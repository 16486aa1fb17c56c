using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace POV;

/// <summary>
/// The camera, held the same way the game is: an ffmpeg capturing it, without audio,
/// and its output in a memory ring. Nothing touches the disk until a clip is saved and
/// only the seconds around it are written out.
/// </summary>
public sealed class CameraRecorder : IDisposable
{
    public const string StreamTitle = "Camera";
    const int Fps = 30;
    readonly string ffmpeg;
    readonly Action<string> log;
    readonly MemoryRing ring;
    CancellationTokenSource? stop;
    Task? loop;
    Process? process;
    int keepSeconds;
    readonly KillOnCloseJob job = new();

    public const double Latency = 0.05;

    public string Orientation { get; set; } = "";
    public int Height { get; set; } = 720;
    public Func<List<string>> Input { get; set; }
    public int DelayMs { get; set; }

    public bool IsOn { get; private set; }
    /// <summary>Why capturing stopped, if it did and isn't being retried.</summary>
    public string? Problem { get; private set; }

    public event Action? StateChanged;

    public CameraRecorder(string ffmpeg, Func<List<string>> input, int keepSeconds, Action<string> log)
    {
        this.ffmpeg = ffmpeg;
        this.log = log;
        Input = input;
        this.keepSeconds = keepSeconds;
        ring = new MemoryRing(ChunksFor(keepSeconds));
    }

    /// <summary>
    /// Four chunks on top of the kept seconds, so 30 seconds keeps 34.
    /// </summary>
    static int ChunksFor(int seconds) => seconds + 4;

    /// <summary>Re-reads the setting, so a change made while it's running doesn't hold
    /// until the next start.</summary>
    public void Resize(int seconds)
    {
        keepSeconds = seconds;
        // keepData keeps what was already captured, so resizing doesn't empty the buffer.
        ring.Reset(ChunksFor(seconds), keepData: true);
    }

    public bool Running => loop != null && !loop.IsCompleted;

    public void Start()
    {
        // Calling this while the loop is alive does nothing, so there is never a second capture.
        if (Running) return;
        stop = new CancellationTokenSource();
        var token = stop.Token;
        loop = Task.Run(() => RunAsync(token));
    }

    public async Task StopAsync()
    {
        // Killing the process tree closes its stdout, which ends a read that might otherwise never
        // return. The catch covers a process that has already exited.
        stop?.Cancel();
        try { process?.Kill(true); } catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception) { }
        if (loop != null)
        {
            try { await loop; } catch (OperationCanceledException) { }
        }
        loop = null;
        SetState(false, null);
    }

    void SetState(bool on, string? problem)
    {
        // StateChanged fires only on a real change.
        if (IsOn == on && Problem == problem) return;
        IsOn = on;
        Problem = problem;
        StateChanged?.Invoke();
    }

    async Task RunAsync(CancellationToken token)
    {
        // A failed or ended ffmpeg is started again after five seconds until stop is requested.
        while (!token.IsCancellationRequested)
        {
            // The hint is scoped to one attempt, so an old error isn't reported for a later start.
            string? hint = null;
            try
            {
                var args = new List<string> { "-hide_banner", "-loglevel", "warning", "-nostats" };
                args.AddRange(Input());
                var orient = Orientation.Length > 0 ? Orientation + "," : "";
                // A keyframe exactly every 30 frames, with no scene-cut keyframes and no B-frames,
                // gives one keyframe per second in decode order. mpegts over a pipe can be read as
                // a plain byte stream.
                args.AddRange(new[]
                {
                    "-an",
                    "-vf", $"{orient}scale=-2:{Height}:flags=bicubic,fps={Fps},format=yuv420p",
                    "-c:v", "libx264", "-preset", "ultrafast", "-tune", "zerolatency",
                    "-threads", "2",
                    "-g", $"{Fps}", "-keyint_min", $"{Fps}", "-sc_threshold", "0", "-bf", "0",
                    "-crf", "23",
                    "-flush_packets", "1",
                    "-f", "mpegts", "-muxdelay", "0", "pipe:1"
                });

                var info = new ProcessStartInfo(ffmpeg)
                {
                    UseShellExecute = false, CreateNoWindow = true,
                    RedirectStandardOutput = true, RedirectStandardError = true
                };
                foreach (var a in args) info.ArgumentList.Add(a);

                using var p = Process.Start(info)!;
                process = p;
                // The job ties ffmpeg to this process, so it doesn't outlive it.
                job.Assign(p);
                ProcessTuning.Background(p);
                // This runs on another thread. The last line CameraHint recognises wins.
                p.ErrorDataReceived += (_, e) =>
                {
                    if (e.Data == null) return;
                    var h = CameraMath.CameraHint(e.Data);
                    if (h != null) hint = h;
                };
                p.BeginErrorReadLine();

                ring.Reset(ChunksFor(keepSeconds), keepData: true);
                // 188 bytes is one mpegts packet. This reads up to 512 packets at a time, which is
                // 96,256 bytes.
                var buffer = new byte[188 * 512];
                var stdout = p.StandardOutput.BaseStream;
                var announced = false;
                int read;
                while ((read = await stdout.ReadAsync(buffer, token)) > 0)
                {
                    ring.Feed(buffer, read);
                    // "On" is reported only once data has reached the ring, not when the process
                    // merely started.
                    if (!announced && ring.ChunkCount > 0)
                    {
                        announced = true;
                        SetState(true, null);
                        log("camera: recording");
                    }
                }

                await p.WaitForExitAsync(token);
                if (!token.IsCancellationRequested) log($"camera: ffmpeg stopped ({p.ExitCode}){(hint != null ? ": " + hint : "")}");
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex) when (ex is IOException or InvalidOperationException or System.ComponentModel.Win32Exception)
            {
                log("camera: " + ex.Message);
            }
            finally { process = null; }

            if (token.IsCancellationRequested) break;
            // Problem stays set while waiting to retry. It clears once data flows again or the
            // camera is stopped.
            SetState(false, hint ?? Loc.T("camerarecorder.the.camera.stopped.pov.is.trying"));
            try { await Task.Delay(TimeSpan.FromSeconds(5), token); }
            catch (OperationCanceledException) { break; }
        }
        SetState(false, null);
    }

    /// <summary>What the ring holds from <paramref name="from"/> on, or null if it
    /// holds nothing from then.</summary>
    public RingSnapshot? TakeFrom(DateTime from)
    {
        var chunks = ring.CountSince(from);
        if (chunks == 0) return null;
        var snapshot = ring.Take(chunks);
        // An empty snapshot is released here, so the caller only ever gets null or something with
        // data.
        if (snapshot.IsEmpty) { snapshot.Dispose(); return null; }
        return snapshot;
    }

    /// <summary>One frame of the camera as it is right now, for the settings preview.</summary>
    public async Task<string?> PreviewAsync(string file)
    {
        var snapshot = ring.Take(1);
        if (snapshot.IsEmpty) { snapshot.Dispose(); return null; }
        var (exit, _) = await Ffmpeg.RunWithInputAsync(ffmpeg,
            new List<string> { "-hide_banner", "-loglevel", "error", "-f", "mpegts", "-i", "pipe:0", "-frames:v", "1", "-vf", "scale=-2:360", "-y", file },
            snapshot.WriteToAsync, TimeSpan.FromSeconds(10));
        // Released only after ffmpeg has finished reading from it.
        snapshot.Dispose();
        return exit == 0 && File.Exists(file) ? file : null;
    }

    /// <summary>
    /// Added as a second video track, not drawn on top of the game. Whoever made the
    /// clip decides afterwards whether to show it, and it can be cut, resized or
    /// pulled off, which a composite the recorder has already committed to can't be.
    /// </summary>
    public static async Task<bool> AttachAsync(string ffmpeg, string clip, RingSnapshot camera, double offsetSeconds, Action<string> log)
    {
        var dir = Path.GetDirectoryName(clip)!;
        var cameraFile = Path.Combine(dir, "camera.ts");
        var output = Path.Combine(dir, "with-camera.mp4");
        try
        {
            await using (var fs = new FileStream(cameraFile, FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 1024, true))
                await camera.WriteToAsync(fs);
            // Released as soon as it's on disk, so the memory isn't held through the remux.
            camera.Dispose();

            var info = await EditRender.ProbeAsync(ffmpeg, clip);
            // The clip's video may not start at zero; the camera is placed relative to
            // where it does start.
            offsetSeconds += await VideoStartAsync(ffmpeg, clip);
            var args = new List<string>
            {
                "-hide_banner", "-loglevel", "error",
                "-i", clip,
                "-itsoffset", CameraRecorder.F(Math.Max(0, offsetSeconds)), "-i", cameraFile,
                "-map", "0", "-map", "1:v:0", "-c", "copy",
                // Video 0 is the game, default and always on, so any player that picks
                // one stream per kind picks the right thing. The camera is there and
                // switchable.
                "-disposition:v:0", "default", "-disposition:v:1", "0",
                "-metadata:s:v:1", "title=Camera", "-metadata:s:v:1", "handler_name=Camera",
                "-map_metadata", "0"
            };
            // The output is capped at the clip's length, so a longer camera can't extend it.
            if (info is { Duration: > 0 })
                args.AddRange(new[] { "-t", F(info.Duration) });
            args.AddRange(new[] { "-movflags", "+faststart", "-y", output });

            var (code, err) = await Ffmpeg.RunAsync(ffmpeg, args, TimeSpan.FromMinutes(5));
            // Adding a track can't shrink the file, so a smaller output is treated as a failed
            // run.
            if (code != 0 || !File.Exists(output) || new FileInfo(output).Length < new FileInfo(clip).Length)
            {
                log("camera: couldn't add it to the clip: " + Ffmpeg.LastLine(err));
                return false;
            }
            // The clip is replaced only after every check has passed.
            FileRetry.Move(output, clip, overwrite: true);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            log("camera: couldn't add it to the clip: " + ex.Message);
            return false;
        }
        finally
        {
            camera.Dispose();
            try { File.Delete(cameraFile); } catch (IOException) { }
            try { File.Delete(output); } catch (IOException) { }
        }
    }

    /// <summary>Where video stream 0 starts, or 0 if it can't be read.</summary>
    static async Task<double> VideoStartAsync(string ffmpeg, string file)
    {
        // ffmpeg exits with an error when given only an input. The exit code is ignored and only
        // the stream listing is used.
        var (_, log) = await Ffmpeg.RunAsync(ffmpeg, new List<string> { "-hide_banner", "-i", file }, TimeSpan.FromSeconds(15));
        // Takes the "start" value from the first stream line marked Video. It falls back to 0 if
        // nothing matches or the number doesn't parse.
        var m = Regex.Match(log, @"Stream #0:\d+[^\n]*: Video:[^\n]*?start (-?[\d.]+)");
        return m.Success && double.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0;
    }

    public static async Task<bool> HasCameraAsync(string ffmpeg, string clip)
    {
        if (!File.Exists(clip)) return false;
        // Only the listing is used, as above. CameraMath.HasCameraIn looks in it for the
        // StreamTitle track.
        var (_, err) = await Ffmpeg.RunAsync(ffmpeg, new List<string> { "-hide_banner", "-i", clip }, TimeSpan.FromSeconds(15));
        return CameraMath.HasCameraIn(err, StreamTitle);
    }

    public void Dispose()
    {
        stop?.Cancel();
        try { process?.Kill(true); } catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception) { }
        job.Dispose();
    }

    internal static string F(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);
}

/// <summary>
/// Puts a clip's camera in for whatever is about to leave the machine. The camera is a
/// second video track in the clip; this lays it over the game in a copy, rather than
/// changing the clip.
/// </summary>
public static class CameraShare
{
    /// <summary>How the copy is framed.</summary>
    public static Func<(EditCamera layout, bool stacked)>? Layout { get; set; }
    static string Folder => Path.Combine(Path.GetTempPath(), "POV-share");

    /// <summary>The copy to use instead of <paramref name="path"/>, with the camera in,
    /// or the path itself when there has to be no copy: the clip has no camera, or it
    /// isn't an .mp4.</summary>
    public static async Task<string> SafeAsync(string? ffmpeg, string path, CancellationToken cancel = default)
    {
        // Anything other than an existing .mp4 is passed through untouched.
        if (!path.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase) || !File.Exists(path)) return path;
        if (ffmpeg == null) throw new InvalidOperationException(Loc.T("camerashare.pov.needs.ffmpeg.to.check.this"));
        if (!await CameraRecorder.HasCameraAsync(ffmpeg, path)) return path;

        var info = await EditRender.ProbeAsync(ffmpeg, path)
            ?? throw new InvalidOperationException(Loc.T("camerashare.this.clip.can.t.be.read"));
        // With no Layout set, a default EditCamera in corner mode is used.
        var (cam, stacked) = Layout?.Invoke() ?? (new EditCamera(), false);

        // What's in the copy is in the name, so a changed layout is a new file and the
        // copy from before it isn't handed out in its place.
        var key = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(
                path.ToLowerInvariant() + "|" +
                File.GetLastWriteTimeUtc(path).Ticks + "|" +
                System.Text.Json.JsonSerializer.Serialize(cam) + "|" + stacked))).Substring(0, 10);
        Directory.CreateDirectory(Folder);
        var output = Path.Combine(Folder, ReplayRecorder.SafeName(Path.GetFileNameWithoutExtension(path)) + " " + key + ".mp4");
        // A copy with the same key already holds this exact clip and layout, so it is reused.
        if (File.Exists(output)) return output;

        // 0.5625 is 9/16, a portrait frame for the stacked layout.
        var project = new EditProject
        {
            Title = Path.GetFileNameWithoutExtension(path),
            Segments = { new EditSegment { Path = path, In = 0, Out = info.Duration, Duration = info.Duration } },
            Camera = cam,
            Aspect = stacked ? 0.5625 : 0,
            Fill = stacked ? "camera" : "crop"
        };
        // At the clip's own size, or what's sent would be blockier than what's saved.
        project.Export.Quality = "original";
        // Written somewhere else and moved in, so two of these running at once, or one
        // interrupted, can't leave a half-written file under the name it's looked up by.
        var temp = Path.Combine(Folder, "making-" + Guid.NewGuid().ToString("N") + ".mp4");
        var result = await EditRender.ExportAsync(ffmpeg, project, temp, (_, _) => { }, cancel);
        if (!result.Ok) throw new InvalidOperationException(Loc.T("camerashare.couldn.t.put.the.camera.into") + result.Message);
        FileRetry.Move(temp, output, overwrite: true);
        return output;
    }

    /// <summary>Drops copies older than a day.</summary>
    public static void Cleanup()
    {
        try
        {
            if (!Directory.Exists(Folder)) return;
            // Age is taken from the last write time, and files that fail to delete are left for
            // the next run.
            foreach (var f in Directory.GetFiles(Folder))
                if (File.GetLastWriteTimeUtc(f) < DateTime.UtcNow.AddDays(-1)) File.Delete(f);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
