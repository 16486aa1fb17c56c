/*
 * Describes one overlay placed on an edited video: its kind, a time window with fades, normalised
 * geometry, styling and kind-specific options such as text, emoji and pen strokes. Properties
 * marked JsonIgnore are computed or runtime-only and are left out of JSON. Move shifts every
 * stored coordinate at once, and Simplify, using Distance, turns a pointer path into the flat x,y
 * list that Strokes holds.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Text.Json.Serialization;

namespace POV;

public sealed class EditOverlay
{
    /// <summary>
    /// Eight lowercase hex characters taken from a fresh GUID, giving each new overlay a short
    /// random id.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..8];
    public string Kind { get; set; } = "text";
    public double Start { get; set; }
    public double End { get; set; }
    public string? AnchorSeg { get; set; }
    public double AnchorSource { get; set; }
    public string? EndSeg { get; set; }
    public double EndSource { get; set; }

    // Normalised 0–1 within the frame: position = box centre, W/H = bounds.
    public double X { get; set; } = .5;
    public double Y { get; set; } = .5;
    public double W { get; set; } = .25;
    public double H { get; set; } = .20;
    public double X2 { get; set; } = .7;
    public double Y2 { get; set; } = .5; // second end for arrow / line
    public string Color { get; set; } = "#FFFFFF";
    public string EdgeColor { get; set; } = "#000000";
    public double Thickness { get; set; } = .008; // pen / highlighter width etc.
    public double Rotation { get; set; }
    public double Opacity { get; set; } = 1;
    public double FadeIn { get; set; } = .25;
    public double FadeOut { get; set; } = .25;
    public bool Filled { get; set; }
    public bool Highlighter { get; set; }
    [JsonIgnore]
    public bool Hidden { get; set; }

    [JsonIgnore]
    public bool IsPicture => Kind is not ("blur" or "pixelate");
    [JsonIgnore]
    public bool IsLine => Kind is "arrow" or "line";

    /// <summary>
    /// Both ends are inclusive, so an overlay with Start 2 and End 5 shows at exactly 5. Hidden
    /// overrides any time.
    /// </summary>
    public bool ShowsAt(double t) => !Hidden && t >= Start && t <= End;

    [JsonIgnore]
    public string Label => Kind switch
    {
        "text" => string.IsNullOrWhiteSpace(Text) ? "Text" : Text.Replace('\n', ' '),
        "sticker" => Emoji.Length > 0 ? Emoji : "Sticker",
        "pen" => Highlighter ? "Highlighter" : "Drawing",
        "arrow" => "Arrow", "line" => "Line", "rect" => "Box", "ellipse" => "Circle",
        "spotlight" => "Spotlight", "blur" => "Blur", "pixelate" => "Pixelate",
        _ => Kind
    };

    /// <summary>
    /// The single Fade value sets both fade lengths, and Outline chooses between the outline and
    /// plain styles.
    /// </summary>
    public static EditOverlay FromText(EditText t) => new()
    {
        Kind = "text", Text = t.Text, Start = t.Start, End = t.End,
        X = t.X, Y = t.Y, Size = t.Size, Color = t.Color,
        Style = t.Outline ? "outline" : "plain", Shadow = t.Shadow,
        FadeIn = t.Fade, FadeOut = t.Fade
    };

    // Text-only options (ignored for every other overlay kind).
    public string Text { get; set; } = "";
    public string Font { get; set; } = "Inter";
    public double Size { get; set; } = .07;
    public string Style { get; set; } = "outline";
    public bool Shadow { get; set; } = true;
    public string Align { get; set; } = "center";

    // Pen ink: strokes of normalised points drawn over the canvas.
    public List<List<double>> Strokes { get; set; } = [];
    public string Emoji { get; set; } = "";
    public double Strength { get; set; } = 1;

    public void Move(double dx, double dy)
    {
        X += dx;
        Y += dy;
        // Only arrow and line kinds have a second end, so other kinds leave X2 and Y2 alone.
        if (IsLine) { X2 += dx; Y2 += dy; }

        foreach (var s in Strokes)
            for (var i = 0; i + 1 < s.Count; i += 2)
            {
                s[i] += dx;
                s[i + 1] += dy;
            }
    }

    // Ramer–Douglas–Peucker in normalised coordinates.
    public static List<double> Simplify(
        IReadOnlyList<(double X, double Y)> points, double tolerance)
    {
        // With two points or fewer there are no interior points to drop, so the points are only
        // rounded to four decimals.
        if (points.Count <= 2)
            return points.SelectMany(p => new[] { Math.Round(p.X, 4), Math.Round(p.Y, 4) }).ToList();

        var keep = new bool[points.Count];
        keep[0] = keep[^1] = true;
        // Each stacked pair is a span whose end indices are already kept. An explicit stack
        // replaces recursion.
        var stack = new Stack<(int A, int B)>();
        stack.Push((0, points.Count - 1));

        while (stack.Count > 0)
        {
            var (a, b) = stack.Pop();
            double worst = 0;
            // Stays -1 when no interior point has a positive distance, as in a span of adjacent
            // indices, so the span is not split.
            var worstAt = -1;

            for (var i = a + 1; i < b; i++)
            {
                var d = Distance(points[i], points[a], points[b]);
                if (d > worst) { worst = d; worstAt = i; }
            }

            // A point is kept only if its deviation is strictly above tolerance. With tolerance
            // .01 and worst .005, every interior point of the span is dropped.
            if (worstAt >= 0 && worst > tolerance)
            {
                keep[worstAt] = true;
                stack.Push((a, worstAt));
                stack.Push((worstAt, b));
            }
        }

        var outPts = new List<double>();
        for (var i = 0; i < points.Count; i++)
            if (keep[i]) { outPts.Add(Math.Round(points[i].X, 4)); outPts.Add(Math.Round(points[i].Y, 4)); }
        return outPts;
    }

    public static double Distance(
        (double X, double Y) p, (double X, double Y) a, (double X, double Y) b)
    {
        var dx = b.X - a.X;
        var dy = b.Y - a.Y;
        var lengthSquared = dx * dx + dy * dy;
        // Clamping to 0..1 measures distance to the segment rather than the infinite line. For
        // a=(0,0), b=(1,0), p=(2,1), t clamps to 1 and the distance is √2. A zero-length segment
        // uses t=0, which gives the distance to a.
        var t = lengthSquared == 0 ? 0
            : Math.Clamp(((p.X - a.X) * dx + (p.Y - a.Y) * dy) / lengthSquared, 0, 1);
        var ox = a.X + t * dx - p.X;
        var oy = a.Y + t * dy - p.Y;
        return Math.Sqrt(ox * ox + oy * oy);
    }
}
