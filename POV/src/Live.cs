/*
 * Runs live streaming: it tracks the platform accounts connected through POV's server, sets stream
 * titles, and drives a LiveStreamer that sends the screen or a capture card to each chosen
 * platform. Init must be called first to supply the settings, recorder, screen and log delegates,
 * and it keeps the connections list current as the account changes. GoLiveAsync registers one
 * stream per platform with the server and collects the returned ids in streamIds, then starts the
 * streamer and a one-minute heartbeat timer that calls BeatAsync. EndAsync, Shutdown and a Failed
 * state all go through TellServerEndedAsync, which drains those ids. Changed is raised after each
 * visible change so the UI can re-read State, Stats, Clips and Problem.
 */
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace POV;

public static partial class Live
{
    // ---- Platform accounts (connected through POV's server) ----

    private sealed record Connection(string Platform, string Name);
    /// <summary>
    /// Body of GET /api/connections; JsonOptions' web defaults match the JSON's camelCase names to
    /// these properties.
    /// </summary>
    private sealed record ConnectionList(List<Connection> Connections);
    private sealed record ConnectStart(string Url, string Code, string Message);
    /// <summary>
    /// Error body the server sends when a title request fails.
    /// </summary>
    private sealed record Answer(string Message);

    /// <summary>
    /// Always replaced as a whole list, never mutated, so ConnectedAs reads either the old list or
    /// the new one.
    /// </summary>
    private static List<Connection> connections = [];

    private static readonly string TitleFile = Path.Combine(Settings.AppDataDir, "live-title.txt");

    /// <summary>The stream title we last set, kept across restarts.</summary>
    public static string Title { get; private set; } = ReadTitle();

    /// <summary>
    /// A missing or unreadable file gives an empty title, which GoLiveAsync treats as no title to
    /// reapply.
    /// </summary>
    private static string ReadTitle()
    {
        try { return File.Exists(TitleFile) ? File.ReadAllText(TitleFile).Trim() : ""; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return ""; }
    }

    /// <summary>
    /// Web defaults use camelCase names and case-insensitive matching, so a JSON "id" fills
    /// StartResult.Id.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Used as both due time and period, so the first heartbeat comes one minute after going live,
    /// not at once.
    /// </summary>
    private static readonly TimeSpan HeartbeatEvery = TimeSpan.FromMinutes(1);

    /// <summary>Platforms whose stream title POV can set.</summary>
    public static bool TitleSupported(string platform) => platform == "twitch" || platform == "kick";

    /// <summary>The connected account's name on a platform; null if that platform isn't connected.</summary>
    public static string? ConnectedAs(string platform) =>
        connections.FirstOrDefault(c => c.Platform == platform)?.Name;

