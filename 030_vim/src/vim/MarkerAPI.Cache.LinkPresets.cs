/*
 * Keeps link presets in a local SQLite cache, with their display order in the LinkOrder table.
 * Changes are mirrored into LinkPresetLog, which acts as a queue of pending operations. Add,
 * Change and Delete update the cache and, when THIS.UseLog is set, append log entries grouped by
 * request_id. getLogFirst reads the group with the lowest request_id other than
 * execute_request_id, and the clearLog helpers prune entries that a newer change replaces. The
 * End* methods write the cache without adding entries. Reads go through
 * THIS.try_transaction_rollback and writes through THIS.try_transaction_commit, while Save and
 * Load wrap a LinkPresetFile with an identifier and version check.
 */
using amazon.lib;
using ralveto;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace vim
{
    public partial class MarkerAPI
    {
        public partial class Cache
        {
            /// <summary>
            /// One cached preset: guid is indexed because every lookup filters on it, and preset
            /// holds the serialized LinkPreset bytes.
            /// </summary>
            [global::SQLite.Table("LinkPreset")]
            public class dbLinkPreset
            {
                [global::SQLite.PrimaryKey, global::SQLite.AutoIncrement]
                public long id { get; set; }
                [global::SQLite.Indexed]
                public string guid { get; set; }
                public byte[] preset { get; set; }
            }
    
            /// <summary>
            /// Holds the serialized LinkPresetOrder, and this file only ever reads the row with id
            /// 1.
            /// </summary>
            [global::SQLite.Table("LinkOrder")]
            public class dbLinkOrder
            {
                /// <summary>
                /// Not AutoIncrement, so the id is set by whoever writes the row, and readers here
                /// look for id 1.
                /// </summary>
                [global::SQLite.PrimaryKey]
                public long id { get; set; }
                public byte[] order { get; set; }
            }

            /// <summary>
            /// A queued operation. It inherits id, guid and preset, and adds the group key
            /// request_id, the operation code op and order bytes for Reorder entries. Delete
            /// entries leave preset null, and Reorder entries leave guid and preset null.
            /// </summary>
            [global::SQLite.Table("LinkPresetLog")]
            public class dbLinkPresetLog : dbLinkPreset
            {
                /// <summary>
                /// Indexed because getLogFirst selects, and the clearLog helpers delete, by
                /// request_id.
                /// </summary>
                [global::SQLite.Indexed]
                public long request_id { get; set; }
                public int op { get; set; }
                public byte[] order { get; set; }
            }
    
            public partial class LinkPresets
            {
                /// <summary>
                /// Maximum number of entries that share one request_id in the batches written by
                /// Add and Delete.
                /// </summary>
                public const int PAGE_SIZE = 200;

                private MarkerAPI.Cache THIS;

                /// <summary>
                /// request_id of the group treated as currently executing. Every query in this
                /// class that selects or prunes log entries skips this group, except existLog with
                /// exlude_execute false and the full deletes in the Convert methods. CloseProject
                /// sets it to 0.
                /// </summary>
                public long execute_request_id;
               
                /// <summary>
                /// Written into the file header by Save and required to match exactly by Load.
                /// </summary>
                public const string FileIdend = "LinkPreset";
                public const int FileVersionMajor = 1;
                public const int FileVersionMinor = 0;
    
                /// <summary>
                /// Returns the cached preset whose guid column equals GUID.ToString(), or null when
                /// the cache is closed or no row matches.
                /// </summary>
                public LinkPreset Get(Guid GUID)
                {
                    LinkPreset set = null;
                    if (IsOpen)
                    {
                        THIS.try_transaction_rollback((SQLite.SQLiteConnection dbc) =>
                        {
                            // The comparison is an exact string match, so a row is found only if
                            // its guid was stored in the same text form that ToString produces.
                            string guid = GUID.ToString();
                            dbLinkPreset row = dbc.Table<dbLinkPreset>().Where(row => row.guid == guid).FirstOrDefault();
                            if (row != null) set = LinkPreset.Deserialize(row.preset);
                            return ResultInfo.Ok;
                        });
                    }
                    return set;
                }
    
                /// <summary>
                /// Deserializes every cached row in table order and returns an empty list when the
                /// cache is closed or has no rows.
                /// </summary>
                public List<LinkPreset> GetAll()
                {
                    List<LinkPreset> lst = new List<LinkPreset>();
                    if (IsOpen)
                    {
                        THIS.try_transaction_rollback((SQLite.SQLiteConnection dbc) =>
                        {
                            foreach (dbLinkPreset row in dbc.Table<dbLinkPreset>())
                            {
                                lst.Add(LinkPreset.Deserialize(row.preset));
                            };
                            return ResultInfo.Ok;
                        });
                    }
                    return lst;
                }
    
                /// <summary>
                /// Never returns null: when the cache is closed or row 1 is missing, it returns an
                /// order with an empty Items list.
                /// </summary>
                public LinkPresetOrder GetOrder()
                {
                    LinkPresetOrder order = null;
                    if (IsOpen)
                    {
                        THIS.try_transaction_rollback((SQLite.SQLiteConnection dbc) =>
                        {
                            dbLinkOrder row = dbc.Find<dbLinkOrder>(1);
                            if (row != null) order = LinkPresetOrder.Deserialize(row.order);
                            return ResultInfo.Ok;
                        });
                    }
                    if (order == null)
                    {
                        order = new LinkPresetOrder
                        {
                            Items = new List<LinkPresetOrder.Item>(),
                        };
                    }
                    return order;
                }
    
                /// <summary>
                /// Drops every queued entry, including the group in execute_request_id, and leaves
                /// the cached presets and order untouched.
                /// </summary>
                public void ConvertCloudToLocal()
                {
                    THIS.try_transaction_commit((SQLite.SQLiteConnection dbc) =>
                    {
                        dbc.ExecuteScalar<long>("DELETE FROM LinkPresetLog");
                        return ResultInfo.Ok;
                    });
                }
    
                /// <summary>
                /// Rebuilds the queue from the current cache. It clears the log, adds one Add entry
                /// per cached preset, and then adds a Reorder entry if order row 1 exists. Because
                /// AUTOINCREMENT ids only grow, getLogFirst returns these Adds in insertion order
                /// and the Reorder last.
                /// </summary>
                public ResultInfo ConvertLocalToCloud()
                {
                    return THIS.try_transaction_commit((SQLite.SQLiteConnection dbc) =>
                    {
                        dbc.ExecuteScalar<long>("DELETE FROM LinkPresetLog");

                        // Unlike Add, these entries are not batched by PAGE_SIZE; each one gets a
                        // request_id equal to its own id.
                        foreach(dbLinkPreset fa in dbc.Table<dbLinkPreset>())
                        {
                            dbLinkPresetLog dbo = new dbLinkPresetLog
                            {
                                guid = fa.guid,
                                preset = fa.preset,
                                op = (int)LinkPresetOperation.Code.Add,
                                request_id = 0
                            };
                            dbc.Insert( dbo );
                            dbo.request_id = dbo.id;
                            dbc.Update( dbo );
                        }

                        dbLinkOrder order = dbc.Find<dbLinkOrder>(1);
                        if(order != null)
                        {
                            dbLinkPresetLog dbo = new dbLinkPresetLog
                            {
                                order = order.order,
                                op = (int)LinkPresetOperation.Code.Reorder,
                                request_id = 0
                            };
                            dbc.Insert(dbo);
                            dbo.request_id = dbo.id;
                            dbc.Update(dbo);
                        }

                        return ResultInfo.Ok;
                    });
                }
    
                /// <summary>
                /// Overwrites Ident and both version fields on the passed object before
                /// serializing, so any values the caller put there are replaced.
                /// </summary>
                protected internal static void Save(Stream stream, LinkPresetFile presetsFile)
                {
                    presetsFile.Ident = FileIdend;
                    presetsFile.VersionMajor = FileVersionMajor;
                    presetsFile.VersionMinor = FileVersionMinor;

                    LinkPresetFile.Serialize(stream, presetsFile);
                }
    
                /// <summary>
                /// Throws unless Ident matches and the major version equals FileVersionMajor with a
                /// minor version no higher than FileVersionMinor. With 1 and 0, a file marked 1.0
                /// loads, while 1.1 or 2.0 throws.
                /// </summary>
                protected internal static LinkPresetFile Load(Stream stream)
                {
                    LinkPresetFile presetsFile = LinkPresetFile.Deserialize(stream);
    
                    if (presetsFile.Ident != FileIdend) throw new Exception(string.Format("Unknown File Ident: {0}", presetsFile.Ident));
                    if (presetsFile.VersionMajor != FileVersionMajor || presetsFile.VersionMinor > FileVersionMinor) throw new Exception(string.Format("Unknown File Version: {0}.{1}", presetsFile.VersionMajor, presetsFile.VersionMinor));
    
                    return presetsFile;
                }
    
                /// <summary>
                /// Forwards the owning cache's state, and most public methods check it before
                /// touching the database.
                /// </summary>
                internal bool IsOpen { get { return THIS.IsOpen; } }
    
                /// <summary>
                /// sqlite-net's CreateTable creates a table only when it is missing, so calling
                /// this on an existing database keeps its rows.
                /// </summary>
                internal void initDB(SQLite.SQLiteConnection dbc)
                {
                    dbc.CreateTable<dbLinkPreset>();
                    dbc.CreateTable<dbLinkOrder>();
                    dbc.CreateTable<dbLinkPresetLog>();
                }
    
                /// <summary>
                /// Calls CloseProject, which resets execute_request_id to 0 so that no group is
                /// treated as executing when the project opens.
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
                /// Builds the next queued operation by picking the smallest request_id other than
                /// execute_request_id and gathering every entry with that request_id. Returns null
                /// when the cache is closed or nothing else is queued. It neither removes entries
                /// nor changes execute_request_id.
                /// </summary>
                public LinkPresetOperation getLogFirst()
                {
                    LinkPresetOperation res = null;
                    if (IsOpen)
                    {
                        THIS.try_transaction_rollback((SQLite.SQLiteConnection dbc) =>
                        {
                            // Existence is checked first because MIN over no rows yields NULL
                            // rather than a number.
                            long flg_exist = dbc.ExecuteScalar<long>("SELECT EXISTS(SELECT 1 FROM LinkPresetLog WHERE request_id != ? LIMIT 1)", execute_request_id);

                            if (flg_exist == 1)
                            {
                                int request_id = dbc.ExecuteScalar<int>("SELECT MIN(request_id) FROM LinkPresetLog WHERE request_id != ?", execute_request_id);
                                res = new LinkPresetOperation();
                                res.db_request_id = request_id;
                                foreach (dbLinkPresetLog row in dbc.Table<dbLinkPresetLog>().Where(row => row.request_id == request_id))
                                {
                                    // code is reassigned for each row, so the last row's op wins.
                                    // In this file, every group comes from a single call and its
                                    // entries share one op.
                                    res.code = (LinkPresetOperation.Code)row.op;
                                    if (res.code == LinkPresetOperation.Code.Reorder)
                                    {
                                        // A Reorder entry carries order bytes, and an entry
                                        // without them gives an empty in_orders list.
                                        if (row.order != null)
                                        {
                                            LinkPresetOrder order = LinkPresetOrder.Deserialize(row.order);
                                            res.in_orders = order.Items;
                                        }
                                        else
                                        {
                                            res.in_orders = new List<LinkPresetOrder.Item>();
                                        }
                                    }
                                    else
                                    {
                                        // A Delete entry stores no preset bytes, so a LinkPreset
                                        // holding only the guid is built and update_GUID is called
                                        // on it.
                                        if (res.in_presets == null)
                                            res.in_presets = new List<LinkPreset>();
                                        if (row.preset != null)
                                        {
                                            res.in_presets.Add(LinkPreset.Deserialize(row.preset));
                                        }
                                        else
                                        {
                                            LinkPreset fa = new LinkPreset
                                            {
                                                guid = row.guid
                                            };
                                            fa.update_GUID();
                                            res.in_presets.Add(fa);
                                        }
                                    }
                                }
                            }
                            return ResultInfo.Ok;
                        });
                    }
                    return res;
                }
                /// <summary>
                /// Drops every queued entry for set.guid outside the executing group and returns
                /// true if one of them was an Add. For example, an Add still queued followed by
                /// Delete leaves no entries for that guid and no Delete entry. An Add that sits in
                /// the executing group is neither counted nor removed.
                /// </summary>
                private bool clearLogDeleted(SQLite.SQLiteConnection dbc, LinkPreset set)
                {
                    bool flg_exist = false;

                    // The check runs before the delete below, which would otherwise remove the Add
                    // entry it looks for.
                    flg_exist = dbc.ExecuteScalar<long>(
                        "SELECT EXISTS(SELECT 1 FROM LinkPresetLog WHERE guid == ? AND request_id != ? AND op == ? LIMIT 1)",
                        set.guid, execute_request_id, (int)LinkPresetOperation.Code.Add) == 1;

                    dbc.ExecuteScalar<long>(
                        "DELETE FROM LinkPresetLog WHERE guid == ? AND request_id != ?",
                        set.guid, execute_request_id);

                    return flg_exist;
                }

                /// <summary>
                /// Removes queued entries of one op for set.guid outside the executing group, so
                /// after Change writes its new entry only the latest Edit stays queued for that
                /// guid.
                /// </summary>
                private void clearLogChanged(SQLite.SQLiteConnection dbc, LinkPreset set, LinkPresetOperation.Code code)
                {
                    dbc.ExecuteScalar<long>(
                        "DELETE FROM LinkPresetLog WHERE guid == ? AND request_id != ? AND op == ?", 
                        set.guid, execute_request_id, (int)code);
                }

                /// <summary>
                /// Removes every queued Reorder entry outside the executing group, whatever its
                /// guid, since an order entry covers the whole list.
                /// </summary>
                private void clearLogReorder(SQLite.SQLiteConnection dbc)
                {
                    dbc.ExecuteScalar<long>(
                        "DELETE FROM LinkPresetLog WHERE request_id != ? AND op == ?",
                        execute_request_id, (int)LinkPresetOperation.Code.Reorder);
                }

                /// <summary>
                /// Reports whether an entry with this guid and op is queued. By default the
                /// executing group is ignored, and passing exlude_execute as false includes it.
                /// </summary>
                public bool existLog(string guid, LinkPresetOperation.Code code, bool exlude_execute = true)
                {
                    bool exist = false;

                    THIS.try_transaction_rollback((SQLite.SQLiteConnection dbc) =>
                    {
                        if (exlude_execute)
                        {
                            exist = dbc.ExecuteScalar<long>("SELECT EXISTS(SELECT 1 FROM LinkPresetLog WHERE guid == ? AND request_id != ? AND op == ? LIMIT 1)", guid, execute_request_id, (int)code) == 1;
                        }
                        else
                        {
                            exist = dbc.ExecuteScalar<long>("SELECT EXISTS(SELECT 1 FROM LinkPresetLog WHERE guid == ? AND op == ? LIMIT 1)", guid, (int)code) == 1;
                        }
                        return ResultInfo.Ok;
                    });

                    return exist;
                }

                /// <summary>
                /// Reports whether a Reorder entry is queued outside the executing group.
                /// </summary>
                public bool existLogReorder()
                {
                    bool exist = false;

                    THIS.try_transaction_rollback((SQLite.SQLiteConnection dbc) =>
                        {
                            exist = dbc.ExecuteScalar<long>("SELECT EXISTS(SELECT 1 FROM LinkPresetLog WHERE request_id != ? AND op == ? LIMIT 1)", execute_request_id, (int)LinkPresetOperation.Code.Reorder) == 1;
                            return ResultInfo.Ok;
                        });

                    return exist;
                }

                /// <summary>
                /// Inserts a row for each preset without checking for an existing row with the same
                /// guid. When UseLog is set, it queues Add entries in batches of PAGE_SIZE. For
                /// example, 450 presets give groups of 200, 200 and 50, and each group's request_id
                /// is the id of its first entry.
                /// </summary>
                public ResultInfo Add(List<LinkPreset> view_fas)
                {
                    if (!IsOpen) return new ResultInfo(Result.UnexpectedError, "CacheLinkPresets is closed");

                    ResultInfo res = THIS.try_transaction_commit((SQLite.SQLiteConnection dbc) =>
                        {
                            long db_request_id = 0;
                            int db_count = 0;
                            foreach (LinkPreset view_fa in view_fas)
                            {
                                dbLinkPreset row = new dbLinkPreset
                                {
                                    guid = view_fa.guid,
                                    preset = LinkPreset.SerializeToBytes(view_fa)
                                };
                                dbc.Insert(row);
    
                                if (THIS.UseLog)
                                {
                                    dbLinkPresetLog dbo = new dbLinkPresetLog
                                    {
                                        guid = row.guid,
                                        preset = row.preset,
                                        op = (int)LinkPresetOperation.Code.Add,
                                        request_id = db_request_id
                                    };
                                    dbc.Insert(dbo);
                                    // Only a batch's first entry is inserted with request_id 0.
                                    // Its id then becomes the batch key and is written back, and
                                    // the next entries are inserted with that key directly.
                                    if (db_request_id == 0)
                                    {
                                        db_request_id = dbo.id;
                                        dbo.request_id = db_request_id;
                                        dbc.Update(dbo);
                                    }
                                    db_count++;
                                    if (db_count >= PAGE_SIZE)
                                    {
                                        db_count = 0;
                                        db_request_id = 0;
                                    }
                                }
                            }
                            return ResultInfo.Ok;
                        });
                    return res;
                }
    
                /// <summary>
                /// Inserts a cache row for out_fa without adding a log entry, and does nothing when
                /// the cache is closed.
                /// </summary>
                public void EndAdd(LinkPreset out_fa)
                {
                    if (!IsOpen) return;

                    THIS.try_transaction_commit((SQLite.SQLiteConnection dbc) =>
                    {
                        dbLinkPreset row = new dbLinkPreset
                        {
                            guid = out_fa.guid,
                            preset = LinkPreset.SerializeToBytes(out_fa)
                        };
                        dbc.Insert(row);

                        return ResultInfo.Ok;
                    });
                }
    
                /// <summary>
                /// Overwrites each cached row whose guid matches and returns the presets that had a
                /// row, skipping unmatched guids. When UseLog is set and the serialized bytes
                /// changed, it queues an Edit entry after clearing older queued Edits for that
                /// guid. Unlike share changes in FavoriteAttribs, no separate Visibility entry is
                /// written here.
                /// </summary>
                public List<LinkPreset> Change(List<LinkPreset> view_fas)
                {
                    List<LinkPreset> changedList = new List<LinkPreset>(view_fas.Count);
                    if (!IsOpen) return changedList;

                    ResultInfo res = THIS.try_transaction_commit((SQLite.SQLiteConnection dbc) =>
                        {
                            foreach (LinkPreset view_fa in view_fas)
                            {
                                dbLinkPreset row = dbc.Table<dbLinkPreset>().Where(row => row.guid == view_fa.guid).FirstOrDefault();
                                dbLinkPreset new_row = null;
                                if (row != null)
                                {
                                    // Saved before the overwrite because new_row is the same
                                    // object as row, so row.preset changes on the next lines.
                                    byte[] old_preset = row.preset;

                                    new_row = row;
                                    new_row.preset = LinkPreset.SerializeToBytes(view_fa);
                                    dbc.Update(new_row);
                                    if (THIS.UseLog)
                                    {
                                        LinkPreset old_fa = LinkPreset.Deserialize(old_preset);
    
                                        if (!Utils.IsEquals(new_row.preset, old_preset))
                                        {
                                            // 失敗しても続ける
                                            clearLogChanged(dbc, view_fa, LinkPresetOperation.Code.Edit);
    
                                            // Each Edit entry carries the full new serialized
                                            // preset and forms its own group, with request_id set
                                            // to its id after Insert.
                                            dbLinkPresetLog dbo = new dbLinkPresetLog
                                            {
                                                guid = new_row.guid,
                                                preset = new_row.preset,
                                                op = (int)LinkPresetOperation.Code.Edit,
                                                request_id = 0
                                            };
                                            dbc.Insert(dbo);
                                            dbo.request_id = dbo.id;
                                            dbc.Update(dbo);
                                        }
                                    }
                                    changedList.Add(view_fa);
                                }
                            }
                            return changedList.Count > 0 ? ResultInfo.Ok : new ResultInfo(Result.NoChanges, null);
                        });

                    return changedList;
                }
    
                /// <summary>
                /// Stores new_fa over the cached row that matches view_fa.guid and copies it into
                /// view_fa through set. Returns null when no row exists or when the serialized
                /// bytes are unchanged, and writes no log entry.
                /// </summary>
                public LinkPreset Merge(LinkPreset new_fa, LinkPreset view_fa)
                {
                    THIS.try_transaction_commit((SQLite.SQLiteConnection dbc) =>
                        {
                            dbLinkPreset row = dbc.Table<dbLinkPreset>().Where(row => row.guid == view_fa.guid).FirstOrDefault();
                            if (row != null)
                            {
                                byte[] new_bin = LinkPreset.SerializeToBytes(new_fa);
                                bool ef = Utils.IsEquals(new_bin, row.preset);
                                if (ef)
                                {
                                    // view_fa is captured by the lambda, so this null is what the
                                    // method returns.
                                    view_fa = null;
                                }
                                else
                                {
                                    view_fa.set(new_fa);
                                    row.preset = new_bin;
                                    dbc.Update(row);
                                }
                            }
                            else
                            {
                                view_fa = null;
                            }
                            return view_fa != null ? ResultInfo.Ok : new ResultInfo(Result.NoChanges, null);
                        });
                    return view_fa;
                }
    
                /// <summary>
                /// Removes each cached row whose guid matches. Unless clearLogDeleted found a
                /// queued Add, it queues Delete entries carrying only the guid, batched by
                /// PAGE_SIZE in the same way as Add.
                /// </summary>
                public ResultInfo Delete(List<LinkPreset> view_fas)
                {
                    if (!IsOpen) return new ResultInfo(Result.UnexpectedError, "CacheLinkPresets is closed");

                    return THIS.try_transaction_commit((SQLite.SQLiteConnection dbc) =>
                        {
                            long db_request_id = 0;
                            int db_count = 0;
                            foreach (LinkPreset view_fa in view_fas)
                            {
                                dbLinkPreset row = dbc.Table<dbLinkPreset>().Where(row => row.guid == view_fa.guid).FirstOrDefault();
                                if (row != null)
                                {
                                    // The row is removed first, and clearLogDeleted then decides
                                    // whether a Delete entry is still needed.
                                    dbc.Delete<dbLinkPreset>(row.id);
    
                                    // clearLogDeleted is evaluated before UseLog, so queued
                                    // entries for the guid are pruned even when logging is off.
                                    if (!clearLogDeleted(dbc, view_fa) && THIS.UseLog)
                                    {
                                        dbLinkPresetLog dbo = new dbLinkPresetLog
                                        {
                                            guid = row.guid,
                                            op = (int)LinkPresetOperation.Code.Delete,
                                            request_id = db_request_id
                                        };
                                        dbc.Insert(dbo);
                                        if (db_request_id == 0)
                                        {
                                            db_request_id = dbo.id;
                                            dbo.request_id = db_request_id;
                                            dbc.Update(dbo);
                                        }
                                        db_count++;
                                        if (db_count >= PAGE_SIZE)
                                        {
                                            db_count = 0;
                                            db_request_id = 0;
                                        }
                                    }
                                }
                            }
                            return ResultInfo.Ok;
                        });
                }
                /// <summary>
                /// Calls clearLogDeleted for set and then deletes every cache row with its guid by
                /// SQL, without adding a Delete entry.
                /// </summary>
                public void EndDelete(LinkPreset set)
                {
                    THIS.try_transaction_commit((SQLite.SQLiteConnection dbc) =>
                        {
                            // logを削除してからデータベースから削除
                            clearLogDeleted(dbc, set);
                            long ret = dbc.ExecuteScalar<long>("DELETE FROM LinkPreset WHERE guid == ?", set.guid);
    
                            return ResultInfo.Ok;
                        });
                }
            }
        }
    }
}
