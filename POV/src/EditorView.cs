/*
 * Builds the editor control for a single timeline: two static factories open either a library clip
 * or a saved project, and both go through one private constructor. The constructor stores the
 * caller's callbacks and creates the undo and redo buttons. It places the layout under a loading
 * cover and wires the timers. Both players share one set of media handlers. Undo history is kept
 * as a list of strings with a cursor. Playback, stills and hover previews are each driven by their
 * own DispatcherTimer. When the control is loaded it awaits one render and the first media open
 * before lifting the cover, and unloading stops the playback tick.
 */
namespace POV;

using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using POV.Playback;

/// <summary>The video editor: the whole timeline in one view.</summary>
public sealed partial class EditorView : UserControl
{
    private readonly string ffmpeg;
    private readonly Action back;
    private readonly Action libraryChanged;
    /// <summary>
    /// Held as a function rather than a value, so each call reads the settings as they are at that
    /// moment instead of a copy taken at construction.
    /// </summary>
    private readonly Func<Settings> settings;
    /// <summary>
    /// Null when the editor was opened through ForProject.
    /// </summary>
    private readonly ClipEntry? clip;
    /// <summary>
    /// Never null after construction, because the constructor falls back to a new, empty
    /// EditProject.
    /// </summary>
    private EditProject project;
    /// <summary>
    /// Keys compare case-insensitively, so two paths that differ only in letter case share one
    /// entry.
    /// </summary>
    private Dictionary<string, SourceInfo> sources = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Undo history as a list of strings; historyIndex starts at -1, meaning no entry is current
    /// yet.
    /// </summary>
    private readonly List<string> history = [];
    private int historyIndex = -1;
    private string? initialSnapshot;
    /// <summary>
    /// Used as a one-shot debounce: its Tick handler stops it before calling Commit, so starting it
    /// again before it fires pushes the commit back by another 450 ms.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer commitTimer = new()
    { Interval = TimeSpan.FromMilliseconds(450) };

    /// <summary>
    /// Playback tick, about 33 times a second at Normal dispatcher priority; the Unloaded handler
    /// stops it.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer tick = new(System.Windows.Threading.DispatcherPriority.Normal)
    { Interval = TimeSpan.FromMilliseconds(30) };
    /// <summary>
    /// One-shot like commitTimer; each firing starts RenderStillAsync and discards the task.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer stillTimer = new() { Interval = TimeSpan.FromMilliseconds(180) };
    /// <summary>
    /// Fires once, 120 ms after being started, and then shows whatever hoverWanted holds at that
    /// moment.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer hoverTimer = new() { Interval = TimeSpan.FromMilliseconds(120) };

    private readonly Grid stage = new()
    {
        Background = Brushes.Black,
        ClipToBounds = true,
        // Every coordinate in this editor is an ffmpeg coordinate (left = x);
        // a right-to-left layout would draw the picture mirrored.
        FlowDirection = FlowDirection.LeftToRight,
    };
    private readonly Border frame = new()
    { ClipToBounds = true, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };
    private readonly Canvas frameCanvas = new();

    private readonly Canvas videoHost = new();
    /// <summary>
    /// Not readonly, unlike camPlayer, so the player and standby references can be reassigned; the
    /// handlers attached in the constructor are attached to the two objects, not to these fields.
    /// </summary>
    private ClipPlayer player = new() { Stretch = Stretch.Fill, CloseWhenUnloaded = false };
    private ClipPlayer standby = new()
    { Stretch = Stretch.Fill, CloseWhenUnloaded = false, Visibility = Visibility.Hidden, IsMuted = true, Background = true };
    private (int Segment, string Path, double In)? standbyFor;        // what `standby` is open on
    private readonly ClipPlayer camPlayer = new()
    {
        CameraStream = true, Stretch = Stretch.UniformToFill,
        CloseWhenUnloaded = false, IsMuted = true, Visibility = Visibility.Collapsed,
    };
    private readonly Canvas camLayer = new() { IsHitTestVisible = false, ClipToBounds = true };
    private bool standbyReady;
    private readonly Image picture = new() { Stretch = Stretch.Fill };
    private readonly Image still = new() { Stretch = Stretch.Fill, Visibility = Visibility.Collapsed, IsHitTestVisible = false };
    private readonly Canvas overlay = new() { Background = Brushes.Transparent };
    private readonly TextBlock stageMessage = Ui.Text("", 13, "TextSecondary", wrap: true);
    private readonly TextBlock playIcon = Ui.Icon("\uE768", 14);
    private readonly TextBlock timeText = Ui.Text("0:00.0 / 0:00.0", 13, "TextSecondary");
    private readonly TextBlock rateText = Ui.Text("1×", 12.5, "TextSecondary");
    private readonly CheckBox loopBox = new() { Content = Loc.T("editor.loop"), IsChecked = true, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };

    private readonly ScrollViewer timelineScroll = new()
    { HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled };
    private readonly Canvas timeline = new()
    { Background = Brushes.Transparent, Height = 186, ClipToBounds = true,
      FlowDirection = FlowDirection.LeftToRight
    };

