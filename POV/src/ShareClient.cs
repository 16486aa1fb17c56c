using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace POV;

/// <summary>
/// The one door to POV's web service: every call the app makes about itself (sign-in, friends,
/// comments, banners, admin, live, the phone remote, updates) goes through <see cref="Http"/>,
/// whose base address is <see cref="Base"/>. Also keeps the links this PC has made, by file, so a
/// clip knows it is shared, by whom and where, and can be unshared.
/// </summary>
public static partial class ShareClient
{
    /// <summary>The service's own address; POV_SERVER in the environment points the app elsewhere.</summary>
    public const string DefaultBase = "https://clips.example";

    /// <summary>A server to post in through the bot: Id as Discord knows it, Name as shown.</summary>
    public sealed record DiscordServer(string Id, string Name);

    /// <summary>One link made from this PC: the file, who made it, and for which Discord server
    /// ("" for a plain link).</summary>
    sealed record Made(string Path, string Url, DateTime Expires, string DeleteKey, string User, string Server);

    /// <summary>The service's largest upload. The service refuses more, so the app says so before
    /// spending the time.</summary>
    public const long MaxUploadBytes = 500_000_000;

    static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    static readonly object gate = new();
    static string baseAddress = Trim(Environment.GetEnvironmentVariable("POV_SERVER") ?? DefaultBase);
    static HttpClient http = Make(baseAddress);

    /// <summary>
    /// The service's address, no trailing slash. Setting it (tests do, to a listener of their own)
    /// replaces the client, because a client's address can't change once it has sent.
    /// </summary>
    public static string Base
    {
        get => baseAddress;
        set
        {
            lock (gate)
            {
                baseAddress = Trim(value);
                http = Make(baseAddress);
            }
        }
    }

    /// <summary>The client every caller shares; relative paths go to <see cref="Base"/>.</summary>
    public static HttpClient Http { get { lock (gate) return http; } }

    static string Trim(string address) => address.Trim().TrimEnd('/');

    static HttpClient Make(string address) => new()
    {
        BaseAddress = new Uri(address + "/"),
        // Uploads of a few hundred megabytes on a home line take minutes; the default 100 s
        // would cut them off.
        Timeout = TimeSpan.FromMinutes(15),
        DefaultRequestHeaders = { UserAgent = { new ProductInfoHeaderValue("POV", typeof(ShareClient).Assembly.GetName().Version?.ToString(3) ?? "dev") } },
    };

    /// <summary>The WebSocket address for an http(s) one: https becomes wss, http ws.</summary>
    public static Uri ToWebSocket(string url)
    {
        var b = new UriBuilder(url);
        b.Scheme = b.Scheme == Uri.UriSchemeHttps ? "wss" : "ws";
        return b.Uri;
    }

    // --- Links made here ----------------------------------------------------------------------

    // In the app's data folder (Settings.AppDataDir), named here so the client stands on its own.
    static readonly string StorePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "POV", "shares.json");
    static List<Made>? made;

    static List<Made> Links()
    {
        if (made != null) return made;
        try
        {
            made = File.Exists(StorePath)
                ? JsonSerializer.Deserialize<List<Made>>(File.ReadAllText(StorePath), JsonOptions) ?? []
                : [];
        }
        // An unreadable record starts empty; the next link made rewrites it.
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { made = []; }
        return made;
    }

    static void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(StorePath)!);
            SafeFile.WriteAllText(StorePath, JsonSerializer.Serialize(made ?? [], JsonOptions));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    static ShareLink Link(Made m) => new(m.Url, m.Expires, m.DeleteKey);

    /// <summary>The clip's live link for that destination ("" a plain link, else a Discord server
    /// id), or null when there is none or it has run out.</summary>
    public static ShareLink? Existing(string path, string server = "")
    {
        lock (gate)
            return Links().Where(m => Same(m.Path, path) && m.Server == server && m.Expires > DateTime.UtcNow)
                .OrderByDescending(m => m.Expires).Select(Link).FirstOrDefault();
    }

    /// <summary>Whether the clip has a live link this PC can delete.</summary>
    public static bool IsShared(string path)
    {
        lock (gate)
            return Links().Any(m => Same(m.Path, path) && m.DeleteKey.Length > 0 && m.Expires > DateTime.UtcNow);
    }

    /// <summary>The newest link the clip was shared under, run out or not (its comments outlive it).</summary>
    public static ShareLink? LatestLink(string path)
    {
        lock (gate)
            return Links().Where(m => Same(m.Path, path)).OrderByDescending(m => m.Expires).Select(Link).FirstOrDefault();
    }

    /// <summary>The newest link the clip was shared under by that account.</summary>
    public static ShareLink? LinkFor(string path, string userId)
    {
        lock (gate)
            return Links().Where(m => Same(m.Path, path) && m.User == userId)
                .OrderByDescending(m => m.Expires).Select(Link).FirstOrDefault();
    }

    /// <summary>The file moved or was renamed: its links follow it.</summary>
    public static void Renamed(string from, string to)
    {
        lock (gate)
        {
            var list = Links();
            var moved = false;
            for (var i = 0; i < list.Count; i++)
                if (Same(list[i].Path, from)) { list[i] = list[i] with { Path = to }; moved = true; }
            if (moved) Save();
        }
    }

    /// <summary>A message saying why the file can't be shared at all, or null when it can.</summary>
    public static string? TooBigToShare(string path)
    {
        long size;
        try { size = new FileInfo(path).Length; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
        return size > MaxUploadBytes
            ? Loc.F("share.too.big.to.share.0.1", $"{size / 1_000_000.0:0} MB", $"{MaxUploadBytes / 1_000_000} MB")
            : null;
    }
}
