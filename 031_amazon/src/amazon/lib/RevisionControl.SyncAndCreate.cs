/*
 * Pulls server revisions into local project databases and sends local changes back. It also
 * creates new projects and turns local projects into cloud projects. UpdateProject4 opens or
 * reuses a ClouderProject, checks it against the server header and license, and pulls revisions
 * into it. When the database is empty it pulls from revision 0; otherwise it starts after the last
 * synced revision. SyncV4 and Request_BackgroungUpdateProject run that work on the thread pool.
 * Under the WPF or Revit runtime they first take an "rpcLockHostDB" lock keyed by the project
 * folder, and they release it by cancelling the lock's progress object. Prj4_CreateProject and
 * Prj4_UploadProject build or convert projects and end with Commit.
 */
using System;
using System.IO;
using System.Threading;
using ralveto;
using static ralveto.Utils;
using ralveto.db;

namespace amazon.lib
{
    public static partial class RevisionControl
    {
        /// <summary>
        /// Returns the updated project, or null, and always sets result. projectCreated records
        /// whether this call opened the project itself. Failure paths dispose only such a project.
        /// A project passed in by the caller is left open and, on most early failures, returned as
        /// is. The exception handlers return null in every case, even for a caller-supplied
        /// project. onlyOpen loads header and license data into Params but pulls no revisions.
        /// </summary>
        private static ClouderProject UpdateProject4(ProjectReference reference, out ResultInfo result, ClouderProject project, bool updateParamsLocal, ProgressAsyncInterface progress, bool onlyOpen = false, int revizion = -1, bool asV4 = false)
        {
            User user = null;
            var projectCreated = false;
            // Under these two runtimes the lock service must be reachable before anything else
            // runs. The wait is called with 30; if it fails, DorviLinNotInstalled is returned and
            // no project is opened.
            if (vim.HostApp.runtime == vim.HostApp.Runtime.WPF || vim.HostApp.runtime == vim.HostApp.Runtime.Revit)
            {
                if (!DorviLin.ServiceClient.Singleton.WaitConnect(30))
                {
                    result = new ResultInfo(Result.DorviLinNotInstalled, null);
                    return null;
                }
            }
            try
            {
                if (reference == null)
                {
                    throw new ArgumentNullException("UpdateProject4 : Reference cannot be null");
                }
                // Both using scopes are disposed on every exit from this block, including the
                // early returns and any exception that reaches the catch clauses below.
                using (new LogStopwatch(string.Format("Update, reference: '{0}'", reference), null))
                {
                    using (new ResetScoreCounter())
                    {
                        ScoreCounter.Init(0, SyncOperation.PrepareUpdate);
                        Log.StartCounting();
                        if (project == null)
                        {
                            try
                            {
                                // With no file path the bucket name is passed as both arguments to
                                // OpenOrCreate, so the project is located by bucket alone.
                                if (string.IsNullOrEmpty(reference.FilePath))
                                {
                                    // onlyOpen must not create anything, so a reference without a
                                    // file path gives NotAvailable instead of calling
                                    // OpenOrCreate.
                                    if (onlyOpen)
                                    {
                                        result = new ResultInfo(Result.NotAvailable, null);
                                        return null;
                                    }
                                    project = ClouderProject.OpenOrCreate(reference.BucketName, reference.BucketName);
                                }
                                else
                                {
                                    project = ClouderProject.OpenOrCreate(reference.FilePath, reference.BucketName, asV4);
                                }
                            }
                            catch (Exception exception)
                            {
                                Log.Write(exception.ToString());
                                result = new ResultInfo(Result.ErrorData, exception.Message, exception);
                                return null;
                            }
                            // This is set only after OpenOrCreate succeeds. A throw inside
                            // OpenOrCreate is handled by the inner catch, and the outer handlers
                            // never dispose a project this call did not open.
                            projectCreated = true;
                        }
                        // Empty Params means there is no usable local copy. IsOpened is read
                        // before the possible Dispose, so the answer can still tell a locked
                        // database (Busy) apart from a missing file (ErrorData).
                        if (project.Params.Empty)
                        {
                            bool onlyOpenForLock = project.IsOpened;
                            if (projectCreated)
                            {
                                project.Dispose();
                            }
                            if (onlyOpenForLock)
                            {
                                result = new ResultInfo(Result.Busy, null);
                            }
                            else
                            {
                                RevisionControl.ErrorMessage = string.Format("File '{0}' not found", (reference != null) ? reference.FilePath : "n/a");
                                result = new ResultInfo(Result.ErrorData, RevisionControl.ErrorMessage);
                            }
                            return null;
                        }
                        // A non-empty database must belong to the cloud storage currently in use;
                        // otherwise the update is refused with NotAllowedToSwitchClusters. An
                        // empty database skips this check because it holds no data to mix.
                        if (!project.Prj4_IsEmpty() && !Web.CheckSameCloudStorage(project.Params.cloudStorage))
                        {
                            result = new ResultInfo(Result.NotAllowedToSwitchClusters, null);
                            if (projectCreated)
                            {
                                project.Dispose();
                            }
                            return null;
                        }
                        // result takes the GetUser outcome here. When onlyOpen is true it is never
                        // reassigned afterwards, so this is what the caller finally receives on
                        // success. A failure is any value ordered below Result.OK.
                        result = User.GetUser(out user, project.Params.bucketName);
                        var res = result;
                        if (res.res < Result.OK)
                        {
                            if (projectCreated)
                            {
                                project.Dispose();
                                project = null;
                            }
                            return project;
                        }
                        // Clearing the cache forces GetHeader to fetch current permissions,
                        // license id and latest revision number rather than cached values.
                        ClouderProject.ClearProjectInfoCache();
                        ClouderProjectInfo header;
                        res = ClouderProject.GetHeader(reference, out header);
                        if (res.res != Result.OK)
                        {
                            if (projectCreated)
                            {
                                project.Dispose();
                                project = null;
                            }
                            result = res;
                            return project;
                        }
                        vim.UserInfo.License license;
                        // The license named by the header supplies the clash flags copied into
                        // Params below; if it cannot be found, the update stops here.
                        res = TryGetLicenseById(header.license_id, out license);
                        if (res.res != Result.OK)
                        {
                            if (projectCreated)
                            {
                                project.Dispose();
                                project = null;
                            }
                            result = res;
                            return project;
                        }
                        Start(user, "update.", project.Name);
                        // Storage parameters are refreshed before localDir is decided, so the
                        // fallback below sees the refreshed value.
                        Web.UpdateCloudStorageParam(ref project.Params.cloudStorage);
                        // localDir precedence: an existing localDir is kept, otherwise the
                        // header's localStorage fills it. A reference marked IsLocalStorage then
                        // overrides both.
                        if (string.IsNullOrEmpty(project.Params.cloudStorage.localDir))
                        {
                            project.Params.cloudStorage.localDir = header.localStorage;
                        }
                        if (reference.IsLocalStorage)
                        {
                            project.Params.cloudStorage.localDir = reference.LocalStoragePath;
                            if (!project.Prj4_IsEmpty())
                            {
                                project.tryUpdateLocalStoragePath(reference.LocalStoragePath);
                            }
                        }
                        else
                        {
                            // For a reference without its own local storage the reference object
                            // itself is changed to carry the header's path, so the caller sees it
                            // afterwards.
                            reference.LocalStoragePath = header.localStorage;
                        }
                        // When the local storage path check fails, a project this call created is
                        // disposed and null is returned.
                        ResultInfo resLocal = CheckLocalStoragePath(project);
                        if (!resLocal.IsOk)
                        {
                            if (projectCreated)
                            {
                                project.Dispose();
                                project = null;
                            }
                            result = resLocal;
                            return project;
                        }
                        // Header and license values go into Params in memory first; the update*
                        // calls in the non-empty branch below run after this copy.
                        project.Params.Permissions = header.Permisions;
                        project.Params.ExternalLinks = header.ExternalLinks;
                        project.Params.RegularIssuesCreationDisabled = header.RegularIssuesCreationDisabled;
                        project.Params.clashAutomation = license.clashAutomation;
                        project.Params.allowClashBCFExport = license.allowClashBCFExport;
                        // Everything in this block touches revision data; with onlyOpen set only
                        // the license fields at the end are filled in.
                        if (!onlyOpen)
                        {
                            // An empty database takes a full pull from revision 0 up to the
                            // header's latest revision. IsCleared decides whether tables are
                            // created first and deleted again on failure, so a cleared project is
                            // left as it was found.
                            if (project.Prj4_IsEmpty())
                            {
                                var isProjectClear = project.IsCleared;
                                if (isProjectClear)
                                {
                                    // create tables
                                    (project.storage as FolderStorage)!.createDbTables();
                                }
                                {
                                    // The progress object is handed to updateV4, which reports
                                    // through it and may raise UserCancelException, handled by the
                                    // first catch below.
                                    res = project.updateV4(0, header.revision.number, progress);
                                    if (res.res != Result.OK)
                                    {
                                        // Tables created just above are deleted only when this
                                        // call also opened the project; a caller-supplied cleared
                                        // project keeps them.
                                        if (projectCreated)
                                        {
                                            if (isProjectClear)
                                            {
                                                // delete tables
                                                (project.storage as FolderStorage)!.deleteDbTables();
                                            }
                                            project.Dispose();
                                            {
                                                project = null;
                                            }
                                        }
                                        result = res;
                                        return project;
                                    }

                                    // Unlike the updateV4 failure just above, a fillProjectProps
                                    // failure calls update_rollback before the tables are dropped,
                                    // because the pulled revisions are already in the database at
                                    // this point.
                                    res = project.fillProjectProps(header, license);
                                    if (res.res != Result.OK)
                                    {
                                        project.update_rollback();
                                        if (isProjectClear)
                                        {
                                            // delete tables
                                            (project.storage as FolderStorage)!.deleteDbTables();
                                        }
                                        if (projectCreated)
                                        {
                                            project.Dispose();
                                            project = null;
                                        }
                                        result = res;
                                        return project;
                                    }
                                    // Import locals are restored only for a project that started
                                    // out cleared, after both the pull and the property fill have
                                    // succeeded.
                                    if (isProjectClear)
                                    {
                                        project.tryRestoreImportLocals();
                                    }

                                }
                            }
                            else
                            {
                                // For a non-empty database the permission parameter is written
                                // first; if that fails, update_rollback undoes it and nothing else
                                // is synced.
                                res = project.updateProjectParamPermisions();
                                if (res.res != Result.OK)
                                {
                                    project.update_rollback();
                                    if (projectCreated)
                                    {
                                        project.Dispose();
                                        project = null;
                                    }
                                    result = res;
                                    return project;
                                }
                                project.updateProjectExternalLinks();
                                project.updateProjectRegularIssuesCreationDisabled();
                                project.updateProjectOwnerFullName();
                                project.updateProjectClashAutomation();
                                project.updateProjectAllowClashBCFExport();
                                // The last synced revision is the smaller of the stored parameter
                                // and the highest revision in the main branch. Example: parameter
                                // 12, main branch 10, so the count is 10; with a header at 15 the
                                // next call is updateV4(11, 15).
                                int last_rev_num_db = project.ParamAsInt(ProjectParamType.last_update_revision_number);
                                var last_rev_num_sv = project.Prj4_QueryLastRevisionNumber(ProjectBranchType.main);
                                var last_sync_rev_num = last_rev_num_db < last_rev_num_sv ? last_rev_num_db : last_rev_num_sv;
                                // revizion -1 means the header's latest revision. An explicit
                                // target at or below the last synced revision, such as 9 against
                                // 10, pulls nothing and leaves the database as it is.
                                var target_rev = revizion == -1 ? header.revision.number : revizion;
                                if (last_sync_rev_num < target_rev)
                                {
                                    res = project.updateV4(last_sync_rev_num + 1, target_rev, progress);
                                    if (res.res != Result.OK)
                                    {
                                        if (projectCreated)
                                        {
                                            project.Dispose();
                                            project = null;
                                        }
                                        result = res;
                                        return project;
                                    }
                                    // The stored last-revision parameter is advanced only after
                                    // updateV4 succeeds. If writing it fails, the pulled revisions
                                    // are rolled back rather than left without a matching
                                    // parameter.
                                    res = project.updateProjectParamLastRevision();
                                    if (res.res != Result.OK)
                                    {
                                        project.update_rollback();
                                        if (projectCreated)
                                        {
                                            project.Dispose();
                                            project = null;
                                        }
                                        result = res;
                                        return project;
                                    }
                                }
                                // The abbreviation from the header is applied even when no
                                // revisions needed pulling.
                                project.UpdateAbbreviate(header.abbreviate);
                            }
                            if (updateParamsLocal)
                            {
                                project.GetRevisionParamsLocal(header.bucketName);
                            }
                            // Permissions are pushed to the marker API only when it is open; its
                            // last argument is false here, while the right-change requests below
                            // pass true.
                            if (vim.Marker.api.IsOpen())
                            {
                                vim.Marker.api.SetPermissions(project.GetProjectReference(), project.Params.Permissions, false);
                            }
                            // At this point res holds the last successful step of whichever branch
                            // ran, so the caller gets an OK outcome.
                            result = res;
                            project.LastDateUpdateDB = DateTime.Now;
                        }
                        // License id and role are stored for both onlyOpen and full updates, and
                        // the old cache is then given the same id.
                        project.Params.license_id = header.license_id;
                        project.Params.license_role = header.license_role;
                        project.tryUpdateOldCacheLicenceId(project.Params.license_id);
                        return project;
                    }
                }
            }
            catch (UserCancelException)
            {
                // On cancel, RevertOrDispose receives projectCreated so it can tell a project
                // opened here from one owned by the caller; the method still returns null.
                if (project != null)
                {
                    project.RevertOrDispose(projectCreated);
                }
                result = new ResultInfo(Result.Canceled, null);
                return null;
            }
            catch (IOException ioexc)
            {
                // IO and access errors share ProcessExceptionInfo, which also gets the project and
                // projectCreated; both map to Result.ErrorData.
                result = ProcessExceptionInfo(ioexc, project, projectCreated, Result.ErrorData);
                return null;
            }
            catch (UnauthorizedAccessException unauthExc)
            {
                result = ProcessExceptionInfo(unauthExc, project, projectCreated, Result.ErrorData);
                return null;
            }
            catch (Exception exception2)
            {
                Log.Write("UpdateProject4 Error : {0}", new object[] { exception2.Message });
                // When the failure came before GetUser set user, Start is called with a "Not
                // logged in" label and the project name, if any.
                if (user == null)
                {
                    string nameProject = null;
                    if (project != null)
                    {
                        nameProject = project.Name;
                    }
                    Start("Not logged in", "update", nameProject);
                }
                if (project != null)
                {
                    project.RevertOrDispose(projectCreated);
                }
                result = processUnknownExceptionInfo(exception2);
                return null;
            }
        }

