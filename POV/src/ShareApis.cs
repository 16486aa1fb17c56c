/*
 * Publishes finished videos to four networks over a caller-supplied HttpClient. Each public method
 * runs that network's multi-step flow: it opens a session or container, uploads bytes or points at
 * an address, waits until the server has processed the video, then publishes and builds a link.
 * Every authorized call except TikTok's piece uploads goes through SendAsync, which attaches a
 * Bearer token from Tokens, retries once on 401 and turns failures into PostException. JsonAsync
 * reads each reply and disposes it. Base and PollEvery are shared static settings read on every
 * call, and without Tokens every authorized call throws PostException.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace POV;

/// <summary>Calls the social networks that have a real API: YouTube (Shorts),
/// X, Instagram and TikTok. Tokens are read fresh through
/// <see cref="Tokens"/>, so a rotated token is never posted with.</summary>
public static class ShareApis
{
    /// <summary>Returns the live account for a status key, or null when
    /// nobody is signed in. The <c>refresh</c> flag is true only when a
    /// first call came back unauthorized: the caller re-reads its
    /// accounts and may hand back a token that has just been renewed.</summary>
    public static Func<string, bool, Task<string?>>? Tokens { get; set; }

    /// <summary>The base addresses of the networks.</summary>
    public static Endpoints Base { get; set; } = new();

    /// <summary>
    /// Base addresses are joined to paths that begin with a slash by plain concatenation, so a
    /// replacement address should have no trailing slash.
    /// </summary>
    public sealed class Endpoints
    {
        public string YouTube { get; init; } = "https://www.googleapis.com";
        public string X { get; init; } = "https://api.x.com";
        public string Instagram { get; init; } = "https://graph.instagram.com";
        public string TikTok { get; init; } = "https://open.tiktokapis.com";
    }

    /// <summary>How long the pollers wait between status checks; five
    /// seconds unless set otherwise.</summary>
    public static TimeSpan PollEvery { get; set; } = TimeSpan.FromSeconds(5);

    /// <summary>What a network handed back for a published video. A refusal
    /// comes as a <see cref="PostException"/>; TooLong marks a clip the
    /// network found too long.</summary>
    public sealed record Posted(string Url, string Id);

    /// <summary>
    /// Thrown for refusals these methods report themselves. TooLong is true when SendAsync saw
    /// "duration" or "too long" in the reply body, or when X's processing details mention duration.
    /// </summary>
    public sealed class PostException(string message, bool tooLong = false) : Exception(message)
    {
        public bool TooLong { get; } = tooLong;
    }

    // Each request carries its own Bearer header, read fresh from Tokens,
    // so a token that rotates mid-call is still current.
    // A 401 is retried exactly once: the caller re-reads its accounts and
    // may hand back a token that has been renewed in the meantime.
    private static async Task<HttpResponseMessage> SendAsync(
        HttpClient http, string platform, Func<HttpRequestMessage> make,
        CancellationToken cancel)
    {
        // The loop runs at most twice. Attempt 0 asks Tokens for the current token, and attempt 1,
        // reached only after a 401, passes true so the caller may refresh.
        for (int attempt = 0; ; attempt++)
        {
            // A missing Tokens callback is treated the same as having no signed-in account.
            string? token = Tokens is null ? null : await Tokens(platform, attempt > 0);
            if (token is null)
                throw new PostException(Loc.T("shareapis.connect.your.account.first.settings.connected"));

            // make builds a new request for each attempt because an HttpRequestMessage cannot be
            // sent twice. The request is disposed when the iteration ends, but the response is
            // not.
            using var request = make();
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            var response = await http.SendAsync(request, cancel);
            // A second 401 is not retried; it falls through to the failure check below and is
            // thrown with status 401.
            if (response.StatusCode == HttpStatusCode.Unauthorized && attempt == 0)
            {
                response.Dispose();
                continue;
            }
            if (response.StatusCode == HttpStatusCode.TooManyRequests)
                throw new PostException(Loc.T("shareapis.too.many.posts.for.now.try"));
            // A 308 counts as success, so YouTube's reply to a non-final chunk reaches the caller
            // instead of throwing. Example: a 400 whose body mentions "Duration" throws with
            // TooLong true.
            if (!response.IsSuccessStatusCode && response.StatusCode != HttpStatusCode.PermanentRedirect)
            {
                string body = await response.Content.ReadAsStringAsync(cancel);
                bool tooLong = body.Contains("duration", StringComparison.OrdinalIgnoreCase)
                    || body.Contains("too long", StringComparison.OrdinalIgnoreCase);
                throw new PostException(
                    Loc.F("shareapis.the.post.didn.t.go.through", (int)response.StatusCode), tooLong);
            }
            // The caller owns the returned response and must dispose it, either directly or
            // through JsonAsync.
            return response;
        }
    }

    /// <summary>
    /// Reads the whole body, disposes the response and returns a cloned root, so the element can be
    /// used on its own. A body that is not JSON throws JsonException.
    /// </summary>
    private static async Task<JsonElement> JsonAsync(
        HttpResponseMessage r, CancellationToken cancel)
    {
        using (r)
            return JsonDocument.Parse(
                await r.Content.ReadAsStringAsync(cancel)).RootElement.Clone();
    }

    /// <summary>Uploads a public YouTube Short and returns its link.</summary>
    public static async Task<Posted> YouTubeAsync(
        HttpClient http, string file, string title, string description,
        IProgress<double>? progress, CancellationToken cancel)
    {
        // The size is read once, declared to YouTube and used to stop the chunk loop, so it must
        // match the bytes read later.
        long size = new FileInfo(file).Length;
        HttpResponseMessage init = await SendAsync(http, "youtube", () =>
        {
            // Titles are cut to their first 100 characters; the description is sent unchanged.
            var request = new HttpRequestMessage(HttpMethod.Post,
                Base.YouTube + "/upload/youtube/v3/videos?uploadType=resumable&part=snippet,status")
            {
                Content = JsonContent.Create(new
                {
                    snippet = new { title = title.Length > 100 ? title[..100] : title,
                        description, categoryId = "20" },
                    status = new { privacyStatus = "public", selfDeclaredMadeForKids = false }
                })
            };
            request.Headers.Add("X-Upload-Content-Type", "video/mp4");
            request.Headers.Add("X-Upload-Content-Length", size.ToString());
            return request;
        }, cancel);
        // The upload session address comes from the Location header of the start reply; without
        // it, no bytes are sent.
        Uri session = init.Headers.Location ?? throw new PostException("YouTube didn't start the upload.");
        init.Dispose();

        await using var stream = File.OpenRead(file);
        // One 8 MiB buffer is reused for every chunk. Example: a 20 MiB file goes up as 8, 8 and 4
        // MiB, and the first chunk carries Content-Range bytes 0-8388607/20971520.
        var buffer = new byte[8 * 1024 * 1024];
        for (long first = 0; ; )
        {
            // Reads up to the smaller of the buffer length and the bytes left. At end of file it
            // returns fewer bytes instead of throwing.
            int n = await stream.ReadAtLeastAsync(buffer,
                (int)Math.Min(buffer.Length, size - first), false, cancel);
            // first0 fixes this chunk's start, so every attempt the lambda builds, including a 401
            // retry, sends the same range.
            long first0 = first;
            HttpResponseMessage part = await SendAsync(http, "youtube", () =>
            {
                // The content wraps the shared buffer. This works because SendAsync finishes with
                // it before the next read overwrites the buffer.
                var request = new HttpRequestMessage(HttpMethod.Put, session)
                {
                    Content = new ByteArrayContent(buffer, 0, n)
                    {
                        Headers = { ContentRange = new ContentRangeHeaderValue(first0, first0 + n - 1, size) }
                    }
                };
                return request;
            }, cancel);
            first += n;
            progress?.Report((double)first / size);
            // Only the final chunk's reply carries the video resource with its id; earlier replies
            // are disposed unread.
            if (first >= size)
            {
                JsonElement result = await JsonAsync(part, cancel);
                string id = result.GetProperty("id").GetString()!;
                return new Posted("https://youtube.com/shorts/" + id, id);
            }
            part.Dispose();
        }
    }

    /// <summary>Posts an uploaded video to X, waiting out the server's own
    /// check on it. Returns the tweet's link.</summary>
    public static async Task<Posted> XAsync(
        HttpClient http, string file, string text,
        IProgress<double>? progress, CancellationToken cancel)
    {
        long size = new FileInfo(file).Length;
        // Initialize returns the media id that every later append, finalize and status call puts
        // in its path.
        HttpResponseMessage init = await SendAsync(http, "x", () =>
            new HttpRequestMessage(HttpMethod.Post, Base.X + "/2/media/upload/initialize")
            { Content = JsonContent.Create(new { media_type = "video/mp4", total_bytes = size, media_category = "amplify_video" }) }, cancel);
        string media = (await JsonAsync(init, cancel)).GetProperty("data").GetProperty("id").GetString()!;

        // Uploads go up in pieces of five megabytes each.
        await using (var stream = File.OpenRead(file))
        {
            // Example: a 12 MiB file is sent as pieces of 5, 5 and 2 MiB, with segment_index 0, 1
            // and 2.
            var buffer = new byte[5 * 1024 * 1024];
            for (long sent = 0, index = 0; sent < size; index++)
            {
                int n = await stream.ReadAtLeastAsync(buffer,
                    (int)Math.Min(buffer.Length, size - sent), false, cancel);
                // piece is a copy of the filled part of the buffer. A retry therefore resends the
                // same bytes, and the buffer is free for the next read.
                var piece = buffer[..n];
                HttpResponseMessage part = await SendAsync(http, "x", () =>
                {
                    var multipart = new MultipartFormDataContent();
                    multipart.Add(new ByteArrayContent(piece), "media", "clip.mp4");
                    multipart.Add(new StringContent(index.ToString()), "segment_index");
                    return new HttpRequestMessage(HttpMethod.Post,
                        Base.X + "/2/media/upload/" + media + "/append") { Content = multipart };
                }, cancel);
                part.Dispose();
                sent += n;
                // Upload progress is scaled to 0.95, leaving the rest for processing and posting.
                progress?.Report(0.95 * sent / size);
            }
        }

        HttpResponseMessage done = await SendAsync(http, "x", () =>
            new HttpRequestMessage(HttpMethod.Post,
                Base.X + "/2/media/upload/" + media + "/finalize"), cancel);
        JsonElement data = (await JsonAsync(done, cancel)).GetProperty("data");
        // Keeps polling while processing_info says pending or in_progress. A reply without
        // processing_info ends the wait at once.
        for (int polls = 0; data.TryGetProperty("processing_info", out JsonElement info)
             && info.GetProperty("state").GetString() is "pending" or "in_progress"; polls++)
        {
            // The limit is checked before each wait, so at most 121 status requests are made. At
            // the default five-second interval that is about ten minutes.
            if (polls > 120)
                throw new PostException(Loc.T("shareapis.x.took.too.long.to.process"));
            await Task.Delay(PollEvery, cancel);
            HttpResponseMessage status = await SendAsync(http, "x", () =>
                new HttpRequestMessage(HttpMethod.Get,
                    Base.X + "/2/media/upload?command=STATUS&media_id=" + media), cancel);
            data = (await JsonAsync(status, cancel)).GetProperty("data");
        }
        // After the wait the state may be failed, which throws, with TooLong set when the details
        // mention duration. Any other state goes on to post.
        if (data.TryGetProperty("processing_info", out JsonElement failed)
            && failed.GetProperty("state").GetString() == "failed")
            throw new PostException(Loc.T("shareapis.x.couldn.t.process.the.video"),
                failed.ToString().Contains("duration", StringComparison.OrdinalIgnoreCase));

        // The tweet attaches the processed media id next to the text.
        HttpResponseMessage tweeted = await SendAsync(http, "x", () =>
        {
            var request = new HttpRequestMessage(HttpMethod.Post, Base.X + "/2/tweets");
            request.Content = JsonContent.Create(new
            {
                text,
                media = new { media_ids = new[] { media } },
            });
            return request;
        }, cancel);
        string id = (await JsonAsync(tweeted, cancel)).GetProperty("data").GetProperty("id").GetString()!;
        progress?.Report(1);
        return new Posted("https://x.com/i/status/" + id, id);
    }

    /// <summary>Publishes a Reel. The video must already be reachable on an
    /// address Instagram can pull from, with no login of its own.</summary>
    public static async Task<Posted> InstagramAsync(
        HttpClient http, string userId, string videoUrl, string caption,
        IProgress<double>? progress, CancellationToken cancel)
    {
        // Creates a container that has Instagram fetch the video from videoUrl. Its id is what
        // gets polled and later published.
        HttpResponseMessage container = await SendAsync(http, "instagram", () =>
            new HttpRequestMessage(HttpMethod.Post, Base.Instagram + "/" + userId + "/media")
            {
                Content = new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    ["media_type"] = "REELS",
                    ["video_url"] = videoUrl,
                    ["caption"] = caption,
                })
            }, cancel);
        string id = (await JsonAsync(container, cancel)).GetProperty("id").GetString()!;

        // Each round checks the status before counting, so up to 12 checks with 11 waits happen
        // before the time limit throws.
        for (int polls = 0; ; polls++)
        {
            HttpResponseMessage status = await SendAsync(http, "instagram", () =>
                new HttpRequestMessage(HttpMethod.Get,
                    Base.Instagram + "/" + id + "?fields=status_code"), cancel);
            string? state = (await JsonAsync(status, cancel)).GetProperty("status_code").GetString();
            if (state == "FINISHED")
                break;
            if (state is "ERROR" or "EXPIRED")
                throw new PostException(Loc.T("shareapis.instagram.couldn.t.take.the.video"));
            if (polls > 10)
                throw new PostException(Loc.T("shareapis.instagram.took.too.long.to.take"));
            // Progress climbs from 0.1 at the first wait to 0.9 at the last, in steps of 0.08.
            progress?.Report(0.1 + 0.08 * polls);
            await Task.Delay(PollEvery, cancel);
        }

        // Publishing passes the container id as creation_id. The id it returns names the published
        // media, not the container.
        HttpResponseMessage hosted = await SendAsync(http, "instagram", () =>
            new HttpRequestMessage(HttpMethod.Post, Base.Instagram + "/" + userId + "/media_publish")
            {
                Content = new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    ["creation_id"] = id,
                })
            }, cancel);
        string media = (await JsonAsync(hosted, cancel)).GetProperty("id").GetString()!;

        // This call is made only to get the link. When permalink is missing, the Instagram home
        // address is returned with the real media id.
        HttpResponseMessage link = await SendAsync(http, "instagram", () =>
            new HttpRequestMessage(HttpMethod.Get, Base.Instagram + "/" + media + "?fields=permalink"), cancel);
        progress?.Report(1);
        return new Posted(
            (await JsonAsync(link, cancel)).TryGetProperty("permalink", out JsonElement url)
                ? url.GetString()! : "https://www.instagram.com/",
            media);
    }

    /// <summary>Sends a video to the account's TikTok inbox in a few large
    /// pieces, which the server assembles. The person finishes the post
    /// from the draft it lands in.</summary>
    public static async Task<Posted> TikTokAsync(
        HttpClient http, string file, IProgress<double>? progress, CancellationToken cancel)
    {
        // The total size and the piece layout are declared up front in init, so the loop below
        // sends exactly chunks pieces that add up to size.
        long size = new FileInfo(file).Length;
        // Ten megabytes per piece; the last piece takes the remainder.
        long chunk = Math.Min(size, 10 * 1024 * 1024L);
        // Example: a 25 MiB file gives chunk 10 MiB and chunks 2, with a 15 MiB last piece. A 4
        // MiB file gives a single 4 MiB piece.
        int chunks = (int)Math.Max(1, size / chunk);
        HttpResponseMessage init = await SendAsync(http, "tiktok", () =>
            new HttpRequestMessage(HttpMethod.Post,
                Base.TikTok + "/v2/post/publish/inbox/video/init/")
            {
                Content = JsonContent.Create(new
                {
                    source_info = new { source = "FILE_UPLOAD", video_size = size,
                        chunk_size = chunk, total_chunk_count = chunks }
                })
            }, cancel);
        // The bytes go to upload_url; publish_id is the only identifier returned to the caller.
        JsonElement data = (await JsonAsync(init, cancel)).GetProperty("data");
        string upload = data.GetProperty("upload_url").GetString()!;
        string publish = data.GetProperty("publish_id").GetString()!;

        await using (var stream = File.OpenRead(file))
        {
            long sent = 0;
            for (int i = 0; i < chunks; i++)
            {
                // Every piece except the last is exactly chunk bytes; the last takes whatever
                // remains.
                long length = i == chunks - 1 ? size - sent : chunk;
                var buffer = new byte[length];
                // ReadExactlyAsync throws if the file ends early, for example when it shrank after
                // its size was read.
                await stream.ReadExactlyAsync(buffer, cancel);
                long first = sent;
                // Upload URLs carry their own authorization; no Bearer here.
                using var put = new HttpRequestMessage(HttpMethod.Put, upload)
                {
                    Content = new ByteArrayContent(buffer)
                    {
                        Headers =
                        {
                            ContentType = new MediaTypeHeaderValue("video/mp4"),
                            ContentRange = new ContentRangeHeaderValue(first, first + length - 1, size),
                        }
                    }
                };
                using HttpResponseMessage response = await http.SendAsync(put, cancel);
                // These PUTs do not go through SendAsync, so there is no token, no 401 retry and
                // no TooLong detection. Any non-success status aborts with its code.
                if (!response.IsSuccessStatusCode)
                    throw new PostException(Loc.F("shareapis.tiktok.refused.the.upload.0", (int)response.StatusCode));
                sent += length;
                progress?.Report((double)sent / size);
            }
        }
        // There is no public link yet because the post is finished from the inbox draft, so a
        // generic TikTok address is paired with publish_id.
        return new Posted("https://www.tiktok.com/", publish);
    }
}
