/*
 * Shows a small always-on-top stats panel while the recorder runs. A once-a-second DispatcherTimer
 * calls Tick, which reads the current settings and recorder status. Tick closes and drops the
 * window when the overlay is off or the recorder is stopped, and builds a fresh one otherwise. On
 * each pass it hands the status to OverlayWindow.Update, which rewrites the three lines, places
 * the window in its corner of the foreground window's screen, and puts it back on top. Start must
 * be called on a thread with a WPF dispatcher, because the timer ticks on that dispatcher.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Forms = System.Windows.Forms;

namespace POV;

/// <summary>
/// The recording stats shown in the corner while the recorder runs: live frame rate,
/// resolution, encoder, dropped frames, and how long the recording has been going.
/// </summary>
public static class StatsOverlay
{
    /// <summary>
    /// Stays null until Start runs, and then acts as the guard that makes later Start calls do
    /// nothing.
    /// </summary>
    static DispatcherTimer? timer;
    /// <summary>
    /// Null whenever the overlay is hidden. Tick closes and discards the window rather than hiding
    /// it, so each time the overlay shows again it is a newly built window.
    /// </summary>
    static OverlayWindow? window;

    /// <summary>Starts the once a second refresh. The overlay shows and hides itself as the
    /// recorder starts or stops, and moves to the foreground window's monitor.</summary>
    public static void Start()
    {
        if (timer is not null) return;
        timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(1) };
        timer.Tick += (_, _) => Tick();
        timer.Start();
        // Ticks once right away so the overlay does not wait a full second to appear.
        Tick();
    }

    static void Tick()
    {
        Settings settings = App.CurrentSettings;
        RecorderStatus? status = App.RecorderStatus;
        // All three conditions must hold for the overlay to show. A null status counts as not
        // running.
        bool show = settings.ShowStatsOverlay && status is not null && status.Running;
        if (!show)
        {
            window?.Close();
            window = null;
            return;
        }
        if (window is null)
        {
            window = new OverlayWindow();
            window.Show();
        }
        // status is non-null here because show required it. The corner is passed on every tick, so
        // a change to the setting takes effect within a second.
        window.Update(status!, App.LongRecordingLength, App.LongRecordingPaused, settings.StatsOverlayCorner);
    }

    /// <summary>Short form of a stream's size: "native" stays, everything else reads as its height in pixels.</summary>
    public static string ShortResolution(string resolution)
    {
        if (resolution == "native") return Loc.T("overlay.native.size");
        string[] parts = resolution.Split('x');
        // "1920x1080" splits into two parts and gives "1080p". Strings such as "720" or "1x2x3" do
        // not split into exactly two parts, so they are returned unchanged.
        return parts.Length == 2 && int.TryParse(parts[1], out int height) ? $"{height}p" : resolution;
    }

    /// <summary>
    /// Hours come from TotalHours, so they can go past 24. For example, 3725 s gives "1:02:05" and
    /// 125 s gives "2:05"; minutes are not padded when there are no hours.
    /// </summary>
    public static string Clock(TimeSpan t) =>
        t.TotalHours >= 1 ? $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}"
        : $"{t.Minutes}:{t.Seconds:00}";

    internal sealed class OverlayWindow : Window
    {
        /// <summary>
        /// Frozen brushes cannot be changed, so every overlay window can share them.
        /// </summary>
        static readonly Brush Muted = Frozen(Color.FromRgb(200, 204, 212));
        static readonly Brush Warn = Frozen(Color.FromRgb(255, 179, 71));
        static readonly Brush Live = Frozen(Color.FromRgb(255, 77, 77));
        static readonly Brush Mint = Frozen(Color.FromRgb(2, 247, 179));

        readonly TextBlock time;
        readonly TextBlock video;
        readonly TextBlock frames;
        readonly Ellipse dot;
        /// <summary>
        /// Holds the corner from the latest Update, so the SizeChanged handler places the window
        /// with it. While the field is empty, Place puts the window at the top-left.
        /// </summary>
        string corner = "";

        /// <summary>When set, the overlay stays where it is.</summary>
        internal bool StayPut { get; init; }

        public OverlayWindow()
        {
            time = Line(13, FontWeights.SemiBold);
            video = Line(12);
            frames = Line(12);
            dot = new Ellipse
            {
                Width = 8,
                Height = 8,
                Margin = new Thickness(0, 1, 6, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };

            // WPF requires WindowStyle.None whenever AllowsTransparency is true.
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            ShowInTaskbar = false;
            ShowActivated = false;
            Topmost = true;
            ResizeMode = ResizeMode.NoResize;
            SizeToContent = SizeToContent.WidthAndHeight;
            Focusable = false;
            IsHitTestVisible = false;
            FlowDirection = FlowDirection.LeftToRight;

            var logo = new Image
            {
                Source = new BitmapImage(new Uri("pack://application:,,,/Assets/eye.png")),
                Height = 14,
                Margin = new Thickness(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            RenderOptions.SetBitmapScalingMode(logo, BitmapScalingMode.HighQuality);

            var header = new StackPanel { Orientation = Orientation.Horizontal };
            header.Children.Add(logo);
            header.Children.Add(dot);
            header.Children.Add(time);

            var lines = new StackPanel();
            lines.Children.Add(header);
            video.Margin = new Thickness(0, 4, 0, 0);
            lines.Children.Add(video);
            lines.Children.Add(frames);

            Content = new Border
            {
                Background = Frozen(Color.FromArgb(190, 14, 15, 18)),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(10, 7, 12, 8),
                Child = lines,
            };

            // Click-through, no focus, no taskbar entry, and out of screenshots.
            SourceInitialized += (_, _) =>
            {
                nint hwnd = new WindowInteropHelper(this).Handle;
                // These flags are ORed onto the existing extended style so the bits WPF already
                // set are kept. Together, layered and transparent make clicks pass through. This
                // runs in SourceInitialized because the native handle exists only from that point
                // on.
                SetWindowLong(hwnd, GWL_EXSTYLE,
                              GetWindowLong(hwnd, GWL_EXSTYLE) | WS_EX_NOACTIVATE | WS_EX_TRANSPARENT | WS_EX_TOOLWINDOW | WS_EX_LAYERED);
                CaptureShy.HideFromCapture(hwnd);
            };

            // Re-placed whenever its size changes, so it stays in its corner.
            SizeChanged += (_, _) => Place();
        }

        /// <summary>
        /// Refreshes the lines, places the overlay in its corner of the foreground window's
        /// screen, and re-asserts topmost.
        /// </summary>
        public void Update(RecorderStatus s, TimeSpan longRecording, bool paused, string corner)
        {
            this.corner = corner;

            // A positive length means a long recording is running, shown with a red dot, or an
            // orange one while paused. Otherwise the panel reports the replay buffer's length with
            // a mint dot.
            if (longRecording > TimeSpan.Zero)
            {
                dot.Fill = paused ? Warn : Live;
                time.Text = (paused ? Loc.T("overlay.paused") : Loc.T("overlay.rec")) + "  " + Clock(longRecording);
            }
            else
            {
                dot.Fill = Mint;
                time.Text = Loc.T("overlay.replay") + "  " + Clock(TimeSpan.FromSeconds(s.BufferSeconds));
            }

            // Falls back to the target rate while no measurement has arrived. With a measured rate
            // of 0 and a target of 60, the line reads "60 / 60 fps".
            double fps = s.MeasuredFps > 0 ? s.MeasuredFps : s.Fps;
            video.Text = $"{fps:0} / {s.Fps} fps  ·  {ShortResolution(s.Resolution)}  ·  {s.Encoder}";
            frames.Text = Loc.F("overlay.dropped", s.Dropped.ToString("N0")) + "  ·  " + Loc.F("overlay.recording.for", Clock(s.Uptime));
            frames.Foreground = s.Dropped > 0 ? Warn : Muted;

            Place();

            nint hwnd = new WindowInteropHelper(this).Handle;
            // The handle is zero until the window has been created. With the no-size and no-move
            // flags, SetWindowPos changes only the z-order, which pushes the panel back above any
            // other topmost window.
            if (hwnd != nint.Zero)
                SetWindowPos(hwnd, HWND_TOPMOST, 0, 0, 0, 0,
                             SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE | SWP_NOOWNERZORDER);
        }

        void Place()
        {
            // ActualWidth is zero before the first layout pass, so placing would give a wrong
            // right or bottom edge. Instances created with StayPut are never moved.
            if (ActualWidth <= 0 || StayPut) return;

            // The screen of the window the user actually has in front.
            Forms.Screen screen = Forms.Screen.FromHandle(GetForegroundWindow());
            DpiScale dpi = VisualTreeHelper.GetDpi(this);
            System.Drawing.Rectangle b = screen.Bounds;
            // Screen bounds are in device pixels, while WPF positions are in device-independent
            // units, hence the division. At a scale of 1.5, a right edge at 3840 becomes 2560; a
            // 200-wide panel in a right corner then sits at 2560 - 200 - 16 = 2344.
            double sl = b.Left / dpi.DpiScaleX, st = b.Top / dpi.DpiScaleY;
            double sr = b.Right / dpi.DpiScaleX, sb = b.Bottom / dpi.DpiScaleY;
            const double margin = 16;
            // Only the "right" suffix and the "bottom" prefix are checked. Any other corner string
            // falls back to the left or the top.
            double left = corner.EndsWith("right", StringComparison.Ordinal) ? sr - ActualWidth - margin : sl + margin;
            double top = corner.StartsWith("bottom", StringComparison.Ordinal) ? sb - ActualHeight - margin : st + margin;
            // The half-unit tolerance stops small rounding differences from moving the window on
            // every tick.
            if (Math.Abs(Left - left) > 0.5) Left = left;
            if (Math.Abs(Top - top) > 0.5) Top = top;
        }

        static TextBlock Line(double size, FontWeight? weight = null) => new()
        {
            FontSize = size,
            FontWeight = weight ?? FontWeights.Normal,
            Foreground = Brushes.White,
            FontFamily = new FontFamily("Segoe UI"),
            VerticalAlignment = VerticalAlignment.Center,
        };

        static Brush Frozen(Color c)
        {
            var b = new SolidColorBrush(c);
            b.Freeze();
            return b;
        }

        /// <summary>
        /// Reads back from the live window whether it is click-through, non-activating and excluded
        /// from capture.
        /// </summary>
        internal (bool click_through, bool no_activate, bool excluded) Flags()
        {
            nint hwnd = new WindowInteropHelper(this).Handle;
            int ex = GetWindowLong(hwnd, GWL_EXSTYLE);
            GetWindowDisplayAffinity(hwnd, out uint aff);
            return ((ex & WS_EX_TRANSPARENT) != 0, (ex & WS_EX_NOACTIVATE) != 0, aff == WDA_EXCLUDEFROMCAPTURE);
        }

        [DllImport("user32.dll", EntryPoint = "GetWindowDisplayAffinity")]
        static extern bool GetWindowDisplayAffinity(nint hWnd, out uint affinity);

        [DllImport("user32.dll", EntryPoint = "GetWindowLong")]
        static extern int GetWindowLong(nint hWnd, int index);

        [DllImport("user32.dll", EntryPoint = "SetWindowLong")]
        static extern int SetWindowLong(nint hWnd, int index, int value);

        [DllImport("user32.dll")]
        static extern nint GetForegroundWindow();

        [DllImport("user32.dll")]
        static extern bool SetWindowPos(nint hWnd, nint after, int x, int y, int cx, int cy, uint flags);

        const int GWL_EXSTYLE = -20;
        const int WS_EX_TRANSPARENT = 0x20;
        const int WS_EX_TOOLWINDOW = 0x80;
        const int WS_EX_LAYERED = 0x80000;
        const int WS_EX_NOACTIVATE = 0x8000000;
        const uint WDA_EXCLUDEFROMCAPTURE = 0x11;
        /// <summary>
        /// A handle value of -1 tells SetWindowPos to put the window in the topmost band.
        /// </summary>
        static readonly nint HWND_TOPMOST = new(-1);
        const uint SWP_NOSIZE = 0x0001;
        const uint SWP_NOMOVE = 0x0002;
        const uint SWP_NOACTIVATE = 0x0010;
        const uint SWP_NOOWNERZORDER = 0x0200;
    }
}
