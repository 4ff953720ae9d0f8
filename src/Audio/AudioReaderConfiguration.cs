/*
 * Holds the settings for an audio link that turns bits into PCM samples and back: the baud, the
 * input and output sample formats, per-bit sample counts and limits, comparator thresholds,
 * timeouts, the output wave shape and the channel options. Instances come only from
 * getDefaultConfiguration, which sets every field through the setters. Callers then change fields
 * directly, or through setConfigurationParams, which splits a comma-separated name=value string
 * and hands each pair to setConfiguration. Setting either sample rate at once recomputes that
 * side's derived per-bit fields from the current baud, so the baud must already hold its final
 * value. getConfigurationParams writes a subset of the fields back in the same text form.
 */
using System;

namespace FENLAFEN.Audio
{
	internal class AudioReaderConfiguration
	{
		internal const string AUDIO_READER_CONFIGURATION_VERSION = "1.0.0.1";
		
		#region Constants
		/// <summary>
		/// Fraction of the five-bit sample span, about one sixth, used as the timing margin on each
		/// side of that span when setInputDerivedFields computes the sync window.
		/// </summary>
		private const float HALF_BYTE_MARGIN_PERCENTAGE = 0.16666667f;
		#endregion
		
		#region Types
	    /// <summary>
	    /// The numbers 0 to 2 are the ones setConfiguration accepts for COMMAND_OUTPUT_LOGIC and
	    /// the ones getConfigurationParams writes back; other numbers are ignored on input.
	    /// </summary>
	    internal enum COMMAND_OUTPUT_LOGIC
		{
	        NON_INVERTED				= 0,
	        INVERTED					= 1,
	        NON_INVERTED_AND_INVERTED	= 2
	    }
		
	    /// <summary>
	    /// INPUT_WAVE_FORM maps 0 to SINE and 1 to SQUARE, both in setConfiguration and in
	    /// getConfigurationParams.
	    /// </summary>
	    internal enum WAVE_FORM_SIGNAL_TYPE
		{
			SINE   = 0,
	        SQUARE = 1
	    }
		
	    /// <summary>
	    /// Unlike the other two enums, this one has no text key in setConfiguration and is not
	    /// written by getConfigurationParams or toString, so only its setter changes it.
	    /// </summary>
	    internal enum TRANSMISSION_ALERT_MODE
		{
	        NEVER          = 0,
	        FIRST_REAL_BYTE    = 1,
	        FIRST_REAL_PACKET  = 2
	    }
		#endregion
		
		#region Members
		/// <summary>
		/// Bits per second. Both derivation methods read it and compare it with the exact float
		/// 7350.0f to choose their fixed tables. Changing it alone recomputes nothing.
		/// </summary>
		private float readerBaud;
		
		private int inputSampleRateInHz;
		/// <summary>
		/// Stored as given; nothing in this class interprets the channel or format numbers.
		/// </summary>
		private int inputChannelConfig;
		private int inputAudioFormat;

		private int outputSampleRateInHz;
		private int outputChannelConfig;
		private int outputAudioFormat;
		
		// Key Indices
		private float outputSamplesPerBit;
		/// <summary>
		/// setInputDerivedFields rewrites the input-side fields from here to lowerSyncSampleLimit
		/// together whenever the input sample rate is set.
		/// </summary>
		private float samplesPerBit;
		private float halfBitLimit;
		private float upper3BitLimit;
		private float lower3BitLimit;
		/// <summary>
		/// Sync window bounds in whole samples: about five bit periods, plus or minus a sixth of
		/// that span, floored at the low end and ceiled at the high end.
		/// </summary>
		private int upperSyncSampleLimit;
		private int lowerSyncSampleLimit;
		/// <summary>
		/// Not derived from the rates or the baud; only the default and the MAX_BIT_POSITION key
		/// set it.
		/// </summary>
		private int maxBitPosition;
		
		// Thresholds
		private short highComparatorThreshold;
		private short lowComparatorThreshold;
		private short highSample;
		private short lowSample;
		private short logicHigh;
		private short logicLow;
		/// <summary>
		/// From text this is accepted only as a Boolean word such as TRUE or FALSE; 0 or 1 fail to
		/// parse and leave it unchanged.
		/// </summary>
		private bool logicInverted;

		// Timeout Values
		private int intraPacketTimeoutInMs;
		/// <summary>
		/// Plain millisecond counts; the text keys accept any 32-bit integer for them.
		/// </summary>
		private int interPacketTimeoutInMs;
		private int interTransactionTimeoutInMs;
		/// <summary>
		/// Declared as int, but the INCREASING_OUTPUT_IN_MS key parses it as a 16-bit value, so
		/// text input above 32767 is rejected.
		/// </summary>
		private int increasingOutputInMs;
		
		// Boost using equalizer
		private bool boostUsingEqualizer;
		
		// Transmission modes
		private bool swapLeftRight;
		/// <summary>
		/// Through text, this flag and the other channel and boost flags become true for any value
		/// above zero and false for zero or negatives.
		/// </summary>
		private bool bothLeftRight;
		
		// Command Output Logic
		private COMMAND_OUTPUT_LOGIC commandOutputLogic;
		
		// Wave related details
		private WAVE_FORM_SIGNAL_TYPE waveFormSignalType;
		/// <summary>
		/// In hertz; it is set and read through WAVE_FORM_FREQUENCY_IN_HZ and is not listed by
		/// toString.
		/// </summary>
		private int waveFormFrequency;
		
