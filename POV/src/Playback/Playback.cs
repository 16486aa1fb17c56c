using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using FFmpeg.AutoGen;

namespace POV.Playback;

// Speeds audio up or down without changing its pitch.
public sealed unsafe class Tempo : IDisposable
{
    const int rate = AudioSource.Rate;
    AVFilterGraph* graph;
    AVFilterContext* source, sink, first, second;
    AVFrame* inFrame, outFrame;
    double speed = 1.0;
    long nextPts;

    public double Speed => speed;

    public Tempo(double speed) => Build(speed);

    void Build(double value)
    {
        speed = value;
        graph = ffmpeg.avfilter_graph_alloc();
        // Two stages, since atempo covers 0.5-2.0x each and the player goes beyond that.
        var stage = Math.Sqrt(value);
        // The time base is one sample, so a pts counts samples. Process relies on this when it
        // advances nextPts by the frame count.
        source = Create("abuffer", "in", $"sample_rate={rate}:sample_fmt=flt:channel_layout=stereo:time_base=1/{rate}");
        // Each stage gets the square root, so the two multiply back to the speed: 4x runs as 2 × 2
        // and 0.25x as 0.5 × 0.5. These are the edges of both atempo's range and ClipPlayer's
        // clamp.
        first = Create("atempo", "t1", "tempo=" + Invariant(stage));
        second = Create("atempo", "t2", "tempo=" + Invariant(stage));
        sink = Create("abuffersink", "out", null);
        ffmpeg.avfilter_link(source, 0, first, 0);
        ffmpeg.avfilter_link(first, 0, second, 0);
        ffmpeg.avfilter_link(second, 0, sink, 0);
        var ret = ffmpeg.avfilter_graph_config(graph, null);
        if (ret < 0) throw new InvalidOperationException("speed filter failed: " + Native.Error(ret));
        inFrame = ffmpeg.av_frame_alloc();
        outFrame = ffmpeg.av_frame_alloc();
    }

    AVFilterContext* Create(string filter, string name, string? args)
    {
        AVFilterContext* context = null;
        var ret = ffmpeg.avfilter_graph_create_filter(&context,
            ffmpeg.avfilter_get_by_name(filter), name, args, null, graph);
        if (ret < 0) throw new InvalidOperationException(filter + " failed: " + Native.Error(ret));
        return context;
    }

    public void SetSpeed(double value)
    {
        if (Math.Abs(value - speed) < 1e-6) return;
        speed = value;
        // Invariant culture keeps the decimal point a dot in locales that write a comma.
        var stage = Math.Sqrt(value).ToString("0.######", CultureInfo.InvariantCulture);
        // The tempo changes on the running graph, without a rebuild. The target names must match
        // the ones given in Build.
        ffmpeg.avfilter_graph_send_command(graph, "t1", "tempo", stage, null, 0, 0);
        ffmpeg.avfilter_graph_send_command(graph, "t2", "tempo", stage, null, 0, 0);
    }

    // Pushes the given stereo samples and appends whatever comes out.
    // With a speed up it emits fewer than goes in, with a slow down more.
    public void Process(ReadOnlySpan<float> input, int frames, List<float> output)
    {
        inFrame->nb_samples = frames;
        inFrame->format = (int)AVSampleFormat.AV_SAMPLE_FMT_FLT;
        inFrame->sample_rate = rate;
        AVChannelLayout layout;
        ffmpeg.av_channel_layout_default(&layout, 2);
        inFrame->ch_layout = layout;
        inFrame->pts = nextPts;
        nextPts += frames;
        // A fresh buffer is allocated on every call, because the source takes the frame's buffers
        // and leaves inFrame empty for reuse.
        ffmpeg.av_frame_get_buffer(inFrame, 0);
        // Each stereo frame is two 4-byte floats, so 1024 frames copy 8192 bytes. The input must
        // hold at least frames × 2 values.
        fixed (float* pointer = input)
            Buffer.MemoryCopy(pointer, (void*)inFrame->data[0], frames * 8L, frames * 8L);
        ffmpeg.av_buffersrc_add_frame(source, inFrame);
        // This drains everything the graph has ready. atempo holds samples back, so output lags
        // input and can be empty for a call.
        while (ffmpeg.av_buffersink_get_frame(sink, outFrame) >= 0)
        {
            var samples = (float*)outFrame->data[0];
            for (var i = 0; i < outFrame->nb_samples * 2; i++) output.Add(samples[i]);
            ffmpeg.av_frame_unref(outFrame);
        }
    }

