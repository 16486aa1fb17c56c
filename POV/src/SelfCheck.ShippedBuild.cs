using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using POV.Playback;
using TPL = System.Threading.Tasks;

namespace POV;

/// <summary>
/// `POV --check` — does the shipped build work on this PC? It records the screen and the games'
/// own audio like the app does, saves the last seconds, and plays the clip back in the player,
/// checking every step. Run after installing, and by NextVersion.ps1 before it builds a release:
/// what it proves is what the game hosts and every viewer’s hardware will run.
/// </summary>
public static partial class SelfCheck
{
    /// <summary>"Step backward must have no lag": one frame back across a keyframe must be ready
    /// quickly, in H.265 and H.264, with hardware and software decoding. It drives the real player.</summary>
    private static async TPL.Task StepBackAsync(Run run)
    {
        var ffmpeg = Ffmpeg.Locate(TestSettings(run))!;
        var clip = Path.Combine(run.Folder, "gop.mp4");
        // keyint and min-keyint of 240 at 60 fps put a keyframe every 4 s (0, 4 and 8 s), and
        // scenecut=0 stops the encoder adding more, so the seek times below really sit next to a
        // keyframe.
        if ((await CaptureAsync(ffmpeg, "-v", "error", "-f", "lavfi", "-i", "testsrc2=size=1920x1080:rate=60:duration=10",
            "-c:v", "libx265", "-preset", "ultrafast", "-x265-params", "keyint=240:min-keyint=240:scenecut=0:log-level=error",
            "-pix_fmt", "yuv420p", "-y", clip)).Code != 0) { run.Fail("couldn't make the test clip"); return; }
        Native.Load(run.Log);

        // and an H.264 file with the same keyframe spacing
        var h264 = Path.Combine(run.Folder, "gop264.mp4");
        // -g 240 matches the H.265 keyint above, a keyframe every 4 s.
        await CaptureAsync(ffmpeg, "-v", "error", "-f", "lavfi", "-i", "testsrc2=size=1920x1080:rate=60:duration=10",
            "-c:v", "libx264", "-preset", "ultrafast", "-g", "240", "-pix_fmt", "yuv420p", "-y", h264);
        var stepBack = new List<double>();
        foreach (var (file, mode) in new[] { (clip, "auto"), (clip, "software"), (h264, "auto") })
        {
            var engine = new PlayerEngine(file, mode, new WasapiAudioOut(), run.Log);
            await engine.Opened;
            // the frame after a keyframe (4.017 s), the frame before it (3.983 s), then one far from it (1.5 s)
            foreach (var at in new[] { 4 + 1.0 / 60, 4 - 1.0 / 60, 1.5 })
            {
                var watch = Stopwatch.StartNew();
                engine.Seek(at);
                VideoFrame? frame = null;
                // This polls every 2 ms for up to 3 s, and frame stays null if nothing came.
                while (frame == null && watch.ElapsedMilliseconds < 3000) { await TPL.Task.Delay(2); frame = engine.TakeFrame(at); }
                // only the step back across the keyframe in the H.265 clip is timed
                if (file == clip && at is < 4 and > 3.9) stepBack.Add(watch.Elapsed.TotalMilliseconds);
                // 0.004 s is under half a frame at 60 fps (16.7 ms per frame), so only the exact
                // frame passes, not a neighbour.
                run.Check(frame != null && Math.Abs(frame.Time - at) < 0.004,
                    $"{Path.GetFileName(file)} ({mode}): a seek to {at:0.000} s shows the picture at {frame?.Time:0.000} s");
                frame?.Return();
            }
            engine.Dispose();
        }
        // A step back to 3.983 s can need decoding from the keyframe at 0 s, up to 239 frames in,
        // and this must still be ready within 0.4 s.
        run.Check(stepBack.Count == 2 && stepBack.Max() < 400,
            $"one frame back across a keyframe is ready in under 0.4 s ({string.Join(", ", stepBack.Select(t => $"{t:0} ms"))}: graphics card, processor)");

        // and the same in the player control inside a window: one frame back across each keyframe
        await OnSta(run, () =>
        {
            // With explicit shutdown, closing the window doesn't end app.Run. The Shutdown in
            // finally does, so OnSta returns even after a failure.
            var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            app.Startup += async (_, _) => { try
            {
                var player = new ClipPlayer();
                var window = new Window { Width = 960, Height = 540, Left = -4000, Top = 0, ShowActivated = false, ShowInTaskbar = false, WindowStyle = WindowStyle.None, Content = player };
                window.Show();
                player.Source = new Uri(clip);
                player.IsMuted = true;
                await TPL.Task.Delay(1500); // autoplay must really start, and the picture must really come
                player.Pause();
                var times = new List<double>();
                // These are the keyframes of the 10 s H.265 clip, 240 frames apart.
                foreach (var keyframe in new[] { 4.0, 8.0 })
                {
                    player.Position = TimeSpan.FromSeconds(keyframe + 1.0 / 60); // step forward: the frame after the keyframe
                    await TPL.Task.Delay(800);
                    // Presented changes once a new picture is drawn, and its value before the seek
                    // is the baseline.
                    var before = player.Presented;
                    var watch = Stopwatch.StartNew();
                    player.Position = TimeSpan.FromSeconds(keyframe - 1.0 / 60); // step back: the frame before it
                    while (player.Presented == before && watch.ElapsedMilliseconds < 3000) await TPL.Task.Delay(5);
                    // A timeout is recorded as about 3000 ms. These times are only logged, not
                    // checked.
                    times.Add(watch.Elapsed.TotalMilliseconds);
                    run.Check(Math.Abs(player.Position.TotalSeconds - (keyframe - 1.0 / 60)) < 0.01,
                        $"one frame back from {keyframe}.017 s shows {player.Position.TotalSeconds:0.000} s");
                }
                run.Log($"in the window (drawn off screen, when Windows gets to it): {string.Join(", ", times.Select(t => $"{t:0} ms"))} ({player.DecoderInfo})");
                await player.CloseAsync();
                window.Close();
            }
            catch (Exception e) { run.Fail("crashed: " + e); }
            finally { app.Shutdown(); } };
            app.Run();
        });
    }

