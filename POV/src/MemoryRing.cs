using System.IO;

namespace POV;

/// <summary>
/// The replay held as the MPEG-TS the encoder writes: its 188-byte packets are read as they arrive,
/// and each video keyframe starts a new chunk, so every chunk can be decoded on its own once the
/// stream's tables (the PAT and PMT, kept as the header) go in front of it. A view over
/// <see cref="ChunkStore"/>, like <see cref="Mp4Ring"/> is for fragmented MP4.
/// </summary>
public sealed class MemoryRing : IReplayRing
{
    const int PacketSize = 188;
    const byte Sync = 0x47;

    readonly ChunkStore store;
    readonly object gate = new();
    /// <summary>A packet split across two Feed calls.</summary>
    readonly byte[] partial = new byte[PacketSize];
    int partialLength;
    byte[] pat = [];
    byte[] pmt = [];
    int pmtPid = -1;
    int videoPid = -1;
    Stream? capture;
    // The stream's clock against the wall clock, for how far the recording has fallen behind.
    long firstPts = -1;
    long lastPts;
    DateTime firstPtsAt;
    DateTime lastPtsAt;

    public MemoryRing(int keepChunks)
    {
        store = new ChunkStore(keepChunks) { Container = "mpegts" };
        store.HeaderSource = Header;
    }

    public event Action<Exception>? CaptureFailed;

    public int ChunkCount { get { lock (gate) return store.Count; } }
    public long Bytes { get { lock (gate) return pat.Length + pmt.Length + store.Bytes; } }
    public long RamBytes { get { lock (gate) return pat.Length + pmt.Length + store.RamBytes; } }
    public int Runs { get { lock (gate) return store.Runs; } }
    public long MaxRamBytes { get { lock (gate) return store.MaxRamBytes; } set { lock (gate) { store.MaxRamBytes = value; store.Trim(); } } }
    public ReplayDiskFile Disk { get { lock (gate) return store.Disk; } }
    public DateTime? LastChunkStarted { get { lock (gate) return store.Current is { } c ? c.Started : null; } }

    /// <summary>How many seconds the stream's own clock has fallen behind the wall clock since this
    /// run's first timestamp, as of the newest one; null before there are two to compare.</summary>
    public double? LagSeconds
    {
        get
        {
            lock (gate)
            {
                if (firstPts < 0 || lastPtsAt == firstPtsAt) return null;
                // The 33-bit clock wraps after about 26 hours; the mask unwraps one wrap.
                double stream = ((lastPts - firstPts) & ((1L << 33) - 1)) / 90_000d;
                return Math.Max(0, (lastPtsAt - firstPtsAt).TotalSeconds - stream);
            }
        }
    }

    public void AttachDisk(ReplayDiskFile disk) { lock (gate) store.Disk = disk; }
    public int DetachDisk() { lock (gate) return store.DetachDisk(); }
    public void DiscardAll() { lock (gate) store.DiscardAll(); }

    /// <summary>Chunks of the current run that began at or after <paramref name="time"/>.</summary>
    public int CountSince(DateTime time) { lock (gate) return store.CountSince(time); }

    byte[] Header() => [.. pat, .. pmt];

    /// <summary>A new stream starts: the finished run is kept beside the new one when
    /// <paramref name="keepData"/> (and it has its tables), else dropped.</summary>
    public void Reset(int keepChunks, bool keepData = false)
    {
        lock (gate)
        {
            var header = Header();
            store.NewRun(header, keepData && pat.Length > 0 && pmt.Length > 0, keepChunks);
            // The new stream's tables and packets are read from scratch.
            pat = [];
            pmt = [];
            pmtPid = videoPid = -1;
            partialLength = 0;
            firstPts = -1;
            lastPtsAt = firstPtsAt = default;
        }
    }

    /// <summary>The bytes the encoder wrote. Packets may be split across calls; a stream that loses
    /// its alignment is picked up again at the next sync byte.</summary>
    public void Feed(byte[] buffer, int count)
    {
        lock (gate)
        {
            int at = 0;
            while (at < count)
            {
                if (partialLength > 0)
                {
                    int take = Math.Min(PacketSize - partialLength, count - at);
                    Array.Copy(buffer, at, partial, partialLength, take);
                    partialLength += take;
                    at += take;
                    if (partialLength < PacketSize) break;
                    partialLength = 0;
                    Packet(partial);
                    continue;
                }
                if (buffer[at] != Sync) { at++; continue; }
                if (count - at < PacketSize)
                {
                    Array.Copy(buffer, at, partial, 0, count - at);
                    partialLength = count - at;
                    break;
                }
                Packet(buffer.AsSpan(at, PacketSize));
                at += PacketSize;
            }
        }
    }

