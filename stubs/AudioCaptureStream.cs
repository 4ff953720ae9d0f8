// Stand-in for the sound card's microphone, which this machine lacks: it records from the WAV
// file named by the environment variable AUDIO_IN, handing its samples on in buffers of 10 ms,
// paced in real time. Without AUDIO_IN it reports 44100 Hz, 16-bit stereo and hands nothing.
using System;
using System.Diagnostics;
using System.Threading;
using FENLAFEN.Audio.Common;
using FENLAFEN.Audio.Interfaces;

namespace FENLAFEN.Audio
{
    internal class AudioCaptureStream : IAudioCaptureStream
    {
        private Action<WaveFormat> _activated;
        private Action<AudioBufferCapturedEventArgs> _captured;
        private NAudio.Wave.WaveFileReader _reader;
        private Thread _thread;
        private volatile bool _isCapturing;

        public AudioCaptureStream(Action<WaveFormat> activated, Action<AudioBufferCapturedEventArgs> captured)
        {
            _activated = activated;
            _captured = captured;
        }

        public void Start()
        {
            string path = Environment.GetEnvironmentVariable("AUDIO_IN");
            if (string.IsNullOrEmpty(path))
            {
                _activated(new WaveFormat(44100, 16, 2));
                return;
            }
            _reader = new NAudio.Wave.WaveFileReader(path);
            _activated(new WaveFormat(_reader.WaveFormat.SampleRate, _reader.WaveFormat.BitsPerSample, _reader.WaveFormat.Channels));
            _isCapturing = true;
            _thread = new Thread(CaptureLoop);
            _thread.IsBackground = true;
            _thread.Start();
        }

        public void Stop()
        {
            _isCapturing = false;
            if (_thread != null)
            {
                _thread.Join();
                _thread = null;
            }
            if (_reader != null)
            {
                _reader.Dispose();
                _reader = null;
            }
        }

        /// <summary>
        /// Hands on each buffer once the time it takes to record has passed; after the file's end
        /// it hands nothing more.
        /// </summary>
        void CaptureLoop()
        {
            NAudio.Wave.WaveFormat format = _reader.WaveFormat;
            int bufferSize = format.SampleRate / 100 * format.BlockAlign;
            long framesRecorded = 0;
            Stopwatch clock = Stopwatch.StartNew();
            while (_isCapturing)
            {
                byte[] buffer = new byte[bufferSize];
                int bytesRecorded = _reader.Read(buffer, 0, bufferSize);
                if (bytesRecorded <= 0)
                {
                    return;
                }
                framesRecorded += bytesRecorded / format.BlockAlign;
                long due = framesRecorded * 1000 / format.SampleRate;
                while (_isCapturing && clock.ElapsedMilliseconds < due)
                {
                    Thread.Sleep(1);
                }
                if (_isCapturing)
                {
                    _captured(new AudioBufferCapturedEventArgs(buffer, bytesRecorded, format.Channels));
                }
            }
        }
    }
}
