using System.Buffers.Binary;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;

namespace POV;

// A failure for the server rather than detail in a log: Failure says it.
public sealed class RtmpException(RtmpFailure failure, string detail, Exception? inner = null)
    : Exception(detail, inner)
{
    public RtmpFailure Failure { get; } = failure;
}

// One FLV tag as handed over by FlvReader: its type, its full 32-bit
// timestamp and its body. The 11-byte tag header itself is not kept.
//
// Priority is what shedding ranks tags by when a connection falls behind.
internal sealed record FlvTag(byte Type, uint Timestamp, byte[] Data)
{
    public bool IsVideo => Type == 9;
    public bool IsAudio => Type == 8;

    // Packet type 0 in the second byte: the decoder configuration for
    // video (AVC) and audio (AAC) alike.
    public bool IsSequenceHeader =>
        (IsVideo || IsAudio) && Data.Length > 1 && Data[1] == 0;

    // A new GOP: everything after it predicts from this frame.
    public bool IsKeyframe =>
        IsVideo && Data.Length > 0 && (Data[0] >> 4) == 1;

    // Everything that is not video, keyframes and frames holding an IDR
    // slice rank 3; a frame with a slice other frames refer to (nal_ref_idc
    // above zero) ranks 2; a disposable frame 0. The payload is read as
    // length-prefixed NAL units behind the five-byte AVC video header.
    public int Priority()
    {
        if (!IsVideo) return 3;
        if (IsKeyframe) return 3;
        int result = 0;
        // The loop needs a 4-byte length plus at least one NAL header byte in range. A 14-byte
        // body with one NAL of length 5 at position 5 fits exactly (5+4+5=14), and the next
        // position, 14, ends the loop.
        for (int position = 5; position + 4 < Data.Length; )
        {
            var length = (int)BinaryPrimitives.ReadUInt32BigEndian(
                Data.AsSpan(position));
            // A length of 2^31 or more turns negative through the int cast and stops the scan, as
            // does one running past the body; the rank found so far stands.
            if (length <= 0 || position + 4 + length > Data.Length) break;
            var header = Data[position + 4];
            var kind = header & 31;
            if (kind == 5) return 3;                      // IDR slice
            // nal_ref_idc is bits 5 and 6 of the NAL header (0x60). Only types 1 to 5 are coded
            // slices, so parameter sets and SEI never raise the rank.
            if (kind >= 1 && kind <= 5 && (header & 0x60) != 0)
                result = 2;                               // a referenced slice
            position += 4 + length;
        }
        return result;
    }
}

// A FLV file's tags, one at a time: the header and the PreviousTagSize
// zero in front skipped, each tag's trailing PreviousTagSize read and
// ignored.
internal sealed class FlvReader(Stream input)
{
    /// <summary>
    /// This buffer is reused for every tag header. The body is a fresh array each time because
    /// FlvTag keeps it.
    /// </summary>
    readonly byte[] header = new byte[11];
    bool started;

    public FlvTag? Next()
    {
        if (!started)
        {
            var head = new byte[13];
            if (!Fill(head)) return null;
            if (head[0] != (byte)'F' || head[1] != (byte)'L' || head[2] != (byte)'V')
                throw new InvalidDataException("not FLV");
            var dataOffset = (int)BinaryPrimitives.ReadUInt32BigEndian(head.AsSpan(5));
            // The 13 bytes already read are the 9-byte header and PreviousTagSize0. A header
            // longer than 9 bytes is skipped by its surplus; since all these bytes are ignored,
            // their order does not matter.
            if (dataOffset - 9 > 0 && !Fill(new byte[dataOffset - 9])) return null;
            started = true;
        }
        if (!Fill(header)) return null;
        var length = (header[1] << 16) | (header[2] << 8) | header[3];
        // The FLV timestamp is 24 bits, followed by an extension byte that holds the top 8 bits.
        // Header bytes 4 to 7 of 00 00 01 02 give 0x02000001 = 33,554,433 ms.
        var timestamp = ((uint)header[7] << 24) | ((uint)header[4] << 16)
                        | ((uint)header[5] << 8) | header[6];
        var data = new byte[length];
        var trailer = new byte[4];
        if (!Fill(data) || !Fill(trailer)) return null;
        // Only the low 5 bits are the tag type; the bits above are the filter flag and reserved
        // bits.
        return new FlvTag((byte)(header[0] & 31), timestamp, data);
    }

