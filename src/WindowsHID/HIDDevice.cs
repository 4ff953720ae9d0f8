/*
 * Wraps one Windows HID interface. Static helpers enumerate present HID interfaces through SetupDi
 * and match their paths against vid_xxxx&pid_xxxx text, and an instance opens a chosen path for
 * overlapped I/O. Open reads the report lengths from the preparsed capabilities, wraps the handle
 * in an asynchronous FileStream and starts a read loop. The loop hands each input report to
 * HandleInputReportDataReceived until a cancellation, an IO error or a zero-length read marks the
 * device disconnected. Feature reports are written and read on the same handle through
 * HidD_SetFeature and HidD_GetFeature, in buffers sized to the feature report length with the
 * report id in byte 0. Close cancels the loop's token before closing the stream and handle, and
 * all connection changes pass through SetConnected, so subclasses see one HandleStateChanged per
 * transition.
 */
namespace FENLAFEN.WindowsHID
{
    using System;
    using System.IO;
    using Microsoft.Win32.SafeHandles;
    using System.Collections.Generic;
    using System.Threading;
    using FENLAFEN.Win32;

    #region Targets

    /// <summary>
    /// Subclasses override the three Handle* hooks to receive data and state. Open must succeed
    /// before any feature report call, because m_hHandle and m_featureReportLength are set there.
    /// </summary>
    abstract class HIDDevice : Win32HID, IDisposable
    {
        /// <summary>
        /// Created only when the input report length is non-zero. It is built over m_hHandle, so
        /// closing it also releases that handle.
        /// </summary>
        private FileStream m_fileStream;
        private int m_inputReportLength;
        private int m_outputReportLength;
        /// <summary>
        /// Byte lengths from HidP_GetCaps; under HID capability rules they count the leading report
        /// id byte. BuildFeatureReportData sizes each feature buffer from m_featureReportLength.
        /// </summary>
        private int m_featureReportLength;
        private SafeFileHandle m_hHandle;
        private bool m_isConnected;
        /// <summary>
        /// A single buffer reused by every read. The loop copies each report out of it before
        /// raising the hook, because the next ReadAsync overwrites it.
        /// </summary>
        private byte[] m_arrInputReport;
        private IAsyncResult m_pendingAsyncRead;
        /// <summary>
        /// Created when the read loop starts; Close cancels it to end a pending ReadAsync.
        /// </summary>
        private CancellationTokenSource m_cancellationTokenSource;

        #region Constructor/Destructor
        /// <summary>
        /// Disposes the managed and native parts and tells the GC that this object needs no
        /// finalization.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// With bDisposing false, only the native handle is released, since m_fileStream is a
        /// managed object that may already have been finalized. Unlike Close, this neither cancels
        /// the read loop nor raises HandleStateChanged.
        /// </summary>
        protected virtual void Dispose(bool bDisposing)
        {
            if (bDisposing)
            {
                if (m_fileStream != null)
                {
                    m_fileStream.Close();
                    m_fileStream = null;
                }
            }
            if (m_hHandle != null)
            {
                if (!m_hHandle.IsInvalid)
                    m_hHandle.Close();
                m_hHandle = null;
            }
        }

        internal HIDDevice()
        {
            m_isConnected = false;
        }
        #endregion

        /// <summary>
        /// Tears down in a fixed order. It cancels the token first, so the awaited ReadAsync ends
        /// as a cancellation, then closes the stream, then the handle, and then reports
        /// disconnection. All exceptions are swallowed and the result is true in every case, so it
        /// cannot signal failure.
        /// </summary>
        internal bool Close()
        {
            try
            {
                if (m_fileStream != null)
                {
                    try
                    {
                        if (m_cancellationTokenSource != null)
                            m_cancellationTokenSource.Cancel();
                        m_fileStream.Close();
                    }
                    catch (System.IO.IOException ex) { }
                    catch (OperationCanceledException ex) { }
                    catch (Exception ex) { }
                    finally
                    {
                        // Cleared in finally, so a Close that throws still leaves the object ready
                        // for a later Open.
                        m_fileStream = null;
                    }
                }
            }
            catch (Exception ex) { }
            finally
            {
                if (m_hHandle != null)
                {
                    if (!m_hHandle.IsInvalid)
                        m_hHandle.Close();
                    m_hHandle = null;
                }
                // Raises HandleStateChanged(false) only if the read loop has not already done so
                // after the cancellation.
                SetConnected(false);
            }
            return true;
        }

