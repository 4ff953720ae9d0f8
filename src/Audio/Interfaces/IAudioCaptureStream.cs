using System;

namespace FENLAFEN.Audio.Interfaces
{
    /// <summary>
    /// The microphone side of a sound card: once started, it hands the recorded buffers to the
    /// callback it was made with.
    /// </summary>
    internal interface IAudioCaptureStream
    {
        void Start();

        void Stop();
    }
}