		// Transmission alert mode
		private TRANSMISSION_ALERT_MODE transmissionAlertMode;
		#endregion
		
		#region Constructor
		// Disallow creating on the go
		private AudioReaderConfiguration()
		{
		}

	    #endregion
		
		#region Derived / non-derived
		
	    /// <summary>
	    /// The values go in a required order. The baud comes first, because setOutputSampleRateInHz
	    /// and setInputSampleRateInHz each re-derive their side from it. The per-bit values set
	    /// just before those calls are then overwritten by the 7350-baud, 44100 Hz table entries,
	    /// which hold the same numbers (6 samples per bit, 3 half bit, 25 to 35 sync, 3 to 21 for
	    /// the 3-bit limits). So the final state comes from the derivation.
	    /// </summary>
	    internal static AudioReaderConfiguration getDefaultConfiguration()
		{
			AudioReaderConfiguration cfg = new AudioReaderConfiguration();
				
			// Must come before the sample-rate setters below, which read this value to pick the
			// derived fields.
			cfg.setReaderBaud(7350.0f);
			
			cfg.setOutputSamplesPerBit(6.0f);
			cfg.setOutputSampleRateInHz(44100);
			cfg.setOutputChannelConfig(2 	/* #define	CHANNEL_OUT_STEREO			(CHANNEL_OUT_FRONT_LEFT | CHANNEL_OUT_FRONT_RIGHT) in AudioFormat.java */);
			cfg.setOutputAudioFormat(16		/* #define	ENCODING_PCM_16BIT			 2 in AudioFormat.java 0f1 is for 8 bit */);
			
			// The next six values are replaced when setInputSampleRateInHz runs a few lines below;
			// maxBitPosition is the only Key Index here that stays as set.
			cfg.setSamplesPerBit(6.0f);
			cfg.setHalfBitLimit(3.0f);
			cfg.setUpper3BitLimit(21.0f);
			cfg.setLower3BitLimit(3.0f);
			cfg.setUpperSyncSampleLimit(35);
			cfg.setLowerSyncSampleLimit(25);
			cfg.setMaxBitPosition(1024);
			
			cfg.setInputSampleRateInHz(44100);
			cfg.setInputChannelConfig(2 	/* #define	CHANNEL_IN_STEREO		(CHANNEL_IN_LEFT | CHANNEL_IN_RIGHT) in AudioFormat.java */);
			cfg.setInputAudioFormat(16		/* #define	ENCODING_PCM_16BIT			 2 in AudioFormat.java 0f1 is for 8 bit */);

			cfg.setHighComparatorThreshold(1000);	// Base threshold on the analysis of the ADC output during TX
			cfg.setLowComparatorThreshold(-1000);	// Base threshold on the analysis of the ADC output during TX
			cfg.setHighSample(32767);
			cfg.setLowSample(-32768);
			cfg.setLogicHigh(1);
			cfg.setLogicLow(0);
			cfg.setLogicInverted(false);
			
			cfg.setTransmissionAlertMode(TRANSMISSION_ALERT_MODE.FIRST_REAL_BYTE);		// Alert on the first real byte by default
			cfg.setIntraPacketTimeoutInMs(3000);
			cfg.setInterPacketTimeoutInMs(5000);										// Allow for 5 seconds
			cfg.setInterTransactionTimeoutInMs(10000);

			cfg.setWaveFormSignalType(WAVE_FORM_SIGNAL_TYPE.SQUARE);		// Square wave by default
			cfg.setWaveFormFrequency(3000);									// 3 kHz is transmission frequency as default
			cfg.setIncreasingOutputInMs(500);
			
			cfg.setBothLeftRight(true);										// Transmit over both SPKR channels
			cfg.setSwapLeftRight(false);
			
			cfg.setBoostUsingEqualizer(false);								// DON'T Boost the output for HF response
			
			cfg.setCommandOutputLogic(COMMAND_OUTPUT_LOGIC.NON_INVERTED_AND_INVERTED);
			
			return cfg;
		}
		
		// Derives output config fields from the config fields
		internal static void setOutputDerivedFields(AudioReaderConfiguration config) 
		{
			// An exact float comparison with 7350.0f picks a stored samples-per-bit value for four
			// common rates. The stored values round the ratio; for example, 48000 / 7350 is about
			// 6.5306 and the table holds 6.531.
			if ((config.getReaderBaud() == 7350.0f) && (config.getOutputSampleRateInHz() == 44100)) 
			{
				config.setOutputSamplesPerBit(6.0f);	
			} 
			else if ((config.getReaderBaud() == 7350.0f) && (config.getOutputSampleRateInHz() == 48000)) 
			{
				config.setOutputSamplesPerBit(6.531f);	
			} 
			else if ((config.getReaderBaud() == 7350.0f) && (config.getOutputSampleRateInHz() == 32000)) 
			{
				config.setOutputSamplesPerBit(4.352f);	
			} 
			else if ((config.getReaderBaud() == 7350.0f) && (config.getOutputSampleRateInHz() == 22050)) 
			{
				config.setOutputSamplesPerBit(3.0f);
			} 
			else 
			{
				// Any other pairing uses the plain ratio; for example, 9600 baud at 48000 Hz gives
				// 5.0 samples per bit. The result is in general fractional and is stored as it is.
				float output_samples_per_bit = ((float)config.getOutputSampleRateInHz() / config.getReaderBaud());
				config.setOutputSamplesPerBit(output_samples_per_bit);
			}
				
			
		}
		
