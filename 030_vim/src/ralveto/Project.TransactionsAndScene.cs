/*
 * Reads and writes project data kept in a folder-backed SQLite database: transaction helpers,
 * user-property commits, title, scene settings, watermark, scene description, levels and grids,
 * date parameters and folders. Almost every database step runs inside try_transaction_commit or
 * try_transaction_rollback, which lock the shared connection and join a transaction that is
 * already open instead of starting a new one. File-backed content (editor settings, watermark,
 * scene description) is stored as a Content row holding a serialized location; a row owned by the
 * current revision is updated in place, otherwise a new row is inserted for that revision. Scene
 * state is cached in fields that opScene3dStateChange and onScene3dStateChanged invalidate, and
 * the oldest scene description is cached for the life of the object.
 */
using amazon.lib;
using System;
using System.Collections.Generic;
using System.Linq;
using SQLite;
using LitJson;
using System.IO;
using System.Runtime.InteropServices;
using ralveto.db;
using vim;

using Utils = ralveto.Utils;
using Log = amazon.lib.Log;
using IntQueryResultAction = System.Action<System.Collections.Generic.Dictionary<string, string>>;

namespace ralveto
{
public partial class Project
{
    /// <summary>
    /// Commits UserProps first, then ends the commit on the props database of every cad and of
    /// every part of each cad, passing the same ok flag. A failure on any cad or part stops both
    /// loops, but the value returned is the UserProps result only, so per-cad failures are not
    /// reported to the caller.
    /// </summary>
    protected ResultInfo UserPropsCommitEnd(bool ok)
    {
        ResultInfo resres = UserProps.CommitEndImpl(ok);
        if (resres.IsSucceeded)
        {
            // The cad pass runs only when the UserProps commit succeeded; otherwise that failure
            // is returned and no cad database is touched.
            List<Cad> cads = Prj4_GetCads();
            foreach (var c in cads)
            {
                ResultInfo resInfo;
                Props5.DBConnection dbc;

                // OpenForCommit creates no edit database, so a cad without a props database gives a null
                // connection and is skipped instead of failing.
                resInfo = Props5.DBConnection.OpenForCommit(c, update: false, dbc: out dbc);
                if (resInfo.IsOk && dbc != null)
                {
                    resInfo = dbc.CommitEnd(ok);
                    // Each connection is disposed right after its CommitEnd, so at most one props
                    // database is open at a time.
                    dbc.Dispose();
                }
                if (!resInfo.IsOk) break;

                List<CadPart> parts = Prj5_GetCadParts(c.id);
                foreach (var p in parts)
                {
                    resInfo = Props5.DBConnection.OpenForCommit(p, update: false, dbc: out dbc);
                    if (resInfo.IsOk && dbc != null)
                    {
                        resInfo = dbc.CommitEnd(ok);
                        dbc.Dispose();
                    }
                    // This break leaves only the parts loop; the check after the loop carries the
                    // failure out of the cad loop.
                    if (!resInfo.IsOk) break;
                }
                if (!resInfo.IsOk) break;
            }
        }
        return resres;
    }

    public bool IsFolderStorage
    {
        get { return storage is FolderStorage; }
    }
    /// <summary>
    /// Assumes FolderStorage. For other storage the stack trace is logged, the as-cast gives null
    /// and reading dbc throws NullReferenceException, which the transaction helpers catch and turn
    /// into UnexpectedError.
    /// </summary>
    public SQLiteConnection sqliteConnection
    {
        get
        {
            if (!(storage is FolderStorage))
            {
                Log.Write("!(storage is FolderStorage)");
                Log.Write("{0}", Environment.StackTrace);
            }
            return (storage as FolderStorage).dbc;
        }
    }
    
    public string Prj4_FolderPath()
    {
        // Same FolderStorage assumption as sqliteConnection: other storage types throw here.
        return (storage as FolderStorage).folderPath; 
    }

    public string toRelPath(string fullPath)
    {
        // Null or empty input is returned unchanged so callers can pass optional paths straight
        // through.
        if (string.IsNullOrEmpty(fullPath)) return fullPath;
        // A backslash is appended to the project folder before it is passed as the base path.
        return Utils.SafeMakeRelativePath(Prj4_FolderPath() + "\\", fullPath);
    }

    public ResultInfo ClearScheduledTasks()
    {
        // Runs as one committed transaction, so every row update below lands together or not at
        // all.
        return try_transaction_commit((sqlc) =>
        {
            var sqliteTableInfo = sqlc.GetTableInfo<ImportLocal>();
            // GetTableInfo returns the table's columns; a count of zero means the table does not
            // exist, so there is nothing to unschedule.
            if (sqliteTableInfo.Count > 0)
            {

                foreach (var imLoc in sqlc.Table<ImportLocal>())
                {
                    try
                    {
                        // Each row's location blob is deserialized, unscheduled, serialized back
                        // and written with Update.
                        var loc = vim.ImportLocalLocation.Deserialize(imLoc.location);
                        loc.Unschedule();
                        imLoc.location = vim.ImportLocalLocation.SerializeToBytes(loc);
                        sqlc.Update(imLoc);
                    }
                    catch(System.Exception ex)
                    {
                        // A row that fails to deserialize or update is logged and skipped, and the
                        // lambda still returns Ok, so the rows that did work are committed.
                        Log.WriteError(nameof(ClearScheduledTasks), ex);
                    }
                }
            }
            return ResultInfo.Ok;
        });
    }
  
