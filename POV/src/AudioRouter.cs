/*
 * Decides which running programs each configured audio row records and keeps per-process loopback
 * captures in step with that decision. Plan combines the sessions on active output devices, a
 * process snapshot and the game pid, and passes them to AudioPartition.Split, which returns row
 * ids with the processes to capture. InitialAsync builds the first captures and fills the per-row
 * pid sets that later ticks compare against. After Start, a tick every two seconds plans again.
 * For any row whose pid set changed, or whose failed capture is due for a retry, it builds fresh
 * captures and hands them to apply. Pids whose capture failed are remembered and retried on a
 * backoff keyed by pid.
 */
namespace POV;

using NAudio.Wave;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Plans who records what. The programs playing on output devices, the game, known voice and music apps and
/// apps with their own row are sorted into the rows; every two seconds the plan is made again and a row whose
/// programs changed gets new captures.
/// </summary>
public sealed class AudioRouter : IDisposable {
    /// <summary>
    /// Read again on every plan, so row edits take effect on the next tick.
    /// </summary>
    private readonly Func<IReadOnlyList<AudioRow>> rows;
    /// <summary>
    /// When this returns null, no process compares equal to it, so only the other rules pick
    /// programs.
    /// </summary>
    private readonly Func<int?> gamePid;
    /// <summary>
    /// Gets a row id and that row's complete new capture list, which may be empty; the router keeps
    /// no reference to the captures afterwards.
    /// </summary>
    private readonly Action<string, List<(string Label, IWaveIn Sound)>> apply;
    private readonly Action<string> log;
    private readonly Timer timer;
    /// <summary>
    /// Row id to the pids whose captures were last handed out; a row whose planned pids match this
    /// set is left alone.
    /// </summary>
    private readonly Dictionary<string, HashSet<int>> current = new();
    /// <summary>
    /// Keyed by the pid as a string: Failed records a failure and returns the wait, CanTry says
    /// whether that wait has passed.
    /// </summary>
    private readonly RetryBackoff retries = new(TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(60));
    /// <summary>
    /// Pids whose last capture attempt threw; they are skipped until the backoff allows another
    /// try.
    /// </summary>
    private readonly HashSet<int> failed = new();
    /// <summary>
    /// 1 while a tick runs, 0 otherwise.
    /// </summary>
    private int ticking;
    /// <summary>
    /// Read on timer and continuation threads after each await, so a Dispose during a tick is seen.
    /// </summary>
    private volatile bool disposed;

    public AudioRouter(Func<IReadOnlyList<AudioRow>> rows, Func<int?> gamePid,
        Action<string, List<(string, IWaveIn)>> apply, Action<string> log) {
        this.rows = rows;
        this.gamePid = gamePid;
        this.apply = apply;
        this.log = log;
        // Created stopped; the callback starts a tick without waiting for it, and overlapping
        // ticks are turned away by the ticking flag.
        timer = new(_ => _ = TickAsync(), null, Timeout.Infinite, Timeout.Infinite);
    }

    public void Start() => timer.Change(TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(2));

    // What each row records now, as app names.
    public IReadOnlyDictionary<string, string> Describe { get; private set; } =
        new Dictionary<string, string>();

    // Every row's track, first, before the timer starts.
    public async Task<Dictionary<string, List<(string Label, IWaveIn Sound)>>> InitialAsync() {
        Dictionary<string, List<ProcInfo>> plan = Plan();
        Dictionary<string, List<(string, IWaveIn)>> result = new();
        foreach ((string rowId, List<ProcInfo> roots) in plan) {
            result[rowId] = await CapturesAsync(roots);
            // Stores the planned pids even when some captures failed, so a later tick treats the
            // set as unchanged and only the failed-pid retry can rebuild the row.
            current[rowId] = roots.Select(r => r.Pid).ToHashSet();
        }
        // Names lose ".exe" and repeats collapse, so two "Discord.exe" processes show as
        // "Discord".
        Describe = plan.ToDictionary(p => p.Key,
            p => string.Join(", ", p.Value.Select(r => r.Exe.Replace(".exe", "", StringComparison.OrdinalIgnoreCase)).Distinct()));
        return result;
    }

