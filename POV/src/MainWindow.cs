using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace POV;

/// <summary>
/// The window App opens: a list of places down the side (Home, Games, Albums, Friends, Live,
/// Admin, Settings), the recorder's state and its buttons under it, and the chosen page beside
/// it. A clip opens in the viewer, and from there in the editor; closing either goes back to the
/// page it came from. The library is read again on Refresh, and the page rebuilt from it.
/// </summary>
public sealed class MainWindow : Window
{
    readonly Func<Settings> settings;
    readonly Func<string?> ffmpeg;
    readonly Func<Task> saveClip, toggleRecording, toggleSession;
    readonly Action<Settings> saveSettings;

    readonly ContentControl content = new() { Focusable = false };
    readonly Border bannerHost = new() { Visibility = Visibility.Collapsed, Padding = new Thickness(16, 10, 16, 10) };
    readonly Border updateHost = new() { Visibility = Visibility.Collapsed, Padding = new Thickness(16, 8, 16, 8) };
    readonly Dictionary<string, RadioButton> nav = [];
    readonly Ellipse liveDot = new() { Width = 8, Height = 8, Margin = new Thickness(8, 0, 0, 0), Visibility = Visibility.Collapsed };
    readonly Border friendsBadge = new() { CornerRadius = new CornerRadius(8), Padding = new Thickness(6, 0, 6, 1), Margin = new Thickness(8, 0, 0, 0), Visibility = Visibility.Collapsed };
    readonly Ellipse statusDot = new() { Width = 9, Height = 9, Margin = new Thickness(0, 0, 8, 0) };
    readonly TextBlock statusText = Ui.Text("", 13, "TextSecondary", wrap: true);
    readonly Button recordButton, sessionButton;
    readonly ContentControl profile = new() { Focusable = false, Margin = new Thickness(0, 14, 0, 0) };
    readonly DispatcherTimer refreshTimer = new() { Interval = TimeSpan.FromMilliseconds(400) };

    IReadOnlyList<ClipEntry> clips = [];
    bool scanned;
    // Where the window is: a side-list place, or a list of clips ("game:", "album:", "liked",
    // "tagged"), or "viewer"/"editor" over the place in back.
    string place = "home";
    string back = "home";
    SettingsView? settingsView;
    ClipViewer? viewer;
    LivePage? livePage;
    string? settingsSection;

