using System.IO;
using System.Runtime.InteropServices;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using WasapiCapture = NAudio.CoreAudioApi.WasapiCapture;
using MMDevice = NAudio.CoreAudioApi.MMDevice;
using MMDeviceEnumerator = NAudio.CoreAudioApi.MMDeviceEnumerator;

namespace POV;

/// <summary>
/// Resamples, mixes to stereo, and meters every enabled audio source, then pumps 48 kHz
/// interleaved stereo to the encoder's out-pipe. It re-times from a <see cref="System.Diagnostics.Stopwatch"/>
/// instead of counting arrivals so a silent device cannot stall the clock.
/// </summary>
public sealed class AudioPump : IDisposable
{
    public const int SampleRate = 48000;
    public const int Channels = 2;

    // What could not share the sound device, each named once for a toast. COM reports busy at
    // HRESULT -2004287478 and gone (an unplugged headset) at -2004287480; both can arrive from
    // opening, starting or reading a device. Kept per run, so replugging brings it back next time.
    private static readonly HashSet<string> refused = new(StringComparer.OrdinalIgnoreCase);
    public static event Action<string, string>? DeviceRefused;

    private static void ReportRefused(string label, Exception ex)
    {
        var unavailable = ex is COMException com &&
                          com.HResult is unchecked((int)0x8889000A)     // busy
                                           or unchecked((int)0x88890008); // gone, unplugged or disabled
        if (!unavailable) return;
        // The set is static and case-insensitive, so each label is reported once per process
        // whichever pump hits it.
        lock (refused) if (!refused.Add(label)) return;
        DeviceRefused?.Invoke(label, $"{label} won't share its sound right now. Bluetooth headsets often do this in call mode: pick its stereo device in Settings → Audio, or end the call.");
    }

    // Capture and log in fixed lockstep: <see cref="labels"/>[i] names <see cref="captures"/>[i].
    private readonly List<IWaveIn> captures = [];
    private readonly List<string> labels = [];

    // Each capture with its row and the mixer input it feeds, so one track's source can be
    // changed while the others keep running. Guarded by the same lock as the two lists above.
    private readonly List<(IWaveIn Capture, string Row, ISampleProvider Input)> inputs = [];

    // Per-row gain and meter, keyed by row id.
    private sealed class RowGain { public volatile float Level; public volatile float Gain = 1f; }
    private readonly Dictionary<string, RowGain> rows = new();
    private RowGain Row(string rowId)
    {
        lock (rows)
        {
            if (!rows.TryGetValue(rowId, out var r)) rows[rowId] = r = new RowGain();
            return r;
        }
    }

    /// <summary>
    /// Gain runs from 0 to 4 times, about +12 dB at the top. Setting it creates the row, so a gain
    /// set before its source exists is kept.
    /// </summary>
    public void SetRowGain(string rowId, float gain) => Row(rowId).Gain = Math.Clamp(gain, 0f, 4f);

    public float RowLevel(string rowId)
    {
        // Reading a level does not create the row; unknown rows read 0.
        lock (rows) return rows.TryGetValue(rowId, out var r) ? r.Level : 0f;
    }

    /// <summary>Applies the row's gain to its mixer input and meters the row's peak.</summary>
    private sealed class RowVolume(ISampleProvider source, RowGain row) : ISampleProvider
    {
        public WaveFormat WaveFormat => source.WaveFormat;

        public int Read(float[] buffer, int offset, int count)
        {
            int read = source.Read(buffer, offset, count);
            float gain = row.Gain;
            float peak = 0;
            for (int i = offset; i < offset + read; i++)
            {
                float s = buffer[i];
                // The peak is taken before the gain, so the meter shows what the source delivers
                // whatever the row's volume.
                if (s > peak) peak = s;
                else if (-s > peak) peak = -s;
                buffer[i] = s * gain;
            }
            // The meter holds the loudest sample and falls by 15% per read. After ten quiet reads,
            // a peak of 1.0 reads about 0.2.
            row.Level = Math.Max(peak, row.Level * 0.85f);
            return read;
        }
    }

