namespace NUtility
{
  public class ChannelMapping
  {
    public int captureSourceOID;
    public int channelNumber;
    public string tuning;
    public const int SERVICE_TYPE_MPEG2 = 1;
    public int serviceType;
    private bool encrypted = false;
    /// <summary>
    /// -1 marks a field not yet read from the tuning XML; ExtractTuningCache resets them to 0, so
    /// the getters parse the XML at most once per value.
    /// </summary>
    private int onid = -1;
    private int tsid = -1;
    private int sid = -1;
    private string locator = "";
    private string provider = "";
    private string cachedInfo = "";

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
    /// Accepts decimal or a "0x" prefixed hex value, so "0x1F" and "31" both give 31. Throws on an
    /// empty or non-numeric value, and an uppercase "0X" prefix goes to int.Parse and throws.
    /// </summary>
    private int ParseInt(string val)
    {
      if (val.StartsWith("0x"))
        return System.Convert.ToInt32(val, 16);
      return int.Parse(val);
    }

    /// <summary>
    /// Returns the text of /tuning/type, or "" when the tuning is null, is not well-formed XML or
    /// has no type element.
    /// </summary>
    public string ReadableType()
    {
      string str = "";
      try
      {
        System.Xml.XmlDocument xmlDocument = new System.Xml.XmlDocument();
        xmlDocument.LoadXml(this.tuning);
        str = xmlDocument.SelectSingleNode("/tuning/type").InnerText;
      }
      catch (System.Exception)
      {
      }
      return str;
    }

