using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Serialization;

namespace POV;

/// <summary>A zoom moment of a segment, in clip time: eased in over <see cref="Ramp"/>, held at
/// full strength for <see cref="Hold"/>, eased out over <see cref="Ramp"/>. At full strength the
/// shot is cropped to 1/<see cref="Scale"/> of its size around (<see cref="X"/>, <see cref="Y"/>).</summary>
public sealed class EditZoom
{
    public double At { get; set; }
    public double Hold { get; set; } = 1;
    public double Scale { get; set; } = 1.5;    // the crop factor at full strength
    public double X { get; set; } = 0.5;        // the focus point, 0..1 in the shot
    public double Y { get; set; } = 0.5;
    public double Ramp { get; set; } = 0.25;

    /// <summary>What one zoom's strength is at clip time <paramref name="t"/>: 0..1, plateau-shaped
    /// with a smoothstep on each end (0 on both sides of the move). The ramp is at least 0.05 s.</summary>
    public double Weight(double t)
    {
        var r = Math.Max(0.05, Ramp);
        // The rising slope is 0 at At - r and 1 at At; the falling slope is 1 at At + Hold and 0
        // at At + Hold + r. The smaller slope wins, which gives the plateau. With At 2, Hold 1 and
        // Ramp 0.25, t 1.875 gives x 0.5 and a weight of 0.5.
        var x = Math.Min(Math.Clamp((t - (At - r)) / r, 0, 1),
                         Math.Clamp(((At + Hold + r) - t) / r, 0, 1));
        return x * x * (3 - 2 * x);
    }

    /// <summary>The combined crop of every active zoom at clip time <paramref name="t"/>: the
    /// largest effective factor (1 = the whole shot), and the focus as the weighted mean of the
    /// active zooms' foci. With no active zoom the whole shot, centred.</summary>
    public static (double Scale, double X, double Y) Sample(IReadOnlyList<EditZoom> zooms, double t)
    {
        var scale = 1.0;
        double sx = 0, sy = 0, ws = 0;
        foreach (var z in zooms)
        {
            var w = z.Weight(t);
            if (w <= 0) continue;
            // Overlapping zooms take the largest factor instead of multiplying theirs together. A
            // Scale of 1.5 at weight 0.5 gives 1.25.
            scale = Math.Max(scale, 1 + (z.Scale - 1) * w);
            sx += w * z.X;
            sy += w * z.Y;
            ws += w;
        }
        return ws > 0 ? (scale, sx / ws, sy / ws) : (1, 0.5, 0.5);
    }

    internal static string Invariant(double v) =>
        v.ToString("0.######", CultureInfo.InvariantCulture);

    /// <summary>The same combined crop as three FFmpeg expressions of the time expression
    /// <paramref name="t"/>: scale, focus x and focus y. One zoom keeps its own focus; several take
    /// the largest of their scale terms and the weighted mean of their foci.</summary>
    public static (string Scale, string X, string Y) Expressions(IReadOnlyList<EditZoom> zooms, string t)
    {
        var ws = zooms.Select(z =>
        {
            var r = Math.Max(0.05, z.Ramp);
            // This mirrors Weight term for term so that the preview and the render agree.
            var sl = $"min(clip(({t}-{Invariant(z.At - r)})/{Invariant(r)},0,1),clip(({Invariant(z.At + z.Hold + r)}-{t})/{Invariant(r)},0,1))";
            return $"({sl})*({sl})*(3-2*({sl}))";          // smoothstep of that slope
        }).ToList();
        // This needs at least one zoom, because both branches read zooms[0].
        var scale = zooms.Count == 1 ? $"{Invariant(zooms[0].Scale - 1)}*{ws[0]}"
            : zooms.Select((z, i) => (z, w: ws[i])).Skip(1).Aggregate(
                $"{Invariant(zooms[0].Scale - 1)}*{ws[0]}",
                (acc, p) => $"max({acc},{Invariant(p.z.Scale - 1)}*{p.w})");
        if (zooms.Count == 1) return ("1+" + scale, Invariant(zooms[0].X), Invariant(zooms[0].Y));
        var sum = string.Join("+", ws);
        // The floor on the sum keeps the division defined while every weight is 0.
        var x = $"({string.Join("+", zooms.Select((z, i) => $"{Invariant(z.X)}*{ws[i]}"))})/max({sum},0.000001)";
        var y = $"({string.Join("+", zooms.Select((z, i) => $"{Invariant(z.Y)}*{ws[i]}"))})/max({sum},0.000001)";
        return ("1+" + scale, x, y);
    }
}

