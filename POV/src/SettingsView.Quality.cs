/*
 * Builds the Quality settings page. It shows a row of five cards (an automatic pick, three fixed
 * presets and a custom option), then the manual encoding controls when the custom card is picked,
 * then performance switches, encoder and codec dropdowns, an encoder status note and a row for the
 * Windows video extensions. Each control writes straight into `draft`. Picking a card saves the
 * draft and redraws the whole page, and the redraw decides which card carries the check mark and
 * whether the custom controls appear. `PresetCard` and `Labeled` are the shared building blocks
 * for the cards and the captioned dropdowns.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace POV;

public sealed partial class SettingsView
{
    /// <summary>
    /// Rebuilds the page from `draft` each time it is drawn, so what is shown depends on the draft
    /// values at render time.
    /// </summary>
    private void Quality(StackPanel page)
    {
        Header(page, "\uE734", Loc.T("settings.quality"),
            Loc.T("settings.manage.your.recording.resolution.frames.per"), learnMore: true);

        var encoding = Card(page, Loc.T("settings.recording.quality"));
        Row(encoding, Loc.T("settings.quality"),
            Loc.T("settings.customize.the.quality.of.clips.higher"));
        
        (string Value, string Name, string Line1, string Line2, string Short, int Fps, int Mbps)[] presets =
        [
            ("low", Loc.T("settings.low.quality"), Loc.T("settings.lower.end.pcs.faster.sharing"), "360p 24 FPS", "360p", 24, 5),
            ("standard", Loc.T("settings.standard"), Loc.T("settings.performance.fast.sharing"), "720p 60 FPS", "720p", 60, 15),
            ("high", Loc.T("settings.high.quality"), Loc.T("settings.higher.quality.bigger.files"), "1080p 60 FPS", "1080p", 60, 30),
        ];

        // The preset is read once, before any card is built, so every card compares against the
        // same value during this render.
        string selected = draft.QualityPreset;
        // A card's pick is saved and the page drawn again, so its check and the custom controls follow.
        void Pick(string value) { draft.QualityPreset = value; Changed(); Render(); }
        // The second argument is true for every encoder choice except "cpu". These facts feed both
        // the automatic recommendation and the refresh-rate check further down.
        var facts = PcInfo.Facts(draft.MonitorIndex, draft.Encoder != "cpu");
        // The automatic card does not store this result. It only shows it as its third line, for
        // example "1080p 60 FPS" followed by the codec.
        var chosen = QualityPicker.Choose(facts, draft.Codec);
        
        // Five columns fit the automatic card, the three presets and the custom card in a single
        // row.
        var picks = new UniformGrid { Columns = 5, Margin = new Thickness(0, 0, 0, 16) };
        picks.Children.Add(PresetCard(
            Loc.T("settings.automatic"),
            Loc.T("settings.recommended.for.your.pc"),
            $"{chosen.Resolution} {chosen.Fps} FPS {chosen.Codec}",
            selected == "auto",
            () => Pick("auto")));

        foreach (var preset in presets)
        {
            // A preset card writes its resolution, frame rate and bitrate into the draft before
            // `Pick` saves and redraws. Clicking "high", for example, sets 1080p, 60 and 30 before
            // the page is rebuilt.
            picks.Children.Add(PresetCard(
                preset.Name, preset.Line1, preset.Line2,
                selected == preset.Value,
                () => { draft.Resolution = preset.Short; draft.Fps = preset.Fps; draft.BitrateMbps = preset.Mbps; Pick(preset.Value); }));
        }
        
        // The custom card passes null for its third line, so `PresetCard` adds no third text line.
        picks.Children.Add(PresetCard(
            Loc.T("editor.custom"),
            Loc.T("settings.customize.your.own.settings"),
            null,
            selected == "custom",
            () => Pick("custom")));

        encoding.Children.Add(picks);

        // The detailed encoding controls exist only while "custom" is the preset, and picking any
        // other card hides them on the next redraw.
        if (selected == "custom")
        {
            var controls = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 16) };
            controls.Children.Add(Labeled(Loc.T("settings.resolution"), Dropdown(new[]
            {
                (Loc.T("settings.native"), "native"), 
                ("4K (2160p)", "2160p"), 
                ("1440p", "1440p"), ("1080p", "1080p"), 
                ("720p", "720p"), ("480p", "480p"), ("360p", "360p"),
            }, draft.Resolution, v => draft.Resolution = v, MeterWidth)));
            controls.Children.Add(Labeled(Loc.T("settings.frame.rate"), Dropdown(new[]
            {
                (Loc.T("settings.24.fps"), 24), (Loc.T("settings.30.fps"), 30), (Loc.T("settings.60.fps"), 60), (Loc.T("settings.120.fps"), 120), (Loc.T("settings.144.fps"), 144),
            }, draft.Fps, v => draft.Fps = v, 130)));

            // The draft's current bitrate is added to the standard list, then duplicates are
            // removed and the list is sorted, so the dropdown can still show an off-list value. A
            // saved 12, for example, appears between 10 and 15, while a saved 15 appears only
            // once.
            controls.Children.Add(Labeled(Loc.T("settings.bitrate"), Dropdown(
                new List<(string, int)>().Concat(
                    new[] { 5, 8, 10, 15, 20, 25, 30, 40, 50, 75, 100 }.Append(draft.BitrateMbps)
                    .Distinct().Order().Select(b => ($"{b} Mbps", b))).ToList(),
                draft.BitrateMbps, v => draft.BitrateMbps = v, 130)));
            encoding.Children.Add(controls);

            var rateControl = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 16) };
            // This is the only control in the custom area given `rerender: true`, because whether
            // the quality-level dropdown appears depends on this value.
            rateControl.Children.Add(Labeled(Loc.T("settings.rate"), Dropdown(new[]
            {
                (Loc.T("settings.bitrate"), "bitrate"), (Loc.T("settings.constant.quality"), "quality"),
            }, draft.RateControl, v => draft.RateControl = v, MeterWidth, rerender: true)));
            if (draft.RateControl == "quality")
            {
                // `Range(15, 21)` yields levels 15 to 35. Level 23 is labelled default, lower
                // numbers are labelled sharper (18 becomes "18 (sharper)") and higher numbers
                // smaller (30 becomes "30 (smaller)").
                rateControl.Children.Add(Labeled(Loc.T("settings.quality.level"), Dropdown(
                    Enumerable.Range(15, 21).Select(q => (q == 23 ? "23 (default)" : q < 23 ? $"{q} (sharper)" : $"{q} (smaller)", q)).ToList(),
                    draft.ConstantQuality, v => draft.ConstantQuality = v, MeterWidth)));
            }

            // Value 0 is listed first under the "automatic" label, ahead of the fixed caps from 20
            // to 150 Mbps.
            rateControl.Children.Add(Labeled(Loc.T("settings.max.bitrate"), Dropdown(
                new List<(string, int)> { (Loc.T("settings.automatic"), 0) }.Concat(
                    new[] { 20, 30, 40, 50, 75, 100, 150 }.Select(b => ($"{b} Mbps", b))).ToList(),
                draft.MaxBitrateMbps, v => draft.MaxBitrateMbps = v, 130)));
            
            rateControl.Children.Add(Labeled(Loc.T("settings.encoder.speed"), Dropdown(new[]
            {
                (Loc.T("settings.1.fastest"), 1), ("2", 2), ("3", 3), (Loc.T("settings.4.default"), 4), (Loc.T("settings.5.best.looking"), 5),
            }, draft.EncoderSpeed, v => draft.EncoderSpeed = v, MeterWidth)));
            encoding.Children.Add(rateControl);

            // The note appears only when the chosen frame rate is above the screen's nominal rate,
            // for example 144 FPS on a screen whose nominal rate is 60.
            int nominalHz = PcInfo.NominalHz(facts.RefreshHz);
            if (draft.Fps > nominalHz)
            {
                var refreshNote = Ui.Text(Loc.F("settings.this.screen.refreshes.0.times.a", nominalHz), 13, "TextMuted", wrap: false);
                refreshNote.TextWrapping = TextWrapping.Wrap;
                // The negative top margin pulls the note up into the 16-pixel bottom margin of the
                // controls above it.
                refreshNote.Margin = new Thickness(0, -8, 0, 16);
                encoding.Children.Add(refreshNote);
            }
        }

        // The description depends on the switch state. When on, it shows the effective bitrate
        // next to the configured one; when off, it shows only the configured bitrate.
        Row(encoding, Loc.T("settings.performance.mode"),
            draft.PerformanceMode
                ? Loc.F("settings.on.records.at.0.mbps.instead", draft.EffectiveBitrateMbps, draft.BitrateMbps)
                : Loc.F("settings.off.records.at.the.full.0", draft.BitrateMbps),
            Switch(draft.PerformanceMode, v => draft.PerformanceMode = v, peer: true));
        
        Row(encoding, Loc.T("settings.lower.quality.by.itself.if.recording"),
            Loc.T("settings.lower.quality.note"),
            Switch(draft.AutoLowerQuality, v => draft.AutoLowerQuality = v, peer: true));

        var encoders = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 16) };
        encoders.Children.Add(Labeled(Loc.T("settings.video.encoder"), Dropdown(new[]
        {
            (Loc.T("settings.automatic"), "auto"), (Loc.T("settings.nvidia.nvenc"), "nvenc"), (Loc.T("settings.amd.amf"), "amf"), (Loc.T("settings.intel.quick.sync"), "qsv"), (Loc.T("settings.cpu"), "cpu"),
        }, draft.Encoder, v => draft.Encoder = v, 160)));

        // This may be null, and the status note below checks for that before asking which encoders
        // fail.
        string ffmpegPath = Ffmpeg.Locate(draft);
        string Describe(string name, string codec)
            => $"{name} — {name} hardware detection is not available.";
        encoders.Children.Add(Labeled(Loc.T("settings.codec"), Dropdown(new[]
        {
            (Describe("H264", "h264"), "h264"), (Describe("HEVC", "hevc"), "hevc"), (Describe("AV1", "av1"), "av1"),
        }, draft.Codec, v => draft.Codec = v, 160)));
        encoding.Children.Add(encoders);

        string? inUse = App.CurrentEncoderName;
        // With no ffmpeg path the value is "none", so the failure sentence is left out of the
        // note.
        string failing = ffmpegPath is null ? "none" : Encoders.KnownFailing(ffmpegPath);
        // The note is built from up to four parts in order: the encoder in use (if any), the
        // failing encoder (if any), then two fixed notes.
        var text = Ui.Text(
            (inUse != null ? Loc.F("settings.in.use.0", inUse) : "")
            + (failing != "none" ? Loc.F("settings.didn.t.work.on.this.pc", failing) : "")
            + Loc.T("settings.automatic.tries.your.graphics.card.s")
            + Loc.T("settings.codecs.note"),
            13, "TextMuted");
        
        text.TextWrapping = TextWrapping.Wrap;
        // The negative top margin tucks the note up under the dropdown row's 16-pixel bottom
        // margin.
        text.Margin = new Thickness(0, -6, 0, 16);
        encoding.Children.Add(text);

        WindowsAppsRow(encoding);
    }
    
    /// <summary>
    /// Adds one entry for each of AV1 and HEVC. An installed package family shows a plain
    /// "installed" label; otherwise a button opens the Store page for that entry's store ID. The
    /// 360-pixel cap on the right-aligned wrap panel makes the entries wrap onto a new line instead
    /// of widening the row.
    /// </summary>
    private void WindowsAppsRow(StackPanel rows)
    {
        var buttons = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, MaxWidth = 360 };
        foreach (var (codec, packageFamily, store) in new[]
        {
            ("AV1", "Microsoft.AV1VideoExtension", "9MVZQVXJBQ9V"),
            ("HEVC", "Microsoft.HEVCVideoExtension", "9N4WGH0Z6VHQ"),
        })
        {
            if (WindowsCodecs.Installed(packageFamily))
                buttons.Children.Add(new TextBlock
                {
                    Text = Loc.F("settings.extension.installed", codec),
                    Foreground = Ui.Res("TextSecondary"),
                    FontSize = 13.5, VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(8, 4, 8, 4),
                });
            else
                buttons.Children.Add(Outline(Loc.F("settings.extension.get", codec),
                                             () => WindowsCodecs.OpenStore(store), null));
        }

        Row(rows, Loc.T("settings.windows.apps"), Loc.T("settings.windows.apps.note"),
            buttons);
    }
    /// <summary>
    /// Builds one clickable preset card. Its title, a wrapping first line and an optional second
    /// line are stacked, and a selected card gets an accent check mark, a thicker lighter border
    /// and an elevated background.
    /// </summary>
    private System.Windows.Controls.Border PresetCard(
        string title, string line1, string? line2, bool selected, System.Action pick)
    {
        var header = new DockPanel();
        if (selected)
        {
            // The icon is added before the title because a DockPanel docks children in the order
            // they are added and lets the last child fill the remaining space. Docking the icon
            // first keeps it at the right edge, with the title taking the rest.
            var icon = Ui.Icon("\uE73E", 14, "Accent");
            DockPanel.SetDock(icon, Dock.Right);
            header.Children.Add(icon);
        }
        header.Children.Add(Ui.Text(title, 16, "Text", FontWeights.SemiBold));

        var stack = new StackPanel { Children =
        {
            header,
            Ui.Text(line1, 12.5, "TextSecondary", wrap: true),
        }};
        ((FrameworkElement)stack.Children[1]).Margin = new Thickness(0, 8, 0, 0);
        if (line2 != null)
            stack.Children.Add(Ui.Text(line2, 12.5, "TextSecondary"));

        var card = new System.Windows.Controls.Border
        {
            BorderBrush = selected ? Ui.Res("TextSecondary") : Ui.Res("Border"),
            BorderThickness = new Thickness(selected ? 1.5 : 1),
            Background = selected ? Ui.Res("Elevated") : Brushes.Transparent,
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(16, 14, 16, 16),
            Margin = new Thickness(0, 0, 16, 0),
            Cursor = Cursors.Hand,
            Child = stack
        };
        // The card reacts only to the left mouse button being released over it, and it leaves the
        // saving and redrawing to the callback.
        card.MouseLeftButtonUp += (_, _) => pick();
        return card;
    }

    /// <summary>
    /// Puts a caption above the control. The 16-pixel right margin spaces these pairs apart when
    /// they sit side by side in a horizontal panel.
    /// </summary>
    private static StackPanel Labeled(string label, FrameworkElement control)
    {
        var caption = Ui.Text(label, 14, "TextSecondary");
        caption.Margin = new Thickness(0, 0, 0, 6);
        
        return new StackPanel { Margin = new Thickness(0, 0, 16, 0), Children = { caption, control }};
    }
}