    /// <summary>
    /// Builds a one-line description from the tuning XML, for example "Freq:474000 SID:4164
    /// (Encrypted) (H.264)". Any parse failure or missing required element is swallowed, and
    /// whatever text was built before the failure is returned.
    /// </summary>
    public string ReadableSummary(bool includeServiceType = false)
    {
      string str = "";
      try
      {
        System.Xml.XmlDocument xmlDocument = new System.Xml.XmlDocument();
        xmlDocument.LoadXml(this.tuning);
        // Off Windows, a locator conf element gives the default summary. Any type matched below
        // overwrites it, so it is kept only for types not listed here.
        if (!RuntimePlatform.IsWindows())
        {
          if (xmlDocument.SelectSingleNode("/tuning/locator/conf") != null)
          {
            str = xmlDocument.SelectSingleNode("/tuning/locator/conf").InnerText;
            str = str + " SID:" + SID.ToString();
          }
        }
        if (xmlDocument.SelectSingleNode("/tuning/type").InnerText == "DVB-T")
        {
          string innerText = xmlDocument.SelectSingleNode("/tuning/locator/frequency").InnerText;
          str = "Freq:" + innerText + " SID:" + SID.ToString();
        }
        else if (xmlDocument.SelectSingleNode("/tuning/type").InnerText == "HDHR")
        {
          str = "Source /v" + xmlDocument.SelectSingleNode("/tuning/locator/sid").InnerText + " [" + xmlDocument.SelectSingleNode("/tuning/locator/name").InnerText + "]";
        }
        else if (xmlDocument.SelectSingleNode("/tuning/type").InnerText == "DVB-C")
        {
          string innerText = xmlDocument.SelectSingleNode("/tuning/locator/frequency").InnerText;
          string str2 = xmlDocument.SelectSingleNode("/tuning/locator/symbol_rate").InnerText;
          str = "Freq:" + innerText + "/" + str2 + " SID:" + SID.ToString();
        }
        else if (xmlDocument.SelectSingleNode("/tuning/type").InnerText == "SATIP")
        {
          // Lists every locator child as name:value, so new SATIP fields show up without code
          // changes.
          foreach (System.Xml.XmlNode childNode in xmlDocument.SelectSingleNode("/tuning/locator").ChildNodes)
          {
            if (str.Length > 0)
              str += ", ";
            str = str + childNode.Name + ":" + childNode.InnerText;
          }
          str = str + ", SID:" + SID.ToString();
        }
        else if (xmlDocument.SelectSingleNode("/tuning/type").InnerText == "DVB-S")
        {
          // Only frequency is required for DVB-S. Polarity, symbol rate and bandwidth are appended
          // in that order when present, for example "Freq:11778/V/27500".
          string innerText = xmlDocument.SelectSingleNode("/tuning/locator/frequency").InnerText;
          str = "Freq:" + innerText;
          if (xmlDocument.SelectSingleNode("/tuning/locator/polarity") != null)
          {
            string innerText2 = xmlDocument.SelectSingleNode("/tuning/locator/polarity").InnerText;
            str = str + "/" + innerText2;
          }
          if (xmlDocument.SelectSingleNode("/tuning/locator/symbol_rate") != null)
          {
            string innerText2 = xmlDocument.SelectSingleNode("/tuning/locator/symbol_rate").InnerText;
            str = str + "/" + innerText2;
          }
          if (xmlDocument.SelectSingleNode("/tuning/locator/bandwidth") != null)
          {
            string innerText2 = xmlDocument.SelectSingleNode("/tuning/locator/bandwidth").InnerText;
            str = str + "/" + innerText2;
          }
          str = str + " SID:" + SID.ToString();
        }
        else if (xmlDocument.SelectSingleNode("/tuning/type").InnerText == "ATSC")
        {
          string innerText = xmlDocument.SelectSingleNode("/tuning/locator/physical_channel").InnerText;
          str = "Freq:" + innerText + " SID:" + SID.ToString();
        }
        else if (xmlDocument.SelectSingleNode("/tuning/type").InnerText == "QAM")
        {
          string innerText = xmlDocument.SelectSingleNode("/tuning/locator/physical_channel").InnerText;
          str = "Freq:" + innerText + " SID:" + SID.ToString();
        }
        else if (xmlDocument.SelectSingleNode("/tuning/type").InnerText == "HDPVR")
        {
          str = GetHDPVRExtras();
        }
        else if (xmlDocument.SelectSingleNode("/tuning/type").InnerText == "EXTRA")
        {
          str = "External Source";
          // Checks the whole document text, so a {channel} placeholder anywhere in the XML adds
          // the channel number.
          if (xmlDocument.InnerXml.Contains("{channel}"))
            str = str + " (ch " + channelNumber.ToString() + ")";
        }
        else if (xmlDocument.SelectSingleNode("/tuning/type").InnerText == "Analog")
        {
          string innerText3 = xmlDocument.SelectSingleNode("/tuning/locator/channel").InnerText;
          string innerText4 = xmlDocument.SelectSingleNode("/tuning/locator/source").InnerText;
          if (innerText4 == "Fixed-Channel")
            str = innerText4 + ":" + xmlDocument.SelectSingleNode("/tuning/locator/fixed").InnerText;
          else
            str = innerText4 + ":" + innerText3;
        }
        else if (xmlDocument.SelectSingleNode("/tuning/type").InnerText == "Extend")
        {
          string innerText5 = xmlDocument.SelectSingleNode("/tuning/locator/url").InnerText;
          string innerText3 = xmlDocument.SelectSingleNode("/tuning/locator/channel_id").InnerText;
          str = innerText5 + " Channel:" + innerText3;
        }
        else if (xmlDocument.SelectSingleNode("/tuning/type").InnerText == "FM")
        {
          // Frequency is stored in Hz, so 98500000 shows as "Freq:98.50MHz". The number formatting
          // follows the current culture.
          double num = (double) int.Parse(xmlDocument.SelectSingleNode("/tuning/locator/frequency").InnerText) / 1000000.0;
          str = "Freq:" + num.ToString("N2") + "MHz";
        }
        else if (xmlDocument.SelectSingleNode("/tuning/type").InnerText == "IPTV")
        {
          if (xmlDocument.SelectSingleNode("/tuning/locator/source") != null)
          {
            str = xmlDocument.SelectSingleNode("/tuning/locator/source").InnerText;
          }
          else
          {
            string innerText5 = xmlDocument.SelectSingleNode("/tuning/locator/address").InnerText;
            string innerText4 = xmlDocument.SelectSingleNode("/tuning/locator/port").InnerText;
            str = "udp://" + innerText5 + ":" + innerText4;
          }
        }
        else if (xmlDocument.SelectSingleNode("/tuning/type").InnerText.StartsWith("SAT>IP") && xmlDocument.SelectSingleNode("/tuning/url") != null)
        {
          string innerText5 = xmlDocument.SelectSingleNode("/tuning/url").InnerText;
          // Keeps everything after the first "&freq" and its leading '&', with the remaining '&'
          // separators turned into spaces. If "&freq" is absent, IndexOf returns -1 and the whole
          // URL is used.
          str = innerText5.Substring(innerText5.IndexOf("&freq") + 1).Replace("&", " ");
        }
        // Encrypted can trigger ExtractTuningCache, which throws on malformed XML. The catch below
        // then drops this suffix and the service type suffix.
        if (Encrypted)
          str += " (Encrypted)";
        if (includeServiceType)
        {
          string str2 = "";
          // Maps known service type codes to a codec label. Unknown codes still add a trailing
          // space with no label.
          if (serviceType == 25 || serviceType == 22)
          {
            str2 = "(H.264)";
          }
          else if (serviceType == 31 || serviceType == 36)
          {
            str2 = "(HEVC)";
          }
          else if (serviceType == 10)
          {
            str2 = "(Digital Radio AAC)";
          }
          else if (serviceType == 1)
          {
            str2 = "(MPEG-2)";
          }
          str += " " + str2;
        }
      }
      catch (System.Exception)
      {
      }
      return str;
    }