    // False at the end of the file - whether exactly between tags (nothing
    // of the next header read yet) or in the middle of one.
    bool Fill(byte[] buffer)
    {
        var filled = 0;
        while (filled < buffer.Length)
        {
            var read = input.Read(buffer, filled, buffer.Length - filled);
            if (read <= 0) return false;
            filled += read;
        }
        return true;
    }
}

// One outbound RTMP publish: plain TCP (1935) or TLS (443), the simple
// handshake, AMF0 commands FCPublish and all, chunk size 4096. Tags are
// sent as the FLV file has them.
internal sealed class RtmpConnection : IDisposable
{
    // The chunk size this side sends with, announced before the first
    // command - larger than the default 128 so a tag costs few chunk headers.
    const int OutChunkSize = 4096;

    const int CommandChannel = 3;
    const int AudioChannel = 4;     // audio and script data
    const int PublishChannel = 5;
    const int VideoChannel = 6;     // video

    static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(10);
    static readonly TimeSpan ReplyTimeout = TimeSpan.FromSeconds(15);

    // Chunk reassembly state per incoming chunk stream (the server's own).
    sealed class InChannel
    {
        public uint Timestamp, Length, StreamId;
        public byte Type;
        public bool Extended;
        public byte[]? Body;
        public int Filled;
    }

    readonly TcpClient tcp;
    readonly Stream stream;
    readonly Action<string> log;
    readonly object writeGate = new();    // the sender and the
                                          // read loop's acknowledgements
    readonly byte[] chunkBuffer = new byte[OutChunkSize + 32];
    readonly System.Collections.Concurrent.ConcurrentDictionary<double,
        TaskCompletionSource<List<object?>>> pending = new();   // awaited answers, by transaction id
    readonly TaskCompletionSource<string> published = new(
        TaskCreationOptions.RunContinuationsAsynchronously);
    uint streamId;
    long bytesSent;
    volatile bool closed;

    // Whatever ended the read side while the connection was still open -
    // a reset, the server closing, garbage on the wire. Not raised after
    // Close().
    public event Action<Exception>? Lost;

    public long BytesSent => Interlocked.Read(ref bytesSent);

    RtmpConnection(TcpClient tcp, Stream stream, Action<string> log)
    {
        this.tcp = tcp;
        this.stream = stream;
        this.log = log;
    }

    // The simple handshake: C0C1 -> S0S1 -> C2 (S1 echoed) -> S2, then the
    // read loop on its own thread, then connect, createStream and publish.
    public static async Task<RtmpConnection> OpenAsync(
        string server, string key, Action<string> log, CancellationToken token)
    {
        var uri = new Uri(server);
        var tcp = new TcpClient { NoDelay = true };
        try
        {
            var connect = tcp.ConnectAsync(uri.Host, uri.IsDefaultPort
                ? uri.Scheme == "rtmps" ? 443 : 1935
                : uri.Port, token);
            await connect.AsTask().WaitAsync(ConnectTimeout, token);

            Stream stream = tcp.GetStream();
            if (uri.Scheme == "rtmps")
            {
                var ssl = new SslStream(stream);
                // The server certificate is checked against uri.Host.
                await ssl.AuthenticateAsClientAsync(uri.Host);
                stream = ssl;
            }

            var connection = new RtmpConnection(tcp, stream, log);
            await connection.HandshakeAsync(token);
            // The read loop has to run before PublishAsync, since it is what completes the answers
            // to connect and createStream and the publish status.
            new Thread(connection.ReadLoop) { IsBackground = true, Name = "RTMP read" }.Start();
            await connection.PublishAsync(
                uri.AbsolutePath.Trim('/'),
                uri.GetLeftPart(UriPartial.Path).TrimEnd('/'),
                key, token);
            return connection;
        }
        catch
        {
            // Any failure, handshake or rejection alike, releases the socket before rethrowing.
            tcp.Dispose();
            throw;
        }
    }

    async Task HandshakeAsync(CancellationToken token)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(ConnectTimeout);

