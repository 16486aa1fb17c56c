/*
 * Saves clips and screenshots, controls the long recording and its bookmarks, and exposes static
 * read-only views of the app's state to other windows. SaveClipAsync keeps a single save running,
 * queues up to three more and stretches each queued one by its delay; SaveOneClipAsync then files
 * the clip, starts camera burn-in or cloud freeing, and runs the storage limit and disk checks.
 * The camera recorder is built by ApplyCameraAsync, matched to the main recorder every two seconds
 * by SyncCamera, and burns itself into clips through the burnIns queue. SetStatus sends every
 * recording-state change to the tray, phone remote, main window and presence together, and the
 * phone remote's presses come back through RemotePressAsync.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace POV;

public partial class App
{
    /// <summary>
    /// Falls back to default settings when the current application isn't this App or settings
    /// haven't loaded yet.
    /// </summary>
    public static Settings CurrentSettings => (Current as App)?.settings ?? fallbackSettings;

    /// <summary>The ffmpeg the app located when it applied its settings; null where it found none.</summary>
    public static string? FfmpegPath => (Current as App)?.ffmpegPath;

    /// <summary>The encoder the recorder is using, if it's running.</summary>
    public static string? CurrentEncoderName => (Current as App)?.recorder?.EncoderName;

    /// <summary>How long the long recording has run - zero while there's none.</summary>
    public static TimeSpan LongRecordingLength => (Current as App)?.recorder?.SessionLength ?? TimeSpan.Zero;
    /// <summary>
    /// False with no recorder, as well as when the session isn't paused.
    /// </summary>
    public static bool LongRecordingPaused => (Current as App)?.recorder?.SessionPaused == true;

    /// <summary>What the recorder is doing right now.</summary>
    public static RecorderStatus? RecorderStatus => (Current as App)?.recorder?.GetStatus();

    /// <summary>Write the settings file - for the places that change one without the Settings window.</summary>
    public static void SaveCurrentSettings() => (Current as App)?.settings.Save();

    /// <summary>True while POV is recording an actual game - false when it's recording the desktop, or not recording at all.</summary>
    public static bool RecordingGame => Current is App { recorder: { IsRunning: true } r } && r.Target.Game != null;

    /// <summary>The recorder, for anything that wants to talk to the app while it's running.</summary>
    public static ReplayRecorder? Recorder => (Current as App)?.recorder;

    /// <summary>the game being played right now, or null when there's none</summary>
    public static string? CurrentGameName => (Current as App)?.games?.Current?.DisplayName;

    /// <summary>The window picked in Settings, for re-pinning the game when the settings are saved.</summary>
    public static nint PickedWindow { get; set; }

    /// <summary>
    /// Callers include hotkeys, the tray, automatic clippers and queued presses; auto is the tag of
    /// an automatic clip and null for a manual one.
    /// </summary>
    async Task SaveClipAsync(string? auto = null, int? length = null, int dropEnd = 0)
    {
        if (recorder is not { IsRunning: true })
        {
            // Automatic clips while nothing records are dropped silently; manual ones are told
            // why.
            if (auto != null) return;   // an automatic clip while not recording is not worth reporting
            // OffOnlyGames repeats the condition under which ShouldRecord refuses: games only, no
            // active card and no game running.
            var (why, cardLost) = SaveCheck.WhyNotRecording(new SaveCheck.State(
                RecordingOff: settings.RecordingMode == "off",
                PausedByUser: pausedByUser,
                OffOnlyGames: settings.RecordOnlyGames && !CardActive && games?.Current == null,
                CardWaiting: cardWaiting,
                StartError: lastStartError));
            var (title, text) = SaveCheck.Message(why, cardLost, ResumeHint());
            log.Write($"save asked for while not recording: {why}");
            Feedback.Play(Cue.Error, settings);
            Feedback.Overlay(title, text, settings, true);
            return;
        }
        // One at a time. A second call while this is working is recorded (to be saved after) rather
        // than run too - two ffmpeg writes into the same file corrupt it.
        if (saving)
        {
            // At most three wait; more presses in the meantime are dropped.
            if (pendingSaves.Count < 3) pendingSaves.Enqueue((auto, length, dropEnd, DateTime.UtcNow));
            // A queued press still plays the saved cue; at most three presses wait, and later ones
            // are dropped.
            if (auto == null || auto == "Voice" || settings.AutoClipSounds) Feedback.Play(Cue.ClipSaved, settings);
            if (auto == null) Feedback.Overlay(Loc.T("app.saving.after.the.clip.before.it"), Loc.T("app.it.ends.at.the.moment.you"), settings);
            return;
        }
        // Set and cleared only on the dispatcher, so a call arriving while a save is underway
        // takes the queue branch above.
        saving = true;
        // An update restart waits for this.
        using var busy = UpdateGuard.Busy("a clip being saved");
        try
        {
            // Manual and voice clips always play the cue; other automatic clips only when
            // AutoClipSounds is on.
            if (auto == null || auto == "Voice" || settings.AutoClipSounds) Feedback.Play(Cue.ClipSaved, settings);
            await SaveOneClipAsync(auto, length, dropEnd);

            // Then the ones asked for meanwhile, in order, each stretched by how late it runs - only while still recording.
            while (pendingSaves.TryDequeue(out var q) && recorder?.IsRunning == true)
            {
                // Example: pressed 3.8 s before its turn gives late = 4. With a 30 s buffer it
                // saves 34 s and drops 4 s from the end, so the clip still ends at the moment
                // asked.
                var late = (int)Math.Ceiling((DateTime.UtcNow - q.Asked).TotalSeconds);
                await SaveOneClipAsync(q.Auto, q.Length, q.DropEnd, late);
            }
        }
        finally
        {
            saving = false;
            // Queued presses left when recording stopped mid-loop are dropped here, not kept for
            // the next save.
            pendingSaves.Clear();   // drop any that couldn't run
        }
    }

    /// <summary>One save.</summary>
    async Task SaveOneClipAsync(string? auto, int? length, int dropEnd, int late = 0)
    {
        if (recorder == null) return;
        try
        {
            // An explicit length wins; otherwise manual and voice clips use BufferSeconds and
            // other automatic clips use AutoClipSeconds.
            var seconds = length ?? (auto == null || auto == "Voice" ? settings.BufferSeconds : settings.AutoClipSeconds);
            // The stream's folder and album are read before the catch-up wait, so the clip is
            // filed with the stream as it was when asked.
            var streamFolder = Live.ClipFolder;
            var streamAlbum = Live.ClipAlbum;
            // If recording has fallen behind, give it time to catch up first.
            var wait = SaveCheck.CatchUpWait(recorder.LagSeconds);
            // When the recorder lags, the save waits as long as CatchUpWait says, so the clip
            // includes the moment asked for.
            if (wait > TimeSpan.Zero)
            {
                log.Write($"recording is {recorder.LagSeconds:0.0} s behind; waiting {wait.TotalSeconds:0} s before saving");
                await Task.Delay(wait);
            }
            var highlight = auto == null || auto == "Voice";
            // Fresh-after-save applies to automatic clips only when asked for.
            var freshWithOverlay = settings.FreshAfterSave && (highlight || settings.FreshAfterAutoClips);
            var saved = await recorder.SaveClipAsync(seconds + late, auto, dropEnd + late, streamFolder, freshWithOverlay);
            // Clips with camera footage wait in burnIns, where BurnInNextAsync runs the cloud step
            // after burning; other clips go to the cloud step now.
            if (settings.CameraBurnIn && CameraClips.Contains(saved))
                burnIns.Enqueue(saved);     // the camera is burnt in once no game is running
            else _ = FinishCloudClipAsync(saved);
            lastSaved = saved;
            // During a stream with an album, the album is created if needed and the clip added.
            if (streamAlbum != null) { Albums.Create(streamAlbum); Albums.Set(streamAlbum, saved, true); }
            Feedback.Overlay(auto == null ? Loc.T("app.clip.saved")
                : auto == "Voice" ? Loc.T("app.voice.clip.saved")
                : Loc.F("app.auto.clipped.0", auto),
                Path.GetFileNameWithoutExtension(saved), settings);
            main?.RefreshSoon();
            Live.ClipSaved(saved);
            RemoteClipSaved(saved);
            // The clip count for presence goes up only while a game is shown there.
            if (presenceGame != null) { presenceClips++; UpdatePresence(presenceGame); }
            WarnIfDiskLow(saved);
            _ = EnforceStorageLimitAsync();
        }
        catch (Exception ex)
        {
            log.Write("save failed: " + ex);
            // Classify chooses the message. A ClipNotSavedException supplies its own detail; a
            // write failure shows the exception message; other kinds use no detail.
            var why = SaveCheck.Classify(ex);
            var (title, text) = SaveCheck.Message(why,
                ex is ClipNotSavedException notSaved ? notSaved.Detail : why == NotSaved.WriteFailed ? ex.Message : null, ResumeHint());
            Feedback.Play(Cue.Error, settings);
            Feedback.Overlay(title, text, settings, true);
            tray.Notify(title, text, System.Windows.Forms.ToolTipIcon.Error);
        }
    }

    async Task ToggleSessionAsync()
    {
        // Without a running recorder, both start and stop are refused with a resume hint.
        if (recorder is not { IsRunning: true })
        {
            Feedback.Play(Cue.Error, settings);
            Feedback.Overlay(Loc.T("app.not.recording"), ResumeHint(), settings, true);
            return;
        }
        if (recorder.SessionActive)
        {
            // The bookmark count is read before stopping, so the overlay names it; e.g. 1 gives "1
            // bookmark" and 3 gives "3 bookmarks".
            var bookmarks = recorder.BookmarkCount;
            Feedback.Play(Cue.RecordingOff, settings);
            Feedback.Overlay(Loc.T("app.session.stopped.saving"),
                bookmarks > 0 ? $"{bookmarks} bookmark{(bookmarks == 1 ? "" : "s")}" : null, settings);
            await recorder.StopSessionAsync();
        }
        else
        {
            recorder.StartSession();
            Feedback.Play(Cue.RecordingOn, settings);
            Feedback.Overlay(Loc.F("app.session.recording.0", recorder.Target.Label),
                Loc.F("app.0.bookmarks.a.moment.1.stops", settings.BookmarkHotkey, settings.SessionHotkey), settings);
            // Checks free space on the clips folder's drive, since a long recording can fill it.
            WarnIfDiskLow(settings.ClipsFolder);
        }
        tray?.SetSession(recorder.SessionActive);
        SetStatus(recorder.IsRunning, recorder.Target.Label);
    }

    /// <summary>Pauses or resumes the long recording.</summary>
    void ToggleSessionPause()
    {
        // Pausing needs an active long recording; otherwise the overlay names the hotkey that
        // starts one.
        if (recorder is not { SessionActive: true })
        {
            Feedback.Play(Cue.Error, settings);
            Feedback.Overlay(Loc.T("app.no.long.recording"), Loc.F("app.0.starts.one", settings.SessionHotkey), settings, true);
            return;
        }
        if (recorder.SessionPaused)
        {
            recorder.ResumeSession();
            Feedback.Play(Cue.RecordingOn, settings);
            var length = recorder.SessionLength;
            // Example: 75 s so far gives the arguments 1 and 15, shown as minutes and seconds.
            Feedback.Overlay(Loc.T("app.recording.resumed"), Loc.F("app.0.1.00.so.far", (int)length.TotalMinutes, length.Seconds), settings);
        }
        else
        {
            recorder.PauseSession();
            Feedback.Play(Cue.RecordingOff, settings);
            Feedback.Overlay(Loc.T("app.recording.paused"), Loc.F("app.0.resumes.clips.still.work", settings.SessionPauseHotkey), settings);
        }
    }

    void AddBookmark() => AddBookmark(null);

    /// <summary>A bookmark during a long recording, a clip otherwise.</summary>
    void AddBookmark(int? length)
    {
        // AddBookmark on the recorder returns true only when it added a bookmark; otherwise a clip
        // is saved with the given length, or the default length when null.
        if (recorder?.AddBookmark() == true)
        {
            Feedback.Play(Cue.Screenshot, settings);
            Feedback.Overlay(Loc.F("app.bookmark.0", recorder.BookmarkCount), Loc.T("app.added.to.this.session"), settings);
            return;
        }
        _ = SaveClipAsync(null, length);
    }

    /// <summary>Records the window in front, and remembers it if a particular one was chosen.</summary>
    async Task SwitchToForegroundAsync()
    {
        // Nothing in front to take gives an error cue and a hint.
        var game = games?.TakeForeground();
        if (game == null)
        {
            Feedback.Play(Cue.Error, settings);
            Feedback.Overlay(Loc.T("app.nothing.to.switch.to"), Loc.T("app.bring.the.game.to.the.front"), settings, true);
            return;
        }
        // The chosen window is replaced only when one was already set and differs; an empty
        // RecordWindow stays empty.
        if (settings.RecordWindow.Length > 0 && !settings.RecordWindow.Equals(game.ExeName, StringComparison.OrdinalIgnoreCase))
        {
            var updated = settings.Clone();
            updated.RecordWindow = game.ExeName;
            updated.RecordWindowName = game.DisplayName;
            settings = updated;
            settings.Save();
            main?.Refresh();
        }
        if (recorder == null) return;
        // The foreground game is targeted directly, not through CurrentTarget, so it is recorded
        // whatever the capture mode says.
        await recorder.SetTargetAsync(CaptureTarget.ForGame(game, settings.MonitorIndex));
        if (!recorder.WantsToRun) await StartRecordingAsync();
        Feedback.Play(Cue.RecordingOn, settings);
        Feedback.Overlay(Loc.F("app.recording.0", game.DisplayName),
            Loc.F("app.0.saves.the.last.1.s", settings.Hotkey, settings.BufferSeconds), settings);
    }

    /// <summary>
    /// Names the toggle hotkey when one is set, otherwise points to the recording button.
    /// </summary>
    string ResumeHint() => settings.ToggleRecordingHotkey.Length > 0
        ? Loc.F("app.press.0.to.resume", settings.ToggleRecordingHotkey)
        : Loc.T("app.resume.from.the.recording.button.in");

    /// <summary>Keeps the library under its size limit by recycling the oldest clips - or, in a cloud folder, freeing their local copies.</summary>
    async Task EnforceStorageLimitAsync()
    {
        // A limit of zero or less, or auto-delete off, turns the pass off.
        if (settings.StorageLimitGb <= 0 || !settings.AutoDeleteOldest) return;
        await storageLimitPass.WaitAsync();
        try
        {
            // Gigabytes to bytes: a limit of 2 gives 2147483648.
            var limit = settings.StorageLimitGb * 1073741824L;
            // The settings are captured once, so the background scan uses one consistent set.
            var current = settings;
            // The scan runs off the UI thread; online-only cloud files count as 0 bytes, and each
            // candidate carries its favorite flag, its own-clips test and the draft paths for
            // Pick.
            var picked = await Task.Run(() =>
            {
                SavedClips.Mine.SeedOnce(current.ClipsFolder);
                return StorageLimit.Pick(ClipLibrary.Scan(current)
                        .Select(c => new StorageLimit.Candidate(c.FilePath, CloudFolders.IsOnlineOnly(c.FilePath) ? 0L : c.SizeBytes,
                            c.Created, Favorites.Contains(c.FilePath)))
                        .ToList(),
                    limit, current.ClipsFolder, SavedClips.Mine.Contains, EditProject.PathsInDrafts());
            });
            // In a cloud folder, local copies of clips with local size are freed instead of
            // recycling the clips; elsewhere clips are recycled and their thumbnails and records
            // removed.
            var cloud = CloudFolders.Holding(current.ClipsFolder) != null;
            foreach (var clip in picked)
            {
                if (cloud)
                {
                    if (clip.Size > 0 && CloudFolders.FreeLocalCopy(clip.Path))
                        log.Write("storage limit: freed the local copy of " + clip.Path);
                }
                else if (await Task.Run(() => SafeDelete.RecycleOrSkip(clip.Path, log.Write)))
                {
                    Thumbnails.Delete(clip.Path);
                    SavedClips.Mine.Removed(clip.Path);
                    log.Write("storage limit: recycled " + clip.Path);
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            log.Write("storage limit: " + ex.Message);
        }
        finally
        {
            storageLimitPass.Release();
        }
    }

    void WarnIfDiskLow(string path)
    {
        try
        {
            // Checks the drive that holds the path. A path with no root makes DriveInfo throw,
            // which the catch below turns into no warning.
            var drive = new DriveInfo(Path.GetPathRoot(path)!);
            var freeGb = drive.AvailableFreeSpace / 1073741824.0;
            // lowDisk decides the level from free space and time; Low raises a tray notice only,
            // Critical adds the error cue and an overlay.
            switch (lowDisk.Check(drive.AvailableFreeSpace, DateTime.UtcNow))
            {
                case LowDiskWarning.Level.Low:
                    tray.Notify(Loc.T("app.disk.getting.full"), Loc.F("app.0.0.gb.left.on.1", freeGb, drive.Name), System.Windows.Forms.ToolTipIcon.Info);
                    break;
                case LowDiskWarning.Level.Critical:
                    Feedback.Play(Cue.Error, settings);
                    Feedback.Overlay(Loc.T("app.disk.almost.full"), Loc.F("app.0.0.0.gb.left.on", freeGb, drive.Name), settings, true);
                    tray.Notify(Loc.T("app.disk.almost.full"), Loc.F("app.only.0.0.0.gb.left", freeGb, drive.Name), System.Windows.Forms.ToolTipIcon.Warning);
                    break;
            }
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException)
        {
            // no drive to check - nothing to warn about
        }
    }

    /// <summary>
    /// Returns success, so the phone remote can reply with the right message.
    /// </summary>
    async Task<bool> TakeScreenshotAsync()
    {
        if (recorder == null) return false;
        try
        {
            Feedback.Play(Cue.Screenshot, settings);
            var shot = await recorder.TakeScreenshotAsync();
            lastSaved = shot;
            // "Copied" is said only when copying is on and the copy worked.
            Feedback.Overlay(settings.CopyScreenshots && FileShareOut.CopyFile(shot) ? Loc.T("app.screenshot.saved.and.copied") : Loc.T("app.screenshot.saved"),
                Path.GetFileNameWithoutExtension(shot), settings);
            main?.RefreshSoon();
            return true;
        }
        catch (Exception ex)
        {
            log.Write("screenshot failed: " + ex);
            Feedback.Overlay(Loc.T("app.couldn.t.take.screenshot"), ex.Message, settings, true);
            return false;
        }
    }

    async Task OfferPs5ImportAsync(string drive, List<ImportItem> items)
    {
        var clips = items.Count(i => !i.Image);
        var shots = items.Count - clips;
        // Example: three clips and one screenshot read "3 clips and 1 screenshot"; an empty part
        // is left out.
        var what = string.Join(" and ", new[]
        {
            clips > 0 ? $"{clips} clip{(clips == 1 ? "" : "s")}" : null,
            shots > 0 ? $"{shots} screenshot{(shots == 1 ? "" : "s")}" : null,
        }.Where(x => x != null));
        // The trailing backslash is trimmed from the drive name shown.
        if (Dialogs.Show(Loc.F("app.your.ps5.drive.0.has.1", drive.TrimEnd('\\'), what), Loc.T("app.import.ps5.captures"),
                MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
        await ImportItemsAsync(items, "PS5");
    }

    public static Task ImportConsoleAsync(IReadOnlyList<ImportItem> items, string console) => ((App)Current).ImportItemsAsync(items, console);

    async Task ImportItemsAsync(IReadOnlyList<ImportItem> items, string console)
    {
        // A second import while one runs is refused, not queued.
        if (importing)
        {
            Feedback.Overlay(Loc.T("app.already.importing"), Loc.T("app.wait.for.the.current.import.to"), settings);
            return;
        }
        importing = true;
        var imported = 0;
        var failed = 0;
        try
        {
            // Each item is imported on its own, so a failed copy is counted and logged and the
            // rest go on.
            for (var i = 0; i < items.Count; i++)
            {
                Feedback.Overlay(Loc.F("app.importing.0.captures", console), Loc.F("app.0.of.1.2", i + 1, items.Count, items[i].Game), settings);
                try
                {
                    // Settings are read per item, so a save during a long import applies to the
                    // items still to come.
                    var current = settings;
                    var item = items[i];
                    await Task.Run(() => ConsoleImport.ImportAsync(item, current, ffmpegPath, default));
                    imported++;
                    // The library refreshes every five items and once more at the end.
                    if (imported % 5 == 0) main?.RefreshSoon();
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
                {
                    failed++;
                    log.Write("import: couldn't import " + items[i].Source + ": " + ex.Message);
                }
            }
        }
        finally
        {
            importing = false;
        }
        main?.RefreshSoon();
        var summary = $"{imported} imported" + (failed > 0 ? $", {failed} couldn't be copied (details in pov.log)" : "");
        // The overlay is marked as a problem only when every item failed; an empty list reports "0
        // imported".
        Feedback.Overlay(Loc.F("app.0.import.finished", console), summary, settings, failed > 0 && imported == 0);
        tray?.Notify(Loc.F("app.0.import.finished", console), summary,
            failed > 0 ? System.Windows.Forms.ToolTipIcon.Warning : System.Windows.Forms.ToolTipIcon.Info);
    }

    /// <summary>A button pressed on the phone remote, and what to tell the phone.</summary>
    async Task<(bool, string)> RemotePressAsync(string action)
    {
        // Every button needs a running recorder; the tuple is (done, message for the phone).
        if (recorder is not { IsRunning: true }) return (false, Loc.T("app.pov.isn.t.recording.right.now"));
        switch (action)
        {
            case "clip":
                // During a long recording, the clip button adds a bookmark, as the hotkey does.
                if (recorder.SessionActive)
                {
                    AddBookmark();
                    return (true, Loc.F("app.bookmark.0.added", recorder.BookmarkCount));
                }
                _ = SaveClipAsync();
                return (true, Loc.F("app.saving.the.last.0.seconds", settings.BufferSeconds));
            case "screenshot":
                if (!settings.ScreenshotsEnabled) return (false, Loc.T("app.screenshots.are.turned.off.in.pov"));
                return await TakeScreenshotAsync()
                    ? (true, Loc.T("app.screenshot.saved"))
                    : (false, Loc.T("app.couldn.t.take.the.screenshot"));
            case "session":
            {
                // The state before the toggle decides the reply; a start that didn't take reports
                // failure.
                var was = recorder.SessionActive;
                await ToggleSessionAsync();
                if (was) return (true, Loc.T("app.long.recording.stopped.saving.it"));
                return recorder.SessionActive
                    ? (true, Loc.T("app.long.recording.started"))
                    : (false, Loc.T("app.couldn.t.start.the.long.recording"));
            }
            default:
                return (false, Loc.T("app.pov.doesn.t.know.that.button"));
        }
    }

    void UpdateRemote(bool recording, string? what)
    {
        // Nothing is sent while the phone remote is off.
        if (!PhoneRemote.Enabled) return;
        var session = recorder?.SessionActive == true;
        // The session start time is set the first time a session is seen and cleared when there's
        // none, so the phone's timer counts from when it first saw the session.
        if (session && remoteSessionSince == default) remoteSessionSince = DateTime.UtcNow;
        if (!session) remoteSessionSince = default;
        // The label is sent only while recording, and the time in round-trip ("o") format.
        PhoneRemote.Update(new RemoteState(recording, recording ? what ?? "" : "", session,
            session ? remoteSessionSince.ToString("o") : "", settings.ScreenshotsEnabled, remoteClips.ToArray()));
    }

    async Task ApplyCameraAsync()
    {
        try
        {
            // With the camera off or no ffmpeg, any running camera is stopped and nothing is
            // started.
            if (!settings.CameraEnabled || ffmpegPath == null)
            {
                await StopCameraAsync();
                return;
            }
            var key = settings.CameraKey + "|" + settings.KeepSeconds;
            // The key joins the camera settings and KeepSeconds. The same key only updates the
            // delay; any other change restarts the camera.
            if (camera != null && key == cameraKey)
            {
                camera.DelayMs = settings.CameraDelayMs;   // the delay changes without a restart
                return;
            }
            await StopCameraAsync();
            var ff = ffmpegPath;
            // An empty CameraDevice means the default device chosen from the list, given the
            // capture card device.
            var device = settings.CameraDevice.Length > 0
                ? settings.CameraDevice
                : CameraMath.DefaultDevice(await CaptureDevices.ListAsync(ff), settings.CaptureDevice);
            if (device == null)
            {
                log.Write("camera: no camera found");
                cameraProblem = "POV can't find a camera. Check it's plugged in.";
                return;
            }
            // A saved mode is used when it parses, otherwise one is picked from the device's
            // modes; a null mode leaves the device's own.
            var mode = CaptureDevices.Mode.Parse(settings.CameraMode) ?? CameraMath.PickCameraMode(await CaptureDevices.ModesAsync(ff, device));
            log.Write("camera: " + device + " " + (mode?.Label ?? "(its own mode)"));
            cameraProblem = null;
            var started = new CameraRecorder(ff, () => CaptureDevices.InputArgs(device, mode), settings.KeepSeconds, log.Write)
            {
                Orientation = CameraMath.Orientation(settings.CameraRotation, settings.CameraMirror),
                DelayMs = settings.CameraDelayMs,
            };
            // The tray's camera mark follows the recorder's on state through the dispatcher.
            started.StateChanged += () => Dispatcher.BeginInvoke(() => tray.SetCamera(camera?.IsOn == true));
            camera = started;
            cameraKey = key;
            // Sync runs at once, so the camera starts now if recording is already on.
            SyncCamera();
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or Win32Exception)
        {
            log.Write("camera: " + ex.Message);
        }
    }

    async Task StopCameraAsync()
    {
        var old = camera;
        // The fields and the main recorder's reference are cleared before awaiting the stop, so
        // other code sees no camera at once.
        camera = null;
        cameraKey = null;
        if (recorder != null) recorder.Camera = null;
        tray.SetCamera(false);
        if (old == null) return;
        await old.StopAsync();
        old.Dispose();
    }

    /// <summary>In a cloud folder, keeps only the online copy once the thumbnail and length are known.</summary>
    async Task FinishCloudClipAsync(string path)
    {
        // Works only with freeing on, ffmpeg found and the clip inside a cloud folder; thumbnail
        // and duration are read from the local file before its copy is freed.
        if (!settings.CloudFreeLocalCopies || ffmpegPath == null || CloudFolders.Holding(path) == null) return;
        await Thumbnails.GetAsync(ffmpegPath, path);
        await ClipLibrary.DurationAsync(ffmpegPath, path);
        if (CloudFolders.FreeLocalCopy(path))
            log.Write("cloud: the local copy of " + Path.GetFileName(path) + " is freed after upload");
    }

    /// <summary>Burns the camera into the next waiting clip, one at a time and never while a game is recorded.</summary>
    async Task BurnInNextAsync()
    {
        // One burn-in at a time, and none while a game is recorded; SyncCamera calls this every
        // two seconds, so waiting clips follow later.
        if (burning || burnIns.Count == 0 || ffmpegPath == null || recorder?.Target.Game != null) return;
        burning = true;
        var path = burnIns.Dequeue();
        try
        {
            // A clip deleted while waiting is dropped from the queue.
            if (!File.Exists(path)) return;
            var problem = await CameraClips.BurnInAsync(ffmpegPath, path, settings, recorder?.Encoder);
            log.Write(problem == null ? "camera burned into " + path : "couldn't burn the camera into " + path + ": " + problem);
            _ = FinishCloudClipAsync(path);
            if (problem == null) main?.RefreshSoon();
        }
        finally
        {
            burning = false;
        }
    }

    /// <summary>The camera runs while the recorder does.</summary>
    void SyncCamera()
    {
        _ = BurnInNextAsync();
        var cam = camera;
        // The main recorder is handed the current camera, or null once it's gone.
        if (recorder != null) recorder.Camera = cam;
        if (cam == null) return;
        var recording = recorder?.IsRunning == true;
        // The camera starts and stops with the main recorder.
        if (recording && !cam.Running) cam.Start();
        else if (!recording && cam.Running) _ = cam.StopAsync();
    }

    /// <summary>
    /// A preview only while the camera is on; otherwise the result is null.
    /// </summary>
    public static Task<string?> CameraPreviewAsync(string file) =>
        Current is App { camera: { IsOn: true } cam } ? cam.PreviewAsync(file) : Task.FromResult<string?>(null);

    /// <summary>What the camera is doing, for the status line - null when there's no camera.</summary>
    public static string? CameraLine
    {
        get
        {
            // The camera's own state comes first; without a camera, the problem from its last
            // setup is shown, or nothing.
            if (Current is not App app) return null;
            if (app.camera is { } cam)
            {
                if (cam.IsOn) return Loc.T("app.camera.on.recorded.on.its.own");
                return cam.Problem != null ? Loc.F("app.camera.problem", cam.Problem) : Loc.T("app.camera.starting");
            }
            return app.cameraProblem != null ? Loc.F("app.camera.problem", app.cameraProblem) : null;
        }
    }

    /// <summary>After a crash, rescues the replay that was in the buffer and offers it from the tray.</summary>
    async Task RecoverReplayAsync()
    {
        // The tray hooks are attached before recovery, so replays pending from an earlier run can
        // be saved or discarded even if this recovery fails.
        tray.RecoveredCount = () => ReplayRecovery.Pending().Count;
        tray.SaveRecoveredRequested += SaveRecovered;
        tray.DiscardRecoveredRequested += DiscardRecovered;
        try
        {
            ReplayRecovery.DiscardOld(log.Write);
            var journal = ReplayRecovery.DirtyJournal();
            // Recovery needs a dirty journal and a located ffmpeg.
            if (journal != null && Ffmpeg.Locate(settings) is { } ff)
            {
                log.Write("POV didn't close cleanly last time: recovering the replay from " + journal);
                // At least 60 s is kept: KeepSeconds 30 gives 60, and 90 gives 90.
                var keep = TimeSpan.FromSeconds(Math.Max(settings.KeepSeconds, 60));
                var result = await ReplayRecovery.RecoverAsync(ff, journal, ReplayRecovery.PendingFolder, keep, log.Write, true);
                if (result.File == null) log.Write("replay recovery: " + result.Problem);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            log.Write("replay recovery: " + ex.Message);
        }
        var pending = ReplayRecovery.Pending();
        if (pending.Count == 0) return;
        // The notice gives the length of the newest pending replay.
        var length = await RecoveredLengthAsync(pending[^1]);
        tray.NotifyWithAction(Loc.T("app.pov.closed.unexpectedly"), Loc.F("app.it.was.holding.0.of.gameplay", length), SaveRecovered);
    }

    /// <summary>How long a recovered replay runs, as shown ("1:05"); "a few seconds" when it can't be read.</summary>
    async Task<string> RecoveredLengthAsync(string file)
    {
        // Called at startup, possibly before ffmpegPath is set.
        var ff = ffmpegPath ?? Ffmpeg.Locate(settings);
        // No ffmpeg, an unreadable probe or a zero length all give "a few seconds".
        var seconds = ff == null ? null : await ClipLibrary.ProbeSecondsAsync(ff, file);
        return seconds is double s && s > 0 ? ClipLibrary.FormatTime(s) : Loc.T("app.a.few.seconds");
    }

    void SaveRecovered()
    {
        foreach (var file in ReplayRecovery.Pending())
        {
            try
            {
                Directory.CreateDirectory(settings.ClipsFolder);
                var target = Path.Combine(settings.ClipsFolder, Path.GetFileName(file));
                // Name clashes get a number: "x.mp4", then "x (2).mp4", "x (3).mp4".
                for (var n = 2; File.Exists(target); n++)
                    target = Path.Combine(settings.ClipsFolder, $"{Path.GetFileNameWithoutExtension(file)} ({n}).mp4");
                FileRetry.Move(file, target);
                SavedClips.Mine.Add(target);
                lastSaved = target;
                log.Write("recovered replay saved: " + target);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                log.Write("couldn't save the recovered replay: " + ex.Message);
                tray.Notify(Loc.T("app.couldn.t.save.the.recovered.replay"), ex.Message, System.Windows.Forms.ToolTipIcon.Warning);
                // Stops at the first failure; the remaining replays stay pending for a later try.
                return;
            }
        }
        main?.RefreshSoon();
        tray.Notify(Loc.T("app.recovered.replay.saved"), Loc.T("app.it.s.in.your.clip.library"), System.Windows.Forms.ToolTipIcon.Info);
    }

    void DiscardRecovered()
    {
        foreach (var file in ReplayRecovery.Pending())
        {
            // Each file is recycled or skipped; only recycled ones are logged.
            if (SafeDelete.RecycleOrSkip(file, log.Write))
                log.Write("recovered replay discarded (Recycle Bin): " + file);
        }
    }

    /// <summary>The phone shows the last six clips.</summary>
    void RemoteClipSaved(string path)
    {
        remoteClips.Insert(0, new RemoteClip(Path.GetFileNameWithoutExtension(path), DateTime.UtcNow.ToString("o")));
        // Newest first, trimmed to six; then the phone is sent the new list.
        if (remoteClips.Count > 6) remoteClips.RemoveRange(6, remoteClips.Count - 6);
        UpdateRemote(recorder?.IsRunning == true, recorder?.Target.Label);
    }

    void SetStatus(bool recording, string? what = null, string? encoder = null)
    {
        tray?.SetRecording(recording, what, encoder);
        UpdateRemote(recording, what);
        main?.SetStatus(recording, what, recorder?.SessionActive == true);
        // Only a real game label reaches presence; null, "Desktop" and "waiting for a game" clear
        // it.
        var playing = recording && what is not (null or "Desktop" or "waiting for a game");
        UpdatePresence(playing ? what : null);
    }

    void UpdatePresence(string? game)
    {
        if (presence == null) return;
        // A new game, or none, resets the start time and the clip count.
        if (game != presenceGame)
        {
            presenceGame = game;
            presenceSince = DateTime.Now;
            presenceClips = 0;
        }
        presence.Update(game, recorder?.SessionActive == true, presenceClips, presenceSince);
    }
}
