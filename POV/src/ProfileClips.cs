using System.IO;
using System.Text.Json;

namespace POV;

/// <summary>
/// Which of your shared clips show on your profile, remembered on this machine.
/// </summary>
public static class ProfileClips
{
    static readonly string FilePath = Path.Combine(Settings.AppDataDir, "profile-clips.json");

    /// <summary>
    /// Loaded lazily on first use. Keys are file paths compared case-insensitively.
    /// </summary>
    static Dictionary<string, bool>? choices;
    static Dictionary<string, bool> Choices => choices ??= Load();

    /// <summary>Whether a clip shows on your profile. New uploads default to whatever the setting says.</summary>
    public static bool IsShown(string clip) =>
        Choices.TryGetValue(clip, out bool shown) ? shown : App.CurrentSettings.ShowSharesOnProfile;

    /// <summary>Puts a clip on your profile, or takes it off.</summary>
    public static void Set(string clip, bool shown)
    {
        Choices[clip] = shown;
        Save();
    }

    /// <summary>A clip's file moved, so its choice follows it.</summary>
    public static void Moved(string from, string to)
    {
        // An unknown source leaves the file alone. A choice already stored under the target path
        // is overwritten.
        if (!Choices.Remove(from, out bool shown)) return;
        Choices[to] = shown;
        Save();
    }

    /// <summary>A clip is gone, so its record goes with it.</summary>
    public static void Removed(string clip)
    {
        if (Choices.Remove(clip)) Save();
    }

    /// <summary>Reads the record, starting empty when it is missing or unreadable.</summary>
    static Dictionary<string, bool> Load()
    {
        try
        {
            // The result is copied into a case-insensitive dictionary, because the deserialized
            // one compares keys exactly.
            return File.Exists(FilePath)
                ? new Dictionary<string, bool>(
                    JsonSerializer.Deserialize<Dictionary<string, bool>>(File.ReadAllText(FilePath)) ?? new Dictionary<string, bool>(),
                    StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
        {
            return new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>Writes the record back. A failed write is ignored.</summary>
    static void Save()
    {
        try
        {
            Directory.CreateDirectory(Settings.AppDataDir);
            // The whole file is rewritten on every change.
            File.WriteAllText(FilePath, JsonSerializer.Serialize(Choices));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