        /// <summary>
        /// Incremental pull only: no creation, no permission or license updates. The checks below
        /// reject a null, local, logged-out or disconnected project before any server call. The
        /// revision arithmetic matches UpdateProject4, with the header's latest revision always as
        /// the target.
        /// </summary>
        private static ResultInfo BackgroungUpdateProject(Project _project, ProgressAsyncInterface progress)
        {
            if (_project == null) { return new ResultInfo(Result.InvalidParams, "project == null"); }
            if (_project.IsLocal) { return new ResultInfo(Result.InvalidParams, "not cloud project"); }
            if (vim.UserInfo.IsLogin == false) { return new ResultInfo(Result.NotLoggedIn, "not login"); }
            if (!Web.LastConnected) { return new ResultInfo(Result.ConnectionError); }

            try
            {
                var project = _project as ClouderProject;

                // The cache is cleared so the header reflects the server's current latest
                // revision.
                ClouderProject.ClearProjectInfoCache();
                ClouderProjectInfo header;
                var res = ClouderProject.GetHeader(project.GetProjectReference(), out header);
                if (!res.IsOk)
                {
                    return res;
                }

                int last_rev_num_db = project.ParamAsInt(ProjectParamType.last_update_revision_number);
                var last_rev_num_sv = project.Prj4_QueryLastRevisionNumber(ProjectBranchType.main);
                var last_sync_rev_num = last_rev_num_db < last_rev_num_sv ? last_rev_num_db : last_rev_num_sv;

                if (last_sync_rev_num < header.revision.number)
                {
                    res = project.updateV4(last_sync_rev_num + 1, header.revision.number, progress);
                    if (!res.IsOk)
                    {
                        return res;
                    }
                    // If the parameter write fails, the pull is rolled back. The code then still
                    // falls through, stamping LastDateUpdateDB and the license fields, and returns
                    // the failing res.
                    res = project.updateProjectParamLastRevision();
                    if (!res.IsOk)
                    {
                        project.update_rollback();
                    }
                }

                // When no revisions were missing, res is still the successful GetHeader result and
                // is returned unchanged.
                project.LastDateUpdateDB = DateTime.Now;

                project.Params.license_id = header.license_id;
                project.Params.license_role = header.license_role;

                return res;
            }
            catch(Exception exc)
            {
                return new ResultInfo(Result.Exception, exc.Message, exc);
            }
        }