    /// <summary>The labels of the sources feeding one row.</summary>
    public IReadOnlyList<string> RowSources(string rowId)
    {
        // The labels lock also guards inputs. The count check keeps a mismatched index from
        // throwing.
        lock (labels)
            return inputs.Select((x, i) => (x, i)).Where(t => t.x.Row == rowId && t.i < labels.Count)
                .Select(t => labels[t.i]).ToList();
    }

    public IReadOnlyList<string> Sources { get { lock (labels) return labels.ToList(); } }

    public float Level => level;
    private volatile float level;
    public Action<float[], int>? Tap { get; set; }

    /// <summary>Receives the mixed audio after the curtain: silence while it is closed.</summary>
    public Action<float[], int>? Mirror { get; set; }

    // Disposed on shutdown, including quitting before the encoder finishes, and afterwards: a
    // write to a pipe that is gone is expected and ends the loop below quietly.

    private readonly NAudio.Wave.SampleProviders.MixingSampleProvider mixer;
    private readonly Action<string> log;
    private readonly Func<bool>? isOpen;  // when it returns false the mix is silenced before the mirror and the output
    private Thread? thread;
    private volatile bool running;
    private bool mixerFailed;

    public AudioPump(IEnumerable<(string Label, IWaveIn Capture)> sources, Action<string> log,
                     Func<bool>? isOpen = null)
        : this(sources.Select(s => (s.Label, s.Capture, "")), log, isOpen) { }

    public AudioPump(IEnumerable<(string Label, IWaveIn Capture, string Row)> sources, Action<string> log,
                     Func<bool>? isOpen = null)
    {
        this.log = log;
        this.isOpen = isOpen;
        // ReadFully makes the mixer fill every read, with silence when there are no inputs, so the
        // pump keeps writing a steady stream.
        mixer = new(WaveFormat.CreateIeeeFloatWaveFormat(SampleRate, Channels)) { ReadFully = true };
        foreach (var (label, capture, row) in sources) AddSource(label, capture, row);
    }

    /// <summary>Everything the machine plays. Needs no Stereo Mix driver and survives the user
    /// changing their default output mid-run, which a WaveInEvent on "default" does not.</summary>
    public static WasapiCapture SystemLoopback() => new WasapiLoopbackCapture();

    public static WasapiCapture Microphone(string? deviceId) =>
        new(MicrophoneDevice(deviceId));

    // A stale id (an adapter unplugged since it was chosen) falls back to the default device
    // rather than producing no source at all.
    private static MMDevice MicrophoneDevice(string? id)
    {
        var enumerator = new MMDeviceEnumerator();
        if (!string.IsNullOrEmpty(id))
            try { return enumerator.GetDevice(id); }
            catch (COMException) { /* unplugged since it was chosen: use the default */ }
        // Falls back to the communications default, not the multimedia one used for outputs.
        return enumerator.GetDefaultAudioEndpoint(NAudio.CoreAudioApi.DataFlow.Capture, NAudio.CoreAudioApi.Role.Communications);
    }

    public static (string Id, string Name)[] Microphones()
    {
        try
        {
            return new MMDeviceEnumerator()
                .EnumerateAudioEndPoints(NAudio.CoreAudioApi.DataFlow.Capture, NAudio.CoreAudioApi.DeviceState.Active)
                .Select(d => (d.ID, d.FriendlyName))
                .ToArray();
        }
        catch (COMException) { return []; }   // GPO or RDP can kill the audio service at call time; don't crash Settings
    }

    /// <summary>The active output devices, the default one marked. Empty when enumeration
    /// fails, for instance when policy or RDP has stopped the audio service.</summary>
    public static (string Id, string Name, bool Default)[] Outputs()
    {
        try
        {
            var enumerator = new MMDeviceEnumerator();
            string? fallback = null;
            // Without a default the list is still returned, just with none marked.
            try { fallback = enumerator.GetDefaultAudioEndpoint(NAudio.CoreAudioApi.DataFlow.Render, NAudio.CoreAudioApi.Role.Multimedia).ID; }
            catch (COMException) { }
            return enumerator.EnumerateAudioEndPoints(NAudio.CoreAudioApi.DataFlow.Render, NAudio.CoreAudioApi.DeviceState.Active)
                .Select(d => (d.ID, d.FriendlyName, Default: d.ID == fallback))
                .ToArray();
        }
        catch (COMException) { return []; }
    }

