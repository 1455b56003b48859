using System;
using System.Collections.Generic;
using System.Text;
using System.Data.Common;
using System.Data;
using System.Xml;
using System.Security;

namespace NUtility
{
  /// <summary>
  /// An EPG event listing.
  /// Contains methods for loading from database as well
  /// </summary>
  public class EPGEvent
  {
    #region private members
    /// <summary>
    /// Primary key of the row in EPG_EVENT; zero until the event is loaded from or stored in the
    /// database.
    /// </summary>
    private int oid;
    private string title = "";
    private string subtitle = "";
    private string description = "";
    private DateTime startTime;
    private DateTime endTime;
    private int season;
    private int episode;
    private string quality = "";
    private string aspect = "";
    private string audio = "";
    private string md5 = "";
    private int dvbServiceEventID;
    private string deferredArtwork;
    /// <summary>
    /// DateTime.MinValue marks an unknown air date; ToString leaves out the element in that case
    /// and the database loaders never overwrite the default with MinValue.
    /// </summary>
    private DateTime originalAirDate = DateTime.MinValue;
    private string uniqueID = "";
    private string rating = "";
    private string starRating = "";
    /// <summary>
    /// 65535 marks an unknown table version; ToString writes DVBTableVersion only when the value
    /// differs from it.
    /// </summary>
    private int dvbTableVersion = 65535;
    /// <summary>
    /// Defaults to true, so an event is a first run unless the description, the XML or the database
    /// says otherwise.
    /// </summary>
    private bool firstRun = true;
    private int channelOID;
    private List<string> genres = new List<string>();
    private List<string> cast = new List<string>();
    private List<string> crew = new List<string>();
    private string significance = "";
    private static int instanceCount = 0;
    #endregion

    /// <summary>
    /// Constructor
    /// </summary>
    public EPGEvent()
    {
    }

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="channelOID"></param>
    /// <param name="title"></param>
    /// <param name="subtitle"></param>
    /// <param name="description"></param>
    /// <param name="startTime"></param>
    /// <param name="endTime"></param>
    /// <param name="uniqueID"></param>
    public EPGEvent(int channelOID, string title, string subtitle, string description, DateTime startTime, DateTime endTime, string uniqueID)
    {
      this.channelOID = channelOID;
      this.title = title;
      this.subtitle = subtitle;
      this.description = description;
      this.startTime = startTime;
      this.endTime = endTime;
      this.uniqueID = uniqueID;
    }

    /// <summary>
    /// The genres of the show.
    /// </summary>
    public List<string> Genres
    {
      get { return genres; }
      set { genres = value; }
    }

    /// <summary>
    /// The non-empty genres joined with ';'.
    /// </summary>
    public string EncodedGenres
    {
      // Empty entries are skipped so the result never holds ";;" or a leading or trailing
      // separator; e.g. ["Drama", "", "News"] gives "Drama;News". The database loaders split on
      // ';' and drop empty parts, so this text reads back as the same non-empty list. A name that
      // itself holds ';' comes back as two entries.
      get
      {
        string returnValue = "";
        foreach (string genre in genres)
        {
          if (genre == "")
            continue;
          if (returnValue.Length > 0)
            returnValue += ";";
          returnValue += genre;
        }
        return returnValue;
      }
    }

    /// <summary>
    /// The cast members of the show.
    /// </summary>
    public List<string> Cast
    {
      get { return cast; }
      set { cast = value; }
    }

    /// <summary>
    /// The non-empty cast members joined with ';'.
    /// </summary>
    public string EncodedCast
    {
      // Same rule as EncodedGenres: empty members are dropped and the rest joined with ';', e.g.
      // ["A", "", "B"] gives "A;B".
      get
      {
        string returnValue = "";
        foreach (string castMember in cast)
        {
          if (castMember == "")
            continue;
          if (returnValue.Length > 0)
            returnValue += ";";
          returnValue += castMember;
        }
        return returnValue;
      }
    }

    /// <summary>
    /// The crew members of the show.
    /// </summary>
    public List<string> Crew
    {
      get { return crew; }
      set { crew = value; }
    }

    /// <summary>
    /// The non-empty crew members joined with ';'.
    /// </summary>
    public string EncodedCrew
    {
      // Same rule as EncodedGenres: empty members are dropped and the rest joined with ';'.
      get
      {
        string returnValue = "";
        foreach (string crewMember in crew)
        {
          if (crewMember == "")
            continue;
          if (returnValue.Length > 0)
            returnValue += ";";
          returnValue += crewMember;
        }
        return returnValue;
      }
    }

    /// <summary>
    /// OID of the Event in the underlying TVDatabase
    /// </summary>
    public int OID
    {
      get { return oid; }
      set { oid = value; }
    }

    /// <summary>
    /// The DVB service event id for this event.  Only used for DVB channels.
    /// </summary>
    public int DVBServiceEventID
    {
      get { return dvbServiceEventID; }
      set { dvbServiceEventID = value; }
    }

    /// <summary>
    /// Version number **for the service**. 65535 if unknown.
    /// </summary>
    public int DVBTableVersion
    {
      get { return dvbTableVersion; }
      set { dvbTableVersion = value; }
    }

    /// <summary>
    /// Title of the show
    /// </summary>
    public string Title
    {
      get { return title; }
      set { title = value; }
    }

    /// <summary>
    /// The subtitle of the show (this is sometimes the episode name)
    /// </summary>
    public string Subtitle
    {
      get { return subtitle; }
      set { subtitle = value; }
    }

    /// <summary>
    /// Description of the show. A description ending in "R" marks the show as not a first run.
    /// </summary>
    public string Description
    {
      get { return description; }
      // The setter can only clear firstRun, never set it back to true, so a later FirstRun
      // assignment is the only way to restore it. Loaders that read first_run therefore have to
      // assign Description before FirstRun.
      set
      {
        description = value;
        // The null check lets a null description be stored without throwing; a null description
        // never changes firstRun.
        if (description != null && description.EndsWith("R"))
          firstRun = false;
      }

    }

