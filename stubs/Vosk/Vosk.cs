// Stand-in for the Vosk package (not served on NuGet here): only the members POV's VoiceClipper
// calls, each a direct call into the native libvosk through DllImport. POV's add-on resolver
// (Addons.Register in Account.cs) hands this assembly the libvosk.dll the Voice add-on downloads.
using System.Runtime.InteropServices;

namespace Vosk;

/// <summary>Process-wide settings of the native library.</summary>
public static class Vosk
{
    /// <summary>-1 silences libvosk's own logging; 0 and up make it more talkative.</summary>
    public static void SetLogLevel(int level) => Native.vosk_set_log_level(level);
}

/// <summary>A language model loaded from its unpacked folder; recognizers share it.</summary>
public sealed class Model : IDisposable
{
    internal IntPtr Handle { get; private set; }

    public Model(string path)
    {
        Handle = Native.vosk_model_new(path);
        // libvosk answers null when the folder holds no usable model.
        if (Handle == IntPtr.Zero) throw new IOException("Failed to load the speech model from " + path);
    }

    public void Dispose()
    {
        if (Handle == IntPtr.Zero) return;
        Native.vosk_model_free(Handle);
        Handle = IntPtr.Zero;
    }
}

/// <summary>Recognizes speech in 16-bit mono samples, limited to the phrases of its grammar.</summary>
public sealed class VoskRecognizer : IDisposable
{
    private IntPtr handle;

    /// <param name="grammar">A JSON array of the phrases it may return, "[unk]" for anything else.</param>
    public VoskRecognizer(Model model, float sampleRate, string grammar)
    {
        handle = Native.vosk_recognizer_new_grm(model.Handle, sampleRate, grammar);
        if (handle == IntPtr.Zero) throw new InvalidOperationException("Failed to create the speech recognizer");
    }

    /// <summary>With words on, each result lists its words with their confidence ("conf").</summary>
    public void SetWords(bool words) => Native.vosk_recognizer_set_words(handle, words ? 1 : 0);

    /// <summary>Takes <paramref name="length"/> samples; true when an utterance ended and
    /// <see cref="Result"/> holds it.</summary>
    public bool AcceptWaveform(short[] data, int length) => Native.vosk_recognizer_accept_waveform_s(handle, data, length) > 0;

    /// <summary>The finished utterance as JSON: {"text": "...", "result": [{"word", "conf", ...}]}.</summary>
    public string Result() => Marshal.PtrToStringUTF8(Native.vosk_recognizer_result(handle)) ?? "";

    public void Dispose()
    {
        if (handle == IntPtr.Zero) return;
        Native.vosk_recognizer_free(handle);
        handle = IntPtr.Zero;
    }
}

internal static class Native
{
    // Without an extension, so the runtime (or POV's resolver, which adds ".dll") picks the file.
    private const string Lib = "libvosk";

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void vosk_set_log_level(int level);

    // A narrow path, as libvosk opens the model's files with the system's narrow file calls.
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern IntPtr vosk_model_new([MarshalAs(UnmanagedType.LPStr)] string path);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void vosk_model_free(IntPtr model);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern IntPtr vosk_recognizer_new_grm(IntPtr model, float sampleRate, [MarshalAs(UnmanagedType.LPUTF8Str)] string grammar);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void vosk_recognizer_set_words(IntPtr recognizer, int words);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int vosk_recognizer_accept_waveform_s(IntPtr recognizer, short[] data, int length);

    // The string belongs to the recognizer and stays valid until its next call.
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern IntPtr vosk_recognizer_result(IntPtr recognizer);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void vosk_recognizer_free(IntPtr recognizer);
}