    public void Dispose()
    {
        // The fields are pinned so the free calls can null them.
        fixed (AVFrame** pIn = &inFrame) ffmpeg.av_frame_free(pIn);
        fixed (AVFrame** pOut = &outFrame) ffmpeg.av_frame_free(pOut);
        fixed (AVFilterGraph** pGraph = &graph) ffmpeg.avfilter_graph_free(pGraph);
    }

    internal static string Invariant(double v) => v.ToString("0.######", CultureInfo.InvariantCulture);
}

// A playback failure, shaped like MediaElement's so handlers work with either player.
public sealed class PlayerFailedEventArgs(Exception error) : EventArgs
{
    public Exception ErrorException { get; } = error;
}

// Plays clips through POV's own decoder and renderer when the engine is there
// and the file opens in it, handing everything else to MediaElement. The two
// share one shape on purpose, so callers never need to know which is running.
public sealed class ClipPlayer : Grid
{
    public static string Decode { get; set; } = "auto";
    public static Action<string> Log { get; set; } = _ => { };
    public static Func<bool> RecordingGame { get; set; } = () => false;
    // Supplies the audio output a session plays through; camera streams get none.
    public static Func<IAudioOut?> AudioOutFactory { get; set; } =
        () => new WasapiAudioOut();
    // Forces Windows' player, for comparing the two players.
    public static bool PreferWindows { get; set; }

    public static bool EngineAvailable => !PreferWindows && Native.Load(Log);

    readonly Image image = new() { Stretch = Stretch.Uniform };
    readonly MediaElement fallback = new()
    {
        LoadedBehavior = MediaState.Manual, UnloadedBehavior = MediaState.Close,
        ScrubbingEnabled = true, Stretch = Stretch.Uniform,
    };
    PlayerEngine? engine;
    WriteableBitmap? bitmap;
    Uri? source;
    int openId;
    bool usingFallback, endedRaised, rendering;
    bool wantPlay;
    double? pendingSeek;
    double speed = 1, volume = 1;
    bool muted;
    // Set when this shows a camera stream, which plays without an audio
    // output of its own.
    public bool CameraStream { get; init; }
    bool background;
    float[] gains = [1f];
    // Closes the source when the control is unloaded; views that keep one
    // player across loads turn this off.
    public bool CloseWhenUnloaded { get; set; } = true;
    Task lastClosed = Task.CompletedTask;

    public ClipPlayer()
    {
        Children.Add(fallback);
        Children.Add(image);
        fallback.Visibility = Visibility.Collapsed;
        // Events are passed on only while the fallback is active, so a late event from a replaced
        // fallback source never reaches callers.
        fallback.MediaOpened += (_, e) => { if (usingFallback) MediaOpened?.Invoke(this, e); };
        fallback.MediaEnded += (_, e) => { if (usingFallback) MediaEnded?.Invoke(this, e); };
        fallback.MediaFailed += (_, e) =>
        { if (usingFallback) MediaFailed?.Invoke(this, new(e.ErrorException)); };
        SizeChanged += (_, _) => UpdateOutputSize();
        Unloaded += (_, _) => { if (CloseWhenUnloaded) Close(); };
        Loaded += (_, _) => StartRendering();
    }

