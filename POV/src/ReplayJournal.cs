using System.Buffers.Binary;
using System.IO;
using System.Text;

namespace POV;

/// <summary>
/// An on-disk twin of the replay ring: a 256 KiB header area (magic + version + dirty flag,
/// then the resident runs' container + stream header) followed by a circular record area
/// (16,384 × 64 bytes — one per replay chunk). A journal left dirty can be read back to
/// recover the ring's contents. It is ignored on a magic/version mismatch.
/// <para>The file is pre-sized to its full 1.25 MiB at creation, so every later write is a plain
/// in-place overwrite (no length change): a crash can only tear the record around the write in
/// flight, which the per-record CRC rejects on the next read.</para>
/// </summary>
public sealed class ReplayJournal : IDisposable
{
    /// <summary>
    /// The file is 256 KiB of header area plus 16,384 × 64-byte records, 1,310,720 bytes in total;
    /// Create and Read both depend on that size.
    /// </summary>
    public const string FileName = "buffer.povjournal";
    private const int HeaderArea = 256 * 1024;
    private const int RecordSize = 64;
    public const int Records = 16_384;
    private const int Version = 1;
    private const int MaxRuns = 16;
    private static readonly byte[] Magic = "POVJRNL1"u8.ToArray(); // 8 bytes
    private static readonly List<ReplayJournal> open = new();     // every live instance
    private readonly FileStream _file;
    private readonly long _ringCapacity;
    private readonly object _gate = new();
    private readonly List<JournalRun> _runs = new(); // the runs resident in the ring (RAM mirror)
    private readonly byte[] _record = new byte[RecordSize];
    private long _seq;
    private bool _disposed;

    public string Path { get; }

    private ReplayJournal(FileStream file, string path, long ringCapacity)
    {
        _file = file;
        Path = path;
        _ringCapacity = ringCapacity;
        // If the header write in Create throws, the instance stays in this list.
        lock (open) open.Add(this); // registered before the initial header write
    }

