using System.Buffers;
using System.Diagnostics;

namespace POV.Playback;

/// <summary>
/// The file being played. Two worker threads do the two jobs that must each keep up with playback,
/// and the audio device's clock is the one timebase so sound and picture stay together.
///
/// Video decodes ahead up to a small queue of already-converted frames and the audio is rebuffered to
/// the sound device a little over a tenth of a second ahead, and both carry their own time.
/// </summary>
public sealed class PlayerEngine : IDisposable
{
    const int Rate = AudioSource.Rate;
    const int MaxFrames = 6;           // a small bounded queue so stepping never holds many converted frames
    const double AudioAhead = 0.12;

    readonly string path;
    readonly string decode;
    readonly Action<string> log;
    readonly IAudioOut audioOut;
    readonly Thread videoThread;
    readonly Thread audioThread;

    readonly object frameGate = new();
    readonly Queue<VideoFrame> frames = new();

    readonly object ringGate = new();
    readonly Queue<float> ring = new();                              // interleaved stereo ready for the device
    readonly List<(long Sample, double File, double Speed)> map = new();

    readonly TaskCompletionSource opened = new(TaskCreationOptions.RunContinuationsAsynchronously);
    readonly TaskCompletionSource closed = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// One count per worker thread. Closed completes when both have called Finish.
    /// </summary>
    int running = 2;
    /// <summary>
    /// 1 until the audio thread's share of running is claimed, by starting that thread or by giving it up.
    /// </summary>
    int audioShare = 1;

    public bool Camera { get; }                                       // the live camera preview
    public double Duration { get; private set; }
    public int Width { get; private set; }
    public int Height { get; private set; }
    public double FrameRate { get; private set; } = 60;
    public string DecoderInfo { get; private set; }
    public IReadOnlyList<string> AudioTitles { get; private set; } = Array.Empty<string>();
    public bool HasAudio => AudioTitles.Count > 0 && audioOut != null && !audioFailed;
    public bool IsPlaying => playing;
    public string OutputSize => $"{outWidth}×{outHeight}";

    public Task Opened => opened.Task;
    public Task Closed => closed.Task;

    public PlayerEngine(string path, string decode, IAudioOut audioOut, Action<string> log, bool camera = false)
    {
        this.path = path;
        // Set here, before the video thread starts and reads it.
        Camera = camera;
        this.decode = decode;
        this.audioOut = audioOut;
        this.log = log;
        videoThread = new Thread(VideoLoop) { IsBackground = true, Name = "PlayerVideo", Priority = ThreadPriority.AboveNormal };
        audioThread = new Thread(AudioLoop) { IsBackground = true, Name = "PlayerAudio", Priority = ThreadPriority.AboveNormal };
        videoThread.Start();
    }

    /// <summary>
    /// Called by the timeline when a game recording starts or stops here. Conversion of real-view material
    /// is CPU work the game's own rendering loses frames to, so while a game is being captured it drops
    /// from above normal to normal.
    /// </summary>
    public void SetRecordingGame(bool recording) { recordingGame = recording; ApplyPriority(); }

    /// <summary>
    /// Called by the timeline while this player waits in the background; its threads then run below
    /// normal so they do not work against everything else on the machine.
    /// </summary>
    public void SetBackground(bool waiting) { background = waiting; ApplyPriority(); }

    bool recordingGame;
    bool background;

    void ApplyPriority()
    {
        // Background wins over recording.
        var level = background ? ThreadPriority.BelowNormal : recordingGame ? ThreadPriority.Normal : ThreadPriority.AboveNormal;
        // Setting the priority of a thread that has not started or has already finished throws,
        // and that case is ignored.
        try { videoThread.Priority = level; audioThread.Priority = level; } catch (ThreadStateException) { }
    }

    public void SetOutputSize(int width, int height)
    {
        // Rounded down to even and never below 2. For example, 1919 becomes 1918, and 1 becomes 2.
        outWidth = Math.Max(2, width & ~1);
        outHeight = Math.Max(2, height & ~1);
    }

