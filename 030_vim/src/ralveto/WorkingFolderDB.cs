/*
 * Wraps one SQLite connection to the working-folder database; the constructor opens it and
 * upgrades the schema, and Dispose closes it. Reads go through try_transaction_rollback, which
 * never commits. Writes go through try_transaction_commit, which commits only when the callback
 * returns Result.Ok. Both lock the connection, open a transaction only if none is active, and turn
 * exceptions into ResultInfo values. try_transaction_commit_retry repeats a commit on busy or
 * locked errors. Each static helper creates, uses and disposes a short-lived instance to reach
 * settings, raw properties or per-project preset links.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Linq;
using SQLite;
using amazon.lib;
using vim;
using ralveto.db;
using System.Threading;

namespace ralveto
{
  public partial class WorkingFolderDB : IDisposable {

    /// <summary>
    /// Set to null by Dispose, so the _disposed checks must run before the connection is used.
    /// </summary>
    SQLiteConnection sqliteConnection;
    protected bool _disposed;

    /// <summary>
    /// Runs func in a transaction that is never committed here; a call that opened the transaction
    /// rolls it back in finally, even after success. SQLite, IO and other exceptions are logged and
    /// mapped to SQLError (with the SQLite result code as text), IOError or UnexpectedError.
    /// </summary>
    public ResultInfo try_transaction_rollback(Func<SQLiteConnection, ResultInfo> func) {

      if(_disposed) {
        ResultInfo errInfo = new ResultInfo(Result.UnexpectedError, "WorkingFolderDB disposed", null);
        Log.Write(errInfo.ToString());
        return errInfo;
      }

      SQLiteConnection sqliteConnection;
      try {
        sqliteConnection = this.sqliteConnection;
      } catch(Exception ex) {
        Log.Write(ex.ToString());
        return new ResultInfo(Result.UnexpectedError, null, ex);
      }
      lock(sqliteConnection) {
        // When a transaction is already open, func joins it, and only the call that began the
        // transaction ends it.
        bool needBegin = !sqliteConnection.IsInTransaction;
        try {
          if(needBegin)
            sqliteConnection.BeginTransaction();
          // The result is computed before the finally rollback runs, so it is still returned.
          return func(sqliteConnection);
        } catch(SQLiteException ex) {
          Log.Write(ex.ToString());
          return new ResultInfo(Result.SQLError, ex.Result.ToString(), ex);
        } catch(IOException ex) {
          Log.Write(ex.ToString());
          return new ResultInfo(Result.IOError, null, ex);
        } catch(Exception ex) {
          Log.Write(ex.ToString());
          return new ResultInfo(Result.UnexpectedError, null, ex);
        } finally {
          // Errors from Rollback are swallowed so they cannot replace the result already chosen.
          if(needBegin)
            try {
              sqliteConnection.Rollback();
            } catch { }
        }
      }
    }

    /// <summary>
    /// When this call opened the transaction, it commits when func returns Ok and rolls back on any
    /// other result, NoChanges included. On an exception, a transaction this call opened is rolled
    /// back before the error result is returned.
    /// </summary>
    public ResultInfo try_transaction_commit(Func<SQLiteConnection, ResultInfo> func) {

      if(_disposed) {
        ResultInfo errInfo = new ResultInfo(Result.UnexpectedError, "WorkingFolderDB disposed", null);
        Log.Write(errInfo.ToString());
        return errInfo;
      }

      SQLiteConnection sqliteConnection;
      try {
        sqliteConnection = this.sqliteConnection;
      } catch(Exception ex) {
        Log.Write(ex.ToString());
        return new ResultInfo(Result.UnexpectedError, null, ex);
      }
      lock(sqliteConnection) {
        bool needBegin = !sqliteConnection.IsInTransaction;
        try {
          if(needBegin)
            sqliteConnection.BeginTransaction();
          ResultInfo res = func(sqliteConnection);
          // In a nested call the outer transaction stays open whatever func returns; its owner
          // decides.
          if(needBegin)
            if(res.res == Result.Ok)
              sqliteConnection.Commit();
            else
              sqliteConnection.Rollback();
          return res;
        } catch(SQLiteException ex) {
          Log.Write(ex.ToString());
          if(needBegin)
            try {
              sqliteConnection.Rollback();
            } catch { }
          return new ResultInfo(Result.SQLError, ex.Result.ToString(), ex);
        } catch(IOException ex) {
          Log.Write(ex.ToString());
          if(needBegin)
            try {
              sqliteConnection.Rollback();
            } catch { }
          return new ResultInfo(Result.IOError, null, ex);
        } catch(Exception ex) {
          Log.Write(ex.ToString());
          if(needBegin)
            try {
              sqliteConnection.Rollback();
            } catch { }
          return new ResultInfo(Result.UnexpectedError, null, ex);
        }
      }
    }

    /// <summary>
    /// Retries only SQLError results whose exception is a SQLiteException with Busy or Locked,
    /// sleeping 3 seconds between attempts. With retry = 3: attempt 1 busy, retry 2, wait; attempt
    /// 2 busy, retry 1, wait; attempt 3 busy, retry 0, and that result is returned. A retry of 0 or
    /// less still makes one attempt.
    /// </summary>
    public ResultInfo try_transaction_commit_retry(Func<SQLiteConnection, ResultInfo> func, int retry = 3) {
      while(true) {
        ResultInfo resInfo = try_transaction_commit(func);
        if(resInfo.res != Result.SQLError)
          return resInfo;
        SQLiteException sqliteEx = resInfo.ex as SQLiteException;
        if(sqliteEx == null || sqliteEx.Result != SQLite3.Result.Busy && sqliteEx.Result != SQLite3.Result.Locked)
          return resInfo;
        if(--retry <= 0)
          return resInfo;

        Log.Write("Retrying... {0} attemp(s) left", retry);
        Thread.Sleep(3000);
      }
    }

    /// <summary>
    /// Returns the first matching link, or null. A database error also yields null because the
    /// ResultInfo is discarded.
    /// </summary>
    public ralveto.db.ProjectLink FindCadLink(string cad_id, string cad_file_path) {
      ralveto.db.ProjectLink link = null;
      try_transaction_rollback(dbc => {
        ThrowIfDisposed();
        List<ralveto.db.ProjectLink> list = findCadLink(dbc, cad_id, cad_file_path);
        if(list != null && list.Count > 0)
          link = list[0];
        return ResultInfo.Ok;
      });
      return link;
    }

    /// <summary>
    /// Filters on cad_id in the query, then compares cad_file_path case-insensitively in memory.
    /// The list is never null; it is empty when nothing matches.
    /// </summary>
    List<ProjectLink> findCadLink(SQLiteConnection dbc, string cad_id, string cad_file_path) {
      List<ProjectLink> list = new List<ProjectLink>();
      var rows = dbc.Table<ralveto.db.ProjectLink>().Where(row => row.cad_id == cad_id);
      if(rows != null && rows.Any()) {
        foreach(var itm in rows)
          if(string.Equals(itm.cad_file_path, cad_file_path, StringComparison.InvariantCultureIgnoreCase))
            list.Add(itm);
      }
      return list;
    }

    /// <summary>
    /// Normalises import and stores it as the only row for its cad_id and path. The argument itself
    /// is changed and returned. For one existing row, import takes its id and overwrites it, and
    /// updated is true only when they differ apart from positioning. For several rows, all are
    /// deleted, import is inserted and updated is true. For none, import is inserted, inserted is
    /// true and updated is false. On failure it returns null with updated null.
    /// </summary>
    public ralveto.db.ProjectLink UpdateCadLink(ralveto.db.ProjectLink import, out bool? updated, out bool inserted) {
      bool? update;
      ralveto.db.ProjectLink res = null;
      updated = null;
      inserted = false;
      update = null;
      bool insert = false;
      if(import == null)
        return null;

      import.Normalise();

      ResultInfo commitInfo = try_transaction_commit_retry(dbc => {
        List<ralveto.db.ProjectLink> list = findCadLink(dbc, import.cad_id, import.cad_file_path);
        if(list != null) {
          if(list.Count == 1) {
            ralveto.db.ProjectLink exist=list[0];
            update = import.EqualsExceptPositioning(exist)==false;
            import.id = exist.id;
            dbc.Update(import);
          }
          else {
            update = list.Any();
            insert = update == false;
            foreach(var itm in list) {
              dbc.Delete<ralveto.db.ProjectLink>(itm.id);
            }
            dbc.Insert(import);
          }
        }
        else {
          update = false;
          insert = true;
          dbc.Insert(import);
        }
        res = import;

        return ResultInfo.Ok;
      });
      if(commitInfo.res != Result.Ok)
        return null;

      // The out flags come from the captured locals only after a successful commit. A retried
      // attempt overwrites them, so the values from the last attempt are the ones reported.
      updated = update;
      inserted = insert;
      return res;
    }

    /// <summary>
    /// Deletes by import.id only; the commit result is not passed to the caller.
    /// </summary>
    public void DeleteCadLink(ralveto.db.ProjectLink import) {
      try_transaction_commit_retry(dbc => {
        dbc.Delete<ralveto.db.ProjectLink>(import.id);
        return ResultInfo.Ok;
      });
    }

    /// <summary>
    /// The settings are stored as one serialized blob in WorkingFolderProp under key 1. A missing
    /// row or any failure yields a new object with SetDefaults applied. Stored settings that lack
    /// the issue file-size entry get it enabled at 20 MB, but only in memory: the read transaction
    /// is rolled back.
    /// </summary>
    public static vim.LoadFullCahceAndGCSettings ReadLoadFullCahceAndGCSettings() {
      vim.LoadFullCahceAndGCSettings settings = null;
      try {
        using(WorkingFolderDB wf_db = new WorkingFolderDB()) {
          wf_db.try_transaction_rollback(dbc => {
            var rec = dbc.Table<ralveto.db.WorkingFolderProp>().FirstOrDefault(row => row.key == 1);
            if(rec?.value != null) {
              settings = LoadFullCahceAndGCSettings.Deserialize(rec.value);
              if(!settings.cde.existIssueMaxFileSize) {
                settings.cde.existIssueMaxFileSize = true;
                settings.cde.IssueMaxFileSizeMB = 20;
              }
            }
            return ResultInfo.Ok;
          });
        }
      } catch(Exception ex) {
        Log.Write(ex.ToString());
      }
      if(settings == null) {
        settings = new LoadFullCahceAndGCSettings();
        settings.SetDefaults();
      }
      return settings;
    }

    public static ResultInfo WriteLoadFullCahceAndGCSettings(vim.LoadFullCahceAndGCSettings settings) {
      try {
        using(WorkingFolderDB wf_db = new WorkingFolderDB()) {
          return wf_db.try_transaction_commit_retry(dbc => {
            // The same 20 MB default is applied before serialising, so written settings always
            // carry the entry.
            if(!settings.cde.existIssueMaxFileSize) {
              settings.cde.existIssueMaxFileSize = true;
              settings.cde.IssueMaxFileSizeMB = 20;
            }
            ralveto.db.WorkingFolderProp rec = new ralveto.db.WorkingFolderProp() {
              key = 1,
              value = vim.LoadFullCahceAndGCSettings.SerializeToBytes(settings)
            };
            dbc.InsertOrReplace(rec);
            return ResultInfo.Ok;
          });
        }
      } catch(Exception ex) {
        Log.Write(ex.ToString());
        return new ResultInfo(Result.UnexpectedError, ex.Message, ex);
      }
    }

    /// <summary>
    /// val is null when prop_id has no row, and also after any database error; the returned
    /// ResultInfo tells these apart.
    /// </summary>
    public static ResultInfo ReadProp(int prop_id, out byte[] val) {
      ResultInfo res = ResultInfo.Ok;
      byte[] prop_val = null;
      try {
        using(WorkingFolderDB wf_db = new WorkingFolderDB()) {
          res = wf_db.try_transaction_rollback(dbc => {
            var rec = dbc.Table<ralveto.db.WorkingFolderProp>().FirstOrDefault(row => row.key == prop_id);
            prop_val = rec?.value;
            return ResultInfo.Ok;
          });
        }
      } catch(Exception ex) {
        res = new ResultInfo(Result.UnexpectedError, ex.Message, ex);
        Log.Write(ex.ToString());
      }
      val = prop_val;
      return res;
    }

    /// <summary>
    /// InsertOrReplace overwrites any value already stored under prop_id, and the commit is retried
    /// on busy or locked errors.
    /// </summary>
    public static ResultInfo WriteProp(int prop_id, byte[] val) {
      try {
        using(WorkingFolderDB wf_db = new WorkingFolderDB()) {
          return wf_db.try_transaction_commit_retry(dbc => {
            ralveto.db.WorkingFolderProp rec = new ralveto.db.WorkingFolderProp() {
              key = prop_id,
              value = val
            };
            dbc.InsertOrReplace(rec);
            return ResultInfo.Ok;
          });
        }
      } catch(Exception ex) {
        ResultInfo res = new ResultInfo(Result.UnexpectedError, ex.Message, ex);
        Log.Write(ex.ToString());
        return res;
      }
    }

    /// <summary>
    /// Returns the preset_guid stored for project_uuid, or null when there is none or on any error.
    /// </summary>
    public static string ReadFullCacheLinkPreset(string project_uuid) {
      string preset_uuid = null;
      try {
        using(WorkingFolderDB wf_db = new WorkingFolderDB()) {
          wf_db.try_transaction_rollback(dbc => {
            var rec = dbc.Find<ralveto.db.FullCacheLinkPreset>(project_uuid);
            preset_uuid = rec?.preset_guid;
            return ResultInfo.Ok;
          });
        }
      } catch(Exception ex) {
        Log.Write(ex.ToString());
      }
      return preset_uuid;
    }

    /// <summary>
    /// Guid.Empty is stored as a null preset_guid, so reading it back gives null. This writer uses
    /// a single commit without the busy/locked retry.
    /// </summary>
    public static ResultInfo WriteFullCacheLinkPreset(string project_uuid, Guid preset_GUID) {
      try {
        using(WorkingFolderDB wf_db = new WorkingFolderDB()) {
          return wf_db.try_transaction_commit(dbc => {
            ralveto.db.FullCacheLinkPreset rec = new ralveto.db.FullCacheLinkPreset() {
              project_uuid = project_uuid,
              preset_guid = preset_GUID == Guid.Empty ? null : preset_GUID.ToString()
            };
            dbc.InsertOrReplace(rec);
            return ResultInfo.Ok;
          });
        }
      } catch(Exception ex) {
        Log.Write(ex.ToString());
        return new ResultInfo(Result.UnexpectedError, ex.Message, ex);
      }
    }

    /// <summary>
    /// Same as Dispose.
    /// </summary>
    public void Close() {
      Dispose();
    }

    public void Dispose() {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Clears the field and sets _disposed before closing, so a failing Close is only logged and
    /// the instance still counts as disposed. Later calls return at once.
    /// </summary>
    protected virtual void Dispose(bool disposing) {
      if(_disposed)
        return;
      if(disposing) {
        SQLiteConnection sqliteConnection = this.sqliteConnection;
        this.sqliteConnection = null;
        _disposed = true;
        try {
          sqliteConnection.Close();
        } catch(Exception ex) {
          Log.Write("{0}", ex.ToString());
        }
      }
    }

    protected void ThrowIfDisposed() {
      if(_disposed) throw new ObjectDisposedException(GetType().FullName);
    }

    /// <summary>
    /// Opens the configured file, creating it if needed, with full mutex and DateTime stored as
    /// ticks. The schema is upgraded before the instance is used.
    /// </summary>
    public WorkingFolderDB() {
      string db_path = Utils.GlobalConfig.WorkingFolderDBPath;
      sqliteConnection = new SQLiteConnection(db_path, SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create | SQLiteOpenFlags.FullMutex, storeDateTimeAsTicks: true);
      UpdateTableSchema();
    }

    /// <summary>
    /// Each step first checks for a column or table and acts only when it is absent, so once a step
    /// has been applied it changes nothing on later opens.
    /// </summary>
    void UpdateTableSchema() {

      #region model_name for the table 'Import' - added 130324
      // sqlite-net CreateTable on an existing table adds the missing columns. Each row then gets
      // model_name from the file-name part of cad_file_path; for example, dir/model.ifc gives
      // model.ifc.
      if(sqliteConnection.GetTableInfo("Import").All(column => column.Name != "model_name")) {
        Log.Write("Update 'Import' table");
        try_transaction_commit(dbc => {
          dbc.CreateTable<Import>();
          var rows = dbc.Table<Import>().ToList();
          foreach(var itm in rows) {
            itm.model_name = Path.GetFileName(itm.cad_file_path);
          }
          dbc.UpdateAll(rows, false);
          return ResultInfo.Ok;
        });
      }
      #endregion

      #region positioning for the table 'ProjectLink' - added 160323
      if(sqliteConnection.GetTableInfo("ProjectLink").All(column => column.Name != "positioning")) {
        Log.Write("Update 'ProjectLink' table: add 'positioning'");
        try_transaction_commit(dbc => {
          // Adds the positioning column, then writes every row back through the ProjectLink model.
          dbc.CreateTable<ProjectLink>();
          var rows = dbc.Table<ProjectLink>().ToList();
          dbc.UpdateAll(rows, false);
          return ResultInfo.Ok;
        });
      }
      #endregion

      #region table of properties 'WorkingFolderProp' - added 300324
      // When the table exists, NoChanges makes try_transaction_commit roll back, and nothing was
      // written.
      try_transaction_commit(dbc => {
        if(hasTable(dbc, nameof(WorkingFolderProp)))
          return new ResultInfo(Result.NoChanges);
        dbc.CreateTable<WorkingFolderProp>();
        return ResultInfo.Ok;
      });
      #endregion

      #region table for referencing presets to FullCache projects - added 190624
      try_transaction_commit(dbc => {
        if(hasTable(dbc, nameof(FullCacheLinkPreset)))
          return new ResultInfo(Result.NoChanges);
        dbc.CreateTable<FullCacheLinkPreset>();
        return ResultInfo.Ok;
      });
      #endregion
    }

    /// <summary>
    /// The name is selected as author so the rows map onto Responce; only the row count is used.
    /// </summary>
    internal static bool hasTable(SQLiteConnection dbc, string tableName) {
      var recs = dbc.Query<Responce>("SELECT name AS author FROM sqlite_master WHERE type='table' AND name=?", tableName);
      return recs != null && recs.Count>0;
    }

  }

}
