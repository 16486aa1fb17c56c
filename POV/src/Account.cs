/*
 * Signs the user in through the browser, keeps the resulting bearer token in memory and on disk,
 * and attaches it to the app's own HTTP and WebSocket requests. The second class downloads
 * optional native addon zips, checks each against a published SHA-256, unpacks it into a versioned
 * folder, and points native library loading at that folder. Account keeps its state in the static
 * token and User, and every change goes through Set, which persists it and raises Changed. Load
 * should run before SignedIn or Authorize is relied on. EnsureAsync must finish before addon
 * libraries are loaded.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace POV;

/// The signed-in account. The sign-in completes in the browser, and this app
/// polls the server until the browser comes back with a token. The token is
/// DPAPI-encrypted for this Windows user.
public static class Account
{
    /// <summary>
    /// The file holds the token only as a DPAPI blob in Base64, next to the user record in plain
    /// JSON.
    /// </summary>
    private static readonly string FilePath = Path.Combine(Settings.AppDataDir, "account.json");
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Kept in clear text in memory only; SignedIn needs both this and User, so a user without a
    /// token counts as signed out.
    /// </summary>
    private static string? token;

    /// The signed-in account, or null.
    public static PovUser? User { get; private set; }
    public static bool SignedIn => User != null && token != null;

    /// <summary>
    /// Raised by Set after every sign-in, sign-out and refresh, even when writing the file failed;
    /// Load does not raise it.
    /// </summary>
    public static event Action? Changed;

    /// <summary>
    /// Restores the saved session at startup; a missing or incomplete file leaves the account
    /// signed out.
    /// </summary>
    public static void Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return;
            var saved = JsonSerializer.Deserialize<Saved>(File.ReadAllText(FilePath), JsonOptions);
            if (saved?.Token == null || saved.User == null) return;
            // CurrentUser scope means only the same Windows user can decrypt the blob; a blob from
            // another user or machine throws CryptographicException and lands in the catch.
            token = Encoding.UTF8.GetString(ProtectedData.Unprotect(
                Convert.FromBase64String(saved.Token), null, DataProtectionScope.CurrentUser));
            User = saved.User;
        }
        catch (Exception ex) when (ex is IOException or JsonException or FormatException
                                          or CryptographicException or UnauthorizedAccessException)
        {
            // Both are cleared so that a failure after the token was decoded cannot leave a token
            // without a user.
            token = null;
            User = null;
        }
    }

    // Server sign-in: the browser is reached from /auth/start, this app polls
    // /auth/poll until the server has spent the handshake for a token.
    //
    // The code shown here is derived from the state we sent out, so it always
    // matches whatever session the browser is signing into.
    public static async Task<PovUser> SignInAsync(Action<string>? showCode = null, CancellationToken cancel = default)
    {
        // 32 characters from a 55-character alphabet, about 185 bits; the same value goes to
        // /auth/start and /auth/poll, which ties the browser session to this loop.
        var state = RandomId(32);
        // Shown before the browser opens, so the user can compare it with the code the sign-in
        // page displays.
        showCode?.Invoke(SignInCode(state));

        Process.Start(new ProcessStartInfo($"{ShareClient.Base}/auth/start?state={state}") { UseShellExecute = true });

        // Five minutes at one poll every two seconds allows at most about 150 polls.
        var deadline = DateTime.UtcNow.AddMinutes(5);
        while (DateTime.UtcNow < deadline)
        {
            // The wait comes before each poll, because the browser cannot have finished yet; a
            // caller's cancellation throws here and ends the sign-in.
            await Task.Delay(TimeSpan.FromSeconds(2), cancel);
            HttpResponseMessage poll;
            // Network errors and HttpClient timeouts are retried, but a TaskCanceledException
            // caused by the caller's own token propagates.
            try { poll = await ShareClient.Http.GetAsync($"/auth/poll?state={state}", cancel); }
            catch (HttpRequestException) { continue; }
            catch (TaskCanceledException) when (!cancel.IsCancellationRequested) { continue; }
            using (poll)
            {
                // 202 means keep waiting, 410 means the handshake is dead, and any other error
                // status is retried until the deadline.
                if (poll.StatusCode == HttpStatusCode.Accepted) continue; // not signed in yet
                if (poll.StatusCode == HttpStatusCode.Gone)
                    throw new HttpRequestException(Loc.T("account.the.sign.in.expired.try.again"));
                if (!poll.IsSuccessStatusCode) continue;

                var done = await poll.Content.ReadFromJsonAsync<PollResult>(JsonOptions, cancel);
                // A success without both token and user is treated as a failure and is not
                // retried.
                if (done?.Token == null || done.User == null)
                    throw new HttpRequestException(Loc.T("account.the.server.didn.t.return.an"));
                Set(done.Token, done.User);
                return done.User;
            }
        }
        throw new TimeoutException(Loc.T("account.sign.in.timed.out.try.again"));
    }

    /// <summary>
    /// The server is told first on a best-effort basis; network errors and timeouts are ignored.
    /// </summary>
    public static async Task SignOutAsync()
    {
        if (token != null)
        {
            try
            {
                using var request = Authorized(HttpMethod.Post, "/api/signout");
                (await ShareClient.Http.SendAsync(request)).Dispose();
            }
            catch (HttpRequestException) { }
            catch (TaskCanceledException) { }
        }
        // The local sign-out always happens, even if the server never heard about it.
        Set(null, null);
    }

    /// Re-reads the account from its token; signs out if the token is no good.
    public static async Task RefreshAsync()
    {
        // Without a session there is nothing to verify, so no request is sent.
        if (!SignedIn) return;
        try
        {
            var request = Authorized(HttpMethod.Get, "/api/me");
            using var response = await ShareClient.Http.SendAsync(request);
            // Only a 401 ends the session; any other error status throws from
            // EnsureSuccessStatusCode and is swallowed, so the current session is kept.
            if (response.StatusCode == HttpStatusCode.Unauthorized) { Set(null, null); return; }
            response.EnsureSuccessStatusCode();
            var user = await response.Content.ReadFromJsonAsync<PovUser>(JsonOptions);
            // The token stays the same; only the user record is replaced and saved again.
            if (user != null) Set(token!, user);
        }
        catch (HttpRequestException) { }
    }

    /// Searches viewers to tag; the server returns the closest matches first.
    public static async Task<List<PovUser>> SearchAsync(string query, CancellationToken cancel = default)
    {
        // The query is URL-escaped; when signed out no Authorization header is added and the
        // server's 401 becomes the message below.
        using var request = Authorized(HttpMethod.Get, "/api/users?q=" + Uri.EscapeDataString(query));
        using var response = await ShareClient.Http.SendAsync(request, cancel);
        if (response.StatusCode == HttpStatusCode.Unauthorized)
            throw new HttpRequestException(Loc.T("account.sign.in.with.discord.to.tag"));
        response.EnsureSuccessStatusCode();
        // A JSON null body becomes an empty list.
        return await response.Content.ReadFromJsonAsync<List<PovUser>>(JsonOptions, cancel) ?? [];
    }

    /// <summary>
    /// Raw token for callers inside this assembly; null when signed out.
    /// </summary>
    internal static string? SessionToken => token;

    /// Adds the account to a request the app makes about itself, so the server
    /// knows who it is.
    public static void Authorize(HttpRequestMessage request)
    {
        // When signed out the request is left without authorization instead of failing.
        if (token != null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
    }

    public static void Authorize(ClientWebSocketOptions options)
    {
        // WebSocket options take raw header text, so the Bearer prefix is written by hand.
        if (token != null) options.SetRequestHeader("Authorization", "Bearer " + token);
    }

    private static HttpRequestMessage Authorized(HttpMethod method, string path)
    {
        var request = new HttpRequestMessage(method, path);
        Authorize(request);
        return request;
    }

    /// <summary>
    /// Memory is updated before the file, so a failed write still leaves the in-memory session
    /// correct for this run.
    /// </summary>
    private static void Set(string? newToken, PovUser? user)
    {
        token = newToken;
        User = user;
        try
        {
            // A null token or user deletes the saved file; File.Delete does not throw when the
            // file is already gone.
            if (newToken == null || user == null) { File.Delete(FilePath); }
            else
            {
                Directory.CreateDirectory(Settings.AppDataDir);
                var blob = Convert.ToBase64String(ProtectedData.Protect(
                    Encoding.UTF8.GetBytes(newToken), null, DataProtectionScope.CurrentUser));
                SafeFile.WriteAllText(FilePath, JsonSerializer.Serialize(new Saved(blob, user), JsonOptions));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException) { }
        // Raised after the catch, so listeners hear about the change even when saving failed.
        Changed?.Invoke();
    }

    /// A short code derived from the state both ends share. The user reads it off
    /// both screens.
    private static string SignInCode(string state)
    {
        // Only the first four hash bytes are used; with 32 symbols, 256 % 32 == 0, so each symbol
        // is equally likely. For example, a byte of 200 gives 200 % 32 = 8, which is 'J'.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(state));
        const string alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        return new string(hash.Take(4).Select(b => alphabet[b % alphabet.Length]).ToArray());
    }

    private static string RandomId(int length)
    {
        const string alphabet = "abcdefghjkmnpqrstuvwxyzABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        // Each character is drawn on its own from a cryptographic RNG, without modulo bias.
        return string.Create(length, 0, (chars, _) =>
        {
            for (var i = 0; i < chars.Length; i++)
                chars[i] = alphabet[RandomNumberGenerator.GetInt32(alphabet.Length)];
        });
    }

    private sealed record Saved(string Token, PovUser User);
    private sealed record PollResult(string Token, PovUser User);
}

/// Optional native tools downloaded only when their feature is used.
/// Each addon lives under %LocalAppData%\POV\addons\<name>\<version>, which
/// survives POV updates; older versions of an addon are removed after its
/// replacement is ready. Zip integrity is checked against <zip>.sha256.
public static class Addons
{
    /// <summary>
    /// Under local app data, outside the install directory, so app updates leave downloaded addons
    /// alone.
    /// </summary>
    private static readonly string Root = Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.LocalApplicationData), "POV", "addons");
    /// <summary>
    /// Serializes EnsureAsync, so two callers never download or extract at the same time.
    /// </summary>
    private static readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// 0 until the DLL import resolvers are registered, then 1.
    /// </summary>
    private static int resolversSet;

    /// <summary>
    /// Files are paths relative to the addon folder. The first entry is the main library; the later
    /// .dll entries are preloaded by the resolver.
    /// </summary>
    public sealed record Addon(string Name, string Zip, string[] Files);

    public static readonly Addon Voice = new(
        "voice", "addon-voice-vosk-0.3.38.zip",
        ["libvosk.dll", "libstdc++-6.dll", "libgcc_s_seh-1.dll", "libwinpthread-1.dll"]);
    public static readonly Addon Gunshot = new(
        "gunshot", "addon-gunshot-ort-1.30.0.zip",
        ["onnxruntime.dll", "onnxruntime_providers_shared.dll", "Models\\yamnet.onnx"]);
    public static readonly Addon Live = new(
        "live", "addon-live-ffmpeg-2026-10-29-31ba826.zip", ["ffmpeg-live.exe"]);

    /// The directory an addon currently resolves from. A complete app publish can
    /// contain its native files.
    public static string Folder(Addon addon)
        => addon.Files.All(f => File.Exists(Path.Combine(AppContext.BaseDirectory, f)))
            ? AppContext.BaseDirectory
            : Path.Combine(Root, addon.Name, Version(addon));

    /// <summary>
    /// When the app directory already holds every file, Folder returns it and this is trivially
    /// true.
    /// </summary>
    public static bool Installed(Addon addon)
        => addon.Files.All(f => File.Exists(Path.Combine(Folder(addon), f)));

    /// <summary>
    /// The folder is named after the zip file minus its extension, so each new zip name installs
    /// side by side with the old folder.
    /// </summary>
    private static string Version(Addon addon)
        => Path.GetFileNameWithoutExtension(addon.Zip);

    /// <summary>
    /// Downloads and installs the addon if needed, then registers the resolvers; the registration
    /// runs even when nothing was downloaded.
    /// </summary>
    public static async Task EnsureAsync(Addon addon, Action<string> log)
    {
        await gate.WaitAsync();
        try
        {
            if (!Installed(addon))
            {
                var folder = Path.Combine(Root, addon.Name, Version(addon));
                log($"addons: downloading {addon.Zip}");
                // A GUID suffix keeps parallel or leftover temp files from clashing.
                var zip = Path.Combine(Path.GetTempPath(), $"{addon.Zip}-{Guid.NewGuid():N}");
                try
                {
                    // ResponseHeadersRead streams the body straight to disk instead of buffering
                    // the whole zip in memory.
                    using (var response = await ShareClient.Http.GetAsync("/updates/" + addon.Zip,
                               HttpCompletionOption.ResponseHeadersRead))
                    {
                        response.EnsureSuccessStatusCode();
                        await using var body = await response.Content.ReadAsStreamAsync();
                        await using var file = File.Create(zip);
                        await body.CopyToAsync(file);
                    }
                    // Both sides are trimmed, lowercase hex, so a trailing newline or uppercase
                    // digits in the .sha256 file still match.
                    var expected = (await ShareClient.Http.GetStringAsync("/updates/" + addon.Zip + ".sha256"))
                        .Trim().ToLowerInvariant();
                    byte[] hash;
                    await using (var file = File.OpenRead(zip))
                        hash = await SHA256.HashDataAsync(file);
                    var actual = Convert.ToHexString(hash).ToLowerInvariant();
                    // A mismatch throws before anything is extracted; the finally still deletes
                    // the temp zip.
                    if (actual != expected) throw new InvalidDataException(Loc.T("addons.the.download.was.damaged.try.again"));

                    // Extracting into a sibling .part folder and moving it into place means the
                    // final folder is never seen half-extracted; a .part left by an earlier
                    // failure is wiped first.
                    var partial = folder + ".part";
                    if (Directory.Exists(partial)) Directory.Delete(partial, true);
                    System.IO.Compression.ZipFile.ExtractToDirectory(zip, partial);
                    // An existing target folder can only be incomplete, since Installed was false,
                    // so it is replaced.
                    if (Directory.Exists(folder)) Directory.Delete(folder, true);
                    Directory.Move(partial, folder);
                    // Other versions are removed only after the new one is in place; folders still
                    // in use fail to delete and are left for a later install.
                    foreach (var old in Directory.GetDirectories(Path.Combine(Root, addon.Name))
                                 .Where(d => !d.Equals(folder, StringComparison.OrdinalIgnoreCase)))
                    {
                        try { Directory.Delete(old, true); }
                        catch (IOException) { } catch (UnauthorizedAccessException) { }
                    }
                    log($"addons: installed {addon.Name} at {folder}");
                }
                finally { try { File.Delete(zip); } catch (IOException) { } }
            }

            // Runs on every call; the Interlocked flag makes the actual registration happen once.
            UseNativeLibraries();
        }
        finally { gate.Release(); }
    }

    private static void UseNativeLibraries()
    {
        // Exchange sets the flag and returns the old value in one step, so concurrent callers
        // cannot both register.
        if (Interlocked.Exchange(ref resolversSet, 1) == 1) return;
        // Both resolvers are registered together, whichever addon was ensured; Live is an
        // executable and needs none.
        Register(typeof(Vosk.Model).Assembly, Voice);
        Register(typeof(Microsoft.ML.OnnxRuntime.InferenceSession).Assembly, Gunshot);
    }

    private static void Register(System.Reflection.Assembly assembly, Addon addon)
    {
        try
        {
            // Folder is evaluated inside the callback, at load time, so a resolver registered
            // before installation still finds files installed later.
            System.Runtime.InteropServices.NativeLibrary.SetDllImportResolver(assembly, (name, _, _) =>
            {
                var folder = Folder(addon);
                // P/Invoke names may come without an extension; both "libvosk" and "libvosk.dll"
                // map to the same file.
                var wanted = name.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)
                    ? name : name + ".dll";
                var path = Path.Combine(folder, wanted);
                // Returning 0 hands the lookup back to the runtime's default probing.
                if (!File.Exists(path)) return 0;
                // Ordered DLLs are loaded first, making colliding runtime names
                // deterministic; the wanted file still resolves by absolute path.
                foreach (var dependency in addon.Files.Skip(1).Reverse()
                             .Where(f => f.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)))
                    System.Runtime.InteropServices.NativeLibrary.TryLoad(Path.Combine(folder, dependency), out _);
                // The main library is loaded by its full path. For Voice, libwinpthread,
                // libgcc_s_seh and libstdc++ load first, in that order. For Gunshot, only
                // onnxruntime_providers_shared.dll loads first, because the .onnx model is
                // filtered out.
                return System.Runtime.InteropServices.NativeLibrary.TryLoad(path, out var handle)
                    ? handle : 0;
            });
        }
        catch (InvalidOperationException) { /* a resolver was already registered */ }
    }
}
