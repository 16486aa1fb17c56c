/*
 * Builds two WPF pages over one list of clip entries. The albums page shows fixed smart-collection
 * shortcut tiles above the user's albums, and the games page groups video clips by game. Neither
 * page navigates by itself: each hands a shortcut name, album name or game key to a callback
 * supplied by the caller. AlbumsPage rebuilds only its album area through Render after an album is
 * created, renamed or deleted, reading Albums.All each time. The clip list it was constructed with
 * does not change. GamesPage builds all of its content once, in its constructor.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace POV;

/// <summary>Smart collections and the user's own albums.</summary>
public sealed class AlbumsPage : UserControl {
    /// <summary>
    /// Shared by the album cards and by the empty-state panel, so both show the same folder glyph.
    /// </summary>
    private const string FolderGlyph = "\uE8B7";
    /// <summary>
    /// The snapshot given at construction. Album member paths are resolved against it, so a card
    /// counts only clips that appear in this list.
    /// </summary>
    private readonly IReadOnlyList<ClipEntry> clips;
    private readonly Action<string> openAlbum;
    /// <summary>
    /// Render clears and refills only this panel. The shortcut tiles and the albums header built in
    /// the constructor survive every redraw.
    /// </summary>
    private readonly StackPanel albumArea = new();

    /// <summary>
    /// openShortcut receives the English name from the collections table below, not the localized
    /// label shown on the tile.
    /// </summary>
    public AlbumsPage(IReadOnlyList<ClipEntry> clips, Action<string> openShortcut, Action<string> openAlbum) {
        this.clips = clips;
        this.openAlbum = openAlbum;
        var root = new StackPanel { Margin = new Thickness(16, 24, 16, 24) };
        root.Children.Add(Ui.Text(Loc.T("pages.albums"), 24, fontWeight: FontWeights.Bold));

        // Smart collections have no album behind them — they ask the library
        // a question. Albums below hold clips you chose yourself.
        var collections = new[] {
            ("\uE7FC", "Games"), ("\uEB52", "Liked"), ("\uE8FA", "Clips You Are In"),
            ("\uE724", "Sent by friends"), ("\uE74D", "Recently Deleted"),
        };
        var shortcuts = new UniformWrapPanel {
            MinItemWidth = 220, Gap = 12, Margin = new Thickness(0, 18, 0, 26),
        };
        foreach (var (icon, name) in collections) {
            // The label's localization key is built from the name: lower-cased, split into runs of
            // letters and digits, at most six runs joined with dots, and prefixed with "pages.".
            // For example, "Clips You Are In" becomes "pages.clips.you.are.in" and "Sent by
            // friends" becomes "pages.sent.by.friends".
            var tile = new Border {
                Background = Ui.Res("Elevated"), BorderBrush = Ui.Res("Border"), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6), Height = 50, Padding = new Thickness(18, 0, 18, 0),
                Cursor = Cursors.Hand,
                Child = Ui.Row(Ui.Icon(icon, 18, "Text"), new Border { Width = 14 }, Ui.Text(
                    Loc.T("pages." + string.Join(".", System.Text.RegularExpressions.Regex
                            .Matches(name.ToLowerInvariant(), "[a-z0-9]+")
                            .Select(m => m.Value).Take(6))),
                    15, fontWeight: FontWeights.SemiBold)),
            };
            tile.MouseEnter += (_, _) => tile.Background = Ui.Res("SurfaceHover");
            // Restores the same resource brush set when the tile was created; the two must stay in
            // step.
            tile.MouseLeave += (_, _) => tile.Background = Ui.Res("Elevated");
            tile.MouseLeftButtonUp += (_, _) => openShortcut(name);
            shortcuts.Children.Add(tile);
        }
        root.Children.Add(shortcuts);

        var albumsHeader = new DockPanel();
        var create = Ui.Button(Loc.T("pages.create.album"), "\uE710", "GhostButton", CreateAlbum);
        // The DockPanel's last child fills the remaining space, so the button is docked right and
        // added before the title text.
        DockPanel.SetDock(create, Dock.Right);
        albumsHeader.Children.Add(create);
        albumsHeader.Children.Add(Ui.Text(Loc.T("pages.my.albums"), 16, fontWeight: FontWeights.Bold));
        root.Children.Add(albumsHeader);
        // The one-pixel rule is pulled up by one pixel with a negative top margin, so it overlaps
        // the bottom edge of the header row.
        root.Children.Add(new Border {
            Height = 1, Background = Ui.Res("Border"),
            Margin = new Thickness(0, -1, 0, 0),
        });

        root.Children.Add(albumArea);
        Render();
        Content = Pages.Themed(this, Pages.Scroll(root));
    }

    private void CreateAlbum() {
        // A null result leaves the albums unchanged and skips the redraw. Any other string,
        // including an empty one, goes to Albums.Create.
        var name = Ui.Prompt(Loc.T("pages.new.album"), "Create", "", Loc.T("pages.album.name"));
        if (name is not null) {
            Albums.Create(name);
            Render();
        }
    }

    /// <summary>
    /// Clears the album area and either shows the empty state with its own create button or lays
    /// out one card per album, in the order Albums.All returns them.
    /// </summary>
    private void Render() {
        albumArea.Children.Clear();
        var all = Albums.All;
        if (all.Count == 0) {
            albumArea.Children.Add(Empty(Loc.T("pages.your.albums.here"), Loc.T("pages.organize.your.clips.into.albums.for"),
                Ui.Button(Loc.T("pages.create.album"), null, "BaseButton", CreateAlbum)));
            return;
        }

        // Case-insensitive, so paths differing only in letter case map to one entry. If the list
        // holds such duplicates, the later clip wins.
        var byPath = new Dictionary<string, ClipEntry>(StringComparer.OrdinalIgnoreCase);
        foreach (var c in clips) {
            byPath[c.FilePath] = c;
        }

        // Not a Grid: album names are unbounded, and a Grid can't wrap.
        var grid = new UniformWrapPanel {
            MinItemWidth = 260, Gap = 16, Margin = new Thickness(0, 22, 0, 0),
        };
        foreach (var album in all) {
            // Album paths missing from the clip list are dropped silently, so a card's count and
            // hero image cover only the clips that could be resolved. The album's own order is
            // kept.
            grid.Children.Add(AlbumCard(album.Name,
                album.Clips.Where(byPath.ContainsKey).Select(c => byPath[c]).ToList()));
        }
        albumArea.Children.Add(grid);
    }

    /// <summary>
    /// The tile layers a folder icon under the optional thumbnail, so an album without resolvable
    /// clips still shows something.
    /// </summary>
    private FrameworkElement AlbumCard(string name, List<ClipEntry> members) {
        var tile = new Grid { Background = Ui.Res("Surface") };
        var folder = Ui.Icon(FolderGlyph, 44, "TextMuted");
        folder.HorizontalAlignment = HorizontalAlignment.Center;
        tile.Children.Add(folder);
        // Prefers the first non-image member as the cover and falls back to the first image. An
        // empty list gives null and leaves only the folder icon.
        var hero = members.FirstOrDefault(m => !m.IsImage) ?? members.FirstOrDefault();
        if (hero is not null) {
            tile.Children.Add(Pages.Thumb(hero));
        }
        var frame = new AspectBox {
            Child = new Border { CornerRadius = new CornerRadius(8), ClipToBounds = true, Child = tile },
        };
        var title = Ui.Text(name, 15.5, fontWeight: FontWeights.SemiBold);
        title.Margin = new Thickness(0, 10, 0, 2);
        var card = new StackPanel {
            Cursor = Cursors.Hand, Background = Brushes.Transparent,
            Children = {
                frame,
                title,
                Ui.Text($"{members.Count} item{(members.Count == 1 ? "" : "s")}", 13, "TextSecondary"),
            },
        };
        // Clicking the card and choosing Open in its menu both call openAlbum with the name
        // captured when the card was built.
        card.MouseLeftButtonUp += (_, _) => openAlbum(name);
        var menu = new ContextMenu();
        var open = new MenuItem { Header = Loc.T("pages.open") };
        open.Click += (_, _) => openAlbum(name);
        var rename = new MenuItem { Header = Loc.T("pages.rename") };
        rename.Click += (_, _) => {
            var to = Ui.Prompt(Loc.T("pages.rename.album"), "Rename", name, "");
            if (to is null) {
                return;
            }
            // When Albums.Rename returns false, the message names the requested name as already
            // taken. Render still runs afterwards, whether or not the rename succeeded.
            if (!Albums.Rename(name, to)) {
                Dialogs.Show(Application.Current.MainWindow, Loc.F("pages.there.s.already.an.album.called", to), Loc.T("pages.rename.album"));
            }
            Render();
        };
        var del = new MenuItem { Header = Loc.T("pages.delete.album") };
        del.Click += (_, _) => {
            // Only an OK result deletes the album; Cancel or closing the dialog leaves it as it
            // was.
            if (Dialogs.Show(Application.Current.MainWindow, Loc.F("pages.delete.the.album.0.the.clips", name),
                Loc.T("pages.delete.album"), MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) {
                return;
            }
            Albums.Delete(name);
            Render();
        };
        menu.Items.Add(open);
        menu.Items.Add(rename);
        menu.Items.Add(del);
        card.ContextMenu = menu;
        return card;
    }

    /// <summary>
    /// The action button is optional. When present, it is re-centred and spaced below the message.
    /// </summary>
    private static FrameworkElement Empty(string heading, string message, Button? action) {
        var panel = new StackPanel {
            HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 150, 0, 0),
        };
        var folder = Ui.Icon(FolderGlyph, 72, "TextMuted");
        folder.HorizontalAlignment = HorizontalAlignment.Center;
        panel.Children.Add(folder);
        var title = Ui.Text(heading, 20, fontWeight: FontWeights.Bold);
        title.HorizontalAlignment = HorizontalAlignment.Center;
        title.Margin = new Thickness(0, 22, 0, 10);
        panel.Children.Add(title);
        var body = Ui.Text(message, 14.5, "TextSecondary", wrap: true);
        body.TextAlignment = TextAlignment.Center;
        body.MaxWidth = 460;
        panel.Children.Add(body);
        if (action is not null) {
            action.HorizontalAlignment = HorizontalAlignment.Center;
            action.Margin = new Thickness(0, 22, 0, 0);
            panel.Children.Add(action);
        }
        return panel;
    }
}

/// <summary>The games the user has recorded, newest first; each card opens that game's clips.</summary>
public sealed class GamesPage : UserControl {
    public GamesPage(IReadOnlyList<ClipEntry> clips, Action<string> openGame) {
        // Image entries are excluded. Games are ordered by their newest clip, so groups[0] is the
        // most recently recorded game.
        var groups = clips.Where(c => !c.IsImage)
            .GroupBy(c => c.Game)
            .OrderByDescending(g => g.Max(c => c.Created))
            .ToList();

        var root = new StackPanel { Margin = new Thickness(16, 24, 16, 30) };
        // With no video clips, the page shows a placeholder and the unused root panel is
        // discarded.
        if (groups.Count == 0) {
            Content = Pages.Themed(this, Pages.Placeholder("\uE7FC",
                Loc.T("pages.no.games.yet"),
                Loc.T("pages.games.you.record.with.pov.appear")));
            return;
        }
        root.Children.Add(Ui.Text(Loc.T("pages.your.games"), 26, fontWeight: FontWeights.SemiBold));

        // The game with the newest clip leads, then every game follows
        // as uniform cards.
        var featured = groups[0];
        var grid = new Grid { Margin = new Thickness(0, 18, 0, 34) };
        // The poster and info columns share the width left after the 24-pixel gutter in a 1.6 to 1
        // ratio. For example, 1048 pixels leaves 1024, giving about 630 for the poster and 394 for
        // the info.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.6, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(24) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // The poster shows the featured game's newest clip, the same clip whose When value appears
        // in the info text.
        var poster = new AspectBox {
            Child = new Border { CornerRadius = new CornerRadius(10), ClipToBounds = true,
                Background = Ui.Res("Surface"), Child = Pages.Thumb(featured.OrderByDescending(c => c.Created).First()) },
            Cursor = Cursors.Hand,
        };
        // The poster and the View clips button both open the featured game by its key.
        poster.MouseLeftButtonUp += (_, _) => openGame(featured.Key);
        grid.Children.Add(poster);
        var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(info, 2);
        var gameTile = Ui.GameTile(featured.Key, 96, 40);
        gameTile.HorizontalAlignment = HorizontalAlignment.Left;
        info.Children.Add(gameTile);
        var gameName = Ui.Text(featured.Key, 24, fontWeight: FontWeights.Bold);
        gameName.Margin = new Thickness(0, 18, 0, 6);
        info.Children.Add(gameName);
        // The count covers every video clip of the featured game, not just recent ones.
        info.Children.Add(Ui.Text(Loc.F("pages.0.clips.last.played.1", featured.Count(),
            featured.OrderByDescending(c => c.Created).First().When), 14.5, "TextSecondary"));
        var actions = Ui.Row(
            Ui.Button(Loc.T("pages.view.clips"), null, "AccentButton", () => openGame(featured.Key)));
        actions.Margin = new Thickness(0, 18, 0, 0);
        info.Children.Add(actions);
        grid.Children.Add(info);
        root.Children.Add(grid);

        root.Children.Add(Ui.Text(Loc.T("pages.recently.played"), 22, fontWeight: FontWeights.SemiBold));
        var gamesLine = new UniformWrapPanel {
            MinItemWidth = 170, Gap = 14, Margin = new Thickness(0, 16, 0, 0),
        };
        // Every group gets a card, including the featured game, so it appears twice on the page.
        foreach (var g in groups) {
            var mostRecent = g.OrderByDescending(c => c.Created).First();
            // Its 4:3 ratio is set here. The featured poster's AspectBox sets no Ratio and keeps
            // AspectBox's default.
            var poster2 = new AspectBox {
                Ratio = 4.0 / 3.0, Child = new Border {
                    CornerRadius = new CornerRadius(6), ClipToBounds = true,
                    Background = Ui.Res("Surface"),
                    Child = new Grid {
                        Children =
                        {
                            Ui.GameTile(g.Key, 64, 26), Pages.Thumb(mostRecent),
                        },
                    },
                },
            };
            var title = Ui.Text(g.Key, 14.5, fontWeight: FontWeights.SemiBold);
            title.Margin = new Thickness(0, 8, 0, 2);
            var card = new StackPanel {
                Cursor = Cursors.Hand, Background = Brushes.Transparent,
                Children =
                {
                    poster2, title,
                    Ui.Text(Loc.F("pages.0.clips", g.Count()), 13, "TextSecondary"),
                },
            };
            // The card's click handler captures this local copy of the group's key.
            var key = g.Key;
            card.MouseLeftButtonUp += (_, _) => openGame(key);
            gamesLine.Children.Add(card);
        }
        root.Children.Add(gamesLine);
        Content = Pages.Themed(this, Pages.Scroll(root));
    }
}