		// Derives input config fields from the config fields
		internal static void setInputDerivedFields(AudioReaderConfiguration config) 
		{
			// At 7350 baud the four common input rates take stored values instead of the formula
			// in the else branch. In each row the lower 3-bit limit equals the half-bit limit,
			// while the upper 3-bit limit is a rounded figure: 21 at 48000 Hz, where 3.5 times
			// 6.531 would be about 22.86.
			if ((config.getReaderBaud() == 7350.0f) && (config.getInputSampleRateInHz() == 44100)) 
			{
				config.setSamplesPerBit(6.0f);
				config.setHalfBitLimit(3.0f);
				config.setLowerSyncSampleLimit(25);
				config.setUpperSyncSampleLimit(35);
				config.setLower3BitLimit(3.0f);
				config.setUpper3BitLimit(21.0f);	
			} 
			else if ((config.getReaderBaud() == 7350.0f) && (config.getInputSampleRateInHz() == 48000)) 
			{
				config.setSamplesPerBit(6.531f);
				config.setHalfBitLimit(3.265f);
				config.setLowerSyncSampleLimit(25);
				config.setUpperSyncSampleLimit(35);
				config.setLower3BitLimit(3.265f);
				config.setUpper3BitLimit(21.0f);	
			} 
			else if ((config.getReaderBaud() == 7350.0f) && (config.getInputSampleRateInHz() == 32000)) 
			{
				config.setSamplesPerBit(4.352f);
				config.setHalfBitLimit(2.176f);
				config.setLowerSyncSampleLimit(18);
				config.setUpperSyncSampleLimit(26);
				config.setLower3BitLimit(2.176f);
				config.setUpper3BitLimit(15.0f);	
			} 
			else if ((config.getReaderBaud() == 7350.0f) && (config.getInputSampleRateInHz() == 22050)) 
			{
				config.setSamplesPerBit(3.0f);
				config.setHalfBitLimit(1.5f);
				config.setLowerSyncSampleLimit(12);
				config.setUpperSyncSampleLimit(18);
				config.setLower3BitLimit(1.5f);
				config.setUpper3BitLimit(10.0f);	
			} 
			else 
			{
				// Worked case, 9600 baud at 48000 Hz: 5.0 samples per bit and a half-bit limit of
				// 2.5.
				float samples_per_bit = ((float)config.getInputSampleRateInHz() / config.getReaderBaud());
				config.setSamplesPerBit(samples_per_bit);
				
				config.setHalfBitLimit(config.getSamplesPerBit() / 2.0f);
				
				// Same case: five bits span 25 samples and the margin is 25 times one sixth, about
				// 4.17. The lower sync limit is floor(25) - floor(4.17) = 21 and the upper is
				// ceil(25) + ceil(4.17) = 30. Flooring one bound and ceiling the other widens the
				// window.
				float sample_per_5_bits = 5.0f * samples_per_bit;
				float sample_per_half_byte_margin = sample_per_5_bits * HALF_BYTE_MARGIN_PERCENTAGE;				
				config.setLowerSyncSampleLimit((int)(Math.Floor(sample_per_5_bits) - Math.Floor(sample_per_half_byte_margin)));
				config.setUpperSyncSampleLimit((int)(Math.Ceiling(sample_per_5_bits) + Math.Ceiling(sample_per_half_byte_margin)));
				
				// Same case: the 3-bit limits run from half a bit, 2.5 samples, to three and a
				// half bits, 17.5 samples.
				config.setLower3BitLimit(samples_per_bit / 2.0f);
				config.setUpper3BitLimit((float)(samples_per_bit * 3.5));
			}
				
			
		}

	    #endregion
		
		#region Setters and Getters
		internal float getReaderBaud() 
		{
			return this.readerBaud;
		}
		
		/// <summary>
		/// Stores the baud without re-deriving; the derived fields change only when a sample-rate
		/// setter runs after this.
		/// </summary>
		internal void setReaderBaud(float readerBaud) 
		{
			this.readerBaud = readerBaud;
		}
		
		internal int getWaveFormFrequency() 
		{
			return this.waveFormFrequency;
		}
		
		internal void setWaveFormFrequency(int waveFormFrequency) 
		{
			this.waveFormFrequency = waveFormFrequency;
		}
		
		
		internal WAVE_FORM_SIGNAL_TYPE getWaveFormSignalType() 
		{
			return this.waveFormSignalType;
		}
		
		internal void setWaveFormSignalType(WAVE_FORM_SIGNAL_TYPE waveFormSignalType) 
		{
			this.waveFormSignalType = waveFormSignalType;
		}
		#endregion

		#region Input Audio Configuration
		internal int getInputSampleRateInHz() 
		{
			return this.inputSampleRateInHz;
		}
		
		/// <summary>
		/// Re-derives every input-side Key Index from the new rate and the current baud. This
		/// discards any values set earlier through setSamplesPerBit, setHalfBitLimit, the sync or
		/// 3-bit setters, or their text keys.
		/// </summary>
		internal void setInputSampleRateInHz(int inputSampleRateInHz) 
		{
			this.inputSampleRateInHz = inputSampleRateInHz;
			setInputDerivedFields(this);
		}
		
