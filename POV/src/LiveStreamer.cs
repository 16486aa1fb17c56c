/*
 * Runs a live broadcast: Start resets the per-run state, launches one encoder process and starts a
 * connect task per destination, while a one-second watchdog timer calls Tick. FLV tags read from
 * the encoder pass through OnTag, which caches metadata and sequence headers and hands each audio
 * or video tag to Route for every output. Route rewrites timestamps and fills that output's queue,
 * and a dedicated SendLoop thread per live connection drains it. All mutable state is guarded by
 * one lock object that also serves as the Monitor for queue waits, so producers, senders and
 * Stop's drain wake each other through PulseAll. Losses, encoder exits and stalls lead to
 * reconnects, restarts or FailLocked, and Stop runs in a fixed order: cancel, ask the encoder to
 * quit, drain for up to 2 s, detach, then close.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Net.Sockets;

namespace POV;

/// <summary>
/// One-click live streaming to one or more platforms.
///
/// A single ffmpeg process captures and encodes the stream. Every destination receives a copy of
/// that one encode over its own RTMP connection and stream key. Each destination reconnects on its
/// own, with backoff, without disturbing the others or the shared encoder. If the encoder itself
/// stops, it is restarted, a few times at most. When an upload falls behind, video frames are
/// skipped so the stream stays close to realtime.
/// </summary>
public sealed partial class LiveStreamer : IDisposable {
    /// <summary>
    /// One queued send: the tag, its rewritten output timestamp, and a priority compared against
    /// the output's MinPriority floor; audio, metadata and headers are queued with 3, video with
    /// tag.Priority().
    /// </summary>
    private sealed record Queued(FlvTag Tag, uint Ts, int Priority);
    /// <summary>
    /// Lag, in FLV milliseconds, between the newest accepted video frame and the oldest queued one
    /// before CheckToDrop skips frames.
    /// </summary>
    private const int DropBFramesMs = 700;
    private const int DropPFramesMs = 900;
    /// <summary>
    /// Reconnect backoff: the first retry waits 2 s and each further wait grows about 1.5x, capped
    /// at 60 s.
    /// </summary>
    private const double RetryFirstSeconds = 2;
    private const double RetryMaxSeconds = 60;
    /// <summary>Attempts before a never-connected output gives up (non-transient failures stop earlier).</summary>
    private const int FirstConnectTries = 3;
    /// <summary>
    /// Counted over RestartWindow: a fourth encoder exit within 5 minutes fails the whole stream.
    /// </summary>
    private const int MaxEncoderRestarts = 3;
    /// <summary>
    /// Measured from an output's LastLive, which Tick refreshes every second while it is connected.
    /// </summary>
    private static readonly TimeSpan GiveUpAfter = TimeSpan.FromHours(3);
    /// <summary>
    /// Tick kills the encoder when no video frame has arrived for this long.
    /// </summary>
    private static readonly TimeSpan StallLimit = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan RestartWindow = TimeSpan.FromMinutes(5);

    private readonly string ffmpeg;
    private readonly Action<string> log;
    private readonly KillOnCloseJob job = new();
    /// <summary>
    /// The single lock for all state below, and the Monitor that OnTag, SendLoop, Stop and OnLost
    /// wait on or pulse.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// Indexed by the track number passed to Feed; stopped whenever the encoder ends and disposed
    /// in Dispose.
    /// </summary>
    private readonly LiveAudioFeed[] feeds = [new(), new(), new()];
    /// <summary>
    /// Times of encoder restarts, trimmed to RestartWindow before each new entry is counted.
    /// </summary>
    private readonly List<DateTime> encoderRestarts = [];
    /// <summary>
    /// Encoder error text, read under its own lock when the encoder exits and matched by
    /// ExplainEncoder.
    /// </summary>
    private readonly List<string> errors = [];
    private LiveOptions? options;
    private CancellationTokenSource? run;
    private System.Threading.Timer? watchdog;
    /// <summary>
    /// Set by Stop while it drains, before userStopped: reconnects, restarts and ticks back off,
    /// but OnTag still routes the last tags.
    /// </summary>
    private bool stopping;
    private Process? encoder;
    private NamedPipeServerStream?[] pipes = [];
    private NamedPipeServerStream? videoPipe;
    /// <summary>
    /// basicEncoder records that the one fallback launch was used; encoderSlow is recomputed by
    /// every Tick.
    /// </summary>
    private bool basicEncoder, encoderMadeFrames, encoderSlow;
    private Output[] outputs = [];
    /// <summary>
    /// Wall time of the newest video frame; the stall check compares it against StallLimit.
    /// </summary>
    private DateTime lastFrameAt;

    // Metadata and sequence headers, resent to each output when it (re)connects, and the encoder's recent clock.
    private FlvTag? metadata, videoHeader, audioHeader;
    /// <summary>
    /// Wall time and FLV timestamp of each video frame over the last 5 s, from which Tick derives
    /// encoder speed.
    /// </summary>
    private readonly Queue<(DateTime Wall, uint Stamp)> encoderClock = new();
    /// <summary>
    /// Starts true so Stop and Dispose before any Start do nothing; true means no run is active and
    /// makes OnTag, UpdateState and FailLocked return early.
    /// </summary>
    private bool userStopped = true;

    // Statistics.
    private DateTime liveSince;
    /// <summary>
    /// Frames counted by OnTag and the count at the last tick, whose difference gives fps.
    /// </summary>
    private long encoderFrames, encoderFramesAtTick;
    private DateTime tickAt;

    public LiveStreamer(string ffmpeg, Action<string> log) {
        this.ffmpeg = ffmpeg;
        // Every log line gets a prefix and has all stream keys of the current options masked.
        this.log = line => log("live: " + Redact(line));
    }

    public LiveState State { get; private set; }
    public LiveStats? Stats { get; private set; }
    public string? Problem { get; private set; }
    /// <summary>When the stream next tries to reconnect (default and attempt 0 = not reconnecting).</summary>
    public DateTime ReconnectAt { get; private set; }
    public int ReconnectAttempt { get; private set; }
    /// <summary>
    /// Failed and Off are not live, so Start is accepted again after a failure.
    /// </summary>
    public bool IsLive => State is LiveState.Starting or LiveState.Live or LiveState.Reconnecting or LiveState.Struggling;
    public event Action<LiveState>? StateChanged;
    public event Action<LiveStats?>? StatsChanged;

    /// <summary>Hands one audio track's samples to its feed.</summary>
    public void Feed(int track, float[] samples, int count) {
        // The unsigned cast rejects negative and too-large tracks in one comparison: -1 becomes
        // 4294967295; such samples are silently ignored.
        if ((uint)track < (uint)feeds.Length) feeds[track].Add(samples, count);
    }

    public void Start(LiveOptions options) {
        // An empty target list is rejected before any state is touched.
        if (options.Targets.Count == 0) throw new ArgumentException(Loc.T("livestreamer.no.platform.to.stream.to"));
        Output[] outs;
        lock (gate) {
            if (IsLive) throw new InvalidOperationException("Already live.");
            this.options = options;
            // Clears everything the previous run left behind; outputs are rebuilt from the targets
            // so counters and states start fresh.
            userStopped = stopping = false;
            basicEncoder = false;
            encoderSlow = false;
            liveSince = default;
            encoderFrames = encoderFramesAtTick = 0;
            tickAt = DateTime.UtcNow;
            encoderRestarts.Clear();
            Problem = null;
            Stats = null;
            ReconnectAt = default;
            ReconnectAttempt = 0;
            outputs = options.Targets.Select(t => new Output(t) { LastLive = DateTime.UtcNow }).ToArray();
            // The array is captured under the gate so the connect tasks started after the lock
            // belong to this run.
            outs = outputs;
            SetState(LiveState.Starting);
            run = new();
            LaunchEncoder();
            // First tick one second after start, then every second until Stop or FailLocked
            // disposes it.
            watchdog = new(_ => Tick(), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
        }
        // Every destination connects independently, so one bad key or slow endpoint never makes
        // the others drop.
        foreach (var output in outs) _ = ConnectAsync(output, 0);
    }

    public void Stop() {
        Process? ending;
        lock (gate) {
            // Nothing is running any more: just make sure the state reads Off.
            if (userStopped && encoder is null && outputs.All(o => o.Connection is null)) { SetState(LiveState.Off); return; }
            stopping = true;
            run?.Cancel();
            watchdog?.Dispose();
            watchdog = null;
            // The encoder is asked to quit outside the gate, because waiting for it can take up to
            // 3 s.
            ending = encoder;
        }
        // Tell ffmpeg to wrap up so its FLV isn't left cut off, then close the connections.
        Quit(ending);
        // Hand each destination whatever is still queued, for up to 2 seconds.
        var deadline = DateTime.UtcNow.AddSeconds(2);
        // Waits in 50 ms slices while any connected output still has queued tags; each SendLoop
        // dequeue pulses the gate, and the loop ends after 2 s regardless.
        lock (gate)
            while (outputs.Any(o => o.Connection is not null && o.Queue.Count > 0) && DateTime.UtcNow < deadline)
                Monitor.Wait(gate, 50);
        // From here userStopped blocks new tags, connections are detached and queues cleared, and
        // the pulse makes each SendLoop see its connection replaced and exit; the collected
        // connections are then closed in parallel.
        List<(Output, RtmpConnection)> closing;
        lock (gate) {
            userStopped = true;
            encoder = null;
            closing = [];
            foreach (var o in outputs) {
                if (o.Connection is { } c) closing.Add((o, c));
                o.Connection = null;
                o.Queue.Clear();
            }
            // Wake every sender out of its wait so the loops notice they've been superseded and exit.
            Monitor.PulseAll(gate);
        }
        // Close the connections in parallel, adding each one's final byte count, for up to 5 seconds.
        Task.WaitAll(closing.Select(x => Task.Run(() => { x.Item2.Close(); lock (gate) x.Item1.BytesBefore += x.Item2.BytesSent; })).ToArray(), TimeSpan.FromSeconds(5));
        ClosePipes();
        foreach (var feed in feeds) feed.Stop();
        // Logged before Stats is cleared; Summary reads per-output totals, not Stats.
        Summary("ended");
        Stats = null;
        Problem = null;
        SetState(LiveState.Off);
    }

    // Encoder output: raw FLV tags, only ever from the current process.

    private void ReadEncoder(Process p) {
        // Reads tags until Next returns null; the listed exceptions end reading with a log line
        // instead of escaping the thread.
        try {
            var reader = new FlvReader(p.StandardOutput.BaseStream);
            while (reader.Next() is { } tag) OnTag(p, tag);
        } catch (Exception ex) when (ex is IOException or ObjectDisposedException or InvalidOperationException or InvalidDataException)
        { log("encoder output: " + ex.Message); }
    }

    private void OnTag(Process p, FlvTag tag) {
        lock (gate) {
            // Tags from a replaced process or after stop are discarded, so a restarted encoder's
            // stream never mixes with an old one.
            if (p != encoder || userStopped) return;
            // Script data is cached, not routed: Route sends it once per connection with the first
            // keyframe.
            if (tag.Type == 18) { metadata = tag; return; } // script data
            // Sequence headers replace the cached ones and are resent only by Route after each
            // connect.
            if (tag.IsSequenceHeader) {
                if (tag.IsVideo) videoHeader = tag; else audioHeader = tag;
                return;
            }
            if (!tag.IsVideo && !tag.IsAudio) return;
            if (tag.IsVideo) {
                encoderMadeFrames = true;
                encoderFrames++;
                lastFrameAt = DateTime.UtcNow;
                // The window keeps about 5 s of samples: entries older than 5 s before the newest
                // frame are dropped.
                encoderClock.Enqueue((lastFrameAt, tag.Timestamp));
                while (encoderClock.Count > 0 && lastFrameAt - encoderClock.Peek().Wall > TimeSpan.FromSeconds(5))
                    encoderClock.Dequeue();
            }
            // Each output receives the tag; Route ignores outputs without a connection.
            foreach (var o in outputs) Route(o, tag);
        }
    }

    /// <summary>
    /// Queues a tag for one output. After each (re)connect the output waits for a keyframe, sends the
    /// metadata (first time only) and the sequence headers, and restarts its timestamps from its base.
    /// </summary>
    private void Route(Output o, FlvTag tag) {
        // Disconnected outputs receive nothing, so their queue stays empty until the next connect
        // clears it anyway.
        if (o.Connection is null) return;
        if (o.NeedKeyframe) {
            if (!tag.IsKeyframe) return;
            o.NeedKeyframe = false;
            // The first keyframe after a connect becomes the timestamp origin: with a keyframe at
            // 83000 and OutBase 0 it goes out at 0, and audio at 83020 goes out at 20.
            o.InOffset = tag.Timestamp;
            // Metadata and headers are stamped at OutBase so they precede the keyframe on the new
            // connection.
            if (o.SendMetadata && metadata is not null) Add(o, new(metadata, o.OutBase, 3));
            o.SendMetadata = false;
            if (videoHeader is not null) Add(o, new(videoHeader, o.OutBase, 3));
            if (audioHeader is not null) Add(o, new(audioHeader, o.OutBase, 3));
        }
        // Tags stamped before the origin are dropped; audio at 82990 would otherwise wrap the
        // unsigned subtraction to about 4.29e9.
        if (tag.Timestamp < o.InOffset) return;
        uint ts = o.OutBase + (tag.Timestamp - o.InOffset);
        if (tag.IsVideo) {
            o.FramesIn++;
            AddVideo(o, new(tag, ts, tag.Priority()));
        } else Add(o, new(tag, ts, 3));
        // LastOut only ever rises, even when audio and video arrive slightly out of order.
        o.LastOut = Math.Max(o.LastOut, ts);
        o.LastOutAt = DateTime.UtcNow;
    }

    private void AddVideo(Output o, Queued q) {
        // The B-frame pass runs first and updates Congestion; the P-frame pass may then raise the
        // floor to 3.
        CheckToDrop(o, false);
        CheckToDrop(o, true);
        // Frames below the floor are counted as dropped; the first frame that passes resets the
        // floor to 0.
        if (q.Priority < o.MinPriority) { o.Dropped++; o.LastDropAt = DateTime.UtcNow; return; }
        o.MinPriority = 0;
        o.LastVideoOut = q.Ts;
        Add(o, q);
    }

    private void Add(Output o, Queued q) {
        o.Queue.Enqueue(q);
        // Wakes the output's sender; PulseAll also reaches Stop's drain wait.
        Monitor.PulseAll(gate);
    }

    /// <summary>
    /// Keeps one output's queued video close to the newest frame: beyond ~700 ms the B-frames are
    /// skipped, beyond 900 ms everything up to the next keyframe. Audio is never discarded.
    /// </summary>
    private void CheckToDrop(Output o, bool pframes) {
        // The B pass keeps video of priority 2 or more past 700 ms; the P pass keeps only priority
        // 3 past 900 ms.
        int priority = pframes ? 3 : 2;
        int limit = pframes ? DropPFramesMs : DropBFramesMs;
        // Fewer than 5 queued tags never triggers dropping, and the B pass then reports no
        // congestion.
        if (o.Queue.Count < 5) { if (!pframes) o.Congestion = 0; return; }
        // Sequence headers are skipped so an old header cannot make the queue look behind.
        var oldest = o.Queue.FirstOrDefault(q => q.Tag.IsVideo && !q.Tag.IsSequenceHeader);
        if (oldest is null) return;
        // Example: newest accepted frame at 10800 and oldest queued at 10000 gives 800 ms, so the
        // B pass drops (800 > 700, Congestion about 1.14) while the P pass does not (800 <= 900).
        long behind = (long)o.LastVideoOut - (long)oldest.Ts;
        if (!pframes) o.Congestion = behind / (double)limit;
        if (behind <= limit) return;
        int was = o.Queue.Count;
        // The queue is rebuilt in order, keeping all audio, metadata and video at or above the
        // priority.
        var kept = o.Queue.Where(q => !q.Tag.IsVideo || q.Priority >= priority).ToList();
        o.Queue.Clear();
        foreach (var q in kept) o.Queue.Enqueue(q);
        // The floor also blocks incoming frames until one at or above it arrives, so decoding
        // restarts on a frame the queue kept.
        if (o.MinPriority < priority) o.MinPriority = priority;
        int dropped = was - o.Queue.Count;
        if (dropped == 0) return;
        o.Dropped += dropped;
        o.LastDropAt = DateTime.UtcNow;
        log($"{o.Name}: upload behind by {behind} ms: skipped {dropped} " + (pframes ? "frames up to the next keyframe" : "B-frames"));
    }

    /// <summary>One thread per connected output; sends run while the gate is free.</summary>
    private void SendLoop(Output o, RtmpConnection c) {
        while (true) {
            Queued q;
            lock (gate) {
                while (o.Connection == c && o.Queue.Count == 0) Monitor.Wait(gate, 500);
                if (o.Connection != c) break;
                q = o.Queue.Dequeue();
                // Lets Stop's drain see the queue shrink.
                Monitor.PulseAll(gate);
            }
            // Sending happens outside the gate, so a slow upload never blocks OnTag or the other
            // outputs; an IOException hands the connection to OnLost.
            try { c.Send(q.Tag, q.Ts); }
            catch (IOException ex) { OnLost(o, c, ex); break; }
        }
    }

    /// <summary>Connect, retry and reconnect for one output, with backoff between tries.</summary>
    private async Task ConnectAsync(Output o, double firstWait) {
        // Captured once: Stop and FailLocked cancel this run's source, which ends the delays and
        // the connect attempt.
        var token = run!.Token;
        double wait = firstWait;
        for (int tries = 0; ; tries++) {
            // A first wait of 0 makes the first attempt immediate; later passes always wait.
            if (wait > 0) {
                bool again;
                lock (gate) {
                    // Each wait first checks that the run is still going and the output hasn't
                    // been given up.
                    if (userStopped || stopping || o.State == LiveState.Failed) return;
                    o.ReconnectAt = DateTime.UtcNow.AddSeconds(wait);
                    o.ReconnectAttempt = tries + 1;
                    // Only outputs that have been live show Reconnecting; a first connect still
                    // retrying leaves the output in Starting.
                    again = o.EverLive;
                    if (again) o.State = LiveState.Reconnecting;
                    UpdateState();
                }
                log($"{o.Name}: {(again ? "reconnecting" : "trying again")} in {wait:0.#} s (attempt {tries + 1})");
                // Raised outside the gate with the current snapshot so the UI can show the
                // countdown right away.
                StatsChanged?.Invoke(Stats);
                try { await Task.Delay(TimeSpan.FromSeconds(wait), token); }
                catch (OperationCanceledException) { break; }
            }
            try {
                var c = await RtmpConnection.OpenAsync(o.Target.Server, o.Target.Key, line => log(o.Name + ": " + line), token);
                bool weGaveUp;
                lock (gate) {
                    // Rechecked after the await, since Stop or a failure may have happened while
                    // connecting.
                    weGaveUp = userStopped || stopping || o.State == LiveState.Failed;
                    if (!weGaveUp) {
                        // A new connection starts clean: empty queue, waiting for a keyframe,
                        // metadata due, timestamps from 0, no drop floor and fresh rate history.
                        o.Connection = c;
                        o.Queue.Clear();
                        o.NeedKeyframe = o.SendMetadata = true;
                        o.OutBase = o.LastOut = o.LastVideoOut = 0;
                        o.LastOutAt = default;
                        o.MinPriority = 0;
                        o.Congestion = o.SmoothCongestion = 0;
                        o.BytesAtTick = 0;
                        o.Sent.Clear();
                        o.ReconnectAt = default;
                        o.ReconnectAttempt = 0;
                        o.LastLive = DateTime.UtcNow;
                        // The stream counts as live from the first output that connects.
                        if (liveSince == default) liveSince = o.LastLive;
                        // Reconnects counts only connects after the first for this output.
                        if (o.EverLive) o.Reconnects++;
                        o.EverLive = true;
                        o.Problem = null;
                        o.State = LiveState.Live;
                        UpdateState();
                    }
                }
                // A connection that arrived after the output was given up is closed at once.
                if (weGaveUp) { c.Close(); break; }
                // Both this event and SendLoop's IOException lead to OnLost; its identity check
                // makes the second report harmless.
                c.Lost += ex => OnLost(o, c, ex);
                // One background thread per connection, above normal priority, so a process exit
                // never waits for it.
                new Thread(() => SendLoop(o, c)) { IsBackground = true, Priority = ThreadPriority.AboveNormal, Name = "LiveSender " + o.Name }.Start();
                log(o.Name + ": connected, publishing");
                break;
            } catch (OperationCanceledException) { break; } // we are stopping
            catch (RtmpException ex) {
                // A failure caused by cancellation is treated as stopping, not as a problem.
                if (token.IsCancellationRequested) break;
                string problem = Explain(o, ex);
                log($"{o.Name}: couldn't connect ({ex.Failure}: {ex.Message})");
                lock (gate) {
                    if (userStopped || stopping) break;
                    // BadAddress gives up at once; a never-live output gives up on Rejected or on
                    // its third failure (tries 0, 1, 2); a previously live output gives up 3 h
                    // after it was last connected.
                    o.Problem = problem;
                    // Something surely isn't right: say so instead of trying forever.
                    if (ex.Failure == RtmpFailure.BadAddress
                        || !o.EverLive && (ex.Failure == RtmpFailure.Rejected || tries >= FirstConnectTries - 1)
                        || o.EverLive && DateTime.UtcNow - o.LastLive > GiveUpAfter)
                    { DropOutput(o, problem); break; }
                    UpdateState();
                    // Example: 0 becomes 2 s, then about 3.0 to 3.1 s, then about 4.5 to 4.8 s, up
                    // to 60 s; the 0 to 5 percent jitter spreads out retries.
                    wait = wait <= 0 ? RetryFirstSeconds : Math.Min(wait * (1.5 + Random.Shared.NextDouble() * 0.05), RetryMaxSeconds);
                }
                continue;
            }
        }
        // (loop breaks only on success, give-up or Stop)
    }

    /// <summary>The connection failed while we were sending to it; retry it, the others keep going.</summary>
    private void OnLost(Output o, RtmpConnection c, Exception reason) {
        lock (gate) {
            // Also makes a second report of the same loss a no-op.
            if (o.Connection != c) return; // a new connection already replaced it
            o.Connection = null;
            o.Queue.Clear();
            o.MinPriority = 0;
            o.Congestion = 0;
            // OnTag stops queueing for this output as soon as Connection is null.
            Monitor.PulseAll(gate); // wake our sender out of its wait so the loop exits
            // During shutdown no retry is scheduled and no problem is recorded.
            if (userStopped || stopping) return;
            // Bytes from finished connections accumulate here for the average in Summary.
            o.BytesBefore += c.BytesSent;
            o.Problem = Explain(o, new RtmpException(RtmpFailure.Disconnected, reason.Message, null));
        }
        // Disposal and logging happen outside the gate.
        c.Dispose();
        log(o.Name + ": connection lost: " + reason.Message);
        // A lost connection always waits 2 s before its first retry.
        _ = ConnectAsync(o, RetryFirstSeconds);
    }

    /// <summary>
    /// Called under the gate; the Failed state stops ConnectAsync for this output, and UpdateState
    /// fails the whole stream when no output is left.
    /// </summary>
    private void DropOutput(Output o, string problem) {
        o.State = LiveState.Failed;
        o.Problem = problem;
        var c = o.Connection;
        o.Connection = null;
        o.Queue.Clear();
        Monitor.PulseAll(gate);
        if (c is not null) { o.BytesBefore += c.BytesSent; c.Dispose(); }
        log(o.Name + ": gave up: " + problem);
        UpdateState();
    }

    /// <summary>Recomputes the stream state from its outputs (call under the gate).</summary>
    private void UpdateState() {
        // After stop or failure the state is owned by Stop or FailLocked.
        if (userStopped) return;
        var alive = outputs.Where(o => o.State != LiveState.Failed).ToList();
        if (alive.Count == 0) {
            // With one output its problem is shown (or a generic message); with several, all their
            // problems are joined.
            FailLocked(outputs.Length == 1 ? outputs[0].Problem ?? Loc.T("livestreamer.the.stream.stopped") : string.Join(" ", outputs.Select(o => o.Problem).Where(x => x != null)));
            return;
        }
        var connected = alive.Where(o => o.State is LiveState.Live or LiveState.Struggling).ToList();
        // Live needs a fast enough encoder and every output connected without struggling;
        // otherwise any connected output makes it Struggling. Example: one Live and one
        // Reconnecting output gives Struggling. With none connected, it is Reconnecting if any
        // output was ever live, otherwise Starting.
        LiveState state = connected.Count > 0
            ? (!encoderSlow && connected.Count >= outputs.Length && !connected.Any(o => o.State == LiveState.Struggling))
                ? LiveState.Live : LiveState.Struggling
            : alive.Any(o => o.EverLive) ? LiveState.Reconnecting : LiveState.Starting;
        var notes = new List<string>();
        if (encoderSlow && connected.Count > 0) notes.Add(Loc.T("livestreamer.your.pc.can.t.encode.the"));
        notes.AddRange(outputs.Select(o => o.Problem).Where(x => x != null)!);
        Problem = notes.Count == 0 ? null : string.Join(" ", notes);
        // The countdown shown is that of the output reconnecting soonest.
        var soonest = alive.Where(o => o.ReconnectAt != default).OrderBy(o => o.ReconnectAt).FirstOrDefault();
        ReconnectAt = soonest?.ReconnectAt ?? default;
        ReconnectAttempt = soonest?.ReconnectAttempt ?? 0;
        SetState(state);
    }

    private void Tick() {
        Process? stalled = null;
        LiveStats? snapshot;
        lock (gate) {
            // Snapshot under the gate: Stop() tears encoder/connections down under it, and a tick that
            // already passed the check must not capture disposed state.
            if (userStopped || stopping) return;
            var now = DateTime.UtcNow;
            // The kill happens after the lock is released; only the process is noted here.
            if (encoder is not null && now - lastFrameAt > StallLimit) {
                log("no frames from the encoder for 20 s: restarting it");
                stalled = encoder;
                // Resetting the clock makes a second kill come no sooner than another 20 s.
                lastFrameAt = now; // back off before the next attempt if killing takes a moment
            }
            // The 1 ms floor avoids dividing by zero when two ticks land close together.
            double seconds = Math.Max(0.001, (now - tickAt).TotalSeconds);
            tickAt = now;
            double fps = (encoderFrames - encoderFramesAtTick) / seconds;
            encoderFramesAtTick = encoderFrames;
            // How fast the encoder's clock advances against the wall clock over the last few seconds:
            // ~1.0 is realtime, below 1.0 the encoder can't keep up.
            double speed = 1;
            if (encoderClock.Count > 1) {
                var (since, stamp) = encoderClock.Peek();
                var (until, end) = encoderClock.Last();
                double covered = (until - since).TotalMilliseconds;
                // Needs at least 4 s of samples: 4800 ms of timestamps over 5000 ms of wall time
                // is 0.96 and counts as keeping up, 0.9 as slow.
                if (covered >= 4000) speed = (end - stamp) / covered;
            }
            encoderSlow = speed < 0.95;
            // Upload rate over the last few seconds per output; an output that skipped frames recently
            // counts as struggling.
            foreach (var o in outputs) {
                long bytes = o.Connection?.BytesSent ?? 0;
                // A counter lower than the last tick means a new connection, so the old rate
                // history is discarded.
                if (o.Connection is null || bytes < o.BytesAtTick) o.Sent.Clear();
                o.BytesAtTick = bytes;
                o.Sent.Enqueue((now, bytes));
                while (o.Sent.Count > 3) o.Sent.Dequeue();
                // Example: 1000000 bytes over 2 s is 8000000 bits, 4000 kbps.
                o.Kbps = o.Sent.Count < 2 ? 0 : (bytes - o.Sent.Peek().Bytes) * 8.0 / 1000 / Math.Max(.001, (now - o.Sent.Peek().When).TotalSeconds);
                // Exponential smoothing, with each tick's congestion capped at 1 so one spike
                // can't dominate.
                o.SmoothCongestion = o.SmoothCongestion * 0.75 + Math.Min(1, o.Congestion) * 0.25;
                bool connected = o.Connection is not null && o.State is LiveState.Live or LiveState.Struggling;
                if (connected) {
                    // A drop in the last 5 s marks the output Struggling and sets its problem
                    // text; 5 quiet seconds clear both.
                    bool recentlyDropping = now - o.LastDropAt < TimeSpan.FromSeconds(5);
                    o.Problem = recentlyDropping ? Loc.F(outputs.Length > 1 ? "livestreamer.upload.behind.many" : "livestreamer.upload.behind.one", o.Name) : null;
                    // Refreshed every tick while connected, so GiveUpAfter counts from the last
                    // second the output was up.
                    o.LastLive = now;
                    o.State = recentlyDropping ? LiveState.Struggling : LiveState.Live;
                }
            }
            UpdateState();
            // Congestion reads as full while a drop floor is active.
            var all = outputs.Select(o => new LiveOutputStats(o.Target.Platform, o.Name, o.State, o.Kbps, o.Dropped, o.FramesIn, o.MinPriority > 0 ? 1 : o.SmoothCongestion, o.Problem, o.ReconnectAt, o.ReconnectAttempt)).ToList();
            // Reports the frame counts of the output with the worst drop ratio; the list is never
            // empty because Start rejects empty targets.
            var focus = all.OrderByDescending(x => x.Frames == 0 ? 0 : x.Dropped / (double)x.Frames).First();
            // No stats until the first output connects.
            snapshot = liveSince == default ? null : new LiveStats(now - liveSince, fps,
                all.Sum(x => x.Kbps), focus.Dropped, focus.Frames, speed,
                all.Max(x => x.State is LiveState.Live or LiveState.Struggling ? x.Congestion : 0), all);
            Stats = snapshot;
        }
        // Kill(true) ends the whole process tree; failures are ignored because the process may
        // already be gone.
        if (stalled is not null) try { stalled.Kill(true); } catch (Exception) { }
        StatsChanged?.Invoke(snapshot);
    }

    private void OnEncoderExited(Process p) {
        CancellationToken token;
        lock (gate) {
            // Exits that Stop, FailLocked or a later process already account for are ignored.
            if (p != encoder || userStopped || stopping) return; // the user stopped, we already handled it, or a stale process
            encoder = null;
            log("encoder exited (" + SafeExitCode(p) + ")");
            ClosePipes();
            foreach (var feed in feeds) feed.Stop();
            string error;
            lock (errors) error = string.Join("\n", errors);
            // An encoder that never made a frame gets one relaunch with basicEncoder set; a second
            // frameless exit fails with a message chosen from the collected error text.
            if (!encoderMadeFrames) {
                // The encoder never produced a frame: retry once with basic settings before giving up.
                if (!basicEncoder) { basicEncoder = true; log("the encoder didn't start with the full settings: trying basic settings"); if (!userStopped) TryLaunch(); }
                else FailLocked(ExplainEncoder(error));
                return;
            }
            var now = DateTime.UtcNow;
            // Example: exits at 0:00, 1:00 and 2:00 are restarted; a fourth at 3:00 makes the
            // count 4 and fails the stream.
            encoderRestarts.RemoveAll(t => now - t > RestartWindow);
            encoderRestarts.Add(now);
            if (encoderRestarts.Count > MaxEncoderRestarts) { FailLocked(Loc.T("livestreamer.pov.s.stream.encoder.keeps.stopping")); return; }
            token = run!.Token;
        }
        // Relaunches after 1 s unless the run is cancelled; the recheck under the gate avoids
        // launching while stopping or when an encoder already exists.
        _ = Task.Delay(TimeSpan.FromSeconds(1), token).ContinueWith(t => {
            if (t.IsCanceled) return;
            lock (gate) { if (userStopped || stopping || encoder is not null) return; TryLaunch(); }
        }, TaskScheduler.Default);
    }

    /// <summary>
    /// Called with the gate held; launch errors fail the stream instead of propagating.
    /// </summary>
    private void TryLaunch() {
        try { LaunchEncoder(); }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or System.ComponentModel.Win32Exception) {
            log("couldn't restart the encoder: " + ex.Message);
            FailLocked(Loc.T("livestreamer.pov.couldn.t.restart.the.stream"));
        }
    }

    /// <summary>
    /// For callers not already holding the gate.
    /// </summary>
    private void Fail(string problem) {
        lock (gate) FailLocked(problem);
    }

    /// <summary>
    /// Runs at most once per run because userStopped is set first; it tears everything down like
    /// Stop but without draining, and kills the encoder instead of asking it to quit.
    /// </summary>
    private void FailLocked(string problem) {
        if (userStopped) return;
        userStopped = true;
        run?.Cancel();
        watchdog?.Dispose();
        watchdog = null;
        var p = encoder;
        encoder = null;
        foreach (var o in outputs) {
            var connection = o.Connection;
            o.Connection = null;
            o.Queue.Clear();
            if (connection is not null) { o.BytesBefore += connection.BytesSent; connection.Dispose(); }
        }
        Monitor.PulseAll(gate);
        if (p is not null) try { p.Kill(true); } catch (Exception) { }
        ClosePipes();
        foreach (var feed in feeds) feed.Stop();
        Problem = problem;
        Stats = null;
        log("gave up: " + problem);
        Summary("failed");
        SetState(LiveState.Failed);
    }

    /// <summary>
    /// Logs a one-time summary of the run for Stop or FailLocked.
    /// </summary>
    private void Summary(string how) {
        if (liveSince == default) { log("stream " + how + " before going live"); return; }
        var liveFor = DateTime.UtcNow - liveSince;
        log($"stream {how}: live {liveFor:h\\:mm\\:ss}, {encoderRestarts.Count} encoder restart{(encoderRestarts.Count == 1 ? "" : "s")}" + (basicEncoder ? ", basic encoder settings" : ""));
        foreach (var o in outputs) {
            // Example: 900000000 bytes over 1800 s is 4000 kbps; the 1 s floor guards against
            // dividing by zero.
            double kbps = o.BytesBefore * 8.0 / 1000 / Math.Max(1, liveFor.TotalSeconds), dropped = o.FramesIn == 0 ? 0 : 100.0 * o.Dropped / o.FramesIn;
            log($"  {o.Name}: {(o.State == LiveState.Failed ? "stopped early, " : "")}average {kbps:0} kbps, {o.Dropped} of {o.FramesIn} frames skipped ({dropped:0.0}%), {o.Reconnects} reconnect{(o.Reconnects == 1 ? "" : "s")}");
        }
    }

    /// <summary>
    /// Turns a connect failure into a message naming the output; failures without a case share a
    /// generic reachability message.
    /// </summary>
    private static string Explain(Output o, RtmpException ex) => ex.Failure switch {
        RtmpFailure.Rejected => o.Name + " refused the stream. Check that the stream key is right (copy it again from " + o.Name + ") and that your channel can stream.",
        RtmpFailure.NotFound => Loc.F("livestreamer.can.t.find.0.s.server", o.Name),
        RtmpFailure.Secure => Loc.F("livestreamer.couldn.t.make.a.secure.connection", o.Name),
        RtmpFailure.BadAddress => o.Name + "'s streaming server address isn't valid.",
        RtmpFailure.Disconnected => Loc.F("livestreamer.the.connection.to.0.dropped", o.Name),
        _ => Loc.F("livestreamer.can.t.reach.0.check.your", o.Name),
    };

    /// <summary>
    /// Capture keywords are checked before encoder keywords, so text mentioning both gets the
    /// capture message.
    /// </summary>
    private static string ExplainEncoder(string error) {
        bool Has(string s) => error.Contains(s, StringComparison.OrdinalIgnoreCase);
        if (Has("gfxcapture") || Has("graphics capture")) return Loc.T("livestreamer.windows.couldn.t.capture.the.screen");
        if (Has("nvenc") || Has("amf") || Has("qsv") || Has("encoder") || Has("libx264")) return Loc.T("livestreamer.your.graphics.card.couldn.t.encode");
        return Loc.T("livestreamer.pov.couldn.t.start.the.stream");
    }

    /// <summary>Keeps stream keys out of the log and out of error messages.</summary>
    private string Redact(string text) => options?.Targets.Aggregate(text, (t, target) => LiveKey.Redact(t, target.Key)) ?? text;

    /// <summary>
    /// ExitCode throws InvalidOperationException when it isn't available, so a fallback text is
    /// logged.
    /// </summary>
    private static string SafeExitCode(Process p) { try { return "code " + p.ExitCode; } catch (InvalidOperationException) { return "unknown code"; } }

    /// <summary>
    /// The lock is reentrant, so callers holding the gate can use this; StateChanged runs with the
    /// gate held and fires only on real changes.
    /// </summary>
    private void SetState(LiveState state) {
        lock (gate) {
            if (State == state) return;
            State = state;
            log("state " + state);
            StateChanged?.Invoke(state);
        }
    }

    /// <summary>
    /// Writing 'q' to ffmpeg's stdin makes it finish the output; after 3 s the tree is killed, and
    /// errors from an already gone process are ignored.
    /// </summary>
    private static void Quit(Process? p) {
        if (p is null) return;
        try {
            if (p.HasExited) return;
            try { p.StandardInput.Write('q'); p.StandardInput.Flush(); } catch (IOException) { }
            if (!p.WaitForExit(3000)) p.Kill(true);
        } catch (InvalidOperationException) { }
    }

    /// <summary>
    /// Resets the fields, so calling it again after a teardown does nothing.
    /// </summary>
    private void ClosePipes() {
        foreach (var p in pipes) { try { p?.Dispose(); } catch (IOException) { } }
        pipes = [];
        try { videoPipe?.Dispose(); } catch (IOException) { }
        videoPipe = null;
    }

    /// <summary>
    /// Stops only an active run, then releases the feeds and the job.
    /// </summary>
    public void Dispose() {
        if (!userStopped) Stop();
        foreach (var feed in feeds) feed.Dispose();
        job.Dispose();
    }

    /// <summary>
    /// Mutable state for one destination, read and written only under the gate.
    /// </summary>
    private sealed class Output {
        public readonly LiveTarget Target;
        public RtmpConnection? Connection;
        public readonly Queue<Queued> Queue = new();
        public string Name => Target.Name;
        public LiveState State = LiveState.Starting;
        public string? Problem;
        public bool NeedKeyframe, SendMetadata, EverLive;
        /// <summary>
        /// InOffset is the input timestamp of the first keyframe after a connect, OutBase the
        /// output timestamp it maps to; LastVideoOut is the newest accepted video timestamp used by
        /// CheckToDrop.
        /// </summary>
        public uint InOffset, OutBase, LastOut, LastVideoOut;
        public DateTime LastOutAt, LastLive, LastDropAt;
        public int MinPriority, Reconnects;
        public double Congestion, SmoothCongestion, Kbps;
        /// <summary>
        /// BytesBefore totals the bytes of closed connections; FramesIn and Dropped count video
        /// since Start.
        /// </summary>
        public long FramesIn, Dropped, BytesBefore;
        public long BytesAtTick;
        public readonly Queue<(DateTime When, long Bytes)> Sent = new();
        public DateTime ReconnectAt;
        public int ReconnectAttempt;
        public Output(LiveTarget target) => Target = target;
    }
}
