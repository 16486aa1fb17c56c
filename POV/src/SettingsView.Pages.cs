using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Ellipse = System.Windows.Shapes.Ellipse;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace POV;

public sealed partial class SettingsView
{
    /// <summary>Live camera preview’s refresh timer, started while its page is shown.</summary>
    DispatcherTimer? cameraPreviewTimer;
    /// <summary>Positions the camera preview; held so a setting changed later can move it.</summary>
    Action? placer;

    // ========= Camera =========

    void CameraPage(StackPanel page)
    {
        // The learn-more link is turned off here, while the other pages keep the default.
        Header(page, "\uE714", Loc.T("settings.camera"),
            Loc.T("settings.your.webcam.or.phone.in.a"), learnMore: false);

        var cameraCard = Card(page, Loc.T("settings.camera"));
        Row(cameraCard, Loc.T("settings.record.the.camera"), Loc.T("settings.only.while.pov.records.the.tray"),
            Switch(draft.CameraEnabled, v => { draft.CameraEnabled = v; Render(); })); // the preview + picture both depend on it
        // The status row appears only when App.CameraLine has a value.
        if (App.CameraLine is { } state)
            Row(cameraCard, Loc.T("settings.now.2"), state);
        // With the camera off, the page stops here. There are no device rows, no preview and no
        // preview timer, and Render has already stopped the last one.
        if (!draft.CameraEnabled)
            return;

        // Which camera. Both camera rows read straight off ffmpeg, which can take a beat on a slow machine.
        var src = new ContentControl { Content = Ui.Text(Loc.T("settings.looking.for.cameras"), 13.5, "TextMuted") };
        Row(cameraCard, Loc.T("settings.camera"), Loc.T("settings.phone.camera.apps.phone.link.camo"), src);

        // One camera has a ladder of modes — 1080p, 4K, 60fps — and a different camera's
        // list means nothing, so this empties whenever the camera does.
        var mode = new ContentControl { Content = Ui.Text(Loc.T("settings.reading.the.camera.s.modes"), 13.5, "TextMuted") };
        Row(cameraCard, Loc.T("settings.picture"), Loc.T("settings.automatic.records.720p.at.30.fps"), mode);

        // The values are clockwise degrees, and only these four are offered.
        Row(cameraCard, Loc.T("settings.turn"), Loc.T("settings.for.a.phone.on.its.side"),
            Dropdown(new[]
            {
                (Loc.T("settings.not.turned"), 0), (Loc.T("settings.90.right"), 90),
                (Loc.T("settings.upside.down"), 180), (Loc.T("settings.90.left"), 270),
            }, draft.CameraRotation, v => draft.CameraRotation = v, 180, false));

        Row(cameraCard, Loc.T("settings.mirror"), Loc.T("settings.like.a.mirror.as.most.video"),
            Switch(draft.CameraMirror, v => draft.CameraMirror = v));

        // Cameras don't start where the game does; this is how we line them up.
        Row(cameraCard, Loc.T("settings.sync"), Loc.T("settings.if.your.mouth.moves.after.you"),
            SliderRow(-500, 500, draft.CameraDelayMs, v => draft.CameraDelayMs = (int)Math.Round(v / 10) * 10,
                v => v == 0 ? Loc.T("settings.in.step") : $"{v:+0;-0} ms"));

        Row(cameraCard, Loc.T("settings.put.it.into.saved.clips"), Loc.T("settings.off.the.camera.is.added.when"),
            Switch(draft.CameraBurnIn, v => draft.CameraBurnIn = v));

        // Fill both after they're in the page.
        _ = FillCamerasAsync(src, mode);

        var where = Card(page, Loc.T("settings.where.it.goes"));
        Row(where, Loc.T("settings.layout"), Loc.T("settings.in.a.corner.of.the.video"),
            Dropdown(new[] { (Loc.T("settings.in.a.corner"), "corner"), (Loc.T("settings.on.top.9.16"), "vertical") },
                draft.CameraLayout, v => draft.CameraLayout = v, 200, true));
        // These rows are picked once, when the page is built, from the layout saved in draft at
        // that moment.
        if (draft.CameraLayout == "corner")
        {
            // Changing the shape rebuilds the whole page rather than only moving the preview.
            Row(where, Loc.T("settings.round"), null,
                Switch(draft.CameraShape == "round",
                    v => { draft.CameraShape = v ? "round" : "square"; Render(); }));
            // The slider runs in percent and stores a fraction: 25 becomes 0.25. placer moves the
            // preview without rebuilding the page.
            Row(where, Loc.T("settings.size"), null,
                SliderRow(10, 50, draft.CameraSize * 100,
                    v => { draft.CameraSize = Math.Round(v / 100, 2); placer?.Invoke(); },
                    v => $"{v:0}%"));
        }
        else
        {
            // Same percent-to-fraction rule, limited to 0.20–0.50 of the height.
            Row(where, Loc.T("settings.camera.height"), null,
                SliderRow(20, 50, draft.CameraSplit * 100,
                    v => { draft.CameraSplit = Math.Round(v / 100, 2); placer?.Invoke(); },
                    v => $"{v:0}%"));
        }

        where.Children.Add(Placer());
    }

