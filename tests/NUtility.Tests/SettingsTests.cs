/*
 * Exercises the shared settings instance against the user folder that TestSetup points at a
 * temporary directory. The tests cover first-use folders, typed reads with defaults, save and
 * reload, overrides, skin lookup, recovery from a broken config, the trimmed config of settings
 * read, and log levels. All tests share the same instance and files, so any test that changes a
 * value, override or file puts it back, or later tests would see the change.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;
using Xunit;

namespace NUtility.Tests
{
    public class SettingsTests
    {
        /// <summary>
        /// Expected paths are built with the platform separator, so the asserts hold on any
        /// operating system.
        /// </summary>
        static readonly char Sep = Path.DirectorySeparatorChar;
        readonly SettingsHelper settings = SettingsHelper.GetInstance();

        [Fact]
        public void FirstUseCreatesTheFolderTreeAndConfigAndSettingsKeepTheirValues()
        {
            // The returned directory ends in a separator, so subfolders and files below are joined
            // by plain concatenation.
            string user = settings.GetUserDataDirectory();
            Assert.Equal(TestSetup.UserFolder + Sep, user);
            foreach (string folder in new[] { "logs", "media/shows", "media/channels", "scripts", "web/temp" })
                Assert.True(Directory.Exists(user + folder), folder);
            Assert.True(File.Exists(user + "config.xml"));

            // Each read passes a default that differs from the value in the created config, so a
            // match proves the file was read; the Nowhere paths prove the default comes back for
            // absent nodes.
            Assert.Equal("DEBUG", settings.GetSetting("/Settings/General/LogLevel", "INFO"));
            Assert.Equal("fallback", settings.GetSetting("/Settings/Nowhere/Text", "fallback"));
            Assert.Equal(90, settings.GetSetting("/Settings/Recording/DeletionHistoryDays", 1));
            Assert.Equal(90f, settings.GetSetting("/Settings/Recording/TimeSlotMinutes", 1f));
            Assert.Equal(2.5f, settings.GetSetting("/Settings/Nowhere/Float", 2.5f));
            Assert.True(settings.GetSetting("/Settings/Recording/AutoRemoveMissingRecordings", false));
            Assert.True(settings.GetSetting("/Settings/Nowhere/Bool", true));

            // The value is saved and read back after Reload, then set back to 7 and saved again,
            // because the trimmed-config test expects WhatsNewDays to read 7.
            settings.SetSetting("/Settings/Recording/WhatsNewDays", 12);
            settings.Save();
            settings.Reload();
            Assert.Equal(12, settings.GetSetting("/Settings/Recording/WhatsNewDays", 7));
            settings.SetSetting("/Settings/Recording/WhatsNewDays", 7);
            settings.Save();
            settings.Reload();

            // An override wins over the file value while it is set; once it is removed, the file
            // value, which reads as false, is seen again.
            settings.SetOverride("/Settings/Recording/ClientMode", "true");
            Assert.True(settings.GetSetting("/Settings/Recording/ClientMode", false));
            settings.RemoveOverride("/Settings/Recording/ClientMode");
            Assert.False(settings.GetSetting("/Settings/Recording/ClientMode", true));
        }

        [Fact]
        public void SkinDirectoryFollowsTheRememberedSkinElseTheSkinSetting()
        {
            string skins = settings.GetDataDirectory() + "skin" + Sep;
            string remembered = settings.GetUserDataDirectory() + "remembered.xml";
            try
            {
                Assert.Equal(skins + "Default" + Sep, settings.GetSkinDirectory());
                File.WriteAllText(remembered, "<Remembered><Skin>Blue</Skin></Remembered>");
                Assert.Equal(skins + "Blue" + Sep, settings.GetSkinDirectory());
                // A remembered file without a Skin element falls back to the /Settings/Skin value,
                // here overridden to Green.
                File.WriteAllText(remembered, "<Remembered><Other>Red</Other></Remembered>");
                settings.SetOverride("/Settings/Skin", "Green");
                Assert.Equal(skins + "Green" + Sep, settings.GetSkinDirectory());
            }
            finally
            {
                // Removed even when an assert fails, so later tests see the default skin.
                File.Delete(remembered);
                settings.RemoveOverride("/Settings/Skin");
            }
        }

        [Fact]
        public void UnparseableOrMissingValuesGiveTheFirstDefault()
        {
            // Neither "twelve", an empty string nor the capitalised "True" is taken as a value, so
            // each read returns the default it was given, as the two Bool reads with opposite
            // defaults show.
            settings.SetOverride("/Settings/Test/Int", "twelve");
            settings.SetOverride("/Settings/Test/Float", "");
            settings.SetOverride("/Settings/Test/Bool", "True");
            Assert.Equal(4, settings.GetSetting("/Settings/Test/Int", 4));
            Assert.Equal(1.5f, settings.GetSetting("/Settings/Test/Float", 1.5f));
            Assert.False(settings.GetSetting("/Settings/Test/Bool", false));
            Assert.True(settings.GetSetting("/Settings/Test/Bool", true));

            // A missing node caches the default it was first read with.
            Assert.Equal("first", settings.GetSetting("/Settings/Test/Missing", "first"));
            Assert.Equal("first", settings.GetSetting("/Settings/Test/Missing", "second"));

            // A missing float keeps its default where the decimal separator is a comma.
            CultureInfo culture = CultureInfo.CurrentCulture;
            // The clone is writable and differs from the invariant culture only in its decimal
            // separator.
            CultureInfo comma = (CultureInfo)CultureInfo.InvariantCulture.Clone();
            comma.NumberFormat.NumberDecimalSeparator = ",";
            CultureInfo.CurrentCulture = comma;
            try
            {
                Assert.Equal(2.5f, settings.GetSetting("/Settings/Test/CommaFloat", 2.5f));
            }
            finally
            {
                // Restored so that number formatting in later tests is unaffected.
                CultureInfo.CurrentCulture = culture;
            }
        }

        /// <summary>
        /// The content is written over config.xml; left names the file expected to exist
        /// afterwards, so only the malformed case must leave config-broken.xml behind.
        /// </summary>
        [Theory]
        [InlineData("", "config.xml")]
        [InlineData("<Settings><General>", "config-broken.xml")]
        public void ReloadReplacesAnEmptyOrBrokenConfigWithTheMaster(string content, string left)
        {
            string config = settings.GetUserDataDirectory() + "config.xml";
            // A broken copy from an earlier run is deleted, so the final existence check proves
            // that this run made it.
            File.Delete(settings.GetUserDataDirectory() + "config-broken.xml");
            // The second time, a broken copy from the first is already there.
            for (int i = 0; i < 2; i++)
            {
                File.WriteAllText(config, content);
                settings.Reload();
                // After each Reload the config holds the same text as the master file in the data
                // directory.
                Assert.Equal(File.ReadAllText(settings.GetDataDirectory() + "Config-master-dont-edit.xml"), File.ReadAllText(config));
            }
            Assert.True(File.Exists(settings.GetUserDataDirectory() + left));
            Assert.Equal("DEBUG", settings.GetSetting("/Settings/General/LogLevel", "none"));
        }

        [Fact]
        public void LogUsedSettingsWritesTheTrimmedConfigOfTheSettingsRead()
        {
            // Reloading first gives a known config; the two reads below are what the trimmed file
            // is expected to hold.
            settings.Reload();
            settings.GetSetting("/Settings/Recording/WhatsNewDays", 7);
            settings.GetSetting("/Settings/General/LogLevel", "DEBUG");
            string trimmed = settings.LogUsedSettings();
            Assert.Equal(settings.GetDataDirectory() + "Config-master-dont-edit-trimmed.xml", trimmed);
            XmlDocument doc = new XmlDocument();
            doc.Load(trimmed);
            Assert.Equal("7", doc.SelectSingleNode("/Settings/Recording/WhatsNewDays").InnerText);
            Assert.Equal("DEBUG", doc.SelectSingleNode("/Settings/General/LogLevel").InnerText);
        }

        [Fact]
        public void LoggerWritesLevelledLinesAndFollowsTheLogLevelSetting()
        {
            // A fresh token makes each line unique, so text from earlier runs in the same log
            // can't match.
            string token = Guid.NewGuid().ToString("N");
            settings.SetSetting("/Settings/General/LogLevel", "WARN");
            // ReloadLoggingLevel follows each change so the logger uses the new level; at WARN the
            // Info line is dropped.
            Logger.ReloadLoggingLevel();
            Logger.Info("info " + token);
            Logger.Warn("warn " + token);
            settings.SetSetting("/Settings/General/LogLevel", "DEBUG");
            Logger.ReloadLoggingLevel();
            Logger.Debug("debug " + token);

            // ReadLog flushes the logger first and opens the file with shared read-write access
            // while the logger still holds it.
            string log = TestSetup.ReadLog();
            Assert.DoesNotContain("info " + token, log);
            // Each line is expected as [LEVEL][digits], a tab, then the message.
            Assert.Matches(@"\[WARN\]\[\d+\]\twarn " + token, log);
            Assert.Matches(@"\[DEBUG\]\[\d+\]\tdebug " + token, log);
        }
    }
}
