using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace POV;

/// <summary>
/// The phone remote's side on this PC: a WebSocket to the server, through which a phone
/// sends button presses to the recorder and sees its state.
/// </summary>
public static partial class PhoneRemote
{
    // --- Running it ---------------------------------------------------------

    static readonly object gate = new();
    static CancellationTokenSource? run;          // non-null while the remote is on
    static ClientWebSocket? socket;               // the open connection, for sending

    static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>Handles the phone's command; returns whether it worked and what to tell the phone.</summary>
    public static Func<string, Task<(bool ok, string say)>>? Handler { get; set; }

    /// <summary>Whether the remote should be running, which is the one thing the user chose.</summary>
    public static bool Enabled { get; private set; }

    /// <summary>Whether the server currently has a PC listening for that account.</summary>
    public static bool Connected { get; private set; }

    /// <summary>Raised on whichever thread the change happened on, not necessarily the UI's.</summary>
    public static event Action? Changed;

    static readonly TimeSpan PingEvery = TimeSpan.FromSeconds(30);

    // Nothing heard for this long means the connection is gone.
    static readonly TimeSpan DeadAfter = TimeSpan.FromSeconds(75);

    static Action<string> log = _ => { };

    /// <summary>Where diagnostics go.</summary>
    public static void Init(Action<string> logger) => log = line => logger("phone remote: " + line);

    /// <summary>Turns the remote on or off; a second call with the same value does nothing.</summary>
    public static void Apply(bool enabled)
    {
        lock (gate)
        {
            // Enabled records the user's choice even when the early return below leaves the
            // running state as it is.
            var off = run is null;
            Enabled = enabled;
            // Nothing to do when the wanted state matches whether a loop is running. Reaching the
            // else branch therefore means run is non-null.
            if (enabled == !off) return;

            if (enabled)
            {
                // Each start gets its own token source. A loop left over from an earlier start
                // only ever sees its own token cancelled.
                run = new CancellationTokenSource();
                var cancel = run.Token;
                _ = Task.Run(() => LoopAsync(cancel));
            }
            else
            {
                run!.Cancel();
                run = null;
                // Ends the live connection at once rather than waiting for the loop to notice the
                // cancellation.
                try { socket?.Abort(); } catch { }
            }
        }
    }

    /// <summary>
    /// Drops the current connection so that a fresh one is opened. Does nothing while
    /// the remote is off.
    /// </summary>
    public static void Reconnect()
    {
        lock (gate)
        {
            if (run is null) return;
            // The aborted receive throws and the loop logs it. Because backoff was reset on
            // connect, a new connection follows after 1 to 2 seconds.
            try { socket?.Abort(); } catch { }
        }
    }

    /// <summary>
    /// Pushes the recorder's state to the server, which relays it to any phone viewing
    /// the remote. Skipped when nothing has changed since the last call.
    /// </summary>
    public static void Update(RemoteState state)
    {
        // Built outside the lock. With the web defaults this reads as
        // {"type":"state","state":{...}} with camelCase members.
        var json = JsonSerializer.Serialize(new { type = "state", state }, JsonOptions);
        lock (gate)
        {
            // The first call always sends, since stateJson starts out null.
            if (json == stateJson) return;
            stateJson = json;
        }
        _ = SendAsync(json);   // never wait on the network here
    }

