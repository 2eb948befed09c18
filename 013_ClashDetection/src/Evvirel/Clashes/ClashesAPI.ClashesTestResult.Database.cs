/*
 * Keeps one clash test result in an SQLite file and in memory. Create or Open attaches the shared
 * connection `sqlc`. LoadAll fills the `clashes` and `groups` dictionaries from it, and
 * makeGroupExts builds the group-to-clash index that group bookkeeping needs. Public edits pass
 * checkModify, take a lock on the connection and record removed row ids in `clashesRemoved` and
 * `groupsRemoved`. FlushChanges writes inside try_transaction_commit and reloads on failure. The
 * remaining helpers adjust the naming and metadata settings in an SClashesTestCustomization before
 * clash names and metadata contexts are derived.
 */
using amazon.lib;
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Collections;
using System.Collections.Generic;
using SQLite;
using ralveto;
using static ralveto.Project.Props5;
using project.settings;
using static SQLite.SQLiteOpenFlags;

namespace Evvirel.Clashes {
    public partial class ClashesAPI {

        public sealed partial class ClashesTestResult: IClashesTestResult {

            /// <summary>
            /// Runs `func` in a transaction under a lock on the connection, which RemoveClashes,
            /// RemoveGroups and createGroup also take. If a transaction is already open, this call
            /// neither begins, commits nor rolls back, so the outer caller decides the outcome.
            /// Otherwise only a Result.ok result commits and any other result rolls back.
            /// Exceptions are logged and rolled back, then rethrown when `isThrow` is set. If it is
            /// not set, they are mapped to a ResultInfo.
            /// </summary>
            ResultInfo try_transaction_commit(Func<SQLiteConnection, ResultInfo> func, bool isThrow = false) {
                // The field is copied once so that every step below uses the same connection even
                // if Close sets `sqlc` to null meanwhile.
                var dbc = sqlc;
                if (dbc == null) {
                    Log.Write("ClashesTest.try_transaction_commit: closed");
                    Log.Write("{0}", Environment.StackTrace);
                    if (!isThrow) return new ResultInfo(Result.error, "ClashesTest is closed");
                }
                lock (dbc) {
                    // Read before BeginTransaction so the method knows whether it owns the
                    // transaction and may end it.
                    bool isInTransaction = dbc.IsInTransaction;
                    try {
                        if (!isInTransaction) dbc.BeginTransaction();
                        var ri = func(dbc);
                        if (!isInTransaction) {
                            if (ri.res == Result.ok) dbc.Commit();
                            else dbc.Rollback();
                        }
                        return ri;
                    } catch (SQLiteException sqlite_ex) {
                        Log.Write(sqlite_ex.ToString());
                        // A failing rollback is swallowed so that the original exception is the
                        // one logged and returned.
                        if (!isInTransaction) try { dbc.Rollback(); } catch { }
                        if (isThrow) throw;
                        // Interrupt becomes WriteConflict, Full goes through
                        // ResultInfo.FromException, and every other SQLite code becomes
                        // error_sqlite carrying the code's name.
                        if (sqlite_ex.Result == SQLite.SQLite3.Result.Interrupt)
                            return new ResultInfo(Result.WriteConflict, sqlite_ex.Result.ToString(), sqlite_ex);
                        else if (sqlite_ex.Result == SQLite.SQLite3.Result.Full)
                            return ResultInfo.FromException(sqlite_ex);
                        return new ResultInfo(Result.error_sqlite, sqlite_ex.Result.ToString(), sqlite_ex);
                    } catch (IOException ex) {
                        Log.Write(ex.ToString());
                        if (!isInTransaction) try { dbc.Rollback(); } catch { }
                        if (isThrow) throw;
                        return new ResultInfo(Result.error_io, null, ex);
                    } catch (Exception ex) {
                        Log.Write(ex.ToString());
                        if (!isInTransaction) try { dbc.Rollback(); } catch { }
                        if (isThrow) throw;
                        return new ResultInfo(Result.error, ex.Message, ex);
                    }
                }
            }
            /// <summary>
            /// Same contract as try_transaction_commit for an asynchronous `func`, except that no
            /// lock is taken on the connection. Commit or rollback happens only after the awaited
            /// task completes.
            /// </summary>
            public async Task<ResultInfo> try_transaction_commit_async(Func<SQLiteConnection, Task<ResultInfo>> func, bool isThrow = false) {
                var dbc = sqlc;
                if (dbc == null) {
                    Log.Write("ClashesTest.try_transaction_commit_async: closed");
                    Log.Write("{0}", Environment.StackTrace);
                    if (!isThrow) return new ResultInfo(Result.error, "ClashesTest is closed");
                }
                // Declared outside the try so the catch blocks can read it. If reading
                // IsInTransaction throws, it stays false and the catch still attempts a rollback.
                bool isInTransaction = false;
                try {
                    isInTransaction = dbc.IsInTransaction;
                    if (!isInTransaction) dbc.BeginTransaction();
                    var ri = await func(dbc);
                    if (!isInTransaction) {
                        if (ri.res == Result.ok) dbc.Commit();
                        else dbc.Rollback();
                    }
                    return ri;
                } catch (SQLiteException sqlite_ex) {
                    Log.Write(sqlite_ex.ToString());
                    if (!isInTransaction) try { dbc.Rollback(); } catch { }
                    if (isThrow) throw;
                    if (sqlite_ex.Result == SQLite.SQLite3.Result.Interrupt)
                        return new ResultInfo(Result.WriteConflict, sqlite_ex.Result.ToString(), sqlite_ex);
                    else if (sqlite_ex.Result == SQLite.SQLite3.Result.Full)
                        return ResultInfo.FromException(sqlite_ex);
                    return new ResultInfo(Result.error_sqlite, sqlite_ex.Result.ToString(), sqlite_ex);
                } catch (IOException ex) {
                    Log.Write(ex.ToString());
                    if (!isInTransaction) try { dbc.Rollback(); } catch { }
                    if (isThrow) throw;
                    return new ResultInfo(Result.error_io, null, ex);
                } catch (Exception ex) {
                    Log.Write(ex.ToString());
                    if (!isInTransaction) try { dbc.Rollback(); } catch { }
                    if (isThrow) throw;
                    return new ResultInfo(Result.error, ex.Message, ex);
                }
            }



