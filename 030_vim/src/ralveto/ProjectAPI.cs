/*
 * Manages a project's revision branches kept in an SQLite database. It creates branch revision
 * rows, with a folder on disk for every type except viewer, and deletes a branch's rows and
 * folder. It also advances the viewer branch to the newest main revision number and restores an
 * earlier main revision into a fresh viewer branch. Every table access runs in a callback passed
 * to try_transaction_commit or try_transaction_rollback, and switching the in-memory
 * _currentProjectRev is followed by updateLocalParams. Whether the viewer branch holds edits is
 * computed by is_viewer_branch_changed, cached in viewer_branch_changed and published through the
 * static OnViewerBranchChanged event.
 */
using amazon.lib;
using SQLite;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using static ralveto.Utils;
using ralveto;
using vim;

namespace ralveto
{
    /// <summary>
    /// The main class for managing a project.
    /// </summary>
    public partial class Project : IDisposable
    {
        /// <summary>
        /// Receives the viewer-changed flag. UpdateViewerBranchChanges raises it on every call,
        /// while do_viewer_branch_changed raises it only when the cached flag actually flips.
        /// </summary>
        public static Action<bool> OnViewerBranchChanged;

        CDEsCache _cdesCache;

        #region Keywords

        /// <summary> 
        /// File extension of a project.
        /// </summary>
        public const string Extension = ".vimproj";
        /// <summary> 
        /// Extension of screenshot images.
        /// </summary>
        public const string ScreenshotExtension = ".jpg";

        /// <summary>
        /// Name of the project folder.
        /// </summary>
        public const string ProjectFolder = "project";

        /// <summary>
        /// Name of the CAD folder.
        /// </summary>
        public const string CadsFolder = ".cad";

        #endregion

        public const int CACHE_FORMAT = 501;

        #region ProjectClosed Action

        public static Action<ProjectReference> ProjectClosed;

        #endregion

        /// <summary>
        /// Used in dispose pattern.
        /// </summary>
        protected bool _disposed = false;
        /// <summary>
        /// Reference describing the project.
        /// </summary>
        protected ProjectReference projectReference = null;

        Storage _storage = null;

        protected Project.DB data = null;

        #region Shared Data Events

        #region Project Events

        /// <summary>
        /// These events are static, so one subscriber list is shared by every Project instance, and
        /// a field stays null until something subscribes.
        /// </summary>
        public static Action<ViewPoint> OnHomeViewPointChanged;
        public static Action OnEditorSettingsChanged;
        public static Action OnViewerSceneChanged;
        public static Action OnTrumbChanged;
        public static Action<List<IDocument>> OnDocumentListAdded;
        public static Action<List<IDocument>> OnDocumentListRemoved;
        public static Action<List<DocumentChange>> OnDocumentListChanged;
        public static Action<List<IDocument>> OnDocumentListClosed;
        #endregion

        #region UserProps Events

        public static Action OnUserPropsInserted;
        public static Action OnUserPropsUpdated;
        public static Action OnUserPropsDeleted;
        bool _userPropsInserted;
        bool _userPropsUpdated;
        bool _userPropsDeleted;
        bool _editorSettingsChanged;
        bool _viewerSceneChanged;
        bool _trumbChanged;

        private bool _documentsCacheHomeViewPointChanged = false;
        private List<IDocument> _documentsCacheAdded = null;
        private List<IDocument> _documentsCacheRemoved = null;
        private List<DocumentChange> _documentsCacheChanged = null;
        Action doDocumentsCacheAction;

        private bool documents_cache_viewpoints_valid = false;
        private bool documents_cache_sheets_valid = false;

        #endregion

        #region Bind3D

        /// <summary>
        /// Raised when the external links change.
        /// </summary>
        public static Action<vim.ProjectExternalLinks> OnExternalLinksChanged;

        #endregion

        #endregion

        #region Thumbnails

        /// <summary>
        /// Directory for saving thumbnail images.
        /// </summary>
        public const string ThumbnailDir = ".thumbnails";

        /// <summary>
        /// Directory for the local copy.
        /// </summary>
        protected const string LocalCopyDir = ".localcopy/";

        #endregion

        #region Project Parameters

