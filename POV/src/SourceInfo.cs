namespace POV;

/// <summary>What is known about a source: its dimensions and fps, its duration, the named audio
/// tracks, and the aspect ratio of a second (camera) stream when there is one. Pure value type.</summary>
public sealed record SourceInfo(int Width, int Height, double Fps, double Duration, string[] AudioTitles, double CameraAspect = 0)
{
    /// <summary>True when the source has a camera stream, i.e. a positive camera aspect.</summary>
    public bool HasCamera => CameraAspect > 0;
    /// <summary>
    /// An empty title array means no audio; each named title counts as one track.
    /// </summary>
    public bool HasAudio  => AudioTitles.Length > 0;
}
