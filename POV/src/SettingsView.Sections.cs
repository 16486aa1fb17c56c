/*
 * Builds the settings window's shell: a search-filtered sidebar of grouped sections and a
 * scrolling content pane that one page at a time fills. Every page edits `draft`, a private copy
 * of the current settings, and marks each edit through Changed, which restarts a 700 ms timer.
 * Only when that timer fires is the draft normalised and a fresh copy handed to onSave, so a burst
 * of edits becomes one save. Picking a sidebar item sets `section` and calls Render, which stops
 * any timers the previous page started before building the new page. Unloading the control or
 * calling Reset first flushes a pending save, so no edit is lost.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;

namespace POV;

public sealed partial class SettingsView : UserControl
{
    // ===================================================================
    //  Shell
    // ===================================================================

    internal static readonly (string Group, string[] Sections)[] Sections =
    [
        ("Record and Clip", new[] { "Capture Hotkeys", "Recorder Settings", "Quality", "Audio", "Video Overlays", "Camera", "Screen Recording", "Console" }),
        ("Game Settings", new[] { "Custom Game Settings", "Auto Clipping", "PC Storage" }),
        ("Account & Profile", new[] { "My Account", "Connected Accounts", "POV Discord Bot", "Privacy & Security" }),
        ("App Settings", new[] { "Themes", "POV: Live", "Video Editor", "Sound Alerts", "Overlay", "Startup", "About" }),
    ];

    /// <summary>
    /// Reads the live settings; called once here and again by Reset to start a new draft from them.
    /// </summary>
    readonly Func<Settings> current;
    /// <summary>
    /// Returns the ffmpeg path, or null when there is none.
    /// </summary>
    readonly Func<string?> ffmpeg;
    readonly Action<Settings> onSave;
    /// <summary>
    /// Debounce timer: while it runs, an edit is still waiting to be saved.
    /// </summary>
    readonly DispatcherTimer saveTimer;
    readonly TextBox search;
    Settings draft;
    DispatcherTimer? meterTimer;
    const int MaxMixerRows = 12;
    const double MeterWidth = 150;
    string? themeMessage;

    public SettingsView(Func<Settings> current, Func<string?> ffmpeg, Action<Settings> onSave)
    {
        this.current = current;
        this.ffmpeg = ffmpeg;
        this.onSave = onSave;
        // Cloned so edits stay in the draft and never touch the live settings until a save.
        draft = current().Clone();

        saveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(700) };
        saveTimer.Tick += (_, _) =>
        {
            // Stopped first so the save happens once per burst rather than every 700 ms.
            saveTimer.Stop();
            draft.Normalize();
            // A clone is passed so edits made after the save can't change what was handed over.
            onSave(draft.Clone());
        };

        var root = new Grid { Background = Ui.Res("AppBg") };
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(320) });
        // The sidebar keeps a fixed 320 px and the page pane takes the rest.
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // Sidebar, search up top, nothing below it: the sections are few enough to read.
        search = new TextBox { Style = St("Input"), Background = Ui.Res("Elevated"), FontSize = 15 };
        var searchHint = Ui.Text(Loc.T("settings.search.settings"), 15, "TextMuted");
        // The hint sits on top of the box in the same cell; without this it would swallow clicks
        // meant for the box.
        searchHint.IsHitTestVisible = false;
        searchHint.Margin = new Thickness(14, 0, 0, 0);
        // The hint shows only while the box is empty, and every keystroke refilters the sidebar.
        search.TextChanged += (_, _) => { searchHint.Visibility = search.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed; FilterNav(); };

        var sidebar = new DockPanel { Background = Ui.Res("Elevated") };
        var searchBar = new Grid { Margin = new Thickness(12, 12, 12, 12), Children = { search, searchHint } };
        DockPanel.SetDock(searchBar, Dock.Top);
        sidebar.Children.Add(searchBar);
        // nav has to be filled before the ScrollViewer below takes it as content.
        BuildNav();
        sidebar.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = nav, Padding = new Thickness(12, 4, 12, 20) });
        root.Children.Add(sidebar);

        Grid.SetColumn(contentScroll, 1);
        root.Children.Add(contentScroll);

        Content = root;
        // Closing the window with a change still waiting would otherwise drop it.
        Unloaded += (_, _) => SaveNow();
    }

    void SaveNow()
    {
        // Flush if a change is still waiting, so closing the window never keeps one.
        if (!saveTimer.IsEnabled) return;
        saveTimer.Stop();
        draft.Normalize();
        onSave(draft.Clone());
    }

    /// <summary>A fresh copy of the settings, optionally opened on a particular section.</summary>
    public void Reset(string? openSection = null)
    {
        // Saves the old draft before it is replaced, or its last edits would be lost.
        SaveNow();
        draft = current().Clone();
        // An unknown or null section keeps whatever page was already selected.
        if (openSection is not null && navItems.ContainsKey(openSection)) section = openSection;
        // Checking the button renders only if it wasn't already checked, so the explicit Render
        // below covers the case where Checked doesn't fire.
        navItems[section].IsChecked = true;
        Render();
    }

    /// <summary>Marks a change to save; the save waits until changes stop for a moment.</summary>
    void Changed()
    {
        // Stop then Start pushes the save a full 700 ms past the latest edit.
        saveTimer.Stop();
        saveTimer.Start();
    }

    // ---------- navigation ----------

    readonly StackPanel nav = new();
    readonly ScrollViewer contentScroll = new() { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    readonly Dictionary<string, RadioButton> navItems = new();
    /// <summary>
    /// The page shown first, and the one kept when Reset gets no usable section.
    /// </summary>
    string section = "Capture Hotkeys";

    /// <summary>
    /// Returns every group as it stands; BuildNav and FilterNav both go through it, so they always
    /// agree on which items exist.
    /// </summary>
    IEnumerable<(string Group, string[] Sections)> VisibleSections() => Sections;

    void BuildNav()
    {
        foreach (var (group, items) in VisibleSections())
        {
            // Group text comes from its slug, e.g. "Record and Clip" looks up
            // "settings.group.record.and.clip".
            var header = Ui.Text(Loc.T("settings.group." + Slug(group)), 12.5, "TextMuted", FontWeights.Bold);
            // Only the first header gets the small 8 px top gap; later groups are spaced 22 px
            // apart.
            header.Margin = new Thickness(8, nav.Children.Count == 0 ? 8 : 22, 0, 8);
            // The group name in Tag is how FilterNav finds this header again.
            header.Tag = group;
            nav.Children.Add(header);
            foreach (var name in items)
            {
                var item = new RadioButton
                {
                    Style = St("NavItem"), GroupName = "settings", Content = SectionTitle(name), Tag = name,
                };
                item.Checked += (_, _) => { section = name; Render(); };
                // Keyed by the English section name, which is also what `section` and Render's
                // switch use.
                navItems[name] = item;
                nav.Children.Add(item);
            }
        }
    }

    /// <summary>Hides what doesn't match the search and any group left with nothing in it.</summary>
    void FilterNav()
    {
        var query = search.Text.Trim();
        foreach (var (group, items) in VisibleSections())
        {
            var any = false;
            foreach (var name in items)
            {
                // A section matches on its English name, its translated title or its keywords,
                // each as a case-insensitive substring; "nvenc" finds Quality and an empty query
                // shows everything.
                var match = query.Length == 0 || name.Contains(query, StringComparison.OrdinalIgnoreCase)
                    || SectionTitle(name).Contains(query, StringComparison.OrdinalIgnoreCase)
                    || Keywords(name).Contains(query, StringComparison.OrdinalIgnoreCase);
                navItems[name].Visibility = match ? Visibility.Visible : Visibility.Collapsed;
                any |= match;
            }
            // Only headers are TextBlocks in nav, so this finds the group's header by its Tag.
            foreach (var header in nav.Children.OfType<TextBlock>().Where(t => (string)t.Tag == group))
                header.Visibility = any ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    static string SectionTitle(string id) => Loc.T("settings.section." + Slug(id));

    /// <summary>Turns a section or group name into the dotted key part its text is looked up by.</summary>
    static string Slug(string text) =>
        string.Join(".", Regex.Matches(text.ToLowerInvariant(), "[a-z0-9]+").Select(m => m.Value));

    /// <summary>Words that find a section even when its title doesn't say it. Kept in English:
    /// they're search terms people type, not UI text.</summary>
    static string Keywords(string name) => name switch
    {
        "Capture Hotkeys" => "clip key screenshot bookmark long recording voice clip that",
        "Recorder Settings" => "mode session game switching ram memory buffer",
        "Quality" => "resolution fps bitrate encoder codec gpu nvenc",
        "Audio" => "microphone mic noise gate suppression push to talk tracks discord",
        "Screen Recording" => "monitor cursor desktop",
        "Console" => "xbox playstation ps5 ps4 capture card elgato avermedia hdmi hdcp now playing remote play phone remote qr import onedrive usb share button hdr stream deck",
        "Custom Game Settings" => "games exe detection",
        "Auto Clipping" => "kills cs2 league dota minecraft events",
        "PC Storage" => "folder location disk limit delete import",
        "Themes" => "theme color colour skin code partner background appearance",
        "POV: Live" => "stream streaming live go live twitch youtube kick broadcast key",
        "Sound Alerts" => "sounds volume chime",
        "Overlay" => "notifications in-game",
        "Startup" => "windows launch minimized",
        "About" => "version licenses log ffmpeg",
        _ => "",
    };

    /// <summary>Builds the chosen section's page, stopping whatever the last page left running.</summary>
    void Render()
    {
        // The meter, camera preview and placer belong to the page being replaced; left running
        // they would keep working on controls no longer shown.
        meterTimer?.Stop();
        meterTimer = null;
        cameraPreviewTimer?.Stop();
        cameraPreviewTimer = null;
        placer = null;

        var page = new StackPanel { MaxWidth = 960, Margin = new Thickness(48, 40, 48, 60) };
        // A section missing from this switch leaves an empty page.
        switch (section)
        {
            case "Capture Hotkeys": CaptureHotkeys(page); break;
            case "Recorder Settings": RecorderSettings(page); break;
            case "Quality": Quality(page); break;
            case "Audio": Audio(page); break;
            case "Video Overlays": VideoOverlays(page); break;
            case "Camera": CameraPage(page); break;
            case "Screen Recording": ScreenRecording(page); break;
            case "Console": ConsoleRecording(page); break;
            case "Custom Game Settings": CustomGames(page); break;
            case "Auto Clipping": AutoClipping(page); break;
            case "PC Storage": PcStorage(page); break;
            case "My Account": MyAccount(page); break;
            case "Connected Accounts": ConnectedAccounts(page); break;
            case "POV Discord Bot": DiscordBot(page); break;
            case "Privacy & Security": Privacy(page); break;
            case "Themes": ThemesPage(page); break;
            case "POV: Live": LiveSettings(page); break;
            case "Video Editor": VideoEditor(page); break;
            case "Sound Alerts": SoundAlerts(page); break;
            case "Overlay": Overlay(page); break;
            case "Startup": Startup(page); break;
            case "About": About(page); break;
        }
        contentScroll.Content = page;
        // Each page starts at the top instead of keeping the last page's scroll position.
        contentScroll.ScrollToTop();
    }

    // ---------- building blocks ----------

    void Header(StackPanel page, string glyph, string title, string description, bool learnMore = true, bool titleIcon = true)
    {
        var icon = Ui.Icon(glyph, 52, "TextSecondary");
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        if (titleIcon) page.Children.Add(icon);
        var heading = Ui.Text(title, 21, "Text", FontWeights.Bold);
        heading.HorizontalAlignment = HorizontalAlignment.Center;
        heading.Margin = new Thickness(0, 18, 0, 10);
        page.Children.Add(heading);
        var paragraph = new TextBlock
        {
            TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, FontSize = 14.5,
            Foreground = Ui.Res("Text"), MaxWidth = 640, HorizontalAlignment = HorizontalAlignment.Center,
        };
        paragraph.Inlines.Add(description);
        if (learnMore)
        {
            var link = new Hyperlink(new Run(Loc.T("settings.learn.more")))
            {
                Foreground = Ui.Res("Accent"), TextDecorations = null,
            };
            // Opens README.md when it sits beside the app, otherwise the copy under Licenses.
            link.Click += (_, _) => Ui.OpenShipped(File.Exists(Path.Combine(AppContext.BaseDirectory, "README.md"))
                ? "README.md" : Path.Combine("Licenses", "README.txt"));
            paragraph.Inlines.Add(" ");
            paragraph.Inlines.Add(link);
        }
        page.Children.Add(paragraph);
        // A fixed 36 px gap between the header and the first card.
        page.Children.Add(new Border { Height = 36 });
    }

    /// <summary>A titled card. Returns the panel its rows go into.</summary>
    StackPanel Card(StackPanel page, string title, UIElement? headerRight = null)
    {
        var body = new StackPanel();
        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 16) };
        if (headerRight is not null)
        {
            // Docked right and added before the title so the title, as the last child, fills the
            // remaining width.
            DockPanel.SetDock(headerRight, Dock.Right);
            header.Children.Add(headerRight);
        }
        header.Children.Add(Ui.Text(title, 16.5, "Text", FontWeights.Bold));

        page.Children.Add(new Border
        {
            Background = Ui.Res("Surface"), CornerRadius = new CornerRadius(10),
            Padding = new Thickness(20, 18, 20, 6), Margin = new Thickness(0, 0, 0, 16),
            Child = new StackPanel { Children = { header, new Border { Height = 1, Background = Ui.Res("Border") }, body } },
        });
        // The card's body panel, not the card itself, is returned, so rows land under the divider.
        return body;
    }
}
