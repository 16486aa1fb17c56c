namespace POV;

// Kept apart from the document itself because it needs the clip library's entry type.
public sealed partial class EditProject
{
    /// <summary>A fresh edit of one whole clip.</summary>
    public static EditProject ForClip(ClipEntry clip, double duration) => new()
    {
        Clip = clip.FilePath,
        Title = clip.Title,
        Segments = { new EditSegment { Path = clip.FilePath, In = 0, Out = duration, Duration = duration } },
    };
}
