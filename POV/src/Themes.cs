using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace POV;

/// <summary>
/// The app's colour and the picture behind its pages. Mint is everyone's; partner themes are
/// unlocked with a code while signed in and kept on the account, so the server's list is the truth
/// and the file here only remembers it (and the choice) between starts and while offline.
/// </summary>
public static class Themes
{
    public enum Result { Unlocked, WrongCode, Offline }

    public static readonly ThemeInfo Mint = new("mint", "Mint", "#2FD39A", "");

    static readonly string FilePath = Path.Combine(Settings.AppDataDir, "themes.json");
    static readonly string ImageFolder = Path.Combine(Settings.AppDataDir, "themes");
    static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    static List<ThemeInfo> unlocked = [];

    /// <summary>Mint first, then the unlocked themes.</summary>
    public static IReadOnlyList<ThemeInfo> All => [Mint, .. unlocked];
    public static ThemeInfo Current { get; private set; } = Mint;
    /// <summary>The current theme's picture for the pages' background; null for none.</summary>
    public static ImageSource? Background { get; private set; }
    /// <summary>Raised on the UI thread after the colour or the picture changed.</summary>
    public static event Action? Changed;

    sealed record Saved(string Current, List<ThemeInfo> Unlocked);

    /// <summary>"#RRGGBB" (or without the #) as a colour; null for anything else.</summary>
    public static Color? Parse(string? text) =>
        ThemeColor.Parse(text) is { } c ? Color.FromRgb(c.R, c.G, c.B) : null;

    /// <summary>Reads the remembered list and choice, and puts the chosen theme on.</summary>
    public static void Load()
    {
        try
        {
            var saved = JsonSerializer.Deserialize<Saved>(File.ReadAllText(FilePath), JsonOptions);
            unlocked = saved?.Unlocked?.Where(t => t.Id != Mint.Id).ToList() ?? [];
            Current = All.FirstOrDefault(t => t.Id == saved?.Current) ?? Mint;
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
        {
            // None saved yet, or unreadable: mint.
        }
        Apply();
    }

    public static void Select(string id)
    {
        Current = All.FirstOrDefault(t => t.Id == id) ?? Mint;
        Save();
        Apply();
    }

    /// <summary>Asks the server which themes the account has, and fetches their pictures.</summary>
    public static async Task RefreshAsync()
    {
        if (!Account.SignedIn)
        {
            // Themes belong to the account: signed out, only mint is left.
            if (unlocked.Count == 0 && Current == Mint) return;
            unlocked = [];
            Select(Mint.Id);
            return;
        }
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, "/api/themes");
            Account.Authorize(request);
            using var response = await ShareClient.Http.SendAsync(request);
            response.EnsureSuccessStatusCode();
            unlocked = (await response.Content.ReadFromJsonAsync<List<ThemeInfo>>(JsonOptions) ?? [])
                .Where(t => t.Id != Mint.Id).ToList();
            await FetchImagesAsync();
            Select(Current.Id);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException or IOException or UnauthorizedAccessException)
        {
            // Offline (or the picture couldn't be kept): the remembered list stands until the next refresh.
        }
    }

    /// <summary>Redeems a code for the signed-in account; the theme it unlocks is put on.</summary>
    public static async Task<Result> UnlockAsync(string code)
    {
        code = code.Trim().ToLowerInvariant();
        if (code.Length == 0) return Result.WrongCode;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, "/api/themes/unlock") { Content = JsonContent.Create(new { code }) };
            Account.Authorize(request);
            using var response = await ShareClient.Http.SendAsync(request);
            // The server refuses a code it doesn't know, or one used up or expired, as not found
            // or bad request; anything else is the server's trouble, not the person's typing.
            if (response.StatusCode is System.Net.HttpStatusCode.NotFound or System.Net.HttpStatusCode.BadRequest
                or System.Net.HttpStatusCode.Gone)
                return Result.WrongCode;
            response.EnsureSuccessStatusCode();
            var theme = await response.Content.ReadFromJsonAsync<ThemeInfo>(JsonOptions);
            if (theme == null) return Result.Offline;
            unlocked = [.. unlocked.Where(t => t.Id != theme.Id), theme];
            await FetchImagesAsync();
            Select(theme.Id);
            return Result.Unlocked;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException or IOException or UnauthorizedAccessException)
        {
            return Result.Offline;
        }
    }

    /// <summary>The theme's picture from the copy kept here, decoded to width pixels; null when there is none yet.</summary>
    public static ImageSource? LoadImage(ThemeInfo theme, int width)
    {
        var file = ImageFile(theme);
        if (file == null || !File.Exists(file)) return null;
        try
        {
            var image = new BitmapImage();
            image.BeginInit();
            image.CacheOption = BitmapCacheOption.OnLoad;   // reads it now, so the file isn't held open
            image.DecodePixelWidth = width;
            image.UriSource = new Uri(file);
            image.EndInit();
            image.Freeze();
            return image;
        }
        catch (Exception e) when (e is IOException or NotSupportedException or InvalidOperationException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    // Kept by theme id, with the picture's own extension (jpg or png).
    static string? ImageFile(ThemeInfo theme) =>
        theme.Image.Length == 0 ? null : Path.Combine(ImageFolder, theme.Id + Path.GetExtension(theme.Image.Split('?')[0]));

    static async Task FetchImagesAsync()
    {
        Directory.CreateDirectory(ImageFolder);
        foreach (var theme in unlocked)
        {
            var file = ImageFile(theme);
            if (file == null || File.Exists(file)) continue;
            var bytes = await ShareClient.Http.GetByteArrayAsync(theme.Image);
            await File.WriteAllBytesAsync(file + ".part", bytes);
            File.Move(file + ".part", file, true);
        }
    }

    static void Save()
    {
        try
        {
            Directory.CreateDirectory(Settings.AppDataDir);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(new Saved(Current.Id, unlocked), JsonOptions));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Not remembered: the theme is on for this run, and the server still has the list.
        }
    }

    /// <summary>The theme's colour becomes the accent everywhere (resource references follow it), and its picture the background.</summary>
    static void Apply()
    {
        var app = Application.Current;
        if (app == null) return;
        var color = Parse(Current.Color) ?? Parse(Mint.Color)!.Value;
        app.Resources["Accent"] = new SolidColorBrush(color);
        Background = Current == Mint ? null : LoadImage(Current, 1920);
        Changed?.Invoke();
    }
}
