using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace POV;

/// <summary>
/// Message boxes in the app's own colours, with a name of the caller's choosing on the OK button
/// ("Delete", "Send") where the plain MessageBox could only say OK.
/// </summary>
public static class Dialogs
{
    public static MessageBoxResult Show(string text, string title, MessageBoxButton buttons = MessageBoxButton.OK,
        MessageBoxImage icon = MessageBoxImage.None, string? okText = null)
        => Show((Window?)null, text, title, buttons, icon, okText);

    public static MessageBoxResult Show(Window? owner, string text, string title,
        MessageBoxButton buttons = MessageBoxButton.OK, MessageBoxImage icon = MessageBoxImage.None, string? okText = null)
    {
        // Closing the window any other way is the same as the last button (Cancel/No), or OK alone.
        var (yes, no) = buttons is MessageBoxButton.YesNo or MessageBoxButton.YesNoCancel
            ? (MessageBoxResult.Yes, MessageBoxResult.No) : (MessageBoxResult.OK, MessageBoxResult.Cancel);
        var result = buttons == MessageBoxButton.OK ? MessageBoxResult.OK
            : buttons == MessageBoxButton.YesNo ? MessageBoxResult.No : MessageBoxResult.Cancel;

        Window? window = null;
        var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 22, 0, 0) };
        void Add(string label, MessageBoxResult answer, string style, bool isDefault, bool isCancel)
        {
            var button = Ui.Button(label, null, style, () => { result = answer; window!.Close(); });
            button.IsDefault = isDefault;
            button.IsCancel = isCancel;
            button.MinWidth = 88;
            button.Margin = new Thickness(8, 0, 0, 0);
            row.Children.Add(button);
        }
        string okLabel = okText ?? (yes == MessageBoxResult.Yes ? Loc.T("ui.yes") : Loc.T("ui.ok"));
        Add(okLabel, yes, buttons == MessageBoxButton.OK ? "AccentButton"
            : icon == MessageBoxImage.Warning ? "DangerButton" : "AccentButton", true, buttons == MessageBoxButton.OK);
        if (buttons == MessageBoxButton.YesNoCancel || buttons == MessageBoxButton.YesNo)
            Add(Loc.T("ui.no"), no, "BaseButton", false, buttons == MessageBoxButton.YesNo);
        if (buttons is MessageBoxButton.OKCancel or MessageBoxButton.YesNoCancel)
            Add(Loc.T("ui.cancel"), MessageBoxResult.Cancel, "BaseButton", false, true);

        var glyph = icon switch
        {
            MessageBoxImage.Warning => "\uE7BA",     // Warning
            MessageBoxImage.Error => "\uEA39",       // ErrorBadge
            MessageBoxImage.Question => "\uE9CE",    // Unknown
            MessageBoxImage.Information => "\uE946", // Info
            _ => "",
        };
        var body = new DockPanel();
        if (glyph.Length > 0)
        {
            var mark = Ui.Icon(glyph, 26, icon == MessageBoxImage.Warning || icon == MessageBoxImage.Error ? "Warning" : "Accent");
            mark.VerticalAlignment = VerticalAlignment.Top;
            mark.Margin = new Thickness(0, 2, 16, 0);
            DockPanel.SetDock(mark, Dock.Left);
            body.Children.Add(mark);
        }
        var words = Ui.Text(text, 14.5, "Text", wrap: true);
        words.MaxWidth = 440;
        body.Children.Add(words);

        window = Frame(title, new StackPanel { Margin = new Thickness(24), Children = { body, row } }, owner);
        window.ShowDialog();
        return result;
    }

    /// <summary>A fixed, content-sized dialog window in the theme's colours, centred on its owner.</summary>
    internal static Window Frame(string title, UIElement content, Window? owner = null)
    {
        // Only a window on screen can own another (WPF refuses one never shown).
        owner = owner is { IsVisible: true } ? owner : Application.Current?.MainWindow is { IsVisible: true } main ? main : null;
        var window = new Window
        {
            Title = title,
            Content = content,
            SizeToContent = SizeToContent.WidthAndHeight,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = owner == null,
            WindowStartupLocation = owner == null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
            MinWidth = 360,
        };
        if (owner != null) window.Owner = owner;
        window.SetResourceReference(Control.BackgroundProperty, "Elevated");
        window.SetResourceReference(Control.ForegroundProperty, "Text");
        return window;
    }
}
