using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace POV;

/// <summary>
/// The small building blocks every page is made of. Colours and styles come from Theme.xaml by
/// key, as resource references, so a theme change reaches what is already on screen.
/// </summary>
public static class Ui
{
    const string IconFont = "Segoe Fluent Icons, Segoe MDL2 Assets";

    /// <summary>A brush of the theme by its key (Text, Accent, Surface, ...).</summary>
    public static Brush Res(string key) =>
        Application.Current?.TryFindResource(key) as Brush ?? Brushes.Transparent;

    public static TextBlock Text(string text, double size = 14, string brush = "Text",
        FontWeight? fontWeight = null, bool wrap = false, bool italic = false)
    {
        var block = new TextBlock
        {
            Text = text,
            FontSize = size,
            FontWeight = fontWeight ?? FontWeights.Normal,
            FontStyle = italic ? FontStyles.Italic : FontStyles.Normal,
            TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
            TextTrimming = wrap ? TextTrimming.None : TextTrimming.CharacterEllipsis,
        };
        block.SetResourceReference(TextBlock.ForegroundProperty, brush);
        return block;
    }

    /// <summary>Wrapped secondary text, the plain paragraph of a settings page.</summary>
    public static TextBlock BodyText(string text)
    {
        var block = Text(text, 14, "TextSecondary", wrap: true);
        block.Margin = new Thickness(0, 4, 0, 8);
        return block;
    }

    /// <summary>A glyph of the icon font.</summary>
    public static TextBlock Icon(string glyph, double size, string brush = "Text")
    {
        var icon = new TextBlock
        {
            Text = glyph,
            FontFamily = new FontFamily(IconFont),
            FontSize = size,
            VerticalAlignment = VerticalAlignment.Center,
        };
        icon.SetResourceReference(TextBlock.ForegroundProperty, brush);
        return icon;
    }

