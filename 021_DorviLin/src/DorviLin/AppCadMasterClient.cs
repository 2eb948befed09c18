/*
 * Links a CAD-side client to one viewer app and one preview generator app, both obtained by
 * requests to ServiceClient.Singleton.appMaster.appShare. Markers, to-issue requests and transform
 * queries go straight to the linked viewer when it is connected and has a project ref. Otherwise
 * the item is parked and ActivateViewer asks for a viewer, whose asynchronous answer links it and
 * sends the parked item. Viewer link state is guarded by lock(this) and preview state by
 * previewLock. Preview tasks are queued and sent in FIFO order once a generator is linked, and
 * PostAsBroadcast tracks the active document and resets the link whenever it changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Interop;
using amazon.lib;
using Microsoft.Win32;
using vim;
using vim.Switchback;
using Utils = ralveto.Utils;
using Application = System.Windows.Forms.Application;
using Evvirel;
using ralveto;
using static ralveto.Project;

namespace DorviLin
{
    public partial class AppCadMasterClient : AppMasterClient, ISwitchbackReceiver, ITransformProviderReceiver
    {
        /// <summary>
        /// Name of the document currently open on the CAD side. While it is null or empty,
        /// ActivateViewer, PostMarker, SendGetTransformRequest and SendToIssueRequest all return
        /// without doing anything.
        /// </summary>
        public string documentActive;
        /// <summary>
        /// Model name that came with documentActive; it is only updated when the document name
        /// itself changes.
        /// </summary>
        public string modelActive;

        /// <summary>
        /// Preview tasks waiting for a generator. They are read and written only under previewLock
        /// and are sent in arrival order by ContinueRequestPreview.
        /// </summary>
        private readonly Queue<BasePreviewGeneratorTask> previewQueue = new();
        private readonly object previewLock = new();

        public ICadExporter CadExporter { get; }
        /// <summary>
        /// The exporter is optional and defaults to null; the constructor only stores it.
        /// </summary>
        public AppCadMasterClient(AppConfig config, ICadExporter cadExporter = null) : base(config)
        {
            CadExporter = cadExporter;
        }

        
        /// <summary>
        /// Project the linked viewer has open. A viewer counts as usable only when this is non-null
        /// as well as the viewer being connected.
        /// </summary>
        private ProjectRef linkedProjectRef;
        private int linkedProjectPositioning;
        /// <summary>
        /// Set by rpcActionSetPositioning. While true, the ProjectPositioning setter ignores values
        /// coming from viewers; onDocumentActive and rpcActionClearLink reset it.
        /// </summary>
        private bool onlyUserPositioning;

        //Ждем загрузки проекта
        bool linkedViewerWaitLoading;
        /// <summary>
        /// At most one marker waits here while a viewer is being found or loaded. It is sent once
        /// the viewer's GUI is ready.
        /// </summary>
        vim.SMarkerApi linkedWaitMarker;
        /// <summary>
        /// A to-issue request parked until a viewer is linked. After the link it is sent in
        /// preference to linkedWaitMarker.
        /// </summary>
        ToIssue_Request cachedRequest;
        /// <summary>
        /// Conversion that is applied to linkedWaitMarker when that marker is finally posted, so
        /// the marker uses the positioning of the viewer that gets linked.
        /// </summary>
        Action<SMarker, int> linkedWaitConvertToWorld;

        public int ProjectPositioning
        {
            get => linkedProjectPositioning;
            set
            {
                // Viewer-driven updates go through this setter. CheckActiveViewer and
                // rpcActionSetPositioning write the backing field directly and are not blocked by
                // the flag.
                if (!onlyUserPositioning)
                {
                    this.linkedProjectPositioning = value;
                    SLog.Write($"Set current positioning to: {value}");
                }
                else
                {
                    SLog.Write($"Ignore set positioning to: {value}");
                }
            }
        }

        AppViewerMirrorClient _linkedViewer;

        public AppViewerMirrorClient linkedViewer
        {
            get => _linkedViewer;
            private set
            {
                // Re-subscribing only on a real change keeps the viewer's OnGuiReadyChaged from
                // ever getting two handlers from this client.
                if (_linkedViewer == value) return;

                if (_linkedViewer != null) _linkedViewer.OnGuiReadyChaged -= OnViewerGuiReadyChaged;

                _linkedViewer = value;

                if (_linkedViewer != null) _linkedViewer.OnGuiReadyChaged += OnViewerGuiReadyChaged;
            }
        }

        private void OnViewerGuiReadyChaged(bool ready)
        {
            // Covers the case where the viewer became linked before its GUI was ready. The parked
            // marker is taken and cleared first, so a second ready event cannot post it twice.
            if (ready && linkedWaitMarker != null)
            {
                var marker = linkedWaitMarker;
                linkedWaitMarker = null;
                PostMarker(marker, linkedWaitConvertToWorld);
            }
        }

        // Call from AppViewerMirrorClient for changed linkedProject
        public void onViewerChangeProject(AppViewerMirrorClient viewer, ProjectRef projectRef, int projectPositioning)
        {
            // The marker and the activate decision are chosen under the lock, but PostMarker and
            // ActivateViewer run after it is released.
            vim.SMarkerApi unlock_marker = null;
            var needActivateViewer = false;
            lock (this)
            {
                if (linkedViewer == viewer)
                {
                    // This is the viewer we were waiting for, and it has now loaded a project. Its
                    // ref and positioning are adopted; when no marker can be flushed yet,
                    // ActivateViewer is called instead, and it sends rpcActivateMarkers because
                    // the viewer is now linked.
                    if (linkedViewerWaitLoading)
                    {
                        linkedViewerWaitLoading = false;
                        linkedProjectRef = projectRef;
                        ProjectPositioning = projectPositioning;
                        if (viewer.isGuiReady) // если viewer уже готов, отреагируем на это сейчас, а не в slot-е OnViewerGuiReadyChaged
                        {
                            unlock_marker = linkedWaitMarker;
                            linkedWaitMarker = null;
                        }

                        needActivateViewer = unlock_marker == null;
                    }
                    else
                    {
                        // The linked viewer switched to another project while no load was pending,
                        // so the link is dropped; linkedProjectRef is left as it was.
                        linkedViewer = null;
                        linkedViewerWaitLoading = false;
                        linkedWaitMarker = null;
                    }
                }
                else if (projectRef != null && linkedProjectRef != null)
                {
                    // A different viewer opened the same bucket and file path as our linked
                    // project, so it takes over the link.
                    if (string.Equals(projectRef.bucketName, linkedProjectRef.bucketName) &&
                        string.Equals(projectRef.filePath, linkedProjectRef.filePath))
                    {
                        //отключаем проверку пира
                        linkedViewer = viewer;
                        linkedViewerWaitLoading = false;
                        linkedWaitMarker = null;
                    }
                }
            }

            if (unlock_marker != null)
            {
                PostMarker(unlock_marker, linkedWaitConvertToWorld);
            }
            else if (needActivateViewer)
            {
                ActivateViewer(true);
            }
        }

        private void onDocumentActive(string documentActive, string modelActive, bool renamed)
        {
            // Reopening the same document name keeps the link. Any other name, including null on
            // close, clears the link, the parked marker and the user positioning pin.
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
        /// Resets the viewer link on request; the payload is not read.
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

#pragma warning disable CS0618
        /// <summary>
        /// Stores the positioning sent by the peer and pins it, so later ProjectPositioning
        /// assignments from viewers are ignored until the document changes or the link is cleared.
        /// </summary>
        [Obsolete("Used for old style switchback")]
        public void rpcActionSetPositioning(AppCommon from, byte[] data)
        {
            var newpos = MsgArgInt.Deserialize(data).val;
            linkedProjectPositioning = newpos;
            onlyUserPositioning = true;
            SLog.Write($"Set current user positioning to: {newpos}");
        }
#pragma warning restore CS0618

        public void rpcRequestPositioning(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            // Answers with the current positioning, whether it came from a viewer or was pinned by
            // the user.
            var msg = new MsgArgInt { val = linkedProjectPositioning };
            
            answer.Invoke(MsgArgInt.SerializeToBytes(msg));
        }

        
        // Запрашиваем linked viewer и активируем его
        public void ActivateViewer(bool showCurrentIssue = true)
        {
            // Returns silently when there is no service connection or no active document, so any
            // parked marker stays parked.
            if (!ServiceClient.Singleton.IsConnected || ServiceClient.Singleton.appMaster.appShare == null) return;
            if (string.IsNullOrEmpty(documentActive)) return;

            lock (this)
            {
                if (linkedViewerWaitLoading)
                {
                    // A load is already pending. While the half-linked viewer is still connected
                    // nothing new is requested; otherwise the stale wait is dropped and a fresh
                    // request follows.
                    if (linkedViewer?.IsConnected == true) return; // слишком долго загружается? пусть запрашивает еще раз
                    linkedViewerWaitLoading = false;
                }

                // Fast path: a usable link exists, so the viewer is told to show this peer's
                // markers and is brought to the foreground, with no new request.
                if (linkedViewer != null && linkedViewer.IsConnected && linkedProjectRef != null)
                {
                    linkedViewer.rpc.action("rpcActivateMarkers", MsgArg.SerializeToBytes(new MsgArg
                    {
                        asInt = new MsgArgInt {val = PeerID},
                        asBool = new MsgArgBool {val = showCurrentIssue},
                    }), linkedViewer, false);
                    Windows_SetForegroundWindow(linkedViewer.hwnd);
                    return;
                }

                // Slow path: clear the link, mark a load as pending and ask appShare for a viewer.
                // The current process's main window handle is passed along, and the bool is true
                // only when no to-issue request is cached.
                linkedViewer = null;
                linkedViewerWaitLoading = true;
                var current_process = Process.GetCurrentProcess();
                ServiceClient.Singleton.appMaster.rpc.request(ServiceClient.Singleton.appMaster.appShare,
                    "rpcRequestLinkViewer", MsgArg.SerializeToBytes(new MsgArg
                    {
                        asUInt64 = new MsgArgUInt64 {val = (ulong)current_process.MainWindowHandle},
                        asBool = new MsgArgBool {val = cachedRequest == null}// создаёт новый вьювер если запрос вытаскивания маркера из ревита
                    }),
                    (res, _data) =>
                    {
                        // A null reply or a negative peer id ends the wait, but the parked marker
                        // and request stay for the next attempt.
                        if (_data == null)
                        {
                            linkedViewerWaitLoading = false;
                            return;
                        }

                        int pid = MsgArg.Deserialize(_data).asInt.val;
                        if (pid < 0)
                        {
                            linkedViewerWaitLoading = false;
                            return;
                        }

                        if (ServiceClient.Singleton.GetApp(pid) is AppViewerMirrorClient viewer)
                        {
                            vim.SMarkerApi unlock_marker = null;
                            ToIssue_Request unlock_request = null;

                            //ждем пока viewer загрузит проект, а потом проверим marker на Pending
                            int wait_for_viewer_load_second = 30; // если вьювер навешивает диалог-соглашения, то будет вечным
                            // This polls on the reply thread. Because of the post-decrement, the
                            // break fires only after the counter has been checked at 30 down to
                            // -1, so it gives up after about 32 one-second sleeps.
                            while (!viewer.isGuiReady || viewer.projectRef == null)
                            {
                                System.Threading.Thread.Sleep(1000);
                                if (wait_for_viewer_load_second-- < 0) break;
                            }

                            lock (this)
                            {
                                linkedViewer = viewer;
                                linkedProjectRef = viewer.projectRef;
                                ProjectPositioning = viewer.projectPositioning;
                                // If the viewer is still not ready after the poll, the wait flag
                                // stays set. onViewerChangeProject or OnViewerGuiReadyChaged then
                                // finish the link later.
                                linkedViewerWaitLoading = linkedProjectRef == null || !viewer.isGuiReady;

                                if (!linkedViewerWaitLoading)
                                {
                                    // Only one parked item is flushed per link. A cached to-issue
                                    // request wins, and a parked marker is then left for a later
                                    // ready event or post.
                                    if (cachedRequest != null)
                                    {
                                        unlock_request = cachedRequest;
                                        cachedRequest = null;
                                    }
                                    else if (linkedWaitMarker != null)
                                    {
                                        unlock_marker = linkedWaitMarker;
                                        linkedWaitMarker = null;
                                    }
                                }
                            }

                            // Sending happens outside the lock. At this point the viewer is
                            // linked, so both calls take their direct-send branch.
                            if (unlock_request != null)
                            {
                                SendToIssueRequest(unlock_request);
                            }
                            else if (unlock_marker != null)
                            {
                                PostMarker(unlock_marker, linkedWaitConvertToWorld);
                            }
                        }
                    });

            }


        }

        public void CheckActiveViewer(int peerId)
        {
            // A negative peer id means there is no viewer, and nothing changes.
            if (peerId < 0) return;

            if (ServiceClient.Singleton.GetApp(peerId) is AppViewerMirrorClient viewer)
            {
                lock (this)
                {
                    linkedViewer = viewer;
                    linkedProjectRef = viewer.projectRef;
                    // Written to the field directly, so it replaces a user-pinned positioning as
                    // well.
                    linkedProjectPositioning = viewer.projectPositioning;
                    linkedViewerWaitLoading = linkedProjectRef == null;

                    SLog.Write($"Set current positioning (after export) to: {linkedProjectPositioning}");

                    // Registers this CAD peer with the viewer for switchback. The reply is
                    // ignored.
                    viewer.rpc.request("RpcRequest_ViewerSwitchback_RegisterCad", vim.Switchback.RegisterCad_Request.SerializeToBytes(new vim.Switchback.RegisterCad_Request
                    {
                        PeerId = PeerID,
                    }),
                    (result, data) =>
                    {
                        
                    });
                }
            }
        }

        public void PostMarker(vim.SMarkerApi marker, Action<SMarker, int> convertToWorld)
        {
            // A null marker, a lost connection or no active document drops the marker instead of
            // parking it.
            if (!ServiceClient.Singleton.IsConnected || ServiceClient.Singleton.appMaster.appShare == null|| marker == null) return;
            if (string.IsNullOrEmpty(documentActive)) return;
            if (linkedViewer != null && linkedViewer.IsConnected && linkedProjectRef != null)
            {
                // The conversion gets the marker and the linked project's positioning just before
                // serialization. For example, with positioning 2 it is called as
                // convertToWorld(marker.marker, 2).
                if (convertToWorld != null && marker.marker != null)
                    convertToWorld(marker.marker, linkedProjectPositioning);
                linkedViewer.rpc.action("rpcMarker", SMarkerApi.SerializeToBytes(marker), linkedViewer, false);
                Windows_SetForegroundWindow(linkedViewer.hwnd);
            }
            else
            {
                lock (this)
                {
                    // While a viewer is loading, only the first marker is kept and later ones are
                    // discarded.
                    if (linkedViewerWaitLoading)
                    {
                        if (linkedWaitMarker == null) // Не заменяем пришедший последний маркер
                        {
                            linkedWaitMarker = marker;
                            linkedWaitConvertToWorld = convertToWorld;
                        }
                    }
                    else
                    {
                        // ActivateViewer runs inside the same reentrant lock and sets the wait
                        // flag before the marker is stored. The reply callback must take this lock
                        // to link the viewer, so if it races ahead it blocks until the marker is
                        // in place.
                        ActivateViewer();
                        linkedWaitMarker = marker;
                        linkedWaitConvertToWorld = convertToWorld;
                    }
                }
            }
        }

        public void SendGetTransformRequest(vim.SearchProto.SelectionStorageItemLIIL liil, Action<byte[]> answer)
        {
            if (!ServiceClient.Singleton.IsConnected || ServiceClient.Singleton.appMaster.appShare == null) return;
            if (string.IsNullOrEmpty(documentActive)) return;
            // The answer is called only with the viewer's reply. On the early returns and on the
            // activate path it is never called, and the query is not stored for a retry.
            if (linkedViewer != null && linkedViewer.IsConnected && linkedProjectRef != null)
            {
                linkedViewer.rpc.request(linkedViewer, "RpcGetTransform", vim.SearchProto.SelectionStorageItemLIIL.SerializeToBytes(liil), (result, data) =>
                {
                    answer.Invoke(data);
                });
            }
            else
            {
                lock (this)
                {
                    if (!linkedViewerWaitLoading)
                    {
                        ActivateViewer();
                    }
                }
            }
        }

        public void SendToIssueRequest(ToIssue_Request request)
        {
            if (!ServiceClient.Singleton.IsConnected || ServiceClient.Singleton.appMaster.appShare == null || request == null) return;
            if (string.IsNullOrEmpty(documentActive)) return;
            if (linkedViewer != null && linkedViewer.IsConnected && linkedProjectRef != null)
            {
                linkedViewer.rpc.action("RpcRequest_ViewerSwitchback_ToIssue", ToIssue_Request.SerializeToBytes(request), linkedViewer, false);
                Windows_SetForegroundWindow(linkedViewer.hwnd);
            }
            else
            {
                lock (this)
                {
                    // A newer request replaces any earlier cached one. Passing false means the
                    // fast path in ActivateViewer does not ask the viewer to show the current
                    // issue.
                    cachedRequest = request;
                    if (!linkedViewerWaitLoading)
                        ActivateViewer(false);
                }
            }
        }

        public string ProjectPath
        {
            // Write-only; it is used only as the base for the relative paths written to the log.
            set => projectPath = value;
        }

        void GetThumbAndMetaDestPaths(string srcDocPath, out string thumbPath, out string metaPath)
        {
            // Outputs are placed beside the source, e.g. for source C:\p\a.dwfx both paths are
            // C:\p joined with names SheetContent derives from a.dwfx.
            var filename = System.IO.Path.GetFileName(srcDocPath);
            var dir = System.IO.Path.GetDirectoryName(srcDocPath);

            thumbPath = System.IO.Path.Combine(dir, SheetContent.GetThumbnailFileName(filename));
            metaPath = System.IO.Path.Combine(dir, SheetContent.GetMetaFileName(filename));
        }

        public void CmdRequestPreview(string srcDocPath)
        {
            GetThumbAndMetaDestPaths(srcDocPath, out var thumbPath, out var metaPath);

            CmdRequestPreview(new CreatePreviewTask(srcDocPath, thumbPath, metaPath));

            SLog.Write($"CmdRequestPreview: {Utils.SafeMakeRelativePath(this.projectPath, srcDocPath)}");
        }

        public void CmdRequestConvertDwfToPdf(string srcDwfPath, string pdfPath)
        {
            GetThumbAndMetaDestPaths(srcDwfPath, out var thumbPath, out var metaPath);

            CmdRequestPreview(new ConvertDwfToPdfAndCreatePreviewTask(srcDwfPath, pdfPath, thumbPath, metaPath));

            SLog.Write($"CmdRequestConvertDwfToPdf: {Utils.SafeMakeRelativePath(this.projectPath, srcDwfPath)}");
        }

        void CmdRequestPreview(BasePreviewGeneratorTask task)
        {
            
            // Without a connection the task is not queued at all, so it is lost.
            if (!ServiceClient.Singleton.IsConnected || ServiceClient.Singleton.appMaster.appShare == null) return;

            lock (previewLock)
            {
                previewQueue.Enqueue(task);

                // If a generator is linked, everything queued is sent now. If none is linked and
                // no request is in flight, one request is started, and later tasks only queue
                // behind it.
                if (linkedPreviewGen != null && linkedPreviewGen.IsConnected)
                {
                    ContinueRequestPreview();
                }
                else if (!previewGenIsLoading)
                {
                    previewGenIsLoading = true;
                    ActivatePreviewGenerator();
                }
            }
        }

        AppMirrorClient linkedPreviewGen;
        bool previewGenIsLoading;
        Action callbackAfterWait;
        string projectPath;
        /// <summary>
        /// Callers hold previewLock. The queue is emptied in FIFO order, then a deferred wait is
        /// re-issued, which now reaches the generator because it is linked.
        /// </summary>
        private void ContinueRequestPreview()
        {
            while (previewQueue.Count > 0)
            {
                var step = previewQueue.Dequeue();
                step.Do(linkedPreviewGen);
            }

            if (callbackAfterWait != null)
            {
                Action callback = callbackAfterWait;
                callbackAfterWait = null;
                CmdWaitPreview(callback);
            }
        }

        public void CmdClosePreview()
        {
            if (!ServiceClient.Singleton.IsConnected || ServiceClient.Singleton.appMaster.appShare == null) return;

            lock (previewLock)
            {
                if (linkedPreviewGen != null && linkedPreviewGen.IsConnected)
                {
                    // This is a one-way action and is not sent when no generator is linked.
                    linkedPreviewGen.rpc.action("rpcClosePreview", null, linkedPreviewGen, false);
                }
            }
        }

        public void CmdCancelPreview()
        {
            if (!ServiceClient.Singleton.IsConnected || ServiceClient.Singleton.appMaster.appShare == null) return;

            lock (previewLock)
            {
                // Clearing the local queue drops tasks that were never sent. Tasks the generator
                // already received are cancelled by the rpc.
                previewQueue.Clear();
                if (linkedPreviewGen != null && linkedPreviewGen.IsConnected)
                {
                    linkedPreviewGen.rpc.action("rpcCancelPreview", null, linkedPreviewGen, false);
                }
            }
        }
        public void CmdWaitPreview(Action answer)
        {
            // Without a connection there is nothing to wait for, so the answer is given at once.
            if (!ServiceClient.Singleton.IsConnected || ServiceClient.Singleton.appMaster.appShare == null)
            {
                answer();
                return;
            }

            lock (previewLock)
            {
                if (linkedPreviewGen != null && linkedPreviewGen.IsConnected)
                {
                    // The answer runs when the generator replies to rpcWaitPreview, which happens
                    // after the tasks sent before it.
                    linkedPreviewGen.rpc.request("rpcWaitPreview", null, (res, data) => answer());
                    callbackAfterWait = null;
                }
                else if (previewGenIsLoading)
                {
                    // Only one deferred waiter is kept, so a second call while the generator is
                    // loading replaces the first waiter, which is then never answered.
                    callbackAfterWait = answer;
                }
                else
                {
                    SLog.Write("CmdWaitPreview : linkedPreviewGen detached");
                    answer();
                }
            }
        }

        void ActivatePreviewGenerator()
        {
            // The reply carries the generator's peer id as a MsgArgInt. A null payload is treated
            // the same as an unavailable generator.
            ServiceClient.Singleton.appMaster.rpc.request(ServiceClient.Singleton.appMaster.appShare,
                "rpcRequestPreviewGenerator", null,
                (res, _data) =>
                {
                    if (_data != null)
                    {
                        int pid = MsgArgInt.Deserialize(_data).val;
                        // A negative peer id clears previewGenIsLoading, so queued tasks wait for
                        // the next request, and a pending wait callback is answered.
                        if (pid < 0)
                        {
                            OnPreviewGeneratorUnavailable();
                            return;
                        }
                        var preview_gen_app = ServiceClient.Singleton.GetApp(pid);
                        if (preview_gen_app != null)
                        {
                            lock (previewLock)
                            {

                                // Linking and draining happen under one lock, so a task queued
                                // concurrently is either drained here or sees the linked generator
                                // and drains itself.
                                linkedPreviewGen = preview_gen_app;

                                previewGenIsLoading = false;
                                ContinueRequestPreview();
                            }
                        }
                    }
                    else
                    {
                        OnPreviewGeneratorUnavailable();
                    }
                });
        }

        private void OnPreviewGeneratorUnavailable()
        {
            Action waiter;
            lock (previewLock)
            {
                previewGenIsLoading = false;
                waiter = callbackAfterWait;
                callbackAfterWait = null;
            }
            // The waiter runs after previewLock is released, so its code does not hold up other
            // threads waiting on preview state. Queued tasks stay in the queue until a later
            // CmdRequestPreview starts a new request.
            waiter?.Invoke();
        }

        // Этот callback вызывается из AppClient.App_break
        // Поэтому лочить не нужно, так как возникнет родительская ссылка на lock-и
        public override void OnDisconnected(AppClient app)
        {
            // When the linked viewer leaves, the next post finds no usable link and asks for a new
            // viewer.
            base.OnDisconnected(app);
            if (app == linkedViewer)
            {
                linkedViewer = null;
                linkedProjectRef = null;
            }

            if (app == this)
            {
                // When this client itself disconnects, the pending wait and parked marker are
                // dropped. A cached to-issue request is kept.
                linkedViewerWaitLoading = false;
                linkedWaitMarker = null;
            }

            lock (previewLock)
            {
                if (app == linkedPreviewGen)
                {
                    // previewGenIsLoading is not changed here, so the next CmdRequestPreview
                    // starts a new generator request unless one is already in flight.
                    linkedPreviewGen = null;
                }
            }
        }

        public override void OnConnected(AppClient app)
        {
            base.OnConnected(app);
            if (this == app)
            {
                // When this client reconnects, it re-announces the open document. Going through
                // PostAsBroadcast also passes the same name to onDocumentActive, which leaves the
                // link intact.
                if (!string.IsNullOrEmpty(documentActive))
                    PostAsBroadcast(new vim.SMarkerApi
                    {
                        code = vim.SMarkerApi.Code.OnDocumentOpened,
                        file_name = documentActive,
                        model_name = modelActive,
                        result = 0
                    });
            }
        }

        public void PostAsBroadcast(vim.SMarkerApi In)
        {
            // Local document state is updated before the broadcast, so peers and this client agree
            // on the active document.
            switch (In.code)
            {
                case vim.SMarkerApi.Code.OnDocumentOpened:
                    onDocumentActive(In.file_name, In.model_name, false);
                    break;
                case vim.SMarkerApi.Code.OnNewMarker:
                    break;
                case vim.SMarkerApi.Code.OnDocumentRenamed:
                    // A rename counts only if the old name matches the active document. The new
                    // name differs, so onDocumentActive resets the link.
                    if (string.Equals(documentActive, In.file_name_prev))
                        onDocumentActive(In.file_name, In.model_name, true);
                    break;
                case vim.SMarkerApi.Code.OnDocumentClosed:
                    if (string.Equals(documentActive, In.file_name))
                        onDocumentActive(null, null, false);
                    break;
                default:
                    break;
            }
            // Every code, including unrecognized ones, is broadcast after the local update.
            PostBroadcast(SMarkerApi.SerializeToBytes(In), 0);
        }


        /// <summary>
        /// Parameters are serialized once at construction. Do only replays them as a one-way action
        /// to whichever generator is linked when the queue is drained.
        /// </summary>
        abstract class BasePreviewGeneratorTask
        {
            protected byte[] SerializedParams;
            protected abstract string RpcCommandName { get; }

            public void Do(AppMirrorClient previewGenApp)
            {
                previewGenApp.rpc.action(this.RpcCommandName, this.SerializedParams, previewGenApp, false);
            }
            protected BasePreviewGeneratorTask() { }
        }

        sealed class CreatePreviewTask : BasePreviewGeneratorTask
        {
            protected override string RpcCommandName => "rpcMakePreview";

            public CreatePreviewTask(string dwfxPath, string thumbPath, string metaPath)
            {
                // The paths go as a positional list of source, thumbnail and metadata, so
                // reordering them changes what each position carries.
                this.SerializedParams = MsgArg.SerializeToBytes(new MsgArg
                {
                    asStrings = new MsgStrings
                    {
                        list = new List<string>(){ dwfxPath, thumbPath, metaPath }
                    }
                });
            }
        }

        sealed class ConvertDwfToPdfAndCreatePreviewTask : BasePreviewGeneratorTask
        {
            protected override string RpcCommandName => "rpcConvertToPdfAndMakePreview";

            public ConvertDwfToPdfAndCreatePreviewTask(string dwfPath, string pdfPath, string thumbPath, string metaPath)
            {

                // Same positional scheme as CreatePreviewTask, with the PDF target inserted
                // second: source DWF, PDF, thumbnail, metadata.
                this.SerializedParams = MsgArg.SerializeToBytes(new MsgArg
                {
                    asStrings = new MsgStrings
                    {
                        list = new List<string>() { dwfPath, pdfPath, thumbPath, metaPath }
                    }
                });
            }
        }
    }
}
