/*
 * Manages the editor's overlay items: it pastes and duplicates copies, restacks them, handles
 * overlay keys, draws their bars on the timeline lane and builds the side panel that adds, lists
 * and inspects them. All of these work on the same project.Overlays list, and an item's index in
 * it serves as its identity: selItem, the lane bars' Tag tuples and the list buttons all refer to
 * items by index, and MoveLayer re-selects by the new index after a move. Edits change the
 * EditOverlay object directly, then call CommitDebounced for continuous changes such as sliders
 * and typing, or CommitNow for single discrete changes. Hidden items keep their index but are
 * skipped in the lane and in the list.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace POV;

public sealed partial class EditorView : UserControl
{
    /// <summary>
    /// Places a fresh copy of the copied item at the playhead and keeps its length where the
    /// timeline allows.
    /// </summary>
    private void PasteOverlay()
    {
        // Does nothing when nothing has been copied or the project has no segments.
        if (clipboardItem is null || project.Segments.Count == 0) return;
        // A JSON round trip builds a new object, so the pasted item shares no state with the
        // copied one.
        var n = JsonSerializer.Deserialize<EditOverlay>(JsonSerializer.Serialize(clipboardItem))!;
        // The "N" format gives 32 hex digits without hyphens, and only the first 8 are kept as the
        // id.
        n.Id = Guid.NewGuid().ToString("N").Substring(0, 8);
        var length = n.End - n.Start;
        // Starts at the playhead but no later than 0.2 s before the end. With Total 10 and the
        // playhead at 9.9, the start is 9.8, and it floors at 0 on clips under 0.2 s.
        n.Start = Math.Min(position, Math.Max(0, Total - 0.2));
        // Keeps the copied length unless that runs past the end. A 3 s item starting at 9.8 on a
        // 10 s timeline ends at 10.
        n.End = Math.Min(Total, n.Start + length);
        AddOverlay(n);
    }

    /// <summary>Move the selected item forward/back through the pile.</summary>
    private void MoveLayer(int by)
    {
        // The target is clamped to the list's bounds, so moving the last item forward gives target
        // == selItem and returns. With 3 items, selItem 2 and by 1, the target stays 2.
        var target = Math.Clamp(selItem + by, 0, project.Overlays.Count - 1);
        var o = SelectedOverlay; if (o is null || target == selItem) return;
        // Removing before inserting keeps the indices right: after the removal, the target index
        // points at the slot the item should take.
        project.Overlays.RemoveAt(selItem);
        project.Overlays.Insert(target, o);
        // Selection is by index, so the moved item must be re-selected at its new position.
        SelectOverlay(target);
        CommitNow(redraw: true);
    }

    /// <summary>Keys for the overlay editor: arrows to nudge, Alt+arrows to shift in time;
    /// unmodified letters pick a drawing tool.</summary>
    private bool OverlayKey(KeyEventArgs e, bool ctrl, bool shift)
    {
        // While Alt is held, WPF reports Key.System and puts the real key in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        // True whenever Alt is down, whether or not Ctrl or Shift are also held.
        var bareAlt = (Keyboard.Modifiers & ModifierKeys.Alt) != 0;
        // Ctrl+V: drop the copied item at the playhead
        if (ctrl && key == Key.V) { PasteOverlay(); return true; }
        // unmodified letters pick a drawing tool (desktop video editors' habit)
        if (!ctrl && !bareAlt && !shift)
            switch (key)
            {
                // The tool letters and Ctrl+V are checked before the selection test, so they work
                // with nothing selected.
                case Key.V: SetTool("select"); return true;
                case Key.T: SetTool("text"); return true;
                case Key.P: SetTool("pen"); return true;
                case Key.A: SetTool("arrow"); return true;
                case Key.R: SetTool("rect"); return true;
                case Key.E: SetTool("ellipse"); return true;
                case Key.B: SetTool("blur"); return true;
                // Z picks zoom only for video and C picks crop only for pictures. Otherwise the
                // switch breaks, and the key goes on to the item handling below, where it is not
                // handled.
                case Key.Z: if (!PictureMode) { SetTool("zoom"); return true; } break;
                case Key.C: if (PictureMode) { SetTool("crop"); return true; } break;
            }
        var o = SelectedOverlay;
        if (o is null) return false;
        // From here on, every shortcut needs a selected item.
        if (ctrl && key == Key.D) { DuplicateOverlay(); return true; }
        // The clipboard keeps the live item itself, and PasteOverlay copies it only when pasting,
        // so edits made after Ctrl+C appear in the paste.
        if (ctrl && key == Key.C) { clipboardItem = o; return true; }   // Ctrl+C keeps a copy of the item; Ctrl+V drops it at the playhead
        // The nudge per key press; Shift makes it five times larger.
        var step = shift ? 0.02 : 0.004;
        // Parsed as bareAlt && (key is Left or Right), so Alt plus any other key falls through to
        // the return just below.
        if (bareAlt && key is Key.Left or Key.Right)
        {
            // Shifts the item 0.1 s in time while keeping its length. The clamp keeps it from
            // starting before 0 or ending past Total. With Total 10, a length of 3 and a start of
            // 6.95, the new start 7.05 clamps to 7 and the end becomes 10.
            var timeStep = key == Key.Left ? -0.1 : 0.1;
            var length = o.End - o.Start;
            o.Start = Math.Round(Math.Clamp(o.Start + timeStep, 0, Math.Max(0, Total - length)), 3);
            o.End = o.Start + length;
            // project.Anchor is called after every time change in this file, here and in the
            // Start/End buttons.
            project.Anchor(o);
            CommitNow(redraw: true);
            return true;
        }
        // Alt combinations other than Left/Right are left unhandled for other handlers.
        if (bareAlt) return false;
        var (dx, dy) = key switch
        {
            Key.Left => (-step, 0.0),
            Key.Right => (step, 0.0),
            Key.Up => (0.0, -step),
            Key.Down => (0.0, step),
            _ => (0.0, 0.0)
        };
        // Keys other than the four arrows are not handled here.
        if (dx == 0 && dy == 0) return false;
        o.Move(dx, dy);
        CommitNow(redraw: false);
        return true;
    }

    /// <summary>
    /// Queued at Input priority instead of run at once, so it runs after the current handler
    /// returns. textEditor is the box that BuildOverlayInspector created most recently.
    /// </summary>
    private void FocusTextBox() => Dispatcher.BeginInvoke(() =>
    { textEditor?.Focus(); textEditor?.SelectAll(); },
        System.Windows.Threading.DispatcherPriority.Input);

    /// <summary>Packs the overlays into up to four rows: an item takes the first row
    /// that is free by its start, else the row that frees soonest.</summary>
    private void LayoutOverlayLane(double total)
    {
        // Each slot holds the time its row is busy until; all rows start free at 0.
        var ends = new double[OverlayRows];   // what each row holds until
        for (var i = 0; i < project.Overlays.Count; i++)
        {
            var o = project.Overlays[i];
            if (o.Hidden) continue;
            // Takes the first row that is free by this item's start. The 1 ms slack lets an item
            // starting exactly where another ends share its row: with A at 0–3 in row 0 and B at
            // 1–4 in row 1, C at 3–5 goes to row 0.
            var row = Array.FindIndex(ends, end => end <= o.Start + 0.001);
            // When every row is busy, the item goes in the row that frees soonest, even though it
            // then overlaps that row's item on screen.
            if (row < 0) row = Array.IndexOf(ends, ends.Min());
            // Max keeps the later end when a short item lands in a row whose current item runs
            // longer.
            ends[row] = Math.Max(ends[row], o.End);
            // i indexes the full list, hidden items included, so it matches selItem.
            var selected = selKind == "overlay" && selItem == i;
            // The width stops at total and never goes below 8 px, so very short items can still be
            // grabbed.
            var sb = new Border
            {
                Width = Math.Max(8, (Math.Min(o.End, total) - o.Start) * Pps),
                Height = 10.5,
                CornerRadius = new CornerRadius(4),
                Background = new SolidColorBrush(KindColor(o.Kind)),
                BorderBrush = selected ? Brushes.White : null,
                BorderThickness = new Thickness(selected ? 1.5 : 0),
                Tag = ("ov", -1, i),
                Cursor = System.Windows.Input.Cursors.SizeAll,
                ToolTip = o.Label
            };
            var grid = new Grid();
            // Not hit-testable, so clicks on the label go to the bar beneath it.
            grid.Children.Add(new TextBlock
            {
                Text = o.Label, FontSize = 9.5, Foreground = Brushes.White,
                Margin = new Thickness(6, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis, IsHitTestVisible = false
            });
            // A 6 px grip on the left edge. A Transparent background, unlike a null one, is
            // hit-testable in WPF, so the invisible strip still takes the mouse. Its tag marks a
            // start-edge hit.
            grid.Children.Add(new Border
            {
                Width = 6, Background = Brushes.Transparent, HorizontalAlignment = HorizontalAlignment.Left,
                Cursor = System.Windows.Input.Cursors.SizeWE, Tag = ("ovStart", -1, i)
            });
            // The matching right-edge grip, tagged for the end.
            grid.Children.Add(new Border
            {
                Width = 6, Background = Brushes.Transparent, HorizontalAlignment = HorizontalAlignment.Right,
                Cursor = System.Windows.Input.Cursors.SizeWE, Tag = ("ovEnd", -1, i)
            });
            sb.Child = grid;
            Canvas.SetLeft(sb, X(o.Start));
            // Rows stack down from TextTop, each OverlayRowHeight apart.
            Canvas.SetTop(sb, TextTop + row * OverlayRowHeight);
            timeline.Children.Add(sb);
        }
    }

    /// <summary>Each overlay kind colours itself, so a glance tells a label from an arrow.</summary>
    private static Color KindColor(string kind) => kind switch
    {
        "text" => Color.FromRgb(91, 108, 255),
        "sticker" => Color.FromRgb(224, 154, 31),
        "pen" => Color.FromRgb(217, 70, 106),
        "line" or "arrow" => Color.FromRgb(192, 79, 79),
        "rect" or "ellipse" => Color.FromRgb(156, 91, 217),
        "spotlight" => Color.FromRgb(94, 94, 110),
        _ => Color.FromRgb(60, 141, 176),   // blur, pixelate
    };

    /// <summary>
    /// Builds the panel in a fixed order: captions for video, the camera panel, the add buttons,
    /// the item list, a note on cut-out items, and the inspector for the selection.
    /// </summary>
    private void BuildOverlayTab()
    {
        if (!PictureMode) BuildCaptions();
        if (AnyCamera) BuildCameraPanel();
        Heading(Loc.T("editor.overlays"));
        Note(PictureMode
            ? Loc.T("editor.pick.a.tool.above.the.picture")
            : Loc.T("editor.pick.a.tool.above.the.picture.2"));
        var grid = new UniformGrid { Columns = 2, Margin = new Thickness(0, 0, 0, 8) };
        foreach (var (kind, label) in new[]
                 { ("text", Loc.T("editor.add.text")), ("sticker", Loc.T("editor.add.sticker")) })
        {
            var b = Ui.Button(label, null, "BaseButton", () =>
            {
                Pause();
                var canvas = CanvasSize;
                // A new item starts at the playhead, but no later than 0.5 s before the end, and
                // lasts 3 s cut at Total. With Total 10 and the playhead at 9.8, it runs from 9.5
                // to 10.
                var s = Math.Min(position, Math.Max(0, Total - 0.5));
                var e = Math.Min(Total, s + 3);
                EditOverlay n;
                if (kind == "text")
                    n = new EditOverlay
                    {
                        Kind = "text", Text = Loc.T("editor.your.text"), Y = 0.8, Start = s, End = e
                    };
                else
                {
                    // W is scaled by the canvas aspect. On a 1920×1080 canvas, W = 0.16×1080/1920
                    // = 0.09, so the sticker looks square.
                    var size = 0.16;   // 16% of the height, as wide on screen as it is tall
                    n = new EditOverlay
                    {
                        Kind = "sticker",
                        Emoji = "\U0001F525", W = size * canvas.Height / canvas.Width, H = size,
                        Start = s, End = e
                    };
                }
                AddOverlay(n);
                // Puts the cursor in the new text's box so the user can type straight away.
                if (kind == "text") FocusTextBox();
            });
            // Only the left button gets a right margin, which leaves a gap between the two.
            b.Margin = new Thickness(0, 0, kind == "text" ? 4 : 0, 0);
            grid.Children.Add(b);
        }
        panel.Children.Add(grid);
        // Each item is paired with its index before filtering, so i stays the full-list index even
        // when hidden items are skipped.
        foreach (var (o, i) in project.Overlays.Select((o, i) => (o, i)).Where(x => !x.Item1.Hidden))
        {
            var selected = selKind == "overlay" && selItem == i;
            var b = new Button
            {
                Style = (Style)FindResource(selected ? "BaseButton" : "GhostButton"),
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 0, 0, 3),
                Content = new StackPanel
                {
                    Children =
                    {
                        Ui.Text(o.Label, 13),
                        Ui.Text(Time(o.Start) + " – " + Time(o.End), 11, "TextMuted")
                    }
                }
            };
            b.Click += (_, _) =>
            {
                SelectOverlay(i);
                SeekOutput(o.Start + 0.01);   // step inside the item so the readout names it
                // Focus goes to the editor view, not the button.
                Focus();   // so Back/Del act on it and arrows nudge it
            };
            panel.Children.Add(b);
        }
        var cutOut = project.Overlays.Count(o => o.Hidden);
        // Hidden items get no list entry, so this note counts them and chooses singular or plural
        // wording.
        if (cutOut > 0) Note($"{cutOut} item{(cutOut == 1 ? " is" : "s are")} on a moment you cut out, so not shown. Undo the cut to bring {(cutOut == 1 ? "it" : "them")} back.");
        var current = SelectedOverlay;
        // The inspector appears only while an overlay is selected.
        if (current == null) return;
        BuildOverlayInspector(current);
    }

    /// <summary>
    /// Builds the controls for the selected item's kind, then shared rotation, opacity, timing,
    /// layer and delete controls. Every control writes straight to o and then commits.
    /// </summary>
    private void BuildOverlayInspector(EditOverlay o)
    {
        Heading(o.Kind switch { "text" => Loc.T("editor.selected.text"), "sticker" => Loc.T("editor.sticker"), _ => o.Label });
        if (o.Kind == "text")
        {
            var box = new TextBox
            {
                Style = (Style)FindResource("Input"), Text = o.Text, AcceptsReturn = true,
                TextWrapping = TextWrapping.Wrap, MinHeight = 60, FontSize = 14, Padding = new Thickness(8)
            };
            // The text is always copied to o, but no commit is made while the panel is being
            // rebuilt (refreshing).
            box.TextChanged += (_, _) => { o.Text = box.Text; if (!refreshing) CommitDebounced(); };
            // Remembered so that FocusTextBox can focus this box.
            textEditor = box;
            panel.Children.Add(box);
            var fonts = new ComboBox { Margin = new Thickness(0, 8, 0, 0) };
            foreach (var name in FontNames())
            {
                var item = new ComboBoxItem
                {
                    Content = name,
                    FontFamily = name == "Inter" ? (FontFamily)FindResource("UiFont")
                        : OverlayRenderer.Fonts.Bundled.TryGetValue(name, out var f) ? f : new FontFamily(name)
                };
                fonts.Items.Add(item);
                // A case-insensitive match selects the current font; if nothing matches, no entry
                // is selected.
                if (name.Equals(o.Font, StringComparison.OrdinalIgnoreCase)) fonts.SelectedItem = item;
            }
            fonts.SelectionChanged += (_, _) =>
            {
                // Becomes null when nothing is selected.
                o.Font = (fonts.SelectedItem as ComboBoxItem)?.Content as string;
                if (!refreshing) CommitDebounced();
            };
            panel.Children.Add(fonts);
            SliderRow(Loc.T("editor.size"), 0.02, 0.25, o.Size, v => $"{v * 100:0}", v => { o.Size = v; CommitDebounced(); }, 0.005);
            Note(Loc.T("editor.style"));
            Chips(new[]
            {
                (Loc.T("editor.plain"), "plain"), (Loc.T("editor.outline"), "outline"),
                (Loc.T("editor.shadow"), "shadow"), (Loc.T("editor.box"), "box"),
                (Loc.T("editor.pill"), "pill"), (Loc.T("editor.glow"), "glow"),
                (Loc.T("editor.neon"), "neon")
            }, o.Style, v => { o.Style = v; CommitNow(redraw: true); });
            Note(Loc.T("editor.align"));
            Chips(new[] { (Loc.T("editor.left"), "left"), (Loc.T("editor.centre"), "center"), (Loc.T("editor.right"), "right") },
                o.Align, v => { o.Align = v; CommitNow(redraw: true); });
            Toggle(Loc.T("editor.soft.shadow"), o.Shadow, v => { o.Shadow = v; CommitNow(redraw: true); });
            Note(Loc.T("editor.colour"));
            ColorRow(o.Color, v => { o.Color = lastColor = v; CommitNow(redraw: true); });
            if (o.Style is "outline" or "box" or "pill" or "glow")
            {
                Note(o.Style == "outline" ? Loc.T("editor.outline.colour")
                    : o.Style == "glow" ? Loc.T("editor.glow.colour") : Loc.T("editor.box.colour"));
                ColorRow(o.EdgeColor, v => { o.EdgeColor = v; CommitNow(redraw: true); });
            }
            Note(Loc.T("editor.position.or.drag.it.on.the"));
            // The empty current value matches no option, since the position is a preset and not a
            // state.
            Chips(new[] { (Loc.T("editor.top"), "0.12"), (Loc.T("editor.middle"), "0.5"), (Loc.T("editor.bottom"), "0.85") }, "", v =>
            {
                // The values are parsed with the invariant culture, so "0.12" reads correctly in
                // locales that use a decimal comma.
                if (double.TryParse(v, System.Globalization.CultureInfo.InvariantCulture, out var y)) { o.Y = y; CommitNow(redraw: true); }
            });
        }
        else if (o.Kind == "sticker")
        {
            // Popular / All
            Chips(new[] { (Loc.T("editor.popular"), "popular"), (Loc.T("editor.all"), "all") }, stickerTab,
                v => { stickerTab = v; CommitNow(redraw: true); });
            // Falls back in order: the full list if it was chosen and is not empty, then the
            // renderer's popular list, then the built-in PopularEmoji.
            var stickerList = stickerTab == "all" && OverlayRenderer.Stickers.All.Count > 0
                ? OverlayRenderer.Stickers.All
                : OverlayRenderer.Stickers.Popular.Count > 0 ? OverlayRenderer.Stickers.Popular
                : PopularEmoji;
            var grid = new WrapPanel { Margin = new Thickness(0, 2, 0, 4) };
            foreach (var pick in stickerList)
            {
                // Uses the renderer's image for the sticker when it has one; otherwise draws the
                // emoji as text.
                object face = OverlayRenderer.Stickers.Image(pick) is { } img
                    ? new Image { Source = img, Width = 26, Height = 26 }
                    : new TextBlock { Text = pick, FontSize = 20, FontFamily = new FontFamily("Segoe UI Emoji") };
                var mark = new Button
                {
                    Content = face, Width = 36, Height = 36,
                    Margin = new Thickness(0, 0, 3, 3),
                    Style = (Style)FindResource(o.Emoji == pick ? "BaseButton" : "GhostButton"),
                    Padding = new Thickness(0),
                    ToolTip = pick
                };
                mark.Click += (_, _) => { o.Emoji = pick; CommitNow(redraw: true); };
                grid.Children.Add(mark);
            }
            // Only the long "all" list gets a height limit and a scrollbar.
            var scroll = new ScrollViewer
            {
                Content = grid,
                MaxHeight = stickerTab == "all" ? 260 : double.PositiveInfinity,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            };
            panel.Children.Add(scroll);
            // The canvas size is read once here. The slider sets H and derives W from it, just as
            // the add button did, so the sticker stays square on screen.
            var size = CanvasSize;
            SliderRow(Loc.T("editor.size"), 0.05, 0.6, o.H, v => $"{v * 100:0}",
                v => { o.H = v; o.W = v * size.Height / size.Width; CommitDebounced(); }, 0.01);
        }
        else if (o.Kind is "pen" or "arrow" or "line" or "rect" or "ellipse")
        {
            Note(Loc.T("editor.colour"));
            ColorRow(o.Color, v => { o.Color = lastColor = v; CommitNow(redraw: true); });
            SliderRow(Loc.T("editor.thickness"), 0.002, 0.04, o.Thickness, v => $"{v * 1000:0}", v => { o.Thickness = v; CommitDebounced(); }, 0.001);
            if (o.Kind == "pen") Toggle(Loc.T("editor.highlighter"), o.Highlighter, v => { o.Highlighter = v; CommitNow(redraw: true); });
            if (o.Kind is "rect" or "ellipse") Toggle(Loc.T("editor.filled"), o.Filled, v => { o.Filled = v; CommitNow(redraw: true); });
        }
        else if (o.Kind == "spotlight")
        {
            SliderRow(Loc.T("editor.darkness"), 0.3, 1.6, o.Strength, v => $"{v * 100:0}%", v => { o.Strength = v; CommitDebounced(); }, 0.05);
        }
        else if (o.Kind is "blur" or "pixelate")
        {
            SliderRow(Loc.T("editor.strength"), 0.3, 3.0, o.Strength, v => $"{v * 100:0}%", v => { o.Strength = v; CommitDebounced(); }, 0.05);
            Note(Loc.T("editor.the.box.blurs.the.finished.picture"));
        }
        // Rotation is offered to every kind except the stroke kinds and blur/pixelate.
        if (o.Kind is not "pen" and not "arrow" and not "line" and not "blur" and not "pixelate")
            SliderRow(Loc.T("editor.rotation"), -180.0, 180.0, o.Rotation > 180 ? o.Rotation - 360 : o.Rotation,
                v => $"{v:0}°", v => { o.Rotation = v; CommitDebounced(); }, 1);
        if (o.IsPicture && PictureMode)
            SliderRow(Loc.T("editor.opacity"), 0.1, 1, o.Opacity, Pct, v => { o.Opacity = v; CommitDebounced(); }, 0.05);
        // The clip's own look: opacity and the fade it arrives with — a logo
        // breathes in instead of popping on. The picture editor has no clip to fade.
        if (o.IsPicture && !PictureMode)
        {
            SliderRow(Loc.T("editor.opacity"), 0.1, 1, o.Opacity, Pct, v => { o.Opacity = v; CommitDebounced(); }, 0.05);
            SliderRow(Loc.T("editor.fade.in"), 0, 1.5, o.FadeIn, Sec, v => { o.FadeIn = v; CommitDebounced(); }, 0.05);
            SliderRow(Loc.T("editor.fade.out"), 0, 1.5, o.FadeOut, Sec, v => { o.FadeOut = v; CommitDebounced(); }, 0.05);
        }
        // Collapsed in picture mode, since a picture has no timeline to set ends on.
        var ends = new UniformGrid { Columns = 2, Margin = new Thickness(0, 8, 0, 6), Visibility = PictureMode ? Visibility.Collapsed : Visibility.Visible };
        // Sets the start at the playhead but keeps it at least 0.1 s before the end. With End 5
        // and the playhead at 4.95, the start becomes 4.9.
        var setIn = Ui.Button(Loc.T("editor.start.here"), null, "BaseButton", () => { o.Start = Math.Round(Math.Min(position, o.End - 0.1), 3); project.Anchor(o); CommitNow(redraw: true); });
        // Sets the end at the playhead, clamped between start + 0.1 and Total.
        var setOut = Ui.Button(Loc.T("editor.end.here"), null, "BaseButton", () => { o.End = Math.Round(Math.Clamp(position, o.Start + 0.1, Total), 3); project.Anchor(o); CommitNow(redraw: true); });
        setIn.Margin = new Thickness(0, 0, 4, 0); setOut.Margin = new Thickness(4, 0, 0, 0);
        ends.Children.Add(setIn);
        ends.Children.Add(setOut);
        panel.Children.Add(ends);
        // Layering: which item draws in front. New ones land on top.
        var layers = new UniformGrid { Columns = 3, Margin = new Thickness(0, 0, 0, 8) };
        // Forward raises the item's index and back lowers it.
        var fwd = Ui.Button(Loc.T("editor.forward"), null, "BaseButton", () => { MoveLayer(1); });
        var back = Ui.Button(Loc.T("editor.back"), null, "BaseButton", () => { MoveLayer(-1); });
        var dup = Ui.Button(Loc.T("editor.duplicate"), null, "BaseButton", () => { DuplicateOverlay(); });
        fwd.ToolTip = Loc.T("editor.draw.in.front.of.the.items");
        back.ToolTip = Loc.T("editor.draw.behind.the.items.before.it");
        dup.ToolTip = Loc.T("editor.ctrl.d");
        // A chained assignment gives both buttons the same margin; the last button needs none.
        fwd.Margin = back.Margin = new Thickness(0, 0, 4, 0);
        layers.Children.Add(fwd); layers.Children.Add(back); layers.Children.Add(dup);
        panel.Children.Add(layers);
        // Deleting goes through the shared DeleteSelected action.
        ActionButton(Loc.T("editor.delete"), "\U0001F5D1", DeleteSelected, "DangerButton");
    }
}
