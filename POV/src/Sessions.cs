namespace POV;

// Edits made from recordings. The self-check shares this class and adds its own members.
public static partial class Sessions
{
    /// <summary>A fresh edit of the whole of <paramref name="clip"/>, probed for its length, keyed
    /// to the clip for its draft. Throws InvalidOperationException when the clip can't be read.</summary>
    public static EditProject NewClipProject(string ffmpeg, string clip)
    {
        // Probed off the caller's thread, so a caller on the UI thread can't deadlock on it.
        var info = Task.Run(() => EditRender.ProbeAsync(ffmpeg, clip)).GetAwaiter().GetResult()
                   ?? throw new InvalidOperationException(Loc.T("editor.this.video.can.t.be.read"));
        return new EditProject
        {
            Clip = clip,
            Title = Path.GetFileNameWithoutExtension(clip),
            Segments = { new EditSegment { Path = clip, In = 0, Out = info.Duration, Duration = info.Duration } },
        };
    }
}
