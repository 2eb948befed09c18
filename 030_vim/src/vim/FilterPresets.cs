/*
 * Keeps filter presets in three tables: presets as serialized blobs keyed by guid, a single order
 * row with id 1, and a log of pending operations grouped by request_id. Reads go through
 * try_transaction_rollback and give null or empty results when the cache is closed. Writes go
 * through try_transaction_commit with checkOnlyMem false, so they run in OnlyMem mode too.
 * ConvertLocalToCloud rebuilds the log as one Add group per preset plus a Reorder group.
 * getLogFirst reads back the group with the smallest request_id other than execute_request_id.
 */
using amazon.lib;
using SQLite;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace vim {
    public partial class MarkerAPI {
        public partial class Cache {
            /// <summary>
            /// One row per preset; guid is indexed for lookups, and the preset itself is stored in
            /// its serialized form.
            /// </summary>
            [Table("FilterPreset")]
            public class dbFilterPreset {
                [PrimaryKey, AutoIncrement]
                public long id { get; set; }
                [Indexed]
                public string guid { get; set; }
                public byte[] preset { get; set; }

                /// <summary>
                /// Copies guid and preset but not id, so the row keeps its own key.
                /// </summary>
                public void Set(dbFilterPreset other) {
                    guid = other.guid;
                    preset = other.preset;
                }
                public void Set(MarkerFilterPreset other) {
                    guid = other.guid;
                    preset = MarkerFilterPreset.SerializeToBytes(other);
                }
            }
            /// <summary>
            /// Only the row with id 1 is read, by GetOrder and ConvertLocalToCloud; it holds the
            /// serialized presets order.
            /// </summary>
            [Table("FilterPresetOrder")]
            public class dbFilterPresetOrder {
                [PrimaryKey]
                public long id { get; set; }
                public byte[] order { get; set; }
            }
            /// <summary>
            /// Inherits id, guid and preset as columns. Rows sharing a request_id form one
            /// operation, op holds a MarkerFilterPresetOperation.Code, and order is used by Reorder
            /// rows. getLogFirst treats a null preset as a removal known only by guid.
            /// </summary>
            [Table("FilterPresetLog")]
            public class dbFilterPresetLog : dbFilterPreset {
                [Indexed]
                public long request_id { get; set; }
                public int op { get; set; }
                public byte[] order { get; set; }
            }

            public partial class FilterPresets {
                public const int PAGE_SIZE = 200;
                /// <summary>
                /// The owning Cache; every method here goes through its IsOpen flag and transaction
                /// wrappers.
                /// </summary>
                Cache THIS;
                /// <summary>
                /// The log queries skip rows with this request_id; OpenProject and CloseProject
                /// reset it to 0.
                /// </summary>
                public long execute_request_id = 0;

                public MarkerFilterPreset Get(Guid GUID) {
                    MarkerFilterPreset res = null;
                    if (IsOpen) {
                        THIS.try_transaction_rollback(dbc => {
                            var guid = GUID.ToString();
                            // Returns the first row whose guid string matches; if there is none,
                            // the result stays null.
                            var set = dbc.Table<dbFilterPreset>().Where(row => row.guid == guid).FirstOrDefault();
                            if (set != null)
                                res = MarkerFilterPreset.Deserialize(set.preset);
                            return ResultInfo.Ok;
                        });
                    }
                    return res;
                }
                public List<MarkerFilterPreset> GetAll() {
                    List<MarkerFilterPreset> lst = new List<MarkerFilterPreset>();
                    if (IsOpen) {
                        THIS.try_transaction_rollback(dbc => {
                            // Deferred reads rows lazily while the connection lock is held,
                            // deserializing each preset in table order.
                            foreach (var set in dbc.Table<dbFilterPreset>().Deferred()) {
                                lst.Add(MarkerFilterPreset.Deserialize(set.preset));
                            }
                            return ResultInfo.Ok;
                        });
                    }
                    return lst;
                }
                public MarkerFilterPresetsOrder GetOrder() {
                    MarkerFilterPresetsOrder order = null;
                    if (IsOpen) {
                        THIS.try_transaction_rollback(dbc => {
                            var prder = dbc.Find<dbFilterPresetOrder>(1);
                            if (prder != null)
                                order = MarkerFilterPresetsOrder.Deserialize(prder.order);
                            return ResultInfo.Ok;
                        });
                    }

                    // A missing order row, or a closed cache, gives an empty order instead of
                    // null.
                    if(order == null) {
                        order = new MarkerFilterPresetsOrder {
                            Items = new List<MarkerFilterPresetsOrder.Item>()
                        };
                    }

                    return order;
                }

                /// <summary>
                /// Turns every preset shared with Everyone into a Personal one by rewriting its
                /// serialized blob, then clears the whole operation log. The result of the
                /// transaction is not returned.
                /// </summary>
                public void ConvertCloudToLocal() {
                    THIS.try_transaction_commit(dbc => {
                        foreach (var set in dbc.Table<dbFilterPreset>().Deferred()) {
                            var pr = MarkerFilterPreset.Deserialize(set.preset);
                            if (pr.Share == MarkerFilterPreset.ShareEnum.Everyone) {
                                pr.Share = MarkerFilterPreset.ShareEnum.Personal;
                                set.preset = MarkerFilterPreset.SerializeToBytes(pr);
                                dbc.Update(set);
                            }
                        }
                        dbc.ExecuteScalar<long>("DELETE FROM FilterPresetLog");
                        return ResultInfo.Ok;
                    }, false, true);
                }

                public ResultInfo ConvertLocalToCloud() {
                    return THIS.try_transaction_commit(dbc => {

                        // The log is cleared first, so each run rebuilds it from the current
                        // presets alone.
                        dbc.ExecuteScalar<long>("DELETE FROM FilterPresetLog");
                        foreach (var set in dbc.Table<dbFilterPreset>().Deferred()) {
                            //create operation preset
                            var filterPresets = new dbFilterPresetLog();
                            filterPresets.guid = set.guid;
                            filterPresets.preset = set.preset;
                            filterPresets.op = (int)MarkerFilterPresetOperation.Code.Add; // Add
                            filterPresets.request_id = 0; // by default
                            // Insert assigns the autoincrement id, and request_id is then set to
                            // that id so each preset becomes its own group; for example, rows
                            // given ids 7 and 8 get request_ids 7 and 8.
                            dbc.Insert(filterPresets);

                            filterPresets.request_id = filterPresets.id;
                            dbc.Update(filterPresets);
                        }

                        // set order op
                        var prder = dbc.Find<dbFilterPresetOrder>(1);
                        // Without an order row no Reorder operation is added; otherwise it takes
                        // the next id and so forms the last group.
                        if(prder != null) {
                            var operation = new dbFilterPresetLog();
                            operation.order = prder.order;
                            operation.op = (int)MarkerFilterPresetOperation.Code.Reorder; // Reorder
                            operation.request_id = 0; // by default
                            dbc.Insert(operation);

                            operation.request_id = operation.id;
                            dbc.Update(operation);
                        }

                        return ResultInfo.Ok;
                    }, false, true);
                }

                /// <summary>
                /// Empties all three filter-preset tables in one transaction, so either all are
                /// cleared or none are.
                /// </summary>
                public void Reset() {
                    THIS.try_transaction_commit(dbc => {
                        dbc.ExecuteScalar<long>("DELETE FROM FilterPreset");
                        dbc.ExecuteScalar<long>("DELETE FROM FilterPresetOrder");
                        dbc.ExecuteScalar<long>("DELETE FROM FilterPresetLog");
                        return ResultInfo.Ok;
                    },false, true);
                }

                /// <summary>
                /// Identity string written by Save and required by Load.
                /// </summary>
                public const string FileIdend = "EvvirelFilterPresets";
                public const int FileVersionMajor = 1;
                public const int FileVersionMinor = 0;
                /// <summary>
                /// Stamps the identity and version onto the object it is given, then serializes
                /// that object.
                /// </summary>
                protected internal static void Save(Stream stream, MarkerFilterPresetsFile filterPresetsFile) {
                    filterPresetsFile.Ident = FileIdend;
                    filterPresetsFile.VersionMajor = FileVersionMajor;
                    filterPresetsFile.VersionMinor = FileVersionMinor;
                    MarkerFilterPresetsFile.Serialize(stream, filterPresetsFile);
                }
                protected internal static MarkerFilterPresetsFile Load(Stream stream) {
                    var filterPresetsFile = MarkerFilterPresetsFile.Deserialize(stream);
                    if (filterPresetsFile.Ident != FileIdend)
                        throw new Exception(string.Format("Unknown File Ident: {0}", filterPresetsFile.Ident));
                    // The major version must equal 1 and the minor must not exceed 0; for example,
                    // 1.0 loads, while 1.1 or 2.0 throws.
                    if (filterPresetsFile.VersionMajor != FileVersionMajor || filterPresetsFile.VersionMinor > FileVersionMinor)
                        throw new Exception(string.Format("Unknown File Version: {0}.{1}", filterPresetsFile.VersionMajor, filterPresetsFile.VersionMinor));
                    return filterPresetsFile;
                }

                internal bool IsOpen {
                    get {
                        return THIS.IsOpen;
                    }
                }
                /// <summary>
                /// Creates the three tables; Cache.initDB calls this on a new database file.
                /// </summary>
                internal void initDB(SQLiteConnection dbc) {
                    dbc.CreateTable<dbFilterPreset>();
                    dbc.CreateTable<dbFilterPresetOrder>();
                    dbc.CreateTable<dbFilterPresetLog>();
                }

                /// <summary>
                /// Opening only resets execute_request_id, the same as closing.
                /// </summary>
                protected internal void OpenProject() {
                    CloseProject();
                }
                protected internal void CloseProject() {
                    execute_request_id = 0;
                }

                public MarkerFilterPresetOperation getLogFirst() {
                    MarkerFilterPresetOperation res = null;
                    if (IsOpen) {
                        THIS.try_transaction_rollback(dbc => {
                            // EXISTS yields 1 when at least one log row lies outside the executing
                            // request.
                            var cnt = dbc.ExecuteScalar<long>("SELECT EXISTS(SELECT 1 FROM FilterPresetLog WHERE request_id != ? LIMIT 1)", execute_request_id);
                            if (cnt == 1) {
                                // MIN picks the group with the smallest request_id, which is the
                                // one logged first by ConvertLocalToCloud.
                                int request_id = dbc.ExecuteScalar<int>("SELECT MIN(request_id) FROM FilterPresetLog WHERE request_id != ?", execute_request_id);
                                res = new MarkerFilterPresetOperation();
                                res.db_request_id = request_id;
                                foreach (var log in dbc.Table<dbFilterPresetLog>().Where(row => row.request_id == request_id).Deferred()) {
                                    // Every row of the group overwrites res.code, so the result
                                    // carries the code of the last row read.
                                    res.code = (MarkerFilterPresetOperation.Code)log.op;
                                    if(res.code == MarkerFilterPresetOperation.Code.Reorder) {
                                        if (log.order != null) {
                                            var order = MarkerFilterPresetsOrder.Deserialize(log.order);
                                            res.in_orders = order.Items;
                                        } else {
                                            res.in_orders = new List<MarkerFilterPresetsOrder.Item>();
                                        }
                                    } else {
                                        if (res.in_presets == null)
                                            res.in_presets = new List<MarkerFilterPreset>();
                                        if (log.preset != null) {
                                            res.in_presets.Add(MarkerFilterPreset.Deserialize(log.preset));
                                        } else {
                                            // A row without a preset yields a stub holding only
                                            // the guid, with update_GUID called on it.
                                            var del = new MarkerFilterPreset {
                                                guid = log.guid
                                            };
                                            del.update_GUID();
                                            res.in_presets.Add(del);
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
                /// Reports whether an Add operation for this preset's guid is pending outside the
                /// executing request, then deletes every log row for that guid outside the
                /// executing request.
                /// </summary>
                private bool clearLogDeleted(SQLiteConnection dbc, MarkerFilterPreset set) {
                    var hasDeleted = false;
                    hasDeleted = dbc.ExecuteScalar<long>("SELECT EXISTS(SELECT 1 FROM FilterPresetLog WHERE guid == ? AND request_id != ? AND op == ? LIMIT 1)", set.guid, execute_request_id, (int)MarkerFilterPresetOperation.Code.Add) == 1;
                    dbc.ExecuteScalar<long>("DELETE FROM FilterPresetLog WHERE guid == ? AND request_id != ?", set.guid, execute_request_id);
                    return hasDeleted;
                }
            }
        }
    }
}