    public Stretch Stretch
    {
        get => image.Stretch;
        set { image.Stretch = value; fallback.Stretch = value; }
    }

    public bool UsingFallback => usingFallback;
    public int Presented { get; private set; }
    public int Refreshes { get; private set; }
    public string Debug => engine is null
        ? ""
        : $"clock {engine.Clock:0.00}, converted {engine.Converted}, late {engine.SkippedLate}, dropped {engine.DroppedAtScreen}, " +
          $"size {engine.OutputSize}, decode {engine.DecodeMs / Math.Max(1, engine.Converted + engine.SkippedLate):0.0} ms, " +
          $"convert {engine.ConvertMs / Math.Max(1, engine.Converted):0.0} ms";

    public string? DecoderInfo => engine?.DecoderInfo;

    public Uri? Source
    {
        get => source;
        set => Open(value);
    }

    async void Open(Uri? uri)
    {
        // Whatever was open is gone the moment a new source is chosen, even
        // when the new one isn't there yet.
        CloseCurrent();
        source = uri;
        if (uri is null) return;
        // The open number marks this attempt. Any later Open or CloseCurrent bumps it, so a late
        // await can tell it has been superseded.
        var id = ++openId;
        endedRaised = false;
        if (!EngineAvailable || !uri.IsFile) { UseFallback(uri); return; }
        var opening = new PlayerEngine(uri.LocalPath, Decode,
            CameraStream ? null : AudioOutFactory(), Log, CameraStream);
        engine = opening;
        try { await opening.Opened; }
        catch (Exception ex)
        {
            // A newer open or a close got here first. CloseCurrent has already disposed this
            // session, so it is not disposed again.
            if (id != openId) return;
            Log($"player: {Path.GetFileName(uri.LocalPath)} didn't open in POV's player ({ex.Message}); using Windows' player");
            opening.Dispose();
            engine = null;
            UseFallback(uri);
            return;
        }
        if (id != openId) return;
        // Background state first, so the session is set up right before any
        // of its audio runs.
        opening.SetRecordingGame(RecordingGame());
        opening.SetBackground(background);
        ApplyAudio();
        opening.SetSpeed(speed);
        UpdateOutputSize();
        // A position set while the session was still opening lands here.
        opening.Seek(pendingSeek ?? 0);
        pendingSeek = null;
        image.Visibility = Visibility.Visible;
        fallback.Visibility = Visibility.Collapsed;
        StartRendering();
        // A Play that came in during opening is honoured now.
        if (wantPlay) opening.Play();
        MediaOpened?.Invoke(this, new RoutedEventArgs());
    }

    void UseFallback(Uri uri)
    {
        usingFallback = true;
        image.Visibility = Visibility.Collapsed;
        fallback.Visibility = Visibility.Visible;
        fallback.SpeedRatio = speed;
        // MediaElement takes volume in 0 to 1. Values above 1 only boost the player's own engine.
        fallback.Volume = Math.Min(1, volume);
        fallback.IsMuted = muted;
        fallback.Source = uri;
        if (wantPlay) fallback.Play();
    }

    void CloseCurrent()
    {
        // Anything opening when this was asked for must stop, whether the
        // close came from a new source or from the page letting go.
        openId++;
        // The field is cleared before disposing, so the render callback never touches a session
        // being torn down.
        var closing = engine;
        engine = null;
        closing?.Dispose();
        // CloseAsync waits on this, so it covers only the most recent close.
        lastClosed = closing?.Closed ?? Task.CompletedTask;
        if (usingFallback)
        {
            fallback.Stop();
            // Stop() alone leaves the decoder attached; that is what holds a
            // closed file open for as long as the window stays up.
            fallback.Close();
            fallback.Source = null;
        }
        usingFallback = false;
        // Dropping the bitmap makes the next clip's first frame allocate one of its own size.
        bitmap = null;
        image.Source = null;
        pendingSeek = null;
    }

