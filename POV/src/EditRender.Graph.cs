using System.Globalization;

namespace POV;

// The filter graph: each segment is fitted to the frame, sped and coloured on its own, the
// segments are joined by their transitions, and what lies over the whole edit (colour, blurs,
// pictures, captions, fades, music) is drawn last.
public static partial class EditRender
{
    sealed class Graph
    {
        public readonly List<string> Inputs = new();
        public readonly List<string> Chains = new();
        int inputs, labels;
        public string Next() => "l" + labels++;
        public int Input(params string[] args) { Inputs.AddRange(args); return inputs++; }
        public string Add(string from, string filter)
        {
            var label = Next();
            Chains.Add($"[{from}]{filter}[{label}]");
            return label;
        }
    }

    /// <summary>Builds the graph of a whole edit: the labels of its picture and sound, and its length.</summary>
    static async Task<(Graph Graph, string Video, string? Audio, double Length)> BuildAsync(
        EditProject p, Dictionary<string, SourceInfo> sources, (int W, int H, int Fps) canvas, string work, bool sound)
    {
        var g = new Graph();
        var total = p.OutputDuration();
        var videos = new List<string>();
        var audios = new List<string>();
        for (var i = 0; i < p.Segments.Count; i++)
        {
            var seg = p.Segments[i];
            var src = sources[seg.Path];
            // Seeking on the input keeps a late in-point from decoding the whole file; timestamps
            // then start at 0 = In.
            var input = g.Input("-ss", N(seg.In), "-t", N(seg.Length + 0.5), "-i", seg.Path);
            videos.Add(SegmentVideo(g, p, i, src, input, canvas));
            if (sound) audios.Add(SegmentAudio(g, p, i, src, input));
        }

        // Join: an overlapping transition blends the two, anything else follows on.
        string v = videos[0], a = sound ? audios[0] : "";
        for (var i = 1; i < p.Segments.Count; i++)
        {
            var seg = p.Segments[i];
            var overlap = seg.OverlapSeconds(p.Segments[i - 1]);
            if (overlap > 0.01)
            {
                var kind = seg.Transition switch { "slide" => "slideleft", "zoom" => "zoomin", _ => "fade" };
                var label = g.Next();
                g.Chains.Add($"[{v}][{videos[i]}]xfade=transition={kind}:duration={N(overlap)}:offset={N(p.SegmentStart(i))}[{label}]");
                v = label;
                if (sound)
                {
                    label = g.Next();
                    g.Chains.Add($"[{a}][{audios[i]}]acrossfade=d={N(overlap)}[{label}]");
                    a = label;
                }
            }
            else
            {
                var label = g.Next();
                g.Chains.Add($"[{v}][{videos[i]}]concat=n=2:v=1:a=0[{label}]");
                v = label;
                if (sound)
                {
                    label = g.Next();
                    g.Chains.Add($"[{a}][{audios[i]}]concat=n=2:v=0:a=1[{label}]");
                    a = label;
                }
            }
        }

        if (ColorFilter(p) is { } colour) v = g.Add(v, colour);
        v = HidingOverlays(g, p, v, canvas);
        v = await PictureOverlaysAsync(g, p, v, canvas, total, work);
        v = Captions(g, p, v, canvas, work);
        if (p.FadeIn > 0.01) v = g.Add(v, $"fade=t=in:st=0:d={N(p.FadeIn)}");
        if (p.FadeOut > 0.01) v = g.Add(v, $"fade=t=out:st={N(Math.Max(0, total - p.FadeOut))}:d={N(p.FadeOut)}");
        v = g.Add(v, "format=yuv420p");

        if (sound)
        {
            a = Music(g, p, a, total);
            if (p.Export.Loudness) a = g.Add(a, "loudnorm=I=-14:TP=-1.5:LRA=11,aresample=48000");
            if (p.FadeIn > 0.01) a = g.Add(a, $"afade=t=in:st=0:d={N(p.FadeIn)}");
            if (p.FadeOut > 0.01) a = g.Add(a, $"afade=t=out:st={N(Math.Max(0, total - p.FadeOut))}:d={N(p.FadeOut)}");
        }
        return (g, v, sound ? a : null, total);
    }

