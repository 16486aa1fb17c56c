/*
 * Shows clips that friends have shared with the signed-in account as a page of cards, each of
 * which can be watched or saved locally. The constructor builds a fixed header and hint once.
 * LoadAsync refills only the body panel on each Loaded event, showing a sign-in prompt, a
 * retryable error, an empty state or a grid of cards. Card builds each clip's thumbnail, sender,
 * expiry caption and actions. Its save handler downloads through FriendClips, then calls the
 * host's refreshLibrary callback and can open the friends album through openAlbum.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Button = System.Windows.Controls.Button;
using UserControl = System.Windows.Controls.UserControl;

namespace POV;

/// <summary>Friends' clips as a page: the authenticated inbox, thumbnails at a glance, each offering "save to my clips".</summary>
public sealed class FriendsPage : UserControl
{
    /// <summary>
    /// A delegate rather than a value, so a save reads the current ClipsFolder at click time.
    /// </summary>
    private readonly Func<Settings> settings;
    /// <summary>
    /// Invoked after each successful save so the host's clip library picks up the new file.
    /// </summary>
    private readonly Action refreshLibrary;
    private readonly Action<string> openAlbum;
    /// <summary>
    /// The only region LoadAsync rewrites; the header and hint above it stay in place across
    /// reloads.
    /// </summary>
    private readonly StackPanel body = new();

    public FriendsPage(Func<Settings> settings, Action refreshLibrary, Action<string> openAlbum)
    {
        this.settings = settings;
        this.refreshLibrary = refreshLibrary;
        this.openAlbum = openAlbum;

        StackPanel stack = new() { Margin = new Thickness(16, 24, 16, 30) };

        DockPanel header = new();
        Button saved = Ui.Button("Saved clips", "\uE8B7", "GhostButton",
            () => openAlbum(FriendClips.AlbumName));
        DockPanel.SetDock(saved, Dock.Right);
        header.Children.Add(saved);
        header.Children.Add(Ui.Text("Sent by friends", 24, "Text", FontWeights.Bold));
        stack.Children.Add(header);

        TextBlock hint = Ui.Text(Loc.T("friendspage.clips.your.friends.shared.with.you"), 14.5, "TextSecondary", wrap: true);
        hint.Margin = new Thickness(0, 6, 0, 22);
        stack.Children.Add(hint);
        stack.Children.Add(body);

        Content = Pages.Themed(this, Pages.Scroll(stack));
        // Loaded can fire again when the page is shown again, so the inbox is fetched each time;
        // LoadAsync clears body first so content does not stack.
        Loaded += (_, _) => _ = LoadAsync();
    }

    private async Task LoadAsync()
    {
        body.Children.Clear();
        if (!Account.SignedIn)
        {
            // The sign-in button reloads the page only when SignInAsync reports success; otherwise
            // the prompt stays as it is.
            body.Children.Add(Empty(Loc.T("friendspage.sign.in.to.see.clips.from"),
                Loc.T("friendspage.when.a.friend.tags.you.in"),
                Ui.Button(Loc.T("friendspage.sign.in.with.discord"), null, "AccentButton",
                    async () => { if (await PeopleUi.SignInAsync()) { await LoadAsync(); } })));
            return;
        }

        // Placeholder removed by the Clear on the error path or the one after a successful fetch.
        body.Children.Add(Ui.Text("Loading…", 14, "TextSecondary"));
        List<FriendClip> clips;
        try
        {
            clips = await FriendClips.InboxAsync();
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException)
        {
            body.Children.Clear();
            body.Children.Add(Empty(Loc.T("friendspage.couldn.t.load.clips"), Loc.T("friendspage.check.your.connection.and.try.again"),
                Ui.Button("Try again", null, "BaseButton", () => _ = LoadAsync())));
            return;
        }

        body.Children.Clear();
        if (clips.Count == 0)
        {
            body.Children.Add(Empty(Loc.T("friendspage.nothing.from.friends.right.now"), Loc.T("friendspage.when.a.friend.tags.you.in.2"),
                Ui.Button(Loc.T("friendspage.open.saved.clips"), null, "BaseButton",
                    () => openAlbum(FriendClips.AlbumName))));
            return;
        }

        UniformWrapPanel grid = new() { MinItemWidth = 300, Gap = 16 };
        foreach (FriendClip clip in clips)
        {
            grid.Children.Add(Card(clip));
        }
        body.Children.Add(grid);
    }

    private FrameworkElement Card(FriendClip clip)
    {
        Grid visual = new() { Background = Ui.Res("Surface") };
        try
        {
            // Only absolute https thumbnails are loaded; anything else leaves the plain Surface
            // background.
            if (Uri.TryCreate(clip.Thumbnail, UriKind.Absolute, out Uri? uri) && uri.Scheme == Uri.UriSchemeHttps)
            {
                visual.Children.Add(new System.Windows.Controls.Image
                {
                    Source = new BitmapImage(uri), Stretch = Stretch.UniformToFill,
                });
            }
        }
        catch (UriFormatException) { }               // a bad URL just shows no thumbnail
        // A zero or negative duration shows no badge; 75 seconds renders as "1:15".
        if (clip.Duration > 0)
        {
            visual.Children.Add(new System.Windows.Controls.Border
            {
                Style = (System.Windows.Style)System.Windows.Application.Current.FindResource("Badge"),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(8),
                Child = Ui.Text(TimeSpan.FromSeconds(clip.Duration).ToString(@"m\:ss"), 13, "Text", FontWeights.Bold),
            });
        }

        AspectBox media = new()
        {
            Cursor = System.Windows.Input.Cursors.Hand,
            Child = new System.Windows.Controls.Border { ClipToBounds = true, Child = visual },
        };
        // Clicking the thumbnail does the same as the Watch button.
        media.MouseLeftButtonUp += (_, _) => Open(clip.Url);

        TextBlock title = Ui.Text(clip.Title, 15.5, "Text", FontWeights.SemiBold);
        FrameworkElement from = clip.From != null
            ? Ui.Row(PeopleUi.Avatar(clip.From, 20), new System.Windows.Controls.Border { Width = 8 },
                     Ui.Text(clip.From.Name, 13.5, "TextSecondary"))
            : Ui.Row(Ui.Text("From a friend", 13.5, "TextSecondary"));

        // Expires is compared with UtcNow. With 2h 5m left the caption reads "expires in 2h 5m".
        // Once expired, both the truncated hours and the Minutes component go negative and are
        // clamped to 0, giving "0h 0m".
        TimeSpan remaining = clip.Expires - DateTime.UtcNow;
        // An empty Game drops the "Game · " prefix entirely.
        TextBlock caption = Ui.Text((clip.Game.Length > 0 ? clip.Game + " · " : "")
            + $"expires in {Math.Max(0, (int)remaining.TotalHours)}h {Math.Max(0, remaining.Minutes)}m", 12.5, "TextMuted");

        StackPanel info = new()
        {
            Margin = new Thickness(14, 12, 14, 0),
            Children = { title, from, caption },
        };
        from.Margin = new Thickness(0, 6, 0, 4);

        Button watch = Ui.Button("Watch", "\uE768", "GhostButton", () => Open(clip.Url));
        Button saveButton = Ui.Button(Loc.T("friendspage.save.to.my.clips"), "\uE896", "GhostButton");
        // Checked when the card is built so clips saved earlier show "Saved" straight away, with
        // the file path as tooltip.
        string? existing = FriendClips.SavedFile(clip.Id);
        void Saved(string path)
        {
            saveButton.Content = Ui.Row(Ui.Icon("\uE73E", 14, "Accent"), new System.Windows.Controls.Border { Width = 8 },
                                        Ui.Text("Saved", 14, "Text"));
            saveButton.ToolTip = path;
        }
        if (existing != null) { Saved(existing); }

        saveButton.Click += async (_, _) =>
        {
            // Rechecked at click time: once the clip is saved, the button opens the friends album
            // instead of downloading again.
            if (FriendClips.SavedFile(clip.Id) != null) { openAlbum(FriendClips.AlbumName); return; }
            // Disabled for the whole download so repeated clicks cannot start parallel saves; the
            // finally block re-enables it on success and on failure.
            saveButton.IsEnabled = false;
            TextBlock label = Ui.Text("Saving…", 14, "Text");
            saveButton.Content = label;
            try
            {
                // Created on the UI thread, so reports are marshalled back to it and can touch the
                // label. p is a fraction, so 0.42 shows as about "Saving 42%".
                Progress<double> progress = new(p => label.Text = $"Saving {p:P0}");
                // Saved replaces the progress label with the check-mark content and sets the
                // tooltip to the returned path.
                Saved(await FriendClips.SaveAsync(clip, settings().ClipsFolder, progress));
                refreshLibrary();
                Feedback.Overlay(Loc.T("friendspage.saved.to.your.clips"), Loc.F("friendspage.in.the.0.album", FriendClips.AlbumName), settings(), false);
            }
            catch (Exception e) when (e is HttpRequestException or IOException or TaskCanceledException)
            {
                // Restores the original label so the user can retry; the exception message is
                // shown in a dialog.
                saveButton.Content = Ui.Text(Loc.T("friendspage.save.to.my.clips"), 14, "Text");
                Dialogs.Show(Window.GetWindow(this), e.Message, "Save clip");
            }
            finally { saveButton.IsEnabled = true; }
        };

        DockPanel actions = new()
        {
            Margin = new Thickness(4, 8, 4, 6),
            Children = { watch, saveButton },
        };
        // DockPanel fills its last child by default, so saveButton takes the remaining width and
        // its Right alignment pushes it to the far edge.
        DockPanel.SetDock(watch, Dock.Left);
        saveButton.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;

        return new System.Windows.Controls.Border
        {
            CornerRadius = new CornerRadius(8), Background = Ui.Res("Surface"), ClipToBounds = true,
            Child = new StackPanel { Children = { media, info, actions } },
        };
    }

    private static void Open(string url)
    {
        // Only http and https open; AbsoluteUri hands the shell a normalised string, and
        // UseShellExecute lets the OS pick the default handler.
        if (Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) && uri.Scheme is "https" or "http")      // the URL comes from the server
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri.AbsoluteUri)
            {
                UseShellExecute = true,
            });
        }
    }

    /// <summary>
    /// Centred placeholder used for the signed-out, error and empty states; the button is optional
    /// and, when given, is centred under the text.
    /// </summary>
    private static FrameworkElement Empty(string heading, string message, Button? action = null)
    {
        StackPanel stack = new() { HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new Thickness(0, 110, 0, 0) };
        TextBlock icon = Ui.Icon("\uE8BD", 64, "TextMuted");
        icon.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
        stack.Children.Add(icon);
        TextBlock heading_text = Ui.Text(heading, 20, "Text", FontWeights.Bold);
        heading_text.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
        heading_text.Margin = new Thickness(0, 20, 0, 8);
        stack.Children.Add(heading_text);
        TextBlock description = Ui.Text(message, 14.5, "TextSecondary", wrap: true);
        description.TextAlignment = TextAlignment.Center;
        description.MaxWidth = 460;
        stack.Children.Add(description);
        if (action != null)
        {
            action.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            action.Margin = new Thickness(0, 20, 0, 0);
            stack.Children.Add(action);
        }
        return stack;
    }
}
