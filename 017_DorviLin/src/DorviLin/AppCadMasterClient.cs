/*
 * Links a CAD host process to a local service and the apps it starts. It ties the CAD's active
 * document to a viewer app and forwards markers, issue requests and transform queries to that
 * viewer. It queues preview and PDF jobs for a preview generator app, and runs export, sheet,
 * marker and switchback requests from the service on the exporter's dispatcher. It also finds the
 * CAD's registry record by executable path. Viewer-link state is guarded by lock(this) and preview
 * state by previewLock. Outgoing commands are gated by isCmdBusy through tryCmdExec, and incoming
 * work is gated by isRpcActive through setRpcActive and clearRpcActive.
 */
using amazon.lib;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Threading;
using ralveto;
using vib.Project;
using vim;

namespace DorviLin
{
    /// <summary>
    /// The viewer link is in one of three states. It is unlinked when linkedViewer is null and
    /// linkedViewerWaitLoading is false. It is waiting when linkedViewerWaitLoading is true. It is
    /// linked when linkedViewer is connected and linkedProjectRef is non-null, which is the test
    /// that PostMarker, SendGetTransformRequest, SendToIssueRequest and ActivateViewer each apply
    /// before sending anything. Any other shape of state falls through to starting a new link.
    /// </summary>
    public class AppCadMasterClient : AppMasterClient, ISwitchbackReceiver, ITransformProviderReceiver
    {
        /// <summary>
        /// Set only through onDocumentActive, from PostAsBroadcast. While it is null or empty,
        /// ActivateViewer, PostMarker, SendGetTransformRequest and SendToIssueRequest return at
        /// once without doing anything.
        /// </summary>
        public string documentActive = null;
        public string modelActive = null;

        /// <summary>
        /// Jobs wait here until a generator app is linked. ContinueRequestPreview drains the queue
        /// in the order the jobs were added, and CmdCancelPreview empties it. It is read and
        /// written only under previewLock.
        /// </summary>
        private readonly Queue<BasePreviewGeneratorTask> previewQueue = new Queue<BasePreviewGeneratorTask>();
        private readonly object previewLock = new object();


        /// <summary>
        /// May be null; AppInstance then uses Evvirel.MarkersApp.Instance for every exporter call
        /// in this class.
        /// </summary>
        public ICadExporter CadExporter { get; }


        // ProjectRef and ProjectPositioning of ACTIVE or last-active revit app
        private ProjectRef linkedProjectRef = null;
        /// <summary>
        /// Passed to convertToWorld when a marker is posted, and returned by rpcRequestPositioning,
        /// including when no viewer is linked (it starts at 0). The ProjectPositioning setter
        /// writes it from viewer data, while rpcActionSetPositioning and CheckActiveViewer write it
        /// directly.
        /// </summary>
        private int linkedProjectPositioning = 0;
        /// <summary>
        /// Set to true only by rpcActionSetPositioning. While it is true, the ProjectPositioning
        /// setter drops viewer-reported values. A document change or rpcActionClearLink resets it
        /// to false. CheckActiveViewer writes the field directly, so that path is not blocked by
        /// this flag.
        /// </summary>
        private bool onlyUserPositioning = false;

        public int ProjectPositioning
        {
            get { return linkedProjectPositioning; }
            set
            {
                // For example, after rpcActionSetPositioning stores 2, a viewer reporting 0
                // through onViewerChangeProject or ActivateViewer's callback only logs "Ignore set
                // positioning to: 0", and the positioning stays 2.
                if (!onlyUserPositioning)
                {
                    linkedProjectPositioning = value;
                    SLog.Write("Set current positioning to: {0}", value);
                }
                else
                    SLog.Write("Ignore set positioning to: {0}", value);
            }
        }

        /// <summary>
        /// True from the moment ActivateViewer sends its link request until the reply links a ready
        /// viewer, the reply fails, or the viewer reports its project. While it is true, PostMarker
        /// keeps only the first pending marker and SendToIssueRequest only caches its request.
        /// </summary>
        private bool linkedViewerWaitLoading = false;
        /// <summary>
        /// Holds at most one marker waiting for a viewer. Whoever posts it first copies it out and
        /// nulls the field before posting, so the same marker is not sent twice. That can be
        /// OnViewerGuiReadyChaged, onViewerChangeProject or ActivateViewer's callback.
        /// </summary>
        private SMarkerApi linkedWaitMarker = null;
        // The request to create an issue from the center is stored
        // when error loading project or no linked Viewer 
        private Switchback.ToIssue_Request cachedRequest = null;
        

        private AppViewerMirrorClient _linkedViewer = null;
        /// <summary>
        /// The setter moves the GUI-ready subscription from the old viewer to the new one. This
        /// means only the currently linked viewer can trigger OnViewerGuiReadyChaged. The equality
        /// check keeps a re-assignment of the same viewer from subscribing the handler twice, and
        /// assigning null removes the subscription.
        /// </summary>
        public AppViewerMirrorClient linkedViewer
        {
            get
            {
                return _linkedViewer;
            }
            private set
            {
                if (_linkedViewer == value)
                    return;

                if (_linkedViewer != null)
                    _linkedViewer.OnGuiReadyChaged -= OnViewerGuiReadyChaged;

                _linkedViewer = value;

                if (_linkedViewer != null)
                    _linkedViewer.OnGuiReadyChaged += OnViewerGuiReadyChaged;
            }
        }

        /// <summary>
        /// Stored together with linkedWaitMarker and used when that marker is finally posted.
        /// Clearing the marker does not clear this delegate; the next stored marker overwrites it.
        /// </summary>
        private Action<SMarker, int> linkedWaitConvertToWorld;

        /// <summary>
        /// Runs when the linked viewer reports a GUI state change. A false state is ignored. On
        /// true, any pending marker is posted with the positioning that is current at posting time.
        /// </summary>
        private void OnViewerGuiReadyChaged(bool ready)
        {
            if (!ready)
                return;

            if (linkedWaitMarker != null)
            {
                SMarkerApi waitMarker = linkedWaitMarker;
                linkedWaitMarker = null;
                PostMarker(waitMarker, linkedWaitConvertToWorld);
            }
        }

        /// <summary>
        /// A viewer reports which project it has loaded. If it is the linked viewer and a load was
        /// awaited, its project and positioning are adopted. If it is the linked viewer and no load
        /// was awaited, the link is dropped. If it is another viewer showing the same project as
        /// the current link (same bucketName and filePath), it becomes the linked viewer without
        /// taking its positioning.
        /// </summary>
        public void onViewerChangeProject(AppViewerMirrorClient viewer, ProjectRef projectRef, int projectPositioning)
        {
            SMarkerApi waitMarker = null;
            bool activateViewerForWaitMarker = false;
            lock (this)
            {
                if (linkedViewer == viewer)
                {
                    if (linkedViewerWaitLoading)
                    {
                        linkedViewerWaitLoading = false;
                        linkedProjectRef = projectRef;
                        ProjectPositioning = projectPositioning;
                        if (viewer.isGuiReady)
                        {
                            waitMarker = linkedWaitMarker;
                            linkedWaitMarker = null;
                        }
                        // The viewer is activated whenever no marker was taken here. For example,
                        // if the GUI is not ready yet, the marker stays stored for
                        // OnViewerGuiReadyChaged and ActivateViewer sends rpcActivateMarkers. If
                        // the GUI is ready and nothing was pending, the viewer is simply
                        // activated.
                        activateViewerForWaitMarker = (waitMarker == null);
                    }
                    else
                    {
                        // The linked viewer changed project while no load was pending, so this
                        // client's link to it ends and any pending marker is dropped.
                        linkedViewer = null;
                        linkedViewerWaitLoading = false;
                        linkedWaitMarker = null;
                    }
                }
                else if (projectRef != null && linkedProjectRef != null
                    && string.Equals(projectRef.bucketName, linkedProjectRef.bucketName)
                    && string.Equals(projectRef.filePath, linkedProjectRef.filePath))
                {
                    linkedViewer = viewer;
                    linkedViewerWaitLoading = false;
                    linkedWaitMarker = null;
                }
            }

            // The marker is posted, or the viewer activated, only after the lock is released, so
            // the RPC sends happen outside lock(this).
            if (waitMarker != null)
                PostMarker(waitMarker, linkedWaitConvertToWorld);
            else if (activateViewerForWaitMarker)
                ActivateViewer();
        }

