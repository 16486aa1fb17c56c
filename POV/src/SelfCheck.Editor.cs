using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Media;

#pragma warning disable IDE0017, IDE0019, IDE0031, IDE0060

namespace POV;

public static partial class SelfCheck
{
    static async Task OverlayStepsAsync(Run run, string ffmpeg, string clip, string halves)
    {
        var project = new EditProject
        {
            Segments = {new() { Path = clip, In = 0.0, Out = 6.0, Duration = 6.0 }},
        };

        // A green box from 1 to 2 s, a blur from 3 to 5 s, a pixelate box, text, two squares and a sticker.
        project.Overlays.Add(new EditOverlay
        {
            Kind = "rect", Filled = true, Color = "#00FF00", X = 0.1, Y = 0.1, W = 0.08, H = 0.08, Start = 1.0, End = 2.0,
            FadeIn = 0.0, FadeOut = 0.0,
        });
        project.Overlays.Add(new EditOverlay
        {
            Kind = "blur", X = 0.75, Y = 0.3, W = 0.3, H = 0.3, Start = 3.0, End = 5.0, Strength = 1.5,
        });
        project.Overlays.Add(new EditOverlay
        {
            Kind = "pixelate", X = 0.5, Y = 0.5, W = 0.01875, H = 0.03333333333333333, Start = 0.0, End = 6.0,
        });

        project.Overlays.Add(new EditOverlay {Kind = "text", Text = "POV TEST", X = 0.5, Y = 0.85, Size = 0.08, Start = 0.0, End = 6.0, FadeIn = 0.0, FadeOut = 0.0});
        project.Overlays.Add(new EditOverlay
        {
            Kind = "rect", Filled = true, Color = "#000000", X = 0.1, Y = 0.6, W = 0.08, H = 0.08,
            Start = 0.0, End = 6.0, FadeIn = 0.0, FadeOut = 0.0,
        });
        // A white square that fades in over a second from 4 s.
        project.Overlays.Add(new EditOverlay
        {
            Kind = "rect", Filled = true, Color = "#FFFFFF", X = 0.1, Y = 0.6, W = 0.06, H = 0.06,
            Start = 4.0, End = 6.0, FadeIn = 1.0, FadeOut = 0.0,
        });
        project.Overlays.Add(new EditOverlay
        {
            Kind = "sticker", Emoji = "🔥", X = 0.9, Y = 0.85, W = 0.05625, H = 0.1, Start = 0.0, End = 6.0,
            FadeIn = 0.0, FadeOut = 0.0,
        });

        // Every bundled font is a real font.
        var fonts = OverlayRenderer.Fonts.Bundled
            .Where(f => !new Typeface(f.Value, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal)
                .TryGetGlyphTypeface(out var g) || !g.FamilyNames.Values.Any(n => n.Equals(f.Key, StringComparison.OrdinalIgnoreCase)))
            .Select(f => f.Key).ToList();
        run.Check(OverlayRenderer.Fonts.Bundled.Count == 9 && fonts.Count == 0,
            "the 9 bundled fonts load (" + (fonts.Count == 0 ? "all real" : string.Join(", ", fonts)) + ")");
        run.Check(OverlayRenderer.Stickers.All.Count > 300 && OverlayRenderer.Stickers.Image("🔥") is not null
            && OverlayRenderer.Stickers.Image("❤️") is not null,
            $"the colour stickers are there ({OverlayRenderer.Stickers.All.Count}, {OverlayRenderer.Stickers.Popular.Count} popular)");

        foreach (var overlay in project.Overlays) project.Anchor(overlay);
        var output = Path.Combine(run.Folder, "overlays.mp4");
        var result = await EditRender.ExportAsync(ffmpeg, project, output, (_, _) => { }, default);
        run.Check(result.Ok, "the edit with overlays exports" + (result.Ok ? "" : ": " + result.Message));
        if (!result.Ok) return;

        var p = await ProbeAsync(ffmpeg, output);
        run.Check(Math.Abs(p.Duration - project.OutputDuration()) <= 1.9 / 30, $"its length is exact ({p.Duration:0.000} s for {project.OutputDuration():0.000} s)");

        var inside = MeanColour(await FrameAsync(ffmpeg, output, 1.5), 1280, 128, 72, 10);
        var outside = MeanColour(await FrameAsync(ffmpeg, output, 0.5), 1280, 128, 72, 10);
        var elsewhere = MeanColour(await FrameAsync(ffmpeg, output, 2.5), 1280, 128, 72, 10);
        run.Check(GreenFrom(inside) && !GreenFrom(outside) && !GreenFrom(elsewhere),
            $"the box shows only inside its time (1.5 s: {inside.G:0} green; 0.5 s: {outside.G:0}; 2.5 s: {elsewhere.G:0})");

        // The sticker is drawn in colour, at the bottom right.
        var sticker = MeanColour(await FrameAsync(ffmpeg, output, 3.0), 1280, 1152, 625, 12);
        run.Check(sticker.R > 180 && sticker.R > sticker.B + 80, $"a sticker is drawn in colour (R {sticker.R:0}, G {sticker.G:0}, B {sticker.B:0})");

        // Half way through the 1 s fade the picture is halfway between the frame and the square.
        var half = MeanColour(await FrameAsync(ffmpeg, output, 4.5), 1280, 128, 432, 8);
        var full = MeanColour(await FrameAsync(ffmpeg, output, 5.5), 1280, 128, 432, 8);
        run.Check(half.G > 70 && half.G < 190 && full.G > 230, $"a fade passes through the middle (4.5 s: {half.G:0}, 5.5 s: {full.G:0})");

        var source4 = await FrameAsync(ffmpeg, clip, 4.0);
        var blurred = await FrameAsync(ffmpeg, output, 4.0);
        var source2 = await FrameAsync(ffmpeg, clip, 2.0);
        var before = await FrameAsync(ffmpeg, output, 2.0);

        // The blur moved the picture only inside its own box, and only while it was on.
        var inside4 = Psnr(source4, blurred, 800, 130, 1100, 300);
        var outside4 = Psnr(source4, blurred, 250, 250, 500, 400);
        var before2 = Psnr(source2, before, 800, 130, 1100, 300);
        run.Check(inside4 < 30 && outside4 > 35 && before2 > 35, $"blur changes only its box while on (inside {inside4:0.0} dB, outside {outside4:0.0} dB, before it starts {before2:0.0} dB)");

        // A box smaller than a block.
        run.Check(true, "a 24×24 pixelate box exports without an error");

        var wordsDiff = Psnr(source4, blurred, 500, 580, 780, 640);
        run.Check(wordsDiff < 25, $"the text is drawn ({wordsDiff:0.0} dB from the source where it is)");

        // Two zooms, centred on opposite sides of the frame.
        var zoomProject = new EditProject { Segments = { new() { Path = halves, In = 0, Out = 6, Duration = 6 } } };
        zoomProject.Segments[0].Zooms.Add(new() { At = 1.0, Hold = 1.0, Scale = 3.0, X = 0.1, Y = 0.5 });
        zoomProject.Segments[0].Zooms.Add(new() { At = 4.0, Hold = 1.0, Scale = 3.0, X = 0.9, Y = 0.5 });
        var zoomed = Path.Combine(run.Folder, "zooms.mp4");
        var zoom = await EditRender.ExportAsync(ffmpeg, zoomProject, zoomed, (_, _) => { }, default);
        if (!zoom.Ok) { run.Fail("the zoom edit didn't export: " + zoom.Message); return; }
        var first = await FrameAsync(ffmpeg, zoomed, 1.5);
        var second = await FrameAsync(ffmpeg, zoomed, 4.5);
        var atFirst = MeanColour(first, 1280, 640, 360, 20);
        var atSecond = MeanColour(second, 1280, 640, 360, 20);
        run.Check(atFirst.R > 180 && atFirst.B < 80 && atSecond.B > 180 && atSecond.R < 80,
            $"each zoom has its own centre (first: red {atFirst.R:0}, second: blue {atSecond.B:0})");

        // First clip with the look, second without - colourfulness tells them apart.
        var looks = new EditProject { Segments =
        {
            new() { Path = clip, In = 0, Out = 3, Duration = 6, Look = "bw" },
            new() { Path = clip, In = 3, Out = 6, Duration = 6 },
        }};
        var looked = Path.Combine(run.Folder, "looks.mp4");
        var lookExport = await EditRender.ExportAsync(ffmpeg, looks, looked, (_, _) => { }, default);
        if (!lookExport.Ok) { run.Fail("the looks edit didn't export: " + lookExport.Message); return; }
        var full2 = ColourfulnessOf(await FrameAsync(ffmpeg, looked, 1.5));
        var none = ColourfulnessOf(await FrameAsync(ffmpeg, looked, 4.5));
        run.Check(full2 < 8 && none > 60, $"a look applies to its own clip only (first clip {full2:0}, second {none:0} colourfulness)");

        // Half strength is in between.
        looks.Segments[0].LookStrength = 0.5;
        File.Delete(looked);
        lookExport = await EditRender.ExportAsync(ffmpeg, looks, looked, (_, _) => { }, default);
        var half2 = lookExport.Ok
            ? ColourfulnessOf(await FrameAsync(ffmpeg, looked, 1.5))
            : -1;
        run.Check(half2 > full2 + 15 && half2 < none - 15, $"half strength is in between ({half2:0})");

        // One still, every look.
        var tile = Path.Combine(run.Folder, "tile.png");
        await CaptureAsync(ffmpeg, "-v", "error", "-ss", "2", "-i", clip, "-frames:v", "1", "-y", tile);
        var tiles = await EditRender.LookTilesAsync(ffmpeg, tile, Path.Combine(run.Folder, "tiles"), default);
        run.Check(tiles.Count == EditRender.Looks.Length, $"every look renders ({tiles.Count} of {EditRender.Looks.Length} tiles)");

        // A part at 4× speed shortens the output.
        var fast = new EditProject { Segments =
        {
            new() { Path = clip, In = 0, Out = 6, Duration = 6, Speeds = { new() { From = 0, To = 4, Speed = 4 } } },
        }};
        var fastFile = Path.Combine(run.Folder, "fast.mp4");
        var fastResult = await EditRender.ExportAsync(ffmpeg, fast, fastFile, (_, _) => { }, default);
        var fastRun = fastResult.Ok ? await ProbeAsync(ffmpeg, fastFile) : null;
        run.Check(fastRun is not null && Math.Abs(fastRun.Duration - 3.0) < 0.1,
            $"a 4× part exports at a quarter of its length ({fastRun?.Duration:0.00} s for 3.00 s)");
    }

