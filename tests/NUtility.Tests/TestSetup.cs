using System;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Runtime.CompilerServices;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NUtility.Tests
{
    /// <summary>
    /// Points the per-user folder at a fresh temporary folder before anything touches the library,
    /// and holds the few database and file helpers the tests share.
    /// </summary>
    static class TestSetup
    {
        public static string UserFolder;

        [ModuleInitializer]
        internal static void Init()
        {
            UserFolder = Directory.CreateTempSubdirectory("nutility-tests-").FullName;
            Environment.SetEnvironmentVariable("NEXTPVR_DATADIR_USERDATA", UserFolder);
        }

        /// <summary>
        /// Runs SQL through the library's own command and parameter helpers; values bind to @p0,
        /// @p1, ... Returns the last inserted row id.
        /// </summary>
        public static int Exec(string sql, params object[] values)
        {
            DatabaseHelper db = DatabaseHelper.GetInstance();
            DbConnection connection = db.GetConnection();
            try
            {
                DbCommand command = db.CreateCommand(connection, sql);
                for (int i = 0; i < values.Length; i++)
                {
                    DbType type = values[i] is DateTime ? DbType.DateTime : values[i] is int ? DbType.Int32 : DbType.String;
                    DbParameter parameter = db.GetDatabaseParameter("@p" + i, type);
                    parameter.Value = values[i] ?? DBNull.Value;
                    command.Parameters.Add(parameter);
                }
                command.ExecuteNonQuery();
                return Convert.ToInt32(db.GetNewIdentity(connection));
            }
            finally
            {
                db.FreeConnection(connection);
            }
        }

        public static void Clear(params string[] tables)
        {
            foreach (string table in tables)
                Exec("delete from " + table);
        }

        /// <summary>
        /// Guide rows are written by another program, so the tests insert them directly.
        /// </summary>
        public static int InsertEvent(int channelOID, string title, DateTime start, DateTime end, string uniqueID)
        {
            return Exec("insert into EPG_EVENT (channel_oid, title, description, start_time, end_time, unique_id) values (@p0, @p1, 'About ' || @p1, @p2, @p3, @p4)",
                channelOID, title, start, end, uniqueID);
        }

        public static DateTime UtcNowSeconds()
        {
            DateTime now = DateTime.UtcNow;
            return new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second, DateTimeKind.Utc);
        }

        public static string ReadLog()
        {
            Logger.Flush();
            string path = SettingsHelper.GetInstance().GetUserDataDirectory() + "logs" + Path.DirectorySeparatorChar + "NPVR.log";
            using (StreamReader reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                return reader.ReadToEnd();
        }
    }
}
