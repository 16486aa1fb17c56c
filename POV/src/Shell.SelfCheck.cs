using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using POV.Playback;

namespace POV;

/// <summary>
/// A stand-in for a person with a mouse: raises the editor's real events on it and reads back
/// what the screen and the picture on disk show.
/// </summary>
public static partial class SelfCheck
{
    /// <summary>
    /// Runs the recorder on the first monitor for the given number of seconds under a test source
    /// and returns every line it logged.
    /// </summary>
    static async Task<List<string>?> DropCaptureAsync(Run run, string source, int seconds)
    {
        TestRig.Enable(source, null);
        var s = TestSettings(run);
        s.Normalize();
        var ff = Ffmpeg.Locate(s);
        var lines = new List<string>();
        // The recorder may log from other threads, so every add and the final copy take the same
        // lock.
        void Log(string line) { lock (lines) lines.Add(line); run.Log(line); }
        // Disposal runs even if starting or stopping throws.
        using var recorder = new ReplayRecorder(s, ff, Log, CaptureTarget.Monitor(0));
        await recorder.StartAsync();
        await Task.Delay(TimeSpan.FromSeconds(seconds));
        await recorder.StopAsync();
        lock (lines) return lines.ToList();
    }

    sealed record Probe(double Duration, List<Stream> Streams);

