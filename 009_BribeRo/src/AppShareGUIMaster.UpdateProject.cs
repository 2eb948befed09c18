/*
 * Runs the marker save, viewer launch and project update flows of the partial client class, each
 * as a chain of thread-pool work, RPC requests and callbacks. Background results are handed back
 * through vim.MainThreadActions.Add before the caller's callback or the markers window is touched.
 * saveMarkers either saves the in-memory marker log directly or, when clashes are synced, reloads
 * markers, runs the clash dialog and then saves. requestUpdateProject locks the database first. It
 * then opens a local project, opens a cached project while offline, or updates a cloud project
 * after access checks, a head-scene download and a viewer revision refresh.
 */
using amazon.lib;
using DorviLin;
using System;
using System.Collections.Generic;
using System.Threading;
using ralveto;
using ralveto.db;
using Result = amazon.lib.Result;
using RpcResult = DorviLin.RPC.Result;
using Web = amazon.lib.Web;
using Opt = vim.Opt;

namespace BribeRo
{
    public partial class AppShareGUIMaster : AppMasterClient, vim.Rpc.IDirectImportSupporter, vim.ViewerRpc.IAsyncImportSupporter
    {
        /// <summary>
        /// Reports through answer(result, viewer peer id): (0, peer id) when the save succeeds, and
        /// (-1, -1) on an RPC or result error, on dialog refusal or when the wait window is
        /// cancelled.
        /// </summary>
        void saveMarkers(AppCadMirrorClient appCad, ralveto.Project project, bool syncClashes, Action<int, int> answer)
        {
            // doAnswer takes answer and sets it to null under this lock, so the caller is notified
            // at most once even when a wait-window cancel and a save completion both fire. For
            // example, if the user cancels first, (-1, -1) is delivered, and the later completion
            // finds answer null and returns.
            object lock_answer = new object();
            Action<int, int> doAnswer = (res, viewer_peer_id) =>
            {
                Action<int, int> a = null;
                lock (lock_answer)
                {
                    a = answer;
                    answer = null;
                }
                if (a != null)
                    a(res, viewer_peer_id);
            };

            // The wait window's cancel action maps to a failed answer; the window is optional
            // here, but the non-sync path below dereferences it directly.
            App.THIS.markersWindow?.show_wait(() => doAnswer(-1, -1), MarkersWindow.WaitMessageId.SaveMarkers, true);

            // Without clash sync, the current marker log from the markers window is saved at once,
            // using the project's stored options.
            if (!syncClashes)
            {
                LinkedList<vim.SMarkerOperation> saved_log = App.THIS.markersWindow.getCurrentLogMem();
                // Opt.value falls back to the factory when project.Data or its options are null,
                // giving options with option_enable false and first_time_use true.
                vim.SyncClashesOptions syncClashesOptions = Opt.value(project.Data?.sync_clashes_options,
                    () => new vim.SyncClashesOptions() { option_enable = false, first_time_use = true });
                vim.SyncClashesPresets syncClashesPresets = App.THIS.config.SyncClashesPresets;

                // The save callback arrives off the main thread and is re-posted there before the
                // answer state or the UI is used.
                saveMarkersServed(appCad, project, saved_log, syncClashesOptions, syncClashesPresets,
                    (srpcRes, sresInfo, viewer_peerid) => vim.MainThreadActions.Add(delegate
                    {
                        // A null answer means the request was already answered, for example by a
                        // cancel, so the late result is dropped without showing an error.
                        if (answer == null)
                            return;
                        // Success needs both the RPC transport status and the returned ResultInfo
                        // to be OK; either failure shows the error and answers (-1, -1).
                        if (srpcRes != RpcResult.OK || !sresInfo.IsOk)
                        {
                            showError(srpcRes, sresInfo, null);
                            doAnswer(-1, -1);
                            return;
                        }
                        doAnswer(0, viewer_peerid);
                    }));
                return;
            }

            // The clash-sync path selects the viewer revision and loads markers on a worker
            // thread, because both happen before any dialog can be shown.
            ThreadPool.QueueUserWorkItem(delegate
            {
                project.Prj4_selectViewerRevision();
                loadMarkers(project, (rpcRes, resInfo) => vim.MainThreadActions.Add(delegate
                {
                    if (answer == null)
                        return;

                    if (rpcRes != RpcResult.OK || !resInfo.IsOk)
                    {
                        showError(rpcRes, resInfo, null);
                        doAnswer(-1, -1);
                        return;
                    }

                    vim.SyncClashesOptions syncClashesOptions = null;
                    vim.SyncClashesOptions po = null;
                    vim.SyncClashesPresets syncClashesPresets = null;

                    // Options, previous options and presets come from the scene description of the
                    // current revision when one exists; any that stay null are replaced with
                    // SetDefault values, so the dialog always gets non-null options and presets.
                    ralveto.Project.SceneDesc sceneDesc = project.Prj4_GetSceneDesc((ProjectRev)null);
                    if (sceneDesc != null)
                    {
                        syncClashesOptions = sceneDesc.Data.sync_clashes_options;
                        po = sceneDesc.Data.prev_sync_clashes_options;
                        syncClashesPresets = sceneDesc.Data.sync_clashes_presets;
                    }
                    if (syncClashesOptions == null)
                    {
                        syncClashesOptions = new vim.SyncClashesOptions();
                        syncClashesOptions.SetDefault(true);
                    }
                    if (syncClashesPresets == null)
                    {
                        syncClashesPresets = new vim.SyncClashesPresets();
                        syncClashesPresets.SetDefault();
                    }
                    string last_found_bucket_name = project.GetProjectReference().BucketName;
                    // A project without a bucket name is logged as LOCAL.
                    string file_name_log = (string.IsNullOrEmpty(last_found_bucket_name) ? "LOCAL" : last_found_bucket_name);
                    amazon.lib.Log.Write("");
                    amazon.lib.Log.Write("Sync Clashes Navisworks: '" + appCad.ModelName + "' <-> Evvirel: ID-" + file_name_log + ": '" + project.Title + "'");
                    // The dialog reports whether to update: true starts the save, and false
                    // answers (-1, -1).
                    dialogClashes(appCad, project, syncClashesOptions, po, syncClashesPresets, update =>
                    {
                        if (update)
                        {
                            // The wait window is shown again for the save phase, and cancelling it
                            // still resolves through doAnswer.
                            App.THIS.markersWindow.show_wait(() => doAnswer(-1, -1), MarkersWindow.WaitMessageId.SaveMarkers, true);
                            // The log is read from the marker cache before the marker project is
                            // closed; the save itself then runs on the thread pool with the
                            // options resolved above.
                            LinkedList<vim.SMarkerOperation> saved_log = vim.Marker.api.getCache().getLogMem();
                            vim.Marker.api.CloseProject();
                            ThreadPool.QueueUserWorkItem(delegate
                            {
                                saveMarkersServed(appCad, project, saved_log, syncClashesOptions, syncClashesPresets,
                                    (srpcRes, sresInfo, viewer_peerid) => vim.MainThreadActions.Add(delegate
                                    {
                                        if (answer == null)
                                            return;
                                        if (srpcRes != RpcResult.OK || !sresInfo.IsOk)
                                        {
                                            showError(srpcRes, sresInfo, null);
                                            doAnswer(-1, -1);
                                            return;
                                        }
                                        doAnswer(0, viewer_peerid);
                                    }));
                            });
                            return;
                        }
                        doAnswer(-1, -1);
                    });
                }));
            });
        }

