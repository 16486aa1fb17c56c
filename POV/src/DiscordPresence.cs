namespace POV;

using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;

/// <summary>
/// Shows the user's game in their Discord profile through Discord's local IPC
/// (a named pipe). The protocol is simple: every frame is an 8-byte header
/// (opcode, payload length, both little-endian) followed by a JSON payload,
/// with no request/response pairing.
/// </summary>
public sealed class DiscordPresence : IDisposable
{
    // The Discord application id; the artwork shown is configured on the
    // Discord developer portal.
    private const string ClientId = "YOUR_DISCORD_CLIENT_ID";

    private const int OpHandshake = 0;
    private const int OpFrame = 1;
    private const int OpClose = 2;

    private readonly Action<string> log;
    private readonly SemaphoreSlim gate = new(1, 1);
    private readonly CancellationTokenSource stop = new();
    private NamedPipeClientStream? pipe;
    private object? activity;

    // Presence defaults on; turning it off only clears it, and turning back on
    // restores the last activity instead of waiting for the next game tick.
    private bool enabled = true;

    public DiscordPresence(Action<string> log)
    {
        this.log = log;
        _ = KeepConnectedAsync();
    }

    public bool Enabled
    {
        get => enabled;
        set
        {
            enabled = value;
            _ = PushAsync();
        }
    }

    /// <summary>
    /// Pass the current game, or null when nothing is recording. The clip
    /// counter and elapsed timer live here, so the client does no timekeeping
    /// and Discord's own clock keeps ticking between updates.
    /// </summary>
    public void Update(string? game, bool longRecording, int clips, DateTime since)
    {
        if (game is null)
        {
            this.activity = null;
            _ = PushAsync();
            return;
        }

        var state = clips switch
        {
            1 => "1 clip saved",
            0 => "Ready to clip",
            _ => clips + " clips saved",
        };

        var details = longRecording ? "Long recording · " + game : "Recording " + game;

        // Discord caps a presence at two buttons.
        var buttons = new List<object> { new { label = "Get POV", url = "https://clips.example/download" } };
        // The profile button appears only for a signed-in user, which makes two buttons, the cap.
        if (Account.User is { } user)
        {
            buttons.Add(new { label = "My clips", url = user.ProfileUrl });
        }

        // The start time is converted to UTC first, so a local time is not off by the UTC offset.
        this.activity = new
        {
            type = 0,
            name = game + " with POV",
            status_display_type = 0,
            details,
            state,
            timestamps = new { start = new DateTimeOffset(since.ToUniversalTime()).ToUnixTimeSeconds() },
            assets = new
            {
                large_image = "https://clips.example/updates/pov-logo.png",
                large_text = "POV — game clipping without ads",
            },
            buttons,
        };
        _ = PushAsync();
    }

