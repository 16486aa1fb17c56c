using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Threading;

namespace POV;

/// <summary>
/// Works out which game is on screen: the foreground window's process, filtered to things that
/// look like games (library folders, fullscreen-shaped windows) and not to launchers, browsers,
/// or this app's own settings window.
/// </summary>
public sealed class GameDetector : IDisposable
{
    private readonly Func<Settings> settings;
    private readonly Action<string> log;
    private readonly DispatcherTimer timer;
    private string? lastForeground;
    private GameInfo? pending;
    private int pendingPolls;

    public GameDetector(Func<Settings> settings, Action<string> log)
    {
        this.settings = settings;
        this.log = log;
        // The interval is two seconds, and the two-poll rule below builds on it. DispatcherTimer
        // ticks on the dispatcher of the constructing thread, so Poll and the GameChanged events
        // it raises run there.
        timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        timer.Tick += (_, _) => Poll();
    }

    public GameInfo? Current { get; private set; }

    public event Action<GameInfo?>? GameChanged;

    /// <summary>
    /// Libraries where games live: Steam, Epic, Riot, EA and the other launchers anywhere.
    /// Checked case-insensitively as a substring of the game's path, since people keep
    /// libraries on every drive and the launchers use different capitalisation.
    /// </summary>
    private static readonly string[] LibraryMarkers =
    [
        @"\steamapps\common\",
        @"\Epic Games\",
        @"\Riot Games\",
        @"\EA Games\",
        @"\Electronic Arts\",
        @"\Ubisoft Game Launcher\games\",
        @"\XboxGames\",
        @"\GOG Galaxy\Games\",
        @"\GOG Games\",
        @"\Battle.net\",
        @"\Blizzard Entertainment\",
        @"\Roblox\Versions\",
        @"\Rockstar Games\",
        @"\Activision\",
        @"\Bethesda.net Launcher\games\",
        @"\Amazon Games\Library\",
    ];

    /// <summary>
    /// Windows that can sit fullscreen without being one that's worth a "play that back" -
    /// the desktop, launchers, browsers, media players, our own tools. An executable listed in
    /// <see cref="Settings.GameExecutables"/> still gets through.
    /// </summary>
    private static readonly HashSet<string> NotGames = new(StringComparer.OrdinalIgnoreCase)
    {
        "explorer.exe", "ApplicationFrameHost.exe", "ShellExperienceHost.exe",
        "StartMenuExperienceHost.exe", "SearchHost.exe", "LockApp.exe", "TextInputHost.exe",
        "dwm.exe", "POV.exe",
        "chrome.exe", "msedge.exe", "firefox.exe", "opera.exe", "opera_gx.exe", "brave.exe", "vivaldi.exe",
        "vlc.exe", "mpc-hc64.exe", "mpc-be64.exe", "PotPlayerMini64.exe", "Microsoft.Media.Player.exe",
        "steam.exe", "steamwebhelper.exe",
        "EpicGamesLauncher.exe", "EpicWebHelper.exe",
        "RiotClientServices.exe", "RiotClientUx.exe", "RiotClientUxRender.exe", "LeagueClient.exe", "LeagueClientUx.exe", "LeagueClientUxRender.exe",
        "Battle.net.exe", "EADesktop.exe", "EABackgroundService.exe", "upc.exe", "UbisoftConnect.exe", "GalaxyClient.exe", "RockstarLauncher.exe",
        "Discord.exe", "Medal.exe", "ShareX.exe", "obs64.exe", "Spotify.exe", "Teams.exe", "ms-teams.exe", "Zoom.exe", "claude.exe",
        "Code.exe", "devenv.exe", "powershell.exe", "WindowsTerminal.exe", "cmd.exe", "Taskmgr.exe",
        "CrashReportClient.exe", "UnityCrashHandler64.exe", "msedgewebview2.exe", "WWAHost.exe",
        "Video.UI.exe", "Plex.exe", "kodi.exe", "mpv.exe",
    };

