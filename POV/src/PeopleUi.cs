/*
 * Builds the WPF pieces for sharing clips to Discord and tagging people in them: cached round
 * avatars, a device-code sign-in, a send flow that checks the clip, the account and the chosen
 * server before uploading, and a search-and-tag dialog. SendToDiscordAsync calls
 * EnsureSignedInAsync, which may call SignInAsync. SignInAsync gives CodeWindow to
 * Account.SignInAsync as the callback that shows the code, and closing that window cancels the
 * token the sign-in waits on. Avatar photos come from one process-wide cache keyed by URL, which
 * Avatar and the tag picker rows both use. Everything here creates WPF elements, so it runs on the
 * UI thread.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace POV;

/// <summary>
/// The Discord side of POV's sharing: avatars, signing in, sending a clip to a
/// server through the POV bot, and tagging people in a clip.
/// </summary>
public static class PeopleUi
{
    /// <summary>
    /// Keyed by the exact URL string, so each avatar URL is decoded once and every later caller
    /// gets the same BitmapImage. Nothing here ever removes an entry.
    /// </summary>
    static readonly ConcurrentDictionary<string, ImageSource?> AvatarCache = new();

    /// <summary>
    /// Returns null for anything that is not an absolute https URL, such as an empty string, a
    /// relative path or an http address. Avatar then shows only the letter badge.
    /// </summary>
    public static ImageSource? AvatarImage(string url)
    {
        // Only an https avatar ever loads over the network.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
            uri.Scheme != Uri.UriSchemeHttps) return null;
        // The factory runs only on a cache miss. Under concurrent misses for the same URL,
        // ConcurrentDictionary may run it more than once but keeps a single stored value.
        return AvatarCache.GetOrAdd(url, static u =>
        {
            var image = new BitmapImage();
            image.BeginInit();
            image.UriSource = new Uri(u);
            // Decodes at 128 pixels wide whatever size it is later drawn at, so a large source
            // picture costs no more memory than that.
            image.DecodePixelWidth = 128;
            // OnLoad reads the whole image once it arrives, so the cached bitmap holds its pixels
            // itself. For a web URI the download finishes after EndInit, which is why a badge sits
            // underneath.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.EndInit();
            return image;
        });
    }

    /// <summary>His Discord avatar as a round image, laid over a round badge with his
    /// first letter, so a card never shows empty space where a face is coming.</summary>
    public static FrameworkElement Avatar(PovUser user, double size)
    {
        // Layers stack in the order they are added: plain circle, then letter, then photo. The
        // photo therefore covers the letter once it has downloaded.
        var grid = new Grid { Width = size, Height = size };
        grid.Children.Add(new Ellipse { Fill = Ui.Res("Elevated") });
        // The first character of the name, upper-cased, e.g. "maria" gives "M", or "?" for an
        // empty name. At size 34 the font is 34 × 0.42 ≈ 14.3.
        grid.Children.Add(new TextBlock
        {
            Text = user.Name.Length > 0 ? user.Name[..1].ToUpperInvariant() : "?",
            FontSize = size * 0.42,
            FontWeight = FontWeights.Bold,
            Foreground = Ui.Res("TextSecondary"),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        });
        // The photo layer is added only when AvatarImage accepted the URL; otherwise the letter
        // badge is the whole avatar.
        if (AvatarImage(user.Avatar) is { } image)
            grid.Children.Add(new Ellipse { Fill = new ImageBrush(image) { Stretch = Stretch.UniformToFill } });
        return grid;
    }

    /// <summary>Sending to Discord needs the account: ask to sign in. True when the
    /// app may carry on signed in.</summary>
    public static async Task<bool> EnsureSignedInAsync(string reason)
    {
        // An already signed-in account returns at once with no dialog.
        if (Account.SignedIn) return true;
        var ask = Dialogs.Show(Application.Current.MainWindow,
            Loc.F("people.0.sign.in.with.discord.now", reason),
            Loc.T("people.sign.in"), MessageBoxButton.OKCancel, MessageBoxImage.Question);
        // The && short-circuits, so Cancel returns false without starting a sign-in, and OK
        // returns whatever SignInAsync reports.
        return ask == MessageBoxResult.OK && await SignInAsync();
    }

    /// <summary>Send one clip to a Discord server the user picks. A post can't be
    /// deleted or re-made, so the confirmation names the server first. A screenshot,
    /// a clip too big to share or one already posted there is told so before
    /// anything is uploaded.</summary>
    public static async Task SendToDiscordAsync(FrameworkElement anchor, ClipEntry entry,
        string ffmpeg, Action<string>? status = null)
    {
        var settings = App.CurrentSettings;
        // The checks run from cheapest and local to remote and final: screenshot, size, sign-in,
        // server list, pick, already posted, confirmation, and only then the upload.
        if (entry.IsImage)
        {
            Feedback.Overlay(Loc.T("people.only.video.clips.can.be.sent"),
                Loc.T("people.screenshots.can.t.be.posted.by"), settings);
            return;
        }
        // A clip too big to share at all is told so before anything else.
        if (ShareClient.TooBigToShare(entry.FilePath) is { } tooBig)
        {
            Feedback.Overlay(Loc.T("people.too.big.to.send"), tooBig, settings, error: true);
            return;
        }
        if (!await EnsureSignedInAsync(Loc.T("people.sending.a.clip.to.discord.needs"))) return;
        List<ShareClient.DiscordServer> servers;
        // Only HTTP failures and cancellations or timeouts are turned into an overlay here. Any
        // other exception goes on to the caller.
        try { servers = await ShareClient.DiscordServersAsync(); }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            Feedback.Overlay(Loc.T("people.couldn.t.load.your.servers"), e.Message, settings,
                error: true);
            return;
        }
        // An empty list ends the flow with an informational dialog rather than an empty menu.
        if (servers.Count == 0)
        {
            Dialogs.Show(Application.Current.MainWindow,
                Loc.T("people.none.of.your.discord.servers.has"),
                Loc.T("people.send.to.discord"), icon: MessageBoxImage.Information);
            return;
        }
        // Bridges the menu's events to the await below. Because every path uses TrySetResult, only
        // the first result counts, so an item's pick is not overwritten by the null that Closed
        // sets afterwards.
        var choice = new TaskCompletionSource<ShareClient.DiscordServer?>();
        var menu = new ContextMenu { PlacementTarget = anchor, Placement = System.Windows.Controls.Primitives.PlacementMode.Top };
        foreach (var server in servers)
        {
            // A MenuItem, since a ContextMenu eats a plain button's mouse-up and
            // never raises its Click.
            var item = new MenuItem { Header = server.Name };
            // Each handler captures its own server, since a foreach variable is fresh on every
            // pass.
            item.Click += (_, _) => choice.TrySetResult(server);
            menu.Items.Add(item);
        }
        // Whatever closes the menu without a pick resolves the choice as none —
        // a click off it, Escape. Deferred, so an item's Click lands first.
        menu.Closed += (_, _) => Application.Current.Dispatcher.BeginInvoke(
            () => choice.TrySetResult(null), DispatcherPriority.Background);
        // Opening the menu does not block; the method stays suspended at the await until an item
        // is clicked or the menu closes.
        menu.IsOpen = true;
        var picked = await choice.Task;
        // Null means the menu closed without a pick, and the flow stops silently.
        if (picked is null) return;
        // Already there — say so, rather than queue up a copy of a clip which can't
        // be removed once posted.
        if (ShareClient.Existing(entry.FilePath, picked.Id) is not null)
        {
            // Existing found a record for this file on the picked server id, so nothing is
            // uploaded.
            Feedback.Overlay(Loc.T("people.already.sent"),
                Loc.F("people.this.clip.is.already.posted.in", picked.Name),
                settings);
            return;
        }
        // Only OK continues. okText relabels that button "Send", and the message is three
        // localized pieces joined together.
        if (Dialogs.Show(Application.Current.MainWindow,
                Loc.F("people.send.0.to.1", entry.DisplayTitle, picked.Name) +
                Loc.T("people.the.pov.bot.will.post.it") +
                Loc.T("people.you.can.t.delete.the.post"),
                Loc.T("people.send.to.discord"), MessageBoxButton.OKCancel,
                icon: MessageBoxImage.Warning, okText: "Send") != MessageBoxResult.OK)
            return;
        // A Progress created on the UI thread posts each report back to it, so status is called on
        // the UI thread. A report of 0.42 shows as about "Uploading 42%".
        var progress = new Progress<double>(p => status?.Invoke($"Uploading {p:P0}"));
        try
        {
            // The finally block below clears the status with an empty string whether the upload
            // succeeds or fails.
            status?.Invoke("Uploading…");
            // default passes no cancellation token, and picked.Id selects the server to post to.
            await ShareClient.ShareAsync(entry, ffmpeg, progress, default, picked.Id);
            Feedback.Overlay(Loc.T("people.sent.to.discord"),
                Loc.F("people.posted.in.0", picked.Name), settings);
        }
        catch (Exception e) when (e is HttpRequestException or IOException or
                                  InvalidOperationException or TaskCanceledException)
        {
            // Any other caught exception shows its own message as the reason.
            var reason = e is TaskCanceledException
                // HttpClient's own clock gave out.
                ? Loc.T("people.the.upload.timed.out")
                : e.Message;
            Feedback.Overlay(Loc.F("people.couldn.t.send.to.0", picked.Name), reason,
                settings, error: true);
        }
        finally { status?.Invoke(""); }
    }

    /// <summary>Device-login: a code shown in a little window while he approves it
    /// in the browser. Cancelling that window drops the wait. False if he did not get
    /// signed in.</summary>
    public static async Task<bool> SignInAsync()
    {
        var settings = App.CurrentSettings;
        // One source is shared by the code window, whose Closed handler cancels it, and by
        // Account.SignInAsync. It is disposed when this method returns, which is why that handler
        // swallows ObjectDisposedException.
        using var cancel = new CancellationTokenSource();
        Window? waiting = null;
        try
        {
            // The callback keeps the window it opens, so it can be closed after success or
            // failure.
            var user = await Account.SignInAsync(
                code => waiting = CodeWindow(Loc.T("people.sign.in.with.discord"), code, cancel),
                cancel.Token);
            // Closing the window fires its Closed handler, which cancels the token even though the
            // sign-in has already returned.
            waiting?.Close();
            Feedback.Overlay(Loc.F("people.signed.in.as.0", user.Name),
                Loc.T("people.your.shared.clips.now.show.your"), settings);
            return true;
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested) { return false; }
        catch (Exception e) when (e is HttpRequestException or TimeoutException
                                  or TaskCanceledException or Win32Exception)
        {
            // The user's own cancel has already returned false in the catch above with no overlay.
            // A TaskCanceledException without a cancel request fails that catch's filter and lands
            // here instead.
            waiting?.Close();
            Feedback.Overlay(Loc.T("people.couldn.t.sign.in"), e.Message, settings, error: true);
            return false;
        }
    }

    /// <summary>The little window holding the code Discord's login wants typed.</summary>
    internal static Window CodeWindow(string title, string code, CancellationTokenSource cancel)
    {
        // Its own window, not Dialogs.Show: there's nothing to answer here, just a code
        // to read while the app waits and a Cancel. And no Owner when the main window
        // isn't visible, since an owned window would not show then.
        var heading = Ui.Text(title, 18, "Text", FontWeights.Bold);
        heading.Margin = new Thickness(0, 0, 0, 10);
        var codeText = Ui.Text(code, 40, "Text", FontWeights.ExtraBold);
        codeText.Margin = new Thickness(0, 12, 0, 12);
        codeText.HorizontalAlignment = HorizontalAlignment.Center;
        codeText.FontFamily = new System.Windows.Media.FontFamily("Consolas");
        var mainWindow = Application.Current.MainWindow;
        // The main window becomes the owner only when it exists and is visible; otherwise the
        // window stands alone.
        var owner = mainWindow is not null && mainWindow.IsVisible ? mainWindow : null;
        Window? dialog = null;
        // The handler reads dialog only when clicked, after the window has been assigned below;
        // until then dialog is null.
        var cancelButton = Ui.Button(Loc.T("people.cancel"), null, "BaseButton", () => dialog?.Close());
        cancelButton.MinWidth = 84;
        cancelButton.HorizontalAlignment = HorizontalAlignment.Right;
        cancelButton.Margin = new Thickness(0, 20, 0, 0);
        // An unowned window gets a taskbar entry and stays topmost so it can still be found.
        // ShowActivated false keeps focus where it is, such as in the browser.
        dialog = new Window
        {
            Owner = owner,
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = Brushes.Transparent,
            ResizeMode = ResizeMode.NoResize,
            SizeToContent = SizeToContent.WidthAndHeight,
            ShowInTaskbar = owner is null,
            Title = title,
            Topmost = owner is null,
            WindowStartupLocation = owner is not null
                ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
            ShowActivated = false,
            Content = new Border
            {
                Width = 400,
                Padding = new Thickness(26),
                CornerRadius = new CornerRadius(12),
                Background = Ui.Res("Surface"),
                BorderBrush = Ui.Res("Border"),
                BorderThickness = new Thickness(1),
                Child = new StackPanel
                {
                    Children =
                    {
                        heading,
                        Ui.Text(Loc.T("people.your.browser.asks.you.to.approve"), 14.5, "TextSecondary", italic: true),
                        codeText,
                        Ui.Text(Loc.T("people.if.the.codes.don.t.match"),
                            13, "TextMuted", italic: true),
                        cancelButton
                    }
                }
            }
        };
        // Any way of closing it, whether the Cancel button or SignInAsync closing it, cancels the
        // shared token.
        dialog.Closed += (_, _) => { try { cancel.Cancel(); } catch (ObjectDisposedException) { } };
        dialog.MouseLeftButtonDown += (_, e) =>
        {
            // Dragging works from anywhere except a press that starts on a Button. DragMove throws
            // InvalidOperationException if the left button is no longer down, so that case is
            // ignored.
            if (e.OriginalSource is not Button)
                try { dialog.DragMove(); } catch (InvalidOperationException) { }
        };
        // Show, not ShowDialog, so the caller's sign-in keeps running while the code is on screen.
        dialog.Show();
        return dialog;
    }

    /// <summary>Search-as-you-type against POV's directory, tap a face to tag or
    /// untag them. Any change is told to <paramref name="changed"/>.</summary>
    public static void TagPicker(string clip, Action changed)
    {
        var mainWindow = Application.Current.MainWindow;
        var owner = mainWindow is not null && mainWindow.IsVisible ? mainWindow : null;
        var search = new TextBox { Style = (Style)Application.Current.FindResource("Input"), FontSize = 15, Height = 42, VerticalContentAlignment = VerticalAlignment.Center };
        var hint = Ui.Text(Loc.T("people.search.by.discord.name"), 15, "TextMuted");
        // The hint sits in the same grid cell over the box. Being hit-test invisible lets clicks
        // reach the TextBox beneath it.
        hint.IsHitTestVisible = false;
        hint.Margin = new Thickness(14, 0, 0, 0);
        var status = Ui.Text("", 13.5, "TextSecondary", italic: true);
        status.Margin = new Thickness(2, 12, 0, 4);
        var results = new StackPanel();

        // It gets no action here; its Click handler is attached further down.
        var done = Ui.Button(Loc.T("people.done"), null, "AccentButton", null);
        done.HorizontalAlignment = HorizontalAlignment.Right;
        done.Margin = new Thickness(0, 18, 0, 0);

        var heading = Ui.Text(Loc.T("people.tag.people"), 18, "Text", FontWeights.Bold);
        heading.Margin = new Thickness(0, 0, 0, 4);
        var intro = Ui.Text(Loc.T("people.friends.show.up.here.once.they"), 13.5, "TextSecondary", italic: true);
        intro.Margin = new Thickness(0, 0, 0, 16);

        var dialog = new Window
        {
            Owner = owner,
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = Brushes.Transparent,
            ResizeMode = ResizeMode.NoResize,
            SizeToContent = SizeToContent.Height,
            Width = 460,
            ShowInTaskbar = false,
            Title = Loc.T("people.tag.people"),
            WindowStartupLocation = owner is not null
                ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
            Content = new Border
            {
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
                        intro,
                        new Grid { Children = { search, hint } },
                        status,
                        new ScrollViewer { MaxHeight = 360, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = results },
                        done
                    }
                }
            }
        };
        // found holds the latest search's results, and pending is the token source of the search
        // in flight. Render and Search share both.
        List<PovUser> found = [];
        CancellationTokenSource? pending = null;

        void Render()
        {
            results.Children.Clear();
            // Tagged people come first, then search results, de-duplicated by Id keeping the
            // first. A tagged person who also turns up in the search is shown once, in the tagged
            // part.
            List<PovUser> shown = [.. People.In(clip).Concat(found).GroupBy(u => u.Id).Select(g => g.First())];
            foreach (var u in shown)
            {
                // An untagged row gets an empty icon of the same 24 width, so names line up
                // whether or not there is a tick.
                var tick = Ui.Icon(People.IsTagged(clip, u.Id) ? POVIcons.Check : "", 15, "Accent");
                tick.Width = 24;
                var row = new DockPanel { Margin = new Thickness(8, 7, 8, 7) };
                DockPanel.SetDock(tick, Dock.Right);
                row.Children.Add(tick);
                var avatar = PeopleUi.Avatar(u, 34);
                avatar.Margin = new Thickness(0, 0, 12, 0);
                DockPanel.SetDock(avatar, Dock.Left);
                row.Children.Add(avatar);
                row.Children.Add(new StackPanel
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    Children =
                    {
                        Ui.Text(u.Name + (u.Id == Account.User?.Id ? " (you)" : ""), 15, "Text", FontWeights.SemiBold),
                        Ui.Text("@" + u.Username, 12.5, "TextSecondary")
                    }
                });
                var item = new Border
                {
                    CornerRadius = new CornerRadius(6),
                    Background = Brushes.Transparent,
                    Cursor = System.Windows.Input.Cursors.Hand,
                    Child = row
                };
                item.MouseEnter += (_, _) => item.Background = Ui.Res("SurfaceHover");
                item.MouseLeave += (_, _) => item.Background = Brushes.Transparent;
                var person = u;
                item.MouseLeftButtonUp += (_, _) =>
                {
                    // Toggles the tag, tells the caller, then rebuilds the list so the tick and
                    // row order follow the change.
                    People.Set(clip, person, !People.IsTagged(clip, person.Id));
                    changed();
                    Render();
                };
                results.Children.Add(item);
            }

            // "No one found" appears only when the list is empty and the status is not already
            // showing "searching" or an error.
            if (shown.Count == 0 && status.Text.Length == 0)
                status.Text = Loc.T("people.no.one.found");
        }

        async void Search()
        {
            // Cancels the previous search so its late answer can't replace the results of this
            // newer one.
            pending?.Cancel();
            var cts = pending = new CancellationTokenSource();
            status.Text = Loc.T("people.searching");
            try
            {
                var users = await Account.SearchAsync(search.Text.Trim(), cts.Token);
                // A search that finished after being cancelled drops its result.
                if (cts.IsCancellationRequested) return;
                found = users;
                status.Text = "";
            }
            catch (OperationCanceledException) { return; }
            catch (Exception e) when (e is HttpRequestException or JsonException)
            {
                // The error message replaces the status and the results empty. Render still runs,
                // so tagged people stay listed.
                status.Text = e.Message;
                found = [];
            }

            Render();
        }

        // Debounced, so a fast typist doesn't fire a search once per letter.
        var debounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
        // Stopping makes each pause fire once. If "a" and "b" are typed 100 ms apart, "b" restarts
        // the timer and a single search runs 300 ms after it.
        debounce.Tick += (_, _) => { debounce.Stop(); Search(); };
        search.TextChanged += (_, _) =>
        {
            // The hint shows only while the box is empty.
            hint.Visibility = search.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            debounce.Stop();
            debounce.Start();
        };

        done.Click += (_, _) => dialog.Close();
        dialog.PreviewKeyDown += (_, e) =>
        {
            // Return and Escape both just close; marking the key handled stops it going any
            // further.
            if (e.Key is System.Windows.Input.Key.Return or System.Windows.Input.Key.Escape)
            { dialog.Close(); e.Handled = true; }
        };
        // On load the box takes focus, tagged people appear at once, and a first search runs with
        // the still-empty text.
        dialog.Loaded += (_, _) => { search.Focus(); Render(); Search(); };
        // Blocks until the dialog closes.
        dialog.ShowDialog();
        // Cancels any search still in flight, so its result is dropped and the closed dialog is
        // not rendered into.
        pending?.Cancel();
    }
}
