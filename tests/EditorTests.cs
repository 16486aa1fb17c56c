/*
 * Two suites test the clip editor's document model. The first works on EditProject in memory:
 * drafts saved and loaded back, undo snapshots, where each segment starts once speeds and
 * transitions are counted, overlays anchored to a clip, and default track levels. The second runs
 * the ffmpeg found on the PATH. It makes a short test clip, renders edits, camera overlays,
 * captions and drawn overlays from it, then checks the output by probing it and by reading single
 * raw RGB frames. It also covers the pure helpers behind a render: track roles, gains, canvas
 * size, and the watermark picture's size limits.
 */
using System.Diagnostics;
using Xunit;

namespace POV.Tests;

// The editor's document: drafts, undo snapshots, and where segments land in the output.
public class EditorTests
{
    /// <summary>
    /// Two 4-second cuts from one 10-second source, 0–4 and 6–10 s, so a plain edit plays 8 s; the
    /// tests below count from that baseline.
    /// </summary>
    static EditProject TwoClips(string path) => new()
    {
        Segments =
        {
            new EditSegment { Path = path, In = 0, Out = 4, Duration = 10 },
            new EditSegment { Path = path, In = 6, Out = 10, Duration = 10 },
        },
    };

    [Fact]
    public void A_draft_is_saved_and_loaded_back_and_deleted()
    {
        // A unique name per run, so the draft found later can only be this test's own; the
        // one-character file gives the path something on disk, and the finally removes it.
        var clip = Path.Combine(Path.GetTempPath(), $"pov-draft-{Guid.NewGuid():N}.mp4");
        File.WriteAllText(clip, "x");
        try
        {
            var project = TwoClips(clip);
            project.Clip = clip;
            project.Title = "ace";
            // Words are keyed by source path; the case-insensitive lookup after loading is checked
            // below.
            project.Words[clip] = [new EditWord { Start = 1, End = 1.4, Text = "go" }];
            project.Overlays.Add(new EditOverlay { Kind = "text", Text = "hi", Start = 1, End = 2 });
            project.SaveDraft();

            Assert.Contains(clip, EditProject.PathsInDrafts());
            var back = EditProject.LoadClipDraft(clip);
            Assert.NotNull(back);
            // Snapshot is the whole-document comparison, so this checks that every field,
            // including words and overlays, came back.
            Assert.Equal(project.Snapshot(), back!.Snapshot());
            // Lookups by path stay case-insensitive after the round trip.
            Assert.True(back.Words.ContainsKey(clip.ToUpperInvariant()));

            // After deletion the draft must be gone from both lookups, the per-clip load and the
            // list of draft paths.
            project.DeleteDraft();
            Assert.Null(EditProject.LoadClipDraft(clip));
            Assert.DoesNotContain(clip, EditProject.PathsInDrafts());
        }
        finally { File.Delete(clip); }
    }

    [Fact]
    public void Undo_restores_the_project_from_its_snapshot()
    {
        var project = TwoClips("a.mp4");
        project.Segments[0].Speeds.Add(new EditSpeed { From = 1, To = 2, Speed = 0.5 });
        project.Music = new EditMusic { Path = "song.mp3", Offset = 3 };
        // The snapshot is taken before four kinds of change (trim, removal, clearing the music, a
        // track level), so restoring it has to undo each of them.
        var before = project.Snapshot();

        project.Segments[0].Out = 2;
        project.Segments.RemoveAt(1);
        project.Music = null;
        project.TrackVolumes["Game"] = 0.3;

        var undone = EditProject.FromSnapshot(before)!;
        Assert.Equal(before, undone.Snapshot());
        Assert.Equal(2, undone.Segments.Count);
        Assert.Equal(4, undone.Segments[0].Out);
        Assert.Equal(0.5, undone.Segments[0].Speeds[0].Speed);
        Assert.Equal("song.mp3", undone.Music!.Path);
        // The "Game" level set to 0.3 after the snapshot is gone, so a lower-case lookup gets the
        // default of 1 back.
        Assert.Equal(1, undone.TrackVolume("game"));
    }

    /// <summary>
    /// An empty string, text that isn't JSON, and JSON that is an array rather than a project must
    /// all give null, not an exception.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("not json")]
    [InlineData("[1,2]")]
    public void A_snapshot_that_isnt_one_gives_nothing(string text) => Assert.Null(EditProject.FromSnapshot(text));

