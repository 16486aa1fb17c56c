/*
 * Application entry and exit, plus the state every App partial method shares. OnStartup lets a
 * single copy run, loads settings and the language, hooks the tray, the online services and the
 * timers, then in order recovers a crashed replay, runs the first settings pass (which creates the
 * recorder), sets up the camera and starts game detection. SaveSettingsAsync applies an edited
 * Settings object, either rebuilding the recorder through ApplySettingsAsync or updating it in
 * place under the same gate. ExitAsync and RestartToUpdate end a stream and a long recording
 * before shutting down or restarting, and OnExit disposes the services.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime;
using System.Security;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using POV.Playback;
using Velopack;
using Velopack.Sources;

namespace POV;

public partial class App : Application
{
    /// <summary>
    /// Held for the whole run, which keeps a second copy from starting; disposed in OnExit.
    /// </summary>
    private Mutex? instanceMutex;
    /// <summary>
    /// A second copy sets this named event to ask this one to open its window.
    /// </summary>
    private EventWaitHandle? showRequests;
    /// <summary>
    /// The latest saved clip, screenshot or recovered replay; the tray's copy, share and delete
    /// actions use it.
    /// </summary>
    private string? lastSaved;
    /// <summary>
    /// These null! fields are assigned in OnStartup before anything reads them.
    /// </summary>
    private Logger log = null!;
    private Settings settings = null!;
    private Tray tray = null!;
    private HotkeyManager hotkeys = null!;
    private Updater? updater;
    private DiscordPresence? presence;
    /// <summary>
    /// Presence state: the game shown, when it started being shown and the clips saved since.
    /// UpdatePresence resets all three when the game changes.
    /// </summary>
    private string? presenceGame;
    private DateTime presenceSince;
    private int presenceClips;
    private GameDetector? games;
    private ReplayRecorder? recorder;
    private AutoClipper? autoClipper;
    private GunshotClipper? gunshots;
    private VoiceClipper? voice;
    private MainWindow? main;
    private ConsoleImporter? importer;
    private bool cardPresent;   // a capture card is plugged in (shown even while recording the PC)

    // clips asked for while another one is being saved
    private readonly Queue<(string? Auto, int? Length, int DropEnd, DateTime Asked)> pendingSaves = new();
    /// <summary>
    /// A single slot: one settings pass, or in-place settings update, at a time.
    /// </summary>
    private readonly SemaphoreSlim applyGate = new(1, 1);
    private readonly LowDiskWarning lowDisk = new();
    private readonly HashSet<string> blackTipShown = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// A single slot: storage-limit passes started by successive saves run one after another.
    /// </summary>
    private readonly SemaphoreSlim storageLimitPass = new(1, 1);
    private bool checkingCard;  // an ffmpeg run is in progress
    private string? ffmpegPath;
    /// <summary>
    /// 0 means no push-to-talk key.
    /// </summary>
    private uint pushToTalkKey;
    private bool saving;        // one at a time - two saves racing corrupt the file
    private bool pausedByUser;  // recording was stopped with the hotkey, not by the game check
    private string? lastStartError;   // why recording couldn't start, if it couldn't
    private string? cardWaiting;       // set while the recorder waits for the capture card to appear
    private bool importing;     // stops a second import starting while one is running

    /// <summary>
    /// Newest first, trimmed to six by RemoteClipSaved.
    /// </summary>
    private readonly List<RemoteClip> remoteClips = new();
    private DateTime remoteSessionSince;   // when this session became visible to the phone — for its timer
    private CameraRecorder? camera;
    private string? cameraKey;             // what the camera is running - to tell a new setting from the same one again
    private string? cameraProblem;         // why there's no camera, for the camera line
    private readonly Queue<string> burnIns = new();
    /// <summary>
    /// Set while BurnInNextAsync works, so camera burn-ins run one at a time.
    /// </summary>
    private bool burning;

    // used while settings haven't loaded yet (e.g. a later-session event fires early)
    private static readonly Settings fallbackSettings = new();

    protected override async void OnStartup(StartupEventArgs e)
    {
        // The mutex is created with initial ownership; firstInstance is false when the named mutex
        // already exists in this Windows session.
        base.OnStartup(e);

        // Only one copy at a time.
        instanceMutex = new Mutex(true, @"Local\POV.SingleInstance", out var firstInstance);
        // A second copy signals the running one to open its window and then shuts down before it
        // loads anything.
        if (!firstInstance)
        {
            try
            {
                using var running = EventWaitHandle.OpenExisting(@"Local\POV.ShowWindow");
                running.Set();   // the copy that's already running opens its window
            }
            catch (Exception ex) when (ex is WaitHandleCannotBeOpenedException or UnauthorizedAccessException)
            {
                Dialogs.Show("POV is already running — look for the red dot in the system tray.", Loc.T("app.pov"));
            }
            Shutdown();
            return;
        }

        showRequests = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\POV.ShowWindow");
        // A timeout of -1 with executeOnlyOnce false keeps the wait registered, so every Set from
        // a later copy wakes the callback on a pool thread; ShowLibrary is posted to the
        // dispatcher.
        ThreadPool.RegisterWaitForSingleObject(showRequests, (_, _) =>
        {
            Dispatcher.BeginInvoke(ShowLibrary);
        }, null, -1, false);

        ProcessTuning.KeepFullSpeed(Process.GetCurrentProcess());
        ProcessTuning.RestartAfterCrash();

        // The log exists before Migration runs, so migration steps can be logged.
        log = new Logger(Path.Combine(Settings.AppDataDir, "pov.log"));
        Migration.Run(log.Write);
        // Load gives defaults when the file can't be read; ApplyInstallerChoices then changes this
        // object and saves it.
        settings = Settings.Load();
        ApplyInstallerChoices();   // before Loc, so the first window shows the chosen language
        Loc.Use(settings.Language);
        Loc.ApplyTo(Resources);
        LocUi.Hook();
        // The language can change later, so the resources are applied again on the UI thread.
        Loc.Changed += () => Dispatcher.BeginInvoke(() => Loc.ApplyTo(Resources));
        ApplyPlayerSettings();

        // The clips folder is settled before anything records into it.
        if (Migration.PrepareClipsFolder(settings, log.Write)) settings.Save();

        log.Write("POV starting");
        // UI-thread exceptions are marked handled so the app keeps running. AppDomain exceptions
        // can only be logged, and unobserved task errors are marked observed after logging.
        DispatcherUnhandledException += (_, args) =>
        {
            log.Write("unhandled: " + args.Exception);
            args.Handled = true;   // keep the app alive; details are in pov.log
        };

        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            log.Write("crash: " + args.ExceptionObject);
        };

        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            log.Write("unobserved task error: " + args.Exception.GetBaseException());
            args.SetObserved();
        };

        // EndSessionForLater keeps the long recording for the next start, and MarkAllClean marks
        // the journals as clean so that start doesn't run crash recovery.
        SessionEnding += (_, _) =>
        {
            // Logging off or shutting down: keep a long recording's moments safe — we can't save
            // a movie in the time Windows gives, but the session survives for the next start.
            recorder?.EndSessionForLater();
            // The next start must see a clean shutdown, not a crash.
            ReplayJournal.MarkAllClean();
        };

        // Async tray commands are started with the discard and not awaited, so the tray's event
        // call returns at once.
        tray = new Tray();
        tray.SaveRequested += () => { _ = SaveClipAsync(); };
        tray.ScreenshotRequested += () => { _ = TakeScreenshotAsync(); };
        tray.LibraryRequested += ShowLibrary;
        tray.FolderRequested += OpenClipsFolder;
        tray.ToggleRequested += () => { _ = ToggleRecordingAsync(); };
        tray.SessionRequested += () => { _ = ToggleSessionAsync(); };
        tray.SettingsRequested += ShowSettings;
        tray.LiveRequested += () => { _ = ToggleLiveAsync(); };
        tray.ExitRequested += () => { _ = ExitAsync(); };
        tray.SaveLengthRequested += seconds => { _ = SaveClipAsync(null, seconds); };
        tray.CopyLastRequested += () =>
        {
            if (lastSaved != null && File.Exists(lastSaved)) _ = FileShareOut.CopyClipAndSayAsync(lastSaved, settings, ffmpegPath);
        };
        tray.ShareLastRequested += () => { _ = ShareLastAsync(); };
        tray.SharePanelRequested += () =>
        {
            if (lastSaved != null && File.Exists(lastSaved)) EnsureMain().ShareClip(lastSaved);
        };
        tray.DeleteLastRequested += DeleteLast;
        tray.RestartToUpdateRequested += RestartToUpdate;
        // The tray pulls this when it needs it. It holds the extra clip hotkeys, the last clip
        // only if its file still exists, and a ready update version only when a restart is
        // allowed, no long recording runs and nothing is live.
        tray.State = () =>
        {
            var clips = settings.ExtraClipHotkeys.Select(h => (h.Seconds, h.Keys)).ToList();
            var last = lastSaved is { } l && File.Exists(l) ? l : null;
            var update = updater?.ReadyVersion is { } v && UpdateGuard.CanRestart && recorder?.SessionActive != true && !Live.IsLive ? v : null;
            return (clips, last, update);
        };

        presence = new DiscordPresence(log.Write) { Enabled = settings.DiscordRichPresence };

        Testers.Load();
        updater = new Updater(log.Write);
        updater.UpdateReady += version => Dispatcher.BeginInvoke(() =>
        {
            main?.ShowUpdateReady(version);
            tray.Notify(Loc.F("app.pov.0.is.ready", version), Loc.T("app.restart.pov.to.update.or.it"), System.Windows.Forms.ToolTipIcon.Info);
        });
        // Local to this run: each critical banner Id raises one tray notice per run.
        string? notifiedBanner = null;   // a new run shows anything critical again
        Banner.Changed += () => Dispatcher.BeginInvoke(() =>
        {
            main?.ShowBanner();
            if (Banner.Current is { Critical: true } banner && banner.Id != notifiedBanner)
            {
                notifiedBanner = banner.Id;
                tray?.Notify(Loc.T("app.pov"), banner.Text, System.Windows.Forms.ToolTipIcon.Error);
            }
        });
        Banner.Start(() => updater?.CurrentVersion);
        // Usage check-in runs right away and then hourly.
        var usageTimer = new DispatcherTimer { Interval = TimeSpan.FromHours(1) };
        usageTimer.Tick += (_, _) => UsageCount.CheckInAsync(settings, updater!.CurrentVersion, log.Write);
        usageTimer.Start();
        UsageCount.CheckInAsync(settings, updater.CurrentVersion, log.Write);
        var memoryTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(10) };
        // A full collection every ten minutes, non-blocking (the last argument is false).
        memoryTimer.Tick += (_, _) => GC.Collect(2, GCCollectionMode.Forced, false);
        memoryTimer.Start();
        // The profile corner - loaded from where the last sign-in left it.
        Account.Load();
        Account.Changed += () => Dispatcher.BeginInvoke(() => main?.UpdateProfile());
        Account.RefreshAsync();
        Themes.Load();
        StatsOverlay.Start();
        Account.Changed += () => Dispatcher.BeginInvoke(() => Themes.RefreshAsync());
        Themes.RefreshAsync();
        // One new notification shows its message, several show a count, and none raises no notice.
        Social.NotificationsChanged += fresh => Dispatcher.BeginInvoke(() =>
        {
            main?.UpdateNotificationBadge();
            if (fresh.Count == 1) tray?.Notify(Loc.T("app.pov"), fresh[0].Message, System.Windows.Forms.ToolTipIcon.Info);
            else if (fresh.Count > 1) tray?.Notify(Loc.T("app.pov"), Loc.F("app.0.new.notifications", fresh.Count), System.Windows.Forms.ToolTipIcon.Info);
        });
        Account.Changed += () => Social.RefreshAsync();

        // Who's in as a tester, then again every ten minutes so turning the flag on shows
        // without restarting. A change in either direction is worth one update check.
        Account.Changed += () => Testers.RefreshAsync();
        Testers.RefreshAsync();
        var testersTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(10) };
        testersTimer.Tick += (_, _) => Testers.RefreshAsync();
        testersTimer.Start();
        // The tester flag is captured, so only a real change in either direction triggers an
        // update check.
        var wasTester = Testers.IsTester;
        Testers.Changed += () =>
        {
            if (Testers.IsTester == wasTester) return;
            wasTester = Testers.IsTester;
            updater.CheckAsync();
        };
        Social.StartPolling();

        PhoneRemote.Init(log.Write);
        // Phone presses run RemotePressAsync on the dispatcher; Unwrap hands the phone the (bool,
        // string) reply, not the dispatch task.
        PhoneRemote.Handler = action => Dispatcher.InvokeAsync(() => RemotePressAsync(action)).Task.Unwrap();
        // A new sign-in reconnects the phone remote.
        Account.Changed += PhoneRemote.Reconnect;
        PhoneRemote.Apply(settings.PhoneRemote);

        // The monitor getter returns the monitor holding the game's window when the target is a
        // game, otherwise the configured monitor.
        Live.Init(() => settings, () => recorder, () => recorder?.Target.Game is { } g
            ? CaptureTarget.MonitorOf(g.Window, settings.MonitorIndex) : settings.MonitorIndex, log.Write);
        // The previous state lets each transition speak once. Example: Starting to Live plays the
        // on cue and names the platforms; Reconnecting to Live only says reconnected; a repeated
        // state refreshes the UI and stops there.
        var lastLiveState = LiveState.Off;
        Live.Changed += () => Dispatcher.BeginInvoke(() =>
        {
            main?.UpdateLive();
            tray?.SetLive(settings.LiveEnabled, Live.IsLive, Live.Starting);
            var state = Live.State;
            if (state == lastLiveState) return;
            var previous = lastLiveState;
            lastLiveState = state;
            switch (state)
            {
                case LiveState.Live when previous == LiveState.Starting:
                    Feedback.Play(Cue.RecordingOn, settings);
                    Feedback.Overlay(Loc.F("app.you.re.live.on.0", Live.Names(Live.Platforms)),
                        settings.LiveHotkey.Length > 0 ? Loc.F("app.0.ends.the.stream", settings.LiveHotkey) : null, settings);
                    break;
                case LiveState.Live when previous == LiveState.Reconnecting:
                    Feedback.Overlay(Loc.T("app.stream.reconnected"), null, settings);
                    break;
                case LiveState.Reconnecting:
                    Feedback.Overlay(Loc.T("app.stream.reconnecting"),
                        Live.Stats == null ? null : Loc.T("app.viewers.see.the.stream.pause.for"), settings);
                    tray?.Notify(Loc.T("app.stream.reconnecting.2"), Live.Problem ?? Loc.T("app.pov.keeps.trying.until.it.s"),
                        System.Windows.Forms.ToolTipIcon.Warning);
                    break;
                case LiveState.Failed:
                    Feedback.Play(Cue.Error, settings);
                    Feedback.Overlay(Loc.T("app.stream.ended"), Live.Problem, settings, true);
                    tray?.Notify(Loc.T("app.stream.ended"), Live.Problem ?? "", System.Windows.Forms.ToolTipIcon.Error);
                    break;
                case LiveState.Off when previous != LiveState.Off:
                    Feedback.Play(Cue.RecordingOff, settings);
                    Feedback.Overlay(Loc.T("app.stream.ended"), Live.Problem, settings, Live.Problem != null);
                    break;
            }
        });
        OverlayRenderer.Register();

        hotkeys = new HotkeyManager();
        games = new GameDetector(() => settings, log.Write);
        games.GameChanged += game => _ = OnGameChangedAsync(game);

        // A settings.json that won't read is silently replaced by defaults by Load().
        // Say so, rather than the user losing their settings without a word.
        if (Settings.LoadError is { } loadError)
        {
            // Load replaced the file's contents with defaults, so the tray says so.
            log.Write("settings.json is invalid: " + loadError);
            tray.Notify(Loc.T("app.settings.file.has.an.error"), Loc.T("app.using.defaults.open.settings.to.fix"),
                System.Windows.Forms.ToolTipIcon.Warning);
        }

        // Leftovers from playback and sharing.
        PlaybackCopy.Cleanup();
        // Leftover playback, camera and share files are cleaned before anything new is written.
        CameraShare.Cleanup();
        SharePrep.Cleanup(settings, settings.KeepSharedDays, m => log.Write(m));
        // Where a shared clip draws the camera.
        CameraShare.Layout = () => (new EditCamera { Shape = settings.CameraShape, X = settings.CameraX, Y = settings.CameraY,
            Size = settings.CameraSize, Split = settings.CameraSplit }, settings.CameraLayout == "vertical");

        // Shown once, when the process was started with the --updated argument.
        if (Environment.GetCommandLineArgs().Contains("--updated", StringComparer.OrdinalIgnoreCase) && updater != null)
            tray.Notify(Loc.T("app.pov.was.updated"), Loc.F("app.you.re.on.version.0", updater.CurrentVersion),
                System.Windows.Forms.ToolTipIcon.Info);

        // Order matters: recovery hooks the tray before any new recording starts; the settings
        // pass creates the recorder and sets ffmpegPath; ApplyCameraAsync returns early without
        // ffmpegPath.
        await RecoverReplayAsync();
        await ApplySettingsAsync();
        await ApplyCameraAsync();

        // Every two seconds the camera is matched to the recorder, and the next waiting camera
        // burn-in is started.
        var camTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        camTimer.Tick += (_, _) => SyncCamera();
        camTimer.Start();

        // Detection starts after the recorder exists, so the first GameChanged finds it.
        games.Start();

        // Every 15 seconds, CheckCardAsync looks for a newly plugged-in capture card.
        var cardTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
        cardTimer.Tick += (_, _) => _ = CheckCardAsync();
        cardTimer.Start();

        // Automatic clips run SaveClipAsync on the dispatcher with their tag; Unwrap returns the
        // save's own task.
        autoClipper = new AutoClipper(() => settings, log.Write, tag => Dispatcher.InvokeAsync(() => SaveClipAsync(tag)).Task.Unwrap());
        autoClipper.Start();

        importer = new ConsoleImporter(
            () => settings,
            () => ffmpegPath,
            log.Write);
        importer.XboxImported += (count, last) => Dispatcher.BeginInvoke(() =>
        {
            tray?.Notify(count == 1 ? Loc.T("app.xbox.capture.imported") : Loc.F("app.0.xbox.captures.imported", count),
                Path.GetFileNameWithoutExtension(last),
                System.Windows.Forms.ToolTipIcon.Info);
            main?.RefreshSoon();
        });
        // When the importer finds a console drive with captures, the user is asked before anything
        // is copied.
        importer.Ps5Found += (drive, items) => Dispatcher.BeginInvoke(() => OfferPs5ImportAsync(drive, items));

        // A run at start-up stays in the tray.
        var background = Environment.GetCommandLineArgs().Contains("--background", StringComparer.OrdinalIgnoreCase);
        // Runs only in the foreground and only when the first run isn't done. Cancelling the
        // first-run window still saves FirstRunDone, so it isn't asked again.
        if (!background && settings.FirstRunDone == false)
        {
            // First run: the choices are asked once, and never again.
            var choice = FirstRun.Run(settings);
            if (choice != null) await SaveSettingsAsync(choice);
            else
            {
                var done = settings.Clone();
                done.FirstRunDone = true;
                await SaveSettingsAsync(done);
            }
        }
        // A --background start, or StartMinimized, stays in the tray with no window.
        if (!background && !settings.StartMinimized) ShowLibrary();
    }

    MainWindow EnsureMain()
    {
        // The window is created once and kept until it closes; later calls only restore and
        // activate it.
        if (main == null)
        {
            main = new MainWindow(() => settings, () => ffmpegPath, () => SaveClipAsync(), ToggleRecordingAsync, ToggleSessionAsync,
                updated => { _ = SaveSettingsAsync(updated); });
            MainWindow = main;
            main.Closed += (_, _) =>
            {
                main = null;
                // MainWindow is cleared only while it still points to a MainWindow, not some other
                // window set in the meantime.
                if (MainWindow is MainWindow) MainWindow = null;
                PlaybackCopy.Cleanup();
                ReleaseMemorySoon();
            };
            main.Show();
            // The new window is given the current recording state at once instead of waiting for
            // the next status change.
            main.SetStatus(recorder?.IsRunning == true, recorder?.IsRunning == true ? recorder.Target.Label : null, recorder?.SessionActive == true);
        }
        // A minimized window is restored first, so Activate brings it into view.
        if (main.WindowState == WindowState.Minimized) main.WindowState = WindowState.Normal;
        main.Activate();
        return main;
    }

    void ShowLibrary() => EnsureMain().ShowLibrary();

    /// <summary>Opens the window again in the language just chosen, where it was.</summary>
    void ReopenMainInNewLanguage()
    {
        // Without an open window there is nothing to reopen; the language change applies the next
        // time it opens.
        if (main == null) return;
        var left = main.Left;
        var top = main.Top;
        var width = main.Width;
        var height = main.Height;
        var state = main.WindowState;
        main.Close();
        var reopened = EnsureMain();
        // Bounds are copied only for a window that wasn't maximized; a maximized one is reopened
        // maximized.
        if (state != WindowState.Maximized)
        {
            reopened.Left = left;
            reopened.Top = top;
            reopened.Width = width;
            reopened.Height = height;
        }
        reopened.WindowState = state;
        reopened.ShowSettings("Startup");
    }

    /// <summary>Gives memory back a few seconds after the window closes, unless it's been opened again.</summary>
    void ReleaseMemorySoon()
    {
        // Runs three seconds after the window closes. The timer stops on its first tick, and
        // nothing happens if the window opened again meanwhile. The large object heap is compacted
        // once, and collection runs again after finalizers so what they released is freed too.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            if (main != null) return;
            GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
            GC.Collect(2, GCCollectionMode.Aggressive, true, true);
            GC.WaitForPendingFinalizers();
            GC.Collect(2, GCCollectionMode.Aggressive, true, true);
        };
        timer.Start();
    }

    void ShowSettings() => EnsureMain().ShowSettings(null);

    async Task SaveSettingsAsync(Settings updated)
    {
        // The old settings are kept to compare keys; the new object is in place before Save and
        // before any code below reads settings.
        var previous = settings;
        settings = updated;
        if (presence != null) presence.Enabled = settings.DiscordRichPresence;
        settings.Save();
        if (previous.PhoneRemote != settings.PhoneRemote)
        {
            PhoneRemote.Apply(settings.PhoneRemote);
            UpdateRemote(recorder?.IsRunning == true, recorder?.Target.Label);
        }
        if (settings.LiveEnabled && !previous.LiveEnabled) EnsureLiveAddon();
        if (!settings.LiveEnabled && Live.IsLive) await Live.EndAsync();

        // A full rebuild is needed with no recorder or when RecorderKey changed. Repinning happens
        // only when the picked apps list changed (compared case-insensitively) and Repin accepts
        // the picked window.
        var restartRecorder = recorder == null || previous.RecorderKey != settings.RecorderKey;
        var repinned = !previous.PickedApps.SequenceEqual(settings.PickedApps, StringComparer.OrdinalIgnoreCase)
            && games != null && games.Repin(PickedWindow);
        // The picked window is used once and then cleared.
        PickedWindow = IntPtr.Zero;
        // A repinned game is applied at once only when no rebuild follows; a rebuild chooses the
        // target anyway.
        if (repinned && !restartRecorder && games != null) await OnGameChangedAsync(games.Current);
        // A new console game name on a device target relabels it in place and refreshes the
        // gunshot clipper, with no restart.
        if (!restartRecorder && settings.UsesCard && previous.ConsoleGame != settings.ConsoleGame && recorder != null && recorder.Target.IsDevice)
        {
            recorder.Relabel(CurrentTarget());
            gunshots?.Refresh();
        }

        var voiceChanged = previous.VoiceKey != settings.VoiceKey;
        // A rebuild runs the full pass, restarting voice only when VoiceKey changed. Otherwise the
        // steps of that pass that don't rebuild are repeated here.
        if (restartRecorder) await ApplySettingsAsync(voiceChanged);
        else
        {
            RegisterHotkeys();
            try
            {
                StartupRegistration.Apply(settings.StartWithWindows);
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or SecurityException)
            {
                log.Write("startup registration failed: " + ex.Message);
            }
            if (voiceChanged) _ = ApplyVoiceAsync();
            EnsureGunshotAddon();
            // The gate keeps these in-place updates from running during a settings pass;
            // ReplaceStorageAsync runs only when StorageKey changed.
            await applyGate.WaitAsync();
            ApplyPlayerSettings();
            try
            {
                recorder?.UpdateSettings(settings);
                if (previous.StorageKey != settings.StorageKey && recorder != null) await recorder.ReplaceStorageAsync();
            }
            finally
            {
                applyGate.Release();
            }
            gunshots?.Refresh();
        }
        _ = ApplyCameraAsync();
        if (previous.Language != settings.Language)
        {
            Loc.Use(settings.Language);
            // Loc switches now; the window is reopened at Background priority, after this method
            // and pending dispatcher work have finished.
            Dispatcher.BeginInvoke(new Action(ReopenMainInNewLanguage), DispatcherPriority.Background);
        }
        main?.Refresh();
        Feedback.Overlay(Loc.T("app.settings.saved"), Loc.F("app.0.saves.1.s.2.fps", settings.Hotkey, settings.BufferSeconds, settings.Fps), settings);
    }

    void OpenClipsFolder()
    {
        Directory.CreateDirectory(settings.ClipsFolder);
        // UseShellExecute opens the folder in the shell; CreateDirectory first makes sure it
        // exists.
        Process.Start(new ProcessStartInfo(settings.ClipsFolder) { UseShellExecute = true });
    }

    /// <summary>
    /// Each confirmation can cancel: being live, a long recording, then a busy list. Busy work
    /// isn't cancelled; "update when done" waits for it.
    /// </summary>
    public void RestartToUpdate()
    {
        if (Live.IsLive && Dialogs.Show("You're live. End the stream and restart POV to update?", Loc.T("app.update.pov"),
                MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
        if (recorder?.SessionActive == true && Dialogs.Show("A long recording is in progress. Stop it and restart POV to update?", Loc.T("app.update.pov"),
                MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
        var busy = UpdateGuard.Running();
        if (busy.Count > 0 && Dialogs.Show((Window?)null, Loc.F("app.pov.is.busy.with.0.it", UpdateGuard.Describe(busy)), Loc.T("app.update.pov"),
                MessageBoxButton.OKCancel, MessageBoxImage.Information, Loc.T("app.update.when.done")) != MessageBoxResult.OK) return;
        // Not awaited, so the tray or window returns at once while the restart waits.
        _ = RestartAfterStoppingAsync();
    }

    /// <summary>
    /// Waits for running work to finish, ends the stream and the long recording, then restarts into the update.
    /// </summary>
    private async Task RestartAfterStoppingAsync()
    {
        // Polls once a second until no guarded work, such as a clip being saved, is running.
        while (!UpdateGuard.CanRestart)
            await Task.Delay(1000);
        if (Live.IsLive) await Live.EndAsync();
        // The session is active here, so the toggle ends it.
        if (recorder?.SessionActive == true) await ToggleSessionAsync();
        if (recorder != null) await recorder.StopAsync();
        // RestartNow is called last, after the stream, the session and the recorder are stopped.
        updater!.RestartNow();    // last - nothing below runs
    }

    /// <summary>The updater, for the windows that show or start an update.</summary>
    public static Updater? Updates => (Current as App)?.updater;

    public async Task ToggleLiveAsync()
    {
        // A press while starting is ignored; a press while live ends the stream.
        if (Live.Starting) return;     // already on the way up
        if (Live.IsLive) { await Live.EndAsync(); return; }

        // The first time, say what's about to go out and what stops it.
        if (!settings.LiveConfirmed &&
            recorder?.Target.IsDevice != true)   // a capture card's picture needs no warning
        {
            // The confirmation appears until accepted once, and not when a capture device is the
            // target; LiveConfirmed is saved so it isn't asked again.
            var answer = Dialogs.Show(
                Loc.T("app.pov.live.streams.your.whole.screen") +
                Loc.T("app.tip.turn.on.do.not.disturb"),
                "POV: Live", MessageBoxButton.OKCancel, MessageBoxImage.Information);
            if (answer != MessageBoxResult.OK) return;
            settings.LiveConfirmed = true;
            settings.Save();
        }

        Feedback.Overlay(Loc.F("app.going.live.on.0", Live.Names(Live.Platforms)), null, settings);
        var failure = await Live.GoLiveAsync();
        // A null result means it went live, or Live itself is reporting reconnect attempts through
        // Live.Changed.
        if (failure == null) return;    // it's live, or it's told us about the reconnect attempts
        Feedback.Play(Cue.Error, settings);
        Feedback.Overlay(Loc.T("app.couldn.t.go.live"), failure, settings, true);
        tray?.Notify(Loc.T("app.couldn.t.go.live"), failure, System.Windows.Forms.ToolTipIcon.Warning);
    }

    public static Task ToggleLive() => ((App)Current).ToggleLiveAsync();

    private async Task ExitAsync()
    {
        // Each confirmation can cancel the exit; the stream is ended and the long recording
        // stopped before Shutdown.
        if (Live.IsLive &&
            Dialogs.Show("You're live. End the stream and quit POV?", Loc.T("app.pov"),
                MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
        if (Live.IsLive) await Live.EndAsync();
        if (recorder?.SessionActive == true)
        {
            if (Dialogs.Show("A long recording is in progress. Save it and quit POV?", Loc.T("app.pov"),
                    MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
            Feedback.Overlay(Loc.T("app.saving.your.long.recording"), Loc.T("app.pov.closes.when.it.s.saved"), settings);
            tray?.SetSession(false);
            await recorder.StopSessionAsync();
        }
        Shutdown();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // The stream and phone remote are stopped first; a ready update is applied before the
        // updater is disposed; the tray and the mutex go last.
        Live.Shutdown();
        PhoneRemote.Apply(false);
        presence?.Dispose();
        updater?.ApplyOnExit();   // install a ready update before dying
        updater?.Dispose();
        games?.Dispose();
        autoClipper?.Dispose();
        importer?.Dispose();
        gunshots?.Dispose();
        voice?.Dispose();
        PlaybackCopy.Cleanup();
        hotkeys?.Dispose();
        camera?.Dispose();
        recorder?.Dispose();
        tray?.Dispose();
        instanceMutex?.Dispose();
        base.OnExit(e);
    }

    /// <summary>The language and run-at-login choices from the installer, once, then removed.</summary>
    void ApplyInstallerChoices()
    {
        // Reads the installer's choices file once. Both properties are optional, and the language
        // is taken only when it is a non-empty string. Settings are saved and the file is deleted,
        // so it applies once. A read, parse or type error (GetBoolean throws
        // InvalidOperationException on a non-boolean) keeps the defaults; if the error comes
        // before Delete, the file stays and is read again on the next start.
        var file = Path.Combine(Settings.AppDataDir, "installer-choices.json");
        try
        {
            if (!File.Exists(file)) return;
            using (var doc = JsonDocument.Parse(File.ReadAllText(file)))
            {
                if (doc.RootElement.TryGetProperty("startWithWindows", out var startWithWindows))
                    settings.StartWithWindows = startWithWindows.GetBoolean();
                if (doc.RootElement.TryGetProperty("language", out var language) &&
                    language.GetString() is { Length: > 0 } value)
                    settings.Language = value;
            }
            settings.Save();
            File.Delete(file);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException)
        {
            // The app still runs with its defaults.
        }
    }
}
