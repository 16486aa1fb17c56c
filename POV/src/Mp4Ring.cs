using System.IO;
using System.Text;

namespace POV;

/// <summary>
/// The replay, held as running fragmented MP4 — those fragments are what the recorder already produces, so the bytes that fall off the front are whole chunks with nothing to convert on the way in or out, and cutting a clip is concatenation. The boxes at the top are read from the stream itself rather than taken as given, because what they need to decode at the other end is whatever the encoder actually wrote. The whole of this is a view over <see cref="ChunkStore"/>.
/// </summary>
public sealed class Mp4Ring : IReplayRing
{
	public int ChunkCount { get { lock (gate) return store.Count; } }
	public long Bytes { get { lock (gate) return init.Length + store.Bytes; } }
	/// <summary>Everything here that is still in memory rather than spilled to disk.</summary>
	public long RamBytes { get { lock (gate) return init.Length + store.RamBytes; } }
	/// <summary>How many separate runs the store currently holds.</summary>
	public int Runs { get { lock (gate) return store.Runs; } }
	/// <summary>Asked for as a byte figure rather than a chunk count — and set asks <see cref="ChunkStore.Trim"/> to put the store back inside the new figure then and there, rather than waiting until the next chunk is written.</summary>
	public long MaxRamBytes { get { lock (gate) return store.MaxRamBytes; } set { lock (gate) { store.MaxRamBytes = value; store.Trim(); } } }
	/// <summary>The chunks on disk rather than in memory, for the settings page which has to say how much is there.</summary>
	public ReplayDiskFile? Disk { get { lock (gate) return store.Disk; } }
	/// <summary>When the current chunk began, on the same clock the events will be stamped from — null before the first moof arrives.</summary>
	public DateTime? LastChunkStarted { get { lock (gate) return store.Current is { } c ? c.Started : null; } }

	/// <summary>Somewhere finished chunks should go rather than being forgotten when the store passes them.</summary>
	public void AttachDisk(ReplayDiskFile disk) { lock (gate) store.Disk = disk; }
	/// <summary>Takes them back off, returning the count the store reports.</summary>
	public int DetachDisk() { lock (gate) return store.DetachDisk(); }
	/// <summary>Drops everything the store holds, finished runs and all, for the person deleting them.</summary>
	public void DiscardAll() { lock (gate) store.DiscardAll(); }

	private readonly ChunkStore store;
	private readonly object gate = new();
	private int headerLength;
	private long remaining;
	private bool toInit;
	private bool copyToCapture;
	/// <summary>The boxes that arrive once, held separately because they are needed at the top of every clip.</summary>
	private readonly MemoryStream init = new();
	private readonly byte[] header = new byte[16];
	private Stream? capture;

	public Mp4Ring(int keepChunks)
	{
		store = new ChunkStore(keepChunks) { Container = "mp4" };
		// The source is read each time it is called, so it sees whatever boxes init holds at that
		// moment.
		store.HeaderSource = () => init.ToArray();
	}

	/// <summary>Raised when writing to the capture fails; the replay itself carries on.</summary>
	public event Action<Exception>? CaptureFailed;

	/// <summary>Every run still held, each with the boxes that go at its top — none before any boxes have arrived.</summary>
	public List<RingSnapshot> TakeRuns(int chunkCount)
	{
		lock (gate)
			return init.Length == 0 ? new List<RingSnapshot>() : store.TakeRuns(chunkCount, init.ToArray());
	}

	public void Reset(int keepChunks, bool keepPrevious = false)
	{
		lock (gate)
		{
			// The restart starts a new run, and the old one may be kept alongside it. (init is emptied in place rather than replaced: the header source holds a closure over the stream itself.)
			store.NewRun(init.ToArray(), keepPrevious && init.Length > 0, keepChunks);
			// Parsing starts over, so the next byte fed is read as the start of a box header. Any
			// partly read header is dropped.
			init.SetLength(0);
			headerLength = 0;
			remaining = 0;
			toInit = false;
			copyToCapture = false;
		}
	}

