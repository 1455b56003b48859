/*
 * Tests RecurringRecording, whose settings live in the MatchRules XML. The Rule helper builds a
 * one-hour rule for all channels that starts on a Monday at 20:00 UTC. It can leave out EPGTitle
 * and appends any test-specific elements. Tests check that the property setters write into that
 * XML and that a copy built from the XML reads them back. They also check how PeriodDescription
 * phrases rules, which candidate recordings IsValid accepts, and what saving and deleting a rule
 * does to its scheduled recordings and recently deleted entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace NUtility.Tests
{
    public class RecurringRecordingTests
    {
        // 2026-01-05 is a Monday.
        const string Start = "2026-01-05T20:00:00.0000000Z";

        /// <summary>
        /// Without EPGTitle the rule is described by its times, as the period description test
        /// shows.
        /// </summary>
        static RecurringRecording Rule(string extra, bool epg = true)
        {
            return new RecurringRecording
            {
                Name = "Show",
                MatchRules = "<Rules>" + (epg ? "<EPGTitle>Show</EPGTitle>" : "") + "<ChannelOID>0</ChannelOID><ChannelName>All Channels</ChannelName><StartTime>" + Start
                    + "</StartTime><EndTime>2026-01-05T21:00:00.0000000Z</EndTime><PrePadding>1</PrePadding><PostPadding>2</PostPadding><Quality>0</Quality><Keep>0</Keep>" + extra + "</Rules>"
            };
        }

        [Fact]
        public void RuleSettingsAreKeptInTheMatchRules()
        {
            TestSetup.Clear("CHANNEL", "CHANNEL_MAPPING");
            Channel news = new Channel { Name = "News", Number = 1 };
            news.SetChannelMapping(1, new ChannelMapping(1, 1, "<tuning/>", 1));
            news.Save();

            RecurringRecording rule = Rule("");
            rule.OnlyNewEpisodes = true;
            rule.Muted = true;
            // DayMask and the per-day booleans are two views of the same setting.
            rule.DayMask = DayMask.MONDAY | DayMask.THURSDAY;
            Assert.True(rule.OnlyNewEpisodes);
            Assert.True(rule.Muted);
            Assert.Equal(DayMask.MONDAY | DayMask.THURSDAY, rule.DayMask);
            Assert.True(rule.Monday && rule.Thursday && !rule.Tuesday && !rule.Sunday);

            rule.Timeslot = true;
            Assert.True(rule.Timeslot);
            // Turning Timeslot on writes a window from 18:30 to 21:30. That is 90 minutes before
            // the 20:00 start and 30 minutes after the 21:00 end.
            Assert.Equal("2026-01-05T18:30:00.0000000Z", rule.MatchRulesDoc.SelectSingleNode("/Rules/TimeslotStart").InnerText);
            Assert.Equal("2026-01-05T21:30:00.0000000Z", rule.MatchRulesDoc.SelectSingleNode("/Rules/TimeslotEnd").InnerText);
            rule.RecordingDirectoryID = "Movies";
            // Setting the directory twice keeps only the last value.
            rule.RecordingDirectoryID = "Series";
            // Assigning a channel stores its OID, which the copy uses to load the channel again.
            rule.Channel = news;
            rule.PrePadding = 3;
            rule.PostPadding = 4;
            rule.Quality = RecordingQuality.QUALITY_BEST;
            rule.Keep = 5;
            rule.AdvancedRules = "title like 'Show'";
            rule.OnlyNewEpisodes = false;
            rule.Muted = false;
            // These times are set after the timeslot. The copy reads back the new start, and the
            // new end through EndDate.
            rule.StartTime = new DateTime(2026, 2, 2, 19, 0, 0, DateTimeKind.Utc);
            rule.EndTime = new DateTime(2026, 2, 2, 20, 0, 0, DateTimeKind.Utc);

            // Only Name and MatchRules are given, so every other value the copy reports must come
            // from the XML.
            RecurringRecording copy = new RecurringRecording { Name = "Show", MatchRules = rule.MatchRules };
            Assert.True(copy.Timeslot);
            Assert.Equal("Series", copy.RecordingDirectoryID);
            Assert.Equal(news.OID, copy.ChannelOID);
            Assert.Equal("News", copy.Channel.Name);
            Assert.Equal(3, copy.PrePadding);
            Assert.Equal(4, copy.PostPadding);
            Assert.Equal(RecordingQuality.QUALITY_BEST, copy.Quality);
            Assert.Equal(5, copy.Keep);
            Assert.Equal("title like 'Show'", copy.AdvancedRules);
            Assert.False(copy.OnlyNewEpisodes || copy.Muted);
            Assert.Equal(DayMask.MONDAY | DayMask.THURSDAY, copy.DayMask);
            // DateTime equality ignores Kind, so the expected values need no UTC marker.
            Assert.Equal(new DateTime(2026, 2, 2, 19, 0, 0), copy.StartTime);
            Assert.Equal(new DateTime(2026, 2, 2, 20, 0, 0), copy.EndDate);

            rule.Timeslot = false;
            rule.Channel = null;
            Assert.False(rule.Timeslot);
            Assert.Null(rule.Channel);
            // Clearing the channel falls back to the All Channels name that the helper wrote.
            Assert.Equal("All Channels", rule.ChannelName);
            // Clearing the timeslot and the channel leaves the other settings as they were.
            Assert.True(rule.Muted == false && rule.Keep == 5);
        }

        /// <summary>
        /// Five weekdays read as Week Days, Saturday with Sunday as Weekends, and other day lists
        /// as Weekly with the days named. A disabled rule gets a [DISABLED] prefix, and advanced
        /// rules do not change the text.
        /// </summary>
        [Theory]
        [InlineData("", true, "All Episodes")]
        [InlineData("<Days>SATURDAY,SUNDAY</Days>", true, "All Episodes (Weekends)")]
        [InlineData("<Days>MONDAY,THURSDAY</Days><OnlyNewEpisodes>true</OnlyNewEpisodes>", true, "All New Episodes (Weekly - Monday,Thursday)")]
        [InlineData("<Days>MONDAY,TUESDAY,WEDNESDAY,THURSDAY,FRIDAY</Days>", false, "[DISABLED] All Episodes (Week Days)")]
        [InlineData("<AdvancedRules>title like 'Show'</AdvancedRules>", true, "All Episodes")]
        public void PeriodDescriptionOfGuideRules(string extra, bool enabled, string expected)
        {
            RecurringRecording rule = Rule(extra);
            rule.Enabled = enabled;
            Assert.Equal(expected, rule.PeriodDescription);
        }

        [Fact]
        public void PeriodDescriptionOfManualAndTimeslotRulesShowsTheTimes()
        {
            // For a rule without EPGTitle, the text begins with the local start and end times and
            // then names the days.
            RecurringRecording rule = Rule("<Days>TUESDAY</Days>", false);
            string times = rule.StartTime.ToLocalTime().ToShortTimeString() + " - " + rule.EndTime.ToLocalTime().ToShortTimeString();
            Assert.Equal(times + " (Weekly - Tuesday)", rule.PeriodDescription);
            // A rule with a timeslot is also shown by its times, and with no Days element it reads
            // as Daily.
            rule = Rule("<TimeslotStart>" + Start + "</TimeslotStart><TimeslotEnd>" + Start + "</TimeslotEnd>");
            Assert.Equal(times + " (Daily)", rule.PeriodDescription);
        }

        /// <summary>
        /// The rule's Monday falls the day before the Tuesday used by most rows. With no days, any
        /// day is accepted, while a day list must include the event's day. An event on an earlier
        /// date than the rule's start fails, but one earlier on the same date passes. Only-new
        /// rejects repeats. A timeslot accepts starts inside its clock window, including one that
        /// crosses midnight, and its last minute still counts.
        /// </summary>
        [Theory]
        [InlineData("", "2026-01-06T12:00:00Z", true, true)]
        [InlineData("<Days>MONDAY</Days>", "2026-01-06T12:00:00Z", true, false)]
        [InlineData("<Days>MONDAY,TUESDAY</Days>", "2026-01-06T12:00:00Z", true, true)]
        [InlineData("", "2026-01-04T12:00:00Z", true, false)]
        [InlineData("", "2026-01-05T10:00:00Z", true, true)]
        [InlineData("<OnlyNewEpisodes>true</OnlyNewEpisodes>", "2026-01-06T12:00:00Z", false, false)]
        [InlineData("<OnlyNewEpisodes>true</OnlyNewEpisodes>", "2026-01-06T12:00:00Z", true, true)]
        [InlineData("<TimeslotStart>2026-01-05T22:00:00Z</TimeslotStart><TimeslotEnd>2026-01-06T01:00:00Z</TimeslotEnd>", "2026-01-06T23:30:00Z", true, true)]
        [InlineData("<TimeslotStart>2026-01-05T22:00:00Z</TimeslotStart><TimeslotEnd>2026-01-06T01:00:00Z</TimeslotEnd>", "2026-01-06T12:00:00Z", true, false)]
        [InlineData("<TimeslotStart>2026-01-05T18:30:00Z</TimeslotStart><TimeslotEnd>2026-01-05T21:30:00Z</TimeslotEnd>", "2026-01-06T21:30:00Z", true, true)]
        [InlineData("<TimeslotStart>2026-01-05T18:30:00Z</TimeslotStart><TimeslotEnd>2026-01-05T21:30:00Z</TimeslotEnd>", "2026-01-06T21:31:00Z", true, false)]
        public void IsValidChecksDaysStartDateRepeatsAndTimeslot(string extra, string start, bool firstRun, bool valid)
        {
            // AdjustToUniversal keeps the parsed Z times in UTC instead of turning them into local
            // time.
            DateTime startTime = DateTime.Parse(start, null, System.Globalization.DateTimeStyles.AdjustToUniversal);
            EPGEvent show = new EPGEvent(1, "Show", "", "", startTime, startTime.AddHours(1), "U") { FirstRun = firstRun };
            // IsValid reads the candidate's start time and its cached event text, which carries
            // FirstRun.
            ScheduledRecording recording = new ScheduledRecording { StartTime = startTime, CachedEventDetails = show.ToString() };
            Assert.Equal(valid, Rule(extra).IsValid(recording));
        }

        [Fact]
        public void RulesAreSavedLoadedAndDeletedWithTheirFutureSchedules()
        {
            TestSetup.Clear("RECURRING_RECORDING", "SCHEDULED_RECORDING", "RECENTLY_DELETED");
            RecurringRecording rule = Rule("");
            // Saved as disabled, so the loaded copy must report Enabled false.
            rule.Enabled = false;
            rule.Save();
            RecurringRecording second = Rule("");
            second.Save();
            RecurringRecording loaded = RecurringRecording.LoadByOID(rule.OID);
            Assert.Equal(rule.MatchRules, loaded.MatchRules);
            Assert.False(loaded.Enabled);
            // A new rule's priority is expected to equal its OID.
            Assert.Equal(rule.OID, loaded.Priority);
            loaded.Name = "Renamed";
            loaded.Enabled = true;
            loaded.Save();
            // Saving the loaded copy updates the same row, so there are still only two rules.
            Assert.Equal(new[] { "Renamed", "Show" }, RecurringRecording.LoadAll(true).Select(r => r.Name));
            Assert.True(RecurringRecording.LoadAll().All(r => r.Enabled));

            DateTime now = TestSetup.UtcNowSeconds();
            ScheduledRecording future = ScheduledRecordingTests.Make("Future", RecordingStatus.STATUS_PENDING, now.AddDays(1), recurrence: rule.OID);
            ScheduledRecording past = ScheduledRecordingTests.Make("Past", RecordingStatus.STATUS_COMPLETED, now.AddDays(-1), recurrence: rule.OID, filename: "http://host/past.ts");
            // Of the manual recordings, only the one whose quality holds the rule's oid goes with it.
            ScheduledRecording manual = ScheduledRecordingTests.Make("Manual", RecordingStatus.STATUS_PENDING, now.AddDays(1));
            ScheduledRecording linked = ScheduledRecordingTests.Make("Linked", RecordingStatus.STATUS_PENDING, now.AddDays(1));
            // The cast stores the rule's OID in Quality. Nothing else ties this recording to the
            // rule.
            linked.Quality = (RecordingQuality)rule.OID;
            ScheduledRecording.Save(new List<ScheduledRecording> { future, past, manual, linked });
            RecentlyDeleted.AddRecentlyDeleted("UID-Future", 0, 2, now);
            RecentlyDeleted.AddRecentlyDeleted("pending", rule.OID, 0, now);
            RecentlyDeleted.AddRecentlyDeleted("kept", rule.OID, 2, now);

            // Deleting the rule removes its future recording and the linked manual one. The
            // completed Past recording and the unlinked Manual one stay, and of the recently
            // deleted entries only kept is left.
            rule.Delete();
            Assert.Null(RecurringRecording.LoadByOID(rule.OID));
            Assert.Equal(new[] { "Past" }, ScheduledRecording.LoadAllForRecurrenceOID(rule.OID).Select(r => r.Name));
            Assert.Equal(new[] { "Manual" }, ScheduledRecording.LoadAllForRecurrenceOID(0).Select(r => r.Name));
            Assert.Equal(new[] { "kept" }, RecentlyDeleted.GetRecentlyDeleted());
        }
    }
}