    public void Play()
    {
        if (playing) return;
        // The clock is read before playing turns true, while it still reports the paused spot.
        // From then on, elapsed wall time counts from that base.
        wallBase = Clock;
        wall.Restart();
        playing = true;
        if (HasAudio) audioOut.Play();
    }

    public void Pause()
    {
        if (!playing) return;
        // Read the clock before the stopwatch resets, so the time played up to now is kept in the
        // base.
        wallBase = Clock;
        wall.Reset();
        playing = false;
        if (HasAudio) audioOut.Pause();
    }

    public void Seek(double seconds)
    {
        // With no known duration, only the lower bound applies.
        seconds = Math.Clamp(seconds, 0, Duration > 0 ? Duration : double.MaxValue);
        lock (ringGate)
        {
            target = seconds;
            wallBase = seconds;
            if (playing) wall.Restart(); else wall.Reset();
            ring.Clear();
            map.Clear();
            videoEnded = audioEnded = false;
            // Bumped last, inside the lock, so the audio thread never sees the new revision before
            // the cleared ring and map.
            revision++;
        }
        lock (frameGate)
            while (frames.Count > 0) frames.Dequeue().Return();
    }

    public void SetSpeed(double value)
    {
        value = Math.Clamp(value, 0.25, 4.0);
        if (Math.Abs(value - speed) < 1e-6) return;
        // Rebase at the old speed before switching, so time already played is not rescaled. For
        // example, 4 s at 1x followed by a change to 2x continues from base+4 at twice the pace.
        wallBase = Clock;
        if (playing) wall.Restart();
        speed = value;
    }

    /// <summary>Per audio-stream gains.</summary>
    public void SetGains(IReadOnlyList<float> trackGains) => gains = trackGains.ToArray();

    public void SetVolume(float value, bool mute) { volume = Math.Clamp(value, 0f, 2f); muted = mute; }

    /// <summary>
    /// File seconds being played now. Audio timing is ground truth; without it (the device is gone, or
    /// there is none) the wall clock stands in so a silent file still plays at the right pace.
    /// </summary>
    public double Clock
    {
        get
        {
            if (!HasAudio)
                return Math.Min(Duration > 0 ? Duration : double.MaxValue, wallBase + (playing ? wall.Elapsed.TotalSeconds * speed : 0));
            lock (ringGate)
            {
                // Counted in stereo frames, like the map. Walk back to the newest entry the device
                // has reached. For example, entry (96000, 10.0, 2.0) with 120000 heard gives 10 +
                // 24000/48000·2 = 11.0 s. A speed of 0 marks silence, during which file time
                // stands still.
                var heard = audioOut.PlayedSeconds * Rate;
                for (var i = map.Count - 1; i >= 0; i--)
                    if (map[i].Sample <= heard)
                        return map[i].File + (heard - map[i].Sample) / Rate * map[i].Speed;
                // Nothing heard since the seek yet, so report the seek target.
                return target;
            }
        }
    }

    /// <summary>Hand the screen the oldest frame whose time is not still in the future, or null. Skipping a
    /// frame that is already <i>past</i> rather than showing the ancient one is what keeps a dropped frame
    /// from drifting the picture away from what is heard.</summary>
    public VideoFrame TakeFrame(double clock)
    {
        var step = 1.0 / Math.Max(1, FrameRate);
        lock (frameGate)
        {
            // A frame may be taken up to half a frame early. At 60 fps that is about 8 ms.
            if (frames.Count == 0 || frames.Peek().Time > clock + step / 2)
                return null;
            var frame = frames.Dequeue();
            // Frames a full step or more behind are returned to the pool. Only the newest of them
            // is shown.
            while (frames.Count > 0 && frames.Peek().Time <= clock - step)
            {
                frame.Return();
                DroppedAtScreen++;
                frame = frames.Dequeue();
            }
            return frame;
        }
    }

