using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace POV;

/// <summary>The editor: a compilation of clips, or a picture you're drawing on. The shared timeline and
/// output hang off the bottom; the tabs above it show the settings for whatever you've selected.</summary>
public sealed partial class EditorView : UserControl
{
    /// <summary>Fetches and caches the frame under the pointer. Whatever is being hovered when the file comes
    /// back won the race, not whatever was asked for first.</summary>
    async Task LoadHoverAsync()
    {
        if (hoverWanted is not var (path, source) || ffmpeg == null) return;
        string key = $"{path}|{source}";
        if (hoverCache.ContainsKey(key)) return;

        // Each request gets its own file name, so overlapping hovers never write to or delete each
        // other's jpg.
        string jpg = Path.Combine(tempDir, $"hover-{Guid.NewGuid():N}.jpg");
        var run = await Ffmpeg.RunAsync(ffmpeg, new[]
        {
            "-hide_banner", "-loglevel", "error", "-ss", source.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture),
            "-i", path, "-frames:v", "1", "-vf", "scale=400:-2", "-q:v", "4", "-y", jpg
        }, TimeSpan.FromSeconds(10));
        // A failed or timed-out run caches nothing, so the next hover over that frame tries again.
        if (run.Code != 0 || !File.Exists(jpg)) return;
        try
        {
            var bi = new BitmapImage();
            bi.BeginInit();
            // OnLoad reads the whole file during EndInit, so the temporary jpg can be deleted in
            // the finally below without breaking the image.
            bi.CacheOption = BitmapCacheOption.OnLoad;
            bi.UriSource = new Uri(jpg);
            bi.EndInit();
            bi.Freeze();
            // This is a crude bound: past 300 frames the whole cache is dropped rather than
            // trimmed.
            if (hoverCache.Count > 300) hoverCache.Clear();
            hoverCache[key] = bi;
            // Show the frame only if the pointer is still on the same spot. Otherwise it stays
            // cached, ready for when that frame is hovered again.
            if (hoverWanted is var (p2, s2) && p2 == path && s2 == source) hoverImage.Source = bi;
        }
        catch (Exception ex) when (ex is IOException or NotSupportedException) { }
        finally { try { File.Delete(jpg); } catch (IOException) { } }
    }

    /// <summary>Selection decides which tab gets shown: a speed segment's tab is about speed segments, and an
    /// overlay's tab is about overlays, so picking either at once takes you to the place that edits it.</summary>
    void Select(string kind, int seg = -1, int item = -1)
    {
        selKind = kind;
        // A negative seg (music) leaves the selected clip unchanged.
        if (seg >= 0) selSeg = seg;
        selItem = item;
        tab = kind switch { "overlay" or "camera" => "text", "music" => "audio", _ => "clip" };
        BuildTabs();
        BuildPanel();
        LayoutTimeline();
        UpdateOverlay();
    }

    /// <summary>The output position mapped onto the chain: whichever clip it falls inside, and the read-head
    /// inside that. Everything deleted or added goes through here so it always means the same place as the
    /// playhead that's being looked at.</summary>
    (int seg, double src) AtPlayhead()
    {
        // While playing, position can lag behind the player, so read it back first.
        if (playing) SyncPositionFromPlayer();
        return project.Locate(position);
    }

    void SetIn()
    {
        if (project.Segments.Count == 0) return;
        var (seg, src) = AtPlayhead();
        var segment = project.Segments[seg];
        // Keeps at least 0.3 s between In and Out. For example, with Out = 10 and the playhead at
        // 9.9, In becomes 9.7.
        segment.In = Math.Min(src, segment.Out - 0.3);
        Select("segment", seg, -1);
        Changed(true, true, true);
        SeekOutput(project.SegmentStart(seg)); // its start is now where this point is
    }

    void SetOut()
    {
        if (project.Segments.Count == 0) return;
        var (seg, src) = AtPlayhead();
        var segment = project.Segments[seg];
        segment.Out = Math.Max(src, segment.In + 0.3);
        Select("segment", seg, -1);
        Changed(true, true, true);
    }

    /// <summary>Splits the clip under the playhead in two at that point. Speed and zoom segments that were
    /// looking at what's after the cut come with it — leaving them behind would rewrite your edit. Overlays
    /// follow the same rule in terms of which end of their range was on each side.</summary>
    void Split()
    {
        if (project.Segments.Count == 0) return;
        Pause();
        var (seg, src) = AtPlayhead();
        var segment = project.Segments[seg];
        // Both halves must keep at least 0.3 s, the same minimum SetIn and SetOut hold.
        if (src - segment.In < 0.3 || segment.Out - src < 0.3) return;

        // The new half starts as a copy of this clip, made by round-tripping through a snapshot.
        // Each half then trims its own Speeds and Zooms below.
        var next = EditProject.FromSnapshot(project.Snapshot()).Segments[seg];
        next.Id = Guid.NewGuid().ToString("N")[..8]; // same Id as ours would collide for any overlay anchored at it
        foreach (var overlay in project.Overlays)
        {
            // An anchor exactly at the cut moves to the new half (>=). An end exactly at the cut
            // stays with the first half (>), so an overlay ending at the cut doesn't cross it.
            if (overlay.AnchorSeg == segment.Id && overlay.AnchorSource >= src) overlay.AnchorSeg = next.Id;
            if (overlay.EndSeg == segment.Id && overlay.EndSource > src) overlay.EndSeg = next.Id;
        }
        next.In = src;
        next.Transition = "cut"; // the middle of the clip you split is no place for a transition
        // A speed range that straddles the cut is kept on both halves. A zoom exactly at the cut
        // goes to the second half only.
        next.Speeds.RemoveAll(sp => sp.To <= src);
        next.Zooms.RemoveAll(z => z.At < src);

        segment.Out = src;
        segment.Speeds.RemoveAll(sp => sp.From >= src);
        segment.Zooms.RemoveAll(z => z.At >= src);
        project.Segments.Insert(seg + 1, next);
        Select("segment", seg + 1, -1);
        Changed(true, true, true);
    }

    /// <summary>Deletes whichever thing is selected: a clip (or, in a clip compilation, any speed/zoom/overlay
    /// inside one).</summary>
    void DeleteSelected()
    {
        switch (selKind)
        {
            case "speed" when SelectedItemExists():
                project.Segments[selSeg].Speeds.RemoveAt(selItem);
                break;
            case "zoom" when SelectedItemExists():
                project.Segments[selSeg].Zooms.RemoveAt(selItem);
                break;
            case "overlay" when selItem >= 0 && selItem < project.Overlays.Count:
                if (ReferenceEquals(drawing, project.Overlays[selItem])) drawing = null;
                project.Overlays.RemoveAt(selItem);
                break;
            case "music":
                project.Music = null;
                musicPlayer.Pause();
                break;
            case "segment":
                // The last remaining clip is never removed from the chain. Deleting it deletes the
                // whole clip instead.
                if (project.Segments.Count > 1)
                {
                    project.Segments.RemoveAt(selSeg);
                    if (project.Segments.Count > 0) project.Segments[0].Transition = "cut"; // no crossfade into nothing at the start
                    // Forces the preview to load a clip again, since the indices have shifted.
                    loadedSegment = -1;
                }
                else
                {
                    if (clip != null) DeleteClip();
                    return;
                }
                break;
            default: return;
        }
        selKind = "segment";
        selItem = -1;
        // Keeps selSeg a valid index after the last clip is removed, and 0 when none are left.
        selSeg = Math.Clamp(selSeg, 0, Math.Max(0, project.Segments.Count - 1));
        Changed(true, true, true);
        Reload();
    }

    /// <summary>Speed segment around the point under the playhead, half speed, two seconds (clipped to what
    /// this clip has left between its In/Out).</summary>
    void AddSpeed()
    {
        var (seg, src) = AtPlayhead();
        var segment = project.Segments[seg];
        // Starts the range at least 0.5 s before Out where the clip allows it. For example, with
        // In 0, Out 10 and the playhead at 9.8, the range is 9.5 to 10.
        double from = Math.Clamp(src, segment.In, Math.Max(segment.In, segment.Out - 0.5));
        double to = Math.Min(segment.Out, from + 2.0);
        segment.Speeds.RemoveAll(x => x.From < to && x.To > from); // replace whatever was already here
        segment.Speeds.Add(new EditSpeed { From = Math.Round(from, 3), To = Math.Round(to, 3), Speed = 0.5 });
        segment.Speeds.Sort((a, b) => a.From.CompareTo(b.From));
        // Overlaps were removed above, so the rounded From finds exactly the range just added,
        // even after sorting.
        Select("speed", seg, segment.Speeds.FindIndex(x => x.From == Math.Round(from, 3)));
        Changed(true, true, true);
    }

    /// <summary>Zoom keyframe at the playhead.</summary>
    void AddZoom()
    {
        var (seg, src) = AtPlayhead();
        var segment = project.Segments[seg];
        // Appended unsorted, so its index is the last one.
        segment.Zooms.Add(new EditZoom { At = Math.Round(src, 3) });
        Select("zoom", seg, segment.Zooms.Count - 1);
        Changed(true, true, true);
    }

    async Task AddClipsAsync()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Title = Loc.T("editor.add.clips"), Multiselect = true, Filter = "Videos|*.mp4;*.mkv;*.mov|All files|*.*", InitialDirectory = Directory.Exists(settings().ClipsFolder) ? settings().ClipsFolder : "" };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;

        int added = 0;
        foreach (string file in dialog.FileNames)
        {
            var info = await EditRender.ProbeAsync(ffmpeg, file);
            // Files that can't be probed, or are shorter than the 0.3 s minimum, are skipped
            // silently.
            if (info == null || info.Duration < 0.3) continue;
            sources[file] = info;
            project.Segments.Add(new EditSegment
            {
                Path = file, In = 0, Out = info.Duration, Duration = info.Duration,
                Transition = project.Segments.Count == 0 ? "cut" : "crossfade",
                TransitionSeconds = 0.4
            });
            added++;
        }
        if (added == 0) return;
        // Clips added with no single clip open turn the project into a compilation.
        if (clip == null) project.Montage = true;
        stageMessage.Visibility = Visibility.Collapsed;
        if (zoomFactor < 1) zoomFactor = 1;
        Changed(true, true, true);
        Reload();
    }

    async Task AddMusicAsync()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Title = Loc.T("editor.add.music"), Filter = "Music|*.mp3;*.wav;*.m4a;*.aac;*.ogg;*.flac;*.opus|All files|*.*" };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
        double length = await EditRender.AudioLengthAsync(ffmpeg, dialog.FileName);
        if (length <= 0)
        {
            Dialogs.Show(Window.GetWindow(this), Loc.T("editor.that.file.doesn.t.have.any"), Loc.T("editor.add.music"));
            return;
        }
        project.Music = new EditMusic { Path = dialog.FileName };
        musicLength = length;
        // Clears what the player has loaded, so the new file is picked up on next play.
        musicLoaded = null;
        Select("music", -1, -1);
        Changed(true, false, true);
    }

    /// <summary>Everything the window does with keys that aren't typing. While the loading cover is up the only
    /// thing it answers to is Escape, which leaves — the project isn't there to edit yet.</summary>
    void OnKeyDown(object sender, KeyEventArgs e)
    {
        if (loadingCover.Visibility == Visibility.Visible)
        {
            if (e.Key == Key.Escape) back();
            e.Handled = true;
            return;
        }
        var mods = Keyboard.Modifiers;
        bool ctrl = mods.HasFlag(ModifierKeys.Control);
        bool shift = mods.HasFlag(ModifierKeys.Shift);
        if (e.OriginalSource is TextBox && e.Key != Key.Escape) return; // typing a number in a field — leave every key but Escape to it
        // Overlay keys are tried before every shortcut below, so they take precedence.
        if (OverlayKey(e, ctrl, shift)) { e.Handled = true; return; }

        // Shift with the Oem2 key is "?" on US layouts.
        if ((e.Key == Key.Oem2 && shift) || e.Key == Key.F1)
        {
            ShowShortcuts();
            e.Handled = true;
            return;
        }

        // Escape first leaves a drawing tool or an overlay selection. Only a second Escape leaves
        // the editor.
        if (e.Key == Key.Escape && e.OriginalSource is not TextBox)
        {
            if (selKind == "overlay" || tool != "select")
            {
                SetTool("select");
                drawing = null;
                if (selKind == "overlay") Select("segment", selSeg, -1); else UpdateOverlay();
                e.Handled = true;
                return;
            }
        }

        if (PictureMode)
        {
            switch (e.Key)
            {
                case Key.Delete:
                    if (selKind == "overlay") DeleteSelected();
                    break;
                case Key.Escape:
                    if (e.OriginalSource is TextBox) Focus(); else back();
                    break;
                // Guarded cases are tried in order, so Ctrl+Shift+Z must come before plain Ctrl+Z.
                case Key.Z when ctrl && shift:
                case Key.Y when ctrl:
                    Redo();
                    break;
                case Key.Z when ctrl:
                    Undo();
                    break;
                default:
                    return;
            }
            e.Handled = true;
            return;
        }

        switch (e.Key)
        {
            case Key.Space: TogglePlay(); break;
            case Key.I: SetIn(); break;
            case Key.O: SetOut(); break;
            // Ctrl+S is kept out of Split.
            case Key.S when !ctrl: Split(); break;
            case Key.J: Pause(); SeekOutput(position - 1.0); break;
            case Key.K: Pause(); break;
            case Key.L:
                // While playing, L toggles between 1× and 2×. From pause it always starts at 1×.
                if (playing) SetPreviewRate(previewRate >= 2 ? 1 : 2);
                else { SetPreviewRate(1); Play(); }
                break;
            // Shift steps 1 s, otherwise 5 s. During playback the player's own position is used.
            case Key.Left: SeekOutput((playing ? CurrentPosition() : position) - (shift ? 1.0 : 5.0)); break;
            case Key.Right: SeekOutput((playing ? CurrentPosition() : position) + (shift ? 1.0 : 5.0)); break;
            case Key.Home: SeekOutput(0); break;
            case Key.End: SeekOutput(Total); break;
            case Key.Delete: DeleteSelected(); break;
            case Key.Escape:
                if (e.OriginalSource is TextBox) Focus(); else back();
                break;
            case Key.Y when ctrl: Redo(); break;
            case Key.Z when ctrl && shift: Redo(); break;
            case Key.Z when ctrl: Undo(); break;
            case Key.OemComma: StepFrame(-1); break;
            case Key.OemPeriod: StepFrame(1); break;
            case Key.OemPlus or Key.Add: SetZoom(zoomFactor * 1.5); break;
            case Key.OemMinus or Key.Subtract: SetZoom(zoomFactor / 1.5); break;
            default: return;
        }
        e.Handled = true;
    }

    double CurrentPosition()
    {
        SyncPositionFromPlayer();
        return position;
    }

    // ─── Tabs ───

    void BuildTabs()
    {
        tabs.Children.Clear();
        var options = clip?.IsImage == true
            ? new[] { ("text", "Overlays"), ("look", "Look"), ("export", "Save") }
            : new[] { ("clip", "Clip"), ("look", "Look"), ("text", "Overlays"), ("audio", "Audio"), ("export", "Export") };
        // A group name per editor instance, so its tab chips don't share a radio group with
        // another editor's.
        string group = "tabs" + GetHashCode();
        foreach (var (key, text) in options)
        {
            var chip = new RadioButton { Style = (Style)FindResource("Chip"), GroupName = group, Content = text, IsChecked = tab == key, Margin = new Thickness(0, 0, 6, 6) };
            // Re-checking the current tab doesn't rebuild the panel. Focus hands keys back to the
            // window.
            chip.Checked += (_, _) => { if (tab == key) return; tab = key; BuildPanel(); Focus(); };
            tabs.Children.Add(chip);
        }
    }

    /// <summary>All of the things you can set about the selected item, by tab.</summary>
    void BuildPanel()
    {
        panel.Children.Clear();
        // These belonged to the export panel that was just cleared. BuildExportTab sets them again
        // if it runs.
        exportBar = null;
        exportText = null;
        if (PictureMode)
        {
            switch (tab)
            {
                case "text": BuildOverlayTab(); break;
                case "look": BuildLooks(); BuildPictureColour(); break;
                default: BuildPictureSave(); break;
            }
            return;
        }
        // With no clips only the clip tab has anything to show.
        if (project.Segments.Count == 0 && tab != "clip") tab = "clip";
        switch (tab)
        {
            case "clip": BuildClipTab(); break;
            case "look": BuildLookTab(); break;
            case "text": BuildOverlayTab(); break;
            case "audio": BuildAudioTab(); break;
            default: BuildExportTab(); break;
        }
    }

    // ─── Panel building helpers ───

    void Heading(string text, bool first = false)
    {
        var t = Ui.Text(text, 15, "Text", FontWeights.SemiBold);
        t.Margin = new Thickness(0, first ? 0 : 20, 0, 8);
        panel.Children.Add(t);
    }

    void Note(string text)
    {
        var t = Ui.Text(text, 12, "TextMuted", null, true);
        t.Margin = new Thickness(0, 2, 0, 6);
        panel.Children.Add(t);
    }

    WrapPanel Chips(IEnumerable<(string label, string value)> options, string current, Action<string> set)
    {
        var wrap = new WrapPanel();
        // A fresh group per call, so separate chip rows don't uncheck each other.
        string group = Guid.NewGuid().ToString("N");
        foreach (var (label, value) in options)
        {
            var chip = new RadioButton { Style = (Style)FindResource("Chip"), GroupName = group, Content = label, IsChecked = value == current, Margin = new Thickness(0, 0, 6, 6) };
            // Only checks on a chip that is already loaded reach set.
            chip.Checked += (_, _) => { if (chip.IsLoaded) set(value); };
            wrap.Children.Add(chip);
        }
        panel.Children.Add(wrap);
        return wrap;
    }

    Slider SliderRow(string label, double min, double max, double value, Func<double, string> format, Action<double> set, double step = 0)
    {
        var name = Ui.Text(label, 12.5, "TextSecondary");
        var shown = Ui.Text(format(value), 12.5, "Text");
        var head = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
        DockPanel.SetDock(shown, Dock.Right);
        head.Children.Add(shown);
        head.Children.Add(name);

        // A step of 0 leaves the slider free. TickFrequency then matters only once snapping is on.
        var slider = new Slider { Minimum = min, Maximum = max, Value = value, IsSnapToTickEnabled = step > 0, TickFrequency = step > 0 ? step : 1, Margin = new Thickness(0, 2, 0, 2) };
        // set runs on every change during a drag, not only when it ends.
        slider.ValueChanged += (_, e) => { shown.Text = format(e.NewValue); set(e.NewValue); };

        // Keyboard goes back to the window once the drag is done.
        slider.PreviewMouseUp += (_, _) => Focus();
        panel.Children.Add(head);
        panel.Children.Add(slider);
        return slider;
    }

    CheckBox Toggle(string label, bool value, Action<bool> set)
    {
        var toggle = new CheckBox { Content = label, IsChecked = value, Margin = new Thickness(0, 6, 0, 2) };
        toggle.Checked += (_, _) => { set(true); Focus(); };
        toggle.Unchecked += (_, _) => { set(false); Focus(); };
        panel.Children.Add(toggle);
        return toggle;
    }

    Button ActionButton(string label, string glyph, Action click, string style = "BaseButton")
    {
        var b = Ui.Button(label, glyph, style, () => { click(); Focus(); });
        b.HorizontalAlignment = HorizontalAlignment.Stretch;
        b.HorizontalContentAlignment = HorizontalAlignment.Left;
        b.Margin = new Thickness(0, 0, 0, 8);
        panel.Children.Add(b);
        return b;
    }

    static string Pct(double v) => $"{v * 100:0}%";
    /// <summary>
    /// Values under 0.05 read "Off". For example, 0.4 gives "0.4 s".
    /// </summary>
    static string Sec(double v) => v < 0.05 ? "Off" : $"{v:0.0#} s";
}
