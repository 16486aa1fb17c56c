using System;
using System.Windows.Forms;

namespace POV;

/// <summary>
/// The tray icon and its menu. Everything fires events.
/// </summary>
public sealed class Tray : IDisposable
{
    private readonly NotifyIcon icon;
    private readonly System.Drawing.Icon recordingIcon;
    private readonly System.Drawing.Icon pausedIcon;
    private readonly ToolStripMenuItem saveItem;
    private readonly ToolStripMenuItem screenshotItem;
    private readonly ToolStripMenuItem toggleItem;
    private readonly ToolStripMenuItem liveItem;
    private readonly ToolStripSeparator liveSeparator;
    private System.Drawing.Icon? liveIcon;
    private bool recording;
    private bool live;

    // Rebuilt each time the menu opens: last-N-seconds save items and one-click
    // copy/share/delete for the newest clip.
    private readonly System.Collections.Generic.List<ToolStripItem> dynamicItems = [];
    public event Action? SaveRequested, ScreenshotRequested, LibraryRequested, FolderRequested,
        ToggleRequested, SettingsRequested, ExitRequested, LiveRequested;
    public event Action<int>? SaveLengthRequested;
    public event Action? DeleteLastRequested;
    public event Action? CopyLastRequested;
    public event Action? ShareLastRequested;
    /// <summary>The save lengths on offer with their sizes, the newest clip and the version
    /// of an update that is ready, if any.</summary>
    public Func<(System.Collections.Generic.IReadOnlyList<(int seconds, string bytes)> options,
        string? lastClip, string? update)>? State { get; set; }
    /// <summary>How much a recovered replay holds; above zero its entries show.</summary>
    public Func<int>? RecoveredCount { get; set; }

    public event Action? SaveRecoveredRequested, DiscardRecoveredRequested,
        RestartToUpdateRequested;
    public event Action? SharePanelRequested;

    private ContextMenuStrip? menuStrip;

    /// <summary>Refresh the dynamic items: they sit right after the screenshot entry.</summary>
    private void RebuildDynamic()
    {
        // Without a menu or a State source the dynamic items stay empty and the fixed entries
        // still work.
        if (menuStrip == null || State == null)
        {
            return;
        }
        // The previous open's items are removed first; without this every open would add another
        // full set.
        foreach (ToolStripItem it in dynamicItems)
        {
            menuStrip.Items.Remove(it);
        }
        dynamicItems.Clear();
        var (options, lastClip, update) = State();
        // Inserting after the screenshot entry with a rising index keeps the save lengths, the
        // clip submenu, recovered and update entries in that order.
        int at = menuStrip.Items.IndexOf(screenshotItem) + 1;
        void insert(ToolStripItem item)
        {
            menuStrip.Items.Insert(at++, item);
            dynamicItems.Add(item);
        }
        foreach (var (seconds, bytes) in options)
        {
            // Whole minutes show as minutes, so 120 reads "2 min" and 90 reads "90 s".
            string length = seconds % 60 == 0 ? $"{seconds / 60} min" : $"{seconds} s";
            // An empty size string adds no brackets.
            insert(new ToolStripMenuItem(Loc.F("tray.save.last.0", length) + (bytes.Length > 0 ? " (" + bytes + ")" : ""), null,
                (_, _) => SaveLengthRequested?.Invoke(seconds)));
        }
        if (lastClip != null)
        {
            string name = System.IO.Path.GetFileNameWithoutExtension(lastClip);
            // Long names are cut to 40 characters plus an ellipsis so the menu does not stretch.
            if (name.Length > 40)
            {
                name = name[..40] + "…";
            }
            var submenu = new ToolStripMenuItem(Loc.F("tray.last.0", name));
            // The extension is lowercased first, so ".PNG" counts as a picture too.
            bool picture = System.IO.Path.GetExtension(lastClip).ToLowerInvariant() is ".png" or ".jpg";
            submenu.DropDownItems.Add(picture ? Loc.T("tray.copy.picture") : Loc.T("tray.copy.file"), null, (_, _) => CopyLastRequested?.Invoke());
            submenu.DropDownItems.Add( "Share…", null, (_, _) => SharePanelRequested?.Invoke());
            // Pictures get no share link entry; only other clips do.
            if (!picture)
            {
                submenu.DropDownItems.Add(Loc.T("tray.copy.a.share.link"), null, (_, _) => ShareLastRequested?.Invoke());
            }
            submenu.DropDownItems.Add(Loc.T("tray.delete.recycle.bin"), null, (_, _) => DeleteLastRequested?.Invoke());
            insert(submenu);
        }
        // Recovered replay: unsaved footage from before. Bold like the save entry.
        {
            // A missing RecoveredCount gives null, which fails the pattern just like zero, so
            // nothing shows.
            int? held = RecoveredCount?.Invoke();
            if (held is > 0)
            {
                insert(new ToolStripSeparator());
                insert(new ToolStripMenuItem(Loc.T("tray.save.the.recovered.replay"), null,
                    (_, _) => SaveRecoveredRequested?.Invoke())
                { Font = new System.Drawing.Font(System.Drawing.SystemFonts.MenuFont, System.Drawing.FontStyle.Bold) });
                insert(new ToolStripMenuItem(Loc.T("tray.discard.the.recovered.replay"), null,
                    (_, _) => DiscardRecoveredRequested?.Invoke()));
            }
            // A ready update, bold like the save entry.
            if (update != null)
            {
                insert(new ToolStripSeparator());
                insert(new ToolStripMenuItem(Loc.F("tray.update.ready.restart.to.get.0", update), null,
                    (_, _) => RestartToUpdateRequested?.Invoke())
                { Font = new System.Drawing.Font(System.Drawing.SystemFonts.MenuFont, System.Drawing.FontStyle.Bold) });
            }
        }
    }
    /// <summary>A balloon the user can act on: omitting the action means the bubble itself
    /// opens their clips (but the × still just dismisses).</summary>
    private Action? balloonAction;

