namespace POV;

public sealed record TrackSpec(int Index,
    string Name,
    IReadOnlyList<string> RowIds); // which rows go into this track

public sealed class AudioRow {
    /// <summary>
    /// The first 8 of the 32 hex digits of a new Guid.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..8];
    // game | voice | mic | music | other | output | app.
    public string Kind { get; set; } = "other";
    /// <summary>
    /// Compared case-insensitively when routing.
    /// </summary>
    public string Target { get; set; } = ""; // device id, or the app's exe name
    public string Label { get; set; } = ""; // the title for the other kinds
    public double Volume { get; set; } = 1;
    /// <summary>
    /// Output, app and any other kind show Label, or "Sound" when it is empty.
    /// </summary>
    public string Title => Kind switch {
        "game" => "Game",
        "voice" => "Voice chat",
        "mic" => "Microphone",
        "other" => "Other sounds",
        "music" => "Music",
        _ => Label.Length > 0 ? Label : "Sound"
    };
    public bool OwnTrack { get; set; } = true;
    public bool InMix { get; set; } = true;
    public bool Muted { get; set; }
}
