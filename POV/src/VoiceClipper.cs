using System.Net.Http;
using System.Runtime.InteropServices;
using System.IO.Compression;
using System.Text.Json;
using NAudio.Wave;
using Vosk;

namespace POV;

// saves a clip when one of a few exact phrases is heard on the chosen microphone; the recognizer
// is limited to these phrases by its grammar
public sealed class VoiceClipper : IDisposable
{
    /// <summary>
    /// Text must equal what the recognizer returns, in lowercase and without punctuation. Shown is
    /// only how the phrase is shown.
    /// </summary>
    static readonly (string Text, string Shown)[] Triggers =
        [("clip that", "Clip that"),
         ("clip it", "Clip it"),
         ("save that", "Save that"),
         ("no initiation what the fuck", "No initiation what the fuck"),
         ("jarvis show me this guys balls", "Jarvis show me this guy's balls")];
    static readonly string[] Phrases = [.. Triggers.Select(t => t.Text)];
    /// <summary>
    /// "[unk]" lets other speech come out as unknown instead of being forced onto the nearest
    /// phrase.
    /// </summary>
    static readonly string Grammar = JsonSerializer.Serialize(Phrases.Append("[unk]"));
    public static string[] DisplayPhrases { get; } = [.. Triggers.Select(t => t.Shown).Distinct()];

    // the recognizer is rebuilt between sentences, at most this often: each rebuild pays for
    // re-reading the grammar
    static readonly TimeSpan RecognizerLifetime = TimeSpan.FromMinutes(5);

    readonly Action onCommand;
    readonly Action<string> log;
    Model model;
    VoskRecognizer recognizer;
    DateTime recognizerBorn;
    readonly object recognizerGate = new();
    AudioPump pump;
    DateTime lastCommand;
    // the recent mic level: a phrase heard while every entry stays below SpeechLevel is ignored
    readonly double[] levels = Enumerable.Repeat(-120.0, 40).ToArray(); // ~4s of level history
    const double SpeechLevel = -50;
    int nextLevel;
    double sumSquares;
    int windowSamples;

    public VoiceClipper(Action onCommand, Action<string> log)
    {
        this.onCommand = onCommand;
        this.log = log;
    }

    public static bool ModelInstalled => File.Exists(Path.Combine(ModelDir, "am", "final.mdl"));
    // the model is downloaded and unpacked here once
    public static string ModelDir { get; } = Path.Combine(Settings.AppDataDir, ModelName);
    const string ModelName = "vosk-model-small-en-us-0.15";
    const string ModelUrl = "https://alphacephei.com/vosk/models/" + ModelName + ".zip";

    VoskRecognizer NewRecognizer(Model loaded)
    {
        // 16000 must match the sample rate RecognizerStream produces.
        var r = new VoskRecognizer(loaded, 16000, Grammar);
        r.SetWords(true); // per-word results carry the confidence that is logged
        recognizerBorn = DateTime.UtcNow;
        return r;
    }

    void Accept(short[] samples, int count)
    {
        lock (recognizerGate) AcceptCore(samples, count);
    }

    void AcceptCore(short[] samples, int count)
    {
        // gone once disposed while the pump still hands over a last block
        if (recognizer is not { } r || model == null) return;
        TrackLevel(samples, count);
        if (!r.AcceptWaveform(samples, count)) return;
        // The result is read before the possible rebuild below, because it comes from the
        // recognizer that is about to be disposed.
        using var result = JsonDocument.Parse(r.Result());
        if (DateTime.UtcNow - recognizerBorn > RecognizerLifetime) // between sentences only
        {
            r.Dispose();
            recognizer = NewRecognizer(model); // the loaded model stays; rebuilding it would
                                               // re-read the file and cost more than forgetting
        }
        var text = result.RootElement.TryGetProperty("text", out var t) ? t.GetString() : null;
        // Partial or unrelated text, including "[unk]", is dropped here.
        if (string.IsNullOrEmpty(text) || !Phrases.Contains(text)) return;
        // This is the mean of the per-word "conf" values. A word without one, or no words at all,
        // counts as 1.
        var confidence = result.RootElement.TryGetProperty("result", out var words) && words.GetArrayLength() > 0
            ? words.EnumerateArray().Average(w => w.TryGetProperty("conf", out var c) ? c.GetDouble() : 1) : 1.0;
        var level = levels.Max();
        // The loudest 100ms block of the last ~4s must reach -50 dB, so a phrase matched from
        // near-silence doesn't save a clip.
        if (level < SpeechLevel)
        {
            log($"voice: ignored \"{text}\" (mic too quiet to be speech: {level:0} dB, confidence {confidence:0.00})");
            return;
        }
        // At most one save every 3 seconds. A repeat inside that window is dropped without moving
        // the window.
        if (DateTime.UtcNow - lastCommand < TimeSpan.FromSeconds(3)) return;
        lastCommand = DateTime.UtcNow;
        log($"voice: heard \"{text}\" (mic {level:0} dB, confidence {confidence:0.00})");
        onCommand();
    }