        /// <summary>
        /// Reuses a viewer already found for the reference; otherwise asks appShare over RPC to
        /// launch one. onViewerLaunched is always invoked on the main thread, with a null viewer on
        /// failure.
        /// </summary>
        void requestLaunchViewer(ProjectReference reference, string viewer_arg, Action<ResultInfo, AppViewerMirrorClient> onViewerLaunched)
        {
            requestFindViewer(reference, delegate (AppViewerMirrorClient viewer)
            {
                if (viewer != null)
                    vim.MainThreadActions.Add(() => onViewerLaunched(ResultInfo.Ok, viewer));
                else
                {
                    // The request is bucket name and file path, with nulls sent as empty strings,
                    // plus the viewer argument when it is given. Bucket "b", a null path and
                    // argument "x" give ["b", "", "x"].
                    List<string> request = new List<string>() { reference.BucketName ?? "", reference.FilePath ?? "" };
                    if (!string.IsNullOrEmpty(viewer_arg))
                        request.Add(viewer_arg);
                    MsgStrings args = new MsgStrings { list = request };
                    rpc.request(appShare, "rpcRequestLaunchViewer", MsgStrings.SerializeToBytes(args), (res_launch, data_launch) => vim.MainThreadActions.Add(delegate
                    {
                        if (res_launch != RpcResult.OK)
                        {
                            ResultInfo resInfo = new ResultInfo(Result.Fail, res_launch.ToString());
                            SLog.Write("launchViewer: rpc.error: {0}", res_launch);
                            onViewerLaunched(resInfo, null);
                            return;
                        }
                        // The reply is an int app id, and a negative value means the launch
                        // failed. Otherwise the app is looked up by that id, and the as-cast
                        // yields null if it is not a viewer client.
                        int launch = MsgArgInt.Deserialize(data_launch).val;
                        if (launch < 0)
                        {
                            ResultInfo resInfo = new ResultInfo(Result.Fail, "Error launch viewer");
                            SLog.Write("launchViewer: error: {0}", resInfo);
                            onViewerLaunched(resInfo, null);
                            return;
                        }
                        onViewerLaunched(ResultInfo.Ok, ServiceClient.Singleton.GetApp(launch) as AppViewerMirrorClient);
                    }));
                }
            });
        }

