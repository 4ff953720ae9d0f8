// Stand-in for the Windows SetupAPI device list (setupapi.dll) and kernel32's CreateFile, which
// this machine lacks. The devices are the folders in the folder named by the environment
// variable HID_DEVICES: a folder's full path is its device path, and opening it opens the
// folder's "input" file, the input reports the device sends.
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace FENLAFEN.Win32
{
    internal class Win32Device
    {
        internal const uint FILE_SHARE_READ = 0x00000001;
        internal const uint FILE_SHARE_WRITE = 0x00000002;
        internal const uint OPEN_EXISTING = 3;
        internal const uint FILE_FLAG_OVERLAPPED = 0x40000000;
        internal const uint DIGCF_PRESENT = 0x00000002;
        internal const uint DIGCF_DEVICEINTERFACE = 0x00000010;

        private static ConditionalWeakTable<SafeFileHandle, string> s_devicePaths = new ConditionalWeakTable<SafeFileHandle, string>();

        [StructLayout(LayoutKind.Sequential)]
        internal struct DeviceInterfaceData
        {
            public int Size;
            // The device's place in its device information set.
            public IntPtr Reserved;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct DevInfoData
        {
            public uint Size;
        }

        /// <summary>
        /// The device information set: the device folders, sorted by name, held until
        /// SetupDiDestroyDeviceInfoList frees them.
        /// </summary>
        internal static IntPtr SetupDiGetClassDevs(ref Guid classGuid, string enumerator, IntPtr hwndParent, uint flags)
        {
            string[] devicePaths = new string[0];
            string folder = Environment.GetEnvironmentVariable("HID_DEVICES");
            if (!string.IsNullOrEmpty(folder) && Directory.Exists(folder))
            {
                devicePaths = Directory.GetDirectories(Path.GetFullPath(folder));
                Array.Sort(devicePaths, StringComparer.Ordinal);
            }
            return GCHandle.ToIntPtr(GCHandle.Alloc(devicePaths));
        }

        internal static bool SetupDiEnumDeviceInterfaces(IntPtr deviceInfoSet, uint deviceInfoData, ref Guid interfaceClassGuid, uint memberIndex, ref DeviceInterfaceData deviceInterfaceData)
        {
            if (memberIndex >= GetDevicePaths(deviceInfoSet).Length)
            {
                return false;
            }
            deviceInterfaceData.Reserved = new IntPtr(memberIndex);
            return true;
        }

        internal static bool SetupDiDestroyDeviceInfoList(IntPtr deviceInfoSet)
        {
            GCHandle.FromIntPtr(deviceInfoSet).Free();
            return true;
        }

        internal static string[] GetDevicePaths(IntPtr deviceInfoSet)
        {
            return (string[])GCHandle.FromIntPtr(deviceInfoSet).Target;
        }

        /// <summary>
        /// Opens the device's input reports for reading and writing with an asynchronous handle;
        /// a path with no such device gives an invalid handle.
        /// </summary>
        internal static SafeFileHandle CreateFile(string fileName, uint desiredAccess, uint shareMode, IntPtr securityAttributes, uint creationDisposition, uint flagsAndAttributes, IntPtr templateFile)
        {
            try
            {
                SafeFileHandle handle = File.OpenHandle(Path.Combine(fileName, "input"), FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, FileOptions.Asynchronous);
                s_devicePaths.AddOrUpdate(handle, fileName);
                return handle;
            }
            catch (Exception)
            {
                return new SafeFileHandle(new IntPtr(-1), false);
            }
        }

        /// <summary>
        /// The device folder of a handle that CreateFile opened.
        /// </summary>
        internal static string GetDevicePath(SafeFileHandle handle)
        {
            string devicePath;
            s_devicePaths.TryGetValue(handle, out devicePath);
            return devicePath;
        }
    }
}
