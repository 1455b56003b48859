/*
 * Tests the Channel store against the per-user database. It covers saving and loading channels
 * with their per-capture-source mappings, lookups by OID, capture source, tuning text and group,
 * the deletion rules, group membership, and icon lookup with its cache. Each test starts from
 * emptied channel, mapping, group and guide tables, so results depend only on what the test itself
 * saves. Helpers build DVB-T tuning XML and a channel with one mapping, and reduce lists to names
 * so that contents and order can be asserted together.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace NUtility.Tests
{
    public class ChannelTests
    {
        /// <summary>
        /// Only the frequency and the service id vary, so a LIKE pattern such as %200% picks out
        /// one channel.
        /// </summary>
        static string DvbT(int frequency, int sid)
        {
            return "<tuning><type>DVB-T</type><locator><frequency>" + frequency + "</frequency></locator><service_id>" + sid + "</service_id></tuning>";
        }

        /// <summary>
        /// Builds an unsaved channel with one mapping keyed by captureSource. The caller decides
        /// whether and how to save it.
        /// </summary>
        static Channel Make(string name, int number, int captureSource, string tuning)
        {
            Channel channel = new Channel { Name = name, Number = number };
            channel.SetChannelMapping(captureSource, new ChannelMapping(captureSource, number, tuning, 1));
            return channel;
        }

        static List<string> Names(IEnumerable<Channel> channels)
        {
            // The order of the loaded list is kept, so comparing these names asserts the order as
            // well.
            return channels.Select(c => c.Name).ToList();
        }

        /// <summary>
        /// xUnit creates a new instance for every test, so the tables are emptied before each one.
        /// </summary>
        public ChannelTests()
        {
            TestSetup.Clear("CHANNEL", "CHANNEL_MAPPING", "CHANNEL_GROUP", "CHANNEL_GROUP_NAME", "EPG_EVENT");
        }

        [Fact]
        public void DatabaseIsCopiedFromTheTemplateAndHouseKeepingRuns()
        {
            SettingsHelper settings = SettingsHelper.GetInstance();
            DatabaseHelper.GetInstance();
            // The user folder is joined to the file name with plain concatenation, so the folder
            // string has to end in a separator.
            Assert.True(File.Exists(settings.GetUserDataDirectory() + settings.GetDatabaseFilename()));

            Make("Alpha", 2, 1, DvbT(100, 1)).Save();
            Assert.Single(Channel.LoadAll());
            DatabaseHelper.GetInstance().DoHouseKeeping();
            // Housekeeping is checked only through the text it writes to the log.
            Assert.Contains("vacuuming done", TestSetup.ReadLog());
        }

        [Fact]
        public void ChannelsAreSavedLoadedAndDeleted()
        {
            Channel alpha = Make("Alpha", 2, 1, DvbT(100, 1));
            // Gives Alpha a second capture source. The fifth argument is the cached info that is
            // read back below.
            alpha.SetChannelMapping(2, new ChannelMapping(2, 2, "<tuning><type>EXTRA</type></tuning>", 1, "cached"));
            Channel beta = Make("Beta", 3, 1, DvbT(200, 2));
            Channel.SaveAll(new List<Channel> { alpha, beta });
            Channel movie = Make("Movie", 9, 2, "<tuning><url>film.mkv</url></tuning>");
            movie.Save();
            // Both SaveAll and Save must assign database OIDs to the objects passed in.
            Assert.True(alpha.OID > 0 && beta.OID > 0 && movie.OID > 0);

            List<Channel> all = Channel.LoadAll();
            Assert.Equal(new[] { "Alpha", "Beta", "Movie" }, Names(all));
            Assert.Equal(2, all[0].Mappings.Count);
            Assert.Equal("cached", all[0].GetChannelMapping(2).CachedInfo);
            Assert.Equal(DvbT(100, 1), all[0].GetChannelMapping(1).Tuning);
            Assert.Equal("Beta", Channel.LoadByOID(beta.OID).Name);
            // OID 0 yields a channel named VOD even though no row was saved for it. An unknown OID
            // yields null.
            Assert.Equal("VOD", Channel.LoadByOID(0).Name);
            Assert.Null(Channel.LoadByOID(99999));
            // Capture source 2 is held by Alpha's extra mapping and by Movie's only mapping.
            Assert.Equal(new[] { "Alpha", "Movie" }, Names(Channel.LoadForCaptureSource(2)));
            Assert.Equal(new[] { "Beta" }, Names(Channel.LoadForTuningLike(1, "%200%")));
            // The lookup takes the whole tuning text. It returns the owning channel with all its
            // mappings, or null when nothing matches.
            Channel fromTuning = Channel.LoadForFromTuning(DvbT(100, 1));
            Assert.Equal("Alpha", fromTuning.Name);
            Assert.Equal(2, fromTuning.Mappings.Count);
            Assert.Null(Channel.LoadForFromTuning("none"));

            beta.Name = "Beta Two";
            beta.Save();
            Assert.Equal("Beta Two", Channel.LoadByOID(beta.OID).Name);

            // Only Movie is removed. Alpha stays even though it also has a capture source 2
            // mapping.
            Channel.DeleteOnDemand();
            Assert.Equal(new[] { "Alpha", "Beta Two" }, Names(Channel.LoadAll()));
            // Removing one of two mappings leaves the channel in place. Removing the last one
            // deletes it, as the next test shows.
            alpha.DeleteMapping(2);
            Assert.Single(Channel.LoadByOID(alpha.OID).Mappings);
            beta.Delete();
            Assert.Equal(new[] { "Alpha" }, Names(Channel.LoadAll()));

            Channel gamma = Make("Gamma", 4, 3, DvbT(300, 3));
            Channel delta = Make("Delta", 5, 3, DvbT(400, 4));
            Channel.SaveAll(new List<Channel> { gamma, delta });
            // DeleteAll removes only the channels listed. DeleteAllMappings(3) then removes Delta,
            // whose only mapping was on source 3.
            Channel.DeleteAll(new List<Channel> { gamma });
            Assert.Equal(new[] { "Alpha", "Delta" }, Names(Channel.LoadAll()));
            Channel.DeleteAllMappings(3);
            Assert.Equal(new[] { "Alpha" }, Names(Channel.LoadAll()));
        }

        [Fact]
        public void DeletingTheLastMappingDeletesTheChannelAndItsGuide()
        {
            Channel alpha = Make("Alpha", 2, 1, DvbT(100, 1));
            alpha.Save();
            // Adds a guide event for the channel so the test can show that the event is deleted
            // together with the channel.
            TestSetup.InsertEvent(alpha.OID, "News", TestSetup.UtcNowSeconds(), TestSetup.UtcNowSeconds().AddHours(1), "U1");
            alpha.DeleteMapping(1);
            Assert.Empty(Channel.LoadAll());
            Assert.Empty(EPGEvent.LoadByName("News"));
        }

        [Fact]
        public void SavingAnExistingChannelReplacesOnlyTheMappingsItHolds()
        {
            Channel alpha = Make("Alpha", 2, 1, DvbT(100, 1));
            alpha.SetChannelMapping(2, new ChannelMapping(2, 2, DvbT(500, 5), 1));
            alpha.Save();
            // A fresh object with the saved OID and only a source 1 mapping stands in for an
            // edited channel.
            Channel edited = Make("Alpha", 2, 1, DvbT(150, 1));
            edited.OID = alpha.OID;
            edited.Save();

            List<Channel> all = Channel.LoadAll();
            Assert.Single(all);
            Assert.Equal(DvbT(150, 1), all[0].GetChannelMapping(1).Tuning);
            Assert.Equal(DvbT(500, 5), all[0].GetChannelMapping(2).Tuning);
            // The old source 1 tuning is gone, while the source 2 mapping the edit did not hold is
            // still there.
            Assert.Empty(Channel.LoadForTuningLike(1, "%100%"));
        }

        [Fact]
        public void ChannelGroupsKeepTheirMembers()
        {
            Channel.SaveAll(new List<Channel> { Make("Alpha", 2, 1, DvbT(100, 1)), Make("Beta", 3, 1, DvbT(200, 2)), Make("Gamma", 4, 1, DvbT(300, 3)) });
            List<Channel> all = Channel.LoadAll();

            Channel.AddGroupMembership("News", all[0]);
            Assert.Equal(new[] { "Alpha" }, Names(Channel.LoadForGroup("News")));
            // The order of the list passed in does not set the load order: Gamma, Beta goes in and
            // Beta, Gamma comes out.
            Channel.SaveGroupMemberships("Sport", new List<Channel> { all[2], all[1] });
            Assert.Equal(new[] { "Beta", "Gamma" }, Names(Channel.LoadForGroup("Sport")));
            // A null channel creates the group name with no members. RemoveUnusedGroups later
            // drops that name.
            Channel.AddGroupMembership("Empty", null);
            // The names come back sorted, and All Channels is present although it was never added.
            Assert.Equal(new[] { "All Channels", "Empty", "News", "Sport" }, Channel.GetChannelGroups());
            Channel.RemoveUnusedGroups();
            Assert.Equal(new[] { "All Channels", "News", "Sport" }, Channel.GetChannelGroups());
            // The All Channels group matches here in lower case and holds every channel.
            Assert.Equal(3, Channel.LoadForGroup("all channels").Count);

            // LoadByOID fills Groups itself. For a list from LoadAll, LoadGroups fills them.
            Assert.Equal(new[] { "News" }, Channel.LoadByOID(all[0].OID).Groups);
            List<Channel> reloaded = Channel.LoadAll();
            Channel.LoadGroups(reloaded);
            Assert.Equal(new[] { "Sport" }, reloaded[1].Groups);
            Assert.Empty(new Channel().Groups);

            Channel.RemoveGroupMembership("Sport", all[1]);
            Assert.Equal(new[] { "Gamma" }, Names(Channel.LoadForGroup("Sport")));
            // SaveGroupMemberships replaces the group's whole member list instead of adding to it.
            Channel.SaveGroupMemberships("Sport", new List<Channel> { all[0] });
            Assert.Equal(new[] { "Alpha" }, Names(Channel.LoadForGroup("Sport")));
            // Removing a group drops both its name and its memberships.
            Channel.RemoveChannelGroup("Sport");
            Assert.Equal(new[] { "All Channels", "News" }, Channel.GetChannelGroups());
            Assert.Empty(Channel.LoadForGroup("Sport"));
        }

        /// <summary>
        /// A stub loader that returns the path it is given, so the test can see which file was
        /// chosen.
        /// </summary>
        class FileNameLoader : ChannelIconLoader
        {
            public object Load(string filename)
            {
                return filename;
            }
        }

        [Fact]
        public void IconsAreFoundByTheCleanedNameAndCachedUntilCleared()
        {
            string folder = SettingsHelper.GetInstance().GetUserDataDirectory() + "media/channels/";
            // The name reduces to News 247: the colon and the slash are dropped and the trailing
            // space is trimmed.
            Channel news = new Channel { OID = 7001, Name = "News: 24/7 " };
            Channel quiet = new Channel { OID = 7002, Name = "Quiet" };
            File.WriteAllText(folder + "News 247.jpg", "jpg");
            File.WriteAllText(folder + "News 247.png", "png");
            // An empty file does not count as an icon.
            File.WriteAllText(folder + "Quiet.png", "");
            try
            {
                Channel.ClearIconCache();
                Assert.True(news.HasIcon());
                Assert.False(quiet.HasIcon());
                // With no loader set, Icon is null even though HasIcon is true.
                Assert.Null(news.Icon);

                Channel.channelIconLoader = new FileNameLoader();
                // When both files exist, the .png is chosen over the .jpg.
                Assert.Equal(folder + "News 247.png", news.Icon);
                File.Delete(folder + "News 247.png");
                // The path is cached, so deleting the file changes nothing until that channel's
                // cache entry is cleared.
                Assert.Equal(folder + "News 247.png", news.Icon);
                Channel.ClearIconCache(news);
                Assert.Equal(folder + "News 247.jpg", news.Icon);

                File.WriteAllText(folder + "Quiet.png", "png");
                // A negative answer is cached too, until the entry for that channel is cleared.
                Assert.False(quiet.HasIcon());
                Channel.ClearIconCache(quiet);
                Assert.True(quiet.HasIcon());
            }
            finally
            {
                // The loader and the cache are static, so they are reset here to keep later tests
                // unaffected.
                Channel.channelIconLoader = null;
                Channel.ClearIconCache();
                foreach (string file in Directory.GetFiles(folder))
                    File.Delete(file);
            }
        }
    }
}
