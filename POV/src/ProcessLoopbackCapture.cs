using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using NAudio.Wasapi.CoreAudioApi.Interfaces;
using NAudio.Wave;

namespace POV;

/// <summary>
/// Records what one program plays (with the programs it started), or everything the PC plays but
/// that program: Windows' per-process loopback (Windows 10 2004 and later), which NAudio's
/// loopback capture doesn't offer. Hands over 48 kHz stereo float, like any other
/// <see cref="IWaveIn"/>.
/// </summary>
public sealed class ProcessLoopbackCapture : IWaveIn
{
    const string VirtualDevice = "VAD\\Process_Loopback";
    static readonly Guid AudioClientId = new("1CB9AD4C-DBFA-4c32-B178-C2F568A703B2");
    /// <summary>The audio engine's buffer: 200 ms, in 100 ns units.</summary>
    const long BufferDuration = 2_000_000;

    readonly AudioClient client;
    readonly int processId;
    Thread? thread;
    volatile bool stopping;
    bool disposed;

    public event EventHandler<WaveInEventArgs>? DataAvailable;
    public event EventHandler<StoppedEventArgs>? RecordingStopped;

    /// <summary>Process loopback can't be asked for its format: this one is given.</summary>
    public WaveFormat WaveFormat { get; set; } = WaveFormat.CreateIeeeFloatWaveFormat(48000, 2);

    ProcessLoopbackCapture(AudioClient client, int processId)
    {
        this.client = client;
        this.processId = processId;
    }

    /// <summary>A capture of <paramref name="processId"/>'s sound and its children's, or, when
    /// <paramref name="exclude"/>, of all the sound the PC plays except theirs. Throws COMException
    /// when Windows refuses, TimeoutException when it doesn't answer.</summary>
    public static async Task<ProcessLoopbackCapture> CreateAsync(int processId, bool exclude = false)
    {
        var parameters = new ActivationParams
        {
            ActivationType = 1, // AUDIOCLIENT_ACTIVATION_TYPE_PROCESS_LOOPBACK
            TargetProcessId = (uint)processId,
            LoopbackMode = exclude ? 1 : 0, // EXCLUDE_ / INCLUDE_TARGET_PROCESS_TREE
        };
        IntPtr blob = Marshal.AllocHGlobal(Marshal.SizeOf<ActivationParams>());
        IntPtr variant = Marshal.AllocHGlobal(Marshal.SizeOf<BlobVariant>());
        try
        {
            Marshal.StructureToPtr(parameters, blob, false);
            Marshal.StructureToPtr(new BlobVariant { Type = 65 /* VT_BLOB */, Size = (uint)Marshal.SizeOf<ActivationParams>(), Data = blob }, variant, false);
            var done = new Completion();
            // Activated off the caller's thread: the call wants an MTA thread, and a UI thread isn't.
            await Task.Run(() => ActivateAudioInterfaceAsync(VirtualDevice, AudioClientId, variant, done, out _));
            var finished = await Task.WhenAny(done.Result.Task, Task.Delay(TimeSpan.FromSeconds(5)));
            if (finished != done.Result.Task) throw new TimeoutException("Windows didn't open the program's sound in time.");
            var client = new AudioClient(await done.Result.Task);
            var capture = new ProcessLoopbackCapture(client, processId);
            try
            {
                client.Initialize(AudioClientShareMode.Shared,
                    AudioClientStreamFlags.Loopback | AudioClientStreamFlags.EventCallback
                    | AudioClientStreamFlags.AutoConvertPcm | AudioClientStreamFlags.SrcDefaultQuality,
                    BufferDuration, 0, capture.WaveFormat, Guid.Empty);
            }
            catch
            {
                client.Dispose();
                throw;
            }
            return capture;
        }
        finally
        {
            Marshal.FreeHGlobal(variant);
            Marshal.FreeHGlobal(blob);
        }
    }

    public void StartRecording()
    {
        if (thread != null) return;
        stopping = false;
        thread = new Thread(CaptureLoop) { IsBackground = true, Priority = ThreadPriority.AboveNormal, Name = $"ProcessLoopback {processId}" };
        thread.Start();
    }

    public void StopRecording()
    {
        stopping = true;
        var running = thread;
        if (running != null && running != Thread.CurrentThread) running.Join(2000);
        thread = null;
    }

    void CaptureLoop()
    {
        Exception? error = null;
        var buffer = new byte[WaveFormat.AverageBytesPerSecond];
        int blockAlign = WaveFormat.BlockAlign;
        using var ready = new EventWaitHandle(false, EventResetMode.AutoReset);
        try
        {
            client.SetEventHandle(ready.SafeWaitHandle.DangerousGetHandle());
            var capture = client.AudioCaptureClient;
            client.Start();
            while (!stopping)
            {
                // Silence sends no packets at all, so the wait times out and looks again.
                ready.WaitOne(100);
                int packet;
                while (!stopping && (packet = capture.GetNextPacketSize()) > 0)
                {
                    IntPtr data = capture.GetBuffer(out int frames, out AudioClientBufferFlags flags);
                    int bytes = frames * blockAlign;
                    if (buffer.Length < bytes) buffer = new byte[bytes];
                    if ((flags & AudioClientBufferFlags.Silent) != 0) Array.Clear(buffer, 0, bytes);
                    else Marshal.Copy(data, buffer, 0, bytes);
                    capture.ReleaseBuffer(frames);
                    DataAvailable?.Invoke(this, new WaveInEventArgs(buffer, bytes));
                }
            }
        }
        catch (Exception e) when (e is COMException or InvalidOperationException)
        {
            // The program ended or the audio service went away: the track carries on silent.
            error = e;
        }
        finally
        {
            try { client.Stop(); } catch (COMException) { }
        }
        RecordingStopped?.Invoke(this, new StoppedEventArgs(error));
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        StopRecording();
        client.Dispose();
    }

    [StructLayout(LayoutKind.Sequential)]
    struct ActivationParams
    {
        public int ActivationType;
        public uint TargetProcessId;
        public int LoopbackMode;
    }

    /// <summary>A PROPVARIANT holding a BLOB: the type, three reserved words, then the blob.</summary>
    [StructLayout(LayoutKind.Sequential)]
    struct BlobVariant
    {
        public ushort Type;
        ushort reserved1, reserved2, reserved3;
        public uint Size;
        public IntPtr Data;
    }

    /// <summary>Windows calls back on one of its own threads; the handler has to say it may.</summary>
    [ComImport, Guid("94ea2b94-e9cc-49e0-c0ff-ee64ca8f5b90"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IAgileObject { }

    sealed class Completion : IActivateAudioInterfaceCompletionHandler, IAgileObject
    {
        public readonly TaskCompletionSource<IAudioClient> Result = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public void ActivateCompleted(IActivateAudioInterfaceAsyncOperation operation)
        {
            try
            {
                operation.GetActivateResult(out int hr, out object activated);
                if (hr < 0) Result.TrySetException(Marshal.GetExceptionForHR(hr) ?? new COMException("activation failed", hr));
                else Result.TrySetResult((IAudioClient)activated);
            }
            catch (Exception e) { Result.TrySetException(e); }
        }
    }

    [DllImport("Mmdevapi.dll", ExactSpelling = true, PreserveSig = false)]
    static extern void ActivateAudioInterfaceAsync([MarshalAs(UnmanagedType.LPWStr)] string deviceInterfacePath,
        [MarshalAs(UnmanagedType.LPStruct)] Guid riid, IntPtr activationParams,
        IActivateAudioInterfaceCompletionHandler completionHandler, out IActivateAudioInterfaceAsyncOperation activationOperation);
}
