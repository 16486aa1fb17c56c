using Xunit;

namespace POV.Tests;

/// <summary>The replay ring, its file on disk and journal, and the recorder's small rules.</summary>
public class RecordingTests : IDisposable
{
    readonly string dir = Directory.CreateTempSubdirectory("pov-recording-").FullName;

    public void Dispose()
    {
        try { Directory.Delete(dir, true); } catch (IOException) { }
    }

    // --- A tiny MPEG-TS stream: PAT, PMT (H.264 on PID 0x100), and video packets. ---

    const int Packet = 188;

    static byte[] Ts(int pid, bool start, byte[] payload, bool keyframe = false)
    {
        var p = new byte[Packet];
        Array.Fill(p, (byte)0xFF);
        p[0] = 0x47;
        p[1] = (byte)((start ? 0x40 : 0) | pid >> 8);
        p[2] = (byte)pid;
        int at = 4;
        if (keyframe)
        {
            p[3] = 0x30;            // adaptation field and payload
            p[4] = 1;               // adaptation field length
            p[5] = 0x40;            // random access indicator
            at = 6;
        }
        else p[3] = 0x10;
        payload.CopyTo(p, at);
        return p;
    }

    static byte[] Pat() => Ts(0, true, [0x00, 0x00, 0xB0, 13, 0x00, 0x01, 0xC1, 0x00, 0x00, 0x00, 0x01, 0xF0, 0x00, 1, 2, 3, 4]);

    static byte[] Pmt() => Ts(0x1000, true, [0x00, 0x02, 0xB0, 18, 0x00, 0x01, 0xC1, 0x00, 0x00, 0xE1, 0x00, 0xF0, 0x00,
        0x1B, 0xE1, 0x00, 0xF0, 0x00, 1, 2, 3, 4]);

    /// <summary>A video PES start with its PTS (90 kHz), a keyframe or not.</summary>
    static byte[] Frame(long pts, bool keyframe, byte marker) => Ts(0x100, true,
    [
        0, 0, 1, 0xE0, 0, 0, 0x80, 0x80, 5,
        (byte)(0x21 | (pts >> 29 & 0x0E)), (byte)(pts >> 22), (byte)((pts >> 14 & 0xFE) | 1), (byte)(pts >> 7), (byte)((pts << 1 & 0xFE) | 1),
        marker,
    ], keyframe);

    /// <summary>One chunk: a keyframe and <paramref name="more"/> packets after it, all marked.</summary>
    static byte[] Chunk(int number, int more)
    {
        var bytes = new List<byte>(Frame(number * 180_000L, true, (byte)number));
        for (int i = 0; i < more; i++) bytes.AddRange(Ts(0x100, false, [(byte)number, (byte)i]));
        return [.. bytes];
    }

    static void Feed(MemoryRing ring, byte[] bytes, int piece)
    {
        // Fed in odd-sized pieces, as a pipe hands them over: packets arrive split.
        for (int at = 0; at < bytes.Length; at += piece)
        {
            var part = bytes.AsSpan(at, Math.Min(piece, bytes.Length - at)).ToArray();
            ring.Feed(part, part.Length);
        }
    }

    static byte[] Join(params byte[][] parts) => parts.SelectMany(p => p).ToArray();

    static async Task<byte[]> ReadAsync(RingSnapshot snapshot)
    {
        using var ms = new MemoryStream();
        await snapshot.WriteToAsync(ms);
        snapshot.Dispose();
        return ms.ToArray();
    }

    static void WaitFor(Func<bool> done)
    {
        var until = DateTime.UtcNow.AddSeconds(10);
        while (!done() && DateTime.UtcNow < until) Thread.Sleep(10);
        Assert.True(done());
    }