        /// <summary>
        /// Acts only when the document name differs from the stored one. A repeat of the same name,
        /// even with a different model name, changes nothing. On a change, the whole viewer link is
        /// reset, including the user-pinned positioning flag.
        /// </summary>
        private void onDocumentActive(string documentActive, string modelActive, bool renamed)
        {
            if (!string.Equals(this.documentActive, documentActive))
            {
                this.documentActive = documentActive;
                this.modelActive = modelActive;
                lock (this)
                {
                    linkedViewer = null;
                    linkedProjectRef = null;
                    linkedViewerWaitLoading = false;
                    linkedWaitMarker = null;
                    onlyUserPositioning = false;
                }
            }
        }

        /// <summary>
        /// Clears the same link state as a document change, but leaves documentActive and
        /// modelActive untouched.
        /// </summary>
        public void rpcActionClearLink(AppCommon from, byte[] data)
        {
            lock (this)
            {
                linkedViewer = null;
                linkedProjectRef = null;
                linkedViewerWaitLoading = false;
                linkedWaitMarker = null;
                onlyUserPositioning = false;
            }
        }
        
        /// <summary>
        /// Stores the positioning from the message directly and pins it with onlyUserPositioning,
        /// so later viewer reports through ProjectPositioning cannot replace it until the link is
        /// cleared.
        /// </summary>
        [Obsolete("Used for old style switchback")]
        public void rpcActionSetPositioning(AppCommon from, byte[] data)
        {
            int positioning = MsgArgInt.Deserialize(data).val;
            linkedProjectPositioning = positioning;
            onlyUserPositioning = true;
            SLog.Write("Set current user positioning to: {0}", positioning);
        }

        /// <summary>
        /// Answers with the stored positioning whether or not a viewer is linked.
        /// </summary>
        public void rpcRequestPositioning(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            MsgArgInt ret = new MsgArgInt { val = linkedProjectPositioning };
            answer(MsgArgInt.SerializeToBytes(ret));
        }

