/*
 * Opens and configures the SQLite connections behind a project's property data, and keeps per-node
 * state bit arrays in step with the stored hierarchy. The main props database is opened read-write
 * or read-only, depending on the branch type. The optional user-content and edit databases are
 * attached under the aliases "content" and "edit". openCustom takes a different route: it opens
 * the edit database itself as the main connection and flags the connection as user-only. After
 * opening, fillUserAttribSheme records which schema holds each user attribute's RV table, and
 * getTableName later builds qualified table names from that map. The hierarchy methods walk set
 * bits and use rightId and parentId to spread, prune or raise states inside a transaction.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using slib = ralveto.Utils;
using vim;
using sfmt = System.String;
using amazon.lib;
using SQLite;
using System.IO;
using ralveto.db;
using Log = amazon.lib.Log;

namespace ralveto
{
    public partial class Project
    {
        public partial class Props5
        {
            public partial class DBConnection : Props5.IEntitiesFactory, IDisposable
            {
                /// <summary>
                /// Rebuilds the hierarchy-expanded selection from IsSelectedStates only when the
                /// two arrays' Revision values differ, so repeated calls after one selection change
                /// do the work once. Copying the Revision afterwards turns later calls into no-ops
                /// until the selection's Revision moves again.
                /// </summary>
                public void MakeSelectedStatesInHierarchy()
                {
                    var states = IsSelectedStates;
                    var statesInHierarchy = IsSelectedStatesInHierarchy;
                    if (statesInHierarchy.Revision != states.Revision)
                    {
                        // With IsAnyParentSelected the whole expanded array is set without any
                        // per-node work; otherwise makeInHierarchy derives it from the current
                        // selection.
                        if (IsAnyParentSelected)
                            statesInHierarchy.Set();
                        else
                            makeInHierarchy(states, statesInHierarchy);
                        statesInHierarchy.Revision = states.Revision;
                    }
                }

                /// <summary>
                /// Unlike the selection variant, there is no Revision check here, so every call
                /// recomputes IsHiddenStatesInHierarchy from IsHiddenStates.
                /// </summary>
                public void MakeHiddenStatesInHierarchy()
                {
                    var states = IsHiddenStates;
                    var statesInHierarchy = IsHiddenStatesInHierarchy;
                    makeInHierarchy(states, statesInHierarchy);
                }

                /// <summary>
                /// Like the hidden variant, this recomputes on every call with no Revision check.
                /// </summary>
                public void MakeRequiredStatesInHierarchy()
                {
                    var states = IsRequiredStates;
                    var statesInHierarchy = IsRequiredStatesInHierarchy;
                    makeInHierarchy(states, statesInHierarchy);
                }

                /// <summary>
                /// Extends each set node in place to its whole subtree. The subtree is the id range
                /// that rightId reports for the node. When isAnyParentSelected is true, every bit
                /// is set instead.
                /// </summary>
                public void MakeBelow(ArrayStates states, bool isAnyParentSelected)
                {
                    if (isAnyParentSelected)
                    {
                        states.Set();
                    }
                    else
                    {
                        // The walk runs inside try_transaction because rightId is called for each
                        // node; the ResultInfo of the transaction is not passed back to the
                        // caller.
                        try_transaction(sqlc_ =>
                        {
                            // The scan starts at bit 1, so id 0 is never treated as a node.
                            // Example: id 5 with rightId 9 gives end 10, so bits from 6 up to end
                            // are set. The search then resumes at 10, which skips the subtree just
                            // filled, so nested set nodes aren't expanded twice.
                            for (int id = states.NextSetBit(1); id >= 0; id = states.NextSetBit(id))
                            {
                                int end = rightId(id) + 1;
                                states.Set(id + 1, end);
                                id = end;
                            }
                            // When a visibility array exists the result is intersected with it.
                            // The intersection also drops originally set bits that are not
                            // visible. With IsVisibleStates null, the full subtrees are kept.
                            if (IsVisibleStates != null)
                                states.AND(IsVisibleStates);
                            return ResultInfo.Ok;
                        });
                    }
                }

                /// <summary>
                /// Counterpart of MakeBelow: it keeps only the topmost set nodes and clears
                /// everything beneath them. When isAnyParentSelected is true the whole array is
                /// cleared instead.
                /// </summary>
                public void MakePruneBelow(ArrayStates states, bool isAnyParentSelected)
                {
                    if (isAnyParentSelected)
                    {
                        states.Reset();
                    }
                    else
                    {
                        try_transaction(sqlc_ =>
                        {
                            // This uses the same stepping as MakeBelow. Example: bits 3, 4 and 8
                            // set with rightId(3) = 6. Bit 4 is cleared, the search resumes at 7,
                            // and bit 8 survives because it lies outside node 3's range.
                            for (int id = states.NextSetBit(1); id >= 0; id = states.NextSetBit(id))
                            {
                                int end = rightId(id) + 1;
                                states.Clear(id + 1, end);
                                id = end;
                            }
                            return ResultInfo.Ok;
                        });
                    }
                }

                /// <summary>
                /// Marks a parent as set once every id in its range parent+1 through
                /// rightId(parent) is set, and repeats the check upward.
                /// </summary>
                public void MakeRaise(ArrayStates states)
                {
                    try_transaction(sqlc_ =>
                    {
                        // The walk runs from the highest set bit downward. The parent test passes
                        // only at a parent's first child, where id is parent + 1, and a downward
                        // scan reaches that child after all later siblings. Example: parent 4 with
                        // right 7 and bits 5, 6 and 7 set. Ids 7 and 6 fail the id - parent test,
                        // 5 passes, and AllAreSet over 5..7 holds. Bit 4 is then set and the loop
                        // continues from 4, so its own parent can be raised in turn.
                        int id = states.PreviousSetBit(states.Count);
                        while (id > 0)
                        {
                            int parent = parentId(id);
                            if (parent > 0 && id - parent == 1)
                            {
                                int right = rightId(parent);
                                if (states.AllAreSet(parent + 1, right + 1))
                                {
                                    states.Set(parent, true);
                                    id = parent;
                                    continue;
                                }
                            }
                            // Otherwise the walk moves to the next lower set bit; the loop stops
                            // once that result is 0 or below.
                            id = states.PreviousSetBit(id - 1);
                        }
                        return ResultInfo.Ok;
                    });
                }

                /// <summary>
                /// Climbs from each set node to its ancestors and marks every one that is a
                /// Geometry, Composite, Group or Insert node. Bits already set are kept.
                /// </summary>
                public void MakeRaiseFirstObject(ArrayStates states)
                {
                    try_transaction(sqlc_ =>
                    {
                        int id = states.PreviousSetBit(states.Count);
                        while (id > 0)
                        {
                            int parent = parentId(id);
                            // The climb happens only when IsAnySet finds nothing set between
                            // parent and id, so an ancestor region that another set bit already
                            // reaches stops it.
                            if (parent > 0 && !states.IsAnySet(parent, id))
                            {
                                // The node type is read for the parent from the quick attribute
                                // loaded in init. After marking the parent, the loop continues
                                // from it, so it keeps climbing through consecutive object-type
                                // ancestors. It stops when a non-object ancestor, a set bit in the
                                // range, or parent 0 interrupts.
                                var nodeType = (HierarchyNodeType)quickAttribItemNodeType?.GetLong(parent);
                                bool isObject = nodeType == HierarchyNodeType.Geometry
                                    || nodeType == HierarchyNodeType.Composite
                                    || nodeType == HierarchyNodeType.Group
                                    || nodeType == HierarchyNodeType.Insert;
                                if (isObject)
                                {
                                    states.Set(parent, true);
                                    id = parent;
                                    continue;
                                }
                            }
                            id = states.PreviousSetBit(id - 1);
                        }
                        return ResultInfo.Ok;
                    });
                }

                /// <summary>
                /// Returns the first attribute that Search.getAttribs finds, or null when the
                /// search yields null or an empty list. In init, that null is handed straight to
                /// getQuickAttrib.
                /// </summary>
                private Attrib getAttrib(Attrib arg_attrib)
                {
                    var lst = Search.getAttribs(this, arg_attrib, 0, false);
                    if (lst != null && lst.Count > 0)
                        return lst[0];
                    return null;
                }

                /// <summary>
                /// Collects the object indexes that belong to an entity and all ids up to its
                /// rightId. It reads them from the EntityObject runs of object_idx and
                /// object_count.
                /// </summary>
                public List<int> GetAllObjectsEntityId(EntityID entity)
                {
                    // Returns null, not an empty list, when the entity comes from another factory,
                    // so callers must tell the two apart.
                    if (entities_factory_id != entity.FactoryId)
                        return null;

                    var lst = new List<int>();
                    try_transaction(sqlc_ =>
                    {
                        int right = rightId(entity.IdInFactory);
                        sqlc.ExecuteCustom(null, (user_data, statementHandle) =>
                        {
                            while (SQLite3.Step(statementHandle) == SQLite3.Result.Row)
                            {
                                int objectIdx = SQLite3.ColumnInt(statementHandle, 0);
                                int objectCount = SQLite3.ColumnInt(statementHandle, 1);
                                // Each row describes consecutive object indexes: a row of (10, 3)
                                // adds 10, 11 and 12. Indexes outside objectToEntityMap are
                                // dropped, so the list holds only indexes that are valid for that
                                // map.
                                for (int i = 0; i < objectCount; i++)
                                {
                                    int idx = objectIdx++;
                                    if (idx >= 0 && idx < objectToEntityMap.Length)
                                        lst.Add(idx);
                                }
                            }
                        }, sfmt.Format("SELECT object_idx, object_count FROM EntityObject WHERE entity_id >= {0} AND entity_id <= {1}", entity.IdInFactory, right));
                        return ResultInfo.Ok;
                    });
                    return lst;
                }

                /// <summary>
                /// Lite setup: it stores the connection and reads max_table_num only. State arrays,
                /// prepared queries, quick attributes and objectToEntityMap stay unset on a
                /// connection made by NewLite.
                /// </summary>
                private ResultInfo initLite(SQLiteConnection sqlc)
                {
                    this.sqlc = sqlc;
                    return try_transaction(sqlc_ =>
                    {
                        max_table_num = sqlc.ExecuteScalar<int>("SELECT MAX(table_num) FROM Attrib");
                        return ResultInfo.Ok;
                    });
                }

                /// <summary>
                /// Full setup. Within one transaction it builds the state pools and arrays, the
                /// prepared hierarchy and id-lookup queries, the quick attributes,
                /// objectToEntityMap, the search context and max_table_num.
                /// </summary>
                private ResultInfo init(SQLiteConnection sqlc)
                {
                    this.sqlc = sqlc;
                    return try_transaction(sqlc_ =>
                    {
                        // count is one more than the largest hierarchy id, so ids index the arrays
                        // directly: a largest id of N needs N+1 slots.
                        int count = sqlc.ExecuteScalar<int>("SELECT MAX(id) FROM Hierarhy") + 1;
                        poolArrayStates = new PoolArrayStates(count);
                        // These prepared queries are created once and reused. The path query
                        // returns, ordered by id, every node whose id range (id through right)
                        // covers the given bounds.
                        proxyHierarhyRight = sqlc.QueryWith<Hierarhy>("SELECT right FROM Hierarhy WHERE id == ?", true);
                        proxyHierarhyParent = sqlc.QueryWith<Hierarhy>("SELECT parent FROM Hierarhy WHERE id == ?", true);
                        proxyHierarhyPath = sqlc.QueryWith<Hierarhy>("SELECT id FROM Hierarhy WHERE id <= ?1 AND right >= ?2 ORDER BY id", true);

                        // A quick attribute may come back null when the attribute is absent, so
                        // each dependent lookup query and table name is created only when its
                        // attribute exists.
                        quickAttribEvvirelName = getQuickAttrib(getAttrib(EntityAttributes.EvvirelNameAttrib), true, default(AttribBase.FlagsEnum));
                        quickAttribItemNodeType = getQuickAttrib(getAttrib(EntityAttributes.EvvirelNodeTypeAttrib), true, default(AttribBase.FlagsEnum));
                        quickAttribItemEvvirelId = getQuickAttrib(getAttrib(EntityAttributes.EvvirelIdAttrib), true, default(AttribBase.FlagsEnum));
                        if (quickAttribItemEvvirelId != null)
                        {
                            proxyIdByEvvirelId = sqlc.QueryWith<EntityAttribValue>(makeRequestIdByValueId(quickAttribItemEvvirelId.attrib), true);
                            evvirelIdTableName = entityAttribValueTableName(quickAttribItemEvvirelId.attrib, out _);
                        }

                        quickAttribEvvirelATID = getQuickAttrib(getAttrib(EntityAttributes.EvvirelAuthoringToolIdAttrib), true, default(AttribBase.FlagsEnum));
                        if (quickAttribEvvirelATID != null)
                            proxyIdByATID = sqlc.QueryWith<EntityAttribValue>(makeRequestIdByValue(quickAttribEvvirelATID.attrib), true);

                        quickAttribEvvirelIFC = getQuickAttrib(getAttrib(EntityAttributes.EvvirelIfcGuidAttrib), true, default(AttribBase.FlagsEnum));
                        if (quickAttribEvvirelIFC != null)
                            proxyIdByIFC = sqlc.QueryWith<EntityAttribValue>(makeRequestIdByValue(quickAttribEvvirelIFC.attrib), true);

                        // All seven state arrays are sized to count, so one id addresses the same
                        // slot in each.
                        IsSelectedStates = new ArrayStates(count);
                        IsSelectedStatesInHierarchy = new ArrayStates(count);
                        IsPostSelectedStates = new ArrayStates(count);
                        IsHiddenStates = new ArrayStates(count);
                        IsHiddenStatesInHierarchy = new ArrayStates(count);
                        IsRequiredStates = new ArrayStates(count);
                        IsRequiredStatesInHierarchy = new ArrayStates(count);

                        // If the MAX query throws, objectsCount stays 0. The map is then empty and
                        // GetAllObjectsEntityId keeps no indexes.
                        int objectsCount = 0;
                        try
                        {
                            objectsCount = sqlc.ExecuteScalar<int>("SELECT MAX(object_idx + object_count) FROM EntityObject");
                        }
                        catch { }

                        objectToEntityMap = new int[objectsCount];
                        // Fills the map from object index to owning entity id. A row that fails
                        // any bound check is skipped whole rather than partly copied. Where runs
                        // overlap, later rows overwrite earlier ones. Example: entity 12 with
                        // object_idx 100 and object_count 2 sets slots 100 and 101 to 12.
                        foreach (var eo in sqlc.Table<EntityObject>())
                        {
                            if (eo.entity_id > 0 && eo.entity_id < count
                                && eo.object_idx >= 0 && eo.object_idx < objectsCount
                                && eo.object_count > 0 && eo.object_idx + eo.object_count <= objectsCount)
                            {
                                for (int i = 0; i < eo.object_count; i++)
                                    objectToEntityMap[eo.object_idx + i] = eo.entity_id;
                            }
                        }

                        // The search result is the same instance as IsSelectedStates, so search
                        // output lands directly in the selection.
                        SearchContext = new Search.Context();
                        SearchContext.result = IsSelectedStates;

                        max_table_num = sqlc.ExecuteScalar<int>("SELECT MAX(table_num) FROM Attrib");
                        return ResultInfo.Ok;
                    });
                }

                /// <summary>
                /// On failure this disposes the half-built connection and nulls dbc, so callers get
                /// a non-null dbc only when the result is Ok.
                /// </summary>
                public static ResultInfo New(SQLiteConnection sqlc, out DBConnection dbc)
                {
                    dbc = new DBConnection();
                    var res = dbc.init(sqlc);
                    if (!res.IsOk)
                    {
                        dbc.Dispose();
                        dbc = null;
                    }
                    return res;
                }

                /// <summary>
                /// Same contract as New, but it uses the lite setup.
                /// </summary>
                public static ResultInfo NewLite(SQLiteConnection sqlc, out DBConnection dbc)
                {
                    dbc = new DBConnection();
                    var res = dbc.initLite(sqlc);
                    if (!res.IsOk)
                    {
                        dbc.Dispose();
                        dbc = null;
                    }
                    return res;
                }

                public EntityID entityFactoryParent = EntityID.Empty;

                private Dictionary<long, QuickAttrib> quickAttribCache = new Dictionary<long, QuickAttrib>();
                public bool useFullTableEntityAttribValue = false;
                /// <summary>
                /// Maps a user attribute id to the schema prefix that qualifies its RV and Value
                /// tables. fillUserAttribSheme fills it and getTableName reads it.
                /// </summary>
                private Dictionary<long, string> userAttribSheme = new Dictionary<long, string>();

                /// <summary>
                /// Private constructor: instances come only from New, NewLite, openCustom and
                /// OpenForRestoreRevision.
                /// </summary>
                private DBConnection() { }

                private bool isExistUserProps => isExistEdit || isExistUserContent;
                /// <summary>
                /// Returns null when no edit database is present. In user-only mode it returns "",
                /// because openCustom opens the edit database as the main connection and its tables
                /// then need no prefix. Otherwise it returns "edit." for the attached alias. The
                /// trailing dot matters because getRvTables and getTableName concatenate the prefix
                /// directly.
                /// </summary>
                private string editShemeName => isExistEdit ? (isUserOnly ? "" : "edit.") : null;
                private string userContentShemeName => isExistUserContent ? "content." : null;


                // если файлы пользовательских данных разделены на файл сохранения состояния воксельной рассечки и файл меток пользователя editor 
                //то синтаксис с алиасами таблиц в  запросах меняется (например таблица Attrib)
                // файл: app_props_editor.vim5db - никаких алиасов 
                // файл: app_props.vim5db - никаких алиасов 
                // файлы: app_props.vim5db и app_props_editor.vim5db - alias edit для таблицы Attrib 

                #region Open and Create

                internal static void SetCacheDB(SQLiteConnection sqlc, string shema = null)
                {
                    // Sets SQLite's page cache size for the main database or for the attached
                    // schema named shema.
                    if (HostApp.runtime == HostApp.Runtime.PC)
                        //на PC не требуется ничего делать
                        //https://www.sqlite.org/pragma.html#pragma_cache_size
                        return;

                    string pragma_cache_size_value = sfmt.IsNullOrEmpty(shema) ? "PRAGMA cache_size=" : "PRAGMA " + shema + ".cache_size=";
                    switch (HostApp.runtime)
                    {
                        case HostApp.Runtime.Unity:
                        case HostApp.Runtime.Mac:
                            //1Mb - default unity 
                            sqlc.Execute(pragma_cache_size_value + "-1000");
                            break;
                        case HostApp.Runtime.IPad:
                        case HostApp.Runtime.Android:
                            sqlc.Execute(pragma_cache_size_value + "1");//low memory 1page = 4096 bytes
                            break;
                    }
                }
                /// <summary>
                /// Recreates the edit database from scratch and attaches it to the current
                /// connection as "edit". The temporary connection that creates the tables is closed
                /// by the using block before the attach.
                /// </summary>
                private ResultInfo createEditProps()
                {
                    var fullpath = files.EditFullPath;
                    try
                    {
                        Log.Write("Create edit props DB: " + files.editLocalPath);
                        // Any existing edit file is deleted first, so its previous contents are
                        // lost.
                        if (File.Exists(fullpath))
                            File.Delete(fullpath);

                        Utils.EnsureDirectory(fullpath);

                        using (var sqlc = new SQLiteConnection(fullpath, true))
                        {
                            UserProperties.InitDB(sqlc);
                            sqlc.CreateTable<DbLog>();
                            sqlc.CreateTable<DbStorageProp>();
                        }

                        // The alias "edit" matches the prefix that editShemeName returns when the
                        // connection is not user-only.
                        var rc = sqlc.Execute<string>("ATTACH DATABASE ? AS " + "edit", fullpath);//имя базы не важно, FullPath@ с префиксом + полный путь для sqlite3 (linux)

                        SetCacheDB(sqlc, "edit");

                        // isExistEdit is set only after the attach succeeds; on an exception it
                        // keeps its previous value.
                        isExistEdit = true;
                        return ResultInfo.Ok;
                    }
                    catch (Exception ex)
                    {
                        Log.Write($"attach edit db: {fullpath}, ex: {ex}");
                        return new ResultInfo(Result.UnexpectedError, ex.Message, ex);
                    }
                }

                /// <summary>
                /// Opens the props database read-write and runs full or lite setup. It then
                /// attaches the optional user-content and edit databases. Finally it runs Update
                /// for viewer branches, or fills the attribute schema map for other branches.
                /// </summary>
                private static ResultInfo openRW(Files files, bool lite, out DBConnection dbc)
                {
                    dbc = default;
                    SQLiteConnection sqlc = null;
                    var fullpath = files.PropsFullPath;
                    try
                    {
                        Log.Write("Open props DB: '" + files.PropsPathForLog + "'");
                        sqlc = new SQLiteConnection(fullpath, SQLiteOpenFlags.ReadWrite|SQLiteOpenFlags.FullMutex, storeDateTimeAsTicks:true);
                        if(files.icu_init!=null)
                            files.icu_init(sqlc);
                        SetCacheDB(sqlc);
                    }
                    catch (Exception ex)
                    {
                        Log.Write($"db: '{fullpath}', ex: '{ex}'");
                        return new ResultInfo(Result.IOError, ex.Message, ex);
                    }

                    var res = ResultInfo.Ok;
                    if(lite)
                        res = NewLite(sqlc, out dbc);               
                    else
                        res = New(sqlc, out dbc);

                    // New and NewLite have already disposed the connection and nulled dbc on
                    // failure.
                    if (!res.IsOk)
                        return res;

                    #region user props

                    var edit_fullpath = files.UserPropsFullPath;

                    // The user database is attached as "content" only when a path is configured
                    // and the file exists; a missing file is not an error.
                    if (!sfmt.IsNullOrEmpty(edit_fullpath))
                    {
                        try
                        {
                            if (File.Exists(edit_fullpath))
                            {
                                Log.Write("Open user props DB: " + edit_fullpath);
                                //имя базы не важно, FullPath@ с префиксом + полный путь для sqlite3 (linux)
                                dbc.sqlc.Execute<string>("ATTACH DATABASE ? AS content", edit_fullpath);

                                SetCacheDB(dbc.sqlc, "content");
                                dbc.isExistUserContent = true;
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.Write($"attach user db: {edit_fullpath}, ex: {ex}");
                            dbc.Dispose();
                            dbc = default;
                            return new ResultInfo(Result.IOError, ex.Message, ex);
                        }
                    }
                    #endregion

                    #region viewer

                    // The edit database is attached under "edit" when its file exists. That alias
                    // matches editShemeName because this connection is not user-only.
                    var full_edit_path = files.EditFullPath;
                    try
                    {
                        if (File.Exists(full_edit_path))
                        {
                            Log.Write("Open edit props DB: '" + files.editLocalPath + "'");
                            dbc.sqlc.Execute<string>("ATTACH DATABASE ? AS edit", full_edit_path);
                            SetCacheDB(dbc.sqlc, "edit");
                            dbc.isExistEdit = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Write($"attach edit db: {full_edit_path}, ex: {ex}");
                        dbc.Dispose();
                        dbc = default;
                        return new ResultInfo(Result.IOError, ex.Message, ex);
                    }
                    #endregion

                    // project and files are assigned before Update and the schema fill below.
                    dbc.project = files.doc.project;
                    dbc.files = files;

                    // Viewer branches run Update(false). Other branches that arrive here, which
                    // Open limits to import, only rebuild the attribute schema map.
                    if (dbc.project.currentProjectRev.branch_type == ProjectBranchType.viewer)
                    {
                        res = dbc.Update(false);
                    }
                    else
                    {
                        // The copy is needed because C# lambdas cannot capture out parameters.
                        DBConnection dbc_ = dbc;
                        res = dbc.try_transaction(sqlc_ =>
                        {
                            dbc_.fillUserAttribSheme(sqlc_);
                            return ResultInfo.Ok;
                        });
                    }

                    if (!res.IsOk)
                    {
                        dbc.Dispose();
                        dbc = default;
                    }
                    return res;
                }

                /// <summary>
                /// Opens the props database read-only and always runs full setup. Only the
                /// user-content database is attached, never the edit database, so
                /// fillUserAttribSheme sees at most the "content." schema.
                /// </summary>
                private static ResultInfo openRO(Files files, out DBConnection dbc)
                {
                    DBConnection dbc_;
                    dbc = default;
                    var fullpath = files.PropsFullPath;

                    SQLiteConnection sqlc = null;
                    try
                    {
                        Log.Write("Open props DB: " + fullpath);
                        sqlc = new SQLiteConnection(fullpath, SQLiteOpenFlags.ReadOnly | SQLiteOpenFlags.FullMutex, storeDateTimeAsTicks: true);
                        if (files.icu_init != null)
                            files.icu_init(sqlc);
                        SetCacheDB(sqlc);
                    }
                    catch (Exception ex)
                    {
                        Log.Write($"db: {fullpath}, ex: {ex}");
                        return new ResultInfo(Result.IOError, ex.Message, ex);
                    }

                    var res = New(sqlc, out dbc);
                    if (!res.IsOk)
                        return res;

                    #region user props

                    var edit_fullpath = files.UserPropsFullPath;

                    if (!sfmt.IsNullOrEmpty(edit_fullpath))
                    {
                        try
                        {
                            if (File.Exists(edit_fullpath))
                            {
                                Log.Write("Open user props DB: " + edit_fullpath);
                                //имя базы не важно, FullPath@ с префиксом + полный путь для sqlite3 (linux)
                                dbc.sqlc.Execute<string>("ATTACH DATABASE ? AS content", edit_fullpath);

                                SetCacheDB(sqlc, "content");
                                dbc.isExistUserContent = true;
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.Write($"attach user db: {edit_fullpath}, ex: {ex}");
                            dbc.Dispose();
                            dbc = default;
                            return new ResultInfo(Result.IOError, ex.Message, ex);
                        }
                    }
                    #endregion


                    // The copy is needed because C# lambdas cannot capture out parameters.
                    dbc_ = dbc;
                    res = dbc.try_transaction(sqlc_=> 
                    {
                        dbc_.fillUserAttribSheme(sqlc_);
                        return ResultInfo.Ok;
                    });

                    if (!res.IsOk)
                    {
                        dbc.Dispose();
                        dbc = default;
                    }
                    else
                    {
                        // Unlike openRW, project and files are assigned only once the schema fill
                        // succeeds.
                        dbc.project = files.doc.project;
                        dbc.files = files;
                    }

                    return res;
                }

                /// <summary>
                /// Entry point that builds the file set and picks the open mode from the current
                /// revision's branch type.
                /// </summary>
                public static ResultInfo Open(Document doc, Action<SQLiteConnection> icu_init, bool lite, out DBConnection dbc)
                {
                    dbc = default;

                    var files = Files.New(doc, icu_init);

                    if (files == null)
                        return new ResultInfo(Result.WrongParameters);

                    ProjectRev currentProjectRev = doc.project.currentProjectRev;
                    ResultInfo res = ResultInfo.Ok;

                    // Viewer and import branches open read-write; every other branch type opens
                    // read-only.
                    if (currentProjectRev.branch_type == ProjectBranchType.viewer ||
                        currentProjectRev.branch_type == ProjectBranchType.import
                        )
                        res = openRW(files, lite, out dbc);
                    else
                        res = openRO(files, out dbc);

                    // Both helpers leave dbc null on every failure path, so this only refreshes
                    // project and files on a successful connection.
                    if (dbc != null)
                    {
                        dbc.project = doc.project;
                        dbc.files = files;
                    }
                    return res;
                }

                /// <summary>
                /// The three wrappers pass different flags as update, createEdit and fillSheme.
                /// Commit passes (update, false, false). Cloud-to-local passes (true, true, true).
                /// Local-to-cloud passes (false, false, true).
                /// </summary>
                internal static ResultInfo OpenForCommit(Document doc, bool update, out DBConnection dbc) => 
                    openCustom(doc, out dbc, update, false, false);

                internal static ResultInfo OpenForCloudToLocal(Document doc, out DBConnection dbc) => openCustom(doc, out dbc, true, true, true);
                internal static ResultInfo OpenForLocalToCloud(Document doc, out DBConnection dbc) => openCustom(doc, out dbc, false, false, true);
                /// <summary>
                /// Builds a user-only connection object without opening any SQLite connection. Only
                /// isUserOnly, project and files are set.
                /// </summary>
                internal static ResultInfo OpenForRestoreRevision(Document doc, out DBConnection dbc)
                {
                    dbc = default;
                    var files = Files.New(doc, null);
                    if (files == null)
                        return new ResultInfo(Result.WrongParameters);

                    dbc = new DBConnection();
                    dbc.isUserOnly = true;
                    dbc.project = doc.project;
                    dbc.files = files;


                    return ResultInfo.Ok;
                }


                /// <summary>
                /// Uses the edit database itself as the main connection, with isUserOnly set so
                /// that the edit schema prefix is empty. The user-content database is attached as
                /// "content".
                /// </summary>
                internal static ResultInfo openCustom(Document doc, out DBConnection dbc, bool update, bool createEdit, bool fillSheme)
                {
                    dbc = default;

                    var files = Files.New(doc, null);
                    if (files == null)
                        return new ResultInfo(Result.WrongParameters);

                    var edit_fullpath = files.EditFullPath;
                    var usr_fullpath = files.UserPropsFullPath;

                    SQLiteConnection sqlc = null;
                    try
                    {
                        // An existing edit file is opened read-write. If it is absent, it is
                        // created with its tables only when createEdit is set and a user props
                        // path exists. Otherwise sqlc stays null.
                        if (File.Exists(edit_fullpath))
                        {
                            Log.Write("Open edit props DB: '" + files.editLocalPath + "'");
                            sqlc = new SQLiteConnection(edit_fullpath, SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.FullMutex,
                                storeDateTimeAsTicks: true);
                        }
                        else if (createEdit && !sfmt.IsNullOrEmpty(usr_fullpath))
                        {
                            Utils.EnsureDirectory(edit_fullpath);
                            sqlc = new SQLiteConnection(edit_fullpath, SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create | SQLiteOpenFlags.FullMutex,
                                storeDateTimeAsTicks: true);

                            UserProperties.InitDB(sqlc);

                            sqlc.CreateTable<DbLog>();
                            sqlc.CreateTable<DbStorageProp>();
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Write($"attach edit db: {edit_fullpath}, ex: {ex}");
                        if (sqlc != null)
                            try { sqlc.Dispose(); } catch { }
                        return new ResultInfo(Result.IOError, ex.Message, ex);
                    }

                    if (sqlc != null)
                    {
                        dbc = new DBConnection();
                        dbc.sqlc = sqlc;
                        dbc.isUserOnly = true;
                        dbc.isExistEdit = true;
                        dbc.project = doc.project;
                        dbc.files = files;
                    }

                    // With no edit database to work on, the result is Ok with a null dbc, so
                    // callers must check dbc as well as the result.
                    if (dbc == null)
                        return ResultInfo.Ok;

                    Project.Props5.DBConnection.SetCacheDB(sqlc);

                    if (!sfmt.IsNullOrEmpty(usr_fullpath))
                    {
                        try
                        {
                            if (File.Exists(usr_fullpath))
                            {
                                Log.Write("Open user props DB: " + usr_fullpath);

                                var rc = dbc.sqlc.Execute<string>("ATTACH DATABASE ? AS " + "content", usr_fullpath);//имя базы не важно, FullPath@ с префиксом + полный путь для sqlite3 (linux)
                                SetCacheDB(sqlc, "content");
                                dbc.isExistUserContent = true;
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.Write($"attach user db: {usr_fullpath}, ex: {ex}");
                            dbc.Dispose();
                            return new ResultInfo(Result.IOError, ex.Message, ex);
                        }
                    }

                    #region update

                    // If isExistEdit is false after Update, the connection is disposed and the
                    // result is again Ok with a null dbc.
                    if (update)
                    {
                        dbc.Update(createEdit);

                        if (!dbc.isExistEdit)
                        {
                            dbc.Dispose();
                            dbc = default;
                            return ResultInfo.Ok;
                        }
                    }

                    #endregion

                    // The schema fill runs through try_transaction_commit, which commits only when
                    // the fill returns Ok.
                    if (fillSheme && dbc != null)
                    {
                        DBConnection dbc_ = dbc;
                        var rc = dbc.try_transaction_commit(sqlc_ => 
                        {
                            dbc_.fillUserAttribSheme(sqlc_);
                            return ResultInfo.Ok;
                        });

                        if (!rc.IsOk)
                        {
                            dbc.Dispose();
                            dbc = default;
                            return rc;
                        }
                    }

                    return ResultInfo.Ok;
                }






                /// <summary>
                /// Runs func under a lock on the connection and owns the transaction unless one is
                /// already open. Caught exceptions are logged, rolled back and mapped to
                /// ResultInfo, or rethrown when isThrow is set.
                /// </summary>
                private ResultInfo try_transaction_commit(Func<SQLiteConnection, ResultInfo> func, bool isThrow = false)
                {
                    lock (sqlc)//глобальная блокировка
                    {
                        // When a caller already holds a transaction, this call neither begins,
                        // commits nor rolls back; the outer owner decides.
                        var parentTransaction = sqlc.IsInTransaction;
                        try
                        {
                            if (!parentTransaction)
                                sqlc.BeginTransaction();

                            var res = func(sqlc);
                            if (!parentTransaction)
                            {
                                // Commit happens only on Result.Ok; any other result rolls the
                                // transaction back, even one that is not an error.
                                if (res.res == Result.Ok)
                                    sqlc.Commit();
                                else
                                    sqlc.Rollback();
                            }

                            return res;
                        }
                        catch (SQLiteException ex)
                        {
                            Log.Write(ex.ToString());
                            if (!parentTransaction)
                            {
                                try { sqlc.Rollback(); } catch { }
                            }
                            // An interrupted statement maps to UserCancel, a full disk goes
                            // through ResultInfo.FromException, and other SQLite errors become
                            // SQLError.
                            if (isThrow)
                                throw;
                            else if (ex.Result == SQLite3.Result.Interrupt)
                                return new ResultInfo(Result.UserCancel, ex.Result.ToString(), ex);
                            else if (ex.Result == SQLite3.Result.Full)
                                return ResultInfo.FromException(ex);
                            else
                                return new ResultInfo(Result.SQLError, ex.Result.ToString(), ex);
                        }
                        catch (IOException ex)
                        {
                            Log.Write(ex.ToString());
                            if (!parentTransaction)
                            {
                                try { sqlc.Rollback(); } catch { }
                            }

                            if (isThrow)
                                throw;
                            else
                                return new ResultInfo(Result.IOError, null, ex);
                        }
                        catch (Exception ex)
                        {
                            Log.Write(ex.ToString());
                            if (!parentTransaction)
                            {
                                try { sqlc.Rollback(); } catch { }
                            }
                            if (isThrow)
                                throw;
                            else
                                return new ResultInfo(Result.UnexpectedError, ex.Message, ex);
                        }
                    }
                }

                /// <summary>
                /// Lists the numeric ids of tables named "RV&lt;number&gt;" in one schema.
                /// scheme_name is concatenated directly, so it must carry its trailing dot; null or
                /// "" means the main database. The method returns null, not an empty list, when
                /// none match.
                /// </summary>
                List<long> getRvTables(SQLiteConnection sqlc, string scheme_name)
                {
                    List<long> lst = null;
                    var sql = sfmt.Concat("SELECT name AS value FROM ", scheme_name, "sqlite_master WHERE type='table'");
                    var rc = sqlc.Query<ValueString>(sql);
                    if (rc != null && rc.Count > 0)
                    {
                        foreach (var n in rc)
                        {
                            string str = n.value;

                            // Example: "RV42" yields 42, "RV" is too short, and "RVx" fails the
                            // parse and is skipped.
                            if (str.Length > 2 && str.StartsWith("RV"))
                            {
                                str = str.Substring(2);
                                if (Int64.TryParse(str, out long num))
                                {
                                    if (lst == null)
                                        lst = new List<long>();
                                    lst.Add(num);
                                }
                            }
                        }
                    }
                    return lst;
                }

                /// <summary>
                /// Rebuilds userAttribSheme from the RV tables that the edit and content schemas
                /// hold. When checkEdit is false, the edit schema is ignored.
                /// </summary>
                void fillUserAttribSheme(SQLiteConnection sqlc, bool checkEdit = true)
                {
                    userAttribSheme.Clear();
                    if (isExistUserContent || checkEdit && isExistEdit)
                    {
                        string shemeName = null;
                        if (checkEdit)
                        {
                            shemeName = editShemeName;
                            if (shemeName != null)
                            {
                                var rvTables = getRvTables(sqlc, shemeName);
                                if (rvTables != null)
                                {
                                    foreach (var n in rvTables)
                                        userAttribSheme.Add(n, shemeName);
                                }
                            }
                        }
                        // Content is scanned after edit, and ContainsKey keeps edit's entry on a
                        // clash. Example: edit holds RV7, content holds RV7 and RV9, so 7 maps to
                        // the edit prefix and 9 to "content.".
                        shemeName = userContentShemeName;
                        if (shemeName != null)
                        {
                            var rvTables = getRvTables(sqlc, shemeName);
                            if (rvTables != null)
                            {
                                foreach (var n in rvTables)
                                {
                                    if (!userAttribSheme.ContainsKey(n))
                                        userAttribSheme.Add(n, shemeName);
                                }
                            }
                        }
                    }
                }

                /// <summary>
                /// id атрибута(id userAttrib) 
                /// rvTable таблица с соответствием id объектов и id значений атрибута
                /// valueTable таблица со списком уникальных значений для данного атрибута
                /// </summary>
                public bool getTableName(UserAttrib userAttrib, out string rv_table, out string value_table)
                {
                    // Example: id 7 mapped to "edit." gives "edit.RV7" and "edit.Value7"; in
                    // user-only mode the prefix is "", giving "RV7" and "Value7".
                    if (userAttribSheme.TryGetValue(userAttrib.id, out string str))
                    {
                        var idInt = userAttrib.id.ToString();
                        rv_table = str + "RV" + idInt;
                        value_table = str + "Value" + idInt;
                        return true;
                    }
                    else
                    {
                        rv_table = null;
                        value_table = null;
                        return false;
                    }
                }
                /// <summary>
                /// получить значение атрибута для данного объекта 
                /// </summary>
                private string makeRequestValueBlob(UserAttrib att)
                {
                    // The return value is ignored, so the query is built as if the attribute were
                    // mapped.
                    getTableName(att, out string rv_table, out string value_table);

                    // The single parameter is the object's evvirel_id. The rv row's value_id
                    // selects the matching row in the value table.
                    return "SELECT v.id AS id, v.value AS value"
                        + " FROM " + rv_table + " AS rv"
                        + " INNER JOIN " + value_table + " v"
                        + " ON v.id == rv.value_id"
                        + " WHERE rv.evvirel_id == ?";
                }
                /// <summary>
                /// Returns only the stored value_id for the object, without joining the value
                /// table.
                /// </summary>
                private string makeRequestValueLong(UserAttrib att)
                {
                    getTableName(att, out string rv_table, out string value_table);

                    return "SELECT rv.value_id AS value_id"
                        + " FROM " + rv_table + " AS rv"
                        + " WHERE rv.evvirel_id == ?";
                }

                /// <summary>
                /// Unlike getRvTables, this method appends the dot itself, so callers pass the bare
                /// schema name or null for the main database.
                /// </summary>
                private bool isExistTable(SQLiteConnection sqlc, string scheme_name, string table_name)
                {
                    if (!sfmt.IsNullOrEmpty(scheme_name))
                        scheme_name += ".";
                    var sql = "SELECT name AS value FROM " + scheme_name + "sqlite_master" + " WHERE type='table'"
                    + " AND name=?";
                    var lst = sqlc.Query<ValueString>(sql, table_name);
                    return (lst != null && lst.Count > 0);
                }

                /// <summary>
                /// The table name is used exactly as given, so a caller must include a schema
                /// prefix such as "edit." to create the table in an attached database.
                /// </summary>
                private void createUserTableRV(SQLiteConnection sqlc, string edit_rv_table)
                {
                    // evvirel_id is the primary key of a WITHOUT ROWID table, so each object has
                    // at most one value id per attribute.
                    sqlc.ExecuteScalar<string>("CREATE TABLE "
                        + edit_rv_table
                    + " ("
                        + "'evvirel_id'" + " " + "integer primary key not null" + " ,"
                        + "'value_id'" + " " + "integer"
                    + " ) WITHOUT ROWID"
                    );
                }

                #endregion
            }

        }
    }
}