        /// <summary>
        /// Runs BackgroungUpdateProject on a worker thread and reports through _answer. Under WPF
        /// or Revit it holds the host lock for the project folder while doing so. The lock service
        /// calls back with one of three outcomes: busy, acquired, or a final RPC result. Only busy,
        /// acquired and a failing final result can produce an answer.
        /// </summary>
        public static void Request_BackgroungUpdateProject(Project project, Action<ResultInfo> _answer, ProgressAsyncInterface progress)
        {
            ProgressAsyncInterface lockProgress = null;
            bool locked = false;
            var answer = _answer;

            // The callback is read, cleared, then invoked. Once it has run, a later call through
            // _doAnswer finds null and does nothing; this keeps the busy and error paths from
            // answering after on_lock has.
            var _doAnswer = new Action<ResultInfo>((_res) =>
            {
                var ans = answer;
                answer = null;
                ans?.Invoke(_res);
            });

            // Used for answers given while the lock may be held. Cancelling lockProgress ends the
            // lock before the caller is told the result.
            var doAnswer = new Action<ResultInfo>((_res) =>
            {
                if(lockProgress != null)
                {
                    lockProgress.CancelRequest();
                    Log.Write("END LOCK SyncV4");
                }
                _doAnswer(_res);
            });

            // locked is set first thing, so the lock's final-result callback can see that the
            // update already started and must not answer again.
            var on_lock = new Action(() =>
            {
                locked = true;
                try
                {
                    if (lockProgress != null)
                    {
                        Log.Write("BEGIN LOCK SyncV4");
                    }
                    doAnswer(BackgroungUpdateProject(project, progress));
                }
                catch (Exception exc)
                {
                    Log.Write(exc.ToString());
                    doAnswer(new ResultInfo(Result.Exception, exc.ToString(), exc));
                }
            });

            // Busy means another peer holds the folder lock; the caller gets NotAvailable and no
            // lock needs releasing.
            var on_busy = new Action(() =>
            {
                _doAnswer(new ResultInfo(Result.NotAvailable));
            });
            // Only these runtimes use the shared lock. Elsewhere lockProgress stays null, and
            // doAnswer skips the release step.
            if (vim.HostApp.runtime == vim.HostApp.Runtime.WPF || vim.HostApp.runtime == vim.HostApp.Runtime.Revit)
            {
                // blocked projct folder mode

                string filepath = project.GetProjectReference().FolderName;

                // The returned progress object stands for the held lock; doAnswer cancels it to
                // release the lock, logged as END LOCK.
                lockProgress = DorviLin.ServiceClient.Singleton.appMaster.appShare.rpc.requestLock
                        (
                                "rpcLockHostDB"
                            , DorviLin.MsgArg.SerializeToBytes(new DorviLin.MsgArg { asString = filepath })
                            , (prs, peerId) =>
                            {
                                on_busy();
                            }
                            , (prs) =>
                            {
                                ThreadPool.QueueUserWorkItem((_state) =>
                                {
                                    on_lock();
                                });
                            }
                            , (prs, peerId) =>
                            {
                            }
                            , (res) =>
                            {
                                // A failing final RPC result also cancels the caller's progress,
                                // unless the lock has already been cancel-requested by doAnswer.
                                if (res != DorviLin.RPC.Result.Ok)
                                {
                                    var lp = lockProgress;
                                    if (lp != null)
                                    {
                                        if (!lp.isCancelRequest())
                                        {
                                            progress.CancelRequest();
                                        }
                                    }
                                    // Only a request that never reached on_lock is answered here
                                    // with "rpc.error"; once locked is set, on_lock gives the
                                    // answer.
                                    if (
                                        // the request was canceled
                                        !locked
                                    )
                                    {
                                        _doAnswer(new ResultInfo(Result.Exception, "rpc.error"));
                                    }
                                }
                            }
                        );
            }
            else
            {
                // Without the lock the update still runs off the calling thread.
                ThreadPool.QueueUserWorkItem((_state) =>
                {
                    on_lock();
                });
            }
        }

       
        /// <summary>
        /// Answers whether the project's rights changed and with what outcome. A project that is
        /// not a ClouderProject is answered at once on the calling thread with (Ok, false). For a
        /// cloud project the header is fetched on a worker thread. Permissions are then applied and
        /// RightChangesCheck run through vim.MainThreadActions.
        /// </summary>
        public static void Request_RightChangesCheck(Project project, Action<ResultInfo, bool> answer)
        {
            if (project is ClouderProject)
            {
                // The cache is cleared on the calling thread before the worker starts, so the
                // header fetched below is current.
                ClearProjectInfoCache();

                ThreadPool.QueueUserWorkItem((_state) =>
                {
                    try
                    {
                        // This early disposal answer runs on the worker thread itself, not through
                        // MainThreadActions as the later answers do.
                        if (project.IsDisposed)
                        {
                            answer(new ResultInfo(Result.Exception, "Project disposed"), false);
                            return;
                        }
                        ClouderProjectInfo header;
                        var res = ClouderProject.GetHeader(project.GetProjectReference(), out header);
                        // A second disposal check is made in the queued action because the project
                        // can be disposed between the header fetch and the time the main thread
                        // runs it.
                        vim.MainThreadActions.Add(() =>
                        {
                            if (!res.IsOk)
                            {
                                answer(res, false);
                                return;
                            }
                            if (project.IsDisposed)
                            {
                                answer(new ResultInfo(Result.Exception, "Project disposed"), false);
                                return;
                            }
                            vim.Marker.api.SetPermissions(project.GetProjectReference(), header.Permisions, true);
                            answer(ResultInfo.Ok, (project as ClouderProject).RightChangesCheck());
                        });
                    }
                    catch (Exception exc)
                    {
                        vim.MainThreadActions.Add(() =>
                        {
                            answer(new ResultInfo(Result.Exception, exc.Message, exc), false);
                        });
                    }
                });
            }
            else
            {
                // Non-cloud projects have no server rights to compare, so the answer is OK with no
                // changes.
                answer(ResultInfo.Ok, false);
            }
        }

