/*
 * Tests the app's web-service clients (sign-in, inbox, sharing, admin calls, banner and phone
 * remote) against a local HttpListener. Each test builds a Service whose answer function picks a
 * status and body from the request. The Service points ShareClient.Base at its own address, and
 * the recorded requests show each client's calls land there. Requests are recorded in arrival
 * order so assertions can check method, path, headers and body. Because Base is process-wide, the
 * xUnit collection keeps these tests from running in parallel with each other. Tests that change
 * global state (PATH, the signed-in account, the remote lifetime) restore it in finally blocks.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace POV.Tests;

// The web service's client as the app calls it, against a listener on 127.0.0.1 that each test
// starts: nothing here reaches the internet.
[Collection("ShareClient")]   // ShareClient.Base is one address for the whole process
public class ShareClientTests
{
    /// <summary>A tiny web service: answers each request with what the test says, and keeps them.</summary>
    sealed class Service : IDisposable
    {
        /// <summary>
        /// Headers are compared case-insensitively, so lookups like "X-Delete-Key" match however
        /// the client cased them.
        /// </summary>
        public sealed record Seen(string Method, string Path, Dictionary<string, string> Headers, byte[] Body);
        readonly HttpListener listener = new();
        public readonly List<Seen> Requests = [];
        public string Address { get; }

        public Service(Func<Seen, (int Status, string Body)> answer)
        {
            // A probe on port 0 finds a free port and then releases it, because an HttpListener
            // prefix needs a concrete port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Address = $"http://127.0.0.1:{port}";
            listener.Prefixes.Add(Address + "/");
            listener.Start();
            // Requests are served one at a time. GetContextAsync throws once Dispose closes the
            // listener, which ends the loop.
            _ = Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = await listener.GetContextAsync(); } catch { return; }
                    using var body = new MemoryStream();
                    await context.Request.InputStream.CopyToAsync(body);
                    var seen = new Seen(context.Request.HttpMethod, context.Request.Url!.PathAndQuery,
                        context.Request.Headers.AllKeys.ToDictionary(k => k!, k => context.Request.Headers[k]!, StringComparer.OrdinalIgnoreCase),
                        body.ToArray());
                    // A lock guards the list, because the serving task adds to it while the test
                    // thread reads it.
                    lock (Requests) Requests.Add(seen);
                    // The request is recorded before the answer is sent, so it is already in
                    // Requests when the client sees the response.
                    var (status, text) = answer(seen);
                    context.Response.StatusCode = status;
                    context.Response.ContentType = "application/json";
                    var bytes = Encoding.UTF8.GetBytes(text);
                    await context.Response.OutputStream.WriteAsync(bytes);
                    context.Response.Close();
                }
            });
            // Base is pointed here only after the listener has started.
            ShareClient.Base = Address;
        }

        public void Dispose() => listener.Close();
    }

    [Fact]
    public async Task Sign_in_opens_the_service_and_polls_until_the_handshake_expires()
    {
        // The browser is a script that notes the page it was asked to open.
        var bin = Directory.CreateTempSubdirectory("pov-browser").FullName;
        var opened = Path.Combine(bin, "opened");
        // The fake xdg-open writes its first argument, the page to open, into the opened file.
        // Prepending bin to PATH with ":" makes it found first on Unix.
        File.WriteAllText(Path.Combine(bin, "xdg-open"), $"#!/bin/sh\necho \"$1\" > '{opened}'\n");
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(Path.Combine(bin, "xdg-open"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        try
        {
            var polls = 0;
            // The first poll gets 202 (still waiting) and the second gets 410, which ends sign-in.
            // Every other path gets 404.
            using var service = new Service(r => r.Path.StartsWith("/auth/poll")
                ? (++polls < 2 ? 202 : 410, "") : (404, ""));
            string? code = null;
            // The 410 must surface as HttpRequestException carrying the localized expired message.
            var error = await Assert.ThrowsAsync<HttpRequestException>(() => Account.SignInAsync(c => code = c));
            Assert.Equal(Loc.T("account.the.sign.in.expired.try.again"), error.Message);

            // Still waiting, then expired: two polls, both for the state the browser was sent.
            Assert.Equal(2, service.Requests.Count);
            // The state is taken from the first poll. Both polls and the opened /auth/start URL
            // must carry it.
            var state = service.Requests[0].Path.Split("state=")[1];
            Assert.All(service.Requests, r => Assert.Equal("/auth/poll?state=" + state, r.Path));
            Assert.Equal(service.Address + "/auth/start?state=" + state, File.ReadAllText(opened).Trim());
            // The code is four characters from A–Z and 2–9, leaving out I, O, 0 and 1.
            Assert.Matches("^[A-HJ-NP-Z2-9]{4}$", code);
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }

    [Fact]
    public async Task The_inbox_reads_the_clips_friends_sent()
    {
        // Every request gets this one-clip list. The sender id "42" must become the profile URL
        // Address + "/u/42".
        using var service = new Service(r => (200, """
            [{"id":"c1","url":"https://clipshare.example/c1","video":"https://clipshare.example/c1.mp4",
              "thumbnail":"","title":"Ace","game":"Valorant",
              "from":{"id":"42","username":"sam","name":"Sam","avatar":""},
              "size":1200,"duration":12.5,"shared":"2026-12-01T10:00:00Z","expires":"2026-12-01T18:00:00Z"}]
            """));
        var inbox = await FriendClips.InboxAsync();

        Assert.Equal("GET /api/inbox", service.Requests.Single().Method + " " + service.Requests.Single().Path);
        var clip = Assert.Single(inbox);
        Assert.Equal(("Ace", "Sam", 12.5), (clip.Title, clip.From.Name, clip.Duration));
        Assert.Equal(service.Address + "/u/42", clip.From.ProfileUrl);
    }

    [Fact]
    public async Task A_shared_clip_gets_a_link_and_unsharing_deletes_it_with_its_key()
    {
        var file = Path.Combine(Directory.CreateTempSubdirectory("pov-share").FullName, "Ace.mp4");
        // Checking for a request body over 300,000 bytes shows the file itself was uploaded.
        File.WriteAllBytes(file, new byte[300_000]);
        var expires = DateTime.UtcNow.AddHours(8).ToString("o");
        // The upload (POST) gets a link and a delete key. Every other request gets 204.
        using var service = new Service(r => r.Method == "POST"
            ? (200, $$"""{"url":"https://clipshare.example/abc123","expires":"{{expires}}","deleteKey":"k-9"}""")
            : (204, ""));

        var fractions = new List<double>();
        // SyncProgress records fractions as reported, and the last one must be 1.
        var link = await ShareClient.UploadAsync(file, "Ace", "Valorant", 12, ["42"], true,
            new SyncProgress(fractions.Add));

        Assert.Equal("https://clipshare.example/abc123", link.Url);
        var upload = Encoding.UTF8.GetString(service.Requests[0].Body);
        Assert.Equal("/api/clips", service.Requests[0].Path);
        Assert.Contains("name=title", upload);
        Assert.Contains("Valorant", upload);
        Assert.True(service.Requests[0].Body.Length > 300_000);
        Assert.Equal(1, fractions.Last());
        Assert.True(ShareClient.IsShared(file));
        Assert.Equal(link, ShareClient.Existing(file));
        // Existing given this second argument finds nothing, even though the file has a link.
        Assert.Null(ShareClient.Existing(file, "some-discord-server"));

        // Renamed, the link follows the file.
        var moved = file + ".moved.mp4";
        // After Renamed, the stored link must be found under the new path.
        ShareClient.Renamed(file, moved);
        Assert.Equal("abc123", ShareClient.LatestLink(moved)!.Url.Split('/').Last());

        // Unsharing must send DELETE for the link's last segment with the key from the upload
        // answer, then forget the link.
        await ShareClient.UnshareAsync(moved);
        var delete = service.Requests[1];
        Assert.Equal(("DELETE", "/api/clips/abc123", "k-9"), (delete.Method, delete.Path, delete.Headers["X-Delete-Key"]));
        Assert.False(ShareClient.IsShared(moved));
        Assert.Null(ShareClient.LatestLink(moved));
    }

    [Fact]
    public async Task A_refused_share_says_the_services_reason()
    {
        var file = Path.Combine(Directory.CreateTempSubdirectory("pov-share").FullName, "Ace.mp4");
        File.WriteAllBytes(file, new byte[10]);
        // Every request gets 429. Its "error" text must become the exception message, and no link
        // is stored.
        using var service = new Service(_ => (429, """{"error":"Too many shares today"}"""));
        var error = await Assert.ThrowsAsync<HttpRequestException>(() =>
            ShareClient.UploadAsync(file, "Ace", "", 1, [], false));
        Assert.Equal("Too many shares today", error.Message);
        Assert.Null(ShareClient.LatestLink(file));
    }

    /// <summary>
    /// A JSON "error" is used when present. An empty or non-JSON body falls back to "The server
    /// answered &lt;status&gt;."
    /// </summary>
    [Theory]
    [InlineData(403, """{"error":"Only admins can ban."}""", "Only admins can ban.")]
    [InlineData(500, "", "The server answered 500.")]
    [InlineData(502, "<html>bad gateway</html>", "The server answered 502.")]
    public async Task An_admin_call_that_fails_says_the_servers_reason(int status, string body, string said)
    {
        using var service = new Service(_ => (status, body));
        var error = await Assert.ThrowsAsync<HttpRequestException>(() => AdminApi.BanAsync("42", "spam"));
        Assert.Equal(said, error.Message);
        var request = service.Requests.Single();
        Assert.Equal(("POST", "/api/admin/ban"), (request.Method, request.Path));
        Assert.Contains("\"reason\":\"spam\"", Encoding.UTF8.GetString(request.Body));
    }

    [Fact]
    public async Task The_admin_page_asks_once_reads_and_acts_as_the_signed_in_account()
    {
        // Signing in keeps the token with DPAPI, which only Windows has: the account is put in
        // place as Account.Set leaves it in memory.
        static void Set(string? token, PovUser? user)
        {
            typeof(Account).GetField("token", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.SetValue(null, token);
            typeof(Account).GetProperty(nameof(Account.User))!.SetValue(null, user);
        }
        // A random user id stands in for the signed-in account, and the finally block clears it.
        Set("tok-7", new PovUser(Guid.NewGuid().ToString()));
        try
        {
            // Check answers {} (an admin), reports returns one report, and anything else, such as
            // takedown, gets 403.
            using var service = new Service(r => r.Path switch
            {
                "/api/admin/check" => (200, "{}"),
                "/api/admin/reports" => (200, """[{"report":"r1","clip":"c9","reason":"spam","details":"","created":"","exists":true,"owner":"5","title":"Ace","page":""}]"""),
                _ => (403, """{"error":"Only owners can take clips down."}"""),
            });
            Assert.True(await AdminApi.IsAdminAsync());
            // The request list below holds just one check, so this call must not reach the
            // service.
            Assert.True(await AdminApi.IsAdminAsync());   // answered from the first check
            var report = Assert.Single(await AdminApi.ReportsAsync());
            var refused = await Assert.ThrowsAsync<HttpRequestException>(() => AdminApi.TakeDownAsync(report.Clip));

            Assert.Equal("Only owners can take clips down.", refused.Message);
            Assert.Equal(["GET /api/admin/check", "GET /api/admin/reports", "POST /api/admin/takedown"], service.Requests.Select(r => r.Method + " " + r.Path));
            // Each call must send the token as a bearer credential.
            Assert.All(service.Requests, r => Assert.Equal("Bearer tok-7", r.Headers["Authorization"]));
            // The takedown body carries the report's clip id.
            Assert.Equal("""{"id":"c9"}""", Encoding.UTF8.GetString(service.Requests[2].Body));
        }
        finally { Set(null, null); }
    }

    [Theory]
    [InlineData(-1, false)]
    [InlineData(1, true)]
    public async Task A_banner_shows_until_it_expires(int hours, bool shown)
    {
        // With -1 the banner has already expired and Current stays null. The id differs per case,
        // "b-1" or "b1".
        var expires = DateTime.UtcNow.AddHours(hours).ToString("o");
        using var service = new Service(_ => (200,
            $$"""{"id":"b{{hours}}","text":"Maintenance tonight","level":"critical","expires":"{{expires}}"}"""));
        await Banner.CheckAsync();
        Assert.Equal("/api/banner", service.Requests.Single().Path);
        Assert.Equal(shown ? "Maintenance tonight" : null, Banner.Current?.Text);
        if (shown) Assert.True(Banner.Current!.Critical);
    }

    [Theory]
    [InlineData(200, true)]
    [InlineData(401, false)]
    public async Task The_phone_remote_asks_for_a_link_with_the_chosen_lifetime(int status, bool running)
    {
        // A 401 on the link request must leave the remote stopped, with the localized sign-in
        // prompt in place of a URL.
        using var service = new Service(r => r.Path == "/api/remote/link"
            ? (status, """{"url":"https://clips.example/r/xyz"}""") : (404, ""));
        // With Forever chosen, the request must ask for a new link ("reset":true) with lifetime
        // "forever", even when refused.
        PhoneRemote.Lifetime = PhoneRemote.Forever;
        try
        {
            var started = await PhoneRemote.Start();
            Assert.Equal(running, started.Running);
            Assert.Equal(running ? "https://clips.example/r/xyz" : Loc.T("phoneremote.sign.in.to.pov.first.settings"), started.Url);
            // A lasting link is a new one.
            var asked = Encoding.UTF8.GetString(service.Requests.First(r => r.Path == "/api/remote/link").Body);
            Assert.Contains("\"reset\":true", asked);
            Assert.Contains("\"lifetime\":\"forever\"", asked);
        }
        finally { PhoneRemote.Apply(false); PhoneRemote.Lifetime = PhoneRemote.Session; }
    }

    /// <summary>
    /// Unlike Progress&lt;T&gt;, which posts its callbacks to a captured context or the thread
    /// pool, this reports on the caller's thread. That way fractions is complete when UploadAsync
    /// returns.
    /// </summary>
    sealed class SyncProgress(Action<double> report) : IProgress<double>
    {
        /// <summary>
        /// The lock serializes calls into the non-thread-safe list.
        /// </summary>
        public void Report(double value) { lock (this) report(value); }
    }
}