        var c0c1 = new byte[1 + 1536];
        c0c1[0] = 3;                                  // version
        // Bytes 1 to 4 of C1 carry the time, 5 to 8 stay zero, and the remaining 1528 are random.
        BinaryPrimitives.WriteUInt32BigEndian(c0c1.AsSpan(1), (uint)Environment.TickCount);
        Random.Shared.NextBytes(c0c1.AsSpan(9));
        await stream.WriteAsync(c0c1, timeout.Token);
        await stream.FlushAsync(timeout.Token);

        var s0s1 = new byte[1 + 1536];
        await stream.ReadExactlyAsync(s0s1, timeout.Token);
        if (s0s1[0] != 3) throw new IOException($"server speaks RTMP version {s0s1[0]}");

        // C2 echoes S1, as the simple handshake asks.
        await stream.WriteAsync(s0s1.AsMemory(1), timeout.Token);
        await stream.FlushAsync(timeout.Token);

        var s2 = new byte[1536];
        await stream.ReadExactlyAsync(s2, timeout.Token);
    }

    async Task PublishAsync(string app, string tcUrl, string key, CancellationToken token)
    {
        // Chunk size first, on control channel 2, so every later message
        // goes out in 4096-byte chunks rather than the default 128.

        var chunk = new byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(chunk, OutChunkSize);
        WriteMessage(channel: 2, type: 1, messageStream: 0, timestamp: 0, chunk);

        var response = await CallAsync(1, Amf0.Command("connect", 1, new Dictionary<string, object?>
        {
            ["app"] = app,
            ["type"] = "nonprivate",
            ["flashVer"] = "FMLE/3.0 (compatible; FMSc/1.0)",
            ["swfUrl"] = tcUrl,
            ["tcUrl"] = tcUrl,
        }), token);
        if (response.Item1 != "_result")
            throw new RtmpException(RtmpFailure.Rejected, "connect: " + StatusOf(response.Item2));

        // releaseStream and FCPublish are not awaited. Their answers find no pending entry and
        // OnCommand drops them.
        WriteCommand(Amf0.Command("releaseStream", 2, obj: null, key));
        WriteCommand(Amf0.Command("FCPublish", 3, obj: null, key));
        response = await CallAsync(4, Amf0.Command("createStream", 4, obj: null), token);
        // Past the name and id come the command object and then the new stream id, so the id is in
        // second place.
        if (response.Item1 != "_result"
            || response.Item2 is not [_, double id, ..])
            throw new RtmpException(RtmpFailure.Rejected, "createStream: " + StatusOf(response.Item2));
        streamId = (uint)id;

        // publish goes out on the new message stream, and its answer is an onStatus rather than
        // _result, so it is awaited through published instead of CallAsync.
        WriteMessage(PublishChannel, 20, streamId, 0, Amf0.Command(
            "publish", 5, obj: null, key, "live"));
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(ReplyTimeout);
        string status;
        // The when filter lets the caller's own cancellation pass through as
        // OperationCanceledException; only the timeout becomes Unreachable.
        try { status = await published.Task.WaitAsync(timeout.Token); }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        { throw new RtmpException(RtmpFailure.Unreachable, "no answer to publish"); }
        catch (IOException e) { throw new RtmpException(RtmpFailure.Rejected, "closed during publish: " + e.Message, e); }
        if (status != "NetStream.Publish.Start")
            throw new RtmpException(RtmpFailure.Rejected, "publish: " + status);
    }

    // A command is answered by `_result`/`_error` with its transaction id
    // echoed; the answer's name comes back with the values past the id.
    async Task<(string, List<object?>)> CallAsync(double transaction, byte[] command, CancellationToken token)
    {
        var completion = new TaskCompletionSource<List<object?>>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The entry is registered before the command is written, so an answer that beats the await
        // still finds it.
        pending[transaction] = completion;
        WriteCommand(command);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(ReplyTimeout);
        try
        {
            var rest = await completion.Task.WaitAsync(timeout.Token);
            // rest[0] is the answer's name and rest[1] the echoed id; the caller gets what
            // follows.
            return ((string?)rest[0] ?? "", rest.GetRange(2, rest.Count - 2));
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        { throw new RtmpException(RtmpFailure.Unreachable, "no answer from the server"); }
        catch (IOException e) { throw new RtmpException(RtmpFailure.Rejected, "closed during connect: " + e.Message, e); }
        finally { pending.TryRemove(transaction, out _); }
    }

    // The first object among an answer's values, as its code and
    // description; "no reason given" where the answer has none.
    static string StatusOf(List<object?> args)
    {
        foreach (var argument in args)
            if (argument is Dictionary<string, object?> status)
                return $"{status.GetValueOrDefault("code")} {status.GetValueOrDefault("description")}".Trim();
        return "no reason given";
    }

    // One tag as the chunks it becomes, written whole under the gate so a
    // command or acknowledgement never lands inside it. A script data tag
    // goes out as a data message (type 18) at timestamp 0, its body behind
    // an "@setDataFrame" marker.
    public void Send(FlvTag tag, uint timestamp)
    {
        // Script data is always sent at timestamp 0, whatever timestamp is passed.
        if (tag.Type == 18)                            // script data
            WriteMessage(AudioChannel, 18, streamId, 0,
                Amf0.String("@setDataFrame").Concat(tag.Data).ToArray());
        else
            WriteMessage(tag.IsVideo ? VideoChannel : AudioChannel,
                tag.Type, streamId, timestamp, tag.Data);
    }

    void WriteCommand(byte[] command) =>
        WriteMessage(CommandChannel, 20, 0, 0, command);

    // A message split at the sender's chunk size: a type-0 header opening it -
    // channel, timestamp, length, type, the stream's own message stream id
    // little-endian - then one-byte type-3 continuation headers, repeated
    // until the payload runs out. Timestamps from 16,777,215 up travel as the
    // extended field the spec asks for (the continuation repeats it too).
    void WriteMessage(int channel, byte type, uint messageStream, uint timestamp,
        ReadOnlySpan<byte> payload)
    {
        lock (writeGate)
        {
            if (closed) throw new IOException("connection closed");
            // 16,777,215 (0xFFFFFF) itself counts as extended, because that value in the 24-bit
            // field is the marker.
            var extended = timestamp >= 0xFFFFFF;
            var sent = 0;
        // A stream disposed by Close on another thread surfaces as one of the exceptions caught
        // below. They all become IOException, so callers catch one type.
        try
        {
            do
            {
                var header = 0;
                if (sent == 0)
                {
                    // Every channel used here is below 64, so one byte with format bits 00 is the
                    // whole basic header.
                    chunkBuffer[header++] = (byte)channel;
                    var field = extended ? 0xFFFFFFu : timestamp;
                    chunkBuffer[header++] = (byte)(field >> 16);
                    chunkBuffer[header++] = (byte)(field >> 8);
                    chunkBuffer[header++] = (byte)field;
                    chunkBuffer[header++] = (byte)(payload.Length >> 16);
                    chunkBuffer[header++] = (byte)(payload.Length >> 8);
                    chunkBuffer[header++] = (byte)payload.Length;
                    chunkBuffer[header++] = type;
                    BinaryPrimitives.WriteUInt32LittleEndian(
                        chunkBuffer.AsSpan(header), messageStream);
                    header += 4;
                }
                else
                    chunkBuffer[header++] = (byte)(0xC0 | channel);   // type 3: continuation
                if (extended)
                {
                    BinaryPrimitives.WriteUInt32BigEndian(chunkBuffer.AsSpan(header), timestamp);
                    header += 4;
                }

                // The 32 spare bytes in chunkBuffer cover the largest header: 12 for type 0 plus 4
                // for the extended timestamp.
                var count = Math.Min(OutChunkSize, payload.Length - sent);
                payload.Slice(sent, count).CopyTo(chunkBuffer.AsSpan(header));
                stream.Write(chunkBuffer, 0, header + count);
                sent += count;
                // Headers count too, so BytesSent is wire bytes, not payload.
                Interlocked.Add(ref bytesSent, header + count);
            } while (sent < payload.Length);
            stream.Flush();
        }
        catch (Exception e) when (e is ObjectDisposedException or NotSupportedException or InvalidOperationException)
        { throw new IOException("connection closed", e); }
        }
    }

    // The receive side: chunk-size and window-size changes, pings, the
    // acknowledgements owed to the server, and the answers to what POV
    // sends, which OnCommand matches up. It ends with the connection:
    // Close() unwinds it through the resulting IOException, and its end is
    // what Lost reports.
    void ReadLoop()
    {
        var channels = new Dictionary<int, InChannel>();
        var maxIn = 128;                 // the spec's default until told
        long received = 0, acknowledged = 0, window = 0;
        Exception failure;
        try
        {
            var one = new byte[1];
            var field = new byte[16];
            while (true)
            {
                ReadExactly(one);
                // Counting every consumed byte, headers included, keeps received in step with what
                // the server's window acknowledgement measures.
                received++;         // one count, every consumed byte - header
                                    // and body, whatever entry the dispatch takes
                var format = one[0] >> 6;
                var id = one[0] & 0x3F;
                // A basic header id of 0 or 1 means the real id follows. For 0 it is one byte plus
                // 64 (64 to 319); for 1 it is two bytes, low byte first, plus 64, so 0x10 0x01
                // gives 16 + 256 + 64 = 336.
                if (id == 0) { ReadExactly(field.AsSpan(0, 1)); id = field[0] + 64; received++; }
                else if (id == 1)
                {
                    ReadExactly(field.AsSpan(0, 2));
                    id = field[0] + field[1] * 256 + 64;
                    received += 2;
                }

                if (!channels.TryGetValue(id, out var input))
                    channels[id] = input = new InChannel();

                // Format 3 reads no header: timestamp, length, type and stream id stay those of
                // the channel's last message.
                var headerSize = format switch
                {
                    0 => 11,        // full: timestamp, length, type, stream id
                    1 => 7,         // same stream: without the message stream id
                    2 => 3,         // same length as the last message
                    _ => 0,
                };
                ReadExactly(field.AsSpan(0, headerSize));
                received += headerSize;
                if (format <= 2)
                {
                    var field24 = ((uint)field[0] << 16) | ((uint)field[1] << 8) | field[2];
                    input.Extended = field24 == 0xFFFFFF;
                    if (format <= 1)
                    {
                        input.Length = ((uint)field[3] << 16) | ((uint)field[4] << 8) | field[5];
                        input.Type = field[6];
                    }
                    if (format == 0)
                        input.StreamId = BinaryPrimitives.ReadUInt32LittleEndian(field.AsSpan(7));
                    if (!input.Extended)
                        input.Timestamp = format == 0 ? field24 : input.Timestamp + field24;
                }
                // Extended stays set from the channel's last full header, so a format-3 chunk
                // after an extended one reads the 4-byte field too, the way WriteMessage writes
                // it.
                if (input.Extended)
                {
                    ReadExactly(field.AsSpan(0, 4));
                    received += 4;
                    input.Timestamp = BinaryPrimitives.ReadUInt32BigEndian(field);
                }

                // A body is allocated only at the start of a message. Later chunks on the same
                // channel fill it, at most maxIn bytes each, so messages on different channels can
                // interleave.
                if (input.Body == null || input.Filled == 0)
                {
                    if (input.Length > 16_777_216)      // against a server asking for more
                        throw new IOException("message too large");
                    input.Body = new byte[(int)input.Length];
                    input.Filled = 0;
                }

                var count = Math.Min(maxIn, input.Body.Length - input.Filled);
                ReadExactly(input.Body.AsSpan(input.Filled, count));
                received += count;
                input.Filled += count;
                if (input.Filled < input.Body.Length) continue;

                var body = input.Body;
                input.Filled = 0;
                input.Body = null;
                switch (input.Type)
                {
                    case 1:
                        // The top bit is masked off and the value held to 1..16,777,216, so a zero
                        // cannot stall the loop and a huge value stays bounded.
                        if (body.Length >= 4)
                            maxIn = (int)Math.Clamp(
                                BinaryPrimitives.ReadUInt32BigEndian(body) & 0x7FFFFFFF,
                                1u, 16_777_216u);
                        break;
                    case 4 when body.Length >= 6 &&
                        BinaryPrimitives.ReadUInt16BigEndian(body) == 6:
                    {
                        // Ping response - silence timeouts server-side.
                        var response = new byte[6];
                        // Event type 7 carries the request's four timestamp bytes back unchanged.
                        BinaryPrimitives.WriteUInt16BigEndian(response, 7);
                        body.AsSpan(2, 4).CopyTo(response.AsSpan(2));
                        WriteMessage(2, 4, 0, 0, response);
                        break;
                    }
                    case 5 when body.Length >= 4:
                        // Once this many bytes have arrived unacknowledged, the block below owes
                        // the server an acknowledgement.
                        window = BinaryPrimitives.ReadUInt32BigEndian(body);
                        break;
                    case 17 when body.Length > 0:   // AMF3 command: one format byte, then the body
                        OnCommand(body.AsSpan(1).ToArray());
                        break;
                    case 20:
                        OnCommand(body);
                        break;
                }

                if (window > 0 && received - acknowledged >= window)
                {
                    acknowledged = received;
                    var ack = new byte[4];
                    // The sequence number is the running total, truncated to 32 bits, so it wraps
                    // past 4 GiB.
                    BinaryPrimitives.WriteUInt32BigEndian(ack, (uint)received);
                    // This goes through WriteMessage and its gate, so an acknowledgement never
                    // splits a tag the sender is writing.
                    WriteMessage(2, 3, 0, 0, ack);
                }
            }
        }
        catch (Exception e)
        {
            failure = e is IOException ? e : new IOException(e.Message, e);
        }
        // Failing every waiter here turns a dropped link into an IOException in CallAsync and
        // PublishAsync instead of a full reply timeout.
        foreach (var waiting in pending.Values)
            waiting.TrySetException(failure);
        published.TrySetException(failure);
        // Dispose sets closed before closing the stream, so the failure that Close causes here is
        // not reported.
        if (!closed) Lost?.Invoke(failure);
    }

    void ReadExactly(Span<byte> buffer)
    {
        while (buffer.Length > 0)
        {
            var read = stream.Read(buffer);
            if (read <= 0) throw new IOException("the server closed the connection");
            buffer = buffer[read..];
        }
    }

    // An unreadable command is logged and skipped rather than ending the
    // read loop.
    void OnCommand(byte[] body)
    {
        List<object?> values;
        try { values = Amf0.ReadAll(body); }
        catch (Exception e) when (e is InvalidDataException or ArgumentOutOfRangeException or IndexOutOfRangeException)
        { log($"rtmp: unreadable command: {e.Message}"); return; }
        if (values is not [string name, _, ..]) return;

        // A command's answer, the transaction id in second place.
        if ((name == "_result" || name == "_error") && values is [_, double id, ..]
            && pending.TryGetValue(id, out var completion))
        {
            completion.TrySetResult(values);
            return;
        }

        if (name != "onStatus") return;
        // An onStatus carries name, transaction id, null and then the status object, hence index
        // 3.
        var status = values.Count > 3
            ? values[3] as Dictionary<string, object?> : null;
        var code = status?.GetValueOrDefault("code") as string ?? "";
        log($"rtmp: {code} {status?.GetValueOrDefault("description")}".TrimEnd());
        // Any NetStream.Publish. code completes the wait, failures included, and PublishAsync
        // rejects all but Start. Only the first result counts.
        if (code.StartsWith("NetStream.Publish.", StringComparison.Ordinal))
            published.TrySetResult(code);
        else if (status?.GetValueOrDefault("level") is "error")
            published.TrySetResult(code);    // a refused publish, not a dropped link
    }

    // Polite shutdown: FCUnpublish and deleteStream (so a shared ingest
    // frees the key right away), then the socket. Abrupt loss works too -
    // the server times the session out - so this socket's own failure is
    // not worth reporting.
    public void Close()
    {
        if (closed) return;
        // Polite only when the gate comes free within half a second - a
        // server blocking the send must not wedge shutdown too, and an
        // unclean close times out server-side anyway.
        if (Monitor.TryEnter(writeGate, millisecondsTimeout: 500))
        {
            try
            {
                // Monitor is reentrant, so WriteCommand takes the gate again while it is held
                // here, and both commands go out with no tag between them. Their answers are not
                // awaited.
                WriteCommand(Amf0.Command("FCUnpublish", 6, obj: null, ""));
                WriteCommand(Amf0.Command("deleteStream", 7, obj: null, (double)streamId));
            }
            catch (IOException) { }
            finally { Monitor.Exit(writeGate); }
        }
        Dispose();
    }

    public void Dispose()
    {
        if (closed) return;
        // closed is set first, so WriteMessage refuses any later send and ReadLoop's resulting
        // failure goes unreported.
        closed = true;
        try { stream.Dispose(); }
        catch (Exception e) when (e is IOException or ObjectDisposedException) { } 
        tcp.Dispose();
    }
}

