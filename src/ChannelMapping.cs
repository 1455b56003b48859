/*
 * Wraps one channel's tuning description, an XML string with a /tuning root, and turns it into
 * display text and numeric identifiers. ReadableType and ReadableSummary parse the XML again on
 * every call and hand back an empty or partial string when anything fails. The SID, ONID, TSID,
 * Encrypted, Provider and Locator properties share a cache that fills lazily. Each of those
 * getters calls ExtractTuningCache while its backing field still holds its sentinel (-1, or an
 * empty locator), and one extraction fills all the cached fields at once.
 */
namespace NUtility
{
  public class ChannelMapping
  {
    public int captureSourceOID;
    public int channelNumber;
    public string tuning;
    /// <summary>
    /// ReadableSummary labels this service type as MPEG-2; the other codec numbers it checks are
    /// literals.
    /// </summary>
    public const int SERVICE_TYPE_MPEG2 = 1;
    public int serviceType;
    /// <summary>
    /// Stays false until ExtractTuningCache finds a /tuning/encrypted element; only the element's
    /// presence counts, not its text.
    /// </summary>
    private bool encrypted = false;
    /// <summary>
    /// -1 means not yet extracted. ExtractTuningCache resets these three IDs to 0 before reading,
    /// so an ID missing from the XML reads as 0 and is not parsed again. A parse failure puts them
    /// back to -1.
    /// </summary>
    private int onid = -1;
    private int tsid = -1;
    private int sid = -1;
    /// <summary>
    /// An empty string means not yet extracted, and it is also what gets stored when the XML has no
    /// locator element.
    /// </summary>
    private string locator = "";
    private string provider = "";
    /// <summary>
    /// Only held for callers through CachedInfo; nothing here derives it from the tuning XML.
    /// </summary>
    private string cachedInfo = "";

    /// <summary>
    /// Leaves every cached ID at its sentinel, so the tuning XML is only parsed once a property or
    /// summary needs it.
    /// </summary>
    public ChannelMapping(int captureSourceOID, int channelNumber, string tuning, int serviceType)
    {
      this.captureSourceOID = captureSourceOID;
      this.channelNumber = channelNumber;
      this.tuning = tuning;
      this.serviceType = serviceType;
    }

    public ChannelMapping(int captureSourceOID, int channelNumber, string tuning, int serviceType, string cachedInfo)
    {
      this.captureSourceOID = captureSourceOID;
      this.channelNumber = channelNumber;
      this.tuning = tuning;
      this.serviceType = serviceType;
      this.cachedInfo = cachedInfo;
    }

    /// <summary>
    /// Accepts decimal or a lowercase 0x-prefixed hex string, so "0x1F" and "31" both give 31.
    /// "0X1F" goes to int.Parse and throws FormatException.
    /// </summary>
    private int ParseInt(string val)
    {
      if (val.StartsWith("0x"))
        return System.Convert.ToInt32(val, 16);
      return int.Parse(val);
    }

    /// <summary>
    /// Returns the /tuning/type text. If the XML fails to load or has no type element, the
    /// exception lands in the empty catch and the empty string is returned.
    /// </summary>
    public string ReadableType()
    {
      string type = "";
      try
      {
        System.Xml.XmlDocument xmlDocument = new System.Xml.XmlDocument();
        xmlDocument.LoadXml(this.tuning);
        type = xmlDocument.SelectSingleNode("/tuning/type").InnerText;
      }
      catch (System.Exception)
      {
      }
      return type;
    }