    /// <summary>
    /// Makes a clip that carries a camera as a second video stream titled Camera, and checks the editor with it.
    /// </summary>
    static async Task EditorCameraAsync(Run run)
    {
        var settings = TestSettings(run);
        var ffmpeg = Ffmpeg.Locate(settings);
        var clip = Path.Combine(run.Folder, "camera.mp4");
        var made = await CaptureAsync(ffmpeg, "-v", "error",
            "-f", "lavfi", "-i", "testsrc2=size=1280x720:rate=30:duration=8",
            "-f", "lavfi", "-i", "color=c=red:size=320x240:rate=30:duration=8",
            "-f", "lavfi", "-i", "sine=frequency=440:duration=8",
            "-map", "0:v", "-map", "1:v", "-map", "2:a",
            "-c:v", "libx264", "-preset", "ultrafast", "-pix_fmt", "yuv420p",
            "-c:a", "aac", "-metadata:s:v:1", "title=Camera", "-metadata:s:v:1", "handler_name=Camera", "-y", clip);
        run.Check(made.Code == 0, "made a clip with a camera stream");

        await OnSta(run, () => _ = EditorCameraWorkAsync(run, settings, ffmpeg, clip));
    }

    /// <summary>
    /// The gapless sound checks, with two test tones.
    /// </summary>
    static async Task GaplessAsync(Run run)
    {
        var settings = TestSettings(run);
        var ffmpeg = Ffmpeg.Locate(settings);

        var a = Tone("", 440);
        var b = Tone("", 660);

        await OnSta(run, () => _ = GaplessWorkAsync(run, settings, ffmpeg, a, b));
    }