/// <summary>A caption on the segment's own clock: position is a fraction of the frame, size a
/// fraction of the frame height, shown Start..End with a <see cref="Fade"/>-second ramp at each
/// end.</summary>
public sealed class EditText
{
    public string Text { get; set; } = "";
    public double X { get; set; } = 0.5;
    public double Y { get; set; } = 0.8;
    public double Size { get; set; } = 0.07;
    public string Color { get; set; } = "#FFFFFF";
    public bool Outline { get; set; } = true;
    public bool Shadow { get; set; } = true;
    public double Start { get; set; }
    public double End { get; set; }
    public double Fade { get; set; } = 0.25;
}

/// <summary>One segment of the edit: a source clip played from <see cref="In"/> to
/// <see cref="Out"/>, with its speed pieces, zooms, look, transition and track levels.</summary>
public sealed class EditSegment
{
    /// <summary>
    /// The Id is the first 8 hex digits of a new GUID.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..8];
    public string Path { get; set; } = "";      // the clip dragged in
    public double In { get; set; }              // source in-point, seconds
    public double Out { get; set; }             // source out-point, seconds
    public double Duration { get; set; }
    public double Volume { get; set; } = 1;     // the video's own audio level
    public double CropPosition { get; set; } = 0.5;
    /// <summary>The clip's own look, a named colour filter.</summary>
    public string Look { get; set; }
    /// <summary>How hard <see cref="Look"/> applies.</summary>
    public double LookStrength { get; set; } = 1;
    /// <summary>How this segment gets to its neighbour: "cut" or one of the overlapping kinds,
    /// over <see cref="TransitionSeconds"/>.</summary>
    public string Transition { get; set; } = "cut";
    public double TransitionSeconds { get; set; } = 0.5;
    public List<EditSpeed> Speeds { get; set; } = new();
    public List<EditZoom> Zooms { get; set; } = new();

    /// <summary>True for the transition kinds that overlap their neighbour.</summary>
    public static bool Overlaps(string transition) => transition is "crossfade" or "slide" or "zoom";

    /// <summary>How long this segment eats into its neighbour (0 for a cut), at most half of the
    /// shorter of the two.</summary>
    public double OverlapSeconds(EditSegment previous) =>
        Overlaps(Transition) ? Math.Min(TransitionSeconds, Math.Min(OutputLength(), previous.OutputLength()) / 2) : 0;

    /// <summary>Per-track levels by track title. Absent = 1.</summary>
    public Dictionary<string, double> TrackVolumes { get; set; } = new();

    /// <summary>This segment's stored level of a track.</summary>
    public double TrackVolume(string title) => TrackVolumes.TryGetValue(title, out var v) ? v : 1;

    /// <summary>Source seconds between <see cref="In"/> and <see cref="Out"/>.</summary>
    [JsonIgnore]
    public double Length => Math.Max(0, Out - In);