    [Fact]
    public async Task Chunks_go_to_the_replay_file_wrap_round_and_read_back_in_order_with_a_journal()
    {
        var file = Path.Combine(dir, "buffer.povreplay");
        var journalPath = Path.Combine(dir, ReplayJournal.FileName);
        using var disk = ReplayDiskFile.Open(file, 1 << 20, _ => { });
        disk.Journal = ReplayJournal.Create(journalPath, disk.Capacity);
        disk.TrackTitles = () => ["Mix", "Game"];
        var ring = new MemoryRing(100);
        ring.AttachDisk(disk);

        // Ten chunks of 1000 packets (188,000 bytes) into a 1 MiB file: five fit, so the sixth
        // goes back to the start and the first ones are overwritten.
        var header = Pat().Concat(Pmt()).ToArray();
        Feed(ring, header, 1000);
        var chunks = Enumerable.Range(1, 10).Select(n => Chunk(n, 999)).ToList();
        foreach (var chunk in chunks) Feed(ring, chunk, 4099);
        WaitFor(() => disk.Backlog == 0 && disk.BytesWritten == 9 * 188_000L);

        // Written chunks freed their memory: only the chunk still being written is held.
        Assert.True(ring.RamBytes < 2 * 188_000, $"{ring.RamBytes} bytes in memory");
        var runs = ring.TakeRuns(100);
        var snapshot = Assert.Single(runs);
        // Chunks 1 to 4 were overwritten; 5 to 9 come from the file and 10 from memory, in order.
        Assert.Equal(header.Concat(chunks.Skip(4).SelectMany(c => c)).ToArray(), await ReadAsync(snapshot));
        Assert.Equal(6, ring.ChunkCount);

        // The journal lists the five chunks in the file, oldest first, their first bytes checked.
        var contents = ReplayJournal.Read(journalPath)!;
        var run = Assert.Single(contents.Runs);
        Assert.Equal("mpegts", run.Container);
        Assert.Equal(header, run.Header);
        Assert.Equal(["Mix", "Game"], run.TrackTitles);
        var listed = contents.Newest(TimeSpan.FromMinutes(5));
        Assert.Equal([4 * 188_000L, 0, 188_000, 2 * 188_000, 3 * 188_000], listed.Select(c => c.Pos));
        var bytes = File.ReadAllBytes(file);
        for (int i = 0; i < listed.Count; i++)
        {
            Assert.Equal(chunks[4 + i], bytes.AsSpan((int)listed[i].Pos, 188_000).ToArray());
            Assert.Equal(Crc32.Of(bytes.AsSpan((int)listed[i].Pos, 4096)), listed[i].Crc);
        }

        // A record torn by a crash is skipped, and the stretch to recover ends at the gap.
        var torn = File.ReadAllBytes(journalPath);
        torn[256 * 1024 + (int)(listed[2].Seq % ReplayJournal.Records) * 64 + 20] ^= 0xFF;
        File.WriteAllBytes(journalPath + ".torn", torn);
        Assert.Equal(listed.Skip(3).Select(c => c.Seq), ReplayJournal.Read(journalPath + ".torn")!.Newest(TimeSpan.FromMinutes(5)).Select(c => c.Seq));

        // A clean close leaves nothing to recover.
        Assert.True(ReplayJournal.IsDirty(journalPath));
        ring.DetachDisk();
        disk.Dispose();
        Assert.False(ReplayJournal.IsDirty(journalPath));
    }

    [Fact]
    public async Task A_restart_keeps_the_run_before_it_and_each_run_reads_back_with_its_own_tables()
    {
        var ring = new MemoryRing(100);
        var first = Pat().Concat(Pmt()).ToArray();
        // Bytes before the first packet are skipped until the stream's sync byte.
        Feed(ring, [0x00, 0x12, .. first, .. Chunk(1, 3), .. Chunk(2, 3)], 77);
        ring.Reset(100, keepData: true);
        var second = Pat().Concat(Pmt()).ToArray();
        second[Packet - 1] = 0x42; // the new stream's tables differ
        Feed(ring, [.. second, .. Chunk(3, 3)], 77);

        Assert.Equal(2, ring.Runs);
        var runs = ring.TakeRuns(3);
        Assert.Equal(2, runs.Count);
        Assert.Equal(Join(first, Chunk(1, 3), Chunk(2, 3)), await ReadAsync(runs[0]));
        Assert.Equal(Join(second, Chunk(3, 3)), await ReadAsync(runs[1]));
        // Two chunks asked for take only the newest of the earlier run.
        Assert.Equal(Join(first, Chunk(2, 3)), await ReadAsync(ring.TakeRuns(2)[0]));

        // A restart that doesn't keep the data starts from nothing.
        ring.Reset(100);
        Assert.Equal(0, ring.ChunkCount);
        Assert.Empty(ring.TakeRuns(10));
    }

    [Fact]
    public void The_ring_tells_how_far_the_stream_clock_fell_behind_and_what_began_since_a_moment()
    {
        var ring = new MemoryRing(10);
        Assert.Null(ring.LagSeconds);
        Feed(ring, [.. Pat(), .. Pmt(), .. Frame(0, true, 1)], Packet);
        Thread.Sleep(20);
        var between = DateTime.Now;
        Thread.Sleep(400);
        // 0.1 s of stream time in 0.4 s of wall time: about 0.3 s behind.
        Feed(ring, Frame(9_000, true, 2), Packet);
        Assert.InRange(ring.LagSeconds!.Value, 0.2, 1.5);
        Assert.Equal(1, ring.CountSince(between));
        Assert.Equal(2, ring.CountSince(between.AddMinutes(-1)));
    }

