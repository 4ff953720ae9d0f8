/*
 * Drives MTHIDDevice and HIDDevice against device folders written under a fresh temporary
 * directory, which the constructor publishes through the HID_DEVICES environment variable and
 * Dispose removes. AddDevice lays out one folder per device, and Listen turns the device's three
 * events into text lines in the shared EventLog. Tests open a device and compare the logged lines,
 * waiting through EventLog.Until because the events can arrive after the call that caused them.
 * HID_DEVICES is process-wide, so the class sits in an xunit collection, whose tests run one at a
 * time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using FENLAFEN.WindowsHID;
using Xunit;

namespace FENLAFEN.Tests
{
    /// <summary>
    /// The HID jobs through MTHIDDevice and HIDDevice over the Windows HID stand-in; each test
    /// writes its own device folders.
    /// </summary>
    [Collection("Stand-ins")]
    public class MTHIDDeviceTests : IDisposable
    {
        private const ushort VID = 0x0801;
        /// <summary>
        /// xunit builds a new instance for every test, so each test starts with its own empty
        /// folder.
        /// </summary>
        private string m_folder = Directory.CreateTempSubdirectory().FullName;
        private EventLog m_events = new EventLog();

        public MTHIDDeviceTests()
        {
            Environment.SetEnvironmentVariable("HID_DEVICES", m_folder);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("HID_DEVICES", null);
            Directory.Delete(m_folder, true);
        }

        /// <summary>
        /// A device folder with 8-byte input reports and 9-byte feature reports.
        /// </summary>
        private string AddDevice(string name, byte[] input, byte[] serial = null)
        {
            string path = Path.Combine(m_folder, name);
            Directory.CreateDirectory(path);
            // Per the summary, the first and last numbers are the input and feature report
            // lengths: 24 input bytes come out as three 8-byte reports, and a sent feature report
            // fills 9 bytes including its id. A folder without this file makes Open throw.
            File.WriteAllText(Path.Combine(path, "caps"), "8 0 9\n");
            if (input != null)
            {
                // These bytes come back as consecutive input reports, and the device reports
                // itself gone once they run out.
                File.WriteAllBytes(Path.Combine(path, "input"), input);
            }
            if (serial != null)
            {
                File.WriteAllBytes(Path.Combine(path, "serial"), serial);
            }
            return path;
        }

        private MTHIDDevice Listen(MTHIDDevice device)
        {
            // EventLog locks around each add, so these handlers can run on whatever thread the
            // device raises them from.
            device.StateChanged += isConnected => m_events.Add("state " + isConnected);
            device.InputReportReceived += data => m_events.Add("input " + BitConverter.ToString(data));
            device.FeatureReportReceived += data => m_events.Add("feature " + BitConverter.ToString(data));
            return device;
        }

        [Fact]
        public void MatchingDevicesAreListed()
        {
            string text = AddDevice("hid#vid_0801&pid_0011#1", new byte[0], System.Text.Encoding.ASCII.GetBytes("SN-0042"));
            string raw = AddDevice("hid#vid_0801&pid_0013#2", new byte[0], new byte[] { 0x01, 0x23, 0xAB });
            string none = AddDevice("hid#vid_0801&pid_0015#3", new byte[0]);
            AddDevice("hid#vid_0802&pid_0011#4", new byte[0], new byte[] { 0x41 });
            AddDevice("hid#vid_0801&pid_00ff#5", new byte[0], new byte[] { 0x41 });

            ushort[] pids = { MTDeviceConstants.PID_TDYNAMO, MTDeviceConstants.PID_SWIPE, MTDeviceConstants.PID_EMV_SWIPE };
            List<string> listed = MTHIDDevice.GetDevices(VID, pids)
                .Select(d => string.Join("|", d.DevicePath, d.ProductId, d.Serial)).ToList();
            // Ids come back in decimal, so pid_0011 is 17. An ASCII serial comes back as text, the
            // bytes 01 23 AB as the hex string 0123AB, and a missing serial file as an empty
            // string. The vid_0802 folder and the pid_00ff folder are left out.
            Assert.Equal(new[] { text + "|17|SN-0042", raw + "|19|0123AB", none + "|21|" }, listed);

            Assert.Equal(raw, HIDDevice.FindDevice(VID, MTDeviceConstants.PID_EMV_SWIPE));
            // Null when no folder carries the requested product id.
            Assert.Null(HIDDevice.FindDevice(VID, MTDeviceConstants.PID_EMV));
        }

        [Fact]
        public void OpenedDeviceReportsItsInputUntilItGoes()
        {
            byte[] input = Enumerable.Range(1, 24).Select(i => (byte)i).ToArray();
            string path = AddDevice("hid#vid_0801&pid_0011#1", input);
            MTHIDDevice device = Listen(new MTHIDDevice());

            Assert.True(device.Open(path));
            Assert.Equal(new[] { "state True", "input 01-02-03-04-05-06-07-08", "input 09-0A-0B-0C-0D-0E-0F-10",
                "input 11-12-13-14-15-16-17-18", "state False" }, m_events.Until("state False"));
            // Until returns at once because state False is already logged; the count staying at 5
            // shows that the failed open raised no event.
            Assert.False(Listen(new MTHIDDevice()).Open(Path.Combine(m_folder, "hid#vid_0801&pid_0011#9")));
            Assert.Equal(5, m_events.Until("state False").Count);

            string noCaps = AddDevice("hid#vid_0801&pid_0011#2", new byte[0]);
            File.Delete(Path.Combine(noCaps, "caps"));
            // A missing caps file throws HIDDeviceException, whereas a missing folder only makes
            // Open return false.
            Assert.Contains("GetPreparsedData failed", Assert.Throws<HIDDeviceException>(() => new MTHIDDevice().Open(noCaps)).Message);
        }

        [Fact]
        public void CloseDisconnectsADeviceThatStays()
        {
            string path = AddDevice("hid#vid_0801&pid_0011#1", null);
            // A named pipe as input makes each read block until data is written, so the device
            // stays open until Close; this step needs a mkfifo program on the machine.
            Process.Start("mkfifo", Path.Combine(path, "input")).WaitForExit();
            MTHIDDevice device = Listen(new MTHIDDevice());

            // Opened outside xunit's synchronization context, which would wait for the read loop
            // to end, and a read of a FIFO ends only when data comes.
            SynchronizationContext.SetSynchronizationContext(null);
            Assert.True(device.Open(path));
            Thread.Sleep(100);
            Assert.Equal(new[] { "state True" }, m_events.Until("state True"));
            // Close alone ends the connection, since no input arrives to end the read, and it
            // raises state False.
            device.Close();
            Assert.Equal(new[] { "state True", "state False" }, m_events.Until("state False"));
        }

        [Fact]
        public void SentDataGoesOutWithTheProductsReportId()
        {
            string emvSwipe = AddDevice("hid#vid_0801&pid_0013#1", new byte[0]);
            string swipe = AddDevice("hid#vid_0801&pid_0011#2", new byte[0]);
            MTHIDDevice device = Listen(new MTHIDDevice());
            device.Open(emvSwipe);

            Assert.True(device.SendData(new byte[] { 0xAA, 0xBB }));
            // The written feature report is 9 bytes: report id 1 for pid_0013, the data, then zero
            // padding. The event carries the 8 bytes that follow the id.
            Assert.Equal(new byte[] { 1, 0xAA, 0xBB, 0, 0, 0, 0, 0, 0 }, File.ReadAllBytes(Path.Combine(emvSwipe, "feature")));
            Assert.Contains("feature AA-BB-00-00-00-00-00-00", m_events.Until("feature AA-BB-00-00-00-00-00-00"));
            Assert.False(device.SendData(new byte[0]));
            // Longer than the feature report holds.
            Assert.False(device.SendData(new byte[9]));

            MTHIDDevice other = new MTHIDDevice();
            other.Open(swipe);
            Assert.True(other.SendData(new byte[] { 0xCC }));
            // The pid_0011 product puts report id 0 in the first byte.
            Assert.Equal(0, File.ReadAllBytes(Path.Combine(swipe, "feature"))[0]);
        }

        [Fact]
        public void OpenedDeviceAnswersForItsProduct()
        {
            Func<ushort, string> answers = pid =>
            {
                MTHIDDevice device = new MTHIDDevice();
                device.Open(AddDevice(string.Format("hid#vid_0801&pid_{0:x4}#1", pid), new byte[0]));
                MTDeviceFeatures f = device.getDeviceFeatures();
                // One space-separated line: report id, configurable output channel, EMV, OEM, PM
                // value, then the five feature flags. An empty PM value shows up as a double space
                // in the expected strings.
                return string.Join(" ", device.GetFeatureReportId(), device.isOutputChannelConfigurable(), device.IsDeviceEMV(),
                    device.IsDeviceOEM(), device.getDevicePMValue(), f.MSR, f.Contact, f.Contactless, f.BatteryBackedClock, f.MSRPowerSaver);
            };
            Assert.Equal("0 True False False PM2 True False False False False", answers(MTDeviceConstants.PID_SWIPE));
            Assert.Equal("0 False False False PM4 True False False False False", answers(MTDeviceConstants.PID_AUDIO));
            Assert.Equal("1 False True True  True True True False False", answers(MTDeviceConstants.PID_EMV));
            Assert.Equal("1 True True False PM5 True True True False True", answers(MTDeviceConstants.PID_TDYNAMO));
            Assert.Equal("1 False True False  False False True False False", answers(MTDeviceConstants.PID_DYNAWAVE));
        }
    }
}
