using System.Net.Http.Json;
using Velopack;
using Velopack.Locators;
using Velopack.Sources;

namespace POV;

/// <summary>
/// Checks the update feed on a timer and keeps at most one downloaded version ready to apply. The
/// manager is rebuilt whenever the feed or the downgrade rule changes.
/// </summary>
public sealed class Updater : IDisposable
{
    public const string FeedUrl = "https://updates.example/updates";
    static readonly TimeSpan Interval = TimeSpan.FromHours(4);
    public static Func<bool> AutoCheck { get; set; } = () => true;

    // accounts that may always move to an older build
    static readonly string[] AdminIds = ["ADMIN_ID_1", "ADMIN_ID_2"];

    UpdateManager manager;
    string feed; bool allowDowngrade, leftTesters;
    readonly Action<string> log;
    readonly System.Threading.Timer timer;

    public string Status { get; private set; } = Loc.T("updater.not.checked.yet");
    public event Action<string> UpdateReady;
    VelopackAsset ready;
    int checking;

    public Updater(Action<string> log)
    {
        this.log = log;
        UseFeed();
        // A version downloaded by an earlier run but not yet applied counts as ready at once, so
        // the restart offer survives an app restart.
        ready = Installed ? manager.UpdatePendingRestart : null;
        // the first check runs shortly after start, then once per interval
        timer = new System.Threading.Timer(
            _ => { if (AutoCheck()) _ = CheckAsync(); }, null, TimeSpan.FromSeconds(20), Interval);
    }

    // tester builds live on their own feed - everyone else stays where they are
    void UseFeed()
    {
        bool beta = Testers.IsTester;
        string wanted = beta ? "https://updates.example/updates/beta" : FeedUrl;
        // Leaving the tester feed is remembered in a field, so downgrades stay allowed for the
        // rest of this run after the feed switches back.
        if (feed != null && feed.EndsWith("/beta", StringComparison.Ordinal) && !beta) leftTesters = true;
        // admins can always take anything back, and anyone who's left a beta channel keeps it -
        // otherwise their version would look incompatible, for no reason
        bool down = beta || leftTesters || AdminIds.Contains(Account.User?.Id);
        // Nothing changed, so the existing manager is kept instead of being rebuilt on every
        // check.
        if (wanted == feed && down == allowDowngrade && manager != null) return;
        if (feed != null && wanted != feed) log("update: now following " + (beta ? "tester builds" : "everyone's version"));
        feed = wanted; allowDowngrade = down;
        manager = new UpdateManager(new SimpleWebSource(wanted, new SignedDownloader()),
            new UpdateOptions { AllowVersionDowngrade = down });
    }

    // downloads from our own host carry the signed-in session's bearer token
    sealed class SignedDownloader : HttpClientFileDownloader
    {
        // the token goes to our own host only
        static System.Collections.Generic.IDictionary<string, string> With(
            string url, System.Collections.Generic.IDictionary<string, string> headers)
        {
            // The prefix ends in a slash, so a host whose name only begins the same way gets no
            // token. With no session, the caller's headers go out unchanged.
            if (!url.StartsWith("https://updates.example/", StringComparison.OrdinalIgnoreCase) ||
                Account.SessionToken is not { } token) return headers;
            // Headers are copied so the dictionary the caller passed in is never changed.
            var h = headers == null ? new Dictionary<string, string>()
                                    : new Dictionary<string, string>(headers);
            h["Authorization"] = "Bearer " + token;
            return h;
        }
        public override Task DownloadFile(string url, string targetFile, Action<int> progress,
            System.Collections.Generic.IDictionary<string, string> headers = null,
            double timeout = 30, CancellationToken cancelToken = default)
            => base.DownloadFile(url, targetFile, progress, With(url, headers), timeout, cancelToken);
        public override Task<byte[]> DownloadBytes(string url,
            System.Collections.Generic.IDictionary<string, string> headers = null, double timeout = 30)
            => base.DownloadBytes(url, With(url, headers), timeout);
        public override Task<string> DownloadString(string url,
            System.Collections.Generic.IDictionary<string, string> headers = null, double timeout = 30)
            => base.DownloadString(url, With(url, headers), timeout);
    }

    public bool Installed => manager.IsInstalled;
    public string CurrentVersion => manager.CurrentVersion?.ToString() ?? "dev";
    public string ReadyVersion => ready?.Version?.ToString();

