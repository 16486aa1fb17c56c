/*
 * Builds and runs a modal bug-report dialog entirely in code: a description box with a placeholder
 * overlay, a hidden read-only diagnostics view, a status line, and Send, Cancel, Review and Save
 * actions. Review, Save and Send each call DiagnosticsText again at the moment of the click, so
 * the shown text, the zip and the upload are all built the same way. Send trims the description,
 * requires at least three characters, and awaits SubmitAsync, which posts JSON through
 * ShareClient.Http and turns any failure into a displayable string. A local sending flag blocks a
 * second send and stops Cancel and Esc from closing the window mid-upload.
 */
namespace POV;

using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;

/// <summary>The "Report a bug" window.</summary>
/// <remarks>
/// The note plus a diagnostics report go to POV's server — signed-in users under their own account,
/// signed-out users anonymously. No data changes hands without a click; the
/// diagnostics text can be reviewed before sending and saved as a file instead — the exact same text,
/// so what's shown is what goes out.
/// </remarks>
public static class BugReport
{
    /// <summary>Modal on top of the main window when it's visible, centered on screen otherwise.</summary>
    public static void Show(Settings settings)
    {
        // A main window that exists but isn't visible is not used as owner, so the dialog then
        // falls back to centering on screen (see WindowStartupLocation below).
        Window? owner = System.Windows.Application.Current.MainWindow is { IsVisible: true } main ? main : null;
        // MaxLength caps what can be typed or pasted at 4000 characters; the three-character
        // minimum is only checked when sending.
        var box = new TextBox
        {
            Style = (Style)System.Windows.Application.Current.FindResource("Input"),
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MaxLength = 4000,
            FontSize = 14,
            Height = 150,
            Padding = new Thickness(10),
            VerticalContentAlignment = VerticalAlignment.Top,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
        // Placeholder overlay (TextBox has no Placeholder): hidden the moment there's text.
        var hint = Ui.Text(Loc.T("bug.what.happened.and.what.were.you"), 14, "TextMuted", wrap: true);
        // The hint shares the box's Grid cell, so without this clicks on the hint text would never
        // reach the TextBox underneath.
        hint.IsHitTestVisible = false;
        hint.Margin = new Thickness(13, 11, 13, 0);
        box.TextChanged += delegate
        {
            // Whitespace alone counts as text here, so it hides the hint even though Send would
            // reject it after trimming.
            hint.Visibility = box.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        };

        var heading = Ui.Text(Loc.T("bug.report.a.bug"), 18, "Text", FontWeights.Bold, wrap: false);
        // The pattern both checks SignedIn and binds a non-null User; signed in with a null User
        // falls through to the anonymous sentence.
        string signedIn = Account.SignedIn && Account.User is { } self ? Loc.F("bug.it.s.sent.with.your.discord", new object[] { self.Name }) : Loc.T("bug.you.re.not.signed.in.so");
        var privacy = Ui.Text(Loc.T("bug.log.note") + signedIn, 12.5, "TextSecondary", wrap: true);
        privacy.Margin = new Thickness(0, 10, 0, 0);

        var details = new TextBox
        {
            IsReadOnly = true,
            TextWrapping = TextWrapping.NoWrap,
            FontFamily = new FontFamily("Consolas"),
            FontSize = 11.5,
            Height = 220,
            Visibility = Visibility.Collapsed,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Margin = new Thickness(0, 10, 0, 0),
            Background = Ui.Res("Elevated"),
            Foreground = Ui.Res("TextSecondary"),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(8),
        };
        var status = Ui.Text("", 13, "TextSecondary", wrap: true);
        status.Margin = new Thickness(0, 10, 0, 0);

        var cancel = Ui.Button(Loc.T("bug.cancel"), style: "BaseButton");
        var send = Ui.Button(Loc.T("bug.send.report"), style: "AccentButton");
        send.Margin = new Thickness(10, 0, 0, 0);
        var review = new Button { Style = (Style)System.Windows.Application.Current.FindResource("LinkButton"), Content = Loc.T("bug.review.what.s.sent"), VerticalAlignment = VerticalAlignment.Center };
        var save = new Button { Style = (Style)System.Windows.Application.Current.FindResource("LinkButton"), Content = Loc.T("bug.save.as.zip"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14, 0, 0, 0) };

        review.Click += delegate
        {
            // Collected afresh on every click, including the click that hides the panel.
            details.Text = DiagnosticsText(settings); // recheck right now, toggling to change it so you can compare
            details.Visibility = details.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
        };
        save.Click += delegate
        {
            var picker = new SaveFileDialog
            {
                Title = Loc.T("bug.save.the.bug.report"),
                Filter = "Zip file|*.zip",
                FileName = FormattableString.Invariant($"POV bug report {DateTime.Now:yyyy-MM-dd HH-mm}.zip"),
            };
            // ShowDialog returns bool?; both false and null mean the picker was dismissed.
            if (picker.ShowDialog() != true)
            {
                return;
            }
            try
            {
                // The zip takes the trimmed description as is, even when empty or shorter than
                // Send would accept.
                SaveZip(picker.FileName, box.Text.Trim(), DiagnosticsText(settings));
                status.Text = Loc.T("bug.saved") + System.IO.Path.GetFileName(picker.FileName);
            }
            catch (Exception error) when (error is System.IO.IOException or UnauthorizedAccessException)
            {
                // Only I/O and access errors are reported here; any other exception escapes the
                // click handler.
                status.Text = Loc.T("bug.couldn.t.save.it") + error.Message;
            }
        };

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Children = { cancel, send } };
        // Docked right and added first, so the review/save panel added last fills the remaining
        // space on the left.
        DockPanel.SetDock(actions, Dock.Right);
        heading.Margin = new Thickness(0, 0, 0, 14);
        // Borderless and transparent: the rounded Border set as Content below is the only visible
        // frame.
        var dialog = new Window
        {
            Owner = owner,
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = Brushes.Transparent,
            ResizeMode = ResizeMode.NoResize,
            SizeToContent = SizeToContent.WidthAndHeight,
            ShowInTaskbar = false,
            Title = Loc.T("bug.report.a.bug"),
            WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
        };

        // Captured by the Send, Cancel and Esc handlers; it is true only while SubmitAsync is
        // being awaited.
        bool sending = false;
        send.Click += async delegate
        {
            // Guards against a second click slipping in before IsEnabled takes effect.
            if (sending)
            {
                return;
            }
            string text = box.Text.Trim();
            // Example: "  ok  " trims to "ok", length 2, so it is rejected with a prompt and
            // nothing is sent.
            if (text.Length < 3)
            {
                status.Text = Loc.T("bug.describe.what.went.wrong.first");
                return;
            }
            // Cancel stays enabled; its handler simply ignores clicks while sending is true.
            sending = true; send.IsEnabled = box.IsEnabled = false; status.Text = Loc.T("bug.sending");
            // SubmitAsync catches request and cancellation failures itself, so a null result is
            // the only success signal.
            string? problem = await SubmitAsync(settings, text);
            sending = false;
            if (problem == null)
            {
                dialog.Close();
                Feedback.Overlay(Loc.T("bug.bug.report.sent"), Loc.T("bug.thanks.it.helps.a.lot"), settings, false);
            }
            else
            {
                // Re-enabled so the person can retry; their text is kept.
                send.IsEnabled = box.IsEnabled = true;
                status.Text = Loc.T("bug.couldn.t.send.it") + problem;
            }
        };
        cancel.Click += delegate
        {
            if (!sending)
            {
                dialog.Close();
            }
        };
        // Esc closes (Enter alone is a newline in the description box).
        dialog.PreviewKeyDown += delegate (object s, System.Windows.Input.KeyEventArgs e)
        {
            // Other keys are left unhandled so Enter still inserts a newline in the description
            // box.
            if (e.Key == System.Windows.Input.Key.Escape && !sending)
            {
                dialog.Close();
                e.Handled = true;
            }
        };
        dialog.Loaded += delegate
        {
            box.Focus();
        };

        // The Grid puts the hint over the box in the same cell, which is what makes the
        // placeholder overlay work.
        dialog.Content = new Border
        {
            Width = 480,
            Padding = new Thickness(24),
            CornerRadius = new CornerRadius(12),
            Background = Ui.Res("Surface"),
            BorderBrush = Ui.Res("Border"),
            BorderThickness = new Thickness(1),
            Child = new StackPanel
            {
                Children =
                {
                    heading,
                    new Grid { Children = { box, hint } },
                    privacy,
                    details,
                    status,
                    new DockPanel
                    {
                        Margin = new Thickness(0, 18, 0, 0),
                        Children =
                        {
                            actions,
                            new StackPanel { Orientation = Orientation.Horizontal, Children = { review, save } },
                        }
                    },
                }
            }
        };
        // Blocks until the dialog closes.
        dialog.ShowDialog();
    }

