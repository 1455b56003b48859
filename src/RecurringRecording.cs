/*
 * Represents a recurring recording rule whose settings live in an XML <Rules> string, stored with
 * a name, priority and enabled flag in the RECURRING_RECORDING table. Rule properties read a
 * lazily parsed XmlDocument. Setters either edit an existing element and serialize the document
 * back into the string, or regenerate the whole XML when an element has to be added or dropped.
 * The day getters, the DayMask getter and the Timeslot getter search the raw string instead of the
 * document, so every change must keep the string and the document in step. IsValid applies the
 * rules to a candidate ScheduledRecording, while Save, Delete and the static Load methods move
 * rows between these objects and the database.
 */
#region
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Xml;
using Microsoft.Win32;
using Newtonsoft.Json;
#endregion

namespace NUtility
{
  public class RecurringRecording
  {
    #region private members

    /// <summary>
    /// New objects start enabled. Load overwrites this from the enabled column, and Save stores it
    /// as 'Y' or 'N'.
    /// </summary>
    bool enabled = true;
    /// <summary>
    /// Zero marks a recording that is not yet in the database: Save inserts when it is 0 and
    /// updates otherwise. Load(0) means all rows, not a row with oid 0.
    /// </summary>
    int oid = 0;
    int priority = 0;
    string name;
    /// <summary>
    /// The XML rules text that Save persists and that the day, DayMask and Timeslot getters search
    /// directly; every change made through doc has to be written back here.
    /// </summary>
    string matchRules;
    /// <summary>
    /// startTime and endTime cache the parsed XML values; the StartTime and EndTime setters write
    /// the XML and clear the cache, so the getters read the new value.
    /// </summary>
    DateTime startTime = DateTime.MinValue;
    DateTime endTime = DateTime.MinValue;
    /// <summary>
    /// Parsed view of matchRules, built on first use by MatchRulesDoc and replaced whenever the XML
    /// is regenerated.
    /// </summary>
    XmlDocument doc = null;

    #endregion

    /// <summary>
    /// Leaves matchRules null, so MatchRules must be assigned before any rule property is read.
    /// </summary>
    public RecurringRecording()
    {
    }

    public int OID
    {
      get
      {
        return oid;
      }
      set
      {
        oid = value;
      }
    }

    /// <summary>
    /// Property which returns optional name associated with recorded
    /// </summary>
    public string Name
    {
      get
      {
        return name;
      }
      set
      {
        name = value;
      }
    }

    /// <summary>
    /// Property which returns the matching rules for a recurring recording (xml data)
    /// </summary>
    public string MatchRules
    {
      get
      {
        return matchRules;
      }
      set
      {
        matchRules = value;
      }
    }

    /// <summary>
    /// Property which returns the priority for this recurring recording
    /// </summary>
    public int Priority
    {
      get
      {
        return priority;
      }
      set
      {
        priority = value;
      }
    }

    /// <summary>
    /// Property to check if the reccuring recording is enabled or not
    /// </summary>
    public bool Enabled
    {
      get
      {
        return enabled;
      }
      set
      {
        enabled = value;
      }
    }

    /// <summary>
    /// Property to return what Epg Title a recording is tied to.
    /// </summary>
    public string EPGTitle
    {
      get
      {
        // Manual recordings have no EPGTitle element, so they fall back to the recording's own
        // name.
        if (MatchRulesDoc.SelectSingleNode("/Rules/EPGTitle") != null)
          return MatchRulesDoc.SelectSingleNode("/Rules/EPGTitle").InnerText;
        return name;
      }
    }

    /// <summary>
    /// Property to check whether a repeating show is recorded once only
    /// </summary>
    public bool OnlyNewEpisodes
    {
      get
      {
        // Only the exact text "true" counts; a missing element, "True" or "false" all read as
        // false.
        if (MatchRulesDoc.SelectSingleNode("/Rules/OnlyNewEpisodes") != null)
          if (MatchRulesDoc.SelectSingleNode("/Rules/OnlyNewEpisodes").InnerText == "true")
            return true;
        return false;
      }
      set
      {
        if (MatchRulesDoc.SelectSingleNode("/Rules/OnlyNewEpisodes") != null)
        {
          if (value)
            MatchRulesDoc.SelectSingleNode("/Rules/OnlyNewEpisodes").InnerText = "true";
          else
            MatchRulesDoc.SelectSingleNode("/Rules/OnlyNewEpisodes").InnerText = "false";

          // Serializing the edited document refreshes matchRules, which is the string Save writes
          // to the database.
          StringWriter sw = new StringWriter();
          XmlTextWriter wr = new XmlTextWriter(sw);
          doc.WriteTo(wr);
          matchRules = sw.ToString();
        }
        else
        {
          // With no element present, false needs nothing written, because the getter already reads
          // a missing element as false. True regenerates the XML with the element appended.
          if (value == true)
            RebuildXml("<OnlyNewEpisodes>true</OnlyNewEpisodes>", null,true);
        }        
      }
    }

    /// <summary>
    /// Property to return the Name of the Channel a recording is limited to.
    /// </summary>
    public string ChannelName
    {
      get
      {
        // Requires a ChannelName element; SelectSingleNode returns null when it is absent, and
        // reading InnerText then throws.
        return MatchRulesDoc.SelectSingleNode("/Rules/ChannelName").InnerText;
      }
    }

    /// <summary>
    /// Property to get/set the id of the directory a recording is stored in.
    /// </summary>
    public string RecordingDirectoryID
    {
      get
      {
        if (MatchRulesDoc.SelectSingleNode("/Rules/RecordingDirectoryID") != null)
          return MatchRulesDoc.SelectSingleNode("/Rules/RecordingDirectoryID").InnerText;
        return null;
      }
      set
      {
        if (MatchRulesDoc.SelectSingleNode("/Rules/RecordingDirectoryID") != null)
        {
          // A null value is stored as empty text, so the getter afterwards returns "" rather than
          // null.
          if (value == null)
            MatchRulesDoc.SelectSingleNode("/Rules/RecordingDirectoryID").InnerText = "";
          else
            MatchRulesDoc.SelectSingleNode("/Rules/RecordingDirectoryID").InnerText = value;
          StringWriter sw = new StringWriter();
          XmlTextWriter wr = new XmlTextWriter(sw);
          this.doc.WriteTo(wr);
          this.matchRules = sw.ToString();
        }
        else
        {
          // The value is concatenated without escaping. A null value produces an empty element,
          // <RecordingDirectoryID></RecordingDirectoryID>, which the getter then reads as "".
          string extra = "<RecordingDirectoryID>" + value + "</RecordingDirectoryID>\r\n";
          RebuildXml(extra, null,true);
        }
      }
    }

