using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Brushes = System.Windows.Media.Brushes;
using Canvas = System.Windows.Controls.Canvas;
using Color = System.Windows.Media.Color;
using UserControl = System.Windows.Controls.UserControl;

namespace POV;

public sealed partial class EditorView : UserControl
{
    /// <summary>Records which clip `standby` is loading, or reuses it when it already
    /// holds that source, and parks it on the clip's in-point.</summary>
    async void PrepareStandby(int index)
    {
        if (opening || index >= project.Segments.Count) return;
        var seg = project.Segments[index];
        if (standbyFor is { } pending && pending.Segment == index && pending.Path == seg.Path &&
            Math.Abs(pending.In - seg.In) < 0.001)
            return; // already warming this exact clip

        // The identity is recorded before the await, so a repeat call for the same clip returns
        // early above, and SwapToStandby refuses the standby until it has landed.
        standbyFor = (index, seg.Path, seg.In);
        standbyReady = false;
        var copy = await PlaybackCopy.GetAsync(ffmpeg!, seg.Path);
        if (standbyFor is not { } p || p.Segment != index) return; // superseded while probing

        // Only reuse a standby that has already opened this file; before MediaOpened its position
        // can't be set yet.
        if (standby.Source is { } s && string.Equals(s.LocalPath, copy, StringComparison.OrdinalIgnoreCase)
            && standby.NaturalDuration.HasTimeSpan)
        {
            // The same source — land on the clip's in-point and it's ready.
            standby.Position = TimeSpan.FromSeconds(seg.In);
            standbyReady = true;
            return;
        }

        // Readiness comes later, from StandbyOpened, once this source has opened.
        standby.Source = new Uri(copy);
        // The warm-up Play/Pause decodes the first frame without advancing.
        standby.Play();
        standby.Pause();
    }

    /// <summary>MediaOpened for the standby: land on the clip's in-point so it's
    /// ready to become the player on the next segment boundary.</summary>
    void StandbyOpened()
    {
        if (standbyFor is not { } pending) return;
        standby.Position = TimeSpan.FromSeconds(pending.In);
        standbyReady = true;
    }

    /// <summary>The next segment is the one the standby was already warmed
    /// for — hand it over directly instead of stopping and reopening, by swapping
    /// the two players.</summary>
    bool SwapToStandby(int next)
    {
        var seg = project.Segments[next];
        if (!standbyReady || standbyFor is not { } s || s.Segment != next || s.Path != seg.Path) return false;

        (player, standby) = (standby, player);
        // The warmed identity is spent.
        standbyFor = null;

        standbyReady = false;
        // loadedSegment must be set before LayoutStage, which sizes the player from the clip at
        // that index.
        loadedSegment = next; loadedPath = seg.Path;
        player.Visibility = Visibility.Visible; player.Background = false;
        ApplyPlaybackState(); player.Play();
        standby.Pause(); standby.IsMuted = true; standby.Background = true;
        standby.Visibility = Visibility.Hidden;
        LayoutStage();
        return true;
    }

    /// <summary>Starts, moves, or hides the camera cut-out while the current clip is
    /// on screen. `camPlayer` follows the player's speed and seeks only when it
    /// drifts more than a tenth of a second from where it belongs.</summary>
    void KeepCameraInStep()
    {
        if (playing && !opening && CameraBox() is { } b && loadedPath is not null
            && project.Fill != "camera") // the cam is its own source then, not the cutout
        {
            // Reopen only when the source changed.
            if (camPlayer.Source is null || !string.Equals(camPlayer.Source.LocalPath, loadedPath, StringComparison.OrdinalIgnoreCase))
            { camPlayer.Source = new Uri(loadedPath); camPlayer.Play(); }
            Canvas.SetLeft(camPlayer, b.X); Canvas.SetTop(camPlayer, b.Y);
            camPlayer.Width = b.Width; camPlayer.Height = b.Height;
            // A round bezel clips to the camera's own circle.
            camPlayer.Clip = project.Camera.Shape == "round"
                ? new EllipseGeometry(new(0, 0, b.Width, b.Height)) : null;
            camPlayer.RenderTransformOrigin = new(0.5, 0.5);
            camPlayer.RenderTransform = project.Camera.Mirror ? new ScaleTransform(-1, 1) : null;
            camPlayer.SpeedRatio = player.SpeedRatio;

            // Example: player at 12.0 s with OffsetMs 250 puts the camera at 11.75 s; a negative
            // result seeks to 0.
            double wantCam = player.Position.TotalSeconds - project.Camera.OffsetMs / 1000.0;
            // Seek only once the camera has opened, and only past 0.1 s of drift, so small lag
            // isn't corrected every tick.
            if (camPlayer.NaturalDuration.HasTimeSpan && Math.Abs(camPlayer.Position.TotalSeconds - wantCam) > 0.1)
                camPlayer.Position = TimeSpan.FromSeconds(Math.Max(0, wantCam));

            camPlayer.Play();
            camPlayer.Visibility = Visibility.Visible;
        }
        else HideCamera();
    }