    /// <summary>
    /// POST /api/remote/link: the address to put in the browser. reset asks for a new
    /// address in place of the last one. An error with readable text means what to say
    /// to the user.
    /// </summary>
    public static async Task<string> LinkAsync(bool reset = false)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, "/api/remote/link")
            { Content = JsonContent.Create(new { reset, lifetime = Lifetime, minutes = SessionMinutes }) };
        Account.Authorize(request);
        using var response = await ShareClient.Http.SendAsync(request);
        // A 401 becomes a message telling the user to sign in, not a bare HTTP error.
        if (response.StatusCode == HttpStatusCode.Unauthorized)
            throw new InvalidOperationException(Loc.T("phoneremote.sign.in.to.pov.first.settings"));
        response.EnsureSuccessStatusCode();
        var reply = await response.Content.ReadFromJsonAsync<LinkResult>(JsonOptions);
        // A missing body or a missing Url both end up here.
        return reply?.Url ?? throw new InvalidOperationException(Loc.T("phoneremote.pov.s.server.didn.t.send"));
    }

    // --- The connection -----------------------------------------------------

    // Last state sent up, compared against what's next to skip duplicates. Only ever
    // touched while holding `gate`.
    static string? stateJson;

    // The one send in flight at a time (see SendAsync).
    static readonly SemaphoreSlim sendGate = new(1, 1);

    /// <summary>A button press relayed from the phone.</summary>
    sealed record Press(string Type, string Id, string Action);

    sealed record LinkResult(string Url);

    static async Task LoopAsync(CancellationToken cancel)
    {
        // The wait in seconds before reconnecting, doubled per failure and capped at 60, plus up
        // to a second of jitter: 1, 2, 4, 8, 16, 32, 60, 60...
        var backoff = 1.0;
        while (!cancel.IsCancellationRequested)
        {
            // A ClientWebSocket can't be reconnected once used, so every attempt takes a new one.
            var ws = new ClientWebSocket();
            // Published under the gate so Apply and Reconnect can abort it and SendAsync can write
            // to it.
            lock (gate) socket = ws;
            try
            {
                // The server knows whose PC this is by the account's token.
                Account.Authorize(ws.Options);
                await ws.ConnectAsync(ShareClient.ToWebSocket(ShareClient.Base + "/ws/pc"), cancel);
                // Backoff resets only after a connect succeeds.
                backoff = 1;
                SetConnected(true);
                // A state pushed while there was no connection was dropped, and Update skips it as
                // unchanged, so the new connection is given the last one.
                string? last;
                lock (gate) last = stateJson;
                if (last != null) _ = SendAsync(last);
                await ReceiveAsync(ws, cancel);          // returns when the server lets go of us
            }
            catch (OperationCanceledException) when (cancel.IsCancellationRequested) { break; }
            catch (Exception ex) { log($"connection dropped: {ex.Message}"); }
            finally
            {
                // Cleared before disposal so that later sends are dropped rather than handed a
                // disposed socket.
                lock (gate) socket = null;
                SetConnected(false);
                ws.Dispose();
            }

            // An abort during shutdown can surface as some other exception, so cancellation is
            // checked again here.
            if (cancel.IsCancellationRequested) break;
            // Cancelling during this wait throws out of the loop, which ends it.
            await Task.Delay(TimeSpan.FromSeconds(backoff + Random.Shared.NextDouble()), cancel);
            backoff = Math.Min(60, backoff * 2);
        }
    }

    static async Task ReceiveAsync(ClientWebSocket ws, CancellationToken cancel)
    {
        // Written by the receive loop and read by the pinger, through the closure.
        var lastHeard = DateTime.UtcNow;
        // Linked so the pinger stops both when the remote is turned off and when this connection
        // ends.
        using var pinger = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        _ = Task.Run(async () =>
        {
            try
            {
                while (!pinger.IsCancellationRequested)
                {
                    await Task.Delay(PingEvery, pinger.Token);
                    // With a 30 s tick and a 75 s limit, silence since t=0 is caught at the 90 s
                    // tick. It relies on the server answering each ping.
                    if (DateTime.UtcNow - lastHeard > DeadAfter)
                    {
                        log("no answer from the server; reconnecting");
                        ws.Abort();   // nothing to tell a dead connection; it just goes
                        return;
                    }
                    await SendAsync("ping");
                }
            }
            catch (OperationCanceledException) { }
        });

        // One read holds at most 16 KB, so a message can take several reads.
        var buffer = new byte[16 * 1024];
        try
        {
            while (ws.State == WebSocketState.Open && !cancel.IsCancellationRequested)
            {
                var message = new System.Text.StringBuilder();
                WebSocketReceiveResult result;
                do
                {
                    result = await ws.ReceiveAsync(buffer, cancel);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        // 4000 is the server's way of saying another PC on this account
                        // took over the remote.
                        if (result.CloseStatus == (WebSocketCloseStatus)4000)
                            log("another POV signed in to this account took over the remote");
                        // The socket is left without a close reply; the loop's finally disposes it
                        // and reconnects.
                        return;
                    }
                    message.Append(System.Text.Encoding.UTF8.GetString(buffer, 0, result.Count));
                } while (!result.EndOfMessage && message.Length < 64 * 1024);

                // Any complete message counts as hearing from the server, pongs included.
                lastHeard = DateTime.UtcNow;
                var text = message.ToString();
                if (text == "pong") continue;
                // Detached: handling a press can take a while, and reading the socket
                // can't stop for it.
                _ = HandleAsync(text);
            }
        }
        finally { pinger.Cancel(); }
    }

    static async Task HandleAsync(string text)
    {
        if (Heard(text)) return;   // news about the phones, not a press
        Press? press;
        try { press = JsonSerializer.Deserialize<Press>(text, JsonOptions); }
        catch (JsonException) { return; }
        // Malformed text, other message types and presses without an Id are ignored, since a
        // result can't be addressed without the Id.
        if (press is not { Type: "press", Id: { Length: > 0 } }) return;

        (bool ok, string say) result;
        try
        {
            // A press can arrive before the app has set the handler.
            if (Handler is null) result = (false, Loc.T("phoneremote.pov.is.still.starting"));
            else result = await Handler(press.Action ?? "");
        }
        catch (Exception ex)
        {
            log($"{press.Action} failed: {ex.Message}");
            result = (false, Loc.T("phoneremote.that.didn.t.work") + ex.Message);
        }
        log($"{press.Action}: {(result.ok ? "ok" : "no")} ({result.say})");

        // The Id is echoed so the phone can match this result to its press.
        await SendAsync(JsonSerializer.Serialize(
            new { type = "result", id = press.Id, ok = result.ok, message = result.say }, JsonOptions));
    }

    /// <summary>
    /// Sends any text message up. One at a time (ClientWebSocket allows no concurrent
    /// sends), which is what this gate is for: the callers fire and forget from separate
    /// threads. Drops the message when there's no connection or it just failed.
    /// </summary>
    static async Task SendAsync(string text)
    {
        ClientWebSocket? ws;
        // Snapshot only; the gate is not held while waiting to send.
        lock (gate) ws = socket;
        if (ws is null) return;
        await sendGate.WaitAsync();
        try
        {
            // Not tied to the remote's token; an Abort is what cuts a pending send short.
            await ws.SendAsync(System.Text.Encoding.UTF8.GetBytes(text),
                WebSocketMessageType.Text, true, CancellationToken.None);
        }
        catch { }   // the connection is gone; the message is dropped
        finally { sendGate.Release(); }
    }

    static void SetConnected(bool connected)
    {
        // Changed fires only on a real change.
        if (Connected == connected) return;
        Connected = connected;
        Changed?.Invoke();
    }
}

/// <summary>
/// The recorder's state the PC sends up, for the phone to show.
/// </summary>
public sealed record RemoteState(
    bool Recording,
    string What,
    bool Session,
    string? SessionSince,
    bool Screenshots,
    IReadOnlyList<RemoteClip> Clips);

public sealed record RemoteClip(string Name, string At);