    /// <summary>One segment's picture: zoomed, fitted to the frame, with its camera, speed and look.</summary>
    static string SegmentVideo(Graph g, EditProject p, int index, SourceInfo src, int input, (int W, int H, int Fps) canvas)
    {
        var seg = p.Segments[index];
        var (w, h, fps) = canvas;
        var v = $"{input}:v:0";

        if (seg.Zooms.Count > 0)
        {
            // Zooms are on the clip's own clock: the input's time plus its in-point.
            var (scale, x, y) = EditZoom.Expressions(seg.Zooms, $"(it+{N(seg.In)})");
            v = g.Add(v, $"zoompan=z='{scale}':x='clip(({x})*iw-iw/zoom/2,0,iw-iw/zoom)':y='clip(({y})*ih-ih/zoom/2,0,ih-ih/zoom)'"
                         + $":d=1:s={Even(src.Width)}x{Even(src.Height)}:fps={N(src.Fps)}");
        }

        var camera = p.Camera;
        string Cam()
        {
            var c = $"{input}:v:1";
            // A positive offset shows the camera later against the game.
            return camera.OffsetMs != 0 ? g.Add(c, $"setpts=PTS+{N(camera.OffsetMs / 1000.0)}/TB") : c;
        }

        double sourceRatio = (double)src.Width / src.Height, ratio = (double)w / h;
        if (p.Fill == "camera" && src.HasCamera)
            v = CameraComposite.Vertical(g.Chains, g.Next, v, Cam(), w, h, camera.Split, camera.Mirror, fps);
        else if (Math.Abs(sourceRatio - ratio) < 0.01)
            v = g.Add(v, $"scale={w}:{h}");
        else if (p.Fill == "crop")
            v = g.Add(v, $"scale={w}:{h}:force_original_aspect_ratio=increase,crop={w}:{h}:(iw-ow)*{N(seg.CropPosition)}:(ih-oh)*{N(seg.CropPosition)}");
        else if (p.Fill == "bars")
            v = g.Add(v, $"scale={w}:{h}:force_original_aspect_ratio=decrease:force_divisible_by=2,pad={w}:{h}:(ow-iw)/2:(oh-ih)/2:black");
        else
        {
            // The clip itself, whole, over a blurred, darkened fill of itself.
            string back = g.Next(), front = g.Next(), bg = g.Next(), fg = g.Next(), both = g.Next();
            g.Chains.Add($"[{v}]split=2[{back}][{front}]");
            g.Chains.Add($"[{back}]scale={w}:{h}:force_original_aspect_ratio=increase,crop={w}:{h},gblur=sigma={N(Math.Max(4, h / 30.0))},eq=brightness=-0.06[{bg}]");
            g.Chains.Add($"[{front}]scale={w}:{h}:force_original_aspect_ratio=decrease:force_divisible_by=2[{fg}]");
            g.Chains.Add($"[{bg}][{fg}]overlay=(W-w)/2:(H-h)/2[{both}]");
            v = both;
        }
        v = g.Add(v, "setsar=1");

        if (src.HasCamera && camera.Show && p.Fill != "camera")
        {
            var round = camera.Shape == "round";
            var rect = CameraMath.Corner(w, h, src.CameraAspect, camera.X, camera.Y, camera.Size, round);
            v = CameraComposite.Corner(g.Chains, g.Next, v, Cam(), rect, round, camera.Mirror, fps);
        }

        // Speed: each piece cut from the clip and played at its own rate.
        var pieces = seg.Pieces();
        var cuts = pieces.Select(piece =>
        {
            var speed = Math.Max(0.05, piece.Item3);
            var f = $"trim=start={N(piece.Item1 - seg.In)}:end={N(piece.Item2 - seg.In)},setpts=(PTS-STARTPTS)/{N(speed)}";
            // Smooth slow motion makes the in-between frames instead of repeating them.
            return piece.Item4 ? f + $",minterpolate=fps={fps}:mi_mode=blend" : f;
        }).ToList();
        v = Pieces(g, v, cuts, "v=1:a=0", "split");

        var look = seg.Look ?? p.Look;
        var strength = seg.Look != null ? seg.LookStrength : p.LookStrength;
        if (LookFilter(look) is { } filter) v = Look(g, v, filter, strength);

        v = g.Add(v, $"fps={fps},format=yuv420p,setsar=1,settb=AVTB");

        // A fade through black is half out of the clip before and half into the next.
        var next = index + 1 < p.Segments.Count ? p.Segments[index + 1] : null;
        var length = seg.OutputLength();
        if (seg.Transition == "black" && index > 0)
            v = g.Add(v, $"fade=t=in:st=0:d={N(Math.Min(seg.TransitionSeconds, length) / 2)}");
        if (next is { Transition: "black" })
        {
            var d = Math.Min(next.TransitionSeconds, length) / 2;
            v = g.Add(v, $"fade=t=out:st={N(Math.Max(0, length - d))}:d={N(d)}");
        }
        return v;
    }

