// Stand-in for the sound card's speaker, which this machine lacks: it plays 44100 Hz, 16-bit
// stereo in buffers of 10 ms, paced in real time, into the WAV file named by the environment
// variable AUDIO_OUT (without it, into nothing). A looped buffer of stereo frames plays on both
// channels; samples set up to play once take the loop's place on their channel until they end.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using FENLAFEN.Audio.Common;
using FENLAFEN.Audio.Interfaces;

namespace FENLAFEN.Audio
{
    internal class AudioRenderStream : IAudioRenderStream
    {
        private const int SAMPLE_RATE = 44100;
        private const int FRAMES_PER_BUFFER = SAMPLE_RATE / 100;

        private Action<WaveFormat> _activated;
        private Action<AudioBufferRenderedEventArgs> _rendered;
        private readonly object _playbackLock = new object();
        private byte[] _loopedPlaybackBuffer;
        private int _loopedPlaybackPosition;
        private Queue<short> _playOnceSamples = new Queue<short>();
        private bool _playOnceLeftChannel;
        private NAudio.Wave.WaveFileWriter _writer;
        private Thread _thread;
        private volatile bool _isPlaying;

        public AudioRenderStream(Action<WaveFormat> activated, Action<AudioBufferRenderedEventArgs> rendered)
        {
            _activated = activated;
            _rendered = rendered;
        }

        public void setupLoopedPlayback(byte[] loopedPlaybackBuffer)
        {
            lock (_playbackLock)
            {
                _loopedPlaybackBuffer = loopedPlaybackBuffer;
                _loopedPlaybackPosition = 0;
            }
        }

        /// <summary>
        /// Queues mono 16-bit samples, low byte first, to play once on the left channel, or on the
        /// right when leftChannel is false.
        /// </summary>
        public void setupPlayback(byte[] playbackBuffer, bool leftChannel)
        {
            lock (_playbackLock)
            {
                _playOnceLeftChannel = leftChannel;
                for (int i = 0; i + 1 < playbackBuffer.Length; i += 2)
                {
                    _playOnceSamples.Enqueue((short)(playbackBuffer[i] | (playbackBuffer[i + 1] << 8)));
                }
            }
        }

        public void Start()
        {
            WaveFormat format = new WaveFormat(SAMPLE_RATE, 16, 2);
            _activated(format);
            string path = Environment.GetEnvironmentVariable("AUDIO_OUT");
            if (!string.IsNullOrEmpty(path))
            {
                _writer = new NAudio.Wave.WaveFileWriter(path, format);
            }
            _isPlaying = true;
            _thread = new Thread(RenderLoop);
            _thread.IsBackground = true;
            _thread.Start();
        }

        public void Stop()
        {
            _isPlaying = false;
            if (_thread != null)
            {
                _thread.Join();
                _thread = null;
            }
            if (_writer != null)
            {
                _writer.Dispose();
                _writer = null;
            }
        }

        void RenderLoop()
        {
            byte[] buffer = new byte[FRAMES_PER_BUFFER * 4];
            long framesPlayed = 0;
            Stopwatch clock = Stopwatch.StartNew();
            while (_isPlaying)
            {
                lock (_playbackLock)
                {
                    for (int i = 0; i < buffer.Length; i += 4)
                    {
                        fillFrame(buffer, i);
                    }
                }
                if (_writer != null)
                {
                    _writer.Write(buffer, 0, buffer.Length);
                }
                framesPlayed += FRAMES_PER_BUFFER;
                long due = framesPlayed * 1000 / SAMPLE_RATE;
                while (_isPlaying && clock.ElapsedMilliseconds < due)
                {
                    Thread.Sleep(1);
                }
                _rendered(new AudioBufferRenderedEventArgs());
            }
        }

        void fillFrame(byte[] buffer, int index)
        {
            if (_loopedPlaybackBuffer != null && _loopedPlaybackBuffer.Length >= 4)
            {
                if (_loopedPlaybackPosition + 4 > _loopedPlaybackBuffer.Length)
                {
                    _loopedPlaybackPosition = 0;
                }
                Array.Copy(_loopedPlaybackBuffer, _loopedPlaybackPosition, buffer, index, 4);
                _loopedPlaybackPosition += 4;
            }
            else
            {
                Array.Clear(buffer, index, 4);
            }
            if (_playOnceSamples.Count > 0)
            {
                short sample = _playOnceSamples.Dequeue();
                int channelIndex = _playOnceLeftChannel ? index : index + 2;
                buffer[channelIndex] = (byte)sample;
                buffer[channelIndex + 1] = (byte)(sample >> 8);
            }
        }
    }
}