        ProjectParams localParams;
        ProjectParams localParamsCopy;

        ralveto.db.ProjectRev __currentProjectRev;

        bool _currentProjectRev_isSelected = false;

        #endregion

        // Default, exported user props file
        const string ExportFileIdent = "UserProperties";
        /// <summary>
        /// Major and minor version written with ExportFileIdent for the exported user properties
        /// file.
        /// </summary>
        const int ExportFileVersionMajor = 1;
        const int ExportFileVersionMinor = 0;
        private Dictionary<ulong, vim.VimedTreeNode> bind3dmap;

        #region Scene 3D API

        SceneDesc oldestSceneDesc;
        Guid scene3dState;
        bool scene3dStateValid;
        public static Action<Project> OnLastDateLoadFullCache;
        public static Action<Project> OnLastDateUpdateDB;

        /// <summary>
        /// Assigns the 3D binding.
        /// </summary>
        /// <param name="bind"></param>
        public void SetBind3D(Bind3D bind)
        {
            bind3D = bind;
        }

        /// <summary>
        /// Updates the local coordinate system and the sheet transforms after the scene builder opens.
        /// </summary>
        public void OnSceneBuilderAfterOpen()
        {
            vim.Marker.api.UpdateLocalCoordSystem();
            UpdateSheetsTransform();
        }

        /// <summary>
        /// Updates the local coordinate system and the sheet transforms before the scene builder closes.
        /// </summary>
        public void OnSceneBuilderBeforeClose()
        {
            vim.Marker.api.UpdateLocalCoordSystem();
            UpdateSheetsTransform();
        }

        /// <summary>
        /// Updates the local coordinate system, the sheet transforms and the 3D scene state after the scene links moved.
        /// </summary>
        public void OnSceneLinksMoved()
        {
            // Unlike the scene builder open and close handlers, moving scene links also reports a
            // 3D scene state change after the coordinate system and sheet transforms are
            // refreshed.
            vim.Marker.api.UpdateLocalCoordSystem();
            UpdateSheetsTransform();
            opScene3dStateChange(null);
        }

        #endregion

        // =========================================
        public bool IsViewerBranchChanged()
        {
            // Returns the cached flag without recomputing it, so it is only as fresh as the last
            // UpdateViewerBranchChanges or do_viewer_branch_changed call.
            return viewer_branch_changed;
        }

        /// <summary>
        /// Recomputes the flag from the database and raises OnViewerBranchChanged even when the
        /// value is the same as before, so listeners always get a refresh.
        /// </summary>
        public void UpdateViewerBranchChanges()
        {
            documents_cache_enabled = true;      // enable the cache if it hasn't been

            bool changed = is_viewer_branch_changed();
            viewer_branch_changed = changed;
            OnViewerBranchChanged?.Invoke(changed);
        }

        /// <summary>
        /// Only a real change of the cached flag raises the event. Calling it with no argument
        /// marks the viewer branch as changed.
        /// </summary>
        void do_viewer_branch_changed(bool changed = true)
        {
            if (viewer_branch_changed != changed)
            {
                viewer_branch_changed = changed;
                OnViewerBranchChanged?.Invoke(changed);
            }
        }

        /// <summary>
        /// Always false for the main branch and for the viewer branch of a local project.
        /// </summary>
        /// <returns></returns>
        public bool is_viewer_branch_changed()
        {
            // A current revision must be set, because its branch type is read straight away. For
            // example, on a non-local project with a viewer branch, no title or home viewpoint
            // change, unchanged user props and no rows in the three content tables, IsEmptyBranch
            // returns true and this method returns false.
            var cur = currentProjectRev;
            if (cur.branch_type == db.ProjectBranchType.main)
                return false;

            if (IsLocal && cur.branch_type == db.ProjectBranchType.viewer)
                return false;

            // check metadata changes before testing the resource tables
            if (ParamAsBool(db.ProjectParamType.title_changed))
                return true;
            if (ParamAsBool(db.ProjectParamType.home_viewpoint_changed))
                return true;

            if (UserProps.IsChanged)
                return true;

            // Reports a change only when the branch owns at least one Content, DocumentContent or
            // DocumentPartContent row.
            return !IsEmptyBranch(cur);
        }