    /// <summary>
    /// Property to return whether the audio is muted for this recording. 
    /// </summary>
    public bool Muted
    {
      get
      {
        if (MatchRulesDoc.SelectSingleNode("/Rules/Muted") != null)
          if (MatchRulesDoc.SelectSingleNode("/Rules/Muted").InnerText == "true")
            return true;
        return false;
      }
      set
      {
        if (this.MatchRulesDoc.SelectSingleNode("/Rules/Muted") != null)
        {
          // bool.ToString gives "True" or "False"; lowering it matches the exact "true" the getter
          // compares against.
          this.MatchRulesDoc.SelectSingleNode("/Rules/Muted").InnerText = value.ToString().ToLower();
          StringWriter sw = new StringWriter();
          XmlTextWriter wr = new XmlTextWriter(sw);
          this.doc.WriteTo(wr);
          this.matchRules = sw.ToString();
        }
        else
        {
          string extra = "<Muted>" + value.ToString().ToLower() + "</Muted>\r\n";
          RebuildXml(extra, null,true);
        }
      }
    }

    /// <summary>
    /// Property to set/get channel a recurring recording skeds on.
    /// </summary>
    public Channel Channel
    {
      get
      {
        int oid;
        // ChannelOID must exist and hold an integer, otherwise this throws. A value of 0 means no
        // channel restriction and yields null without a lookup.
        oid = Int32.Parse(this.MatchRulesDoc.SelectSingleNode("/Rules/ChannelOID").InnerText);
        if (oid == 0)
          return null;
        return Channel.LoadByOID(oid);
      }
      set
      {
        // Does nothing when ChannelOID is missing; when it is present, ChannelName must exist too.
        // Null writes OID 0 with the label "All Channels", which the getter maps back to null.
        if (this.MatchRulesDoc.SelectSingleNode("/Rules/ChannelOID") != null)
        {
          if (value == null)
          {
            this.MatchRulesDoc.SelectSingleNode("/Rules/ChannelOID").InnerText = "0";
            this.MatchRulesDoc.SelectSingleNode("/Rules/ChannelName").InnerText = "All Channels";
          }
          else
          {
            this.MatchRulesDoc.SelectSingleNode("/Rules/ChannelOID").InnerText = value.OID.ToString();
            this.MatchRulesDoc.SelectSingleNode("/Rules/ChannelName").InnerText = value.Name.ToString();
          }

          StringWriter sw = new StringWriter();
          XmlTextWriter wr = new XmlTextWriter(sw);
          this.doc.WriteTo(wr);
          this.matchRules = sw.ToString();
        }
      }
    }

    /// <summary>
    /// Property to return the oid of the channel a recording is limited to.
    /// </summary>
    public int ChannelOID
    {
      get
      {
        // Throws when the element is missing or non-numeric.
        return Int32.Parse(this.MatchRulesDoc.SelectSingleNode("/Rules/ChannelOID").InnerText);
      }
    }

    /// <summary>
    /// Property to check if recording should be scheduled on sunday
    /// </summary>
    public bool Sunday
    {
      get
      {
        // Searches the whole rules string, not only the Days element, with a case-sensitive,
        // culture-sensitive IndexOf; the other six day getters work the same way.
        return this.matchRules.IndexOf("SUNDAY") != -1;
      }
    }

    /// <summary>
    /// Property to check if recording should be scheduled on monday
    /// </summary>
    public bool Monday
    {
      get
      {
        return matchRules.IndexOf("MONDAY") != -1;
      }
    }

    /// <summary>
    /// Property to check if recording should be scheduled on tuesday
    /// </summary>
    public bool Tuesday
    {
      get
      {
        return this.matchRules.IndexOf("TUESDAY") != -1;
      }
    }

    /// <summary>
    /// Property to check if recording should be scheduled on wednesday
    /// </summary>
    public bool Wednesday
    {
      get
      {
        return this.matchRules.IndexOf("WEDNESDAY") != -1;
      }
    }

    /// <summary>
    /// Property to check if recording should be scheduled on thursday
    /// </summary>
    public bool Thursday
    {
      get
      {
        return this.matchRules.IndexOf("THURSDAY") != -1;
      }
    }

    /// <summary>
    /// Property to check if recording should be scheduled on friday
    /// </summary>
    public bool Friday
    {
      get
      {
        return this.matchRules.IndexOf("FRIDAY") != -1;
      }
    }

    /// <summary>
    /// Property to check if recording should be scheduled on saturday
    /// </summary>
    public bool Saturday
    {
      get
      {
        return this.matchRules.IndexOf("SATURDAY") != -1;
      }
    }