    /// <summary>
    /// Picks a one-line description by the /tuning/type text, then appends an encrypted marker and,
    /// if asked, a codec label. Any exception is swallowed, such as a missing element for the
    /// matched type or one rethrown by the SID getter, and the text built so far is returned.
    /// </summary>
    public string ReadableSummary(bool includeServiceType = false)
    {
      string summary = "";
      try
      {
        System.Xml.XmlDocument xmlDocument = new System.Xml.XmlDocument();
        xmlDocument.LoadXml(this.tuning);
        // Off Windows, a conf element under the locator gives a first summary. Every matching type
        // branch below replaces it, except SATIP, which appends its list to it.
        if (!RuntimePlatform.IsWindows())
        {
          if (xmlDocument.SelectSingleNode("/tuning/locator/conf") != null)
          {
            summary = xmlDocument.SelectSingleNode("/tuning/locator/conf").InnerText;
            summary = summary + " SID:" + SID.ToString();
          }
        }
        // A DVB-T locator with frequency 474000 and service_id 1 yields "Freq:474000 SID:1".
        if (xmlDocument.SelectSingleNode("/tuning/type").InnerText == "DVB-T")
        {
          string frequency = xmlDocument.SelectSingleNode("/tuning/locator/frequency").InnerText;
          summary = "Freq:" + frequency + " SID:" + SID.ToString();
        }
        else if (xmlDocument.SelectSingleNode("/tuning/type").InnerText == "HDHR")
        {
          summary = "Source /v" + xmlDocument.SelectSingleNode("/tuning/locator/sid").InnerText + " [" + xmlDocument.SelectSingleNode("/tuning/locator/name").InnerText + "]";
        }
        else if (xmlDocument.SelectSingleNode("/tuning/type").InnerText == "DVB-C")
        {
          string frequency = xmlDocument.SelectSingleNode("/tuning/locator/frequency").InnerText;
          string symbolRate = xmlDocument.SelectSingleNode("/tuning/locator/symbol_rate").InnerText;
          summary = "Freq:" + frequency + "/" + symbolRate + " SID:" + SID.ToString();
        }
        else if (xmlDocument.SelectSingleNode("/tuning/type").InnerText == "SATIP")
        {
          // Lists every locator child as name:value in document order. Starting from an empty
          // summary, <src>1</src><freq>11778</freq> with SID 5 gives "src:1, freq:11778, SID:5".
          foreach (System.Xml.XmlNode childNode in xmlDocument.SelectSingleNode("/tuning/locator").ChildNodes)
          {
            if (summary.Length > 0)
              summary += ", ";
            summary = summary + childNode.Name + ":" + childNode.InnerText;
          }
          summary = summary + ", SID:" + SID.ToString();
        }
        else if (xmlDocument.SelectSingleNode("/tuning/type").InnerText == "DVB-S")
        {
          // Polarity, symbol rate and bandwidth are each optional and joined with '/'. Frequency
          // 11778 with only polarity V gives "Freq:11778/V SID:" followed by the SID.
          string frequency = xmlDocument.SelectSingleNode("/tuning/locator/frequency").InnerText;
          summary = "Freq:" + frequency;
          if (xmlDocument.SelectSingleNode("/tuning/locator/polarity") != null)
          {
            string polarity = xmlDocument.SelectSingleNode("/tuning/locator/polarity").InnerText;
            summary = summary + "/" + polarity;
          }
          if (xmlDocument.SelectSingleNode("/tuning/locator/symbol_rate") != null)
          {
            string symbolRate = xmlDocument.SelectSingleNode("/tuning/locator/symbol_rate").InnerText;
            summary = summary + "/" + symbolRate;
          }
          if (xmlDocument.SelectSingleNode("/tuning/locator/bandwidth") != null)
          {
            string bandwidth = xmlDocument.SelectSingleNode("/tuning/locator/bandwidth").InnerText;
            summary = summary + "/" + bandwidth;
          }
          summary = summary + " SID:" + SID.ToString();
        }
        else if (xmlDocument.SelectSingleNode("/tuning/type").InnerText == "ATSC")
        {
          // ATSC and QAM show the physical channel under the Freq label.
          string physicalChannel = xmlDocument.SelectSingleNode("/tuning/locator/physical_channel").InnerText;
          summary = "Freq:" + physicalChannel + " SID:" + SID.ToString();
        }
        else if (xmlDocument.SelectSingleNode("/tuning/type").InnerText == "QAM")
        {
          string physicalChannel = xmlDocument.SelectSingleNode("/tuning/locator/physical_channel").InnerText;
          summary = "Freq:" + physicalChannel + " SID:" + SID.ToString();
        }
        else if (xmlDocument.SelectSingleNode("/tuning/type").InnerText == "HDPVR")
        {
          summary = GetHDPVRExtras();
        }
        else if (xmlDocument.SelectSingleNode("/tuning/type").InnerText == "EXTRA")
        {
          summary = "External Source";
          // The channel number is shown only when the {channel} placeholder appears anywhere in
          // the tuning markup.
          if (xmlDocument.InnerXml.Contains("{channel}"))
            summary = summary + " (ch " + channelNumber.ToString() + ")";
        }
        else if (xmlDocument.SelectSingleNode("/tuning/type").InnerText == "Analog")
        {
          string channel = xmlDocument.SelectSingleNode("/tuning/locator/channel").InnerText;
          string source = xmlDocument.SelectSingleNode("/tuning/locator/source").InnerText;
          // A Fixed-Channel source shows the fixed element instead, but the channel element must
          // still exist or the lookup above throws.
          if (source == "Fixed-Channel")
            summary = source + ":" + xmlDocument.SelectSingleNode("/tuning/locator/fixed").InnerText;
          else
            summary = source + ":" + channel;
        }
        else if (xmlDocument.SelectSingleNode("/tuning/type").InnerText == "Extend")
        {
          string url = xmlDocument.SelectSingleNode("/tuning/locator/url").InnerText;
          string channelId = xmlDocument.SelectSingleNode("/tuning/locator/channel_id").InnerText;
          summary = url + " Channel:" + channelId;
        }
        else if (xmlDocument.SelectSingleNode("/tuning/type").InnerText == "FM")
        {
          // The frequency is an integer in hertz: 98500000 becomes 98.5 and is shown as
          // Freq:98.50MHz, using the current culture's separators. A value beyond int range throws
          // into the catch.
          double megahertz = int.Parse(xmlDocument.SelectSingleNode("/tuning/locator/frequency").InnerText) / 1000000.0;
          summary = "Freq:" + megahertz.ToString("N2") + "MHz";
        }
        else if (xmlDocument.SelectSingleNode("/tuning/type").InnerText == "IPTV")
        {
          if (xmlDocument.SelectSingleNode("/tuning/locator/source") != null)
          {
            summary = xmlDocument.SelectSingleNode("/tuning/locator/source").InnerText;
          }
          else
          {
            string address = xmlDocument.SelectSingleNode("/tuning/locator/address").InnerText;
            string port = xmlDocument.SelectSingleNode("/tuning/locator/port").InnerText;
            summary = "udp://" + address + ":" + port;
          }
        }
        else if (xmlDocument.SelectSingleNode("/tuning/type").InnerText.StartsWith("SAT>IP") && xmlDocument.SelectSingleNode("/tuning/url") != null)
        {
          string url = xmlDocument.SelectSingleNode("/tuning/url").InnerText;
          // Keeps the URL from freq onward and turns & into spaces, so
          // "...?src=1&freq=11778&pol=v" becomes "freq=11778 pol=v". Without &freq, IndexOf gives
          // -1 and the whole URL is kept.
          summary = url.Substring(url.IndexOf("&freq") + 1).Replace("&", " ");
        }
        // Reading Encrypted runs ExtractTuningCache if the SID sentinel is still -1.
        if (Encrypted)
          summary += " (Encrypted)";
        if (includeServiceType)
        {
          string codec = "";
          // Any other service type leaves the label empty, so the summary gains only a trailing
          // space.
          if (serviceType == 25 || serviceType == 22)
          {
            codec = "(H.264)";
          }
          else if (serviceType == 31 || serviceType == 36)
          {
            codec = "(HEVC)";
          }
          else if (serviceType == 10)
          {
            codec = "(Digital Radio AAC)";
          }
          else if (serviceType == SERVICE_TYPE_MPEG2)
          {
            codec = "(MPEG-2)";
          }
          summary += " " + codec;
        }
      }
      catch (System.Exception)
      {
      }
      return summary;
    }