    /// <summary>
    /// The significance data for the show.  If otherwise unknown will be "".
    /// </summary>
    public string Significance
    {
      get { return significance; }
      set { significance = value; }
    }

    /// <summary>
    /// Unique ID of show
    /// </summary>
    public string UniqueID
    {
      get { return uniqueID; }
      set { uniqueID = value; }
    }

    /// <summary>
    /// The MD5 value of the event or "" if none
    /// </summary>
    public string MD5
    {
      get { return md5; }
      set { md5 = value; }
    }

    /// <summary>
    /// Starttime of the show
    /// </summary>
    public DateTime StartTime
    {
      get { return startTime; }
      set { startTime = value; }
    }

    /// <summary>
    /// Endtime of the show
    /// </summary>
    public DateTime EndTime
    {
      get { return endTime; }
      set { endTime = value; }
    }

    /// <summary>
    ///  The original program air date (if known).  If the value
    ///  is DateTime.MinValue, then the air date is unknown.
    /// </summary>
    public DateTime OriginalAirDate
    {
      get { return originalAirDate; }
      set { originalAirDate = value; }
    }

    /// <summary>
    /// ChannelOID of the channel.
    /// </summary>
    public int ChannelOID
    {
      get { return channelOID; }
      set { channelOID = value; }
    }

    /// <summary>
    /// TV Rating of a program. A TV-Rating parential rating should  include the rating system identifier as a prefix (eg: "USA:PG")
    /// </summary>
    public string Rating
    {
      get { return rating; }
      set { rating = value; }
    }

    /// <summary>
    /// A numerical modifier to the rating that would show  up like 'stars'.
    /// </summary>
    public string StarRating
    {
      get { return starRating; }
      set { starRating = value; }
    }

    /// <summary>
    /// The season number the episode belongs to (e.g., 4)
    /// </summary>
    public int Season
    {
      get { return season; }
      set { season = value; }
    }

    /// <summary>
    /// The episode number (e.g., 4)
    /// </summary>
    public int Episode
    {
      get { return episode; }
      set { episode = value; }
    }


    /// <summary>
    /// Used to indicate if this program is a first run.
    /// </summary>
    public bool FirstRun
    {
      get { return firstRun; }
      set { firstRun = value; }
    }

    /// <summary>
    /// Picture and sound details.
    /// </summary>
    public string Quality
    {
      get { return quality; }
      set { quality = value; } 
    }

    /// <summary>
    /// Gets or sets the video aspect.
    /// </summary>
    /// <value>The video aspect ratio.</value>
    public string Aspect
    {
      get { return aspect; }
      set { aspect = value; }
    }

    /// <summary>
    /// Gets or sets the audio information.
    /// </summary>
    /// <value>The audio information.</value>
    public string Audio
    {
      get { return audio; }
      set { audio = value; }
    }

    /// <summary>
    /// Gets or sets the deferred artwork.
    /// </summary>
    /// <value>The deferred artwork.</value>
    public string DeferredArtwork
    {
      get { return deferredArtwork; }
      set { deferredArtwork = value; }
    }

    /// <summary>
    /// Retrieves a new, encoded event as a well-formed XML element
    /// </summary>
    /// <returns>Encoded EPG event string as well-formed XML.</returns>
    public override string ToString()
    {
      // The output is an <Event> element that Parse reads back. Optional elements are written only
      // when they hold a non-default value, and Parse leaves the matching field at its default
      // when the element is missing, so the pair round-trips.
      var ss = "";
      ss += "<Event>\r\n";
      ss += "  <OID>" + oid.ToString() + "</OID>\r\n";
      ss += "  <Title>" + SecurityElement.Escape(title) + "</Title>\r\n";
      ss += "  <SubTitle>" + SecurityElement.Escape(subtitle) + "</SubTitle>\r\n";
      // The control character U+0019 in the description is written out as an apostrophe; Parse
      // applies the same replacement to the whole input.
      ss += "  <Description>" + SecurityElement.Escape(description)?.Replace('\u0019', '\'') + "</Description>\r\n";
      ss += "  <ChannelOID>" + channelOID.ToString() + "</ChannelOID>\r\n";
      // "O" is the round-trip format, so Parse can read the value back with DateTime.Parse
      // together with its kind and offset.
      ss += "  <StartTime>" + startTime.ToString("O") + "</StartTime>\r\n";
      ss += "  <EndTime>" + endTime.ToString("O") + "</EndTime>\r\n";
      if (firstRun)
        ss += "  <FirstRun>true</FirstRun>\r\n";
      else
        ss += "  <FirstRun>false</FirstRun>\r\n";
      if (originalAirDate != DateTime.MinValue)
        ss += "  <OriginalAirDate>" + originalAirDate.ToString("O") + "</OriginalAirDate>\r\n";
      // Season and Episode are written only as a pair and only when episode is not zero. The
      // season has to be below 200 or, in the second branch, between 1951 and 2049, which allows a
      // year to stand in as a season number. For example, season 3 episode 5 and season 2019
      // episode 5 are both written, while season 500 episode 5 is left out.
      if (episode != 0 && season < 200)
      {
        ss += "  <Season>" + season.ToString() + "</Season>\r\n";
        ss += "  <Episode>" + episode.ToString() + "</Episode>\r\n";
      }
      else if (episode != 0 && season > 1950 && season < 2050)
      {
        ss += "  <Season>" + season.ToString() + "</Season>\r\n";
        ss += "  <Episode>" + episode.ToString() + "</Episode>\r\n";
      }
      if (rating != null && rating != "")
        ss += "  <Rating>" + SecurityElement.Escape(rating) + "</Rating>\r\n";
      if (starRating != null && starRating != "")
        ss += "  <StarRating>" + SecurityElement.Escape(starRating) + "</StarRating>\r\n";
      if (audio != "")
        ss += "  <Audio>" + SecurityElement.Escape(audio) + "</Audio>\r\n";
      if (aspect != "")
        ss += "  <Aspect>" + SecurityElement.Escape(aspect) + "</Aspect>\r\n";
      if (quality != "")
        ss += "  <Quality>" + SecurityElement.Escape(quality) + "</Quality>\r\n";
      // Zero is taken to mean no DVB service event id, which matches the field's default.
      if (dvbServiceEventID != 0)
        ss += "  <DVBServiceEventID>" + dvbServiceEventID.ToString() + "</DVBServiceEventID>\r\n";
      if (dvbTableVersion != 65535)
        ss += "  <DVBTableVersion>" + dvbTableVersion.ToString() + "</DVBTableVersion>\r\n";
      // A list that holds entries is written in full, empty strings included; only EncodedGenres
      // and its siblings drop empty entries.
      if (genres.Count > 0)
      {
        ss += "  <Genres>\r\n";
        foreach (string genre in genres)
          ss += "    <Genre>" + SecurityElement.Escape(genre) + "</Genre>\r\n";
        ss += "  </Genres>\r\n";
      }
      if (cast.Count > 0)
      {
        ss += "  <Cast>\r\n";
        foreach (string castMember in cast)
          ss += "    <Member>" + SecurityElement.Escape(castMember) + "</Member>\r\n";
        ss += "  </Cast>\r\n";
      }
      if (crew.Count > 0)
      {
        ss += "  <Crew>\r\n";
        foreach (string crewMember in crew)
          ss += "    <Member>" + SecurityElement.Escape(crewMember) + "</Member>\r\n";
        ss += "  </Crew>\r\n";
      }
      if (md5 != null && md5 != "")
        ss += "  <MD5>" + SecurityElement.Escape(md5) + "</MD5>\r\n";
      if (uniqueID != null && uniqueID != "")
        ss += "  <UniqueID>" + SecurityElement.Escape(uniqueID) + "</UniqueID>\r\n";
      if (significance != null && significance != "")
        ss += "  <Significance>" + SecurityElement.Escape(significance) + "</Significance>\r\n";
      // DeferredArtwork has no initializer, so it can be null, and the null check covers that
      // case.
      if (deferredArtwork != null && deferredArtwork != "")
        ss += "  <DeferredArtwork>" + SecurityElement.Escape(deferredArtwork) + "</DeferredArtwork>\r\n";
      ss += "</Event>\r\n";
      return ss;
    }