    public MainWindow(Func<Settings> settings, Func<string?> ffmpeg, Func<Task> saveClip, Func<Task> toggleRecording,
        Func<Task> toggleSession, Action<Settings> saveSettings)
    {
        this.settings = settings;
        this.ffmpeg = ffmpeg;
        this.saveClip = saveClip;
        this.toggleRecording = toggleRecording;
        this.toggleSession = toggleSession;
        this.saveSettings = saveSettings;

        Title = "POV";
        Width = 1320;
        Height = 840;
        MinWidth = 980;
        MinHeight = 600;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        SetResourceReference(BackgroundProperty, "AppBg");
        SetResourceReference(ForegroundProperty, "Text");
        if (Application.Current?.TryFindResource("UiFont") is FontFamily font) FontFamily = font;
        liveDot.SetResourceReference(Shape.FillProperty, "Record");
        friendsBadge.SetResourceReference(Border.BackgroundProperty, "Accent");
        updateHost.SetResourceReference(Border.BackgroundProperty, "Elevated");

        // ---- the side list
        var side = new DockPanel { Width = 232 };
        side.SetResourceReference(Panel.BackgroundProperty, "Surface");
        var logo = Ui.Text("POV", 22, "Text", FontWeights.Black);
        logo.Margin = new Thickness(22, 20, 0, 18);
        DockPanel.SetDock(logo, Dock.Top);
        side.Children.Add(logo);

        var bottom = new StackPanel { Margin = new Thickness(16, 12, 16, 18) };
        DockPanel.SetDock(bottom, Dock.Bottom);
        var save = Ui.Button(Loc.T("main.save.clip"), "\uE7C8", "AccentButton", () => _ = saveClip());
        save.HorizontalAlignment = HorizontalAlignment.Stretch;
        recordButton = Ui.Button(Loc.T("main.pause.recording"), null, "BaseButton", () => _ = toggleRecording());
        recordButton.Margin = new Thickness(0, 8, 0, 0);
        sessionButton = Ui.Button(Loc.T("main.start.long.recording"), null, "BaseButton", () => _ = toggleSession());
        sessionButton.Margin = new Thickness(0, 8, 0, 14);
        var status = new DockPanel();
        statusDot.VerticalAlignment = VerticalAlignment.Top;
        statusDot.Margin = new Thickness(0, 4, 8, 0);
        DockPanel.SetDock(statusDot, Dock.Left);
        status.Children.Add(statusDot);
        status.Children.Add(statusText);
        bottom.Children.Add(status);
        bottom.Children.Add(new Border { Height = 12 });
        bottom.Children.Add(save);
        bottom.Children.Add(recordButton);
        bottom.Children.Add(sessionButton);
        var rule = new Border { Height = 1 };
        rule.SetResourceReference(Border.BackgroundProperty, "Border");
        bottom.Children.Add(rule);
        bottom.Children.Add(profile);
        side.Children.Add(bottom);

        var places = new StackPanel { Margin = new Thickness(12, 0, 12, 0) };
        void Place(string key, string glyph, string label, UIElement? extra = null)
        {
            var words = Ui.Row(Ui.Icon(glyph, 16), new Border { Width = 12 }, Ui.Text(label, 14.5, "Text", FontWeights.SemiBold));
            if (extra != null) words.Children.Add(extra);
            var item = new RadioButton { GroupName = "places", Content = words, Tag = key };
            item.SetResourceReference(StyleProperty, "NavItem");
            // Click, not Checked: a click on the place already lit (Games, under one game's clips) still goes there.
            item.Click += (_, _) => Show(key);
            nav[key] = item;
            places.Children.Add(item);
        }
        var badgeText = Ui.Text("", 11.5, "OnAccent", FontWeights.Bold);
        friendsBadge.Child = badgeText;
        Place("home", "\uE80F", Loc.T("main.home"));
        Place("games", "\uE7FC", Loc.T("main.games"));
        Place("albums", "\uE8B7", Loc.T("main.albums"));
        Place("friends", "\uE716", Loc.T("main.friends"), friendsBadge);
        Place("live", "\uE93E", Loc.T("main.live"), liveDot);
        Place("admin", "\uE7EF", Loc.T("main.admin"));
        Place("settings", "\uE713", Loc.T("main.settings"));
        nav["admin"].Visibility = Visibility.Collapsed;
        side.Children.Add(places);

        // ---- the page, under the banner and the update bar
        var right = new DockPanel();
        DockPanel.SetDock(bannerHost, Dock.Top);
        DockPanel.SetDock(updateHost, Dock.Top);
        right.Children.Add(bannerHost);
        right.Children.Add(updateHost);
        right.Children.Add(content);

        var root = new Grid();
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(right, 1);
        root.Children.Add(side);
        root.Children.Add(right);
        Content = root;

        refreshTimer.Tick += (_, _) => { refreshTimer.Stop(); Refresh(); };
        Closed += (_, _) => { refreshTimer.Stop(); viewer?.Stop(); };
        Loaded += (_, _) =>
        {
            UpdateProfile();
            UpdateNotificationBadge();
            UpdateLive();
            ShowBanner();
            if (App.Updates?.ReadyVersion is { } ready) ShowUpdateReady(ready);
            if (!scanned) Refresh();
        };
        SetStatus(false);
    }

    // ---- what App calls

    /// <summary>True when the screen is too short for a page of minHeight to show whole.</summary>
    public static bool ShortScreen(double minHeight) => SystemParameters.WorkArea.Height < minHeight;

    /// <summary>Reads the library again and redraws the page from it (the viewer and editor stay as they are).</summary>
    public async void Refresh()
    {
        var current = settings();
        clips = await Task.Run(() => ClipLibrary.Scan(current).ToList());
        scanned = true;
        // Only the pages built from the library are redrawn.
        if (place is "home" or "games" or "albums" or "liked" or "tagged" || place.StartsWith("game:") || place.StartsWith("album:"))
            Show(place);
    }

    /// <summary>A Refresh a moment from now, so a burst of changes reads the library once.</summary>
    public void RefreshSoon()
    {
        refreshTimer.Stop();
        refreshTimer.Start();
    }

    public void SetStatus(bool recording, string? what = null, bool session = false)
    {
        statusDot.SetResourceReference(Shape.FillProperty, recording ? "Record" : "TextMuted");
        statusText.Text = !recording ? what ?? Loc.T("main.not.recording")
            : session ? Loc.F("main.long.recording.0", what ?? "") : Loc.F("main.recording.0", what ?? "");
        recordButton.Content = recording ? Loc.T("main.pause.recording") : Loc.T("main.start.recording");
        sessionButton.Content = session ? Loc.T("main.stop.long.recording") : Loc.T("main.start.long.recording");
    }

    public void ShowLibrary() => Show("home");

    /// <summary>Settings, opened on section when one is named (the English section name).</summary>
    public void ShowSettings(string? section)
    {
        settingsSection = section;
        Show("settings");
    }