        /// <summary>
        /// Creates a revision branch of the given type.
        /// </summary>
        /// <param name="branchType"></param>
        /// <param name="isChangeCurrent"></param>
        /// <param name="useMainLastRevision"></param>
        public bool CreateRevisionBranch(ralveto.db.ProjectBranchType branchType, bool isChangeCurrent = true, bool useMainLastRevision = true)
        {
            // Only non-main branches can be created here, so a request for main returns false
            // without touching the database.
            if (branchType == ralveto.db.ProjectBranchType.main)
                return false; // a main branch is never created here

            // The base revision starts as the current one. With useMainLastRevision it is replaced
            // by the row stored under last_revision_id, where 0 means nothing is recorded and the
            // current revision is kept. If Find returns no row, main_revision becomes null and the
            // new branch gets defaults.
            ralveto.db.ProjectRev main_revision = _currentProjectRev;

            if (useMainLastRevision)
            {
                try_transaction_rollback((dbc) =>
                {
                    var last_rev_id = ParamAsInt(db.ProjectParamType.last_revision_id);
                    if (last_rev_id != 0)
                        main_revision = dbc.Find<db.ProjectRev>(last_rev_id);
                    return ResultInfo.Ok;
                });
            }

            if (main_revision != null)
            {
                // Versions are compared as strings with String.Compare, not as numbers. A base
                // whose project_version sorts before ProjectParams.ClassVersion blocks branching.
                if (String.Compare(main_revision.project_version, ProjectParams.ClassVersion) < 0)
                {
                    Log.Write("CreateRevisionBranch : old project version : {0}", main_revision.project_version);
                    return false;
                }

                // If the base revision already has the requested branch type, no new row is
                // created and the call succeeds.
                if (main_revision.branch_type == branchType)
                    return true;
            }

            // The 32-hex-digit uuid identifies the new row and seeds the folder name. Viewer
            // branches keep a null folder, which DeleteBranch later skips through its
            // IsNullOrEmpty check.
            var uuid = Guid.NewGuid().ToString("N");
            string folderName = null;
            if (branchType != ralveto.db.ProjectBranchType.viewer)
            {
                folderName = (".branch_" + vim.Hash.Long(uuid, 0).ToString());
                try
                {
                    // A leftover folder with the same name is removed recursively so the branch
                    // starts empty. Any IO exception is logged and returns false before any
                    // database row is written.
                    string fullName = Path.Combine(Prj4_FolderPath(), folderName);
                    if (Directory.Exists(fullName))
                        Directory.Delete(fullName, true);
                    Directory.CreateDirectory(fullName);
                }
                catch (Exception e)
                {
                    Log.Write(e.ToString());
                    return false;
                }
            }

            // The new row copies the version, home viewpoint and number from the base revision.
            // Without a base it gets ClassVersion, a null viewpoint and number 0, and its creation
            // time is stored in UTC.
            var res = try_transaction_commit((dbc) =>
            {
                db.ProjectRev new_rev = new db.ProjectRev
                {
                    uuid = uuid,
                    branch_type = branchType,
                    branch_folder = folderName,
                    author = vim.UserInfo.CurrentUserEMail,
                    created = DateTime.Now.ToUniversalTime(),
                    project_version = main_revision == null ? ProjectParams.ClassVersion : main_revision.project_version,
                    home_viewpoint_uuid = main_revision == null ? null : main_revision.home_viewpoint_uuid,
                    number = main_revision == null ? 0 : main_revision.number
                };
                dbc.Insert(new_rev);

                // create corresponding slice for the branch types with autonomous resource queries
                if (branchType == ralveto.db.ProjectBranchType.viewer || branchType == ralveto.db.ProjectBranchType.import)
                    revisionSliceCreate(dbc, new_rev);

                // When isChangeCurrent is set, the new branch becomes the current revision and
                // local parameters are reloaded. GetViewerRevision passes false, so a viewer
                // created on demand leaves the current revision alone.
                if (isChangeCurrent)
                {
                    _currentProjectRev = new_rev;
                    updateLocalParams();
                }
                return ResultInfo.Ok;
            });
            return res.IsOk;
        }

