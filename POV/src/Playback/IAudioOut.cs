namespace POV.Playback;

/// <summary>What the clock and the picture need from whatever is playing the sound.</summary>
public interface IAudioOut : IDisposable
{
	/// <summary>read fills the buffer from offset with up to count stereo samples, and returns how many it filled.</summary>
	void Init(Func<float[], int, int, int> read);
	void Play();
	void Pause();
	double PlayedSeconds { get; }
	event Action<Exception?>? Stopped;
}

/// <summary>
/// A sound card that takes 480 frames at a time while it has been told to play,
/// and keeps what it was given so the tests can hear what came out of it.
///
/// It stands in for WASAPI in the tests, which is why its clock is what the consumption says it is.
/// </summary>
public sealed class FakeAudioOut : IAudioOut
{
	readonly List<float> heard = [];
	Func<float[], int, int, int>? read;
	Thread? thread;
	volatile bool playing, stop;
	long consumed;

	public event Action<Exception?>? Stopped;

	public void Init(Func<float[], int, int, int> source)
	{
		read = source;
		thread = new Thread(Loop) { IsBackground = true, Name = "FakeSoundCard" };
		thread.Start();
	}

	void Loop()
	{
		// 48000 / 100 × 2 = 960 floats, 480 stereo frames.
		var buffer = new float[AudioSource.Rate / 100 * 2]; // one 10 ms transfer
		var waited = System.Diagnostics.Stopwatch.StartNew();
		long given = 0;
		while (!stop)
		{
			// The pacing restarts while paused, so resuming doesn't deliver a burst to catch up
			// the paused time.
			if (!playing) { Thread.Sleep(2); waited.Restart(); given = 0; continue; }
			// It takes another 10 ms each time the clock has carried another 10 ms,
			// and takes no more than that.
			if ((long)(waited.Elapsed.TotalSeconds * AudioSource.Rate) < given) { Thread.Sleep(1); continue; }
			// The whole 480 frames are kept and counted whatever read returns.
			read!(buffer, 0, buffer.Length);
			lock (heard) heard.AddRange(buffer);
			Interlocked.Add(ref consumed, AudioSource.Rate / 100);
			given += AudioSource.Rate / 100;
		}
		// Stopped is raised with no exception once Dispose has asked the loop to end.
		Stopped?.Invoke(null);
	}

	public void Play() => playing = true;
	public void Pause() => playing = false;
	/// <summary>
	/// The clock moves in 10 ms steps, by what was taken, not by wall time.
	/// </summary>
	public double PlayedSeconds => Interlocked.Read(ref consumed) / (double)AudioSource.Rate;
	public float[] Heard() { lock (heard) return [.. heard]; }

	/// <summary>
	/// Only asks the loop to stop; the thread isn't waited for.
	/// </summary>
	public void Dispose() => stop = true;
}