		public int getInputChannelConfig() 
		{
			return this.inputChannelConfig;
		}
		
		public void setInputChannelConfig(int inputChannelConfig) 
		{
			this.inputChannelConfig = inputChannelConfig;
		}
		
		public int getInputAudioFormat() 
		{
			return this.inputAudioFormat;
		}
		
		public void setInputAudioFormat(int inputAudioFormat) 
		{
			this.inputAudioFormat = inputAudioFormat;
		}
		#endregion

		#region Output Audio Configuration
		public int getOutputSampleRateInHz() 
		{
			return this.outputSampleRateInHz;
		}
		
		/// <summary>
		/// Re-derives outputSamplesPerBit in the same way, replacing any value set directly before
		/// this call.
		/// </summary>
		public void setOutputSampleRateInHz(int outputSampleRateInHz) 
		{
			this.outputSampleRateInHz = outputSampleRateInHz;
			setOutputDerivedFields(this);
		}
		
		public int getOutputChannelConfig() 
		{
			return this.outputChannelConfig;
		}
		
		public void setOutputChannelConfig(int outputChannelConfig) 
		{
			this.outputChannelConfig = outputChannelConfig;
		}
		
		public int getOutputAudioFormat() 
		{
			return this.outputAudioFormat;
		}
		
		public void setOutputAudioFormat(int outputAudioFormat) 
		{
			this.outputAudioFormat = outputAudioFormat;
		}
		#endregion

		#region Key Indices
		public float getOutputSamplesPerBit() 
		{
			return this.outputSamplesPerBit;
		}
		
		/// <summary>
		/// Overwritten whenever setOutputSampleRateInHz runs; there is no text key for this field.
		/// </summary>
		public void setOutputSamplesPerBit(float outputSamplesPerBit) 
		{
			this.outputSamplesPerBit = outputSamplesPerBit;
		}
		
		public float getSamplesPerBit() 
		{
			return this.samplesPerBit;
		}
		
		/// <summary>
		/// A value set here or through SAMPLES_PER_BIT holds only until the input sample rate is
		/// set again.
		/// </summary>
		public void setSamplesPerBit(float samplesPerBit) 
		{
			this.samplesPerBit = samplesPerBit;
		}
		
		public float getHalfBitLimit() 
		{
			return this.halfBitLimit;
		}
		
		public void setHalfBitLimit(float halfBitLimit) 
		{
			this.halfBitLimit = halfBitLimit;
		}
		
		public float getUpper3BitLimit() 
		{
			return this.upper3BitLimit;
		}
		
		public void setUpper3BitLimit(float upper3BitLimit) 
		{
			this.upper3BitLimit = upper3BitLimit;
		}
		
		public float getLower3BitLimit() 
		{
			return this.lower3BitLimit;
		}
		
		public void setLower3BitLimit(float lower3BitLimit) 
		{
			this.lower3BitLimit = lower3BitLimit;
		}
		
		public int getUpperSyncSampleLimit() 
		{
			return this.upperSyncSampleLimit;
		}
		
		public void setUpperSyncSampleLimit(int upperSyncSampleLimit) 
		{
			this.upperSyncSampleLimit = upperSyncSampleLimit;
		}
		
		public int getLowerSyncSampleLimit() 
		{
			return this.lowerSyncSampleLimit;
		}
		
		public void setLowerSyncSampleLimit(int lowerSyncSampleLimit) 
		{
			this.lowerSyncSampleLimit = lowerSyncSampleLimit;
		}
		
		public int getMaxBitPosition() 
		{
			return this.maxBitPosition;
		}
		
		public void setMaxBitPosition(int maxBitPosition) 
		{
			this.maxBitPosition = maxBitPosition;
		}
		#endregion

		#region Thresholds
		public short getHighComparatorThreshold() 
		{
			return this.highComparatorThreshold;
		}
		
		public void setHighComparatorThreshold(short highComparatorThreshold) 
		{
			this.highComparatorThreshold = highComparatorThreshold;
		}
		
		public short getLowComparatorThreshold() 
		{
			return this.lowComparatorThreshold;
		}
		
		public void setLowComparatorThreshold(short lowComparatorThreshold) 
		{
			this.lowComparatorThreshold = lowComparatorThreshold;
		}
		
		public short getHighSample() 
		{
			return this.highSample;
		}
		
		public void setHighSample(short highSample) 
		{
			this.highSample = highSample;
		}
		
		public short getLowSample() 
		{
			return this.lowSample;
		}
		
		public void setLowSample(short lowSample) 
		{
			this.lowSample = lowSample;
		}

		public bool isLogicInverted() 
		{
			return this.logicInverted;
		}

		public short getLogicHigh() 
		{
			return this.logicHigh;
		}

		public void setLogicHigh(short logicHigh) 
		{
			this.logicHigh = logicHigh;
		}
		
		public short getLogicLow() 
		{
			return this.logicLow;
		}
		
		public void setLogicLow(short logicLow) 
		{
			this.logicLow = logicLow;
		}

		public void setLogicInverted(bool logicInverted) 
		{
			this.logicInverted = logicInverted;
		}
		#endregion

		#region Transmission Alert Mode
		public TRANSMISSION_ALERT_MODE getTransmissionAlertMode() 
		{
			return this.transmissionAlertMode;
		}
		