    /// <summary>Speed pieces over the source range, in order: (from, to, speed, smooth, mute).
    /// Gaps between speed ranges play at speed 1; pieces shorter than 0.05 s are dropped.</summary>
    public List<(double Start, double End, double Speed, bool Smooth, bool Silenced)> Pieces()
    {
        // Pieces stay contiguous from In to Out. With In 0, Out 10 and 0.5x over 2..4, the pieces
        // are (0,2,1), (2,4,0.5) and (4,10,1), and OutputLength is 2 + 4 + 6 = 12.
        var pieces = new List<(double, double, double, bool, bool)>();
        var cur = In;
        // Ranges are taken in From order. A range starting before cur is cut to start at cur, so
        // the pieces never overlap.
        foreach (var s in Speeds.Where(s => s.To > In && s.From < Out).OrderBy(s => s.From))
        {
            var from = Math.Max(s.From, cur);
            var to = Math.Min(s.To, Out);
            if (to - from < 0.05) continue;             // sliver after clamping
            if (from - cur >= 0.05) pieces.Add((cur, from, 1.0, false, false));
            else from = cur;                            // no real gap
            pieces.Add((from, to, s.Speed, s.Smooth && s.Speed < 1, s.Mute));   // the piece's option bits ride along
            cur = to;
        }
        // With no speeds, or none inside In..Out, this is the single piece (In, Out, 1).
        if (Out - cur >= 0.05 || pieces.Count == 0) pieces.Add((cur, Out, 1.0, false, false));
        return pieces;
    }

    /// <summary>Seconds the segment lasts once played (each piece's length / its speed).</summary>
    public double OutputLength() => Pieces().Sum(p => (p.Item2 - p.Item1) / p.Item3);

    /// <summary>Output offset → source time: walk the pieces consuming output time at each
    /// piece's speed; past the range → <see cref="Out"/>.</summary>
    public double SourceAt(double offset)
    {
        foreach (var p in Pieces())
        {
            var outLen = (p.Item2 - p.Item1) / p.Item3;
            // With the pieces above, an offset of 3 lands 1 s into the slow piece, which is source
            // 2.5.
            if (offset <= outLen) return p.Item1 + offset * p.Item3;
            offset -= outLen;
        }
        return Out;
    }

    /// <summary>Source time → output offset at the current speeds. Below In → 0.</summary>
    public double OutputAt(double sourceTime)
    {
        double at = 0;
        foreach (var p in Pieces())
        {
            // With the pieces above, source 2.5 maps to 2 + 0.5 / 0.5 = 3. A time past Out gives
            // the full output length.
            if (sourceTime <= p.Item2) return at + Math.Max(0, sourceTime - p.Item1) / p.Item3;
            at += (p.Item2 - p.Item1) / p.Item3;
        }
        return at;
    }

    /// <summary>The speed that source time plays at: the first speed range containing it, 1
    /// elsewhere.</summary>
    public double SpeedAt(double sourceTime)
        => Speeds.FirstOrDefault(s => sourceTime >= s.From && sourceTime < s.To)?.Speed ?? 1;
}

/// <summary>A speed change of one video over a source-time range. Smooth applies at speed &lt; 1
/// only; Mute drops the sound of the range.</summary>
public sealed class EditSpeed
{
    public double From { get; set; }
    public double To { get; set; }
    public double Speed { get; set; } = 0.5;
    public bool Smooth { get; set; }
    public bool Mute { get; set; }
}

/// <summary>Music laid over the video from clip time <see cref="Offset"/>. Volume is the mix
/// level; Duck pulls it under the voice; FadeIn / FadeOut are in seconds.</summary>
public sealed class EditMusic
{
    public string Path { get; set; } = "";
    public double Offset { get; set; }
    public double Volume { get; set; } = 0.6;
    public bool Duck { get; set; } = true;
    public double FadeIn { get; set; } = 1;
    public double FadeOut { get; set; } = 2;
}

/// <summary>What "Export" produces (global, not per clip).</summary>
public sealed class EditExport
{
    public string Format { get; set; } = "video";
    public string Quality { get; set; } = "original";
    public double TargetMB { get; set; } = 10;
    public int Fps { get; set; }
    public bool Loudness { get; set; }
    /// <summary>Also write an .srt next to the export.</summary>
    public bool SaveSrt { get; set; }
    /// <summary>GIF only: width in px and fps.</summary>
    public int GifWidth { get; set; } = 480;
    public int GifFps { get; set; } = 15;
}