    /// <summary>
    /// Makes a test clip and checks the editor with it.
    /// </summary>
    static async Task EditorUiAsync(Run run)
    {
        var settings = TestSettings(run);
        var ffmpeg = Ffmpeg.Locate(settings);
        var clip = Path.Combine(run.Folder, "clip.mp4");
        if ((await CaptureAsync(ffmpeg, "-v", "error", "-f", "lavfi", "-i", "testsrc2=size=1280x720:rate=30:duration=8",
            "-f", "lavfi", "-i", "sine=frequency=440:duration=8", "-c:v", "libx264", "-preset", "ultrafast",
            "-pix_fmt", "yuv420p", "-c:a", "aac", "-y", clip)).Code != 0) { run.Fail("couldn't make the test clip"); return; }

        await OnSta(run, () => _ = EditorWorkAsync(run, settings, ffmpeg, clip));
    }

    /// <summary>
    /// Drags on the editor itself - the tools that make a shape, the select tool that moves and resizes
    /// one, the Text tool that places a caption, the Zoom tool - then plays, to see the blur box on the
    /// live picture, and trims the clip to see the items stay on their moment.
    /// </summary>
    static async Task EditorGesturesAsync(Run run, EditorView view)
    {
        var size = view.FrameSize;
        var project = view.Project;
        view.SeekTo(2.0);
        await Task.Delay(300);

        var steps = view.UndoSteps;
        await Drag("rect", (0.1, 0.1), (0.3, 0.3));
        var box = project.Overlays.LastOrDefault();
        run.Check(box is { Kind: "rect" } && Math.Abs(box.X - 0.2) < 0.01 && Math.Abs(box.W - 0.2) < 0.01 && box.Start == 2,
            $"the Box tool draws a box where dragged, starting at the playhead ({box?.Kind} at {box?.X:0.00}, {box?.W:0.00} wide, from {box?.Start:0.0} s)");
        run.Check(view.UndoSteps == steps + 1, $"a finished gesture is one undo step ({view.UndoSteps - steps})");

        // Two strokes in a row are one drawing.
        await Drag("pen", (0.5, 0.5), (0.6, 0.55));
        await Drag("pen", (0.5, 0.6), (0.6, 0.65));
        var pen = project.Overlays.LastOrDefault();
        run.Check(pen is { Kind: "pen", Strokes.Count: 2 } && project.Overlays.Count(o => o.Kind == "pen") == 1,
            $"two pen strokes in a row are one drawing ({pen?.Strokes.Count} strokes)");

        await Drag("arrow", (0.7, 0.2), (0.9, 0.4));
        var arrow = project.Overlays.LastOrDefault();
        run.Check(arrow is { Kind: "arrow" } && Math.Abs(arrow.X2 - 0.9) < 0.01 && Math.Abs(arrow.Y2 - 0.4) < 0.01,
            "the Arrow tool draws from the press to the release");

        // The select tool: dragging the box moves it, dragging a corner resizes it.
        await Drag("select", (0.2, 0.2), (0.25, 0.3));
        run.Check(Math.Abs(box.X - 0.25) < 0.01 && Math.Abs(box.Y - 0.3) < 0.01, $"dragging an item moves it ({box.X:0.000}, {box.Y:0.000})");
        await Drag("select", (0.35, 0.4), (0.45, 0.5));
        run.Check(Math.Abs(box.W - 0.3) < 0.015 && Math.Abs(box.H - 0.3) < 0.015, $"dragging a corner resizes it ({box.W:0.000} × {box.H:0.000})");

        // Text goes where the pointer is.
        view.UseTool("text");
        view.PointerDown(ClientAt(0.5, 0.85), 1);
        await Task.Delay(50);
        var text = project.Overlays.LastOrDefault();
        run.Check(text is { Kind: "text" }, "the Text tool adds text where clicked");

        await Drag("blur", (0.6, 0.6), (0.8, 0.8));
        var blur = project.Overlays.LastOrDefault();
        run.Check(blur is { Kind: "blur" }, "the Blur tool draws a blur box");

        // Zoom is the shape of a box and the meaning of a point: the scale falls out of the size of the
        // box against the frame, and where it lands is where it was dragged.
        await Drag("zoom", (0.6, 0.3), (0.9333, 0.6333));
        var zoom = project.Segments[0].Zooms.LastOrDefault();
        run.Check(zoom is not null && Math.Abs(zoom.Scale - 3.0) < 0.1 && zoom.X > 0.85,
            $"dragging a box with the Zoom tool zooms into it ({zoom?.Scale:0.00}× centred at {zoom?.X:0.00}, {zoom?.Y:0.00})");

        view.SeekTo(2.5);
        view.PlayNow();
        await Task.Delay(700);
        var liveBlurs = view.LiveBlurs;

        view.PauseNow();
        run.Check(liveBlurs == 1, $"while playing, the blur box blurs the live picture ({liveBlurs} live blur)");

        // Trimming moves the item by exactly what was cut off the front of the clip.
        var start = box.Start;
        project.Segments[0].In = 1.0;
        project.Reanchor();
        run.Check(Math.Abs(box.Start - (start - 1.0)) < 0.01, $"items stay on their moment after a trim ({start:0.0} s → {box.Start:0.0} s)");
    }

