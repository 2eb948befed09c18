/*
 * Covers removing a project, parsing a paged project list from the server, update-then-commit
 * synchronization, opening a project at a requested revision with format-version checks, and the
 * current user's session: ticket creation, ticket checking, capability and avatar fetches, license
 * refreshes and two-factor login. Slow work runs on ThreadPool threads or in asynchronous web
 * callbacks, and results go back to callers through MainThreadActions. The state these paths share
 * is UserInfo.CurrentUser, the pending-request state objects guarded by their locks, and the
 * license listener list. A late result is dropped when its saved user id, state object or user
 * object no longer matches the current one. The usual order is: CreateTicket installs the user and
 * raises the login events, RequestCheckTicket confirms the ticket, and on success
 * RequestUpdateUserCapsInfo and the avatar fetch run, with InvokeOnCurrentUserReady raised once
 * capabilities arrive.
 */
using amazon.lib.WebStorage;
using LitJson;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using ralveto;
using ralveto.db;
using vim;

namespace amazon.lib
{
    /// <summary>
    /// this class not allowed to have reference to "Component", "GameObject" and "Window" objects
    /// it would cause an exception when calling from "ThreadPool"
    /// 
    /// Preconditions:
    /// every public call must call "Start" method
    /// "ResultInfo" returned value must be saved by "ErrorMessage" property
    /// 
    /// </summary>
    public static partial class RevisionControl {
        /// <summary>
        /// The whole body runs inside Try, and the result of Try is returned unchanged.
        /// </summary>
        public static ResultInfo RemoveProject(ralveto.ProjectReference reference) {
            ResultInfo res = Try(() => {
                User user2;
                User.GetUser(out user2);
                // Start is called first, as the class contract requires of every public call.
                Start(user2, "delete project", reference.BucketName);

                // res2 starts as Ok, so with an empty BucketName the server steps are skipped and
                // the method still reports success after the caches are cleared.
                ResultInfo res2 = ResultInfo.Ok;

                // Project deletion
                ClouderProjectInfo info = null;
                if (!string.IsNullOrEmpty(reference.BucketName)) {
                    // An exception from GetHeader is only logged, and res2 keeps its initial Ok.
                    // The archive request below therefore still runs.
                    try {
                        res2 = ClouderProject.GetHeader(reference, out info);
                    } catch(Exception exc) {
                        Log.Write("ERROR : RemoveProject.project.get: {0}", exc.Message);
                    }

                    if (res2.res == Result.Ok) {
                        // The project is archived first. Removal is only a fallback for one kind
                        // of failure.
                        res2 = Web.TryWithHandle500(() => {
                            ResultInfo resinfoWeb;

                            try {
                                Web.Request(Web.Methods.projectArchive, out resinfoWeb, Web.PROJECT_ID_TAG, reference.BucketName);
                            } catch(WebRequestWrapException wrap_exception) {

                                // Only a WebException with ProtocolError status, meaning the
                                // server answered with an error status, falls back to removing the
                                // project. Every other wrapped failure is rethrown to
                                // TryWithHandle500 and the outer Try.
                                if(wrap_exception.Wrap.Error == WebRequestWrapErrorEnum.WebException && wrap_exception.Wrap.webExceptionStatus == WebExceptionStatus.ProtocolError)
                                {
                                    Web.Request(Web.Methods.projectRemove, out resinfoWeb, Web.PROJECT_ID_TAG, reference.BucketName);
                                }
                                else
                                {
                                    throw;
                                }
                            }

                            // resinfoWeb is assigned by whichever request returned normally.
                            return resinfoWeb;
                        }, "projectRemove");
                    }

                    // ProjectNotFound counts as done as well, so a project already gone on the
                    // server is still archived in the local project list.
                    if (res2.res == Result.Ok || res2.res == Result.ProjectNotFound) {
                        projectsListDoArchiveProject(reference.BucketName);
                    }
                }

                // Caches are cleared whatever the server outcome, even when BucketName is empty.
                DeleteCaches(reference);
                return res2;
            }, "RemoveProject");
            return res;
        }

        /// <summary>
        /// Turns a JSON date into local time. A numeric value is read as seconds since 1970-01-01
        /// UTC, and anything else is parsed as a date string with the invariant culture. A null
        /// value, or one that fits neither form, gives default(DateTime).
        /// </summary>
        internal static DateTime getDate(JsonData jDate) {
            DateTime date;
            date = default;
            if (jDate != null) {
                String val = jDate.ToString();
                double time;
                // The numeric form is tried first. For example, "86400" becomes 1970-01-02 00:00
                // UTC, which is then converted to local time; ToLocalTime treats the
                // unspecified-kind epoch value as UTC.
                if (Double.TryParse(val, out time)) {
                    DateTime dateTime = new DateTime(1970, 1, 1, 0, 0, 0, 0);
                    date = dateTime.AddSeconds(time).ToLocalTime();
                } else if (DateTime.TryParse(val, CultureInfo.InvariantCulture, DateTimeStyles.None, out date)) {
                    date = date.ToLocalTime();
                }
            }
            return date;
        }

