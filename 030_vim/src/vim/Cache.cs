/*
 * Defines the SQLite row types of the marker cache database and the code that opens, checks, fills
 * and closes it, along with two transaction wrappers and a folder store for marker files. OpenDB
 * opens an existing database file and runs validateDB, which checks seven integer rows of the
 * Param table. If that check fails or opening throws, the file is deleted and recreated, and
 * initDB fills it inside try_transaction_commit. Both wrappers lock the shared connection `sqlc`
 * and join an open transaction instead of starting one. try_transaction_rollback always rolls back
 * a transaction it began; try_transaction_commit commits only when the callback returns Ok.
 * FolderStorage resolves relative paths under one per-bucket folder, and unloadClosedIssuesContent
 * deletes marker folders through `storage`.
 */
using amazon.lib;
using ICSharpCode.SharpZipLib.Core;
using MindTouch.IO;
using SQLite;
using System;
using System.Collections.Generic;
using System.IO;
using ralveto;
using static ralveto.Utils;

namespace vim {
    public partial class MarkerAPI {
        public partial class Cache {

            /// <summary>
            /// ParamAsInt, ParamAsBlob and ParamAsString all map to the same Param table, so one
            /// row keyed by id can be read or written as an int, a blob or a string; initDB creates
            /// the table through the blob mapping.
            /// </summary>
            [Table("Param")]
            public class ParamAsInt {
                [PrimaryKey]
                public int id { get; set; }
                public int value { get; set; }
            }
            [Table("Param")]
            public class ParamAsBlob {
                [PrimaryKey]
                public int id { get; set; }
                public byte[] value { get; set; }
            }
            [Table("Param")]
            public class ParamAsString {
                [PrimaryKey]
                public int id { get; set; }
                public string value { get; set; }
            }
            /// <summary>
            /// One row per marker, found through the indexed guid string, with the marker itself
            /// kept as an opaque byte array.
            /// </summary>
            [Table("Marker")]
            public class dbMarker {
                [PrimaryKey, AutoIncrement]
                public long id { get; set; }
                [Indexed]
                public string guid { get; set; }
                public byte[] marker { get; set; }
            }
            /// <summary>
            /// Comment metadata, linked to its marker by marker_guid; the body lives in
            /// MarkerCommentBody under the same id, and trigger TDelMarkerComment removes it when
            /// this row is deleted.
            /// </summary>
            [Table("MarkerComment")]
            public class dbMarkerComment {
                [PrimaryKey, AutoIncrement]
                public long id { get; set; }
                [Indexed]
                public string marker_guid { get; set; }
                public string guid { get; set; }
                public int type { get; set; }
                public DateTime created { get; set; }
                public string prev_file_name { get; set; }
            }
            /// <summary>
            /// The id is not autoincremented: it must equal the id of the matching MarkerComment
            /// row, which the delete trigger relies on.
            /// </summary>
            [Table("MarkerCommentBody")]
            public class dbMarkerCommentBody {
                [PrimaryKey]
                public long id { get; set; }
                public byte[] comment { get; set; }
            }
            /// <summary>
            /// Log entries per marker guid; the operation body is kept in MarkerLogBody under the
            /// same id and is removed by trigger TDelMarkerLog.
            /// </summary>
            [Table("MarkerLog")]
            public class dbMarkerLog {
                [PrimaryKey, AutoIncrement]
                public long id { get; set; }
                [Indexed]
                public string guid { get; set; }
                public int code { get; set; }
                public int comments_count { get; set; }
                public int comments_readed { get; set; }
                public long uploading_fields { get; set; }
                public byte[] comment_guids { get; set; }
            }
            [Table("MarkerLogOnline")]
            public class dbMarkerLogOnline {
                [PrimaryKey]
                public long id { get; set; }
            }
            [Table("MarkerLogBody")]
            public class dbMarkerLogBody {
                [PrimaryKey]
                public long id { get; set; }
                public byte[] operation { get; set; }
            }


            /// <summary>
            /// For each closed marker with a nonzero Id, deletes the folder named by its GUID
            /// string under `storage`. A marker is skipped if it has a snapshot whose original link
            /// is empty, or if it is not yet posted, so its local folder stays.
            /// </summary>
            internal void unloadClosedIssuesContent(List<Marker> markersList) {
                foreach (var marker in markersList) {
                    if (marker.Id != 0 && marker.Status == Marker.StatusEnum.Closed) {
                        if (marker.snapshot != null && string.IsNullOrEmpty(marker.snapshot.Links.Original)) {
                            continue;
                        }
                        if (!marker.isPosted) {
                            continue;
                        }
                        storage.DeleteDir(marker.GUID.ToString());
                    }
                }
            }

