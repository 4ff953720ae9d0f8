using System;
using FENLAFEN.Audio;
using Xunit;

namespace FENLAFEN.Tests
{
    public class AudioReaderConfigurationTests
    {
        private const string DEFAULT_PARAMS = "INPUT_SAMPLE_RATE_IN_HZ=44100,WAVE_FORM_FREQUENCY_IN_HZ=3000,INCREASING_OUTPUT_IN_MS=500,"
            + "BOOST_USING_EQUALIZER=0,SWAP_LEFT_RIGHT=0,BOTH_LEFT_RIGHT=1,INPUT_WAVE_FORM=1,COMMAND_OUTPUT_LOGIC=2";

        [Fact]
        public void SettingsAreParsedByTheirRules()
        {
            AudioReader reader = new AudioReader();
            Assert.Equal(DEFAULT_PARAMS, reader.getConfigurationParams());

            // Unknown names, values that don't parse or overflow, codes out of range, and pairs
            // that don't split into one name and one value leave everything as it was.
            reader.setConfigurationParams("NO_SUCH_SETTING=1,WAVE_FORM_FREQUENCY_IN_HZ=abc,INCREASING_OUTPUT_IN_MS=40000,"
                + "COMMAND_OUTPUT_LOGIC=7,INPUT_WAVE_FORM=5,BOTH_LEFT_RIGHT=,=1,SWAP_LEFT_RIGHT=1=1,,");
            Assert.Equal(DEFAULT_PARAMS, reader.getConfigurationParams());

            // Names match in any case and with spaces around; a later pair overrides an earlier
            // one; a flag is set by any positive number.
            reader.setConfigurationParams(" wave_form_frequency_in_hz = 2000 ,Swap_Left_Right=3,BOTH_LEFT_RIGHT=-1,"
                + "input_wave_form=0,COMMAND_OUTPUT_LOGIC=1,COMMAND_OUTPUT_LOGIC=0,INCREASING_OUTPUT_IN_MS=250,BOOST_USING_EQUALIZER=1");
            Assert.Equal("INPUT_SAMPLE_RATE_IN_HZ=44100,WAVE_FORM_FREQUENCY_IN_HZ=2000,INCREASING_OUTPUT_IN_MS=250,"
                + "BOOST_USING_EQUALIZER=1,SWAP_LEFT_RIGHT=1,BOTH_LEFT_RIGHT=0,INPUT_WAVE_FORM=0,COMMAND_OUTPUT_LOGIC=0",
                reader.getConfigurationParams());

            AudioReader copy = new AudioReader();
            copy.setConfigurationParams(reader.getConfigurationParams());
            Assert.Equal(reader.getConfigurationParams(), copy.getConfigurationParams());
        }

        [Fact]
        public void InputSampleRateDerivesTheTimingLimits()
        {
            AudioReaderConfiguration config = AudioReaderConfiguration.getDefaultConfiguration();

            // A rate in the table at the default baud takes the table's row; a hand-set limit
            // given before the rate is replaced.
            config.setConfigurationParams("HALF_BIT_LIMIT=9,INPUT_SAMPLE_RATE_IN_HZ=32000");
            Assert.Equal(32000, config.getInputSampleRateInHz());
            Assert.Equal(4.352f, config.getSamplesPerBit());
            Assert.Equal(2.176f, config.getHalfBitLimit());
            Assert.Equal(18, config.getLowerSyncSampleLimit());
            Assert.Equal(26, config.getUpperSyncSampleLimit());
            Assert.Equal(2.176f, config.getLower3BitLimit());
            Assert.Equal(15.0f, config.getUpper3BitLimit());

            // Any other baud takes the formula: 5 samples a bit, a 5-bit sync of 25 samples widened
            // by a sixth on each side, and 3-bit runs from half a bit to 3.5 bits.
            config.setConfigurationParams("READER_BAUD=9600,INPUT_SAMPLE_RATE_IN_HZ=48000,HALF_BIT_LIMIT=2.75");
            Assert.Equal(5.0f, config.getSamplesPerBit());
            Assert.Equal(2.75f, config.getHalfBitLimit());
            Assert.Equal(21, config.getLowerSyncSampleLimit());
            Assert.Equal(30, config.getUpperSyncSampleLimit());
            Assert.Equal(2.5f, config.getLower3BitLimit());
            Assert.Equal(17.5f, config.getUpper3BitLimit());
            Assert.Equal(1024, config.getMaxBitPosition());
        }

        [Fact]
        public void DescriptionShowsTheValues()
        {
            string text = AudioReaderConfiguration.getDefaultConfiguration().toString();
            Assert.Contains("readerBaud\t= 7350\n", text);
            Assert.Contains("inputSampleRateInHz\t= 44100\n", text);
            Assert.Contains("halfBitLimit\t= 3\n", text);
            Assert.Contains("logicInverted\t= False\n", text);
            Assert.Contains("commandOutputLogic\t= NON_INVERTED_AND_INVERTED\n", text);
        }
    }
}