        /// <summary>
        /// Fetches the current header on a worker thread, then rolls back the project's rights
        /// against it on the main thread. A non-cloud project is answered Ok at once on the calling
        /// thread.
        /// </summary>
        public static void Request_RightChangesRollback(Project project, Action<ResultInfo> answer)
        {
            if (project is ClouderProject)
            {
                ThreadPool.QueueUserWorkItem((_state) =>
                {
                    try
                    {
                        if (project.IsDisposed)
                        {
                            // Disposal found on the worker thread is answered there with a bare
                            // Exception result and no message.
                            answer(new ResultInfo(Result.Exception));
                            return;
                        }
                        ClouderProjectInfo header;
                        var res = ClouderProject.GetHeader(project.GetProjectReference(), out header);
                        vim.MainThreadActions.Add(() =>
                        {
                            // A failed fetch or a disposed project is answered with res itself in
                            // either case, so a disposed project with a good header gets a
                            // successful res.
                            if (!res.IsOk || project.IsDisposed)
                            {
                                answer(res);
                                return;
                            }
                            vim.Marker.api.SetPermissions(project.GetProjectReference(), header.Permisions, true);
                            answer((project as ClouderProject).Prj4_RightChangesRollback(header));
                        });
                    }
                    catch (Exception exc)
                    {
                        vim.MainThreadActions.Add(() =>
                        {
                            answer(new ResultInfo(Result.Exception, null, exc));
                        });
                    }
                });
            }
            else
            {
                answer(ResultInfo.Ok);
            }
        }

