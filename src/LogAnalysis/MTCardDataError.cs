namespace FENLAFEN.LogAnalysis
{
    /// <summary>
    /// The errors that the audio reader reports while it receives a transmission.
    /// </summary>
    internal enum MTCardDataError
    {
        ChipPacketChecksumError,
        ChipPacketNotExpected,
        ChipBadPacketSequence,
        ChipIncompleteTimeout,
        ChipMissingPacketTimeout,
        ChipNoActivityTimeout
    }
}
