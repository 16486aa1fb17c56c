using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace POV;

/// <summary>
/// What every scenario of the self-test runs on: its own folder and report lines (<see cref="Run"/>),
/// running ffmpeg for its output, and the measures a check reads off sound and pictures. Nothing
/// here needs the rest of the app, so it is built before the scenarios are.
/// </summary>
public static partial class SelfCheck
{
    /// <summary>
    /// One scenario as it runs: a fresh folder under %TEMP%\POV Test\, the lines it reports (to the
    /// console and report through <c>line</c>, and to check.txt in its folder) and how many of its
    /// checks failed. Recorders and players log from their own threads, so every line takes a lock.
    /// </summary>
    public sealed class Run
    {
        private readonly Action<string> line;
        private readonly bool keep;
        private readonly object gate = new();
        private int checks;
        private bool finished;

        public Run(string name, Action<string> line, bool keep)
        {
            Name = name;
            this.line = line;
            this.keep = keep;
            // The time in the name keeps a folder kept by an earlier --keep from mixing with this one.
            Folder = Path.Combine(Path.GetTempPath(), "POV Test", $"{name} {DateTime.Now:yyyyMMdd-HHmmss-fff}");
            Directory.CreateDirectory(Folder);
            Current = this;
            Say($"== {name} ({Folder})");
        }

        public string Name { get; }
        public string Folder { get; }

        /// <summary>The scenario running now; they run one after another.</summary>
        public static Run? Current { get; private set; }

        /// <summary>How many checks failed so far; a scenario passes only at 0.</summary>
        public int Failures { get { lock (gate) return failures; } }
        private int failures;

        /// <summary>A line that tells what happened without judging it.</summary>
        public void Log(string text) => Say("       " + text);

        public void Check(bool ok, string what)
        {
            lock (gate)
            {
                checks++;
                if (!ok) failures++;
            }
            Say((ok ? "  ok   " : "  FAIL ") + what);
        }

        public void Fail(string what) => Check(false, what);