        /// <summary>
        /// Returns true once the handle is open and the capabilities are read. A path that cannot
        /// be opened leaves m_hHandle null and returns the current flag, which is false for a fresh
        /// or closed device. A failed GetPreparsedData throws.
        /// </summary>
        internal bool Open(string strPath)
        {
            // Everything from a \kbd suffix onward is dropped, so a path such as A\kbd becomes A
            // before CreateFile sees it.
            int nCharIndex = strPath.IndexOf("\\kbd");
            if (nCharIndex >= 0)
                strPath = strPath.Substring(0, nCharIndex);

            // FILE_FLAG_OVERLAPPED matches the FileStream created below with isAsync true, which
            // needs an overlapped handle. Shared read and write access lets other openers keep the
            // device open.
            m_hHandle = Win32Device.CreateFile(strPath
                , MAXIMUM_ALLOWED
                , Win32Device.FILE_SHARE_READ | Win32Device.FILE_SHARE_WRITE
                , IntPtr.Zero //Security
                , Win32Device.OPEN_EXISTING
                , Win32Device.FILE_FLAG_OVERLAPPED
                , IntPtr.Zero //hTemplateFile
                );
            if (!m_hHandle.IsInvalid)
            {
                IntPtr pdata = IntPtr.Zero;
                //Return a handle to buffer containing a lot of HID into the HID
                if (Win32HID.HidD_GetPreparsedData(m_hHandle, out pdata))
                {
                    try
                    {
                        HidCaps caps;
                        Win32HID.HidP_GetCaps(pdata, out caps);
                        m_inputReportLength = caps.InputReportByteLength;       
                        m_outputReportLength = caps.OutputReportByteLength;
                        m_featureReportLength = caps.FeatureReportByteLength;
                        // A device with no input reports gets no stream or buffer, so the read
                        // loop returns at once. The device still counts as connected for feature
                        // reports.
                        if (m_inputReportLength > 0)
                        {
                            m_fileStream = new FileStream(m_hHandle, System.IO.FileAccess.ReadWrite, m_inputReportLength, true);
                            m_arrInputReport = new byte[m_inputReportLength];
                        }
                        // The flag must be set before the loop starts, because its while condition
                        // reads m_isConnected.
                        SetConnected(true);
                        // Not awaited: the async void method runs up to its first await and then
                        // returns here, so Open does not block on reads.
                        BeginAsyncReadTask();
                    }
                    finally
                    {
                        // Preparsed data is freed even if GetCaps or the FileStream constructor
                        // throws; the caps values have already been copied out by then.
                        if (pdata != IntPtr.Zero)
                        {
                            Win32HID.HidD_FreePreparsedData(ref pdata);
                            pdata = IntPtr.Zero;
                        }
                    }
                }
                else
                {
                    // The handle stays open in m_hHandle when this throws, until Close or Dispose
                    // releases it.
                    throw HIDDeviceException.GenerateWithWinError("GetPreparsedData failed");
                }
            }
            else
            {
                m_hHandle = null;
            }
            return m_isConnected;
        }

        #region Private methods
        /// <summary>
        /// The hook runs synchronously on the calling thread, which is the read loop's continuation
        /// when the loop detects a disconnect.
        /// </summary>
        private void SetConnected(bool isConnected)
        {
            if (m_isConnected != isConnected)
            {
                m_isConnected = isConnected;
                HandleStateChanged(m_isConnected);
            }
        }

