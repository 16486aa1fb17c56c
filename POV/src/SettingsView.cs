/*
 * Builds the controls for a WPF settings page and uses them to assemble the capture hotkey and
 * voice clipping cards. The controls are labelled rows with an optional icon and note, switches,
 * drop downs, key capture boxes and sliders. Each control writes its new value into draft through
 * a setter lambda and then calls Changed. Controls that alter what else the page shows also queue
 * Render on the Dispatcher, so it runs after the current input event has finished. Buttons that
 * add, remove or reset hotkeys edit draft directly and call Render at once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace POV;

public sealed partial class SettingsView : UserControl
{
    /// <summary>
    /// Lays out one row as a two-column grid: heading and wrapped note fill the star column, and
    /// the control sits in the Auto column on the right. A row with enabled false is only dimmed to
    /// half opacity; the control passed in keeps its own IsEnabled.
    /// </summary>
    private void Row(StackPanel rows, string label, string? description = null, UIElement? control = null,
        string? glyph = null, Brush? glyphBrush = null, bool enabled = true)
    {
        var row = new Grid { Margin = new Thickness(0, 16, 0, 16), Opacity = enabled ? 1 : 0.5 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var words = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 24, 0) };
        var heading = Ui.Text(label, 15, "Text", FontWeights.SemiBold);
        if (glyph != null)
        {
            var icon = Ui.Icon(glyph, 14, "Text");
            icon.Foreground = glyphBrush ?? Ui.Res("Accent");
            icon.Margin = new Thickness(0, 1, 10, 0);
            words.Children.Add(Ui.Row(icon, heading));
        }
        else
        {
            words.Children.Add(heading);
        }
        if (description != null)
        {
            var note = Ui.Text(description, 14, "TextSecondary", null, true);
            // With an icon the note is indented 24, the 14-wide icon plus its 10 right margin, so
            // the note lines up under the heading text rather than under the icon.
            note.Margin = new Thickness(glyph != null ? 24 : 0, 4, 0, 0);
            words.Children.Add(note);
        }
        row.Children.Add(words);

        if (control != null)
        {
            if (control is FrameworkElement element) element.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(control, 1);
            row.Children.Add(control);
        }

        // A divider is added only when the panel already has children, so three rows added to an
        // empty panel get two dividers between them and none above the first.
        if (rows.Children.Count > 0)
            rows.Children.Add(new Border { Height = 1, Background = Ui.Res("Border") });
        rows.Children.Add(row);
    }

    /// <summary>An on/off switch. peer redraws the page when another control on it shows or depends on this one.</summary>
    private CheckBox Switch(bool value, Action<bool> set, bool enabled = true, bool peer = false)
    {
        // IsChecked is set before the handlers are attached, so building the switch never calls
        // set or Changed.
        var toggle = new CheckBox { Style = St("Switch"), IsChecked = value, IsEnabled = enabled };
        toggle.Checked += (_, _) => { set(true); Changed(); };
        toggle.Unchecked += (_, _) => { set(false); Changed(); };
        // Click comes after Checked or Unchecked, and only from the person; the redraw is deferred as in Dropdown.
        if (peer) toggle.Click += (_, _) => Dispatcher.BeginInvoke(new Action(Render));
        return toggle;
    }

    /// <summary>A drop down of fixed choices. rerender redraws the page when a choice on it depends on this one.</summary>
    private ComboBox Dropdown<T>(IEnumerable<(string Label, T Value)> options, T value, Action<T> set,
        double width = 200, bool rerender = false)
    {
        var box = new ComboBox { Width = width };
        foreach (var (text, option) in options)
        {
            var item = new ComboBoxItem { Content = text, Tag = option! };
            box.Items.Add(item);
            // Equals compares the boxed values, so an int choice matches an int setting. The
            // selection is made before SelectionChanged is hooked, so building the box does not
            // write back to settings.
            if (Equals(option, value)) box.SelectedItem = item;
        }
        // When the value in settings is not one of the choices on offer, still show what it is.
        if (box.SelectedItem == null && value != null)
        {
            var item = new ComboBoxItem { Content = value.ToString(), Tag = value };
            box.Items.Insert(0, item);
            box.SelectedItem = item;
        }
        // When value is null and nothing matched, the first choice is only shown; since the
        // handler is not attached yet, the setting stays null until the user picks.
        if (box.SelectedItem == null && box.Items.Count > 0) box.SelectedIndex = 0;
        box.SelectionChanged += (_, _) =>
        {
            // The item inserted for an unlisted value also carries a T tag, so choosing it again
            // just writes the same value back.
            if (box.SelectedItem is ComboBoxItem item && item.Tag is T chosen)
            {
                set(chosen);
                Changed();
                if (rerender) Dispatcher.BeginInvoke(new Action(Render));
            }
        };
        return box;
    }

    /// <summary>
    /// A read-only box that records a key combination when pressed while focused. The stored string
    /// is shown upper-cased with spaced plus signs, so "ctrl+f9" reads "CTRL + F9". An empty value
    /// shows the localized not-set text.
    /// </summary>
    private TextBox KeyBox(string value, Action<string> set, bool allowClear = true, double width = 170,
        bool singleKey = false)
    {
        var box = new TextBox
        {
            Style = St("Input"),
            Text = value.Length > 0 ? value.ToUpperInvariant().Replace("+", " + ") : Loc.T("settings.not.set"),
            IsReadOnly = true,
            Width = width,
            TextAlignment = TextAlignment.Center,
            FontWeight = FontWeights.SemiBold,
            FontSize = 13,
            Cursor = Cursors.Hand,
            ToolTip = allowClear
                ? Loc.T("settings.click.then.press.a.key.or")
                : "Click, then press a key"
        };
        box.PreviewMouseDown += (_, e) =>
        {
            // Only the side mouse buttons are captured, and only while the box already has
            // keyboard focus, so the first click just focuses it. singleKey boxes never take mouse
            // buttons.
            if (e.ChangedButton is not (MouseButton.XButton1 or MouseButton.XButton2)) return;
            if (!box.IsKeyboardFocused || singleKey) return;
            e.Handled = true;
            var mouse = HotkeyManager.FormatMouse(Keyboard.Modifiers, e.ChangedButton);
            set(mouse);
            box.Text = mouse.ToUpperInvariant().Replace("+", " + ");
            Changed();
        };
        box.PreviewKeyDown += (_, e) =>
        {
            // Every key press is swallowed, Tab included, so the box only records keys and never
            // moves focus by keyboard.
            e.Handled = true;
            // With Alt held, WPF reports Key.System and puts the real key in SystemKey; Alt+F4 is
            // therefore recorded as F4 with the Alt modifier.
            var key = e.Key == Key.System ? e.SystemKey : e.Key;
            // This reads as (Back or Delete) with no modifiers held. Ctrl+Backspace is not a clear
            // and goes on to be formatted as a hotkey.
            if (allowClear && key is Key.Back or Key.Delete && Keyboard.Modifiers == ModifierKeys.None)
            {
                set("");
                box.Text = Loc.T("settings.not.set");
                Changed();
                return;
            }
            // singleKey drops the held modifiers, so pressing Ctrl+F9 there stores the same as
            // pressing F9 alone.
            var formatted = HotkeyManager.Format(singleKey ? ModifierKeys.None : Keyboard.Modifiers, key);
            // When Format gives null, the press is ignored and both the stored value and the text
            // stay as they were.
            if (formatted == null) return;
            set(formatted);
            box.Text = formatted.ToUpperInvariant().Replace("+", " + ");
            Changed();
        };
        return box;
    }

    private Slider SliderControl(double min, double max, double value, Action<double> set,
        Func<double, string> label, out TextBlock valueText)
    {
        // Snapping to ticks one apart gives whole-number values when min is whole. Value is set
        // before ValueChanged is hooked, so construction does not call set.
        var slider = new Slider { Minimum = min, Maximum = max, Value = value, Width = 260,
            IsSnapToTickEnabled = true, TickFrequency = 1 };
        var text = Ui.Text(label(value), 13.5, "TextSecondary");
        slider.ValueChanged += (_, e) => { text.Text = label(e.NewValue); set(e.NewValue); Changed(); };
        valueText = text;
        return slider;
    }

    private UIElement SliderRow(double min, double max, double value, Action<double> set,
        Func<double, string> label)
    {
        var slider = SliderControl(min, max, value, set, label, out var text);
        // A fixed 58-wide right-aligned label keeps the slider from shifting as the label text
        // changes length.
        text.Width = 58;
        text.TextAlignment = TextAlignment.Right;
        return Ui.Row(slider, text);
    }

    private Button Outline(string label, Action onClick, string? glyph = null)
        => Ui.Button(label, glyph, "BaseButton", onClick);

    private static string ShortLength(int seconds)
    {
        // 120 gives "2 min", 90 gives "1 min 30 s" and 45 gives "45 s"; exactly 60 is caught by
        // the first test and gives "1 min".
        if (seconds % 60 == 0) return $"{seconds / 60} min";
        return seconds > 60 ? $"{seconds / 60} min {seconds % 60} s" : $"{seconds} s";
    }

    /// <summary>
    /// FindResource throws when the key is not in the application resources, so every style name
    /// used here must exist there.
    /// </summary>
    private static Style St(string key) => (Style)Application.Current.FindResource(key);

    private static UIElement HotkeyControls(params UIElement[] parts)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var part in parts)
        {
            // Any margin a part already had is replaced by an 8-wide right gap.
            if (part is FrameworkElement f) f.Margin = new Thickness(0, 0, 8, 0);
            row.Children.Add(part);
        }
        return row;
    }

    private Button Kebab(Action clear, string? label = null)
    {
        var button = new Button
        {
            Style = St("IconButton"),
            Content = "\uE712",
            FontSize = 16,
            Width = 32,
            Height = 32,
            ToolTip = Loc.T("settings.more")
        };
        // A new menu with a single item is built on each click and opened under the button; its
        // item only runs clear.
        button.Click += (_, _) =>
        {
            var menu = new ContextMenu { PlacementTarget = button, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
            var item = new MenuItem { Header = label ?? Loc.T("settings.clear.hotkey") };
            item.Click += (_, _) => clear();
            menu.Items.Add(item);
            menu.IsOpen = true;
        };
        return button;
    }

    private void CaptureHotkeys(StackPanel page)
    {
        Header(page, "\uE8C6", Loc.T("settings.capture.hotkeys"),
            Loc.T("settings.customize.hotkeys.for.clipping.recording.screenshots"), true);
        var addHotkey = Ui.Button(Loc.T("settings.add.hotkey"), "\uE710", "GhostButton", () =>
        {
            // A new extra hotkey starts with no keys and a 60-second length; Render runs at once
            // so its row appears.
            draft.ExtraClipHotkeys.Add(new ClipHotkey { Keys = "", Seconds = 60 });
            Changed();
            Render();
        });
        var restore = Ui.Button(Loc.T("settings.restore.default.keys"), "\uE777", "GhostButton", () =>
        {
            if (Dialogs.Show(Window.GetWindow(this), Loc.T("settings.put.every.hotkey.back.to.how"),
                    Loc.T("settings.hotkeys"), MessageBoxButton.OKCancel, MessageBoxImage.Question)
                != MessageBoxResult.OK) return;
            // A fresh Settings supplies the defaults. Only the hotkey fields are copied and the
            // extra clip hotkeys are emptied; clip length and the switches keep their current
            // values.
            var fresh = new Settings();
            draft.Hotkey = fresh.Hotkey;
            draft.ScreenshotHotkey = fresh.ScreenshotHotkey;
            draft.SessionHotkey = fresh.SessionHotkey;
            draft.SessionPauseHotkey = fresh.SessionPauseHotkey;
            draft.BookmarkHotkey = fresh.BookmarkHotkey;
            draft.ToggleRecordingHotkey = fresh.ToggleRecordingHotkey;
            draft.SwitchGameHotkey = fresh.SwitchGameHotkey;
            draft.LiveHotkey = fresh.LiveHotkey;
            draft.ExtraClipHotkeys.Clear();
            Changed();
            Render();
        });
        restore.Margin = new Thickness(0, 0, 8, 0);
        var card = Card(page, Loc.T("settings.hotkeys"), new StackPanel
            { Orientation = Orientation.Horizontal, Children = { restore, addHotkey } });
        var lengths = ClipLengths;
        // The 32-wide empty Border stands where the 32-wide kebab button sits on the other rows,
        // so the main clip row's boxes line up with the rest.
        Row(card, Loc.T("settings.clip"), Loc.T("settings.save.the.previous.moment.of.gameplay"),
            HotkeyControls(KeyBox(draft.Hotkey, v => draft.Hotkey = v, allowClear: false),
                Dropdown(lengths, draft.BufferSeconds, v => draft.BufferSeconds = v, 130),
                new Border { Width = 32 }),
            "\uE8C6", Ui.Res("Accent"));
        foreach (var extra in draft.ExtraClipHotkeys)
        {
            // Each row's lambdas capture their own ClipHotkey, so editing or removing acts on that
            // entry. Removal happens on a later click, after this loop has finished.
            var hotkey = extra;
            Row(card, Loc.T("settings.clip"), Loc.T("settings.save.a.clip.of.a.different"),
                HotkeyControls(KeyBox(hotkey.Keys, v => hotkey.Keys = v, allowClear: false),
                    Dropdown(lengths, hotkey.Seconds, v => hotkey.Seconds = v, 130),
                    Kebab(() => { draft.ExtraClipHotkeys.Remove(hotkey); Changed(); Render(); },
                        Loc.T("settings.remove.hotkey"))),
                "\uE8C6", Ui.Res("Accent"));
        }
        Row(card, Loc.T("settings.start.stop.long.recording"),
            Loc.T("settings.start.or.stop.a.full.recording"),
            HotkeyControls(KeyBox(draft.SessionHotkey, v => draft.SessionHotkey = v, width: 308),
                Kebab(() => { draft.SessionHotkey = ""; Changed(); Render(); })),
            "\uE8B2", new SolidColorBrush(Color.FromRgb(46, 184, 138)));
        Row(card, Loc.T("settings.pause.resume.long.recording"),
            Loc.T("settings.pause.the.long.recording.and.carry"),
            HotkeyControls(KeyBox(draft.SessionPauseHotkey, v => draft.SessionPauseHotkey = v, width: 308),
                Kebab(() => { draft.SessionPauseHotkey = ""; Changed(); Render(); })),
            "", new SolidColorBrush(Color.FromRgb(46, 184, 138)));
        // With no bookmark key set, the box shows the clip hotkey, but BookmarkHotkey stays empty
        // until a key is pressed; clearing it brings that fallback text back.
        Row(card, Loc.T("settings.bookmark"), Loc.T("settings.add.a.bookmark.to.your.current"),
            HotkeyControls(KeyBox(draft.BookmarkHotkey.Length > 0 ? draft.BookmarkHotkey : draft.Hotkey,
                    v => draft.BookmarkHotkey = v, width: 308),
                Kebab(() => { draft.BookmarkHotkey = ""; Changed(); Render(); })),
            "\uE8A4", new SolidColorBrush(Color.FromRgb(139, 124, 255)));
        Row(card, Loc.T("settings.screenshot"), Loc.T("settings.capture.an.instant.screenshot.of.your"),
            HotkeyControls(KeyBox(draft.ScreenshotHotkey, v => draft.ScreenshotHotkey = v, width: 308),
                Kebab(() => { draft.ScreenshotHotkey = ""; Changed(); Render(); })),
            "\uE722", new SolidColorBrush(Color.FromRgb(74, 158, 255)));
        Row(card, Loc.T("settings.let.games.also.get.the.key"),
            Loc.T("settings.off.pov.takes.the.key.so"),
            Switch(draft.HotkeysPassThrough, v => draft.HotkeysPassThrough = v));
        Row(card, Loc.T("settings.copy.screenshots"),
            Loc.T("settings.copy.each.screenshot.right.after.it"),
            Switch(draft.CopyScreenshots, v => draft.CopyScreenshots = v));
        Row(card, Loc.T("settings.pause.resume.recording"),
            Loc.T("settings.turn.recording.off.and.back.on"),
            HotkeyControls(KeyBox(draft.ToggleRecordingHotkey, v => draft.ToggleRecordingHotkey = v, width: 308),
                Kebab(() => { draft.ToggleRecordingHotkey = ""; Changed(); Render(); })),
            "\uE769", Ui.Res("TextSecondary"));

        var voice = Card(page, Loc.T("settings.voice.clipping"), null);
        var intro = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 14,
            Foreground = Ui.Res("TextSecondary") };
        intro.Inlines.Add(Loc.T("settings.clip.using.your.voice.by.saying"));
        Row(voice, Loc.T("settings.voice.clipping"), null,
            Switch(draft.VoiceClipping, v => draft.VoiceClipping = v));
        ((Grid)voice.Children[^1]).Children.OfType<StackPanel>().First().Children.Add(intro);
        Row(voice, Loc.T("settings.voice.trigger.phrases"),
            Loc.T("settings.say.one.of.these.to.save"), null);
        // With no matching length, FirstOrDefault returns a default tuple whose Label is null, and
        // the label below falls back to the localized seconds text.
        var duration = ClipLengths.FirstOrDefault(l => l.Value == draft.BufferSeconds);
        foreach (var phrase in VoiceClipper.DisplayPhrases)
        {
            // Each phrase gets a one-choice drop down whose setter does nothing; it only shows the
            // clip length. The rows are dimmed while voice clipping is off.
            Row(voice, phrase, null,
                Dropdown(new[] { (duration.Label ?? Loc.F("settings.0.seconds", draft.BufferSeconds), draft.BufferSeconds) },
                    draft.BufferSeconds, _ => { }, 200), enabled: draft.VoiceClipping);
        }
    }
}