    // Releases the file so it can be deleted. The last source is forgotten
    // rather than reopened.
    public void Close()
    {
        CloseCurrent();
        source = null;
        wantPlay = false;
    }

    // Waits until a previous view's file has really been released, for places
    // that delete the file in the same step a new view opens it.
    public async Task CloseAsync()
    {
        Close();
        await lastClosed;
    }

    public bool Background
    {
        get => background;
        set { background = value; engine?.SetBackground(value); }
    }

    public void Play()
    {
        wantPlay = true;
        if (usingFallback) fallback.Play();
        // A session still opening is left alone; Open starts it from wantPlay.
        else if (engine is { Opened.IsCompletedSuccessfully: true }) engine.Play();
        endedRaised = false;
    }

    public void Pause()
    {
        wantPlay = false;
        if (usingFallback) fallback.Pause(); else engine?.Pause();
    }

    public void Stop()
    {
        Pause();
        Position = TimeSpan.Zero;
    }

    public TimeSpan Position
    {
        get => usingFallback
            ? fallback.Position
            : TimeSpan.FromSeconds(engine?.Clock ?? pendingSeek ?? 0);
        set
        {
            endedRaised = false;
            if (usingFallback) fallback.Position = value;
            else if (engine is { Opened.IsCompletedSuccessfully: true }) engine.Seek(value.TotalSeconds);
            else pendingSeek = value.TotalSeconds;
        }
    }

    public Duration NaturalDuration
    {
        get
        {
            if (usingFallback) return fallback.NaturalDuration;
            if (engine is { Opened.IsCompletedSuccessfully: true } &&
                engine.Duration > 0)
                return new Duration(TimeSpan.FromSeconds(engine.Duration));
            return Duration.Automatic;
        }
    }

    public int NaturalVideoWidth => usingFallback ? fallback.NaturalVideoWidth : engine?.Width ?? 0;
    public int NaturalVideoHeight => usingFallback ? fallback.NaturalVideoHeight : engine?.Height ?? 0;

    public double SpeedRatio
    {
        get => speed;
        set
        {
            // The clamp matches the range the two-stage tempo filter can reach.
            speed = Math.Clamp(value, 0.25, 4);
            if (usingFallback) fallback.SpeedRatio = speed;
            else engine?.SetSpeed(speed);
        }
    }

    public double Volume
    {
        get => volume;
        set
        {
            volume = Math.Max(0, value);
            if (usingFallback) fallback.Volume = Math.Min(1, volume);
            else ApplyAudio();
        }
    }

    public bool IsMuted
    {
        get => muted;
        set
        {
            muted = value;
            if (usingFallback) fallback.IsMuted = value;
            else ApplyAudio();
        }
    }

    // The titles of the clip's audio tracks, in the order they're numbered,
    // so a chooser can offer them; empty until a source opens and on the
    // fallback path, which doesn't read them.
    public IReadOnlyList<string> AudioTracks => engine?.AudioTitles ?? Array.Empty<string>();

    public void SetTrackGains(IReadOnlyList<float> trackGains)
    {
        // The gains are copied, so later changes to the caller's list don't reach the session.
        gains = trackGains.ToArray();
        ApplyAudio();
    }

    void ApplyAudio()
    {
        // Before a session exists the settings are only stored. Open applies them.
        if (engine is null) return;
        engine.SetGains(gains);
        engine.SetVolume((float)volume, muted);
    }

