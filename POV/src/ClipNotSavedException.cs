namespace POV;

/// <summary>
/// A save that didn't give a clip, with the reason SaveCheck turns into the message the person
/// sees. Detail is an extra sentence for that message (how much space was needed, say), or null.
/// </summary>
public sealed class ClipNotSavedException(NotSaved reason, string? detail, Exception? inner)
    : Exception(detail ?? "clip not saved: " + reason, inner)
{
    public NotSaved Reason { get; } = reason;
    public string? Detail { get; } = detail;
}
