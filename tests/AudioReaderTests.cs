using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using FENLAFEN.Audio;
using Xunit;

namespace FENLAFEN.Tests
{
    /// <summary>
    /// The audio jobs through AudioReader.openDevice, AudioDevice and the sound-card stand-in.
    /// </summary>
    [Collection("Stand-ins")]
    public class AudioReaderTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets a fresh folder and event
        /// log.
        /// </summary>
        private string m_folder = Directory.CreateTempSubdirectory().FullName;
        private EventLog m_events = new EventLog();

        public void Dispose()
        {
            // Clears the variables so that a later test without input doesn't read this test's
            // files.
            Environment.SetEnvironmentVariable("AUDIO_IN", null);
            Environment.SetEnvironmentVariable("AUDIO_OUT", null);
            Directory.Delete(m_folder, true);
        }

        private string OutputPath
        {
            get { return Path.Combine(m_folder, "out.wav"); }
        }

        private AudioReader OpenReader(string settings, ReaderSignal input)
        {
            string inputPath = null;
            if (input != null)
            {
                inputPath = Path.Combine(m_folder, "in.wav");
                input.WriteWav(inputPath);
            }
            // The variables must be set before openDevice, because the stubs read them when their
            // streams start. A null input leaves AUDIO_IN unset, and then capture hands over no
            // buffers at all.
            Environment.SetEnvironmentVariable("AUDIO_IN", inputPath);
            Environment.SetEnvironmentVariable("AUDIO_OUT", OutputPath);
            AudioReader reader = new AudioReader();
            if (settings != null)
            {
                reader.setConfigurationParams(settings);
            }
            reader.DeviceEventStateChange += (sender, state) => m_events.Add("state " + state);
            reader.DeviceEventDataStart += (sender, e) => m_events.Add("start");
            reader.DeviceEventDataChange += (sender, data) => m_events.Add("data " + BitConverter.ToString(data));
            reader.DeviceEventDataError += (sender, error) => m_events.Add("error " + error);
            reader.DeviceEventDataSample += (sender, sample) => m_events.Add("sample " + sample);
            Assert.True(reader.openDevice());
            return reader;
        }

        /// <summary>
        /// The events but the samples, once the given one has come or 3 s have passed.
        /// </summary>
        private List<string> EventsUntil(string last)
        {
            // Sample events are dropped because how many arrive depends on how long the reader
            // ran.
            return m_events.Until(last).Where(e => !e.StartsWith("sample")).ToList();
        }

        [Fact]
        public void TransmissionGivesItsCardData()
        {
            AudioReader reader = OpenReader(null, new ReaderSignal().Silence(20)
                .Packet(ReaderSignal.PACKET_ID_STANDARD, 0, new byte[] { 0x12, 0x34 })
                .Packet(ReaderSignal.PACKET_ID_LAST, 1, new byte[] { 0xAB }));
            List<string> events = EventsUntil("data 12-34-AB");
            reader.closeDevice();
            // Two packets give a single "start" and one data event holding their bytes joined in
            // order.
            Assert.Equal(new[] { "state Connected", "start", "data 12-34-AB" }, events);
        }

        [Fact]
        public void TransmissionErrorsAreReported()
        {
            AudioReader reader = OpenReader(null, new ReaderSignal().Silence(20)
                .Packet(ReaderSignal.PACKET_ID_LAST, 0, new byte[] { 0x01 }, wrongChecksum: true).Silence(50)
                .Packet(ReaderSignal.PACKET_ID_LAST, 1, new byte[] { 0x01 }).Silence(50)
                // A standard packet cut off in its data, then the next packet.
                .Packet(ReaderSignal.PACKET_ID_STANDARD, 0, new byte[] { 0x01, 0x02 }, cutAfter: 5).Silence(50)
                .Packet(ReaderSignal.PACKET_ID_LAST, 1, new byte[] { 0x03 }));
            List<string> events = EventsUntil("error ChipBadPacketSequence");
            reader.closeDevice();
            // Each error comes after its own "start", so after an error the next packet begins a
            // new transmission.
            Assert.Equal(new[] { "state Connected", "start", "error ChipPacketChecksumError", "start", "error ChipPacketNotExpected",
                "start", "error ChipBadPacketSequence" }, events);
        }

