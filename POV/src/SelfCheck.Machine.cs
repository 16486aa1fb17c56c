using System.Diagnostics;
using System.IO;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Windows.Media;
using NAudio.Wave;

namespace POV;

/// <summary>Checks only this build can do (a command such as <c>POV.exe --check categories</c> runs them).
/// Every check writes a readable file in its own folder under %TEMP%\POV Test\ with a line per step, so a Check file can be
/// asked for in a request.
/// What it learns about this machine is written into that same folder, and is left there.</summary>
public static partial class SelfCheck
{
    /// <summary>The encoder chain on a machine whose NVENC fails on every upload.</summary>
    static async Task EncodersAsync(Run run)
    {
        TestRig.Enable(null, "auto");
        TestRig.FailOnPurpose("nvenc", "nvencnobf");
        // History is written to this run's folder; the finally block resets it and the forced
        // failures.
        TestRig.HistoryFile = Path.Combine(run.Folder, "hardware.json");
        Encoders.ReloadHistory();
        try
        {
            var settings = TestSettings(run);
            settings.Encoder = "auto";
            settings.Normalize();
            var ffmpeg = Ffmpeg.Locate(settings);
            if (ffmpeg is null) { run.Fail("ffmpeg not found next to POV.exe"); return; }

            var lines = new List<string>();
            var chosen = await Encoders.SelectAsync(ffmpeg, settings, lines.Add);
            run.Check(chosen is not null && chosen.Name != "nvenc" && chosen.Name != "nvencnobf",
                $"an encoder that works was picked ({chosen?.Name} {chosen?.Codec})");

            var nvenc = lines.FindIndex(l => l.StartsWith("encoder nvenc h264 unavailable"));
            var nobf = lines.FindIndex(l => l.StartsWith("encoder nvencnobf h264 unavailable"));
            // nobf > nvenc holds only if both were tried and in that order.
            run.Check(nvenc >= 0 && nobf > nvenc, "NVIDIA was tried first, then without B-frames");

            var history = EncoderHistory.Load(TestRig.HistoryFile!, Encoders.History(ffmpeg).Fingerprint);
            run.Check(history.Suspect.ContainsKey("nvenc h264") && history.Suspect.ContainsKey("nvencnobf h264"),
                "both failures are remembered as failed once");
            run.Check(history.Winner == EncoderHistory.Key(chosen!.Name, chosen.Codec),
                "the winner is remembered (" + history.Winner + ")");

            // The second start knows the NVIDIA failures, and still checks the winner again.
            lines.Clear();
            await Encoders.SelectAsync(ffmpeg, settings, lines.Add);
            // No "(remembered)" line means the winner was tried again rather than taken from
            // history.
            run.Check(!lines.Any(l => l.Contains("(remembered)")), "a winner that isn't the first choice is checked again at the next start");

            // And once an encoder has failed in two runs it isn't tried again at all.
            Encoders.History(ffmpeg).RecordFailure("nvenc", "h264", "another-run");
            var chain = Encoders.Chain(ffmpeg, settings);
            run.Check(!chain.Contains(("nvenc", "h264")) && chain[^1] == ("cpu", "h264"),
                "an encoder that failed in two runs isn't tried again; the processor stays last");
        }
        finally { TestRig.FailOnPurpose(); TestRig.HistoryFile = null; Encoders.ReloadHistory(); }
    }

