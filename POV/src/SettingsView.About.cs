/*
 * Builds the About page of the settings view. It adds a header and one card of rows showing the
 * version, updates, ffmpeg, licenses, player choices, the log file, diagnostics, bug reporting and
 * the settings folder. Dropdowns and switches write only into draft. UpdatesRow adds its update
 * controls under the row's text, and OpenFile opens a path with the shell.
 */
using System.Diagnostics;
using System.Windows;
using POV.Playback;

namespace POV;

public sealed partial class SettingsView : UserControl
{
    /// <summary>
    /// Each label is paired with its length in seconds, in ascending order, so "2 minutes" carries
    /// 120.
    /// </summary>
    static readonly (string Label, int Value)[] ClipLengths =
    [
        ("15 seconds", 15),
        ("30 seconds", 30),
        ("1 minute", 60),
        ("2 minutes", 120),
        ("3 minutes", 180),
        ("5 minutes", 300),
        ("10 minutes", 600),
        ("15 minutes", 900),
        ("20 minutes", 1200),
    ];

    void About(StackPanel page)
    {
        Header(page, "\uE946", Loc.T("settings.about.pov"), Loc.T("settings.game.clipping.without.ads.accounts.or"));
        var app = Card(page, Loc.T("settings.pov"));
        var version = typeof(SettingsView).Assembly.GetName().Version;
        Row(app, Loc.T("settings.version"), $"{version?.Major}.{version?.Minor}.{version?.Build}");
        UpdatesRow(app);
        Row(app, "ffmpeg", ffmpeg() ?? Loc.T("settings.not.found"));
        Row(app, Loc.T("settings.third.party.licenses"), Loc.T("settings.ffmpeg.gplv3.with.source.offer.naudio"),
            Outline(Loc.T("settings.open"), () => Ui.OpenShipped("Licenses")));
        // The plain description appears when the engine is available or Windows playback is
        // already chosen. Otherwise the text is formatted with Native.Reason.
        Row(app, Loc.T("settings.video.player"),
            ClipPlayer.EngineAvailable || draft.Player == "windows" ? Loc.T("settings.pov.s.own.player.plays.h")
                : Loc.F("settings.pov.s.own.player.isn.t", Playback.Native.Reason),
            Dropdown(new[] { (Loc.T("settings.pov.s.player.recommended"), "pov"), (Loc.T("settings.windows.player"), "windows") }, draft.Player, v => draft.Player = v));
        Row(app, Loc.T("settings.player.decoding"), Loc.T("settings.how.pov.s.player.decodes.video"),
            Dropdown(new[] { (Loc.T("settings.automatic"), "auto"), (Loc.T("settings.graphics.card"), "gpu"), (Loc.T("settings.processor"), "cpu") }, draft.PlayerDecode, v => draft.PlayerDecode = v));
        Row(app, Loc.T("settings.log.file"), Path.Combine(Settings.AppDataDir, "pov.log"),
            Outline(Loc.T("settings.open"), () => OpenFile(Path.Combine(Settings.AppDataDir, "pov.log"))));
        Row(app, Loc.T("settings.copy.diagnostics"), Loc.T("settings.something.not.working.this.copies.what") + Loc.T("settings.your.windows.user.name.is.taken"),
            Outline(Loc.T("settings.copy"), () =>
            {
                // If the copy fails, it returns early and no confirmation dialog is shown.
                if (!Ui.TryCopyText(Diagnostics.Report(draft, App.RecorderStatus, $"{version?.Major}.{version?.Minor}.{version?.Build}"), this)) return;

                Dialogs.Show(Window.GetWindow(this), Loc.T("settings.diagnostics.copied.paste.them.in.pov"),
                    Loc.T("settings.pov"), MessageBoxButton.OK, MessageBoxImage.Information);
            }));
        // The bug report's own window: the note, with the same diagnostics, to POV's server.
        Row(app, Loc.T("bug.report.a.bug"), Loc.T("bug.log.note"), Outline(Loc.T("settings.open"), () => BugReport.Show(App.CurrentSettings)));
        Row(app, Loc.T("settings.recorder.details"), Loc.T("settings.recorder.details.on.home"),
            Switch(draft.ShowRecorderDetails, v => draft.ShowRecorderDetails = v, true));
        Row(app, Loc.T("settings.settings.folder"), Settings.AppDataDir, Outline(Loc.T("settings.open"), () => OpenFile(Settings.AppDataDir)));
    }

    /// <summary>
    /// When App.Updates is null, no updates row is added at all.
    /// </summary>
    void UpdatesRow(StackPanel rows)
    {
        var updates = App.Updates;
        if (updates == null) return;
        var holder = new ContentControl();
        // The check, and the restart once a downloaded version is ready (SettingsView.update.cs).
        // UpdateControls keeps its status line current after each check; that line is the one placed below.
        var status = UpdateControls(holder, updates);
        Row(rows, Loc.T("settings.updates"), Loc.T("settings.pov.updates.itself.automatically.new.versions"), holder);
        // This assumes Row appended a Grid whose first child is the text StackPanel. If the layout
        // differs, the status line is silently left out.
        if (rows.Children[^1] is Grid row && row.Children[0] is StackPanel text) text.Children.Add(status);
    }

    /// <summary>
    /// Each candidate is tried in order, and the first existing file or folder is opened. A null or
    /// missing path fails both checks and is skipped. If none exist, nothing happens, so the log
    /// button does nothing before the log is written. UseShellExecute lets the shell pick the
    /// program that opens the file or folder.
    /// </summary>
    static void OpenFile(params string?[] candidates)
    {
        var found = candidates.FirstOrDefault(c => File.Exists(c) || Directory.Exists(c));
        if (found != null) Process.Start(new ProcessStartInfo(found) { UseShellExecute = true });
    }
}