    /// <summary>
    /// Vertical bands of the 186-pixel timeline canvas. The ruler starts at 0, video runs 22 to 80,
    /// the lane runs 84 to 102, text starts at 106, and music runs 158 to 180.
    /// </summary>
    private const double TimelineLeft = 12, RulerTop = 0, VideoTop = 22, VideoHeight = 58;
    private const double LaneTop = 84, LaneHeight = 18;
    private const double TextTop = 106;
    private const double MusicTop = 158, MusicHeight = 22;

    private readonly Popup hoverPopup = new()
    { AllowsTransparency = true, Placement = System.Windows.Controls.Primitives.PlacementMode.Relative, IsHitTestVisible = false };
    private readonly Image hoverImage = new() { Width = 200, Stretch = Stretch.Uniform };
    private readonly TextBlock hoverTime = Ui.Text("", 11.5, "Text", wrap: false);
    private readonly TextBlock titleText = Ui.Text("", 20, "Text", FontWeights.SemiBold);
    private readonly TextBox titleBox = new()
    {
        FontSize = 18, MinWidth = 260, MaxWidth = 520, HorizontalAlignment = HorizontalAlignment.Left,
        MaxLength = 80, Visibility = Visibility.Collapsed, VerticalContentAlignment = VerticalAlignment.Center,
    };
    private readonly TextBlock subtitleText = Ui.Text("", 12, "TextMuted");
    private readonly TextBlock savedText = Ui.Text("", 12, "TextMuted");
    private readonly Button undoButton, redoButton;
    private readonly StackPanel panel = new() { Margin = new Thickness(0, 0, TimelineLeft, 0) };
    private readonly WrapPanel tabs = new() { Margin = new Thickness(0, 0, 0, 14) };
    private string tab = "clip";
    private double position;
    private bool playing;

    private int loadedSegment = -1;
    private string? loadedPath;
    private double? pendingSource;
    private bool opening;
    private double previewRate = 1;
    private readonly MediaPlayer musicPlayer = new();
    private string? musicLoaded;

    private string? selKind = "segment";   // "segment" | "overlay" | "text" | null
    private int selSeg, selItem = -1;
    private double zoomFactor = 1;

    private System.Threading.CancellationTokenSource? stillCancel;
    private System.Threading.CancellationTokenSource? exportCancel;
    private bool exporting;
    private double exportProgress;
    private string exportStatus = "";
    private (string path, long bytes, bool gif)? lastExport;
    private ProgressBar? exportBar;
    private TextBlock? exportText;

    /// <summary>
    /// Scratch folder under the system temp path; only its path is built here.
    /// </summary>
    private readonly string tempDir = Path.Combine(Path.GetTempPath(), "POV-edit");
    private readonly Dictionary<string, ImageSource> hoverCache = [];
    private (string path, double seconds)? hoverWanted;
    private bool loaded;
    private double? frozenPps;
    private double trimPad;
    private readonly System.Windows.Shapes.Rectangle playhead = new() { Width = 2, Fill = Brushes.White, IsHitTestVisible = false };
    /// <summary>
    /// A triangle 12 wide and 8 tall with its point at (0, 8), centred on x = 0 so it sits over the
    /// 2-pixel playhead when both share an x.
    /// </summary>
    private readonly System.Windows.Shapes.Polygon playheadCap = new()
    { Fill = Brushes.White, Points = [new Point(-6, 0), new Point(6, 0), new Point(0, 8)], IsHitTestVisible = false };

    private DragState? drag;
    private bool dragMoved;
    private double musicLength;

