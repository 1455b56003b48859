/*
 * Maintains a RECENTLY_DELETED database table of unique identifiers, each with a creation time,
 * recurrence id, status and optional cached event, through static methods only. Each method
 * borrows a connection from DatabaseHelper, logs and swallows any database error, and frees the
 * connection afterwards. AddRecentlyDeleted inserts rows and GetRecentlyDeleted reads back the
 * identifiers. PurgeOldDeletes removes rows by age and RemovePendingForRecurring removes them by
 * recurrence.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;


namespace NUtility
{
    public class RecentlyDeleted
    {
		private string uniqueID;
		private DateTime createDate;

		public string UniqueID
		{
			get { return uniqueID; }
		}

		public DateTime CreateDate
		{
			get { return createDate; }
		}

		private RecentlyDeleted()
		{
		}

		/// <summary>
		/// Returns only the identifiers; on a database error the list holds whatever was read
		/// before the failure, possibly nothing.
		/// </summary>
		public static List<string> GetRecentlyDeleted()
		{
			List<string> recentlyDeleted = new List<string>(); 

			DatabaseHelper databaseHelper = DatabaseHelper.GetInstance();
			DbConnection conn = databaseHelper.GetConnection();
			try
			{
				using DbCommand dbUpd = conn.CreateCommand();
				dbUpd.CommandText = "select * from RECENTLY_DELETED";					
				using DbDataReader reader = dbUpd.ExecuteReader();
				// Column positions are looked up by name once, so the loop reads by index.
				int uniqueIDOrdinal = reader.GetOrdinal("unique_identifier");
				int createOrdinal = reader.GetOrdinal("create_date");
								
				while (reader.Read())
				{
					string uniqueID = reader.GetString(uniqueIDOrdinal);
					recentlyDeleted.Add(uniqueID);
				}

				reader.Close();

				dbUpd.Dispose();
			}
			catch (Exception e)
			{
				Logger.Error("Unexpected error in GetRecentlyDeleted(): " + e.ToString());
			}

			// Reached after both success and a caught error, so the connection is handed back
			// either way.
			databaseHelper.FreeConnection(conn);

			return recentlyDeleted;
		}

		public static void RemovePendingForRecurring(int recurringOID)
		{
			DatabaseHelper databaseHelper = DatabaseHelper.GetInstance();
			DbConnection conn = databaseHelper.GetConnection();
			try
			{
				DbCommand dbUpd = conn.CreateCommand();
				// Only rows with status 0 for this recurrence are removed; rows with any other
				// status stay.
				dbUpd.CommandText = "delete from RECENTLY_DELETED where recurrence_oid=" + recurringOID.ToString() + " and status=0";					
				dbUpd.ExecuteNonQuery();
				dbUpd.Dispose();
			}
			catch (Exception e)
			{
				Logger.Error("Unexpected error in RemovePendingForRecurring(): " + e.ToString());
			}

			databaseHelper.FreeConnection(conn);
		}

		public static void AddRecentlyDeleted(string uniqueID, int recurringOID, int status, DateTime createDate, string cachedEvent = null)
		{
			DatabaseHelper databaseHelper = DatabaseHelper.GetInstance();
			DbConnection conn = databaseHelper.GetConnection();
			try
			{
				// A DeletionHistoryDays setting of zero or less (default 90) turns recording off,
				// and nothing is inserted.
				if (SettingsHelper.GetInstance().GetSetting("/Settings/Recording/DeletionHistoryDays", 90) > 0)
				{
					DbCommand dbUpd = conn.CreateCommand();
					dbUpd.CommandText = "insert into RECENTLY_DELETED (unique_identifier, create_date, recurrence_oid, status, cached_event) values(@unique_identifier,@create_date," + recurringOID.ToString() + ", " + status.ToString() + ", @cached_event)";					
					dbUpd.Parameters.Add(databaseHelper.GetDatabaseParameter("@unique_identifier", System.Data.DbType.String));
					dbUpd.Parameters.Add(databaseHelper.GetDatabaseParameter("@create_date", System.Data.DbType.DateTime));
					dbUpd.Parameters.Add(databaseHelper.GetDatabaseParameter("@cached_event", System.Data.DbType.String));
					dbUpd.Parameters[0].Value = uniqueID;
					dbUpd.Parameters[0].DbType = System.Data.DbType.String;
					// The stored create_date is the current time at insertion, which is the value
					// PurgeOldDeletes ages against.
					dbUpd.Parameters[1].Value = DateTime.Now;
					dbUpd.Parameters[1].DbType = System.Data.DbType.DateTime;
					// A null cached event is stored as a database NULL.
					if (cachedEvent == null)
					{
						dbUpd.Parameters[2].Value = DBNull.Value;
						dbUpd.Parameters[2].DbType = System.Data.DbType.String;
					}
					else
					{
						dbUpd.Parameters[2].Value = cachedEvent;
						dbUpd.Parameters[2].DbType = System.Data.DbType.String;
					}
					dbUpd.ExecuteNonQuery();

					dbUpd.Dispose();
				}
			}
			catch (Exception e)
			{
				Logger.Error("Unexpected error in AddRecentlyDeleted(): " + e.ToString());
			}

			databaseHelper.FreeConnection(conn);
		}

		public static void PurgeOldDeletes()
		{
			DatabaseHelper databaseHelper = DatabaseHelper.GetInstance();
			DbConnection conn = databaseHelper.GetConnection();
			try
			{
				int days = SettingsHelper.GetInstance().GetSetting("/Settings/Recording/DeletionHistoryDays", 90);

				DbCommand dbUpd = conn.CreateCommand();
				dbUpd.CommandText = "delete from RECENTLY_DELETED where create_date < @create_date";					
				dbUpd.Parameters.Add(databaseHelper.GetDatabaseParameter("@create_date", System.Data.DbType.DateTime));
				// The cutoff is now minus the configured days: with 90, rows created more than 90
				// days ago are deleted; with 0, every row created before this moment goes.
				dbUpd.Parameters[0].Value = DateTime.Now.AddDays(0 - days);
				dbUpd.Parameters[0].DbType = System.Data.DbType.DateTime;
				dbUpd.ExecuteNonQuery();

				dbUpd.Dispose();
			}
			catch (Exception e)
			{
				Logger.Error("Unexpected error in PurgeOldDeletes(): " + e.ToString());
			}

			databaseHelper.FreeConnection(conn);
		}
    }
}