    /// <summary>Creates or overwrites a journal for a ring of <paramref name="ringCapacity"/> bytes.
    /// The file is pre-sized (zeros within the record area) so all subsequent writes are in-place.</summary>
    public static ReplayJournal Create(string path, long ringCapacity)
    {
        // OpenOrCreate reuses an existing file; SetLength then shrinks or grows it to the exact
        // journal size.
        var fs = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite,
            FileShare.Read, 4096); // no Write sharing: only one process owns the buffer
        try
        {
            fs.SetLength(HeaderArea + (long)Records * RecordSize);
            fs.Position = HeaderArea;
            // Zeroed slots read back with seq 0, which Read skips, so records from an earlier
            // session can't mix with this one.
            fs.Write(new byte[Records * RecordSize]); // clears any old records
            var journal = new ReplayJournal(fs, path, ringCapacity);
            // The journal is dirty from birth, so a crash before MarkClean or Dispose still leaves
            // it recoverable.
            journal.WriteHeader(dirty: true);
            fs.Flush(flushToDisk: true);
            return journal;
        }
        catch
        {
            fs.Dispose();
            throw;
        }
    }

    /// <summary>Records the run currently filling the ring: its container, stream header,
    /// and the titles of the tracks its chunks will contain.</summary>
    public void SetRun(int id, string container, byte[] header,
        IReadOnlyList<string> trackTitles)
    {
        lock (_gate)
        {
            if (_disposed) return;
            // Re-declaring a run id replaces the entry, so the header stays a pure
            // function of _runs.
            _runs.RemoveAll(r => r.Id == id);
            _runs.Add(new JournalRun(id, container, header, trackTitles.ToArray()));
            // Keep at most MaxRuns runs, then drop the oldest while the header would not
            // fit its area.
            while (_runs.Count > MaxRuns) _runs.RemoveAt(0);
            while (_runs.Count > 1 && HeaderBytes(_runs).Length > HeaderArea) _runs.RemoveAt(0);
            WriteHeader(dirty: true);
        }
    }

    /// <summary>Writes one chunk record in-place (the file is pre-sized, so no length change),
    /// overwriting the oldest slot.</summary>
    public void Add(int run, long pos, long length, DateTime started, uint crcOfFirst4K)
    {
        lock (_gate)
        {
            if (_disposed) return;
            // The first record gets seq 1; seq 0 marks a slot that was never written.
            _seq++;
            var rec = _record.AsSpan();
            rec.Clear();
            BinaryPrimitives.WriteInt64LittleEndian(rec, _seq);
            BinaryPrimitives.WriteInt32LittleEndian(rec[8..], run);
            BinaryPrimitives.WriteUInt32LittleEndian(rec[12..], crcOfFirst4K);
            BinaryPrimitives.WriteInt64LittleEndian(rec[16..], pos);
            BinaryPrimitives.WriteInt64LittleEndian(rec[24..], length);
            BinaryPrimitives.WriteInt64LittleEndian(rec[32..], started.ToUniversalTime().Ticks);
            BinaryPrimitives.WriteUInt32LittleEndian(rec[40..], Crc32.Of(rec[..40]));
            // The slot is seq modulo Records, so seq 16,385 lands in slot 1 at offset 262,144 + 64
            // and overwrites seq 1.
            _file.Position = HeaderArea + (_seq % Records) * RecordSize;
            _file.Write(_record);
            _file.Flush(); // hand it to the OS — a crash keeps the record without an fsync
        }
    }

    /// <summary>Marks the journal clean and flushes it to disk.</summary>
    public void MarkClean()
    {
        lock (_gate)
        {
            if (_disposed) return;
            // Only SetRun raises the flag again; later Add calls leave a cleaned journal reading
            // as clean.
            WriteHeader(dirty: false);
            _file.Flush(flushToDisk: true);
        }
    }

    /// <summary>Marks every open journal clean: this run is leaving on purpose (logging off, an
    /// update), so the next start must not take it for a crash.</summary>
    public static void MarkAllClean()
    {
        ReplayJournal[] all;
        lock (open) all = [.. open];
        foreach (var journal in all)
        {
            try { journal.MarkClean(); }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException) { }
        }
    }

    /// <summary>Clean shutdown: the next start won't offer recovery.</summary>
    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            try
            {
                WriteHeader(dirty: false);
                _file.Flush(flushToDisk: true); // a failed final write just means a spurious recovery
            }
            catch (IOException) { }
            _disposed = true;
            _file.Dispose();
        }
        lock (open) open.Remove(this);
    }

    private void WriteHeader(bool dirty)
    {
        var headerBytes = HeaderBytes(_runs);
        // The 64-byte prefix holds magic at 0, version at 8, dirty at 12, capacity at 16, header
        // length at 24 and header CRC at 28. Bytes 13–15 stay zero.
        var area = new byte[RecordSize]; // fixed prefix of the header area
        Magic.CopyTo(area, 0);
        BinaryPrimitives.WriteInt32LittleEndian(area.AsSpan(8), Version);
        area[12] = (byte)(dirty ? 1 : 0);
        BinaryPrimitives.WriteInt64LittleEndian(area.AsSpan(16), _ringCapacity);
        BinaryPrimitives.WriteInt32LittleEndian(area.AsSpan(24), headerBytes.Length);
        BinaryPrimitives.WriteUInt32LittleEndian(area.AsSpan(28), Crc32.Of(headerBytes));
        _file.Position = 0;
        _file.Write(area);
        // Run data starts at offset 64, where Read looks for it. Stale bytes past the new length
        // stay, but the stored length and CRC exclude them.
        _file.Write(headerBytes);
        _file.Flush();
    }

    private static byte[] HeaderBytes(List<JournalRun> list)
    {
        using var ms = new MemoryStream();
        // Field order and string encoding must match the reader in Read exactly.
        using var bw = new BinaryWriter(ms, Encoding.UTF8);
        bw.Write(list.Count);
        foreach (var r in list)
        {
            bw.Write(r.Id);
            bw.Write(r.Container);
            bw.Write(r.Header.Length);
            bw.Write(r.Header);
            bw.Write(r.TrackTitles.Length);
            foreach (var t in r.TrackTitles) bw.Write(t);
        }
        bw.Flush();
        return ms.ToArray();
    }

    /// <summary>Fast probe (no locks needed — opens, reads the flag, closes). Never throws.</summary>
    public static bool IsDirty(string path)
    {
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            var buf = new byte[16];
            // Only magic and flag are checked here, so a foreign-version file can probe dirty and
            // still make Read return null. A short read counts as clean.
            if (fs.Read(buf) != 16 || !buf.AsSpan(0, 8).SequenceEqual(Magic)) return false;
            return buf[12] == 1;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>Reads a journal; null when missing, incomplete, clean, torn in its header,
    /// or of a foreign version.</summary>
    public static JournalContents? Read(string path)
    {
        byte[] file;
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite);
            // A file longer than expected is read only up to the journal size.
            if (fs.Length < HeaderArea + (long)Records * RecordSize) return null;
            file = new byte[HeaderArea + Records * RecordSize];
            fs.ReadExactly(file);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }

        var area = file.AsSpan(0, RecordSize);
        if (!area[..8].SequenceEqual(Magic)
            || BinaryPrimitives.ReadInt32LittleEndian(area[8..]) != Version
            || area[12] != 1) return null;
        long ringCapacity = BinaryPrimitives.ReadInt64LittleEndian(area[16..]);
        int headerLen = BinaryPrimitives.ReadInt32LittleEndian(area[24..]);
        // The header holds at least the 4-byte run count, and it must fit after the 64-byte
        // prefix.
        if (headerLen < 4 || RecordSize + headerLen > HeaderArea) return null;
        var headerBytes = file.AsSpan(RecordSize, headerLen);
        if (Crc32.Of(headerBytes) != BinaryPrimitives.ReadUInt32LittleEndian(area[28..])) return null;

        var runs = new List<JournalRun>();
        try
        {
            using var br = new BinaryReader(new MemoryStream(headerBytes.ToArray()), Encoding.UTF8);
            int n = br.ReadInt32();
            for (int i = 0; i < n; i++)
            {
                int id = br.ReadInt32();
                string container = br.ReadString();
                byte[] header = br.ReadBytes(br.ReadInt32());
                var titles = new string[br.ReadInt32()];
                for (int t = 0; t < titles.Length; t++) titles[t] = br.ReadString();
                runs.Add(new(id, container, header, titles));
            }
        }
        catch (Exception ex) when (ex is EndOfStreamException or IOException or ArgumentException)
        {
            return null;
        }

        var records = new List<JournalChunk>();
        for (int i = 0; i < Records; i++)
        {
            var rec = file.AsSpan(HeaderArea + i * RecordSize, RecordSize);
            long seq = BinaryPrimitives.ReadInt64LittleEndian(rec); // 0 = never written
            if (seq <= 0) continue;
            if (Crc32.Of(rec[..40]) != BinaryPrimitives.ReadUInt32LittleEndian(rec[40..])) continue;
            long pos = BinaryPrimitives.ReadInt64LittleEndian(rec[16..]);
            long len = BinaryPrimitives.ReadInt64LittleEndian(rec[24..]);
            // Chunks reaching outside the ring are dropped, even with a valid CRC.
            if (pos < 0 || len <= 0 || pos + len > ringCapacity) continue;
            records.Add(new(seq, BinaryPrimitives.ReadInt32LittleEndian(rec[8..]), pos, len,
                new DateTime(BinaryPrimitives.ReadInt64LittleEndian(rec[32..]), DateTimeKind.Utc),
                BinaryPrimitives.ReadUInt32LittleEndian(rec[12..])));
        }
        records.Sort((a, b) => b.Seq.CompareTo(a.Seq)); // newest first for the byte-range filter

        // A chunk whose bytes overlap a newer chunk's range has been overwritten.
        var kept = new List<JournalChunk>();
        var claimed = new List<(long A, long B)>();
        foreach (var rec in records)
        {
            // The ranges are half-open: a newer [100,200) and an older [150,250) overlap, so the
            // older one is dropped.
            if (!claimed.Any(c => c.A < rec.Pos + rec.Length && rec.Pos < c.B))
                kept.Add(rec);
            // Ranges are claimed even by dropped chunks, so anything older overlapping them is
            // dropped too.
            claimed.Add((rec.Pos, rec.Pos + rec.Length));
        }
        kept.Reverse(); // oldest first
        return new(ringCapacity, runs, kept);
    }
}

