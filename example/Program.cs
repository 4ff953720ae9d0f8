using System;
using System.Threading;
using FENLAFEN.Audio;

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
            if (args.Length >= 2 && args[0] == "audio" && int.TryParse(args[1], out seconds))
            {
                return RunAudio(seconds, args.Length > 2 ? args[2] : null);
            }
            Console.Error.WriteLine("usage: audio SECONDS [HEXCOMMAND]");
            return 2;
        }

        static int RunAudio(int seconds, string command)
        {
            AudioReader reader = new AudioReader();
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
            if (command != null)
            {
                reader.sendCommandToDevice(command);
            }
            Thread.Sleep(seconds * 1000);
            reader.closeDevice();
            return 0;
        }
    }
}