    /// <summary>Stops the camera decoder and hides it. No-op if it's already hidden.</summary>
    void HideCamera()
    {
        // The early return keeps a hidden camera from being paused again on every tick.
        if (camPlayer.Visibility != Visibility.Visible) return;
        camPlayer.Pause();
        camPlayer.Visibility = Visibility.Collapsed;
    }

    void KeepMusicInStep()
    {
        var m = project.Music;
        if (m is null || musicLoaded != m.Path || !musicPlayer.NaturalDuration.HasTimeSpan) return;
        // Example: Offset 5 s at timeline 10 s wants 15 s into the song.
        double want = m.Offset + position;
        if (want >= musicPlayer.NaturalDuration.TimeSpan.TotalSeconds) return; // song ended
        // Drift under 0.08 s is left alone to avoid constant seeking.
        if (Math.Abs(musicPlayer.Position.TotalSeconds - want) > 0.08)
            musicPlayer.Position = TimeSpan.FromSeconds(want);
    }

    /// <summary>Mirror the player's live state onto the timeline position, so the
    /// playhead -- and the seekbar thumb -- advance smoothly.</summary>
    void SyncPositionFromPlayer()
    {
        if (loadedSegment < 0 || loadedSegment >= project.Segments.Count || opening) return;
        var seg = project.Segments[loadedSegment];
        // Output time is the clip's timeline start plus where the player's source position lands
        // inside the clip.
        double output = project.SegmentStart(loadedSegment) + seg.OutputAt(player.Position.TotalSeconds);
        position = Math.Clamp(output, 0, Total); // clamp absorbs rounding at the edges
    }

    /// <summary>One frame forward or back at the output frame rate.</summary>
    void StepFrame(int frames)
    {
        Pause();
        double fps = FirstSource is { } first ? EditRender.Canvas(project, first).Fps : 60;
        // Example: at 30 fps one frame is about 0.033 s; with no source the step assumes 60 fps.
        SeekOutput(position + frames / fps);
    }

    void SetPreviewRate(double rate)
    {
        previewRate = rate;
        // Example: 0.25 shows "¼×", 1.5 shows "1.5×", 2 shows "2×".
        rateText.Text = rate switch { 0.25 => "¼×", 0.5 => "½×", _ => $"{rate:0.#}×" };
        ApplyPlaybackState();
    }

    /// <summary>Starts the background music at the playhead while playing, and pauses
    /// it otherwise.</summary>
    void StartMusic()
    {
        var m = project.Music;
        if (m is null || !File.Exists(m.Path) || !playing) { musicPlayer.Pause(); return; }
        if (musicLoaded != m.Path) { musicPlayer.Open(new Uri(m.Path)); musicLoaded = m.Path; }
        // Example: Volume 1 plays at 0.6; anything above about 1.67 is clamped to full volume.
        musicPlayer.Volume = Math.Clamp(m.Volume * 0.6, 0, 1);
        musicPlayer.Position = TimeSpan.FromSeconds(m.Offset + position);
        musicPlayer.Play();
    }

    void UpdateTime() => timeText.Text = Time(position) + " / " + Time(Total);

    static string Time(double s)
    {
        s = Math.Max(0, s);
        // Minutes and seconds with one decimal, e.g. 75.4 shows "1:15.4"; the Replace keeps a dot
        // where the culture writes a comma.
        return $"{(int)s / 60}:{s % 60:00.0}".Replace(',', '.');
    }

