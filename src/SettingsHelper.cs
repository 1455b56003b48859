/*
 * Loads settings from an XML config file in the user data folder, creating it from a master copy
 * in the data folder when missing, empty or unparseable, and serves them through a single lazily
 * created instance. The constructor resolves the install, data and user-data folders, creates the
 * user-data subfolders, then loads the config. Reads go through a per-XPath cache filled on first
 * lookup and cleared on each reload; reads also check the file's write time at most every ten
 * seconds and reload on change. Writes update the in-memory document and cache, and Save writes
 * the document back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.IO;
using System.Globalization;
using System.Xml;
using System.Xml.Serialization;
using System.Diagnostics;
using System.Data.Common;

namespace NUtility
{
    /** 
	 * This class provides an abstract way to play nicely with configuration 
	 * settings across Windows and Linux
	 */ 
    public class SettingsHelper
    {
        private static string registryRoot = "NPVR";
        private static bool disableRegistryLookup = false;
        /// <summary>
        /// Database file name; the constructor leaves it alone, so SetDatabaseFilename works before
        /// or after the instance exists.
        /// </summary>
        private static string dbFileName = "npvr.db3";
        /// <summary>
        /// The constructor replaces these directory values, so the literals, and any value set
        /// through the static setters before the first GetInstance call, are overwritten.
        /// </summary>
        private static string dataDirectory = @"C:\Users\Public\NPVR-data\";
        private static string userDataDirectory = @"C:\Users\Public\NPVR-data\";
        private static string installDirectory = @"C:\Program Files\NPVR\";

        /// <summary>
        /// Created on the first GetInstance call and reused by every later call.
        /// </summary>
        private static SettingsHelper singleton;

        /// <summary>
        /// Maps an XPath to the string value last read, set or overridden for it; Reload swaps in
        /// an empty table, dropping overrides.
        /// </summary>
        private Hashtable settingsCache = new Hashtable();

        /// <summary>
        /// Replaced in the constructor from the skin setting; GetSkinDirectory recomputes it per
        /// call and falls back to this value only when that fails.
        /// </summary>
        private String skinDirectory = @"C:\Users\Public\NPVR-data\Skin\Default\";

        /// <summary>
        /// Live config document; Reload replaces it and leaves it null when loading fails.
        /// </summary>
        private XmlDocument doc;
        private string filename;
        private bool isFirstRun;
        private bool serviceInstance;

        /// <summary>
        /// Every XPath that missed the cache, in call order and with repeats after reloads;
        /// LogUsedSettings sorts and removes the repeats.
        /// </summary>
        private List<String> usedSettings = new List<String>();

        private SettingsHelper()
        {
            // A host without a managed entry assembly falls back to the folder the program runs from.
            installDirectory = Path.GetDirectoryName(Assembly.GetEntryAssembly()?.Location ?? AppContext.BaseDirectory);
            // Each folder path is kept with a trailing separator, so names can be appended by
            // plain concatenation.
            if (!installDirectory.EndsWith("" + Path.DirectorySeparatorChar))
                installDirectory = installDirectory + Path.DirectorySeparatorChar;

            bool devicehostwindows = false;
            if (Assembly.GetEntryAssembly() != null)
            {
                String exeLocation = Assembly.GetEntryAssembly().Location.ToLower();
                // When the entry executable lives in the client subfolder, the install root is one
                // level up: dropping the trailing separator, then cutting after the last
                // backslash, turns C:\A\client\ into C:\A\.
                if (exeLocation != null && exeLocation.Contains(@"client\nextpvr.exe")) // chop if client
                {
                    installDirectory = installDirectory.Substring(0, installDirectory.Length - 1);
                    installDirectory = installDirectory.Substring(0, installDirectory.LastIndexOf('\\') + 1);
                }

                // The device host flag changes only one thing: it silences the folder echo further
                // down.
                if (exeLocation != null && exeLocation.Contains(@"devicehostwindows.exe"))
                {
                    devicehostwindows = true;
                }
            }

            // An environment override wins; otherwise data lives in a data folder under the
            // install directory, created here if needed, with a creation failure only logged.
            dataDirectory = Environment.GetEnvironmentVariable("NEXTPVR_DATADIR");
            if (dataDirectory == null)
            {
                dataDirectory = installDirectory + "data" + Path.DirectorySeparatorChar;
                try
                {
                    if (!Directory.Exists(dataDirectory))
                    {
                        Directory.CreateDirectory(dataDirectory);
                        Console.WriteLine("Created data directory: " + dataDirectory);
                    }
                }
                catch (Exception)
                {
                    Logger.Error("Data directory does not exists...");
                }
            }
            if (!dataDirectory.EndsWith("" + Path.DirectorySeparatorChar))
                dataDirectory = dataDirectory + Path.DirectorySeparatorChar;

            // Without an override, Windows places user data in a fixed folder under the parent of
            // the shared documents folder, and other systems use a hidden dot folder in the home
            // directory.
            userDataDirectory = Environment.GetEnvironmentVariable("NEXTPVR_DATADIR_USERDATA");
            if (userDataDirectory == null)
            {
                if (RuntimePlatform.IsWindows())
                {
                    DirectoryInfo info = new DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments));
                    userDataDirectory = Path.Combine(info.Parent.FullName, "NPVR-data");

                    if (!userDataDirectory.EndsWith("" + Path.DirectorySeparatorChar))
                        userDataDirectory = userDataDirectory + Path.DirectorySeparatorChar;

                }
                else
                {
                    String homeDir = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                    if (!homeDir.EndsWith("" + Path.DirectorySeparatorChar))
                        homeDir = homeDir + Path.DirectorySeparatorChar;

                    userDataDirectory = homeDir + ".NPVR-data";
                }
            }

            // Applies to an override value too, which may arrive without a separator.
            if (!userDataDirectory.EndsWith("" + Path.DirectorySeparatorChar))
                userDataDirectory = userDataDirectory + Path.DirectorySeparatorChar;

            EnsureExists(userDataDirectory);
            EnsureExists(userDataDirectory + "logs");
            EnsureExists(userDataDirectory + "media");
            EnsureExists(userDataDirectory + "media" + Path.DirectorySeparatorChar + "shows");
            EnsureExists(userDataDirectory + "media" + Path.DirectorySeparatorChar + "channels");
            EnsureExists(userDataDirectory + "scripts");
            EnsureExists(userDataDirectory + "web");
            EnsureExists(userDataDirectory + "web" + Path.DirectorySeparatorChar + "temp");

            // Publishing the resolved path lets later lookups of the variable in this process, and
            // in processes it starts, see the same folder; an existing value is left alone.
            if (Environment.GetEnvironmentVariable("NEXTPVR_DATADIR_USERDATA") == null)
            {
                Environment.SetEnvironmentVariable("NEXTPVR_DATADIR_USERDATA", userDataDirectory);
            }

            if (!devicehostwindows)
            {
                if (Logger.LoggingEnabled())
                {
                    Console.WriteLine("NEXTPVR_INSTALLDIR " + installDirectory);
                    Console.WriteLine("NEXTPVR_DATADIR " + dataDirectory);
                    Console.WriteLine("NEXTPVR_DATADIR_USERDATA " + userDataDirectory);
                }
            }

            // CheckConfigExists runs first and already replaces an empty or missing config, so the
            // Reload that follows normally starts from an existing file.
            CheckConfigExists();
            Reload();

            // A failing skin lookup does not stop construction; skinDirectory then keeps its
            // default.
            try
            {
                string defaultSkin = GetSetting("/Settings/Skin", "Default");
                string currentSkin = Remembered.GetValue("Skin", defaultSkin, userDataDirectory);
                skinDirectory = dataDirectory + "skin" + Path.DirectorySeparatorChar + currentSkin + Path.DirectorySeparatorChar;
            }
            catch (Exception)
            {

            }

        }

        /// <summary>
        /// Creates one folder if it is absent; any failure is logged at debug level and swallowed,
        /// so construction continues regardless.
        /// </summary>
        private static void EnsureExists(String directory)
        {
            try
            {
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                    Console.WriteLine(directory);
                }
            }
            catch (Exception)
            {
                Logger.Debug("Failed to create: " + directory);
            }
        }

        /// <summary>
        /// The first call builds the instance, and the constructor's folder and config work happens
        /// then.
        /// </summary>
        public static SettingsHelper GetInstance()
        {
            if (singleton == null)
                singleton = new SettingsHelper();

            return singleton;
        }

        public static void DisableRegistryLookup()
        {
            SettingsHelper.disableRegistryLookup = true;
        }

        /// <summary>
        /// Builds the local settings page address, taking the scheme from /Protocol with http as
        /// the default.
        /// </summary>
        public String GetSettingsURL()
        {
            SettingsHelper settings = SettingsHelper.GetInstance();
            String url = settings.GetSetting("/Protocol", "http") + "://localhost:62861/settings.html";
            return url;
        }

        /// <summary>
        /// Both start at construction time; Reload resets them to the file's UTC write time and the
        /// current time.
        /// </summary>
        DateTime lastFileCheckTime = DateTime.Now;
        DateTime lastFileWriteTime = DateTime.Now;

        /// <summary>
        /// Checks the file at most once per ten seconds. It reloads only when the file's write time
        /// is more than five seconds past the recorded one: with recorded time T, a write at T+4s
        /// is ignored and one at T+6s reloads. A Save made more than five seconds after the last
        /// load also counts as a change.
        /// </summary>
        private void CheckForConfigUpdate()
        {
            if (lastFileCheckTime.AddSeconds(10) < DateTime.Now)
            {
                FileInfo fileInfo = new FileInfo(filename);
                if (lastFileWriteTime.AddSeconds(5) < fileInfo.LastWriteTimeUtc)
                {
                    // Reload clears the cache, so the MVP mode flag and the client identifier are
                    // captured first and written back afterwards; every other cache-only override
                    // is lost.
                    bool mvpmode = false;
                    if (settingsCache.ContainsKey("/MVPMode") && (string)settingsCache["/MVPMode"] == "true")
                    {
                        mvpmode = true;
                    }

                    string mac = null;
                    if (settingsCache.ContainsKey("/ClientIdentifier"))
                    { // save clientIdentifier so as to not need reregister
                        mac = (string)settingsCache["/ClientIdentifier"];
                    }

                    // something has changed, lets reload
                    this.Reload();
                    if (mvpmode)
                    {
                        // SetSetting with true stores the lowercase "true" that the check above
                        // looks for.
                        GetInstance().SetSetting("/MVPMode", true);
                    }
                    if (mac != null)
                    {
                        GetInstance().SetSetting("/ClientIdentifier", mac);
                    }
                    lastFileWriteTime = fileInfo.LastWriteTimeUtc;
                }
                lastFileCheckTime = DateTime.Now;
            }

        }

        public void SetServiceInstance()
        {
            this.serviceInstance = true;
        }

        /// <summary>
        /// True after SetServiceInstance, or when the app domain's friendly name, in lower case,
        /// contains the service marker.
        /// </summary>
        public bool IsServiceInstance()
        {
            if (this.serviceInstance || AppDomain.CurrentDomain.FriendlyName.ToLower().Contains("nrecord"))
                return true;

            return false;
        }

        /// <summary>
        /// Called only from the constructor: an empty config is deleted and a missing one is copied
        /// from the data folder's master, setting isFirstRun; errors go to the console, not the
        /// logger.
        /// </summary>
        private void CheckConfigExists()
        {
            String filename = GetUserDataDirectory() + "config.xml";
            try
            {
                // check if the config file is zero bytes, move it away. A new one will be created
                if (File.Exists(filename))
                {
                    if (new FileInfo(filename).Length == 0)
                    {
                        Console.WriteLine("config.xml is zero bytes long. Deleting to allow a new one to be created...");
                        File.Delete(filename);
                    }
                }

                if (!File.Exists(filename))
                {
                    Console.WriteLine("Config.xml does not exists. Creating it from master.");
                    isFirstRun = true;
                    File.Copy(GetDataDirectory() + "Config-master-dont-edit.xml", filename);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Unexpected error checking config.xml: " + e.ToString());
            }
        }

        /// <summary>
        /// Reloads config.xml into a fresh document and cache, repeating the empty and missing
        /// checks. A parse failure moves the file aside and loads the master; if anything still
        /// fails, the error is logged and doc is null. Only an empty file found here records
        /// /Settings/Error, and the logging level is refreshed only on reloads after the first.
        /// </summary>
        public void Reload()
        {
            String filename = GetUserDataDirectory() + "config.xml";
            try
            {
                bool zerobytes = false;
                bool alreadyloaded = false;
                if (doc != null) {
                    alreadyloaded = true;
                }
                if (File.Exists(filename))
                {
                    // check if the config file is zero bytes, move it away. A new one will be created
                    if (new FileInfo(filename).Length == 0)
                    {
                        File.Delete(filename);
                        zerobytes = true;
                    }
                }

                if (!File.Exists(filename))
                {
                    isFirstRun = true;
                    File.Copy(GetDataDirectory() + "Config-master-dont-edit.xml", filename);
                }

                doc = new XmlDocument();

                try
                {
                    doc.Load(filename);
                }
                catch (Exception)
                {
                    // An unparseable config is kept as config-broken.xml, replacing any earlier
                    // broken copy, and replaced by the master.
                    File.Move(filename, filename.Replace(".xml", "-broken.xml"), true);
                    File.Copy(GetDataDirectory() + "Config-master-dont-edit.xml", filename);
                    doc.Load(filename);
                }

                this.filename = filename;
                settingsCache = new Hashtable();
                FileInfo fileInfo = new FileInfo(this.filename);
                // Recording the write time here keeps CheckForConfigUpdate from treating this load
                // as a change.
                lastFileWriteTime = fileInfo.LastWriteTimeUtc;
                lastFileCheckTime = DateTime.Now;
                if (zerobytes)
                {
                    // SetSetting puts the message into the document only if the master has that
                    // node; otherwise it lives in the cache alone.
                    GetInstance().SetSetting("/Settings/Error", "Config.xml was zero bytes long. A new file has been created.");
                }
                if (alreadyloaded) {
                    Logger.ReloadLoggingLevel();
                }
            }
            catch (Exception e)
            {
                Logger.Error("Unexpected error loading (" + filename + "): " + e.ToString());
                doc = null;
            }
        }

        /// <summary>
        /// True when either the constructor's check or a reload copied the master into place.
        /// </summary>
        public bool IsFirstRun()
        {
            return isFirstRun;
        }

        public string GetDataDirectory()
        {
            return dataDirectory;
        }

        public string GetUserDataDirectory()
        {
            return userDataDirectory;
        }

        /// <summary>
        /// Static, but the constructor overwrites dataDirectory, so only calls after the first
        /// GetInstance call last; a missing trailing separator is added.
        /// </summary>
        public static void SetDataDirectory(string directory)
        {
            if (!directory.EndsWith("" + Path.DirectorySeparatorChar))
                directory = directory + Path.DirectorySeparatorChar;
            dataDirectory = directory;
        }

        public static void SetRegistryRoot(string keyName)
        {
            registryRoot = keyName;
        }

        /// <summary>
        /// Like SetDataDirectory, a call made before the first GetInstance call is overwritten by
        /// the constructor.
        /// </summary>
        public static void SetInstallDirectory(string directory)
        {
            if (!directory.EndsWith("" + Path.DirectorySeparatorChar))
                directory = directory + Path.DirectorySeparatorChar;
            installDirectory = directory;
        }

        public static void SetDatabaseFilename(string databaseFileName)
        {
            dbFileName = databaseFileName;
        }

        public string GetDatabaseFilename()
        {
            return dbFileName;
        }

        public string GetInstallDirectory()
        {
            return installDirectory;
        }

        /// <summary>
        /// Recomputes the path on each call from the /Settings/Skin setting and the remembered skin
        /// choice, so overrides show up at once; on any exception it returns the stored
        /// skinDirectory.
        /// </summary>
        public string GetSkinDirectory()
        {
            String ret = skinDirectory;
            try
            {
                string defaultSkin = GetSetting("/Settings/Skin", "Default");
                string currentSkin = Remembered.GetValue("Skin", defaultSkin, userDataDirectory);
                ret = dataDirectory + "skin" + Path.DirectorySeparatorChar + currentSkin + Path.DirectorySeparatorChar;
            }
            catch (Exception)
            {

            }
            return ret;
        }

        /// <summary>
        /// Answers from the cache first; on a miss it records the XPath as used, reads the first
        /// matching node's text, and caches the result. The default itself is cached for a missing
        /// node, so a later call with another default still gets the first one: GetSetting(x, "a")
        /// then GetSetting(x, "b") returns "a" both times.
        /// </summary>
        public string GetSetting(string xpath, string defaultValue)
        {
            // With MVP mode cached as "true", animation is reported off before the cache or the
            // file is consulted.
            if (xpath == "/Settings/General/EnableAnimation" && settingsCache.ContainsKey("/MVPMode") && (string)settingsCache["/MVPMode"] == "true")
                return "false";

            CheckForConfigUpdate();

            if (settingsCache.Contains(xpath))
                return (string)settingsCache[xpath];

            string value = defaultValue;

            usedSettings.Add(xpath);
            XmlNode node = doc.SelectSingleNode(xpath);
            if (node != null)
                value = node.InnerText;

            settingsCache[xpath] = value;
            return value;
        }

        /// <summary>
        /// The default goes through the string lookup as text and is parsed back; a value int.Parse
        /// rejects is logged and the default is returned.
        /// </summary>
        public int GetSetting(string xpath, int defaultValue)
        {
            int value = defaultValue;

            try
            {
                value = int.Parse(this.GetSetting(xpath, defaultValue.ToString()));
            }
            catch (Exception e)
            {
                Logger.Error("Unexpected error parsing int setting: " + e.ToString());
                return defaultValue;
            }

            return value;
        }

        /// <summary>
        /// A value float.Parse rejects is logged and the default is returned.
        /// </summary>
        public float GetSetting(string xpath, float defaultValue)
        {
            float value = defaultValue;

            try
            {
                // The stored value and the default are both read and written invariantly.
                value = float.Parse(this.GetSetting(xpath, defaultValue.ToString(NumberFormatInfo.InvariantInfo)), NumberFormatInfo.InvariantInfo);
            }
            catch (Exception e)
            {
                Logger.Error("Unexpected error parsing int setting: " + e.ToString());
                return defaultValue;
            }

            return value;
        }

        /// <summary>
        /// Only exact lowercase "true" and "false" count. A missing node caches the default's
        /// ToString form, "True" or "False", which matches neither, so the default is returned; a
        /// stored "TRUE" also yields the default.
        /// </summary>
        public bool GetSetting(string xpath, bool defaultValue)
        {
            bool value = defaultValue;

            try
            {
                string valueStr = this.GetSetting(xpath, defaultValue.ToString());

                if (valueStr == "true")
                {
                    value = true;
                }
                else if (valueStr == "false")
                {
                    value = false;
                }
                else
                {
                    value = defaultValue;
                }
            }
            catch (Exception e)
            {
                Logger.Error("Unexpected error parsing int setting: " + e.ToString());
                return defaultValue;
            }

            return value;
        }

        /// <summary>
        /// Writes to config.xml.new, keeps the previous file as config.xml.old, then moves the new
        /// file into place; errors are logged, and a failed save leaves the file as it was.
        /// </summary>
        public void Save()
        {
            // Only Save takes this lock, so it keeps concurrent saves from interleaving the
            // three-file swap but does not cover the getters or setters.
            lock (this)
            {
                try
                {
                    String filename = GetUserDataDirectory() + "config.xml";

                    if (File.Exists(filename + ".new"))
                    {
                        File.Delete(filename + ".new");
                    }
                    doc.Save(filename + ".new");
                    if (File.Exists(filename + ".old"))
                    {
                        File.Delete(filename + ".old");
                    }
                    File.Move(filename, filename + ".old");
                    File.Move(filename + ".new", filename);
                }
                catch (Exception e)
                {
                    Logger.Error("Unexpected error saving settings: " + e.ToString());
                }
            }
        }

        /// <summary>
        /// Dropping the cache entry makes the next GetSetting read the document again; it also
        /// drops values cached by SetSetting or by earlier reads.
        /// </summary>
        public void RemoveOverride(String xpath)
        {
            if (settingsCache.ContainsKey(xpath))
                settingsCache.Remove(xpath);
        }

        /// <summary>
        /// Changes only the cache, never the document, so Save does not persist the value and the
        /// next reload discards it. The skin path is matched without regard to case.
        /// </summary>
        public void SetOverride(string xpath, string settingValue)
        {
            settingsCache[xpath] = settingValue;
            if (xpath.ToLower() == "/settings/skin")
            {
                skinDirectory = dataDirectory + "skin" + Path.DirectorySeparatorChar + settingValue + Path.DirectorySeparatorChar;
            }
        }

        /// <summary>
        /// The document changes only when the node already exists; a setting with no node is held
        /// in the cache alone, so Save leaves it out and a reload forgets it.
        /// </summary>
        public void SetSetting(string xpath, string settingValue)
        {
            XmlNode node = doc.SelectSingleNode(xpath);

            if (node != null)
                node.InnerText = settingValue;

            settingsCache[xpath] = settingValue;
        }

        /// <summary>
        /// Writes lowercase "true" or "false", the only forms the bool getter accepts.
        /// </summary>
        public void SetSetting(string xpath, bool settingValue)
        {
            if (settingValue)
                this.SetSetting(xpath, "true");
            else
                this.SetSetting(xpath, "false");
        }

        /// <summary>
        /// Bypasses the cache: edits to the returned node change the document, but a value already
        /// cached for that XPath stays until a reload or SetSetting.
        /// </summary>
        public XmlNode GetSettingsNode(string xpath)
        {
            CheckForConfigUpdate();
            return doc.SelectSingleNode(xpath);
        }

        public XmlNodeList GetSettingsNodes(string xpath)
        {
            CheckForConfigUpdate();
            return doc.SelectNodes(xpath);
        }


        /// <summary>
        /// Builds a trimmed copy of the config by copying, for each used setting, the first
        /// matching open or close tag line in the data-folder Config-master-dont-edit.xml;
        /// settings are sorted so each section is opened once.
        /// </summary>
        public String LogUsedSettings()
        {
            if (usedSettings.Count > 0)
            {
                Logger.Debug("Used Settings:");
                usedSettings.Sort();
                String[] lines = File.ReadAllLines(GetDataDirectory() + "Config-master-dont-edit.xml");
                String outFilename = GetDataDirectory() + "Config-master-dont-edit-trimmed.xml";
                StreamWriter file = File.CreateText(outFilename);
                file.WriteLine("<Settings>");
                List<String> done = new List<String>();
                String last = "";
                // Sorting puts settings of the same section next to each other, and done skips
                // repeats, so each run of a section is opened and closed once.
                foreach (String setting in usedSettings)
                {
                    if (!done.Contains(setting))
                    {
                        done.Add(setting);
                        Logger.Debug(setting);
                        // The section is the next-to-last path part and the tag is the last:
                        // /Settings/General/EnableAnimation gives section General and tag
                        // EnableAnimation.
                        String[] bits = setting.Split('/');
                        String sect = bits[bits.Length - 2];
                        // A setting directly under the root would make the root its section; the
                        // placeholder name keeps the root's own tags from being searched as a
                        // section.
                        if (sect == "Settings") // should not happen
                            sect = "sdsdsd";

                        // Each search copies only the first master line containing the tag, so a
                        // tag name used in several sections always yields its first occurrence.
                        // For the first section last is empty, and the close search looks for
                        // "</>".
                        if (sect != last)
                        {
                            // close last
                            foreach (String v in lines)
                            {
                                if (v.Contains("</" + last + ">"))
                                {
                                    file.WriteLine(v);
                                    break;
                                }
                            }
                            // new section
                            foreach (String v in lines)
                            {
                                if (v.Contains("<" + sect + ">"))
                                {
                                    file.WriteLine(v);
                                    break;
                                }
                            }
                            last = sect;
                        }
                        // write section 
                        String t = setting.Substring(setting.LastIndexOf('/') + 1);
                        foreach (String v in lines)
                        {
                            if (v.Contains("<" + t + ">"))
                            {
                                file.WriteLine(v);
                                break;
                            }
                        }

                    }
                }
                // Closes the final section.
                foreach (String v in lines)
                {
                    if (v.Contains("</" + last + ">"))
                    {
                        file.WriteLine(v);
                        break;
                    }
                }
                file.WriteLine("</Settings>");

                file.Close();
                return outFilename;
            }
            // Null means no setting has been read yet, and no file is written.
            return null;
        }

        /// <summary>
        /// Returns the live document; Reload swaps in a new one, so a held reference stops seeing
        /// later reloads.
        /// </summary>
        public XmlDocument GetBackingDocument()
        {
            return doc;
        }

        public void SetSetting(string xpath, int settingValue)
        {
            SetSetting(xpath, settingValue.ToString());
        }

        /// <summary>
        /// Takes the text inside the parentheses of the culture's English name, e.g. "English
        /// (United States)" gives "United States"; a name without parentheses gives "".
        /// </summary>
        public string GetCountryName()
        {
            String name = CultureInfo.CurrentCulture.EnglishName;
            if (name.IndexOf('(') == -1)
                return "";
            return name.Substring(name.IndexOf('(') + 1, name.LastIndexOf(')') - name.IndexOf('(') - 1);
        }
    }
}
