/*
 * Holds the editor's clip-management actions, its tool row and its preview overlay, plus internal
 * members that let other code in the assembly read editor state and drive it. Rename and delete
 * change the clip on disk and then bring its sidecar files, library lists, project and undo
 * snapshots into line. UpdateOverlay rebuilds the preview canvas from the project after every
 * change of tool or selection. A press goes through PointerDown, which starts drawing with the
 * current tool, grabs a handle, moves an overlay or the camera box, places a zoom focus, or
 * toggles playback. The gesture it picks, the grabbed handle and a JSON "before" snapshot stay in
 * shared fields for the move and release handlers.
 */
using System.IO;
using System.Text.Json;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using POV.Playback;
using Path = System.IO.Path;

namespace POV;

public sealed partial class EditorView : UserControl
{
    /// <summary>
    /// Thin internal wrappers that expose private editor state and actions without making them
    /// public.
    /// </summary>
    internal EditProject Project => project;
    internal Size FrameSize => CanvasSize;
    internal void UseTool(string key) => SetTool(key);
    internal void SeekTo(double t) => SeekOutput(t);
    internal int UndoSteps => history.Count;
    internal void ShowTab(string key) { tab = key; BuildTabs(); BuildPanel(); }
    internal Rect? CameraRect => CameraBox();
    internal ClipPlayer LiveCamera => camPlayer;
    internal ClipPlayer MainPlayer => player;
    internal void PlayNow() => Play();
    internal void PauseNow() => Pause();
    /// <summary>
    /// Counts clipped borders that hold a blurred rectangle, which is the shape AddLiveBlurs
    /// inserts while playing.
    /// </summary>
    internal int LiveBlurs => overlay.Children.OfType<Border>().Count(b => b.Child is Rectangle r && r.Effect is BlurEffect);
    internal Task SaveCopy() => SavePictureAsync(false);
    internal string SaveStatus => saveStatus;
    /// <summary>
    /// Ready means the loading cover is no longer Visible; Hidden and Collapsed both count.
    /// </summary>
    internal bool Ready => loadingCover.Visibility != Visibility.Visible;

    private void BuildManage()
    {
        Heading(Loc.T("editor.this.clip"), clip.IsImage);
        ActionButton(clip.IsImage ? Loc.T("editor.copy.image") : Loc.T("editor.copy.the.clip"),
            "\uE8C8", () => FileShareOut.CopyClipAndSayAsync(clip.FilePath, settings(), ffmpeg));
        ActionButton(Loc.T("editor.show.in.folder"),
            "\uE838", () => Process.Start("explorer.exe", $"/select,\"{clip.FilePath}\""));
        ActionButton(Loc.T("editor.rename"), "\uE8AC", Rename);
        ActionButton(Loc.T("editor.delete"), "\uE74D", DeleteClip, "DangerButton");
    }

