/*
 * Builds the settings pages for themes, account, connected accounts, the Discord bot, the video
 * editor, sound alerts, the overlay, live streaming and startup. Each page method fills a
 * StackPanel through the shared Header, Card, Row, Switch, Dropdown and Outline helpers. Most
 * controls only write into `draft`. Controls whose change alters which rows exist also call Render
 * to rebuild the page, and BuildNavAgain is called first when the side list's text or contents may
 * have changed too. Other state shared between these methods is `themeMessage`, `nav`, `navItems`
 * and `section`.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Globalization;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Media = System.Windows.Media;
using Microsoft.Win32;
using Ic = POV.POVIcons;

namespace POV
{
    /// <summary>
    /// Settings, as one page with a list down the side instead of a window of
    /// its own.
    /// </summary>
    public sealed partial class SettingsView : UserControl
    {
        // ------------------------- sections

        private void ThemesPage(StackPanel page)
        {
            Header(page, "\uE790", Loc.T("settings.themes"), Loc.T("settings.change.pov.s.color.and.the"), titleIcon: false);

            // This card holds either the code-entry form or a sign-in prompt, chosen by
            // Account.SignedIn at the time the page is rendered.
            StackPanel full = Card(page, Loc.T("settings.have.a.code"));

            if (Account.SignedIn)
            {
                // MaxLength caps what can be typed at 32 characters. The box starts empty on every
                // render.
                TextBox box = new()
                {
                    Style = St("Input"),
                    Width = 220,
                    MaxLength = 32,
                    FontSize = 14.5,
                };
                // The hint is laid over the box in the same Grid cell and acts as a placeholder.
                // Turning off hit testing lets clicks on it fall through to the box underneath.
                TextBlock hint = Ui.Text(Loc.T("settings.enter.a.code"), 14.5, "TextMuted");
                hint.IsHitTestVisible = false;
                hint.Margin = new Thickness(14, 0, 0, 0);
                box.TextChanged += delegate
                {
                    // The hint disappears as soon as anything is typed and comes back when the box
                    // is emptied again.
                    hint.Visibility = box.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
                };

                // Shown when the last attempt failed. It lives below the box
                // rather than in a window of its own, so it is visibly about
                // what was just typed.
                TextBlock status = Ui.Text(themeMessage ?? "", 14, "TextSecondary", wrap: true);
                // themeMessage is read here and then cleared, so a message left for this render
                // shows once and is gone on the next rebuild.
                status.Visibility = themeMessage == null ? Visibility.Collapsed : Visibility.Visible;
                status.Margin = new Thickness(0, 0, 0, 14);
                themeMessage = null;

                // The button is declared before it is assigned so that the Unlock local function
                // below can refer to it.
                System.Windows.Controls.Button? unlock = null;
                unlock = Ui.Button(Loc.T("settings.unlock"), "\uE785", "AccentButton",
                    delegate { Unlock(); });
                unlock.Margin = new Thickness(10, 0, 0, 0);

                // Pressing Enter in the box is the same as pressing Unlock.
                box.KeyDown += delegate(object _, KeyEventArgs e)
                {
                    if (e.Key == Key.Enter)
                    {
                        Unlock();
                    }
                };
                // Shared by the Unlock button and the Enter key. On success it rebuilds the side
                // list and the page and stops. Any other result writes the reason under the box.
                async void Unlock()
                {
                    Themes.Result result = await Themes.UnlockAsync(box.Text);
                    if (result == Themes.Result.Unlocked)
                    {
                        // The side list is rebuilt before the page, so both reflect the newly
                        // unlocked theme.
                        BuildNavAgain();
                        Render();
                        return;
                    }

                    // Anything that is not a mistake (the server being down, us
                    // being offline) says so, rather than telling the person to
                    // retype a code that was right.
                    status.Text = result switch
                    {
                        Themes.Result.WrongCode => Loc.T("settings.that.code.didn"),
                        _ => Loc.T("settings.couldn.reach.pov")
                    };
                    status.Visibility = Visibility.Visible;
                    // Re-enables the button and returns focus to the box so the person can retype
                    // straight away.
                    unlock!.IsEnabled = true;
                    box.Focus();
                }

                // Box and hint share one Grid cell, which is what stacks the hint on top of the
                // box.
                Row(full, Loc.T("settings.unlock.a.theme"),
                    Loc.T("settings.themes.you.unlock.are.saved.to"),
                    Ui.Row(new Grid { Children = { box, hint } }, unlock!));
                full.Children.Add(status);
            }
            else
            {
                // When signed out, only a sign-in button is shown. The sign-in task is started and
                // not awaited.
                Row(full,
                    Loc.T("settings.sign.in.to.unlock.themes"),
                    Loc.T("settings.themes.are.saved.to.your.discord"),
                    Ui.Button(Loc.T("settings.sign.in.with.discord"), null, "AccentButton",
                        delegate { _ = PeopleUi.SignInAsync(); }));
            }

            // The second card lists every theme in Themes.All, whether or not a code was entered.
            StackPanel card = Card(page, Loc.T("settings.your.themes"));

            // A wrapping row of squares, one per theme.
            WrapPanel grid = new() { Margin = new Thickness(0, 18, 0, 4) };
            foreach (ThemeInfo theme in Themes.All)
            {
                grid.Children.Add(ThemeTile(theme));
            }
            card.Children.Add(grid);
        }

        private FrameworkElement ThemeTile(ThemeInfo theme)
        {
            // The current theme is matched by Id, not by object identity.
            bool chosen = theme.Id == Themes.Current.Id;

            // A theme color that does not parse falls back to black for the swatch.
            Media.Color color = Themes.Parse(theme.Color) ?? Media.Colors.Black;
            SolidColorBrush brush = new(color);
            // Mint gets no screenshot, so its tile shows the AppBg brush behind the swatch instead
            // of an image.
            Media.ImageSource? picture = theme == Themes.Mint ? null : Themes.LoadImage(theme, 480);

            // The screenshot, with the theme's color as a swatch in the corner.
            FrameworkElement image = new Border
            {
                Height = 112,
                CornerRadius = new CornerRadius(6),
                Background = picture == null
                    ? Ui.Res("AppBg")
                    : new ImageBrush(picture) { Stretch = Stretch.UniformToFill },
                Child = new Border
                {
                    Background = brush,
                    CornerRadius = new CornerRadius(5),
                    Width = 64,
                    Height = 22,
                    Margin = new Thickness(12),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Bottom,
                }
            };

            DockPanel caption = new() { Margin = new Thickness(4, 10, 4, 4) };
            // The tick is docked right and added before the name. With the DockPanel's default
            // last-child fill, the name then takes the remaining width.
            if (chosen)
            {
                TextBlock tick = Ui.Icon("\uE73E", 14, "Accent");
                DockPanel.SetDock(tick, Dock.Right);
                caption.Children.Add(tick);
            }
            caption.Children.Add(Ui.Text(theme.Name, 14.5, "Text",
                fontWeight: FontWeights.SemiBold));

            // A Border stands in for a button here. An accent border and an "in use" tooltip mark
            // the current theme, and other tiles get a "use" tooltip with the theme name.
            Border button = new()
            {
                Width = 220,
                Margin = new Thickness(0, 0, 14, 14),
                Padding = new Thickness(6),
                CornerRadius = new CornerRadius(10),
                BorderThickness = new Thickness(2),
                BorderBrush = chosen ? Ui.Res("Accent") : Ui.Res("Border"),
                Background = Ui.Res("Elevated"),
                Cursor = Cursors.Hand,
                ToolTip = chosen ? Loc.T("settings.in.use") : Loc.F("settings.use.0", theme.Name),
                Child = new StackPanel { Children = { image, caption } }
            };

            // `chosen` is captured when the tile is built. Clicking the current theme does
            // nothing, while any other calls Select and Render, which redraws the tiles so the
            // tick and border move.
            button.MouseLeftButtonUp += delegate
            {
                // Returning here skips a Select and a full page rebuild that would change nothing.
                if (chosen)
                {
                    return;
                }
                Themes.Select(theme.Id);
                Render();
            };
            return button;
        }

        private void MyAccount(StackPanel page)
        {
            Header(page, "\uE77B", Loc.T("settings.my.account"), Loc.T("settings.your.pov.profile.comes.from.your"), titleIcon: false);

            StackPanel card = Card(page, Loc.T("settings.profile"));

            // The pattern binds `me` only when Account.User is not null. Otherwise the sign-in row
            // is shown.
            if (Account.User is { } me)
            {
                // The same circle as everywhere else: a picture, or a colored
                // disc holding the person's first letter.
                FrameworkElement badge = PeopleUi.Avatar(me, 64);
                // The right margin separates the avatar from the name text next to it.
                badge.Margin = new Thickness(0, 0, 18, 0);

                StackPanel texts = new()
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    Children =
                    {
                        Ui.Text(me.Name, 20, "Text", fontWeight: FontWeights.Bold),
                        Ui.Text("@" + me.Username, 14, "TextSecondary"),
                    }
                };

                // Avatar on the left, display name and @username stacked to its right.
                StackPanel identity = Ui.Row(new UIElement[] { badge, texts });
                identity.Margin = new Thickness(0, 18, 0, 18);
                card.Children.Add(identity);

                // The profile link comes from the signed-in user and is opened in the browser
                // through OpenUrl.
                Row(card, Loc.T("settings.profile.page"), Loc.T("settings.shows.the.clips.you.re.sharing"),
                    Outline(Loc.T("settings.view.profile"), delegate { OpenUrl(me.ProfileUrl); }));

                // This row has no control. It is text only, because these values are not edited
                // here.
                Row(card, Loc.T("settings.name.and.avatar"), Loc.T("settings.change.these.in.discord.pov.picks"));

                // Sign-out is started and not awaited. The page is not re-rendered from this
                // handler.
                Row(card, Loc.T("settings.sign.out"), Loc.T("settings.shared.links.keep.working.until.they"),
                    Outline(Loc.T("settings.sign.out"), delegate { _ = Account.SignOutAsync(); }));
            }
            else
            {
                // The signed-out case offers the same Discord sign-in as the Themes page.
                Row(card,
                    Loc.T("settings.sign.in.with.discord"),
                    Loc.T("settings.put.your.name.on.clips.you"),
                    Ui.Button(Loc.T("settings.sign.in.with.discord"), null, "AccentButton",
                        delegate { _ = PeopleUi.SignInAsync(); }));
            }
        }

        /// <summary>Opens an address in the browser.</summary>
        private static void OpenUrl(string url)
        {
            // UseShellExecute hands the address to the shell, which opens it with the default
            // browser rather than trying to run it as a program.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }

        private void ConnectedAccounts(StackPanel page)
        {
            Header(page, "\uE71B", Loc.T("settings.connected.accounts"), Loc.T("settings.connect.your.gaming.and.social.accounts"), titleIcon: true);

            StackPanel card = Card(page, Loc.T("settings.accounts"));

            // The subtitle depends on whether Account.User is set, and the button is chosen by
            // Account.SignedIn. Connect and Disconnect start their tasks without awaiting them.
            Row(card, Loc.T("settings.discord"),
                Account.User is { } me ? Loc.F("settings.signed.in.as.0.1", me.Name, me.Username) : Loc.T("settings.sign.in.to.tag.friends.and"),
                Account.SignedIn
                    ? Outline(Loc.T("settings.disconnect"), delegate { _ = Account.SignOutAsync(); })
                    : Outline(Loc.T("settings.connect"), delegate { _ = PeopleUi.SignInAsync(); }));

            // Replaces the game name shown on Discord with one showing what is
            // being recorded. A toggle here so that someone in a server where
            // that would be odd can turn it off without doing anything to their
            // Discord client themselves.
            Row(card, Loc.T("settings.discord.rich.presence"), Loc.T("settings.show.recording.game.and.your.clip"),
                Switch(draft.DiscordRichPresence,
                    delegate(bool value) { draft.DiscordRichPresence = value; }));

            // Sets the connection up for you, rather than walking through the
            // instructions on the website.
            Row(card, Loc.T("settings.sharex"), Loc.T("settings.upload.what.sharex.captures.to.povshare"),
                Outline(Loc.T("settings.set.up.sharex"), delegate { _ = ShareXSetup.RunAsync(); }));
        }

        private void DiscordBot(StackPanel page)
        {
            Header(page, DiscordIcon.Glyph, Loc.T("settings.pov.discord.bot"),
                Loc.T("settings.let.friends.send.clips.straight.into"), titleIcon: false);

            StackPanel card = Card(page, Loc.T("settings.add.the.bot"));

            // The client id is escaped before being placed in the query. The scope's space is
            // written as %20 so that both scopes reach Discord as one parameter.
            Row(card, Loc.T("settings.add.pov.to.your.server"),
                Loc.T("settings.you.need.the.manage.server.permission"),
                Outline(Loc.T("settings.add.to.discord"), delegate
                {
                    // Discord's own address for asking a server owner to add a bot.
                    Process.Start(new ProcessStartInfo(
                            "https://discord.com/oauth2/authorize?client_id=" + Uri.EscapeDataString("YOUR_DISCORD_CLIENT_ID")
                            + "&scope=bot%20applications.commands&permissions=19456")
                        { UseShellExecute = true });
                }));

            // These two rows are text only, with no control.
            Row(card, Loc.T("settings.pick.the.channel"),
                Loc.T("settings.in.the.channel.clips.should.go"));

            Row(card, Loc.T("settings.moderation"),
                Loc.T("settings.only.moderators.can.delete.a.posted"));
        }

        private void VideoEditor(StackPanel page)
        {
            Header(page, "\uE70F", Loc.T("settings.video.editor"),
                Loc.T("settings.preferences.for.editing.and.exporting.your"), titleIcon: true);

            StackPanel card = Card(page, Loc.T("settings.export"));

            // Text-only row; this page has no editable export setting.
            Row(card, Loc.T("settings.export.location"),
                Loc.T("settings.edited.clips.are.saved.next.to"));
        }

        private void SoundAlerts(StackPanel page)
        {
            Header(page, "\uE767", Loc.T("settings.sound.alerts"),
                Loc.T("settings.choose.which.sounds.pov.plays.when"), titleIcon: true);

            StackPanel card = Card(page, Loc.T("settings.sound.alerts"));

            // Each switch writes its value into draft and nothing more.
            Row(card, Loc.T("settings.quiet.mode"), Loc.T("settings.no.pop.ups.and.no.sounds"),
                Switch(draft.QuietMode, delegate(bool value) { draft.QuietMode = value; }));

            Row(card, Loc.T("settings.global.sound.alerts"), Loc.T("settings.turn.every.pov.sound.on.or"),
                Switch(draft.PlaySounds, delegate(bool value) { draft.PlaySounds = value; }));

            // The slider runs from 0 to 100. The stored value is the slider value cast to int,
            // which drops any fraction, and the label formats it with no decimals.
            Row(card, Loc.T("settings.volume"), control: SliderRow(0, 100, draft.SoundVolume,
                delegate(double value) { draft.SoundVolume = (int)value; },
                delegate(double value) { return $"{value:0}%"; }));

            Row(card, Loc.T("settings.auto.clipping.sounds"), Loc.T("settings.play.the.clip.sound.for.automatic"),
                Switch(draft.AutoClipSounds, delegate(bool value) { draft.AutoClipSounds = value; }));

            StackPanel actions = new() { Orientation = Orientation.Horizontal };
            // The file picker is owned by the window that hosts this view, and it lists only .wav
            // files.
            actions.Children.Add(Outline(Loc.T("settings.choose.wav"), delegate
            {
                OpenFileDialog dialog = new()
                {
                    Filter = "WAV sound|*.wav",
                    Title = Loc.T("settings.clip.saved.sound"),
                };
                // ShowDialog returns a nullable bool. Cancel or closing the dialog gives something
                // other than true, and the saved path is left as it was.
                if (dialog.ShowDialog(Window.GetWindow(this)) != true)
                {
                    return;
                }
                // Changed is called before Render so the change is registered, then the page is
                // rebuilt so the row's subtitle shows the new path.
                draft.ClipSoundPath = dialog.FileName;
                Changed();
                Render();
            }));
            System.Windows.Controls.Button reset = Outline(Loc.T("settings.default"), delegate
            {
                // A null path means the default chime, as the row below displays.
                draft.ClipSoundPath = null;
                Changed();
                Render();
            });
            reset.Margin = new Thickness(8, 0, 0, 0);
            actions.Children.Add(reset);

            // The subtitle is the chosen file's full path, or the default-chime text when none is
            // set.
            Row(card, Loc.T("settings.clip.sound"), draft.ClipSoundPath ?? Loc.T("settings.default.chime"), actions);
        }

        private void Overlay(StackPanel page)
        {
            Header(page, "\uE7F4", Loc.T("settings.overlay"),
                Loc.T("settings.notifications.shown.over.your.game"), titleIcon: true);

            StackPanel card = Card(page, Loc.T("settings.in.game.overlay"));

            Row(card, Loc.T("settings.show.overlay.notifications"),
                Loc.T("settings.shown.over.borderless.and.windowed.games"),
                Switch(draft.ShowOverlay, delegate(bool value) { draft.ShowOverlay = value; }));

            StackPanel stats = Card(page, Loc.T("settings.stats.overlay"));

            Row(stats, Loc.T("settings.show.stats.overlay"),
                Loc.T("settings.stats.overlay.what"),
                Switch(draft.ShowStatsOverlay, delegate(bool value) { draft.ShowStatsOverlay = value; }));

            // The four corner names are fixed strings stored in draft.StatsOverlayCorner. Only the
            // labels are translated.
            Row(stats, Loc.T("settings.stats.overlay.corner"), control: Dropdown(new[]
                {
                    (Loc.T("settings.top.left"), "top-left"),
                    (Loc.T("settings.top.right"), "top-right"),
                    (Loc.T("settings.bottom.left"), "bottom-left"),
                    (Loc.T("settings.bottom.right"), "bottom-right")
                }, draft.StatsOverlayCorner,
                delegate(string value) { draft.StatsOverlayCorner = value; }, 200, false));
        }

        private void LiveSettings(StackPanel page)
        {
            Header(page, "\uE93E", Loc.T("settings.pov.live"),
                Loc.T("settings.stream.to.twitch.youtube.and.kick") +
                Loc.T("settings.streaming.runs.alongside.recording.so.your"),
                titleIcon: false);

            // This switch re-renders the page, because everything below it is built only when live
            // is on.
            StackPanel switches = Card(page, Loc.T("settings.pov.live"));
            Row(switches, Loc.T("settings.turn.on.pov.live"),
                Loc.T("settings.adds.go.live.to.pov.the"),
                Switch(draft.LiveEnabled, delegate(bool value) { draft.LiveEnabled = value; Render(); }));

            // With live off, the page stops after the first card.
            if (!draft.LiveEnabled)
            {
                return;
            }

            // When signed out, a sign-in row is added to the same card, but the rest of the
            // settings are still built.
            if (!Account.SignedIn)
            {
                Row(switches, Loc.T("settings.sign.in.to.go.live"),
                    Loc.T("settings.pov.live.needs.your.discord.account"),
                    Ui.Button(Loc.T("settings.sign.in.with.discord"), null, "AccentButton",
                        delegate { _ = PeopleUi.SignInAsync(); }));
            }

            // Every platform there is: a broadcast can go to as many of them
            // at once as the ones ticked here.
            StackPanel platforms = Card(page, Loc.T("settings.where.to.stream"));
            // A snapshot of the targets as they were at render time. Every row and card below is
            // decided from this list.
            List<string> ticked = draft.LiveTargets.ToList();
            foreach (LivePlatform platform in LivePlatform.All)
            {
                string id = platform.Id;
                bool on = ticked.Contains(id);
                // The "main platform" note appears only on the first ticked platform, and only
                // when more than one is ticked.
                Row(platforms, platform.Name,
                    on && ticked.Count > 1 && ticked[0] == id ? Loc.T("settings.main.platform.stream.titles.and.the") : null,
                    Switch(on, delegate(bool value)
                    {
                        // The new list keeps LivePlatform.All's order. The toggled id takes the
                        // switch's value and every other id keeps its current membership. With All
                        // = A, B, C and targets {A, C}, turning B on gives A, B, C and turning A
                        // off gives C.
                        List<string> next = LivePlatform.All.Select(p => p.Id)
                            .Where(t => t == id ? value : draft.LiveTargets.Contains(t)).ToList();
                        if (next.Count == 0)
                        {
                            return;   // there has to be at least one to stream to
                        }
                        draft.LivePlatforms = next;
                        Render();
                    }));
            }

            // With several, says what that costs: each platform is its own
            // upload.
            double each = (Live.Quality(draft.LiveQuality).Kbps
                + LiveOptions.Default.Audio) / 1000.0;
            // `each` is the quality's Kbps plus LiveOptions.Default.Audio, divided by 1000. For
            // example, 6000 and 160 give 6.16 per platform, so three platforms pass a total of
            // 18.48, 6.16, 3 and 27.72 (the total times 1.5) to the note.
            Row(platforms, ticked.Count > 1 ? Loc.F("settings.streaming.to.0.platforms", ticked.Count) : Loc.T("settings.multistreaming"),
                ticked.Count > 1
                    ? Loc.F("settings.multistream.note", each * ticked.Count, each, ticked.Count, each * ticked.Count * 1.5)
                    : Loc.T("settings.turn.on.more.than.one.platform"));

            // One key card per ticked platform, in LivePlatform.All order.
            foreach (LivePlatform platform in LivePlatform.All.Where(p => ticked.Contains(p.Id)))
            {
                StackPanel keys = Card(page, platform.Name);

                // The PasswordBox and the TextBox share one Grid cell. The Show button swaps which
                // of the two is visible, and both start with the saved key.
                PasswordBox hidden = new()
                {
                    Password = LiveKey.Get(platform.Id) ?? "",
                    Width = 300,
                    FontSize = 14,
                    Padding = new Thickness(10, 8, 10, 8),
                    Background = Ui.Res("Elevated"),
                    Foreground = Ui.Res("Text"),
                    BorderThickness = new Thickness(0),
                    CaretBrush = Ui.Res("Text"),
                };
                // The plain box starts collapsed, so the key is masked by default.
                TextBox shown = new()
                {
                    Style = St("Input"),
                    Width = 300,
                    FontSize = 14,
                    Visibility = Visibility.Collapsed,
                };

                // Changes made while hidden are written through when it loses
                // the keyboard, not on every keypress.
                hidden.PasswordChanged += delegate { if (shown.Text != hidden.Password) shown.Text = hidden.Password; };
                // Each mirror assigns only when the two differ. Without that check, setting one
                // box would raise the other's change event and bounce back.
                shown.TextChanged += delegate { if (hidden.Password != shown.Text) hidden.Password = shown.Text; };

                // This holds the last key that started a channel lookup. It is captured separately
                // for each platform card.
                string keyBefore = LiveKey.Get(platform.Id) ?? "";
                void SaveKey()
                {
                    // The value is read from whichever box is visible and trimmed, then saved even
                    // when empty.
                    string value = (hidden.Visibility == Visibility.Visible ? hidden.Password : shown.Text).Trim();
                    LiveKey.Set(platform.Id, value);

                    // A new key may belong to another channel, so the channel
                    // is looked up again.
                    if (value == keyBefore || value.Length == 0)
                    {
                        return;
                    }
                    // This is updated before the lookup, so leaving the box again with the same
                    // key does not look the channel up twice.
                    keyBefore = value;

                    // The callback stores the channel name, or an empty name with the URL when
                    // nothing was found. It copies a found name with CopyForPaste and records
                    // "found" or "not-found". It re-renders only when a name came back.
                    _ = Live.FillChannelFromKeyAsync(platform, this, (name, channelUrl) =>
                    {
                        draft.SetChannel(platform.Id, name ?? "", channelUrl);
                        name?.CopyForPaste();
                        Live.NoteLookup(name != null ? "found" : "not-found");
                        if (name != null)
                        {
                            Render();
                        }
                    });
                }
                // Leaving either box saves, so the key is written whichever one the person typed
                // in.
                hidden.LostKeyboardFocus += delegate { SaveKey(); };
                shown.LostKeyboardFocus += delegate { SaveKey(); };

                System.Windows.Controls.Button show = Ui.Button(Loc.T("settings.show"), null, "GhostButton");
                show.Click += delegate
                {
                    // The current password is copied into the plain box before the swap, so the
                    // text is up to date whichever way the toggle goes.
                    bool wasHidden = hidden.Visibility == Visibility.Visible;
                    shown.Text = hidden.Password;
                    hidden.Visibility = wasHidden ? Visibility.Collapsed : Visibility.Visible;
                    shown.Visibility = wasHidden ? Visibility.Visible : Visibility.Collapsed;
                };

                System.Windows.Controls.Button paste = Ui.Button(Loc.T("settings.paste"), Ic.Check, "GhostButton", delegate
                {
                    // With no text on the clipboard, the key becomes empty.
                    string text = System.Windows.Clipboard.ContainsText() ? System.Windows.Clipboard.GetText() : "";
                    if (hidden.Visibility == Visibility.Visible)
                    {
                        // The pasted text goes into the visible box. The mirror handlers then copy
                        // it into the other box.
                        hidden.Password = text;
                    }
                    else
                    {
                        shown.Text = text;
                    }
                    // The paste is saved at once, without waiting for focus to leave. Its lookup
                    // does not compare against keyBefore, so it runs on every paste.
                    LiveKey.Set(platform.Id, text.Trim());
                    _ = Live.FillChannelFromKeyAsync(platform, this, (name, channelUrl) =>
                    {
                        draft.SetChannel(platform.Id, name ?? "", channelUrl);
                        name?.CopyForPaste();
                        Live.NoteLookup(name != null ? "found" : "not-found");
                        if (name != null)
                        {
                            Render();
                        }
                    });
                });

                Row(keys, Loc.T("settings.stream.key"),
                    Loc.F("settings.from.your.0.dashboard", platform.Name),
                    Ui.Row(new Grid { Children = { hidden, shown } }, show, paste));

                // This opens the platform's key page, from Live.KeyPage, in the browser.
                Row(keys, Loc.T("settings.where.s.my.key"), control: Ui.Button(Loc.F("settings.open.0", platform.Name), Ic.Broadcast, "GhostButton", delegate { OpenUrl(Live.KeyPage(platform.Id)); }));

                // The box is prefilled from the draft's channel for this platform. Names are
                // limited to 60 characters.
                TextBox name = new()
                {
                    Style = St("Input"),
                    Width = 300,
                    FontSize = 14,
                    Text = draft.ChannelFor(platform.Id),
                    MaxLength = 60,
                };
                // Every keystroke stores the trimmed name. A non-empty name is also passed to
                // CopyForPaste.
                name.TextChanged += delegate
                {
                    draft.SetChannel(platform.Id, name.Text.Trim());
                    if (name.Text.Trim().Length > 0)
                    {
                        name.Text.Trim().CopyForPaste();
                    }
                };
                Row(keys, Loc.T("settings.channel.name"), Loc.F("settings.your.0.channel.so.pov.can", platform.Name),
                    name);
            }

            StackPanel stream = Card(page, Loc.T("settings.stream"));

            // The three quality values are fixed strings kept in draft.LiveQuality. Only the
            // labels are translated.
            Row(stream, Loc.T("settings.quality"), Loc.T("settings.720p.at.30.fps.6.mbps"),
                Dropdown(new[] { (Loc.T("settings.720p.30.fps.recommended"), "720p30"), (Loc.T("settings.720p.60.fps"), "720p60"), (Loc.T("settings.1080p.60.fps"), "1080p60") }, draft.LiveQuality,
                    delegate(string value) { draft.LiveQuality = value; }, 230, true));

            // -1 streams the same screen the recording uses.
            System.Windows.Forms.Screen[] monitors = System.Windows.Forms.Screen.AllScreens;
            // The first choice stores -1. Each screen then stores its index in AllScreens, labeled
            // for example "Screen 2 (1920×1080)", with ", main" added for the primary screen.
            var choices = new List<(string Label, int Value)> { (Loc.T("settings.same.as.recording"), -1) };
            for (int m = 0; m < monitors.Length; m++)
            {
                choices.Add(($"Screen {m + 1} ({monitors[m].Bounds.Width}×{monitors[m].Bounds.Height}{(monitors[m].Primary ? ", main" : "")})", m));
            }
            // The subtitle depends on draft.UsesCard, which is read when the page is rendered.
            Row(stream, Loc.T("settings.screen"), draft.UsesCard
                    ? Loc.T("settings.while.pov.records.your.capture.card")
                    : Loc.T("settings.everything.on.this.screen.is.streamed"),
                Dropdown(choices, draft.LiveMonitor,
                    delegate(int value) { draft.LiveMonitor = value; }, 260, false));

            // The subtitle text depends on whether draft.AudioMode is "split".
            Row(stream, Loc.T("settings.game.audio"), draft.AudioMode == "split"
                    ? Loc.T("settings.the.game.you.re.playing")
                    : Loc.T("settings.everything.you.hear"),
                Switch(draft.LiveGameAudio, delegate(bool value) { draft.LiveGameAudio = value; }));

            Row(stream, Loc.T("settings.microphone"), Loc.T("settings.uses.your.mic.settings.from.audio"),
                Switch(draft.LiveMicrophone, delegate(bool value) { draft.LiveMicrophone = value; }));

            // Voice chat can only be changed when the audio mode is "split". In any other mode the
            // row is shown but disabled.
            Row(stream, Loc.T("settings.voice.chat"), Loc.T("settings.discord.and.other.voice.apps.off"),
                Switch(draft.LiveVoiceChat, delegate(bool value) { draft.LiveVoiceChat = value; }),
                enabled: draft.AudioMode == "split");

            StackPanel hotkeys = Card(page, Loc.T("settings.go.live"));
            // The hotkey box allows clearing, and the kebab menu's action sets the hotkey to an
            // empty string.
            Row(hotkeys, Loc.T("settings.go.live.hotkey"), Loc.T("settings.starts.or.ends.the.stream.not"),
                HotkeyControls(
                    KeyBox(draft.LiveHotkey, delegate(string value) { draft.LiveHotkey = value; }, allowClear: true, width: 308),
                    Kebab(delegate { draft.LiveHotkey = ""; })));
        }

        private void Startup(StackPanel page)
        {
            Header(page, "\uE7E8", Loc.T("settings.startup"), Loc.T("settings.how.pov.starts.with.windows"),
                titleIcon: true);

            StackPanel card = Card(page, Loc.T("settings.startup"));

            // Both startup switches only write into draft.
            Row(card, Loc.T("settings.launch.automatically"), Loc.T("settings.start.pov.when.you.sign.in"),
                Switch(draft.StartWithWindows, delegate(bool value) { draft.StartWithWindows = value; }));

            Row(card, Loc.T("settings.start.minimized"), Loc.T("settings.start.in.the.system.tray.without"),
                Switch(draft.StartMinimized, delegate(bool value) { draft.StartMinimized = value; }));

            StackPanel language = Card(page, Loc.T("settings.language.card"));

            // The first option stores an empty value, meaning follow Windows. Its label names
            // whichever of Loc.Languages Loc.Resolve picks for the current UI culture.
            var options = new List<(string Label, string Value)>
            {
                (Loc.F("settings.language.windows", LanguageName(Loc.Resolve(CultureInfo.CurrentUICulture.Name, Loc.Languages))), ""),
            };
            // Then one entry per supported language, each labeled in its own language.
            options.AddRange(Loc.Languages.Select(code => (LanguageName(code), code)));

            // Takes effect at once, like every other setting on this page, so
            // that the person does not have to restart to see the new language.
            // The page is rebuilt in place rather than turning into a message
            // about having done so.
            Row(language, Loc.T("settings.language.title"),
                Loc.T("settings.language.description"),
                Dropdown(options, draft.Language,
                    delegate(string value)
                    {
                        // The language is stored and applied right away. The rebuild is queued
                        // through BeginInvoke, so it runs after this handler returns rather than
                        // while the dropdown that raised the change is still handling it.
                        draft.Language = value;
                        Loc.Use(value);
                        Dispatcher.BeginInvoke(new Action(delegate
                        {
                            BuildNavAgain();
                            Render();
                        }));
                    }, 240, false));
        }

        /// <summary>
        /// The name of a language in its own words, starting with a capital.
        /// </summary>
        private static string LanguageName(string code)
        {
            try
            {
                // NativeName gives the name in its own language. Its first character is uppercased
                // with that culture's rules, so "français" becomes "Français". An empty name falls
                // back to the code.
                string text = CultureInfo.GetCultureInfo(code).NativeName;
                return text.Length == 0 ? code : char.ToUpper(text[0], CultureInfo.GetCultureInfo(code)) + text[1..];
            }
            catch (CultureNotFoundException)
            {
                // A code that .NET does not recognise as a culture is shown as the raw code.
                return code;
            }
        }

        /// <summary>The list down the side again, after its text may have changed.</summary>
        private void BuildNavAgain()
        {
            // The panel and the dictionary are both cleared before BuildNav refills them, so
            // entries are not added twice.
            nav.Children.Clear();
            navItems.Clear();
            BuildNav();
            // The radio button for the current section is checked again, if the rebuilt list still
            // has that section.
            if (navItems.TryGetValue(section, out RadioButton? chosen))
            {
                chosen.IsChecked = true;
            }
        }
    }
}