// The AMF0 values RTMP's commands carry: numbers, booleans, strings,
// objects, ECMA and strict arrays, null and undefined; dates are skipped.
// Big-endian throughout.
internal static partial class Amf0
{
    public static byte[] Command(string name, double transaction,
        Dictionary<string, object?>? obj, params object?[] args)
    {
        var stream = new MemoryStream(256);
        Write(stream, name);
        Write(stream, transaction);
        Write(stream, obj);
        foreach (var argument in args) Write(stream, argument);
        return stream.ToArray();
    }

    // A lone AMF0 string - the @setDataFrame marker script data is sent
    // behind.
    public static byte[] String(string s)
    {
        // The capacity covers one type byte and two length bytes; a string with multi-byte
        // characters just grows the stream.
        var stream = new MemoryStream(s.Length + 3);
        Write(stream, s);
        return stream.ToArray();
    }

    static void WriteName(Stream w, string s)
    {
        var bytes = System.Text.Encoding.UTF8.GetBytes(s);
        w.WriteByte((byte)(bytes.Length >> 8));
        w.WriteByte((byte)bytes.Length);
        w.Write(bytes);
    }

    // Every value of a command body, in order.
    public static List<object?> ReadAll(byte[] data)
    {
        var values = new List<object?>();
        int i = 0;
        while (i < data.Length) values.Add(Read(data, ref i));
        return values;
    }