    [Fact]
    public void Segments_follow_on_at_their_played_length()
    {
        var project = TwoClips("a.mp4");
        // 1..3 s of the first clip at half speed: 1 + 4 + 1 = 6 s played.
        project.Segments[0].Speeds.Add(new EditSpeed { From = 1, To = 3, Speed = 0.5 });
        Assert.Equal(0, project.SegmentStart(0));
        // The sums go through speed factors, so they are compared to 6 decimal places rather than
        // exactly.
        Assert.Equal(6, project.SegmentStart(1), 6);
        // 6 s for the slowed first segment plus the second's untouched 4 s.
        Assert.Equal(10, project.OutputDuration(), 6);
        // 2 s into the output is 1.5 s into the first clip; 7 s is 1 s into the second (source 7).
        Assert.Equal((0, 1.5), project.Locate(2));
        Assert.Equal((1, 7.0), project.Locate(7));
    }

    /// <summary>
    /// Worked cases from the 8 s baseline: cut and black take no overlap (8); a 0.5 s crossfade
    /// overlaps 0.5 (7.5); a 3 s slide is held to half of the 4 s clip, 2 s (6).
    /// </summary>
    [Theory]
    [InlineData("cut", 0.5, 8)]
    [InlineData("black", 0.5, 8)]
    [InlineData("crossfade", 0.5, 7.5)]
    [InlineData("slide", 3, 6)]           // an overlap is at most half the shorter clip
    public void An_overlapping_transition_shortens_the_edit(string transition, double seconds, double total)
    {
        var project = TwoClips("a.mp4");
        project.Segments[1].Transition = transition;
        project.Segments[1].TransitionSeconds = seconds;
        Assert.Equal(total, project.OutputDuration(), 6);
        // The second segment is the last 4 s, so it starts at the total minus 4.
        Assert.Equal(total - 4, project.SegmentStart(1), 6);
    }

    [Fact]
    public void An_anchored_overlay_moves_with_its_clip_when_an_earlier_clip_is_trimmed()
    {
        var project = TwoClips("a.mp4");
        // 5..6 s of the output is 7..8 s of the second clip.
        var overlay = new EditOverlay { Start = 5, End = 6 };
        project.Overlays.Add(overlay);
        // Anchor records the overlay's place within its clip; it must run before the trim for
        // Reanchor to have anything to follow.
        project.Anchor(overlay);

        project.Segments[0].Out = 3;   // the first clip loses a second
        // Without this call the overlay keeps its old times. With the first clip now 3 s long,
        // source 7..8 s of the second clip maps to 3 + 1 = 4..5 s.
        project.Reanchor();
        Assert.Equal((4.0, 5.0), (overlay.Start, overlay.End));

        // An overlay never anchored keeps its times.
        var loose = new EditOverlay { Start = 1, End = 2 };
        project.Overlays.Add(loose);
        // This trim would move an anchored overlay again; the loose one must stay at 1..2.
        project.Segments[0].Out = 2;
        project.Reanchor();
        Assert.Equal((1.0, 2.0), (loose.Start, loose.End));
    }

    [Fact]
    public void Music_on_its_own_track_stays_out_until_raised()
    {
        var project = new EditProject();
        // Music starts muted and other tracks at full level; the lower-case key below still sets
        // "Music".
        Assert.Equal(0, project.TrackVolume("Music"));
        Assert.Equal(1, project.TrackVolume("Other sounds"));
        project.TrackVolumes["music"] = 0.8;
        Assert.Equal(0.8, project.TrackVolume("Music"));
    }
}


// The captions test moves the temporary folder for the whole process, so no other test runs alongside these.
[CollectionDefinition(nameof(EditRenderTests), DisableParallelization = true)]
public class RendersAlone;