    /// <summary>The announcement bar at the top, or none.</summary>
    public void ShowBanner()
    {
        if (Banner.Current is not { } banner)
        {
            bannerHost.Visibility = Visibility.Collapsed;
            return;
        }
        bannerHost.Background = Ui.Res(banner.Critical ? "Record" : "Accent");
        bannerHost.Child = Banner.Build(banner, bannerHost.Background, UpdateNow);
        bannerHost.Visibility = Visibility.Visible;
    }

    /// <summary>The banner's Update now: RestartToUpdate installs only a downloaded version, so one not
    /// here yet is fetched first (nothing happens when there is none).</summary>
    static async void UpdateNow()
    {
        if (App.Updates is { ReadyVersion: null } updates && await updates.CheckAsync() == null) return;
        ((App)Application.Current).RestartToUpdate();
    }

    /// <summary>A downloaded update waits: a bar offers the restart that installs it.</summary>
    public void ShowUpdateReady(string version)
    {
        var restart = Ui.Button(Loc.T("main.restart.now"), "\uE777", "AccentButton", () => ((App)Application.Current).RestartToUpdate());
        DockPanel.SetDock(restart, Dock.Right);
        var words = Ui.Text(Loc.F("main.pov.0.is.ready.restart.to.update", version), 14, "Text", FontWeights.SemiBold);
        words.VerticalAlignment = VerticalAlignment.Center;
        updateHost.Child = new DockPanel { Children = { restart, words } };
        updateHost.Visibility = Visibility.Visible;
    }

    /// <summary>Opens the clip at path in the viewer, on its sharing tab.</summary>
    public async void ShareClip(string path)
    {
        if (Find(path) == null) { clips = await Task.Run(() => ClipLibrary.Scan(settings()).ToList()); scanned = true; }
        if (Find(path) is not { } entry) return;
        OpenClip(entry, clips);
        viewer?.ShowShare();
    }

    /// <summary>The Live place's dot, and the Live page itself when it's showing.</summary>
    public void UpdateLive()
    {
        liveDot.Visibility = Live.IsLive ? Visibility.Visible : Visibility.Collapsed;
        if (place == "live") livePage?.Update();
    }