    // The output size follows the control's size on screen, so it is
    // recomputed whenever that changes.
    void UpdateOutputSize()
    {
        var engine = this.engine;
        // Before the clip opens its size is unknown. Open calls this again once it is.
        if (engine is null || engine.Width <= 0 || engine.Height <= 0) return;
        // Sizes are in device pixels, so a high-DPI screen gets the detail it can show.
        var dpi = VisualTreeHelper.GetDpi(this);
        var width = Math.Max(1, ActualWidth * dpi.DpiScaleX);
        var height = Math.Max(1, ActualHeight * dpi.DpiScaleY);
        // Never upscale source pixels, so a small clip on a large screen
        // stays as sharp as its file instead of turning blocky.
        var scale = Math.Min(1, Math.Min(width / engine.Width, height / engine.Height));
        // Before layout there is no size yet, so a typical one is assumed.
        if (ActualWidth < 1) scale = Math.Min(1, 1280.0 / engine.Width);
        // Width is capped at 2560, and height follows from width and aspect. For example, a
        // 3840×2160 clip in a 1000×600 pixel area scales by 0.26 to 1000×563. Before layout, a
        // 1920×1080 clip becomes 1280×720.
        var w = (int)Math.Min(2560, Math.Round(engine.Width * scale));
        var h = (int)Math.Round(w * ((double)engine.Height / engine.Width));
        engine.SetOutputSize(w, h);
    }

    void StartRendering()
    {
        // The flag keeps the frame handler from being subscribed twice. Before load, the Loaded
        // handler starts rendering instead.
        if (rendering || !IsLoaded) return;
        rendering = true;
        CompositionTarget.Rendering += OnRendering;
        // CompositionTarget.Rendering is static, so the handler must be removed on unload or it
        // keeps this control alive.
        Unloaded += StopRendering;
    }

    void StopRendering(object? sender, RoutedEventArgs e)
    {
        rendering = false;
        CompositionTarget.Rendering -= OnRendering;
        Unloaded -= StopRendering;
    }

    void OnRendering(object? sender, EventArgs e)
    {
        var engine = this.engine;
        Refreshes++;
        if (engine is null || usingFallback || !engine.Opened.IsCompletedSuccessfully) return;
        var frame = engine.TakeFrame(engine.Clock);
        if (frame is not null)
        {
            // The output size can change, so the bitmap is replaced rather
            // than reused when the size moves.
            if (bitmap is null || bitmap.PixelWidth != frame.Width || bitmap.PixelHeight != frame.Height)
            {
                bitmap = new WriteableBitmap(frame.Width, frame.Height, 96, 96, PixelFormats.Bgra32, null);
                image.Source = bitmap;
            }
            bitmap.WritePixels(new Int32Rect(0, 0, frame.Width, frame.Height), frame.Pixels, frame.Stride, 0);
            // WritePixels has already copied the pixels, so the frame can go back.
            frame.Return();
            Presented++;
        }
        // MediaEnded fires once per end. Play and seeking clear the flag.
        if (!endedRaised && engine.Ended)
        {
            endedRaised = true;
            MediaEnded?.Invoke(this, new RoutedEventArgs());
        }
    }

    public event RoutedEventHandler? MediaOpened;
    public event RoutedEventHandler? MediaEnded;
    public event EventHandler<PlayerFailedEventArgs>? MediaFailed;
}

// The whole of what POV needs from FFmpeg: finding the libraries that were
// shipped with it, and sharing a hardware decode device.
public static unsafe class Native
{
    public static string Folder { get; set; } = Path.Combine(AppContext.BaseDirectory, "ffmpeg-play");
    public static bool Available { get; private set; }
    public static string? Reason { get; private set; }
    static readonly object gate = new();
    /// <summary>
    /// Loading is tried once per process, and a failure stays in place.
    /// </summary>
    static bool tried;
    // Major versions of the libraries the bindings expect.
    const int AvCodec = 63, AvFormat = 63, AvUtil = 61, SwScale = 10, SwResample = 7;
    const int AvFilter = 12;

