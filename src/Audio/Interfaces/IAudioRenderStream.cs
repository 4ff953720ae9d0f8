using System;

namespace FENLAFEN.Audio.Interfaces
{
    /// <summary>
    /// The speaker side of a sound card: a looped buffer of stereo frames, and samples played once
    /// on one channel in place of the loop there.
    /// </summary>
    internal interface IAudioRenderStream
    {
        void Start();

        void Stop();

        void setupPlayback(byte[] playbackBuffer, bool leftChannel);

        void setupLoopedPlayback(byte[] loopedPlaybackBuffer);
    }
}