        /// <summary>
        /// Get project list
        /// </summary>
        /// <param name="page">Page number</param>
        /// <param name="limit">Count of project per one page</param>
        /// <param name="answer">Answer callback</param>
        public static void RequestListProjects(int page, int limit, bool hideBadProjects, Action<ResultInfo, ICollection<ProjectInfo>, int> answer) {
            // Every outcome goes through doAnswer, so answer runs from the MainThreadActions queue
            // and never on the web callback's thread. A null answer silently discards the result.
            Action<ResultInfo, ICollection<ProjectInfo>, int> doAnswer = delegate (ResultInfo resInfo, ICollection<ProjectInfo> lst, int total) {
                if (answer != null) {
                    MainThreadActions.Add(() => {
                        answer(resInfo, lst, total);
                    });
                }
            };

            // page and limit are sent as name/value string pairs.
            Web.RequestTry(Web.Methods.projectGetList, delegate (ResultInfo resInfo, JsonData data, bool CompletedSynchronously) {
                var projects = new List<ProjectInfo>();
                // A failed request or missing data gives an empty list and a total of 0.
                if (!resInfo.IsOk || data == null) {
                    Log.Write("RequestListProjects.error result: {0}, data == null", resInfo.ToString());
                    doAnswer(resInfo, projects, 0);
                    return;
                }

                // An exception anywhere in parsing lands in the catch below and is reported as
                // WrongData.
                try {
                    // The total is read before data is replaced by the "data" array. It is the
                    // server's count and can exceed the number of entries returned on this page.
                    var project_totalcount = data["count"].GetInt();
                    data = data["data"];
                    if (!data.IsArray) {
                        const string mess = "listProject returns non-array";
                        Log.Write("RequestListProjects.error: {0}", mess);
                        doAnswer(new ResultInfo(Result.WrongData, mess, null), projects, 0);
                        return;
                    }

                    Log.Write("RequestListProjects: Page {0}, found projects: {1}", page, data.Count);
                    foreach (JsonData curprj in data) {
                        JsonData rev_data = curprj["revision"];
                        JsonData uuid_data = curprj["id"];
                        JsonData name_data = curprj["title"];

                        // When hideBadProjects is false, every entry is kept whether or not it has
                        // a revision or an id.
                        if (!hideBadProjects || (rev_data != null && uuid_data != null)) {
                            var pi = new ProjectInfo(null);
                            pi.name = (string)name_data;
                            // -1 means no revision number was found, and it stays -1 when
                            // "revision" is absent.
                            pi.revision = -1;

                            curprj.TryGetValue("uuid", out pi.uuid);
                            curprj.TryGetValue("archived", out pi.archived);
                            curprj.TryGetValue("frozen", out pi.suspended);

                            JsonData jdata = null;
                            pi.bucketName = uuid_data.ToString();
                            jdata = curprj["accessLevel"];
                            if (jdata != null)
                                pi.access = (int)jdata;

                            // A revision object without "number" leaves revision at -1, because
                            // the KeyNotFoundException is swallowed.
                            if (rev_data != null) {
                                try {
                                    pi.revision = (int)rev_data["number"];
                                } catch (KeyNotFoundException ) {
                                }

                                // The version string is copied only when the key is present, so
                                // pi.version otherwise keeps its constructor value.
                                if (rev_data.TryGetValue("project_version", out string ver))
                                    pi.version = ver;
                            }

                            JsonData userdata = curprj["owner"];
                            if (userdata != null) {
                                pi.author = (string)userdata["fullname"];
                            }

                            pi.date = getDate(curprj["updated"]);
                            // Preview links are optional: a failure while reading them is ignored,
                            // and smallPreviewLink stays null unless "smallPreview" is present.
                            try {
                                jdata = curprj["preview"];
                                pi.previewLink = jdata != null ? (string)jdata : null;
                                pi.smallPreviewLink = null;
                                jdata = curprj["smallPreview"];
                                if (jdata != null)
                                    pi.smallPreviewLink = (string)jdata;
                            } catch {
                            }


                            // If reading "created" throws, the creation date falls back to the
                            // update date read above.
                            try {
                                pi.created = getDate(curprj["created"]);
                            } catch {
                                pi.created = pi.date;
                            }

                            // localPath is read only for entries flagged isLocal.
                            curprj.TryGetValue("isLocal", out bool isLocal);
                            if (isLocal) {
                                curprj.TryGetValue("localPath", out pi.localStorage);
                            }

                            // Each permission flag changes only when its key is present: 0 gives
                            // false and any other integer gives true.
                            if (curprj.TryGetValue("deleteProject", out int enab))
                                pi.enableDelete = enab != 0;
                            if (curprj.TryGetValue("archiveProject", out enab))
                                pi.enableArchive = enab != 0;
                            if (curprj.TryGetValue("shareProject", out enab))
                                pi.enableShare = enab != 0;

                            if (curprj.TryGetValue("license_id", out enab))
                                pi.licenseId = enab;
                            // licenseRole is clamped to the range 0 to 5. For example, 7 or -1
                            // becomes 0, while 3 is kept.
                            if (curprj.TryGetValue("licenseRole", out enab)) {
                                if (enab < 0 || enab > 5)
                                    enab = 0;
                                pi.licenseRole = enab;
                            }

                            projects.Add(pi);
                        }
                    }
                    doAnswer(resInfo, projects, project_totalcount);
                } catch (Exception ex) {
                    // The partial list collected before the failure is still passed on, together
                    // with a WrongData result.
                    Log.Write("RequestListProjects.error: {0}", ex.ToString());
                    doAnswer(new ResultInfo(Result.WrongData, "Error parse project list", ex), projects, 0);
                }
            }, "page", page.ToString(), "limit", limit.ToString());
        }