        /// <summary>
        /// Says how the scenario went and removes its folder, unless --keep asked for it to stay
        /// (then its path is the last line, for a look at what it made).
        /// </summary>
        public void Finish()
        {
            int failed, total;
            lock (gate) { failed = failures; total = checks; }
            Say(failed == 0 ? $"PASS {Name} ({total} check{(total == 1 ? "" : "s")})" : $"FAIL {Name}: {failed} of {total} checks failed");
            if (keep) { Say("kept " + Folder); return; }
            lock (gate) finished = true;
            // A file still held by something the scenario started is left behind rather than
            // failing a run whose checks are already counted.
            try { Directory.Delete(Folder, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        private void Say(string text)
        {
            lock (gate)
            {
                line(text);
                // A recorder's thread may still log after the folder is gone; those lines reach the
                // report only.
                if (finished) return;
                try { File.AppendAllText(Path.Combine(Folder, "check.txt"), text + Environment.NewLine); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
    }

    /// <summary>A window's edges in screen pixels, as user32 fills them.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    /// <summary>
    /// Runs ffmpeg (or ffprobe) and returns its exit code and everything it wrote to its output, as
    /// bytes: raw frames and samples come back that way. What it says on its error stream is read
    /// so the pipe can't fill, and dropped; the scenarios ask for "-v error" and judge the exit code.
    /// Awaits don't come back to the caller's thread, so the scenarios that wait on it with
    /// GetResult on a window's thread can't lock up.
    /// </summary>
    private static async Task<(int Code, byte[] Output)> CaptureAsync(string? exe, params IEnumerable<string> args)
    {
        if (exe is null) throw new FileNotFoundException("ffmpeg wasn't found next to POV.exe");
        var start = new ProcessStartInfo(exe)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (var arg in args) start.ArgumentList.Add(arg);
        using var process = Process.Start(start) ?? throw new InvalidOperationException(exe + " didn't start");
        // An input that is already at its end keeps ffmpeg from waiting on keys.
        process.StandardInput.Close();
        using var output = new MemoryStream();
        var reading = process.StandardOutput.BaseStream.CopyToAsync(output);
        var errors = process.StandardError.ReadToEndAsync();
        await Task.WhenAll(reading, errors, process.WaitForExitAsync()).ConfigureAwait(false);
        return (process.ExitCode, output.ToArray());
    }

    /// <summary>
    /// How strongly <paramref name="samples"/> hold the frequency <paramref name="hz"/>: the
    /// Goertzel filter over a Hann window, scaled so a sine of amplitude A gives A² (a full-scale
    /// sine gives 1, <see cref="Db"/> of it 0 dB). The window keeps a neighbouring tone a few
    /// hundred hertz away from leaking in.
    /// </summary>
    public static double Goertzel(float[] samples, int rate, double hz)
    {
        var n = samples.Length;
        if (n == 0 || rate <= 0) return 0;
        var coefficient = 2 * Math.Cos(2 * Math.PI * hz / rate);
        double previous = 0, beforeThat = 0, windowSum = 0;
        for (var i = 0; i < n; i++)
        {
            var w = n == 1 ? 1 : 0.5 - 0.5 * Math.Cos(2 * Math.PI * i / (n - 1));
            windowSum += w;
            var current = samples[i] * w + coefficient * previous - beforeThat;
            beforeThat = previous;
            previous = current;
        }
        var power = previous * previous + beforeThat * beforeThat - coefficient * previous * beforeThat;
        // |X| of a sine of amplitude A is A × (sum of the window) / 2.
        var amplitude = 2 * Math.Sqrt(Math.Max(0, power)) / windowSum;
        return amplitude * amplitude;
    }

    /// <summary>A power as decibels; silence comes out as -200 dB rather than minus infinity.</summary>
    public static double Db(double power) => 10 * Math.Log10(Math.Max(power, 1e-20));

    /// <summary>
    /// How loud the tone <paramref name="hz"/> is in samples decoded the way
    /// <c>DecodeAudioAsync</c> decodes them: one channel at 8000 Hz.
    /// </summary>
    public static double Loudness(float[] pcm, double hz) => Db(Goertzel(pcm, 8000, hz));

    /// <summary>
    /// A quiet sine as a 16-bit 48 kHz WAV file that any player plays: ten seconds at 1 kHz, three
    /// at any other pitch, at 0.15 of full scale. An empty folder means the running scenario's folder.
    /// Returns the file's path.
    /// </summary>
    public static string Tone(string folder, double hz)
    {
        if (folder.Length == 0) folder = Run.Current!.Folder;
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, $"tone{hz.ToString("0.##", CultureInfo.InvariantCulture)}.wav");
        const int rate = 48000;
        var count = rate * (hz == 1000 ? 10 : 3);
        using var writer = new BinaryWriter(File.Create(path));
        // The RIFF header of plain PCM: mono, 16 bits, so two bytes a sample.
        writer.Write(Encoding.ASCII.GetBytes("RIFF"));
        writer.Write(36 + count * 2);
        writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
        writer.Write(16);
        writer.Write((short)1);
        writer.Write((short)1);
        writer.Write(rate);
        writer.Write(rate * 2);
        writer.Write((short)2);
        writer.Write((short)16);
        writer.Write(Encoding.ASCII.GetBytes("data"));
        writer.Write(count * 2);
        for (var i = 0; i < count; i++)
            writer.Write((short)Math.Round(0.15 * short.MaxValue * Math.Sin(2 * Math.PI * hz * i / rate)));
        return path;
    }

    /// <summary>The tone in the running scenario's folder.</summary>
    public static string Tone(double hz) => Tone("", hz);

    /// <summary>
    /// Words as a transcript is compared: lower case, punctuation gone, one space between words.
    /// </summary>
    public static string Normalize(string text)
    {
        var letters = new StringBuilder(text.Length);
        foreach (var c in text.ToLowerInvariant())
            letters.Append(char.IsLetterOrDigit(c) ? c : ' ');
        return string.Join(' ', letters.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>
    /// The frame number <c>ClockPattern(30)</c> shows at a wall-clock moment: it counts thirtieths
    /// of a second since 1970 (UTC), 12 bits of it.
    /// </summary>
    private static long FrameNumberAt(DateTime time)
        => (long)Math.Floor((time.ToUniversalTime() - DateTime.UnixEpoch).TotalSeconds * 30) % 4096;

    /// <summary>One pixel of a packed RGB frame; outside the frame (or of an empty one) it is black.</summary>
    private static (int R, int G, int B) At(byte[] rgb, int width, int x, int y)
    {
        var o = ((long)y * width + x) * 3;
        return x < 0 || x >= width || o < 0 || o + 2 >= rgb.Length ? (0, 0, 0) : (rgb[o], rgb[o + 1], rgb[o + 2]);
    }

    private static bool Green((int R, int G, int B) p) => p.G > 150 && p.R < 100 && p.B < 100;

    private static bool Red((int R, int G, int B) p) => p.R > 150 && p.G < 100 && p.B < 100;

    /// <summary>
    /// The mean colour of the square of <paramref name="radius"/> pixels around (x, y) of a packed
    /// RGB frame <paramref name="width"/> wide; pixels outside the frame are left out.
    /// </summary>
    private static (double R, double G, double B) MeanColour(byte[] rgb, int width, int x, int y, int radius)
    {
        double r = 0, g = 0, b = 0;
        var n = 0;
        for (var yy = y - radius; yy <= y + radius; yy++)
            for (var xx = x - radius; xx <= x + radius; xx++)
            {
                var o = ((long)yy * width + xx) * 3;
                if (xx < 0 || xx >= width || o < 0 || o + 2 >= rgb.Length) continue;
                r += rgb[o]; g += rgb[o + 1]; b += rgb[o + 2];
                n++;
            }
        return n == 0 ? (0, 0, 0) : (r / n, g / n, b / n);
    }

    /// <summary>An area that is plainly green: bright green, well above its red and blue.</summary>
    private static bool GreenFrom((double R, double G, double B) p) => p.G > 150 && p.G > p.R + 80 && p.G > p.B + 80;

    /// <summary>
    /// How colourful a packed RGB frame is, by Hasler and Süsstrunk's measure: the spread and mean
    /// of the red-green and yellow-blue opponents. A grey picture is 0; a test pattern of bright
    /// bars is well over 60.
    /// </summary>
    private static double ColourfulnessOf(byte[] rgb)
    {
        var n = rgb.Length / 3;
        if (n == 0) return 0;
        double sumRg = 0, sumYb = 0, squaresRg = 0, squaresYb = 0;
        for (var i = 0; i < n; i++)
        {
            double r = rgb[i * 3], g = rgb[i * 3 + 1], b = rgb[i * 3 + 2];
            var rg = r - g;
            var yb = 0.5 * (r + g) - b;
            sumRg += rg; sumYb += yb;
            squaresRg += rg * rg; squaresYb += yb * yb;
        }
        var meanRg = sumRg / n;
        var meanYb = sumYb / n;
        var spread = Math.Sqrt(Math.Max(0, squaresRg / n - meanRg * meanRg) + Math.Max(0, squaresYb / n - meanYb * meanYb));
        return spread + 0.3 * Math.Sqrt(meanRg * meanRg + meanYb * meanYb);
    }

    /// <summary>
    /// How alike two packed RGB frames are inside the box (x0, y0)–(x1, y1), as a peak
    /// signal-to-noise ratio in dB: the same picture through an encoder stays above about 35, a
    /// blurred or drawn-over one falls below 30. Identical areas give 100. The frames are the
    /// 1280-wide test clips unless a width is given.
    /// </summary>
    private static double Psnr(byte[] a, byte[] b, int x0, int y0, int x1, int y1, int width = 1280)
    {
        double squares = 0;
        long n = 0;
        for (var y = y0; y < y1; y++)
            for (var x = x0; x < x1; x++)
            {
                var o = ((long)y * width + x) * 3;
                if (o + 2 >= a.Length || o + 2 >= b.Length) continue;
                for (var c = 0; c < 3; c++)
                {
                    double d = a[o + c] - b[o + c];
                    squares += d * d;
                    n++;
                }
            }
        // No pixels to compare is as unlike as it gets, so a missing frame never passes for a match.
        if (n == 0) return 0;
        var mean = squares / n;
        return mean == 0 ? 100 : Math.Min(100, 10 * Math.Log10(255.0 * 255.0 / mean));
    }
}