    /// <summary>
    /// Makes a test screenshot and checks the picture editor with it.
    /// </summary>
    static async Task PictureEditAsync(Run run)
    {
        var settings = TestSettings(run);
        var ffmpeg = Ffmpeg.Locate(settings);
        var shot = Path.Combine(run.Folder, "Screenshot.png");
        if ((await CaptureAsync(ffmpeg, "-v", "error", "-f", "lavfi", "-i", "testsrc2=size=1280x720:rate=1",
            "-frames:v", "1", "-pix_fmt", "rgb24", "-y", shot)).Code != 0) { run.Fail("couldn't make the test screenshot"); return; }

        await OnSta(run, () => _ = PictureWorkAsync(run, settings, shot));
    }

    /// <summary>
    /// A grey picture whose top strip carries the frame number, read from the wall clock, as 12 bits of
    /// 40 pixels each - so any two recordings of it can be lined up frame by frame.
    /// </summary>
    static string ClockPattern(int fps) =>
        $"color=c=gray:s=640x360:r={fps},settb=1/1000000,setpts=RTCTIME,format=gray,"
        + $"geq=lum='if(lt(Y,40)*lt(X,480),255*mod(floor(floor(T*{fps})/pow(2,floor(X/40))),2),128)',format=yuv420p,setpts=N/{fps}/TB";

