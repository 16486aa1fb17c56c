using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using Xunit;

namespace POV.Tests;

// The start's automatic parts (games, auto clips, devices, the phone remote) as App joins them,
// against a listener on 127.0.0.1 that the test starts: nothing here reaches the internet.
[Collection("ShareClient")]   // ShareClient.Base is one address for the whole process
public class StartAutoClipsTests
{
    [Fact]
    public async Task The_phone_remote_is_given_the_state_App_pushed_before_it_connected()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        ShareClient.Base = $"http://127.0.0.1:{port}";

        // App's first SetStatus runs while the remote's connection is still being made.
        var what = "Game " + Guid.NewGuid().ToString("N");
        PhoneRemote.Update(new RemoteState(true, what, false, "", true, []));
        PhoneRemote.Apply(true);
        try
        {
            var context = await listener.GetContextAsync().WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal("/ws/pc", context.Request.Url!.AbsolutePath);
            var socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
            var buffer = new byte[16 * 1024];
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            var got = await socket.ReceiveAsync(buffer, timeout.Token);
            var text = Encoding.UTF8.GetString(buffer, 0, got.Count);
            Assert.Contains("\"type\":\"state\"", text);
            Assert.Contains(what, text);

            // A dropped connection is followed by a new one after the 1 to 2 s wait. The moment's
            // pause lets the remote's receive be waiting when the drop comes.
            for (var i = 0; i < 100 && !PhoneRemote.Connected; i++) await Task.Delay(50);
            await Task.Delay(300);
            PhoneRemote.Reconnect();
            var again = await listener.GetContextAsync().WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal("/ws/pc", again.Request.Url!.AbsolutePath);
        }
        finally { PhoneRemote.Apply(false); }
    }
}
