/*
 * Builds the editor's side panel for the clip, look and captions tabs, and the speed and zoom
 * sub-panels that replace the clip panel when one of those items is selected. Each builder appends
 * headings, notes, chips, sliders, toggles and buttons to the shared panel, reading the project,
 * the selection (selSeg, selItem, selKind) and lookScope. Each control's callback rounds its
 * value, writes it into the project model and calls Changed with three flags. Many callbacks also
 * call BuildPanel, which rebuilds the panel so that dependent controls appear or vanish. Look
 * preview tiles are rendered off the UI thread by LoadLookTilesAsync, cached in lookTiles and
 * shown on the next rebuild.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace POV;

public sealed partial class EditorView : UserControl
{
  /// <summary>
  /// With no clips the tab only offers to add clips. Otherwise it picks the sub-panel for the
  /// selection, or builds the full clip panel for the selected segment.
  /// </summary>
  void BuildClipTab()
  {
    if (project.Segments.Count == 0)
    {
      Heading(Loc.T("editor.clips"), true);
      ActionButton(Loc.T("editor.add.clips.2"), "\uE710", () => AddClipsAsync(), "AccentButton");
      return;
    }
    // Clamping lets a stale index still pick a clip, e.g. selSeg 5 with three clips becomes 2.
    selSeg = Math.Clamp(selSeg, 0, project.Segments.Count - 1);
    // The speed or zoom sub-panel is used only when SelectedItemExists confirms selItem; otherwise
    // the clip panel is built.
    if (selKind == "speed" && SelectedItemExists()) { BuildSpeedPanel(); return; }
    if (selKind == "zoom" && SelectedItemExists()) { BuildZoomPanel(); return; }
    var seg = project.Segments[selSeg];

    // With several clips the heading shows a one-based position, e.g. selSeg 1 of 3 clips reads as
    // clip 2 of 3.
    Heading(project.Segments.Count > 1 ? Loc.F("editor.clip.0.of.1", selSeg + 1, project.Segments.Count) : Loc.T("editor.clip"), true);
    Note(Loc.F("editor.0.uses.1.2.of.3", Path.GetFileNameWithoutExtension(seg.Path), Time(seg.In), Time(seg.Out), Time(seg.Duration), Time(seg.OutputLength())));

    // The two-column grid sets the buttons side by side, and the 4-unit inner margins leave an
    // 8-unit gap between them.
    var ends = new System.Windows.Controls.Primitives.UniformGrid { Columns = 2, Margin = new Thickness(0, 4, 0, 4) };
    // Focus() runs after SetIn and SetOut so that the editor, not the button, holds keyboard focus
    // afterwards.
    var setIn = Ui.Button(Loc.T("editor.start.here.i"), null, "BaseButton", () => { SetIn(); Focus(); });
    var setOut = Ui.Button(Loc.T("editor.end.here.o"), null, "BaseButton", () => { SetOut(); Focus(); });
    setIn.Margin = new Thickness(0, 0, 4, 0);
    setOut.Margin = new Thickness(4, 0, 0, 0);
    ends.Children.Add(setIn);
    ends.Children.Add(setOut);
    panel.Children.Add(ends);
    Note(Loc.T("editor.or.drag.the.ends.of.the"));

    Heading(Loc.T("editor.speed"), false);
    Note(Loc.T("editor.slow.mo.or.fast.forward.a"));
    ActionButton(Loc.T("editor.add.speed.change"), "\uEC4A", AddSpeed, "BaseButton");

    Heading(Loc.T("editor.punch.in.zoom"), false);
    Note(Loc.T("editor.zooms.in.at.the.playhead.holds"));
    ActionButton(Loc.T("editor.add.zoom"), "\uE8A3", AddZoom, "BaseButton");

    // The first clip has no clip before it, so only later clips offer a transition into
    // themselves.
    if (selSeg > 0)
    {
      Heading(Loc.T("editor.transition.into.this.clip"), false);
      // Picking a chip stores its key and rebuilds the panel, so the length slider appears for any
      // choice other than "cut".
      Chips(new[] { (Loc.T("editor.cut"), "cut"), (Loc.T("editor.fade.to.black"), "black"), (Loc.T("editor.crossfade"), "crossfade"), (Loc.T("editor.slide"), "slide"), (Loc.T("editor.zoom"), "zoom") },
        seg.Transition, v => { seg.Transition = v; Changed(true, true, true); BuildPanel(); });
      // The length runs from 0.2 to 1.5 s in 0.1 steps and is stored rounded to two decimals.
      if (seg.Transition != "cut")
        SliderRow(Loc.T("editor.length"), 0.2, 1.5, seg.TransitionSeconds, v => $"{v:0.0} s", v => { seg.TransitionSeconds = Math.Round(v, 2); Changed(true, true, true); }, 0.1);
    }

    Heading(Loc.T("editor.sound"), false);
    // Volume runs from 0 to 2, shown as a percentage by Pct, and ApplyPlaybackState makes playback
    // pick up the new level at once.
    SliderRow(Loc.T("editor.clip.volume"), 0, 2, seg.Volume, Pct, v => { seg.Volume = Math.Round(v, 2); Changed(false, false, true); ApplyPlaybackState(); }, 0.05);
    if (sources.TryGetValue(seg.Path, out var thisSource))
    {
      // Roles gives one role per audio stream. Mix and Silent streams and untitled streams are
      // dropped and repeated titles are merged, e.g. titles "Game", "Mic", "Game" give two
      // sliders. Per-track sliders appear only when two or more names remain.
      var roles = EditRender.Roles(thisSource);
      var tracks = thisSource.AudioTitles.Where((t, i) => roles[i] is not EditRender.Role.Mix and not EditRender.Role.Silent && t.Length > 0).Distinct().ToList();
      if (tracks.Count > 1)
      {
        Note(Loc.T("editor.this.clip.s.tracks"));
        foreach (var name in tracks)
        {
          var n = name;
          // Volumes are keyed by track title, so streams that share a title share one setting.
          SliderRow(n, 0, 2, seg.TrackVolume(n), Pct, v => { seg.TrackVolumes[n] = Math.Round(v, 2); Changed(false, false, true); ApplyPlaybackState(); }, 0.05);
        }
      }
    }

    // Crop position matters only when the fill is crop, a target shape is set and the clip's ratio
    // differs from it by at least 0.01.
    if (FirstSource is not null && sources.TryGetValue(seg.Path, out var src) && project.Fill == "crop" && project.Aspect > 0
        && Math.Abs((double)src.Width / src.Height - project.Aspect) >= 0.01)
    {
      Heading(Loc.T("editor.crop.position"), false);
      // A source wider than the target is cropped at its sides, so the slider moves left and
      // right. For example 1920×1080 (about 1.78) into 9:16 (0.5625) gives a left/right slider.
      SliderRow((double)src.Width / src.Height > project.Aspect ? Loc.T("editor.left.right") : Loc.T("editor.top.bottom"), 0, 1, seg.CropPosition, Pct,
        v => { seg.CropPosition = Math.Round(v, 3); Changed(false, true, true); }, 0);
    }

    Heading(Loc.T("editor.clips"), false);
    ActionButton(Loc.T("editor.add.clips.2"), "\uE710", () => AddClipsAsync(), "BaseButton");
    ActionButton(Loc.T("editor.split.at.playhead.s"), "\uE8C6", Split, "BaseButton");
    // Removal is offered only while more than one clip remains, so this panel never removes the
    // last clip.
    if (project.Segments.Count > 1)
    {
      ActionButton(Loc.T("editor.remove.this.clip.from.the.edit"), "\uE74D", DeleteSelected, "DangerButton");
    }
  }

  /// <summary>
  /// Indexes Speeds with selItem, which BuildClipTab has already checked through
  /// SelectedItemExists.
  /// </summary>
  void BuildSpeedPanel()
  {
    var seg = project.Segments[selSeg];
    var s = seg.Speeds[selItem];
    Heading(Loc.T("editor.speed.change"), true);
    Note(Loc.F("editor.0.1.of.the.clip.drag", Time(s.From), Time(s.To)));
    // The selected chip is found by comparing invariant-culture strings, so a speed such as 1 or
    // 0.3 highlights no chip. Choosing 1× or faster clears Smooth, because the smooth toggle is
    // shown only below 1×. The rebuild then shows or hides that toggle.
    Chips(new[] { ("¼×", "0.25"), ("½×", "0.5"), ("¾×", "0.75"), ("1.5×", "1.5"), ("2×", "2"), ("3×", "3"), ("4×", "4") },
      s.Speed.ToString(CultureInfo.InvariantCulture), v => { s.Speed = double.Parse(v, CultureInfo.InvariantCulture); if (s.Speed >= 1) s.Smooth = false; Changed(true, true, true); BuildPanel(); });
    if (s.Speed < 1)
      Toggle(Loc.T("editor.smooth.slow.mo.makes.in.between"), s.Smooth, v => { s.Smooth = v; Changed(false, false, true); });
    // Muting calls ApplyPlaybackState so playback reflects the change immediately.
    Toggle(Loc.T("editor.mute.the.sound.in.this.part"), s.Mute, v => { s.Mute = v; Changed(true, false, true); ApplyPlaybackState(); });
    ActionButton(Loc.T("editor.remove.speed.change"), "\uE74D", DeleteSelected, "DangerButton");
    // Selecting the segment with item -1 returns to the clip panel for the same clip.
    ActionButton(Loc.T("editor.back.to.the.clip"), "\uE72B", () => { Select("segment", selSeg, -1); }, "BaseButton");
  }

  /// <summary>
  /// Scale runs from 1.1× to 3×, hold from 0.2 to 5 s and ease from 0.1 to 1.5 s. Each is stored
  /// rounded to two decimals.
  /// </summary>
  void BuildZoomPanel()
  {
    var seg = project.Segments[selSeg];
    var z = seg.Zooms[selItem];
    Heading(Loc.T("editor.punch.in.zoom"), true);
    Note(Loc.T("editor.click.the.picture.to.choose.what"));
    SliderRow(Loc.T("editor.zoom"), 1.1, 3, z.Scale, v => $"{v:0.0}×", v => { z.Scale = Math.Round(v, 2); Changed(false, true, true); }, 0.1);
    SliderRow(Loc.T("editor.hold"), 0.2, 5, z.Hold, v => $"{v:0.0} s", v => { z.Hold = Math.Round(v, 2); Changed(false, true, true); }, 0.1);
    SliderRow(Loc.T("editor.ease"), 0.1, 1.5, z.Ramp, v => $"{v:0.00} s", v => { z.Ramp = Math.Round(v, 2); Changed(false, true, true); }, 0.05);
    ActionButton(Loc.T("editor.remove.zoom"), "\uE74D", DeleteSelected, "DangerButton");
    ActionButton(Loc.T("editor.back.to.the.clip"), "\uE72B", () => { Select("segment", selSeg, -1); }, "BaseButton");
  }


  void BuildLookTab()
  {
    Heading(Loc.T("editor.shape"), true);
    // Maps the stored ratio back to a chip key. 16:9 and 9:16 come from division, so they are
    // matched by range. 1 and 0.8 are stored exactly, so they are matched exactly. Any other value
    // highlights the original chip but leaves project.Aspect as it is.
    var aspectValue = project.Aspect == 0 ? "0"
      : project.Aspect is > 1.7 and < 1.8 ? "16:9"
      : project.Aspect is > 0.55 and < 0.57 ? "9:16"
      : project.Aspect == 1 ? "1:1"
      : project.Aspect == 0.8 ? "4:5" : "0";
    Chips(new[] { (Loc.T("editor.original"), "0"), ("16:9", "16:9"), (Loc.T("editor.9.16.shorts.tiktok"), "9:16"), ("1:1", "1:1"), ("4:5", "4:5") },
      aspectValue, v => { project.Aspect = v switch { "16:9" => 16.0 / 9, "9:16" => 9.0 / 16, "1:1" => 1, "4:5" => 0.8, _ => 0 }; Changed(true, true, true); BuildPanel(); });
    // Fill choices show only when a target shape is set. The camera-on-top choice needs a clip
    // with a camera and a target taller than it is wide.
    if (project.Aspect > 0)
    {
      Note(Loc.T("editor.how.a.clip.fills.the.new"));
      var fills = new List<(string, string)> { (Loc.T("editor.crop"), "crop"), (Loc.T("editor.blurred.background"), "blur"), (Loc.T("editor.black.bars"), "bars") };
      if (AnyCamera && project.Aspect < 1) fills.Add((Loc.T("editor.camera.on.top"), "camera"));
      Chips(fills, project.Fill, v => { project.Fill = v; Changed(true, true, true); BuildPanel(); });
      if (project.Fill == "crop") Note(Loc.T("editor.move.the.crop.for.each.clip"));
    }

    BuildLooks();

    Heading(Loc.T("editor.colour"), false);
    // Brightness is shown as a signed whole number, e.g. 0.05 shows "+5", -0.1 shows "-10" and 0
    // shows "0".
    SliderRow(Loc.T("editor.brightness"), -0.3, 0.3, project.Brightness, v => $"{v * 100:+0;-0;0}", v => { project.Brightness = Math.Round(v, 3); Changed(false, true, true); }, 0.01);
    SliderRow(Loc.T("editor.contrast"), 0.5, 1.5, project.Contrast, Pct, v => { project.Contrast = Math.Round(v, 3); Changed(false, true, true); }, 0.01);
    SliderRow(Loc.T("editor.saturation"), 0, 2, project.Saturation, Pct, v => { project.Saturation = Math.Round(v, 3); Changed(false, true, true); }, 0.01);
    var reset = new Button { Style = (Style)FindResource("LinkButton"), Content = Loc.T("editor.reset.colour"), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 6, 0, 0) };
    // Restores the neutral values, then rebuilds so the sliders show them.
    reset.Click += (_, _) => { project.Brightness = 0; project.Contrast = 1; project.Saturation = 1; Changed(false, true, true); BuildPanel(); };
    panel.Children.Add(reset);
    Note(Loc.T("editor.looks.and.colour.show.in.the"));

    Heading(Loc.T("editor.fades"), false);
    SliderRow(Loc.T("editor.fade.in.from.black"), 0, 3, project.FadeIn, Sec, v => { project.FadeIn = Math.Round(v, 2); Changed(false, true, true); }, 0.1);
    SliderRow(Loc.T("editor.fade.out.to.black"), 0, 3, project.FadeOut, Sec, v => { project.FadeOut = Math.Round(v, 2); Changed(false, true, true); }, 0.1);
    Note(Loc.T("editor.sound.fades.with.the.picture"));
  }

  /// <summary>
  /// With more than one clip, a scope chip chooses between this clip's own look and the look shared
  /// by every clip. With one clip, edits always go to the project. A clip whose Look is null
  /// follows the project look.
  /// </summary>
  void BuildLooks()
  {
    Heading(Loc.T("editor.look"), false);
    bool hasClips = project.Segments.Count > 1;
    var seg = project.Segments[Math.Clamp(selSeg, 0, project.Segments.Count - 1)];
    if (hasClips)
      Chips(new[] { (Loc.F("editor.this.clip.0", selSeg + 1), "clip"), (Loc.T("editor.every.clip"), "all") }, lookScope,
        v => { lookScope = v; BuildPanel(); });
    bool perClip = hasClips && lookScope == "clip";
    var current = perClip ? seg.Look ?? project.Look : project.Look;

    var tiles = new System.Windows.Controls.WrapPanel { Margin = new Thickness(0, 2, 0, 4) };
    foreach (var (key, name) in EditRender.Looks)
    {
      bool on = key == current;
      var image = new Image { Width = 80, Height = 45, Stretch = Stretch.UniformToFill };
      // A tile image is shown only once a rendered path is cached. OnLoad reads the file
      // completely before Freeze, and a read or format failure leaves the tile blank.
      if (lookTiles.TryGetValue(key, out var path))
        try { var bmp = new BitmapImage(); bmp.BeginInit(); bmp.CacheOption = BitmapCacheOption.OnLoad; bmp.UriSource = new Uri(path); bmp.EndInit(); bmp.Freeze(); image.Source = bmp; }
        catch (Exception ex) when (ex is IOException or NotSupportedException) { }
      var card = new Border
      {
        Width = 88, Margin = new Thickness(0, 0, 6, 6), Cursor = Cursors.Hand,
        CornerRadius = new CornerRadius(6), Padding = new Thickness(2), BorderThickness = new Thickness(2),
        BorderBrush = on ? Ui.Res("Accent") : Brushes.Transparent, Background = Ui.Res("Elevated"),
        ToolTip = name,
        Child = new StackPanel { Children = { new Border { CornerRadius = new CornerRadius(4), ClipToBounds = true, Background = Brushes.Black, Child = image }, Ui.Text(name, 11.5) } },
      };
      ((TextBlock)((StackPanel)card.Child).Children[1]).Margin = new Thickness(3, 3, 0, 2);
      card.MouseLeftButtonUp += (_, _) =>
      {
        // Per clip, only this clip's look changes. Otherwise the project look is set and every
        // clip's own look is cleared, so all clips follow it.
        if (perClip) seg.Look = key;
        else { project.Look = key; foreach (var s in project.Segments) s.Look = null; }
        Changed(false, true, true); BuildPanel(); Focus();
      };
      tiles.Children.Add(card);
    }
    panel.Children.Add(tiles);
    // Strength is shown only for a real look. It is the clip's own value when the clip has its own
    // look. In per-clip mode, moving the slider first copies the project look into the clip, so
    // the clip gains its own look.
    if (current != "none")
    {
      var strength = perClip && seg.Look != null ? seg.LookStrength : project.LookStrength;
      SliderRow(Loc.T("editor.strength"), 0.1, 1, strength, Pct,
        v => { if (perClip) { seg.Look ??= project.Look; seg.LookStrength = Math.Round(v, 2); } else project.LookStrength = Math.Round(v, 2); Changed(false, true, true); }, 0.05);
    }
    // The result is not awaited; LoadLookTilesAsync guards against overlapping or repeated runs
    // itself.
    _ = LoadLookTilesAsync();
  }

  /// <summary>
  /// Renders one 80×45 preview per look from a single frame of the first clip. The frame time comes
  /// from a Random seeded with the project look's hash, so it stays the same while that look is
  /// unchanged.
  /// </summary>
  async Task LoadLookTilesAsync()
  {
    var clips = project.Segments;
    if (clips.Count == 0) return;
    // Once per clip and strength, one pass at a time: the BuildPanel below comes back here.
    var wanted = (clips[0].Path, project.LookStrength);
    if (lookTilesLoading || lookTilesFor == wanted) return;
    lookTilesLoading = true;
    var frames = await Task.Run(() =>
    {
      var result = new Dictionary<string, string>();
      var rng = new Random(project.Look.GetHashCode());
      // Each time is In + Duration × random, capped at Out - 0.05, e.g. In 10, Duration 4 and 0.5
      // give 12. Only the first clip's time is used.
      var at = clips.Select(c => Math.Min(c.In + c.Duration * rng.NextDouble(), c.Out - 0.05)).ToList();
      foreach (var (key, _) in EditRender.Looks)
      {
        // Each look is rendered as a 0.1 s segment in a one-clip project of the same size. Compose
        // returns the tile path, and a look whose render fails gets no tile.
        var cell = new EditSegment { In = at[0], Out = at[0] + 0.1, Look = key, LookStrength = project.LookStrength };
        string[] one = [clips[0].Path];
        var fake = new EditProject { Width = project.Width, Height = project.Height };
        fake.Segments.Add(cell);
        cell.Path = "img" + cell.GetHashCode();
        try { result[key] = TimelinePreview.Compose(one, fake, [], cell.In, 0, 80, 45); }
        catch (Exception ex) when (ex is IOException or InvalidOperationException) { }
      }
      return result;
    });
    // If every clip was removed during rendering, the tiles are discarded. Otherwise the cache key
    // is recorded before BuildPanel, so the LoadLookTilesAsync call from that rebuild returns at
    // once.
    lookTilesLoading = false;
    if (project.Segments.Count == 0) return;
    lookTilesFor = wanted;
    lookTiles = frames;
    BuildPanel();
  }


  /// <summary>
  /// Shows one of three states: a cancel button while captions are being made, a start button when
  /// no words are known yet, or the caption settings and line list.
  /// </summary>
  void BuildCaptions()
  {
    Heading(Loc.T("editor.auto.captions"), true);
    if (captionCancel != null)
    {
      Note(captionStatus ?? Loc.T("editor.working"));
      ActionButton(Loc.T("editor.cancel"), "\uE711", () => captionCancel?.Cancel(), "BaseButton");
      return;
    }
    // Words count as heard when any word list in project.Words has at least one word.
    bool heard = project.Words.Values.Any(w => w.Count > 0);
    if (!heard)
    {
      ActionButton(Loc.T("editor.auto.captions"), "\uE7F0", () => MakeCaptionsAsync(false), "AccentButton");
      Note(captionStatus ?? Loc.T("editor.writes.what.you.say.as.captions"));
      return;
    }
    var c = project.Captions;
    Toggle(Loc.T("editor.show.captions"), c.On, v => { c.On = v; Changed(false, true, true); });
    if (captionStatus != null) Note(captionStatus);
    // With captions off, only the toggle and the remake button are shown.
    if (!c.On) { ActionButton(Loc.T("editor.make.them.again"), "\uE72C", () => MakeCaptionsAsync(true), "BaseButton"); return; }

    Chips(new[] { (Loc.T("editor.pop"), "pop"), (Loc.T("editor.karaoke"), "karaoke"), (Loc.T("editor.clean"), "clean"), (Loc.T("editor.one.word"), "word") },
      c.Preset, v => { c.Preset = v; Changed(false, true, true); });
    // The highlighted chip comes from banding c.Y: below 0.35 is top, below 0.65 is middle,
    // anything else is bottom. A stored 0.6 lights middle but keeps its value until a chip is
    // picked.
    Chips(new[] { (Loc.T("editor.top"), "0.2"), (Loc.T("editor.middle"), "0.5"), (Loc.T("editor.bottom"), "0.78") },
      c.Y < 0.35 ? "0.2" : c.Y < 0.65 ? "0.5" : "0.78", v => { c.Y = double.Parse(v, CultureInfo.InvariantCulture); Changed(false, true, true); });
    // Size is shown ×100, e.g. 0.08 shows "8".
    SliderRow(Loc.T("editor.size"), 0.03, 0.12, c.Size, v => $"{v * 100:0}", v => { c.Size = Math.Round(v, 3); Changed(false, true, true); }, 0.005);
    if (c.Preset == "pop")
      SliderRow(Loc.T("editor.words.at.a.time"), 1, 4, c.MaxWords, v => $"{v:0}", v => { c.MaxWords = (int)Math.Round(v); Changed(false, true, true); }, 1);
    Chips(new[] { (Loc.T("editor.yellow"), "#FFD400"), (Loc.T("editor.green"), "#3DF08A"), (Loc.T("editor.cyan"), "#5CE1FF"), (Loc.T("editor.pink"), "#FF5CA8"), (Loc.T("editor.white"), "#FFFFFF") },
      c.Highlight, v => { c.Highlight = v; Changed(false, true, true); });
    Toggle(Loc.T("editor.capital.letters"), c.Upper, v => { c.Upper = v; Changed(false, true, true); });
    Toggle(Loc.T("editor.hide.swear.words.f"), c.Censor, v => { c.Censor = v; Changed(false, true, true); });
    if (project.Words.Values.Any(w => w.Any(x => x.Speaker == "voice")))
      Toggle(Loc.T("editor.voice.chat.in.its.own.colour"), c.ShowVoice, v => { c.ShowVoice = v; Changed(false, true, true); });

    Heading(Loc.T("editor.lines"), false);
    // Events that share the same Words collection form one line, whose start is the first event's
    // start. At most 200 lines are listed.
    var lines = Subtitler.Events(project).GroupBy(e => e.Words).Select(g => (start: g.First().Start, words: g.Key)).ToList();
    if (lines.Count == 0) Note(Loc.T("editor.no.speech.in.the.parts.you"));
    foreach (var (start, words) in lines.Take(200))
    {
      var line = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
      var remove = Ui.Button("", "\uE74D", "GhostButton", () =>
      {
        // Removing a line deletes each of its words from every word list in the project, then
        // rebuilds the list.
        foreach (var w in project.Words.Values) w.RemoveAll(x => words.Contains(x));
        Changed(false, true, true); BuildPanel();
      });
      remove.ToolTip = Loc.T("editor.remove.this.line");
      DockPanel.SetDock(remove, Dock.Right);
      line.Children.Add(remove);
      var text = new Button
      {
        Style = (Style)FindResource("GhostButton"), HorizontalContentAlignment = HorizontalAlignment.Left,
        Content = new StackPanel
        {
          Children = { Ui.Text(string.Join(' ', words.Select(w => w.Text)), 13), Ui.Text(Time(start), 11, "TextMuted") },
        },
      };
      // Seeks the output to 0.01 s past the line's start.
      text.Click += (_, _) => { SeekOutput(start + 0.01); Focus(); };
      line.Children.Add(text);
      panel.Children.Add(line);
    }
    ActionButton(Loc.T("editor.make.them.again"), "\uE72C", () => MakeCaptionsAsync(true), "BaseButton");
  }
}
