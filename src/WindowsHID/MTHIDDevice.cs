/*
 * Specializes the HID base for devices told apart by the product id parsed from their path. Open
 * records that id before opening, and the id then selects the feature report id, the capability
 * flags and the model and label strings. The base's no-op hooks are overridden to raise the
 * FeatureReportReceived, InputReportReceived and StateChanged events. SendData writes a feature
 * report and reads it back, so each successful send also raises FeatureReportReceived. GetDevices
 * forwards enumeration to FindDevices.
 */
using System;
using System.Collections.Generic;

namespace FENLAFEN.WindowsHID
{
    class MTHIDDevice : HIDDevice
    {
        /// <summary>
        /// Set by Open from the path; it starts at 0 and stays 0 when the path has no pid_ segment.
        /// </summary>
        protected UInt16 m_devicePID;
        internal delegate void ReportHandler(byte[] data);
        /// <summary>
        /// Raised with the feature payload, minus the report id, after each successful
        /// GetFeatureReport, including the read-back that SendData triggers.
        /// </summary>
        internal event ReportHandler FeatureReportReceived;
        /// <summary>
        /// Raised from the base read loop with a fresh copy of each input report.
        /// </summary>
        internal event ReportHandler InputReportReceived;
        internal delegate void StateHandler(bool isConnected);
        /// <summary>
        /// Raised once per change in connection state.
        /// </summary>
        internal event StateHandler StateChanged;

        internal static List<HIDDeviceInformation> GetDevices(ushort vid, UInt16[] pidArray)
        {
            return HIDDevice.FindDevices(vid, pidArray);
        }

        /// <summary>
        /// Gives report id 1 for the seven listed ids and 0 for any other; SendData puts it in byte
        /// 0 of the feature buffer.
        /// </summary>
        internal byte GetFeatureReportId()
        {
            byte reportId = 0;
            if (m_devicePID == MTDeviceConstants.PID_EMV_SWIPE || m_devicePID == MTDeviceConstants.PID_EMV || m_devicePID == MTDeviceConstants.PID_ODM_BOOTLOADER ||
                m_devicePID == MTDeviceConstants.PID_TDYNAMO || m_devicePID == MTDeviceConstants.PID_KDYNAMO || m_devicePID == MTDeviceConstants.PID_DYNAWAVE || m_devicePID == MTDeviceConstants.PID_IDYNAMO6)
                reportId = 1;
            return reportId;
        }

        internal bool isOutputChannelConfigurable()
        {
            bool bConfigurable = false;
            if (m_devicePID == MTDeviceConstants.PID_EMV_SWIPE || m_devicePID == MTDeviceConstants.PID_SWIPE || m_devicePID == MTDeviceConstants.PID_TDYNAMO)
                bConfigurable = true;
            return bConfigurable;
        }

        internal bool IsDeviceEMV()
        {
            bool bEMV = false;
            if (m_devicePID == MTDeviceConstants.PID_EMV_SWIPE || m_devicePID == MTDeviceConstants.PID_EMV || m_devicePID == MTDeviceConstants.PID_TDYNAMO || m_devicePID == MTDeviceConstants.PID_KDYNAMO || m_devicePID == MTDeviceConstants.PID_DYNAWAVE || m_devicePID == MTDeviceConstants.PID_IDYNAMO6)
                bEMV = true;
            return bEMV;
        }

        internal bool IsDeviceOEM()
        {
            bool bOEM = false;
            if (m_devicePID == MTDeviceConstants.PID_EMV)
                bOEM = true;
            return bOEM;
        }

        /// <summary>
        /// Returns an empty string for ids not listed.
        /// </summary>
        internal String getDevicePMValue()
        {
            String strPM = "";
            if (m_devicePID == MTDeviceConstants.PID_SWIPE)
                strPM = "PM2";
            else if (m_devicePID == MTDeviceConstants.PID_EMV_SWIPE)
                strPM = "PM3";
            else if (m_devicePID == MTDeviceConstants.PID_AUDIO)
                strPM = "PM4";
            else if (m_devicePID == MTDeviceConstants.PID_TDYNAMO || m_devicePID == MTDeviceConstants.PID_KDYNAMO || m_devicePID == MTDeviceConstants.PID_IDYNAMO6)
                strPM = "PM5";
            return strPM;
        }

