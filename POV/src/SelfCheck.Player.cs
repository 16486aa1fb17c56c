using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using POV.Playback;

namespace POV;

/// <summary>
/// Checks the program end to end from inside itself: the player, the settings pages and the
/// overlays, each result logged to a folder of its own.
/// </summary>
public static partial class SelfCheck
{
    private static async Task PlayerAsync(Run run)
    {
        var ffmpeg = Ffmpeg.Locate(TestSettings(run));
        if (ffmpeg is null) { run.Fail("ffmpeg not found next to POV.exe"); return; }
        if (!Native.Load(run.Log)) { run.Fail($"POV's player couldn't load: {Native.Reason}"); return; }
        foreach (var (codec, args) in new[] {
            ("h264", new[] { "-c:v", "libx264", "-preset", "ultrafast" }),
            ("hevc", new[] { "-c:v", "libx265", "-preset", "ultrafast", "-tag:v", "hvc1",
                             "-x265-params", "log-level=error" }),
            ("av1", new[] { "-c:v", "libsvtav1", "-preset", "12" })})
        {
            var clip = Path.Combine(run.Folder, codec + ".mp4");
            var arguments = new List<string> {
                "-v", "error",
                "-f", "lavfi", "-i", "testsrc2=size=1280x720:rate=60:duration=6," +
                                     "drawbox=c=white:t=fill:enable='lt(mod(t,1),1/60)'",
                "-f", "lavfi", "-i", "sine=frequency=1000:duration=6:sample_rate=48000," +
                                     "volume=enable='gte(mod(t,1),0.05)':volume=0",
                "-f", "lavfi", "-i", "sine=frequency=440:duration=6:sample_rate=48000",
                "-f", "lavfi", "-i", "sine=frequency=660:duration=6:sample_rate=48000",
                "-f", "lavfi", "-i", "sine=frequency=880:duration=6:sample_rate=48000",
                "-map", "0:v", "-map", "1:a", "-map", "2:a", "-map", "3:a", "-map", "4:a",
                "-pix_fmt", "yuv420p" };
            arguments.AddRange(args);
            // A keyframe every 120 frames is one every 2 s at 60 fps, so the 3.5 s seek below
            // falls between keyframes and has to decode forward from 2.0 to be exact.
            arguments.AddRange(new[] { "-g", "120", "-c:a", "aac", "-b:a", "192k", "-y", clip });
            SetSvtQuiet();
            var made = await CaptureAsync(ffmpeg, arguments);
            if (made.Code != 0) { run.Fail($"{codec}: couldn't make the test clip"); continue; }

            await PlayOneAsync(run, codec, clip, decode: "auto");
            await PlayOneAsync(run, $"{codec} on the processor", clip, decode: "cpu");
        }
    }

    /// <summary>
    /// Turns the AV1 encoder's own logging down.
    /// </summary>
    private static void SetSvtQuiet()
    {
        // This is set for the whole process and stays set for every later codec.
        Environment.SetEnvironmentVariable("SVT_LOG", "1");
    }