    /// <summary>
    /// Describes the capture input, audio input and optional blaster command. Input 3, audio_input
    /// 2, blaster_executable blast.exe, blaster_args "-c {channel}" and channel 7 give " (HDMI,
    /// SPDIF)  (blast.exe  -c 7)". Exceptions are not caught here and reach ReadableSummary's
    /// catch.
    /// </summary>
    private string GetHDPVRExtras()
    {
      string extras = "";
      System.Xml.XmlDocument xmlDocument = new System.Xml.XmlDocument();
      xmlDocument.LoadXml(this.tuning);
      // With no input element there are no extras at all, even if blaster settings exist.
      if (xmlDocument.SelectSingleNode("/tuning/locator/input") == null)
        return "";
      string input = xmlDocument.SelectSingleNode("/tuning/locator/input").InnerText;
      if (input == "0")
        extras += " (Component";
      else if (input == "1")
        extras += " (SVideo";
      else if (input == "2")
        extras += " (Composite";
      else if (input == "3")
        extras += " (HDMI";
      System.Xml.XmlNode audioInput = xmlDocument.SelectSingleNode("/tuning/locator/audio_input");
      if (audioInput != null)
      {
        // Audio input may be a digit or a name; text containing SPDIF or HDMI also matches, and an
        // unrecognised value adds nothing.
        if (audioInput.InnerText == "0")
          extras += ", RCA";
        else if (audioInput.InnerText == "1")
          extras += ", Rear-RCA";
        else if (audioInput.InnerText == "2" || audioInput.InnerText.Contains("SPDIF"))
          extras += ", SPDIF";
        else if (audioInput.InnerText == "3" || audioInput.InnerText.Contains("HDMI"))
          extras += ", HDMI";
      }
      extras += ")";
      System.Xml.XmlNode blasterExecutable = xmlDocument.SelectSingleNode("/tuning/locator/blaster_executable");
      if (blasterExecutable != null && blasterExecutable.InnerText.Length > 0)
      {
        // Only the file name of the blaster path is shown.
        extras = extras + "  (" + System.IO.Path.GetFileName(blasterExecutable.InnerText);
        System.Xml.XmlNode blasterArgs = xmlDocument.SelectSingleNode("/tuning/locator/blaster_args");
        if (blasterArgs != null)
        {
          // A blaster_args element needs a channel element as well. Empty args show just the
          // channel; otherwise {channel} is replaced throughout the extras string.
          string channel = xmlDocument.SelectSingleNode("/tuning/locator/channel").InnerText;
          if (blasterArgs.InnerText == "")
          {
            extras = extras + " " + channel;
          }
          else
          {
            extras = extras + "  " + blasterArgs.InnerText;
            extras = extras.Replace("{channel}", channel);
          }
        }
        extras += ")";
      }
      return extras;
    }

