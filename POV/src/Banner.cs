/*
 * Polls the server's banner endpoint on a timer and keeps the latest announcement. Each poll or
 * dismissal recomputes which banner applies, going from CheckAsync or Dismiss through Update and
 * Applies. A banner is filtered out when it has expired, when the running version is at or past
 * its ceiling, or when its Id was dismissed. The result is published through Current, and Changed
 * fires only when that value changes. Build turns a banner into a WPF element, and its dismiss
 * button calls back into Dismiss.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace POV;

/// <summary>
/// The admin announcement banner: it polls the server every few minutes.
/// </summary>
[SupportedOSPlatform("windows")]
public static class Banner {
    static readonly TimeSpan Interval = TimeSpan.FromMinutes(3);

    static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Holds a single banner Id, so a new dismissal overwrites the previous one.
    /// </summary>
    static readonly string DismissedFile = Path.Combine(Settings.AppDataDir, "banner-dismissed.txt");

    static System.Threading.Timer? timer;

    static BannerInfo? latest;

    static Func<string> version = () => "dev";

    /// <summary>
    /// Acts as a 0/1 flag so that only one poll runs at a time.
    /// </summary>
    static int checking;

    /// <summary>Raised when <see cref="Current"/> changes.</summary>
    public static event Action? Changed;

    /// <summary>The banner to show right now, or null.</summary>
    public static BannerInfo? Current { get; private set; }

    public static void Start(Func<string> currentVersion) {
        version = currentVersion;
        // The static field keeps the timer referenced so it isn't collected. The first poll comes
        // after 5 seconds, then one every Interval. The returned task is discarded, so exceptions
        // that aren't caught inside CheckAsync go unobserved.
        timer = new System.Threading.Timer(_ => _ = CheckAsync(), null,
            TimeSpan.FromSeconds(5), Interval);
    }

    public static async Task CheckAsync() {
        // If a poll is already in flight, a timer tick or manual call returns at once instead of
        // overlapping.
        if (Interlocked.Exchange(ref checking, 1) == 1) return;
        try {
            var banner = await ShareClient.Http.GetFromJsonAsync<BannerInfo>("/api/banner", JsonOptions)
                .ConfigureAwait(false);
            // A null or empty-text response clears latest, so a withdrawn announcement disappears
            // on the next poll. Network, timeout and JSON errors leave latest and Current as they
            // were.
            latest = banner is { Text.Length: > 0 } ? banner : null;
            Update();
        } catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException) {
        } finally {
            // The reset sits in finally, so any other exception escaping the try still lets later
            // polls run.
            Interlocked.Exchange(ref checking, 0);
        }
    }

    public static void Dismiss() {
        var banner = Current;
        if (banner == null || banner.Critical) return; // critical ones always show
        try {
            Directory.CreateDirectory(Settings.AppDataDir);
            // Write failures are swallowed. Update then re-reads the old file content, so the
            // banner stays up.
            File.WriteAllText(DismissedFile, banner.Id);
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
        }
        Update();
    }

    static void Update() {
        var banner = latest is { } b && Applies(b) ? b : null;
        // Only Id and Text are compared: an edited text under the same Id fires Changed, but a
        // change to Level alone does not.
        if (banner?.Id == Current?.Id && banner?.Text == Current?.Text) return;
        Current   = banner;
        Changed?.Invoke();
    }

    static bool Applies(BannerInfo banner) {
        // An empty or unparseable Expires means the banner never expires. Parsed times are
        // adjusted to UTC before comparing with UtcNow.
        if (DateTime.TryParse(banner.Expires, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal, out var expires)
            && expires <= DateTime.UtcNow) return false;
        // Below hides the banner from versions at or above it. With Below "2.3", version "2.3.1"
        // is hidden and "2.2" is shown. A version such as "dev" fails to parse, so the banner
        // shows.
        if (banner.Below.Length > 0 && Version.TryParse(banner.Below, out var below)
            && Version.TryParse(version(), out var current) && current >= below) return false;
        if (!banner.Critical) {
            try {
                if (File.Exists(DismissedFile) && File.ReadAllText(DismissedFile).Trim() == banner.Id) {
                    return false;
                }
            } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
            }
        }
        return true;
    }

    /// <summary>A banner's content: text, an optional Update pill, and a dismiss X on the right.</summary>
    public static UIElement Build(BannerInfo banner, Brush background, Action onUpdate) {
        var ink = banner.Critical ? Brushes.White : Ui.Res("OnAccent");
        var grid = new DockPanel { LastChildFill = true };

        // Content first added on the right, so it docks right; the text block fills the rest.
        var right = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(right, Dock.Right);
        if (banner.Update) {
            right.Children.Add(Pill("Update now", ink, background, onUpdate));
        }
        if (!banner.Critical) {
            var close = Ui.Icon("\uE711", 12, "Text"); // Cancel — dismiss the announcement
            close.Foreground = ink;
            var x = new Border {
                Child = close, Padding = new Thickness(10, 6, 10, 6), Margin = new Thickness(6, 0, 0, 0),
                Background = Brushes.Transparent, Cursor = Cursors.Hand, ToolTip = "Dismiss",
            };
            x.MouseLeftButtonUp += (_, _) => Dismiss();
            right.Children.Add(x);
        }
        grid.Children.Add(right);

        // The glyph follows Level; any value other than "critical" or "warning" gets the info
        // glyph.
        var icon = Ui.Icon(banner.Level switch {
            "critical" => "\uEA39", // Error12
            "warning"  => "\uE7BA", // Warning
            _          => "\uE946",    // Info
        }, 16, "Text");
        icon.Foreground = ink;
        icon.Margin     = new Thickness(0, 0, 12, 0);
        DockPanel.SetDock(icon, Dock.Left);
        grid.Children.Add(icon);

        var text = Ui.Text(banner.Text, 14.5, "Text", FontWeights.SemiBold, wrap: true);
        text.Foreground = ink;
        grid.Children.Add(text);

        return grid;
    }

    /// <summary>
    /// The pill inverts the banner's colours: its fill is the ink brush and its label uses the
    /// banner background.
    /// </summary>
    static Border Pill(string label, Brush color, Brush background, Action onClick) {
        var pill = new Border {
            Background = color, CornerRadius = new CornerRadius(6),
            Padding = new Thickness(14, 6, 14, 6), Cursor = Cursors.Hand,
            Child = new TextBlock { Text = label, Foreground = background, FontSize = 13.5, FontWeight = FontWeights.Bold },
        };
        pill.MouseLeftButtonUp += (_, _) => onClick();
        return pill;
    }
}
