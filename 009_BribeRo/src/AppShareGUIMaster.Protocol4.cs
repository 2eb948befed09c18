// New in the build: written from their callers in AppShareGUIMaster.cs (loadMarkers/saveMarkers with the CAD,
// doExportClashes, tryUpdate), .ExportMarkersOrClashes.cs and .MultipleImportHandler.Export.cs (doLaunchSceneProcessor): the issue and clash sync through a core
// peer and the editor task of an older generation. The requests go to the peer through the RPC layer as the
// callers write them; no part of the product answers them (the service serves the twins in
// AppShareGUIMaster_markers.cs, .UpdateProject.cs and ImportTask, which the callers use).
using System;
using System.Collections.Generic;
using System.Threading;
using amazon.lib;
using DorviLin;
using LitJson;
using ralveto;
using vim;

namespace BribeRo
{
    /// <summary>How a save waits for the peer's lock.</summary>
    public enum LockProgress { LockNoDelay }

    /// <summary>What is reloaded after an error.</summary>
    public enum ReloadType { ProjectOnly }

    /// <summary>What an editor launch answers: the scene type it was asked for.</summary>
    public class ResponseParamsProject
    {
        public string scene_type;

        public ResponseParamsProject(string scene_type)
        {
            this.scene_type = scene_type;
        }

        public string SerializeToString()
        {
            return JsonMapper.ToJson(this);
        }
    }

    public partial class MarkersWindow
    {
        /// <summary>Whether the issues' sync needs the full (clash) check.</summary>
        public bool isComplexSync;

        public void show_error(string message, bool forceMessage, Func<ReloadType> reload)
        {
            show_error(message, forceMessage);
        }

        /// <summary>Shows again the wait that was shown before (its message and cancel).</summary>
        public void restore_wait_before()
        {
            showTab(tab_wait, wait_WindowClosed);
        }
    }

    public partial class AppShareGUIMaster
    {
        /// <summary>The sync check that the floating add button runs for a project locked by another host.</summary>
        class FloatingAddButton
        {
            public void project_sync_check(Project project, AppCommon cad, bool clashes, bool complexSync, ExportType mode = ExportType.Markers)
            {
                SLog.Write("project_sync_check: {0} {1} clashes={2} complex={3}", project?.Title, mode, clashes, complexSync);
                project?.Sync(false, (res, prj) => SLog.Write("project_sync_check: {0}", res));
            }
        }
        readonly FloatingAddButton floating_add_button = new FloatingAddButton();

        /// <summary>The path of the project whose issues are open.</summary>
        string getProjectPath()
        {
            return Marker.api.CurrentProjectReference()?.FilePath;
        }

        /// <summary>Launches a viewer on the project whose issues are open and waits for it (at most two minutes).</summary>
        AppViewerMirrorClient launchHostedViewer()
        {
            ProjectReference reference = Marker.api.CurrentProjectReference();
            if (reference == null)
                return null;
            AppViewerMirrorClient viewer = null;
            using (ManualResetEvent launched = new ManualResetEvent(false))
            {
                requestLaunchViewer(reference, null, (resInfo, app) =>
                {
                    viewer = app;
                    launched.Set();
                });
                launched.WaitOne(TimeSpan.FromMinutes(2));
            }
            return viewer;
        }

        /// <summary>Runs then once the connection to the core peer is taken again (on the main thread).</summary>
        void SwitchConnection(Action then)
        {
            MainThreadActions.Add(then);
        }

        void request_core(ushort core_peer, string method, byte[] data, ProgressAsyncInterface progress, Action<RPC.Result, ResultInfo, byte[]> answer)
        {
            AppCommon peer = core_peer == 0 ? null : ServiceClient.Singleton.GetApp(core_peer);
            if (peer == null)
            {
                answer(RPC.Result.Disconnected, new ResultInfo(Result.Fail, "no core peer"), null);
                return;
            }
            rpc.task(peer, method, data, (res, ans) =>
                answer(res, res == RPC.Result.OK ? ResultInfo.Ok : new ResultInfo(Result.Fail, res.ToString()), ans), progress);
        }

        /// <summary>Asks the core peer for the project's issues since the given revision.</summary>
        void request_markers(ushort core_peer, uint client_revision, ProgressAsyncAcceptor progress, Action<RPC.Result, ResultInfo, byte[]> answer)
        {
            request_core(core_peer, "rpcRequestMarkers", MsgArgInt.SerializeToBytes(new MsgArgInt { val = (int)client_revision }), progress, answer);
        }

        /// <summary>Sends an issue save to the core peer; transfer_percents below 0 when no upload follows.</summary>
        void request_save_markers(ushort core_peer, byte[] requestData, ProgressAsyncAcceptor progress, float transfer_percents, Action<RPC.Result, ResultInfo, byte[]> answer)
        {
            request_core(core_peer, "rpcRequestSaveMarkers", requestData, progress, answer);
        }

