using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;

namespace POV;

/// <summary>
/// Builds a ShareX custom-uploader file (points at the share server with the
/// signed-in account's token baked in), writes it to the app data folder, and opens it so
/// ShareX prompts to import it.
/// </summary>
public static class ShareXSetup
{
    private static readonly string FilePath =
        Path.Combine(Settings.AppDataDir, "POV.sxcu");

    public static async Task RunAsync()
    {
        var settings = App.CurrentSettings;
        // The upload token is issued per account, so a declined sign-in ends setup with no file
        // written.
        if (!await PeopleUi.EnsureSignedInAsync(Loc.T("sharex.sharex.uploads.are.tied.to.your")))
        {
            return;
        }

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, "/api/sharex/token");
            Account.Authorize(request);
            using var response = await ShareClient.Http.SendAsync(request);

            if (!response.IsSuccessStatusCode)
            {
                throw new HttpRequestException(Loc.F(
                    "sharex.the.share.server.returned.0.try", (int)response.StatusCode));
            }

            // Web defaults match property names case-insensitively, so a lowercase "token" fills
            // Token. A null body or a missing token throws and is reported as a failed setup.
            var token = (await response.Content.ReadFromJsonAsync<TokenResponse>(
                new JsonSerializerOptions(JsonSerializerDefaults.Web)))?.Token
                ?? throw new HttpRequestException(Loc.T("sharex.empty.response.from.the.share.server"));

            // Serialized with default options, so the property names stay exactly as declared,
            // which is the spelling the uploader file uses. The {json:...} values are filled by
            // ShareX from the upload response.
            var config = new
            {
                Version = "14.1.0",
                Name = "POV",
                DestinationType = "ImageUploader, FileUploader",
                RequestMethod = "POST",
                RequestURL = "https://uploads.example/api/sharex",
                Parameters = new { name = "{filename}" },
                Headers = new Dictionary<string, string>
                {
                    ["Authorization"] = "Bearer " + token,
                    ["User-Agent"] = "POV-ShareX/1"
                },
                Body = "Binary",
                URL = "{json:url}",
                DeletionURL = "{json:delete}",
                ErrorMessage = "{json:error}"
            };

            // Needed on first run, before the folder exists.
            Directory.CreateDirectory(Settings.AppDataDir);
            await File.WriteAllTextAsync(FilePath, JsonSerializer.Serialize(config,
                new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException
            or UnauthorizedAccessException or TaskCanceledException)
        {
            Feedback.Overlay(Loc.T("sharex.couldn.t.set.up.sharex"), ex.Message, settings, error: true);
            return;
        }

        // Kept separate from the setup try, because the file is already written and only the way
        // it is opened changes.
        try
        {
            // ShareX registers the .sxcu extension, so this either hands it to the
            // running ShareX or launches it to confirm the import.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(FilePath) { UseShellExecute = true });
            Feedback.Overlay("Opening ShareX", Loc.T("sharex.confirm.the.import.in.sharex.to"), settings, false);
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // No association (ShareX not installed) — reveal the file to import by hand.
            System.Diagnostics.Process.Start("explorer.exe", $"/select,\"{FilePath}\"");
            Dialogs.Show(Application.Current.MainWindow, Loc.T("sharex.pov.made.the.sharex.uploader.file") +
                Loc.T("sharex.this.file.has.your.personal.upload"),
                "ShareX", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private sealed record TokenResponse(string Token);
}