    /// <summary>Human-readable version schema: `1.2.3`.</summary>
    private static string Version()
    {
        Version? version = typeof(BugReport).Assembly.GetName().Version;
        return version is null ? "" : $"{version.Major}.{version.Minor}.{version.Build}";
    }

    /// <summary>Exactly the text that's sent (and written into a saved report): the shared diagnostics block.</summary>
    public static string DiagnosticsText(Settings settings)
    {
        try
        {
            return Diagnostics.Report(settings, App.RecorderStatus, version: Version());
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            // Any failure except out-of-memory becomes this text, so review, save and send still
            // go ahead with the message in place of the report.
            return "(diagnostics couldn't be collected: " + error.Message + ")";
        }
    }

    /// <summary>Writes the description and the report to a zip the person picked.</summary>
    public static void SaveZip(string path, string description, string details)
    {
        // ZipFile.Open in Create mode refuses an existing file, so a file the person chose to
        // overwrite is deleted first.
        if (System.IO.File.Exists(path))
        {
            System.IO.File.Delete(path);
        }
        using ZipArchive archive = ZipFile.Open(path, ZipArchiveMode.Create);
        // The first entry's writer is disposed before the second entry is created, because a zip
        // in Create mode allows only one open entry stream at a time.
        using (var writer = new System.IO.StreamWriter(archive.CreateEntry("what-happened.txt").Open()))
        {
            writer.Write(description);
        }
        // Declared after the archive, so it is disposed first and flushes its entry before the
        // archive itself is closed.
        using var detailsWriter = new System.IO.StreamWriter(archive.CreateEntry("details.txt").Open());
        detailsWriter.Write(details);
    }

