/*
 * Builds pieces of the editor's side panel (colour rows, camera settings) and draws the layer on
 * top of the preview. The builders append controls to the shared `panel`, and their callbacks
 * write into `project` before calling BuildPanel, CommitNow or Changed. CameraBox turns the camera
 * settings into a rectangle in canvas units, for the panel's drag logic and for OverlayLayer. On
 * each render OverlayLayer reads the editor's live fields (position, playing, gesture, selection)
 * and draws, in order, the overlays, the camera box, the selection outline and the crop mask.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace POV;

public sealed partial class EditorView : UserControl
{
    /// <summary>
    /// Each entry is an id, a label and a hint. The labels and hints go through Loc.T once, when
    /// the type is first initialised.
    /// </summary>
    static readonly (string Id, string Label, string Hint)[] Tools =
    [
        ("select", Loc.T("editor.select"), Loc.T("editor.select.and.move.v")),
        ("text", Loc.T("editor.text"), Loc.T("editor.click.to.add.text.t")),
        ("sticker", Loc.T("editor.sticker"), Loc.T("editor.click.to.add.an.emoji.sticker")),
        ("pen", Loc.T("editor.pen"), Loc.T("editor.draw.p.strokes.made.in.a")),
        ("arrow", Loc.T("editor.arrow"), Loc.T("editor.drag.to.draw.an.arrow.a")),
        ("line", Loc.T("editor.line"), Loc.T("editor.drag.to.draw.a.line")),
        ("rect", Loc.T("editor.box"), Loc.T("editor.drag.to.draw.a.box.r")),
        ("ellipse", Loc.T("editor.circle"), Loc.T("editor.drag.to.draw.a.circle.e")),
        ("spotlight", Loc.T("editor.spotlight"), Loc.T("editor.drag.everything.outside.goes.dark")),
        ("blur", Loc.T("editor.blur"), Loc.T("editor.drag.over.something.to.blur.it")),
        ("pixelate", Loc.T("editor.pixelate"), Loc.T("editor.drag.over.something.to.pixelate.it")),
        ("zoom", Loc.T("editor.zoom"), Loc.T("editor.drag.a.box.to.zoom.into")),
        ("crop", Loc.T("editor.crop"), Loc.T("editor.drag.the.part.of.the.picture"))];
    /// <summary>
    /// The swatches are stored in upper case, and ColorRow compares without regard to case, so a
    /// stored "#ffd600" still marks the yellow swatch as picked.
    /// </summary>
    static readonly string[] Swatches = ["#FFFFFF", "#FFD600", "#00E676", "#FF3D3D",
        "#40A9FF", "#FF7AE0", "#A05BFF", "#000000"];
    /// <summary>Emoji popular in clips, not the full picker.</summary>
    static readonly string[] PopularEmoji = ["\U0001F525", "\U0001F480", "\U0001F602", "\U0001F3AF", "\U0001F3C6",
        "\U0001F451", "\U0001F4AF", "\U0001F631", "\U0001F92F", "\U0001F60E", "\U0001F440", "\U0001F4A5",
        "⚡", "❤️", "\U0001F44D", "\U0001F44E", "\U0001F923", "\U0001F62D", "\U0001F64F", "\U0001F389", "\U0001F921",
        "\U0001F9E0", "\U0001F5FF", "\U0001FAE1"];
    /// <summary>
    /// Cache filled by the first FontNames call and reused after that.
    /// </summary>
    static List<string> fontNames = [];

    /// <summary>
    /// Appends one row to `panel`: a round button for each swatch plus a hex text box. A swatch
    /// click calls `set` and then rebuilds the panel, so the thick accent ring moves to the new
    /// pick.
    /// </summary>
    void ColorRow(string current, Action<string> set)
    {
        var row = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
        foreach (var hex in Swatches)
        {
            bool picked = current.Equals(hex, StringComparison.OrdinalIgnoreCase);
            var swatch = new Border
            {
                Width = 24, Height = 24, CornerRadius = new CornerRadius(12), Margin = new Thickness(0, 0, 7, 6),
                Cursor = Cursors.Hand, Background = new SolidColorBrush(OverlayRenderer.Parse(hex, Colors.White)),
                BorderThickness = new Thickness(picked ? 3 : 1), BorderBrush = picked ? Ui.Res("Accent") : Ui.Res("Border"),
            };
            swatch.MouseLeftButtonUp += (_, _) => { set(hex); BuildPanel(); };
            row.Children.Add(swatch);
        }
        var hexBox = new TextBox
        {
            Style = (Style)FindResource("Input"), Text = current, Width = 92, FontSize = 12.5,
            VerticalAlignment = VerticalAlignment.Top, MaxLength = 9,
        };
        // Runs when the box loses focus: the text is trimmed and given a leading '#' if it has
        // none, then accepted only with exactly 6 or 8 hex digits. For example "ff0000" becomes
        // "#FF0000". Invalid or unchanged text is dropped without a message, and this path does
        // not rebuild the panel.
        hexBox.LostFocus += (_, _) =>
        {
            var text = hexBox.Text.Trim();
            if (!text.StartsWith('#')) text = "#" + text;
            if (Regex.IsMatch(text, "^#([0-9a-fA-F]{6}|[0-9a-fA-F]{8})$")
                && !text.Equals(current, StringComparison.OrdinalIgnoreCase))
                set(text.ToUpperInvariant());
        };
        hexBox.KeyDown += (_, e) =>
        {
            // Enter moves focus to the editor itself, which fires LostFocus and so commits the
            // value.
            if (e.Key == Key.Enter) Focus();
        };
        row.Children.Add(hexBox);
        panel.Children.Add(row);
    }

    /// <summary>
    /// The order is "Inter" first, then the bundled fonts sorted by name, then system families not
    /// already listed (ignoring case), also sorted. The list always holds "Inter", so after the
    /// first call the count check returns the cache.
    /// </summary>
    static List<string> FontNames()
    {
        if (fontNames.Count > 0) return fontNames;
        var list = new List<string> { "Inter" };
        list.AddRange(OverlayRenderer.Fonts.Bundled.Keys.OrderBy(k => k));
        list.AddRange(Fonts.SystemFontFamilies.Select(f => f.Source)
            .Where(n => !list.Contains(n, StringComparer.OrdinalIgnoreCase))
            .OrderBy(n => n));
        return fontNames = list;
    }

    /// <summary>
    /// A segment counts only if its path has an entry in `sources` that reports a camera.
    /// </summary>
    bool AnyCamera => project.Segments.Any(s => sources.TryGetValue(s.Path, out var k) && k.HasCamera);

    /// <summary>
    /// Returns null when the camera is hidden, when it fills the top band instead of sitting in a
    /// corner, when there are no segments, or when the current segment's source has no camera. The
    /// corner is worked out on a reference frame 1080 high and then scaled. For example, a 540×960
    /// canvas gives a width of round(1080·540/960)=608 and a scale of 960/1080≈0.889.
    /// </summary>
    Rect? CameraBox()
    {
        var cam = project.Camera;
        if (!cam.Show || project.Fill == "camera" || project.Segments.Count == 0) return null;
        // The loaded segment wins while its index is valid; otherwise the segment under the
        // playhead is used.
        int seg = loadedSegment >= 0 && loadedSegment < project.Segments.Count
            ? loadedSegment : project.Locate(position).Index;
        if (!sources.TryGetValue(project.Segments[seg].Path, out var info) || !info.HasCamera) return null;
        var size = CanvasSize;
        var corner = CameraMath.Corner((int)Math.Round(1080 * size.Width / size.Height), 1080,
            info.CameraAspect, cam.X, cam.Y, cam.Size, cam.Shape == "round");
        double scale = size.Height / 1080;
        return new Rect(corner.x * scale, corner.y * scale, corner.width * scale, corner.height * scale);
    }

    void BuildCameraPanel()
    {
        var cam = project.Camera;
        Heading(Loc.T("editor.camera"), PictureMode);
        Toggle(Loc.T("editor.show.the.camera"), cam.Show, v => { cam.Show = v; CommitNow(false); BuildPanel(); });
        if (!cam.Show) return;
        // Choosing "top" forces a 9:16 aspect and the "camera" fill. Going back to the corner
        // replaces that fill with "blur". Both paths commit and then rebuild, because the set of
        // controls below differs by mode.
        Chips([(Loc.T("editor.in.a.corner"), "corner"), (Loc.T("editor.on.top.9.16"), "top")],
            project.Fill == "camera" ? "top" : "corner", v =>
            {
                if (v == "top")
                {
                    project.Aspect = 9.0 / 16;
                    project.Fill = "camera";
                }
                else if (project.Fill == "camera") project.Fill = "blur";
                CommitNow(true);
                BuildPanel();
            });
        if (project.Fill == "camera")
        {
            // Split covers 20–50% and is rounded to three decimals.
            SliderRow(Loc.T("editor.camera.height"), 0.2, 0.5, cam.Split, Pct,
                v => { cam.Split = Math.Round(v, 3); Changed(false, true, true); }, 0.01);
        }
        else
        {
            Toggle(Loc.T("editor.round"), cam.Shape == "round", v =>
            {
                cam.Shape = v ? "round" : "square";
                Changed(false, true, true);
            });
            SliderRow(Loc.T("editor.size"), 0.1, 0.5, cam.Size, Pct,
                v => { cam.Size = Math.Round(v, 3); Changed(false, true, true); }, 0.01);
            Note(Loc.T("editor.drag.the.camera.on.the.picture"));
        }
        Toggle(Loc.T("editor.mirror"), cam.Mirror, v => { cam.Mirror = v; Changed(false, true, true); });
        // The offset is snapped to steps of 10 ms: 137 gives round(13.7)=14, which is 140.
        // Math.Round sends halves to the even number, so 125 becomes 120. The label shows a sign,
        // for example "+140 ms", or the localized "in step" text at zero.
        SliderRow(Loc.T("editor.sync"), -500, 500, cam.OffsetMs,
            v => v == 0 ? Loc.T("editor.in.step") : $"{v:+0;-0} ms",
            v => { cam.OffsetMs = (int)Math.Round(v / 10) * 10; Changed(false, false, true); }, 10);
        Note(Loc.T("editor.the.camera.shows.in.the.picture"));
    }

    void ShowShortcuts()
    {
        // The four localized parts are joined as they are, with no separator added.
        var text = Loc.T("editor.space.play.pause.j.k.l") + Loc.T("editor.alt.move.the.selected.item.in")
            + Loc.T("editor.ctrl.z.ctrl.y.undo.redo") + Loc.T("editor.v.t.p.a.r.e");
        Dialogs.Show(Window.GetWindow(this), text, Loc.T("editor.editor.shortcuts"));
    }

    /// <summary>
    /// The panel is rebuilt only while the text tab shows the status.
    /// </summary>
    void SetCaptionStatus(string text)
    {
        captionStatus = text;
        if (tab == "text") BuildPanel();
    }

    /// <summary>
    /// Calls that arrive when no export is running are ignored. The values are kept in fields so a
    /// rebuilt panel can show them, and the bar and label are updated in place when they exist.
    /// Stage "Encoding" at 0.42 reads "Encoding 42%", with the percent format of the current
    /// culture.
    /// </summary>
    void ReportExport(double fraction, string stage)
    {
        if (!exporting) return;
        exportProgress = fraction;
        exportStatus = $"{stage} {fraction:P0}";
        if (exportBar != null) exportBar.Value = fraction;
        if (exportText != null) exportText.Text = exportStatus;
    }

    bool ShowsLive(EditOverlay o) => !o.IsPicture && o.ShowsAt(position);

    sealed record DragState(string Kind, int Seg, int Item, double StartX, double A, double B, double Len = 0);

    /// <summary>
    /// Draws on top of the preview and takes no mouse input, so clicks pass through to the elements
    /// underneath.
    /// </summary>
    sealed class OverlayLayer : FrameworkElement
    {
        readonly EditorView editor;

        public OverlayLayer(EditorView editor)
        {
            this.editor = editor;
            IsHitTestVisible = false;
        }

        protected override void OnRender(DrawingContext dc)
        {
            EditorView view = editor;
            Size size = new(ActualWidth, ActualHeight);
            // Nothing is drawn until layout has given the layer a real width.
            if (size.Width < 2) return;
            double dip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            // Still-only means the still image is up, playback is stopped and no gesture is in
            // progress.
            bool stillOnly = view.still.Visibility == Visibility.Visible && !view.playing && view.gesture == EditorView.Gesture.None;
            var selected = view.SelectedOverlay;
            for (int i = 0; i < view.project.Overlays.Count; i++)
            {
                var overlay = view.project.Overlays[i];
                // An overlay counts as active if it shows at the playhead or is the one being
                // drawn right now. A hidden overlay is never drawn, and an inactive one is drawn
                // only when selected.
                bool active = overlay.ShowsAt(view.position) || overlay == view.drawing;
                if (overlay.Hidden || (!active && overlay != selected))
                    continue;
                // By operator precedence this reads as two checks. In still-only state it skips
                // active overlays other than the one being drawn, even the selected one. During
                // playback it skips active overlays that are not pictures, unless they are
                // selected.
                if (stillOnly && active && overlay != view.drawing || (view.playing && !overlay.IsPicture && active) && overlay != selected)
                    continue;
                // A selected overlay that is not active at the playhead is drawn at 40% opacity.
                if (!active) dc.PushOpacity(0.4);
                OverlayRenderer.Draw(dc, overlay, size, dip);
                if (!active) dc.Pop();
            }
            // The camera box is a dashed purple outline, drawn thicker when the camera is
            // selected. The translucent fill and the label appear only when the state is not
            // still-only and the camera player is hidden.
            var cameraBox = view.CameraBox();
            if (cameraBox != null)
            {
                Rect camRect = cameraBox.GetValueOrDefault();
                bool round = view.project.Camera.Shape == "round";
                SolidColorBrush stroke = new(Color.FromRgb(160, 91, 255));
                Pen pen = new(stroke, view.selKind == "camera" ? 2 : 1.2)
                { DashStyle = new DashStyle([4, 3], 0) };
                bool playingCam = view.camPlayer.Visibility == Visibility.Visible;
                Brush fill = stillOnly || playingCam ? null : new SolidColorBrush(Color.FromArgb(0x50, 160, 91, 255));
                if (round) dc.DrawEllipse(fill, pen, new Point(camRect.X + camRect.Width / 2, camRect.Y + camRect.Height / 2), camRect.Width / 2, camRect.Height / 2);
                else dc.DrawRectangle(fill, pen, camRect);
                // A selected camera gets one handle, at its bottom-right corner.
                if (view.selKind == "camera")
                    dc.DrawEllipse(Brushes.White, new Pen(stroke, 2), camRect.BottomRight, 5, 5);
                if (!stillOnly && !playingCam)
                {
                    // Said in words where there is nothing else saying it, an
                    // unlabelled box is easy to mistake for a broken overlay.
                    FormattedText text = new(Loc.T("editor.camera"),
                        CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                        new Typeface("Segoe UI"), 11, Brushes.White, dip);
                    dc.DrawText(text, new Point(camRect.X + 6, camRect.Y + 4));
                }
            }
            // The visible outline goes on whichever of the two is being moved,
            // picking by how big the box is hid what is really selected once
            // both a text and a blur cover the same ground.
            if (selected != null && !selected.Hidden)
                DrawSelection(dc, selected, size, dip);
            // In picture mode, a stored crop wider than 1% is shown by darkening everything
            // outside it. The mask is skipped while the crop box is being dragged. The crop values
            // are fractions of the canvas size.
            if (view.PictureMode && view.project.CropW > 0.01 && view.gesture != EditorView.Gesture.CropBox)
            {
                Rect frame = new(view.project.CropX * size.Width, view.project.CropY * size.Height,
                    view.project.CropW * size.Width, view.project.CropH * size.Height);
                dc.DrawGeometry(new SolidColorBrush(Color.FromArgb(160, 0, 0, 0)), null,
                    new CombinedGeometry(GeometryCombineMode.Exclude,
                        new RectangleGeometry(new Rect(size)), new RectangleGeometry(frame)));
                dc.DrawRectangle(null, new Pen(Brushes.White, 1.5)
                { DashStyle = new DashStyle([5, 3], 0) }, frame);
            }
        }

        /// <summary>
        /// Line overlays get only their handles, with no outline. For text and pen the box comes
        /// from the drawn bounds, and text then swaps to TextFrame. Rotation about the overlay's
        /// X/Y point applies only to the outline and never to pen strokes. The handles are drawn
        /// after the transform is popped.
        /// </summary>
        void DrawSelection(DrawingContext dc, EditOverlay overlay, Size size, double dip)
        {
            Brush accent = (Brush)Application.Current.FindResource("Accent");
            Pen dash = new(accent, 1.5) { DashStyle = new DashStyle([4, 3], 0) };
            if (overlay.IsLine)
            {
                foreach ((_, Point p) in Handles(overlay, size, 1))
                    DrawHandle(dc, p, accent);
                return;
            }
            // The outline follows the glyphs the same way the handles snap to
            // them.
            Rect box = overlay.Kind == "text" || overlay.Kind == "pen"
                ? OverlayRenderer.Bounds(overlay, size, dip) : OverlayRenderer.Box(overlay, size);
            if (overlay.Kind == "text") box = TextFrame(overlay, size, dip);
            bool rotated = Math.Abs(overlay.Rotation) > 0.01 && overlay.Kind != "pen";
            if (rotated) dc.PushTransform(new RotateTransform(overlay.Rotation, overlay.X * size.Width, overlay.Y * size.Height));
            dc.DrawRectangle(null, dash, box);
            if (rotated) dc.Pop();
            foreach ((_, Point p) in Handles(overlay, size, dip))
                DrawHandle(dc, p, accent);
        }

        static void DrawHandle(DrawingContext dc, Point p, Brush accent) =>
            dc.DrawEllipse(Brushes.White, new Pen(accent, 2), p, 5, 5);
    }
}