    private void Rename()
    {
        var newName = Ui.Prompt("Rename", "Save", clip.Title, "");
        // Empty, blank or unchanged names stop here, before anything on disk is touched.
        if (string.IsNullOrWhiteSpace(newName) || newName == clip.Title) return;
        var ext = Path.GetExtension(clip.FilePath);
        // The new name goes through ReplayRecorder.SafeName, keeps the old extension and stays in
        // the same folder.
        var target = Path.Combine(Path.GetDirectoryName(clip.FilePath)!, ReplayRecorder.SafeName(newName) + ext);
        // An existing file with the target name stops the rename with a message instead of being
        // overwritten.
        if (File.Exists(target)) { Dialogs.Show(Window.GetWindow(this), Loc.T("editor.a.file.with.that.name.already"), Loc.T("editor.rename")); return; }
        Pause();
        player.Close();              // the file is held open while it plays
        // Clearing loadedPath makes the next seek reopen the video from whatever path the clip now
        // has.
        loadedPath = null;
        var old = clip.FilePath;
        try
        {
            FileRetry.Move(old, target);
            PlaybackCopy.Renamed(old, target);
            // The cached thumbnail, strip, waveform and length files sit beside
            // Thumbnails.PathFor; each one that exists is moved to the matching name for the
            // target, and missing ones are skipped.
            foreach (var neighbour in new[] { ".jpg", ".strip.jpg", ".wave.png", ".len" })
            {
                var from = Path.ChangeExtension(Thumbnails.PathFor(old), neighbour);
                if (File.Exists(from)) FileRetry.Move(from, Path.ChangeExtension(Thumbnails.PathFor(target), neighbour), true);
            }
            // The bookmarks sidecar sits beside the clip itself rather than beside the thumbnail.
            var marks = Path.ChangeExtension(old, ".bookmarks.json");
            if (File.Exists(marks)) File.Move(marks, Path.ChangeExtension(target, ".bookmarks.json"));
            project.DeleteDraft();
            clip.Renamed(target);
            // The project describes this clip, so its talks and segments follow.
            foreach (var segment in project.Segments.Where(s => string.Equals(s.Path, old, StringComparison.OrdinalIgnoreCase)))
                segment.Path = target;
            // Source info is keyed by path, so it is re-keyed under the new path.
            if (sources.Remove(old, out var info)) sources[target] = info;
            // The undo history names the clip inside every snapshot; keep it steppable.
            for (var i = 0; i < history.Count; i++) history[i] = history[i].Replace(JsonPath(old), JsonPath(target));
            if (initialSnapshot is not null) initialSnapshot = initialSnapshot.Replace(JsonPath(old), JsonPath(target));
            project.Title = clip.Title;
            titleText.Text = clip.Title;
            Commit();
            libraryChanged();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Dialogs.Show(Window.GetWindow(this), ex.Message, Loc.T("editor.rename"));
        }
        // Runs whether the rename worked or not: loadedSegment of -1 forces a reload, so playback
        // resumes from the clip's current path at the same position.
        if (!clip.IsImage) { loadedSegment = -1; SeekOutput(position); }
    }

    /// <summary>A path as it reads inside a JSON string, without the quotes.</summary>
    private static string JsonPath(string path)
    {
        // Serializing escapes the path as JSON does, so C:\a\b.mp4 becomes "C:\\a\\b.mp4";
        // dropping the quotes gives the exact text the snapshots contain, and a plain Replace can
        // then match it.
        var quoted = JsonSerializer.Serialize(path);
        return quoted[1..^1];
    }