        public void ForceUpdateViewerScene()
        {
            opViewerSceneChanged(false, true);
        }

        /// <summary>
        /// Update Viewer revision branch
        /// </summary>
        /// <returns></returns>
        public bool UpdateViewerRevizionBranch(bool documentsCacheApplyChanges = true)
        {
            // from_number keeps the viewer's number from before the update, so the document cache
            // can be replayed from the first newer revision.
            bool changed = false;
            int from_number = 0;

            var res = try_transaction_commit((dbc) =>
            {
                var last_main_revision_id = ParamAsInt(db.ProjectParamType.last_revision_id);
                var last_main_revision = dbc.Find<db.ProjectRev>(last_main_revision_id);
                if (last_main_revision == null)
                    return new ResultInfo(Result.UnexpectedError, "last_main_revision == null");
                // Only the first viewer row is used, because the lookup takes the first match.
                var viewer_revision = dbc.Table<db.ProjectRev>().FirstOrDefault(row => row.branch_type == db.ProjectBranchType.viewer);
                if (viewer_revision == null)
                    return new ResultInfo(Result.UnexpectedError, "viewer_revision == null");

                from_number = viewer_revision.number;

                // The viewer already matches main, so the call succeeds with changed left false
                // and no cache work is done.
                if (from_number == last_main_revision.number)
                    return ResultInfo.Ok;

                viewer_revision.number = last_main_revision.number;

                // The in-memory current revision is swapped for the updated row so it carries the
                // new number.
                if (_currentProjectRev != null &&
                    _currentProjectRev.branch_type == ralveto.db.ProjectBranchType.viewer)
                {
                    _currentProjectRev = viewer_revision;
                    updateLocalParams();
                }

                changed = true;
                dbc.Update(viewer_revision);

                // The viewer's slice is rebuilt for its new number inside the same transaction as
                // the row update.
                revisionSliceCreate(dbc, viewer_revision);

                return ResultInfo.Ok;
            });

            if (!res.IsOk)
            {
                Log.Write("UpdateViewerRevizionBranch : !res.IsOk : " + res.info);
                return false;
            }
            if (!changed)
                return true;

            // Example: the viewer is at 5 and main is at 8, so the number becomes 8 and the cache
            // is updated from revision 6 onward. Callers can pass false to skip this step.
            if (documentsCacheApplyChanges)
                DocumentsCacheApplyChangesAfterUpdate(from_number + 1);

            return true;
        }

        /// <summary>
        /// Main branches and the viewer branch of a local project count as empty without any query,
        /// matching the early returns in is_viewer_branch_changed.
        /// </summary>
        bool IsEmptyBranch(ralveto.db.ProjectRev cur)
        {
            if (cur.branch_type == ralveto.db.ProjectBranchType.main)
                return true;

            if (IsLocal && cur.branch_type == ralveto.db.ProjectBranchType.viewer)
                return true;

            // empty starts false and is set only after all three counts find nothing. An early
            // return on the first table with rows, or a failed query, therefore reports the branch
            // as not empty.
            bool empty = false;
            var res = try_transaction_rollback((dbc) =>
            {
                var q1 = dbc.Table<db.Content>().Where(row => row.project_revision_id == cur.id);
                if (q1 != null && q1.Count() > 0)
                    return ResultInfo.Ok;
                var q2 = dbc.Table<db.DocumentContent>().Where(row => row.project_revision_id == cur.id);
                if (q2 != null && q2.Count() > 0)
                    return ResultInfo.Ok;
                var q3 = dbc.Table<db.DocumentPartContent>().Where(row => row.project_revision_id == cur.id);
                if (q3 != null && q3.Count() > 0)
                    return ResultInfo.Ok;

                empty = true;
                return ResultInfo.Ok;
            });

            return empty;
        }