        /// <summary>
        /// Because this is async void, no exception can reach Open, and every exception is caught
        /// here. Each pass awaits one report into m_arrInputReport with the shared token. The loop
        /// stops once m_isConnected turns false, whether this method or Close on another thread
        /// sets it.
        /// </summary>
        private async void BeginAsyncReadTask()
        {
            if (m_fileStream == null)
                return;

            try
            {
                // A new source is made each time a loop starts; Close checks it for null, because
                // a device without a stream never creates one.
                m_cancellationTokenSource = new CancellationTokenSource();
                while (m_isConnected)
                {
                    int nRead = m_inputReportLength;
                    try
                    {
                        nRead = await m_fileStream.ReadAsync(m_arrInputReport, 0, m_inputReportLength, m_cancellationTokenSource.Token);
                    }
                    catch (System.Threading.Tasks.TaskCanceledException ex)
                    {
                        // TaskCanceledException derives from OperationCanceledException, so it has
                        // to be caught first. Either one means the token was cancelled, and
                        // marking the device disconnected ends the while loop.
                        nRead = 0;
                        SetConnected(false);
                    }
                    catch (OperationCanceledException ex)
                    {
                        nRead = 0;
                        SetConnected(false);
                    }
                    catch (System.IO.IOException ex)
                    {
                        // An IO error, such as the device being unplugged, ends the loop as a
                        // disconnect.
                        nRead = 0;
                        SetConnected(false);
                        return;
                    }
                    catch (Exception ex)
                    {
                        // Any other read error ends the loop silently and leaves the connection
                        // flag unchanged, so no state change is raised.
                        nRead = 0;
                        return;
                    }
                    // A read returning 0 bytes is taken as end of stream; the else branch marks
                    // the device disconnected, which stops the loop.
                    if (nRead > 0)
                    {
                        // Copies exactly nRead bytes. A 65-byte read, for example, gives the
                        // subscriber its own 65-byte array, which stays valid after the shared
                        // buffer is reused.
                        Byte[] bytesRead = new Byte[nRead];
                        Array.Copy(m_arrInputReport, bytesRead, nRead);
                        if (bytesRead.Length > 0)
                        {
                            // This call sits inside the outer try, so an exception from the hook
                            // lands in the catches below and ends the loop.
                            HandleInputReportDataReceived(bytesRead);
                        }

                    }
                    else
                        SetConnected(false);
                }
            }
            catch (System.Threading.Tasks.TaskCanceledException ex)
            {
                // The outer catches see only exceptions thrown outside the inner try, such as
                // those from the input hook.
                SetConnected(false);
            }
            catch (OperationCanceledException ex)
            {
                SetConnected(false);
            }
            catch (IOException ex)
            {
                //--> assume the device is not connected
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Returns true only if both the write and the read-back succeed; the read-back raises
        /// HandleFeatureReportDataReceived with the device's reply. An empty array returns false
        /// with no I/O. Any exception, such as data too long for the feature buffer, yields false.
        /// </summary>
        protected bool SetFeatureReport(Byte reportId, Byte[] data)
        {
            bool success = false;
            if (data.Length != 0)
            {
                try
                {
                    byte[] arrFeatureReportData = BuildFeatureReportData(reportId, data);

                    success = Win32HID.HidD_SetFeature(m_hHandle, arrFeatureReportData, arrFeatureReportData.Length);
                    if (success)
                        success = GetFeatureReport(reportId);
                }
                catch (Exception ex)
                {
                }
            }
            return success;
        }

        /// <summary>
        /// Retries once after 50 ms if the first get fails. On success, byte 0 (the report id) is
        /// dropped and the rest is raised: a 65-byte feature report yields 64 data bytes, while a
        /// 1-byte report raises nothing but still returns true. Errors from building the buffer or
        /// from the native call are not caught here.
        /// </summary>
        protected bool GetFeatureReport(Byte reportId)
        {
            bool success = false;
            byte[] arrFeatureReportData = BuildFeatureReportData(reportId, null);


            success = Win32HID.HidD_GetFeature(m_hHandle, arrFeatureReportData, arrFeatureReportData.Length);
            if (!success)
            {
                Thread.Sleep(50);
                success = Win32HID.HidD_GetFeature(m_hHandle, arrFeatureReportData, arrFeatureReportData.Length);
            }
            if (success)
            {
                try
                {
                    int nDataLength = arrFeatureReportData.Length - 1;
                    if (nDataLength > 0)
                    {
                        Byte[] dataOnly = new Byte[nDataLength];
                        Array.Copy(arrFeatureReportData, 1, dataOnly, 0, nDataLength);
                        HandleFeatureReportDataReceived(dataOnly);
                    }
                }
                catch (Exception ex)
                {
                }
            }
            return success;
        }

        /// <summary>
        /// Requires m_featureReportLength of at least 1 and data.Length of at most
        /// m_featureReportLength − 1; otherwise the indexing or Array.Copy throws. Example: length
        /// 65, id 1 and data {0x0A, 0x0B} give [1, 0x0A, 0x0B, 0, …, 0] in 65 bytes. Null data
        /// gives an id-only, zero-filled buffer, as used for reads.
        /// </summary>
        protected byte[] BuildFeatureReportData(Byte reportId, Byte[] data)
        {
            byte[] arrFeatureReportData = new Byte[m_featureReportLength];
            Array.Clear(arrFeatureReportData, 0, m_featureReportLength);
            arrFeatureReportData[0] = reportId;
            if (data != null && data.Length != 0)
                Array.Copy(data, 0, arrFeatureReportData, 1, data.Length);
            return arrFeatureReportData;
        }

        /// <summary>
        /// Default no-op hook, called on the thread that ran GetFeatureReport.
        /// </summary>
        protected virtual void HandleFeatureReportDataReceived(Byte[] data)
        {
        }

        /// <summary>
        /// Default no-op hook, called from the read loop's continuation, which need not be the
        /// thread that called Open.
        /// </summary>
        protected virtual void HandleInputReportDataReceived(Byte[] data)
        {
        }

        /// <summary>
        /// Default no-op hook, called on whichever thread changes the state: Open, Close or the
        /// read loop.
        /// </summary>
        protected virtual void HandleStateChanged(bool isConnected)
        {
        }
        #endregion

        /// <summary>
        /// Returns the first present HID interface path containing vid_xxxx&amp;pid_xxxx, with four
        /// lower-case hex digits each, or null if none matches. For example, vid 0x0ABC and pid
        /// 0x0012 build vid_0abc&amp;pid_0012. The match is case-sensitive, so the path must carry
        /// this lower-case form.
        /// </summary>
        internal static string FindDevice(int nVid, int nPid)
        {
            string strDevicePath = null;
            string strFilter = string.Format("vid_{0:x4}&pid_{1:x4}", nVid, nPid);
            Guid guidHid;   //DAC921D2-AACD-11D0-8EA0-00C04FBF3330
            Win32HID.HidD_GetHidGuid(out guidHid);

            IntPtr hDeviceInfo;
            hDeviceInfo = Win32Device.SetupDiGetClassDevs(ref guidHid, null, IntPtr.Zero, Win32Device.DIGCF_PRESENT | Win32Device.DIGCF_DEVICEINTERFACE);
            try
            {
                Win32Device.DeviceInterfaceData oInterfaceData = new Win32Device.DeviceInterfaceData();
                oInterfaceData.Size = System.Runtime.InteropServices.Marshal.SizeOf(oInterfaceData);
                int i = 0;
                // Member indices count up from 0 until SetupDiEnumDeviceInterfaces returns false,
                // which ends the list.
                while (Win32Device.SetupDiEnumDeviceInterfaces(hDeviceInfo, 0, ref guidHid, (uint)i, ref oInterfaceData))
                {
                    string strDP = Win32DeviceHelper.GetDevicePath(hDeviceInfo, ref oInterfaceData);
                    if (strDP.IndexOf(strFilter) >= 0)
                    {
                        strDevicePath = strDP;
                        break;
                    }
                    i++;
                }
            }
            finally
            {
                // Releases the device information set even when a path lookup throws.
                Win32Device.SetupDiDestroyDeviceInfoList(hDeviceInfo);
            }
            return strDevicePath;
        }

        /// <summary>
        /// Tries each PID in array order and returns the index of the first one whose vid/pid text
        /// occurs in the path, or -1. A null path or array is caught and also gives -1. Example:
        /// pids {0x0011, 0x0012} and a path containing pid_0012 give 1.
        /// </summary>
        public static int getDevicePidIndex(string strDevicePath, UInt16 nVid, UInt16[] nPidArray )
        {
            int nIndex = -1;
            try
            {
                
                string strFilter = "";
                for (int nPidPos = 0; nPidPos < nPidArray.Length; nPidPos++)
                {
                    strFilter = string.Format("vid_{0:x4}&pid_{1:x4}", nVid, nPidArray[nPidPos]);
                    if (strDevicePath.IndexOf(strFilter) >= 0)
                    {
                        nIndex = nPidPos;
                        break;
                    }
                }
            }
            catch (System.Exception e)
            {
            }
            return nIndex;
        }
        /// <summary>
        /// Looks for pid_ first, then PID_, and parses the next four characters as hex, so
        /// …pid_00ab… gives 0x00AB, which is 171. Returns 0 when neither marker is found or fewer
        /// than four characters follow it. Non-hex characters make Convert.ToUInt16 throw
        /// FormatException, which is not caught.
        /// </summary>
        protected static UInt16 GetDevicePID(string strDevicePath)
        {
            UInt16 nDevicePid = 0;
            int nCharPos = strDevicePath.IndexOf("pid_");
            if (nCharPos < 0)
                nCharPos = strDevicePath.IndexOf("PID_");
            if (nCharPos >= 0 )
            {
                nCharPos += 4;  //pid_
                if (nCharPos + 4 <= strDevicePath.Length)
                    nDevicePid = Convert.ToUInt16(strDevicePath.Substring(nCharPos, 4), 16);
            }
            return nDevicePid;
        }
        /// <summary>
        /// Unlike FindDevice, this collects every matching interface. Each one is opened briefly to
        /// read its serial number and then recorded with its path stripped of any \kbd suffix. An
        /// interface that cannot be opened is still listed, with empty serial strings.
        /// </summary>
        internal static List<HIDDeviceInformation> FindDevices(UInt16 nVid, UInt16[] nPidArray)
        {
            List<HIDDeviceInformation> listDevices = new List<HIDDeviceInformation>();

            int nDevice = 0;
            Guid guidHid;   //DAC921D2-AACD-11D0-8EA0-00C04FBF3330
            Win32HID.HidD_GetHidGuid(out guidHid);

            IntPtr hDeviceInfo;
            hDeviceInfo = Win32Device.SetupDiGetClassDevs(ref guidHid, null, IntPtr.Zero, Win32Device.DIGCF_PRESENT | Win32Device.DIGCF_DEVICEINTERFACE);
            try
            {
                Win32Device.DevInfoData oInfoData = new Win32Device.DevInfoData();
                oInfoData.Size = (uint)System.Runtime.InteropServices.Marshal.SizeOf(oInfoData);
                Win32Device.DeviceInterfaceData oInterfaceData = new Win32Device.DeviceInterfaceData();
                oInterfaceData.Size = System.Runtime.InteropServices.Marshal.SizeOf(oInterfaceData);
                while (Win32Device.SetupDiEnumDeviceInterfaces(hDeviceInfo, 0, ref guidHid, (uint)nDevice, ref oInterfaceData))
                {
                    string strDevicePath = Win32DeviceHelper.GetDevicePath(hDeviceInfo, ref oInterfaceData);
                    int nPidIndex = getDevicePidIndex(strDevicePath, nVid, nPidArray);
                    if (nPidIndex >= 0)
                    {

                        string strSerialNumber = "";
                        string strListSerialNumber = "";
                        // HidD_GetSerialNumberString writes UTF-16, so 256 bytes hold at most 128
                        // code units.
                        byte[] szTemp = new byte[256];
                        int nCharIndex = strDevicePath.IndexOf("\\kbd");
                        if (nCharIndex >= 0)
                            strDevicePath = strDevicePath.Substring(0, nCharIndex);
                        SafeFileHandle hFile = Win32Device.CreateFile(strDevicePath
                            , MAXIMUM_ALLOWED
                            , Win32Device.FILE_SHARE_READ | Win32Device.FILE_SHARE_WRITE
                            , IntPtr.Zero //Security
                            , Win32Device.OPEN_EXISTING
                            , Win32Device.FILE_FLAG_OVERLAPPED
                            , IntPtr.Zero //hTemplateFile
                            );
                        if (!hFile.IsInvalid)
                        {
                            int nLength = 256;
                            // Zeroing the first code unit makes a successful call that writes
                            // nothing read as an empty serial.
                            szTemp[0] = 0;
                            szTemp[1] = 0;
                            if (Win32HID.HidD_GetSerialNumberString(hFile, szTemp, 256))
                            {
                                nLength = 256;
                                try
                                {
                                    // Finds the string length in bytes by scanning two-byte units
                                    // for a 0x0000 terminator. A zero first unit gives 0;
                                    // otherwise the first zero unit at offsets 2 to 252 sets the
                                    // length, and with none found the full 256 bytes are used.
                                    // Example: 41 00 42 00 00 00 gives 4.
                                    for (int nPos = 0; nPos < 254; nPos += 2)
                                    {
                                        if (nPos == 0)
                                        {
                                            if (szTemp[nPos] != 0 || szTemp[nPos + 1] != 0)
                                                continue;

                                            nLength = nPos;
                                            break;
                                        }
                                        else if (szTemp[nPos] == 0 && szTemp[nPos + 1] == 0)
                                        {
                                            nLength = nPos;
                                            break;
                                        }
                                    }
                                }
                                catch (System.Exception ex)
                                {
                                    nLength = 0;
                                }
                                // A length of 0 or 1 leaves both serial strings empty.
                                if (nLength > 1)
                                {
                                    try
                                    {
                                        // A first byte that is not a control character is decoded
                                        // as UTF-16 little-endian text: 41 00 42 00 with length 4
                                        // gives AB.
                                        if (!Char.IsControl((char)szTemp[0]))
                                        {
                                            strListSerialNumber = System.Text.Encoding.Unicode.GetString(szTemp, 0, nLength);
                                            strSerialNumber = strListSerialNumber;
                                        }
                                        else
                                        {
                                            // Otherwise only the low byte of each unit is kept and
                                            // passed to MTParser.getHexString: 01 00 02 00 with
                                            // length 4 gives {0x01, 0x02}.
                                            byte[] serialNumber = new Byte[nLength / 2];
                                            int nSerialPos = 0;
                                            for (int nPos = 0; nPos < nLength; nPos += 2)
                                                serialNumber[nSerialPos++] = szTemp[nPos];
                                            strListSerialNumber = MTParser.getHexString(serialNumber);
                                            strSerialNumber = strListSerialNumber;
                                        }
                                    }
                                    catch (System.Exception ex)
                                    {
                                    }
                                }
                            }
                            // The handle is closed right after the serial read; Open opens the
                            // path again.
                            hFile.Close();
                            hFile = null;
                        }

                        HIDDeviceInformation hid = new HIDDeviceInformation();
                        hid.DevicePath = strDevicePath;
                        // ProductId comes from the matched array entry, not from parsing the path.
                        hid.ProductId = nPidArray[nPidIndex];
                        // FriendlyName and Serial receive the same string.
                        hid.FriendlyName = strSerialNumber;
                        hid.Serial = strListSerialNumber;

                        listDevices.Add(hid);
                    }
                    nDevice++;
                }
            }
            finally
            {
                Win32Device.SetupDiDestroyDeviceInfoList(hDeviceInfo);
            }
            return listDevices;
        }
    }
    #endregion
}