        /// <summary>
        /// The timeout is set to 300 ms. The error must be the last event and the only error, and
        /// it must come at least 300 ms after opening. The 2 s upper bound leaves room for writing
        /// the WAV and opening the reader.
        /// </summary>
        private void AssertTimeout(string setting, ReaderSignal input, string error)
        {
            Stopwatch clock = Stopwatch.StartNew();
            AudioReader reader = OpenReader(setting + "=300", input);
            List<string> events = EventsUntil("error " + error);
            long elapsed = clock.ElapsedMilliseconds;
            reader.closeDevice();
            Assert.Equal("error " + error, events.Last());
            Assert.Single(events, e => e.StartsWith("error"));
            Assert.InRange(elapsed, 300, 2000);
        }

        [Fact]
        public void PacketCutOffTimesOut()
        {
            AssertTimeout("INTRA_PACKET_TIMEOUT_MS", new ReaderSignal().Silence(20)
                .Packet(ReaderSignal.PACKET_ID_LAST, 0, new byte[] { 0x01 }, cutAfter: 2), "ChipIncompleteTimeout");
        }

        [Fact]
        public void MissingNextPacketTimesOut()
        {
            // The standard packet is not the last one, so the reader waits for a next packet that
            // never comes.
            AssertTimeout("INTER_PACKET_TIMEOUT_MS", new ReaderSignal().Silence(20)
                .Packet(ReaderSignal.PACKET_ID_STANDARD, 0, new byte[] { 0x01 }), "ChipMissingPacketTimeout");
        }

        [Fact]
        public void NoActivityTimesOut()
        {
            // No input at all, so the no-activity timer fires without any buffer arriving.
            AssertTimeout("INTER_TRANSACTION_TIMEOUT_MS", null, "ChipNoActivityTimeout");
        }

        [Fact]
        public void EveryTenthBufferGivesASample()
        {
            // 25 buffers of 10 ms, each holding its own number.
            ReaderSignal input = new ReaderSignal();
            // The capture stub cuts buffers of SampleRate / 100 frames, so at 44100 Hz each run of
            // 441 fills exactly one buffer. Buffers 1, 11 and 21 then give the samples, and 25
            // buffers (250 ms) end well inside the 600 ms wait.
            for (short buffer = 1; buffer <= 25; buffer++)
            {
                input.Samples(Enumerable.Repeat(buffer, 441));
            }
            AudioReader reader = OpenReader(null, input);
            Thread.Sleep(600);
            reader.closeDevice();
            Assert.Equal(new[] { "sample 1", "sample 11", "sample 21" }, m_events.Until("state Disconnected").Where(e => e.StartsWith("sample")));
        }

        /// <summary>
        /// Counts every place where part starts in samples, overlapping matches included. For
        /// example [1,1,1] with part [1,1] gives 2.
        /// </summary>
        private static int Occurrences(List<short> samples, List<short> part)
        {
            int count = 0;
            for (int i = 0; i + part.Count <= samples.Count; i++)
            {
                int j = 0;
                while (j < part.Count && samples[i + j] == part[j])
                {
                    j++;
                }
                if (j == part.Count)
                {
                    count++;
                }
            }
            return count;
        }