    /// <summary>
    /// Describes the video and audio inputs and any IR blaster command, for example " (HDMI, SPDIF)
    /// (blast.exe  -c 5)". Returns "" when no input element exists.
    /// </summary>
    private string GetHDPVRExtras()
    {
      ChannelMapping channelMapping = this;
      string str = "";
      System.Xml.XmlDocument xmlDocument = new System.Xml.XmlDocument();
      xmlDocument.LoadXml(channelMapping.tuning);
      if (xmlDocument.SelectSingleNode("/tuning/locator/input") == null)
        return "";
      string innerText = xmlDocument.SelectSingleNode("/tuning/locator/input").InnerText;
      if (innerText == "0")
        str += " (Component";
      else if (innerText == "1")
        str += " (SVideo";
      else if (innerText == "2")
        str += " (Composite";
      else if (innerText == "3")
        str += " (HDMI";
      System.Xml.XmlNode selectSingleNode1 = xmlDocument.SelectSingleNode("/tuning/locator/audio_input");
      if (selectSingleNode1 != null)
      {
        if (selectSingleNode1.InnerText == "0")
          str += ", RCA";
        else if (selectSingleNode1.InnerText == "1")
          str += ", Rear-RCA";
        else if (selectSingleNode1.InnerText == "2" || selectSingleNode1.InnerText.Contains("SPDIF"))
          str += ", SPDIF";
        else if (selectSingleNode1.InnerText == "3" || selectSingleNode1.InnerText.Contains("HDMI"))
          str += ", HDMI";
      }
      // The closing bracket is appended even when the input code is unknown and no "(" was opened.
      str += ")";
      System.Xml.XmlNode selectSingleNode2 = xmlDocument.SelectSingleNode("/tuning/locator/blaster_executable");
      if (selectSingleNode2 != null && selectSingleNode2.InnerText.Length > 0)
      {
        str = str + "  (" + System.IO.Path.GetFileName(selectSingleNode2.InnerText);
        System.Xml.XmlNode selectSingleNode3 = xmlDocument.SelectSingleNode("/tuning/locator/blaster_args");
        if (selectSingleNode3 != null)
        {
          // When blaster_args is present, a channel element is also required; otherwise this
          // throws, and ReadableSummary's catch gives an empty summary.
          string innerText1 = xmlDocument.SelectSingleNode("/tuning/locator/channel").InnerText;
          if (selectSingleNode3.InnerText == "")
          {
            str = str + " " + innerText1;
          }
          else
          {
            str = str + "  " + selectSingleNode3.InnerText;
            str = str.Replace("{channel}", innerText1);
          }
        }
        str += ")";
      }
      return str;
    }

    /// <summary>
    /// Fills every cached field from the tuning XML in one pass. Absent IDs become 0, not -1, so
    /// later getters do not parse again.
    /// </summary>
    private void ExtractTuningCache()
    {
      this.onid = 0;
      this.tsid = 0;
      this.sid = 0;
      this.locator = "";
      // A null tuning leaves the IDs at 0 and the locator empty. The Locator getter then parses
      // again on every call.
      if (this.tuning == null)
        return;
      System.Xml.XmlDocument xmlDocument = new System.Xml.XmlDocument();
      try
      {
        xmlDocument.LoadXml(this.tuning);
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
      // For ATSC and QAM, TSID is always reported as 0, even when the XML has a tsid element.
      if (xmlDocument.SelectSingleNode("/tuning/type") == null || xmlDocument.SelectSingleNode("/tuning/type").InnerText != "ATSC" && xmlDocument.SelectSingleNode("/tuning/type").InnerText != "QAM")
        return;
      this.tsid = 0;
    }

    public int SID
    {
      get
      {
        // Encrypted and Provider also use sid as their "not loaded" flag, because all fields are
        // filled together.
        if (this.sid == -1)
          this.ExtractTuningCache();
        return this.sid;
      }
    }

    public bool Encrypted
    {
      get
      {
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
        // A tuning without a locator element keeps this empty, so the XML is parsed again on each
        // call.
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