            /// <summary>
            /// Accepts the file only when the ParamAsInt row with id 1 holds 1, the marker that
            /// initDB writes; any other value is logged and rejected.
            /// </summary>
            private bool validateDB(SQLiteConnection dbc) {
                int fmt = dbc.Find<ParamAsInt>(1).value;
                if (fmt != 1) {
                    Log.Write(string.Format("ClashesTest.validateDB: unknown format: {0}", fmt));
                    return false;
                }
                return true;
            }
            /// <summary>
            /// Builds a fresh schema. Slot rows with ids 1 through 31 are inserted first so that
            /// later updates by id, such as the format marker with id 1 here, find an existing row
            /// to change.
            /// </summary>
            private void initDB(SQLiteConnection dbc) {
                dbc.CreateTable<ParamAsBlob>();
                var pb = new ParamAsBlob();
                for (int i = 1; i < 32; i++) {
                    pb.id = i;
                    dbc.Insert(pb);
                }
                dbc.Update(new ParamAsInt { id = 1, value = 1 });
                dbc.CreateTable<dbClash>();
                dbc.CreateTable<dbGroup>();
            }

            /// <summary>
            /// The existing file is deleted so creation always starts from an empty database; if
            /// there is none, its directory is created instead. Create passes the `sqlc` field as
            /// the out argument, so the assignment below already sets the field that
            /// try_transaction_commit reads. `isThrow` is true so that any schema failure reaches
            /// the catch, which disposes the connection and returns error_io.
            /// </summary>
            private ResultInfo CreateDB(string dbPath, out SQLiteConnection sqlc) {
                sqlc = null;
                try {
                    if (File.Exists(dbPath)) {
                        File.Delete(dbPath);
                    } else {
                        ralveto.Utils.EnsureDirectory(dbPath);
                    }
                    sqlc = new SQLiteConnection(dbPath, ReadWrite | SQLiteOpenFlags.Create | FullMutex, true);
                    // Lets a locked database be retried for up to 10 seconds before SQLite reports
                    // busy.
                    sqlc.BusyTimeout = TimeSpan.FromSeconds(10);

                    try_transaction_commit(dbc => {
                        initDB(dbc);
                        return ResultInfo.Ok;
                    }, true);
                } catch (Exception ex) {
                    if (sqlc != null) {
                        try { sqlc.Dispose(); } catch (Exception ex_) { Log.Write(ex_.ToString()); }
                        sqlc = null;
                    }
                    Log.Write(ex.ToString());
                    return new ResultInfo(Result.error_io, ex.Message, ex);
                }
                // A new database holds no clashes or groups, so numbering restarts; the first
                // createGroup call then assigns 1.
                lastClashNumber = 0;
                return ResultInfo.Ok;
            }
            /// <summary>
            /// Read-only mode drops the Create flag, so a missing file fails instead of being
            /// created. A file that opens but fails validateDB is disposed and reported as a plain
            /// error, not error_io.
            /// </summary>
            private ResultInfo OpenDB(string dbPath, bool isRO, out SQLiteConnection sqlc) {
                sqlc = null;
                try {
                    var flags = SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create | FullMutex;
                    if (isRO) flags = SQLiteOpenFlags.ReadOnly | FullMutex;
                    sqlc = new SQLiteConnection(dbPath, flags, true);
                    if (!validateDB(sqlc)) {
                        try { sqlc.Dispose(); } catch (Exception ex_) { Log.Write(ex_.ToString()); }
                        sqlc = null;
                        return new ResultInfo(Result.error, "db is invalid");
                    }
                    sqlc.BusyTimeout = TimeSpan.FromSeconds(10);
                } catch (Exception ex) {
                    if (sqlc != null) {
                        try { sqlc.Dispose(); } catch (Exception ex_) { Log.Write(ex_.ToString()); }
                        sqlc = null;
                    }
                    Log.Write(ex.ToString());
                    return new ResultInfo(Result.error_io, ex.Message, ex);
                }
                return ResultInfo.Ok;
            }
            /// <summary>
            /// Disposal errors are only logged, and the field is cleared regardless, so IsOpen
            /// turns false.
            /// </summary>
            private void CloseDB() {
                if (sqlc != null) {
                    try { sqlc.Dispose(); } catch (Exception ex_) { Log.Write(ex_.ToString()); }
                    sqlc = null;
                }
            }

