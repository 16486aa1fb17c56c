/*
 * Generates a sine tone as 48 kHz stereo float samples on a background thread. StartRecording
 * launches Run, which compares a stopwatch against the frames already sent and raises
 * DataAvailable with just the missing frames. StopRecording clears the running flag, waits up to a
 * second for the thread, then raises RecordingStopped; Dispose only clears the flag.
 */
namespace POV;

/// Synthetic steady 48 kHz stereo source: writes at the wall clock's pace so a
/// quiet track does not interleave too early and a busy one too late.
public sealed class ToneSource : NAudio.Wave.IWaveIn, IDisposable
{
    readonly double frequency;
    readonly float amplitude;
    Thread? thread;
    volatile bool running;
    long sample;
    public NAudio.Wave.WaveFormat WaveFormat { get; set; } = NAudio.Wave.WaveFormat.CreateIeeeFloatWaveFormat(48000, 2);
    public ToneSource(double frequency, float amplitude = 0.25f) { this.frequency = frequency; this.amplitude = amplitude; }

    public event EventHandler<NAudio.Wave.WaveInEventArgs>? DataAvailable;
    public event EventHandler<NAudio.Wave.StoppedEventArgs>? RecordingStopped;
    public void StartRecording()
    {
        if (running)
            return;
        running = true;
        thread = new Thread(Run) { IsBackground = true, Name = "POV test tone" };
        thread.Start();
    }

    public void StopRecording()
    {
        running = false;
        thread?.Join(1000);
        thread = null;
        RecordingStopped?.Invoke(this, new NAudio.Wave.StoppedEventArgs(null));
    }

    void Run()
    {
        int rate = WaveFormat.SampleRate, channels = WaveFormat.Channels;
        var clock = System.Diagnostics.Stopwatch.StartNew();
        long emitted = 0;
        // The buffer holds four 10 ms blocks of frames: 480 frames × 2 channels × 4 bytes × 4 =
        // 15360 bytes, or 1920 frames.
        var chunk = new byte[rate / 100 * channels * 4 * 4];
        while (running)
        {
            // This is the frames owed by the wall clock, capped at the buffer's size. For example,
            // at 25 ms 1200 frames are owed; if 960 were sent, due is 240.
            int due = (int)Math.Min(clock.ElapsedTicks * rate / System.Diagnostics.Stopwatch.Frequency - emitted,
                chunk.Length / (channels * 4));
            if (due > 0)
            {
                var span = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, float>(chunk.AsSpan(0, due * channels * 4));
                for (int i = 0; i < due; i++)
                {
                    // The sample counter runs across chunks and restarts, so the wave's phase
                    // never jumps between callbacks.
                    float v = amplitude * (float)Math.Sin(2 * Math.PI * frequency * sample++ / rate);
                    for (int ch = 0; ch < channels; ch++)
                        span[i * channels + ch] = v;
                }

                emitted += due;
                // The same buffer is overwritten on the next pass, so its bytes hold only while
                // handlers run.
                DataAvailable?.Invoke(this, new NAudio.Wave.WaveInEventArgs(chunk, due * channels * 4));
            }

            Thread.Sleep(10);
        }
    }
    public void Dispose() => running = false;
}
