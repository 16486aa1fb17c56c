/*
 * Builds the Audio and Video overlays pages of the settings screen, plus the per-source mixer card
 * that the Audio page shows in split mode. Controls read their starting values from the shared
 * `draft` settings object and write edits back to it through their callbacks. Edits that change
 * which controls should appear call Render() to rebuild the page from the draft, and most of those
 * also call Changed(). MixerCard builds one line per AudioRow through MixerRow and starts a timer
 * that polls the recorder for live levels. AddSourceMenu turns open apps, inputs and playback
 * devices into new rows.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;

namespace POV;

public sealed partial class SettingsView : UserControl
{
  void Audio(StackPanel page)
  {
    Header(page, "\uE767", Loc.T("settings.audio"), Loc.T("settings.choose.what.gets.recorded.and.how"), true);

    var sound = Card(page, Loc.T("settings.sound"));
    // The mode is read once per build and decides three things: the help text, whether the "record
    // game audio" switch is shown, and whether the mixer card appears.
    var split = draft.AudioMode == "split";
    // Picking "split" also forces CaptureSystemAudio on, because in split mode the switch for it
    // is hidden below and could not be turned back on.
    Row(sound, Loc.T("settings.audio.mode"),
      split ? Loc.T("settings.split.by.app.records.the.game") : Loc.T("settings.everything.you.hear.is.recorded.as"),
      Dropdown([(Loc.T("settings.split.by.app.mixer"), "split"), (Loc.T("settings.everything.i.hear"), "system")], draft.AudioMode, v => { draft.AudioMode = v; if (v == "split") draft.CaptureSystemAudio = true; }, 220, true));

    if (!split)
      Row(sound, Loc.T("settings.record.game.audio"), Loc.T("settings.capture.the.sound.of.your.pc"),
        Switch(draft.CaptureSystemAudio, v => draft.CaptureSystemAudio = v));

    // Name what's wrong with recording everything on this output and offer the one-click switch to split mode.
    if (MixerDevices.SystemModeOnPart(draft.AudioMode, AudioPump.Outputs()) is { } part)
      Row(sound, Loc.T("settings.mixer.part.title"), Loc.F("settings.mixer.part.note", part.Device, part.Brand),
        Outline(Loc.T("settings.mixer.use.split"), () => { draft.AudioMode = "split"; draft.CaptureSystemAudio = true; Changed(); Render(); }));

    // Render rebuilds the page because every mixer row gains or loses its "own track" column
    // depending on this flag.
    Row(sound, Loc.T("settings.multiple.audio.tracks"), Loc.T("settings.save.each.source.as.its.own"),
      Switch(draft.SeparateAudioTracks, v => { draft.SeparateAudioTracks = v; Render(); }));

    // Each option pairs a label with its bitrate in kbps, and the plain int is what gets stored.
    Row(sound, Loc.T("settings.audio.quality"), Loc.T("settings.higher.sounds.better.on.music.192"),
      Dropdown([(Loc.T("settings.128.kbps"), 128), (Loc.T("settings.160.kbps"), 160), (Loc.T("settings.192.kbps.recommended"), 192), (Loc.T("settings.256.kbps"), 256), (Loc.T("settings.320.kbps"), 320)], draft.AudioBitrateKbps, v => draft.AudioBitrateKbps = v, 220, false));

    // The mixer card sits between the sound card and the microphone card, and only in split mode.
    if (split) MixerCard(page);

    var mic = Card(page, Loc.T("settings.microphone"));
    Row(mic, Loc.T("settings.record.microphone"), null,
      Switch(draft.CaptureMicrophone, v => draft.CaptureMicrophone = v));

    // The "Auto" entry maps to a null id, so a null MicrophoneDeviceId means automatic choice. The
    // spread then appends one (Name, Id) pair per microphone.
    Row(mic, Loc.T("settings.microphone.device"), null,
      Dropdown([(Loc.T("settings.auto"), null), .. AudioPump.Microphones().Select(m => (m.Name, m.Id))], draft.MicrophoneDeviceId, v => draft.MicrophoneDeviceId = v, 300, true));

    // The chosen microphone carries the whole mix. Name it, and offer the device to use instead when there is one.
    if (MixerDevices.MicIsWholeMix(draft.MicrophoneDeviceId, AudioPump.Microphones()) is { } whole)
      Row(mic, Loc.T("settings.mixer.mic.title"), Loc.F("settings.mixer.mic.note", whole.Device, whole.Brand),
        whole.FixId is null ? null : Outline(Loc.F("settings.mixer.use.mic", whole.FixName!), () => { draft.MicrophoneDeviceId = whole.FixId; Changed(); Render(); }));

    Row(mic, Loc.T("settings.automatic.mic.level"), Loc.T("settings.evens.out.your.voice.like.discord"),
      Switch(draft.MicAutoLevel, v => draft.MicAutoLevel = v));

    // The value is truncated to an int. The format string shows the sign on both sides of zero,
    // e.g. 5 gives "+5 dB", -3 gives "-3 dB" and 0 gives "0 dB".
    Row(mic, Loc.T("settings.mic.volume"), Loc.T("settings.boost.or.lower.your.microphone"),
      SliderRow(-20, 20, draft.MicGainDb, v => draft.MicGainDb = (int)v, v => $"{v:+0;-0;0} dB"));

    Row(mic, Loc.T("settings.noise.suppression"), Loc.T("settings.remove.background.noise.like.fans.and"),
      Switch(draft.MicNoiseSuppression, v => draft.MicNoiseSuppression = v));

    Row(mic, Loc.T("settings.noise.gate"), Loc.T("settings.mute.your.mic.when.it.s"),
      Switch(draft.MicNoiseGate, v => draft.MicNoiseGate = v));

    // The threshold is kept between -80 and -10 dB, truncated to whole decibels.
    Row(mic, Loc.T("settings.noise.gate.threshold"), null,
      SliderRow(-80, -10, draft.MicNoiseGateDb, v => draft.MicNoiseGateDb = (int)v, v => $"{v:0} dB"));

    Row(mic, Loc.T("settings.mono.microphone"), Loc.T("settings.fixes.a.mic.that.s.only"),
      Switch(draft.MonoMicrophone, v => draft.MonoMicrophone = v));

    Row(mic, Loc.T("settings.push.to.talk"), Loc.T("settings.only.record.your.mic.while.the"),
      HotkeyControls(KeyBox(draft.PushToTalkKey, v => draft.PushToTalkKey = v), Switch(draft.PushToTalk, v => draft.PushToTalk = v)));
  }

  void VideoOverlays(StackPanel page)
  {
    Header(page, "\uE7F4", Loc.T("settings.video.overlays"), Loc.T("settings.add.overlays.like.your.keyboard.and"), true);

    var overlays = Card(page, Loc.T("settings.overlays"));
    Row(overlays, Loc.T("settings.input.overlay"), Loc.T("settings.show.your.keyboard.and.mouse.presses"),
      Switch(false, _ => { }, false));

    var watermark = Card(page, Loc.T("settings.watermark"));
    // A stored name whose file no longer exists at Watermark.PathOf counts the same as no picture.
    var hasFile = draft.WatermarkFile != null && File.Exists(Watermark.PathOf(draft.WatermarkFile));
    // The switch shows as off without a picture even if WatermarkEnabled is still set, and it only
    // accepts input when a picture exists.
    Row(watermark, Loc.T("settings.add.a.watermark"), hasFile ? Loc.T("settings.stamp.your.picture.on.every.clip") : Loc.T("settings.choose.a.picture.first"),
      Switch(draft.WatermarkEnabled && hasFile, v => draft.WatermarkEnabled = v, hasFile));

    var picture = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
    if (hasFile)
    {
      // Decoded small, so a big logo costs a couple of kilobytes of memory rather than its full size.
      var thumb = new BitmapImage();
      thumb.BeginInit();
      // OnLoad reads the whole image at EndInit and releases the file, so the stored picture can
      // later be replaced or removed.
      thumb.CacheOption = BitmapCacheOption.OnLoad;
      thumb.UriSource = new Uri(Watermark.PathOf(draft.WatermarkFile!));
      // Only the height is set, so WPF scales the width to keep the aspect ratio.
      thumb.DecodePixelHeight = 56;
      thumb.EndInit();
      picture.Children.Add(new Border
      {
        Width = 56, Height = 56, CornerRadius = new CornerRadius(6), Background = Ui.Res("Elevated"), Margin = new Thickness(0, 0, 12, 0),
        Child = new Image { Source = thumb, Stretch = Stretch.Uniform, Margin = new Thickness(4) }
      });
    }
    // The same button chooses the first picture or replaces the current one.
    picture.Children.Add(Outline(hasFile ? Loc.T("settings.change") : Loc.T("settings.choose.picture"), () =>
    {
      var dialog = new OpenFileDialog { Filter = "Pictures|*.png;*.jpg;*.jpeg", Title = Loc.T("settings.watermark.picture") };
      // ShowDialog returns a nullable bool, and anything other than true (cancelled or closed)
      // leaves the settings untouched.
      if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
      // On success Import returns the stored file name that PathOf later resolves. On failure it
      // returns null and may set an error message.
      var file = Watermark.Import(dialog.FileName, out var error);
      if (file == null)
      {
        // When Import gives no message, a generic "can't be used" text is shown instead.
        Dialogs.Show(Window.GetWindow(this), error ?? Loc.T("settings.that.picture.can.t.be.used"), Loc.T("settings.watermark"), MessageBoxButton.OK, MessageBoxImage.Information);
        return;
      }
      // A fresh picture turns the watermark on straight away.
      draft.WatermarkFile = file;
      draft.WatermarkEnabled = true;
      Changed();
      Render();
    }));
    if (hasFile)
    {
      // Removing clears both the file and the flag, so the switch cannot stay on with no picture.
      var remove = Outline(Loc.T("settings.remove"), () => { draft.WatermarkFile = null; draft.WatermarkEnabled = false; Changed(); Render(); });
      remove.Margin = new Thickness(8, 0, 0, 0);
      picture.Children.Add(remove);
    }
    // MaxBytes >> 20 turns bytes into whole megabytes, rounding down, e.g. 8,388,608 >> 20 = 8.
    Row(watermark, Loc.T("settings.picture"), Loc.F("settings.a.png.or.jpg.0.1", Watermark.MinSide, Watermark.MaxSide, Watermark.MaxBytes >> 20), picture);

    // Positions are offered as (Name, Id), and the Id is what is stored.
    Row(watermark, Loc.T("settings.position"), Loc.T("settings.where.the.watermark.sits.in.the"),
      Dropdown(Watermark.Positions.Select(p => (p.Name, p.Id)), draft.WatermarkPosition, v => draft.WatermarkPosition = v, 180, false));
  }

  void MixerCard(StackPanel page)
  {
    // The variable is declared before the lambda so the click handler can pass the button itself
    // as the menu's anchor.
    Button? add = null;
    add = Outline(Loc.T("settings.add.source"), () => AddSourceMenu(add!));
    // Once the row count reaches MaxMixerRows the button is disabled; this is the only cap on
    // adding sources.
    add.IsEnabled = draft.AudioRows.Count < MaxMixerRows;
    var card = Card(page, Loc.T("settings.mixer"), add);

    // Say once what an unchecked "other sounds" row means, rather than leaving it to be found out later.
    if (!draft.MixerNoteShown && draft.AudioRows.FirstOrDefault(r => r.Kind == "other") is { Muted: true })
    {
      var note = new DockPanel { Margin = new Thickness(0, 14, 0, 0) };
      var gotIt = Outline(Loc.T("settings.got.it"), () => { draft.MixerNoteShown = true; Changed(); Render(); });
      DockPanel.SetDock(gotIt, Dock.Right);
      note.Children.Add(gotIt);
      note.Children.Add(Ui.Text(Loc.T("settings.new.other.sounds.records.the.apps") +
        Loc.T("settings.it.s.off.for.you.so"), 13.5, "TextSecondary", wrap: true));
      ((FrameworkElement)note.Children[1]).Margin = new Thickness(0, 0, 16, 0);
      card.Children.Add(note);
    }

    // Each tuple links a row id to its level bar and its "now playing" line for the timer below.
    var meters = new List<(string Id, Border Bar, TextBlock Sources)>();
    foreach (var row in draft.AudioRows.ToList())
      meters.Add(MixerRow(card, row));

    var explain = Ui.Text(Loc.T("settings.volumes.and.record.apply.right.away"), 12.5, "TextMuted", wrap: true);
    explain.Margin = new Thickness(0, 12, 0, 12);
    card.Children.Add(explain);

    // The meters run only while this screen is loaded, and stop with it.
    meterTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
    var ticks = 0;
    meterTimer.Tick += (sender, _) =>
    {
      // The timer stops itself once the view unloads, there are no rows, or the first bar has left
      // the tree. This way a timer from an earlier build does not keep running after meterTimer is
      // reassigned.
      if (!IsLoaded || meters.Count == 0 || !meters[0].Bar.IsLoaded) { ((DispatcherTimer)sender!).Stop(); return; }
      var recorder = App.Recorder;
      // App names refresh on every tenth tick, including the first: at 100 ms that is once a
      // second, while levels update on every tick.
      var names = ticks++ % 10 == 0;
      foreach (var (id, bar, sources) in meters)
      {
        // With no recorder, the level reads as 0.
        var level = recorder?.RowLevel(id) ?? 0f;
        // Amplitude becomes decibels, e.g. 0.1 gives -20 dB. Zero maps to -90 so the log is never
        // taken of 0.
        var db = level > 0 ? 20 * Math.Log10(level) : -90;
        // The range -60..0 dB maps onto 0..MeterWidth. For example, -20 dB gives 40/60, about two
        // thirds of the width, anything quieter than -60 shows empty, and anything above 0 stays
        // full.
        bar.Width = MeterWidth * Math.Clamp((db + 60) / 60, 0, 1);
        if (names)
        {
          var now = recorder?.RowSources(id);
          // An empty or null answer clears the line instead of showing a bare prefix.
          sources.Text = string.IsNullOrEmpty(now) ? "" : Loc.T("settings.now") + now;
        }
      }
    };
    meterTimer.Start();
  }

  (string Id, Border Bar, TextBlock Sources) MixerRow(StackPanel rows, AudioRow row)
  {
    // The star column holds the name and meter; the auto column sizes to the controls.
    var grid = new Grid { Margin = new Thickness(0, 14, 0, 14) };
    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

    // Name and level share the left half; the controls keep a column of their
    // own so they line up from one row to the next.
    var left = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 20, 0) };
    left.Children.Add(Ui.Text(row.Title, 15, "Text", FontWeights.SemiBold));
    left.Children.Add(Ui.Text(RowDescription(row), 13, "TextSecondary", wrap: true));
    // This line starts blank and is filled in by the meter timer.
    var sources = Ui.Text("", 12.5, "TextMuted");
    left.Children.Add(sources);

    // The bar starts at zero width inside a fixed MeterWidth track, and the timer resizes it.
    var bar = new Border
    {
      Background = Ui.Res("Accent"),
      Height = 4,
      Width = 0,
      HorizontalAlignment = HorizontalAlignment.Left,
      CornerRadius = new CornerRadius(2)
    };
    left.Children.Add(new Border
    {
      Background = Ui.Res("Border"),
      Height = 4,
      Width = MeterWidth,
      CornerRadius = new CornerRadius(2),
      Child = bar,
      HorizontalAlignment = HorizontalAlignment.Left,
      Margin = new Thickness(0, 6, 0, 0)
    });
    grid.Children.Add(left);

    // Volume is stored as a fraction from 0 to 2 and shown as a percent snapped to steps of 5,
    // e.g. 0.85 shows as 85.
    var slider = new Slider { Minimum = 0, Maximum = 200, Value = Math.Round(row.Volume * 100), Width = MeterWidth, IsSnapToTickEnabled = true, TickFrequency = 5 };
    var volumeText = Ui.Text($"{slider.Value:0}%", 13, "TextSecondary");
    volumeText.Width = 44;
    volumeText.TextAlignment = TextAlignment.Right;
    slider.ValueChanged += (_, e) =>
    {
      // The row is updated in place without a rebuild, e.g. 150 becomes 1.5.
      row.Volume = Math.Round(e.NewValue) / 100;
      volumeText.Text = $"{e.NewValue:0}%";
    };

    var controls = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
    // Each control sits in a fixed-width border, and a null child still takes up its width. This
    // keeps the columns lined up across rows that lack a control.
    void Slot(double width, UIElement? child) => controls.Children.Add(new Border { Width = width, Child = child });

    // Only rows the user added (app, input, output) can be removed.
    var removable = row.Kind is "app" or "input" or "output";
    Slot(230, Labeled(Loc.T("settings.volume"), Ui.Row(slider, volumeText)));
    // The Record switch is the inverse of Muted.
    Slot(90, Labeled(Loc.T("settings.record"), Switch(!row.Muted, v => row.Muted = !v)));
    if (draft.SeparateAudioTracks)
      Slot(100, Labeled(Loc.T("settings.own.track"), Switch(row.OwnTrack, v => row.OwnTrack = v)));
    // Only music rows and removable rows get the "in the mix" toggle; every other kind gets an
    // empty 100-wide slot.
    Slot(100, row.Kind == "music" || removable ? Labeled(Loc.T("settings.in.the.mix"), Switch(row.InMix, v => row.InMix = v)) : null);
    // The remove column exists only when at least one row is removable. Fixed rows then get an
    // empty 90-wide slot so they stay aligned.
    if (draft.AudioRows.Any(r => r.Kind is "app" or "input" or "output"))
    {
      Button? remove = null;
      if (removable)
      {
        // Removing a row deletes it from the draft and rebuilds the page, which also drops its
        // meter.
        remove = Outline(Loc.T("settings.remove"), () => { draft.AudioRows.Remove(row); Changed(); Render(); });
        remove.VerticalAlignment = VerticalAlignment.Bottom;
      }
      Slot(90, remove);
    }

    Grid.SetColumn(controls, 1);
    grid.Children.Add(controls);
    // A divider goes in front of the row whenever the panel already has children.
    if (rows.Children.Count > 0)
      rows.Children.Add(new Border { Height = 1, Background = Ui.Res("Border") });
    rows.Children.Add(grid);
    return (row.Id, bar, sources);
  }

  /// <summary>
  /// An "app" description names its target exe, and an unknown kind gets an empty string.
  /// </summary>
  static string RowDescription(AudioRow row) => row.Kind switch
  {
    "game" => Loc.T("settings.the.game.you.re.playing"),
    "voice" => Loc.T("settings.discord.followed.automatically"),
    "mic" => Loc.T("settings.your.microphone.set.it.up.below"),
    "other" => Loc.T("settings.every.other.app.playing.sound.a"),
    "music" => Loc.T("settings.spotify.and.other.music.players.left"),
    "app" => Loc.F("settings.only.0.it.s.taken.out", row.Target),
    "input" => Loc.T("settings.a.microphone.or.line.in"),
    "output" => Loc.T("settings.everything.playing.on.this.device.its"),
    _ => ""
  };

  /// Add a source: open apps, inputs and playback devices that aren't rows yet.
  void AddSourceMenu(FrameworkElement anchor)
  {
    // The menu opens directly below the Add button.
    var menu = new ContextMenu
    {
      PlacementTarget = anchor,
      Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom
    };
    Heading(Loc.T("settings.an.app"));

    // Exe names already in the mixer, compared case-insensitively.
    var added = draft.AudioRows.Where(r => r.Kind == "app").Select(r => r.Target).ToHashSet(StringComparer.OrdinalIgnoreCase);
    // Sorted by process name, ignoring case, so the menu is alphabetical and several processes
    // with the same name appear once.
    var apps = new SortedDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    // Only windowed apps that aren't already covered by a row; Explorer isn't worth offering.
    foreach (var p in Process.GetProcesses())
      using (p)
        try
        {
          // Only processes with a main window and a non-blank title are offered. Processes that
          // exit or refuse access while being queried throw and are skipped by the catch.
          if (p.MainWindowHandle == IntPtr.Zero || string.IsNullOrWhiteSpace(p.MainWindowTitle)) continue;
          var exe = p.ProcessName + ".exe";
          // Apps that already have a row, or that the built-in mixer, voice or music lists cover,
          // are left out.
          if (added.Contains(exe) || AudioTracks.MixerApps.Contains(exe) || AudioTracks.VoiceApps.Contains(exe) || AudioTracks.MusicApps.Contains(exe))
            continue;
          if (exe.Equals("explorer.exe", StringComparison.OrdinalIgnoreCase)) continue;
          // TryAdd keeps the first process seen for a given name.
          apps.TryAdd(p.ProcessName, exe);
        }
        catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception) { }
    // Each option's factory builds a new row only when the entry is clicked.
    foreach (var (name, exe) in apps)
      Option(name, () => new AudioRow { Kind = "app", Target = exe, Label = name });
    // A disabled placeholder whose factory returns null, so clicking it adds nothing.
    if (apps.Count == 0) Option(Loc.T("settings.no.other.apps.are.open"), () => null, enabled: false);

    Heading(Loc.T("settings.a.microphone.or.input"));
    // One set serves both headings, so a device already used as an input or output row is not
    // offered again under either.
    var devices = draft.AudioRows.Where(r => r.Kind is "input" or "output").Select(r => r.Target).ToHashSet(StringComparer.OrdinalIgnoreCase);
    var inputs = AudioPump.Microphones().Where(m => !devices.Contains(m.Id)).ToList();
    foreach (var (id, name) in inputs)
      Option(name, () => new AudioRow { Kind = "input", Target = id, Label = name });
    if (inputs.Count == 0) Option(Loc.T("settings.no.other.inputs"), () => null, enabled: false);

    Heading(Loc.T("settings.another.playback.device"));
    var outputs = AudioPump.Outputs().Where(o => !devices.Contains(o.Id)).ToList();
    // The third tuple element from Outputs is not needed here.
    foreach (var (id, name, _) in outputs)
      Option(name, () => new AudioRow { Kind = "output", Target = id, Label = name });
    if (outputs.Count == 0) Option(Loc.T("settings.no.other.playback.devices"), () => null, enabled: false);

    // Setting IsOpen shows the menu at its placement target.
    menu.IsOpen = true;

    void Heading(string text) =>
      menu.Items.Add(new MenuItem { Header = text, IsEnabled = false, FontWeight = FontWeights.SemiBold });

    // On click a null from the factory adds nothing. Otherwise the row is appended, the draft is
    // marked changed, and the page is rebuilt.
    void Option(string text, Func<AudioRow?> make, bool enabled = true)
    {
      var entry = new MenuItem { Header = text, IsEnabled = enabled };
      entry.Click += (_, _) =>
      {
        if (make() is not { } row) return;
        draft.AudioRows.Add(row);
        Changed();
        Render();
      };
      menu.Items.Add(entry);
    }
  }
}
