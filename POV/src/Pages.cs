/*
 * Builds WPF pages in code. The shared helpers make placeholders, round avatars, cards, scroll
 * hosts and a themed backdrop, and HomePage puts them together into a feed of recent play
 * sessions. HomePage drops screenshots, groups the remaining clips by game and calendar day, and
 * draws each group as an activity card with up to three thumbnails. Thumbnails and duration badges
 * bind to the ClipEntry itself, so values that Fill sets later show up on cards that are already
 * drawn. Themed and RecorderCard attach to the theme event or start their timer on Loaded and undo
 * this on Unloaded.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

namespace POV;

/// <summary>Shared page building blocks.</summary>
public static class Pages
{
	/// <summary>
	/// Stacks a large muted icon, a bold heading and a wrapped message, all centred on AppBg. The
	/// bottom margin of 60 lifts the group a little above the true centre.
	/// </summary>
	public static FrameworkElement Placeholder(string glyph, string title, string message)
	{
		var panel = new StackPanel
		{
			HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
			Margin = new Thickness(0, 0, 0, 60),
		};
		var icon = Ui.Icon(glyph, 56, "TextMuted");
		icon.HorizontalAlignment = HorizontalAlignment.Center;
		panel.Children.Add(icon);
		var heading = Ui.Text(title, 22, "Text", FontWeights.Bold);
		heading.HorizontalAlignment = HorizontalAlignment.Center;
		heading.Margin = new Thickness(0, 20, 0, 8);
		panel.Children.Add(heading);
		var body = Ui.Text(message, 14.5, "TextSecondary", wrap: true);
		body.TextAlignment = TextAlignment.Center;
		body.MaxWidth = 460;
		panel.Children.Add(body);
		return new Grid
		{
			Background = Ui.Res("AppBg"),
			Children = { panel },
		};
	}

	/// <summary>A round avatar: a filled circle with optional content on top,
	/// covered by the image when one is given.</summary>
	public static FrameworkElement Circle(ImageSource? image, double size, Brush? fallback = null, UIElement? fallbackContent = null)
	{
		// Grid children paint in the order they are added, so the image ellipse covers the
		// fallback content. Neither ellipse has a size, so both stretch to fill the size-by-size
		// grid.
		var root = new Grid { Width = size, Height = size };
		root.Children.Add(new Ellipse { Fill = fallback ?? Ui.Res("Elevated") });
		if (fallbackContent is not null)
			root.Children.Add(fallbackContent);
		if (image is not null)
			root.Children.Add(new Ellipse { Fill = new ImageBrush(image) { Stretch = Stretch.UniformToFill } });
		return root;
	}

	/// <summary>Binds to the clip's thumbnail rather than holding its own bitmap. A clip shown
	/// without one has its poster and length read off the UI thread; the entry raises the change,
	/// so the card follows.</summary>
	public static Image Thumb(ClipEntry clip)
	{
		var image = new Image { Stretch = Stretch.UniformToFill };
		image.SetBinding(Image.SourceProperty, new Binding("Thumbnail") { Source = clip });
		// Fill is started without waiting for it, so the image returns at once and its source
		// arrives through the binding.
		if (clip.Thumbnail is null) Fill(clip);
		return image;
	}

	/// <summary>
	/// When this is called from the UI thread, each await resumes there, so Thumbnail and Duration
	/// are set on the dispatcher while the ffmpeg work runs on the thread pool.
	/// </summary>
	static async void Fill(ClipEntry clip)
	{
		var ffmpeg = App.FfmpegPath;
		// A screenshot is its own picture; a video needs ffmpeg for both.
		if (ffmpeg is null && !clip.IsImage) return;
		clip.Thumbnail = await Task.Run(() => Thumbnails.GetAsync(ffmpeg!, clip.FilePath));
		// Only videos get a length, and the pattern match skips the assignment when DurationAsync
		// gives back no double.
		if (!clip.IsImage && await Task.Run(() => ClipLibrary.DurationAsync(ffmpeg!, clip.FilePath)) is double seconds)
			clip.Duration = ClipLibrary.FormatTime(seconds);
	}

	/// <summary>The standard page surface — rounded, fill colour alone.</summary>
	public static Border Card(UIElement child, double padding = 18) => new()
	{
		Background = Ui.Res("Surface"), CornerRadius = new CornerRadius(10),
		Padding = new Thickness(padding), Child = child,
	};

	/// <summary>
	/// Only vertical scrolling is enabled, and the AppBg fill is cleared again when the result is
	/// passed through Themed.
	/// </summary>
	public static ScrollViewer Scroll(UIElement content) => new()
	{
		VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
		Content = content, Background = Ui.Res("AppBg"),
	};

	/// <summary>
	/// Puts a page on the theme's background image and a dark shade instead of
	/// the opaque AppBg wash. The page's own background is made transparent so
	/// the image shows through; the image follows theme changes while the owner
	/// is loaded.
	/// </summary>
	public static Grid Themed(FrameworkElement owner, UIElement page)
	{
		// Only Control, Panel and Border backgrounds are cleared; any other element type keeps its
		// own background and hides the backdrop. A ScrollViewer from Scroll counts as a Control.
		if (page is Control c) c.Background = Brushes.Transparent;
		else if (page is Panel p) p.Background = Brushes.Transparent;
		else if (page is Border b) b.Background = Brushes.Transparent;

		var backdrop = new Image { Stretch = Stretch.UniformToFill, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
		// At a 90 degree angle the gradient runs from top to bottom, going from light (0x40 alpha)
		// to dark (0xB0 alpha).
		var shade = new Border
		{
			Background = new LinearGradientBrush(Color.FromArgb(0x40, 0, 0, 0), Color.FromArgb(0xB0, 0, 0, 0), 90),
		};

		void Sync()
		{
			backdrop.Source = Themes.Background;
			// With no theme image, both layers collapse and the grid's plain AppBg shows through.
			backdrop.Visibility = shade.Visibility = Themes.Background is null ? Visibility.Collapsed : Visibility.Visible;
		}

		Sync();
		// Removing the handler before adding it means only one subscription exists even if Loaded
		// fires several times. Calling Sync again picks up theme changes made while the owner was
		// unloaded.
		owner.Loaded += (_, _) => { Themes.Changed -= Sync; Themes.Changed += Sync; Sync(); };
		owner.Unloaded += (_, _) => Themes.Changed -= Sync;

		// The layers stack with the backdrop at the bottom, then the shade, then the page.
		// ClipToBounds crops the part of the UniformToFill image that spills past the grid.
		return new Grid
		{
			Background = Ui.Res("AppBg"),
			ClipToBounds = true,
			Children = { backdrop, shade, page },
		};
	}
}

/// <summary>Recent play sessions, and optionally what the recorder is doing.</summary>
public sealed class HomePage : UserControl
{
	/// <summary>The recorder's live state (or its error), so a fault is
	/// something you can point at rather than "it doesn't work".</summary>
	static FrameworkElement RecorderCard()
	{
		var lines = Ui.Text("", 13, "TextSecondary", wrap: true);
		lines.LineHeight = 19;
		lines.Margin = new Thickness(0, 6, 0, 0);

		// The text is rebuilt in full from App.RecorderStatus on each call, so a status that has
		// since cleared stops showing.
		void Sync() => lines.Text = Diagnostics.Status(App.RecorderStatus);
		Sync();

		// Refreshes every two seconds while the card is shown.
		var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
		timer.Tick += (_, _) => Sync();

		var card = new Border
		{
			Background = Ui.Res("Surface"), CornerRadius = new CornerRadius(10),
			Padding = new Thickness(18, 14, 18, 14), Margin = new Thickness(0, 0, 0, 22),
			Child = new StackPanel
			{
				Children =
				{
					Ui.Text(Loc.T("pages.recorder"), 15, "Text", FontWeights.SemiBold),
					lines,
				},
			},
		};
		// The timer runs only while the card is in the visual tree, so a page that is gone from
		// the tree stops polling.
		card.Loaded += (_, _) => timer.Start();
		card.Unloaded += (_, _) => timer.Stop();
		return card;
	}

	public HomePage(IReadOnlyList<ClipEntry> clips, Action<string> openGame, Action<ClipEntry> openClip)
	{
		var content = new Grid
		{
			Margin = new Thickness(40, 30, 30, 30), MaxWidth = 1300,
			ColumnDefinitions = { new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) } },
		};

		var column = new StackPanel { MaxWidth = 820, HorizontalAlignment = HorizontalAlignment.Center };
		content.Children.Add(column);

		// The recorder card appears only when the setting is on and always sits above the
		// sessions.
		if (App.CurrentSettings.ShowRecorderDetails)
			column.Children.Add(RecorderCard());

			var media = clips.Where(c => !c.IsImage).ToList();
			// The key is game plus calendar date, so play that runs past midnight splits into two
			// sessions. Groups are ordered by their newest clip and only the first 12 are kept.
			var sessions = media.GroupBy(c => (c.Game, c.Created.Date)).OrderByDescending(g => g.Max(c => c.Created)).Take(12).ToList();

			if (sessions.Count == 0)
			{
				var empty = Ui.Text(Loc.T("pages.play.a.game.with.pov.running"), 15, "TextSecondary", wrap: true);
				empty.Margin = new Thickness(0, 30, 0, 0);
				column.Children.Add(empty);
			}

			foreach (var session in sessions)
			{
				// Newest first, so clips[0] in Activity is the latest clip; its When and Created
				// values are what the card shows.
				var list = session.OrderByDescending(c => c.Created).ToList();
				column.Children.Add(Activity(session.Key.Game, list, openGame, openClip));
			}
		// Scroll is wrapped by Themed, which makes the scroll viewer transparent so the theme
		// image shows through.
		Content = Pages.Themed(this, Pages.Scroll(content));
	}

	/// <summary>
	/// The clips list must not be empty because clips[0] is read; a group from GroupBy always holds
	/// at least one item.
	/// </summary>
	static FrameworkElement Activity(string game, List<ClipEntry> clips, Action<string> openGame, Action<ClipEntry> openClip)
	{
		var card = new StackPanel { Margin = new Thickness(0, 0, 0, 30) };

		var lead = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
		var bubble = Pages.Circle(null, 36, Brushes.Black, new Image { Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Assets/eye.png")), Width = 22 });
		bubble.Margin = new Thickness(0, 0, 12, 0);
		DockPanel.SetDock(bubble, Dock.Left);
		lead.Children.Add(bubble);
		var inlines = new TextBlock { FontSize = 14.5, Foreground = Ui.Res("Text"), TextWrapping = TextWrapping.Wrap };
		inlines.Inlines.Add(new Run("You") { FontWeight = FontWeights.Bold });
		inlines.Inlines.Add(new Run(" played "));
		inlines.Inlines.Add(new Run(game) { FontWeight = FontWeights.Bold });
		// For example, a count of 1 reads "took 1 clip" and a count of 3 reads "took 3 clips".
		inlines.Inlines.Add(new Run($" and took {clips.Count} clip{(clips.Count == 1 ? "" : "s")}"));
		lead.Children.Add(new StackPanel
		{
			Children = { inlines, Ui.Text(clips[0].When, 12.5, "TextMuted") },
		});
		card.Children.Add(lead);

		var row = new DockPanel();
		var tile = Ui.GameTile(game, 36, 15);
		tile.Margin = new Thickness(0, 0, 12, 0);
		DockPanel.SetDock(tile, Dock.Left);
		row.Children.Add(tile);
		// This is the span between the first and last clip of the session, not the real play time.
		var duration = clips.Max(c => c.Created) - clips.Min(c => c.Created);
		// With 95 minutes between clips, TotalHours truncates to 1 and Minutes is 35. A span under
		// one minute shows the time of the newest clip instead.
		row.Children.Add(new StackPanel
		{
			VerticalAlignment = VerticalAlignment.Center,
			Children =
			{
				Ui.Text(game, 15, "Text", FontWeights.Bold),
				Ui.Text(duration.TotalMinutes >= 1 ? Loc.F("pages.0.hrs.1.min", (int)duration.TotalHours, duration.Minutes) : clips[0].Created.ToString("h:mm tt"), 14, "TextSecondary"),
			},
		});

		var more = new Border
		{
			Background = Ui.Res("Surface"), BorderBrush = Ui.Res("Border"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12),
			Padding = new Thickness(18, 14, 18, 14), Cursor = System.Windows.Input.Cursors.Hand, Child = row,
		};
		// Clicking anywhere in the bordered game row opens that game rather than a single clip.
		more.MouseLeftButtonUp += (_, _) => openGame(game);
		card.Children.Add(more);

		var thumbs = new UniformWrapPanel
		{
			MinItemWidth = 220, Gap = 10, Margin = new Thickness(0, 10, 0, 0),
		};
		// Shows at most three thumbnails, newest first, in a wrap panel whose items are at least
		// 220 wide.
		foreach (var clip in clips.Take(3))
		{
			var image = Pages.Thumb(clip);
			var cell = new Grid
			{
				Cursor = System.Windows.Input.Cursors.Hand,
				Children = { new AspectBox
				{
					Child = new Border
					{
						CornerRadius = new CornerRadius(8), ClipToBounds = true,
						Background = Ui.Res("Surface"), Child = image,
					}
						},
				},
			};
			// The badge follows the entry, whose length may arrive after the page is drawn.
			var length = Ui.Text("", 12, "Text", FontWeights.Bold);
			length.SetBinding(TextBlock.TextProperty, new Binding("Duration") { Source = clip });
			var badge = new Border
			{
				Style = (Style)Application.Current.FindResource("Badge"),
				HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(6),
				Child = length,
			};
			// When HasDuration is false the converter collapses the badge, so clips with no known
			// length show no empty pill.
			badge.SetBinding(VisibilityProperty, new Binding("HasDuration") { Source = clip, Converter = new BooleanToVisibilityConverter() });
			cell.Children.Add(badge);
			cell.MouseLeftButtonUp += (_, _) => openClip(clip);
			thumbs.Children.Add(cell);
		}
		card.Children.Add(thumbs);
		// A 1-pixel rule sets this session apart from the next one in the column.
		card.Children.Add(new Border { Height = 1, Background = Ui.Res("Border"), Margin = new Thickness(0, 20, 0, 0) });

		return card;
	}
}