        /// <summary>Sends the clash sync to the core peer; on_lock_failed when the peer's lock can't be had.</summary>
        void request_save_clashes(ushort core_peer, byte[] requestData, LockProgress lockProgress, Action<object> on_lock_failed, Action<RPC.Result, ResultInfo, byte[]> answer)
        {
            request_core(core_peer, "rpcRequestSaveClashes", requestData, null, (res, resInfo, data) =>
            {
                if (res != RPC.Result.OK)
                {
                    on_lock_failed(this);
                    return;
                }
                answer(res, resInfo, data);
            });
        }

        /// <summary>Takes the issues a core peer answered (an operation at its revision) into the project.</summary>
        void receiveMarkers(byte[] data, Project project, Action<RPC.Result, ResultInfo> answer, ref bool syncedMarkers, ref bool syncedPresets)
        {
            RJson.DiffMarkersOperation operation = data == null ? null : RJson.ReadMarkersJson(data);
            if (operation == null)
            {
                answer(RPC.Result.OK, new ResultInfo(Result.Error, "no issues in the answer"));
                return;
            }
            project.Prj4_MarkersVersion = operation.client_revision;
            syncedMarkers = true;
            syncedPresets = operation.use_common_presets != null;
            answer(RPC.Result.OK, ResultInfo.Ok);
        }

        /// <summary>
        /// Reads the peer's answer to an issue save: saved (or nothing to save) answers the viewer's peer id,
        /// a blocked save is tried again (at most 3 times), anything else is an error.
        /// </summary>
        void analyzeResultSaveMarkers(int try_counter, Action req, Action<RPC.Result, ResultInfo, int> answer, RPC.Result res, byte[] data, AppViewerMirrorClient viewer)
        {
            RJson.RpcSaveMarkers result;
            if (!Project.Protocol4_ParseSaveMarkersResult(data, out result))
            {
                answer(res, new ResultInfo(Result.Error, "bad answer to save markers"), 0);
                return;
            }
            switch (result.result)
            {
                case MarkerActionResult.ST_NEED_SEND_MARKERS:
                case MarkerActionResult.ST_NOT_NEED_SEND_MARKERS:
                    answer(RPC.Result.OK, ResultInfo.Ok, viewer?.peerId ?? viewerMirrorClient?.peerId ?? 0);
                    break;
                case MarkerActionResult.STERR_OPERATION_BLOCKED:
                    if (try_counter <= 3)
                    {
                        ThreadPool.QueueUserWorkItem(delegate { Thread.Sleep(500 * try_counter); req(); });
                        break;
                    }
                    answer(RPC.Result.OK, new ResultInfo(Result.Error, "save markers blocked"), 0);
                    break;
                default:
                    answer(RPC.Result.OK, new ResultInfo(Result.Error, result.result.ToString()), 0);
                    break;
            }
        }

        /// <summary>
        /// The peer asked for the issues: the logged issue operations are sent to it at the revision it gave;
        /// answer gets 0 when saved, else 1, and the peer's answer.
        /// </summary>
        void doSaveClashes(AppCadMirrorClient appCad, Project project, RJson.RpcSaveMarkers block_action, Action<int, byte[]> answer)
        {
            RJson.RpcSaveMarkersArgs args = new RJson.RpcSaveMarkersArgs
            {
                operation = new RJson.DiffMarkersOperation { saved_log = Marker.api.getCache()?.getLogMem(), client_revision = block_action.new_changes_id }
            };
            byte[] requestData = project.Prj4_DoSaveMarkersOperation(args);
            if (requestData == null)
            {
                answer(1, null);
                return;
            }
            ushort core_peer = (ushort)(viewerMirrorClient?.peerId ?? uploader_viewer_app?.peerId ?? appCad.peerId);
            request_save_markers(core_peer, requestData, new ProgressAsyncAcceptor(), -1, (res, resInfo, data) =>
            {
                RJson.RpcSaveMarkers saved;
                bool ok = res == RPC.Result.OK && Project.Protocol4_ParseSaveMarkersResult(data, out saved)
                    && (saved.result == MarkerActionResult.ST_NEED_SEND_MARKERS || saved.result == MarkerActionResult.ST_NOT_NEED_SEND_MARKERS);
                if (ok)
                    project.Prj4_MarkersVersion = Project.Protocol4_ParseSaveMarkersResult(data, out saved) ? saved.new_changes_id : project.Prj4_MarkersVersion;
                answer(ok ? 0 : 1, data);
            });
        }

        internal partial class ExportRegularOrNight
        {
            /// <summary>What an editor task of the export keeps while it runs.</summary>
            class ProcessParams
            {
                public bool user_cancel;
                public bool async_mode;
                public bool export_async;
                public bool import_async;
                public DateTime last_rpc_started;
            }

            // the CAD and the task state of each editor task, by the share app's id
            readonly Dictionary<int, AppCadMirrorClient> process_tasks = new Dictionary<int, AppCadMirrorClient>();
            readonly Dictionary<int, ProcessParams> process_params = new Dictionary<int, ProcessParams>();

            /// <summary>Whether the editor task still runs: false once the user canceled it; waits 5 s between checks.</summary>
            bool check_rpc_status(int process_id, ref int wait_sec)
            {
                ProcessParams p;
                if (!process_params.TryGetValue(process_id, out p) || p.user_cancel)
                    return false;
                wait_sec = 5;
                return true;
            }
        }
    }
}