// A real render with the ffmpeg on the PATH (CI installs Debian's).
[Collection(nameof(EditRenderTests))]
public class EditRenderTests
{
    static string Ffmpeg()
    {
        // Takes the first PATH folder that holds an ffmpeg file; a missing ffmpeg fails the test
        // with a message rather than skipping it.
        var found = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator)
            .Select(d => Path.Combine(d, OperatingSystem.IsWindows() ? "ffmpeg.exe" : "ffmpeg"))
            .FirstOrDefault(File.Exists);
        Assert.True(found != null, "ffmpeg isn't on the PATH");
        return found!;
    }

    /// <summary>
    /// Writes a 4 s, 320x240, 30 fps test pattern with a 440 Hz tone to a fixed name in the folder,
    /// so each test works in its own temporary folder.
    /// </summary>
    static async Task<string> TestClipAsync(string ffmpeg, string folder)
    {
        var clip = Path.Combine(folder, "source.mp4");
        var psi = new ProcessStartInfo(ffmpeg) { RedirectStandardError = true, UseShellExecute = false };
        foreach (var a in new[] { "-v", "error", "-f", "lavfi", "-i", "testsrc2=size=320x240:rate=30:duration=4",
                     "-f", "lavfi", "-i", "sine=frequency=440:duration=4", "-c:v", "libx264", "-preset", "ultrafast",
                     "-pix_fmt", "yuv420p", "-c:a", "aac", "-shortest", "-y", clip })
            psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        await p.WaitForExitAsync();
        // A failed encode stops the test here, before any assertion about renders.
        Assert.Equal(0, p.ExitCode);
        return clip;
    }

    [Fact]
    public async Task A_trimmed_cropped_two_clip_edit_renders_at_its_length_and_shape()
    {
        var ffmpeg = Ffmpeg();
        var folder = Directory.CreateTempSubdirectory("pov-render-").FullName;
        try
        {
            var clip = await TestClipAsync(ffmpeg, folder);
            // Aspect 1 with crop makes the 320x240 source square at its height; the segments are 1
            // s and 1.5 s long, 2.5 s together.
            var project = new EditProject
            {
                Aspect = 1, Fill = "crop",
                Segments =
                {
                    new EditSegment { Path = clip, In = 0.5, Out = 1.5, Duration = 4, CropPosition = 0 },
                    new EditSegment { Path = clip, In = 2, Out = 3.5, Duration = 4 },
                },
            };
            var output = Path.Combine(folder, "edit.mp4");
            var result = await EditRender.ExportAsync(ffmpeg, project, output, (_, _) => { }, CancellationToken.None);
            Assert.True(result.Ok, result.Message);

            var info = await EditRender.ProbeAsync(ffmpeg, output);
            Assert.NotNull(info);
            Assert.Equal((240, 240), (info!.Width, info.Height));
            Assert.Equal(2.5, project.OutputDuration(), 3);
            // The probed length may be off by a frame or so from the project's exact 2.5 s after
            // encoding.
            Assert.InRange(info.Duration, 2.4, 2.6);
            // The reported byte count must equal the written file's size.
            Assert.Equal(new FileInfo(output).Length, result.Bytes);
        }
        finally { Directory.Delete(folder, true); }
    }

    static async Task<byte[]> FrameAsync(string ffmpeg, string file, double at)
    {
        // Decodes one frame at the given time as raw RGB24 on standard output: 320 × 240 × 3 bytes
        // for these clips.
        var psi = new ProcessStartInfo(ffmpeg) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        // Invariant culture keeps the seek time written as "1.5" in locales that use a decimal
        // comma.
        foreach (var a in new[] { "-v", "error", "-ss", at.ToString(System.Globalization.CultureInfo.InvariantCulture), "-i", file,
                     "-frames:v", "1", "-f", "rawvideo", "-pix_fmt", "rgb24", "-" })
            psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        var bytes = new MemoryStream();
        // Standard output is copied while standard error is drained, so neither pipe fills and
        // blocks ffmpeg before it exits.
        var copy = p.StandardOutput.BaseStream.CopyToAsync(bytes);
        await p.StandardError.ReadToEndAsync();
        await copy;
        await p.WaitForExitAsync();
        return bytes.ToArray();
    }

    [Fact]
    public async Task A_drawn_overlay_shows_only_in_its_time_and_fades_in()
    {
        var ffmpeg = Ffmpeg();
        var folder = Directory.CreateTempSubdirectory("pov-render-").FullName;
        // Painter is static and shared by the process, so it is saved here and restored in the
        // finally.
        var painter = EditRender.Painter;
        try
        {
            var clip = await TestClipAsync(ffmpeg, folder);
            // The painter is WPF's in the app; here a white 40x40 PNG stands for what it draws.
            var white = Path.Combine(folder, "white.png");
            using (var p = Process.Start(new ProcessStartInfo(ffmpeg, ["-v", "error", "-f", "lavfi", "-i", "color=white:s=40x40", "-frames:v", "1", "-y", white]))!)
                await p.WaitForExitAsync();
            EditRender.Painter = (overlays, _, _, _) => Task.FromResult(overlays
                .Select(o => new EditRender.OverlayImage(white, 0, 0, o.Start, o.End, o.FadeIn, o.FadeOut)).ToList());
            var project = new EditProject { Segments = { new EditSegment { Path = clip, In = 0, Out = 4, Duration = 4 } } };
            // Shown from 1 to 3 s with a 1 s fade-in: at 1.5 s it is half in, at 2.5 s fully in,
            // and at 0.5 s and 3.5 s it is absent.
            project.Overlays.Add(new EditOverlay { Kind = "rect", Start = 1, End = 3, FadeIn = 1, FadeOut = 0 });
            var output = Path.Combine(folder, "overlay.mp4");
            var result = await EditRender.ExportAsync(ffmpeg, project, output, (_, _) => { }, CancellationToken.None);
            Assert.True(result.Ok, result.Message);

            // The top-left pixel of the 320-wide frame: white while fully in, mid-way through the
            // fade, and the test picture before and after.
            int Grey(byte[] rgb) => (rgb[0] + rgb[1] + rgb[2]) / 3;
            var before = Grey(await FrameAsync(ffmpeg, output, 0.5));
            var half = Grey(await FrameAsync(ffmpeg, output, 1.5));
            var full = Grey(await FrameAsync(ffmpeg, output, 2.5));
            var after = Grey(await FrameAsync(ffmpeg, output, 3.5));
            Assert.True(full > 240, $"full {full}");
            // The fading frame must sit at least 40 grey levels away from both the plain picture
            // and full white.
            Assert.InRange(half, before + 40, full - 40);
            Assert.True(after < 200 && before < 200, $"before {before}, after {after}");
        }
        finally
        {
            EditRender.Painter = painter;
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public async Task Captions_burn_in_when_the_temporary_folder_holds_a_quote()
    {
        var ffmpeg = Ffmpeg();
        var folder = Directory.CreateTempSubdirectory("pov-render-").FullName;
        // TMPDIR is read once so it can be put back both right after the export and in the
        // finally, in case the export throws.
        var temp = Environment.GetEnvironmentVariable("TMPDIR");
        try
        {
            var clip = await TestClipAsync(ffmpeg, folder);
            var project = new EditProject
            {
                Segments = { new EditSegment { Path = clip, In = 0, Out = 4, Duration = 4 } },
                Captions = { Size = 0.15 },
                Words = { [clip] = [new EditWord { Start = 0.5, End = 3.5, Text = "MMMM" }] },
            };
            // A user named O'Brien: the export's work folder, with the captions file, sits in their temporary folder.
            Environment.SetEnvironmentVariable("TMPDIR", Directory.CreateDirectory(Path.Combine(folder, "O'Brien")).FullName);
            var output = Path.Combine(folder, "captioned.mp4");
            var result = await EditRender.ExportAsync(ffmpeg, project, output, (_, _) => { }, CancellationToken.None);
            Environment.SetEnvironmentVariable("TMPDIR", temp);
            Assert.True(result.Ok, result.Message);

            // The word is drawn over the test picture: the frame differs from the clip's where it stands.
            var drawn = await FrameAsync(ffmpeg, output, 2);
            // Counts bytes of the same-time frame that differ from the source by more than 100, so
            // small encoding noise does not count as drawn text.
            var changed = drawn.Zip(await FrameAsync(ffmpeg, clip, 2)).Count(b => Math.Abs(b.First - b.Second) > 100);
            Assert.True(changed > 1000, $"{changed} bytes of the frame changed");
        }
        finally
        {
            Environment.SetEnvironmentVariable("TMPDIR", temp);
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public async Task A_cancelled_export_stops_and_leaves_no_file()
    {
        var ffmpeg = Ffmpeg();
        var folder = Directory.CreateTempSubdirectory("pov-render-").FullName;
        try
        {
            var clip = await TestClipAsync(ffmpeg, folder);
            // Smooth slow motion over the whole clip at 1080p takes far longer than the wait.
            EditSegment Slow() => new() { Path = clip, In = 0, Out = 4, Duration = 4, Speeds = { new EditSpeed { From = 0, To = 4, Speed = 0.25, Smooth = true } } };
            // Three 4 s segments at quarter speed give 48 s of smoothed 1080p output, far more
            // than the one-second token allows.
            var project = new EditProject { Export = { Quality = "1080" }, Segments = { Slow(), Slow(), Slow() } };
            var output = Path.Combine(folder, "edit.mp4");
            // The token cancels on its own after one second; the export must return unsuccessfully
            // rather than throw, and leave no output.
            using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(1));
            var watch = Stopwatch.StartNew();
            var result = await EditRender.ExportAsync(ffmpeg, project, output, (_, _) => { }, cancel.Token);
            Assert.False(result.Ok);
            Assert.False(File.Exists(output));
            // Left to finish, this takes several times as long.
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(5), $"took {watch.Elapsed.TotalSeconds:0.0} s");
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public async Task A_saved_clip_takes_the_camera_as_a_stream_and_burns_it_into_its_corner()
    {
        var ffmpeg = Ffmpeg();
        var folder = Directory.CreateTempSubdirectory("pov-render-").FullName;
        try
        {
            // The camera's ring fed with what its ffmpeg writes (CameraRecorder.RunAsync; its
            // process tuning is Windows-only): eight seconds of green, so longer than the clip.
            var clip = await TestClipAsync(ffmpeg, folder);
            // An 8 s green stream, 320x180, with a keyframe every 30 frames and no B-frames,
            // written as MPEG-TS as the camera's recorder would write it.
            var (code, log) = await POV.Ffmpeg.RunAsync(ffmpeg, ["-v", "error", "-f", "lavfi", "-i", "color=green:size=320x180:rate=30:duration=8",
                "-c:v", "libx264", "-preset", "ultrafast", "-g", "30", "-bf", "0", "-f", "mpegts", "-y", Path.Combine(folder, "cam.ts")], TimeSpan.FromSeconds(60));
            Assert.True(code == 0, log);
            var ring = new MemoryRing(20);
            var stream = File.ReadAllBytes(Path.Combine(folder, "cam.ts"));
            // The whole stream goes into the ring in one feed; Take with ChunkCount then hands
            // every chunk to the attach step.
            ring.Feed(stream, stream.Length);
            var before = await FrameAsync(ffmpeg, clip, 2);

            Assert.True(await CameraRecorder.AttachAsync(ffmpeg, clip, ring.Take(ring.ChunkCount), 0, _ => { }));
            Assert.True(await CameraRecorder.HasCameraAsync(ffmpeg, clip));
            // The clip stays about 4 s long, though the camera stream runs for 8.
            Assert.InRange((await EditRender.ProbeAsync(ffmpeg, clip))!.Duration, 3.9, 4.1);
            // BurnInAsync answers null on success; CameraX 1 and CameraY 0 place the camera top
            // right.
            Assert.Null(await CameraClips.BurnInAsync(ffmpeg, clip, new Settings { CameraX = 1, CameraY = 0 }, null));

            // A quarter of the 320-wide frame, top right (x 240 to 320, y 0 to 44); the rest as it was.
            var after = await FrameAsync(ffmpeg, clip, 2);
            // Reads the RGB triplet at byte offset (y × 320 + x) × 3 of a raw 320-wide frame.
            int[] Px(byte[] frame, (int X, int Y) p) => [.. frame.AsSpan((p.Y * 320 + p.X) * 3, 3).ToArray()];
            // Green from the camera: red and blue low, green high.
            Assert.True(Px(after, (300, 10)) is [< 60, > 100, < 60], "no camera at the top right");
            // Points just left of the corner, just below it, and far from it must stay within 40
            // per channel of the original frame.
            Assert.All([(230, 10), (300, 50), (40, 200)], p => Assert.InRange(Px(after, p).Zip(Px(before, p), (a, b) => Math.Abs(a - b)).Max(), 0, 40));
            Assert.InRange((await EditRender.ProbeAsync(ffmpeg, clip))!.Duration, 3.9, 4.1);
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public async Task A_clip_that_cant_be_read_fails_the_export_without_a_file()
    {
        var ffmpeg = Ffmpeg();
        var folder = Directory.CreateTempSubdirectory("pov-render-").FullName;
        try
        {
            var broken = Path.Combine(folder, "broken.mp4");
            File.WriteAllText(broken, "not a video");
            var project = new EditProject { Segments = { new EditSegment { Path = broken, In = 0, Out = 2, Duration = 2 } } };
            var output = Path.Combine(folder, "edit.mp4");
            // Text named .mp4 cannot be decoded, so the export must report failure and leave no
            // output file behind.
            var result = await EditRender.ExportAsync(ffmpeg, project, output, (_, _) => { }, CancellationToken.None);
            Assert.False(result.Ok);
            Assert.False(File.Exists(output));
        }
        finally { Directory.Delete(folder, true); }
    }

    [Theory]
    // A lone track is the clip's sound; a split recording plays its parts and leaves its Mix out.
    [InlineData(new string[0], new EditRender.Role[0])]
    [InlineData(new[] { "" }, new[] { EditRender.Role.Game })]
    [InlineData(new[] { "Mix", "Game", "Microphone" }, new[] { EditRender.Role.Mix, EditRender.Role.Game, EditRender.Role.Mic })]
    [InlineData(new[] { "Mix", "Music" }, new[] { EditRender.Role.Game, EditRender.Role.Extra })]
    [InlineData(new[] { "Game", "Voice chat", "" }, new[] { EditRender.Role.Game, EditRender.Role.Voice, EditRender.Role.Silent })]
    public void Tracks_get_their_roles_from_their_titles(string[] titles, EditRender.Role[] roles) =>
        Assert.Equal(roles, EditRender.Roles(new SourceInfo(1280, 720, 30, 4, titles)));

    [Fact]
    public void Track_gains_follow_the_project_levels_and_leave_music_out()
    {
        var project = new EditProject { GameVolume = 0.5, MicVolume = 2 };
        var segment = new EditSegment { TrackVolumes = { ["Microphone"] = 0.5 } };
        // Worked gains with master 0.8: Mix 0 because its parts play; Game 0.5 × 0.8 = 0.4;
        // Microphone 2 × 0.5 × 0.8 = 0.8; Music 0 until raised.
        var gains = EditRender.TrackGains(["Mix", "Game", "Microphone", "Music"], project, 0.8, segment);
        Assert.Equal(new[] { 0f, 0.4f, 0.8f, 0f }, gains.Select(g => MathF.Round(g, 4)));
        project.TrackVolumes["Music"] = 1;
        // Raising Music to 1 gives 1 × 0.8; floats are compared to 4 places.
        Assert.Equal(0.8f, EditRender.TrackGains(["Mix", "Game", "Music"], project, 0.8, segment)[2], 4);
    }

    [Theory]
    [InlineData(0, "original", 1280, 720)]
    [InlineData(9.0 / 16, "1080", 1080, 1920)]
    [InlineData(1, "720", 720, 720)]
    [InlineData(0, "size", 1280, 720)]
    public void The_frame_follows_the_shape_and_the_quality(double aspect, string quality, int width, int height)
    {
        var project = new EditProject { Aspect = aspect, Export = { Quality = quality } };
        // The 59.94 fps source comes out at 60 in every case. Aspect 0 keeps the 1280x720 frame
        // for both "original" and "size"; 9/16 at 1080 gives 1080x1920; 1 at 720 gives 720x720.
        var (w, h, fps) = EditRender.Canvas(project, new SourceInfo(1280, 720, 59.94, 4, []));
        Assert.Equal((width, height, 60), (w, h, fps));
    }

    [Theory]
    [InlineData(256, 128, true)]
    [InlineData(16, 64, false)]        // a side under 32 px
    [InlineData(2000, 500, false)]     // a side over 1024 px
    public void A_watermark_picture_is_taken_only_within_its_sizes(int width, int height, bool taken)
    {
        // Import writes a copy into the data folder, deleted at the end of the test, and the
        // temporary source is removed in the finally.
        var file = Path.Combine(Path.GetTempPath(), $"pov-mark-{Guid.NewGuid():N}.png");
        // Only the header is read: the PNG signature and the IHDR chunk's width and height.
        var png = new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 13, 0x49, 0x48, 0x44, 0x52 }
            .Concat(BitConverter.GetBytes(width).Reverse()).Concat(BitConverter.GetBytes(height).Reverse()).Concat(new byte[16]).ToArray();
        File.WriteAllBytes(file, png);
        try
        {
            var name = Watermark.Import(file, out var error);
            Assert.Equal(taken, name != null);
            // Exactly one of the two is set: a name on success, an error text on refusal.
            Assert.Equal(name == null, error != null);
            if (name != null) File.Delete(Watermark.PathOf(name));
        }
        finally { File.Delete(file); }
    }
}