    /// <summary>
    /// Regenerates the whole &lt;Rules&gt; document from the current one and replaces both
    /// matchRules and doc. Only the elements listed here survive, in this fixed order, followed by
    /// up to two extra lines inserted verbatim and then AdvancedRules. ChannelOID, ChannelName,
    /// StartTime, EndTime, PrePadding, PostPadding, Quality and Keep must exist, because their
    /// InnerText is read unconditionally. The startTime and endTime caches stay valid because both
    /// elements are copied unchanged.
    /// </summary>
    void RebuildXml(string extraLine1, string extraLine2, bool includeTimeLineIfPresent)
    {
      string xml = "";
      xml += "<Rules>\r\n";

      // Text elements are escaped again because InnerText returns the unescaped value; numeric and
      // timestamp values are copied as read.
      if (this.MatchRulesDoc.SelectSingleNode("/Rules/EPGTitle") != null)
        xml += "  <EPGTitle>" + System.Security.SecurityElement.Escape(this.MatchRulesDoc.SelectSingleNode("/Rules/EPGTitle").InnerText) + "</EPGTitle>\r\n";
      xml += "  <ChannelOID>" + this.MatchRulesDoc.SelectSingleNode("/Rules/ChannelOID").InnerText + "</ChannelOID>\r\n";
      xml += "  <ChannelName>" + System.Security.SecurityElement.Escape(this.MatchRulesDoc.SelectSingleNode("/Rules/ChannelName").InnerText) + "</ChannelName>\r\n";
      xml += "  <StartTime>" + this.MatchRulesDoc.SelectSingleNode("/Rules/StartTime").InnerText + "</StartTime>\r\n";
      xml += "  <EndTime>" + this.MatchRulesDoc.SelectSingleNode("/Rules/EndTime").InnerText + "</EndTime>\r\n";
      xml += "  <PrePadding>" + this.MatchRulesDoc.SelectSingleNode("/Rules/PrePadding").InnerText + "</PrePadding>\r\n";
      xml += "  <PostPadding>" + this.MatchRulesDoc.SelectSingleNode("/Rules/PostPadding").InnerText + "</PostPadding>\r\n";
      xml += "  <Quality>" + this.MatchRulesDoc.SelectSingleNode("/Rules/Quality").InnerText + "</Quality>\r\n";
      xml += "  <Keep>" + this.MatchRulesDoc.SelectSingleNode("/Rules/Keep").InnerText + "</Keep>\r\n";
      if (this.MatchRulesDoc.SelectSingleNode("/Rules/Days") != null)
        xml += "  <Days>" + this.MatchRulesDoc.SelectSingleNode("/Rules/Days").InnerText + "</Days>\r\n";
      if (this.MatchRulesDoc.SelectSingleNode("/Rules/RecordingDirectoryID") != null)
        xml += "  <RecordingDirectoryID>" + this.MatchRulesDoc.SelectSingleNode("/Rules/RecordingDirectoryID").InnerText + "</RecordingDirectoryID>\r\n";
      if (this.MatchRulesDoc.SelectSingleNode("/Rules/OnlyNewEpisodes") != null)
        xml += "  <OnlyNewEpisodes>" + this.MatchRulesDoc.SelectSingleNode("/Rules/OnlyNewEpisodes").InnerText + "</OnlyNewEpisodes>\r\n";

      // Passing false drops any existing timeslot pair. This lets the Timeslot setter remove the
      // pair, or write a new one, without duplicating the elements.
      if (includeTimeLineIfPresent && MatchRulesDoc.SelectSingleNode("/Rules/TimeslotStart") != null)
      {
        xml += "  <TimeslotStart>" + this.MatchRulesDoc.SelectSingleNode("/Rules/TimeslotStart").InnerText + "</TimeslotStart>\r\n";
        xml += "  <TimeslotEnd>" + this.MatchRulesDoc.SelectSingleNode("/Rules/TimeslotEnd").InnerText + "</TimeslotEnd>\r\n";
      }
      if (this.MatchRulesDoc.SelectSingleNode("/Rules/Muted") != null)
        xml += "  <Muted>" + this.MatchRulesDoc.SelectSingleNode("/Rules/Muted").InnerText + "</Muted>\r\n";

      // Extra lines go after Muted and before AdvancedRules, so a newly added element lands near
      // the end of the document.
      if (extraLine1 != null)
        xml += "  " + extraLine1 + "\r\n";
      if (extraLine2 != null)
        xml += "  " + extraLine2 + "\r\n";
      if (this.MatchRulesDoc.SelectSingleNode("/Rules/AdvancedRules") != null)
        xml += "  <AdvancedRules>" + System.Security.SecurityElement.Escape(this.MatchRulesDoc.SelectSingleNode("/Rules/AdvancedRules").InnerText) + "</AdvancedRules>\r\n";
      
      xml += "</Rules>\r\n";
      this.matchRules = xml;
      // doc is replaced with a fresh parse so the next MatchRulesDoc access does not return nodes
      // from the old text.
      this.doc = new XmlDocument();
      this.doc.LoadXml(xml);
    }

    /// <summary>
    /// Gets/sets the property which indicates wheter eits a timeslot recording or not.
    /// </summary>
    public bool Timeslot
    {
      get
      {
        // Looks for the element name anywhere in the raw string rather than querying doc.
        return this.matchRules.IndexOf("TimeslotStart") != -1;
      }

      set
      {
        if (value)
        {
          // Turning the timeslot on when one already exists leaves it untouched.
          if (this.MatchRulesDoc.SelectSingleNode("/Rules/TimeslotStart") == null)
          {
            // The slot extends slotSize minutes either side of StartTime. With the default 90 and
            // a StartTime of 20:00 UTC, TimeslotStart is 18:30 and TimeslotEnd is 21:30, both in
            // round-trip "o" format; IsValid later compares only their times of day.
            int slotSize = SettingsHelper.GetInstance().GetSetting("/Settings/Recording/TimeSlotMinutes", 90);
            string extraLine1 = "<TimeslotStart>" + this.StartTime.AddMinutes((0 - slotSize)).ToString("o") + "</TimeslotStart>\r\n";
            string extraLine2 = "<TimeslotEnd>" + this.StartTime.AddMinutes(slotSize).ToString("o") + "</TimeslotEnd>\r\n";
            RebuildXml(extraLine1, extraLine2,false);
          }
        }
        else
        {
          // Rebuilding without timeslot lines and without extras removes the timeslot.
          RebuildXml(null, null,false);
        }
      }
    }

    /// <summary>
    /// Property to return a description of the recording period and episodes for the UI
    /// </summary>
    public string PeriodDescription
    {
      get
      {
        string description = "";
        description = StartTime.ToLocalTime().ToShortTimeString() + " - " + EndTime.ToLocalTime().ToShortTimeString();
        // && binds tighter than ||, so this is true when all seven day names appear, or when
        // DayMask is ANY. The DayMask getter returns ANY when no day name is found, so a rule
        // without Days gets " (Daily)".
        if (this.Monday && this.Tuesday && this.Wednesday && this.Thursday && this.Friday && this.Saturday && Sunday || this.DayMask == DayMask.ANY)
          description += " (Daily)";
        else if (this.Monday && this.Tuesday && this.Wednesday && this.Thursday && this.Friday)
          description += " (Week Days)";
        else if (this.Saturday && this.Sunday)
          description += " (Weekends)";
        else if (this.DayMask != DayMask.NONE)
        {
          // Lists each selected day and drops the trailing comma; for example, Days
          // MONDAY,WEDNESDAY gives " (Weekly - Monday,Wednesday)".
          string days = "Weekly - ";
          if ((this.DayMask & DayMask.SUNDAY) != DayMask.NONE)
            days += "Sunday,";
          if ((this.DayMask & DayMask.MONDAY) != DayMask.NONE)
            days += "Monday,";
          if ((this.DayMask & DayMask.TUESDAY) != DayMask.NONE)
            days += "Tuesday,";
          if ((this.DayMask & DayMask.WEDNESDAY) != DayMask.NONE)
            days += "Wednesday,";
          if ((this.DayMask & DayMask.THURSDAY) != DayMask.NONE)
            days += "Thursday,";
          if ((this.DayMask & DayMask.FRIDAY) != DayMask.NONE)
            days += "Friday,";
          if ((this.DayMask & DayMask.SATURDAY) != DayMask.NONE)
            days += "Saturday,";
          if (days.EndsWith(","))
            days = days.Substring(0, days.Length - 1);
          description += " (" + days + ")";
        }

        // Non-empty AdvancedRules replace the whole text built so far, including the times. A rule
        // equal to title like '<name>' is shown as "All Episodes".
        if (AdvancedRules != null && AdvancedRules != "")
        {
          description = AdvancedRules;
          if (description == "title like '" + name + "'")
            description = "All Episodes";
        }

        // For EPG-based recordings without a timeslot, the text is rebuilt from the episode choice
        // plus any parenthesised suffix, with " (Daily)" left off. Traced: OnlyNewEpisodes true
        // with suffix " (Weekends)" gives "All New Episodes (Weekends)". Timeslot recordings keep
        // the times text.
        if (!IsManualRecording)
        {
          string desc = "";
          if (description.Contains("("))
          {
            desc = " " + description.Substring(description.IndexOf("("));
            if (desc == " (Daily)")
              desc = "";
          }
          if (MatchRulesDoc.SelectSingleNode("/Rules/TimeslotStart") == null && OnlyNewEpisodes == true)
            description = "All New Episodes" + desc;
          else if (MatchRulesDoc.SelectSingleNode("/Rules/TimeslotStart") == null)
            description = "All Episodes" + desc;
        }
        // The disabled marker is added last, so it prefixes every variant above.
        if (enabled==false)
          description = "[DISABLED] " + description;
        return description;
      }
    }