    public static bool Load(Action<string>? log = null)
    {
        lock (gate)
        {
            if (tried) return Available;
            tried = true;
            try
            {
                if (!File.Exists(Path.Combine(Folder, $"avcodec-{AvCodec}.dll")))
                    throw new FileNotFoundException("the playback libraries aren't installed");
                // Loaded by full path, dependencies first, so the copies
                // shipped in this folder are the ones used.
                foreach (var library in new[] { $"avutil-{AvUtil}", $"swresample-{SwResample}",
                    $"swscale-{SwScale}", $"avcodec-{AvCodec}", $"avformat-{AvFormat}", $"avfilter-{AvFilter}" })
                    NativeLibrary.Load(Path.Combine(Folder, library + ".dll"));
                // Set before anything else binds the bindings to a path.
                ffmpeg.RootPath = Folder;
                // Checked rather than assumed: loading the wrong version would
                // fail later, somewhere harder to explain.
                var codec = ffmpeg.avcodec_version();
                var format = ffmpeg.avformat_version();
                var util = ffmpeg.avutil_version();
                var scale = ffmpeg.swscale_version();
                var resample = ffmpeg.swresample_version();
                var filter = ffmpeg.avfilter_version();
                // FFmpeg packs versions as major << 16 | minor << 8 | micro, so the shift leaves
                // the major. Major 63, minor 1 shifts back to 63.
                if (codec >> 16 != AvCodec || format >> 16 != AvFormat || util >> 16 != AvUtil ||
                    scale >> 16 != SwScale || resample >> 16 != SwResample || filter >> 16 != AvFilter)
                    throw new InvalidOperationException($"playback libraries are the wrong version (avcodec {codec >> 16})");
                // A build with GPL parts is refused rather than trusted.
                var configuration = ffmpeg.avcodec_configuration();
                // A build that reports no configuration is accepted.
                if (configuration is not null && configuration.Contains("--enable-gpl", StringComparison.Ordinal))
                    throw new InvalidOperationException("the playback libraries include GPL parts and must not be loaded into POV");
                ffmpeg.av_log_set_level(ffmpeg.AV_LOG_QUIET);
                Available = true;
            }
            catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException
                or FileNotFoundException or InvalidOperationException or BadImageFormatException or NotSupportedException)
            {
                Available = false;
                Reason = ex.Message;
                log?.Invoke("POV's player is unavailable (" + ex.Message + "); using Windows' player");
            }
            return Available;
        }
    }

    public static string Error(int code)
    {
        // av_strerror writes a nul-terminated message that fits in the buffer.
        var buffer = stackalloc byte[256];
        ffmpeg.av_strerror(code, buffer, 256);
        return Marshal.PtrToStringAnsi((IntPtr)buffer) ?? $"error {code}";
    }

    // One Direct3D 11 device shared by every decoder, created on first use
    // and released when the last user gives its reference back.
    static AVBufferRef* d3d11;
    static int d3d11Users;

    public static AVBufferRef* AcquireHardware()
    {
        lock (gate)
        {
            // If creation fails, null is returned and no user is counted. A caller holding null
            // has nothing to release.
            if (d3d11 == null)
            {
                AVBufferRef* created = null;
                if (ffmpeg.av_hwdevice_ctx_create(&created, AVHWDeviceType.AV_HWDEVICE_TYPE_D3D11VA,
                        null, null, 0) < 0) return null;
                d3d11 = created;
            }
            d3d11Users++;
            // Each user gets its own reference, while the static field keeps the one from
            // creation.
            return ffmpeg.av_buffer_ref(d3d11);
        }
    }

    public static void ReleaseHardware(AVBufferRef** reference)
    {
        lock (gate)
        {
            if (*reference == null) return;
            // Unref also nulls the caller's pointer, so a second release stops at the null check
            // and doesn't count twice.
            ffmpeg.av_buffer_unref(reference);
            if (--d3d11Users == 0 && d3d11 != null)
            {
                // The remaining reference is the one taken when the device
                // was created.
                fixed (AVBufferRef** pointer = &d3d11) ffmpeg.av_buffer_unref(pointer);
                d3d11 = null;
            }
        }
    }
}