            public bool IsOpen => sqlc != null;

            /// <summary>
            /// Returns null when the GUID is not a key, since TryGetValue stores the default of
            /// this reference type on a miss.
            /// </summary>
            Clash getClash(Guid guid) {
                Clash ret = null;
                clashes.TryGetValue(guid, out ret);
                return ret;
            }
            Group getGroup(Guid guid) {
                Group ret = null;
                groups.TryGetValue(guid, out ret);
                return ret;
            }
            /// <summary>
            /// The fresh GroupExt is returned only when groupExts is null. On a lookup miss,
            /// TryGetValue overwrites it with the type's default value.
            /// </summary>
            GroupExt getGroupExt(Guid guid) {
                GroupExt ret = new GroupExt();
                if (groupExts != null) {
                    groupExts.TryGetValue(guid, out ret);
                }
                return ret;
            }

            /// <summary>
            /// Rebuilds the index from scratch: first one GroupExt per group, then each clash with
            /// a non-empty GroupGUID is added to its group's `clashes`. A clash whose group is not
            /// present is logged and left out of every group's list.
            /// </summary>
            void makeGroupExts() {
                groupExts = new Dictionary<Guid, GroupExt>();
                foreach (var kv in groups) {
                    var _group = kv.Value;
                    groupExts.Add(_group.GUID, new GroupExt(_group));
                }
                foreach (var kv in clashes) {
                    var _clash = kv.Value;
                    if (_clash.GroupGUID != Guid.Empty) {
                        GroupExt _group;
                        if (groupExts.TryGetValue(_clash.GroupGUID, out _group)) {
                            _group = groupExts[_clash.GroupGUID];
                            _group.clashes.Add(_clash.GUID, _clash);
                        } else {
                            Log.Write(string.Format("ERROR: clash group is missing: {0} {1}", _clash.Name, _clash.Number));
                        }
                    }
                }
            }

            /// <summary>
            /// Lazily yields the live dictionary values, so adding or removing clashes while a
            /// caller enumerates makes the dictionary enumerator throw.
            /// </summary>
            public IEnumerable<IClash> Clashes {
                get {
                    foreach (var kv in clashes) {
                        yield return kv.Value;
                    }
                }
            }

            public IEnumerable<IClashGroup> Groups {
                get {
                    foreach (var kv in groups) {
                        yield return kv.Value;
                    }
                }
            }