    /// <summary>
    /// Property to get/set which days of the week a recurring recording should record
    /// </summary>
    public DayMask DayMask
    {
      get
      {
        // Builds the mask by OR-ing one flag for each day name found in the raw string. Finding
        // none returns ANY, so a rule with no Days element reads as every day.
        int mask = 0;
        if (this.matchRules.IndexOf("SUNDAY") != -1)
          mask |= (int)DayMask.SUNDAY;
        if (this.matchRules.IndexOf("MONDAY") != -1)
          mask |= (int)DayMask.MONDAY;
        if (this.matchRules.IndexOf("TUESDAY") != -1)
          mask |= (int)DayMask.TUESDAY;
        if (this.matchRules.IndexOf("WEDNESDAY") != -1)
          mask |= (int)DayMask.WEDNESDAY;
        if (this.matchRules.IndexOf("THURSDAY") != -1)
          mask |= (int)DayMask.THURSDAY;
        if (this.matchRules.IndexOf("FRIDAY") != -1)
          mask |= (int)DayMask.FRIDAY;
        if (this.matchRules.IndexOf("SATURDAY") != -1)
          mask |= (int)DayMask.SATURDAY;
        if (mask == 0)
          return DayMask.ANY;
        return (DayMask)mask;
      }
      // Rebuilds the document rather than editing Days in place, because the Days element may not
      // exist yet. Unlike RebuildXml, it writes AdvancedRules and RecordingDirectoryID before Days.
      set
      {
        DayMask dayMask = value;
        // The old Days element is never copied, so the new mask fully replaces it. Any element not
        // listed below is dropped, as in RebuildXml.
        string xml = "";
        xml += "<Rules>\r\n";
        if (this.MatchRulesDoc.SelectSingleNode("/Rules/EPGTitle") != null)
          xml += "  <EPGTitle>" + System.Security.SecurityElement.Escape(this.MatchRulesDoc.SelectSingleNode("/Rules/EPGTitle").InnerText) + "</EPGTitle>\r\n";
        xml += "  <ChannelOID>" + this.MatchRulesDoc.SelectSingleNode("/Rules/ChannelOID").InnerText + "</ChannelOID>\r\n";
        xml += "  <ChannelName>" + System.Security.SecurityElement.Escape(this.MatchRulesDoc.SelectSingleNode("/Rules/ChannelName").InnerText) + "</ChannelName>\r\n";
        xml += "  <StartTime>" + this.MatchRulesDoc.SelectSingleNode("/Rules/StartTime").InnerText + "</StartTime>\r\n";
        xml += "  <EndTime>" + this.MatchRulesDoc.SelectSingleNode("/Rules/EndTime").InnerText + "</EndTime>\r\n";
        xml += "  <PrePadding>" + this.MatchRulesDoc.SelectSingleNode("/Rules/PrePadding").InnerText + "</PrePadding>\r\n";
        xml += "  <PostPadding>" + this.MatchRulesDoc.SelectSingleNode("/Rules/PostPadding").InnerText + "</PostPadding>\r\n";
        xml += "  <Quality>" + this.MatchRulesDoc.SelectSingleNode("/Rules/Quality").InnerText + "</Quality>\r\n";
        xml += "  <Keep>" + this.MatchRulesDoc.SelectSingleNode("/Rules/Keep").InnerText + "</Keep>\r\n";
        if (this.MatchRulesDoc.SelectSingleNode("/Rules/AdvancedRules") != null)
          xml += "  <AdvancedRules>" + System.Security.SecurityElement.Escape(this.MatchRulesDoc.SelectSingleNode("/Rules/AdvancedRules").InnerText) + "</AdvancedRules>\r\n";
        if (this.MatchRulesDoc.SelectSingleNode("/Rules/RecordingDirectoryID") != null)
          xml += "  <RecordingDirectoryID>" + System.Security.SecurityElement.Escape(this.MatchRulesDoc.SelectSingleNode("/Rules/RecordingDirectoryID").InnerText) + "</RecordingDirectoryID>\r\n";

        // ANY and NONE both write no Days element, which IsValid treats as every day and the
        // getter reads back as ANY. Other masks are written as upper-case names in Sunday-first
        // order; for example, MONDAY|FRIDAY becomes <Days>MONDAY,FRIDAY</Days>.
        if (dayMask != DayMask.ANY && dayMask != DayMask.NONE)
        {
          string days = "";
          if ((dayMask & DayMask.SUNDAY) != DayMask.NONE)
            days += "SUNDAY,";
          if ((dayMask & DayMask.MONDAY) != DayMask.NONE)
            days += "MONDAY,";
          if ((dayMask & DayMask.TUESDAY) != DayMask.NONE)
            days += "TUESDAY,";
          if ((dayMask & DayMask.WEDNESDAY) != DayMask.NONE)
            days += "WEDNESDAY,";
          if ((dayMask & DayMask.THURSDAY) != DayMask.NONE)
            days += "THURSDAY,";
          if ((dayMask & DayMask.FRIDAY) != DayMask.NONE)
            days += "FRIDAY,";
          if ((dayMask & DayMask.SATURDAY) != DayMask.NONE)
            days += "SATURDAY,";
          if (days.EndsWith(","))
            days = days.Substring(0, days.Length - 1);
          xml += "  <Days>" + days + "</Days>\r\n";
        }
        if (this.MatchRulesDoc.SelectSingleNode("/Rules/OnlyNewEpisodes") != null)
          xml += "  <OnlyNewEpisodes>" + this.MatchRulesDoc.SelectSingleNode("/Rules/OnlyNewEpisodes").InnerText + "</OnlyNewEpisodes>\r\n";
        if (this.MatchRulesDoc.SelectSingleNode("/Rules/TimeslotStart") != null)
        {
          xml += "  <TimeslotStart>" + this.MatchRulesDoc.SelectSingleNode("/Rules/TimeslotStart").InnerText + "</TimeslotStart>\r\n";
          xml += "  <TimeslotEnd>" + this.MatchRulesDoc.SelectSingleNode("/Rules/TimeslotEnd").InnerText + "</TimeslotEnd>\r\n";
        }
        if (this.MatchRulesDoc.SelectSingleNode("/Rules/Muted") != null)
          xml += "  <Muted>" + this.MatchRulesDoc.SelectSingleNode("/Rules/Muted").InnerText + "</Muted>\r\n";
        xml += "</Rules>\r\n";
        this.matchRules = xml;
        this.doc = new XmlDocument();
        this.doc.LoadXml(xml);
      }
    }
    