        public static void ClearProjectInfoCache() {
            ClouderProject.ClearProjectInfoCache();
        }

        /// <summary>
        /// Only a ClouderProject can be synchronized. Any other project fails with WrongData, and
        /// ErrorMessage is set as the class contract requires. A project whose Params.version sorts
        /// before ClassVersion under the culture-sensitive string.Compare is not synchronized at
        /// all, and the method returns true with Ok.
        /// </summary>
        private static bool UpdateAndCommit(ralveto.Project project, out ResultInfo res, bool sendStats, ralveto.ProgressAsyncInterface progress, bool checkPermissions = true) {
            // SendStatistics is static state that applies to the whole operation that follows.
            SendStatistics = sendStats;
            ClouderProject clouderProject = project as ClouderProject;
            if (clouderProject == null) {
                res = new ResultInfo(Result.WrongData, "Can't synchronize local project!", null);
                ErrorMessage = "Can't synchronize local project!";
                return false;
            }

            int code = string.Compare(project.Params.version, ralveto.ProjectParams.ClassVersion);

            // A result of zero or more means the project's format is at least the class version.
            if(code >= 0)
                return UpdateAndCommit4(clouderProject, out res, progress, checkPermissions);

            res = ResultInfo.Ok;
            return true;
        }

        /// <summary>
        /// Runs an update and then, if the viewer branch changed, a commit. While the commit
        /// returns ProjectCommitSyncError, it runs a fresh update and commits again as long as that
        /// update succeeds or finds no changes. Progress is shared out as: first update 0 to 0.1,
        /// commit 0.1 to 1.0, retry update 0.9 to 1.0; without a commit the first update uses the
        /// full 0 to 1 range. res holds the last result. The return value is true if the first
        /// update or any retry update succeeded.
        /// </summary>
        private static bool UpdateAndCommit4(ClouderProject clouderProject, out ResultInfo res, ralveto.ProgressAsyncInterface progressAsync, bool checkPermissions = true) {
            // commit is decided once, before anything runs. It sets both the progress scaling and
            // whether the commit loop runs.
            bool commit = clouderProject.is_viewer_branch_changed();
            ClouderProgressArgs clouderProgress = null;
            ralveto.ProgressAsyncInterface progressUpdate = progressAsync;
            // Before a commit starts (clouderProgress still null), cancellation goes to
            // progressUpdate.CancelRequest. Because the lambda captures the variable, it reaches
            // whichever wrapper is current. Once a commit has begun, cancellation sets the static
            // ClouderProgressArgs.Canceled flag instead, which the retry updates also check.
            Action progressAsync_CancelCallback = () => {
                if (clouderProgress == null) {
                    progressUpdate.CancelRequest();
                } else {
                    ClouderProgressArgs.Canceled = true;
                }
            };
            // The wrapper passes on the transfer counters from ScoreCounter and scales progress.
            // An update at 0.5 reports 0.05 when a commit follows, and 0.5 otherwise.
            progressUpdate = new ralveto.ProgressAsync((prs) => {
                var si = ScoreCounter.GetScoreInfo();
                if (si != null) {
                    progressAsync.setOperation((int)si.operation, si.transferredBytes, si.totalBytes);
                }
                float value = prs.Get(out string message);
                progressAsync.set(commit ? value * 0.1f : value, message);
            }, false);

            progressAsync.AddCancelRequestListener(progressAsync_CancelCallback);
            // Canceled is static, so it is reset here to keep an earlier operation's cancellation
            // from ending this one.
            ClouderProgressArgs.Canceled = false;
            var reference = clouderProject.GetProjectReference();
            var res1 = UpdateProject4(reference, out var res_update, clouderProject, false, progressUpdate, false);
            // A cancellation during the update replaces whatever result it produced with
            // ProjectCommitSyncCancel.
            if (ClouderProgressArgs.Canceled) {
                res_update = new ResultInfo(Result.ProjectCommitSyncCancel);
            }
            bool res1_ok = res_update.IsOk;

            res = res_update;

            // Negative result codes count as failures. A failure or a cancellation stops before
            // any commit and removes the cancel listener.
            if (res.res < 0 || res.res == Result.ProjectCommitSyncCancel) {
                progressAsync.RemCancelRequestListener(progressAsync_CancelCallback);
                return false;
            }

            if (commit) {
                // Each pass commits once. Only ProjectCommitSyncError leads to another update and
                // another pass.
                do {
                    // Setting clouderProgress here moves the cancel callback onto the
                    // Canceled-flag path for the rest of the operation.
                    clouderProgress = new ClouderProgressArgs("Sync", null, 0.0f, 1.0f, 1.0f);
                    // Commit progress maps to 0.1 + value × 0.9. For example, a commit at 0.5
                    // reports 0.55.
                    EventHandler<ClouderProgressArgs> localprogress = (object obj, ClouderProgressArgs args) => {
                        var si = ScoreCounter.GetScoreInfo();
                        if (si != null) {
                            progressAsync.setOperation((int)si.operation, si.transferredBytes, si.totalBytes);
                        }
                        progressAsync.set(0.1f + args.Value * 0.9f);
                    };

                    // progressCallback is a static event. The handler is attached only for this
                    // Commit call and detached right after, so later commits don't report into
                    // this progress object.
                    progressCallback += localprogress;
                    ResultInfo resinfoUpdate2 = Commit(null, false, clouderProject, null, clouderProgress, checkPermissions);
                    res = resinfoUpdate2;
                    progressCallback -= localprogress;
                    progressAsync.RemCancelRequestListener(progressAsync_CancelCallback);
                    // Any other commit result, success or failure, ends the loop with res holding
                    // the commit's result.
                    if (resinfoUpdate2.res != Result.ProjectCommitSyncError) {
                        break;
                    }

                    // The retry update maps into the last tenth. For example, 0.5 reports 0.95.
                    progressUpdate = new ProgressAsync((prs) => {
                        var si = ScoreCounter.GetScoreInfo();
                        if (si != null) {
                            progressAsync.setOperation((int)si.operation, si.transferredBytes, si.totalBytes);
                        }

                        float value = prs.Get(out string message);
                        progressAsync.set(0.9f + value * 0.1f, message);
                    }, false);

                    progressAsync.AddCancelRequestListener(progressAsync_CancelCallback);
                    ClouderProject presNew = UpdateProject4(clouderProject.GetProjectReference(), out var res_update2, clouderProject, false, progressUpdate, false);
                    if (ClouderProgressArgs.Canceled) {
                        res_update2 = new ResultInfo(Result.ProjectCommitSyncCancel);
                    }

                    progressAsync.RemCancelRequestListener(progressAsync_CancelCallback);

                    // res1_ok becomes true as soon as any update succeeds, even if a later step
                    // fails.
                    res1_ok = res1_ok || res_update2.IsOk;
                    res = res_update2;
                } while (res.IsOkOrNoChanges);
            }

            // The caller learns the detailed outcome from res, not from this value.
            return res1_ok;
        }