    public void NotifyWithAction(string title, string text, Action onClick)
    {
        // Set before the balloon shows, so a click that follows finds it.
        balloonAction = onClick;
        Notify(title, text, ToolTipIcon.Info);
    }

    public Tray()
    {
        recordingIcon = LoadIcon("pov.ico");
        pausedIcon = LoadIcon("pov-paused.ico");

        var menu = new ContextMenuStrip();
        menuStrip = menu;
        saveItem = new ToolStripMenuItem(Loc.T("tray.save.clip"), null, (_, _) => SaveRequested?.Invoke())
        {
            Font = new System.Drawing.Font(System.Drawing.SystemFonts.MenuFont, System.Drawing.FontStyle.Bold), // the main action
        };
        screenshotItem = new ToolStripMenuItem(Loc.T("tray.take.screenshot"), null, (_, _) => ScreenshotRequested?.Invoke());
        toggleItem = new ToolStripMenuItem(Loc.T("tray.resume.recording"), null, (_, _) => ToggleRequested?.Invoke());
        // Hidden until SetLive turns the live feature on.
        liveItem = new ToolStripMenuItem(Loc.T("tray.go.live"), null, (_, _) => LiveRequested?.Invoke()) { Visible = false };

        // Actions up top, window management below, exit last.
        var library = new ToolStripMenuItem(Loc.T("tray.clip.library"), null, (_, _) => LibraryRequested?.Invoke());
        var folder = new ToolStripMenuItem(Loc.T("tray.open.clips.folder"), null, (_, _) => FolderRequested?.Invoke());

        liveSeparator = new ToolStripSeparator { Visible = false };

        var settingsItem = new ToolStripMenuItem(Loc.T("tray.settings"), null, (_, _) => SettingsRequested?.Invoke());
        var exit = new ToolStripMenuItem(Loc.T("tray.exit"), null, (_, _) => ExitRequested?.Invoke());
        // Rebuilt on every open so the labels follow the current language and the
        // last-N-seconds entries match the current replay.
        menu.Opening += (_, _) =>
        {
            // The direction is read on every open, so a language switch applies without a restart.
            menu.RightToLeft = Loc.RightToLeft ? RightToLeft.Yes : RightToLeft.No;
            // With the shortcuts SetHotkeyLabels gave, so the new language keeps them.
            saveItem.Text = clipKeys == null ? Loc.T("tray.save.clip") : Loc.F("tray.save.clip.0", clipKeys);
            screenshotItem.Text = screenshotKeys == null ? Loc.T("tray.take.screenshot") : Loc.F("tray.take.screenshot.0", screenshotKeys);
            // As SetLive words it: the item is disabled only while going live.
            liveItem.Text = !liveItem.Enabled ? Loc.T("tray.going.live") : live ? Loc.T("tray.end.stream") : Loc.T("tray.go.live");
            library.Text = Loc.T("tray.clip.library");
            folder.Text = Loc.T("tray.open.clips.folder");
            settingsItem.Text = Loc.T("tray.settings");
            exit.Text = Loc.T("tray.exit");
            RebuildDynamic();
        };
        menu.Items.Add(saveItem);
        menu.Items.Add(screenshotItem);
        menu.Items.Add(library);
        menu.Items.Add(folder);
        menu.Items.Add(liveSeparator);
        menu.Items.Add(liveItem);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(toggleItem);
        // Created here, after the toggle item, so it sits between pause/resume and settings.
        sessionItem = new ToolStripMenuItem(Loc.T("tray.start.session.recording"), null, (_, _) => SessionRequested?.Invoke());
        menu.Items.Add(sessionItem);
        menu.Items.Add(settingsItem);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(exit);

        icon = new NotifyIcon
        {
            Icon = pausedIcon,
            Text = Loc.T("tray.pov"),
            ContextMenuStrip = menu,
            Visible = true,
        };
        // A left-click opens the library — the grid is where footage lives, and the menu
        // is a right-click.
        icon.MouseClick += (_, e) =>
        {
            // Only the left button; the right button already opens the context menu.
            if (e.Button == MouseButtons.Left)
            {
                LibraryRequested?.Invoke();
            }
        };
        icon.BalloonTipClicked += (_, _) =>
        {
            // The action is read and cleared before it runs, so it fires once and a later plain
            // balloon falls back to the library.
            var action = balloonAction;
            balloonAction = null;
            (action ?? LibraryRequested)?.Invoke();
        };
        // Dismissing or timing out also clears it, so a stale action never rides on the next
        // balloon.
        icon.BalloonTipClosed += (_, _) => balloonAction = null;
    }

