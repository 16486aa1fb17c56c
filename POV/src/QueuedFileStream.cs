using System.IO;

namespace POV;

/// <summary>
/// A file written from a queue on its own thread: a write only copies the bytes, so the recorder
/// feeding a long recording is never held up by the disk. A write that fails raises
/// <see cref="Failed"/> once, and so does a disk that falls more than 256 MiB behind; after that
/// the bytes are dropped.
/// </summary>
public sealed class QueuedFileStream : Stream
{
    const long MaxQueued = 256L << 20;

    readonly FileStream file;
    readonly Queue<byte[]> queue = new();
    readonly object gate = new();
    readonly Thread writer;
    long queued;
    bool closed;
    bool failed;

    public QueuedFileStream(string path)
    {
        file = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read, 1 << 20);
        Name = path;
        writer = new Thread(WriteLoop) { IsBackground = true, Name = "QueuedFileStream" };
        writer.Start();
    }

    public string Name { get; }

    public event Action<Exception>? Failed;

    public override void Write(byte[] buffer, int offset, int count) => Write(buffer.AsSpan(offset, count));

    public override void Write(ReadOnlySpan<byte> buffer)
    {
        if (buffer.Length == 0) return;
        bool tooFar;
        lock (gate)
        {
            if (closed) throw new ObjectDisposedException(Name);
            if (failed) return;
            tooFar = queued + buffer.Length > MaxQueued;
            if (!tooFar)
            {
                queue.Enqueue(buffer.ToArray());
                queued += buffer.Length;
                Monitor.PulseAll(gate);
            }
        }
        if (tooFar) Fail(new IOException(Loc.T("queuedfilestream.the.disk.can.t.keep.up")));
    }

    void WriteLoop()
    {
        while (true)
        {
            byte[] bytes;
            lock (gate)
            {
                while (queue.Count == 0 && !closed) Monitor.Wait(gate);
                if (queue.Count == 0) return;
                bytes = queue.Peek();
            }
            try
            {
                if (!Volatile.Read(ref failed)) file.Write(bytes);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                Fail(e);
            }
            lock (gate)
            {
                queue.Dequeue();
                queued -= bytes.Length;
                Monitor.PulseAll(gate);
            }
        }
    }

    void Fail(Exception e)
    {
        lock (gate)
        {
            if (failed) return;
            failed = true;
        }
        Failed?.Invoke(e);
    }

    /// <summary>Waits until everything queued so far is in the file.</summary>
    public override void Flush()
    {
        lock (gate)
            while (queue.Count > 0 && writer.IsAlive) Monitor.Wait(gate, 100);
        if (!failed) file.Flush();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            lock (gate)
            {
                if (closed) return;
                closed = true;
                Monitor.PulseAll(gate);
            }
            // The writer empties the queue before it stops.
            writer.Join();
            file.Dispose();
        }
        base.Dispose(disposing);
    }

    public override bool CanRead => false;
    public override bool CanSeek => false;
    public override bool CanWrite => !closed;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
}
