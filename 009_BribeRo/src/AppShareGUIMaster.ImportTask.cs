/*
 * Runs one scheduled import as a chain of callback-driven stages. Begin updates the project and
 * picks the CAD scene by UUID. The task then launches the CAD app and polls until it has the
 * scene's file open, exports the scene with merge data, and launches the editor to import that
 * export. After that it moves the result to the viewer, runs any direct imports, syncs the new
 * revision when TaskDefinition.commit asks for it and the project is not local, and clears the
 * cache. Each stage starts the next from an RPC or async callback, mostly queued through
 * MainThreadActions, and failures and cancels end the task through doEnd with an RPC result, a
 * ResultInfo and an optional user message. Queued callbacks check IsEnded first, so late replies
 * after the task ended are dropped.
 */
using amazon.lib;
using LocResources;
using DorviLin;
using static DorviLin.RPC;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using ralveto;
using vim;
using vim.Rpc;
using Result = amazon.lib.Result;
using Utils = ralveto.Utils;

namespace BribeRo
{
    public partial class AppShareGUIMaster
    {
        public partial class ImportTask
        {
            /// <summary>
            /// Outer AppShareGUIMaster instance; it supplies the rpc channel, the appShare peer,
            /// PathsToImport and the project update, viewer and branch helpers used by each stage.
            /// </summary>
            private readonly AppShareGUIMaster THIS;
            /// <summary>
            /// IsEnded is true exactly when this is null, and the stage callbacks use that to
            /// ignore replies that arrive after the task finished.
            /// </summary>
            private Action ended;

            /// <summary>
            /// Set by Begin; its bucketName, folderName, cad_uuid and commit flag drive the update,
            /// the scene lookup and whether a cloud sync runs.
            /// </summary>
            public ImportTaskDefine TaskDefinition;

            /// <summary>
            /// Reset at the start of the update, CAD launch, editor launch and move-to-viewer
            /// stages, so each time span below is measured from the most recent reset, not only its
            /// own stage.
            /// </summary>
            private DateTime timeStartSubTask;
            /// <summary>
            /// update_time covers the project update, cad_start the CAD launch, and export_time
            /// everything from CAD launch to the export reply. convert_time covers editor launch
            /// plus import, and commit_time covers move-to-viewer through sync.
            /// </summary>
            private TimeSpan update_time;
            private TimeSpan export_time;
            private TimeSpan convert_time;
            private TimeSpan cad_start;
            private TimeSpan commit_time;

            /// <summary>
            /// Lock progress handed back by requestUpdateProject; whether it is non-null is passed
            /// to the revision sync to say the task already holds the lock.
            /// </summary>
            private ProgressAsyncInterface lockDBProgress;
            private ralveto.Project project;
            private ralveto.Project.Cad cadScene;
            /// <summary>
            /// Filled by TryCreateNewImportBranch once the CAD has the scene open, then given the
            /// imported cad id and passed to moveImportToViewer.
            /// </summary>
            private MoveImportToViewerArgs moveImportToViewerArgs;
            private ralveto.ProgressAsyncBase exportProgress;
            private ralveto.ProgressAsyncBase commitProgress;
            /// <summary>
            /// CAD mirror client launched for the export; closeCad sets it back to null after
            /// asking the share app to close it.
            /// </summary>
            private AppCadMirrorClient appCad;
            /// <summary>
            /// stat_export_params, statisticsReporter and stat_cad_id are captured during launch
            /// and export for statistics reporting.
            /// </summary>
            private ExportParams stat_export_params;
            private ExportStatisticsReporter statisticsReporter;
            private string stat_cad_id;
            private Utils.LogHelper.LogStreamInfo nightExportLog;

            /// <summary>
            /// Stage marker, updated as each do* stage begins.
            /// </summary>
            private State CurrentState = State.Begin;
            /// <summary>
            /// Created fresh in tryUpdate and possibly set to null in doMergeScenesAndExport;
            /// whatever it holds is sent as scene_merge_params with the export.
            /// </summary>
            private CadMergeData _cadMergeData;

            /// <summary>
            /// Registry value name under which the last log cleanup date is read and written by
            /// doClearCache.
            /// </summary>
            private const string lastLogCleanupDateKey = "lastLogCleanupDate_h1899641791";

