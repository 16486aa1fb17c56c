using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace POV;

/// <summary>The editor's document: the segments of the edit and everything laid over them. It is
/// plain data, so a snapshot (JSON) is an undo point and a draft on disk is the same text.</summary>
public sealed partial class EditProject
{
    public string Title { get; set; } = "";
    /// <summary>The clip this edit was opened from (its draft is keyed by it); null for a montage.</summary>
    public string? Clip { get; set; }
    /// <summary>A montage's own draft name, since it has no clip to be keyed by.</summary>
    public string? DraftId { get; set; }
    /// <summary>True for an edit of several clips, saved under Montages.</summary>
    public bool Montage { get; set; }
    /// <summary>A picture being edited instead of a video (screenshots).</summary>
    public string? Image { get; set; }
    /// <summary>The output size when it is fixed by the caller (look tiles); 0 = from the source.</summary>
    public int Width { get; set; }
    public int Height { get; set; }

    public List<EditSegment> Segments { get; set; } = new();
    public List<EditOverlay> Overlays { get; set; } = new();
    public EditMusic? Music { get; set; }
    public EditExport Export { get; set; } = new();
    public EditCamera Camera { get; set; } = new();
    public EditCaptions Captions { get; set; } = new();
    /// <summary>Transcribed words per source path.</summary>
    public Dictionary<string, List<EditWord>> Words { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Output shape as width / height; 0 keeps the first clip's own shape.</summary>
    public double Aspect { get; set; }
    /// <summary>How a clip of another shape fills the frame: "crop", "blur", "bars" or "camera".</summary>
    public string Fill { get; set; } = "blur";

    /// <summary>A picture's crop as fractions of its size; a CropW of 0 keeps the whole picture.</summary>
    public double CropX { get; set; }
    public double CropY { get; set; }
    public double CropW { get; set; }
    public double CropH { get; set; }

    public string Look { get; set; } = "none";
    public double LookStrength { get; set; } = 1;
    public double Brightness { get; set; }
    public double Contrast { get; set; } = 1;
    public double Saturation { get; set; } = 1;
    /// <summary>Fades from and to black at the ends of the whole edit, in seconds.</summary>
    public double FadeIn { get; set; }
    public double FadeOut { get; set; }

    public double GameVolume { get; set; } = 1;
    public double MicVolume { get; set; } = 1;
    public double VoiceVolume { get; set; } = 1;
    /// <summary>Levels of the other named tracks, by title.</summary>
    public Dictionary<string, double> TrackVolumes { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>A track's level. Music recorded on its own track stays out unless it is raised,
    /// the same rule the recorder's Mix follows, so an export is copyright-safe by default.</summary>
    public double TrackVolume(string title) =>
        TrackVolumes.TryGetValue(title, out var v) ? v : title.Equals("Music", StringComparison.OrdinalIgnoreCase) ? 0 : 1;

    // ---- timing ----------------------------------------------------------------------------

    /// <summary>Where segment <paramref name="index"/> starts in the output. An overlapping
    /// transition pulls a segment back by its overlap; index Count gives the end.</summary>
    public double SegmentStart(int index)
    {
        double at = 0;
        for (var i = 1; i <= index && i < Segments.Count; i++)
            at += Segments[i - 1].OutputLength() - Segments[i].OverlapSeconds(Segments[i - 1]);
        if (index >= Segments.Count && Segments.Count > 0) at += Segments[^1].OutputLength();
        return at;
    }

    /// <summary>Seconds the whole edit lasts once played.</summary>
    public double OutputDuration() => Segments.Count == 0 ? 0 : SegmentStart(Segments.Count);

    /// <summary>Output time → (segment, source time in it). In an overlap the later segment wins;
    /// past the end is the last segment's Out.</summary>
    public (int Index, double Offset) Locate(double t)
    {
        if (Segments.Count == 0) return (0, 0);
        for (var i = Segments.Count - 1; i >= 0; i--)
        {
            var start = SegmentStart(i);
            if (t >= start || i == 0) return (i, Segments[i].SourceAt(Math.Max(0, t - start)));
        }
        return (0, Segments[0].In);
    }

    /// <summary>Ties an overlay's ends to the clip moments under them, so trimming or moving
    /// clips later carries the overlay along (see <see cref="Reanchor"/>).</summary>
    public void Anchor(EditOverlay o)
    {
        if (Segments.Count == 0 || Image != null) { o.AnchorSeg = o.EndSeg = null; return; }
        var (a, aSource) = Locate(o.Start);
        var (b, bSource) = Locate(o.End);
        o.AnchorSeg = Segments[a].Id; o.AnchorSource = aSource;
        o.EndSeg = Segments[b].Id; o.EndSource = bSource;
    }

    /// <summary>Puts every anchored overlay back on its clip moments after an edit. An overlay
    /// whose clip was removed keeps its times; a moment trimmed away lands on the nearest end.</summary>
    public void Reanchor()
    {
        foreach (var o in Overlays)
        {
            if (o.AnchorSeg is null && o.EndSeg is null) continue;
            var length = o.End - o.Start;
            var start = TimeOf(o.AnchorSeg, o.AnchorSource);
            var end = TimeOf(o.EndSeg, o.EndSource);
            if (start is { } s) o.Start = Math.Round(s, 3);
            if (end is { } e) o.End = Math.Round(e, 3);
            else if (start is not null) o.End = Math.Round(o.Start + length, 3);
            // A clip trimmed to nothing under it still leaves a selectable overlay.
            if (o.End < o.Start + 0.05) o.End = o.Start + 0.05;
        }
    }

    double? TimeOf(string? segmentId, double source)
    {
        if (segmentId is null) return null;
        var i = Segments.FindIndex(s => s.Id == segmentId);
        if (i < 0) return null;
        var seg = Segments[i];
        return SegmentStart(i) + seg.OutputAt(Math.Clamp(source, seg.In, seg.Out));
    }

    // ---- snapshots and drafts --------------------------------------------------------------

    static readonly JsonSerializerOptions Json = new()
    {
        // Pieces are tuples of a method, never stored; the fields are what the draft holds.
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>The whole project as text: an undo point, and what a draft holds.</summary>
    public string Snapshot() => JsonSerializer.Serialize(this, Json);

    /// <summary>A project back from <see cref="Snapshot"/>; null when the text isn't one.</summary>
    public static EditProject? FromSnapshot(string? snapshot)
    {
        if (string.IsNullOrWhiteSpace(snapshot)) return null;
        try
        {
            var p = JsonSerializer.Deserialize<EditProject>(snapshot, Json);
            if (p is null) return null;
            // Lookups by path and title stay case-insensitive after a round trip.
            p.Words = new(p.Words ?? new(), StringComparer.OrdinalIgnoreCase);
            p.TrackVolumes = new(p.TrackVolumes ?? new(), StringComparer.OrdinalIgnoreCase);
            p.Segments ??= new();
            p.Overlays ??= new();
            p.Export ??= new();
            p.Camera ??= new();
            p.Captions ??= new();
            return p;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>Drafts live with the app's data, not beside the clips, so a synced clips folder
    /// never uploads them (the same folder as Settings.AppDataDir).</summary>
    internal static string DraftsFolder { get; set; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "POV", "Drafts");

    static string ClipDraftPath(string clip)
    {
        var key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(clip).ToLowerInvariant())))[..16];
        return Path.Combine(DraftsFolder, "clip-" + key + ".json");
    }

    string DraftPath => Clip != null && !Montage ? ClipDraftPath(Clip)
        : Path.Combine(DraftsFolder, "montage-" + (DraftId ??= Guid.NewGuid().ToString("N")[..12]) + ".json");

    /// <summary>Writes the draft through SafeFile, so a crash mid-write leaves the old one.</summary>
    public void SaveDraft()
    {
        try
        {
            Directory.CreateDirectory(DraftsFolder);
            var path = DraftPath;           // names a montage first, so its name is in the text
            SafeFile.WriteAllText(path, Snapshot());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>The draft kept for a clip, or null when there is none or it can't be read.</summary>
    public static EditProject? LoadClipDraft(string clip)
    {
        try
        {
            var path = ClipDraftPath(clip);
            return File.Exists(path) ? FromSnapshot(File.ReadAllText(path)) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    public void DeleteDraft()
    {
        try { File.Delete(DraftPath); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    static IEnumerable<(string File, EditProject? Project)> Drafts()
    {
        if (!Directory.Exists(DraftsFolder)) yield break;
        foreach (var file in Directory.GetFiles(DraftsFolder, "*.json"))
        {
            EditProject? p;
            try { p = FromSnapshot(File.ReadAllText(file)); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { continue; }
            yield return (file, p);
        }
    }

    /// <summary>Every file a draft uses, so the size limit never deletes a clip an edit needs.</summary>
    public static ISet<string> PathsInDrafts()
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (var (_, p) in Drafts())
            {
                if (p is null) continue;
                foreach (var s in p.Segments) set.Add(s.Path);
                if (p.Music?.Path is { Length: > 0 } m) set.Add(m);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        return set;
    }

    /// <summary>Drops drafts that can't be read, whose clips are all gone, or that nobody has
    /// touched in 60 days.</summary>
    public static void CleanDrafts()
    {
        try
        {
            foreach (var (file, p) in Drafts().ToList())
            {
                var stale = p is null || p.Segments.Count == 0 || !p.Segments.Any(s => File.Exists(s.Path))
                            || File.GetLastWriteTimeUtc(file) < DateTime.UtcNow.AddDays(-60);
                if (stale) try { File.Delete(file); } catch (IOException) { }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