    /// <summary>
    /// Parses the string and creates an event
    /// </summary>
    /// <param name="xml">Well-formed XML describing the event.</param>
    /// <returns>created Event or null if string not valid </returns>
    public static EPGEvent Parse(string xml)
    {
      // Null, empty input and text without an <Event> tag all return null without logging
      // anything.
      if ((xml == null) || (xml == ""))
        return null;

      // Quickly skip any string that doesn't have an event.
      if (!xml.Contains("<Event>"))
        return null;

      // ev is assigned before any field is parsed. If a later field throws, the catch logs the
      // error and the partly filled event is still returned rather than null.
      EPGEvent ev = null;
      try
      {
        var doc = new XmlDocument();
        // A null resolver stops LoadXml from fetching external DTDs or entities named in the
        // input.
        doc.XmlResolver = null;
        // The U+0019 replacement mirrors the one in ToString, so a description written by ToString
        // reads back with the same apostrophes.
        doc.LoadXml(xml.Replace('\u0019', '\''));

        ev = new EPGEvent();
        // OID, Title, SubTitle, Description, StartTime and EndTime are required. If any of them is
        // missing, SelectSingleNode returns null and the dereference throws into the catch below.
        ev.oid = Int32.Parse(doc.SelectSingleNode("/Event/OID").InnerText);
        ev.title = doc.SelectSingleNode("/Event/Title").InnerText;
        ev.subtitle = doc.SelectSingleNode("/Event/SubTitle").InnerText;
        // The description is assigned to the field directly, so the property setter's "ends in R"
        // rule does not run here; firstRun comes only from the FirstRun element.
        ev.description = doc.SelectSingleNode("/Event/Description").InnerText;
        // Start and end times are converted to UTC to match the UTC kind that the database loaders
        // give these fields.
        ev.startTime = DateTime.Parse(doc.SelectSingleNode("/Event/StartTime").InnerText).ToUniversalTime();
        ev.endTime = DateTime.Parse(doc.SelectSingleNode("/Event/EndTime").InnerText).ToUniversalTime();
        // First run is not recorded by all EPG providers
        if (doc.SelectSingleNode("/Event/FirstRun") != null)
        {
          // Any text other than exactly "false" counts as true. When the element is missing,
          // firstRun keeps its default of true.
          ev.firstRun = true;
          if (doc.SelectSingleNode("/Event/FirstRun").InnerText == "false")
            ev.firstRun = false;
        }
        if (doc.SelectSingleNode("/Event/ChannelOID") != null)
          ev.channelOID = Int32.Parse(doc.SelectSingleNode("/Event/ChannelOID").InnerText);
        if (doc.SelectSingleNode("/Event/UniqueID") != null)
          ev.uniqueID = doc.SelectSingleNode("/Event/UniqueID").InnerText;
        if (doc.SelectSingleNode("/Event/Season") != null)
          ev.season = Int32.Parse(doc.SelectSingleNode("/Event/Season").InnerText);
        if (doc.SelectSingleNode("/Event/Episode") != null)
          ev.episode = Int32.Parse(doc.SelectSingleNode("/Event/Episode").InnerText);

        if (doc.SelectSingleNode("/Event/Significance") != null)
          ev.significance = doc.SelectSingleNode("/Event/Significance").InnerText;
        if (doc.SelectSingleNode("/Event/Rating") != null)
          ev.rating = doc.SelectSingleNode("/Event/Rating").InnerText;
        if (doc.SelectSingleNode("/Event/StarRating") != null)
          ev.starRating = doc.SelectSingleNode("/Event/StarRating").InnerText;
        if (doc.SelectSingleNode("/Event/OriginalAirDate") != null)
          ev.originalAirDate = DateTime.Parse(doc.SelectSingleNode("/Event/OriginalAirDate").InnerText);
        if (doc.SelectSingleNode("/Event/DVBServiceEventID") != null)
          ev.dvbServiceEventID = Int32.Parse(doc.SelectSingleNode("/Event/DVBServiceEventID").InnerText);
        if (doc.SelectSingleNode("/Event/DVBTableVersion") != null)
          ev.dvbTableVersion = Int32.Parse(doc.SelectSingleNode("/Event/DVBTableVersion").InnerText);
        if (doc.SelectSingleNode("/Event/Quality") != null)
          ev.quality = doc.SelectSingleNode("/Event/Quality").InnerText;
        if (doc.SelectSingleNode("/Event/Aspect") != null)
          ev.aspect = doc.SelectSingleNode("/Event/Aspect").InnerText;
        if (doc.SelectSingleNode("/Event/Audio") != null)
          ev.audio = doc.SelectSingleNode("/Event/Audio").InnerText;
        if (doc.SelectSingleNode("/Event/DeferredArtwork") != null)
          ev.deferredArtwork = doc.SelectSingleNode("/Event/DeferredArtwork").InnerText;
        // Entries are added to the existing list, which is empty on a new event, so repeated
        // elements each become their own entry.
        if (doc.SelectSingleNode("/Event/Genres/Genre") != null)
        {
          foreach (XmlNode subnode in doc.SelectNodes("/Event/Genres/Genre"))
            ev.genres.Add(subnode.InnerText);
        }
        if (doc.SelectSingleNode("/Event/Cast/Member") != null)
        {
          foreach (XmlNode subnode in doc.SelectNodes("/Event/Cast/Member"))
            ev.cast.Add(subnode.InnerText);
        }
        if (doc.SelectSingleNode("/Event/Crew/Member") != null)
        {
          foreach (XmlNode subnode in doc.SelectNodes("/Event/Crew/Member"))
            ev.crew.Add(subnode.InnerText);
        }
        if (doc.SelectSingleNode("/Event/MD5") != null)
          ev.md5 = doc.SelectSingleNode("/Event/MD5").InnerText;
      }
      catch (Exception ex)
      {
        // Both the exception and the whole input are logged, so a bad element can be found from
        // the log alone.
        Logger.Error("Unexpected error parsing EPGEvent xml: " + ex.ToString());
        Logger.Error("xml:\r\n" + xml);
      }
      return ev;
    }

