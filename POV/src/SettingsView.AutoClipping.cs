/*
 * Builds four settings pages: auto clipping, PC storage with its cloud card and drive usage bar,
 * privacy and security, plus a redraw hook for account changes. Each page method adds a header and
 * cards to the given StackPanel, and each Switch or Dropdown writes straight into a field of
 * `draft` through its setter lambda. Where a choice changes which rows exist, such as the gunfight
 * mode, an added sync folder or a new clips folder, the handler calls Render() to rebuild the page
 * from `draft`. Folder edits also call Changed() after updating `draft`.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Microsoft.Win32;

namespace POV;

public sealed partial class SettingsView : UserControl
{
    /// <summary>
    /// Fills the auto clipping page. The gunfight card is built from the current GunshotMode, so
    /// the rows it holds depend on the value in `draft` at render time.
    /// </summary>
    private void AutoClipping(StackPanel page)
    {
        Header(page, "\uE945", Loc.T("settings.auto.clipping"),
            Loc.T("settings.automatically.clip.your.best.moments.in"), learnMore: true);

        var basic = Card(page, Loc.T("settings.auto.clipping"));
        Row(basic, Loc.T("settings.auto.clipping"), Loc.T("settings.save.clips.automatically.when.something.happens"),
            Switch(draft.AutoClipEnabled, v => draft.AutoClipEnabled = v), enabled: true);
        // Each label maps to a length in seconds (10, 15, 20 or 30), which is stored as the
        // integer in AutoClipSeconds.
        Row(basic, Loc.T("settings.auto.clip.length"), null, Dropdown(
            [(Loc.T("settings.10.seconds"), 10), (Loc.T("settings.15.seconds"), 15), (Loc.T("settings.20.seconds"), 20), (Loc.T("settings.30.seconds"), 30)],
            draft.AutoClipSeconds, v => draft.AutoClipSeconds = v),
            enabled: true);
        Row(basic, Loc.T("settings.clip.deaths"), Loc.T("settings.also.save.a.clip.when.you"),
            Switch(draft.AutoClipDeaths, v => draft.AutoClipDeaths = v), enabled: true);

        // One switch per game, each bound to its own boolean in `draft`.
        var games = Card(page, Loc.T("settings.games"));
        Row(games, Loc.T("settings.counter.strike.2"), Loc.T("settings.kills.and.round.mvps"), Switch(draft.AutoClipCs2, v => draft.AutoClipCs2 = v), enabled: true);
        Row(games, Loc.T("settings.dota.2"), Loc.T("settings.kills"), Switch(draft.AutoClipDota2, v => draft.AutoClipDota2 = v), enabled: true);
        Row(games, Loc.T("settings.league.of.legends"), Loc.T("settings.kills.aces.dragons.barons.and.heralds"), Switch(draft.AutoClipLeague, v => draft.AutoClipLeague = v), enabled: true);
        Row(games, Loc.T("settings.minecraft"), Loc.T("settings.advancements"), Switch(draft.AutoClipMinecraft, v => draft.AutoClipMinecraft = v), enabled: true);

        var gunfights = Card(page, Loc.T("settings.gunfights"));
        // The description joins a formatted note, filled in with the GunshotClipper timing
        // constants, with a second sentence. The mode is stored as "off", "picked" or "all". Its
        // setter calls Render() because the rows below depend on the mode.
        Row(gunfights, Loc.T("settings.clip.gunfights"),
            Loc.F("settings.gunfights.note", GunshotClipper.SecondsBefore, GunshotClipper.SecondsAfter, GunshotClipper.QuietSeconds) + Loc.T("settings.pick.your.games.in.slower.games"), Dropdown(
            [(Loc.T("settings.off"), "off"), (Loc.T("settings.only.games.i.pick"), "picked"), (Loc.T("settings.all.games"), "all")],
            draft.GunshotMode, v => { draft.GunshotMode = v; Render(); }, 220),
            enabled: true);
        if (draft.GunshotMode == "all")
        {
            // Text-only row with no control, shown in "all" mode.
            Row(gunfights, Loc.T("settings.games.with.their.own.auto.clipping"),
                Loc.T("settings.counter.strike.2.dota.2.league"));
        }
        if (draft.GunshotMode == "picked")
        {
            // Games already picked, plus every game folder already in the library, plus the game currently being played.
            var names = new SortedSet<string>(draft.GunshotGames, StringComparer.OrdinalIgnoreCase);
            try
            {
                // Each subfolder of the clips folder is taken as a game name.
                foreach (var d in Directory.GetDirectories(draft.ClipsFolder))
                {
                    var g = Path.GetFileName(d);
                    // Skips names starting with a dot, folders with the Hidden attribute, and a
                    // folder named "Desktop" in any case.
                    if (!g.StartsWith('.') && !new DirectoryInfo(d).Attributes.HasFlag(FileAttributes.Hidden)
                                           && !g.Equals("Desktop", StringComparison.OrdinalIgnoreCase))
                    {
                        names.Add(g);
                    }
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            var current = App.CurrentGameName;
            if (current is not null)
            {
                // Adds the game being played so it can be picked before it has a folder.
                names.Add(current);
            }

            if (names.Count == 0)
            {
                // Placeholder shown when nothing was found; the loop below then adds no rows.
                Row(gunfights, Loc.T("settings.no.games.yet"), Loc.T("settings.games.show.up.here.once.pov"));
            }
            foreach (var game in names)
            {
                // The switch starts on if GunshotGames contains the name, ignoring case.
                Row(gunfights, game, null, Switch(draft.GunshotGames.Contains(game, StringComparer.OrdinalIgnoreCase), on =>
                {
                    // Every case variant is removed before any add, so turning a game on never
                    // creates a duplicate and turning it off clears all spellings. For example, a
                    // list holding "cs2" becomes "CS2" after the "CS2" row is switched on.
                    draft.GunshotGames.RemoveAll(g => g.Equals(game, StringComparison.OrdinalIgnoreCase));
                    if (on)
                    {
                        draft.GunshotGames.Add(game);
                    }
                }));
            }
        }
        if (draft.GunshotMode != "off")
        {
            // Sensitivity is only offered while gunfight clipping is on and is stored as "low",
            // "medium" or "high".
            Row(gunfights, Loc.T("settings.sensitivity"), Loc.T("settings.higher.catches.quieter.or.more.unusual"), Dropdown(
                [(Loc.T("settings.low"), "low"), (Loc.T("settings.medium"), "medium"), (Loc.T("settings.high"), "high")],
                draft.GunshotSensitivity, v => draft.GunshotSensitivity = v),
                enabled: true);
        }
        if (draft.GunshotMode != "off" && draft.KeepSeconds < 60)
        {
            // A read-only note with no control, shown only while gunfight clipping is on and
            // KeepSeconds is below 60.
            Row(gunfights, Loc.T("settings.replay.buffer.2"),
                Loc.F("settings.your.replay.buffer.is.0.seconds", draft.BufferSeconds) + Loc.T("settings.raise.it.under.recording.for.full"));
        }
    }

    /// <summary>
    /// Fills the storage page: folder path and limit, drive usage, external recorder folders, the
    /// cloud card, shared copy retention, cleanup and captions.
    /// </summary>
    private void PcStorage(StackPanel page)
    {
        Header(page, "\uE7F4", Loc.T("settings.pc.storage"), Loc.T("settings.choose.where.pov.stores.the.gameplay"), learnMore: true);

        var storage = Card(page, Loc.T("settings.storage.settings"));
        // The left star column holds the folder path and takes the spare width. The auto-sized
        // right column holds the storage limit.
        var grid = new Grid { Margin = new Thickness(0, 16, 0, 16) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var left = new StackPanel { Margin = new Thickness(0, 0, 24, 0) };
        left.Children.Add(Ui.Text(Loc.T("settings.capture.folder.location"), 15, "Text", FontWeights.SemiBold));
        var pathBox = new TextBox { Style = St("Input"), Text = draft.ClipsFolder, Margin = new Thickness(0, 10, 0, 0) };

        // Typed paths are applied when focus leaves the box. A path that does not exist or has
        // illegal characters is not kept, so a moved or deleted folder cannot end up saved.
        pathBox.LostKeyboardFocus += (_, _) =>
        {
            var typed = pathBox.Text.Trim();
            // An empty box or unchanged text does nothing, so clearing the box keeps the stored
            // folder.
            if (typed.Length == 0 || typed == draft.ClipsFolder)
            {
                return;
            }

            bool valid;
            try
            {
                // IsPathFullyQualified needs a drive root or UNC path. "Clips" and "C:Clips" fail,
                // while "D:\Clips" passes.
                valid = Path.IsPathFullyQualified(typed) && typed.IndexOfAny(Path.GetInvalidPathChars()) < 0;
            }
            catch (ArgumentException)
            {
                // Any ArgumentException from the checks counts as an invalid path.
                valid = false;
            }

            if (!valid)
            {
                Dialogs.Show(Window.GetWindow(this), "Type a full folder path, like D:\\Clips, or use Browse.", Loc.T("settings.capture.folder"));
                // Resets the box so it matches the folder still held in `draft`.
                pathBox.Text = draft.ClipsFolder;
                return;
            }

            draft.ClipsFolder = typed;
            Changed();
        };

        var browse = Outline(Loc.T("settings.browse"), () =>
        {
            // The picker opens at the current clips folder.
            var dialog = new OpenFolderDialog { InitialDirectory = draft.ClipsFolder, Title = Loc.T("settings.capture.folder") };
            if (dialog.ShowDialog(Window.GetWindow(this)) != true)
            {
                return;
            }
            draft.ClipsFolder = dialog.FolderName;
            // Setting the box to the same value as `draft` makes the next focus-loss handler
            // return early as unchanged.
            pathBox.Text = dialog.FolderName;
            Changed();
        });
        browse.Margin = new Thickness(10, 10, 0, 0);
        var pathRow = new DockPanel();
        // The browse button is docked right and added first, so the path box, as the last child,
        // fills the remaining width.
        DockPanel.SetDock(browse, Dock.Right);
        pathRow.Children.Add(browse);
        pathRow.Children.Add(pathBox);
        left.Children.Add(pathRow);
        grid.Children.Add(left);

        var limit = new StackPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        limit.Children.Add(Ui.Text(Loc.T("settings.local.storage.limit"), 15, "Text", FontWeights.SemiBold));
        // Values are gigabytes, with 0 labelled as no limit; the dropdown is 130 wide.
        var limitBox = Dropdown(
            [(Loc.T("settings.no.limit"), 0), (Loc.T("settings.25.gb"), 25), (Loc.T("settings.50.gb"), 50), (Loc.T("settings.100.gb"), 100), (Loc.T("settings.250.gb"), 250), (Loc.T("settings.500.gb"), 500)],
            draft.StorageLimitGb, v => draft.StorageLimitGb = v, 130);
        limitBox.Margin = new Thickness(0, 10, 0, 0);
        limit.Children.Add(limitBox);
        Grid.SetColumn(limit, 1);
        grid.Children.Add(limit);
        storage.Children.Add(grid);

        // The usage bar is computed once from the folder as it stands when the page is rendered.
        storage.Children.Add(DriveUsage(draft.ClipsFolder));

        var sync = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        sync.Children.Add(Outline(Loc.T("settings.sync.an.external.recorder"), () =>
        {
            var dialog = new OpenFolderDialog { Title = Loc.T("settings.recorder.or.clip.folder.to.import") };
            if (dialog.ShowDialog(Window.GetWindow(this)) != true)
            {
                return;
            }
            // Add only, so choosing a second recorder never wipes the first one's sync.
            if (!draft.ExtraLibraryFolders.Contains(dialog.FolderName, StringComparer.OrdinalIgnoreCase))
            {
                draft.ExtraLibraryFolders.Add(dialog.FolderName);
            }
            Changed();
            // Re-renders so the "Synced:" list in the row description shows the new folder.
            Render();
        }));

        // Lists the synced folders, comma separated, only when there is at least one.
        Row(storage, Loc.T("settings.external.recorders.import.locations"),
            Loc.T("settings.choose.another.recording.app.s.clip")
            + (draft.ExtraLibraryFolders.Count > 0 ? "\nSynced: " + string.Join(", ", draft.ExtraLibraryFolders) : ""),
            sync);

        // May add nothing; see CloudCard.
        CloudCard(page);

        var shared = Card(page, Loc.T("settings.shared.copies"));
        // Values are days to keep shared copies; 0 is labelled forever.
        Row(shared, Loc.T("settings.keep.shared.copies"), Loc.T("settings.the.discord.sized.and.9.16"), Dropdown(
            [(Loc.T("settings.1.week"), 7), (Loc.T("settings.2.weeks"), 14), (Loc.T("settings.1.month"), 30), (Loc.T("settings.forever"), 0)],
            draft.KeepSharedDays, v => draft.KeepSharedDays = v, 160),
            enabled: true);

        var cleanup = Card(page, Loc.T("settings.storage.management"));
        Row(cleanup, Loc.T("settings.automatically.delete.oldest.files"),
            Loc.T("settings.when.you.are.over.your.configured"),
            Switch(draft.AutoDeleteOldest, v => draft.AutoDeleteOldest = v), enabled: true);

        var captions = Card(page, Loc.T("settings.auto.captions"));
        // The model entry follows the chosen accuracy. A size on disk above 0 is treated as
        // downloaded and is the only case that shows a Remove button.
        var model = ModelFiles.Captions(draft.CaptionsModel);
        var onDisk = ModelFiles.SizeOnDisk(model);
        Row(captions, Loc.T("settings.captions.model"),
            onDisk > 0 ? Loc.F("settings.0.on.this.pc", model.SizeText) : Loc.F("settings.downloads.the.first.time.you.make", model.SizeText),
            onDisk > 0 ? Outline(Loc.T("settings.remove"), () =>
            {
                ModelFiles.Remove(model);
                // Re-renders so the row switches to the download-on-first-use text.
                Render();
            }) : null);
        Row(captions, Loc.T("settings.accuracy"), Loc.T("settings.better.and.best.are.more.accurate"), Dropdown(
            [(Loc.T("settings.standard.60.mb"), "base"), (Loc.T("settings.better.190.mb"), "small"), (Loc.T("settings.best.574.mb"), "turbo")],
            draft.CaptionsModel, v => draft.CaptionsModel = v, 200, true),
            enabled: true);
        Row(captions, Loc.T("settings.language"), Loc.T("settings.any.language.is.recognised.by.itself"), Dropdown(
            [(Loc.T("settings.any.automatic"), "auto"), (Loc.T("settings.english"), "en"), (Loc.T("settings.spanish"), "es"), (Loc.T("settings.portuguese"), "pt"),
             (Loc.T("settings.german"), "de"), (Loc.T("settings.french"), "fr"), (Loc.T("settings.russian"), "ru"), (Loc.T("settings.italian"), "it"),
             (Loc.T("settings.polish"), "pl"), (Loc.T("settings.turkish"), "tr"), (Loc.T("settings.japanese"), "ja"), (Loc.T("settings.korean"), "ko"),
             (Loc.T("settings.chinese"), "zh"), (Loc.T("settings.arabic"), "ar")],
            draft.CaptionsLanguage, v => draft.CaptionsLanguage = v),
            enabled: true);
        // The translate-to-English switch is built only when the model is not "turbo".
        if (draft.CaptionsModel != "turbo")
        {
            Row(captions, Loc.T("settings.write.them.in.english"), Loc.T("settings.translates.speech.in.other.languages.into"),
                Switch(draft.CaptionsTranslate, v => draft.CaptionsTranslate = v), enabled: true);
        }
        Row(captions, Loc.T("settings.listen.to"), Loc.T("settings.your.microphone.only.or.voice.chat"), Dropdown(
            [(Loc.T("settings.my.microphone"), "mic"), (Loc.T("settings.microphone.and.voice.chat"), "mic+voice")],
            draft.CaptionsVoices, v => draft.CaptionsVoices = v, 220),
            enabled: true);
        Row(captions, Loc.T("settings.use.the.graphics.card"), Loc.T("settings.quicker.while.pov.is.recording.a"),
            Switch(draft.CaptionsUseGpu, v => draft.CaptionsUseGpu = v), enabled: true);
        Row(captions, Loc.T("settings.hide.swear.words"), Loc.T("settings.shows.f.instead.you.can.change"),
            Switch(draft.CaptionsCensor, v => draft.CaptionsCensor = v), enabled: true);
    }

    // The cloud card stays out of the way unless a cloud app is installed or already holds the clips folder.
    private void CloudCard(StackPanel page)
    {
        // Detects installed cloud apps and checks whether one of them holds the current clips
        // folder.
        var clouds = CloudFolders.Detect();
        var holding = CloudFolders.Holding(draft.ClipsFolder, clouds);
        if (clouds.Count == 0 && holding is null)
        {
            return;
        }

        var card = Card(page, Loc.T("settings.cloud"));
        // When a cloud already holds the folder, the card shows its status and the
        // free-local-copies switch, then returns before any per-cloud buttons are offered.
        if (holding is not null)
        {
            Row(card, Loc.F("settings.your.clips.are.in.0", holding.Name),
                CloudFolders.IsRunning(holding)
                    ? Loc.T("settings.they.upload.by.themselves.shared.copies")
                    : Loc.F("settings.0.isn.t.running.so.clips", holding.Name));
            Row(card, Loc.T("settings.free.local.copies"),
                Loc.F("settings.once.a.clip.has.uploaded.0", holding.Name), Switch(draft.CloudFreeLocalCopies, v => draft.CloudFreeLocalCopies = v));
            return;
        }

        foreach (var cloud in clouds)
        {
            // The target is a "POV" folder under each cloud's root; a root of "E:\Cloud" gives
            // "E:\Cloud\POV".
            var target = Path.Combine(cloud.Root, "POV");
            Row(card, Loc.F("settings.save.to.0", cloud.Name), Loc.F("settings.new.clips.go.to.0.clips", target),
                Outline(Loc.T("settings.use") + cloud.Name, () =>
                {
                    // Moves the clips folder into the cloud, turns on freeing local copies, and
                    // rebuilds the page so the path box and cards show the new folder.
                    draft.ClipsFolder = target;
                    draft.CloudFreeLocalCopies = true;
                    Changed();
                    Render();
                }));
        }
    }

    /// <summary>Three-part space indicator: space used by clips, space used by other files on the drive, and free space.</summary>
    private UIElement DriveUsage(string folder)
    {
        var result = new StackPanel { Margin = new Thickness(0, 0, 0, 16) };
        try
        {
            // The drive comes from the folder's root. A null or unusable root throws an
            // ArgumentException, which the outer catch handles.
            var drive = new DriveInfo(Path.GetPathRoot(folder)!);
            long clips = 0;
            try
            {
                // Sums every file under the folder recursively. If that fails, clips stays 0 and
                // the bar still draws.
                clips = new DirectoryInfo(folder).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* size unknown */ }

            // TotalSize throws IOException for a drive that is not ready, which sends control to
            // the fallback message.
            var total = drive.TotalSize;
            var free = drive.AvailableFreeSpace;
            // Other space is the remainder, clamped at 0 so a star width is never negative. For
            // example, a total of 1000 GB with 300 GB free and 200 GB of clips gives 500 GB of
            // other files.
            var other = Math.Max(0, total - free - clips);

            result.Children.Add(Ui.Text(Loc.F("settings.drive.0", drive.Name), 15, "Text", FontWeights.SemiBold));
            var numbers = new TextBlock { FontSize = 14, Foreground = Ui.Res("TextSecondary"), Margin = new Thickness(0, 4, 0, 10) };
            numbers.Inlines.Add(Loc.F("settings.free.of.total.available", ClipLibrary.FormatSize(free), ClipLibrary.FormatSize(total)));
            // Below 10% free the line adds an orange note. For example, a 1000 GB drive with 90 GB
            // free shows it.
            if (free < total * 0.10)
            {
                numbers.Inlines.Add(new Run(" (almost full)") { Foreground = new SolidColorBrush(Color.FromRgb(255, 140, 66)) });
            }
            result.Children.Add(numbers);

            // Segment widths are proportional to bytes, with a visible minimum for tiny values.
            var bar = new Grid { Height = 24 };
            // Star widths are relative weights. The clips segment gets at least total/200, which
            // is 0.5% of the drive, so 1 GB of clips on a 1000 GB drive draws with a weight of 5
            // GB.
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(clips, total / 200.0), GridUnitType.Star) });
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(other, GridUnitType.Star) });
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(free, GridUnitType.Star) });
            // The same brushes, by index, color the bar segments and the legend swatches, so they
            // match.
            var colors = new[] { Ui.Res("Accent"), new SolidColorBrush(Color.FromRgb(90, 90, 92)), Ui.Res("AppBg") };
            for (var i = 0; i < 3; i++)
            {
                var segment = new Border { Background = colors[i] };
                Grid.SetColumn(segment, i);
                bar.Children.Add(segment);
            }
            result.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(4), ClipToBounds = true,
                BorderBrush = Ui.Res("Border"), BorderThickness = new Thickness(1), Child = bar
            });

            // Legend entries follow the bar's order: clips, other, free.
            var legend = Ui.Row(
                Legend(colors[0], Loc.F("settings.legend.clips", ClipLibrary.FormatSize(clips))),
                Legend(colors[1], Loc.F("settings.legend.other", ClipLibrary.FormatSize(other))),
                Legend(colors[2], Loc.F("settings.available.space.0", ClipLibrary.FormatSize(free))));
            legend.Margin = new Thickness(0, 10, 0, 0);
            result.Children.Add(legend);
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException)
        {
            // Replaces the indicator with a note when the drive or folder path cannot be read.
            result.Children.Add(Ui.Text(Loc.T("settings.drive.information.isn.t.available.for"), 14, "TextSecondary"));
        }
        return result;

        // A bordered 14-pixel swatch followed by padded text.
        UIElement Legend(Brush brush, string text) => Ui.Row(
            new Border { Width = 14, Height = 14, CornerRadius = new CornerRadius(3), Background = brush, BorderBrush = Ui.Res("Border"), BorderThickness = new Thickness(1) },
            Ui.Text("  " + text + "     ", 13.5, "TextSecondary"));
    }

    /// <summary>
    /// Fills the privacy page: update checks, profile sharing, the anonymous user count and
    /// clearing notifications.
    /// </summary>
    private void Privacy(StackPanel page)
    {
        Header(page, "\uE72E", Loc.T("settings.privacy.security"), Loc.T("settings.control.who.can.see.your.clips"));

        var updates = Card(page, Loc.T("settings.updates"));
        Row(updates, Loc.T("settings.check.for.updates.by.itself"), Loc.T("settings.pov.looks.for.a.new.version"),
            Switch(draft.CheckForUpdates, v => draft.CheckForUpdates = v), enabled: true);

        var shared = Card(page, Loc.T("settings.profile"));
        Row(shared, Loc.T("settings.show.shared.clips.on.my.profile"), Loc.T("settings.when.on.clips.you.post.are"),
            Switch(draft.ShowSharesOnProfile, v => draft.ShowSharesOnProfile = v), enabled: true);
        // Information only, with no control.
        Row(shared, Loc.T("settings.shared.links"), Loc.T("settings.anyone.with.a.clip.s.link"));

        var data = Card(page, Loc.T("settings.user.count"));
        // The description is two localized strings joined together.
        Row(data, Loc.T("settings.anonymous.user.count"), Loc.T("settings.this.is.not.tracking.it.s")
            + Loc.T("settings.once.a.day.pov.sends.a"),
            Switch(draft.AnonymousUsageCount, v => draft.AnonymousUsageCount = v), enabled: true);

        var notifications = Card(page, Loc.T("settings.notifications"));
        Row(notifications, Loc.T("settings.clear.notifications"), Loc.T("settings.delete.all.your.tag.and.comment"),
            Outline(Loc.T("settings.clear"), async () =>
            {
                // The confirmation is shown only after ClearAsync completes; if it throws, no
                // dialog appears.
                await Social.ClearAsync();
                Dialogs.Show(Window.GetWindow(this), Loc.T("settings.your.notifications.were.cleared"), Loc.T("settings.notifications"));
            }));
    }

    /// <summary>Redraws the open page when it shows account details, so it never shows a stale profile.</summary>
    public void AccountChanged()
    {
        // Only these four section names trigger a redraw; any other open page is left as it is.
        if (section is "My Account" or "Connected Accounts" or "Themes" or "POV: Live")
        {
            Render();
        }
    }
}
