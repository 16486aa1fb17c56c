using System;
using System.Buffers;
using System.Runtime.InteropServices;
using FFmpeg.AutoGen;

namespace POV.Playback
{
    /// <summary>
    /// One video stream of a clip, opened, decoded and turned into BGRA pictures by ffmpeg. The graphics
    /// card decodes when it can; when it can't, the clip is opened again and decoded on the processor.
    /// </summary>
    public sealed class VideoSource : IDisposable
    {
        unsafe AVFormatContext* format;
        unsafe AVCodecContext* codec;
        unsafe AVBufferRef* hardware;
        unsafe AVPacket* packet;
        unsafe AVFrame* frame, software, scaled;
        unsafe SwsContext* scaler;
        int stream;
        AVRational timeBase;
        double startSeconds;
        bool draining, ended;
        readonly string path;
        readonly bool camera;

        public double Duration { get; private set; }
        public int Width { get; private set; }
        public int Height { get; private set; }
        public double FrameRate { get; private set; }
        /// <summary>
        /// True while a device reference is held; after falling back to the processor it reads
        /// false.
        /// </summary>
        public unsafe bool Hardware => hardware != null;
        public string CodecName { get; private set; } = "";

        /// <summary>
        /// Any decode value but "cpu" tries the graphics card first. Throws when the clip, the
        /// stream or a decoder can't be had.
        /// </summary>
        public VideoSource(string path, string decode = "auto", bool camera = false)
        {
            this.path = path;
            this.camera = camera;
            Open(tryHardware: decode != "cpu");
        }

        // The camera is a video stream of its own, named "Camera" in its title or handler name. Without such
        // a name the second video stream is taken.
        unsafe int CameraStream()
        {
            int secondVideo = -1, videoStreams = 0;
            for (int i = 0; i < (int)format->nb_streams; i++)
            {
                var candidate = format->streams[i];
                if (candidate->codecpar->codec_type != AVMediaType.AVMEDIA_TYPE_VIDEO) continue;
                if ((candidate->disposition & ffmpeg.AV_DISPOSITION_ATTACHED_PIC) != 0) continue;    // attached pictures aren't this
                // videoStreams counts the video streams seen before this one, so the test is true on
                // the second.
                if (videoStreams++ == 1) secondVideo = i;
                foreach (var name in new[] { "title", "handler_name" })
                {
                    var word = ffmpeg.av_dict_get(candidate->metadata, name, null, 0);
                    if (word != null && Marshal.PtrToStringUTF8((IntPtr)word->value) == "Camera") return i;
                }
            }
            // -1 when no stream is named and there are fewer than two; Open reports that as no
            // camera.
            return secondVideo;
        }

        unsafe void Open(bool tryHardware)
        {
            AVFormatContext* opening = null;
            var status = ffmpeg.avformat_open_input(&opening, path, null, null);
            if (status < 0) throw new InvalidOperationException("couldn't open the clip: " + Native.Error(status));
            format = opening;
            ffmpeg.avformat_find_stream_info(format, null);

            // path and camera never change, so a reopen picks the same stream again.
            stream = camera ? CameraStream()
                            : ffmpeg.av_find_best_stream(format, AVMediaType.AVMEDIA_TYPE_VIDEO, -1, -1, null, 0);
            if (stream < 0) throw new InvalidOperationException(camera ? "the clip has no camera" : "the clip has no video");
            var video = format->streams[stream];
            timeBase = video->time_base;
            // Where the file's timestamps begin; the times handed out and taken in count from there.
            startSeconds = format->start_time != ffmpeg.AV_NOPTS_VALUE ? format->start_time / 1000000.0
                         : video->start_time != ffmpeg.AV_NOPTS_VALUE ? video->start_time * ffmpeg.av_q2d(timeBase) : 0;
            var parameters = video->codecpar;
            Width = parameters->width;
            Height = parameters->height;

            var rate = video->avg_frame_rate.num > 0 ? video->avg_frame_rate : video->r_frame_rate;
            // Average rate first, then the stream's base rate; 60 when neither has a denominator.
            // 30000/1001 gives 29.97.
            FrameRate = rate.den > 0 ? (double)rate.num / rate.den : 60.0;
            // The container counts in microseconds: 90,500,000 gives 90.5 s. An unknown length
            // leaves 0.
            Duration = format->duration > 0 ? format->duration / 1000000.0
                     : video->duration > 0 ? video->duration * ffmpeg.av_q2d(timeBase) : 0;
            // AV1 on the processor goes through libdav1d.
            var av1 = parameters->codec_id == AVCodecID.AV_CODEC_ID_AV1 && !tryHardware;
            var name = av1 ? "libdav1d" : ffmpeg.avcodec_get_name(parameters->codec_id);

            var decoder = ffmpeg.avcodec_find_decoder_by_name(name);
            if (decoder == null) throw new InvalidOperationException("no decoder for " + name);
            CodecName = name;

            codec = ffmpeg.avcodec_alloc_context3(decoder);
            ffmpeg.avcodec_parameters_to_context(codec, parameters);
            // The decoder gets the same time base that Next and Seek convert with.
            codec->pkt_timebase = timeBase;

            if (tryHardware)
            {
                // Without a device, AV1 opens again on the processor so libdav1d is chosen; other
                // codecs go on without a device. Each Reopen is followed by return, because Close
                // has freed the codec this call set up.
                hardware = Native.AcquireHardware();
                // The decoder takes its own reference; the one in hardware stays ours and is
                // released in Close.
                if (hardware != null) codec->hw_device_ctx = ffmpeg.av_buffer_ref(hardware);
                else if (parameters->codec_id == AVCodecID.AV_CODEC_ID_AV1) { Reopen(false); return; }
                // else: decodes on the processor
            }
            codec->thread_count = 0;                   // as many threads as ffmpeg picks
            status = ffmpeg.avcodec_open2(codec, decoder, null);
            if (status < 0 && tryHardware) { Reopen(false); return; }   // this card's driver wouldn't
            if (status < 0) throw new InvalidOperationException("couldn't start the " + name + " decoder: " + Native.Error(status));

            // Allocated only once a decoder has opened.
            packet = ffmpeg.av_packet_alloc();
            frame = ffmpeg.av_frame_alloc();
            software = ffmpeg.av_frame_alloc();
            scaled = ffmpeg.av_frame_alloc();
        }

