using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace POV;

// The rest of Live's talk with POV's server: connecting a platform account, reading the channel a
// stream key belongs to, and the heartbeat that keeps a running stream's grant alive.
public static partial class Live
{
    private sealed record ChannelAnswer(string? Name, string? Url);

    /// <summary>
    /// Connects a platform account through POV's server: the server hands back a page to open and
    /// a code to compare, and the connection list is polled until the platform shows up. Null
    /// when it's connected (or the wait was cancelled), otherwise a message to show.
    /// </summary>
    public static async Task<string?> ConnectAsync(string platform, Action<string>? showCode, CancellationToken cancel = default)
    {
        if (!Account.SignedIn) return Loc.T("live.sign.in.with.discord.to.go");
        ConnectStart? start;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, "/api/connections/" + platform + "/start");
            Account.Authorize(request);
            using var response = await ShareClient.Http.SendAsync(request, cancel);
            start = await response.Content.ReadFromJsonAsync<ConnectStart>(JsonOptions, cancel);
            if (!response.IsSuccessStatusCode || start?.Url is not { Length: > 0 })
                return start?.Message ?? Loc.F("live.pov.s.server.couldn.t.set", (int)response.StatusCode);
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested) { return null; }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            return Loc.T("live.couldn.t.reach.pov.s.server");
        }

        if (start.Code is { Length: > 0 }) showCode?.Invoke(start.Code);
        Process.Start(new ProcessStartInfo(start.Url) { UseShellExecute = true });

        // The person approves in the browser; five minutes is plenty, and the code window's
        // cancel ends the wait sooner.
        var deadline = DateTime.UtcNow.AddMinutes(5);
        try
        {
            while (DateTime.UtcNow < deadline)
            {
                await Task.Delay(TimeSpan.FromSeconds(2), cancel);
                await RefreshConnectionsAsync();
                if (ConnectedAs(platform) != null) return null;
            }
        }
        catch (OperationCanceledException) { return null; }
        return Loc.T("live.connecting.timed.out.try.again");
    }

    /// <summary>
    /// Asks POV's server which channel the saved stream key belongs to, and hands the name and
    /// the channel's address (both null when the key matched none) to done on owner's thread.
    /// Nothing is handed back when the server can't be reached, so what was there stays.
    /// </summary>
    public static async Task FillChannelFromKeyAsync(LivePlatform platform,
        System.Windows.Threading.DispatcherObject owner, Action<string?, string?> done)
    {
        var key = LiveKey.Get(platform.Id);
        if (string.IsNullOrEmpty(key)) return;
        ChannelAnswer? answer;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, "/api/live/channel")
            {
                Content = JsonContent.Create(new { platform = platform.Id, key })
            };
            Account.Authorize(request);
            using var response = await ShareClient.Http.SendAsync(request).ConfigureAwait(false);
            // 404 is the server's "no channel has this key".
            if (response.StatusCode == System.Net.HttpStatusCode.NotFound) answer = null;
            else if (!response.IsSuccessStatusCode) return;
            else answer = await response.Content.ReadFromJsonAsync<ChannelAnswer>(JsonOptions).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            log("live: channel lookup failed: " + ex.Message);
            return;
        }
        var name = answer?.Name is { Length: > 0 } n ? n.Trim() : null;
        await owner.Dispatcher.InvokeAsync(() => done(name, name == null ? null : answer?.Url));
    }

    /// <summary>How a key's channel lookup came out ("found", "not-found"), for the log.</summary>
    public static void NoteLookup(string outcome) => log("live: channel lookup from the stream key: " + outcome);

    /// <summary>
    /// The heartbeat: tells POV's server each stream is still running. The server answers Stop
    /// when it has ended the grant (a ban, a revoked key); then the stream ends here too, with its
    /// reason shown.
    /// </summary>
    private static async Task BeatAsync()
    {
        string[] ids;
        lock (streamIds) ids = streamIds.ToArray();
        foreach (var id in ids)
        {
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Post, "/api/live/beat")
                {
                    Content = JsonContent.Create(new { id, state = State.ToString() })
                };
                Account.Authorize(request);
                using var response = await ShareClient.Http.SendAsync(request).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode) continue;   // a missed beat is not an ending
                var beat = await response.Content.ReadFromJsonAsync<BeatResult>(JsonOptions).ConfigureAwait(false);
                if (beat is { Stop: true })
                {
                    log("live: POV's server ended the stream: " + beat.Message);
                    // Set before ending, so the "stream ended" notice the stop raises gives the reason.
                    Problem = beat.Message ?? Loc.T("live.pov.s.server.ended.the.stream");
                    await EndAsync().ConfigureAwait(false);
                    return;
                }
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
            {
                // Offline for a minute is not a reason to stop streaming.
            }
        }
    }
}
