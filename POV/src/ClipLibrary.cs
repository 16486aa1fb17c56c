/*
 * Wraps one saved clip or screenshot file as a bindable list item. Its title, age, size, kind and
 * marks are worked out from the file's details and from shared per-path records (seen, camera,
 * favourite). Each setter raises PropertyChanged so the list updates. Renaming moves the entry's
 * records in the other stores from the old path to the new one. Favorites is a case-insensitive
 * set of paths that loads from JSON on first use and writes every change straight back to that
 * file.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace POV;

public sealed class ClipEntry : INotifyPropertyChanged
{
    private ImageSource thumbnail;
    private string fileName;
    private string duration = "";
    private bool isSelected;
    private bool selecting;
    private string shareStatus;

    // The file this entry stands for right now: rename and move change it, so nothing caches the path.
    public string FilePath { get; private set; }

    public ClipEntry(FileInfo file, string game, ClipKind kind, string? tag = null)
    {
        FilePath = file.FullName;
        fileName = Path.GetFileNameWithoutExtension(file.Name);
        Game = game;
        Kind = kind;
        Tag = tag;
        Created = file.CreationTime;
        SizeBytes = file.Length;
    }

    public string Game { get; }
    public ClipKind Kind { get; }
    public string Tag { get; }
    public DateTime Created { get; }
    public long SizeBytes { get; }
    public double Seconds { get; set; }
    public bool IsImage => Kind == ClipKind.Screenshot;
    /// <summary>
    /// New means created after the settings' cut-off and not yet recorded in SeenClips.
    /// </summary>
    public bool IsNew => Created > App.CurrentSettings.NewSince && !SeenClips.Contains(FilePath);
    public void MarkSeen()
    {
        // Entries that are already seen or too old are left alone, so no duplicate add and no
        // event.
        if (!IsNew)
            return;
        SeenClips.Add(FilePath);
        Changed(nameof(IsNew));
    }
    /// <summary>
    /// Screenshots never report a camera track.
    /// </summary>
    public bool HasCamera => !IsImage && CameraClips.Contains(FilePath);
    public bool HasTag => Tag != null;

    public string Title => fileName;
    // What is shown: a name the user gave wins, then the capture's own tag, then generic words.
    // The file on disk always keeps its real name.
    public string DisplayTitle => IsNamed ? fileName : Tag ?? (Kind == ClipKind.Session ? "Long Recording" : "Untitled");
    // A clip is named unless its file name still has the automatic "<game> <date> <time>" form.
    public bool IsNamed => !AutoName.IsMatch(fileName);

    /// <summary>
    /// Matches any text, then a space, a hyphenated four-two-two digit date, a space, hours-minutes
    /// with optional seconds, and an optional " (n)" suffix, so duplicate copies still count as
    /// automatic.
    /// </summary>
    private static readonly Regex AutoName =
        new(@"^.+ \d{4}-\d{2}-\d{2} \d{2}-\d{2}(-\d{2})?( \(\d+\))?$");

    /// <summary>
    /// Unnamed and untagged clips get the secondary text colour.
    /// </summary>
    public System.Windows.Media.Brush TitleBrush => Ui.Res(IsNamed || HasTag ? "Text" : "TextSecondary");
    public string Subtitle => Game + " · " + When;
    public string SizeText => ClipLibrary.FormatSize(SizeBytes);
    public string When => Ago(Created);
    /// <summary>
    /// An empty game name shows "?".
    /// </summary>
    public string GameInitial => Game.Length > 0
        ? Game.Substring(0, 1).ToUpperInvariant()
        : "?";
    public System.Windows.Media.Brush GameBrush => Ui.GameTile(Game, 16, 9).Background;

    public string KindGlyph => Kind switch
    {
        ClipKind.Screenshot => "\uE722",
        ClipKind.Session => "\uE8B2",
        _ => "\uE8C6",
    };

    public System.Windows.Media.Brush KindBrush => Kind switch
    {
        ClipKind.Screenshot => new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(74, 158, 255)),
        ClipKind.Session => new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(46, 184, 138)),
        _ => Ui.Res("Accent"),
    };

    public bool IsFavorite
    {
        get => Favorites.Contains(FilePath);
        // The change notification fires even when Favorites had nothing to change.
        set { Favorites.Set(FilePath, value); Changed(nameof(IsFavorite)); }
    }
    /// <summary>
    /// HasDuration is derived from duration, so it is notified together with it.
    /// </summary>
    public string Duration { get => duration; set { duration = value; Changed(nameof(Duration)); Changed(nameof(HasDuration)); } }
    public bool HasDuration => duration.Length > 0;
    public ImageSource Thumbnail { get => thumbnail; set { thumbnail = value; Changed(nameof(Thumbnail)); } }
    /// <summary>
    /// An unchanged value raises no event.
    /// </summary>
    public bool IsSelected { get => isSelected; set { if (isSelected == value) return; isSelected = value; Changed(nameof(IsSelected)); } }
    public bool Selecting { get => selecting; set { if (selecting == value) return; selecting = value; Changed(nameof(Selecting)); } }

    // What the share upload shows over this clip; null while nothing is queued for it.
    public string ShareStatus
    {
        get => shareStatus;
        set { if (shareStatus == value) return; shareStatus = value; Changed(nameof(ShareStatus)); Changed(nameof(HasShareStatus)); }
    }
    public bool HasShareStatus => shareStatus != null;
    public event PropertyChangedEventHandler PropertyChanged;

    // Moved between drives or renamed: the path and name change, but not which game or kind
    // this clip belongs to.
    public void Renamed(string newPath)
    {
        // Before the path change: the set and the file are both keyed by the old path.
        bool wasFavorite = IsFavorite;
        // Favorites is keyed by path, so the mark is removed under the old path here and added
        // back under the new one below.
        if (wasFavorite)
            Favorites.Set(FilePath, false);
        // Seen and camera marks are keyed by path too, and move with the file.
        bool wasSeen = SeenClips.Contains(FilePath), hadCamera = CameraClips.Contains(FilePath);
        Albums.Moved(FilePath, newPath);
        People.Moved(FilePath, newPath);
        ProfileClips.Moved(FilePath, newPath);
        ShareClient.Renamed(FilePath, newPath);
        SavedClips.Mine.Moved(FilePath, newPath);
        // The path changes only after every store has been re-keyed from the old one.
        FilePath = newPath;
        fileName = Path.GetFileNameWithoutExtension(newPath);
        if (wasFavorite)
            Favorites.Set(FilePath, true);
        // Each store drops the old path, gone from disk by now, when it adds the new one.
        if (wasSeen)
            SeenClips.Add(FilePath);
        if (hadCamera)
            CameraClips.Add(FilePath);
        // Every property that depends on the path or name is notified.
        foreach (var p in new[] { nameof(Title), nameof(DisplayTitle), nameof(TitleBrush), nameof(FilePath), nameof(IsFavorite) })
            Changed(p);
    }

    /// <summary>
    /// Example: 90 minutes gives TotalHours 1.5, shown as "1 hour ago"; after a day it shows month
    /// and day, with the year added for other years.
    /// </summary>
    private static string Ago(DateTime t)
    {
        var span = DateTime.Now - t;
        if (span.TotalMinutes < 1)
            return "just now";
        if (span.TotalHours < 1)
            return $"{(int)span.TotalMinutes} minute{((int)span.TotalMinutes == 1 ? "" : "s")} ago";
        if (span.TotalDays < 1)
            return $"{(int)span.TotalHours} hour{((int)span.TotalHours == 1 ? "" : "s")} ago";
        // CurrentCulture rather than the invariant culture: older dates follow the user's culture.
        return t.ToString(t.Year == DateTime.Now.Year ? "MMM d" : "MMM d, yyyy", CultureInfo.CurrentCulture);
    }

    private void Changed(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

public static class Favorites
{
    private static readonly string FilePath = Path.Combine(Settings.AppDataDir, "favorites.json");
    private static HashSet<string> set;

    /// <summary>
    /// Loads on first access and reuses the same set afterwards.
    /// </summary>
    private static HashSet<string> Paths => set ??= LoadSet();

    private static HashSet<string> LoadSet()
    {
        try
        {
            // A file holding JSON null is read as an empty list.
            return File.Exists(FilePath)
                ? new HashSet<string>(JsonSerializer.Deserialize<string[]>(File.ReadAllText(FilePath)) ?? [], StringComparer.OrdinalIgnoreCase)
                : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            // A file that will not read back is treated as an empty set.
            return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }
    }

    public static bool Contains(string path) => Paths.Contains(path);

    // Only called from user gestures, so the synchronous read-on-first-use and write-through are fine.
    public static void Set(string path, bool favorite)
    {
        // Add fails when the path is already present and Remove fails when it is absent; either
        // way there is nothing to save.
        if (favorite ? !Paths.Add(path) : !Paths.Remove(path))
            return;

        // If the write fails, the in-memory set still holds the change.
        try
        {
            Directory.CreateDirectory(Settings.AppDataDir);
            SafeFile.WriteAllText(FilePath, JsonSerializer.Serialize(Paths.ToArray()));
        }
        catch (IOException)
        {
        }
    }
}

public static partial class ClipLibrary
{
    /// <summary>Every clip and screenshot in the library as the entries the pages show, newest first.</summary>
    public static List<ClipEntry> Scan(Settings settings) =>
        Files(settings).Select(f => new ClipEntry(f.File, f.Game, f.Kind, f.Tag)).ToList();
}