    // perf counters: how much work the decoded frames needed, and how long the conversions took
    public int Converted;
    public int SkippedLate;
    public int DroppedAtScreen;
    public double DecodeMs;
    public double ConvertMs;
    long outGiven;                                  // sample clock of the audio placed into the device
    double wallBase;

    public bool Ended
    {
        get
        {
            bool empty;
            lock (frameGate) empty = frames.Count == 0;
            // The 0.25 s tolerance lets the end be reached when the last timestamps fall short of
            // Duration.
            return videoEnded && empty && (!HasAudio || audioEnded) && Clock >= Duration - 0.25;
        }
    }

    void VideoLoop()
    {
        VideoSource source = null;
        int seenRevision = -1;
        var decodedPastTarget = false;
        var seeking = false;
        var seekBack = 0;
        try
        {
            try
            {
                source = new VideoSource(path, decode, Camera);
                Duration = source.Duration;
                Width = source.Width;
                Height = source.Height;
                FrameRate = source.FrameRate;
                DecoderInfo = $"{source.CodecName} ({(source.Hardware ? "graphics card" : "processor")})";
                if (outWidth == 0) SetOutputSize(Width, Height);
                using (var probe = new AudioSource(path))
                    AudioTitles = probe.Titles;
                if (audioOut != null && AudioTitles.Count > 0)
                    try
                    {
                        audioOut.Init(ReadSound);
                        // The device's own end: when it stops with an error, time goes on without it
                        // so the clock keeps moving.
                        audioOut.Stopped += ex =>
                        {
                            // A null exception is an ordinary stop, and a stop during disposal is
                            // expected. Neither switches the clock.
                            if (ex == null || disposing) return;
                            log($"player: the sound device stopped ({ex.Message}); keeping time without it");
                            SwitchToWallClock();
                        };
                    }
                    catch (Exception ex) { log($"player: no sound device ({ex.Message})"); audioFailed = true; }
                if (Interlocked.Exchange(ref audioShare, 0) == 1) audioThread.Start();
                // Play may have been called before opening finished. The device starts here
                // because it could not start earlier.
                if (playing && HasAudio) { wallBase = 0; audioOut.Play(); }
                opened.TrySetResult();
            }
            catch (Exception ex)
            {
                // opening failed: the audio thread never starts, so its share of Closed is given up here
                opened.TrySetException(ex);
                if (Interlocked.Exchange(ref audioShare, 0) == 1) Interlocked.Decrement(ref running);
                return;
            }

            // Half a frame of tolerance when matching decoded times to the seek target.
            var fineness = 0.5 / Math.Max(1, FrameRate);
            while (!disposing)
            {
                var rev = revision;
                if (rev != seenRevision)
                {
                    seenRevision = rev;
                    lock (frameGate)
                        while (frames.Count > 0)
                            frames.Dequeue().Return();
                    source.Seek(target);
                    decodedPastTarget = seeking = true;
                    seekBack = 0;
                }

                int len;
                lock (frameGate)
                {
                    if (frames.Count >= MaxFrames && playing)
                    {
                        // behind the listener while playing: skip what the picture has overtaken rather
                        // than decode it all, so a stall recovers instead of running forever late
                        var clock = Clock - 1.0 / Math.Max(1, FrameRate);
                        // At least one frame is always kept.
                        while (frames.Count > 1 && frames.Peek().Time < clock)
                        {
                            frames.Dequeue().Return();
                            DroppedAtScreen++;
                        }
                    }
                    len = frames.Count;
                }
                // After the end, the thread idles until a seek changes the revision.
                if (len >= MaxFrames || (videoEnded && revision == seenRevision))
                {
                    Thread.Sleep(4);
                    continue;
                }

                var decodeStart = Stopwatch.GetTimestamp();
                var seconds = source.Next();
                DecodeMs += Stopwatch.GetElapsedTime(decodeStart).TotalMilliseconds;
                // A frame decoded for an old position is thrown away before it costs a conversion.
                if (revision != seenRevision)
                    continue;                        // a seek landed while decoding
                if (seconds == null) { videoEnded = true; continue; }
                // The first frame after a seek landed past the target: seek again further back,
                // doubling the distance up to 16 seconds.
                if (seeking && decodedPastTarget && seconds > target + fineness && target > 0 && seekBack < 16)
                {
                    // Back-offs go 1, 2, 4, 8, 16 seconds. After that the frame is accepted even
                    // though it lies past the target. decodedPastTarget stays true across these
                    // re-seeks, so each first frame is checked again.
                    seekBack = seekBack == 0 ? 1 : seekBack * 2;
                    source.Seek(Math.Max(0, target - seekBack));
                    continue;
                }
                decodedPastTarget = false;
                // Frames before the target are decoded but never converted.
                if (seeking && seconds < target - fineness)
                    continue;
                // While playing, frames more than 0.1 s behind the clock are skipped without
                // conversion.
                if (!seeking && playing && seconds < Clock - 0.1)
                {
                    SkippedLate++;
                    continue;
                }
                seeking = false;

                var convertStart = Stopwatch.GetTimestamp();
                var frame = source.Convert(seconds.Value, outWidth, outHeight);
                ConvertMs += Stopwatch.GetElapsedTime(convertStart).TotalMilliseconds;
                Converted++;
                lock (frameGate)
                {
                    // A seek during conversion means this frame belongs to the old position, so
                    // its pixels go back to the pool.
                    if (revision == seenRevision)
                        frames.Enqueue(frame);
                    else
                        frame.Return();
                }
            }
        }
        catch (Exception ex) when (!disposing)
        {
            log("player: video stopped: " + ex.Message);
            videoEnded = true;
        }
        finally
        {
            source?.Dispose();
            lock (frameGate)
                while (frames.Count > 0) frames.Dequeue().Return();
            Finish();
        }
    }