    /// <summary>A rough drawing of the output, for putting the camera where you want it.</summary>
    FrameworkElement Placer()
    {
        // The vertical layout has no corner handle. There, a drag changes the split instead of
        // moving a box.
        var vertical = draft.CameraLayout == "vertical";
        // A landscape game with the camera in a corner, or the 9:16 vertical output.
        var w = vertical ? 180 : 448d;
        // 448×252 is 16:9 and 180×320 is 9:16, so the preview keeps the output's proportions.
        var h = vertical ? 320 : 252d;

        // Focusable so the arrow keys reach the canvas after it is clicked.
        var canvas = new Canvas
        {
            Width = w, Height = h,
            Background = new SolidColorBrush(Color.FromRgb(42, 42, 48)), ClipToBounds = true, Focusable = true,
            Cursor = Cursors.Hand,
            // It's a picture of the output, so it shows the output as it's recorded — your
            // layout shouldn't swap sides because the UI language did.
            FlowDirection = FlowDirection.LeftToRight,
        };

        var game = Ui.Text(vertical
            ? Loc.T("settings.game")
            : Loc.T("settings.your.game"), 13, "TextMuted");
        canvas.Children.Add(game);

        // The live image; the colour shows until the first frame arrives.
        var camera = new Image { Stretch = Stretch.UniformToFill };
        var camBox = new Border
        {
            BorderBrush = Ui.Res("Accent"), BorderThickness = new Thickness(2),
            ClipToBounds = true, Background = new SolidColorBrush(Color.FromRgb(80, 58, 138)),
            Child = camera,
        };
        // The 12 px handle is centred on the box's bottom-right corner, which is why Place offsets
        // it by 6.
        var corner = new Ellipse { Width = 12, Height = 12, Fill = Brushes.White, Stroke = Ui.Res("Accent"), StrokeThickness = 2, Cursor = Cursors.SizeNWSE };
        canvas.Children.Add(camBox);
        if (!vertical)
            canvas.Children.Add(corner);

        // This starts at 16:9 and is replaced by the aspect of the first captured frame.
        var cameraAspect = 16.0 / 9.0;

        // Only the Width and Height of the returned shape are used. At 448×252 with size 0.25:
        // round gives 112×63; square at 16:9 gives 112×(63/1.78+16)≈112×51.4. Vertical at split
        // 0.3 gives 180×96.
        FrameworkElement CameraShape()
        {
            if (vertical)
                return new Rectangle { Width = w, Height = h * draft.CameraSplit };
            if (draft.CameraShape == "round")
                return new Rectangle { Width = w * draft.CameraSize, Height = h * draft.CameraSize, RadiusX = h * draft.CameraSize / 2, RadiusY = h * draft.CameraSize / 2 };
            return new Rectangle { Width = w * draft.CameraSize, Height = h * draft.CameraSize / cameraAspect + 16 };
        }

        void Place()
        {
            var box = CameraShape();
            camBox.Width = box.Width; camBox.Height = box.Height;
            // A radius of half the height gives the round shape its fully rounded ends.
            camBox.CornerRadius = draft.CameraShape == "round" && !vertical ? new CornerRadius(box.Height / 2) : new CornerRadius(3);

            if (vertical)
            {
                Canvas.SetLeft(camBox, 0);
                Canvas.SetTop(camBox, 0);
                Canvas.SetLeft(game, 10);
                Canvas.SetTop(game, h * draft.CameraSplit + 10);
            }
            else
            {
                // CameraX and CameraY count from the right and bottom. 0 is flush right or bottom,
                // and 1 is flush left or top. With X 0.1 and a 112 px box, left = 0.9×336 = 302.4.
                var left = (1 - draft.CameraX) * (w - box.Width);
                var top = (1 - draft.CameraY) * (h - box.Height);
                Canvas.SetLeft(camBox, left);
                Canvas.SetTop(camBox, top);
                Canvas.SetLeft(corner, left + box.Width - 6);
                Canvas.SetTop(corner, top + box.Height - 6);
                Canvas.SetLeft(game, 12);
                Canvas.SetTop(game, 10);
            }
        }
        // Kept so the size and split sliders can move this preview without a rebuild. Render
        // clears it.
        placer = Place;
        Place();

        // Dragging.
        Point? grab = null;       // where the pointer is, relative to the shape
        bool sizing = false;
        Rect start = default;     // what it was, so it grows rather than teleports
        canvas.MouseLeftButtonDown += (_, e) =>
        {
            // Capture keeps move and button-up events coming while the pointer is outside the
            // canvas.
            canvas.CaptureMouse();
            var p = e.GetPosition(canvas);
            // Over the size handle it resizes instead of moving — the handle is the shape's
            // corner, so without this grabbing it would grab the whole box instead.
            if (!vertical && p.X > Canvas.GetLeft(corner) - 4 && p.Y > Canvas.GetTop(corner) - 4)
            {
                sizing = true;
                // Only start.X is read later, as the fixed left edge the new width is measured
                // from.
                start = new Rect(Canvas.GetLeft(camBox), Canvas.GetTop(camBox), camBox.Width, camBox.Height);
                return;
            }
            // The offset keeps the same point of the box under the pointer, so the box doesn't
            // jump to it.
            grab = new Point(p.X - Canvas.GetLeft(camBox), p.Y - Canvas.GetTop(camBox));
        };
        canvas.MouseMove += (_, e) =>
        {
            if (sizing)
            {
                // The handle sits on the box's right edge, so the width follows the pointer.
                var p = e.GetPosition(canvas);
                // Width fraction = (pointer X − left) / w, clamped to the slider's 10–50%. With
                // left 100, pointer 212 and w 448, that is 0.25.
                draft.CameraSize = Math.Round(Math.Clamp((p.X - start.X) / w, 0.10, 0.50), 2);
                Place();
            }
            else if (grab is { } g)
            {
                var p = e.GetPosition(canvas);
                // In the vertical layout any press starts a drag, and the split follows the
                // pointer: y 96 of 320 gives 0.30.
                if (vertical)
                    draft.CameraSplit = Math.Round(Math.Clamp(p.Y / h, 0.20, 0.50), 2);
                else
                {
                    var box = CameraShape();
                    // The clamp keeps the whole box inside the canvas.
                    Canvas.SetLeft(camBox, Math.Clamp(p.X - g.X, 0, w - box.Width));
                    Canvas.SetTop(camBox, Math.Clamp(p.Y - g.Y, 0, h - box.Height));
                    // This inverts Place's formula. The box is never as wide or tall as the canvas
                    // here, so the divisor isn't zero.
                    draft.CameraX = Math.Round(1 - Canvas.GetLeft(camBox) / (w - box.Width), 2);
                    draft.CameraY = Math.Round(1 - Canvas.GetTop(camBox) / (h - box.Height), 2);
                }
                // Place re-derives the position from the rounded values, so the box snaps to steps
                // of 0.01.
                Place();
            }
        };
        canvas.MouseLeftButtonUp += (_, e) => { canvas.ReleaseMouseCapture(); grab = null; sizing = false; };

        // Nudge with the arrow keys; Shift for finer steps.
        canvas.KeyDown += (_, e) =>
        {
            // Shift alone gives 0.01. Any other combination, Ctrl+Shift included, gives 0.04.
            var step = e.KeyboardDevice.Modifiers == ModifierKeys.Shift ? .01 : .04;
            switch (e.Key)
            {
                // Left raises X because X = 1 is the left edge. Every case clamps to 0–1.
                case Key.Left: draft.CameraX = Math.Min(1, draft.CameraX + step); break;
                case Key.Right: draft.CameraX = Math.Max(0, draft.CameraX - step); break;
                case Key.Up: draft.CameraY = Math.Min(1, draft.CameraY + step); break;
                case Key.Down: draft.CameraY = Math.Max(0, draft.CameraY - step); break;
                // Other keys leave the preview alone and don't mark the event handled.
                default: return;
            }
            Place();
        };

        // The preview picks this up on its next lap and scales it to fit.
        var file = Path.Combine(Path.GetTempPath(), "POV-camera-preview.jpg");

        // Any timer still running is stopped, so only one preview captures at a time.
        cameraPreviewTimer?.Stop();
        cameraPreviewTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        // One ffmpeg at a time, or a slow pass would pile several on the same camera.
        var busy = false;
        cameraPreviewTimer.Tick += async (_, _) =>
        {
            if (busy) return;
            busy = true;
            // Any failure is swallowed. The last frame stays, and the next tick tries again.
            try
            {
                // The ffmpeg path is read on every tick, so one that shows up later gets picked
                // up. A return here still runs finally and clears busy.
                var path = ffmpeg();
                if (path is null) return;

                // A little smaller than the camera records, or each lap is a full-size
                // capture for a preview that is drawn into a small box.
                var image = await CaptureDevices.StillAsync(path, draft, "426x240");
                if (image is null) return;

                image.SetJpegQuality(80);
                // The same temp file is overwritten on every tick.
                image.Save(file);

                // Aspect from the picture, not the setting.
                if (cameraAspect != image.Aspect)
                {
                    // Re-placing is needed because the square box's height depends on the aspect.
                    cameraAspect = image.Aspect;
                    Place();
                }

                var bitmap = new System.Windows.Media.Imaging.BitmapImage();
                bitmap.BeginInit();
                // OnLoad reads the file fully at EndInit, so it isn't held open when the next tick
                // overwrites it. IgnoreImageCache stops the same URI from returning the first
                // frame again.
                bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bitmap.CreateOptions = System.Windows.Media.Imaging.BitmapCreateOptions.IgnoreImageCache;
                bitmap.UriSource = new Uri(file);
                bitmap.DecodePixelWidth = 426;
                bitmap.EndInit();
                // A frozen bitmap can't change after it is assigned.
                bitmap.Freeze();
                camera.Source = bitmap;
            }
            catch { }
            finally { busy = false; }
        };
        cameraPreviewTimer.Start();

        var hint = Ui.Text(Loc.T("settings.drag.the.camera.to.move.it"), 12.5, "TextMuted", null, true);
        hint.Margin = new Thickness(0, 8, 0, 14);
        return new StackPanel
        {
            Margin = new Thickness(0, 14, 0, 0),
            Children = { new Border { CornerRadius = new CornerRadius(8), ClipToBounds = true, HorizontalAlignment = HorizontalAlignment.Left, Child = canvas }, hint },
        };
    }

