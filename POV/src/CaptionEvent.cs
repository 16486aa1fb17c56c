namespace POV;

/// <summary>
/// One publication of the caption event stream.
///
/// <para>
/// <see cref="Start"/> and <see cref="End"/> are the caption's lifetime
/// in media-clock seconds. <see cref="Words"/> is the caption's full
/// word list.
/// </para>
///
/// <para>
/// <see cref="Active"/> is the index of the currently active word
/// (-1 while none is active).
/// </para>
/// </summary>
public sealed record CaptionEvent(
    double Start,
    double End,
    IReadOnlyList<EditWord> Words,
    int Active);