    void LayoutStage()
    {
        if (PictureMode) { LayoutPicture(); return; }
        if (FirstSource is not { } first || stage.ActualWidth <= 0) return;

        var (W, H, _) = EditRender.Canvas(project, first);
        // Example: a 1920×1080 canvas on a 1000×600 stage gives fit 0.5208, a 1000×562 frame and a
        // 19 px top margin.
        double fit = Math.Min(stage.ActualWidth / W, stage.ActualHeight / H);
        double outW = Math.Floor(W * fit), outH = Math.Floor(H * fit);
        frame.Width = outW; frame.Height = outH;
        frame.Margin = new((stage.ActualWidth - outW) / 2, (stage.ActualHeight - outH) / 2, 0, 0);
        frameCanvas.Width = overlay.Width = outW;
        frameCanvas.Height = overlay.Height = outH;

        // The clip currently on screen fills the frame when its ratio matches; otherwise
        // "crop" covers the frame and any other fill fits it centred.
        int activeIndex = loadedSegment >= 0 && loadedSegment < project.Segments.Count ? loadedSegment : 0;
        var activeSegment = project.Segments[activeIndex];
        if (!sources.TryGetValue(activeSegment.Path, out var source)) return;
        double sourceRatio = (double)source.Width / source.Height;
        double targetRatio = project.Aspect > 0 ? project.Aspect : (double)first.Width / first.Height;
        // Ratios within 0.01 count as matching, so the player just fills the frame.
        bool shapesDiffer = Math.Abs(sourceRatio - targetRatio) >= .01;
        frame.Background = shapesDiffer && project.Fill == "blur"
            ? new SolidColorBrush(Color.FromRgb(36, 36, 40)) : Brushes.Black;
        double playerW, playerH, playerL, playerTop;
        if (shapesDiffer && project.Fill == "crop")
        {
            // Scale the source so the target ratio covers the frame, offset by the crop position.
            double coverW = sourceRatio > targetRatio ? source.Height * targetRatio : source.Width;
            double coverH = sourceRatio > targetRatio ? source.Height : source.Width / targetRatio;
            double scale = outW / coverW;
            playerW = source.Width * scale;
            playerH = source.Height * scale;
            // CropPosition 0 keeps the left or top edge, 1 the right or bottom, 0.5 centres; the
            // axis with nothing cropped gets 0.
            playerL = -(source.Width - coverW) * activeSegment.CropPosition * scale;
            playerTop = -(source.Height - coverH) * activeSegment.CropPosition * scale;
        }
        else if (shapesDiffer)
        {
            double scale = Math.Min(outW / source.Width, outH / source.Height);
            playerW = source.Width * scale;
            playerH = source.Height * scale;
            playerL = (outW - playerW) / 2;
            playerTop = (outH - playerH) / 2;
        }
        else
        {
            playerW = outW;
            playerH = outH;
            playerL = playerTop = 0;
        }
        player.Width = playerW; player.Height = playerH;
        Canvas.SetLeft(player, playerL); Canvas.SetTop(player, playerTop);
        // videoHost matches the frame so the zoom centre computed from frame size lands on the
        // same pixels.
        videoHost.Width = outW; videoHost.Height = outH;
        UpdateZoomPreview();
    }

    void UpdateZoomPreview()
    {
        if (loadedSegment < 0 || loadedSegment >= project.Segments.Count) { videoHost.RenderTransform = null; return; }
        var segment = project.Segments[loadedSegment];
        // While playing, the player's source time is read; when paused, the timeline position is
        // mapped back to a clip offset.
        double local = playing ? player.Position.TotalSeconds : project.Locate(position).Offset;
        var (scale, cx, cy) = EditZoom.Sample(segment.Zooms, local);
        // A scale within 0.0001 of 1 is treated as no zoom and drops the transform.
        videoHost.RenderTransform = scale <= 1.0001 ? null
            : new ScaleTransform(scale, scale, cx * frame.Width, cy * frame.Height);
    }

    /// <summary>Restarts the debounce timer for the next still refresh.</summary>
    void ScheduleStill()
    {
        // && binds tighter than ||, so an empty project skips the refresh only outside picture
        // mode.
        if (playing || ffmpeg is null || project.Segments.Count == 0 && !PictureMode) return;
        stillTimer.Stop();
        stillTimer.Start();
    }

