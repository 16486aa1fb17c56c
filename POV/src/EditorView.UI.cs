/*
 * Builds the editor window's WPF layout in code and runs the project's start-up. BuildLayout
 * assembles a three-column grid: the left side holds the header, stage, transport and timeline,
 * and the right side holds the tabs over a scrolling panel. Each control's events are wired to
 * handlers elsewhere in the partial class. InitAsync checks for ffmpeg, probes the clip, and picks
 * either a saved draft or a fresh project. It then probes every source, seeds the undo history
 * with one snapshot and calls Reload, which repairs the selection and position and rebuilds the
 * tabs, panel, timeline and player.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace POV;

public sealed partial class EditorView
{
    // ---------------------------------------------------------------------
    // Layout
    // ---------------------------------------------------------------------

    UIElement BuildLayout()
    {
        // Column 1 gets no child, so it only leaves a LaneHeight-wide gap between the left area,
        // which takes all remaining width, and the fixed 340-wide right panel.
        var grid = new Grid { Margin = new Thickness(24, 4, 24, 20) };
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(LaneHeight) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(340) });

        var left = new Grid();
        // Header, stage, transport and timeline rows in that order; only the stage row is
        // star-sized, so it absorbs any height the other three do not need.
        left.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        left.RowDefinitions.Add(new RowDefinition());
        left.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        left.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        // Header: back, editable title, save status + undo/redo.
        var backButton = IconButton("\uE72B", Loc.T("editor.back.esc"), () => back());
        backButton.Margin = new Thickness(-8, 0, 8, 0);

        titleBox.Style = (Style)FindResource("Input");
        titleBox.TextChanged += (_, _) =>
        {
            // Setting titleBox.Text from code also raises TextChanged, so the equality check keeps
            // such writes from counting as an edit. A title edit changes neither the timeline nor
            // the still, so only the stage and the commit timer are refreshed.
            if (!titleBox.IsVisible || project.Title == titleBox.Text) return;
            project.Title = titleBox.Text;
            Changed(timeline: false, still: false);
        };

        var titleColumn = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        // titleText and titleBox share one grid cell; a clip shows the fixed titleText, while a
        // montage collapses it and shows the editable titleBox.
        titleColumn.Children.Add(new Grid { Children = { titleText, titleBox } });
        titleColumn.Children.Add(subtitleText);
        subtitleText.Margin = new Thickness(0, 2, 0, 0);

        var actions = Ui.Row(savedText, undoButton, redoButton);
        savedText.Margin = new Thickness(0, 0, 10, 0);

        // The back button and the action row are docked before the title column is added, so the
        // title, as the last child, fills the space left between them.
        var header = new DockPanel { Margin = new Thickness(0, 0, 0, TimelineLeft) };
        DockPanel.SetDock(backButton, Dock.Left);
        DockPanel.SetDock(actions, Dock.Right);
        header.Children.Add(backButton);
        header.Children.Add(actions);
        header.Children.Add(titleColumn);
        left.Children.Add(new StackPanel { Children = { header, BuildToolRow() } });

        // Stage: the video frame with overlay drawn on top of it.
        frameCanvas.Children.Add(videoHost);
        // player is added after standby, so it draws on top of it inside videoHost.
        videoHost.Children.Add(standby);
        videoHost.Children.Add(player);
        camLayer.Children.Add(camPlayer);
        // The frame's layers stack in this order, so the overlay is drawn above the video, the
        // camera layer and the still image.
        frame.Child = new Grid
        {
            Children = { frameCanvas, camLayer, still, overlay },
        };
        stageMessage.HorizontalAlignment = HorizontalAlignment.Center;
        stageMessage.VerticalAlignment = VerticalAlignment.Center;
        stageMessage.TextAlignment = TextAlignment.Center;
        stageMessage.Margin = new Thickness(40);
        stageMessage.Visibility = Visibility.Collapsed;

        // stageMessage is added after the frame so any message appears over the video area.
        stage.Children.Add(frame);
        stage.Children.Add(stageMessage);
        stage.SizeChanged += (_, _) => LayoutStage();

        overlay.MouseLeftButtonDown += Overlay_MouseDown;
        overlay.MouseMove += Overlay_MouseMove;
        overlay.MouseLeftButtonUp += Overlay_MouseUp;

        // ClipToBounds makes the rounded corners crop the stage content as well as the black
        // background.
        var stageHolder = new Border
        {
            CornerRadius = new CornerRadius(TimelineLeft),
            Background = Brushes.Black,
            ClipToBounds = true,
            Child = stage,
        };
        Grid.SetRow(stageHolder, 1);
        left.Children.Add(stageHolder);

        // Transport.
        var transport = new DockPanel { Margin = new Thickness(0, TimelineLeft, 0, 8) };
        var playButton = new Button
        {
            Style = (Style)FindResource("BaseButton"),
            Width = 44,
            Height = 36,
            Padding = new Thickness(0),
            Content = playIcon,
            ToolTip = Loc.T("editor.play.pause.space"),
        };
        // The play button goes through TogglePlay, which picks Play or Pause from the current
        // playing flag.
        playButton.Click += (_, _) => TogglePlay();

        var step1 = IconButton("\uE892", Loc.T("editor.back.one.frame"), () => StepFrame(-1));
        var step2 = IconButton("\uE893", Loc.T("editor.forward.one.frame"), () => StepFrame(1));

        // Clicking the speed cycles through the preview rates.
        rateText.Margin = new Thickness(10, 0, 0, 0);
        // Each click steps the preview rate 1 → 2 → 0.25 → 0.5 → 1; any other value falls back to
        // 1.
        rateText.Cursor = System.Windows.Input.Cursors.Hand;
        rateText.ToolTip = Loc.T("editor.preview.speed.click.to.change.l");
        rateText.MouseLeftButtonUp += (_, _) => SetPreviewRate(
            previewRate == 1 ? 2 : previewRate == 2 ? 0.25 : previewRate == 0.25 ? 0.5 : 1);
        // Toggling loop hands focus back to the editor instead of leaving it on the checkbox, as
        // IconButton does after each click.
        loopBox.Checked += (_, _) => Focus();
        loopBox.Unchecked += (_, _) => Focus();

        var stateRow = Ui.Row(playButton, step1, step2, timeText, rateText, loopBox);
        timeText.Margin = new Thickness(TimelineLeft, 0, 0, 0);
        DockPanel.SetDock(stateRow, Dock.Left);
        transport.Children.Add(stateRow);

        // Each click scales the zoom by 1.5, so two zoom-outs from 1 give about 0.44; Reload later
        // raises anything below 1 back to 1.
        var zoomOut = IconButton("\uE71F", Loc.T("editor.zoom.the.timeline.out"), () => SetZoom(zoomFactor / 1.5));
        var zoomIn = IconButton("\uE8A3", Loc.T("editor.zoom.the.timeline.in.or.ctrl"), () => SetZoom(zoomFactor * 1.5));
        var cutRow = Ui.Row(
            Ui.Button(Loc.T("editor.start.i"), null, "BaseButton", SetIn),
            Ui.Button(Loc.T("editor.end.o"), null, "BaseButton", SetOut),
            Ui.Button(Loc.T("editor.split.s"), null, "BaseButton", Split),
            zoomOut, zoomIn);
        // Only the first three buttons (start, end, split) get a right margin; the two zoom
        // buttons stay close together.
        foreach (var b in cutRow.Children.OfType<Button>().Take(3))
            b.Margin = new Thickness(0, 0, 6, 0);
        cutRow.HorizontalAlignment = HorizontalAlignment.Right;
        transport.Children.Add(cutRow);

        Grid.SetRow(transport, 2);
        left.Children.Add(transport);

        // Timeline.
        transportRow = transport;
        // Both row elements are kept in fields so code outside this method can reach the transport
        // and timeline rows.
        timelineScroll.Content = timeline;
        timeline.MouseLeftButtonDown += Timeline_MouseDown;
        timeline.MouseMove += Timeline_MouseMove;
        timeline.MouseLeftButtonUp += Timeline_MouseUp;
        // Leaving the timeline closes the hover preview so it never lingers over other controls.
        timeline.MouseLeave += (_, _) => hoverPopup.IsOpen = false;
        timelineScroll.PreviewMouseWheel += Timeline_Wheel;
        timelineScroll.SizeChanged += (_, _) => LayoutTimeline();

        var hoverCard = new Border
        {
            Background = Ui.Res("Elevated"),
            BorderBrush = Ui.Res("Border"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(4),
            Child = new StackPanel { Children = { hoverImage, hoverTime } },
        };
        hoverTime.HorizontalAlignment = HorizontalAlignment.Center;
        hoverPopup.Child = hoverCard;
        hoverPopup.PlacementTarget = timeline;

        var timelineSurface = new Border
        {
            Background = Ui.Res("Surface"),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(0, 6, 0, 2),
            Child = timelineScroll,
        };
        Grid.SetRow(timelineSurface, 3);
        left.Children.Add(timelineSurface);
        timelineRow = timelineSurface;

        // A still image has no timeline, so it takes the whole window.
        if (clip?.IsImage == true)
            transport.Visibility = timelineSurface.Visibility = Visibility.Collapsed;

        // For an image clip the transport and timeline rows were collapsed just above, so the
        // star-sized stage row takes the whole height.
        grid.Children.Add(left);

        // The panel on the right.
        var right = new Border
        {
            Background = Ui.Res("Surface"),
            CornerRadius = new CornerRadius(TimelineLeft),
            Padding = new Thickness(LaneHeight, LaneHeight, 6, LaneHeight),
        };
        var column = new DockPanel();
        DockPanel.SetDock(tabs, Dock.Top);
        column.Children.Add(tabs);
        column.Children.Add(new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = panel,
        });
        right.Child = column;
        Grid.SetColumn(right, 2);
        grid.Children.Add(right);

        return grid;
    }

    Button IconButton(string glyph, string tip, Action click)
    {
        var button = new Button
        {
            Style = (Style)FindResource("GhostButton"),
            Padding = new Thickness(8, 6, 8, 6),
            Content = Ui.Icon(glyph, 15, "Text"),
            ToolTip = tip,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The action runs first, then focus returns to the editor so keyboard input keeps going to
        // it after a button press.
        button.Click += (_, _) =>
        {
            click();
            Focus();
        };
        return button;
    }

    // ---------------------------------------------------------------------
    // Project lifecycle
    // ---------------------------------------------------------------------

    async Task InitAsync()
    {
        // CreateDirectory does nothing if the temp folder already exists.
        Directory.CreateDirectory(tempDir);

        // Without ffmpeg nothing can be probed, so start-up stops here with no project loaded and
        // no history seeded.
        if (ffmpeg == null)
        {
            ShowMessage(Loc.T("editor.ffmpeg.wasn.t.found.so.clips"));
            return;
        }

        if (clip != null)
        {
            titleText.Text = clip.Title;
            // The subtitle shows the game, then the creation date as weekday, month name and day,
            // then a 12-hour time, using the current culture.
            subtitleText.Text = $"{clip.Game} · {clip.Created:dddd, MMMM d · h:mm tt}";
        }

        if (clip?.IsImage == true)
        {
            // A picture skips probing, drafts and history entirely.
            await OpenPictureAsync();
            return;
        }

        if (clip != null)
        {
            var info = await EditRender.ProbeAsync(ffmpeg, clip.FilePath);
            if (info is null)
            {
                ShowMessage(Loc.T("editor.this.video.can.t.be.read"));
                return;
            }

            // The camera comes from the current settings before initialSnapshot is taken, so the
            // snapshot matches exactly what an untouched edit looks like; Commit compares against
            // it to decide whether to delete the draft.
            var fresh = EditProject.ForClip(clip, info.Duration);
            var opts = settings();
            fresh.Camera = new EditCamera
            {
                Shape = opts.CameraShape,
                X = opts.CameraX,
                Y = opts.CameraY,
                Size = opts.CameraSize,
                Split = opts.CameraSplit,
            };
            initialSnapshot = fresh.Snapshot();

            var draft = EditProject.LoadClipDraft(clip.FilePath);
            // A draft is used only if it has segments, every segment file still exists, and it
            // differs from the untouched project; otherwise the fresh project is used.
            if (draft != null && draft.Segments.Count > 0 &&
                draft.Segments.All(s => File.Exists(s.Path)) &&
                draft.Snapshot() != initialSnapshot)
            {
                project = draft;
                project.Title = clip.Title;
                savedText.Text = Loc.T("editor.restored.your.last.edit");
                // This link is inserted at index 1 of the action row, right after savedText, which
                // is the row's first child.
                var startOver = new Button
                {
                    Style = (Style)FindResource("LinkButton"),
                    Content = Loc.T("editor.start.over"),
                    Margin = new Thickness(0, 0, 10, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                };
                // Starting over rebuilds the untouched project from initialSnapshot, deletes the
                // draft, removes this link and clears the status. Changed restarts the commit
                // timer so the reset is recorded as its own undo step, and Reload rebuilds the
                // view.
                startOver.Click += (_, _) =>
                {
                    project = EditProject.FromSnapshot(initialSnapshot)!;
                    project.DeleteDraft();
                    ((StackPanel)startOver.Parent).Children.Remove(startOver);
                    savedText.Text = "";
                    Changed();
                    Reload();
                };
                ((StackPanel)savedText.Parent).Children.Insert(1, startOver);
            }
            else
            {
                project = fresh;
            }
        }
        else
        {
            // Without a clip, the project already held is edited as a montage, with the editable
            // title box in place of the fixed title.
            titleText.Visibility = Visibility.Collapsed;
            titleBox.Visibility = Visibility.Visible;
            titleBox.Text = project.Title;
            subtitleText.Text = Loc.T("editor.montage");
        }

        if (!await ProbeSourcesAsync()) return;

        if (project.Segments.Count == 0)
            ShowMessage(Loc.T("editor.this.montage.is.empty.add.clips"));

        // History starts with a single snapshot at index 0, so undo and redo stay disabled until
        // the first Commit.
        history.Clear();
        history.Add(project.Snapshot());
        historyIndex = 0;
        UpdateHistoryButtons();
        Reload();
    }

    /// <summary>
    /// Loads the facts about every segment's source, and quietly removes
    /// segments whose files have gone missing so the timeline never shows a
    /// clip the player cannot open.
    /// </summary>
    async Task<bool> ProbeSourcesAsync()
    {
        // The loop walks a copy of the segment list because segments are removed while it runs.
        // Paths already in the sources cache are not probed again; they only fill a missing
        // duration.
        int dropped = 0;
        foreach (var seg in project.Segments.ToList())
        {
            if (sources.TryGetValue(seg.Path, out var known))
            {
                if (seg.Duration <= 0) seg.Duration = known.Duration;
                continue;
            }
            // A segment whose file is gone, or which ffmpeg cannot probe, is removed and counted
            // rather than cached.
            var info = File.Exists(seg.Path) ? await EditRender.ProbeAsync(ffmpeg!, seg.Path) : null;
            if (info is null)
            {
                project.Segments.Remove(seg);
                dropped++;
                continue;
            }
            sources[seg.Path] = info;
            if (seg.Duration <= 0) seg.Duration = info.Duration;
        }
        // For example, one dropped segment gives "1 missing clip was left out" and three give "3
        // missing clips were left out".
        if (dropped > 0) savedText.Text = $"{dropped} missing clip{(dropped == 1 ? " was" : "s were")} left out";
        return true;
    }

    void ShowMessage(string text)
    {
        stageMessage.Text = text;
        stageMessage.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Rebuilds everything after the project or selection changes wholesale.
    /// </summary>
    void Reload()
    {
        // With no segments, Math.Max(0, -1) keeps the upper bound at 0, so selSeg becomes 0.
        selSeg = Math.Clamp(selSeg, 0, Math.Max(0, project.Segments.Count - 1));
        // The || short-circuits, so Overlays[selItem] is read only when the index is in range; a
        // hidden or vanished overlay falls back to segment selection.
        if (selKind == "overlay" && (selItem >= project.Overlays.Count || project.Overlays[selItem].Hidden))
        {
            selKind = "segment";
            selItem = -1;
        }
        if ((selKind == "speed" || selKind == "zoom") && !SelectedItemExists())
        {
            selKind = "segment";
            selItem = -1;
        }
        if (selKind == "music" && project.Music == null) selKind = "segment";
        // Marking no segment as loaded makes ApplyPlaybackState and OnTick stand down until
        // SeekOutput loads one.
        loadedSegment = -1;
        position = Math.Clamp(position, 0, Total);
        // The timeline zoom never goes below 1.
        if (zoomFactor < 1) zoomFactor = 1;

        BuildTabs();
        BuildPanel();
        LayoutTimeline();

        // The player is pointed at the clamped position only when there is something to play; an
        // empty montage keeps its message showing.
        if (project.Segments.Count > 0)
        {
            stageMessage.Visibility = Visibility.Collapsed;
            SeekOutput(position);
        }
    }

    /// <summary>
    /// Any kind other than "speed" is checked against Zooms, so this is meaningful only for speed
    /// and zoom selections. The selSeg bound is checked before the list is indexed.
    /// </summary>
    bool SelectedItemExists() => selSeg < project.Segments.Count && selItem >= 0 &&
        (selKind == "speed" ? selItem < project.Segments[selSeg].Speeds.Count
                            : selItem < project.Segments[selSeg].Zooms.Count);

    // ---------------------------------------------------------------------
    // The output video
    // ---------------------------------------------------------------------

    double Total => project.OutputDuration();

    /// <summary>
    /// The facts about the first segment's source, once it has been probed.
    /// </summary>
    SourceInfo? FirstSource =>
        project.Segments.Count > 0 && sources.TryGetValue(project.Segments[0].Path, out var info) ? info : null;
}