        /// <summary>
        /// Reads the project header to check its format version before opening anything. On any
        /// failure it returns null, and res says why. revision -1 means the latest revision.
        /// projectUpdated is true only when Update4 reports an Ok update.
        /// </summary>
        public static ralveto.Project Update(ralveto.ProjectReference reference, out ResultInfo res, out bool projectUpdated, bool sendStats = false, int revision = -1, ralveto.ProgressAsyncInterface progress = null, bool onlyOpen = false) {
            projectUpdated = false;
            ClouderProjectInfo info;
            try {
                res = ClouderProject.GetHeader(reference, out info);
                if (res.res != Result.Ok) {
                    return null;
                }
            } catch (Exception ex) {
                res = processUnknownExceptionInfo(ex, ex.Message);
                return null;
            }

            SendStatistics = sendStats;
            // A no-op progress object is put in place of a null one, so the update path always has
            // somewhere to report.
            if (progress == null) {
                progress = new ralveto.ProgressAsync((prs) => { }, false);
            }

            // The header's project version must not sort before ClassVersion under the
            // culture-sensitive string.Compare. Otherwise the project is rejected with
            // ProjectVersionNotSupported.
            int code = string.Compare(info.revision.projectVersion, ralveto.ProjectParams.ClassVersion);
            if(code >= 0) {
                // The operation display is reset to IDLE with zero byte counts before the open
                // starts.
                progress.setOperation((int)Amazon.OperationEnum.IDLE, 0, 0);
                Project prj = Update4(reference, out res, out projectUpdated, progress, onlyOpen, revizion:revision);

                // With revision -1 there is nothing to verify. A failed open also returns whatever
                // Update4 produced.
                if(!res.IsOk || revision == -1) {
                    return prj;
                }

                // Проверка что ревизия с запрошенным номером действительно открылась
                List<ProjectRev> lr = prj.Prj4_GetListRevisions();
                // These checks confirm that the requested revision actually opened. Each failure
                // disposes the opened project before returning null.
                if(lr == null) {
                    prj.Dispose();
                    res = new ResultInfo(Result.Prj4_CanNotGetListRevisions);
                    return null;
                }

                ProjectRev needRev = null;
                foreach(ProjectRev rw in lr) {
                    if(rw.number == revision) {
                        needRev = rw;
                        break;
                    }
                }

                if(needRev == null) {
                    prj.Dispose();
                    res = new ResultInfo(Result.VERIFICATION_ERROR, $"Revision {revision} not found");
                    return null;
                }

                // The chosen revision's own format version is checked too, because it can differ
                // from the header's version checked above.
                int code2 = string.Compare(needRev.project_version, ralveto.ProjectParams.ClassVersion);
                if(code2 >= 0) {
                    return prj;
                } else {
                    prj.Dispose();
                    res = new ResultInfo(Result.ProjectVersionNotSupported, $"Not supported project version: {needRev.project_version}");
                    return null;
                }
            } else {
                res = new ResultInfo(Result.ProjectVersionNotSupported, $"Not supported project version: {info.revision.projectVersion}");
                return null;
            }
        }