    private void AddSource(string label, IWaveIn capture, string rowId = "")
    {
        try
        {
            // Take the device's own format; never a hardcoded 16-bit.
            var native = capture.WaveFormat is WaveFormatExtensible ex ? ex.ToStandardWaveFormat() : capture.WaveFormat;
            // A driver can deliver a couple of seconds at once after a stall. Discard the oldest
            // instead of stalling in that callback: it is the encoder's pipe backed up, for which
            // the pump does not wait either, and a wall clock does not rewind to match.
            var buffer = new BufferedWaveProvider(native) { BufferDuration = TimeSpan.FromSeconds(2), DiscardOnBufferOverflow = true };
            // Runs on the capture's thread; the buffered provider is the handoff to the pump
            // thread.
            capture.DataAvailable += (_, e) => buffer.AddSamples(e.Buffer, 0, e.BytesRecorded);

            // An unplugged headset ends its recording with the cause here; the track keeps
            // ticking on silence.
            capture.RecordingStopped += (_, e) =>
            {
                if (e.Exception is not null) log($"{label} stopped: {e.Exception.Message}");
            };

            // Order matters here. The jitter buffer works in the device's native bytes, and stereo
            // folding comes before resampling so the resampler handles only two channels. The gain
            // and meter then see the final 48 kHz stereo.
            ISampleProvider source = new StereoAdapter(new JitterBuffer(buffer).ToSampleProvider());
            if (source.WaveFormat.SampleRate != SampleRate)
                source = new NAudio.Wave.SampleProviders.WdlResamplingSampleProvider(source, SampleRate);
            source = new RowVolume(source, Row(rowId));
            mixer.AddMixerInput(source);
            captures.Add(capture);
            // Captures, labels and inputs are appended in the same order, so index i names the
            // same capture in all three.
            lock (labels) { labels.Add(label); inputs.Add((capture, rowId, source)); }
            log($"{label}: {native}");
        }
        catch (Exception ex)
        {
            log($"{label} unavailable: {ex.Message}");
            ReportRefused(label, ex);
        }
    }

    /// <summary>Swaps all sources while running; the output stream stays open, so the audio
    /// gap stays short.</summary>
    public void Replace(IEnumerable<(string Label, IWaveIn Capture)> sources)
    {
        // Inputs leave the mixer before their captures are stopped and disposed, so the mixer
        // stops pulling from them first.
        var old = captures.ToList();
        mixer.RemoveAllMixerInputs();
        captures.Clear();
        lock (labels) { labels.Clear(); inputs.Clear(); }
        foreach (var c in old) { try { c.StopRecording(); } catch { } c.Dispose(); }
        foreach (var (label, capture) in sources) AddSource(label, capture);
        mixerFailed = false;   // new inputs, new chance for the ones that clip the mix
        // When the pump is not yet running, Start begins the new captures.
        if (!running) return;
        foreach (var capture in captures)
            try { capture.StartRecording(); } catch (Exception ex) { log("audio capture failed to start: " + ex.Message); }
    }

    /// <summary>Swaps one row's sources in place: no other row loses a beat, and the
    /// output stream stays open.</summary>
    public void ReplaceRow(string rowId, IEnumerable<(string Label, IWaveIn Capture)> sources)
    {
        List<(IWaveIn Capture, string Row, ISampleProvider Input)> dropped;
        lock (labels)
        {
            dropped = inputs.Where(x => x.Row == rowId).ToList();
            foreach (var x in dropped)
            {
                // Removing by index keeps labels in step with inputs.
                int i = inputs.IndexOf(x);
                inputs.RemoveAt(i);
                if (i < labels.Count) labels.RemoveAt(i);
                captures.Remove(x.Capture);
            }
        }
        foreach (var x in dropped)
        {
            mixer.RemoveMixerInput(x.Input);
            try { x.Capture.StopRecording(); } catch { }
            x.Capture.Dispose();
        }
        // The new captures are appended, so they are exactly the ones to start.
        int firstNew = captures.Count;
        foreach (var (label, capture) in sources) AddSource(label, capture, rowId);
        if (!running) return;
        foreach (var capture in captures.Skip(firstNew).ToList())
            try { capture.StartRecording(); } catch (Exception ex) { log("audio capture failed to start: " + ex.Message); }
    }