		public void setTransmissionAlertMode(TRANSMISSION_ALERT_MODE transmissionAlertMode) 
		{
			this.transmissionAlertMode = transmissionAlertMode;
		}
		#endregion
		
		#region Timeouts
		public int getIntraPacketTimeoutInMs() 
		{
			return this.intraPacketTimeoutInMs;
		}
		
		public void setIntraPacketTimeoutInMs(int intraPacketTimeoutInMs) 
		{
			this.intraPacketTimeoutInMs = intraPacketTimeoutInMs;
		}
		
		public int getInterPacketTimeoutInMs() 
		{
			return this.interPacketTimeoutInMs;
		}
		
		public void setInterPacketTimeoutInMs(int interPacketTimeoutInMs) 
		{
			this.interPacketTimeoutInMs = interPacketTimeoutInMs;
		}
		
		public int getInterTransactionTimeoutInMs() 
		{
			return this.interTransactionTimeoutInMs;
		}
		
		public void setInterTransactionTimeoutInMs(int interTransactionTimeoutInMs) 
		{
			this.interTransactionTimeoutInMs = interTransactionTimeoutInMs;
		}
		#endregion
		
		#region Command Output Logic
		public COMMAND_OUTPUT_LOGIC getCommandOutputLogic() 
		{
			return this.commandOutputLogic;
		}
		
		public void setCommandOutputLogic(COMMAND_OUTPUT_LOGIC commandOutputLogic) 
		{
			this.commandOutputLogic = commandOutputLogic;
		}
		#endregion

		#region Increasing Output
		public int getIncreasingOutputInMs() 
		{
			return this.increasingOutputInMs;
		}
		
		public void setIncreasingOutputInMs(int increasingOutputInMs) 
		{
			this.increasingOutputInMs = increasingOutputInMs;
		}
		#endregion

		#region Boost using Equalizer
		public bool getBoostUsingEqualizer() 
		{
			return this.boostUsingEqualizer;
		}

		public void setBoostUsingEqualizer(bool boostUsingEqualizer) 
		{
			this.boostUsingEqualizer = boostUsingEqualizer;
		}
		#endregion
		#region Transmit to SWAP/Left-Right
		public bool getSwapLeftRight() 
		{
			return this.swapLeftRight;
		}
		
		public void setSwapLeftRight(bool swapLeftRight) 
		{
			this.swapLeftRight = swapLeftRight;
		}

		public bool getBothLeftRight() 
		{
			return this.bothLeftRight;
		}
		
		public void setBothLeftRight(bool bothLeftRight) 
		{
			this.bothLeftRight = bothLeftRight;
		}
		#endregion

		#region Tostring methods
		/// <summary>
		/// A plain method, not an override of object.ToString, so string formatting of the object
		/// does not use it. Each line is the name, a tab, an equals sign and the value.
		/// outputSamplesPerBit, the wave form type and frequency, and the transmission alert mode
		/// are not listed.
		/// </summary>
		public string toString() 
		{
			string toString = "" 
				+ string.Format("readerBaud\t= {0}\n",  readerBaud)
				+ string.Format("inputSampleRateInHz\t= {0}\n",  inputSampleRateInHz)
				+ string.Format("inputChannelConfig\t= {0}\n",  inputChannelConfig)
				+ string.Format("inputAudioFormat\t= {0}\n",  inputAudioFormat)
				+ string.Format("outputSampleRateInHz\t= {0}\n",  outputSampleRateInHz)
				+ string.Format("outputChannelConfig\t= {0}\n",  outputChannelConfig)
				+ string.Format("outputAudioFormat\t= {0}\n",  outputAudioFormat)
				+ string.Format("samplePerBit\t= {0}\n",  samplesPerBit)
				+ string.Format("halfBitLimit\t= {0}\n",  halfBitLimit)
				+ string.Format("upper3BitLimit\t= {0}\n",  upper3BitLimit)
				+ string.Format("lower3BitLimit\t= {0}\n",  lower3BitLimit)
				+ string.Format("upperSyncSampleLimit\t= {0}\n",  upperSyncSampleLimit)
				+ string.Format("lowerSyncSampleLimit\t= {0}\n",  lowerSyncSampleLimit)
				+ string.Format("maxBitPosition\t= {0}\n",  maxBitPosition)
				+ string.Format("highComparatorThreshold\t= {0}\n",  highComparatorThreshold)
				+ string.Format("lowComparatorThreshold\t= {0}\n",  lowComparatorThreshold)
				+ string.Format("highSample\t= {0}\n",  highSample)
				+ string.Format("lowSample\t= {0}\n",  lowSample)
				+ string.Format("logicHigh\t= {0}\n",  logicHigh)
				+ string.Format("logicLow\t= {0}\n",  logicLow)
				+ string.Format("logicInverted\t= {0}\n",  logicInverted)
				+ string.Format("intraPacketTimeoutInMs\t= {0}\n",  intraPacketTimeoutInMs)
				+ string.Format("interPacketTimeoutInMs\t= {0}\n",  interPacketTimeoutInMs)
				+ string.Format("interTransactionTimeoutInMs\t= {0}\n",  interTransactionTimeoutInMs)
				+ string.Format("commandOutputLogic\t= {0}\n",  commandOutputLogic)
				+ string.Format("increasingOutputInMs\t= {0}\n",  increasingOutputInMs)
				+ string.Format("boostUsingEqualizer\t= {0}\n",  boostUsingEqualizer)
				+ string.Format("swapLeftRight\t= {0}\n",  swapLeftRight)
				+ string.Format("bothLeftRight\t= {0}\n",  bothLeftRight);
					
	        return toString;
	    }
	    #endregion
		
