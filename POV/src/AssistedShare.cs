using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;

namespace POV;

/// <summary>
/// The hand-off sheet for places POV can't post to itself: one row per place, with the prepared
/// file and its caption. Opening a place puts the file on the clipboard and opens its upload page
/// (which takes the clip from the clipboard); the caption is copied separately, and the file can
/// be dragged in instead.
/// </summary>
public static class AssistedShare
{
    /// <summary>One place to finish a share: where, the file made for it, and its caption.</summary>
    public sealed record Item(ShareTarget Target, string File, string Caption);

    /// <summary>Shows the sheet. startFirst starts the first place at once, so a single share
    /// needs no further click.</summary>
    public static void Show(IEnumerable<Item> items, bool startFirst)
    {
        var list = items.ToList();
        if (list.Count == 0) return;
        var rows = new StackPanel { Margin = new Thickness(20) };
        var heading = Ui.Text(Loc.T("share.finish.in.your.browser"), 18, "Text", FontWeights.Bold);
        heading.Margin = new Thickness(0, 0, 0, 12);
        rows.Children.Add(heading);
        foreach (var item in list) rows.Children.Add(Row(item));
        var owner = Application.Current?.MainWindow is { IsVisible: true } main ? main : null;
        var window = new Window
        {
            Title = Loc.T("share.share"), Owner = owner, Content = new ScrollViewer { Content = rows }, Background = Ui.Res("Surface"),
            SizeToContent = SizeToContent.WidthAndHeight, MaxHeight = 700, ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
        };
        window.Show();
        if (startFirst) Open(list[0]);
    }

    // The file goes on the clipboard first, so the page can take it from there.
    static void Open(Item item)
    {
        FileShareOut.CopyFile(item.File);
        var page = item.Target == ShareTarget.X ? Share.XIntent(item.Caption) : item.Target.UploadPage;
        if (page.Length > 0) Process.Start(new ProcessStartInfo(page) { UseShellExecute = true });
    }

    static FrameworkElement Row(Item item)
    {
        var caption = new TextBox
        {
            Style = (Style)Application.Current.FindResource("Input"), Text = item.Caption, IsReadOnly = true, TextWrapping = TextWrapping.Wrap, Width = 380,
            Margin = new Thickness(0, 6, 0, 6),
        };
        Button Button(string label, Action click, string style = "BaseButton")
        {
            var b = Ui.Button(label, null, style, click);
            b.Margin = new Thickness(0, 0, 8, 0);
            return b;
        }
        var drag = Button(Loc.T("share.drag.the.file"), () => { });
        drag.PreviewMouseLeftButtonDown += (_, e) => { e.Handled = true; FileShareOut.DragOut(drag, [item.File]); };
        return new StackPanel
        {
            Margin = new Thickness(0, 0, 0, 16),
            Children =
            {
                Ui.Text(item.Target.Name, 15, "Text", FontWeights.SemiBold),
                Ui.Text(Path.GetFileName(item.File), 13, "TextSecondary"),
                caption,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Children =
                    {
                        Button(Loc.F("share.open.0", item.Target.Name), () => Open(item), "AccentButton"),
                        Button(Loc.T("share.copy.caption"), () => FileShareOut.CopyText(item.Caption)),
                        drag,
                    },
                },
            },
        };
    }
}
