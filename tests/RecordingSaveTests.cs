/*
 * Tests how a failed clip save is classified and reported, how long a save waits and how much disk
 * it plans for, how CpuStandIn scales settings to a thread count, and how ReplayRecovery treats a
 * crashed replay file. The recovery test builds a real replay file and journal through MemoryRing,
 * copies them while still open to imitate a crash, damages every chunk and checks that recovery
 * reports it once.
 */
using Xunit;

namespace POV.Tests;

/// <summary>The recorder's rules around a save and a recovery (ClipNotSavedException, Ffmpeg,
/// SafeDelete, and SafeFile for Settings).</summary>
public class RecordingSaveTests : IDisposable
{
    /// <summary>
    /// Each test gets its own temporary folder, removed again by Dispose.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory("pov-recording-").FullName;

    public void Dispose()
    {
        // An IOException from a file still held open is ignored so cleanup can't fail a test.
        try { Directory.Delete(dir, true); } catch (IOException) { }
    }

    /// <summary>
    /// The two IOException rows differ in message and HResult; only the one carrying both maps to
    /// DiskFull, while any other I/O or InvalidOperationException error maps to WriteFailed.
    /// </summary>
    public static TheoryData<Exception, NotSaved> Failures => new()
    {
        { new ClipNotSavedException(NotSaved.JustStarted, null, null), NotSaved.JustStarted },
        { new IOException("There is not enough space on the disk.", unchecked((int)0x80070070)), NotSaved.DiskFull },
        { new IOException("The device is not ready."), NotSaved.WriteFailed },
        { new TimeoutException(), NotSaved.TimedOut },
        { new InvalidOperationException("ffmpeg couldn't assemble the video"), NotSaved.WriteFailed },
    };

    [Theory]
    [MemberData(nameof(Failures))]
    public void A_failed_save_is_classified_by_what_went_wrong(Exception error, NotSaved why) =>
        Assert.Equal(why, SaveCheck.Classify(error));

    [Fact]
    public void A_save_while_not_recording_names_the_most_telling_reason()
    {
        // The earliest true flag decides: the first gives RecordingOff, the second PausedByUser,
        // and the third WaitingForCard with the card as detail, or WaitingForGame when there is no
        // card.
        Assert.Equal((NotSaved.RecordingOff, null), SaveCheck.WhyNotRecording(new(true, true, true, "card", "error")));
        Assert.Equal((NotSaved.PausedByUser, null), SaveCheck.WhyNotRecording(new(false, true, true, "card", "error")));
        Assert.Equal((NotSaved.WaitingForCard, "card"), SaveCheck.WhyNotRecording(new(false, false, true, "card", "error")));
        Assert.Equal((NotSaved.WaitingForGame, null), SaveCheck.WhyNotRecording(new(false, false, true, null, "error")));
        // With all three flags false, an error gives StartFailed with that error; no error means
        // JustStarted.
        Assert.Equal((NotSaved.StartFailed, "error"), SaveCheck.WhyNotRecording(new(false, false, false, null, "error")));
        Assert.Equal((NotSaved.JustStarted, null), SaveCheck.WhyNotRecording(new(false, false, false, null, null)));
        // The detail is what the overlay says when there is one.
        Assert.Equal("error", SaveCheck.Message(NotSaved.StartFailed, "error", "resume").Item2);
        Assert.Equal("resume", SaveCheck.Message(NotSaved.PausedByUser, null, "resume").Item2);
    }

    [Fact]
    public void A_save_waits_for_a_lagging_recording_and_sizes_its_disk_need()
    {
        // No lag and 0.3 s of lag wait nothing, 2.2 s waits 4 s, and 30 s is held to 10 s.
        Assert.Equal(TimeSpan.Zero, SaveCheck.CatchUpWait(null));
        Assert.Equal(TimeSpan.Zero, SaveCheck.CatchUpWait(0.3));
        Assert.Equal(TimeSpan.FromSeconds(4), SaveCheck.CatchUpWait(2.2));
        Assert.Equal(TimeSpan.FromSeconds(10), SaveCheck.CatchUpWait(30));
        long gib = 1L << 30;
        // Pieces and the joined clip, a watermark drawing it once more.
        Assert.True(SaveCheck.PeakBytes(gib, false) > 2 * gib && SaveCheck.PeakBytes(gib, true) > 3 * gib);
        // A 20 GiB copy gets at most an hour, and even an empty one gets at least a minute.
        Assert.True(SaveCheck.CopyBudget(20L << 30) <= TimeSpan.FromHours(1) && SaveCheck.CopyBudget(0) >= TimeSpan.FromMinutes(1));
    }