        /// <summary>
        /// Needs a connected service with a shared app and a non-empty documentActive. If a viewer
        /// is already linked to a project, it asks that viewer to activate markers and brings its
        /// window forward. Otherwise it marks the link as waiting and asks the app master for a
        /// viewer. The reply callback waits for that viewer to be ready, links it, and then sends a
        /// cached issue request or else a pending marker.
        /// </summary>
        public void ActivateViewer(bool showCurrentIssue = true)
        {
            ServiceClient serviceClient = ServiceClient.Singleton;
            if (!serviceClient.IsConnected || serviceClient.appMaster.appShare == null)
                return;

            if (string.IsNullOrEmpty(documentActive))
                return;

            lock (this)
            {
                // A load in progress is left alone only while the linked viewer is still
                // connected. Otherwise the waiting flag is stale, so it is cleared and a new link
                // is attempted below.
                if (linkedViewerWaitLoading)
                {
                    if (linkedViewer?.IsConnected ?? false)
                        return;

                    linkedViewerWaitLoading = false;
                }

                // The message carries this client's PeerID and showCurrentIssue, so the viewer
                // knows which CAD is asking and whether to show the current issue.
                if (linkedViewer != null && linkedViewer.IsConnected && linkedProjectRef != null)
                {
                    MsgArg arg = new MsgArg()
                    {
                        asInt = new MsgArgInt { val = PeerID },
                        asBool = new MsgArgBool { val = showCurrentIssue }
                    };
                    byte[] data = MsgArg.SerializeToBytes(arg);
                    linkedViewer.rpc.action("rpcActivateMarkers", data, linkedViewer);

                    AppCommon.Windows_SetForegroundWindow(linkedViewer.hwnd);
                    return;
                }

                // From here on the link is rebuilt from scratch. Marking it as waiting makes
                // concurrent PostMarker and SendToIssueRequest calls store their data instead of
                // starting another request.
                linkedViewer = null;
                linkedViewerWaitLoading = true;

                Process current = Process.GetCurrentProcess();

                // The request sends this process's main window handle. Its flag asks for the
                // current issue only when there is no cached issue request, because that request
                // will be sent to the viewer once it is linked.
                serviceClient.appMaster.rpc.request(serviceClient.appMaster.appShare, "rpcRequestLinkViewer",
                    MsgArg.SerializeToBytes(new MsgArg()
                    {
                        asUInt64 = new MsgArgUInt64 { val = (ulong)current.MainWindowHandle },
                        // if no cached request, we will activate current issue
                        asBool = new MsgArgBool { val = cachedRequest == null }
                    }),
                    delegate (RPC.Result res, byte[] _data)
                {
                    // A missing reply or a negative peer id ends the wait. Any stored marker and
                    // cached request stay in place for the next activation.
                    if (_data == null)
                    {
                        linkedViewerWaitLoading = false;
                        return;
                    }

                    int response = MsgArg.Deserialize(_data).asInt.val;
                    if (response < 0)
                    {
                        linkedViewerWaitLoading = false;
                        return;
                    }

                    if (ServiceClient.Singleton.GetApp(response) is AppViewerMirrorClient viewer)
                    {
                        SMarkerApi markerToPost = null;
                        Switchback.ToIssue_Request requestToIssue = null;
                        
                        // wait for
                        int attempts = 30;
                        // Polls once a second until the viewer has a ready GUI and a project. The
                        // counter is checked after each sleep, so the 30 start lets the loop run
                        // for up to 32 sleeps: the break happens when the check sees -1.
                        while (!viewer.isGuiReady || viewer.projectRef == null)
                        {
                            Thread.Sleep(1000);
                            if (attempts-- < 0)
                                break;
                        }

                        lock (this)
                        {
                            linkedViewer = viewer;
                            linkedProjectRef = viewer.projectRef;
                            ProjectPositioning = viewer.projectPositioning;
                            // If the viewer is still not ready after polling, the link stays in
                            // the waiting state. Pending items are then delivered later by
                            // onViewerChangeProject or OnViewerGuiReadyChaged.
                            linkedViewerWaitLoading = linkedProjectRef == null || !viewer.isGuiReady;
                            
                            if (!linkedViewerWaitLoading)
                            {
                                // A cached issue request takes priority over a waiting marker.
                                // When a request is sent, the marker stays stored and is not
                                // posted here.
                                if (cachedRequest != null)
                                {
                                    requestToIssue = cachedRequest;
                                    cachedRequest = null;
                                }
                                else if (linkedWaitMarker != null)
                                {
                                    markerToPost = linkedWaitMarker;
                                    linkedWaitMarker = null;
                                }
                            }
                        }
                        if(requestToIssue != null)
                        {
                            SendToIssueRequest(requestToIssue);
                        }
                        else if (markerToPost != null)
                        {
                            PostMarker(markerToPost, linkedWaitConvertToWorld);
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Links the viewer whose peer id came back from an export, clash export or project link.
        /// Negative ids and apps that are not viewers are ignored. The positioning field is written
        /// directly, so it replaces even a user-pinned value. The link counts as waiting only while
        /// the viewer has no project.
        /// </summary>
        public void CheckActiveViewer(int peerId)
        {
            if (peerId < 0)
                return;

            if (!(ServiceClient.Singleton.GetApp(peerId) is AppViewerMirrorClient viewer))
                return;

            lock (this)
            {
                linkedViewer = viewer;
                linkedProjectRef = viewer.projectRef;
                linkedProjectPositioning = viewer.projectPositioning;
                linkedViewerWaitLoading = linkedProjectRef == null;

                SLog.Write("Set current positioning (after export) to: {0}",
                    linkedProjectPositioning);

                // Registers this CAD's PeerID with the viewer for switchback. The reply is ignored
                // by the empty callback.
                viewer.rpc.request("RpcRequest_ViewerSwitchback_RegisterCad",
                    Switchback.RegisterCad_Request.SerializeToBytes(new Switchback.RegisterCad_Request
                    {
                        PeerId = PeerID
                    }),
                    delegate (RPC.Result result, byte[] data)
                    {
                    });
            }
        }

        /// <summary>
        /// Sends a marker to the linked viewer, first letting convertToWorld adjust the inner
        /// marker using the current positioning. With no link, the marker is stored. If a link is
        /// already loading, only the first marker is kept. Otherwise a link is started and the
        /// marker waits for it. Nothing happens when there is no service connection, no shared app,
        /// no marker or no active document.
        /// </summary>
        public void PostMarker(SMarkerApi marker, Action<SMarker, int> convertToWorld)
        {
            ServiceClient serviceClient = ServiceClient.Singleton;
            if (!serviceClient.IsConnected || serviceClient.appMaster.appShare == null || marker == null)
                return;

            if (string.IsNullOrEmpty(documentActive))
            {
                return;
            }

            if (linkedViewer != null && linkedViewer.IsConnected && linkedProjectRef != null)
            {
                // The conversion is skipped when no converter was given or the marker carries no
                // inner SMarker, and the marker is then sent as it is.
                if (convertToWorld != null && marker.marker != null)
                    convertToWorld(
                        marker.marker, 
                        linkedProjectPositioning);

                linkedViewer.rpc.action("rpcMarker", SMarkerApi.SerializeToBytes(marker), linkedViewer);

                AppCommon.Windows_SetForegroundWindow(linkedViewer.hwnd);
                return;
            }

            lock (this)
            {
                if (linkedViewerWaitLoading)
                {
                    // While loading, a marker that arrives after another one is already pending is
                    // dropped; the first one stays.
                    if (linkedWaitMarker == null)
                    {
                        linkedWaitMarker = marker;
                        linkedWaitConvertToWorld = convertToWorld;
                    }
                }
                else
                {
                    // ActivateViewer runs on this same thread, which already holds the lock, so it
                    // can take lock(this) again. Because the lock is still held when the marker is
                    // stored, a reply callback on another thread cannot look for linkedWaitMarker
                    // before it is set.
                    ActivateViewer();

                    linkedWaitMarker = marker;
                    linkedWaitConvertToWorld = convertToWorld;
                }
            }
            return;
        }

        /// <summary>
        /// Forwards a transform query for a selection item to the linked viewer and hands the raw
        /// reply bytes to answer. When no viewer is linked, this method does not call answer; it
        /// only starts a link when no load is in progress.
        /// </summary>
        public void SendGetTransformRequest(SearchProto.SelectionStorageItemLIIL liil, Action<byte[]> answer)
        {
            ServiceClient serviceClient = ServiceClient.Singleton;
            if (!serviceClient.IsConnected || serviceClient.appMaster.appShare == null)
                return;

            if (string.IsNullOrEmpty(documentActive))
                return;

            if (linkedViewer != null && linkedViewer.IsConnected && linkedProjectRef != null)
            {
                linkedViewer.rpc.request(linkedViewer, "RpcGetTransform", SearchProto.SelectionStorageItemLIIL.SerializeToBytes(liil), 
                    (RPC.Result result, byte[] data)=>  {
                        answer.Invoke(data);
                    });
                return;
            }

            lock (this)
            {
                if (linkedViewerWaitLoading)
                {
                    if (linkedWaitMarker == null)
                    {
                        return;
                    }
                }
                else
                {
                    ActivateViewer();
                }
            }
        }

        /// <summary>
        /// Sends an issue request to the linked viewer and brings the viewer window forward. When
        /// no viewer is linked, the request is kept in cachedRequest, and ActivateViewer's reply
        /// callback sends it before any waiting marker.
        /// </summary>
        public void SendToIssueRequest(Switchback.ToIssue_Request request)
        {
            ServiceClient serviceClient = ServiceClient.Singleton;
            if (!serviceClient.IsConnected || serviceClient.appMaster.appShare == null || request == null)
                return;

            if (string.IsNullOrEmpty(documentActive))
            {
                return;
            }

            if (linkedViewer != null && linkedViewer.IsConnected && linkedProjectRef != null)
            {
                linkedViewer.rpc.action("RpcRequest_ViewerSwitchback_ToIssue", Switchback.ToIssue_Request.SerializeToBytes(request), linkedViewer);

                AppCommon.Windows_SetForegroundWindow(linkedViewer.hwnd);
                return;
            }

            // Only the latest request is kept; an earlier cached one is replaced.
            lock (this)
            {
                cachedRequest = request; // issue must be executed after linkedViewer loading
                if (!linkedViewerWaitLoading)
                {
                    // With a cached request present, the link request tells the viewer not to
                    // activate the current issue, and showCurrentIssue is false for the same
                    // reason.
                    ActivateViewer(false);
                }
            }
            return;
        }


        /// <summary>
        /// Job for a generator command that takes three paths, in this order: source document,
        /// thumbnail target and meta target.
        /// </summary>
        private sealed class CreatePreviewTask : BasePreviewGeneratorTask
        {
            protected override string RpcCommandName => "rpcMakePreview";

            public CreatePreviewTask(string dwfxPath, string thumbPath, string metaPath)
            {
                SerializedParams = MsgArg.SerializeToBytes(new MsgArg
                {
                    asStrings = new MsgStrings
                    {
                        list = new List<string>
                        {
                            dwfxPath,
                            thumbPath,
                            metaPath
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Same as CreatePreviewTask but with four paths, in this order: source DWF, PDF target,
        /// thumbnail target and meta target, sent under a different command.
        /// </summary>
        private sealed class ConvertDwfToPdfAndCreatePreviewTask : BasePreviewGeneratorTask
        {
            protected override string RpcCommandName => "rpcConvertToPdfAndMakePreview";

            public ConvertDwfToPdfAndCreatePreviewTask(string dwfPath, string pdfPath, string thumbPath, string metaPath)
            {
                SerializedParams = MsgArg.SerializeToBytes(new MsgArg
                {
                    asStrings = new MsgStrings
                    {
                        list = new List<string>
                        {
                            dwfPath,
                            pdfPath,
                            thumbPath,
                            metaPath
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Each subclass fills SerializedParams in its constructor and names its command. Do sends
        /// that command as a one-way action to the generator, so no reply is awaited.
        /// </summary>
        private abstract class BasePreviewGeneratorTask
        {
            protected byte[] SerializedParams;
            protected abstract string RpcCommandName { get; }

            public void Do(AppMirrorClient previewGenApp)
            {
                previewGenApp.rpc.action(RpcCommandName, SerializedParams, previewGenApp);
            }
        }

        private string projectPath;
        /// <summary>
        /// Write-only; used only to shorten source paths in the preview log lines.
        /// </summary>
        public string ProjectPath { set => projectPath = value; }

        /// <summary>
        /// Both targets sit in the source file's directory, with names built by SheetContent from
        /// the source file name. For example, a source at D:\p\sheets\A1.dwfx gives targets in
        /// D:\p\sheets.
        /// </summary>
        private void GetThumbAndMetaDestPaths(string srcDocPath, out string thumbPath, out string metaPath)
        {
            string srcDocName = Path.GetFileName(srcDocPath);
            string sheetDir = Path.GetDirectoryName(srcDocPath);
            thumbPath = Path.Combine(sheetDir, SheetContent.GetThumbnailFileName(srcDocName));
            metaPath = Path.Combine(sheetDir, SheetContent.GetMetaFileName(srcDocName));
        }

        /// <summary>
        /// Queues a preview job for a document whose thumbnail and meta files go next to it, then
        /// logs the request.
        /// </summary>
        public void CmdRequestPreview(string srcDocPath)
        {
            GetThumbAndMetaDestPaths(srcDocPath, out string thumbPath, out string metaPath);
            CmdRequestPreview(new CreatePreviewTask(srcDocPath, thumbPath, metaPath));
            SLog.Write($"CmdRequestPreview: {Utils.SafeMakeRelativePath(projectPath, srcDocPath)}");
        }

        /// <summary>
        /// Queues a job that converts a DWF to the given PDF path and also writes the thumbnail and
        /// meta files next to the DWF.
        /// </summary>
        public void CmdRequestConvertDwfToPdf(string srcDwfPath, string pdfPath)
        {
            GetThumbAndMetaDestPaths(srcDwfPath, out string thumbPath, out string metaPath);
            CmdRequestPreview(new ConvertDwfToPdfAndCreatePreviewTask(srcDwfPath, pdfPath, thumbPath, metaPath));
            SLog.Write($"CmdRequestConvertDwfToPdf: {Utils.SafeMakeRelativePath(projectPath, srcDwfPath)}");
        }

        /// <summary>
        /// The job is always queued first. It is sent at once if a generator is connected.
        /// Otherwise a generator is requested, but only once, because previewGenIsLoading stops
        /// later calls from sending duplicate requests while the first is still pending.
        /// </summary>
        private void CmdRequestPreview(BasePreviewGeneratorTask task)
        {
            var serviceClient = ServiceClient.Singleton;
            if (!serviceClient.IsConnected || serviceClient.appMaster.appShare == null)
                return;

            lock (previewLock)
            {
                previewQueue.Enqueue(task);
                if (linkedPreviewGen != null && linkedPreviewGen.IsConnected)
                    ContinueRequestPreview();
                else if (!previewGenIsLoading)
                {
                    previewGenIsLoading = true;
                    ActivatePreviewGenerator();
                }
            }
        }

        /// <summary>
        /// Must be called under previewLock. A wait callback saved while the generator was loading
        /// is registered again, so it fires after the flushed jobs. callbackAfterWait is cleared
        /// once it is registered, so a later flush does not register it again.
        /// </summary>
        private void ContinueRequestPreview()
        {
            // Jobs leave in the order they were queued, and each Do is a one-way action, so the
            // loop does not wait for the generator to finish them.
            while (previewQueue.Count > 0)
                previewQueue.Dequeue().Do(linkedPreviewGen);

            if(callbackAfterWait != null)
            {
                Action callback = callbackAfterWait;
                callbackAfterWait = null;
                CmdWaitPreview(callback);
            }
        }

        /// <summary>
        /// Does nothing when no generator is connected; queued jobs are not touched.
        /// </summary>
        public void CmdClosePreview()
        {
            var serviceClient = ServiceClient.Singleton;
            if (!serviceClient.IsConnected || serviceClient.appMaster.appShare == null)
                return;

            lock (previewLock)
            {
                if (linkedPreviewGen != null && linkedPreviewGen.IsConnected)
                    linkedPreviewGen.rpc.action("rpcClosePreview", null, linkedPreviewGen);
            }
        }

        /// <summary>
        /// The queue is emptied even when no generator is connected, so jobs waiting for a
        /// generator to load are dropped as well.
        /// </summary>
        public void CmdCancelPreview()
        {
            var serviceClient = ServiceClient.Singleton;
            if (!serviceClient.IsConnected || serviceClient.appMaster.appShare == null)
                return;

            lock (previewLock)
            {
                previewQueue.Clear();
                if (linkedPreviewGen != null && linkedPreviewGen.IsConnected)
                    linkedPreviewGen.rpc.action("rpcCancelPreview", null, linkedPreviewGen);
            }
        }

        /// <summary>
        /// Calls answer once the generator reports that its work is done. The callback is stored if
        /// the generator is still loading, and called at once when the service or the generator is
        /// unavailable. Called from ContinueRequestPreview while previewLock is held, which is fine
        /// because lock is re-entrant on the same thread.
        /// </summary>
        public void CmdWaitPreview(Action answer)
        {
            var serviceClient = ServiceClient.Singleton;
            if (!serviceClient.IsConnected || serviceClient.appMaster.appShare == null)
            {
                answer(); // errors
                return;
            }

            lock (previewLock)
            {
                if (linkedPreviewGen != null && linkedPreviewGen.IsConnected)
                {
                    // The reply result and data are not checked; answer runs once any reply
                    // arrives.
                    linkedPreviewGen.rpc.request("rpcWaitPreview",(byte[])null, delegate (RPC.Result res, byte[] data)
                    {
                        answer();
                    });
                    // This call now owns the wait, so a stored callback from the loading phase is
                    // dropped and is not registered again by a later flush.
                    callbackAfterWait = null;
                }
                else if (previewGenIsLoading)
                {
                    // Only the last caller's callback is kept while loading; an earlier stored one
                    // is replaced without being called.
                    callbackAfterWait = answer;
                }
                else
                {
                    SLog.Write("CmdWaitPreview : linkedPreviewGen detached");
                    answer(); // errors
                    return;
                }
            }
        }

        /// <summary>
        /// The generator app that jobs are sent to; it is set by ActivatePreviewGenerator and
        /// cleared in OnDisconnected, both under previewLock.
        /// </summary>
        private AppMirrorClient linkedPreviewGen = null;
        /// <summary>
        /// True between the generator request and its reply; it keeps CmdRequestPreview from asking
        /// twice.
        /// </summary>
        private bool previewGenIsLoading = false;
        private Action callbackAfterWait = null;

        /// <summary>
        /// If the service returns no data or a negative id, previewGenIsLoading is cleared and a
        /// stored wait callback is answered; the queued jobs wait for the next request.
        /// </summary>
        private void ActivatePreviewGenerator()
        {
            ServiceClient serviceClient = ServiceClient.Singleton;

            // The reply is a plain MsgArgInt peer id, unlike the viewer link reply, which wraps
            // the id in MsgArg.asInt.
            serviceClient.appMaster.rpc.request(serviceClient.appMaster.appShare, "rpcRequestPreviewGenerator", null,
                delegate (RPC.Result res, byte[] _data)
                {
                    if (_data != null)
                    {
                        int response = MsgArgInt.Deserialize(_data).val;

                        if (response >= 0)
                        {
                            // On success, the queue and any stored wait callback are handled under
                            // previewLock, so jobs added meanwhile go out in order.
                            AppMirrorClient mc = serviceClient.GetApp(response);
                            if (mc != null)
                            {
                                lock (previewLock)
                                {
                                    linkedPreviewGen = mc;
                                    previewGenIsLoading = false;
                                    ContinueRequestPreview();
                                }
                            }
                            return;
                        }
                    }
                    Action waiter;
                    lock (previewLock)
                    {
                        previewGenIsLoading = false;
                        waiter = callbackAfterWait;
                        callbackAfterWait = null;
                    }
                    waiter?.Invoke();
                });
        }

        /// <summary>
        /// The viewer link is dropped when the linked viewer disconnects. The pending load and
        /// marker are dropped when this client itself disconnects. A disconnected generator is
        /// unlinked so the next preview request asks for a new one.
        /// </summary>
        public override void OnDisconnected(AppClient app)
        {
            base.OnDisconnected(app);

            if (app == linkedViewer)
            {
                linkedViewer = null;
                linkedProjectRef = null;
            }

            if (app == this)
            {
                linkedViewerWaitLoading = false;
                linkedWaitMarker = null;
            }

            lock (previewLock)
            {
                if (app == linkedPreviewGen)
                    linkedPreviewGen = null;
            }
        }

        /// <summary>
        /// When this client itself connects, the stored active document is broadcast again through
        /// PostAsBroadcast. Because the name is unchanged, onDocumentActive keeps the current link
        /// and only the broadcast goes out.
        /// </summary>
        public override void OnConnected(AppClient app)
        {
            base.OnConnected(app);

            if (this == app)
            {
                // this state is needed for the client to receive it,
                // since it had not yet connected
                if (!string.IsNullOrEmpty(documentActive))
                    PostAsBroadcast(new SMarkerApi
                    {
                        code = SMarkerApi.Code.SUBSCRIBE_MSG_ACTUAL_ACTIVE_DOCUMENT,
                        file_name = documentActive,
                        model_name = modelActive,
                        result = 0,
                    });
            }
        }

        /// <summary>
        /// Updates local state for the three active-document codes before broadcasting. An update
        /// applies only if its previous name matches the stored document, and a delete only if its
        /// name matches; a delete clears the document and resets the link. For example, an update
        /// from "a" to "b" is ignored locally when "c" is active. Every message is broadcast,
        /// including codes not handled above.
        /// </summary>
        public void PostAsBroadcast(SMarkerApi In)
        {
            switch (In.code)
            {
                case SMarkerApi.Code.SUBSCRIBE_MSG_ACTUAL_ACTIVE_DOCUMENT:
                    onDocumentActive(In.file_name, In.model_name, false);
                    break;
                case SMarkerApi.Code.SUBSCRIBE_MSG_ACTUAL_ACTIVE_DOCUMENT_UPDATE:
                    if (string.Equals(documentActive, In.file_name_prev))
                    {
                        onDocumentActive(In.file_name, In.model_name, true);
                    }
                    break;
                case SMarkerApi.Code.SUBSCRIBE_MSG_ACTUAL_ACTIVE_DOCUMENT_DELETE:
                    if (string.Equals(documentActive, In.file_name))
                    {
                        onDocumentActive(null, null, false);
                    }
                    break;
            }
            PostBroadcast(SMarkerApi.SerializeToBytes(In), 0);
        }

        /// <summary>
        /// Set by tryCmdExec and cleared by each command on every path, usually in its RPC reply
        /// callback. While it is set, further commands are silently refused.
        /// </summary>
        public bool isCmdBusy = false;
        /// <summary>
        /// Set by setRpcActive while an incoming export, sheet, marker or non-cancellable
        /// switchback request runs. tryCmdExec also refuses commands while it is set.
        /// </summary>
        protected bool isRpcActive = false;

        /// <summary>
        /// With no exporter given, CadExporter stays null and AppInstance falls back to
        /// Evvirel.MarkersApp.Instance.
        /// </summary>
        public AppCadMasterClient(AppConfig config, ICadExporter cadExporter = null) : base(config)
        {
            CadExporter = cadExporter;
        }

        /// <summary>
        /// Runs cmd only when no command or incoming request is active. Refused calls return
        /// without calling cmd. The connected flag is true when the service is already connected;
        /// otherwise it comes from ServiceClient.Begin, which receives runCmd as its callback. cmd
        /// must clear isCmdBusy itself on every path, because runCmd clears it only when cmd
        /// throws.
        /// </summary>
        public void tryCmdExec(Action<bool> cmd)
        {
            if (isCmdBusy || isRpcActive)
                return;

            isCmdBusy = true;

            if (ServiceClient.Singleton.IsConnected)
            {
                runCmd(true);
            }
            else
            {
                ServiceClient.Singleton.Begin(60, true, runCmd);
            }

            // Catching here keeps a throwing command from leaving isCmdBusy set, which would block
            // all later commands.
            void runCmd(bool connected)
            {
                try
                {
                    cmd(connected);
                }
                catch (Exception e)
                {
                    isCmdBusy = false;
                    SLog.Write(e.ToString());
                }
            }
        }

        /// <summary>
        /// Asks the shared app for the switchback link of this process's main window. The reply is
        /// a MsgArg whose asBinary holds a serialized SwitchbackLink. When the reply is missing or
        /// fails to parse, answer is not called. isCmdBusy is cleared as soon as any reply arrives.
        /// </summary>
        public void RequestGetSwitchbackLink(Action<SwitchbackLink> answer = null)
        {
            tryCmdExec(delegate (bool connected)
            {
                SLog.Write("RequestGetSwitchbackLink {0}", connected);
                if (!connected)
                {
                    isCmdBusy = false;
                    return;
                }

                Process current = Process.GetCurrentProcess();
                rpc.request(appShare, "rpcRequestGetSwitchbackLink",
                    MsgArg.SerializeToBytes(new MsgArg
                    {
                        asUInt64 = new MsgArgUInt64
                        {
                            val = (ulong)current.MainWindowHandle
                        }
                    }),
                    delegate (RPC.Result result, byte[] bytes)
                    {
                        isCmdBusy = false;

                        if (bytes == null)
                        {
                            Log.Warning("SwitchbackLink is empty, abort");
                            return;
                        }
                        try
                        {
                            SwitchbackLink sl = SwitchbackLink.Deserialize(MsgArg.Deserialize(bytes).asBinary);
                            answer?.Invoke(sl);
                        }
                        catch (Exception e)
                        {
                            SLog.Write(e.ToString());
                            return;
                        }
                    });
            });
        }

        /// <summary>
        /// Requests an export with the flag false, the flag CmdNight sets to true. A reply carries
        /// a viewer peer id that CheckActiveViewer links. ended runs after every reply, with or
        /// without data, but not when the service is not connected.
        /// </summary>
        public void CmdExport(Action ended = null)
        {
            tryCmdExec(delegate (bool connected)
            {
                SLog.Write("CmdExport {0}", connected);
                if (connected)
                {
                    Process current = Process.GetCurrentProcess();
                    rpc.request(appShare, "rpcRequestExport",
                        MsgArg.SerializeToBytes(new MsgArg
                        {
                            asUInt64 = new MsgArgUInt64 { val = (ulong)current.MainWindowHandle },
                            asBool = new MsgArgBool { val = false }
                        }),
                        delegate (RPC.Result res, byte[] _data)
                    {
                        isCmdBusy = false;

                        if (_data != null)
                        {
                            CheckActiveViewer(MsgArg.Deserialize(_data).asInt.val);
                        }

                        SLog.Write("CmdExport end");
                        ended?.Invoke();
                    });
                }
                else
                {
                    isCmdBusy = false;
                }
            });
        }

        /// <summary>
        /// Unlike CmdExport, the reply is parsed as a bare MsgArgInt, and -1 stands for a missing
        /// reply. After the viewer is linked, the same raw reply bytes are forwarded to it so it
        /// can update its switchback link.
        /// </summary>
        public void CmdProjectLink()
        {
            tryCmdExec(delegate (bool connected)
            {
                SLog.Write($"CmdProjectLink {connected}");
                if (!connected)
                {
                    isCmdBusy = false;
                    return;
                }

                Process current = Process.GetCurrentProcess();
                rpc.request(appShare, "rpcRequestProjectLink",
                    MsgArg.SerializeToBytes(new MsgArg
                    {
                        asUInt64 = new MsgArgUInt64 { val = (ulong)current.MainWindowHandle }
                    }),
                    delegate (RPC.Result res, byte[] _data)
                {
                    isCmdBusy = false;

                    int peerId = -1;

                    if (_data != null)
                    {
                        peerId = MsgArgInt.Deserialize(_data)?.val ?? -1;
                    }

                    SLog.Write($"CmdProjectLink end, vieverPeerId = {peerId}");

                    CheckActiveViewer(peerId);

                    if (linkedViewer?.IsConnected ?? false)
                    {
                        linkedViewer.rpc.action("rpcActionUpdateSwitchbackLink", _data);
                    }
                });
            });
        }

        /// <summary>
        /// Asks the given app whether to retry and blocks the calling thread until the reply
        /// arrives, logging every 5 seconds while it waits. The result is true only for a completed
        /// reply whose flag is false. A null sender, a reply that did not complete, or a reply with
        /// no data all give false.
        /// </summary>
        public bool CmdRequestRetryCancel(AppCommon _from, string text)
        {
            if (_from == null)
            {
                SLog.Write("CmdRequestRetryCancel : '_app_from' is null");
                return false;
            }

            bool cancel = true;
            ManualResetEvent evnt = new ManualResetEvent(false);

            _from.rpc.request(_from, "rpcRequestRetryCancel",
                MsgArg.SerializeToBytes(new MsgArg
                {
                    asString = text
                }),
                delegate (RPC.Result res, byte[] _data)
                {
                    SLog.Write("CmdRequestRetryCancel end");
                    if (res == RPC.Result.Complete)
                    {
                        if (_data != null)
                        {
                            MsgArg arg = MsgArg.Deserialize(_data);
                            cancel = arg.asBool.val;
                        }
                    }

                    evnt.Set();
                }
            );

            while (!evnt.WaitOne(5 * 1000))
            {
                SLog.Write("wait for CmdRequestRetryCancel end");
            }

            return !cancel;
        }

        /// <summary>
        /// Clears the busy flag at once, because ActivateViewer only sends requests; tryCmdExec is
        /// used here only to make sure there is a connection.
        /// </summary>
        public void CmdActivate()
        {
            tryCmdExec(delegate (bool connected)
            {
                SLog.Write("CmdActivate {0}", connected);
                isCmdBusy = false;
                if (connected)
                {
                    ActivateViewer(true);
                }
            });
        }

        /// <summary>
        /// Clears the busy flag at once and posts the marker. If no viewer is linked yet,
        /// PostMarker stores it until a link comes up.
        /// </summary>
        [Obsolete("Used for old-style switchback")]
        public void CmdNewIssue(SMarkerApi sMarkerApi, Action<SMarker, int> convertToWorld = null)
        {
            tryCmdExec(delegate (bool connected)
            {
                SLog.Write("CmdNewIssue {0}", connected);
                isCmdBusy = false;
                if (connected)
                {
                    PostMarker(sMarkerApi, convertToWorld);
                }
            });
        }

        /// <summary>
        /// Sends the issue request through SendToIssueRequest, which caches it when no viewer is
        /// linked.
        /// </summary>
        public void CommandNewIssueExecuted(Switchback.ToIssue_Request request)
        {
            tryCmdExec(delegate (bool connected)
            {
                SLog.Write("CommandNewIssueExecuted {0}", connected);
                isCmdBusy = false;
                if (connected)
                {
                    SendToIssueRequest(request);
                }
            });
        }

        /// <summary>
        /// Requests a clash export for this window. A reply carrying a viewer peer id links that
        /// viewer just as CmdExport does.
        /// </summary>
        public void CmdClashes()
        {
            tryCmdExec(delegate (bool connected)
            {
                SLog.Write("CmdClashes {0}", connected);

                if (connected)
                {
                    Process current = Process.GetCurrentProcess();
                    MsgArg arg = new MsgArg
                    {
                        asUInt64 = new MsgArgUInt64 { val = (ulong)current.MainWindowHandle }
                    };
                    rpc.request(appShare, "rpcRequestExportClashes",
                        MsgArg.SerializeToBytes(arg),
                        delegate (RPC.Result res, byte[] _data)
                        {
                            isCmdBusy = false;

                            if (_data != null)
                            {
                                CheckActiveViewer(MsgArg.Deserialize(_data).asInt.val);
                            }

                            SLog.Write("CmdClashes end");
                        });
                }
                else
                {
                    isCmdBusy = false;
                }
            });
        }

        /// <summary>
        /// A test-and-set under lock(this). Only one caller gets true until clearRpcActive runs, so
        /// at most one guarded request is active at a time.
        /// </summary>
        protected bool setRpcActive()
        {
            lock (this)
            {
                if (isRpcActive)
                    return false;

                isRpcActive = true;
            }
            return true;
        }

        protected void clearRpcActive()
        {
            lock (this)
            {
                isRpcActive = false;
            }
        }

        /// <summary>
        /// All exporter calls go through this property, so an injected CadExporter always takes
        /// precedence over the fallback instance.
        /// </summary>
        private ICadExporter AppInstance => CadExporter ?? Evvirel.MarkersApp.Instance;

        /// <summary>
        /// Refuses with a BUSY result while another guarded request runs. Otherwise it queues
        /// OnExport on the exporter's dispatcher. The busy flag is cleared only when doAnswer runs,
        /// so an exporter that never answers keeps later requests refused. An exception is turned
        /// into an INTERNAL_ERROR answer through doAnswer.
        /// </summary>
        public void rpcExport(AppCommon from, byte[] data, Action<byte[]> answer, ProgressAsyncInterface progress)
        {
            if (!setRpcActive())
            {
                answer(ExportArgs.SerializeToBytes(new ExportArgs { res = ExportArgs.ERRORS.BUSY, error_message = "Busy" }));
                return;
            }
            // Clearing the flag before forwarding lets a request sent in reaction to this answer
            // be accepted rather than refused as busy.
            Action<byte[]> doAnswer = (byte[] b) =>
            {
                clearRpcActive();
                answer(b);
            };

            AppInstance.dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
               {
                   try
                   {
                       AppInstance?.OnExport(from, data, doAnswer, progress);
                   }
                   catch (Exception e)
                   {
                       Log.WriteError($"{nameof(ICadExporter.OnExport)}", e);
                       doAnswer(ExportArgs.SerializeToBytes(new ExportArgs
                       {
                           res = ExportArgs.ERRORS.INTERNAL_ERROR,
                           error_message = e.Message,
                       }));
                   }
               }));
        }

        /// <summary>
        /// Uses the same busy check, dispatcher call and error answer as rpcExport.
        /// </summary>
        public void rpcPartExport(AppCommon from, byte[] data, Action<byte[]> answer, ProgressAsyncInterface progress)
        {
            if (!setRpcActive())
            {
                answer(ExportArgs.SerializeToBytes(new ExportArgs { res = ExportArgs.ERRORS.BUSY, error_message = "Busy" }));
                return;
            }
            Action<byte[]> doAnswer = (byte[] b) =>
            {
                clearRpcActive();
                answer(b);
            };

            AppInstance.dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
               {
                   try
                   {
                       AppInstance?.OnExport(from, data, doAnswer, progress);
                   }
                   catch (Exception e)
                   {
                       Log.WriteError($"{nameof(ICadExporter.OnExport)}", e);
                       doAnswer(ExportArgs.SerializeToBytes(new ExportArgs
                       {
                           res = ExportArgs.ERRORS.INTERNAL_ERROR,
                           error_message = e.Message,
                       }));
                   }
               }));
        }

        /// <summary>
        /// Reads an optional list of strings from the message and passes it to CmdNight on the
        /// service's app master. That call is queued on the exporter's dispatcher.
        /// </summary>
        public void rpcActionNightOptions(AppCommon from, byte[] data)
        {
            AppInstance.dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
              if (AppInstance == null)
                  return;

              List<string> projectRef = null;
              if (data != null)
              {
                  MsgArg arg = MsgArg.Deserialize(data);
                  if (arg.asStrings?.list != null)
                  {
                      projectRef = arg.asStrings.list;
                  }
              }

              (ServiceClient.Singleton.appMaster as AppCadMasterClient).CmdNight(projectRef);                
            }));
        }

        /// <summary>
        /// Sends the same rpcRequestExport as CmdExport, but with the flag true and the optional
        /// list attached. The reply data is ignored; only the busy flag is cleared.
        /// </summary>
        public void CmdNight(List<string> projectRef = null)
        {
            tryCmdExec(delegate (bool connected)
            {
                SLog.Write("CmdNight {0}", connected);
                if (connected)
                {
                    Process current = Process.GetCurrentProcess();
                    MsgArg arg = new MsgArg
                    {
                        asUInt64 = new MsgArgUInt64 { val = (ulong)current.MainWindowHandle },
                        asBool = new MsgArgBool { val = true },
                        asStrings = projectRef == null ? null : new MsgStrings {list = projectRef }
                    };
                    rpc.request(appShare, "rpcRequestExport", MsgArg.SerializeToBytes(arg),
                        delegate (RPC.Result res, byte[] _data) {
                            isCmdBusy = false;
                            SLog.Write("CmdNight end");
                        });
                }
                else
                {
                    isCmdBusy = false;
                }
            });
        }

        /// <summary>
        /// Answers null when the exporter has no positioning support. A null payload is passed on
        /// as a null request.
        /// </summary>
        public void RpcRequest_Positionings_RpcGetCustomPositionings(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            if (!(AppInstance is vim.IPositioningsSupporter rctx))
            {
                answer(null);
                return;
            }

            CustomPositioningsRequest req = data != null ? CustomPositioningsRequest.Deserialize(data) : null;
            byte[] b = Positionings.SerializeToBytes(rctx.RpcGetCustomPositionings(req));
            answer(b);
        }

        /// <summary>
        /// Posts a message with id 0 and no parameters to this process's main window, when there is
        /// one. Any exception is logged and not rethrown.
        /// </summary>
        private void PokeRevit()
        {
            try
            {
                Process currentProcess = Process.GetCurrentProcess();
                if (!currentProcess.HasExited)
                {
                    IntPtr hWnd = currentProcess.MainWindowHandle;
                    if (hWnd != IntPtr.Zero)
                        Utils.PostMessage(hWnd, 0, IntPtr.Zero, IntPtr.Zero);
                }
            }
            catch (Exception e)
            {
                Log.Write($"{nameof(PokeRevit)}: {e}");
            }
        }

        /// <summary>
        /// For one configured app type, PokeRevit runs first. The working set is reported in whole
        /// megabytes; for example, 3,221,225,472 bytes gives 3072.
        /// </summary>
        public void rpcRequestProcessMemory(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            if (config.type == AppType.Revit)
                PokeRevit();

            // bytes -> 1mb
            int megabytes = (int)(Process.GetCurrentProcess().WorkingSet64 / (1024 * 1024));
            answer(MsgArgInt.SerializeToBytes(new MsgArgInt
            {
                val = megabytes,
            }));
        }

        /// <summary>
        /// Answers null while another guarded request runs. Otherwise OnSheets runs on the
        /// dispatcher and answers through doAnswer, which clears the busy flag.
        /// </summary>
        public void rpcRequestSheets(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            if (!setRpcActive())
            {
                answer(null);
                return;
            }
            Action<byte[]> doAnswer = (byte[] b) =>
            {
                clearRpcActive();
                answer(b);
            };

            AppInstance.dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                if (AppInstance == null)
                    return;

                AppInstance.OnSheets(from, data, doAnswer);
            }));
        }

        /// <summary>
        /// The marker is parsed before dispatch, so bad data throws here, after the busy flag was
        /// taken. disassemble's result is sent back serialized, or as null when it gives none.
        /// </summary>
        public void rpcRequestMarker(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            if (!setRpcActive())
            {
                answer(null);
                return;
            }
            Action<byte[]> doAnswer = (byte[] b) =>
            {
                clearRpcActive();
                answer(b);
            };
            SMarkerApi sMarkerApi = SMarkerApi.Deserialize(data);

            AppInstance.dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                if (AppInstance == null)
                    return;

                AppInstance.disassemble(sMarkerApi, delegate (SMarkerApi result)
                {
                    if (result != null)
                        doAnswer(SMarkerApi.SerializeToBytes(result));
                    else
                        doAnswer(null);
                });
            }));
        }

        /// <summary>
        /// Runs synchronously on the calling thread, with no dispatcher and no busy flag. It
        /// answers null when the exporter cannot provide transforms.
        /// </summary>
        public void RpcRequest_TransformProvider_GetTransformForPositioning(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            if (AppInstance is Switchback.ITransformProviderSupporter rctx)
            {
                Switchback.GetTransform_Request request = Switchback.GetTransform_Request.Deserialize(data);
                Switchback.GetTransform_Response response = rctx.GetTransformForPositioning(request);
                answer(Switchback.GetTransform_Response.SerializeToBytes(response));
                return;
            }
            answer(null);
        }

        /// <summary>
        /// Runs a switchback on the dispatcher and answers with its response, or with null when it
        /// throws. The busy flag is cleared only where it was set.
        /// </summary>
        private void AnswerSwitchback(Func<Switchback.PlainResponse> run, bool setBusy, Action<byte[]> answer)
        {
            byte[] bytes = null;
            try
            {
                bytes = Switchback.PlainResponse.SerializeToBytes(run());
            }
            catch (Exception e)
            {
                SLog.Write(e.ToString());
            }
            // The flag is cleared before answering so the requester's next request is not refused
            // as busy.
            if (setBusy)
                clearRpcActive();
            answer(bytes);
        }

        /// <summary>
        /// A cancellable exporter first cancels any switchback in progress and is not held to the
        /// busy flag. Exporters that cannot cancel share the busy flag with exports, so one of them
        /// at a time. The response is sent after the dispatcher runs From3d, and the busy flag is
        /// cleared only where it was set.
        /// </summary>
        public void RpcRequest_Switchback_From3d(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            var sb = AppInstance as Switchback.ISwitchbackSupporter;
            if (AppInstance is ISwitchbackCancellable swCancel)
                swCancel.Cancel();
            if (sb == null || (swCancel == null && !setRpcActive()))
            {
                answer(null);
                return;
            }

            Switchback.From3d_Request request = Switchback.From3d_Request.Deserialize(data);
            AppInstance?.dispatcher?.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                AnswerSwitchback(() => sb.From3d(request), swCancel == null, answer)));
        }

        /// <summary>
        /// Same cancel and busy handling as RpcRequest_Switchback_From3d. The payload is also read
        /// as a From3d_Request and handed to FromIssue.
        /// </summary>
        public void RpcRequest_Switchback_FromIssue(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            var sb = AppInstance as Switchback.ISwitchbackSupporter;
            if (AppInstance is ISwitchbackCancellable swCancel)
                swCancel.Cancel();
            if (sb == null || (swCancel == null && !setRpcActive()))
            {
                answer(null);
                return;
            }

            Switchback.From3d_Request request = Switchback.From3d_Request.Deserialize(data);
            AppInstance.dispatcher?.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                AnswerSwitchback(() => sb.FromIssue(request), swCancel == null, answer)));
        }

        /// <summary>
        /// Same cancel and busy handling as RpcRequest_Switchback_From3d, with a clash request
        /// handed to FromClash.
        /// </summary>
        public void RpcRequest_Switchback_FromClash(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            var sb = AppInstance as Switchback.ISwitchbackSupporter;
            if (AppInstance is ISwitchbackCancellable swCancel)
                swCancel.Cancel();
            if (sb == null || (swCancel == null && !setRpcActive()))
            {
                answer(null);
                return;
            }

            Switchback.FromClash_Request request = Switchback.FromClash_Request.Deserialize(data);
            AppInstance.dispatcher?.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                AnswerSwitchback(() => sb.FromClash(request), swCancel == null, answer)));
        }

