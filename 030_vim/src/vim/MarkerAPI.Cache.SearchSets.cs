/*
 * Keeps marker presets and search sets in a local SQLite cache and records each local add, edit or
 * delete in log tables, so pending changes can be read back later as batched operations. Writes
 * run inside THIS.try_transaction_commit and reads inside THIS.try_transaction_rollback, each
 * handed a lambda over the connection. Log rows written by one call share a request_id equal to
 * the id of the first row of their batch, and a new batch starts after PAGE_SIZE rows. getLogFirst
 * returns the lowest pending request_id; execute_request_id marks the batch being executed, which
 * getLogFirst and the clear-log helpers skip. Search-set metadata and its serialized body sit in
 * separate tables joined by id, and large selection storages are split out into their own named
 * blob.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using amazon.lib;

namespace vim
{
    public partial class MarkerAPI
    {
      public partial class Cache
      {
        public partial class Presets
        {
          /// <summary>
          /// Writes each given preset whose stored serialized form differs and returns only those
          /// presets. Presets with no row for their guid are skipped, not inserted. When nothing
          /// differed, the result is null rather than an empty list.
          /// </summary>
          public List<MarkerPreset> Change( List<MarkerPreset> view_sets )
          {
            List<MarkerPreset> changedList = null;
            long               request_id = 0;
            int                size       = 0;

            THIS.try_transaction_commit( (dbc) =>
            {
              foreach (var view_set in view_sets)
              {
                var c = dbc.Table<dbPreset>().Where( row => row.guid == view_set.guid ).FirstOrDefault();
                if (c != null)
                {
                  var stored = MarkerPreset.Deserialize( c.preset );
                  // Equal presets are skipped, so neither the row nor the log is touched for them.
                  if (MarkerPreset.IsEquals( stored, view_set )) continue;

                  if (changedList == null) changedList = new List<MarkerPreset>( view_sets.Count );
                  changedList.Add( view_set );

                  c.Set( view_set );
                  dbc.Update( c );

                  if (THIS.UseLog)
                  {
                    // Earlier pending Edit entries for this guid outside the executing batch are
                    // removed first, so the new entry replaces them instead of piling up.
                    clearLogChanged( dbc, view_set, MarkerPresetOperation.Code.Edit );

                    var l = new dbPresetLog();
                    l.Set( c );
                    l.op         = (int)MarkerPresetOperation.Code.Edit;
                    l.request_id = request_id;
                    // The row is inserted with request_id 0 when it opens a batch, then adopts its
                    // own autoincrement id. For example, if the first log id is 57, that row and
                    // the next rows up to PAGE_SIZE all carry request_id 57.
                    dbc.Insert( l );
                    if (request_id == 0)
                    {
                      request_id            = l.id;
                      l.request_id = request_id;
                      dbc.Update( l );
                    }
                    size++;
                    // After PAGE_SIZE (200) logged rows, request_id goes back to 0 so the next row
                    // opens a new batch; 450 logged edits give batches of 200, 200 and 50.
                    if (size >= PAGE_SIZE)
                    {
                      size = 0;
                      request_id = 0;
                    }
                  }
                }
              }

              // The lambda reports Result.NoChanges instead of Ok when no preset differed.
              return changedList != null && changedList.Count > 0 ? ResultInfo.Ok : new ResultInfo( Result.NoChanges );
            },
            bUseSavePoint: false,
            idempotency_errors: true );

            return changedList;
          }

          /// <summary>
          /// Copies an incoming preset over the stored one and returns the updated view_set. It
          /// returns null without writing when the two are equal, or when the local copy is newer
          /// and still has a pending Edit in the log outside the executing batch.
          /// </summary>
          public MarkerPreset Merge( MarkerPreset new_set, MarkerPreset view_set )
          {
            if (MarkerPreset.IsEquals( new_set, view_set )) return null;
            if (view_set.updated > new_set.updated && existLog( view_set.GUID, MarkerPresetOperation.Code.Edit, true )) return null;

            THIS.try_transaction_commit( (dbc) =>
            {
              var c = dbc.Table<dbPreset>().Where( row => row.guid == view_set.guid ).FirstOrDefault();
              c.Set( new_set );
              dbc.Update( c );
              // The caller's view_set object is updated to the new values too, so the returned
              // instance matches the stored row.
              view_set.set( new_set );
              return ResultInfo.Ok;
            },
            bUseSavePoint: false,
            idempotency_errors: true );

            return view_set;
          }

          /// <summary>
          /// Deletes the row for each guid and logs a Delete, batched like Change. No Delete is
          /// logged when clearLogDeleted finds that the preset's Add was still pending; in that
          /// case the add and the delete cancel out of the log.
          /// </summary>
          public void Delete( List<MarkerPreset> view_sets )
          {
            THIS.try_transaction_commit( (dbc) =>
            {
              long request_id = 0;
              int  size       = 0;

              foreach (var view_set in view_sets)
              {
                var c = dbc.Table<dbPreset>().Where( row => row.guid == view_set.guid ).FirstOrDefault();
                if (c != null)
                {
                  dbc.Delete<dbPreset>( c.id );
                  // Because && short-circuits, clearLogDeleted only runs, and only removes log
                  // rows, when logging is enabled.
                  if (THIS.UseLog && !clearLogDeleted( dbc, view_set ))
                  {
                    var l = new dbPresetLog();
                    l.Set( c );
                    l.op         = (int)MarkerPresetOperation.Code.Delete;
                    l.request_id = request_id;
                    dbc.Insert( l );
                    if (request_id == 0)
                    {
                      request_id            = l.id;
                      l.request_id = request_id;
                      dbc.Update( l );
                    }
                    size++;
                    if (size >= PAGE_SIZE)
                    {
                      size = 0;
                      request_id = 0;
                    }
                  }
                }
              }

              return ResultInfo.Ok;
            },
            bUseSavePoint: false,
            idempotency_errors: true );
          }

          /// <summary>
          /// Drops pending log entries for the set's guid outside the executing batch, then removes
          /// every Preset row with that guid through raw SQL.
          /// </summary>
          public void EndDelete( MarkerPreset set )
          {
            THIS.try_transaction_commit( dbc=>
            {
              clearLogDeleted( dbc, set );
              dbc.ExecuteScalar<long>( "DELETE FROM Preset WHERE guid == ?", set.guid );
              return ResultInfo.Ok;
            },
            bUseSavePoint: false,
            idempotency_errors: true );
          }

          /// <summary>
          /// Removes every PresetLog row of the operation's batch, found by its db_request_id; res
          /// is not read. The id is a long formatted straight into the SQL text.
          /// </summary>
          public void RemoveOperation( ResultInfo res, MarkerPresetOperation op )
          {
            THIS.try_transaction_commit( (dbc) =>
            {
              dbc.ExecuteScalar<long>( $"DELETE FROM PresetLog WHERE request_id == {op.db_request_id}" );
              return ResultInfo.Ok;
            },
            bUseSavePoint: false,
            idempotency_errors: true );
          }

          /// <summary>
          /// THIS is the owning cache, whose transaction helpers and UseLog flag all methods here
          /// go through.
          /// </summary>
          public Presets( Cache cache ) { THIS = cache; }
        }

        /// <summary>
        /// One metadata row per search-set entry. Folders and nodes share the table: node_role
        /// tells them apart, and parent_guid holds the parent folder's guid, null or empty for a
        /// root. hash_body is a hash of the serialized body, and name_storages names the split-off
        /// storage blob.
        /// </summary>
        [SQLite.Table( "SearchSet" )]
        public class dbSearchSet 
        {
          [SQLite.PrimaryKey, SQLite.AutoIncrement]
          public long id { get; set; }

          [SQLite.Indexed]
          public string guid { get; set; }

          public DateTime created     { get; set; }
          public DateTime updated     { get; set; }
          public string   parent_guid { get; set; }
          public int      share       { get; set; }
          public int      node_role   { get; set; }
          public string   name        { get; set; }
          public long     hash_body   { get; set; }

          public string name_storages { get; set; }
          public string Refs { get; set; }

          /// <summary>
          /// Copies every column except id, so a log row built from a live row still gets its own
          /// autoincrement id.
          /// </summary>
          public void Set( dbSearchSet other )
          {
            guid        = other.guid;  
            created     = other.created;
            updated     = other.updated;
            parent_guid = other.parent_guid;
            share       = other.share;
            node_role   = other.node_role;
            name        = other.name;
            hash_body   = other.hash_body;
            name_storages = other.name_storages;
            Refs          = other.Refs;  
          }
        }

        /// <summary>
        /// Body of a Node row. Its id is not autoincrement; the caller sets it to the id of the
        /// matching dbSearchSet row. When storages_downloaded is false, the storages bytes have not
        /// yet been fetched from name_storages.
        /// </summary>
        [SQLite.Table( "SearchSetBody" )]
        [SQLite.NoRowId]
        public class dbSearchSetBody
        {
          [SQLite.PrimaryKey]
          public long id { get; set; }

          public byte[] body { get; set; }
          public byte[] storages { get; set; }
          public bool   storages_downloaded { get; set; }
        }

        /// <summary>
        /// Inherits all metadata columns; request_id groups rows into a batch and op holds the
        /// operation code.
        /// </summary>
        [SQLite.Table( "SearchSetLog" )]
        public class dbSearchSetLog : dbSearchSet
        {
          [SQLite.Indexed]
          public long request_id { get; set; }
          public int op { get; set; }
        }

        /// <summary>
        /// Its id equals the id of the dbSearchSetLog row it belongs to. storages_uploaded starts
        /// as true when there were no storages bytes to upload.
        /// </summary>
        [SQLite.Table( "SearchSetBodyLog" )]
        [SQLite.NoRowId]
        public class dbSearchSetBodyLog : dbSearchSetBody
        {
          public bool storages_uploaded { get; set; }
        }


        public partial class SearchSets
        {
          /// <summary>
          /// Slot payloads longer than this many bytes are moved out of the body by makeStorages,
          /// where the runtime allows it.
          /// </summary>
          public const int MAX_LENGHT_LOCAL_STORAGE = 1024;
          public const string CLOUD_STORAGE_PATH = "searchsets/"; 

          readonly Cache THIS;

          /// <summary>
          /// Largest number of log rows that share one request_id.
          /// </summary>
          public const int PAGE_SIZE = 200;

          /// <summary>
          /// Batch currently being executed. Autoincrement ids start at 1, so the value 0 set by
          /// OpenProject and CloseProject matches no batch and excludes nothing.
          /// </summary>
          public long execute_request_id;

          /// <summary>
          /// Returns null when the cache is closed or no row has the guid's string form.
          /// </summary>
          public MarkerSearchSet Get( Guid GUID )
          {
            MarkerSearchSet set = null;

            if (IsOpen) 
            {
              THIS.try_transaction_rollback( (dbc) =>
              {
                var guid = GUID.ToString();
                var dbs = dbc.Table<dbSearchSet>().Where( row => row.guid == guid ).FirstOrDefault();
                if(dbs != null) set = MarkerSearchSet.FromDbSearchSet( dbs );
                return ResultInfo.Ok;
              },
              bUseSavePoint: false );
            }

            return set;
          }

          /// <summary>
          /// Returns an empty list when the cache is closed; Deferred streams the rows instead of
          /// loading them all at once.
          /// </summary>
          public List<MarkerSearchSet> GetAll()
          {
            List<MarkerSearchSet> lst = new List<MarkerSearchSet>();
            if (IsOpen)
            {
              THIS.try_transaction_rollback((dbc) =>
              {
                foreach( var dbs in dbc.Table<dbSearchSet>().Deferred()) 
                {
                  lst.Add( MarkerSearchSet.FromDbSearchSet( dbs ) );
                }
                return ResultInfo.Ok;
              },
              bUseSavePoint: false );
            }
            return lst;
          }

          /// <summary>
          /// Makes sure a Node's split-off storages are held in its body row. It returns Ok at once
          /// for non-nodes or when the body is already downloaded. Otherwise it fetches the blob
          /// named by name_storages, or keeps the local bytes when there is no name, and marks the
          /// body downloaded. The network call runs outside any transaction.
          /// </summary>
          public async Task<ResultInfo> DownloadStorage( MarkerAPI api, MarkerSearchSet mss, CancellationToken cancellationToken )
          {
            var result = ResultInfo.Ok;
            if (mss.Role != MarkerSearchSet.NodeRole.Node ) return result;

            dbSearchSet     dbSet = null;
            dbSearchSetBody dbSetBody = null;

            var res = THIS.try_transaction_rollback( (dbc) =>
            {
              dbSet     = dbc.Table<dbSearchSet>().Where( row => row.guid == mss.guid ).FirstOrDefault();
              dbSetBody = dbc.Find<dbSearchSetBody>( dbSet.id );
              return ResultInfo.Ok;
            },
            bUseSavePoint: false );

            if (!res.IsOk) return res;
            if (dbSet == null && dbSetBody == null)
            {
              Log.Write($"MarkerSearchSet '{mss.Name}'  {mss.guid} not found in db");
              return new ResultInfo( Result.UnexpectedError, "MarkerSearchSet not found in db" );
            }
            if (dbSetBody.storages_downloaded) return result;

            var storage = dbSetBody.storages;
            if (!String.IsNullOrEmpty( dbSet.name_storages) )
            {
              var resDownload = await api.web.DownloadProjectStorageAsync( api.project, dbSet.name_storages,  cancellationToken );
              if (!resDownload.result.IsOk)
              {
                Log.Write($"MarkerSearchSet '{mss.Name}'  {mss.guid} download storage error: {resDownload.result}");
                return resDownload.result;
              }
              storage = resDownload.storage;
            }

            // The body is read again and the flag checked again inside the write transaction. If
            // another call marked it downloaded while the download was awaited, those bytes are
            // kept and this download is dropped.
            result = THIS.try_transaction_commit( (dbc) =>
            {
              dbSetBody = dbc.Find<dbSearchSetBody>(dbSet.id);
              if (!dbSetBody.storages_downloaded)
              {
                dbSetBody.storages_downloaded = true;
                dbSetBody.storages = storage;
                dbc.Update( dbSetBody );
              }
              return ResultInfo.Ok;
            },
            bUseSavePoint: false,
            idempotency_errors: true );

            return result;
          }

          /// <summary>
          /// Deserializes the stored body and returns null when the row or body is missing. When
          /// load_storage is set and storages are downloaded, it walks every selection set and
          /// restores each slot's count and storage from the storages blob by storage_hash.
          /// </summary>
          public SearchProto.Set GetProtoSet( MarkerSearchSet mss, bool load_storage = true )
          {
            SearchProto.Set proto_set = null;

            THIS.try_transaction_rollback( (dbc) =>
            {
              var dbs = dbc.Table<dbSearchSet>().Where( row => row.guid == mss.guid ).FirstOrDefault();
              if (dbs != null)
              {
                var dbBody = dbc.Find<dbSearchSetBody>(dbs.id);
                if (dbBody != null && dbBody.body != null)
                {
                  proto_set = SearchProto.Set.Deserialize( dbBody.body );
                  if (load_storage && dbBody.storages_downloaded &&  dbBody.storages != null)
                  {
                    var storages = SearchProto.SelectionStorages.Deserialize( dbBody.storages );

                    SearchProto.Condition.TraverseStorage( new SearchProto.Condition
                    {
                      set_cond = new SearchProto.SetCondition { set = proto_set }
                    },
                    selectionSet =>
                    {
                      var cls = selectionSet.storage_slot;
                      // A hash of 0 marks a slot with nothing split off. A hash missing from the
                      // blob resets the slot to empty with hash 0.
                      if(cls != null && cls.storage_hash != 0)
                      {
                        var slot = storages.GetSlot( cls.storage_hash );
                        if(slot != null)
                          { cls.count = slot.count; cls.storage = slot.storage; }
                        else
                          { cls.count = 0; cls.storage_hash = 0; cls.storage = null; }
                      }
                    } );
                  }
                }
              }
              return ResultInfo.Ok;
            },
            bUseSavePoint:false );

            return proto_set;
          }

          /// <summary>
          /// Turns every folder that is not already Personal into Personal and empties both
          /// search-set log tables, leaving no pending operations.
          /// </summary>
          public void ConvertCloudToLocal()
          {
            THIS.try_transaction_commit((dbc) =>
            {
              foreach (var dbs in dbc.Table<dbSearchSet>().Deferred())
              {
                if (dbs.node_role == (int)MarkerSearchSet.NodeRole.Folder && dbs.share != (int)MarkerSearchSet.ShareEnum.Personal )
                {
                  dbs.share = (int)MarkerSearchSet.ShareEnum.Personal;
                  dbc.Update( dbs );
                }
              }
              dbc.ExecuteScalar<long>( "DELETE FROM SearchSetLog" );
              dbc.ExecuteScalar<long>( "DELETE FROM SearchSetBodyLog" );

              return ResultInfo.Ok;
            },
            bUseSavePoint: false,
            idempotency_errors: true );
          }

          /// <summary>
          /// Logs dbSet and then its descendants depth-first as Add operations, and forces folders
          /// to Personal. processed holds the visited ids, so a parent_guid cycle is logged once
          /// and stops the recursion.
          /// </summary>
          void addToLog( SQLite.SQLiteConnection dbc, dbSearchSet dbSet, HashSet<long> processed )
          {
            if (processed.Contains( dbSet.id ))
            {
              Log.Write( "SearchSets.ConvertLocalToCloud: looped tree - ignore" );
              return;
            }
            processed.Add( dbSet.id );

            if (dbSet.node_role == (int)MarkerSearchSet.NodeRole.Folder && dbSet.share != (int)MarkerSearchSet.ShareEnum.Personal )
            {
              dbSet.share = (int)MarkerSearchSet.ShareEnum.Personal;
              dbc.Update( dbSet );
            }

            var l = new dbSearchSetLog();
            l.Set( dbSet );
            l.op         = (int)MarkerPresetOperation.Code.Add;
            dbc.Insert( l );
            // request_id is the row's own id, so each entry here is a one-row batch, unlike Add,
            // which groups rows by PAGE_SIZE.
            l.request_id = l.id;
            dbc.Update( l );

            if (dbSet.node_role == (int)MarkerSearchSet.NodeRole.Folder)
            {
              foreach (var child in dbc.Table<dbSearchSet>().Where( row => row.parent_guid == dbSet.guid ))
                addToLog( dbc, child, processed );
            } else if (dbSet.node_role == (int)MarkerSearchSet.NodeRole.Node)
            {
              var body = dbc.Find<dbSearchSetBody>( dbSet.id );

              // Keyed by the log row's id so getLogFirst can find it. As in Add, storages_uploaded
              // is true when there is nothing to upload.
              var db_body_log = new dbSearchSetBodyLog() { 
                id = l.id, 
                body = body.body, 
                storages = body.storages,
                storages_uploaded = body.storages == null };

              dbc.Insert( db_body_log );
            }

          }

          /// <summary>
          /// Rebuilds the log from scratch: it clears both log tables, then walks from every root
          /// (null or empty parent_guid). Rows not reachable from a root get no Add entry.
          /// </summary>
          public ResultInfo ConvertLocalToCloud()
          {
            return  THIS.try_transaction_commit((dbc) =>
            {
              dbc.ExecuteScalar<long>( "DELETE FROM SearchSetLog" );
              dbc.ExecuteScalar<long>( "DELETE FROM SearchSetBodyLog" );

              HashSet<long> processed = new HashSet<long>();

              foreach (var dbs in dbc.Table<dbSearchSet>().Where( row => row.parent_guid == null || row.parent_guid == ""))
              { 
                addToLog( dbc, dbs, processed);
              }

              return ResultInfo.Ok;
            },
            bUseSavePoint: false,
            idempotency_errors: true );
          }

          /// <summary>
          /// Stamps the identity and current version before serializing, so files written here pass
          /// Load's checks.
          /// </summary>
          protected internal static void Save( System.IO.Stream stream, MarkerSearchSetFile presetsFile)
          {
            presetsFile.Ident = FileIdend;
            presetsFile.VersionMajor = FileVersionMajor;
            presetsFile.VersionMinor = FileVersionMinor;
            MarkerSearchSetFile.Serialize( stream, presetsFile );
          }

          /// <summary>
          /// Rejects an unknown ident, a different major version or a newer minor version; older
          /// minors load. With the current 1.0, a 1.0 file loads, while 2.0 or 1.1 throw.
          /// </summary>
          protected internal static MarkerSearchSetFile Load(System.IO.Stream stream)
          {
            var res = MarkerSearchSetFile.Deserialize(stream);

            if (res.Ident != FileIdend)  throw new Exception(String.Format("Unknown File Ident: {0}", res.Ident));
            if(res.VersionMajor != FileVersionMajor || res.VersionMinor > FileVersionMinor ) throw new Exception(String.Format("Unknown File Version: {0}.{1}",res.VersionMajor, res.VersionMinor));

            return res;
          }

          internal bool IsOpen => THIS.IsOpen;

          /// <summary>
          /// sqlite-net CreateTable creates each table if it is absent, so calling this on an
          /// existing database is harmless.
          /// </summary>
          internal void initDB( SQLite.SQLiteConnection dbc )
          {
            dbc.CreateTable<dbSearchSet>();
            dbc.CreateTable<dbSearchSetBody>();
            dbc.CreateTable<dbSearchSetLog>();
            dbc.CreateTable<dbSearchSetBodyLog>();
          }

          /// <summary>
          /// Resets per-project state through CloseProject, so a reopened project starts with no
          /// executing batch.
          /// </summary>
          protected internal void OpenProject()
          {
            CloseProject();
          }

          protected internal void CloseProject()
          {
            execute_request_id = 0;
          }

          /// <summary>
          /// Returns the oldest pending batch: the smallest request_id other than
          /// execute_request_id, with each of its log rows turned into a set. Nodes also get their
          /// body log and deserialized proto. code takes the op of the last row read; batches
          /// written in this class hold a single op. Returns null when the cache is closed or the
          /// log is empty.
          /// </summary>
          public MarkerSearchSetOperation getLogFirst()
          {
            MarkerSearchSetOperation res = null;
            if (IsOpen)
            {
              THIS.try_transaction_rollback( (dbc) =>
              {
                // EXISTS yields 0 or 1 and is checked first, because MIN over no rows would give
                // NULL.
                long count = dbc.ExecuteScalar<long>( $"SELECT EXISTS(SELECT 1 FROM SearchSetLog WHERE request_id != {execute_request_id} LIMIT 1)" ); 
                if (count == 1)
                {
                  long request_id = dbc.ExecuteScalar<long>( $"SELECT MIN(request_id) FROM SearchSetLog WHERE request_id != {execute_request_id}" ); 

                  res = new MarkerSearchSetOperation();
                  res.db_request_id = request_id;
                  res.in_sets       = new List<MarkerSearchSet>();

                  foreach (var l in dbc.Table<dbSearchSetLog>().Where( row => row.request_id == request_id ).Deferred())
                  {
                    res.code = (MarkerSearchSetOperation.Code)l.op;
                    var ss = MarkerSearchSet.FromDbSearchSet( l );
                    ss.name_storages = l.name_storages;
                    var dbBodyLog = dbc.Find<dbSearchSetBodyLog>(l.id);
                    if( dbBodyLog != null )
                    {
                      ss.proto_set  = SearchProto.Set.Deserialize( dbBodyLog.body );
                      ss.dbBodyLog = dbBodyLog;
                    }
                    res.in_sets.Add( ss );
                  }
                }
                return ResultInfo.Ok;
              },
              bUseSavePoint: false );
            }
            return res; 
          }

          /// <summary>
          /// Deletes the log and body-log rows for the guid outside the executing batch. It returns
          /// true when one of them was a pending Add, which Presets.Delete uses to skip logging the
          /// Delete.
          /// </summary>
          bool clearLogDeleted( SQLite.SQLiteConnection dbc, MarkerSearchSet set )
          {
            bool deleted = false;
            foreach (var l in dbc.Table<dbSearchSetLog>().Where( row => row.guid == set.guid && row.request_id != execute_request_id ))
            {
              if (l.op == (int)MarkerSearchSetOperation.Code.Add) deleted = true;
              dbc.Delete<dbSearchSetLog>( l.id );
              dbc.Delete<dbSearchSetBodyLog>( l.id );
            }
            return deleted;
          }

          /// <summary>
          /// Like clearLogDeleted, but only removes rows with the given op code.
          /// </summary>
          void clearLogChanged( SQLite.SQLiteConnection dbc, MarkerSearchSet set, MarkerSearchSetOperation.Code code )
          {
            foreach (var l in dbc.Table<dbSearchSetLog>().Where( row => row.guid == set.guid && row.request_id != execute_request_id && row.op == (int)code ))
            {
              dbc.Delete<dbSearchSetLog>( l.id );
              dbc.Delete<dbSearchSetBodyLog>( l.id );
            }
          }

          /// <summary>
          /// When exlude_execute is false, rows in the executing batch also count.
          /// </summary>
          public bool existLog( string guid, MarkerSearchSetOperation.Code code, bool exlude_execute = true )
          {
            bool exist = false;
            THIS.try_transaction_rollback( (dbc) =>
            {
              if (exlude_execute)
              {
                exist = dbc.Table<dbSearchSetLog>().Where( row => row.guid == guid && row.request_id != execute_request_id && row.op == (int)code ).FirstOrDefault() != null;
              }
              else
              {
                exist = dbc.Table<dbSearchSetLog>().Where( row => row.guid == guid && row.op == (int)code ).FirstOrDefault() != null;
              }
              return ResultInfo.Ok;
            },
            bUseSavePoint: false );
            return exist;
          }

          public const string FileIdend = "MarkerSearchSets";
          public const int FileVersionMajor = 1;
          public const int FileVersionMinor = 0;

          /// <summary>
          /// Moves slot payloads longer than 1024 bytes out of set.proto_set into a
          /// SelectionStorages list keyed by a hash of their bytes. Each slot keeps its
          /// storage_hash and loses its storage. Returns null when nothing moved, so the caller
          /// writes no blob.
          /// </summary>
          SearchProto.SelectionStorages makeStorages( MarkerSearchSet set )
          {
            var storages = new SearchProto.SelectionStorages() { slots = new List<SearchProto.SelectionStorageSlot>() };

            SearchProto.Condition.TraverseStorage( new SearchProto.Condition {  set_cond = new SearchProto.SetCondition { set = set.proto_set, } },
            selectionSet =>
            {
              var slot = selectionSet.storage_slot;
              if (slot != null)
              {
                if (slot.storage != null)
                {
                  if (slot.storage.Length > MAX_LENGHT_LOCAL_STORAGE)
                  {
                    bool res_upload = true;
                    // On runtimes other than Native and Unity, a non-local project with a local
                    // storage path keeps all payloads inline.
                    if( HostApp.runtime!=HostApp.Runtime.Native && HostApp.runtime!=HostApp.Runtime.Unity)
                    {
                      if (!THIS.project.IsLocal && THIS.project.Params.GetLocalStoragePath() != null) res_upload = false;
                    }
                    if (res_upload) 
                    {
                      slot.storage_hash = (long)Hash.Long( slot.storage, 0 );
                      // Identical payloads are stored once. Two slots holding the same 2000 bytes
                      // get the same hash, one entry and null storage, while a 500-byte slot stays
                      // inline.
                      if (storages.slots.Find( item => item.storage_hash == slot.storage_hash ) == null)
                        storages.slots.Add( new SearchProto.SelectionStorageSlot { count = slot.count , storage_format = slot.storage_format ,storage_hash = slot.storage_hash, storage = slot.storage } );
                      slot.storage = null;
                    }
                  }
                }
              }
            } );

            return storages.slots.Count > 0 ? storages : null;
          }

          /// <summary>
          /// Inserts each folder, or each node with its body, and logs an Add for each; other roles
          /// are skipped. A node's body is serialized after makeStorages strips large payloads, so
          /// hash_body and body exclude them.
          /// </summary>
          public ResultInfo Add( List<MarkerSearchSet> view_sets )
          {
            if (!IsOpen) return new ResultInfo( Result.UnexpectedError, "CacheSearchSets is closed" );

            var res = THIS.try_transaction_commit( (dbc) =>
            {
              long request_id = 0;
              int  size       = 0;

              foreach (var view_set in view_sets)
              {
                var dbs = new dbSearchSet();
                view_set.CopyTo( dbs );

                dbSearchSetBody dbBody = null;

                if (view_set.node_role == MarkerSearchSet.NodeRole.Folder)
                {
                  dbc.Insert( dbs );
                }
                else if (view_set.node_role == MarkerSearchSet.NodeRole.Node)
                {
                  dbBody = new dbSearchSetBody();
                  // The storages come from the caller's data, so there is nothing to download.
                  dbBody.storages_downloaded = true;
                  var local_storages = makeStorages( view_set );

                  var body  = SearchProto.Set.SerializeToBytes( view_set.proto_set );

                  dbs.hash_body = (long)Hash.Long( body, 0 );
                  dbBody.body = body;

                  if (local_storages != null)
                  {

                    var storages = SearchProto.SelectionStorages.SerializeToBytes( local_storages );
                    Hash.State64 hash = Hash.Reset();
                    hash.Update( view_set.guid );
                    hash.Update( storages );

                    // The blob name mixes the set guid with the storages bytes, so identical
                    // storages under different sets get different names.
                    dbs.name_storages = CLOUD_STORAGE_PATH + hash.Get().ToString();
                    dbBody.storages   = storages;
                  }

                  dbc.Insert( dbs );
                  // The body row takes the metadata row's id, known only after its insert, which
                  // is what joins the two tables.
                  dbBody.id = dbs.id;
                  dbc.Insert( dbBody );
                }
                else
                {
                  continue;
                }

                if (THIS.UseLog)
                {
                  var l = new dbSearchSetLog();
                  l.Set( dbs );
                  l.op         = (int)MarkerPresetOperation.Code.Add;
                  l.request_id = request_id;
                  dbc.Insert( l );
                  if (request_id == 0)
                  {
                    request_id = l.id;
                    l.request_id = request_id;
                    dbc.Update( l );
                  }
                  size++;
                  if (size >= PAGE_SIZE)
                  {
                    size = 0;
                    request_id = 0;
                  }

                  if (dbBody != null)
                  {
                    var l_body = new dbSearchSetBodyLog { id = l.id, body = dbBody.body, storages = dbBody.storages, storages_uploaded = dbBody.storages == null };
                    dbc.Insert( l_body );
                  }
                }
              }

              return ResultInfo.Ok;
            },
            bUseSavePoint: false,
            idempotency_errors: true );

            // proto_set is cleared on the inputs only on success, so callers read it back through
            // GetProtoSet. makeStorages has already altered it either way.
            if (res.IsOk)
            {
              foreach (var view_set in view_sets)
                view_set.proto_set = null;
            }

            return res;
          }

          /// <summary>
          /// Inserts one set without writing any log entry and keeps its name_storages. The body
          /// counts as downloaded only when no blob is named, so DownloadStorage fetches it later.
          /// Its proto set is serialized as-is, without makeStorages.
          /// </summary>
          public void EndAdd( MarkerSearchSet out_set )
          {
            if (!IsOpen) return;

            THIS.try_transaction_commit( (dbc) =>
            {
              var dbs = new dbSearchSet();
              out_set.CopyTo( dbs );

              if (out_set.node_role == MarkerSearchSet.NodeRole.Folder)
              {
                dbc.Insert( dbs );
              }
              else if (out_set.node_role == MarkerSearchSet.NodeRole.Node)
              {
                dbs.name_storages = out_set.name_storages;

                var dbBody = new dbSearchSetBody();
                dbBody.storages_downloaded = String.IsNullOrEmpty( out_set.name_storages );

                var body = SearchProto.Set.SerializeToBytes( out_set.proto_set );
                dbs.hash_body   = (long)Hash.Long( body, 0 );
                dbBody.body     = body;

                dbc.Insert( dbs );
                dbBody.id = dbs.id;
                dbc.Insert( dbBody );

              }
              return ResultInfo.Ok;
            },
            bUseSavePoint: false,
            idempotency_errors: true );
          }

        }

      }
    }
}
