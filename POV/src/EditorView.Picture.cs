/*
 * Handles pointer gestures on the editor's overlay canvas, and the mode for editing a still
 * picture. PointerMove previews the gesture in flight. It moves, resizes or rotates an overlay,
 * draws a shape, places the camera, or drags a zoom or crop box. Overlay drags first restore the
 * state serialised into `before` and then reapply the whole offset from gestureStart. PointerUp
 * clears the gesture and turns its result into an undo point through CommitNow, which skips the
 * debounce timer. For pictures, OpenPictureAsync probes the file and starts a fresh project,
 * LayoutPicture fits it into the stage, and SavePictureAsync renders a copy or swaps it in for the
 * recycled original.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using WpfButton = System.Windows.Controls.Button;
using WpfBrush = System.Windows.Media.Brush;
using WpfBrushes = System.Windows.Media.Brushes;
using System.Windows.Shapes;
using Path = System.IO.Path;
using Point = System.Windows.Point;
using Rectangle = System.Windows.Shapes.Rectangle;
using POV.Playback;

namespace POV;

/// <summary>
/// The mini editor, opened above a clip's settings drawer: the preview on top (scrubbing works like
/// every other player here) and a properties panel underneath — trim, speed, camera, background,
/// look, zooms. It never touches the source file; a save writes original.pov-edit.mp4 and the
/// library offers to swap it in.
/// </summary>
public sealed partial class EditorView : UserControl
{
    /// <summary>The pointer moved over the overlay: preview whatever gesture is in flight.</summary>
    internal void PointerMove(Point p)
    {
        // With no gesture in flight, hover movement changes nothing.
        if (gesture == Gesture.None)
        {
            return;
        }
        Size size = CanvasSize;
        // Pointer position as a fraction of the canvas, clamped to -0.2..1.2 so drawing may run a
        // little past the edges; x = -50 on a 200 px canvas gives -0.25, clamped to -0.2.
        double nx = Math.Clamp(p.X / size.Width, -0.2, 1.2);
        double ny = Math.Clamp(p.Y / size.Height, -0.2, 1.2);
        // dx and dy are the total offset since the gesture began, not since the last event, which
        // is why overlays are restored before each move.
        double dx = (p.X - gestureStart.X) / size.Width, dy = (p.Y - gestureStart.Y) / size.Height;
        switch (gesture)
        {
            case Gesture.Move when SelectedOverlay is { } moving:
                // Restoring from the start state before moving keeps the result absolute; without
                // it every event would add the full offset again and the overlay would run away.
                EditOverlay movedFrom = JsonSerializer.Deserialize<EditOverlay>(before!)!;
                Restore(moving, movedFrom);
                moving.Move(Math.Round(dx, 4), Math.Round(dy, 4));
                break;
            case Gesture.Handle when SelectedOverlay is { } resized:
                EditOverlay from = JsonSerializer.Deserialize<EditOverlay>(before!)!;
                Restore(resized, from);
                // Shift becomes keepShape: proportional corner resizing, or rotation snapped to
                // 15° steps.
                DragHandle(resized, from, handle!, p, size, (Keyboard.Modifiers & ModifierKeys.Shift) != 0);
                break;
            case Gesture.Draw when drawing is { } shape:
                if (shape.Kind == "pen")
                {
                    (double X, double Y) last = stroke[^1];
                    // Pen points within 2 canvas pixels (horizontal plus vertical distance) of the
                    // last one are dropped; a move of 1 px across and 0.5 px down adds nothing.
                    if (Math.Abs(nx - last.X) * size.Width + Math.Abs(ny - last.Y) * size.Height < 2)
                    {
                        return;
                    }
                    stroke.Add((nx, ny));
                    // The shape's last stroke is rebuilt as a flat x,y list from the points so
                    // far, so the preview draws the stroke live.
                    shape.Strokes[^1] = stroke.SelectMany(s => new[] { s.X, s.Y }).ToList();
                }
                else if (shape.IsLine)
                {
                    // For lines the start point stays put and only the end follows the pointer.
                    shape.X2 = nx;
                    shape.Y2 = ny;
                }
                else
                {
                    // Other shapes span from the gesture start to the pointer, squared when Shift
                    // is held.
                    SetBox(shape, gestureStart, p, size, (Keyboard.Modifiers & ModifierKeys.Shift) != 0);
                }
                break;
            case Gesture.ZoomBox:
                // Zoom and crop boxes rebuild the overlay's children themselves and return early,
                // skipping the still-hiding below.
                layer.InvalidateVisual();
                ZoomBoxPreview(p, size);
                return;
            case Gesture.CropBox:
                CropBoxPreview(p, size);
                return;
            case Gesture.Camera:
                EditCamera camera = project.Camera;
                double grabW = cameraGrab.Width, grabH = cameraGrab.Height;
                // The "se" handle resizes: width from the camera's left edge to the pointer as a
                // fraction of canvas width, clamped to 0.1–0.5; grab X 100, pointer 300 on 1000 px
                // gives 0.2.
                if (handle == "se")
                {
                    camera.Size = Math.Round(Math.Clamp((p.X - cameraGrab.X) / size.Width, 0.1, 0.5), 3);
                }
                else
                {
                    // Any other grab moves the camera by the pointer offset from where it was
                    // grabbed.
                    double left = cameraGrab.X + (p.X - gestureStart.X), top = cameraGrab.Y + (p.Y - gestureStart.Y);
                    // Position is mapped over the free room (canvas minus camera size) to 0..1;
                    // with under 1 px of room it centres at 0.5 instead of dividing by near zero.
                    // Canvas 1000, camera 200, left 400 gives 0.5.
                    camera.X = Math.Round(Math.Clamp(size.Width - grabW <= 1 ? 0.5 : left / (size.Width - grabW), 0, 1), 3);
                    camera.Y = Math.Round(Math.Clamp(size.Height - grabH <= 1 ? 0.5 : top / (size.Height - grabH), 0, 1), 3);
                }
                break;
        }
        // While a gesture is live the real video stops showing — the still's last frame stands in
        // for it until the captured mouse-up seeks to the edited one; a still that slipped in
        // between (the debounce) is stale either way.
        still.Visibility = Visibility.Hidden;
        layer.InvalidateVisual();
    }

    void Overlay_MouseUp(object sender, MouseButtonEventArgs e)
    {
        // Releases the overlay's mouse capture, then ends the gesture at the position relative to
        // the overlay.
        overlay.ReleaseMouseCapture();
        PointerUp(e.GetPosition(overlay));
    }

    /// <summary>The gesture ended: put whatever it did on the undo stack for real.</summary>
    internal void PointerUp(Point p)
    {
        Gesture ended = gesture;
        // The gesture is cleared before the switch so anything it calls sees no live gesture.
        gesture = Gesture.None;
        Size size = CanvasSize;
        switch (ended)
        {
            case Gesture.Move or Gesture.Handle:
                // Commits only if the overlay's JSON differs from the start state, so a click
                // without a drag leaves no undo point.
                if (SelectedOverlay is { } changed && before != JsonSerializer.Serialize(changed))
                {
                    CommitNow(timeline: false);
                }
                break;
            case Gesture.Camera:
                if (before != JsonSerializer.Serialize(project.Camera))
                {
                    CommitNow(timeline: false);
                    // The panel is rebuilt so its camera controls show the new values.
                    BuildPanel();
                }
                break;
            case Gesture.Draw when drawing is { } shape:
                if (shape.Kind == "pen")
                {
                    // The finished stroke is simplified with a tolerance of one pixel in height
                    // units, e.g. 1/540 on a 540 px tall canvas.
                    shape.Strokes[^1] = EditOverlay.Simplify(stroke, 1.0 / size.Height);
                    // The first stroke adds the pen overlay and keeps it as the drawing target;
                    // later strokes join that same overlay and only commit.
                    if (!project.Overlays.Contains(shape))
                    {
                        AddOverlay(shape, keepDrawing: true);
                        return;
                    }
                    CommitNow(timeline: false);
                    return;
                }
                // Lines shorter than 6 px (horizontal plus vertical) and boxes under 6 px in
                // either side count as accidental clicks.
                bool tiny = shape.IsLine
                    ? Math.Abs(shape.X2 - shape.X) * size.Width + Math.Abs(shape.Y2 - shape.Y) * size.Height < 6
                    : shape.W * size.Width < 6 || shape.H * size.Height < 6;
                drawing = null;
                if (tiny)
                {
                    // A tiny shape is discarded; the redraw just removes its preview.
                    UpdateOverlay();
                    return;
                }
                AddOverlay(shape);
                break;
            case Gesture.ZoomBox:
                ApplyZoomBox(p, size);
                break;
            case Gesture.CropBox:
                ApplyCrop(p, size);
                break;
        }
        // Redraws the overlay, replacing any zoom or crop preview children.
        UpdateOverlay();
    }

    /// <summary>Only what one gesture changes, so undoing that gesture and nothing else.</summary>
    static void Restore(EditOverlay target, EditOverlay from)
    {
        // Copies only geometry (position, size, end point, rotation, text size, strokes), leaving
        // other properties alone.
        target.X = from.X; target.Y = from.Y; target.W = from.W; target.H = from.H;
        target.X2 = from.X2; target.Y2 = from.Y2; target.Rotation = from.Rotation; target.Size = from.Size;
        // Strokes are copied list by list so later edits to target don't alter from.
        target.Strokes = from.Strokes.Select(s => s.ToList()).ToList();
    }

    static void SetBox(EditOverlay o, Point a, Point b, Size size, bool square)
    {
        if (square)
        {
            double side = Math.Max(Math.Abs(b.X - a.X), Math.Abs(b.Y - a.Y));
            // Squaring pushes the far corner out to the longer side in each drag direction; from
            // (10,10) to (40,20) becomes (40,40).
            b = new Point(a.X + Math.Sign(b.X - a.X) * side, a.Y + Math.Sign(b.Y - a.Y) * side);
        }
        // Rect accepts the corners in any order, so dragging up or left still gives a positive
        // width and height.
        var r = new Rect(a, b);
        // X and Y store the box's centre, not its top-left corner.
        o.X = Math.Round((r.X + r.Width / 2) / size.Width, 4);
        o.Y = Math.Round((r.Y + r.Height / 2) / size.Height, 4);
        o.W = Math.Round(r.Width / size.Width, 4);
        o.H = Math.Round(r.Height / size.Height, 4);
    }

    static void DragHandle(EditOverlay o, EditOverlay original, string name, Point p, Size size, bool keepShape)
    {
        // p1 and p2 are a line's endpoints and go straight to the pointer.
        if (name == "p1")
        {
            o.X = Math.Round(p.X / size.Width, 4);
            o.Y = Math.Round(p.Y / size.Height, 4);
            return;
        }
        if (name == "p2")
        {
            o.X2 = Math.Round(p.X / size.Width, 4);
            o.Y2 = Math.Round(p.Y / size.Height, 4);
            return;
        }
        // The centre comes from the start state, so rotation and resizing measure from where the
        // overlay was when the drag began.
        var centre = new Point(original.X * size.Width, original.Y * size.Height);
        if (name == "rot")
        {
            // The +90 makes a handle straight above the centre read 0°: atan2(-1, 0) is -90°, plus
            // 90 gives 0.
            double angle = Math.Atan2(p.Y - centre.Y, p.X - centre.X) * 180 / Math.PI + 90;
            if (keepShape)
            {
                angle = Math.Round(angle / 15) * 15;
            }
            // Adding 360 before the modulo keeps the angle in 0..360.
            o.Rotation = Math.Round((angle + 360) % 360, 1);
            return;
        }
        // The drag is in the overlay's own (rotated) frame, so work out the unrotated box first.
        Point local = new RotateTransform(-original.Rotation, centre.X, centre.Y).Transform(p);
        if (o.Kind == "text")
        {
            // Text scales by how far the pointer sits below the frame top relative to frame
            // height, at least 0.2; a 50 px frame with the pointer 75 px down gives 1.5, and size
            // is clamped to 0.015–0.4.
            Rect old = TextFrame(original, size, 1);
            double scale = Math.Max(0.2, (local.Y - old.Top) / Math.Max(4, old.Height));
            o.Size = Math.Round(Math.Clamp(original.Size * scale, 0.015, 0.4), 4);
            return;
        }
        Rect box = OverlayRenderer.Box(original, size);
        double left = box.Left, top = box.Top, right = box.Right, bottom = box.Bottom;
        // Handle names are compass letters; each letter moves its edge, always keeping at least 6
        // px to the opposite one.
        if (name.Contains('w'))
        {
            left = Math.Min(local.X, right - 6);
        }
        if (name.Contains('e'))
        {
            right = Math.Max(local.X, left + 6);
        }
        if (name.Contains('n'))
        {
            top = Math.Min(local.Y, bottom - 6);
        }
        if (name.Contains('s'))
        {
            bottom = Math.Max(local.Y, top + 6);
        }
        // Only two-letter corner handles keep proportions, always so for stickers.
        if ((keepShape || o.Kind == "sticker") && name.Length == 2)
        {
            // Keep the proportions: scale by the side that moved the most, lock the opposite corner.
            double scale = Math.Max((right - left) / box.Width, (bottom - top) / box.Height);
            // A 100×50 box dragged to 150×60 scales by 1.5 to 150×75.
            double w = box.Width * scale, ht = box.Height * scale;
            if (name.Contains('w'))
            {
                left = right - w;
            }
            else
            {
                right = left + w;
            }
            if (name.Contains('n'))
            {
                top = bottom - ht;
            }
            else
            {
                bottom = top + ht;
            }
        }
        // The new centre is rotated back into the canvas frame, so the unmoved edges stay where
        // they appear on screen.
        Point rotated = new RotateTransform(original.Rotation, centre.X, centre.Y).Transform(new Point((left + right) / 2, (top + bottom) / 2));
        o.X = Math.Round(rotated.X / size.Width, 4);
        o.Y = Math.Round(rotated.Y / size.Height, 4);
        o.W = Math.Round((right - left) / size.Width, 4);
        o.H = Math.Round((bottom - top) / size.Height, 4);
    }

    Rect ZoomRect(Point a, Point b, Size size)
    {
        // The box is forced to the canvas's aspect. Width is the larger of the dragged width and
        // the dragged height converted to width; on 1600×900, dragging 100×300 gives w 533.3 and h
        // 300.
        double w = Math.Max(Math.Abs(b.X - a.X), Math.Abs(b.Y - a.Y) * size.Width / size.Height);
        // Clamped between 10% and all of the canvas width, so zooms run from 1× to 10×.
        w = Math.Clamp(w, size.Width * 0.1, size.Width);
        double h = w * size.Height / size.Width;
        // The box grows from the start corner in the drag direction and is then shifted to lie
        // inside the canvas.
        double x = b.X >= a.X ? a.X : a.X - w, y = b.Y >= a.Y ? a.Y : a.Y - h;
        x = Math.Clamp(x, 0, size.Width - w);
        y = Math.Clamp(y, 0, size.Height - h);
        return new Rect(x, y, w, h);
    }

    /// <summary>Everything but the box being dragged isn't drawn during the drag, so nothing else jiggles.</summary>
    void ZoomBoxPreview(Point p, Size size)
    {
        // Only the layer is put back, plus the box added below.
        overlay.Children.Clear();
        overlay.Children.Add(layer);
        Rect r = ZoomRect(gestureStart, p, size);
        var box = new Rectangle { Width = r.Width, Height = r.Height, Stroke = new SolidColorBrush(Color.FromRgb(0xa0, 0x5b, 0xff)), StrokeThickness = 2, Fill = new SolidColorBrush(Color.FromArgb(48, 0xa0, 0x5b, 0xff)), IsHitTestVisible = false };
        Canvas.SetLeft(box, r.X);
        Canvas.SetTop(box, r.Y);
        overlay.Children.Add(box);
    }

    void ApplyZoomBox(Point p, Size size)
    {
        Rect r = ZoomRect(gestureStart, p, size);
        if (project.Segments.Count == 0)
        {
            return;
        }
        // AtPlayhead gives the segment under the playhead and the source time there.
        var (i, sourceTime) = AtPlayhead();
        EditSegment segment = project.Segments[i];
        double fitZoom = r.Width / size.Width, fitZoomY = r.Height / size.Height;
        // Scale is the inverse of the box's fraction, clamped 1.05–10; a box a quarter of the
        // width gives 4.
        double scale = Math.Round(Math.Clamp(1.0 / fitZoom, 1.05, 10), 2);
        // The centre is normalised over the free room, 0 for the left edge and 1 for the right;
        // fraction 0.25 with the box at 0.375 of the width gives 0.375 / 0.75 = 0.5.
        double centreX = fitZoom >= 0.999 ? 0.5 : Math.Clamp(r.X / size.Width / (1 - fitZoom), 0, 1);
        double centreY = fitZoomY >= 0.999 ? 0.5 : Math.Clamp(r.Y / size.Height / (1 - fitZoomY), 0, 1);
        // If a zoom of this segment is selected, the new box reshapes it instead of adding
        // another.
        EditZoom? existing = selKind == "zoom" && selSeg == i && SelectedItemExists() ? segment.Zooms[selItem] : null;
        // A new zoom starts at the playhead's source time, clamped inside the segment's in and out
        // points.
        var z = existing ?? new EditZoom { At = Math.Round(Math.Clamp(sourceTime, segment.In, segment.Out), 3) };
        z.Scale = scale;
        z.X = Math.Round(centreX, 4);
        z.Y = Math.Round(centreY, 4);
        if (existing is null)
        {
            segment.Zooms.Add(z);
        }
        SetTool("select");
        Select("zoom", i, segment.Zooms.IndexOf(z));
        CommitNow(timeline: true);
    }

    // Pictures -------------------------------------------------------------------------------

    bool PictureMode => clip?.IsImage == true;

    /// <summary>A screenshot opens onto the same project file, with nothing a picture can't do switched on.</summary>
    async Task OpenPictureAsync()
    {
        // The probe supplies the picture's dimensions; on failure the message shows and the
        // current project stays.
        SourceInfo? info = await EditRender.ProbeAsync(ffmpeg, clip.FilePath);
        pictureInfo = info;
        if (info == null || info.Width <= 0)
        {
            ShowMessage(Loc.T("editor.this.picture.can.t.be.read"));
            return;
        }
        project = new EditProject { Image = clip.FilePath, Title = clip.Title };
        LoadPictureSource();
        videoHost.Children.Clear();
        videoHost.Children.Add(picture);
        picture.Stretch = Stretch.Fill;
        history.Clear();
        // History restarts with a single snapshot, so undo can't go back past opening the picture.
        history.Add(project.Snapshot());
        historyIndex = 0;
        UpdateHistoryButtons();
        tab = "text";
        BuildTabs();
        BuildPanel();
        LayoutStage();
        UpdateOverlay();
    }

    void LoadPictureSource()
    {
        try
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad decodes the whole file at once and IgnoreImageCache forces a fresh decode, so
            // reloading after the file is replaced at the same path shows the new content.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
            bitmap.UriSource = new Uri(clip.FilePath);
            bitmap.EndInit();
            // A frozen bitmap can't change afterwards.
            bitmap.Freeze();
            picture.Source = bitmap;
        }
        catch (Exception e) when (e is IOException or NotSupportedException)
        {
            ShowMessage(Loc.T("editor.this.picture.can.t.be.read"));
        }
    }

    /// <summary>The picture in the stage at its own size, the overlays on top of it.</summary>
    void LayoutPicture()
    {
        SourceInfo? info = pictureInfo;
        if (info == null || stage.ActualWidth <= 0)
        {
            return;
        }
        // Fit scale is the smaller of the two ratios, floored to whole pixels and centred; a
        // 1920×1080 picture in a 1000×500 stage gives about 888×500 with 56 px side margins.
        double scale = Math.Min(stage.ActualWidth / info.Width, stage.ActualHeight / info.Height);
        double w = Math.Floor(info.Width * scale), h = Math.Floor(info.Height * scale);
        frame.Width = w;
        frame.Height = h;
        frame.Margin = new Thickness((stage.ActualWidth - w) / 2, (stage.ActualHeight - h) / 2, 0, 0);
        videoHost.Width = picture.Width = frameCanvas.Width = overlay.Width = w;
        videoHost.Height = picture.Height = frameCanvas.Height = overlay.Height = h;
        Canvas.SetLeft(picture, 0);
        Canvas.SetTop(picture, 0);
        UpdateOverlay();
    }

    /// <summary>A picture that is still the file on disk — overlays only — draws its boxes in the browser.</summary>
    bool PictureNeedsRender => project.Look != "none" || EditRender.ColorFilter(project) != null || project.Overlays.Any(o => !o.IsPicture);

    /// <summary>Renders the picture at its own size, or at <paramref name="width"/> if the preview is smaller than the picture really is.</summary>
    async Task<string?> PicturePreviewAsync(int width, CancellationToken cancel)
    {
        // Each preview gets its own file in the temp folder; a failed render returns null.
        string png = Path.Combine(tempDir, $"picture-{Guid.NewGuid():N}.png");
        return await EditRender.RenderPictureAsync(ffmpeg, project, png, width, false, cancel) ? png : null;
    }

    /// <summary>The rectangle the crop would keep, in the player's own pixels.</summary>
    Rect CropRect(Point a, Point b, Size size)
    {
        // Any other value, including "free", means no fixed aspect.
        double aspect = cropAspect switch { "16:9" => 16.0 / 9, "9:16" => 9.0 / 16, "1:1" => 1, "4:5" => 4.0 / 5, _ => 0 };
        // Both corners are clamped to the canvas before the box is formed.
        Rect raw = new(new Point(Math.Clamp(a.X, 0, size.Width), Math.Clamp(a.Y, 0, size.Height)), new Point(Math.Clamp(b.X, 0, size.Width), Math.Clamp(b.Y, 0, size.Height)));
        if (aspect > 0 && raw.Width > 0 && raw.Height > 0)
        {
            // With a fixed aspect the width grows to match the dragged height, then shrinks to fit
            // the canvas width and height; 9:16 dragged 100×400 becomes 225×400.
            double w = Math.Max(raw.Width, raw.Height * aspect), h = w / aspect;
            if (w > size.Width)
            {
                w = size.Width;
                h = w / aspect;
            }
            if (h > size.Height)
            {
                h = size.Height;
                w = h * aspect;
            }
            // Like the zoom box, it grows from the start corner in the drag direction and is
            // clamped inside the canvas.
            double x = b.X >= a.X ? a.X : a.X - w, y = b.Y >= a.Y ? a.Y : a.Y - h;
            raw = new Rect(Math.Clamp(x, 0, size.Width - w), Math.Clamp(y, 0, size.Height - h), w, h);
        }
        return raw;
    }

    /// <summary>The part the crop would throw away, darkened, with the kept part ringed.</summary>
    void CropBoxPreview(Point p, Size size)
    {
        overlay.Children.Clear();
        overlay.Children.Add(layer);
        layer.InvalidateVisual();
        Rect keep = CropRect(gestureStart, p, size);
        // Excluding the kept rectangle from the full canvas leaves exactly the area that will be
        // cropped away.
        var shade = new System.Windows.Shapes.Path
        {
            Data = new CombinedGeometry(GeometryCombineMode.Exclude, new RectangleGeometry(new Rect(size)), new RectangleGeometry(keep)),
            Fill = new SolidColorBrush(Color.FromArgb(160, 0, 0, 0)),
            IsHitTestVisible = false,
        };
        overlay.Children.Add(shade);
        var box = new Rectangle { Width = keep.Width, Height = keep.Height, Stroke = WpfBrushes.White, StrokeThickness = 1.5, IsHitTestVisible = false };
        Canvas.SetLeft(box, keep.X);
        Canvas.SetTop(box, keep.Y);
        overlay.Children.Add(box);
    }

    void ApplyCrop(Point p, Size size)
    {
        Rect keep = CropRect(gestureStart, p, size);
        // Crops under 8 px either way are ignored, so a click with the crop tool leaves the crop
        // unchanged.
        if (keep.Width < 8 || keep.Height < 8)
        {
            return;
        }
        // The crop is stored as fractions of the canvas, so it doesn't depend on the preview's
        // size.
        project.CropX = Math.Round(keep.X / size.Width, 4);
        project.CropY = Math.Round(keep.Y / size.Height, 4);
        project.CropW = Math.Round(keep.Width / size.Width, 4);
        project.CropH = Math.Round(keep.Height / size.Height, 4);
        SetTool("select");
        CommitNow(timeline: false);
        BuildPanel();
    }

    /// <summary>Three colour sliders and the crop — everything a picture has left over.</summary>
    void BuildPictureColour()
    {
        Heading(Loc.T("editor.colour"), false);
        // Brightness shows as a signed percentage: 0.05 reads "+5".
        SliderRow(Loc.T("editor.brightness"), -0.3, 0.3, project.Brightness, v => $"{v * 100:+0;-0;0}", v => { project.Brightness = Math.Round(v, 3); Changed(false, true, true); }, 0.01);
        SliderRow(Loc.T("editor.contrast"), 0.5, 1.5, project.Contrast, Pct, v => { project.Contrast = Math.Round(v, 3); Changed(false, true, true); }, 0.01);
        SliderRow(Loc.T("editor.saturation"), 0, 2, project.Saturation, Pct, v => { project.Saturation = Math.Round(v, 3); Changed(false, true, true); }, 0.01);

        Heading(Loc.T("editor.crop"), false);
        Note(Loc.T("editor.use.the.crop.tool.above.the"));
        // Picking an aspect also switches to the crop tool.
        Chips(new[] { (Loc.T("editor.free"), "free"), ("16:9", "16:9"), ("9:16", "9:16"), ("1:1", "1:1"), ("4:5", "4:5") }, cropAspect, v => { cropAspect = v; SetTool("crop"); });
        // A CropW above 0.01 counts as an active crop; removing it zeroes all four values.
        if (project.CropW > 0.01)
        {
            SourceInfo? info = pictureInfo;
            if (info != null)
            {
                // Shows the kept size in the picture's own pixels next to its full size.
                Note(Loc.F("editor.keeps.0.1.of.2.3", Math.Round(project.CropW * info.Width), Math.Round(project.CropH * info.Height), info.Width, info.Height));
                ActionButton(Loc.T("editor.remove.the.crop"), "", () => { project.CropX = project.CropY = project.CropW = project.CropH = 0; CommitNow(timeline: false); BuildPanel(); }, "BaseButton");
            }
        }
    }

    /// <summary>A copy of a picture, or the picture itself if that's what you asked for.</summary>
    void BuildPictureSave()
    {
        Heading(Loc.T("editor.save"), true);
        // Both save buttons need something changed and no save already running.
        bool changed = project.Overlays.Count > 0 || PictureNeedsRender || project.CropW > 0.01;
        WpfButton copy = ActionButton(saving ? Loc.T("editor.saving") : Loc.T("editor.save.a.copy"), "", () => SavePictureAsync(replace: false), "AccentButton");
        WpfButton replace = ActionButton(Loc.T("editor.replace.the.original.it.goes.to"), "", () => SavePictureAsync(replace: true), "BaseButton");
        copy.IsEnabled = replace.IsEnabled = changed && !saving;
        if (!changed)
        {
            Note(Loc.T("editor.draw.blur.add.a.look.or"));
        }
        if (saveStatus.Length > 0)
        {
            Note(saveStatus);
        }
        BuildManage();
    }

    async Task SavePictureAsync(bool replace)
    {
        // Guards against a second save while one is running.
        if (saving || ffmpeg == null || clip == null)
        {
            return;
        }
        // A pending debounced change is committed first so the render uses the latest edits.
        if (commitTimer.IsEnabled)
        {
            commitTimer.Stop();
            Commit();
        }
        saving = true;
        saveStatus = "Saving…";
        BuildPanel();
        try
        {
            string original = clip.FilePath;
            string dir = Path.GetDirectoryName(original)!;
            string ext = Path.GetExtension(original);
            // Replacing renders to a hidden dot-prefixed name beside the original before moving it
            // over; a copy gets a unique "(edit)" name.
            string output = replace
                ? Path.Combine(dir, "." + Path.GetFileNameWithoutExtension(original) + ".pov-edit" + ext)
                : UniquePath(Path.Combine(dir, ReplayRecorder.SafeName(clip.Title + " (edit)") + ext));
            if (!await EditRender.RenderPictureAsync(ffmpeg, project, output, 0, true, CancellationToken.None))
            {
                saveStatus = Loc.T("editor.couldn.t.save.the.picture");
                return;
            }
            if (!replace)
            {
                SavedClips.Mine.Add(output);
                saveStatus = Loc.F("editor.saved.as.0", Path.GetFileName(output));
                libraryChanged();
                return;
            }
            // If the original can't go to the Recycle Bin it is kept, and the render is renamed to
            // a unique copy instead.
            if (!SafeDelete.RecycleOrSkip(original))
            {
                string kept = UniquePath(Path.Combine(dir, ReplayRecorder.SafeName(clip.Title + " (edit)") + ext));
                FileRetry.Move(output, kept);
                SavedClips.Mine.Add(kept);
                saveStatus = Loc.F("editor.this.drive.has.no.recycle.bin", Path.GetFileName(kept));
                libraryChanged();
                return;
            }
            // The render takes the original's path; its thumbnail is refreshed and a fresh project
            // starts from it, since the edits are now in the file.
            FileRetry.Move(output, original);
            Thumbnails.Invalidate(original);
            libraryChanged();
            pictureInfo = await EditRender.ProbeAsync(ffmpeg, original);
            project = new EditProject { Image = original, Title = clip.Title };
            history.Clear();
            history.Add(project.Snapshot());
            historyIndex = 0;
            UpdateHistoryButtons();
            LoadPictureSource();
            still.Visibility = Visibility.Hidden;
            // Selection resets, as the old overlays are gone from the new project.
            selKind = "segment";
            selItem = -1;
            LayoutStage();
            saveStatus = Loc.T("editor.replaced.the.original.is.in.the");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // File and permission errors are shown in the status; finally clears the flag and
            // rebuilds the panel only while the view is still loaded.
            saveStatus = Loc.T("editor.couldn.t.save") + e.Message;
        }
        finally
        {
            saving = false;
            if (IsLoaded)
            {
                BuildPanel();
            }
        }
    }

    async Task ReplaceOriginalClipAsync(string exported)
    {
        string original = clip.FilePath;
        // Same rule as pictures: without a Recycle Bin the original stays and the status says so.
        if (!SafeDelete.RecycleOrSkip(original))
        {
            exportStatus += " · This drive has no Recycle Bin, so the original was kept too.";
            return;
        }
        try
        {
            FileRetry.Move(exported, original);
            // The exported path leaves the saved list because it has become the original.
            SavedClips.Mine.Removed(exported);
            Thumbnails.Invalidate(original);
            project.DeleteDraft();
            lastExport = (original, new FileInfo(original).Length, false);
            exportStatus += " · Replaced the original (it's in the Recycle Bin)";
            libraryChanged();
            // The clip now is the exported file, and it has edits in it already — reopen basing a
            // fresh project on what it turned out to be, instead of editing baked-in editing.
            SourceInfo? info = await EditRender.ProbeAsync(ffmpeg, original);
            if (info != null)
            {
                // Sources, player and loadedPath are cleared so Reload opens the replaced file
                // fresh.
                sources.Clear();
                player!.Close();
                loadedPath = null;
                // The new project is based on the replaced file's probed duration.
                project = EditProject.ForClip(clip, info.Duration);
                initialSnapshot = project.Snapshot();
                history.Clear();
                history.Add(initialSnapshot);
                historyIndex = 0;
                UpdateHistoryButtons();
                await ProbeSourcesAsync();
                Reload();
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            exportStatus += Loc.T("editor.couldn.t.replace.original") + e.Message;
        }
    }

    void AddOverlay(EditOverlay o, bool keepDrawing = false)
    {
        if (PictureMode)
        {
            // In picture mode timing is fixed at Start 0 and End 1, whatever the tool set.
            o.Start = 0;
            o.End = 1;
        }
        project.Anchor(o);
        project.Overlays.Add(o);
        // With keepDrawing the overlay stays the drawing target so further pen strokes join it.
        drawing = keepDrawing ? o : null;
        SelectOverlay(project.Overlays.Count - 1);
        // Shape tools drop back to select after one shape; the pen stays active.
        if (!keepDrawing && tool != "select" && tool != "pen")
        {
            SetTool("select");
        }
        CommitNow(timeline: true);
    }

    /// <summary>A finished gesture: one undo point, the draft on disk, and the preview brought in line.</summary>
    void CommitNow(bool timeline = true, bool redraw = true)
    {
        Changed(timeline, true, redraw);
        // Stopping the debounce timer and committing at once keeps this gesture from merging with
        // later changes.
        commitTimer.Stop();
        Commit();
    }

    void DuplicateOverlay()
    {
        EditOverlay? o = SelectedOverlay;
        if (o == null)
        {
            return;
        }
        // A JSON round trip gives a deep copy, nested lists included.
        EditOverlay copy = JsonSerializer.Deserialize<EditOverlay>(JsonSerializer.Serialize(o))!;
        // A new 8-character id keeps the copy distinct from the original.
        copy.Id = Guid.NewGuid().ToString("N")[..8];
        // Offset by 3% of the canvas both ways so it doesn't sit exactly on the original.
        copy.Move(0.03, 0.03);
        // Inserted right after the original, then selected.
        project.Overlays.Insert(selItem + 1, copy);
        project.Anchor(copy);
        SelectOverlay(selItem + 1);
        CommitNow(timeline: true);
    }
}