        /// <summary>
        /// Answers with the RPC status, a ResultInfo, the lock progress and the project; the
        /// project is null on every failure path except a local project with an unsupported
        /// version. Cancelling the wait window answers OK with no project.
        /// </summary>
        void requestUpdateProject(ProjectReference projectReference, bool isClashesOrMarkers, Action<RpcResult, ResultInfo, ralveto.ProgressAsyncInterface, ralveto.Project> answer)
        {
            App.THIS.markersWindow?.show_wait(() => answer(RpcResult.OK, ResultInfo.Ok, null, null), MarkersWindow.WaitMessageId.UpdateProject, false);
            ThreadPool.QueueUserWorkItem(delegate
            {
                // The database lock comes first; if it fails at the RPC level, that status is
                // passed straight to answer.
                lockDB(projectReference, (rpcRes, lockProgress) => vim.MainThreadActions.Add(delegate
                {
                    if (rpcRes != RpcResult.OK)
                    {
                        answer(rpcRes, ResultInfo.Ok, lockProgress, null);
                        return;
                    }

                    ralveto.Project project = null;
                    try
                    {
                        // A non-cloud project is opened from its file path. Its version is
                        // accepted when it compares equal to or greater than
                        // ProjectParams.ClassVersion by string.Compare, so an equal version
                        // returns Ok.
                        if (!projectReference.IsCloudProject())
                        {
                            project = ralveto.Project.TryOpen(projectReference.FilePath, null, false, false);
                            if (project == null)
                                answer(RpcResult.OK,
                                    new ResultInfo(Result.RevistoNotFound, "Local evvirel project not found"),
                                    lockProgress, null);
                            else if (0 <= string.Compare(project.Params.version, ralveto.ProjectParams.ClassVersion))
                                answer(RpcResult.OK,
                                    ResultInfo.Ok,
                                    lockProgress, project);
                            else
                                answer(RpcResult.OK,
                                    new ResultInfo(Result.RevistoBadVersion, "Not supported project version: " + project.Params.version),
                                    lockProgress, project);

                            return;
                        }

                        // Offline, only clash and marker requests with a known file path may use
                        // the locally stored copy. A project marked cleared is rejected as not
                        // synchronized, because it must first be updated online.
                        if (Web.IsConnected != true &&
                            isClashesOrMarkers &&   //! only clashes&markers support offline mode
                            !string.IsNullOrEmpty(projectReference.FilePath))
                        {
                            project = amazon.lib.RevisionControl.TryOpenProject(projectReference, false);
                            if (project == null)
                                answer(RpcResult.OK,
                                    new ResultInfo(Result.RevistoNotFound, "Local evvirel project not found"),
                                    lockProgress, null);
                            else if (project.IsCleared)
                            {
                                ResultInfo resInfoProject = new ResultInfo(Result.RevistoNotSynchronized, "Project cleared. Needs Update");
                                SLog.Write("BribeRo: UpdateProject error {0}", resInfoProject.ToString());
                                answer(RpcResult.OK, resInfoProject, lockProgress, null);
                            }
                            else if (0 <= string.Compare(project.Params.version, ralveto.ProjectParams.ClassVersion))
                                answer(RpcResult.OK,
                                    ResultInfo.Ok,
                                    lockProgress, project);
                            else
                            {
                                // Unlike the other version errors, this message carries no version
                                // text, and no project is returned.
                                ResultInfo resInfoProject = new ResultInfo(Result.RevistoBadVersion, "Not supported project version: ");
                                SLog.Write($"BribeRo: UpdateProject error {resInfoProject}");
                                answer(RpcResult.OK, resInfoProject, lockProgress, null);
                            }
                            return;
                        }

                        // This code already runs on the main thread, so the cloud update is moved
                        // to another pool thread; the wait window now offers a cancel that answers
                        // with no project.
                        App.THIS.markersWindow?.show_wait(delegate
                        {
                            answer(RpcResult.OK, ResultInfo.Ok, lockProgress, null);
                        }, MarkersWindow.WaitMessageId.UpdateProject, true);
                        ThreadPool.QueueUserWorkItem(delegate
                        {
                            try
                            {
                                // Connectivity is checked again on the worker, and any value other
                                // than true counts as offline.
                                if (Web.IsConnected != true)
                                {
                                    ResultInfo resInfoOnline = new ResultInfo(Result.RevistoOffline);
                                    SLog.Write("BribeRo: UpdateProject error {0}", resInfoOnline.ToString());
                                    answer(RpcResult.OK, resInfoOnline, lockProgress, null);
                                    return;
                                }

                                // A copy of the reference is updated so the caller's object
                                // changes only on the main thread; a missing file path is derived
                                // from the bucket name.
                                ProjectReference prjRef = new ProjectReference(
                                    projectReference.BucketName,
                                    projectReference.FilePath,
                                    projectReference.LocalStoragePath);
                                if (string.IsNullOrEmpty(projectReference.FilePath))
                                    prjRef.FilePath = ProjectReference.MakeFilePath(projectReference.BucketName);

                                // User capability info must be refreshed successfully before the
                                // access level is queried.
                                ResultInfo resInfoSync = RevisionControl.WaitUpdateUserCapsInfo(null);
                                if (!resInfoSync.IsOk)
                                {
                                    SLog.Write($"BribeRo: WaitUpdateUserCapsInfo error {resInfoSync}");
                                    answer(RpcResult.OK, resInfoSync, lockProgress, null);
                                    return;
                                }

                                bool suspended = false;
                                bool archived = false;
                                ProjectAccess access = ProjectAccess.NONE;
                                // GetAccessLevel runs inside RevisionControl.Try, and its
                                // ResultInfo decides whether to go on; the lambda writes access,
                                // suspended and archived through the captured locals.
                                resInfoSync = RevisionControl.Try(() =>
                                {
                                    access = ClouderProjectInfo.GetAccessLevel(prjRef, out suspended, out archived);
                                    return ResultInfo.Ok;
                                }, "BribeRo:GetAccessLevel");
                                if (!resInfoSync.IsOk)
                                {
                                    SLog.Write($"BribeRo: GetAccessLevel error {resInfoSync}");
                                    answer(RpcResult.OK, resInfoSync, lockProgress, null);
                                    return;
                                }

                                // No access only clears the project info cache; the flow still
                                // goes on to the update.
                                if (access == ProjectAccess.NONE)
                                {
                                    RevisionControl.ClearProjectInfoCache();
                                }

                                // When both flags are set, the message reports suspended.
                                if (suspended | archived)
                                {
                                    string suspend_info = suspended ? "Project is suspended" : "Project is archived";
                                    resInfoSync = new ResultInfo(Result.RevistoProjectSuspendedOrArchived, suspend_info);
                                    SLog.Write($"BribeRo: UpdateProject error {resInfoSync}");
                                    answer(RpcResult.OK, resInfoSync, lockProgress, null);
                                    return;
                                }

                                // The cancel listener is parented to the lock progress only while
                                // Update or the head-scene download runs, and is detached after
                                // each.
                                ProgressAsyncCancelListener cancelListener = new ProgressAsyncCancelListener();
                                cancelListener.SetParent(lockProgress);
                                project = RevisionControl.Update(prjRef, out resInfoSync, out bool _, false, progress: cancelListener);
                                cancelListener.SetParent(null);
                                vim.MainThreadActions.Add(() =>
                                {
                                    // The storage path filled in by Update is copied back to the
                                    // caller's reference before any result is checked.
                                    projectReference.LocalStoragePath = prjRef.LocalStoragePath;
                                    // A negative result code always fails, and PartialPackages is
                                    // the only non-OK code that is accepted. So PartialPackages
                                    // continues, while any other non-OK code answers with an
                                    // error.
                                    if (((int)resInfoSync.res < 0) ||
                                        ((resInfoSync.res != Result.PartialPackages) && !resInfoSync.IsOk))
                                    {
                                        SLog.Write($"BribeRo: UpdateProject error {resInfoSync}");
                                        answer(RpcResult.OK, resInfoSync, lockProgress, null);
                                        return;
                                    }

                                    if (0 <= string.Compare(project.Params.version, ralveto.ProjectParams.ClassVersion))
                                    {
                                        project.SelectRevisonByNumber(-1, true);
                                        // When IsExistScene is false, the head-scene download is
                                        // skipped and only the viewer revision is refreshed;
                                        // otherwise the head scene is requested first.
                                        if (!(project.IsExistScene()))
                                        {
                                            requestUpdateViewerRevision(lockProgress, project);
                                            return;
                                        }
                                        cancelListener.SetParent(lockProgress);
                                        RevisionControl.RequestHeadScene(project, resInfoDownload =>
                                        {
                                            cancelListener.SetParent(null);
                                            if (resInfoDownload.IsOk)
                                            {
                                                requestUpdateViewerRevision(lockProgress, project);
                                            }
                                            else
                                            {
                                                SLog.Write($"BribeRo: RequestHeadScene error {resInfoDownload}");
                                                answer(RpcResult.OK, resInfoDownload, lockProgress, null);
                                            }
                                        }, progress: cancelListener);
                                    }
                                    else
                                    {
                                        ResultInfo resInfoProject = new ResultInfo(Result.RevistoBadVersion, "Not supported project version: " + project.Params.version);
                                        SLog.Write($"BribeRo: UpdateProject error {resInfoProject}");
                                        answer(RpcResult.OK, resInfoProject, lockProgress, null);
                                    }
                                });
                            }
                            catch (Exception err)
                            {
                                // Exceptions on the worker are logged and reported as Fail with
                                // their message, while the RPC status stays OK.
                                SLog.Write(err.ToString());
                                answer(RpcResult.OK, new ResultInfo(Result.Fail, err.Message), lockProgress, null);
                            }
                        });
                    }
                    catch (Exception err)
                    {
                        // Covers exceptions from the local, offline and scheduling steps on the
                        // main thread, reported the same way.
                        SLog.Write(err.ToString());
                        answer(RpcResult.OK, new ResultInfo(Result.Fail, err.Message), lockProgress, null);
                    }
                }));
            });

            // Asks a running viewer for the project to update its revision branch. If there is no
            // viewer, the RPC fails or the viewer reports an error, the project's own
            // UpdateViewerRevizionBranch(false) is used instead. If that returns false, the answer
            // is RevistoCorruptedRecords with no project.
            void requestUpdateViewerRevision(ralveto.ProgressAsyncInterface lockProgress, ralveto.Project project)
            {
                // This wait window has a no-op cancel, so cancelling it here does not answer the
                // caller.
                App.THIS.markersWindow?.show_wait(() => { }, MarkersWindow.WaitMessageId.UpdateViewer, false);
                requestFindViewer(project.GetProjectReference(), delegate (AppViewerMirrorClient viewer)
                {
                    if (viewer != null)
                    {
                        viewer.rpc.request("rpcRequestUpdateViewerRevizionBranch", null, (res, data) => vim.MainThreadActions.Add(delegate
                        {
                            if (res != RpcResult.OK)
                            {
                                SLog.Write("rpcRequestUpdateViewerRevizionBranch rpc.error {0} -  ignore", res.ToString());
                            }
                            else
                            {
                                MsgArg args = MsgArg.Deserialize(data);
                                // The viewer's reply holds a result code and a message; only an Ok
                                // result answers at once, and any other result is logged and falls
                                // through to the local update below.
                                ResultInfo resInfo = new ResultInfo((Result)args.asInt.val, args.asString);
                                if (resInfo.IsOk)
                                {
                                    answer(RpcResult.OK, ResultInfo.Ok, lockProgress, project);
                                    return;
                                }
                                SLog.Write("rpcRequestUpdateViewerRevizionBranch error {0} -  ignore", resInfo.ToString());
                            }

                            if (!project.UpdateViewerRevizionBranch(false))
                            {
                                ResultInfo resInfoCommon = new ResultInfo(Result.RevistoCorruptedRecords, "can't update viewer revision");
                                SLog.Write("UpdateViewerRevizionBranch error {0}", resInfoCommon.ToString());
                                answer(RpcResult.OK, resInfoCommon, lockProgress, null);
                            }
                            else
                            {
                                answer(RpcResult.OK, ResultInfo.Ok, lockProgress, project);
                            }
                        }));
                    }
                    else
                    {
                        // Without a viewer, the revision branch is updated on the project
                        // directly.
                        if (!project.UpdateViewerRevizionBranch(false))
                        {
                            answer(RpcResult.OK, new ResultInfo(Result.RevistoCorruptedRecords, "can't update viewer revision"), lockProgress, null);
                        }
                        else
                        {
                            answer(RpcResult.OK, ResultInfo.Ok, lockProgress, project);
                        }
                    }
                });
            }
        }
    }
}