    public void Start(Stream output)
    {
        for (int i = 0; i < captures.Count; i++)
        {
            try { captures[i].StartRecording(); }
            catch (Exception ex)
            {
                log("audio capture failed to start: " + ex.Message);
                // The label is found by the same index as the capture, which relies on the
                // lockstep lists.
                string label; lock (labels) label = i < labels.Count ? labels[i] : "A sound device";
                ReportRefused(label, ex);
            }
        }
        running = true;
        thread = new(() => Pump(output)) { IsBackground = true, Priority = ThreadPriority.AboveNormal, Name = "AudioPump" };
        thread.Start();
    }

    private void Pump(Stream output)
    {
        var mix = new float[9600];  // 4800 stereo frames, 100 ms at 48 kHz.
        // Four bytes per float: 38,400 bytes for a full 100 ms buffer.
        var bytes = new byte[mix.Length * 4];
        var clock = System.Diagnostics.Stopwatch.StartNew();
        long elapsed = 0;  // Frames already emitted.
        while (running)
        {
            // The owed frames are wall time measured by a monotonic clock, not by counting
            // arrivals, so a device that goes silent can neither stall the file nor drift it.
            long due = (long)(clock.Elapsed.TotalSeconds * SampleRate) - elapsed;
            if (due < 960)  // Under 20 ms; starting a Read this close to the deadline just sleeps again.
            {
                // Sleeps until about 20 ms are owed. With nothing owed that is 960 * 1000 / 48000
                // = 20 ms, and never less than 1 ms, so the loop does not spin.
                Thread.Sleep(Math.Max(1, (int)((960 - due) * 1000 / SampleRate)));
                continue;
            }
            // At most 4800 frames per pass. A backlog longer than 100 ms is worked off over
            // several passes without sleeping in between.
            int frames = (int)Math.Min(due, mix.Length / 2);

            int floats = frames * 2;
            try { mixer.Read(mix, 0, floats); }
            catch (Exception ex)
            {
                // Logged only on the first failure. Later failures stay silent until Replace
                // resets the flag.
                if (!mixerFailed) log("audio mixing failed, recording silence on this track: " + ex);
                mixerFailed = true;
                Array.Clear(mix, 0, floats);
            }
            // Gauge from the full-rate mix, the left channel of every fourth frame.
            float peak = 0;
            for (int i = 0; i < floats; i += 8)
            {
                float s = Math.Abs(mix[i]);
                if (s > peak) peak = s;
            }
            level = Math.Max(peak, level * 0.85f);
            var tap = Tap;
            if (tap is not null)
                try { tap(mix, floats); }
                catch (Exception ex)
                {
                    Tap = null;   // A failing listener is detached rather than stopping the pump.
                    log("audio listener failed: " + ex.Message);
                }
            // The tap hears the mix before the curtain; the mirror and the output after it.
            if (isOpen is not null && !isOpen())
                Array.Clear(mix, 0, floats);
            var mirror = Mirror;
            if (mirror is not null)
                try { mirror(mix, floats); }
                catch (Exception ex)
                {
                    Mirror = null;   // A failing mirror is detached rather than stopping the pump.
                    log("audio mirror failed: " + ex.Message);
                }

            // The floats go out as raw 32-bit IEEE values in the machine's byte order, interleaved
            // left and right.
            Buffer.BlockCopy(mix, 0, bytes, 0, floats * 4);
            try { output.Write(bytes, 0, floats * 4); }
            // The encoder closing its end first is expected: stopping on shutdown, or an app
            // start that fails and never reads this pump. Throwing here would kill the app.
            catch (Exception ex) when (ex is IOException or ObjectDisposedException or InvalidOperationException or OperationCanceledException) { break; }
            // Counts only frames actually written, so the clock still owes what a failed write did
            // not deliver.
            elapsed += frames;
        }
    }

