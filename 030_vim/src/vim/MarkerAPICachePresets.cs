/*
 * Keeps marker presets in a local SQLite cache and queues changes to them in a PresetLog table,
 * grouped by request_id. Each preset is stored as serialized bytes, next to guid, parent_guid,
 * role and abbr columns that the queries filter on. Add writes Preset rows and, when THIS.UseLog
 * is set, Create log entries in pages. getLogFirst then reads back the oldest queued request,
 * skipping the one whose id is held in execute_request_id, which OpenProject and CloseProject
 * reset to 0. Save and Load move a whole MarkerPresetsFile through a stream, stamped and checked
 * with an identifier and version.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using SQLite;

using amazon.lib;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;
using System.Security.Principal;

namespace vim
{
    public partial class MarkerAPI
    {
        public partial class Cache
        {
            /// <summary>
            /// Row of the Preset table. SQLite assigns id on insert, and id is separate from guid,
            /// which identifies the preset itself.
            /// </summary>
            [Table("Preset")]
            public class dbPreset
            {
                [PrimaryKey, AutoIncrement]
                public long id { get; set; }

                [Indexed]
                public string guid { get; set; }
                public string parent_guid { get; set; }

                /// <summary>
                /// Holds a MarkerPreset.NodeRole as an int. GetByAbbr matches only Node, and
                /// addToLog descends only into Folder.
                /// </summary>
                public int role { get; set; }
                public string abbr {  get; set; }

                /// <summary>
                /// The full MarkerPreset serialized. Get, GetAll and getLogFirst rebuild presets
                /// from these bytes, not from the other columns.
                /// </summary>
                public byte[] preset { get; set; }

                /// <summary>
                /// Copies every column except id, so the target keeps its own row id. addToLog uses
                /// this to turn a Preset row into a new log row whose id SQLite then assigns.
                /// </summary>
                public void Set(dbPreset other)
                {
                    guid = other.guid;
                    parent_guid = other.parent_guid;
                    role = other.role;
                    abbr = other.abbr;
                    preset = other.preset;
                }
                /// <summary>
                /// Fills the query columns from the preset and stores the whole preset as bytes, so
                /// the columns and the blob describe the same state.
                /// </summary>
                public void Set(MarkerPreset other)
                {
                    guid = other.guid;
                    parent_guid = other.parent_guid;
                    role = (int)other.Role;
                    abbr = other.StampAbbr;
                    preset = MarkerPreset.SerializeToBytes(other);
                }
            }
            /// <summary>
            /// A queued change: the preset columns plus request_id, which groups rows into one
            /// request, and op, a MarkerPresetOperation.Code stored as an int.
            /// </summary>
            [Table("PresetLog")]
            public class dbPresetLog : dbPreset
            {
                /// <summary>
                /// Holds the id of the first log row of its group. Each writer here inserts that
                /// row first and then copies its new id into this field.
                /// </summary>
                [Indexed]
                public long request_id { get; set; }
                public int op { get; set; }
            }
            public partial class Presets
            {
                /// <summary>
                /// The owning cache, which supplies IsOpen, UseLog and the transaction helpers.
                /// </summary>
                Cache THIS;
                /// <summary>
                /// The request_id of the log group being sent now, or 0 for none. getLogFirst,
                /// existLog, clearLogDeleted and clearLogChanged skip rows with this id, so that
                /// group stays intact.
                /// </summary>
                public long execute_request_id;
                
                
                /// <summary>
                /// The most log rows that one Add call puts under a single request_id.
                /// </summary>
                public const int PAGE_SIZE = 50;
                /// <summary>
                /// Written by Save and required by Load. A file with any other ident is refused.
                /// </summary>
                public const string FileIdend = "EvvirelPresets";
                public const int FileVersionMajor = 1;
                public const int FileVersionMinor = 0;


                /// <summary>
                /// Returns the preset with this GUID, or null when the cache is not open or no row
                /// matches. The query runs inside the lambda, and the result leaves through the
                /// captured local.
                /// </summary>
                public MarkerPreset Get(Guid GUID)
                {
                    MarkerPreset set = null;
                    if (IsOpen == true)
                    {
                        THIS.try_transaction_rollback((dbc) =>
                        {
                            string guid = GUID.ToString();
                            dbPreset dbSet = dbc.Table<dbPreset>().
                                                Where(row => row.guid == guid).
                                                FirstOrDefault();
                            if (dbSet != null)
                                set = MarkerPreset.Deserialize(dbSet.preset);
                            return ResultInfo.Ok;
                        }, false);
                    }

                    return set;
                }
                /// <summary>
                /// Finds a Node preset by its abbr. Rows with other roles are skipped even when
                /// their abbr matches, and with several matches the first row SQLite returns is
                /// used.
                /// </summary>
                public MarkerPreset GetByAbbr(string abbr)
                {
                    MarkerPreset set = null;
                    if (IsOpen == true)
                    {
                        THIS.try_transaction_rollback((dbc) =>
                        {
                            dbPreset dbSet = dbc.Table<dbPreset>().
                                                Where(row => row.role == (int)MarkerPreset.NodeRole.Node && row.abbr == abbr).
                                                FirstOrDefault();
                            if (dbSet != null)
                                set = MarkerPreset.Deserialize(dbSet.preset);
                            return ResultInfo.Ok;
                        }, false);
                    }

                    return set;
                }

                /// <summary>
                /// Returns every stored preset, deserialized row by row. The result is an empty
                /// list, not null, when the cache is closed or empty.
                /// </summary>
                public List<MarkerPreset> GetAll()
                {
                    List<MarkerPreset> lst = new List<MarkerPreset>();
                    if (IsOpen == true)
                    {
                        THIS.try_transaction_rollback((dbc) =>
                        {
                            var query = dbc.Table<dbPreset>().Deferred();
                            foreach (dbPreset set in query)
                            {
                                lst.Add(MarkerPreset.Deserialize(set.preset));
                            }
                            return ResultInfo.Ok;
                        }, false);
                    }
                    return lst;
                }

                /// <summary>
                /// Drops every queued log entry but keeps the presets, so nothing local is left
                /// waiting to be sent.
                /// </summary>
                public void ConvertCloudToLocal()
                {
                    THIS.try_transaction_commit((dbc) =>
                    {
                        dbc.ExecuteScalar<long>("DELETE FROM PresetLog");
                        return ResultInfo.Ok;
                    }, false, true);
                }
                /// <summary>
                /// Logs a Create for a preset, then for each child when it is a Folder, so parents
                /// come before children. processed holds row ids already logged and stops a cycle
                /// in parent_guid links.
                /// </summary>
                void addToLog(SQLiteConnection dbc, dbPreset dbSet, HashSet<long> processed)
                {
                    if (processed.Contains(dbSet.id))
                    {
                        Log.Write("Presets.ConvertLocalToCloud: looped tree - ignore");
                        return;
                    }
                    processed.Add(dbSet.id);

                    dbPresetLog dbLog = new dbPresetLog();
                    dbLog.Set(dbSet);
                    dbLog.op = (int)MarkerPresetOperation.Code.Create;
                    dbc.Insert(dbLog);
                    // Each preset becomes its own request: request_id takes the row id SQLite just
                    // assigned. Because getLogFirst picks MIN(request_id), presets come back one
                    // at a time, with parents before their children.
                    dbLog.request_id = dbLog.id;
                    dbc.Update(dbLog);

                    if (dbSet.role == (int)MarkerPreset.NodeRole.Folder)
                    {
                        foreach (dbPreset child in dbc.Table<dbPreset>().Where(row => row.parent_guid == dbSet.guid))
                            addToLog(dbc, child, processed);
                    }
                }
                /// <summary>
                /// Rebuilds the log as one Create per preset reachable from a root through Folder
                /// parents. A root is a preset with null or empty parent_guid. Presets not
                /// reachable this way are not logged.
                /// </summary>
                public ResultInfo ConvertLocalToCloud()
                {
                    return THIS.try_transaction_commit((dbc) =>
                    {
                        dbc.ExecuteScalar<long>("DELETE FROM PresetLog");

                        var sets = dbc.Table<dbPreset>().Where(row => row.parent_guid == null || row.parent_guid == "");
                        var processed = new HashSet<long>();
                        foreach (dbPreset dbSet in sets)
                        {
                            addToLog(dbc, dbSet, processed);
                        }

                        return ResultInfo.Ok;
                    }, false, true);
                }
                /// <summary>
                /// Empties both tables. Unlike ConvertCloudToLocal, this removes the presets as
                /// well.
                /// </summary>
                public void Reset()
                {
                    THIS.try_transaction_commit((dbc) =>
                    {
                        dbc.ExecuteScalar<long>("DELETE FROM Preset");
                        dbc.ExecuteScalar<long>("DELETE FROM PresetLog");
                        return ResultInfo.Ok;
                    }, false, true);
                }



                /// <summary>
                /// Stamps ident and version onto the file object before writing, so a file written
                /// here passes the checks in Load.
                /// </summary>
                protected internal static void Save(Stream stream, MarkerPresetsFile presetsFile)
                {
                    presetsFile.Ident = FileIdend;
                    presetsFile.VersionMajor = FileVersionMajor;
                    presetsFile.VersionMinor = FileVersionMinor;
                    MarkerPresetsFile.Serialize(stream, presetsFile);
                }
                protected internal static MarkerPresetsFile Load(Stream stream)
                {
                    MarkerPresetsFile presetsFile = MarkerPresetsFile.Deserialize(stream);

                    if (presetsFile.Ident != FileIdend)
                        throw new Exception(string.Format("Unknown File Ident: {0}", presetsFile.Ident));
                    // The major version must match exactly and the minor may not exceed ours. With
                    // 1.0 here, a 1.0 file loads, while a 1.1 or 2.0 file throws.
                    if (presetsFile.VersionMajor != FileVersionMajor || presetsFile.VersionMinor > FileVersionMinor)
                        throw new Exception(string.Format("Unknown File Version: {0}.{1}", presetsFile.VersionMajor, presetsFile.VersionMinor));

                    return presetsFile;
                }

                internal bool IsOpen
                {
                    get
                    {
                        return THIS.IsOpen;
                    }
                }

                /// <summary>
                /// Creates both tables on this connection. PresetLog gets the dbPreset columns
                /// through inheritance, plus request_id and op.
                /// </summary>
                internal void initDB(SQLiteConnection dbc)
                {
                    dbc.CreateTable<dbPreset>();
                    dbc.CreateTable<dbPresetLog>();
                }

                /// <summary>
                /// Opening a project starts with no request in flight, the same as closing one.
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
                /// Returns the queued request with the smallest request_id, which is the oldest
                /// group, as one MarkerPresetOperation. Returns null when only the executing
                /// request is queued or the cache is closed.
                /// </summary>
                public MarkerPresetOperation getLogFirst()
                {
                    MarkerPresetOperation res = null;

                    if (IsOpen)
                    {
                        THIS.try_transaction_rollback((dbc) =>
                        {
                            // EXISTS is checked first, because MIN over no rows yields NULL rather
                            // than a number.
                            long count = dbc.ExecuteScalar<long>(string.Format("SELECT EXISTS(SELECT 1 FROM PresetLog WHERE request_id != {0} LIMIT 1)", execute_request_id));
                            if (count == 1)
                            {
                                long request_id = dbc.ExecuteScalar<long>(string.Format("SELECT MIN(request_id) FROM PresetLog WHERE request_id != {0}", execute_request_id));
                                res = new MarkerPresetOperation();
                                res.db_request_id = request_id;
                                res.in_presets = new List<MarkerPreset>();

                                var query = dbc.Table<dbPresetLog>().Where(row => row.request_id == request_id).Deferred();
                                foreach (dbPresetLog dbLog in query)
                                {
                                    // code is overwritten for each row and ends as the last row's
                                    // op. The writers here give all rows of one request the same
                                    // op.
                                    res.code = (MarkerPresetOperation.Code)dbLog.op;
                                    MarkerPreset set = MarkerPreset.Deserialize(dbLog.preset);
                                    res.in_presets.Add(set);
                                }
                            }

                            return ResultInfo.Ok;
                        }, false);
                    }

                    return res;
                }


                /// <summary>
                /// Removes every queued entry for this guid, except rows of the executing request,
                /// and reports whether one of them was a Create. True means the preset's Create was
                /// still waiting in the log.
                /// </summary>
                private bool clearLogDeleted(SQLiteConnection dbc, MarkerPreset set)
                {
                    bool existExecutedDeletedRequest = false;
                    existExecutedDeletedRequest = dbc.ExecuteScalar<long>("SELECT EXISTS(SELECT 1 FROM PresetLog WHERE guid == ? AND request_id != ? AND op == ? LIMIT 1)", set.guid, execute_request_id, (int)MarkerPresetOperation.Code.Create) == 1;
                    dbc.ExecuteScalar<long>("DELETE FROM PresetLog WHERE guid == ? AND request_id != ?", set.guid, execute_request_id);

                    return existExecutedDeletedRequest;
                }
                /// <summary>
                /// Drops queued entries of one op for this guid, so that a newer entry of that op
                /// replaces them.
                /// </summary>
                private void clearLogChanged(SQLiteConnection dbc, MarkerPreset set, MarkerPresetOperation.Code code)
                {
                    dbc.ExecuteScalar<long>("DELETE FROM PresetLog WHERE guid == ? AND request_id != ? AND op == ?", set.guid, execute_request_id, (int)code);
                }


                /// <summary>
                /// Checks for an entry with this guid and op. With exlude_execute false, rows of
                /// the executing request are counted too.
                /// </summary>
                public bool existLog(Guid GUID, MarkerPresetOperation.Code code, bool exlude_execute = true)
                {
                    bool exist = false;
                    THIS.try_transaction_rollback((dbc) =>
                    {
                        if (exlude_execute)
                            exist = dbc.ExecuteScalar<long>(string.Format("SELECT EXISTS(SELECT 1 FROM PresetLog WHERE guid == '{0}' AND request_id != {1} AND op == {2} LIMIT 1)", GUID.ToString(), execute_request_id, (int)code)) == 1;
                        else
                            exist = dbc.ExecuteScalar<long>(string.Format("SELECT EXISTS(SELECT 1 FROM PresetLog WHERE guid == '{0}' AND op == {1} LIMIT 1)", GUID.ToString(), (int)code)) == 1;

                        return ResultInfo.Ok;
                    }, false);
                    return exist;
                }
                /// <summary>
                /// Inserts each preset and, with UseLog set, a Create entry for it. The entries are
                /// grouped into requests of at most PAGE_SIZE rows, so 51 presets give one request
                /// of 50 rows and one of 1.
                /// </summary>
                public void Add(List<MarkerPreset> view_sets)
                {
                    long request_id = 0;
                    int size = 0;

                    THIS.try_transaction_commit((dbc) =>
                    {
                        foreach (MarkerPreset it in view_sets)
                        {
                            Cache.dbPreset dbSet = new Cache.dbPreset();
                            dbSet.Set(it);
                            dbc.Insert(dbSet);

                            if (THIS.UseLog)
                            {
                                Cache.dbPresetLog dbLog = new Cache.dbPresetLog();
                                dbLog.Set(dbSet);

                                dbLog.op = (int)MarkerPresetOperation.Code.Create;
                                // A request_id of 0 marks the first row of a page. That row is
                                // inserted, then given its own id as request_id, which the rest of
                                // the page reuses.
                                dbLog.request_id = request_id;

                                dbc.Insert(dbLog);
                                if (request_id == 0)
                                {
                                    request_id = dbLog.id;
                                    dbLog.request_id = request_id;
                                    dbc.Update(dbLog);
                                }

                                ++size;
                                // When the page is full, resetting request_id makes the next row
                                // open a new request.
                                if (size >= PAGE_SIZE)
                                {
                                    size = 0;
                                    request_id = 0;
                                }
                            }

                        }
                        return ResultInfo.Ok;
                    }, false, true);
                }
                /// <summary>
                /// Stores a preset with no log entry, whatever UseLog says.
                /// </summary>
                public void EndAdd(MarkerPreset view_set)
                {
                    THIS.try_transaction_commit((dbc) =>
                    {
                        Cache.dbPreset dbSet = new Cache.dbPreset();
                        dbSet.Set(view_set);
                        dbc.Insert(dbSet);
                        return ResultInfo.Ok;
                    }, false, true);
                }

            }

            

        }
    }
}