    /// <summary>Posts the report to POV's server. Returns null on
    /// success, otherwise what went wrong for display.</summary>
    public static async System.Threading.Tasks.Task<string?> SubmitAsync(Settings settings, string description)
    {
        string version = Version();
        string details = DiagnosticsText(settings);
        try
        {
            using HttpRequestMessage request = new(HttpMethod.Post, "/api/bugs") { Content = JsonContent.Create(new { description, log = details, version }) };
            // The relative path "/api/bugs" depends on ShareClient.Http having a base address;
            // Account.Authorize gets the request before it is sent.
            Account.Authorize(request);
            using HttpResponseMessage response = await ShareClient.Http.SendAsync(request);
            if (response.IsSuccessStatusCode)
            {
                return null;
            }
            // Surface the server's actual reason when it sent one rather than a bare code.
            try
            {
                // A body that isn't JSON, or is empty, throws JsonException here and falls through
                // to the status-code message.
                JsonElement body = await response.Content.ReadFromJsonAsync<JsonElement>();
                if (body.TryGetProperty("message", out JsonElement msg))
                {
                    string? text = msg.GetString();
                    if (!string.IsNullOrEmpty(text))
                    {
                        return text;
                    }
                }
            }
            catch (Exception error) when (error is JsonException or NotSupportedException)
            {
                // Not JSON, nothing more specific to show.
            }
            // Example: a 503 reply with no usable message field produces the localized text with
            // 503 filled in.
            return Loc.F("bug.pov.s.server.answered.0", new object[] { (int)response.StatusCode });
        }
        catch (Exception error) when (error is HttpRequestException or TaskCanceledException)
        {
            // TaskCanceledException also covers the HTTP client's own timeout, so a stalled server
            // lands here too.
            return Loc.T("bug.pov.s.server.couldn.t.be");
        }
    }
}
