using System.Diagnostics;
using System.Globalization;
using System.IO.Pipes;

namespace POV;

public sealed partial class LiveStreamer
{
    /// <summary>
    /// Starts the one ffmpeg that captures the screen (or takes the capture card's frames), mixes
    /// the chosen audio tracks from the feeds' pipes, encodes them and writes FLV tags to its
    /// stdout for ReadEncoder. Call under the gate.
    /// </summary>
    private void LaunchEncoder() {
        var o = options!;
        ClosePipes();
        encoderMadeFrames = false;
        lastFrameAt = DateTime.UtcNow;
        encoderClock.Clear();
        lock (errors) errors.Clear();
        var token = run!.Token;
        var profile = Encoders.Stream(o.Encoder, o.VideoKbps, basicEncoder);
        var id = Guid.NewGuid().ToString("N");
        var args = new List<string> { "-hide_banner", "-loglevel", "error", "-nostats" };
        string video;
        if (o.Card is { } card) {
            // The card's frames are yuv420p in system memory, so no GPU prepare filter applies.
            videoPipe = PrivatePipe.Create("pov-live-video-" + id, PipeDirection.Out, 0, card.FrameBytes);
            args.AddRange(["-f", "rawvideo", "-pix_fmt", "yuv420p", "-video_size", $"{card.Width}x{card.Height}",
                "-framerate", card.Fps.ToString(CultureInfo.InvariantCulture), "-i", @"\\.\pipe\pov-live-video-" + id]);
            video = $"[0:v]scale={o.Width}:{o.Height},format={(profile.Name is "qsv" or "amf" ? "nv12" : "yuv420p")}[v]";
            var pipe = videoPipe;
            _ = Task.Run(async () => {
                try { await pipe.WaitForConnectionAsync(token); await card.PumpAsync(pipe, token); }
                catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException) { }
            }, token);
        } else {
            // Windows' capture of the chosen monitor scales to the stream size by itself.
            args.AddRange(["-f", "lavfi", "-i", $"gfxcapture=hmonitor={o.Monitor}:max_framerate={o.Fps}:width={o.Width}:height={o.Height}" +
                $":resize_mode=scale_aspect:capture_cursor={(o.ShowCursor ? 1 : 0)}"]);
            video = "[0:v]" + (profile.PrepareFilter ?? "null") + "[v]";
        }
        // One input per chosen track (game, voice chat, microphone), each fed by its LiveAudioFeed
        // through a private pipe; the microphone gets its filter chain before the mix.
        var filters = new List<string> { video };
        var mix = new List<string>();
        pipes = new NamedPipeServerStream?[feeds.Length];
        for (int track = 0; track < feeds.Length; track++) {
            if (track >= o.Tracks.Length || !o.Tracks[track]) continue;
            var name = $"pov-live-audio{track}-{id}";
            pipes[track] = PrivatePipe.Create(name, PipeDirection.Out, 0, 1 << 20);
            args.AddRange(["-f", "f32le", "-ar", "48000", "-ac", "2", "-i", @"\\.\pipe\" + name]);
            int input = mix.Count + 1;
            var micFilter = track == 2 && o.MicFilter.Length > 0 ? o.MicFilter : "anull";
            filters.Add($"[{input}:a]{micFilter}[a{input}]");
            mix.Add($"[a{input}]");
            var (pipe, feed) = (pipes[track]!, feeds[track]);
            _ = Task.Run(async () => {
                try { await pipe.WaitForConnectionAsync(token); feed.Start(pipe); }
                catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException) { }
            }, token);
        }
        // With no track chosen the stream still carries silence, since platforms expect audio.
        filters.Add(mix.Count == 0 ? "anullsrc=r=48000:cl=stereo[a]"
            : mix.Count == 1 ? mix[0] + "anull[a]"
            : string.Concat(mix) + $"amix=inputs={mix.Count}:normalize=0:duration=longest,alimiter=limit=0.98[a]");
        args.AddRange(["-filter_complex", string.Join(";", filters), "-map", "[v]", "-map", "[a]"]);
        args.AddRange(profile.CodecArgs);
        // A keyframe every two seconds, which every platform asks for.
        args.AddRange(["-r", o.Fps.ToString(CultureInfo.InvariantCulture), "-g", (o.Fps * 2).ToString(CultureInfo.InvariantCulture),
            "-c:a", "aac", "-b:a", o.AudioKbps + "k", "-ar", "48000", "-ac", "2",
            "-flush_packets", "1", "-f", "flv", "pipe:1"]);

        var info = new ProcessStartInfo(ffmpeg) {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        foreach (var a in args) info.ArgumentList.Add(a);
        var p = new Process { StartInfo = info, EnableRaisingEvents = true };
        p.ErrorDataReceived += (_, e) => {
            if (string.IsNullOrWhiteSpace(e.Data)) return;
            log("encoder: " + e.Data);
            // The last lines are enough to explain a failure.
            lock (errors) { errors.Add(e.Data); if (errors.Count > 20) errors.RemoveAt(0); }
        };
        p.Exited += (_, _) => OnEncoderExited(p);
        p.Start();
        encoder = p;
        job.Assign(p);
        p.BeginErrorReadLine();
        new Thread(() => ReadEncoder(p)) { IsBackground = true, Name = "LiveEncoderReader" }.Start();
        log($"encoder started: {profile.DisplayName}, {o.Width}x{o.Height} {o.Fps} fps, {o.VideoKbps} kbps" + (basicEncoder ? " (basic settings)" : ""));
    }
}