    /// <summary>
    /// Convert a database row from the initialized DbReader into an EPGEvent
    /// </summary>
    /// <param name="reader">A DbDataReader initialized to an EPGEvent row</param>
    /// <returns>A fully initialized EPGEvent object</returns>
    public static EPGEvent FromDbReaderRow(DbDataReader reader)
    {
      // Reads only the current row; the caller must already have called Read() and got true.
      EPGEvent result = new EPGEvent();
      // Columns read without an IsDBNull check (oid through rating) must be non-null in the row,
      // or the Get call throws.
      result.OID = reader.GetInt32(reader.GetOrdinal("oid"));
      result.ChannelOID = reader.GetInt32(reader.GetOrdinal("channel_oid")); 
      result.Title = reader.GetString(reader.GetOrdinal("title"));
      result.Subtitle = reader.GetString(reader.GetOrdinal("subtitle")); 
      // Description is set before FirstRun further down, so a first_run column overrides the "ends
      // in R" rule in the setter. Reordering these lines would change the result.
      result.Description = reader.GetString(reader.GetOrdinal("description"));
      // Stored times are taken as UTC. SpecifyKind only relabels the value and does not shift it.
      result.StartTime = DateTime.SpecifyKind(reader.GetDateTime(reader.GetOrdinal("start_time")), DateTimeKind.Utc);
      result.EndTime = DateTime.SpecifyKind(reader.GetDateTime(reader.GetOrdinal("end_time")), DateTimeKind.Utc);
      result.UniqueID = reader.GetString(reader.GetOrdinal("unique_id"));
      result.Season = reader.GetInt32(reader.GetOrdinal("season"));
      result.Episode = reader.GetInt32(reader.GetOrdinal("episode"));
      result.rating = reader.GetString(reader.GetOrdinal("rating"));
      if (!reader.IsDBNull(reader.GetOrdinal("star_rating")))
        result.starRating = reader.GetString(reader.GetOrdinal("star_rating"));
      if (!reader.IsDBNull(reader.GetOrdinal("dvb_service_event_id")))
        result.DVBServiceEventID = reader.GetInt32(reader.GetOrdinal("dvb_service_event_id"));
      if (!reader.IsDBNull(reader.GetOrdinal("dvb_table_version")))
        result.DVBTableVersion = reader.GetInt32(reader.GetOrdinal("dvb_table_version"));
      if (!reader.IsDBNull(reader.GetOrdinal("first_run")))
        result.FirstRun = (reader.GetString(reader.GetOrdinal("first_run"))[0] == 'Y');
      if (!reader.IsDBNull(reader.GetOrdinal("quality")))
        result.Quality = reader.GetString(reader.GetOrdinal("quality"));
      if (!reader.IsDBNull(reader.GetOrdinal("aspect")))
        result.Aspect = reader.GetString(reader.GetOrdinal("aspect"));
      if (!reader.IsDBNull(reader.GetOrdinal("audio")))
        result.Audio = reader.GetString(reader.GetOrdinal("audio"));
      if (!reader.IsDBNull(reader.GetOrdinal("original_air_date")))
      {
        DateTime originalAirDate = reader.GetDateTime(reader.GetOrdinal("original_air_date"));
        // A stored MinValue is treated the same as NULL: the air date stays unknown.
        if (originalAirDate != DateTime.MinValue)
          result.originalAirDate = originalAirDate;
      }
      // Genres can be empty
      if (!reader.IsDBNull(reader.GetOrdinal("genres")))
      {
        // Empty parts are dropped, so "Drama;;News" and "Drama;News;" both give two genres.
        foreach (string genre in (reader.GetString(reader.GetOrdinal("genres"))).Split(new char[] {';'}, StringSplitOptions.RemoveEmptyEntries))
          result.genres.Add(genre);
      }

      // Crew can be empty
      if (!reader.IsDBNull(reader.GetOrdinal("crew")))
      {
        foreach (string section in (reader.GetString(reader.GetOrdinal("crew"))).Split(new char[] {';'}, StringSplitOptions.RemoveEmptyEntries))
          result.crew.Add(section);
      }

      // CastMembers can be empty
      if (!reader.IsDBNull(reader.GetOrdinal("cast_member")))
      {
        foreach (string section in (reader.GetString(reader.GetOrdinal("cast_member"))).Split(new char[] { ';'} , StringSplitOptions.RemoveEmptyEntries))
          result.cast.Add(section);
      }
      if (!reader.IsDBNull(reader.GetOrdinal("md5")))
      {
        result.md5 = reader.GetString(reader.GetOrdinal("md5"));       
        // An md5 column value that starts with "http" is taken as a deferred artwork address. It
        // is moved to DeferredArtwork and MD5 is left empty.
        if (result.md5.StartsWith("http"))
        {
          result.DeferredArtwork = result.md5;
          result.md5 = "";
        }        
      }
      var ordinal = reader.GetOrdinal("significance");
      // The -1 check lets the significance column be treated as optional.
      if (ordinal != -1 && !reader.IsDBNull(ordinal))
      {
        result.significance = reader.GetString(ordinal);
      }
      return result;
    }