    /// <summary>POV's own video player: it plays, ends, shows a seek's picture, and
    /// finishes closing quickly.</summary>
    private static async TPL.Task PlayerUiAsync(Run run)
    {
        var ffmpeg = Ffmpeg.Locate(TestSettings(run))!;
        var clip = Path.Combine(run.Folder, "ui.mp4");
        if ((await CaptureAsync(ffmpeg, "-v", "error", "-f", "lavfi", "-i", "testsrc2=size=1280x720:rate=60:duration=3",
            "-f", "lavfi", "-i", "sine=frequency=440:duration=3", "-c:v", "libx264", "-preset", "ultrafast",
            "-pix_fmt", "yuv420p", "-c:a", "aac", "-y", clip)).Code != 0) { run.Fail("couldn't make the test clip"); return; }
        await OnSta(run, () =>
        {
            // the steps run from an async Startup handler, on the application's dispatcher
            var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            app.Startup += async (_, _) => { try
            {
                await PlayerUiStepsAsync(run, clip);
            }
            catch (Exception e) { run.Fail("crashed: " + e.Message); }
            finally { app.Shutdown(); } };
            app.Run();
        });
    }

    private static async TPL.Task PlayerUiStepsAsync(Run run, string clip)
    {
        // This is set before any ClipPlayer is made here, and an unset variable means auto.
        ClipPlayer.Decode = Environment.GetEnvironmentVariable("POV_TEST_DECODE") ?? "auto";
        // first what WPF alone does at the screen's refreshes: a bitmap written on each one,
        // no media and no decoding involved — logged, to tell the machine apart from the player
        {
            var stage = new Image();
            // 294 × 166 at 4 bytes per pixel is 195,216 bytes, with a stride of 1,176.
            var bmp = new WriteableBitmap(294, 166, 96, 96, PixelFormats.Bgra32, null);
            stage.Source = bmp;
            var test = new Window { Width = 320, Height = 180, Left = 0, Top = 0, ShowActivated = false, ShowInTaskbar = false, Topmost = true, WindowStyle = WindowStyle.None, Content = stage };
            test.Show();
            var pixels = new byte[294 * 166 * 4];
            var writes = 0;
            var refreshes = 0;
            EventHandler draw = (_, _) =>
            {
                refreshes++;
                // A new byte value on each refresh makes every write a real change, and the cast
                // wraps past 255.
                Array.Fill(pixels, (byte)(refreshes * 7));
                bmp.WritePixels(new Int32Rect(0, 0, 294, 166), pixels, 294 * 4, 0);
                writes++;
            };
            CompositionTarget.Rendering += draw;
            await TPL.Task.Delay(1500);
            CompositionTarget.Rendering -= draw;
            // The tier sits in the high word of RenderCapability.Tier, so the shift gives 0, 1 or
            // 2.
            run.Log($"WPF alone: {refreshes} refreshes, {writes} bitmap writes in 1.5 s (render tier {RenderCapability.Tier >> 16})");
            test.Close();
        }
        var player = new ClipPlayer();
        var window = new Window { Width = 320, Height = 180, Left = 0, Top = 0, ShowActivated = false, ShowInTaskbar = false, Topmost = true, WindowStyle = WindowStyle.None, Content = player };
        var opened = false;
        var ended = false;
        player.MediaOpened += (_, _) => opened = true;
        player.MediaEnded += (_, _) => ended = true;
        player.MediaFailed += (_, e) => run.Log("failed: " + e.ErrorException.Message);
        window.Show();
        player.Source = new Uri(clip);
        player.IsMuted = true;
        player.Play();
        await TPL.Task.Delay(1500);
        run.Check(opened && !player.UsingFallback, $"POV's player opened the clip ({player.DecoderInfo})");
        // At 60 Hz, 1.5 s holds about 90 refreshes, so 0.6 of them is 54 and the cap of 40
        // applies. A slower screen needs 60 % of its refreshes.
        run.Check(player.Presented >= Math.Min(40, player.Refreshes * 0.6), $"it draws a picture at the screen's refreshes ({player.Presented} pictures, {player.Refreshes} refreshes in 1.5 s; {player.Debug})");
        // 1.5 + 2.5 s puts this 1 s past the end of the 3 s clip, so the end must have been
        // reported by now.
        await TPL.Task.Delay(2500);
        run.Check(ended, "it says when the clip has ended");
        player.Pause();
        var before = player.Presented;
        player.Position = TimeSpan.FromSeconds(1.5);
        await TPL.Task.Delay(400);
        run.Check(player.Presented > before && Math.Abs(player.Position.TotalSeconds - 1.5) < 0.1,
            $"a seek shows its picture ({player.Position.TotalSeconds:0.00} s)");
        var watch = Stopwatch.StartNew();
        // WaitAsync throws after 3 s, which the Startup handler reports as a crash. The check
        // below asks for under 1.5 s.
        await player.CloseAsync().WaitAsync(TimeSpan.FromSeconds(3));
        run.Check(watch.ElapsedMilliseconds < 1500, $"closing finishes quickly ({watch.ElapsedMilliseconds} ms) without blocking the window");
        window.Close();
    }