    public event Action? SessionRequested;
    private ToolStripMenuItem? sessionItem;
    public void SetSession(bool active)
    {
        // Guards calls made before the constructor has created the item.
        if (sessionItem != null)
        {
            sessionItem.Text = active ? Loc.T("tray.stop.session.recording") : Loc.T("tray.start.session.recording");
        }
    }

    private string? clipKeys, screenshotKeys;

    /// <summary>Fill in the shortcuts so the menu itself teaches them.</summary>
    public void SetHotkeyLabels(string clip, string screenshot)
    {
        clipKeys = clip;
        screenshotKeys = screenshot;
        saveItem.Text = Loc.F("tray.save.clip.0", clip);
        screenshotItem.Text = Loc.F("tray.take.screenshot.0", screenshot);
    }

    /// <summary>The tooltip spells out what is captured and with which encoder, and the
    /// menu label flips.</summary>
    public void SetRecording(bool recording, string? what = null, string? encoder = null)
    {
        // What and encoder are kept so UpdateText can rebuild the tooltip when only the camera
        // changes.
        this.recording = recording;
        lastWhat = what;
        lastEncoder = encoder;
        icon.Icon = CurrentIcon();
        toggleItem.Text = recording ? Loc.T("tray.pause.recording") : Loc.T("tray.resume.recording");
        UpdateText();
    }

    private string? lastWhat, lastEncoder;
    private bool cameraOn;