    /// <summary>
    /// Dark layer at alpha 200 of 255, so the editor stays faintly visible underneath; the Loaded
    /// handler hides it once FirstOpenAsync returns.
    /// </summary>
    private readonly Border loadingCover = new()
    {
        Background = new SolidColorBrush(Color.FromArgb(200, 17, 17, 18)),
        Child = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Width = 260,
            Children =
            {
                new TextBlock
                {
                    Text = Loc.T("editor.loading.your.clip"), FontSize = 16, FontWeight = FontWeights.SemiBold,
                    Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center,
                },
                new ProgressBar { IsIndeterminate = true, Height = 4, Margin = new Thickness(0, TimelineLeft, 0, 0) },
            },
        },
    };
    /// <summary>
    /// RunContinuationsAsynchronously keeps code awaiting this task from running inline inside
    /// whichever call completes it.
    /// </summary>
    private readonly TaskCompletionSource firstOpen = new(TaskCreationOptions.RunContinuationsAsynchronously);

    private string lookScope = "clip";
    private Dictionary<string, string> lookTiles = [];
    private (string, double)? lookTilesFor;
    private bool lookTilesLoading;

    private System.Threading.CancellationTokenSource? captionCancel;
    private string? captionStatus;
    private string tool = "select";
    private readonly WrapPanel toolRow = new() { Margin = new Thickness(0, 0, 0, 8) };

    private readonly OverlayLayer layer;

    private Rect cameraGrab;
    private Gesture gesture;

    private Point gestureStart;
    private string? handle;
    private string? before;
    private EditOverlay? drawing;
    private readonly List<(double X, double Y)> stroke = [];

    private EditOverlay? clipboardItem;

    private readonly Dictionary<string, (Border Layer, System.Windows.Shapes.Rectangle View, VisualBrush Brush)> liveBlurs = [];
    private string? lastColor;   // the colour last picked, for the next text or shape drawn
    private string stickerTab = "popular";

    private SourceInfo? pictureInfo;
    private UIElement? transportRow, timelineRow;

    private string cropAspect = "free";
    private bool replaceOriginal;
    private string saveStatus = "";
    private bool saving;
    private TextBox? textEditor;
    /// <summary>
    /// Four rows of 12.5 give a 50-pixel band.
    /// </summary>
    private const double OverlayRowHeight = 12.5;
    private const int OverlayRows = 4;

    #region Construction

    /// <summary>
    /// Marks the clip seen before building the view, and passes no project so the constructor
    /// starts an empty one.
    /// </summary>
    public static EditorView ForClip(ClipEntry clip, Func<Settings> settings, string ffmpeg,
        Action back, Action libraryChanged)
    {
        clip.MarkSeen();
        return new EditorView(null, clip, settings, ffmpeg, back, libraryChanged);
    }

    public static EditorView ForProject(EditProject project, Func<Settings> settings,
        string ffmpeg, Action back, Action libraryChanged)
        => new(project, null, settings, ffmpeg, back, libraryChanged);

    private EditorView(EditProject? project, ClipEntry? clip, Func<Settings> settings, string ffmpeg,
        Action back, Action libraryChanged)
    {
        // Created first in the body: field initializers have already run, but settings, project,
        // clip and the callbacks are still unassigned at this point.
        layer = new OverlayLayer(this);
        this.settings = settings;
        this.project = project ?? new EditProject();
        this.clip = clip;
        this.ffmpeg = ffmpeg;
        this.back = back;
        this.libraryChanged = libraryChanged;

        // Lets the view take keyboard focus, while the null FocusVisualStyle hides the dashed
        // focus rectangle WPF would otherwise draw.
        Focusable = true;
        FocusVisualStyle = null;

        // Built here rather than in a field initializer because each button needs the instance
        // methods Undo and Redo.
        undoButton = IconButton("\uE7A7", Loc.T("editor.undo.ctrl.z"), Undo);
        redoButton = IconButton("\uE7A6", Loc.T("editor.redo.ctrl.y"), Redo);

        // The cover comes second in the grid, so it draws on top of the layout until it is hidden.
        Content = new Grid
        {
            Children = { BuildLayout(), loadingCover },
        };

        commitTimer.Tick += (_, _) => { commitTimer.Stop(); Commit(); };
        tick.Tick += OnTick;
        stillTimer.Tick += (_, _) => { stillTimer.Stop(); _ = RenderStillAsync(); };
        hoverTimer.Tick += (_, _) =>
        {
            hoverTimer.Stop();
            // Does nothing unless a hover position was requested; on a cache hit the cached frame
            // shows immediately.
            if (hoverWanted is { } wanted)
            {
                // The key joins the path with the time in hundredths, so one file at different
                // times gets separate entries. On a miss, the image comes from ThumbnailCache for
                // the path alone, shown while LoadHoverAsync fetches the frame itself.
                var image = hoverCache.TryGetValue(wanted.path + "@" + Hundredths(wanted.seconds), out var cached)
                    ? cached
                    : ThumbnailCache.Get(wanted.path);
                if (image != null)
                {
                    // The path-only thumbnail is stored under the timed key, so a later tick for
                    // the same file and time finds it here without asking ThumbnailCache again.
                    hoverCache[wanted.path + "@" + Hundredths(wanted.seconds)] = image;
                    hoverImage.Source = image;
                    hoverTime.Text = Time(wanted.seconds);
                }
                // Started on both hit and miss, with its task discarded, so the exact frame can
                // replace the thumbnail when it arrives.
                _ = LoadHoverAsync();
            }
        };

        // Both players get the same handlers, so each handler must tell which player raised the
        // event. A failure runs OnMediaFailed and then OnSpareFailed, in the order they were
        // added.
        foreach (var f in new[] { player, standby })
        {
            f.MediaOpened += OnMediaOpened;
            f.MediaFailed += OnMediaFailed;
            f.MediaFailed += OnSpareFailed;
            f.MediaEnded += OnMediaEnded;
        }

        PreviewKeyDown += OnKeyDown;
        // The loaded flag is set before the first await, so code that runs during the awaits
        // already sees the view as loaded. The loading cover is lifted only after the first open
        // finishes.
        Loaded += async (_, _) =>
        {
            loaded = true;
            await Ui.RenderActionAsync();
            await FirstOpenAsync();
            HideLoadingCover();
        };
        // Only the playback tick is stopped here; the other timers and the players are left as
        // they are.
        Unloaded += (_, _) => tick.Stop();
    }
    #endregion
}