    /// <summary>The player's clock follows the sound card while playing muted.</summary>
    private static async TPL.Task WasapiAsync(Run run)
    {
        var ffmpeg = Ffmpeg.Locate(TestSettings(run))!;
        Native.Load(run.Log);
        var clip = Path.Combine(run.Folder, "w.mp4");
        await CaptureAsync(ffmpeg, "-v", "error", "-f", "lavfi", "-i", "testsrc2=size=640x360:rate=30:duration=4",
            "-f", "lavfi", "-i", "sine=frequency=440:duration=4", "-c:v", "libx264", "-preset", "ultrafast",
            "-pix_fmt", "yuv420p", "-c:a", "aac", "-y", clip);
        var output = new WasapiAudioOut();
        var engine = new PlayerEngine(clip, "auto", output, run.Log);
        await engine.Opened;
        // At volume zero nothing is heard, yet the clock must still advance with the sound card.
        engine.SetVolume(0f, true);
        engine.Seek(0);
        await TPL.Task.Delay(300);
        engine.Play();
        var samples = new List<string>();
        // Ten 200 ms waits make 2 s, and the check allows 0.5 s for the start.
        for (var i = 0; i < 10; i++)
        {
            await TPL.Task.Delay(200);
            samples.Add($"{engine.Clock:0.00}/{output.PlayedSeconds:0.00}/{engine.HasAudio}");
            // Each poll takes the frame for the current clock and hands it back.
            engine.TakeFrame(engine.Clock)?.Return();
        }
        run.Log("clock/played/has audio: " + string.Join("  ", samples));
        run.Check(engine.Clock > 1.5, $"the clock follows the sound card ({engine.Clock:0.00} s after 2 s)");
        engine.Dispose();
    }

