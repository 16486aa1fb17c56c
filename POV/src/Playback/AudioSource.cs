namespace POV.Playback;

using System.Runtime.InteropServices;
using FFmpeg.AutoGen;

/// <summary>The clip's sound, in the shape the sound card wants: 48 kHz, stereo, floats.</summary>
public sealed unsafe class AudioSource : IDisposable
{
	public const int Rate = 48000;
	const int Channels = 2;

	// One per audio stream, with its own decoder, resampler and queue of converted samples.
	// Its gain moves toward the target it is given.
	sealed class Track
	{
		public int Stream;
		public AVCodecContext* Codec;
		public SwrContext* Resampler;
		public AVRational TimeBase;
		/// <summary>
		/// Count is in floats, two per frame; Start is the frame number of the first frame in Fifo.
		/// </summary>
		public int Count;
		public long Start;
		public bool Ended;
		public float Gain, Target;
		public string Title = "";
		public float[] Fifo = new float[Rate * Channels]; // one second to start with, grown on demand
	}

	readonly List<Track> tracks = [];

	public IReadOnlyList<string> Titles { get; }
	public int TrackCount => tracks.Count;

	public AudioSource(string path)
	{
		AVFormatContext* format = null;
		var opened = ffmpeg.avformat_open_input(&format, path, null, null);
		if (opened < 0) throw new InvalidOperationException($"couldn't open the clip's sound: {Native.Error(opened)}");
		this.format = format;
		ffmpeg.avformat_find_stream_info(format, null);
		// The container's start time is taken off every timestamp, so the clip starts at zero.
		startSeconds = format->start_time != ffmpeg.AV_NOPTS_VALUE ? format->start_time / 1e6 : 0;

		var titles = new List<string>();
		for (var i = 0; i < (int)format->nb_streams; i++)
		{
			var stream = format->streams[i];
			if (stream->codecpar->codec_type != AVMediaType.AVMEDIA_TYPE_AUDIO)
			{
				stream->discard = AVDiscard.AVDISCARD_ALL; // nothing but the sound is read
				continue;
			}
			var decoder = ffmpeg.avcodec_find_decoder(stream->codecpar->codec_id);
			if (decoder == null) continue;
			var codec = ffmpeg.avcodec_alloc_context3(decoder);
			ffmpeg.avcodec_parameters_to_context(codec, stream->codecpar);
			codec->pkt_timebase = stream->time_base;
			if (ffmpeg.avcodec_open2(codec, decoder, null) < 0)
			{
				ffmpeg.avcodec_free_context(&codec);
				continue;
			}
			// An MP4 with no title names its handler "SoundHandler", which is no name,
			// so that one gets a number too.
			var title = Tag(stream->metadata, "title") ?? Tag(stream->metadata, "handler_name") ?? $"Track {tracks.Count + 1}";
			if (title is "SoundHandler" or "Sound Handler") title = $"Track {tracks.Count + 1}";
			// Only the first track starts audible; the rest stay at 0 until SetGains raises them.
			tracks.Add(new Track { Stream = i, Codec = codec, TimeBase = stream->time_base, Title = title, Gain = tracks.Count == 0 ? 1 : 0, Target = tracks.Count == 0 ? 1 : 0 });
			titles.Add(title);
		}
		Titles = titles;
		packet = ffmpeg.av_packet_alloc();
		frame = ffmpeg.av_frame_alloc();
	}

	/// <summary>The gains the arbiter worked out, one per track, in file order.</summary>
	public void SetGains(IReadOnlyList<float> gains)
	{
		for (var i = 0; i < tracks.Count; i++)
			tracks[i].Target = i < gains.Count ? MathF.Max(0, gains[i]) : 0;
	}

	// A stream's metadata value for a key, or null where there is none.
	static string? Tag(AVDictionary* metadata, string key)
	{
		var entry = ffmpeg.av_dict_get(metadata, key, null, 0);
		return entry != null ? Marshal.PtrToStringUTF8((nint)entry->value) : null;
	}

	AVFormatContext* format;
	AVPacket* packet;
	AVFrame* frame;
	readonly double startSeconds;

	long position; // the next frame the arbiter wants
	bool readEnded;

