/*
 * Carries one capture buffer to its consumer. Only the first BytesRecorded bytes of Buffer hold
 * samples, because the last buffer read from a recording may be shorter than the array.
 */
using System;

namespace FENLAFEN.Audio
{
    /// <summary>
    /// One recorded buffer of interleaved 16-bit samples.
    /// </summary>
    internal class AudioBufferCapturedEventArgs : EventArgs
    {
        internal byte[] Buffer { get; private set; }
        internal int BytesRecorded { get; private set; }
        internal int NumberOfChannels { get; private set; }

        internal AudioBufferCapturedEventArgs(byte[] buffer, int bytesRecorded, int numberOfChannels)
        {
            Buffer = buffer;
            BytesRecorded = bytesRecorded;
            NumberOfChannels = numberOfChannels;
        }
    }
}
