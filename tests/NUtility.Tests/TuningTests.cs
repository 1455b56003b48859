/*
 * Checks how ChannelMapping turns tuning XML into ids and a one-line summary, and how Channel
 * formats its number and guide source. Each mapping is built from a literal XML string, so a new
 * tuning type is covered by adding an InlineData row.
 */
using Xunit;

namespace NUtility.Tests
{
    public class TuningTests
    {
        /// <summary>
        /// The expected strings show the text after SID changing with the service type, down to a
        /// bare trailing space for 99; the hex service_id 0x1044 appears as 4164.
        /// </summary>
        [Theory]
        [InlineData("<tuning><type>DVB-T</type><locator><frequency>474000</frequency></locator><service_id>0x1044</service_id><encrypted/></tuning>", 25, "Freq:474000 SID:4164 (Encrypted) (H.264)")]
        [InlineData("<tuning><type>DVB-C</type><locator><frequency>330</frequency><symbol_rate>6900</symbol_rate></locator><sid>7</sid></tuning>", 31, "Freq:330/6900 SID:7 (HEVC)")]
        [InlineData("<tuning><type>DVB-S</type><locator><frequency>11778</frequency><polarity>V</polarity><symbol_rate>27500</symbol_rate></locator><sid>8</sid></tuning>", 99, "Freq:11778/V/27500 SID:8 ")]
        [InlineData("<tuning><type>ATSC</type><locator><physical_channel>22</physical_channel></locator><sid>3</sid></tuning>", 1, "Freq:22 SID:3 (MPEG-2)")]
        [InlineData("<tuning><type>HDHR</type><locator><sid>4</sid><name>Tuner</name></locator></tuning>", 10, "Source /v4 [Tuner] (Digital Radio AAC)")]
        [InlineData("<tuning><type>SATIP</type><locator><freq>11778</freq><pol>v</pol></locator><sid>5</sid></tuning>", -1, "freq:11778, pol:v, SID:5")]
        [InlineData("<tuning><type>SAT&gt;IP</type><url>rtsp://host/?src=1&amp;freq=11778&amp;pol=v</url></tuning>", -1, "freq=11778 pol=v")]
        [InlineData("<tuning><type>HDPVR</type><locator><input>3</input><audio_input>2</audio_input><blaster_executable>/usr/bin/blast</blaster_executable><blaster_args>-c {channel}</blaster_args><channel>5</channel></locator></tuning>", -1, " (HDMI, SPDIF)  (blast  -c 5)")]
        [InlineData("<tuning><type>EXTRA</type><cmd>tune {channel}</cmd></tuning>", -1, "External Source (ch 12)")]
        [InlineData("<tuning><type>Analog</type><locator><channel>4</channel><source>Fixed-Channel</source><fixed>3</fixed></locator></tuning>", -1, "Fixed-Channel:3")]
        [InlineData("<tuning><type>Extend</type><locator><url>http://host</url><channel_id>9</channel_id></locator></tuning>", -1, "http://host Channel:9")]
        [InlineData("<tuning><type>IPTV</type><locator><address>localhost</address><port>1234</port></locator></tuning>", -1, "udp://localhost:1234")]
        [InlineData("<tuning><type>Other</type><locator><conf>abc</conf></locator><sid>6</sid></tuning>", -1, "abc SID:6")]
        [InlineData("<tuning><type>DVB-T</type></tuning>", -1, "")]
        public void ReadableSummaryDescribesEachTuningType(string tuning, int serviceType, string expected)
        {
            // The second argument is the channel number the EXTRA row shows as "ch 12"; the HDPVR
            // row instead fills {channel} with 5 from its locator.
            ChannelMapping mapping = new ChannelMapping(1, 12, tuning, serviceType);
            // ReadableSummary gets false only for the -1 rows; the last row shows that a DVB-T
            // mapping with no locator summarises to an empty string.
            Assert.Equal(expected, mapping.ReadableSummary(serviceType != -1));
        }

        [Fact]
        public void TuningIdsAreReadFromTheXml()
        {
            // The hex service_id 0x1F is read as 31, and an empty encrypted element is enough to
            // set Encrypted.
            ChannelMapping dvb = new ChannelMapping(1, 1, "<tuning><type>DVB-T</type><service_id>0x1F</service_id><onid>9018</onid><tsid>4100</tsid><provider>BBC</provider><encrypted/></tuning>", 1);
            Assert.Equal("DVB-T", dvb.ReadableType());
            Assert.Equal(31, dvb.SID);
            Assert.Equal(9018, dvb.ONID);
            Assert.Equal(4100, dvb.TSID);
            Assert.Equal("BBC", dvb.Provider);
            Assert.True(dvb.Encrypted);

            ChannelMapping atsc = new ChannelMapping(1, 1, "<tuning><type>ATSC</type><sid>3</sid><tsid>55</tsid></tuning>", 1);
            // For ATSC the tsid element is not used, giving 0, and the absence of an encrypted
            // element gives false.
            Assert.Equal(0, atsc.TSID);
            Assert.False(atsc.Encrypted);
            // A null tuning string gives an empty type and a SID of 0 rather than an exception.
            Assert.Equal("", new ChannelMapping(1, 1, null, 1).ReadableType());
            Assert.Equal(0, new ChannelMapping(1, 1, null, 1).SID);
        }

        [Fact]
        public void ChannelNumbersAndGuideSourcesReadWell()
        {
            // The minor number is joined with a dot only when given.
            Assert.Equal("5.1", new Channel { Number = 5, Minor = 1 }.FormattedNumber);
            Assert.Equal("5", new Channel { Number = 5 }.FormattedNumber);
            Assert.Equal("None", new Channel().GetReadableEPGSummary());
            Assert.Equal("XMLTV", new Channel { EPGSource = "XMLTV" }.GetReadableEPGSummary());
            // Malformed mapping XML still yields the source name, so the summary doesn't depend on
            // parsing the mapping.
            Assert.Equal("Schedules Direct", new Channel { EPGSource = "Schedules Direct", EPGMapping = "bad <xml" }.GetReadableEPGSummary());
        }
    }
}
