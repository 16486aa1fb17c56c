using System.IO;

namespace POV;

// Turns a clip into one the platforms will take: the right container, the right codec, the right
// frame rate and, if asked, the right shape. One export, shared by every destination.
public static partial class SharePrep
{
  // Where prepared copies live. Under the local companion folder when the recording folder is synced,
  // because a 430 MB upload copy written into OneDrive would immediately upload itself.
  public static string SharedFolder(Settings settings)
      => CloudFolders.Holding(settings.ClipsFolder) is not null
          ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "POV-Shared")
          : Path.Combine(settings.ClipsFolder, "Shared");

  /// <summary>
  /// From and To are seconds into the source. MaxBytes of long.MaxValue means no size ceiling, and
  /// CropPosition runs 0..1 with 0.5 as the middle.
  /// </summary>
  public sealed record Request(string Path, double From, double To, bool Vertical = false,
                               double CropPosition = 0.5, string Fill = "crop",
                               long MaxBytes = long.MaxValue, int MaxFps = 60);

  public static async Task<string> PrepareAsync(string ffmpeg, Settings settings, Request r,
                                                IProgress<double>? progress = null,
                                                CancellationToken cancel = default)
  {
    var info = await EditRender.ProbeAsync(ffmpeg, r.Path)
               ?? throw new InvalidOperationException(Loc.T("shareprep.this.clip.can.t.be.read"));

    // The 0.05 s slack lets a range dragged to either end still count as the whole clip.
    var whole = r.From <= 0.05 && r.To >= info.Duration - 0.05;   // a remux keeps the whole clip
    var size = new FileInfo(r.Path).Length;
    var codec = await WindowsCodecs.ProbeAsync(ffmpeg, r.Path);
    var fpsFits = info.Fps <= r.MaxFps + 0.5;

    // The source is handed back untouched only when every condition holds. A camera overlay alone
    // forces a render.
    if (whole && !r.Vertical && size <= r.MaxBytes && codec == "h264" && !info.HasCamera && fpsFits)
      return r.Path;   // already exactly what was asked for

    var (camera, on) = CameraShare.Layout?.Invoke() ?? (new EditCamera(), false);
    // The camera fill is used only when the copy is vertical, the clip has a camera and the layout
    // is switched on.
    var fill = r.Vertical && info.HasCamera && on ? "camera" : r.Fill;
    // The camera layout and MaxFps go into the key, so changing either of them produces a new copy
    // rather than reusing the old one.
    var key = Share.CacheKey(r.Path, File.GetLastWriteTimeUtc(r.Path), r.From, r.To, r.Vertical, r.CropPosition, fill, r.MaxBytes,
                             System.Text.Json.JsonSerializer.Serialize(camera) + r.MaxFps);

    var folder = SharedFolder(settings);
    Directory.CreateDirectory(folder);
    var output = Path.Combine(folder, Share.CopyName(ReplayRecorder.SafeName(Path.GetFileNameWithoutExtension(r.Path)), r.From, r.To, r.MaxBytes, r.Vertical, key));
    if (File.Exists(output))
    {
      // A reused copy still reports completion, so progress always ends at 1.
      progress?.Report(1);
      return output;   // made for a previous upload to this platform; use it again
    }

    var project = new EditProject
    {
      Title     = Path.GetFileNameWithoutExtension(r.Path),
      Segments  = { new EditSegment { Path = r.Path, In = Math.Max(0, r.From), Out = Math.Min(info.Duration, r.To), Duration = info.Duration, CropPosition = r.CropPosition } },
      // A vertical platform never letterboxes; a horizontal one keeps the recording's own shape.
      Aspect    = r.Vertical ? 9d / 16 : 0,
      Fill      = fill,
      Camera    = camera,
    };
    // The size mode applies only to a real positive ceiling. For example, 10_000_000 bytes gives a
    // TargetMB of 10.
    project.Export.Quality = r.MaxBytes is > 0 and < long.MaxValue ? "size" : "1080";
    if (project.Export.Quality == "size") project.Export.TargetMB = r.MaxBytes / 1_000_000.0;
    // This uses the same 0.5 fps slack as fpsFits, so a source the early return accepted is
    // never re-timed here.
    if (info.Fps > r.MaxFps + 0.5) project.Export.Fps = r.MaxFps;

    // Rendering goes to a unique name, so File.Exists on the output never finds a half-written
    // file.
    var temp = Path.Combine(folder, $".making-{Guid.NewGuid():N}.mp4");
    var result = await EditRender.ExportAsync(ffmpeg, project, temp, (f, _) => progress?.Report(f), cancel);
    if (!result.Ok)
    {
      try { File.Delete(temp); } catch (IOException) { }
      throw new InvalidOperationException(result.Message);
    }

    // The finished copy must not stay read-only, because it is later overwritten or recycled.
    File.SetAttributes(temp, File.GetAttributes(temp) & ~FileAttributes.ReadOnly);
    FileRetry.Move(temp, output, overwrite: true);
    SavedClips.Mine.Add(output);   // so the recorder never ages it off
    return output;
  }

  public static void Cleanup(Settings settings, int days, Action<string> log)
  {
    // Zero or a negative number of days turns the sweep off.
    if (days <= 0) return;
    try
    {
      var folder = SharedFolder(settings);
      if (!Directory.Exists(folder)) return;
      // Age is measured in local time on both sides. A file that cannot be recycled is skipped,
      // and only a recycled one is logged.
      foreach (var f in Directory.GetFiles(folder, "*.mp4").Where(f => File.GetLastWriteTime(f) < DateTime.Now.AddDays(-days)))
        if (SafeDelete.RecycleOrSkip(f, log))
          log($"shared copy older than {days} days moved to the Recycle Bin: {f}");
    }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
  }
}