    void Packet(ReadOnlySpan<byte> p)
    {
        int pid = (p[1] & 0x1F) << 8 | p[2];
        bool unitStart = (p[1] & 0x40) != 0;
        int control = p[3] >> 4 & 3;
        int payload = 4;
        bool randomAccess = false;
        if ((control & 2) != 0)
        {
            int adaptation = p[4];
            if (adaptation > 0) randomAccess = (p[5] & 0x40) != 0;
            payload = 5 + adaptation;
        }
        bool hasPayload = (control & 1) != 0 && payload < PacketSize;
        if (unitStart && hasPayload)
        {
            if (pid == 0) ReadPat(p, payload);
            else if (pid == pmtPid) ReadPmt(p, payload);
            else if (pid == videoPid)
            {
                // A keyframe of the video begins a chunk, once the tables that decode it are known.
                if (randomAccess && pat.Length > 0 && pmt.Length > 0) store.StartChunk(DateTime.Now);
                ReadPts(p, payload);
            }
        }
        // Until the first keyframe there is no chunk, and those packets go nowhere.
        var current = store.Current;
        if (current == null) return;
        current.Write(p);
        if (capture == null) return;
        try
        {
            capture.Write(p);
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException or UnauthorizedAccessException)
        {
            // The replay carries on; only the copy stops.
            capture = null;
            CaptureFailed?.Invoke(e);
        }
    }

    void ReadPat(ReadOnlySpan<byte> p, int payload)
    {
        int table = payload + 1 + p[payload];
        if (table + 12 > PacketSize || p[table] != 0) return;
        int end = Math.Min(PacketSize - 4, table + 3 + ((p[table + 1] & 0x0F) << 8 | p[table + 2]) - 4);
        // The first program that isn't the network information table.
        for (int i = table + 8; i + 4 <= end; i += 4)
        {
            int program = p[i] << 8 | p[i + 1];
            if (program == 0) continue;
            pmtPid = (p[i + 2] & 0x1F) << 8 | p[i + 3];
            pat = p.ToArray();
            return;
        }
    }

    void ReadPmt(ReadOnlySpan<byte> p, int payload)
    {
        int table = payload + 1 + p[payload];
        if (table + 12 > PacketSize || p[table] != 2) return;
        int end = Math.Min(PacketSize - 4, table + 3 + ((p[table + 1] & 0x0F) << 8 | p[table + 2]) - 4);
        int i = table + 12 + ((p[table + 10] & 0x0F) << 8 | p[table + 11]);
        for (; i + 5 <= end; i += 5 + ((p[i + 3] & 0x0F) << 8 | p[i + 4]))
        {
            // MPEG-1/2, MPEG-4 part 2, H.264 and HEVC video.
            if (p[i] is 0x01 or 0x02 or 0x10 or 0x1B or 0x24)
            {
                videoPid = (p[i + 1] & 0x1F) << 8 | p[i + 2];
                pmt = p.ToArray();
                return;
            }
        }
    }

    /// <summary>The presentation time in a PES header, for <see cref="LagSeconds"/>.</summary>
    void ReadPts(ReadOnlySpan<byte> p, int payload)
    {
        if (payload + 14 > PacketSize || p[payload] != 0 || p[payload + 1] != 0 || p[payload + 2] != 1) return;
        if ((p[payload + 7] & 0x80) == 0) return;
        var t = p.Slice(payload + 9, 5);
        long pts = (long)(t[0] >> 1 & 0x07) << 30 | (long)t[1] << 22 | (long)(t[2] >> 1) << 15 | (long)t[3] << 7 | (long)(t[4] >> 1);
        var now = DateTime.UtcNow;
        if (firstPts < 0) { firstPts = pts; firstPtsAt = now; }
        lastPts = pts;
        lastPtsAt = now;
    }

    public RingSnapshot Take(int chunkCount)
    {
        lock (gate)
        {
            var header = Header();
            return store.Take(header.Length == 0 ? 0 : chunkCount, header);
        }
    }

    public List<RingSnapshot> TakeRuns(int chunkCount)
    {
        // Runs kept from before a restart come with their own tables, so they are taken even
        // while the new stream's are still to come.
        lock (gate) return store.TakeRuns(chunkCount, Header());
    }

    /// <summary>Copies the stream into <paramref name="destination"/> from now on as well, starting
    /// with the tables and the chunk being written, so the copy begins at a keyframe. Returns when
    /// that chunk began.</summary>
    public DateTime StartCapture(Stream destination)
    {
        lock (gate)
        {
            destination.Write(Header());
            store.Current?.WriteTo(destination);
            capture = destination;
            return store.Current?.Started ?? DateTime.Now;
        }
    }

    public void StopCapture()
    {
        lock (gate)
        {
            try { capture?.Flush(); }
            catch (Exception e) when (e is IOException or ObjectDisposedException) { }
            capture = null;
        }
    }
}