    // called once, before anything else, and may restart the app into the new version
    public static void ApplyPendingAtStartup(string[] args)
    {
        try
        {
            // Only an update already downloaded is looked for here, so the plain feed without a
            // token is enough.
            var m = new UpdateManager(FeedUrl);
            if (!m.IsInstalled || m.UpdatePendingRestart is not { } r) return;

            // if applying this version already failed on this machine, don't walk the user
            // straight back into a window they keep having to close - run what we have, and
            // mention it: the next check downloads a fresh copy, which clears both
            var marker = Path.Combine(Settings.AppDataDir, "update-attempt.txt");
            var version = r.Version.ToString();
            try
            {
                // The marker holds "version|UTC time" in round-trip format, as written below. A
                // missing or unreadable file means no earlier attempt, and the apply goes ahead.
                var parts = File.ReadAllText(marker).Split('|');
                // Only the same version tried less than 10 minutes ago is skipped. An older
                // attempt or a different version is applied again.
                if (parts.Length == 2 && parts[0] == version &&
                    DateTime.TryParse(parts[1], System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.RoundtripKind, out var t) &&
                    DateTime.UtcNow - t < TimeSpan.FromMinutes(10)) return;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }

            Directory.CreateDirectory(Settings.AppDataDir);
            // The apply call restarts the process, so the marker has to be written before it.
            File.WriteAllText(marker, $"{version}|{DateTime.UtcNow:O}");

            ReplayJournal.MarkAllClean(); // this run is leaving on purpose - taken by update, not lost
            m.ApplyUpdatesAndRestart(r, args);
        }
        catch (Exception) { } // update trouble must never stop POV starting
    }

    public async Task<string> CheckAsync()
    {
        if (!Installed) { Status = Loc.T("updater.updates.work.in.the.installed.pov"); return null; }
        // Only one check runs at a time. A call that overlaps another returns what is already
        // ready instead of waiting.
        if (Interlocked.Exchange(ref checking, 1) == 1) return ReadyVersion;
        try
        {
            UseFeed(); // testers are upgraded or downgraded when they're added or removed
            Status = Loc.T("updater.checking.for.updates");
            // After ConfigureAwait(false) the rest may run on a pool thread, so UpdateReady
            // handlers cannot assume the UI thread.
            var update = await manager.CheckForUpdatesAsync().ConfigureAwait(false);
            if (update == null)
            {
                Status = ready != null ? Loc.F("updater.version.0.is.ready.to.install", ReadyVersion) : Loc.F("updater.pov.is.up.to.date.0", CurrentVersion);
                return ReadyVersion;
            }
            var version = update.TargetFullRelease.Version.ToString();
            // This version is already downloaded and is not fetched again.
            if (ReadyVersion == version) return version;
            Status = "Downloading version " + version + "…";
            log("update: downloading " + version);
            await manager.DownloadUpdatesAsync(update).ConfigureAwait(false);
            // Set only after the download completes, so a failed download leaves the earlier ready
            // version in place.
            ready = update.TargetFullRelease;
            Status = Loc.F("updater.version.0.is.ready.to.install", version);
            log("update: " + version + " ready");
            UpdateReady?.Invoke(version);
            return version;
        }
        catch (Exception e)
        {
            // Failures are reported through Status and the log and are never thrown; the ready
            // version is kept.
            Status = Loc.T("updater.couldn.t.check.for.updates.offline");
            log("update check failed: " + e.Message);
            return ReadyVersion;
        }
        finally { Interlocked.Exchange(ref checking, 0); }
    }

    public void RestartNow()
    {
        ReplayJournal.MarkAllClean(); // this run is leaving on purpose - taken by update, not lost
        // Without a downloaded version nothing restarts. The new process gets "--updated" among
        // its arguments.
        if (ready != null) manager.ApplyUpdatesAndRestart(ready, ["--updated"]);
    }

    // updating without restarting now: apply silently once the app exits
    public void ApplyOnExit()
    {
        if (ready == null) return;
        try
        {
            // The flags ask Velopack for a silent apply without relaunching the app.
            manager.WaitExitThenApplyUpdates(ready, true, false);
        }
        catch (Exception e) { log("update on exit failed: " + e.Message); }
    }

    public void Dispose() => timer.Dispose();
}

// an anonymous count of installs: a random install id and the version, at most once a UTC day.
// Turning the setting off stops it before anything is sent.
public static class UsageCount
{
    static readonly string IdFile = Path.Combine(Settings.AppDataDir, "install-id");
    static readonly string LastFile = Path.Combine(Settings.AppDataDir, "usage-day");

    public static async Task CheckInAsync(Settings settings, string version, Action<string> log)
    {
        // "dev" is what Updater.CurrentVersion reports for a copy that isn't installed, so such
        // runs are never counted.
        if (!settings.AnonymousUsageCount || version == "dev") return;
        // the server keeps a day as UTC's idea, so checking in on "today" must mean UTC's too
        // Invariant formatting keeps the stored day the same string whatever the user's culture or
        // calendar.
        var today = DateTime.UtcNow.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        try
        {
            if (File.Exists(LastFile) &&
                File.ReadAllText(LastFile).Trim() == today) return; // already spoke today
            var id = File.Exists(IdFile) ? File.ReadAllText(IdFile).Trim() : "";
            // A Guid in "N" format is exactly 32 hex digits. A missing, empty or cut-short file
            // gets a fresh id.
            if (id.Length != 32)
            {
                id = Guid.NewGuid().ToString("N");
                Directory.CreateDirectory(Settings.AppDataDir);
                File.WriteAllText(IdFile, id);
            }
            using var r = await ShareClient.Http.PostAsJsonAsync("/api/ping", new { id, version });
            // The day is recorded only after the server accepts the ping, so a failed ping is
            // retried on the next call that day.
            if (r.IsSuccessStatusCode) File.WriteAllText(LastFile, today);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException or UnauthorizedAccessException)
        { log("usage check-in failed: " + e.Message); }
    }
}
