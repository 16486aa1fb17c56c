using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace POV;

/// <summary>Shared captioning - words on the timeline whichever clip they came from, grouped into caption events, and exported as ASS or SubRip.</summary>
public static class Subtitler
{
    /// <summary>
    /// The text group is greedy up to the last quote before the closing brace. Only \" is
    /// unescaped.
    /// </summary>
    private static readonly Regex WordLine = new("\"start\"\\s*:\\s*(?<s>-?\\d+(\\.\\d+)?)\\s*,\\s*\"end\"\\s*:\\s*(?<e>-?\\d+(\\.\\d+)?)\\s*,\\s*\"text\"\\s*:\\s*\"(?<t>.*)\"\\s*\\}\\s*,?\\s*$");
    private static readonly Regex SilenceStart = new(@"silence_start:\s*(?<t>-?\d+(\.\d+)?)");
    private static readonly Regex SilenceEnd = new(@"silence_end:\s*(?<t>-?\d+(\.\d+)?)");
    private static readonly Regex FlatLine = new(@"pts_time:(?<t>-?\d+(\.\d+)?)[^\n]*\n[^\n]*flatness=(?<v>\d+(\.\d+)?)", RegexOptions.Compiled);
    private static readonly Regex Noise = new(@"\[[^\]]*\]|\([^)]*\)|\*[^*]*\*|♪", RegexOptions.Compiled);
    private static readonly HashSet<string> Rude = new(StringComparer.OrdinalIgnoreCase) { "fuck", "fucking", "fucked", "shit", "bitch", "cunt", "dick", "asshole", "bastard", "motherfucker", "pussy", "cock", "wanker" };

    /// <summary>At or above this median flatness a word is noise.</summary>
    public const double NoiseFlatness = 0.5;