            /// <summary>
            /// Removes clashes from memory only; the removed rows are tracked in `clashesRemoved`
            /// for a later flush. The lock serializes the removal with other work that locks the
            /// same connection.
            /// </summary>
            public ResultInfo RemoveClashes(List<IClash> list) {
                var ri = checkModify();
                if (!ri.IsOk) return ri;
                lock (sqlc) {
                    foreach (var iclash in list) {
                        var clash = iclash as Clash;
                        removeClash(clash);
                    }
                }
                return ResultInfo.Ok;
            }
            void removeClashes(List<Clash> list) {
                foreach (var clash in list) {
                    removeClash(clash);
                }
            }
            /// <summary>
            /// A clash that is not in the dictionary is ignored, so repeated entries in a list are
            /// harmless. A db_id of 0 is not added to `clashesRemoved`.
            /// </summary>
            void removeClash(Clash clash) {
                if (clashes.ContainsKey(clash.internal_body.GUID)) {
                    clashes.Remove(clash.internal_body.GUID);
                    if (clash.internal_body.db_id != 0) {
                        clashesRemoved.Add(clash.internal_body.db_id);
                    }
                    // Group bookkeeping is skipped when groupExts has not been built, for example
                    // right after LoadAll, or does not hold the clash's group.
                    if (clash.GroupGUID != Guid.Empty && groupExts != null && groupExts.ContainsKey(clash.GroupGUID)) {
                        GroupExt grp = getGroupExt(clash.GroupGUID);
                        grp.clashes.Remove(clash.GUID);
                        // Flags the owning group as changed, since its member set has shrunk.
                        grp.group.internal_body.changed = true;
                    }
                }
            }

            public ResultInfo RemoveGroups(List<IClashGroup> list) {
                var ri = checkModify();
                if (!ri.IsOk) return ri;
                lock (sqlc) {
                    foreach (var igroup in list) {
                        var group = igroup as Group;
                        removeGroup(group);
                    }
                }
                return ResultInfo.Ok;
            }
            void removeGroups(List<Group> list, bool resetClashesApproved = false) {
                foreach (var group in list) {
                    removeGroup(group, resetClashesApproved);
                }
            }
            /// <summary>
            /// The group's db_id is added to `groupsRemoved` whenever the group was present. When
            /// groupExts exists, member clashes are detached by clearing their GroupGUID, and with
            /// `resetClashesApproved` their approval fields are also reset. Without groupExts, the
            /// clashes keep the removed group's GUID.
            /// </summary>
            void removeGroup(Group group, bool resetClashesApproved = false) {
                if (groups.ContainsKey(group.internal_body.GUID)) {
                    groups.Remove(group.internal_body.GUID);
                    groupsRemoved.Add(group.internal_body.db_id);

                    if (groupExts != null) {
                        GroupExt grp = getGroupExt(group.GUID);
                        if (grp.clashes != null) foreach (var kv in grp.clashes) {
                            kv.Value.GroupGUID = Guid.Empty;
                        }
                        if (resetClashesApproved && grp.clashes != null) {
                            foreach (var kv in grp.clashes) {
                                kv.Value.IsApproved = false;
                                kv.Value.ApprovedByEmail = null;
                                kv.Value.ApprovedAt = DateTime.MinValue;
                            }
                        }
                        groupExts.Remove(group.GUID);
                    }
                }
            }
            /// <summary>
            /// Single-group form of RemoveGroups, with the same checkModify gate and lock.
            /// </summary>
            public ResultInfo RemoveGroup(IClashGroup igroup) {
                var ri = checkModify();
                if (!ri.IsOk) return ri;
                lock (sqlc) {
                    var group = igroup as Group;
                    removeGroup(group);
                }
                return ResultInfo.Ok;
            }

            /// <summary>
            /// Group numbers come from the same counter as clashes. For example, if lastClashNumber
            /// is 41, the group gets 42 and the counter becomes 42. The lock guards both the
            /// counter and the dictionary. The new group is not added to groupExts.
            /// </summary>
            Group createGroup(string name = "Unknown", bool fillNumber = true) {
                var group = new Group(new SGroup {
                    GUID = Guid.NewGuid(),
                    Name = name,
                });
                lock (sqlc) {
                    if (fillNumber) {
                        group.internal_body.Number = ++lastClashNumber;
                    }
                    groups.Add(group.GUID, group);
                }
                return group;
            }
            /// <summary>
            /// On a failed checkModify, `igroup` is set to null and the failing result is returned.
            /// </summary>
            public ResultInfo CreateGroup(out IClashGroup igroup) {
                var ri = checkModify();
                if (!ri.IsOk) {
                    igroup = null;
                    return ri;
                }
                igroup = createGroup();
                return ResultInfo.Ok;
            }

