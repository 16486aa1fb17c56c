using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace POV;

/// <summary>
/// Runs POV's recording paths end to end from the command line (--selftest), reports each
/// check as it goes, and exits with 0 when every scenario passed.
/// </summary>
public static partial class SelfCheck
{
    public static bool Requested(string[] args)
        => args.Any(a => a.Equals("--selftest", StringComparison.OrdinalIgnoreCase));

    public static int Main(string[] args)
    {
        // The app is a Windows-subsystem exe: attach the console the parent gave us, so the
        // report goes to whoever launched us instead of into a window that isn't there.
        if (!Console.IsOutputRedirected)
            AttachConsole(-1);

        var argList = args.ToList();
        var command = argList.FindIndex(a => a.Equals("--selftest", StringComparison.OrdinalIgnoreCase));
        // The scenario is the word after --selftest unless that word is another option;
        // "--selftest --out r.txt" lists the scenarios.
        var scenario = command >= 0 && command + 1 < argList.Count && !argList[command + 1].StartsWith("--")
            ? argList[command + 1] : "list";
        var reportPath = Option(argList, "--out");
        var keep = argList.Contains("--keep", StringComparer.OrdinalIgnoreCase);
        var report = new StringBuilder();
        // Every line goes both to the console and to the report, so the file matches what was
        // printed.
        void Line(string line)
        {
            report.AppendLine(line);
            Console.WriteLine(line);
        }

        int exitCode;
        if (scenario.Equals("list", StringComparison.OrdinalIgnoreCase))
        {
            Line("Scenarios: " + string.Join(", ", Scenarios.Keys) + ", all");
            foreach (var (name, (description, _)) in Scenarios)
                Line("  " + name + ": " + description);
            exitCode = 0;
        }
        else
        {
            // "all" leaves out the scenarios in OnlyWhenNamed; those run only when named on their
            // own.
            var names = scenario.Equals("all", StringComparison.OrdinalIgnoreCase)
                ? Scenarios.Keys.Where(k => !OnlyWhenNamed.Contains(k)).ToList()
                : new List<string> { scenario };
            var failed = 0;
            foreach (var name in names)
            {
                // An unknown name counts as one failed scenario and the rest still run.
                if (!Scenarios.TryGetValue(name, out var scenarioEntry))
                {
                    Line("FAIL " + name + ": no such scenario (try --selftest list)");
                    failed++;
                    continue;
                }
                var run = new Run(name, Line, keep);
                // GetResult rethrows the scenario's own exception rather than an
                // AggregateException, so the report names the real error; Finish runs even after a
                // crash.
                try { scenarioEntry.Item2(run).GetAwaiter().GetResult(); }
                catch (Exception e) { run.Fail("crashed: " + e.GetType().Name + ": " + e.Message); }
                finally { run.Finish(); }
                // A scenario fails if any of its checks failed.
                if (run.Failures > 0) failed++;
            }
            Line(failed == 0 ? $"ALL PASSED ({names.Count} scenario{(names.Count == 1 ? "" : "s")})" : $"{failed} of {names.Count} scenario(s) FAILED");
            // Listing always exits 0; a run exits 1 if even one scenario failed.
            exitCode = failed == 0 ? 0 : 1;
        }
        if (reportPath is not null)
        {
            // A report that can't be written is skipped and does not change the exit code.
            try { File.WriteAllText(reportPath, report.ToString()); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
        return exitCode;
    }

    [DllImport("kernel32.dll")]
    private static extern bool AttachConsole(int processId);

    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(nint hwnd, out RECT rect);

    [DllImport("user32.dll")]
    private static extern bool OpenClipboard(nint owner);

    [DllImport("user32.dll")]
    private static extern bool CloseClipboard();

    private static string? Option(List<string> args, string name)
    {
        var index = args.FindIndex(a => a.Equals(name, StringComparison.OrdinalIgnoreCase));
        // A name given as the last argument has no value and yields null; whatever follows the
        // name is returned, even another option.
        return index >= 0 && index + 1 < args.Count ? args[index + 1] : null;
    }

    // The scenarios exercise the same class a real recording is made with, with the same
    // settings; only what they record from and how long it is are fixed.
    private static Settings TestSettings(Run run) => new()
    {
        ClipsFolder = Path.Combine(run.Folder, "clips"),
        Resolution = "720p",
        Fps = 30,
        BitrateMbps = 4,
        PerformanceMode = false,
        Codec = "h264",
        Encoder = "cpu",
        BufferSeconds = 12,
        InMemoryBuffer = true,
        AudioMode = "split",
        CaptureSystemAudio = true,
        CaptureMicrophone = true,
        SeparateAudioTracks = true,
        WatermarkEnabled = false,
        RecordingMode = "manual",
    };

    // Copying to the clipboard: a clipboard held briefly by someone else is waited out, one
    // held long is reported, and a screenshot pastes as a file and as a picture.
    // The clipboard belongs to apartment threads, so this runs on its own STA thread and
    // puts back the text it found.
    private static Task ClipboardAsync(Run run)
    {
        var done = new TaskCompletionSource();
        var thread = new Thread(() =>
        {
            string? previous = null;
            try
            {
                previous = System.Windows.Clipboard.ContainsText() ? System.Windows.Clipboard.GetText() : null;
                // One that empties before we finish takes a few tries; one that outlasts them
                // is reported, not waited on.
                var busy = HoldAsync(150);
                var stopwatch = Stopwatch.StartNew();
                var first = FileShareOut.CopyText("POV clipboard check");
                // The 100 ms lower bound shows the copy waited for the 150 ms hold rather than
                // getting through at once.
                run.Check(first && stopwatch.ElapsedMilliseconds >= 100, $"a 150 ms hold is waited out (copied={first}, {stopwatch.ElapsedMilliseconds} ms)");
                // The first hold must end before the second starts, or the two would overlap.
                busy.Wait();
                var stuck = HoldAsync(2000);
                stopwatch.Restart();
                var second = FileShareOut.CopyText("POV clipboard check");
                // The copy must fail, and must return before 2500 ms, leaving leeway over the 2000
                // ms hold.
                run.Check(!second && stopwatch.ElapsedMilliseconds < 2500,
                    $"a long hold is reported, not waited on forever (copied={second}, {stopwatch.ElapsedMilliseconds} ms)");
                // Waits for the long hold to end so the screenshot copy and the restore in finally
                // find the clipboard free.
                stuck.Wait();
                // A screenshot: the clipboard holds the file and its picture.
                var shot = Path.Combine(run.Folder, "shot.png");
                // The using closes the PNG before it is copied, so the file is complete on disk.
                using (var stream = File.Create(shot))
                {
                    // 4 x 4 pixels at 4 bytes each: the stride is 16 bytes and the buffer 16 x 4 =
                    // 64 bytes.
                    var image = System.Windows.Media.Imaging.BitmapSource.Create(
                        4, 4, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null, new byte[64], 16);
                    new System.Windows.Media.Imaging.PngBitmapEncoder
                    {
                        Frames = { System.Windows.Media.Imaging.BitmapFrame.Create(image) },
                    }.Save(stream);
                }
                var copied = FileShareOut.CopyFile(shot);
                run.Check(copied && System.Windows.Clipboard.ContainsFileDropList() && System.Windows.Clipboard.ContainsImage(),
                    "a screenshot pastes as a file and as a picture");
            }
            catch (Exception e) { run.Fail("crashed: " + e.Message); }
            finally
            {
                // An empty clipboard is better than a PNG of our own where the user's
                // screenshot was.
                if (previous is not null) FileShareOut.CopyText(previous); else FileShareOut.CopyText(" ");
                // Completed in finally, so the awaiting task ends even when the thread failed;
                // failures reach the report through run.Fail, not the task.
                done.SetResult();
            }
        });
        // The apartment must be set before Start; a started thread can't change it.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return done.Task;
    }

    /// <summary>
    /// The second POV the crash scenario starts: it records into the folder it is given, says
    /// when it is recording, and waits to be killed; what it leaves behind is the journal and
    /// the chunks it had written, which is the crash.
    /// </summary>
    private static async Task CrashChildAsync(Run run)
    {
        // The crash scenario starts this process with POV_CRASH_FOLDER naming the folder to
        // record into; without it this is a scenario in its own right.
        var folder = Environment.GetEnvironmentVariable("POV_CRASH_FOLDER");
        // Without the folder this child has nothing to record into, so it fails rather than
        // recording somewhere else.
        if (folder is null) { run.Fail("POV_CRASH_FOLDER isn't set (run the crash scenario instead)"); return; }
        TestRig.Enable();
        TestRig.ReplayFolder = folder;
        var settings = TestSettings(run);
        settings.Normalize();
        var recorder = new ReplayRecorder(settings, Ffmpeg.Locate(settings), run.Log, CaptureTarget.Monitor(0));
        await recorder.StartAsync();
        await Task.Delay(TimeSpan.FromSeconds(14));
        // The parent polls for this file, so it is written only after 14 s of recording, enough
        // for the 12 s buffer to have chunks on disk.
        File.WriteAllText(Path.Combine(folder, "recording.txt"), "ready");
        // Keeps the process alive to be killed; if nobody kills it, it ends on its own after two
        // minutes.
        await Task.Delay(TimeSpan.FromMinutes(2));  // until the parent kills it
    }

    /// <summary>
    /// A second POV is killed while recording, and what it left behind is turned back into a
    /// video: the journal asks for it, the rebuild plays with its tracks named, a damaged chunk
    /// costs nothing else, and it is offered only once.
    /// </summary>
    private static async Task CrashAsync(Run run)
    {
        TestRig.Enable();
        var settings = TestSettings(run);
        var ffmpeg = Ffmpeg.Locate(settings);
        var folder = Path.Combine(run.Folder, "replay");
        Directory.CreateDirectory(folder);
        var startInfo = new ProcessStartInfo(Environment.ProcessPath!, "--selftest crashchild")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = true,
        };
        // The child learns its folder from this variable, the only thing it shares with this
        // process besides the folder.
        startInfo.Environment["POV_CRASH_FOLDER"] = folder;
        using (var child = Process.Start(startInfo)!)
        {
            child.OutputDataReceived += (_, _) => { }; // so the pipe can't fill and block it
            child.BeginOutputReadLine();
            var ready = Path.Combine(folder, "recording.txt");
            var stopwatch = Stopwatch.StartNew();
            // Polls every 200 ms for up to 60 s, and stops early if the child has already exited.
            while (!File.Exists(ready) && !child.HasExited && stopwatch.Elapsed < TimeSpan.FromSeconds(60))
                await Task.Delay(200);
            if (!File.Exists(ready))
            {
                run.Fail("the second POV didn't start recording");
                // Kill throws InvalidOperationException when the child has already exited; that
                // case is already a failure.
                try { child.Kill(true); } catch (InvalidOperationException) { }
                return;
            }
            // Kill(true) ends the whole process tree at once, so nothing shuts down in order and
            // the journal is left as a crash leaves it.
            child.Kill(true);
            // Waits up to 10 s for the kill to finish before the journal and chunks are read.
            child.WaitForExit(10000);
        }
        var journal = Path.Combine(folder, "buffer.povjournal");
        run.Check(ReplayJournal.IsDirty(journal), "after the crash the journal says there's a replay to recover");
        var output = Path.Combine(run.Folder, "recovered");
        var first = await ReplayRecovery.RecoverAsync(ffmpeg, journal, output,
            TimeSpan.FromMinutes(5), run.Log, false);
        run.Check(first.File is not null && first.Bad == 0,
            $"the replay is recovered ({first.Pieces} pieces, about {first.Seconds:0} s" + (first.Problem is null ? ")" : ", " + first.Problem + ")"));
        if (first.File is null) return;
        var probed = await ProbeAsync(ffmpeg, first.File);
        // The child recorded 14 s into a 12 s buffer; 8 s leaves room for startup.
        run.Check(probed.Duration >= 8, $"the recovered video is as long as what was recorded ({probed.Duration:0.0} s)");
        var titles = probed.Streams.Where(s => s.Type is "audio").Select(s => s.Title).ToArray();
        run.Check(titles.Length > 0 && titles.All(t => !string.IsNullOrEmpty(t)),
            "its tracks keep their names (" + string.Join(", ", titles) + ")");
        // Decoding every stream into the null muxer with only errors shown; a nonzero exit means
        // the file doesn't decode.
        var (exit, output2) = await CaptureAsync(ffmpeg, ["-v", "error", "-i", first.File, "-map", "0", "-f", "null", "-"]);
        run.Check(exit == 0, "the recovered video decodes cleanly" + (exit == 0 ? "" : ": " + output2));

        // A chunk with its contents wrong is left out, and nothing else with it: flip a byte
        // inside one the journal lists.
        var chunks = ReplayJournal.Read(journal).Newest(TimeSpan.FromMinutes(5));
        // The middle chunk is neither the first nor the last one listed, and 100 bytes past its
        // start lands inside its contents rather than on its boundary.
        var target = chunks[chunks.Count / 2];
        using (var corrupt = new FileStream(Path.Combine(folder, "buffer.povreplay"), FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite))
        {
            corrupt.Position = target.Pos + 100;
            var original = corrupt.ReadByte();
            corrupt.Position = target.Pos + 100;
            // XOR with 0xFF flips all eight bits, so the byte always differs from what was there
            // (0x3C becomes 0xC3).
            corrupt.WriteByte((byte)(original ^ 0xFF));
        }
        File.Delete(first.File);
        var second = await ReplayRecovery.RecoverAsync(ffmpeg, journal, output,
            TimeSpan.FromMinutes(5), run.Log, true);
        // Exactly one bad piece and exactly one piece fewer shows the damage cost that chunk and
        // nothing around it.
        run.Check(second.File is not null && second.Bad == 1 && second.Pieces == first.Pieces - 1,
            $"a damaged piece is left out, nothing else ({second.Pieces} of {first.Pieces} pieces, {second.Bad} bad)");
        if (second.File is not null)
        {
            (exit, output2) = await CaptureAsync(ffmpeg, ["-v", "error", "-i", second.File, "-map", "0", "-f", "null", "-"]);
            run.Check(exit == 0, "it still decodes" + (exit == 0 ? "" : ": " + output2));
        }
        // Checked after the second rebuild, so the journal must read clean once recovery has run.
        run.Check(!ReplayJournal.IsDirty(journal), "it's offered only once (the journal is marked clean afterwards)");
    }

    private static async Task ReplayFileAsync(Run run)
    {
        TestRig.Enable();
        TestRig.ReplayFolder = Path.Combine(run.Folder, "replay");
        try
        {
            var settings = TestSettings(run);
            settings.Normalize();
            var ffmpeg = Ffmpeg.Locate(settings);
            if (ffmpeg is null) { run.Fail("ffmpeg not found next to POV.exe"); return; }
            using var recorder = new ReplayRecorder(settings, ffmpeg, run.Log, CaptureTarget.Monitor(0));
            await recorder.StartAsync();
            await Task.Delay(TimeSpan.FromSeconds(10));
            var replayFile = Path.Combine(TestRig.ReplayFolder, "buffer.povreplay");
            var status = recorder.GetStatus();
            run.Check(File.Exists(replayFile), "the replay file was made in the replay folder (not the clips folder)");
            // 2L * 1024 * 1024 is 2,097,152 bytes (2 MiB); the message shows it in KB.
            run.Check(status.BufferBytes < 2L * 1024 * 1024, $"chunks on disk free their memory ({status.BufferBytes / 1024} KB in memory: {recorder.BufferStatus})");
            // A restart while holding the replay: the earlier run stays, and a clip saved
            // across the gap joins them.
            await recorder.StopAsync();
            await recorder.StartAsync();
            await Task.Delay(TimeSpan.FromSeconds(6));
            run.Check(recorder.BufferStatus.Contains("2 run(s)"), "after a restart the buffer holds both runs: " + recorder.BufferStatus);
            var clip = await recorder.SaveClipAsync(30, null, 0, null);
            var probed = await ProbeAsync(ffmpeg, clip);
            // Only 6 s were recorded since the restart, so a clip of at least 13 s must reach back
            // into the run before it.
            run.Check(probed.Duration >= 13, $"a clip joins the run before the restart and the one after ({probed.Duration:0.0} s)");
            var (exit, output) = await CaptureAsync(ffmpeg, ["-v", "error", "-i", clip, "-map", "0", "-f", "null", "-"]);
            run.Check(exit == 0, "the clip decodes cleanly");
            // 'Start fresh': the next clip holds only what came after.
            await Task.Delay(TimeSpan.FromSeconds(4));
            var before = await recorder.SaveClipAsync(30, null, 0, null, true);
            await Task.Delay(TimeSpan.FromSeconds(7));
            var after = await recorder.SaveClipAsync(30, null, 0, null);
            var beforeLength = (await ProbeAsync(ffmpeg, before)).Duration;
            var afterLength = (await ProbeAsync(ffmpeg, after)).Duration;
            // 7 s passed between the two saves, so the later clip should fall within 4 to 10 s and
            // be shorter than the one before it.
            run.Check(afterLength < beforeLength && afterLength is >= 4 and <= 10,
                $"after 'start fresh' the next clip only has what came after ({afterLength:0.0} s vs {beforeLength:0.0} s)");
            await recorder.StopAsync();
        }
        finally { TestRig.ReplayFolder = null; }
    }

    /// <summary>
    /// AV1 end to end: the buffer keeps its run across a restart, a clip joins both runs and
    /// decodes cleanly, and a clip saved straight from a new buffer plays with all its tracks.
    /// </summary>
    private static async Task Av1Async(Run run)
    {
        TestRig.Enable();
        TestRig.Codec = "av1";
        try
        {
            var settings = TestSettings(run);
            settings.Codec = "av1";
            settings.Normalize();
            var ffmpeg = Ffmpeg.Locate(settings);
            if (ffmpeg is null) { run.Fail("ffmpeg not found next to POV.exe"); return; }
            using (var recorder = new ReplayRecorder(settings, ffmpeg, run.Log, CaptureTarget.Monitor(0)))
            {
                await recorder.StartAsync();
                await Task.Delay(TimeSpan.FromSeconds(8));
                await recorder.StopAsync();
                await recorder.StartAsync();
                await Task.Delay(TimeSpan.FromSeconds(8));
                run.Check(recorder.BufferStatus.Contains("2 run(s)"), "the AV1 buffer keeps the run before a restart: " + recorder.BufferStatus);
                var clip = await recorder.SaveClipAsync(30, null, 0, null);
                await recorder.StopAsync();
                var probed = await ProbeAsync(ffmpeg, clip);
                run.Check(probed.Streams.Any(s => s.Codec is "av1"), "the clip is AV1");
                // Each run lasted 8 s, so 11 s or more can only come from joining both.
                run.Check(probed.Duration >= 11, $"the clip joins both runs ({probed.Duration:0.0} s)");
                var (exit, output) = await CaptureAsync(ffmpeg, ["-v", "error", "-i", clip, "-map", "0", "-f", "null", "-"]);
                run.Check(exit == 0, "the clip decodes cleanly");
                // A clip saved straight from a new buffer, with no restart before it.
                using (var again = new ReplayRecorder(settings, ffmpeg, run.Log, CaptureTarget.Monitor(0)))
                {
                    await again.StartAsync();
                    await Task.Delay(TimeSpan.FromSeconds(8));
                    var single = await again.SaveClipAsync(30, null, 0, null);
                    await again.StopAsync();
                    var singleProbed = await ProbeAsync(ffmpeg, single);
                    run.Check(singleProbed.Duration >= 5 && singleProbed.Streams.Count(s => s.Type is "audio") == 4,
                        $"an AV1 clip saved straight from the buffer plays with all tracks ({singleProbed.Duration:0.0} s)");
                }
            }
        }
        finally { TestRig.Codec = "h264"; }
    }

    private static async Task BlackAsync(Run run)
    {
        try
        {
            // A picture that is black all through is noticed, and the other capture method is
            // tried.
            var black = await BlackCheckAsync(run, "color=black:size=1280x720:rate={fps}", 30);
            run.Check(black.Any(l => l.StartsWith("black picture:") && l.Contains("recorded black")), "a black recording is noticed");
            run.Check(black.Any(l => l.Contains("switching the screen capture method")), "the other capture method is tried");
            run.Check(black.Any(l => l.Contains("black with both capture methods")), "black either way: the usual method is kept (the screen is off)");
            // A dark scene with a small bright HUD is not black.
            var dark = await BlackCheckAsync(run, "color=black:size=1280x720:rate={fps},drawbox=x=20:y=20:w=160:h=40:color=white:t=fill", 15);
            run.Check(!dark.Any(l => l.StartsWith("black picture:")), "a dark scene with a small bright HUD is not black");
            // An ordinary test picture is not black either.
            var ordinary = await BlackCheckAsync(run, "testsrc2=size=1280x720:rate={fps}", 15);
            run.Check(!ordinary.Any(l => l.StartsWith("black picture:")), "an ordinary picture is never treated as black");
        }
        finally { CaptureTarget.MonitorMethodOverride = null; }
    }

    /// <summary>
    /// A recording whose picture stops is restarted about ten seconds later, and gives up after
    /// a few restarts. The picture here runs for six seconds and then stops.
    /// </summary>
    private static async Task StallAsync(Run run)
    {
        TestRig.Enable("testsrc2=size=1280x720:rate={fps},trim=duration=6");
        TestRig.SteadySource = true;
        try
        {
            var settings = TestSettings(run);
            settings.Normalize();
            var ffmpeg = Ffmpeg.Locate(settings);
            var lines = new List<string>();
            using var recorder = new ReplayRecorder(settings, ffmpeg, line =>
            {
                // Each line is prefixed with a round-trip UTC time and a space, which is what the
                // parse below cuts off at the first space.
                lock (lines) lines.Add($"{DateTime.UtcNow:O} {line}");
                run.Log(line);
            }, CaptureTarget.Monitor(0));
            var started = DateTime.UtcNow;
            await recorder.StartAsync();
            await Task.Delay(TimeSpan.FromSeconds(28));
            List<string> snapshot;
            // The logger runs on other threads, so the list is copied under the same lock before
            // it is searched.
            lock (lines) snapshot = lines.ToList();
            var firstRestart = snapshot.FirstOrDefault(l => l.Contains("no new picture for"));
            run.Check(firstRestart is not null, "a recording with no new picture is restarted");
            if (firstRestart is not null)
            {
                var stamped = DateTime.Parse(firstRestart[..firstRestart.IndexOf(' ')], null, DateTimeStyles.RoundtripKind);
                var atSeconds = (stamped - started).TotalSeconds;
                // The picture stops at 6 s and a restart is due about 10 s later, near 16 s; the
                // 14 to 24 s window leaves room for startup.
                run.Check(atSeconds is >= 14 and <= 24, $"…about 10 s after the picture stopped ({atSeconds:0} s after starting; the picture ran 6 s)");
            }
            // And it gives up after a few.
            await Task.Delay(TimeSpan.FromSeconds(40));
            lock (lines) snapshot = lines.ToList();
            var restarts = snapshot.Count(l => l.Contains("no new picture for"));
            // At most three restarts may be counted for the run.
            run.Check(restarts <= StallCheck.MaxRestarts, $"at most {StallCheck.MaxRestarts} restarts a run ({restarts})");
            await recorder.StopAsync();
        }
        finally { TestRig.SteadySource = false; }
    }

    private static async Task LagAsync(Run run)
    {
        TestRig.Enable("testsrc2=size=3840x2160:rate=60");
        TestRig.CpuPreset = "slower"; // a slow preset on a 4K source, so the encoder falls behind
        try
        {
            var settings = TestSettings(run);
            settings.Resolution = "native";
            settings.Fps = 60;
            settings.QualityPreset = "custom";
            settings.Normalize();
            var ffmpeg = Ffmpeg.Locate(settings);
            var lines = new List<string>();
            using var recorder = new ReplayRecorder(settings, ffmpeg, line => { lock (lines) lines.Add(line); run.Log(line); }, CaptureTarget.Monitor(0));
            await recorder.StartAsync();
            // Polls every 5 s for up to 24 tries (120 s), and stops as soon as the guard has
            // stepped down once.
            for (var i = 0; i < 24 && recorder.Relief == 0; i++)
                await Task.Delay(TimeSpan.FromSeconds(5));
            run.Check(recorder.Relief >= 1, $"the lag guard stepped down (step {recorder.Relief}): {recorder.BufferStatus}");
            await recorder.StopAsync();
        }
        finally { TestRig.CpuPreset = null; }
    }

    /// <summary>
    /// A long recording that runs, pauses, resumes and takes a bookmark comes out as one file
    /// without the pause in it, whose bookmark is moved back by the pause.
    /// </summary>
    private static async Task SessionPauseAsync(Run run)
    {
        TestRig.Enable();
        var settings = TestSettings(run);
        settings.Normalize();
        var ffmpeg = Ffmpeg.Locate(settings);
        string? saved = null;
        using var recorder = new ReplayRecorder(settings, ffmpeg, run.Log, CaptureTarget.Monitor(0));
        recorder.SessionSaved += path => saved = path;
        await recorder.StartAsync();
        await Task.Delay(TimeSpan.FromSeconds(3));
        recorder.StartSession();
        await Task.Delay(TimeSpan.FromSeconds(6));
        run.Check(recorder.PauseSession(), "the long recording pauses");
        await Task.Delay(TimeSpan.FromSeconds(6));
        run.Check(recorder.ResumeSession(), "and resumes");
        await Task.Delay(TimeSpan.FromSeconds(2));
        recorder.AddBookmark();
        await Task.Delay(TimeSpan.FromSeconds(4));
        // Read before stopping, while the session still exists.
        var length = recorder.SessionLength;
        await recorder.StopSessionAsync();
        await recorder.StopAsync();
        run.Check(saved is not null && File.Exists(saved), "one file was saved");
        if (saved is null) return;
        var probed = await ProbeAsync(ffmpeg, saved);
        // Twelve seconds were recorded around a six-second pause.
        run.Check(probed.Duration is >= 10 and <= 15,
            $"the file is the recorded time without the pause ({probed.Duration:0.0} s; the clock said {length.TotalSeconds:0} s)");
        var (exit, output) = await CaptureAsync(ffmpeg, ["-v", "error", "-i", saved, "-map", "0", "-f", "null", "-"]);
        run.Check(exit == 0, "it plays through cleanly");
        // ChangeExtension replaces only the last extension: "session.mp4" becomes
        // "session.bookmarks.json".
        var bookmarkFile = Path.ChangeExtension(saved, ".bookmarks.json");
        // A missing bookmark file leaves null, which fails the check below.
        var bookmarks = File.Exists(bookmarkFile) ? JsonSerializer.Deserialize<double[]>(File.ReadAllText(bookmarkFile)) : null;
        run.Check(bookmarks is { Length: 1 } && bookmarks[0] is >= 1.5 and <= 5.5,
            "the bookmark moved back by the pause (" + (bookmarks is { Length: 1 } ? bookmarks[0].ToString("0.0") : "none") + " s)");
    }
}
