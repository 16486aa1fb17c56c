using System.IO;
using Microsoft.Win32.SafeHandles;

namespace POV;

/// <summary>
/// The replay buffer's file on disk: a pre-sized file the sealed chunks are written into one after
/// another, wrapping to the start when the next one would run past the end. A background writer
/// does the writing, so the encoder's output is never held up by the disk; a chunk stays in memory
/// until it is written, and then its memory is freed and later reads come from here. Each chunk
/// written is noted in the <see cref="Journal"/>, so a crash leaves a replay that can be recovered.
/// </summary>
public sealed class ReplayDiskFile : IDisposable
{
    /// <summary>The file grows in whole mebibytes.</summary>
    const long Unit = 1 << 20;

    readonly FileStream file;
    readonly SafeFileHandle handle;
    readonly Action<string> log;
    readonly object gate = new();
    /// <summary>Chunks waiting for the writer, each with where it goes; the writer holds a share of each.</summary>
    readonly Queue<(BlockBuffer Chunk, long Pos)> queue = new();
    /// <summary>Chunks whose bytes are in the file, oldest first, so a write can evict what it overwrites.</summary>
    readonly List<(BlockBuffer Chunk, long Pos, long Length)> placed = new();
    readonly Thread writer;
    long next;
    long backlog;
    long written;
    bool disposed;
    Exception? failure;

    public string Path { get; }
    public long Capacity { get; }
    public ReplayJournal? Journal { get; set; }
    /// <summary>The titles of the audio tracks, recorded in the journal with each run.</summary>
    public Func<string[]>? TrackTitles { get; set; }
    /// <summary>Raised once, when writing fails for good (a full or removed drive).</summary>
    public event Action<Exception>? Failed;
    public bool HasFailed { get { lock (gate) return failure != null; } }
    /// <summary>True while the disk has fallen too far behind: new chunks stay in memory until it catches up.</summary>
    public bool OffDisk { get; private set; }
    /// <summary>Bytes handed over but not written yet.</summary>
    public long Backlog => Interlocked.Read(ref backlog);
    public long BytesWritten => Interlocked.Read(ref written);

    /// <summary>More than this waiting for the disk (a quarter of the file, at most 256 MiB) sends new chunks to memory instead.</summary>
    long MaxBacklog => Math.Min(256 * Unit, Math.Max(Capacity / 4, 16 * Unit));

    ReplayDiskFile(FileStream file, string path, long capacity, Action<string> log, ReplayJournal? journal, Func<string[]>? trackTitles)
    {
        this.file = file;
        handle = file.SafeFileHandle;
        Path = path;
        Capacity = capacity;
        this.log = log;
        Journal = journal;
        TrackTitles = trackTitles;
        writer = new Thread(WriteLoop) { IsBackground = true, Name = "ReplayDiskFile" };
        writer.Start();
    }

