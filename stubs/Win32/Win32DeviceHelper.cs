// Stand-in for the Windows SetupAPI device path lookup, over the device folders of Win32Device.
using System;

namespace FENLAFEN.Win32
{
    internal class Win32DeviceHelper
    {
        internal static string GetDevicePath(IntPtr deviceInfoSet, ref Win32Device.DeviceInterfaceData deviceInterfaceData)
        {
            return Win32Device.GetDevicePaths(deviceInfoSet)[deviceInterfaceData.Reserved.ToInt32()];
        }
    }
}
