namespace POV.Playback;

using System.Diagnostics;
using NAudio.Wave;

/// <summary>
/// The sound card, through WASAPI in shared mode, event-driven with a 50 ms latency.
/// </summary>
public sealed class WasapiAudioOut : IAudioOut
{
	WasapiOut? output;
	long bytesPerSecond;

	public event Action<Exception?>? Stopped;

	public void Init(Func<float[], int, int, int> read)
	{
		OnBackground(() =>
		{
			output = new WasapiOut(NAudio.CoreAudioApi.AudioClientShareMode.Shared, true, 50);
			output.PlaybackStopped += (_, e) => Stopped?.Invoke(e.Exception);
			output.Init(new Provider((buffer, offset, count) =>
			{
				var n = read(buffer, offset, count);
				Sample();
				return n;
			}));
			bytesPerSecond = output.OutputWaveFormat.AverageBytesPerSecond;
		});
	}

	// The device's position, taken each time it asks for more, so PlayedSeconds can carry on
	// from it between reads.
	void Sample()
	{
		var o = output;
		// bytesPerSecond stays 0 until Init has read the device format, so there is nothing to
		// divide by before that.
		if (o == null || bytesPerSecond == 0) return;
		try
		{
			var seconds = (double)o.GetPosition() / bytesPerSecond;
			lock (gate)
			{
				position = seconds;
				positionAt = Stopwatch.GetTimestamp();
			}
		}
		catch (Exception) { }
	}

	// The last position taken and when it was taken.
	readonly object gate = new();
	double position;
	long positionAt;
	volatile bool playing;

	public void Play()
	{
		// Restarting the stamp keeps the time spent paused out of the carried position.
		lock (gate) positionAt = Stopwatch.GetTimestamp();
		playing = true;
		Later(() => output?.Play());
	}

	public void Pause()
	{
		lock (gate)
		{
			// The carried position is frozen here, so PlayedSeconds holds still while paused and
			// resumes from it.
			position = Carried();
			positionAt = Stopwatch.GetTimestamp();
		}
		playing = false;
		Later(() => output?.Pause());
	}

	public double PlayedSeconds { get { lock (gate) return playing ? Carried() : position; } }

	/// <summary>
	/// Carrying on stops 100 ms past the last sample, so a device that stops asking can't run the
	/// clock far ahead; 12.0 s taken 0.3 s ago reads 12.1.
	/// </summary>
	double Carried() => position + Math.Min(0.1, Stopwatch.GetElapsedTime(positionAt).TotalSeconds);

	// The device is set up on a background thread that is waited for, and the calls that
	// follow run one after another, in the order they came, off the calling thread.
	readonly object queueGate = new();
	Task queue = Task.CompletedTask;

	void Later(Action action)
	{
		// Each call is chained after the previous one, so Play and Pause reach the device in the
		// order they were made.
		lock (queueGate) queue = queue.ContinueWith(_ =>
		{
			try { action(); } catch (Exception ex) { Stopped?.Invoke(ex); }
		}, TaskScheduler.Default);
	}

	static void OnBackground(Action action)
	{
		var task = Task.Run(action);
		// Init waits at most 2 s; a failure within that time is rethrown as its own exception
		// rather than wrapped.
		if (!task.Wait(TimeSpan.FromSeconds(2))) return;
		if (task.Exception is { } e) throw e.InnerException ?? e;
	}

	public void Dispose()
	{
		var o = output;
		// Cleared first so a Sample still running finds no device.
		output = null;
		playing = false;
		if (o == null) return;
		// Stopping can wait on the device, so it is done off the calling thread.
		Task.Run(() =>
		{
			try { o.Stop(); o.Dispose(); } catch (Exception) { }
		});
	}

	sealed class Provider(Func<float[], int, int, int> read) : ISampleProvider
	{
		public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(AudioSource.Rate, 2);
		public int Read(float[] buffer, int offset, int count) => read(buffer, offset, count);
	}
}
