/*
 * Data holder for one enumerated HID interface; FindDevices sets only DevicePath, ProductId,
 * FriendlyName and Serial.
 */
using System;

namespace FENLAFEN.WindowsHID
{
    class HIDDeviceInformation
    {
        internal string DevicePath { get; set; }
        internal string FriendlyName { get; set; }
        internal string HardwareId { get; set; }
        internal string InstanceId { get; set; }
        internal string ParentInstanceId { get; set; }
        internal UInt16 ProductId { get; set; }
        internal string Serial { get; set; }
    }
}
