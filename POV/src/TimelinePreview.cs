using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace POV;

/// <summary>Small pictures of an edit for the panels (the look tiles): one frame of a segment,
/// read from its source, filled into a small box with the segment's look and the project's
/// colour, and any overlay pictures laid over it.</summary>
public static class TimelinePreview
{
    // Found once (and looked for again while it isn't there): the panels call this many times in a row.
    static string? ffmpeg;

    static string Folder => Path.Combine(Path.GetTempPath(), "POV-edit", "previews");

    static string N(double v) => v.ToString("0.######", CultureInfo.InvariantCulture);

    /// <summary>Segment <paramref name="segment"/> of <paramref name="project"/> at source time
    /// <paramref name="at"/>, read from <paramref name="sources"/>[segment], as a PNG of
    /// <paramref name="width"/>×<paramref name="height"/>; returns its path. The same picture asked
    /// for again is the same file. Throws InvalidOperationException when ffmpeg can't make it.</summary>
    public static string Compose(IReadOnlyList<string> sources, EditProject project, IReadOnlyList<EditRender.OverlayImage> overlays,
        double at, int segment, int width, int height)
    {
        var ff = ffmpeg ??= Ffmpeg.Locate(App.CurrentSettings);
        if (ff is null) throw new InvalidOperationException(Loc.T("editor.ffmpeg.wasn.t.found.so.clips"));
        if (segment < 0 || segment >= project.Segments.Count || segment >= sources.Count)
            throw new InvalidOperationException("no such segment");
        var seg = project.Segments[segment];
        var filters = new List<string>
        {
            // Fills the box the way the tile shows it (cropped to cover).
            $"scale={width}:{height}:force_original_aspect_ratio=increase,crop={width}:{height},setsar=1",
        };
        var look = seg.Look ?? project.Look;
        var strength = seg.Look != null ? seg.LookStrength : project.LookStrength;
        var lookFilter = EditRender.LookFilter(look);
        if (EditRender.ColorFilter(project) is { } colour) filters.Add(colour);

        var args = new List<string> { "-hide_banner", "-loglevel", "error", "-nostdin", "-ss", N(Math.Max(0, at)), "-i", sources[segment] };
        foreach (var o in overlays) args.AddRange(["-i", o.File]);
        var chains = new List<string> { $"[0:v]{string.Join(",", filters)}[base]" };
        var v = "base";
        if (lookFilter is not null)
        {
            chains.Add($"[{v}]format=yuv444p,split=2[plain][tolook]");
            chains.Add($"[tolook]{lookFilter},format=yuv444p[looked]");
            chains.Add($"[looked][plain]blend=all_mode=normal:all_opacity={N(Math.Clamp(strength, 0, 1))}[mixed]");
            v = "mixed";
        }
        for (var i = 0; i < overlays.Count; i++)
        {
            chains.Add($"[{v}][{i + 1}:v]overlay={overlays[i].X}:{overlays[i].Y}:format=auto[o{i}]");
            v = $"o{i}";
        }

        var key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("|", args) + string.Join(";", chains))))[..20];
        Directory.CreateDirectory(Folder);
        var png = Path.Combine(Folder, key + ".png");
        if (File.Exists(png)) return png;
        var tmp = Path.Combine(Folder, key + "-" + Guid.NewGuid().ToString("N")[..6] + ".png");
        args.AddRange(["-filter_complex", string.Join(";", chains), "-map", $"[{v}]", "-frames:v", "1", "-update", "1", "-y", tmp]);
        var (code, log) = Ffmpeg.RunAsync(ff, args, TimeSpan.FromSeconds(20)).GetAwaiter().GetResult();
        if (code != 0 || !File.Exists(tmp)) throw new InvalidOperationException(Ffmpeg.LastLine(log));
        File.Move(tmp, png, true);
        return png;
    }
}
