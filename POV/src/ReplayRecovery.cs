using System.Globalization;
using System.IO;

namespace POV;

/// <summary>
/// Turns the replay a crash left behind into a clip — the safety net behind the disk buffer.
///  The buffer file holds the recent seconds of the replay. After a hard crash, the next launch
///  finds its journal (a small map kept beside it) and this joins the pieces, with FFmpeg, into
///  a normal MP4, <c>Recovered replay yyyy-MM-dd HH.mm.ss.mp4</c>. A recovered replay that
///  isn't saved within 24 hours is moved to the Recycle Bin.
/// 
/// Pieces that can't be trusted are left out rather than joined into the file; the rest still play.
/// 
/// The video is copied without re-encoding, so this costs little CPU.
/// </summary>
public static class ReplayRecovery
{
    /// <summary>Where recovered replays wait to be saved — under the app's data folder, or a temporary folder while a self-check runs.</summary>
    public static string PendingFolder => TestRig.Active ? Path.Combine(Path.GetTempPath(), $"POV-selfcheck-recovered-{Environment.ProcessId}") : Path.Combine(Settings.AppDataDir, "Recovered");

    /// <summary>A tiny file in the app's data folder: where the last session's replay journal lived. Read at the next launch, only to find a journal that still wants recovering.</summary>
    private static string PointerFile => Path.Combine(Settings.AppDataDir, "replay-journal.txt");