    /// <summary>A look blended over the picture at its strength.</summary>
    static string Look(Graph g, string v, string filter, double strength)
    {
        if (strength >= 0.99) return g.Add(v, filter);
        string plain = g.Next(), toLook = g.Next(), looked = g.Next(), mixed = g.Next();
        g.Chains.Add($"[{v}]format=yuv444p,split=2[{plain}][{toLook}]");
        g.Chains.Add($"[{toLook}]{filter},format=yuv444p[{looked}]");
        g.Chains.Add($"[{looked}][{plain}]blend=all_mode=normal:all_opacity={N(Math.Clamp(strength, 0, 1))}[{mixed}]");
        return mixed;
    }

    /// <summary>Runs the pieces' filters on copies of one stream and joins the results.</summary>
    static string Pieces(Graph g, string from, List<string> cuts, string kind, string split)
    {
        if (cuts.Count == 1) return g.Add(from, cuts[0]);
        var copies = cuts.Select(_ => g.Next()).ToList();
        g.Chains.Add($"[{from}]{split}={cuts.Count}{string.Concat(copies.Select(c => $"[{c}]"))}");
        var parts = cuts.Select((c, i) => g.Add(copies[i], c)).ToList();
        var joined = g.Next();
        g.Chains.Add($"{string.Concat(parts.Select(x => $"[{x}]"))}concat=n={parts.Count}:{kind}[{joined}]");
        return joined;
    }

    /// <summary>One segment's sound: its tracks at their levels, cut and sped like the picture,
    /// and exactly as long as the picture.</summary>
    static string SegmentAudio(Graph g, EditProject p, int index, SourceInfo src, int input)
    {
        var seg = p.Segments[index];
        var length = seg.OutputLength();
        var gains = TrackGains(src.AudioTitles, p, seg.Volume, seg);
        var tracks = gains.Select((gain, k) => (gain, k)).Where(t => t.gain > 0.0005)
            .Select(t => g.Add($"{input}:a:{t.k}", $"aresample=48000,aformat=sample_fmts=fltp:channel_layouts=stereo,volume={N(t.gain)}"))
            .ToList();
        if (tracks.Count == 0)
        {
            var silence = g.Next();
            g.Chains.Add($"anullsrc=r=48000:cl=stereo,atrim=0:{N(length)}[{silence}]");
            return silence;
        }
        var a = tracks[0];
        if (tracks.Count > 1)
        {
            a = g.Next();
            g.Chains.Add($"{string.Concat(tracks.Select(t => $"[{t}]"))}amix=inputs={tracks.Count}:normalize=0:duration=longest[{a}]");
        }

        var cuts = seg.Pieces().Select(piece =>
        {
            var f = $"atrim=start={N(piece.Item1 - seg.In)}:end={N(piece.Item2 - seg.In)},asetpts=PTS-STARTPTS";
            // atempo takes 0.5..2 at a time, so bigger changes are a chain of them.
            var speed = Math.Max(0.05, piece.Item3);
            while (speed > 2.0001) { f += ",atempo=2"; speed /= 2; }
            while (speed < 0.4999) { f += ",atempo=0.5"; speed /= 0.5; }
            if (Math.Abs(speed - 1) > 0.0001) f += $",atempo={N(speed)}";
            return piece.Item5 ? f + ",volume=0" : f;
        }).ToList();
        a = Pieces(g, a, cuts, "v=0:a=1", "asplit");
        // A clip whose sound ends early is padded, so picture and sound stay together.
        return g.Add(a, $"apad=whole_dur={N(length)},atrim=0:{N(length)},asetpts=PTS-STARTPTS");
    }

    /// <summary>Blur and pixelate boxes, drawn from the picture under them while they show.</summary>
    static string HidingOverlays(Graph g, EditProject p, string v, (int W, int H, int Fps) canvas)
    {
        var (w, h, _) = canvas;
        foreach (var o in p.Overlays.Where(o => !o.IsPicture && !o.Hidden && o.End > o.Start))
        {
            int bw = Math.Clamp(Even(o.W * w), 2, w), bh = Math.Clamp(Even(o.H * h), 2, h);
            int x = Math.Clamp((int)Math.Round(o.X * w - bw / 2.0), 0, w - bw), y = Math.Clamp((int)Math.Round(o.Y * h - bh / 2.0), 0, h - bh);
            var strength = Math.Max(0.1, o.Strength);
            string effect;
            if (o.Kind == "pixelate")
            {
                var block = Math.Max(2, h / 60.0 * strength);
                effect = $"scale={Math.Max(1, (int)(bw / block))}:{Math.Max(1, (int)(bh / block))}:flags=area,scale={bw}:{bh}:flags=neighbor";
            }
            else effect = $"gblur=sigma={N(h / 80.0 * strength)}";
            string main = g.Next(), part = g.Next(), done = g.Next(), output = g.Next();
            g.Chains.Add($"[{v}]split=2[{main}][{part}]");
            g.Chains.Add($"[{part}]crop={bw}:{bh}:{x}:{y},{effect}[{done}]");
            g.Chains.Add($"[{main}][{done}]overlay={x}:{y}:enable='between(t,{N(o.Start)},{N(o.End)})'[{output}]");
            v = output;
        }
        return v;
    }