    /// <summary>Remote Play clients and the platform they stream from, used as the game's name
    /// when no console game is set.</summary>
    private static readonly Dictionary<string, string> RemotePlayApps = new(StringComparer.OrdinalIgnoreCase)
    {
        ["RemotePlay.exe"] = "PS Remote Play",
        ["chiaki.exe"] = "PS Remote Play",
        ["chiaki-ng.exe"] = "PS Remote Play",
        ["Greenlight.exe"] = "Xbox Remote Play",
    };

    /// <summary>Name parts that make an executable here presumptively NOT a game - editors,
    /// installers, updaters and crash handlers often live inside game folders. These are
    /// overridable via the Library tab's <see cref="Settings.GameExecutables"/>: a custom
    /// executable always wins.</summary>
    private static readonly string[] ToolNameParts =
    [
        "workbench", "editor", "launcher", "crashhandler", "crashreport",
        "setup", "installer", "redist", "updater", "uninst",
    ];

    /// <summary>Folders that make a whole binary presumptively NOT a game - game toolkits
    /// and runtime installers. CS2's Source 2 Workbench and the CommonRedist prerequisite
    /// installers live in Steam library folders and would otherwise qualify as fullscreen
    /// windows; the Library tab's <see cref="Settings.GameExecutables"/> overrides this.</summary>
    private static readonly string[] ToolFolderParts =
    [
        @" Tools\", @"\Tools\", @" SDK\", @"\Dedicated Server\",
        @"\_CommonRedist\", @"\Redistributables\",
    ];

