using System;

namespace FENLAFEN
{
    /// <summary>
    /// USB product ids of the readers.
    /// </summary>
    internal class MTDeviceConstants
    {
        internal const UInt16 PID_SWIPE = 0x0011;
        // Only PID_SWIPE is named in the public USB id list; the others are distinct placeholders
        // until the products' real ids are known.
        internal const UInt16 PID_AUDIO = 0x0012;
        internal const UInt16 PID_EMV_SWIPE = 0x0013;
        internal const UInt16 PID_EMV = 0x0014;
        internal const UInt16 PID_TDYNAMO = 0x0015;
        internal const UInt16 PID_KDYNAMO = 0x0016;
        internal const UInt16 PID_DYNAWAVE = 0x0017;
        internal const UInt16 PID_IDYNAMO6 = 0x0018;
        internal const UInt16 PID_ODM_BOOTLOADER = 0x0019;
    }
}
