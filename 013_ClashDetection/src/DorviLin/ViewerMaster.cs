// The viewer's client of the local service (DorviLin): amazon's AppViewerMaster (uploader start,
// sync, upload, export) plus what the viewer's screens call on it. Written from its callers:
// Platform starts and ends it, ProjectOpener/LoadedProject hold the project lock through it,
// settings screens ask it about the host DB lock, Switchback talks to the linked CAD through it.
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using amazon.lib;
using ralveto;
using vim;

namespace DorviLin
{
    public class ViewerMaster : AppViewerMaster
    {
        const string LockHostDB = "LockHostDB";
        const string LockHostProject = "LockHostProject";

        /// <summary>
        /// Null until Initialize (the viewer runs without the service when RunDorviLin is off).
        /// </summary>
        public static ViewerMaster Instance { get; private set; }

        /// <summary>
        /// Raised when another app takes (true) or releases (false) the host DB lock of the open
        /// project.
        /// </summary>
        public static event Action<bool> OnLockHostDB;

        public ViewerMaster(string custom_id, UInt64 hwnd) : base(custom_id, hwnd)
        {
        }

        public static void Initialize()
        {
            if (Instance != null)
                return;

            Process current = Process.GetCurrentProcess();
            Instance = new ViewerMaster(current.Id.ToString(), (UInt64)current.MainWindowHandle);
            ServiceClient.Singleton.Init(Instance, newAppMirror);
            ServiceClient.Singleton.Begin(30, true);
        }

        public static void OnAppQuit()
        {
            if (Instance == null)
                return;

            Instance.LoadedProjectUnLock();
            ServiceClient.Singleton.End();
        }

        public override void OnConnected(AppClient app)
        {
            base.OnConnected(app);

            if (app == appShare)
                appShare.eventOnLockHost += onLockHost;
        }

        void onLockHost(string lockHostId, string folder, int peer_id)
        {
            if (lockHostId != LockHostDB || OnLockHostDB == null)
                return;

            ProjectReference current = vim.Marker.api.CurrentProjectReference();
            if (current == null || !String.Equals(hostFolder(current), folder, StringComparison.OrdinalIgnoreCase))
                return;

            bool locked = peer_id >= 0 && peer_id != PeerID;
            MainThreadActions.Add(() => OnLockHostDB?.Invoke(locked));
        }

        static string hostFolder(ProjectReference reference)
        {
            return ProjectReference.GetFolderName(reference.FilePath).ToLowerInvariant();
        }

        /// <summary>
        /// Peer id of the app that holds the lock of the project's folder, -1 when none does.
        /// </summary>
        int lockHolder(string lockHostId, ProjectReference reference)
        {
            if (reference == null || appShare == null)
                return -1;
            return appShare.GetLockHost(lockHostId, hostFolder(reference));
        }

        public bool IsLockHostDBProject(ProjectReference reference)
        {
            return lockHolder(LockHostDB, reference) >= 0;
        }

        /// <summary>
        /// True while some app (an upload or sync) holds the host DB lock of the open project.
        /// </summary>
        public bool IsLockHostDB
        {
            get { return IsLockHostDBProject(vim.Marker.api.CurrentProjectReference()); }
        }

        /// <summary>
        /// True when another app holds the project's folder, so the project can't be opened for work.
        /// </summary>
        public bool IsBlockerLaunched(ProjectReference reference)
        {
            int holder = lockHolder(LockHostProject, reference);
            return IsLockHostDBProject(reference) || (holder >= 0 && holder != PeerID);
        }

        /// <summary>
        /// True when another viewer connected to the service has this project open.
        /// </summary>
        public bool IsOtherViewerActive(ProjectReference reference)
        {
            if (reference == null)
                return false;

            bool found = false;
            ServiceClient.Singleton.EnumerateApps((app) =>
            {
                var viewer = app as AppViewerMirrorClient;
                if (viewer != null && viewer.IsConnected && viewer.projectRef != null &&
                    String.Equals(viewer.projectRef.filePath, reference.FilePath, StringComparison.OrdinalIgnoreCase))
                    found = true;
                return !found;
            });
            return found || lockHolder(LockHostProject, reference) >= 0 && lockHolder(LockHostProject, reference) != PeerID;
        }

