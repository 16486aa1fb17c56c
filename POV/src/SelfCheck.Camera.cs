/*
 * Runs self-checks that build short test videos with ffmpeg from generated colour and tone
 * sources, then push them through the app's camera, share and viewer code and report each result
 * through run.Check or run.Fail. Camera checks read single pixels from decoded frames: green marks
 * the camera picture and red marks the game. Viewer and settings checks host a real view in its
 * own Application, placed off screen, wait fixed delays, then walk the visual tree for the labels
 * shown. Each Application is shut down in a finally block, so the Run call that started it returns
 * even after a failure.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Media;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace POV;

public static partial class SelfCheck
{
    /// <summary>
    /// The camera on a clip made the way the recorder makes one: stored in the file, with its own
    /// stream. It's checked where it's drawn; exported on its own, burned in, and shared.
    /// </summary>
    static async Task CameraCompositeAsync(Run run)
    {
        // Input 0 is a red 1280×720 game, input 1 a tone, and input 2 a green 640×360 camera. The
        // second video stream loses its default disposition and is titled Camera, which is the
        // shape the probe below has to recognise.
        var settings = TestSettings(run);
        var ffmpeg = Ffmpeg.Locate(settings);
        var clip = Path.Combine(run.Folder, "with camera.mp4");
        var made = await CaptureAsync(ffmpeg,
        [
            "-v", "error", "-f", "lavfi", "-i", "color=red:s=1280x720:r=30:d=4",
            "-f", "lavfi", "-i", "sine=frequency=440:duration=4",
            "-f", "lavfi", "-i", "color=0x00FF00:s=640x360:r=30:d=4",
            "-map", "0:v", "-map", "1:a", "-map", "2:v",
            "-c:v", "libx264", "-preset", "ultrafast", "-pix_fmt", "yuv420p", "-c:a", "aac",
            "-disposition:v:1", "0", "-metadata:s:v:1", "title=Camera", "-metadata:s:v:1", "handler_name=Camera",
            "-y", clip
        ]);
        // Every later step reads this clip, so without it the rest of the check is skipped.
        if (made.Code != 0) { run.Fail("couldn't make the test clip"); return; }
        var info = await EditRender.ProbeAsync(ffmpeg, clip);
        // The camera source is 640×360, so its aspect is 1.78, the same as 16/9 within the 0.01
        // tolerance.
        run.Check(info is { HasCamera: true } && Math.Abs(info.CameraAspect - 16.0 / 9) < 0.01,
            $"the clip's camera is found ({info?.CameraAspect:0.00})");

        // Each export starts from a fresh project for the same clip, so one layout can't leak into
        // the next. The change is applied before rendering, and a null render returns whatever
        // Fail gives back instead of a path, so later blocks only run on a real file.
        async Task<string?> Export(string name, Action<EditProject> change)
        {
            var project = Sessions.NewClipProject(ffmpeg, clip);
            change(project);
            var file = Path.Combine(run.Folder, name);
            var rendered = await EditRender.RenderAsync(ffmpeg, project, file);
            return rendered == null ? Fail(run, name, rendered) : file;
        }
        Task<byte[]> Frame(string file, int w, int h) => FrameAt(ffmpeg!, file, w, h);

        // Round: the circle at the bottom right, green inside it and the game's red around it.
        var round = await Export("round.mp4", p =>
            p.Camera = new EditCamera { Shape = "round", X = 1, Y = 1, Size = 0.25 });
        if (round != null)
        {
            // The rectangle is the bounding box of the bottom-right circle. Its centre lies inside
            // the circle, but a point 6 pixels in from its top-left corner lies outside the curve.
            // A round mask therefore shows green at the centre and red at that corner, while a
            // square box would show green at both.
            var rect = ((int X, int Y, int W, int H))CameraMath.Corner(1280, 720, 16.0 / 9, 1, 1, 0.25, true);
            var rgb = await Frame(round, 1280, 720);
            var center = At(rgb, 1280, rect.X + rect.W / 2, rect.Y + rect.H / 2);
            var corner = At(rgb, 1280, rect.X + 6, rect.Y + 6);
            run.Check(Green(center) && Red(corner) && Red(At(rgb, 1280, 100, 100)),
                $"a round camera: inside the circle {center}, its box's corner {corner}");
            var cam = await ProbeAsync(ffmpeg, round);
            // Exactly one video stream means the camera was drawn into the picture and the raw
            // camera track was not carried along.
            run.Check(cam.Streams.Count(s => s.Type == "video") == 1, "the export has no raw camera stream");
        }

        // Square: the same corner, filling it.
        var square = await Export("square.mp4", p =>
            p.Camera = new EditCamera { Shape = "square", X = 0, Y = 0, Size = 0.25 });
        if (square != null)
        {
            var rgb = await Frame(square, 1280, 720);
            // A square at X=0, Y=0 covers the top-left corner, so pixel (6,6) is camera while
            // (400,300) lies outside a quarter-size box and stays game.
            run.Check(Green(At(rgb, 1280, 6, 6)) && Red(At(rgb, 1280, 400, 300)),
                $"a square camera fills its corner ({At(rgb, 1280, 6, 6)})");
        }

        // Camera on top: the two stacked, split where the project says.
        var top = await Export("top.mp4", p =>
        {
            p.Aspect = 9.0 / 16; p.Fill = "camera"; p.Camera = new EditCamera { Split = 0.35 };
        });
        if (top != null)
        {
            // The output size is read back instead of assumed, because the 9:16 frame size is
            // picked by the renderer. With no probe, w and h are 0 and the check fails on w > 0.
            var info2 = await EditRender.ProbeAsync(ffmpeg, top);
            var w = info2?.Width ?? 0; var h = info2?.Height ?? 0;
            var rgb = await Frame(top, w, h);
            // Rows at 15% and 70% of the height sit on either side of the 0.35 split. For a
            // 1080×1920 output they are rows 288 and 1344, and the split falls at row 672.
            run.Check(w > 0 && Math.Abs((double)w / h - 9.0 / 16) < 0.01
                && Green(At(rgb, w, w / 2, (int)(h * 0.15)))
                && Red(At(rgb, w, w / 2, (int)(h * 0.7))),
                $"camera on top: a {w}×{h} video, camera above ({At(rgb, w, w / 2, (int)(h * 0.15))}), game below ({At(rgb, w, w / 2, (int)(h * 0.7))})");
        }

        // Share: the camera goes into the shared file, sound and all, without the raw stream.
        CameraShare.Layout = () => (new EditCamera { Shape = "square", X = 1, Y = 0, Size = 0.3 }, false);
        var shared = await CameraShare.SafeAsync(ffmpeg, clip);
        // A different path shows that a new file was written, and the absence of a camera stream
        // shows the raw track was dropped.
        run.Check(shared != clip && !await CameraRecorder.HasCameraAsync(ffmpeg, shared),
            "a clip is shared without its camera stream");
        var framed = await Frame(shared, 1280, 720);
        run.Check(Green(At(framed, 1280, 1270, 10)) && Red(At(framed, 1280, 100, 600)),
            "the shared copy has the camera in the picture");
        var plain = Path.Combine(run.Folder, "no camera.mp4");
        // Only the first video and the audio are mapped and copied, so this file has no camera
        // stream. SafeAsync is then expected to hand back the very same path.
        await CaptureAsync(ffmpeg, ["-v", "error", "-i", clip, "-map", "0:v:0", "-map", "0:a",
            "-c", "copy", "-y", plain]);
        run.Check(await CameraShare.SafeAsync(ffmpeg, plain) == plain, "a clip without a camera is shared as it is");

        // As its own video: the camera, not in another clip's game.
        var (camFile, why) = await CameraClips.ExportCameraAsync(ffmpeg, clip);
        var cv = camFile != null ? await EditRender.ProbeAsync(ffmpeg, camFile) : null;
        // The camera source was 640 wide with no sound of its own. A width of 640 and no audio
        // show that the camera stream was exported, not the game.
        run.Check(cv is { Width: 640, HasAudio: false },
            $"the camera exports on its own ({cv?.Width}×{cv?.Height}{(why != null ? ", " + why : "")})");

        // Burning in: the stream is drawn over the game, the sound kept, the stream gone.
        var burned = Path.Combine(run.Folder, "burned.mp4");
        // BurnInAsync works on the path it is given, so it runs on a copy and the original clip
        // stays intact for the work passed to OnSta at the end.
        File.Copy(clip, burned, overwrite: true);
        var s = TestSettings(run);
        // These settings place a quarter-size square at the top left, so (6,6) must be green and
        // (600,400) red after burning in.
        s.CameraShape = "square"; s.CameraX = 0; s.CameraY = 0; s.CameraSize = 0.25;
        var burnProblem = await CameraClips.BurnInAsync(ffmpeg, burned, s, null);
        var framed2 = await Frame(burned, 1280, 720);
        var kept = await ProbeAsync(ffmpeg, burned);
        // One video and one audio stream remain: the camera is merged into the picture and the
        // sound survives. Any problem text is appended to the message.
        run.Check(burnProblem == null && Green(At(framed2, 1280, 6, 6))
            && Red(At(framed2, 1280, 600, 400))
            && kept.Streams.Count(x => x.Type == "video") == 1
            && kept.Streams.Count(x => x.Type == "audio") == 1,
            "burning in puts the camera in the picture, keeps the sound, drops the raw camera"
            + (burnProblem != null ? ": " + burnProblem : ""));

        await OnSta(run, () => _ = CameraCompositeWorkAsync(run, settings, ffmpeg, clip));
    }

    /// <summary>
    /// A clip with three sound tracks shows each of them, by name, in the viewer's track list.
    /// </summary>
    static async Task ViewerTracksAsync(Run run)
    {
        var settings = TestSettings(run);
        var ffmpeg = Ffmpeg.Locate(settings);
        // The clip is written into the settings' clips folder because SessionFolder scans that
        // folder to find it.
        Directory.CreateDirectory(settings.ClipsFolder);
        var clip = Path.Combine(settings.ClipsFolder, "Tracks.mp4");
        var made = (await ThreeTrackClipAsync(ffmpeg, clip)).Code;
        run.Check(made == 0, "made a clip with three sound tracks");

        await OnSta(run, () =>
        {
            var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
            app.ThemeMode = ThemeMode.Dark;
            app.Resources.MergedDictionaries.Add(new ResourceDictionary
            { Source = new Uri("pack://application:,,,/POV;component/Theme.xaml") });
            app.Startup += async (_, _) =>
            {
                try
                {
                    var folder = new SessionFolder(settings.ClipsFolder);
                    folder.Scan();
                    // The entry is looked up by file name among the scanned entries.
                    var entry = folder.Entries.FirstOrDefault(e => Path.GetFileName(e.FilePath) == "Tracks.mp4")!;
                    // The three callbacks passed to the viewer do nothing or return false, so the
                    // viewer runs without a host around it.
                    var viewer = new ClipViewer(entry, new EntryList<ClipEntry>(entry), ffmpeg,
                        () => { }, _ => { }, _ => false);
                    var window = new Window
                    {
                        Width = 1600, Height = 1000, Left = -4000, Top = 0,
                        ShowActivated = false, ShowInTaskbar = false, WindowStyle = WindowStyle.None,
                        Content = viewer
                    };
                    window.Show();
                    await Task.Delay(2500);
                    viewer.OpenTracks();
                    await Task.Delay(1500);
                    // The track list is found as the StackPanel holding a child whose automation
                    // name is the combined fader's.
                    var list = Descendants(viewer).OfType<StackPanel>()
                        .FirstOrDefault(p => p.Children.OfType<FrameworkElement>().Any(c =>
                            AutomationProperties.GetName(c) == "Fader for Game and Microphone"));
                    // Each row's label is its first TextBlock with text in it.
                    var names = list?.Children.OfType<Grid>()
                        .Select(row => row.Children.OfType<TextBlock>().First(t => !string.IsNullOrEmpty(t.Text)).Text)
                        .ToList();
                    // Before the shared copy exists, the list shows the combined track and a
                    // converting row instead of the file's own three tracks.
                    run.Check(names is ["Game and Microphone", "Converting for sharing…"],
                        $"the converted file opens with Adjust volume and its tracks ({string.Join(", ", names ?? [])})");

                    // Waits in 250 ms steps, up to 360 tries, which is about 90 seconds, for
                    // SharePrep to report the copy ready. After that the check goes on either way.
                    for (var tries = 0; !SharePrep.IsReady(clip, 0, 150_000) && tries < 360; tries++)
                        await Task.Delay(250);
                    // The list is refreshed, then found again from the tree, because the rows
                    // change once the shared copy is ready.
                    await viewer.Tracks!.RefreshAsync();
                    // If the first search found no list, names stays null and the pattern check
                    // below fails.
                    names = list == null ? null : Descendants(viewer).OfType<StackPanel>()
                        .FirstOrDefault(p => p.Children.OfType<Grid>().Count() > 1) is { } now
                            ? now.Children.OfType<Grid>()
                                .Select(row => row.Children.OfType<TextBlock>().First(t => !string.IsNullOrEmpty(t.Text)).Text)
                                .ToList() : null;
                    // The shared copy is expected to carry the three track names written by
                    // ThreeTrackClipAsync, in their original order.
                    run.Check(names is ["Mix", "Game", "Microphone"],
                        $"the shared file gets tracks Discord and Twitter can keep ({string.Join(", ", names ?? [])})");
                    viewer.Stop();
                    window.Close();
                }
                catch (Exception ex) { run.Fail($"crashed: {ex}"); }
                finally { app.Shutdown(); }
            };
            app.Run();
        });
    }

    /// <summary>A four-second clip with the mix, the game and the mic as its three named sound tracks.</summary>
    static Task<(int Code, byte[] Output)> ThreeTrackClipAsync(string? ffmpeg, string clip) => CaptureAsync(ffmpeg,
        [
            "-v", "error", "-f", "lavfi", "-i", "testsrc2=size=640x360:rate=30:duration=4",
            "-f", "lavfi", "-i", "sine=frequency=440:duration=4",
            "-f", "lavfi", "-i", "sine=frequency=660:duration=4",
            "-f", "lavfi", "-i", "sine=frequency=880:duration=4",
            "-map", "0:v", "-map", "1:a", "-map", "2:a", "-map", "3:a",
            "-c:v", "libx264", "-preset", "ultrafast", "-pix_fmt", "yuv420p", "-c:a", "aac",
            "-metadata:s:a:0", "handler_name=Mix", "-metadata:s:a:1", "handler_name=Game",
            "-metadata:s:a:2", "handler_name=Microphone",
            "-y", clip
        ]);

    /// <summary>
    /// A four-second clip with the mix, the game and the mic as its sound tracks, in the viewer. The
    /// viewer shows in an Application of its own, so this runs apart from <see cref="ViewerTracksAsync"/>.
    /// </summary>
    static async Task ViewerSoundAsync(Run run)
    {
        var settings = TestSettings(run);
        var ffmpeg = Ffmpeg.Locate(settings);
        var clip = Path.Combine(run.Folder, "sound.mp4");
        var made = await ThreeTrackClipAsync(ffmpeg, clip);
        if (made.Code != 0) { run.Fail("couldn't make the test clip"); return; }

        // The clip lives in the run folder, not the clips folder, because this check does not scan
        // for it.
        await OnSta(run, () => _ = ViewerSoundWorkAsync(run, ffmpeg, clip));
    }

    /// <summary>
    /// A clip over the limit is shared under 10 MB by keeping its end, and a copy that's already
    /// made is reused.
    /// </summary>
    static async Task ShareAsync(Run run)
    {
        var settings = TestSettings(run);
        var ffmpeg = Ffmpeg.Locate(settings);
        Directory.CreateDirectory(settings.ClipsFolder);
        var clip = Path.Combine(settings.ClipsFolder, "Long clip.mp4");
        // At 6 Mb/s, 75 seconds of video is about 56 MB before the audio, so the clip cannot fit
        // 10 MB whole and has to be cut.
        var made = (await CaptureAsync(ffmpeg,
        [
            "-v", "error", "-f", "lavfi", "-i", "testsrc2=size=1280x720:rate=30:duration=75",
            "-f", "lavfi", "-i", "sine=frequency=440:duration=75",
            "-c:v", "libx264", "-preset", "ultrafast", "-b:v", "6M", "-pix_fmt", "yuv420p",
            "-c:a", "aac", "-y", clip
        ])).Code;
        var hevc = Path.Combine(settings.ClipsFolder, "Hevc clip.mp4");
        // The hvc1 tag marks the HEVC stream in the MP4, which gives the later check an HEVC
        // source to turn into H.264.
        var made2 = (await CaptureAsync(ffmpeg,
        [
            "-v", "error", "-f", "lavfi", "-i", "testsrc2=size=1280x720:rate=30:duration=4",
            "-f", "lavfi", "-i", "sine=duration=4",
            "-c:v", "libx265", "-preset", "ultrafast", "-pix_fmt", "yuv420p", "-tag:v", "hvc1",
            "-c:a", "aac", "-y", hevc
        ])).Code;
        if (made != 0 || made2 != 0) { run.Fail("couldn't make the test clips"); return; }

        // Fit returns the kept range and whether a cut was needed. The check below expects a cut,
        // and the output's duration must be within half a second of to − from.
        var (from, to, cut) = Share.Fit(0, 75, ShareTarget.Discord, 10_000_000);
        var watch = Stopwatch.StartNew();
        var small = await SharePrep.PrepareAsync(ffmpeg, settings,
            new SharePrep.Request(clip, from, to, false, 0.5, "crop", 10_000_000));
        var probe = await EditRender.ProbeAsync(ffmpeg, small);
        var size = new FileInfo(small).Length;
        // Size is checked against the same 10 000 000 byte limit that was passed in the request.
        run.Check(cut && size <= 10_000_000 && probe != null && Math.Abs(probe.Duration - (to - from)) < 0.5,
            $"a long clip fits 10 MB by keeping its end ({size / 1e6:0.0} MB, {probe?.Duration:0.0} s of 75 s, {watch.Elapsed.TotalSeconds:0} s to make)");
        run.Check(Path.GetDirectoryName(small)!.EndsWith(Path.Combine("clips", "Shared"))
                  && Path.GetFileName(small).Contains("10 MB"),
            "it's kept in the Shared folder, named for what it is: " + Path.GetFileName(small));

        // The stopwatch is restarted so that only the second, identical request is timed.
        watch.Restart();
        var again = await SharePrep.PrepareAsync(ffmpeg, settings,
            new SharePrep.Request(clip, from, to, false, 0.5, "crop", 10_000_000));
        // The same path, returned in under 5 seconds, shows the earlier file was reused instead of
        // encoded again.
        run.Check(again == small && watch.Elapsed < TimeSpan.FromSeconds(5),
            $"the same share reuses the copy ({watch.Elapsed.TotalSeconds:0.0} s)");

        var vertical = await SharePrep.PrepareAsync(ffmpeg, settings,
            new SharePrep.Request(clip, 70, 75, true, 0.2, "blur", long.MaxValue));
        var v = await EditRender.ProbeAsync(ffmpeg, vertical);
        run.Check(v != null && v.Width == 1080 && v.Height == 1920,
            $"a 9:16 copy is 1080×1920 ({v?.Width}×{v?.Height})");

        var copied = await SharePrep.PrepareAsync(ffmpeg, settings,
            new SharePrep.Request(hevc, 0, 4, false, 0.5, "crop", long.MaxValue));
        // The returned path differs from the source and its codec probes as h264, so the HEVC clip
        // was re-encoded.
        run.Check(copied != hevc && await WindowsCodecs.ProbeAsync(ffmpeg, copied) == "h264",
            "an HEVC clip is shared as H.264");

        var shortClip = Path.Combine(settings.ClipsFolder, "Short clip.mp4");
        // A 3-second stream copy of the long clip gives a file well under the limit.
        await CaptureAsync(ffmpeg, ["-v", "error", "-i", clip, "-t", "3", "-c", "copy", "-y", shortClip]);
        // A request that already fits returns the source path unchanged.
        run.Check(await SharePrep.PrepareAsync(ffmpeg, settings,
            new SharePrep.Request(shortClip, 0, 3, false, 0.5, "crop", 10_000_000)) == shortClip,
            "a clip that already fits is shared as it is");

        // The viewer's Share tab lists every place a clip can go, and a picture of it is kept.
        await OnSta(run, () =>
        {
            var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
            app.ThemeMode = ThemeMode.Dark;
            app.Resources.MergedDictionaries.Add(new ResourceDictionary
            { Source = new Uri("pack://application:,,,/POV;component/Theme.xaml") });
            app.Startup += async (_, _) =>
            {
                try
                {
                    // The entry is built directly with a duration of 75 seconds instead of being
                    // found by a folder scan.
                    var entry = new ClipEntry(new FileInfo(clip), "Apex Legends", ClipKind.Clip) { Seconds = 75 };
                    var viewer = new ClipViewer(entry, new EntryList<ClipEntry>(entry), ffmpeg,
                        () => { }, _ => { }, _ => false);
                    var window = new Window
                    {
                        Width = 1600, Height = 1000, Left = -4000, Top = 0,
                        ShowActivated = false, ShowInTaskbar = false, WindowStyle = WindowStyle.None,
                        Content = viewer
                    };
                    window.Show();
                    await Task.Delay(2500);
                    viewer.ShowShare();
                    await Task.Delay(1500);
                    var names = Descendants(viewer).OfType<ContentControl>()
                        .Select(c => c.Content as string).Where(t => t != null).ToList();
                    // All six destination labels have to appear among the ContentControls' string
                    // contents. Their order and any extra labels are not checked.
                    run.Check(new[] { "Discord file", "povshare link", "X", "TikTok", "Instagram", "YouTube Shorts" }
                        .All(names.Contains), "the Share tab lists every place");

                    var frame = Path.Combine(run.Folder, "share-tab.png");
                    // The bitmap is sized from the viewer's laid-out size at 96 DPI, so each pixel
                    // matches one device-independent unit.
                    var bitmap = new RenderTargetBitmap((int)viewer.ActualWidth, (int)viewer.ActualHeight,
                        96, 96, PixelFormats.Pbgra32);
                    bitmap.Render(viewer);
                    using (var stream = File.Create(frame))
                    {
                        var encoder = new PngBitmapEncoder();
                        encoder.Frames.Add(BitmapFrame.Create(bitmap)); encoder.Save(stream);
                    }
                    viewer.Stop();
                    window.Close();
                }
                catch (Exception ex) { run.Fail($"crashed: {ex}"); }
                finally { app.Shutdown(); }
            };
            app.Run();
        });

        await OnSta(run, () =>
        {
            // The user's clipboard outlives the check.
            var text = Clipboard.ContainsText() ? Clipboard.GetText() : null;
            try
            {
                // Reuses the under-10 MB copy made at the start of the method.
                var onClipboard = FileShareOut.CopyFile(small);
                var drop = Clipboard.GetFileDropList();
                // The shell stores Preferred DropEffect as a 4-byte integer, where 1 means copy.
                // The value is -1 when the format is absent or is not a MemoryStream.
                var effect = Clipboard.GetData("Preferred DropEffect") is MemoryStream m
                    ? BitConverter.ToInt32(m.ToArray(), 0) : -1;
                run.Check(onClipboard && drop.Count == 1 && drop[0] == small && effect == 1,
                    $"the clipboard holds the file, marked as a copy (effect {effect})");
            }
            finally { FileShareOut.CopyText(text ?? " "); }
        });
    }
/// <summary>
    /// Every page of settings in every language and the two test languages: a string missing from
    /// a file leaves the layout fixed on the old names or on the key, and what fits fits only by
    /// luck. Qps-ploc is the translators' own tool here — every string becomes the same word in
    /// brackets, accented and stretched, so what didn't change is still English on every page, and
    /// what's cut is wherever that word belongs.
    /// </summary>
    static async Task LanguagesAsync(Run run)
    {
        await OnSta(run, () =>
        {
            var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
            app.ThemeMode = ThemeMode.Dark;
            app.Resources.MergedDictionaries.Add(new ResourceDictionary
            { Source = new Uri("pack://application:,,,/POV;component/Theme.xaml") });
            app.Startup += async (_, _) =>
            {
                try
                {
                    // The hook is installed once, before any language is applied.
                    LocUi.Hook();
                    // Every listed language is run, then the two test languages "qps" and
                    // "qps-mirror".
                    foreach (var language in Loc.Languages.Append("qps").Append("qps-mirror"))
                    {
                        // The language is applied to the app's resources before the view is
                        // created, so the new view is built with the new strings.
                        Loc.Use(language);
                        Loc.ApplyTo(app.Resources);
                        // A fresh settings object per language, with the camera turned on, keeps
                        // earlier pages from changing later ones.
                        var settings = TestSettings(run);
                        settings.CameraEnabled = true;
                        var view = new SettingsView(() => settings, () => null, _ => { });
                        var window = new Window
                        {
                            Width = 1400, Height = 1500, Left = -4000, Top = 0,
                            ShowActivated = false, ShowInTaskbar = false, WindowStyle = WindowStyle.None,
                            Content = view
                        };
                        window.Show();
                        var drawn = 0;
                        var english = new List<string>();
                        // The tab buttons are the section names every language shares; the pages
                        // they point at are what's being checked.
                        var sections = SettingsView.Sections.SelectMany(g => g.Sections).ToArray();
                        foreach (var section in sections)
                        {
                            // Each section is reset and given 400 ms to draw before its text is
                            // read.
                            view.Reset(section);
                            await Task.Delay(400);
                            // Only lines longer than 12 characters count, so short labels and
                            // numbers don't decide whether a page drew.
                            var lines = Descendants(view).OfType<TextBlock>().Select(t => t.Text)
                                .Where(t => t.Length > 12).ToList();
                            // A page counts as drawn when it shows at least one such line, and the
                            // check below needs every section to qualify.
                            if (lines.Count > 0) drawn++;
                            // In the test languages, a line still counts as English when it has no
                            // bracket, more than 8 letters, no path or colon characters, and is
                            // not one of the voice clipper's display phrases.
                            if (language.StartsWith("qps")) english.AddRange(lines.Where(t =>
                                !VoiceClipper.DisplayPhrases.Contains(t) && !t.Contains('[')
                                && t.Count(char.IsLetter) > 8
                                && !t.Contains('\\') && !t.Contains(':') && !t.Contains('/')));
                            // Each page is saved as language-section.png, with spaces in the
                            // section name turned into hyphens.
                            var frame = Path.Combine(run.Folder, language + "-" + section.Replace(' ', '-') + ".png");
                            var bitmap = new RenderTargetBitmap((int)view.ActualWidth, (int)view.ActualHeight,
                                96, 96, PixelFormats.Pbgra32);
                            // For right-to-left languages the view is drawn through a brush with
                            // the matrix (-1,0,0,1,width,0), which maps x to width − x. The image
                            // is then mirrored to match how the page reads.
                            if (Loc.RightToLeft)
                            {
                                var drawing = new DrawingVisual();
                                using (var dc = drawing.RenderOpen())
                                {
                                    dc.PushTransform(new MatrixTransform(-1, 0, 0, 1, view.ActualWidth, 0));
                                    dc.DrawRectangle(new VisualBrush(view), null,
                                        new Rect(0, 0, view.ActualWidth, view.ActualHeight));
                                }
                                bitmap.Render(drawing);
                            }
                            else bitmap.Render(view);
                            // The stream is disposed at the end of each loop pass, so every PNG is
                            // closed before the next page is drawn.
                            using var stream = File.Create(frame);
                            var encoder = new PngBitmapEncoder();
                            encoder.Frames.Add(BitmapFrame.Create(bitmap)); encoder.Save(stream);
                        }
                        var shown = Descendants(view).OfType<RadioButton>().Select(r => r.Content as string)
                            .Where(t => t != null).ToList();
                        // English passes as it is. Any other language passes when fewer than all
                        // four of these English section names are still shown.
                        var names = language == "en" || shown.Count(t =>
                            t is "Audio" or "Quality" or "Startup" or "Themes") < 4;
                        // The message names how many pages drew and shows the first four section
                        // labels.
                        run.Check(drawn == sections.Length && names,
                            $"{language}: {drawn} of {sections.Length} pages draw{(language != "en" ? ", section names translated" : "")} ({string.Join(", ", shown.Take(4))})");
                        // Up to eight distinct lines still in English are listed when the check
                        // fails.
                        if (language.StartsWith("qps")) run.Check(english.Count == 0,
                            language + ": no unwrapped English on these pages"
                            + (english.Count > 0 ? ": " + string.Join(" | ", english.Distinct().Take(8)) : ""));
                        window.Close();
                    }
                }
                catch (Exception ex) { run.Fail($"crashed: {ex}"); }
                finally { Loc.Use("en"); app.Shutdown(); }
            };
            app.Run();
        });
    }
}
