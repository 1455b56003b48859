/*
 * Checks two database-backed stores: the recently-deleted list with its pending removal, age purge
 * and DeletionHistoryDays switch, and video-on-demand entries saved per source, read back and
 * serialized to JSON. Each test clears its table first, so rows from earlier runs don't count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Xunit;

namespace NUtility.Tests
{
    public class StoreTests
    {
        [Fact]
        public void RecentlyDeletedRowsAreAddedRemovedAndPurged()
        {
            TestSetup.Clear("RECENTLY_DELETED");
            SettingsHelper settings = SettingsHelper.GetInstance();
            RecentlyDeleted.AddRecentlyDeleted("pending", 3, 0, DateTime.Now);
            RecentlyDeleted.AddRecentlyDeleted("done", 3, 2, DateTime.Now, "<Event/>");
            RecentlyDeleted.AddRecentlyDeleted("other", 4, 0, DateTime.Now);
            // Inserted directly with a date 91 days back, one day past the 90-day history setting,
            // so PurgeOldDeletes removes it.
            TestSetup.Exec("insert into RECENTLY_DELETED (unique_identifier, create_date, recurrence_oid, status) values ('old', @p0, 3, 2)", DateTime.Now.AddDays(-91));
            Assert.Equal(new[] { "done", "old", "other", "pending" }, RecentlyDeleted.GetRecentlyDeleted().OrderBy(u => u));

            // Only "pending" goes here, being the status-0 row for recurrence 3; "done" has status
            // 2 and "other" belongs to recurrence 4.
            RecentlyDeleted.RemovePendingForRecurring(3);
            RecentlyDeleted.PurgeOldDeletes();
            Assert.Equal(new[] { "done", "other" }, RecentlyDeleted.GetRecentlyDeleted().OrderBy(u => u));

            // With the history length at 0 the add stores nothing, so the count stays 2; the
            // finally puts 90 back for later tests.
            settings.SetSetting("/Settings/Recording/DeletionHistoryDays", 0);
            try
            {
                RecentlyDeleted.AddRecentlyDeleted("ignored", 3, 2, DateTime.Now);
            }
            finally
            {
                settings.SetSetting("/Settings/Recording/DeletionHistoryDays", 90);
            }
            Assert.Equal(2, RecentlyDeleted.GetRecentlyDeleted().Count);
        }

        static VOD Entry(string name, string group)
        {
            // The trailing space in Name lets the Load asserts show it is trimmed.
            return new VOD { Name = name + " ", GroupName = group, URL = "http://host/" + name, Command = "play", Args = "-f", Description = "About " + name };
        }

        [Fact]
        public void VideoOnDemandEntriesAreReplacedPerSource()
        {
            TestSetup.Clear("VOD");
            VOD.SaveAll("first", new List<VOD> { Entry("Alpha", "Films"), Entry("Beta", "Series") });
            VOD.SaveAll("second", new List<VOD> { Entry("Gamma", "Films") });
            // Saving source "first" again replaces its Alpha and Beta with Delta and leaves Gamma
            // from "second", so no Series entry remains.
            VOD.SaveAll("first", new List<VOD> { Entry("Delta", "Films") });

            Assert.Equal(new[] { "Delta", "Gamma" }, VOD.LoadAll().Select(v => v.Name).OrderBy(n => n));
            VOD delta = VOD.LoadAll("Films").Single(v => v.Source == "first");
            Assert.Empty(VOD.LoadAll("Series"));

            VOD loaded = VOD.Load(delta.OID);
            Assert.Equal("Delta", loaded.Name);
            Assert.Equal("http://host/Delta", loaded.URL);
            Assert.Equal("play", loaded.Command);
            Assert.Equal("-f", loaded.Args);
            Assert.Equal("About Delta", loaded.Description);
            // ArtworkURL was never set yet reads back as an empty string, and an unknown OID gives
            // null.
            Assert.Equal("", loaded.ArtworkURL);
            Assert.Null(VOD.Load(99999));

            // In JSON the OID appears under the name ID, while URL, Command and Args are left out.
            string json = JsonConvert.SerializeObject(loaded);
            Assert.Contains("\"ID\":" + delta.OID, json);
            Assert.DoesNotContain("\"URL\"", json);
            Assert.DoesNotContain("Command", json);
            Assert.DoesNotContain("Args", json);
        }
    }
}
