using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;

namespace POV;

public sealed partial class ReplayRecorder
{
    /// <summary>How long a start waits for ffmpeg to open its sound and write its first chunk.</summary>
    static readonly TimeSpan StartWait = TimeSpan.FromSeconds(20);

    /// <summary>
    /// (Re)starts recording <see cref="Target"/> with the current settings: stops what runs, picks the
    /// encoder, opens the sound, builds ffmpeg's command, starts it and feeds its output into the
    /// replay ring. The ring keeps the runs before this one when a clip can join them (same encoder,
    /// target, picture and tracks). Returns once the first chunk is in, or throws when ffmpeg ends
    /// before that. Called with the lifecycle lock held.
    /// </summary>
    private async Task StartCoreAsync()
    {
        StopCore();
        bool afterStall = restartingForStall;
        restartingForStall = false;
        // Everything measured about a run starts over with it.
        Interlocked.Exchange(ref progressFrames, 0);
        Interlocked.Exchange(ref progressDropped, 0);
        Interlocked.Exchange(ref progressDuplicated, 0);
        progressFps = progressSpeed = 0;
        encoderTrouble = false;
        lastError = null;
        darkLook = blackLooks = 0;
        darkVerdictOnce = flippedThisRun = darkGaveUp = false;
        hasPicture = null;
        blankSince = null;
        x264Delay = null;
        runLabel = Target.Label;
        if (!loggedAdapters)
        {
            loggedAdapters = true;
            log("display adapters: " + string.Join(", ", PcInfo.Displays().Select(d => $"{d.Adapter} {d.Width}x{d.Height}")));
        }

        CaptureDevice? device = TestRig.Active ? null : Target.Device;
        if (device != null)
        {
            // An unplugged card is waited for rather than failed: it starts when it is back.
            if (!await CaptureDevices.PresentAsync(ffmpeg, device.Name))
            {
                WaitForDevice(device, Loc.F("replayrecorder.waiting.for.0", device.Name));
                return;
            }
            deviceMode = CaptureDevices.Mode.Parse(device.Mode) ?? await AutoModeAsync(device.Name);
            deviceAudioId = !string.IsNullOrEmpty(device.AudioId) ? device.AudioId
                : CaptureDevices.MatchAudio(device.Name, AudioPump.Microphones().Select(m => (m.Id, m.Name)));
        }

        if (encoder == null)
        {
            encoder = await Encoders.SelectAsync(ffmpeg, settings, log)
                ?? throw new InvalidOperationException(Loc.T("replayrecorder.no.video.encoder.works"));
        }
        EncoderProfile video = encoder;

        // The sound: one pump per track group, each written to ffmpeg through a pipe of its own.
        groups = PlanGroups();
        pumps = mixerPlan != null
            ? await MixerPumpsAsync()
            :
            [
                new AudioPump(await GameSourcesAsync(), log),
                new AudioPump(await VoiceSourcesAsync(), log),
                new AudioPump(MicSources(), log, settings.PushToTalk ? microphoneOpen : null),
            ];
        var (audioGraph, outputs) = mixerPlan != null ? MixerGraph() : AudioGraph();
        trackTitles = outputs.Select(o => o.Item2).ToArray();
        WireAudio();
        string tag = $"pov-{Environment.ProcessId}-{Guid.NewGuid():N}";
        string[] pipeNames = pumps.Select((_, i) => $"{tag}-audio{i}").ToArray();
        pipes = pipeNames.Select(CreatePipe).ToArray();

        var args = new List<string> { "-hide_banner", "-loglevel", "error", "-nostats", "-progress", "pipe:2" };
        var chain = new List<string>();
        bool systemFrames;
        if (TestRig.Active)
        {
            // The synthetic picture is made as fast as the machine allows unless read in real time.
            lastSource = TestRig.VideoGraph(settings.Fps);
            args.AddRange(["-re", "-f", "lavfi", "-i", lastSource]);
            systemFrames = true;
        }
        else if (device != null)
        {
            lastSource = "dshow: " + device.Name;
            args.AddRange(CaptureDevices.InputArgs(device.Name, deviceMode));
            if (settings.CaptureHdr == "on" || settings.CaptureHdr == "auto" && CaptureDevices.IsHdrFormat(deviceMode))
                chain.Add(CaptureDevices.HdrToSdr);
            chain.Add($"fps={settings.Fps}");
            systemFrames = true;
        }
        else
        {
            var (source, afterOverlay, download) = Target.Build(settings);
            lastSource = source;
            args.AddRange(["-f", "lavfi", "-i", source]);
            if (afterOverlay != null) chain.Add(afterOverlay);
            systemFrames = download;
        }
        // Frames already in memory are sized here; the screen's are sized by the capture itself.
        var (width, height) = settings.TargetSize;
        if (systemFrames && width > 0)
            chain.Add($"scale={width}:{height}:force_original_aspect_ratio=decrease,pad={width}:{height}:(ow-iw)/2:(oh-ih)/2");
        // The encoder's own step from the capture's GPU frames; frames in memory only need a
        // format a hardware encoder takes.
        string? prepare = !systemFrames ? video.PrepareFilter : video.Name == "cpu" ? null : "format=nv12";

        foreach (var name in pipeNames)
            args.AddRange(["-thread_queue_size", "1024", "-f", "f32le", "-ar", AudioPump.SampleRate.ToString(), "-ac", AudioPump.Channels.ToString(), "-i", @"\\.\pipe\" + name]);

        var filters = new List<string>();
        CardFrames? live = device != null ? LiveFrames : null;
        if (live == null)
        {
            var all = chain.Append(prepare).OfType<string>().ToList();
            filters.Add("[0:v]" + (all.Count > 0 ? string.Join(",", all) : "null") + "[v]");
        }
        else
        {
            // The card's picture also goes to the live stream, as raw frames at its size and rate.
            filters.Add("[0:v]" + string.Concat(chain.Select(f => f + ",")) + "split=2[vrec][vlive]");
            filters.Add("[vrec]" + (prepare ?? "null") + "[v]");
            filters.Add($"[vlive]scale={live.Width}:{live.Height},fps={live.Fps},format=yuv420p[live]");
        }
        filters.Add(audioGraph);
        args.AddRange(["-filter_complex", string.Join(";", filters), "-map", "[v]"]);
        foreach (var (label, _) in outputs) args.AddRange(["-map", $"[{label}]"]);
        args.AddRange(video.CodecArgs);
        // A keyframe every two seconds, and only then: each one starts a chunk of the ring.
        int gop = Math.Max(1, settings.Fps * SegmentSeconds);
        args.AddRange(["-g", gop.ToString(), "-keyint_min", gop.ToString(), "-sc_threshold", "0",
            "-force_key_frames", $"expr:gte(t,n_forced*{SegmentSeconds})"]);
        args.AddRange(["-c:a", "aac", "-b:a", $"{settings.AudioBitrateKbps}k"]);
        for (int i = 0; i < trackTitles.Length; i++)
            args.AddRange([$"-metadata:s:a:{i}", "title=" + trackTitles[i], $"-metadata:s:a:{i}", "handler_name=" + trackTitles[i]]);
        // AV1 isn't carried well in MPEG-TS, so it is held as fragmented MP4.
        fragmentedMp4 = video.Codec == "av1";
        args.AddRange(["-max_muxing_queue_size", "1024", "-flush_packets", "1"]);
        if (fragmentedMp4) args.AddRange(["-f", "mp4", .. Mp4Fragments, "pipe:1"]);
        else args.AddRange(["-f", "mpegts", "-muxdelay", "0", "-muxpreload", "0", "pipe:1"]);
        if (live != null)
        {
            livePipe = PrivatePipe.Create($"{tag}-live", PipeDirection.In, 1 << 20, 0);
            args.AddRange(["-map", "[live]", "-c:v", "rawvideo", "-pix_fmt", "yuv420p", "-f", "rawvideo", $@"\\.\pipe\{tag}-live"]);
        }

        // The ring: a run joins the ones before it only when a clip can be cut across them.
        IReplayRing next = fragmentedMp4 ? mp4Ring : tsRing;
        // What is recorded, not what it is called: a console that reports another game is the same card.
        string what = Target.Device?.Name ?? Target.Game?.ExePath ?? "monitor " + Target.MonitorIndex;
        string shape = string.Join("|", video.Name, video.Codec, what, Target.ViaScreen, settings.Resolution, settings.Fps, string.Join(",", trackTitles));
        bool keepPrevious = ReferenceEquals(next, ring) && shape == lastRunShape;
        lock (sessionGate)
        {
            // A long recording's file must not take the new stream's first bytes; it moves on to a
            // new part once the new stream is under way.
            tsRing.StopCapture();
            mp4Ring.StopCapture();
        }
        if (!ReferenceEquals(next, ring)) ring.DiscardAll();
        ring = next;
        lastRunShape = shape;
        ring.Reset(BufferChunks, keepPrevious);
        PlaceReplay();

        var info = new ProcessStartInfo(ffmpeg)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (var a in args) info.ArgumentList.Add(a);
        var p = new Process { StartInfo = info, EnableRaisingEvents = true };
        string? lastLine = null;
        p.ErrorDataReceived += OnErrorData;
        p.ErrorDataReceived += (_, e) => { if (!string.IsNullOrWhiteSpace(e.Data) && !ProgressLine.IsMatch(e.Data)) lastLine = e.Data; };
        p.Exited += OnProcessExited;
        try
        {
            p.Start();
        }
        catch (Win32Exception e)
        {
            p.Dispose();
            StopCore();
            throw new InvalidOperationException(Loc.F("replayrecorder.ffmpeg.couldn.t.start.0", e.Message), e);
        }
        job.Assign(p);
        ProcessTuning.KeepFullSpeed(p);
        try { p.PriorityClass = ProcessPriorityClass.AboveNormal; }
        catch (Exception e) when (e is InvalidOperationException or Win32Exception) { }
        process = p;
        runStarted = DateTime.UtcNow;
        lastKeepUpSample = runStarted;
        p.BeginErrorReadLine();
        _ = RaiseGpuPriorityAsync(p);
        IReplayRing feeding = ring;
        stdoutReader = Task.Run(() => ReadOutput(p, feeding, video));

        // ffmpeg opens its inputs one after another and reads each before the next, so each pump
        // starts as soon as its pipe is taken.
        bool started = true;
        for (int i = 0; i < pipes.Length && started; i++)
        {
            started = await BeforeExitAsync(pipes[i].WaitForConnectionAsync(), p, StartWait);
            if (started) pumps[i].Start(pipes[i]);
        }
        if (started && live != null && livePipe is { } lp)
        {
            started = await BeforeExitAsync(lp.WaitForConnectionAsync(), p, StartWait);
            if (started) _ = Task.Run(() => live.ReadFrom(lp));
        }
        var deadline = DateTime.UtcNow + StartWait;
        while (started && ring.LastChunkStarted == null && !p.HasExited && DateTime.UtcNow < deadline)
            await Task.Delay(100);
        if (!started || p.HasExited)
        {
            string why = lastError ?? lastLine ?? (p.HasExited ? $"ffmpeg exited ({p.ExitCode})" : Loc.T("replayrecorder.ffmpeg.didn.t.open.its.sound"));
            log("recording didn't start: " + why);
            StopCore();
            // A game window Windows won't capture is the capture's failure, not the encoder's.
            if (Target.IsGame && lastSource?.StartsWith("gfxcapture=hwnd", StringComparison.Ordinal) == true)
                throw new CaptureFailedException(lastError ?? Loc.T("replayrecorder.windows.couldn.t.capture.that.window"));
            throw new InvalidOperationException(Loc.F("replayrecorder.recording.didn.t.start.0", why));
        }
        if (ring.LastChunkStarted == null)
            log($"ffmpeg has written nothing yet after {StartWait.TotalSeconds:0} s; carrying on");

        router?.Start();
        ContinueSession();
        if (device != null) DeviceWaiting?.Invoke(null!);
        log($"recording {runLabel}{(afterStall ? " again after the stall" : "")}: {lastSource} → {video.DisplayName}, "
            + $"{settings.Resolution} {settings.Fps} fps, {trackTitles.Length} audio track(s) ({string.Join(", ", trackTitles)}); {BufferStatus}");
        StateChanged?.Invoke(true);
    }

    /// <summary>Who hears what besides the recording: the game's sound goes to the gunshot listener,
    /// and each track that has a place in a live stream goes to it (the mix's other sounds folded
    /// into the game's track).</summary>
    private void WireAudio()
    {
        lock (liveExtra) liveExtra.Clear();
        string? gameRow = mixerPlan == null ? null : settings.AudioRows.FirstOrDefault(r => r.Kind == "game")?.Id;
        for (int i = 0; i < pumps.Length && i < groups.Count; i++)
        {
            PumpGroup group = groups[i];
            AudioPump pump = pumps[i];
            if (mixerPlan == null ? i == 0 : gameRow != null && group.RowIds.Contains(gameRow))
                pump.Tap = OnGameSamples;
            if (group.LiveTrack >= 0)
            {
                int track = group.LiveTrack;
                float[] scratch = [];
                pump.Mirror = (samples, count) =>
                {
                    if (AudioMirror is not { } mirror) return;
                    if (track != 0)
                    {
                        mirror(track, samples, count);
                        return;
                    }
                    // The pump writes these same samples to the recording afterwards, so the extras
                    // are mixed into a copy.
                    if (scratch.Length < count) scratch = new float[count];
                    Array.Copy(samples, scratch, count);
                    MixLiveExtras(scratch, count);
                    mirror(0, scratch, count);
                };
            }
            else if (group.ToLive)
            {
                var queue = new Queue<float>();
                lock (liveExtra) liveExtra.Add(queue);
                pump.Mirror = (samples, count) =>
                {
                    if (AudioMirror == null) return;
                    lock (queue)
                    {
                        for (int s = 0; s < count; s++) queue.Enqueue(samples[s]);
                        // At most a second waits, should the game's track stop taking it.
                        while (queue.Count > AudioPump.SampleRate * AudioPump.Channels) queue.Dequeue();
                    }
                };
            }
        }
    }

    /// <summary>Copies ffmpeg's output into the ring until it ends, reading the x264 settings on the
    /// way for the encoder's delay.</summary>
    private void ReadOutput(Process p, IReplayRing target, EncoderProfile video)
    {
        var buffer = new byte[1 << 20];
        long seen = 0;
        try
        {
            Stream output = p.StandardOutput.BaseStream;
            int read;
            while ((read = output.Read(buffer, 0, buffer.Length)) > 0)
            {
                // libx264 writes its settings into the first keyframe.
                if (x264Delay == null && video.Name == "cpu" && seen < 1 << 20
                    && EncoderLatency.FindX264Options(buffer.AsSpan(0, read)) is { } options)
                {
                    x264Delay = EncoderLatency.FromX264(options, settings.Fps);
                    log($"x264 delay: {x264Delay:0.00} s");
                }
                seen += read;
                target.Feed(buffer, read);
            }
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException or InvalidOperationException)
        {
        }
    }

    /// <summary>Waits for <paramref name="step"/>; false when ffmpeg ends or the time runs out first.</summary>
    private static async Task<bool> BeforeExitAsync(Task step, Process p, TimeSpan limit)
    {
        // A step left waiting fails when its pipe is closed; that failure is expected.
        _ = step.ContinueWith(t => _ = t.Exception, TaskContinuationOptions.OnlyOnFaulted);
        using var cancel = new CancellationTokenSource();
        var done = await Task.WhenAny(step, p.WaitForExitAsync(cancel.Token), Task.Delay(limit, cancel.Token));
        cancel.Cancel();
        return done == step && step.IsCompletedSuccessfully;
    }

    /// <summary>A long recording carries on through a restart in a new part file, which begins with
    /// the new stream's own header.</summary>
    private void ContinueSession()
    {
        lock (sessionGate)
        {
            if (!sessionActive || sessionPaused) return;
            CloseSessionFile();
            OpenNextSessionFile();
        }
    }
}