    /// <summary>
    /// Property to get/set the number of minutes to start recording before the sked start time ( in case of early starters)
    /// </summary>
    public int PrePadding
    {
      get
      {
        // Requires a numeric PrePadding element; a missing or non-numeric one throws.
        return Int32.Parse(this.MatchRulesDoc.SelectSingleNode("/Rules/PrePadding").InnerText);
      }
      set
      {
        // Only an existing element is updated; when PrePadding is missing the assignment is
        // silently dropped, as it is for Quality, PostPadding, Keep, StartTime and EndTime.
        if (this.MatchRulesDoc.SelectSingleNode("/Rules/PrePadding") != null)
        {
          this.MatchRulesDoc.SelectSingleNode("/Rules/PrePadding").InnerText = value.ToString();
          StringWriter sw = new StringWriter();
          XmlTextWriter wr = new XmlTextWriter(sw);
          this.doc.WriteTo(wr);
          this.matchRules = sw.ToString();
        }
      }
    }

    /// <summary>
    /// Property to get/set the recording quality to use when recording (quality of actual recording hardware and/or quality of transcoded video)
    /// </summary>
    public RecordingQuality Quality
    {
      get
      {
        // A missing or unparsable value falls back to QUALITY_DEFAULT. A parsed integer is cast
        // without checking that it names a defined member.
        try
        {
          if (this.MatchRulesDoc.SelectSingleNode("/Rules/Quality") != null)
            return (RecordingQuality)Int32.Parse(this.MatchRulesDoc.SelectSingleNode("/Rules/Quality").InnerText);
        }
        catch (Exception)
        {
        }
        return RecordingQuality.QUALITY_DEFAULT;
      }
      set
      {
        if (this.MatchRulesDoc.SelectSingleNode("/Rules/Quality") != null)
        {
          // Stored as the enum's integer value, the form the getter parses.
          this.MatchRulesDoc.SelectSingleNode("/Rules/Quality").InnerText = ((int)value).ToString();
          StringWriter sw = new StringWriter();
          XmlTextWriter wr = new XmlTextWriter(sw);
          this.doc.WriteTo(wr);
          this.matchRules = sw.ToString();
        }
      }
    }

    /// <summary>
    /// Property to get/set the number of minutes to stop recording after the sked end time ( in case of late finishers)
    /// </summary>
    public int PostPadding
    {
      get
      {
        return Int32.Parse(this.MatchRulesDoc.SelectSingleNode("/Rules/PostPadding").InnerText);
      }
      set
      {
        if (this.MatchRulesDoc.SelectSingleNode("/Rules/PostPadding") != null)
        {
          this.MatchRulesDoc.SelectSingleNode("/Rules/PostPadding").InnerText = value.ToString();
          StringWriter sw = new StringWriter();
          XmlTextWriter wr = new XmlTextWriter(sw);
          this.doc.WriteTo(wr);
          this.matchRules = sw.ToString();
        }
      }
    }

    /// <summary>
    /// advanced rules.
    /// </summary>
    public string AdvancedRules
    {
      get
      {
        if (this.MatchRulesDoc.SelectSingleNode("/Rules/AdvancedRules") != null)
          return this.MatchRulesDoc.SelectSingleNode("/Rules/AdvancedRules").InnerText;
        return null;
      }
      set
      {
        if (this.MatchRulesDoc.SelectSingleNode("/Rules/AdvancedRules") != null)
          this.MatchRulesDoc.SelectSingleNode("/Rules/AdvancedRules").InnerText = value;
        else
        {
          // Escaped here because RebuildXml inserts extra lines verbatim. In the other branch,
          // assigning InnerText leaves escaping to the XmlDocument when it is written out.
          string extra = "<AdvancedRules>" + System.Security.SecurityElement.Escape(value) + "</AdvancedRules>";
          RebuildXml(extra, null,true);
        }
        // Runs for both branches. After RebuildXml it serializes the freshly loaded document
        // again, so matchRules ends up in the serializer's form rather than the hand-built text.
        StringWriter sw = new StringWriter();
        XmlTextWriter wr = new XmlTextWriter(sw);
        this.doc.WriteTo(wr);
        this.matchRules = sw.ToString();
      }
    }

