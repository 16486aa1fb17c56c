namespace POV;

/// <summary>
/// Buffers interleaved float32 PCM at 48kHz stereo in a ring and feeds it to an output
/// stream from a background thread.
/// </summary>
internal sealed partial class LiveAudioFeed : IDisposable
{
    /// <summary>
    /// The ring holds 192,000 samples, which is two seconds of stereo audio. Positions and count
    /// are in samples, not frames.
    /// </summary>
    const int Rate = 48_000, Channels = 2;
    const int TargetFrames = Rate / 10;       // 100 ms
    const int MaxFrames = Rate * 4 / 10;      // backlog ceiling

    readonly float[] ring = new float[Rate * Channels * 2];
    readonly object gate = new();             // ring + head + count
    int head, count;                          // samples buffered; guarded by gate
    bool priming = true;
    Thread? thread;
    volatile bool running;

    /// <summary>Producer thread: whatever arrived from the tap this tick.</summary>
    public void Add(float[] samples, int n)
    {
        if (!running)
            return;
        lock (gate)
        {
            // Clamping keeps overflow no larger than count, so Skip never drives count negative.
            n = Math.Min(n, ring.Length);
            // On overflow drop the oldest samples rather than the new ones: the newest
            // audio is what the viewer is hearing right now.
            int overflow = count + n - ring.Length;
            if (overflow > 0)
                Skip(overflow);
            // The write position is one past the last buffered sample. With head 191,000 and count
            // 500, at is 191,500, and a 1,000-sample chunk splits 500 at the end and 500 at index
            // 0.
            int at = (head + count) % ring.Length;
            int first = Math.Min(n, ring.Length - at);
            Array.Copy(samples, 0, ring, at, first);
            Array.Copy(samples, first, ring, 0, n - first);
            count += n;
        }
    }

    void Skip(int n)
    {
        head = (head + n) % ring.Length;
        count -= n;
    }

    /// <summary>Empties the buffer and starts a new pump thread writing to
    /// <paramref name="output"/>.</summary>
    public void Start(Stream output)
    {
        Stop();
        lock (gate)
        {
            head = count = 0;
            priming = true;
        }
        running = true;
        thread = new Thread(() => Pump(output)) { IsBackground = true, Priority = ThreadPriority.AboveNormal, Name = "LiveAudioFeed" };
        thread.Start();
    }

    public void Stop()
    {
        running = false;
        // Joining from the pump thread itself would wait on itself. The wait is capped at one
        // second, and the reference is dropped either way.
        if (thread is not null && thread != Thread.CurrentThread) thread.Join(1000);
        thread = null;
    }

    public void Dispose() => Stop();
}
