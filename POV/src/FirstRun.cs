/*
 * Runs a four-page modal setup wizard that edits a cloned copy of the caller's Settings and
 * returns that copy only when the last page is finished. Run opens the dialog. Show picks the page
 * and rebuilds its content from the draft, so values chosen on one page appear on later ones. Each
 * page builder wires its controls' events to write directly into the draft. Finish marks the draft
 * done and sets DialogResult, which closes the dialog and lets Run hand the draft back.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace POV;

/// <summary>
/// The setup that appears the first time POV starts. Four short pages: what POV is, the clip
/// key and the length, where the clips go, and whether it starts with Windows. Every change is
/// made on a draft and handed back when the last page is finished.
/// </summary>
public sealed class FirstRun : Window
{
    /// <summary>
    /// Every pick is written here and never into the caller's Settings, so abandoning the dialog
    /// leaves those untouched.
    /// </summary>
    private readonly Settings draft;
    private readonly ContentControl body = new();
    private readonly TextBlock step = Ui.Text("", 12.5, "TextMuted", fontWeight: null);
    private readonly Button back;
    private readonly Button next;
    /// <summary>
    /// Zero-based index of the page on screen, kept within 0..Pages-1 by Show.
    /// </summary>
    private int page;
    /// <summary>
    /// Must agree with the switch in Show: any index from 3 up falls to Startup through the discard
    /// arm.
    /// </summary>
    private const int Pages = 4;

    /// <summary>
    /// Runs POV through its setup for the first time, and returns the settings to save, or null
    /// when the person closed it before finishing. The picks are only the draft until then, so
    /// closing loses them.
    /// </summary>
    public static Settings? Run(Settings current, Window? owner = null)
    {
        FirstRun window = new(current) { Owner = owner };
        // ShowDialog returns true only after Finish sets DialogResult; closing from the title bar
        // yields false, so null comes back.
        return window.ShowDialog() == true ? window.draft : null;
    }

    private FirstRun(Settings current)
    {
        draft = current.Clone();
        Title = Loc.T("firstrun.welcome.to.pov");
        Width = 560;
        Height = 470;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = Ui.Res("Surface");

        // On page 0 this button is hidden, and Show's clamp would keep page 0 even if it were
        // clicked.
        back = Ui.Button(Loc.T("firstrun.back"), null, "BaseButton", () => Show(page - 1));
        next = Ui.Button(Loc.T("firstrun.next"), null, "AccentButton", () =>
        {
            // On the last page the same button completes the wizard instead of advancing.
            if (page == Pages - 1) Finish(); else Show(page + 1);
        });
        next.Margin = new Thickness(10, 0, 0, 0);

        DockPanel buttons = new() { Margin = new Thickness(0, 16, 0, 0) };
        StackPanel navigation = new() { Orientation = Orientation.Horizontal, Children = { back, next } };
        // The button row is added before the body so the body, as the DockPanel's last child,
        // fills the remaining space.
        DockPanel.SetDock(navigation, Dock.Right);
        buttons.Children.Add(navigation);
        step.VerticalAlignment = VerticalAlignment.Center;
        buttons.Children.Add(step);

        DockPanel root = new() { Margin = new Thickness(28, 24, 28, 22), Background = Ui.Res("Surface") };
        DockPanel.SetDock(buttons, Dock.Bottom);
        root.Children.Add(buttons);
        root.Children.Add(body);
        Content = root;
        // This runs after back and next are assigned because Show updates both of them.
        Show(0);
    }

    /// <summary>The flow driven without the window being shown, for the self-check page by page.</summary>
    internal static FirstRun ForSelfCheck(Settings s) => new(s);

    internal int PageCount => Pages;

    internal void ShowPage(int index) => Show(index);

    internal Settings Draft => draft;

    private void Show(int index)
    {
        // Out-of-range requests are pinned, so Show(5) lands on page 3 and Show(-1) on page 0.
        page = Math.Clamp(index, 0, Pages - 1);
        back.Visibility = page == 0 ? Visibility.Hidden : Visibility.Visible;
        ((TextBlock)((StackPanel)next.Content!).Children[^1]).Text = page == Pages - 1 ? Loc.T("firstrun.start.using.pov") : Loc.T("firstrun.next");
        // The format receives the one-based page and the total, for example 3 and 4 on the storage
        // page.
        step.Text = Loc.F("firstrun.step.0.of.1", page + 1, Pages);
        // The page is built fresh on every visit, so it reads the draft's current values, such as
        // a hotkey changed earlier.
        body.Content = page switch
        {
            0 => Welcome(),
            1 => ClipKey(),
            2 => Storage(),
            _ => Startup(),
        };
    }

    private static StackPanel Page(string heading, string text)
    {
        TextBlock title = Ui.Text(heading, 21, "Text", FontWeights.Bold);
        TextBlock paragraph = Ui.Text(text, 14, "TextSecondary", fontWeight: null!, wrap: true);
        paragraph.Margin = new Thickness(0, 10, 0, 20);
        return new StackPanel { Children = { title, paragraph } };
    }

    private UIElement Welcome()
    {
        StackPanel stack = Page(Loc.T("firstrun.welcome.to.pov"),
            Loc.T("firstrun.pov.keeps.the.last.moments.of"));
        stack.Children.Add(Ui.Text(Loc.T("firstrun.this.takes.about.a.minute.you"), 14, "Text", fontWeight: null!, wrap: true));
        return stack;
    }

    private UIElement ClipKey()
    {
        StackPanel stack = Page(Loc.T("firstrun.your.clip.key"), Loc.T("firstrun.press.it.any.time.in.a"));

        TextBox key = new()
        {
            Style = (Style)Application.Current.FindResource("Input"),
            Text = draft.Hotkey.ToUpperInvariant().Replace("+", " + "),
            IsReadOnly = true,
            Width = 220,
            HorizontalAlignment = HorizontalAlignment.Left,
            TextAlignment = TextAlignment.Center,
            FontSize = 16,
            FontWeight = FontWeights.SemiBold,
            Cursor = Cursors.Hand,
            ToolTip = Loc.T("firstrun.click.then.press.a.key.or"),
        };
        // Marking the event handled keeps the key from acting on the box itself. With Alt held,
        // WPF reports Key.System and puts the real key in SystemKey.
        key.PreviewKeyDown += (_, e) =>
        {
            e.Handled = true;
            Key pressed = e.Key == Key.System ? e.SystemKey : e.Key;
            string? chord = HotkeyManager.Format(Keyboard.Modifiers, pressed);
            // When Format rejects the combination, the previous hotkey stays in both the draft and
            // the box.
            if (chord is null) return;
            draft.Hotkey = chord;
            key.Text = chord.ToUpperInvariant().Replace("+", " + ");
        };
        key.PreviewMouseDown += (_, e) =>
        {
            // Only the side mouse buttons count, and only once the box has keyboard focus, so an
            // ordinary click just focuses it.
            if (e.ChangedButton is not (MouseButton.XButton1 or MouseButton.XButton2) || !key.IsKeyboardFocused) return;
            e.Handled = true;
            draft.Hotkey = HotkeyManager.FormatMouse(Keyboard.Modifiers, e.ChangedButton);
            key.Text = draft.Hotkey.ToUpperInvariant().Replace("+", " + ");
        };
        stack.Children.Add(key);

        TextBlock lengthLabel = Ui.Text(Loc.T("firstrun.how.much.it.saves"), 14, "Text", fontWeight: null!);
        lengthLabel.Margin = new Thickness(0, 22, 0, 8);
        stack.Children.Add(lengthLabel);

        WrapPanel lengths = new();
        // Lengths of 60 seconds and up read as minutes, so 60 gives "1 minute" and 120 gives "2
        // minutes". A draft value outside this list leaves no chip checked.
        foreach (int seconds in new[] { 15, 30, 60, 120 })
        {
            // One chip per length, the clip saved being the last that many seconds.
            RadioButton chip = new()
            {
                Style = (Style)Application.Current.FindResource("Chip"),
                GroupName = "length",
                Content = seconds >= 60 ? $"{seconds / 60} minute{(seconds > 60 ? "s" : "")}" : Loc.F("firstrun.0.seconds", seconds),
                IsChecked = draft.BufferSeconds == seconds,
                Margin = new Thickness(0, 0, 8, 8),
            };
            // Each iteration captures its own seconds value, so each chip writes its own length.
            chip.Checked += (_, _) => draft.BufferSeconds = seconds;
            lengths.Children.Add(chip);
        }
        stack.Children.Add(lengths);
        return stack;
    }

    private UIElement Storage()
    {
        StackPanel stack = Page(Loc.T("firstrun.where.clips.go"),
            Loc.T("firstrun.your.clips.are.saved.here.in"));

        TextBlock folder = Ui.Text(draft.ClipsFolder, 14, "Text", fontWeight: null!, wrap: true);
        Button choose = Ui.Button(Loc.T("firstrun.choose.another.folder"), onClick: () =>
        {
            Microsoft.Win32.OpenFolderDialog dialog = new()
            {
                Title = Loc.T("firstrun.where.should.pov.save.clips"),
                InitialDirectory = Directory.Exists(draft.ClipsFolder) ? draft.ClipsFolder : "",
            };
            // Cancelling leaves both the draft and the label unchanged.
            if (dialog.ShowDialog(this) != true) return;
            draft.ClipsFolder = dialog.FolderName;
            folder.Text = draft.ClipsFolder;
        });
        choose.HorizontalAlignment = HorizontalAlignment.Left;
        choose.Margin = new Thickness(0, 10, 0, 0);
        stack.Children.Add(folder);
        stack.Children.Add(choose);

        // A sync folder accepts the writes, but every clip is then copied to a server; say so.
        CloudFolders.Provider? cloud = CloudFolders.Holding(draft.ClipsFolder);
        if (cloud is not null)
            stack.Children.Add(Ui.Text(Loc.F("firstrun.that.s.in.0.clips.upload", cloud.Name), 12.5, "TextMuted", fontWeight: null!, wrap: true));

        TextBlock spaceLabel = Ui.Text(Loc.T("firstrun.space.clips.may.take.the.oldest"), 14, "Text", fontWeight: null!, wrap: true);
        spaceLabel.Margin = new Thickness(0, 22, 0, 8);
        stack.Children.Add(spaceLabel);

        WrapPanel limits = new();
        // A value of 0 stands for no limit.
        foreach ((int gb, string label) in new[] { (25, "25 GB"), (50, "50 GB"), (100, "100 GB"), (0, Loc.T("firstrun.no.limit")) })
        {
            RadioButton chip = new()
            {
                Style = (Style)Application.Current.FindResource("Chip"),
                GroupName = "limit",
                Content = label,
                IsChecked = draft.StorageLimitGb == gb,
                Margin = new Thickness(0, 0, 8, 8),
            };
            chip.Checked += (_, _) =>
            {
                draft.StorageLimitGb = gb;
                // Auto-delete follows the limit: 50 turns it on, and 0 turns it off.
                draft.AutoDeleteOldest = gb > 0;
            };
            limits.Children.Add(chip);
        }
        stack.Children.Add(limits);
        return stack;
    }

    private UIElement Startup()
    {
        StackPanel stack = Page(Loc.T("firstrun.ready.when.you.play"),
            Loc.T("firstrun.pov.can.start.quietly.with.windows"));
        CheckBox startWith = new()
        {
            Content = Loc.T("firstrun.start.pov.quietly.when.i.sign"),
            IsChecked = draft.StartWithWindows,
            FontSize = 14,
        };
        startWith.Checked += (_, _) => draft.StartWithWindows = true;
        // Both events are handled so the draft follows the box in either direction.
        startWith.Unchecked += (_, _) => draft.StartWithWindows = false;
        stack.Children.Add(startWith);
        // The hotkey is read when this page is built, so it reflects any change made on the clip
        // key page.
        TextBlock note = Ui.Text(Loc.F("firstrun.press.0.in.a.game.to", draft.Hotkey.ToUpperInvariant()), 14, "Text", fontWeight: null!, wrap: true);
        note.Margin = new Thickness(0, 24, 0, 0);
        stack.Children.Add(note);
        return stack;
    }

    private void Finish()
    {
        // Setting DialogResult also closes the window, which ends ShowDialog in Run with true.
        draft.FirstRunDone = true;
        DialogResult = true;
    }
}