    /// <summary>Remembers where this session's replay journal is, for the next launch to find if this one dies.</summary>
    public static void Remember(string journalPath)
    {
        // A self-check never touches the pointer file, so a real session's crash record survives
        // it.
        if (TestRig.Active) return;
        try { File.WriteAllText(PointerFile, journalPath); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>The journal of a replay that never finished — or <c>null</c>. Called at startup, before this launch opens its own.</summary>
    public static string? DirtyJournal()
    {
        try
        {
            if (!File.Exists(PointerFile)) return null;
            var path = File.ReadAllText(PointerFile).Trim();
            // An empty pointer file counts as nothing to recover.
            return path.Length > 0 && ReplayJournal.IsDirty(path) ? path : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// Joins a finished replay's pieces into <c>Recovered replay yyyy-MM-dd HH.mm.ss.mp4</c>,
    ///  the newest <paramref name="longest"/> seconds of it. The result carries no file when
    ///  there's nothing to recover. Unless <paramref name="markClean"/> is false, the journal
    ///  is flagged as handled afterwards, whatever the outcome.
    /// </summary>
    public static async Task<Result?> RecoverAsync(string ffmpeg, string journalPath, string outputFolder, TimeSpan longest, Action<string> log, bool markClean = true)
    {
        try
        {
            var contents = ReplayJournal.Read(journalPath);
            if (contents is null) return new(null, 0, 0, 0, "nothing to recover");
            var ring = Path.Combine(Path.GetDirectoryName(journalPath)!, ReplayStore.FileName);

            var stretch = contents.Newest(longest);
            if (stretch.Count == 0) return new(null, 0, 0, 0, "the replay held nothing that can be played");
            // The header, container and track titles all come from the run of the oldest kept
            // piece. First throws InvalidOperationException when no run matches, and the catch
            // below handles that.
            var run = contents.Runs.First(r => r.Id == stretch[0].Run);

            // A piece whose first bytes no longer match the journal's checksum was overwritten
            //  or never finished; it is left out.
            using var ringStream = new FileStream(ring, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 64 * 1024);
            var good = new List<JournalChunk>();
            var scratch = new byte[4096];
            foreach (var chunk in stretch)
            {
                // Only the first 4096 bytes of a piece are checked, or the whole piece if it is
                // shorter, so damage past that point still gets through.
                var wanted = (int)Math.Min(scratch.Length, chunk.Length);
                ringStream.Position = chunk.Pos;
                ringStream.ReadExactly(scratch.AsSpan(0, wanted));
                if (Crc32.Of(scratch.AsSpan(0, wanted)) == chunk.Crc) good.Add(chunk);
            }
            var bad = stretch.Count - good.Count;
            if (bad > 0) log($"replay recovery: {bad} damaged piece{(bad == 1 ? "" : "s")} left out");
            if (good.Count == 0) return new(null, 0, 0, bad, "the replay file was damaged");

            Directory.CreateDirectory(outputFolder);
            var started = good[0].StartedUtc.ToLocalTime();
            // The invariant culture keeps the date in the name to fixed digits and separators
            // whatever the user's locale is.
            var path = Path.Combine(outputFolder, string.Create(CultureInfo.InvariantCulture, $"Recovered replay {started:yyyy-MM-dd HH.mm.ss}.mp4"));

            var args = new List<string>
            {
                "-hide_banner", "-loglevel", "error",
                "-f", run.Container == "mp4" ? "mp4" : "mpegts", "-i", "pipe:0",
                "-map", "0", "-c", "copy", "-movflags", "+faststart",
                "-metadata", "title=Recovered replay",
            };
            // Each audio track gets both a title and a handler_name, so players that read either
            // one show the name.
            for (var track = 0; track < run.TrackTitles.Length; track++)
                args.AddRange(["-metadata:s:a:" + track, "title=" + run.TrackTitles[track], "-metadata:s:a:" + track, "handler_name=" + run.TrackTitles[track]]);
            args.AddRange(["-y", path]);

            var (code, text) = await Ffmpeg.RunWithInputAsync(ffmpeg, args, async input =>
            {
                // The run's header goes in ahead of every piece so that ffmpeg can tell the
                // stream's layout before any piece data arrives.
                await input.WriteAsync(run.Header);
                // A 1 MiB buffer caps the memory used however large a piece is.
                var buffer = new byte[1 << 20];
                foreach (var chunk in good)
                {
                    // Pieces sit wherever the ring put them, so each one is read from its own
                    // offset and not taken to follow the piece before it.
                    ringStream.Position = chunk.Pos;
                    var left = chunk.Length;
                    while (left > 0)
                    {
                        var n = (int)Math.Min(buffer.Length, left);
                        await ringStream.ReadExactlyAsync(buffer.AsMemory(0, n));
                        await input.WriteAsync(buffer.AsMemory(0, n));
                        left -= n;
                    }
                }
            }, TimeSpan.FromMinutes(10));

            // A zero exit code alone isn't trusted; the output file must exist too.
            if (code != 0 || !File.Exists(path))
            {
                log("replay recovery: ffmpeg couldn't write the video: " + Ffmpeg.LastLine(text));
                return new(null, 0, good.Count, bad, "the video couldn't be written");
            }

            // This measures from the start of the first piece to the start of the last one, and
            // the 2 is added on top. With starts at 10:00:00 and 10:00:28 the result is 30 s.
            var seconds = (good[^1].StartedUtc - good[0].StartedUtc).TotalSeconds + 2;
            log($"replay recovery: {good.Count} pieces (about {seconds:0} s) → {path}");
            return new(path, seconds, good.Count, bad, null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            log("replay recovery failed: " + ex.Message);
            return new(null, 0, 0, 0, ex.Message);
        }
        finally
        {
            // A question already asked must not be asked again tomorrow, whatever the answer was.
            if (markClean) ClearDirty(journalPath);
        }
    }

    /// <summary>Flags a journal as not needing recovery. A journal too short to hold the flag, or one that can't be opened, is left alone.</summary>
    private static void ClearDirty(string journalPath)
    {
        try
        {
            using var stream = new FileStream(journalPath, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
            if (stream.Length < 13) return;
            // Byte 12 of the journal holds the dirty flag, so a journal shorter than 13 bytes has
            // no flag to clear.
            stream.Position = 12;
            stream.WriteByte(0);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>The recovered replays, oldest first, that are still waiting to be saved.</summary>
    public static List<string> Pending()
    {
        try
        {
            // The file names embed yyyy-MM-dd HH.mm.ss, so sorting by name also sorts by age.
            return !Directory.Exists(PendingFolder) ? []
                : Directory.GetFiles(PendingFolder, "*.mp4").OrderBy(f => f).ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return []; }
    }

    /// <summary>Throws out a recovered replay that was never saved and has been waiting more than 24 hours.</summary>
    public static void DiscardOld(Action<string> log)
    {
        foreach (var file in Pending())
        {
            try
            {
                // Both sides of this comparison are local time, and age is counted from the last
                // write.
                if (DateTime.Now - File.GetLastWriteTime(file) < TimeSpan.FromHours(24)) continue;
                // Recycle, never delete outright: if it ever does matter, it's in the bin.
                if (SafeDelete.RecycleOrSkip(file, log)) log("replay recovery: " + Path.GetFileName(file) + " wasn't saved within 24 h; moved to the Recycle Bin");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>What <see cref="RecoverAsync"/> managed: the file it wrote, how long it runs, how many pieces went in and how many were left out, and what went wrong if anything did.</summary>
    public sealed record Result(string? File, double Seconds, int Pieces, int Bad, string? Problem);
}