    /// <summary>
    /// Fills every cached field from the tuning XML in one pass. The IDs are read first through
    /// ParseInt; a load or number failure resets them to -1 and rethrows. Locator, the encrypted
    /// flag and provider are read only after the IDs succeed.
    /// </summary>
    private void ExtractTuningCache()
    {
      this.onid = 0;
      this.tsid = 0;
      this.sid = 0;
      this.locator = "";
      // A null tuning leaves the IDs at 0, so the ID getters return 0 without retrying.
      if (this.tuning == null)
        return;
      System.Xml.XmlDocument xmlDocument = new System.Xml.XmlDocument();
      try
      {
        xmlDocument.LoadXml(this.tuning);
        // service_id takes precedence over sid when both are present.
        if (xmlDocument.SelectSingleNode("/tuning/service_id") != null)
          this.sid = this.ParseInt(xmlDocument.SelectSingleNode("/tuning/service_id").InnerText);
        else if (xmlDocument.SelectSingleNode("/tuning/sid") != null)
          this.sid = this.ParseInt(xmlDocument.SelectSingleNode("/tuning/sid").InnerText);
        if (xmlDocument.SelectSingleNode("/tuning/onid") != null)
          this.onid = this.ParseInt(xmlDocument.SelectSingleNode("/tuning/onid").InnerText);
        if (xmlDocument.SelectSingleNode("/tuning/tsid") != null)
          this.tsid = this.ParseInt(xmlDocument.SelectSingleNode("/tuning/tsid").InnerText);
      }
      catch
      {
        // Tuning XML that does not parse leaves the IDs unread, so every getter fails the same way.
        this.onid = this.tsid = this.sid = -1;
        throw;
      }
      if (xmlDocument.SelectSingleNode("/tuning/locator") != null)
        this.locator = xmlDocument.SelectSingleNode("/tuning/locator").InnerXml;
      if (xmlDocument.SelectSingleNode("/tuning/encrypted") != null)
        this.encrypted = true;
      if (xmlDocument.SelectSingleNode("/tuning/provider") != null)
        this.provider = xmlDocument.SelectSingleNode("/tuning/provider").InnerXml;
      // ATSC and QAM mappings always report TSID 0, whatever a tsid element held. Other types, or
      // no type, keep the parsed value.
      if (xmlDocument.SelectSingleNode("/tuning/type") == null || xmlDocument.SelectSingleNode("/tuning/type").InnerText != "ATSC" && xmlDocument.SelectSingleNode("/tuning/type").InnerText != "QAM")
        return;
      this.tsid = 0;
    }

    public int SID
    {
      get
      {
        // Exceptions from extraction reach the caller of this getter.
        if (this.sid == -1)
          this.ExtractTuningCache();
        return this.sid;
      }
    }

    public bool Encrypted
    {
      get
      {
        // Encrypted and Provider check the sid sentinel, because the same extraction fills them.
        if (this.sid == -1)
          this.ExtractTuningCache();
        return this.encrypted;
      }
    }

    public int ONID
    {
      get
      {
        if (this.onid == -1)
          this.ExtractTuningCache();
        return this.onid;
      }
    }

    public int TSID
    {
      get
      {
        if (this.tsid == -1)
          this.ExtractTuningCache();
        return this.tsid;
      }
    }

    public string Provider
    {
      get
      {
        if (this.sid == -1)
          this.ExtractTuningCache();
        return this.provider;
      }
    }

    public string Locator
    {
      get
      {
        // Extraction also resets and re-reads the IDs. A tuning without a locator element is
        // parsed again on every read.
        if (this.locator == "")
          this.ExtractTuningCache();
        return this.locator;
      }
    }

    public string Tuning
    {
      get
      {
        return this.tuning;
      }
    }

    public string CachedInfo
    {
      get
      {
        return this.cachedInfo;
      }
      set
      {
        this.cachedInfo = value;
      }
    }
  }
}