        /// <summary>
        /// Frees everything Open built, then builds it again from path.
        /// </summary>
        void Reopen(bool tryHardware)
        {
            Close();
            Open(tryHardware);
        }

        /// <summary>
        /// 10 s with startSeconds 1.4 in a 1/1000 base gives 11400. The jump lands on a keyframe at
        /// or before the target, so Next can return earlier pictures first.
        /// </summary>
        public unsafe void Seek(double seconds)
        {
            var target = (long)((Math.Max(0, seconds) + startSeconds) / ffmpeg.av_q2d(timeBase));
            ffmpeg.av_seek_frame(format, stream, target, ffmpeg.AVSEEK_FLAG_BACKWARD);
            // Drops pictures held from before the jump; clearing the flags lets a clip that had
            // ended decode again.
            ffmpeg.avcodec_flush_buffers(codec);
            draining = false; ended = false;
        }

        // Decodes the next picture and gives its time in seconds into the clip, or null at the end.
        public unsafe double? Next()
        {
            while (!ended)
            {
                var received = ffmpeg.avcodec_receive_frame(codec, frame);
                // Best-effort timestamp first, pts when it has none. 11400 at 1/1000 with
                // startSeconds 1.4 gives 10.0.
                if (received >= 0) return ((frame->best_effort_timestamp != ffmpeg.AV_NOPTS_VALUE ? frame->best_effort_timestamp : frame->pts)) * ffmpeg.av_q2d(timeBase) - startSeconds;
                if (received == ffmpeg.AVERROR_EOF) { ended = true; return null; }
                // Any other error: the card's decoder is swapped for the processor's; on the
                // processor it's thrown.
                if (received != ffmpeg.AVERROR(ffmpeg.EAGAIN))
                {
                    if (HardwareFailed()) continue;                                 // opened again on the processor
                    throw new InvalidOperationException("decoding failed: " + Native.Error(received));
                }
                // The decoder was already told the input ended, so nothing more will come.
                if (draining) { ended = true; return null; }

                while (true)
                {
                    var read = ffmpeg.av_read_frame(format, packet);
                    // End of input or a read error: a null packet makes the decoder give out the
                    // pictures it still holds.
                    if (read < 0) { ffmpeg.avcodec_send_packet(codec, null); draining = true; break; }
                    // Audio and other streams are dropped; unref frees the packet's data before
                    // it's read into again.
                    if (packet->stream_index != stream) { ffmpeg.av_packet_unref(packet); continue; }
                    // One packet per pass, then back to asking for a picture.
                    var sent = ffmpeg.avcodec_send_packet(codec, packet);
                    ffmpeg.av_packet_unref(packet);
                    if (sent >= 0 || sent == ffmpeg.AVERROR(ffmpeg.EAGAIN) || sent == ffmpeg.AVERROR_INVALIDDATA) break;
                    if (HardwareFailed()) break;                                    // start it again on its own
                    break;
                }
            }
            return null;
        }

