/*
 * Clears or deletes a project's local caches and keeps the static in-memory projectsList in step
 * with project creation, upload, detach, unsubscribe, archive and title or thumbnail changes.
 * ClearCaches does the storage work first and then calls projectsListDoClearCache, so the list
 * entry changes only after the files were handled. Each projectsListDo* helper finds an item by
 * reference or bucket name, changes it, and raises OnProjectsListAdded, OnProjectsListChanged or
 * OnProjectsListDeleted with a one-item list. Handlers driven by project events return early while
 * the list worker is queued or busy, so events that arrive during a load are dropped. Web calls
 * are wrapped in Try, and asynchronous answers are posted through vim.MainThreadActions; shared
 * static state includes projectsList, projectsList_worker, ErrorMessage, StackTrace and the log
 * journal.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

using LitJson;

using vim;
using ralveto;

namespace amazon.lib
{
    public static partial class RevisionControl
    {
        /// <summary>
        /// Runs one of two exclusive paths. Delete removes the whole project folder and the marker
        /// caches. Otherwise content, CDE, marker, database and export-settings clearing each
        /// follow their own option. Either way the list entry is updated at the end.
        /// </summary>
        public static ClearCacheResults ClearCaches(ralveto.ProjectReference projectReference, ClearCacheOptions options)
        {
            // Every field starts as Ok, so any step that is not requested, or not reached, reports
            // success.
            ClearCacheResults results = new ClearCacheResults
            {
                Delete = ResultInfo.Ok,
                ClearDB = ResultInfo.Ok,
                ClearExportSettings = ResultInfo.Ok,
                ClearContent = ResultInfo.Ok,
                ClearCDEsDB = ResultInfo.Ok,
                ClearCDEsContent = ResultInfo.Ok,
                ClearMarkerssDB = ResultInfo.Ok,
                ClearMarkesContent = ResultInfo.Ok
            };
            // A reference with no folder name returns all-Ok results without touching the disk or
            // the projects list.
            if (string.IsNullOrEmpty(projectReference.FolderName))
                return results;

            Log.Write("Project.ClearCaches {0}", projectReference.ToString());
            string projectDir = ralveto.ProjectReference.MakeProjectDir(projectReference.FolderName);

            // On the Delete path every other option is ignored, except that the marker caches are
            // still cleared with both flags on.
            if (options.Delete)
            {
                if (Directory.Exists(projectDir))
                {
                    try
                    {
                        Directory.Delete(projectDir, true);
                    }
                    catch (Exception e)
                    {
                        Log.Write(e.ToString());
                        // A single failure object is shared by the delete, DB, content and CDE
                        // fields. ClearExportSettings stays Ok, and the two marker fields are then
                        // overwritten by the call below.
                        ResultInfo error = new ResultInfo(Result.Exception, e.Message, e);
                        results.Delete = error;
                        results.ClearDB = error;
                        results.ClearContent = error;
                        results.ClearCDEsDB = error;
                        results.ClearCDEsContent = error;
                    }
                }
                // This runs whether or not the folder existed and whether or not the delete threw.
                vim.MarkerAPI.ClearCache(projectReference, true, true, out results.ClearMarkerssDB, out results.ClearMarkesContent);
            }
            else
            {
                if (options.ClearContent)
                {
                    try
                    {
                        // The viewer revision is cleared through raw folder storage before any
                        // files go. The project is disposed before the file walk starts.
                        using (ralveto.Project project = ralveto.Project.OpenRawFolderStorage(projectReference.FilePath))
                        {
                            results.ClearContent = project.clearViewerRevision();
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Write(e.ToString());
                        results.ClearContent = new ResultInfo(Result.Exception, e.Message, e);
                    }

                    // Files are deleted only when clearing the viewer revision succeeded, so a
                    // failure leaves the folder untouched and is the reported result.
                    if (results.ClearContent.IsOk)
                    {
                        // Holds normalized, lower-cased full paths of the database files that must
                        // survive the walk.
                        HashSet<string> db_path_files = new HashSet<string>();
                        // The delegate is declared as null first so that the lambda assigned to it
                        // can call itself recursively through the variable.
                        Func<DirectoryInfo, bool> clear = null;
                        // Subfolders with exactly this name are skipped at every depth. The
                        // comparison is ordinal and case-sensitive.
                        string excluderDir = ".cde";
                        // Holds the last deletion failure. It stays Ok when every delete succeeds,
                        // and it becomes the final ClearContent value.
                        ResultInfo resInfo = ResultInfo.Ok;
                        // Returns true only when every file and every non-skipped subfolder under
                        // the given folder was removed. A kept file or any failure returns false,
                        // so the parent folder is not deleted.
                        clear = folder =>
                        {
                            bool allDeleted = true;
                            FileInfo[] files = folder.GetFiles();
                            if (files != null)
                            {
                                foreach (FileInfo file in files)
                                {
                                    string fileName = file.Name;
                                    if (".".Equals(fileName) || "..".Equals(fileName))
                                        continue;
                                    // Paths are normalized and lower-cased so that the keep-set
                                    // lookup ignores case and relative segments.
                                    string fullPath = Path.GetFullPath(file.FullName).ToLowerInvariant();
                                    // A kept database file marks the folder as not empty, so the
                                    // folders above it survive.
                                    if (db_path_files.Contains(fullPath))
                                    {
                                        allDeleted = false;
                                    }
                                    else
                                    {
                                        try
                                        {
                                            // FileInfo.Delete refuses read-only files on Windows,
                                            // so the flag is cleared first.
                                            if (file.IsReadOnly)
                                                file.IsReadOnly = false;
                                            file.Delete();
                                        }
                                        catch (Exception e)
                                        {
                                            Log.Write(e.ToString());
                                            resInfo = new ResultInfo(Result.Exception, e.Message, e);
                                            allDeleted = false;
                                        }
                                    }
                                }
                            }
                            DirectoryInfo[] subFolders = folder.GetDirectories();
                            if (subFolders != null)
                            {
                                foreach (DirectoryInfo subFolder in subFolders)
                                {
                                    string subFolderName = subFolder.Name;
                                    if (".".Equals(subFolderName) || "..".Equals(subFolderName) || string.Equals(excluderDir, subFolderName))
                                        continue;
                                    // The recursion runs first, and the subfolder itself is
                                    // deleted non-recursively only after the recursion reports it
                                    // empty.
                                    if (clear(subFolder))
                                    {
                                        try
                                        {
                                            subFolder.Delete();
                                        }
                                        catch (Exception e)
                                        {
                                            Log.Write(e.ToString());
                                            resInfo = new ResultInfo(Result.Exception, e.Message, e);
                                            allDeleted = false;
                                        }
                                    }
                                    else
                                    {
                                        allDeleted = false;
                                    }
                                }
                            }
                            return allDeleted;
                        };
                        // These four names directly under the project folder are the files kept
                        // for the database. Same-named files in subfolders are still deleted.
                        db_path_files.Add(Path.GetFullPath(Path.Combine(projectDir, ".db5")).ToLowerInvariant());
                        db_path_files.Add(Path.GetFullPath(Path.Combine(projectDir, ".db5-shm")).ToLowerInvariant());
                        db_path_files.Add(Path.GetFullPath(Path.Combine(projectDir, ".db5-wal")).ToLowerInvariant());
                        db_path_files.Add(Path.GetFullPath(Path.Combine(projectDir, ".db5-journal")).ToLowerInvariant());
                        // The walk starts at the project root. Its return value is ignored, so the
                        // root folder itself is never deleted.
                        clear(new DirectoryInfo(projectDir));
                        // Replaces the Ok from clearViewerRevision with the last deletion error,
                        // if there was one.
                        results.ClearContent = resInfo;
                    }
                }

                // The CDE and marker caches are cleared according to their own flags, independent
                // of how content clearing went.
                ralveto.Project.CDEsCache.Clear(projectReference, options.ClearCDEsDB, options.ClearCDEsContent, out results.ClearCDEsDB, out results.ClearCDEsContent);
                vim.MarkerAPI.ClearCache(projectReference, options.ClearMarkerssDB, options.ClearMarkesContent, out results.ClearMarkerssDB, out results.ClearMarkesContent);

                // KeepExportSettings is passed into clearDB. When the settings are not kept,
                // ClearExportSettings simply mirrors the DB result, including its failure.
                if (options.ClearDB)
                {
                    try
                    {
                        using (ralveto.Project project = ralveto.Project.OpenRawFolderStorage(projectReference.FilePath))
                        {
                            results.ClearDB = project.clearDB(options.KeepExportSettings);
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Write(e.ToString());
                        results.ClearDB = new ResultInfo(Result.Exception, e.Message, e);
                    }
                    if (!options.KeepExportSettings)
                        results.ClearExportSettings = results.ClearDB;
                }
                else if (!options.KeepExportSettings)
                {
                    // When the database itself is kept but the export settings are not,
                    // clearImportLocals clears them on their own.
                    try
                    {
                        using (ralveto.Project project = ralveto.Project.OpenRawFolderStorage(projectReference.FilePath))
                        {
                            results.ClearExportSettings = project.clearImportLocals();
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Write(e.ToString());
                        results.ClearExportSettings = new ResultInfo(Result.Exception, e.Message, e);
                    }
                }
            }

            // The list is updated even when some steps failed. Only Delete or ClearDB actually
            // change it.
            projectsListDoClearCache(projectReference, options);
            return results;
        }

        /// <summary>
        /// Reports only the Delete outcome; marker-cache results are discarded. An empty FolderName
        /// yields true because ClearCaches returns all Ok.
        /// </summary>
        public static bool DeleteCaches(ralveto.ProjectReference projectReference)
        {
            ClearCacheResults results = ClearCaches(projectReference, new ClearCacheOptions { Delete = true });
            return results.Delete.IsOk;
        }

        /// <summary>
        /// Uses the defaults: title change on, empty title, clearing the cloud cache on, and
        /// preserving items off.
        /// </summary>
        public static ResultInfo DetachFromCloud(ralveto.ProjectReference item)
        {
            return DetachFromCloud(item, true, string.Empty, true, false);
        }

        public static ResultInfo DetachFromCloud(ralveto.ProjectReference item, bool doesChangeTitle, string title = null, bool clear_cloud_cache = true, bool preserveItemsFromCache = false)
        {
            // The work runs inside Try under the name "DetachFromCloud". The project is converted
            // with CloudToLocal(-1), garbage-collected with Prj4_GC, and disposed before the list
            // and the reference are updated.
            return Try(new Func<ResultInfo>(() =>
            {
                using (ralveto.Project project = ralveto.Project.Open(item.FilePath, null, false, false))
                {
                    // A project already marked as cleared cannot be converted and returns an Error
                    // asking for an update.
                    if (project.IsCleared)
                        return new ResultInfo(Result.Error, "Project cleared. Needs Update", null);

                    clear_cloud_cache = false;
                    ResultInfo res = project.CloudToLocal(-1);
                    if (!res.IsOk)
                        return res;
                    // Runs only after a successful conversion; any failure result from
                    // CloudToLocal is returned unchanged.
                    project.Prj4_GC();
                }
                if (clear_cloud_cache)
                    DeleteCaches(item);
                // The list entry is updated before item.DetachFromCloud, so the Equals lookup uses
                // the reference as it was before detaching.
                projectsListDoDetachFromCloud(item);
                item.DetachFromCloud();
                return new ResultInfo(Result.Ok, null, null);
            }), "DetachFromCloud", -1, false);
        }

        /// <summary>
        /// A shortcut that keeps only the Result code from ProcessExceptionInfo.
        /// </summary>
        private static Result ProcessException(Exception e, ClouderProject project, bool disposeEnabled, Result res, string format = null, params object[] prms)
        {
            return ProcessExceptionInfo(e, project, disposeEnabled, res, format, prms).res;
        }

        private static ResultInfo ProcessExceptionInfo(Exception e, ClouderProject project, bool disposeEnabled, Result res, string format = null, params object[] prms)
        {
            // An Exception result becomes StorageMissing when the project has a local storage path
            // but its bucket folder under that path is missing.
            ResultInfo resInfo = new ResultInfo(res, null, e);
            if (resInfo.res == Result.Exception && project != null && !string.IsNullOrEmpty(project.Params.GetLocalStoragePath()))
            {
                string bucketPath = Path.Combine(project.Params.GetLocalStoragePath(), project.Params.bucketName);
                if (!Directory.Exists(bucketPath))
                    resInfo.res = Result.StorageMissing;
            }
            // The exception text is appended to both resInfo.info and the static ErrorMessage,
            // except for aborts. The formatted suffix follows after ". ". For example, after Start
            // has set ErrorMessage to "", message "x" with format "{0} failed" and "sync" gives
            // "x. sync failed". An abort with that format gives ". sync failed".
            if (resInfo.res != Result.Aborted)
            {
                resInfo.info += e.Message;
                ErrorMessage += e.Message;
            }
            if (!string.IsNullOrEmpty(format))
            {
                resInfo.info += ". ";
                resInfo.info += string.Format(format, prms);
                ErrorMessage += ". ";
                ErrorMessage += string.Format(format, prms);
            }
            // The static StackTrace is overwritten with the latest exception each time.
            StackTrace = e.StackTrace;
            // The project is reverted or disposed, depending on disposeEnabled, before the
            // exception is handed on.
            if (project != null)
                project.RevertOrDispose(disposeEnabled);
            processUnknownExceptionInfo(e);
            return resInfo;
        }

        /// <summary>
        /// Resets ErrorMessage for the new operation and appends the project name in brackets. For
        /// example, "Sync" with "Demo" is logged and journaled as "Sync [Demo]".
        /// </summary>
        private static void Start(string userName, string operation, string projectName = null)
        {
            ErrorMessage = "";
            if (!string.IsNullOrEmpty(projectName))
                operation += string.Format(" [{0}]", projectName);
            Log.Write("RevisionControl.Start '{0}'", operation);
            AddLogEntry(userName, operation);
        }

        /// <summary>
        /// Always records the current user. A journal entry is written only when there is no user
        /// (under the name "anonimous") or the user has IsWriteLog set.
        /// </summary>
        private static void Start(User user, string operation, string projectName = null)
        {
            CurrentUser = user;
            ErrorMessage = "";
            if (user == null || user.IsWriteLog)
                Start(user != null ? user.Name : "anonimous", operation, projectName);
        }

        /// <summary>
        /// Records the app nick, the action and the operating-system account. If
        /// Environment.UserName throws, "Unknown" is used instead.
        /// </summary>
        internal static void AddLogEntry(string userName, string operation)
        {
            string systemUser = string.Empty;
            try
            {
                systemUser = Environment.UserName;
            }
            catch
            {
                systemUser = "Unknown";
            }
            LogJournalEntry entry = new LogJournalEntry { nick = userName, action = operation, user = systemUser };
            // The lock guards logJournal, which can be appended to from several threads.
            lock (logJournalLock)
            {
                logJournal.Add(entry);
            }
        }

        /// <summary>
        /// Returns null when no list entry equals the reference.
        /// </summary>
        public static ProjectItem GetProjectsListItem(ralveto.ProjectReference item)
        {
            int index = projectsListIndexOf(item);
            if (index >= 0)
                return projectsList[index];
            return null;
        }

        /// <summary>
        /// Counts as loading only while the current worker is queued or busy. A missing worker or
        /// one in any other state is not loading.
        /// </summary>
        private static bool IsProjectsListLoading()
        {
            return projectsList_worker != null
                && (projectsList_worker.state == vim.WorkersQueue.Worker.State.Queue || projectsList_worker.state == vim.WorkersQueue.Worker.State.Busy);
        }

        /// <summary>
        /// Adds a newly created project to the list. It does nothing while the list is loading,
        /// when there are no subscribers, when the file path is empty, or when the project is
        /// already listed.
        /// </summary>
        public static void OpProjectListProjectCreated(ralveto.Project project)
        {
            if (IsProjectsListLoading())
                return;
            if (OnProjectsListAdded == null)
                return;
            ralveto.ProjectReference reference = project.GetProjectReference();
            if (string.IsNullOrEmpty(reference.FilePath))
                return;
            if (projectsListIndexOf(reference) >= 0)
                return;
            try
            {
                // The list item is built from the project's folder under cloudProjectsPath
                // together with the open project.
                string folderPath = Path.Combine(cloudProjectsPath, reference.FolderName);
                DirectoryInfo folder = new DirectoryInfo(folderPath);
                ProjectItem item = new ProjectItem(folder, project);
                // For a cloud project, the cloud fields are copied from the cache dates, version
                // and revision plus the server header. They are then merged into the item with
                // changeFromCloud.
                if (reference.IsCloudProject())
                {
                    ClouderProjectInfo header;
                    ClouderProject.GetHeader(reference, out header);
                    ProjectItem cloudItem = new ProjectItem(item);
                    cloudItem.CloudCreated = item.CacheCreated;
                    cloudItem.CloudModified = item.CacheModified;
                    cloudItem.CloudVersion = item.CacheVersion;
                    cloudItem.CloudRevizion = item.CacheRevizion;
                    cloudItem.CloudAccess = header.accessLevel;
                    cloudItem.CloudLicenseId = header.license_id;
                    cloudItem.CloudLicenseRole = header.license_role;
                    cloudItem.CloudOwnerFullName = header.ownerFullName;
                    cloudItem.CloudArchived = false;
                    cloudItem.CloudSuspended = false;
                    cloudItem.cloud_title = header.Name;
                    cloudItem.cloud_trumb = header.SmallPreviewLink;
                    item.changeFromCloud(cloudItem);
                }
                // Adding to the list and raising the event both run later on the main thread. The
                // item is not in projectsList until that queued action executes.
                vim.MainThreadActions.Add(() =>
                {
                    projectsList.Add(item);
                    List<ProjectItem> added = new List<ProjectItem>(1);
                    added.Add(item);
                    // Checked again because subscribers may have gone by the time the queued
                    // action runs.
                    if (OnProjectsListAdded != null)
                        OnProjectsListAdded(added);
                });
            }
            catch (Exception e)
            {
                Log.Write(e.ToString());
            }
        }

        /// <summary>
        /// Refreshes an existing list entry after upload. It returns early under the same
        /// conditions as creation, and also when no entry matches the file path.
        /// </summary>
        public static void OpProjectListProjectUploaded(ralveto.Project project)
        {
            if (IsProjectsListLoading())
                return;
            if (OnProjectsListChanged == null)
                return;
            ralveto.ProjectReference reference = project.GetProjectReference();
            if (string.IsNullOrEmpty(reference.FilePath))
                return;
            // The list is searched with a reference built from FilePath alone, not with the
            // project's full reference.
            ralveto.ProjectReference fileReference = new ralveto.ProjectReference(reference.FilePath);
            int index = projectsListIndexOf(fileReference);
            if (index < 0)
                return;
            try
            {
                // The item is changed on the calling thread. Version and revision come from the
                // project's Params, while the created and modified dates come from the cache
                // values.
                ProjectItem item = projectsList[index];
                ClouderProjectInfo header;
                ClouderProject.GetHeader(reference, out header);
                ProjectItem cloudItem = new ProjectItem(item);
                cloudItem.Reference = reference;
                cloudItem.Title = project.Title;
                cloudItem.CloudCreated = item.CacheCreated;
                cloudItem.CloudModified = item.CacheModified;
                cloudItem.CloudVersion = project.Params.version;
                cloudItem.CloudRevizion = project.Params.revision;
                cloudItem.CloudAccess = header.accessLevel;
                cloudItem.CloudLicenseId = header.license_id;
                cloudItem.CloudLicenseRole = header.license_role;
                cloudItem.CloudOwnerFullName = header.ownerFullName;
                cloudItem.CloudArchived = false;
                cloudItem.CloudSuspended = false;
                cloudItem.cloud_title = header.Name;
                cloudItem.cloud_trumb = header.SmallPreviewLink;
                // The entry's reference is replaced with the project's own reference, so later
                // lookups by that reference find it.
                item.Reference = cloudItem.Reference;
                item.changeFromCloud(cloudItem);
                // Only the change notification is posted to the main thread.
                vim.MainThreadActions.Add(() =>
                {
                    List<ProjectItem> changed = new List<ProjectItem>(1);
                    changed.Add(item);
                    if (OnProjectsListChanged != null)
                        OnProjectsListChanged(changed);
                });
            }
            catch (Exception e)
            {
                Log.Write(e.ToString());
            }
        }

        /// <summary>
        /// Handler subscribed once in Request_GetProjectsList. Unlike the upload handler, it raises
        /// OnProjectsListChanged synchronously on whatever thread fires the project event.
        /// </summary>
        private static void OpLastDateLoadFullCache(ralveto.Project project)
        {
            if (IsProjectsListLoading())
                return;
            if (OnProjectsListChanged == null)
                return;
            ralveto.ProjectReference reference = project.GetProjectReference();
            if (string.IsNullOrEmpty(reference.FilePath))
                return;
            ralveto.ProjectReference fileReference = new ralveto.ProjectReference(reference.FilePath);
            int index = projectsListIndexOf(fileReference);
            if (index < 0)
                return;
            ProjectItem item = projectsList[index];
            item.CacheLastLoadFull = project.LastDateLoadFullCache;
            List<ProjectItem> changed = new List<ProjectItem>(1);
            changed.Add(item);
            OnProjectsListChanged(changed);
        }

        /// <summary>
        /// Same pattern as the full-cache handler, copying LastDateUpdateDB into CacheLastUpdateDB.
        /// </summary>
        private static void OpLastDateUpdateDB(ralveto.Project project)
        {
            if (IsProjectsListLoading())
                return;
            if (OnProjectsListChanged == null)
                return;
            ralveto.ProjectReference reference = project.GetProjectReference();
            if (string.IsNullOrEmpty(reference.FilePath))
                return;
            ralveto.ProjectReference fileReference = new ralveto.ProjectReference(reference.FilePath);
            int index = projectsListIndexOf(fileReference);
            if (index < 0)
                return;
            ProjectItem item = projectsList[index];
            item.CacheLastUpdateDB = project.LastDateUpdateDB;
            List<ProjectItem> changed = new List<ProjectItem>(1);
            changed.Add(item);
            OnProjectsListChanged(changed);
        }

        /// <summary>
        /// Linear search using the reference's Equals. It returns the first match, or -1.
        /// </summary>
        private static int projectsListIndexOf(ralveto.ProjectReference item)
        {
            for (int i = 0; i < projectsList.Count; i++)
            {
                if (projectsList[i].Reference.Equals((object)item))
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// Linear search comparing bucket names exactly (ordinal, case-sensitive). It returns the
        /// first match, or -1.
        /// </summary>
        private static int projectsListIndexOf(string backedName)
        {
            for (int i = 0; i < projectsList.Count; i++)
            {
                if (string.Equals(backedName, projectsList[i].Reference.BucketName))
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// Leaves a shared cloud project: the user's own role is removed from its team
        /// (projectTeamRoleDelete with the user's id), then the project drops out of the list.
        /// </summary>
        public static Result UnsubscribeProject(string backedName)
        {
            // With no signed-in user the id is null, and the call fails with WrongParameters
            // before any request is made.
            string uid = UserInfo.CurrentUser?.UserId;
            if (string.IsNullOrEmpty(backedName) || string.IsNullOrEmpty(uid))
                return Result.WrongParameters;
            ResultInfo res = Try(() => {
                ResultInfo resInfo;
                Web.Request(Web.Methods.projectTeamRoleDelete, out resInfo, Web.PROJECT_ID_TAG, backedName, "member_id", uid);
                return resInfo;
            }, "UnsubscribeProject");
            // The list is changed only after the server confirms the role was removed.
            if (res.IsOk)
                projectsListDoUnsubscribeProject(backedName);
            return res.res;
        }

        /// <summary>
        /// Only valid cloud entries are dropped. The item is removed and reported before
        /// item.unsubscribe runs, so handlers see it in its pre-unsubscribe state.
        /// </summary>
        private static void projectsListDoUnsubscribeProject(string backedName)
        {
            int index = projectsListIndexOf(backedName);
            if (index < 0)
                return;
            ProjectItem item = projectsList[index];
            if (!item.IsValidCloud)
                return;
            projectsList.Remove(item);
            if (OnProjectsListDeleted != null)
            {
                List<ProjectItem> deleted = new List<ProjectItem>(1);
                deleted.Add(item);
                OnProjectsListDeleted(deleted);
            }
            item.unsubscribe();
        }

        /// <summary>
        /// Archiving keeps the entry in the list. It only sets CloudArchived and reports a change,
        /// and only for valid cloud entries.
        /// </summary>
        private static void projectsListDoArchiveProject(string backedName)
        {
            int index = projectsListIndexOf(backedName);
            if (index < 0)
                return;
            ProjectItem item = projectsList[index];
            if (!item.IsValidCloud)
                return;
            item.CloudArchived = true;
            if (OnProjectsListChanged != null)
            {
                List<ProjectItem> changed = new List<ProjectItem>(1);
                changed.Add(item);
                OnProjectsListChanged(changed);
            }
        }

        /// <summary>
        /// Only Delete or ClearDB affect the list. For example, a ClearContent-only call returns
        /// here. A cloud entry stays listed and is reported as changed only if it had a cache; a
        /// non-cloud entry is removed from the list.
        /// </summary>
        private static void projectsListDoClearCache(ralveto.ProjectReference item, ClearCacheOptions options)
        {
            if (!options.Delete && !options.ClearDB)
                return;
            int index = projectsListIndexOf(item);
            if (index < 0)
                return;
            ProjectItem listItem = projectsList[index];
            if (listItem.IsCloud)
            {
                if (listItem.HasCache)
                {
                    listItem.clearCache(options.Delete);
                    if (OnProjectsListChanged != null)
                    {
                        List<ProjectItem> changed = new List<ProjectItem>(1);
                        changed.Add(listItem);
                        OnProjectsListChanged(changed);
                    }
                }
            }
            else
            {
                projectsList.Remove(listItem);
                if (OnProjectsListDeleted != null)
                {
                    List<ProjectItem> deleted = new List<ProjectItem>(1);
                    deleted.Add(listItem);
                    OnProjectsListDeleted(deleted);
                }
            }
        }

        /// <summary>
        /// Only entries with a valid cache are touched. The entry stays in the list, is
        /// unsubscribed, and is reported as changed.
        /// </summary>
        private static void projectsListDoDetachFromCloud(ralveto.ProjectReference item)
        {
            int index = projectsListIndexOf(item);
            if (index < 0)
                return;
            ProjectItem listItem = projectsList[index];
            if (!listItem.IsValidCache)
                return;
            listItem.unsubscribe();
            if (OnProjectsListChanged != null)
            {
                List<ProjectItem> changed = new List<ProjectItem>(1);
                changed.Add(listItem);
                OnProjectsListChanged(changed);
            }
        }

        /// <summary>
        /// The load worker is cancelled and forgotten first. The list is copied before Clear so
        /// handlers receive the removed items, and a throwing handler is logged instead of stopping
        /// the clear.
        /// </summary>
        private static void projectsListDoClearProjects()
        {
            if (projectsList_worker != null)
            {
                projectsList_worker.cancel();
                projectsList_worker = null;
            }
            if (projectsList.Count == 0)
                return;
            List<ProjectItem> deleted = new List<ProjectItem>(projectsList);
            projectsList.Clear();
            if (OnProjectsListDeleted != null)
            {
                try
                {
                    OnProjectsListDeleted(deleted);
                }
                catch (Exception e)
                {
                    Log.Write(e.ToString());
                }
            }
        }

        /// <summary>
        /// Signing in starts from an empty list.
        /// </summary>
        private static void projectsListDoUserLogin()
        {
            projectsListDoClearProjects();
        }

        /// <summary>
        /// Signing out also empties the list.
        /// </summary>
        private static void projectsListDoUserLogout()
        {
            projectsListDoClearProjects();
        }

        /// <summary>
        /// Points the entry at the local preview file when it exists, and otherwise sets the link
        /// to null.
        /// </summary>
        internal static void projectsListDoProjectTrumbChanged(ralveto.Project project)
        {
            int index = projectsListIndexOf(project.GetProjectReference());
            if (index < 0)
                return;
            ProjectItem item = projectsList[index];
            ralveto.Project.Trumb thumb = project.Prj4_GetTrumb();
            if (thumb != null && thumb.IsLocalExist(ralveto.Project.ContentSubtype.Preview, null))
                item.SmallPreviewLink = thumb.FullLocalPath(ralveto.Project.ContentSubtype.Preview, null);
            else
                item.SmallPreviewLink = null;
            if (OnProjectsListChanged != null)
            {
                List<ProjectItem> changed = new List<ProjectItem>(1);
                changed.Add(item);
                OnProjectsListChanged(changed);
            }
        }

        /// <summary>
        /// Re-reads the title from the project's stored parameter, not from an in-memory field.
        /// </summary>
        internal static void projectsListDoProjectTitleChanged(ralveto.Project project)
        {
            int index = projectsListIndexOf(project.GetProjectReference());
            if (index < 0)
                return;
            ProjectItem item = projectsList[index];
            item.Title = project.ParamAsString(ralveto.db.ProjectParamType.title);
            if (OnProjectsListChanged != null)
            {
                List<ProjectItem> changed = new List<ProjectItem>(1);
                changed.Add(item);
                OnProjectsListChanged(changed);
            }
        }

        /// <summary>
        /// Uses the stored thumbnail URL as the entry's preview link.
        /// </summary>
        internal static void projectsListDoProjectTrumbUrlChanged(ralveto.Project project)
        {
            int index = projectsListIndexOf(project.GetProjectReference());
            if (index < 0)
                return;
            ProjectItem item = projectsList[index];
            item.SmallPreviewLink = project.ParamAsString(ralveto.db.ProjectParamType.thumb_url);
            if (OnProjectsListChanged != null)
            {
                List<ProjectItem> changed = new List<ProjectItem>(1);
                changed.Add(item);
                OnProjectsListChanged(changed);
            }
        }

        /// <summary>
        /// The project date events are subscribed only on the first call. Any running load is
        /// cancelled, and a fresh worker is queued and returned.
        /// </summary>
        public static vim.WorkersQueue.Worker Request_GetProjectsList()
        {
            if (!isInitLastCacheUpdates)
            {
                isInitLastCacheUpdates = true;
                ralveto.Project.OnLastDateLoadFullCache += OpLastDateLoadFullCache;
                ralveto.Project.OnLastDateUpdateDB += OpLastDateUpdateDB;
            }
            if (projectsList_worker != null)
            {
                projectsList_worker.cancel();
                projectsList_worker = null;
            }
            Work_GetProjectsList work = new Work_GetProjectsList();
            projectsList_worker = vim.WorkersQueue.BeginWork(work, null);
            return projectsList_worker;
        }

        /// <summary>
        /// Exceptions thrown by subscribers are logged so they do not reach the caller.
        /// </summary>
        internal static void onProjectPropsChanged(ralveto.Project project)
        {
            try
            {
                OnProjectPropsChanged?.Invoke(project);
            }
            catch (Exception e)
            {
                Log.Write(e.ToString());
            }
        }

        /// <summary>
        /// Applies server-side project info only to the project that is currently open, persisting
        /// each field that differs and raising a single props event however many fields changed.
        /// </summary>
        public static void TryUpdateProjectProps(ralveto.Project project, ClouderProjectInfo info)
        {
            if (project != vim.UserInfo.Project)
                return;

            bool changed = false;
            if (project.Params.RegularIssuesCreationDisabled != info.RegularIssuesCreationDisabled)
            {
                project.Params.RegularIssuesCreationDisabled = info.RegularIssuesCreationDisabled;
                project.updateProjectRegularIssuesCreationDisabled();
                changed = true;
            }
            if (project.Params.ownerFullName != info.ownerFullName)
            {
                project.Params.ownerFullName = info.ownerFullName;
                project.updateProjectOwnerFullName();
                changed = true;
            }
            // The server title is applied only while the title_changed parameter is false. The
            // list entry is then refreshed from the stored title.
            if (project.Params.title != info.Name && !project.ParamAsBool(ralveto.db.ProjectParamType.title_changed))
            {
                project.Prj4_UpdateTitle(info.Name, false);
                projectsListDoProjectTitleChanged(project);
                changed = true;
            }
            // The stored URL always follows the server value. The list is pointed at the URL only
            // when there is no local preview for the current revision. For example, with a local
            // preview at revision 7 and a current revision of 7, the list keeps showing the local
            // file.
            string cloudThumbUrl = info.SmallPreviewLink;
            string localThumbUrl = project.ParamAsString(ralveto.db.ProjectParamType.thumb_url);
            if (localThumbUrl != cloudThumbUrl)
            {
                project.updateProjectThumbUrl(cloudThumbUrl);
                ralveto.Project.Trumb thumb = project.Prj4_GetTrumb();
                bool thumbIsCurrent = false;
                if (thumb != null && thumb.IsLocalExist(ralveto.Project.ContentSubtype.Preview, null))
                    thumbIsCurrent = thumb.revision_id == project.currentProjectRev.id;
                if (!thumbIsCurrent)
                    projectsListDoProjectTrumbUrlChanged(project);
                changed = true;
            }
            if (changed)
                onProjectPropsChanged(project);
        }

        /// <summary>
        /// The header request runs inside Try. The JSON is captured in a local because a lambda
        /// cannot assign an out parameter.
        /// </summary>
        private static Result doProjectGet(ralveto.ProjectReference projectReference, out JsonData data)
        {
            JsonData _data = null;
            ResultInfo resInfo = Try(new Func<ResultInfo>(() =>
            {
                ClouderProjectInfo header;
                return ClouderProject.GetHeader(projectReference, out header, out _data);
            }), "doProjectGet", -1, false);
            data = _data;
            return resInfo.res;
        }

        /// <summary>
        /// Runs doProjectGet on a delegate's asynchronous invoke and posts the answer to the main
        /// thread. A failure in EndInvoke is reported as Failed with null data.
        /// </summary>
        public static void Request_ProjectGet(ralveto.ProjectReference projectReference, Action<Result, JsonData> answer)
        {
            JsonData data;
            Delegate_ProjectGet func = new Delegate_ProjectGet(doProjectGet);
            // The data passed here is not the result. EndInvoke fills it once the call has
            // finished.
            func.BeginInvoke(projectReference, out data, ar =>
            {
                try
                {
                    Result res = func.EndInvoke(out data, ar);
                    if (answer != null)
                        vim.MainThreadActions.Add(() => answer(res, data));
                }
                catch (Exception)
                {
                    if (answer != null)
                        vim.MainThreadActions.Add(() => answer(Result.Failed, null));
                }
            }, null);
        }

        /// <summary>
        /// Sends a single key/value edit for the project's bucket and returns the web result code.
        /// </summary>
        internal static Result doProjectEditField(ralveto.ProjectReference projectReference, string key, string value)
        {
            return Try(new Func<Result>(() =>
            {
                Result res;
                Web.Request(Web.Methods.projectEdit, out res, new string[] { Web.PROJECT_ID_TAG, projectReference.BucketName, key, value });
                return res;
            }), "doProjectEditField", -1, false);
        }

        /// <summary>
        /// The title update is done entirely by Prj4_UpdateTitle with its second argument true. The
        /// answer is invoked synchronously.
        /// </summary>
        public static void Request_ProjectEditTitle(ralveto.Project project, string new_title, Action<Result> answer)
        {
            ResultInfo resInfo = project.Prj4_UpdateTitle(new_title, true);
            if (answer != null)
                answer(resInfo.res);
        }

        /// <summary>
        /// A local project is updated and answered at once on the calling thread. A cloud project
        /// first needs ChangeMetadata permission, then sends "1" or "0" to the server.
        /// </summary>
        internal static void requestSetRegularIssuesCreationDisabled(ralveto.Project project, bool RegularIssuesCreationDisabled, Action<ResultInfo> answer)
        {
            if (project.IsLocal)
            {
                project.Params.RegularIssuesCreationDisabled = RegularIssuesCreationDisabled;
                project.updateProjectRegularIssuesCreationDisabled();
                answer?.Invoke(ResultInfo.Ok);
                onProjectPropsChanged(project);
                return;
            }
            if (!project.IsEnable(vim.Marker.OP.ChangeMetadata, true))
            {
                answer?.Invoke(new ResultInfo(Result.AccessDenied, null, null));
                return;
            }
            Web.RequestTry(Web.Methods.projectEdit, (ResultInfo resInfo, JsonData data, bool _) =>
            {
                // The value is stored only on success and only if the project was not disposed
                // while the request ran.
                if (resInfo.IsOk && !project.IsDisposed)
                {
                    project.Params.RegularIssuesCreationDisabled = RegularIssuesCreationDisabled;
                    project.updateProjectRegularIssuesCreationDisabled();
                }
                // The answer is delivered on the main thread even when the request failed. The
                // props event is skipped for a disposed project.
                vim.MainThreadActions.Add(() =>
                {
                    answer?.Invoke(resInfo);
                    if (!project.IsDisposed)
                        onProjectPropsChanged(project);
                });
            }, new string[] { Web.PROJECT_ID_TAG, project.GetProjectReference().BucketName, "disableRegularIssueCreation", RegularIssuesCreationDisabled ? "1" : "0" });
        }

        /// <summary>
        /// Returns Ok synchronously without any request when the value already matches.
        /// </summary>
        public static void RequestSetRegularIssuesCreationDisabled(ralveto.Project project, bool RegularIssuesCreationDisabled, Action<ResultInfo> answer)
        {
            if (project.Params.RegularIssuesCreationDisabled == RegularIssuesCreationDisabled)
            {
                if (answer != null)
                    answer(ResultInfo.Ok);
                return;
            }
            requestSetRegularIssuesCreationDisabled(project, RegularIssuesCreationDisabled, answer);
        }

        /// <summary>
        /// The task completes with whichever arrives first, the answer or Cancelled from the token.
        /// TrySetResult makes the later one a no-op.
        /// </summary>
        public static Task<ResultInfo> SetRegularIssuesCreationDisabledAsync(ralveto.Project project, bool RegularIssuesCreationDisabled, CancellationToken cancellationToken)
        {
            TaskCompletionSource<ResultInfo> tcs = new TaskCompletionSource<ResultInfo>();
            cancellationToken.Register(() => tcs.TrySetResult(new ResultInfo(Result.Cancelled, null, null)));
            RequestSetRegularIssuesCreationDisabled(project, RegularIssuesCreationDisabled, resInfo => tcs.TrySetResult(resInfo));
            return tcs.Task;
        }

        /// <summary>
        /// The list entry is refreshed whether or not the thumbnail update succeeded.
        /// </summary>
        public static void Request_EditThumbnail(MemoryStream screenshotStream, string contentType, ralveto.Project project, Action<Result> answer)
        {
            ResultInfo resInfo = project.Prj4_UpdateTrumb(screenshotStream, contentType, project.IsLocal);
            projectsListDoProjectTrumbChanged(project);
            if (answer != null)
                answer(resInfo.res);
        }

        /// <summary>
        /// An empty path returns Ok without uploading. Otherwise the file is sent as part "pic"
        /// named "s1", with a MIME type taken from its extension and the current tick count as the
        /// title.
        /// </summary>
        internal static Result EditThumbnail(string content_file_path, ralveto.ProjectParams Params)
        {
            return Try(new Func<Result>(() =>
            {
                Result res = Result.Ok;
                if (string.IsNullOrEmpty(content_file_path))
                    return Result.Ok;
                Web.MultipartFormDataItem item = new Web.MultipartFormDataItem
                {
                    content_file_path = content_file_path,
                    content_type = ralveto.Utils.MimeTypeFromExtension(Path.GetExtension(content_file_path)),
                    name = "pic",
                    filename = "s1"
                };
                Web.Upload(Web.Methods.screenShotUploadPreview, new List<Web.MultipartFormDataItem> { item }, out res,
                    new string[] { Web.PROJECT_ID_TAG, Params.bucketName, "title", DateTime.Now.Ticks.ToString() });
                if (res != Result.Ok)
                    Log.Write("Error uploading screenshot [{0}]", res);
                return res;
            }), "EditThumbnail", -1, false);
        }

        /// <summary>
        /// Appends each valid role header from the response to the caller's list without clearing
        /// it first. Invalid headers are skipped, and the web result is returned.
        /// </summary>
        private static ResultInfo doLicenseRoleList(int licenseId, List<EdAccessRoleHeader> list)
        {
            return Try(new Func<ResultInfo>(() =>
            {
                ResultInfo resInfo;
                JsonData data = Web.Request(Web.Methods.licenseRoleList, out resInfo, new string[] { Web.LICENSE_ID_TAG, licenseId.ToString() });
                if (resInfo.res == Result.Ok && data != null)
                {
                    for (int count = data.Count, i = 0; i < count; i++)
                    {
                        EdAccessRoleHeader header = new EdAccessRoleHeader(data[i]);
                        if (header.IsValid())
                            list.Add(header);
                    }
                }
                return resInfo;
            }), "doLicenseRoleList", -1, false);
        }
    }
}