    /// <summary>
    /// Placing -ss before -i seeks the input. Exactly one frame comes back on stdout as packed RGB,
    /// three bytes per pixel.
    /// </summary>
    static async Task<byte[]> FrameAsync(string ffmpeg, string file, double t) =>
        (await CaptureAsync(ffmpeg, "-v", "error", "-ss", t.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture),
            "-i", file, "-frames:v", "1", "-f", "rawvideo", "-pix_fmt", "rgb24", "-")).Item2;

    /// <summary>
    /// The whole editor, shown and played at once. The camera plays live in its own box while the
    /// edit plays, and steps aside for the exact still when it is paused.
    /// </summary>
    static void EditorUnderLoad(string clip, Settings settings, string ffmpeg, Run run)
    {
        // Closing the window must not end the application before the finally block runs. Shutdown
        // there is what lets app.Run return.
        var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        app.ThemeMode = ThemeMode.Dark;
        app.Resources.MergedDictionaries.Add(
            new ResourceDictionary { Source = new Uri("pack://application:,,,/POV;component/Theme.xaml") });
        app.Startup += async (_, _) =>
        {
            try
            {
                var project = new EditProject
                {
                    Montage = true,
                    Title = "Camera",
                    Segments = { new EditSegment { Path = clip, In = 0, Out = 8, Duration = 8 } },
                };
                project.Camera.Shape = "round";
                project.Camera.OffsetMs = 300;
                var view = EditorView.ForProject(project, () => settings, ffmpeg,
                    () => { }, () => { });
                // Left = -4000 keeps the window off every screen. It is still shown, so layout,
                // ActualWidth and rendering all work.
                var window = new Window
                {
                    Width = 1500, Height = 950, Left = -4000, Top = 0,
                    ShowActivated = false, ShowInTaskbar = false, WindowStyle = WindowStyle.None,
                    Content = view,
                };
                window.Show();
                var watch = Stopwatch.StartNew();
                while (!view.Ready && watch.Elapsed < TimeSpan.FromSeconds(30)) await Task.Delay(100);
                await Task.Delay(2000);

                view.PlayNow();
                await Task.Delay(2500);
                var live = view.LiveCamera;
                var box = view.CameraRect;
                run.Check(live.Visibility == Visibility.Visible && live.Presented > 10,
                    $"the camera plays live while the edit plays ({live.Presented} pictures, {live.DecoderInfo})");
                run.Check(box != null
                          && System.Math.Abs(Canvas.GetLeft(live) - box.Value.X) < 1
                          && System.Math.Abs(live.Width - box.Value.Width) < 1,
                    $"it sits in the camera's box ({box})");
                run.Check(live.Clip is EllipseGeometry, $"round when the camera is round");

                // The camera is set 300 ms behind, so 0.15 s of slack accepts anything from 150 to
                // 450 ms.
                var offset = view.MainPlayer.Position.TotalSeconds - live.Position.TotalSeconds;
                run.Check(System.Math.Abs(offset - 0.3) < 0.15,
                    $"300 ms behind the game, like the export ({offset * 1000:0} ms)");
                var stage = (FrameworkElement)live.Parent!;
                // At 96 DPI one device-independent unit is one pixel, so the camera box's
                // coordinates can index the bitmap directly.
                var snapshot = new RenderTargetBitmap((int)stage.ActualWidth, (int)stage.ActualHeight,
                    96, 96, PixelFormats.Pbgra32);
                snapshot.Render(stage);
                var pixel = new byte[4];
                // Pbgra32 stores each pixel as blue, green, red, alpha. A 1×1 rectangle at the
                // box's centre with a stride of 4 fills exactly these four bytes, so pixel[2] is
                // red.
                snapshot.CopyPixels(new System.Windows.Int32Rect(
                    (int)(box.Value.X + box.Value.Width / 2), (int)(box.Value.Y + box.Value.Height / 2), 1, 1),
                    pixel, 4, 0);
                run.Check(pixel[2] > 180 && pixel[1] < 80 && pixel[0] < 80,
                    $"the box shows the camera's red (B{pixel[0]} G{pixel[1]} R{pixel[2]})");

                view.PauseNow();
                // This gives the pause time to take effect before visibility is read.
                await Task.Delay(300);
                run.Check(live.Visibility != Visibility.Visible,
                    "paused, the live camera steps aside for the exact still");

                window.Close();
            }
            catch (Exception ex) { run.Fail("crashed: " + ex); }
            finally { app.Shutdown(); }
        };
        app.Run();
    }

    static string MakeClip(Run run, string ffmpeg, string name, int hz)
    {
        var path = Path.Combine(run.Folder, name);
        CaptureAsync(ffmpeg, "-v", "error",
            "-f", "lavfi", "-i", "testsrc2=size=1280x720:rate=30:duration=6",
            "-f", "lavfi", "-i", $"sine=frequency={hz}:duration=6",
            "-c:v", "libx264", "-preset", "ultrafast", "-g", "60", "-pix_fmt", "yuv420p", "-c:a", "aac",
            "-y", path).GetAwaiter().GetResult();
        return path;
    }

    static void EditorIntegration(string a, string b, Settings settings, string ffmpeg, Run run)
    {
        var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        app.ThemeMode = ThemeMode.Dark;
        app.Resources.MergedDictionaries.Add(
            new ResourceDictionary { Source = new Uri("pack://application:,,,/POV;component/Theme.xaml") });
        app.Startup += async (_, _) =>
        {
            try
            {
                var project = new EditProject
                {
                    Montage = true, Title = "Gapless",
                    Segments =
                    {
                        new EditSegment { Path = a, In = 0, Out = 2, Duration = 6 },
                        new EditSegment { Path = b, In = 1, Out = 3, Duration = 6 },
                        new EditSegment { Path = a, In = 3.5, Out = 5.5, Duration = 6 },
                    },
                };
                // How it would play for somebody right now, unless this is overridden.
                ClipPlayer.Decode = Environment.GetEnvironmentVariable("POV_TEST_DECODE") ?? "auto";
                var view = EditorView.ForProject(project, () => settings, ffmpeg,
                    () => { }, () => { });
                var window = new Window
                {
                    Width = 1500, Height = 950, Left = -4000, Top = 0,
                    ShowActivated = false, ShowInTaskbar = false, WindowStyle = WindowStyle.None,
                    Content = view,
                };
                window.Show();
                var watch = Stopwatch.StartNew();
                while (!view.Ready && watch.Elapsed < TimeSpan.FromSeconds(30))
                    await Task.Delay(100);
                run.Check(view.Ready, "the editor opens");
                await Task.Delay(3000);

                // The private field holds whichever player is live. A new reference appearing in
                // it is how a cut's swap is detected.
                var field = typeof(EditorView)
                    .GetField("player", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!;
                var current = (ClipPlayer)field.GetValue(view)!;
                view.PlayNow();
                int swaps = 0, presented = current.Presented;
                double lastPicture = 0, worst = 0;
                var landed = new List<double>();
                watch.Restart();
                await Task.Delay(400); // wait for the first picture before counting a stall
                lastPicture = watch.Elapsed.TotalMilliseconds;
                // The three two-second parts make six seconds of edit with cuts at 2 s and 4 s.
                // Polling to 5.6 s covers both cuts but stops before the end.
                while (watch.Elapsed < TimeSpan.FromSeconds(5.6))
                {
                    var now = (ClipPlayer)field.GetValue(view)!;
                    if (!ReferenceEquals(now, current))
                    {
                        swaps++;
                        current = now;
                        // Restarting the count from the new player keeps its earlier pictures from
                        // passing for a fresh one at the moment of the swap.
                        presented = now.Presented;
                        landed.Add(now.Position.TotalSeconds);
                    }
                    if (now.Presented != presented) { presented = now.Presented; lastPicture = watch.Elapsed.TotalMilliseconds; }
                    // Polling every 15 ms means this gap is measured to within roughly one poll.
                    worst = Math.Max(worst, watch.Elapsed.TotalMilliseconds - lastPicture);
                    await Task.Delay(15);
                }
                run.Check(swaps == 2, $"both cuts swapped to the part already waiting ({swaps} of 2)");
                // The parts after the two cuts start at In = 1 and In = 3.5. A swap that landed
                // within 0.1 s of those means the waiting player was already parked at its start.
                run.Check(landed.Count == 2 && Math.Abs(landed[0] - 1) < 0.1 && Math.Abs(landed[1] - 3.5) < 0.1,
                    "each part took over already at its start (" +
                    string.Join(", ", landed.Select(t => $"{t:0.00} s")) + "; wanted 1.00 s and 3.50 s)");
                run.Log($"longest wait for a new picture: {worst:0} ms");
                view.PauseNow();
                window.Close();
            }
            catch (Exception ex) { run.Fail("crashed: " + ex); }
            finally { app.Shutdown(); }
        };
        app.Run();
    }

    /// <summary>
    /// Opens the editor on a clip, runs the pointer gestures over it, shows the look tab and draws
    /// the whole editor to editor.png in the run's folder.
    /// </summary>
    static void EditorOverlay(string clip, Settings settings, string ffmpeg, Run run)
    {
        var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        app.ThemeMode = ThemeMode.Dark;
        app.Resources.MergedDictionaries.Add(
            new ResourceDictionary { Source = new Uri("pack://application:,,,/POV;component/Theme.xaml") });
        app.Startup += async (_, _) =>
        {
            try
            {
                // Registered before the view is built so the editor can find the renderer.
                OverlayRenderer.Register();
                var project = new EditProject
                {
                    Montage = true,
                    Title = "Overlay test",
                    Segments = { new EditSegment { Path = clip, In = 0, Out = 8, Duration = 8 } },
                };
                var view = EditorView.ForProject(project, () => settings, ffmpeg,
                    () => { }, () => { });
                var window = new Window
                {
                    Width = 1500, Height = 950, Left = -4000, Top = 0,
                    ShowActivated = false, ShowInTaskbar = false, WindowStyle = WindowStyle.None,
                    Content = view,
                };
                window.Show();
                var watch = Stopwatch.StartNew();
                while (!view.Ready && watch.Elapsed < TimeSpan.FromSeconds(30))
                    await Task.Delay(100);
                run.Check(view.Ready, $"the editor opens ({watch.Elapsed.TotalSeconds:0.0} s)");
                await EditorGesturesAsync(run, view);
                view.ShowTab("look");
                // Gives the look tab time to load and draw before the picture is taken.
                await Task.Delay(4000);

                var path = Path.Combine(run.Folder, "editor.png");
                var picture = new RenderTargetBitmap((int)view.ActualWidth, (int)view.ActualHeight,
                    96, 96, PixelFormats.Pbgra32);
                picture.Render(view);
                // The stream is closed before its path is logged.
                using (var file = File.Create(path))
                {
                    var encoder = new PngBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create(picture));
                    encoder.Save(file);
                }
                run.Log("drawn to " + path);
                window.Close();
            }
            catch (Exception ex) { run.Fail("crashed: " + ex); }
            finally { app.Shutdown(); }
        };
        app.Run();
    }

#if false // EditorGesturesAsync stands in SelfCheck.Editor.cs too; that copy is the one built
    /// <summary>
    /// Drives the timeline as a pointer would: each drag step picks a tool, presses, moves there in
    /// five steps and lets go.
    /// </summary>
    static async Task EditorGesturesAsync(Run run, EditorView view)
    {
        var size = view.TimelineSize;
        // Gesture points are fractions of the timeline, so (0.5, 0.25) on a 1000×200 timeline is
        // (500, 50).
        Point At(double x, double y) => new(x * size.Width, y * size.Height);
        async Task DragStep(string tool, (double X, double Y) a, (double X, double Y) b)
        {
            view.UseTool(tool);
            // Moves and release follow only when the press is taken. A refused press leaves no
            // half-finished drag.
            if (view.PointerDown(At(a.X, a.Y), 1))
            {
                for (int i = 1; i <= 5; i++)
                    view.PointerMove(At(a.X + (b.X - a.X) * i / 5, a.Y + (b.Y - a.Y) * i / 5));
                view.PointerUp(At(b.X, b.Y));
            }
            // A short pause lets the editor settle between drags.
            await Task.Delay(50);
        }
    }
#endif
}