            /*
             * try_transaction block
             */
            internal ResultInfo try_transaction_rollback(Func<SQLiteConnection, ResultInfo> func, bool isThrow = false, bool bUseSavePoint = false) {
                // When the connection is null and isThrow is false, an UnexpectedError result is
                // returned without calling func.
                var db = sqlc;
                if (db == null) {
                    Log.Write("MarkerAPI.Cache.try_transaction_rollback: closed");
                    Log.Write("{0}", Environment.StackTrace);
                    if (!isThrow) return new ResultInfo(Result.UnexpectedError, "MarkersCache is closed", null);
                }

                lock (db) {
                    // ii records whether the caller is already inside a transaction; in that case
                    // nothing is begun or rolled back here, so the work joins the outer
                    // transaction and stands or falls with it.
                    var ii = db.IsInTransaction;
                    try {
                        if (!ii) db.BeginTransaction();
                        // The result of func is returned, but the finally block runs first and
                        // rolls back a transaction begun here, so any writes in func are
                        // discarded.
                        return func(db);
                    } catch (SQLiteException ex) {
                        Log.Write(ex.ToString());
                        // The exception is logged before isThrow decides whether it is rethrown or
                        // turned into a result; an SQLite Interrupt maps to UserCancel, and any
                        // other SQLite error maps to SQLError with the code's name as message.
                        if (isThrow) throw;
                        if (ex.Result == SQLite3.Result.Interrupt)
                            return new ResultInfo(Result.UserCancel, ex.Result.ToString(), ex);
                        else
                            return new ResultInfo(Result.SQLError, ex.Result.ToString(), ex);
                    } catch (IOException ex) {
                        Log.Write(ex.ToString());
                        if (isThrow) throw;
                        return new ResultInfo(Result.IOError, null, ex);
                    } catch (Exception ex) {
                        Log.Write(ex.ToString());
                        if (isThrow) throw;
                        return new ResultInfo(Result.UnexpectedError, null, ex);
                    } finally {
                        if (!ii) {
                            // A failing rollback is swallowed so it cannot replace the returned
                            // result or the exception in flight.
                            try {
                                db.Rollback();
                            } catch {
                            }
                        }
                    }
                }
            }

            internal ResultInfo try_transaction_commit(Func<SQLiteConnection, ResultInfo> func, bool isThrow = false, bool checkOnlyMem = true, bool bUseSavePoint = false, bool idempotency_errors = false, bool exclusive = false, bool mixAccess = false) {
                // With checkOnlyMem set and the cache in OnlyMem mode, NoChanges is returned
                // before the connection is touched; callers that must write anyway pass false.
                if (checkOnlyMem && OnlyMem) return new ResultInfo(Result.NoChanges, null, null);

                var db = sqlc;
                if (db == null) {
                    Log.Write("MarkerAPI.Cache.try_transaction_commit: closed");
                    Log.Write("{0}", Environment.StackTrace);
                    if (!isThrow) return new ResultInfo(Result.UnexpectedError, "MarkersCache is closed", null);
                }

                // A read-only cache yields AccessDenied even when isThrow is set.
                if (IsReadOnly) {
                    Log.Write("MarkerAPI.Cache.try_transaction_commit: ReadOnly");
                    Log.Write("{0}", Environment.StackTrace);
                    return new ResultInfo(Result.AccessDenied, "MarkersCache is ReadOnly", null);
                }

                lock (db) {
                    var ii = db.IsInTransaction;
                    try {
                        if (!ii) db.BeginTransaction();
                        var ri = func(db);
                        // Commit happens only for a transaction begun here and only when func
                        // returned Ok; any other result rolls back. Inside an outer transaction
                        // the result is just passed up, and the outer owner commits or rolls back.
                        if (!ii) {
                            if (ri.res == Result.Ok)
                                db.Commit();
                            else
                                db.Rollback();
                        }
                        return ri;
                    } catch (SQLiteException ex) {
                        Log.Write(ex.ToString());
                        // Each catch rolls back only a transaction it began, so an outer
                        // transaction is left for its owner to end.
                        if (!ii) {
                            try {
                                db.Rollback();
                            } catch {
                            }
                        }
                        if (isThrow) throw;
                        if (ex.Result == SQLite3.Result.Interrupt)
                            return new ResultInfo(Result.UserCancel, ex.Result.ToString(), ex);
                        else if (ex.Result == SQLite3.Result.Full)
                            return ResultInfo.FromException(ex, null);
                        else
                            return new ResultInfo(Result.SQLError, ex.Result.ToString(), ex);
                    } catch (IOException ex) {
                        Log.Write(ex.ToString());
                        if (!ii) {
                            try {
                                db.Rollback();
                            } catch {
                            }
                        }
                        if (isThrow) throw;
                        return new ResultInfo(Result.IOError, null, ex);
                    } catch (Exception ex) {
                        Log.Write(ex.ToString());
                        if (!ii) {
                            try {
                                db.Rollback();
                            } catch {
                            }
                        }
                        if (isThrow) throw;
                        // Unlike try_transaction_rollback, the unexpected-error result carries the
                        // exception message.
                        return new ResultInfo(Result.UnexpectedError, ex.Message, ex);
                    }
                }
            }

