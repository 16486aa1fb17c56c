using System.Diagnostics;
using System.IO;
using System.Runtime.Versioning;
using System.Threading.Tasks;

namespace POV;

/// <summary>A console's video carried over the network as raw yuv420p frames. The receiver keeps
/// the newest frame; a pump re-sends it at the constant declared rate, whether or not the console
/// has produced one since, and keeps sending the last frame after the stream ends.</summary>
public sealed class CardFrames(int width, int height, int fps)
{
    /// <summary>
    /// Starts black so the pump has a whole frame to send before the console delivers one.
    /// </summary>
    byte[] latest = Black(width, height);
    readonly object gate = new();
    long received;

    public int Width { get; } = width;
    public int Height { get; } = height;
    public int Fps { get; } = fps;
    public int FrameBytes => Width * Height * 3 / 2; // yuv420p: full luma plane + two quarter chroma planes
    public long Received => Interlocked.Read(ref received);

    static byte[] Black(int width, int height)
    {
        // 1920x1080 gives 2,073,600 luma bytes plus 1,036,800 chroma bytes, 3,110,400 in all.
        var frame = new byte[width * height * 3 / 2];
        Array.Fill<byte>(frame, 16, 0, width * height);                // luma black in studio range
        Array.Fill<byte>(frame, 128, width * height, width * height / 2); // neutral chroma planes
        return frame;
    }

    /// Reads full frames until the stream ends. Until the first one arrives, a take shows black.
    public void ReadFrom(Stream input)
    {
        // Only this buffer and the current latest are ever used; they swap roles after each frame.
        var frame = new byte[FrameBytes];
        try
        {
            while (true)
            {
                int total = 0;
                while (total < frame.Length)
                {
                    int read = input.Read(frame, total, frame.Length - total);
                    // A frame cut short by the stream's end is discarded; latest keeps the last
                    // whole one.
                    if (read <= 0) return; // stream end
                    total += read;
                }
                // The swap hands the old latest back as the next fill target; the pump copies only
                // under this lock, so it never sees a half-filled frame.
                lock (gate) (latest, frame) = (frame, latest);
                Interlocked.Increment(ref received);
            }
        }
        catch (IOException) { }               // treat as stream end
        catch (ObjectDisposedException) { }
    }

    /// Paces the newest frame out at Fps, writing a private copy (the next frame must not
    /// overwrite what is still being written). A stall longer than a second skips the rate's
    /// missed frames instead of bursting them.
    public async Task PumpAsync(Stream output, CancellationToken cancel)
    {
        // A private buffer, so a swap in the reader cannot change bytes mid-write.
        var frame = new byte[FrameBytes];
        var clock = Stopwatch.StartNew();
        long sent = 0;
        try
        {
            while (!cancel.IsCancellationRequested)
            {
                lock (gate) Buffer.BlockCopy(latest, 0, frame, 0, frame.Length);
                await output.WriteAsync(frame, cancel);
                // Deadlines come from the frame count, not the last wait, so timing errors don't
                // accumulate: at 60 fps the 120th frame is due at 2.0 s.
                var wait = TimeSpan.FromSeconds((double)++sent / Fps) - clock.Elapsed;
                if (wait > TimeSpan.Zero)
                    await Task.Delay(wait, cancel);
                else if (wait < TimeSpan.FromSeconds(-1))
                    sent = (long)(clock.Elapsed.TotalSeconds * Fps); // re-anchor after a long stall
            }
        }
        catch (OperationCanceledException) { }
        catch (IOException) { } // ffmpeg closed
        catch (ObjectDisposedException) { }
    }
}