        /// <summary>
        /// Opens or updates the project from its reference through UpdateProject4. The project is
        /// returned in every case, even on failure. projectUpdated is false for negative codes and
        /// for cancellation; otherwise it follows IsOk.
        /// </summary>
        private static Project Update4(ralveto.ProjectReference reference, out ResultInfo res, out bool projectUpdated, ralveto.ProgressAsyncInterface progress, bool onlyOpen=false, int revizion = -1) {
            res = new ResultInfo(Result.WrongData);
            ResultInfo res_upd;
            ClouderProject project = UpdateProject4(reference, out res_upd, null, true, progress, onlyOpen, revizion);
            res = res_upd;
            if(res.res < 0) {
                projectUpdated = false;
                return project;
            }
            if(res.res == Result.ProjectCommitSyncCancel) {
                projectUpdated = false;
                return project;
            }
            // A non-negative result that is not Ok, for example no changes, leaves projectUpdated
            // false.
            projectUpdated = res_upd.IsOk;

            return project;
        }

        /// <summary>
        /// Raised by the Invoke methods below. All of them except OnCurrentUserDataChanged swallow
        /// handler exceptions, which also skips any handlers after the failing one in the
        /// invocation list.
        /// </summary>
        public static event Action OnCurrentUserLogin;
        public static event Action OnCurrentUserLoginTemporary;
        public static event Action OnCurrentUserAvatar;
        public static event Action OnCurrentUserReady;
        public static event Action<bool> OnCurrentUserLogout;
        public static event Action<UserDataInfo> OnCurrentUserDataChanged;

        /// <summary>
        /// The project list's login handling runs before subscribers are told, so handlers see the
        /// updated list state.
        /// </summary>
        internal static void InvokeOnCurrentUserLogin() {
            projectsListDoUserLogin();

            if(OnCurrentUserLogin != null) {
                try {
                    OnCurrentUserLogin();
                } catch {
                }
            }
        }

        internal static void InvokeOnCurrentUserLoginTemporary() {
            projectsListDoUserLogin();

            if(OnCurrentUserLoginTemporary != null) {
                try {
                    OnCurrentUserLoginTemporary();
                } catch {
                }
            }
        }

        internal static void InvokeOnCurrentUserAvatar() {
            if(OnCurrentUserAvatar != null) {
                try {
                    OnCurrentUserAvatar();
                } catch {
                }
            }
        }

        /// <summary>
        /// Raised once capabilities have been fetched. The clock offset and AccountManager are
        /// updated before subscribers run.
        /// </summary>
        internal static void InvokeOnCurrentUserReady() {
            Web.TryUpdateClockOffset();
            AccountManager.OnConnectionEstablished();

            if(OnCurrentUserReady != null) {
                try {
                    OnCurrentUserReady();
                } catch {
                }
            }
        }

        /// <summary>
        /// doesErrorHappen is true when the server rejected the ticket in RequestCheckTicket.
        /// </summary>
        internal static void InvokeOnCurrentUserLogout(bool doesErrorHappen) {
            projectsListDoUserLogout();
            AccountManager.OnCurrentUserLogout(doesErrorHappen);

            if(OnCurrentUserLogout != null) {
                try {
                    OnCurrentUserLogout(doesErrorHappen);
                } catch {
                }
            }
        }

        /// <summary>
        /// Merges concurrent refreshes: the first caller sends the request, and later callers add
        /// only their callback while it is pending. When the response arrives, every queued
        /// callback runs once with the same result through MainThreadActions. When no user is
        /// logged in, callback runs at once with PERMISSION_DENIED and is not queued.
        /// </summary>
        public static void RequestUpdateUserLicenses(Action<ResultInfo> callback) {
            if(!UserInfo.IsLogin) {
                if(callback != null)
                    callback(new ResultInfo(Result.PERMISSION_DENIED));
                return;
            }

            // The user id is captured so that licenses arriving after a logout or user switch are
            // not applied to a different user. Such a response is reported as CancelledByUser.
            var usr = UserInfo.CurrentUser?.UserId;
            Action<ResultInfo, JsonData, bool> request_handler = (resInfo, data, stillCompletingSynchronously) => {
                try {
                    if(resInfo.IsOk) {
                        if(UserInfo.CurrentUser?.UserId == usr) {
                            UserInfo.CurrentUser.SetLicenses(data);
                        } else {
                            resInfo = new ResultInfo(Result.CancelledByUser, UserInfo.IsLogin ? "User relogin" : "User logout");
                        }
                    }
                } catch(Exception ex) {
                    resInfo = ProcessAsyncExceptionInfo(ex);
                } finally {
                    // Listeners are released in finally, even when SetLicenses throws. Otherwise
                    // the list would stay non-empty and no later refresh would ever send a
                    // request.
                    MainThreadActions.Add(() => {
                        List<Action<ResultInfo>> callbacks;
                        // The list is copied and cleared under the lock, so callbacks run outside
                        // it. A callback that calls RequestUpdateUserLicenses again starts a new
                        // request.
                        lock(updateLicensesListeners) {
                            callbacks = new List<Action<ResultInfo>>(updateLicensesListeners);
                            updateLicensesListeners.Clear();
                        }

                        foreach(var cb in callbacks) {
                            if(cb != null) {
                                try {
                                    cb(resInfo);
                                } catch(Exception ex) {
                                    Log.Write(ex.ToString());
                                }
                            }
                        }
                    });
                }
            };

            lock(updateLicensesListeners) {
                updateLicensesListeners.Add(callback);
                // A count above one means a request is already in flight and will serve this
                // callback. A null callback still counts here, though it is skipped at delivery.
                if(updateLicensesListeners.Count > 1) {
                    return;
                }
            }

            Web.RequestTry(Web.Methods.userLicenses, request_handler);
        }