    [Fact]
    public void The_processor_standing_in_caps_the_picture_to_what_its_threads_can_carry()
    {
        var settings = new Settings();
        // Normalize runs first, then the three values under test are set over it.
        settings.Normalize();
        settings.Resolution = "native";
        settings.Fps = 144;
        settings.BitrateMbps = 50;
        var small = CpuStandIn.Cap(settings, 4);
        // With 4 threads, native at 144 fps and 50 Mbps drops to 720p, 30 fps and 10 Mbps.
        Assert.Equal(("720p", 30, 10), (small.Resolution, small.Fps, small.BitrateMbps));
        Assert.Equal("ultrafast", CpuStandIn.Preset(4));
        settings.Resolution = "720p";
        settings.Fps = 30;
        var big = CpuStandIn.Cap(settings, 32);
        // With 32 threads, 720p at 30 fps is kept and only the bitrate drops, from 50 to 35 Mbps.
        Assert.Equal(("720p", 30, 35), (big.Resolution, big.Fps, big.BitrateMbps));
        // The settings themselves are left as they were.
        Assert.Equal(50, settings.BitrateMbps);
    }

    [Fact]
    public async Task Recovery_leaves_out_damaged_pieces_and_asks_only_once()
    {
        // A replay file and journal as a crash leaves them: three chunks written, never closed.
        var journal = Path.Combine(dir, ReplayJournal.FileName);
        var disk = ReplayDiskFile.Open(Path.Combine(dir, "buffer.povreplay"), 1 << 20, _ => { });
        disk.Journal = ReplayJournal.Create(journal, disk.Capacity);
        var ring = new MemoryRing(10);
        ring.AttachDisk(disk);
        var pat = new byte[188];
        pat[0] = 0x47; pat[1] = 0x40; pat[3] = 0x10;
        new byte[] { 0, 0, 0xB0, 13, 0, 1, 0xC1, 0, 0, 0, 1, 0xF0, 0 }.CopyTo(pat, 4);
        var pmt = new byte[188];
        pmt[0] = 0x47; pmt[1] = 0x50; pmt[3] = 0x10;
        new byte[] { 0, 2, 0xB0, 18, 0, 1, 0xC1, 0, 0, 0xE1, 0, 0xF0, 0, 0x1B, 0xE1, 0, 0xF0, 0 }.CopyTo(pmt, 4);
        // The two 188-byte packets, 376 bytes, come before any chunk.
        ring.Feed([.. pat, .. pmt], 376);
        for (int n = 0; n < 4; n++)
        {
            var key = new byte[188 * 30];
            // Each chunk is 30 packets, 5640 bytes, with byte 4 of every packet set to the chunk
            // number so chunks differ.
            for (int i = 0; i < 30; i++) { key[i * 188] = 0x47; key[i * 188 + 1] = 0x01; key[i * 188 + 3] = 0x10; key[i * 188 + 4] = (byte)n; }
            key[1] = 0x41; key[3] = 0x30; key[4] = 1; key[5] = 0x40;
            ring.Feed(key, key.Length);
        }
        var until = DateTime.UtcNow.AddSeconds(10);
        while (disk.BytesWritten < 3 * 188 * 30 && DateTime.UtcNow < until) Thread.Sleep(10);
        // What the crash leaves behind, as the next start finds it: a copy, since this process
        // still holds the files.
        var crash = Directory.CreateDirectory(Path.Combine(dir, "crash")).FullName;
        File.Copy(Path.Combine(dir, "buffer.povreplay"), Path.Combine(crash, "buffer.povreplay"));
        File.Copy(journal, Path.Combine(crash, ReplayJournal.FileName));
        // Detaching and disposing closes the original journal cleanly, which is why the dirty
        // state was copied first.
        ring.DetachDisk();
        disk.Dispose();
        journal = Path.Combine(crash, ReplayJournal.FileName);
        Assert.True(ReplayJournal.IsDirty(journal));
        var chunks = ReplayJournal.Read(journal)!.Newest(TimeSpan.FromMinutes(5));
        Assert.Equal(3, chunks.Count);

        // Every piece's first bytes damaged: nothing is joined, and ffmpeg is never needed.
        using (var file = new FileStream(Path.Combine(crash, "buffer.povreplay"), FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite))
            foreach (var chunk in chunks) { file.Position = chunk.Pos + 100; file.WriteByte(0xAA); }
        var lines = new List<string>();
        // The ffmpeg path is not a real program; since no chunk survives there is nothing to join
        // and it is never started.
        var result = await ReplayRecovery.RecoverAsync("no-ffmpeg", journal, Path.Combine(dir, "out"), TimeSpan.FromMinutes(5), lines.Add);
        Assert.NotNull(result);
        Assert.Null(result.File);
        Assert.Equal(3, result.Bad);
        Assert.Contains(lines, l => l.Contains("3 damaged pieces left out"));
        // Asked once: the journal reads clean afterwards, and a second try finds nothing.
        Assert.False(ReplayJournal.IsDirty(journal));
        // The second run reads the now clean journal and reports a problem instead of a result.
        Assert.Equal("nothing to recover", (await ReplayRecovery.RecoverAsync("no-ffmpeg", journal, dir, TimeSpan.FromMinutes(5), lines.Add))!.Problem);
    }
}