        /// <summary>
        /// Deletes the rows created in the given branch and the branch folder.
        /// </summary>
        /// <param name="cur"></param>
        public bool DeleteBranch(db.ProjectRev cur, bool deleteBranchRecord = true)
        {
            // The main branch is never deleted, and asking for it reports success.
            if (cur.branch_type == ralveto.db.ProjectBranchType.main)
                return true;

            var res = try_transaction_commit((dbc) =>
            {
                // The slice is dropped only together with the revision row. With
                // deleteBranchRecord false, the branch's content rows go but its ProjectRev row
                // and slice stay.
                if (deleteBranchRecord)
                    revisionSliceDrop(dbc, cur);

                // Rows are removed in this order: Content and DocumentContent rows of the
                // revision, then the documents it created, then part contents and the parts it
                // created, and last the revision row. Content rows go through the Delete helper,
                // while documents and parts are deleted by id.
                var q1 = dbc.Table<db.Content>().Where(row => row.project_revision_id == cur.id);
                if (q1 != null)
                    foreach (var row in q1)
                        Delete(dbc, row);
                var q2 = dbc.Table<db.DocumentContent>().Where(row => row.project_revision_id == cur.id);
                if (q2 != null)
                    foreach (var row in q2)
                        Delete(dbc, row);
                var q3 = dbc.Table<db.Document>().Where(row => row.created_project_revision_id == cur.id);
                if (q3 != null)
                    foreach (var row in q3)
                        dbc.Delete<db.Document>(row.id);

                var q4 = dbc.Table<db.DocumentPartContent>().Where(row => row.project_revision_id == cur.id);
                if (q4 != null)
                    if (q4 != null)
                        foreach (var row in q4)
                            Delete(dbc, row);
                var q5 = dbc.Table<db.DocumentPart>().Where(row => row.created_project_revision_id == cur.id);
                if (q5 != null)
                    foreach (var row in q5)
                        dbc.Delete<db.DocumentPart>(row.id);

                if (deleteBranchRecord)
                    dbc.Delete<db.ProjectRev>(cur.id);
                return ResultInfo.Ok;
            });
            if (!res.IsOk)
                return false;

            // The folder is removed only after the database work succeeded. A failure here is
            // logged but the method still returns true.
            if (!String.IsNullOrEmpty(cur.branch_folder))
            {
                try
                {
                    string fullName = Path.Combine(Prj4_FolderPath(), cur.branch_folder);
                    if (Directory.Exists(fullName)) Directory.Delete(fullName, true);
                }
                catch (Exception e) { Log.Write(e.ToString()); }
            }

            return true;
        }

        /// <summary>
        /// Deletes all branches of the given type.
        /// </summary>
        /// <param name="branchType"></param>
        /// <returns></returns>
        public bool DeleteBranches(db.ProjectBranchType branchType)
        {
            // Each matching branch is removed through DeleteBranch, and the first failure stops
            // the loop with SQLError. Passing main deletes nothing, because DeleteBranch returns
            // true for main.
            var res = try_transaction_commit((dbc) =>
            {
                var q = dbc.Table<db.ProjectRev>().Where(row => row.branch_type == branchType);

                if (q != null)
                    foreach (var row in q)
                    {
                        if (!DeleteBranch(row))
                            return new ResultInfo(Result.SQLError, null);
                    }
                return ResultInfo.Ok;
            });

            return res.IsOk;
        }

        static bool AuthorIsCurrentUser(string author)
        {
            return vim.UserInfo.IsUserEmailSameAsCurrent(author);
        }

        // ==============================================================

        #region Move Import To Viewer

        ResultInfo GetImportRevision(int import_revision_id, out ralveto.db.ProjectRev importRev)
        {
            // Fails with WrongParameters when the id is unknown or names a non-import revision.
            // The out value is null whenever the result is not Ok.
            ralveto.db.ProjectRev importRev_local = null;
            var res = try_transaction_rollback((dbc) =>
            {
                importRev_local = dbc.Find<ralveto.db.ProjectRev>(import_revision_id);
                return ResultInfo.Ok;
            });

            if (importRev_local == null || importRev_local.branch_type != db.ProjectBranchType.import)
            {
                res = new ResultInfo(Result.WrongParameters, null);
            }

            importRev = res.IsOk ? importRev_local : null;
            return res;
        }