    private const uint GwHwndOwner = 4;
    [DllImport("user32.dll")] private static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(nint hWnd);
    [DllImport("user32.dll")] private static extern bool IsWindow(nint hWnd);
    [DllImport("user32.dll")] private static extern bool IsIconic(nint hWnd);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint hWnd, out uint pid);
    [DllImport("user32.dll")] private static extern bool GetWindowRect(nint hWnd, out RECT rect);
    [StructLayout(LayoutKind.Sequential)] private struct RECT { public int Left, Top, Right, Bottom; }

    [DllImport("user32.dll")] private static extern bool EnumWindows(EnumWindowsProc callback, nint lParam);
    private delegate bool EnumWindowsProc(nint hwnd, nint lParam);

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")] private static extern nint GetWindowLongPtr(nint hWnd, int index);
    [DllImport("user32.dll", EntryPoint = "GetWindowTextLength", CharSet = CharSet.Unicode)]
    private static extern int GetWindowTextLength(nint hWnd);
    [DllImport("user32.dll")] private static extern nint GetWindow(nint hWnd, uint cmd);
    [DllImport("dwmapi.dll")] private static extern int DwmGetWindowAttribute(nint hWnd, int attribute, out int value, int size);

    private const int GwlExstyle = -20, WsExToolWindow = 0x00000080, DwmwaCloaked = 14;
    /// <summary>
    /// 200 × 200 = 40,000 square pixels. It is a long so it compares directly with the widened
    /// areas below.
    /// </summary>
    private const long MinRecordArea = 200 * 200;

    /// <summary>A window worth recording: visible, titled, unowned, not a tool window, not
    /// cloaked, and at least <see cref="MinRecordArea"/> in size.</summary>
    private static bool Recordable(nint hwnd, out long area)
    {
        area = 0;
        // Untitled windows and owned windows such as dialogs and popups are rejected.
        if (!IsWindowVisible(hwnd) || GetWindowTextLength(hwnd) == 0 || GetWindow(hwnd, GwHwndOwner) != 0) return false;
        long style = GetWindowLongPtr(hwnd, GwlExstyle).ToInt64();
        if ((style & WsExToolWindow) != 0) return false;
        // DwmGetWindowAttribute returns an HRESULT. If the query fails, the window is treated as
        // not cloaked. Windows on other virtual desktops report as cloaked.
        if (DwmGetWindowAttribute(hwnd, DwmwaCloaked, out int cloaked, 4) == 0 && cloaked != 0) return false;
        if (!GetWindowRect(hwnd, out RECT r)) return false;
        // The width is widened to long before multiplying, so very large rectangles cannot
        // overflow int.
        area = (long)(r.Right - r.Left) * (r.Bottom - r.Top);
        // A minimised window's rectangle is only a small caption. Its area is pinned exactly at
        // the threshold, so it passes, but any visible window of real size beats it when areas are
        // compared.
        if (IsIconic(hwnd)) area = MinRecordArea; // a minimised game still counts
        return area >= MinRecordArea;
    }

    public GameInfo? TakeForeground()
    {
        // force skips the ignore list, NotGames, the tool rules and the library/fullscreen test.
        var g = DetectForeground(force: true);
        // A miss keeps the previous Current. No GameChanged is raised here; the caller acts on the
        // return value.
        if (g is not null) Current = g;
        return g;
    }

    private GameInfo? DetectForeground(bool force = false)
    {
        nint hwnd = GetForegroundWindow();
        // A minimised foreground window yields nothing, so nothing switches while it is minimised.
        if (hwnd == 0 || !IsWindowVisible(hwnd) || IsIconic(hwnd)) return null;

        GetWindowThreadProcessId(hwnd, out uint pid);
        if (pid == 0 || pid == Environment.ProcessId) return null;

        string? path = ProcessPath(pid);
        // Once per change, so the log shows exactly what the picker chose between.
        if (path != lastForeground)
        {
            lastForeground = path;
            // The path is null when the process can't be opened, for example an elevated one.
            log($"foreground: {path ?? $"pid {pid} (path unavailable)"}");
        }
        if (path is null) return null;

        string exe = Path.GetFileName(path);
        var s = settings();
        if (force)
        {
            // Detect-now takes whatever you're looking at, bar the desktop. It no longer
            // requires a game library or a fullscreen window, so detecting works anywhere -
            // a game on another drive, a game mode that letterboxes its window, or an app
            // that isn't a game at all.
            if (!exe.Equals("explorer.exe", StringComparison.OrdinalIgnoreCase))
                return new GameInfo((int)pid, path, DisplayName(path), hwnd);
            return null;
        }
        // The ignore list is checked before Remote Play and GameExecutables, so it beats both.
        if (s.IgnoredExecutables.Contains(exe, StringComparer.OrdinalIgnoreCase)) return null;

        // A console game running through a Remote Play client: keep capturing whatever it is. The
        // player - not the window title - names the game.
        if (RemotePlayApps.TryGetValue(exe, out var remoteGame))
            return new GameInfo((int)pid, path, s.ConsoleGame.Length > 0 ? s.ConsoleGame : remoteGame, hwnd);

        // A listed executable skips NotGames, the tool rules and the library/fullscreen test, but
        // not the ignore list.
        bool trusted = s.GameExecutables.Contains(exe, StringComparer.OrdinalIgnoreCase);
        if (!trusted && NotGames.Contains(exe)) return null;
        // NotGames and the tool rules lose to an explicit entry in GameExecutables.
        if (!trusted && LooksLikeTool(path, exe)) return null;

        // In a games library or a FULLSCREEN window. Anything else - a borderless window,
        // a video player - is not a game.
        bool inLibrary = LibraryMarkers.Any(m => path.Contains(m, StringComparison.OrdinalIgnoreCase));
        // Being in a library is enough on its own. Outside one, only a window covering its whole
        // monitor counts.
        if (!trusted && !inLibrary && !CoversMonitor(hwnd)) return null;

        return new GameInfo((int)pid, path, DisplayName(path), hwnd);
    }

    /// <summary>Tools and underlying runtime installers that fill the screen exactly and so pass
    /// "fullscreen", but fail a saved moment. The Library tab overrides these rules for any
    /// executable listed in <see cref="Settings.GameExecutables"/>.
    /// <list type="number"><item>anything installed under the Windows folder (the DirectX and .NET runtime setup);</item>
    /// <item>Microsoft's own Store apps under <c>WindowsApps</c>;</item>
    /// <item>tool binaries (<c>SourceWorkbench.exe</c>, <c>UE4Editor.exe</c>, crash reporters); and</item>
    /// <item>binaries inside dev-tool or installer folders (<c>Source 2 Tools</c>,
    /// <c>Dedicated Server</c>, <c>CommonRedist</c>), since those live in Steam library folders.</item></list></summary>
    private static bool LooksLikeTool(string path, string exe)
    {
        string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        // The trailing backslash keeps sibling folders such as C:\Windows.old from matching.
        if (path.StartsWith(windows + "\\", StringComparison.OrdinalIgnoreCase)) return true;
        if (path.Contains(@"\WindowsApps\Microsoft.", StringComparison.OrdinalIgnoreCase)) return true;

        string name = Path.GetFileNameWithoutExtension(exe);
        // This is a substring match on the bare name: "UE4Editor" hits "editor" and "GameLauncher"
        // hits "launcher".
        if (ToolNameParts.Any(t => name.Contains(t, StringComparison.OrdinalIgnoreCase))) return true;

        // The leading space in " Tools\" lets it match "Source 2 Tools\" and similar folders.
        return ToolFolderParts.Any(f => path.Contains(f, StringComparison.OrdinalIgnoreCase));
    }

    private static bool ProcessAlive(int pid)
    {
        // GetProcessById throws ArgumentException when no process has that id.
        try { using var p = Process.GetProcessById(pid); return !p.HasExited; }
        catch (ArgumentException) { return false; }
    }

    /// <summary>A live window of the given process - the new one after an in-place relaunch
    /// gave the capture a dead HWND. The biggest window wins, which is the game's main window
    /// over any dialogs.</summary>
    private static nint MainWindowOf(int pid)
    {
        nint best = 0;
        long bestArea = 0;
        EnumWindows((hwnd, _) =>
        {
            GetWindowThreadProcessId(hwnd, out uint p);
            if (p != pid || !IsWindowVisible(hwnd) || IsIconic(hwnd) || !GetWindowRect(hwnd, out var r))
                return true;
            long area = (long)(r.Right - r.Left) * (r.Bottom - r.Top);
            // The strict > keeps the first of equally sized windows.
            if (area > bestArea) { bestArea = area; best = hwnd; }
            return true;
        }, 0);
        // Game capture needs a real window; a mid-relaunch sliver isn't one yet - polls get
        // another look until the game is back on screen.
        return bestArea >= MinRecordArea ? best : 0;
    }

    /// <summary>Product name from the file's own version resource - "Counter-Strike 2", not
    /// "cs2". Falls back to the file name when there's no useful version info.</summary>
    private static string DisplayName(string path)
    {
        string? name = null;
        try
        {
            var info = FileVersionInfo.GetVersionInfo(path);
            // ProductName is used first, and FileDescription only when the product name is blank.
            name = string.IsNullOrWhiteSpace(info.ProductName) ? info.FileDescription : info.ProductName;
            // Windows binaries name the operating system as their product; their description says
            // more.
            if (name?.Contains("Operating System", StringComparison.OrdinalIgnoreCase) == true
                && !string.IsNullOrWhiteSpace(info.FileDescription))
                name = info.FileDescription;
            // Steam's overlay brands its own helper with the overlay's name.
            if (Path.GetFileName(path).Equals("steamwebhelper.exe", StringComparison.OrdinalIgnoreCase))
                name = "Steam";
        }
        catch (FileNotFoundException) { }

        // In a Steam library, the game's folder names it when the version info doesn't.
        // A generic engine stub like "Unreal Engine 5" says nothing, so those get the folder too.
        const string steam = @"\steamapps\common\";
        int i = path.IndexOf(steam, StringComparison.OrdinalIgnoreCase);
        // The first folder after the marker names the game: "D:\Lib\steamapps\common\Some
        // Game\bin\x.exe" gives "Some Game".
        if (i >= 0 && (string.IsNullOrWhiteSpace(name) || name.Contains("Unreal", StringComparison.OrdinalIgnoreCase) || name.Contains("Unity", StringComparison.OrdinalIgnoreCase)))
            name = path[(i + steam.Length)..].Split('\\')[0];

        // The last resort is the bare file name, e.g. "cs2" for cs2.exe.
        return string.IsNullOrWhiteSpace(name) ? Path.GetFileNameWithoutExtension(path) : name.Trim();
    }

    /// <summary>Covers its whole monitor - at least the monitor's width and the height. A game
    /// fullscreen on a 4K panel is as much fullscreen as one on 1080p, and a window that
    /// places itself a few pixels off a non-integer-scaled monitor still is one.</summary>
    private static bool CoversMonitor(nint hwnd)
    {
        var cls = new StringBuilder(64);
        GetClassName(hwnd, cls, cls.Capacity);
        // Progman and WorkerW host the desktop, and Shell_TrayWnd is the taskbar; each can span a
        // monitor.
        if (cls.ToString() is "Progman" or "WorkerW" or "Shell_TrayWnd") return false;

        if (!GetWindowRect(hwnd, out RECT w)) return false;
        // 2 is MONITOR_DEFAULTTONEAREST, so a window that is off every monitor still gets one.
        nint monitor = MonitorFromWindow(hwnd, 2 /* nearest */);
        // GetMonitorInfo fails unless cbSize is set first.
        var info = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
        if (!GetMonitorInfo(monitor, ref info)) return false;
        var m = info.rcMonitor;

        // This compares against rcMonitor, not the work area. A maximised window on 1920×1080 with
        // a 40-pixel taskbar ends at 1040 and fails, while a window overhanging every edge passes.
        return w.Left <= m.Left && w.Top <= m.Top && w.Right >= m.Right && w.Bottom >= m.Bottom;
    }

    private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;

    private static string? ProcessPath(uint pid)
    {
        // Limited-information access is enough for the image name and can be granted for more
        // processes than full query rights.
        nint h = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (h == 0) return null;
        try
        {
            var sb = new StringBuilder(1024);
            // size is in/out: the capacity in characters going in, the characters written coming
            // out. A path longer than 1024 makes the call fail and returns null.
            int size = sb.Capacity;
            // Flags 0 asks for a Win32 path with a drive letter, which the library markers and the
            // Windows-folder test expect.
            return QueryFullProcessImageName(h, 0, sb, ref size) ? sb.ToString() : null;
        }
        finally { CloseHandle(h); }
    }

    [DllImport("user32.dll")] private static extern nint MonitorFromWindow(nint hWnd, uint flags);
    [DllImport("user32.dll")] private static extern bool GetMonitorInfo(nint monitor, ref MONITORINFO info);
    [DllImport("kernel32.dll")] private static extern nint OpenProcess(uint access, bool inherit, uint pid);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern bool QueryFullProcessImageName(nint process, int flags, StringBuilder name, ref int size);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(nint handle);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetClassName(nint hWnd, StringBuilder name, int max);

    public void Dispose() => timer.Stop();

    [StructLayout(LayoutKind.Sequential)]
    private struct MONITORINFO { public int cbSize; public RECT rcMonitor, rcWork; public uint dwFlags; }

    public void Start()
    {
        // Polling once right away fills Current without waiting for the first tick.
        Poll();
        timer.Start();
    }

    private void Poll()
    {
        // The pinned game's process exited: drop it and go back to following whatever is
        // foregrounded - otherwise capture stays stuck on the dead process for the whole session.
        // The process lives but its window is gone or hidden (an in-place relaunch): adopt the
        // same process's biggest live window.
        if (Current is not null)
        {
            // Liveness is checked before the window, so a dead process clears Current instead of
            // having its windows searched.
            if (!ProcessAlive(Current.ProcessId))
            {
                Current = null;
                GameChanged?.Invoke(null);
            }
            else if (!IsWindow(Current.Window) || !IsWindowVisible(Current.Window))
            {
                // This returns 0 until the new window reaches MinRecordArea. Meanwhile the old
                // handle stays and the next poll tries again.
                var hwnd = MainWindowOf(Current.ProcessId);
                if (hwnd != 0 && hwnd != Current.Window)
                {
                    // A copy that keeps the pid, path and name and swaps only the window.
                    Current = Current with { Window = hwnd };
                    GameChanged?.Invoke(Current);
                }
            }
        }

        var picks = settings().PickedApps;
        if (picks.Count > 0)
        {
            // Capture what's foregrounded - but only if it's one of the picked games. Otherwise
            // keep whatever's current; at launch, take the first picked app that's open.
            pending = null;
            var front = AppWindow(GetForegroundWindow());
            if (front is not null
                && picks.Contains(front.ExeName, StringComparer.OrdinalIgnoreCase))
            {
                // A switch between picked apps waits out a dwell before leaving the current one.
                if (front.ProcessId != Current?.ProcessId)
                {
                    // The dwell clock restarts whenever the foreground pick changes, so flicking
                    // between two picks never completes a switch.
                    if (pinFront?.ProcessId != front.ProcessId) { pinFront = front; pinFrontSince = DateTime.UtcNow; }
                    // With nothing current the switch is immediate. Otherwise the same pick must
                    // hold the foreground for 5 s. Polling every 2 s, a pick first seen at 0 s is
                    // still short at 2 and 4 s and takes over at 6 s.
                    if (Current is null || DateTime.UtcNow - pinFrontSince >= PickedSwitchDwell)
                    {
                        pinFront = null;
                        Current = front;
                        GameChanged?.Invoke(front);
                    }
                    // Returning here skips the fill-in below while a switch is waiting.
                    return;
                }
            }
            // The foreground is not a pick, or is already current, so any dwell in progress is
            // cancelled.
            pinFront = null;
            if (Current is null)
                foreach (var exe in picks)
                {
                    var app = FindApp(exe);
                    if (app is not null) { Current = app; GameChanged?.Invoke(app); break; }
                }
            return;
        }

        var detected = DetectForeground();

        // Seeing the current game again clears the candidate, so alt-tabbing back cancels a
        // pending switch.
        if (detected is null || detected.ProcessId == Current?.ProcessId)
        {
            pending = null;
            return;
        }

        // A brief alt-tab is one poll wide. Require a new game to persist for two polls before
        // switching to it; a different candidate starts the count over.
        if (pending?.ProcessId == detected.ProcessId && ++pendingPolls >= 2)
        {
            pending = null;
            Current = detected;
            GameChanged?.Invoke(detected);
            return;
        }
        if (pending?.ProcessId != detected.ProcessId)
        {
            pending = detected;
            pendingPolls = 1;
        }
    }
    public static readonly TimeSpan PickedSwitchDwell = TimeSpan.FromSeconds(5);
    private GameInfo? pinFront;
    private DateTime pinFrontSince;

    /// <summary>The picked app to capture: the foreground one if it's picked, else the current
    /// one while it's picked and open, else the first open pick.</summary>
    public static string? ChoosePicked(IReadOnlyList<string> pins, string? front, string? current, Func<string, bool> isOpen)
    {
        // This is static and pure: Poll's choice expressed over executable names.
        if (Contains(front)) return front;
        if (Contains(current) && isOpen(current!)) return current;
        // Null when no pick is open.
        return pins.FirstOrDefault(isOpen);

        bool Contains(string? exe)
            => exe is not null && pins.Contains(exe, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Re-picks the current game from the record-window setting, or from the foreground
    /// when that's unset. True when the pick changed.</summary>
    public bool Repin(nint window = 0)
    {
        string target = settings().RecordWindow;
        GameInfo? previous = Current;
        GameInfo? g;
        if (target.Length > 0)
        {
            // Already on the target and no other window requested, so there is nothing to change.
            if (Current?.ExeName.Equals(target, StringComparison.OrdinalIgnoreCase) == true &&
                (window == 0 || window == Current.Window))
                return false;
            // A window handed in that belongs to the target is the one to capture.
            if (window != 0 && AppWindow(window) is { } hw && hw.ExeName.Equals(target, StringComparison.OrdinalIgnoreCase))
                g = hw;
            else
                g = FindApp(target);
        }
        else
        {
            pending = null;
            // Unforced detection keeps the ignore list, the tool rules and the fullscreen test. A
            // null result clears Current.
            g = DetectForeground();
        }
        // No GameChanged is raised here; the return value tells the caller.
        Current = g;
        // A new window of the same process counts as a change.
        return g?.ProcessId != previous?.ProcessId || g?.Window != previous?.Window;
    }

    /// <summary>Each distinct application with a recordable window - the GameInfo's Window is
    /// its largest one, the window capture would latch onto. Shell windows and this app are
    /// left out; the list is sorted by display name.</summary>
    public static List<GameInfo> OpenApps()
    {
        var byProcess = new Dictionary<uint, (nint Hwnd, long Area)>();
        EnumWindows((hwnd, _) =>
        {
            if (!Recordable(hwnd, out long area)) return true;
            GetWindowThreadProcessId(hwnd, out uint pid);
            if (pid == 0 || pid == Environment.ProcessId) return true;
            // One entry per process, holding its largest recordable window.
            if (!byProcess.TryGetValue(pid, out var best) || area > best.Area)
                byProcess[pid] = (hwnd, area);
            return true;
        }, 0);

        var apps = new List<GameInfo>();
        foreach (var (pid, (hwnd, _)) in byProcess)
        {
            string? path = ProcessPath(pid);
            // A second pass dedupes by executable name, so an app running several processes is
            // listed once.
            if (path is null || ShellApps.Contains(Path.GetFileName(path)) || apps.Any(a => a.ExeName.Equals(Path.GetFileName(path), StringComparison.OrdinalIgnoreCase))) continue;
            apps.Add(new GameInfo((int)pid, path, DisplayName(path), hwnd));
        }
        return apps.OrderBy(a => a.DisplayName, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>The given window as a GameInfo of its own - or null if the window is gone or
    /// its process's path can't be read.</summary>
    private static GameInfo? AppWindow(nint hwnd)
    {
        // There is no visibility or size check; any live window qualifies.
        if (!IsWindow(hwnd)) return null;
        GetWindowThreadProcessId(hwnd, out uint pid);
        if (pid == 0 || ProcessPath(pid) is not { } path) return null;
        return new GameInfo((int)pid, path, DisplayName(path), hwnd);
    }

    /// <summary>The largest usable window of a running process whose executable is <paramref name="exe"/>.
    /// "Usable" is <see cref="Recordable"/> - a loading form, a small panel or a splash don't make
    /// the cut. Null when no such window is open.</summary>
    private static GameInfo? FindApp(string exe)
    {
        nint best = 0;
        long bestArea = 0;
        uint bestPid = 0;
        string? bestPath = null;
        var paths = new Dictionary<uint, string?>();
        EnumWindows((hwnd, _) =>
        {
            // The area is compared before the process lookup, so windows that can't win skip
            // ProcessPath. Ties keep the first window found.
            if (!Recordable(hwnd, out long area) || area <= bestArea) return true;
            GetWindowThreadProcessId(hwnd, out uint pid);
            if (pid == 0 || pid == Environment.ProcessId) return true;
            // Paths are cached per pid for this enumeration, null results included.
            if (!paths.TryGetValue(pid, out string? proc)) paths[pid] = proc = ProcessPath(pid);
            if (proc is null || !Path.GetFileName(proc).Equals(exe, StringComparison.OrdinalIgnoreCase)) return true;
            (best, bestArea, bestPid, bestPath) = (hwnd, area, pid, proc);
            return true;
        }, 0);
        return bestPath is null ? null : new GameInfo((int)bestPid, bestPath, DisplayName(bestPath), best);
    }

    /// <summary>Windows that are "shell" apps rather than something you'd record: the desktop,
    /// the Start/Action Center/Settings flyouts and quick popups - plus this app's own windows.</summary>
    private static readonly HashSet<string> ShellApps = new(StringComparer.OrdinalIgnoreCase)
    {
        "explorer.exe", "ShellExperienceHost.exe", "StartMenuExperienceHost.exe",
        "SearchHost.exe", "LockApp.exe", "TextInputHost.exe", "dwm.exe", "SystemSettings.exe",
        "ShellHost.exe",
        "POV.exe",
    };
}
