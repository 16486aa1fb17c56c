using System.Net.Http.Json;

namespace POV;

public static class Testers
{
    static readonly System.Text.Json.JsonSerializerOptions JsonOptions =
        new(System.Text.Json.JsonSerializerDefaults.Web);

    static readonly string FilePath = System.IO.Path.Combine(Settings.AppDataDir, "tester.json");
    /// <summary>
    /// Starts as not a tester, so IsTester has an answer before Load runs or when no cache file
    /// exists.
    /// </summary>
    static Info current = new(false);

    /// <summary>Usable the moment the app starts, signed in or not, online or not.</summary>
    public static bool IsTester => current.Tester;

    /// <summary>Raised when the value changes after a refresh.</summary>
    public static event System.Action? Changed;

    public static void Load()
    {
        try
        {
            // A file holding JSON null deserializes to null and leaves the current value in place.
            if (System.IO.File.Exists(FilePath)
                && System.Text.Json.JsonSerializer.Deserialize<Info>(
                        System.IO.File.ReadAllText(FilePath), JsonOptions) is { } cached)
                current = cached;

        }
        // A corrupt cache file just means "not a tester" until the next refresh.
        catch (System.Exception ex) when (ex is System.IO.IOException
            or System.Text.Json.JsonException or System.UnauthorizedAccessException) { }
    }

    /// <summary>Ask the server and store the answer when it changed.</summary>
    public static async System.Threading.Tasks.Task RefreshAsync()
    {
        // When signed out this stays false, so signing out clears the tester flag and rewrites the
        // cache.
        Info next = new(false);
        if (Account.SignedIn)
        {
            try
            {
                using var request = new System.Net.Http.HttpRequestMessage(
                    System.Net.Http.HttpMethod.Get, "/api/tester");
                Account.Authorize(request);
                using var response = await ShareClient.Http.SendAsync(request).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                    return;                                 // offline/5xx: keep what we have
                // A null body counts as not a tester rather than keeping the old value.
                next = await response.Content.ReadFromJsonAsync<Info>(JsonOptions)
                           .ConfigureAwait(false) ?? next;
            }
            catch (System.Exception ex) when (ex is System.Net.Http.HttpRequestException
                or System.Threading.Tasks.TaskCanceledException or System.Text.Json.JsonException)
            {
                return;                                     // offline: keep cached value
            }
        }

        // An unchanged answer writes nothing and raises no event.
        if (next.Tester == current.Tester)
            return;
        // Set before the write, so a failed write still changes IsTester for this run; only the
        // next start reads the old file.
        current = next;
        try
        {
            System.IO.Directory.CreateDirectory(Settings.AppDataDir);
            System.IO.File.WriteAllText(FilePath,
                System.Text.Json.JsonSerializer.Serialize(current, JsonOptions));
        }
        catch (System.Exception ex) when (ex is System.IO.IOException or System.UnauthorizedAccessException) { }
        // After the awaited send this may run on a thread-pool thread, so UI handlers must marshal
        // themselves.
        Changed?.Invoke();
    }

    private sealed record Info(bool Tester);
}