    /// <summary>How many notifications are unread, on the Friends place.</summary>
    public void UpdateNotificationBadge()
    {
        ((TextBlock)friendsBadge.Child).Text = Social.Unread > 99 ? "99+" : Social.Unread.ToString();
        friendsBadge.Visibility = Social.Unread > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Who is signed in, at the foot of the side list; the admin place only for an admin.</summary>
    public async void UpdateProfile()
    {
        if (Account.User is { } user && Account.SignedIn)
        {
            var name = Ui.Text(user.Name, 14, "Text", FontWeights.SemiBold);
            var row = Ui.Row(PeopleUi.Avatar(user, 28), new Border { Width = 10 }, name);
            var button = new Button { Content = row, ToolTip = Loc.T("main.my.account"), HorizontalContentAlignment = HorizontalAlignment.Left };
            button.SetResourceReference(StyleProperty, "GhostButton");
            button.Click += (_, _) => ShowSettings("My Account");
            profile.Content = button;
        }
        else
        {
            profile.Content = Ui.Button(Loc.T("main.sign.in.with.discord"), "\uE77B", "GhostButton", () => _ = PeopleUi.SignInAsync());
        }
        settingsView?.AccountChanged();
        var admin = await AdminApi.IsAdminAsync();
        nav["admin"].Visibility = admin ? Visibility.Visible : Visibility.Collapsed;
        if (!admin && place == "admin") Show("home");
    }

    // ---- moving between pages

    void Show(string key)
    {
        if (place == "viewer" && key != "viewer") viewer?.Stop();
        if (key is not ("viewer" or "editor")) back = key;
        place = key;
        livePage = null;
        // The badge sits on Friends: going there is reading them.
        if (key == "friends") _ = Social.MarkReadAsync();
        var top = key.Split(':')[0] switch
        {
            "game" => "games",
            "album" or "liked" or "tagged" => "albums",
            var k => k,
        };
        foreach (var (name, item) in nav) item.IsChecked = name == top;
        var list = clips;
        content.Content = key switch
        {
            "home" => new HomePage(list, OpenGame, clip => OpenClip(clip, list)),
            "games" => new GamesPage(list, OpenGame),
            "albums" => new AlbumsPage(list, OpenShortcut, OpenAlbum),
            "friends" => new FriendsPage(settings, RefreshSoon, OpenAlbum),
            "live" => livePage = new LivePage(settings, () => ShowSettings("POV: Live"), OpenPath),
            "admin" => new AdminPage(),
            "settings" => settingsView ??= new SettingsView(settings, ffmpeg, saveSettings),
            "liked" => ClipList(Loc.T("pages.liked"), list.Where(c => c.IsFavorite)),
            "tagged" => ClipList(Loc.T("pages.clips.you.are.in"),
                list.Where(c => Account.User is { } me && People.IsTagged(c.FilePath, me.Id))),
            _ when key.StartsWith("game:") => ClipList(key[5..], list.Where(c => c.Game == key[5..])),
            _ when key.StartsWith("album:") => ClipList(key[6..], list.Where(c => Albums.Contains(key[6..], c.FilePath))),
            _ => content.Content,
        };
        // Settings is kept between visits, with a fresh copy of the settings each time.
        if (key == "settings") { settingsView!.Reset(settingsSection); settingsSection = null; }
    }

    void OpenGame(string game) => Show("game:" + game);
    void OpenAlbum(string album) => Show("album:" + album);

    /// <summary>The tiles at the top of Albums: questions put to the library rather than albums.</summary>
    void OpenShortcut(string name)
    {
        switch (name)
        {
            case "Games": Show("games"); break;
            case "Liked": Show("liked"); break;
            case "Clips You Are In": Show("tagged"); break;
            case "Recently Deleted":
                // Deleted clips go to the Recycle Bin, so that is where they are.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "shell:RecycleBinFolder") { UseShellExecute = true });
                break;
            default: OpenAlbum(name); break;
        }
    }

    ClipEntry? Find(string path) => clips.FirstOrDefault(c => string.Equals(c.FilePath, path, StringComparison.OrdinalIgnoreCase));

    void OpenPath(string path)
    {
        if (Find(path) is { } entry) OpenClip(entry, clips);
    }

    void OpenClip(ClipEntry entry, IReadOnlyList<ClipEntry> list)
    {
        viewer?.Stop();
        viewer = new ClipViewer(entry, list, ffmpeg(), () => { Show(back); RefreshSoon(); }, OpenEditor, Delete);
        Show("viewer");
        content.Content = viewer;
    }

    void OpenEditor(ClipEntry entry)
    {
        if (ffmpeg() is not { } tool)
        {
            Dialogs.Show(this, Loc.T("main.the.editor.needs.ffmpeg"), Loc.T("main.edit"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        viewer?.Stop();
        var editor = EditorView.ForClip(entry, settings, tool, () => Show(back), RefreshSoon);
        Show("editor");
        content.Content = editor;
    }

    /// <summary>
    /// The viewer's delete: to the Recycle Bin, with the clip's records. False when it couldn't go
    /// (already gone, or held), so the viewer shows the clip again rather than closing.
    /// </summary>
    bool Delete(ClipEntry entry)
    {
        var path = entry.FilePath;
        if (!File.Exists(path)) { RefreshSoon(); return false; }
        try
        {
            SafeDelete.ToRecycleBin(path, new WindowInteropHelper(this).Handle);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or OperationCanceledException)
        {
            Dialogs.Show(this, ex.Message, Loc.T("main.delete"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
        Thumbnails.Delete(path);
        Favorites.Set(path, false);
        Albums.Removed(path);
        People.Removed(path);
        ProfileClips.Removed(path);
        clips = clips.Where(c => c != entry).ToList();
        RefreshSoon();
        return true;
    }

    /// <summary>A titled grid of clips, newest first; a click opens one in the viewer among them.</summary>
    FrameworkElement ClipList(string title, IEnumerable<ClipEntry> chosen)
    {
        var list = chosen.OrderByDescending(c => c.Created).ToList();
        var root = new StackPanel { Margin = new Thickness(32, 26, 32, 30) };
        root.Children.Add(Ui.Text(title, 24, "Text", FontWeights.Bold));
        var count = Ui.Text(Loc.F("main.0.clips", list.Count), 13.5, "TextSecondary");
        count.Margin = new Thickness(0, 4, 0, 18);
        root.Children.Add(count);
        if (list.Count == 0)
            return Pages.Themed(this, Pages.Placeholder("\uE8B7", title, Loc.T("main.nothing.here.yet")));
        var grid = new WrapPanel();
        foreach (var clip in list)
        {
            var picture = new Border { Height = 135, CornerRadius = new CornerRadius(6), ClipToBounds = true, Child = Pages.Thumb(clip) };
            picture.SetResourceReference(Border.BackgroundProperty, "Elevated");
            var name = Ui.Text(clip.DisplayTitle, 14, "Text", FontWeights.SemiBold);
            name.Margin = new Thickness(0, 8, 0, 2);
            var card = new StackPanel
            {
                Width = 240, Margin = new Thickness(0, 0, 16, 20), Cursor = Cursors.Hand, Background = Brushes.Transparent,
                Children = { picture, name, Ui.Text(clip.Game + " · " + clip.Created.ToString("d MMM yyyy"), 12.5, "TextMuted") },
            };
            card.MouseLeftButtonUp += (_, _) => OpenClip(clip, list);
            grid.Children.Add(card);
        }
        root.Children.Add(grid);
        return Pages.Themed(this, Pages.Scroll(root));
    }
}
