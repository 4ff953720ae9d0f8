using System;
using System.Collections.Generic;
using NAudio.Wave;

namespace FENLAFEN.Tests
{
    /// <summary>
    /// Builds the reader's signal as DESIGN.md gives it: each byte framed as 10 bits (a 0 start
    /// bit, 8 bits LSB first, a 1 stop bit), 6 samples a bit at 44100 Hz.
    /// </summary>
    internal class ReaderSignal
    {
        internal const byte PACKET_ID_STANDARD = 0x69;
        internal const byte PACKET_ID_LAST = 0x99;
        internal static readonly byte[] MANCHESTER_BYTE = { 0x55, 0x56, 0x59, 0x5A, 0x65, 0x66, 0x69, 0x6A, 0x95, 0x96, 0x99, 0x9A, 0xA5, 0xA6, 0xA9, 0xAA };

        private List<short> m_samples = new List<short>();

        internal ReaderSignal Silence(int milliseconds)
        {
            m_samples.AddRange(new short[44100 * milliseconds / 1000]);
            return this;
        }

        internal ReaderSignal Samples(IEnumerable<short> samples)
        {
            m_samples.AddRange(samples);
            return this;
        }

        /// <summary>
        /// A packet: preamble, sync, the raw id, then the number, length, data and checksum as
        /// Manchester nibbles, low first, and the trailing sync. wrongChecksum adds one to the
        /// checksum; cutAfter keeps only that many encoded bytes after the id and no trailer.
        /// </summary>
        internal ReaderSignal Packet(byte id, int number, byte[] data, bool wrongChecksum = false, int cutAfter = int.MaxValue)
        {
            byte length = (byte)(data.Length + 1);
            int sum = id + number + length;
            List<byte> values = new List<byte> { length };
            foreach (byte b in data)
            {
                values.Add(b);
                sum += b;
            }
            values.Add((byte)(-sum + (wrongChecksum ? 1 : 0)));

            List<byte> encoded = new List<byte> { MANCHESTER_BYTE[number] };
            foreach (byte value in values)
            {
                encoded.Add(MANCHESTER_BYTE[value & 0x0F]);
                encoded.Add(MANCHESTER_BYTE[value >> 4]);
            }
            List<byte> raw = new List<byte> { 0x55, 0x55, 0x55, 0x55, 0xF0, 0xF0, id };
            if (cutAfter < encoded.Count)
            {
                raw.AddRange(encoded.GetRange(0, cutAfter));
            }
            else
            {
                raw.AddRange(encoded);
                raw.Add(0xF0);
                raw.Add(0xF0);
            }
            m_samples.AddRange(Frame(raw.ToArray(), 6, 32767, -32768));
            return this;
        }

        internal static List<short> Frame(byte[] raw, int samplesPerBit, short high, short low)
        {
            List<short> samples = new List<short>();
            foreach (byte b in raw)
            {
                int frame = (b << 1) | 0x200;
                for (int bit = 0; bit < 10; bit++)
                {
                    for (int i = 0; i < samplesPerBit; i++)
                    {
                        samples.Add(((frame >> bit) & 1) == 1 ? high : low);
                    }
                }
            }
            return samples;
        }

        /// <summary>
        /// Writes the signal on the first channel of a 44100 Hz, 16-bit stereo WAV file.
        /// </summary>
        internal void WriteWav(string path)
        {
            using (WaveFileWriter writer = new WaveFileWriter(path, new WaveFormat(44100, 16, 2)))
            {
                byte[] frames = new byte[m_samples.Count * 4];
                for (int i = 0; i < m_samples.Count; i++)
                {
                    frames[i * 4] = (byte)m_samples[i];
                    frames[i * 4 + 1] = (byte)(m_samples[i] >> 8);
                }
                writer.Write(frames, 0, frames.Length);
            }
        }

        /// <summary>
        /// The samples of one channel of a 16-bit stereo WAV file.
        /// </summary>
        internal static List<short> ReadChannel(string path, int channel)
        {
            List<short> samples = new List<short>();
            using (WaveFileReader reader = new WaveFileReader(path))
            {
                byte[] frame = new byte[4];
                while (reader.Read(frame, 0, 4) == 4)
                {
                    samples.Add(BitConverter.ToInt16(frame, channel * 2));
                }
            }
            return samples;
        }
    }
}
