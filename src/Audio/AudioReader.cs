/*
 * Runs a two-way link over an audio port. openDevice picks sample rates, loops a generated sine or
 * square carrier, and starts recording. Each captured buffer flows through processRecordedData,
 * comparator, processSample, processBytes and processPackets: first-channel samples become levels,
 * timed edges become 10-bit frames, Manchester nibbles become packet fields, and checked packets
 * become one DeviceEventDataChange per transaction. Three PortableTimers bound the gaps in a
 * transaction; when one expires it raises DeviceEventDataError and resets the shared decoder
 * fields. sendCommandToDevice frames a hex command the same way and hands it to the device as
 * 16-bit samples, so openDevice must come first.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using FENLAFEN.LogAnalysis;

namespace FENLAFEN.Audio
{
    /// <summary>
    /// One instance holds a single decoder state machine and one set of timers. The decoder fields
    /// are written both from OnAudioBufferCaptured and from the timer callbacks, which
    /// PortableTimer runs through Task.Run.
    /// </summary>
    internal class AudioReader
    {
        /// <summary>
        /// Raised with Connected at the end of a successful openDevice, and with Disconnected from
        /// closeDevice when the device was open.
        /// </summary>
        public event EventHandler<MTServiceState> DeviceEventStateChange;
        /// <summary>
        /// Raised only in the FIRST_REAL_BYTE alert mode, at most once per transaction, when the
        /// first packet id is accepted; its argument is null.
        /// </summary>
        public event EventHandler DeviceEventDataStart;
        /// <summary>
        /// Carries the data bytes of every packet of one transaction, joined in arrival order. It
        /// is raised once, when the last packet passes its checksum.
        /// </summary>
        public event EventHandler<Byte[]> DeviceEventDataChange;
        /// <summary>
        /// Raised with the reason each time the decoder gives up on a transaction; every path that
        /// raises it calls resetEverything afterwards.
        /// </summary>
        public event EventHandler<MTCardDataError> DeviceEventDataError;
        /// <summary>
        /// Raised on the 1st, 11th, 21st and later recorded buffers after openDevice, with that
        /// buffer's first 16-bit value.
        /// </summary>
        public event EventHandler<Int16> DeviceEventDataSample;

        /// <summary>
        /// Leaves the device closed. rxData, m_audioDevice and the timers stay null until
        /// openDevice, so decoding and sending only work after it.
        /// </summary>
        internal AudioReader() 
        {
            m_isOpened = false;
            clearBuffers();
            setConfiguration(AudioReaderConfiguration.getDefaultConfiguration());
        }

        ~AudioReader() 
        {
        }

        //
        // Sound Play (Output)
        //

        // generate a sinewave
        void generateStereoSound(int playbackSampleRate, AudioReaderConfiguration.WAVE_FORM_SIGNAL_TYPE waveType)
        {
            int waveFrequency = m_configuration.getWaveFormFrequency();
            // Samples per wave cycle, truncated toward zero: 44100 Hz and 1000 Hz give 44, and
            // halfperiod is then 22.
            int period = playbackSampleRate / waveFrequency;
            int halfperiod = period / 2;
            short minSample = short.MinValue;
            short maxSample = short.MaxValue;
            short sample = minSample;
            bool minSampleSent = true;

            // m_totalTime counts stereo frames from zero, so the sine phase and the square-wave
            // toggles both start at the first frame of the buffer that is later looped.
            m_totalTime = 0;
            // Buffer length is period * 2 bytes per sample * 2 channels * (frequency / 10), so it
            // holds one tenth of a second of stereo audio when the frequency divides the rate
            // evenly, and one whole period below 10 Hz. For example, 44100 Hz and 2205 Hz give
            // period 20 and 80 * 220 = 17600 bytes.
            m_playbackBufferSize = period * 2 * 2 * Math.Max(1, waveFrequency / 10);
            m_playbackBuffer = new byte[m_playbackBufferSize];

            // Each pass writes one frame of two 16-bit little-endian samples (4 bytes). The -3
            // keeps i + 3 inside the buffer.
            for (var i=0; i < m_playbackBufferSize-3; i += 4) 
            {
                {
                    // Time of this frame in seconds, found as the frame index over the sample
                    // rate.
                    var time = (double) m_totalTime / (double) playbackSampleRate;
                    if (waveType == AudioReaderConfiguration.WAVE_FORM_SIGNAL_TYPE.SINE) 
                    {
                        // Scaling by 32767 makes the sine span almost the full signed 16-bit
                        // range.
                        sample = (short)(Math.Sin(2 * Math.PI * waveFrequency * time) * maxSample);
                    }
                    else 
                    {
                        // The square wave flips level every halfperiod samples, counting from
                        // m_totalTime = 0, so it starts on the maxSample half.
                        if (m_totalTime % halfperiod == 0) 
                        {
                            minSampleSent = ! minSampleSent;
                            if (minSampleSent == true) 
                            {
                                sample = minSample;
                            }
                            else 
                            {
                                sample = maxSample;
                            }
                        }
                    }

                    // With swap set, the tone goes in the frame's first sample (bytes i and i+1);
                    // otherwise it goes in the second (bytes i+2 and i+3). The other slot gets the
                    // same tone when m_bothLeftRight is set and zero otherwise. The low byte is
                    // written before the high byte.
                    if (m_swapLeftRight) 
                    {
                        m_playbackBuffer [i]     = (byte) (sample);
                        m_playbackBuffer [i + 1] = (byte) (sample >> 8);
                        if (m_bothLeftRight) 
                        {
                            m_playbackBuffer [i + 2] = (byte) (sample);
                            m_playbackBuffer [i + 3] = (byte) (sample >> 8);
                        } 
                        else 
                        {
                            m_playbackBuffer [i + 2] = (byte) (0x00);
                            m_playbackBuffer [i + 3] = (byte) (0x00);
                        }
                    } 
                    else 
                    {
                        m_playbackBuffer [i + 2] = (byte) (sample);
                        m_playbackBuffer [i + 3] = (byte) (sample >> 8);
                        if (m_bothLeftRight) 
                        {
                            m_playbackBuffer [i] = (byte) (sample);
                            m_playbackBuffer [i + 1] = (byte) (sample >> 8);
                        } 
                        else 
                        {
                            m_playbackBuffer [i] = (byte) (0x00);
                            m_playbackBuffer [i + 1] = (byte) (0x00);
                        }
                    }
                }
                m_totalTime++;
            }

        }

        //
        // Signal Processing / Manchester Decoder
        //

        void OnIntraPacketTimerDue(object sender, object e)
        {
            // Fires when a data packet's number was accepted but its checksum did not arrive
            // within the intra-packet interval. The started flag is cleared before Stop so later
            // code sees the timer as idle.
            intraPacketTimeoutStarted = false;
            m_intraPacketTimer.Stop();
            // NOTIFY
            if (DeviceEventDataError != null) 
            {
                DeviceEventDataError (this, MTCardDataError.ChipIncompleteTimeout);
            }
            resetEverything();
        }

        /// <summary>
        /// Fires when a standard packet ended and no next packet id was accepted in time. A last
        /// packet never starts this timer.
        /// </summary>
        void OnInterPacketTimerDue(object sender, object e)
        {
            interPacketTimeoutStarted = false;
            m_interPacketTimer.Stop();
            // NOTIFY
            if (DeviceEventDataError != null) 
            {
                DeviceEventDataError (this, MTCardDataError.ChipMissingPacketTimeout);
            }
            resetEverything();
        }

        /// <summary>
        /// This timer runs from openDevice, or from the first edge seen in SYNC1, and restarts each
        /// time a first sync pulse is accepted. It fires when none is accepted within its interval;
        /// resetEverything stops it.
        /// </summary>
        void OnInterTransactionTimerDue(object sender, object e)
        {
            interTransactionTimeoutStarted = false;
            m_interTransactionTimer.Stop();
            // NOTIFY
            if (DeviceEventDataError != null) 
            {
                DeviceEventDataError (this, MTCardDataError.ChipNoActivityTimeout);
            }
            resetEverything();
        }

        /// <summary>
        /// Takes interleaved 16-bit PCM and feeds the decoder only the first channel's sample of
        /// each frame. With 2 channels and 8 bytes, shortsRead is 4, and indexes 0 and 2 are used.
        /// </summary>
        void processRecordedData(byte[] dataBuffer, int bytesRead, int numChannels)
        {
            if (bytesRead > 0)
            {
                // Any exception thrown while decoding, including one from an event handler raised
                // further down the chain, is caught below and dropped; the rest of this buffer is
                // then not processed.
                try
                {                
                    int shortsRead = bytesRead / 2;
                    var shortBuffer = new short[shortsRead];

                    if (shortBuffer != null && shortBuffer.Length >= shortsRead)
                    {
                        // BlockCopy moves raw bytes, so each short is built from two consecutive
                        // bytes in the host's byte order.
                        Buffer.BlockCopy(dataBuffer, 0, shortBuffer, 0, bytesRead);

                        for (var i = 0; i < shortsRead; i += numChannels)
                        {
                            // currentLevel is a field rather than an argument because
                            // processSample reads it from there.
                            currentAudioSample = shortBuffer[i];
                            currentLevel = comparator(currentAudioSample);
                            processSample();
                        }
                        // Because of the post-increment, the test sees counts 0, 10, 20 and so on,
                        // so the event fires on the 1st, 11th and 21st buffers.
                        if (m_updateCount++ % UPDATE_INTERVAL == 0) 
                        {
                            if (DeviceEventDataSample != null) 
                            {
                                DeviceEventDataSample(this, shortBuffer[0]);
                            }
                        }
                    }
                }
                catch (Exception) 
                {
                }
            }
        }

        // Audio Sample Value Comparator
        short comparator(short audioSample)
        {
            // Starting from lastLevel means a sample between the two thresholds keeps the previous
            // level. This hysteresis band stops small swings around zero from producing edges.
            short level = lastLevel;

            short logicHigh = m_configuration.getLogicHigh();
            short logicLow = m_configuration.getLogicLow();
            bool isLogicInverted = m_configuration.isLogicInverted();

            // Inversion maps a level L to logicHigh - L. With high 1 and low 0, a high reading
            // becomes 0 and a low reading becomes 1.
            if (audioSample > m_configuration.getHighComparatorThreshold()) {
                level = logicHigh;
                if (isLogicInverted) level = (short) (logicHigh - level);
            } else if (audioSample < m_configuration.getLowComparatorThreshold()) {
                level = logicLow;
                if (isLogicInverted) level = (short) (logicHigh - level);
            }
            return level;
        }

        // Receiver initializer
        void initSettings()
        {
            // Called from openDevice. On a reopen it zeroes and reuses rxData; the first time it
            // allocates RX_DATA_MAX_SIZE bytes.
            resetEverything();
            if (rxData != null)
            {
                for (int i = 0; i < rxData.Length; i++)
                {
                    rxData[i] = 0;
                }
            }
            else
            {
                rxData = new byte[RX_DATA_MAX_SIZE];
            }
            rxDataIndex = 0;
        }

        /// <summary>
        /// Puts the receiver back to waiting for a new transaction: sync search, packet number 0,
        /// empty data, and no timers running. Before openDevice the timers are still null, which
        /// the cancel methods allow for.
        /// </summary>
        public void resetEverything()
        {
            initPacket();
            // The level assumed before any sample. The comparator keeps returning it until a
            // sample crosses a threshold.
            lastLevel = 0x01; 
            reset_L0();
            sampleCount = 0;
            // True means the next accepted packet id opens a transaction.
            firstPacketReceived = true;
            firstPacketReceivedAcknowledged = false;
            lastPacketReceived = false;
            expectedPacketNum = 0;
            currentPacketId = 0;
            currentPacketNum = 0;
            rxDataIndex = 0;
            // Stops all three timers. After an error or a finished transaction, none fires until a
            // new edge restarts the no-activity timer.
            cancelTransmissionTimeouts();
            mReceivedWholePacket = false;
        }

        /// <summary>
        /// Clears only the fields of one packet. rxDataIndex is left alone, so data from several
        /// packets of a transaction piles up in rxData.
        /// </summary>
        void initPacket()
        {
            packetState = PACKET_STATES.PACKET_ID;
            packetBytesSoFar = 0;
            packetLength = 0;
            calcChecksum = 0x00;
            rcvdChecksum = 0x00;
        }

        /// <summary>
        /// Sends the bit decoder back to looking for the first sync pulse. It also clears
        /// lastPacketReceived, so processBytes must let processPackets read that flag before
        /// calling this.
        /// </summary>
        void reset_L0()
        {
            l0_State = L0_STATES.SYNC1;
            lastPacketReceived = false;
        }

        void processSample()
        {
            // sampleCount counts samples since the last accepted edge and wraps at 1000, so only
            // runs shorter than that are measured correctly. At an edge, sampleCount - 1 is the
            // run length. For example, an edge sets the count to 1; nine more samples at that
            // level bring it to 10; the next edge makes it 11, which is a run of 10 samples.
            sampleCount++;

            if (sampleCount == 1000) {
                sampleCount = 0;
            }
            // Only level changes drive the state machine; the stretch between edges is measured by
            // sampleCount alone.
            if (currentLevel != lastLevel) {
                switch (l0_State) {
                // SYNC1 waits for a change to the configured logic low, which starts the first
                // sync pulse.
                case L0_STATES.SYNC1:
                    if (interTransactionTimeoutStarted == false) {
                        startTransactionTimeout();
                    }
                    if (currentLevel == m_configuration.getLogicLow()) {
                        l0_State = L0_STATES.SYNC2;
                        sampleCount = 1;
                    }
                    break;
                case L0_STATES.SYNC2:
                    // The low pulse must last strictly inside the sync limits. If it does, the
                    // no-activity countdown starts over; if not, the search restarts.
                    if ((sampleCount - 1 > m_configuration.getLowerSyncSampleLimit()) && (sampleCount - 1 < m_configuration.getUpperSyncSampleLimit())) {
                        l0_State = L0_STATES.SYNC3;
                        sampleCount = 1;
                        if (interTransactionTimeoutStarted == true) {
                            cancelTransactionTimeout();
                            startTransactionTimeout();
                        }
                    } else {
                        reset_L0();
                    }
                    break;
                case L0_STATES.SYNC3:
                    // The second pulse, at the other level, must also be of sync length. Bit
                    // collection then begins with bitPos at bit 0 and a fresh packet.
                    if ((sampleCount - 1 > m_configuration.getLowerSyncSampleLimit()) && (sampleCount - 1 < m_configuration.getUpperSyncSampleLimit())) {
                        l0_State = L0_STATES.DATA;
                        sampleCount = 1;
                        bitPos = 0x01;
                        dataByte = 0;
                        initPacket();
                    } else {
                        reset_L0();
                    }
                    break;
                case L0_STATES.DATA:
                    // A run within the data limits holds one or more equal bits. The loop takes
                    // one bit per pass while the remaining count is above the half-bit limit.
                    if ((sampleCount - 1 > m_configuration.getLower3BitLimit()) && (sampleCount - 1 < m_configuration.getUpper3BitLimit())) {
                        var numberOfIterations = 0;
                        do {
                            if (currentLevel == m_configuration.getLogicLow()) {
                                // The bit at bitPos is set when the level just reached equals the
                                // configured logic low, and is left clear otherwise.
                                dataByte=(short) (dataByte | bitPos);
                            }
                            //
                            bitPos = (bitPos << 1);
                            numberOfIterations++;
                            // The amount subtracted grows each pass: 6, then 12, then 18. For
                            // example, with sampleCount 13 and a half-bit limit of 3, pass one
                            // leaves 7 and pass two leaves -5, so the run yields two bits.
                            sampleCount -= 6 * numberOfIterations;
                            //
                        } while (sampleCount > m_configuration.getHalfBitLimit());
                        // A bitPos beyond the configured maximum means the run held more bits than
                        // the frame has room for, so the frame is dropped and sync search
                        // restarts.
                        if (bitPos > m_configuration.getMaxBitPosition()) 
                        {
                            reset_L0();
                        }
                        else if (bitPos == m_configuration.getMaxBitPosition()) 
                        {
                            // Frame check: bit 0 must be 0 and bit 9 must be 1, which is the
                            // framing composeMessage writes. Bits 1 to 8 carry the byte, least
                            // significant first.
                            if ((dataByte & 0x201) == 0x200) {
                                sampleCount = 1;
                                bitPos = 0x01;

                                processBytes((byte)((dataByte >> 1) & 0x00ff));
                                dataByte = 0;

                            } else {
                                reset_L0();
                            }
                        } else {
                            // The frame is not complete yet, so the next run is measured from this
                            // edge.
                            sampleCount = 1;
                        }
                    } else if ((sampleCount - 1 > m_configuration.getLowerSyncSampleLimit()) && (sampleCount - 1 < m_configuration.getUpperSyncSampleLimit())) {
                        l0_State = L0_STATES.DATA;
                        sampleCount = 1;
                        bitPos = 0x01;
                        dataByte = 0;
                        initPacket();
                    } else {
                        reset_L0();
                    }
                    break;
                }
                lastLevel = currentLevel;
            }
        }

        /// <summary>
        /// Reads four 2-bit pairs from the low end. The pair 10 gives a 1 bit and 01 gives a 0 bit,
        /// filling bits 1, 2, 4 and 8 of the result. A pair of 00 or 11 returns 0xFF, which no
        /// valid result (0 to 15) can equal. For 0x96, the pairs from the low end are 10, 01, 01,
        /// 10, giving 1 + 8 = 9.
        /// </summary>
        static byte decodeManchesterByte(byte b)
        {
            byte decodedByte = 0;
            // Loops four times, for decodedBit = 1, 2, 4, 8, one time per 2-bit pair.
            for (byte decodedBit = 1; decodedBit <= 8; decodedBit <<= 1) {
                byte bitPair = (byte)(b & 3);
                if ((bitPair == 0) || (bitPair == 3)) {
                    return 0xff;
                }
                if ((bitPair & 2) == 2) {
                    decodedByte |= decodedBit;
                }
                b >>= 2;
            }
            return decodedByte;
        }

        /// <summary>
        /// Handles one frame byte per call. The packet order is: id, number, length low then high
        /// nibble, two bytes per data byte, then checksum low then high nibble. A byte that fails
        /// decoding sends the decoder back to SYNC1. DATA is only re-entered through initPacket, so
        /// the packet in progress is then lost.
        /// </summary>
        void processBytes(byte rawByte)
        {
            byte decodedByte = decodeManchesterByte(rawByte);

            if (decodedByte == 0xff) {
                reset_L0();
                return;
            }

            switch (packetState) {
            case PACKET_STATES.PACKET_ID:
                // The id is matched as the raw frame byte, not as the decoded nibble. It must
                // still pass decoding first.
                currentPacketId = rawByte;
                if ((currentPacketId == PACKET_ID_STANDARD) || (currentPacketId == PACKET_ID_LAST) || (currentPacketId == PACKET_ID_ACK_NACK)) {
                    // packetState moves to PACKET_NUM before any of the returns below. So in every
                    // accepted case the next byte is read as the packet number.
                    packetState = PACKET_STATES.PACKET_NUM;
                    // calcChecksum starts at 0, and the id, number, length and each data byte are
                    // subtracted from it modulo 256. It therefore ends equal to the low byte of
                    // the negated sum that calcResponseChksum sends.
                    calcChecksum -= currentPacketId;
                    if (currentPacketId == PACKET_ID_LAST) {
                        lastPacketReceived = true;
                    }
                    // The first packet of a transaction resets the data index and may raise
                    // DataStart. In the FIRST_REAL_BYTE and NEVER alert modes it returns before
                    // parsing the packet, so the rest of that packet is not parsed.
                    if (firstPacketReceived == true) {
                        firstPacketReceived = false;
                        rxDataIndex = 0;
                        if (! firstPacketReceivedAcknowledged) {
                            if (m_configuration.getTransmissionAlertMode() == AudioReaderConfiguration.TRANSMISSION_ALERT_MODE.FIRST_REAL_BYTE) {
                                // NOTIFY
                                if (DeviceEventDataStart != null) 
                                {
                                    DeviceEventDataStart(this, null);
                                }

                                firstPacketReceivedAcknowledged = true;
                                return;
                            } else if (m_configuration.getTransmissionAlertMode() == AudioReaderConfiguration.TRANSMISSION_ALERT_MODE.NEVER) {
                                firstPacketReceivedAcknowledged = true;
                                return;
                            }
                        }
                    } else {
                        // A later packet must follow one that reached its checksum; otherwise the
                        // previous packet was cut off part-way.
                        if (mReceivedWholePacket == false) {

                            // NOTIFY
                            if (DeviceEventDataError != null) 
                            {
                                DeviceEventDataError(this, MTCardDataError.ChipBadPacketSequence);
                            }

                            resetEverything();
                            return;
                        }
                        if (interPacketTimeoutStarted == true) {
                            cancelInterPacketTimeout();
                        }
                        // Clearing the flag makes the following id check apply to the packet that
                        // starts now.
                        mReceivedWholePacket = false;
                        return;
                    }
                } else {
                    reset_L0();
                    return;
                }
                break;
            case PACKET_STATES.PACKET_NUM:
                currentPacketNum = decodedByte;
                // Packet numbers are single nibbles that must arrive in order, starting from 0
                // after each reset.
                if (currentPacketNum != expectedPacketNum) {

                    // NOTIFY
                    if (DeviceEventDataError != null) 
                    {
                        DeviceEventDataError (this, MTCardDataError.ChipPacketNotExpected);
                    }

                    resetEverything();
                    return;
                }
                // Ack/nack packets are not covered by the intra-packet timeout.
                if ((currentPacketId == PACKET_ID_STANDARD) || (currentPacketId == PACKET_ID_LAST)) {
                    startIntraPacketTimeout();
                }
                packetState = PACKET_STATES.PACKET_LENGTH_A;
                calcChecksum -= currentPacketNum;
                return;
            case PACKET_STATES.PACKET_LENGTH_A:
                packetLength = decodedByte;
                packetState = PACKET_STATES.PACKET_LENGTH_B;
                return;
            case PACKET_STATES.PACKET_LENGTH_B:
                // The length is the low nibble plus 16 times the high nibble. It counts data bytes
                // plus one, so 1 means no data and 4 means three data bytes.
                packetLength += decodedByte * 16;
                calcChecksum -= (byte) packetLength;
                // A zero length is dropped by returning to sync search. packetState is reset
                // later, when initPacket runs on the next entry to DATA.
                if (packetLength < 1) {
                    reset_L0();
                } else if (packetLength == 1) {
                    packetState = PACKET_STATES.CHECKSUM_LSB;
                } else {
                    packetState = PACKET_STATES.MSG_LSB;
                }
                return;
            case PACKET_STATES.MSG_LSB:
                // Data bytes are stored at rxDataIndex. This index keeps counting across the
                // packets of one transaction and only goes back to 0 on a reset or on a
                // transaction's first packet.
                rxData[rxDataIndex] = decodedByte;
                packetState = PACKET_STATES.MSG_MSB;
                return;
            case PACKET_STATES.MSG_MSB:
                // The low nibble is at most 15 and the high part at most 240, so the sum always
                // fits in one byte.
                rxData[rxDataIndex] += (byte) (decodedByte * 16);
                calcChecksum -= rxData[rxDataIndex];
                packetBytesSoFar++;
                rxDataIndex++;
                // Stops after packetLength - 1 data bytes, one short of the length field, because
                // that field counts one more than the data.
                if (packetBytesSoFar == packetLength - 1) {
                    packetState = PACKET_STATES.CHECKSUM_LSB;
                } else {
                    packetState = PACKET_STATES.MSG_LSB;
                }
                return;
            case PACKET_STATES.CHECKSUM_LSB:
                rcvdChecksum = decodedByte;
                packetState = PACKET_STATES.CHECKSUM_MSB;
                return;
            case PACKET_STATES.CHECKSUM_MSB:
                rcvdChecksum += (byte) (decodedByte * 16);
                // This flag lets the next packet id be accepted as a proper follow-on.
                mReceivedWholePacket = true;
                if (intraPacketTimeoutStarted == true) {
                    cancelIntraPacketTimeout();
                }
                // processPackets must run before reset_L0, which clears the lastPacketReceived
                // flag that processPackets reads.
                processPackets();
                reset_L0();
                // After a standard packet, another one must follow within the inter-packet
                // interval; a last packet ends the transaction instead.
                if (currentPacketId == PACKET_ID_STANDARD) {
                    startInterPacketTimeout();
                }
                break;
            default:
                reset_L0();
                break;
            }
        }

        /// <summary>
        /// In FIRST_REAL_PACKET mode, the first complete packet only sets the acknowledged flag; no
        /// event is raised from here.
        /// </summary>
        void processPackets()
        {
            if (firstPacketReceivedAcknowledged == false && m_configuration.getTransmissionAlertMode() == AudioReaderConfiguration.TRANSMISSION_ALERT_MODE.FIRST_REAL_PACKET) {
                firstPacketReceivedAcknowledged = true;
            }
            // A checksum mismatch on any packet drops the whole transaction, including data
            // already gathered from earlier packets.
            if (calcChecksum != rcvdChecksum) {

                // NOTIFY
                if (DeviceEventDataError != null)
                {
                    DeviceEventDataError(this, MTCardDataError.ChipPacketChecksumError);
                }

                resetEverything();
                return;
            }
            incrementExpectedPacketNumber();
            if (lastPacketReceived) 
            {
                // Only rxDataIndex bytes are copied, so handlers get just the received data rather
                // than the 2048-byte work buffer, which the reset then reuses.
                byte[] rxBytes = new byte[rxDataIndex];
                Array.Copy(rxData, rxBytes, rxDataIndex);

                // NOTIFY
                if (DeviceEventDataChange != null) 
                {
                    DeviceEventDataChange(this, rxBytes);
                }
                resetEverything();
            }
        }

        /// <summary>
        /// Wraps from 15 to 0, matching the 4-bit packet number carried on the line.
        /// </summary>
        void incrementExpectedPacketNumber()
        {
            expectedPacketNum++;
            if (expectedPacketNum == 16) {
                expectedPacketNum = 0;
            }
        }

        // HEX to BYTE
        public static byte[] hexStringToByteArray(string str)
        {
            // Uses two characters per byte, high nibble first, ignoring case: "0aF3" gives {0x0A,
            // 0xF3}, and an empty string gives an empty array.
            byte[] buffer = new byte[str.Length >> 1];
            for (int i = 0; i < str.Length; i += 2) {
                int high = hexDigits.IndexOf(char.ToUpperInvariant(str[i]));
                int low = hexDigits.IndexOf(char.ToUpperInvariant(str[i + 1]));
                // Any character outside 0-9 and A-F, in either case, raises ArgumentException.
                if ((high == -1) || (low == -1)) 
                {
                    throw new ArgumentException("The string contains an invalid digit.", "s");
                }
                buffer[i >> 1] = (byte) ((high << 4) | low);
            }
            return buffer;
        }

        // byte[] => sample[]
        // Converts the command bytes to 16 bit samples for audio output
        void composeMessage(bool invertCommand)
        {
            // An empty command does nothing. After composing, m_command is emptied.
            if (m_command.Length > 0) {
                byte[] commandBytes = hexStringToByteArray(m_command);
                if (commandBytes.Length > 0) {
                    // Frame size: 6 preamble bytes, id, number, 2 length and 2 checksum bytes
                    // make 12, plus 2 per data byte and 2 trailing bytes. For 3 data bytes that is
                    // 12 + 6 + 2 = 20 bytes.
                    var length = 12 + commandBytes.Length * 2 + 2;
                    byte[] message = new byte[length];
                    // The command always goes out as packet number 0.
                    buildMessage(message, 0, commandBytes, commandBytes.Length);
                    short HIGH;
                    short LOW;
                    int index = 0;
                    // Inverting only swaps which extreme a 1 bit and a 0 bit get; the timing is
                    // the same.
                    if (invertCommand) {
                        HIGH = short.MinValue; // -32768
                        LOW = short.MaxValue;  // 32767
                    } else {
                        HIGH = short.MaxValue;
                        LOW = short.MinValue;
                    }
                    var bitsPerByte = 10;
                    var samplesPerBit = 6;
                    // Each frame byte is 10 bits of 6 equal samples, or 60 samples. A 3-byte
                    // command makes 20 frame bytes, which gives 1200 samples and 2400 playback
                    // bytes.
                    int totalSamples = length * bitsPerByte * samplesPerBit;
                    m_commandBuffer = new Int16[totalSamples];
                    for (int i = 0; i < length; ++i)
                    {
                        // Shifting left leaves bit 0 as a 0 start bit, and 0x200 sets bit 9 as the
                        // stop bit. The bits are sent least significant first, which is the frame
                        // that processSample checks for.
                        short nextByte = message[i];
                        nextByte <<= 1;
                        nextByte |= 0x200;
                        var bit = 0x01;
                        for (int j = 0; j < bitsPerByte; ++j) 
                        {
                            short level;
                            if ((nextByte & bit) == bit) 
                            {
                                level = HIGH;
                            } 
                            else 
                            {
                                level = LOW;
                            }
                            for (int k = 0; k < samplesPerBit; ++k) 
                            {
                                m_commandBuffer[index++] = level;
                            }
                            bit <<= 1;
                        }
                    }
                    m_commandBufferSize = totalSamples;
                    m_commandIndex = 0;
                    if (m_commandBufferSize > 0) 
                    {
                        // Each sample is stored as two bytes, low byte first.
                        byte[] newPlaybackBuffer = new byte[m_commandBufferSize * 2];
                        {
                            Int16 value;
                            for (int i = 0; i < m_commandBufferSize; ++i)
                            {
                                value = m_commandBuffer[i];
                                newPlaybackBuffer[i * 2] = (byte)(value);
                                newPlaybackBuffer[i * 2 + 1] = (byte)(value >> 8);
                            }
                        }
                        // m_audioDevice is only set by openDevice, so sending before opening has
                        // no device to play on.
                        m_audioDevice.setupPlayback(newPlaybackBuffer, ! m_swapLeftRight);
                    }
                }
                m_command = "";
            }
        }

        /// <summary>
        /// Builds the same frames as composeMessage twice in one buffer: the first half with normal
        /// levels, then, starting at fnumberOfSamplesPerTransmission, a copy with the levels
        /// swapped. Samples per bit come from the configuration and may be fractional. Each bit
        /// starts at its exact float position, and truncating that position picks the sample.
        /// </summary>
        void composeNonInvertedAndInvertedMessage()
        {
            if (m_command.Length > 0) {
                byte[] commandBytes = hexStringToByteArray(m_command);
                if (commandBytes.Length > 0) {
                    var length = 12 + commandBytes.Length * 2 + 2;
                    byte[] message = new byte[length];
                    buildMessage(message, 0, commandBytes, commandBytes.Length);
                    Int16 level=0;
                    int index = 0;
                    float bitsPerByte = 10f;
                    float samplesPerBit = m_configuration.getOutputSamplesPerBit();
                    // Truncated to whole samples. For example, 20 frame bytes at 6 samples per bit
                    // give 1200 samples per half and a buffer of 2400.
                    var fnumberOfSamplesPerTransmission = (int)(length * bitsPerByte * samplesPerBit);
                    m_commandBufferSize = fnumberOfSamplesPerTransmission * 2;
                    m_commandBuffer = new Int16[m_commandBufferSize];

                    for (int i = 0; i < length; ++i) {
                        Int16 nextByte = message[i];
                        nextByte <<= 1;
                        nextByte |= 0x200;
                        var bit = 0x01;
                        float startSample = i * bitsPerByte * samplesPerBit;
                        // j runs from 0 to 10, which is eleven passes. On the last pass, bit is
                        // 0x400, which a 10-bit frame never has, so that slot gets the low level.
                        // The next byte, or for the final byte the inverted half, writes over it.
                        for (float j = 0; j < bitsPerByte+0.5f; ++j) {
                            if ((nextByte & bit) == bit) {
                                level = short.MaxValue; /*HIGH*/
                            } else {
                                level = short.MinValue; /*LOW*/
                            }
                            var startIndex = startSample + samplesPerBit * j;
                            // The loop writes about one sample past the bit's nominal end, and the
                            // next bit writes over the shared indexes. So with 5.5 samples per
                            // bit, bit 0 covers 0 to 5 and bit 1 covers 5 to 10, leaving no gaps.
                            for (float k = 0; k < samplesPerBit+0.5f; ++k)
                            {
                                index = (int)(startIndex + k);
                                if (index < m_commandBufferSize) {
                                    m_commandBuffer[index] = level;
                                }
                            }
                            index = (int)(startIndex + samplesPerBit);
                            if (index < m_commandBufferSize) {
                                m_commandBuffer[index] = level;
                            }
                            bit <<= 1;
                        }
                    }
                    // inverted copy
                    for (int i = 0; i < length; ++i) 
                    {
                        short nextByte = message[i];
                        nextByte <<= 1;
                        nextByte |= 0x200;
                        var bit = 0x01;
                        var startSample = i * bitsPerByte * samplesPerBit;
                        for (float j = 0; j < bitsPerByte+0.5f; ++j) 
                        {
                            if ((nextByte & bit) == bit) 
                            {
                                level = short.MinValue; /*HIGH*/
                            } else 
                            {
                                level = short.MaxValue; /*Low*/
                            }
                            var startIndex = startSample + samplesPerBit * j;
                            for (float k = 0; k < samplesPerBit + 0.5; ++k)
                            {
                                // Offset by the length of the first half, so the inverted copy
                                // follows the normal one directly.
                                index = (int) (startIndex + k) + fnumberOfSamplesPerTransmission;
                                if (index < m_commandBufferSize) {
                                    m_commandBuffer[index] = level;
                                }
                            }
                            bit <<= 1;
                        }
                    }
                    m_commandIndex = 0;
                    if (m_commandBufferSize > 0) 
                    {
                        byte[] newPlaybackBuffer = new byte[m_commandBufferSize * 2];
                        {
                            short value;
                            for (int i = 0; i < m_commandBufferSize; ++i)
                            {
                                value = m_commandBuffer[i];
                                newPlaybackBuffer[i * 2] = (byte)(value);
                                newPlaybackBuffer[i * 2 + 1] = (byte)(value >> 8);
                            }
                        }
                        m_audioDevice.setupPlayback(newPlaybackBuffer, !m_swapLeftRight);
                    }
                }
                m_command = "";
            }
        }

        /// <summary>
        /// Lays out the frame bytes in order. First come four 0x55 and two 0xF0 preamble bytes.
        /// Next are the id at 6, the number at 7, the length at 8 and 9, and the data from 10. The
        /// checksum sits at 10 + 2n and the two 0xF0 tail bytes at 12 + 2n, where n is dataLength.
        /// </summary>
        void buildMessage(byte[] message, int pNum, byte[] data, int dataLength) 
        {
            int numPrefixPadding = 4;
            int numSuffixPadding = 2;
            int numPrefix = numPrefixPadding + numSuffixPadding;
            int numPacketId = 1;
            int numpNum = 1;
            int numPacketLength = 2;
            int numMessageTail = 2;
            for (int i = 0; i < numPrefixPadding; ++i) {
                message[i] = 0x55;
            }
            for (int i = numPrefixPadding; i < numPrefix; ++i) {
                message[i] = 0xF0;
            }
            // The id is PACKET_ID_LAST, so a receiver decoding like processBytes treats the
            // command as a single packet that ends its transaction.
            message[numPrefix] = PACKET_ID_LAST;
            message[numPrefix+numPacketId] = MANCHESTER_BYTE[pNum&15];
            // The length sent is dataLength + 1, the same count that processBytes expects.
            buildMessageDataLength(message, numPrefix+numPacketId+numpNum, numPrefix+numPacketId+numpNum+1, (byte) (dataLength+1));
            buildMessageData(message, numPrefix+numPacketId+numpNum+numPacketLength, data, dataLength);
            calcResponseChksum(message, numPrefix + numPacketId + numpNum + numPacketLength + dataLength*2,
                (byte)pNum, PACKET_ID_STANDARD, (byte)(dataLength + 1), data, dataLength);
            message[numPrefix+numPacketId+numpNum+numPacketLength+numMessageTail+dataLength*2] = 0xF0;
            message[numPrefix+numPacketId+numpNum+numPacketLength+numMessageTail+dataLength*2 + 1] = 0xF0;
        }

        /// <summary>
        /// Sends the low nibble at indexLo and the high nibble at indexHi, each mapped through
        /// MANCHESTER_BYTE.
        /// </summary>
        static void buildMessageDataLength(byte[] message, int indexLo, int indexHi, byte len)
        {
            byte lo = (byte)(len & 0x0f);
            byte hi = (byte)((len>>4) & 0x0f);
            message[indexLo] = MANCHESTER_BYTE[lo];
            message[indexHi] = MANCHESTER_BYTE[hi];
        }

        /// <summary>
        /// Each data byte takes two table bytes at indexData + 2i, low nibble first.
        /// </summary>
        static void buildMessageData(byte[] message, int indexData, byte[] data, int dataLength) 
        {
            for (int i = 0; i < dataLength; ++i) {
                message[indexData + i*2] = MANCHESTER_BYTE[data[i] & 0x0f];
                message[indexData + i*2 + 1] = MANCHESTER_BYTE[data[i]>>4 & 0x0f];
            }
        }

        /// <summary>
        /// For example, with pid 0x69 (105), num 0, len 4 and data 1, 2, 3, the sum is 115. The low
        /// byte of -115 is 0x8D, so MANCHESTER_BYTE[0xD] goes at indexData and MANCHESTER_BYTE[0x8]
        /// at indexData + 1.
        /// </summary>
        static void calcResponseChksum(byte[] message, int indexData, byte num, byte pid, byte len, byte[] data, int dataLength) 
        {
            int chksum = pid + num + len;
            for (int i = 0; i < dataLength; ++i) {
                chksum += data[i];
            }
            int negatedChksum = -chksum;
            // The shift on the negative int is arithmetic, so the masks still pick bits 4-7 and
            // 0-3 of its two's-complement low byte.
            byte hi = (byte) (negatedChksum >> 4 & 0x0f);
            message[indexData + 1] = MANCHESTER_BYTE[hi];
            byte lo = (byte) (negatedChksum & 0x0f);
            message[indexData] = MANCHESTER_BYTE[lo];
        }


        /// <summary>
        /// A null config falls back to the default, so m_configuration is set either way.
        /// </summary>
        void setConfiguration(AudioReaderConfiguration config)
        {
            if (config != null) {
                m_configuration = config;
            } else {
                m_configuration = AudioReaderConfiguration.getDefaultConfiguration();
            }
        }

        /// <summary>
        /// PortableTimer.Start cancels any pending run first, so calling this again restarts the
        /// countdown. The three start methods use their timers without a null check and depend on
        /// openDevice having created them.
        /// </summary>
        void startIntraPacketTimeout()
        {
            intraPacketTimeoutStarted = true;
            m_intraPacketTimer.Start();
        }

        void startInterPacketTimeout()
        {
            interPacketTimeoutStarted = true;
            m_interPacketTimer.Start();
        }

        void startTransactionTimeout()
        {
            interTransactionTimeoutStarted = true;
            m_interTransactionTimer.Start();
        }

        // resetEverything cancels before openDevice has made the timers.
        void cancelIntraPacketTimeout()
        {
            intraPacketTimeoutStarted = false;
            if (m_intraPacketTimer != null) {
                m_intraPacketTimer.Stop();
            }
        }

        void cancelInterPacketTimeout()
        {
            interPacketTimeoutStarted = false;
            if (m_interPacketTimer != null) {
                m_interPacketTimer.Stop();
            }
        }

        void cancelTransactionTimeout()
        {
            interTransactionTimeoutStarted = false;
            if (m_interTransactionTimer != null) {
                m_interTransactionTimer.Stop();
            }
        }

        void cancelTransmissionTimeouts()
        {
            cancelIntraPacketTimeout();
            cancelInterPacketTimeout();
            cancelTransactionTimeout();
        }

        /// <summary>
        /// This is the callback handed to AudioDevice in openDevice. Empty buffers are skipped
        /// here.
        /// </summary>
        void OnAudioBufferCaptured(AudioBufferCapturedEventArgs e)
        {
            int bytesRecorded = e.BytesRecorded;
            if (bytesRecorded > 0) {
                processRecordedData(e.Buffer, bytesRecorded, e.NumberOfChannels);
            }
        }

        /// <summary>
        /// When the device is already open, this returns true and changes nothing.
        /// </summary>
        public bool openDevice()
        {
            if (m_isOpened) {
                return true;
            }

            // The first supported rate wins, tried in this order. The choice is written into the
            // configuration, from which the carrier generation and the recording later read it.
            int[] playbackSampleRates = new int[] { 44100, 48000, 32000 };
            int playbackSampleRate = 0;
            for (int i = 0; i < playbackSampleRates.Length; i++) {
                if (AudioDevice.isPlaybackFormatSupported(playbackSampleRates[i])) {
                    playbackSampleRate = playbackSampleRates[i];
                    m_configuration.setOutputSampleRateInHz(playbackSampleRate);
                    break;
                }
            }
            // If no rate fits, this returns false and the device stays closed. A playback rate
            // already chosen stays in the configuration.
            if (playbackSampleRate == 0) {
                return false;
            }

            int[] recordingSampleRates = new int[] { 44100, 48000, 32000 };
            int recordingSampleRate = 0;
            for (int i = 0; i < recordingSampleRates.Length; i++) {
                if (AudioDevice.isRecordingFormatSupported(recordingSampleRates[i])) {
                    recordingSampleRate = recordingSampleRates[i];
                    m_configuration.setInputSampleRateInHz(recordingSampleRate);
                    break;
                }
            }
            if (recordingSampleRate == 0) {
                return false;
            }

            m_audioDevice = new AudioDevice(OnAudioBufferCaptured);
            clearBuffers();
            initSettings();
            // The swap flags must be read before generateStereoSound, which uses them. They are
            // only re-read on the next open.
            m_swapLeftRight = m_configuration.getSwapLeftRight();
            m_bothLeftRight = m_configuration.getBothLeftRight();
            generateStereoSound(m_configuration.getOutputSampleRateInHz(), m_configuration.getWaveFormSignalType());
            m_audioDevice.setupLoopedPlayback(m_playbackBuffer);
            m_audioDevice.startPlayback();

            intraPacketTimeoutStarted = false;
            interPacketTimeoutStarted = false;
            interTransactionTimeoutStarted = false;

            // The intervals are copied from the configuration here, so later configuration changes
            // reach the timers only after a close and reopen.
            m_intraPacketTimer = new PortableTimer();
            m_intraPacketTimer.Interval = TimeSpan.FromMilliseconds((double)m_configuration.getIntraPacketTimeoutInMs());
            m_intraPacketTimer.Tick += OnIntraPacketTimerDue;

            m_interPacketTimer = new PortableTimer();
            m_interPacketTimer.Interval = TimeSpan.FromMilliseconds((double)m_configuration.getInterPacketTimeoutInMs());
            m_interPacketTimer.Tick += OnInterPacketTimerDue;

            m_interTransactionTimer = new PortableTimer();
            m_interTransactionTimer.Interval = TimeSpan.FromMilliseconds((double)m_configuration.getInterTransactionTimeoutInMs());
            m_interTransactionTimer.Tick += OnInterTransactionTimerDue;

            m_updateCount = 0;
            // Recording starts only after the timers exist, because the decoder starts timers
            // without a null check.
            m_audioDevice.startRecording(m_configuration.getInputSampleRateInHz());
            m_isOpened = true;

            // NOTIFY
            if (DeviceEventStateChange != null)
            {
                DeviceEventStateChange(this, MTServiceState.Connected);
            }

            // Starts the no-activity timer right away, so ChipNoActivityTimeout is raised if no
            // first sync pulse is accepted in time after opening.
            startTransactionTimeout();
            return true;
        }

        /// <summary>
        /// Does nothing if the device is not open. m_audioDevice is kept, and the next openDevice
        /// replaces it.
        /// </summary>
        public void closeDevice()
        {
            if (! m_isOpened) {
                return;
            }
            // The timers are stopped before they are dropped.
            cancelTransmissionTimeouts();
            // The dropped timers are rebuilt by the next openDevice.
            m_intraPacketTimer = null;
            m_interPacketTimer = null;
            m_interTransactionTimer = null;
            m_audioDevice.stopRecording();
            m_audioDevice.stopPlayback();
            m_isOpened = false;

            // NOTIFY
            if (DeviceEventStateChange != null)
            {
                DeviceEventStateChange(this, MTServiceState.Disconnected);
            }
        }

        public void clearBuffers()
        {
        }

        /// <summary>
        /// Any output logic other than the three named ones falls back to non-inverted. The method
        /// returns true in every case, even for an empty command.
        /// </summary>
        public bool sendCommandToDevice(string command)
        {
            m_command = command;
            if (m_configuration.getCommandOutputLogic() == AudioReaderConfiguration.COMMAND_OUTPUT_LOGIC.NON_INVERTED) {
                composeMessage(false);
            } else if (m_configuration.getCommandOutputLogic() == AudioReaderConfiguration.COMMAND_OUTPUT_LOGIC.INVERTED) {
                composeMessage(true);
            } else if (m_configuration.getCommandOutputLogic() == AudioReaderConfiguration.COMMAND_OUTPUT_LOGIC.NON_INVERTED_AND_INVERTED) {
                composeNonInvertedAndInvertedMessage();
            } else {
                composeMessage(false);
            }
            return true;
        }

        public void setConfigurationParams(string configParams)
        {
            if (m_configuration != null) {
                m_configuration.setConfigurationParams(configParams);
            }
        }

        public string getConfigurationParams()
        {
            string configParams = "";
            if (m_configuration != null) {
                configParams = m_configuration.getConfigurationParams();
            }
            return configParams;
        }

        /// <summary>
        /// A countdown over Task.Delay: Start arms it and Stop cancels it. Tick is raised with this
        /// timer as both sender and argument.
        /// </summary>
        internal sealed class PortableTimer
        {
            private InternalTimer m_timer;

            internal event EventHandler<object> Tick;

            internal TimeSpan Interval { get ; set ; }

            internal PortableTimer ()
            {
            }

            void OnTimerDue (object e)
            {
                if (Tick != null) {
                    Tick (this, e);
                }
            }
            public void Start ()
            {
                if (m_timer != null) {
                    m_timer.Cancel ();
                    m_timer = null;
                }
                // Interval is read at each Start and truncated to whole milliseconds.
                m_timer = new InternalTimer (OnTimerDue, this, (int)Interval.TotalMilliseconds);
            }
            public void Stop ()
            {
                if (m_timer != null) {
                    m_timer.Cancel ();
                    m_timer = null;
                }
            }
            /// <summary>
            /// Each instance is one armed countdown. If its token is cancelled during the delay,
            /// OnlyOnRanToCompletion keeps the continuation from running; if it is cancelled later,
            /// the loop below ends.
            /// </summary>
            internal sealed class InternalTimer : CancellationTokenSource
            {
                internal InternalTimer (Action<object> callback, object state, int millisecondsDueTime)
                {
                    Task.Delay (millisecondsDueTime, Token).ContinueWith (async (t, s) =>
                        {
                            var tuple = (Tuple<Action<object>, object>)s;
                            // The callback repeats, each run awaited, until this source is
                            // cancelled. All three Tick handlers in AudioReader call Stop on their
                            // timer, which cancels it, so the loop ends after one run.
                            while (IsCancellationRequested == false) {
                                await Task.Run (() => tuple.Item1 (tuple.Item2));
                            }
                        }, Tuple.Create (callback, state), CancellationToken.None,
                        TaskContinuationOptions.OnlyOnRanToCompletion | TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
                }

                protected override void Dispose(bool disposing)
                {
                    if (disposing) {
                        Cancel ();
                    }
                    base.Dispose (disposing);
                }
            }
        }

        private PortableTimer m_intraPacketTimer;
        private PortableTimer m_interPacketTimer;
        private PortableTimer m_interTransactionTimer;
        private AudioDevice m_audioDevice;
        private bool m_isOpened;
        private AudioReaderConfiguration m_configuration;
        private bool m_swapLeftRight;
        private bool m_bothLeftRight;
        //
        private int m_totalTime;
        private int m_playbackBufferSize;
        private byte[] m_playbackBuffer;
        /// <summary>
        /// Counts recorded buffers since openDevice, for the DeviceEventDataSample throttle.
        /// </summary>
        private int m_updateCount;
        private string m_command;
        /// <summary>
        /// The last composed command as 16-bit samples; it stays set after setupPlayback gets its
        /// byte copy.
        /// </summary>
        private Int16[] m_commandBuffer;
        private int m_commandBufferSize;
        private int m_commandIndex;
        //
        private const int UPDATE_INTERVAL = 10;
        //
        private static int RX_DATA_MAX_SIZE = 2048;
        /// <summary>
        /// Indexed by a 4-bit value; every use masks the index to the range 0 to 15.
        /// </summary>
        private static byte[] MANCHESTER_BYTE = new byte[] { 0x55, 0x56, 0x59, 0x5A, 0x65, 0x66, 0x69, 0x6A, 0x95, 0x96, 0x99, 0x9A, 0xA5, 0xA6, 0xA9, 0xAA };
        //
        private enum L0_STATES { SYNC1, SYNC2, SYNC3, DATA, BYTE_READY, ERROR_TOO_MANY_SAMPLES };
        private const Int16 audioHighThreshold = 2000;
        private const Int16 audioLowThreshold = -2000;
        //
        private Int16 currentAudioSample;
        private Int16 currentLevel;
        /// <summary>
        /// The level at the previous edge. It is also what the comparator returns inside the
        /// hysteresis band.
        /// </summary>
        private Int16 lastLevel;
        /// <summary>
        /// The run length counter used by processSample; it wraps at 1000.
        /// </summary>
        private int sampleCount;
        /// <summary>
        /// A single-bit mask for the next frame bit. It starts at 0x01 and shifts left once per bit
        /// taken.
        /// </summary>
        private int bitPos;
        /// <summary>
        /// The 10-bit frame being assembled, with the start bit in bit 0 and the stop bit in bit 9.
        /// </summary>
        private short dataByte;
        /// <summary>
        /// Holds the data of all packets of the current transaction, back to back.
        /// </summary>
        private byte[] rxData;
        private int rxDataIndex;
        private enum PACKET_STATES { PACKET_ID, PACKET_NUM, PACKET_LENGTH_A, PACKET_LENGTH_B,
            MSG_LSB, MSG_MSB, CHECKSUM_LSB, CHECKSUM_MSB }
        private PACKET_STATES packetState;
        /// <summary>
        /// Set when a packet reaches its checksum and cleared when the next id is accepted. A
        /// non-first id that arrives while it is clear is reported as a bad packet sequence.
        /// </summary>
        private bool mReceivedWholePacket;
        private bool interPacketTimeoutStarted;
        private bool intraPacketTimeoutStarted;
        private bool interTransactionTimeoutStarted;
        private bool lastPacketReceived;
        /// <summary>
        /// resetEverything sets this, and the next accepted packet id clears it when that id opens
        /// a transaction.
        /// </summary>
        private bool firstPacketReceived;
        /// <summary>
        /// Set once the start alert for a transaction has been handled. resetEverything clears it,
        /// so the alert can happen again in each transaction.
        /// </summary>
        private bool firstPacketReceivedAcknowledged;
        private int packetBytesSoFar;
        //
        private byte currentPacketId;
        private byte currentPacketNum;
        /// <summary>
        /// Runs from 0 to 15 and is advanced only after a packet passes its checksum.
        /// </summary>
        private byte expectedPacketNum;
        private int packetLength;
        /// <summary>
        /// Held as a byte, so the subtractions wrap modulo 256.
        /// </summary>
        private byte calcChecksum;
        private byte rcvdChecksum;
        // Packet ID
        private const byte PACKET_ID_STANDARD = 0x69;
        private const byte PACKET_ID_LAST = (byte) 0x99;
        private const byte PACKET_ID_ACK_NACK = (byte) 0xa9;
        //
        private const int MAX_TK1_LENGTH = 77;
        private const int MAX_TK2_LENGTH = 38;
        //
        private const string hexDigits = "0123456789ABCDEF";
        /// <summary>
        /// State of the edge-timing decoder; processSample advances it and reset_L0 puts it back to
        /// SYNC1.
        /// </summary>
        private L0_STATES l0_State;

    }
}
