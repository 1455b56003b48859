/*
 * Checks EPGEvent's text form and its database reads. The round-trip test fills every field,
 * including characters that need escaping, and expects ToString followed by Parse to give the same
 * text. Other tests cover the season and episode limits, bad or partial input, the repeat marker
 * at the end of a description, the guide queries by OID, unique ID, title and time window, and how
 * raw column values are mapped on load.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace NUtility.Tests
{
    public class EPGEventTests
    {
        static readonly DateTime Now = TestSetup.UtcNowSeconds();

        [Fact]
        public void ToStringThenParseKeepsEveryField()
        {
            // The ampersand, the angle brackets and the apostrophe exercise escaping in the
            // serialized form.
            EPGEvent show = new EPGEvent(7, "Tom & Jerry", "<Part 1>", "It's on", Now, Now.AddHours(1), "UID-1")
            {
                OID = 12, FirstRun = false, OriginalAirDate = new DateTime(1999, 5, 4), Season = 2019, Episode = 5, Rating = "USA:PG",
                StarRating = "3/4", Audio = "stereo", Aspect = "16:9", Quality = "HDTV", DVBServiceEventID = 77, DVBTableVersion = 3,
                Genres = new List<string> { "Comedy", "" }, Cast = new List<string> { "Tom" }, Crew = new List<string> { "Hanna" },
                MD5 = "abc", Significance = "Premiere", DeferredArtwork = "http://host/art.jpg"
            };
            EPGEvent parsed = EPGEvent.Parse(show.ToString());

            // Comparing the two texts checks every field at once. The asserts that follow single
            // out the fields with special handling.
            Assert.Equal(show.ToString(), parsed.ToString());
            Assert.Equal("It's on", parsed.Description);
            Assert.Equal("<Part 1>", parsed.Subtitle);
            Assert.Equal(Now, parsed.StartTime);
            Assert.Equal(new DateTime(1999, 5, 4), parsed.OriginalAirDate);
            // Genres keeps the empty entry, while EncodedGenres leaves it out.
            Assert.Equal(new[] { "Comedy", "" }, parsed.Genres);
            Assert.Equal("Comedy", parsed.EncodedGenres);
            Assert.Equal("Hanna", parsed.EncodedCrew);
            Assert.Equal("Tom", parsed.EncodedCast);
            Assert.False(parsed.FirstRun);
            Assert.Equal(2019, parsed.Season);
            show.Description = "It\u0019s on";
            Assert.Equal("It's on", EPGEvent.Parse(show.ToString()).Description);
            // A null description comes back as an empty string.
            show.Description = null;
            Assert.Equal("", EPGEvent.Parse(show.ToString()).Description);
        }

        /// <summary>
        /// Season 3 with episode 5 is kept. Season 500 turns both values to 0, so the pair is
        /// written only when both values pass a limit that 500 fails.
        /// </summary>
        [Theory]
        [InlineData(3, 5, 3, 5)]
        [InlineData(500, 5, 0, 0)]
        public void SeasonAndEpisodeAreWrittenOnlyAsAPlausiblePair(int season, int episode, int parsedSeason, int parsedEpisode)
        {
            EPGEvent parsed = EPGEvent.Parse(new EPGEvent(1, "T", "", "", Now, Now, "") { Season = season, Episode = episode }.ToString());
            Assert.Equal(parsedSeason, parsed.Season);
            Assert.Equal(parsedEpisode, parsed.Episode);
        }

        [Fact]
        public void ParseOfBadInput()
        {
            // Null, empty text or a root other than Event each give null instead of an exception.
            Assert.Null(EPGEvent.Parse(null));
            Assert.Null(EPGEvent.Parse(""));
            Assert.Null(EPGEvent.Parse("<Other/>"));
            // A missing required element stops parsing; the part read so far is returned.
            EPGEvent partial = EPGEvent.Parse("<Event><OID>5</OID><Title>News</Title></Event>");
            Assert.Equal(5, partial.OID);
            Assert.Equal("News", partial.Title);
            // Fields the parser never reached keep their defaults: an empty subtitle and FirstRun
            // true.
            Assert.Equal("", partial.Subtitle);
            Assert.True(partial.FirstRun);
        }

        [Fact]
        public void DescriptionEndingInRMarksARepeat()
        {
            // FirstRun is derived from the description. A trailing R makes it false, and so does a
            // null description.
            EPGEvent show = new EPGEvent { Description = "Again R" };
            Assert.False(show.FirstRun);
            show.Description = null;
            Assert.False(show.FirstRun);
            Assert.True(new EPGEvent { Description = "New" }.FirstRun);
        }

        [Fact]
        public void GuideQueriesFindTheirEvents()
        {
            // This test empties its own tables, because the class has no shared setup.
            TestSetup.Clear("CHANNEL", "CHANNEL_MAPPING", "EPG_EVENT", "EPG_GENRE");
            Channel news = new Channel { Name = "News", Number = 1 };
            news.SetChannelMapping(1, new ChannelMapping(1, 1, "<tuning/>", 1));
            Channel films = new Channel { Name = "Films", Number = 2 };
            films.SetChannelMapping(1, new ChannelMapping(1, 2, "<tuning/>", 1));
            Channel.SaveAll(new List<Channel> { news, films });
            int evening = TestSetup.InsertEvent(news.OID, "Evening News", Now.AddHours(1), Now.AddHours(2), "U1");
            int tomorrow = TestSetup.InsertEvent(news.OID, "Evening News", Now.AddDays(1), Now.AddDays(1).AddHours(1), "U2");
            int morning = TestSetup.InsertEvent(news.OID, "Morning News", Now.AddDays(-2), Now.AddDays(-2).AddHours(1), "U3");
            // The film starts before the one-hour window and ends after it. It is still listed, so
            // overlap decides inclusion, not start time.
            int film = TestSetup.InsertEvent(films.OID, "Film", Now.AddMinutes(30), Now.AddHours(3), "U4");
            TestSetup.Exec("insert into EPG_GENRE (name) values ('Drama'), ('News')");

            Assert.Equal("Evening News", EPGEvent.LoadByOID(evening).Title);
            Assert.Null(EPGEvent.LoadByOID(99999));
            Assert.Equal(tomorrow, EPGEvent.LoadByUniqueID("U2").OID);
            Assert.Equal(new[] { evening, tomorrow }, EPGEvent.LoadByName("Evening News").Select(e => e.OID));
            // The title search is a case-insensitive substring match.
            Assert.Equal(new[] { evening, tomorrow }, EPGEvent.LoadByNameLike("news").Select(e => e.OID));
            // A % inside the search term does not act as a wildcard.
            Assert.Empty(EPGEvent.LoadByNameLike("News%"));
            // The event from two days ago is left out of LoadByName, yet LoadFirstByName still
            // returns it.
            Assert.Empty(EPGEvent.LoadByName("Morning News"));
            Assert.Equal(morning, EPGEvent.LoadFirstByName("Morning News").OID);
            Assert.Equal(evening, EPGEvent.LoadByNameAndTime(news.OID, "Evening News", Now, Now.AddHours(3)).OID);
            // A range that starts exactly at the event's start time returns null.
            Assert.Null(EPGEvent.LoadByNameAndTime(news.OID, "Evening News", Now.AddHours(1), Now.AddHours(3)));

            Dictionary<Channel, List<EPGEvent>> listings = EPGEvent.GetListingsForTimePeriod(Now.AddHours(1), Now.AddHours(2));
            Assert.Equal(new[] { evening }, listings.Single(p => p.Key.OID == news.OID).Value.Select(e => e.OID));
            Assert.Equal(new[] { film }, listings.Single(p => p.Key.OID == films.OID).Value.Select(e => e.OID));
            // The film ends exactly at three hours from now, so a window starting there leaves it
            // out.
            Assert.Empty(EPGEvent.GetListingsForTimePeriodForChannel(films, Now.AddHours(3), Now.AddHours(4)));
            Assert.Equal(new[] { film }, EPGEvent.GetListingsForTimePeriodForChannel(films, Now, Now.AddHours(1)).Select(e => e.OID));
            Assert.Equal(new[] { "Drama", "News" }, EPGEvent.LoadGenre());
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void RowsFollowTheColumnRules(bool single)
        {
            TestSetup.Clear("EPG_EVENT");
            // The raw row has first_run 'Y' but a description ending in R, a genre string with
            // empty slots, a link in md5 and DateTime.MinValue as the air date.
            int oid = TestSetup.Exec("insert into EPG_EVENT (channel_oid, title, description, start_time, end_time, first_run, genres, md5, original_air_date) values (1, 'Rerun', 'Shown before R', @p0, @p1, 'Y', ';Drama;;News;', 'http://host/art.jpg', @p2)",
                Now.AddHours(1), Now.AddHours(2), DateTime.MinValue);
            // Both load paths must map the columns the same way.
            EPGEvent row = single ? EPGEvent.LoadByOID(oid) : EPGEvent.LoadByName("Rerun").Single();

            // The first_run column wins over the R at the end of the description.
            Assert.True(row.FirstRun);
            Assert.Equal(new[] { "Drama", "News" }, row.Genres);
            // A link stored in md5 is moved to DeferredArtwork, and MD5 is left empty.
            Assert.Equal("", row.MD5);
            Assert.Equal("http://host/art.jpg", row.DeferredArtwork);
            Assert.Equal(DateTime.MinValue, row.OriginalAirDate);
            // A row with no table version set reads back as 65535.
            Assert.Equal(65535, row.DVBTableVersion);
            // Loaded times are marked as UTC.
            Assert.Equal(DateTimeKind.Utc, row.StartTime.Kind);
        }
    }
}