    public ResultInfo ClearSwitchbackLinkLocalTable()
    {
        return try_transaction_commit((sqlc) =>
        {
            var sqliteTableInfo = sqlc.GetTableInfo<SwitchbackLinkLocal>();
            // Either branch leaves an empty table: it is created when missing and emptied when
            // present.
            if (sqliteTableInfo.Count == 0)
                sqlc.CreateTable<SwitchbackLinkLocal>();
            else
                sqlc.DeleteAll<SwitchbackLinkLocal>();
            
            return ResultInfo.Ok;
        });
    }
    public ResultInfo InsertOrReplaceSwitchbackLinkLocal(SwitchbackLinkLocal switchbackLinkLocal)
    {
        return try_transaction_commit((sqlc) =>
        {
            // Creating the table on demand lets the first insert work on a database that never had
            // it.
            var sqliteTableInfo = sqlc.GetTableInfo<SwitchbackLinkLocal>();
            if (sqliteTableInfo.Count == 0)
                sqlc.CreateTable<SwitchbackLinkLocal>();

            // InsertOrReplace overwrites a row with the same primary key instead of failing on the
            // duplicate.
            sqlc.InsertOrReplace(switchbackLinkLocal);
            return ResultInfo.Ok;
        });
    }

    /// <summary>
    /// Runs func inside a transaction and always rolls it back, so it is meant for reads.
    /// Exceptions are logged and mapped to SQLError (with the SQLite result code as text), IOError
    /// or UnexpectedError. When a transaction is already open, func runs inside it and this helper
    /// neither begins nor rolls back, leaving that to the outer owner.
    /// </summary>
    public ResultInfo try_transaction_rollback(Func<SQLiteConnection, ResultInfo> func)
    {
        SQLiteConnection sqlc = null;
        try
        {
            // Reading the connection can throw for non-folder storage; that is reported as
            // UnexpectedError before any lock is taken.
            sqlc = this.sqliteConnection;
        }
        catch (Exception ex0)
        {
            Log.Write(ex0.ToString());
            return new ResultInfo(Result.UnexpectedError, null, ex0);
        }
        // Locking on the connection object serializes all threads that go through these helpers on
        // the same connection.
        lock (sqlc)
        {
            // Captured once, before func runs, so the finally block only undoes a transaction that
            // this call began.
            bool InTransaction = sqlc.IsInTransaction;
            try
            {
                if (!InTransaction)
                    sqlc.BeginTransaction();
                return func.Invoke(sqlc);
            }
            catch (SQLiteException e1)
            {
                Log.Write(e1.ToString());
                return new ResultInfo(Result.SQLError, e1.Result.ToString(), e1);
            }
            catch (System.IO.IOException e2)
            {
                Log.Write(e2.ToString());
                return new ResultInfo(Result.IOError, null, e2);
            }
            catch (Exception e3)
            {
                Log.Write(e3.ToString());
                return new ResultInfo(Result.UnexpectedError, null, e3);

            }
            finally
            {
                if (!InTransaction)
                {
                    try
                    {
                        sqlc.Rollback();
                    }
                    catch { }
                }
            }
        }
    }

    /// <summary>
    /// Runs func in a transaction and commits only when func returns exactly Result.Ok; any other
    /// result, including NoChanges, rolls back. Exceptions roll back the transaction this call
    /// began and are mapped to a ResultInfo. When called inside an open transaction it never
    /// commits or rolls back, so the outer caller decides the outcome.
    /// </summary>
    protected ResultInfo try_transaction_commit(Func<SQLiteConnection, ResultInfo> func)
    {
        SQLiteConnection sqlc = null;
        try
        {
            sqlc = this.sqliteConnection;
        }
        catch (Exception ex0)
        {
            Log.Write(ex0.ToString());
            return new ResultInfo(Result.UnexpectedError, null, ex0);
        }
        lock (sqlc)
        {
            bool InTransaction = sqlc.IsInTransaction;
            try
            {
                if (!InTransaction)
                    sqlc.BeginTransaction();
                ResultInfo res = func.Invoke(sqlc);
                if (!InTransaction)
                {
                    // Example: a lambda that returns new ResultInfo(Result.NoChanges) leaves the
                    // database as it was, because its transaction is rolled back.
                    if (res.res == Result.Ok)
                        sqlc.Commit();
                    else sqlc.Rollback();
                }

                return res;
            }
            catch (SQLiteException e1)
            {
                Log.Write(e1.ToString());
                if (!InTransaction)
                {
                    try
                    {
                        sqlc.Rollback();
                    }
                    catch { }
                }
                // A full-database error goes through ResultInfo.FromException; every other SQLite
                // error becomes SQLError carrying the result code as text.
                if (e1.Result == SQLite3.Result.Full)
                    return ResultInfo.FromException(e1);
                else return new ResultInfo(Result.SQLError, e1.Result.ToString(), e1);
            }
            catch (System.IO.IOException e2)
            {
                Log.Write(e2.ToString());
                if (!InTransaction)
                {
                    try
                    {
                        sqlc.Rollback();
                    }
                    catch { }
                }
                return new ResultInfo(Result.IOError, null, e2);
            }
            catch (Exception e3)
            {
                Log.Write(e3.ToString());
                if (!InTransaction)
                {
                    try
                    {
                        sqlc.Rollback();
                    }
                    catch { }
                }
                // Unlike the rollback helper, this path keeps the exception message in the result.
                return new ResultInfo(Result.UnexpectedError, e3.Message, e3);
            }
        }
    }


