/*
 * Draws editor overlays (text, stickers, pen strokes, lines, arrows, boxes, ellipses, spotlights
 * and blur or pixelate placeholders) from coordinates given as fractions of the frame. It draws
 * them either onto a live DrawingContext or into cropped transparent PNG files. Draw, Bounds and
 * Hit share Box, Format and TextOrigin, so the painted shape, the selection box and the clickable
 * area come from the same geometry. RenderPngs uses Bounds to crop, Draw to paint, and a content
 * hash to name cache files it reuses. Register wires the sticker lookup, fills the bundled font
 * table once, and installs RenderPngs as EditRender.Painter, marshalled onto the application's
 * dispatcher.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace POV
{
    /// <summary>Renders overlay objects to screen (editor) and to transparent PNGs (burned in by the exporter).</summary>
    public static class OverlayRenderer
    {
        /// <summary>
        /// Pushes opacity, then rotation, draws the kind-specific shape, then pops in reverse
        /// order. An unmatched kind draws nothing, and the pushes still balance because each pop
        /// repeats its push condition.
        /// </summary>
        public static void Draw(DrawingContext dc, EditOverlay o, Size size, double pixelsPerDip = 1)
        {
            // Opacity at or above 1 skips the push. Lower values are clamped, so a negative
            // opacity becomes 0.
            if (o.Opacity < 1) dc.PushOpacity(System.Math.Clamp(o.Opacity, 0, 1));

            // Positions are fractions of the frame: X=0.5 on a frame 1920 wide gives cx=960, which
            // is also the rotation pivot.
            double cx = o.X * size.Width, cy = o.Y * size.Height;
            // Pen points and line or arrow endpoints already hold their orientation, so these
            // kinds are never rotated. Bounds and Hit also leave them unrotated. The spotlight
            // turns only its ellipse, so the darkening still covers the whole frame.
            bool rotate = System.Math.Abs(o.Rotation) > 0.01 && !o.IsLine && o.Kind is not ("pen" or "spotlight");
            if (rotate) dc.PushTransform(new RotateTransform(o.Rotation, cx, cy));

            var col = Parse(o.Color, Colors.White);
            // Thickness is a fraction of frame height with a 1-pixel floor. For example, 0.005 on
            // a frame 1080 high gives 5.4 pixels, while 0.0005 gives 0.54 and is raised to 1.
            double thick = System.Math.Max(1, o.Thickness * size.Height);

            switch (o.Kind)
            {
                case "text": DrawText(dc, o, size, pixelsPerDip); break;
                case "sticker": DrawSticker(dc, o, size, pixelsPerDip); break;
                case "pen": DrawPen(dc, o, size, col, thick); break;
                case "line" or "arrow": DrawLine(dc, o, size, col, thick); break;
                case "rect" or "ellipse":
                {
                    var r = Box(o, size);
                    // Filled shapes get no pen, so only the fill draws; outlined shapes get a pen
                    // and no fill.
                    Pen pen = o.Filled ? null! : new Pen(new SolidColorBrush(col), thick) { LineJoin = PenLineJoin.Round };
                    var fill = o.Filled ? new SolidColorBrush(col) : null;
                    // The corner radius equals the stroke thickness, so thicker outlines get
                    // rounder corners.
                    if (o.Kind == "rect") dc.DrawRoundedRectangle(fill, pen, r, thick, thick);
                    else dc.DrawEllipse(fill, pen, new Point(r.X + r.Width / 2, r.Y + r.Height / 2), r.Width / 2, r.Height / 2);
                    break;
                }
                case "spotlight":
                {
                    var r = Box(o, size);
                    // Builds the whole frame minus the ellipse. Only the ellipse is rotated,
                    // because the outer rotation push was skipped for spotlights.
                    var g = new CombinedGeometry(GeometryCombineMode.Exclude, new RectangleGeometry(new Rect(size)), new EllipseGeometry(r) { Transform = new RotateTransform(o.Rotation, cx, cy) });
                    // Strength scales the darkness. Strength 1 gives alpha 150, 0.1 gives 15
                    // (raised to 40), and 2 gives 300 (clamped to 235), so the dimming is never
                    // invisible and never fully opaque.
                    byte a = (byte)System.Math.Clamp(150 * o.Strength, 40, 235);
                    dc.DrawGeometry(new SolidColorBrush(Color.FromArgb(a, 0, 0, 0)), null, g);
                    break;
                }
                case "blur" or "pixelate":
                {
                    var r = Box(o, size);
                    // Blur and pixelate are only marked here by a translucent dashed box; Draw
                    // paints no effect for them.
                    dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(112, 128, 128, 136)), new Pen(new SolidColorBrush(Color.FromArgb(192, 255, 255, 255)), 1) { DashStyle = DashStyles.Dash }, r);
                    break;
                }
            }
            if (rotate) dc.Pop();
            if (o.Opacity < 1) dc.Pop();
        }

        /// <summary>
        /// X and Y are the centre and W and H the size, all fractions of the frame. For example,
        /// X=0.5 and W=0.2 on a frame 1000 wide give left 400 and width 200. Width and height are
        /// floored at 1 pixel, so a zero-sized overlay still has a box.
        /// </summary>
        public static Rect Box(EditOverlay o, Size size) => new(
            (o.X - o.W / 2) * size.Width, (o.Y - o.H / 2) * size.Height,
            System.Math.Max(1, o.W * size.Width), System.Math.Max(1, o.H * size.Height));

        /// <summary>Tight box for selection/hit tests (pads for stroke width).</summary>
        public static Rect Bounds(EditOverlay o, Size size, double pixelsPerDip = 1)
        {
            double pad = System.Math.Max(1, o.Thickness * size.Height);
            Rect box;
            switch (o.Kind)
            {
                case "text":
                {
                    var ft = Format(o, size, pixelsPerDip);
                    var p = TextOrigin(o, ft, size);
                    // The text margin on every side is 60% of the font size in pixels, leaving
                    // room for outlines, glows, plates and shadows drawn beyond the glyphs.
                    double m = o.Size * size.Height * 0.6;
                    box = new Rect(p.X - m, p.Y - m, ft.WidthIncludingTrailingWhitespace + 2 * m, ft.Height + 2 * m);
                    break;
                }
                case "pen":
                {
                    var pts = o.Strokes.SelectMany(Points).ToList();
                    // A pen overlay with no complete point pairs returns an empty rect, which
                    // RenderPngs then skips.
                    if (pts.Count == 0) return Rect.Empty;
                    // DrawPen triples the width of highlighter strokes, so the padding triples
                    // too.
                    double pad2 = o.Highlighter ? pad * 3 : pad;
                    var r2 = new Rect(new Point(pts.Min(p => p.X) * size.Width, pts.Min(p => p.Y) * size.Height),
                        new Point(pts.Max(p => p.X) * size.Width, pts.Max(p => p.Y) * size.Height));
                    r2.Inflate(pad2, pad2); return r2;
                }
                case "arrow" or "line":
                {
                    var r = new Rect(new Point(o.X * size.Width, o.Y * size.Height), new Point(o.X2 * size.Width, o.Y2 * size.Height));
                    // Four thicknesses of padding enclose the arrow head, whose half-width reaches
                    // 2.7 thicknesses (4.5 × 0.6) beside the shaft.
                    r.Inflate(pad * 4, pad * 4); return r;
                }
                case "spotlight":
                    // The spotlight darkens the entire frame, so its bounds are the whole frame
                    // regardless of its box.
                    return new Rect(size);
                default:
                {
                    box = Box(o, size);
                    box.Inflate(pad, pad);
                    break;
                }
            }
            // Only the text and default cases reach this point. Rotation widens their box to the
            // axis-aligned bounds of the box turned about the overlay centre, using the same 0.01
            // threshold as Draw.
            if (System.Math.Abs(o.Rotation) > 0.01)
                box = new RotateTransform(o.Rotation, o.X * size.Width, o.Y * size.Height).TransformBounds(box);
            return box;
        }

        private static FontFamily Family(string name)
        {
            // An empty name, or one fixed name compared case-insensitively, maps to the
            // application's "UiFont" resource. If no application or resource is present, it falls
            // back to a system font.
            if (string.IsNullOrWhiteSpace(name) || name.Equals("Inter", System.StringComparison.OrdinalIgnoreCase))
                return Application.Current?.TryFindResource("UiFont") as FontFamily ?? new FontFamily("Segoe UI");
            // The bundled table is filled by Register. Any other name goes to the font system
            // unchanged.
            if (Fonts.Bundled.TryGetValue(name, out var f)) return f;
            return new FontFamily(name);
        }

        private static FormattedText Format(EditOverlay o, Size size, double pixelsPerDip)
        {
            // Font size is a fraction of frame height with a 4-pixel floor: Size 0.05 on a frame
            // 1080 high gives 54.
            double fs = System.Math.Max(4, o.Size * size.Height);
            // Empty text becomes a single space so measuring still yields a line height. Windows
            // line endings become single newlines.
            var text = string.IsNullOrEmpty(o.Text) ? " " : o.Text.Replace("\r\n", "\n");
            // Any character in the Hebrew-to-Arabic script ranges switches the whole block to
            // right-to-left.
            bool rtl = text.Any(c => c >= '\u0590' && c <= '\u08ff');
            var ft = new FormattedText(
                text,
                System.Globalization.CultureInfo.CurrentUICulture,
                rtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight,
                new Typeface(Family(o.Font), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal),
                fs, Brushes.White, pixelsPerDip)
            {
                LineHeight = fs * 1.2,
                TextAlignment = o.Align switch { "left" => TextAlignment.Left, "right" => TextAlignment.Right, _ => TextAlignment.Center }
            };
            // Width is measured before wrapping is set, and the limit is that width plus one pixel
            // (at least one font size). The text therefore never wraps, and left, right or centre
            // alignment acts within the widest line.
            ft.MaxTextWidth = System.Math.Max(fs, ft.WidthIncludingTrailingWhitespace + 1);
            return ft;
        }

        /// <summary>
        /// Centres the layout box on the overlay point. DrawText, Bounds and Hit all place text
        /// through this method.
        /// </summary>
        private static Point TextOrigin(EditOverlay o, FormattedText f, Size size) =>
            new(o.X * size.Width - f.MaxTextWidth / 2, o.Y * size.Height - f.Height / 2);

        private static void DrawText(DrawingContext dc, EditOverlay o, Size size, double pixelsPerDip)
        {
            var ft = Format(o, size, pixelsPerDip);
            var origin = TextOrigin(o, ft, size);
            var geo = ft.BuildGeometry(origin);
            double fs = System.Math.Max(4, o.Size * size.Height);
            var fill = Parse(o.Color, Colors.White);
            var edge = Parse(o.EdgeColor, Colors.Black);
            // Starts with the full layout box. The next line narrows it horizontally to the inked
            // glyph extent when glyphs exist, keeping the layout height.
            var tb = new Rect(origin.X, origin.Y, ft.MaxTextWidth, ft.Height);
            if (!geo.Bounds.IsEmpty) tb = new Rect(geo.Bounds.X, origin.Y, geo.Bounds.Width, ft.Height);

            // Plate styles: colour background with rounded (box) or fully rounded (pill) corners behind the text.
            if (o.Style is "box" or "pill")
            {
                // Plate padding is 0.35 font sizes sideways and 0.12 vertically; for fs 40 that is
                // 14 and 4.8 pixels.
                var pad = tb; pad.Inflate(fs * 0.35, fs * 0.12);
                // A pill radius of half the plate height makes its ends semicircular.
                double radius = o.Style == "pill" ? pad.Height / 2 : fs * 0.18;
                if (o.Shadow) dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb(96, 0, 0, 0)), null, Offset(pad, fs / 16), radius, radius);
                // The plate uses the edge colour's RGB at a fixed alpha of 224, ignoring the edge
                // colour's own alpha.
                dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb(224, edge.R, edge.G, edge.B)), null, pad, radius, radius);
            }
            else if (o.Shadow || o.Style == "shadow")
            {
                var sg = geo.Clone();
                // The shadow offset is fs/12 for the shadow style and fs/20 when the Shadow flag
                // is set on another style, at least 1 pixel. For fs 60 that gives 5 or 3.
                double off = System.Math.Max(1, fs / (o.Style == "shadow" ? 12 : 20));
                sg.Transform = new TranslateTransform(off, off);
                dc.DrawGeometry(new SolidColorBrush(Color.FromArgb(o.Style == "shadow" ? (byte)176 : (byte)140, 0, 0, 0)), null, sg);
            }
            // Neon always glows in its fill colour. Other glows use the edge colour unless its
            // channels sum below 60, in which case the fill colour is used instead.
            if (o.Style is "glow" or "neon")
            {
                // Proportional glow: layered strokes of increasing width.
                var glow = o.Style == "neon" ? fill : (edge.R + edge.G + edge.B < 60 ? fill : edge);
                // Five translucent strokes run from 0.45 down to 0.09 font sizes wide. Their alpha
                // builds up toward the glyph edges.
                for (int pass = 5; pass >= 1; pass--)
                    dc.DrawGeometry(null, new Pen(new SolidColorBrush(Color.FromArgb(o.Style== "neon" ? (byte)34 : (byte)26, glow.R, glow.G, glow.B)), fs * 0.09 * pass) { LineJoin = PenLineJoin.Round }, geo);
            }
            // The outline stroke is a seventh of the font size, at least 1 pixel.
            if (o.Style == "outline")
                dc.DrawGeometry(null, new Pen(new SolidColorBrush(Color.FromArgb(230, edge.R, edge.G, edge.B)), System.Math.Max(1, fs / 7)) { LineJoin = PenLineJoin.Round }, geo);
            // Neon reads as bright white-tinted text with a coloured glow; others use the chosen colour.
            var faceColor = o.Style == "neon" ? Color.FromRgb((byte)((fill.R + 510) / 3), (byte)((fill.G + 510) / 3), (byte)((fill.B + 510) / 3)) : fill;
            // The face is drawn last, over the plate, shadow, glow and outline. For neon, each
            // channel was moved two-thirds toward 255, so 0 becomes 170 and 255 stays 255.
            dc.DrawGeometry(new SolidColorBrush(faceColor), null, geo);
        }

        /// <summary>
        /// Rect is a value type, so this shifts and returns a copy and leaves the caller's rect
        /// unchanged.
        /// </summary>
        private static Rect Offset(Rect r, double d) { r.Offset(d, d); return r; }

        /// <summary>Sticker image provider (real stickers); falls back to emoji glyphs when unavailable.</summary>
        public static System.Func<string, ImageSource?>? StickerImage { get; set; }

        private static void DrawSticker(DrawingContext dc, EditOverlay o, Size size, double pixelsPerDip)
        {
            var r = Box(o, size);
            // StickerImage is unset until Register runs. Until then, and whenever it returns null,
            // stickers draw as outlined glyphs.
            var img = StickerImage?.Invoke(o.Emoji);
            if (img is not null) { dc.DrawImage(img, r); return; }
            // An empty emoji string draws a star. The glyph size is 80% of the box height, with a
            // 4-pixel floor.
            var ft = new FormattedText(o.Emoji.Length > 0 ? o.Emoji : "★", System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                new Typeface(new FontFamily("Segoe UI Emoji"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal), System.Math.Max(4, r.Height * 0.8), Brushes.White, pixelsPerDip);
            // Centres the glyph's measured extent inside the box.
            var geo = ft.BuildGeometry(new Point(r.X + (r.Width - ft.Width) / 2, r.Y + (r.Height - ft.Height) / 2));
            // A dark outline is drawn first so the coloured fill stays readable on any background.
            dc.DrawGeometry(null, new Pen(new SolidColorBrush(Color.FromArgb(208, 0, 0, 0)), System.Math.Max(1, r.Height / 24)) { LineJoin = PenLineJoin.Round }, geo);
            dc.DrawGeometry(new SolidColorBrush(Parse(o.Color, Colors.White)), null, geo);
        }

        /// <summary>
        /// Stroke data is a flat x,y list, and an odd trailing value is dropped. For example, [0.1,
        /// 0.2, 0.3] yields the single point (0.1, 0.2).
        /// </summary>
        private static IEnumerable<Point> Points(List<double> s)
        {
            for (int i = 0; i + 1 < s.Count; i += 2) yield return new Point(s[i], s[i + 1]);
        }

        private static void DrawPen(DrawingContext dc, EditOverlay o, Size size, Color col, double thick)
        {
            // Highlighters draw at alpha 112 and three times the width; Bounds and Hit widen their
            // areas to match.
            if (o.Highlighter) { col = Color.FromArgb(112, col.R, col.G, col.B); thick *= 3; }
            var pen = new Pen(new SolidColorBrush(col), thick)
            { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
            var geo = new StreamGeometry();
            using (var ctx = geo.Open())
                foreach (var stroke in o.Strokes)
                {
                    // Scales each stroke's fractional points to pixels. Strokes without a complete
                    // pair are skipped below.
                    var pts = Points(stroke).Select(p => new Point(p.X * size.Width, p.Y * size.Height)).ToList();
                    if (pts.Count == 0) continue;
                    ctx.BeginFigure(pts[0], false, false);
                    // A single point becomes a 0.01-pixel segment, so the round caps draw it as a
                    // dot.
                    if (pts.Count == 1) ctx.LineTo(new Point(pts[0].X + 0.01, pts[0].Y), true, true);
                    else for (int i = 0; i < pts.Count - 1; i++)
                        {
                            // Converts Catmull-Rom neighbours into Bezier control points one sixth
                            // of the neighbour difference away, reusing an endpoint where a
                            // neighbour is missing. For example, p0=p1=(0,0), p2=(6,0) and
                            // p3=(12,6) give c1=(1,0) and c2=(4,-1).
                            var p0 = pts[System.Math.Max(0, i - 1)]; var p1 = pts[i]; var p2 = pts[i + 1]; var p3 = pts[System.Math.Min(pts.Count - 1, i + 2)];
                            var c1 = new Point(p1.X + (p2.X - p0.X) / 6, p1.Y + (p2.Y - p0.Y) / 6);
                            var c2 = new Point(p2.X - (p3.X - p1.X) / 6, p2.Y - (p3.Y - p1.Y) / 6);
                            ctx.BezierTo(c1, c2, p2, true, true);
                        }
                }
            geo.Freeze();
            if (o.Highlighter) dc.PushOpacity(1);
            dc.DrawGeometry(null, pen, geo);
            if (o.Highlighter) dc.Pop();
        }

        private static void DrawLine(DrawingContext dc, EditOverlay o, Size size, Color col, double thick)
        {
            var p1 = new Point(o.X * size.Width, o.Y * size.Height);
            var p2 = new Point(o.X2 * size.Width, o.Y2 * size.Height);
            var brush = new SolidColorBrush(col);
            if (o.Kind == "line")
            {
                dc.DrawLine(new Pen(brush, thick) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round }, p1, p2);
                return;
            }
            var d = p2 - p1; double len = d.Length;
            // Arrows shorter than one pixel draw nothing, which also avoids dividing by a zero
            // length.
            if (len < 1) return;
            d /= len;
            // The head is 4.5 thicknesses long but at most 60% of the arrow. With thick 4 it is 18
            // pixels on a 100-pixel arrow, but only 12 on a 20-pixel arrow.
            double head = System.Math.Min(len * 0.6, thick * 4.5);
            var baseP = p2 - d * head;
            // The head's half-width is 0.6 of its length, perpendicular to the shaft.
            var perp = new Vector(-d.Y, d.X) * head * 0.6;
            // The shaft ends half a pixel past the head base with a flat cap, so it hides under
            // the triangle instead of poking through the tip.
            dc.DrawLine(new Pen(brush, thick) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Flat }, p1, baseP + d * 0.5);
            var geo = new StreamGeometry();
            using (var c = geo.Open()) { c.BeginFigure(p2, true, true); c.LineTo(baseP + perp, true, true); c.LineTo(baseP - perp, true, true); }
            geo.Freeze();
            // The triangle is filled and also stroked at a third of the thickness, which rounds
            // its corners.
            dc.DrawGeometry(brush, new Pen(brush, System.Math.Max(1, thick / 3)) { LineJoin = PenLineJoin.Round }, geo);
        }

        /// <summary>Hit test in size coordinates.</summary>
        public static bool Hit(EditOverlay o, Point p, Size size, double pixelsPerDip = 1)
        {
            // The hit tolerance is the stroke thickness plus 6 pixels of slack.
            double pad = System.Math.Max(1, o.Thickness * size.Height) + 6;
            switch (o.Kind)
            {
                case "arrow" or "line":
                    var a = new Point(o.X * size.Width, o.Y * size.Height);
                    var b2 = new Point(o.X2 * size.Width, o.Y2 * size.Height);
                    return EditOverlay.Distance((p.X, p.Y), (a.X, a.Y), (b2.X, b2.Y)) <= pad;
                case "pen":
                    foreach (var stroke in o.Strokes)
                    {
                        var pts = Points(stroke).ToList();
                        // Single-point strokes are drawn as dots, so they are hit within twice the
                        // padding of that point.
                        if (pts.Count == 1 && (new Point(pts[0].X * size.Width, pts[0].Y * size.Height) - p).Length <= pad * 2) return true;
                        // Segments are tested as straight lines between the stored points,
                        // ignoring the Bezier smoothing. Highlighters get double the tolerance.
                        for (int i = 0; i + 1 < pts.Count; i++)
                            if (EditOverlay.Distance((p.X, p.Y), (pts[i].X * size.Width, pts[i].Y * size.Height), (pts[i + 1].X * size.Width, pts[i + 1].Y * size.Height)) <= pad * (o.Highlighter ? 2 : 1))
                                return true;
                    }
                    return false;
                case "spotlight":
                    var sp = Unrotate(o, p, size);
                    var sr = Box(o, size);
                    // Maps the unrotated point into unit-ellipse space. For example, the rightmost
                    // edge point gives nx=1, ny=0 and a sum of 1. Sums up to 1.1 count, so only
                    // the lit ellipse and a thin rim select; the darkened area does not.
                    double nx = (sp.X - (sr.X + sr.Width / 2)) / (sr.Width / 2), ny = (sp.Y - (sr.Y + sr.Height / 2)) / (sr.Height / 2);
                    return nx * nx + ny * ny <= 1.1;
                case "text":
                {
                    var tp = Unrotate(o, p, size);
                    var ft = Format(o, size, pixelsPerDip);
                    var origin = TextOrigin(o, ft, size);
                    // Text hits use the full layout width plus 6 and 4 pixels, not the narrower
                    // inked extent used for plates.
                    var tb = new Rect(origin.X, origin.Y, ft.MaxTextWidth, ft.Height);
                    tb.Inflate(6, 4);
                    return tb.Contains(tp);
                }
                default:
                {
                    var r = Box(o, size);
                    r.Inflate(6, 6);
                    return r.Contains(Unrotate(o, p, size));
                }
            }
        }

        /// <summary>
        /// Applies the inverse rotation about the overlay centre, so unrotated boxes can test a
        /// click made on the rotated drawing.
        /// </summary>
        private static Point Unrotate(EditOverlay o, Point p, Size size)
            => System.Math.Abs(o.Rotation) < 0.01
                ? p
                : new RotateTransform(-o.Rotation, o.X * size.Width, o.Y * size.Height).Transform(p);

        /// <summary>Renders every picture overlay to a transparent, tightly-cropped PNG and returns primitives.</summary>
        public static List<EditRender.OverlayImage> RenderPngs(IReadOnlyList<EditOverlay> overlays, int w, int h, string cacheDir)
        {
            Directory.CreateDirectory(cacheDir);
            var size = new Size(w, h);
            var result = new List<EditRender.OverlayImage>();
            foreach (var o in overlays)
            {
                // Skips overlays that are not pictures, are hidden, or have no positive time span.
                if (!o.IsPicture || o.Hidden || o.End <= o.Start) continue;
                var raw = Bounds(o, size);
                raw.Intersect(new Rect(size));
                if (raw.IsEmpty || raw.Width < 1 || raw.Height < 1) continue;
                // Crops to whole pixels by flooring the origin and taking the ceiling of the far
                // edge plus one. For example, X from 10.4 to 20.2 gives x0 10 and pw 21-10+1=12.
                int x0 = (int)System.Math.Floor(raw.X), y0 = (int)System.Math.Floor(raw.Y);
                int pw = (int)System.Math.Ceiling(raw.Right) - x0 + 1, ph = (int)System.Math.Ceiling(raw.Bottom) - y0 + 1;
                // Clip marginal text anti-aliasing to the frame too.
                pw = System.Math.Min(pw, w - x0);
                // The extra pixel can run past the frame edge, so width and height are cut back to
                // the frame.
                ph = System.Math.Min(ph, h - y0);
                if (pw < 1 || ph < 1) continue;

                // The file name comes from the content hash, so identical overlays at the same
                // frame size share one file. An existing file is reused without redrawing.
                string file = Path.Combine(cacheDir, Hash(o, w, h) + ".png");
                if (!File.Exists(file))
                {
                    var dv = new DrawingVisual();
                    using (var dc = dv.RenderOpen())
                    {
                        // Shifts the crop origin to bitmap (0,0). Draw still gets the full frame
                        // size, so the fractions resolve exactly as on screen.
                        dc.PushTransform(new TranslateTransform(-x0, -y0));
                        Draw(dc, o, size);
                        dc.Pop();
                    }
                    // At 96 DPI one device-independent unit is one pixel, matching Draw's default
                    // pixelsPerDip of 1.
                    var rtb = new RenderTargetBitmap(pw, ph, 96, 96, PixelFormats.Pbgra32);
                    rtb.Render(dv);
                    var enc = new PngBitmapEncoder();
                    enc.Frames.Add(BitmapFrame.Create(rtb));
                    // Encodes to a temporary name and then moves it over the target, so the .png
                    // name appears only after encoding has finished.
                    string tmp = file + ".tmp";
                    using (var fs = File.Create(tmp)) enc.Save(fs);
                    File.Move(tmp, file, true);
                }
                // Records the crop offset with the overlay's timing and fades, so the exporter can
                // place and time each image.
                result.Add(new EditRender.OverlayImage(file, x0, y0, o.Start, o.End, o.FadeIn, o.FadeOut));
            }
            return result;
        }

        /// <summary>
        /// A JSON round trip produces a separate object whose timing, anchor and id fields can be
        /// blanked without touching the live overlay.
        /// </summary>
        private static string Hash(EditOverlay o, int w, int h)
        {
            // Canonical copy without time, anchor and id fields so moving an overlay reuses its cached render.
            var canon = JsonSerializer.Deserialize<EditOverlay>(JsonSerializer.Serialize(o))!;
            canon.Start = canon.End = canon.FadeIn = canon.FadeOut = 0;
            canon.AnchorSource = canon.EndSource = 0; canon.AnchorSeg = canon.EndSeg = null;
            canon.Id = "";
            // The frame size and a fixed suffix are appended, so the same overlay at another
            // resolution gets a different file.
            string json = JsonSerializer.Serialize(canon) + $"|{w}x{h}|v1";
            // Keeps the first 20 hex characters (80 bits) of the SHA-256 digest as the file name.
            return System.Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json))).Substring(0, 20);
        }

        /// <summary>
        /// Without an application dispatcher nothing is wired, so stickers stay glyphs and no
        /// painter is installed.
        /// </summary>
        public static void Register()
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is null) return;
            StickerImage = Stickers.Image;
            // The font table is filled only when empty, so repeated calls do not rebuild it.
            if (Fonts.Bundled.Count == 0)
                foreach (var f in new[] { "Bebas Neue", "Anton", "Bangers", "Luckiest Guy", "Permanent Marker", "Press Start 2P", "Russo One", "Cairo", "Tajawal" })
                    Fonts.Bundled[f] = new FontFamily(new System.Uri("pack://application:,,,/"), "./Assets/Fonts/Bundled/#" + f);
            // The painter runs directly when already on the dispatcher thread and is otherwise
            // marshalled there, because the WPF visuals and bitmaps it creates are
            // dispatcher-bound.
            EditRender.Painter = (ovs, w, h, cache) =>
                dispatcher.CheckAccess() ? Task.FromResult(RenderPngs(ovs, w, h, cache)) : dispatcher.InvokeAsync(() => RenderPngs(ovs, w, h, cache)).Task;
        }

        /// <summary>Bundled sticker assets resolved next to the app.</summary>
        public static class Stickers
        {
            private static string Folder => Path.Combine(System.AppContext.BaseDirectory, "Stickers");

            /// <summary>
            /// Strips the emoji variation selector, so forms with and without it map to one entry.
            /// </summary>
            private static string Key(string emoji) => emoji.Replace("\uFE0F", "");

            /// <summary>
            /// A null value means the manifest has not been read yet.
            /// </summary>
            private static Dictionary<string, string>? files;
            private static List<string> popular = new();
            private static List<string> all = new();

            private static void Load()
            {
                if (files != null) return;
                // Assigned before parsing, so a missing or malformed manifest leaves an empty map
                // and is not retried.
                files = new Dictionary<string, string>();
                try
                {
                    using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(Folder, "stickers.json")));
                    // Manifest keys are normalised as they are read; keys that collapse to the
                    // same value overwrite one another.
                    foreach (var p in doc.RootElement.GetProperty("files").EnumerateObject())
                        files[Key(p.Name)] = p.Value.GetString()!;
                    // Each list is replaced only after it parses. A failure here keeps the file
                    // map already read and the earlier lists.
                    popular = doc.RootElement.GetProperty("popular").EnumerateArray().Select(e => e.GetString()!).ToList();
                    all = doc.RootElement.GetProperty("all").EnumerateArray().Select(e => e.GetString()!).ToList();
                }
                catch (System.Exception ex) when (ex is IOException or System.UnauthorizedAccessException
                    or JsonException or KeyNotFoundException or System.InvalidOperationException) { }
            }

            /// <summary>Curated popular subset for the picker quick row, in order.</summary>
            public static IReadOnlyList<string> Popular { get { Load(); return popular; } }
            /// <summary>All bundled stickers (key order from the manifest).</summary>
            public static IReadOnlyList<string> All { get { Load(); return all; } }

            /// <summary>Shared decode cache: emoji key -> frozen bitmap (null = no bundled image).</summary>
            private static readonly Dictionary<string, ImageSource?> cache = new();

            /// <summary>Bundled sticker image for the emoji, or null → caller falls back to the glyph.</summary>
            public static ImageSource? Image(string emoji)
            {
                // Stores every result per key, including null for a missing or undecodable file,
                // so each key is attempted only once.
                Load();
                string key = Key(emoji);
                if (cache.TryGetValue(key, out var hit)) return hit;
                ImageSource? img = null;
                if (files!.TryGetValue(key, out var f))
                {
                    try
                    {
                        var bmp = new BitmapImage();
                        bmp.BeginInit();
                        // OnLoad decodes the whole file during EndInit, and freezing lets the
                        // bitmap be used from other threads.
                        bmp.CacheOption = BitmapCacheOption.OnLoad;
                        bmp.UriSource = new System.Uri(Path.Combine(Folder, f));
                        bmp.EndInit();
                        bmp.Freeze();
                        img = bmp;
                    }
                    catch (System.Exception ex) when (ex is IOException or System.NotSupportedException or System.UriFormatException) { }
                }
                cache[key] = img;
                return img;
            }
        }

        /// <summary>Bundled caption fonts referenced as "./Assets/Fonts/Bundled/#Family".</summary>
        public static class Fonts
        {
            /// <summary>
            /// Keys compare case-insensitively, so overlay font names match regardless of case.
            /// </summary>
            public static readonly Dictionary<string, FontFamily> Bundled = new(System.StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Accepts any string WPF's ColorConverter understands, such as named colours and hex
        /// forms. Malformed or null input returns the fallback.
        /// </summary>
        public static Color Parse(string hex, Color fallback)
        {
            try { return (Color)ColorConverter.ConvertFromString(hex); }
            catch (System.Exception ex) when (ex is System.FormatException or System.NotSupportedException or System.NullReferenceException) { return fallback; }
        }
    }
}
