/*
 * Switches the project's current revision and reads document and document-part content as it stood
 * at a chosen revision. The content queries run against per-revision slice tables, named from the
 * revision id. For each document or part they keep the content row with the greatest number +
 * branch_type among the revisions visible from the chosen one. The selection methods set
 * _currentProjectRev inside a committed transaction, create the revision's slice tables when they
 * are missing, and then copy the version and number into localParams. Reading currentProjectRev
 * with nothing selected starts a selection that tries the last_revision_id parameter and then a
 * viewer revision.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Data;

using LitJson;
using SQLite;
using amazon;
using amazon.lib;
using ralveto.db;

namespace ralveto
{
    public partial class Project : IDisposable
    {
        //////////////////////////////////// revision slices ///////////////////////////////////////

        ralveto.db.Responce queryDocumentPartContentExternal(int doc_id, string part_external_uuid, ralveto.db.DocumentContentType content_type, ralveto.db.ProjectRev projectRev = null)
        {
            // The lambda runs on the connection that query_try supplies, and its return value
            // becomes the method's result.
            return query_try((SQLiteConnection dbc) =>
            {
                // Reading currentProjectRev here can start a revision selection, with its own
                // transaction, when no revision has been chosen yet.
                if (projectRev == null)
                    projectRev = currentProjectRev;
                
                // The slice table name is put into the SQL text by interpolation. Only the values
                // after it are bound as ? parameters.
                var slice_dpc = selectSliceDPCName(dbc, projectRev);
                // The maxres subquery groups the matching parts of this document and keeps, per
                // part, the largest number + branch_type among visible revisions. A revision is
                // visible if it passes the branch filter or is the chosen revision itself, and its
                // number is not above the chosen one. The outer query joins back to fetch the row
                // at that maximum. For example, content at revision numbers 2 and 5 with a chosen
                // number of 4 leaves only the row from 2. The twelve arguments are the same six
                // values twice, in placeholder order.
                var list_choice_q = dbc.Query<ralveto.db.Responce>($@"SELECT (pr.number + pr.branch_type) AS number, pr.id AS project_revision_id, pr.branch_folder AS branch_folder, pr.author AS author, pr.created AS created, d.id AS id, d.uuid AS uuid, d.external_uuid AS external_uuid, dp.id AS part_id, dp.uuid AS part_uuid, dp.external_uuid as part_external_uuid, dp.created_project_revision_id AS created_project_revision_id, d.created_project_revision_id AS doc_created_project_revision_id, dpc.id AS content_id, dpc.loc_id AS loc_id, dpc.sub_type AS sub_type FROM {slice_dpc} dpc, (SELECT max(Tpr.number + Tpr.branch_type) AS number, Tdp.id as dp_id FROM {slice_dpc} Tdpc INNER JOIN DocumentPart Tdp ON Tdpc.document_part_id == Tdp.id INNER JOIN Document Td ON Tdp.document_id == Td.id INNER JOIN ProjectRev Tpr ON Tdpc.project_revision_id == Tpr.id WHERE (Tpr.branch_type <= ? OR Tpr.id == ?) AND Tpr.number <= ? AND Td.id == ? AND Tdp.external_uuid == ? AND Tdpc.type == ? GROUP BY Tdp.id) maxres INNER JOIN DocumentPart dp ON dpc.document_part_id == dp.id INNER JOIN Document d ON dp.document_id == d.id INNER JOIN ProjectRev pr ON dpc.project_revision_id == pr.id WHERE (pr.branch_type <= ? OR pr.id == ?) AND pr.number <= ? AND d.id == ? AND dp.external_uuid == ? AND dpc.type == ? AND (pr.number + pr.branch_type) = maxres.number AND dp.id = maxres.dp_id",
                     query_branch_type(projectRev), projectRev.id, projectRev.number, doc_id, part_external_uuid, (int)content_type,
                     query_branch_type(projectRev), projectRev.id, projectRev.number, doc_id, part_external_uuid, (int)content_type);
                // The `is List<>` test is also false for null. Only the first row is used, and
                // with no ORDER BY the choice among tied rows is up to SQLite.
                if ((list_choice_q is List<ralveto.db.Responce>) && list_choice_q.Count > 0)
                {
                    // The row is flagged as part content before readLocation resolves where its
                    // data lives.
                    list_choice_q[0].isPart = true;
                    return readLocation(dbc, list_choice_q[0]);
                }
                // Null means this part has no content of this type at or before the revision.
                return null;
            });
        }

        /// <summary>
        /// Because external_uuid is matched with LIKE, % and _ in the argument act as wildcards.
        /// The result can hold one latest row per matching document.
        /// </summary>
        List<ralveto.db.Responce> queryDocumentContentExternalList(string external_uuid, ralveto.db.DocumentContentType content_type, ralveto.db.ProjectRev projectRev = null)
        {
            return query_try((SQLiteConnection dbc) =>
            {
                if (projectRev == null)
                    projectRev = currentProjectRev;

                var slice_dc = selectSliceDCName(dbc, projectRev);
                // This follows the same latest-visible-row pattern as the part query, but on the
                // document-content slice, grouped per document rather than per part.
                var list_choice_q = dbc.Query<ralveto.db.Responce>($@"SELECT (pr.number + pr.branch_type) AS number, pr.id AS project_revision_id, pr.branch_folder AS branch_folder, pr.author AS author, pr.created AS created, d.id AS id, d.uuid AS uuid, d.external_uuid AS external_uuid, d.created_project_revision_id AS created_project_revision_id, d.type AS document_type, dc.id AS content_id, dc.loc_id AS loc_id, dc.sub_type AS sub_type  FROM {slice_dc} dc, (SELECT max(Tpr.number + Tpr.branch_type) AS number, Td.id as d_id FROM {slice_dc} Tdc INNER JOIN Document Td ON Tdc.document_id == Td.id INNER JOIN ProjectRev Tpr ON Tdc.project_revision_id == Tpr.id WHERE (Tpr.branch_type <= ? OR Tpr.id == ?) AND Tpr.number <= ? AND Td.external_uuid LIKE ? AND Tdc.type == ? GROUP BY Td.id) maxres INNER JOIN Document d ON dc.document_id == d.id INNER JOIN ProjectRev pr ON dc.project_revision_id == pr.id WHERE (pr.branch_type <= ? OR pr.id == ?) AND pr.number <= ? AND d.external_uuid LIKE ? AND dc.type == ? AND (pr.number + pr.branch_type) = maxres.number AND d.id = maxres.d_id",
                     query_branch_type(projectRev), projectRev.id, projectRev.number, external_uuid, (int)content_type,  query_branch_type(projectRev), projectRev.id, projectRev.number, external_uuid, (int)content_type);
                return readLocation(dbc, list_choice_q);
            });
        }

        /// <summary>
        /// Unlike the external-uuid queries, this matches only content written in exactly the
        /// current revision (pr.id equals its id), not the latest visible one.
        /// </summary>
        protected List<ralveto.db.Responce> queryDocumentPartContent(ralveto.db.DocumentContentType type, int doc_part_id)
        {
            return query_try((SQLiteConnection dbc) =>
            {
                var projectRev = currentProjectRev;
                var slice_dpc   = selectSliceDPCName(dbc, projectRev);

                var list_plan_cntnt_q = dbc.Query<ralveto.db.Responce>($@"SELECT (pr.number + pr.branch_type) AS number, pr.id AS project_revision_id, pr.branch_folder AS branch_folder, pr.author AS author, pr.created AS created, dpc.id AS content_id, dpc.loc_id as loc_id FROM {slice_dpc} dpc INNER JOIN DocumentPart dp ON dpc.document_part_id == dp.id INNER JOIN ProjectRev pr ON dpc.project_revision_id == pr.id WHERE dp.id == ? AND pr.id == ? AND dpc.type == ?",
                    doc_part_id, projectRev.id, type);
                if (list_plan_cntnt_q != null)
                    return readLocation(dbc, list_plan_cntnt_q);
                return null;
            });
        }

        /// <summary>
        /// Creates the number-0 viewer revision and writes the project parameters in one committed
        /// transaction. It returns the inserted revision, or null when the transaction does not
        /// report Ok. It does not make the new revision current.
        /// </summary>
        public db.ProjectRev initProjectV4(string name, 
            string cloud_storage_local_dir = null, bool clashAutomation = false, bool allowBCFExport = false)
        {
            ralveto.db.ProjectRev db_revision_viewer = null;
            if (try_transaction_commit((dbc) =>
            {
                // The "N" format gives 32 hex digits without hyphens, and the creation time is
                // stored in UTC.
                db_revision_viewer = new ralveto.db.ProjectRev { 
                    uuid                = Guid.NewGuid().ToString("N"), 
                    branch_type         = ralveto.db.ProjectBranchType.viewer, 
                    branch_folder       = null, 
                    author              = vim.UserInfo.CurrentUserEMail, 
                    created             = DateTime.Now.ToUniversalTime(), 
                    project_version     = ProjectParams.ClassVersion,
                    home_viewpoint_uuid = null,
                    number              = 0
                };
                dbc.Insert(db_revision_viewer);

                // These calls use Update, so each parameter row must already exist. A missing
                // parameter row is not created here.
                dbc.Update(new db.ProjectParamAsBool { id = ralveto.db.ProjectParamType.project_created,   value = true });
                dbc.Update(new db.ProjectParamAsString { id = ralveto.db.ProjectParamType.title,           value = name });
                dbc.Update(new db.ProjectParamAsString { id = ralveto.db.ProjectParamType.cloud_storage_local_dir,   value = cloud_storage_local_dir });
                dbc.Update(new db.ProjectParamAsBool { id = ralveto.db.ProjectParamType.clashAutomation,   value = clashAutomation });
                dbc.Update(new db.ProjectParamAsBool { id = ralveto.db.ProjectParamType.allowClashBCFExport,        value = allowBCFExport });
                return ResultInfo.Ok;
            }).IsOk) return db_revision_viewer;
            return null;
        }

        /// <summary>
        /// Rewrites the same four parameters as initProjectV4, except project_created, and creates
        /// no revision.
        /// </summary>
        public ResultInfo updateProjectForUploadV4(string title,
                                                   string cloud_storage_local_dir,
                                                   bool clashAutomation,
                                                   bool allowBCFExport
            ) {
            return try_transaction_commit((dbc) => {
                dbc.Update(new db.ProjectParamAsString { id = ralveto.db.ProjectParamType.title, value = title });
                dbc.Update(new db.ProjectParamAsString { id = ralveto.db.ProjectParamType.cloud_storage_local_dir,   value = cloud_storage_local_dir });
                dbc.Update(new db.ProjectParamAsBool { id = ralveto.db.ProjectParamType.clashAutomation,   value = clashAutomation });
                dbc.Update(new db.ProjectParamAsBool { id = ralveto.db.ProjectParamType.allowClashBCFExport,        value = allowBCFExport });
                return ResultInfo.Ok;
            });
        }

    /// <summary>
    /// Checks the backing value directly, so unlike currentProjectRev it never starts a selection.
    /// </summary>
    public bool Prj4_IsEmpty()
        {
            return _currentProjectRev == null;
        }

        /// <summary>
        /// The getter loads a revision lazily. Passing -1 skips the lookup by main-branch number,
        /// so selection goes to last_revision_id and then to a viewer revision. The getter can
        /// still return null if none of these finds a row.
        /// </summary>
        public ralveto.db.ProjectRev currentProjectRev
        {
            get {
                if (_currentProjectRev == null)
                {
                    SelectRevisonByNumber(-1);
                }
                return _currentProjectRev;
            }
        }

        /// <summary>
        /// The setter assigns only when the reference differs. Setting the same instance again does
        /// nothing.
        /// </summary>
        ProjectRev _currentProjectRev
        {
            get => __currentProjectRev;
            set {
                if (!ReferenceEquals(__currentProjectRev, value))
                {
                    __currentProjectRev = value;
                }
            }
        }

        /// <summary>
        /// Reads the cached object and does not reload it from the database.
        /// </summary>
        public bool CurrentProjectRevIsMain()
        {
            if (_currentProjectRev == null) return false;
            return _currentProjectRev.branch_type == ProjectBranchType.main;
        }

        /// <summary>
        /// Re-reads the row by id in a rolled-back transaction, so a branch_type changed in the
        /// database since selection is taken into account. It returns false when the row is missing
        /// or unstable.
        /// </summary>
        public bool CurrentProjectRevIsStable()
        {
            if (_currentProjectRev == null) return false;
            ProjectRev rev = null;
            var resMV = try_transaction_rollback((dbc) => {
                rev = dbc.Find<ProjectRev>(_currentProjectRev.id);
                return ResultInfo.Ok;
            });
            if (rev != null)
            {
                if (rev.branch_type == ProjectBranchType.unstable)
                {
                    // The whole row is logged as JSON to help trace why the revision counts as
                    // unstable.
                    Log.Write("CurrentProjectRevIsStable: Current revision UNSTABLE: {0}", JsonMapper.ToJson(rev));
                }
                return rev.branch_type != ProjectBranchType.unstable;
            }
            Log.Write("CurrentProjectRevIsStable: Current revision NOT found");
            return false;
        }

        /// <summary>
        /// An empty or null branch_folder means the revision lives in the project root. Otherwise
        /// it is a subfolder, for example "b1" becomes Prj4_FolderPath()/b1.
        /// </summary>
        public string CurrentBranchFolderPath(ralveto.db.ProjectRev projectRev = null) {
            if (projectRev == null) 
                projectRev = currentProjectRev;
            if (String.IsNullOrEmpty(projectRev.branch_folder)) 
                return Prj4_FolderPath();
            return Path.Combine(Prj4_FolderPath(), projectRev.branch_folder);
        }

        public string GetSheetFolderPath()
        {
            // MakePath is given an empty name, so the result is the Sheets location itself inside
            // the current branch folder.
            return Path.Combine(CurrentBranchFolderPath(), MakePath(FileType.Sheets, ""));
        }

        /// <summary>
        /// This dereferences _currentProjectRev whenever localParams is set, so callers run it only
        /// after a revision is selected. The revision number is stored as a string.
        /// </summary>
        void updateLocalParams()
        {
            if (localParams != null)
            {
                localParams.version = _currentProjectRev.project_version;
                localParams.revision = _currentProjectRev.number.ToString();
            }
        }

        public int CurrentDocId
        {
            get => data.CurrentDocumentId;
            set => data.CurrentDocumentId = value;
        }

        public Cad SetCurrentDoc(int docId) {
            return data.SetCurrentDocument(docId);
        }

        /// <summary>
        /// Returns the selected revision's number. If the id is already current, it skips the
        /// lookup and at most rewrites the author.
        /// </summary>
        public int SelectRevisonById(int project_revision_id, bool fix_author = false)
        {
            if (_currentProjectRev  != null)
            {
                if (_currentProjectRev.id == project_revision_id)
                {
                    if (fix_author)
                    {
                        // The author is replaced only when it differs from the current user and
                        // the revision is neither a viewer nor a cloud branch.
                        bool fixed_author = !vim.UserInfo.IsUserEmailSameAsCurrent(_currentProjectRev.author) && _currentProjectRev.branch_type != ProjectBranchType.viewer && _currentProjectRev.branch_type != ProjectBranchType.cloud;
                        if (fixed_author)
                        {
                            // Goes through updateRevisionFields, which reloads the row and swaps
                            // the reloaded object into _currentProjectRev.
                            try_transaction_commit((dbc) => {
                                updateRevisionFields(dbc, _currentProjectRev, (rev) =>
                                {
                                    rev.author = vim.UserInfo.CurrentUserEMail;
                                });
                                return ResultInfo.Ok;
                            });
                        }
                    }
                    return _currentProjectRev.number;
                }
            }

            int number = 0;
            // The transaction result is ignored. If the lambda does not reach its end, number
            // stays 0.
            try_transaction_commit((dbc) => {

                _currentProjectRev = dbc.Find<ProjectRev>(project_revision_id);
                Boolean fixed_author = false;
                if (fix_author)
                {
                    fixed_author = !vim.UserInfo.IsUserEmailSameAsCurrent(_currentProjectRev.author) && _currentProjectRev.branch_type != ProjectBranchType.viewer && _currentProjectRev.branch_type != ProjectBranchType.cloud;
                    if (fixed_author)
                    {
                        _currentProjectRev.author = vim.UserInfo.CurrentUserEMail;
                        dbc.Update(_currentProjectRev);
                    }
                }
                // The slice tables for a revision are created the first time it is selected.
                if (!isRevisionSliceExist(dbc, _currentProjectRev))
                {
                    if (revisionSliceCreate(dbc, _currentProjectRev))
                        fixed_author = true;
                }
                updateLocalParams();
                number = _currentProjectRev.number;
                // Ok is reported only when the author was rewritten or a slice was created, and
                // NoChanges otherwise.
                return fixed_author? ResultInfo.Ok: new ResultInfo(Result.NoChanges);
            });
            return number;
        }

        /// <summary>
        /// Loads a fresh copy of the row, applies the action, saves it, and makes that copy current
        /// if it has the current id. The rev object passed in is left as it was.
        /// </summary>
        protected ProjectRev updateRevisionFields(SQLiteConnection dbc, ProjectRev rev, Action<ProjectRev> action)
        {
            var db_rev = dbc.Find<ProjectRev>(rev.id);
            action(db_rev);
            dbc.Update(db_rev);
            if (_currentProjectRev != null && _currentProjectRev.id == db_rev.id)
            {
                _currentProjectRev = db_rev;
            }
            return db_rev;
        }

        /// <summary>
        /// The shortcut applies only to a non-negative number that matches the current revision on
        /// the main branch. A negative number goes straight to the last_revision_id fallback. If
        /// nothing is found, a viewer revision is chosen. createRevisionSlice = false skips
        /// creating slice tables.
        /// </summary>
        public int SelectRevisonByNumber(int project_revision_num, bool createRevisionSlice = true)
        {
            if (_currentProjectRev != null && project_revision_num >= 0 && _currentProjectRev.number == project_revision_num && _currentProjectRev.branch_type == ProjectBranchType.main)
            {
                return project_revision_num;
            }
            
            try_transaction_commit((dbc) => {
                // Cleared first, so a failed lookup does not leave the previous revision selected.
                _currentProjectRev = null;
                if (project_revision_num >= 0)
                {
                    _currentProjectRev = dbc.Table<ProjectRev>().FirstOrDefault(row => row.number == project_revision_num && row.branch_type == ProjectBranchType.main);
                }

                if (_currentProjectRev == null)
                {
                    // A value of 0 is treated as "no last revision recorded".
                    var last_rrid = ParamAsInt(ProjectParamType.last_revision_id);
                    if (last_rrid != 0)
                        _currentProjectRev = dbc.Find<ProjectRev>(last_rrid);
                }
                var res_status = false;
                if (createRevisionSlice && !isRevisionSliceExist(dbc, _currentProjectRev))
                {
                    revisionSliceCreate(dbc, _currentProjectRev);
                    res_status = true;
                }
                return res_status? ResultInfo.Ok: new ResultInfo(Result.NoChanges);
            });
            // Checks the state left after the transaction, whatever its result was.
            if (_currentProjectRev != null)
            {
                updateLocalParams();
                return _currentProjectRev.number;
            }
            else
                return Prj4_selectViewerRevision();
        }

        public int Prj4_selectViewerRevision()
        {
            // An already selected viewer revision is reused without going to the database.
            if (_currentProjectRev?.branch_type == ProjectBranchType.viewer)
                return _currentProjectRev.number;

            return Prj4_selectViewerRevisionReNew();
        }

        /// <summary>
        /// Selects the first viewer-branch row. If there is none, it selects the revision in
        /// last_revision_id, but in that case it returns 0 because number is set only in the viewer
        /// branch.
        /// </summary>
        public int Prj4_selectViewerRevisionReNew()
        {
            int number = 0;
            try_transaction_commit((dbc) => {
                _currentProjectRev = dbc.Table<ProjectRev>().FirstOrDefault(row => row.branch_type == ProjectBranchType.viewer);
                if (_currentProjectRev == null)
                {
                    var last_rrid = ParamAsInt(ProjectParamType.last_revision_id);
                    _currentProjectRev = dbc.Find<ProjectRev>(last_rrid);
                }
                else
                {
                    number = _currentProjectRev.number;
                }
                var res_status = false;
                if (!isRevisionSliceExist(dbc, _currentProjectRev))
                {
                    if (revisionSliceCreate(dbc, _currentProjectRev))
                        res_status = true;
                }
                updateLocalParams();
                return res_status? ResultInfo.Ok: new ResultInfo(Result.NoChanges);
            });
            return number;
        }

        /// <summary>
        /// For the main branch the id comes from the last_revision_id parameter. For other branches
        /// it is the id of the highest-numbered revision of that type. It returns 0 when nothing is
        /// found.
        /// </summary>
        public int Prj4_QueryLastRevision(ralveto.db.ProjectBranchType branchType)
        {
            int id = 0;
            try_transaction_rollback((dbc) => {
                if (branchType == ProjectBranchType.main)
                {
                    id = ParamAsInt(ProjectParamType.last_revision_id);
                }
                else
                {
                    // The subquery finds the largest number for the branch type, and the outer
                    // query joins back to fetch that row's id. Both placeholders take the same
                    // branch type.
                    var q = dbc.Query<ralveto.db.Responce>($@"SELECT pr.number AS number, pr.id AS id FROM ProjectRev pr, (SELECT max(Tpr.number) AS number, Tpr.branch_type as pr_branch_type FROM ProjectRev Tpr WHERE Tpr.branch_type == ? GROUP BY Tpr.branch_type) maxres WHERE pr.branch_type == ? AND pr.number = maxres.number AND pr.branch_type = maxres.pr_branch_type",
                        branchType, branchType);
                    if (q != null && q.Count > 0)
                        id = q[0].id;
                }
                return ResultInfo.Ok;
            });
            return id;
        }


        /// <summary>
        /// Unlike Prj4_QueryLastRevision, this queries the table for every branch type, main
        /// included, and returns the number rather than the id.
        /// </summary>
        public int Prj4_QueryLastRevisionNumber(ralveto.db.ProjectBranchType branchType)
        {
            int num = 0;
            try_transaction_rollback((dbc) => {
                var q = dbc.Query<ralveto.db.Responce>($@"SELECT pr.number AS number, pr.id AS id FROM ProjectRev pr, (SELECT max(Tpr.number) AS number, Tpr.branch_type as pr_branch_type FROM ProjectRev Tpr WHERE Tpr.branch_type == ? GROUP BY Tpr.branch_type) maxres WHERE pr.branch_type == ? AND pr.number = maxres.number AND pr.branch_type = maxres.pr_branch_type",
                    branchType, branchType);
                if (q != null && q.Count > 0)
                    num = q[0].number;
                return ResultInfo.Ok;
            });
            return num;
        }

        public int Prj4_SelectRevisonById(int project_revision_id, bool fix_author = true)
        {
            var res = SelectRevisonById(project_revision_id, fix_author);
            // The first successful call notifies vim.UserInfo.ProjectOpen. The flag keeps later
            // selections from repeating the notification.
            if (!_currentProjectRev_isSelected)
            {
                vim.UserInfo.ProjectOpen(this);
                _currentProjectRev_isSelected = true;
            }
            return res;
        }

        public bool Prj4_CreateViewerRevision()
        {
            var success = CreateRevisionBranch(ProjectBranchType.viewer, true, true);
            if (!success)
                return false;

            // The open notification runs only after the viewer branch was created successfully,
            // and at most once per flag reset.
            if (!_currentProjectRev_isSelected)
            {
                vim.UserInfo.ProjectOpen(this);
                _currentProjectRev_isSelected = true;
            }
            return true;
        }

        public db.ProjectRev Prj4_GetLastRevision()
        {
            ralveto.db.ProjectRev rev = null;
            try_transaction_rollback((dbc) => {
                var q = queryLastRevision();
                // A null result ends the lambda with SQLError, and rev stays null.
                if (q == null)
                    return new ResultInfo(Result.SQLError);
                rev = dbc.Find<ralveto.db.ProjectRev>(q.id);
                return ResultInfo.Ok;
            });
            return rev;
        }

        public List<ralveto.db.ProjectRev> Prj4_GetListRevisions()
        {
            var list = new List<ralveto.db.ProjectRev>();
            try_transaction_rollback((dbc) => {
                // Only main-branch revisions are listed, in the order the table returns them.
                var q = dbc.Table<ProjectRev>().Where(row => row.branch_type == ProjectBranchType.main);
                if (q != null)
                {
                    foreach (ralveto.db.ProjectRev rev in q)
                    {
                        list.Add(rev);
                    }
                }
                return ResultInfo.Ok; 
            });
            return list;
        }

        public ralveto.db.ProjectRev Prj4_GetRevision(string uuid)
        {
            ralveto.db.ProjectRev rev = null;
            try_transaction_rollback((dbc) => {
                // Returns null when no revision has this uuid.
                rev = dbc.Table<ProjectRev>().FirstOrDefault(row => row.uuid == uuid);
                return ResultInfo.Ok;
            });
            return rev;
        }

        public ralveto.db.ProjectRev GetRevision(ralveto.db.ProjectBranchType branchType, int number)
        {
            ralveto.db.ProjectRev rev = null;
            try_transaction_rollback((dbc) => {
                // Returns the first revision with this branch type and number, or null.
                rev = dbc.Table<ProjectRev>().FirstOrDefault(row => row.number == number && row.branch_type == branchType);
                return ResultInfo.Ok;
            });
            return rev;
        }

        /// <summary>
        /// Builds per-revision table names that are put straight into SQL, for example revision id
        /// 17 gives "SliceDC17" and "SliceDPC17".
        /// </summary>
        static string revisionSliceDCName(int id)
        {
            return "SliceDC" + id;
        }
        static string revisionSliceDCName(ralveto.db.ProjectRev revision)
        {
            return revisionSliceDCName(revision.id);
        }

        static string revisionSliceDPCName(int id)
        {
            return "SliceDPC" + id;
        }
        static string revisionSliceDPCName(ralveto.db.ProjectRev revision)
        {
            return revisionSliceDPCName(revision.id);
        }
    } // class Project
} // namespace vib