/// <param name="Seq">Sequence number of the record (1 for the first).</param>
/// <param name="Run">Run id of the chunk.</param>
/// <param name="Pos">Byte offset of the chunk in the ring.</param>
/// <param name="Length">Chunk size in bytes.</param>
/// <param name="StartedUtc">When the chunk was started.</param>
/// <param name="Crc">CRC-32 of the first 4096 bytes, as given by the writer.</param>
public sealed record JournalChunk(long Seq, int Run, long Pos, long Length,
    DateTime StartedUtc, uint Crc);
public sealed record JournalRun(int Id, string Container, byte[] Header, string[] TrackTitles);
public sealed record JournalContents(long RingCapacity, List<JournalRun> Runs,
    List<JournalChunk> Chunks) // chunks oldest → newest
{
    /// <summary>Chunks forming a contiguous span whose END is the newest chunk, walking back
    /// while in the same run, consecutive (seq-1) and started within <paramref name="longest"/>
    /// of the newest chunk.</summary>
    public List<JournalChunk> Newest(TimeSpan longest)
    {
        if (Chunks.Count == 0) return [];
        var newest = Chunks[^1];
        // Without its run's container and stream header, the newest chunk can't be recovered, so
        // nothing is returned.
        if (!Runs.Any(r => r.Id == newest.Run)) return [];
        var fromTail = new List<JournalChunk> { newest };
        for (int i = Chunks.Count - 2; i >= 0; i--)
        {
            var prev = Chunks[i];
            // Any missing seq ends the span, whether from a torn CRC or an overlap drop. With
            // newest 50, a kept 48 but no 49 returns only 50.
            if (prev.Run != newest.Run || prev.Seq != fromTail[0].Seq - 1
                || newest.StartedUtc - prev.StartedUtc > longest) break;
            fromTail.Insert(0, prev);
        }
        return fromTail;
    }
}