    public ResultInfo Prj4_UpdateTitle(string title, bool set_changed = true)
    {
        // The in-memory title is changed only after the stored parameter was written successfully.
        var res = ParamSet(ProjectParamType.title, title);
        if(res.IsOk)
        {
            localParams.title = title;
            // Passing set_changed false stores the title without setting title_changed and without
            // calling do_viewer_branch_changed. The result returned is that of the title write;
            // the title_changed write is not checked.
            if (set_changed)
            {
                ParamSet(ProjectParamType.title_changed, true);
                
                do_viewer_branch_changed(true);
            }
        }
        return res;
    }

    public ResultInfo UpdateAbbreviate(string abbreviate)
    {
        var res = ParamSet(ProjectParamType.abbreviate, abbreviate);
        return res;
    }

    public string GetAbbreviate()
    {
        // Reads the value stored by UpdateAbbreviate under the same parameter key.
        return ParamAsString(ProjectParamType.abbreviate);
    }


    #region Binding


    /// <summary>
    /// Builds a map from node unique_id to tree node over every link location returned by
    /// queryDocumentContentAllLinksCads. Each node's index is set to the number of the response it
    /// came from, and when a unique_id appears more than once the node with the highest number
    /// wins. Nodes with unique_id 0 are left out. The transaction result is not checked, so a
    /// failure yields whatever was collected before it.
    /// </summary>
    Dictionary<ulong, vim.VimedTreeNode> Prj4_GetAllBind3d()
    {
        Dictionary<ulong, vim.VimedTreeNode> lst = new Dictionary<ulong, vim.VimedTreeNode>();

        using (Utils.LogStopwatch.New("Prj4_GetAllBind3d"))
        {
            // The read runs through the rollback helper, so it holds the connection lock and
            // writes nothing.
            ResultInfo resInfo = try_transaction_rollback((dbc) =>
            {
                var responces = queryDocumentContentAllLinksCads();
                if (responces != null)
                {
                    Log.Write("num responces = " + responces.Count);
                    foreach (var resp in responces)
                    {
                        var linkLocation = vim.LinkLocation.Deserialize(resp.location);
                        linkLocation.traverseNodes((node) =>
                        {
                            // The index is set before the comparison below, so duplicates are
                            // compared by response number. Example: unique_id 7 found in responses
                            // numbered 2 and 5 keeps the node from response 5, whatever the order
                            // of the responses.
                            node.index = resp.number;
                            if (node.unique_id != 0)
                            {
                                vim.VimedTreeNode lastLoadedNode;
                                if (lst.TryGetValue(node.unique_id, out lastLoadedNode))
                                {
                                    if (node.index > lastLoadedNode.index)
                                        lst[node.unique_id] = node;
                                }
                                else
                                {
                                    lst.Add(node.unique_id, node);
                                    Log.Write("add node : '{2}' unique_id:{0} source_id:'{1}'       (orig : {3})", node.unique_id, node.source_id, node.display_name, node.transform != null ? node.transform.Orig.ToString() : "");
                                }
                            }
                        }, 99999);
                    }
                }
                return ResultInfo.Ok;
            });

        }
        return lst;
    }
    [Obsolete]
    void Prj4_UpdateAllBind3d()
    {
        // Replaces the whole cached map with a freshly built one.
        bind3dmap = Prj4_GetAllBind3d();
    }

    // obsolete 
    [Obsolete]
    public vim.VimedTreeNode Prj4_GetBind3d(ulong scene_unique_id)
    {
        // Zero is treated as no id and returns null without building the map.
        if (scene_unique_id == 0) return null;
        // The map is built on the first lookup only; later lookups reuse it until
        // Prj4_UpdateAllBind3d runs again.
        if (bind3dmap == null)
            Prj4_UpdateAllBind3d();
        vim.VimedTreeNode node = null;
        bind3dmap.TryGetValue(scene_unique_id, out  node);
        if (node == null)
        {
            Log.WriteOnce(10, "Prj4_GetBind3d : node with unique_id={0} not found", scene_unique_id);
        }
        return node;
    }