    async Task RefreshStillAsync()
    {
        if (playing || ffmpeg is null || project.Segments.Count == 0 && !PictureMode
            || frame.ActualWidth < 10) return;
        // The viewer's device pixels, capped at 1920.
        int need() => (int)Math.Min(1920, frame.Width * VisualTreeHelper.GetDpi(this).DpiScaleX);
        // Cancelling the previous render and keeping this call's own source means only the newest
        // request can reach the image below.
        stillCancel?.Cancel();
        var cancel = stillCancel = new();
        int w = need();
        string? png = null;
        // A picture that needs no render shows the player's own frame.
        if (PictureMode && !PictureNeedsRender)
        {
            still.Visibility = Visibility.Collapsed; // the player's own frame shows through
            UpdateOverlay();
            return;
        }
        try
        {
            png = PictureMode ? await PicturePreviewAsync(w, cancel.Token)
                : await EditRender.StillAsync(ffmpeg!, project, position, w, tempDir, cancel.Token);
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or System.ComponentModel.Win32Exception) { }
        // A result arriving after a newer request, after playback started, or from a failed render
        // is dropped.
        if (cancel.IsCancellationRequested || playing || png is null) return;
        try
        {
            // A fresh bitmap per refresh — never reload over one the control may still draw.
            var image = new BitmapImage();
            image.BeginInit();
            image.CacheOption = BitmapCacheOption.OnLoad;   // release the file immediately
            image.UriSource = new(png);
            image.EndInit();
            image.Freeze();
            still.Source = image;
            still.Visibility = Visibility.Visible;
            UpdateOverlay();
        }
        catch (Exception ex) when (ex is IOException or NotSupportedException) { }
        finally { try { File.Delete(png); } catch (IOException) { } }
    }

    // ---- timeline ------------------------------------------------------------

    /// <summary>Pixels per source second at zoom factor 1 — the whole record fits the lane.</summary>
    double FitPps => Math.Max(1, (Math.Max(200, timelineScroll.ActualWidth) - 24) / Math.Max(.5, Total));

    /// <summary>The working zoom: frozen during a clip handle's drag, otherwise the
    /// user's zoom factor. Hit-testing and drag deltas both read through this, so the
    /// two stay consistent.</summary>
    double Pps => frozenPps ?? FitPps * zoomFactor;

    double X(double t) => TimelineLeft + trimPad + t * Pps;
    /// <summary>
    /// The inverse of X, clamped to 0..Total so clicks outside the lane still map to a valid time.
    /// </summary>
    double T(double x) => Math.Clamp((x - TimelineLeft - trimPad) / Pps, 0, Total);

    /// <summary>Seconds the in-progress clip trim removes: the lane still spans the whole
    /// record, so later clips (and their hit zones) are drawn at where they will sit.</summary>
    double TrimRemoved => drag is { Kind: "segIn" or "segOut" } d && d.Seg < project.Segments.Count
        ? (d.Len - project.Segments[d.Seg].OutputLength()) : 0;
    double DrawStart(int i)
    {
        double s = project.SegmentStart(i);
        // Clips after the one being trimmed, and an in-trimmed clip itself, are shifted right by
        // the seconds the trim removed.
        if (drag is { Kind: "segIn" or "segOut" } d && (i > d.Seg || (i == d.Seg && d.Kind == "segIn"))) s += TrimRemoved;
        return s;
    }

    void SetZoom(double factor)
    {
        double anchor = position; // keep the playhead under the same screen position
        // The factor can't go below 1 unless it already is, and never above 64.
        zoomFactor = Math.Clamp(factor, Math.Min(1, zoomFactor), 64);
        LayoutTimeline();
        // The anchor was read before relayout because X changes with Pps; this centres the
        // playhead in the viewport.
        timelineScroll.ScrollToHorizontalOffset(Math.Max(0, X(anchor) - timelineScroll.ViewportWidth / 2));
    }

    void Timeline_Wheel(object sender, MouseWheelEventArgs e)
    {
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            // The time under the pointer is captured before relayout so the scroll below puts that
            // time back under the pointer.
            double timeUnderMouse = T(e.GetPosition(timeline).X);
            double viewX = e.GetPosition(timelineScroll).X;
            // 1.25 and 0.8 are inverses, so one notch in and one out return to the same factor.
            zoomFactor = Math.Clamp(zoomFactor * (e.Delta > 0 ? 1.25 : .8), Math.Min(1, zoomFactor), 64);
            LayoutTimeline();
            timelineScroll.ScrollToHorizontalOffset(Math.Max(0, X(timeUnderMouse) - viewX));
        }
        else timelineScroll.ScrollToHorizontalOffset(timelineScroll.HorizontalOffset - e.Delta);
        e.Handled = true;
    }

    /// <summary>Scrolls the timeline just enough that the playhead stays in view.</summary>
    void KeepPlayheadVisible()
    {
        if (zoomFactor <= 1.01) return; // fitted -- the playhead can't leave
        double x = X(position), offset = timelineScroll.HorizontalOffset, width = timelineScroll.ViewportWidth;
        // The playhead counts as hidden within 20 px of the right edge and is brought back to 40
        // px from the left.
        if (x < offset || x > offset + width - 20)
            timelineScroll.ScrollToHorizontalOffset(Math.Max(0, x - 40));
    }
}