        ResultInfo GetViewerRevision(out ralveto.db.ProjectRev viewerRev)
        {
            // A missing viewer branch is created without becoming current, then read again with
            // First. At that point the row is expected to exist, so First throws if it still does
            // not.
            ralveto.db.ProjectRev viewerRev_local = null;
            var res = try_transaction_rollback((dbc) =>
            {
                viewerRev_local = dbc.Table<ralveto.db.ProjectRev>().Where(row => row.branch_type == db.ProjectBranchType.viewer).FirstOrDefault();
                if (viewerRev_local == null)
                {
                    // create viewer if not exist
                    if (!CreateRevisionBranch(ralveto.db.ProjectBranchType.viewer, false))
                    {
                        return new ResultInfo(Result.SQLError, null);
                    }
                    viewerRev_local = dbc.Table<ralveto.db.ProjectRev>().Where(row => row.branch_type == db.ProjectBranchType.viewer).First();
                }
                return ResultInfo.Ok;
            });
            viewerRev = res.IsOk ? viewerRev_local : null;
            return res;
        }
        /// <summary>
        /// Both revisions are resolved before any move work. A failed import lookup returns before
        /// the viewer lookup, but the viewer lookup itself may already create a viewer branch. The
        /// stopwatch scope closes after Execute returns.
        /// </summary>
        public ResultInfo MoveImportToViewer(vim.MoveImportToViewerArgs moveImportToViewerArgs, bool updateScene = true)
        {
            // Get data for operation from database
            ResultInfo res = GetImportRevision(moveImportToViewerArgs.import_revision_id, out var importRev);
            if (!res.IsOk)
                return  res;

            res = GetViewerRevision(out var viewerRev);
            if (!res.IsOk)
                return res;

            using (new Utils.LogStopwatch("moveImportToViewer"))
            {
                return Project.MoveImportToViewerLogic.Execute(this, importRev, viewerRev, moveImportToViewerArgs, updateScene);
            }
        }

        /// <summary>
        /// Resolves the revisions the same way as MoveImportToViewer, creating a missing viewer
        /// branch, but hands off to SaveSchedulerSettings instead of Execute.
        /// </summary>
        public ResultInfo SaveSchedulerSettings(vim.MoveImportToViewerArgs moveImportToViewerArgs)
        {
            // Get data for operation from database
            ResultInfo res = GetImportRevision(moveImportToViewerArgs.import_revision_id, out ralveto.db.ProjectRev importRev);
            if (!res.IsOk)
                return res;

            res = GetViewerRevision(out ralveto.db.ProjectRev viewerRev);
            if (!res.IsOk)
                return res;

            using (new Utils.LogStopwatch("saveSchedulerSettings"))
            {
                return Project.MoveImportToViewerLogic.SaveSchedulerSettings(this, importRev, viewerRev, moveImportToViewerArgs);
            }
        }

        #endregion

        #region Restore Revision From Main Branch To Viewer Branch

