using System.Globalization;

namespace POV;

// Running the graph: the export, the editor's stills, pictures and the look tiles.
public static partial class EditRender
{
    static readonly TimeSpan Budget = TimeSpan.FromHours(3);

    static string WorkFolder()
    {
        var dir = Path.Combine(Path.GetTempPath(), "POV-render", Guid.NewGuid().ToString("N")[..12]);
        Directory.CreateDirectory(dir);
        return dir;
    }

    static void Drop(string dir)
    {
        try { Directory.Delete(dir, true); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Renders the edit to <paramref name="output"/> as the project's export says: MP4 at
    /// a quality or under a size, or a GIF. <paramref name="progress"/> gets the fraction done and
    /// what is happening. A failure leaves no file behind.</summary>
    public static async Task<Result> ExportAsync(string ffmpeg, EditProject project, string output,
        Action<double, string> progress, CancellationToken cancel)
    {
        if (project.Segments.Count == 0) return new(false, output, 0, Loc.T("editor.render.nothing.to.export"));
        progress(0, Loc.T("editor.render.reading.the.clips"));
        var sources = await ProbeAllAsync(ffmpeg, project);
        if (sources is null) return new(false, output, 0, Loc.T("editor.render.a.clip.can.t.be.read"));
        cancel.ThrowIfCancellationRequested();

        var export = project.Export;
        var gif = export.Format == "gif";
        var canvas = Canvas(project, sources[project.Segments[0].Path]);
        var work = WorkFolder();
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(output))!);
            var (graph, video, audio, total) = await BuildAsync(project, sources, canvas, work, !gif);
            var chains = new List<string>(graph.Chains);
            // No -nostdin here: the export takes its "q" to stop on stdin.
            var args = new List<string> { "-hide_banner", "-loglevel", "error" };
            args.AddRange(graph.Inputs);

            double? kbps = null;
            if (gif)
            {
                var width = Math.Min(export.GifWidth, canvas.Width);
                chains.Add($"[{video}]fps={Math.Max(1, export.GifFps)},scale={width}:-2:flags=lanczos,split=2[gifa][gifb]");
                chains.Add("[gifa]palettegen=stats_mode=diff[gifp]");
                chains.Add("[gifb][gifp]paletteuse=dither=bayer:bayer_scale=4[gif]");
                video = "gif";
            }
            else if (export.Quality == "size")
            {
                // The budget over the length, less the sound and a margin for the container; the
                // rate is held under that so the file lands under the size.
                var bits = Math.Max(0.5, export.TargetMB) * 8_000_000 * 0.92;
                kbps = Math.Max(150, bits / Math.Max(0.5, total) / 1000 - 128);
            }

            async Task<(int Code, string Log)> RunAsync(double? rate)
            {
                var run = new List<string>(args) { "-filter_complex", string.Join(";", chains), "-map", $"[{video}]" };
                if (audio is not null) run.AddRange(["-map", $"[{audio}]"]);
                if (gif) run.AddRange(["-loop", "0", "-f", "gif"]);
                else
                {
                    run.AddRange(["-c:v", "libx264", "-preset", "veryfast", "-pix_fmt", "yuv420p"]);
                    if (rate is { } r)
                        run.AddRange(["-b:v", $"{(int)r}k", "-maxrate", $"{(int)r}k", "-bufsize", $"{(int)(r * 2)}k", "-c:a", "aac", "-b:a", "128k"]);
                    else
                        run.AddRange(["-crf", export.Quality == "original" ? "18" : "20", "-c:a", "aac", "-b:a", "192k"]);
                    run.AddRange(["-movflags", "+faststart", "-f", "mp4"]);
                }
                run.AddRange(["-t", N(total), "-y", output]);
                return await WithProgressAsync(ffmpeg, run, work, total, progress, cancel);
            }

            var (code, log) = await RunAsync(kbps);
            // A size target that the encoder overshot is tried once more at a lower rate.
            if (code == 0 && !cancel.IsCancellationRequested && kbps is { } first && File.Exists(output) && new FileInfo(output).Length > export.TargetMB * 1_000_000)
                (code, log) = await RunAsync(first * 0.8);
            cancel.ThrowIfCancellationRequested();
            if (code != 0 || !File.Exists(output) || new FileInfo(output).Length == 0)
            {
                TryDelete(output);
                return new(false, output, 0, Loc.T("editor.render.the.export.failed") + " " + Ffmpeg.LastLine(log));
            }
            if (export.SaveSrt && !gif && project.Captions.On)
            {
                var events = Subtitler.Events(project);
                if (events.Count > 0) File.WriteAllText(Path.ChangeExtension(output, ".srt"), Subtitler.BuildSrt(events));
            }
            progress(1, Loc.T("editor.render.done"));
            return new(true, output, new FileInfo(output).Length, "");
        }
        catch (OperationCanceledException)
        {
            TryDelete(output);
            return new(false, output, 0, Loc.T("editor.render.cancelled"));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or KeyNotFoundException)
        {
            TryDelete(output);
            return new(false, output, 0, ex.Message);
        }
        finally { Drop(work); }
    }

    static void TryDelete(string file)
    {
        try { File.Delete(file); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Runs ffmpeg with its progress written to a file, and reads that file while it
    /// works. ffmpeg takes its keys on stdin, so a cancel sends it "q" and it stops at once; a
    /// space, which it ignores, is sent meanwhile so the writing ends when ffmpeg does (the pipe breaks).</summary>
    static async Task<(int Code, string Log)> WithProgressAsync(string ffmpeg, List<string> args, string work,
        double total, Action<double, string> progress, CancellationToken cancel)
    {
        var file = Path.Combine(work, "progress.txt");
        var run = new List<string> { "-progress", file, "-stats_period", "0.5" };
        run.AddRange(args);
        var stage = Loc.T("editor.render.rendering");
        return await Ffmpeg.RunWithInputAsync(ffmpeg, run, async stdin =>
        {
            while (true)
            {
                if (cancel.IsCancellationRequested)
                {
                    await stdin.WriteAsync("q"u8.ToArray());
                    await stdin.FlushAsync();
                    return;
                }
                await stdin.WriteAsync(" "u8.ToArray());
                await stdin.FlushAsync();
                Report(file, total, stage, progress);
                await Task.Delay(250, CancellationToken.None);
            }
        }, Budget);
    }

    static void Report(string file, double total, string stage, Action<double, string> progress)
    {
        try
        {
            if (!File.Exists(file) || total <= 0) return;
            string text;
            using (var s = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var r = new StreamReader(s)) text = r.ReadToEnd();
            var at = text.LastIndexOf("out_time_us=", StringComparison.Ordinal);
            if (at >= 0 && long.TryParse(text[(at + 12)..].Split('\n')[0].Trim(), out var us))
                progress(Math.Clamp(us / 1e6 / total, 0, 0.99), stage);
        }
        catch (IOException) { }
    }

    /// <summary>Renders the edit and says where: the output path, or null when it failed.</summary>
    public static async Task<string?> RenderAsync(string ffmpeg, EditProject project, string output)
    {
        var result = await ExportAsync(ffmpeg, project, output, (_, _) => { }, CancellationToken.None);
        return result.Ok ? result.Path : null;
    }

    /// <summary>One frame of the edit at output time <paramref name="position"/>, <paramref name="width"/>
    /// pixels wide, as a PNG in <paramref name="folder"/>; null when it couldn't be made. Only the
    /// clip under that moment is rendered, starting there, so a still is quick anywhere in a long edit.</summary>
    public static async Task<string?> StillAsync(string ffmpeg, EditProject project, double position, int width,
        string folder, CancellationToken cancel)
    {
        if (project.Segments.Count == 0) return null;
        var sources = await ProbeAllAsync(ffmpeg, project);
        if (sources is null) return null;
        var canvas = Canvas(project, sources[project.Segments[0].Path]);

        var (index, source) = project.Locate(position);
        var one = EditProject.FromSnapshot(project.Snapshot())!;
        var seg = one.Segments[index];
        var offset = project.SegmentStart(index) + seg.OutputAt(source);
        seg.In = Math.Clamp(source, seg.In, Math.Max(seg.In, seg.Out - 0.05));
        seg.Out = Math.Min(seg.Out, seg.In + 1);
        seg.Transition = "cut";
        one.Segments = [seg];
        // Hidden is the editor's own switch and isn't in a snapshot.
        for (var i = 0; i < one.Overlays.Count; i++) one.Overlays[i].Hidden = project.Overlays[i].Hidden;
        // What lies over the edit moves with the frame, to the start of this one-clip timeline.
        foreach (var o in one.Overlays) { o.Start -= offset; o.End -= offset; }
        one.FadeIn = one.FadeOut = 0;
        one.Music = null;

        var work = WorkFolder();
        try
        {
            Directory.CreateDirectory(folder);
            var (graph, video, _, _) = await BuildAsync(one, sources, canvas, work, false);
            var png = Path.Combine(folder, $"still-{Guid.NewGuid():N}.png");
            var args = new List<string> { "-hide_banner", "-loglevel", "error", "-nostdin" };
            args.AddRange(graph.Inputs);
            var chains = new List<string>(graph.Chains) { $"[{video}]scale={Math.Max(16, width)}:-2[still]" };
            args.AddRange(["-filter_complex", string.Join(";", chains), "-map", "[still]", "-frames:v", "1", "-update", "1", "-y", png]);
            cancel.ThrowIfCancellationRequested();
            var (code, _) = await Ffmpeg.RunAsync(ffmpeg, args, TimeSpan.FromSeconds(60));
            if (cancel.IsCancellationRequested) { TryDelete(png); return null; }
            return code == 0 && File.Exists(png) ? png : null;
        }
        catch (OperationCanceledException) { return null; }
        finally { Drop(work); }
    }

    /// <summary>A picture (<see cref="EditProject.Image"/>) with its look, colour and blurs,
    /// written to <paramref name="output"/> at its own size, or <paramref name="width"/> wide when
    /// that is smaller. The <paramref name="final"/> file also gets the drawn overlays and the crop;
    /// the preview doesn't, because the editor draws those over the whole picture itself.</summary>
    public static async Task<bool> RenderPictureAsync(string ffmpeg, EditProject project, string output, int width,
        bool final, CancellationToken cancel)
    {
        if (project.Image is not { } image) return false;
        var info = await ProbeAsync(ffmpeg, image);
        if (info is null) return false;
        int w = info.Width, h = info.Height;
        var g = new Graph();
        var input = g.Input("-i", image);
        var v = g.Add($"{input}:v:0", "format=yuv444p");
        if (LookFilter(project.Look) is { } look) v = Look(g, v, look, project.LookStrength);
        if (ColorFilter(project) is { } colour) v = g.Add(v, colour);
        // Overlays of a picture span its whole (one-second) timeline, in the whole picture's frame.
        var canvas = (w, h, 1);
        v = HidingOverlays(g, project, v, canvas);
        var work = WorkFolder();
        try
        {
            if (final)
            {
                v = await PictureOverlaysAsync(g, project, v, canvas, 1, work);
                if (project.CropW > 0.01 && project.CropH > 0.01)
                {
                    int cw = Math.Clamp((int)Math.Round(project.CropW * w), 2, w), ch = Math.Clamp((int)Math.Round(project.CropH * h), 2, h);
                    int cx = Math.Clamp((int)Math.Round(project.CropX * w), 0, w - cw), cy = Math.Clamp((int)Math.Round(project.CropY * h), 0, h - ch);
                    v = g.Add(v, $"crop={cw}:{ch}:{cx}:{cy}");
                    w = cw;
                }
            }
            if (width > 0 && width < w) v = g.Add(v, $"scale={width}:-2");
            var jpeg = Path.GetExtension(output).ToLowerInvariant() is ".jpg" or ".jpeg";
            v = g.Add(v, jpeg ? "format=yuvj444p" : "format=rgb24");
            var args = new List<string> { "-hide_banner", "-loglevel", "error", "-nostdin" };
            args.AddRange(g.Inputs);
            args.AddRange(["-filter_complex", string.Join(";", g.Chains), "-map", $"[{v}]", "-frames:v", "1", "-update", "1"]);
            if (jpeg) args.AddRange(["-q:v", final ? "1" : "4"]);
            args.AddRange(["-y", output]);
            cancel.ThrowIfCancellationRequested();
            var (code, _) = await Ffmpeg.RunAsync(ffmpeg, args, TimeSpan.FromSeconds(60));
            if (cancel.IsCancellationRequested) { TryDelete(output); return false; }
            return code == 0 && File.Exists(output);
        }
        catch (OperationCanceledException) { return false; }
        finally { Drop(work); }
    }

    /// <summary>One small tile per look from a still, by look key, in <paramref name="folder"/>.</summary>
    public static async Task<Dictionary<string, string>> LookTilesAsync(string ffmpeg, string picture, string folder, CancellationToken cancel)
    {
        Directory.CreateDirectory(folder);
        var tiles = new Dictionary<string, string>();
        foreach (var (key, _) in Looks)
        {
            cancel.ThrowIfCancellationRequested();
            var file = Path.Combine(folder, key + ".png");
            var filter = "scale=160:-2" + (LookFilter(key) is { } look ? "," + look : "");
            var (code, _) = await Ffmpeg.RunAsync(ffmpeg, new List<string>
                { "-hide_banner", "-loglevel", "error", "-nostdin", "-i", picture, "-vf", filter, "-frames:v", "1", "-update", "1", "-y", file },
                TimeSpan.FromSeconds(20));
            if (code == 0 && File.Exists(file)) tiles[key] = file;
        }
        return tiles;
    }
}
