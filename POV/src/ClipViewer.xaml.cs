/*
 * Shows one clip or screenshot from a list in a full-window overlay. The centre plays the video
 * above a thumbnail strip and waveform that serve as both seek bar and trim range, and the sidebar
 * holds the title, favourite, audio track, people, albums, profile and sharing controls. Load
 * resets every control for the current entry, then starts two tasks that wait until the file is no
 * longer being written: one opens playback, the other builds the strip images with FFmpeg.
 * Everything keys off the entry field: each async step captures the clip it started for and drops
 * its result if entry has changed since. The trim range lives in trimIn/trimOut seconds, and a 33
 * ms tick enforces it rather than the player.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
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
using POV.Playback;
using LineBreak = System.Windows.Documents.LineBreak;

namespace POV;

/// <summary>
/// Watches a clip: big player, a timeline you drag to trim, favorite/copy/reveal/delete,
/// arrow keys to move between clips.
/// </summary>
public partial class ClipViewer : UserControl
{
    /// <summary>
    /// The clips that the arrow keys and the prev/next buttons step through; the current position
    /// is found by searching this list for entry.
    /// </summary>
    readonly IReadOnlyList<ClipEntry> list;
    /// <summary>
    /// Path to FFmpeg. When it is null the strip, waveform, crop overlay and share jobs return
    /// early, while several other calls pass it on with the null-forgiving operator.
    /// </summary>
    readonly string? ffmpeg;
    readonly Action close;
    readonly Action<ClipEntry> openEditor;
    /// <summary>
    /// A false result makes Delete_Click reload the viewer instead of closing it.
    /// </summary>
    readonly Func<ClipEntry, bool> delete;
    /// <summary>
    /// About thirty ticks a second; each one moves the playhead and loops playback at the trim's
    /// out point.
    /// </summary>
    readonly DispatcherTimer tick = new() { Interval = TimeSpan.FromMilliseconds(33) };

    /// <summary>
    /// The clip on show. Async methods compare the clip they captured against this field to notice
    /// that the viewer has moved on.
    /// </summary>
    ClipEntry entry;
    /// <summary>
    /// Stays 0 until the player reports a length; X, Seconds, Seek, the ruler and the strip
    /// handlers all treat 0 as "no timeline yet".
    /// </summary>
    double duration;
    /// <summary>
    /// The trim range in seconds. Dragging keeps the two ends at least 0.5 s apart, and opening a
    /// clip resets the range to the whole clip.
    /// </summary>
    double trimIn, trimOut;
    bool playing;
    string? dragging;     // "in", "out" or "seek"
    /// <summary>
    /// Reset in Load, so each clip gets at most two quiet reloads after a failure.
    /// </summary>
    int playRetries;
    /// <summary>
    /// True only when a handle drag paused playback that was running, so the release resumes only
    /// what the drag itself stopped.
    /// </summary>
    bool resumeAfterDrag;
    /// <summary>
    /// Records that the press began on empty space, so a release closes the viewer only when the
    /// press started there too.
    /// </summary>
    bool backdropPressed;
    /// <summary>
    /// Cancelled whenever a newer comment load starts, so a slow, older request can't fill the
    /// panel.
    /// </summary>
    CancellationTokenSource? commentsLoad;
    /// <summary>
    /// Keeps ShareAsync from starting a second upload, and stops Load from resetting the Post label
    /// while its progress is showing.
    /// </summary>
    bool sharing;

    public ClipViewer(ClipEntry entry, IReadOnlyList<ClipEntry> list, string? ffmpeg,
                      Action close, Action<ClipEntry> openEditor, Func<ClipEntry, bool> delete)
    {
        InitializeComponent();
        this.entry = entry;
        this.list = list;
        this.ffmpeg = ffmpeg;
        this.close = close;
        this.openEditor = openEditor;
        this.delete = delete;

        tick.Tick += (_, _) => OnTick();
        // Load runs only once the control is in the tree, after it takes focus so key presses
        // reach OnKeyDown.
        Loaded += (_, _) => { Focus(); Load(); };
    }

    /// <summary>Silence playback (the route is changing away from this page).</summary>
    public void Stop()
    {
        // Stop is also the first step of Load and Delete_Click, so switching or deleting a clip
        // never leaves the old one playing or open.
        tick.Stop();
        Player.Stop();
        Player.Close();
    }

    void Load()
    {
        // Closing first releases the old clip's file, and stopping the tick keeps the playhead
        // from moving before the new length is known.
        Stop();
        // A zero trimOut makes Player_MediaOpened set the trim to the whole new clip.
        duration = trimIn = trimOut = 0;
        TrimActions.Visibility = Visibility.Collapsed;
        TitleBox.Text = entry.IsNamed ? entry.Title : "";
        DateText.Text = entry.Created.ToString("MMMM d, yyyy");
        LengthText.Text = entry.HasDuration ? entry.Duration : "—";
        KindIcon.Text = entry.KindGlyph;
        KindIcon.Foreground = entry.KindBrush;
        KindText.Text = entry.Kind switch
        {
            ClipKind.Screenshot => Loc.T("viewer.screenshot"),
            ClipKind.Session => Loc.T("viewer.long.recording"),
            _ => entry.Tag ?? Loc.T("viewer.clip"),
        };
        UpdateStar();
        ShowAlbums();
        ShowPeople();
        DiscordButton.Visibility = entry.IsImage ? Visibility.Collapsed : Visibility.Visible;
        // loadingProfile stops ProfileSwitch_Changed from treating this change made in code as the
        // user toggling the switch.
        loadingProfile = true;
        ProfileSwitch.IsChecked = ProfileClips.IsShown(entry.FilePath);
        loadingProfile = false;
        // Comments reload here only while their tab is open; otherwise Tab_Checked loads them when
        // the tab is chosen.
        if (CommentsTab.IsChecked == true) ShowCommentsAsync();
        CopyLabel.Text = Loc.T("viewer.copy.link");
        // During an upload the Post label shows progress, so it is reset only when no share is
        // running.
        if (!sharing) PostLabel.Text = Loc.T("viewer.post");
        // The buttons are only dimmed at the ends of the list; Move ignores steps that fall
        // outside it.
        PrevButton.Opacity = Index > 0 ? 1 : 0.3;
        NextButton.Opacity = Index < list.Count - 1 ? 1 : 0.3;

        // Cleared so the previous clip's strip and waveform don't show while the new ones are
        // built.
        Strip.Source = Wave.Source = null;
        PlayerError.Visibility = Visibility.Collapsed;
        // Screenshots get no player and no timeline, just the still image.
        if (entry.IsImage)
        {
            HideLoading();
            Player.Visibility = Visibility.Collapsed;
            TimelinePanel.Visibility = Visibility.Collapsed;
            Still.Visibility = Visibility.Visible;
            Still.Source = Thumbnails.Load(entry.FilePath, 480);
            return;
        }

        Player.Visibility = Visibility.Visible;
        TimelinePanel.Visibility = Visibility.Visible;
        Still.Visibility = Visibility.Collapsed;
        ShowLoading("Loading…");
        playRetries = 0;
        // One shared wait task means the file is polled once, and both playback and the strip
        // builder start only after it is free.
        var saved = WaitUntilSavedAsync(entry);
        _ = PlayAsync(entry, saved);
        _ = LoadTimelineImagesAsync(entry, saved);
    }

    async Task PlayAsync(ClipEntry shown, Task<bool> saved)
    {
        // A false result means the viewer moved on while waiting, so nothing is opened.
        if (!await saved) return;

        // The real engine plays the file itself (seeking mid-recording can jam the reader,
        // it needs the index the encoder writes when the clip is stopped, while Windows'
        // player can't open raw x264). Without the engine, fall back to a working copy.
        var source = ClipPlayer.EngineAvailable
            ? shown.FilePath
            : await PlaybackCopy.GetAsync(ffmpeg!, shown.FilePath);
        if (entry != shown) return;            // moved on while remuxing
        // The tick starts with playback, so the playhead and the trim loop run only while a clip
        // is open.
        Player.Source = new Uri(source);
        Player.Play();
        playing = true;
        tick.Start();
    }

    void ShowLoading(string text)
    {
        // Repeat calls only change the text; the spin animation starts once per showing, so it
        // doesn't jump back to zero.
        LoadingText.Text = text;
        if (LoadingCover.Visibility == Visibility.Visible) return;    // spin already going
        LoadingCover.Visibility = Visibility.Visible;
        SpinnerTurn.BeginAnimation(RotateTransform.AngleProperty,
            new System.Windows.Media.Animation.DoubleAnimation(0, 360, TimeSpan.FromSeconds(0.9)) { RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever });
    }

    void HideLoading()
    {
        LoadingCover.Visibility = Visibility.Collapsed;
        // A null animation removes the spin, so the spinner doesn't keep running while hidden.
        SpinnerTurn.BeginAnimation(RotateTransform.AngleProperty, null);
    }

    /// <summary>
    /// A clip that is still being saved is read up to the instant of loading, so the
    /// player cuts the end off when the save lands moments later. Wait until the writer
    /// lets go of the file before handing it over.
    /// </summary>
    async Task<bool> WaitUntilSavedAsync(ClipEntry shown)
    {
        // Polls every 400 ms. The open with FileShare.Read fails while another handle still has
        // write access, and an empty file also counts as not ready. It returns false only when
        // entry has changed. At the two-minute deadline it returns true for the clip still on
        // show, so playback is tried anyway.
        for (var deadline = DateTime.UtcNow.AddMinutes(2); DateTime.UtcNow < deadline;)
        {
            if (entry != shown) return false;             // moved on while waiting
            var path = shown.FilePath;
            var settled = await Task.Run(() =>
            {
                // The open runs on the thread pool so a slow disk doesn't stall the UI.
                try { using var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read); return s.Length > 0; }
                catch (IOException) { return false; }     // still locked for writing
                catch (UnauthorizedAccessException) { return false; }
            });
            if (settled) return entry == shown;

            if (entry != shown) return false;
            // Reached only after a failed open, so a file that opens at once never shows the
            // saving message.
            ShowLoading(Loc.T("viewer.still.saving.the.clip"));
            await Task.Delay(400);
        }
        return entry == shown;                            // give up at two minutes
    }

    /// <summary>
    /// Found by IndexOf on a copy of the list. It is -1 if entry is missing from the list; then
    /// Move(1) goes to the first clip and Move(-1) does nothing.
    /// </summary>
    int Index => list.ToList().IndexOf(entry);

    void Player_MediaOpened(object sender, RoutedEventArgs e)
    {
        // With no known length the timeline stays empty and the loading cover stays up.
        if (!Player.NaturalDuration.HasTimeSpan) return;
        duration = Player.NaturalDuration.TimeSpan.TotalSeconds;
        // A trim that still fits inside the clip survives a reopen, such as a retry or the reload
        // after a rename. An unset or out-of-range trim becomes the whole clip; the 0.05 s of
        // slack absorbs rounding in the reported length.
        if (trimOut <= 0 || trimOut > duration + 0.05) { trimIn = 0; trimOut = duration; }
        UpdateTrimActions();
        ShowTracks();
        // The player's measured length replaces the text that Load set from the library entry.
        LengthText.Text = ClipLibrary.FormatTime(duration);
        DrawRuler();
        LayoutTimeline();
        var shown = entry;
        // Let a frame land before revealing it (avoids the white flash on load).
        _ = Task.Delay(150).ContinueWith(_ => { if (entry == shown) HideLoading(); }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    /// <summary>A clip can carry the mix plus one track per source.</summary>
    void ShowTracks()
    {
        // With one track or none the picker stays hidden. Otherwise each item's Tag holds its
        // track index for Track_Changed.
        var tracks = Player.AudioTracks;
        TrackRow.Visibility = tracks.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        if (tracks.Count <= 1) return;
        TrackBox.Items.Clear();
        for (var i = 0; i < tracks.Count; i++)
            TrackBox.Items.Add(new ComboBoxItem { Content = TrackName(tracks[i]), Tag = i });
        // Setting the index raises Track_Changed, which applies the gains for track 0.
        TrackBox.SelectedIndex = 0;             // the mix
    }

    /// <summary>The recorder names its tracks; show those with the plain ones spelled out.</summary>
    static string TrackName(string title) => title switch
    {
        "Mix" => Loc.T("viewer.track.mix"),
        "Game" or "Desktop audio" => Loc.T("viewer.track.game"),
        "Voice chat" => Loc.T("viewer.track.voice"),
        "Microphone" => Loc.T("viewer.track.mic"),
        "Other sounds" => Loc.T("viewer.track.other"),
        "Music" => Loc.T("viewer.track.music"),
        "Shared" => Loc.T("viewer.track.shared"),
        "" => Loc.T("viewer.track.unnamed"),
        _ when title.StartsWith("Track ") && int.TryParse(title[6..], out var n) => $"{Loc.T("viewer.track.unnamed")} {n}",
        _ => title,
    };

    void Track_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Clearing the items in ShowTracks also raises this with no selection; the pattern check
        // ignores that case.
        if (TrackBox.SelectedItem is not ComboBoxItem { Tag: int i }) return;
        // One gain per track, all zero except the chosen one: picking index 1 of three tracks
        // gives [0, 1, 0].
        var gains = new float[Player.AudioTracks.Count];
        gains[i] = 1;                           // mono output, so one track at a time
        Player.SetTrackGains(gains);
    }

    async void Player_MediaFailed(object? sender, PlayerFailedEventArgs e)
    {
        // A clip that was only just saved can fail as the reader opens it before the
        // write flushes. Quietly try again a couple of times before telling them.
        if (playRetries < 2 && !entry.IsImage)
        {
            // Retries are counted per clip: two quiet reloads, 1.5 s apart, before the error
            // appears.
            playRetries++;
            var shown = entry;
            var source = Player.Source;
            ShowLoading("Loading…");
            await Task.Delay(1500);
            if (entry != shown || source == null) return;
            Player.Source = null;                // players won't reload the same URI
            Player.Source = source;
            Player.Play();
            return;
        }

        // Once the retries are used up, the codec is probed and WindowsCodecs supplies the
        // message, the store links and a footer.
        var failed = entry;
        var codec = await WindowsCodecs.ProbeAsync(ffmpeg!, failed.FilePath);
        if (entry != failed) return;             // the clip moved on while we probed
        HideLoading();
        var help = WindowsCodecs.For(codec);
        PlayerError.Inlines.Clear();
        PlayerError.Inlines.Add(help.Text);
        if (help.Links.Count > 0) PlayerError.Inlines.Add(new LineBreak());
        foreach (var (label, id) in help.Links)
        {
            var h = new System.Windows.Documents.Hyperlink(new System.Windows.Documents.Run(label)) { Foreground = Ui.Res("Accent") };
            // Each link opens the Microsoft Store page for the product id that WindowsCodecs gave.
            h.Click += (_, _) => Process.Start(new ProcessStartInfo($"ms-windows-store://pdp/?ProductId={id}") { UseShellExecute = true });
            PlayerError.Inlines.Add(new LineBreak());
            PlayerError.Inlines.Add(h);
        }
        if (help.Footer.Length > 0)
        {
            PlayerError.Inlines.Add(new LineBreak());
            PlayerError.Inlines.Add(new LineBreak());
            PlayerError.Inlines.Add(help.Footer);
        }
        PlayerError.Visibility = Visibility.Visible;
    }

    // Loop within the trim so it plays as a clip would.
    void Player_MediaEnded(object sender, RoutedEventArgs e)
    {
        // OnTick usually catches the trim end first; this covers reaching the end of the file
        // itself, restarting at trimIn and resuming only if playback was on.
        Seek(trimIn);
        if (playing) Player.Play();
    }

    // ---------------------------------------------------------------- playback

    void Play()
    {
        // Pressing play at or within 0.05 s of the out point starts again from the in point,
        // instead of looping at once.
        if (Player.Position.TotalSeconds >= trimOut - 0.05) Seek(trimIn);
        Player.Play();
        playing = true;
        PausedBadge.Visibility = Visibility.Collapsed;
    }

    void Pause()
    {
        Player.Pause();
        playing = false;
        PausedBadge.Visibility = Visibility.Visible;
    }

    void Seek(double seconds)
    {
        // Before the length is known the range is [0, 0], so every seek goes to the start.
        Player.Position = TimeSpan.FromSeconds(Math.Clamp(seconds, 0, Math.Max(0, duration)));
    }

    void OnTick()
    {
        // Stop at the end of the trim rather than the end of the file.
        if (playing && duration > 0 && Player.Position.TotalSeconds >= trimOut)
            Seek(trimIn);

        // The playhead is 10 px wide, so subtracting 5 centres its 2 px line on the position.
        Canvas.SetLeft(Playhead, X(Player.Position.TotalSeconds) - 5);
    }

    void Video_Click(object sender, MouseButtonEventArgs e)
    {
        // Clicks on the black bars around the picture (the player is letterboxed) count
        // as closing it. Everything with an action is a control of its own, so clicks on
        // it are handled there, not here.
        if (OutsidePicture((FrameworkElement)sender, e.GetPosition((IInputElement)sender)))
        {
            Close_Click(this, new RoutedEventArgs());
            return;
        }
        // A screenshot has nothing to play or pause, so a click on the picture does nothing.
        if (entry.IsImage) return;
        if (playing) Pause(); else Play();
    }

    /// <summary>Picture filling the host at its aspect, centred.</summary>
    bool OutsidePicture(FrameworkElement host, Point point)
    {
        double w, h;
        // Screenshots are measured by the still's pixel size and video by its natural size. An
        // unknown size or an unmeasured host counts as inside, so the click toggles playback
        // instead of closing.
        if (entry.IsImage && Still.Source is System.Windows.Media.Imaging.BitmapSource src)
            { w = src.PixelWidth; h = src.PixelHeight; }
        else { w = Player.NaturalVideoWidth; h = Player.NaturalVideoHeight; }
        if (w <= 0 || h <= 0 || host.ActualWidth <= 0 || host.ActualHeight <= 0) return false;

        // Uniform fit. A 1000×500 host and a 1920×1080 video give a scale of 0.463 and a 888.9×500
        // picture starting at x 55.6, so a click at x 50 falls outside. The 1 px margin keeps
        // clicks right on the edge from closing.
        var s = Math.Min(host.ActualWidth / w, host.ActualHeight / h);
        var pw = w * s;
        var ph = h * s;
        var x = (host.ActualWidth - pw) / 2;
        var y = (host.ActualHeight - ph) / 2;
        return point.X < x - 1 || point.X > x + pw + 1 || point.Y < y - 1 || point.Y > y + ph + 1;
    }

    void Audio_Click(object sender, RoutedEventArgs e)
    {
        Player.IsMuted = !Player.IsMuted;
        // The icon switches between two glyphs to match the mute state.
        AudioIcon.Text = Player.IsMuted ? "\uE74F" : "\uE767";
    }

    // ---------------------------------------------------------------- timeline

    double StripLeft => 8;
    /// <summary>
    /// The strip images have 8 px margins on each side, so the usable width is the host minus 16.
    /// It is kept at least 1 so Seconds never divides by zero.
    /// </summary>
    double StripWidth => Math.Max(1, StripHost.ActualWidth - 16);

    /// <summary>
    /// With a 616 px host (600 usable) and a 30 s clip, 15 s maps to 8 + 300 = 308. Seconds is the
    /// inverse, clamped to the clip's length.
    /// </summary>
    double X(double seconds) => duration <= 0 ? StripLeft : StripLeft + seconds / duration * StripWidth;
    double Seconds(double x) => duration <= 0 ? 0 : Math.Clamp((x - StripLeft) / StripWidth, 0, 1) * duration;

    void Timeline_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Both depend on ActualWidth, so a resize redraws them.
        DrawRuler();
        LayoutTimeline();
    }

    void DrawRuler()
    {
        // Rebuilt from scratch on every call: a label per major step, then ticks at fifths of it.
        Ruler.Children.Clear();
        if (duration <= 0) return;

        // Enough ticks to be legible but not enough to be busy.
        double step = new[] { 1, 2, 5, 10, 15, 30, 60, 120, 300, 600, 900, 1800 }
            .FirstOrDefault(s => duration / s <= 10, 3600);
        // The step is the smallest one giving at most ten labels. For 45 s: a step of 1 gives 45,
        // 2 gives 22.5, and 5 gives 9, so labels every 5 s with minor ticks every 1 s. Only clips
        // over 18000 s use 3600. Labels are clamped so the edge ones stay inside the ruler.
        for (double t = 0; t <= duration + 0.001; t += step)
        {
            var label = new TextBlock { Text = ClipLibrary.FormatTime(t), FontSize = 13, Foreground = Ui.Res("TextSecondary") };
            label.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            Canvas.SetLeft(label, Math.Clamp(X(t) - label.DesiredSize.Width / 2, 0, Math.Max(0, Ruler.ActualWidth - label.DesiredSize.Width)));
            Ruler.Children.Add(label);
        }

        // Minor ticks between the labelled ones.
        double minor = step / 5;
        for (double t = 0; t <= duration + 0.001; t += minor)
        {
            // Adding step/5 over and over drifts, so a tick counts as major when t/step is within
            // 0.001 of a whole number; major ticks are taller and brighter, under the labels.
            bool major = Math.Abs(t / step - Math.Round(t / step)) < 0.001;
            var tick = new System.Windows.Shapes.Rectangle { Width = 1, Height = major ? 10 : 5, Fill = Ui.Res(major ? "TextSecondary" : "TextMuted") };
            Canvas.SetLeft(tick, X(t));
            Canvas.SetTop(tick, major ? 22 : 27);
            Ruler.Children.Add(tick);
        }
    }

    void LayoutTimeline()
    {
        double x1 = X(trimIn), x2 = X(trimOut);
        // The 12 px handles sit just outside the range: the in handle spans x1−10 to x1+2 and the
        // out handle spans x2−2 to x2+10, so each overlaps the frame by 2 px.
        Canvas.SetLeft(InHandle, x1 - 10);
        Canvas.SetLeft(OutHandle, x2 - 2);
        Canvas.SetLeft(Frame, x1);
        Frame.Width = Math.Max(0, x2 - x1);

        // The dimming covers the strip outside the range: from its left edge to x1, and from x2 to
        // its right edge.
        Canvas.SetLeft(DimLeft, StripLeft);
        DimLeft.Width = Math.Max(0, x1 - StripLeft);
        Canvas.SetLeft(DimRight, x2);
        DimRight.Width = Math.Max(0, StripLeft + StripWidth - x2);
    }

    // Dragging anywhere on the strip moves the nearest handle, or seeks.
    void Strip_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // Before the length is known there is nothing to drag.
        if (duration <= 0) return;
        var x = e.GetPosition(StripHost).X;

        // A press within 12 px of a handle grabs it, and the in handle wins when both are that
        // close, as on short ranges. A press anywhere else seeks at once.
        if (Math.Abs(x - X(trimIn)) <= 12) dragging = "in";
        else if (Math.Abs(x - X(trimOut)) <= 12) dragging = "out";
        else { dragging = "seek"; Seek(Seconds(x)); }

        // Only handle drags pause playback and resume it on release; a seek drag keeps playing.
        resumeAfterDrag = dragging != "seek" && playing;
        if (dragging != "seek" && playing) Pause();
        // Capturing the mouse keeps move and up events coming after the pointer leaves the strip.
        StripHost.CaptureMouse();
    }

    void Strip_MouseMove(object sender, MouseEventArgs e)
    {
        if (dragging == null) return;
        // If the button was released where no up event arrived, the next move ends the drag.
        if (e.LeftButton != MouseButtonState.Pressed) { Strip_MouseUp(sender, null!); return; }

        var x = Seconds(e.GetPosition(StripHost).X);
        switch (dragging)
        {
            case "in":
                // Each handle stops 0.5 s short of the other, so the range never drops below half
                // a second. The player seeks to the edge being dragged, so the frame under it
                // shows.
                trimIn = Math.Min(x, trimOut - 0.5);
                Seek(trimIn);
                break;
            case "out":
                trimOut = Math.Max(x, trimIn + 0.5);
                Seek(trimOut);
                break;
            default:
                Seek(x);
                break;
        }
        LayoutTimeline();
    }

    void Strip_MouseUp(object sender, MouseButtonEventArgs e)
    {
        if (dragging is "in" or "out")
        {
            // After a handle drag, playback goes back to the in point.
            Seek(trimIn);
            if (resumeAfterDrag) Play();
        }
        dragging = null;
        StripHost.ReleaseMouseCapture();
        UpdateTrimActions();
    }

    /// <summary>
    /// Ranges within 0.05 s of both ends count as the whole clip. A trim of 4.0 to 19.5 in a 30 s
    /// clip shows the buttons with 15.5 s selected. The status text is cleared only while the save
    /// button is enabled.
    /// </summary>
    void UpdateTrimActions()
    {
        bool trimmed = duration > 0 && (trimIn > 0.05 || trimOut < duration - 0.05);
        TrimActions.Visibility = trimmed ? Visibility.Visible : Visibility.Collapsed;
        if (trimmed) TrimStatus.Text = Loc.F("viewer.0.selected", ClipLibrary.FormatTime(trimOut - trimIn));
        else if (TrimSaveButton.IsEnabled) TrimStatus.Text = "";
    }

    async void SaveTrim_Click(object sender, RoutedEventArgs e) => await SaveTrimAsync(false);
    async void ReplaceTrim_Click(object sender, RoutedEventArgs e) => await SaveTrimAsync(true);

    static string UniquePath(string path)
    {
        if (!File.Exists(path)) return path;
        var dir = Path.GetDirectoryName(path)!;
        var name = Path.GetFileNameWithoutExtension(path);
        var ext = Path.GetExtension(path);
        for (int i = 2; ; i++)
        {
            var candidate = Path.Combine(dir, $"{name} ({i}){ext}");
            if (!File.Exists(candidate)) return candidate;
        }
    }

    /// <summary>
    /// Builds a 12-frame thumbnail strip and a waveform with FFmpeg. They are cached beside the
    /// clip's thumbnail, and each image is made only if its file is missing, so later opens reuse
    /// them.
    /// </summary>
    async Task LoadTimelineImagesAsync(ClipEntry clip, Task<bool> saved)
    {
        if (ffmpeg == null || !await saved) return;

        // Cached beside the clip's thumbnail.
        var baseName = Thumbnails.PathFor(clip.FilePath);
        var strip = Path.ChangeExtension(baseName, ".strip.jpg");
        var wave = Path.ChangeExtension(baseName, ".wave.png");
        Directory.CreateDirectory(Path.GetDirectoryName(baseName)!);

        // If the probe fails, 30 s is assumed; this only changes the spacing between frames.
        var seconds = await ClipLibrary.ProbeSecondsAsync(ffmpeg, clip.FilePath) ?? 30;

        if (!File.Exists(strip))
        {
            // Frames are taken every seconds/12: a 60 s clip samples at fps 0.2, one frame every 5
            // s, and tile=12x1 joins the twelve 72 px-high frames into one image. Max(…, 1) caps
            // the rate at 12 fps for clips under a second. The invariant culture keeps a dot as
            // the decimal separator.
            var fps = (12.0 / Math.Max(seconds, 1)).ToString("0.######", System.Globalization.CultureInfo.InvariantCulture);
            await Ffmpeg.RunAsync(ffmpeg,
            [
                "-hide_banner", "-loglevel", "error",
                "-i", clip.FilePath,
                "-vf", $"fps={fps},scale=-2:72,tile=12x1",
                "-frames:v", "1", "-q:v", "5", "-y",
                strip,
            ], TimeSpan.FromSeconds(60));
        }

        if (!File.Exists(wave))
        {
            // The waveform comes from the first audio stream mixed down to mono, drawn white at
            // 1200×48, with cube-root scaling so quiet parts still show. If FFmpeg produces no
            // file, the wave row stays empty.
            await Ffmpeg.RunAsync(ffmpeg,
            [
                "-hide_banner", "-loglevel", "error",
                "-i", clip.FilePath,
                "-filter_complex", "[0:a:0]aformat=channel_layouts=mono,showwavespic=s=1200x48:colors=white:scale=cbrt",
                "-frames:v", "1", "-y",
                wave,
            ], TimeSpan.FromSeconds(60));
        }

        // The cached files stay on disk even when the viewer has moved on, so the next visit finds
        // them.
        if (clip != entry) return;   // moved on while we worked

        // Each image is loaded only if FFmpeg produced its file.
        if (File.Exists(strip)) Strip.Source = Thumbnails.Load(strip);
        if (File.Exists(wave)) Wave.Source = Thumbnails.Load(wave);
    }

    // ---------------------------------------------------------------- navigation

    void Prev_Click(object sender, RoutedEventArgs e) => Move(-1);
    void Next_Click(object sender, RoutedEventArgs e) => Move(1);

    void Move(int delta)
    {
        // A step past either end is ignored. The title edit is committed against the outgoing clip
        // before entry changes.
        int i = Index + delta;
        if (i < 0 || i >= list.Count) return;
        CommitTitle();
        entry = list[i];
        Load();
    }

    void OnKeyDown(object sender, KeyEventArgs e)
    {
        // Keys typed in the title or comment boxes stay there, so arrows, Space and Delete edit
        // text instead of navigating.
        if (e.OriginalSource is TextBox) return;
        switch (e.Key)
        {
            case Key.Left: Move(-1); break;
            case Key.Right: Move(1); break;
            case Key.Delete: Delete_Click(this, e); break;
            case Key.Escape: Close_Click(this, e); break;
            // Space toggles only video; on a screenshot it reaches default and stays unhandled.
            case Key.Space when !entry.IsImage:
                if (playing) Pause(); else Play();
                break;
            default: return;
        }
        // Marking the key handled keeps the arrows from also moving focus between controls.
        e.Handled = true;
    }

    /// <summary>
    /// The dark surround, the player grid's margin and the key hint all count as empty space that
    /// closes the viewer on click.
    /// </summary>
    bool IsBackdrop(object source) =>
        source == Backdrop || source == PlayerArea ||
        source is DependencyObject d && IsInside(d, KeyHint);

    static bool IsInside(DependencyObject node, DependencyObject container)
    {
        // Walks up the visual parents until it reaches the container or the root.
        for (var n = node; n != null; n = System.Windows.Media.VisualTreeHelper.GetParent(n))
            if (n == container) return true;
        return false;
    }

    void Backdrop_MouseDown(object sender, MouseButtonEventArgs e)
        => backdropPressed = IsBackdrop(e.OriginalSource);

    void Backdrop_MouseUp(object sender, MouseButtonEventArgs e)
    {
        // A drag on the timeline can end off the bar; don't read that as a click away.
        if (!backdropPressed || !IsBackdrop(e.OriginalSource) || dragging != null) return;
        // Reset so a later release with no matching press can't close the viewer.
        backdropPressed = false;
        e.Handled = true;
        Close_Click(this, new RoutedEventArgs());
    }

    void Close_Click(object sender, RoutedEventArgs e)
    {
        // A pending title edit is saved before the viewer goes away.
        CommitTitle();
        close();
    }

    void OpenEditor_Click(object sender, RoutedEventArgs e)
    {
        CommitTitle();
        // Stop releases the file before the editor opens the same clip.
        Stop();
        openEditor(entry);
    }

    // ---------------------------------------------------------------- sidebar

    void Tab_Checked(object sender, RoutedEventArgs e)
    {
        // DetailsTab starts checked in the XAML, so this runs during InitializeComponent, before
        // the panels exist.
        if (DetailsPanel == null) return;
        DetailsPanel.Visibility = DetailsTab.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        CommentsPanel.Visibility = CommentsTab.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        SharePanel.Visibility = ShareTab.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        if (CommentsTab.IsChecked == true) ShowCommentsAsync();
        // Leaving the Share tab removes the crop overlay from the player.
        if (ShareTab.IsChecked == true) BuildSharePanel();
        else HideCropFrame();
    }

    // ---------------------------------------------------------------- comments

    async Task ShowCommentsAsync()
    {
        // Each call cancels the previous load and owns a new token source. Checking that source
        // after each await keeps a superseded load from touching the panel.
        commentsLoad?.Cancel();
        var cts = commentsLoad = new CancellationTokenSource();
        var panel = CommentsPanel;
        panel.Children.Clear();

        // A clip with no id on the service can't have comments. The panel offers to post it
        // instead and reloads once the share task ends, whatever its outcome.
        var clipId = Social.ClipIdOf(entry.FilePath);
        if (clipId == null)
        {
            panel.Children.Add(CommentsEmpty(Loc.T("viewer.no.comments.yet"), Loc.T("viewer.post.this.clip.to.get.a")));
            var post = Ui.Button(Loc.T("viewer.post"), "\uE774", "AccentButton", () =>
                ShareAsync().ContinueWith(_ => Dispatcher.BeginInvoke(() => _ = ShowCommentsAsync())));
            post.HorizontalAlignment = HorizontalAlignment.Center;
            post.Margin = new Thickness(0, 18, 0, 0);
            panel.Children.Add(post);
            return;
        }

        var status = Ui.Text(Loc.T("viewer.loading.comments"), 14, "TextSecondary");
        panel.Children.Add(status);

        List<Comment> comments;
        // A network error or timeout replaces the loading line with an error message, unless a
        // newer load has taken over.
        try { comments = await Social.CommentsAsync(clipId, cts.Token); }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            if (!cts.IsCancellationRequested) status.Text = Loc.T("viewer.couldn.t.load.comments.check.your");
            return;
        }
        if (cts.IsCancellationRequested) return;

        panel.Children.Clear();
        if (comments.Count == 0)
            panel.Children.Add(CommentsEmpty(Loc.T("viewer.no.comments.yet"), Loc.T("viewer.friends.can.comment.on.this.clip")));
        foreach (var comment in comments)
            panel.Children.Add(CommentRow(clipId, comment));

        // Signed-in users get an input box. AcceptsReturn is off, so Enter sends; the length is
        // capped at 280.
        if (Account.SignedIn)
        {
            var box = new TextBox
            {
                Style = (Style)FindResource("Input"), Height = 76, TextWrapping = TextWrapping.Wrap,
                AcceptsReturn = false, MaxLength = 280, VerticalContentAlignment = VerticalAlignment.Top,
                FontSize = 14.5, Margin = new Thickness(0, 18, 0, 10),
            };
            var send = Ui.Button(Loc.T("viewer.comment"), null, "AccentButton", null);
            send.HorizontalAlignment = HorizontalAlignment.Right;
            // Blank text is ignored. After a successful send the button stays disabled, because
            // ShowCommentsAsync rebuilds the panel with a new one; only a failure turns it back
            // on.
            async Task SendAsync()
            {
                var text = box.Text.Trim();
                if (text.Length == 0) return;
                send.IsEnabled = false;
                try
                {
                    await Social.PostCommentAsync(clipId, text);
                    await ShowCommentsAsync();
                }
                catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
                {
                    Dialogs.Show(Window.GetWindow(this), ex is TaskCanceledException ? Loc.T("viewer.sending.timed.out.check.your.connection") : ex.Message, Loc.T("viewer.comment"));
                    send.IsEnabled = true;
                }
            }
            send.Click += async (_, _) => await SendAsync();
            box.KeyDown += async (_, e) => { if (e.Key == Key.Enter) { e.Handled = true; await SendAsync(); } };
            panel.Children.Add(box);
            panel.Children.Add(send);
        }
        else
        {
            // The panel reloads once sign-in finishes, whether or not it succeeded.
            var btn = Ui.Button(Loc.T("viewer.sign.in.with.discord.to.comment"), null, "BaseButton",
                () => PeopleUi.SignInAsync().ContinueWith(_ => Dispatcher.BeginInvoke(() => _ = ShowCommentsAsync())));
            btn.Margin = new Thickness(0, 18, 0, 0);
            btn.HorizontalAlignment = HorizontalAlignment.Left;
            panel.Children.Add(btn);
        }
    }

    /// <summary>
    /// A centred icon, heading and body, shown when there is nothing to list.
    /// </summary>
    static FrameworkElement CommentsEmpty(string title, string text)
    {
        var icon = Ui.Icon("\uE8BD", 40, "TextMuted");
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        var head = Ui.Text(title, 17, "Text", FontWeights.SemiBold);
        head.HorizontalAlignment = HorizontalAlignment.Center;
        head.Margin = new Thickness(0, 16, 0, 6);
        var body = Ui.Text(text, 14, "TextSecondary", wrap: true);
        body.TextAlignment = TextAlignment.Center;
        return new StackPanel { Margin = new Thickness(0, 40, 0, 0), Children = { icon, head, body } };
    }

    FrameworkElement CommentRow(string clipId, Comment comment)
    {
        var name = Ui.Text(comment.User.Name, 14.5, "Text", FontWeights.Bold);
        var when = Ui.Text(Social.Ago(comment.Created), 12.5, "TextMuted");
        var text = Ui.Text(comment.Text, 14.5, "Text", wrap: true);
        text.Margin = new Thickness(0, 3, 0, 0);
        var body = new StackPanel { Children = { Ui.Row(name, new Border { Width = 8 }, when), text } };

        // The avatar docks left and an optional delete button docks right; the body is added last,
        // so it fills the space between them.
        var avatar = PeopleUi.Avatar(comment.User, 34);
        avatar.VerticalAlignment = VerticalAlignment.Top;
        avatar.Margin = new Thickness(0, 2, 12, 0);
        var row = new DockPanel { Margin = new Thickness(0, 0, 0, 16) };
        DockPanel.SetDock(avatar, Dock.Left);
        row.Children.Add(avatar);

        // Only comments whose author id equals the signed-in user's get a delete button.
        if (comment.User.Id == Account.User?.Id)
        {
            var delete = new Button
            {
                Style = (Style)FindResource("IconButton"), Content = "\uE74D", FontSize = 13,
                Width = 28, Height = 28, ToolTip = Loc.T("viewer.delete.comment"), VerticalAlignment = VerticalAlignment.Top,
            };
            delete.Click += async (_, _) =>
            {
                // A failed delete is ignored; the reload shows whether the comment is still there.
                try { await Social.DeleteCommentAsync(clipId, comment.Id); }
                catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { }
                await ShowCommentsAsync();
            };
            DockPanel.SetDock(delete, Dock.Right);
            row.Children.Add(delete);
        }

        row.Children.Add(body);
        return row;
    }

    /// <summary>
    /// True while Load sets the profile switch, so its change handler skips that update.
    /// </summary>
    bool loadingProfile;

    void Title_TextChanged(object sender, TextChangedEventArgs e)
    {
        // The counter tracks the 280-character limit. While the box is empty, the clip's display
        // title shows as a placeholder.
        TitleCount.Text = $"{TitleBox.Text.Length} / 280";
        TitleHint.Text = entry.DisplayTitle;
        TitleHint.Visibility = TitleBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    void Title_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter saves the name; Esc undoes the edit.
        if (e.Key == Key.Enter) { CommitTitle(); Focus(); e.Handled = true; }
        else if (e.Key == Key.Escape) { TitleBox.Text = entry.IsNamed ? entry.Title : ""; Focus(); e.Handled = true; }
    }

    /// <summary>
    /// Leaving the box also saves, so clicking anywhere else commits the name.
    /// </summary>
    void Title_LostFocus(object sender, KeyboardFocusChangedEventArgs e) => CommitTitle();

    /// <summary>Rename the file to match the title box, if it's worth the trouble.</summary>
    async void CommitTitle()
    {
        // SafeName turns the text into a usable file name. An empty box or a name equal to the
        // current title changes nothing, so clearing the box never renames the file.
        var title = ReplayRecorder.SafeName(TitleBox.Text.Trim());
        if (TitleBox.Text.Trim().Length == 0 || title == entry.Title) return;

        // The file keeps its folder and extension; an existing file at the target stops the
        // rename.
        var dir = Path.GetDirectoryName(entry.FilePath)!;
        var target = Path.Combine(dir, title + Path.GetExtension(entry.FilePath));
        if (File.Exists(target)) return;                  // don't overwrite another clip

        // The file must be let go of before Windows will let it be renamed.
        var position = Player.Position;
        var wasPlaying = playing;
        var source = Player.Source;
        var renamed = entry;
        await Player.CloseAsync();

        try
        {
            FileRetry.Move(renamed.FilePath, target);
            // The playback copy and the cached thumbnail, strip and wave images follow the file;
            // the images replace anything already at the new name.
            PlaybackCopy.Renamed(renamed.FilePath, target);
            foreach (var ext in new[] { ".jpg", ".strip.jpg", ".wave.png" })
            {
                var old = Path.ChangeExtension(Thumbnails.PathFor(renamed.FilePath), ext);
                if (File.Exists(old)) FileRetry.Move(old, Path.ChangeExtension(Thumbnails.PathFor(target), ext), overwrite: true);
            }
            // The entry learns the new path only after the file and its side files have moved.
            renamed.Renamed(target);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* name stays as it was */ }

        if (!renamed.IsImage && entry == renamed)
        {
            // The player reopens even when the rename failed. A playback copy is reused as is;
            // otherwise the clip opens at entry's current path.
            Player.Source = PlaybackCopy.IsCopy(source) ? source : new Uri(entry.FilePath);
            Player.Position = position;
            // When it wasn't playing, Play then Pause brings up the frame at the saved position
            // without running.
            if (wasPlaying) Player.Play(); else { Player.Play(); Player.Pause(); }
        }
    }

    void UpdateStar()
    {
        // Two glyphs and two brushes mark the favourite state.
        StarButton.Content = entry.IsFavorite ? "\uE735" : "\uE734";
        StarButton.Foreground = Ui.Res(entry.IsFavorite ? "Accent" : "TextSecondary");
    }

    void Star_Click(object sender, RoutedEventArgs e)
    {
        // The entry's IsFavorite is the only thing changed here; the button just redraws to match.
        entry.IsFavorite = !entry.IsFavorite;
        UpdateStar();
    }

    void Copy_Click(object sender, RoutedEventArgs e) => ShareAsync();

    async Task ShareAsync()
    {
        // A call made while an upload is running returns at once.
        if (sharing) return;
        // Screenshots are copied as files instead of uploaded.
        if (entry.IsImage) { CopyFile(); return; }

        sharing = true;
        ClipEntry shared = entry;          // the viewer can move to another clip as we work
        // Made on the UI thread, so reports arrive there; they change the label only while the
        // same clip is on show.
        var progress = new Progress<double>(p =>
        { if (entry == shared) PostLabel.Text = Loc.F("viewer.uploading.0.p0", p); });
        try
        {
            PostLabel.Text = Loc.T("viewer.uploading");
            var link = await ShareClient.ShareAsync(shared, ffmpeg!, progress);
            // The link is copied even if the viewer has moved to another clip.
            Ui.CopyText(link.Url);
            // A new link's 8 hours start now; show it as such, and say what copying did.
            if (entry == shared)
            {
                PostLabel.Text = Loc.T("viewer.link.copied");
                CopyLabel.Text = Loc.T("viewer.link.copied");
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or InvalidOperationException or TaskCanceledException)
        {
            if (entry == shared) PostLabel.Text = Loc.T("viewer.post");
            // A failure goes into Problems and a warning dialog, with timeouts given their own
            // wording.
            Problems.Add(Loc.T("viewer.couldn.t.share.clip"), ex is TaskCanceledException ? Loc.T("viewer.the.upload.timed.out") : ex.Message);
            Dialogs.Show(Window.GetWindow(this), ex is TaskCanceledException ? Loc.T("viewer.the.upload.timed.out.check.your") : ex.Message, Loc.T("viewer.share"), icon: MessageBoxImage.Warning);
        }
        finally { sharing = false; }
    }

    void SendToDiscord_Click(object sender, RoutedEventArgs e) => SendToDiscordAsync();

    async Task SendToDiscordAsync()
    {
        var sent = entry;                     // the viewer can move to another clip as we fetch
        DiscordButton.IsEnabled = false;
        try
        {
            // PeopleUi runs the send and reports status text through this callback; empty text
            // restores the default label. The finally block resets the button and label whatever
            // the outcome.
            await PeopleUi.SendToDiscordAsync(DiscordButton, sent, ffmpeg!,
                text => { if (entry == sent) DiscordLabel.Text = text.Length > 0 ? text : Loc.T("viewer.send.to.discord.server"); });
        }
        finally
        {
            DiscordButton.IsEnabled = true;
            DiscordLabel.Text = Loc.T("viewer.send.to.discord.server");
        }
    }

    async Task UnshareAsync()
    {
        ClipEntry shared = entry;
        // Nothing is removed unless the user confirms with OK.
        if (Dialogs.Show(Window.GetWindow(this), Loc.T("viewer.delete.this.clip.from.povshare.cc"), Loc.T("viewer.stop.sharing"),
                MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
        try
        {
            await ShareClient.UnshareAsync(shared.FilePath);
            if (entry == shared) { PostLabel.Text = Loc.T("viewer.post"); CopyLabel.Text = Loc.T("viewer.copy.link"); }
            Feedback.Overlay(Loc.T("viewer.link.deleted"), Loc.T("viewer.the.clip.is.no.longer.shared"), App.CurrentSettings, false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            Problems.Add(Loc.T("viewer.couldn.t.stop.sharing"), ex.Message);
            Dialogs.Show(Window.GetWindow(this), ex.Message, Loc.T("viewer.stop.sharing"), icon: MessageBoxImage.Warning);
        }
    }

    async void CopyFile()
    {
        CopyLabel.Text = Loc.T("viewer.copying");
        try
        {
            // The label shows the outcome; an InvalidOperationException's message is shown in its
            // place.
            var ok = await FileShareOut.CopyClipsAsync(new[] { entry.FilePath }, ffmpeg);
            CopyLabel.Text = ok ? "Copied!" : "Clipboard busy, try again";
        }
        catch (InvalidOperationException ex)
        {
            CopyLabel.Text = ex.Message;
        }
    }

    void Reveal_Click(object sender, RoutedEventArgs e)
    {
        // Explorer opens the folder with the file selected; the path is quoted so spaces survive.
        Process.Start("explorer.exe", "/select,\"" + entry.FilePath + "\"");
    }

    void Delete_Click(object sender, RoutedEventArgs e)
    {
        // The player lets go of the file before the delete callback removes it.
        Stop();
        if (!delete(entry))
        {
            // The file was already gone; rebuild rather than retry.
            Load();
            return;
        }
        close();
    }

    /// <summary>Put the clip on your public profile, or take it off.</summary>
    async void ProfileSwitch_Changed(object sender, RoutedEventArgs e)
    {
        if (loadingProfile) return;
        var on = ProfileSwitch.IsChecked == true;
        // The local choice is saved first, whatever happens online.
        ProfileClips.Set(entry.FilePath, on);

        // Profiles show clips that are on the website. One uploaded for a share already
        // is, so only the ones that were not need sending up for it.
        var id = Social.MyClipIdOf(entry.FilePath);
        if (id != null)
        {
            // If the request fails, the switch and the local setting still show what was asked
            // for.
            try { await Social.SetOnProfileAsync(id, on); }
            catch (HttpRequestException) { /* the switch shows what was asked for */ }
            catch (TaskCanceledException) { /* the switch shows what was asked for */ }
        }
    }

    async void TagPeople_Click(object sender, RoutedEventArgs e)
    {
        // Tagging needs sign-in; declining stops here. The picker calls ShowPeople when the tags
        // change.
        if (!await PeopleUi.EnsureSignedInAsync(Loc.T("viewer.tagging.uses.discord.you.can.tag"))) return;
        PeopleUi.TagPicker(entry.FilePath, ShowPeople);
    }

    /// <summary>Fill the row from the library, followed by the add button.</summary>
    void ShowPeople()
    {
        while (PeopleRow.Children.Count > 1) PeopleRow.Children.RemoveAt(0);
        // The add button is the last child. Everything before it is removed, then chips go in at
        // 0, 1, 2…, so they keep the library's order ahead of the button.
        int i = 0;
        foreach (var person in People.In(entry.FilePath))
        {
            var remove = Ui.Icon("\uE711", 10, "TextSecondary");
            remove.Margin = new Thickness(8, 1, 0, 0);
            var chip = new Button
            {
                Style = (Style)FindResource("BaseButton"), Padding = new Thickness(6, 4, 10, 4),
                Margin = new Thickness(0, 0, 8, 8), ToolTip = Loc.F("viewer.untag.0", person.Name),
                Content = Ui.Row(PeopleUi.Avatar(person, 24), new Border { Width = 8 }, Ui.Text(person.Name), remove),
            };
            // Clicking a chip untags that person and rebuilds the row.
            chip.Click += (_, _) => { People.Set(entry.FilePath, person, false); ShowPeople(); };
            PeopleRow.Children.Insert(i++, chip);
        }
    }

    /// <summary>
    /// The menu calls ShowAlbums back after a change.
    /// </summary>
    void Albums_Click(object sender, RoutedEventArgs e) =>
        Ui.AlbumMenu(AlbumsButton, entry.FilePath, ShowAlbums);

    void ShowAlbums()
    {
        while (AlbumRow.Children.Count > 1) AlbumRow.Children.RemoveAt(0);
        // Built the same way as the people row: album chips go before the add button, in order.
        int i = 0;
        foreach (var album in Albums.Of(entry.FilePath))
        {
            var remove = Ui.Icon("\uE711", 10, "TextSecondary");
            remove.Margin = new Thickness(8, 1, 0, 0);
            var chip = new Button
            {
                Style = (Style)FindResource("BaseButton"), Padding = new Thickness(12, 6, 10, 6),
                Margin = new Thickness(0, 0, 8, 8), ToolTip = Loc.F("viewer.remove.from.0", album),
                Content = Ui.Row(Ui.Icon("\uE8B7", 13, "Accent"), new Border { Width = 8 }, Ui.Text(album), remove),
            };
            var name = album;
            // Clicking a chip takes the clip out of that album and rebuilds the row.
            chip.Click += (_, _) => { Albums.Set(name, entry.FilePath, false); ShowAlbums(); };
            AlbumRow.Children.Insert(i++, chip);
        }
    }

    // ---------------------------------------------------------------- share

    void Upload_Click(object sender, RoutedEventArgs e) => ShareAsync();

    /// <summary>The post menu: ways to send this clip on, and stop sharing it.</summary>
    void PostMenu_Click(object sender, RoutedEventArgs e)
    {
        // A new menu is built on every click and opens above the button, so its items reflect the
        // clip's current share state.
        var menu = new ContextMenu { PlacementTarget = PostMenuButton, Placement = System.Windows.Controls.Primitives.PlacementMode.Top };
        void Add(string header, Action action)
        {
            var item = new MenuItem { Header = header };
            item.Click += (_, _) => action();
            menu.Items.Add(item);
        }

        // Copies the link for pasting without opening the cover.
        if (!entry.IsImage)
            Add(Loc.T("viewer.copy.share.link.8.hours"), () => ShareAsync());

        // Open the page in the browser.
        var link = ShareClient.Existing(entry.FilePath);
        // "Open share page" appears only for an existing link on the share service's own site.
        if (link != null && link.Url.StartsWith("https://clipshare.example/", StringComparison.OrdinalIgnoreCase))
            Add(Loc.T("viewer.open.share.page"), () => Process.Start(new ProcessStartInfo(link.Url) { UseShellExecute = true }));

        // "Stop sharing" is offered only while the clip is shared.
        if (ShareClient.IsShared(entry.FilePath))
            Add(Loc.T("viewer.stop.sharing.delete.link"), () => _ = UnshareAsync());
        // Copying the file is always offered, for screenshots as well as video.
        Add(Loc.T("viewer.copy.file"), CopyFile);
        menu.IsOpen = true;
    }
}