        public ResultInfo RestoreRevision(int rev_number)
        {
            ralveto.db.ProjectRev cur = _currentProjectRev;

            // Restoring is allowed only while the viewer branch is current. A null current
            // revision throws here.
            if (cur.branch_type != db.ProjectBranchType.viewer)
                return new ResultInfo(Result.WrongParameters, null);

            var res = try_transaction_commit((dbc) =>
            {
                // The target revision is found by its number alone, taking the first match.
                db.ProjectRev rev = dbc.Table<db.ProjectRev>().Where(row => row.number == rev_number).FirstOrDefault();
                if (rev == null)
                    return new ResultInfo(Result.NotExists, null);

                #region restore rows with last_revision_id == rev.id
                // For each table in Schema.dateRevisionTableList, the query takes rows written by
                // the main revision numbered rev_number that are also that id's newest main
                // version at or below rev_number. It skips ids the viewer revision with that
                // number has written, and in unit_properties only ids with the type filter count
                // as written. REPLACE INTO writes the taken rows back over the same ids, and GROUP
                // BY keeps one row per id.
                foreach (var t in ralveto.Schema.dateRevisionTableList)
                {
                    string sql = String.Format("SELECT t.* FROM main.{0} as t " +
                        "WHERE t.project_revision_id IN " +   // last_revision_id in the right revision
                            "(SELECT id FROM main.{1} WHERE number = {2} AND branch_type = ?) " +   //last_revision_id in the right revision

                        "AND id NOT IN (" +                     // prev original row should not exist now,
                            "SELECT id FROM main.{0} as t WHERE " +     // TABLE
                            "t.project_revision_id IN " +   // creation revision in right one projrect_viewer
                            "(SELECT id FROM main.{1} WHERE number = {2} AND branch_type = ?) " +(t == "unit_properties" ? "AND t.type = 222" : "") +  // REV_TABLE, rev_number

                        ") AND t.project_revision_id IN " +   //last_revision_id in the right revision
                             "(SELECT id FROM main.{1} WHERE number <= {2} AND branch_type = ?) " +   //last_revision_id less then rev

                            "AND t.project_revision_id IN (SELECT MAX(project_revision_id) FROM main.{0} as s WHERE " +
                                "t.id == s.id AND " +
                                "project_revision_id IN " +   //last_revision_id in the right revision
                            "(SELECT id FROM main.{1} WHERE number <= {2} AND branch_type = ?))",   //last_revision_id less then rev
               t, Schema.RevisionTable, rev_number);

                    string sql_insert = "REPLACE INTO main." + t + " " + sql + " GROUP BY t.id";
                    // The four ? placeholders bind in order as main, viewer, main, main. Table
                    // names and rev_number are formatted into the text directly. For example,
                    // rev_number 3 selects main revision ids numbered 3 or up to 3 and the viewer
                    // id numbered 3.
                    dbc.Execute(sql_insert, db.ProjectBranchType.main, db.ProjectBranchType.viewer, db.ProjectBranchType.main, db.ProjectBranchType.main);
                }
                #endregion

                // remove tables, setting react to either current_revision_id or last_revision_id
                // the update function is OnDataCurrentRevChanged
                ParamSet(db.ProjectParamType.last_revision_id, rev.id);
                // The old viewer row is deleted before a new viewer is created, so lookups that
                // take the first viewer row find the new one.
                db.ProjectRev viewer_revision = dbc.Table<db.ProjectRev>().FirstOrDefault(row => row.branch_type == db.ProjectBranchType.viewer);
                if (viewer_revision != null)
                    dbc.Delete(viewer_revision);
                // The deleted viewer is dropped from memory too, so the new viewer below is based on
                // the revision read from last_revision_id.
                _currentProjectRev = null;

                // Deletes documents created by main revisions whose id is above the highest main
                // revision id numbered at or below rev_number. For example, with main ids 10 at
                // number 3 and 14 at number 4, restoring 3 removes documents created at 14.
                dbc.Execute($"DELETE FROM main.{dbc.GetMapping<db.Document>().TableName} WHERE created_project_revision_id > (SELECT max(id) FROM main.{Schema.RevisionTable} WHERE number <= {rev_number} AND branch_type = ?) AND created_project_revision_id IN (SELECT id FROM main.{Schema.RevisionTable} WHERE branch_type = ?)", db.ProjectBranchType.main, db.ProjectBranchType.main);

                // create viewer revision; a failure rolls the whole restore back
                if (!CreateRevisionBranch(db.ProjectBranchType.viewer))
                    return new ResultInfo(Result.SQLError, null);

                // Set new home viewpoint from last main revision
                try_transaction_rollback((dbc_inner) =>
                {
                    // Copies the last main revision's home viewpoint onto the viewer row when they
                    // differ. This block's result is not checked, so it never fails the restore.
                    var last_main_revision_id = ParamAsInt(db.ProjectParamType.last_revision_id);
                    var main_revision = dbc_inner.Find<db.ProjectRev>(last_main_revision_id);
                    var viewer_rev = dbc_inner.Table<db.ProjectRev>().FirstOrDefault(row => row.branch_type == db.ProjectBranchType.viewer);
                    if (main_revision != null && viewer_rev != null && viewer_rev.home_viewpoint_uuid != main_revision.home_viewpoint_uuid)
                    {
                        viewer_rev.home_viewpoint_uuid = main_revision.home_viewpoint_uuid;
                        dbc_inner.Update(viewer_rev);
                    }

                    return ResultInfo.Ok;
                });

                return ResultInfo.Ok;
            });
            return res;
        }

        #endregion
    }
}
