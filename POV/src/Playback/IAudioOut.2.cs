using System;

namespace POV.Playback
{
    // Sound output for playback. The player reads PlayedSeconds to keep the picture in step with what has
    // been heard.
    public interface IAudioOut : IDisposable
    {
        void Init(Func<float[], int, int, int> read);   // (destination, samples wanted, channels): samples written
        void Play();
        void Pause();
        double PlayedSeconds { get; }
        event Action<Exception> Stopped;                // the device went away under it
    }
}