            /// <summary>
            /// Win32 SetThreadExecutionState; dontWindowsSleep calls it with ES_SYSTEM_REQUIRED to
            /// reset the system idle timer while the task runs.
            /// </summary>
            [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
            static extern EXECUTION_STATE SetThreadExecutionState(EXECUTION_STATE esFlags);

            /// <summary>
            /// Shows the export progress in the night window, if one exists. The work is queued
            /// with BeginInvoke, so it runs later on the UI thread.
            /// </summary>
            private void startNightWindowProgress(ProgressAsyncBase progressa)
            {
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                {
                    var nw = App.THIS.nightWindow;
                    if (nw == null) return;
                    nw.onStartProgress(this);
                    nw.show_progress(progressa);
                    // Splits the bar into equal segments: with commit, 0.33 each for export,
                    // import and commit, starting at 0, 0.33 and 0.66; without commit, 0.5 each
                    // for export and import. doImport and doCommit reuse this value.
                    progress_interval = TaskDefinition.commit ? 0.33f : 0.5f;
                    nw.set_progress(0, progress_interval);
                }));
            }

            /// <summary>
            /// Clears the night window's progress display; the window is checked again inside the
            /// queued action because it can go away before the action runs.
            /// </summary>
            private void stopNightWindowProgress()
            {
                if (App.THIS.nightWindow != null)
                {
                    Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                    {
                        var nw = App.THIS.nightWindow;
                        if (nw != null)
                        {
                            nw.show_progress(null);
                            nw.onStartProgress(this);
                        }
                    }));
                }
            }

            /// <summary>
            /// Does nothing unless a connected CAD client exists; after asking the share app to
            /// close that peer it drops the reference, so a second call is a no-op.
            /// </summary>
            private void closeCad()
            {
                if (appCad == null || !appCad.IsConnected) return;

                THIS.rpc.action("rpcActionCloseCad", MsgArg.SerializeToBytes(new MsgArg { asInt = new MsgArgInt { val = appCad.PeerID } }), THIS.appShare);
                appCad = null;
            }

            /// <summary>
            /// Final stage before the task ends. It runs the project garbage collection and log
            /// cleanup only when no viewer app has this same project open, and ends the task with
            /// Ok either way.
            /// </summary>
            private void doClearCache()
            {
                SLog.Write("TaskImport: ClearCache: {0}", DateTime.Now);
                CurrentState = State.ClearCache;
                AppViewerMirrorClient viewer = null;
                // Returns false on the first viewer whose bucket and file path match this
                // project's reference and true otherwise; apps without a project reference are
                // passed over.
                ServiceClient.Singleton.EnumerateApps((app) =>
                {
                    var view = app as AppViewerMirrorClient;
                    if (view?.projectRef == null)
                        return true;
                    if (new ProjectReference(view.projectRef.bucketName, view.projectRef.filePath, null).Equals(project.GetProjectReference()))
                    {
                        viewer = view;
                        return false;
                    }
                    return true;
                });
                if (viewer == null)
                {
                    project.Prj4_GC();
                    // Log cleanup keeps its last-run date in the registry through the getter and
                    // setter delegates, so the date survives between runs.
                    Utils.LogHelper.Cleanup(
                        POSSIBLY_LOW_DISK_SPACE,
                        () => Utils.RegGetString(Utils.HKEY_CURRENT_USER, "Software\\Daltalia\\Beldelin", lastLogCleanupDateKey),
                        (s) =>
                        {
                            Utils.RegSetString(Utils.HKEY_CURRENT_USER, "Software\\Daltalia\\Beldelin", lastLogCleanupDateKey, s);
                        }
                    );
                }
                doEnd(DorviLin.RPC.Result.Ok, ResultInfo.Ok, null);
            }

            /// <summary>
            /// Runs the extra imports listed in THIS.PathsToImport after the main import. With no
            /// paths it returns Ok at once.
            /// </summary>
            private async Task<App.ResultExt> directImport()
            {
                var pathsToImport = THIS.PathsToImport;
                if (pathsToImport?.Count > 0)
                {
                    var handler = new MultipleImportHandler(THIS, pathsToImport, project);
                    try
                    {
                        var run_Res = await handler.Exec();
                        // A failure becomes a ResultExt with an Ok RPC result but a Failed
                        // ResultInfo carrying the handler's message; a cancel maps to UserCancel.
                        if (run_Res.Status != ResultStatus.Ok && run_Res.Status != ResultStatus.Cancel)
                        {
                            return new App.ResultExt(DorviLin.RPC.Result.Ok, new ResultInfo(Result.Failed, run_Res.Message), run_Res.Message);
                        }
                        else if (run_Res.Status == ResultStatus.Cancel)
                        {
                            return App.ResultExt.UserCancel;
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.WriteError("DirectImport from scheduler", ex);
                        return new App.ResultExt(DorviLin.RPC.Result.Ok, new ResultInfo(Result.Failed, ex.Message), ex.Message);
                    }
                }
                return App.ResultExt.Ok;
            }

            /// <summary>
            /// Decides how the import ends. Local projects, and tasks without the commit flag, skip
            /// the sync. With no viewer they go on to clear the cache; with a viewer they end
            /// immediately.
            /// </summary>
            private void doCommit(AppViewerMirrorClient viewer)
            {
                SLog.Write("TaskImport: Commit: {0}", DateTime.Now);
                CurrentState = State.Commit;
                if (project.IsLocal || !TaskDefinition.commit)
                {
                    commit_time = DateTime.Now - timeStartSubTask;
                    if (viewer == null)
                    {
                        doClearCache();
                        return;
                    }
                    doEnd(DorviLin.RPC.Result.Ok, ResultInfo.Ok, null);
                    return;
                }

                // Progress object for the sync; it is placed in the last bar segment, starting at
                // twice progress_interval.
                commitProgress = new ralveto.ProgressAsync(progress =>
                {
                }, false);
                if (App.THIS.nightWindow != null)
                {
                    App.THIS.nightWindow.show_progress(commitProgress);
                    App.THIS.nightWindow.set_progress(2 * progress_interval, progress_interval);
                }

                if (viewer != null)
                {
                    // An open viewer is first asked to close. After a queued delay of 5 the viewer
                    // is looked up again. If it is still there and its close reply is not Ok, the
                    // sync is skipped and the task ends with Ok. Otherwise the sync runs.
                    viewer.rpc.request("rpcRequestClose", null,
                        (DorviLin.RPC.Result res, byte[] data) =>
                    {
                        MainThreadActions.Add(5, () =>
                        {
                            THIS.requestFindViewer(project.GetProjectReference(), (_viewer) =>
                            {
                                MainThreadActions.Add(() =>
                                {
                                    // The close reply carries an integer result and an optional
                                    // string reason; a missing reply body reads as result 0.
                                    MsgArg arg = data != null ? MsgArg.Deserialize(data) : null;
                                    Result viewerCloseResult = (Result)(arg?.asInt?.val ?? 0);
                                    if (_viewer != null && viewerCloseResult != Result.Ok)
                                    {
                                        Log.Warning($"Viewer is opened and rpcRequestClose returned {viewerCloseResult}: \"{arg?.asString}\". Skip sync");
                                        commit_time = DateTime.Now - timeStartSubTask;
                                        commitProgress = null;
                                        doEnd(DorviLin.RPC.Result.Ok, ResultInfo.Ok, null);
                                    }
                                    else
                                    {
                                        commit_dont_do_hidden_commit();
                                    }
                                });
                            });
                        });
                    });
                }
                else commit_dont_do_hidden_commit();
            }

            /// <summary>
            /// Syncs the project with the cloud (its new local revision is committed) under the lock
            /// that the task already holds, then clears the cache; a failed sync ends the task.
            /// </summary>
            private void commit_dont_do_hidden_commit()
            {
                // The last argument tells the sync whether the update stage returned a lock
                // progress, which means the lock is already held. commitProgress is the progress
                // object created in doCommit.
                RevisionControl.SyncV4(project, project.GetProjectReference(), -1, true, (Project _project, ResultInfo resInfo, bool updated) =>
                {
                    MainThreadActions.Add(() =>
                    {
                        // Sync results that arrive after the task ended are ignored. A failed sync
                        // ends the task with the sync's own ResultInfo, and success moves on to
                        // clearing the cache.
                        if (IsEnded) return;
                        commit_time = DateTime.Now - timeStartSubTask;
                        commitProgress = null;
                        if (!resInfo.IsSucceeded)
                        {
                            doEnd(DorviLin.RPC.Result.Ok, resInfo, null);
                            return;
                        }
                        doClearCache();
                    });
                }, commitProgress, lockDBProgress != null);
            }

            /// <summary>The CAD that the service launched: it answers rpcRequestLaunchCad with the CAD's peer id (-1: none came up).</summary>
            private static AppMirrorClient app(byte[] data)
            {
                int peer_id = MsgArgInt.Deserialize(data).val;
                return peer_id < 0 ? null : ServiceClient.Singleton.GetApp(peer_id);
            }

            /// <summary>
            /// Moves the imported result into the viewer, then runs any direct imports, then
            /// commits. A failure at either step ends the task with that step's info, and the
            /// direct imports only run after the move succeeded.
            /// </summary>
            private void doMoveToViewer()
            {
                SLog.Write("TaskImport: MoveToViewer: {0}", DateTime.Now);
                // Export progress is dropped here because the export and import stages that used
                // it are finished.
                exportProgress = null;
                timeStartSubTask = DateTime.Now;
                CurrentState = State.MoveToViewer;
                THIS.moveImportToViewer(project, moveImportToViewerArgs, (res, viewer) =>
                {
                    MainThreadActions.Add(async () =>
                    {
                        if (IsEnded) return;
                        if (!res.IsOk)
                        {
                            doEnd(DorviLin.RPC.Result.Ok, res, null);
                        }
                        else
                        {
                            var t = await directImport();
                            if (!t.IsOk)
                            {
                                doEnd(DorviLin.RPC.Result.Ok, t.resInfo, t.resCustom);
                            }
                            else
                            {
                                doCommit(viewer);
                            }
                        }
                    });
                });
            }

            /// <summary>
            /// Asks the editor to import the exported data. An RPC error, or an out-of-memory
            /// result while not in low-memory mode, relaunches the editor once with low_mem set.
            /// Because the retry passes true, a second such failure ends the task.
            /// </summary>
            private void doImport(AppCommon appEditor, ExportArgs exportArgs, bool low_mem)
            {
                SLog.Write("TaskImport: Import: {0}", DateTime.Now);
                CurrentState = State.Import;
                if (App.THIS.nightWindow != null)
                    App.THIS.nightWindow.set_progress(progress_interval, progress_interval);
                appEditor.rpc.task("rpcImport", ExportArgs.SerializeToBytes(exportArgs), (res_import, data_import) =>
                {
                    MainThreadActions.Add(() =>
                    {
                        if (IsEnded) return;
                        // Measured from the editor launch, so this overwrites the launch-only
                        // value with launch plus import time.
                        convert_time = DateTime.Now - timeStartSubTask;
                        if (res_import != DorviLin.RPC.Result.Ok)
                        {
                            SLog.Write($"editor import rpc.error: {res_import}");
                            if (!low_mem)
                            {
                                if (App.THIS.nightWindow != null)
                                    App.THIS.nightWindow.set_progress(0, 0.5f);
                                doLaunchEditor(exportArgs, true);
                            }
                            else
                                doEnd(res_import, ResultInfo.Ok, null);
                            return;
                        }
                        // A non-zero res in the reply is an import failure. If cancel was
                        // requested on exportProgress it ends as Cancel; otherwise it carries res,
                        // error_message and user_message into doEnd.
                        var res = ExportArgs.Deserialize(data_import);
                        if (res.res != 0)
                        {
                            if (exportProgress.isCancelRequest())
                            {
                                doEnd(DorviLin.RPC.Result.Ok, new ResultInfo(Result.Cancel, res.error_message), null);
                            }
                            else
                            {
                                SLog.Write("RequestExport.Stage: doImport error {0} {1} {2}", (Result)res.res, res.error_message, res.user_message);
                                if (res.res == (int)Result.OutOfMemory && !low_mem)
                                {
                                    if (App.THIS.nightWindow != null)
                                        App.THIS.nightWindow.set_progress(0, 0.5f);
                                    doLaunchEditor(exportArgs, true);
                                }
                                else
                                    doEnd(DorviLin.RPC.Result.Ok, new ResultInfo((Result)res.res, res.error_message), res.user_message);
                            }
                            return;
                        }

                        doMoveToViewer();
                    });
                }, exportProgress);
            }

            /// <summary>
            /// Asks the share app to launch the editor. A non-zero reply, no editor or an
            /// unconnected editor client each end the task with a location message.
            /// </summary>
            private void doLaunchEditor(ExportArgs exportArgs, bool low_mem)
            {
                SLog.Write("TaskImport: LaunchEditor: {0}", DateTime.Now);
                timeStartSubTask = DateTime.Now;
                CurrentState = State.LaunchEditor;
                // Empty for a normal launch; "low_mem" asks for the low-memory editor mode used by
                // the import retry.
                string addArg = "";
                if (low_mem)
                {
                    Log.Write("try to run editor in low memory mode");
                    addArg = "low_mem";
                }
                // The reply's non-zero result is passed through to doEnd as the RPC result, with
                // the editor path message as both info and user message.
                THIS.rpc.request(THIS.appShare, "rpcRequestLaunchEditor", MsgArg.SerializeToBytes(new MsgArg { asString = addArg }), (res, data) =>
                {
                    if (res != 0)
                    {
                        string locationError = LocResources.Resources.PathToTheEditorNotFound;
                        doEnd(res, new ResultInfo(Result.Failed, "Run editor failed: \r\n" + locationError), locationError);
                    }
                    else
                    {
                        // 024 launches the editor and answers its peer id (-1: none came up).
                        var appEditor = app(data);

                        if (appEditor == null || !appEditor.IsConnected)
                        {
                            string locationError = LocResources.Resources.PathToTheEditorNotFound;
                            doEnd(res, new ResultInfo(Result.Failed, "Run editor failed: \r\n" + locationError), locationError);
                            return;
                        }
                        // Time for the editor launch alone; doImport replaces it once the import
                        // reply arrives.
                        convert_time = DateTime.Now - timeStartSubTask;
                        doImport(appEditor, exportArgs, low_mem);
                    }
                });
            }

            /// <summary>
            /// True when the scene's stored host app id is the Revit id; this switches the merge
            /// data source, the app type, the export payload and the registry key for the CAD
            /// location.
            /// </summary>
            private bool IsRevitExport() => cadScene.import_local.cad_host_app_id == (int)HostApp.Id.Revit;

            /// <summary>
            /// For IsRevitExport scenes, merge models come from the scene's linked root, or null
            /// when there is none. For other scenes the merge data is fetched from the running CAD
            /// and matched against the scene. Without a linked root or merge data, _cadMergeData is
            /// set to null, so the export gets no merge params at all, including the persistent
            /// model data set in tryUpdate.
            /// </summary>
            private void doMergeScenesAndExport()
            {
                if (IsRevitExport())
                {
                    _cadMergeData.models = cadScene.link?.root != null ? ScenesMerger.GetDataForScheduledRevitMerge(cadScene.link.root) : null;
                    doExport();
                    return;
                }
                AppShareGUIMaster.GetMergeData(appCad, (merge_data) =>
                {
                    if (cadScene.link?.root != null && merge_data != null)
                    {
                        ScenesMerger.FindMatches(cadScene, merge_data, (HostApp.Id)cadScene.import_local.cad_host_app_id);
                        _cadMergeData.models = merge_data.models;
                    }
                    else
                    {
                        _cadMergeData = null;
                    }
                    doExport();
                });
            }
            /// <summary>
            /// Builds the export arguments from the project, the scene's stored import settings and
            /// the merge data, sets up statistics, progress and disk checks, and sends rpcExport to
            /// the CAD. On success it goes on to launch the editor.
            /// </summary>
            private void doExport()
            {
                nightExportLog = Utils.LogHelper.AttachLog("night_export");
                SLog.Write("TaskImport: Night export started: {0} {{", DateTime.Now);
                Log.PushIndent(2);
                CurrentState = State.Export;
                // Progress shared by the export and the editor import; its cancel flag is what
                // turns a non-zero result into a Cancel outcome in both stages.
                exportProgress = new DorviLin.RPC.ProgressAsync(null, true);
                cadScene.UpdateModelNameAndHostAppId(
                    cadScene.import_local.model_name, cadScene.import_local.cad_host_app_id
                );

                var project_local_exportArgs = new ExportArgs
                {
                    project_folder_name = project.GetProjectReference().FolderName,
                    project_revision_id = project.currentProjectRev.id,
                    document_cad_id = cadScene.id,
                    export_params = cadScene.import_local.export_params,
                    is_night = true,
                    bucket_name = project.GetProjectReference().BucketName,
                    scene_merge_params = _cadMergeData,
                    branch_folder = project.CurrentBranchFolderPath(),
                };
                ralveto.Project.Cad.logImportLocalUpdate(project, cadScene.id, false, cadScene.import_local);
                stat_export_params = cadScene.import_local.export_params;

                // IsRevitExport scenes report the WelraRio app type, and others use the CAD
                // client's configured type. ptyp stays -1 unless the type is Export_dwg, where the
                // file extension is passed to Utils.PointCloud.GetType.
                AppType appType = IsRevitExport() ? AppType.WelraRio : appCad.config.type;
                int ptyp = -1;
                if (appType == AppType.Export_dwg)
                {
                    var ext = System.IO.Path.GetExtension(cadScene.import_local.cad_file_path);
                    if (!string.Equals(ext, "obj", StringComparison.OrdinalIgnoreCase))
                        ptyp = Utils.PointCloud.GetType(ext);
                }
                statisticsReporter = new ExportStatisticsReporter(stat_cad_id, appType, stat_export_params, ptyp, true);

                // point_cloud is switched off in the stored export params when the CAD cannot
                // handle it, so the export and the statistics see the adjusted value.
                if (!checkPointCloudSupport(appCad, stat_export_params))
                    stat_export_params.point_cloud = false;
                checkDiskSize(project.Name, stat_export_params);
                startNightWindowProgress(exportProgress);

                byte[] receivedData;
                // IsRevitExport scenes wrap the export args in ExportHandlerArgs together with the
                // scene's cad id, host app id, file path and model name; other CADs receive the
                // export args alone.
                if (IsRevitExport())
                {
                    var importLocal = cadScene.import_local;
                    receivedData = ExportHandlerArgs.SerializeToBytes(new ExportHandlerArgs
                    {
                        cad_id = importLocal.cad_id,
                        cad_host_app_id = importLocal.cad_host_app_id,
                        cad_file_path = importLocal.cad_file_path,
                        ModelName = importLocal.model_name,
                        exportArgs = project_local_exportArgs
                    });
                }
                else
                    receivedData = ExportArgs.SerializeToBytes(project_local_exportArgs);

                appCad.rpc.task("rpcExport", receivedData, (res, data) =>
                {
                    MainThreadActions.Add(() =>
                    {
                        if (IsEnded) return;
                        export_time = DateTime.Now - timeStartSubTask;
                        // The CAD is closed before the result is examined, so it is released on
                        // success and on every failure that reaches this point.
                        closeCad();
                        if (res != DorviLin.RPC.Result.Ok)
                        {
                            doEnd(res, ResultInfo.Ok, null);
                            return;
                        }
                        // An Ok RPC result with no body is treated as an export failure.
                        if (data == null)
                        {
                            doEnd(DorviLin.RPC.Result.Ok, new ResultInfo(Result.ExportFailed, "exporter return data == null"), null);
                            return;
                        }
                        var arg = ExportArgs.Deserialize(data);
                        if (arg.res != 0)
                        {
                            if (exportProgress.isCancelRequest())
                            {
                                doEnd(DorviLin.RPC.Result.Ok, new ResultInfo(Result.Cancel, arg.error_message), null);
                                return;
                            }
                            doEnd(DorviLin.RPC.Result.Ok, new ResultInfo((Result)arg.res, arg.error_message), arg.user_message);
                            return;
                        }
                        // The first editor launch is always in normal mode; the low-memory mode is
                        // only tried from doImport.
                        doLaunchEditor(project_local_exportArgs, false);
                    });
                }, exportProgress);
            }

            /// <summary>
            /// Polls once per queued step until the CAD reports the scene's file as its active
            /// document, compared case-insensitively. The timeout check comes before the disconnect
            /// check, so a dead CAD past the timeout is reported as a timeout. The timeout counts
            /// minutes from startLoading, which stays fixed across retries.
            /// </summary>
            private void tryLoadingCad(DateTime startLoading)
            {
                if (IsEnded) return;

                if (string.Equals(appCad.documentActive, cadScene.import_local.cad_file_path, StringComparison.InvariantCultureIgnoreCase))
                {
                    // On failure the branch helper's info is replaced by a fixed
                    // FailedCreateImportBranch message.
                    var res = AppShareGUIMaster.TryCreateNewImportBranch(project, out moveImportToViewerArgs);
                    if (!res.IsOk)
                    {
                        res = new ResultInfo(Result.FailedCreateImportBranch, "Can't create Import branch");
                        doEnd(DorviLin.RPC.Result.Ok, res, null);
                        return;
                    }
                    moveImportToViewerArgs.imported_cad_id = cadScene.id;

                    // When the project has images content, its first item is requested before
                    // merging and export. Whatever that request returns is ignored, so the export
                    // runs either way.
                    var content = project.GetContent(ralveto.db.ContentType.images);
                    if (content == null)
                    {
                        doMergeScenesAndExport();
                        return;
                    }

                    RevisionControl.Prj4_RequestContentByIndex(content, 0, (_ignoreRes, _ignorePath) =>
                    {
                        doMergeScenesAndExport();
                    });
                }
                else if (DateTime.Now - startLoading > TimeSpan.FromMinutes(timeoutLoaingCad))
                {
                    var er_info = new ResultInfo(Result.Failed, "Timeout Cad loading scene");
                    // A screenshot is taken before ending on timeout.
                    ScreenshotUtil.MakeScreenshot();
                    doEnd(DorviLin.RPC.Result.Ok, er_info, null);
                }
                else if (!appCad.IsConnected)
                {
                    var er_info = new ResultInfo(Result.Failed, "Cad ended on open scene");
                    doEnd(DorviLin.RPC.Result.Ok, er_info, null);
                }
                else
                {
                    MainThreadActions.Add(1, () =>
                    {
                        tryLoadingCad(startLoading);
                    });
                }
            }

            private void doLoadingCad()
            {
                SLog.Write("TaskImport: LoadingCad: {0}", DateTime.Now);
                tryLoadingCad(DateTime.Now);
            }

            /// <summary>
            /// The first string is the CAD executable path and the second is the command line. For
            /// the two host app ids checked in isRhinoLight, the command line carries -licensing
            /// with the stored night license and -HideGui before the quoted file. For other ids it
            /// is just the quoted path, for example "C:\m.dwg" in quotes.
            /// </summary>
            private MsgArg CreateLaunchCadArgs(string cadPath)
            {
                MsgArg args = new MsgArg();
                args.asStrings = new MsgStrings() { list = new List<string>() { cadPath } };
                args.asBool = new MsgArgBool() { val = true };

                string cad_file_path = cadScene.import_local.cad_file_path;
                bool isRhinoLight = (cadScene.import_local.cad_host_app_id == (int)HostApp.Id.Rhino4 || cadScene.import_local.cad_host_app_id == (int)HostApp.Id.Rhino5);
                if (isRhinoLight) {
                    var licenseType = cadScene.import_local.export_params.night_license.ToString();
                    args.asStrings.list.Add("-licensing " + licenseType + " -HideGui \"" + cad_file_path + "\"");
                }
                else {
                    args.asStrings.list.Add("\"" + cad_file_path + "\"");
                }
                return args;
            }

            private void doLaunchCad()
            {
                SLog.Write("TaskImport: LaunchCad: {0}", DateTime.Now);

                timeStartSubTask = DateTime.Now;
                CurrentState = State.LaunchCad;

                // stat_cad_id records the scene's cad id for statistics, while reg_cir is the key
                // used to find the CAD location; IsRevitExport scenes look up "WelraRio" instead.
                string reg_cir = stat_cad_id = cadScene.import_local.cad_id;
                if (IsRevitExport())
                    reg_cir = "WelraRio";

                var cadPath = ralveto.Utils.RegGetCadLocation(reg_cir);
                // With no registered location the task ends with a user message formatted with the
                // host app id.
                if (string.IsNullOrEmpty(cadPath))
                {
                    string locationError = LocResources.Resources.PathToTheCadNotFound;
                    doEnd(DorviLin.RPC.Result.Ok, new ResultInfo(Result.Failed, "Location " + reg_cir + " not found"), string.Format(locationError, (HostApp.Id)cadScene.import_local.cad_host_app_id));
                    return;
                }

                var args = CreateLaunchCadArgs(cadPath);
                THIS.rpc.request(THIS.appShare, "rpcRequestLaunchCad", MsgArg.SerializeToBytes(args), (res, data) =>
                {
                    if (res != 0)
                    {
                        doEnd(res, ResultInfo.Ok, null);
                        return;
                    }
                    // The reply is one integer read twice: app() turns it into a mirror client,
                    // and pipe keeps the raw value for the checks below.
                    appCad = data != null ? app(data) as AppCadMirrorClient : null;
                    int pipe = data != null ? MsgArgInt.Deserialize(data).val : -1;
                    // A pipe equal to CadAlreadyRunning means another CAD instance holds the
                    // application, so the task ends with a user-facing message. A missing client
                    // or a negative pipe ends it with no error info.
                    if (LocalPipes.CadAlreadyRunning == pipe)
                    {
                        string aleadyRunningError = LocResources.Resources.CADAlreadyRunning;
                        doEnd(DorviLin.RPC.Result.Ok, new ResultInfo(Result.Failed, "Already running"), aleadyRunningError);
                        return;
                    }
                    if (appCad == null || pipe < 0)
                    {
                        doEnd(DorviLin.RPC.Result.Ok, ResultInfo.Ok, null);
                        return;
                    }

                    // Starts the CAD client. A non-Ok start ends the task with that result;
                    // otherwise the launch time is recorded and polling for the open scene begins.
                    appCad.Start((res_start) =>
                    {
                        MainThreadActions.Add(() =>
                        {
                            if (!IsEnded)
                            {
                                if (res_start != DorviLin.RPC.Result.Ok)
                                {
                                    doEnd(res_start, ResultInfo.Ok, null);
                                    return;
                                }
                                cad_start = DateTime.Now - timeStartSubTask;
                                doLoadingCad();
                            }
                        });
                    }, null);
                });
            }

            /// <summary>
            /// Updates the project named by the task definition, selects the viewer revision and
            /// opens the user props. It then picks the import-only scene with the task's UUID; when
            /// several match, the last one wins. It ends the task if the project, the scene or the
            /// scene's stored import settings are missing.
            /// </summary>
            private void tryUpdate()
            {
                SLog.Write("TaskImport: tryUpdate: {0}", DateTime.Now);
                var prjRef = new ProjectReference(TaskDefinition.bucketName, ProjectReference.MakeFilePath(TaskDefinition.folderName));

                THIS.requestUpdateProject(prjRef, false, (rpcRes, resInfo, lockProgress, prj) =>
                {
                    MainThreadActions.Add(() =>
                    {
                        if (IsEnded) return;

                        update_time = DateTime.Now - timeStartSubTask;
                        lockDBProgress = lockProgress;

                        if (prj == null)
                        {
                            doEnd(rpcRes, resInfo, null);
                            return;
                        }

                        project = prj;
                        project.Prj4_selectViewerRevision();
                        project.UserProps.Open(project, null, update: false);
                        var cadImports = project.Prj5_GetCadsImportOnly();
                        cadScene = cadImports.LastOrDefault(cad => string.Equals(cad.UUID, TaskDefinition.cad_uuid));

                        if (cadScene == null)
                        {
                            doEnd(DorviLin.RPC.Result.Ok, new ResultInfo(Result.UnknownError, "Imported scene removed after update"), null);
                            return;
                        }
                        if (cadScene.import_local == null)
                        {
                            doEnd(DorviLin.RPC.Result.Ok, new ResultInfo(Result.Failed, "Export parameters not found for scene " + cadScene.path[cadScene.path.Count - 1]), null);
                            return;
                        }
                        cadScene.LoadSceneHierarchyImportOnly();

                        _cadMergeData = new CadMergeData();
                        // Persistent model data is only collected for host apps whose plugin can
                        // skip unchanged models.
                        if (HostApp.IsPluginSupportSkipUnchangedModels(cadScene.GetHostAppId()))
                        {
                            _cadMergeData.modelPersistentData = cadScene.GetModelsPersistentDataImportOnly();
                        }
                        doLaunchCad();
                    });
                });
            }

            /// <summary>
            /// Waits for network after a wakeup. Each queued step lowers sec by one, and the update
            /// runs as soon as a connection is seen or the count reaches zero, so from 300 it runs
            /// after at most 300 steps even with no connection.
            /// </summary>
            private void waitConnectAfterWindowsWakeup(double sec)
            {
                if (IsEnded) return;

                if (amazon.lib.Web.IsConnected == true || sec <= 0)
                {
                    tryUpdate();
                }
                else
                {
                    MainThreadActions.Add(1, () =>
                    {
                        waitConnectAfterWindowsWakeup(sec - 1);
                    });
                }
            }

            private void doUpdate()
            {
                SLog.Write("TaskImport: doUpdate: {0}", DateTime.Now);

                timeStartSubTask = DateTime.Now;
                CurrentState = State.Update;

                // A task without a bucket name updates at once. Otherwise there is a queued delay
                // of 30, then the wait for a network connection.
                if (string.IsNullOrEmpty(TaskDefinition.bucketName))
                {
                    tryUpdate();
                    return;
                }

                MainThreadActions.Add(30, () =>
                {
                    waitConnectAfterWindowsWakeup(300);
                });
            }

            /// <summary>
            /// Queues itself every 30 and resets the system sleep timer each time until the task
            /// ends, so the machine does not sleep during a long night import.
            /// </summary>
            private void dontWindowsSleep()
            {
                MainThreadActions.Add(30, () =>
                {
                    if (!IsEnded)
                    {
                        SetThreadExecutionState(EXECUTION_STATE.ES_SYSTEM_REQUIRED);
                        dontWindowsSleep();
                    }
                });
            }

            /// <summary>
            /// Entry point. It records the statistic, stores the definition and reads an optional
            /// minutes timeout for CAD loading from the registry. A missing or non-numeric value
            /// leaves timeoutLoaingCad unchanged. It then starts the update chain and the
            /// keep-awake loop.
            /// </summary>
            public void Begin(ImportTaskDefine taskDefine)
            {
                SLog.Write($"TaskImport: Begin: {DateTime.Now}");
                Statistic.Add(StatActionType.ScheduledImportBegin);
                TaskDefinition = taskDefine;

                var time = ralveto.Utils.RegGetString(ralveto.Utils.HKEY_CURRENT_USER, "Software\\Daltalia LLC\\Beldelin\\CADs", "timeoutLoadingCad", true);
                if (!string.IsNullOrEmpty(time) && int.TryParse(time, out int res))
                    timeoutLoaingCad = res;
                SLog.Write($"LaunchCad: {DateTime.Now}, timeout = {timeoutLoaingCad}min");
                doUpdate();
                dontWindowsSleep();
            }

            /// <summary>
            /// Checked at the top of every queued stage callback; once ended is null, further
            /// replies are dropped.
            /// </summary>
            public bool IsEnded => ended == null;
        }
    }
}
