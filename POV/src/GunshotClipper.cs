using System.Threading;

namespace POV;

/// <summary>Clip-on-gunshot, shared by the recorder and its game-picker preview.
/// Scope follows the picker - off, the picked games, or any game except those whose own game
/// events already clip them. A fight is one clip: the buffer already holds the lead-in, and
/// <see cref="QuietSeconds"/> seconds without a shot close it.</summary>
public sealed class GunshotClipper : IDisposable
{
    /// <summary>The clip's skeleton: this much before the first shot, 15 s of quiet after the
    /// last, and <see cref="QuietSeconds"/> of silence to close the fight.</summary>
    public const int SecondsBefore = 30, SecondsAfter = 15, QuietSeconds = 30;
    private readonly Func<Settings> settings;
    private readonly Action<string> log;
    private readonly Func<int, int, Task> save;
    private GunshotDetector? detector;
    private CaptureTarget? target;
    private bool listening;
    private DateTime? first, last;
    private System.Threading.Timer? timer;
    private readonly object gate = new();

    public GunshotClipper(Func<Settings> settings, Action<string> log, Func<int, int, Task> save)
    { this.settings = settings; this.log = log; this.save = save; }

    /// <summary>
    /// In "all" mode, a game whose own event clipping is switched on here is not listened to.
    /// </summary>
    private static bool HasGameEvents(GameInfo game, Settings s) => game.ExeName.ToLowerInvariant() switch
    {
        "cs2.exe" => s.AutoClipCs2,
        "dota2.exe" => s.AutoClipDota2,
        "league of legends.exe" => s.AutoClipLeague,
        "javaw.exe" or "java.exe" or "minecraft.exe" => s.AutoClipMinecraft,
        _ => false,
    };

    /// <summary>
    /// Only letters and digits are compared, so "Game-Name 2" matches "gamename2".
    /// </summary>
    private static bool SameGame(string a, string b) =>
        string.Equals(new string([.. a.Where(char.IsLetterOrDigit)]), new string([.. b.Where(char.IsLetterOrDigit)]), StringComparison.OrdinalIgnoreCase);

    /// <summary>Feeds captured audio to the detector, deciding again whether to listen whenever
    /// the capture target changes.</summary>
    public void Feed(CaptureTarget current, float[] samples, int count)
    {
        // The decision is redone only when a different target instance arrives; Refresh forces it.
        if (!ReferenceEquals(current, target))
        {
            target = current;
            var s = settings();
            // Device capture has no Game but still qualifies. Any mode other than "all" or
            // "picked" means off.
            bool hear = s.AutoClipEnabled && (current.Game is not null || current.IsDevice) && s.GunshotMode switch
            {
                "all" => current.Game is null || !HasGameEvents(current.Game, s),
                "picked" => s.GunshotGames.Any(g => SameGame(g, current.Label)),
                _ => false,
            };
            // A change of target drops any fight in progress without saving it.
            Reset();
            if (hear != listening) log(hear ? "gunshot detection: listening to " + current.Label : "gunshot detection: off for " + current.Label);
            listening = hear;
            if (hear && detector is null)
            {
                // Without the add-on, detection stays off until the target changes or Refresh is
                // called.
                if (!Addons.Installed(Addons.Gunshot)) { listening = false; return; }
                detector = new GunshotDetector(() => GunshotDetector.Threshold(settings().GunshotSensitivity), log);
                detector.Shot += OnShot;
            }
        }
        if (listening) detector?.Feed(samples, count);
    }

    public void Refresh() => target = null;
    private void Reset()
    { lock (gate) { timer?.Dispose(); timer = null; first = last = null; } }

    private void OnShot()
    {
        lock (gate)
        {
            var now = DateTime.UtcNow;
            if (first is null) log("gunshot detection: fight started");
            first ??= now; last = now;
            // This flushes early enough that the lead-in before the first shot is still buffered.
            // With KeepSeconds 120, the flush comes at most 86 s after the first shot, so pre is
            // 116 with 4 s to spare.
            var quietAt = first.Value.AddSeconds(settings().KeepSeconds - 4 - SecondsBefore);
            var fireAt = now.AddSeconds(QuietSeconds);
            if (quietAt < fireAt) fireAt = quietAt;
            timer?.Dispose();
            // A negative due time would throw, so an overdue flush fires at once. Each shot
            // replaces the previous timer.
            timer = new System.Threading.Timer(_ => Flush(), null, fireAt > now ? fireAt - now : TimeSpan.Zero, Timeout.InfiniteTimeSpan);
        }
    }

    private void Flush()
    {
        int pre, post;
        lock (gate)
        {
            // Reset may have cleared the state after this timer fired.
            if (first is null || last is null) return;
            var t = DateTime.UtcNow;
            double fight = (last.Value - first.Value).TotalSeconds;
            double quiet = (t - last.Value).TotalSeconds;
            // With a 20 s fight and 30 s of quiet, post is 15 and pre is 80: about 65 s, made of
            // 30 s before, the 20 s fight and 15 s after.
            post = (int)Math.Max(0, Math.Round(quiet - SecondsAfter));
            pre = (int)Math.Min(Math.Ceiling(SecondsBefore + fight + quiet), settings().KeepSeconds);
            log($"gunshot detection: fight over ({fight:0} s), saving about {pre - post} s");
            timer?.Dispose(); timer = null; first = last = null;
        }
        // The save runs outside the lock, so a slow save can't block OnShot.
        save(pre, post);
    }

    public void Dispose() { Reset(); detector?.Dispose(); }
}
