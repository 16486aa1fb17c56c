/*
 * Draws the editor timeline onto a canvas and turns mouse presses, moves and releases on it into
 * seeks and edits of the project. LayoutTimeline rebuilds every child from scratch: the time
 * ruler, a block per segment with trim handles, transition buttons, speed ranges, zoom markers,
 * the overlay lane, the music bar and finally the playhead. Interactive elements carry a (kind,
 * segment, item) tuple in Tag. MouseDown walks up from the hit element to that tuple and stores a
 * DragState, MouseMove edits the model from the pixel distance to the press point, and MouseUp
 * ends the drag. A trim brackets its drag with StartTrim and EndTrim, which keep the scale and
 * scroll position steady while the clip changes length.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace POV;

public sealed partial class EditorView : UserControl
{
    private void LayoutTimeline()
    {
        timeline.Children.Clear();
        // The canvas is cleared before this check, so an empty project or an unloaded control ends
        // up with an empty timeline rather than stale children.
        if (project.Segments.Count == 0 || (!IsLoaded && !loaded))
        {
            return;
        }

        double total = Total;
        // While a trim is in progress, TrimRemoved seconds are added so the ruler and canvas width
        // also cover the ghost of the trimmed-away footage; a negative value adds nothing.
        double displayTotal = total + Math.Max(0, TrimRemoved);
        // The width never drops below the visible scroll width plus trimPad, so the canvas always
        // fills the viewport and keeps room for the trim padding.
        timeline.Width = Math.Max(timelineScroll.ActualWidth + trimPad, X(displayTotal) + TimelineLeft);
        Brush accent = Ui.Res("Accent");

        double[] steps = [0.1, 0.25, 0.5, 1, 2, 5, 10, 15, 30, 60, 120, 300];
        // Picks the first step whose ticks are at least 70 px apart, e.g. Pps 50: 0.1→5,
        // 0.25→12.5, 0.5→25, 1→50, 2→100, so ticks fall every 2 s; if even 300 s is too dense, 600
        // s is used.
        double step = steps.FirstOrDefault(s => s * Pps >= 70, 600);
        // The small tolerance keeps the last tick from being lost when repeated addition of the
        // step leaves t a hair above displayTotal.
        for (double t = 0; t <= displayTotal + 0.0001; t += step)
        {
            Rectangle tick = new()
            {
                Width = 1,
                Height = 6,
                Fill = Ui.Res("TextMuted"),
                IsHitTestVisible = false
            };
            Canvas.SetLeft(tick, X(t));
            Canvas.SetTop(tick, 14);
            timeline.Children.Add(tick);

            // Sub-second steps need Time's finer format; whole-second steps show minutes:seconds,
            // e.g. t = 125 gives "2:05".
            TextBlock label = Ui.Text(
                step < 1 ? Time(t) : $"{(int)(t / 60)}:{(int)(t % 60):00}",
                10.5,
                "TextMuted"
            );
            label.IsHitTestVisible = false;
            Canvas.SetLeft(label, X(t) + 3);
            Canvas.SetTop(label, 0);
            timeline.Children.Add(label);
        }

        for (int i = 0; i < project.Segments.Count; i++)
        {
            EditSegment segment = project.Segments[i];
            double clipStart = DrawStart(i);
            double length = segment.OutputLength();
            // A segment counts as selected only when the selection kind is "segment"; a selected
            // speed or zoom in the same segment does not highlight the block.
            bool selected = selSeg == i && selKind == "segment";

            // Only the segment being trimmed gets the ghost of removed footage and the live In/Out
            // badge.
            if (drag?.Kind is "segIn" or "segOut" && drag.Seg == i)
            {
                double removed = TrimRemoved;
                // For an In trim the ghost lies left of the clip, for an Out trim right of it.
                // Example: clipStart 10, length 5, removed 2 gives 8..10 for segIn and 15..17 for
                // segOut.
                double leftEdge = drag.Kind == "segIn" ? clipStart - removed : clipStart + length;
                double rightEdge = drag.Kind == "segIn" ? clipStart : clipStart + length + removed;
                // A ghost under a millisecond wide is not drawn.
                if (rightEdge - leftEdge > 0.001)
                {
                    Border ghost = new()
                    {
                        Width = (rightEdge - leftEdge) * Pps,
                        Height = VideoHeight,
                        CornerRadius = new CornerRadius(6),
                        Background = new SolidColorBrush(Color.FromArgb(0x55, 0, 0, 0)),
                        BorderBrush = Ui.Res("Border"),
                        BorderThickness = new Thickness(1),
                        IsHitTestVisible = false
                    };
                    Canvas.SetLeft(ghost, X(leftEdge));
                    Canvas.SetTop(ghost, VideoTop);
                    timeline.Children.Add(ghost);
                }

                Border badge = new()
                {
                    Background = accent,
                    CornerRadius = new CornerRadius(4),
                    Padding = new Thickness(6, 1, 6, 1),
                    IsHitTestVisible = false,
                    Child = new TextBlock
                    {
                        Text = Time(drag.Kind == "segIn" ? segment.In : segment.Out),
                        FontSize = 11,
                        FontWeight = FontWeights.SemiBold,
                        Foreground = Ui.Res("OnAccent")
                    }
                };
                // The Out badge is pulled 52 px left so it sits over the clip end instead of past
                // it, and it is clamped to 0 so it never leaves the canvas.
                double badgeAt = drag.Kind == "segIn" ? X(clipStart) : X(clipStart + length);
                Canvas.SetLeft(badge, Math.Max(0, badgeAt - (drag.Kind == "segIn" ? 0 : 52)));
                Canvas.SetTop(badge, 2);
                Panel.SetZIndex(badge, 10);
                timeline.Children.Add(badge);
            }

            // Clip background, truly clipped to its own width so its thumbnail can
            // never paint across neighbours
            Border block = new()
            {
                Width = Math.Max(4, length * Pps),
                Height = VideoHeight,
                CornerRadius = new CornerRadius(6),
                ClipToBounds = true,
                Background = Ui.Res("Elevated"),
                BorderBrush = selected ? accent : Ui.Res("Border"),
                BorderThickness = new Thickness(selected ? 2 : 1),
                Tag = ("segment", i, -1),
                Cursor = Cursors.Hand
            };
            Grid blockInner = new();
            // The thumbnail is tiled at 16:9 frames of the block height, so a long clip shows
            // repeated frames; the block's ClipToBounds cuts off the last partial tile.
            ImageSource? thumb = Thumbnails.Load(segment.Path, 480);
            if (thumb is not null)
            {
                blockInner.Children.Add(
                    new Rectangle
                    {
                        Fill = new ImageBrush(thumb)
                        {
                            TileMode = TileMode.Tile,
                            Stretch = Stretch.UniformToFill,
                            Viewport = new Rect(0, 0, VideoHeight * 16 / 9, VideoHeight),
                            ViewportUnits = BrushMappingMode.Absolute,
                            Opacity = 0.55
                        },
                        IsHitTestVisible = false
                    }
                );
            }

            TextBlock name = Ui.Text(Path.GetFileNameWithoutExtension(segment.Path), 11.5, "Text", FontWeights.SemiBold);
            name.Margin = new Thickness(8, 5, 8, 0);
            name.VerticalAlignment = VerticalAlignment.Top;
            name.IsHitTestVisible = false;
            TextBlock duration = Ui.Text(Time(length), 10.5, "TextSecondary");
            duration.Margin = new Thickness(8, 0, 8, 5);
            duration.VerticalAlignment = VerticalAlignment.Bottom;
            duration.IsHitTestVisible = false;
            blockInner.Children.Add(name);
            blockInner.Children.Add(duration);
            // Two 8 px edge strips are the trim handles; their Tags make MouseDown start "segIn"
            // or "segOut" instead of a move, because FindTag stops at the first tagged element.
            foreach ((string side, HorizontalAlignment alignment) in new (string, HorizontalAlignment)[]
                     {
                         ("segIn", HorizontalAlignment.Left),
                         ("segOut", HorizontalAlignment.Right)
                     })
            {
                blockInner.Children.Add(
                    new Border
                    {
                        Width = 8,
                        Background = selected ? accent : Ui.Res("Border"),
                        HorizontalAlignment = alignment,
                        Cursor = Cursors.SizeWE,
                        Tag = (side, i, -1)
                    }
                );
            }

            block.Child = blockInner;
            Canvas.SetLeft(block, X(clipStart));
            Canvas.SetTop(block, VideoTop);
            timeline.Children.Add(block);

            // The first clip has no predecessor, so only later clips get a transition button.
            if (i > 0)
            {
                Border transition = new()
                {
                    Width = 22,
                    Height = 22,
                    CornerRadius = new CornerRadius(11),
                    Background = segment.Transition == "cut" ? Ui.Res("Surface") : accent,
                    BorderBrush = Ui.Res("Border"),
                    BorderThickness = new Thickness(1),
                    Child = Ui.Icon(
                        segment.Transition switch
                        {
                            "black" => "\uE708",
                            "crossfade" => "\uE8AB",
                            "slide" => "\uE72A",
                            "zoom" => "\uE8A3",
                            _ => "\uE8C6"
                        },
                        10,
                        segment.Transition == "cut" ? "TextSecondary" : "OnAccent"
                    ),
                    Tag = ("transition", i, -1),
                    Cursor = Cursors.Hand,
                    ToolTip = Loc.T("editor.transition") + TransitionName(segment.Transition)
                };
                ((TextBlock)transition.Child).HorizontalAlignment = HorizontalAlignment.Center;
                ((TextBlock)transition.Child).IsHitTestVisible = false;
                // The 22 px circle is centred on the midpoint of the overlap with the previous
                // clip: left = X(clipStart + overlap / 2) minus half its width.
                Canvas.SetLeft(transition,
                    X(clipStart + segment.OverlapSeconds(project.Segments[i - 1]) / 2) - 11);
                Canvas.SetTop(transition, 40);
                timeline.Children.Add(transition);
            }

            // ---- speed lanes ----
            for (int s = 0; s < segment.Speeds.Count; s++)
            {
                EditSpeed speed = segment.Speeds[s];
                // The speed range is clipped to the trimmed In..Out and then mapped to output
                // time, so a range with From 2 and In 5 starts at the clip's own start.
                double start = clipStart + segment.OutputAt(Math.Max(speed.From, segment.In));
                double end = clipStart + segment.OutputAt(Math.Min(speed.To, segment.Out));
                // Ranges that lie entirely outside In..Out collapse to zero length and are
                // skipped.
                if (end - start <= 0)
                {
                    continue;
                }

                bool active = selKind == "speed" && selSeg == i && selItem == s;
                // Slow ranges (below 1×) are orange, others blue. The body is tagged "speed" for
                // moving, and the two transparent 6 px edges are tagged "speedFrom"/"speedTo" for
                // resizing.
                Border sb = new()
                {
                    Width = Math.Max(6, (end - start) * Pps),
                    Height = LaneHeight,
                    CornerRadius = new CornerRadius(4),
                    Background = new SolidColorBrush(
                        speed.Speed < 1 ? Color.FromRgb(255, 140, 66) : Color.FromRgb(74, 158, 255)
                    ),
                    BorderBrush = active ? Brushes.White : null,
                    BorderThickness = new Thickness(active ? 1.5 : 0),
                    Child = new Grid
                    {
                        Children =
                        {
                            new TextBlock
                            {
                                Text = $"{speed.Speed:0.##}×",
                                FontSize = 10.5,
                                FontWeight = FontWeights.Bold,
                                Foreground = Brushes.Black,
                                Margin = new Thickness(6, 1, 0, 0),
                                IsHitTestVisible = false
                            },
                            new Border
                            {
                                Width = 6,
                                Background = Brushes.Transparent,
                                HorizontalAlignment = HorizontalAlignment.Left,
                                Cursor = Cursors.SizeWE,
                                Tag = ("speedFrom", i, s)
                            },
                            new Border
                            {
                                Width = 6,
                                Background = Brushes.Transparent,
                                HorizontalAlignment = HorizontalAlignment.Right,
                                Cursor = Cursors.SizeWE,
                                Tag = ("speedTo", i, s)
                            }
                        }
                    },
                    Tag = ("speed", i, s),
                    Cursor = Cursors.SizeAll,
                    ToolTip = $"{speed.Speed:0.##}× speed{(speed.Smooth ? ", smooth" : "")}{(speed.Mute ? ", muted" : "")}"
                };
                Canvas.SetLeft(sb, X(start));
                Canvas.SetTop(sb, LaneTop);
                timeline.Children.Add(sb);
            }

            // ---- zoom lanes ----
            for (int z = 0; z < segment.Zooms.Count; z++)
            {
                EditZoom zoom = segment.Zooms[z];
                // Zoom points outside the trimmed range stay in the model but are not drawn.
                if (zoom.At < segment.In || zoom.At > segment.Out)
                {
                    continue;
                }

                double start = clipStart + segment.OutputAt(zoom.At);
                bool active = selKind == "zoom" && selSeg == i && selItem == z;
                // A 12 px square rotated 45° about its centre draws a diamond; the −6 offsets
                // below centre it on the zoom time and the lane.
                Rectangle dot = new()
                {
                    Width = 12,
                    Height = 12,
                    Fill = new SolidColorBrush(Color.FromRgb(160, 91, 255)),
                    Stroke = active ? Brushes.White : null,
                    StrokeThickness = 1.5,
                    RenderTransform = new RotateTransform(45, 6, 6),
                    Tag = ("zoom", i, z),
                    Cursor = Cursors.SizeWE,
                    ToolTip = Loc.F("editor.zoom.0.0", zoom.Scale)
                };
                Canvas.SetLeft(dot, X(start) - 6);
                Canvas.SetTop(dot, LaneTop + LaneHeight / 2 - 6);
                timeline.Children.Add(dot);
            }
        }

        // The overlay lane and the music bar get the output total, without the trim extension
        // added to displayTotal.
        LayoutOverlayLane(total);
        if (project.Music is { } music)
        {
            // The music bar always spans the whole output from time 0, at least 8 px wide.
            Border mb = new()
            {
                Width = Math.Max(8, total * Pps),
                Height = MusicHeight,
                CornerRadius = new CornerRadius(5),
                Background = new SolidColorBrush(Color.FromRgb(46, 184, 138)),
                BorderBrush = selKind == "music" ? Brushes.White : null,
                BorderThickness = new Thickness(selKind == "music" ? 1.5 : 0),
                Tag = ("music", -1, -1),
                Cursor = Cursors.Hand,
                Child = new TextBlock
                {
                    Text = "♪  " + Path.GetFileNameWithoutExtension(music.Path),
                    FontSize = 11,
                    Foreground = Brushes.Black,
                    Margin = new Thickness(8, 3, 8, 0),
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    IsHitTestVisible = false
                }
            };
            Canvas.SetLeft(mb, X(0));
            Canvas.SetTop(mb, MusicTop);
            timeline.Children.Add(mb);
        }

        // The playhead and its cap are removed by Children.Clear, so they are added again last and
        // draw above every clip and lane.
        playhead.Height = timeline.Height - 6;
        timeline.Children.Add(playhead);
        timeline.Children.Add(playheadCap);
        LayoutPlayhead();
    }

    private void LayoutPlayhead()
    {
        // Only repositions the existing playhead, so it can follow the position without a full
        // relayout.
        Canvas.SetLeft(playhead, X(position) - 1);
        Canvas.SetTop(playhead, 6);
        Canvas.SetLeft(playheadCap, X(position));
        Canvas.SetTop(playheadCap, 4);
    }

    /// <summary>
    /// Any unknown transition value is named "cut", matching the default icon chosen in
    /// LayoutTimeline.
    /// </summary>
    private static string TransitionName(string t) => t switch
    {
        "black" => "fade through black",
        "crossfade" => "crossfade",
        "slide" => "slide",
        "zoom" => "zoom",
        _ => "cut"
    };

    // ------------------------------------------------------------------ timeline
    private void Timeline_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (project.Segments.Count == 0)
        {
            return;
        }

        // Takes keyboard focus for the editor on every timeline press.
        Focus();
        double x = e.GetPosition(timeline).X;
        (string kind, int seg, int item)? tag = FindTag(e.OriginalSource as DependencyObject);
        dragMoved = false;
        // A press on untagged canvas starts a "seek" drag, seeks at once, and captures the mouse
        // so scrubbing continues outside the canvas.
        if (tag is not { } t)
        {
            drag = new DragState("seek", -1, -1, x, 0, 0, 0);
            SeekOutput(T(x));
            timeline.CaptureMouse();
            return;
        }

        switch (t.kind)
        {
            case "segment" or "segIn" or "segOut":
                Select("segment", t.seg);
                EditSegment sg = project.Segments[t.seg];
                // DragState keeps the press x and the original In/Out (and output length), so each
                // move recomputes from the press instead of accumulating rounding. A body press
                // becomes "segMove".
                drag = new DragState(
                    t.kind == "segment" ? "segMove" : t.kind,
                    t.seg,
                    -1,
                    x,
                    sg.In,
                    sg.Out,
                    sg.OutputLength()
                );
                // Pressing the clip body also seeks there; pressing a handle pauses playback and
                // enters trim mode instead.
                if (t.kind == "segment")
                {
                    SeekOutput(T(x));
                }
                else
                {
                    Pause();
                    StartTrim(t.seg, t.kind);
                }

                break;
            // Clicking a transition opens the clip tab for that segment and returns without a
            // drag, capture or marking the event handled.
            case "transition":
                Select("segment", t.seg);
                tab = "clip";
                BuildTabs();
                BuildPanel();
                return;
            case "speed" or "speedFrom" or "speedTo":
                Select("speed", t.seg, t.item);
                EditSpeed sp = project.Segments[t.seg].Speeds[t.item];
                // A speed range stores its original From/To as A/B; an edge press keeps its own
                // kind, a body press becomes "speedMove".
                drag = new DragState(
                    t.kind == "speed" ? "speedMove" : t.kind,
                    t.seg,
                    t.item,
                    x,
                    sp.From,
                    sp.To,
                    0
                );
                break;
            case "zoom":
                Select("zoom", t.seg, t.item);
                EditZoom zm = project.Segments[t.seg].Zooms[t.item];
                drag = new DragState("zoom", t.seg, t.item, x, zm.At, zm.At, 0);
                // Selecting a zoom point moves the playhead to its output time.
                SeekOutput(project.SegmentStart(t.seg) + project.Segments[t.seg].OutputAt(zm.At));
                break;
            case "ovStart" or "ovEnd" or "ov":
                // An overlay is reselected only if it is not already the selection, so pressing a
                // selected overlay's handles keeps the current panel.
                if (selKind != "overlay" || selItem != t.item)
                {
                    SelectOverlay(t.item);
                }

                EditOverlay o = project.Overlays[t.item];
                drag = new DragState(
                    t.kind == "ov" ? "ovMove" : t.kind,
                    -1,
                    t.item,
                    x,
                    o.Start,
                    o.End,
                    0
                );
                if (t.kind == "ov")
                {
                    SeekOutput(T(x));
                }

                break;
            // The music bar can only be selected, not dragged, so no capture is taken.
            case "music":
                Select("music");
                return;
        }

        timeline.CaptureMouse();
        e.Handled = true;
    }

    /// <summary>
    /// Climbs from the hit element to the first ancestor with a (string, int, int) Tag; inner
    /// handles are found before the block or bar that holds them.
    /// </summary>
    private static (string kind, int seg, int item)? FindTag(DependencyObject? d)
    {
        while (d is not null)
        {
            if (d is FrameworkElement fe && fe.Tag is ValueTuple<string, int, int> tag)
            {
                return tag;
            }

            // VisualTreeHelper.GetParent only accepts Visual or Visual3D, so other objects such as
            // text content fall back to the logical tree.
            d = d is System.Windows.Media.Visual || d is System.Windows.Media.Media3D.Visual3D
                ? System.Windows.Media.VisualTreeHelper.GetParent(d)
                : System.Windows.LogicalTreeHelper.GetParent(d);
        }

        return null;
    }

    private void Timeline_MouseMove(object sender, MouseEventArgs e)
    {
        double x = e.GetPosition(timeline).X;
        if (drag is null)
        {
            ShowHover(e);
            return;
        }

        // If the button was released without a MouseUp reaching the canvas, the drag is finished
        // here; MouseUp never reads its event argument, so null is passed.
        if (e.LeftButton != MouseButtonState.Pressed)
        {
            Timeline_MouseUp(sender, null!);
            return;
        }

        // dt is output seconds moved since the press; movement counts as a real drag only after 2
        // px, so small jitter on a click is not committed as an edit.
        double dt = (x - drag.StartX) / Pps;
        if (Math.Abs(x - drag.StartX) > 2)
        {
            dragMoved = true;
        }

        hoverPopup.IsOpen = false;
        switch (drag.Kind)
        {
            case "seek":
                SeekOutput(T(x));
                return;
            case "segIn":
            {
                EditSegment s = project.Segments[drag.Seg];
                // The pixel delta becomes source seconds through the speed at the original In,
                // e.g. A 4, dt 1, speed 2 gives In 6. In stays between 0 and Out − 0.3 and is
                // rounded to milliseconds.
                s.In = Math.Round(
                    Math.Clamp(
                        drag.A + dt * s.SpeedAt(drag.A),
                        0,
                        s.Out - 0.3
                    ),
                    3
                );
                ShowSource(drag.Seg, s.In);
                break;
            }
            case "segOut":
            {
                EditSegment s = project.Segments[drag.Seg];
                // Out uses the speed just before its original position, stays at least 0.3 s after
                // In, and is capped at Duration only when the duration is known.
                s.Out = Math.Round(
                    Math.Clamp(
                        drag.B + dt * s.SpeedAt(drag.B - 0.01),
                        s.In + 0.3,
                        s.Duration > 0 ? s.Duration : double.MaxValue
                    ),
                    3
                );
                ShowSource(drag.Seg, s.Out);
                break;
            }
            case "segMove":
            {
                // Until the pointer has moved more than 2 px, or when there is nothing to reorder,
                // dragging the body scrubs like a seek.
                if (!dragMoved || project.Segments.Count < 2)
                {
                    SeekOutput(T(x));
                    return;
                }

                double t = T(x);
                // The target slot is the first segment whose midpoint lies after the pointer, else
                // the last. With outputs 0–4, 4–10, 10–12 and t = 6, midpoints 2, 7, 11 give index
                // 1.
                int into = Enumerable.Range(0, project.Segments.Count)
                    .FirstOrDefault(
                        i =>
                            t < project.SegmentStart(i) + project.Segments[i].OutputLength() / 2,
                        project.Segments.Count - 1
                    );
                if (into == drag.Seg)
                {
                    break;
                }

                EditSegment moved = project.Segments[drag.Seg];
                project.Segments.RemoveAt(drag.Seg);
                project.Segments.Insert(into, moved);
                // A clip moved to the front has no predecessor, so its transition is reset to a
                // cut.
                if (into == 0)
                {
                    moved.Transition = "cut";
                }

                // Drag and selection follow the clip to its new index so later moves and the final
                // commit address the right segment.
                drag = drag with
                {
                    Seg = into
                };
                selSeg = into;
                break;
            }
            case "speedTo" or "speedMove" or "speedFrom":
            {
                EditSegment s = project.Segments[drag.Seg];
                EditSpeed sp = s.Speeds[drag.Item];
                // Speed bounds are source times, so the output delta is scaled by the range's own
                // speed.
                double delta = dt * sp.Speed;
                if (drag.Kind == "speedMove")
                {
                    // Moving keeps the range length fixed. The start is clamped so the end cannot
                    // pass Out while the range fits within In..Out.
                    double len = drag.B - drag.A;
                    sp.From = Math.Round(Math.Clamp(drag.A + delta, s.In, Math.Max(s.In, s.Out - len)), 3);
                    sp.To = sp.From + len;
                }
                else if (drag.Kind == "speedFrom")
                {
                    // Resizing keeps at least 0.2 s between From and To and stays inside In..Out.
                    sp.From = Math.Round(Math.Clamp(drag.A + delta, s.In, sp.To - 0.2), 3);
                }
                else
                {
                    sp.To = Math.Round(Math.Clamp(drag.B + delta, sp.From + 0.2, s.Out), 3);
                }

                break;
            }
            case "zoom":
            {
                EditSegment s = project.Segments[drag.Seg];
                EditZoom zm = s.Zooms[drag.Item];
                // A zoom point converts the delta with the speed at its original time, stays
                // within In..Out, and the playhead follows it.
                zm.At = Math.Round(Math.Clamp(drag.A + dt * s.SpeedAt(drag.A), s.In, s.Out), 3);
                SeekOutput(project.SegmentStart(drag.Seg) + s.OutputAt(zm.At));
                break;
            }
            case "ovMove" or "ovStart" or "ovEnd":
            {
                EditOverlay o = project.Overlays[drag.Item];
                // Overlay times are output times, so no speed conversion is applied; they stay
                // between 0 and the output total and keep at least 0.2 s length.
                double t = Total;
                if (drag.Kind == "ovMove")
                {
                    double length = drag.B - drag.A;
                    o.Start = Math.Round(Math.Clamp(drag.A + dt, 0, Math.Max(0, t - length)), 3);
                    o.End = o.Start + length;
                }
                else if (drag.Kind == "ovStart")
                {
                    o.Start = Math.Round(Math.Clamp(drag.A + dt, 0, o.End - 0.2), 3);
                }
                else
                {
                    o.End = Math.Round(Math.Clamp(drag.B + dt, o.Start + 0.2, t), 3);
                }

                project.Anchor(o);
                break;
            }
        }

        // Each edit branch ends here; seeking and the early segMove scrub return before reaching
        // it.
        Changed(true, false, true);
    }

    private void StartTrim(int seg, string kind)
    {
        // The current scale is saved so EndTrim can turn it back into a zoomFactor once the trim
        // ends.
        frozenPps = Pps;
        double offsetBefore = timelineScroll.HorizontalOffset;
        EditSegment s = project.Segments[seg];
        // Padding is needed only for In trims. Example: In 3, segment start 1, scale 50 gives 100
        // px.
        trimPad = kind == "segIn"
            ? Math.Max(0, s.In - project.SegmentStart(seg)) * frozenPps.Value
            : 0;
        LayoutTimeline();
        if (trimPad > 0)
        {
            // The ScrollViewer must measure the wider canvas first, otherwise the new offset would
            // be clamped to the old extent.
            timelineScroll.UpdateLayout();
            timelineScroll.ScrollToHorizontalOffset(offsetBefore + trimPad);
            // The scroll offset and the drag's start x are shifted by the same padding, so the
            // content under the pointer stays put and dt keeps the same origin.
            drag = drag! with
            {
                StartX = drag.StartX + trimPad
            };
        }
    }

    private void EndTrim()
    {
        if (frozenPps is not { } scale)
        {
            return;
        }

        // The padding is removed from the offset before relayout so the view returns to the same
        // content.
        double offset = timelineScroll.HorizontalOffset - trimPad;
        frozenPps = null;
        trimPad = 0;
        // The saved scale becomes a zoomFactor relative to FitPps, kept within 0.02..64.
        zoomFactor = Math.Clamp(scale / FitPps, 0.02, 64);
        LayoutTimeline();
        timelineScroll.UpdateLayout();
        timelineScroll.ScrollToHorizontalOffset(Math.Max(0, offset));
    }

    private void ShowSource(int seg, double sourceTime)
    {
        // The segment is reloaded only if another segment or another file (compared
        // case-insensitively) is in the player; otherwise the player just seeks.
        if (loadedSegment != seg || !string.Equals(loadedPath, project.Segments[seg].Path, StringComparison.OrdinalIgnoreCase))
        {
            LoadSegment(seg, sourceTime);
        }
        else
        {
            player.Position = TimeSpan.FromSeconds(sourceTime);
        }

        // The still is hidden so the player's frame at the trim point is visible.
        still.Visibility = Visibility.Collapsed;
    }

    private void Timeline_MouseUp(object sender, MouseButtonEventArgs? e)
    {
        if (drag is null)
        {
            return;
        }

        DragState d = drag;
        // drag is cleared first, so a MouseMove arriving during cleanup takes the hover path
        // instead of editing.
        drag = null;
        timeline.ReleaseMouseCapture();
        if (d.Kind is "segIn" or "segOut")
        {
            EndTrim();
        }

        if (d.Kind is "segIn" or "segOut")
        {
            EditSegment s = project.Segments[d.Seg];
            // After a trim the playhead lands on the clip's first frame for In, or 0.05 s before
            // its end for Out, so the frame shown is still inside the clip.
            SeekOutput(project.SegmentStart(d.Seg) + (d.Kind == "segIn" ? 0 : Math.Max(0, s.OutputLength() - 0.05)));
        }

        // Only a drag that moved commits a full change and rebuilds the panel; a press without
        // movement only schedules a still frame.
        if (d.Kind != "seek" && dragMoved)
        {
            Changed(true, true, true);
            BuildPanel();
        }
        else if (d.Kind != "seek")
        {
            ScheduleStill();
        }
    }

    private void ShowHover(MouseEventArgs e)
    {
        Point p = e.GetPosition(timeline);
        // Hover previews appear only over the top 80 px of the timeline and only when ffmpeg is
        // set.
        if (p.Y < 0 || p.Y > 80 || project.Segments.Count == 0 || ffmpeg is null)
        {
            hoverPopup.IsOpen = false;
            return;
        }

        double t = T(p.X);
        (int index, double local) = project.Locate(t);
        hoverTime.Text = Time(t);
        hoverPopup.HorizontalOffset = p.X - timelineScroll.HorizontalOffset - 104;
        hoverPopup.VerticalOffset = -150;
        hoverPopup.PlacementTarget = timelineScroll;
        hoverPopup.IsOpen = true;
        // Source time is rounded to quarter seconds so nearby positions share a cache key, e.g.
        // 3.37 × 4 = 13.48 → 13 → 3.25.
        hoverWanted = (project.Segments[index].Path, Math.Round(local * 4) / 4);
        string key = $"{hoverWanted.Value.path}|{hoverWanted.Value.seconds}";
        if (hoverCache.TryGetValue(key, out ImageSource? cached))
        {
            hoverImage.Source = cached;
        }
        else
        {
            // On a cache miss, restarting the timer means only the last hover position of a quick
            // mouse sweep fires it.
            hoverTimer.Stop();
            hoverTimer.Start();
        }
    }
}
