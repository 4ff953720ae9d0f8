namespace FENLAFEN
{
    /// <summary>
    /// The state that a reader reports when it is opened or closed.
    /// </summary>
    internal enum MTServiceState
    {
        Connected,
        Disconnected
    }
}