    /// <summary>
    /// Property to return which date and time we should start to apply the recurring recording
    /// </summary>
    public DateTime StartDate
    {
      get
      {
          // Unlike StartTime, this parses on every call, has no fallback, and throws when the
          // element is missing or malformed. SpecifyKind only relabels the parsed value as UTC; it
          // does not shift the clock time.
          DateTime dt = DateTime.Parse(this.MatchRulesDoc.SelectSingleNode("/Rules/StartTime").InnerText, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
          return DateTime.SpecifyKind(dt, DateTimeKind.Utc);
      }
    }

    /// <summary>
    /// Property to return which date and time we should stop to apply the recurring recording
    /// </summary>
    public DateTime EndDate
    {
      get
      {
        DateTime dt = DateTime.Parse(this.MatchRulesDoc.SelectSingleNode("/Rules/EndTime").InnerText, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
        return DateTime.SpecifyKind(dt, DateTimeKind.Utc);
      }
    }

    /// <summary>
    /// Property to get/set the number of episodes to keep when using advanced rules.
    /// </summary>
    public int Keep
    {
      get
      {
        // A missing Keep element reads as 0; a present but non-numeric one throws.
        int iKeep = 0;
        if (this.MatchRulesDoc.SelectSingleNode("/Rules/Keep") != null)
          iKeep = Int32.Parse(this.MatchRulesDoc.SelectSingleNode("/Rules/Keep").InnerText);
        return iKeep;
      }
      set
      {
        if (this.MatchRulesDoc.SelectSingleNode("/Rules/Keep") != null)
        {
          this.MatchRulesDoc.SelectSingleNode("/Rules/Keep").InnerText = value.ToString();
          StringWriter sw = new StringWriter();
          XmlTextWriter wr = new XmlTextWriter(sw);
          this.doc.WriteTo(wr);
          this.matchRules = sw.ToString();
        }
      }
    }

    /// <summary>
    /// Property to return the xml document contained in matchrules as XmlDocument
    /// </summary>
    public XmlDocument MatchRulesDoc
    {
      get
      {
        // Parsed once from matchRules. The MatchRules setter does not clear doc, so raw rules have
        // to be assigned before any rule property is first read. LoadXml throws if matchRules is
        // null or not well-formed XML.
        if (doc == null)
        {
          doc = new XmlDocument();
          doc.LoadXml(matchRules);
        }
        return doc;
      }
    }

    /// <summary>
    /// Method which returns if a schedule is valid according to our recurring recording rules
    /// </summary>
    /// <param name="scheduledRecording">schedule to check</param>
    /// <returns>boolean indicating if schedule is valid or not</returns>
    public bool IsValid(ScheduledRecording scheduledRecording)
    {
      Logger.Debug("   ...check IsValid()");
      // Repeats are rejected only when cached EPG details exist; a schedule without them passes
      // this check.
      if (OnlyNewEpisodes)
      {
        if (scheduledRecording.CachedEventDetails != null && scheduledRecording.CachedEventDetails != "")
        {
          EPGEvent eventDetails = EPGEvent.Parse(scheduledRecording.CachedEventDetails);
          if (eventDetails.FirstRun == false)
          {
            Logger.Debug("   ...this episode is a repeat");
            return false;
          }
        }
      }
      string days;
      // Without a Days element every weekday is accepted. The day comes from the schedule's start
      // in local time, so in a zone ahead of UTC a 23:30 UTC start counts as the next day.
      if (this.MatchRulesDoc.SelectSingleNode("/Rules/Days") != null)
      {
        days = this.MatchRulesDoc.SelectSingleNode("/Rules/Days").InnerText;
        Logger.Debug("   ...this episode is on " + scheduledRecording.StartTime.ToLocalTime().DayOfWeek.ToString());
        Logger.Debug("   ...valid days are: " + days);
        DateTime starttime;
        starttime = scheduledRecording.StartTime.ToLocalTime();
        if (starttime.DayOfWeek == DayOfWeek.Sunday)
        {
          if (days.IndexOf("SUNDAY") == -1)
            return false;
        }
        if (starttime.DayOfWeek == DayOfWeek.Monday)
        {
          if (days.IndexOf("MONDAY") == -1)
            return false;
        }
        if (starttime.DayOfWeek == DayOfWeek.Tuesday)
        {
          if (days.IndexOf("TUESDAY") == -1)
            return false;
        }
        if (starttime.DayOfWeek == DayOfWeek.Wednesday)
        {
          if (days.IndexOf("WEDNESDAY") == -1)
            return false;
        }
        if (starttime.DayOfWeek == DayOfWeek.Thursday)
        {
          if (days.IndexOf("THURSDAY") == -1)
            return false;
        }
        if (starttime.DayOfWeek == DayOfWeek.Friday)
        {
          if (days.IndexOf("FRIDAY") == -1)
            return false;
        }
        if (starttime.DayOfWeek == DayOfWeek.Saturday)
        {
          if (days.IndexOf("SATURDAY") == -1)
            return false;
        }
      }
      if (this.MatchRulesDoc.SelectSingleNode("/Rules/StartTime") != null)
      {
        // Date truncates the UTC-labelled rule start to midnight, so any schedule from that day
        // onward passes, whatever its time of day. EndTime is not checked here.
        DateTime startdate = DateTime.SpecifyKind(DateTime.Parse(this.MatchRulesDoc.SelectSingleNode("/Rules/StartTime").InnerText, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind), DateTimeKind.Utc).Date;
        if (scheduledRecording.StartTime.ToUniversalTime() < startdate)
        {
          Logger.Debug("      ..before start date");
          return false;
        }
      }
      // Only times of day are compared: the timeslot values are taken as UTC and the schedule's
      // StartTime is used as given. Both bounds are inclusive.
      if (this.MatchRulesDoc.SelectSingleNode("/Rules/TimeslotStart") != null && this.MatchRulesDoc.SelectSingleNode("/Rules/TimeslotEnd") != null)
      {
        DateTime timeslotStart = DateTime.SpecifyKind(DateTime.Parse(this.MatchRulesDoc.SelectSingleNode("/Rules/TimeslotStart").InnerText, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind), DateTimeKind.Utc);
        DateTime timeslotEnd = DateTime.SpecifyKind(DateTime.Parse(this.MatchRulesDoc.SelectSingleNode("/Rules/TimeslotEnd").InnerText, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind), DateTimeKind.Utc);
        // An end earlier than the start means the slot crosses midnight. With 23:00 to 01:00, a
        // 00:30 start is accepted, while 12:00 is rejected because it lies after the end and
        // before the start.
        if (timeslotEnd.TimeOfDay < timeslotStart.TimeOfDay)
        {
          if (scheduledRecording.StartTime.TimeOfDay < timeslotStart.TimeOfDay &&
              scheduledRecording.StartTime.TimeOfDay > timeslotEnd.TimeOfDay)
          {
            Logger.Debug("      ..Timeslot not ok(1)");
            return false;
          }
        }
        else
        {
          // Ordinary slot: with 18:30 to 21:30, a 20:00 start is accepted and a 22:00 start is
          // rejected.
          if (scheduledRecording.StartTime.TimeOfDay < timeslotStart.TimeOfDay ||
            scheduledRecording.StartTime.TimeOfDay > timeslotEnd.TimeOfDay)
          {
            Logger.Debug("      ..Timeslot not ok(2)");
            return false;
          }
        }
      }
      return true;
    }

    /// <summary>
    /// Property which indicates if this is a manual recording or not.
    /// </summary>
    public bool IsManualRecording
    {
      get
      {
        // Manual recordings are defined only by the absence of an EPGTitle element; its text is
        // not examined.
        if (this.MatchRulesDoc.SelectSingleNode("/Rules/EPGTitle") == null)
          return true;
        return false;
      }
    }

    /// <summary>
    /// Property to return which date and time we should start to apply the recurring recording
    /// </summary>
    public DateTime StartTime
    {
      get
      {
        // DateTime.MinValue marks an empty cache. A missing or unparsable element is swallowed and
        // leaves MinValue, so every later read tries the parse again.
        if (startTime == DateTime.MinValue)
        {
          try
          {
            DateTime dt = DateTime.Parse(this.MatchRulesDoc.SelectSingleNode("/Rules/StartTime").InnerText, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            dt = DateTime.SpecifyKind(dt, DateTimeKind.Utc);
            startTime = dt;
          }
          catch (Exception)
          {
          }
        }
        return startTime;
      }
      set
      {
        if (this.MatchRulesDoc.SelectSingleNode("/Rules/StartTime") != null)
        {
          // The round-trip "o" format keeps the DateTime kind and fractional seconds, which
          // RoundtripKind parsing in the getter restores.
          this.MatchRulesDoc.SelectSingleNode("/Rules/StartTime").InnerText = value.ToString("o");
          startTime = DateTime.MinValue;
          StringWriter sw = new StringWriter();
          XmlTextWriter wr = new XmlTextWriter(sw);
          this.doc.WriteTo(wr);
          this.matchRules = sw.ToString();
        }
      }
    }

    /// <summary>
    /// Property to return which date and time we should stop to apply the recurring recording
    /// </summary>
    public DateTime EndTime
    {
      get
      {
        if (endTime == DateTime.MinValue)
        {
          try
          {
            DateTime dt = DateTime.Parse(this.MatchRulesDoc.SelectSingleNode("/Rules/EndTime").InnerText, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            dt = DateTime.SpecifyKind(dt, DateTimeKind.Utc);
            endTime = dt;
          }
          catch (Exception)
          {
          }
        }
        return endTime;
      }
      set
      {
        if (this.MatchRulesDoc.SelectSingleNode("/Rules/EndTime") != null)
        {
          this.MatchRulesDoc.SelectSingleNode("/Rules/EndTime").InnerText = value.ToString("o");
          endTime = DateTime.MinValue;
          StringWriter sw = new StringWriter();
          XmlTextWriter wr = new XmlTextWriter(sw);
          this.doc.WriteTo(wr);
          this.matchRules = sw.ToString();
        }
      }
    }

    /// <summary>
    /// Delete this RecurringRecording
    /// </summary>
    public void Delete()
    {
      Logger.Debug("Deleting RecurringRecording oid:" + oid.ToString());

      DatabaseHelper dbHelper = DatabaseHelper.GetInstance();
      DbConnection conn = dbHelper.GetConnection();

      try
      {
        // Recently-deleted cleanup comes first because the unique IDs are read from this
        // recurrence's pending schedules, which the second block deletes. Failures here are logged
        // and do not stop the deletion below.
        RecentlyDeleted.RemovePendingForRecurring(this.OID);
        //Remove any recently deleted
        List<ScheduledRecording> schedules = ScheduledRecording.LoadAll();
        foreach (ScheduledRecording schedule in schedules)
        {
          if (schedule.Status == RecordingStatus.STATUS_PENDING &&
            schedule.RecurrenceOID == this.oid &&
            schedule.CachedEventDetails != null && schedule.CachedEventDetails != "")
          {
            EPGEvent epgEvent = EPGEvent.Parse(schedule.CachedEventDetails);
            if (epgEvent.UniqueID != null && epgEvent.UniqueID != "")
            {
              // Removes the RECENTLY_DELETED row for each pending episode with a non-empty unique
              // ID, one command per schedule, all on the shared connection.
              DbCommand cmd = dbHelper.CreateCommand(conn, "DELETE from RECENTLY_DELETED where unique_identifier = @unique_identifier");
              cmd.Parameters.Add(dbHelper.GetDatabaseParameter("@unique_identifier", System.Data.DbType.String));
              cmd.Parameters[0].Value = epgEvent.UniqueID;
              cmd.Parameters[0].DbType = System.Data.DbType.String;
              cmd.ExecuteNonQuery();
            }
          }
        }
      }
      catch (Exception ex)
      {
        Logger.Error("Unexpected error deleting RecurringRecording: " + ex.ToString());
      }

      try
      {
        //here we should delete any future schedules which came from this recurring recording.
        DbCommand cmd2 = dbHelper.CreateCommand(conn, "DELETE from SCHEDULED_RECORDING where (recurrence_oid = " + oid.ToString() + " or (recurrence_oid = 0 and quality = " + oid.ToString() + ")) and start_time > @start_time");
        cmd2.Parameters.Add(dbHelper.GetDatabaseParameter("@start_time", System.Data.DbType.DateTime));
        cmd2.Parameters[0].Value = DateTime.Now.ToUniversalTime();
        cmd2.Parameters[0].DbType = System.Data.DbType.DateTime;
        cmd2.ExecuteNonQuery();

        DbCommand cmd = dbHelper.CreateCommand(conn, "DELETE from RECURRING_RECORDING where oid = " + oid.ToString());
        cmd.ExecuteNonQuery();
      }
      catch (Exception ex)
      {
        Logger.Error("Unexpected error deleting RecurringRecording: " + ex.ToString());
      }

      // Reached whether or not either block failed, because both catch their exceptions.
      conn.Close();
    }


    /// <summary>
    /// Save recurring recording
    /// </summary>
    public void Save()
    {
      DatabaseHelper dbHelper = DatabaseHelper.GetInstance();
      DbConnection conn = dbHelper.GetConnection();

      try
      {
        // Stored as 'Y' or 'N' and concatenated into the SQL text; Load reads it back with an
        // exact "Y" comparison.
        char bEnabled = 'Y';
        if (enabled == false)
          bEnabled = 'N';

        if (oid == 0)
        {
          //insert
          DbCommand cmd = dbHelper.CreateCommand(conn, @"insert into RECURRING_RECORDING (name, match_rules, priority, enabled) values (@name, @match_rules, @priority, '" + bEnabled + @"')");
          cmd.Parameters.Add(dbHelper.GetDatabaseParameter("@name", System.Data.DbType.String));
          cmd.Parameters.Add(dbHelper.GetDatabaseParameter("@match_rules", System.Data.DbType.String));
          cmd.Parameters.Add(dbHelper.GetDatabaseParameter("@priority", System.Data.DbType.Int32));
          cmd.Parameters[0].Value = name;
          cmd.Parameters[0].DbType = System.Data.DbType.String;
          cmd.Parameters[1].Value = matchRules;
          cmd.Parameters[1].DbType = System.Data.DbType.String;
          cmd.Parameters[2].Value = priority;
          cmd.Parameters[2].DbType = System.Data.DbType.Int32;
          cmd.ExecuteNonQuery();
          // After the insert, the new identity becomes oid and the row's priority is overwritten
          // with it. A new recording that gets oid 42 is stored with priority 42, whatever
          // Priority held, while the object's priority field keeps its old value until it is
          // reloaded.
          oid = Convert.ToInt32(dbHelper.GetNewIdentity(conn));
          dbHelper.CreateCommand(conn, "update RECURRING_RECORDING set priority=" + oid.ToString() + " where oid=" + oid.ToString()).ExecuteNonQuery();
        }
        else
        {
          //update
          DbCommand cmd = dbHelper.CreateCommand(conn, @"update RECURRING_RECORDING set name=@name, match_rules=@match_rules, priority=@priority, enabled='" + bEnabled + @"' where oid=" + oid.ToString());
          cmd.Parameters.Add(dbHelper.GetDatabaseParameter("@name", System.Data.DbType.String));
          cmd.Parameters.Add(dbHelper.GetDatabaseParameter("@match_rules", System.Data.DbType.String));
          cmd.Parameters.Add(dbHelper.GetDatabaseParameter("@priority", System.Data.DbType.Int32));
          cmd.Parameters[0].Value = name;
          cmd.Parameters[0].DbType = System.Data.DbType.String;
          cmd.Parameters[1].Value = matchRules;
          cmd.Parameters[1].DbType = System.Data.DbType.String;
          cmd.Parameters[2].Value = priority;
          cmd.Parameters[2].DbType = System.Data.DbType.Int32;
          cmd.ExecuteNonQuery();
        }
        // Both paths close the connection. Errors are logged and swallowed, so callers get no
        // signal; an insert that fails before the identity is read leaves oid at 0, so the next
        // Save inserts again.
        conn.Close();
      }
      catch (Exception ex)
      {
        Logger.Error("Unexpected error saving RecurringRecording: " + ex.ToString());
        conn.Close();
      }
    }

    /// <summary>
    /// Returns all recording schedules stored in the database
    /// </summary>
    /// <returns>all recurring recordings in the database</returns>
    public static List<RecurringRecording> LoadAll()
    {
      // Returns rows in database order; LoadAll(true) sorts them by priority.
      return Load(0);
    }

    /// <summary>
    /// Returns all recording schedules stored in the database
    /// </summary>
    /// <returns>all recurring recordings in the database</returns>
    public static List<RecurringRecording> LoadAll(bool byPriority)
    {
      return Load(0, byPriority);
    }

    /// <summary>
    /// Method which retrieves a specific RecurringRecording from the database from its oid 
    /// </summary>
    /// <param name="recurrenceOID">oid of the recurring recording to retrieve</param>
    /// <returns>The matching RecurringRecording or null if none is found</returns>
    public static RecurringRecording LoadByOID(int recurrenceOID)
    {
      // Returns the first row or null. A row that fails to load is skipped, so it also gives null.
      List<RecurringRecording> recordings = Load(recurrenceOID);
      if (recordings.Count > 0)
        return recordings[0];
      return null;
    }


    /// <summary>
    /// Method which retrieves a require RecurringRecording or a list depending on if you pass the method a 0 as recurrence oid
    /// </summary>
    /// <param name="recurrenceOID">recurrence oid to load</param>
    /// <returns>specific recurring recording or all recurring recording in the database</returns>
    static List<RecurringRecording> Load(int recurrenceOID)
    {
      return Load(recurrenceOID, false);
    }


    /// <summary>
    /// Reads RECURRING_RECORDING rows into objects: 0 loads all rows, any other value filters by
    /// oid, and byPriority sorts by ascending priority. A row that fails to read is logged at debug
    /// level and skipped. A failed query returns whatever was read before the failure. The
    /// connection is handed back with FreeConnection rather than closed.
    /// </summary>
    static List<RecurringRecording> Load(int recurrenceOID, bool byPriority)
    {
      List<RecurringRecording> recordings = new List<RecurringRecording>();
      List<RecurringRecording> changed = new List<RecurringRecording>();

      //Open connection to the database
      DatabaseHelper dbHelper = DatabaseHelper.GetInstance();
      DbConnection conn = dbHelper.GetConnection();

      try
      {
        //Build query string to get recurring recordings from database
        string query = "select * from RECURRING_RECORDING";
        //If a specific recurrence oid is passed to the method, only a specific record should be returned
        if (recurrenceOID != 0)
          query += " where oid=" + recurrenceOID.ToString();
        if (byPriority)
          query += " order by priority";

        //Execute query to load recurring recordings
        DbDataReader reader = dbHelper.CreateCommand(conn, query).ExecuteReader();

        //Create RecurringRecording
        while (reader.Read())
        {
          // Holds the row's oid for the error message; it stays 0 if reading the oid itself
          // failed.
          int oid = 0;
          try
          {
            RecurringRecording rec = new RecurringRecording();
            rec.OID = reader.GetInt32(reader.GetOrdinal("oid"));
            oid = rec.OID;
            rec.Name = reader.GetString(reader.GetOrdinal("name"));
            rec.Priority = reader.GetInt32(reader.GetOrdinal("priority"));
            // Defaults to disabled; only the exact value "Y" enables the recording.
            rec.Enabled = false;
            if (reader.GetOrdinal("enabled") == -1)
              rec.Enabled = false;
            else if (reader.GetString(reader.GetOrdinal("enabled")) == "Y")
              rec.Enabled = true;
            string matchRules = reader.GetString(reader.GetOrdinal("match_rules"));
            // Assigned to the field while doc is still null, so the XML is parsed only when a rule
            // property is first read.
            rec.matchRules = matchRules;
            recordings.Add(rec);
          }
          catch (Exception ex)
          {
            Logger.Debug("Unexpected error loading recurring recording (" + oid.ToString() + "): " + ex.ToString());
          }
        }
        reader.Close();
      }
      catch (Exception ex)
      {
        Logger.Error("Unexpected error loading recurring recording list: " + ex.ToString());
      }
      DatabaseHelper.GetInstance().FreeConnection(conn);
      if (changed.Count > 0)
      {
        foreach (RecurringRecording recurring in changed)
        {
          recurring.Save();
        }
      }
      return recordings;
    }
  }
}
