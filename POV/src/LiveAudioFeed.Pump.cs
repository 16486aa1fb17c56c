using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace POV;

internal sealed partial class LiveAudioFeed
{
    /// <summary>
    /// The pump thread: sends exactly the wall clock's worth of audio, so the encoder's audio clock
    /// runs in real time whatever the tap delivers. It first builds a cushion of TargetFrames;
    /// while the ring is empty it sends silence and builds the cushion again; a backlog past
    /// MaxFrames drops its oldest part back to the cushion, so the viewer never falls behind.
    /// </summary>
    void Pump(Stream output)
    {
        var samples = new float[MaxFrames * Channels];
        var clock = Stopwatch.StartNew();
        long sent = 0;                            // frames written since the start
        try
        {
            while (running)
            {
                long due = (long)(clock.Elapsed.TotalSeconds * Rate) - sent;
                if (due < Rate / 100) { Thread.Sleep(5); continue; }
                // After a stall of more than the ceiling, the missed time is skipped, not burst.
                if (due > MaxFrames) { sent += due - TargetFrames; due = TargetFrames; }
                int frames = (int)due;
                lock (gate)
                {
                    int available = count / Channels;
                    if (priming && available >= TargetFrames) priming = false;
                    if (available - frames > MaxFrames)
                    {
                        Skip((available - frames - TargetFrames) * Channels);
                        available = count / Channels;
                    }
                    int take = priming ? 0 : Math.Min(frames, available);
                    int first = Math.Min(take * Channels, ring.Length - head);
                    Array.Copy(ring, head, samples, 0, first);
                    Array.Copy(ring, 0, samples, first, take * Channels - first);
                    Skip(take * Channels);
                    Array.Clear(samples, take * Channels, (frames - take) * Channels);
                    // Running dry means the tap is late: build the cushion again.
                    if (take < frames) priming = true;
                }
                output.Write(MemoryMarshal.AsBytes(samples.AsSpan(0, frames * Channels)));
                sent += frames;
            }
        }
        // The encoder closed its end or the pipe was disposed: the feed just ends.
        catch (IOException) { }
        catch (ObjectDisposedException) { }
    }
}