    public void Dispose()
    {
        running = false;
        // Waits at most a second, so a pump blocked in a write may outlive this call.
        thread?.Join(1000);
        // A capture failing to stop must not hold up shutdown.
        foreach (var capture in captures)
        {
            try { capture.StopRecording(); } catch { }
            capture.Dispose();
        }
        captures.Clear();
    }

    /// <summary>Holds back enough capture to bridge one burst interval, so a late burst plays clean.</summary>
    private sealed class JitterBuffer(BufferedWaveProvider buffer) : IWaveProvider
    {
        private const int TargetMs = 120;  // Below this while priming, reads return silence.
        private const int MaxMs = 400;     // Above this the buffer is hoarding latency, so shed it.

        /// <summary>
        /// One second of the device's native audio.
        /// </summary>
        private readonly byte[] scratch = new byte[buffer.WaveFormat.AverageBytesPerSecond];
        private bool priming = true;

        public WaveFormat WaveFormat => buffer.WaveFormat;

        public int Read(byte[] destination, int offset, int count)
        {
            double ms = buffer.BufferedDuration.TotalMilliseconds;
            if (priming)
            {
                // Returns the full count even while priming, so the chain above never sees a short
                // read.
                if (ms < TargetMs) { Array.Clear(destination, offset, count); return count; }
                priming = false;
            }
            if (ms > MaxMs)
            {
                // Example: at 500 ms buffered, 380 ms is shed to land back on 120 ms. One shed is
                // capped by the one-second scratch.
                int excess = Math.Min(WaveFormat.ConvertLatencyToByteSize((int)(ms - TargetMs)), scratch.Length);
                // Rounds down to whole frames so each channel stays in its slot after the discard.
                excess -= excess % WaveFormat.BlockAlign;
                buffer.Read(scratch, 0, excess);
            }
            // Once fewer bytes are held than asked for, the next call primes again and plays
            // silence until 120 ms has built up.
            if (buffer.BufferedBytes < count) priming = true;   // Drained: absorb the next gap too.
            buffer.Read(destination, offset, count);
            return count;
        }
    }

    /// <summary>Turns any channel layout into stereo: mono goes to both ears, wider layouts fold to stereo.</summary>
    private sealed class StereoAdapter : ISampleProvider
    {
        private readonly ISampleProvider source;
        private readonly int inChannels;
        private float[] buffer = [];  // Whole frames of the source's own layout.

        public StereoAdapter(ISampleProvider source)
        {
            this.source = source;
            inChannels = source.WaveFormat.Channels;
            WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(source.WaveFormat.SampleRate, Channels);
        }

        public WaveFormat WaveFormat { get; }

        public int Read(float[] destination, int offset, int count)
        {
            // An odd count is rounded down to whole stereo frames.
            int frames = count / 2;
            if (inChannels == 2) return source.Read(destination, offset, frames * 2);

            int wanted = frames * inChannels;
            // The buffer only grows and is reused across reads.
            if (buffer.Length < wanted) buffer = new float[wanted];
            int read = source.Read(buffer, 0, wanted);
            // A trailing partial source frame is dropped.
            int got = read / inChannels;
            for (int i = 0; i < got; i++)
            {
                int o = i * inChannels;
                float left, right;
                if (inChannels == 1)
                    left = right = buffer[o];
                else
                {
                    left = buffer[o];
                    right = buffer[o + 1];
                    SurroundFold.Fold(buffer.AsSpan(o, inChannels), ref left, ref right);
                }
                destination[offset + 2 * i] = left;
                destination[offset + 2 * i + 1] = right;
            }
            return got * 2;
        }
    }
}
