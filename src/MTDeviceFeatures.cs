namespace FENLAFEN
{
    /// <summary>
    /// What a reader product can read and hold.
    /// </summary>
    internal class MTDeviceFeatures
    {
        internal bool MSR { get; set; }
        internal bool Contact { get; set; }
        internal bool Contactless { get; set; }
        internal bool BatteryBackedClock { get; set; }
        internal bool MSRPowerSaver { get; set; }
    }
}
