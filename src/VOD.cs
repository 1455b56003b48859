/*
 * Holds one on-demand media entry and moves such entries between objects and the VOD table. Load
 * fetches one row by oid, and LoadAll fetches every row or the rows of one group; both borrow a
 * connection from the shared database helper, free it afterwards, and log errors instead of
 * throwing. SaveAll replaces every row of one source inside a transaction. URL, Command and Args
 * are left out of XML and JSON serialisation, and OID is written to JSON as ID.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Collections.Generic;

using System.Xml.Serialization;
using Newtonsoft.Json;
using System.Text;

namespace NUtility
{
    public class VOD   
	{
		private int oid;
		private String name = "";
		private String groupName = "";
		private String description = "";
		/// <summary>
		/// Starts null, unlike the other text fields; SaveAll turns null into an empty string
		/// before inserting.
		/// </summary>
		private String artworkUrl;
		private String source = "";

        [JsonProperty("ID")]
        public int OID
        {
            get { return this.oid; }
            set { this.oid = value; }
        }
		public String Name
		{
			get { return this.name; }
			set { this.name = value; }
		}

		public String Description
		{
			get { return this.description; }
			set { this.description = value; }
		}

		public String Source
		{
			get { return this.source; }
			set { this.source = value; }
		}

		public String ArtworkURL
		{
			get { return this.artworkUrl; }
			set { this.artworkUrl = value; }
		}
		public String GroupName
		{
			get { return this.groupName; }
			set { this.groupName = value; }
		}

        String url = "";
        [XmlIgnoreAttribute]
        [JsonIgnoreAttribute]
        public String URL
        {
            get { return this.url; }
            set { this.url = value; }
        }

        String command = "";
        [XmlIgnoreAttribute]
        [JsonIgnoreAttribute]
        public String Command
        {
            get { return this.command; }
            set { this.command = value; }
        }

        String args = "";
        [XmlIgnoreAttribute]
        [JsonIgnoreAttribute]
        public String Args
        {
            get { return this.args; }
            set { this.args = value; }
        }

        /// <summary>
        /// Reads the first matching row and returns null when there is none or when an error is
        /// logged. Only description is null-checked, so a null description keeps its empty default.
        /// </summary>
        public static VOD Load(int oid)
		{
            VOD vod = null;
            DatabaseHelper db = DatabaseHelper.GetInstance();
            DbConnection conn = db.GetConnection();
            try
            {
                DbCommand cmd = db.CreateCommand(conn, "select * from VOD where oid = @oid");
                cmd.Parameters.Add(db.GetDatabaseParameter("@oid", DbType.Int32));
                cmd.Parameters[0].Value = oid;
                cmd.Parameters[0].DbType = DbType.Int32;
                using DbDataReader reader = cmd.ExecuteReader();
                if (reader.Read())
                {
                    vod = new VOD();

                    vod.oid = reader.GetInt32(reader.GetOrdinal("oid"));
                    vod.source = reader.GetString(reader.GetOrdinal("source"));
                    vod.name = reader.GetString(reader.GetOrdinal("name"));
                    vod.artworkUrl = reader.GetString(reader.GetOrdinal("artwork"));
                    vod.groupName = reader.GetString(reader.GetOrdinal("group_name"));
                    vod.url = reader.GetString(reader.GetOrdinal("url"));
                    vod.command = reader.GetString(reader.GetOrdinal("command"));
                    vod.args = reader.GetString(reader.GetOrdinal("args"));
                    if (!reader.IsDBNull(reader.GetOrdinal("description")))
                    {
                        vod.description = reader.GetString(reader.GetOrdinal("description"));
                    }
                }
                reader.Close();
            }
            catch (Exception e)
            {
                Logger.Error("Unexpected error in VOD.LoadAll(): " + e.ToString());
            }

            // Reached after both success and a logged error, so the connection is handed back
            // either way.
            DatabaseHelper.GetInstance().FreeConnection(conn);

            return vod;
        }

		/// <summary>
		/// With no filter every row is returned; otherwise only rows whose group_name equals the
		/// filter exactly. A failure part way through is logged, and the rows read so far are
		/// returned.
		/// </summary>
		public static List<VOD> LoadAll(String filter=null)
		{        
            List<VOD> vods = new List<VOD>();

            DatabaseHelper db = DatabaseHelper.GetInstance();
            DbConnection conn = db.GetConnection();
			try {
                DbCommand cmd = null;
                if (filter == null)
                {
                    cmd = db.CreateCommand(conn, "select * from VOD");
                }
                else
                {
                    cmd = db.CreateCommand(conn, "select * from VOD where group_name = @group_name");
                    cmd.Parameters.Add(db.GetDatabaseParameter("@group_name", DbType.String));
                    cmd.Parameters[0].Value = filter;
                    cmd.Parameters[0].DbType = DbType.String;
                }
                using DbDataReader reader = cmd.ExecuteReader();

				while (reader.Read()) {
					VOD vod = new VOD();
                    vod.oid = reader.GetInt32(reader.GetOrdinal("oid"));
                    vod.source = reader.GetString(reader.GetOrdinal("source"));
                    vod.name = reader.GetString(reader.GetOrdinal("name"));
					vod.artworkUrl = reader.GetString(reader.GetOrdinal("artwork"));
                    vod.groupName = reader.GetString(reader.GetOrdinal("group_name"));
                    vod.url = reader.GetString(reader.GetOrdinal("url"));
                    vod.command = reader.GetString(reader.GetOrdinal("command"));
                    vod.args = reader.GetString(reader.GetOrdinal("args"));
                    if (!reader.IsDBNull(reader.GetOrdinal("description")))
					{
						vod.description = reader.GetString(reader.GetOrdinal("description"));
					}

                    vods.Add(vod);
				}
            }
            catch (Exception e)
			{
				Logger.Error("Unexpected error in VOD.LoadAll(): " + e.ToString());
			}

            DatabaseHelper.GetInstance().FreeConnection(conn);

            return vods;
        }

        /// <summary>
        /// Replaces the stored entries of one source: it deletes that source's rows, then inserts
        /// each list entry, all in one transaction committed only after the last insert. An empty
        /// list just clears the source. On an error the commit is not reached, the error is logged
        /// and the connection is closed.
        /// </summary>
        public static void SaveAll(string source, List<VOD> vodList)
        {
            DatabaseHelper db = DatabaseHelper.GetInstance();

            DbConnection conn = db.GetConnection();
            try
            {
                DbTransaction transaction = conn.BeginTransaction();
                DbCommand cmd = db.CreateCommand(conn, "delete from VOD where source = @source");
                cmd.Parameters.Add(db.GetDatabaseParameter("@source", DbType.String));
                cmd.Parameters[0].Value = source;
                cmd.Parameters[0].DbType = DbType.String;
                cmd.Transaction = transaction;
                cmd.ExecuteNonQuery();
                // The row's oid is not inserted, and the source column takes the method's source
                // argument rather than each entry's Source.
                cmd = db.CreateCommand(conn, "insert into VOD (source, name, artwork, group_name, url, description, command, args) values (@source, @name, @artwork, @group_name, @url, @description, @command, @args)");
                cmd.Parameters.Add(db.GetDatabaseParameter("@source", DbType.String));
                cmd.Parameters.Add(db.GetDatabaseParameter("@name", DbType.String));
                cmd.Parameters.Add(db.GetDatabaseParameter("@artwork", DbType.String));
                cmd.Parameters.Add(db.GetDatabaseParameter("@group_name", DbType.String));
                cmd.Parameters.Add(db.GetDatabaseParameter("@url", DbType.String));
                cmd.Parameters.Add(db.GetDatabaseParameter("@description", DbType.String));
                cmd.Parameters.Add(db.GetDatabaseParameter("@command", DbType.String));
                cmd.Parameters.Add(db.GetDatabaseParameter("@args", DbType.String));
                // One prepared command is reused for every entry; the parameter indexes 0 to 7
                // below follow the order of these Add calls, so the two must change together.
                cmd.Prepare();
                cmd.Transaction = transaction;

                foreach (VOD vod in vodList)
                {
                    // Changes the caller's object: a null artwork URL is left as an empty string
                    // after the save.
                    if (vod.artworkUrl == null)
                    {
                        vod.artworkUrl = "";
                    }
                    cmd.Parameters[0].Value = source;
                    cmd.Parameters[0].DbType = DbType.String;
                    // Names are trimmed before storage; a null name throws here and ends the save
                    // before the commit.
                    cmd.Parameters[1].Value = vod.name.Trim();
                    cmd.Parameters[1].DbType = DbType.String;
                    cmd.Parameters[2].Value = vod.artworkUrl;
                    cmd.Parameters[2].DbType = DbType.String;
                    cmd.Parameters[3].Value = vod.groupName;
                    cmd.Parameters[3].DbType = DbType.String;
                    cmd.Parameters[4].Value = vod.url;
                    cmd.Parameters[4].DbType = DbType.String;
                    cmd.Parameters[5].Value = vod.description;
                    cmd.Parameters[5].DbType = DbType.String;
                    cmd.Parameters[6].Value = vod.command;
                    cmd.Parameters[6].DbType = DbType.String;
                    cmd.Parameters[7].Value = vod.args;
                    cmd.Parameters[7].DbType = DbType.String;
                    
                    cmd.ExecuteNonQuery();

                }
                transaction.Commit();
                conn.Close();
            }
            catch (Exception e)
            {
                Logger.Error("Unexpected error in VOD.SaveAll(): " + e.ToString());
                conn.Close();
            }

        }

    }
}
