/*
 * Builds the Share tab for the current clip and runs the shares the user picks. BuildSharePanel is
 * rebuilt each time the tab is checked. For video it gathers the destinations in chosen, plus a
 * caption, tags, vertical and fill choices and a Discord size, most of which are saved straight
 * into the app settings. ShareChosenAsync then runs one job per chosen place at the same time,
 * each with a row in jobRows that shows progress and a cancel link. The Discord file goes to the
 * clipboard, the link goes through ShareAsync, and the social places either post through their
 * APIs or are collected for a single AssistedShare sheet at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace POV;

/// <summary>Sending a clip on, from the sidebar: one submit, cuts for every chosen place.</summary>
public partial class ClipViewer
{
    /// <summary>
    /// Filled once from the last-used places and kept for the viewer's lifetime, so the choices
    /// stay the same while moving between clips.
    /// </summary>
    HashSet<string>? chosen;
    /// <summary>
    /// The caption box from the latest panel build; it is read when a share starts.
    /// </summary>
    TextBox? captionBox;
    /// <summary>
    /// Stays null until the panel is built; ShareChosenAsync does nothing without it.
    /// </summary>
    StackPanel? jobRows;
    /// <summary>
    /// The probe result for the crop overlay, fetched once and then reused.
    /// </summary>
    SourceInfo? shareInfo;

    static Settings ShareSettings => App.CurrentSettings;

    /// <summary>
    /// This order sets the order of the checkboxes and of the jobs; the keys are matched in
    /// ShareChosenAsync.
    /// </summary>
    static readonly (string key, string label)[] Places =
    {
        ("discord", "Discord file"),
        ("link", "povshare link"),
        ("x", "X"),
        ("tiktok", "TikTok"),
        ("instagram", "Instagram"),
        ("youtube", "YouTube Shorts"),
    };

    static readonly string[] CaptionEmoji = { "🔥", "💀", "😂", "🎯", "🏆", "👑", "💯", "😱", "🤯", "😎", "🗿", "🫡" };

    /// <summary>Shown automatically when the share button from the card opens the viewer.</summary>
    public void ShowShare()
    {
        // Checking the tab raises Tab_Checked, which builds this panel.
        ShareTab.IsChecked = true;
    }

    void BuildSharePanel()
    {
        var s = App.CurrentSettings;
        // The panel is rebuilt from scratch each time; the choices survive through chosen and the
        // settings.
        SharePanel.Children.Clear();

        void Head(string text, double top = 18)
        {
            var label = Ui.Text(text, 13, "TextSecondary", FontWeights.Bold);
            label.Margin = new Thickness(0, top, 0, 8);
            SharePanel.Children.Add(label);
        }

        void Note(string text)
        {
            var label = Ui.Text(text, 12.5, "TextMuted", wrap: true);
            label.Margin = new Thickness(0, 2, 0, 6);
            SharePanel.Children.Add(label);
        }

        // Destinations, cuts and the like only make sense for video.
        chosen ??= new HashSet<string>(s.ShareLastTargets);

        // Screenshots get a simpler panel with no range, shape or size options.
        if (entry.IsImage) { BuildPictureShare(Head, Note); return; }

        // The cut follows the range handles, not a fixed length: that is what you see in the
        // strip, and what "nothing changes" means for a whole clip.
        var trimmed = duration > 0 && (trimIn > 0.05 || trimOut < duration - 0.05);
        // Uses the same 0.05 s test as UpdateTrimActions, so a range that nearly covers the clip
        // reads as the whole clip.
        Note(trimmed ? Loc.F("share.shares.the.part.you.picked.on", ClipLibrary.FormatTime(trimOut - trimIn))
                     : Loc.T("share.shares.the.whole.clip.drag.the"));
        Head(Loc.T("share.where"), 6);

        // Where it goes.
        var row = new WrapPanel();
        var boxes = new List<CheckBox>();
        foreach (var (key, label) in Places)
        {
            var box = new CheckBox
            {
                Content = label,
                IsChecked = chosen.Contains(key),
                Margin = new Thickness(0, 0, 16, 8),
                Tag = key,
            };
            // Each box edits chosen directly and rechecks whether the crop overlay applies.
            box.Checked += (_, _) => { chosen.Add(key); RefreshCropFrame(); };
            box.Unchecked += (_, _) => { chosen.Remove(key); RefreshCropFrame(); };
            boxes.Add(box);
            row.Children.Add(box);
        }
        var everywhere = new Button
        {
            Style = (Style)FindResource("LinkButton"), Content = Loc.T("share.everywhere"),
            Margin = new Thickness(0, 0, 0, 8),
        };
        // Checking each box raises its Checked handler, so chosen fills through the same path as a
        // manual click.
        everywhere.Click += (_, _) => { foreach (var b in boxes) b.IsChecked = true; };
        row.Children.Add(everywhere);
        SharePanel.Children.Add(row);

        Head(Loc.T("share.caption"));

        // The words that go with it on the places that accept them.
        var titleBox = new TextBox
        {
            Style = (Style)FindResource("Input"), MinHeight = 60,
            AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, FontSize = 14,
        };
        // Starts from the clip's own title when it has one.
        titleBox.Text = entry.IsNamed ? entry.Title : "";
        captionBox = titleBox;
        SharePanel.Children.Add(captionBox);

        // Quick emoji for the caption; clicking one inserts it at the caret.
        var emoji = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
        foreach (var e in CaptionEmoji)
        {
            // Stickers are real images, so they arrive coloured; without the art set,
            // the text character stands in.
            var picture = OverlayRenderer.Stickers.Image(e);
            FrameworkElement graphic = picture == null
                ? new TextBlock { Text = e, FontFamily = new FontFamily("Segoe UI Emoji"), FontSize = 16 }
                : new Image { Source = picture, Width = 20, Height = 20 };

            var button = new Button
            {
                Content = graphic,
                Style = (Style)FindResource("GhostButton"), Padding = new Thickness(4),
                Margin = new Thickness(0, 0, 2, 0), ToolTip = e,
            };
            button.Click += (_, _) =>
            {
                // The emoji goes in at the caret, which then moves by e.Length. These emoji sit
                // outside the Basic Multilingual Plane, so each one is two UTF-16 units;
                // "🔥".Length is 2.
                var caret = captionBox.CaretIndex;
                captionBox.Text = captionBox.Text.Insert(caret, e);
                captionBox.CaretIndex = caret + e.Length;
                captionBox.Focus();
            };
            emoji.Children.Add(button);
        }
        SharePanel.Children.Add(emoji);

        // Tags are saved when the box loses focus. The tooltip and the note show the game's tag,
        // or the "none" text.
        var tags = new TextBox { Style = (Style)FindResource("Input"), Text = s.ShareTags, FontSize = 13.5, Margin = new Thickness(0, 6, 0, 0) };
        tags.ToolTip = Loc.F("share.tags.tooltip", Share.GameTag(entry.Game) ?? Loc.T("share.tags.none"));
        tags.LostFocus += (_, _) => { s.ShareTags = tags.Text.Trim(); App.SaveCurrentSettings(); };
        SharePanel.Children.Add(tags);
        Note(Loc.F("share.tags.note", Share.GameTag(entry.Game) ?? Loc.T("share.tags.none")));

        // The preview, so you can see which part of the frame is kept: the clip's shape with
        // the 9:16 window that Shorts, TikTok and Reels will show. Drag that window to favour
        // your character when they are not in the middle.
        Head(Loc.T("share.shape"));
        var targets = new WrapPanel();
        // One checkbox per social target; each change is saved to ShareVerticalFor at once and
        // rechecks the overlay.
        foreach (var t in ShareTarget.Social)
        {
            var box = new CheckBox
            {
                Content = Loc.F("share.9.16.for.0", t.Name), IsChecked = s.ShareVerticalFor.Contains(t.Key),
                Margin = new Thickness(0, 0, 14, 8),
            };
            // Focus moves right after each of these, and a change made then is lost along with the window.
            box.Checked  += (_, _) => { if (!s.ShareVerticalFor.Contains(t.Key)) s.ShareVerticalFor.Add(t.Key); App.SaveCurrentSettings(); RefreshCropFrame(); };
            box.Unchecked += (_, _) => { s.ShareVerticalFor.Remove(t.Key); App.SaveCurrentSettings(); RefreshCropFrame(); };
            targets.Children.Add(box);
        }
        SharePanel.Children.Add(targets);

        var fills = new WrapPanel();
        foreach (var (key, label) in new[] { ("crop", Loc.T("share.crop.to.fill.drag.the.frame")), ("blur", Loc.T("share.whole.picture.over.a.blurred.copy")) })
        {
            // The group name includes this viewer's hash code, so these buttons don't join
            // same-named radio groups elsewhere in the window.
            var choice = new RadioButton
            {
                Content = label, IsChecked = s.ShareFill == key,
                GroupName = "sharefill" + GetHashCode(),
                Margin = new Thickness(0, 0, 0, 6),
            };
            choice.Checked += (_, _) => { s.ShareFill = key; App.SaveCurrentSettings(); RefreshCropFrame(); };
            fills.Children.Add(choice);
        }
        SharePanel.Children.Add(fills);

        Head(Loc.T("share.discord.size"));
        var picker = new WrapPanel();
        // 0 stands for Original, which ShareChosenAsync turns into no size limit.
        foreach (var (mb, label) in new[] { (10, "10 MB"), (50, "50 MB (Nitro Basic)"), (500, "500 MB (Nitro)"), (0, "Original") })
        {
            var choice = new RadioButton
            {
                Style = (Style)FindResource("Chip"),
                GroupName = "discordmb" + GetHashCode(),
                Content = label,
                IsChecked = s.DiscordMb == mb,
                Margin = new Thickness(0, 0, 6, 6),
            };
            choice.Checked += (_, _) => { s.DiscordMb = mb; App.SaveCurrentSettings(); };
            picker.Children.Add(choice);
        }
        SharePanel.Children.Add(picker);

        // Starts ShareChosenAsync without awaiting it; progress shows in the job rows.
        var send = Ui.Button(Loc.T("share.share"), "\uE72D", "AccentButton", () => ShareChosenAsync());
        send.Margin = new Thickness(0, 16, 0, 0);
        send.HorizontalAlignment = HorizontalAlignment.Left;
        send.Padding = new Thickness(18, 10, 18, 10);
        SharePanel.Children.Add(send);
        Note(Loc.T("share.x.tiktok.instagram.and.youtube.open"));

        // Every job's progress and finished link, in the place where the share happened,
        // instead of a pop-up you have to find.
        jobRows = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
        SharePanel.Children.Add(jobRows);

        // The frame, only when it would change what a place gets.
        RefreshCropFrame();
    }

    /// <summary>Screenshots are pictures: there is no moment, no length and no Discord cap to fit.</summary>
    void BuildPictureShare(Action<string, double> head, Action<string> note)
    {
        // Copy picture puts the file on the clipboard. Each social tile opens the hand-off sheet
        // for that one place, with a caption built from only the game and tags, cut to that
        // place's limit.
        head(Loc.T("share.share.the.picture"), 6);
        var row = new WrapPanel();

        void tile(string label, Action click)
        {
            var t = Ui.Button(label, null, "BaseButton", click);
            t.Margin = new Thickness(0, 0, 8, 8);
            row.Children.Add(t);
        }

        tile(Loc.T("share.copy.picture"), () => FileShareOut.CopyFile(entry.FilePath));
        foreach (var target in new[] { ShareTarget.X, ShareTarget.Instagram, ShareTarget.TikTok })
        {
            tile(target.Name, () => AssistedShare.Show(new[] { new AssistedShare.Item(
                target, entry.FilePath, Share.Caption("", entry.Game, ShareSettings.ShareTags, target.CaptionLimit)) }, true));
        }
        SharePanel.Children.Add(row);
        note(Loc.T("share.copy.picture.pastes.it.as.a"));
    }

    /// <summary>
    /// Cut the chosen clip once per chosen place, to each one's rules.
    ///
    /// Cut together rather than one after another, as editor exports are.
    /// </summary>
    async Task ShareChosenAsync()
    {
        // Nothing happens without a chosen place, FFmpeg, or a built panel.
        if (chosen == null || chosen.Count == 0 || ffmpeg == null || jobRows == null) return;
        var s = ShareSettings;
        var clip = entry;
        s.ShareLastTargets = chosen.ToList();     // next time, check what was just checked
        App.SaveCurrentSettings();

        // With a known length the trim range is used. Otherwise the whole clip is shared, from 0
        // to the probed length, or to 0 if the probe fails.
        var from = duration > 0 ? trimIn : 0;
        var to = duration > 0 ? trimOut : (await EditRender.ProbeAsync(ffmpeg!, entry.FilePath))?.Duration ?? 0;
        var text = captionBox?.Text ?? "";

        // Collected as the rows finish, so the hand-off sheet opens once for all of them.
        var assisted = new List<AssistedShare.Item>();

        // This local list holds the tasks; this.jobs, the field, holds their cancellation sources.
        var jobs = new List<Task>();
        foreach (var key in Places.Select(p => p.key).Where(chosen.Contains))
        {
            var cancel = new CancellationTokenSource();
            this.jobs.Add(cancel);
            // The newest row appears at the top.
            var (status, bar) = JobRow(Places.First(p => p.key == key).label, cancel);
            // Made on the UI thread, so updates to the bar and status run there.
            var progress = new Progress<double>(f => { bar.Value = f; status.Text = Loc.F("share.preparing.0.p0", f); });

            // The row belongs to the UI thread; the work runs off it.
            void Say(string message) => Dispatcher.BeginInvoke(() => status.Text = message);

            // Each job runs on the thread pool, and all of them run at once.
            jobs.Add(Task.Run(async () =>
            {
              try
              {
                // A link is the viewer's own share, so it runs there.
                if (key == "link")
                {
                    // ShareAsync must run on the UI thread. InvokeAsync then yields a Task<Task>,
                    // and Unwrap waits for the inner share itself.
                    await Dispatcher.InvokeAsync(() => ShareAsync()).Task.Unwrap();
                    Say(Loc.T("share.link.copied"));
                    return;
                }

                if (key == "discord")
                {
                    // The size the chip chose is the cap the cut is made for, not just
                    // printed on it: the part that fits, not a file Discord rejects.
                    var limit = s.DiscordMb > 0 ? s.DiscordMb * 1_000_000L : long.MaxValue;
                    // The cap is in bytes: 50 MB gives 50,000,000 and Original gives
                    // long.MaxValue. Fit returns the range to encode and whether it had to cut; a
                    // kept length of 23.6 s is reported as 24 s.
                    var (f0, t0, cut) = Share.Fit(from, to, ShareTarget.Discord, limit);
                    // The Discord cut is never vertical and uses a centred crop position.
                    var file = await SharePrep.PrepareAsync(ffmpeg!, s,
                        new SharePrep.Request(clip.FilePath, f0, t0,
                            false, 0.5, "crop", limit, 60), progress, cancel.Token);
                    // The clipboard and the row both want the UI thread.
                    await Dispatcher.InvokeAsync(() =>
                    {
                        // On the UI thread: copy the file, report it, and add a drag tile to the
                        // row's text panel.
                        var copied = FileShareOut.CopyFile(file);
                        status.Text = (copied ? Loc.T("share.copied.paste.it.into.discord") : Loc.T("share.ready.the.clipboard.was.busy.drag"))
                            + (cut ? $" · only the last {t0 - f0:0} s fit in {s.DiscordMb} MB" : "");
                        bar.Value = 1;
                        AddDragTile(status.Parent as Panel, file);
                    });
                    return;
                }

                var target = ShareTarget.ByKey(key);
                // Other places fit the range to their own rules with no byte cap; their size limit
                // goes to SharePrep instead.
                var (from2, to2, trimmed) = Share.Fit(from, to, target, null);
                // Vertical is chosen per place; the crop position and fill come from the settings
                // the overlay edits.
                var vertical = s.ShareVerticalFor.Contains(key);
                var file2 = await SharePrep.PrepareAsync(ffmpeg!, s,
                    new SharePrep.Request(clip.FilePath, from2, to2,
                        vertical, s.ShareCropPosition, s.ShareFill, target.MaxBytes, 60), progress, cancel.Token);

                // Post it for them when X, TikTok or YouTube are connected. A post that fails
                // says why, unless the place is not connected: that falls through to the
                // normal hand off below.
                var caption = Share.Caption(text, clip.Game, s.ShareTags, target.CaptionLimit);
                // API posting runs only when it is enabled, the place is YouTube, X or TikTok, and
                // tokens exist.
                if (s.ShareApiPosting && (key == "youtube" || key == "x" || key == "tiktok") && ShareApis.Tokens != null)
                    try
                    {
                        // The two-hour timeout lets long uploads finish rather than stopping at
                        // HttpClient's default.
                        using var api = new HttpClient { Timeout = TimeSpan.FromHours(2) };
                        // This Progress is created on a pool thread with no UI context, so it
                        // posts each update through the Dispatcher itself.
                        var uploading = new Progress<double>(f => Dispatcher.BeginInvoke(() =>
                        {
                            bar.Value = f;
                            status.Text = Loc.F("share.uploading.0.p0", f);
                        }));
                        var made = key == "x" ? await ShareApis.XAsync(api, file2, caption, uploading, cancel.Token)
                            : key == "youtube" ? await ShareApis.YouTubeAsync(api, file2, clip.DisplayTitle, caption, uploading, cancel.Token)
                            : await ShareApis.TikTokAsync(api, file2, uploading, cancel.Token);
                        // TikTok receives the file in the user's inbox to finish there; the other
                        // places report the posted URL.
                        Say(key == "tiktok" ? "Sent to your TikTok inbox: finish the post in the app" : "Posted: " + made.Url);
                        return;
                    }
                    catch (ShareApis.PostException pe) when (!pe.Message.StartsWith("Connect", StringComparison.Ordinal))
                    {
                        Say(pe.TooLong ? Loc.F("share.too.long.for.your.0.account", target.Name) : pe.Message);
                        return;
                    }
                    catch (ShareApis.PostException) { /* fall through to sending it out */ }

                // The cover is the only thing that decides how the clip looks on the
                // grid, so it always comes along: the cut in every part, and the caption
                // and tags that sit under it. Everything left to them asks instead.
                lock (assisted) assisted.Add(new AssistedShare.Item(target, file2, caption));
                Say(Loc.T("share.ready.finish.in.your.browser") + (trimmed ? $" · trimmed to the last {to2 - from2:0} s ({target.Name}'s limit)" : ""));
              }
              catch (OperationCanceledException) { Say("Cancelled"); }
              catch (InvalidOperationException ex) { Say(cancel.IsCancellationRequested ? "Cancelled" : ex.Message); }
              catch (Exception ex) { Say(ex.Message); }
            }));
        }

        // Waits for every job, including ones that were cancelled.
        await Task.WhenAll(jobs);

        // The sheet opens once, with places in ShareTarget.Social order rather than the order they
        // finished.
        if (assisted.Count > 0)
            AssistedShare.Show(assisted.OrderBy(a => Array.FindIndex(ShareTarget.Social, t => t == a.Target)), true);
    }

    /// <summary>The jobs started from this viewer.</summary>
    readonly List<CancellationTokenSource> jobs = new();

    /// <summary>One row: the place, its state, and a way to stop; added at the top.</summary>
    (TextBlock status, ProgressBar bar) JobRow(string name, CancellationTokenSource cancel)
    {
        // A title, a status line, a 0–1 progress bar and a cancel link docked right.
        var title = Ui.Text(name, 14, "Text", FontWeights.SemiBold);
        var status = Ui.Text(Loc.T("share.starting"), 12.5, "TextSecondary", wrap: true);
        var bar = new ProgressBar { Height = 3, Maximum = 1, Margin = new Thickness(0, 4, 0, 0) };
        var stop = new Button { Style = (Style)FindResource("LinkButton"), Content = Loc.T("share.cancel"), VerticalAlignment = VerticalAlignment.Top };
        // Cancel only signals the token; the job itself reports "Cancelled" once its work stops.
        stop.Click += (_, _) => cancel.Cancel();

        var row = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        DockPanel.SetDock(stop, Dock.Right);
        row.Children.Add(stop);
        row.Children.Add(new StackPanel { Children = { title, status, bar } });

        // Inserted at index 0, so newer rows sit above older ones.
        jobRows!.Children.Insert(0, row);
        return (status, bar);
    }

    /// <summary>The piece ready for dragging into Discord, sitting where it was cut.</summary>
    static void AddDragTile(Panel? into, string file)
    {
        // The tile goes into the row's text panel; with no panel it is skipped.
        if (into == null) return;

        var tile = new Border
        {
            Margin = new Thickness(0, 6, 0, 0), Padding = new Thickness(10, 6, 10, 6),
            CornerRadius = new CornerRadius(6), Background = Ui.Res("Elevated"),
            BorderBrush = Ui.Res("Accent"), BorderThickness = new Thickness(1),
            Cursor = Cursors.Hand, HorizontalAlignment = HorizontalAlignment.Left,
            Child = Ui.Text(Loc.T("share.drag.me.into.discord"), 12.5),
            ToolTip = Path.GetFileName(file),
        };
        Point? down = null;
        // The press point is remembered; the drag starts only once the mouse has moved past the
        // system's minimum drag distance.
        tile.PreviewMouseLeftButtonDown += (_, e) => down = e.GetPosition(tile);
        tile.PreviewMouseMove += (_, e) =>
        {
            if (down is not { } start || e.LeftButton != MouseButtonState.Pressed) return;
            if ((e.GetPosition(tile) - start).Length < SystemParameters.MinimumHorizontalDragDistance) return;
            // Cleared so one press starts only one drag.
            down = null;
            FileShareOut.DragOut(tile, new[] { file });
        };
        into.Children.Add(tile);
    }
}
