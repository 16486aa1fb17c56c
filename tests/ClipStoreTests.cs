/*
 * Tests for the settings file, the clip library's scan, names and wording, ffmpeg runs, automatic
 * quality, retry backoff and low-disk warnings. Before any test runs, the module initializer
 * points the per-user config, data and Videos folders at a temp root for this process, so every
 * path the app derives from them lands there. Tests that read or write the one settings.json lock
 * SettingsFile.Gate; the others work in fresh temp folders from NewFolder and fill them with
 * Touch. The ffmpeg tests run the real program at the fixed path below.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Xunit;

namespace POV.Tests;

/// <summary>
/// The files, clip store and machine-facts rules: settings kept on disk, the clip library's scan
/// and wording, ffmpeg runs, the quality choice, retry backoff and the low-disk levels.
/// </summary>
public class ClipStoreTests
{
    /// <summary>The app keeps its data under the user's folders; the tests get their own, so a
    /// run never reads or overwrites a real settings.json.</summary>
    [ModuleInitializer]
    internal static void OwnDataFolders()
    {
        // A module initializer runs as the assembly loads, before any test touches Settings.
        // Putting the process id in the root keeps two test runs at the same time apart.
        var root = Path.Combine(Path.GetTempPath(), "pov-tests-" + Environment.ProcessId);
        // Unix gives these folders only once they exist.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(root, "config")).FullName);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(root, "data")).FullName);
        // Videos, where the clips go when the clips folder can't be used.
        var videos = Directory.CreateDirectory(Path.Combine(root, "videos")).FullName;
        // The Videos special folder is read from user-dirs.dirs in the config folder, in the
        // quoted KEY="path" form. Settings.FallbackClipsFolder is expected to sit under this
        // folder.
        File.WriteAllText(Path.Combine(root, "config", "user-dirs.dirs"), $"XDG_VIDEOS_DIR=\"{videos}\"\n");
    }

    /// <summary>
    /// The fixed ffmpeg path. Tests that encode, probe or time out need it installed there, and the
    /// Locate test expects it as the fallback.
    /// </summary>
    const string Ffmpeg = "/usr/bin/ffmpeg";

    static string NewFolder()
    {
        // The "N" format gives 32 hex digits with no hyphens, and the first 8 are enough to keep
        // folders apart. The folders are never removed.
        var dir = Path.Combine(Path.GetTempPath(), "pov-test-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(dir);
        return dir;
    }

    static string Touch(string path)
    {
        // Makes any missing parent folders first, so nested paths such as a game's Sessions folder
        // work in one call.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // A one-byte file. The scan, move and import tests care only that the file exists, except
        // where ffmpeg overwrites it with real media.
        File.WriteAllText(path, "x");
        return path;
    }

    // ---------------------------------------------------------------- settings on disk

    [Fact]
    public void Settings_file_with_bad_values_loads_normalised_and_is_written_back()
    {
        // Every test here shares Settings.FilePath under the one per-process root, so they take
        // turns through the lock.
        lock (SettingsFile.Gate)
        {
            Directory.CreateDirectory(Settings.AppDataDir);
            // Each value is out of range, unknown, duplicated or stale on purpose; the asserts
            // below show what Load makes of each one. For example, Fps 1000 becomes 240,
            // BufferSeconds 2 becomes 5, and ["kick","bogus","kick"] becomes ["kick"].
            File.WriteAllText(Settings.FilePath, """
                { "Codec": "xyz", "Fps": 1000, "BufferSeconds": 2, "AudioBitrateKbps": 100, "Encoder": "x264",
                  "Resolution": "999p", "ClipsFolder": "  ", "LivePlatforms": ["kick", "bogus", "kick"],
                  "RecordWindow": "  C:/Games/foo.exe ", "QualityPreset": "fancy", "ReplayStorage": null, "InMemoryBuffer": true }
                """);
            var s = Settings.Load();
            // Values that need repair are not a load error; LoadError is kept for files that can't
            // be read at all.
            Assert.Null(Settings.LoadError);
            Assert.Equal("h264", s.Codec);                    // a plain new Settings' value
            Assert.Equal(240, s.Fps);
            Assert.Equal(5, s.BufferSeconds);
            Assert.Equal(192, s.AudioBitrateKbps);
            Assert.Equal("cpu", s.Encoder);                   // the old name, renamed
            Assert.Equal("1080p", s.Resolution);
            Assert.Equal(Settings.DefaultClipsFolder, s.ClipsFolder);
            Assert.Equal(["kick"], s.LivePlatforms);
            Assert.Equal("kick", s.LivePlatform);
            // The padded path is trimmed, and the folder and the .exe extension are dropped to
            // leave the bare name.
            Assert.Equal("foo", s.RecordWindowName);
            Assert.Equal("custom", s.QualityPreset);         // its own values, read before the clamps
            Assert.Equal("ram", s.ReplayStorage);             // from the older in-memory switch

            // Saved straight back: a second load reads the repaired values as they are.
            var again = JsonDocument.Parse(File.ReadAllText(Settings.FilePath)).RootElement;
            Assert.Equal("h264", again.GetProperty("Codec").GetString());
            Assert.Equal(240, again.GetProperty("Fps").GetInt32());
            // RecorderKey has to come back the same from the rewritten file, so it is stored
            // rather than made again on each load.
            Assert.Equal(s.RecorderKey, Settings.Load().RecorderKey);
        }
    }

    /// <summary>
    /// A file with no QualityPreset gets the preset whose resolution, fps and bitrate all match its
    /// values. In the last row, 1080p at 60 with 25 Mbps matches none of them, so it reads as
    /// custom.
    /// </summary>
    [Theory]
    [InlineData("360p", 24, 5, "low")]
    [InlineData("720p", 60, 15, "standard")]
    [InlineData("1080p", 60, 30, "high")]
    [InlineData("1080p", 60, 25, "custom")]
    public void A_file_from_before_presets_gets_the_preset_its_values_meant(string resolution, int fps, int mbps, string preset)
    {
        lock (SettingsFile.Gate)
        {
            Directory.CreateDirectory(Settings.AppDataDir);
            // The anonymous object writes only these three properties, like a file saved before
            // presets existed.
            File.WriteAllText(Settings.FilePath, JsonSerializer.Serialize(new { Resolution = resolution, Fps = fps, BitrateMbps = mbps }));
            Assert.Equal(preset, Settings.Load().QualityPreset);
        }
    }

    [Fact]
    public void A_first_start_writes_fresh_settings_and_a_damaged_file_is_left_alone()
    {
        lock (SettingsFile.Gate)
        {
            // File.Delete does nothing when the file is already missing, so this works whether or
            // not an earlier test left one.
            File.Delete(Settings.FilePath);
            var fresh = Settings.Load();
            Assert.True(File.Exists(Settings.FilePath));
            Assert.Equal("auto", fresh.QualityPreset);
            Assert.Equal("auto", fresh.ReplayStorage);
            Assert.False(fresh.FirstRunDone);
            Assert.NotEmpty(fresh.AudioRows);

            // Unreadable JSON: Load sets LoadError, leaves the broken file exactly as it was, and
            // still returns normalised defaults.
            File.WriteAllText(Settings.FilePath, "{ not json");
            var fallback = Settings.Load();
            Assert.NotNull(Settings.LoadError);
            Assert.Equal("{ not json", File.ReadAllText(Settings.FilePath));
            Assert.Equal("h264", fallback.Codec);
            Assert.NotEmpty(fallback.AudioRows);             // normalised like a read file
            // No half-written copies are left beside it.
            Assert.Empty(Directory.GetFiles(Settings.AppDataDir, "*.tmp"));
        }
    }

    // ---------------------------------------------------------------- the clip library

    [Fact]
    public void The_scan_finds_clips_screenshots_and_sessions_with_their_game_and_tag()
    {
        // Eight files are laid out. The scan should skip the .pov-work folder, the .txt file and
        // the share copy. It takes the game from the first folder below a library root, the kind
        // from the extension or a Sessions folder, and the tag from the words between the game
        // name and the timestamp. A " (2)" suffix doesn't become part of the tag.
        var clips = NewFolder();
        var extra = NewFolder();
        var clip = Touch(Path.Combine(clips, "Apex", "Apex 2026-01-02 10-11-12.mp4"));
        var tagged = Touch(Path.Combine(clips, "Apex", "Apex Triple kill 2026-01-02 10-11-13 (2).mp4"));
        var shot = Touch(Path.Combine(clips, "Apex", "Apex 2026-01-02 10-11-14.png"));
        var session = Touch(Path.Combine(clips, "Apex", "Sessions", "Apex Session 2026-01-02 10-11.mp4"));
        var loose = Touch(Path.Combine(clips, "recovered.mp4"));
        var other = Touch(Path.Combine(extra, "Valorant", "match.mkv"));
        Touch(Path.Combine(clips, ".pov-work", "undo", "parked.mp4"));
        Touch(Path.Combine(clips, "Apex", "notes.txt"));

        // The clips folder is listed again as an extra folder, to check that its files are not
        // reported twice.
        var s = new Settings { ClipsFolder = clips, ExtraLibraryFolders = [extra, clips] };
        // A share copy SharePrep wrote is not a clip of a game called "Shared".
        Touch(Path.Combine(SharePrep.SharedFolder(s), "Apex 2026-01-02 10-11-12 720p.mp4"));
        // ToDictionary throws on a repeated FullName, so this line alone already shows that each
        // path appears once.
        var found = ClipLibrary.Files(s).ToDictionary(f => f.File.FullName, f => (f.Game, f.Kind, f.Tag));

        // Each file once, though the clips folder is also listed as an extra folder.
        Assert.Equal(6, found.Count);
        Assert.Equal(("Apex", ClipKind.Clip, (string?)null), found[clip]);
        Assert.Equal(("Apex", ClipKind.Clip, (string?)"Triple kill"), found[tagged]);
        Assert.Equal(("Apex", ClipKind.Screenshot, (string?)null), found[shot]);
        Assert.Equal(("Apex", ClipKind.Session, (string?)null), found[session]);
        // A file straight under the library root has no game folder and gets an empty game name.
        Assert.Equal(("", ClipKind.Clip, (string?)null), found[loose]);
        Assert.Equal(("Valorant", ClipKind.Clip, (string?)null), found[other]);
    }

    [Fact]
    public void A_renamed_clip_keeps_its_seen_and_camera_marks()
    {
        var clip = Touch(Path.Combine(NewFolder(), "Apex", "Apex 2026-01-02 10-11-12.mp4"));
        var entry = new ClipEntry(new FileInfo(clip), "Apex", ClipKind.Clip);
        // The seen and camera marks are kept by path, so they belong to the old name until the
        // entry is told about the move.
        SeenClips.Add(clip);
        CameraClips.Add(clip);
        // As the viewer and the editor do: the file moves, then the entry follows it.
        var target = Path.Combine(Path.GetDirectoryName(clip)!, "Best shot.mp4");
        File.Move(clip, target);
        // Renamed is called after the file has moved. It carries both marks over to the new path.
        entry.Renamed(target);
        Assert.True(SeenClips.Contains(target));
        Assert.True(CameraClips.Contains(target));
    }

    [Theory]
    [InlineData(0L, "0 B")]
    [InlineData(812L, "812 B")]
    [InlineData(1536L, "1.5 KB")]
    [InlineData(150L * 1024, "150 KB")]
    [InlineData(4_404_019L, "4.2 MB")]
    [InlineData(1_610_612_736L, "1.5 GB")]
    public void Sizes_read_as_Windows_shows_them(long bytes, string text)
    {
        // The invariant culture makes the decimal separator a period on any machine. The steps are
        // 1024, so 1536 bytes is 1.5 KB and 4,404,019 bytes is 4.2 MB.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        Assert.Equal(text, ClipLibrary.FormatSize(bytes));
    }

    /// <summary>
    /// Seconds are cut down, not rounded: 7.9 reads 0:07. An hour field appears only past 59:59, so
    /// 3723.5 is 1:02:03. Negative lengths read as 0:00.
    /// </summary>
    [Theory]
    [InlineData(0.0, "0:00")]
    [InlineData(7.9, "0:07")]
    [InlineData(90.0, "1:30")]
    [InlineData(3723.5, "1:02:03")]
    [InlineData(-3.0, "0:00")]
    public void Lengths_read_as_a_clock(double seconds, string text) =>
        Assert.Equal(text, ClipLibrary.FormatTime(seconds));

    [Fact]
    public async Task A_clips_length_is_probed_once_then_read_from_its_cache()
    {
        var clip = Path.Combine(NewFolder(), "two seconds.mp4");
        // lavfi's testsrc2 makes a small two-second clip, 160x90 at 10 fps, so no input file is
        // needed.
        var (code, output) = await POV.Ffmpeg.RunAsync(Ffmpeg,
            ["-hide_banner", "-loglevel", "error", "-f", "lavfi", "-i", "testsrc2=size=160x90:rate=10", "-t", "2", "-y", clip],
            TimeSpan.FromSeconds(60));
        // If ffmpeg fails, its output becomes the failure message.
        Assert.True(code == 0, output);

        var probed = await ClipLibrary.DurationAsync(Ffmpeg, clip);
        Assert.InRange(probed!.Value, 1.9, 2.1);
        // The cache answers even when ffmpeg can't be run.
        Assert.Equal(probed, await ClipLibrary.DurationAsync("/nonexistent/ffmpeg", clip));
        // A clip replaced in place is probed again.
        Thumbnails.Invalidate(clip);
        // Invalidate drops the cached length along with the thumbnail. With nothing cached and no
        // runnable ffmpeg, the result is null rather than an exception.
        Assert.Null(await ClipLibrary.DurationAsync("/nonexistent/ffmpeg", clip));
    }

    [Fact]
    public void Saved_clips_are_remembered_moved_and_forgotten_and_seeded_once()
    {
        var dir = NewFolder();
        var list = Path.Combine(dir, "saved.json");
        var clips = Path.Combine(dir, "clips");
        var old = Touch(Path.Combine(clips, "Apex", "Apex 2026-01-02 10-11-12.mp4"));
        var byHand = Touch(Path.Combine(clips, "Apex", "my edit.mp4"));

        // The first save writes the list before the first seeding; the seeding still claims the old clip.
        var saved = Touch(Path.Combine(clips, "Apex", "Apex 2026-01-03 09-00-00.mp4"));
        // A separate instance writes the list file first, before any seeding has happened.
        new SavedClips(list).Add(saved);
        var mine = new SavedClips(list);
        // Seeding claims the files that already carry the app's "Game timestamp" names, here the
        // old clip, and passes over a hand-named file such as "my edit.mp4".
        mine.SeedOnce(clips);
        Assert.True(mine.Contains(old));
        Assert.True(mine.Contains(saved));
        Assert.False(mine.Contains(byHand));

        var renamed = Path.Combine(clips, "Apex", "best.mp4");
        File.Move(old, renamed);
        // Moved re-keys the entry, so a later Contains on the new name finds it and one on the old
        // name doesn't.
        mine.Moved(old, renamed);
        var later = Touch(Path.Combine(clips, "Apex", "Apex 2026-01-03 10-11-12.mp4"));
        // Seeding happens once: a second call doesn't claim the newer file.
        new SavedClips(list).SeedOnce(clips);
        var reread = new SavedClips(list);
        Assert.True(reread.Contains(renamed));
        Assert.False(reread.Contains(old));
        Assert.False(reread.Contains(later));

        reread.Removed(renamed);
        // A fresh instance reads the file again, which shows that Removed was saved to disk.
        Assert.False(new SavedClips(list).Contains(renamed));
    }

    [Fact]
    public void Startup_moves_the_old_clips_folder_in_once_and_gives_up_an_unusable_folder()
    {
        lock (SettingsFile.Gate)
        {
            // The old folder is Settings.FallbackClipsFolder, under the Videos folder the
            // initializer set up.
            var old = Touch(Path.Combine(Settings.FallbackClipsFolder, "Apex", "Apex 2026-01-02 10-11-12.mp4"));
            var clips = NewFolder();
            Touch(Path.Combine(clips, "Apex", "Apex 2026-01-02 10-11-12.mp4"));
            var s = new Settings { ClipsFolder = clips };
            var log = new List<string>();

            // The first call merges the old folder into the new one and marks it done in the
            // settings. The second call returns false because nothing is left to do.
            Assert.True(Migration.PrepareClipsFolder(s, log.Add));
            Assert.True(s.OldClipsFoldersMerged);
            Assert.False(File.Exists(old));
            // The name was taken, so the moved clip is numbered.
            Assert.True(File.Exists(Path.Combine(clips, "Apex", "Apex 2026-01-02 10-11-12 (2).mp4")));
            Assert.False(Migration.PrepareClipsFolder(s, log.Add));

            // A folder that can't be made (here: under a file) gives way to Videos.
            s.ClipsFolder = Path.Combine(Touch(Path.Combine(NewFolder(), "a file")), "clips");
            Assert.True(Migration.PrepareClipsFolder(s, log.Add));
            Assert.Equal(Settings.FallbackClipsFolder, s.ClipsFolder);
        }
    }

    [Fact]
    public void The_diagnostics_report_carries_the_log_end_without_the_user_name()
    {
        var user = Environment.UserName;
        Directory.CreateDirectory(Settings.AppDataDir);
        // 200 numbered lines, then one line holding the current user's name inside a Windows-style
        // profile path.
        var lines = Enumerable.Range(1, 200).Select(i => $"line {i}").Append($"saved C:\\Users\\{user}\\clip.mp4");
        File.WriteAllLines(Path.Combine(Settings.AppDataDir, "pov.log"), lines);

        var report = Diagnostics.Report(new Settings { ClipsFolder = NewFolder() }, null, "1.2.3");

        Assert.StartsWith("POV 1.2.3", report);
        // The user's name is swapped for the literal USER. The second check ignores case, so any
        // casing of the name is caught.
        Assert.Contains("saved C:\\Users\\USER\\clip.mp4", report);
        Assert.DoesNotContain(user, report, StringComparison.OrdinalIgnoreCase);
        Assert.Contains("line 200", report);
        // The report keeps the tail of a long log: the last line is there and the hundredth is
        // gone.
        Assert.DoesNotContain("line 100\n", report);   // only the end of a long log
    }

    [Fact]
    public async Task Console_captures_are_imported_under_their_game_and_date_once()
    {
        // A PS5 drive as the settings page's "Choose" finds it; the app then imports each item
        // (App.ImportItemsAsync, WPF) through ConsoleImport.ImportAsync, here without ffmpeg.
        var root = NewFolder();
        // A folder layout of the kind FindPs5 reads: video clips in per-game folders and
        // screenshots in one flat folder, each file stamped with 14 digits of date and time.
        var create = Path.Combine(root, "PS5", "CREATE");
        var clip = Touch(Path.Combine(create, "Video Clips", "Astro Bot", "Astro Bot_20250301201533.mp4"));
        var shot = Touch(Path.Combine(create, "Screenshots", "Astro_Bot_20250301201540.jpeg"));
        var webm = Touch(Path.Combine(create, "Video Clips", "Astro Bot", "Astro Bot_20250301201600.webm"));
        Touch(Path.Combine(create, "notes.txt"));
        // ffmpeg writes a one-second video and a single-frame image over the placeholder files.
        // The WebM stays a one-byte placeholder.
        foreach (var (file, what) in new[] { (clip, "-t 1"), (shot, "-frames:v 1") })
            Assert.Equal(0, (await POV.Ffmpeg.RunAsync(Ffmpeg, ["-v", "error", "-f", "lavfi", "-i", "testsrc2=size=160x90", .. what.Split(' '), "-y", file], TimeSpan.FromSeconds(60))).Item1);
        var s = new Settings { ClipsFolder = NewFolder() };

        var found = ConsoleImport.FindPs5(root);
        // Three items: the two captures and the WebM. The .txt file isn't offered.
        Assert.Equal(3, found.Count);
        var done = new List<string>();
        // The ffmpeg path passed is null!. The MP4 and the image import without running ffmpeg;
        // the WebM, which has to be converted, is expected to throw.
        foreach (var item in found.Where(i => i.Source != webm)) done.Add(await ConsoleImport.ImportAsync(item, s, null!));
        // WebM has to be converted, and there is no ffmpeg to do it: refused, and left to try again.
        await Assert.ThrowsAsync<InvalidOperationException>(() => ConsoleImport.ImportAsync(found.Single(i => i.Source == webm), s, null!));

        var folder = Path.Combine(s.ClipsFolder, "Astro Bot");
        // Names become "Game yyyy-MM-dd HH-mm-ss" from the 14-digit stamp. The screenshot's
        // underscores read as spaces, so it joins the same game folder, and .jpeg becomes .jpg.
        var (mp4, jpg) = (Path.Combine(folder, "Astro Bot 2025-03-01 20-15-33.mp4"), Path.Combine(folder, "Astro Bot 2025-03-01 20-15-40.jpg"));
        // Order makes the check independent of the order FindPs5 returned the items in.
        Assert.Equal([mp4, jpg], done.Order());
        // The MP4 is copied byte for byte, and its last-write time is set from the stamp in its
        // name.
        Assert.Equal(File.ReadAllBytes(clip), File.ReadAllBytes(mp4));
        Assert.Equal(new DateTime(2025, 3, 1, 20, 15, 33), File.GetLastWriteTime(mp4));
        Assert.All(done, d => Assert.True(SavedClips.Mine.Contains(d)));
        // Directory.GetFiles throws if the folder is missing. So this also expects .pov-work to
        // exist, with no files left at its top level.
        Assert.Empty(Directory.GetFiles(Path.Combine(s.ClipsFolder, ".pov-work")));
        // Imported items are no longer offered on the next scan. The refused WebM still is, so it
        // can be tried again.
        Assert.Equal([webm], ConsoleImport.FindPs5(root).Select(i => i.Source));
    }

    // ---------------------------------------------------------------- files

    [Fact]
    public void A_safe_write_replaces_the_whole_file_and_leaves_nothing_beside_it()
    {
        var dir = NewFolder();
        var file = Path.Combine(dir, "a.json");
        // The old content is much longer than the new, so a write that didn't replace the whole
        // file would leave a tail of x characters.
        File.WriteAllText(file, new string('x', 10_000));
        SafeFile.WriteAllText(file, "{}");
        Assert.Equal("{}", File.ReadAllText(file));
        Assert.Equal([file], Directory.GetFiles(dir));
    }

    [Fact]
    public void A_move_onto_a_taken_name_fails_at_once_unless_replacing_is_allowed()
    {
        var dir = NewFolder();
        var from = Touch(Path.Combine(dir, "a.mp4"));
        var to = Touch(Path.Combine(dir, "b.mp4"));
        var clock = System.Diagnostics.Stopwatch.StartNew();
        // A taken name throws an IOException well inside 200 ms, so this failure isn't waited out
        // and tried again.
        Assert.ThrowsAny<IOException>(() => FileRetry.Move(from, to));
        Assert.True(clock.ElapsedMilliseconds < 200, "not retried");
        FileRetry.Move(from, to, overwrite: true);
        Assert.False(File.Exists(from));
        // A source that no longer exists throws FileNotFoundException, even with overwrite
        // allowed.
        Assert.Throws<FileNotFoundException>(() => FileRetry.Move(from, to, overwrite: true));
    }

    [Fact]
    public void Without_a_recycle_bin_a_clip_is_kept_not_deleted()
    {
        var clip = Touch(Path.Combine(NewFolder(), "clip.mp4"));
        var said = new List<string>();
        // Where no recycle bin is available, as on the Unix machines these tests use,
        // RecycleOrSkip returns false. It keeps the file and reports exactly one message.
        Assert.False(SafeDelete.RecycleOrSkip(clip, said.Add));
        Assert.True(File.Exists(clip));
        Assert.Single(said);
        // ToRecycleBin throws IOException instead of deleting the file for good.
        Assert.ThrowsAny<IOException>(() => SafeDelete.ToRecycleBin(clip));
    }

    // ---------------------------------------------------------------- ffmpeg

    [Fact]
    public void Ffmpeg_is_found_from_the_setting_or_else_the_path()
    {
        var dir = NewFolder();
        var own = Touch(Path.Combine(dir, OperatingSystem.IsWindows() ? "ffmpeg.exe" : "ffmpeg"));
        // The setting may name the program or its folder.
        Assert.Equal(own, POV.Ffmpeg.Locate(new Settings { FfmpegPath = own }));
        Assert.Equal(own, POV.Ffmpeg.Locate(new Settings { FfmpegPath = dir }));
        // A configured path that doesn't exist falls back to the ffmpeg found on the PATH, which
        // is the fixed path on the test machine.
        Assert.Equal(Ffmpeg, POV.Ffmpeg.Locate(new Settings { FfmpegPath = Path.Combine(dir, "gone") }));
    }

    [Fact]
    public async Task A_run_past_its_limit_is_killed_and_says_timed_out()
    {
        // -re reads the endless test source at its real rate, so the run can't finish within the
        // one-second limit.
        var (code, output) = await POV.Ffmpeg.RunAsync(Ffmpeg,
            ["-hide_banner", "-re", "-f", "lavfi", "-i", "testsrc2=rate=10", "-f", "null", "-"], TimeSpan.FromSeconds(1));
        Assert.Equal((-1, "timed out"), (code, output));
    }

    [Fact]
    public async Task Input_written_to_ffmpeg_becomes_its_output_and_failures_say_why()
    {
        var dir = NewFolder();
        var wav = Path.Combine(dir, "tone.wav");
        // 16,000 zero bytes of 16-bit mono audio at 8000 Hz are 8000 samples, one second. They are
        // written to ffmpeg's standard input through pipe:0.
        var (code, _) = await POV.Ffmpeg.RunWithInputAsync(Ffmpeg,
            ["-hide_banner", "-f", "s16le", "-ar", "8000", "-ac", "1", "-i", "pipe:0", "-y", wav],
            async input => await input.WriteAsync(new byte[16000]), TimeSpan.FromSeconds(30));
        Assert.Equal(0, code);
        Assert.InRange(await ClipLibrary.ProbeSecondsAsync(Ffmpeg, wav) ?? 0, 0.9, 1.1);

        var (failed, log) = await POV.Ffmpeg.RunAsync(Ffmpeg, ["-hide_banner", "-i", Path.Combine(dir, "missing.mp4")], TimeSpan.FromSeconds(30));
        Assert.NotEqual(0, failed);
        // For a missing input, both the last line and the error summary carry the operating
        // system's "No such file" message.
        Assert.Contains("No such file", POV.Ffmpeg.LastLine(log));
        Assert.Contains("No such file", POV.Ffmpeg.ErrorSummary(log));
    }

    // ---------------------------------------------------------------- quality

    static PcFacts Pc(int height = 1080, int hz = 60, int threads = 8, bool battery = false, bool gpu = true) =>
        new("GPU", height * 16 / 9, height, hz, threads, battery, gpu);

    /// <summary>
    /// Each row gives the PC's facts, the requested codec, and the expected resolution, fps, Mbps
    /// and recorded codec. Pc derives the width as height*16/9 in integer steps, so 768 gives 1365.
    /// Without a GPU, the thread count alone steps the choice down: 16 threads give 1080p 60 at 30
    /// Mbps, 2 threads give 480p 30 at 5.
    /// </summary>
    public static TheoryData<PcFacts, string, string, int, int, string> Choices => new()
    {
        { Pc(height: 1440), "hevc", "1080p", 60, 30, "hevc" },     // a card: 1080p 60 at most
        { Pc(height: 768), "h264", "720p", 60, 15, "h264" },        // never above the screen
        { Pc(hz: 59), "av1", "1080p", 60, 30, "av1" },              // 59 Hz is a 60 Hz screen
        { Pc(hz: 30), "h264", "1080p", 30, 18, "h264" },            // nor above its refresh
        { Pc(battery: true), "h264", "1080p", 30, 18, "h264" },     // on battery, 30
        { Pc(threads: 16, gpu: false), "hevc", "1080p", 60, 30, "h264" },  // the processor records H.264
        { Pc(threads: 8, gpu: false), "h264", "720p", 60, 15, "h264" },
        { Pc(threads: 4, gpu: false), "h264", "720p", 30, 9, "h264" },
        { Pc(threads: 2, gpu: false), "h264", "480p", 30, 5, "h264" },
    };

    [Theory]
    [MemberData(nameof(Choices))]
    public void Automatic_quality_fits_the_PC(PcFacts pc, string codec, string resolution, int fps, int mbps, string chosenCodec) =>
        Assert.Equal((resolution, fps, mbps, chosenCodec), QualityPicker.Choose(pc, codec));

    [Theory]
    [InlineData("auto", 0, "1080p", 60, 30)]
    [InlineData("auto", 1, "1080p", 60, 22)]
    [InlineData("auto", 2, "1080p", 30, 22)]
    [InlineData("auto", 3, "720p", 30, 22)]
    [InlineData("custom", 3, "1080p", 30, 15)]   // native on a 1440p screen steps to 1080p
    [InlineData("custom", 4, "720p", 30, 9)]
    public void Lighter_steps_add_up_from_the_chosen_quality(string preset, int relief, string resolution, int fps, int mbps)
    {
        // Fps 120 and 20 Mbps are the user's own values, which only the custom rows start from.
        // The auto rows start from what the 1080p screen allows.
        var s = new Settings { QualityPreset = preset, Resolution = "native", Fps = 120, BitrateMbps = 20 };
        var pc = Pc(height: preset == "auto" ? 1080 : 1440);
        // Each relief step lightens a bit more than the step before. On auto: step 1 cuts the
        // bitrate from 30 to 22, step 2 also drops to 30 fps, and step 3 also drops to 720p.
        var e = QualityPicker.Effective(s, pc, relief);
        Assert.Equal((resolution, fps, mbps), (e.Resolution, e.Fps, e.BitrateMbps));
        // Effective returns a separate result and leaves the Settings object as it was.
        Assert.Equal("native", s.Resolution);   // the person's own settings are untouched
    }

    // ---------------------------------------------------------------- retries and disk space

    [Fact]
    public void Retries_wait_twice_as_long_each_time_up_to_the_cap_and_a_success_forgets()
    {
        var backoff = new RetryBackoff(TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(60));
        var now = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        Assert.True(backoff.CanTry("game.exe", now));
        // All seven failures come at the same moment. The wait doubles from 2 s, and the sixth
        // would be 64 s, so it is held at the 60 s cap.
        var waits = Enumerable.Range(0, 7).Select(_ => backoff.Failed("game.exe", now).TotalSeconds).ToList();
        Assert.Equal([2, 4, 8, 16, 32, 60, 60], waits);
        // Keys ignore case, so "GAME.EXE" is still waiting at 59 s. The wait ends at exactly 60 s,
        // counted from the last failure.
        Assert.False(backoff.CanTry("GAME.EXE", now.AddSeconds(59)));
        Assert.True(backoff.CanTry("game.exe", now.AddSeconds(60)));
        Assert.True(backoff.CanTry("other.exe", now));

        backoff.Succeeded("game.exe");
        // Succeeded clears the count, so the next failure starts again from the 2 s base.
        Assert.Equal(2, backoff.Failed("game.exe", now).TotalSeconds);
        // Without its own waits it backs a game off from 30 s to 10 minutes.
        var game = new RetryBackoff(null, null);
        Assert.Equal(TimeSpan.FromSeconds(30), game.Failed("x", now));
        for (var i = 0; i < 10; i++) game.Failed("x", now);
        // With no waits given, it starts at 30 s and doubles: 30, 60, 120, 240, 480, then 960 is
        // held at 10 minutes. The extra failures in the loop only keep it at the cap.
        Assert.Equal(TimeSpan.FromMinutes(10), game.Failed("x", now));
    }

    [Fact]
    public void Low_disk_warnings_say_each_level_once_an_hour_and_critical_at_once()
    {
        const long GB = 1024L * 1024 * 1024;
        var warn = new LowDiskWarning();
        var t = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        Assert.Equal(LowDiskWarning.Level.None, warn.Check(50 * GB, t));
        Assert.Equal(LowDiskWarning.Level.Low, warn.Check(8 * GB, t));
        // Low was already said ten minutes ago, so 7 GB stays quiet within the hour.
        Assert.Equal(LowDiskWarning.Level.None, warn.Check(7 * GB, t.AddMinutes(10)));
        // Critical is a new, more serious level, so it is said even though Low was said 11 minutes
        // before.
        Assert.Equal(LowDiskWarning.Level.Critical, warn.Check(1 * GB, t.AddMinutes(11)));
        Assert.Equal(LowDiskWarning.Level.None, warn.Check(1 * GB, t.AddMinutes(30)));
        // Critical was said at minute 11, and minute 72 is more than an hour later, so it is said
        // again.
        Assert.Equal(LowDiskWarning.Level.Critical, warn.Check(1 * GB, t.AddMinutes(72)));
        // Space freed, then filling up again: said again at once.
        Assert.Equal(LowDiskWarning.Level.None, warn.Check(20 * GB, t.AddMinutes(80)));
        Assert.Equal(LowDiskWarning.Level.Low, warn.Check(9 * GB, t.AddMinutes(81)));
    }
}

/// <summary>Tests that read and write the one settings.json take turns.</summary>
static class SettingsFile
{
    /// <summary>
    /// The lock only works if every test that touches settings.json takes it; the Settings tests in
    /// this file do.
    /// </summary>
    public static readonly object Gate = new();
}