        /// <summary>
        /// The token is checked only when the result arrives. It does not stop the request, and
        /// cancellation is reported as a ProjectCommitSyncCancel result, not as a cancelled task.
        /// When no user is logged in, the task completes synchronously.
        /// </summary>
        public static Task<ResultInfo> UpdateUserLicensesAsync(System.Threading.CancellationToken cancellationToken) {
            var tcs = new TaskCompletionSource<ResultInfo>();
            RequestUpdateUserLicenses((resInfo) => {
                if(cancellationToken.IsCancellationRequested) {
                    tcs.SetResult(new ResultInfo(Result.ProjectCommitSyncCancel));
                } else {
                    tcs.SetResult(resInfo);
                }
            });
            return tcs.Task;
        }

        /// <summary>
        /// Unlike the other Invoke methods, exceptions from handlers reach the caller.
        /// </summary>
        internal static void InvokeOnCurrentUserDataCanged(UserDataInfo ud) {
            if(OnCurrentUserDataChanged != null) {
                OnCurrentUserDataChanged(ud);
            }
        }

        /// <summary>
        /// Points the storage client at the current user's storage. When the user's region differs
        /// from the given region, the storage description must come from data["storage"]; without
        /// it an ApplicationException is thrown. A user with no ServerRegion always keeps their own
        /// storage.
        /// </summary>
        internal static void ApplyEndpoint_v4(string region, JsonData data = null) {
            var user = UserInfo.CurrentUser;
            var storage = user.ServerStorage;
            if(user.ServerRegion != null && user.ServerRegion.id != region) {
                Log.Write("ApplyEndpoint_v4: User region [{0}] differs form project region [{1}]", user.ServerRegion.id, region);
                Exception error = null;
                if(data != null) {
                    if(data.TryGetValue("storage", out var val)) {
                        storage = JsonMapper.ToObject<vim.UserInfo.ServerInfo>(val.ToJson());
                    } else {
                        error = new ApplicationException("No storage data in credential data");
                    }
                } else {
                    error = new ApplicationException("No credential data");
                }
                if(error != null)
                    throw error;
            }

            var endpoint = storage.host;
            // The port is added unless it is 80 or 443. For example, host "h" with port 8080 gives
            // "h:8080".
            if(storage.port != 80 && storage.port != 443) {
                endpoint = storage.host + ":" + storage.port;
            }
            // An endpoint that does not already start with the protocol is rebuilt by UriBuilder,
            // with the protocol as the scheme.
            if(!endpoint.StartsWith(storage.protocol)) {
                var ub = new UriBuilder(storage.protocol, endpoint);
                endpoint = ub.ToString();
            }
            // The bucket name is looked up under "projects".
            WebStorage.Client.settings.set(endpoint, storage.GetBucketName("projects"));
        }

        /// <summary>
        /// Fetches the region's services for the logged-in, non-temporary user, at most one request
        /// per user at a time. A result is used only if its state object is still the current one
        /// and the user has not changed. Success updates and writes the capabilities and raises
        /// OnCurrentUserReady. Failure retries after a 10.0 delay while the connection is up.
        /// </summary>
        internal static void RequestUpdateUserCapsInfo() {
            if(!Web.LastConnected)
                return;

            if(Web.ShareOnlineMirror == true)
                return;

            if(!UserInfo.IsLogin)
                return;

            if(UserInfo.IsLoginTemporaty)
                return;

            lock(requestUpdateUserCapsInfoLock) {
                // A pending request for the same user makes this call a no-op. For a different
                // user the new state replaces the old one, so the older result is dropped when it
                // arrives.
                if(requestUpdateUserCapsInfoState != null && requestUpdateUserCapsInfoState.userId == UserInfo.CurrentUser?.UserId) {
                    return;
                }

                requestUpdateUserCapsInfoState = new RequestCheckState() { userId = UserInfo.CurrentUser?.UserId };
                ThreadPool.QueueUserWorkItem((object _state) => {
                    JsonData data = null;
                    var resInfo = Try(() => {
                        ResultInfo resInfo2;
                        data = Web.Request(Web.Methods.regionServices, out resInfo2);

                        return resInfo2;
                    }, "RequestUpdateUserCaps");

                    MainThreadActions.Add(() => {
                        // A result that arrives while a temporary login is current is ignored.
                        if(UserInfo.IsLoginTemporaty)
                            return;

                        var state = _state as RequestCheckState;
                        lock(requestUpdateUserCapsInfoLock) {
                            if(requestUpdateUserCapsInfoState != state) {
                                return;
                            }

                            // The state is cleared before the user check, so a later call can
                            // start a fresh request.
                            requestUpdateUserCapsInfoState = null;

                            if(state.userId != UserInfo.CurrentUser?.UserId) {
                                return;
                            }
                        }

                        if(resInfo.IsOk) {
                            UserInfo.CurrentUser.UpdateCaps_v4(data);
                            Log.Write("Services : {0}", JsonMapper.ToJson(data));
                            try {
                                // A failure to write the capabilities is only logged, and the
                                // ready event is still raised.
                                ralveto.Utils.WriteUserCapsFunc(UserInfo.CurrentUser.Caps);
                            } catch(Exception exc) {
                                Log.Write("ERROR at WriteUserCapsFunc : {0}", exc.Message);
                            }

                            InvokeOnCurrentUserReady();
                        } else {
                            if(Web.LastConnected) {
                                // The retry goes through MainThreadActions and passes back through
                                // all the entry checks, so it stops after a logout or disconnect.
                                MainThreadActions.Add(10.0, RequestUpdateUserCapsInfo);
                            }
                        }
                    });
                }, requestUpdateUserCapsInfoState);
            }
        }