		#region Set configuration methods
		/// <summary>
		/// Matches name without regard to case under the current culture and parses value only for
		/// the matching field; unknown names do nothing. Each branch catches every exception from
		/// its parse and from the setter it calls. A malformed or out-of-range value therefore
		/// leaves the field as it was.
		/// </summary>
		public void setConfiguration(string name, string value) 
		{
			try 
			{
				if (string.Compare(name, "INPUT_SAMPLE_RATE_IN_HZ", StringComparison.CurrentCultureIgnoreCase) == 0) 
				{
					try 
					{
						// Goes through setInputSampleRateInHz, so a valid rate here also
						// recomputes the input per-bit fields using the baud held at this moment.
						int val = System.Convert.ToInt32(value);

						setInputSampleRateInHz(val);
					} 
					catch (System.Exception) 
					{
					} 
				} 
				else if (string.Compare(name, "INPUT_WAVE_FORM", StringComparison.CurrentCultureIgnoreCase) == 0) 
				{
					try 
					{
						int val = System.Convert.ToInt32(value);
	
						// Numbers other than 0 and 1 parse fine but match no case, so the wave
						// type stays unchanged.
						switch (val) 
						{
							case 0:
								setWaveFormSignalType(WAVE_FORM_SIGNAL_TYPE.SINE);
								break;
							case 1:
								setWaveFormSignalType(WAVE_FORM_SIGNAL_TYPE.SQUARE);
								break;
						}
					} 
					catch (System.Exception) 
					{
					} 
				} 
				else if (string.Compare(name, "WAVE_FORM_FREQUENCY_IN_HZ", StringComparison.CurrentCultureIgnoreCase) == 0) 
				{
					try 
					{
						int val = System.Convert.ToInt32(value);

						setWaveFormFrequency(val);
					} 
					catch (System.Exception) 
					{
					} 
				} 
				else if (string.Compare(name, "HALF_BIT_LIMIT", StringComparison.CurrentCultureIgnoreCase) == 0) 
				{
					try 
					{
						// Floating-point values are parsed with the current culture's number
						// format. When they arrive through setConfigurationParams they cannot
						// contain a comma, because commas separate the pairs there.
						float val = (float)System.Convert.ToDouble(value);

						setHalfBitLimit(val);
					} 
					catch (System.Exception) 
					{
					} 
				} 
				else if (string.Compare(name, "INPUT_AUDIO_FORMAT", StringComparison.CurrentCultureIgnoreCase) == 0) 
				{
					try 
					{
						int val = System.Convert.ToInt32(value);
	
						setInputAudioFormat(val);
					} 
					catch (System.Exception) 
					{
					} 
				} 
				else if (string.Compare(name, "OUTPUT_AUDIO_FORMAT", StringComparison.CurrentCultureIgnoreCase) == 0) 
				{
					try 
					{
						int val = System.Convert.ToInt32(value);
	
						setOutputAudioFormat(val);
					} 
					catch (System.Exception) 
					{
					}
				} 
				else if (string.Compare(name, "INPUT_CHANNEL_CONFIG", StringComparison.CurrentCultureIgnoreCase) == 0) 
				{
					try 
					{
						int val = System.Convert.ToInt32(value);
	
						setInputChannelConfig(val);
					} 
					catch (System.Exception) 
					{
					} 
				} 
				else if (string.Compare(name, "INTER_PACKET_TIMEOUT_MS", StringComparison.CurrentCultureIgnoreCase) == 0) 
				{
					try 
					{
						int val = System.Convert.ToInt32(value);
	
						setInterPacketTimeoutInMs(val);
					} 
					catch (System.Exception) 
					{
					} 
				} 
				else if (string.Compare(name, "INTER_TRANSACTION_TIMEOUT_MS", StringComparison.CurrentCultureIgnoreCase) == 0) 
				{
					try 
					{
						int val = System.Convert.ToInt32(value);
	
						setInterTransactionTimeoutInMs(val);
					} 
					catch (System.Exception) 
					{
					} 
				} 
				else if (string.Compare(name, "INTRA_PACKET_TIMEOUT_MS", StringComparison.CurrentCultureIgnoreCase) == 0) 
				{
					try 
					{
						int val = System.Convert.ToInt32(value);
	
						setIntraPacketTimeoutInMs(val);
					} 
					catch (System.Exception) 
					{
					} 
				} 
				else if (string.Compare(name, "LOWER_3BIT_LIMIT", StringComparison.CurrentCultureIgnoreCase) == 0) 
				{
					try 
					{
						float val = (float)System.Convert.ToDouble(value);

						setLower3BitLimit(val);
					} 
					catch (System.Exception) 
					{
					} 
				} 
				else if (string.Compare(name, "LOWER_SYNC_SAMPLE_LIMIT", StringComparison.CurrentCultureIgnoreCase) == 0) 
				{
					try 
					{
						int val = System.Convert.ToInt32(value);
	
						setLowerSyncSampleLimit(val);
					} 
					catch (System.Exception) 
					{
					} 
				} 
				else if (string.Compare(name, "MAX_BIT_POSITION", StringComparison.CurrentCultureIgnoreCase) == 0) 
				{
					try 
					{
						int val = System.Convert.ToInt32(value);
	
						setMaxBitPosition(val);
					} 
					catch (System.Exception) 
					{
					} 
				} 
				else if (string.Compare(name, "READER_BAUD", StringComparison.CurrentCultureIgnoreCase) == 0) 
				{
					try 
					{
						// Parsed as an integer even though the field is a float, so a fractional
						// baud such as 7350.5 throws and is ignored. The new baud does not
						// re-derive anything by itself.
						int val = System.Convert.ToInt32(value);
	
						setReaderBaud(val);
					} 
					catch (System.Exception) 
					{
						// Ignore
					}
				} 
				else if (string.Compare(name, "SAMPLES_PER_BIT", StringComparison.CurrentCultureIgnoreCase) == 0) 
				{
					try 
					{
						float val = (float)System.Convert.ToDouble(value);

						setSamplesPerBit(val);
					} 
					catch (System.Exception) 
					{
					} 
				} 
				else if (string.Compare(name, "UPPER_3BIT_LIMIT", StringComparison.CurrentCultureIgnoreCase) == 0) 
				{
					try 
					{
						float val = (float)System.Convert.ToDouble(value);

						setUpper3BitLimit(val);
					} 
					catch (System.Exception) 
					{
					} 
				} 
				else if (string.Compare(name, "UPPER_SYNC_SAMPLE_LIMIT", StringComparison.CurrentCultureIgnoreCase) == 0) 
				{
					try 
					{
						int val = System.Convert.ToInt32(value);

						setUpperSyncSampleLimit(val);
					} 
					catch (System.Exception) 
					{
					} 
				} 
				else if (string.Compare(name, "OUTPUT_SAMPLE_RATE_IN_HZ", StringComparison.CurrentCultureIgnoreCase) == 0) 
				{
					try 
					{
						int val = System.Convert.ToInt32(value);

						setOutputSampleRateInHz(val);
					} 
					catch (System.Exception) 
					{
					} 
				} 
				else if (string.Compare(name, "LOGIC_INVERTED", StringComparison.CurrentCultureIgnoreCase) == 0) 
				{
					try 
					{
						// Convert.ToBoolean accepts only words like TRUE or FALSE, in any case;
						// digits throw and are ignored.
						bool val = System.Convert.ToBoolean(value);

						setLogicInverted(val);
					} 
					catch (System.Exception) 
					{
					}
				} 
				else if (string.Compare(name, "HIGH_COMPARATOR_THRESHOLD", StringComparison.CurrentCultureIgnoreCase) == 0) 
				{
					try 
					{
						// A 16-bit parse: values outside -32768 to 32767 throw OverflowException
						// and are ignored, as in the other Int16 branches below.
						short val = System.Convert.ToInt16(value);

						setHighComparatorThreshold(val);
					} 
					catch (System.Exception) 
					{
					} 
				} 
				else if (string.Compare(name, "LOW_COMPARATOR_THRESHOLD", StringComparison.CurrentCultureIgnoreCase) == 0) 
				{
					try 
					{
						short val = System.Convert.ToInt16(value);

						setLowComparatorThreshold(val);
					} 
					catch (System.Exception) 
					{
					} 
				} 
				else if (string.Compare(name, "HIGH_SAMPLE", StringComparison.CurrentCultureIgnoreCase) == 0) 
				{
					try 
					{
						short val = System.Convert.ToInt16(value);

						setHighSample(val);
					} 
					catch (System.Exception) 
					{
					} 
				} 
				else if (string.Compare(name, "LOW_SAMPLE", StringComparison.CurrentCultureIgnoreCase) == 0) 
				{
					try 
					{
						short val = System.Convert.ToInt16(value);

						setLowSample(val);
					} 
					catch (System.Exception) 
					{
					} 
				} 
				else if (string.Compare(name, "LOGIC_HIGH", StringComparison.CurrentCultureIgnoreCase) == 0) 
				{
					try 
					{
						short val = System.Convert.ToInt16(value);

						setLogicHigh(val);
					} 
					catch (System.Exception) 
					{
					} 
				} 
				else if (string.Compare(name, "LOGIC_LOW", StringComparison.CurrentCultureIgnoreCase) == 0) 
				{
					try 
					{
						short val = System.Convert.ToInt16(value);

						setLogicLow(val);
					} 
					catch (System.Exception) 
					{
					} 
				} 
				else if (string.Compare(name, "COMMAND_OUTPUT_LOGIC", StringComparison.CurrentCultureIgnoreCase) == 0) 
				{
					try 
					{
						int val = System.Convert.ToInt32(value);
	
						// Only 0, 1 and 2 change the setting; other numbers fall through the
						// switch.
						switch (val) 
						{
							case 0:
								setCommandOutputLogic(COMMAND_OUTPUT_LOGIC.NON_INVERTED);
								break;
							case 1:
								setCommandOutputLogic(COMMAND_OUTPUT_LOGIC.INVERTED);
								break;
							case 2:
								setCommandOutputLogic(COMMAND_OUTPUT_LOGIC.NON_INVERTED_AND_INVERTED);
								break;
						}
					} 
					catch (System.Exception) 
					{
					} 
				} 
				else if (string.Compare(name, "INCREASING_OUTPUT_IN_MS", StringComparison.CurrentCultureIgnoreCase) == 0) 
				{
					try 
					{
						// Parsed as a 16-bit number before widening into the int field, so 40000
						// fails here even though the field could hold it.
						short val = System.Convert.ToInt16(value);

						setIncreasingOutputInMs(val);
					} 
					catch (System.Exception) 
					{
					} 
				} 
				else if (string.Compare(name, "BOOST_USING_EQUALIZER", StringComparison.CurrentCultureIgnoreCase) == 0) 
				{
					try 
					{
						short val = System.Convert.ToInt16(value);

						// Any positive number enables the flag; 0 and negatives disable it, and
						// non-numbers leave it unchanged.
						setBoostUsingEqualizer(val > 0);
					} 
					catch (System.Exception) 
					{
					} 
				} 
				else if (string.Compare(name, "SWAP_LEFT_RIGHT", StringComparison.CurrentCultureIgnoreCase) == 0) 
				{
					try 
					{
						short val = System.Convert.ToInt16(value);

						setSwapLeftRight(val > 0);
					} 
					catch (System.Exception) 
					{
					} 
				} 
				else if (string.Compare(name, "BOTH_LEFT_RIGHT", StringComparison.CurrentCultureIgnoreCase) == 0) 
				{
					try 
					{
						short val = System.Convert.ToInt16(value);

						setBothLeftRight(val > 0);
					} 
					catch (System.Exception) 
					{
					} 
				}
			} 
			catch (System.Exception) 
			{
			} 
		}


