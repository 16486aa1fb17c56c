/*
 * Describes where a live stream goes and how it is encoded. A fixed set of known platforms
 * supplies labels and ingest servers, each target pairs a server with a channel key, and the
 * options carry the list of targets along with the capture and encoding settings.
 */
using System.Collections.Generic;
using System.Linq;

namespace POV;

public sealed record LivePlatform(string Id, string Name, string Server)
{
    public static readonly LivePlatform Twitch = new("twitch", "Twitch", "rtmps://live.twitch.tv:443/app");
    public static readonly LivePlatform YouTube = new("youtube", "YouTube", "rtmps://a.rtmps.youtube.com:443/live2");
    public static readonly LivePlatform Kick = new("kick", "Kick", "rtmps://fa723fc1b171.global-contribute.live-video.net:443/app");
    public static readonly LivePlatform[] All = { Twitch, YouTube, Kick };
}

// One place to send the stream: which platform (for the label), the ingest URL, and the key issued
// for that channel.
public sealed record LiveTarget(string Platform, string Server, string Key)
{
    /// <summary>
    /// Matches the target's Platform against the known ids; an unknown id gets a generic label
    /// instead of failing.
    /// </summary>
    public string Name =>
        LivePlatform.All.FirstOrDefault(p => p.Id == Platform)?.Name ?? "the streaming server";
}

public sealed record LiveOptions(IReadOnlyList<LiveTarget> Targets, long Monitor,
    int Width, int Height, int Fps, int VideoKbps, int AudioKbps, bool ShowCursor, string Encoder,
    bool[] Tracks, string MicFilter, CardFrames? Card = null)
{
    /// <summary>
    /// Fallback size, frame rate and bitrates only; targets, monitor and the other options have no
    /// default here.
    /// </summary>
    public static (int Width, int Height, int Fps, int Video, int Audio) Default =>
        (1280, 720, 30, 6000, 160);
}