        /// <summary>
        /// Each early return that doesn't set resInfo reports WrongData: a null region, a missing
        /// email on a non-temporary ticket, an empty ticket value, a ticket that won't parse, or a
        /// timestamp that can't be turned into a date.
        /// </summary>
        public static ITicket CreateTicket(string ticketValue, bool ticketTemporary, string email, ServerNode region, out ResultInfo resInfo, bool check = true) {
            resInfo = new ResultInfo(Result.WrongData);
            if(region == null) {
                return null;
            }

            if(string.IsNullOrEmpty(email) && !ticketTemporary) {
                return null;
            }

            // The email is lowercased before it is stored in the new UserInfo.
            email = email?.ToLowerInvariant();

            if(string.IsNullOrEmpty(ticketValue)) {
                return null;
            }

            ITicket new_ticket = UserInfo.CurrentTicket;
            // Asking again for the current ticket with the same value and temporary flag returns
            // it unchanged. There is no region change and no login events are raised.
            if(new_ticket != null && new_ticket.Value == ticketValue && new_ticket.Temporary == ticketTemporary) {
                resInfo = ResultInfo.Ok;
                return new_ticket;
            }

            // With check on, only the timestamp taken from the ticket is used here.
            if(check) {
                if(!UserInfo.ExtractUserNameAndToken(ticketValue, out var user_email, out var user_token, out var org_id, out var pool_id, out var user_id, out var ts, out var th, out var td))
                    return null;

                try {
                    // ts is read as DateTime ticks and compared with UtcNow. An unparsable ts
                    // leaves 0, which is year 1 and always in the past, so the result is
                    // AuthTicketExpired. Ticks outside DateTime's range throw and end in the catch
                    // with WrongData.
                    long lts = 0;
                    long.TryParse(ts, out lts);
                    DateTime dts = new DateTime(lts);
                    if(DateTime.UtcNow > dts) {
                        resInfo = new ResultInfo(Result.AuthTicketExpired);
                        return null;
                    }
                } catch {
                    return null;
                }
            }

            new_ticket = Utils.CreateTicket(ticketValue, ticketTemporary);

            // The region is switched before the user is replaced. If the switch fails, the current
            // user stays as it was.
            var resInfo2 = Web.ChangeRegion(region);
            if(!resInfo2.IsOk) {
                resInfo = resInfo2;
                return null;
            }

            // Setting CurrentUser makes later results from the previous user's requests stale for
            // the state and user checks.
            UserInfo.CurrentUser = new UserInfo(new_ticket, email, region);

            // A temporary ticket raises the temporary login event and gets no server check. A
            // normal ticket raises the login event and starts RequestCheckTicket, except in shared
            // mirror mode.
            if(new_ticket.Temporary)
                InvokeOnCurrentUserLoginTemporary();
            else {
                InvokeOnCurrentUserLogin();
                if(Web.ShareOnlineMirror != true)
                    RequestCheckTicket();
            }
            resInfo = ResultInfo.Ok;
            return new_ticket;
        }