    /// <summary>A button of one of the theme's button styles, with an optional glyph before its label.</summary>
    public static Button Button(string label, string? glyph = null, string style = "BaseButton", Action? onClick = null)
    {
        var button = new Button { Cursor = Cursors.Hand };
        button.SetResourceReference(FrameworkElement.StyleProperty, style);
        var words = new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center };
        if (string.IsNullOrEmpty(glyph))
        {
            button.Content = Row(words);
        }
        else
        {
            var icon = Icon(glyph, 14);
            icon.SetBinding(TextBlock.ForegroundProperty, new System.Windows.Data.Binding("Foreground") { Source = button });
            if (label.Length > 0) icon.Margin = new Thickness(0, 0, 8, 0);
            button.Content = Row(icon, words);
        }
        if (onClick != null) button.Click += (_, _) => onClick();
        return button;
    }

    /// <summary>A button with an outline, the plain secondary action.</summary>
    public static Button Outline(string label, Action onClick) => Button(label, null, "BaseButton", onClick);

    /// <summary>Items side by side, centred on one line.</summary>
    public static StackPanel Row(params UIElement[] items)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var item in items)
        {
            if (item is FrameworkElement f && f.ReadLocalValue(FrameworkElement.VerticalAlignmentProperty) == DependencyProperty.UnsetValue)
                f.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(item);
        }
        return row;
    }

    /// <summary>Empty space of a fixed size.</summary>
    public static FrameworkElement Spacer(double width, double height) => new Border { Width = width, Height = height };

    /// <summary>A titled block that rows are added to.</summary>
    public static StackPanel Section(string title)
    {
        var panel = new StackPanel { Margin = new Thickness(0, 0, 0, 24) };
        var heading = Text(title, 20, "Text", FontWeights.Bold);
        heading.Margin = new Thickness(0, 0, 0, 10);
        panel.Children.Add(heading);
        return panel;
    }

    /// <summary>A label (with an optional note under it) on the left and its control on the right.</summary>
    public static Grid SettingRow(string label, UIElement control, string? description = null)
    {
        var row = new Grid { Margin = new Thickness(0, 8, 0, 8) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var words = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 16, 0) };
        words.Children.Add(Text(label, 14.5, "Text", FontWeights.SemiBold));
        if (!string.IsNullOrEmpty(description))
            words.Children.Add(Text(description, 13, "TextSecondary", wrap: true));
        row.Children.Add(words);
        if (control is FrameworkElement f) f.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(control, 1);
        row.Children.Add(control);
        return row;
    }

    /// <summary>An on/off switch; set hears every change, not the starting value.</summary>
    public static CheckBox Toggle(bool value, Action<bool> set)
    {
        var toggle = new CheckBox { IsChecked = value };
        toggle.SetResourceReference(FrameworkElement.StyleProperty, "Switch");
        toggle.Checked += (_, _) => set(true);
        toggle.Unchecked += (_, _) => set(false);
        return toggle;
    }

    /// <summary>Link-looking text that runs onClick.</summary>
    public static TextBlock Hyperlink(string text, Action onClick)
    {
        var link = new System.Windows.Documents.Hyperlink(new Run(text)) { TextDecorations = null, Cursor = Cursors.Hand };
        link.SetResourceReference(TextElement.ForegroundProperty, "Accent");
        link.Click += (_, _) => onClick();
        return new TextBlock(link) { Margin = new Thickness(0, 2, 0, 6) };
    }

    /// <summary>
    /// A small window asking for one line of text. Null when cancelled or left blank (unless
    /// allowEmpty, which gives ""); otherwise the text as typed (trimmed).
    /// </summary>
    public static string? Prompt(string title, string okLabel, string initial, string placeholder, bool allowEmpty = false)
    {
        var box = new TextBox { Text = initial, MinWidth = 320, FontSize = 14.5 };
        box.SetResourceReference(FrameworkElement.StyleProperty, "Input");
        var hint = Text(placeholder, 14.5, "TextMuted");
        hint.IsHitTestVisible = false;
        hint.Margin = new Thickness(12, 0, 0, 0);
        hint.VerticalAlignment = VerticalAlignment.Center;
        hint.Visibility = initial.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        box.TextChanged += (_, _) => hint.Visibility = box.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;

        string? answer = null;
        Window? window = null;
        var ok = Button(okLabel, null, "AccentButton", () =>
        {
            var text = box.Text.Trim();
            answer = text.Length > 0 || allowEmpty ? text : null;
            window!.Close();
        });
        ok.IsDefault = true;
        var cancel = Button(Loc.T("ui.cancel"), null, "BaseButton", () => window!.Close());
        cancel.IsCancel = true;
        cancel.Margin = new Thickness(8, 0, 0, 0);
        var buttons = Row(ok, cancel);
        buttons.HorizontalAlignment = HorizontalAlignment.Right;
        buttons.Margin = new Thickness(0, 18, 0, 0);

        var heading = Text(title, 17, "Text", FontWeights.SemiBold, wrap: true);
        heading.Margin = new Thickness(0, 0, 0, 14);
        window = Dialogs.Frame(title, new StackPanel
        {
            Margin = new Thickness(24),
            Children = { heading, new Grid { Children = { box, hint } }, buttons },
        });
        window.Loaded += (_, _) => { box.Focus(); box.SelectAll(); };
        window.ShowDialog();
        return answer;
    }

    /// <summary>Puts text on the clipboard, trying again while another app holds it open
    /// (FileShareOut.CopyText); throws IOException when it stays busy.</summary>
    public static void CopyText(string text)
    {
        if (!FileShareOut.CopyText(text)) throw new IOException(Loc.T("ui.the.clipboard.is.busy"));
    }

    /// <summary>CopyText that says so when the clipboard stays busy, rather than throwing.</summary>
    public static bool TryCopyText(string text, FrameworkElement? owner = null)
    {
        try
        {
            CopyText(text);
            return true;
        }
        catch (IOException)
        {
            Dialogs.Show(owner == null ? Application.Current?.MainWindow : Window.GetWindow(owner),
                Loc.T("ui.the.clipboard.is.busy"), Loc.T("ui.copy"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
    }

    /// <summary>
    /// A game's square: its initials on a colour of its own, the same colour for the same name
    /// every time, so a game is known at a glance without a cover picture.
    /// </summary>
    public static Border GameTile(string game, double size, double fontSize)
    {
        // A stable hash (string.GetHashCode differs between runs).
        uint hash = 2166136261;
        foreach (char c in game.ToLowerInvariant()) hash = (hash ^ c) * 16777619;
        var hue = hash % 360;
        var initials = string.Concat(game.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(w => char.IsLetterOrDigit(w[0])).Take(2).Select(w => char.ToUpperInvariant(w[0])));
        return new Border
        {
            Width = size,
            Height = size,
            CornerRadius = new CornerRadius(size / 6),
            Background = new SolidColorBrush(FromHsl(hue, 0.45, 0.38)),
            Child = new TextBlock
            {
                Text = initials.Length > 0 ? initials : "?",
                FontSize = fontSize,
                FontWeight = FontWeights.Bold,
                Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
    }

    static Color FromHsl(double hue, double saturation, double lightness)
    {
        double c = (1 - Math.Abs(2 * lightness - 1)) * saturation;
        double x = c * (1 - Math.Abs(hue / 60 % 2 - 1));
        double m = lightness - c / 2;
        var (r, g, b) = hue switch
        {
            < 60 => (c, x, 0.0), < 120 => (x, c, 0.0), < 180 => (0.0, c, x),
            < 240 => (0.0, x, c), < 300 => (x, 0.0, c), _ => (c, 0.0, x),
        };
        return Color.FromRgb((byte)((r + m) * 255), (byte)((g + m) * 255), (byte)((b + m) * 255));
    }

    /// <summary>
    /// The albums menu under anchor: a tick for each album the clip is in, a click toggles it, and
    /// the last item makes a new album with the clip in it. changed runs after each change.
    /// </summary>
    public static void AlbumMenu(FrameworkElement anchor, string clip, Action changed)
    {
        var menu = new ContextMenu { PlacementTarget = anchor, Placement = PlacementMode.Bottom };
        foreach (var album in Albums.All)
        {
            var name = album.Name;
            var item = new MenuItem { Header = name, IsCheckable = true, IsChecked = Albums.Contains(name, clip) };
            item.Click += (_, _) => { Albums.Set(name, clip, item.IsChecked); changed(); };
            menu.Items.Add(item);
        }
        if (menu.Items.Count > 0) menu.Items.Add(new Separator());
        var create = new MenuItem { Header = Loc.T("ui.new.album") };
        create.Click += (_, _) =>
        {
            var name = Prompt(Loc.T("pages.new.album"), Loc.T("ui.create"), "", Loc.T("pages.album.name"));
            if (string.IsNullOrWhiteSpace(name)) return;
            Albums.Set(Albums.Create(name).Name, clip, true);
            changed();
        };
        menu.Items.Add(create);
        menu.IsOpen = true;
    }

    /// <summary>Opens a file or folder shipped beside POV.exe (Licenses, README.md) with its usual app.</summary>
    public static void OpenShipped(string relative)
    {
        var path = Path.Combine(AppContext.BaseDirectory, relative);
        if (!File.Exists(path) && !Directory.Exists(path)) return;
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
    }

    /// <summary>
    /// Finishes once the dispatcher has drawn what is pending: work queued below Render priority
    /// runs only after layout and rendering are done.
    /// </summary>
    public static Task RenderActionAsync() =>
        Dispatcher.CurrentDispatcher.InvokeAsync(() => { }, DispatcherPriority.Background).Task;
}