        /// <summary>
        /// True when no app but this viewer and the service itself is connected.
        /// </summary>
        public bool IsNotExistOtherApps()
        {
            bool other = false;
            ServiceClient.Singleton.EnumerateApps((app) =>
            {
                if (app != this && app != appShare && app.IsConnected)
                    other = true;
                return !other;
            });
            return !other;
        }

        /// <summary>
        /// The project cache may be collected only when no other app works on the project.
        /// </summary>
        public bool IsEnableGC(ProjectReference reference)
        {
            return reference != null && !IsLockHostDBProject(reference) && !IsOtherViewerActive(reference);
        }

        public bool IsEnableGC()
        {
            return IsEnableGC(vim.Marker.api.CurrentProjectReference());
        }

        ProgressAsyncInterface loadedProjectLock = null;
        ProjectReference loadedProjectLockReference = null;

        /// <summary>
        /// Takes the host lock of the loaded project's folder for this viewer. Returns false when
        /// another app holds it (the project then opens view-only). A view-only project takes no lock.
        /// </summary>
        public bool LoadedProjectLock(Project project, bool viewOnly)
        {
            if (project == null)
                return false;
            if (viewOnly)
                return true;

            ProjectReference reference = project.GetProjectReference();
            if (appShare == null)
                return true;

            int holder = lockHolder(LockHostProject, reference);
            if (holder >= 0 && holder != PeerID)
                return false;

            lock (this)
            {
                if (loadedProjectLock != null && loadedProjectLockReference != null &&
                    String.Equals(loadedProjectLockReference.FilePath, reference.FilePath, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            LoadedProjectUnLock();
            var progress = appShare.rpc.requestLock("rpc" + LockHostProject, MsgArg.SerializeToBytes(new MsgArg { asString = hostFolder(reference) }), (res) =>
            {
                if (res != RPC.Result.OK)
                    amazon.lib.Log.Write("DorviLin: project lock rpc.error " + res.ToString());
            });
            lock (this)
            {
                loadedProjectLock = progress;
                loadedProjectLockReference = reference;
            }
            return true;
        }

        public void LoadedProjectUnLock()
        {
            ProgressAsyncInterface progress;
            lock (this)
            {
                progress = loadedProjectLock;
                loadedProjectLock = null;
                loadedProjectLockReference = null;
            }
            progress?.CancelRequest();
        }

        /// <summary>
        /// Opens the project through the markers API, with the user's permissions applied.
        /// </summary>
        public ResultInfo DoMarkersApi_OpenProject(ProjectReference projectReference, Project project, bool enable_events, bool read_only)
        {
            return vim.Marker.api.OpenProject(projectReference, project, enable_events, read_only);
        }

        /// <summary>
        /// The service turns the path into its UNC form; the answer comes on the main thread and
        /// is the path unchanged when the service can't answer.
        /// </summary>
        public void ValidateUNC(string path, Action<string> answer)
        {
            rpc.request(appShare, "rpcRequestValidateUNC", MsgArg.SerializeToBytes(new MsgArg { asString = path }), (res, data) =>
            {
                string unc = (res == RPC.Result.OK && data != null) ? MsgArg.Deserialize(data).asString : path;
                MainThreadActions.Add(() => answer(unc));
            });
        }

        /// <summary>
        /// Scheduling the imports of the chosen scenes into the loaded project: the service GUI's
        /// multi scheduling (RpcRequest_Import_MultiScheduling), which sets their times in its scheduler.
        /// </summary>
        public void ActivateExportSchedulerSettings(System.Collections.Generic.List<string> imports, string cadId)
        {
            amazon.lib.Log.Write("DorviLin: import scheduler for " + cadId + ": " + string.Join("; ", imports));
            requestImport("RpcRequest_Import_MultiScheduling", imports);
        }

        /// <summary>
        /// Imports the chosen files into the loaded project: the service GUI's multi import
        /// (RpcRequest_Import_MultiImport), which launches each file's importer; its answer is logged.
        /// </summary>
        public void ActivateImport(string[] paths)
        {
            requestImport("RpcRequest_Import_MultiImport", new System.Collections.Generic.List<string>(paths));
        }

        void requestImport(string method, System.Collections.Generic.List<string> paths)
        {
            var reference = LoadedProject.Instance?.GetProjectReference();
            var request = new vim.ViewerRpc.MultiImportRequest { Paths = paths, Project = new SProjectReference { bucketName = reference?.BucketName, filePath = reference?.FilePath } };
            rpc.request(appShare, method, vim.ViewerRpc.MultiImportRequest.SerializeToBytes(request), (res, data) =>
                amazon.lib.Log.Write("DorviLin: " + method + " " + res + (res == RPC.Result.OK && data != null ? " " + vim.Rpc.Response.Deserialize(data).Status : "")));
        }

        //--- linked CAD (Switchback) ---

        AppCadMirrorClient linkedCad = null;

        public bool HasLinkedCad()
        {
            var cad = linkedCad;
            return cad != null && cad.IsConnected;
        }

        public AppType? LinkedCadType
        {
            get { return HasLinkedCad() ? linkedCad.config.type : (AppType?)null; }
        }

        public bool LinkedCadSupportsSwitchback
        {
            get { return HasLinkedCad(); }
        }

        public string LinkedCadActiveModel
        {
            get
            {
                var cad = linkedCad;
                if (cad == null)
                    return "";
                return String.IsNullOrEmpty(cad.modelActive) ? (cad.documentActive ?? "") : cad.modelActive;
            }
        }

        public SwitchbackLink LinkedCadSwitchbackLink { get; private set; }

        public Transform_d SwitchbackLinkTransform
        {
            get { return LinkedCadSwitchbackLink?.WorldToLocal; }
        }

        /// <summary>
        /// Without a link transform the callers place the request through the scene's unit transform.
        /// </summary>
        public bool IsInvalidSwitchbackLinkTransform
        {
            get { return SwitchbackLinkTransform == null; }
        }

        /// <summary>
        /// A CAD plug-in that linked itself to this viewer (its CmdProjectLink) tells so; its link
        /// is fetched again on the next switchback.
        /// </summary>
        public void rpcActionUpdateSwitchbackLink(AppCommon from, byte[] data)
        {
            var cad = from as AppCadMirrorClient;
            if (cad == null)
                return;

            linkedCad = cad;
            LinkedCadSwitchbackLink = null;
        }

        /// <summary>
        /// Asks the service for the linked CAD's switchback link (as the plug-in itself does:
        /// the window handle and the CAD's peer id); the link stays null when none comes back.
        /// </summary>
        public Task UpdateSwitchbackLinkAsync(CancellationToken cancellationToken)
        {
            var tcs = new TaskCompletionSource<bool>();
            var cad = linkedCad;
            if (cad == null || appShare == null)
            {
                tcs.TrySetResult(false);
                return tcs.Task;
            }

            cancellationToken.Register(() => tcs.TrySetCanceled());
            rpc.request(appShare, "rpcRequestGetSwitchbackLink", MsgArg.SerializeToBytes(new MsgArg
            {
                asUInt64 = new MsgArgUInt64 { val = (ulong)Process.GetCurrentProcess().MainWindowHandle },
                asInt = new MsgArgInt { val = cad.PeerID }
            }), (res, data) =>
            {
                try
                {
                    if (res == RPC.Result.OK && data != null)
                    {
                        var binary = MsgArg.Deserialize(data).asBinary;
                        if (binary != null)
                            LinkedCadSwitchbackLink = SwitchbackLink.Deserialize(binary);
                    }
                }
                catch (Exception exc)
                {
                    amazon.lib.Log.Write(exc.ToString());
                }
                tcs.TrySetResult(LinkedCadSwitchbackLink != null);
            });
            return tcs.Task;
        }

        /// <summary>
        /// Sends a request to the linked CAD; the callback gets its answer on the main thread, or
        /// null when there is no CAD or the call fails.
        /// </summary>
        public void RequestCad<TRequest, TResponse>(string method, TRequest request, Func<TRequest, byte[]> serialize, Func<byte[], TResponse> deserialize, Action<TResponse> callback) where TResponse : class
        {
            var cad = linkedCad;
            if (cad == null || !cad.IsConnected)
            {
                MainThreadActions.Add(() => callback?.Invoke(null));
                return;
            }

            rpc.request(cad, method, serialize(request), (res, data) =>
            {
                TResponse response = null;
                try
                {
                    if (res == RPC.Result.OK && data != null)
                        response = deserialize(data);
                }
                catch (Exception exc)
                {
                    amazon.lib.Log.Write(exc.ToString());
                }
                MainThreadActions.Add(() => callback?.Invoke(response));
            });
        }
    }
}