            /*
             * open/close
             */
            private bool validateDB(SQLiteConnection dbc) {
                // Requires Param rows 1, 5, 2, 4, 3, 10 and 11 to hold 1, the same rows initDB
                // writes. A missing row makes Find return null and the member access throw, which
                // OpenDB catches like a failed check, deleting and recreating the file. The index
                // drop runs only once row 1 has passed.
                var param = dbc.Find<ParamAsInt>(1);
                if (param.value != 1) return false;
                dbc.Execute("DROP INDEX IF EXISTS IMarkerCommentMguidGuid");
                param = dbc.Find<ParamAsInt>(5);
                if (param.value != 1) return false;
                param = dbc.Find<ParamAsInt>(2);
                if (param.value != 1) return false;
                param = dbc.Find<ParamAsInt>(4);
                if (param.value != 1) return false;
                param = dbc.Find<ParamAsInt>(3);
                if (param.value != 1) return false;
                param = dbc.Find<ParamAsInt>(10);
                if (param.value != 1) return false;
                param = dbc.Find<ParamAsInt>(11);
                if (param.value != 1) return false;
                return true;
            }

            /// <summary>
            /// Param is created through the blob mapping, and then rows are set through the int
            /// mapping. The triggers are created without IF NOT EXISTS, so this must run on a fresh
            /// file, as OpenDB ensures. Each sub-component creates its own tables last.
            /// </summary>
            private void initDB(SQLiteConnection dbc) {
                dbc.CreateTable<ParamAsBlob>();
                var pb = new ParamAsBlob();
                // Inserts rows with ids 1 through 31, which is 31 rows, reusing one object with a
                // null value, so the Update calls below find existing rows to change.
                for (var id = 1; id < 32; ++id) {
                    pb.id = id;
                    dbc.Insert(pb);
                }
                // Update, not Insert, because the rows already exist from the loop; Update does
                // not add missing rows.
                dbc.Update(new ParamAsInt { id = 1, value = 1 });
                dbc.Update(new ParamAsInt { id = 5, value = 1 });
                dbc.Update(new ParamAsInt { id = 2, value = 1 });
                dbc.Update(new ParamAsInt { id = 4, value = 1 });
                dbc.Update(new ParamAsInt { id = 3, value = 1 });
                dbc.Update(new ParamAsInt { id = 10, value = 1 });
                dbc.Update(new ParamAsInt { id = 11, value = 1 });

                dbc.CreateTable<dbMarker>();
                dbc.CreateTable<dbMarkerComment>();
                dbc.CreateTable<dbMarkerCommentBody>();
                dbc.CreateTable<dbMarkerLog>();
                dbc.CreateTable<dbMarkerLogOnline>();
                dbc.CreateTable<dbMarkerLogBody>();
                // These triggers delete the matching body row whenever a comment or log row is
                // deleted, keeping the body tables in step.
                dbc.Execute("CREATE TRIGGER TDelMarkerComment AFTER DELETE ON MarkerComment BEGIN DELETE FROM MarkerCommentBody WHERE id==old.id; END");
                dbc.Execute("CREATE TRIGGER TDelMarkerLog AFTER DELETE ON MarkerLog BEGIN DELETE FROM MarkerLogBody WHERE id==old.id; END");

                searchsets.initDB(dbc);
                favoriteattribs.initDB(dbc);
                linkpresets.initDB(dbc);
                presets.initDB(dbc);
                filterPresets.initDB(dbc);
                appearsets.initDB(dbc);
            }