        /// <summary>
        /// Commits local changes of the current revision through commitV5. A default progress
        /// covering 0 to 1 is used when none is given. A missing current user name fails before the
        /// project is examined.
        /// </summary>
        private static ResultInfo PutProject4(ClouderProject project, ClouderProgressArgs progress = null, bool checkPermissions = true)
        {
            progress ??= new ClouderProgressArgs("PutProject", null, 0F, 1.0F, 1.0F);
            if (string.IsNullOrEmpty(RevisionControl.CurrentUser.Name))
            {
                RevisionControl.ErrorMessage = "No author";
                return new ResultInfo(Result.Exception, RevisionControl.ErrorMessage);
            }
            if (project.Params.Empty)
            {
                RevisionControl.ErrorMessage = "no local copy (possible no checkout called)";
                return new ResultInfo(Result.NotOk, RevisionControl.ErrorMessage);
            }
            // An unchanged viewer branch yields Result.Empty and no commit is attempted.
            if (!project.is_viewer_branch_changed())
            {
                return new ResultInfo(Result.Empty);
            }

            // checkPermissions is forwarded unchanged, so callers can let commitV5 skip its
            // permission check.
            var resCommit = project.commitV5(project.currentProjectRev, progress, checkPermissions:checkPermissions);
            return resCommit;
        }

        /// <summary>
        /// First commit of a new project: new-project parameters are written, then commitV5 runs
        /// with true as its third argument plus the optional conversion bucket and archive flag.
        /// </summary>
        private static ResultInfo PutNewProject4(ClouderProject project, ClouderProgressArgs progress = null, string convert425bucket = null, bool notArchive425 = false)
        {
            progress ??= new ClouderProgressArgs("PutNewProject", null, 0F, 1.0F, 1.0F);
            // A failed parameter update returns before any commit is attempted.
            var res2 = project.updateNewProjectParams();
            if (!res2.IsOk)
            {
                return res2;
            }
            var resCommit = project.commitV5(project.currentProjectRev, progress, true, convert425bucket, notArchive425);
            return resCommit;
        }

        /// <summary>
        /// Blocks the calling thread, polling every 10 ms for up to two minutes, until the current
        /// user's state is Created. It returns Ok only when that state is reached while still
        /// connected.
        /// </summary>
        public static ResultInfo WaitUpdateUserCapsInfo(ProgressAsyncInterface progress)
        {
            var until = DateTime.Now + new TimeSpan(0, 2, 0);
            // If the connection is already down, the loop is skipped and ConnectionError is
            // returned even when the user state is Created.
            while (Web.LastConnected && vim.UserInfo.CurrentUser.State != vim.UserInfo.UserState.Created)
            {
                if (progress != null && progress.isCancelRequest())
                {
                    return new ResultInfo(Result.Canceled);
                }
                // A timeout is reported as Canceled with its own message, so callers see it the
                // same way as a user cancel.
                if (DateTime.Now > until)
                {
                    return new ResultInfo(Result.Canceled, "WaitUpdateUserCapsInfo Timeout");
                }
                System.Threading.Thread.Sleep(10);
            }
            // Reached either after the user became Created or because the connection dropped; only
            // the connection decides which.
            if (!Web.LastConnected)
            {
                return new ResultInfo(Result.ConnectionError);
            }
            return ResultInfo.Ok;
        }