    // the level of what reached the recognizer, ~100ms at a time
    void TrackLevel(short[] samples, int count)
    {
        for (var i = 0; i < count; i++)
        {
            var s = samples[i] / 32768.0;
            sumSquares += s * s;
            // 1600 samples at 16kHz is 100ms, so 40 entries cover about 4 seconds. A partial block
            // carries over between calls.
            if (++windowSamples >= 1600)
            {
                // This is mean power in dB of full scale. The 1e-12 floor keeps silence at -120
                // dB, matching the initial fill. Steady half-scale samples give 10·log10(0.25) ≈
                // -6 dB.
                levels[nextLevel] = 10 * Math.Log10(Math.Max(sumSquares / windowSamples, 1e-12));
                nextLevel = (nextLevel + 1) % levels.Length;
                sumSquares = 0;
                windowSamples = 0;
            }
        }
    }

    // the model is downloaded once on first use, from alphacephei.com's prebuilt language models
    public static async Task EnsureModelAsync(Action<string> log)
    {
        if (ModelInstalled) return;
        log("voice: downloading speech model " + ModelUrl);
        // Unique names keep parallel or leftover downloads from clashing.
        var zip = Path.Combine(Path.GetTempPath(), $"{ModelName}-{Guid.NewGuid():N}.zip");
        // The model is unpacked inside the data folder, next to ModelDir, so the move below stays
        // on one volume.
        var unpack = Path.Combine(Settings.AppDataDir, $".model-{Guid.NewGuid():N}");
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
            await using (var download = await http.GetStreamAsync(ModelUrl))
            await using (var file = File.Create(zip)) await download.CopyToAsync(file);
            ZipFile.ExtractToDirectory(zip, unpack);

            var extracted = Path.Combine(unpack, ModelName);
            // The archive is checked before the installed model is deleted, so a bad download
            // leaves a working model untouched.
            if (!File.Exists(Path.Combine(extracted, "am", "final.mdl")))
                throw new IOException("The speech model download didn't contain the model.");
            if (Directory.Exists(ModelDir)) Directory.Delete(ModelDir, true);
            Directory.Move(extracted, ModelDir);
            log("voice: model installed at " + ModelDir);
        }
        finally
        {
            try { File.Delete(zip); } catch (IOException) { }
            try { if (Directory.Exists(unpack)) Directory.Delete(unpack, true); } catch (IOException) { }
        }
    }

    // listens to the chosen microphone only
    public void Start(string microphoneId)
    {
        Vosk.Vosk.SetLogLevel(-1); // Vosk's own logging is silenced
        // This needs the model in place; EnsureModelAsync comes first.
        model = new Model(ModelDir);
        recognizer = NewRecognizer(model);
        pump = new AudioPump(new[] { ("voice commands", (IWaveIn)AudioPump.Microphone(microphoneId)) }, log, null);
        pump.Start(new RecognizerStream(this));
        log("voice: listening for " + string.Join(", ", DisplayPhrases.Select(p => "\"" + p + "\"")));
    }

    // takes what the pump writes and hands it to the recognizer as 16kHz 16-bit mono samples
    sealed class RecognizerStream : Stream
    {
        readonly VoiceClipper owner;
        /// <summary>
        /// The buffer grows when a block has more frames and never shrinks. 4800 samples is 300ms
        /// at 16kHz.
        /// </summary>
        short[] samples = new short[4800];
        public RecognizerStream(VoiceClipper owner) => this.owner = owner;
        public override void Write(byte[] buffer, int offset, int count)
        {
            // the pump hands over interleaved float32 stereo at 48kHz; every three stereo frames
            // are averaged into one 16kHz mono sample
            var floats = MemoryMarshal.Cast<byte, float>(buffer.AsSpan(offset, count));
            // For example, 960 stereo frames (1920 floats, 20ms) give 320 samples. Up to two
            // leftover frames at the end of a block are dropped.
            var frames = floats.Length / 2 / 3;
            if (samples.Length < frames) samples = new short[frames];
            for (var i = 0; i < frames; i++)
            {
                var sum = 0f;
                for (var c = 0; c < 3; c++) sum += floats[(i * 3 + c) * 2] + floats[(i * 3 + c) * 2 + 1];
                // Six values, two channels by three frames, are averaged, then scaled and clamped
                // to the 16-bit range.
                samples[i] = (short)Math.Clamp(sum / 6 * 32767, short.MinValue, short.MaxValue);
            }
            owner.Accept(samples, frames);
        }
        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }

    public void Dispose()
    {
        // The pump stops first, outside the lock. The recognizer is freed under the lock, so a
        // block being recognized finishes first.
        pump?.Dispose();
        lock (recognizerGate)
        {
            recognizer?.Dispose();
            model?.Dispose();
            pump = null; recognizer = null; model = null; // the pump's thread may still be running
        }
    }
}