        /// <summary>
        /// Set once a ticket check gets a definite answer (denied or Ok). Network and other errors
        /// leave it unchanged while they retry.
        /// </summary>
        public static bool TicketCheckedAfterStartup { get; private set; }
        /// <summary>
        /// Confirms the current ticket with the server, at most one check per user at a time, using
        /// the same state-object scheme as RequestUpdateUserCapsInfo.
        /// </summary>
        public static void RequestCheckTicket() {
            if(!Web.LastConnected || !UserInfo.IsLogin) {
                return;
            }

            // In shared mirror mode the check is handed to the mirror's delegate if one is set,
            // and nothing is queued here.
            if(Web.ShareOnlineMirror == true) {
                if(Web.sharedOnlineForceCheckTicketDelegate != null)
                    Web.sharedOnlineForceCheckTicketDelegate();
                return;
            }

            lock(requestCheckTicketLock) {
                if(requestCheckTicketState != null && requestCheckTicketState.userId == UserInfo.CurrentUser?.UserId) {
                    return;
                }

                requestCheckTicketState = new RequestCheckState() { userId = UserInfo.CurrentUser?.UserId };
                ThreadPool.QueueUserWorkItem(new WaitCallback((object _state) => {
                    ResultInfo resInfo = Try(() => {
                        ResultInfo resInfo2;
                        Web.Request(Web.Methods.userAuthCheck, out resInfo2);
                        return resInfo2;
                    }, "CheckTicket");

                    MainThreadActions.Add(() => {
                        //Check request
                        RequestCheckState state = _state as RequestCheckState;
                        lock(requestCheckTicketLock) {
                            if(requestCheckTicketState != state) {
                                return;
                            }

                            requestCheckTicketState = null;

                            if(state.userId != UserInfo.CurrentUser?.UserId) {
                                return;
                            }
                        }

                        switch(resInfo.res) {

                            // A rejected ticket clears the current user and raises logout with the
                            // error flag set.
                            case Result.PERMISSION_DENIED: {//Invalid ticket
                                if(UserInfo.IsLogin) {
                                    UserInfo.CurrentUser = null;
                                    InvokeOnCurrentUserLogout(true);
                                }
                                TicketCheckedAfterStartup = true;
                                break;
                            }

                            // A valid ticket starts the capability fetch and then the avatar
                            // fetch.
                            case Result.Ok: {
                                //Request userinfo
                                RequestUpdateUserCapsInfo();

                                // The user object is passed as state and compared by reference
                                // before the request and again on delivery, so a user who logged
                                // out or switched in between does not get the avatar.
                                ThreadPool.QueueUserWorkItem(new WaitCallback((object _user) => {
                                    if(_user != UserInfo.CurrentUser) {
                                        return;
                                    }

                                    string avatar = null;
                                    string user_uid = null;

                                    var resAvatar = Try(() => {
                                        return Web.GetAvatar(out avatar, out user_uid, (_user as UserInfo).UserId);
                                    }, "GetAvatarAndUserUid");

                                    MainThreadActions.Add(() => {
                                        if(_user == UserInfo.CurrentUser) {
                                            if(resAvatar.IsOk) {
                                                UserInfo.CurrentUser.UpdateAvatar(avatar);
                                                UserInfo.CurrentUser.UpdateUuid(user_uid);
                                                InvokeOnCurrentUserAvatar();
                                            }
                                        }
                                    });
                                }), UserInfo.CurrentUser);
                                TicketCheckedAfterStartup = true;
                                break;
                            }

                            // Any other result retries after a 10.0 delay while the connection is
                            // up.
                            default: {
                                if(Web.LastConnected) {
                                    MainThreadActions.Add(10.0, RequestCheckTicket);
                                }
                                break;
                            }
                        }
                    });
                }), requestCheckTicketState);
            }
        }

        /// <summary>
        /// Logs in on a ThreadPool thread and reports through answerLogin with the final region,
        /// the two-factor key and method (set only when the result is Wait2Fa), and the result. An
        /// empty userName is answered synchronously with VERIFICATION_ERROR.
        /// </summary>
        public static void RequestLogin2fa(
            string userName,
            char[] password,
            ServerNode region,
            bool rememberMy,
            Action<ServerNode, string, string, ResultInfo> answer) {
            if(string.IsNullOrEmpty(userName)) {
                Log.Write("ERROR at Login : userName is null");
                answer(region, null, null, new ResultInfo(Result.VERIFICATION_ERROR));
                return;
            }

            // Shared mirror mode uses the mirror's login delegate only when one is set. Otherwise
            // the normal login below runs.
            if(Web.ShareOnlineMirror == true && sharedOnlineLogin2faDelegate != null) {
                sharedOnlineLogin2faDelegate(userName, password, region, rememberMy, answer);
                return;
            }
            ThreadPool.QueueUserWorkItem(new WaitCallback((object _state) => {
                // The name is lowercased on the pool thread, by overwriting the captured variable
                // before Start and the auth call use it.
                userName = userName.ToLowerInvariant();

                Start(userName, "login", null);
                ITicket ticket = null;

                ServerNode region_ = region;
                string key2fa=null;
                string method2fa=null;
                ResultInfo resInfo = Try(() => {
                    ResultInfo resInfo2;
                    string key;
                    string method;
                    // The auth call can change the region through region_, which is copied back
                    // after Try.
                    ticket = Web.GetAuth2faTicket(userName, password, ref region_, out resInfo2, out key, out method);
                    // Only Wait2Fa keeps the key and method; other results leave them null.
                    if(resInfo2.res == Result.Wait2Fa) {
                        key2fa = key;
                        method2fa = method;
                    }
                    if(!resInfo2.IsOk) {
                        return resInfo2;
                    } else {
                        // A successful call that returns no ticket is treated as AccessError.
                        if(ticket == null) {
                            return new ResultInfo(Result.AccessError);
                        } else {
                            return resInfo2;
                        }
                    }
                }, "Login", 1);

                // The region is copied back even on failure, so answer receives the node the auth
                // call ended with.
                region = region_;

                answerLogin(resInfo, r => answer(region, key2fa, method2fa, r));
            }));
        }
    }
}
