/*
 * Runs one ffmpeg process that records the screen, a game window or a capture card into a replay
 * ring. The ring lives in memory or is backed by a file on disk, and clips, screenshots and long
 * session recordings are cut from it. Starts, stops, restarts and settings swaps all take the
 * lifecycle semaphore and end in StartCoreAsync or StopCore, so one of them at a time changes the
 * process, audio pumps and pipes. Two timers watch the run: every 30 seconds ffmpeg's memory is
 * checked, and every second lag, stalls and dark pictures are sampled, which can lower quality,
 * switch capture method or restart. Process exit, stderr lines and write failures lead to
 * restarts, encoder fallback or the end of a session. Session state is shared under sessionGate
 * and written as numbered part files, which are joined with ffmpeg when the session stops or are
 * recovered at a later start.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using Timer = System.Threading.Timer;

namespace POV;

/// <summary>
/// The recording engine: runs ffmpeg on the screen, a game window or a capture card,
/// keeps the last minutes in a replay buffer (in memory or in a file on disk) and
/// saves clips, screenshots and long sessions from it.
/// </summary>
public sealed partial class ReplayRecorder : IDisposable
{
    /// <summary>
    /// Length of one ring chunk in seconds; GetStatus multiplies the chunk count by it, so 60
    /// chunks report 120 seconds buffered.
    /// </summary>
    const int SegmentSeconds = 2;
    /// <summary>
    /// Effective settings of the current run: userSettings after quality relief, the auto preset
    /// and, while the processor stands in, the processor cap.
    /// </summary>
    Settings settings;
    string? lastSource;
    /// <summary>
    /// Written from ffmpeg's stderr callback thread and read by GetStatus, hence volatile.
    /// </summary>
    volatile string? lastError;
    readonly string ffmpeg;
    readonly Action<string> log;
    /// <summary>
    /// Push-to-talk gate; MixerPumpsAsync hands it only to the microphone group and only when
    /// PushToTalk is on.
    /// </summary>
    readonly Func<bool>? microphoneOpen;
    string? lastRunShape;
    EncoderProfile? encoder;
    /// <summary>
    /// The caller's intent, as opposed to IsRunning; background restarts, device waits and GPU
    /// retries check it before acting and give up once it is false.
    /// </summary>
    bool wantRunning;
    readonly Timer health;
    /// <summary>Above this much memory ffmpeg is restarted, which frees it.</summary>
    const long FfmpegMemoryLimitMb = 1536;
    /// <summary>
    /// Set by CheckHealth just before it kills ffmpeg, so OnProcessExited logs a memory restart and
    /// skips encoder fallback and the graphics-capture downgrade.
    /// </summary>
    volatile bool restartedForMemory;
    DateTime lastHealthLog;
    bool sessionActive;
    /// <summary>
    /// Points at tsRing or mp4Ring; fragmentedMp4 picks the container, and Ext gives the matching
    /// file extension.
    /// </summary>
    IReplayRing ring;
    bool fragmentedMp4;
    ReplayDiskFile? disk;
    ReplayPlace place;
    /// <summary>
    /// The last storage reason shown, so the same notice isn't raised again on every placement.
    /// </summary>
    string? lastPlaceNote;
    QueuedFileStream? sessionFile;
    Task? stdoutReader;
    readonly Timer pictureCheck;
    CaptureDevices.Mode? deviceMode;
    string? deviceAudioId;
    Task? deviceWait;
    /// <summary>
    /// Largest absolute game-audio sample since the last capture-card look; TrackGamePeak raises it
    /// and CheckPictureAsync swaps it back to zero.
    /// </summary>
    float gamePeak;
    /// <summary>
    /// 0 or 1; set with Interlocked.Exchange so only one picture look runs at a time.
    /// </summary>
    int pictureChecking;
    DateTime? blankSince;
    /// <summary>
    /// Null until the first verdict, so a card that is blank from the start still reports "no
    /// picture" once 15 seconds have passed.
    /// </summary>
    bool? hasPicture;
    NamedPipeServerStream? livePipe;
    DateTime lastKeepUpSample;
    bool restartingForStall;
    /// <summary>
    /// True while StepDownAsync runs, so KeepUpTick doesn't queue a second step on top of it.
    /// </summary>
    bool stepping;
    /// <summary>
    /// Cleared by each quality step and set by each saved clip; steps 3 and above for a game wait
    /// for it.
    /// </summary>
    bool clipSavedSinceStep;
    bool reliefLoaded;
    bool toldLightest;
    DateTime lastCardLook;
    /// <summary>
    /// Count of clip saves in progress; picture looks are skipped and keep-up sampling is told
    /// about it while it is above zero.
    /// </summary>
    int activeSaves;
    /// <summary>
    /// Index into DarkPicture.Looks of the next scheduled dark look on screen or window capture.
    /// </summary>
    int darkLook;
    int blackLooks;
    /// <summary>
    /// True while a game window that came out black waits for its confirming look ten seconds
    /// later.
    /// </summary>
    bool darkVerdictOnce;
    bool flippedThisRun;
    /// <summary>
    /// Once set, DarkLookDue returns false and no more dark looks run in this run.
    /// </summary>
    bool darkGaveUp;
    DateTime darkSecondLookAt;
    /// <summary>
    /// The graphics-card encoder remembered while the processor stands in; RetryGraphicsCardAsync
    /// switches back to it.
    /// </summary>
    EncoderProfile? gpuEncoder;
    /// <summary>
    /// Set when stderr matches EncoderProblem; the next unexpected exit then falls back to another
    /// encoder.
    /// </summary>
    volatile bool encoderTrouble;
    Timer? gpuRetry;
    /// <summary>
    /// Progress counters parsed from ffmpeg's stderr thread; the long ones go through Interlocked
    /// so readers on other threads see whole values.
    /// </summary>
    long progressFrames;
    long progressDropped;
    long progressDuplicated;
    double progressFps;
    double progressSpeed;
    DateTime runStarted;
    int crashRestarts;
    /// <summary>
    /// Bytes written and the time of the last DiskDetail call, from which the write rate is
    /// computed.
    /// </summary>
    long lastWritten;
    DateTime lastWrittenAt;
    /// <summary>
    /// The settings as the user chose them; each Resolve starts from these, never from the capped
    /// copy.
    /// </summary>
    Settings userSettings;
    /// <summary>
    /// Facts about this PC used by the auto preset; computed once and cleared on each StartAsync.
    /// </summary>
    PcFacts? pcFacts;
    /// <summary>
    /// Quality step: 0 is full quality, QualityPicker.Lightest the lightest; persisted in encoder
    /// history.
    /// </summary>
    int relief;
    /// <summary>
    /// Non-null while the processor stands in for a failed graphics-card encoder; holds the
    /// uncapped settings to restore.
    /// </summary>
    Settings? fullSettings;
    bool loggedAdapters;
    /// <summary>
    /// Null selects the fixed game, voice and microphone pumps with AudioGraph; non-null selects
    /// the per-row mixer with MixerGraph.
    /// </summary>
    List<TrackSpec>? mixerPlan;
    AudioRouter? router;
    double? x264Delay;
    DateTime sessionPartStarted;
    string? sessionInfoPath;
    bool sessionPaused;
    DateTime sessionPausedAt;
    string? sessionPartDir;
    /// <summary>
    /// Static, so leftover sessions are recovered once per process even if several recorders are
    /// created.
    /// </summary>
    static int recoveryStarted;
    /// <summary>
    /// Latch so one write failure stops the session once; BeginSessionFile clears it for the next
    /// session.
    /// </summary>
    int captureFailing;
    /// <summary>
    /// Priority classes handed to D3DKMTSetProcessSchedulingPriorityClass; realtime is used unless
    /// realtime froze within the last week.
    /// </summary>
    const int GpuPriorityRealtime = 5;
    const int GpuPriorityHigh = 4;
    /// <summary>
    /// Compared with a game's window handle to tell whether the game is in front.
    /// </summary>
    [DllImport("user32.dll")]
    static extern IntPtr GetForegroundWindow();

    /// <summary>
    /// Maps the detected game's window to a monitor handle, compared with the hmonitor value in a
    /// graphics-capture source.
    /// </summary>
    [DllImport("user32.dll")]
    static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint flags);

    [DllImport("user32.dll")]
    static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint pid);

    /// <summary>
    /// RaiseGpuPriorityAsync treats a return of 0 as success and retries on anything else.
    /// </summary>
    [DllImport("gdi32.dll")]
    static extern int D3DKMTSetProcessSchedulingPriorityClass(IntPtr process, int priority);

    [DllImport("user32.dll")]
    static extern bool IsWindow(IntPtr hWnd);

    string Ext => fragmentedMp4 ? ".mp4" : ".ts";

    /// <summary>
    /// Fragmented MP4 flags for ffmpeg: fragments begin at keyframes and the movie header is
    /// written up front without samples, so the file can be read while it grows.
    /// </summary>
    static readonly string[] Mp4Fragments = ["-movflags", "+frag_keyframe+empty_moov+default_base_moof"];
    /// <summary>
    /// Serializes everything that starts, stops or reconfigures ffmpeg; code holding it calls
    /// StartCoreAsync directly, since the public entry points take it themselves.
    /// </summary>
    private readonly SemaphoreSlim lifecycle = new(1, 1);
    private readonly KillOnCloseJob job = new();
    /// <summary>
    /// Times of unexpected exits within the last two minutes; five in that window stop recording,
    /// two trigger encoder fallback.
    /// </summary>
    private readonly Queue<DateTime> recentCrashes = new();
    private Process? process;
    /// <summary>
    /// Arrays replaced as a whole; readers such as GetStatus copy the reference to a local first so
    /// a concurrent stop can't swap it mid-loop.
    /// </summary>
    private NamedPipeServerStream[] pipes = [];
    private AudioPump[] pumps = [];
    private string[] trackTitles = [];
    private string runLabel = "Desktop";
    private readonly object sessionGate = new();
    /// <summary>
    /// Local times of bookmarks in the current session part, guarded by sessionGate.
    /// </summary>
    private readonly List<DateTime> bookmarks = new();
    /// <summary>
    /// Both rings exist for the recorder's whole life and both report write failures to
    /// OnCaptureFailed; the field ring selects which one the run uses.
    /// </summary>
    private readonly MemoryRing tsRing = new(0);
    private readonly Mp4Ring mp4Ring = new(0);
    private readonly KeepUp keepUp = new();
    private readonly StallCheck stall = new();
    private readonly AudioDeviceWatcher audioDevices = new();
    /// <summary>
    /// Interval between graphics-card retries; doubles each time the card comes back, up to 15
    /// minutes: 1, 2, 4, 8, then 15.
    /// </summary>
    private TimeSpan gpuRetryEvery = TimeSpan.FromMinutes(1);
    /// <summary>
    /// Per-game backoff for window capture that failed; while it blocks a game, SetTargetAsync
    /// records the monitor instead.
    /// </summary>
    private readonly RetryBackoff captureRetries = new(null, null);
    private List<PumpGroup> groups = new();
    /// <summary>
    /// Extra sample queues that MixLiveExtras adds onto the live audio; the list is locked before
    /// each queue.
    /// </summary>
    private readonly List<Queue<float>> liveExtra = new();
    private readonly List<PauseSpan> pauses = new();
    /// <summary>
    /// Closed part files of the current session, in order; the one being written is sessionFile.
    /// </summary>
    private readonly List<string> sessionFiles = new();
    /// <summary>
    /// Best mode per capture card name, shared by all recorders and matched case-insensitively.
    /// </summary>
    private static readonly ConcurrentDictionary<string, CaptureDevices.Mode?> autoModes = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Older session folder that RecoverSessionsAsync scans alongside SessionDir.
    /// </summary>
    private static readonly string LegacySessionDir = Path.Combine(Settings.AppDataDir, "session");
    /// <summary>
    /// Matches one key=value line of ffmpeg's progress output; group 1 is the key, group 2 the
    /// value handed to OnProgress.
    /// </summary>
    private static readonly Regex ProgressLine = new(@"^(frame|fps|drop_frames|dup_frames|speed|bitrate|total_size|out_time_us|out_time_ms|out_time|progress|stream_\d+_\d+_q)=(.*)$");
    /// <summary>
    /// Stderr patterns of a failing hardware encoder or lost graphics device; a match sets
    /// encoderTrouble.
    /// </summary>
    private static readonly Regex EncoderProblem = new("nvenc|OpenEncodeSession|No capable devices|encode session|\\bamf\\b|AMF|\\bqsv\\b|MFX|Error while opening encoder|Error submitting video frame|Error (sending|receiving) frames? (to|from) (the )?encoder|device (lost|removed)|DXGI_ERROR_DEVICE", RegexOptions.IgnoreCase);

    /// <summary>
    /// Nothing records yet: the constructor picks the work folder, hooks audio-device and ring
    /// failure events and starts both timers, whose callbacks return early while no ffmpeg process
    /// is running.
    /// </summary>
    public ReplayRecorder(Settings settings, string ffmpeg, Action<string> log, CaptureTarget target, Func<bool>? microphoneOpen = null)
    {
        userSettings = settings;
        this.settings = settings;
        ring = tsRing;
        this.ffmpeg = ffmpeg;
        this.log = log;
        this.microphoneOpen = microphoneOpen;
        Target = target;
        // The work folder sits next to the clips folder when possible, so temporary clip files are
        // created on the same drive as the finished clip.
        WorkDir = ChooseWorkDir(settings.ClipsFolder);
        SessionDir = Path.Combine(WorkDir, "session");
        ReplayStore.RemoveLegacyBuffer(settings.ClipsFolder, log);
        audioDevices.Changed += () => _ = ReconnectAudioAsync();
        tsRing.CaptureFailed += OnCaptureFailed;
        mp4Ring.CaptureFailed += OnCaptureFailed;
        // First memory check after 30 seconds, then every 30 seconds.
        health = new Timer(_ => CheckHealth(), null, TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30));
        pictureCheck = new Timer(_ => CheckPicture(), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
    }

    public event Action<string>? DeviceWaiting;
    public event Action<bool>? PictureChanged;
    public event Action<int>? ReliefChanged;
    public event Action<string>? GameCameOutBlack;
    public event Action<string>? FullscreenBlack;
    public event Action<string>? SessionSaved;
    public event Action<string>? SessionProblem;
    public event Action? SessionEnded;
    public event Action<bool>? StateChanged;
    public event Action<string>? Notice;
    public event Action<float[], int>? GameAudio;
    public event Action<int, float[], int>? AudioMirror;
    public event Action<string>? Failed;

    public CardFrames? LiveFrames { get; set; }

    /// <summary>
    /// Returns true when nothing needed to change or the frames will be used at the next start: for
    /// a card that isn't running, or when frames are cleared. Setting frames for a non-card target
    /// returns false. Otherwise the run restarts and the result is whether it came back.
    /// </summary>
    public async Task<bool> SetLiveFramesAsync(CardFrames? frames)
    {
        await lifecycle.WaitAsync();
        try
        {
            if (ReferenceEquals(LiveFrames, frames)) return true;
            LiveFrames = frames;
            if (!Target.IsDevice || !wantRunning || !IsRunning)
                return frames == null || Target.IsDevice;
            await StartCoreAsync();
            return IsRunning;
        }
        finally
        {
            lifecycle.Release();
        }
    }

    /// <summary>
    /// The cache only stores a result when ffmpeg listed modes, so a card that listed none is asked
    /// again on the next start.
    /// </summary>
    private async Task<CaptureDevices.Mode?> AutoModeAsync(string name)
    {
        if (autoModes.TryGetValue(name, out CaptureDevices.Mode? cached)) return cached;
        List<CaptureDevices.Mode> modes = await CaptureDevices.ModesAsync(ffmpeg, name);
        CaptureDevices.Mode? best = CaptureDevices.PickBest(modes);
        if (modes.Count > 0) autoModes[name] = best;
        log($"capture card \"{name}\": {modes.Count} modes, using {best?.Label ?? "its default"}");
        return best;
    }

    /// <summary>
    /// Keeps at most one waiter per recorder: a call while one is pending only logs and raises
    /// DeviceWaiting. The waiter polls every five seconds and ends once recording is no longer
    /// wanted, another device is chosen or ffmpeg runs.
    /// </summary>
    private void WaitForDevice(CaptureDevice device, string message)
    {
        log(message);
        DeviceWaiting?.Invoke(message);
        Task? waiting = deviceWait;
        if (waiting != null && !waiting.IsCompleted) return;
        deviceWait = Task.Run(async () =>
        {
            while (true)
            {
                await Task.Delay(5000);
                if (!wantRunning || Target.Device?.Name != device.Name || IsRunning) return;
                // Presence is tested without the lock, since it runs ffmpeg and can take time; the
                // conditions are checked again under the lock.
                if (!await CaptureDevices.PresentAsync(ffmpeg, device.Name)) continue;
                await lifecycle.WaitAsync();
                try
                {
                    if (wantRunning && Target.Device?.Name == device.Name && !IsRunning)
                        await StartCoreAsync();
                }
                catch (Exception e)
                {
                    log("capture card didn't start: " + e.Message);
                    DeviceWaiting?.Invoke(e.Message);
                }
                finally
                {
                    lifecycle.Release();
                }
                // Only a running process ends the loop; a failed start keeps it polling.
                if (IsRunning) break;
            }
        });
    }

    /// <summary>
    /// Timer callback, once a second: samples keep-up every five seconds, then looks at the
    /// picture, every five seconds for a card or on the dark-look schedule for screen and window
    /// capture.
    /// </summary>
    private void CheckPicture()
    {
        if (!IsRunning)
        {
            blankSince = null;
            return;
        }
        if ((DateTime.UtcNow - lastKeepUpSample).TotalSeconds >= 5)
        {
            lastKeepUpSample = DateTime.UtcNow;
            try
            {
                KeepUpTick();
            }
            catch (Exception e) when (e is InvalidOperationException or IOException)
            {
                log("lag check failed: " + e.Message);
            }
        }
        bool card = Target.IsDevice;
        bool due = card ? (DateTime.UtcNow - lastCardLook).TotalSeconds >= 5 : DarkLookDue();
        // No look while a clip is being saved; the look stays due and runs on a later tick.
        if (!due || Volatile.Read(ref activeSaves) > 0) return;
        if (Interlocked.Exchange(ref pictureChecking, 1) == 1) return;
        // Stamped before the look runs, so a failing look still waits five seconds before the next
        // one.
        if (card) lastCardLook = DateTime.UtcNow;
        Task.Run(async () =>
        {
            try
            {
                if (card) await CheckPictureAsync();
                else await CheckDarkAsync();
            }
            catch (Exception e) when (e is IOException or InvalidOperationException or UnauthorizedAccessException)
            {
                log("picture check failed: " + e.Message);
            }
            finally
            {
                Volatile.Write(ref pictureChecking, 0);
            }
        });
    }

    /// <summary>
    /// Decides between three outcomes: a stall restart when no new chunk arrived for too long, a
    /// lighter quality step when ffmpeg falls behind, or nothing.
    /// </summary>
    private void KeepUpTick()
    {
        if (stepping || Target.IsDevice) return;
        DateTime now = DateTime.UtcNow;
        // A desktop-duplication source or a test rig counts as steady, like a game in front, which
        // tells the stall and keep-up checks that frames should be arriving.
        bool steady = (lastSource?.StartsWith("ddagrab", StringComparison.Ordinal) ?? false) || TestRig.Active && TestRig.SteadySource;
        GameInfo? game = Target.Game;
        bool gameInFront = game != null && GetForegroundWindow() == game.Window;
        if (!gameInFront)
        {
            string? source = lastSource;
            // For monitor graphics capture the source text has the form
            // gfxcapture=hmonitor=<handle>:..., and the handle before the first colon is compared
            // with the monitor the detected game's window is on.
            if (source != null && CaptureTarget.IsMonitorGraphicsCapture(source))
            {
                GameInfo? detected = DetectedGame?.Invoke();
                if (detected != null && GetForegroundWindow() == detected.Window
                    && long.TryParse(source.Substring("gfxcapture=hmonitor=".Length).Split(':')[0], out long monitor))
                    gameInFront = MonitorFromWindow(detected.Window, 2).ToInt64() == monitor;
            }
        }
        // The newest chunk's start is turned into UTC before being compared with now and with the
        // run's start.
        if (stall.Stalled(now, ring.LastChunkStarted?.ToUniversalTime(), runStarted, steady | gameInFront))
        {
            log($"no new picture for {StallCheck.Quiet.TotalSeconds:0} s; restarting recording ({stall.Restarts} of 3 this run)");
            // A freeze is recorded only when none lies within the last week, so the stored date
            // marks the start of that week.
            if (RealtimeFrozeAt is not DateTime frozeAt || now - frozeAt > TimeSpan.FromDays(7))
                RecordRealtimeFreeze(now);
            restartingForStall = true;
            // Restarting waits on the lifecycle lock, so it runs on the thread pool rather than on
            // the timer thread.
            Task.Run(() => RestartAsync("stall"));
            return;
        }
        if (!userSettings.AutoLowerQuality || relief >= QualityPicker.Lightest) return;
        if (!keepUp.Sample(now, LagSeconds, progressFps, settings.Fps, steady, Volatile.Read(ref activeSaves) > 0)) return;
        int next = relief + 1;
        // From step 3 a game's steps wait for a saved clip, since the restart starts the buffer
        // over; with relief 2 and no clip saved since, this logs and returns until SaveClipAsync
        // sets clipSavedSinceStep.
        if (next >= 3 && Target.IsGame && !clipSavedSinceStep)
        {
            log("recording can't keep up; the next lighter step (" + QualityPicker.Describe(next) + ") waits until a clip is saved, so the buffer isn't lost");
            return;
        }
        Task.Run(() => StepDownAsync(next));
    }

    /// <summary>
    /// Only counts while realtime GPU priority was in effect; the date goes into encoder history so
    /// later runs use high priority for a week.
    /// </summary>
    private void RecordRealtimeFreeze(DateTime now)
    {
        if (!lastGpuRealtime || TestRig.Active) return;
        RealtimeFrozeAt = now;
        Encoders.History(ffmpeg).RealtimeFrozeAt = now;
        Encoders.SaveHistoryNow();
    }

    /// <summary>
    /// Same seven-day rule that RaiseGpuPriorityAsync uses to choose realtime priority.
    /// </summary>
    private bool lastGpuRealtime => RealtimeFrozeAt is not DateTime frozeAt || DateTime.UtcNow - frozeAt > TimeSpan.FromDays(7);

    /// <summary>
    /// Stores the step and its time in encoder history so LoadRelief can ease back later,
    /// re-resolves settings at the new step, rebuilds the encoder with them and restarts ffmpeg.
    /// Events are raised only after the lock is released.
    /// </summary>
    private async Task StepDownAsync(int step)
    {
        stepping = true;
        try
        {
            await lifecycle.WaitAsync();
            try
            {
                if (!wantRunning) return;
                relief = step;
                clipSavedSinceStep = false;
                EncoderHistory history = Encoders.History(ffmpeg);
                history.Relief = step;
                history.ReliefAt = DateTime.UtcNow;
                Encoders.SaveHistoryNow();
                UpdateSettings(userSettings);
                encoder = settings.Encoder == "cpu"
                    ? Encoders.BuildCpuStandIn(settings, Environment.ProcessorCount)
                    : encoder == null ? null : Encoders.Build(encoder.Name, encoder.Codec, settings);
                log($"recording can't keep up with the game; lighter step {step}: {QualityPicker.Describe(step)} ({settings.Resolution} {settings.Fps} fps)");
                await StartCoreAsync();
            }
            finally
            {
                lifecycle.Release();
            }
            ReliefChanged?.Invoke(step);
            Notice?.Invoke(Loc.F("recorder.lighter", new object[] { QualityPicker.Describe(step) }));
            if (step >= QualityPicker.Lightest && !toldLightest)
            {
                toldLightest = true;
                Notice?.Invoke(Loc.T("replayrecorder.recording.is.at.its.lightest.capping"));
            }
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            log("lighter step failed: " + e.Message);
        }
        finally
        {
            stepping = false;
        }
    }

    /// <summary>
    /// Used for stall restarts; does nothing if recording was stopped while it waited for the lock.
    /// </summary>
    private async Task RestartAsync(string why)
    {
        await lifecycle.WaitAsync();
        try
        {
            if (wantRunning) await StartCoreAsync();
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            log("restart (" + why + ") failed: " + e.Message);
        }
        finally
        {
            lifecycle.Release();
        }
    }

    /// <summary>
    /// Runs once per recorder and eases at most one step per start: relief 2 stored nine days ago
    /// becomes 1 stamped now, so the next ease needs another quiet week.
    /// </summary>
    private void LoadRelief()
    {
        if (reliefLoaded || TestRig.Active) return;
        reliefLoaded = true;
        EncoderHistory history = Encoders.History(ffmpeg);
        RealtimeFrozeAt = history.RealtimeFrozeAt;
        if (history.Relief > 0 && history.ReliefAt is DateTime reliefAt && DateTime.UtcNow - reliefAt > TimeSpan.FromDays(7))
        {
            history.Relief--;
            history.ReliefAt = DateTime.UtcNow;
            Encoders.SaveHistoryNow();
            log($"a quiet week: recording is one step closer to full quality (step {history.Relief})");
        }
        relief = Math.Clamp(history.Relief, 0, QualityPicker.Lightest);
        if (relief > 0)
            log($"recording starts at lighter step {relief} ({QualityPicker.Describe(relief)}), as this PC needed before");
    }

    /// <summary>
    /// Looks happen at the offsets from run start in DarkPicture.Looks; after a first black verdict
    /// on a game window, a single look is due at darkSecondLookAt.
    /// </summary>
    private bool DarkLookDue()
    {
        if (darkGaveUp) return false;
        TimeSpan running = DateTime.UtcNow - runStarted;
        if (darkVerdictOnce) return DateTime.UtcNow >= darkSecondLookAt;
        return darkLook < DarkPicture.Looks.Length && running >= DarkPicture.Looks[darkLook];
    }

    /// <summary>
    /// Counts black looks over the schedule and acts only when every look was black. A game window
    /// then gets a confirming look and, if still black with the game in front, is recorded through
    /// the screen. Screen capture flips once between the two monitor methods, then gives up and
    /// tells the user.
    /// </summary>
    private async Task CheckDarkAsync()
    {
        byte[]? pixels = await PicturePixelsAsync();
        // The target may have turned into a card or stopped while the frame was decoded; such a
        // result is dropped.
        if (pixels == null || !IsRunning || Target.IsDevice) return;
        bool black = DarkPicture.IsBlack(pixels);
        var (mean, lit, _) = DarkPicture.Stats(pixels);
        if (darkVerdictOnce)
        {
            darkVerdictOnce = false;
            GameInfo? game = Target.Game;
            if (black && game != null && GetForegroundWindow() == game.Window)
            {
                log($"black picture: {game.ExeName}'s window recorded black twice; recording its screen instead (lit {lit:P1})");
                GameCameOutBlack?.Invoke(game.ExeName);
                await RestartForDarkAsync(Target with { ViaScreen = true });
            }
            else
            {
                darkGaveUp = true;
            }
            return;
        }
        darkLook++;
        if (black) blackLooks++;
        if (darkLook < DarkPicture.Looks.Length) return;
        // With three scheduled looks and two of them black, the run gives up, since every look
        // must be black.
        if (blackLooks < DarkPicture.Looks.Length)
        {
            darkGaveUp = true;
            return;
        }
        log($"black picture: {Target.Label} recorded black on {blackLooks} looks (mean {mean:0.0}, lit {lit:P1})");
        if (Target.IsGame && !Target.ViaScreen)
        {
            darkVerdictOnce = true;
            darkSecondLookAt = DateTime.UtcNow + TimeSpan.FromSeconds(10);
            return;
        }
        if (!flippedThisRun)
        {
            // Without the option of graphics capture without a border and without an override
            // already set, there is no other method to flip to, so the user is only told.
            if (!CaptureTarget.GraphicsCaptureWithoutBorder && CaptureTarget.MonitorMethodOverride == null)
            {
                TellFullscreen();
                darkGaveUp = true;
                return;
            }
            CaptureTarget.MonitorMethodOverride = CaptureTarget.CurrentMonitorMethod(Target, settings) == "dda" ? "gfx" : "dda";
            flippedThisRun = true;
            log("black picture: switching the screen capture method to " + CaptureTarget.MonitorMethodOverride);
            await RestartForDarkAsync(Target);
            return;
        }
        // Both methods were black: the override is cleared so the usual method returns, and no
        // further looks run.
        log("black picture: black with both capture methods; keeping the usual one");
        CaptureTarget.MonitorMethodOverride = null;
        TellFullscreen();
        darkGaveUp = true;
        await RestartForDarkAsync(Target);
    }

    /// <summary>
    /// Names the process owning the foreground window unless it is this app; ArgumentException
    /// means that process is gone.
    /// </summary>
    private void TellFullscreen()
    {
        GetWindowThreadProcessId(GetForegroundWindow(), out uint pid);
        try
        {
            using Process front = Process.GetProcessById((int)pid);
            if (front.Id != Environment.ProcessId)
                FullscreenBlack?.Invoke(front.ProcessName);
        }
        catch (ArgumentException)
        {
        }
    }

    /// <summary>
    /// Keeps flippedThisRun and darkGaveUp across the restart, so the new run keeps the dark-check
    /// outcome of this one.
    /// </summary>
    private async Task RestartForDarkAsync(CaptureTarget target)
    {
        await lifecycle.WaitAsync();
        try
        {
            if (!wantRunning) return;
            Target = target;
            bool flipped = flippedThisRun;
            bool gaveUp = darkGaveUp;
            await StartCoreAsync();
            flippedThisRun = flipped;
            darkGaveUp = gaveUp;
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            log("restarting after a black picture failed: " + e.Message);
        }
        finally
        {
            lifecycle.Release();
        }
    }

    public Func<GameInfo?>? DetectedGame { get; set; }

    /// <summary>
    /// A card has no picture when brightness spread is below 4 and the sound peak below 0.003
    /// together for 15 seconds; spread 2.1 and peak 0.001 held that long raise
    /// PictureChanged(false), and the next non-blank look raises PictureChanged(true).
    /// </summary>
    private async Task CheckPictureAsync()
    {
        // The peak is taken and reset first, so it covers the sound since the previous look.
        float peak = Interlocked.Exchange(ref gamePeak, 0f);
        byte[]? pixels = await PicturePixelsAsync();
        double? spread = pixels != null ? DarkPicture.Stats(pixels).Item3 : null;
        // No frame means no verdict, and blankSince is left as it was.
        if (spread == null || !Target.IsDevice || !IsRunning) return;
        bool blank = spread < 4 && peak < 0.003f;
        DateTime now = DateTime.UtcNow;
        bool? changed = null;
        if (blank)
        {
            blankSince ??= now;
            if (now - blankSince >= TimeSpan.FromSeconds(15) && hasPicture != false)
            {
                hasPicture = false;
                changed = false;
            }
        }
        else
        {
            blankSince = null;
            if (hasPicture == false) changed = true;
            hasPicture = true;
        }
        if (changed is bool back)
        {
            log($"capture card: {(back ? "picture is back" : "no picture")} (brightness spread {spread:0.0}, sound peak {peak:0.0000})");
            PictureChanged?.Invoke(back);
        }
    }

    /// <summary>
    /// Copies the newest chunk to a temporary file and has ffmpeg decode one frame into 32 by 18
    /// gray bytes, 576 in all, stretched from limited to full range. Both temporary files are
    /// removed whatever happens.
    /// </summary>
    private async Task<byte[]?> PicturePixelsAsync()
    {
        string chunk = Path.Combine(WorkDir, $"check-{Guid.NewGuid():N}{Ext}");
        string gray = Path.ChangeExtension(chunk, ".gray");
        try
        {
            using (RingSnapshot last = ring.Take(1))
            {
                if (last.IsEmpty) return null;
                await using (FileStream stream = File.Create(chunk))
                    await last.WriteToAsync(stream);
            }
            var (exit, _) = await Ffmpeg.RunAsync(ffmpeg, new[] { "-hide_banner", "-loglevel", "error", "-i", chunk, "-frames:v", "1", "-vf", "scale=32:18:in_range=tv:out_range=pc,format=gray", "-f", "rawvideo", "-y", gray }, TimeSpan.FromSeconds(10));
            if (exit != 0 || !File.Exists(gray)) return null;
            byte[] bytes = await File.ReadAllBytesAsync(gray);
            return bytes.Length == 0 ? null : bytes;
        }
        finally
        {
            try { File.Delete(chunk); } catch (IOException) { }
            try { File.Delete(gray); } catch (IOException) { }
        }
    }

    /// <summary>
    /// Lock-free maximum: the compare-exchange is retried only while the new peak is larger than
    /// the stored one, so with 0.7 stored a peak of 0.5 leaves it alone and 0.9 replaces it.
    /// </summary>
    private void TrackGamePeak(float[] samples, int count)
    {
        float peak = 0f;
        for (int i = 0; i < count; i++)
            peak = Math.Max(peak, Math.Abs(samples[i]));
        float seen;
        do
        {
            seen = gamePeak;
        } while (peak > seen && Interlocked.CompareExchange(ref gamePeak, peak, seen) != seen);
    }

    /// <summary>
    /// Only for the same capture device: the label changes without restarting ffmpeg.
    /// </summary>
    public bool Relabel(CaptureTarget target)
    {
        if (!Target.SameDevice(target)) return false;
        Target = target;
        runLabel = target.Label;
        StateChanged?.Invoke(IsRunning);
        return true;
    }

    /// <summary>
    /// Timer callback: private memory in MB is bytes shifted right by 20. Above the limit ffmpeg is
    /// killed and OnProcessExited restarts it. Every ten minutes a health line is logged.
    /// Exceptions from a process that exits meanwhile are swallowed.
    /// </summary>
    private void CheckHealth()
    {
        try
        {
            Process? p = process;
            if (p == null || p.HasExited) return;
            p.Refresh();
            long mb = p.PrivateMemorySize64 >> 20;
            if (mb > FfmpegMemoryLimitMb)
            {
                log($"ffmpeg is using {mb} MB of memory ({BufferStatus}); restarting the recording to free it");
                restartedForMemory = true;
                p.Kill();
                return;
            }
            if (DateTime.UtcNow - lastHealthLog > TimeSpan.FromMinutes(10))
            {
                lastHealthLog = DateTime.UtcNow;
                long frames = Interlocked.Read(ref progressFrames);
                long dropped = Interlocked.Read(ref progressDropped);
                log(string.Create(CultureInfo.InvariantCulture, $"health: ffmpeg {mb} MB, {encoder?.DisplayName}{(fullSettings != null ? " (processor standing in)" : "")}, {progressFps:0.#}/{settings.Fps} fps, speed {progressSpeed:0.00}x, ")
                    + $"{dropped} of {frames} frames dropped, buffer {BufferStatus}");
            }
        }
        catch (Exception e) when (e is InvalidOperationException or Win32Exception)
        {
        }
    }

    private string SessionDir { get; }

    private string WorkDir { get; }

    public bool SessionActive => sessionActive;

    public int BookmarkCount
    {
        get
        {
            lock (sessionGate) return bookmarks.Count;
        }
    }

    public CaptureTarget Target { get; private set; }

    /// <summary>
    /// The field is read once into a local because other threads set it to null.
    /// </summary>
    public bool IsRunning
    {
        get
        {
            Process? p = process;
            return p != null && !p.HasExited;
        }
    }

    public bool WantsToRun => wantRunning;

    public string EncoderName =>
        encoder?.DisplayName
        + (gpuEncoder != null ? " (standing in for the graphics card)" : "")
        + (relief > 0 ? " (lighter: " + QualityPicker.Describe(relief) + ", recording couldn't keep up)" : "");

    /// <summary>
    /// Track names come from the mixer groups when a mixer plan is in use, otherwise from the fixed
    /// order game, voice chat, microphone.
    /// </summary>
    public RecorderStatus GetStatus()
    {
        var tracks = new List<AudioTrackStatus>();
        AudioPump[] current = pumps;
        List<PumpGroup> currentGroups = groups;
        for (int i = 0; i < current.Length; i++)
        {
            string name = i < currentGroups.Count && mixerPlan != null
                ? currentGroups[i].Name
                : i switch { 0 => "Game", 1 => "Voice chat", _ => "Microphone" };
            tracks.Add(new AudioTrackStatus(name, current[i].Sources, current[i].Level));
        }
        // Buffered seconds are the chunk count times the chunk length; the storage text reports
        // RAM when the disk file has fallen behind.
        return new RecorderStatus(
            IsRunning,
            Target.Label,
            encoder?.DisplayName ?? "not chosen yet",
            gpuEncoder?.DisplayName,
            lastSource ?? "",
            settings.Resolution,
            settings.Fps,
            Interlocked.Read(ref progressFrames),
            Interlocked.Read(ref progressDropped),
            Interlocked.Read(ref progressDuplicated),
            progressFps,
            progressSpeed,
            ring.ChunkCount * SegmentSeconds,
            ring.RamBytes,
            disk != null ? disk.OffDisk ? "RAM (the disk couldn't keep up, retrying)" : "disk" : "RAM",
            tracks,
            IsRunning ? DateTime.UtcNow - runStarted : TimeSpan.Zero,
            crashRestarts,
            lastError,
            DiskDetail());
    }

    /// <summary>
    /// Write rate in MB/s since the previous call; the first call, or one within half a second of
    /// the last, reports 0. 52,428,800 bytes over ten seconds read as 5.0 MB/s.
    /// </summary>
    private string? DiskDetail()
    {
        ReplayDiskFile? file = disk;
        if (file == null) return null;
        DateTime now = DateTime.UtcNow;
        long written = file.BytesWritten;
        double seconds = (now - lastWrittenAt).TotalSeconds;
        double rate = lastWrittenAt != default && seconds > 0.5 ? (written - lastWritten) / seconds / 1048576.0 : 0;
        lastWritten = written;
        lastWrittenAt = now;
        string drive = Path.GetPathRoot(file.Path)?.TrimEnd('\\') ?? "?";
        return $"{ReplayStore.Size(file.Capacity)} file on {drive}, writing {rate:0.0} MB/s, backlog {file.Backlog >> 20} MB, crash recovery {(file.Journal != null ? "on" : "off")}";
    }

    /// <summary>
    /// Speed arrives as for example 1.02x, so the x is trimmed; numbers are parsed with invariant
    /// culture as ffmpeg writes them.
    /// </summary>
    private void OnProgress(string key, string value)
    {
        switch (key)
        {
            case "frame":
                if (long.TryParse(value, out long frames)) Interlocked.Exchange(ref progressFrames, frames);
                break;
            case "drop_frames":
                if (long.TryParse(value, out long dropped)) Interlocked.Exchange(ref progressDropped, dropped);
                break;
            case "dup_frames":
                if (long.TryParse(value, out long duplicated)) Interlocked.Exchange(ref progressDuplicated, duplicated);
                break;
            case "fps":
                if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double fps)) progressFps = fps;
                break;
            case "speed":
                if (double.TryParse(value.TrimEnd('x'), NumberStyles.Float, CultureInfo.InvariantCulture, out double speed)) progressSpeed = speed;
                break;
        }
    }

    private async Task FallBackAsync(EncoderProfile failed, string why)
    {
        Settings mine = fullSettings ?? settings;
        List<(string, string)> chain = Encoders.Chain(ffmpeg, mine);
        Encoders.RecordFailure(ffmpeg, failed);
        if (lastError == Encoders.OldDriverMessage)
            Notice?.Invoke(Encoders.OldDriverMessage);
        (string, string)? next = EncoderChain.After(chain, failed.Name, failed.Codec);
        while (next.HasValue)
        {
            var (name, codec) = next.Value;
            if (name == "cpu") break;
            EncoderProfile profile = Encoders.Build(name, codec, mine);
            if (await Encoders.WorksAsync(ffmpeg, profile, mine))
            {
                log($"{failed.DisplayName} failed ({why}); switching to {profile.DisplayName}");
                encoder = profile;
                Notice?.Invoke(failed.DisplayName + " stopped working, so POV switched to " + profile.DisplayName + " (the replay buffer started over).");
                return;
            }
            Encoders.RecordFailure(ffmpeg, profile);
            next = EncoderChain.After(chain, name, codec);
        }
        FallBackToProcessor(failed, why);
    }

    /// <summary>
    /// The ??= keeps the first graphics encoder and the uncapped settings, so a second fallback
    /// doesn't store the capped copy as full settings.
    /// </summary>
    private void FallBackToProcessor(EncoderProfile gpu, string why)
    {
        gpuEncoder ??= gpu;
        fullSettings ??= settings;
        settings = CpuStandIn.Cap(fullSettings, Environment.ProcessorCount);
        encoder = Encoders.BuildCpuStandIn(settings, Environment.ProcessorCount);
        log("graphics card encoder failed (" + why + "); recording with the processor until it works again");
        Notice?.Invoke(Loc.F("recorder.gpu.stopped", new object[] { settings.Resolution, settings.Fps }));
        gpuRetry?.Dispose();
        // The retry timer tests the graphics encoder again at gpuRetryEvery until it works.
        gpuRetry = new Timer(state => _ = RetryGraphicsCardAsync(), null, gpuRetryEvery, gpuRetryEvery);
    }

    /// <summary>
    /// The slow encoder test runs outside the lock; under the lock the state is checked again,
    /// since a stop or another switch may have happened meanwhile.
    /// </summary>
    private async Task RetryGraphicsCardAsync()
    {
        EncoderProfile? gpu = gpuEncoder;
        if (gpu == null || !wantRunning) return;
        if (!await Encoders.WorksAsync(ffmpeg, gpu, fullSettings ?? settings))
        {
            log("graphics card encoder still isn't working; staying with the processor");
            return;
        }
        await lifecycle.WaitAsync();
        try
        {
            if (gpuEncoder == null || !wantRunning) return;
            gpuRetry?.Dispose();
            gpuRetry = null;
            encoder = gpu;
            gpuEncoder = null;
            if (fullSettings != null)
            {
                settings = fullSettings;
                fullSettings = null;
            }
            // After each return to the graphics card the next retry interval doubles, up to 15
            // minutes.
            gpuRetryEvery = TimeSpan.FromMinutes(Math.Min(15, gpuRetryEvery.TotalMinutes * 2));
            log("graphics card encoder works again; switching back to it");
            await StartCoreAsync();
            Notice?.Invoke(Loc.T("replayrecorder.pov.is.recording.with.your.graphics"));
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            log("switching back to the graphics card failed: " + e.Message);
        }
        finally
        {
            lifecycle.Release();
        }
    }

    public EncoderProfile? Encoder => encoder;

    /// <summary>
    /// While the processor stands in, the resolved settings become the full copy and the running
    /// settings are capped again; mixer row levels change live without a restart.
    /// </summary>
    public void UpdateSettings(Settings updated)
    {
        userSettings = updated;
        Settings resolved = Resolve(updated);
        if (fullSettings != null)
        {
            fullSettings = resolved;
            settings = CpuStandIn.Cap(resolved, Environment.ProcessorCount);
        }
        else
        {
            settings = resolved;
        }
        if (mixerPlan != null) ApplyAudioLevels(updated.AudioRows);
    }

    /// <summary>
    /// The user's settings pass through unchanged unless the auto preset is chosen or relief is
    /// above 0. PC facts are computed once per start; a null encoder counts as a graphics encoder.
    /// </summary>
    private Settings Resolve(Settings s)
    {
        if (s.QualityPreset != "auto" && relief == 0) return s;
        pcFacts ??= PcInfo.Facts(s.MonitorIndex, encoder == null || encoder.Name != "cpu");
        return QualityPicker.Effective(s, pcFacts, relief);
    }

    public string? AutoQualityText
    {
        get
        {
            if (userSettings.QualityPreset != "auto" || pcFacts is not { } facts) return null;
            var choice = QualityPicker.Choose(facts, userSettings.Codec);
            return $"{choice.Item1} {choice.Item2} FPS {choice.Item4}";
        }
    }

    public int Relief => relief;

    /// <summary>
    /// Clears crash history and PC facts, loads relief and resolves settings, then starts. One
    /// failure that isn't a cancellation or capture failure, with an encoder chosen, forgets the
    /// encoder tests and tries once more. Any failure clears wantRunning and is rethrown.
    /// </summary>
    public async Task StartAsync()
    {
        await lifecycle.WaitAsync();
        try
        {
            wantRunning = true;
            recentCrashes.Clear();
            pcFacts = null;
            LoadRelief();
            UpdateSettings(userSettings);
            try
            {
                await StartCoreAsync();
            }
            catch (Exception ex) when (ex is not OperationCanceledException && ex is not CaptureFailedException && encoder != null)
            {
                log("recording didn't start (" + ex.Message + "); testing encoders again");
                Encoders.Forget();
                encoder = null;
                await StartCoreAsync();
            }
        }
        catch
        {
            wantRunning = false;
            throw;
        }
        finally
        {
            lifecycle.Release();
        }
    }

    /// <summary>
    /// StopCore can wait several seconds for ffmpeg, so it runs on the thread pool; StateChanged is
    /// raised after the lock is released.
    /// </summary>
    public async Task StopAsync()
    {
        await lifecycle.WaitAsync();
        try
        {
            wantRunning = false;
            await Task.Run(StopCore);
        }
        finally
        {
            lifecycle.Release();
        }
        StateChanged?.Invoke(false);
    }

    /// <summary>
    /// The same device only takes the new label. A game in capture backoff is not tried; the
    /// monitor is recorded instead, but only when a game was recorded or nothing runs. A capture
    /// failure for a game starts the backoff, switches to the monitor, starts it and still rethrows
    /// so the caller learns of it.
    /// </summary>
    public async Task SetTargetAsync(CaptureTarget target)
    {
        await lifecycle.WaitAsync();
        try
        {
            if (target == Target) return;
            if (Target.SameDevice(target))
            {
                Target = target;
                runLabel = target.Label;
                return;
            }
            GameInfo? game = target.Game;
            if (game != null && !captureRetries.CanTry(game.ExeName, DateTime.UtcNow))
            {
                if (Target.IsGame || !IsRunning)
                {
                    Target = CaptureTarget.Monitor(target.MonitorIndex);
                    if (wantRunning) await StartCoreAsync();
                }
                return;
            }
            Target = target;
            if (!wantRunning) return;
            try
            {
                await StartCoreAsync();
                if (target.Game is { } started) captureRetries.Succeeded(started.ExeName);
            }
            catch (CaptureFailedException ex) when (target.IsGame)
            {
                TimeSpan wait = captureRetries.Failed(target.Game!.ExeName, DateTime.UtcNow);
                log($"{ex.Message} Recording the monitor instead; trying the game again in {wait.TotalSeconds:0} s at the earliest.");
                Target = CaptureTarget.Monitor(target.MonitorIndex);
                await StartCoreAsync();
                throw;
            }
        }
        finally
        {
            lifecycle.Release();
        }
    }

    /// <summary>
    /// Per-app split needs both the split audio mode and system audio capture.
    /// </summary>
    private bool Split => settings.AudioMode == "split" && settings.CaptureSystemAudio;

    private bool UseMixer => settings.AudioMode == "split" && settings.AudioRows.Count > 0 && (!TestRig.Active || TestRig.Mixer);

    /// <summary>
    /// Without the mixer, three fixed groups feed live tracks 0, 1 and 2. With it, each mic row and
    /// each row with its own track gets a pump, and the other in-mix rows share one Shared pump.
    /// Game in the mix, voice on its own track, mic in the mix give groups voice and mic, plus
    /// Shared holding game on live track 0.
    /// </summary>
    private List<PumpGroup> PlanGroups()
    {
        mixerPlan = null;
        if (!UseMixer)
        {
            return
            [
                new PumpGroup("game", [], false, 0, true, true),
                new PumpGroup("voice", [], false, 1, true, true),
                new PumpGroup("mic", [], true, 2, true, true),
            ];
        }
        List<AudioRow> rows = settings.AudioRows;
        mixerPlan = AudioTracks.Plan(rows, settings.SeparateAudioTracks);
        // The plan's first track is skipped; rows named by any later track other than Shared count
        // as having their own track.
        HashSet<string> own = mixerPlan.Skip(1).Where(t => t.Name != "Shared").SelectMany(t => t.RowIds).ToHashSet();
        var result = new List<PumpGroup>();
        foreach (AudioRow row in rows)
        {
            bool ownTrack = own.Contains(row.Id);
            if (!ownTrack && !row.InMix) continue;
            if (row.Kind == "mic" | ownTrack)
            {
                int liveTrack = row.Kind switch { "game" => 0, "voice" => 1, "mic" => 2, _ => -1 };
                bool toLiveKind = row.Kind is "other" or "music" or "app" or "output";
                result.Add(new PumpGroup(row.Title, [row.Id], row.Kind == "mic", liveTrack, row.InMix, ownTrack, toLiveKind && row.InMix));
            }
        }
        string[] sharedIds = rows.Where(r => !own.Contains(r.Id) && r.InMix && r.Kind != "mic").Select(r => r.Id).ToArray();
        if (sharedIds.Length != 0)
        {
            string? gameId = rows.FirstOrDefault(r => r.Kind == "game")?.Id;
            bool gameShared = sharedIds.Contains(gameId);
            // The shared group carries the live game track only when the game row is in it and no
            // other group already took live track 0.
            int liveTrack = !gameShared || result.Any(g => g.LiveTrack == 0) ? -1 : 0;
            result.Add(new PumpGroup("Shared", sharedIds, false, liveTrack, true, false, !gameShared));
        }
        return result;
    }

    /// <summary>
    /// Pump i is ffmpeg input i+1. Each group splits into labels: t for its own track, s for the
    /// Shared track, m for the mix. A lone mic group that is only in the mix becomes [1:a]&lt;mic
    /// filter&gt;,anull[m0] and then [m0]alimiter=...[mix]. Outputs are Mix first, then the plan's
    /// tracks in order.
    /// </summary>
    private (string, (string, string)[]) MixerGraph()
    {
        var filters = new List<string>();
        var mixInputs = new List<string>();
        var sharedInputs = new List<string>();
        var trackLabels = new Dictionary<string, string>();
        for (int i = 0; i < groups.Count; i++)
        {
            PumpGroup group = groups[i];
            var outs = new List<string>();
            if (group.OwnTrack) outs.Add($"t{i}");
            if (!group.OwnTrack && group.Mic && mixerPlan!.Any(t => t.Name == "Shared")) outs.Add($"s{i}");
            if (group.InMix) outs.Add($"m{i}");
            if (group.Name == "Shared")
            {
                outs.Clear();
                outs.Add($"s{i}");
                outs.Add($"m{i}");
            }
            string input = $"[{i + 1}:a]" + (group.Mic ? MicFilter(settings) + "," : "");
            string outLabels = string.Concat(outs.Select(l => "[" + l + "]"));
            // One output needs anull to carry the label; several need asplit with their count.
            filters.Add(outs.Count != 1 ? $"{input}asplit={outs.Count}{outLabels}" : input + "anull[" + outs[0] + "]");
            if (group.OwnTrack) trackLabels[group.RowIds[0]] = $"t{i}";
            if (outs.Contains($"m{i}")) mixInputs.Add($"m{i}");
            if (outs.Contains($"s{i}")) sharedInputs.Add($"s{i}");
        }
        // A silent source keeps the [mix] label present when no group feeds the mix.
        if (mixInputs.Count == 0)
        {
            filters.Add($"anullsrc=r={AudioPump.SampleRate}:cl=stereo[m_silent]");
            mixInputs.Add("m_silent");
        }
        string mixLabels = string.Concat(mixInputs.Select(l => "[" + l + "]"));
        // Several inputs are summed without normalization, ending with the first input, and a
        // limiter at 0.98 caps the result; a single input goes straight to the limiter.
        filters.Add(mixInputs.Count != 1
            ? $"{mixLabels}amix=inputs={mixInputs.Count}:normalize=0:duration=first,alimiter=limit=0.98:level=0:latency=1[mix]"
            : "[" + mixInputs[0] + "]alimiter=limit=0.98:level=0:latency=1[mix]");
        var outputs = new List<(string, string)> { ("mix", "Mix") };
        foreach (TrackSpec track in mixerPlan!.Skip(1))
        {
            if (track.Name == "Shared")
            {
                // One shared input is output as it is; several are summed into [shared]; none
                // leave the Shared track out.
                if (sharedInputs.Count == 1)
                {
                    outputs.Add((sharedInputs[0], "Shared"));
                }
                else if (sharedInputs.Count > 1)
                {
                    string sharedLabels = string.Concat(sharedInputs.Select(l => "[" + l + "]"));
                    filters.Add($"{sharedLabels}amix=inputs={sharedInputs.Count}:normalize=0:duration=first[shared]");
                    outputs.Add(("shared", "Shared"));
                }
            }
            else if (trackLabels.TryGetValue(track.RowIds[0], out string? label))
            {
                outputs.Add((label, track.Name));
            }
        }
        return (string.Join(";", filters), outputs.ToArray());
    }

    /// <summary>
    /// Disposes the previous router, then gathers sources per row: microphones, directly opened
    /// input and output devices, and otherwise the router's process-following captures. One pump is
    /// built per group, and each row's gain is applied from Volume, or 0 when muted.
    /// </summary>
    private async Task<AudioPump[]> MixerPumpsAsync()
    {
        router?.Dispose();
        router = null;
        List<AudioRow> rows = settings.AudioRows;
        var followed = new Dictionary<string, List<(string, IWaveIn)>>();
        if (TestRig.Active)
        {
            foreach (AudioRow row in rows)
                followed[row.Id] = TestRig.RowSources(row.Kind);
        }
        else
        {
            router = new AudioRouter(() => settings.AudioRows, () => Target.Game?.ProcessId, ApplyRouted, log);
            try
            {
                followed = await router.InitialAsync();
            }
            catch (Exception e) when (e is COMException or InvalidOperationException)
            {
                log("audio router: " + e.Message);
            }
        }
        var result = new AudioPump[groups.Count];
        for (int i = 0; i < groups.Count; i++)
        {
            PumpGroup group = groups[i];
            var items = new List<(string, IWaveIn, string)>();
            foreach (string rowId in group.RowIds)
            {
                AudioRow row = rows.First(r => r.Id == rowId);
                List<(string, IWaveIn)> sources = row.Kind switch
                {
                    "mic" => TestRig.Active ? TestRig.RowSources("mic") : MicSources(),
                    "input" when !TestRig.Active => DeviceSource(row, false),
                    "output" when !TestRig.Active => DeviceSource(row, true),
                    _ => followed.TryGetValue(rowId, out var found) ? found : new List<(string, IWaveIn)>(),
                };
                foreach (var (name, capture) in sources)
                    items.Add((name, capture, rowId));
            }
            var pump = new AudioPump(items, log, group.Mic && settings.PushToTalk ? microphoneOpen : null);
            foreach (string rowId in group.RowIds)
            {
                AudioRow row = rows.First(r => r.Id == rowId);
                pump.SetRowGain(rowId, row.Muted ? 0f : (float)row.Volume);
            }
            result[i] = pump;
        }
        return result;
    }

    /// <summary>
    /// Opens the row's device by its id, as a capture or a loopback; on failure it logs and returns
    /// no source, so the pump starts without that row.
    /// </summary>
    private List<(string, IWaveIn)> DeviceSource(AudioRow row, bool loopback)
    {
        try
        {
            MMDevice device = new MMDeviceEnumerator().GetDevice(row.Target);
            IWaveIn capture = loopback ? new WasapiLoopbackCapture(device) : new WasapiCapture(device);
            return [(row.Label.Length > 0 ? row.Label : device.FriendlyName, capture)];
        }
        catch (Exception e) when (e is COMException or ArgumentException)
        {
            log(row.Title + ": the device isn't available (" + e.Message + ")");
            return new List<(string, IWaveIn)>();
        }
    }

    /// <summary>
    /// Router callback with new captures for a row; when no current pump owns the row, the captures
    /// are disposed here.
    /// </summary>
    private void ApplyRouted(string rowId, List<(string, IWaveIn)> captures)
    {
        AudioPump[] current = pumps;
        int index = groups.FindIndex(g => g.RowIds.Contains(rowId));
        if (index < 0 || index >= current.Length)
        {
            foreach (var (_, capture) in captures)
                capture.Dispose();
            return;
        }
        current[index].ReplaceRow(rowId, captures);
    }

    public void ApplyAudioLevels(IReadOnlyList<AudioRow> rows)
    {
        AudioPump[] current = pumps;
        for (int i = 0; i < current.Length && i < groups.Count; i++)
        {
            foreach (string rowId in groups[i].RowIds)
            {
                AudioRow? row = rows.FirstOrDefault(r => r.Id == rowId);
                if (row != null)
                    current[i].SetRowGain(rowId, row.Muted ? 0f : (float)row.Volume);
            }
        }
    }

    public float RowLevel(string rowId)
    {
        AudioPump[] current = pumps;
        for (int i = 0; i < current.Length && i < groups.Count; i++)
        {
            if (groups[i].RowIds.Contains(rowId))
                return current[i].RowLevel(rowId);
        }
        return 0f;
    }

    public string? RowSources(string rowId)
    {
        AudioPump[] current = pumps;
        for (int i = 0; i < current.Length && i < groups.Count; i++)
        {
            if (groups[i].RowIds.Contains(rowId))
                return string.Join(", ", current[i].RowSources(rowId));
        }
        return null;
    }

    /// <summary>
    /// Adds queued extra samples onto the live buffer, clamped to -1..1; a queue shorter than count
    /// leaves the rest of the buffer as it was.
    /// </summary>
    private void MixLiveExtras(float[] samples, int count)
    {
        lock (liveExtra)
        {
            foreach (Queue<float> queue in liveExtra)
            {
                lock (queue)
                {
                    for (int i = 0; i < count && queue.Count > 0; i++)
                        samples[i] = Math.Clamp(samples[i] + queue.Dequeue(), -1f, 1f);
                }
            }
        }
    }

    /// <summary>
    /// A card uses its matched sound device and no system audio. With split audio the game's own
    /// process is captured, or without a game everything but the voice chat process. Anything else,
    /// including failures, falls back to system audio.
    /// </summary>
    private async Task<List<(string, IWaveIn)>> GameSourcesAsync()
    {
        if (TestRig.Active) return TestRig.Sources(0);
        var sources = new List<(string, IWaveIn)>();
        if (Target.IsDevice)
        {
            if (deviceAudioId == null)
            {
                log("capture card: no matching sound device found; pick one in Settings → Console");
                return sources;
            }
            try
            {
                sources.Add(("capture card audio", AudioPump.Microphone(deviceAudioId)));
            }
            catch (Exception e)
            {
                log("capture card audio unavailable: " + e.Message);
            }
            return sources;
        }
        if (!settings.CaptureSystemAudio) return sources;
        if (Split)
        {
            try
            {
                if (Target.Game != null)
                {
                    string name = Target.Label + " audio";
                    // The flag is false for the game's own audio and true where the source label
                    // says the process is left out.
                    ProcessLoopbackCapture gameCapture = await ProcessLoopbackCapture.CreateAsync(Target.Game.ProcessId, false);
                    sources.Add((name, gameCapture));
                    return sources;
                }
                Process? voice = VoiceChatProcess();
                if (voice != null)
                {
                    ProcessLoopbackCapture rest = await ProcessLoopbackCapture.CreateAsync(voice.Id, true);
                    sources.Add(("system audio except voice chat", rest));
                    return sources;
                }
            }
            catch (Exception e)
            {
                log("per-app audio unavailable, using system audio: " + e.Message);
            }
        }
        sources.Add(await SystemAudioAsync(log));
        return sources;
    }

    /// <summary>
    /// Prefers loopback without this process's own sounds and falls back to the whole system
    /// loopback when that can't be created.
    /// </summary>
    public static async Task<(string, IWaveIn)> SystemAudioAsync(Action<string> log)
    {
        try
        {
            ProcessLoopbackCapture capture = await ProcessLoopbackCapture.CreateAsync(Environment.ProcessId, true);
            return ("system audio (without POV's own sounds)", capture);
        }
        catch (Exception e)
        {
            log("system audio without POV's sounds unavailable, recording all of it: " + e.Message);
            return ("system audio", AudioPump.SystemLoopback());
        }
    }

    private async Task<List<(string, IWaveIn)>> VoiceSourcesAsync()
    {
        if (TestRig.Active) return TestRig.Sources(1);
        var sources = new List<(string, IWaveIn)>();
        // Voice chat only gets its own track in split mode with a voice chat process found.
        if (!Split) return sources;
        Process? voice = VoiceChatProcess();
        if (voice == null) return sources;
        try
        {
            ProcessLoopbackCapture capture = await ProcessLoopbackCapture.CreateAsync(voice.Id, false);
            sources.Add(("voice chat (Discord)", capture));
        }
        catch (Exception e)
        {
            log("voice chat audio unavailable: " + e.Message);
        }
        return sources;
    }

    private List<(string, IWaveIn)> MicSources()
    {
        if (TestRig.Active) return TestRig.Sources(2);
        var sources = new List<(string, IWaveIn)>();
        if (!settings.CaptureMicrophone) return sources;
        try
        {
            sources.Add(("microphone", AudioPump.Microphone(settings.MicrophoneDeviceId)));
        }
        catch (Exception e)
        {
            log("microphone unavailable: " + e.Message);
        }
        return sources;
    }

    /// <summary>
    /// Picks the oldest process among the listed names; processes whose start time can't be read
    /// are skipped.
    /// </summary>
    private static Process? VoiceChatProcess()
    {
        Process? oldest = null;
        foreach (string name in new[] { "Discord", "DiscordPTB", "DiscordCanary" })
        {
            foreach (Process p in Process.GetProcessesByName(name))
            {
                try
                {
                    if (oldest == null || p.StartTime < oldest.StartTime)
                        oldest = p;
                }
                catch (InvalidOperationException)
                {
                }
                catch (Win32Exception)
                {
                }
            }
        }
        return oldest;
    }

    private static NamedPipeServerStream CreatePipe(string name) =>
        PrivatePipe.Create(name, PipeDirection.Out, 0, 1048576);

    /// <summary>
    /// Builds the microphone chain in order: mono, noise suppression, gate, gain, auto-level. A
    /// gate at -40 dB gives threshold 10^(-40/20) = 0.01. No filters yields anull, so the graph
    /// stays valid.
    /// </summary>
    public static string MicFilter(Settings settings)
    {
        var filters = new List<string>();
        if (settings.MonoMicrophone)
            filters.Add("pan=stereo|c0=0.5*c0+0.5*c1|c1=0.5*c0+0.5*c1");
        if (settings.MicNoiseSuppression)
            filters.Add("afftdn=nr=18:nf=-40:tn=1");
        if (settings.MicNoiseGate)
        {
            double threshold = Math.Pow(10, settings.MicNoiseGateDb / 20d);
            filters.Add(string.Create(CultureInfo.InvariantCulture, $"agate=threshold={threshold:0.######}:ratio=9000:attack=3:release=250"));
        }
        if (settings.MicGainDb != 0)
            filters.Add($"volume={settings.MicGainDb}dB");
        if (settings.MicAutoLevel)
            filters.Add("speechnorm=e=12.5:r=0.0001:l=1:p=0.9");
        return filters.Count > 0 ? string.Join(",", filters) : "anull";
    }

    /// <summary>
    /// Fixed layout with game, voice and mic as inputs 1, 2 and 3. Without separate tracks the
    /// three are only mixed. Otherwise each is split into its own track and a mix feed; outside
    /// split mode the voice copy goes to anullsink, since no voice track is written.
    /// </summary>
    private (string, (string, string)[]) AudioGraph()
    {
        string mic = MicFilter(settings);
        if (!settings.SeparateAudioTracks)
            return ("[3:a]" + mic + "[micf];[1:a][2:a][micf]amix=inputs=3:normalize=0:duration=first[mix]", [("mix", "Mix")]);
        // Split with a game or card names the track Game, split on the desktop Desktop audio,
        // otherwise System audio.
        string game = Split ? Target.Game != null || Target.IsDevice ? "Game" : "Desktop audio" : "System audio";
        string graph = $"[1:a]asplit=2[game][gamemix];[2:a]asplit=2[voice][voicemix];[3:a]{mic},asplit=2[mic][micmix];"
            + "[gamemix][voicemix][micmix]amix=inputs=3:normalize=0:duration=first[mix]";
        if (!Split)
            return (graph + ";[voice]anullsink", [("mix", "Mix"), ("game", game), ("mic", "Microphone")]);
        return (graph, [("mix", "Mix"), ("game", game), ("voice", "Voice chat"), ("mic", "Microphone")]);
    }

    /// <summary>
    /// The process field is cleared first, so OnProcessExited sees a different process and doesn't
    /// restart. ffmpeg is asked to quit with q on stdin so it can finish its output, and the
    /// process tree is killed after four seconds. The live pipe closes after the process, and the
    /// stdout reader gets two seconds.
    /// </summary>
    private void StopCore()
    {
        Process? p = process;
        process = null;
        router?.Dispose();
        router = null;
        foreach (AudioPump pump in pumps)
            pump.Dispose();
        pumps = [];
        foreach (NamedPipeServerStream pipe in pipes)
        {
            try { pipe.Dispose(); } catch (IOException) { }
        }
        pipes = [];
        NamedPipeServerStream? live = livePipe;
        livePipe = null;
        if (p == null)
        {
            // Without a process there is nothing to wait for, but the live pipe still has to be
            // closed.
            try { live?.Dispose(); } catch (IOException) { }
            return;
        }
        try
        {
            if (!p.HasExited)
            {
                try
                {
                    p.StandardInput.Write('q');
                    p.StandardInput.Flush();
                }
                catch (IOException)
                {
                }
                if (!p.WaitForExit(4000))
                    p.Kill(true);
            }
        }
        catch (InvalidOperationException)
        {
        }
        p.Dispose();
        try { live?.Dispose(); } catch (IOException) { }
        try
        {
            stdoutReader?.Wait(2000);
        }
        catch (AggregateException)
        {
        }
        stdoutReader = null;
    }

    /// <summary>
    /// Ignores exits when recording isn't wanted or the process is no longer current. Five
    /// unexpected exits within two minutes stop recording, for example at 0:00, 0:30, 1:00, 1:30
    /// and 1:50. A graphics encoder that reported errors or crashed twice falls back. Restart waits
    /// three seconds and uses the monitor if the game window is gone.
    /// </summary>
    private void OnProcessExited(object? sender, EventArgs e)
    {
        var exited = (Process)sender!;
        Task.Run(async () =>
        {
            await lifecycle.WaitAsync();
            try
            {
                if (!wantRunning || exited != process) return;
                bool forMemory = restartedForMemory;
                restartedForMemory = false;
                log(forMemory ? "restarting ffmpeg after its memory ran away" : "ffmpeg exited unexpectedly; restarting");
                // Marks monitor graphics capture as failed, so later starts use desktop
                // duplication.
                if (!forMemory && lastSource != null && CaptureTarget.IsMonitorGraphicsCapture(lastSource) && !CaptureTarget.MonitorGraphicsCaptureFailed)
                {
                    CaptureTarget.MonitorGraphicsCaptureFailed = true;
                    log("monitor graphics capture failed; falling back to desktop duplication");
                }
                StopCore();
                StateChanged?.Invoke(false);
                DateTime now = DateTime.UtcNow;
                recentCrashes.Enqueue(now);
                while (recentCrashes.Count > 0 && now - recentCrashes.Peek() > TimeSpan.FromMinutes(2))
                    recentCrashes.Dequeue();
                if (recentCrashes.Count >= 5)
                {
                    wantRunning = false;
                    Failed?.Invoke(Loc.T("replayrecorder.recording.crashed.repeatedly.and.was.stopped"));
                    return;
                }
                crashRestarts++;
                if (!forMemory && encoder is { } current && current.Name != "cpu" && (encoderTrouble || recentCrashes.Count >= 2))
                    await FallBackAsync(current, encoderTrouble ? "it reported an error" : "ffmpeg crashed twice");
                await Task.Delay(3000);
                if (!wantRunning) return;
                if (Target.Game != null && !IsWindow(Target.Game.Window))
                    Target = CaptureTarget.Monitor(Target.MonitorIndex);
                await StartCoreAsync();
            }
            catch (Exception ex)
            {
                wantRunning = false;
                log("restart failed: " + ex.Message);
                Failed?.Invoke(ex.Message);
            }
            finally
            {
                lifecycle.Release();
            }
        });
    }

    /// <summary>
    /// Takes ceil(seconds / 2) + 1 chunks, so 30 seconds ask for 16. The camera recording is taken
    /// from the first run's start minus the encoder delay plus 0.05 seconds. A saved clip allows
    /// heavier quality steps.
    /// </summary>
    public async Task<string> SaveClipAsync(int? seconds = null, string? tag = null, int dropEnd = 0, string? parentFolder = null, bool fresh = false)
    {
        int chunks = (int)Math.Ceiling((seconds ?? settings.BufferSeconds) / 2d) + 1;
        List<RingSnapshot> runs = ring.TakeRuns(chunks);
        if (runs.Count == 0) throw new ClipNotSavedException(NotSaved.JustStarted, null, null);
        CameraRecorder? camera = Camera;
        double delay = EncoderDelaySeconds;
        RingSnapshot? cameraRun = camera != null && camera.IsOn && runs[0].Started is DateTime started
            ? camera.TakeFrom(started.AddSeconds(-delay + 0.05))
            : null;
        // Counted only after the ring snapshots exist, so picture looks pause during the slow
        // part.
        Interlocked.Increment(ref activeSaves);
        try
        {
            string path = await SaveRunsAsync(runs, tag, dropEnd, parentFolder, fresh, cameraRun, camera?.DelayMs ?? 0, delay);
            clipSavedSinceStep = true;
            return path;
        }
        finally
        {
            Interlocked.Decrement(ref activeSaves);
        }
    }

    public CameraRecorder? Camera { get; set; }

    public (DateTime, DateTime, double, double)? LastCameraSync { get; private set; }

    /// <summary>
    /// Measured x264 delay or an estimate per encoder and frame rate, plus 0.15 seconds; an
    /// estimate of 0.1 gives 0.25.
    /// </summary>
    public double EncoderDelaySeconds => (x264Delay ?? EncoderLatency.Estimate(encoder?.Name, settings.Fps)) + 0.15;

    /// <summary>
    /// Checks free space, writes the clip in a fresh work folder, adds the camera and the
    /// watermark, then moves the clip into the clips folder under a unique name. The work folder
    /// and every snapshot are released in the finally block.
    /// </summary>
    private async Task<string> SaveRunsAsync(List<RingSnapshot> runs, string? tag, int dropEnd, string? parentFolder, bool fresh, RingSnapshot? camera = null, int cameraDelayMs = 0, double gameDelay = 0)
    {
        DateTime? gameStarted = runs[0].Started;
        bool withCamera = false;
        // Fresh empties the ring after this clip's runs were taken.
        if (fresh) ring.DiscardAll();
        long bytes = runs.Sum(r => r.Length);
        // One run without watermark needs its size plus 10% plus 200 MiB: a 1 GiB run asks for
        // about 1.3 GiB. When free space can't be read, the check is skipped.
        long needed = runs.Count == 1 && !settings.WatermarkEnabled
            ? (long)(bytes * 1.1) + 209715200L
            : SaveCheck.PeakBytes(bytes, settings.WatermarkEnabled);
        if (FreeBytes(WorkDir) is long free && free < needed)
        {
            foreach (RingSnapshot run in runs) run.Dispose();
            throw new ClipNotSavedException(NotSaved.DiskFull, Loc.F("replayrecorder.it.needs.about.0.free.on", new object[] { ClipLibrary.FormatSize(needed), Path.GetPathRoot(WorkDir)!, ClipLibrary.FormatSize(free) }), null);
        }
        string label = Target.Label;
        DirectoryInfo work = Directory.CreateDirectory(Path.Combine(WorkDir, "clip-" + Guid.NewGuid().ToString("N")));
        try
        {
            string clip = Path.Combine(work.FullName, "clip.mp4");
            // A single run is piped straight into ffmpeg. dropEnd cuts the end: with a run started
            // 40 seconds ago and dropEnd 10, -t 30 is passed, and a result under five seconds
            // keeps the whole run.
            if (runs.Count == 1)
            {
                RingSnapshot run = runs[0];
                double? keep = null;
                if (dropEnd > 0 && run.Started is DateTime started)
                {
                    double seconds = (DateTime.Now - started).TotalSeconds - dropEnd;
                    if (seconds >= 5) keep = seconds;
                }
                await SaveFromBufferAsync(run, clip, label, trackTitles, keep, SaveCheck.CopyBudget(bytes));
            }
            else
            {
                // Several runs are written to part files, each snapshot released right after, and
                // joined with the concat demuxer.
                var parts = new List<string>();
                for (int i = 0; i < runs.Count; i++)
                {
                    string part = Path.Combine(work.FullName, $"buffer{i}" + Ext);
                    await using (var stream = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None, 1048576, true))
                        await runs[i].WriteToAsync(stream);
                    runs[i].Dispose();
                    parts.Add(part);
                }
                await JoinAsync(parts, clip, label, trackTitles, null, dropEnd, SaveCheck.CopyBudget(bytes));
                foreach (string part in parts)
                {
                    try { File.Delete(part); } catch (IOException) { }
                }
            }
            // Output under 1024 bytes counts as empty and is deleted.
            if (new FileInfo(clip).Length < 1024)
            {
                File.Delete(clip);
                throw new ClipNotSavedException(NotSaved.EmptyFile, null, null);
            }
            if (camera != null && gameStarted is DateTime gameStart && camera.Started is DateTime cameraStart)
            {
                // Camera offset is camera start minus game start plus game encoder delay minus
                // 0.05 plus the camera delay: 0.2 + 0.25 - 0.05 + 0.1 = 0.5 seconds.
                double offset = (cameraStart - gameStart).TotalSeconds + gameDelay - 0.05 + cameraDelayMs / 1000d;
                LastCameraSync = (gameStart, cameraStart, offset, gameDelay);
                if (await CameraRecorder.AttachAsync(ffmpeg, clip, camera, offset, log))
                {
                    log($"camera added to the clip ({offset:0.000} s in; game encoder delay {gameDelay:0.00} s)");
                    withCamera = true;
                }
                camera = null;
            }
            // A failed watermark is reported, and the clip is still saved without it.
            if (settings.WatermarkEnabled)
            {
                string? problem = await Watermark.ApplyAsync(ffmpeg, clip, settings, encoder);
                if (problem != null)
                {
                    log("watermark failed: " + problem);
                    Notice?.Invoke(Loc.T("recorder.no.watermark") + problem);
                }
            }
            // File names use the label, the optional tag and a local timestamp with dashes, since
            // colons aren't allowed in file names.
            string name = tag != null
                ? string.Create(CultureInfo.InvariantCulture, $"{SafeName(label)} {SafeName(tag)} {DateTime.Now:yyyy-MM-dd HH-mm-ss}")
                : string.Create(CultureInfo.InvariantCulture, $"{SafeName(label)} {DateTime.Now:yyyy-MM-dd HH-mm-ss}");
            string folder = parentFolder == null
                ? GameFolder(label)
                : Path.Combine(settings.ClipsFolder, SafeName(parentFolder), SafeName(label));
            Directory.CreateDirectory(folder);
            string path = UniquePath(Path.Combine(folder, name + ".mp4"));
            FileRetry.Move(clip, path, false);
            SavedClips.Mine.Add(path);
            if (withCamera) CameraClips.Add(path);
            log($"clip saved: {path} (buffer {BufferStatus})");
            return path;
        }
        finally
        {
            camera?.Dispose();
            foreach (RingSnapshot run in runs) run.Dispose();
            try { work.Delete(true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// Paths go into the concat list with forward slashes and each single quote written as '\'';
    /// -safe 0 permits absolute paths. Chapters go in as an FFMETADATA second input in
    /// milliseconds, each ending where the next starts and the last lasting one second: starts 0
    /// and 12.5 give 0-12500 and 12500-13500.
    /// </summary>
    private async Task JoinAsync(IReadOnlyList<string> segmentFiles, string output, string title, string[] titles, IReadOnlyList<(double, string)>? chapters, int dropEnd = 0, TimeSpan? budget = null)
    {
        string dir = Path.GetDirectoryName(output)!;
        string listFile = Path.Combine(dir, "list.txt");
        await File.WriteAllLinesAsync(listFile, segmentFiles.Select(f => "file '" + f.Replace('\\', '/').Replace("'", "'\\''") + "'"));
        var args = new List<string> { "-hide_banner", "-loglevel", "error", "-f", "concat", "-safe", "0", "-i", listFile };
        double? keep = null;
        // Trimming the end needs the total length, probed from the parts; it is applied only when
        // at least five seconds remain.
        if (dropEnd > 0 && await DurationAsync(segmentFiles) is double total && total - dropEnd >= 5)
            keep = total - dropEnd;
        if (chapters != null && chapters.Count > 0)
        {
            var meta = new StringBuilder(";FFMETADATA1\n");
            for (int i = 0; i < chapters.Count; i++)
            {
                long start = (long)(chapters[i].Item1 * 1000);
                long end = i + 1 < chapters.Count ? (long)(chapters[i + 1].Item1 * 1000) : start + 1000;
                meta.Append($"[CHAPTER]\nTIMEBASE=1/1000\nSTART={start}\nEND={Math.Max(end, start + 1)}\ntitle={chapters[i].Item2}\n");
            }
            string metaFile = Path.Combine(dir, "chapters.txt");
            await File.WriteAllTextAsync(metaFile, meta.ToString());
            args.AddRange(new[] { "-i", metaFile, "-map_chapters", "1" });
        }
        // Only input 0 is mapped, so the metadata input adds chapters and no streams; faststart
        // moves the index to the front of the file.
        args.AddRange(new[] { "-map", "0", "-c", "copy", "-movflags", "+faststart", "-metadata", "title=" + title });
        for (int i = 0; i < titles.Length; i++)
            args.AddRange(new[] { $"-metadata:s:a:{i}", "title=" + titles[i], $"-metadata:s:a:{i}", "handler_name=" + titles[i] });
        if (keep is double seconds)
            args.AddRange(new[] { "-t", seconds.ToString("0.###", CultureInfo.InvariantCulture) });
        args.AddRange(new[] { "-y", output });
        var (exit, errors) = await Ffmpeg.RunAsync(ffmpeg, args, budget ?? TimeSpan.FromHours(1));
        // A timeout and a full disk become ClipNotSavedException reasons; other failures carry
        // ffmpeg's last error line.
        if (exit == -1 && errors == "timed out")
            throw new ClipNotSavedException(NotSaved.TimedOut, null, null);
        if (exit != 0 || !File.Exists(output))
        {
            if (errors.Contains("No space left", StringComparison.OrdinalIgnoreCase))
                throw new ClipNotSavedException(NotSaved.DiskFull, null, null);
            throw new InvalidOperationException("ffmpeg couldn't assemble the video: " + Ffmpeg.LastLine(errors));
        }
    }

    /// <summary>
    /// ffmpeg reads the snapshot from stdin as MP4 or MPEG-TS to match the ring, and copies the
    /// streams without encoding.
    /// </summary>
    private async Task SaveFromBufferAsync(RingSnapshot snapshot, string output, string title, string[] titles, double? keepSeconds, TimeSpan budget)
    {
        var args = new List<string> { "-hide_banner", "-loglevel", "error", "-f", fragmentedMp4 ? "mp4" : "mpegts", "-i", "pipe:0", "-map", "0", "-c", "copy", "-movflags", "+faststart", "-metadata", "title=" + title };
        for (int i = 0; i < titles.Length; i++)
            args.AddRange(new[] { $"-metadata:s:a:{i}", "title=" + titles[i], $"-metadata:s:a:{i}", "handler_name=" + titles[i] });
        if (keepSeconds is double seconds)
            args.AddRange(new[] { "-t", seconds.ToString("0.###", CultureInfo.InvariantCulture) });
        args.AddRange(new[] { "-y", output });
        var (exit, errors) = await Ffmpeg.RunWithInputAsync(ffmpeg, args, snapshot.WriteToAsync, budget);
        snapshot.Dispose();
        if (exit == -1 && errors == "timed out")
            throw new ClipNotSavedException(NotSaved.TimedOut, null, null);
        if (exit != 0 || !File.Exists(output))
        {
            if (errors.Contains("No space left", StringComparison.OrdinalIgnoreCase))
                throw new ClipNotSavedException(NotSaved.DiskFull, null, null);
            throw new InvalidOperationException("ffmpeg couldn't assemble the video: " + Ffmpeg.LastLine(errors));
        }
    }

    /// <summary>
    /// Sizes the file and the RAM cap from keep time, bitrate and track count, at least one, and
    /// lets ReplayStore pick the place. An open file with the same path that hasn't failed and is
    /// large enough is kept and only reattached. Otherwise the old file is closed and a new one
    /// opened with a crash journal; any failure keeps the replay in memory.
    /// </summary>
    private void PlaceReplay()
    {
        int tracks = Math.Max(1, trackTitles.Length);
        long fileBytes = ReplayStore.FileBytes(settings.KeepSeconds, settings.EffectiveBitrateMbps, tracks);
        long ramBytes = ReplayStore.RamEstimate(settings.KeepSeconds, settings.EffectiveBitrateMbps, tracks);
        string storage = TestRig.Active && TestRig.ReplayFolder != null ? "disk" : settings.ReplayStorage;
        List<DriveFacts> drives = TestRig.Active ? new List<DriveFacts>() : ReplayStore.Drives(settings.ClipsFolder, false);
        ReplayPlace chosen = TestRig.Active && TestRig.ReplayFolder != null
            ? new ReplayPlace(true, TestRig.ReplayFolder, null, fileBytes, ReplayStore.RamCap(ramBytes, PcInfo.TotalMemoryBytes), null)
            : ReplayStore.Choose(storage, settings.ReplayDrive, drives, fileBytes, ramBytes, PcInfo.TotalMemoryBytes, ReplayStore.ExistingFile);
        place = chosen;
        ring.MaxRamBytes = chosen.RamCap;
        if (chosen.Reason != null && chosen.Reason != lastPlaceNote)
            Notice?.Invoke(chosen.Reason + ".");
        lastPlaceNote = chosen.Reason;
        string? path = null;
        if (chosen.OnDisk)
        {
            try
            {
                path = chosen.Folder != null ? Path.Combine(chosen.Folder, ReplayStore.FileName) : ReplayStore.Prepare(chosen.Drive, log);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                log("replay folder unavailable: " + e.Message);
                path = null;
            }
        }
        if (path != null && disk is { } current && !current.HasFailed
            && current.Path.Equals(path, StringComparison.OrdinalIgnoreCase) && current.Capacity >= chosen.FileBytes)
        {
            if (!ReferenceEquals(ring.Disk, current))
            {
                DetachDisk();
                ring.AttachDisk(current);
            }
            return;
        }
        DetachDisk();
        disk?.Dispose();
        disk = null;
        if (path == null) return;
        try
        {
            disk = ReplayDiskFile.Open(path, chosen.FileBytes, log, null, null);
            disk.Failed += _ => Notice?.Invoke(Loc.T("replayrecorder.the.drive.the.replay.file.is"));
            try
            {
                string journal = Path.Combine(Path.GetDirectoryName(path)!, ReplayJournal.FileName);
                // Without a journal the disk file still works; only crash recovery is off for the
                // run.
                disk.Journal = ReplayJournal.Create(journal, disk.Capacity);
                disk.TrackTitles = () => trackTitles;
                ReplayRecovery.Remember(journal);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                log("replay journal unavailable: " + e.Message + "; crash recovery is off for this run");
            }
            ring.AttachDisk(disk);
            if (!TestRig.Active) ReplayStore.RemoveOthers(path, log);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            log("replay file unavailable (" + e.Message + "); keeping the replay in memory");
            Notice?.Invoke(Loc.T("replayrecorder.the.replay.file.couldn.t.be"));
        }
    }

    /// <summary>
    /// Placement only applies while ffmpeg runs; a stopped recorder places the replay at its next
    /// start.
    /// </summary>
    public async Task ReplaceStorageAsync()
    {
        await lifecycle.WaitAsync();
        try
        {
            if (IsRunning) PlaceReplay();
        }
        finally
        {
            lifecycle.Release();
        }
    }

    /// <summary>
    /// Both rings are asked, since the disk may be attached to either.
    /// </summary>
    private void DetachDisk()
    {
        foreach (IReplayRing r in new IReplayRing[] { tsRing, mp4Ring })
        {
            if (r.Disk == null) continue;
            int dropped = r.DetachDisk();
            if (dropped > 0)
                log($"replay file closed: {dropped} chunks only it held were dropped");
        }
    }

    private string StorageText
    {
        get
        {
            if (disk == null) return "RAM";
            if (disk.OffDisk) return "RAM (the disk couldn't keep up, retrying)";
            return "disk (" + Path.GetPathRoot(disk.Path)?.TrimEnd('\\') + ")";
        }
    }

    /// <summary>
    /// ffmpeg given only inputs prints a Duration line for each one; the exit code is ignored.
    /// 00:01:02.50 and 00:00:30.00 add up to 92.5. A missing line for any file returns null.
    /// </summary>
    private async Task<double?> DurationAsync(IReadOnlyList<string> files)
    {
        var args = new List<string> { "-hide_banner" };
        foreach (string file in files)
            args.AddRange(new[] { "-i", file });
        var (_, output) = await Ffmpeg.RunAsync(ffmpeg, args, TimeSpan.FromSeconds(20));
        MatchCollection matches = Regex.Matches(output, @"Duration: (\d+):(\d+):(\d+(?:\.\d+)?)");
        if (matches.Count != files.Count) return null;
        return matches.Sum(m => int.Parse(m.Groups[1].Value) * 3600 + int.Parse(m.Groups[2].Value) * 60 + double.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Null on failure, which makes SaveRunsAsync skip its free-space check.
    /// </summary>
    private static long? FreeBytes(string folder)
    {
        try
        {
            return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(folder))!).AvailableFreeSpace;
        }
        catch (Exception e) when (e is IOException or ArgumentException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Only the memory ring reports lag; the MP4 ring gives null.
    /// </summary>
    public double? LagSeconds => (ring as MemoryRing)?.LagSeconds;

    /// <summary>
    /// Keep time rounded up to whole chunks plus one: 120 seconds give 61.
    /// </summary>
    private int BufferChunks => (int)Math.Ceiling(settings.KeepSeconds / 2d) + 1;

    public string BufferStatus
    {
        get
        {
            string text = $"{StorageText}: {ring.ChunkCount} chunks in {ring.Runs} run(s), {ring.RamBytes / 1048576L} MB in memory";
            string onDisk = disk != null ? $", {ring.Bytes / 1048576L} MB in all, writing backlog {disk.Backlog / 1048576L} MB" : "";
            string lag = ring is MemoryRing memory && memory.LagSeconds is double behind ? $", recording {behind:0.0}s behind real time" : "";
            return text + onDisk + lag;
        }
    }

    public bool SessionPaused
    {
        get
        {
            lock (sessionGate) return sessionPaused;
        }
    }

    /// <summary>
    /// Recorded time of the current part, from its start to now or to the pause moment, minus the
    /// pause spans.
    /// </summary>
    public TimeSpan SessionLength
    {
        get
        {
            lock (sessionGate)
            {
                if (!sessionActive) return TimeSpan.Zero;
                DateTime end = sessionPaused ? sessionPausedAt : DateTime.Now;
                return SessionClock.Recorded(sessionPartStarted, end, pauses);
            }
        }
    }

    /// <summary>
    /// Stops the ring from copying into the session, closes the part file while keeping its name,
    /// and rewrites the info file so recovery sees the pause.
    /// </summary>
    public bool PauseSession()
    {
        lock (sessionGate)
        {
            if (!sessionActive || sessionPaused) return false;
            ring.StopCapture();
            CloseSessionFile();
            sessionPaused = true;
            sessionPausedAt = DateTime.Now;
            if (sessionInfoPath != null)
                WriteSessionInfo(sessionInfoPath, runLabel, trackTitles, sessionPartStarted, bookmarks);
            log("session paused");
            return true;
        }
    }

    /// <summary>
    /// Records the pause span and continues in the next numbered part file.
    /// </summary>
    public bool ResumeSession()
    {
        lock (sessionGate)
        {
            if (!sessionActive || !sessionPaused) return false;
            pauses.Add(new PauseSpan(sessionPausedAt, DateTime.Now));
            sessionPaused = false;
            OpenNextSessionFile();
            log("session resumed");
            return true;
        }
    }

    /// <summary>Under sessionGate: closes the part file being written, keeping its name.</summary>
    private void CloseSessionFile()
    {
        if (sessionFile != null)
        {
            sessionFiles.Add(sessionFile.Name);
            try
            {
                sessionFile.Dispose();
            }
            catch (IOException e)
            {
                log("closing the session file failed: " + e.Message);
            }
            sessionFile = null;
        }
    }

    /// <summary>Under sessionGate: goes on writing the long recording in the next numbered file.</summary>
    private void OpenNextSessionFile()
    {
        // If the part folder vanished, a new session folder is begun from scratch; otherwise the
        // next file is numbered after the closed ones, so one closed stream.ts leads to
        // stream-2.ts.
        if (sessionPartDir == null || !Directory.Exists(sessionPartDir))
        {
            BeginSessionFile();
        }
        else
        {
            string path = Path.Combine(sessionPartDir, $"stream-{sessionFiles.Count + 1}{Ext}");
            sessionFile = OpenSessionFile(path);
            ring.StartCapture(sessionFile);
            if (sessionInfoPath != null)
                WriteSessionInfo(sessionInfoPath, runLabel, trackTitles, sessionPartStarted, bookmarks);
        }
    }

    public void StartSession()
    {
        lock (sessionGate)
        {
            if (sessionActive) return;
            bookmarks.Clear();
            sessionActive = true;
            BeginSessionFile();
        }
        log("session started");
    }

    /// <summary>
    /// Creates a new folder with a random name and resets part files, pauses and the failure latch.
    /// The time returned by the ring's StartCapture becomes the part's start, and the info file is
    /// written at once for recovery.
    /// </summary>
    private void BeginSessionFile()
    {
        string dir = Path.Combine(SessionDir, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        sessionPartDir = dir;
        sessionFiles.Clear();
        pauses.Clear();
        Volatile.Write(ref captureFailing, 0);
        sessionFile = OpenSessionFile(Path.Combine(dir, "stream" + Ext));
        sessionPartStarted = ring.StartCapture(sessionFile);
        sessionInfoPath = Path.Combine(dir, "info.json");
        WriteSessionInfo(sessionInfoPath, runLabel, trackTitles, sessionPartStarted, bookmarks);
    }

    private void WriteSessionInfo(string path, string label, string[] titles, DateTime started, List<DateTime> marks)
    {
        try
        {
            // The pause list comes from the field, not a parameter, which DetachSessionPart relies
            // on when it swaps that list.
            SafeFile.WriteAllText(path, JsonSerializer.Serialize(new SessionInfo(label, titles, started, marks.ToList(), pauses.ToList())));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            log("couldn't write session info: " + e.Message);
        }
    }

    public bool AddBookmark()
    {
        lock (sessionGate)
        {
            if (!sessionActive) return false;
            bookmarks.Add(DateTime.Now);
            if (sessionInfoPath != null)
                WriteSessionInfo(sessionInfoPath, runLabel, trackTitles, sessionPartStarted, bookmarks);
            return true;
        }
    }

    /// <summary>
    /// Detaches the part under the lock and joins it on the thread pool; the returned task finishes
    /// when the session file is saved or the failure reported.
    /// </summary>
    public Task StopSessionAsync()
    {
        lock (sessionGate)
        {
            if (!sessionActive) return Task.CompletedTask;
            Task saving = SaveSessionPartAsync();
            sessionActive = false;
            log("session stopped");
            return saving;
        }
    }

    /// <summary>
    /// Closes the part without joining it; its folder and info file stay for RecoverSessionsAsync
    /// at the next start.
    /// </summary>
    public void EndSessionForLater()
    {
        lock (sessionGate)
        {
            if (!sessionActive) return;
            var part = DetachSessionPart();
            sessionActive = false;
            log($"session closed for saving at the next start ({part.Files.Count} files in {part.Dir})");
        }
    }

    private Task SaveSessionPartAsync()
    {
        var part = DetachSessionPart();
        return Task.Run(() => FinishSessionPartAsync(part.Dir, part.Files, part.Label, part.Titles, part.Started, part.Marks, false));
    }

    /// <summary>
    /// Copies and resets all session state, closes a pause still open and the file being written,
    /// and picks the folder. The info file is written with this part's pauses swapped into the
    /// field. Bookmarks move earlier by the paused time before them: a mark at 10:20 after a pause
    /// from 10:05 to 10:10 becomes 10:15.
    /// </summary>
    private (string Dir, List<string> Files, string Label, string[] Titles, DateTime Started, List<DateTime> Marks) DetachSessionPart()
    {
        string label = runLabel;
        string[] titles = trackTitles;
        DateTime started = sessionPartStarted;
        List<DateTime> marks = bookmarks.ToList();
        if (sessionPaused)
        {
            pauses.Add(new PauseSpan(sessionPausedAt, DateTime.Now));
            sessionPaused = false;
        }
        List<PauseSpan> partPauses = pauses.ToList();
        List<string> earlier = sessionFiles.ToList();
        sessionFiles.Clear();
        pauses.Clear();
        string? partDir = sessionPartDir;
        sessionPartDir = null;
        bookmarks.Clear();
        sessionPartStarted = DateTime.Now;
        sessionInfoPath = null;
        string dir;
        var files = new List<string>(earlier);
        if (sessionFile != null)
        {
            ring.StopCapture();
            string name = sessionFile.Name;
            try
            {
                sessionFile.Dispose();
            }
            catch (IOException e)
            {
                log("closing the session file failed: " + e.Message);
            }
            sessionFile = null;
            dir = Path.GetDirectoryName(name)!;
            files.Add(name);
        }
        else if (partDir != null && Directory.Exists(partDir))
        {
            dir = partDir;
        }
        else
        {
            // Nothing was ever written, so an empty folder is made to hold the info file.
            dir = Path.Combine(SessionDir, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
        }
        List<PauseSpan> kept = pauses.ToList();
        pauses.AddRange(partPauses);
        WriteSessionInfo(Path.Combine(dir, "info.json"), label, titles, started, marks);
        pauses.Clear();
        pauses.AddRange(kept);
        List<DateTime> shifted = marks.Select(m => m - SessionClock.PausedBefore(m, partPauses)).ToList();
        return (dir, files, label, titles, started, shifted);
    }

    /// <summary>
    /// Keeps only existing non-empty files. Chapters sit five seconds before each bookmark, at
    /// least 0.5 seconds in, after a Start chapter at 0, so a mark 65 seconds in becomes 60. The
    /// joined file moves to a Sessions folder with its chapter times beside it. The part folder is
    /// deleted even when no file survived.
    /// </summary>
    private async Task FinishSessionPartAsync(string partDir, List<string> files, string label, string[] titles, DateTime partStart, List<DateTime> marks, bool recovered)
    {
        try
        {
            files = files.Where(f => File.Exists(f) && new FileInfo(f).Length > 0).ToList();
            if (files.Count > 0)
            {
                List<(double, string)> chapters = marks.Select((m, i) => (Math.Max(0.5, (m - partStart).TotalSeconds - 5), $"Bookmark {i + 1}")).ToList();
                List<(double, string)> withStart = chapters.Prepend((0d, "Start")).ToList();
                string joined = Path.Combine(partDir, "session.mp4");
                await JoinAsync(files, joined, label + " session", titles, chapters.Count > 0 ? withStart : null);
                string folder = Path.Combine(GameFolder(label), "Sessions");
                Directory.CreateDirectory(folder);
                string name = string.Create(CultureInfo.InvariantCulture, $"{SafeName(label)} Session {partStart:yyyy-MM-dd HH-mm}") + (recovered ? " (recovered)" : "");
                string path = UniquePath(Path.Combine(folder, name + ".mp4"));
                FileRetry.Move(joined, path, false);
                SavedClips.Mine.Add(path);
                if (marks.Count > 0)
                    await File.WriteAllTextAsync(Path.ChangeExtension(path, ".bookmarks.json"), JsonSerializer.Serialize(chapters.Select(c => c.Item1)));
                log((recovered ? "unsaved session recovered: " : "session saved: ") + path);
                SessionSaved?.Invoke(path);
            }
            try
            {
                Directory.Delete(partDir, true);
            }
            catch (IOException)
            {
            }
        }
        catch (Exception e)
        {
            log("saving session failed (" + partDir + "): " + e.Message);
            SessionProblem?.Invoke(Loc.F("replayrecorder.couldn.t.save.your.long.recording", new object[] { e.Message }));
        }
    }

    /// <summary>
    /// Runs once per process and skips the folder being written now. Numbered part files, or names
    /// of six digits, are joined in number order, with unnumbered names last by name. Empty folders
    /// are removed; a missing info file means label Desktop and the folder's creation time as
    /// start.
    /// </summary>
    public Task RecoverSessionsAsync()
    {
        if (Interlocked.Exchange(ref recoveryStarted, 1) == 1) return Task.CompletedTask;
        string? current;
        lock (sessionGate)
            current = sessionFile != null ? Path.GetDirectoryName(sessionFile.Name) : null;
        List<string> leftovers = new[] { SessionDir, LegacySessionDir }
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(d => Directory.Exists(d))
            .SelectMany(d => Directory.GetDirectories(d))
            .Where(d => !string.Equals(d, current, StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (leftovers.Count == 0) return Task.CompletedTask;
        return Task.Run(async () =>
        {
            foreach (string dir in leftovers)
            {
                List<string> files = Directory.GetFiles(dir)
                    .Where(f => SessionClock.PartFileNumber(Path.GetFileName(f)) > 0 || Regex.IsMatch(Path.GetFileName(f), @"^\d{6}\.(ts|mp4)$"))
                    .OrderBy(f =>
                    {
                        int number = SessionClock.PartFileNumber(Path.GetFileName(f));
                        return number <= 0 ? int.MaxValue : number;
                    })
                    .ThenBy(f => f, StringComparer.Ordinal)
                    .ToList();
                SessionInfo? info = null;
                try
                {
                    info = JsonSerializer.Deserialize<SessionInfo>(File.ReadAllText(Path.Combine(dir, "info.json")));
                }
                catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
                {
                }
                if (files.Count == 0 && info == null && !Directory.EnumerateFileSystemEntries(dir).Any())
                {
                    try
                    {
                        Directory.Delete(dir);
                    }
                    catch (IOException)
                    {
                    }
                    continue;
                }
                log($"recovering unsaved session {dir} ({files.Count} files)");
                List<DateTime> marks = (info?.Bookmarks ?? new List<DateTime>())
                    .Select(m => m - SessionClock.PausedBefore(m, info?.Pauses ?? new List<PauseSpan>()))
                    .ToList();
                await FinishSessionPartAsync(dir, files, info?.Label ?? "Desktop", info?.Titles ?? [], info?.Started ?? Directory.GetCreationTime(dir), marks, true);
            }
        });
    }

    /// <summary>
    /// Uses a hidden .pov-work folder under the work root for the clips folder, deleting clip
    /// folders older than one hour left by earlier saves; if the folder can't be made, the app data
    /// folder is used.
    /// </summary>
    private static string ChooseWorkDir(string clipsFolder)
    {
        try
        {
            DirectoryInfo work = Directory.CreateDirectory(Path.Combine(CloudFolders.WorkRoot(clipsFolder), ".pov-work"));
            work.Attributes |= FileAttributes.Hidden;
            foreach (DirectoryInfo old in work.GetDirectories("clip-*").Where(d => d.CreationTimeUtc < DateTime.UtcNow.AddHours(-1)))
            {
                try
                {
                    old.Delete(true);
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
            return work.FullName;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return Settings.AppDataDir;
        }
    }

    /// <summary>
    /// With the mixer only the microphone row is reconnected; with the fixed three pumps, game
    /// audio and microphone; any other layout is left alone.
    /// </summary>
    private async Task ReconnectAudioAsync()
    {
        await lifecycle.WaitAsync();
        try
        {
            if (!IsRunning) return;
            if (mixerPlan != null)
            {
                int micGroup = groups.FindIndex(g => g.Mic);
                AudioRow? micRow = settings.AudioRows.FirstOrDefault(r => r.Kind == "mic");
                if (micGroup >= 0 && micGroup < pumps.Length && micRow != null)
                    pumps[micGroup].ReplaceRow(micRow.Id, MicSources());
                log("audio devices changed: reconnected the microphone");
                return;
            }
            if (pumps.Length != 3) return;
            log("audio devices changed: reconnecting system audio and the microphone");
            pumps[0].Replace(await GameSourcesAsync());
            pumps[2].Replace(MicSources());
        }
        catch (Exception e)
        {
            log("reconnecting audio failed: " + e.Message);
        }
        finally
        {
            lifecycle.Release();
        }
    }

    private QueuedFileStream OpenSessionFile(string path)
    {
        var file = new QueuedFileStream(path);
        file.Failed += OnCaptureFailed;
        return file;
    }

    /// <summary>
    /// Called by the rings and the session file; the latch lets only the first failure stop the
    /// session, and that runs on the thread pool.
    /// </summary>
    private void OnCaptureFailed(Exception error)
    {
        if (Interlocked.Exchange(ref captureFailing, 1) == 1) return;
        log("writing the session failed: " + error.Message);
        Task.Run(async () =>
        {
            SessionProblem?.Invoke(Loc.F("replayrecorder.your.long.recording.stopped.because.pov", new object[] { error.Message }));
            await StopSessionAsync();
            SessionEnded?.Invoke();
        });
    }

    public async Task<string> TakeScreenshotAsync()
    {
        string label = Target.Label;
        string folder = GameFolder(label);
        string path = UniquePath(Path.Combine(folder, string.Create(CultureInfo.InvariantCulture, $"{SafeName(label)} {DateTime.Now:yyyy-MM-dd HH-mm-ss}.png")));
        string shot = Path.Combine(Path.GetTempPath(), $"pov-shot-{Guid.NewGuid():N}.png");
        int exit;
        string errors;
        // A card is in use by the recording, so its screenshot goes straight to the replay
        // fallback.
        if (Target.IsDevice)
        {
            exit = -1;
            errors = "capture card in use by the recording";
        }
        else
        {
            (exit, errors) = await Ffmpeg.RunAsync(ffmpeg, new[] { "-hide_banner", "-loglevel", "error", "-f", "lavfi", "-i", Target.ScreenshotSource(settings), "-vf", "hwdownload,format=bgra", "-frames:v", "1", "-update", "1", "-y", shot }, TimeSpan.FromSeconds(6));
        }
        // Fallback: the last two chunks are written to a temporary file and ffmpeg saves one frame
        // from them as the PNG, overwriting the single image with -update.
        if (exit != 0 || !File.Exists(shot))
        {
            log("live screenshot failed (" + Ffmpeg.LastLine(errors) + "); using the replay buffer");
            string last;
            using (RingSnapshot snapshot = ring.Take(2))
            {
                if (snapshot.IsEmpty)
                    throw new InvalidOperationException(Loc.T("replayrecorder.nothing.has.been.recorded.yet"));
                last = Path.Combine(Path.GetTempPath(), $"pov-last-{Guid.NewGuid():N}{Ext}");
                await using (FileStream stream = File.Create(last))
                    await snapshot.WriteToAsync(stream);
            }
            (exit, errors) = await Ffmpeg.RunAsync(ffmpeg, new[] { "-hide_banner", "-loglevel", "error", "-i", last, "-update", "1", "-y", shot }, TimeSpan.FromSeconds(15));
            try
            {
                File.Delete(last);
            }
            catch (IOException)
            {
            }
            if (exit != 0 || !File.Exists(shot))
                throw new InvalidOperationException("ffmpeg couldn't take the screenshot: " + Ffmpeg.LastLine(errors));
        }
        FileRetry.Move(shot, path, false);
        SavedClips.Mine.Add(path);
        log("screenshot saved: " + path);
        return path;
    }

    /// <summary>
    /// If the clips folder can't be created, the fallback clips folder is used instead; when both
    /// resolve to the same path, the error is rethrown.
    /// </summary>
    private string GameFolder(string label)
    {
        string folder = Path.Combine(settings.ClipsFolder, SafeName(label));
        try
        {
            Directory.CreateDirectory(folder);
            return folder;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            string fallback = Path.Combine(Settings.FallbackClipsFolder, SafeName(label));
            if (Path.GetFullPath(fallback).Equals(Path.GetFullPath(folder), StringComparison.OrdinalIgnoreCase))
                throw;
            Directory.CreateDirectory(fallback);
            log("clips folder unavailable (" + e.Message + "); saving to " + Settings.FallbackClipsFolder);
            Notice?.Invoke(Loc.F("replayrecorder.your.clips.folder.0.isn.t", new object[] { settings.ClipsFolder, Settings.FallbackClipsFolder }));
            return fallback;
        }
    }

    /// <summary>
    /// Turns characters invalid in file names into spaces, trims, and strips trailing dots: "a:b."
    /// becomes "a b". A name left empty becomes Desktop.
    /// </summary>
    public static string SafeName(string name)
    {
        char[] invalid = Path.GetInvalidFileNameChars();
        string safe = new string(name.Select(c => invalid.Contains(c) ? ' ' : c).ToArray()).Trim().TrimEnd('.');
        return string.IsNullOrWhiteSpace(safe) ? "Desktop" : safe;
    }

    /// <summary>
    /// Adds " (n)" from 2 up until a free name turns up: taken x.mp4 gives x (2).mp4, then x
    /// (3).mp4.
    /// </summary>
    private static string UniquePath(string path)
    {
        if (!File.Exists(path)) return path;
        string dir = Path.GetDirectoryName(path)!;
        string name = Path.GetFileNameWithoutExtension(path);
        string ext = Path.GetExtension(path);
        for (int n = 2; ; n++)
        {
            string candidate = Path.Combine(dir, $"{name} ({n}){ext}");
            if (!File.Exists(candidate)) return candidate;
        }
    }

    /// <summary>
    /// Timers and watchers stop before the process, so none of them restarts it. The session is
    /// left for recovery rather than joined, and the replay file closes last.
    /// </summary>
    public void Dispose()
    {
        gpuRetry?.Dispose();
        wantRunning = false;
        health.Dispose();
        pictureCheck.Dispose();
        audioDevices.Dispose();
        StopCore();
        EndSessionForLater();
        job.Dispose();
        DetachDisk();
        disk?.Dispose();
        disk = null;
    }

    private Task RaiseGpuPriorityAsync(Process p) => RaiseGpuPriorityAsync(p, log, "ffmpeg");

    public static DateTime? RealtimeFrozeAt { get; set; }

    /// <summary>
    /// Realtime priority unless realtime froze within the last week. The call is tried up to 80
    /// times, 250 ms apart, and stops on success, when the process exits or when the call can't be
    /// made.
    /// </summary>
    internal static async Task RaiseGpuPriorityAsync(Process p, Action<string> log, string name)
    {
        int status = 0;
        bool realtime = RealtimeFrozeAt is not DateTime frozeAt || DateTime.UtcNow - frozeAt > TimeSpan.FromDays(7);
        int priority = realtime ? GpuPriorityRealtime : GpuPriorityHigh;
        for (int attempt = 0; attempt < 80; attempt++)
        {
            try
            {
                if (p.HasExited) return;
                status = D3DKMTSetProcessSchedulingPriorityClass(p.Handle, priority);
            }
            catch (Exception e) when (e is InvalidOperationException or Win32Exception or EntryPointNotFoundException)
            {
                return;
            }
            if (status == 0)
            {
                log(name + " GPU priority: " + (realtime ? "realtime" : "high (realtime froze recently)"));
                return;
            }
            await Task.Delay(250);
        }
        log($"{name} GPU priority couldn't be raised (0x{status:X8}): a game using all of the GPU can make it choppy");
    }

    /// <summary>
    /// Progress lines update counters and are not logged; other lines are logged and scanned for
    /// encoder trouble, old drivers and capture errors. A window-capture setup failure sets its own
    /// message and skips the device hints.
    /// </summary>
    private void OnErrorData(object sender, DataReceivedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(e.Data)) return;
        Match progress = ProgressLine.Match(e.Data);
        if (progress.Success)
        {
            OnProgress(progress.Groups[1].Value, progress.Groups[2].Value.Trim());
            return;
        }
        log("ffmpeg: " + e.Data);
        if (EncoderProblem.IsMatch(e.Data))
            encoderTrouble = true;
        if (Encoders.OldDriver(e.Data))
            lastError = Encoders.OldDriverMessage;
        if (e.Data.Contains("Failed to setup graphics capture", StringComparison.Ordinal) || e.Data.Contains("GetClientRect failed", StringComparison.Ordinal))
        {
            lastError = Loc.T("replayrecorder.windows.couldn.t.capture.that.window");
            return;
        }
        string? hint = CaptureDevices.ErrorHint(e.Data);
        if (hint != null)
            lastError = hint;
    }

    /// <summary>
    /// Capture cards also track the sound peak for the no-picture check.
    /// </summary>
    private void OnGameSamples(float[] samples, int count)
    {
        if (Target.IsDevice)
            TrackGamePeak(samples, count);
        GameAudio?.Invoke(samples, count);
    }

    /// <summary>
    /// LiveTrack -1 means no live track; ToLive marks groups whose sound goes to the live output
    /// beside the numbered tracks.
    /// </summary>
    private sealed record PumpGroup(string Name, string[] RowIds, bool Mic, int LiveTrack, bool InMix, bool OwnTrack, bool ToLive = false);

    /// <summary>
    /// Pauses may be null; recovery treats null as no pauses.
    /// </summary>
    private sealed record SessionInfo(string Label, string[] Titles, DateTime Started, List<DateTime> Bookmarks, List<PauseSpan>? Pauses = null);
}
