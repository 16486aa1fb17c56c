using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Windows;

namespace POV;

/// <summary>
/// The self-test's table of scenarios, and the helpers the scenarios call that need the rest of
/// the app: probing a clip, the capture runs, and the editor's work done on a window's thread.
/// </summary>
public static partial class SelfCheck
{
    /// <summary>
    /// Every scenario by the name --selftest takes, with what it shows, in the order "all" runs
    /// them. Names are matched without regard to case.
    /// </summary>
    private static readonly Dictionary<string, (string Description, Func<Run, Task> Scenario)> Scenarios =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["record"] = ("records the test picture and tones, saves clips, and checks their streams, length and tracks", RecordAsync),
            ["replayfile"] = ("the replay buffer on disk: memory freed, a restart kept, 'start fresh' honoured", ReplayFileAsync),
            ["av1"] = ("the same in AV1: a clip joins both runs and keeps all its tracks", Av1Async),
            ["crash"] = ("a second POV is killed while recording; what it left is recovered once", CrashAsync),
            ["crashchild"] = ("the POV the crash scenario starts and kills (needs POV_CRASH_FOLDER)", CrashChildAsync),
            ["black"] = ("a black picture is noticed and the other capture method tried; dark scenes are not black", BlackAsync),
            ["stall"] = ("a picture that stops is restarted about ten seconds later, a few times at most", StallAsync),
            ["lag"] = ("an encoder that falls behind makes the lag guard step down", LagAsync),
            ["sessionpause"] = ("a long recording paused and resumed is one file without the pause", SessionPauseAsync),
            ["encoders"] = ("the encoder chain when NVIDIA fails: the fallback, and what is remembered", EncodersAsync),
            ["mixer"] = ("each mixer row's own tone on its own track; music kept out of the Mix", MixerAsync),
            ["chime"] = ("another program's sound is recorded, POV's own is not", ChimeAsync),
            ["clipboard"] = ("copying waits out a busy clipboard, reports a stuck one, and copies a screenshot", ClipboardAsync),
            ["popup"] = ("POV's pop-ups are left out of the screen capture", PopupAsync),
            ["player"] = ("the player plays H.264, HEVC and AV1 in time and in sync, seeks exactly, and lets go", PlayerAsync),
            ["wasapi"] = ("the player's clock follows the sound card while muted", WasapiAsync),
            ["camera"] = ("the camera recorded in sync with the screen, kept by a trim, and back after it was missing", CameraAsync),
            ["cameracomposite"] = ("a clip's camera drawn round, square and on top, shared and burned in, and dragged in the editor", CameraCompositeAsync),
            ["captions"] = ("the mic's words transcribed on time and drawn (needs the captions model)", CaptionsAsync),
            ["share"] = ("a long clip fits 10 MB, copies are reused, and the Share tab lists every place", ShareAsync),
            ["stepback"] = ("one frame back across a keyframe is quick, in the engine and in a window", StepBackAsync),
            ["playerui"] = ("POV's player control plays, ends, seeks and closes quickly", PlayerUiAsync),
            ["settingsui"] = ("the settings and first-run pages draw what they should", SettingsUiAsync),
            ["languages"] = ("every settings page in every language and the test languages", LanguagesAsync),
            ["themedpages"] = ("each page with and without a theme's picture", ThemedPagesAsync),
            ["overlays"] = ("overlays, zooms, looks and speeds export where and when they should", OverlaysAsync),
            ["viewertracks"] = ("the viewer lists a clip's sound tracks by name", ViewerTracksAsync),
            ["viewersound"] = ("the viewer's Sound picker names each track and plays only the one picked", ViewerSoundAsync),
            ["editorui"] = ("the editor's tools driven as a pointer would", EditorUiAsync),
            ["editorcamera"] = ("the editor plays the camera live in its box", EditorCameraAsync),
            ["gapless"] = ("the editor swaps to the waiting part at each cut", GaplessAsync),
            ["pictureedit"] = ("a screenshot drawn on, blurred and cropped, saved as a copy", PictureEditAsync),
        };

    /// <summary>
    /// Left out of "all": the crash scenario's child, which has nothing to record into on its
    /// own, and every scenario that starts a WPF Application of its own — a process can hold only
    /// one, ever, so each of those runs when named, in a POV of its own.
    /// </summary>
    private static readonly HashSet<string> OnlyWhenNamed = new(StringComparer.OrdinalIgnoreCase)
    {
        "crashchild", "stepback", "playerui", "settingsui", "languages", "themedpages", "overlays", "cameracomposite",
        "viewertracks", "viewersound", "share", "editorui", "editorcamera", "gapless", "pictureedit",
    };

    /// <summary>One stream of a clip as ffprobe lists it.</summary>
    private sealed record Stream(string Type, string Codec, string? Title, long Frames);

    /// <summary>
    /// A clip's length and streams, from the ffprobe beside ffmpeg. A file it can't read comes
    /// back 0 s long with no streams, which fails whatever is checked of it.
    /// </summary>
    private static async Task<Probe> ProbeAsync(string? ffmpeg, string file)
    {
        if (ffmpeg is null) throw new FileNotFoundException("ffmpeg wasn't found next to POV.exe");
        var ffprobe = Path.Combine(Path.GetDirectoryName(ffmpeg)!, "ffprobe.exe");
        var (code, output) = await CaptureAsync(ffprobe, "-v", "error", "-show_entries",
            "format=duration:stream=codec_type,codec_name,nb_frames:stream_tags=title", "-of", "json", file).ConfigureAwait(false);
        if (code != 0 || output.Length == 0) return new Probe(0, []);
        using var json = JsonDocument.Parse(output);
        static string? Text(JsonElement e, string name) => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        var duration = json.RootElement.TryGetProperty("format", out var format)
            && double.TryParse(Text(format, "duration"), NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds) ? seconds : 0;
        var streams = new List<Stream>();
        if (json.RootElement.TryGetProperty("streams", out var list))
            foreach (var s in list.EnumerateArray())
                streams.Add(new Stream(Text(s, "codec_type") ?? "", Text(s, "codec_name") ?? "",
                    s.TryGetProperty("tags", out var tags) ? Text(tags, "title") : null,
                    long.TryParse(Text(s, "nb_frames"), out var frames) ? frames : 0));
        return new Probe(duration, streams);
    }

    /// <summary>
    /// Holds the clipboard for <paramref name="ms"/> milliseconds from a thread of its own, as
    /// another program would. The task is handed back once the clipboard is held (or couldn't be
    /// taken), and ends when it is let go.
    /// </summary>
    private static Task HoldAsync(int ms)
    {
        var held = new ManualResetEventSlim();
        var done = new TaskCompletionSource();
        var thread = new Thread(() =>
        {
            var open = false;
            try
            {
                open = OpenClipboard(0);
                held.Set();
                if (open) Thread.Sleep(ms);
            }
            finally
            {
                // The clipboard is owned by the thread that opened it, so this thread lets it go.
                if (open) CloseClipboard();
                held.Set();
                done.SetResult();
            }
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        held.Wait();
        return done.Task;
    }

    /// <summary>
    /// Records the test source for a while starting from the usual screen capture method, and
    /// returns what the recorder said, where a black picture shows.
    /// </summary>
    private static async Task<List<string>> BlackCheckAsync(Run run, string source, int seconds)
    {
        // A method switched to by the check before would otherwise be where this one starts.
        CaptureTarget.MonitorMethodOverride = null!;
        return await DropCaptureAsync(run, source, seconds) ?? [];
    }

    /// <summary>When a stream's first packet is stamped, in seconds (-1 if ffprobe can't say).</summary>
    private static Task<double> StreamStartAsync(string ffprobe, string clip, string stream)
        => FirstPacketTime(ffprobe, clip, stream);

    /// <summary>The clock pattern's frame numbers in the game's and the camera's stream at one time.</summary>
    private static Task<(long, long)> ClocksAtAsync(string? ffmpeg, string clip, double at)
        => ReadClocks(ffmpeg ?? throw new FileNotFoundException("ffmpeg wasn't found next to POV.exe"), clip, at);

    /// <summary>The camera input: the clock pattern when it is there, a device that isn't when not.</summary>
    private static List<string> FlakyCameraInput(bool present) => TestCameraInput(present);

    /// <summary>Reports an export that didn't come out, and gives the null its caller returns.</summary>
    private static string? Fail(Run run, string name, object? result)
    {
        run.Fail(name + " didn't export" + (result is null ? "" : ": " + result));
        return null;
    }

    // The editor's scenarios: each runs on the window thread OnSta starts, which doesn't wait for
    // the task it is handed; so the work is done before the method returns — the editor's own
    // Application runs it, and returns when it shuts down.

    /// <summary>The editor on a test clip: its tools driven as a pointer would, and drawn.</summary>
    private static Task EditorWorkAsync(Run run, Settings settings, string? ffmpeg, string clip)
    {
        if (ffmpeg is null) { run.Fail("ffmpeg not found next to POV.exe"); return Task.CompletedTask; }
        EditorOverlay(clip, settings, ffmpeg, run);
        return Task.CompletedTask;
    }

    /// <summary>The editor on a clip with a camera stream, played.</summary>
    private static Task EditorCameraWorkAsync(Run run, Settings settings, string? ffmpeg, string clip)
    {
        if (ffmpeg is null) { run.Fail("ffmpeg not found next to POV.exe"); return Task.CompletedTask; }
        EditorUnderLoad(clip, settings, ffmpeg, run);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Two six-second clips, each sounding one of the tones, cut into three parts of one edit and
    /// played across the cuts.
    /// </summary>
    private static Task GaplessWorkAsync(Run run, Settings settings, string? ffmpeg, string a, string b)
    {
        if (ffmpeg is null) { run.Fail("ffmpeg not found next to POV.exe"); return Task.CompletedTask; }
        var clips = new List<string>();
        foreach (var tone in new[] { a, b })
        {
            var clip = Path.Combine(run.Folder, Path.GetFileNameWithoutExtension(tone) + ".mp4");
            // The tone is looped, so a short one still sounds for all six seconds.
            var (code, _) = CaptureAsync(ffmpeg, "-v", "error",
                "-f", "lavfi", "-i", "testsrc2=size=1280x720:rate=30:duration=6",
                "-stream_loop", "-1", "-i", tone, "-map", "0:v", "-map", "1:a", "-t", "6",
                "-c:v", "libx264", "-preset", "ultrafast", "-g", "60", "-pix_fmt", "yuv420p", "-c:a", "aac",
                "-y", clip).GetAwaiter().GetResult();
            if (code != 0) { run.Fail("couldn't make a clip of " + Path.GetFileName(tone)); return Task.CompletedTask; }
            clips.Add(clip);
        }
        EditorIntegration(clips[0], clips[1], settings, ffmpeg, run);
        return Task.CompletedTask;
    }

    /// <summary>A montage's camera dragged in the editor from its corner to the other one.</summary>
    private static Task CameraCompositeWorkAsync(Run run, Settings settings, string? ffmpeg, string clip)
    {
        if (ffmpeg is null) { run.Fail("ffmpeg not found next to POV.exe"); return Task.CompletedTask; }
        DragCamera(run, ffmpeg, clip, settings);
        return Task.CompletedTask;
    }

    /// <summary>The viewer on a clip with the mix, the game and the mic: its Sound picker, and the track picked.</summary>
    private static Task ViewerSoundWorkAsync(Run run, string? ffmpeg, string clip)
    {
        if (ffmpeg is null) { run.Fail("ffmpeg not found next to POV.exe"); return Task.CompletedTask; }
        ViewerSoundPicker(run, ffmpeg, clip);
        return Task.CompletedTask;
    }

    /// <summary>The picture editor on a screenshot: drawn on, blurred, cropped and saved as a copy.</summary>
    private static Task PictureWorkAsync(Run run, Settings settings, string shot)
    {
        var ffmpeg = Ffmpeg.Locate(settings);
        if (ffmpeg is null) { run.Fail("ffmpeg not found next to POV.exe"); return Task.CompletedTask; }
        EditScreenshot(run, ffmpeg, shot, settings);
        return Task.CompletedTask;
    }

    /// <summary>
    /// The editor the gestures are made on: the one shown in this thread's Application's window
    /// (the editor scenarios show exactly one).
    /// </summary>
    private static EditorView ShownEditor()
        => Application.Current.Windows.OfType<Window>().Select(w => w.Content).OfType<EditorView>().LastOrDefault()
           ?? throw new InvalidOperationException("no editor is shown");

    /// <summary>
    /// A point of the shown editor's picture, given as fractions of its width and height — where a
    /// pointer over that part of the frame would be.
    /// </summary>
    private static Point ClientAt(double x, double y)
    {
        var size = ShownEditor().FrameSize;
        return new Point(x * size.Width, y * size.Height);
    }

    /// <summary>
    /// A drag with <paramref name="tool"/> on the shown editor's picture: press at
    /// <paramref name="from"/>, move there in five steps, let go at <paramref name="to"/>, then a
    /// moment for the editor to settle. A press the editor refuses is not followed by a move.
    /// </summary>
    private static async Task Drag(string tool, (double X, double Y) from, (double X, double Y) to)
    {
        var view = ShownEditor();
        view.UseTool(tool);
        if (view.PointerDown(ClientAt(from.X, from.Y), 1))
        {
            for (var i = 1; i <= 5; i++)
                view.PointerMove(ClientAt(from.X + (to.X - from.X) * i / 5, from.Y + (to.Y - from.Y) * i / 5));
            view.PointerUp(ClientAt(to.X, to.Y));
        }
        await Task.Delay(50);
    }
}
