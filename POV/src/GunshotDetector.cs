using Microsoft.ML.OnnxRuntime;

namespace POV;

/// <summary>
/// Hears gunfire in the game's sound with YAMNet, the AudioSet sound classifier that the Gunshot
/// add-on brings beside its onnxruntime.dll. The sound arrives as the recorder's 48 kHz
/// interleaved stereo; the model hears about a second of 16 kHz mono, looked at every half second.
/// </summary>
public sealed class GunshotDetector : IDisposable
{
    // YAMNet scores 521 classes; these are "Gunshot, gunfire", "Machine gun", "Fusillade" and
    // "Artillery fire".
    private const int Classes = 521;
    private static readonly int[] GunClasses = [421, 422, 423, 424];
    // Half a second of new sound between looks, so a shot is heard in two overlapping windows.
    private const int Hop = 8000;

    private readonly Func<float> threshold;
    private readonly Action<string> log;
    private readonly InferenceSession session;
    private readonly string input, output;
    private readonly long[] shape;
    // The latest window of 16 kHz mono, written round and round from `next`.
    private readonly float[] ring;
    private int next, filled, sinceLook;
    private int busy;
    private bool stopped, disposed;
    private readonly object gate = new();

    /// <summary>Raised on a pool thread for each look that hears gunfire.</summary>
    public event Action? Shot;

    /// <summary>The score a look must reach: higher sensitivity takes fainter or stranger shots.</summary>
    public static float Threshold(string sensitivity) => sensitivity switch
    {
        "high" => 0.15f,
        "low" => 0.5f,
        _ => 0.3f,
    };

    public GunshotDetector(Func<float> threshold, Action<string> log)
    {
        this.threshold = threshold;
        this.log = log;
        var model = Path.Combine(Addons.Folder(Addons.Gunshot), Addons.Gunshot.Files.First(f => f.EndsWith(".onnx", StringComparison.OrdinalIgnoreCase)));
        // One thread: a look takes a few milliseconds, and the game keeps the rest of the CPU.
        using var options = new SessionOptions { IntraOpNumThreads = 1, InterOpNumThreads = 1 };
        session = new InferenceSession(model, options);
        input = session.InputNames[0];
        // The scores are the output with a column per class; the others are embeddings and the
        // spectrogram.
        output = session.OutputMetadata.FirstOrDefault(o => o.Value.Dimensions.LastOrDefault() == Classes).Key ?? session.OutputNames[0];
        // The waveform goes in as [samples] or [1, samples]; a model with a free length gets
        // YAMNet's 0.975 s, one frame of scores.
        var dims = session.InputMetadata[input].Dimensions;
        var window = dims.Length > 0 && dims[^1] > 0 ? dims[^1] : 15600;
        shape = dims.Length > 1 ? [1, window] : [window];
        ring = new float[window];
    }

    /// <summary>Takes <paramref name="count"/> floats of 48 kHz interleaved stereo.</summary>
    public void Feed(float[] samples, int count)
    {
        // Every three stereo frames (six values) are averaged into one 16 kHz mono sample; up to
        // two frames left at the end of a block are dropped.
        for (int i = 0; i + 6 <= count; i += 6)
        {
            ring[next] = (samples[i] + samples[i + 1] + samples[i + 2] + samples[i + 3] + samples[i + 4] + samples[i + 5]) / 6;
            next = (next + 1) % ring.Length;
            if (filled < ring.Length) filled++;
            sinceLook++;
        }
        if (filled < ring.Length || sinceLook < Hop) return;
        // While a look is still running the window is skipped, so the audio thread never waits.
        if (Interlocked.CompareExchange(ref busy, 1, 0) != 0) return;
        sinceLook = 0;
        var window = new float[ring.Length];
        Array.Copy(ring, next, window, 0, ring.Length - next);
        Array.Copy(ring, 0, window, ring.Length - next, next);
        Task.Run(() => Look(window));
    }

    private void Look(float[] window)
    {
        try
        {
            float score = 0;
            lock (gate)
            {
                if (stopped) return;
                using var value = OrtValue.CreateTensorValueFromMemory(window, shape);
                using var run = new RunOptions();
                using var results = session.Run(run, [input], [value], [output]);
                // Several frames of scores come back when the window spans more than one; the
                // loudest shot in any of them counts.
                var scores = results[0].GetTensorDataAsSpan<float>();
                for (int frame = 0; frame + Classes <= scores.Length; frame += Classes)
                    foreach (var c in GunClasses)
                        score = Math.Max(score, scores[frame + c]);
            }
            if (score >= threshold()) Shot?.Invoke();
        }
        catch (OnnxRuntimeException ex)
        {
            // A model that can't take this sound won't take the next either.
            log("gunshot detection stopped: " + ex.Message);
            lock (gate) stopped = true;
        }
        finally { Volatile.Write(ref busy, 0); }
    }

    public void Dispose()
    {
        // Under the lock, so a look in progress finishes before the session goes.
        lock (gate)
        {
            if (disposed) return;
            disposed = stopped = true;
            session.Dispose();
        }
    }
}
