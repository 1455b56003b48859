/*
 * Owns the program's SQLite database. The single static instance makes sure the user database file
 * exists, copying an empty template and flagging that in settings when it is missing. Callers take
 * an open connection from GetConnection, build commands on it with CreateCommand and
 * GetDatabaseParameter, and give it back with FreeConnection. FreeConnection parks the connection
 * in a locked queue for the next caller instead of closing it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using Microsoft.Data.Sqlite;
using System.IO;

namespace NUtility
{
  /// <summary>
  /// This class provides methods for DB housekeeping and helper methods for accessing the database
  /// </summary>
  public class DatabaseHelper
  {

    /// <summary>
    /// Built during type initialization, so an exception from the constructor's file copy surfaces
    /// as a TypeInitializationException on first access.
    /// </summary>
    private static DatabaseHelper singleton = new DatabaseHelper();
    private Queue<DbConnection> connections = new Queue<DbConnection>();

    private DatabaseHelper()
    {

      SettingsHelper.GetInstance(); // initialize Paths first
      string databaseFilename = SettingsHelper.GetInstance().GetUserDataDirectory() + SettingsHelper.GetInstance().GetDatabaseFilename();
      Logger.Debug("Database: " + databaseFilename);
      if (!File.Exists(databaseFilename))
      {
        string source = SettingsHelper.GetInstance().GetDataDirectory() + "empty.db3";
        Logger.Debug("missing db...copying from: " + source);
        File.Copy(source, databaseFilename);
        // Marks in settings that the database was created from the template.
        SettingsHelper.GetInstance().SetOverride("/CopiedNewDatabase", "true");
      }
    }

    public static DatabaseHelper GetInstance()
    {
      return singleton;
    }

    /// <summary>
    /// Returns a queued connection when there is one, without checking its state; otherwise it
    /// opens a new one under the same lock.
    /// </summary>
    public DbConnection GetConnection()
    {
      SqliteConnection connection = null;
      lock (connections)
      {
        if (connections.Count > 0)
        {
          return connections.Dequeue();
        }

        string db = SettingsHelper.GetInstance().GetUserDataDirectory() + SettingsHelper.GetInstance().GetDatabaseFilename();
        connection = new SqliteConnection("Filename=" + db);
        connection.Open();
      }
      return connection;
    }

    /// <summary>
    /// last_insert_rowid is per connection, so GetNewIdentity must run on the connection that did
    /// the insert.
    /// </summary>
    string identityQuery = "select last_insert_rowid()";
    // Databse query helper methods

    // free a connection.
    public void FreeConnection(DbConnection connection)
    {
      lock (connections)
      {
        connections.Enqueue(connection);
      }
    }
    public DbCommand CreateCommand(DbConnection connection, string sql)
    {
      DbCommand cmd = connection.CreateCommand();
      cmd.CommandText = sql;
      cmd.Connection = connection;
      return cmd;
    }


    public DbParameter GetDatabaseParameter(string name, DbType type)
    {
      return new SqliteParameter()
      {
        ParameterName = name,
        DbType = type
      };
    }

    // return the last autonumber for a newly iserted row; a failure is logged and thrown on to
    // the caller, so no caller goes on without the new row's id
    public object GetNewIdentity(DbConnection connection)
    {
      try
      {
        DbCommand cmd = CreateCommand(connection, identityQuery);
        object id = cmd.ExecuteScalar();
        return id;
      }
      catch (Exception e)
      {
        Logger.Error("Unexpected error getting the new identity: " + e.Message);
        throw;
      }
    }

    /// <summary>
    /// Vacuums the database. A failure is only logged, and the connection goes back to the queue
    /// either way.
    /// </summary>
    public void DoHouseKeeping()
    {
      DbConnection connection = GetConnection();
      try
      {
        Logger.Debug("Doing database vacuum");
        DbCommand cmd = CreateCommand(connection, "vacuum;");
        cmd.ExecuteNonQuery();
        Logger.Debug("vacuuming done");
      }
      catch (Exception e)
      {
        Logger.Error("Unexpected error doing DBHouseCleaning: " + e.Message);
      }
      FreeConnection(connection);
    }


  }


}