    /// <summary>
    /// Decodes POV's clip as one title should behave, at the rate a screen gives it, against a
    /// card that has no driver under it.
    /// </summary>
    private static async Task PlayOneAsync(Run run, string codec, string clip, string decode)
    {
        var sound = new FakeAudioOut();
        var engine = new PlayerEngine(clip, decode, sound, run.Log);
        try { await engine.Opened; }
        catch (Exception e) { run.Fail($"{codec}: didn't open ({e.Message})"); return; }
        // Four titles are the four sine inputs mapped after the video, in the order they were
        // mapped.
        run.Check(Math.Abs(engine.Duration - 6) < 0.3 && engine.Width == 1280 &&
                  engine.AudioTitles.Count == 4,
            $"{codec}: opens ({engine.Duration:0.00} s, {engine.Width}×{engine.Height}, " +
            $"{engine.AudioTitles.Count} tracks, {engine.DecoderInfo})");
        engine.SetOutputSize(320, 180);
        // Only the first title, the 1 kHz beep track, is heard.
        engine.SetGains(new float[] { 1, 0, 0, 0 });
        engine.Seek(0);
        await Task.Delay(300);         // let it fill before the clock starts

        var flashes = new List<double>();
        var shown = 0;
        var on = false;
        var sw = System.Diagnostics.Stopwatch.StartNew();
        engine.Play();
        var next = 0.0;
        // The clip is 6 s long, so 9 s leaves room for a slow run without waiting forever.
        while (!engine.Ended && sw.Elapsed.TotalSeconds < 9)
        {
            // The screen is a wall: a frame that is read five milliseconds late is about to be
            // drawn five milliseconds late, so take it at the wall and nothing else.
            while (sw.Elapsed.TotalSeconds < next) { Thread.Yield(); }
            // The deadline moves on by a fixed 1/60 rather than from the current time, so one late
            // tick doesn't push all later ticks later. About 360 ticks fit in 6 s, and the check
            // below asks for 300 frames.
            next += 1.0 / 60.0;
            var frame = engine.TakeFrame(engine.Clock);
            // No frame for this tick isn't counted as shown, and the pixel state from the last
            // frame carries over.
            if (frame is null) continue;
            shown++;
            // Corners, the middle and two more points: a test picture is near zero in several
            // of them whatever colour should be there, so a check that passes on one point can
            // pass on a corner that was never going to say anything.
            var whiteNow = true;
            foreach (var (px, py) in new[] { (0.1, 0.1), (0.9, 0.1), (0.5, 0.5), (0.1, 0.9),
                                             (0.9, 0.9), (0.3, 0.6), (0.7, 0.3) })
            {
                var x = (int)(frame.Width * px);
                var y = (int)(frame.Height * py);
                // Frames are four bytes per pixel with rows packed edge to edge, and only the
                // first three bytes are tested. At 320×180 the middle point (0.5, 0.5) is x 160, y
                // 90, so o = (90 × 320 + 160) × 4 = 115840.
                var o = (y * frame.Width + x) * 4;
                whiteNow &= frame.Pixels[o] > 235 && frame.Pixels[o + 1] > 235 && frame.Pixels[o + 2] > 235;
            }
            // Only the step from not white to white is timed, so a flash that holds over several
            // ticks counts once.
            if (whiteNow && !on) flashes.Add(sw.Elapsed.TotalSeconds);
            on = whiteNow;
            frame.Return();
        }
        var realTime = sw.Elapsed.TotalSeconds;
        var heard = sound.Heard();
        run.Check(engine.Ended && realTime > 5.5 && realTime < 7.5,
            $"{codec}: plays to the end in real time ({realTime:0.0} s)");
        run.Check(shown >= 300,
            $"{codec}: shows the pictures ({shown} shown at 60 Hz; {engine.Converted} converted, " +
            $"{engine.SkippedLate} skipped late, {engine.DroppedAtScreen} dropped at the screen)");

        // The file itself says when the sound was meant to be loudest: a beep every second.
        // The first stretch loud at 1 kHz more than half a second after the last one is its beep.
        var sent = new List<double>();
        // Windows of 480 floats are 240 stereo sample pairs, 5 ms at 48 kHz, and the even floats
        // are the left channel. A window's start time is i / 2 / 48000, so i = 96000 is 1.00 s.
        for (var i = 0; i + 480 <= heard.Length; i += 480)
        {
            var left = new float[240];
            for (var j = 0; j < 240; j++) left[j] = heard[i + j * 2];
            // The beep is loud only for the first 0.05 s of each second, so it spans about ten
            // windows. The half-second gap keeps one entry per beep, at its first loud window.
            if (Db(Goertzel(left, 48000, 1000)) > -30 &&
                (sent.Count == 0 || i / 2 / 48000.0 - sent[^1] > 0.5))
                sent.Add(i / 2 / 48000.0);
        }
        var pairs = 0;
        var worst = 0.0;
        foreach (var beep in sent)
        {
            if (flashes.Count == 0) break;
            var nearest = flashes.MinBy(f => Math.Abs(f - beep));
            if (Math.Abs(nearest - beep) > 0.5) continue;     // too far apart, not a pair
            pairs++;
            worst = Math.Max(worst, Math.Abs(nearest - beep));
        }
        // Six seconds give at most six pairs, so five allows one missed flash or beep. Any pair
        // more than 45 ms apart fails.
        run.Check(pairs >= 5 && worst < 0.045,
            $"{codec}: picture and sound in sync ({pairs} flashes, worst {worst * 1000:0} ms apart; " +
            $"{engine.SkippedLate} skipped late, {engine.DroppedAtScreen} dropped)" +
            $" [flashes {string.Join(" ", flashes.Select(f => f.ToString("0.00")))}; " +
            $"beeps {string.Join(" ", sent.Select(f => f.ToString("0.00")))}; " +
            $"heard {heard.Length / 2 / 48000.0:0.00} s]");

        // One track at a time: the second lane on its own, from 1.0.
        engine.SetGains(new float[] { 0, 1, 0, 0 });
        engine.Seek(1.0);
        var before = sound.Heard().Length;
        engine.Play();
        await Task.Delay(1200);
        engine.Pause();
        // The first 48000 floats, half a second of stereo, are skipped. At most the next half
        // second is analysed.
        var heard2 = sound.Heard()[(before + 48000)..];
        var lane = new float[Math.Min(heard2.Length / 2, 24000)];
        for (var i = 0; i < lane.Length; i++) lane[i] = heard2[i * 2];
        var solo = Db(Goertzel(lane, 48000, 440));
        var neighbour = Db(Goertzel(lane, 48000, 660));
        var beepHere = Db(Goertzel(lane, 48000, 1000));
        run.Check(solo > -30 && neighbour < solo - 40 && beepHere < solo - 40,
            $"{codec}: one track on its own ({solo:0} dB at 440 Hz, {neighbour:0} dB at 660, " +
            $"{beepHere:0} dB beep; heard {heard2.Length / 2 / 48000.0:0.00} s, loudest " +
            $"{heard2.Select(MathF.Abs).DefaultIfEmpty(0f).Max():0.000})");

        // An exact seek lands on the frame it was asked for.
        engine.Seek(3.5);
        VideoFrame? landed = null;
        for (int i = 0; i < 100 && landed is null; i++)
        {
            await Task.Delay(10);
            landed = engine.TakeFrame(engine.Clock);
        }
        // The landed frame may be off by one frame period plus a millisecond: 1/60 + 0.001 ≈
        // 0.0177 s.
        run.Check(landed is not null && Math.Abs(landed.Time - 3.5) <= 1.0 / 60.0 + 0.001,
            $"{codec}: an exact seek lands on its frame ({landed?.Time:0.000} s)");
        landed?.Return();

        // Twice the speed: three seconds of the file in about half the time.
        engine.SetSpeed(2.0);
        engine.Seek(1.0);
        await Task.Delay(200);
        var fast = System.Diagnostics.Stopwatch.StartNew();
        engine.Play();
        // Clock 1 to 4 is three seconds of the file, which at 2× should take 1.5 s; the check
        // allows 1.2 to 2.0 s. The loop gives up after 5 s.
        while (engine.Clock < 4 && fast.Elapsed.TotalSeconds < 5)
        {
            // Frames are taken and handed back while the clock runs; only the clock decides when
            // the loop ends.
            engine.TakeFrame(engine.Clock)?.Return();
            await Task.Delay(10);
        }
        engine.Pause();
        run.Check(fast.Elapsed.TotalSeconds is > 1.2 and < 2.0,
            $"{codec}: 2× speed plays 3 s in {fast.Elapsed.TotalSeconds:0.00} s");

        engine.Dispose();
        await engine.Closed.WaitAsync(TimeSpan.FromSeconds(5));
        // The rename asks whether the file is really let go: can it be moved.
        try { System.IO.File.Move(clip, clip + ".moved"); System.IO.File.Move(clip + ".moved", clip);
              run.Check(true, $"{codec}: closing frees the file"); }
        catch (System.IO.IOException e)
        { run.Fail($"{codec}: the file is still held after closing ({e.Message})"); }
    }