    #endregion

    #region Content

    /// <summary>
    /// Returns false on the main branch without writing anything. Every call writes the JSON to a
    /// new GUID-named file under .project in the branch folder. A write error is logged and
    /// returns false without storing a row.
    /// </summary>
    public bool Prj4_UpdateEditorSceneSettingsJson(LitJson.JsonData jData)
    {
        // The main branch is never written from here.
        if (CurrentProjectRevIsMain())
        {
            return false;
        }
        // The relative file name carries a new GUID, so a save never overwrites an earlier
        // settings file.
        var fileName = ".project/" + System.Guid.NewGuid().ToString();
        var filePath = Prj4_FolderPath();
        // Files go into the revision's branch folder when it has one, otherwise straight into the
        // project folder.
        if (!string.IsNullOrEmpty(currentProjectRev.branch_folder))
            filePath = Path.Combine(Prj4_FolderPath(), currentProjectRev.branch_folder);

        try
        {
            var s = LitJson.JsonMapper.ToJson(jData);

            var path = Path.Combine(filePath, fileName);
            Utils.EnsureDirectory(path);
            using (StreamWriter outputFile =
                    File.CreateText(path))
            {
                outputFile.Write(s);
                outputFile.Flush();
            }
        }
        catch (Exception ex)
        {
            Log.Write("ERROR at Prj4_UpdateEditorSceneSettingsJson : [{0}]", ex.Message);
            return false;
        }

        // The location records the relative file name together with the folder it was written to;
        // the serialized bytes are what the transaction compares and stores.
        vim.ItemLocation loc = Utils.LocalItemLocation(fileName, filePath);
        ralveto.db.Content db_settings = new ralveto.db.Content()
        {
            content_type = ralveto.db.ContentType.e_settings,
            project_revision_id = currentProjectRev.id,
        };
        byte[] db_settings_location = vim.ItemLocation.SerializeToBytes(loc);

        // The watermark path is passed on only when settings.watermarkEnabled is true; otherwise
        // null is passed.
        string path_to_watermark = null;
        LitJson.JsonData jSettings;
        if (jData.TryGetValue("settings", out jSettings))
        {
            bool watermarkEnabled;
            if (jSettings.TryGetValue("watermarkEnabled", out watermarkEnabled) && watermarkEnabled)
            {
                jSettings.TryGetValue("watermarkPath", out path_to_watermark);
            }
        }
        // Runs before and outside the settings transaction, and its result is ignored, so the
        // watermark row can change even if the settings write below fails.
        Prj4_UpdateWatermark(path_to_watermark);



        ResultInfo resInfo = try_transaction_commit((dbc) =>
        {
            var responce = queryContent(ralveto.db.ContentType.e_settings);

            if (responce != null)
            {
                var db_settings0 = dbc.Find<ralveto.db.Content>(responce.content_id);

                var location0 = responce.location;
                // Identical location bytes give NoChanges, which try_transaction_commit rolls
                // back.
                if (Utils.IsEquals(location0, db_settings_location))
                {
                    Log.Write("Update e_settings : NoChanges");
                    return new ResultInfo(Result.NoChanges);
                }
                // Only a row owned by the current revision is updated in place; a row from another
                // revision is left alone and a new row is inserted below for this revision.
                if (responce.project_revision_id == currentProjectRev.id)
                {
                    Update(dbc, db_settings0, db_settings_location);
                    return ResultInfo.Ok;
                }
            }

            Insert(dbc, db_settings, System.Guid.NewGuid().ToString("N"), db_settings_location);
            return ResultInfo.Ok;
        });

        // Listeners are notified only when the result counts as succeeded.
        if (resInfo.IsSucceeded)
            opEditorSettingsChanged();
        return resInfo.IsSucceeded;
    }

    /// <summary>
    /// Inserts a new Content row on the given connection without looking for an existing one and
    /// without any lock or transaction of its own, so the caller owns both. The cloud_flag bits are
    /// ORed into the flags the location already has.
    /// </summary>
    public static void saveContent(ralveto.db.ContentType type,
        SQLiteConnection dbc, int project4_revision_id, int cloud_flag, 
        string branchFolder, string fileName)
    {
        vim.ItemLocation loc = Utils.LocalItemLocation(fileName, branchFolder);
        loc.cloud_flags |= cloud_flag;

        ralveto.db.Content docContent = new ralveto.db.Content()
        {
            content_type = type,
            project_revision_id = project4_revision_id,
        };
        byte[] location = vim.ItemLocation.SerializeToBytes(loc);

        Insert(dbc, docContent, System.Guid.NewGuid().ToString("N"), location);
        Log.Write("insertContent '{0}'", type);
        Log.Write("              '{0}'", loc.file_name);

    }