    [Fact]
    public void A_long_recording_copy_starts_with_the_tables_and_the_chunk_in_progress()
    {
        var ring = new MemoryRing(10);
        var header = Pat().Concat(Pmt()).ToArray();
        Feed(ring, [.. header, .. Chunk(1, 2), .. Chunk(2, 1)], 500);
        var path = Path.Combine(dir, "stream.ts");
        var file = new QueuedFileStream(path);
        ring.StartCapture(file);
        Feed(ring, Chunk(3, 2), 100);
        ring.StopCapture();
        Feed(ring, Chunk(4, 2), 100);
        file.Dispose();
        Assert.Equal([.. header, .. Chunk(2, 1), .. Chunk(3, 2)], File.ReadAllBytes(path));
    }

    // --- Where the replay goes ---

    static readonly long GiB = 1L << 30;

    static DriveFacts Drive(string root, bool? ssd, long freeGb, bool system = false, long totalGb = 1000) =>
        new(root, true, ssd, "NTFS", freeGb * GiB, totalGb * GiB, system, false);

    [Theory]
    // Memory when asked for.
    [InlineData("ram", "", false, null)]
    // The picked drive when it has room, even a hard drive.
    [InlineData("disk", @"D:\", true, @"D:\")]
    [InlineData("auto", @"D:\", true, @"D:\")]
    // Automatic: an SSD with room, the one Windows isn't on first.
    [InlineData("auto", "", true, @"E:\")]
    // The picked drive is full: the best other one, and it says why.
    [InlineData("disk", @"F:\", true, @"E:\")]
    public void The_replay_goes_where_the_setting_and_the_drives_allow(string storage, string picked, bool onDisk, string? drive)
    {
        var drives = new List<DriveFacts> { Drive(@"C:\", true, 100, system: true), Drive(@"D:\", false, 500), Drive(@"E:\", true, 200), Drive(@"F:\", true, 3) };
        var place = ReplayStore.Choose(storage, picked, drives, 4 * GiB, GiB, 16 * GiB, _ => 0);
        Assert.Equal(onDisk, place.OnDisk);
        Assert.Equal(drive, place.Drive);
        Assert.Equal(picked == @"F:\", place.Reason != null);
        Assert.Equal(GiB, place.RamCap);
    }

    [Fact]
    public void Without_an_SSD_the_replay_stays_in_memory_unless_memory_cant_hold_it()
    {
        var hardDrive = new List<DriveFacts> { Drive(@"D:\", false, 500) };
        Assert.False(ReplayStore.Choose("auto", "", hardDrive, 4 * GiB, GiB, 16 * GiB, _ => 0).OnDisk);
        // 6 GiB of replay on a 16 GiB PC is over the quarter memory may take.
        var big = ReplayStore.Choose("auto", "", hardDrive, 8 * GiB, 6 * GiB, 16 * GiB, _ => 0);
        Assert.True(big.OnDisk);
        Assert.Equal(4 * GiB, big.RamCap);
        // No drive with room: memory, and it says so; the file already there counts as room.
        var full = new List<DriveFacts> { Drive(@"D:\", true, 5, totalGb: 100) };
        Assert.NotNull(ReplayStore.Choose("disk", "", full, 4 * GiB, GiB, 16 * GiB, _ => 0).Reason);
        Assert.True(ReplayStore.Choose("disk", "", full, 4 * GiB, GiB, 16 * GiB, _ => 4 * GiB).OnDisk);
    }

    [Fact]
    public void The_replay_file_is_sized_for_the_peak_rate_and_memory_for_the_average()
    {
        // 120 s at 50 Mbps with four audio tracks.
        long ram = ReplayStore.RamEstimate(120, 50, 4);
        long file = ReplayStore.FileBytes(120, 50, 4);
        Assert.InRange(ram, 124 * 6_250_000L, 140 * 6_250_000L);
        Assert.True(file > ram * 1.4 && file % (64L << 20) == 0);
        Assert.Equal(256L << 20, ReplayStore.FileBytes(5, 2, 1));
        // What fits under the cap is what RamEstimate says fits.
        int seconds = ReplayStore.SecondsThatFitInRam(50, 4, 8 * GiB);
        Assert.True(ReplayStore.RamEstimate(seconds, 50, 4) <= ReplayStore.RamCap(long.MaxValue, 8 * GiB));
        Assert.True(ReplayStore.RamEstimate(seconds + 2, 50, 4) > ReplayStore.RamCap(long.MaxValue, 8 * GiB));
    }

    // --- The recorder's small rules ---

    [Fact]
    public void A_long_recordings_clock_leaves_the_pauses_out()
    {
        var t0 = new DateTime(2026, 1, 1, 10, 0, 0);
        var pauses = new List<PauseSpan> { new(t0.AddMinutes(2), t0.AddMinutes(5)), new(t0.AddMinutes(8), t0.AddMinutes(9)) };
        Assert.Equal(TimeSpan.FromMinutes(6), SessionClock.Recorded(t0, t0.AddMinutes(10), pauses));
        // A pause still running counts up to the end asked about.
        Assert.Equal(TimeSpan.FromMinutes(2), SessionClock.Recorded(t0, t0.AddMinutes(4), pauses));
        Assert.Equal(TimeSpan.FromMinutes(3), SessionClock.PausedBefore(t0.AddMinutes(7), pauses));
        Assert.Equal(TimeSpan.FromMinutes(1), SessionClock.PausedBefore(t0.AddMinutes(3), pauses));
    }

    [Theory]
    [InlineData("stream.ts", 1)]
    [InlineData("stream-2.mp4", 2)]
    [InlineData("stream-12.ts", 12)]
    [InlineData("info.json", 0)]
    [InlineData("session.mp4", 0)]
    public void Session_parts_are_numbered_by_name(string name, int number) =>
        Assert.Equal(number, SessionClock.PartFileNumber(name));

    [Fact]
    public void A_stalled_picture_is_restarted_after_ten_quiet_seconds_three_times_at_most()
    {
        var stall = new StallCheck();
        var start = new DateTime(2026, 1, 1, 10, 0, 0, DateTimeKind.Utc);
        Assert.False(stall.Stalled(start.AddSeconds(9), start.AddSeconds(1), start, true));
        // A window capture in the background sends no frames; that is no stall.
        Assert.False(stall.Stalled(start.AddSeconds(30), start.AddSeconds(1), start, false));
        Assert.True(stall.Stalled(start.AddSeconds(12), start.AddSeconds(1), start, true));
        // No chunk at all since the run started counts from the start.
        Assert.True(stall.Stalled(start.AddSeconds(11), null, start, true));
        Assert.True(stall.Stalled(start.AddSeconds(11), null, start, true));
        Assert.Equal(3, stall.Restarts);
        Assert.False(stall.Stalled(start.AddSeconds(60), null, start, true));
    }

    [Fact]
    public void Falling_further_behind_on_two_samples_steps_down_but_not_while_a_clip_saves()
    {
        var keepUp = new KeepUp();
        var now = DateTime.UtcNow;
        Assert.False(keepUp.Sample(now, 4, 60, 60, false, false));
        // A save in between starts the count over.
        Assert.False(keepUp.Sample(now, 6, 60, 60, false, true));
        Assert.False(keepUp.Sample(now, 8, 60, 60, false, false));
        Assert.True(keepUp.Sample(now, 10, 60, 60, false, false));
        // A steady lag is latency, not a pile-up.
        Assert.False(keepUp.Sample(now, 5, 60, 60, false, false));
        Assert.False(keepUp.Sample(now, 5, 60, 60, false, false));
        // Few frames from a source that sends every frame, three samples running.
        Assert.False(keepUp.Sample(now, null, 30, 60, true, false));
        Assert.False(keepUp.Sample(now, null, 30, 60, true, false));
        Assert.True(keepUp.Sample(now, null, 30, 60, true, false));
    }

    [Fact]
    public void Black_is_told_from_a_dark_scene_with_a_small_bright_HUD()
    {
        var black = new byte[576];
        Assert.True(DarkPicture.IsBlack(black));
        var hud = (byte[])black.Clone();
        for (int i = 33; i < 38; i++) hud[i] = 128;
        Assert.False(DarkPicture.IsBlack(hud));
        var (mean, lit, spread) = DarkPicture.Stats(hud);
        Assert.Equal(5 * 128 / 576d, mean, 6);
        Assert.Equal(5 / 576d, lit, 6);
        Assert.True(spread > 10);
        Assert.False(DarkPicture.IsBlack(Enumerable.Repeat((byte)90, 576).ToArray()));
    }
}
