/*
 * Builds the recording pipeline from the current settings, rebuilds it when they change, and
 * reacts to what the recorder reports. ApplySettingsAsync lets one pass run at a time through
 * applyGate. Each pass registers the hotkeys again, stops and disposes any previous
 * ReplayRecorder, locates ffmpeg, builds a new recorder with its events marshalled onto the UI
 * dispatcher, and starts it when ShouldRecord allows. CurrentTarget and ShouldRecord choose
 * between the capture card, a game window and a monitor; game changes, periodic card checks and
 * the toggle hotkey feed back into them through ApplyAutoTargetAsync, SwitchForGameAsync and
 * StartRecordingAsync. The fields cardPresent, pausedByUser, lastStartError and cardWaiting keep
 * the reasons recording is or isn't running, which later save attempts report.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using POV.Playback;

namespace POV;

public partial class App
{
    /// <summary>
    /// Sets up the microphone listener that saves a clip when it hears its trigger. It downloads
    /// the add-on and the speech model first when they are missing, and ends with voice null
    /// whenever the feature is off or any step fails.
    /// </summary>
    async Task ApplyVoiceAsync()
    {
        // The old clipper is disposed before anything else, so turning the feature off or failing
        // below never leaves an earlier listener running.
        voice?.Dispose();
        voice = null;
        // Both settings are needed; with either one off the method stops here with no clipper.
        if (!settings.VoiceClipping || !settings.CaptureMicrophone) return;
        try
        {
            // The download notice appears only when the add-on is missing, but EnsureAsync is
            // awaited in both cases.
            if (!Addons.Installed(Addons.Voice))
                Feedback.Overlay(Loc.T("app.setting.up.voice.clipping"), Loc.T("app.downloading.the.speech.recognizer.20.mb"), settings);
            await Addons.EnsureAsync(Addons.Voice, log.Write);
            if (!VoiceClipper.ModelInstalled)
            {
                Feedback.Overlay(Loc.T("app.setting.up.voice.clipping"), Loc.T("app.downloading.the.offline.speech.model.40"), settings);
                await VoiceClipper.EnsureModelAsync(log.Write);
            }
            // Callers start this method without awaiting it, so another call may have set voice
            // while the downloads above were awaited; disposing here keeps a single clipper alive.
            voice?.Dispose();
            // The trigger callback comes from the clipper, so the save is posted to the
            // dispatcher. The "Voice" tag makes SaveClipAsync use the manual clip length and
            // sounds for it.
            voice = new VoiceClipper(() => Dispatcher.BeginInvoke(() => SaveClipAsync("Voice")), log.Write);
            voice.Start(settings.MicrophoneDeviceId);
        }
        catch (Exception ex)
        {
            // Any failure, whether the download, the model or the device start, leaves no clipper
            // and raises a tray warning; the recording itself is not touched.
            log.Write("voice clipping unavailable: " + ex);
            voice?.Dispose();
            voice = null;
            tray.Notify(Loc.T("app.voice.clipping.unavailable"), ex.Message, System.Windows.Forms.ToolTipIcon.Warning);
        }
    }

    /// <summary>One settings pass at a time.</summary>
    async Task ApplySettingsAsync(bool restartVoice = true)
    {
        // applyGate has a single slot, so a second pass waits for the first to finish.
        // SaveSettingsAsync takes the same gate around its in-place updates, so those can't
        // interleave with a rebuild.
        await applyGate.WaitAsync();
        try
        {
            await ApplySettingsCoreAsync(restartVoice);
        }
        finally
        {
            // Released in finally, so a pass that throws doesn't block every later one.
            applyGate.Release();
        }
    }

    async Task ApplySettingsCoreAsync(bool restartVoice)
    {
        // Hotkeys are registered first, so they follow the settings even when the pass returns
        // early because ffmpeg is missing.
        RegisterHotkeys();
        try
        {
            // Only permission failures are caught and logged; the pass continues without the
            // start-with-Windows change.
            StartupRegistration.Apply(settings.StartWithWindows);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or SecurityException)
        {
            log.Write("startup registration failed: " + ex.Message);
        }
        try
        {
            // Item2 of the parsed pair is the key code used by IsKeyDown. An unparsable spec
            // leaves it at 0, and the push-to-talk callback given to the recorder below then
            // returns false.
            pushToTalkKey = HotkeyManager.Parse(settings.PushToTalkKey).Item2;
        }
        catch (InvalidOperationException)
        {
            pushToTalkKey = 0;
        }
        // Not awaited, because downloads here can take a long time and must not hold up the
        // recorder rebuild.
        if (restartVoice) _ = ApplyVoiceAsync();
        EnsureGunshotAddon();
        EnsureLiveAddon();

        // The previous recorder is fully stopped and disposed before a new one exists. An active
        // long recording is ended through StopSessionAsync first, and the tray's session mark is
        // cleared.
        if (recorder != null)
        {
            if (recorder.SessionActive)
            {
                await recorder.StopSessionAsync();
                tray?.SetSession(false);
            }
            await recorder.StopAsync();
            recorder.Dispose();
            recorder = null;
        }

        // Located again on each pass because the settings may name a different ffmpeg. On null the
        // pass stops before any recorder exists, so recorder stays null and the handlers that
        // check it return early.
        ffmpegPath = Ffmpeg.Locate(settings);
        if (ffmpegPath == null)
        {
            log.Write("ffmpeg not found");
            SetStatus(false);
            Dialogs.Show("POV needs ffmpeg to record.\n\nInstall it with:  winget install Gyan.FFmpeg\nor put ffmpeg.exe next to POV.exe, or set \"FfmpegPath\" in settings.json.\n\n" + Loc.T("app.then.reopen.settings.and.press.save"),
                Loc.T("app.pov.ffmpeg.not.found"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        log.Write("ffmpeg: " + ffmpegPath);
        // The card probe has to come before the recorder is built, because CurrentTarget reads
        // cardPresent through CardActive.
        if (settings.AutoSwitch) cardPresent = await CaptureDevices.PresentAsync(ffmpegPath, settings.CaptureDevice);

        // The push-to-talk callback reads the pushToTalkKey field on each call instead of keeping
        // the value it had here.
        var current = new ReplayRecorder(settings, ffmpegPath, log.Write, CurrentTarget(),
            () => pushToTalkKey != 0 && HotkeyManager.IsKeyDown(pushToTalkKey));
        // A callback rather than a value, so the recorder sees the detector's game at the moment
        // it asks.
        current.DetectedGame = () => games?.Current;
        // The exe is added to a clone and the clone then replaces settings. CurrentTarget sets
        // ViaScreen from ScreenCaptureGames, so the next target for that game is captured through
        // the screen. An exe already listed is skipped, compared case-insensitively.
        current.GameCameOutBlack += exe => Dispatcher.BeginInvoke(() =>
        {
            // recorded through the screen from now on
            if (settings.ScreenCaptureGames.Contains(exe, StringComparer.OrdinalIgnoreCase)) return;
            var updated = settings.Clone();
            updated.ScreenCaptureGames.Add(exe);
            settings = updated;
            settings.Save();
        });
        current.FullscreenBlack += game => Dispatcher.BeginInvoke(() =>
        {
            // HashSet.Add returns false for a game already seen in this run, compared
            // case-insensitively, so the tip shows once per game until restart.
            if (!blackTipShown.Add(game)) return;   // once per game
            Feedback.Overlay(Loc.F("app.0.came.out.black", game), Loc.T("app.switching.it.to.borderless.or.windowed"), settings, true);
        });
        // The handler is removed before it is added, so repeated passes leave this static event
        // with one subscription rather than one per pass.
        AudioPump.DeviceRefused -= OnAudioDeviceRefused;
        AudioPump.DeviceRefused += OnAudioDeviceRefused;
        current.StateChanged += on => Dispatcher.BeginInvoke(() =>
        {
            // A recorder that came on clears the card-wait and start-error reasons, so
            // SaveClipAsync stops reporting them.
            if (on)
            {
                cardWaiting = null;
                lastStartError = null;
            }
            // Uses the captured current recorder, not the field, so the status shows this
            // recorder's own target and encoder.
            SetStatus(on, current.Target.Label, current.EncoderName);
        });
        // This is local to the pass, so a rebuilt recorder reports its first device message again.
        string? lastDeviceProblem = null;
        current.DeviceWaiting += message => Dispatcher.BeginInvoke(() =>
        {
            cardWaiting = message;
            // A null message means the card is available again; forgetting the last problem lets
            // the same problem be reported if it comes back.
            if (message == null)
            {
                lastDeviceProblem = null;
                return;
            }
            // recorder == current ignores messages from a recorder that has since been replaced.
            // With auto-switch on, marking the card absent makes ApplyAutoTargetAsync choose the
            // PC instead of waiting.
            if (settings.AutoSwitch && recorder == current)
            {
                log.Write("capture card unavailable; recording the PC until it's back");
                cardPresent = false;
                _ = ApplyAutoTargetAsync();
                return;
            }
            SetStatus(false, "waiting for capture card");
            // A repeated message still updates the status above, but the problem list and the tray
            // notice get it once.
            if (message == lastDeviceProblem) return;   // said once
            lastDeviceProblem = message;
            Problems.Add(Loc.T("app.capture.card"), message);
            tray?.Notify(Loc.T("app.capture.card"), message, System.Windows.Forms.ToolTipIcon.Warning);
        });
        current.PictureChanged += picture => Dispatcher.BeginInvoke(() =>
        {
            if (picture)
            {
                SetStatus(current.IsRunning, current.Target.Label);
                Feedback.Overlay(Loc.T("app.capture.card.picture.is.back"), current.Target.Label, settings);
                return;
            }
            // With auto-switch on, a lost picture only changes the status text. Without it, the
            // advice goes to the problem list, the overlay and the tray.
            if (settings.AutoSwitch)
            {
                SetStatus(current.IsRunning, current.Target.Label + " (no picture)");
                return;
            }
            var advice = "Check the console is on and the card's input is right. On a PlayStation, turn off HDCP: Settings → System → HDMI → Enable HDCP.";
            Problems.Add(Loc.T("app.no.picture.from.your.capture.card"), advice);
            Feedback.Overlay(Loc.T("app.no.picture.from.your.capture.card"), Loc.T("app.playstation.turn.off.hdcp.in.settings"), settings, true);
            tray?.Notify(Loc.T("app.no.picture.from.your.capture.card"), advice, System.Windows.Forms.ToolTipIcon.Warning);
        });
        current.SessionSaved += path => Dispatcher.BeginInvoke(() =>
        {
            Feedback.Overlay(Loc.T("app.session.saved"), Path.GetFileNameWithoutExtension(path), settings);
            main?.RefreshSoon();
        });
        current.Failed += message => Dispatcher.BeginInvoke(() =>
        {
            Problems.Add(Loc.T("app.recording.stopped"), message);
            tray?.Notify(Loc.T("app.recording.stopped"), message, System.Windows.Forms.ToolTipIcon.Error);
            Feedback.Play(Cue.Error, settings);
        });
        // ??= creates the clipper once and keeps it across passes. It reads settings through a
        // lambda, so it follows later saves. The save callback runs SaveClipAsync on the
        // dispatcher, and Unwrap gives the caller the task of the save itself rather than of the
        // dispatch.
        gunshots ??= new GunshotClipper(() => settings, log.Write,
            (length, dropEnd) => Dispatcher.InvokeAsync(() => SaveClipAsync("Gunfight", length, dropEnd)).Task.Unwrap());
        gunshots.Refresh();
        // Each block of game audio is forwarded with the recorder's target at that moment, so
        // detections follow target switches.
        current.GameAudio += (samples, count) => gunshots.Feed(current.Target, samples, count);
        current.AudioMirror += Live.Feed;
        current.Notice += message => Dispatcher.BeginInvoke(() =>
        {
            Problems.Add(Loc.T("app.heads.up"), message);
            tray?.Notify(Loc.T("app.pov"), message, System.Windows.Forms.ToolTipIcon.Info);
        });
        current.SessionProblem += message => Dispatcher.BeginInvoke(() =>
        {
            Problems.Add(Loc.T("app.long.recording"), message);
            tray?.Notify(Loc.T("app.long.recording"), message, System.Windows.Forms.ToolTipIcon.Warning);
            Feedback.Play(Cue.Error, settings);
        });
        current.SessionEnded += () => Dispatcher.BeginInvoke(() =>
        {
            tray?.SetSession(false);
            SetStatus(current.IsRunning, current.Target.Label);
        });
        current.LiveFrames = Live.CardFrames;
        // The field is set only after every handler is attached; from here on the recorder ==
        // current test above holds for this recorder.
        recorder = current;
        current.RecoverSessionsAsync();
        _ = Task.Run(EditProject.CleanDrafts);

        // Starts only when ShouldRecord allows; otherwise the status shows the waiting state and
        // the recorder stays idle until a game or card change starts it.
        if (ShouldRecord()) await StartRecordingAsync();
        else SetStatus(false, "waiting for a game");
    }

    void EnsureLiveAddon()
    {
        // Nothing to do when Live is off or its add-on is already installed.
        if (!settings.LiveEnabled || Addons.Installed(Addons.Live)) return;
        Feedback.Overlay(Loc.T("app.setting.up.pov.live"), Loc.T("app.downloading.the.streaming.add.on.38"), settings);
        // The download runs without being awaited. The continuation runs whether it failed or not
        // and may run off the UI thread, so the window update goes through the dispatcher.
        Addons.EnsureAsync(Addons.Live, log.Write).ContinueWith(t =>
        {
            if (t.IsFaulted) log.Write("POV: Live add-on unavailable: " + t.Exception?.GetBaseException().Message);
            Dispatcher.BeginInvoke(() => main?.UpdateLive());
        });
    }

    void EnsureGunshotAddon()
    {
        // Any mode other than "off" ensures the add-on. gunshots may still be null on the first
        // pass because it is created later in ApplySettingsCoreAsync, so the refresh uses ?. and
        // runs after success or failure.
        if (settings.GunshotMode == "off") return;
        Addons.EnsureAsync(Addons.Gunshot, log.Write).ContinueWith(t =>
        {
            if (t.IsFaulted) log.Write("gunfight clipping unavailable: " + t.Exception?.GetBaseException().Message);
            gunshots?.Refresh();
        });
    }

    /// <summary>The capture card is what's recorded - always, or while it's plugged in and no game is running.</summary>
    bool CardActive => settings.RecordsCard || (settings.AutoSwitch && cardPresent && games?.Current == null);

    CaptureTarget CurrentTarget()
    {
        // CardActive is true when the card is always recorded, or when auto-switch is on, a card
        // is present and no game runs. The card comes first, then a detected game (only in "game"
        // capture mode), then the monitor. Example: auto-switch, card present, a game starts:
        // CardActive turns false and the game target is returned.
        if (CardActive)
            return CaptureTarget.ForDevice(new CaptureDevice(settings.CaptureDevice, settings.CaptureDeviceMode, settings.CaptureAudioDeviceId, settings.ConsoleGame),
                settings.MonitorIndex);
        // ViaScreen is set when the game's exe was listed earlier by the black-picture handler in
        // ApplySettingsCoreAsync, compared case-insensitively.
        if (settings.CaptureMode == "game" && games?.Current is { } game)
            return CaptureTarget.ForGame(game, settings.MonitorIndex) with
            {
                ViaScreen = settings.ScreenCaptureGames.Contains(game.ExeName, StringComparer.OrdinalIgnoreCase)
            };
        return CaptureTarget.Monitor(settings.MonitorIndex);
    }

    /// <summary>
    /// Example: RecordingMode "off" gives false whatever else holds. RecordOnlyGames with no game
    /// and no active card gives false. Without RecordOnlyGames, anything but "off" records.
    /// </summary>
    bool ShouldRecord() =>
        settings.RecordingMode != "off" && (CardActive || !settings.RecordOnlyGames || games?.Current != null);

    /// <summary>With auto-switch on: records the card, the game or nothing, whichever fits now.</summary>
    async Task ApplyAutoTargetAsync()
    {
        // Only auto-switch uses this path; without a recorder, or with recording off, it does
        // nothing.
        if (recorder == null || settings.RecordingMode == "off" || !settings.AutoSwitch) return;
        if (!ShouldRecord())
        {
            // StopAsync runs only when the recorder wants to run, so repeated calls while waiting
            // just refresh the status.
            if (recorder.WantsToRun) await recorder.StopAsync();
            SetStatus(false, "waiting for a game");
            return;
        }
        var target = CurrentTarget();
        // Computed before SetTargetAsync, which makes recorder.Target equal target; the overlay
        // then announces only a real switch or a fresh start.
        var changed = target != recorder.Target || !recorder.WantsToRun;
        try
        {
            await recorder.SetTargetAsync(target);
            // The target is set before starting, so a stopped recorder starts on the new target.
            if (!recorder.WantsToRun) await StartRecordingAsync();
            if (changed && recorder.WantsToRun)
                Feedback.Overlay(Loc.F("app.recording.0", recorder.Target.Label),
                    Loc.F("app.0.saves.the.last.1.s", settings.Hotkey, settings.BufferSeconds), settings);
        }
        catch (CaptureFailedException ex)
        {
            // A capture failure only refreshes the status from the recorder's own state. Any other
            // exception also raises a tray notice, as in the catch below.
            log.Write("switching capture failed: " + ex.Message);
            SetStatus(recorder.IsRunning, recorder.Target.Label);
        }
        catch (Exception ex)
        {
            log.Write("switching capture failed: " + ex.Message);
            tray?.Notify(Loc.T("app.couldn.t.switch.recording"), ex.Message, System.Windows.Forms.ToolTipIcon.Error);
        }
    }

    /// <summary>Notices a capture card plugged in while the PC is being recorded.</summary>
    async Task CheckCardAsync()
    {
        // Runs only with auto-switch, a located ffmpeg and a recorder, while no check is in
        // progress, no game is running and the PC (not a device) is the target. The checkingCard
        // flag stops repeated timer ticks from starting overlapping ffmpeg probes.
        if (!settings.AutoSwitch || ffmpegPath == null || recorder == null || checkingCard
            || games?.Current != null || recorder.Target.IsDevice) return;
        checkingCard = true;
        try
        {
            var present = await CaptureDevices.PresentAsync(ffmpegPath, settings.CaptureDevice);
            // Only a change from absent to present counts as plugged in, so a card left plugged in
            // doesn't trigger a switch on every check.
            var pluggedIn = present && !cardPresent;
            cardPresent = present;
            if (pluggedIn)
            {
                log.Write("capture card plugged in; recording it");
                await ApplyAutoTargetAsync();
            }
        }
        finally
        {
            // Cleared in finally, so a probe that throws doesn't stop every later check.
            checkingCard = false;
        }
    }

    /// <summary>
    /// All hotkeys are dropped first, so keys removed or changed in settings don't stay registered.
    /// The local Register skips blank specs and collects each registration error, so one bad key
    /// doesn't stop the rest; the errors are joined into a single tray notice. Both Hotkey and
    /// BookmarkHotkey lead to AddBookmark.
    /// </summary>
    void RegisterHotkeys()
    {
        hotkeys.UnregisterAll();
        hotkeys.PassThrough = settings.HotkeysPassThrough;
        var problems = new List<string>();
        void Register(string spec, Action action)
        {
            if (string.IsNullOrWhiteSpace(spec)) return;
            try
            {
                hotkeys.Register(spec, action);
            }
            catch (InvalidOperationException ex)
            {
                problems.Add(ex.Message);
                log.Write(ex.Message);
            }
        }
        Register(settings.Hotkey, AddBookmark);
        if (settings.ScreenshotsEnabled) Register(settings.ScreenshotHotkey, () => { _ = TakeScreenshotAsync(); });
        Register(settings.ToggleRecordingHotkey, () => { _ = ToggleRecordingAsync(); });
        Register(settings.SessionHotkey, () => { _ = ToggleSessionAsync(); });
        Register(settings.SessionPauseHotkey, ToggleSessionPause);
        Register(settings.SwitchGameHotkey, () => { _ = SwitchToForegroundAsync(); });
        Register(settings.BookmarkHotkey, AddBookmark);
        if (settings.LiveEnabled) Register(settings.LiveHotkey, () => { _ = ToggleLiveAsync(); });
        foreach (var clip in settings.ExtraClipHotkeys)
        {
            // The length is read when the hotkey is registered, not looked up from the settings
            // entry on each press.
            var seconds = clip.Seconds;
            Register(clip.Keys, () => AddBookmark(seconds));
        }
        // The tray labels and live state are refreshed here too, since this runs on every settings
        // pass.
        tray.SetHotkeyLabels(settings.Hotkey, settings.ScreenshotHotkey);
        tray.SetLive(settings.LiveEnabled, Live.IsLive, Live.Starting);
        if (problems.Count > 0)
            tray.Notify(Loc.T("app.some.hotkeys.are.unavailable"), string.Join(" ", problems), System.Windows.Forms.ToolTipIcon.Warning);
    }

    async Task OnGameChangedAsync(GameInfo? game)
    {
        // Called from GameDetector.GameChanged with the new game, or null when the game closed.
        log.Write(game != null ? $"game detected: {game.DisplayName} ({game.ExeName})" : "game closed");
        // With the card always recorded, game changes don't affect the target.
        if (recorder == null || settings.RecordingMode == "off" || settings.RecordsCard) return;
        try
        {
            if (settings.AutoSwitch)
            {
                // a game closing is when a card may be wanted again
                if (game == null && ffmpegPath != null)
                    cardPresent = await CaptureDevices.PresentAsync(ffmpegPath, settings.CaptureDevice);
                // With auto-switch, ApplyAutoTargetAsync decides card, game or nothing; the plain
                // per-game switch below is skipped.
                await ApplyAutoTargetAsync();
                return;
            }
            await SwitchForGameAsync(game);
        }
        finally
        {
            // Session mode: a long recording per game.
            if (settings.RecordingMode == "session" && recorder?.IsRunning == true)
            {
                // In session mode this runs even when the switch above threw: a long recording
                // starts when a game appears and ends when it closes, only while the recorder is
                // running.
                if (game != null && !recorder.SessionActive) recorder.StartSession();
                else if (game == null && recorder.SessionActive) await recorder.StopSessionAsync();
                tray?.SetSession(recorder.SessionActive);
                SetStatus(recorder.IsRunning, recorder.Target.Label);
            }
        }
    }

    async Task SwitchForGameAsync(GameInfo? game)
    {
        if (recorder == null) return;
        // With RecordOnlyGames, a closed game stops recording. A new game while stopped retargets
        // and starts, then returns, so the capture-mode branch below doesn't retarget again.
        if (settings.RecordOnlyGames)
        {
            if (game == null)
            {
                if (recorder.WantsToRun) await recorder.StopAsync();
                SetStatus(false, "waiting for a game");
                return;
            }
            if (!recorder.WantsToRun)
            {
                await recorder.SetTargetAsync(CurrentTarget());
                await StartRecordingAsync();
                Feedback.Overlay(Loc.F("app.recording.0", game.DisplayName),
                    Loc.F("app.0.saves.the.last.1.s", settings.Hotkey, settings.BufferSeconds), settings);
                return;
            }
        }
        // Outside "game" capture mode the target is a monitor, which doesn't change with the game.
        if (settings.CaptureMode != "game") return;
        try
        {
            await recorder.SetTargetAsync(CurrentTarget());
            // The overlay appears only when a game arrived and the recorder runs; a closed game
            // switches back quietly.
            if (game != null && recorder.WantsToRun)
                Feedback.Overlay(Loc.F("app.recording.0", game.DisplayName),
                    Loc.F("app.0.saves.the.last.1.s", settings.Hotkey, settings.BufferSeconds), settings);
        }
        catch (CaptureFailedException ex)
        {
            log.Write("switching capture failed: " + ex.Message);
            SetStatus(recorder.IsRunning, recorder.Target.Label);
        }
        catch (Exception ex)
        {
            log.Write("switching capture failed: " + ex.Message);
            tray.Notify(Loc.T("app.couldn.t.switch.recording"), ex.Message, System.Windows.Forms.ToolTipIcon.Error);
        }
    }

    void OnAudioDeviceRefused(string label, string message)
    {
        // The static audio pump may raise this off the UI thread, so logging and the overlay are
        // posted to the dispatcher.
        Dispatcher.BeginInvoke(() =>
        {
            log.Write("audio: " + message);
            Feedback.Overlay(Loc.T("app.a.sound.device.isn.t.being"), message, settings, true);
        });
    }

    void ApplyPlayerSettings()
    {
        // These static hooks are lambdas that read settings and recorder at call time, so they
        // follow later saves. This method runs again under applyGate when settings are saved.
        Updater.AutoCheck = () => settings.CheckForUpdates;
        ClipPlayer.Log = log.Write;
        ClipPlayer.Decode = settings.PlayerDecode;
        ClipPlayer.PreferWindows = settings.Player == "windows";
        ClipPlayer.RecordingGame = () => recorder is { IsRunning: true } r && r.Target.IsGame;
    }

    /// <summary>Uploads the last clip and copies its link - the tray's share button.</summary>
    async Task ShareLastAsync()
    {
        // The path is copied first, so a delete or a new save while the upload runs doesn't change
        // which file is shared. Missing files do nothing.
        var last = lastSaved;
        if (last == null || !File.Exists(last)) return;
        try
        {
            Feedback.Overlay(Loc.T("app.uploading.clip"), Loc.T("app.the.link.is.copied.when.it"), settings);
            // The second ClipEntry argument is the name of the folder holding the clip, or an
            // empty string when there is none.
            var link = await ShareClient.ShareAsync(new ClipEntry(new FileInfo(last), Path.GetFileName(Path.GetDirectoryName(last)) ?? "",
                ClipKind.Clip, null), ffmpegPath, null, default, "");
            Ui.CopyText(link.Url);
            Feedback.Overlay(Loc.T("app.link.copied"), link.Url.Replace("https://", ""), settings);
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or InvalidOperationException or TaskCanceledException)
        {
            Feedback.Overlay(Loc.T("app.couldn.t.share.the.clip"), ex.Message, settings, true);
        }
    }

    /// <summary>Deletes the last clip, with a few seconds to undo it from the tray notice.</summary>
    void DeleteLast()
    {
        // lastSaved is cleared at once, so the tray's last-clip actions stop offering the file
        // being deleted.
        var deleted = lastSaved;
        if (deleted == null || !File.Exists(deleted)) return;
        lastSaved = null;
        // Parked in the clips folder's work area - same drive as the clip, so the move is instant.
        string? spot = null;
        try
        {
            // The undo folder is inside the clips folder, and a GUID name keeps parked clips from
            // colliding. If the move fails, the clip is recycled at once below with no undo.
            var undoFolder = Directory.CreateDirectory(Path.Combine(settings.ClipsFolder, ".pov-work", "undo")).FullName;
            spot = Path.Combine(undoFolder, Guid.NewGuid().ToString("N") + Path.GetExtension(deleted));
            FileRetry.Move(deleted, spot);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            spot = null;   // straight to the Recycle Bin below
        }
        if (spot == null)
        {
            try { SafeDelete.ToRecycleBin(deleted); main?.RefreshSoon(); }
            catch (Exception ex) when (ex is IOException or OperationCanceledException)
            {
                Feedback.Overlay(Loc.T("app.couldn.t.delete.the.clip"), ex.Message, settings, true);
            }
            return;
        }
        main?.RefreshSoon();
        // The undo action sets undone, which the timer checks; undo moves the file back and
        // restores lastSaved.
        var undone = false;
        tray.NotifyWithAction(Loc.T("app.clip.deleted"), Loc.T("app.click.here.to.undo"), () =>
        {
            undone = true;
            try { FileRetry.Move(spot, deleted); lastSaved = deleted; main?.RefreshSoon(); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { log.Write($"undo delete failed: {ex.Message}"); }
        });
        // Ten seconds to undo, then the parked clip goes to the Recycle Bin.
        var later = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
        later.Tick += (_, _) =>
        {
            // Stopped first, so the tick runs only once.
            later.Stop();
            if (undone || !File.Exists(spot)) return;
            // The clip is moved back to its own path before recycling, so it is recycled from
            // where it was saved; its thumbnail and saved-clip record are removed after.
            try { FileRetry.Move(spot, deleted); SafeDelete.ToRecycleBin(deleted); Thumbnails.Delete(deleted); SavedClips.Mine.Removed(deleted); }
            catch (Exception ex) when (ex is IOException or OperationCanceledException or UnauthorizedAccessException) { log.Write("delete last clip: " + ex.Message); }
        };
        later.Start();
    }

    async Task StartRecordingAsync()
    {
        // Calls from settings passes, game changes and the toggle all come here, and failures are
        // reported the same way for each.
        if (recorder == null) return;
        // A start by a game or a settings pass ends the user's pause too, so a later stop by the
        // game check isn't reported as one.
        pausedByUser = false;
        try
        {
            await recorder.StartAsync();
            // A success clears the old error; a failure keeps its message in lastStartError so
            // SaveClipAsync can say why nothing is recording.
            lastStartError = null;
        }
        catch (Exception ex)
        {
            lastStartError = ex.Message;
            log.Write("start failed: " + ex);
            SetStatus(false);
            tray.Notify(Loc.T("app.couldn.t.start.recording"), ex.Message, System.Windows.Forms.ToolTipIcon.Error);
            Feedback.Play(Cue.Error, settings);
        }
    }

    async Task ToggleRecordingAsync()
    {
        // With no recorder yet, the press runs a settings pass, which creates and starts one if it
        // can.
        if (recorder == null) { await ApplySettingsAsync(); return; }   // first setup still in progress - nothing to toggle yet

        if (recorder.WantsToRun)
        {
            await recorder.StopAsync();
            // pausedByUser is set after the stop, so a save while paused is reported as paused by
            // the user.
            pausedByUser = true;
            Feedback.Play(Cue.RecordingOff, settings);
            Feedback.Overlay(Loc.T("app.recording.paused"), ResumeHint(), settings);
        }
        else
        {
            pausedByUser = false;
            // Resuming should record what to record now - the game may have opened while paused.
            await recorder.SetTargetAsync(CurrentTarget());
            await StartRecordingAsync();
            // The cue and overlay follow only when the start worked; a failed start has already
            // been reported by StartRecordingAsync.
            if (recorder.WantsToRun)
            {
                Feedback.Play(Cue.RecordingOn, settings);
                Feedback.Overlay(Loc.F("app.recording.0", recorder.Target.Label),
                    Loc.F("app.0.saves.the.last.1.s", settings.Hotkey, settings.BufferSeconds), settings);
            }
        }
    }
}
