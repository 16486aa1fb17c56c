using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace POV;

// The pure half of preparing a clip to share: the arithmetic, so it can be tested without ffmpeg
// running, and the conversion itself hangs off it.
public static class Share
{
  // Below this the picture is too soft to be worth sending; better to say so than to send it.
  public const double MinKbps = 1500;

  // The longest clip a byte budget allows, at a rate that keeps it looking like video rather than a
  // slideshow, minus 4% for the MP4 header the budget also has to contain.
  public static double LongestThatFits(long maxBytes)
      => maxBytes is > 0 and < long.MaxValue ? maxBytes * 8 / 1000.0 * 0.96 / (MinKbps + AudioKbps) : double.MaxValue;
  /// <summary>
  /// The audio rate is added to the video floor. For 10,000,000 bytes: 80,000 kbit × 0.96 / 1628 ≈
  /// 47.2 s.
  /// </summary>
  private const double AudioKbps = 128;

  // The range to share, cut down to what the target can take, counted back from its end (the end is
  // usually where the moment people want to send is). `target` is the number of bytes the caller is
  // willing to spend; `maxBytes` is the destination's own ceiling (Discord's 10 MB because "the server
  // said so", X's 512 MB, TikTok's 1 GB…). A lower `target` shortens the clip to fit the budget.
  public static (double From, double To, bool Shortened) Fit(double from, double to, ShareTarget target, long? maxBytes = null)
  {
    // Whichever limit is shorter wins. Discord's MaxSeconds is double.MaxValue, so only its bytes
    // count.
    var longest = Math.Min(target.MaxSeconds, LongestThatFits(maxBytes ?? target.MaxBytes));
    // The 0.01 s slack keeps rounding from trimming a clip that already fits. A trim keeps `to`
    // and moves `from`, rounded to the millisecond.
    return to - from <= longest + .01
        ? (from, to, false)
        : (Math.Round(to - longest, 3), to, true);
  }

  // `centre` is where the subject is in the source, 0..1. The arithmetic of which slice of a
  // horizontal image still contains it when the image is made taller still stands; the software no
  // longer asks it, because it asks a human now.
  public static double CropFromCentre(double centre, double sourceAspect, double targetAspect)
  {
    // This is the fraction of the width kept. A 16:9 source going to 9:16 keeps 0.5625 / 1.778 ≈
    // 0.316.
    var kept = Math.Min(1, targetAspect / sourceAspect);
    if (kept >= 1) return .5;   // the whole width is kept; nothing to move
    // The result places the slice within the spare width. With kept 0.316, a centre of 0.3 gives
    // about 0.21, and a centre of 0.9 clamps to 1.
    return Math.Clamp((centre - kept / 2) / (1 - kept), 0, 1);
  }

  // The hashtag for the game, or null when there is none. Full Unicode, so a game's CJK, kana or
  // Hangul title keeps its letters instead of hashing to nothing.
  public static string? GameTag(string game)
  {
    // "Desktop" is not a game, so it gets no tag.
    if (string.IsNullOrWhiteSpace(game) || game.Equals("Desktop", StringComparison.OrdinalIgnoreCase)) return null;
    var words = Regex.Matches(game, @"[\p{L}\p{N}]+").Select(m => m.Value).ToList();
    // Each word's first letter is raised and the rest kept, so "counter-strike 2" becomes
    // "#CounterStrike2".
    return words.Count == 0 ? null : "#" + string.Concat(words.Select(w => char.ToUpperInvariant(w[0]) + w[1..]));
  }

  // The caption to hand the clipboard: what the person wrote first, then the game's tag, then the
  // tags they always use, de-duplicated, with whole hashtags trimmed off the end until it fits.
  public static string Caption(string text, string game, string? savedTags, int limit)
  {
    var tags = new List<string>();
    void Add(string tag)
    {
      // A bare "#", or anything not starting with one, is dropped.
      if (!tag.StartsWith('#') || tag.Length < 2) return;
      if (tags.Any(t => t.Equals(tag, StringComparison.OrdinalIgnoreCase))) return;
      // A tag already written in the text as a whole word, in any case, is not repeated.
      if (Regex.IsMatch(text, $@"(^|\s){Regex.Escape(tag)}(\s|$)", RegexOptions.IgnoreCase)) return;
      tags.Add(tag);
    }
    // The game tag goes first, so it is the last to be trimmed.
    if (GameTag(game) is { } tagged) Add(tagged);
    // Saved tags split on spaces or commas, and a missing "#" is added.
    foreach (var t in Regex.Split(savedTags ?? "", @"[\s,]+").Where(t => t.Length > 0))
      Add(t.StartsWith('#') ? t : "#" + t);

    var body = text.Trim();
    while (true)
    {
      var all = string.Join(' ', new[] { body }.Concat(tags).Where(s => s.Length > 0));
      // Once no tags are left, an over-long body is cut at the limit, even mid-word.
      if (all.Length <= limit || tags.Count == 0) return all.Length <= limit ? all : all[..limit];
      tags.RemoveAt(tags.Count - 1);
    }
  }

  // Everything that decides what a prepared copy contains, and nothing about who asked. The upload
  // work publishes every clip to both platforms at once, so two destinations can ask for the same
  // conversion; each opens its own reader, and a second ffmpeg writing to the same temp file (or one
  // reading it while the other is still writing it) is exactly how the earlier media errors arose.
  // Sharing by this key means the file a clip is converted once per target, however many platforms
  // want that shape. The timestamp is in it because re-rendering the clip must not reuse last
  // week's copy.
  public static string CacheKey(string path, DateTime modifiedUtc, double from, double to,
                                bool vertical, double crop, string fill, long maxBytes, string extra = "")
  {
    // The path is lower-cased so different casings of one file share a key.
    var recipe = string.Join("|", path.ToLowerInvariant(), modifiedUtc.Ticks, F(from), F(to), vertical, F(crop), fill, maxBytes, extra);
    // Eight hex characters keep 32 bits of the hash.
    return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(recipe)))[..8];
  }

  // The name a prepared copy is given. It states what the file is and what asking produced.
  public static string CopyName(string clipName, double from, double to, long maxBytes, bool vertical, string key)
  {
    var span = Clock(from) + "-" + Clock(to);
    // Megabytes here are whole and decimal, so 10,000,000 bytes gives ", 10 MB" and no ceiling
    // gives nothing.
    var size = maxBytes is > 0 and < long.MaxValue ? $", {maxBytes / 1_000_000} MB" : "";
    return $"{clipName} ({span}{size}{(vertical ? ", 9x16" : "")}) {key}.mp4";
  }
  // Minutes and seconds, for a file name: 412.93 becomes "6.52". The millisecond is dropped because a
  // name two moments apart the same number of seconds is exactly what the hash beside it is for.
  // Invariant culture throughout, so the name comes out the same on a machine set to Turkish (where I
  // is not i) as on an English one.
  private static string Clock(double s) => FormattableString.Invariant($"{(int)(s / 60)}.{(int)(s % 60):00}");

  // Invariant culture so the decimal separator is always a dot.
  private static string F(double v) => v.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);

  // X's compose page takes `text` as a query string.
  public static string XIntent(string caption)
      => ShareTarget.X.UploadPage.Replace("{caption}", Uri.EscapeDataString(caption.Length > ShareTarget.X.CaptionLimit ? caption[..ShareTarget.X.CaptionLimit] : caption));
}