            /// <summary>
            /// Opens the database only if the file exists, with no validation or initialisation,
            /// and returns false if the file is missing or the open fails. The third constructor
            /// argument makes sqlite-net store DateTime values such as dbMarkerComment.created as
            /// ticks.
            /// </summary>
            private static bool OpenDB_RO(ProjectReference projectReference, out SQLiteConnection sqlc) {
                sqlc = null;
                try {
                    var dbp = Path.Combine(ProjectReference.MakeProjectDir(folderName(projectReference)), DB_NAME);
                    if (File.Exists(dbp)) {
                        try {
                            sqlc = new SQLiteConnection(dbp, SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create | SQLiteOpenFlags.FullMutex, true);
                        } catch (Exception ex) {
                            Log.Write(ex.ToString());
                        }
                    }
                    if (sqlc == null) {
                        return false;
                    }
                    // Waits up to 10 seconds for a lock held by another connection before failing
                    // with a busy error.
                    sqlc.BusyTimeout = TimeSpan.FromSeconds(10.0); //same for all plat's
                    return true;
                } catch (Exception ex) {
                    // something very wrong !
                    if (sqlc != null) {
                        try {
                            sqlc.Dispose();
                        } catch (Exception ex2) {
                            Log.Write(ex2.ToString());
                        }
                        sqlc = null;
                    }
                    Log.Write(ex.ToString());
                    return false;
                }
            }

            /// <summary>
            /// Opens or rebuilds the database. An existing file that fails validateDB, or whose
            /// opening throws, is deleted, so an unreadable or outdated cache is discarded rather
            /// than repaired. A fresh connection is then created and marked isnew. Any error
            /// escaping to the outer catch disposes the connection and returns IOError.
            /// </summary>
            private ResultInfo OpenDB(ProjectReference projectReference, out SQLiteConnection sqlc) {
                sqlc = null;
                try {
                    var dbp = Path.Combine(ProjectReference.MakeProjectDir(folderName(projectReference)), DB_NAME);
                    var isnew = false;
                    if (File.Exists(dbp)) {
                        try {
                            sqlc = new SQLiteConnection(dbp, SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create | SQLiteOpenFlags.FullMutex, true);
                            if (!validateDB(sqlc)) {
                                try {
                                    sqlc.Dispose();
                                } catch (Exception ex) {
                                    Log.Write(ex.ToString());
                                }
                                sqlc = null;
                                File.Delete(dbp);
                            }
                        } catch (Exception ex) {
                            if (sqlc != null) {
                                try {
                                    sqlc.Dispose();
                                } catch (Exception ex2) {
                                    Log.Write(ex2.ToString());
                                }
                                sqlc = null;
                            }
                            Log.Write(ex.ToString());
                            File.Delete(dbp);
                        }
                    }
                    if (sqlc == null) {
                        isnew = true;
                        sqlc = new SQLiteConnection(dbp, SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create | SQLiteOpenFlags.FullMutex, true);
                    }
                    sqlc.BusyTimeout = TimeSpan.FromSeconds(10.0); //same for all plat's
                    // The journal mode is set only on the UWP and Unity runtimes.
                    if (HostApp.runtime == HostApp.Runtime.WinUWP || HostApp.runtime == HostApp.Runtime.Unity) {
                        GlobalConfig.SQLite3SetJournalMode(sqlc);
                    }
                    if (isnew) {
                        // isThrow is true, so an initialisation failure escapes to the outer catch
                        // instead of leaving a half-built file reported as Ok.
                        try_transaction_commit(dbc => {
                            initDB(dbc);
                            return ResultInfo.Ok;
                        }, true);
                    }
                    return ResultInfo.Ok;
                } catch (Exception ex) {
                    // something very wrong !
                    if (sqlc != null) {
                        try {
                            sqlc.Dispose();
                        } catch (Exception ex2) {
                            Log.Write(ex2.ToString());
                        }
                        sqlc = null;
                    }
                    Log.Write(ex.ToString());
                    return new ResultInfo(Result.IOError, ex.Message, ex);
                }
            }

            /// <summary>
            /// Wraps initDB in the Func&lt;SQLiteConnection, ResultInfo&gt; shape that the
            /// transaction wrappers take.
            /// </summary>
            private ResultInfo initDBInTransaction(SQLiteConnection dbc) {
                initDB(dbc);
                return ResultInfo.Ok;
            }

