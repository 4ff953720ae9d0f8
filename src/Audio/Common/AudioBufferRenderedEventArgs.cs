using System;

namespace FENLAFEN.Audio.Common
{
    /// <summary>
    /// Raised by a render stream after each buffer it has played.
    /// </summary>
    internal class AudioBufferRenderedEventArgs : EventArgs
    {
    }
}