        /// <summary>
        /// Starts with MSR set; each branch adds flags for its ids, and only the last branch clears
        /// MSR. Keep this in step with the static GetDeviceFeatures, which repeats the same table
        /// for an id parsed from a path.
        /// </summary>
        internal MTDeviceFeatures getDeviceFeatures()
        {
            MTDeviceFeatures features = new MTDeviceFeatures();
            features.MSR = true;
            if (m_devicePID == MTDeviceConstants.PID_EMV_SWIPE)
            {
                features.Contact = true;
                features.BatteryBackedClock = true;
            }
            else if (m_devicePID == MTDeviceConstants.PID_EMV)
            {
                features.MSR = true;
                features.Contact = true;
                features.Contactless = true;
            }
            else if (m_devicePID == MTDeviceConstants.PID_TDYNAMO || m_devicePID == MTDeviceConstants.PID_KDYNAMO || m_devicePID == MTDeviceConstants.PID_IDYNAMO6)
            {
                features.Contact = true;
                features.Contactless = true;
                features.MSRPowerSaver = true;
            }
            else if (m_devicePID == MTDeviceConstants.PID_DYNAWAVE)
            {
                features.MSR = false;
                features.Contactless = true;
            }
            return features;
        }

        /// <summary>
        /// Uses the same table keyed by the id parsed from path, so it works before any Open. A
        /// path without a pid_ segment gives id 0.
        /// </summary>
        internal static MTDeviceFeatures GetDeviceFeatures(string path)
        {
            MTDeviceFeatures features = new MTDeviceFeatures();
            features.MSR = true;
            ushort devicePID = GetDevicePID(path);
            if (devicePID == MTDeviceConstants.PID_EMV_SWIPE)
            {
                features.Contact = true;
                features.BatteryBackedClock = true;
            }
            else if (devicePID == MTDeviceConstants.PID_EMV)
            {
                features.MSR = true;
                features.Contact = true;
                features.Contactless = true;
            }
            else if (devicePID == MTDeviceConstants.PID_TDYNAMO || devicePID == MTDeviceConstants.PID_KDYNAMO || devicePID == MTDeviceConstants.PID_IDYNAMO6)
            {
                features.Contact = true;
                features.Contactless = true;
                features.MSRPowerSaver = true;
            }
            else if (devicePID == MTDeviceConstants.PID_DYNAWAVE)
            {
                features.MSR = false;
                features.Contactless = true;
            }
            return features;
        }

        /// <summary>
        /// Returns the default name for any id not listed.
        /// </summary>
        internal static string GetDeviceModel(UInt16 devicePID)
        {
            string strModel = "MagneSafe";
            if (devicePID == MTDeviceConstants.PID_EMV_SWIPE)
                strModel = "eDynamo";
            else if (devicePID == MTDeviceConstants.PID_EMV)
                strModel = "mDynamo";
            else if (devicePID == MTDeviceConstants.PID_DYNAWAVE)
                strModel = "DynaWave";
            else if (devicePID == MTDeviceConstants.PID_TDYNAMO)
                strModel = "tDynamo";
            else if (devicePID == MTDeviceConstants.PID_KDYNAMO)
                strModel = "kDynamo";
            else if (devicePID == MTDeviceConstants.PID_IDYNAMO6)
                strModel = "iDynamo6";
            return strModel;
        }

        /// <summary>
        /// Hides rather than overrides the base Open, so a call through a HIDDevice reference skips
        /// recording m_devicePID. The id is parsed from the full path, before the base strips any
        /// \kbd suffix.
        /// </summary>
        internal new bool Open(string strPath)
        {
            
            m_devicePID = GetDevicePID(strPath);
            return base.Open(strPath);
        }

        /// <summary>
        /// Returns false for an empty array and true only when both the feature write and its
        /// read-back succeed; the reply arrives through FeatureReportReceived before this returns.
        /// </summary>
        internal bool SendData(byte[] data)
        {
            byte reportId = GetFeatureReportId();
            return SetFeatureReport(reportId, data);
        }

        /// <summary>
        /// The delegate is copied to a local so an unsubscribe between the null check and the call
        /// cannot cause a null invocation.
        /// </summary>
        protected override void HandleFeatureReportDataReceived(byte[] data)
        {
            ReportHandler handler = FeatureReportReceived;
            if (handler != null)
                handler(data);
        }

        /// <summary>
        /// An exception from a subscriber here ends the base read loop without a state change.
        /// </summary>
        protected override void HandleInputReportDataReceived(byte[] data)
        {
            ReportHandler handler = InputReportReceived;
            if (handler != null)
                handler(data);
        }

        protected override void HandleStateChanged(bool isConnected)
        {
            StateHandler handler = StateChanged;
            if (handler != null)
                handler(isConnected);
        }

        protected override void Dispose(bool bDisposing)
        {
            base.Dispose(bDisposing);
        }
    }
}