    private void DeleteClip()
    {
        if (clip is null) return;
        // Only OK goes on; Cancel or closing the dialog leaves the clip untouched.
        if (Dialogs.Show(Window.GetWindow(this),
            Loc.F("editor.move.0.to.the.recycle.bin", clip.Title), Loc.T("editor.delete"),
            MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;

        Pause();
        // The player is closed before the file is moved, because the file is held open while it
        // plays.
        player.Close();
        try
        {
            // The clip goes to the recycle bin rather than being erased; its thumbnails, bookmarks
            // and entries in favourites, albums, people and profile lists are removed after it.
            SafeDelete.ToRecycleBin(clip.FilePath, new System.Windows.Interop.WindowInteropHelper(Window.GetWindow(this)).Handle);
            Thumbnails.Delete(clip.FilePath);
            var marks = Path.ChangeExtension(clip.FilePath, ".bookmarks.json");
            if (File.Exists(marks)) File.Delete(marks);
            Favorites.Set(clip.FilePath, false);    // off any album list too
            Albums.Removed(clip.FilePath);
            People.Removed(clip.FilePath);
            ProfileClips.Removed(clip.FilePath);
            project.DeleteDraft();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or OperationCanceledException)
        { Dialogs.Show(Window.GetWindow(this), ex.Message, Loc.T("editor.delete")); return; }
        // Reached only when every step above succeeded; on failure the message is shown and the
        // editor stays open. The commit timer is stopped so it does not fire for a clip that is
        // gone, and then the library refreshes and the editor navigates back.
        commitTimer.Stop();
        libraryChanged();
        back();
    }

    /// <summary>The path itself when it is free, otherwise the first "name (n)" beside it that is.</summary>
    private static string UniquePath(string path)
    {
        if (!File.Exists(path)) return path;
        var dir = Path.GetDirectoryName(path)!;
        var stem = Path.GetFileNameWithoutExtension(path);
        var ext = Path.GetExtension(path);
        // Counting starts at 2, so when clip.mp4 is taken the candidates are "clip (2).mp4", then
        // "clip (3).mp4"; the loop has no upper bound and ends only at a free name.
        for (var n = 2; ; n++)
        {
            var candidate = Path.Combine(dir, $"{stem} ({n}){ext}");
            if (!File.Exists(candidate)) return candidate;
        }
    }

    private UIElement BuildToolRow()
    {
        // The hash code makes the radio group name unique to this editor instance, so chips in
        // another editor never uncheck these.
        var group = "tools" + GetHashCode();
        foreach (var (key, glyph, tip) in Tools)
        {
            // Picture mode leaves out the zoom tool, and video mode leaves out crop.
            if (key == (PictureMode ? "zoom" : "crop")) continue;
            var button = new RadioButton { Style = (Style)FindResource("Chip"), GroupName = group,
                Content = glyph, ToolTip = tip, IsChecked = key == tool, Margin = new Thickness(0, 0, 5, 4), Tag = key };
            // Choosing a chip drops any half-made drawing, takes keyboard focus back and redraws
            // with the new tool's cursor and hint.
            button.Checked += (_, _) => { tool = key; drawing = null; Focus(); UpdateOverlay(); };
            toolRow.Children.Add(button);
        }
        return toolRow;
    }

    private void SetTool(string key)
    {
        // Checking the matching chip raises its Checked handler as well; tool is still set
        // directly so a key with no chip in this mode takes effect.
        foreach (var b in toolRow.Children.OfType<RadioButton>()) b.IsChecked = (string)b.Tag == key;
        tool = key;
    }

    /// <summary>
    /// Width and Height are NaN before layout; falling back to 1 and flooring at 1 keeps later
    /// divisions by the canvas size from dividing by zero.
    /// </summary>
    private Size CanvasSize => new(
        Math.Max(1, double.IsNaN(frame.Width) ? 1 : frame.Width),
        Math.Max(1, double.IsNaN(frame.Height) ? 1 : frame.Height));

    /// <summary>
    /// Null unless an overlay is selected and its index is still inside the list, for example after
    /// overlays were removed.
    /// </summary>
    private EditOverlay SelectedOverlay =>
        selKind == "overlay" && selItem >= 0 && selItem < project.Overlays.Count ? project.Overlays[selItem] : null;

    private void SelectOverlay(int index) => Select("overlay", -1, index);

    private void UpdateOverlay()
    {
        overlay.Children.Clear();
        // Draws nothing until there is a segment and the frame has a positive laid-out width.
        if (project.Segments.Count == 0 || double.IsNaN(frame.Width) || frame.Width <= 0) return;
        UpdateZoomPreview();
        layer.Width = frame.Width;
        layer.Height = frame.Height;
        // The drawing layer is re-added after the clear; live blurs are inserted at index 0
        // beneath it, and markers and hints are added on top.
        overlay.Children.Add(layer);
        layer.InvalidateVisual();
        AddLiveBlurs();
        overlay.Cursor = tool == "select" ? null : tool is "text" or "sticker" ? Cursors.IBeam : Cursors.Cross;
        if (selKind == "zoom" && SelectedItemExists() && tool == "select")
        {
            var zoom = project.Segments[selSeg].Zooms[selItem];
            var dot = new Ellipse
            {
                Width = 16, Height = 16, Stroke = Brushes.White, StrokeThickness = 2,
                Fill = new SolidColorBrush(Color.FromArgb(128, 160, 91, 255)), IsHitTestVisible = false,
            };
            // The 16-pixel dot is shifted by half its size to centre it on the focus; X of 0.5 on
            // a 640-wide frame puts its left edge at 312.
            Canvas.SetLeft(dot, zoom.X * frame.Width - 8);
            Canvas.SetTop(dot, zoom.Y * frame.Height - 8);
            overlay.Children.Add(dot);
            Hint(Loc.T("editor.click.the.picture.to.move.the"));
            // Only one hint is shown at a time, so each branch returns after adding its own.
            return;
        }
        if (tool == "zoom")
        {
            Hint(Loc.T("editor.drag.a.box.over.what.to"));
            return;
        }
        if (tool == "pen")
        {
            var selected = SelectedOverlay;
            Hint(selected is { Kind: "pen" } ? Loc.T("editor.keep.drawing.these.strokes.join.the") : Loc.T("editor.draw.on.the.picture"));
        }
    }

    /// <summary>While playing, each shown overlay gets a blurred copy of the frame behind it.</summary>
    private void AddLiveBlurs()
    {
        // Only a playing video gets live blurs.
        if (!playing || PictureMode) return;
        var size = CanvasSize;
        foreach (var o in project.Overlays.Where(o => !o.IsPicture && o.ShowsAt(position)))
        {
            // Each overlay's border, rectangle and brush are created once and cached by overlay
            // Id, then reused across rebuilds.
            if (!liveBlurs.TryGetValue(o.Id, out var live))
            {
                var brush = new VisualBrush(frameCanvas) { ViewboxUnits = BrushMappingMode.Absolute, Stretch = Stretch.Fill };
                var rectangle = new Rectangle { Fill = brush, IsHitTestVisible = false };
                live = (new Border { ClipToBounds = true, IsHitTestVisible = false, Child = rectangle }, rectangle, brush);
                liveBlurs[o.Id] = live;
            }
            var (border, viewRect, blurBrush) = live;
            var box = OverlayRenderer.Box(o, size);
            // The brush samples 12 pixels beyond the box on every side, and the negative margin
            // together with the clipping border hides that soft fringe. A 100×50 box at (200, 80)
            // samples (188, 68, 124, 74).
            blurBrush.Viewbox = new Rect(box.X - 12, box.Y - 12, box.Width + 24, box.Height + 24);
            viewRect.Width = box.Width + 24;
            viewRect.Height = box.Height + 24;
            viewRect.Margin = new Thickness(-12);
            // Radius scales with strength and with frame height relative to 360: strength 1 on a
            // 720-high frame gives 28 for blur and 20 for pixelate, with 4 as the floor.
            viewRect.Effect = new BlurEffect { Radius = Math.Max(4, (o.Kind == "pixelate" ? 10 : 14) * o.Strength * size.Height / 360) };
            border.Width = box.Width;
            border.Height = box.Height;
            Canvas.SetLeft(border, box.X);
            Canvas.SetTop(border, box.Y);
            overlay.Children.Insert(0, border);
        }
    }

    private void Hint(string text)
    {
        var label = Ui.Text(text, 12, "Text", null, false);
        label.Background = new SolidColorBrush(Color.FromArgb(160, 0, 0, 0));
        label.Padding = new Thickness(6, 3, 6, 3);
        // Not hit-testable, so presses on the hint reach the overlay canvas underneath.
        label.IsHitTestVisible = false;
        Canvas.SetLeft(label, 8);
        Canvas.SetTop(label, 8);
        overlay.Children.Add(label);
    }

    /// <summary>A text's box; a turned text is measured as if it were straight.</summary>
    private static Rect TextFrame(EditOverlay o, Size size, double dip)
    {
        var bounds = OverlayRenderer.Bounds(o, size, dip);
        if (Math.Abs(o.Rotation) > 0.01)
            bounds = OverlayRenderer.Bounds(new EditOverlay { Kind = "text", Text = o.Text, Font = o.Font, Size = o.Size, Align = o.Align, X = o.X, Y = o.Y }, size, dip);
        return bounds;
    }

    /// <summary>The grab points of a shape, turned with it.</summary>
    private static List<(string Name, Point At)> Handles(EditOverlay o, Size size, double dip = 1)
    {
        var list = new List<(string Name, Point At)>();
        // Line endpoints are not rotated; a pen drawing gets no handles at all.
        if (o.IsLine)
        {
            list.Add(("p1", new Point(o.X * size.Width, o.Y * size.Height)));
            list.Add(("p2", new Point(o.X2 * size.Width, o.Y2 * size.Height)));
            return list;
        }
        if (o.Kind == "pen") return list;
        // The box is built unrotated, and every handle is then turned around the overlay's centre
        // by its rotation.
        var box = o.Kind == "text" ? TextFrame(o, size, dip) : OverlayRenderer.Box(o, size);
        var centre = new Point(o.X * size.Width, o.Y * size.Height);
        var turn = new RotateTransform(o.Rotation, centre.X, centre.Y);
        if (o.Kind != "text")
        {
            list.Add(("nw", box.TopLeft));
            list.Add(("ne", box.TopRight));
            list.Add(("sw", box.BottomLeft));
            list.Add(("se", box.BottomRight));
            list.Add(("n", new Point(centre.X, box.Top)));
            list.Add(("s", new Point(centre.X, box.Bottom)));
            list.Add(("w", new Point(box.Left, centre.Y)));
            list.Add(("e", new Point(box.Right, centre.Y)));
        }
        else list.Add(("se", box.BottomRight));
        if (o.Kind is not ("blur" or "pixelate"))
            list.Add(("rot", new Point(centre.X, box.Top - 22)));
        return list.Select(h => (h.Name, turn.Transform(h.At))).ToList();
    }

    private void Overlay_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // Capturing keeps mouse moves and the release coming when the pointer leaves the preview
        // mid-gesture.
        if (PointerDown(e.GetPosition(overlay), e.ClickCount)) { overlay.CaptureMouse(); e.Handled = true; }
    }

    /// <summary>A press on the preview: true once a gesture has started that waits on further mouse moves.</summary>
    internal bool PointerDown(Point p, int clicks = 1)
    {
        var size = CanvasSize;
        var dip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        Focus();
        gestureStart = p;
        if (tool != "select")
        {
            Pause();
            StartDrawing(p, size);
            // Text and sticker drops clear the gesture, so they report false and no drag follows.
            return gesture != Gesture.None;
        }
        // Grabbing something that is already there, wherever it is.
        var current = SelectedOverlay;
        if (current is not null && !current.Hidden)
        {
            // Handles of the current selection are checked before any overlay body, within 8
            // pixels, and the first match in handle order wins.
            var handle = Handles(current, size, dip).FirstOrDefault(h => (h.At - p).Length <= 8);
            if (handle.Name is not null)
            {
                Pause();
                gesture = Gesture.Handle; this.handle = handle.Name;
                // The overlay's state before the drag, kept for the move and release handlers.
                before = JsonSerializer.Serialize(current);
                return true;
            }
        }
        // Searches from the last overlay, the one drawn on top, down to the first.
        for (var i = project.Overlays.Count - 1; i >= 0; i--)
        {
            var o = project.Overlays[i];
            if (o.Hidden) continue;
            // The selected overlay stays grabbable even when the playhead is outside its time
            // range.
            var liveHere = o.ShowsAt(position) || ReferenceEquals(o, SelectedOverlay);
            if (!liveHere) continue;
            if (!OverlayRenderer.Hit(o, p, size, dip)) continue;
            Pause();
            if (selKind != "overlay" || selItem != i) SelectOverlay(i);
            // A double click on a text opens its text box instead of starting a drag.
            if (clicks == 2 && o.Kind == "text") { FocusTextBox(); return false; }
            gesture = Gesture.Move; before = JsonSerializer.Serialize(o);
            return true;
        }
        if (CameraBox() is { } rect)
        {
            // Within 9 pixels of the camera box's bottom-right corner a press resizes it; anywhere
            // inside moves it.
            var onHandle = (rect.BottomRight - p).Length <= 9;
            if (onHandle || rect.Contains(p))
            {
                Pause();
                if (selKind != "camera") Select("camera", selSeg, -1);
                gesture = Gesture.Camera; handle = onHandle ? "se" : "move";
                before = JsonSerializer.Serialize(project.Camera);
                cameraGrab = rect;
                return true;
            }
        }
        if (selKind == "zoom" && SelectedItemExists())
        {
            var z = project.Segments[selSeg].Zooms[selItem];
            // With a zoom selected, a press moves its focus point to the click, clamped to the
            // frame.
            z.X = Math.Clamp(p.X / frame.Width, 0, 1);
            z.Y = Math.Clamp(p.Y / frame.Height, 0, 1);
            Changed(false, true, true);
            return false;
        }
        // A press on empty space first drops an overlay selection back to its segment; only
        // without one does it toggle playback.
        if (selKind == "overlay") { Select("segment", selSeg, -1); return false; }
        TogglePlay();
        return false;
    }

    /// <summary>A press with a drawing tool: starts a zoom or crop box, drops a text or a sticker,
    /// or begins a shape or a pen stroke.</summary>
    private void StartDrawing(Point p, Size size)
    {
        var x = Math.Clamp(p.X / size.Width, 0, 1);
        var y = Math.Clamp(p.Y / size.Height, 0, 1);
        // New items start at the playhead but no later than half a second before the end, and last
        // three seconds, capped at the end: with Total 10 and the playhead at 9.8 they span 9.5 to
        // 10.
        var start = Math.Min(position, Math.Max(0, Total - 0.5));
        var end = Math.Min(Total, start + 3);
        if (tool == "zoom") { gesture = Gesture.ZoomBox; return; }   // dropped at the end
        if (tool == "crop") { gesture = Gesture.CropBox; return; }   // dropped at the end
        if (tool is "text" or "sticker")
        {
            var heightFraction = 0.16;
            // Scales the width so the sticker is square in pixels: on 1280×720 the width is 0.16 ×
            // 720 / 1280 = 0.09.
            var widthFraction = heightFraction * size.Height / size.Width;   // square in pixels
            var o = tool == "text"
                ? new EditOverlay { Kind = "text", Text = Loc.T("editor.your.text"), X = x, Y = y, Start = start, End = end, Color = lastColor ?? "#FFFFFF" }
                : new EditOverlay { Kind = "sticker", Emoji = "🔥", X = x, Y = y,
                    W = widthFraction, H = heightFraction, Start = start, End = end };
            AddOverlay(o);
            SetTool("select");
            if (o.Kind == "text") FocusTextBox();
            gesture = Gesture.None;
            return;
        }
        if (tool == "pen")
        {
            stroke.Clear(); stroke.Add((x, y));
            var selected = SelectedOverlay;
            // A press while the selected pen drawing is still the one being drawn adds a new
            // stroke to it; otherwise a fresh pen overlay begins.
            if (selected is { Kind: "pen" } && ReferenceEquals(drawing, selected))
                selected.Strokes.Add([x, y]);
            else
            {
                drawing = new EditOverlay { Kind = "pen", Start = start, End = end,
                    Color = lastColor ?? "#FF3D3D", Thickness = 0.008, FadeIn = 0, FadeOut = 0 };
                drawing.Strokes.Add([x, y]);
            }
            gesture = Gesture.Draw;
            UpdateOverlay();
            return;
        }
        // Shapes, lines, blur and pixelate start as a near-zero box at the press point, with both
        // line ends on it; blur and pixelate get no fades.
        drawing = new EditOverlay { Kind = tool, Start = start, End = end, X = x, Y = y, X2 = x, Y2 = y,
            W = 0.001, H = 0.001,
            Color = tool is "arrow" or "line" or "rect" or "ellipse"
                ? lastColor ?? "#FF3D3D" : "#FFFFFF",
            FadeIn = tool is "blur" or "pixelate" ? 0 : .15,
            FadeOut = tool is "blur" or "pixelate" ? 0 : .15 };
        gesture = Gesture.Draw;
        UpdateOverlay();
    }

    private void Overlay_MouseMove(object sender, MouseEventArgs e)
    {
        if (gesture == Gesture.None) return;
        if (e.LeftButton != MouseButtonState.Pressed)   // the release was lost with the capture
        {
            overlay.ReleaseMouseCapture();
            PointerUp(e.GetPosition(overlay));
            return;
        }
        PointerMove(e.GetPosition(overlay));
    }
}
