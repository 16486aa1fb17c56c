namespace POV;

public static partial class ShareClient
{
    /// <summary>
    /// Shares a clip from the library: a fresh link (its 8 hours start now), or, with a Discord
    /// server id, a post there by the bot. The people tagged in it and its profile choice go up
    /// with it. ffmpeg measures a clip whose length isn't known yet.
    /// </summary>
    public static async Task<ShareLink> ShareAsync(ClipEntry entry, string? ffmpeg, IProgress<double>? progress,
        CancellationToken cancel = default, string server = "")
    {
        var seconds = entry.Seconds > 0 ? entry.Seconds
            : ffmpeg != null ? await ClipLibrary.ProbeSecondsAsync(ffmpeg, entry.FilePath) ?? 0 : 0;
        return await UploadAsync(entry.FilePath, entry.DisplayTitle, entry.Game, seconds,
            People.In(entry.FilePath).Select(u => u.Id), ProfileClips.IsShown(entry.FilePath),
            progress, cancel, server);
    }
}
