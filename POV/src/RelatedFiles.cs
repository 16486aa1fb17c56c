namespace POV;

/// <summary>
/// What's known about a drive: its root, whether it's fixed, whether it's an SSD, its format,
/// its free and total space, and whether it holds the system or the clips.
/// </summary>
public sealed record DriveFacts(string Root, bool Fixed, bool? Ssd, string Format, long Free, long Total, bool IsSystem, bool IsClipsDrive)
{
    /// <summary>The line shown beside a drive: its letter, what kind of drive it is, and how much is free on it.</summary>
    public string Label => $"{Root.TrimEnd('\\')} · {(Ssd == true ? "SSD" : Ssd == false ? "Hard drive" : "Drive")} · {ReplayStore.Size(Free)} free";
}

/// <summary>
/// Where the replay would be buffered: on disk (which folder and drive, how large a file) or
/// in memory (up to what cap), and why.
/// </summary>
public sealed record ReplayPlace(bool OnDisk, string Folder, string Drive, long FileBytes, long RamCap, string Reason);