    /// <summary>Text, shapes and stickers: drawn once to PNGs by the painter, then laid over
    /// while they show, fading at their ends.</summary>
    static async Task<string> PictureOverlaysAsync(Graph g, EditProject p, string v, (int W, int H, int Fps) canvas, double total, string work)
    {
        var shown = p.Overlays.Where(o => o.IsPicture && !o.Hidden && o.End > o.Start).ToList();
        if (shown.Count == 0 || Painter is null) return v;
        var images = await Painter(shown, canvas.W, canvas.H, Path.Combine(Path.GetTempPath(), "POV-overlays"));
        foreach (var image in images)
        {
            var input = g.Input("-loop", "1", "-framerate", canvas.Fps.ToString(CultureInfo.InvariantCulture), "-t", N(total + 0.5), "-i", image.File);
            var f = "format=rgba";
            if (image.FadeIn > 0.01) f += $",fade=t=in:st={N(image.Start)}:d={N(image.FadeIn)}:alpha=1";
            if (image.FadeOut > 0.01) f += $",fade=t=out:st={N(Math.Max(image.Start, image.End - image.FadeOut))}:d={N(image.FadeOut)}:alpha=1";
            var picture = g.Add($"{input}:v", f);
            var output = g.Next();
            g.Chains.Add($"[{v}][{picture}]overlay={image.X}:{image.Y}:enable='between(t,{N(image.Start)},{N(image.End)})':format=auto[{output}]");
            v = output;
        }
        return v;
    }

    /// <summary>The captions as an ASS script burned in by libass.</summary>
    static string Captions(Graph g, EditProject p, string v, (int W, int H, int Fps) canvas, string work)
    {
        if (!p.Captions.On || p.Words.Count == 0) return v;
        var events = Subtitler.Events(p);
        if (events.Count == 0) return v;
        var file = Path.Combine(work, "captions.ass");
        var font = Subtitler.FontFor(p.Words.Values.SelectMany(w => w));
        File.WriteAllText(file, Subtitler.BuildAss(events, p.Captions, canvas.W, canvas.H, font is null ? "Arial" : Subtitler.Family(font)));
        var f = $"subtitles=filename='{FilterPath(file)}'";
        if (font is not null) f += $":fontsdir='{FilterPath(Path.GetDirectoryName(font)!)}'";
        return g.Add(v, f);
    }

    /// <summary>A path as a quoted filter option: forward slashes, the drive's colon escaped, and a
    /// quote closing the quotes, escaped for the graph and again for the option, then reopening them.</summary>
    static string FilterPath(string path) => path.Replace('\\', '/').Replace(":", "\\:").Replace("'", "'\\\\\\''");

    /// <summary>The song under the edit from its start point, looped, faded, and pulled under the
    /// edit's own sound when ducking is on.</summary>
    static string Music(Graph g, EditProject p, string a, double total)
    {
        var m = p.Music;
        if (m is null || !File.Exists(m.Path) || m.Volume <= 0) return a;
        var input = g.Input("-stream_loop", "-1", "-ss", N(Math.Max(0, m.Offset)), "-i", m.Path);
        var f = $"aresample=48000,aformat=sample_fmts=fltp:channel_layouts=stereo,atrim=0:{N(total)},asetpts=PTS-STARTPTS,volume={N(m.Volume)}";
        if (m.FadeIn > 0.01) f += $",afade=t=in:st=0:d={N(m.FadeIn)}";
        if (m.FadeOut > 0.01) f += $",afade=t=out:st={N(Math.Max(0, total - m.FadeOut))}:d={N(m.FadeOut)}";
        var music = g.Add($"{input}:a", f);
        if (m.Duck)
        {
            string keep = g.Next(), key = g.Next(), ducked = g.Next();
            g.Chains.Add($"[{a}]asplit=2[{keep}][{key}]");
            g.Chains.Add($"[{music}][{key}]sidechaincompress=threshold=0.04:ratio=6:attack=30:release=500[{ducked}]");
            a = keep;
            music = ducked;
        }
        var mixed = g.Next();
        g.Chains.Add($"[{a}][{music}]amix=inputs=2:normalize=0:duration=first[{mixed}]");
        return mixed;
    }
}
