using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using POV.Playback;

namespace POV;

public static partial class SelfCheck
{
    // Writes the line to the console AND keeps it for the report — so the
    // console and the report can't drift apart.
    private static Action<string> ConsoleAndReport(StringBuilder report) => line =>
    {
        Console.WriteLine(line);
        report.AppendLine(line);
    };

    // Keeps the line for a later look and logs it like any other.
    private static Action<string> Collecting(Run run, List<string> lines) => line =>
    {
        lines.Add(line);
        run.Log(line);
    };

    // When the first packet of a stream is stamped, or -1 if ffprobe says
    // nothing usable.
    private static async Task<double> FirstPacketTime(string ffprobe, string clip, string stream)
    {
        // "%+#1" makes ffprobe read just one packet from the start, so this stays quick on long
        // clips.
        var output = (await CaptureAsync(ffprobe,
            ["-v", "error", "-select_streams", stream, "-show_entries", "packet=pts_time", "-read_intervals", "%+#1", "-of", "csv=p=0", clip])).Item2;
        // ffprobe prints one value per line, with a trailing comma after it. Only the first line
        // counts. Empty or unparsable output gives -1, never an exception.
        return double.TryParse(Encoding.UTF8.GetString(output).Trim().Split('\n')[0].Trim().TrimEnd(','),
            NumberStyles.Float, CultureInfo.InvariantCulture, out var time) ? time : -1;
    }

    // The clocks burned into the first and the second video stream at the
    // same moment.
    private static async Task<(long, long)> ReadClocks(string ffmpeg, string file, double t)
    {
        // Invariant culture keeps a dot as the decimal mark, which ffmpeg needs. Three decimals
        // round 1.23456 to "1.235".
        var at = t.ToString("0.###", CultureInfo.InvariantCulture);
        // Putting "-ss" before "-i" seeks the input, so both streams are read at the same
        // requested time.
        var first = (await CaptureAsync(ffmpeg,
            ["-v", "error", "-ss", at, "-i", file, "-map", "0:v:0", "-frames:v", "1", "-f", "rawvideo", "-pix_fmt", "rgb24", "-s", "640x360", "-"])).Item2;
        var second = (await CaptureAsync(ffmpeg,
            ["-v", "error", "-ss", at, "-i", file, "-map", "0:v:1", "-frames:v", "1", "-f", "rawvideo", "-pix_fmt", "rgb24", "-s", "640x360", "-"])).Item2;
        // The size passed to ReadClock has to match the "-s" both grabs ask for: 640×360 rgb24 is
        // 691200 bytes.
        return (ReadClock(first, 640, 360), ReadClock(second, 640, 360));
    }

    // A camera that runs a clock in real time, or one that isn't there.
    private static List<string> TestCameraInput(bool present) => present
        ? ["-re", "-readrate_initial_burst", "0", "-f", "lavfi", "-i", ClockPattern(30)]
        : ["-f", "dshow", "-i", "video=POV Test Camera That Isn't There"];

    /// <summary>
    /// This always grabs the frame at one second in. The result is w×h×3 bytes, or empty if ffmpeg
    /// failed.
    /// </summary>
    private static async Task<byte[]> FrameAt(string ffmpeg, string file, int w, int h) =>
        (await CaptureAsync(ffmpeg,
            ["-v", "error", "-ss", "1", "-i", file, "-frames:v", "1", "-f", "rawvideo", "-pix_fmt", "rgb24", "-s", $"{w}x{h}", "-"])).Item2;

    // Exports the first four seconds of the clip with whatever the caller
    // sets on the project; null when the export failed.
    private static async Task<string?> ExportEdit(Run run, string ffmpeg, string clip, string name, Action<EditProject> set)
    {
        var project = new EditProject { Segments = { new EditSegment { Path = clip, In = 0, Out = 4, Duration = 4 } } };
        set(project);
        var output = Path.Combine(run.Folder, name);
        var result = await EditRender.ExportAsync(ffmpeg, project, output, (_, _) => { }, CancellationToken.None);
        // A failure is logged here, so callers only need to handle the null.
        if (!result.Ok) run.Fail(name + " didn't export: " + result.Message);
        return result.Ok ? output : null;
    }