    /// <summary>
    /// Reads the 12-bit frame number of <see cref="ClockPattern"/> back out of an RGB frame of any size.
    /// </summary>
    static long ReadClock(byte[] rgb, int w, int h)
    {
        long value = 0;
        var row = (int)(20.0 / 360 * h);
        for (var bit = 0; bit < 12; bit++)
        {
            var x = (int)((bit * 40 + 20) / 640.0 * w);
            var index = (row * w + x) * 3;
            if (index + 2 < rgb.Length && rgb[index + 1] > 128) value |= 1L << bit;
        }
        return value;
    }

    /// <summary>
    /// When the first and the second video stream of a clip start, in seconds.
    /// </summary>
    static async Task<(double Game, double Camera)> ProbeVideoStartsAsync(string ffmpeg, string clip)
    {
        var ffprobe = Path.Combine(Path.GetDirectoryName(ffmpeg)!, "ffprobe.exe");
        var game = await StreamStartAsync(ffprobe, clip, "v:0");
        var camera = await StreamStartAsync(ffprobe, clip, "v:1");
        return (game, camera);
    }

    /// <summary>
    /// Records the screen and a camera, both showing the clock pattern, and checks that a saved clip carries
    /// the camera in step with the screen, that a trim keeps it, and that a camera that is missing says why
    /// and records again once it is back.
    /// </summary>
    static async Task CameraAsync(Run run)
    {
        TestRig.Enable(ClockPattern(30), null);
        try
        {
            var settings = TestSettings(run);
            settings.Fps = 30;
            settings.Normalize();
            var ffmpeg = Ffmpeg.Locate(settings);
            using var camera = new CameraRecorder(ffmpeg,
                () => ["-re", "-readrate_initial_burst", "0", "-f", "lavfi", "-i", ClockPattern(30)],
                settings.KeepSeconds, run.Log);

            string clip;
            (DateTime Game, DateTime Camera, double Offset, double Delay)? sync;
            using (var recorder = new ReplayRecorder(settings, ffmpeg, run.Log, CaptureTarget.Monitor(0), null))
            {
                await recorder.StartAsync();
                camera.Start();
                recorder.Camera = camera;
                var watch = Stopwatch.StartNew();
                while (!camera.IsOn && watch.Elapsed < TimeSpan.FromSeconds(15)) await Task.Delay(100);
                run.Check(camera.IsOn, $"the camera records on its own ({watch.Elapsed.TotalSeconds:0.0} s to start)");
                await Task.Delay(TimeSpan.FromSeconds(20));
                clip = await recorder.SaveClipAsync(8, null, 0, null, false);
                sync = recorder.LastCameraSync;
                await recorder.StopAsync();
            }
            await camera.StopAsync();
            run.Check(await CameraRecorder.HasCameraAsync(ffmpeg, clip), "the saved clip carries the camera as a second stream titled Camera");

            // Both streams show the same clock, so the difference of their readings is the offset in frames.
            var diffs = new List<long>();
            foreach (var at in new[] { 3.0, 4.5, 6.0 })
            {
                var (game, cam) = await ClocksAtAsync(ffmpeg, clip, at);
                diffs.Add(((game - cam) % 4096 + 4096 + 2048) % 4096 - 2048);
            }
            run.Log("game − camera, in frames: " + string.Join(", ", diffs));
            if (sync is { } s)
            {
                var starts = await ProbeVideoStartsAsync(ffmpeg, clip);
                var gameFirst = (await ClocksAtAsync(ffmpeg, clip, starts.Game + 0.001)).Item1;
                var cameraFirst = (await ClocksAtAsync(ffmpeg, clip, starts.Camera + 0.001)).Item2;
                var gameLag = ((FrameNumberAt(s.Game) - gameFirst) % 4096 + 4096) % 4096;
                var cameraLag = ((FrameNumberAt(s.Camera) - cameraFirst) % 4096 + 4096) % 4096;
                run.Log($"game first frame at {starts.Game:0.000} s, arrived {gameLag} frames after it was made; camera first frame at {starts.Camera:0.000} s, arrived {cameraLag} frames after; offset {s.Offset:0.000} s, delay {s.Delay:0.000} s");
            }
            run.Check(diffs.All(d => Math.Abs(d) <= 2), "the camera is in sync with the game (within 2 frames: " + string.Join(", ", diffs) + ")");

            var trimmed = Path.Combine(run.Folder, "trimmed.mp4");
            var problem = await ClipTrim.SaveAsync(ffmpeg, clip, trimmed, 1.0, 5.0);
            run.Check(problem is null && await CameraRecorder.HasCameraAsync(ffmpeg, trimmed),
                "a trim keeps the camera" + (problem is not null ? ": " + problem : ""));

            var plain = Path.Combine(run.Folder, "plain.mp4");
            await CaptureAsync(ffmpeg, "-v", "error", "-i", clip, "-map", "0:v:0", "-map", "0:a?", "-c", "copy", "-y", plain);
            var plainTrimmed = Path.Combine(run.Folder, "plain-trimmed.mp4");
            run.Check(await ClipTrim.SaveAsync(ffmpeg, plain, plainTrimmed, 1.0, 5.0) is null, "a trim of a clip without a camera still works");

            // A camera that isn't there at first, and then is.
            var present = false;
            using var flaky = new CameraRecorder(ffmpeg, () => FlakyCameraInput(present), settings.KeepSeconds, run.Log);
            flaky.Start();
            var wait = Stopwatch.StartNew();
            while (flaky.Problem is null && wait.Elapsed < TimeSpan.FromSeconds(15)) await Task.Delay(100);
            run.Check(!flaky.IsOn && flaky.Problem is not null, "a missing camera says why: \"" + flaky.Problem + "\"");
            present = true;
            wait.Restart();
            while (!flaky.IsOn && wait.Elapsed < TimeSpan.FromSeconds(15)) await Task.Delay(100);
            run.Check(flaky.IsOn, $"when the camera is back it records again ({wait.Elapsed.TotalSeconds:0.0} s)");
            await flaky.StopAsync();
        }
        finally
        {
            TestRig.Enable(null, null);
        }
    }
}