    private async Task TickAsync() {
        // Exchange sets the flag and returns its old value, so a tick that finds 1 leaves at once.
        if (disposed || Interlocked.Exchange(ref ticking, 1) == 1) return;
        try {
            Dictionary<string, List<ProcInfo>> plan = Plan();
            foreach ((string rowId, List<ProcInfo> roots) in plan) {
                HashSet<int> pids = roots.Select(r => r.Pid).ToHashSet();
                bool known = current.TryGetValue(rowId, out HashSet<int>? had);
                // A row whose capture failed goes again on its own backoff.
                bool retry = known && pids.SetEquals(had!) && roots.Any(r => failed.Contains(r.Pid) && retries.CanTry(r.Pid.ToString(), DateTime.UtcNow));
                // With {10, 11} planned as before and pid 11 failed and due, retry is true and the
                // whole row is rebuilt, including pid 10's capture.
                if (known && pids.SetEquals(had!) && !retry) continue;
                List<(string, IWaveIn)> sounds = await CapturesAsync(roots);
                // Dispose can happen during the await; the new captures are then disposed here
                // instead of being applied.
                if (disposed) { foreach (var (_, sound) in sounds) sound.Dispose(); return; }
                current[rowId] = pids;
                log("audio: " + rowId + " now records " + (roots.Count == 0 ? "nothing" : string.Join(", ", roots.Select(r => $"{r.Exe} ({r.Pid})"))));
                apply(rowId, sounds);
            }
            // Built from the whole plan, so rows skipped as unchanged still appear.
            Describe = plan.ToDictionary(p => p.Key,
                p => string.Join(", ", p.Value.Select(r => r.Exe.Replace(".exe", "", StringComparison.OrdinalIgnoreCase)).Distinct()));
        } catch (Exception ex) when (ex is COMException or InvalidOperationException or UnauthorizedAccessException) {
            log("audio router: " + ex.Message); // the next tick tries again.
        } finally {
            // Runs on the early return above as well, so the flag is never left at 1.
            Volatile.Write(ref ticking, 0);
        }
    }

    private async Task<List<(string, IWaveIn)>> CapturesAsync(List<ProcInfo> roots) {
        var sounds = new List<(string, IWaveIn)>();
        foreach (ProcInfo root in roots) {
            // A pid still waiting is left out of the list, so the row records without it until a
            // later tick retries.
            if (failed.Contains(root.Pid) && !retries.CanTry(root.Pid.ToString(), DateTime.UtcNow)) continue;
            // Captures start one after the other.
            try {
                sounds.Add((root.Exe.Replace(".exe", "", StringComparison.OrdinalIgnoreCase),
                    await ProcessLoopbackCapture.CreateAsync(root.Pid)));
                failed.Remove(root.Pid);
                retries.Succeeded(root.Pid.ToString());
            } catch (Exception ex) when (ex is COMException or TimeoutException or InvalidOperationException or ArgumentException) {
                failed.Add(root.Pid);
                // The logged wait is the one Failed returns for this pid.
                log($"audio: couldn't capture {root.Exe} ({ex.Message}); trying again in {retries.Failed(root.Pid.ToString(), DateTime.UtcNow).TotalSeconds:0} s");
            }
        }
        return sounds;
    }

    // Rows, playing programs and the game, grouped by what AudioPartition.Split produced.
    private Dictionary<string, List<ProcInfo>> Plan() {
        IReadOnlyList<AudioRow> configured = rows();
        // Mic and output rows are not passed on, so they never receive process captures here.
        List<AudioRow> withWork = configured.Where(r => r.Kind is "game" or "voice" or "music" or "app" or "other").ToList();
        Dictionary<string, HashSet<int>> outputs = PlayingPids();
        HashSet<int> playing = outputs.Values.SelectMany(p => p).ToHashSet();
        // Programs that play only on devices that have their own output row.
        HashSet<string> deviceRows = configured.Where(r => r.Kind == "output").Select(r => r.Target).ToHashSet(StringComparer.OrdinalIgnoreCase);
        HashSet<int> elsewhere = outputs.Where(d => !deviceRows.Contains(d.Key)).SelectMany(d => d.Value).ToHashSet();
        // A pid playing on an output-row device A and on a device B without its own row lands in
        // elsewhere, not in mine; a pid playing only on A is in mine.
        HashSet<int> mine = outputs.Where(d => deviceRows.Contains(d.Key)).SelectMany(d => d.Value).Where(p => !elsewhere.Contains(p)).ToHashSet();
        int? game = gamePid();
        HashSet<string> apps = withWork.Where(r => r.Kind == "app").Select(r => r.Target).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The snapshot holds every process; the predicate only decides which ones get a creation
        // time.
        List<ProcInfo> running = Snapshot(p => playing.Contains(p.Pid) || p.Pid == game || AudioTracks.VoiceApps.Contains(p.Image) || AudioTracks.MusicApps.Contains(p.Image) || apps.Contains(p.Image));
        Dictionary<string, List<int>> buckets = AudioPartition.Split(running, playing, withWork, game, mine);
        // Snapshot can list a pid twice; the first entry is kept.
        Dictionary<int, ProcInfo> byPid = running.GroupBy(p => p.Pid).ToDictionary(g => g.Key, g => g.First());
        // Pids from Split that are not in the snapshot are dropped.
        return buckets.ToDictionary(kv => kv.Key, kv => kv.Value.Where(byPid.ContainsKey).Select(pid => byPid[pid]).ToList());
    }

