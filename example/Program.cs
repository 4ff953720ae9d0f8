/*
 * Runs one of two command-line demos and exits with 0 on success, 1 when no device is found or
 * opens, and 2 on bad arguments. The audio demo attaches a console printer to each reader event,
 * opens the reader, and may send one hex command. It then listens for the given seconds and
 * closes. The hid demo lists every matching HID device with its features, then opens the first
 * one. It prints its connection, input and reply reports, may send hex data, waits half a second
 * and closes.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using FENLAFEN.Audio;
using FENLAFEN.WindowsHID;

namespace FENLAFEN.Example
{
    /// <summary>
    /// Plays the library's caller: runs a reader link and prints every event that it raises.
    /// </summary>
    internal class Program
    {
        static int Main(string[] args)
        {
            int seconds;
            // "audio" needs a seconds count that parses. For example "audio 5 0102" sends 0102 and
            // listens for 5 s, while "audio x" falls through to the usage line.
            if (args.Length >= 2 && args[0] == "audio" && int.TryParse(args[1], out seconds))
            {
                return RunAudio(seconds, args.Length > 2 ? args[2] : null);
            }
            if (args.Length >= 1 && args[0] == "hid")
            {
                return RunHid(args.Length > 1 ? args[1] : null);
            }
            Console.Error.WriteLine("usage: audio SECONDS [HEXCOMMAND] | hid [HEXDATA]");
            return 2;
        }

        static int RunAudio(int seconds, string command)
        {
            AudioReader reader = new AudioReader();
            // The handlers go on before openDevice, so events raised while the reader opens are
            // printed too.
            reader.DeviceEventStateChange += (sender, state) => Console.WriteLine("state: " + state);
            reader.DeviceEventDataStart += (sender, e) => Console.WriteLine("data start");
            reader.DeviceEventDataChange += (sender, data) => Console.WriteLine("data: " + MTParser.getHexString(data));
            reader.DeviceEventDataError += (sender, error) => Console.WriteLine("error: " + error);
            reader.DeviceEventDataSample += (sender, sample) => Console.WriteLine("sample: " + sample);
            if (!reader.openDevice())
            {
                Console.Error.WriteLine("the audio reader did not open");
                return 1;
            }
            // A command is sent only once the reader has opened, and the result of
            // sendCommandToDevice is not checked.
            if (command != null)
            {
                reader.sendCommandToDevice(command);
            }
            // The main thread only waits here, and events print as the reader raises them during
            // this window.
            Thread.Sleep(seconds * 1000);
            reader.closeDevice();
            return 0;
        }

        static int RunHid(string data)
        {
            UInt16[] pids = { MTDeviceConstants.PID_SWIPE, MTDeviceConstants.PID_AUDIO, MTDeviceConstants.PID_EMV_SWIPE,
                MTDeviceConstants.PID_EMV, MTDeviceConstants.PID_TDYNAMO, MTDeviceConstants.PID_KDYNAMO,
                MTDeviceConstants.PID_DYNAWAVE, MTDeviceConstants.PID_IDYNAMO6, MTDeviceConstants.PID_ODM_BOOTLOADER };
            List<HIDDeviceInformation> devices = MTHIDDevice.GetDevices(0x0801, pids);
            // All found devices are listed first, and only the first one is opened further down.
            foreach (HIDDeviceInformation info in devices)
            {
                MTDeviceFeatures features = MTHIDDevice.GetDeviceFeatures(info.DevicePath);
                Console.WriteLine("device: " + info.DevicePath);
                Console.WriteLine("  product id {0:X4}, serial number {1}, model {2}", info.ProductId, info.Serial, MTHIDDevice.GetDeviceModel(info.ProductId));
                Console.WriteLine("  MSR {0}, contact {1}, contactless {2}, battery-backed clock {3}, MSR power saver {4}", features.MSR,
                    features.Contact, features.Contactless, features.BatteryBackedClock, features.MSRPowerSaver);
            }
            // The count is checked after the listing loop, so an empty list prints nothing but
            // this error.
            if (devices.Count == 0)
            {
                Console.Error.WriteLine("no device found");
                return 1;
            }

            MTHIDDevice device = new MTHIDDevice();
            device.StateChanged += isConnected => Console.WriteLine("connected: " + isConnected);
            device.InputReportReceived += report => Console.WriteLine("input: " + MTParser.getHexString(report));
            device.FeatureReportReceived += reply => Console.WriteLine("reply: " + MTParser.getHexString(reply));
            // The first device found is the one opened, in the order GetDevices returned them.
            if (!device.Open(devices[0].DevicePath))
            {
                Console.Error.WriteLine("the device did not open");
                return 1;
            }
            if (data != null)
            {
                // A character that isn't a hex digit makes hexStringToByteArray throw
                // ArgumentException, as the tests show, and that ends the program.
                Console.WriteLine("sent: " + device.SendData(AudioReader.hexStringToByteArray(data)));
            }
            // Gives the device half a second to raise input and reply reports before Close.
            Thread.Sleep(500);
            device.Close();
            return 0;
        }
    }
}
