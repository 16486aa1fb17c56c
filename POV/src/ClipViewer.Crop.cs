/*
 * Draws a 9:16 window over the player for the Share tab, showing which part of the frame a
 * vertical cut keeps. RefreshCropFrame decides whether the window applies, and ShowCropFrameAsync
 * lays it out with shades over the letterboxed picture. Dragging writes ShareCropPosition, a 0–1
 * fraction that the share jobs pass on to SharePrep.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace POV;

public partial class ClipViewer
{
    /// <summary>Show or hide the 9:16 preview for the places the settings choose.</summary>
    void RefreshCropFrame()
    {
        var s = ShareSettings;
        // Shown only on the Share tab, for video, with crop fill, and when some chosen place has
        // vertical on and is either a vertical target or X.
        if (ShareTab.IsChecked != true || entry.IsImage || s.ShareFill != "crop" || chosen == null ||
            !chosen.Any(k => s.ShareVerticalFor.Contains(k) &&
                             ShareTarget.ByKey(k) is { Vertical: true } or { Key: "x" })) { HideCropFrame(); return; }
        _ = ShowCropFrameAsync();
    }

    void HideCropFrame()
    {
        CropLayer.Visibility = Visibility.Collapsed;
        CropLayer.Children.Clear();
    }

    /// <summary>
    /// Draw the clip with the 9:16 window that Shorts, TikTok and Reels keep when the clip's
    /// shape differs, and let that window be dragged sideways to favour your character.
    /// </summary>
    async Task ShowCropFrameAsync()
    {
        if (ffmpeg == null) return;
        // Probed once per viewer, then reused.
        shareInfo ??= await EditRender.ProbeAsync(ffmpeg, entry.FilePath);
        var info = shareInfo;
        // A layer that hasn't been laid out yet gets no overlay.
        if (info == null || CropLayer.ActualWidth < 10) return;

        CropLayer.Children.Clear();
        CropLayer.Visibility = Visibility.Visible;

        // The picture as it sits in the player, which letterboxes it.
        var aspect = (double)info.Width / info.Height;
        var w = CropLayer.ActualWidth;
        var h = CropLayer.ActualHeight;
        // A 1000×500 layer over a 1920×1080 clip gives a 888.9×500 picture at x 55.6, and a window
        // 281.25 px wide, 9/16 of 500.
        var pw = Math.Min(w, h * aspect);
        var ph = pw / aspect;
        var px = (w - pw) / 2;
        var py = (h - ph) / 2;

        // The window keeps the full height and is 9:16 on it (9/16 of the height), capped at
        // the picture's own width: a clip that is already 9:16 gets exactly its own size.
        var fw = Math.Min(pw, ph * 9.0 / 16.0);
        var s = ShareSettings;

        var shade = new SolidColorBrush(Color.FromArgb(0x99, 0, 0, 0));
        var left = new Rectangle { Fill = shade, Height = ph, IsHitTestVisible = false };
        var right = new Rectangle { Fill = shade, Height = ph, IsHitTestVisible = false };

        var frame = new Border
        {
            Width = fw, Height = ph, BorderBrush = Brushes.White, BorderThickness = new Thickness(2),
            Background = Brushes.Transparent, Cursor = Cursors.SizeWE, ToolTip = Loc.T("share.drag.to.choose.what.the.9"),
        };

        // The shades let clicks through: the drag surface is the window alone.
        CropLayer.Children.Add(left);
        CropLayer.Children.Add(right);
        CropLayer.Children.Add(frame);

        void layout()
        {
            // The position spreads across the free width: 0.5 puts the window at 55.6 + 607.6 ×
            // 0.5 = 359.4.
            var x = px + (pw - fw) * s.ShareCropPosition;
            Canvas.SetLeft(frame, x); Canvas.SetTop(frame, py);
            Canvas.SetLeft(left, px); Canvas.SetTop(left, py); left.Width = Math.Max(0, x - px);
            Canvas.SetLeft(right, x + fw); Canvas.SetTop(right, py); right.Width = Math.Max(0, px + pw - (x + fw));
        }
        layout();

        double? grab = null; double? start = 0;
        frame.MouseLeftButtonDown += (_, e) =>
        {
            grab = e.GetPosition(CropLayer).X; start = s.ShareCropPosition;
            frame.CaptureMouse(); e.Handled = true;
        };
        frame.MouseMove += (_, e) =>
        {
            if (grab is not { } g || pw - fw < 1) return;
            // The drag moves by its share of the free width, so 60.8 px out of 607.6 adds 0.1. The
            // result is clamped to 0–1 and rounded to three places. When the clip is already 9:16
            // there is no free width and the drag does nothing.
            s.ShareCropPosition = Math.Round(Math.Clamp(start!.Value + (e.GetPosition(CropLayer).X - g) / (pw - fw), 0, 1), 3);
            layout();
        };
        // The position is saved to the settings only on release.
        frame.MouseLeftButtonUp += (_, e) => { grab = null; frame.ReleaseMouseCapture(); App.SaveCurrentSettings(); e.Handled = true; };
    }
}