    /// <summary>
    /// Three input cases. A fileName is used as given, relative to the branch folder. With only
    /// path, the file is copied into the branch folder under .project with a GUID name, overwriting
    /// any file of that name. With both empty, nothing is copied and the folder stays the project
    /// folder. Returns false on the main branch, on a copy error, or when the transaction does not
    /// succeed.
    /// </summary>
    public bool Prj4_UpdateContent(string fileName, string path, ralveto.db.ContentType type)
    {
        if (CurrentProjectRevIsMain())
        {
            return false;
        }

        var projectFolderPath = Prj4_FolderPath();

        if (!string.IsNullOrEmpty(path) || !string.IsNullOrEmpty(fileName))
        {
            if (!string.IsNullOrEmpty(currentProjectRev.branch_folder))
                projectFolderPath = Path.Combine(Prj4_FolderPath(), currentProjectRev.branch_folder);

            if (string.IsNullOrEmpty(fileName))
            {
                // The copied file gets a GUID name, so every call with only path produces a new
                // file and a new location.
                fileName = ".project/" + System.Guid.NewGuid().ToString();
                try
                {
                    var newPath = Path.Combine(projectFolderPath, fileName);
                    Utils.EnsureDirectory(newPath);
                    File.Copy(path, newPath, true);
                }
                catch (Exception ex)
                {
                    Log.Write("ERROR at Prj4_UpdateContent[{1}] : [{0}]", ex.Message, type);
                    return false;
                }
            }
        }


        // The source path is passed along with the stored file name and folder.
        vim.ItemLocation loc = Utils.LocalItemLocation(fileName, projectFolderPath, path);
        ralveto.db.Content db_settings = new ralveto.db.Content()
        {
            content_type = type,
            project_revision_id = currentProjectRev.id,
        };
        byte[] db_settings_location = vim.ItemLocation.SerializeToBytes(loc);


        ResultInfo resInfo = try_transaction_commit((dbc) =>
        {
            var responce = queryContent(type);

            if (responce != null)
            {
                var db_settings0 = dbc.Find<ralveto.db.Content>(responce.content_id);

                var location0 = responce.location;
                if (Utils.IsEquals(location0, db_settings_location))
                    return new ResultInfo(Result.NoChanges); // do not save if not changed
                // As with the settings, only a row owned by the current revision is updated; other
                // revisions keep their row and get a new one for this revision.
                if (responce.project_revision_id == currentProjectRev.id)
                {
                    // This update path stores the serialized location even when it has no file
                    // name; the null substitution below applies to inserts only.
                    Update(dbc, db_settings0, db_settings_location);
                    Log.Write("updateContent '{0}'", type);
                    Log.Write("              '{0}'", loc.file_name);

                    return ResultInfo.Ok;
                }
            }
            // A new row with no file name is stored with a null location instead of an empty
            // serialized one.
            if (string.IsNullOrEmpty(loc.file_name))
                db_settings_location = null;
            Insert(dbc, db_settings, System.Guid.NewGuid().ToString("N"), db_settings_location);
            Log.Write("insertContent '{0}'", type);
            Log.Write("              '{0}'", loc.file_name);
            return ResultInfo.Ok;
        });
        return resInfo.IsSucceeded;
    }



    public bool Prj4_UpdateWatermark(string path)
    {
        // With a null or empty path no file is copied, and the row gets either an updated location
        // with no file name or, when a new row is inserted, a null location.
        return this.Prj4_UpdateContent(null, path, ralveto.db.ContentType.e_watermark);

    }

    /// <summary>
    /// Loads the editor settings JSON from the first local file of the e_settings content. Returns
    /// null when there is no content row, no local file, or reading or parsing fails. When
    /// settings.watermarkEnabled is true, watermarkPath is replaced with the full local path of the
    /// stored watermark file.
    /// </summary>
    public LitJson.JsonData Prj4_EditorSceneSettingsJson()
    {
        var content = GetContent(ralveto.db.ContentType.e_settings);
        if (content == null) return null;
        try
        {
            int cnt = 0;
            if (!content.IsLocalExistByIndex(cnt)) return null;
            string file_path = content.FullLocalPathByIndex(cnt);
            byte[] bytes = null;
            // If the read fails and bytes stays null, bytes.Length below throws and the catch
            // returns null, so a failed read always ends in null.
            Utils.TryIO(() =>
            {
                bytes = File.ReadAllBytes(file_path);
            }, nameof(Prj4_EditorSceneSettingsJson),
            true);

            var s = Utils.EncodingUTF8.GetString(bytes, 0, bytes.Length);
            var jData = LitJson.JsonMapper.ToObject(s);

            LitJson.JsonData jSettings;
            if (jData.TryGetValue("settings", out jSettings))
            {
                bool watermarkEnabled;
                if (jSettings.TryGetValue("watermarkEnabled", out watermarkEnabled) && watermarkEnabled)
                {
                    var watermarkContent = GetContent(ralveto.db.ContentType.e_watermark);
                    // A missing watermark row makes the whole method return null, not only drop
                    // the watermark path.
                    if (watermarkContent == null) return null;

                    string watermarksFilePath = watermarkContent.FullLocalPathByIndex(0);
                    // An empty watermark path leaves whatever watermarkPath the stored JSON
                    // already had.
                    if (!string.IsNullOrEmpty(watermarksFilePath))
                    {
                        jSettings["watermarkPath"] = watermarksFilePath;
                        jData["settings"] = jSettings;
                    }
                }
            }

            return jData;
        }
        catch (Exception ex)
        {
            Log.Write("ERROR at Prj4_EditorSceneSettingsJson [{0}]", ex.ToString());

        }
        return null;
    }