    /// <summary>
    /// Draws the settings section as a person sees it, and checks what should be there.
    /// </summary>
    private static async Task SettingsUiAsync(Run run)
    {
        // A window only gets children when WPF lays it out, and layout runs in its dispatcher's
        // idle queue — so the page is shown and given a moment before anything is asked.
        await OnSta(run, () =>
        {
            // With explicit shutdown, closing the page or first-run window doesn't end the
            // application. Run returns only when the finally below calls Shutdown.
            var wpf = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            wpf.ThemeMode = ThemeMode.Dark;
            wpf.Resources.MergedDictionaries.Add(new ResourceDictionary
                { Source = new Uri("pack://application:,,,/POV;component/Theme.xaml") });
            wpf.Startup += async (_, _) =>
            {
                try
                {
                    var settings = TestSettings(run);
                    settings.AudioRows = new();         // the upgrade path: built from the old fields
                    settings.Normalize();
                    // What Normalize built is replaced here; the page is drawn from the defaults
                    // plus one app row.
                    settings.AudioRows = AudioTracks.Defaults(true, true, true);
                    settings.MixerNoteShown = false;
                    settings.AudioRows.Add(new AudioRow { Kind = "app", Target = "chrome.exe", Label = "chrome" });
                    var view = new SettingsView(() => settings, () => null, _ => { });
                    // The window sits off screen and is never activated. At 2400 high, the whole
                    // page can lay out before it is drawn.
                    var page = new Window { Width = 1400, Height = 2400,
                        Left = -4000, Top = 0, ShowActivated = false, ShowInTaskbar = false,
                        WindowStyle = WindowStyle.None, Content = view };
                    page.Show();
                    view.Reset("Audio");
                    await Task.Delay(800);
                    var texts = Descendants(view).OfType<System.Windows.Controls.TextBlock>()
                        .Select(t => t.Text).ToList();
                    foreach (var expect in new[] { "Mixer", "Game", "Voice chat", "Microphone",
                                                   "Other sounds", "Music", "chrome", "Audio quality" })
                        run.Check(texts.Contains(expect), $"the page shows \"{expect}\"");
                    run.Check(texts.Any(t => t.StartsWith("New: Other sounds")), "the one-time note about Other sounds shows");
                    // The page's sections sit in a scroll viewer whose panel is capped at 960
                    // wide; it has to be there.
                    Descendants(view).OfType<System.Windows.Controls.ScrollViewer>().First(s =>
                        (s.Content as System.Windows.Controls.StackPanel)?.MaxWidth == 960);
                    // The picture is capped at the window's 2400 height.
                    var bmp = new RenderTargetBitmap((int)view.ActualWidth,
                        (int)System.Math.Min(view.ActualHeight, 2400), 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                    bmp.Render(view);
                    var path = System.IO.Path.Combine(run.Folder, "audio-settings.png");
                    using (var f = System.IO.File.Create(path))
                    {
                        var enc = new PngBitmapEncoder();
                        enc.Frames.Add(BitmapFrame.Create(bmp));
                        enc.Save(f);
                    }
                    run.Log("drawn to " + path);

                    // The Camera page, as a person sees it.
                    settings.CameraEnabled = true;          // so the Record row is enabled
                    settings.CameraShape = "round";         // so the preview is actually drawn
                    view.Reset("Camera");
                    // Give the preview time to come up.
                    await Task.Delay(4000);
                    var camTexts = Descendants(view).OfType<System.Windows.Controls.TextBlock>()
                        .Select(t => t.Text).ToList();
                    foreach (var expect in new[] { "Record the camera", "Camera", "Picture",
                                                   "Turn", "Mirror", "Sync", "Where it goes",
                                                   "Layout", "Round", "Size" })
                        run.Check(camTexts.Contains(expect), $"the Camera page shows \"{expect}\"");
                    var camBmp = new RenderTargetBitmap((int)view.ActualWidth,
                        (int)System.Math.Min(view.ActualHeight, 2400), 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                    camBmp.Render(view);

                    // The first-run pages, every one of them, each drawn off screen.
                    var first = FirstRun.ForSelfCheck(TestSettings(run));
                    first.Left = -4000; first.ShowActivated = false; first.ShowInTaskbar = false;
                    first.Show();
                    for (var i = 0; i < first.PageCount; i++)
                    {
                        first.ShowPage(i);
                        await Task.Delay(300);
                        var pageTexts = Descendants(first).OfType<System.Windows.Controls.TextBlock>()
                            .Select(t => t.Text).Where(t => t.Length > 0).ToList();
                        // Each page must have at least three non-empty texts, one of them starting
                        // with its own step number counted from 1.
                        run.Check(pageTexts.Count >= 3 && pageTexts.Any(t => t.StartsWith($"Step {i + 1} of")),
                            $"first-run page {i + 1} draws ({pageTexts.FirstOrDefault(t => t.Length > 8)})");
                        var fb = new RenderTargetBitmap((int)first.ActualWidth,
                            (int)first.ActualHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                        // The window's content is drawn rather than the window itself.
                        fb.Render((System.Windows.Media.Visual)first.Content);
                        using var f = System.IO.File.Create(
                            System.IO.Path.Combine(run.Folder, $"first-run-{i + 1}.png"));
                        var enc = new PngBitmapEncoder();
                        enc.Frames.Add(BitmapFrame.Create(fb));
                        enc.Save(f);
                    }
                    first.Close();

                    using (var f = System.IO.File.Create(System.IO.Path.Combine(run.Folder, "camera-settings.png")))
                    {
                        var enc = new PngBitmapEncoder();
                        enc.Frames.Add(BitmapFrame.Create(camBmp));
                        enc.Save(f);
                    }
                    page.Close();
                }
                catch (Exception e) { run.Fail("crashed: " + e); }
                finally { wpf.Shutdown(); }
            };
            wpf.Run();
        });
    }

    /// <summary>
    /// The visual tree isn't on WPF's tree interfaces — it has to be walked with
    /// VisualTreeHelper, and only DependencyObjects are visuals.
    /// </summary>
    private static IEnumerable<System.Windows.DependencyObject> Descendants(
        System.Windows.DependencyObject root)
    {
        // Walks depth first, each child yielded before its own children.
        int n = System.Windows.Media.VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < n; i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(root, i);
            yield return child;
            foreach (var d in Descendants(child)) yield return d;
        }
    }

    /// <summary>
    /// Overlays, end to end, through the program's own code and a real player, on two test clips.
    /// </summary>
    private static async Task OverlaysAsync(Run run)
    {
        var ffmpeg = Ffmpeg.Locate(TestSettings(run));
        var clip = Path.Combine(run.Folder, "source.mp4");
        var made = (await CaptureAsync(ffmpeg, new List<string> {
            "-v", "error", "-f", "lavfi", "-i", "testsrc2=size=1280x720:rate=30:duration=6",
            "-f", "lavfi", "-i", "sine=frequency=440:duration=6", "-c:v", "libx264",
            "-preset", "ultrafast", "-pix_fmt", "yuv420p", "-c:a", "aac", "-y", clip })).Code;
        var halves = Path.Combine(run.Folder, "halves.mp4");
        // The left half is red and the right half is blue, each 640×720, with silent stereo sound.
        var halvesMade = (await CaptureAsync(ffmpeg, new List<string> {
            "-v", "error", "-f", "lavfi", "-i", "color=red:s=640x720:r=30:d=6",
            "-f", "lavfi", "-i", "color=blue:s=640x720:r=30:d=6",
            "-f", "lavfi", "-i", "anullsrc=r=48000:cl=stereo",
            "-filter_complex", "[0][1]hstack[v]", "-map", "[v]",
            "-map", "2:a", "-t", "6", "-c:v", "libx264", "-preset", "ultrafast",
            "-pix_fmt", "yuv420p", "-c:a", "aac", "-y", halves })).Code;
        // Both clips are made before either result is looked at, and a failure in either one stops
        // the overlay run.
        if (made != 0 || halvesMade != 0) { run.Fail("couldn't make the test clips"); return; }
        await OnSta(run, () =>
        {
            var wpf = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            wpf.Resources.MergedDictionaries.Add(new ResourceDictionary
                { Source = new Uri("pack://application:,,,/POV;component/Theme.xaml") });
            wpf.Startup += async (_, _) =>
            {
                try
                {
                    OverlayRenderer.Register();
                    await OverlayStepsAsync(run, ffmpeg, clip, halves);
                }
                catch (Exception e) { run.Fail("crashed: " + e); }
                finally { wpf.Shutdown(); }
            };
            wpf.Run();
        });
    }
}
