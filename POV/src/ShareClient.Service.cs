using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace POV;

// The calls that carry the signed-in account: uploading, unsharing, the bot's servers.
public static partial class ShareClient
{
    // What the upload answers.
    sealed record Uploaded(string Url, DateTime Expires, string? DeleteKey);

    // --- Talking to the service ---------------------------------------------------------------

    /// <summary>
    /// Uploads a file and keeps its link. server is a Discord server id for the bot to post it
    /// in, or "" for a plain link; tags are the ids of the people tagged in it.
    /// </summary>
    public static async Task<ShareLink> UploadAsync(string path, string title, string game, double seconds,
        IEnumerable<string> tags, bool onProfile, IProgress<double>? progress = null,
        CancellationToken cancel = default, string server = "")
    {
        if (TooBigToShare(path) is { } tooBig) throw new InvalidOperationException(tooBig);
        await using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete,
            1 << 16, useAsync: true);
        var video = new ProgressContent(file, progress);
        video.Headers.ContentType = new MediaTypeHeaderValue(
            Path.GetExtension(path).Equals(".gif", StringComparison.OrdinalIgnoreCase) ? "image/gif" : "video/mp4");
        using var form = new MultipartFormDataContent
        {
            { video, "file", Path.GetFileName(path) },
            { new StringContent(title), "title" },
            { new StringContent(game), "game" },
            { new StringContent(seconds.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)), "seconds" },
            { new StringContent(onProfile ? "true" : "false"), "on_profile" },
            { new StringContent(string.Join(",", tags)), "tags" },
        };
        if (server.Length > 0) form.Add(new StringContent(server), "server");
        using var request = new HttpRequestMessage(HttpMethod.Post, "/api/clips") { Content = form };
        Account.Authorize(request);
        using var response = await Http.SendAsync(request, cancel);
        if (!response.IsSuccessStatusCode) throw new HttpRequestException(await ReasonAsync(response, cancel));
        var answer = await response.Content.ReadFromJsonAsync<Uploaded>(JsonOptions, cancel);
        if (answer?.Url is not { Length: > 0 })
            throw new HttpRequestException(Loc.T("share.the.server.didn.t.send.a.link"));
        progress?.Report(1);
        var link = new Made(path, answer.Url, answer.Expires.ToUniversalTime(), answer.DeleteKey ?? "",
            Account.User?.Id ?? "", server);
        lock (gate) { Links().Add(link); Save(); }
        return Link(link);
    }

    /// <summary>Deletes the clip's live links from the service, and forgets them here.</summary>
    public static async Task UnshareAsync(string path)
    {
        List<Made> live;
        lock (gate) live = Links().Where(m => Same(m.Path, path) && m.DeleteKey.Length > 0).ToList();
        foreach (var m in live)
        {
            using var request = new HttpRequestMessage(HttpMethod.Delete, "/api/clips/" + Uri.EscapeDataString(m.Url.Split('/').Last()));
            request.Headers.Add("X-Delete-Key", m.DeleteKey);
            Account.Authorize(request);
            using var response = await Http.SendAsync(request);
            // Already gone on the server is what was asked for.
            if (!response.IsSuccessStatusCode && response.StatusCode is not (HttpStatusCode.NotFound or HttpStatusCode.Gone))
                throw new HttpRequestException(await ReasonAsync(response, default));
            lock (gate) { Links().Remove(m); Save(); }
        }
    }

    /// <summary>The Discord servers the bot is in that the signed-in account can post to.</summary>
    public static async Task<List<DiscordServer>> DiscordServersAsync()
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, "/api/discord/servers");
        Account.Authorize(request);
        using var response = await Http.SendAsync(request);
        if (response.StatusCode == HttpStatusCode.Unauthorized)
            throw new HttpRequestException(Loc.T("share.sign.in.with.discord.first"));
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<List<DiscordServer>>(JsonOptions) ?? [];
    }

    // The service's own words for a refusal ({"error": "..."}), else the status.
    static async Task<string> ReasonAsync(HttpResponseMessage response, CancellationToken cancel)
    {
        try
        {
            if (await response.Content.ReadFromJsonAsync<Refusal>(JsonOptions, cancel) is { Error.Length: > 0 } r)
                return r.Error;
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException) { }
        return Loc.F("share.the.server.answered.0", (int)response.StatusCode);
    }

    sealed record Refusal(string? Error);

    /// <summary>A file body that reports how much of it has gone, 0..1.</summary>
    sealed class ProgressContent(Stream file, IProgress<double>? progress) : HttpContent
    {
        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context)
        {
            var buffer = new byte[1 << 16];
            long sent = 0, total = file.Length;
            for (int n; (n = await file.ReadAsync(buffer)) > 0;)
            {
                await stream.WriteAsync(buffer.AsMemory(0, n));
                sent += n;
                if (total > 0) progress?.Report((double)sent / total);
            }
        }

        protected override bool TryComputeLength(out long length)
        {
            length = file.Length;
            return true;
        }
    }
}