    public bool Prj5_EditorSceneSettings_AreShadowsForciblyDisabled()
    {
        // Each missing level (no settings, no lm_settings, no key) gives false, so false is the
        // default.
        var editor_props = Prj4_EditorSceneSettingsJson();
        if (editor_props == null)
        {
            Log.Write("Prj5_EditorSceneSettings_AreShadowsForciblyDisabled : props null");
            return false;
        }

        LitJson.JsonData jLM;
        if (!editor_props.TryGetValue("lm_settings", out jLM))
            return false;

        bool disabled;
        // The key name must match the stored JSON exactly.
        if (!jLM.TryGetValue("areShadowsForciblyDisabled", out disabled))
            return false;
        return disabled;
    }

    public bool Prj5_EditorSceneSettings_AreDoubleSidedMaterialsForsiblyEnabled()
    {
        // Same lookup chain as the shadows flag, defaulting to false at each missing level.
        var editor_props = Prj4_EditorSceneSettingsJson();
        if (editor_props == null)
        {
            Log.Write("Prj4_EditorSceneSettings_AreDoubleSidedMaterialsForsiblyEnabled : props null");
            return false;
        }

        LitJson.JsonData jLM;
        if (!editor_props.TryGetValue("lm_settings", out jLM))
            return false;

        bool enabled;
        // The key name must match the stored JSON exactly.
        if (!jLM.TryGetValue("areDoubleSidedMaterialsForsiblyEnabled", out enabled))
            return false;
        return enabled;
    }

    #endregion Content


    #region Scene
    public SceneDesc Prj4_GetSceneDesc(ralveto.db.ProjectRev projectRev = null)
    {
        // Non-folder storage has no content table to query.
        if (storage as FolderStorage == null)
            return null;

        var responce = queryContent(ralveto.db.ContentType.scene_desc, projectRev);
        // A row with a null location, as stored by Prj4_UpdateSceneDesc for a null desc, reads the
        // same as no row.
        if (responce == null || responce.location == null) return null;
        return new SceneDesc(this, responce);
    }
    // Evaluates only once and caches it.
    public SceneDesc Prj4_GetOldestSceneDesc()
    {
        // A null result is not cached, so the query is repeated until a scene description exists.
        if (oldestSceneDesc != null)
            return oldestSceneDesc;

        if (storage as FolderStorage == null)
            return null;

        var responce = queryContentOldestRevision(ralveto.db.ContentType.scene_desc);
        if (responce == null || responce.location == null)
            return null;
        var temp = new SceneDesc(this, responce);
        oldestSceneDesc = temp;
        return temp;
    }


    /// <summary>
    /// Writes the scene description for projectRev, or for the current revision when none is given.
    /// The main branch, or no revision at all, is refused with SQLError and nothing is written. A
    /// null desc stores a null location, which Prj4_GetSceneDesc then reports as no scene
    /// description.
    /// </summary>
    public ResultInfo Prj4_UpdateSceneDesc(vim.SceneDescContent desc, ralveto.db.ProjectRev projectRev = null)
    {
        if (projectRev == null) projectRev = _currentProjectRev;
        if (projectRev == null || projectRev.branch_type == ProjectBranchType.main)
            return new ResultInfo( Result.SQLError, "currentProjectRevIsMain");

        var desc_content = new ralveto.db.Content() {
                project_revision_id = projectRev.id,
                content_type = ralveto.db.ContentType.scene_desc };

        var content_location = desc!=null? vim.SceneDescContent.SerializeToBytes(desc) : null;
        var versionInfo = new ralveto.db.Responce()
        {
            location = content_location,
            branch_folder = projectRev.branch_folder,
        };

        Log.Write("Prj4_UpdateSceneDesc : [{0}]", desc != null ? LitJson.JsonMapper.ToJson(desc) : "NULL");
        var resInfo = try_transaction_commit((dbc) =>
        {
            var responce = queryContent(desc_content.content_type,projectRev);

            // The in-place update needs a non-null location and the same revision; a row with a
            // null location, or one from another revision, leads to an insert of a new row
            // instead.
            if (responce != null && responce.location!=null)
            {
                var desc_content0 = dbc.Find<ralveto.db.Content>(responce.content_id);
                if (desc_content0.project_revision_id == projectRev.id)
                {
                    Update(dbc, desc_content0, content_location);
                    return ResultInfo.Ok;
                }
            }
            Insert(dbc, desc_content, System.Guid.NewGuid().ToString("N"), content_location);
            return ResultInfo.Ok;
        });
        return resInfo;

    }

