using System.Buffers;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.Versioning;

namespace POV;

/// <summary>
/// A ring section's bytes, held in pooled 64 KiB blocks until they are only needed from the replay
/// file on disk. Reference-counted, so snapshots can keep reading a section the ring has let go.
/// </summary>
public sealed class BlockBuffer {
    public const int BlockSize = 65536;
    /// <summary>
    /// Caps the shared pool at 256 blocks, 16 MiB, across all buffers.
    /// </summary>
    const int MaxPooled = 256;

    readonly object sync = new();
    readonly List<byte[]> blocks = new();
    /// <summary>
    /// Bytes filled in the last block; every earlier block is full. For example, Length 150000
    /// fills two blocks and 18928 bytes of a third.
    /// </summary>
    int used;
    static readonly ConcurrentBag<byte[]> pool = new();
    /// <summary>
    /// Tracks the pool size for the cap. The bag and the count are updated separately, so they can
    /// briefly differ.
    /// </summary>
    static int pooled;

    /// <summary>The section's position in the replay file, or -1 while it has none.</summary>
    public long DiskPos { get; private set; } = -1;

    /// <summary>Number of holders; the ring holds the first.</summary>
    int refs = 1;

    /// <summary>Cleared once the ring has released this section.</summary>
    bool ringHolds = true;

    public BlockBuffer(DateTime started) {
        Started = started;
    }

    public DateTime Started { get; }

    public long Length { get; private set; }

    /// <summary>True once eviction dropped the section while its data was only on disk.</summary>
    public bool Lost { get; private set; }

    /// <summary>True while blocks in memory hold the section's bytes, or the section is empty.</summary>
    public bool InRam {
        get {
            // An empty section counts as in memory even though it has no blocks.
            lock (sync) return blocks.Count > 0 || Length == 0;
        }
    }

    public bool DiscardWhenSealed { get; set; }

    public int Run { get; set; }

    public (string Name, byte[] Bytes)? RunStart { get; set; }

    public void Write(ReadOnlySpan<byte> data) {
        lock (sync) {
            while (data.Length > 0) {
                if (blocks.Count == 0 || used == BlockSize) {
                    blocks.Add(Rent());
                    used   = 0;
                }
                // For example, with used at 60000 and 10000 bytes left, 5536 go here and 4464
                // start a new block.
                var chunk = Math.Min(BlockSize - used, data.Length);
                data.Slice(0, chunk).CopyTo(blocks[blocks.Count - 1].AsSpan(used));
                used   += chunk;
                Length += chunk;
                data    = data.Slice(chunk);
            }
        }
    }

    /// <summary>Appends the current blocks to <paramref name="into"/>, under the lock.</summary>
    public void AddSegments(List<System.ArraySegment<byte>> into) {
        lock (sync) {
            for (var i = 0; i < blocks.Count; i++) {
                into.Add(new(blocks[i], 0, i == blocks.Count - 1 ? used : BlockSize));
            }
        }
    }

    /// <summary>Snapshot of the current blocks as read-only memory.</summary>
    public List<ReadOnlyMemory<byte>> Memory() {
        // The memory wraps the pooled arrays without copying. It is valid only while the caller
        // holds a share, because freed blocks are reused by other buffers.
        var mem = new List<ReadOnlyMemory<byte>>();
        lock (sync) {
            for (var i = 0; i < blocks.Count; i++) {
                mem.Add(new(blocks[i], 0, i == blocks.Count - 1 ? used : BlockSize));
            }
        }
        return mem;
    }

    /// <summary>Writes the current content under the lock, so it never races the writer.</summary>
    public void WriteTo(Stream output) {
        lock (sync) {
            for (var i = 0; i < blocks.Count; i++) {
                output.Write(blocks[i], 0, i == blocks.Count - 1 ? used : BlockSize);
            }
        }
    }

    public void Retain() {
        lock (sync) refs++;
    }

    /// <summary>
    /// Takes a share. False if the section is already gone (every holder released, or evicted).
    /// </summary>
    public bool TryRetain() {
        lock (sync) {
            // refs at 0 means the blocks are already back in the pool. Lost means no copy is left
            // anywhere.
            if (Lost || refs == 0) return false;
            refs++;
            return true;
        }
    }

    /// <summary>
    /// Takes a share and adds the section's current blocks, or its disk position, to
    /// <paramref name="into"/>. False if the section is already gone.
    /// </summary>
    public bool TryPin(List<SnapshotPart> into) {
        lock (sync) {
            if (Lost || refs == 0) return false;
            refs++;
            // An empty section pins as an empty segment list, never as a disk read.
            if (blocks.Count > 0 || Length == 0) { // still in memory
                var segs = new List<System.ArraySegment<byte>>();
                for (var i = 0; i < blocks.Count; i++) {
                    segs.Add(new(blocks[i], 0, i == blocks.Count - 1 ? used : BlockSize));
                }
                into.Add(new(this, segs, -1, Length));
            } else {
                into.Add(new(this, null, DiskPos, Length));
            }
            return true;
        }
    }