	public void Seek(double seconds)
	{
		seconds = Math.Max(0, seconds);
		// Microseconds on the container's clock: 10 s into a clip starting at 1.4 s seeks to 11
		// 400 000.
		var target = (long)((seconds + startSeconds) * 1e6);
		ffmpeg.av_seek_frame(format, -1, target, ffmpeg.AVSEEK_FLAG_BACKWARD); // backwards to a keyframe
		foreach (var track in tracks)
		{
			ffmpeg.avcodec_flush_buffers(track.Codec);
			track.Count = 0;
			track.Ended = false;
			// The gain jumps to its target here, since there is no earlier sound to fade from.
			track.Gain = track.Target;
		}
		// In frames: 10 s gives 480 000.
		position = (long)Math.Round(seconds * Rate);
		foreach (var track in tracks) track.Start = position;
		readEnded = false;
	}

	/// <summary>
	/// A clip with no audio tracks is ended from the start.
	/// </summary>
	public bool Ended => tracks.TrueForAll(t => t.Ended && t.Count == 0) || tracks.Count == 0;

	/// <summary>
	/// Mixes the tracks into what the sound card was given, each at its gain, limits the sum,
	/// and moves the play position on.
	///
	/// Returns how many frames it actually gave, which is all of them until the end comes.
	/// </summary>
	public int Mix(Span<float> output, int frames)
	{
		var need = position + frames;
		foreach (var track in tracks)
			while (!track.Ended && track.Start + track.Count / 2 < need) DecodeMore();
		// At the end only what the tracks still hold is given, with no silence padded on.
		var available = 0L;
		foreach (var track in tracks)
			available = Math.Max(available, track.Count == 0 ? 0 : track.Start + track.Count / 2 - position);
		if (Ended) frames = (int)Math.Clamp(available, 0, frames);

		output[..(frames * Channels)].Clear();
		foreach (var track in tracks)
		{
			// A gain change is 10 ms to work through rather than one step in loudness.
			var gain = track.Gain;
			var offset = position - track.Start;
			for (var i = 0; i < frames; i++)
			{
				// Steps of 1/480 per frame, so a move from 0 to 1 takes 480 frames, 10 ms.
				if (gain != track.Target) gain = gain < track.Target ? MathF.Min(track.Target, gain + 1f / (Rate / 100f)) : MathF.Max(track.Target, gain - 1f / (Rate / 100f));
				var at = offset + i;
				// Frames before the track's queue or not yet decoded stay silent; at gain 0 the
				// ramp still advances.
				if (at < 0 || at * Channels + 1 >= track.Count || gain == 0) continue;
				output[i * Channels] += track.Fifo[at * Channels] * gain;
				output[i * Channels + 1] += track.Fifo[at * Channels + 1] * gain;
			}
			track.Gain = gain;
			// What was mixed, and anything before it, is taken off the track's queue.
			var consumed = Math.Clamp(offset + frames, 0, track.Count / 2);
			if (consumed > 0)
			{
				Array.Copy(track.Fifo, consumed * Channels, track.Fifo, 0, track.Count - consumed * Channels);
				track.Count -= (int)(consumed * Channels);
				track.Start += consumed;
			}
		}
		// Summed tracks can go over full scale. Below 0.9 the signal passes straight; above it
		// it is bent onto a curve that stays under 1.
		for (var i = 0; i < frames * Channels; i++) output[i] = Limit(output[i]);
		position += frames;
		return frames;
	}

	public static float Limit(float x)
	{
		var a = Math.Abs(x);
		if (a <= 0.9f) return x;
		// Continuous at 0.9 and never reaching 1: an input of 1.0 gives 0.9 + 0.1 × tanh(1) ≈
		// 0.976.
		var over = 0.9f + 0.1f * MathF.Tanh((a - 0.9f) / 0.1f);
		return x < 0 ? -over : over;
	}

	public double PositionSeconds => position / (double)Rate;

	void DecodeMore()
	{
		if (readEnded)
		{
			// Decoders were already drained when reading ended, so each track only needs marking.
			foreach (var track in tracks) track.Ended = true;
			return;
		}
		if (ffmpeg.av_read_frame(format, packet) < 0)
		{
			readEnded = true;
			foreach (var track in tracks)
			{
				// A null packet puts the decoder into draining, so it hands over the frames it
				// still holds.
				ffmpeg.avcodec_send_packet(track.Codec, null);
				Drain(track);
				track.Ended = true;
			}
			return;
		}
		// Packets from streams with no track, such as ones without a decoder, are dropped.
		var owner = tracks.Find(t => t.Stream == packet->stream_index);
		if (owner != null && ffmpeg.avcodec_send_packet(owner.Codec, packet) >= 0)
			Drain(owner);
		ffmpeg.av_packet_unref(packet);
	}

