/*
 * Builds the live-streaming page as a WPF user control: a status card with one action button, live
 * counters and per-platform rows while streaming, a stream-title card, recent clips and a settings
 * link. Update is the single refresh entry point. It folds every value that affects the layout
 * into a "shape" string and rebuilds the children of body only when that string changes. Otherwise
 * it rewrites just the headline and counter text blocks it kept references to. ConnectAsync and
 * SetTitleAsync change titleMessage and titleBusy, which are part of the shape, and then call
 * Update so the page rebuilds around the new state.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;

namespace POV;

/// <summary>Streaming: one button, and a page that says what is happening.</summary>
public sealed class LivePage : UserControl
{
    /// <summary>
    /// A delegate rather than a value, so each Update reads whatever settings are current at that
    /// moment.
    /// </summary>
    private readonly Func<Settings> settings;
    private readonly Action openSettings;
    private readonly Action<string> openClip;
    /// <summary>
    /// Root of all page content; each rebuild clears it and refills it from scratch.
    /// </summary>
    private readonly StackPanel body = new() { MaxWidth = 760, Margin = new Thickness(48, 40, 48, 60) };
    /// <summary>
    /// Signature of the last rebuild. The joined shape always contains separators, so it never
    /// equals this empty start value and the first Update always builds.
    /// </summary>
    private string shape = "";

    // The numbers are refreshed while the stream is on, without rebuilding the rest of the page.
    private TextBlock headlineText = null!, liveFor = null!, bitrate = null!, frameRate = null!, dropped = null!, connection = null!;
    private Ellipse connectionDot = null!;
    /// <summary>
    /// Filled only when more than one output exists; ShowNumbers matches these rows to outputs by
    /// platform id.
    /// </summary>
    private readonly List<(string Platform, Ellipse Dot, TextBlock Text)> platformRows = new();
    /// <summary>
    /// Created once and moved into each rebuilt title card, so text being typed survives rebuilds.
    /// </summary>
    private readonly TextBox titleBox = new() { MaxLength = 140, Text = Live.Title, VerticalContentAlignment = VerticalAlignment.Center };
    /// <summary>
    /// Result text from the last connect or set-title attempt, shown under the title box; empty
    /// hides it.
    /// </summary>
    private string titleMessage = "";
    /// <summary>
    /// True while SetTitleAsync awaits, which relabels and disables the set button.
    /// </summary>
    private bool titleBusy;

    public LivePage(Func<Settings> settings, Action openSettings, Action<string> openClip)
    {
        this.settings = settings;
        this.openSettings = openSettings;
        this.openClip = openClip;

        Content = Pages.Themed(this, new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = body
        });
        // Builds the initial content so the page is never empty before the first external refresh.
        Update();
    }

    /// <summary>
    /// Can be called repeatedly: when nothing structural changed it only refreshes text, otherwise
    /// it discards and rebuilds the whole tree.
    /// </summary>
    public void Update()
    {
        var s = settings();
        var platform = Live.Platform;
        var chosen = Live.Platforms;
        var names = Live.Names(chosen);
        var state = Live.State;
        // Stats are read only while live; null here means no counters grid is built.
        var stats = Live.IsLive ? Live.Stats : null;

        // State only changes every few seconds; the numbers move every second.
        var shape = string.Join("|",
            state,
            Live.Starting,
            Live.Problem,
            Live.HasAudio,
            stats != null,
            Live.Clips.Count,
            s.LiveEnabled,
            Account.SignedIn,
            string.Join(",", chosen.Select(p => $"{p.Id}:{s.ChannelFor(p.Id)}:{!string.IsNullOrEmpty(LiveKey.Get(p.Id))}:{Live.ConnectedAs(p.Id)}")),
            s.LiveQuality,
            s.LiveHotkey,
            titleMessage,
            titleBusy,
            stats?.Outputs.Count ?? 0);
        // Same shape means the current tree is still correct, so only the moving text is
        // refreshed.
        if (shape == this.shape)
        {
            if (headlineText != null)
                headlineText.Text = Headline(state, names, stats);
            // liveFor exists only if stats were present at the last rebuild; since "stats != null"
            // is part of the shape, an equal shape means the grid is there.
            if (stats != null && liveFor != null)
                ShowNumbers(stats, state);
            return;
        }
        this.shape = shape;

        // The old controls belong to the discarded tree; resetting the references and rows means
        // only controls built in this pass get written later.
        body.Children.Clear();
        headlineText = liveFor = bitrate = frameRate = dropped = null!;
        connection = null!;
        connectionDot = null!;
        platformRows.Clear();

        var icon = Ui.Icon("\uE93E", 52, Live.IsLive ? "Record" : "TextSecondary");
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        body.Children.Add(icon);

        var headline = Ui.Text(Loc.T("live.pov.live"), 21, "Text", FontWeights.Bold);
        headline.HorizontalAlignment = HorizontalAlignment.Center;
        headline.Margin = new Thickness(0, 18, 0, 10);
        body.Children.Add(headline);

        var sub = Ui.Text(Loc.F("live.stream.to.0.and.keep.clipping", names), 14.5, "Text", null, true);
        sub.TextAlignment = TextAlignment.Center;
        sub.HorizontalAlignment = HorizontalAlignment.Center;
        sub.MaxWidth = 560;
        body.Children.Add(sub);
        body.Children.Add(new Border { Height = 30 });

        // Picks the first blocking requirement in order: sign-in, then the enabled setting, then
        // the first chosen platform with no stream key. Null means ready. With two platforms where
        // only the second lacks a key, the message names the second.
        var needed = !Account.SignedIn ? Loc.T("live.sign.in.with.discord.to.go")
            : !s.LiveEnabled ? Loc.T("live.turn.on.pov.live.in.settings")
            : chosen.FirstOrDefault(p => string.IsNullOrEmpty(LiveKey.Get(p.Id))) is { } missing
                ? Loc.F("live.add.your.0.stream.key.in", missing.Name) : null;

        var panel = new StackPanel();
        // The status dot colour follows the overall state; idle and failed fall through to the
        // muted colour.
        var headlineColor = state switch
        {
            LiveState.Live => "Record",
            LiveState.Struggling or LiveState.Reconnecting => "Warning",
            LiveState.Starting => "TextSecondary",
            _ => "TextMuted"
        };
        headlineText = Ui.Text(Headline(state, names, stats), 17, "Text", FontWeights.Bold);
        var statusRow = Ui.Row(new Ellipse
        {
            Width = 10, Height = 10, Fill = Brush(headlineColor),
            Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center
        }, headlineText);
        panel.Children.Add(statusRow);

        // The platform summary line shows only if a channel is set on any platform, the stream is
        // live, or several platforms are chosen.
        if (chosen.Any(p => s.ChannelFor(p.Id).Length > 0) || Live.IsLive || chosen.Count > 1)
        {
            // Joins names with their channel in brackets when set, then the quality, e.g. "A
            // (chan) · B · 720p 30 fps".
            var streaming = Ui.Text(string.Join(" · ", chosen.Select(p => p.Name + (s.ChannelFor(p.Id) is { Length: > 0 } id ? $" ({id})" : ""))) + " · " + QualityLabel(s.LiveQuality), 14, "TextSecondary", null, true);
            streaming.Margin = new Thickness(20, 4, 0, 0);
            panel.Children.Add(streaming);
        }
        // A reported problem always wins. While live the only note is the no-audio warning; when
        // not live it is the blocking requirement, if any.
        var detail = Live.Problem
            ?? (Live.IsLive ? (Live.HasAudio ? null : Loc.T("live.recording.is.paused.so.your.stream")) : needed);
        if (detail != null)
        {
            var more = Ui.Text(detail, 14, Live.Problem != null ? "Warning" : "TextSecondary", null, true);
            more.Margin = new Thickness(20, 10, 0, 0);
            panel.Children.Add(more);
        }

        // The action sits against the right edge, the status block beside it.
        Button action;
        // One button whose job depends on state: end when live, sign in when signed out, open
        // settings when something is missing, otherwise go live.
        if (Live.IsLive)
            action = Ui.Button(Loc.T("live.end.stream"), "\uE71A", "BaseButton", () => App.ToggleLive());
        else if (!Account.SignedIn)
            action = Ui.Button(Loc.T("live.sign.in.with.discord"), null, "AccentButton", () => PeopleUi.SignInAsync());
        else if (needed != null)
            action = Ui.Button(Loc.T("live.open.pov.live.settings"), "\uE713", "AccentButton", openSettings);
        else
            action = Ui.Button(Live.Starting ? Loc.T("live.going.live") : Loc.T("live.go.live"), "\uE93E", "AccentButton", () => App.ToggleLive());
        // Disabled while a start is in progress, so the toggle cannot be pressed again mid-start.
        action.IsEnabled = !Live.Starting;
        action.HorizontalAlignment = HorizontalAlignment.Right;
        action.VerticalAlignment = VerticalAlignment.Center;

        // The button is docked right and added first; the panel, as the last child, fills the
        // remaining width.
        var topRow = new DockPanel();
        DockPanel.SetDock(action, Dock.Right);
        topRow.Children.Add(action);
        topRow.Children.Add(panel);
        var flow = new StackPanel { Children = { topRow } };

        if (stats != null)
        {
            // Five equal columns: time live, bitrate, frame rate, skipped frames and connection
            // quality.
            var numbers = new UniformGrid { Columns = 5, Margin = new Thickness(0, 22, 0, 0) };
            // Each Number call hands back its value text block so ShowNumbers can update it
            // without a rebuild.
            numbers.Children.Add(Number(Loc.T("live.live.for"), "", out liveFor));
            numbers.Children.Add(Number("Bitrate", "", out bitrate));
            numbers.Children.Add(Number(Loc.T("live.frame.rate"), "", out frameRate));
            numbers.Children.Add(Number(Loc.T("live.skipped.frames"), "", out dropped));
            connectionDot = new Ellipse { Width = 12, Height = 12, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
            connection = Ui.Text("", 20, "Text", FontWeights.Bold);
            numbers.Children.Add(new StackPanel
            {
                Children =
                {
                    Ui.Row(connectionDot, connection),
                    Ui.Text(Loc.T("live.connection"), 13, "TextSecondary", null, false)
                }
            });
            flow.Children.Add(numbers);

            // Per-platform rows are only worth showing when the stream goes to more than one
            // output.
            if (stats.Outputs.Count > 1)
            {
                var rows = new StackPanel { Margin = new Thickness(0, 18, 0, 0) };
                foreach (var output in stats.Outputs)
                {
                    var dot = new Ellipse { Width = 9, Height = 9, Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center };
                    var platformName = Ui.Text(output.Name, 14.5, "Text", FontWeights.SemiBold, false);
                    platformName.Width = 90;
                    var status = Ui.Text("", 14, "TextSecondary", null, true);
                    var row = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
                    DockPanel.SetDock(dot, Dock.Left);
                    DockPanel.SetDock(platformName, Dock.Left);
                    row.Children.Add(dot);
                    row.Children.Add(platformName);
                    row.Children.Add(status);
                    rows.Children.Add(row);
                    // Stores the platform id with its dot and status text so later ticks can
                    // recolour and reword them in place.
                    platformRows.Add((output.Platform, dot, status));
                }
                flow.Children.Add(rows);
            }

            // Fills the fresh grid at once rather than leaving blank values until the next
            // refresh.
            ShowNumbers(stats, state);
        }

        if (Live.IsLive)
        {
            // When a live hotkey is set, the tip names both it and the clip hotkey; otherwise only
            // the clip hotkey.
            var tip = Ui.Text(s.LiveHotkey.Length > 0
                ? Loc.F("live.0.ends.the.stream.1.still", s.LiveHotkey, s.Hotkey)
                : Loc.F("live.0.still.saves.clips.while.you", s.Hotkey), 13.5, "TextMuted");
            tip.Margin = new Thickness(0, 18, 0, 0);
            flow.Children.Add(tip);
        }

        body.Children.Add(Pages.Card(flow, 22));

        if (Account.SignedIn && s.LiveEnabled)
        {
            // The title card appears only if at least one chosen platform supports titles.
            if (chosen.FirstOrDefault(p => Live.TitleSupported(p.Id)) is { } titlePlatform)
                body.Children.Add(TitleCard(titlePlatform, chosen));
        }

        var past = Live.Clips;
        if (past.Count > 0)
        {
            var heading = Ui.Text(Live.IsLive ? Loc.T("live.clips.from.this.stream") : Loc.T("live.clips.from.your.last.stream"), 16.5, "Text", FontWeights.Bold);
            heading.Margin = new Thickness(0, 26, 0, 12);
            body.Children.Add(heading);
            var list = new StackPanel();
            // Shows at most 20 clips, labelled by file name without extension; a click passes the
            // full path to openClip.
            foreach (var path in past.Take(20))
            {
                var button = Ui.Button(System.IO.Path.GetFileNameWithoutExtension(path), "\uE714", "GhostButton", () => openClip(path));
                button.HorizontalAlignment = HorizontalAlignment.Left;
                button.Margin = new Thickness(0, 0, 0, 4);
                list.Children.Add(button);
            }
            body.Children.Add(Pages.Card(list, 14));
        }

        var edit = Ui.Button(Loc.T("live.stream.settings"), "\uE713", "GhostButton", openSettings);
        edit.HorizontalAlignment = HorizontalAlignment.Center;
        edit.Margin = new Thickness(0, 22, 0, 0);
        body.Children.Add(edit);
    }

    /// <summary>Sets the stream's title on every platform that takes one from us.</summary>
    private FrameworkElement TitleCard(LivePlatform platform, IReadOnlyList<LivePlatform> chosen)
    {
        Live.ConnectedAs(platform.Id);
        // Title editing is possible only if some chosen platform both supports titles and is
        // connected.
        var able = chosen.Any(p => Live.TitleSupported(p.Id) && Live.ConnectedAs(p.Id) != null);
        var card = new StackPanel();
        var heading = Ui.Text(Loc.T("live.stream.title"), 16.5, "Text", FontWeights.Bold);
        heading.Margin = new Thickness(0, 0, 0, 12);
        card.Children.Add(heading);

        (titleBox.Parent as Panel)?.Children.Remove(titleBox);
        titleBox.Style = (Style)Application.Current.FindResource("Input");
        titleBox.Height = 40;
        titleBox.FontSize = 14.5;
        titleBox.IsEnabled = able;
        // While a request is running the button shows a busy label and is disabled through the
        // line below.
        var set = Ui.Button(titleBusy ? Loc.T("live.setting") : Loc.T("live.set.title"), null, "AccentButton", () => SetTitleAsync());
        set.IsEnabled = able && !titleBusy;
        set.Margin = new Thickness(10, 0, 0, 0);
        var titleRow = new DockPanel();
        DockPanel.SetDock(set, Dock.Right);
        titleRow.Children.Add(set);
        titleRow.Children.Add(titleBox);
        card.Children.Add(titleRow);

        if (titleMessage.Length > 0)
        {
            var message = Ui.Text(titleMessage, 13.5, "TextSecondary", null, true);
            message.Margin = new Thickness(0, 8, 0, 0);
            card.Children.Add(message);
        }

        // One row per title-capable platform: a disconnect button with the account name when
        // connected, otherwise a connect button with a prompt.
        foreach (var each in chosen.Where(p => Live.TitleSupported(p.Id)))
        {
            var row = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
            var connected = Live.ConnectedAs(each.Id);
            if (connected != null)
            {
                var disconnect = Ui.Button(Loc.T("live.disconnect"), null, "GhostButton", () => Live.DisconnectAsync(each.Id));
                DockPanel.SetDock(disconnect, Dock.Right);
                row.Children.Add(disconnect);
                row.Children.Add(Ui.Text(Loc.F("live.connected.to.0.as.1.the", each.Name, connected), 13.5, "TextMuted", null, true));
            }
            else
            {
                var connect = Ui.Button(Loc.F("live.connect.0", each.Name), null, "BaseButton", () => ConnectAsync(each));
                DockPanel.SetDock(connect, Dock.Right);
                row.Children.Add(connect);
                row.Children.Add(Ui.Text(Loc.F("live.connect.your.0.account.so.pov", each.Name), 13.5, "TextMuted", null, true));
            }
            card.Children.Add(row);
        }

        // An extra note is added when a chosen platform has the id "youtube".
        if (chosen.Any(p => p.Id == "youtube"))
        {
            var note = Ui.Text(Loc.T("live.youtube.s.title.is.set.on"), 13, "TextMuted", null, true);
            note.Margin = new Thickness(0, 10, 0, 0);
            card.Children.Add(note);
        }
        var result = Pages.Card(card, 22);
        result.Margin = new Thickness(0, 16, 0, 0);
        return result;
    }

    private async Task ConnectAsync(LivePlatform platform)
    {
        // The same token source is handed to the code window, and the token goes to the connect
        // call.
        using var cancel = new CancellationTokenSource();
        System.Windows.Window? waiting = null;
        // The callback keeps the window it opens so it can be closed once the connect call
        // returns.
        var result = await Live.ConnectAsync(platform.Id,
            code => waiting = PeopleUi.CodeWindow("Connect " + platform.Name, code, cancel),
            cancel.Token);
        waiting?.Close();
        // A null result clears the message; any other string is shown in the title card.
        titleMessage = result ?? "";
        // titleMessage and each platform's connected account are both part of the shape, so this
        // rebuilds the title card.
        Update();
    }

    /// <summary>Updates the running counters without rebuilding the layout around them.</summary>
    private void ShowNumbers(LiveStats stats, LiveState state)
    {
        liveFor.Text = Duration(stats.Live);
        // Kbps is divided by 1000 for Mbps, e.g. 6000 becomes 6.0.
        bitrate.Text = Loc.F("live.0.0.0.mbps", stats.Kbps / 1000.0);
        frameRate.Text = Loc.F("live.0.0.fps", stats.Fps);
        // 30 dropped of 6000 frames gives "30 (0.5%)"; Math.Max keeps a zero frame count from
        // dividing by zero.
        dropped.Text = stats.Dropped == 0 ? "0" : $"{stats.Dropped:N0} ({100.0 * stats.Dropped / Math.Max(1, stats.Frames):0.0}%)";

        // Reconnecting shows a dash. Otherwise congestion below 0.25 is Good, below 0.75 is Busy,
        // and anything else is Poor, so 0.5 reads Busy in the warning colour.
        var (dot, word) = state == LiveState.Reconnecting ? ("TextMuted", "—")
            : stats.Congestion < 0.25 ? ("Accent", "Good")
            : stats.Congestion < 0.75 ? ("Warning", "Busy") : ("Danger", "Poor");
        connectionDot.Fill = Brush(dot);
        connection.Text = word;

        foreach (var (id, rowDot, text) in platformRows)
        {
            // A row whose platform is missing from this tick's outputs keeps its previous look.
            var output = stats.Outputs.FirstOrDefault(o => o.Platform == id);
            if (output == null) continue;
            rowDot.Fill = Brush(output.State switch
            {
                LiveState.Live => "Record",
                LiveState.Struggling or LiveState.Reconnecting => "Warning",
                LiveState.Failed => "Danger",
                _ => "TextSecondary"
            });
            // The countdown rounds up, so 2.1 seconds left shows as 3. Once the retry time has
            // passed, plain "Reconnecting…" is shown.
            text.Text = output.State switch
            {
                LiveState.Live => Loc.F("live.live.0.0.0.mbps", output.Kbps / 1000.0)
                    + (output.Dropped > 0 ? $" · {output.Dropped:N0} skipped" : ""),
                LiveState.Struggling => Loc.F("live.live.upload.behind.0.0.0", output.Kbps / 1000.0, output.Dropped),
                LiveState.Reconnecting => output.ReconnectAt > DateTime.UtcNow
                    ? Loc.F("live.reconnecting.in.0.0.s.attempt",
                        Math.Ceiling((output.ReconnectAt - DateTime.UtcNow).TotalSeconds), output.ReconnectAttempt)
                    : "Reconnecting…",
                LiveState.Failed => "Stopped: " + (output.Problem ?? "it couldn't connect."),
                _ => "Connecting…"
            };
        }
    }

    /// <summary>
    /// When struggling with several outputs and some are neither live nor struggling, the headline
    /// names only the platforms still up; with three outputs and one failed, it lists the other
    /// two.
    /// </summary>
    private static string Headline(LiveState state, string names, LiveStats? stats) => state switch
    {
        LiveState.Live => Loc.F("live.live.on.0", names),
        LiveState.Struggling when stats?.Outputs is { Count: > 1 }
            && stats.Outputs.Count(o => o.State is LiveState.Live or LiveState.Struggling) < stats.Outputs.Count => Loc.F("live.live.on.0",
            Live.Names(stats.Outputs.Where(o => o.State is LiveState.Live or LiveState.Struggling)
                .Select(o => LivePlatform.All.First(p => p.Id == o.Platform)))),
        LiveState.Struggling => Loc.F("live.live.on.0.struggling", names),
        LiveState.Reconnecting => Live.Reconnect is var (at, attempt) && attempt > 0 && at > DateTime.UtcNow
            ? Loc.F("live.reconnecting.in.0.0.s.attempt", Math.Ceiling((at - DateTime.UtcNow).TotalSeconds), attempt) : "Reconnecting…",
        LiveState.Starting => Loc.F("live.connecting.to.0", names),
        LiveState.Failed => Loc.T("live.stream.ended"),
        _ => Live.Starting ? Loc.F("live.going.live.on.0", names) : Loc.T("live.not.live")
    };

    /// <summary>
    /// Any unrecognised or empty quality value falls back to the 720p 30 fps label.
    /// </summary>
    public static string QualityLabel(string quality) => quality switch
    {
        "720p60" => "720p 60 fps",
        "1080p60" => "1080p 60 fps",
        _ => "720p 30 fps"
    };

    /// <summary>
    /// Below an hour gives M:SS, e.g. 4m7s is "4:07". An hour or more gives H:MM:SS, e.g.
    /// "1:05:03", with total hours so days are not wrapped.
    /// </summary>
    private static string Duration(TimeSpan t) => t.TotalHours >= 1
        ? $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}" : $"{t.Minutes}:{t.Seconds:00}";

    private static System.Windows.Media.Brush Brush(string key) => Ui.Res(key);

    /// <summary>
    /// The value sits in large bold text above a smaller label; the value block is returned through
    /// text for later updates.
    /// </summary>
    private static FrameworkElement Number(string label, string value, out TextBlock text)
    {
        text = Ui.Text(value, 20, "Text", FontWeights.Bold);
        return new StackPanel
        {
            Children = { text, Ui.Text(label, 13, "TextSecondary", null) }
        };
    }

    private async Task SetTitleAsync()
    {
        // Setting busy and clearing the message before Update shows the busy button before the
        // await.
        titleBusy = true; titleMessage = "";
        Update();
        var result = await Live.SetTitleAsync(titleBox.Text);
        titleBusy = false;
        // A null result counts as success and lists the connected title-capable platforms; any
        // other string is shown as returned.
        titleMessage = result ?? Loc.F("live.title.set.on.0",
            Live.Names(Live.Platforms.Where(p => Live.TitleSupported(p.Id) && Live.ConnectedAs(p.Id) != null)));
        Update();
    }
}
