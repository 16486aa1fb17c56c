using Xunit;

namespace POV.Tests;

public class LiveStreamerTests
{
    /// <summary>
    /// The streamer's encoder is a real ffmpeg (Debian's, which .ci/run installs) encoding a test
    /// picture to FLV; a script stands where the add-on's ffmpeg would be, because the screen
    /// capture that LaunchEncoder asks for exists only on Windows.
    /// </summary>
    static string TestEncoder()
    {
        var script = Path.Combine(Path.GetTempPath(), $"pov-live-encoder-{Guid.NewGuid():N}.sh");
        File.WriteAllText(script, "#!/bin/sh\nexec ffmpeg -hide_banner -loglevel error -re -f lavfi -i testsrc=size=320x240:rate=30 " +
            "-f lavfi -i anullsrc=r=48000:cl=stereo -c:v libx264 -preset ultrafast -g 30 -c:a aac -f flv pipe:1\n");
        File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return script;
    }

    [Fact]
    public async Task A_dropped_stream_reconnects_and_starts_again_at_a_keyframe()
    {
        using var server = new RtmpTestServer();
        using var streamer = new LiveStreamer(TestEncoder(), _ => { });
        var states = new List<LiveState>();
        streamer.StateChanged += s => { lock (states) states.Add(s); };
        streamer.Start(new LiveOptions([new LiveTarget("twitch", $"rtmp://127.0.0.1:{server.Port}/app", "key")],
            0, 320, 240, 30, 1000, 128, false, "cpu", [false, false, false], ""));

        var first = server.Next();
        (byte Type, uint Timestamp, byte[] Body) m;
        do m = first.Take(); while (m.Type != 9 || m.Body[1] != 1);   // a coded frame
        Assert.Equal("key", first.Key);
        first.Drop();

        // The output comes back on its own, sends the stream's headers again, then a keyframe first.
        var second = server.Next();
        var video = new List<byte[]>();
        while (video.Count < 2) { m = second.Take(); if (m.Type == 9) video.Add(m.Body); }
        Assert.Equal(0, video[0][1]);                   // the AVC sequence header
        Assert.Equal(1, video[1][0] >> 4);              // then a keyframe
        lock (states) Assert.Contains(LiveState.Live, states);

        streamer.Stop();
        Assert.Equal(LiveState.Off, streamer.State);
        Assert.False(streamer.IsLive);
    }
}
