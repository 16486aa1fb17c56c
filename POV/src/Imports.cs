using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace POV;

/// <summary>Imports saves that game consoles wrote elsewhere: the OneDrive
/// folders Xbox captures are synced to, or the drive a PS5 exports to over USB.
///
/// A stamp in the file name sets the date when it parses; otherwise the file's
/// own write time is used.</summary>
public static class ConsoleImport
{
    // What is in the library and where it came from.
    static readonly string LedgerPath = Path.Combine(Settings.AppDataDir, "imported.json");

    static readonly object gate = new();

    sealed class Ledger
    {
        /// <summary>Nothing is taken from before the console was first looked at.
        /// Without it, turning the feature on would pull in every screenshot
        /// (the console kind), including years of old ones.</summary>
        public DateTime? XboxSince { get; set; }

        /// <summary>Files already brought in, keyed by where they came from —
        /// not where they were put, since the name is renamed.</summary>
        public HashSet<string> Keys { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    }

    static Ledger ledger;

    static Ledger Load()
    {
        lock (gate)
        {
            // The file is read from disk only once; after that every caller shares this instance.
            // An unreadable or corrupt file starts an empty ledger, which the next save
            // overwrites.
            if (ledger != null) return ledger;
            try
            {
                ledger = File.Exists(LedgerPath)
                    ? JsonSerializer.Deserialize<Ledger>(File.ReadAllText(LedgerPath))
                    : null;
            }
            catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException or UnauthorizedAccessException) { }
            ledger ??= new Ledger();

            // System.Text.Json fills a HashSet with the default case-sensitive comparer, and
            // "Keys": null in the file leaves it null. Rebuilding the set here keeps lookups
            // case-insensitive in both cases.
            ledger.Keys = new HashSet<string>(ledger.Keys ?? new HashSet<string>(),
                StringComparer.OrdinalIgnoreCase);
            return ledger;
        }
    }

