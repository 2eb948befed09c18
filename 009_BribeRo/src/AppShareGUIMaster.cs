/*
 * Runs the share app's side of marker and clash sync, project selection and creation, viewer
 * lookup and launch, project locking and updating, and log file collection. Most methods take a
 * completion callback and queue their handling back onto the main thread through MainThreadActions
 * before calling it. Each *Async wrapper turns such a method into a Task through a
 * TaskCompletionSource, which a cancellation token can complete first with UserCancel. The fields
 * preview_cad_app, viewerMirrorClient and uploader_viewer_app decide which peer receives marker
 * and clash RPCs. The markers window held in App.THIS is shared by the dialogs and by showError,
 * and the dialogs hide it without a null check, so showMarkersWindow has to have set it first.
 */
using LocResources;
using DorviLin;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using ralveto;
using ralveto.db;
using amazon.lib;
using static amazon.lib.RevisionControl;
using vim;
using vim.Rpc;
using vim.ViewerRpc;
using static ralveto.Utils;
using Web = amazon.lib.Web;

namespace BribeRo
    {
    public partial class AppShareGUIMaster : AppMasterClient, IDirectImportSupporter, IAsyncImportSupporter
    {
        public bool active = false;

        /// <summary>
        /// Callback parked by RequestLogFiles while LogHelper.LogFilePath is still empty;
        /// OnHostInited passes it to LogHelper later.
        /// </summary>
        Action<List<string>> answerLogFiles = null;
        /// <summary>
        /// Raised from OnDisconnected after the base handler has run, with the app that went away.
        /// </summary>
        public Action<AppClient> OnAppDisconnected;

        SMarkerApi answerClashesParts = null;

        // ExportMarkers to Excel
        ExcelExporter Exporter = null;
        const int POSSIBLY_LOW_DISK_SPACE = 10485760; // 10MB
        const string protocolId = "beldelin://";

        /// <summary>
        /// Peer of the CAD preview app. For cloud projects, loadMarkers and saveMarkers send their
        /// requests to this peer; in loadMarkers a null value leaves the peer at 0.
        /// </summary>
        AppCommon preview_cad_app = null;

        /// <summary>
        /// Viewer connection. When set, saveMarkers and doExportClashes send to its peer ahead of
        /// the others. While it and uploader_viewer_app are both null, loadMarkers and saveMarkers
        /// launch a hosted viewer first.
        /// </summary>
        AppViewerMirrorClient viewerMirrorClient = null;

        public ImportSheduler importSheduler;

        /// <summary>
        /// Viewer app used by the uploader. For local projects loadMarkers targets its peer, and
        /// saveMarkers and doExportClashes use it when viewerMirrorClient is null. Its presence
        /// also stops the hosted viewer launch.
        /// </summary>
        AppCommon uploader_viewer_app = null;

        /// <summary>
        /// Requests the project's markers from a peer, starting at Prj4_MarkersVersion, and hands
        /// them to receiveMarkers on the main thread. One attempt lives in the req delegate so a
        /// failed request can run it again; try_counter and syncedResult persist across runs.
        /// Failed requests retry one second apart, and after the 21st failed request the caller
        /// gets OK with ResultInfo.Ok and the markers stay unloaded.
        /// </summary>
        void loadMarkers(AppCadMirrorClient appCad, Project project, Action<RPC.Result, ResultInfo> answer)
        {
            SLog.Write("load markers");

            // Recreated on each attempt; if the current one is cancelled, its reply is dropped
            // without answering or retrying.
            ProgressAsyncAcceptor lockProgress = null;
            int try_counter = 0;
            bool syncedMarkers = false;
            bool syncedPresets = false;
            // Carries the last failure into the next run of req, where it decides whether to
            // request again or to give up.
            ResultInfo syncedResult = ResultInfo.Ok;

            Action req = null;
            req = new Action(() =>
            {
                try_counter++;

                // Only tried while no failure is pending and no viewer is known. A failed launch
                // switches marker sync off and replaces syncedResult with the project's stored
                // SyncMarkersResult, which is then reset to Ok. Whether the request below still
                // runs depends on that stored value.
                if (syncedResult.IsOk && viewerMirrorClient == null && uploader_viewer_app == null)
                {
                    AppViewerMirrorClient viewer = launchHostedViewer();
                    if (viewer == null)
                    {
                        project.SyncMarkers = false;
                        syncedResult = project.SyncMarkersResult;
                        project.SyncMarkersResult = ResultInfo.Ok;
                        SLog.Write("load markers failed: create dialog viewer failed");
                    }
                    else SLog.Write("load markers: dodelat'");
                }

                // An interrupt is only logged here. It is not Ok, so the request below is skipped
                // and req ends by answering with it, which stops the retries.
                if (syncedResult.IsInterrupt) SLog.Write("load markers failed: {0}", syncedResult.ToString());
                // Repining access is handled like a failed viewer launch: marker sync is switched
                // off and syncedResult takes the project's stored result, resetting that stored
                // value to Ok.
                if (syncedResult.IsRepiningAccess)
                {
                    project.SyncMarkers = false;
                    syncedResult = project.SyncMarkersResult;
                    project.SyncMarkersResult = ResultInfo.Ok;
                    SLog.Write("load markers failed: {0}", syncedResult.ToString());
                }
                else if (syncedResult.IsError)
                {
                    // A plain error left by the previous attempt is dropped, so this attempt
                    // requests again.
                    syncedResult = ResultInfo.Ok;
                }
                if (syncedResult.IsOk)
                {
                    lockProgress = new ProgressAsyncAcceptor();

                    // Peer 0 is sent when the matching app is missing. Cloud projects use
                    // preview_cad_app and local ones use uploader_viewer_app; a viewer launched
                    // just above is not used here.
                    UInt16 core_peer = 0;
                    if (project.IsCloudProject())
                    {
                        core_peer = 0;
                        if (preview_cad_app != null)
                        {
                            core_peer = (UInt16)preview_cad_app.peerId;
                        }
                    }
                    else
                    {
                        if (uploader_viewer_app != null)
                        {
                            core_peer = (UInt16)uploader_viewer_app.peerId;
                        }
                    }

                    // The reply may arrive on another thread, so all handling, including the retry
                    // decision, is queued to the main thread.
                    request_markers(core_peer, project.Prj4_MarkersVersion, lockProgress, (res, resInfo, data) =>
                    {
                        MainThreadActions.Add(() =>
                        {
                            if (lockProgress.isCanceled) return;

                            if (res != RPC.Result.OK)
                            {
                                syncedResult = resInfo;

                                Action repeat = () =>
                                {
                                    // The retry is queued to run on the main thread a second
                                    // later, so the thread is not blocked while it waits.
                                    MainThreadActions.Add(1, req);
                                };

                                // try_counter counts runs of req, so runs 1 to 20 each retry and
                                // the failure of run 21 lands here. Even then the caller gets OK
                                // and ResultInfo.Ok.
                                if (try_counter > 20)
                                {
                                    answer(RPC.Result.OK, ResultInfo.Ok);
                                    SLog.Write("load markers failed (too many attempts)");
                                    return;
                                }

                                repeat();
                                return;
                            }

                            // A success after at least one retry first drops
                            // App.THIS.appShare.change_stream and waits for SwitchConnection. If
                            // the project was closed in between, the caller gets OK and
                            // receiveMarkers is skipped.
                            if (try_counter > 1)
                            {
                                App.THIS.appShare.change_stream = null;
                                SwitchConnection(() =>
                                {
                                    if (!project.IsOpened)
                                    {
                                        answer(RPC.Result.OK, ResultInfo.Ok);
                                        return;
                                    }

                                    // Both flags are reset before every receive and are passed to
                                    // receiveMarkers by ref.
                                    syncedMarkers = false;
                                    syncedPresets = false;
                                    receiveMarkers(data, project, answer, ref syncedMarkers, ref syncedPresets);
                                });
                            }
                            else
                            {
                                syncedMarkers = false;
                                syncedPresets = false;
                                receiveMarkers(data, project, answer, ref syncedMarkers, ref syncedPresets);
                            }
                        });
                    });
                    return;
                }

                // Reached only when syncedResult is not Ok, so the caller gets that failure with
                // an OK RPC result.
                answer(RPC.Result.OK, syncedResult);
            });
            req();
        }

        /// <summary>
        /// Sends saved_log as a diff against Prj4_MarkersVersion to a peer and passes the reply to
        /// analyzeResultSaveMarkers on the main thread. As in loadMarkers, one attempt is wrapped
        /// in req and try_counter survives retries. Earlier failures retry after 0.5 × try_counter
        /// seconds, which is 0.5, 1 and 1.5 seconds for attempts 1 to 3. A failure on the fourth
        /// attempt answers OK with that failure's ResultInfo and 0.
        /// </summary>
        void saveMarkers(AppCadMirrorClient appCad, Project project, LinkedList<SMarkerOperation> saved_log, vim.SyncClashesOptions syncClashesOptions, SyncClashesPresets syncClashesPresets, Action<RPC.Result, ResultInfo, int> answer)
        {
            ProgressAsyncAcceptor lockProgress = null;
            ProgressAsyncAcceptor lockTrancferProgress = null;
            int try_counter = 0;
            Action req = null;
            AppViewerMirrorClient viewer = null;

            req = new Action(() =>
            {
                try_counter++;

                // A hosted viewer is launched only when none is known and getProjectPath returns a
                // path. If the launch fails, the caller gets OK, ResultInfo.Ok and 0, and nothing
                // is saved.
                if (viewerMirrorClient == null && uploader_viewer_app == null && !string.IsNullOrEmpty(getProjectPath()))
                {
                    viewer = launchHostedViewer();
                    if (viewer == null)
                    {
                        answer(RPC.Result.OK, ResultInfo.Ok, 0);
                        return;
                    }
                }

                lockProgress = new ProgressAsyncAcceptor();
                // Peer choice: cloud projects go to preview_cad_app. Local ones prefer
                // viewerMirrorClient, then uploader_viewer_app, then the viewer launched above,
                // and otherwise keep the CAD app's peer.
                ushort core_peer = (ushort)appCad.peerId;
                // Local projects pass -1 to request_save_markers and cloud projects pass 0; only
                // the cloud case creates a transfer progress object.
                float transfer_percents = -1;
                if (project.IsCloudProject())
                {
                    core_peer = (ushort)(preview_cad_app.peerId);
                    transfer_percents = 0;
                }
                else
                {
                    if (viewerMirrorClient != null)
                    {
                        core_peer = (ushort)viewerMirrorClient.peerId;
                    }
                    else if (uploader_viewer_app != null)
                    {
                        core_peer = (ushort)uploader_viewer_app.peerId;
                    }
                    else if (viewer != null)
                    {
                        core_peer = (ushort)viewer.peerId;
                    }
                }

                if (transfer_percents >= 0)
                {
                    lockTrancferProgress = new ProgressAsyncAcceptor();
                }

                vim.RJson.RpcSaveMarkersArgs json_rpc = new vim.RJson.RpcSaveMarkersArgs();
                json_rpc.operation = new vim.RJson.DiffMarkersOperation();
                json_rpc.operation.saved_log = saved_log;
                json_rpc.operation.client_revision = project.Prj4_MarkersVersion;
                // Approval settings and the common presets are attached only when options were
                // given.
                if (syncClashesOptions != null)
                {
                    json_rpc.operation.approval_settings = vim.SyncClashesOptions.ToJson(syncClashesOptions);
                    json_rpc.operation.use_common_presets = SyncClashesPresets.ToJson(syncClashesPresets);
                }

                // A null payload ends the save at once with an Exception RPC result and a generic
                // error; no request is sent and no retry happens.
                byte[] requestData = project.Prj4_DoSaveMarkersOperation(json_rpc);
                if (requestData == null)
                {
                    answer(RPC.Result.Exception, new ResultInfo(Result.Error), 0);
                    return;
                }

                request_save_markers(core_peer, requestData, lockProgress, transfer_percents, (res, resInfo, data) =>
                {
                    MainThreadActions.Add(new Action(() =>
                    {
                        if (lockProgress.isCanceled) return;

                        if (res != RPC.Result.OK)
                        {
                            SLog.Write("AppShareGUIMaster: rpc.error {0}", res.ToString());
                            // A try_counter above 3 means the fourth attempt failed; the caller
                            // gets OK with that failure's ResultInfo.
                            if (try_counter > 3)
                            {
                                answer(RPC.Result.OK, resInfo, 0);
                                return;
                            }

                            Action repeat = new Action(() =>
                            {
                                MainThreadActions.Add(0.5 * try_counter, req);
                            });

                            // On these failures the server may have partly applied the save. The
                            // changes id it returned is remembered, so markers are reloaded before
                            // the retry once the local cache has caught up to it.
                            if (res == RPC.Result.Disconnected ||
                                res == RPC.Result.TimeOut ||
                                resInfo.IsError)
                            {
                                // Stays 0 when the reply is shorter than 4 bytes or does not
                                // parse, so the comparison below is then made against 0.
                                uint oldChangesId = 0;
                                if (data != null && data.Length >= 4)
                                {
                                    vim.RJson.RpcSaveMarkers modify;
                                    if (Project.Protocol4_ParseSaveMarkersResult(data, out modify))
                                    {
                                        oldChangesId = modify.new_changes_id;
                                    }
                                }
                                SwitchConnection(() =>
                                {
                                    // From the second attempt on, the change stream is dropped
                                    // before the cache check.
                                    if (try_counter > 1)
                                    {
                                        App.THIS.appShare.change_stream = null;
                                    }

                                    // Subscribes before the first direct call. The handler
                                    // unsubscribes each time it runs, so a retry that fails again
                                    // leaves no handler behind to answer or retry a second time.
                                    project.MarkersCacheCleared += on_clear_cache;

                                    on_clear_cache();

                                    void on_clear_cache(string reason = null)
                                    {
                                        project.MarkersCacheCleared -= on_clear_cache;

                                        if (!project.IsOpened)
                                        {
                                            answer(RPC.Result.OK, resInfo, 0);
                                            return;
                                        }

                                        // While the stored id differs from the one the server
                                        // returned, the save is retried as is. Once they match,
                                        // markers are reloaded before the retry.
                                        if (project.ParamAsInt((ProjectParamType)2280) != oldChangesId)
                                        {
                                            repeat();
                                            return;
                                        }

                                        loadMarkers(appCad, project, (load_result, load_data) =>
                                        {
                                            if (load_result != RPC.Result.OK)
                                            {
                                                SLog.Write("App SAVE MARKERS (1): error");
                                                repeat();
                                                return;
                                            }
                                            repeat();
                                        });
                                    }
                                });
                                return;
                            }
                            repeat();
                            return;
                        }

                        // Success after a retry resets the change stream and waits for
                        // SwitchConnection. If the project was closed in between, the caller gets
                        // OK with the reply's ResultInfo and 0, and the reply is not analyzed.
                        if (try_counter > 1)
                        {
                            App.THIS.appShare.change_stream = null;
                            SwitchConnection(() =>
                            {
                                if (!project.IsOpened)
                                {
                                    answer(RPC.Result.OK, resInfo, 0);
                                    return;
                                }
                                analyzeResultSaveMarkers(try_counter, req, answer, res, data, viewer);
                            });
                        }
                        else
                        {
                            analyzeResultSaveMarkers(try_counter, req, answer, res, data, viewer);
                        }
                    }));
                });
            });
            req();
        }

        /// <summary>
        /// Shows the clashes dialog in place of the markers window, which is hidden and taken off
        /// the taskbar. The dialog closes itself before answer gets its bool result; the markers
        /// window is not shown again here.
        /// </summary>
        void dialogClashes(AppCadMirrorClient appCad, Project project, vim.SyncClashesOptions syncClashesOptions, vim.SyncClashesOptions prevSyncClashesOptions, SyncClashesPresets syncClashesPresets, Action<bool> answer)
        {
            ClashesWindow dlg = new ClashesWindow();
            dlg.Init(appCad, project, syncClashesOptions, prevSyncClashesOptions, syncClashesPresets, res =>
            {
                dlg.close();
                answer(res);
            });
            App.THIS.clashesWindow = dlg;
            App.THIS.markersWindow.Hide();
            App.THIS.markersWindow.ShowInTaskbar = false;
            dlg.Show();
        }

        /// <summary>
        /// Exports the project's clashes on a worker thread, sends them to a peer with
        /// request_save_clashes and reports a result and a second value to answer. Export, parse
        /// and payload failures, a failed request and most MarkerActionResult values end in a
        /// warning and a result of 0. Only ST_NEED_SEND_MARKERS goes on to doSaveClashes, whose
        /// result becomes the answer.
        /// </summary>
        void doExportClashes(AppCadMirrorClient appCad, Project project, Action<int, int> answer)
        {
            object lock_answer = new object();
            // Each call signals the named system event SyncClashEvent and then answers at most
            // once. Under lock_answer it takes answer and sets the field to null, so a second call
            // from any thread finds null and returns.
            Action<int, int> doAnswer = (app_result, viewer_peerid) =>
            {
                EventWaitHandle completeEvent = new EventWaitHandle(false, EventResetMode.AutoReset, "SyncClashEvent");
                completeEvent.Set();
                lock (lock_answer)
                {
                    if (answer == null) return;

                    var x = answer;
                    answer = null;
                    x(app_result, viewer_peerid);
                }
            };

            // Cancelling the wait reports 1 and 0 directly and swaps doAnswer for a no-op. The
            // worker lambdas read this captured variable, so results that arrive later are
            // dropped.
            App.THIS.markersWindow.show_wait(new Action(() =>
            {
                answer(1, 0);
                doAnswer = (res, viewer) => { };
            }), MarkersWindow.WaitMessageId.LoadMarkers, true);

            ThreadPool.QueueUserWorkItem(new WaitCallback(arg =>
            {
                // A null or empty export is reported as PendingToUploadMarkers.
                byte[] json = project.Prj4_ExportClashes();
                if (json == null || json.Length == 0)
                {
                    MainThreadActions.Add(() =>
                    {
                        showError(RPC.Result.Exception, new ResultInfo(amazon.lib.Result.PendingToUploadMarkers, "PendingToUploadMarkers"), null);
                        doAnswer(0, 0);
                    });
                    return;
                }
                RJson.RpcSaveClashesArgs rjson = new RJson.RpcSaveClashesArgs();
                rjson.operation = RJson.ReadMarkersJson(json);
                if (rjson.operation == null)
                {
                    MainThreadActions.Add(() =>
                    {
                        App.THIS.markersWindow.show_warning("Parsing clashes failed.", null);
                        doAnswer(0, 0);
                    });
                    return;
                }

                byte[] requestData = RJson.SaveMarkersArgsToBytes(rjson);
                if (requestData == null)
                {
                    MainThreadActions.Add(() =>
                    {
                        showError(RPC.Result.OK, new ResultInfo(amazon.lib.Result.InvalidArgument), null);
                        doAnswer(0, 0);
                    });
                    return;
                }

                // Peer choice: viewerMirrorClient wins over uploader_viewer_app, which wins over
                // the CAD app, because each later assignment overwrites the earlier one.
                UInt16 core_peer = (UInt16)appCad.peerId;
                if (uploader_viewer_app != null)
                {
                    core_peer = (UInt16)uploader_viewer_app.peerId;
                }
                if (viewerMirrorClient != null)
                {
                    core_peer = (UInt16)viewerMirrorClient.peerId;
                }

                // The callback that takes a sender shows a failure warning and answers 0. The
                // three-argument callback parses the reply and acts on its result code.
                request_save_clashes(core_peer, requestData, LockProgress.LockNoDelay, sender =>
                {
                    MainThreadActions.Add(() =>
                    {
                        App.THIS.markersWindow.show_warning("Syncing instances failed", null);
                        doAnswer(0, 0);
                    });
                }, (res, resInfo, data) =>
                {
                    RJson.RpcSaveMarkers block_action;

                    if (!Project.Protocol4_ParseSaveMarkersResult(data, out block_action))
                    {
                        MainThreadActions.Add(() =>
                        {
                            App.THIS.markersWindow.show_warning("Syncing instances failed.", null);
                            doAnswer(0, 0);
                        });
                        return;
                    }

                    // ERR_SKIP_ACTION, ERR_SAVE_FAILED, STERR_OPERATION_BLOCKED and
                    // ST_NOT_NEED_SEND_MARKERS all pass block_user_info as the second answer
                    // value, and ST_NOT_NEED_SEND_MARKERS is the only one that shows no warning.
                    // For example, a blocked operation shows the try-later warning and then calls
                    // answer(0, block_user_info).
                    switch (block_action.result)
                    {
                        case MarkerActionResult.ST_NEED_SEND_MARKERS:
                            MainThreadActions.Add(() =>
                            {
                                doSaveClashes(appCad, project, block_action,
                                (actionResult, actionData) =>
                                {
                                    MainThreadActions.Add(() =>
                                    {
                                        doAnswer(actionResult, 0);
                                        // The wait screen is restored only on this path, after
                                        // doSaveClashes has answered.
                                        App.THIS.markersWindow.restore_wait_before();
                                    });
                                });
                            });
                            break;
                        case MarkerActionResult.ERR_SKIP_ACTION:
                        case MarkerActionResult.ST_NOT_NEED_SEND_MARKERS:
                        case MarkerActionResult.ERR_SAVE_FAILED:
                            MainThreadActions.Add(() =>
                            {
                                if (block_action.result != MarkerActionResult.ST_NOT_NEED_SEND_MARKERS)
                                {
                                    App.THIS.markersWindow.show_warning("Syncing instances failed", null);
                                }
                                doAnswer(0, block_action.block_user_info);
                            });
                            break;
                        case MarkerActionResult.STERR_OPERATION_BLOCKED:
                            MainThreadActions.Add(() =>
                            {
                                App.THIS.markersWindow.show_warning("Can't synchronize clashes right now. Please try again later.", null);
                                doAnswer(0, block_action.block_user_info);
                            });
                            break;
                        default:
                            MainThreadActions.Add(() =>
                            {
                                App.THIS.markersWindow.show_warning("Syncing instances failed.", null);
                                doAnswer(0, 0);
                            });
                            break;
                    }
                });
            }));
        }

        /// <summary>
        /// Awaits saveMarkers called with true. An app_result of 0 maps to a default ResultExt and
        /// any other value maps to UserCancel, while viewer_peerid is passed through. Cancelling
        /// the token completes the task with UserCancel, and TrySetResult keeps whichever result
        /// came first.
        /// </summary>
        private System.Threading.Tasks.Task<ResultExportClashes> doExportClashesAsync(CancellationToken cancellationToken, AppCadMirrorClient appCad, Project project)
        {
            TaskCompletionSource<ResultExportClashes> tcs = new TaskCompletionSource<ResultExportClashes>();
            cancellationToken.Register(() => tcs.TrySetResult(new ResultExportClashes() { resExt = App.ResultExt.UserCancel }));
            saveMarkers(appCad, project, true, (app_result, viewer_peerid) =>
                tcs.TrySetResult(
                    new ResultExportClashes()
                    {
                        resExt = app_result == 0 ? new App.ResultExt() : App.ResultExt.UserCancel,
                        viewer_peerid = viewer_peerid
                    }
                )
            );
            return tcs.Task;
        }

        /// <summary>
        /// Asks each newly connected app for its log files and appends them under a lock, since the
        /// reply may arrive on another thread. A null reply adds nothing, and paths are appended
        /// without a duplicate check.
        /// </summary>
        void sessionLogFilesOnConnected(AppClient app)
        {
            app.rpc.request("rpcRequestLogFiles", null, (rpcRes, data) =>
            {
                if (data != null)
                {
                    List<string> log_files = MsgStrings.Deserialize(data).list;
                    lock (sessionLogFiles)
                    {
                        sessionLogFiles.AddRange(log_files);
                    }
                }
            });
        }

        /// <summary>
        /// While LogHelper has no log path, the callback is stored for OnHostInited to run. A
        /// second call before then replaces the stored callback.
        /// </summary>
        public override void RequestLogFiles(Action<List<string>> answer)
        {
            if (String.IsNullOrEmpty(LogHelper.LogFilePath))
            {
                answerLogFiles = answer;
                return;
            }

            LogHelper.RequestLogFiles(answer);
        }

        /// <summary>
        /// Hands the stored callback, if any, to LogHelper; answerLogFiles keeps its value
        /// afterwards.
        /// </summary>
        public void OnHostInited()
        {
            if (answerLogFiles != null)
            {
                LogHelper.RequestLogFiles(answerLogFiles);
            }
        }

        /// <summary>
        /// Copies every session log, plus this process's own log, into a fresh EvvirelLogs folder
        /// under the temp path, deleting any earlier copy first. Files keep only their file name,
        /// so two sources with the same name leave the one copied last. Any failure is logged and
        /// returns null.
        /// </summary>
        private string copySessionLogFilesToTmp()
        {
            try
            {
                List<string> files = new List<string>();
                lock (sessionLogFiles)
                {
                    files.AddRange(sessionLogFiles);
                }
                if (!String.IsNullOrEmpty(LogHelper.LogFilePath)) files.Add(LogHelper.LogFilePath);
                string tmp_dir = Path.GetTempPath();
                tmp_dir = Path.Combine(tmp_dir, "EvvirelLogs");
                if (Directory.Exists(tmp_dir))
                {
                    Directory.Delete(tmp_dir, true);
                }
                Directory.CreateDirectory(tmp_dir);
                foreach (var file in files)
                {
                    string tmp_file = Path.Combine(tmp_dir, Path.GetFileName(file));
                    File.Copy(file, tmp_file, true);
                }
                return tmp_dir;
            }
            catch (Exception e)
            {
                SLog.Error($"{e.ToString()}");
                return null;
            }
        }

        public void ShowFolderLogFiles()
        {
            // The time window runs from App.TimeStarted to now. A null result, whether from no
            // matching files or from an error, falls back to opening the .logs folder itself.
            string tmp_dir = copySessionLogFilesToTmp(App.TimeStarted, DateTime.Now);
            if (string.IsNullOrEmpty(tmp_dir))
            {
                tmp_dir = Path.Combine(GlobalConfig.WorkingFolder, ".logs");
            }
            Process.Start("explorer.exe", "\"" + tmp_dir + "\"");
        }

        /// <summary>
        /// Collects .log and .png files from the working folder's .logs directory whose lifetime
        /// overlaps beginDate to endDate, and copies them into a fresh EvvirelLogs folder under the
        /// temp path. Returns null when nothing matches or on any error.
        /// </summary>
        public static string copySessionLogFilesToTmp(DateTime beginDate, DateTime endDate)
        {
            try
            {
                DirectoryInfo directory = new DirectoryInfo(Path.Combine(GlobalConfig.GetWorkingFolder(), ".logs"));
                string[] extensions = { ".log", ".png" };
                // Extensions are compared exactly, so only lowercase .log and .png names match.
                var logFiles = directory.GetFiles().Where(fi => extensions.Contains(fi.Extension));

                List<FileInfo> files = new List<FileInfo>();
                using (new LogStopwatch($"Gathering log files from beginDate = {beginDate} to endDate = {endDate}", () => SLog.Flush()))
                {
                    foreach (var file in logFiles)
                    {
                        // Refresh reloads the cached times before they are compared.
                        file.Refresh();
                        // Overlap test: a file created at 09:00 and last written at 11:00 is taken
                        // for a window of 10:00 to 12:00, but not for 11:30 to 12:00, because
                        // 11:00 is before 11:30.
                        if (file.CreationTime <= endDate &&
                            file.LastWriteTime >= beginDate)
                        {
                            files.Add(file);
                        }
                    }

                    // A null here makes ShowFolderLogFiles open the .logs folder instead.
                    if (files.Count == 0) return null;
                    SLog.Write($"{files.Count} log files found");
                    SLog.Flush();

                    string tmp_dir = Path.GetTempPath();
                    tmp_dir = Path.Combine(tmp_dir, "EvvirelLogs");
                    if (Directory.Exists(tmp_dir))
                    {
                        Directory.Delete(tmp_dir, true);
                        Thread.Sleep(500);
                    }
                    Directory.CreateDirectory(tmp_dir);

                    Thread.Sleep(100);
                    string lastExStr = string.Empty;
                    foreach (var file in files)
                    {
                        string tmp_file = Path.Combine(tmp_dir, file.Name);
                        int i = 0;
                        // Each file gets up to 3 copy attempts 100 ms apart. After the third
                        // failure i equals 3, the last exception message is logged, and the loop
                        // moves on, so one file that cannot be copied does not stop the rest.
                        for (; i < 3; ++i)
                        {
                            try
                            {
                                File.Copy(file.FullName, tmp_file, true);
                                break;
                            }
                            catch(Exception ex)
                            {
                                lastExStr = ex.Message;
                                Thread.Sleep(100);
                            }
                        }
                        if( i == 3 )
                        {
                            SLog.Write($"Can't copy from : {file.FullName} to {tmp_file}; {lastExStr}");
                            SLog.Flush();
                        }
                    }

                    return tmp_dir;
                }
            }
            catch (Exception e)
            {
                SLog.Error($"{e.ToString()}");
                return null;
            }
        }

        /// <summary>
        /// Base handling runs first, then the log file request and the web share setup for the same
        /// app.
        /// </summary>
        public override void OnConnected(AppClient app)
        {
            base.OnConnected(app);

            sessionLogFilesOnConnected(app);

            webShareOnlineOnConnected(app);
        }

        public override void OnDisconnected(AppClient app)
        {
            base.OnDisconnected(app);

            if (OnAppDisconnected != null) OnAppDisconnected(app);
        }

        /// <summary>
        /// Shows the project list in place of the markers window. answer gets the item and a
        /// nullable bool after the dialog closes. A non-zero parent handle becomes the owner of the
        /// WPF window.
        /// </summary>
        void requestProject(IntPtr parent, Action<ProjectItem, bool?> answer)
        {
            ProjectsWindow dlg = new ProjectsWindow();
            dlg.Init((item, ok) =>
            {
                dlg.close();
                answer(item, ok);
            });

            if (parent != IntPtr.Zero)
            {
                WindowInteropHelper helper = new WindowInteropHelper(dlg);
                helper.Owner = parent;
            }

            App.THIS.projectsWindow = dlg;
            App.THIS.markersWindow.Hide();
            App.THIS.markersWindow.ShowInTaskbar = false;
            dlg.Show();
        }

        public Task<ResultSelectProject> SelectProjectAsync(CancellationToken cancellationToken)
        {
            TaskCompletionSource<ResultSelectProject> tcs = new TaskCompletionSource<ResultSelectProject>();
            cancellationToken.Register(() => tcs.TrySetResult(new ResultSelectProject { resExt = App.ResultExt.UserCancel }));

            requestProject(IntPtr.Zero, (projectItem, ok) =>
            {
                ResultSelectProject.Answer answer = ResultSelectProject.Answer.Cancel;
                // null maps to Cancel, true to OpenProject and false to Logout.
                if (ok.HasValue) answer = ok.Value ? ResultSelectProject.Answer.OpenProject : ResultSelectProject.Answer.Logout;
                tcs.TrySetResult(new ResultSelectProject { projectItem = projectItem, answer = answer });
            });

            return tcs.Task;
        }

        /// <summary>
        /// Creates a new markers window and stores it in App.THIS.markersWindow, replacing any
        /// earlier reference. The other dialogs and showError work through that reference.
        /// </summary>
        public void showMarkersWindow(IntPtr parent, string title = null)
        {
            var wnd = new MarkersWindow();

            if (parent != IntPtr.Zero)
            {
                WindowInteropHelper helper = new WindowInteropHelper(wnd);
                helper.Owner = parent;
            }

            if (title != null)
            {
                wnd.Title = title;
            }

            App.THIS.markersWindow = wnd;
            wnd.Show();
        }

        public void showError(App.ResultExt resExt)
        {
            showError(resExt.rpcRes, resExt.resInfo, resExt.resCustom);
        }

        public void showError(string custom)
        {
            showError(RPC.Result.OK, ResultInfo.Ok, custom);
        }

        public void showError(RPC.Result rpcRes)
        {
            showError(rpcRes, ResultInfo.Ok, null);
        }

        public void showError(ResultInfo resInfo)
        {
            showError(RPC.Result.OK, resInfo, null);
        }

        /// <summary>
        /// All the showError overloads end here. Every error is logged; a cancel stops after
        /// logging, and with no markers window nothing is shown.
        /// </summary>
        public static void showError(RPC.Result rpcRes, ResultInfo resInfo, string custom)
        {
            var strError = "rpc: " + rpcRes.ToString() + ", result: " + resInfo.ToString() + ", custom: " + custom;
            SLog.Write("Error: {0}", strError);

            if (resInfo.res == Result.cancel) return;

            if (App.THIS.markersWindow != null)
            {
                // No internet, an empty scene, a custom local DB message, a missing web share and
                // HTTP errors get friendly warnings; everything else shows the full
                // rpc/result/custom text as an error.
                if (resInfo.res == ResultInfo.Error_NoInternet.res)
                {
                    App.THIS.markersWindow.show_warning(Resources.Error_NoInternet1, Resources.Error_NoInternet2);
                }
                else if (resInfo.res == Result.ERR_no_object_to_export)
                {
                    App.THIS.markersWindow.show_warning("The export failed because the scene is empty.", "");
                }
                else if(resInfo.res == Result.CantAccessWebShareLocalDB && 
                    !string.IsNullOrEmpty(custom) && 
                    !string.Equals(custom, resInfo.info))
                {
                    App.THIS.markersWindow.show_warning(custom, "");
                }
                else if (resInfo.res == Result.WS_probably_is_not_exesting || resInfo.res == Result.Http)
                {
                    App.THIS.markersWindow.show_warning(resInfo.info, "");
                }
                else
                {
                    App.THIS.markersWindow.show_error(strError, false);
                }
            }
        }

        /// <summary>
        /// Shows the new-project form in the markers window. Going back gives (Ok, null, true) and
        /// a null form result gives (Ok, null, false). Otherwise the project is created and answer
        /// runs on the main thread, with a statistic counted on success.
        /// </summary>
        void requestCreateProject(string project_name, Action<ResultInfo, Project, bool> answer)
        {
            App.THIS.markersWindow.show_new(project_name, (prm, back) =>
            {
                if (back)
                {
                    answer(ResultInfo.Ok, null, true);
                    return;
                }

                if (prm == null)
                {
                    answer(ResultInfo.Ok, null, false);
                    return;
                }

                Prj4_RequestCreateProject(prm, (res, prj) =>
                {
                    MainThreadActions.Add(() =>
                    {
                        if (!res.IsOk)
                        {
                            SLog.Write("BribeRo: Create Project error {0}", res.ToString());
                        }
                        else
                        {
                            Statistic.Add(StatActionType.createProject);
                        }

                        answer(res, prj, false);
                    });
                });
            });
        }

        public Task<ResultCreateProject> CreateProjectAsync(CancellationToken cancellationToken, string project_name)
        {
            TaskCompletionSource<ResultCreateProject> tcs = new TaskCompletionSource<ResultCreateProject>();
            cancellationToken.Register(() => tcs.TrySetResult(new ResultCreateProject { resExt = App.ResultExt.UserCancel }));

            requestCreateProject(project_name, (resInfo, project, back) =>
                tcs.TrySetResult(new ResultCreateProject
                {
                    resExt = new App.ResultExt(resInfo),
                    project = project,
                    back = back
                }));

            return tcs.Task;
        }

        /// <summary>
        /// Takes no cancellation token, so the task completes only when requestFindViewer answers.
        /// </summary>
        public Task<AppViewerMirrorClient> requestFindViewerAsync(ProjectReference reference)
        {
            TaskCompletionSource<AppViewerMirrorClient> tcs = new TaskCompletionSource<AppViewerMirrorClient>();
            requestFindViewer(reference, (viewer) => tcs.SetResult(viewer));
            return tcs.Task;
        }

        /// <summary>
        /// Finds the viewer holding a project by sending a lock request for the project path to the
        /// share app. Whichever of the first two callbacks runs takes onViewerFound and clears it,
        /// so the last callback answers null only when neither of them has answered.
        /// </summary>
        public void requestFindViewer(ProjectReference reference, Action<AppViewerMirrorClient> onViewerFound)
        {
            string projectFilePath = projectFolder(reference);
            if (String.IsNullOrEmpty(projectFilePath))
            {
                onViewerFound(null);
                return;
            }

            appShare.rpc.requestLock("rpcLockHostProject", MsgArg.SerializeToBytes(new MsgArg { asString = projectFilePath }), (progress, peerId) =>
            {
                progress.CancelRequest();

                var oi = onViewerFound;
                onViewerFound = null;

                var viewer = ServiceClient.Singleton.GetApp(peerId) as AppViewerMirrorClient;
                // Only viewers with no custom id, or with EDITOR or DEBUG, count; any other custom
                // id yields null.
                if (!String.IsNullOrEmpty(viewer?.config.custom_id) && viewer.config.custom_id != "EDITOR" && viewer.config.custom_id != "DEBUG") viewer = null;

                oi(viewer);
            }
            ,
            (progress) =>
            {
                progress.CancelRequest();

                var oi = onViewerFound;
                onViewerFound = null;

                oi(null);
            }, (progress, peerId) => { }
            , (res) =>
            {
                if (onViewerFound != null)
                {
                    onViewerFound(null);
                }
                return;
            }, null);
        }

        /// <summary>
        /// Requests the host DB lock for the project folder. On failure answer gets the RPC result
        /// and null. On OK it gets the progress handle returned by requestLock, which the callback
        /// reads through the captured lockProgress variable.
        /// </summary>
        public void lockDB(ProjectReference projectReference, Action<RPC.Result, ProgressAsyncInterface> answer)
        {
            ProgressAsyncInterface lockProgress = null;
            string FilePath = projectFolder(projectReference);
            lockProgress = appShare.rpc.requestLock("rpcLockHostDB", MsgArg.SerializeToBytes(new MsgArg { asString = FilePath }), (res) =>
            {
                if (res != RPC.Result.OK)
                {
                    SLog.Write("BribeRo: Lock DB rpc.error {0}", res.ToString());
                    answer(res, null);
                    return;
                }

                answer(res, lockProgress);
            });
        }

        public Task<ResultLockDB> lockDBAsync(CancellationToken cancellationToken, ProjectReference projectReference)
        {
            TaskCompletionSource<ResultLockDB> tcs = new TaskCompletionSource<ResultLockDB>();
            cancellationToken.Register(() => tcs.TrySetResult(new ResultLockDB { resExt = App.ResultExt.UserCancel }));

            lockDB(projectReference, (resRpc, progress) => tcs.TrySetResult(
                new ResultLockDB
                {
                    resExt = new App.ResultExt(resRpc),
                    progress = progress
                }));

            return tcs.Task;
        }

        /// <summary>
        /// Moves the import through the viewer that holds the project and falls back to a local
        /// move. With no viewer, the local move runs and the client is null. With a viewer, an RPC
        /// error or a non-Ok reply also leads to the local move, and the viewer is still passed to
        /// answer.
        /// </summary>
        void moveImportToViewer(Project project, MoveImportToViewerArgs moveImportToViewerArgs, Action<ResultInfo, AppViewerMirrorClient> answer)
        {
            requestFindViewer(project.GetProjectReference(), (AppViewerMirrorClient viewer) =>
            {
                if (viewer == null)
                {
                    answer(project.MoveImportToViewer(moveImportToViewerArgs, true), null);
                    return;
                }

                viewer.rpc.request("rpcRequestMoveImportToViewer", MoveImportToViewerArgs.SerializeToBytes(moveImportToViewerArgs), (res, data) =>
                    {
                        MainThreadActions.Add(() =>
                        {
                            if (res != RPC.Result.OK)
                            {
                                SLog.Write("MoveImportToViewer rpc.error {0} - try move local", res.ToString());
                            }
                            else
                            {
                                MsgArg arg = MsgArg.Deserialize(data);
                                // The reply packs the Result code in asInt and the info text in
                                // asString.
                                ResultInfo resInfo = new ResultInfo((amazon.lib.Result)arg.asInt.val, arg.asString);

                                if (resInfo.IsOk)
                                {
                                    answer(resInfo, viewer);
                                    return;
                                }

                                SLog.Write("MoveImportToViewer error {0} - try move local", resInfo.ToString());
                            }

                            answer(project.MoveImportToViewer(moveImportToViewerArgs, true), viewer);
                        });
                    }
                );
            });
        }

        public Task<ResultMoveImportToViewer> moveImportToViewerAsync(CancellationToken cancellationToken, Project project, MoveImportToViewerArgs moveImportToViewerArgs)
        {
            TaskCompletionSource<ResultMoveImportToViewer> tcs = new TaskCompletionSource<ResultMoveImportToViewer>();
            cancellationToken.Register(() => tcs.TrySetResult(new ResultMoveImportToViewer { resExt = App.ResultExt.UserCancel }));

            moveImportToViewer(project, moveImportToViewerArgs, (resInfo, client) => tcs.TrySetResult(new ResultMoveImportToViewer { resExt = new App.ResultExt(resInfo), client = client }));

            return tcs.Task;
        }

        private ResultInfo saveSchedulerSettings(Project project, MoveImportToViewerArgs moveImportToViewerArgs)
        {
            return project.SaveSchedulerSettings(moveImportToViewerArgs);
        }

        /// <summary>
        /// Reuses a viewer that already holds the project; otherwise requestLaunchViewer is asked
        /// to start one.
        /// </summary>
        public void launchViewer(ProjectReference reference, string viewer_arg, Action<ResultInfo, AppViewerMirrorClient> onViewerLaunched)
        {
            requestFindViewer(reference, (viewer) =>
            {
                if (viewer != null)
                {
                    onViewerLaunched(ResultInfo.Ok, viewer);
                }
                else
                {
                    requestLaunchViewer(reference, viewer_arg, onViewerLaunched);
                }
            });
        }

        /// <summary>
        /// The direct launch of another generation: the share app starts the viewer on the
        /// project file and the viewer is taken when the service reports its connection.
        /// </summary>
        void launchViewerDirect(ProjectReference reference, string viewer_arg, Action<ResultInfo, AppViewerMirrorClient> onViewerLaunched)
        {
            appShare.RequestAsyncDirect(reference.FilePath, viewer_arg, (resInfo, args) =>
            {
                // A success that carries peer id 0 is turned into an error before any subscription
                // is made.
                if (resInfo.IsOk && args.peerId == 0) resInfo = new ResultInfo(Result.Error);
                if (!resInfo.IsOk)
                {
                    onViewerLaunched(resInfo, null);
                    return;
                }

                ServiceClient.ServiceEventCallback service_conn_callback = (app_id) =>
                {
                    // Only the low 16 bits of app_id are compared, so an app id of 0x30007 matches
                    // peer 7.
                    if ((app_id & 0xFFFF) != args.peerId)
                    {
                        return;
                    }
                    // The peer is first checked to be a viewer; the answer then carries the app
                    // looked up by the full app_id.
                    AppViewerMirrorClient app = ServiceClient.Singleton.GetApp(args.peerId) as AppViewerMirrorClient;
                    if (app != null)
                    {
                        app = (ServiceClient.Singleton.GetApp(app_id) as AppViewerMirrorClient);
                        onViewerLaunched(ResultInfo.Ok, app);
                        return;
                    }

                    onViewerLaunched(new ResultInfo(Result.Error), null);
                };
                ServiceClient.Singleton.Subscribe(service_conn_callback);
            });
        }

        public Task<ResultLaunchViewer> launchViewerAsync(CancellationToken cancellationToken, ProjectReference reference, string viewer_arg)
        {
            TaskCompletionSource<ResultLaunchViewer> tcs = new TaskCompletionSource<ResultLaunchViewer>();
            cancellationToken.Register(() => tcs.TrySetResult(new ResultLaunchViewer { resExt = App.ResultExt.UserCancel }));

            launchViewer(reference, viewer_arg, (resInfo, client) => tcs.TrySetResult(new ResultLaunchViewer { resExt = new App.ResultExt(resInfo), client = client }));

            return tcs.Task;
        }

        /// <summary>
        /// Reports the title through answer first and the preview image later through preview,
        /// which may never be called. For local files the project is opened to read the title and a
        /// preview URL or path; cloud references are looked up through RevisionControl. A null
        /// reference, a missing cloud record or any other kind of reference answers null.
        /// </summary>
        void GetProjectTitleAndPreview(ProjectReference projectReference, Action<string> answer, Action<BitmapImage> preview)
        {
            if (projectReference == null)
            {
                answer(null);
                return;
            }

            if (!String.IsNullOrEmpty(projectReference.FilePath))
            {
                    string title = null;
                    try
                    {
                        string previewdata = null;

                        using (Project project = Project.Open(projectReference.FilePath, null, true))
                        {
                            title = project.Title;

                            // A cleared project yields only the title and no preview.
                            if (!project.IsCleared)
                            {
                                previewdata = project.Prj4_GetTrumbUrlOrFilePath();
                            }
                        }

                        answer(title);

                        if (String.IsNullOrEmpty(previewdata)) return;

                        // netPreviewUrl
                        if (previewdata.IndexOf("://") > 0)
                        {
                            Web.RequestCachedDowloadUrl(previewdata, (res, path) =>
                            {
                                if (res == Result.OK && !String.IsNullOrEmpty(path))
                                {
                                    BitmapImage it = App.BitmapImageFromFile(path);
                                    preview(it);
                                }
                            }, false, null);
                        }
                        else
                        {
                            BitmapImage it = App.BitmapImageFromByteArray(File.ReadAllBytes(previewdata));
                            if (it != null)
                            {
                                preview(it);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // Errors are logged and the title read so far is answered; it is null if
                        // opening the project failed.
                        SLog.Write(e.ToString());
                        answer(title);
                        return;
                    }
            }
            else if (projectReference.IsCloudProject())
            {
                ralveto.ProjectReference prj_ref = projectReference;

                ClouderProjectInfo projectInfo;
                RevisionControl.GetProjectInfo(prj_ref, out projectInfo);

                if (projectInfo == null) {
                    answer(null);
                    return;
                }

                answer(projectInfo.Name);

                if (!String.IsNullOrEmpty(projectInfo.SmallPreviewLink))
                {
                    Web.RequestCachedDowloadUrl(projectInfo.SmallPreviewLink, (res, path) =>
                    {
                        if (res == Result.OK && !String.IsNullOrEmpty(path))
                        {
                            BitmapImage it = App.BitmapImageFromFile(path);
                            preview(it);
                        }
                    }, false, null);
                }
            }
            else
            {
                answer(null);
            }
        }

        /// <summary>
        /// The task completes with the title only. The preview arrives separately through the
        /// preview callback, possibly after the task is done.
        /// </summary>
        private Task<ResultGetProjectTitleAndPreview> GetProjectTitleAndPreviewAsync(CancellationToken cancellationToken, ProjectReference projectReference, Action<BitmapImage> preview)
        {
            TaskCompletionSource<ResultGetProjectTitleAndPreview> tcs = new TaskCompletionSource<ResultGetProjectTitleAndPreview>();
            cancellationToken.Register(() => tcs.TrySetResult(new ResultGetProjectTitleAndPreview { resExt = App.ResultExt.UserCancel }));

            GetProjectTitleAndPreview(projectReference, (title) => tcs.TrySetResult(new ResultGetProjectTitleAndPreview { title = title }), preview);

            return tcs.Task;
        }

        /// <summary>
        /// Returns the aws_conf parameter of a cloud project that has a local file. Returns null
        /// for a non-cloud reference, a missing path or an open failure.
        /// </summary>
        private string projectRegion(ProjectReference projectReference)
        {
            if (!projectReference.IsCloudProject()) return null;
            if (String.IsNullOrEmpty(projectReference.FilePath)) return null;
            try
            {
                using (Project project = Project.Open(projectReference.FilePath, null, true))
                {
                    return project.ParamAsString(ProjectParamType.aws_conf);
                }
            }
            catch (Exception e)
            {
                SLog.Write(e.ToString());
                return null;
            }
        }

        /// <summary>
        /// Locks the project for writing on a worker thread and applies pending updates, answering
        /// on the main thread with the RPC result, result, progress and project. lockProjectToWrite
        /// gets three callbacks: the first handles the locked project and runs Sync, the second
        /// only stores the progress interface the first one uses, and the third hands the project
        /// to floating_add_button. A failed lock on any path answers OK with the failure and null
        /// values.
        /// </summary>
        void tryUpdate(ProjectReference projectReference, bool isClashesOrMarkers, Action<RPC.Result, ResultInfo, ProgressAsyncInterface, Project> answer)
        {
            // Cancelling the wait reports CancelRequest and replaces answer with a no-op, so later
            // results are dropped.
            Action onWaitCancel = () =>
            {
                var oi = answer;
                answer = (res, resInfo, progress, prj) => { };
                oi(RPC.Result.OK, new ResultInfo(Result.CancelRequest), null, null);
            };

            App.THIS.markersWindow?.show_wait(onWaitCancel, MarkersWindow.WaitMessageId.LockingProject, true);

            ThreadPool.QueueUserWorkItem(new WaitCallback((state) =>
            {
                ProgressAsyncInterface progress = null;
                var result = appShare.lockProjectToWrite(projectReference.FilePath, (res, prj) =>
                {
                    if (Result.OK != res.res)
                    {
                        MainThreadActions.Add(new Action(() =>
                        {
                            answer(RPC.Result.OK, res, null, null);
                        }));
                        return;
                    }

                    MainThreadActions.Add(new Action(() =>
                    {
                        // A non-zero Prj4_CurrentIndexUpdated means updates were already applied,
                        // so Sync is skipped.
                        if (prj.Prj4_CurrentIndexUpdated != 0)
                        {
                            SLog.Write($"{this}: Project has been already updated");
                            answer(RPC.Result.OK, res, progress, prj);
                            return;
                        }

                        // progress is the handle stored by the second callback; this queued action
                        // relies on it having been set by now.
                        progress.set(0, "Apply updates");
                        prj.Sync(false, (res_sync, prj_failed) =>
                        {
                            SLog.Write($"{this} :lockProjectToWrite/Sync res : {res_sync}");

                            if (!res_sync.IsOk)
                            {
                                if (res_sync.res == Result.PendingToUploadMarkers)
                                {
                                    App.THIS.markersWindow?.show_warning(Resources.PendingSyncMarkersWarningMsg, null);
                                }
                                else if (res_sync.IsInterrupt)
                                {
                                }
                                else if (res_sync.IsRepiningAccess)
                                {
                                    App.THIS.markersWindow?.show_warning(Resources.RepiningAccessWarningMsg, null);
                                }
                                else
                                {
                                    App.THIS.markersWindow?.show_error(Resources.ApplyProjectUpdatesMessageError, true, () =>
                                    {
                                        return ReloadType.ProjectOnly;
                                    });
                                }

                                // PendingToUploadMarkers, interrupts and repining access keep
                                // their own result, and any other sync failure becomes
                                // ErrorApplyProjectUpdates. Every failure is reported with
                                // RPC.Result.File_BadName, and progress is completed after answer.
                                ResultInfo r = res_sync.res == Result.PendingToUploadMarkers || res_sync.IsInterrupt || res_sync.IsRepiningAccess ? res_sync : ResultInfo.ErrorApplyProjectUpdates;

                                SLog.Write("lockProjectToWrite/Sync error(1), rpcRes=[{0}] res=[{1}]", RPC.Result.File_BadName, r);
                                answer(RPC.Result.File_BadName, r, progress, prj);
                                progress.set(1, "");
                                return;
                            }

                            progress.set(1, "");
                            SLog.Write("lockProjectToWrite/Sync Ok");
                            answer(RPC.Result.OK, res_sync, progress, prj);
                        });
                    }));
                },
                (progressAsyncInterface) =>
                {
                    progress = progressAsyncInterface;
                },
                (res, prj) =>
                {
                    SLog.Write($"{this} :lockProjectToWrite/!!Sync res : {res}");

                    if (Result.OK != res.res)
                    {
                        MainThreadActions.Add(new Action(() =>
                        {
                            answer(RPC.Result.OK, res, null, null);
                        }));
                        return;
                    }

                    MainThreadActions.Add(new Action(() =>
                    {
                        if (isClashesOrMarkers)
                        {
                            // answer.Target is cast to MarkersWindow to read isComplexSync, so
                            // this path expects answer to be bound to a MarkersWindow. Clashes
                            // pass preview_cad_app and ExportType.Clashes; markers pass no app.
                            floating_add_button.project_sync_check(prj, preview_cad_app, true, (answer.Target as MarkersWindow).isComplexSync, ExportType.Clashes);
                        }
                        else floating_add_button.project_sync_check(prj, null, false, (answer.Target as MarkersWindow).isComplexSync);
                        // The caller gets FuncNotSupported with Ok, no progress and the project.
                        answer(RPC.Result.FuncNotSupported, ResultInfo.Ok, null, prj);
                    }));
                });


                // The value lockProjectToWrite returns directly is checked as well; a failure
                // there answers on the main thread.
                if (!result.IsOk)
                {
                    MainThreadActions.Add(new Action(() =>
                    {
                        answer(RPC.Result.OK, result, null, null);
                    }));
                }
            }));

        }
    }
}
