/*
 * Builds the live-streaming settings panel from the shared draft settings and places it in the
 * given content control. The platform toggles decide which platforms get a key row. Changing the
 * selection rewrites the draft and schedules a full Render, which rebuilds this panel with the new
 * rows. Stream keys go straight to LiveKey for each platform rather than into the draft. Channel
 * names, quality, monitor, audio and hotkey are written to the draft and reported through Changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace POV;

public sealed partial class SettingsView : UserControl
{
    private void LiveSection(ContentControl cc)
    {
        var sp = Ui.Section(Loc.T("settings.pov.live"));
        var note = new TextBlock { Text = Loc.T("settings.live.intro"), TextWrapping = TextWrapping.Wrap,
            Foreground = (System.Windows.Media.Brush)FindResource("BodyText"), FontSize = 12, Margin = new Thickness(0, 0, 0, 10) };
        sp.Children.Add(note);

        // With no saved targets, the single LivePlatform counts as ticked, so at least one toggle
        // always starts on.
        List<string> ticked = draft.LiveTargets.Count > 0 ? draft.LiveTargets.ToList() : new List<string> { draft.LivePlatform };
        foreach (var p in LivePlatform.All)
        {
            string id = p.Id;
            sp.Children.Add(Ui.SettingRow(p.Name, Ui.Toggle(ticked.Contains(id), v =>
            {
                var s = draft.LiveTargets.ToList();
                if (v && !s.Contains(id)) s.Add(id);
                if (!v) s.Remove(id);
                // Unticking the last platform leaves the draft unchanged, and the deferred Render
                // redraws that toggle as on, so the selection never becomes empty.
                if (s.Count == 0) { Dispatcher.BeginInvoke(Render); return; }
                Tick(s);
            })));
        }

        foreach (var platform in LivePlatform.All.Where(p => ticked.Contains(p.Id)))
        {
            var keyRow = new StackPanel { Margin = new Thickness(22, 4, 0, 8) };
            keyRow.Children.Add(Ui.Text(Loc.T("settings.sign.in.with.the.app.s.account"), 12, "BodyText"));
            keyRow.Children.Add(Ui.Hyperlink(Loc.T("settings.create.a.key.here"), () => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Live.KeyPage(platform.Id)) { UseShellExecute = true })));
            var inputRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 4) };
            var hidden = new PasswordBox { Width = 300, Height = 34 };
            var shown = new TextBox { Width = 300, Visibility = Visibility.Collapsed };
            // Only the visible box writes the key, so copying the value into the collapsed box on
            // Show/Hide does not store it again.
            hidden.PasswordChanged += (_, _) => { if (hidden.IsVisible) LiveKey.Set(platform.Id, hidden.Password); };
            shown.TextChanged += (_, _) => { if (shown.IsVisible) LiveKey.Set(platform.Id, shown.Text); };
            string keyBefore = LiveKey.Get(platform.Id) ?? "";
            // Runs on focus loss and shows the security notice only when the stored key is
            // non-empty and differs from the last one seen. Because keyBefore is then updated,
            // repeated focus changes on the same key show the notice once.
            void WarnIfKeyChanged() { var now = LiveKey.Get(platform.Id) ?? ""; if (now.Length > 0 && now != keyBefore) { keyBefore = now; Dialogs.Show(Window.GetWindow(this), Loc.T("settings.for.security.it.is.recommended.to"), Loc.T("settings.pov.live"), MessageBoxButton.OK, MessageBoxImage.Information); } }
            hidden.LostKeyboardFocus += (_, _) => WarnIfKeyChanged(); shown.LostKeyboardFocus += (_, _) => WarnIfKeyChanged();
            inputRow.Children.Add(hidden); inputRow.Children.Add(shown);
            var show = new Button { Content = Loc.T("settings.show") };
            // The box about to appear first receives the other box's value, so the key survives
            // each switch.
            show.Click += (_, _) => { bool reveal = hidden.Visibility == Visibility.Visible; if (reveal) shown.Text = hidden.Password; else hidden.Password = shown.Text; hidden.Visibility = reveal ? Visibility.Collapsed : Visibility.Visible; shown.Visibility = reveal ? Visibility.Visible : Visibility.Collapsed; show.Content = reveal ? Loc.T("settings.hide") : Loc.T("settings.show"); };
            inputRow.Children.Add(Ui.Spacer(6, 0)); inputRow.Children.Add(show);
            // Blank clipboard text is ignored. Otherwise the trimmed text fills both boxes and is
            // stored directly before the security check.
            inputRow.Children.Add(Ui.Spacer(6, 0)); inputRow.Children.Add(Ui.Outline(Loc.T("settings.paste"), () => { var t = POV.FileShareOut.ReadText().Trim(); if (t.Length == 0) return; hidden.Password = shown.Text = t; LiveKey.Set(platform.Id, t); WarnIfKeyChanged(); }));
            keyRow.Children.Add(inputRow);
            var name = new TextBox { Width = 300, Text = draft.LiveChannels.GetValueOrDefault(platform.Id) ?? "" };
            // The trimmed name is kept per platform and, for the primary platform, is also
            // mirrored into LiveChannel.
            name.TextChanged += (_, _) => { draft.LiveChannels[platform.Id] = name.Text.Trim(); if (platform.Id == draft.LivePlatform) draft.LiveChannel = name.Text.Trim(); Changed(); };
            keyRow.Children.Add(Ui.SettingRow(Loc.T("settings.source"), name, Loc.T("settings.pov.fills.it.from.your.bot.s.user.name"))); sp.Children.Add(keyRow);
        }

        sp.Children.Add(Ui.SettingRow(Loc.T("settings.quality"), Dropdown(new[] { (Loc.T("settings.720p.30.fps.recommended"), "720p30"), (Loc.T("settings.720p.60.fps"), "720p60"), (Loc.T("settings.1080p.60.fps"), "1080p60") }, draft.LiveQuality, v => draft.LiveQuality = v, 230)));
        sp.Children.Add(Ui.SettingRow(Loc.T("settings.monitor"), MonitorPicker(draft.LiveMonitor, v => draft.LiveMonitor = v), Loc.T("settings.run.and.stop.sound.follow.it")));
        sp.Children.Add(Ui.SettingRow(Loc.T("settings.system.sound"), Ui.Toggle(draft.LiveGameAudio, v => draft.LiveGameAudio = v)));
        sp.Children.Add(Ui.SettingRow(Loc.T("settings.microphone"), Ui.Toggle(draft.LiveMicrophone, v => draft.LiveMicrophone = v)));
        sp.Children.Add(Ui.SettingRow(Loc.T("settings.voice.chat"), Ui.Toggle(draft.LiveVoiceChat, v => draft.LiveVoiceChat = v)));
        // Clearing the hotkey empties it, marks the draft changed and re-renders, so the row shows
        // no key.
        sp.Children.Add(Ui.SettingRow(Loc.T("settings.toggle"), HotkeyRow(draft.LiveHotkey, v => draft.LiveHotkey = v, () => { draft.LiveHotkey = ""; Changed(); Render(); }), Loc.T("settings.click.apply")));
        sp.Children.Add(Ui.BodyText(Loc.T("whatsapp.keep.the.platform.s.account.this.streams.with")));
        sp.Children.Add(Ui.Outline(Loc.T("settings.create.an.account"), () => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Live.SignupPage) { UseShellExecute = true })));
        sp.Children.Add(new TextBlock
        {
            Text = Loc.T("settings.the.recorders.own.saved.file.is.always.written"), TextWrapping = TextWrapping.Wrap,
            Foreground = (System.Windows.Media.Brush)FindResource("BodyText"), FontSize = 12, Margin = new Thickness(0, 8, 0, 4)
        });
        cc.Content = sp;

        // Keeps the ticked ids in LivePlatform.All order, so the earliest ticked platform in that
        // list becomes LivePlatform. For example, ticking the third and then the first platform
        // makes the first one primary. Render is deferred through the dispatcher so the panel is
        // not rebuilt from inside the toggle's own callback.
        void Tick(List<string> list) { draft.LivePlatforms = LivePlatform.All.Select(p => p.Id).Where(list.Contains).ToList(); draft.LivePlatform = draft.LivePlatforms[0]; Changed(); Dispatcher.BeginInvoke(Render); }
    }
}