    public static async Task<bool> CanTranscribeAsync(string ffmpeg)
    {
        try
        {
            var psi = new ProcessStartInfo(ffmpeg) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var a in new[] { "-hide_banner", "-h", "filter=whisper" }) psi.ArgumentList.Add(a);
            using var p = Process.Start(psi)!;
            var output = p.StandardOutput.ReadToEndAsync();
            var errors = p.StandardError.ReadToEndAsync();
            // If the help output doesn't finish within 10 s, the TimeoutException is caught and
            // this returns false.
            await p.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(10));
            return (await output + await errors).Contains("whisper AVOptions", StringComparison.Ordinal);
        }
        catch (Exception e) when (e is IOException or InvalidOperationException or System.ComponentModel.Win32Exception or TimeoutException) { return false; }
    }

    /// <remarks>The pass runs over just the given span of the clip, in its own folder, since its output files have fixed names.</remarks>
    public static async Task<List<EditWord>> TranscribeAsync(string ffmpeg, string model, string clip, int track, double from, double to, string language, bool translate, bool useGpu, string speaker, string workDir, IProgress<double>? progress, CancellationToken cancel)
    {
        // Each call gets its own folder, so concurrent passes never share words.json or flat.txt.
        var dir = Directory.CreateDirectory(Path.Combine(workDir, "captions-" + Guid.NewGuid().ToString("N")[..8]));
        try
        {
            // The fixed name, resolved in the pass's working directory, keeps the model's own path
            // out of the filter string, where ':' separates options.
            File.Copy(model, Path.Combine(dir.FullName, "model.bin"), true);
            // The GPU pass falls back to the CPU one - a driver that can't support it is a minute lost, not a dead end
            foreach (var gpu in useGpu ? new[] { true, false } : new[] { false })
            {
                var (ok, stderr) = await RunWhisperAsync(ffmpeg, dir.FullName, clip, track, from, to, language, translate, gpu, progress, cancel);
                var words = Path.Combine(dir.FullName, "words.json");
                // A failed pass or one with no words file moves on to the CPU pass. After the last
                // pass, control falls through to the throw.
                if (!ok || !File.Exists(words)) continue;
                var transcript = ParseWords(await File.ReadAllLinesAsync(words, cancel), speaker);
                var silences = ParseSilences(stderr);
                var flat = Path.Combine(dir.FullName, "flat.txt");
                var flatness = File.Exists(flat) ? ParseFlatness(await File.ReadAllTextAsync(flat, cancel)) : new List<(double T, double Flatness)>();
                return Clean(DropNoise(ClampToSpeech(transcript, silences), flatness, silences));
            }
            throw new InvalidOperationException(Loc.T("subtitler.captions.couldn.t.be.made.details"));
        }
        finally { try { dir.Delete(true); } catch (IOException) { } }
    }

    private static async Task<(bool ok, string stderr)> RunWhisperAsync(string ffmpeg, string dir, string clip, int track, double from, double to, string language, bool translate, bool gpu, IProgress<double>? progress, CancellationToken cancel)
    {
        Process? p = null;
        // Keeping this at least 1 avoids a zero divisor in progress for an empty span.
        var duration = Math.Max(1, to - from);
        // The queue is the span plus a second, capped at 120. A 30 s span gives 31.
        var queue = F(Math.Min(120, duration + 1));
        // The noise floor (silencedetect) goes through the same pass as flatness - a quiet word is real speech, and the floor is what tells one from a crest
        var noise = "silencedetect=n=-45dB:d=0.4,aresample=16000,aspectralstats=win_size=1024:measure=flatness,ametadata=print:key=lavfi.aspectralstats.1.flatness:file=flat.txt,";
        var chain = noise + $"whisper=model=model.bin:language={language}:translate={(translate ? 1 : 0)}:use_gpu={(gpu ? 1 : 0)}:queue={queue}:max_len=1:format=json:destination=words.json";
        var psi = new ProcessStartInfo(ffmpeg) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true, RedirectStandardOutput = true, WorkingDirectory = dir };
        // -ss before -i together with -copyts keeps timestamps on the clip's own clock, so words,
        // silences and flatness line up and progress has to subtract from.
        foreach (var a in new[] { "-hide_banner", "-nostats", "-ss", F(from), "-to", F(to), "-copyts", "-i", clip, "-map", $"0:a:{track}", "-af", chain, "-progress", "pipe:1", "-f", "null", "-" }) psi.ArgumentList.Add(a);
        try
        {
            p = Process.Start(psi);
            ProcessTuning.Background(p);
            // The whole tree is killed. If the process has already exited, the kill throws
            // InvalidOperationException, which is ignored.
            using var _ = cancel.Register(() => { try { p!.Kill(true); } catch (InvalidOperationException) { } });
            // stderr is drained alongside stdout so neither pipe can fill and stall ffmpeg.
            var stderr = p!.StandardError.ReadToEndAsync(cancel);
            for (var line = await p.StandardOutput.ReadLineAsync(cancel); line is not null; line = await p.StandardOutput.ReadLineAsync(cancel))
                if (line.StartsWith("out_time_us=", StringComparison.Ordinal) && long.TryParse(line[12..], out var us)) progress?.Report(Math.Clamp((us / 1e6 - from) / duration, 0, 1));
            await p.WaitForExitAsync(cancel);
            return (p.ExitCode == 0, await stderr);
        }
        finally { p?.Dispose(); }
    }

    /// <summary>whisper writes newline-delimited json, one word per line with <c>max_len=1</c>; times are in milliseconds.</summary>
    public static List<EditWord> ParseWords(IEnumerable<string> lines, string speaker = "mic")
    {
        var words = new List<EditWord>();
        foreach (var line in lines)
        {
            var m = WordLine.Match(line.Trim());
            if (!m.Success) continue;
            var text = m.Groups["t"].Value.Replace("\\\"", "\"").Trim();
            // Times arrive in milliseconds, so 1530 becomes 1.53. Words with empty text are
            // dropped.
            if (text.Length > 0) words.Add(new EditWord { Start = double.Parse(m.Groups["s"].Value, CultureInfo.InvariantCulture) / 1000, End = double.Parse(m.Groups["e"].Value, CultureInfo.InvariantCulture) / 1000, Text = text, Speaker = speaker });
        }
        return words;
    }

    /// <summary>silencedetect's start/end pairs from the log; a silence still open when the log ends runs on to the end.</summary>
    public static List<(double Start, double End)> ParseSilences(string log)
    {
        var silences = new List<(double Start, double End)>();
        double? start = null;
        foreach (var line in log.Split('\n'))
        {
            var s = SilenceStart.Match(line);
            if (s?.Success is true) start = double.Parse(s.Groups["t"].Value, CultureInfo.InvariantCulture);
            else
            {
                var e = SilenceEnd.Match(line);
                if (e?.Success is true && start is { } t0) { silences.Add((t0, double.Parse(e.Groups["t"].Value, CultureInfo.InvariantCulture))); start = null; }
            }
        }
        // A silence with no silence_end runs to double.MaxValue. A silence_end with no open start
        // is ignored.
        if (start is { } open) silences.Add((open, double.MaxValue));
        return silences;
    }

    /// <summary>The transcription is allowed to run past the silence it's fed - the model carries on into it. The silence comes from the same pass, so where speech stopped is known.</summary>
    public static List<EditWord> ClampToSpeech(List<EditWord> words, List<(double Start, double End)> silences)
    {
        foreach (var w in words)
        {
            foreach (var (s, e) in silences)
            {
                // A word that begins inside a silence starts where the silence ends; one that ends inside a silence ends where it begins
                if (w.Start >= s - 0.05 && w.Start < e && e < w.End + 2) w.Start = Math.Min(e, w.End);
                // For a word at 1.0–2.5 and a silence at 2.0–4.0, the end becomes 2.0.
                if (w.End > s && w.End <= e && s > w.Start) w.End = s;
            }
            // No single word runs longer than 1.2s
            if (w.End - w.Start > 1.2) w.Start = w.End - 1.2;
            if (w.End < w.Start) w.End = w.Start;
        }
        return words;
    }

    /// <summary>aspectralstats' flatness, per window, from the same ffmpeg pass as the transcription, on the same clock as the words.</summary>
    public static List<(double T, double Flatness)> ParseFlatness(string text) =>
        FlatLine.Matches(text.Replace("\r", "")).Select(m => (double.Parse(m.Groups["t"].Value, CultureInfo.InvariantCulture), double.Parse(m.Groups["v"].Value, CultureInfo.InvariantCulture))).ToList();

    /// <summary>Drops words whose median spectral flatness, over the windows inside them that aren't silence, says they are noise.</summary>
    public static List<EditWord> DropNoise(List<EditWord> words, List<(double T, double Flatness)> flatness, List<(double Start, double End)>? silences = null)
    {
        // No flatness log at all (a build without aspectralstats in ffmpeg) - keep everything
        if (flatness.Count == 0) return words;
        // A window on a silence's edge counts as silent.
        bool Silent(double t) => silences?.Any(s => t >= s.Start && t <= s.End) is true;
        return words.Where(w =>
        {
            // A 0.02 s margin takes in windows that straddle the word's edges.
            var windows = flatness.Where(f => f.T >= w.Start - 0.02 && f.T <= w.End + 0.02 && !Silent(f.T)).Select(f => f.Flatness).ToList();
            // No analysed window inside the word - nothing to judge it by, so it stays
            if (windows.Count == 0) return true;
            windows.Sort();
            // For an even count this is the upper middle value: [0.1, 0.3, 0.6, 0.7] takes 0.6,
            // and the word is dropped.
            return windows[windows.Count / 2] < NoiseFlatness;
        }).ToList();
    }

    /// <summary>Strips bracketed, parenthesised and starred annotations and music marks, drops what is left as punctuation only, caps a run of the same word at three,
    /// and removes a repeated group of 2-8 words that follows its first occurrence within a second.</summary>
    public static List<EditWord> Clean(List<EditWord> words)
    {
        var kept = new List<EditWord>();
        foreach (var w in words)
        {
            var text = Noise.Replace(w.Text, "").Trim();
            // A word left with only punctuation or symbols is dropped.
            if (text.Length == 0 || text.All(c => char.IsPunctuation(c) || char.IsSymbol(c))) continue;
            w.Text = text;
            kept.Add(w);
        }
        var result = new List<EditWord>();
        foreach (var w in kept)
        {
            var run = 0;
            // This counts the identical words already at the tail, compared without case or
            // punctuation, so "no no no no" keeps three.
            for (var i = result.Count - 1; i >= 0 && Bare(result[i].Text) == Bare(w.Text); i--) run++;
            if (run < 3) result.Add(w);
        }
        // Longer groups are tried first, so a repeated phrase goes as a whole before its pairs are
        // looked at.
        for (var n = Math.Min(8, result.Count / 2); n >= 2; n--)
        {
            for (var i = 0; i + 2 * n <= result.Count; i++)
                if (Enumerable.Range(0, n).All(k => Bare(result[i + k].Text) == Bare(result[i + n + k].Text)) && result[i + n].Start - result[i + n - 1].End < 1) result.RemoveRange(i + n, n);
        }
        return result;
    }

    /// <summary>
    /// "Don't!" becomes "dont".
    /// </summary>
    private static string Bare(string word) => new string(word.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();

    /// <summary>Asterisk-style mask for caption burn: first letter, rest starred, only rude words; anything that isn't a letter is kept as it is.</summary>
    public static string CensorWord(string word)
    {
        var bare = Bare(word);
        // The lookup uses the bare form, so "Fuck," becomes "F***,".
        if (!Rude.Contains(bare)) return word;
        var sb = new StringBuilder();
        var first = true;
        foreach (var c in word) { if (!char.IsLetter(c)) sb.Append(c); else { sb.Append(first ? c : '*'); first = false; } }
        return sb.ToString();
    }

    /// <summary>All words across the timeline, with where they land: source seconds mapped through the editor's segments.</summary>
    public static List<(double Start, double End, EditWord Word)> OnTimeline(EditProject p)
    {
        var result = new List<(double, double, EditWord)>();
        for (var i = 0; i < p.Segments.Count; i++)
        {
            var seg = p.Segments[i];
            if (!p.Words.TryGetValue(seg.Path, out var words)) continue;
            var start = p.SegmentStart(i);
            foreach (var w in words)
            {
                // A word belongs to a segment only if its midpoint lies inside In..Out. Its ends
                // are clipped to the segment.
                var mid = (w.Start + w.End) / 2;
                if (mid < seg.In || mid > seg.Out) continue;
                var a = start + seg.OutputAt(Math.Max(w.Start, seg.In));
                var b = start + seg.OutputAt(Math.Min(w.End, seg.Out));
                // Every word lasts at least 0.05 s on the timeline.
                result.Add((a, Math.Max(b, a + 0.05), w));
            }
        }
        return result.OrderBy(x => x.Item1).ToList();
    }

    public static List<CaptionEvent> Events(EditProject p)
    {
        var all = OnTimeline(p);
        var c = p.Captions;
        // The word preset shows one word. Karaoke and clean show at least 6, with no upper bound.
        // Other presets allow 1–6.
        var cap = c.Preset == "word" ? 1 : (c.Preset is "karaoke" or "clean" ? Math.Max(c.MaxWords, 6) : Math.Clamp(c.MaxWords, 1, 6));
        // Chunks cut at a sentence end, a long pause, or the cap - whichever's first - so no caption spans a long pause
        var chunks = new List<List<(double Start, double End, EditWord Word)>>();
        var buf = new List<(double Start, double End, EditWord Word)>();
        foreach (var w in all)
        {
            var wordGap = buf.Count > 0 && w.Start - buf[^1].End > 0.5;
            if (buf.Count >= cap || wordGap) { chunks.Add(buf); buf = []; }
            buf.Add(w);
            // A sentence end closes the chunk after the word, so the next word starts a fresh one.
            if (w.Word.Text.EndsWith('.') || w.Word.Text.EndsWith('?') || w.Word.Text.EndsWith('!')) { chunks.Add(buf); buf = []; }
        }
        if (buf.Count > 0) chunks.Add(buf);
        var result = new List<CaptionEvent>();
        foreach (var ch in chunks)
        {
            // This one list is shared by every event of the chunk, and BuildSrt groups events on
            // that list's reference, so each chunk must get a fresh list.
            var chunkWords = ch.Select(x => x.Word).ToList();
            for (var n = 0; n < ch.Count; n++)
            {
                // Each word's event runs until the next word starts. The last word lingers 0.3 s.
                var end = n + 1 < ch.Count ? ch[n + 1].Start : ch[n].End + 0.3;
                result.Add(new CaptionEvent(ch[n].Start, Math.Max(end, ch[n].Start + 0.05), chunkWords, n));
            }
        }
        return result;
    }

    /// <summary>ASS script for the caption events, one Dialogue row per event with its active word styled by the preset.</summary>
    public static string BuildAss(IReadOnlyList<CaptionEvent> events, EditCaptions c, int width, int height, string font)
    {
        // Size 0.05 at 1080 high gives 54, or 81 for the word preset, with an outline of 4.
        var size = Math.Max(12, (int)Math.Round(c.Size * height * (c.Preset == "word" ? 1.5 : 1)));
        var outline = Math.Max(2, size / 12);
        // Y 0.1 at 1080 high with size 54 gives 972 - 27 = 945 for MarginV.
        var y = (int)Math.Round((1 - Math.Clamp(c.Y, 0.05, 0.95)) * height) - size / 2;
        var clean = c.Preset == "clean";
        var sb = new StringBuilder();
        sb.Append("[Script Info]\nScriptType: v4.00+\nWrapStyle: 0\nScaledBorderAndShadow: yes\n");
        sb.Append(CultureInfo.InvariantCulture, $"PlayResX: {width}\nPlayResY: {height}\n\n");
        sb.Append("[V4+ Styles]\nFormat: Name, Fontname, Fontsize, PrimaryColour, SecondaryColour, OutlineColour, BackColour, Bold, Italic, Underline, StrikeOut, ScaleX, ScaleY, Spacing, Angle, BorderStyle, Outline, Shadow, Alignment, MarginL, MarginR, MarginV, Encoding\n");
        // Clean uses BorderStyle 3, an opaque box in the translucent outline colour, with no
        // shadow. Other presets get an outline and shadow.
        sb.Append(CultureInfo.InvariantCulture, $"Style: Cap,{font},{size},{Ass(c.Color)},{Ass(c.Highlight)},{(clean ? "&H66000000" : "&H00000000")},&H80000000,-1,0,0,0,100,100,0,0,{(clean ? 3 : 1)},{(clean ? size / 5 : outline)},{(clean ? 0 : outline / 2)},2,40,40,{Math.Max(0, y)},1\n\n");
        sb.Append("[Events]\nFormat: Layer, Start, End, Style, Name, MarginL, MarginR, MarginV, Effect, Text\n");
        foreach (var ev in events)
        {
            var line = new StringBuilder();
            for (var k = 0; k < ev.Words.Count; k++)
            {
                var w = ev.Words[k];
                var text = c.Censor ? CensorWord(w.Text) : w.Text;
                if (c.Upper) text = text.ToUpper(CultureInfo.CurrentCulture);
                // Escaping comes last, after censoring and case change, so a brace in a word can
                // never open an override tag.
                text = Escape(text);
                var color = c.ShowVoice && w.Speaker == "voice" ? c.VoiceColor : c.Color;
                if (k > 0) line.Append(' ');
                var active = k == ev.Active && c.Preset is "pop" or "word";
                if (active)
                    line.Append($"{{\\c{Ass(c.Highlight)}\\t(0,80,\\fscx118\\fscy118)\\t(80,160,\\fscx100\\fscy100)}}{text}{{\\r}}");
                else if (k == ev.Active && c.Preset == "karaoke")
                    line.Append($"{{\\c{Ass(c.Highlight)}}}{text}{{\\r}}");
                else if (color != c.Color)
                    line.Append($"{{\\c{Ass(color)}}}{text}{{\\r}}");
                else
                    line.Append(text);
            }
            sb.Append(CultureInfo.InvariantCulture, $"Dialogue: 0,{Time(ev.Start)},{Time(ev.End)},Cap,,0,0,0,,{line}\n");
        }
        return sb.ToString();
    }

    /// <summary>ASS override-tag braces and backslashes escaped - and a line break that would end the Dialogue row before its text does turned into <c>\N</c>.</summary>
    public static string Escape(string text) => text.Replace("\\", "\\\\").Replace("{", "\\{").Replace("}", "\\}").Replace("\r\n", "\\N").Replace("\n", "\\N");

    /// <summary>&H00BBGGRR from a #RRGGBB color (ASS is BGR, alpha before it).</summary>
    public static string Ass(string hex)
    {
        hex = hex.TrimStart('#');
        // Any length other than six falls back to white. "#FF8000" gives &H000080FF.
        if (hex.Length != 6) hex = "FFFFFF";
        return ("&H00" + hex.Substring(4, 2) + hex.Substring(2, 2) + hex.Substring(0, 2)).ToUpperInvariant();
    }

    private static string Time(double seconds)
    {
        seconds = Math.Max(0, seconds);
        var cs = (int)Math.Round(seconds * 100);
        // 3725.456 s is 372546 cs, giving 1:02:05.46.
        return string.Create(CultureInfo.InvariantCulture, $"{cs / 360000}:{cs / 6000 % 60:00}:{cs / 100 % 60:00}.{cs % 100:00}");
    }

    /// <returns>The full path of a bold Windows font for the words' script, or null for text that needs none or where the font isn't installed.</returns>
    public static string? FontFor(IEnumerable<EditWord> words)
    {
        var text = string.Concat(words.Select(w => w.Text));
        // Kana is tested before the ideograph range because Japanese mixes kanji with kana. Text
        // with kanji alone gets the Chinese font.
        string? file = text.Any(c => c is >= '\u0600' and <= '\u06ff') || text.Any(c => c is >= '\u0400' and <= '\u04ff') ? "segoeuib.ttf"
            : text.Any(c => c is >= '\u3040' and <= '\u30ff') ? "YuGothB.ttc"
            : text.Any(c => c is >= '\uac00' and <= '\ud7af') ? "malgunbd.ttf"
            : text.Any(c => c is >= '\u4e00' and <= '\u9fff') ? "msyhbd.ttc"
            : null;
        if (file is null) return null;
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Fonts", file);
        return File.Exists(path) ? path : null;
    }

    /// <summary>The family name that a font file (or a collection's first font) holds, which is what
    /// libass matches a style's font by; the file's base name where none is read.</summary>
    public static string Family(string font)
    {
        try
        {
            var names = new System.Windows.Media.GlyphTypeface(new Uri(font)).Win32FamilyNames;
            return names.TryGetValue(CultureInfo.GetCultureInfo("en-US"), out var family) ? family : names.Values.First();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FormatException or ArgumentException or InvalidOperationException) { }
        return Path.GetFileNameWithoutExtension(font);
    }

    /// <summary>SubRip. The events of one caption share its word list, so each caption is one entry from its first event's start to its last event's end.</summary>
    public static string BuildSrt(IReadOnlyList<CaptionEvent> events)
    {
        var sb = new StringBuilder();
        var n = 1;
        foreach (var group in events.GroupBy(e => e.Words))
        {
            var first = group.First();
            var last = group.Last();
            sb.Append(n++).Append('\n');
            sb.Append(Srt(first.Start)).Append(" --> ").Append(Srt(last.End)).Append('\n');
            // SubRip text is written as spoken, without censoring or upper case.
            sb.Append(string.Join(' ', first.Words.Select(w => w.Text))).Append("\n\n");
        }
        return sb.ToString();
    }

    private static string Srt(double seconds)
    {
        var span = TimeSpan.FromSeconds(Math.Max(0, seconds));
        // 3725.456 s gives 01:02:05,456.
        return string.Create(CultureInfo.InvariantCulture, $"{(int)span.TotalHours:00}:{span.Minutes:00}:{span.Seconds:00},{span.Milliseconds:000}");
    }

    /// <summary>
    /// The invariant culture keeps a dot in ffmpeg's numbers. 12.5 gives "12.5".
    /// </summary>
    private static string F(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);
}
