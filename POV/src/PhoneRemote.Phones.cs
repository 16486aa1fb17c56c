using System.Net.Http;
using System.Text.Json;

namespace POV;

// What the settings page shows about the phones: who has the remote's page open, what is on its
// way to them, and the link's lifetime. The server tells the PC over the same connection as the
// presses: {"type":"phones","phones":[{"name","kind","waiting"}],"relay":url},
// {"type":"sending","what":"clip"|"screenshot"|""} and {"type":"sent","name","what"}.
public static partial class PhoneRemote
{
    /// <summary>Link lifetimes: Session tabs expire after <see cref="SessionMinutes"/> of the
    /// PC being away; a Forever link (a new one) keeps working.</summary>
    public const string Session = "session", Forever = "forever";

    /// <summary>How long a session link's tabs last without this PC.</summary>
    public const int SessionMinutes = 10;

    /// <summary>The lifetime the next link is asked for.</summary>
    public static string Lifetime { get; set; } = Session;

    /// <summary>The page a waiting phone is sent to, to receive what this PC sends it.</summary>
    public static string RelayUrl { get; private set; } = "";

    /// <summary>A phone on the remote's page; Messages are what was sent to it, oldest first
    /// ("image…" for a screenshot, anything else a clip).</summary>
    public sealed record Phone(string Name, string Kind, bool Waiting, List<string> Messages);

    /// <summary>Something on its way to a phone: "clip" or "screenshot".</summary>
    public sealed record Transfer(string Type);

    public sealed record Started(string Url, bool Running);

    sealed record PhoneNews(string? Name, string? Kind, bool Waiting);
    sealed record News(string Type, List<PhoneNews>? Phones, string? Relay, string? What, string? Name);

    static List<Phone> phones = [];
    static readonly List<Phone> recent = [];
    static Transfer? sending;

    /// <summary>
    /// Switches the remote on and gets its link, with the chosen lifetime. Not running, the
    /// Url holds why.
    /// </summary>
    public static async Task<Started> Start()
    {
        Apply(true);
        try { return new Started(await LinkAsync(Lifetime == Forever), true); }
        catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException or TaskCanceledException or JsonException)
        {
            log("couldn't get the link: " + ex.Message);
            return new Started(ex.Message, false);
        }
    }

    /// <summary>How many phones are signed in and waiting, and how to name a transfer's type.</summary>
    public static (int waiting, Func<string, string> doing) Activity()
    {
        lock (gate) return (phones.Count(p => p.Waiting), Doing);
    }

    static string Doing(string type) =>
        type == "screenshot" ? Loc.T("phoneremote.a.screenshot") : Loc.T("phoneremote.a.clip");

    /// <summary>What is on its way to a phone right now, if anything.</summary>
    public static Transfer? Sending()
    {
        lock (gate) return sending;
    }

    /// <summary>The phones seen lately, newest first, with what was sent to each.</summary>
    public static IReadOnlyList<Phone> Recent()
    {
        // Copies, so the page reads lists that the connection isn't adding to.
        lock (gate) return recent.Select(p => p with { Messages = [.. p.Messages] }).ToList();
    }

    /// <summary>The names of the phones on the page now; kind ("discord") keeps only those.</summary>
    public static IReadOnlyList<string> Names(string? kind = null)
    {
        lock (gate) return phones.Where(p => kind is null || p.Kind == kind).Select(p => p.Name).ToList();
    }

    // Takes in the server's news; false for anything else (a press).
    static bool Heard(string text)
    {
        News? news;
        try { news = JsonSerializer.Deserialize<News>(text, JsonOptions); }
        catch (JsonException) { return false; }
        switch (news?.Type)
        {
            case "phones":
                lock (gate)
                {
                    phones = (news.Phones ?? []).Select(p => new Phone(p.Name ?? "?", p.Kind ?? "", p.Waiting,
                        recent.FirstOrDefault(r => r.Name == p.Name)?.Messages ?? [])).ToList();
                    foreach (var p in phones)
                    {
                        recent.RemoveAll(r => r.Name == p.Name);
                        recent.Insert(0, p);
                    }
                    if (recent.Count > 10) recent.RemoveRange(10, recent.Count - 10);
                    RelayUrl = news.Relay ?? RelayUrl;
                }
                break;
            case "sending":
                lock (gate) sending = news.What is "clip" or "screenshot" ? new Transfer(news.What) : null;
                ClipRelay.Set(news.What);
                break;
            case "sent":
                lock (gate)
                {
                    sending = null;
                    recent.FirstOrDefault(r => r.Name == news.Name)?.Messages.Add(news.What ?? "clip");
                }
                ClipRelay.Set(null);
                break;
            default:
                return false;
        }
        Changed?.Invoke();
        return true;
    }
}