		/// <summary>
		/// Splits on commas, then splits each entry on '=', dropping empty pieces. Only entries
		/// that give exactly two pieces are used, so 'A=1=2' and 'A=' are skipped while 'A==1' is
		/// read as A and 1. Pairs apply left to right, so a repeated name ends with its last value.
		/// READER_BAUD must come before either sample-rate key for the new baud to reach the
		/// derived fields. A null string throws from Split.
		/// </summary>
		public void setConfigurationParams(string configParams) 
		{
			string[] commaSplit = configParams.Split(new char[]{','}, StringSplitOptions.RemoveEmptyEntries);

			if (commaSplit.Length > 0) 
			{
				// Config should be like INPUT_SAMPLE_RATE_IN_HZ=44100
				char[] equalTokens = new char[]{'='};
				
				for (int i = 0; i < commaSplit.Length; i++) 
				{
					string[] nameValue = commaSplit[i].Split(equalTokens, StringSplitOptions.RemoveEmptyEntries);
					
					if (nameValue.Length == 2)
					{
						// Upper-casing the value does not change what the parsers read, since they
						// take digits or case-insensitive TRUE and FALSE; trimming removes spaces
						// around the comma and equals sign.
						string name = nameValue[0].ToUpper().Trim();
						string value = nameValue[1].ToUpper().Trim();
						setConfiguration(name, value);
					}
				}
			}
		}