    /// <summary>A clip carries the sound another program plays but not POV's own: one tone is played from a process of its
    /// own, the other inside POV, and both are checked.</summary>
    static async Task ChimeAsync(Run run)
    {
        var settings = TestSettings(run);
        var ffmpeg = Ffmpeg.Locate(settings);
        if (ffmpeg is null) { run.Fail("ffmpeg not found next to POV.exe"); return; }

        var other = Tone(1000);
        var ours = Tone(2000);

        var (source, record) = await ReplayRecorder.SystemAudioAsync(run.Log);
        run.Check(source.Contains("without POV"), "system audio is recorded without POV's own sounds: " + source);

        var samples = new List<float>();
        var channels = record.WaveFormat.Channels;
        var rate = record.WaveFormat.SampleRate;
        // Only each frame's first channel is kept, so the tail below is one channel at `rate`.
        record.DataAvailable += FirstChannelInto(samples, channels);
        // This loopback hears everything, POV included, so it shows whether the PC played both
        // tones at all.
        var control = AudioPump.SystemLoopback();
        var all = new List<float>();
        control.DataAvailable += FirstChannelOf(control, all);
        control.StartRecording();
        record.StartRecording();

        // One plays from a process of its own, the other plays inside POV, right now; both while both are being recorded.
        var script = Path.Combine(run.Folder, "player.ps1");
        // Doubling each single quote keeps a path that contains one inside the PowerShell
        // single-quoted string.
        File.WriteAllText(script, $"(New-Object Media.SoundPlayer '{other.Replace("'", "''")}').PlaySync()");
        var launcher = Path.Combine(run.Folder, "launcher.ps1");
        // The player is started through Win32_Process Create rather than directly, so its process
        // is created by Windows and is not a child of POV.
        File.WriteAllText(launcher,
            "$s = New-CimInstance -ClassName Win32_ProcessStartup -ClientOnly -Property @{ShowWindow=[uint16]0}\n"
            + $"Invoke-CimMethod -ClassName Win32_Process -MethodName Create -Arguments @{{CommandLine='powershell.exe -NoProfile -ExecutionPolicy Bypass -File \"{script.Replace("'", "''")}\"'; ProcessStartupInformation=$s}} | Out-Null\n");
        // No window: powershell opens one for a moment when Windows starts a program, and this test records every window on the screen.
        var player = Process.Start(new ProcessStartInfo("powershell.exe",
            $"-NoProfile -ExecutionPolicy Bypass -File \"{launcher}\"") { CreateNoWindow = true, UseShellExecute = false });
        // The other program's tone starts whenever powershell is ready, and POV's tone waits until
        // then so that both overlap in the tail.
        await Task.Delay(5000); // past powershell starting up
        // Play returns at once, so the tone sounds inside POV's own process while recording goes
        // on.
        new System.Media.SoundPlayer(ours).Play();
        await Task.Delay(2500);
        record.StopRecording();
        control.StopRecording();
        player.WaitForExit(5000);

        float[] mixed;
        lock (all) mixed = all.ToArray();
        var mixRate = control.WaveFormat.SampleRate;
        // Only the last mixRate * 2 values are kept, the end where both tones should be playing; a
        // shorter capture is used whole.
        var mixTail = mixed.AsSpan(Math.Max(0, mixed.Length - mixRate * 2)).ToArray();
        var otherInMix = Db(Goertzel(mixTail, mixRate, 1000));
        var oursInMix = Db(Goertzel(mixTail, mixRate, 2000));
        run.Log($"whole mix: other program {otherInMix:0} dB, POV {oursInMix:0} dB");
        // If either tone is missing from the whole mix, the later checks would say nothing about
        // leaving POV out, so the run stops here.
        if (otherInMix < -50 || oursInMix < -50)
        {
            run.Fail($"the PC didn't play both test tones (whole mix heard {otherInMix:0} / {oursInMix:0} dB): is the sound muted or no output device?");
            return;
        }

        float[] mono;
        lock (samples) mono = samples.ToArray();
        run.Log($"captured {mono.Length} samples at {rate} Hz");
        // The count is clamped to what was captured, so an empty capture gives an empty tail
        // instead of a negative start.
        var count = Math.Min(mono.Length, rate * 2);
        var from = mono.Length - count;
        // DefaultIfEmpty keeps Max from throwing when nothing was captured.
        run.Log($"loudest sample {mono.Select(Math.Abs).DefaultIfEmpty(0).Max():0.000}");
        var tail = mono.AsSpan(from, Math.Max(0, count)).ToArray();
        var heard = Db(Goertzel(tail, rate, 1000));
        var own = Db(Goertzel(tail, rate, 2000));