        [Theory]
        [InlineData(0, false)]
        [InlineData(1, false)]
        [InlineData(2, false)]
        [InlineData(0, true)]
        public void CommandPlaysOnceOnItsChannel(int outputLogic, bool swapLeftRight)
        {
            AudioReader reader = OpenReader("COMMAND_OUTPUT_LOGIC=" + outputLogic + ",SWAP_LEFT_RIGHT=" + (swapLeftRight ? 1 : 0), null);
            Assert.True(reader.sendCommandToDevice("0102"));
            Thread.Sleep(300);
            reader.closeDevice();

            // The last-packet frame of DESIGN.md, its checksum summing the standard id.
            byte[] m = ReaderSignal.MANCHESTER_BYTE;
            // 0x69 + 0 + 3 + 1 + 2 = 0x6F, which negated and kept to a byte is 0x91, so the frame
            // ends with m[1] and then m[9], the low nibble first.
            byte checksum = unchecked((byte)-(0x69 + 0 + 3 + 0x01 + 0x02));
            byte[] message = { 0x55, 0x55, 0x55, 0x55, 0xF0, 0xF0, 0x99, m[0], m[3], m[0], m[1], m[0], m[2], m[0],
                m[checksum & 0x0F], m[checksum >> 4], 0xF0, 0xF0 };
            List<short> expected = new List<short>();
            // Logic 0 plays only the non-inverted frame, 1 only the inverted one, and 2 plays both
            // in that order, which matches the default NON_INVERTED_AND_INVERTED.
            if (outputLogic != 1)
            {
                expected.AddRange(ReaderSignal.Frame(message, 6, 32767, -32768));
            }
            if (outputLogic != 0)
            {
                expected.AddRange(ReaderSignal.Frame(message, 6, -32768, 32767));
            }
            // Swapping moves the command to channel 1. Exactly one match there shows it played
            // once, and none on the other channel shows it stayed on its own side.
            int commandChannel = swapLeftRight ? 1 : 0;
            Assert.Equal(1, Occurrences(ReaderSignal.ReadChannel(OutputPath, commandChannel), expected));
            Assert.Equal(0, Occurrences(ReaderSignal.ReadChannel(OutputPath, 1 - commandChannel), expected));
        }

        [Fact]
        public void EmptyCommandPlaysNothing()
        {
            AudioReader reader = OpenReader(null, null);
            reader.sendCommandToDevice("");
            Thread.Sleep(100);
            reader.closeDevice();
            List<short> left = ReaderSignal.ReadChannel(OutputPath, 0);
            Assert.NotEmpty(left);
            // A one-off sample replaces just one channel in the render stub, so equal channels
            // show that nothing was played once.
            Assert.Equal(left, ReaderSignal.ReadChannel(OutputPath, 1));
        }

        [Fact]
        public void ClosedReaderDecodesNothingMore()
        {
            // The 300 ms of silence outlasts the 50 ms before close, so the packet would arrive
            // only after closing. The 500 ms wait then shows that nothing was decoded.
            AudioReader reader = OpenReader(null, new ReaderSignal().Silence(300)
                .Packet(ReaderSignal.PACKET_ID_LAST, 0, new byte[] { 0x01 }));
            Thread.Sleep(50);
            reader.closeDevice();
            Thread.Sleep(500);
            Assert.Equal(new[] { "state Connected", "state Disconnected" }, EventsUntil("state Disconnected"));
        }

        /// <summary>
        /// Without inlining, the reader local dies with this frame and doesn't stay reachable from
        /// the test method when the GC runs.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private WeakReference OpenAndClose()
        {
            AudioReader reader = OpenReader(null, null);
            Thread.Sleep(200);
            reader.closeDevice();
            return new WeakReference(reader);
        }

        [Fact]
        public void ClosedReaderIsLetGo()
        {
            // The capture consumer must end after close; one left waiting holds its pool thread,
            // and the reader with it, for good.
            WeakReference reader = OpenAndClose();
            // Gives the capture consumer time to end before the collection.
            Thread.Sleep(300);
            GC.Collect();
            GC.WaitForPendingFinalizers();
            Assert.False(reader.IsAlive);
        }

        [Fact]
        public void HexTextBecomesBytes()
        {
            Assert.Equal(new byte[] { 0x0A, 0x1B, 0xFF }, AudioReader.hexStringToByteArray("0a1BfF"));
            // "0G" holds a character that isn't a hex digit.
            Assert.Throws<ArgumentException>(() => AudioReader.hexStringToByteArray("0G"));
        }
    }
}