        // The card's decoder failed on this clip. Open it again on the processor and go on from the
        // last picture that was converted.
        unsafe bool HardwareFailed()
        {
            // Already on the processor: the caller throws instead.
            if (hardware == null) return false;
            // A reopen starts at the beginning, so the position comes back from the last converted
            // picture, or 0 if none was converted yet.
            var where = lastTime;
            Reopen(tryHardware: false);
            Seek(where);
            return true;
        }

        double lastTime;

        // The picture last decoded, as BGRA at the size asked for. The pixels are rented from the shared
        // pool and belong to whoever holds the returned frame.
        public unsafe VideoFrame Convert(double time, int width, int height)
        {
            // Only Convert records the time, so a fallback resumes from the last picture
            // converted, not the last decoded.
            lastTime = time;
            var from = frame;
            // A card's picture lives in its memory; it's copied to a system frame with its
            // timestamps and colour tags before conversion.
            if (frame->hw_frames_ctx != null)
            {
                ffmpeg.av_frame_unref(software);
                var copied = ffmpeg.av_hwframe_transfer_data(software, frame, 0);
                if (copied < 0) throw new InvalidOperationException("copying the picture from the graphics card failed: " + Native.Error(copied));
                ffmpeg.av_frame_copy_props(software, frame);
                from = software;
            }
            // Untagged pictures: HD sizes count as BT.709, smaller ones as BT.470BG, and the range as limited.
            if (from->colorspace == AVColorSpace.AVCOL_SPC_UNSPECIFIED)
                from->colorspace = from->height >= 720 ? AVColorSpace.AVCOL_SPC_BT709 : AVColorSpace.AVCOL_SPC_BT470BG;
            if (from->color_range == AVColorRange.AVCOL_RANGE_UNSPECIFIED)
                from->color_range = AVColorRange.AVCOL_RANGE_MPEG;

            // Unref resets the fields, so format and size are set after it; sws_scale_frame then
            // allocates the buffer.
            ffmpeg.av_frame_unref(scaled);
            scaled->format = (int)AVPixelFormat.AV_PIX_FMT_BGRA;
            scaled->width = width;
            scaled->height = height;
            // Full-range RGB out, so each channel spans 0 to 255.
            scaled->color_range = AVColorRange.AVCOL_RANGE_JPEG;
            scaled->colorspace = AVColorSpace.AVCOL_SPC_RGB;
            // One scaler, reused on every call.
            if (scaler == null) scaler = ffmpeg.sws_alloc_context();
            var status = ffmpeg.sws_scale_frame(scaler, scaled, from);
            if (status < 0) throw new InvalidOperationException("converting the picture failed: " + Native.Error(status));

            // Rows are packed tight: 1280 wide gives 5120 bytes a row, 3,686,400 for 720 rows. The
            // scaled frame's linesize may carry padding, hence the copy row by row. Rent can
            // return a longer array, so readers go by Stride and Height, not Pixels.Length.
            var stride = width * 4;
            var result = new VideoFrame
            {
                Time = time, Width = width, Height = height, Stride = stride,
                Pixels = ArrayPool<byte>.Shared.Rent(stride * height)
            };
            fixed (byte* pixels = result.Pixels)
            {
                var source = scaled->data[0];
                for (int row = 0; row < height; row++)
                    Buffer.MemoryCopy(source + (long)row * scaled->linesize[0], pixels + (long)row * stride, stride, stride);
            }
            // The system copy isn't kept between calls.
            if (from == software) ffmpeg.av_frame_unref(software);
            return result;
        }

        /// <summary>
        /// Frames, packet and decoder go before the device and the input they use. The ffmpeg free
        /// calls null their fields, so a second Close frees nothing twice.
        /// </summary>
        unsafe void Close()
        {
            if (scaler != null)
                { ffmpeg.sws_freeContext(scaler); scaler = null; }
            fixed (AVFrame** decoded = &frame) ffmpeg.av_frame_free(decoded);
            fixed (AVFrame** copied = &software) ffmpeg.av_frame_free(copied);
            fixed (AVFrame** converted = &scaled) ffmpeg.av_frame_free(converted);
            fixed (AVPacket** reading = &packet) ffmpeg.av_packet_free(reading);
            fixed (AVCodecContext** decoding = &codec) ffmpeg.avcodec_free_context(decoding);
            fixed (AVBufferRef** device = &hardware) Native.ReleaseHardware(device);
            fixed (AVFormatContext** opened = &format) ffmpeg.avformat_close_input(opened);
        }

        public void Dispose() => Close();
    }
}