            /// <summary>
            /// If writing fails, the transaction has been rolled back, so LoadAll reloads memory
            /// from the database to match what is stored.
            /// </summary>
            public ResultInfo FlushChanges() {
                var ri = checkModify();
                if (!ri.IsOk) return ri;
                ri = flushChanges();
                if (!ri.IsOk) {
                    LoadAll();
                }
                return ri;
            }
            /// <summary>
            /// Runs inside one transaction. After the pending changes are written, if the
            /// revision's ResultState still equals `startResultState`, it receives a new
            /// ResultState_GUID, saved through the cache's own transaction. A failure there returns
            /// a non-ok result, which rolls back this outer transaction too.
            /// </summary>
            ResultInfo flushChanges() {
                return try_transaction_commit(dbc => {
                    flushChanges(dbc);
                    var rev = Instance.currentRevision;
                    if (startResultState == rev.ResultState) {
                        rev.internal_body.ResultState_GUID = Guid.NewGuid();
                        var ri = Instance.cache.try_transaction_commit(cdbc => {
                            Instance.cache.Update(ref rev.internal_body);
                            return ResultInfo.Ok;
                        });
                        if (!ri.IsOk) return ri;    
                    }
                    return ResultInfo.Ok;
                });
            }
            /// <summary>
            /// Modification needs an open connection, this object being the instance's current
            /// result, and write access. Otherwise a bare error without a message is returned.
            /// </summary>
            ResultInfo checkModify() {
                if (sqlc == null || Instance.currentResult != this || IsRO) {
                    return new ResultInfo(Result.error);
                }
                return ResultInfo.Ok;
            }

            /// <summary>
            /// Close runs first, so any previous connection is disposed and the in-memory
            /// collections are emptied before the new file is made.
            /// </summary>
            public ResultInfo Create(Project prj) {
                Close();
                return CreateDB(s.FileLocation.FullLocalPath(prj), out sqlc);
            }
            public ResultInfo Open(Project prj, bool isRO = false) {
                Close();
                return OpenDB(s.FileLocation.FullLocalPath(prj), isRO, out sqlc);
            }
            /// <summary>
            /// An empty path counts as no database.
            /// </summary>
            public bool ExistDB(Project prj) {
                string fileName = s.FileLocation.FullLocalPath(prj);
                if (!string.IsNullOrEmpty(fileName) && File.Exists(fileName)) {
                    return true;
                }
                return false;
            }
            /// <summary>
            /// Errors are only logged. The connection is not closed here, so it should not be open
            /// on the same file.
            /// </summary>
            public void Delete(Project prj) {
                string fileName = s.FileLocation.FullLocalPath(prj);
                try {
                    if (File.Exists(fileName)) {
                        File.Delete(fileName);
                    }
                } catch (Exception ex) {
                    Log.Write(ex.ToString());
                }
            }