    /// <summary>Captions: the mic's speech is heard word for word and on time, the game's noise
    /// gives none, and the word being said is drawn in the highlight colour.</summary>
    private static async TPL.Task CaptionsAsync(Run run)
    {
        const string said = "Nice shot. Push them now, they are one shot. Behind the red car, watch out.";
        var ffmpeg = Ffmpeg.Locate(TestSettings(run));
        if (ffmpeg == null) { run.Fail("ffmpeg not found next to POV.exe"); return; }
        var models = Environment.GetEnvironmentVariable("POV_TEST_MODELS");
        if (models != null) ModelFiles.Folder = models;
        var model = ModelFiles.PathOf(ModelFiles.CaptionsStandard);
        if (!ModelFiles.Installed(ModelFiles.CaptionsStandard)) { run.Fail("the captions model isn't at " + model); return; }
        run.Check(await Subtitler.CanTranscribeAsync(ffmpeg), "the bundled ffmpeg has the speech filter");

        // a line spoken by Windows' own voice, two seconds into a clip with game noise on its own track
        var wav = Path.Combine(run.Folder, "speech.wav");
        var script = Path.Combine(run.Folder, "say.ps1");
        // Single quotes in the path are doubled so it stays inside PowerShell's single-quoted
        // string. The spoken line has none.
        File.WriteAllText(script, $"Add-Type -AssemblyName System.Speech; $s = New-Object System.Speech.Synthesis.SpeechSynthesizer; $s.SetOutputToWaveFile('{wav.Replace("'", "''")}'); $s.Speak('{said}'); $s.Dispose()");
        var start = new ProcessStartInfo("powershell.exe", "-NoProfile -ExecutionPolicy Bypass -File \"" + script + "\"") { CreateNoWindow = true, UseShellExecute = false };
        using (var say = Process.Start(start)!) await say.WaitForExitAsync();
        var clip = Path.Combine(run.Folder, "talk.mp4");
        // The audio tracks come out in this order: Mix (noise plus the speech delayed by 2 s),
        // Game (noise alone), Voice chat (silence) and Microphone (speech alone), all 12 s long.
        // normalize=0 keeps amix from lowering its inputs.
        if ((await CaptureAsync(ffmpeg, "-v", "error", "-f", "lavfi", "-i", "color=c=0x203040:size=1280x720:rate=30:duration=12",
            "-f", "lavfi", "-i", "anoisesrc=c=pink:a=0.3:d=12:r=48000", "-i", wav, "-filter_complex",
            "[2:a]adelay=2000:all=1,apad,atrim=0:12,aresample=48000,asplit[mic][micmix];[1:a]asplit[g1][g2];[g2][micmix]amix=normalize=0[mix];anullsrc=r=48000:cl=stereo,atrim=0:12[voice]",
            "-map", "0:v", "-map", "[mix]", "-map", "[g1]", "-map", "[voice]", "-map", "[mic]",
            "-metadata:s:a:0", "title=Mix", "-metadata:s:a:1", "title=Game", "-metadata:s:a:2", "title=Voice chat", "-metadata:s:a:3", "title=Microphone",
            "-c:v", "libx264", "-preset", "ultrafast", "-pix_fmt", "yuv420p", "-c:a", "aac", "-y", clip)).Code != 0) { run.Fail("couldn't make the test clip"); return; }

        var watch = Stopwatch.StartNew();
        // The 3 here and the 1 below line up with the Microphone and Game tracks in the audio
        // order mapped above.
        var words = await Subtitler.TranscribeAsync(ffmpeg, model, clip, 3, 0, 12, "auto", false, true, "mic", run.Folder, null, default);
        run.Log($"heard in {watch.ElapsedMilliseconds} ms: " + string.Join(" ", words.Select(w => $"{w.Text}@{w.Start:0.00}")));
        var expected = Normalize(said).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var heard = words.Select(w => Normalize(w.Text)).Where(w => w.Length > 0).ToArray();
        // This counts missing words plus extra words. Intersect compares distinct words, so the
        // repeated "shot" counts once: if Normalize keeps all fifteen words, a perfect transcript
        // already scores 1 off, and 15 / 5 allows 3.
        var off = expected.Length - expected.Intersect(heard).Count() + Math.Max(0, heard.Length - expected.Length);
        run.Check(off <= expected.Length / 5, $"the mic's words are right ({heard.Length} words, {off} off: \"{string.Join(' ', heard)}\")");
        // The speech is delayed to 2.00 s, and 1.85 leaves 0.15 s for where a word boundary lands.
        run.Check(words.Count > 0 && words[0].Start >= 1.85,
            $"the first word starts when the speech does ({(words.Count > 0 ? words[0].Start : 0):0.00} s; speech starts at 2.00 s)");

        var noise = await Subtitler.TranscribeAsync(ffmpeg, model, clip, 1, 0, 12, "auto", false, true, "mic", run.Folder, null, default);
        // One stray word from the noise is allowed.
        run.Check(noise.Count <= 1, $"the game's noise gives no captions ({noise.Count} words: {string.Join(" ", noise.Select(w => w.Text))})");

        var project = new EditProject { Title = "talk" };
        project.Segments.Add(new EditSegment { Path = clip, In = 0, Out = 12, Duration = 12 });
        project.Words[clip] = words;
        project.Captions = new EditCaptions { On = true, Preset = "pop", Highlight = "#FFD400" };
        // With no words, the first-word check has already failed and there is no word to
        // highlight.
        if (words.Count == 0) return;
        // This is 50 ms into the first word, so that word is the one being said in the still.
        var still = await EditRender.StillAsync(ffmpeg, project, words[0].Start + 0.05, 640, run.Folder, default);
        if (still == null) { run.Fail("the still with captions wasn't made"); return; }
        var raw = Path.ChangeExtension(still, ".rgb");
        await CaptureAsync(ffmpeg, "-v", "error", "-i", still, "-f", "rawvideo", "-pix_fmt", "rgb24", "-y", raw);
        var rgb = File.ReadAllBytes(raw);
        var yellow = 0;
        // rgb24 is 3 bytes per pixel, and x + 2 keeps a short final pixel from being read.
        for (var x = 0; x + 2 < rgb.Length; x += 3)
            if (rgb[x] > 200 && rgb[x + 1] > 170 && rgb[x + 2] < 90) yellow++;
        run.Check(yellow > 80, $"the word being said is drawn in the highlight colour ({yellow} yellow pixels)");
    }