	void Drain(Track track)
	{
		while (ffmpeg.avcodec_receive_frame(track.Codec, frame) >= 0)
		{
			Append(track, frame);
			ffmpeg.av_frame_unref(frame);
		}
	}

	void Append(Track track, AVFrame* f)
	{
		if (track.Resampler == null)
		{
			SwrContext* resampler = null;
			// Stereo out, from the frame's own layout in, so a surround track is downmixed.
			AVChannelLayout stereo;
			ffmpeg.av_channel_layout_default(&stereo, Channels);
			var input = f->ch_layout;
			ffmpeg.swr_alloc_set_opts2(&resampler, &stereo, AVSampleFormat.AV_SAMPLE_FMT_FLT, Rate,
				&input, (AVSampleFormat)f->format, f->sample_rate, 0, null);
			// If the resampler can't be made, the frame is dropped and the next frame tries again.
			if (resampler == null || ffmpeg.swr_init(resampler) < 0) return;
			track.Resampler = resampler;
		}

		var pts = f->best_effort_timestamp != ffmpeg.AV_NOPTS_VALUE ? f->best_effort_timestamp : f->pts;
		// Frames on the clip's zero-based timeline: pts 90 000 in 1/90 000 with no start offset
		// gives 48 000.
		var start = (long)Math.Round(((pts * ffmpeg.av_q2d(track.TimeBase)) - startSeconds) * Rate);

		// Output room for the rate change plus slack for samples the resampler held back: 1024
		// samples at 44.1 kHz gives 1114 + 256 frames.
		var capacity = (int)(f->nb_samples * (long)Rate / Math.Max(1, f->sample_rate)) + 256;
		var converted = new float[capacity * Channels];
		int written;
		fixed (float* destination = converted)
		{
			var output = (byte*)destination;
			written = ffmpeg.swr_convert(track.Resampler, &output, capacity, f->extended_data, f->nb_samples);
		}
		if (written <= 0) return;

		// Where the track's queue ends: a frame that starts past it leaves a gap, one that
		// starts before it overlaps what is there.
		var end = track.Start + track.Count / 2;
		// An empty queue restarts at the frame's own time, so a seek or a first frame leaves no
		// gap.
		if (track.Count == 0) { track.Start = start; end = start; }

		var skipped = 0;
		// 48 frames, 1 ms, of drift either way is let through as joined.
		if (start > end + Rate / 1000)
			Pad(track, start - end); // a gap, so the sound waits rather than everything after moving
		else if (start < end - Rate / 1000)
			skipped = (int)Math.Min(written, end - start); // an overlap, so what is already there is kept

		Ensure(track, (written - skipped) * Channels);
		Array.Copy(converted, skipped * Channels, track.Fifo, track.Count, (written - skipped) * Channels);
		track.Count += (written - skipped) * Channels;

		// What lies before the play head is dropped.
		if (track.Start < position && track.Count / 2 > 0)
		{
			var shed = Math.Min(position - track.Start, track.Count / 2);
			Array.Copy(track.Fifo, shed * Channels, track.Fifo, 0, track.Count - shed * Channels);
			track.Count -= (int)(shed * Channels);
			track.Start += shed;
		}
	}

	static void Pad(Track track, long frames)
	{
		// A pad of at most 480 000 frames.
		frames = Math.Min(frames, Rate * 10); // one real gap is far below this
		Ensure(track, (int)frames * Channels);
		Array.Clear(track.Fifo, track.Count, (int)frames * Channels);
		track.Count += (int)frames * Channels;
	}
	static void Ensure(Track track, int more)
	{
		if (track.Count + more <= track.Fifo.Length) return;
		// Doubling keeps the copies from growing with every frame appended.
		Array.Resize(ref track.Fifo, Math.Max(track.Fifo.Length * 2, track.Count + more));
	}

	public void Dispose()
	{
		foreach (var track in tracks)
		{
			var codec = track.Codec;
			ffmpeg.avcodec_free_context(&codec);
			var resampler = track.Resampler;
			if (resampler != null) ffmpeg.swr_free(&resampler);
		}
		tracks.Clear();
		// Passed by address so the free functions can null the fields they free.
		fixed (AVPacket** p = &packet) ffmpeg.av_packet_free(p);
		fixed (AVFrame** f = &frame) ffmpeg.av_frame_free(f);
		fixed (AVFormatContext** fc = &format) ffmpeg.avformat_close_input(fc);
	}
}