	/// <summary>
	/// Feed the bytes the encoder produced. Box headers are read as they arrive, which can be split across calls, and bodies do not have to arrive whole either — what is left of each body is counted down as it is written.
	/// </summary>
	public void Feed(byte[] buffer, int count)
	{
		lock (gate)
		{
			int offset = 0;
			while (offset < count)
			{
				if (remaining > 0)
				{
					int n = (int)Math.Min(remaining, count - offset);
					Write(buffer.AsSpan(offset, n));
					remaining -= n;
					offset += n;
					continue;
				}

				// A box header is eight bytes, or sixteen when the size field is 1 and a 64-bit size follows.
				int needed = headerLength < 8 ? 8 : BigEndian32(0) == 1 ? 16 : 8;
				int take = Math.Min(needed - headerLength, count - offset);
				Array.Copy(buffer, offset, header, headerLength, take);
				headerLength += take;
				offset += take;
				// An incomplete header stays in the header array, and the next Feed call finishes
				// it.
				if (headerLength < 8) break;
				uint size = BigEndian32(0);
				if (size == 1 && headerLength < 16) break;

				// A size of 0 means the box runs to the end of the stream. For example, a size of
				// 24 with an 8-byte header leaves 16 bytes of body.
				long length = size == 1 ? (long)BigEndian64(8) : size == 0 ? long.MaxValue : size;
				StartBox(Encoding.ASCII.GetString(header, 4, 4));
				// The header is written after StartBox, so it goes wherever that box's type sends
				// it. A moof header lands in the chunk it just began.
				Write(header.AsSpan(0, headerLength));
				// Math.Max keeps a size smaller than its own header from making remaining
				// negative.
				remaining = Math.Max(0, length - headerLength);
				headerLength = 0;
			}
		}
	}

	private void StartBox(string type)
	{
		switch (type)
		{
			// The top boxes go only to init and never to the capture, because StartCapture writes
			// init into the file itself.
			case "ftyp" or "moov":
				toInit = true;
				copyToCapture = false;
				break;
			case "moof":
				// Chunk times are local wall-clock times.
				store.StartChunk(DateTime.Now);
				toInit = false;
				copyToCapture = true;
				break;
			default:
				toInit = false;
				// Before the first moof there is no chunk, so a box like this is dropped; it
				// neither reaches the capture nor is kept in memory.
				copyToCapture = store.Current is not null;
				break;
		}
	}

	private void Write(ReadOnlySpan<byte> data)
	{
		if (toInit)
			init.Write(data);
		else
			store.Current?.Write(data);
		if (copyToCapture && capture is not null)
		{
			try
			{
				capture.Write(data);
			}
			catch (Exception exception) when (exception is IOException or ObjectDisposedException or UnauthorizedAccessException)
			{
				// The replay carries on — what this stops is only the capture.
				capture = null;
				CaptureFailed?.Invoke(exception);
			}
		}
	}

	private uint BigEndian32(int at) => (uint)header[at] << 24 | (uint)header[at + 1] << 16 | (uint)header[at + 2] << 8 | header[at + 3];

	private ulong BigEndian64(int at) => (ulong)BigEndian32(at) << 32 | BigEndian32(at + 4);

	public RingSnapshot Take(int chunkCount)
	{
		lock (gate)
			return store.Take(init.Length == 0 ? 0 : chunkCount, init.ToArray());
	}

	/// <summary>
	/// Begins writing the replay to disk as well as keeping it here, seeded with what is already held — the boxes at the top, then the current fragment so far — so that playing the file back begins at the same point the in-memory clip did. What is written afterwards is copied as it is fed in, rather than read back from memory later.
	/// </summary>
	public DateTime StartCapture(Stream destination)
	{
		lock (gate)
		{
			// Init, then the fragment so far, then the switch-over all happen under the lock. That
			// way no fed bytes fall between what is already held and what gets copied next.
			init.WriteTo(destination);
			store.Current?.WriteTo(destination);
			capture = destination;
			// The moment the file's own beginning corresponds to, so that where a marker fell inside what has been recorded can be worked out afterwards from when it was made.
			return store.Current?.Started ?? DateTime.Now;
		}
	}

	/// <summary>Stops copying into the file — the caller closes it.</summary>
	public void StopCapture()
	{
		lock (gate)
		{
			// A failed flush is ignored; capture is cleared either way.
			try { capture?.Flush(); }
			catch (Exception exception) when (exception is IOException or ObjectDisposedException) { }
			capture = null;
		}
	}
}
