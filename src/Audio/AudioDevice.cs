/*
 * Connects a render stream and a capture stream, each built in the constructor with callbacks into
 * this class, and exposes start, stop and setup calls for both. Captured buffers flow from the
 * capture callback into a blocking FIFO queue. A consumer task, started when the capture stream
 * reports activation, takes them and passes each one to the handler supplied by the caller. The
 * `_isRecording` flag, shared by both threads, keeps that consumer running. Playback only forwards
 * caller buffers to the render stream and toggles `_isPlaying` around its start and stop.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using FENLAFEN.Audio.Interfaces;
using FENLAFEN.Audio.Common;

namespace FENLAFEN.Audio
{
    internal class AudioDevice
    {
        private IAudioRenderStream _audioRenderStream;
        private IAudioCaptureStream _audioCaptureStream;

        /// <summary>
        /// Handoff queue between the capture callback (producer) and the consumer task, so the
        /// capture side only enqueues and never runs the caller's handler itself.
        /// </summary>
        private BlockingCollection<AudioBufferCapturedEventArgs> _recordedAudioBuffer;

        private bool _isPlaying;
        private bool _isRecording;

        private byte[] m_loopedPlaybackBuffer;

        /// <summary>
        /// Runs on the consumer task's thread, one buffer at a time, in the order the buffers were
        /// captured.
        /// </summary>
        private Action<AudioBufferCapturedEventArgs> _audioCapturedEventHandler;


        public AudioDevice(Action<AudioBufferCapturedEventArgs> audioCapturedEventHandler)
        {
            _audioCapturedEventHandler = audioCapturedEventHandler;
            _audioRenderStream = new AudioRenderStream(OnAudioRenderStreamActivated, OnAudioBufferRendered);
            _audioCaptureStream = new AudioCaptureStream(OnAudioCaptureStreamActivated, OnAudioBufferCaptured);
            // Backing the collection with a ConcurrentQueue keeps buffers in FIFO order.
            _recordedAudioBuffer = new BlockingCollection<AudioBufferCapturedEventArgs>(new ConcurrentQueue<AudioBufferCapturedEventArgs>());
            _isRecording = false;
        }


        ~AudioDevice()
        {
        }


        void OnAudioRenderStreamActivated(WaveFormat waveFormat)
        {
        }


        void OnAudioBufferRendered(AudioBufferRenderedEventArgs e)
        {
        }


        void OnAudioCaptureStreamActivated(WaveFormat waveFormat)
        {
            // Start consumer thread to de-queue raw PCM data from capture thread.
            Task.Factory.StartNew(ProcessCapturedAudio);
        }


        /// <summary>
        /// Runs on the capture stream's side; Add on an unbounded collection does not wait.
        /// </summary>
        void OnAudioBufferCaptured(AudioBufferCapturedEventArgs e)
        {
            _recordedAudioBuffer.Add(e);
        }

        /// <summary>
        /// Dummy audio render function; spins while playback is active.
        /// </summary>
        void PlaybackDummy()
        {
            do { } while(_isPlaying);
        }

        /// <summary>
        /// This method is excuted by a task consumer thread.
        /// </summary>
        void ProcessCapturedAudio()
        {
            AudioBufferCapturedEventArgs rawPCMData = null;
            // Once recording has stopped, the loop keeps going until the queue is empty, so
            // buffers queued before the stop are still handed to the handler.
            while (_isRecording || _recordedAudioBuffer.Count > 0)
            {
                // Wait a while for a buffer, then look again whether recording has stopped, so the
                // task ends and does not hold its thread for good.
                if (!_recordedAudioBuffer.TryTake(out rawPCMData, 100))
                {
                    continue;
                }
                
                // Synchronously invoke the captured audio handler
                _audioCapturedEventHandler.Invoke(new AudioBufferCapturedEventArgs(rawPCMData.Buffer, rawPCMData.BytesRecorded, rawPCMData.NumberOfChannels));
            }
        }

        void onDeviceRecordedData()
        {
        }


        void generateStereoSound(int renderSampleRate, int waveFreq, AudioReaderConfiguration.WAVE_FORM_SIGNAL_TYPE waveType)
        {
            // Integer division, so the period is rounded down: 44100 Hz at 1000 Hz gives 44
            // samples.
            int tSamplesPerOscillation = renderSampleRate / waveFreq;

            int tHalfWaveThreshold = tSamplesPerOscillation / 2;

            short tSquareWaveMin = -32768;
            short tSquareWaveMax = 32767;

            short tWaveVal = tSquareWaveMin;

            // used for square wave
            bool tIsPositiveHalfWave = true;

            int tFrameIndex = 0;

            // size  = renderSampleRate * 2(left and right channel) * sizeof(INT16) / 10 (every 1/10 of a sec),
            // and one whole oscillation below 10 Hz
            int tTotalPlayBackBytes = tSamplesPerOscillation * 2 * 2 * Math.Max(1, waveFreq / 10);

            // At 48000 Hz and 1000 Hz there are 48 samples per period, so 48*2*2*100 = 19200
            // bytes, which is 4800 frames or 0.1 s. At 5 Hz, 5/10 is 0 and Max raises it to 1,
            // giving 9600*4 = 38400 bytes, one whole 0.2 s oscillation.
            m_loopedPlaybackBuffer = new byte[tTotalPlayBackBytes];

            // Each step writes one stereo frame of four bytes, and the `- 3` bound keeps all four
            // inside the array.
            for (int tIndex = 0; tIndex < tTotalPlayBackBytes - 3; tIndex += 4)
            {
                if (waveType == AudioReaderConfiguration.WAVE_FORM_SIGNAL_TYPE.SINE)
                {
                    // tFrameIndex counts the frames written so far, so t is their time in seconds.
                    double t = (double)tFrameIndex / renderSampleRate;

                    tWaveVal = (short)(Math.Sin(2.0 * Math.PI * waveFreq * t) * tSquareWaveMax);
                }
                else
                {
                    // The flag flips on frame 0 as well, so the first half-period is written at
                    // 32767 and the level switches every `tHalfWaveThreshold` frames after that.
                    if(tFrameIndex % tHalfWaveThreshold == 0)
                    {
                        tIsPositiveHalfWave = !tIsPositiveHalfWave;

                        if(tIsPositiveHalfWave)
                        {
                            tWaveVal = tSquareWaveMin;
                        }
                        else
                        {
                            tWaveVal = tSquareWaveMax;
                        }
                    }
                }

                // Writes the sample little-endian, low byte then high byte, with the same value on
                // the left and right channels.
                m_loopedPlaybackBuffer[tIndex] = (byte)tWaveVal;
                m_loopedPlaybackBuffer[tIndex + 1] = (byte)(tWaveVal >> 8);
                m_loopedPlaybackBuffer[tIndex + 2] = (byte)tWaveVal;
                m_loopedPlaybackBuffer[tIndex + 3] = (byte)(tWaveVal >> 8);

                tFrameIndex += 1;
            }
        }


        public bool startPlayback()
        { 
            // The flag is set before the stream starts, so anything that checks it during start
            // already sees playback as active.
            _isPlaying = true;

            _audioRenderStream.Start();

            return true;
        }

        public bool stopPlayback()
        {
            _audioRenderStream.Stop();
            _isPlaying = false;
            return true;
        }

        public void setupPlayback(byte[] playbackBuffer, bool leftChannel)
        {
            if(_audioRenderStream != null)
            {
                _audioRenderStream.setupPlayback(playbackBuffer, leftChannel);
            }
        }

        public void setupLoopedPlayback(byte[] loopedPlaybackBuffer)
        {
            if (_audioRenderStream != null)
            {
                _audioRenderStream.setupLoopedPlayback(loopedPlaybackBuffer);
            }
        }

        public bool update()
        {
            return true;
        }

        public bool startRecording(int recordingSampleRate)
        {
            // Setting the flag before Start means that a consumer task started on activation finds
            // it true and does not leave its loop at once. The sample-rate argument is not used
            // here.
            _isRecording = true;

            _audioCaptureStream.Start();

            return true;
        }

        public bool stopRecording()
        {
            // The stream stops before the flag is cleared, and the consumer then drains what is
            // still queued.
            _audioCaptureStream.Stop();

            _isRecording = false;
            return true;
        }

        public byte[] getRecordedData()
        {
            return null;
        }

        /// <summary>
        /// The static queries return fixed values and do not ask the device.
        /// </summary>
        public static bool isDeviceActive()
        {
            return false;
        }

        public static float getMasterVolume()
        {
            return 1.0f;
        }

        public static void setMasterVolume(float volume)
        {
        }

        public static bool isPlaybackFormatSupported(int playbackSampleRate)
        {
            return true;
        }

        public static bool isRecordingFormatSupported(int recordingSampleRate)
        {
            return true;
        }
    }
}
