using System;

namespace FENLAFEN.Audio.Common
{
    /// <summary>
    /// The format of a stream, handed to its activation callback.
    /// </summary>
    internal class WaveFormat : NAudio.Wave.WaveFormat
    {
        internal WaveFormat(int sampleRate, int bitsPerSample, int channels)
            : base(sampleRate, bitsPerSample, channels)
        {
        }
    }
}
