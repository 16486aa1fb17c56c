/*
 * Builds the Recorder settings page as five cards: replay buffer, recording mode, game switching,
 * screenshots and game detection. The replay buffer card estimates disk and memory needs from the
 * kept length, the effective bitrate and the audio track count. It passes these estimates, the
 * storage and drive preferences and the fixed drives to `ReplayStore.Choose`, whose result drives
 * the storage description. Controls write into `draft`, and those that change which rows or text
 * appear ask for the page to be drawn again.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace POV;

public sealed partial class SettingsView
{
    private void RecorderSettings(StackPanel page)
    {
        Header(page, "\uE768", Loc.T("settings.recorder.settings"),
            Loc.T("settings.determine.how.you.want.pov.to"), learnMore: true);

        var recorder = Card(page, Loc.T("settings.replay.buffer"));

        // When the longest kept length exceeds the hotkey's clip length, a reminder naming that
        // length is added to the clip-length description; otherwise the reminder is empty.
        var keep = draft.KeepSeconds;
        string newHotkeyReminder = keep > draft.BufferSeconds
            ? Loc.F("settings.your.longest.clip.hotkey.is.0", ShortLength(keep), ShortLength(keep))
            : "";
        // The dropdown is given `rerender: true` because the reminder and the size estimates below
        // are computed from draft values only when the page is built.
        Row(recorder, Loc.T("settings.clip.length"),
            Loc.F("settings.how.much.your.clip.hotkey.0", draft.Hotkey, newHotkeyReminder),
            Dropdown(ClipLengths, draft.BufferSeconds, v => draft.BufferSeconds = v, 160, rerender: true));

        // Separate audio tracks count as four tracks and mixed audio as one; the track count
        // scales both the file estimate and the memory estimate.
        int tracks = draft.SeparateAudioTracks ? 4 : 1;
        long diskNeed = ReplayStore.FileBytes(keep, draft.EffectiveBitrateMbps, tracks);
        long ramNeed = ReplayStore.RamEstimate(keep, draft.EffectiveBitrateMbps, tracks);
        // Only fixed drives are kept, so they are the only drives `ReplayStore.Choose` can pick
        // and the drive dropdown can list.
        var fixedDrives = ReplayStore.Drives(draft.ClipsFolder)
            .Where(d => d.Fixed)
            .ToList();
        var choice = ReplayStore.Choose(
            draft.ReplayStorage, draft.ReplayDrive, fixedDrives,
            diskNeed, ramNeed, PcInfo.TotalMemoryBytes,
            file => ReplayStore.ExistingFile(file));

        // If the kept length is longer than this number of seconds, the memory line adds a note.
        // The note uses at least 15 seconds, so a computed 10 is shown as 15.
        int fitsInRam = ReplayStore.SecondsThatFitInRam(
            draft.EffectiveBitrateMbps, tracks, PcInfo.TotalMemoryBytes);
        string memoryLine = choice.OnDisk
            ? Loc.F("settings.uses.a.0.file.on.1", ReplayStore.Size(diskNeed), choice.Drive.TrimEnd('\\'))
            : Loc.F("settings.uses.up.to.0.of.memory", ReplayStore.Size(System.Math.Min(ramNeed, choice.RamCap)))
              + (keep > fitsInRam
                    ? Loc.F("settings.memory.can.hold.about.0.on", ShortLength(System.Math.Max(15, fitsInRam)))
                    : "");

        Row(recorder, Loc.T("settings.keep.the.replay.in"),
            Loc.T("settings.disk.frees.up.memory.clips.are") + memoryLine
            + (choice.Reason != null ? " " + choice.Reason + "." : ""),
            Dropdown(new[]
            {
                (Loc.T("settings.automatic.recommended"), "auto"),
                (Loc.T("settings.memory.ram"), "ram"),
                (Loc.T("settings.disk"), "disk"),
            }, draft.ReplayStorage, v => draft.ReplayStorage = v, 200, rerender: true));

        // The drive row is hidden when memory is forced, because no file is written in that mode.
        if (draft.ReplayStorage != "ram")
        {
            // "Automatic" comes first, followed by one entry per fixed drive using its label as
            // the text and its root as the value.
            var drives = new List<(string Label, string Value)>
            {
                (Loc.T("settings.automatic"), "")
            };
            drives.AddRange(fixedDrives.Select(d => (d.Label, d.Root)));

            // The saved drive is matched case-insensitively. If nothing matches, `picked` is null
            // and the generic hint is shown; the hard-drive hint appears only for a matched drive
            // whose `Ssd` flag is false.
            var picked = fixedDrives.FirstOrDefault(d =>
                d.Root.Equals(draft.ReplayDrive, System.StringComparison.OrdinalIgnoreCase));

            Row(recorder, Loc.T("settings.drive"),
                picked is { Ssd: false }
                ? Loc.T("settings.a.hard.drive.works.but.a")
                : Loc.T("settings.where.the.replay.file.goes"),
                Dropdown(drives, draft.ReplayDrive, v => draft.ReplayDrive = v, 240, rerender: true));
        }

        // This switch redraws the page itself, because the follow-up switch below exists only
        // while it is on.
        Row(recorder, Loc.T("settings.start.fresh.after.each.save"),
            Loc.T("settings.start.over.after.each.save.so"),
            Switch(draft.FreshAfterSave, v => { draft.FreshAfterSave = v; Render(); }, peer: true));
        
        if (draft.FreshAfterSave)
        {
            Row(recorder, Loc.T("settings.also.after.automatic.clips"),
                Loc.T("settings.gunfights.and.game.events.start.the"),
                Switch(draft.FreshAfterAutoClips, v => draft.FreshAfterAutoClips = v, peer: true));
        }

        var modeCard = Card(page, Loc.T("settings.recording.mode"));

        (string Key, string Title, string Description)[] options =
        [
            ("manual", Loc.T("settings.manual.capture"), Loc.T("settings.use.hotkeys.to.capture.clips.and")),
            ("session", Loc.T("settings.automatically.record.entire.game.session"), Loc.T("settings.pov.will.begin.a.recording.as")),
            ("off", Loc.T("settings.recording.off"), Loc.T("settings.this.will.turn.off.all.recording")),
        ];

        var modeChoices = new StackPanel { Margin = new Thickness(0, 16, 0, 12) };
        foreach (var (value, title, description) in options)
        {
            var option = new RadioButton
            {
                Style = St("Radio"),
                GroupName = "mode",
                IsChecked = draft.RecordingMode == value,
                Margin = new Thickness(0, 0, 0, 16),
                Content = new StackPanel
                {
                    Children =
                    {
                        Ui.Text(title, 15, "Text", FontWeights.SemiBold),
                        Ui.Text(description, 13, "TextSecondary", wrap: true)
                    }
                }
            };

            // Only `Checked` is handled. The shared "mode" group unchecks the other options, so
            // the newly checked option alone writes the mode and marks the draft changed.
            option.Checked += (_, _) => { draft.RecordingMode = value; Changed(); };
            modeChoices.Children.Add(option);
        }

        modeCard.Children.Add(modeChoices);

        var gameSwitching = Card(page, Loc.T("settings.game.switching"));

        // The switch reflects whether any hotkey is set. Turning it on restores "F10" and turning
        // it off clears the key.
        Row(gameSwitching, Loc.T("settings.game.switch.hotkey"),
            Loc.T("settings.customize.the.hotkey.for.switching.between"),
            HotkeyControls(KeyBox(draft.SwitchGameHotkey,
                                 v => draft.SwitchGameHotkey = v),
                           Switch(draft.SwitchGameHotkey.Length > 0,
                                  v => draft.SwitchGameHotkey = v ? "F10" : "", peer: true)));

        // The switch maps on to "game" and off to "monitor", so any other saved capture mode shows
        // as off.
        Row(gameSwitching, Loc.T("settings.automatic.game.switching"),
            Loc.T("settings.when.playing.multiple.games.pov.will"),
            Switch(draft.CaptureMode == "game", v => draft.CaptureMode = v ? "game" : "monitor", peer: true));


        var screenshots = Card(page, Loc.T("settings.screenshots"));
        Row(screenshots, Loc.T("settings.enable.screenshots"),
            Loc.T("settings.enable.capturing.screenshots.with.your.configured"),
            Switch(draft.ScreenshotsEnabled, v => draft.ScreenshotsEnabled = v, peer: true
            ));


        var gameDetection = Card(page, Loc.T("settings.game.detection"));
        Row(gameDetection, Loc.T("settings.only.record.games"),
            Loc.T("settings.record.nothing.until.a.game.is"),
            Switch(draft.RecordOnlyGames, v => draft.RecordOnlyGames = v, peer: true));
    }
}