    public void Release() {
        lock (sync) {
            // At zero the blocks go back to the pool. When only the ring's share remains and the
            // file holds a copy, the blocks are freed too, and later pins read from disk.
            refs--;
            if (refs == 0) {
                FreeBlocks();
            } else if (refs == 1 && ringHolds && DiskPos >= 0) {
                FreeBlocks(); // the only thing left is the redundant file copy
            }
        }
    }

    /// <summary>Drops the ring's reference, once.</summary>
    public void ReleaseFromRing() {
        lock (sync) {
            // A second call does nothing, so the ring's share is never released twice.
            if (!ringHolds) return;
            ringHolds = false;
        }
        Release();
    }

    /// <summary>Records where the section's data landed in the replay file.</summary>
    public void OnDisk(long pos) {
        lock (sync) {
            // Recording the position frees nothing. The blocks go only when a later release brings
            // the count back to the ring's share alone.
            DiskPos = pos;
        }
    }

    /// <summary>Ring eviction. False when a snapshot still reads the blocks and they have to wait.</summary>
    public bool TryEvict() {
        lock (sync) {
            if (refs == 0) return true; // already released by every holder
            // Any snapshot share, or a ring that already let go, makes the caller wait and retry.
            if (refs != 1 || !ringHolds) return false;
            // With the data only on disk, eviction loses it and later pins fail. With blocks still
            // in memory, the file position is forgotten, so a later release cannot free the only
            // copy.
            if (blocks.Count == 0) {
                Lost = true;
            } else {
                DiskPos = -1;
            }
            return true;
        }
    }

    void FreeBlocks() {
        // Returned arrays go to the shared pool and may be reused by any buffer, so segments
        // handed out earlier must not be read afterwards.
        foreach (var b in blocks) Return(b);
        blocks.Clear();
    }

    static byte[] Rent()         {
        if (pool.TryTake(out var b)) {
            Interlocked.Decrement(ref pooled);
            return b;
        }

        return new byte[BlockSize];
    }

    static void       Return(byte[] block) {
        // Incrementing first reserves a slot. Over the cap, the slot is undone and the array is
        // left to the garbage collector.
        if (Interlocked.Increment(ref pooled) <= MaxPooled) {
            pool.Add(block);
        } else {
            Interlocked.Decrement(ref pooled);
        }
    }
}

/// <summary>A section pinned for a snapshot: its blocks, or its position in the replay file.</summary>
public sealed record SnapshotPart(BlockBuffer Chunk, List<System.ArraySegment<byte>>? Ram, long DiskPos, long Length);

/// <summary>
/// A captured copy of the ring. Its sections stay pinned until written out, so it must be disposed.
/// </summary>
public sealed class RingSnapshot : IDisposable {
    readonly byte[] header;
    readonly List<SnapshotPart> parts;
    readonly ReplayDiskFile? disk;
    int released;

    public RingSnapshot(byte[] header, List<SnapshotPart> parts, ReplayDiskFile? disk = null) {
        this.header = header;
        this.parts  = parts;
        this.disk   = disk;
    }

    public bool IsEmpty => parts.Count == 0;
    /// <summary>
    /// Uses the pinned segment sizes for memory parts and the recorded length for disk parts.
    /// </summary>
    public long Length => header.Length + parts.Sum(p => p.Ram != null ? SumRam(p.Ram) : p.Length);

    public DateTime? Started => parts.Count > 0 ? parts[0].Chunk.Started : null;

    static long SumRam(List<System.ArraySegment<byte>> ram) {
        long sum = 0;
        foreach (var s in ram) sum += s.Count;
        return sum;
    }

    public async Task WriteToAsync(Stream output) {
        await output.WriteAsync(header);
        byte[]? buffer = null;
        // Parts released by an earlier call are skipped, though the header is written each time.
        for (var i = released; i < parts.Count; i++) {
            var part = parts[i];
            if (part.Ram != null) {
                foreach (var s in part.Ram) await output.WriteAsync(s);
            } else {
                if (disk == null) {
                    throw new IOException("A piece of the replay is on disk, but the replay file is closed.");
                }
                // One 1 MiB buffer is shared by all disk parts and allocated only if one exists. A
                // 2.5 MiB part is read as 1, 1 and 0.5 MiB.
                buffer ??= new byte[1 << 20];
                var done = 0L;
                while (done < part.Length) {
                    var n = (int) Math.Min(buffer.Length, part.Length - done);
                    disk.Read(part.DiskPos + done, buffer.AsSpan(0, n));
                    await output.WriteAsync(buffer.AsMemory(0, n));
                    done += n;
                }
            }
            // Releasing right after each part lets its blocks be freed while later parts are still
            // being written.
            part.Chunk.Release();
            released = i + 1; // so a section is never released twice
        }
    }

    public void Dispose() {
        // Releases whatever WriteToAsync did not reach, such as after a failed or skipped write. A
        // second Dispose does nothing.
        for (var i = released; i < parts.Count; i++) parts[i].Chunk.Release();
        released = parts.Count;
    }
}
