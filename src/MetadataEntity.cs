/*
 * Holds metadata gathered for a recording file or EPG event: descriptive text, episode details and
 * artwork URLs. MetadataEpisode describes one episode within a season.
 */
using System.Collections.Generic;

namespace NUtility
{
    public class MetadataEpisode
    {
		public int season;
		public int episode;
		public string episodeTitle;
		public string episodeDescription;
    }

    /**
	* Class defines the data structure for an EPG Event metadata search result.
	*/
    public class MetadataEntity
    {
		public string filename;
		public string showname;
		public EPGEvent epgEvent;

		public string title;
		public string subtitle;
		public string description;
		public string genre;
		public string year;
		public string rating;
		public bool isEpisodic;    // true for TV Show, false for movies
		public string overview;

		public string season;
		/// <summary>
		/// Starts empty rather than null, so callers can add episodes without creating the list
		/// first.
		/// </summary>
		public List<MetadataEpisode> episodes = new List<MetadataEpisode>();

		public bool hasCatalog;
		public bool hasOveriew;
		public string logoURL;
		public string landscapeURL;
		public string fanartURL;
		public string posterURL;
		public string episodeArtURL;
		public string seasonURL;
		public string bannerURL;

		/// <summary>
		/// Sets only the identifying fields; every descriptive, flag and URL field stays at its
		/// default until it is filled in.
		/// </summary>
		public MetadataEntity(string filename, string showname, EPGEvent epgEvent)
		{
			this.filename = filename;
			this.showname = showname;
			this.epgEvent = epgEvent;
		}
    }
}