    static object? Read(byte[] d, ref int i)
    {
        switch (d[i++])
        {
            // A value cut short by the end of the body throws ArgumentOutOfRangeException or
            // IndexOutOfRangeException, which OnCommand catches.
            case 0: { var v = BinaryPrimitives.ReadDoubleBigEndian(d.AsSpan(i)); i += 8; return v; }
            case 1: return d[i++] != 0;
            case 2: return ReadName(d, ref i);               // string: 16-bit length
            case 3: return ReadObject(d, ref i);
            case 5: case 6: return null;                     // null / undefined
            case 8:                                          // ECMA array: u32 count hint, then an object
                // The count is only a hint; the object's end marker is what ends the read.
                i += 4;
                return ReadObject(d, ref i);
            case 10:                                         // strict array: u32 count
            {
                var count = BinaryPrimitives.ReadUInt32BigEndian(d.AsSpan(i)); i += 4;
                var items = new List<object?>();
                for (uint n = 0; n < count; n++) items.Add(Read(d, ref i));
                return items;
            }
            // A date is 8 bytes of milliseconds and a 2-byte timezone.
            case 11: i += 10; return null;                    // date: f64 ms + timezone - unused here
            case 12:                                          // long string
            {
                var length = (int)BinaryPrimitives.ReadUInt32BigEndian(d.AsSpan(i)); i += 4;
                var text = System.Text.Encoding.UTF8.GetString(d, i, length); i += length;
                return text;
            }
            default: throw new InvalidDataException($"AMF0 type {d[i - 1]}");
        }
    }

    static Dictionary<string, object?> ReadObject(byte[] d, ref int i)
    {
        var obj = new Dictionary<string, object?>();
        while (true)
        {
            var name = ReadName(d, ref i);
            // An object ends with an empty name followed by type 9. An empty name followed by
            // anything else is an ordinary empty key.
            if (name.Length == 0 && d[i] == 9) { i++; return obj; }     // end marker
            obj[name] = Read(d, ref i);
        }
    }

    static string ReadName(byte[] d, ref int i)
    {
        // The length is 16-bit big-endian, shared by string values and object keys.
        var length = (d[i] << 8) | d[i + 1]; i += 2;
        var text = System.Text.Encoding.UTF8.GetString(d, i, length); i += length;
        return text;
    }
}