        run.Check(heard > -50, $"another program's sound is recorded ({heard:0} dB)");
        // This is relative to the heard tone, not an absolute level: POV's tone must be at least
        // 30 dB quieter.
        run.Check(own < heard - 30, $"POV's own sound is not ({own:0} dB)");
    }

    /// <summary>The pop-ups that sit on a game are windows POV shows itself, so they have to be opted out of the capture the
    /// same way the session toolbar is: this window is one the capture can see (it's on the screen), and must not be in
    /// the grab once it has been opted out.</summary>
    static Task PopupAsync(Run run)
    {
        var ffmpeg = Ffmpeg.Locate(TestSettings(run));
        if (ffmpeg is null) { run.Fail("ffmpeg not found next to POV.exe"); return Task.CompletedTask; }

        return OnSta(run, () =>
        {
            // The unhidden pass goes first; it proves the grab can see such a window at all, which
            // gives the hidden pass its meaning.
            foreach (var hidden in new[] { false, true })
            {
                var window = new Window { WindowStyle = WindowStyle.None, AllowsTransparency = true, Topmost = true,
                    ShowActivated = false, ShowInTaskbar = false, Width = 160, Height = 160, Left = 40, Top = 40,
                    Background = new SolidColorBrush(Color.FromRgb(255, 0, 255)) };
                nint hwnd = 0;
                // Opting out happens as soon as the handle exists and before the window is shown,
                // so no frame with it visible reaches the screen.
                window.SourceInitialized += (_, _) =>
                {
                    hwnd = new System.Windows.Interop.WindowInteropHelper(window).Handle;
                    if (hidden) run.Check(CaptureShy.HideFromCapture(hwnd), "Windows accepts \"leave this out of captures\"");
                };
                window.Show();
                Pump(500); // let it draw and reach the screen
                // The grab is a 4x4 block around the window's centre in screen pixels, well inside
                // the 160x160 window.
                GetWindowRect(hwnd, out var rect);
                var cx = (rect.Left + rect.Right) / 2;
                var cy = (rect.Top + rect.Bottom) / 2;

                var (code, grabbed) = CaptureAsync(ffmpeg, "-v", "error", "-f", "gdigrab", "-offset_x", (cx - 2).ToString(),
                    "-offset_y", (cy - 2).ToString(), "-video_size", "4x4", "-i", "desktop", "-frames:v", "1",
                    "-f", "rawvideo", "-pix_fmt", "rgb24", "-").GetAwaiter().GetResult();
                // The window is closed before the result is judged, so an early return doesn't
                // leave it on screen.
                window.Close();
                Pump(100);

                var saw = code == 0 && grabbed.Length >= 3 && grabbed[0] > 230 && grabbed[1] < 30 && grabbed[2] > 230;
                // A failed or empty grab must not count as "left out", or the hidden pass would
                // succeed on it.
                if (code != 0 || grabbed.Length < 3)
                { run.Fail("couldn't grab the screen (is the PC locked?)"); return; }
                if (!hidden) run.Check(saw, "the screen grab sees an ordinary pop-up (so the next check means something)");
                else run.Check(!saw, $"POV's pop-up is left out of the screen grab (saw {grabbed[0]},{grabbed[1]},{grabbed[2]})");
            }
        });
    }

    /// <summary>Lets Windows run the messages that draw the window for <paramref name="ms"/> milliseconds.</summary>
    static void Pump(int ms)
    {
        var frame = new DispatcherFrame();
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(ms) };
        // Stopping the timer on its first tick makes sure the frame is ended only once.
        timer.Tick += (_, _) => { timer.Stop(); frame.Continue = false; };
        timer.Start();
        Dispatcher.PushFrame(frame);
    }

    static async Task RecordAsync(Run run)
    {
        TestRig.Enable();
        var settings = TestSettings(run);
        settings.Normalize();
        var ffmpeg = Ffmpeg.Locate(settings);
        if (ffmpeg is null) { run.Fail("ffmpeg not found next to POV.exe"); return; }

        string clip;
        string trimmed;
        using (var recorder = new ReplayRecorder(settings, ffmpeg, run.Log, CaptureTarget.Monitor(0))) // the test picture, and whatever the PC plays
        {
            // A save before StartAsync has to throw ClipNotSavedException; if it returns, that is
            // a failure.
            try { await recorder.SaveClipAsync(8, null); run.Fail("a save before anything was recorded should say recording just started"); }
            catch (ClipNotSavedException e) { run.Check(e.Reason == NotSaved.JustStarted, $"a save before recording says why ({e.Reason})"); }

            await recorder.StartAsync();
            run.Check(recorder.IsRunning, "recorder started with the test picture and tones");
            // 14 s covers the 8 s clip and the 11 s save with 3 s cut from its end.
            await Task.Delay(TimeSpan.FromSeconds(14));   // a start plus enough to reach past 10 s
            clip = await recorder.SaveClipAsync(8, null);
            // A save with its end cut, recorded before the end of the buffer.
            trimmed = await recorder.SaveClipAsync(11, null, 3);
            await recorder.StopAsync();
        }
        run.Check(File.Exists(clip), "clip saved through the normal save path");
        if (!File.Exists(clip)) return;

        run.Check(Directory.GetFiles(Path.Combine(run.Folder, "Clips"), "buffer*", SearchOption.AllDirectories).Length == 0,
            "the snapshot files are removed once joined");

        var probe = await ProbeAsync(ffmpeg, clip);
        var shorter = await ProbeAsync(ffmpeg, trimmed);
        run.Check(Math.Abs(shorter.Duration - probe.Duration) <= 2.5 && shorter.Duration >= 7.0,
            $"a save with its end cut is the right length ({shorter.Duration:0.0} s vs {probe.Duration:0.0} s)");
        var video = probe.Streams.Where(s => s.Type == "video").ToList();
        var audio = probe.Streams.Where(s => s.Type == "audio").ToList();
        run.Check(video.Count == 1 && video[0].Codec == "h264",
            "one H.264 video stream (found " + string.Join(", ", video.Select(v => v.Codec)) + ")");
        run.Check(probe.Duration >= 7.5 && probe.Duration <= 13.0, $"clip is about 8-12 s long (found {probe.Duration:0.0} s)");
        // At least 25 frames for each second, e.g. a 10 s clip needs 250 frames.
        run.Check(video.Count == 1 && video[0].Frames >= probe.Duration * 25, $"video has frames throughout ({(video.Count == 1 ? video[0].Frames : 0)} frames)");

        var titles = audio.Select(a => a.Title).ToArray();
        run.Check(titles.SequenceEqual(["Mix", "Desktop audio", "Voice chat", "Microphone"]),
            "four named audio tracks (found " + string.Join(", ", titles) + ")");

        // Each track carries exactly its own tone: Mix mirrors all of them, each source stays its own.
        if (audio.Count == 4)
        {
            for (var track = 0; track < 4; track++)
            {
                var pcm = await DecodeAudioAsync(ffmpeg, clip, track);
                // The rate passed in must match the 8000 Hz that DecodeAudioAsync resamples to; a
                // tone has to be under 4000 Hz to be measured.
                var power = TestRig.TrackTones.Select(f => Goertzel(pcm, 8000, f)).ToArray();
                var heard = string.Join(" / ", TestRig.TrackTones.Select((f, i) => $"{f:0} Hz {Db(power[i]):0} dB"));
                if (track == 0)
                    run.Check(power.All(p => Db(p) > -40), "Mix carries all three tones (" + heard + ")");
                else
                {
                    var own = track - 1;
                    var mine = Db(power[own]) > -40;
                    // Every other tone must be at least 30 dB below this track's own tone.
                    var others = power.Where((_, i) => i != own).All(p => Db(p) < Db(power[own]) - 30);
                    run.Check(mine && others, $"{titles[track]} carries only its own {TestRig.TrackTones[own]:0} Hz tone ({heard})");
                }
            }
        }
    }

    static async Task<float[]> DecodeAudioAsync(string ffmpeg, string file, int track)
    {
        var (_, pcm) = await CaptureAsync(ffmpeg, "-v", "error", "-i", file, "-map", $"0:a:{track}", "-ac", "1", "-ar", "8000", "-f", "f32le", "-");
        // The bytes are reinterpreted as floats; a trailing partial float is dropped.
        return System.Runtime.InteropServices.MemoryMarshal.Cast<byte, float>(pcm).ToArray();
    }

    /// <summary>Each page with a theme's background image and without one.</summary>
    static async Task ThemedPagesAsync(Run run)
    {
        var settings = TestSettings(run);
        await OnSta(run, () =>
        {
            // Closing each page's window must not end the application halfway through the loop.
            var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            app.ThemeMode = ThemeMode.Dark;
            app.Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri("pack://application:,,,/POV;component/Theme.xaml") });
            // The pages are built once the application is running, so each await returns to its
            // dispatcher; Shutdown in finally lets Run return.
            app.Startup += async (_, _) =>
            {
                try
                {
                    // The page behind the window: red in the corner a theme would paint, so a page that showed it
                    // would look different from one that had no theme at all.
                    var red = new WriteableBitmap(64, 36, 96, 96, PixelFormats.Bgr32, null);
                    // The stride is 64 pixels * 4 bytes = 256; 0xFF0000 in Bgr32 is pure red.
                    red.WritePixels(new Int32Rect(0, 0, 64, 36), Enumerable.Repeat(0xFF0000, 64 * 36).ToArray(), 256, 0);
                    red.Freeze();
                    var background = typeof(Themes).GetProperty("Background")!;
                    var pages = new (string Name, Func<FrameworkElement> Page)[]
                    {
                        ("Home", () => new HomePage([], _ => { }, _ => { })),
                        ("Albums", () => new AlbumsPage([], _ => { }, _ => { })),
                        ("Games", () => new GamesPage([], _ => { })),
                        ("Friends", () => new FriendsPage(() => settings, () => { }, _ => { })),
                        ("Live", () => new LivePage(() => settings, () => { }, _ => { })),
                    };
                    foreach (var withTheme in new[] { true, false })
                    {
                        // The static property is set before the pages are made, so each page reads
                        // the value for that pass.
                        background.SetValue(null, withTheme ? red : null);
                        foreach (var (name, makePage) in pages)
                        {
                            var page = makePage();
                            // Placed far off screen, the window still lays out and renders but
                            // isn't seen.
                            var window = new Window { Width = 1200, Height = 800, Left = -4000, Top = 0, ShowActivated = false,
                                ShowInTaskbar = false, WindowStyle = WindowStyle.None, Content = page };
                            window.Show();
                            await Task.Delay(400);   // let the page build its grid and load the picture
                            var bitmap = new RenderTargetBitmap((int)page.ActualWidth, (int)page.ActualHeight, 96, 96, PixelFormats.Pbgra32);
                            bitmap.Render(page);
                            var pixel = new byte[4];
                            // Pbgra32 gives B, G, R, A; the pixel is 8 in from the bottom-right
                            // corner, where the theme image shows.
                            bitmap.CopyPixels(new Int32Rect((int)page.ActualWidth - 8, (int)page.ActualHeight - 8, 1, 1), pixel, 4, 0);
                            var redAtCorner = pixel[2] > 40 && pixel[2] > pixel[1] * 2 && pixel[2] > pixel[0] * 2;
                            // With a theme, red must be both present and below 200, i.e. darkened
                            // from the 255 written.
                            run.Check(withTheme ? redAtCorner && pixel[2] < 200 : !redAtCorner,
                                $"{name} {(withTheme ? "shows the theme's image, darkened" : "has the plain background without a theme")} (B{pixel[0]} G{pixel[1]} R{pixel[2]})");
                            if (withTheme && name == "Albums") SavePng(bitmap, Path.Combine(run.Folder, "albums-themed.png"));
                            window.Close();
                        }
                    }
                    // Cleared so later checks see no theme image.
                    background.SetValue(null, null);
                }
                catch (Exception e) { run.Fail("crashed: " + e); }
                finally { app.Shutdown(); }
            };
            app.Run();
        });
    }

    static void SavePng(BitmapSource bitmap, string path)
    {
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var file = File.Create(path);
        encoder.Save(file);
    }

    /// <summary>A window runs on its own thread, so the check starts one and gets back when it is done.</summary>
    static Task OnSta(Run run, Action body)
    {
        var done = new TaskCompletionSource();
        // The task is always completed in finally, so the caller's await ends even when the body
        // throws.
        var thread = new Thread(() => { try { body(); } catch (Exception e) { run.Fail("crashed: " + e.GetType().Name + ": " + e.Message); } finally { done.SetResult(); } });
        // WPF windows need an STA thread, and this has to be set before Start.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return done.Task;
    }
}