    async Task FillCamerasAsync(ContentControl deviceHost, ContentControl modeHost)
    {
        // Without ffmpeg, both rows show placeholders and no device query runs.
        var path = ffmpeg();
        if (path is null)
        {
            deviceHost.Content = Ui.Text(Loc.T("settings.ffmpeg.wasn.t.found"), 13.5, "TextMuted");
            modeHost.Content = Ui.Text("—", 13.5, "TextMuted");
            return;
        }

        var names = await CaptureDevices.ListAsync(path);
        // Resolves the same device the recorder picks when none is chosen. It can be null when
        // nothing is found.
        var resolved = CameraMath.DefaultDevice(names, draft.CaptureDevice);

        var options = new List<(string, string)>
        {
            // The same pick the recorder makes, so "automatic" here is exactly what happens.
            (resolved is not null ? Loc.F("settings.automatic.0", resolved) : Loc.T("settings.automatic.none.found"), ""),
        };
        // The value is the raw name. "(virtual)" is added to the label only. Names equal to
        // draft.CaptureDevice, ignoring case, are left out.
        options.AddRange(names.Where(n => !n.Equals(draft.CaptureDevice, StringComparison.OrdinalIgnoreCase))
                              .Select(n => (CameraMath.IsVirtual(n) ? n + " (virtual)" : n, n)));

        // A camera chosen before (or unplugged) still has to show and survive.
        if (draft.CameraDevice.Length > 0 && !names.Contains(draft.CameraDevice, StringComparer.OrdinalIgnoreCase))
        {
            // Index 1 puts the saved camera right after Automatic. Its value stays the saved name,
            // so leaving it selected keeps it.
            options.Insert(1, (draft.CameraDevice + " (not plugged in)", draft.CameraDevice));
        }

        deviceHost.Content = Dropdown(options, draft.CameraDevice, v =>
        {
            draft.CameraDevice = v;
            // An empty mode means Automatic.
            draft.CameraMode = ""; // a different camera's modes mean nothing
        }, 300, true);

        // An empty device means Automatic, so its modes are those of the resolved camera.
        var deviceName = draft.CameraDevice.Length > 0 ? draft.CameraDevice : resolved;
        if (deviceName is null || !names.Contains(deviceName, StringComparer.OrdinalIgnoreCase))
        {
            // It says what it is waiting for instead of reading as broken.
            modeHost.Content = Ui.Text(Loc.T("settings.plug.the.camera.in.to.see"), 13.5, "TextMuted");
            return;
        }

        var modes = await CaptureDevices.ModesAsync(path, deviceName);
        var resolvedMode = CameraMath.PickCameraMode(modes);

        // Largest first, so the top of the list answers "what could it record?".
        var choices = new List<(string, string)>
        {
            (Loc.T("settings.automatic") + (resolvedMode is not null ? $" ({resolvedMode.Width}×{resolvedMode.Height}, {Math.Round(resolvedMode.Fps)} fps)" : ""), ""),
        };
        // Sorted by the shorter side, then fps, so portrait and landscape modes rank alike. 2160p
        // comes before 1080p60, which comes before 1080p30.
        choices.AddRange(modes.OrderByDescending(m => Math.Min(m.Width, m.Height)).ThenByDescending(m => m.Fps)
                              .Select(m => (m.Label, m.Key)));

        // With no modes, text replaces the dropdown even though Automatic was built.
        modeHost.Content = modes.Count == 0
            ? Ui.Text(Loc.T("settings.the.camera.didn.t.list.its"), 13.5, "TextMuted")
            : Dropdown(choices, draft.CameraMode, v => draft.CameraMode = v, 340, false);
    }
}
