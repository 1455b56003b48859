/*
 * Tests how ScheduledRecording is stored and loaded, and how it handles files. Each test starts
 * with empty recording and recently deleted tables and a fresh temporary show folder, and Dispose
 * switches off the three recording settings that some tests turn on. Make builds a one-hour
 * recording whose cached event text has event OID 42 and a unique ID of UID- plus the name. The
 * recurring rule tests use it too. Tests cover the load filters, pruning, list saves that roll
 * back as a whole, colour flags, what deletion remembers, missing video files and the metadata
 * XML.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace NUtility.Tests
{
    public class ScheduledRecordingTests : IDisposable
    {
        static readonly DateTime Now = TestSetup.UtcNowSeconds();
        readonly SettingsHelper settings = SettingsHelper.GetInstance();
        /// <summary>
        /// xUnit builds one instance per test, so every test gets its own folder. The constructor
        /// creates the show subfolder.
        /// </summary>
        readonly string folder = Directory.CreateTempSubdirectory("nutility-recordings-").FullName + "/show/";

        public ScheduledRecordingTests()
        {
            TestSetup.Clear("SCHEDULED_RECORDING", "RECENTLY_DELETED");
            Directory.CreateDirectory(folder);
        }

        /// <summary>
        /// xUnit calls Dispose after each test. Settings come from GetInstance, so any value left
        /// on would carry into later tests.
        /// </summary>
        public void Dispose()
        {
            settings.SetSetting("/Settings/Recording/NoRemoveWhenTreeMissing", false);
            settings.SetSetting("/Settings/Recording/ClientMode", false);
            settings.SetSetting("/Settings/Recording/StoreSeparateMetadataXml", false);
        }

        public static ScheduledRecording Make(string name, RecordingStatus status, DateTime start, int channel = 1, int recurrence = 0, string filename = "")
        {
            // OID 42 lets tests check that EventOID is read from the cached event text.
            EPGEvent show = new EPGEvent(channel, name, "Part 1", "About " + name, start, start.AddHours(1), "UID-" + name) { OID = 42 };
            return new ScheduledRecording
            {
                Name = name, Status = status, StartTime = start, EndTime = start.AddHours(1), ChannelOID = channel, CaptureSourceOID = channel,
                ChannelName = "Channel " + channel, RecurrenceOID = recurrence, Filename = filename, CachedEventDetails = show.ToString()
            };
        }

        static List<string> Names(List<ScheduledRecording> recordings)
        {
            // Sorting makes the asserts independent of the load order.
            return recordings.Select(r => r.Name).OrderBy(n => n).ToList();
        }

        [Fact]
        public void RecordingsAreSavedLoadedPrunedAndDeleted()
        {
            ScheduledRecording pending = Make("Pending", RecordingStatus.STATUS_PENDING, Now.AddHours(2));
            pending.Save();
            ScheduledRecording done = Make("Done", RecordingStatus.STATUS_COMPLETED, Now.AddDays(-1), filename: "http://host/done.ts");
            ScheduledRecording future = Make("Future", RecordingStatus.STATUS_PENDING, Now.AddDays(1), 2, 5);
            ScheduledRecording old = Make("Old", RecordingStatus.STATUS_COMPLETED, Now.AddDays(-30), 2, 5, "http://host/old.ts");
            // This recording started ten minutes ago and is still in progress, so it counts as not
            // finished.
            ScheduledRecording live = Make("Live", RecordingStatus.STATUS_IN_PROGRESS, Now.AddMinutes(-10));
            ScheduledRecording.Save(new List<ScheduledRecording> { done, future, old, live });
            Assert.True(pending.OID > 0 && live.OID > 0);

            Assert.Equal(new[] { "Done", "Future", "Live", "Old", "Pending" }, Names(ScheduledRecording.LoadAll()));
            // LoadAll(true) keeps the pending and in-progress recordings and leaves out the
            // completed ones.
            Assert.Equal(new[] { "Future", "Live", "Pending" }, Names(ScheduledRecording.LoadAll(true)));
            // The second argument filters on 2, which Make uses as both the channel and the
            // capture source.
            Assert.Equal(new[] { "Future", "Old" }, Names(ScheduledRecording.LoadAll(false, 2)));
            Assert.Equal(new[] { "Future" }, Names(ScheduledRecording.LoadAll(true, 2)));
            ScheduledRecording loaded = ScheduledRecording.LoadByOID(future.OID);
            Assert.Equal(future.StartTime, loaded.StartTime);
            Assert.Equal(42, loaded.EventOID);
            Assert.Null(ScheduledRecording.LoadByOID(99999));
            // The window catches Pending, starting at two hours, and Live, which began ten minutes
            // earlier and runs until fifty minutes from now.
            Assert.Equal(new[] { "Live", "Pending" }, Names(ScheduledRecording.LoadForDateRange(Now, Now.AddHours(3))));
            Assert.Equal(new[] { "Done", "Old" }, Names(ScheduledRecording.LoadCompleted()));
            // Done, from yesterday, is listed as new, while Old, thirty days back, is not.
            Assert.Equal(new[] { "Done" }, Names(ScheduledRecording.LoadWhatsNew()));
            Assert.Equal(new[] { "Pending" }, Names(ScheduledRecording.LoadPendingForChannel(1)));
            // Unlike the channel query, the capture source query also returns the in-progress
            // recording.
            Assert.Equal(new[] { "Live", "Pending" }, Names(ScheduledRecording.LoadPendingForCaptureSource(1)));
            Assert.Equal(new[] { "Old" }, Names(ScheduledRecording.LoadCompleteForRecurrenceOID(5)));
            Assert.Equal(new[] { "Future" }, Names(ScheduledRecording.LoadFutureForRecurrenceOID(5)));
            Assert.Equal(new[] { "Future", "Old" }, Names(ScheduledRecording.LoadAllForRecurrenceOID(5)));
            Assert.Equal(done.OID, ScheduledRecording.LoadFromFileName("http://host/done.ts").OID);
            // The setting reads true even with a false default, and the missing-file tests rely on
            // it.
            Assert.True(settings.GetSetting("/Settings/Recording/AutoRemoveMissingRecordings", false));

            // Only Old, thirty days back, is older than the seven-day cutoff.
            ScheduledRecording.PruneBefore(Now.AddDays(-7));
            Assert.Equal(new[] { "Done", "Future", "Live", "Pending" }, Names(ScheduledRecording.LoadAll()));
            done.Delete();
            Assert.Null(ScheduledRecording.LoadByOID(done.OID));
            // Deleting a completed recording records its event's unique ID as recently deleted.
            Assert.Equal(new[] { "UID-Done" }, RecentlyDeleted.GetRecentlyDeleted());
        }

        [Fact]
        public void AFailedSaveInAListRollsBackTheWholeList()
        {
            ScheduledRecording broken = Make("Broken", RecordingStatus.STATUS_PENDING, Now);
            // A null channel name makes the second save fail. The Good recording, saved before it
            // in the same list, is rolled back too.
            broken.ChannelName = null;
            ScheduledRecording.Save(new List<ScheduledRecording> { Make("Good", RecordingStatus.STATUS_PENDING, Now), broken });
            Assert.Empty(ScheduledRecording.LoadAll());

            // After the failure, later saves still work.
            Make("Later", RecordingStatus.STATUS_PENDING, Now).Save();
            Assert.Single(ScheduledRecording.LoadAll());
        }

        [Fact]
        public void ColoursAndResolvedStatusAreReadFromTheRow()
        {
            ScheduledRecording recording = Make("Flags", RecordingStatus.STATUS_RESOLVED, Now);
            recording.Save();
            // Colour columns read Y as true, while N and an empty value read as false.
            TestSetup.Exec("update SCHEDULED_RECORDING set red='Y', green='N', blue='' where oid=@p0", recording.OID);
            ScheduledRecording loaded = ScheduledRecording.LoadByOID(recording.OID);
            // A saved resolved status reads back as pending.
            Assert.Equal(RecordingStatus.STATUS_PENDING, loaded.Status);
            Assert.True(loaded.Red);
            Assert.False(loaded.Green || loaded.Yellow || loaded.Blue);
        }

        [Fact]
        public void DeleteRemembersOnlyCompletedOrRecurringPendingEvents()
        {
            Make("Manual", RecordingStatus.STATUS_PENDING, Now).Save();
            Make("Recurring", RecordingStatus.STATUS_PENDING, Now, recurrence: 3).Save();
            // A recording completed with error leaves no entry when deleted, just like the manual
            // pending one.
            Make("Failed", RecordingStatus.STATUS_COMPLETED_WITH_ERROR, Now, filename: "http://host/f.ts").Save();
            foreach (ScheduledRecording recording in ScheduledRecording.LoadAll())
                recording.Delete();
            Assert.Empty(ScheduledRecording.LoadAll());
            Assert.Equal(new[] { "UID-Recurring" }, RecentlyDeleted.GetRecentlyDeleted());
        }

        [Fact]
        public void MissingFilesAreRepointedOrRemovedWithTheirSideFiles()
        {
            // For moved.ts only an .mpg exists. For gone.ts only side files exist.
            File.WriteAllText(folder + "moved.mpg", "video");
            File.WriteAllText(folder + "gone.srt", "subtitles");
            File.WriteAllText(folder + "gone.txt", "notes");
            ScheduledRecording moved = Make("Moved", RecordingStatus.STATUS_COMPLETED, Now, filename: folder + "moved.ts");
            ScheduledRecording gone = Make("Gone", RecordingStatus.STATUS_COMPLETED, Now, filename: folder + "gone.ts");
            ScheduledRecording.Save(new List<ScheduledRecording> { moved, gone });

            // Loading points Moved at the .mpg with the same base name. It deletes Gone together
            // with its .srt and .txt files.
            List<ScheduledRecording> loaded = ScheduledRecording.LoadAll();
            Assert.Equal(new[] { "Moved" }, Names(loaded));
            Assert.Equal(folder + "moved.mpg", ScheduledRecording.LoadByOID(moved.OID).Filename);
            Assert.Null(ScheduledRecording.LoadByOID(gone.OID));
            Assert.False(File.Exists(folder + "gone.srt") || File.Exists(folder + "gone.txt"));
        }

        /// <summary>
        /// NoRemoveWhenTreeMissing keeps a recording whose folder tree does not exist, but not one
        /// in an existing folder. ClientMode keeps the recording even in an existing folder.
        /// </summary>
        [Theory]
        [InlineData("/Settings/Recording/NoRemoveWhenTreeMissing", "/nowhere/tree/show/gone.ts", true)]
        [InlineData("/Settings/Recording/NoRemoveWhenTreeMissing", "", false)]
        [InlineData("/Settings/Recording/ClientMode", "", true)]
        public void SettingsDecideWhetherAMissingFileIsRemoved(string setting, string filename, bool kept)
        {
            settings.SetSetting(setting, true);
            ScheduledRecording gone = Make("Gone", RecordingStatus.STATUS_COMPLETED, Now, filename: filename == "" ? folder + "gone.ts" : filename);
            gone.Save();
            // Loading is what triggers removal, so the count after LoadAll shows the outcome.
            Assert.Equal(kept, ScheduledRecording.LoadAll().Count == 1);
        }

        [Fact]
        public void MetadataIsDescribedAndStoredBesideTheVideo()
        {
            ScheduledRecording recording = Make("Show & Tell", RecordingStatus.STATUS_COMPLETED, Now, filename: folder + "show.ts");
            EPGEvent show = EPGEvent.Parse(recording.CachedEventDetails);
            show.Season = 2;
            show.Episode = 3;
            show.Genres.Add("Drama");
            recording.CachedEventDetails = show.ToString();

            // ToString builds the metadata XML. It escapes the ampersand and takes the season and
            // genre from the event text.
            string xml = recording.ToString();
            Assert.Contains("<filename>" + folder + "show.ts</filename>", xml);
            Assert.Contains("<title>Show &amp; Tell</title>", xml);
            Assert.Contains("<season>2</season>", xml);
            Assert.Contains("<genre>Drama</genre>", xml);
            Assert.Equal(42, recording.EventOID);
            // Without cached event text, EventOID is 0.
            Assert.Equal(0, new ScheduledRecording().EventOID);

            // With the setting off, StoreMetadata writes no file.
            recording.StoreMetadata();
            Assert.False(File.Exists(folder + "show.xml"));
            settings.SetSetting("/Settings/Recording/StoreSeparateMetadataXml", true);
            recording.StoreMetadata();
            // The file sits next to the video with its extension changed to .xml. It holds the
            // ToString text followed by a newline.
            Assert.Equal(xml + Environment.NewLine, File.ReadAllText(folder + "show.xml"));
        }
    }
}