		/// <summary>
		/// Writes eight of the fields in the form setConfigurationParams reads, so feeding the
		/// result back restores just those, and the input rate re-derives with the current baud.
		/// With the defaults the result is
		/// INPUT_SAMPLE_RATE_IN_HZ=44100,WAVE_FORM_FREQUENCY_IN_HZ=3000,INCREASING_OUTPUT_IN_MS=500,BOOST_USING_EQUALIZER=0,SWAP_LEFT_RIGHT=0,BOTH_LEFT_RIGHT=1,INPUT_WAVE_FORM=1,COMMAND_OUTPUT_LOGIC=2.
		/// </summary>
		public string getConfigurationParams() 
		{
			string configParams = "";

			// The first pair has no leading comma; each later pair starts with one.
			configParams = configParams + "INPUT_SAMPLE_RATE_IN_HZ=" + getInputSampleRateInHz();
			configParams = configParams + ",WAVE_FORM_FREQUENCY_IN_HZ=" + getWaveFormFrequency();
			configParams = configParams + ",INCREASING_OUTPUT_IN_MS=" + getIncreasingOutputInMs();
			configParams = configParams + ",BOOST_USING_EQUALIZER=" + (getBoostUsingEqualizer() ? "1" : "0");
			configParams = configParams + ",SWAP_LEFT_RIGHT=" + (getSwapLeftRight() ? "1" : "0");
			configParams = configParams + ",BOTH_LEFT_RIGHT=" + (getBothLeftRight() ? "1" : "0");
			// Any wave type other than SINE is written as 1.
			configParams = configParams + ",INPUT_WAVE_FORM=" + (getWaveFormSignalType() == WAVE_FORM_SIGNAL_TYPE.SINE ? "0" : "1");

			if (getCommandOutputLogic() == COMMAND_OUTPUT_LOGIC.NON_INVERTED)
			{
				configParams += ",COMMAND_OUTPUT_LOGIC=0";
			}
			else if (getCommandOutputLogic() == COMMAND_OUTPUT_LOGIC.INVERTED)
			{
				configParams += ",COMMAND_OUTPUT_LOGIC=1";
			}
			else
			{
				// Among the declared values only NON_INVERTED_AND_INVERTED reaches this branch;
				// any other value of the enum would also be written as 2.
				configParams += ",COMMAND_OUTPUT_LOGIC=2";
			}
			return configParams;
		}

	    #endregion
	}
}
