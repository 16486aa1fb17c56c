using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace POV;

// The client half of the backend's admin console. The backend decides who the admins are; here
// we only ask it, and show the buttons to the ones it agrees with. Every call rides the caller's
// own bearer token, so there is no second list of admins baked into the Studio to drift out of
// date with the server's.
public static class AdminApi
{
    /// <summary>
    /// Web defaults read the backend's camelCase property names case-insensitively into the
    /// records.
    /// </summary>
    static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    // Which account we last asked about, and what the answer was. The button only needs to know
    // on the first look-in after signing on, so later ones shouldn't cost a round trip.
    static string? checkedFor;
    static bool isAdmin;

    // Whether the signed-in account is one the backend considers an admin. A signed-out user, a
    // non-admin and a backend that could not be reached all end the same way: the button stays away.
    public static async Task<bool> IsAdminAsync()
    {
        var user = Account.User?.Id;
        // A signed-out check returns without touching the cached answer.
        if (!Account.SignedIn || user is null) return false;
        // The cache is keyed by account id, so signing in as someone else asks again. A
        // non-success answer is cached as false for that account until the account changes.
        if (checkedFor == user) return isAdmin;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, "/api/admin/check");
            Account.Authorize(request);
            using var response = await ShareClient.Http.SendAsync(request);
            // Any non-success status, whether refused, unauthorized or a server error, counts as
            // not an admin.
            isAdmin = response.IsSuccessStatusCode;
            checkedFor = user;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // This path leaves checkedFor untouched, so an unreachable backend is asked again on
            // the next look-in rather than remembered as a refusal.
            return false;
        }
        return isAdmin;
    }

    public static Task<AdminStats> StatsAsync() => GetAsync<AdminStats>("/api/admin/stats");
    public static Task<List<AdminReport>> ReportsAsync() => GetAsync<List<AdminReport>>("/api/admin/reports");
    public static Task<List<AdminBug>> BugsAsync() => GetAsync<List<AdminBug>>("/api/admin/bugs");
    public static Task<AdminBugDetail> BugAsync(string id) =>
        GetAsync<AdminBugDetail>($"/api/admin/bugs/{Uri.EscapeDataString(id)}");
    public static Task DeleteBugAsync(string id) =>
        SendAsync(HttpMethod.Delete, $"/api/admin/bugs/{Uri.EscapeDataString(id)}");
    public static Task<List<AdminClip>> ClipsAsync() => GetAsync<List<AdminClip>>("/api/admin/clips");
    public static Task<List<AdminBan>> BansAsync() => GetAsync<List<AdminBan>>("/api/admin/bans");

    public static Task<List<AdminUser>> UsersAsync() => GetAsync<List<AdminUser>>("/api/admin/users");

    public static Task DismissAsync(string report) =>
        SendAsync(HttpMethod.Delete, $"/api/admin/reports/{Uri.EscapeDataString(report)}");

    public static Task TakeDownAsync(string id) =>
        SendAsync(HttpMethod.Post, "/api/admin/takedown", new { id });

    public static Task BanAsync(string user, string reason) =>
        SendAsync(HttpMethod.Post, "/api/admin/ban", new { user, reason });

    public static Task UnbanAsync(string user) =>
        SendAsync(HttpMethod.Post, "/api/admin/unban", new { user });

    public static Task<BannerInfo> BannerAsync() => GetAsync<BannerInfo>("/api/admin/banner");

    public static Task SetBannerAsync(string text, string level, bool update, string below, string expires) =>
        SendAsync(HttpMethod.Post, "/api/admin/banner", new
        {
            text, level, update, below, expires,
        });

    public static Task ClearBannerAsync() => SendAsync(HttpMethod.Delete, "/api/admin/banner");

    public static Task<List<AdminTheme>> ThemesAsync() => GetAsync<List<AdminTheme>>("/api/admin/themes");

    public static Task SaveThemeAsync(string id, string name, string color) =>
        SendAsync(HttpMethod.Post, "/api/admin/themes", new { id, name, color });

    public static Task DeleteThemeAsync(string id) => SendAsync(HttpMethod.Delete, $"/api/admin/themes/{id}");

    public static Task AddCodeAsync(string theme, string code, string expires, int maxUses) =>
        SendAsync(HttpMethod.Post, $"/api/admin/themes/{theme}/codes", new
        {
            code, expires, maxUses,
        });

    public static Task<List<AdminStream>> LiveAsync() => GetAsync<List<AdminStream>>("/api/admin/live");

    public static Task<List<AdminBan>> LiveBansAsync() => GetAsync<List<AdminBan>>("/api/admin/live/bans");

    public static Task LiveBanAsync(string user, string reason) =>
        SendAsync(HttpMethod.Post, "/api/admin/live/ban", new { user, reason });

    public static Task LiveUnbanAsync(string user) =>
        SendAsync(HttpMethod.Post, "/api/admin/live/unban", new { user });

    public static Task<AdminTesters> TestersAsync() => GetAsync<AdminTesters>("/api/admin/testers");

    public static Task AddTesterAsync(string user) =>
        SendAsync(HttpMethod.Post, "/api/admin/testers", new { user });

    public static Task RemoveTesterAsync(string user) =>
        SendAsync(HttpMethod.Delete, $"/api/admin/testers/{user}");

    public static Task ReleaseTesterBuildAsync(string version) =>
        SendAsync(HttpMethod.Post, "/api/admin/builds/release", new { version });

    public static Task WithdrawTesterBuildAsync() => SendAsync(HttpMethod.Delete, "/api/admin/builds/testers");

    public static Task ClearLiveKeysAsync() => SendAsync(HttpMethod.Delete, "/api/admin/live/keys");

    public static Task DeleteCodeAsync(string code) =>
        SendAsync(HttpMethod.Delete, $"/api/admin/codes/{Uri.EscapeDataString(code)}");

    public static async Task SetThemeImageAsync(string theme, string file)
    {
        // Only a .png extension, in any letter case, is labelled PNG. Every other file, including
        // one with no extension, is sent as JPEG.
        var type = Path.GetExtension(file).ToLowerInvariant() == ".png" ? "image/png" : "image/jpeg";
        var content = new ByteArrayContent(await File.ReadAllBytesAsync(file));
        content.Headers.ContentType = new MediaTypeHeaderValue(type);
        await SendAsync(new HttpRequestMessage(HttpMethod.Put, $"/api/admin/themes/{theme}/image")
        {
            Content = content,
        });
    }

    private static async Task<T> GetAsync<T>(string path)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, path);
        Account.Authorize(request);
        using var response = await ShareClient.Http.SendAsync(request);
        // Unlike SendAsync, reads report only the status and never the server's reason.
        response.EnsureSuccessStatusCode();
        // A literal JSON null body comes back as null despite the non-nullable T.
        return (await response.Content.ReadFromJsonAsync<T>(JsonOptions))!;
    }

    private static async Task SendAsync(HttpMethod method, string path, object? body = null)
    {
        var request = new HttpRequestMessage(method, path)
        {
            Content = body is null ? null : JsonContent.Create(body),
        };
        await SendAsync(request);
    }

    // Surfaces the server's own reason when it sent one, so the console can say so instead of
    // quietly doing nothing.
    private static async Task SendAsync(HttpRequestMessage request)
    {
        // This method owns the request and disposes it, along with its content, once sent. Callers
        // hand it a fresh request each time.
        using var _ = request;
        Account.Authorize(request);
        using var response = await ShareClient.Http.SendAsync(request);
        if (response.IsSuccessStatusCode) return;
        string? reason = null;
        // An empty or non-JSON error body throws here and is ignored, so the status-code message
        // below is used instead.
        try { reason = (await response.Content.ReadFromJsonAsync<ErrorBody>(JsonOptions))?.Error; }
        catch (Exception ex) when (ex is JsonException or NotSupportedException) { }
        // With no usable reason, a 403 reads "The server answered 403."
        throw new HttpRequestException(reason ?? $"The server answered {(int)response.StatusCode}.");
    }

    private record ErrorBody(string? Error);
}