            /// <summary>
            /// All in-memory state is discarded, including groupExts, which must be rebuilt with
            /// makeGroupExts before group bookkeeping in removeClash and removeGroup takes effect.
            /// Rows are read lazily through Deferred, each row id becomes the object's db_id, and
            /// lastClashNumber comes from the ParamAsLong row with id 2, or 0 if that row is
            /// absent.
            /// </summary>
            public ResultInfo LoadAll() {
                return try_transaction_rollback(dbc => {
                    clashes.Clear();
                    groups.Clear();
                    clashesRemoved.Clear();
                    groupsRemoved.Clear();
                    groupExts = null;
                    foreach (var dbc_ in dbc.Table<dbClash>().Deferred()) {
                        var sc = SClash.Deserialize(dbc_.body);
                        sc.db_id = dbc_.id;
                        clashes.Add(sc.GUID, new Clash(sc));
                    }
                    foreach (var dbg_ in dbc.Table<dbGroup>().Deferred()) {
                        var sg = SGroup.Deserialize(dbg_.body);
                        sg.db_id = dbg_.id;
                        groups.Add(sg.GUID, new Group(sg));
                    }
                    lastClashNumber = sqlc.Find<ParamAsLong>(2)?.value ?? 0;
                    return ResultInfo.Ok;
                });
            }
            /// <summary>
            /// Only the connection and the four collections are reset; groupExts and
            /// lastClashNumber keep their values.
            /// </summary>
            public void Close() {    
                CloseDB();
                clashes.Clear();
                groups.Clear();
                clashesRemoved.Clear();
                groupsRemoved.Clear();
            }
            /// <summary>
            /// Opens the file read-write, runs VACUUM directly rather than through
            /// try_transaction_commit, because SQLite refuses VACUUM inside a transaction, and
            /// always closes afterwards. So this object ends up closed even if it was open before.
            /// </summary>
            public ResultInfo Vacuum(Project prj) {
                var ri = Open(prj);
                if (!ri.IsOk) return ri;
                try {
                    sqlc.Execute("VACUUM");
                } catch (Exception ex) {
                    Log.Write(ex.ToString());
                    ri = new ResultInfo(Result.error_io, ex.Message, ex);
                }
                Close();
                return ri;
            }

            /// <summary>
            /// Builds the set of metadata numbers to collect. 0, 9, 7 and 8 are always included.
            /// The others are included when the customization asks for that kind, or CollectAll is
            /// set, and the scene has it: level 1, grid 2, room 3, zone 4, area 5, space 6. Level
            /// also needs a valid, non-empty entity id, taken from LevelModel when
            /// IsUseThisSettings is set and from the global level settings otherwise.
            /// </summary>
            MetadataContext createMetadataContext(bool isRunTest, ref SClashesTestCustomization custom) {
                var mc = new MetadataContext();
                mc.IsRunTest = isRunTest;
                mc.validMetadata = new HashSet<int>();
                mc.groupsByEntityID = new Dictionary<EntityID, List<Clash>>();
                mc.groupsByString = new Dictionary<string, List<Clash>>();
                mc.groupsByLong = new Dictionary<long, List<Clash>>();
                mc.groupNoProp = new List<Clash>();
                mc.validMetadata.Add(0);
                mc.validMetadata.Add(9);
                mc.validMetadata.Add(7);
                mc.validMetadata.Add(8);

                if (custom.ClashMetadata.IsLevel || custom.ClashMetadata.CollectAll) {
                    if (custom.LevelModel.IsUseThisSettings) {
                        var linkIdNamed = entityIdBySceneBindUniqueId(custom.LevelModel.linkIdNamed);
                        if (linkIdNamed.Value.EntityId.IsValid && !linkIdNamed.Value.EntityId.IsEmpty) {
                            mc.LinkIdLevels = linkIdNamed.Value.EntityId;
                            mc.IsUseLevelAboveClash = custom.LevelModel.IsUseLevelAboveClash;
                            mc.validMetadata.Add(1);
                        }
                    } else {
                        var linkIdNamed = VisualTabModelImpl.Instance.Level.LinkIdNamed;
                        if (linkIdNamed.EntityId.IsValid && !linkIdNamed.EntityId.IsEmpty) {
                            mc.LinkIdLevels = linkIdNamed.EntityId;
                            mc.IsUseLevelAboveClash = VisualTabModelImpl.Instance.Level.IsUseLevelAbovePoint;
                            mc.validMetadata.Add(1);
                        }
                    }
                }
                if (custom.ClashMetadata.IsRoom || custom.ClashMetadata.CollectAll) {
                    if (SceneBuilder.Instance.IsExistRooms) {
                        mc.validMetadata.Add(3);
                    }
                }
                if (custom.ClashMetadata.IsArea || custom.ClashMetadata.CollectAll) {
                    if (SceneBuilder.Instance.IsExistAreas) {
                        mc.validMetadata.Add(5);
                    }
                }
                if (custom.ClashMetadata.IsSpace || custom.ClashMetadata.CollectAll) {
                    if (SceneBuilder.Instance.IsExistSpaces) {
                        mc.validMetadata.Add(6);
                    }
                }
                if (custom.ClashMetadata.IsZone || custom.ClashMetadata.CollectAll) {
                    if (SceneBuilder.Instance.IsExistZones) {
                        mc.validMetadata.Add(4);
                    }
                }
                if (custom.ClashMetadata.IsGrid || custom.ClashMetadata.CollectAll) {
                    if (SceneBuilder.Instance.IsExistGrids) {
                        mc.validMetadata.Add(2);
                    }
                }
                return mc;
            }