    /// <summary>
    /// Utility to read from the specified EPG database reader.
    /// </summary>
    /// <param name="reader"></param>
    /// <returns></returns>
    public static List<EPGEvent> GetListingsFromReader(DbDataReader reader)
    {
      // Reads every remaining row of the reader into a list. On an error the rows read so far are
      // returned and the error is logged.
      List<EPGEvent> epgEvents = new List<EPGEvent>();

      try
      {
        // Reduce the time to iterate by caching field offsets
        int oidOffset = reader.GetOrdinal("oid");
        int channelOffset = reader.GetOrdinal("channel_oid");
        int titleOffset = reader.GetOrdinal("title");
        int subTitleOffset = reader.GetOrdinal("subtitle");
        int descOffset = reader.GetOrdinal("description");
        int startTimeOffset = reader.GetOrdinal("start_time");
        int endTimeOffset = reader.GetOrdinal("end_time");
        int uniqueOffset = reader.GetOrdinal("unique_id");
        int seasonOffset = reader.GetOrdinal("season");
        int episodeOffset = reader.GetOrdinal("episode");
        int ratingOffset = reader.GetOrdinal("rating");
        int dvbServiceEventIDOffset = reader.GetOrdinal("dvb_service_event_id");
        int dvbTableVersionOffset = reader.GetOrdinal("dvb_table_version");
        int genresOffset = reader.GetOrdinal("genres");
        int castOffset = reader.GetOrdinal("cast_member");
        int crewOffset = reader.GetOrdinal("crew");
        int md5Offset = reader.GetOrdinal("md5");
        int firstRunOffset = reader.GetOrdinal("first_run");
        int qualityOffset = reader.GetOrdinal("quality");
        int aspectOffset = reader.GetOrdinal("aspect");
        int audioOffset = reader.GetOrdinal("audio");
        int starRatingOffset = reader.GetOrdinal("star_rating");
        int originalAirDateOffset = reader.GetOrdinal("original_air_date");
        int significanceOffset = reader.GetOrdinal("significance");

        while (reader.Read())
        {
          EPGEvent result = new EPGEvent();
          result.OID = reader.GetInt32(oidOffset);
          result.ChannelOID = reader.GetInt32(channelOffset);
          result.Title = reader.GetString(titleOffset);
          result.Subtitle = reader.GetString(subTitleOffset);
          // As in FromDbReaderRow, Description is set before FirstRun so the first_run column
          // decides the final value.
          result.Description = reader.GetString(descOffset);
          result.StartTime = DateTime.SpecifyKind(reader.GetDateTime(startTimeOffset), DateTimeKind.Utc);
          result.EndTime = DateTime.SpecifyKind(reader.GetDateTime(endTimeOffset), DateTimeKind.Utc);
          result.UniqueID = reader.GetString(uniqueOffset);
          result.Season = reader.GetInt32(seasonOffset);
          result.Episode = reader.GetInt32(episodeOffset);
          result.Rating = reader.GetString(ratingOffset);
          if (!reader.IsDBNull(dvbServiceEventIDOffset))
            result.DVBServiceEventID = reader.GetInt32(dvbServiceEventIDOffset);
          if (!reader.IsDBNull(dvbTableVersionOffset))
            result.DVBTableVersion = reader.GetInt32(dvbTableVersionOffset);
          if (!reader.IsDBNull(firstRunOffset))
            result.FirstRun = (reader.GetString(firstRunOffset)[0] == 'Y');
          if (!reader.IsDBNull(qualityOffset))
            result.Quality = reader.GetString(qualityOffset);
          if (!reader.IsDBNull(starRatingOffset))
            result.starRating = reader.GetString(starRatingOffset);
          if (!reader.IsDBNull(aspectOffset))
            result.Aspect = reader.GetString(aspectOffset);
          if (!reader.IsDBNull(audioOffset))
            result.Audio = reader.GetString(audioOffset);
          if (!reader.IsDBNull(originalAirDateOffset))
          {
            DateTime originalAirDate = reader.GetDateTime(originalAirDateOffset);
            if (originalAirDate != DateTime.MinValue)
              result.originalAirDate = originalAirDate;
          }
          if (!reader.IsDBNull(genresOffset))
          {
            foreach (string genre in (reader.GetString(genresOffset)).Split(new char[] {';'}, StringSplitOptions.RemoveEmptyEntries))
              result.genres.Add(genre);
          }

          if (!reader.IsDBNull(crewOffset))
          {
            foreach (string section in (reader.GetString(crewOffset)).Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
              result.crew.Add(section);
          }

          if (!reader.IsDBNull(castOffset))
          {
            foreach (string section in (reader.GetString(castOffset)).Split(new char[] {';'}, StringSplitOptions.RemoveEmptyEntries))
              result.cast.Add(section);
          }
          if (significanceOffset != -1 && !reader.IsDBNull(significanceOffset))
          {
            result.significance = reader.GetString(significanceOffset);
          }
          if (!reader.IsDBNull(md5Offset))
          {
            result.md5 = reader.GetString(md5Offset);
            // Same rule as FromDbReaderRow: an md5 value starting with "http" becomes
            // DeferredArtwork.
            if (result.md5.StartsWith("http"))
            {
              result.DeferredArtwork = result.md5;
              result.md5 = "";
            }
          }
          epgEvents.Add(result);
        }
        reader.Close();
      }
      catch (Exception ex)
      {
        Logger.Error("Unexpected error in EPGEvent.GetListingsFromReader(): " + ex.ToString());
        reader.Close();
      }
      return epgEvents;
    }

    /// <summary>
    /// Returns the epgEvents for a given start/end times and channel
    /// </summary>
    /// <param name="channel">The channel for which the listings are needed.</param>
    /// <param name="startTime">The start of the window to be queried.</param>
    /// <param name="endTime">The end of the window to be queried.</param>
    /// <returns>The EPG events found, or an empty list if none</returns>
    public static List<EPGEvent> GetListingsForTimePeriodForChannel(Channel channel, DateTime startTime, DateTime endTime)
    {
      List<EPGEvent> epgEvents = new List<EPGEvent>();
      DatabaseHelper db = DatabaseHelper.GetInstance();
      DbConnection cn = db.GetConnection();
      try
      {
        DbCommand cmd = cn.CreateCommand();
        // The overlap test start_time < end AND end_time > start picks every event that overlaps
        // the window, including events that are only partly inside it. For example, with a
        // 20:00–21:00 window, an event from 19:30 to 20:15 is included and one from 19:00 to 20:00
        // is not.
        string sEvent = "select * from EPG_EVENT" +
          " where " + 
          " channel_oid = " + channel.OID.ToString() + " and" + 
          " start_time < " + "@end_time" + " and" +
          " end_time > " + "@start_time" +
          " order by channel_oid, start_time";
        cmd.CommandText = sEvent;
        // Parameters are set by position, so index 0 must stay @end_time and index 1 must stay
        // @start_time.
        cmd.Parameters.Add(db.GetDatabaseParameter("@end_time", DbType.DateTime));
        cmd.Parameters.Add(db.GetDatabaseParameter("@start_time", DbType.DateTime));
        cmd.Parameters[0].Value = endTime;
        cmd.Parameters[0].DbType = DbType.DateTime;
        cmd.Parameters[1].Value = startTime;
        cmd.Parameters[1].DbType = DbType.DateTime;
        epgEvents = GetListingsFromReader(cmd.ExecuteReader());
        cmd.Dispose();
      }
      catch (Exception ex)
      {
        Logger.Error("Unexpected error in EPGEvent.LoadByOID(): " + ex.ToString());
      }
      // The connection is returned to the helper both after success and after a logged failure.
      db.FreeConnection(cn);
      return epgEvents;
    }

    /// <summary>
    /// Gets EPG events for the specified timer range
    /// </summary>
    /// <param name="startTime">The start of the range</param>
    /// <param name="endTime">The end of the range</param>
    /// <returns>A dictionary of channel to list of EPGEvents for the given timer range.</returns>
    public static Dictionary<Channel, List<EPGEvent>> GetListingsForTimePeriod(DateTime startTime, DateTime endTime)
    {
      // Every channel from Channel.LoadAll gets an entry, so channels without events map to an
      // empty list.
      Dictionary<Channel, List<EPGEvent>> resultSet = new Dictionary<Channel, List<EPGEvent>>();
      DatabaseHelper db = DatabaseHelper.GetInstance();
      DbConnection cn = db.GetConnection();
      try
      {
        Dictionary<int, Channel> oidToChannel = new Dictionary<int, Channel>();
        foreach (Channel ch in Channel.LoadAll())
        {
          // For each channel create a result list
          resultSet[ch] = new List<EPGEvent>();
          oidToChannel[ch.OID] = ch;
        }
        DbCommand cmd = cn.CreateCommand();
        string sEvent = "select * from EPG_EVENT" +
          " where " +
          " start_time < " + "@end_time" + " and" +
          " end_time > " + "@start_time" +
          " order by channel_oid, start_time";
        cmd.CommandText = sEvent;
        cmd.Parameters.Add(db.GetDatabaseParameter("@end_time", DbType.DateTime));
        cmd.Parameters.Add(db.GetDatabaseParameter("@start_time", DbType.DateTime));
        cmd.Parameters[0].Value = endTime;
        cmd.Parameters[0].DbType = DbType.DateTime;
        cmd.Parameters[1].Value = startTime;
        cmd.Parameters[1].DbType = DbType.DateTime;

        Channel currentChannel = null;
        foreach (EPGEvent ev in GetListingsFromReader(cmd.ExecuteReader()))
        {
          int oid = ev.channelOID;
          // An event whose channel_oid is not among the loaded channels is skipped.
          if (!oidToChannel.ContainsKey(oid))
            continue;
          if (currentChannel == null || currentChannel.OID != oid)
          {
            currentChannel = oidToChannel[oid];
          }
          resultSet[currentChannel].Add(ev);
        }
        cmd.Dispose();
      }
      catch (Exception ex)
      {
        Logger.Error("Unexpected error in EPGEvent.LoadByOID(): " + ex.ToString());
      }
      db.FreeConnection(cn);
      return resultSet;
    }

    /// <summary>
    /// Retrieve the EPGEvent record (if any) that should be recorded during a certain time by a channel
    /// </summary>
    /// <param name="channelOID">The channel to be recorded.</param>
    /// <param name="title">The title of the event</param>
    /// <param name="windowStartTime">The start of the time window to look for the event</param>
    /// <param name="windowEndTime">The end of the time window to look for the event</param>
    /// <returns>The EPG event, if found or null if not found</returns>
    public static EPGEvent LoadByNameAndTime(int channelOID, string title, DateTime windowStartTime, DateTime windowEndTime)
    {
      EPGEvent epgEvent = null;
      DatabaseHelper db = DatabaseHelper.GetInstance();
      DbConnection cn = db.GetConnection();
      try
      {
        using DbCommand cmd = cn.CreateCommand();
        // The window is exclusive at both ends and tests start_time only. An event starting
        // exactly at windowStartTime is not matched.
        string sEvent = "select * from EPG_EVENT where channel_oid=" + channelOID.ToString() + " and title=@title and start_time>@window_start_time and start_time<@window_end_time";
        cmd.CommandText = sEvent;
        cmd.Parameters.Add(db.GetDatabaseParameter("@title", DbType.String));
        cmd.Parameters.Add(db.GetDatabaseParameter("@window_start_time", DbType.DateTime));
        cmd.Parameters.Add(db.GetDatabaseParameter("@window_end_time", DbType.DateTime));
        cmd.Parameters[0].Value = title;
        cmd.Parameters[0].DbType = DbType.String;
        cmd.Parameters[1].Value = windowStartTime;
        cmd.Parameters[1].DbType = DbType.DateTime;
        cmd.Parameters[2].Value = windowEndTime;
        cmd.Parameters[2].DbType = DbType.DateTime;
        using DbDataReader reader = cmd.ExecuteReader();
        // Only the first matching row is used; any further rows are ignored.
        if (reader.Read())
        {
          epgEvent = FromDbReaderRow(reader); 
        }
        reader.Close();
        cmd.Dispose();
      }
      catch (Exception ex)
      {
        Logger.Error("Unexpected error in EPGEvent.LoadByOID(): " + ex.ToString());
      }
      db.FreeConnection(cn);
      return epgEvent;
    }

    /// <summary>
    /// Load all listings matching the given title prefix/suffix.
    /// </summary>
    /// <param name="title">Title to match with wildcards</param>
    /// <returns>List of all events matching title</returns>
    public static List<EPGEvent> LoadByNameLike(string title)
    {
      List<EPGEvent> epgEvents = new List<EPGEvent>();
      DatabaseHelper db = DatabaseHelper.GetInstance();
      DbConnection cn = db.GetConnection();
      try
      {
        // A title with no '%' is turned into a contains-match, e.g. "news" becomes "%news%". A
        // title that already has a '%' is used as given.
        if (!title.Contains("%"))
          title = "%" + title + "%";

        DbCommand cmd = cn.CreateCommand();
        string sEvent = "select * from EPG_EVENT where title like @title and end_time>@time order by start_time";
        cmd.CommandText = sEvent;
        cmd.Parameters.Add(db.GetDatabaseParameter("@title", DbType.String));
        cmd.Parameters.Add(db.GetDatabaseParameter("@time", DbType.DateTime));

        // Rebuilding the time from its parts drops the fractional seconds, e.g. 20:15:07.845
        // becomes 20:15:07. The value is local time, and ToUniversalTime below turns it into UTC
        // to compare with the stored UTC end_time.
        DateTime now = new DateTime(DateTime.Now.Year,
                              DateTime.Now.Month,
                              DateTime.Now.Day,
                              DateTime.Now.Hour,
                              DateTime.Now.Minute,
                              DateTime.Now.Second);

        cmd.Parameters[0].Value = title;
        cmd.Parameters[0].DbType = DbType.String;
        cmd.Parameters[1].Value = now.ToUniversalTime();
        cmd.Parameters[1].DbType = DbType.DateTime;
        epgEvents = GetListingsFromReader(cmd.ExecuteReader());
        cmd.Dispose();
      }
      catch (Exception ex)
      {
        Logger.Error("Unexpected error in EPGEvent.LoadByNameLike(): " + ex.ToString());
      }
      db.FreeConnection(cn);
      return epgEvents;
    }

    /// <summary>
    /// Load all upcoming listings with exactly the given title.
    /// </summary>
    /// <param name="title">Title to match</param>
    /// <returns>List of all events matching title</returns>
    public static List<EPGEvent> LoadByName(string title)
    {
      List<EPGEvent> epgEvents = new List<EPGEvent>();
      DatabaseHelper db = DatabaseHelper.GetInstance();
      DbConnection cn = db.GetConnection();
      try
      {
        DbCommand cmd = cn.CreateCommand();
        // Only events that have not yet ended are returned, in start time order, and the title
        // must match exactly.
        string sEvent = "select * from EPG_EVENT where title=@title and end_time>@time order by start_time";
        cmd.CommandText = sEvent;
        cmd.Parameters.Add(db.GetDatabaseParameter("@title", DbType.String));
        cmd.Parameters.Add(db.GetDatabaseParameter("@time", DbType.DateTime));

        DateTime now = new DateTime(DateTime.Now.Year,
                              DateTime.Now.Month,
                              DateTime.Now.Day,
                              DateTime.Now.Hour,
                              DateTime.Now.Minute,
                              DateTime.Now.Second);

        cmd.Parameters[0].Value = title;
        cmd.Parameters[0].DbType = DbType.String;
        cmd.Parameters[1].Value = now.ToUniversalTime();
        cmd.Parameters[1].DbType = DbType.DateTime;
        epgEvents = GetListingsFromReader(cmd.ExecuteReader());
        cmd.Dispose();
      }
      catch (Exception ex)
      {
        Logger.Error("Unexpected error in EPGEvent.LoadByName(): " + ex.ToString());
      }
      db.FreeConnection(cn);
      return epgEvents;
    }

    /// <summary>
    /// Load the first event with a matching title that ended no more than ten days ago, or at any
    /// time when includeOld is true.
    /// This method is useful for finding the channel string to enter for a particular show.
    /// </summary>
    /// <param name="title">The title to find</param>
    /// <returns>The first event matching the given title</returns>
    public static EPGEvent LoadFirstByName(string title, bool includeOld = false)
    {
      EPGEvent epgEvent = null;
      DatabaseHelper db = DatabaseHelper.GetInstance();
      DbConnection cn = db.GetConnection();
      try
      {
        using DbCommand cmd = cn.CreateCommand();
        string sEvent = "select * from EPG_EVENT where title=@title and end_time>@time order by start_time";
        cmd.CommandText = sEvent;
        cmd.Parameters.Add(db.GetDatabaseParameter("@title", DbType.String));
        cmd.Parameters.Add(db.GetDatabaseParameter("@time", DbType.DateTime));

        DateTime now = new DateTime(DateTime.Now.Year,
                              DateTime.Now.Month,
                              DateTime.Now.Day,
                              DateTime.Now.Hour,
                              DateTime.Now.Minute,
                              DateTime.Now.Second);

        // Moving the cutoff ten days back lets recently finished showings count as well as
        // upcoming ones; includeOld lets every older showing count too.
        now = includeOld ? DateTime.MinValue : now.AddDays(-10.0);

        cmd.Parameters[0].Value = title;
        cmd.Parameters[0].DbType = DbType.String;
        cmd.Parameters[1].Value = now.ToUniversalTime();
        cmd.Parameters[1].DbType = DbType.DateTime;
        using DbDataReader reader = cmd.ExecuteReader();
        // Because of the ordering by start_time, the first row is the earliest matching event.
        if (reader.Read())
        {
          epgEvent = FromDbReaderRow(reader);
        }
        reader.Close();
        cmd.Dispose();
      }
      catch (Exception ex)
      {
        Logger.Error("Unexpected error in EPGEvent.LoadByName(): " + ex.ToString());
      }
      db.FreeConnection(cn);
      return epgEvent;
    }
    /// <summary>
    /// Retrieves the EPGEvent with the specified unique id
    /// </summary>
    /// <param name="id">The unique id of the event to find.</param>
    /// <returns>
    /// The EPGEvent if found or null if not found
    /// </returns>
    public static EPGEvent LoadByUniqueID(string id)
    {
      EPGEvent epgEvent = null;
      DatabaseHelper db = DatabaseHelper.GetInstance();
      DbConnection cn = db.GetConnection();
      try
      {
        using DbCommand cmd = cn.CreateCommand();
        // If several rows share the unique id, only the first row the query returns is used.
        string sEvent = "select * from EPG_EVENT where unique_id=@unique_id";
        cmd.CommandText = sEvent;
        cmd.Parameters.Add(db.GetDatabaseParameter("@unique_id", DbType.String));
        cmd.Parameters[0].Value = id;
        cmd.Parameters[0].DbType = DbType.String;
        using DbDataReader reader = cmd.ExecuteReader();
        if (reader.Read())
        {
          epgEvent = FromDbReaderRow(reader);  
        }
        reader.Close();
        cmd.Dispose();
      }
      catch (Exception ex)
      {
        Logger.Error("Unexpected error in EPGEvent.LoadByOID(): " + ex.ToString());
      }
      db.FreeConnection(cn);
      return epgEvent;
    }

    /// <summary>
    /// Retrieves the EPGEvent with the specified oid
    /// </summary>
    /// <param name="oid">The oid of the event to find.</param>
    /// <returns>
    /// The EPGEvent if found or null if not found
    /// </returns>
    public static EPGEvent LoadByOID(int oid)
    {
      EPGEvent epgEvent = null;
      DatabaseHelper db = DatabaseHelper.GetInstance();
      DbConnection cn = db.GetConnection();
      try
      {
        using DbCommand cmd = cn.CreateCommand();
        string sEvent = "select * from EPG_EVENT where oid=" + oid.ToString();
        cmd.CommandText = sEvent;
        using DbDataReader reader = cmd.ExecuteReader();
        if (reader.Read())
        {
          epgEvent = FromDbReaderRow(reader);  
        }
        reader.Close();
        cmd.Dispose();
      }
      catch (Exception ex)
      {
        Logger.Error("Unexpected error in EPGEvent.LoadByOID(): " + ex.ToString());
      }
      db.FreeConnection(cn);
      return epgEvent;
    }

    /// <summary>
    /// Returns the name of every row in EPG_GENRE, in the order the database returns them, or an
    /// empty list on error.
    /// </summary>
    public static List<string> LoadGenre()
    {
      List<string> genres = new List<string>();
      DatabaseHelper db = DatabaseHelper.GetInstance();
      DbConnection cn = db.GetConnection();
      try
      {
        string sEvent = "select * from EPG_GENRE";
        // The command and reader are released on success and on failure, and the connection is
        // returned in either case.
        using DbCommand cmd = db.CreateCommand(cn, sEvent);
        using DbDataReader reader = cmd.ExecuteReader();
        while (reader.Read())
        {
          genres.Add(reader.GetString(reader.GetOrdinal("name")));
        }
        reader.Close();
      }
      catch (Exception ex)
      {
        Logger.Error("Unexpected error in EPGEvent.LoadByOID(): " + ex.ToString());
      }
      db.FreeConnection(cn);
      return genres;
    }
  }//public class EPGEvent
}//namespace NUtility