    /// <summary>
    /// Finds Discord by probing the pipes it names itself by. Retries forever,
    /// so starting POV first — or updating Discord — heals on its own.
    /// </summary>
    private async Task KeepConnectedAsync()
    {
        while (!this.stop.IsCancellationRequested)
        {
            // The null check stops a second connection while one is live, and nothing connects
            // while presence is off.
            if (this.pipe is null && this.enabled && await ConnectAsync())
            {
                await PushAsync();
            }

            try
            {
                await Task.Delay(TimeSpan.FromSeconds(15), this.stop.Token);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    private async Task<bool> ConnectAsync()
    {
        // Ten indexes at 200 ms each, so a full miss costs about 2 seconds before the next
        // 15-second wait.
        for (var index = 0; index < 10; index++)
        {
            var client = new NamedPipeClientStream(".", "discord-ipc-" + index, PipeDirection.InOut, PipeOptions.Asynchronous);
            try
            {
                await client.ConnectAsync(200);
                await WriteAsync(client, OpHandshake, new { v = 1, client_id = ClientId });
                // A handshake that succeeds is answered with an ordinary frame; any other opcode
                // means this pipe is unusable, so the next index is tried.
                if ((await ReadAsync(client)).Opcode != OpFrame)
                {
                    client.Dispose();
                    continue;
                }

                this.pipe = client;
                // Draining starts only after the handshake reply is read, so two readers never
                // compete for the stream.
                _ = DrainAsync(client);
                this.log("discord: connected for rich presence");
                return true;
            }
            catch (Exception error) when (error is IOException or TimeoutException or JsonException or ObjectDisposedException)
            {
                client.Dispose();
            }
        }

        return false;
    }

    /// <summary>
    /// Discord pushes frames of its own — it closes the pipe on sign-out and
    /// answers commands such as SET_ACTIVITY. Frames are consumed rather than
    /// read, because a pipe nobody drains can stop accepting writes. When the
    /// link ends, the pipe is dropped so the background loop can reconnect.
    /// </summary>
    private async Task DrainAsync(NamedPipeClientStream client)
    {
        try
        {
            while ((await ReadAsync(client)).Opcode != OpClose)
            {
            }
        }
        catch (Exception error) when (error is IOException or ObjectDisposedException or JsonException)
        {
        }

        // Only if still the same link — replacing the pipe already retired
        // this reader quietly.
        if (ReferenceEquals(this.pipe, client))
        {
            this.Drop();
        }
    }

    private async Task PushAsync()
    {
        // One frame at a time; two unserialised pushes could interleave header and payload bytes
        // on the pipe.
        await this.gate.WaitAsync();
        try
        {
            // Read once into a local: Drop can null the field at any moment, and a link disposed
            // mid-write surfaces as ObjectDisposedException, which is caught below.
            var link = this.pipe;
            if (link is null)
            {
                return;
            }

            await WriteAsync(link, OpFrame, new
            {
                cmd = "SET_ACTIVITY",
                nonce = Guid.NewGuid().ToString(),
                args = new { pid = Environment.ProcessId, activity = this.enabled ? this.activity : null },
            });
        }
        catch (Exception error) when (error is IOException or ObjectDisposedException or InvalidOperationException)
        {
            // Discord restarted or closed the pipe; the background loop owns
            // reconnecting from here.
            this.Drop();
        }
        finally
        {
            this.gate.Release();
        }
    }

    private void Drop()
    {
        try
        {
            this.pipe?.Dispose();
        }
        catch (IOException)
        {
        }

        // A null pipe makes PushAsync skip and lets the background loop reconnect.
        this.pipe = null;
    }

    private static async Task WriteAsync(Stream stream, int op, object payload)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(payload);
        var frame = new byte[8 + json.Length];
        // Bytes 0–3 hold the opcode and bytes 4–7 the payload length; a 50-byte payload makes a
        // 58-byte frame.
        BitConverter.TryWriteBytes(frame.AsSpan(0, 4), op);
        BitConverter.TryWriteBytes(frame.AsSpan(4, 4), json.Length);
        json.CopyTo(frame, 8);
        await stream.WriteAsync(frame);
        await stream.FlushAsync();
    }

    private static async Task<(int Opcode, string Body)> ReadAsync(Stream stream)
    {
        var header = new byte[8];
        await stream.ReadExactlyAsync(header);
        var op = BitConverter.ToInt32(header, 0);
        var length = BitConverter.ToInt32(header, 4);
        // Lengths outside 0 to 1 MiB are rejected before allocating, and the error is raised as
        // JsonException so every caller's filter treats it as a broken link.
        if (length is < 0 or > 1024 * 1024)
        {
            throw new JsonException("bad Discord frame");
        }

        var body = new byte[length];
        await stream.ReadExactlyAsync(body);
        return (op, Encoding.UTF8.GetString(body));
    }

    public void Dispose()
    {
        // Cancelling first ends the loop's delay, so it cannot reconnect after Drop.
        this.stop.Cancel();
        try
        {
            if (this.pipe is not null)
            {
                // The wait is capped so a stalled pipe cannot hang shutdown.
                _ = WriteAsync(this.pipe, OpFrame, new
                {
                    cmd = "SET_ACTIVITY",
                    nonce = "bye",
                    args = new { pid = Environment.ProcessId, activity = (object?)null },
                }).Wait(500);
            }
        }
        catch (Exception)
        {
            // Clearing is best effort; Discord drops the activity when its own
            // end of the pipe goes away.
        }

        this.Drop();
    }
}