    static void Save()
    {
        // The monitor is reentrant, so calling Load while already holding the lock doesn't block.
        lock (gate)
            try { SafeFile.WriteAllText(LedgerPath, JsonSerializer.Serialize(Load())); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    public static bool IsImported(ImportItem item) { lock (gate) return Load().Keys.Contains(item.Key); }

    /// <summary>
    /// Only the Add is under this lock; Save takes the lock itself.
    /// </summary>
    static void MarkImported(ImportItem item) { lock (gate) Load().Keys.Add(item.Key); Save(); }

    public static DateTime XboxSince()
    {
        lock (gate)
        {
            var l = Load();
            // This is set once, on the first call, and saved. Captures from before the import was
            // turned on stay out even after a restart.
            if (l.XboxSince == null) { l.XboxSince = DateTime.UtcNow; Save(); }
            return l.XboxSince.Value;
        }
    }

    public static List<string> XboxFolders()
    {
        var bases = new[]
        {
            Environment.GetEnvironmentVariable("OneDriveConsumer"),
            Environment.GetEnvironmentVariable("OneDrive"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "OneDrive"),
        }.Where(p => !string.IsNullOrEmpty(p)).Distinct(StringComparer.OrdinalIgnoreCase);

        var found = new List<string>();
        foreach (var b in bases)
            foreach (var kind in new[]
            {
                @"Videos\Xbox Game DVR", @"Pictures\Xbox Screenshots",
                @"Videos\Captures\Xbox", @"Pictures\Screenshots\Xbox",
            })
            {
                var dir = Path.Combine(b, kind);
                if (Directory.Exists(dir) && !found.Contains(dir, StringComparer.OrdinalIgnoreCase))
                    found.Add(dir);
            }
        return found;
    }

    public static List<ImportItem> FindXbox(TimeSpan settledFor, DateTime? since = null)
    {
        var found = new List<ImportItem>();
        foreach (var dir in XboxFolders())
            foreach (var fi in Files(dir))
            {
                bool image = ImageExtensions.Contains(fi.Extension.ToLowerInvariant());
                // A file written too recently may still be uploading. It is picked up on a later
                // scan once it has stayed unchanged for settledFor.
                if (DateTime.UtcNow - fi.LastWriteTimeUtc < settledFor) continue; // still being written

                // The fallback is the local write time. It is turned to UTC before being compared
                // with since, which is UTC.
                var (game, taken) = XboxName(Path.GetFileNameWithoutExtension(fi.Name), fi.LastWriteTime);
                // Taken and written before the first scan: an old capture.
                if (since != null
                    && taken.ToUniversalTime() < since.Value
                    && fi.CreationTimeUtc < since.Value) continue;

                // The key leaves out the folder, so a name and length already recorded count as
                // imported under any synced base. A later capture with the same name but a
                // different length is new.
                var item = new ImportItem(fi.FullName, $"xbox|{fi.Name}|{fi.Length}", game, taken, image,
                    "Xbox", fi.Length);
                if (!IsImported(item)) found.Add(item);
            }
        return found;
    }

    // A game name, then a date — year first or month first, with an optional
    // time of day whose seconds may be missing — or a packed run of digits.
    static readonly Regex XboxDateTime = new(
        @"^(?<game>.*?)[\s_\-–]*" +
        @"(?:" +
            @"(?<y>\d{4})[-_.](?<mo>\d{1,2})[-_.](?<d>\d{1,2})" +
                @"(?:[\sT_\-]+(?<h>\d{1,2})[-_.:](?<mi>\d{2})(?:[-_.:](?<s>\d{2}))?)?" +
            @"|(?<mo>\d{1,2})[-_.](?<d>\d{1,2})[-_.](?<y>\d{4})" +
                @"(?:[\sT_\-]+(?<h>\d{1,2})[-_.:](?<mi>\d{2})(?:[-_.:](?<s>\d{2}))?)?" +
            @"|(?<y>\d{4})(?<mo>\d{2})(?<d>\d{2})(?<h>\d{2})(?<mi>\d{2})(?<s>\d{2})?" +
        @")(?:[\s_\-].*)?$", RegexOptions.ExplicitCapture);

    /// <summary>
    /// "Halo Infinite 2023-05-01 20-15-33" gives "Halo Infinite", taken at 20:15:33 local on 1 May
    /// 2023. "clip_05-01-2023" matches with game "clip", which falls back to "Xbox".
    /// </summary>
    public static (string Game, DateTime Taken) XboxName(string name, DateTime fallback)
    {
        var m = XboxDateTime.Match(name);
        var game = m.Success ? m.Groups["game"].Value : name;
        var taken = fallback;
        // A stamp that matches but isn't a real date, or whose year is outside 2011–2099, keeps
        // the fallback date. The game part still comes from the match.
        if (m.Success && TryDate(m, out var when)) taken = when;

        game = CleanGame(game);
        // A name left with only digits or a generic word carries no game, so it is filed under
        // "Xbox".
        if (game.Length == 0 ||
            Regex.IsMatch(game, @"^(?:\d+|video|clip|capture|screenshot)$", RegexOptions.IgnoreCase))
            game = "Xbox";
        return (game, taken);
    }

    /// <summary>The drives a PS5 has exported to: every ready local drive with a PS5\CREATE folder.</summary>
    public static List<string> Ps5Drives() =>
        DriveInfo.GetDrives()
            .Where(d => d.DriveType is DriveType.Removable or DriveType.Fixed && d.IsReady
                && Directory.Exists(Path.Combine(d.Name, "PS5", "CREATE")))
            .Select(d => d.Name).ToList();

    public static List<ImportItem> FindPs5(string root)
    {
        string create = Directory.Exists(Path.Combine(root, "PS5", "CREATE"))
            ? Path.Combine(root, "PS5", "CREATE")
            // A CREATE folder picked directly, rather than the drive root.
            : Path.GetFileName(root.TrimEnd('\\')).Equals("CREATE", StringComparison.OrdinalIgnoreCase)
                ? root : null;

        var found = new List<ImportItem>();
        if (create == null) return found;

        foreach (var fi in Files(create))
        {
            bool image = ImageExtensions.Contains(fi.Extension.ToLowerInvariant());
            // The path is taken relative to CREATE, so the same drive mounted under another letter
            // gives the same key.
            string rel = Path.GetRelativePath(create, fi.FullName);
            // For "<kind>\<game>\clip.mp4" there are three parts and parts[1] is the game folder.
            // A file directly under a kind folder gives two parts, so the game comes from its
            // name.
            var parts = rel.Split(Path.DirectorySeparatorChar);

            // CREATE\<kind>\<game>\<name>. Without a game folder the name
            // carries it.
            string folder = parts.Length >= 3 ? parts[1] : "";
            var (game, taken) = Ps5Name(Path.GetFileNameWithoutExtension(fi.Name), fi.LastWriteTime);
            folder = CleanGame(folder.Length > 0 ? folder : game);
            if (folder.Length == 0) folder = "PlayStation";

            // Keyed by where it was on the drive, not where it was put — the
            // name is renamed on the way in. Length tells a file that was
            // overwritten apart.
            var item = new ImportItem(fi.FullName, $"ps5|{rel}|{fi.Length}", folder, taken, image,
                "PS5", fi.Length);
            if (!IsImported(item)) found.Add(item);
        }
        return found;
    }

    // A game name followed by a packed date — and a game name can carry its
    // own underscores.
    static readonly Regex Ps5Stamp = new(
        @"^(?<game>.*?)[\s_\-]*(?<y>\d{4})(?<mo>\d{2})(?<d>\d{2})(?<h>\d{2})(?<mi>\d{2})(?<s>\d{2})?(?:[\s_\-].*)?$",
        RegexOptions.ExplicitCapture);

    public static (string Game, DateTime Taken) Ps5Name(string name, DateTime fallback)
    {
        // The game part is returned uncleaned; FindPs5 cleans it.
        var m = Ps5Stamp.Match(name);
        if (m.Success && TryDate(m, out var when))
            return (m.Groups["game"].Value, when);
        return (name, fallback);
    }

    const string ImportLock = "an import";

    /// <summary>Copies one item into the clips folder under its game and the
    /// date it was taken, converting WebM and MKV video to MP4, and records it
    /// as imported.</summary>
    public static async Task<string> ImportAsync(ImportItem item, Settings settings, string ffmpeg,
        CancellationToken cancel = default)
    {
        using var _ = UpdateGuard.Busy(ImportLock);

        // WebM and MKV are converted to MP4; the rest keep their container.
        string ext = Path.GetExtension(item.Source).ToLowerInvariant();
        bool convert = ext is ".webm" or ".mkv";

        string game = ReplayRecorder.SafeName(item.Game);
        var dir = Path.Combine(settings.ClipsFolder, game);
        Directory.CreateDirectory(dir);

        // Images keep their own extension, except that .jpeg becomes .jpg. Video becomes .mp4 only
        // when it is converted.
        string outExt = item.Image && ext == ".jpeg" ? ".jpg" : item.Image ? ext : convert ? ".mp4" : ext;
        // Invariant formatting keeps culture-specific digits and separators out of the name, e.g.
        // "Game 2023-05-01 20-15-33.mp4". A clash becomes "Game 2023-05-01 20-15-33 (2).mp4".
        string dest = UniquePath(Path.Combine(dir,
            FormattableString.Invariant($"{game} {item.Taken:yyyy-MM-dd HH-mm-ss}{outExt}")));

        // Work inside the clips folder, so the final move stays on one drive.
        string workRoot = Path.Combine(settings.ClipsFolder, ".pov-work");
        Directory.CreateDirectory(workRoot);
        // Each import gets a fresh GUID name, so work files never collide, which the CreateNew
        // copy depends on.
        string tmp = Path.Combine(workRoot, $"import-{Guid.NewGuid():N}{outExt}");
        try
        {
            if (convert)
            {
                if (ffmpeg == null)
                    throw new InvalidOperationException("ffmpeg wasn't found, so this WebM clip can't be converted.");

                // The master profile, same as a record made here — so a console
                // clip is treated the same as one made on this machine.
                string[] encoder = await EditRender.MasterEncoderAsync(ffmpeg);
                // Only the local file protocol may be opened and only the first video stream is
                // taken. The "?" makes audio optional, so a silent clip still converts.
                var arguments = new List<string>
                {
                    "-hide_banner", "-loglevel", "error", "-protocol_whitelist", "file",
                    "-i", item.Source,
                    "-map", "0:v:0",
                    "-map", "0:a?",
                    "-vf", "format=yuv420p",
                };
                arguments.AddRange(encoder);
                // +faststart puts the MP4 index at the front. -y keeps ffmpeg from stopping to ask
                // about overwriting.
                arguments.AddRange(["-c:a", "aac", "-b:a", "192k", "-movflags", "+faststart", "-y", tmp]);

                var (code, err) = await Ffmpeg.RunAsync(ffmpeg, arguments, TimeSpan.FromMinutes(30));
                if (code != 0)
                    throw new InvalidOperationException(Loc.T("consoleimport.couldn.t.convert.the.clip") + Ffmpeg.ErrorSummary(err));
            }
            else
            {
                // Shared for reading, writing and deleting, so a source the
                // console or Explorer still has open can still be copied.
                await using var src = new FileStream(item.Source, FileMode.Open, FileAccess.Read,
                    FileShare.Read | FileShare.Write | FileShare.Delete, 1 << 20, useAsync: true);
                await using (var outp = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write,
                    FileShare.None, 1 << 20, useAsync: true))
                    await src.CopyToAsync(outp, 1 << 20, cancel);
            }

            FileRetry.Move(tmp, dest);
            SavedClips.Mine.Add(dest);

            // Dated when it was taken, not when it was copied.
            File.SetCreationTime(dest, item.Taken);
            File.SetLastWriteTime(dest, item.Taken);

            // The item is marked last, so any failure above leaves it unmarked and a later scan
            // tries it again.
            MarkImported(item);
            return dest;
        }
        finally
        {
            // FileRetry.Move removes its source, but a conversion that never
            // got there left the part-written copy sitting on the drive.
            try { if (File.Exists(tmp)) File.Delete(tmp); } catch (IOException) { }
        }
    }

    static IEnumerable<FileInfo> Files(string dir)
    {
        List<FileInfo> all;
        // The listing is done up front inside the try because C# allows no yield return inside a
        // try that has a catch. An error while listing skips the whole folder for this scan.
        try { all = new DirectoryInfo(dir).EnumerateFiles("*", SearchOption.AllDirectories).ToList(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { yield break; }    // a folder isn't there or was deleted under us

        foreach (var fi in all)
        {
            string ext = fi.Extension.ToLowerInvariant();
            if (VideoExtensions.Contains(ext) || ImageExtensions.Contains(ext))
                yield return fi;
        }
    }

    static readonly string[] VideoExtensions = [".mp4", ".webm", ".mkv", ".mov"];
    static readonly string[] ImageExtensions = [".png", ".jpg", ".jpeg"];

    static bool TryDate(Match m, out DateTime when)
    {
        int I(string name, int fallback = 0) =>
            m.Groups[name].Success ? int.Parse(m.Groups[name].Value, System.Globalization.CultureInfo.InvariantCulture) : fallback;

        when = default;
        try
        {
            // Missing time parts are zero, so a date alone means midnight. The kind is Local, to
            // match the write-time fallback.
            when = new DateTime(I("y"), I("mo"), I("d"), I("h"), I("mi"), I("s"), DateTimeKind.Local);
            // This rejects digit runs that form a valid date but an unlikely capture year.
            return when.Year is > 2010 and < 2100;
        }
        catch (ArgumentOutOfRangeException) { return false; } // month 13, an empty stamp, and so on
    }

    static string CleanGame(string game)
    {
        game = game.Replace('_', ' ');
        game = Regex.Replace(game, @"\s+", " ");
        // Underscores count as spaces, so "__My_Game -" becomes "My Game".
        return game.Trim(' ', '-', '–', '.');
    }

    static string UniquePath(string path)
    {
        if (!File.Exists(path)) return path;
        string dir = Path.GetDirectoryName(path), stem = Path.GetFileNameWithoutExtension(path),
               ext = Path.GetExtension(path);
        // Numbering starts at (2) because the unnumbered file counts as the first.
        for (int n = 2; ; n++)
        {
            string candidate = Path.Combine(dir, $"{stem} ({n}){ext}");
            if (!File.Exists(candidate)) return candidate;
        }
    }
}

/// <summary>Watches for the drive a PS5 exports to over USB, and imports Xbox
/// captures written to the OneDrive folders.</summary>
public sealed class ConsoleImporter : IDisposable
{
    readonly Func<Settings> settings;
    readonly Func<string> ffmpeg;
    readonly Action<string> log;
    readonly System.Threading.Timer timer;
    // Raised on the timer's thread; handlers marshal themselves.
    public event Action<string, List<ImportItem>> Ps5Found;
    public event Action<int, string> XboxImported;

    readonly SemaphoreSlim busy = new(1, 1);

    HashSet<string> drivesSeen = new(StringComparer.OrdinalIgnoreCase);
    DateTime lastXboxScan;
    bool first = true;

    public ConsoleImporter(Func<Settings> settings, Func<string> ffmpeg, Action<string> log)
    {
        this.settings = settings;
        this.ffmpeg = ffmpeg;
        this.log = line => log("import: " + line);

        // First check waits for the rest of the app to come up; then every
        // five seconds.
        timer = new System.Threading.Timer(_ => _ = TickAsync(), null,
            TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(5));
    }

    async Task TickAsync()
    {
        // The timer does not wait for a tick to finish, so an overlapping tick is skipped rather
        // than queued.
        if (!await busy.WaitAsync(0)) return; // last check still running
        try
        {
            var s = settings();

            if (s.Ps5Import)
            {
                var drives = ConsoleImport.Ps5Drives().ToHashSet(StringComparer.OrdinalIgnoreCase);
                // The first tick only records drives already attached, so only a drive that
                // appears later is scanned. The set is replaced every tick, so a drive that is
                // unplugged and plugged back in counts as new.
                if (!first)
                    foreach (var d in drives.Where(d => !drivesSeen.Contains(d)))
                    {
                        var found = ConsoleImport.FindPs5(d);
                        log($"PS5 drive {d}: {found.Count} new");
                        if (found.Count > 0) Ps5Found?.Invoke(d, found);
                    }
                drivesSeen = drives;
            }
            first = false;

            // lastXboxScan starts at its default, so the first enabled tick scans. After that it
            // scans at most once a minute, even though ticks come every five seconds.
            if (s.XboxImport && DateTime.UtcNow - lastXboxScan > TimeSpan.FromMinutes(1))
            {
                lastXboxScan = DateTime.UtcNow;
                // A file unchanged for thirty seconds counts as finished.
                var found = ConsoleImport.FindXbox(TimeSpan.FromSeconds(30), ConsoleImport.XboxSince());
                int done = 0;
                string last = "";
                foreach (var item in found)
                    try { last = await ConsoleImport.ImportAsync(item, s, ffmpeg(), CancellationToken.None); done++; }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
                    {
                        // Not marked as imported, so the next scan tries it again.
                        log("couldn't import " + item.Source + ": " + ex.Message);
                    }

                if (done > 0)
                {
                    log($"{done} Xbox capture(s) imported");
                    XboxImported?.Invoke(done, last);
                }
            }
        }
        catch (Exception ex) { log("check failed: " + ex.Message); }
        finally { busy.Release(); }
    }

    public void Dispose() => timer.Dispose();
}

/// <summary>Wraps its children into equal-width columns of at least
/// <see cref="MinItemWidth"/>, widened so the row fills the available width.</summary>
public sealed class UniformWrapPanel : Panel
{
    public static readonly DependencyProperty MinItemWidthProperty =
        DependencyProperty.Register(nameof(MinItemWidth), typeof(double), typeof(UniformWrapPanel),
            new FrameworkPropertyMetadata(320.0, FrameworkPropertyMetadataOptions.AffectsMeasure));

    public static readonly DependencyProperty GapProperty =
        DependencyProperty.Register(nameof(Gap), typeof(double), typeof(UniformWrapPanel),
            new FrameworkPropertyMetadata(16.0, FrameworkPropertyMetadataOptions.AffectsMeasure));

    public double MinItemWidth { get => (double)GetValue(MinItemWidthProperty); set => SetValue(MinItemWidthProperty, value); }
    public double Gap { get => (double)GetValue(GapProperty); set => SetValue(GapProperty, value); }

    (int Cols, double ItemWidth) Columns(double width)
    {
        // An unbounded or empty width falls back to a single column.
        if (double.IsInfinity(width) || width <= 0) width = MinItemWidth;
        // Width 1000, minimum 320 and gap 16 give (1016 / 336) = 3 columns, each (1000 − 32) / 3 ≈
        // 322.7 wide.
        int cols = Math.Max(1, (int)((width + Gap) / (MinItemWidth + Gap)));
        return (cols, (width - Gap * (cols - 1)) / cols);
    }

    protected override Size MeasureOverride(Size available)
    {
        var (cols, w) = Columns(available.Width);
        double y = 0, rowHeight = 0;
        for (int i = 0; i < InternalChildren.Count; i++)
        {
            var child = InternalChildren[i];
            child.Measure(new Size(w, double.PositiveInfinity));
            rowHeight = Math.Max(rowHeight, child.DesiredSize.Height);
            // A row ends at every cols-th child or at the last one, and no gap is added after the
            // last row.
            if (i % cols == cols - 1 || i == InternalChildren.Count - 1) { y += rowHeight + (i == InternalChildren.Count - 1 ? 0 : Gap); rowHeight = 0; }
        }
        // Under an unbounded width the panel asks only for one column's width.
        return new Size(double.IsInfinity(available.Width) ? w : available.Width, y);
    }

    protected override Size ArrangeOverride(Size final)
    {
        var (cols, w) = Columns(final.Width);
        double y = 0, rowHeight = 0;
        for (int i = 0; i < InternalChildren.Count; i++)
        {
            int col = i % cols;
            var child = InternalChildren[i];
            // Rows are top-aligned and each child keeps its own measured height.
            if (col == 0 && i > 0) { y += rowHeight + Gap; rowHeight = 0; }
            rowHeight = Math.Max(rowHeight, child.DesiredSize.Height);
            child.Arrange(new Rect(col * (w + Gap), y, w, child.DesiredSize.Height));
        }
        return final;
    }
}

/// <summary>Sizes its single child to a fixed height:width ratio from the width
/// its parent gives it.</summary>
public sealed class AspectBox : Decorator
{
    /// <summary>Height as a fraction of width. `0.5625` is 16:9.</summary>
    public double Ratio { get; set; } = 9d / 16d;

    protected override Size MeasureOverride(Size constraint)
    {
        // An unbounded width falls back to 320.
        double width = double.IsInfinity(constraint.Width) ? 320 : constraint.Width;
        var size = new Size(width, width * Ratio);
        Child?.Measure(size);
        return size;
    }

    protected override Size ArrangeOverride(Size arrangeSize)
    {
        // The height offered is ignored; only the width sets the size.
        var size = new Size(arrangeSize.Width, arrangeSize.Width * Ratio);
        Child?.Arrange(new Rect(size));
        return size;
    }
}
