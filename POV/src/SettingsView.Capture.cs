/*
 * Builds three settings pages: screen recording, console recording (capture card, phone remote,
 * console import) and custom game lists. Each control writes straight into the shared `draft`
 * object, and some controls ask for a rerender so that rows depending on that choice appear or
 * vanish. The console page first adds placeholder rows, then `FillCaptureCardAsync` replaces their
 * content once ffmpeg has listed the card and its modes. The phone remote card subscribes to
 * `PhoneRemote.Changed` and runs a one-second timer. Both detach once that card is no longer
 * loaded, and the class field `shownState` stops repeated refreshes from rebuilding the card.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace POV;

/// <summary>Settings, Medal-style: a category rail on the left, one focused page at a time.</summary>
public sealed partial class SettingsView : UserControl
{
    // Page per category - the same index the left rail uses.
    private void ScreenRecording(StackPanel page)
    {
        Header(page, "\uE7F4", Loc.T("settings.screen.recording"), Loc.T("settings.record.your.desktop.and.apps.when"),
  true);

        var rec = Card(page, Loc.T("settings.screen.recording"), null);
        // Each dropdown value is the index into `AllScreens`. For example, the second screen at
        // 1920×1080 gets i = 1, so its label is the "display 2" text plus " — 1920×1080", with the
        // main-display suffix only when it is the primary screen.
        var screens = System.Windows.Forms.Screen.AllScreens;
        Row(rec, Loc.T("settings.monitor"), Loc.T("settings.the.display.recorded.when.no.game"),
       Dropdown(
               screens.Select((s, i) => ((Loc.F("main.display.0", i + 1) + ($" — {s.Bounds.Width}×{s.Bounds.Height}"
               + (s.Primary ? Loc.T("main.main") : ""))), i)), draft.MonitorIndex, v => draft.MonitorIndex =
               v, 300),
               null);
        Row(rec, Loc.T("settings.show.cursor"), Loc.T("settings.include.your.mouse.cursor.in.recordings"), Switch(draft.ShowCursor, v => draft.ShowCursor =
               v),
               null);
        // The values are "game" and "monitor".
        Row(rec, Loc.T("settings.capture"), Loc.T("settings.record.just.the.game.window.when"), Dropdown(
             [(Loc.T("settings.game.window"), "game"), (Loc.T("settings.whole.monitor"), "monitor")
            ], draft.CaptureMode, v => {
                draft.CaptureMode = v;
                // Whole-monitor capture drops any pinned app, so a stale window choice is not
                // saved alongside monitor mode.
                if (v == "monitor")
                    draft.RecordWindow = draft.RecordWindowName = "";
            }, 220),
               null);
        // Taken once per render. The dropdown callbacks below look up display names and window
        // handles in this same snapshot.
        var open = GameDetector.OpenApps();
        // The empty value means automatic game detection, and the code below treats an empty
        // `RecordWindow` as "no app chosen".
        List<(string, string)> choices = [(Loc.T("settings.automatic.detect.games"), "")];
        // A saved app that is not running, matched case-insensitively by exe name, is still
        // offered under its stored name plus " (not open)". This lets the dropdown show the saved
        // value instead of an unmatched blank.
        if (draft.RecordWindow.Length > 0 && !open.Any(a => a.ExeName.Equals(draft.RecordWindow,
   StringComparison.OrdinalIgnoreCase)))
            choices.Add((draft.RecordWindowName + " (not open)", draft.RecordWindow));
        choices.AddRange(open.Select(a => (a.DisplayName, a.ExeName)));
        Row(rec, Loc.T("settings.record.chosen.apps"), Loc.T("settings.pick.apps.to.record.instead.of") + Loc.T("settings.when.none.is.open.pov.records"),
       Dropdown(choices, draft.RecordWindow, v =>
    {
        draft.RecordWindow = v;
        // For a real pick, the name comes from the open-app list (exact exe match). If no open app
        // matches, as with the " (not open)" entry, the previously stored name is kept. Choosing
        // automatic clears the name.
        draft.RecordWindowName = v.Length > 0
     ? open.FirstOrDefault(a => a.ExeName == v)?.DisplayName ?? draft.RecordWindowName : "";
        // The window itself goes to the save, which re-pins the game to it.
        App.PickedWindow = open.FirstOrDefault(a => a.ExeName == v)?.Window ?? 0;
        // Picking an app forces game-window mode. Returning to automatic empties the extra apps,
        // since the extra rows below are only built while a main app is chosen.
        if (v.Length > 0) draft.CaptureMode = "game";
        else draft.MoreRecordWindows.Clear();
    }, 300,
        rerender: true), null);
        // Any further apps to record.
        if (draft.RecordWindow.Length > 0)
        {
            // Each extra app gets a row with a remove button. The label falls back to the exe when
            // the name is empty. Removing marks the draft changed and renders again so the row
            // disappears.
            foreach (var extra in draft.MoreRecordWindows.ToList())
                Row(rec, extra.Name.Length > 0 ? extra.Name : extra.Exe, Loc.T("settings.also.recorded.when.it.s.the"),
                    Ui.Button(Loc.T("settings.remove"), "\uE711", "GhostButton", () =>
                    {
                        draft.MoreRecordWindows.Remove(extra);
                        Changed();
                        Render();
                    }), null);
            // The add row is offered only while the `PickedApps` count is below
            // `Settings.MaxPickedApps`.
            if (draft.PickedApps.Count < Settings.MaxPickedApps)
            {
                // Open apps already in `PickedApps` are left out, compared case-insensitively. If
                // none are left, no add row is shown at all.
                var addable = open.Where(a => !draft.PickedApps.Contains(a.ExeName,
                   StringComparer.OrdinalIgnoreCase)).ToList();
                if (addable.Count > 0)
                    Row(rec,
                  Loc.T("settings.add.another.app"), Loc.F("settings.up.to.0.in.all", Settings.MaxPickedApps),
                  Dropdown(
                       new List<(string, string)> { (Loc.T("settings.choose.an.app"), "") }.Concat(addable.Select(a => (a.DisplayName, a.ExeName))).ToList(),
                "",
                v =>
                {
                    // The leading "choose an app" entry has the empty value and adds nothing.
                    if (v.Length == 0) return;
                    // The name is taken from the same `addable` snapshot the dropdown was built
                    // from, and the rerender then shows the new app as its own row.
                    draft.MoreRecordWindows.Add(new PickedApp { Exe = v, Name = addable.First(a
           => a.ExeName == v).DisplayName });
                }, 300, rerender: true),
                null);
            }
        }
    }

    // One console at a time, recorded through a capture card.
    private void ConsoleRecording(StackPanel page)
    {
        Header(page, "\uE7FC", Loc.T("settings.console"), Loc.T("settings.record.your.xbox.or.playstation.through"),
  false);

        var cap = Card(page, Loc.T("settings.capture.card"), null);
        // Values are "pc", "card" and "auto". A rerender follows a change so the rows can reflect
        // the new source.
        Row(cap, Loc.T("settings.record.from"), Loc.T("settings.pc.games.and.the.desktop.your"), Dropdown([(Loc.T("settings.pc.games"), "pc"),
        (Loc.T("settings.console.capture.card"), "card"),
        (Loc.T("settings.both.automatically"), "auto")
           ], draft.CaptureSource, v => draft.CaptureSource = v, 240, rerender: true),
               null);

        // The box is plugged in, so list what Windows sees and let you name the console's game.
        var device = new ContentControl { Content =
   Ui.Text(Loc.T("settings.looking.for.capture.cards"), 13.5, "TextMuted")
        };
        // `device` starts as a "looking" message. `FillCaptureCardAsync` swaps in a dropdown or an
        // error line later.
        Row(cap, Loc.T("settings.capture.card"), Loc.T("settings.the.card.your.console.is.plugged"),
           device, null);

        // What the card can actually do. Filled in once we can see which card it is.
        var modes = new ContentControl { Content =
  Ui.Text(draft.CaptureDevice.Length > 0
         ? Loc.T("settings.reading.the.card.s.modes")
         : Loc.T("settings.pick.a.card.first"), 13.5, "TextMuted")
        };
        // Until the card has been read, this shows either "reading modes" or "pick a card first",
        // depending on whether a device is already chosen.
        Row(cap, Loc.T("settings.picture"), Loc.T("settings.automatic.picks.60.fps.at.up"), modes, null);
        // An HDR console's link is bt2020/smpte2084: recorded as-is it decodes flat grey. "Always
        // convert" also forces the right pixel format, for cards whose HDR detection misses it.
        Row(cap, Loc.T("settings.hdr"), Loc.T("settings.an.hdr.console.looks.grey.and"), Dropdown([(Loc.T("settings.automatic"), "auto"), (Loc.T("settings.always.convert"), "on"),
        (Loc.T("settings.never.convert"), "off")
       ], draft.CaptureHdr, v => draft.CaptureHdr = v, 220), null);
        // The card's sound is a separate input device.
        List<(string, string)> audioCards = [(Loc.T("settings.automatic.found.by.the.card.s"), "")];
        // Each microphone tuple gives its `Item2` as the label and its `Item1` as the stored id.
        // The leading empty id stands for "found by the card".
        audioCards.AddRange(AudioPump.Microphones().Select(m => (m.Item2, m.Item1)));
        Row(cap, Loc.T("settings.card.s.sound"), Loc.T("settings.the.console.s.game.sound.comes"), Dropdown(audioCards, draft.CaptureAudioDeviceId, v => draft.CaptureAudioDeviceId =
   v, 300), null);
        // Limited to 60 characters.
        var consoleGame = new TextBox { Style = St("Input"), Width = 260, MaxLength = 60, FontSize = 14.5,
   Text = draft.ConsoleGame };
        consoleGame.TextChanged += (_, _) =>
   {
       // Stored trimmed on every keystroke, so surrounding spaces never reach the draft, though
       // the box itself keeps them.
       draft.ConsoleGame = consoleGame.Text.Trim();
       Changed();
   };
        Row(cap, Loc.T("settings.now.playing"),
       Loc.T("settings.names.your.console.clips.and.their"), consoleGame, null);

        // Not awaited: the page finishes building at once, and the two placeholders above are
        // filled in whenever ffmpeg answers.
        _ = FillCaptureCardAsync(device, modes);

        PhoneRemoteCard(page);
        ImportCard(page);

        // Text-only rows: a null control leaves just the title and description.
        var how = Card(page, Loc.T("settings.setting.up"), null);
        Row(how, Loc.T("settings.connect"), Loc.T("settings.console.hdmi.capture.card.s.hdmi"), null, null);
        Row(how, Loc.T("settings.playstation.turn.off.hdcp"), Loc.T("settings.otherwise.the.card.only.gets.a"), null, null);
        Row(how, Loc.T("settings.voices"), Loc.T("settings.other.players.in.in.game.voice"), null, null);
        Row(how, Loc.T("settings.clipping.from.the.couch"), Loc.T("settings.the.phone.remote.above.is.the"), null, null);
        // Names the current hotkey, or points to the "Capture Hotkeys" section when no hotkey is
        // set.
        Row(how, Loc.T("settings.stream.deck.or.macro.pad"),
       Loc.F("settings.macro.pad.note", draft.Hotkey.Length > 0 ? draft.Hotkey : SectionTitle("Capture Hotkeys")), null, null);
        Row(how, Loc.T("settings.clipping.on.the.console.itself"), Loc.T("settings.the.xbox.share.button.and.the"), null, null);
        Row(how, Loc.T("settings.no.capture.card"), Loc.T("settings.ps.remote.play.and.chiaki.ng"), null, null);
    }

    // Clip from anywhere in the house with your phone.
    private void PhoneRemoteCard(StackPanel page)
    {
        var card = Card(page, Loc.T("settings.phone.remote"), null);

        // A signed-out user only sees a sign-in button. The sign-in task is not awaited here.
        if (!Account.SignedIn)
        {   // Nothing for a signed-out user to switch on. Sign in and it appears here.
            Row(card, Loc.T("settings.sign.in.to.use.the.phone"), Loc.T("settings.your.phone.gets.big.clip.screenshot"),
      Ui.Button(Loc.T("settings.sign.in.with.discord"), null, "AccentButton",
             () => PeopleUi.SignInAsync()), null);
            return;
        }

        // The Render is queued at `DataBind` priority instead of being called inline, so it runs
        // after this switch's handler has returned.
        var on = Switch(draft.PhoneRemote, v =>
        {
            draft.PhoneRemote = v;
            Changed();
            _ = Dispatcher.InvokeAsync(() => Render(), System.Windows.Threading.DispatcherPriority.DataBind);
        });
        Row(card, Loc.T("settings.phone.remote"), Loc.T("settings.big.clip.screenshot.and.long.recording"), on, null);
        // When switched off, the card holds only the switch row, and no timer or subscription is
        // created.
        if (!draft.PhoneRemote) return;

        // The QR code, the link, the status line and the two buttons form one region.
        System.Windows.Controls.Border qr = new()
        {   Width = 176, Height = 176, CornerRadius = new System.Windows.CornerRadius(10),
            Background = System.Windows.Media.Brushes.White, Padding = new System.Windows.Thickness(8),
            Child = Ui.Text(Loc.T("settings.loading"), 13, "TextMuted")
        };
        var link = Ui.Text("", 13, "TextMuted", wrap: true); link.MaxWidth = 300; link.Margin = new System.Windows.Thickness(0, 0, 0, 10);
        var status = Ui.Text("", 13.5, "TextSecondary", wrap: true); status.Margin = new System.Windows.Thickness(0, 0, 0, 10);
        // Captured by the copy button and set by `Fill`. Until the first `Fill` completes, copying
        // puts an empty string on the clipboard.
        string? url = null;

        var copy = Outline(Loc.T("settings.copy.link"), () => { FileShareOut.CopyText(url ?? ""); status.Text = Loc.T("settings.copied"); });
        // A new link starts the remote with the `Forever` lifetime, unlike the `Session` start
        // below.
        var renew = Outline(Loc.T("settings.new.link"), () => _ = Fill(forever: true));
        renew.Margin = new System.Windows.Thickness(8, 0, 0, 0);
        var hint = Ui.Text(Loc.T("settings.then.add.the.page.to.your"), 13.5, "TextSecondary", wrap: true);
        hint.Margin = new System.Windows.Thickness(0, 4, 0, 10);

        StackPanel body = new()
        {   Orientation = System.Windows.Controls.Orientation.Horizontal,
            Margin = new System.Windows.Thickness(0, 14, 0, 6),
            Children = { qr, new StackPanel { Margin = new System.Windows.Thickness(20, 0, 0, 0),
              VerticalAlignment = System.Windows.VerticalAlignment.Center, MaxWidth = 320, Children =
              { Ui.Text(Loc.T("settings.scan.with.your.phone.s.camera"), 15, "Text", System.Windows.FontWeights.SemiBold),
                hint,
                status, link,
                new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Children =
                    { copy, renew } }
              } } }
        };
        // The QR box, hint, status, link and the two buttons sit in one horizontal panel added to
        // the card.
        card.Children.Add(body);

        // Start it - or confirm it's still running. The answer (or a failure to give one) lands in
        // the boxes above, so this doesn't need to come back with a result.
        _ = Fill(forever: false);

        // New connections happen on other threads; this page catches up itself. Unsubscribed when its card leaves.
        void PhoneChanged() => _ = Dispatcher.InvokeAsync(() => Refresh(), System.Windows.Threading.DispatcherPriority.DataBind);
        // `PhoneChanged` is a local function, so the same delegate instance is removed below.
        PhoneRemote.Changed += PhoneChanged;
        // Without this, a card that a rebuild replaced, or a page that has been left, would keep
        // receiving dispatcher calls on every change.
        card.Unloaded += (_, _) => PhoneRemote.Changed -= PhoneChanged;

        // Ticks once a second and calls the full `Refresh`. The cheap key check in `Refresh` keeps
        // most ticks from changing anything.
        var tick = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        // Each Render builds a new card, so the timer stops itself, and drops its PhoneChanged,
        // once its own card is no longer loaded (replaced, or the page unloaded).
        tick.Tick += (_, _) => { if (card.IsLoaded) Refresh(); else { tick.Stop(); PhoneRemote.Changed -= PhoneChanged; } };
        tick.Start();
        // Updates only the status line. The first rebuild decision is left to `Fill`, which ends
        // in a full `Refresh`.
        Refresh(rebuild: false);

        // Sets `PhoneRemote.Lifetime` before `Start` runs on the thread pool. After the await it
        // is back on the UI thread and fills the link, status and QR from the result.
        async System.Threading.Tasks.Task Fill(bool forever)
        {
            PhoneRemote.Lifetime = forever ? PhoneRemote.Forever : PhoneRemote.Session;
            var result = await System.Threading.Tasks.Task.Run(PhoneRemote.Start);
            link.Text = result.Url;
            url = result.Url;
            link.TextDecorations = System.Windows.TextDecorations.Underline;
            link.Cursor = System.Windows.Input.Cursors.Hand;
            link.Foreground = Res<System.Windows.Media.Brush>("Accent");
            link.MouseLeftButtonUp += (_, _) => FileShareOut.CopyText(result.Url);
            // When running, the status names the lifetime: either the "won't expire" text or the
            // session length in minutes. Otherwise it shows the could-not-start message.
            status.Text = result.Running
         ? Loc.F("settings.both.computers.on.the.same", forever
        ? Loc.T("settings.longer.tabs.won.t.expire")
        : Loc.F("settings.tabs.expire.off.after.10", PhoneRemote.SessionMinutes.ToString()))
         : Loc.T("settings.could.not.start.the.phone");
            // A QR is drawn only for a running remote. If drawing fails, the box keeps its
            // "loading" text and the link stays usable.
            if (result.Running)
                try { qr.Child = new System.Windows.Controls.Image { Source = QrImage(result.Url), Width = 160, Height = 160 }; }
                catch { /* the link above still works */ }
            Refresh();
        }

        // The status line. Only a change of state rebuilds the card.
        const double PhoneMinHeight = 650;
        // Called with `rebuild: false`, it only updates the status line. Called with null (timer,
        // events, `Fill`), it may also patch the card or render the page.
        void Refresh(bool? rebuild = null)
        {
            string note = Loc.T("settings.copy.the.link.above.and.add");
            // On a short screen a "read more" suffix is added to the note. A status-only call then
            // returns without touching the status line.
            if (MainWindow.ShortScreen(PhoneMinHeight))
            {   note += ReadMoreNote.ReadMore(() => Render(), Loc.T("settings.shown.all.of.this.page"));
                if (rebuild == false) return;
            }

            var (waiting, doing) = PhoneRemote.Activity();
            var relaying = ClipRelay.Waiting;
            var sending = PhoneRemote.Sending();
            var names = string.Join(", ", PhoneRemote.Names());

            // Picks the first state that applies, in this order: something being sent, a clip
            // relay waiting, relaying, several devices waiting, one waiting, then the most recent
            // connection with messages. A last message starting with 'i' counts as a screenshot,
            // otherwise a clip, and that text is used only when longer than two characters.
            // Otherwise the note alone is used.
            string line =
      sending is { } f ? Loc.F("settings.0.is.being.sent", doing(f.Type)) :
      relaying ? Loc.T("settings.signed.in.preparing.it.for.your.text") :
      ClipRelay.Relaying ? Loc.T("settings.being.sent.to.your.phone") :
      waiting > 1 ? Loc.F("settings.signed.in.device.0.2", waiting, names) :
      waiting == 1 ? Loc.F("settings.waiting.to.sign.in.on", names) :
      PhoneRemote.Recent().FirstOrDefault(c => c.Messages.Any()).Let(c => c is null ? "" : doing(c.Messages.Last()[0] == 'i' ? "screenshot" : "clip")) is { Length: > 2 } doing2
      ? $"{doing2}{note}" :
      $"{(relaying ? Loc.T("settings.sending.to.your.phone") : "")}{note}";
            // Assigned only when different, since this runs every second.
            if (status.Text != line) status.Text = line;

            if (rebuild == false) return;

            // True when nothing is waiting, sending or relaying, and at least one connected name
            // is not in the "discord" list.
            bool other = waiting == 0 && sending is null && !relaying
           && PhoneRemote.Names().Any(n => !PhoneRemote.Names("discord").Contains(n));
            // Only when what's being shown actually differs - this runs every second.
            string key = PhoneRemote.RelayUrl
           + (waiting > 0 ? "waiting" : sending is not null ? "sending" : relaying ? "relaying" : other ? "other" : "ready");
            if (key == shownState) return;
            shownState = key;
            // On a screen that MainWindow.ShortScreen reports as under 650, a change of key
            // renders the whole page again instead of patching the card. The new card's Fill
            // ends in a Refresh that finds this key already shown.
            if (MainWindow.ShortScreen(PhoneMinHeight)) { Render(); return; }
            // A device waiting to sign in gets the relay URL as both the link and the QR.
            if (waiting > 0)
            {
                status.Text = Loc.F("settings.0.has.signed.in.send.them",
           names);
                link.Text = PhoneRemote.RelayUrl;
                try { qr.Child = new System.Windows.Controls.Image { Source = QrImage(PhoneRemote.RelayUrl), Width = 160, Height = 160 }; }
                catch { }
            }
            else if (other)
            {
                status.Text = Loc.F("settings.the.link.above.is.still", names,
           names.Contains(',') ? "s" : "");
                _ = Fill(forever: PhoneRemote.Lifetime == PhoneRemote.Forever);
            }
            else if (sending is null && !relaying && key.EndsWith("ready"))
                _ = Fill(forever: PhoneRemote.Lifetime == PhoneRemote.Forever);
        }
    }

    // Captures made on the console before it was set up here.
    private void ImportCard(StackPanel page)
    {
        var card = Card(page, Loc.T("settings.import.from.the.console"), null);

        // The Xbox folders are shown with the user profile path replaced by "~", so a folder under
        // the profile appears as "~\OneDrive\…".
        var xbox = ConsoleImport.XboxFolders();
        Row(card, Loc.T("settings.xbox.captures.onedrive"),
       xbox.Count > 0 ? Loc.F("settings.new.clips.and.screenshots.from.your", string.Join(", ", xbox.Select(f => f.Replace(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "~")))) : Loc.T("settings.on.the.xbox.settings.preferences.capture"),
       Switch(draft.XboxImport, v => draft.XboxImport = v), null);

        if (xbox.Count > 0)
        {
            // Whether there's anything not imported yet - shown so you know what "all" means
            // before choosing it. Counted off the UI thread so opening this card stays quick.
            var count = Ui.Text(Loc.T("settings.counting"), 13.5, "TextMuted");
            Row(card, Loc.T("settings.captures.already.there"),
           Loc.T("settings.only.new.captures.are.copied.automatically"),
           Ui.Row(count,
           Outline(Loc.T("settings.import.all.now"), () =>
                    {
                        // Searched again on the click, on the UI thread, so the import uses the
                        // current state rather than the earlier count.
                        var items = ConsoleImport.FindXbox(TimeSpan.Zero);
                        if (items.Count == 0)
                        {
                            Dialogs.Show(Window.GetWindow(this), Loc.T("settings.every.xbox.capture.in.onedrive.is"),
                Loc.T("settings.import.xbox.captures"), icon: MessageBoxImage.Information);
                            return;
                        }
                        // Started without awaiting. The "Xbox" string is passed along with the
                        // found items.
                        App.ImportConsoleAsync(items, "Xbox");
                    })),
           null);
            // The count is found on the thread pool, and the continuation runs on the UI context
            // to set the text. For example, 3 gives "3 not imported yet" and 0 gives "all
            // imported". A faulted search leaves the text empty.
            _ = System.Threading.Tasks.Task.Run(() => ConsoleImport.FindXbox(TimeSpan.Zero).Count)
           .ContinueWith(t => count.Text = t.IsCompletedSuccessfully
                ? (t.Result == 0 ? Loc.T("settings.all.imported") : $"{t.Result} not imported yet") : "",
            System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());
        }

        Row(card, Loc.T("settings.ps5.captures.usb.drive"),
       Loc.T("settings.on.the.ps5.media.gallery.select"),
       Switch(draft.Ps5Import, v => draft.Ps5Import = v), null);

        // When Windows has exactly one candidate drive, check it then and there; otherwise ask.
        Row(card, Loc.T("settings.import.from.a.drive.or.folder"),
       Loc.T("settings.for.a.ps5.drive.that.was"),
       Outline(Loc.T("settings.choose"), () =>
       {
           // With exactly one PS5 drive it is used directly. With none or several, a folder picker
           // is shown, and cancelling it ends the click.
           var drives = ConsoleImport.Ps5Drives();
           string? root = drives.Count == 1 ? drives[0] : null;
           if (root is null)
           {
               var dlg = new Microsoft.Win32.OpenFolderDialog { Title = Loc.T("settings.choose.the.ps5.drive.or.the") };
               if (dlg.ShowDialog(Window.GetWindow(this)) != true) return;
               root = dlg.FolderName;
           }
           var ps5 = ConsoleImport.FindPs5(root);
           // When nothing new is found, the message names the checked root, so a wrong drive is
           // easy to spot.
           if (ps5.Count == 0)
           {   // Say which drive was checked.
               Dialogs.Show(Window.GetWindow(this), Loc.F("settings.no.new.ps5.captures.in.0", root),
            Loc.T("settings.import.ps5.captures"), icon: MessageBoxImage.Information);
               return;
           }
           // Asks before copying. One capture gives "capture", any other count gives "captures".
           // Anything but OK cancels.
           if (Dialogs.Show(Window.GetWindow(this),
         $"Copy {ps5.Count} PS5 capture{(ps5.Count == 1 ? "" : "s")} from {root} into your library?",
         Loc.T("settings.import.ps5.captures"), MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
               return;
           App.ImportConsoleAsync(ps5, "PS5");
       }), null);
    }

    // A scannable QR for the phone link, as a frozen WPF image.
    private static System.Windows.Media.Imaging.BitmapSource QrImage(string text)
    {
        // Error correction level M. `GetGraphic(8)` draws each module as 8 pixels.
        using var data = new QRCoder.QRCodeGenerator().CreateQrCode(text, QRCoder.QRCodeGenerator.ECCLevel.M);
        byte[] png = new QRCoder.PngByteQRCode(data).GetGraphic(8);
        var bmp = new System.Windows.Media.Imaging.BitmapImage();
        bmp.BeginInit();
        // `OnLoad` reads the whole PNG stream during `EndInit`, so the bitmap does not depend on
        // the stream afterwards.
        bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        bmp.StreamSource = new MemoryStream(png);
        bmp.EndInit();
        // Frozen, so the image is read-only and can be shared across threads.
        bmp.Freeze();
        return bmp;
    }

    // List the capture cards ffmpeg can see and offer the chosen card's modes.
    private async System.Threading.Tasks.Task FillCaptureCardAsync(
 ContentControl deviceHost, ContentControl modeHost)
    {
        var ffmpegPath = ffmpeg();
        // Without ffmpeg the card cannot be listed: the device row shows a message, and the mode
        // row keeps its placeholder.
        if (ffmpegPath is null)
        {
            deviceHost.Content = Ui.Text(Loc.T("settings.ffmpeg.wasn.t.found"), 13.5, "TextMuted");
            return;
        }
        var devices = await CaptureDevices.ListAsync(ffmpegPath);
        // The not-found message appears only when nothing is chosen either. A saved card with no
        // devices listed still goes on to show as not plugged in.
        if (devices.Count == 0 && draft.CaptureDevice.Length == 0)
        {
            deviceHost.Content = Ui.Text(Loc.T("settings.no.capture.card.found.plug.it"), 13.5, "TextMuted");
            return;
        }
        // Device names serve as both label and value. At most one of the two inserts below runs,
        // because they need opposite states of `CaptureDevice`.
        List<(string, string)> cards = [.. devices.Select(d => (d, d))];
        // A card that's been unplugged still needs to show as chosen, or saving would silently
        // replace it with nothing.
        if (draft.CaptureDevice.Length > 0 && !devices.Contains(draft.CaptureDevice, StringComparer.OrdinalIgnoreCase))
            cards.Insert(0, (draft.CaptureDevice + " (not plugged in)", draft.CaptureDevice));
        if (draft.CaptureDevice.Length == 0)
            cards.Insert(0, (Loc.T("settings.pick.your.capture.card"), ""));
        // A new card clears the chosen mode, and a "pc" source switches to "card" once a card is
        // picked. The rerender then reruns this method for the new card.
        deviceHost.Content = Dropdown(cards, draft.CaptureDevice, v => { draft.CaptureDevice = v; draft.CaptureDeviceMode = ""; // the old pick is for the *other* card
            if (v.Length > 0 && draft.CaptureSource == "pc") draft.CaptureSource = "card"; },
   300, rerender: true);
        // A saved card that is not in the list leaves the mode row with a "plug it in" message,
        // and the check below stops before asking for modes.
        if (draft.CaptureDevice.Length > 0 && !devices.Contains(draft.CaptureDevice,
   StringComparer.OrdinalIgnoreCase))
        {   // Nothing to list until the card's plugged back in - say so rather than showing nothing.
            modeHost.Content = Ui.Text(Loc.T("settings.plug.the.card.in.to.see"), 13.5, "TextMuted");
        }
        if (draft.CaptureDevice.Length == 0 || !devices.Contains(draft.CaptureDevice, StringComparer.OrdinalIgnoreCase)) return;
        // The Automatic entry names what `PickBest` would choose. For example, a best mode of
        // 1920×1080 at 59.94 fps reads "(1920×1080, 60 fps)". Its value is empty.
        var modes = await CaptureDevices.ModesAsync(ffmpegPath, draft.CaptureDevice);
        List<(string, string)> choices =
        [   // The mode 'Automatic' would pick, named.
      (Loc.T("settings.automatic") + (CaptureDevices.PickBest(modes) is { } best
     ? $" ({best.Width}×{best.Height}, {Math.Round(best.Fps)} fps)" : ""), "")
        ];
        choices.AddRange(modes.OrderByDescending(m => m.Height).ThenByDescending(m => m.Fps)
       .Select(m => (m.Label, m.Key)));
        // A card that reported no modes gets a message instead of a dropdown holding only
        // Automatic.
        modeHost.Content = modes.Count > 0
     ? Dropdown(choices, draft.CaptureDeviceMode, v => draft.CaptureDeviceMode = v, 340)
     : Ui.Text(Loc.T("settings.the.card.didn.t.list.its"), 13.5, "TextMuted");
    }

    private void CustomGames(StackPanel page)
    {
        // Builds a multi-line box with one exe per line. On losing focus, the text is split on
        // '\n', each entry is trimmed (which also removes '\r'), blanks are dropped, and
        // case-insensitive duplicates are removed, keeping the first. For example, "a.exe",
        // "A.EXE", "", "b.exe" becomes ["a.exe", "b.exe"], which is passed to the setter.
        TextBox List(List<string> list, Action<List<string>> set)
        {
            var box = new TextBox
            {
                Style = St("Input"),
                AcceptsReturn = true,
                Height = 110,
                Width = 360,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Text = string.Join(Environment.NewLine, list)
            };
            box.LostKeyboardFocus += (_, _) =>
            {
                set(box.Text
           .Split(['\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Distinct(StringComparer.OrdinalIgnoreCase).ToList());
                Changed();
            };
            return box;
        }

        Header(page, "\uE7FC", Loc.T("settings.custom.game.settings"),
    Loc.T("settings.tell.pov.which.programs.are.games"), true);

        var detection = Card(page, Loc.T("settings.game.detection"), null);
        // The "always" and "never" lists are both edited through the same helper, each writing
        // back into its own draft field.
        Row(detection, Loc.T("settings.always.record.as.a.game"), Loc.T("settings.programs.pov.should.always.treat.as"),
       List(draft.GameExecutables, v => draft.GameExecutables = v), null);
        Row(detection, Loc.T("settings.never.record"), Loc.T("settings.programs.pov.should.never.treat.as"),
       List(draft.IgnoredExecutables, v => draft.IgnoredExecutables = v), null);
    }
}