    void AudioLoop()
    {
        AudioSource source = null;
        Tempo tempo = null;
        try
        {
            if (AudioTitles.Count == 0)
                return;
            source = new AudioSource(path);
            var seenRevision = -1;
            // 960 floats hold 480 stereo frames, which is 10 ms at 48000.
            var buffer = new float[960];
            var interleaved = new List<float>();
            double from = 0;

            while (!disposing)
            {
                var rev = revision;
                if (rev != seenRevision)
                {
                    seenRevision = rev;
                    double target;
                    lock (ringGate) target = this.target;
                    source.Seek(target);
                    from = target;
                    tempo?.Dispose();
                    tempo = null;
                    lock (ringGate)
                    {
                        map.Clear();
                        map.Add((outGiven + RingFrames(), target, 0));   // still true at this sample once the device drains
                    }
                }
                if (!HasAudio)
                {
                    // no sound: the wall clock reports time on its own, this thread has nothing to feed
                    Thread.Sleep(10);
                    continue;
                }
                // That is 0.12 × 48000 = 5760 frames queued before the thread waits.
                if (RingFrames() >= Rate * AudioAhead || audioEnded)
                {
                    Thread.Sleep(4);
                    continue;
                }

                var level = muted ? 0f : volume;
                var trackGains = gains;
                var mixGains = new float[source.TrackCount];
                // Streams beyond the given gains list play at 0.
                for (var i = 0; i < mixGains.Length; i++) mixGains[i] = (i < trackGains.Length ? trackGains[i] : 0f) * level;    // mute/volume applied here too
                source.SetGains(mixGains);
                var got = source.Mix(buffer.AsSpan(), 480);
                if (got == 0) { audioEnded = true; continue; }          // audio's own end: the video decides the rest
                var s = speed;

                lock (ringGate)
                {
                    if (revision != seenRevision) continue;
                    // This is the output sample where the chunk will start. A new map entry is
                    // needed only when the speed changes or after a silence marker. Otherwise the
                    // previous entry still extrapolates correctly.
                    var at = outGiven + ring.Count / 2;
                    if (map.Count == 0 || Math.Abs(map[^1].Speed - s) > 1e-9 || map[^1].Speed == 0)
                        map.Add((at, from, s));
                }
                if (Math.Abs(s - 1.0) < 1e-9)
                    lock (ringGate) { if (revision == seenRevision) for (var i = 0; i < got * 2; i++) ring.Enqueue(buffer[i]); }
                else
                {
                    tempo ??= new Tempo(s);
                    tempo.SetSpeed(s);
                    interleaved.Clear();
                    tempo.Process(buffer.AsSpan(), got, interleaved);
                    lock (ringGate)
                        if (revision == seenRevision)
                            foreach (var v in interleaved) ring.Enqueue(v);
                }
                from += got / (double)Rate;
            }
        }
        catch (Exception ex) when (!disposing)
        {
            // A sound problem is not the end of the file: the picture keeps playing on the wall clock
            log("player: sound stopped: " + ex.Message);
            SwitchToWallClock();
        }
        finally
        {
            tempo?.Dispose();
            source?.Dispose();
            Finish();
        }
    }