        /// <summary>
        /// Same cancel and busy handling as RpcRequest_Switchback_From3d, with a 2D request handed
        /// to From2d.
        /// </summary>
        public void RpcRequest_Switchback_From2d(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            var sb = AppInstance as Switchback.ISwitchbackSupporter;
            if (AppInstance is ISwitchbackCancellable swCancel)
                swCancel.Cancel();
            if (sb == null || (swCancel == null && !setRpcActive()))
            {
                answer(null);
                return;
            }

            Switchback.From2d_Request request = Switchback.From2d_Request.Deserialize(data);
            AppInstance.dispatcher?.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                AnswerSwitchback(() => sb.From2d(request), swCancel == null, answer)));
        }

        /// <summary>
        /// Returns the name of the first subkey whose location value equals app_path, ignoring
        /// case. A value stored with forward slashes also matches after they are turned into
        /// backslashes; for example, C:/x/cad.exe matches C:\x\cad.exe. A null key, or no match,
        /// gives an empty string.
        /// </summary>
        private static string getClientRegistryName(RegistryKey rKey, string app_path)
        {
            if (rKey != null)
            {
                string[] cads = rKey.GetSubKeyNames();
                foreach (var s in cads)
                {
                    RegistryKey cad = rKey.OpenSubKey(s);
                    if (cad != null)
                    {
                        var b = cad.GetValue(regValueLocation) as string;
                        if (!string.IsNullOrEmpty(b))
                        {
                            if (string.Equals(b, app_path, StringComparison.InvariantCultureIgnoreCase))
                                return s;
                            if (string.Equals(b.Replace('/', '\\'), app_path, StringComparison.InvariantCultureIgnoreCase))
                                return s;
                        }
                    }
                }
            }

            return string.Empty;
        }

        public static string GetClientRegistryName()
        {
            return GetCheckClientRegistryName(null);
        }

        /// <summary>
        /// Yields four places to search, in order: two key paths under the current user hive, then
        /// the same two under the local machine hive. The first match found wins.
        /// </summary>
        private static IEnumerable<(RegistryKey, string)> GetSearchSequence()
        {
            // Search in HKEY_CURRENT_USER
            yield return (Registry.CurrentUser, @"Software\Daltalia\Beldelin\CADs\");
            yield return (Registry.CurrentUser, @"Software\Daltalia LLC\Beldelin\CADs");

            // Search in HKEY_LOCAL_MACHINE
            yield return (Registry.LocalMachine, @"Software\Daltalia\Beldelin\CADs\");
            yield return (Registry.LocalMachine, @"Software\Daltalia LLC\Beldelin\CADs");
        }

        /// <summary>
        /// Looks up this executable's registry name. When it is not found and a subkey is given,
        /// that subkey is written under the current user hive and returned. When it is not found
        /// and no subkey is given, an empty string is returned, as it is after any exception. A
        /// missing key is opened as null, which getClientRegistryName turns into an empty result.
        /// </summary>
        public static string GetCheckClientRegistryName(string subkey)
        {
            string app_path = System.Windows.Forms.Application.ExecutablePath;
            try
            {
                string cad_id = null;
                foreach ((RegistryKey rKey, string rKeyPath) in GetSearchSequence())
                {
                    if (!string.IsNullOrEmpty(cad_id = getClientRegistryName(rKey.OpenSubKey(rKeyPath), app_path)))
                        break;
                }

                if (string.IsNullOrEmpty(cad_id))
                {
                    SLog.Write("GetClientRegistryName: app_path '" + app_path + "' not found");

                    if (!string.IsNullOrEmpty(subkey))
                    {
                        if (TryWriteClientRegistryName(subkey, app_path))
                        {
                            return subkey;
                        }

                        SLog.Write("ACTHUNG! cad_id is empty!!! Scheduler will not work! (No registry record found?)");
                    }
                }
                return cad_id;
            }
            catch (Exception e)
            {
                SLog.Write("GetClientRegistryName error: {0}", e.ToString());
            }

            return string.Empty;
        }

        /// <summary>
        /// Opens the current user CADs key for writing, creating it when it is missing, then
        /// creates or opens the given subkey and stores app_path as its location value. It returns
        /// true only when the value was written; an empty subkey or an exception gives false.
        /// </summary>
        private static bool TryWriteClientRegistryName(string subkey, string app_path)
        {
            if (string.IsNullOrEmpty(subkey))
            {
                SLog.Write("TryWriteClientRegistryName subkey is null");
                return false;
            }

            string cadsPath = @"Software\Daltalia\Beldelin\CADs\";
            try
            {
                // HKEY_CURRENT_USER path is more priority
                var cadParentKey = Registry.CurrentUser.OpenSubKey(cadsPath, true);
                if (cadParentKey == null)
                {
                    cadParentKey = Registry.CurrentUser.CreateSubKey(cadsPath);
                }

                RegistryKey cad = cadParentKey.CreateSubKey(subkey);
                if (cad != null)
                {
                    cad.SetValue(regValueLocation, app_path);
                    SLog.Write("Successfully adding subKey '" + subkey + "', location : " + app_path);
                    return true;
                }

                SLog.Write("Failed creating subKey '{0}'", subkey);
            }
            catch (Exception e)
            {
                SLog.Write("GetClientRegistryName error: {0}", e.ToString());
            }
            return false;
        }

        /// <summary>
        /// Hands the request to Utils.LogHelper, which supplies the log file list to answer.
        /// </summary>
        public override void RequestLogFiles(Action<List<string>> answer)
        {
            Utils.LogHelper.RequestLogFiles(answer);
        }
    }
}