    /// <summary>
    /// Parsed lazily under lock(this) and cached until scene3dStateValid is cleared. Returns
    /// Guid.Empty when there is no scene description, the stored GUID string is empty, or it does
    /// not parse, since TryParse sets the out value to Empty on failure.
    /// </summary>
    public Guid Scene3dState
    {
        get
        {
            lock(this)
            {
                if (!scene3dStateValid)
                {
                    scene3dState = Guid.Empty;
                    var sceneDesc = Prj4_GetSceneDesc();
                    if (sceneDesc != null)
                    {
                        if (!string.IsNullOrEmpty(sceneDesc.Data.scene3d_state_guid))
                            Guid.TryParse(sceneDesc.Data.scene3d_state_guid, out scene3dState);

                    }
                    scene3dStateValid = true;
                }
                return scene3dState;
            }
        }
    }

    private ResultInfo opScene3dStateChange(ralveto.db.ProjectRev projectRev = null)
    {
        var currentSceneDesc = Prj4_GetSceneDesc(projectRev);
        var sceneDescContent = currentSceneDesc?.Data;
        // With no stored description, a new one is started with apply_project_location set.
        if (sceneDescContent == null)
        {
            sceneDescContent = new vim.SceneDescContent()
            {
                apply_project_location = true,
            };
        }

        // Cleared before the write, so the next read of Scene3dState reloads from the database
        // whatever the write result.
        scene3dStateValid = false;
        // A fresh GUID each call marks the 3D scene state as changed.
        sceneDescContent.scene3d_state_guid = System.Guid.NewGuid().ToString();
        var resInfo = Prj4_UpdateSceneDesc(sceneDescContent, projectRev);
        Log.Write("opScene3dStateChange : [{0}]", resInfo.ToString());
        return resInfo;
    }
    private void onScene3dStateChanged()
    {
        // Invalidates the cached state so the next Scene3dState read reloads it.
        scene3dStateValid = false;
    }
    #endregion

    /// <summary>
    /// Finds the first node, across all cads, whose unique_id equals sceneUniqueId, opens that
    /// node's local database read-only and returns its levels with adjusted elevations and its
    /// grids unchanged. Returns true when a node was found, even if the lists are empty, and false
    /// with both outputs null otherwise.
    /// </summary>
    public bool Prj5_GetSceneLevelsAndGrids(ulong sceneUniqueId,
        out List<vim.LevelDef> levels, out List<vim.GridDef> grids)
    {
        List<vim.LevelDef> levels_ = null;
        List<vim.GridDef> grids_ = null;

        var sceneDesc = Prj4_GetSceneDesc();

        foreach (var cad in Prj4_GetCads())
        {
            if (cad.link == null || cad.link.root == null)
                continue;

            var cadBasePoints = cad.BasePoints;
            var cadTransform = new vim.Transform_d(cad.link.root.transform);

            float farOffsetY;
            vim.SceneDescContent sceneDescContent;
            // When the scene applies the project location, its elevation becomes the survey offset
            // used in the no-base-point branch, and ApplyProjectLocationAsFarOffset runs on the
            // cad root transform before that transform is read below.
            if (sceneDesc != null && sceneDesc.Data.apply_project_location)
            {
                sceneDescContent = sceneDesc.Data;
                farOffsetY = (float)sceneDescContent.project_location.Elevation;
                sceneDescContent.ApplyProjectLocationAsFarOffset(cadTransform, true);
            }
            else
            {
                sceneDescContent = null;
                farOffsetY = 0;
            }

            // The callback returns false on the match to stop traversal; a false result from
            // traverseNodes is treated as found and ends the cad loop.
            if (!cad.link.traverseNodes((node) =>
            {
                if (node.unique_id != sceneUniqueId)
                    return true;

                var transform = new vim.Transform_d(node.transform);
                if (sceneDescContent != null)
                {
                    sceneDescContent.ApplyProjectLocationAsFarOffset(transform, true);
                }

                // The database file is chosen by the node's index.
                var localPath = cad.property.FullLocalPathByIndex(node.index);

                using (var sqlite = new SQLiteConnection(localPath, SQLiteOpenFlags.ReadOnly, true))
                {
                    levels_ = new List<vim.LevelDef>();
                    grids_ = new List<vim.GridDef>();
                    var q = sqlite.Table<ralveto.db.LevelGridData>();
                    foreach (var v in q)
                    {
                        // Level objects are read from the table, adjusted in place and added to
                        // the output list.
                        foreach (var lvl in v.levels.levels)
                        {
                            double elevation = (double)lvl.elevation;
                            if (cadBasePoints != null)
                            {
                                var surveyPoint = cadBasePoints.survey_point;
                                var basePoint = cadBasePoints.project_base_point;
                                var farOffset = cadTransform.Orig.y;

                                // Example: level elevation 3, cad root Orig.y 10, base point y 2,
                                // survey elevation 12 gives elevation 13, offsetToBase -12 and
                                // offsetToSurvey 2.
                                elevation += farOffset;
                                lvl.offsetToBase = (float) (-basePoint.y - farOffset);
                                lvl.offsetToSurvey = (float)(surveyPoint.Elevation - farOffset);
                            }
                            else
                            {
                                // apply project_location to transform
                                var identityTransform = vim.Transform_d.CreateIdentity();
                                var res = vim.Transform_d.RelToAbs(identityTransform, transform);
                                var farOffset = transform.Orig.y;
                                // Here the node's own transform is used. Example: level elevation
                                // 3 and node Orig.y 10 give elevation 13 and offsetToBase -10,
                                // that is minus the far offset.
                                elevation += farOffset;

                                // This must run before lvl.elevation is overwritten below, since
                                // it subtracts the new value from the original one.
                                lvl.offsetToBase = (float)(lvl.elevation - elevation);
                                lvl.offsetToSurvey = farOffsetY;
                            }

                            lvl.elevation = (float)elevation;
                            levels_.Add(lvl);
                        }
                        // not changed 
                        foreach (var grid in v.grids.grids)
                        {
                            grids_.Add(grid);
                        }
                    }
                }
                return false;
            }, 99999))
                break;
        }

        levels = levels_;
        grids = grids_;
        // True exactly when the matching node was reached, since both lists are created together
        // there.
        return (levels != null || grids != null);
    }


