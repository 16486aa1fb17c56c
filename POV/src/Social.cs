using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;

namespace POV;

/// <summary>
/// Client side of the social API: comments on shared clips, the notification bell, and which
/// of your shared clips show on your profile.
/// </summary>
public static class Social
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive matching, so the server's JSON fills
    /// the records and on_profile is sent as written.
    /// </summary>
    static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>The latest notifications for the signed in account.</summary>
    public static IReadOnlyList<Notification> Notifications { get; private set; } = [];

    /// <summary>How many of those are new.</summary>
    public static int Unread { get; private set; }

    /// <summary>Fires when a poll brings fresh notifications, with just the new ones.</summary>
    public static event Action<IReadOnlyList<Notification>>? NotificationsChanged;

    static System.Threading.Timer? poller;
    /// <summary>
    /// Null means no poll has landed since signing in, so the next one is silent. After any
    /// successful poll it is non-null, even when the list came back empty.
    /// </summary>
    static string? newestSeen;

    /// <summary>Returns the id of a share link for a file, or null if it has never been shared from here.</summary>
    public static string? ClipIdOf(string path) =>
        ShareClient.LatestLink(path) is { } link ? link.Url.Split('/').Last() : null;

    /// <summary>Everything said under a share.</summary>
    public static async Task<List<Comment>> CommentsAsync(string clipId, CancellationToken cancel = default)
    {
        using HttpResponseMessage r = await ShareClient.Http.GetAsync($"/api/clips/{clipId}/comments", cancel);
        r.EnsureSuccessStatusCode();
        // A null body reads as no comments rather than an error.
        return await r.Content.ReadFromJsonAsync<List<Comment>>(JsonOptions, cancel) ?? [];
    }

    /// <summary>Posts a comment as the signed in user.</summary>
    public static async Task<Comment> PostCommentAsync(string clipId, string text)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, $"/api/clips/{clipId}/comments")
        {
            Content = JsonContent.Create(new { text })
        };
        Account.Authorize(request);
        using HttpResponseMessage r = await ShareClient.Http.SendAsync(request);
        // Expired links and signed-out posts get readable localized messages. Any other failure
        // throws from EnsureSuccessStatusCode.
        if (r.StatusCode == HttpStatusCode.Gone)
            throw new HttpRequestException(Loc.T("social.this.clip.s.link.has.expired"));
        if (r.StatusCode == HttpStatusCode.Unauthorized)
            throw new HttpRequestException(Loc.T("social.sign.in.with.discord.to.comment"));
        r.EnsureSuccessStatusCode();
        return await r.Content.ReadFromJsonAsync<Comment>(JsonOptions);
    }

    /// <summary>Deletes one of your own comments.</summary>
    public static async Task DeleteCommentAsync(string clipId, string commentId)
    {
        using var request = new HttpRequestMessage(HttpMethod.Delete, $"/api/clips/{clipId}/comments/{commentId}");
        Account.Authorize(request);
        using HttpResponseMessage response = await ShareClient.Http.SendAsync(request);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Starts checking for notifications after five seconds and then every two minutes.
    /// </summary>
    public static void StartPolling()
    {
        // A second call is a no-op, so there is only ever one timer.
        if (poller is not null) return;
        // The timer fires on a thread pool thread, so NotificationsChanged handlers run off the UI
        // thread when polled. The task is discarded, and RefreshAsync catches its own HTTP,
        // timeout and JSON failures.
        poller = new System.Threading.Timer(_ => _ = RefreshAsync(),
            null, TimeSpan.FromSeconds(5), TimeSpan.FromMinutes(2));
    }

    /// <summary>
    /// Fetches the latest notifications and works out which arrived since the last look.
    /// When signed out, the bell is emptied instead.
    /// </summary>
    public static async Task RefreshAsync()
    {
        if (!Account.SignedIn)
        {
            // Only the first signed-out poll clears and fires. Later ones see an empty bell and do
            // nothing.
            if (Notifications.Count > 0 || Unread > 0)
            {
                Notifications = [];
                Unread = 0;
                newestSeen = null;
                NotificationsChanged?.Invoke([]);
            }
            return;
        }
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, "/api/notifications");
            Account.Authorize(request);
            using HttpResponseMessage response = await ShareClient.Http.SendAsync(request);
            // On a failed status, the previous list, count and newestSeen all stay as they were.
            if (!response.IsSuccessStatusCode) return;
            var result = await response.Content.ReadFromJsonAsync<NotificationList>(JsonOptions);
            if (result is null) return;

            // Everything above the place we last looked is new. The first pass after signing in
            // is not; it would otherwise announce every old notification by name.
            List<Notification> fresh = newestSeen is null ? []
                : result.Items.TakeWhile(n => n.Id != newestSeen).Where(n => n.Unread).ToList();
            newestSeen = result.Items.FirstOrDefault()?.Id ?? "";
            Notifications = result.Items;
            // The count comes from the server rather than from counting items, so it can exceed
            // the items sent.
            Unread = result.Unread;
            NotificationsChanged?.Invoke(fresh);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException) { }
    }

    /// <summary>Clears the bell.</summary>
    public static async Task ClearAsync()
    {
        // Local state is cleared first and stays cleared whatever the server answers. The next
        // poll shows whatever the server still holds.
        Notifications = [];
        Unread = 0;
        NotificationsChanged?.Invoke([]);
        if (!Account.SignedIn) return;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Delete, "/api/notifications");
            Account.Authorize(request);
            using HttpResponseMessage _ = await ShareClient.Http.SendAsync(request);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException) { }
    }

    /// <summary>
    /// Puts a shared clip on your profile for everyone, or off again. A refused or expired
    /// clip is left as it is.
    /// </summary>
    public static async Task SetOnProfileAsync(string clipId, bool shown)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, $"/api/clips/{clipId}/visibility")
        {
            Content = JsonContent.Create(new { on_profile = shown })
        };
        Account.Authorize(request);
        using HttpResponseMessage response = await ShareClient.Http.SendAsync(request);
        // Forbidden and Gone return quietly; any other failure status throws.
        if (response.StatusCode is HttpStatusCode.Forbidden or HttpStatusCode.Gone) return;
        response.EnsureSuccessStatusCode();
    }

    /// <summary>The id a file was shared under by the signed in account, if it was.</summary>
    public static string? MyClipIdOf(string path)
    {
        PovUser? me = Account.User;
        if (me is null) return null;
        ShareLink? link = ShareClient.LinkFor(path, me.Id);
        return link is null ? null : link.Url.Split('/').Last();
    }

    /// <summary>Marks everything as read, here and on the server.</summary>
    public static async Task MarkReadAsync()
    {
        // When already at zero, no request is sent.
        if (!Account.SignedIn || Unread == 0) return;
        Unread = 0;
        Notifications = [.. Notifications.Select(n => n with { Unread = false })];
        // An empty list tells listeners to redraw without announcing anything as new.
        NotificationsChanged?.Invoke([]);
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, "/api/notifications/read");
            Account.Authorize(request);
            using HttpResponseMessage _ = await ShareClient.Http.SendAsync(request);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException) { }
    }

    /// <summary>How long ago, the way the notification bell wants it.</summary>
    public static string Ago(DateTime when)
    {
        // A time of unspecified kind is treated as local. For example, 59 seconds gives "just
        // now", 90 minutes gives "1h ago" and 50 hours gives "2d ago". A time in the future also
        // gives "just now".
        var span = DateTime.UtcNow - when.ToUniversalTime();
        return span.TotalMinutes < 1 ? "just now"
            : span.TotalHours < 1 ? $"{(int)span.TotalMinutes}m ago"
            : span.TotalDays < 1 ? $"{(int)span.TotalHours}h ago"
            : $"{(int)span.TotalDays}d ago";
    }

    /// <summary>The notifications as the server sends them, with the unread count.</summary>
    sealed record NotificationList(int Unread, List<Notification> Items);
}
