// Stand-in for the Windows HID calls (hid.dll), which this machine lacks, over the device folders
// of Win32Device: "feature" holds the feature report, "serial" the serial number, and "caps" the
// input, output and feature report lengths.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace FENLAFEN.Win32
{
    internal class Win32HID
    {
        internal const uint MAXIMUM_ALLOWED = 0x02000000;
        private const int HIDP_STATUS_SUCCESS = 0x00110000;
        private static readonly Guid HID_GUID = new Guid("4D1E55B2-F16F-11CF-88CB-001111000030");

        [StructLayout(LayoutKind.Sequential)]
        internal struct HidCaps
        {
            /// <summary>
            /// Windows' HIDP_CAPS starts with Usage and UsagePage and has many fields after these
            /// lengths, but this stub's struct holds only the three lengths.
            /// </summary>
            public short InputReportByteLength;
            public short OutputReportByteLength;
            public short FeatureReportByteLength;
        }

        internal static void HidD_GetHidGuid(out Guid hidGuid)
        {
            hidGuid = HID_GUID;
        }

        /// <summary>
        /// The preparsed data holds the device folder, for HidP_GetCaps; a device with no caps has
        /// none.
        /// </summary>
        internal static bool HidD_GetPreparsedData(SafeFileHandle hidDeviceObject, out IntPtr preparsedData)
        {
            preparsedData = IntPtr.Zero;
            string devicePath = Win32Device.GetDevicePath(hidDeviceObject);
            if (devicePath == null || !File.Exists(Path.Combine(devicePath, "caps")))
            {
                return false;
            }
            preparsedData = Marshal.StringToHGlobalUni(devicePath);
            return true;
        }

        internal static bool HidD_FreePreparsedData(ref IntPtr preparsedData)
        {
            Marshal.FreeHGlobal(preparsedData);
            return true;
        }

        internal static int HidP_GetCaps(IntPtr preparsedData, out HidCaps capabilities)
        {
            string caps = File.ReadAllText(Path.Combine(Marshal.PtrToStringUni(preparsedData), "caps"));
            string[] lengths = caps.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            capabilities.InputReportByteLength = short.Parse(lengths[0]);
            capabilities.OutputReportByteLength = short.Parse(lengths[1]);
            capabilities.FeatureReportByteLength = short.Parse(lengths[2]);
            // This stub always reports success; a missing or malformed caps file throws instead of
            // returning a HIDP error status as Windows does.
            return HIDP_STATUS_SUCCESS;
        }

        internal static bool HidD_SetFeature(SafeFileHandle hidDeviceObject, byte[] reportBuffer, int reportBufferLength)
        {
            byte[] report = new byte[reportBufferLength];
            Array.Copy(reportBuffer, report, reportBufferLength);
            // Writing the file means a later HidD_GetFeature here reads back exactly the report
            // that was set, whereas a real device answers with its own report.
            File.WriteAllBytes(Path.Combine(Win32Device.GetDevicePath(hidDeviceObject), "feature"), report);
            return true;
        }

        internal static bool HidD_GetFeature(SafeFileHandle hidDeviceObject, byte[] reportBuffer, int reportBufferLength)
        {
            string featurePath = Path.Combine(Win32Device.GetDevicePath(hidDeviceObject), "feature");
            if (!File.Exists(featurePath))
            {
                return false;
            }
            // Windows takes reportBuffer[0] as the report ID to request, but this stub ignores it
            // and copies the file from its first byte.
            byte[] report = File.ReadAllBytes(featurePath);
            Array.Copy(report, reportBuffer, Math.Min(report.Length, reportBufferLength));
            return true;
        }

        /// <summary>
        /// The serial file's bytes, one character each, as UTF-16; false when there is none.
        /// </summary>
        internal static bool HidD_GetSerialNumberString(SafeFileHandle hidDeviceObject, byte[] buffer, int bufferLength)
        {
            string serialPath = Path.Combine(Win32Device.GetDevicePath(hidDeviceObject), "serial");
            if (!File.Exists(serialPath))
            {
                return false;
            }
            byte[] serial = Encoding.Unicode.GetBytes(Encoding.Latin1.GetString(File.ReadAllBytes(serialPath)));
            Array.Copy(serial, buffer, Math.Min(serial.Length, bufferLength));
            return true;
        }
    }
}
