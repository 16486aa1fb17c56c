/*
 * Tests the RTMP publishing client and its AMF0 encoder against a small in-process ingest server.
 * The AMF0 test writes one command with every value kind and reads it back. The publish test
 * builds an FLV in memory with Flv, reads it through FlvReader, sends each tag over an
 * RtmpConnection, and compares that with what the server's session collected. The third test
 * checks that a refused publish and a closed socket surface differently. RtmpTestServer queues one
 * RtmpTestSession per accepted connection, each parsing chunks on its own task, so tests call Next
 * and Take in arrival order.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace POV.Tests;

public class RtmpTests
{
    [Fact]
    public void Amf0_values_come_back_as_they_were_written()
    {
        // The 70,000-character string cannot fit the 16-bit length of a short AMF0 string. The
        // trailing null, 7u and "key" become extra top-level values after the command object.
        var body = Amf0.Command("connect", 1, new Dictionary<string, object?>
        {
            ["app"] = "live",
            ["nested"] = new Dictionary<string, object?> { ["ok"] = true, ["n"] = 3 },
            ["list"] = new List<object?> { "a", 2.5, null },
            ["long"] = new string('x', 70_000),
        }, null, 7u, "key");
        var values = Amf0.ReadAll(body);

        Assert.Equal("connect", values[0]);
        // AMF0 has one number type, an 8-byte double, so the written 1, 3 and 7u read back as 1.0,
        // 3.0 and 7.0.
        Assert.Equal(1.0, values[1]);
        var obj = Assert.IsType<Dictionary<string, object?>>(values[2]);
        Assert.Equal("live", obj["app"]);
        var nested = Assert.IsType<Dictionary<string, object?>>(obj["nested"]);
        Assert.Equal(true, nested["ok"]);
        Assert.Equal(3.0, nested["n"]);
        Assert.Equal(new List<object?> { "a", 2.5, null }, obj["list"]);
        Assert.Equal(70_000, Assert.IsType<string>(obj["long"]).Length);
        Assert.Null(values[3]);
        Assert.Equal(7.0, values[4]);
        Assert.Equal("key", values[5]);
        // A plain object has no AMF0 form, so Command must refuse it with ArgumentException.
        Assert.Throws<ArgumentException>(() => Amf0.Command("x", 1, null, new object()));
    }

    [Fact]
    public async Task A_publish_carries_the_FLV_tags_in_order()
    {
        using var server = new RtmpTestServer();
        var tags = new List<FlvTag>();
        // The tags cover FLV script (18), video (9) and audio (8). The last timestamp, 0x1234567,
        // needs the extended byte that Flv writes at header offset 7.
        var reader = new FlvReader(new MemoryStream(Flv(
            new FlvTag(18, 0, Amf0.String("onMetaData")),
            new FlvTag(9, 0, [0x17, 0, 0, 0, 0, 1, 2]),                 // AVC sequence header
            new FlvTag(8, 0, [0xAF, 0, 0x12, 0x10]),                    // AAC sequence header
            new FlvTag(9, 33, [0x17, 1, 0, 0, 0, .. new byte[5000]]),   // a keyframe over two chunks
            new FlvTag(8, 0x1234567, [0xAF, 1, 9]))));                  // a timestamp past 24 bits
        while (reader.Next() is { } tag) tags.Add(tag);
        // Reading the bytes back checks FlvReader against Flv, including the high timestamp byte,
        // before RTMP is involved.
        Assert.Equal(5, tags.Count);
        Assert.Equal(0x1234567u, tags[4].Timestamp);

        using var connection = await RtmpConnection.OpenAsync($"rtmp://127.0.0.1:{server.Port}/app", "secret", _ => { }, CancellationToken.None);
        // Next waits up to 30 seconds. OnCommand stores App and Key before sending each reply, so
        // both are set once OpenAsync has returned.
        var session = server.Next();
        Assert.Equal("app", session.App);
        Assert.Equal("secret", session.Key);
        foreach (var tag in tags) connection.Send(tag, tag.Timestamp);

        // Take blocks per message. Only types 8, 9 and 18 are queued, so control and command
        // messages do not count toward the five.
        var received = Enumerable.Range(0, tags.Count).Select(_ => session.Take()).ToList();
        // Script data must arrive at timestamp 0, while audio and video keep their tag timestamps.
        // That includes 0x1234567, which the server can only carry through the extended timestamp
        // field.
        Assert.Equal(tags.Select(t => (t.Type, t.Type == 18 ? 0 : t.Timestamp)), received.Select(m => (m.Type, m.Timestamp)));
        Assert.Equal(tags[3].Data, received[3].Body);
        // Script data travels behind the @setDataFrame marker.
        Assert.Equal(["@setDataFrame", "onMetaData"], Amf0.ReadAll(received[0].Body));
        // The keyframe body alone is 5 + 5000 = 5005 bytes, so more than 5000 bytes must have been
        // counted.
        Assert.True(connection.BytesSent > 5000);
    }

    [Fact]
    public async Task A_refused_publish_and_a_dropped_link_are_told_apart()
    {
        // PublishStatus is volatile because session tasks read it while this thread changes it.
        using var server = new RtmpTestServer { PublishStatus = "NetStream.Publish.BadName" };
        var refused = await Assert.ThrowsAsync<RtmpException>(() =>
            RtmpConnection.OpenAsync($"rtmp://127.0.0.1:{server.Port}/app", "bad", _ => { }, CancellationToken.None));
        // Rejected marks an error status answering publish, as opposed to an I/O failure.
        Assert.Equal(RtmpFailure.Rejected, refused.Failure);

        server.PublishStatus = "NetStream.Publish.Start";
        using var connection = await RtmpConnection.OpenAsync($"rtmp://127.0.0.1:{server.Port}/app", "good", _ => { }, CancellationToken.None);
        // Sessions are queued in accept order, so the refused connection's session must be taken
        // before the good one.
        server.Next();                                   // the refused session
        var lost = new TaskCompletionSource<Exception>();
        connection.Lost += e => lost.TrySetResult(e);
        // Closing the server side ends the client's stream. Lost must then report an IOException
        // within ten seconds.
        server.Next().Drop();
        Assert.IsType<IOException>(await lost.Task.WaitAsync(TimeSpan.FromSeconds(10)));
    }

    /// <summary>An FLV file: the 9-byte header, then each tag with its trailing size.</summary>
    internal static byte[] Flv(params FlvTag[] tags)
    {
        // "FLV", version 1, flags 5 (audio and video present), a big-endian header size of 9, then
        // a zero PreviousTagSize0.
        var flv = new MemoryStream();
        flv.Write([(byte)'F', (byte)'L', (byte)'V', 1, 5, 0, 0, 0, 9, 0, 0, 0, 0]);
        foreach (var tag in tags)
        {
            var header = new byte[11];
            header[0] = tag.Type;
            // Data size is 24-bit big-endian: 5005 becomes 0x00, 0x13, 0x8D.
            header[1] = (byte)(tag.Data.Length >> 16); header[2] = (byte)(tag.Data.Length >> 8); header[3] = (byte)tag.Data.Length;
            // The low 24 timestamp bits go in big-endian and the high byte follows at offset 7:
            // 0x1234567 gives 0x23, 0x45, 0x67, then 0x01. Bytes 8–10, the stream id, stay zero.
            header[4] = (byte)(tag.Timestamp >> 16); header[5] = (byte)(tag.Timestamp >> 8); header[6] = (byte)tag.Timestamp;
            header[7] = (byte)(tag.Timestamp >> 24);
            flv.Write(header);
            flv.Write(tag.Data);
            var size = new byte[4];
            // PreviousTagSize is header plus data: 11 + 5005 = 5016 for the keyframe.
            BinaryPrimitives.WriteUInt32BigEndian(size, (uint)(11 + tag.Data.Length));
            flv.Write(size);
        }
        return flv.ToArray();
    }
}

/// <summary>A small RTMP ingest on 127.0.0.1: the simple handshake, connect, createStream and
/// publish answered, and every audio, video and data message kept in order.</summary>
sealed class RtmpTestServer : IDisposable
{
    /// <summary>
    /// Port 0 lets the OS pick a free port. Port reads the bound one after Start.
    /// </summary>
    readonly TcpListener listener = new(IPAddress.Loopback, 0);
    readonly BlockingCollection<RtmpTestSession> sessions = new();
    /// <summary>
    /// Every session reads this when answering publish.
    /// </summary>
    public volatile string PublishStatus = "NetStream.Publish.Start";
    public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

    public RtmpTestServer()
    {
        listener.Start();
        // The accept loop ends when Dispose stops the listener and AcceptTcpClientAsync throws.
        // Each session runs on its own task, so a blocked read never stalls accepting.
        _ = Task.Run(async () =>
        {
            try
            {
                while (true)
                {
                    var session = new RtmpTestSession(await listener.AcceptTcpClientAsync(), this);
                    sessions.Add(session);
                    _ = Task.Run(session.Run);
                }
            }
            catch (Exception e) when (e is SocketException or ObjectDisposedException) { }
        });
    }

    /// <summary>The next connection that was accepted.</summary>
    public RtmpTestSession Next() =>
        sessions.TryTake(out var session, TimeSpan.FromSeconds(30)) ? session : throw new TimeoutException("no RTMP connection");

    public void Dispose() => listener.Stop();
}

sealed class RtmpTestSession(TcpClient client, RtmpTestServer server)
{
    /// <summary>
    /// Audio, video and data messages are kept with their reassembled timestamps, in arrival order.
    /// </summary>
    readonly BlockingCollection<(byte Type, uint Timestamp, byte[] Body)> messages = new();
    readonly NetworkStream stream = client.GetStream();
    public string? App, Key;

    public (byte Type, uint Timestamp, byte[] Body) Take() =>
        messages.TryTake(out var m, TimeSpan.FromSeconds(30)) ? m : throw new TimeoutException("no RTMP message");

    /// <summary>
    /// Closing the client makes Run's pending read throw, and Run ends quietly.
    /// </summary>
    public void Drop() => client.Close();

    public void Run()
    {
        try
        {
            // C0 is one version byte and C1 is 1536 bytes. The reply is S0 = 3, an all-zero S1,
            // and S2.
            var c0c1 = new byte[1537];
            stream.ReadExactly(c0c1);
            var s0s1s2 = new byte[1 + 1536 * 2];
            s0s1s2[0] = 3;
            c0c1.AsSpan(1).CopyTo(s0s1s2.AsSpan(1 + 1536));       // S2 echoes C1
            stream.Write(s0s1s2);
            // C2 is read and discarded.
            stream.ReadExactly(new byte[1536]);                    // C2
            // State is kept per chunk stream id. Header fields persist so shorter headers can
            // inherit them, and Body accumulates a message across chunks. The tuple is a value, so
            // it is written back at each chunk.
            var channels = new Dictionary<int, (uint Ts, int Length, byte Type, uint Stream, bool Extended, MemoryStream Body)>();
            int chunkSize = 128;
            var one = new byte[1];
            while (true)
            {
                stream.ReadExactly(one);
                // The top two bits give the header format (0: 11 bytes, 1: 7, 2: 3, 3: none). The
                // low six bits give the chunk stream id.
                int format = one[0] >> 6, id = one[0] & 0x3F;
                channels.TryGetValue(id, out var ch);
                // A first chunk on a new id gets a default tuple whose Body is null.
                ch.Body ??= new MemoryStream();
                var field = new byte[11];
                int size = format switch { 0 => 11, 1 => 7, 2 => 3, _ => 0 };
                stream.ReadExactly(field.AsSpan(0, size));
                if (format <= 2)
                {
                    // A value of 0xFFFFFF means a 4-byte extended timestamp follows the header.
                    uint ts = (uint)(field[0] << 16 | field[1] << 8 | field[2]);
                    ch.Extended = ts == 0xFFFFFF;
                    if (format <= 1) { ch.Length = field[3] << 16 | field[4] << 8 | field[5]; ch.Type = field[6]; }
                    if (format == 0) ch.Stream = BinaryPrimitives.ReadUInt32LittleEndian(field.AsSpan(7));
                    // Format 0 sets an absolute time, while formats 1 and 2 add a delta (Ts 1000
                    // plus 33 gives 1033). Format 3 leaves Ts unchanged.
                    if (!ch.Extended) ch.Ts = format == 0 ? ts : ch.Ts + ts;
                }
                // Extended stays set for format-3 chunks, so each continuation chunk of such a
                // message also reads its 4 extended bytes.
                if (ch.Extended) { stream.ReadExactly(field.AsSpan(0, 4)); ch.Ts = BinaryPrimitives.ReadUInt32BigEndian(field); }
                // A chunk holds at most chunkSize bytes and never runs past the message. At 128, a
                // 5005-byte body takes 39 full chunks and then 13 bytes.
                var part = new byte[Math.Min(chunkSize, ch.Length - (int)ch.Body.Length)];
                stream.ReadExactly(part);
                ch.Body.Write(part);
                channels[id] = ch;
                // An incomplete message waits for more chunks, which may interleave with other
                // ids.
                if (ch.Body.Length < ch.Length) continue;
                var body = ch.Body.ToArray();
                // Only Body is reset, so later format-3 chunks reuse the length, type and
                // timestamp.
                channels[id] = ch with { Body = new MemoryStream() };
                switch (ch.Type)
                {
                    // Set Chunk Size carries a 4-byte big-endian value, which applies to every
                    // chunk read after it.
                    case 1: chunkSize = (int)BinaryPrimitives.ReadUInt32BigEndian(body); break;
                    case 8 or 9 or 18: messages.Add((ch.Type, ch.Ts, body)); break;
                    // Type 20 is an AMF0 command. Other message types are dropped once complete.
                    case 20: OnCommand(Amf0.ReadAll(body)); break;
                }
            }
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException or EndOfStreamException) { }
    }

    void OnCommand(List<object?> values)
    {
        // Values are the command name, a double transaction id, then arguments. Connect's object
        // at index 2 holds "app", and publish's stream name sits at index 3.
        var name = (string)values[0]!;
        var transaction = (double)values[1]!;
        switch (name)
        {
            case "connect":
                App = (string?)((Dictionary<string, object?>)values[2]!)["app"];
                Send(0, Amf0.Command("_result", transaction, new() { ["fmsVer"] = "test" },
                    new Dictionary<string, object?> { ["level"] = "status", ["code"] = "NetConnection.Connect.Success" }));
                break;
            case "createStream":
                // The created stream id is 1, and the publish status at 219 goes out on message
                // stream 1.
                Send(0, Amf0.Command("_result", transaction, null, 1.0));
                break;
            case "publish":
                Key = (string?)values[3];
                var status = server.PublishStatus;
                Send(1, Amf0.Command("onStatus", 0, null, new Dictionary<string, object?>
                    { ["level"] = status.EndsWith("Start") ? "status" : "error", ["code"] = status }));
                break;
        }
    }

    /// <summary>One command message on channel 3, in 128-byte chunks.</summary>
    void Send(uint messageStream, byte[] body)
    {
        var wire = new MemoryStream();
        // This is a format-0 header on chunk stream 3 with timestamp 0, a 24-bit length and type
        // 20, followed by the little-endian message stream id. Each later chunk starts with 0xC3,
        // which is format 3 on chunk stream 3.
        wire.Write([3, 0, 0, 0, (byte)(body.Length >> 16), (byte)(body.Length >> 8), (byte)body.Length, 20]);
        var ms = new byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(ms, messageStream);
        wire.Write(ms);
        for (int sent = 0; sent < body.Length; sent += 128)
        {
            if (sent > 0) wire.WriteByte(0xC3);
            wire.Write(body, sent, Math.Min(128, body.Length - sent));
        }
        // The whole message goes out in one locked write, so its chunks stay contiguous.
        lock (stream) stream.Write(wire.ToArray());
    }
}
