using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace POV;

/// <summary>The streamer's YouTube / Twitch LIVE stream key.
/// A stream key is a broadcast *secret* — anyone holding it can go live as the account —
/// so it's stored with <see cref="ProtectedData"/> (Windows DPAPI, bound to this user
/// account).</summary>
public static partial class LiveKey
{
    private static readonly string FilePath = Path.Combine(Settings.AppDataDir, "live-keys.dat");
    private static readonly object gate = new object();

    /// <summary>"youtube" or "twitch". Null if unset.</summary>
    public static string? Get(string platform)
    {
        lock (gate)
        {
            // Platform names match case-sensitively.
            return Load().TryGetValue(platform, out var k) ? k : null;
        }
    }

    /// <summary>Empty/whitespace removes the key.</summary>
    public static void Set(string platform, string key)
    {
        lock (gate)
        {
            var keys = Load();
            if (string.IsNullOrWhiteSpace(key)) keys.Remove(platform);
            else keys[platform] = key.Trim();
            try
            {
                // With no keys left, the file is removed rather than kept as an encrypted empty
                // map.
                if (keys.Count == 0) { File.Delete(FilePath); return; }
                Directory.CreateDirectory(Settings.AppDataDir);
                var plain = JsonSerializer.SerializeToUtf8Bytes(keys);
                File.WriteAllBytes(FilePath, ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser));
                CryptographicOperations.ZeroMemory(plain);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or CryptographicException)
            {
                // DPAPI (or the filesystem) unavailable — the key is not saved.
            }
        }
    }

    private static Dictionary<string, string> Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return new Dictionary<string, string>();
            // CurrentUser scope means another account or machine cannot decrypt the file and gets
            // an empty set. A later Set then overwrites it with only the new key.
            var raw = ProtectedData.Unprotect(File.ReadAllBytes(FilePath), null, DataProtectionScope.CurrentUser);
            try
            {
                return JsonSerializer.Deserialize<Dictionary<string, string>>(raw) ?? new Dictionary<string, string>();
            }
            finally { CryptographicOperations.ZeroMemory(raw); }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or CryptographicException or JsonException)
        {
            // Unreadable (restored on another machine, tampered, locked) — treat as unset.
            return new Dictionary<string, string>();
        }
    }

    /// <summary>Scrub a stream key out of a string before it is logged — both the
    /// literal key and whatever follows the "rtmps://host/app/" prefix.</summary>
    public static string Redact(string text, string key)
    {
        // Keys under 4 characters are not replaced literally, so short common substrings are not
        // masked.
        if (!string.IsNullOrEmpty(key) && key.Length >= 4)
            text = text.Replace(key, "****", StringComparison.Ordinal);
        return LiveUrl().Replace(text, m => m.Groups[1].Value + "/****");
    }

    [GeneratedRegex(@"(rtmps?://[^/\s'""]+(?:/[^/\s'""]+)?)/[^\s'"":]+", RegexOptions.IgnoreCase)]
    private static partial Regex LiveUrl();
}