    public void SetCamera(bool on)
    {
        // An unchanged state skips rebuilding the tooltip.
        if (cameraOn == on)
        {
            return;
        }
        cameraOn = on;
        UpdateText();
    }

    private void UpdateText()
    {
        string text = recording ? Loc.F("tray.pov.recording.0", lastWhat) + (lastEncoder != null ? " (" + lastEncoder + ")" : "") : Loc.T("tray.pov.paused") + (lastWhat != null ? ", " + lastWhat : "");
        if (cameraOn)
        {
            text = "● Camera on · " + text; // the tray says so too
        }
        // The tooltip is cut to 63 characters.
        icon.Text = text.Length > 63 ? text[..63] : text;
    }

    /// <summary>While streaming the icon carries a red dot and the menu item offers to end
    /// it; while a live attempt is in flight the item is disabled so the attempt can't be
    /// doubled.</summary>
    public void SetLive(bool enabled, bool isLive, bool starting)
    {
        live = isLive;
        // An active stream keeps the item visible even when live is disabled, so it can still be
        // ended.
        liveItem.Visible = liveSeparator.Visible = enabled || isLive;
        liveItem.Text = starting ? Loc.T("tray.going.live") : isLive ? Loc.T("tray.end.stream") : Loc.T("tray.go.live");
        // Disabled while starting, so a second click can't launch a parallel attempt.
        liveItem.Enabled = !starting;
        // Bold while streaming, so the state shows in the menu too.
        liveItem.Font = isLive ? new System.Drawing.Font(System.Drawing.SystemFonts.MenuFont, System.Drawing.FontStyle.Bold)
            : System.Drawing.SystemFonts.MenuFont;
        icon.Icon = CurrentIcon();
    }

    private System.Drawing.Icon CurrentIcon()
    {
        if (!live)
        {
            return recording ? recordingIcon : pausedIcon;
        }
        // A red dot with a dark ring in the bottom-right corner, at about half the icon's width.
        if (liveIcon == null)
        {
            // Built once from the recording icon and cached; later live calls reuse it.
            using var bmp = recordingIcon.ToBitmap();
            using (var g = System.Drawing.Graphics.FromImage(bmp))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                // For a 16-pixel icon the dot is 16*5/11 = 7 pixels; it never drops below 6.
                int dot = Math.Max(6, bmp.Width * 5 / 11);
                using var red = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(0xF2, 0x3F, 0x43));
                // The ring is a sixth of the dot, at least 1 pixel; 7/6 gives about 1.17.
                using var ring = new System.Drawing.Pen(System.Drawing.Color.Black, Math.Max(1f, dot / 6f));
                // The 1-pixel inset keeps the ring's outer edge inside the bitmap.
                g.FillEllipse(red, bmp.Width - dot - 1, bmp.Height - dot - 1, dot, dot);
                g.DrawEllipse(ring, bmp.Width - dot - 1, bmp.Height - dot - 1, dot, dot);
            }
            liveIcon = System.Drawing.Icon.FromHandle(bmp.GetHicon());
        }
        return liveIcon;
    }

    /// <summary>
    /// An empty text is replaced by a space, because ShowBalloonTip rejects empty text.
    /// </summary>
    public void Notify(string title, string text, ToolTipIcon kind = ToolTipIcon.Info) =>
        icon.ShowBalloonTip(2500, title, string.IsNullOrEmpty(text) ? " " : text, kind);

    private static System.Drawing.Icon LoadIcon(string name)
    {
        // A missing embedded icon fails at startup with its name rather than showing a blank tray.
        using var stream = typeof(Tray).Assembly.GetManifestResourceStream("POV.Assets." + name)
            ?? throw new InvalidOperationException("Missing icon resource " + name);
        // Size taken from the metric, not hard-coded — the tray renders this at a system scale
        // that often differs from the title bar, and a fixed pick goes blurry when large.
        return new System.Drawing.Icon(stream, SystemInformation.SmallIconSize);
    }

    public void Dispose()
    {
        // Hidden first so the icon leaves the tray before disposal.
        icon.Visible = false;
        icon.Dispose();
    }
}