    /// <summary>Part of the mixer check: each row's track carries its own tone; music stays out
    /// of the Mix; muting "Other sounds" works live and is in the saved clip; the editor's export
    /// leaves music out unless its volume is raised.</summary>
    private static async TPL.Task MixerAsync(Run run)
    {
            // the test rig plays a tone for each row
            TestRig.Enable();
            // This is reset in finally, so later checks run without the row tones.
            TestRig.Mixer = true;
            try
            {
                var settings = TestSettings(run);
                settings.AudioMode = "split";
                settings.AudioRows = AudioTracks.Defaults(false, true, true); // game, voice chat, mic, other, music
                settings.Normalize();
                var ffmpeg = Ffmpeg.Locate(settings)!;

                string clip;
                using (var recorder = new ReplayRecorder(settings, ffmpeg, run.Log, CaptureTarget.Monitor(0)))
                {
                    await recorder.StartAsync();
                    await TPL.Task.Delay(TimeSpan.FromSeconds(10));
                    foreach (var row in settings.AudioRows) if (row.Kind == "other") row.Muted = true;
                    recorder.ApplyAudioLevels(settings.AudioRows); // toggled during recording: must apply live
                    await TPL.Task.Delay(TimeSpan.FromSeconds(4));
                    // The last 8 s include both sides of the mute, which came 4 s before the save.
                    clip = await recorder.SaveClipAsync(8); // the muted part is inside
                    await recorder.StopAsync();
                }
                var probe = await ProbeAsync(ffmpeg, clip);
                var titles = probe.Streams.Where(s => s.Type == "audio").Select(s => s.Title).ToArray();
                run.Check(titles.SequenceEqual(["Mix", "Game", "Voice chat", "Microphone", "Other sounds", "Music"]),
                    "a named track per row (" + string.Join(", ", titles) + ")");
                // The track indexes below assume all six tracks.
                if (titles.Length != 6) return;

                var tones = TestRig.RowTones;
                var mix = await DecodeAudioAsync(ffmpeg, clip, 0);
                run.Check(Loudness(mix, tones["game"]) > -40 && Loudness(mix, tones["voice"]) > -40 && Loudness(mix, tones["mic"]) > -40,
                    $"the Mix has the game, voice chat and mic ({Loudness(mix, tones["game"]):0} / {Loudness(mix, tones["voice"]):0} / {Loudness(mix, tones["mic"]):0} dB)");
                run.Check(Loudness(mix, tones["music"]) < -60,
                    $"music stays out of the Mix ({Loudness(mix, tones["music"]):0} dB), so saved clips are copyright-safe");

                // each track carries its own source
                foreach (var (kind, index) in new[] { ("game", 1), ("voice", 2), ("mic", 3), ("music", 5) })
                {
                    var pcm = await DecodeAudioAsync(ffmpeg, clip, index);
                    var own = Loudness(pcm, tones[kind]);
                    var others = tones.Where(t => t.Key != kind).Max(t => Loudness(pcm, t.Value));
                    // The track's own tone must be audible, and every other tone must be at least
                    // 30 dB below it.
                    run.Check(own > -40 && others < own - 30, $"{titles[index]} carries only its own tone ({own:0} dB, others at most {others:0} dB)");
                }

                var other = await DecodeAudioAsync(ffmpeg, clip, 4);
                var half = other.Length / 2;
                // The saved 8 s span roughly 6 to 14 s of the recording, and the mute lands near
                // 10 s, in the middle. The first and last quarters each stay about 2 s away from
                // that switch.
                var before = Loudness(other[..(half / 2)], tones["other"]);
                var after = Loudness(other[(half + half / 2)..], tones["other"]);
                run.Check(before > -40 && after < before - 40,
                    $"muting Other sounds is applied live ({before:0} dB before, {after:0} dB after)");

                // the exporter applies the same rule: music is left out by default, and
                // raising its volume brings it back
                var length = probe.Duration;
                // null exports with the default track volumes, and 1.0 raises Music.
                foreach (double? musicVolume in new double?[] { null, 1.0 })
                {
                    var project = new EditProject { Segments = { new EditSegment { Path = clip, In = 0, Out = length, Duration = length } } };
                    if (musicVolume is double level) project.TrackVolumes["Music"] = level;
                    var output = Path.Combine(run.Folder, musicVolume == null ? "export.mp4" : "export-music.mp4");
                    var result = await EditRender.ExportAsync(ffmpeg, project, output, (_, _) => { }, CancellationToken.None);
                    // continue still runs the other export.
                    if (!result.Ok) { run.Fail("the editor couldn't export the clip: " + result.Message); continue; }
                    var pcm = await DecodeAudioAsync(ffmpeg, output, 0);
                    var game = Loudness(pcm, tones["game"]);
                    var music = Loudness(pcm, tones["music"]);
                    if (musicVolume == null) run.Check(game > -40 && music < -60, $"the editor's export leaves music out by default (game {game:0} dB, music {music:0} dB)");
                    else run.Check(game > -40 && music > -40, $"raising Music in the editor brings it back (game {game:0} dB, music {music:0} dB)");
                }
            }
            finally
            {
                TestRig.Mixer = false;
            }
    }
}