        /// <summary>
        /// Syncs either an open project (UpdateAndCommit) or one named only by reference (Update),
        /// then calls answer with the project, the result and whether anything was updated. Under
        /// WPF or Revit the work runs inside the host folder lock unless alreadyLocked says the
        /// caller already holds it. In every case the work itself runs on the thread pool.
        /// </summary>
        public static void SyncV4(Project project, ProjectReference projectReference, int revision, bool sendStats, Action<Project, ResultInfo, bool> answer, ProgressAsyncInterface progress, bool alreadyLocked = false, bool checkPermissions = true)
        {
            if (vim.HostApp.runtime == vim.HostApp.Runtime.WPF || vim.HostApp.runtime == vim.HostApp.Runtime.Revit)
            {
                if (!DorviLin.ServiceClient.Singleton.WaitConnect(30))
                {
                    answer(null, new ResultInfo(Result.DorviLinNotInstalled, "DorviLin is unavailable"), false);
                    return;
                }
            }
            ProgressAsyncInterface lockProgress = null;
            // The lock is released before answer runs. There is no single-call guard here, unlike
            // Request_BackgroungUpdateProject.
            var doAnswer = new Action<Project, ResultInfo, bool>((_project, resultInfo, updated) =>
            {
                if (lockProgress != null)
                {
                    lockProgress.CancelRequest();
                    Log.Write("END LOCK SyncV4");
                }
                answer(_project, resultInfo, updated);

            });

            var on_lock = new Action(() =>
            {
                try
                {
                    if (lockProgress != null)
                    {
                        Log.Write("BEGIN LOCK SyncV4");
                    }
                    // Syncing waits until the user capabilities are available, for up to two
                    // minutes; a cancel, timeout or lost connection is answered with updated =
                    // false.
                    var UpdateInfo = WaitUpdateUserCapsInfo(progress);
                    if (!UpdateInfo.IsOk)
                    {
                        doAnswer(project, UpdateInfo, false);
                        return;
                    }

                    // With an open project, UpdateAndCommit's boolean becomes the updated flag
                    // passed to answer.
                    if (project != null)
                    {
                        ResultInfo res;
                        if (UpdateAndCommit(project, out res, sendStats, progress, checkPermissions: checkPermissions))
                        {
                            doAnswer(project, res, true);
                        }
                        else
                        {
                            doAnswer(project, res, false);
                        }
                    }
                    else
                    {
                        ResultInfo resultUpdate;
                        bool updated;
                        // Update receives revision and false as its last argument; its Busy result
                        // triggers the fallback below.
                        var updatedProject = Update(projectReference, out resultUpdate, out updated, sendStats, revision, progress, false);
                        // Fallback when the database is busy: for a file-based reference whose
                        // update still returned a project, the file is reopened. If it holds data,
                        // sits on the viewer branch and is not marked Deprecated (parameter 0),
                        // pending local changes are committed through that second instance
                        // instead.
                        if (resultUpdate.res == Result.Busy)
                        {
                            if (
                                    // not clouder
                                    !string.IsNullOrEmpty(projectReference.FilePath) &&
                                    // canot read
                                    updatedProject != null
                                )
                            {
                                ClouderProject temp_project = ClouderProject.TryOpen(projectReference.FilePath);
                                if (temp_project != null)
                                {
                                    // The using block disposes temp_project as soon as doAnswer
                                    // returns, so the callback receives a project it must not keep
                                    // using.
                                    using (temp_project)
                                    {
                                        {
                                            if (!temp_project.Prj4_IsEmpty())
                                            {
                                                if (temp_project.currentProjectRev.branch_type == ProjectBranchType.viewer)
                                                {
                                                    if (temp_project.ParamAsInt(ProjectParamType.Deprecated) == 0)
                                                    {
                                                        // A cancel request on the caller's progress sets the
                                                        // static ClouderProgressArgs.Canceled flag, which is
                                                        // the cancel path Commit observes; the listener is
                                                        // removed after Commit returns.
                                                        var fcancel = new Action(() =>
                                                        {
                                                            ClouderProgressArgs.Canceled = true;
                                                        });
                                                        ClouderProgressArgs progress_ = new ClouderProgressArgs("Sync", null, 0F, 1.0F, 1.0F);
                                                        progress.AddCancelRequestListener(fcancel);

                                                        var temp_project_me3 = temp_project;

                                                        // Forwards Commit's progress to the caller's
                                                        // progress, adding the current ScoreCounter
                                                        // operation and byte counts when there are any.
                                                        EventHandler<ClouderProgressArgs> handleProgress = (obj, args) =>
                                                        {
                                                            var info = ScoreCounter.GetScoreInfo();
                                                            if (info != null)
                                                            {
                                                                progress.setOperation((int)info.operation, info.transferredBytes, info.totalBytes);
                                                            }
                                                            progress.set(args.Value);
                                                        };
                                                        progressCallback += handleProgress;
                                                        var resCommit = Commit(null, false, temp_project, null, progress_, true);
                                                        progressCallback -= handleProgress;
                                                        progress.RemCancelRequestListener(fcancel);
                                                        // A successful fallback commit is still answered
                                                        // with updated = false because no revisions were
                                                        // pulled.
                                                        doAnswer(temp_project, resCommit, false);
                                                        return;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        doAnswer(updatedProject, resultUpdate, updated);
                    }

                }
                catch (Exception exc)
                {
                    Log.Write(exc.ToString());
                    doAnswer(null, new ResultInfo(Result.Exception, exc.ToString()), false);
                }
            });
            if (vim.HostApp.runtime == vim.HostApp.Runtime.WPF || vim.HostApp.runtime == vim.HostApp.Runtime.Revit)
            {
                // The lock key is the folder of FilePath, except that a reference with a bucket
                // but no file path uses the bucket name. Example: BucketName "b" with an empty
                // FilePath gives "b".
                if (!alreadyLocked)
                {
                    // blocked projct folder mode

                    string filepath = null;
                    if (string.IsNullOrEmpty(projectReference.BucketName))
                    {
                        filepath = ProjectReference.GetFolderName(projectReference.FilePath);
                    }
                    else
                    {
                        if (string.IsNullOrEmpty(projectReference.FilePath))
                        {
                            filepath = projectReference.BucketName;
                        }
                        else
                        {
                            filepath = ProjectReference.GetFolderName(projectReference.FilePath);
                        }
                    }
                    // This overload takes a single completion callback; on success the work is
                    // queued on the thread pool with lockProgress already set, so doAnswer can
                    // release the lock.
                    lockProgress = DorviLin.ServiceClient.Singleton.appMaster.appShare.rpc.requestLock
                            (
                                    "rpcLockHostDB"
                                , DorviLin.MsgArg.SerializeToBytes(new DorviLin.MsgArg { asString = filepath })
                                , (res) =>
                                {
                                    // A failed lock request calls answer directly with
                                    // DorviLinError and on_lock never runs.
                                    if (res != DorviLin.RPC.Result.Ok)
                                    {
                                        string emessage = string.Format("DorviLin rpc.error {0}", res.ToString());
                                        answer(null, new ResultInfo(Result.DorviLinError, emessage), false);
                                        return;
                                    }
                                    ThreadPool.QueueUserWorkItem((_state) =>
                                    {
                                        on_lock();
                                    });
                                }
                            );
                    // The return keeps the unlocked thread-pool path below from also running.
                    return;
                }
            }
            // !Revit
            ThreadPool.QueueUserWorkItem((_state) =>
            {
                on_lock();
            });
        }


        /// <summary>
        /// Makes a new cache folder under GlobalConfig.WorkingFolder and returns its name in
        /// folder_name. Any exception is logged and turned into Result.Exception.
        /// </summary>
        private static ResultInfo prj4_createProjectFolder(string name, out string folder_name)
        {
            folder_name = null;
            try
            {

                // The name is "P_" plus the sanitized project name, cut to 32 characters, then
                // stripped of trailing spaces. Example: "Tower" gives "P_Tower".
                folder_name = "P_" + name.GetValidFileName();
                if (folder_name.Length > 32)
                {
                    folder_name = folder_name.Substring(0, 32);
                }
                folder_name = folder_name.TrimEnd();

                // foldername translation
                var folderPath = Path.Combine(GlobalConfig.WorkingFolder, folder_name);
                // On a clash a two-digit counter is appended after truncation, giving the first
                // free one of "P_Tower_01", "P_Tower_02" and so on. A name can therefore reach 35
                // characters.
                if (Directory.Exists(folderPath))
                {
                    var fidx = 1;
                    var folder_name_mod = string.Empty;
                    do
                    {
                        folder_name_mod = $"{folder_name}_{fidx:D2}";
                        ++fidx;
                    }
                    while (Directory.Exists(Path.Combine(GlobalConfig.WorkingFolder, folder_name_mod)));
                    folder_name = folder_name_mod;
                }
                folderPath = Path.Combine(GlobalConfig.WorkingFolder, folder_name);

                // CreateDirectory runs only after a free name was found, so an existing folder is
                // never reused.
                Directory.CreateDirectory(folderPath);
                return ResultInfo.Ok;
            }
            catch (Exception exc)
            {
                Log.Write(exc.ToString());
                return new ResultInfo(Result.Exception, "Don't create project cache folder", exc);
            }
        }

        /// <summary>
        /// Creates a project in a fresh cache folder and sets _project only on success. A cloud
        /// project is initialized with the license's clash flags and committed at once with the
        /// license id. A local project is only initialized and has a revision selected. Failures
        /// call remove_garbage.
        /// </summary>
        private static ResultInfo Prj4_CreateProject(CreateProjectParams prms, out Project _project)
        {
            _project = null;
            ResultInfo res = ResultInfo.Ok;
            string folderPath = null;
            Project project = null;
            // Cleanup disposes the project and deletes its folder, ignoring delete errors. It does
            // nothing when no project has been opened yet, so the folder is removed only once
            // project is set.
            var remove_garbage = new Action(() =>
            {
                if (project != null)
                {
                    project.Dispose();
                    project = null;
                    if (!string.IsNullOrEmpty(folderPath))
                    {
                        try
                        {
                            Directory.Delete(folderPath, true);
                        }
                        catch
                        {
                        }
                    }
                }
            });

            // An empty name is rejected before any folder is created.
            if (string.IsNullOrEmpty(prms.name))
            {
                return new ResultInfo(Result.InvalidParams, "Project name is empty");
            }

            string folder_name;
            res = prj4_createProjectFolder(prms.name, out folder_name);
            if (!res.IsOk)
            {
                return res;
            }
            folderPath = Path.Combine(GlobalConfig.WorkingFolder, folder_name);

            // Cloud creation needs the user capabilities first, waiting with no cancel source for
            // at most two minutes.
            if (prms.is_cloud)
            {
                res = WaitUpdateUserCapsInfo(null);
                if (!res.IsOk)
                {
                    remove_garbage();
                    return res;
                }
                try
                {
                    project = ClouderProject.OpenOrCreate(ProjectReference.MakeFilePath(folder_name));

                }
                catch (Exception exc)
                {
                    Log.Write(exc.ToString());
                    remove_garbage();
                    return new ResultInfo(Result.ErrorData, exc.Message, exc);
                }
                ProjectRev projectRev;
                projectRev = project.initProjectV4(prms.name, prms.shared_location_path, prms.license.clashAutomation, prms.license.allowClashBCFExport);
                if (projectRev == null)
                {
                    remove_garbage();
                    return new ResultInfo(Result.FileIO);
                }
                project.SelectRevisonById(projectRev.id, false);
                project.GetRevisionParamsLocal(null);

                // The first commit gives the new project its server counterpart under the license
                // id; on failure the local folder is removed again.
                res = Commit(ProjectReference.MakeFilePath(folder_name), true, project as ClouderProject, prms.license.id.ToString());
                if (!res.IsOk)
                {
                    remove_garbage();
                    return res;
                }
            }
            else
            {
                // The local branch has no commit, so res stays ResultInfo.Ok when it succeeds.
                try
                {
                    project = Project.OpenOrCreate(ProjectReference.MakeFilePath(folder_name));
                }
                catch (Exception exc)
                {
                    Log.Write(exc.ToString());
                    remove_garbage();
                    return new ResultInfo(Result.ErrorData, exc.Message, exc);
                }
                    ProjectRev projectRev;
                    projectRev = project.initProjectV4(prms.name);
                    if (projectRev == null)
        		    {
                        remove_garbage();
                        return new ResultInfo(Result.FileIO);
        		    }
                    project.SelectRevisonById(projectRev.id, false);
                    project.GetRevisionParamsLocal(null);
            }
            // _project is assigned only here, after every step has succeeded.
            _project = project;
            return res;
        }

        /// <summary>
        /// Runs Prj4_CreateProject on the thread pool and reports (result, project). The answer
        /// goes through vim.MainThreadActions unless answerInMainThread is false, and a null answer
        /// is allowed.
        /// </summary>
        public static void Prj4_RequestCreateProject(CreateProjectParams prms, Action<ResultInfo, Project> answer, bool answerInMainThread = true)
        {
            var ans = new Action<ResultInfo, Project>((res, prj) =>
            {
                if (answer != null)
                {
                    if (answerInMainThread)
                    {
                        vim.MainThreadActions.Add(() =>
                        {
                            answer(res, prj);
                        });
                    }
                    else
                    {
                        answer(res, prj);
                    }
                }
            });
            // Any exception escaping creation is turned into a result through
            // ResultInfo.FromException with the "CreateProject" label and a null project.
            ThreadPool.QueueUserWorkItem((_state) =>
            {
                try
                {
                    Project project;
                    var res = Prj4_CreateProject(prms, out project);
                    ans(res, project);
                }
                catch (Exception exc)
                {
                    ans(ResultInfo.FromException(exc, "CreateProject"), null);
                }
            });
        }

        /// <summary>
        /// Turns a local project into a cloud project in place and replaces the caller's reference
        /// on success. A second instance is opened as ClouderProject on the same path. Each step
        /// runs only if the one before succeeded: viewer revision, cloud flags, GUIDs, upload
        /// parameters, user properties, Commit. On failure the original project is kept and
        /// CloudToLocal(-1) is called on it.
        /// </summary>
        private static ResultInfo Prj4_UploadProject(CreateProjectParams prms, ref Project project, ProgressAsyncInterface progressAsync, string convert425bucket = null, bool notArchive425 = false)
        {
            if (string.IsNullOrEmpty(prms.name))
            {
                return new ResultInfo(Result.InvalidParams, "Project name is empty");
            }

            if (!prms.is_cloud)
            {
                return new ResultInfo(Result.InvalidParams, "Project params not cloud");
            }

            if (!project.IsLocal)
            {
                return new ResultInfo(Result.InvalidParams, "Project is cloud project");
            }

            // A version string ordered before ProjectParams.ClassVersion by String.Compare is
            // rejected as too old to upload.
            if (String.Compare(project.Params.version, ProjectParams.ClassVersion) < 0)
            {
                return new ResultInfo(Result.InvalidParams, "Project old version");
            }
            ClouderProject clouderProject;
            ResultInfo finalRes;
            try
            {
                // If the second open throws, the original project is left untouched and the
                // exception text is returned.
                clouderProject = ClouderProject.Open(project.ProjectPath);
            }
            catch (Exception exc)
            {
                Log.Write(exc.ToString());
                return new ResultInfo(Result.Exception, exc.ToString(), exc);
            }
            finalRes = ResultInfo.Ok;
            // The viewer revision is selected first, so the cleanup steps that follow apply to it.
            clouderProject.Prj4_selectViewerRevision();
            finalRes = clouderProject.ClearCloudFlags();
            if (finalRes.IsOk)
            {
                finalRes = clouderProject.RenameGuids();
                if (finalRes.IsOk)
                {
                    finalRes = clouderProject.updateProjectForUploadV4(prms.name, prms.shared_location_path, prms.license.clashAutomation, prms.license.allowClashBCFExport);
                    if (finalRes.IsOk)
                    {
                        clouderProject.GetRevisionParamsLocal(null);
                        Log.Write("Prj4_UploadProject.prms.license.id.ToString(): " + prms.license.id.ToString());
                        var cancelHandler = new Action(() =>
                        {
                            ClouderProgressArgs.Canceled = true;
                        });
                        // The static cancel flag is reset before the commit so an earlier cancel
                        // cannot abort this upload; a cancel on progressAsync sets it again
                        // through cancelHandler.
                        ClouderProgressArgs.Canceled = false;
                        ClouderProgressArgs progressArgsCommit = new ClouderProgressArgs("Sync", null, 0F, 1.0F, 1.0F);
                        EventHandler<ClouderProgressArgs> handleProgress = (obj, args) =>
                        {
                            var info = ScoreCounter.GetScoreInfo();
                            if (info != null)
                            {
                                progressAsync.setOperation((int)info.operation, info.transferredBytes, info.totalBytes);
                            }
                            progressAsync.set(args.Value);
                        };
                        
                        // The progress handler and cancel listener are attached only around the
                        // user-properties and commit steps and removed right after.
                        progressCallback += handleProgress;
                        progressAsync.AddCancelRequestListener(cancelHandler);
                        // User properties are opened on the cloud instance and moved from local to
                        // cloud before Commit, then closed after it.
                        finalRes = clouderProject.UserProps.Open(clouderProject, null, false);
                        if (finalRes.IsOk)
                        {
                            finalRes = clouderProject.UserProps.LocalToCloud();
                            if (finalRes.IsOk)
                            {
                                finalRes = Commit(clouderProject.ProjectPath, true, clouderProject, prms.license.id.ToString(), progressArgsCommit, true, convert425bucket, notArchive425);
                                clouderProject.UserProps.Close();
                            }
                        }
                        progressCallback -= handleProgress;
                        progressAsync.RemCancelRequestListener(cancelHandler);
                    }
                }
            }
            // Success hands ownership to the cloud instance: the original project is disposed and
            // the ref parameter now points to clouderProject.
            if (finalRes.IsOk)
            {
                if (clouderProject.Params?.RegularIssuesCreationDisabled ?? false)
                {
                    requestSetRegularIssuesCreationDisabled(clouderProject, true, null);
                }
                // A stored flag disabling regular issue creation is sent to the server before the
                // original project is disposed.
                project.Dispose();
                project = clouderProject;
            }
            else
            {
                // On failure the cloud instance is disposed and the original project is turned
                // back with CloudToLocal(-1); the ref parameter still points to it.
                clouderProject.Dispose();
                project.CloudToLocal(-1);
            }
            return finalRes;
        }

    }
}
