/*
 * Holds the recorder's video blocks in memory, grouped into runs that each begin at a stream
 * restart, and optionally copies sealed blocks to a disk file. The writer opens a block with
 * StartChunk and fills Current; the next StartChunk, Seal or NewRun closes it, stores it, tags it
 * for the disk copy and trims the store to its bounds. NewRun either keeps the finished run, with
 * its opening header, or drops all history. TakeRuns and Take pin the newest blocks into
 * snapshots, one per run, so each snapshot can be decoded with its own header.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace POV;

/// <summary>
/// Where the recorder's blocks go: the ordered list of completed blocks since
/// the stream's last discontinuity, runs kept from before earlier
/// discontinuities (each with the header it opened with), plus the block being
/// written right now.
/// </summary>
public sealed class ChunkStore
{
    /// <summary>Every run but the latest, oldest first, with the header each opens with.</summary>
    private readonly List<(byte[] Header, List<BlockBuffer> Chunks)> earlier = [];
    private readonly List<BlockBuffer> chunks = [];
    /// <summary>
    /// Run numbers come from a counter shared by every store, so no two runs in the process share a
    /// number, and none of them is 0.
    /// </summary>
    private int run = Interlocked.Increment(ref lastRun);
    private int keep;

    // The optional disk copy: each sealed block carries the number of the run it belongs to, and the
    // first block placed for a run also carries the container and header that run opened with.
    private ReplayDiskFile disk;
    /// <summary>
    /// Number of the last run whose opening header the disk copy accepted; 0 matches no run, so
    /// after the disk is replaced the next sealed block carries its run's header again.
    /// </summary>
    private int journaledRun;
    public ReplayDiskFile Disk
    {
        get => disk;
        set { disk = value; journaledRun = 0; }
    }
    public string Container { get; set; } = "mpegts";
    public Func<byte[]> HeaderSource { get; set; }
    /// <summary>Blocks held in RAM stay under this bound, oldest evicted first. 0 = unlimited.</summary>
    public long MaxRamBytes { get; set; }
    private static int lastRun;

    public ChunkStore(int keep) => this.keep = keep;

    /// <summary>The block new bytes go into; null after a seal until the next StartChunk.</summary>
    public BlockBuffer Current { get; private set; }

    /// <summary>
    /// Includes the block still being written, unlike the stored count that Trim checks against
    /// keep.
    /// </summary>
    public int Count => earlier.Sum(r => r.Chunks.Count) + chunks.Count + (Current != null ? 1 : 0);
    public long Bytes => All().Sum(c => c.Length);
    public long RamBytes => All().Where(c => c.InRam).Sum(c => c.Length);
    public int Runs => earlier.Count + (chunks.Count > 0 || Current != null ? 1 : 0);

    private IEnumerable<BlockBuffer> All() => earlier.SelectMany(r => r.Chunks).Concat(chunks).Concat(Current != null ? new[] { Current } : []);

    public BlockBuffer StartChunk(DateTime now)
    {
        // Closing the previous block first means at most one block is ever open.
        Seal();
        return Current = new BlockBuffer(now);
    }

    public void Seal()
    {
        var cur = Current;
        if (cur == null)
            return;
        Current = null;
        // Empty blocks and blocks flagged by DiscardAll are released rather than stored.
        if (cur.DiscardWhenSealed || cur.Length == 0)
        {
            cur.ReleaseFromRing();
            return;
        }

        chunks.Add(cur);
        if (Disk != null)
        {
            cur.Run = run;
            // Only the first block placed for a run carries the container and header; if Place
            // fails, journaledRun stays unchanged and the next block retries.
            bool openRun = journaledRun != run && HeaderSource != null;
            if (openRun)
                cur.RunStart = (Container, HeaderSource());
            if (Disk.Place(cur) && openRun)
                journaledRun = run;
        }

        Trim();
    }

    /// <summary>
    /// A new run's first header has arrived: close the current one and start
    /// the next empty. When <paramref name="keepPrevious"/> the finished run
    /// stays (with the header it opened with, which the caller passes in — the
    /// live one is now the new header); otherwise it and all earlier runs are
    /// released at once. <paramref name="keepChunks"/> becomes the block bound.
    /// </summary>
    public void NewRun(byte[] previousHeader, bool keepPrevious, int keepChunks)
    {
        // Sealing before the run number changes leaves the open block tagged as part of the
        // finished run.
        Seal();
        // An empty finished run is never kept, so every entry in earlier has at least one block,
        // which OldestChunk relies on.
        if (keepPrevious && chunks.Count > 0)
            earlier.Add((previousHeader, [.. chunks]));
        else
            foreach (var c in chunks)
                c.ReleaseFromRing();
        chunks.Clear();
        if (!keepPrevious)
        {
            foreach (var r in earlier)
                foreach (var c in r.Chunks)
                    c.ReleaseFromRing();
            earlier.Clear();
        }

        keep = keepChunks;
        run = Interlocked.Increment(ref lastRun);
        Trim();
    }

    /// <summary>Release the oldest stored block while it is lost or over the count or RAM bound.</summary>
    public void Trim()
    {
        while (true)
        {
            int stored = earlier.Sum(r => r.Chunks.Count) + chunks.Count;
            var oldest = OldestChunk();
            if (oldest == null)
                return;
            // Requiring more than one stored block means RAM pressure alone never evicts the last
            // stored block; RamBytes also counts Current, which is never evicted here.
            bool ramOver = MaxRamBytes > 0 && stored > 1 && RamBytes > MaxRamBytes;
            // Only the front block is checked for Lost, so a lost block behind a kept one waits
            // until it reaches the front. Example: keep 3 with 4 stored removes one block, then
            // stops.
            if (!oldest.Lost && stored <= keep && !ramOver)
                return;
            RemoveOldest();
        }
    }

    private BlockBuffer OldestChunk() => earlier.Count > 0 ? earlier[0].Chunks[0] : chunks.Count > 0 ? chunks[0] : null;

    private void RemoveOldest()
    {
        if (earlier.Count > 0)
        {
            var run = earlier[0].Chunks;
            run[0].ReleaseFromRing();
            run.RemoveAt(0);
            if (run.Count == 0)
                earlier.RemoveAt(0);
        }
        else
        {
            chunks[0].ReleaseFromRing();
            chunks.RemoveAt(0);
        }
    }

    /// <summary>
    /// Snapshots covering the last <paramref name="chunkCount"/> blocks, split
    /// at stream boundaries, each pinned for one independent decode. Every run
    /// opens with its own header; empty snapshots are dropped, the rest oldest
    /// first and in order.
    /// </summary>
    public List<RingSnapshot> TakeRuns(int chunkCount, byte[] currentHeader)
    {
        Trim();
        var result = new List<RingSnapshot>();
        // Walks newest to oldest: the current run first, then earlier runs, taking only what is
        // still missing. Example: chunkCount 5, current run with 3 blocks, and a previous run of 4
        // gives 3 blocks plus that run's last 2.
        var current = Current != null ? chunks.Append(Current).ToList() : chunks.ToList();
        var selected = current.TakeLast(chunkCount).ToList();
        int remaining = chunkCount - selected.Count;
        result.Add(Pin(currentHeader, selected));
        for (int i = earlier.Count - 1; i >= 0 && remaining > 0; i--)
        {
            var part = earlier[i].Chunks.TakeLast(remaining).ToList();
            remaining -= part.Count;
            // Inserting at the front keeps the result ordered oldest first.
            result.Insert(0, Pin(earlier[i].Header, part));
        }
        foreach (var r in result.Where(r => r.IsEmpty).ToList())
            r.Dispose();
        return result.Where(r => !r.IsEmpty).ToList();
    }

    /// <summary>
    /// Blocks in the current run that started at or after <paramref name="time"/>.
    /// </summary>
    public int CountSince(DateTime time) =>
        chunks.Count(c => c.Started >= time) + (Current?.Started >= time ? 1 : 0);

    /// <summary>
    /// A snapshot covering exactly the last <paramref name="chunkCount"/> blocks.
    /// </summary>
    public RingSnapshot Take(int chunkCount, byte[] currentHeader)
    {
        // Unlike TakeRuns, this reads only the current run and does not trim first.
        var all = Current != null ? chunks.Append(Current).ToList() : chunks.ToList();
        var selected = all.TakeLast(chunkCount).ToList();
        return Pin(currentHeader, selected);
    }

    /// <summary>
    /// Lends the selected blocks to a snapshot, skipping any that can no longer be pinned.
    /// </summary>
    private RingSnapshot Pin(byte[] header, List<BlockBuffer> selected)
    {
        var parts = new List<SnapshotPart>();
        foreach (var c in selected)
            c.TryPin(parts);
        // The disk copy is handed to the snapshot along with whatever parts were pinned.
        return new RingSnapshot(header, parts, Disk);
    }

    public void DiscardAll()
    {
        foreach (var r in earlier)
            foreach (var c in r.Chunks)
                c.ReleaseFromRing();
        earlier.Clear();
        foreach (var c in chunks)
            c.ReleaseFromRing();
        chunks.Clear();
        // The open block is still being written, so it is only flagged; Seal releases it later.
        if (Current != null)
            Current.DiscardWhenSealed = true;
    }

    /// <summary>
    /// Drops the disk copy and evicts the blocks that are no longer held in RAM;
    /// returns how many were evicted.
    /// </summary>
    public int DetachDisk()
    {
        // Going through the property also resets journaledRun.
        Disk = null;
        int freed = 0;
        // Iterates over a copy of the block list.
        foreach (var c in All().ToList())
            if (!c.InRam && c.TryEvict())
                freed++;
        Trim();
        return freed;
    }
}