    public static async Task RefreshConnectionsAsync()
    {
        // Signed out, the list is cleared and Changed raised without any network call.
        if (!Account.SignedIn)
        {
            connections = [];
            Changed?.Invoke();
            return;
        }
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, "/api/connections");
            Account.Authorize(request);
            using var response = await ShareClient.Http.SendAsync(request).ConfigureAwait(false);
            // A refused request keeps the previous list and raises no Changed.
            if (!response.IsSuccessStatusCode) return;
            // A null body or a missing list becomes an empty list.
            connections = (await response.Content.ReadFromJsonAsync<ConnectionList>(JsonOptions).ConfigureAwait(false))?.Connections
                ?? [];
            Changed?.Invoke();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
                                       or JsonException)
        {
            // Keeps what it last knew.
        }
    }

    /// <summary>Signs the platform out on POV's server and forgets it here.</summary>
    public static async Task DisconnectAsync(string platform)
    {
        // A failure to reach the server is ignored; the refresh below still runs, and if it also
        // fails the old list stays.
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Delete, "/api/connections/" + platform);
            Account.Authorize(request);
            using var response = await ShareClient.Http.SendAsync(request);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
        }
        await RefreshConnectionsAsync();
    }

    /// <summary>Sets the stream's title on every platform in the choice that supports it and is
    /// connected. Null when it worked, otherwise a problem you can read out.</summary>
    public static async Task<string?> SetTitleAsync(string title)
    {
        // Trimmed before it is saved or sent, so "  Speedrun " is stored and sent as "Speedrun".
        Title = title.Trim();
        try { SafeFile.WriteAllText(TitleFile, Title); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* not saved */ }

        // Only platforms in the current choice that both support titles and have a connected
        // account.
        var targets = Platforms.Where(p => TitleSupported(p.Id) && ConnectedAs(p.Id) != null).ToList();
        // With none connected, the first title-capable platform is tried so the server's reply
        // explains what is missing; if the choice has no such platform, targets stays empty and
        // the method returns null.
        if (targets.Count == 0)
        {
            // Asked while connected to neither: try once so the error says what they need to know.
            targets = Platforms.Where(p => TitleSupported(p.Id)).Take(1).ToList();
        }

        var problems = new List<string>();
        foreach (var platform in targets)
        {
            // Platforms are tried one after another, and a failure on one does not stop the rest.
            var problem = await SetTitleOnAsync(platform.Id, Title).ConfigureAwait(false);
            if (problem != null)
                problems.Add(targets.Count > 1 ? platform.Name + ": " + problem : problem);
        }
        // With two targets the problems are prefixed and space-joined, like "Twitch: msg Kick:
        // msg"; with one target there is no prefix.
        return problems.Count == 0 ? null : string.Join(" ", problems);
    }

    private static async Task<string?> SetTitleOnAsync(string platform, string title)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, "/api/live/title");
            request.Content = JsonContent.Create(new { platform, title });
            Account.Authorize(request);
            using var response = await ShareClient.Http.SendAsync(request).ConfigureAwait(false);
            if (response.IsSuccessStatusCode) return null;
            // The body is read before the status is checked, so a 409 also yields the server's
            // message.
            var answer = await response.Content.ReadFromJsonAsync<Answer>(JsonOptions).ConfigureAwait(false);
            // A 409 Conflict starts a refresh of the connections list without waiting for it, so
            // the message comes back at once.
            if (response.StatusCode == System.Net.HttpStatusCode.Conflict)
                RefreshConnectionsAsync();
            // Without a server message, the fallback text carries the numeric status, e.g. 500.
            return answer?.Message ?? Loc.F("live.pov.s.server.couldn.t.set", (int)response.StatusCode);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            return Loc.T("live.couldn.t.reach.pov.s.server");
        }
    }

    /// <summary>Raised when anything about the stream changes; any thread.</summary>
    public static event Action? Changed;

    /// <summary>
    /// Harmless defaults until Init runs: fresh Settings, no recorder, screen 0, and a log that
    /// discards.
    /// </summary>
    private static Func<Settings> settings = () => new Settings();
    private static Func<ReplayRecorder?> recorder = () => null;
    private static Func<int> recordedScreen = () => 0;
    private static Action<string> log = _ => { };
    private static LiveStreamer? streamer;
    private static string? streamerExe;
    private static System.Threading.Timer? heartbeat;
    private static DateTime? streamStarted;
    /// <summary>
    /// Locked on every access, because TellServerEndedAsync can run from streamer state callbacks
    /// as well as from GoLiveAsync.
    /// </summary>
    private static List<string> streamIds = []; // the platforms this went out on, for ending
    /// <summary>
    /// Newest first; locked because ClipSaved and the Clips getter can run on different threads.
    /// </summary>
    private static readonly List<string> clips = [];
    /// <summary>
    /// The folder name puts hyphens in the time because colons are not allowed in Windows file
    /// names; the album label below keeps the colon.
    /// </summary>
    public static string? ClipFolder => Streaming is { } started
        ? "Stream " + started.ToString("yyyy-MM-dd HH-mm", CultureInfo.InvariantCulture) : null;
    public static string? ClipAlbum => Streaming is { } started
        ? "Stream: " + started.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) : null;
    /// <summary>When the current stream started, while it's up.</summary>
    private static DateTime? Streaming =>
        State is LiveState.Off or LiveState.Failed ? null : streamStarted;

    /// <summary>
    /// Off whenever there is no streamer, including before the first GoLiveAsync and after
    /// Shutdown.
    /// </summary>
    public static LiveState State => streamer?.State ?? LiveState.Off;
    public static bool IsLive => streamer?.IsLive == true;
    public static LiveStats? Stats => streamer?.Stats;
    /// <summary>
    /// With no streamer this is the default tuple: DateTime.MinValue and attempt 0.
    /// </summary>
    public static (DateTime At, int Attempt) Reconnect =>
        streamer is { } s ? (s.ReconnectAt, s.ReconnectAttempt) : default;
    public static string? Problem { get; private set; }
    public static bool Starting { get; private set; }

    /// <summary>The platform chosen in settings, Twitch if none is.</summary>
    public static LivePlatform Platform =>
        LivePlatform.All.FirstOrDefault(p => p.Id == settings().LivePlatform) ?? LivePlatform.Twitch;

    /// <summary>Every platform in the choice, in order; the chosen platform if none is known.</summary>
    public static IReadOnlyList<LivePlatform> Platforms =>
        settings().LiveTargets
            .Select(id => LivePlatform.All.FirstOrDefault(p => p.Id == id))
            .OfType<LivePlatform>()
            .DefaultIfEmpty(Platform)
            .ToList();

    /// <summary>The platforms' names as a list to read ("Twitch, YouTube and Kick").</summary>
    public static string Names(IEnumerable<LivePlatform> platforms)
    {
        // Two names give "Twitch and Kick", one gives just that name, and none gives an empty
        // string.
        var names = platforms.Select(p => p.Name).ToList();
        if (names.Count > 1)
            return string.Join(", ", names.Take(names.Count - 1)) + " and " + names[^1];
        return names.FirstOrDefault() ?? "";
    }

    /// <summary>The clips saved during this stream, newest first.</summary>
    public static IReadOnlyList<string> Clips
    {
        // Returns a copy taken under the lock, so callers can enumerate it without holding the
        // lock.
        get { lock (clips) return clips.ToList(); }
    }

    public static void Init(Func<Settings> settings, Func<ReplayRecorder?> recorder,
        Func<int> recordedScreen, Action<string> log)
    {
        Live.settings = settings;
        Live.recorder = recorder;
        Live.recordedScreen = recordedScreen;
        Live.log = log;
        // Each Init call adds another handler to Account.Changed.
        Account.Changed += () => _ = RefreshConnectionsAsync();
        _ = RefreshConnectionsAsync();
    }

    public static bool HasAudio => recorder()?.IsRunning == true;

    /// <summary>
    /// Samples are dropped when there is no streamer.
    /// </summary>
    public static void Feed(int track, float[] samples, int count) =>
        streamer?.Feed(track, samples, count);

    public static void ClipSaved(string path)
    {
        // Clips saved while not live are not added to this stream's list.
        if (!IsLive) return;
        lock (clips) clips.Insert(0, path);
        Changed?.Invoke();
    }

    /// <summary>
    /// Any other string, including null, falls to 1280x720 at 30 fps; all three rates use 6000
    /// kbps.
    /// </summary>
    public static (int Width, int Height, int Fps, int Kbps) Quality(string quality) => quality switch
    {
        "720p60" => (1280, 720, 60, 6000),
        "1080p60" => (1920, 1080, 60, 6000),
        _ => (1280, 720, 30, 6000)
    };

    /// <summary>Where the platform shows its stream key.</summary>
    public static string KeyPage(string platform) => platform switch
    {
        "youtube" => "https://studio.youtube.com/",
        "kick" => "https://dashboard.kick.com/",
        _ => "https://dashboard.twitch.tv/settings/stream"
    };

    /// <summary>Where a new streamer makes an account: the default platform's sign-up.</summary>
    public static string SignupPage => "https://www.twitch.tv/signup";

    /// <summary>Goes live: asks POV's server for the endpoint's address and starts streaming
    /// to it. Returns a message for the viewer, or null when it's underway.</summary>
    public static async Task<string?> GoLiveAsync()
    {
        // Returns null, the "underway" answer, when a stream is already up or starting, so a
        // double press starts nothing.
        if (IsLive || Starting) return null;
        var s = settings();
        var platforms = Platforms;
        // These checks come before Starting is set, so an early refusal raises no Changed.
        if (!s.LiveEnabled) return Loc.T("live.turn.on.pov.live.in.settings.2");
        if (!Account.SignedIn) return Loc.T("live.sign.in.with.discord.to.go");
        var targets = new List<LiveTarget>();
        foreach (var platform in platforms)
        {
            var key = LiveKey.Get(platform.Id);
            // Each chosen platform needs a key; the first one without a key stops the start with a
            // message naming it.
            if (string.IsNullOrEmpty(key)) return Loc.F("live.add.your.0.stream.key.in.2", platform.Name);
            targets.Add(new LiveTarget(platform.Id, platform.Server, key));
        }
        Starting = true;
        Problem = null;
        Changed?.Invoke();
        try
        {
            // Fetches the live add-on if needed; the streamer executable is the add-on's first
            // file.
            await Addons.EnsureAsync(Addons.Live, log);
            var exe = Path.Combine(Addons.Folder(Addons.Live), Addons.Live.Files[0]);
            // Registers each target with the server in order; if any is refused,
            // TellServerEndedAsync ends those already registered, since their ids are already in
            // streamIds.
            foreach (var target in targets)
            {
                using var request = new HttpRequestMessage(HttpMethod.Post, "/api/live/start");
                request.Content = JsonContent.Create(new
                {
                    platform = target.Platform,
                    key = target.Key,
                    // The channel plus the app's version.
                    channel = s.ChannelFor(target.Platform),
                    version = App.Updates?.CurrentVersion ?? ""
                });
                Account.Authorize(request);
                using var response = await ShareClient.Http.SendAsync(request);
                var answer = await response.Content.ReadFromJsonAsync<StartResult>(JsonOptions).ConfigureAwait(false);
                // POV's server returns 401 when this account was signed out.
                string? refused = response.StatusCode == HttpStatusCode.Unauthorized
                    ? Loc.T("live.sign.in.with.discord.to.go")
                    : response.IsSuccessStatusCode && answer?.Id != null
                    ? null
                    : answer?.Message ?? Loc.T("live.pov.s.server.couldn.t.start");
                if (refused != null)
                {
                    await TellServerEndedAsync();
                    return refused;
                }
                // answer and Id are non-null here, because refused is null only when Id was
                // present.
                lock (streamIds) streamIds.Add(answer!.Id!);
            }
            // Prefers the recorder's encoder family, otherwise probes one through ffmpeg, and
            // "cpu" is used below if both give nothing.
            var encoder = recorder()?.Encoder?.Family;
            if (encoder == null)
            {
                var ffmpeg = Ffmpeg.Locate(s);
                if (ffmpeg != null)
                {
                    encoder = (await Encoders.SelectAsync(ffmpeg, s, log))?.Family;
                }
            }
            // A negative LiveMonitor means follow whichever screen the recorder captures.
            var screen = s.LiveMonitor >= 0 ? s.LiveMonitor : recordedScreen();
            // Falls back to monitor 0's handle, then to 0, when the chosen screen has no handle.
            var monitor = CaptureTarget.MonitorHandle(screen) ?? CaptureTarget.MonitorHandle(0) ?? 0;
            var (width, height, fps, kbps) = Quality(s.LiveQuality);

            // A capture card is streamed from the recorder's own frames, which have to be
            // in place before the stream starts.
            CardFrames? card = null;
            var recording = recorder();
            if (recording?.Target is { } source && source.IsDevice)
            {
                card = new CardFrames(width, height, fps);
                // If the recorder can't feed the card frames, the streams already registered with
                // the server are ended before returning.
                if (!await recording.SetLiveFramesAsync(card))
                {
                    await TellServerEndedAsync();
                    return Loc.T("live.pov.couldn.t.stream.your.capture");
                }
                cardFrames = card;
                log("live: streaming the capture card");
            }

            var options = new LiveOptions(targets, monitor, width, height, fps, kbps,
                LiveOptions.Default.Audio, s.ShowCursor, encoder ?? "cpu",
                new[] { s.LiveGameAudio, s.LiveVoiceChat, s.LiveMicrophone },
                ReplayRecorder.MicFilter(s), card);
            // The streamer is reused unless the executable path changed, so its handlers are
            // attached once per instance.
            if (streamer == null || streamerExe != exe)
            {
                streamer?.Dispose();
                streamer = new LiveStreamer(exe, log);
                streamerExe = exe;
                streamer.StateChanged += OnStateChanged;
                streamer.StatsChanged += _ => Changed?.Invoke();
            }
            // The clip list and start time are reset before Start, so ClipFolder and ClipAlbum
            // name the new stream.
            lock (clips) clips.Clear();
            streamStarted = DateTime.Now;
            streamer.Start(options);
            heartbeat?.Dispose();
            heartbeat = new System.Threading.Timer(_ => _ = BeatAsync(), null, HeartbeatEvery, HeartbeatEvery);
            log("live: going live on " +
                string.Join(", ", platforms.Select(pl => {
                    var to = s.ChannelFor(pl.Id);
                    return pl.Name + (to is { Length: > 0 } ? " (" + to + ")" : "");
                })));
            // Reapplies the saved title only when a chosen platform can take it and is connected;
            // the outcome is only logged, on the thread pool.
            if (Title.Length > 0 && platforms.Any(pl =>
                TitleSupported(pl.Id) && ConnectedAs(pl.Id) != null))
            {
                SetTitleAsync(Title).ContinueWith(t => log(
                    t.Result == null ? "live: title set" : "live: title not set: " + t.Result),
                    TaskScheduler.Default);
            }
            return null;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            log("live: couldn't start: " + ex.Message);
            await TellServerEndedAsync();
            // A JSON error means the server answered with something unreadable; any other error
            // here is treated as a network failure.
            return ex is JsonException ? "POV's server couldn't start the stream. Try again."
                : "Couldn't reach POV's server. Check your internet connection.";
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException
                                       or UnauthorizedAccessException or InvalidOperationException
                                       or System.ComponentModel.Win32Exception)
        {
            // The whole exception, not just its message, goes to the log for these local failures.
            log("live: couldn't start: " + ex);
            await TellServerEndedAsync();
            return Loc.T("live.couldn.t.start") + ex.Message;
        }
        finally
        {
            // Runs on every exit from the try, including the early returns for refusals, so
            // Starting never stays set.
            Starting = false;
            Changed?.Invoke();
        }
    }

    /// <summary>Stops streaming and tells POV's server, so its heartbeat stops and nothing
    /// revokes it.</summary>
    public static async Task EndAsync()
    {
        // The heartbeat is stopped first so no beat runs after the stream has been ended.
        heartbeat?.Dispose();
        heartbeat = null;
        streamer?.Stop();
        await StopCardAsync();
        await TellServerEndedAsync().ConfigureAwait(false);
        Changed?.Invoke();
    }

    public static void Shutdown()
    {
        if (streamer == null) return;
        // Waits at most four seconds for the end to reach the server; a timeout just continues,
        // and a failure is swallowed.
        try { EndAsync().Wait(TimeSpan.FromSeconds(4)); } catch (AggregateException) { }
        // The streamer is disposed whether or not EndAsync finished, and set to null so State
        // reads Off.
        streamer.Dispose();
        streamer = null;
    }

    // The capture card's frames, while the stream is using them (for Settings' preview).
    public static CardFrames? CardFrames => cardFrames;
    private static CardFrames? cardFrames;

    /// <summary>
    /// The field is cleared before the await, so a second call made meanwhile returns at once.
    /// </summary>
    private static async Task StopCardAsync()
    {
        if (cardFrames == null) return;
        cardFrames = null;
        var recording = recorder();
        if (recording != null) await recording.SetLiveFramesAsync(null);
    }

    /// <summary>
    /// Handles StateChanged from the streamer: Off or Failed releases the capture card, and Failed
    /// also records Problem and ends the server's streams.
    /// </summary>
    private static void OnStateChanged(LiveState state)
    {
        if (state is LiveState.Off or LiveState.Failed) StopCardAsync();
        if (state == LiveState.Failed)
        {
            // Say so on screen, and let POV's server end the stream now.
            Problem = streamer?.Problem;
            heartbeat?.Dispose();
            heartbeat = null;
            _ = TellServerEndedAsync();
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// Id is present when the server accepted a stream; Message explains a refusal.
    /// </summary>
    private sealed record StartResult(string? Id, string? Message);
    private sealed record BeatResult(bool Stop, string? Message);

    // Tells POV's server the streams are over, all at once, each with a few seconds to answer.
    private static async Task TellServerEndedAsync()
    {
        string[] ids;
        // The ids are taken and cleared under the lock, so a second call finds none and no stream
        // is ended twice.
        lock (streamIds) { ids = streamIds.ToArray(); streamIds.Clear(); }
        await Task.WhenAll(ids.Select(async id =>
        {
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Post, "/api/live/end");
                request.Content = JsonContent.Create(new { id });
                Account.Authorize(request);
                // Each request gets three seconds and all run at once, so three streams take about
                // three seconds, not nine.
                using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                using var response = await ShareClient.Http.SendAsync(request, cancel.Token).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { }
        })).ConfigureAwait(false);
    }
}
