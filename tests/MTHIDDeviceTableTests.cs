/*
 * Checks two static lookups on MTHIDDevice against fixed expectations: the feature flags taken
 * from a device path, and the model name taken from a product id. PathOf builds paths shaped like
 * HID interface paths, and AssertFeatures compares all five flags in one assertion.
 */
using System;
using FENLAFEN.WindowsHID;
using Xunit;

namespace FENLAFEN.Tests
{
    public class MTHIDDeviceTableTests
    {
        /// <summary>
        /// Formats the id as four lower-case hex digits after the marker, so 0x13 with "pid_" gives
        /// "/hid/hid#vid_0801&amp;pid_0013#1"; the marker parameter lets a test vary only its case.
        /// </summary>
        private static string PathOf(UInt16 pid, string marker)
        {
            return string.Format("/hid/hid#vid_0801&{0}{1:x4}#1", marker, pid);
        }

        private static void AssertFeatures(MTDeviceFeatures features, bool msr, bool contact, bool contactless, bool clock, bool powerSaver)
        {
            // Comparing two arrays rather than making five separate asserts makes a failure print
            // every flag, in the order msr, contact, contactless, clock, power saver.
            Assert.Equal(new bool[] { msr, contact, contactless, clock, powerSaver },
                new bool[] { features.MSR, features.Contact, features.Contactless, features.BatteryBackedClock, features.MSRPowerSaver });
        }

        [Fact]
        public void FeaturesFollowTheProductInThePath()
        {
            AssertFeatures(MTHIDDevice.GetDeviceFeatures(PathOf(MTDeviceConstants.PID_SWIPE, "pid_")), true, false, false, false, false);
            AssertFeatures(MTHIDDevice.GetDeviceFeatures(PathOf(MTDeviceConstants.PID_EMV_SWIPE, "pid_")), true, true, false, true, false);
            AssertFeatures(MTHIDDevice.GetDeviceFeatures(PathOf(MTDeviceConstants.PID_EMV, "pid_")), true, true, true, false, false);
            // The upper-case marker is read when there is no lower-case one.
            AssertFeatures(MTHIDDevice.GetDeviceFeatures(PathOf(MTDeviceConstants.PID_KDYNAMO, "PID_")), true, true, true, false, true);
            AssertFeatures(MTHIDDevice.GetDeviceFeatures(PathOf(MTDeviceConstants.PID_DYNAWAVE, "pid_")), false, false, true, false, false);
            // A path with no pid, or one cut short, is MSR only.
            AssertFeatures(MTHIDDevice.GetDeviceFeatures("/hid/keyboard"), true, false, false, false, false);
            // Only two hex digits follow the marker here, fewer than the four that PathOf writes
            // for a product id.
            AssertFeatures(MTHIDDevice.GetDeviceFeatures("/hid/pid_00"), true, false, false, false, false);
        }

        [Fact]
        public void ModelFollowsTheProductId()
        {
            Assert.Equal("eDynamo", MTHIDDevice.GetDeviceModel(MTDeviceConstants.PID_EMV_SWIPE));
            Assert.Equal("mDynamo", MTHIDDevice.GetDeviceModel(MTDeviceConstants.PID_EMV));
            Assert.Equal("DynaWave", MTHIDDevice.GetDeviceModel(MTDeviceConstants.PID_DYNAWAVE));
            Assert.Equal("tDynamo", MTHIDDevice.GetDeviceModel(MTDeviceConstants.PID_TDYNAMO));
            Assert.Equal("kDynamo", MTHIDDevice.GetDeviceModel(MTDeviceConstants.PID_KDYNAMO));
            Assert.Equal("iDynamo6", MTHIDDevice.GetDeviceModel(MTDeviceConstants.PID_IDYNAMO6));
            Assert.Equal("MagneSafe", MTHIDDevice.GetDeviceModel(MTDeviceConstants.PID_SWIPE));
            // Product id 0 falls back to the same name as PID_SWIPE.
            Assert.Equal("MagneSafe", MTHIDDevice.GetDeviceModel(0));
        }
    }
}