            /// <summary>
            /// Leaves a non-empty NameFormat untouched. A null or empty one is replaced by a single
            /// text item "Clash", so computeClashName always has at least one item.
            /// </summary>
            void validateClashNaming(ref SClashesTestCustomization custom) {
                if ((custom.ClashNaming.NameFormat?.Count ?? 0) > 0) return;
                List<SClashesNameFormatItem> nameFormat;
                nameFormat = new List<SClashesNameFormatItem>() {
                    new SClashesNameFormatItem {
                        Text = "Clash",
                    },
                };
                custom.ClashNaming.NameFormat = nameFormat;
            }
            /// <summary>
            /// Concatenates the name format items in order. Key 0 appends the item's literal Text.
            /// Keys 2 and 4 take FirstObject, and keys 1 and 3 take Geometry, with false and true
            /// respectively. The chosen entity's name is appended only if the id IsValid and the
            /// name is non-empty. Example: items [Text "Clash-", Key 2] give "Clash-" followed by
            /// the first object's name.
            /// </summary>
            string computeClashName(SceneBuilder.ClashesPair pair, ref SClashesTestCustomization custom) {
                var nf = custom.ClashNaming.NameFormat;

                var sb = new StringBuilder();
                foreach (var f in nf) {
                    // Reset for every item so that a key 0 item or an unlisted key never appends
                    // the entity from the previous item.
                    var id2 = new EntityID(-1, -1, 0);
                    switch (f.Key) {
                    case 0:
                        if (!string.IsNullOrEmpty(f.Text)) {
                            sb.Append(f.Text);
                        }
                        break;
                    case 2:
                        id2 = pair.FirstObject(false);
                        break;
                    case 4:
                        id2 = pair.FirstObject(true);
                        break;
                    case 1:
                        id2 = pair.Geometry(false);
                        break;
                    case 3:
                        id2 = pair.Geometry(true);
                        break;
                    }
                    if (id2.IsValid) {
                        var name = SceneProps.Instance.GetEvvirelName(id2);
                        if (!string.IsNullOrEmpty(name)) {
                            sb.Append(name);
                        }
                    }
                }
                return sb.ToString();
            }
            /// <summary>
            /// Turns on, and never turns off, each metadata flag that grouping depends on, so
            /// createMetadataContext later collects it. Nothing happens when there are no grouping
            /// items. The grouping name format keys 5 to 10 and the grouping item types 1 to 6 map
            /// onto the same six flags. Example: an item with Type 3 sets IsRoom, and if the scene
            /// has rooms, createMetadataContext adds 3.
            /// </summary>
            void validateClashMetadata(ref SClashesTestCustomization custom) {
                if (custom.Grouping.Items == null || custom.Grouping.Items.Count == 0) return;
                if (custom.Grouping.NameFormat?.Count > 0) {
                    foreach (var f in custom.Grouping.NameFormat) {
                        switch (f.Key) {
                        case 5:
                            custom.ClashMetadata.IsLevel = true;
                            break;
                        case 6:
                            custom.ClashMetadata.IsGrid = true;
                            break;
                        case 7:
                            custom.ClashMetadata.IsRoom = true;
                            break;
                        case 8:
                            custom.ClashMetadata.IsZone = true;
                            break;
                        case 9:
                            custom.ClashMetadata.IsArea = true;
                            break;
                        case 10:
                            custom.ClashMetadata.IsSpace = true;
                            break;
                        }
                    }
                }
                foreach (var f in custom.Grouping.Items) {
                    switch (f.Type) {
                    case 1:
                        custom.ClashMetadata.IsLevel = true;
                        break;
                    case 2:
                        custom.ClashMetadata.IsGrid = true;
                        break;
                    case 3:
                        custom.ClashMetadata.IsRoom = true;
                        break;
                    case 4:
                        custom.ClashMetadata.IsZone = true;
                        break;
                    case 5:
                        custom.ClashMetadata.IsArea = true;
                        break;
                    case 6:
                        custom.ClashMetadata.IsSpace = true;
                        break;
                    }
                }
            }

        }
    }
}
