using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;

namespace POV;

/// <summary>A clip a friend sent to the account, as the website lists it.</summary>
/// <param name="From">Who sent it; may be null.</param>
/// <param name="Shared">When it was sent, UTC.</param>
/// <param name="Expires">When its link stops working.</param>
public sealed record FriendClip(
    string Id, string Url, string Video, string Thumbnail, string Title,
    string Game, PovUser From, long Size, double Duration, DateTime Shared, DateTime Expires);

/// <summary>
/// The inbox of clips friends sent to the signed-in account, and saving them locally.
/// </summary>
public static class FriendClips
{
    /// <summary>The album a received clip is kept in.</summary>
    public const string AlbumName = "Sent by friends";

    /// <summary>
    /// Web defaults read the site's camelCase names without regard to case.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private static readonly string SavedPath = Path.Combine(Settings.AppDataDir, "friend-clips.json");

    /// <summary>What friends have sent the signed-in account.</summary>
    public static async Task<List<FriendClip>> InboxAsync()
    {
        using HttpRequestMessage request = new(HttpMethod.Get, "/api/inbox");
        Account.Authorize(request);
        using HttpResponseMessage response = await ShareClient.Http.SendAsync(request);
        response.EnsureSuccessStatusCode();
        // An empty JSON body gives an empty list rather than null.
        return await response.Content.ReadFromJsonAsync<List<FriendClip>>(JsonOptions) ?? [];
    }

    /// <summary>
    /// The local file kept for this clip, or null while it hasn't been saved or that file is
    /// gone.
    /// </summary>
    public static string? SavedFile(string id) =>
        LoadSaved().TryGetValue(id, out string? file) && File.Exists(file) ? file : null;

    /// <summary>
    /// Downloads the clip into a folder named for its game, puts it in the album and records who
    /// sent it.
    /// </summary>
    public static async Task<string> SaveAsync(FriendClip clip, string clipsFolder, IProgress<double>? progress)
    {
        // Characters not allowed in file names are dropped, so "A:B" becomes "AB". A name with
        // nothing left falls back to "Friends".
        string game = string.Concat((clip.Game.Length > 0 ? clip.Game : "Friends").Split(Path.GetInvalidFileNameChars())).Trim();
        if (game.Length == 0) game = "Friends";
        string folder = Directory.CreateDirectory(Path.Combine(clipsFolder, game)).FullName;
        // Hyphens stand in for colons, which file names cannot hold. The invariant culture keeps
        // the digits the same on every system.
        string stamp = clip.Shared.ToLocalTime().ToString("yyyy-MM-dd HH-mm-ss", CultureInfo.InvariantCulture);

        string target = Path.Combine(folder, game + " " + stamp + ".mp4");
        // Existing names get a copy number: "<game> <stamp> (2).mp4", then (3), and so on.
        for (int copy = 2; File.Exists(target); copy++) target = Path.Combine(folder, $"{game} {stamp} ({copy}).mp4");

        // Only ever fetch the site's own file; the link came back from the website, but nothing
        // about it is trusted beyond that it points at the share site.
        if (!Uri.TryCreate(clip.Video, UriKind.Absolute, out Uri? source) || source.Host != new Uri("https://clipshare.example").Host)
            throw new HttpRequestException(Loc.T("friendspage.that.clip.isn.t.on.povshare"));

        // The clip is written under a temporary name and moved into place only once complete, so
        // the target never holds a partial file.
        string temp = target + ".download";
        try
        {
            // Reading from the headers on streams the body instead of holding the whole clip in
            // memory.
            using (HttpResponseMessage response = await ShareClient.Http.GetAsync(source, HttpCompletionOption.ResponseHeadersRead))
            {
                if (response.StatusCode == System.Net.HttpStatusCode.Gone)
                    throw new HttpRequestException(Loc.T("friendspage.this.clip.s.link.has.expired"));
                response.EnsureSuccessStatusCode();
                // Without a Content-Length the listed size is used. When both are 0, no progress
                // is reported.
                long total = response.Content.Headers.ContentLength ?? clip.Size;
                await using Stream stream = await response.Content.ReadAsStreamAsync();
                await using FileStream file = File.Create(temp);
                byte[] buffer = new byte[1 << 20];
                long done = 0;
                for (int read; (read = await stream.ReadAsync(buffer)) > 0;)
                {
                    await file.WriteAsync(buffer.AsMemory(0, read));
                    done += read;
                    if (total > 0) progress?.Report((double)done / total);
                }
            }
            FileRetry.Move(temp, target, false);
        }
        catch
        {
            // A half-downloaded clip is worth less than none.
            try { File.Delete(temp); } catch (IOException) { }
            // Rethrowing keeps the original exception for the caller once the partial file is
            // removed.
            throw;
        }

        // Album and sender are recorded only after the file is in place.
        Albums.Create(AlbumName);
        Albums.Set(AlbumName, target, true);
        if (clip.From is not null) People.Set(target, clip.From, true);
        Dictionary<string, string> saved = LoadSaved();
        saved[clip.Id] = target;
        // If this write fails the clip stays saved, but SavedFile will not find it.
        try { File.WriteAllText(SavedPath, JsonSerializer.Serialize(saved)); }
        catch (IOException) { }
        return target;
    }

    private static Dictionary<string, string> LoadSaved()
    {
        try
        {
            // A missing or unreadable index counts as nothing saved.
            return !File.Exists(SavedPath)
                ? new Dictionary<string, string>()
                : JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(SavedPath)) ?? new();
        }
        catch (Exception exception) when (exception is IOException or JsonException)
        {
            return new Dictionary<string, string>();
        }
    }
}
