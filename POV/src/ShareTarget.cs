namespace POV;

// One place a clip can be going. The exporter asks a target what it will take, and the toolbar
// uses the rules to say, up front, whether a clip can go there as it stands.
//
// These are the limits as the platforms publish them today. They change, so the user's own values
// override them once the settings are saved; check them against the creator tools before relying on
// them for a decision you cannot undo.
public sealed record ShareTarget(
  string Key, string Name,
  long MaxBytes, double MaxSeconds,
  bool Vertical, int MaxShortSide, int MaxFps,
  bool NeedsPublicUrl,
  string UploadPage,            // a web page that takes the clip from the clipboard
  int CaptionLimit,
  bool Watermark = true)
{
  // Discord's own roof: 500 MB up to 10 at once for Nitro members in direct messages, and exactly
  // 10 MB otherwise. The 10 MB figure is the one POV assumes, because that is the account it can see;
  // a user on a higher tier should raise it in the settings. Server boosts do not change it.
  public static readonly ShareTarget Discord = new("discord", "Discord", 10_000_000, double.MaxValue,
      false, 1080, 60, false, "", 2000, Watermark: true);
  /// <summary>
  /// 512 MiB is 536,870,912 bytes, binary, unlike Discord's and Instagram's decimal figures.
  /// XIntent fills in the {caption} placeholder.
  /// </summary>
  public static readonly ShareTarget X       = new("x", "X", 512 * 1024 * 1024L, 140,
      false, 1080, 60, false, "https://x.com/intent/post?text={caption}", 280);
  /// <summary>
  /// 1 GiB is 1,073,741,824 bytes. TikTok is the only shown target with Watermark off.
  /// </summary>
  public static readonly ShareTarget TikTok  = new("tiktok", "TikTok", 1024L * 1024 * 1024, 600,
      true, 1080, 60, false, "https://www.tiktok.com/tiktokstudio/upload", 2200, Watermark: false);
  /// <summary>
  /// Instagram is the only target here that needs a public URL.
  /// </summary>
  public static readonly ShareTarget Instagram = new("instagram", "Instagram", 300_000_000, 900,
      true, 1080, 60, true, "https://www.instagram.com/", 2200);
  /// <summary>
  /// 256 GiB is 274,877,906,944 bytes, so in practice the 180 s cap is the limit that binds.
  /// </summary>
  public static readonly ShareTarget YouTube = new("youtube", "YouTube Shorts", 256L * 1024 * 1024 * 1024, 180,
      true, 1080, 60, false, "https://www.youtube.com/upload", 5000);

  /// <summary>
  /// Discord is left out of the social list. ByKey adds it back.
  /// </summary>
  public static readonly ShareTarget[] Social = [X, TikTok, Instagram, YouTube];

  /// <summary>
  /// An unknown key returns null, despite the null-forgiving operator.
  /// </summary>
  public static ShareTarget ByKey(string key) => Social.Append(Discord)
      .FirstOrDefault(t => t.Key == key)!;
}
