/*
 * Holds one TV channel's number, minor number, name, EPG source and EPG mapping, its
 * per-capture-source tuning mappings and its group names, and reads and writes them in the
 * CHANNEL, CHANNEL_MAPPING, CHANNEL_GROUP, CHANNEL_GROUP_NAME and EPG_EVENT tables through
 * DatabaseHelper connections. Loaders join CHANNEL with CHANNEL_MAPPING and fold consecutive rows
 * with the same channel oid into one Channel, so a channel with no mapping row is never returned
 * by them. Group methods resolve a group name to its oid by scanning CHANNEL_GROUP_NAME, and treat
 * oid 0 as "no such group". Database errors are logged and swallowed, so callers see an empty
 * list, null or an unchanged table rather than an exception. Channel icons are image files named
 * after the channel, found and loaded through static caches keyed by channel OID and an externally
 * assigned channelIconLoader.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;

namespace NUtility
{
    /// <summary>
    /// Instances carry data plus a lazily loaded group list; all database work goes through the
    /// static methods, with Save, Delete and DeleteMapping as instance shortcuts.
    /// </summary>
    public class Channel
    {
        /// <summary>
        /// Drops cached icon results so the next Icon or HasIcon call looks at the files again;
        /// with no argument every channel is forgotten, otherwise only the given channel's OID.
        /// </summary>
        public static void ClearIconCache(Channel channel = null)
        {
            // Replacing both dictionaries, rather than clearing them, empties both caches at once
            // for all channels.
            if (channel == null)
            {
                iconCache = new Dictionary<int, object>();
                hasIconCache = new Dictionary<int, bool>();
            }
            else
            {
                // Removes the entry from each cache separately, since a channel may have a HasIcon
                // result without a loaded icon or the other way round.
                if (iconCache.ContainsKey(channel.OID))
                {
                    iconCache.Remove(channel.OID);
                }
                if (hasIconCache.ContainsKey(channel.OID))
                {
                    hasIconCache.Remove(channel.OID);
                }
            }
        }

        /// <summary>
        /// Must be assigned by the host before icons can be loaded; while it is null, Icon always
        /// returns null and nothing is put in the icon cache.
        /// </summary>
        public static ChannelIconLoader channelIconLoader = null;

        /// <summary>
        /// Both EPG fields start as empty strings, which GetReadableEPGSummary reports as "None"
        /// and SaveAll writes as empty text.
        /// </summary>
        private string epgSource = "";
        private string epgMapping = "";

        public Channel()
        {
        }

        private int oid;
        private string name;
        private int number;
        private int minor;
        /// <summary>
        /// Keyed by capture source OID, so a channel holds at most one mapping per capture source
        /// and a second SetChannelMapping for the same source replaces the first.
        /// </summary>
        private Dictionary<int, ChannelMapping> captureSourceChannelMappings = new Dictionary<int, ChannelMapping>();

        /// <summary>
        /// Null means "not loaded yet"; the Groups getter and both LoadGroups methods fill it.
        /// </summary>
        private List<string> groups;

        public int OID { get => oid; set => oid = value; }
        public string Name { get => name; set => name = value; }
        public int Number { get => number; set => number = value; }
        public int Minor { get => minor; set => minor = value; }
        /// <summary>
        /// Appends the minor number only when it is non-zero: number 7 with minor 2 gives "7.2",
        /// number 7 with minor 0 gives "7".
        /// </summary>
        public string FormattedNumber
        {
            get
            {
                string num = number.ToString();
                if (minor != 0)
                {
                    num += "." + minor.ToString();
                }
                return num;
            }
        }
        public string EPGSource { get => epgSource; set => epgSource = value; }
        public string EPGMapping { get => epgMapping; set => epgMapping = value; }

        private object icon;
        /// <summary>
        /// Each read goes through the static icon cache, so a loaded icon object is shared by every
        /// Channel instance with the same OID.
        /// </summary>
        public object Icon
        {
            get
            {
               
                return GetIconFromCache(this);
            }
        }

        /// <summary>
        /// Lazily reads the channel's group names from the database on first access; an assigned
        /// list, or one set by the static LoadGroups, is returned without any query.
        /// </summary>
        public List<string> Groups
        {
            get 
            {
                // A channel with OID 0 has never been saved, so it gets an empty list without a
                // database query; a saved channel loads its groups once and keeps them until
                // Groups is set again.
                if(groups == null && oid != 0)
                {
                    LoadGroups();
                }
                else if (groups == null)
                {
                    groups = new List<string>();
                }
                return groups; 
            }
            set => groups = value;
        }
        /// <summary>
        /// Uses only the major number, so channel 7.2 named "News" shows as "7 - News";
        /// FormattedNumber is the form that includes the minor part.
        /// </summary>
        public override string ToString()
        {
            return number.ToString() + " - " + name;
        }
        /// <summary>
        /// Builds a fresh list on each call, so adding to or removing from it leaves the channel
        /// unchanged, though the ChannelMapping objects inside are the channel's own.
        /// </summary>
        public List<ChannelMapping> Mappings
        {
            get 
            {
                List<ChannelMapping> mappings = new List<ChannelMapping>();
                foreach(ChannelMapping mapping in captureSourceChannelMappings.Values)
                {
                    mappings.Add(mapping);
                }
                return mappings;
            }
        }

        /// <summary>
        /// Returns null when the channel has no mapping for that capture source;
        /// LoadForCaptureSource uses this to filter channels by source.
        /// </summary>
        public ChannelMapping GetChannelMapping(int captureSourceOID)
        {
            if(captureSourceChannelMappings.ContainsKey(captureSourceOID))
            {
                return captureSourceChannelMappings[captureSourceOID];
            }
            return null;
        }

        /// <summary>
        /// Changes only the in-memory mapping; SaveAll writes it to CHANNEL_MAPPING.
        /// </summary>
        public void SetChannelMapping(int captureSourceOID, ChannelMapping channelMapping)
        {
            captureSourceChannelMappings[captureSourceOID] = channelMapping;
        }

        /// <summary>
        /// Replaces the whole membership of a named group with the given channels in list order,
        /// creating the group name first if it does not exist; an empty list leaves the group with
        /// no members.
        /// </summary>
        public static void SaveGroupMemberships(string group, List<Channel> channels)
        {
            DatabaseHelper dbHelper = DatabaseHelper.GetInstance();
            DbConnection dbConn = dbHelper.GetConnection();
            try
            {
                // get named groups
                Dictionary<string, int> namedGroups = new Dictionary<string, int>();
                // All group names and oids are read before the transaction starts so the name
                // lookup below needs no further query.
                string sql = "select * from CHANNEL_GROUP_NAME";
                DbDataReader reader = dbHelper.CreateCommand(dbConn, sql).ExecuteReader();
                while (reader.Read())
                {
                    namedGroups[reader.GetString(reader.GetOrdinal("name"))] = reader.GetInt32(reader.GetOrdinal("oid"));
                }
                reader.Close();

                // Group creation, the clearing delete and every membership insert share this
                // transaction, so none of them is kept unless the commit is reached.
                DbTransaction dbTran = dbConn.BeginTransaction();
                DbCommand createGroupCommand = dbHelper.CreateCommand(dbConn, "insert into CHANNEL_GROUP_NAME (name) values (@name)");
                createGroupCommand.Parameters.Add(dbHelper.GetDatabaseParameter("@name", DbType.String));
                createGroupCommand.Prepare();
                createGroupCommand.Transaction = dbTran;
                DbCommand insertCommand = dbHelper.CreateCommand(dbConn, "insert into CHANNEL_GROUP (channel_oid, group_oid, sort) values (@channel_oid,@group_oid,@sort)");
                insertCommand.Parameters.Add(dbHelper.GetDatabaseParameter("@channel_oid", DbType.Int32));
                insertCommand.Parameters.Add(dbHelper.GetDatabaseParameter("@group_oid", DbType.Int32));
                insertCommand.Parameters.Add(dbHelper.GetDatabaseParameter("@sort", DbType.Int32));
                insertCommand.Prepare();
                insertCommand.Transaction = dbTran;
                // Removes every membership row of the group (the parameter carries the group oid),
                // so channels missing from the new list are dropped from the group.
                DbCommand deleteCommand = dbHelper.CreateCommand(dbConn, "delete from CHANNEL_GROUP where group_oid=@channel_oid");
                deleteCommand.Parameters.Add(dbHelper.GetDatabaseParameter("@channel_oid", DbType.Int32));
                deleteCommand.Prepare();
                deleteCommand.Transaction = dbTran;

                int groupOID = 0;
                // An existing group is emptied before re-insertion, which keeps the same channel
                // from getting two rows in this group.
                if (namedGroups.ContainsKey(group))
                {
                    groupOID = namedGroups[group];
                    deleteCommand.Parameters[0].Value = groupOID;
                    // Each value is assigned together with an explicit Int32 type, matching the
                    // type the parameter was declared with.
                    deleteCommand.Parameters[0].DbType = DbType.Int32;
                    deleteCommand.ExecuteNonQuery();
                }
                else
                {
                    // A new group has no membership rows yet, so no delete is needed before the
                    // inserts.
                    createGroupCommand.Parameters[0].Value = group;
                    createGroupCommand.Parameters[0].DbType = DbType.String;
                    createGroupCommand.ExecuteNonQuery();
                    // GetNewIdentity is read on the same connection immediately after the insert
                    // so it returns the oid of the row just created.
                    groupOID = Convert.ToInt32(dbHelper.GetNewIdentity(dbConn));
                    namedGroups[group] = groupOID;
                }

                // Sort values follow list order starting at 1: a list of three channels is stored
                // with sort 1, 2 and 3.
                int sortOrder = 1;
                foreach (Channel channel in channels)
                {
                    insertCommand.Parameters[0].Value = channel.oid;
                    insertCommand.Parameters[0].DbType = DbType.Int32;
                    insertCommand.Parameters[1].Value = groupOID;
                    insertCommand.Parameters[1].DbType = DbType.Int32;
                    insertCommand.Parameters[2].Value = sortOrder;
                    insertCommand.Parameters[2].DbType = DbType.Int32;
                    insertCommand.ExecuteNonQuery();
                    sortOrder++;
                }

                // Committed only after every insert succeeded; an exception before this point
                // skips the commit and goes to the catch below.
                dbTran.Commit();

                dbConn.Close();
            }
            catch (Exception ex)
            {
                // The error is logged and not rethrown, so the caller cannot tell that the group
                // was left unchanged.
                Logger.Error("Unexpected error in Channel.SaveAll(): " + ex.ToString());
                dbConn.Close();
            }
        }

        /// <summary>
        /// Deletes a named group and all of its memberships; an unknown name leaves the database
        /// untouched.
        /// </summary>
        public static void RemoveChannelGroup(string group)
        {
            DatabaseHelper dbHelper = DatabaseHelper.GetInstance();
            DbConnection dbConn = dbHelper.GetConnection();

            try
            {
                int oid = 0;
                string sql = "select * from CHANNEL_GROUP_NAME";
                DbDataReader reader = dbHelper.CreateCommand(dbConn, sql).ExecuteReader();
                while (reader.Read())
                {
                    // Names are compared with exact, case-sensitive string equality, and the scan
                    // stops at the first match.
                    if (group == reader.GetString(reader.GetOrdinal("name")))
                    {
                        oid = reader.GetInt32(reader.GetOrdinal("oid"));
                        break;
                    }
                }
                reader.Close();

                // Oid 0 stands for "not found", so nothing is deleted when the name is absent.
                if(oid != 0)
                {
                    // Membership rows are deleted before the name row so no CHANNEL_GROUP row is
                    // left pointing at a removed group oid.
                    sql = "delete from CHANNEL_GROUP where group_oid=" + oid.ToString();

                    DbCommand deleteCommand = dbHelper.CreateCommand(dbConn, sql);
                    deleteCommand.ExecuteNonQuery();
                    deleteCommand.Dispose();

                    sql = "delete from CHANNEL_GROUP_NAME where oid=" + oid.ToString();

                    DbCommand deleteName = dbHelper.CreateCommand(dbConn, sql);
                    deleteName.ExecuteNonQuery();
                    deleteName.Dispose();
                }
                dbConn.Close();
            }
            catch(Exception ex)
            {
                Logger.Error("Unexpected error in Channel.RemoveGroupMemberships(): " + ex.ToString());
                dbConn.Close();
            }
        }

        /// <summary>
        /// Removes one channel from one named group, leaving the group name and the channel's other
        /// memberships in place.
        /// </summary>
        public static void RemoveGroupMembership(string group, Channel channel)
        {
            DatabaseHelper dbHelper = DatabaseHelper.GetInstance();
            DbConnection dbConn = dbHelper.GetConnection();

            try
            {
                int oid = 0;
                string sql = "select * from CHANNEL_GROUP_NAME";
                DbDataReader reader = dbHelper.CreateCommand(dbConn, sql).ExecuteReader();
                while (reader.Read())
                {
                    if (group == reader.GetString(reader.GetOrdinal("name")))
                    {
                        oid = reader.GetInt32(reader.GetOrdinal("oid"));
                        break;
                    }
                }
                reader.Close();

                if (oid != 0)
                {
                    // Both the channel oid and the group oid are matched, so only that channel's
                    // row in that group is removed.
                    sql = "delete from CHANNEL_GROUP where channel_oid=" + channel.OID.ToString() + " and group_oid=" + oid.ToString();

                    dbHelper.CreateCommand(dbConn, sql).ExecuteNonQuery();                    
                }
                dbConn.Close();
            }
            catch (Exception ex)
            {
                Logger.Error("Unexpected error in Channel.RemoveGroupMemberships(): " + ex.ToString());
                dbConn.Close();
            }
        }

        /// <summary>
        /// Adds one channel to a named group, creating the group name first if needed; with a null
        /// channel it only makes sure the group exists.
        /// </summary>
        public static void AddGroupMembership(string group, Channel channel)
        {
            DatabaseHelper dbHelper = DatabaseHelper.GetInstance();
            DbConnection dbConn = dbHelper.GetConnection();

            try
            {
                // get named groups
                int oid = 0;
                string sql = "select * from CHANNEL_GROUP_NAME";
                DbDataReader reader = dbHelper.CreateCommand(dbConn, sql).ExecuteReader();
                while (reader.Read())
                {
                    if(group == reader.GetString(reader.GetOrdinal("name")))
                    {
                        oid = reader.GetInt32(reader.GetOrdinal("oid"));
                        break;
                    }
                }
                reader.Close();

                // A missing group is created here and its new oid is used for the membership
                // insert below.
                if (oid == 0)
                {
                    DbCommand createGroupCommand = dbHelper.CreateCommand(dbConn, "insert into CHANNEL_GROUP_NAME (name) values (@name)");
                    createGroupCommand.Parameters.Add(dbHelper.GetDatabaseParameter("@name", DbType.String));
                    createGroupCommand.Parameters[0].Value = group;
                    createGroupCommand.Parameters[0].DbType = DbType.String;
                    createGroupCommand.ExecuteNonQuery();
                    oid = Convert.ToInt32(dbHelper.GetNewIdentity(dbConn));
                    createGroupCommand.Dispose();
                }

                // if channel null dont worry about channel
                if (channel != null)
                {
                    // No check is made for an existing row, so calling this twice for the same
                    // channel and group inserts two membership rows.
                    DbCommand insertCommand = dbHelper.CreateCommand(dbConn, "insert into CHANNEL_GROUP (channel_oid, group_oid, sort) values (@channel_oid,@group_oid,@sort)");
                    insertCommand.Parameters.Add(dbHelper.GetDatabaseParameter("@channel_oid", DbType.Int32));
                    insertCommand.Parameters.Add(dbHelper.GetDatabaseParameter("@group_oid", DbType.Int32));
                    insertCommand.Parameters.Add(dbHelper.GetDatabaseParameter("@sort", DbType.Int32));
                    insertCommand.Parameters[0].Value = channel.oid;
                    insertCommand.Parameters[0].DbType = DbType.Int32;
                    insertCommand.Parameters[1].Value = oid;
                    insertCommand.Parameters[1].DbType = DbType.Int32;
                    // The new member is placed after the channel's current groups count; the
                    // Groups property loads them first if needed.
                    insertCommand.Parameters[2].Value = channel.Groups.Count + 1;
                    insertCommand.Parameters[2].DbType = DbType.Int32;
                    // The channel's cached Groups list is not changed by this insert; it still
                    // holds the names read before the call.
                    insertCommand.ExecuteNonQuery();
                }

                dbConn.Close();
            }
            catch (Exception ex)
            {
                Logger.Error("Unexpected error in Channel.RemoveGroupMemberships(): " + ex.ToString());
                dbConn.Close();
            }
        }

        // a convenient method for doing all at once to improve performance as necessary
        public static void DeleteAll(List<Channel> channels)
        {
            // Deletes each listed channel with its EPG events, mappings and group memberships, all
            // inside one transaction.
            DatabaseHelper dbHelper = DatabaseHelper.GetInstance();
            DbConnection dbConn = dbHelper.GetConnection();
            try
            {
                // A failure on any channel skips the commit, so the batch is kept whole or not at
                // all.
                DbTransaction dbTran = dbConn.BeginTransaction();
                DbCommand epgDeleteCommand = dbHelper.CreateCommand(dbConn, "delete from EPG_EVENT where channel_oid=@oid");
                // The parameter is declared as String, but its type is set to Int32 each time a
                // channel OID is assigned below.
                epgDeleteCommand.Parameters.Add(dbHelper.GetDatabaseParameter("@oid", DbType.String));
                epgDeleteCommand.Prepare();
                epgDeleteCommand.Transaction = dbTran;

                DbCommand mappingDeleteCommand = dbHelper.CreateCommand(dbConn, "delete from CHANNEL_MAPPING where channel_oid=@oid");
                mappingDeleteCommand.Parameters.Add(dbHelper.GetDatabaseParameter("@oid", DbType.String));
                mappingDeleteCommand.Prepare();
                mappingDeleteCommand.Transaction = dbTran;

                DbCommand groupDeleteCommand = dbHelper.CreateCommand(dbConn, "delete from CHANNEL_GROUP where channel_oid=@oid");
                groupDeleteCommand.Parameters.Add(dbHelper.GetDatabaseParameter("@oid", DbType.String));
                groupDeleteCommand.Prepare();
                groupDeleteCommand.Transaction = dbTran;

                DbCommand channelDeleteCommand = dbHelper.CreateCommand(dbConn, "delete from CHANNEL where oid=@oid");
                channelDeleteCommand.Parameters.Add(dbHelper.GetDatabaseParameter("@oid", DbType.String));
                channelDeleteCommand.Prepare();
                channelDeleteCommand.Transaction = dbTran;

                // For each channel, rows referencing its oid in EPG_EVENT, CHANNEL_MAPPING and
                // CHANNEL_GROUP are removed before the CHANNEL row itself.
                foreach (Channel channel in channels)
                {
                    epgDeleteCommand.Parameters[0].Value = channel.OID;
                    epgDeleteCommand.Parameters[0].DbType = DbType.Int32;
                    epgDeleteCommand.ExecuteNonQuery();

                    mappingDeleteCommand.Parameters[0].Value = channel.OID;
                    mappingDeleteCommand.Parameters[0].DbType = DbType.Int32;
                    mappingDeleteCommand.ExecuteNonQuery();

                    groupDeleteCommand.Parameters[0].Value = channel.OID;
                    groupDeleteCommand.Parameters[0].DbType = DbType.Int32;
                    groupDeleteCommand.ExecuteNonQuery();

                    channelDeleteCommand.Parameters[0].Value = channel.OID;
                    channelDeleteCommand.Parameters[0].DbType = DbType.Int32;
                    channelDeleteCommand.ExecuteNonQuery();
                }

                // All deletes become visible together here; an exception earlier means none of
                // them is committed.
                dbTran.Commit();

                dbConn.Close();
            }
            catch (Exception ex)
            {
                Logger.Error("Unexpected error in Channel.SaveAll(): " + ex.ToString());
                dbConn.Close();
            }
        }

        // a convenient method for doing all at once to improve performance as necessary
        public static void SaveAll(List<Channel> channels)
        {
            // Inserts new channels, updates existing ones and rewrites each channel's in-memory
            // mappings, all in one transaction; new channels get their oid assigned in place.
            DatabaseHelper dbHelper = DatabaseHelper.GetInstance();
            DbConnection dbConn = dbHelper.GetConnection();
            try
            {
                // Every channel and mapping write in the loop is part of this transaction and is
                // kept only if the commit below is reached.
                DbTransaction dbTran = dbConn.BeginTransaction();

                // get named groups
                Dictionary<string, int> namedGroups = new Dictionary<string, int>();
                string sql = "select * from CHANNEL_GROUP_NAME";
                DbDataReader reader = dbHelper.CreateCommand(dbConn, sql).ExecuteReader();
                while (reader.Read())
                {
                    namedGroups[reader.GetString(reader.GetOrdinal("name"))] = reader.GetInt32(reader.GetOrdinal("oid"));
                }
                reader.Close();

                // Prepared once and reused for each new channel, with only the parameter values
                // changing per row.
                DbCommand insertChannelCommand = dbHelper.CreateCommand(dbConn, "insert into CHANNEL (name, number, epg_source, epg_mapping, minor) values (@name, @number, @epg_source, @epg_mapping, @minor)");
                insertChannelCommand.Parameters.Add(dbHelper.GetDatabaseParameter("@name", DbType.String));
                insertChannelCommand.Parameters.Add(dbHelper.GetDatabaseParameter("@number", DbType.Int32));
                insertChannelCommand.Parameters.Add(dbHelper.GetDatabaseParameter("@epg_source", DbType.String));
                insertChannelCommand.Parameters.Add(dbHelper.GetDatabaseParameter("@epg_mapping", DbType.String));
                insertChannelCommand.Parameters.Add(dbHelper.GetDatabaseParameter("@minor", DbType.Int32));
                insertChannelCommand.Prepare();
                insertChannelCommand.Transaction = dbTran;

                DbCommand updateChannelCommand = dbHelper.CreateCommand(dbConn, "update CHANNEL set name=@name, epg_source=@epg_source, epg_mapping=@epg_mapping, number=@number, minor=@minor where oid=@oid");
                updateChannelCommand.Parameters.Add(dbHelper.GetDatabaseParameter("@name", DbType.String));
                updateChannelCommand.Parameters.Add(dbHelper.GetDatabaseParameter("@epg_source", DbType.String));
                updateChannelCommand.Parameters.Add(dbHelper.GetDatabaseParameter("@epg_mapping", DbType.String));
                updateChannelCommand.Parameters.Add(dbHelper.GetDatabaseParameter("@number", DbType.Int32));
                updateChannelCommand.Parameters.Add(dbHelper.GetDatabaseParameter("@minor", DbType.Int32));
                updateChannelCommand.Parameters.Add(dbHelper.GetDatabaseParameter("@oid", DbType.Int32));
                updateChannelCommand.Prepare();
                updateChannelCommand.Transaction = dbTran;

                // Used to delete a channel's existing mapping for one capture source before the
                // current one is inserted, so each saved (source, channel) pair ends up with a
                // single row.
                DbCommand deleteUnmappedCommand = dbHelper.CreateCommand(dbConn, "delete from CHANNEL_MAPPING where capture_source_oid=@capture_source_oid and channel_oid=@channel_oid");
                deleteUnmappedCommand.Parameters.Add(dbHelper.GetDatabaseParameter("@capture_source_oid", DbType.Int32));
                deleteUnmappedCommand.Parameters.Add(dbHelper.GetDatabaseParameter("@channel_oid", DbType.Int32));
                deleteUnmappedCommand.Prepare();
                deleteUnmappedCommand.Transaction = dbTran;

                // Every mapping written here is stored with enabled set to 'Y'.
                DbCommand insertMappingCommand = dbHelper.CreateCommand(dbConn, "insert into CHANNEL_MAPPING (channel_oid, capture_source_oid, channel_source_number, tuning, enabled, service_type, cached_info) values (@oid, @capture_source_oid, @channel_source_number, @tuning, 'Y', @servce_type, @cached_info)");
                insertMappingCommand.Parameters.Add(dbHelper.GetDatabaseParameter("@oid", DbType.Int32));
                insertMappingCommand.Parameters.Add(dbHelper.GetDatabaseParameter("@capture_source_oid", DbType.Int32));
                insertMappingCommand.Parameters.Add(dbHelper.GetDatabaseParameter("@channel_source_number", DbType.Int32));
                insertMappingCommand.Parameters.Add(dbHelper.GetDatabaseParameter("@tuning", DbType.String));
                insertMappingCommand.Parameters.Add(dbHelper.GetDatabaseParameter("@servce_type", DbType.Int32));
                insertMappingCommand.Parameters.Add(dbHelper.GetDatabaseParameter("@cached_info", DbType.String));
                insertMappingCommand.Prepare();
                insertMappingCommand.Transaction = dbTran;

                DbCommand createGroupCommand = dbHelper.CreateCommand(dbConn, "insert into CHANNEL_GROUP_NAME (name) values (@name)");
                createGroupCommand.Parameters.Add(dbHelper.GetDatabaseParameter("@name", DbType.String));
                createGroupCommand.Prepare();
                createGroupCommand.Transaction = dbTran;
                DbCommand insertCommand = dbHelper.CreateCommand(dbConn, "insert into CHANNEL_GROUP (channel_oid, group_oid) values (@channel_oid, @group_oid)");
                insertCommand.Parameters.Add(dbHelper.GetDatabaseParameter("@channel_oid", DbType.Int32));
                insertCommand.Parameters.Add(dbHelper.GetDatabaseParameter("@group_oid", DbType.Int32));
                insertCommand.Prepare();
                insertCommand.Transaction = dbTran;
                DbCommand deleteCommand = dbHelper.CreateCommand(dbConn, "delete from CHANNEL_GROUP where channel_oid=@channel_oid");
                deleteCommand.Parameters.Add(dbHelper.GetDatabaseParameter("@channel_oid", DbType.Int32));
                deleteCommand.Prepare();
                deleteCommand.Transaction = dbTran;

                foreach (Channel channel in channels)
                {

                    bool isNew = false;

                    // OID 0 or -1 marks a channel that has not been saved, so it is inserted
                    // instead of updated.
                    if (channel.oid == 0 || channel.oid == -1)
                    {
                        isNew = true;

                        // The inserted name is trimmed at both ends, while the update branch
                        // writes the name exactly as held.
                        insertChannelCommand.Parameters[0].Value = channel.name.Trim();
                        insertChannelCommand.Parameters[0].DbType = DbType.String;
                        insertChannelCommand.Parameters[1].Value = channel.number;
                        insertChannelCommand.Parameters[1].DbType = DbType.Int32;
                        insertChannelCommand.Parameters[2].Value = channel.epgSource;
                        insertChannelCommand.Parameters[2].DbType = DbType.String;
                        insertChannelCommand.Parameters[3].Value = channel.epgMapping;
                        insertChannelCommand.Parameters[3].DbType = DbType.String;
                        insertChannelCommand.Parameters[4].Value = channel.minor;
                        insertChannelCommand.Parameters[4].DbType = DbType.Int32;
                        insertChannelCommand.ExecuteNonQuery();
                        // The new oid is written back to the channel so the mapping rows below and
                        // later calls refer to the stored row.
                        channel.oid = Convert.ToInt32(dbHelper.GetNewIdentity(dbConn));
                    }
                    else
                    {
                        // Updates every stored column of the channel row, matched by oid.
                        updateChannelCommand.Parameters[0].Value = channel.name;
                        updateChannelCommand.Parameters[0].DbType = DbType.String;
                        updateChannelCommand.Parameters[1].Value = channel.epgSource;
                        updateChannelCommand.Parameters[1].DbType = DbType.String;
                        updateChannelCommand.Parameters[2].Value = channel.epgMapping;
                        updateChannelCommand.Parameters[2].DbType = DbType.String;
                        updateChannelCommand.Parameters[3].Value = channel.number;
                        updateChannelCommand.Parameters[3].DbType = DbType.Int32;
                        updateChannelCommand.Parameters[4].Value = channel.minor;
                        updateChannelCommand.Parameters[4].DbType = DbType.Int32;
                        updateChannelCommand.Parameters[5].Value = channel.oid;
                        updateChannelCommand.Parameters[5].DbType = DbType.Int32;
                        updateChannelCommand.ExecuteNonQuery();
                    }

                    // loop multiple mappings
                    foreach (int captureSourceOID in channel.captureSourceChannelMappings.Keys)
                    {
                        ChannelMapping channelMapping = channel.captureSourceChannelMappings[captureSourceOID];

                        // A new channel cannot have mapping rows yet, so the delete runs only for
                        // existing ones; mappings no longer in the dictionary are not deleted
                        // here.
                        if (!isNew)
                        {
                            deleteUnmappedCommand.Parameters[0].Value = captureSourceOID;
                            deleteUnmappedCommand.Parameters[0].DbType = DbType.Int32;
                            deleteUnmappedCommand.Parameters[1].Value = channel.oid;
                            deleteUnmappedCommand.Parameters[1].DbType = DbType.Int32;
                            deleteUnmappedCommand.ExecuteNonQuery();
                        }

                        insertMappingCommand.Parameters[0].Value = channel.oid;
                        insertMappingCommand.Parameters[0].DbType = DbType.Int32;
                        insertMappingCommand.Parameters[1].Value = captureSourceOID;
                        insertMappingCommand.Parameters[1].DbType = DbType.Int32;
                        insertMappingCommand.Parameters[2].Value = channelMapping.channelNumber;
                        insertMappingCommand.Parameters[2].DbType = DbType.Int32;
                        insertMappingCommand.Parameters[3].Value = channelMapping.tuning;
                        insertMappingCommand.Parameters[3].DbType = DbType.String;
                        insertMappingCommand.Parameters[4].Value = channelMapping.serviceType;
                        insertMappingCommand.Parameters[4].DbType = DbType.Int32;
                        insertMappingCommand.Parameters[5].Value = channelMapping.CachedInfo;
                        insertMappingCommand.Parameters[5].DbType = DbType.String;
                        insertMappingCommand.ExecuteNonQuery();
                    }
                }

                // Channel rows, new oids and mapping rows are committed together; on an exception
                // the channel objects may already hold oids of rows that were not committed.
                dbTran.Commit();

                dbConn.Close();
            }
            catch (Exception ex)
            {
                Logger.Error("Unexpected error in Channel.SaveAll(): " + ex.ToString());
                dbConn.Close();
            }
        }

        /// <summary>
        /// Saves just this channel through SaveAll, which also gives it an oid if it is new.
        /// </summary>
        public void Save()
        {
            SaveAll(new List<Channel> { this });
        }

        /// <summary>
        /// Deletes this channel's EPG events, mappings, group memberships and channel row by its
        /// oid.
        /// </summary>
        public void Delete()
        {
            DatabaseHelper dbHelper = DatabaseHelper.GetInstance();
            DbConnection dbConn = dbHelper.GetConnection();

            try
            {
                // The four deletes run one by one without a transaction, so a failure part way
                // leaves the earlier deletes in place.
                dbHelper.CreateCommand(dbConn, "delete from EPG_EVENT where channel_oid=" + oid.ToString()).ExecuteNonQuery();
                dbHelper.CreateCommand(dbConn, "delete from CHANNEL_MAPPING where channel_oid=" + oid.ToString()).ExecuteNonQuery();
                dbHelper.CreateCommand(dbConn, "delete from CHANNEL_GROUP where channel_oid=" + oid.ToString()).ExecuteNonQuery();
                dbHelper.CreateCommand(dbConn, "delete from CHANNEL where oid=" + oid.ToString()).ExecuteNonQuery();
                dbConn.Close();
            }
            catch (Exception)
            {
                // Errors here are not logged; the connection is closed and the method returns
                // normally.
                dbConn.Close();
            }
        }

        /// <summary>
        /// Removes every mapping for one capture source, then clears channels, group memberships
        /// and EPG events that no longer belong to any mapped channel.
        /// </summary>
        public static void DeleteAllMappings(int captureSourceOID)
        {
            DatabaseHelper dbHelper = DatabaseHelper.GetInstance();
            DbConnection dbConn = dbHelper.GetConnection();

            try
            {
                dbHelper.CreateCommand(dbConn, "delete from CHANNEL_MAPPING where capture_source_oid=" + captureSourceOID.ToString()).ExecuteNonQuery();
                // Deletes any channel with no remaining mapping from any capture source, not only
                // those that were mapped to this one; it has to run after the mapping delete
                // above.
                dbHelper.CreateCommand(dbConn, "delete from CHANNEL where oid not in (select channel_oid from CHANNEL_MAPPING)").ExecuteNonQuery();
                // Runs after the channel delete so memberships of the channels just removed are
                // swept too; the EPG delete below follows the same order.
                dbHelper.CreateCommand(dbConn, "delete from CHANNEL_GROUP where channel_oid not in (select oid from CHANNEL)").ExecuteNonQuery();
                dbHelper.CreateCommand(dbConn, "delete from EPG_EVENT where channel_oid not in (select oid from CHANNEL)").ExecuteNonQuery();
                dbConn.Close();
            }
            catch (Exception)
            {
                dbConn.Close();
            }
        }

        /// <summary>
        /// Removes this channel's mapping for one capture source in memory and in the database;
        /// when no mapping is left the channel itself is removed.
        /// </summary>
        public void DeleteMapping(int captureSourceOID)
        {
            if(captureSourceChannelMappings.ContainsKey(captureSourceOID))
            {
                captureSourceChannelMappings.Remove(captureSourceOID);
            }

            DatabaseHelper dbHelper = DatabaseHelper.GetInstance();
            DbConnection dbConn = dbHelper.GetConnection();

            try
            {
                dbHelper.CreateCommand(dbConn, "delete from CHANNEL_MAPPING where capture_source_oid=" + captureSourceOID.ToString() + " and channel_oid=" + oid.ToString()).ExecuteNonQuery();
                // Decided from the in-memory dictionary, so a channel whose object holds no other
                // mapping is treated as unmapped even if the database holds more rows.
                if (captureSourceChannelMappings.Count == 0)
                {
                    dbHelper.CreateCommand(dbConn, "delete from CHANNEL_GROUP where channel_oid=" + oid.ToString()).ExecuteNonQuery();
                    // Deletes every unmapped channel in the table, which includes this one once
                    // its last mapping row is gone.
                    dbHelper.CreateCommand(dbConn, "delete from CHANNEL where oid not in (select channel_oid from CHANNEL_MAPPING)").ExecuteNonQuery();
                    dbHelper.CreateCommand(dbConn, "delete from EPG_EVENT where channel_oid not in (select oid from CHANNEL)").ExecuteNonQuery();
                }

                dbConn.Close();
            }
            catch (Exception)
            {
                dbConn.Close();
            }
        }

        /// <summary>
        /// Capture source 0 means "no filter", so every mapped channel is returned.
        /// </summary>
        public static List<Channel> LoadAll()
        {
            return LoadForCaptureSource(0);
        }

        /// <summary>
        /// Channel OID 0 means no single-channel restriction.
        /// </summary>
        public static List<Channel> LoadForCaptureSource(int forCaptureSourceOID)
        {
            return LoadForCaptureSource(forCaptureSourceOID, 0);
        }

        /// <summary>
        /// Returns the channel with the given oid and all its mappings, or null when no mapped
        /// channel has that oid.
        /// </summary>
        public static Channel LoadByOID(int channelOID)
        {
            Channel channel = null;
            // OID 0 is answered without a query by a new channel named "VOD" with number 0 and no
            // mappings.
            if(channelOID == 0)
            {
                channel = new Channel();
                channel.name = "VOD";
                channel.number = 0;
                return channel;
            }
            List<Channel> channels = LoadForCaptureSource(0, channelOID);
            if(channels.Count > 0)
            {
                channel = channels[0];
            }
            return channel;
        }

        /// <summary>
        /// Shared loader: either capture source or channel oid may be 0 to skip that filter; both
        /// filters end up returning channels with all of their mappings.
        /// </summary>
        private static List<Channel> LoadForCaptureSource(int forCaptureSourceOID, int channelOID)
        {
            List<Channel> channels = new List<Channel>();

            DatabaseHelper dbHelper = DatabaseHelper.GetInstance();
            DbConnection dbConn = dbHelper.GetConnection();

            try
            {
                // Starts as an unsaved channel with OID 0, so the first row read always begins a
                // new channel.
                Channel channel = new Channel();
                string sql = "select * from CHANNEL c inner join CHANNEL_MAPPING cm ON c.oid = cm.channel_oid";
                if(channelOID != 0)
                {
                    // The channel filter is appended to the join condition, so only mapping rows
                    // of that channel join and only that channel is returned.
                    sql += " and channel_oid=" + channelOID.ToString();
                }
                // Rows are sorted by channel number and minor, which also decides the order of the
                // returned list.
                sql += "  order by c.number, c.minor";
                DbDataReader reader = dbHelper.CreateCommand(dbConn, sql).ExecuteReader();
                while (reader.Read())
                {
                    int rowOID = reader.GetInt32(reader.GetOrdinal("oid"));
                    // A new Channel is started whenever the row's oid differs from the previous
                    // row's; following rows with the same oid add mappings to it, so one channel's
                    // rows are expected to arrive together.
                    if (rowOID != channel.OID)
                    {
                        channel = new Channel();
                        channel.oid = rowOID;
                        channel.name = reader.GetString(reader.GetOrdinal("name"));
                        channel.number = reader.GetInt32(reader.GetOrdinal("number"));
                        channel.minor = reader.GetInt32(reader.GetOrdinal("minor"));
                        channel.epgSource = reader.GetString(reader.GetOrdinal("epg_source"));
                        channel.epgMapping = reader.GetString(reader.GetOrdinal("epg_mapping"));

                        channels.Add(channel);
                    }

                    int captureSourceOID = reader.GetInt32(reader.GetOrdinal("capture_source_oid"));
                    int channelNumber = reader.GetInt32(reader.GetOrdinal("channel_source_number"));
                    int serviceType = reader.GetInt32(reader.GetOrdinal("service_type"));
                    string tuning = reader.GetString(reader.GetOrdinal("tuning"));
                    string cachedInfo = reader.GetString(reader.GetOrdinal("cached_info"));
                    // This loader is the only one in the file that reads cached_info into the
                    // mapping.
                    ChannelMapping mapping = new ChannelMapping(captureSourceOID, channelNumber, tuning, serviceType, cachedInfo);
                    channel.SetChannelMapping(captureSourceOID, mapping);
                }

                // The capture source filter is applied after loading: channels with a mapping for
                // that source are kept along with their mappings for other sources.
                if(forCaptureSourceOID != 0)
                {
                    List<Channel> workingChannels = new List<Channel>();
                    foreach(Channel checkChannel in channels)
                    {
                        if(checkChannel.GetChannelMapping(forCaptureSourceOID) != null)
                        {
                            workingChannels.Add(checkChannel);
                        }
                    }
                    channels = workingChannels;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex.ToString());
            }

            // Runs after the try and catch alike, so the connection is handed back whether or not
            // loading failed; on failure the channels read so far are returned.
            DatabaseHelper.GetInstance().FreeConnection(dbConn);
            return channels;
        }

        /// <summary>
        /// Returns the EPG source name for display, or "None" when it is empty.
        /// </summary>
        public string GetReadableEPGSummary()
        {
            string summary = EPGSource;
            try
            {
                // XMLTV and Freesat (UK) return the source name with no further checks.
                if(EPGSource == "XMLTV")
                {
                }
                else if(EPGSource == "Schedules Direct")
                {
                    // The parsed document is not used; parsing only sends a malformed mapping to
                    // the catch, where it is logged and the source name is still returned.
                    System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
                    doc.LoadXml(epgMapping);
                }
                else if (EPGSource == "DVB/ATSC EPG")
                {
                    System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
                    doc.LoadXml(epgMapping);
                }
                else if (EPGSource == "Freesat (UK)")
                {
                }
                else if(summary == "")
                {
                    // Only an empty source string that matched none of the named sources is shown
                    // as "None".
                    summary = "None";
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Unexpected error parsing channel EPG source: " + ex.ToString());
            }
            return summary;
        }

        /// <summary>
        /// Returns the first channel, by number and minor, that has a mapping with exactly the
        /// given tuning, with all of its mappings; null when none matches or on error.
        /// </summary>
        public static Channel LoadForFromTuning(string tuning)
        {
            Channel channel = null;

            DatabaseHelper dbHelper = DatabaseHelper.GetInstance();
            DbConnection dbConn = dbHelper.GetConnection();

            try
            {
                channel = null;

                // The exists sub-query selects channels by any of their mappings while the join
                // still returns every mapping row of those channels.
                string sql = "select * from CHANNEL c inner join CHANNEL_MAPPING cm ON c.oid = cm.channel_oid and exists (select 1 from CHANNEL_MAPPING cm2 where cm2.channel_oid = cm.channel_oid and cm2.tuning=@tuning)";
                sql += "  order by c.number, c.minor";
                DbCommand command = dbHelper.CreateCommand(dbConn, sql);
                command.Parameters.Add(dbHelper.GetDatabaseParameter("@tuning", DbType.String));
                command.Parameters[0].Value = tuning;
                command.Parameters[0].DbType = DbType.String;
                DbDataReader reader = command.ExecuteReader();
                while (reader.Read())
                {
                    // The Channel is created on the first row, so an empty result leaves channel
                    // null.
                    if (channel == null)
                    {
                        channel = new Channel();
                    }
                    int rowOID = reader.GetInt32(reader.GetOrdinal("oid"));
                    if (rowOID != channel.OID)
                    {
                        // A different oid after the first channel has been filled means the next
                        // matching channel has started; reading stops so only one channel is
                        // returned.
                        if(channel.OID != 0)
                        {
                            break;
                        }
                        channel.oid = rowOID;
                        channel.name = reader.GetString(reader.GetOrdinal("name"));
                        channel.number = reader.GetInt32(reader.GetOrdinal("number"));
                        channel.minor = reader.GetInt32(reader.GetOrdinal("minor"));
                        channel.epgSource = reader.GetString(reader.GetOrdinal("epg_source"));
                        channel.epgMapping = reader.GetString(reader.GetOrdinal("epg_mapping"));
                    }

                    int captureSourceOID = reader.GetInt32(reader.GetOrdinal("capture_source_oid"));
                    int channelNumber = reader.GetInt32(reader.GetOrdinal("channel_source_number"));
                    int serviceType = reader.GetInt32(reader.GetOrdinal("service_type"));
                    tuning = reader.GetString(reader.GetOrdinal("tuning"));
                    // Built without cached info, unlike the mappings from LoadForCaptureSource.
                    ChannelMapping mapping = new ChannelMapping(captureSourceOID, channelNumber, tuning, serviceType);
                    channel.SetChannelMapping(captureSourceOID, mapping);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Unexpected error in Channel.LoadForFromTuning(): " + ex.ToString());
                // Any error discards a partially read channel and returns null.
                channel = null;
            }

            DatabaseHelper.GetInstance().FreeConnection(dbConn);
            return channel;
        }

        /// <summary>
        /// Returns all group names, sorted when the SortChannelGroups setting is on (true when
        /// unset), always headed by "All Channels".
        /// </summary>
        public static List<string> GetChannelGroups()
        {
            List<string> groups = new List<string>();
            DatabaseHelper dbHelper = DatabaseHelper.GetInstance();
            DbConnection dbConn = dbHelper.GetConnection();
            try
            {
                string sql = "select * from CHANNEL_GROUP_NAME";
                DbDataReader reader = dbHelper.CreateCommand(dbConn, sql).ExecuteReader();
                while (reader.Read())
                {
                    groups.Add(reader.GetString(reader.GetOrdinal("name")));
                }
                reader.Close();
            }
            catch (Exception ex)
            {
                Logger.Error(ex.ToString());
            }
            DatabaseHelper.GetInstance().FreeConnection(dbConn);

            // Sorting uses the default string comparer on the database names only.
            if(SettingsHelper.GetInstance().GetSetting("/Settings/General/SortChannelGroups", true))
            {
                groups.Sort();
            }

            // Inserted after sorting so "All Channels" always stays first; LoadForGroup treats
            // this name as every channel.
            groups.Insert(0, "All Channels");
            return groups;
        }

        /// <summary>
        /// Fills Groups for many channels with two queries instead of one per channel, matching
        /// membership rows to channels by OID in memory.
        /// </summary>
        public static void LoadGroups(List<Channel> channels)
        {
            Dictionary<int, Channel> channelLookup = new Dictionary<int, Channel>();
            foreach (Channel channel in channels)
            {
                // Each listed channel gets an empty list first, so a channel with no memberships
                // keeps an empty list and its Groups getter will not query again.
                channel.groups = new List<string>();
                channelLookup[channel.OID] = channel;
            }
            Dictionary<int, string> groupLookup = new Dictionary<int, string>();
            DatabaseHelper dbHelper = DatabaseHelper.GetInstance();
            DbConnection dbConn = dbHelper.GetConnection();
            try
            {
                string sql = "select * from CHANNEL_GROUP_NAME";
                DbDataReader reader = dbHelper.CreateCommand(dbConn, sql).ExecuteReader();
                while (reader.Read())
                {
                    groupLookup[reader.GetInt32(reader.GetOrdinal("oid"))] = reader.GetString(reader.GetOrdinal("name"));
                }
                reader.Close();

                // Every membership row is read, and rows for channels not in the list are skipped
                // in memory.
                sql = "select channel_oid, group_oid from CHANNEL_GROUP";
                reader = dbHelper.CreateCommand(dbConn, sql).ExecuteReader();
                while (reader.Read())
                {
                    int channelOID = reader.GetInt32(reader.GetOrdinal("channel_oid"));
                    if(channelLookup.ContainsKey(channelOID))
                    {
                        Channel channel = channelLookup[channelOID];
                        int groupOID = reader.GetInt32(reader.GetOrdinal("group_oid"));
                        // Membership rows whose group oid has no name row are ignored.
                        if(groupLookup.ContainsKey(groupOID))
                        {
                            if(channel.groups == null)
                            {
                                channel.groups = new List<string>();
                            }
                            channel.groups.Add(groupLookup[groupOID]);
                        }
                    }
                }
                reader.Close();
            }
            catch (Exception ex)
            {
                Logger.Error(ex.ToString());
            }
            DatabaseHelper.GetInstance().FreeConnection(dbConn);
        }

        /// <summary>
        /// Loads this channel's group names, used by the Groups getter the first time it is read.
        /// </summary>
        private void LoadGroups()
        {
            // The list is assigned before querying, so after a failure the channel keeps an empty
            // or partly filled list and is not reloaded.
            groups = new List<string>();
            Dictionary<int, string> groupLookup = new Dictionary<int, string>();
            DatabaseHelper dbHelper = DatabaseHelper.GetInstance();
            DbConnection dbConn = dbHelper.GetConnection();
            try
            {
                string sql = "select * from CHANNEL_GROUP_NAME";
                DbDataReader reader = dbHelper.CreateCommand(dbConn, sql).ExecuteReader();
                while (reader.Read())
                {
                    groupLookup[reader.GetInt32(reader.GetOrdinal("oid"))] = reader.GetString(reader.GetOrdinal("name"));
                }
                reader.Close();

                sql = "select group_oid from CHANNEL_GROUP where channel_oid=" + OID.ToString();
                reader = dbHelper.CreateCommand(dbConn, sql).ExecuteReader();
                while (reader.Read())
                {
                    int groupOID = reader.GetInt32(reader.GetOrdinal("group_oid"));
                    if (groupLookup.ContainsKey(groupOID))
                    {
                        groups.Add(groupLookup[groupOID]);
                    }
                }
                reader.Close();
            }
            catch (Exception ex)
            {
                Logger.Error(ex.ToString());
            }
            DatabaseHelper.GetInstance().FreeConnection(dbConn);
        }

        /// <summary>
        /// Returns the channels in a named group ordered by number and minor; "All Channels" in any
        /// letter case returns every channel.
        /// </summary>
        public static List<Channel> LoadForGroup(string group)
        {
            // Compared after ToLower, so "All Channels" and "ALL CHANNELS" both match.
            if(group.ToLower() == "all channels")
            {
                return LoadAll();
            }
            List<Channel> channels = new List<Channel>();
            // Results are taken from this list, so only channels with at least one mapping can be
            // returned, with their mappings already loaded.
            List<Channel> allChannels = LoadAll();
            DatabaseHelper dbHelper = DatabaseHelper.GetInstance();
            DbConnection dbConn = dbHelper.GetConnection();
            try
            {
                Dictionary<int, Channel> channelLookup = new Dictionary<int, Channel>();
                foreach (Channel channel in allChannels)
                {
                    channelLookup[channel.OID] = channel;
                }

                // The join with CHANNEL provides the ordering by number and minor; the group name
                // is passed as a parameter.
                string sql = "select cg.channel_oid from CHANNEL_GROUP cg, CHANNEL_GROUP_NAME cgn, CHANNEL c where cg.group_oid = cgn.oid and cgn.name = @name and cg.channel_oid = c.oid order by c.number, c.minor";
                DbCommand command = dbHelper.CreateCommand(dbConn, sql);
                command.Parameters.Add(dbHelper.GetDatabaseParameter("@name", DbType.String));
                command.Parameters[0].Value = group;
                command.Parameters[0].DbType = DbType.String;
                DbDataReader reader = command.ExecuteReader();
                while (reader.Read())
                {
                    int channelOID = reader.GetInt32(reader.GetOrdinal("channel_oid"));
                    if (channelLookup.ContainsKey(channelOID))
                    {
                        channels.Add(channelLookup[channelOID]);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex.ToString());
            }
            DatabaseHelper.GetInstance().FreeConnection(dbConn);
            return channels;
        }

        /// <summary>
        /// Returns channels having a mapping on the given capture source whose tuning matches a SQL
        /// LIKE pattern, each with all of its mappings; for example "%.mkv" selects tunings ending
        /// in ".mkv".
        /// </summary>
        public static List<Channel> LoadForTuningLike(int forCaptureSourceOID, string clause)
        {
            List<Channel> channels = new List<Channel>();

            DatabaseHelper dbHelper = DatabaseHelper.GetInstance();
            DbConnection dbConn = dbHelper.GetConnection();

            try
            {
                Channel channel = new Channel();
                // The exists sub-query restricts by source and pattern, while the join keeps every
                // mapping row of each matching channel, including those for other sources.
                string sql = "select * from CHANNEL c inner join CHANNEL_MAPPING cm ON c.oid = cm.channel_oid and exists (select 1 from CHANNEL_MAPPING cm2 where cm2.capture_source_oid = " + forCaptureSourceOID.ToString() + " and cm2.channel_oid = cm.channel_oid and cm2.tuning like @clause)";
                sql += "  order by c.number, c.minor";
                DbCommand command = dbHelper.CreateCommand(dbConn, sql);
                command.Parameters.Add(dbHelper.GetDatabaseParameter("@clause", DbType.String));
                // A null pattern is sent as an empty string, which matches only empty tunings.
                command.Parameters[0].Value = clause ?? "";
                command.Parameters[0].DbType = DbType.String;
                DbDataReader reader = command.ExecuteReader();
                while (reader.Read())
                {
                    int rowOID = reader.GetInt32(reader.GetOrdinal("oid"));
                    if (rowOID != channel.OID)
                    {
                        channel = new Channel();
                        channel.oid = rowOID;
                        channel.name = reader.GetString(reader.GetOrdinal("name"));
                        channel.number = reader.GetInt32(reader.GetOrdinal("number"));
                        channel.minor = reader.GetInt32(reader.GetOrdinal("minor"));
                        channel.epgSource = reader.GetString(reader.GetOrdinal("epg_source"));
                        channel.epgMapping = reader.GetString(reader.GetOrdinal("epg_mapping"));

                        channels.Add(channel);
                    }

                    int captureSourceOID = reader.GetInt32(reader.GetOrdinal("capture_source_oid"));
                    int channelNumber = reader.GetInt32(reader.GetOrdinal("channel_source_number"));
                    int serviceType = reader.GetInt32(reader.GetOrdinal("service_type"));
                    string tuning = reader.GetString(reader.GetOrdinal("tuning"));
                    // Built without cached info, like the mappings from LoadForFromTuning.
                    ChannelMapping mapping = new ChannelMapping(captureSourceOID, channelNumber, tuning, serviceType);
                    channel.SetChannelMapping(captureSourceOID, mapping);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex.ToString());
            }
            
            DatabaseHelper.GetInstance().FreeConnection(dbConn);
            return channels;
        }

        /// <summary>
        /// Loaded icon objects by channel OID; only successful loads are stored, so a channel
        /// without an icon is searched again on each access.
        /// </summary>
        private static Dictionary<int, object> iconCache = new Dictionary<int, object>();
        /// <summary>
        /// HasIcon results by channel OID, with false stored as well as true so a missing icon is
        /// not searched for again until ClearIconCache.
        /// </summary>
        private static Dictionary<int, bool> hasIconCache = new Dictionary<int, bool>();
        /// <summary>
        /// Deletes every group name that no membership row refers to.
        /// </summary>
        public static void RemoveUnusedGroups()
        {
            DatabaseHelper dbHelper = DatabaseHelper.GetInstance();
            DbConnection dbConn = dbHelper.GetConnection();

            try
            {
                string sql = "DELETE FROM CHANNEL_GROUP_NAME where NOT EXISTS (select 1 from CHANNEL_GROUP where group_oid = CHANNEL_GROUP_NAME.oid)";
                dbHelper.CreateCommand(dbConn, sql).ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                Logger.Error("Unexpected error removing unused channel groups: " + ex.ToString());
            }

            DatabaseHelper.GetInstance().FreeConnection(dbConn);
        }

        /// <summary>
        /// Deletes every channel whose first mapping's tuning contains ".mkv", all in one DeleteAll
        /// transaction.
        /// </summary>
        public static void DeleteOnDemand()
        {
            List<Channel> toDelete = new List<Channel>();
            foreach (Channel channel in LoadAll())
            {
                // Mappings[0] always exists here because LoadAll only returns channels with at
                // least one mapping row.
                if (channel.Mappings[0].tuning.Contains(".mkv"))
                {
                    toDelete.Add(channel);
                }
            }
            Channel.DeleteAll(toDelete);
        }
        /// <summary>
        /// Reports whether a non-empty image file named after the channel exists, caching the
        /// answer per OID.
        /// </summary>
        public bool HasIcon()
        {
            if(hasIconCache.ContainsKey(OID))
            {
                return hasIconCache[OID];
            }

            bool foundIcon = false;
            try
            {
                // The listed characters are removed and trailing whitespace trimmed: "A/B: News "
                // becomes "AB News".
                string[] forbiddenFilenameChars = new string[] { ":", "/", "?", "*", "'", "%", ">", "<", "|" };
                string cleanedChannelName = this.name;
                foreach (string forbiddenFilenameChar in forbiddenFilenameChars)
                {
                    cleanedChannelName = cleanedChannelName.Replace(forbiddenFilenameChar, "");
                }
                cleanedChannelName = cleanedChannelName.TrimEnd();
                // The candidate path is the user data directory followed by media, channels and
                // the cleaned name, with each extension tried in turn.
                string filename = SettingsHelper.GetInstance().GetUserDataDirectory() + "media" + Path.DirectorySeparatorChar + "channels" + Path.DirectorySeparatorChar + cleanedChannelName;

                string[] exts = new string[] { ".png", ".jpg", ".jpeg", ".gif" };
                foreach (string ext in exts)
                {
                    try
                    {
                        Logger.Verbose("Looking for: " + filename + ext);
                        // A zero-length file does not count as an icon, and the first extension
                        // found, in the listed order, ends the search.
                        if (File.Exists(filename + ext) && new FileInfo(filename + ext).Length > 0)
                        {
                            foundIcon = true;
                            break;
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Error("Unexpected error loading channel icon: " + ex.ToString());
                    }
                }
                // The answer is cached only when the lookup got this far; if building the path
                // threw, false is returned without caching.
                hasIconCache[OID] = foundIcon;
            }
            catch (Exception)
            {
                Logger.Error("Unexpected issue looking up channel icon for: " + FormattedNumber + " - " + Name);
            }
            return foundIcon;
        }

        /// <summary>
        /// Returns the cached icon for the channel's OID, or tries the extensions in order and
        /// loads the first file that the loader turns into a non-null object.
        /// </summary>
        private static object GetIconFromCache(Channel channel)
        {
            if (iconCache.ContainsKey(channel.OID))
            {
                return iconCache[channel.OID];
            }
            // Same name cleaning and path as HasIcon, so both methods look at the same files.
            string[] forbiddenFilenameChars = new string[] { ":", "/", "?", "*", "'", "%", ">", "<", "|" };
            string cleanedChannelName = channel.name;
            foreach (string forbiddenFilenameChar in forbiddenFilenameChars)
            {
                cleanedChannelName = cleanedChannelName.Replace(forbiddenFilenameChar, "");
            }
            cleanedChannelName = cleanedChannelName.TrimEnd();
            string filename = SettingsHelper.GetInstance().GetUserDataDirectory() + "media" + Path.DirectorySeparatorChar + "channels" + Path.DirectorySeparatorChar + cleanedChannelName;

            // Without a loader no file is read and null is returned.
            if (channelIconLoader != null)
            {
                object icon = null;
                string[] exts = new string[] { ".png", ".jpg", ".jpeg", ".gif" };
                foreach (string ext in exts)
                {
                    try
                    {
                        Logger.Verbose("Looking for: " + filename + ext);
                        // Unlike HasIcon, the file length is not checked here; a file the loader
                        // returns null for is passed over and the next extension is tried.
                        if (File.Exists(filename + ext))
                        {
                            icon = channelIconLoader.Load(filename + ext);
                            if (icon != null)
                            {
                                Logger.Debug("Loaded icon");
                                // Stored under the channel's OID, so later Icon reads return this
                                // object without touching the disk.
                                iconCache[channel.oid] = icon;
                                return icon;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Error("Unexpected error loading channel icon: " + ex.ToString());
                    }
                }
            }

            // Null results are not cached, so the files are checked again on the next Icon read.
            return null;
        }
    }
}