    #region Dynamic properties


    public System.DateTime LastDateLoadFullCache
    {
        get
        {
            return ParamAsDateTime(ProjectParamType.lastDateLoadFullCache);
        }
        set
        {
            // The value is stored first; listeners are called later on the main thread, not during
            // the setter.
            ParamSet(ProjectParamType.lastDateLoadFullCache, value);
            if (OnLastDateLoadFullCache != null)
                vim.MainThreadActions.Add(()=> {
                    // Checked again when the queued action runs, because the handler may have been
                    // removed or the project disposed in between.
                    if (OnLastDateLoadFullCache != null && !IsDisposed)
                        OnLastDateLoadFullCache(this);
                });
        }
    }

    public System.DateTime LastDateUpdateDB
    {
        get
        {
            return ParamAsDateTime(ProjectParamType.lastDateUpdateDB);
        }
        set
        {
            // Same pattern as LastDateLoadFullCache: store, then notify on the main thread if
            // still subscribed and not disposed.
            ParamSet(ProjectParamType.lastDateUpdateDB, value);
            if (OnLastDateUpdateDB != null)
                vim.MainThreadActions.Add(() => {
                    if (OnLastDateUpdateDB != null && !IsDisposed)
                        OnLastDateUpdateDB(this);
                });
        }
    }
    #endregion

    /// <summary>
    /// Lists folder documents that have a path location, reusing cached Folder objects so repeated
    /// calls return the same instances and caching any new ones. Rows with a null location are
    /// skipped. The transaction result is ignored, so an error yields a partial or empty list.
    /// </summary>
    public List<Folder> GetFolders()
    {
        List<Folder> lst = new List<Folder>();
        try_transaction_rollback((dbc) =>
        {
            var objs = queryDocuments(DocumentType.folder, DocumentContentType.path);
            if (objs != null)
            {
                foreach (var d in objs)
                {
                    if(d.location!=null)
                    {
                        var doc = documentsCacheGet(d.external_uuid);
                        if (doc != null)
                        {
                            // A cached document that is not a Folder is added as null by the
                            // as-cast.
                            lst.Add(doc as Folder);
                        }
                        else
                        {
                            Folder v = new Folder(this, d);
                            lst.Add(v);

                            documentsCacheAdd(d.external_uuid, v);
                        }
                    }
                }
            }
            return ResultInfo.Ok;
        });
        return lst;
    }

    public Folder GetFolder(string external_uuid, ralveto.db.ProjectRev revision = null)
    {
        var rev = currentProjectRev;
        // The cache is used only for the current revision; a given revision always goes to the
        // database and leaves the cache entry as it is.
        if (revision == null)
        {
            var doc = documentsCacheGet(external_uuid);
            if (doc != null)
            {
                return doc as Folder;
            }
        }
        else rev = revision;

        Folder result = null;
        // Runs in the rollback helper, so nothing is written; result stays null when the document
        // is not found or has no location.
        try_transaction_rollback((dbc) =>
        {
            var d = queryDocumentContentExternal(external_uuid, DocumentContentType.path, rev);
            if (d != null && d.location != null)
            {
                Folder v = new Folder(this, d);
                result = v;
                // Only current-revision lookups fill the cache, matching the read rule above.
                if (revision == null)
                    documentsCacheAdd(d.external_uuid, v);
                return ResultInfo.Ok;
            }
            return ResultInfo.Ok;
        });
        return result;
    }


}
}