    // The camera in a montage sits in a corner; dragging it in the editor
    // moves it to the other one.
    private static void DragCamera(Run run, string ffmpeg, string clip, Settings settings)
    {
        // The window closing doesn't end the app. Only the Shutdown in finally ends app.Run, so
        // that finally must stay.
        var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        app.Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri("pack://application:,,,/POV;component/Theme.xaml") });
        app.Startup += async (_, _) =>
        {
            try
            {
                OverlayRenderer.Register();

                var project = new EditProject
                {
                    Montage = true,
                    Segments = { new EditSegment { Path = clip, In = 0, Out = 4, Duration = 4 } },
                    Camera = new EditCamera { X = 1, Y = 1, Size = 0.25 }
                };
                var view = EditorView.ForProject(project, () => settings, ffmpeg, () => { }, () => { });
                var window = new Window
                {
                    Width = 1500, Height = 950, Left = -4000, Top = 0,
                    ShowActivated = false, ShowInTaskbar = false,
                    WindowStyle = WindowStyle.None, Content = view
                };
                window.Show();

                // This waits at most 20 s. After that the checks run anyway and report what they
                // find.
                var watch = Stopwatch.StartNew();
                while (!view.Ready && watch.Elapsed < TimeSpan.FromSeconds(20)) await Task.Delay(100);

                var camera = view.CameraRect;
                run.Check(camera.HasValue, "the editor shows where the camera is");
                if (camera is { } rect)
                {
                    var middle = new Point(rect.X + rect.Width / 2, rect.Y + rect.Height / 2);
                    view.UseTool("select");
                    // The drag only happens if the pointer grabbed the camera. A missed grab still
                    // reaches the check below and fails it.
                    if (view.PointerDown(middle, 1))
                    {
                        // The pointer moves a whole frame up and left, well past the edge. The
                        // camera starts at the bottom-right (1, 1), and the check expects it to
                        // end in the top-left corner.
                        view.PointerMove(new Point(middle.X - view.FrameSize.Width, middle.Y - view.FrameSize.Height));
                        view.PointerUp(new Point(middle.X - view.FrameSize.Width, middle.Y - view.FrameSize.Height));
                    }
                    run.Check(view.Project.Camera.X < 0.01 && view.Project.Camera.Y < 0.01,
                        $"dragging the camera moves it (now at {view.Project.Camera.X:0.00}, {view.Project.Camera.Y:0.00})");
                }

                window.Close();
            }
            catch (Exception e) { run.Fail("crashed: " + e); }
            finally { app.Shutdown(); }
        };
        app.Run();
    }

    // A quiet sine: ten seconds at 1 kHz, three at any other pitch.
    private static string MakeTone(Run run, string ffmpeg, int hz)
    {
        var tone = Path.Combine(run.Folder, $"tone{hz}.wav");
        // This blocks until the file is written. "-y" overwrites a tone left from an earlier run.
        CaptureAsync(ffmpeg,
            ["-v", "error", "-f", "lavfi", "-i", $"sine=frequency={hz}:duration={(hz == 1000 ? 10 : 3)}:sample_rate=48000",
             "-af", "volume=0.15", "-y", tone]).GetAwaiter().GetResult();
        return tone;
    }

    // Keeps the first channel of each float frame that arrives.
    private static EventHandler<WaveInEventArgs> FirstChannelInto(List<float> samples, int channels) => (_, e) =>
    {
        // The capture calls this on its own thread while the test reads the list, so both sides
        // lock it.
        lock (samples)
        {
            // Each frame is 4 bytes × channels of 32-bit float, and the sample at i is the first
            // channel. Stereo buffer of 3840 bytes: 480 samples. A partial trailing frame is
            // dropped.
            for (var i = 0; i + 4 * channels <= e.BytesRecorded; i += 4 * channels)
                samples.Add(BitConverter.ToSingle(e.Buffer, i));
        }
    };

    // The same, for a capture whose channel count is read as it records.
    private static EventHandler<WaveInEventArgs> FirstChannelOf(WasapiCapture control, List<float> all) => (_, e) =>
    {
        // The format is read for every buffer, so a channel count that changes while recording is
        // still followed.
        var channels = control.WaveFormat.Channels;
        lock (all)
        {
            for (var i = 0; i + 4 * channels <= e.BytesRecorded; i += 4 * channels)
                all.Add(BitConverter.ToSingle(e.Buffer, i));
        }
    };

    // A still image is a clip, so — like any clip — you can draw on it,
    // cover something with blur and tidy the edges with crop, without
    // touching the file you picked: the edited picture goes beside it.
    private static void EditScreenshot(Run run, string ffmpeg, string shot, Settings settings)
    {
        var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        app.Startup += async (_, _) =>
        {
            try
            {
                OverlayRenderer.Register();

                var item = new ClipEntry(new FileInfo(shot), "Test", ClipKind.Screenshot);
                var view = EditorView.ForClip(item, () => settings, ffmpeg, () => { }, () => { });
                var window = new Window
                {
                    Width = 1500, Height = 950, Left = -4000, Top = 0,
                    ShowActivated = false, ShowInTaskbar = false,
                    WindowStyle = WindowStyle.None, Content = view
                };
                window.Show();

                var wait = Stopwatch.StartNew();
                while ((!view.Ready || view.FrameSize.Width < 10) && wait.Elapsed < TimeSpan.FromSeconds(20)) await Task.Delay(100);
                run.Check(view.Ready && view.FrameSize.Width > 10, "the screenshot opens in the editor");

                // Draw on it the way the editor draws, cover something, and
                // then cut the picture down to size.
                var size = view.FrameSize;
                void Drag(string tool, double x0, double y0, double x1, double y1)
                {
                    view.UseTool(tool);
                    view.PointerDown(new Point(x0 * size.Width, y0 * size.Height), 1);
                    view.PointerMove(new Point(x1 * size.Width, y1 * size.Height));
                    view.PointerUp(new Point(x1 * size.Width, y1 * size.Height));
                }

                // Coordinates are fractions of the frame. The rect covers 0.30–0.40 and the blur
                // 0.55–0.70.
                Drag("rect", 0.30, 0.30, 0.40, 0.40);
                Drag("blur", 0.55, 0.55, 0.70, 0.70);
                Drag("crop", 0.25, 0.25, 0.75, 0.75);

                var project = view.Project;
                // The crop is not an overlay, so two items means the rect and the blur. A crop
                // from 0.25 to 0.75 is 0.5 wide.
                run.Check(project.Overlays.Count == 2 && project.CropW > 0.49 && project.CropW < 0.51,
                    $"drawing and cropping work on a screenshot ({project.Overlays.Count} items, " +
                    $"crop {project.CropW:0.00} wide)");

                // "Save a copy" writes the finished picture beside the
                // original — and leaves the original alone.
                await view.SaveCopy();
                var copy = Directory.GetFiles(run.Folder, "Screenshot (edit)*.png").FirstOrDefault();
                run.Check(copy != null, "Save a copy writes the edited picture" + (copy == null ? ": " + view.SaveStatus : ""));
                if (copy != null)
                {
                    var info = await EditRender.ProbeAsync(ffmpeg, copy);
                    // This assumes a 1280×720 screenshot. A 0.5 × 0.5 crop gives a 640×360 copy.
                    var expectedW = (int)Math.Round(project.CropW * 1280);
                    var expectedH = (int)Math.Round(project.CropH * 720);
                    run.Check(info != null && info.Width == expectedW && info.Height == expectedH,
                        $"the copy is the crop's size ({info?.Width}×{info?.Height}, crop {expectedW}×{expectedH})");

                    // One drawing and one blur went on it, and the copy is
                    // the same size as the crop: so the corner of the copy
                    // holds exactly what that same corner of the original
                    // crop holds when there's nothing drawn and nothing
                    // blurred there — and where the blur is, the pixels at
                    // the same spot are changed. That pins the edits
                    // themselves, not just the output's dimensions.
                    var fromX = (int)Math.Round(project.CropX * 1280);
                    // With CropX/CropY at 0.25, the offset is (320, 180). Copy pixel (10, 120) is
                    // original pixel (330, 300).
                    var fromY = (int)Math.Round(project.CropY * 720);
                    // The 100×100 patch at (330, 300) lies below the rect (which ends at y 288)
                    // and left of the blur (which starts at x 704). Moving the shapes must keep it
                    // clear of both.
                    var source = (await CaptureAsync(ffmpeg,
                        ["-v", "error", "-i", shot, "-vf", $"crop=100:100:{fromX + 10}:{fromY + 120}", "-f", "rawvideo", "-pix_fmt", "rgb24", "-"])).Item2;
                    var edited = (await CaptureAsync(ffmpeg,
                        ["-v", "error", "-i", copy, "-vf", "crop=100:100:10:120", "-f", "rawvideo", "-pix_fmt", "rgb24", "-"])).Item2;
                    // The length check stops two empty reads from comparing equal. A full patch is
                    // 30000 bytes.
                    run.Check(source.Length > 0 && source.AsSpan().SequenceEqual(edited),
                        $"untouched pixels come back exactly the same ({source.Length} bytes compared)");

                    // This area in the original (x 729–879, y 410–510) lies mostly inside the blur
                    // (x 704–896, y 396–504).
                    var untouched = (await CaptureAsync(ffmpeg,
                        ["-v", "error", "-i", shot, "-vf", "crop=150:100:729:410", "-f", "rawvideo", "-pix_fmt", "rgb24", "-"])).Item2;
                    // The same spot in the copy is shifted by the crop offset: (729 − 320, 410 −
                    // 180) = (409, 230).
                    var blurred = (await CaptureAsync(ffmpeg,
                        ["-v", "error", "-i", copy, "-vf", $"crop=150:100:{729 - fromX}:{410 - fromY}", "-f", "rawvideo", "-pix_fmt", "rgb24", "-"])).Item2;
                    // An empty read of the original fails this check instead of counting as
                    // changed.
                    run.Check(untouched.Length > 0 && !untouched.AsSpan().SequenceEqual(blurred),
                        "the blurred area is changed");
                }

                window.Close();
            }
            catch (Exception e) { run.Fail("crashed: " + e); }
            finally { app.Shutdown(); }
        };
        app.Run();
    }

    private static void ViewerSoundPicker(Run run, string ffmpeg, string clip)
    {
        var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        app.ThemeMode = ThemeMode.Dark;
        app.Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri("pack://application:,,,/POV;component/Theme.xaml") });
        app.Startup += async (_, _) =>
        {
            try
            {
                var item = new ClipEntry(new FileInfo(clip), "Apex Legends", ClipKind.Clip) { Seconds = 4 };
                var view = new ClipViewer(item, new ClipEntry?[] { item }, ffmpeg,
                    () => { }, _ => { }, _ => false);
                var window = new Window
                {
                    Width = 1600, Height = 1000, Left = -4000, Top = 0,
                    ShowActivated = false, ShowInTaskbar = false,
                    WindowStyle = WindowStyle.None, Content = view
                };
                window.Show();

                // A fixed wait gives the viewer time to load the clip and build the picker. There
                // is no ready flag to poll here.
                await Task.Delay(2500);

                // One track on a clip of its own is the mix, and a picture
                // to play: what this session gave us is two — the program's
                // and the microphone's — so the mix menu is the two of them
                // addressed by what they are, never "Track 2".
                var combo = Descendants(view).OfType<ComboBox>().FirstOrDefault(b => b.Name == "TrackBox");
                var items = combo?.Items.OfType<ComboBoxItem>().Select(i => i.Content as string).ToList() ?? new List<string?>();
                // Visibility is read from the picker's parent, which is what gets shown or hidden.
                var shown = combo != null && ((FrameworkElement)combo.Parent).Visibility == Visibility.Visible;
                run.Check(shown && items.SequenceEqual(new[] { Loc.T("viewer.track.mix"), Loc.T("viewer.track.game"), Loc.T("viewer.track.mic") }) && combo!.SelectedIndex == 0,
                    $"the Sound picker shows the mix first, then each track by name ({string.Join(", ", items!)})");

                // Picking one track listens to that track only. Game is
                // track 1.
                combo!.SelectedIndex = 1;
                // This gives the selection time to reach the player before its gains are read.
                await Task.Delay(300);
                // If there is no player, First throws. The catch below reports that as a crash.
                var player = Descendants(view).OfType<POV.Playback.ClipPlayer>().First();
                // This reads a private field by name. If the field is renamed, gains is null and
                // the check fails rather than crashes.
                var gains = typeof(POV.Playback.ClipPlayer).GetField("gains",
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)?.GetValue(player) as float[];
                // Gains are indexed by track: mix 0, game 1, mic 2. Picking Game should leave only
                // index 1 at full volume.
                run.Check(gains != null && gains.Length == 3 && gains[0] == 0f && gains[1] == 1f && gains[2] == 0f,
                    $"picking Game plays only that track (gains {string.Join(", ", gains ?? [])})");

                view.Stop();
                window.Close();
            }
            catch (Exception e) { run.Fail("crashed: " + e); }
            finally { app.Shutdown(); }
        };
        app.Run();
    }
}
