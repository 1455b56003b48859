/*
 * Maps rows of the SCHEDULED_RECORDING table to ScheduledRecording objects and back through
 * DatabaseHelper. The public Load methods only compose a where clause for the private Load, which
 * reads the rows and, unless fastLoad or settings turn it off, checks each completed recording's
 * file on disk. A missing file is either swapped for a sibling with another video extension, which
 * is saved back, or its row and side files are deleted and it is left out of the result. Save
 * inserts when oid is 0 and updates otherwise. ToString renders the metadata XML that
 * StoreMetadata may write beside the recording.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Xml;
using System.Security;
using System.Data.Common;
using System.Data;

using Newtonsoft.Json;

namespace NUtility
{
    /// <summary>
    /// One SCHEDULED_RECORDING row held in memory; the object is not tied to a connection, so
    /// changes reach the table only through Save.
    /// </summary>
    public class ScheduledRecording
    {
        /// <summary>
        /// Starts empty rather than null, so Save derives a name from the event details only when a
        /// caller sets Name to null.
        /// </summary>
        private string name = "";
        private int oid;
        private string filename = "";
        private RecordingStatus status;
        private RecordingQuality quality;
        /// <summary>
        /// These padding defaults apply only to objects built in code; Load overwrites both
        /// paddings with the stored values.
        /// </summary>
        private int prePadding = 1;
        private int postPadding = 2;
        private string failureReason = "";
        private DateTime startTime;
        private DateTime endTime;
        private int channelOID;
        private int captureSourceOID;
        private int recurrenceOID;
        /// <summary>
        /// Event details as XML text, stored in the event_details column; EventOID scans it for an
        /// OID element, Save reads /Event/Title from it when name is null, and Delete and ToString
        /// hand it to EPGEvent.Parse.
        /// </summary>
        private string cachedEventDetails;
        private string channelName;
        /// <summary>
        /// Load reads the colour flags from text columns, each true when its text starts with 'Y';
        /// neither the insert nor the update in Save writes them.
        /// </summary>
        private bool red;
        private bool green;
        private bool yellow;
        private bool blue;
        /// <summary>
        /// Stays 0 when the size column is NULL.
        /// </summary>
        private long size = 0;

        public int OID
        {
            get { return oid; }
            set { oid = value; }
        }

        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        public string Filename
        {
            get { return filename; }
            set { filename = value; }
        }

        public bool Red
        {
            get { return red; }
            set { red = value; }
        }

        public bool Green
        {
            get { return green; }
            set { green = value; }
        }

        public bool Yellow
        {
            get { return yellow; }
            set { yellow = value; }
        }

        public bool Blue
        {
            get { return blue; }
            set { blue = value; }
        }

        public RecordingStatus Status
        {
            get { return status; }
            set { status = value; }
        }

        public RecordingQuality Quality
        {
            get { return quality; }
            set { quality = value; }
        }

        public int PrePadding
        {
            get { return prePadding; }
            set { prePadding = value; }
        }

        public int PostPadding
        {
            get { return postPadding; }
            set { postPadding = value; }
        }
        
        public int RecurrenceOID
        {
            get { return recurrenceOID; }
            set { recurrenceOID = value; }
        }

        public string FailureReason
        {
            get { return failureReason; }
            set { failureReason = value; }
        }

        public DateTime StartTime
        {
            get { return startTime; }
            set { startTime = value; }
        }

        public DateTime EndTime
        {
            get { return endTime; }
            set { endTime = value; }
        }

        public int CaptureSourceOID
        {
            get { return captureSourceOID; }
            set { captureSourceOID = value; }
        }

        public int ChannelOID
        {
            get { return channelOID; }
            set { channelOID = value; }
        }

        public string ChannelName
        {
            get { return channelName; }
            set { channelName = value; }
        }

        public string CachedEventDetails
        {
            get { return cachedEventDetails; }
            set { cachedEventDetails = value; }
        }

        public Int64 Size
        {
            get { return size; }
            set { size = value; }
        }

        /// <summary>
        /// Reads the text between the first &lt;OID&gt; and the first &lt;/OID&gt; in the event
        /// details, or returns 0 when the details are null or lack &lt;OID&gt;. For
        /// "&lt;Event&gt;&lt;OID&gt;42&lt;/OID&gt;&lt;/Event&gt;", start is 7 + 5 = 12, end is 14,
        /// and Substring(12, 2) gives 42. Int32.Parse throws when that text is not an integer, and
        /// Substring throws when &lt;/OID&gt; is absent or comes before &lt;OID&gt;.
        /// </summary>
        public int EventOID
        {
            get
            {
                if ((cachedEventDetails != null) && cachedEventDetails.Contains("<OID>"))
                {
                    int start = cachedEventDetails.IndexOf("<OID>") + 5;

                    if (start != 0)
                    {
                        int end = cachedEventDetails.IndexOf("</OID>");
                        return Int32.Parse(cachedEventDetails.Substring(start, end - start));
                    }
                }

                return 0;
            }
        }

        /// <summary>
        /// Deletes every row whose start_time is earlier than the given time. A database error is
        /// only logged, and the connection is freed on both paths because FreeConnection sits after
        /// the try/catch.
        /// </summary>
        public static void PruneBefore(DateTime startTime)
        {
            DatabaseHelper helper = DatabaseHelper.GetInstance();
            DbConnection connection = helper.GetConnection();

            try
            {
                string sql = "delete from SCHEDULED_RECORDING where start_time<@start_time";
                DbCommand command = helper.CreateCommand(connection, sql);

                command.Parameters.Add(helper.GetDatabaseParameter("@start_time", DbType.DateTime));
                // SpecifyKind only relabels the kind and does not shift the clock value; Save
                // writes start_time the same way.
                command.Parameters[0].Value = DateTime.SpecifyKind(startTime, DateTimeKind.Local);
                command.Parameters[0].DbType = DbType.DateTime;
                command.ExecuteNonQuery();
            }
            catch (Exception exception)
            {
                Logger.Error("Error pruning old recordings: " + exception.ToString());
            }

            DatabaseHelper.GetInstance().FreeConnection(connection);
        }

        /// <summary>
        /// Keeps recordings whose span overlaps the range, ends included: for a range 10:00-12:00,
        /// a recording 09:00-10:30 is kept and one 12:30-13:00 is dropped. All rows are loaded with
        /// disk checks on and filtered in memory, so the result stays in ascending start order.
        /// </summary>
        static public List<ScheduledRecording> LoadForDateRange(DateTime startDate, DateTime endDate)
        {
            List<ScheduledRecording> filteredList = new List<ScheduledRecording>();
            List<ScheduledRecording> recordings = ScheduledRecording.LoadAll(false, 0, false);
            foreach (ScheduledRecording recording in recordings)
            {
                // solution adapted from: http://stackoverflow.com/a/9044543              
                if ((recording.EndTime >= startDate)
                     && (recording.StartTime <= endDate))
                    filteredList.Add(recording);
            }
            return filteredList;
        }

        /// <summary>
        /// Every row, ascending by start_time, with the disk checks of Load enabled.
        /// </summary>
        static public List<ScheduledRecording> LoadAll()
        {
            return ScheduledRecording.LoadAll(false, 0, false);
        }

        /// <summary>
        /// Passes channel OID 0, which the three-argument LoadAll treats as no channel filter.
        /// </summary>
        static public List<ScheduledRecording> LoadAll(bool pendingOnly, bool fastlLoad = false)
        {
            return ScheduledRecording.LoadAll(pendingOnly, 0, fastlLoad);
        }

        /// <summary>
        /// Builds the where clause from the two filters: both, channel only, pending only, or none,
        /// where an empty clause selects every row. Pending here means a raw status below 2 or
        /// equal to 7. channelOID is an int, so the concatenated SQL holds only its digits; results
        /// always come back in ascending start order.
        /// </summary>
        static public List<ScheduledRecording> LoadAll(bool pendingOnly, int channelOID, bool fastLoad = false)
        {
            string clause = "";

            if (pendingOnly && (channelOID != 0))
            {
                // status==7 relies on the database accepting == as equality, as SQLite does.
                clause += " where (status<2 or status==7) and channel_oid=" + channelOID.ToString() + "  ";
            }
            else if (channelOID!=0)
            {
                clause += " where channel_oid=" + channelOID.ToString() + "  ";
            }
            else if (pendingOnly)
            {
                clause += " where (status<2 or status==7) ";
            }

            return ScheduledRecording.Load(clause, false, fastLoad);           
        }

        /// <summary>
        /// Returns the first row matching the oid, or null when none matches or Load failed and
        /// returned an empty list.
        /// </summary>
        static public ScheduledRecording LoadByOID(int oid)
        {
            List<ScheduledRecording> list;

            list = Load(" where oid=" + oid.ToString(), true);
            if (list.Count > 0)
            {
                return list[0];
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Rows of the recurrence with raw status 2, newest start first.
        /// </summary>
        static public List<ScheduledRecording> LoadCompleteForRecurrenceOID(int recurrenceOID)
        {
            return Load(" where recurrence_oid=" + recurrenceOID.ToString() + " and (status = 2)", true);
        }

        static public List<ScheduledRecording> LoadFutureForRecurrenceOID(int recurrenceOID)
        {
            // Compares start_time with the database's own current time from DATETIME('now'), not
            // with the application's clock.
            return Load(" where recurrence_oid=" + recurrenceOID.ToString() + " and (start_time > DATETIME('now'))", true);
        }

        static public List<ScheduledRecording> LoadAllForRecurrenceOID(int recurrenceOID)
        {
            // The third argument sets fastLoad, so this call never renames or deletes rows on
            // account of missing files.
            return Load(" where recurrence_oid=" + recurrenceOID.ToString(), true, true);
        }

        static public List<ScheduledRecording> LoadPendingForCaptureSource(int captureSourceOID)
        {
            // Raw status 0 or 1 for the capture source, newest first, like the other single-filter
            // loads that pass true for descending.
            return Load(" where capture_source_oid=" + captureSourceOID.ToString() + " and (status = 0 or status = 1)", true);
        }

        static public List<ScheduledRecording> LoadPendingForChannel(int channelOID)
        {
            // Unlike LoadPendingForCaptureSource, this accepts raw status 0 only.
            return Load(" where channel_oid=" + channelOID.ToString() + " and status = 0", true);
        }

        static public List<ScheduledRecording> LoadWhatsNew()
        {
            // The WhatsNewDays setting, default 7, sets the window: with 7 the clause reads
            // julianday(date('now')) + -7, so start_time must be after midnight seven days before
            // today, as the database computes it.
            int whatsNewDays = NUtility.SettingsHelper.GetInstance().GetSetting("/Settings/Recording/WhatsNewDays", 7);
            return Load(" where (status = 2 or status = 3)" +
                             " and start_time > datetime( julianday(date('now')) + " + Convert.ToString(0 - whatsNewDays) + ") ",
                             true);
        }

        /// <summary>
        /// Rows with raw status 2 or 3, newest first; disk checks are on, so this call can rename
        /// or drop rows.
        /// </summary>
        static public List<ScheduledRecording> LoadCompleted()
        {
            return Load(" where (status = 2 or status = 3)", true);
        }

        /// <summary>
        /// Runs select * with the caller's clause, which must be empty or start with a space since
        /// it is appended directly, and orders by start_time, descending when asked. Renamed and
        /// missing recordings are only collected while the reader is open and are saved or deleted
        /// after it closes. Any exception is logged and the rows read until then are returned, so
        /// callers get a possibly empty list rather than an exception.
        /// </summary>
        static private List<ScheduledRecording> Load(string clause, bool descending, bool fastLoad = false)
        {
            List<ScheduledRecording> list = new List<ScheduledRecording>();
            DatabaseHelper helper = DatabaseHelper.GetInstance();
            DbConnection connection = helper.GetConnection();

            try
            {
                string sql = "select * from SCHEDULED_RECORDING" + clause;

                sql += "  order by start_time";
                
                if (descending)
                {
                    sql += " desc";
                }
                
                DbCommand command = helper.CreateCommand(connection, sql);
                using DbDataReader reader = command.ExecuteReader();
                // All three settings are read on each call, so changes take effect at the next
                // load; LoadFromFileName relies on this by switching two of them off around its
                // scan.
                bool removeMissingRecordings = SettingsHelper.GetInstance().GetSetting("/Settings/Recording/AutoRemoveMissingRecordings", true);
                bool checkRenamedRecordings = SettingsHelper.GetInstance().GetSetting("/Settings/Recording/CheckForRenamedRecordings", true);
                bool noRemoveWhenTreeMissing = SettingsHelper.GetInstance().GetSetting("/Settings/Recording/NoRemoveWhenTreeMissing", false);

                Logger.Verbose("removeMissingRecordings=" + removeMissingRecordings.ToString());
                Logger.Verbose("checkForRenamedRecordings=" + checkRenamedRecordings.ToString());
                Logger.Verbose("noRemoveWhenTreeMissing=" + noRemoveWhenTreeMissing.ToString());

                // Client mode turns off renaming and removal whatever the other settings say, so a
                // load in client mode never writes to the table or deletes files.
                if (SettingsHelper.GetInstance().GetSetting("/Settings/Recording/ClientMode", false) == true)
                {
                    removeMissingRecordings = false;
                    checkRenamedRecordings = false;
                }
                
                // Filled during the read and applied after reader.Close, so the table is not
                // written while the reader on it is still open.
                List<ScheduledRecording> deleteFromDB = new List<ScheduledRecording>();
                List<ScheduledRecording> updateInDB = new List<ScheduledRecording>();

                // Ordinals stay -1 until the first row; oidIdx == -1 is the marker that they still
                // need looking up, so the lookup runs once per call.
                int oidIdx = -1;
                int nameIdx = -1;
                int filenameIdx = -1;
                int statusIdx = -1;
                int captureSourceOIDIdx = -1;
                int channelOIDIdx = -1;
                int channelNameIdx = -1;
                int cachedEventDetailsIdx = -1;
                int startTimeIdx = -1;
                int endTimeIdx = -1;
                int prePaddingIdx = -1;
                int postPaddingIdx = -1;
                int failureReasonIdx = -1;
                int recurrenceOIDIdx = -1;
                int qualityIdx = -1;
                int sizeIdx = -1;
                int redIdx = -1;
                int greenIdx = -1;
                int yellowIdx = -1;
                int blueIdx = -1;

                while (reader.Read())
                {
                    if (oidIdx == -1)
                    {
                        // Columns are found by name, so their order in the table does not matter.
                        oidIdx = reader.GetOrdinal("oid");
                        nameIdx = reader.GetOrdinal("name");
                        filenameIdx = reader.GetOrdinal("filename");
                        statusIdx = reader.GetOrdinal("status");
                        captureSourceOIDIdx = reader.GetOrdinal("capture_source_oid");
                        channelOIDIdx = reader.GetOrdinal("channel_oid");
                        channelNameIdx = reader.GetOrdinal("channel_name");
                        cachedEventDetailsIdx = reader.GetOrdinal("event_details");
                        startTimeIdx = reader.GetOrdinal("start_time");
                        endTimeIdx = reader.GetOrdinal("end_time");
                        prePaddingIdx = reader.GetOrdinal("pre_padding");
                        postPaddingIdx = reader.GetOrdinal("post_padding");
                        failureReasonIdx = reader.GetOrdinal("failure_reason");
                        recurrenceOIDIdx = reader.GetOrdinal("recurrence_oid");
                        qualityIdx = reader.GetOrdinal("quality");
                        sizeIdx = reader.GetOrdinal("size");
                        redIdx = reader.GetOrdinal("red");
                        greenIdx = reader.GetOrdinal("green");
                        yellowIdx = reader.GetOrdinal("yellow");
                        blueIdx = reader.GetOrdinal("blue");
                    }

                    // Only size and the colour columns are tested for NULL; every other column is
                    // read directly without a NULL test.
                    ScheduledRecording recording = new ScheduledRecording();
                    recording.OID = reader.GetInt32(oidIdx);
                    recording.Name = reader.GetString(nameIdx);
                    recording.Filename = reader.GetString(filenameIdx);
                    recording.Status = (RecordingStatus)reader.GetInt32(statusIdx);
                    recording.CaptureSourceOID = reader.GetInt32(captureSourceOIDIdx);
                    recording.ChannelOID = reader.GetInt32(channelOIDIdx);
                    recording.ChannelName = reader.GetString(channelNameIdx);
                    recording.cachedEventDetails = reader.GetString(cachedEventDetailsIdx);
                    // Times are relabelled as UTC without shifting the value, while Save writes
                    // them relabelled as Local; only ToString converts them, through ToLocalTime.
                    recording.StartTime = DateTime.SpecifyKind(reader.GetDateTime(startTimeIdx), DateTimeKind.Utc);
                    recording.EndTime = DateTime.SpecifyKind(reader.GetDateTime(endTimeIdx), DateTimeKind.Utc);
                    recording.PrePadding = reader.GetInt32(prePaddingIdx);
                    recording.PostPadding = reader.GetInt32(postPaddingIdx);
                    recording.FailureReason = reader.GetString(failureReasonIdx);
                    recording.RecurrenceOID = reader.GetInt32(recurrenceOIDIdx);
                    recording.Quality = (RecordingQuality)reader.GetInt32(qualityIdx);
                    // Reset to 0 first, so a NULL size column leaves 0.
                    recording.size = 0;

                    if (!reader.IsDBNull(sizeIdx))
                    {
                        recording.size = reader.GetInt64(sizeIdx);
                    }

                    // A stored STATUS_RESOLVED comes back as STATUS_PENDING; the row itself keeps
                    // its stored status until this object is saved.
                    if (recording.status == RecordingStatus.STATUS_RESOLVED)
                    {
                        recording.status = RecordingStatus.STATUS_PENDING;
                    }
                    
                    // Each flag is true only when its text starts with an upper-case 'Y': "Yes"
                    // gives true, "y" or "N" false, and NULL or empty text leaves the default
                    // false.
                    if (redIdx != -1)
                    {
                        if (!(reader.IsDBNull(redIdx)))
                        {
                            string red = reader.GetString(redIdx);
                            if (red.Length > 0)
                            {
                                recording.Red = red[0] == 'Y'; 
                            }  
                        }

                        if (!(reader.IsDBNull(greenIdx)))
                        {
                            string green = reader.GetString(greenIdx);
                            if (green.Length > 0)
                            {
                                recording.Green = green[0] == 'Y';
                            }
                        }

                        if (!(reader.IsDBNull(yellowIdx)))
                        {
                            string yellow = reader.GetString(yellowIdx);
                            if (yellow.Length > 0)
                            {
                                recording.Yellow = yellow[0] == 'Y';
                            }
                        }

                        if (!(reader.IsDBNull(blueIdx)))
                        {
                            string blue = reader.GetString(blueIdx);
                            if (blue.Length > 0)
                            {
                                recording.Blue = blue[0] == 'Y';
                            }
                        }
                    }

                    // delete it....
                    bool deleteIt = false;

                    // Only completed recordings get the disk check; a filename starting with http
                    // names no local file and is skipped.
                    if (recording.Status == RecordingStatus.STATUS_COMPLETED)
                    {
                        if (!recording.filename.StartsWith("http"))
                        {
                            // Any exception in the check is swallowed, leaving deleteIt false, so
                            // the recording is kept and returned unchanged.
                            try
                            {

                                // fastLoad, or both settings off, skips the check entirely.
                                if ((fastLoad == false) && ((checkRenamedRecordings == true) || (removeMissingRecordings == true)))
                                {

                                    
                                    string path = System.IO.Path.GetDirectoryName(recording.filename);
                                    string treePath = path;

                                    // treePath becomes the parent of the recording's folder, with
                                    // a trailing separator. On Windows, D:\TV\Show\ep.ts gives
                                    // path D:\TV\Show and treePath D:\TV\; a folder of three
                                    // characters or fewer, such as D:\, is left as it is.
                                    if (treePath.Length > 3)
                                    {
                                        if (treePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                                        {
                                            treePath = treePath.Substring(0, treePath.Length - 1 );
                                        }
                                        
                                        // With no separator left, LastIndexOf gives -1 and
                                        // treePath becomes empty, which Directory.Exists reports
                                        // as absent.
                                        treePath = treePath.Substring(0, treePath.LastIndexOf(Path.DirectorySeparatorChar) + 1);
                                    }

                                    string newFilename = null;

                                    // The exact stored path is checked first; only when it is
                                    // missing are alternatives tried and removal considered.
                                    if (System.IO.File.Exists(recording.filename) == false)
                                    {

                                        Logger.Verbose("Recording does not exist on disk: " + recording.filename);
                                        // Alternatives are sought only when the recording's own
                                        // folder still exists.
                                        if ((checkRenamedRecordings == true) && (System.IO.Directory.Exists(path)))
                                        {
                                            //
                                            // .ts usually goes back to .mpg, or .mpg usually goes back to .ts
                                            //
                                            string[] convertFromTS = { ".ts", ".mpg" };
                                            // Tries each source extension against each target in
                                            // order and keeps the first file that exists, so .ts
                                            // to .mpg is tried first. Replace changes every
                                            // occurrence of the source text in the whole path:
                                            // D:\TV\ep.ts becomes D:\TV\ep.mpg. A name without .ts
                                            // or .mpg stays unchanged and cannot match, since its
                                            // File.Exists already returned false.
                                            string[] convertToTS = { ".mpg", ".avi", ".wtv", ".dvr-ms", ".ts", ".mp4", ".wmv", ".mkv", ".m4v" };

                                            foreach (string fromExtension in convertFromTS)
                                            {
                                                foreach (string toExtension in convertToTS)
                                                {
                                                    newFilename = recording.Filename.Replace(fromExtension, toExtension);

                                                    if (System.IO.File.Exists(newFilename))
                                                    {
                                                        break;
                                                    }
                                                    // Reset so an inner loop that finds nothing ends
                                                    // with null rather than the last name tried.
                                                    newFilename = null;
                                                }
                                                // Stops the outer loop as soon as the inner one
                                                // found a file.
                                                if (newFilename != null)
                                                {
                                                    break;
                                                }
                                            }
                                        }

                                        if (newFilename == null)
                                        {
                                            if (removeMissingRecordings == true)
                                            {
                                                // With NoRemoveWhenTreeMissing set, the row is
                                                // removed only if treePath exists; if the parent of
                                                // the folder is also gone, the row is kept and only
                                                // logged.
                                                if (noRemoveWhenTreeMissing == true)
                                                {
                                                    if (System.IO.Directory.Exists(treePath))
                                                    {
                                                        deleteIt = true;
                                                    }
                                                    else
                                                    {
                                                        Logger.Verbose(" - tree missing");
                                                    }
                                                }
                                                else
                                                {
                                                    deleteIt = true;
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // The found name replaces filename in memory and the
                                            // row is queued for Save after the reader closes; the
                                            // recording stays in the returned list.
                                            recording.filename = newFilename;
                                            updateInDB.Add(recording);
                                        }
                                    }
                                    else
                                    {
                                        Logger.Verbose("Recording exists on disk: " + recording.filename);
                                    }
                                }
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }

                    // Rows marked for deletion are left out of the returned list.
                    if (deleteIt == true)
                    {
                        deleteFromDB.Add(recording);
                    }
                    else
                    {
                        list.Add(recording);
                    }
                }


                // Closed explicitly before the writes below, ahead of the using declaration's
                // dispose at the end of the try block.
                reader.Close();

                foreach (ScheduledRecording recording in updateInDB)
                {
                    // Concatenating the recording calls ToString, so the log line holds the full
                    // metadata XML.
                    Logger.Verbose("Recording file switched to " + recording);
                    recording.Save();
                }

                // delete DB recordings and delete actual recordings
                foreach (ScheduledRecording recording in deleteFromDB)
                {
                    // The row delete and the file cleanup sit in separate try blocks, so a failed
                    // Delete still lets the side files be removed.
                    try
                    {
                        Logger.Debug("Deleting non-existant recording " + recording.filename);
                        recording.Delete();
                    }
                    catch (Exception exception)
                    {
                        Logger.Error(exception.Message);
                    }

                    try
                    {
                        if (recording.filename != null)
                        {
                            if ( (recording.status == RecordingStatus.STATUS_COMPLETED) ||
                                 (recording.status == RecordingStatus.STATUS_COMPLETED_WITH_ERROR) )
                            {
                                // remove any recording metadata files also
                                List<string> extensions = new List<string>(SettingsHelper.GetInstance().GetSetting("/Settings/General/DeleteAdditionalExtensions", "srt,txt,log,d2a,edl,csv,bat,wme,vprj,logo.txt,dvbsub,smi").Split(','));

                                extensions.Add("m3u8");

                                if (!extensions.Contains("thumbnails"))
                                {
                                    extensions.Add("thumbnails");
                                }

                                if (!extensions.Contains("timing"))
                                {
                                    extensions.Add("timing");
                                }

                                if (!extensions.Contains("map"))
                                {
                                    extensions.Add("map");
                                }

                                // Only files that share the recording's base name with a listed
                                // extension are deleted; each failure is skipped so the remaining
                                // extensions are still tried.
                                foreach (string extension in extensions)
                                {
                                    try
                                    {
                                        string path = recording.filename;
                                        string fileToDelete = path.Replace(System.IO.Path.GetExtension(path), '.' + extension);

                                        if (System.IO.File.Exists(fileToDelete))
                                        {
                                            Logger.Debug("...Deleting associated " + fileToDelete);
                                            File.Delete(fileToDelete);
                                        }
                                    }
                                    catch (Exception)
                                    {
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception exception)
                    {
                        Logger.Error(exception.Message);
                    }

                }

            }
            catch (Exception exception)
            {
                // Reached for query or read errors; whatever was added to list before the failure
                // is still returned.
                Logger.Error("Unexpected error loading scheduled recording list: " + exception.ToString());
            }

            // Freed on both paths, after the catch.
            DatabaseHelper.GetInstance().FreeConnection(connection);

            return list;
        }


        /// <summary>
        /// Deletes by oid and closes the connection rather than freeing it. A database error is
        /// logged, and the recording is then not marked recently deleted.
        /// </summary>
        public void Delete()
        {
            DatabaseHelper helper = DatabaseHelper.GetInstance();
            DbConnection connection = helper.GetConnection();

            try
            {
                helper.CreateCommand(connection, "delete from SCHEDULED_RECORDING where oid=" + oid.ToString()).ExecuteNonQuery();
                connection.Close();
            }
            catch (Exception exception)
            {
                Logger.Error("Unexpected error deleting scheduled recording: " + exception.ToString());
                connection.Close();
                return;
            }

            // RecentlyDeleted is recorded only for completed recordings, or pending ones that
            // belong to a recurrence, and only when event details are present and parse to an
            // event with a non-empty UniqueID.
            if ( (CachedEventDetails != null) && (CachedEventDetails != "") )
            {
                if ( (status == RecordingStatus.STATUS_COMPLETED) ||
                     ((status == RecordingStatus.STATUS_PENDING) && (recurrenceOID != 0)) )
                {
                    EPGEvent evt = EPGEvent.Parse(CachedEventDetails);

                    if ( (evt.UniqueID != null) && (evt.UniqueID != "") )
                    {
                        // Status is passed as its integer value, together with the start time and
                        // the raw event details.
                        RecentlyDeleted.AddRecentlyDeleted(evt.UniqueID, recurrenceOID, (int) status, startTime, CachedEventDetails);
                    }
                }
            }
        }


        /// <summary>
        /// Finds the recording whose stored filename equals the argument exactly, case included,
        /// and returns the first match or null. Both disk-check settings are switched off for the
        /// scan and restored afterwards, so any other load through SettingsHelper in that window
        /// also sees them off.
        /// </summary>
        public static ScheduledRecording LoadFromFileName(string filename)
        {
            ScheduledRecording recording = null;
            bool removeMissingRecordings = SettingsHelper.GetInstance().GetSetting("/Settings/Recording/AutoRemoveMissingRecordings", true);
            SettingsHelper.GetInstance().SetSetting("/Settings/Recording/AutoRemoveMissingRecordings", false);
            bool checkRenamedRecordings = SettingsHelper.GetInstance().GetSetting("/Settings/Recording/CheckForRenamedRecordings", true);
            SettingsHelper.GetInstance().SetSetting("/Settings/Recording/CheckForRenamedRecordings", false);
            
            // Resolves to LoadAll(bool, bool): no pending filter, channel 0 and fastLoad true, so
            // the scan neither renames nor deletes rows; order is ascending by start time.
            List<ScheduledRecording> recordings = ScheduledRecording.LoadAll(false, true);
            foreach (ScheduledRecording recordingToCheck in recordings)
            {
                if (recordingToCheck.Filename == filename)
                {
                    recording = recordingToCheck;
                    break;
                }
            }

            SettingsHelper.GetInstance().SetSetting("/Settings/Recording/AutoRemoveMissingRecordings", removeMissingRecordings);
            SettingsHelper.GetInstance().SetSetting("/Settings/Recording/CheckForRenamedRecordings", checkRenamedRecordings);

            return recording;
        }
        

        /// <summary>
        /// The connection is freed only on success; a failed save has already closed it. This
        /// overload runs without a transaction.
        /// </summary>
        public void Save()
        {
            DatabaseHelper helper = DatabaseHelper.GetInstance();
            DbConnection connection = helper.GetConnection();

            if (this.Save(connection, null) == true)
            {
                helper.FreeConnection(connection);
            }
        }


        /// <summary>
        /// Saves the whole list over one connection inside one transaction, committing only if
        /// every save succeeds; an empty list commits an empty transaction. Newly inserted
        /// recordings get their oid set in memory as they are saved.
        /// </summary>
        public static void Save(List<ScheduledRecording> recordings)
        {
            DatabaseHelper helper = DatabaseHelper.GetInstance();
            DbConnection connection = helper.GetConnection();
            DbTransaction transaction = connection.BeginTransaction();
            
            foreach (ScheduledRecording recording in recordings)
            {
                bool saveOK = recording.Save(connection, transaction);

                if (saveOK == false)
                {
                    // The failed save has closed the connection, which rolls the transaction
                    // back; a closed connection is not returned to the pool.
                    Logger.Debug("Rolling back transaction...");
                    return;
                }
            }

            transaction.Commit();
            helper.FreeConnection(connection);
        }

        /// <summary>
        /// Writes this object as one row: an insert when oid is 0, otherwise an update of the row
        /// with this oid. Numeric values are concatenated into the SQL, while text and times go
        /// through parameters; the colour flags are in neither statement. On any error it logs,
        /// closes the connection and returns false, which tells the caller not to free it.
        /// </summary>
        private bool Save(DbConnection connection, DbTransaction transaction)
        {
            // A null filename is stored as an empty string.
            if (filename == null)
            {
                filename = "";
            }

            DatabaseHelper helper = DatabaseHelper.GetInstance();

            try
            {
                // The channel name is the fallback; the /Event/Title text of the event details
                // replaces it when present, and event XML that fails to load is ignored.
                if (name == null)
                {
                    // find the name from the cachedEventDetails
                    name = channelName;

                    try
                    {
                        XmlDocument doc = new XmlDocument();

                        doc.LoadXml(cachedEventDetails);

                        XmlNode titleNode = doc.SelectSingleNode("/Event/Title");

                        if (titleNode != null)
                        {
                            name = titleNode.InnerText;
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
                
                if (oid == 0)
                {
                    string sql;

                    sql = "insert into SCHEDULED_RECORDING (status, name, start_time, end_time, recurrence_oid, capture_source_oid, channel_oid, channel_name, event_details, failure_reason, pre_padding, post_padding, quality, filename, size) ";

                    sql += "values (";

                    // Status and quality are stored as their enum integer values.
                    sql += Convert.ToInt32(status).ToString() + ", ";
                    sql += "@name, ";
                    sql += "@start_time, ";
                    sql += "@end_time, ";
                    sql += recurrenceOID.ToString() + ", ";
                    sql += captureSourceOID.ToString() + ", ";                    
                    sql += channelOID.ToString() + ", ";
                    sql += "@channel_name, ";
                    sql += "@event_details, ";  
                    sql += "@failure_reason, ";
                    sql += prePadding.ToString() + ", ";
                    sql += postPadding.ToString() + ", ";
                    sql += Convert.ToInt32(quality).ToString() + ", ";
                    sql += "@filename, ";
                    sql += size.ToString() + ")";


                    // The command joins the transaction only when one is given, as in the list
                    // overload of Save.
                    DbCommand command = helper.CreateCommand(connection, sql);
                    
                    if (transaction != null)
                    {
                        command.Transaction = transaction;
                    }

                    // Parameters are added first and then filled by index, so the order of these
                    // Add calls must match the indexes used below.
                    command.Parameters.Add(helper.GetDatabaseParameter("@name", DbType.String));
                    command.Parameters.Add(helper.GetDatabaseParameter("@start_time", DbType.DateTime));
                    command.Parameters.Add(helper.GetDatabaseParameter("@end_time", DbType.DateTime));
                    command.Parameters.Add(helper.GetDatabaseParameter("@channel_name", DbType.String));
                    command.Parameters.Add(helper.GetDatabaseParameter("@event_details", DbType.String));
                    command.Parameters.Add(helper.GetDatabaseParameter("@failure_reason", DbType.String));
                    command.Parameters.Add(helper.GetDatabaseParameter("@filename", DbType.String));
                    
                    command.Parameters[0].Value = name;
                    // DbType is set again after Value so each parameter keeps the declared type
                    // whatever the provider infers from the value.
                    command.Parameters[0].DbType = DbType.String;
                    
                    // Relabelled as Local without shifting the clock value; Load reads the same
                    // value back labelled as UTC.
                    command.Parameters[1].Value = DateTime.SpecifyKind(startTime, DateTimeKind.Local);
                    command.Parameters[1].DbType = DbType.DateTime;
                    
                    command.Parameters[2].Value = DateTime.SpecifyKind(endTime, DateTimeKind.Local);
                    command.Parameters[2].DbType = DbType.DateTime;
                    
                    command.Parameters[3].Value = channelName;
                    command.Parameters[3].DbType = DbType.String;

                    command.Parameters[4].Value = cachedEventDetails;
                    command.Parameters[4].DbType = DbType.String;
                    
                    command.Parameters[5].Value = failureReason;
                    command.Parameters[5].DbType = DbType.String;

                    command.Parameters[6].Value = filename;
                    command.Parameters[6].DbType = DbType.String;

                    command.ExecuteNonQuery();

                    // Reads the new row's identity on the same connection right after the insert;
                    // with oid set, the next Save of this object updates instead of inserting.
                    oid = Convert.ToInt32(helper.GetNewIdentity(connection));
                }
                else
                {
                    string sql;

                    // Same columns as the insert, matched by oid; an oid with no row updates
                    // nothing and still returns true.
                    sql = "update SCHEDULED_RECORDING set ";
                    sql += "name=@name, ";
                    sql += "status=" + Convert.ToInt32(status).ToString() + ", ";
                    sql += "start_time=@start_time, ";
                    sql += "end_time=@end_time, ";
                    sql += "recurrence_oid=" + recurrenceOID.ToString() + ", ";
                    sql += "capture_source_oid=" + captureSourceOID.ToString() + ", ";
                    sql += "channel_oid=" + channelOID.ToString() + ", ";   
                    sql += "channel_name=@channel_name, ";
                    sql += "event_details=@event_details, ";
                    sql += "failure_reason=@failure_reason, ";
                    sql += "pre_padding=" + prePadding.ToString() + ", ";
                    sql += "post_padding=" + postPadding.ToString() + ", ";
                    sql += "quality=" + Convert.ToInt32(quality).ToString() + ", ";
                    sql += "filename=@filename, ";
                    sql += "size=" + size.ToString() + " ";
                    sql += "where oid=" + oid.ToString();
                   
                    DbCommand command = helper.CreateCommand(connection, sql);

                    if (transaction != null)
                    {
                        command.Transaction = transaction;
                    }

                    // Same parameter order and index filling as the insert branch.
                    command.Parameters.Add(helper.GetDatabaseParameter("@name", DbType.String));
                    command.Parameters.Add(helper.GetDatabaseParameter("@start_time", DbType.DateTime));
                    command.Parameters.Add(helper.GetDatabaseParameter("@end_time", DbType.DateTime));
                    command.Parameters.Add(helper.GetDatabaseParameter("@channel_name", DbType.String));
                    command.Parameters.Add(helper.GetDatabaseParameter("@event_details", DbType.String));
                    command.Parameters.Add(helper.GetDatabaseParameter("@failure_reason", DbType.String));
                    command.Parameters.Add(helper.GetDatabaseParameter("@filename", DbType.String));

                    command.Parameters[0].Value = name;
                    command.Parameters[0].DbType = DbType.String;

                    command.Parameters[1].Value = DateTime.SpecifyKind(startTime, DateTimeKind.Local);
                    command.Parameters[1].DbType = DbType.DateTime;

                    command.Parameters[2].Value = DateTime.SpecifyKind(endTime, DateTimeKind.Local);
                    command.Parameters[2].DbType = DbType.DateTime;

                    command.Parameters[3].Value = channelName;
                    command.Parameters[3].DbType = DbType.String;

                    command.Parameters[4].Value = cachedEventDetails;
                    command.Parameters[4].DbType = DbType.String;

                    command.Parameters[5].Value = failureReason;
                    command.Parameters[5].DbType = DbType.String;

                    command.Parameters[6].Value = filename;
                    command.Parameters[6].DbType = DbType.String;

                    command.ExecuteNonQuery();                    
                }
            }
            catch (Exception exception)
            {
                Logger.Error("Unexpected error saving scheduled recording: " + exception.ToString());
                // Callers depend on this close: the single-item Save then skips FreeConnection and
                // the list Save returns without committing.
                connection.Close();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Writes the ToString XML to a file beside the recording, with the extension replaced by
        /// .xml, only when StoreSeparateMetadataXml is on (default off). Nothing is written for a
        /// null or empty filename or for a status other than in progress, completed, or completed
        /// with error. Errors are logged with the message only.
        /// </summary>
        public void StoreMetadata()
        {
            try
            {
                Channel chn = Channel.LoadByOID(ChannelOID);

                if (Filename == null)
                {
                    Logger.Debug("Filename is null. Not storing metadata.");
                    return;
                }

                if ((status != RecordingStatus.STATUS_IN_PROGRESS) &&
                    (status != RecordingStatus.STATUS_COMPLETED) &&
                    (status != RecordingStatus.STATUS_COMPLETED_WITH_ERROR))
                {
                    Logger.Debug("Recording has the wrong status. Not storing metadata");
                    return;
                }

                if (Filename.Length == 0)
                {
                    Logger.Debug("Filename is zero bytes long");
                    return;
                }

                // The XML is built before the setting is checked, so it is built even when nothing
                // is written.
                string metadataXml = this.ToString();

                if (SettingsHelper.GetInstance().GetSetting("/Settings/Recording/StoreSeparateMetadataXml", false))
                {
                    using StreamWriter file = File.CreateText(Filename.Replace(Path.GetExtension(Filename), ".xml"));
                    file.WriteLine(metadataXml);
                    file.Close();
                }

                Logger.Debug("StoreMetaData@exit");
            }
            catch (Exception exception)
            {
                Logger.Error("Unexpected error saving metadata: " + exception.Message);
            }
        }

        /// <summary>
        /// Builds the metadata XML by string concatenation, escaping text with
        /// SecurityElement.Escape. Status is always READY, and times are converted with
        /// ToLocalTime: a StartTime loaded as 18:00 UTC prints 19:00 on a machine one hour ahead of
        /// UTC. Event fields follow only when EPGEvent.Parse returns an event, and the optional
        /// ones only when their checks below pass.
        /// </summary>
        public override string ToString()
        {
            string metadataXml;
            EPGEvent evt;

            metadataXml = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" + Environment.NewLine;
            metadataXml += "<recording>" + Environment.NewLine;
            // Escape replaces the five XML special characters with entities; a null value comes
            // back null and leaves the element empty.
            metadataXml += "  <filename>" + SecurityElement.Escape(Filename) + "</filename>" + Environment.NewLine;
            metadataXml += "  <channel>" + SecurityElement.Escape(channelName) + "</channel>" + Environment.NewLine;
            metadataXml += "  <status>READY</status>" + Environment.NewLine;
            metadataXml += "  <startTime>" +  StartTime.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss") + "</startTime>" + Environment.NewLine;
            metadataXml += "  <endTime>" + EndTime.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss") + "</endTime>" + Environment.NewLine;
            metadataXml += "  <size>" + size.ToString() + "</size>" + Environment.NewLine;

            evt = EPGEvent.Parse(CachedEventDetails);

            // A null result from Parse leaves only the recording-level elements above.
            if (evt != null)
            {
                metadataXml += "  <channel_OID>" + ChannelOID.ToString() + "</channel_OID>\r\n";
                metadataXml += "  <title>" + SecurityElement.Escape(evt.Title) + "</title>" + Environment.NewLine;
                metadataXml += "  <subtitle>" + SecurityElement.Escape(evt.Subtitle) + "</subtitle>" + Environment.NewLine;
                metadataXml += "  <description>" + SecurityElement.Escape(evt.Description) + "</description>" + Environment.NewLine;
                metadataXml += "  <uid>" + SecurityElement.Escape(evt.UniqueID) + "</uid>" + Environment.NewLine;

                if (evt.FirstRun)
                {
                    metadataXml += "  <firstrun>true</firstrun>\r\n";
                }
                else
                {
                    metadataXml += "  <firstrun>false</firstrun>\r\n";
                }

                // MinValue is treated as no air date; any other value is written in the round-trip
                // O format.
                if (evt.OriginalAirDate != DateTime.MinValue )
                {
                    metadataXml += "  <original_air_date>" + evt.OriginalAirDate.ToString("O") + "</original_air_date>\r\n";
                }
                
                // Season and episode are written together and only when both are non-zero.
                if ((evt.Episode != 0) && (evt.Season != 0))
                {
                    metadataXml += "  <season>" + evt.Season.ToString() + "</season>\r\n";
                    metadataXml += "  <episode>" + evt.Episode.ToString() + "</episode>\r\n";
                }

                if ((evt.Rating != null) && (evt.Rating!=""))
                {
                    metadataXml += "  <rating>" + SecurityElement.Escape(evt.Rating) + "</rating>\r\n";
                }

                if ((evt.StarRating != null) && (evt.StarRating!=""))
                {
                    metadataXml += "  <star_rating>" + SecurityElement.Escape(evt.StarRating) + "</star_rating>\r\n";
                }

                 // Unlike rating and star rating, audio, aspect and quality are checked only
                 // against the empty string.
                 if (evt.Audio != "")
                {
                    metadataXml += "  <audio>" + SecurityElement.Escape(evt.Audio) + "</audio>\r\n";

                }

                if (evt.Aspect != "")
                {
                    metadataXml += "  <aspect>" + SecurityElement.Escape(evt.Aspect) + "</aspect>\r\n";

                }

                 if (evt.Quality != "")
                {
                    metadataXml += "  <quality>" + SecurityElement.Escape(evt.Quality) + "</quality>\r\n";

                }
                 
                // Genres are written as a nested list, one escaped genre per element, and omitted
                // when the list is empty.
                if (evt.Genres.Count != 0)
                {

                    metadataXml += "  <genres>\r\n";
                    foreach (string g in evt.Genres)
                    {
                        metadataXml += "    <genre>" + SecurityElement.Escape(g) + "</genre>\r\n";
                    }
                    metadataXml += "  </genres>\r\n";
                }
            }

            metadataXml += "</recording>" + Environment.NewLine;

            return metadataXml;
        }
    }
}