    long RingFrames()
    {
        lock (ringGate) return ring.Count / 2;
    }

    int ReadSound(float[] buffer, int offset, int count)
    {
        lock (ringGate)
        {
            // Counts are floats. The map and outGiven count stereo frames, hence the halving.
            var take = Math.Min(count, ring.Count);
            for (var i = 0; i < take; i++)
                buffer[offset + i] = ring.Dequeue();
            if (take < count)
            {
                Array.Clear(buffer, offset + take, count - take);
                // Decoding behind again: silence that continues from the last point rather than jumping
                var giving = outGiven + take / 2;
                var at = map.Count > 0 ? map[^1].File + (giving - map[^1].Sample) / (double)Rate * map[^1].Speed : target;
                if (map.Count == 0 || map[^1].Speed != 0)
                    map.Add((giving, at, 0));
                outGiven += count / 2;
                map.Add((outGiven, at, speed));
            }
            else outGiven += count / 2;

            // anything the device has certainly played is no longer asked about by the clock
            var played = audioOut.PlayedSeconds * Rate;
            while (map.Count > 2 && map[1].Sample < played - Rate * 1.0) map.RemoveAt(0);
            return count;
        }
    }

    /// <summary>
    /// The sound trouble is not the end of the file: time goes on from the spot last heard, on the
    /// wall clock.
    /// </summary>
    void SwitchToWallClock()
    {
        // Must be read before audioFailed is set, because Clock switches to the wall clock once
        // HasAudio is false.
        var here = Clock;       // keep the heard spot
        audioFailed = true;
        wallBase = here;
        if (playing) wall.Restart();
    }

    // ------------------------------------------------- teardown
    void Finish()
    {
        // Closed completes once the count reaches zero. TrySetResult means a further call cannot
        // complete it again.
        if (Interlocked.Decrement(ref running) <= 0)
            closed.TrySetResult();
    }

    public void Dispose()
    {
        if (disposing) return;
        disposing = true;
        playing = false;
        try { audioOut?.Dispose(); } catch (Exception) { }
        // the audio thread may never start (opening failed or is still under way)
        if (Interlocked.Exchange(ref audioShare, 0) == 1)
            Finish();
    }

    volatile bool disposing;
    volatile bool playing;
    volatile bool videoEnded;
    volatile bool audioEnded;
    volatile bool audioFailed;
    volatile int revision;
    bool muted;
    float volume = 1;
    volatile int outWidth;
    volatile int outHeight;
    double target;
    double speed = 1;
    float[] gains = new[] { 1f };
    readonly Stopwatch wall = new();
}

/// <summary>One decoded frame, converted, handed to the view through TakeFrame.</summary>
public sealed class VideoFrame
{
    public double Time;
    public int Width;
    public int Height;
    public int Stride;
    public byte[] Pixels = Array.Empty<byte>();

    public void Return()
    {
        // Pixels come from the shared ArrayPool. Clearing the array afterwards makes a second
        // Return a no-op.
        if (Pixels.Length > 0)
            ArrayPool<byte>.Shared.Return(Pixels);
        Pixels = Array.Empty<byte>();
    }
}
