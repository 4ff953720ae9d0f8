using System;
using System.Runtime.InteropServices;

namespace FENLAFEN.WindowsHID
{
    /// <summary>
    /// A failed HID call, with the Win32 error code that it left.
    /// </summary>
    class HIDDeviceException : Exception
    {
        internal HIDDeviceException(string message) : base(message)
        {
        }

        internal static HIDDeviceException GenerateWithWinError(string message)
        {
            return new HIDDeviceException(string.Format("{0} (Win32 error {1})", message, Marshal.GetLastWin32Error()));
        }
    }
}