    /// <summary>Opens (or makes) the file at <paramref name="path"/>, sized to hold <paramref name="bytes"/>
    /// rounded up to a whole MiB. Throws IOException when the drive can't hold it.</summary>
    public static ReplayDiskFile Open(string path, long bytes, Action<string> log, ReplayJournal? journal = null, Func<string[]>? trackTitles = null)
    {
        long capacity = Math.Max(Unit, (bytes + Unit - 1) / Unit * Unit);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path))!);
        // Others may read it (recovery, a self-check), but only this process writes it.
        var file = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read, 1, FileOptions.None);
        try
        {
            // Sized once, so every later write is an overwrite in place.
            file.SetLength(capacity);
        }
        catch
        {
            file.Dispose();
            throw;
        }
        log($"replay file: {ReplayStore.Size(capacity)} at {path}");
        return new ReplayDiskFile(file, path, capacity, log, journal, trackTitles);
    }

    /// <summary>Queues a sealed chunk to be written. False when it stays in memory only: the file
    /// failed, the chunk doesn't fit, or the disk is too far behind.</summary>
    public bool Place(BlockBuffer chunk)
    {
        lock (gate)
        {
            long length = chunk.Length;
            if (disposed || failure != null || length <= 0 || length > Capacity) return false;
            // Off the disk until the backlog has drained to a quarter of the limit, so it doesn't
            // flip back and forth on every chunk.
            if (OffDisk)
            {
                if (backlog > MaxBacklog / 4) return false;
                OffDisk = false;
                log("replay file: the disk caught up; chunks go to the file again");
            }
            else if (backlog + length > MaxBacklog)
            {
                OffDisk = true;
                log($"replay file: the disk can't keep up ({backlog >> 20} MB waiting); keeping new chunks in memory");
                return false;
            }
            // The writer's own share keeps the blocks alive even if the ring lets go first.
            if (!chunk.TryRetain()) return false;
            if (next + length > Capacity) next = 0;
            queue.Enqueue((chunk, next));
            next += length;
            backlog += length;
            Monitor.PulseAll(gate);
            return true;
        }
    }

    /// <summary>Reads <paramref name="into"/>.Length bytes from <paramref name="pos"/>.</summary>
    public void Read(long pos, Span<byte> into)
    {
        while (into.Length > 0)
        {
            int n = RandomAccess.Read(handle, into, pos);
            if (n <= 0) throw new IOException("The replay file ended before the piece being read.");
            into = into[n..];
            pos += n;
        }
    }

    void WriteLoop()
    {
        while (true)
        {
            BlockBuffer chunk;
            long pos;
            lock (gate)
            {
                while (queue.Count == 0 && !disposed) Monitor.Wait(gate);
                if (disposed) return;
                (chunk, pos) = queue.Dequeue();
            }
            long length = chunk.Length;
            try
            {
                // What this write overwrites must leave the ring first; a snapshot still reading
                // it makes the writer wait.
                while (!Evict(pos, length))
                {
                    lock (gate)
                    {
                        if (disposed) return;
                        Monitor.Wait(gate, 50);
                    }
                }
                var memory = chunk.Memory();
                long at = pos;
                foreach (var block in memory)
                {
                    RandomAccess.Write(handle, block.Span, at);
                    at += block.Length;
                }
                uint crc = Crc32.OfFirst4K(memory);
                chunk.OnDisk(pos);
                if (Journal is { } journal)
                {
                    if (chunk.RunStart is { } start)
                        journal.SetRun(chunk.Run, start.Name, start.Bytes, TrackTitles?.Invoke() ?? []);
                    journal.Add(chunk.Run, pos, length, chunk.Started, crc);
                }
                lock (gate) placed.Add((chunk, pos, length));
                Interlocked.Add(ref written, length);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or ObjectDisposedException)
            {
                Fail(e);
                return;
            }
            finally
            {
                lock (gate) backlog -= length;
                // With the bytes in the file, dropping the writer's share frees the memory once
                // only the ring holds the chunk.
                chunk.Release();
            }
        }
    }

    /// <summary>Takes the chunks overlapping [pos, pos + length) off the file. False while one is pinned.</summary>
    bool Evict(long pos, long length)
    {
        List<(BlockBuffer Chunk, long Pos, long Length)> overlapping;
        lock (gate) overlapping = placed.Where(p => p.Pos < pos + length && pos < p.Pos + p.Length).ToList();
        foreach (var p in overlapping)
        {
            if (!p.Chunk.TryEvict()) return false;
            lock (gate) placed.Remove(p);
        }
        return true;
    }

    /// <summary>Under the gate: empties the write queue and hands back its chunks.</summary>
    List<BlockBuffer> TakeQueue()
    {
        var chunks = queue.Select(q => q.Chunk).ToList();
        foreach (var q in queue) backlog -= q.Chunk.Length;
        queue.Clear();
        return chunks;
    }

    void Fail(Exception e)
    {
        List<BlockBuffer> dropped;
        lock (gate)
        {
            if (disposed) return;
            failure = e;
            dropped = TakeQueue();
        }
        // The queued chunks keep their memory, since none of them reached the file.
        foreach (var chunk in dropped) chunk.Release();
        log("replay file failed: " + e.Message + "; the replay stays in memory");
        Failed?.Invoke(e);
    }

    public void Dispose()
    {
        List<BlockBuffer> dropped;
        lock (gate)
        {
            if (disposed) return;
            disposed = true;
            dropped = TakeQueue();
            Monitor.PulseAll(gate);
        }
        writer.Join(5000);
        foreach (var chunk in dropped) chunk.Release();
        // Nothing may read from the file once it is closed: a chunk held only here is lost, one
        // still in memory forgets its place here, so it keeps its memory.
        List<(BlockBuffer Chunk, long Pos, long Length)> written;
        lock (gate) written = [.. placed];
        foreach (var p in written) p.Chunk.TryEvict();
        // A clean close: the next start doesn't offer to recover this replay.
        Journal?.Dispose();
        file.Dispose();
    }
}