    // Processes with their creation time, read for the relevant ones and their ancestors.
    private static List<ProcInfo> Snapshot(Func<(int Pid, int Parent, string Image), bool> relevant) {
        var flat = new List<(int Pid, int Parent, string Image)>();
        IntPtr snap = CreateToolhelp32Snapshot(0x2, 0);
        // On failure there are no processes, so every row's list comes out empty.
        if (snap == IntPtr.Zero || snap == new IntPtr(-1)) return new();
        try {
            // dwSize has to be set before Process32First reads into the struct.
            var entry = new PROCESSENTRY32 { dwSize = (uint)Marshal.SizeOf<PROCESSENTRY32>() };
            for (bool ok = Process32First(snap, ref entry); ok; ok = Process32Next(snap, ref entry))
                flat.Add(((int)entry.th32ProcessID, (int)entry.th32ParentProcessID, entry.szExeFile));
        } finally { CloseHandle(snap); }
        Dictionary<int, (int Pid, int Parent, string Image)> byPid = flat.GroupBy(p => p.Pid).ToDictionary(g => g.Key, g => g.First()); // a pid listed twice: the first one wins
        var wanted = new HashSet<int>();
        foreach (var p in flat.Where(relevant)) {
            var at = p;
            // Marks the process and at most 15 ancestors. The walk stops early at a pid already
            // marked, so a shared parent is climbed once and a parent loop ends.
            for (int depth = 0; depth < 16 && wanted.Add(at.Pid) && byPid.TryGetValue(at.Parent, out var up); depth++) at = up;
        }
        // Unmarked processes get DateTime.MinValue, avoiding an OpenProcess call for each of them.
        return flat.Select(p => new ProcInfo(p.Pid, p.Parent, p.Image, wanted.Contains(p.Pid) ? StartTime(p.Pid) : DateTime.MinValue)).ToList();
    }

    private static DateTime StartTime(int pid) {
        IntPtr h = OpenProcess(0x1000, false, pid); // PROCESS_QUERY_LIMITED_INFORMATION: reading creation time needs no more than that
        // DateTime.MinValue also stands for a process that can't be opened.
        if (h == IntPtr.Zero) return DateTime.MinValue;
        // The creation time comes as FILETIME ticks in UTC.
        try { return GetProcessTimes(h, out long created, out _, out _, out _) ? DateTime.FromFileTimeUtc(created) : DateTime.MinValue; }
        finally { CloseHandle(h); }
    }

    // output device id -> every pid with a session on it that hasn't expired.
    private static Dictionary<string, HashSet<int>> PlayingPids() {
        var result = new Dictionary<string, HashSet<int>>(StringComparer.OrdinalIgnoreCase);
        using var enumerator = new NAudio.CoreAudioApi.MMDeviceEnumerator();
        foreach (var device in enumerator.EnumerateAudioEndPoints(NAudio.CoreAudioApi.DataFlow.Render, NAudio.CoreAudioApi.DeviceState.Active)) {
            // Every active device gets an entry even when it has no sessions or reading them
            // throws.
            var pids = result[device.ID] = new();
            try {
                var sessions = device.AudioSessionManager.Sessions;
                for (int i = 0; i < sessions.Count; i++) {
                    var s = sessions[i];
                    // Sessions reporting pid 0 belong to no process and are left out.
                    if (s.State != NAudio.CoreAudioApi.Interfaces.AudioSessionState.AudioSessionStateExpired && s.GetProcessID != 0) pids.Add((int)s.GetProcessID);
                }
            } catch (COMException) { }
        }
        return result;
    }

    /// <summary>
    /// Sets the flag before stopping the timer, so a tick already running drops what it builds.
    /// </summary>
    public void Dispose() { disposed = true; timer.Dispose(); }

    /// <summary>
    /// Unicode layout to match the wide Process32 calls; szExeFile holds at most 260 characters.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct PROCESSENTRY32 {
        public uint dwSize, cntUsage, th32ProcessID;
        public IntPtr th32DefaultHeapID;
        public uint th32ModuleID;
        public uint cntThreads, th32ParentProcessID;
        public int pcPriClassBase;
        public uint dwFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szExeFile;
    }
    [DllImport("kernel32.dll", SetLastError = true)] private static extern IntPtr CreateToolhelp32Snapshot(uint flags, uint pid);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern bool Process32First(IntPtr snap, ref PROCESSENTRY32 entry);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern bool Process32Next(IntPtr snap, ref PROCESSENTRY32 entry);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr handle);
    [DllImport("kernel32.dll")] private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
    [DllImport("kernel32.dll")] private static extern bool GetProcessTimes(IntPtr process, out long created, out long exited, out long kernel, out long user);
}