            /// <summary>
            /// Disposes the connection and clears the field; afterwards both transaction wrappers
            /// report the cache as closed. A second call does nothing.
            /// </summary>
            private void CloseDB() {
                if (sqlc != null) {
                    try {
                        sqlc.Dispose();
                    } catch (Exception ex) {
                        Log.Write(ex.ToString());
                    }
                    sqlc = null;
                }
            }

            /// <summary>
            /// Resolves entry paths by plain string concatenation onto project_folder_path, which
            /// ends in '/', so paths passed in are relative and have no leading separator.
            /// </summary>
            public class FolderStorage {
                public const string sub_folder = ".markers";
                public string project_folder_path;
                public static string folder_path {
                    get; set;
                }

                public static void SetWorkingFolder(string projectsWorkingFolder) {
                    // The static folder_path becomes .markers_cache under the global working
                    // folder.
                    folder_path = Path.Combine(GlobalConfig.GetWorkingFolder(), ".markers_cache");
                }

                /// <summary>
                /// Returns null when the file is missing or cannot be opened; otherwise the caller
                /// owns the read stream and must dispose it.
                /// </summary>
                public Stream OpenEntry(string path) {
                    Stream rs = null;
                    try {
                        var full_path = project_folder_path + path;
                        if (File.Exists(full_path)) rs = new FileStream(full_path, FileMode.Open, FileAccess.Read);
                    } catch (Exception ex) {
                        Log.Write("{0}", ex.ToString());
                    }
                    return rs;
                }

                /// <summary>
                /// Copies the whole entry into memory and closes the file, so the returned stream
                /// no longer holds the file open.
                /// </summary>
                public Stream ExtractEntry(string path) {
                    var os = OpenEntry(path);
                    if (os != null) {
                        var ms = new ChunkedMemoryStream();
                        using (os) {
                            // The copy buffer ZipManager.tmpReadBuf is shared, so its use is
                            // serialised under ZipManager.tmpBufLock.
                            lock (ZipManager.tmpBufLock) {
                                StreamUtils.Copy(os, ms, ZipManager.tmpReadBuf);
                            }
                        }
                        return ms;
                    }
                    return null;
                }

                /// <summary>
                /// The parent folder is taken from the text before the last '/'; a path with no '/'
                /// makes Substring throw, which is logged and returns false. FileMode.Create
                /// truncates any existing file.
                /// </summary>
                public static bool DoReplaceEntry(string full_path, Stream stream, bool disposeStream = false, Action<Stream> writeFunc = null) {
                    try {
                        var sla = full_path.LastIndexOf('/');
                        var fp = full_path.Substring(0, sla);
                        if (!Directory.Exists(fp))
                            Directory.CreateDirectory(fp);
                        var wfs = new FileStream(full_path, FileMode.Create, FileAccess.Write);
                        using (wfs) {
                            if (stream != null) {
                                // Seekable sources are rewound, so the whole stream is written
                                // whatever its current position.
                                if (stream.CanSeek) stream.Seek(0, SeekOrigin.Begin);
                                lock (ZipManager.tmpBufLock) {
                                    StreamUtils.Copy(stream, wfs, ZipManager.tmpReadBuf);
                                }
                                if (disposeStream) stream.Dispose();
                            }
                            // writeFunc runs after the copy, so what it writes is appended behind
                            // the copied content.
                            if (writeFunc != null) writeFunc(wfs);
                        }
                        return true;
                    } catch (Exception ex) {
                        Log.Write("{0}", ex.ToString());
                        return false;
                    }
                }

                public void ReplaceEntry(string path, Stream stream, bool disposeStream = false, Action<Stream> writeFunc = null) {
                    DoReplaceEntry(project_folder_path + path, stream, disposeStream, writeFunc);
                }

                /// <summary>
                /// Deletes the folder recursively; a missing folder is ignored, and errors are only
                /// logged.
                /// </summary>
                public void DeleteDir(string path) {
                    try {
                        var full_path = project_folder_path + path;
                        if (Directory.Exists(full_path))
                            Directory.Delete(full_path, true);
                    } catch (Exception ex) {
                        Log.Write("{0}", ex.ToString());
                    }
                }

                public FolderStorage(string bucketName) {
                    // Builds "<working folder>/<bucketName>/.markers/"; the trailing slash lets
                    // relative entry paths be appended directly.
                    project_folder_path = GlobalConfig.GetWorkingFolder() + '/' + bucketName + "/.markers/";
                }
            }
        }
    }
}
