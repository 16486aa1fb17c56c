/*
 * Turns speech in the clips into caption words, builds the Audio and Export tabs of the editor's
 * side panel, and runs an export. MakeCaptionsAsync asks for consent and downloads the model if
 * needed. It probes the sources, then transcribes the mic and voice-chat tracks of each distinct
 * clip file and stores the words on the project. The two Build methods add controls to `panel`
 * from the project's state, and each control's setter writes back to the project and calls
 * Changed. ExportAsync sets the shared `exporting`, `exportProgress` and `exportStatus` fields and
 * rebuilds the panel. Its progress callback then updates the `exportBar` and `exportText` created
 * by the latest BuildExportTab.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using POV.Playback;

namespace POV;

public sealed partial class EditorView : UserControl
{
    /// <summary>
    /// With `again` set, asks before replacing captions that already exist. Caption status ends up
    /// in `captionStatus`, which the text tab shows after it is rebuilt.
    /// </summary>
    async Task MakeCaptionsAsync(bool again = false)
    {
        // A non-null `captionCancel` means a caption run is in progress, so a second call returns
        // here. The finally block clears it.
        if (ffmpeg is null || captionCancel is not null) return;

        var s = settings();
        var model = ModelFiles.Captions(s.CaptionsModel);

        // Consent is asked only once. It is saved only after the user presses OK, so cancelling
        // asks again next time.
        if (!s.CaptionsConsented)
        {
            if (Dialogs.Show(Window.GetWindow(this),
                    Loc.T("editor.writes.what.you.say.as.captions.2") +
                    Loc.T("editor.microphone.and.voice.chat.if.you") +
                    Loc.F("editor.one.time.download.0.you.can", model.SizeText),
                    Loc.T("editor.auto.captions"),
                    MessageBoxButton.OKCancel, MessageBoxImage.Information,
                    Loc.T("editor.download.and.start")) != MessageBoxResult.OK)
                return;
            s.CaptionsConsented = true;
            s.Save();
        }

        // The confirmation appears only when words already exist; a first run goes ahead without
        // asking.
        if (again && project.Words.Count > 0 &&
                 Dialogs.Show(Window.GetWindow(this),
                     Loc.T("editor.make.the.captions.again.lines.you"),
                     Loc.T("editor.auto.captions"), MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
            return;

        captionCancel = new CancellationTokenSource();
        var cancel = captionCancel.Token;

        try
        {
            // This throws InvalidOperationException, which the catch below turns into the shown
            // status message.
            if (!await Subtitler.CanTranscribeAsync(ffmpeg))
                throw new InvalidOperationException(
                    "This copy of ffmpeg can't make captions. Use the ffmpeg that comes " +
                    "with POV (Settings → About).");

            // The progress callback receives a fraction, formatted by the localized string.
            if (!ModelFiles.Installed(model))
            {
                ShowCaptionStatus(Loc.T("editor.downloading.the.captions.model.0"));
                var progress = new Progress<double>(
                    p => ShowCaptionStatus(Loc.F("editor.downloading.the.captions.model.0.p0", p)));
                await ModelFiles.EnsureAsync(model, progress, cancel);
            }

            // `sources` is keyed by clip path; a null probe result stops the whole run with a
            // readable message.
            var sources = await EditRender.ProbeAllAsync(ffmpeg, project) ??
                          throw new InvalidOperationException("A clip in this edit can't be read.");
            // The GPU is not used while ClipPlayer.RecordingGame() reports a recording, even if
            // the setting asks for it.
            var gpu = s.CaptionsUseGpu && !ClipPlayer.RecordingGame();

            // Paths are deduplicated case-insensitively, so a file used by several segments is
            // transcribed once.
            var paths = project.Segments.Select(x => x.Path).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            var words = new Dictionary<string, List<EditWord>>(StringComparer.OrdinalIgnoreCase);

            for (var i = 0; i < paths.Count; i++)
            {
                var path = paths[i];
                var roles = EditRender.Roles(sources[path]);
                var tracks = new List<(int index, string label)>();

                // The mic track is always taken when present. The voice-chat track is added only
                // when CaptionsVoices is exactly "mic+voice".
                var mic = Array.IndexOf(roles, EditRender.Role.Mic);
                if (mic >= 0) tracks.Add((mic, "mic"));
                var voice = Array.IndexOf(roles, EditRender.Role.Voice);
                if (voice >= 0 && s.CaptionsVoices == "mic+voice") tracks.Add((voice, "voice"));

                // With no mic or voice track the user chooses. Cancel skips this file, so it gets
                // no entry in `words`; OK falls back to audio track 0, labelled as mic.
                if (tracks.Count == 0)
                {
                    if (Dialogs.Show(Window.GetWindow(this),
                            Loc.F("editor.0.has.no.microphone.track.listen", Path.GetFileNameWithoutExtension(path)) +
                            Loc.T("editor.the.game.may.come.out.as"),
                            Loc.T("editor.auto.captions"), MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
                        continue;
                    tracks.Add((0, "mic"));
                }

                // One range covers every segment of this file, from the earliest In to the latest
                // Out. For example, segments 10–20 s and 40–50 s give 10–50 s, so the gap between
                // them is transcribed too.
                var from = project.Segments.Where(x => x.Path.Equals(path, StringComparison.OrdinalIgnoreCase)).Min(x => x.In);
                var to = project.Segments.Where(x => x.Path.Equals(path, StringComparison.OrdinalIgnoreCase)).Max(x => x.Out);
                var all = new List<EditWord>();

                foreach (var (index, label) in tracks)
                {
                    // `n` captures this file's index for the lambda. Display progress is (n + p) /
                    // file count: with 3 files, the second file (n = 1) at p = 0.5 shows 50%. Each
                    // track of the same file restarts p.
                    var n = i;
                    var progress = new Progress<double>(p =>
                        ShowCaptionStatus($"Listening… {(n + p) / paths.Count:P0}"));

                    // Translation is requested only when the model is not "turbo", whatever the
                    // setting says.
                    all.AddRange(await Subtitler.TranscribeAsync(ffmpeg, ModelFiles.PathOf(model),
                        path, index, from, to,
                        s.CaptionsLanguage,
                        s.CaptionsTranslate && s.CaptionsModel != "turbo",
                        gpu, label, Path.GetTempPath(), progress, cancel));
                }

                // Words from the mic and voice tracks are merged into a single list in start-time
                // order.
                words[path] = all.OrderBy(w => w.Start).ToList();
            }

            // The whole dictionary is replaced, so words for files skipped above are dropped.
            // Captions are switched on and take the current censor setting.
            project.Words = words;
            project.Captions.On = true;
            project.Captions.Censor = s.CaptionsCensor;
            var totalWords = words.Values.Sum(w => w.Count);
            // A status message remains only when nothing was heard; otherwise any old message is
            // cleared.
            captionStatus = totalWords == 0 ? Loc.T("editor.no.speech.was.heard.in.your") : null;

            Changed(false, true, true);
        }
        catch (OperationCanceledException)
        {
            // Cancelling leaves no message.
            captionStatus = null;
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            // Only these three exception types become a status message; any other exception is not
            // caught here.
            captionStatus = ex.Message;
        }
        finally
        {
            // This runs on every exit path, so the next call to MakeCaptionsAsync is allowed. The
            // panel is rebuilt only if the text tab is showing.
            captionCancel?.Dispose();
            captionCancel = null;

            if (tab == "text") BuildPanel();
        }
    }

    /// <summary>
    /// Sliders appear only for track roles found in segments whose source was probed. Each slider
    /// runs from 0 to 2 in steps of 0.05 and stores its value rounded to two decimals.
    /// </summary>
    void BuildAudioTab()
    {
        var roles = project.Segments
            .Where(s => sources.ContainsKey(s.Path))
            .SelectMany(s => EditRender.Roles(sources[s.Path]))
            .ToHashSet();
        // A mic track counts as game sound here, so the first slider is labelled "game" instead of
        // "clip sound".
        var hasGame = roles.Contains(EditRender.Role.Game) || roles.Contains(EditRender.Role.Mic);

        Heading(Loc.T("editor.volume"), true);
        // The game and mic sliders call ApplyPlaybackState for live playback; the voice-chat
        // slider below only marks the project changed.
        SliderRow(hasGame ? Loc.T("editor.game") : Loc.T("editor.clip.sound"), 0, 2, project.GameVolume, Pct,
            v => { project.GameVolume = Math.Round(v, 2); Changed(false); ApplyPlaybackState(); }, 0.05);

        if (roles.Contains(EditRender.Role.Voice))
            SliderRow(Loc.T("editor.voice.chat"), 0, 2, project.VoiceVolume, Pct,
                v => { project.VoiceVolume = Math.Round(v, 2); Changed(false); }, 0.05);

        if (roles.Contains(EditRender.Role.Mic))
            SliderRow(Loc.T("editor.your.microphone"), 0, 2, project.MicVolume, Pct,
                v => { project.MicVolume = Math.Round(v, 2); Changed(false); ApplyPlaybackState(); }, 0.05);

        // Extra tracks are found by matching each role index to the same index in AudioTitles.
        // Titles are deduplicated case-insensitively, and volumes are stored by title in
        // TrackVolumes, so a track with the same name in several clips shares one volume.
        var extraTitles = project.Segments
            .Where(s => sources.ContainsKey(s.Path))
            .SelectMany(s =>
            {
                var src = sources[s.Path];
                var r = EditRender.Roles(src);
                return src.AudioTitles.Where((_, i) => r[i] == EditRender.Role.Extra);
            })
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        foreach (var title in extraTitles)
        {
            var name = title;
            SliderRow(name, 0, 2, project.TrackVolume(name), Pct,
                v => { project.TrackVolumes[name] = Math.Round(v, 2); Changed(false); ApplyPlaybackState(); }, 0.05);
        }

        // The note appears only when one of the extra tracks is titled "Music".
        if (extraTitles.Any(t => t.Equals("Music", StringComparison.OrdinalIgnoreCase)))
            Note(Loc.T("editor.music.was.recorded.on.its.own"));

        if (hasGame)
            Note(Loc.T("editor.your.clips.have.the.game.and"));

        Heading(Loc.T("editor.music"), false);
        var music = project.Music;
        if (music is null)
        {
            ActionButton(Loc.T("editor.add.music.2"), "\xEC4F", () => AddMusicAsync());
            Note(Loc.T("editor.an.mp3.wav.m4a.or.ogg"));
        }
        else
        {
            Note(Path.GetFileName(music.Path));

            // The slider runs from 0 to 1.5, but the live preview player gets 0.6 × volume clamped
            // to 0–1. For example, 1.5 gives 0.9 and 1.0 gives 0.6.
            SliderRow(Loc.T("editor.music.volume"), 0, 1.5, music.Volume, Pct,
                v => { music.Volume = Math.Round(v, 2); Changed(false); musicPlayer.Volume = Math.Clamp(music.Volume * 0.6, 0, 1); }, 0.05);

            // The song length is loaded in the background; LoadMusicLengthAsync rebuilds the panel
            // when it arrives.
            if (musicLength <= 0)
                _ = LoadMusicLengthAsync(music.Path);

            // The slider's maximum is length − 1, but at least 1 while the length is unknown. A
            // 180 s song gives 0–179. During playback the music restarts so the new offset is
            // heard.
            SliderRow(Loc.T("editor.start.the.song.at"), 0, Math.Max(1, musicLength - 1), music.Offset, v => Time(v),
                v =>
                {
                    music.Offset = Math.Round(v, 1);
                    Changed(false);
                    if (playing) StartMusic();
                }, 0.5);

            Toggle(roles.Contains(EditRender.Role.Mic) ? Loc.T("editor.lower.the.music.while.you.talk") : Loc.T("editor.lower.the.music.when.the.game"), music.Duck, v => { music.Duck = v; Changed(false); });

            SliderRow(Loc.T("editor.fade.in"), 0, 5, music.FadeIn, Sec, v => { music.FadeIn = Math.Round(v, 1); Changed(false); }, 0.5);
            SliderRow(Loc.T("editor.fade.out"), 0, 5, music.FadeOut, Sec, v => { music.FadeOut = Math.Round(v, 1); Changed(false); }, 0.5);

            Note(Loc.T("editor.the.song.loops.if.it.s"));

            ActionButton(Loc.T("editor.remove.music"), "\xE74D", () => { selKind = "music"; DeleteSelected(); }, "DangerButton");
        }
    }

    /// <summary>
    /// Results that are not positive, or that belong to a song replaced while loading, are ignored.
    /// The panel is rebuilt only if the audio tab is still showing.
    /// </summary>
    async Task LoadMusicLengthAsync(string path)
    {
        var length = await EditRender.AudioLengthAsync(ffmpeg!, path);
        if (length <= 0 || project.Music?.Path != path) return;
        musicLength = length;
        if (tab == "audio") BuildPanel();
    }

    /// <summary>
    /// Keeps the custom-size box open after a choice of "custom", even if the typed value equals a
    /// preset such as 50.
    /// </summary>
    bool customSize;

    /// <summary>
    /// Without a probed first source, only the clip-management section is shown, and only when a
    /// clip is open.
    /// </summary>
    void BuildExportTab()
    {
        var first = FirstSource;
        if (first is null)
        {
            if (clip is not null) BuildManage();
            return;
        }

        var export = project.Export;

        Heading(Loc.T("editor.quick.presets"), true);

        var presets = new WrapPanel();
        // The YouTube and Shorts presets also set the project aspect (0 and 9/16). The Original
        // and Discord presets leave the aspect unchanged, and GIF changes only the format.
        Preset(Loc.T("editor.original"), Loc.T("editor.full.quality.same.size.and.frame"), () => Apply(x =>
        {
            x.Format = "video"; x.Quality = "original"; x.Fps = 0;
        }));
        Preset("YouTube", "16:9, 1080p, 60 fps",
            () => Apply(x => { x.Format = "video"; x.Quality = "1080"; x.Fps = 60; project.Aspect = 0; }));
        Preset(Loc.T("editor.shorts.tiktok"), Loc.T("editor.vertical.9.16.1080.1920.60"),
            () => Apply(x => { x.Format = "video"; x.Quality = "1080"; x.Fps = 60; project.Aspect = 9d / 16; }));
        Preset(Loc.T("editor.discord.10.mb"), Loc.T("editor.small.enough.to.post.in.discord"),
            () => Apply(x => { x.Format = "video"; x.Quality = "size"; x.TargetMB = 10; x.Fps = 0; }));
        Preset("GIF", Loc.T("editor.a.looping.gif.no.sound"), () => Apply(x => x.Format = "gif"));
        panel.Children.Add(presets);

        Heading(Loc.T("editor.format"), false);
        Chips(new[] { (Loc.T("editor.video.mp4"), "video"), (Loc.T("editor.gif"), "gif") }, export.Format, v => Apply(x => x.Format = v));

        if (export.Format == "gif")
        {
            Note(Loc.T("editor.width"));
            Chips(new[] { ("320", "320"), ("480", "480"), ("640", "640") },
                export.GifWidth.ToString(), v => Apply(x => x.GifWidth = int.Parse(v)));
            Note(Loc.T("editor.frames.per.second"));
            Chips(new[] { ("10", "10"), ("15", "15"), ("24", "24") },
                export.GifFps.ToString(), v => Apply(x => x.GifFps = int.Parse(v)));
            Note(Loc.F("editor.gifs.have.no.sound.and.can", 30d));
        }
        else
        {
            Heading(Loc.T("editor.quality"), false);
            Chips(new[] { (Loc.T("editor.original"), "original"), ("1080p", "1080"), ("720p", "720"), (Loc.T("editor.fit.to.size"), "size") },
                export.Quality, v => Apply(x => x.Quality = v));

            if (export.Quality == "size")
            {
                // A size counts as a preset only when it is 10, 50 or 500 MB and "custom" was not
                // picked.
                var known = !customSize && export.TargetMB is 10 or 50 or 500;
                Chips(new[] { (Loc.T("editor.10.mb"), "10"), (Loc.T("editor.50.mb"), "50"), (Loc.T("editor.500.mb"), "500"), (Loc.T("editor.custom"), "custom") },
                    known ? export.TargetMB.ToString(CultureInfo.InvariantCulture) : "custom", v =>
                    {
                        customSize = v == "custom";
                        // Picking "custom" leaves TargetMB unchanged, so the box opens showing the
                        // current value.
                        Apply(x => { if (!customSize) x.TargetMB = double.Parse(v, CultureInfo.InvariantCulture); });
                    });

                if (!known)
                {
                    var box = new TextBox { Style = (Style)FindResource("Input"), Text = export.TargetMB.ToString(CultureInfo.InvariantCulture), Width = 100, HorizontalAlignment = HorizontalAlignment.Left, FontSize = 14 };
                    // The typed value is parsed with the invariant culture, so it needs a decimal
                    // point. Text that does not parse, and values not above zero, are ignored, and
                    // the last good value stays.
                    box.TextChanged += (_, _) =>
                    {
                        if (double.TryParse(box.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var mb) && mb > 0)
                        {
                            export.TargetMB = mb;
                            Changed(false);
                        }
                    };
                    panel.Children.Add(Ui.Row(box, Ui.Text(Loc.T("editor.mb"), 13, "TextSecondary")));
                }

                Note(Loc.T("editor.pov.keeps.the.best.picture.that"));
            }

            Heading(Loc.T("editor.frame.rate"), false);
            // The value "0" means the clip's own frame rate, which appears rounded in the label.
            Chips(new[] { (Loc.F("editor.same.as.the.clip.0", Math.Round(first.Fps)), "0"), ("60", "60"), ("30", "30") },
                export.Fps.ToString(), v => Apply(x => x.Fps = int.Parse(v)));

            Heading(Loc.T("editor.sound"), false);
            Toggle(Loc.F("editor.even.out.the.volume.0.0", -14d), export.Loudness, v => Apply(x => x.Loudness = v));
        }

        // The summary shows the GIF width as the smaller of the chosen width and the canvas width.
        // For example, 640 on a 480-wide canvas shows 480.
        var (width, height, fps) = EditRender.Canvas(project, first);
        var length = Total;
        var summary = export.Format == "gif"
            ? Loc.F("editor.gif.0.px.wide.1.fps", Math.Min(export.GifWidth, width), export.GifFps, Time(length))
            : export.Quality == "size"
                ? $"Under {export.TargetMB:0.#} MB · up to {width}×{height} · {Time(length)}"
                : $"{width}×{height} · {fps} fps · {Time(length)}";
        var text = Ui.Text(summary, 13, "Text", FontWeights.SemiBold);
        text.Margin = new Thickness(0, 18, 0, 4);
        panel.Children.Add(text);

        if (export.Format == "gif" && length > 30)
            Note(Loc.F("editor.this.is.0.long.trim.it", Time(length), 30d));

        // Shorts limit.
        var ratio = project.Aspect;
        // Aspect 9/16 is 0.5625, so this band catches vertical edits. The note appears once they
        // run past 180 seconds.
        if (ratio > 0.55 && ratio < 0.57 && length > 180)
            Note(Loc.T("editor.youtube.shorts.can.be.up.to"));

        // Replacing is offered only for a single-clip video edit, never for a montage or a GIF.
        if (clip is not null && !project.Montage && export.Format == "video")
            Toggle(Loc.T("editor.replace.the.original.clip.it.goes"), replaceOriginal, v => replaceOriginal = v);

        // While exporting, the button is disabled. `exportBar` and `exportText` are recreated on
        // every build, and the progress callback updates the newest ones.
        var button = Ui.Button(exporting ? Loc.T("editor.exporting") : Loc.T("editor.export"), "\xEDE1", "AccentButton", () => _ = ExportAsync());
        button.IsEnabled = !exporting;
        button.Margin = new Thickness(0, 8, 0, 0);
        button.Padding = new Thickness(14, 11, 14, 11);
        panel.Children.Add(button);

        exportBar = new ProgressBar { Height = 4, Maximum = 1, Value = exportProgress, Margin = new Thickness(0, 8, 0, 0), Visibility = exporting ? Visibility.Visible : Visibility.Collapsed };
        exportBar.SetResourceReference(ForegroundProperty, "Accent");
        panel.Children.Add(exportBar);

        exportText = Ui.Text(exportStatus, 12, "TextSecondary", wrap: true);
        exportText.Margin = new Thickness(0, 6, 0, 0);
        panel.Children.Add(exportText);

        if (exporting)
        {
            var cancel = new Button { Style = (Style)FindResource("LinkButton"), Content = Loc.T("editor.cancel"), HorizontalAlignment = HorizontalAlignment.Left };
            cancel.Click += (_, _) => exportCancel?.Cancel();
            panel.Children.Add(cancel);
        }

        // The result actions appear only when the last export's file still exists and no export is
        // running.
        if (lastExport is { } done && File.Exists(done.path) && !exporting)
        {
            Heading(Loc.T("editor.your.export"), false);
            Note(Path.GetFileName(done.path) + " · " + ClipLibrary.FormatSize(done.bytes));
            ActionButton(Loc.T("editor.show.in.folder"), "\xE838", () => InFolder.Show(done.path));
            ActionButton(Loc.T("editor.copy.the.file"), "\xE8C8", () => Clipboard.SetFileDropList(new System.Collections.Specialized.StringCollection { done.path }));

            if (!done.gif)
            {
                ActionButton(Loc.T("editor.copy.a.share.link"), "\xE71B", () => _ = ShareExportAsync(done.path));

                // The button is created with an empty action, and the dialog is opened by the
                // Click handler attached next.
                var discord = ActionButton(Loc.T("editor.send.to.a.discord.server"), "\xE8F2", () => { });
                discord.Click += (_, _) => new SendClipWindow(ExportEntry(done.path), ffmpeg) { Owner = Window.GetWindow(this) }.ShowDialog();
            }
        }

        if (clip is not null) BuildManage();
    }

    /// <summary>
    /// The export's game label is the open clip's game, or "Montages" when no clip is open.
    /// </summary>
    ClipEntry ExportEntry(string path) =>
        new(new FileInfo(path), clip?.Game ?? "Montages", ClipKind.Clip, null);

    /// <summary>
    /// Upload progress is shown directly in `exportText`. The final status is also stored in
    /// `exportStatus`, so it survives a panel rebuild.
    /// </summary>
    async Task ShareExportAsync(string path)
    {
        if (exportText is not null) exportText.Text = Loc.T("editor.uploading");
        try
        {
            var progress = new Progress<double>(p => { if (exportText is not null) exportText.Text = Loc.F("editor.uploading.0.p0", p); });
            var page = await ShareClient.ShareAsync(ExportEntry(path), ffmpeg, progress);
            Ui.CopyText(page.Url);
            exportStatus = Loc.T("editor.link.copied");
            if (exportText is not null) exportText.Text = exportStatus;
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or InvalidOperationException or TaskCanceledException)
        {
            // A TaskCanceledException is reported as a timeout rather than with its own message.
            exportStatus = Loc.T("editor.couldn.t.upload") + (ex is TaskCanceledException ? "the upload timed out." : ex.Message);
            if (exportText is not null) exportText.Text = exportStatus;
        }
    }

    /// <summary>
    /// A single-clip edit is saved beside its source with " (edit)" added to the title. Anything
    /// else goes to ClipsFolder\Montages, named by the project title or a timestamp. UniquePath is
    /// applied to the full path.
    /// </summary>
    string OutputPath()
    {
        var ext = project.Export.Format == "gif" ? ".gif" : ".mp4";

        string folder;
        string name;
        if (clip is not null && !project.Montage)
        {
            // Beside the original, marked as an edit — never overwrite it.
            folder = Path.GetDirectoryName(clip.FilePath)!;
            name = clip.Title + " (edit)";
        }
        else
        {
            folder = Path.Combine(settings().ClipsFolder, "Montages");
            name = !string.IsNullOrWhiteSpace(project.Title) ? project.Title :
                   string.Create(CultureInfo.InvariantCulture, $"Montage {DateTime.Now:yyyy-MM-dd HH-mm}");
        }

        return UniquePath(Path.Combine(folder, ReplayRecorder.SafeName(name) + ext));
    }

    async Task ExportAsync()
    {
        // Playback is paused, and a pending commit is applied at once, so the render uses the
        // latest edits.
        if (exporting || ffmpeg is null || project.Segments.Count == 0) return;
        Pause();
        if (commitTimer.IsEnabled) { commitTimer.Stop(); Commit(); }

        // The state is set before BuildPanel, so the rebuilt tab shows the progress bar and cancel
        // link.
        exporting = true;
        exportProgress = 0;
        exportStatus = "Starting…";
        lastExport = null;
        exportCancel = new CancellationTokenSource();
        BuildPanel();

        var output = OutputPath();
        // The busy guard lasts until ExportAsync returns.
        using var busy = UpdateGuard.Busy("your export");
        var gif = project.Export.Format == "gif";
        var sw = Stopwatch.StartNew();

        void ShowProgress(double f, string s)
        {
            exportProgress = f;
            exportStatus = s;
            if (exportBar is not null) exportBar.Value = f;
            if (exportText is not null) exportText.Text = s;
        }

        var result = await EditRender.ExportAsync(ffmpeg, project, output,
            (f, s) =>
            {
                // Progress may be reported off the UI thread; in that case it is sent to the
                // dispatcher before the controls are touched.
                if (Dispatcher.CheckAccess()) ShowProgress(f, s);
                else Dispatcher.BeginInvoke(() => ShowProgress(f, s));
            },
            exportCancel!.Token);

        // The flag is cleared whether the export succeeded, failed or was cancelled.
        exporting = false;

        if (result.Ok)
        {
            lastExport = (result.Path, result.Bytes, gif);
            SavedClips.Mine.Add(result.Path);
            exportStatus = Loc.F("editor.saved.in.0.0.s", sw.Elapsed.TotalSeconds);

            // The original clip is replaced only when the toggle was on and this is a single-clip
            // video edit.
            if (replaceOriginal && clip is not null && !project.Montage && !gif)
                await ReplaceOriginalClipAsync(result.Path);

            libraryChanged();

            // The video is kept even if the window was closed mid-way.
            if (!IsLoaded)
                Feedback.Overlay(Loc.T("editor.export.finished"), Path.GetFileName(result.Path), settings(), false);
        }
        else
            exportStatus = result.Message;

        // The panel is rebuilt only if the editor is still open on the export tab.
        if (IsLoaded && tab == "export")
            BuildPanel();
    }
}
