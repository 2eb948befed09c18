using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Threading;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.UI.Macros;
using LitJson;
using RevitToBeldelin;

namespace Evvirel
{
    [RegenerationAttribute(RegenerationOption.Manual), JournalingAttribute(JournalingMode.NoCommandData)]
    public partial class RevitToEvvirel : IExternalApplication, DorviLin.ICadExporter, IProgressBarHolder, vim.Switchback.ISwitchbackSupporter, vim.Switchback.ITransformProviderSupporter
    {
        /// <summary>
        /// Connection object used here to broadcast document events, read the active document name
        /// (documentActive) and user e-mail, reach config.custom_id for the importer registry key,
        /// and close the preview window on shutdown.
        /// </summary>
        private RevitToBeldelin.AppRevitMaster _appMaster;
        /// <summary>
        /// Three location slots filled by UpdateVimProjectLocation: index 0 is the project position
        /// at the internal origin (null when unavailable), index 1 a zero location, and index 2 the
        /// negated project base point.
        /// </summary>
        private readonly vim.ProjectLocation[] _projectLocations = new vim.ProjectLocation[3];
        /// <summary>
        /// Maps each opened Document to the name it had when opened; OnViewActivated uses it as a
        /// fallback display name when CommonUtils.GetDocName returns an empty string.
        /// </summary>
        private static Dictionary<Document, string> Documents { get; } = new Dictionary<Document, string>();

        /// <summary>
        /// Remembered by OnDocumentClosing because OnDocumentClosed only reports a status, and by
        /// then the document can no longer be asked for its name.
        /// </summary>
        private string _currentClosingDocPath;
        private UIControlledApplication _uiControlledApplication;
        /// <summary>
        /// Each RevitEvent queues a callback that later runs with a UIApplication inside Revit's
        /// API context; separate instances keep, for example, a pending switchback from being
        /// confused with a fit-view or visual-operations request that it raises itself.
        /// </summary>
        private RevitToBeldelin.RevitEvent _switchbackEvent;
        private RevitToBeldelin.RevitEvent _viewEvent;
        private RevitToBeldelin.RevitEvent _revitEvent;
        private RevitToBeldelin.RevitEvent _fitViewEvent;
        private RevitToBeldelin.RevitEvent _fit2dViewEvent;
        private RevitToBeldelin.RevitEvent _visualOperationsEvent;
        private RevitToBeldelin.RevitEvent _nightExportStartEvent;

        /// <summary>
        /// Used by ExitFromRevit to send WM_CLOSE to the Revit main window so that the process
        /// closes as if the user had closed the window.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr SendMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);
        private const uint WM_CLOSE = 0x0010;

        /// <summary>
        /// Gives static code such as CollectSheets and OnIdling access to the running add-in's
        /// instance flags and methods.
        /// </summary>
        internal static RevitToEvvirel InternalInstance { get; private set; }
        /// <summary>
        /// Dispatcher that OnButtonNewIssue uses to move an asynchronous callback back onto its own
        /// thread before touching the Revit API.
        /// </summary>
        public Dispatcher dispatcher { get; private set; }
        /// <summary>
        /// OnExport treats a non-null value as an export already in progress and refuses a second
        /// one with a "Protocol conflict" answer.
        /// </summary>
        public ProgressBar exportProgress { get; set; }
        public UIApplication UiApp { get; set; }

        public ControlledApplication ControlledApplication { get; private set; }

        /// <summary>
        /// Read by OnDialogBoxShowing: when set, the worksets-opening dialog and the
        /// unresolved-references task dialog are cancelled automatically; NightExport sets it and
        /// interactive exports clear it.
        /// </summary>
        public bool QuitOpeningWorksetsDialog { get; set; }
        /// <summary>
        /// While set, OnDialogBoxShowing answers every dialog that reaches that check with Ok;
        /// CollectSheets turns it on for the duration of sheet collection.
        /// </summary>
        public bool IgnoreIncompatiblePrinterSettingMessage { get; set; }

        /// <summary>
        /// When set, only the printing-settings-changed-for-shaded-views task dialog is answered
        /// with Ok; other dialogs are left alone by this flag.
        /// </summary>
        public bool IgnorePrintingSettingsChangedForShadedViewsMessage { get; set; }

        #region gui
        /// <summary>
        /// Startup registers the host application identity first, installs the assembly resolver
        /// before any localized assembly is needed, creates a tab and a panel both named "Evvirel
        /// 5", and returns whatever MarkersApp_OnStartup returns.
        /// </summary>
        public Result OnStartup(UIControlledApplication application)
        {
            using (new ralveto.Utils.LogStopwatch("Evvirel plugin initializing"))
            {
                vim.HostApp.set(vim.HostApp.Runtime.Revit, vim.HostApp.Id.Revit);
                // Subscribed before the ribbon is built so that embedded localization assemblies
                // can be resolved as soon as anything below asks for them.
                AppDomain.CurrentDomain.AssemblyResolve += ResolveEmbeddedLocAssembly.GetEventHandler("RevitToBeldelin");
                application.CreateRibbonTab("Evvirel 5");
                var panel = application.CreateRibbonPanel("Evvirel 5", "Evvirel 5");
                return MarkersApp_OnStartup(application, panel);
            }
        }

        public Result OnShutdown(UIControlledApplication application)
        {
            return MarkersApp_OnShutdown(application);
        }

        #endregion

        #region MarkersApp_copy

        /// <summary>
        /// Shutdown reverses startup: it removes the window hook if one exists, detaches the
        /// document and view handlers, disposes all seven RevitEvent instances, closes the preview
        /// and finally ends the service client, so no queued callback or broadcast outlives the
        /// connection.
        /// </summary>
        private Result MarkersApp_OnShutdown(UIControlledApplication application)
        {
            if (CommonUtils.HookManager != null)
                CommonUtils.HookManager.UnHook();
            application.ViewActivated -= OnViewActivated;
            application.ControlledApplication.DocumentCreated -= OnDocumentCreated;
            application.ControlledApplication.DocumentOpened -= OnDocumentOpened;
            application.ControlledApplication.DocumentClosing -= OnDocumentClosing;
            application.ControlledApplication.DocumentClosed -= OnDocumentClosed;
            application.ControlledApplication.DocumentSavedAs -= OnDocumentSavedAs;
            _revitEvent.Dispose();
            _switchbackEvent.Dispose();
            _viewEvent.Dispose();
            _fitViewEvent.Dispose();
            _fit2dViewEvent.Dispose();
            _visualOperationsEvent.Dispose();
            _nightExportStartEvent.Dispose();
            _appMaster.CmdClosePreview();
            DorviLin.ServiceClient.Singleton.End();
            return Result.Succeeded;
        }
        /// <summary>
        /// Unlike the sibling helpers, which silently do nothing when the service's appMaster is
        /// not an AppCadMasterClient, this one throws InvalidOperationException so a missing client
        /// is visible to the caller.
        /// </summary>
        public static void Previews_SetProjectPath(string path)
        {
            if (!(DorviLin.ServiceClient.Singleton.appMaster is DorviLin.AppCadMasterClient appCadMasterClient))
                throw new InvalidOperationException("No appCadMasterClient is set for ServiceClient");
            appCadMasterClient.ProjectPath = path;
        }
        /// <summary>
        /// Asks the connected client to produce a preview for the given path; a no-op when the
        /// appMaster is not an AppCadMasterClient.
        /// </summary>
        public static void Previews_Request(string path)
        {
            (DorviLin.ServiceClient.Singleton.appMaster as DorviLin.AppCadMasterClient)?.CmdRequestPreview(path);
        }

        /// <summary>
        /// Forwards a DWF-to-PDF conversion request to the client; the conversion itself happens on
        /// the service side.
        /// </summary>
        public static void ConvertDwfToPdf_Request(string dwfPath, string pdfPath)
        {
            (DorviLin.ServiceClient.Singleton.appMaster as DorviLin.AppCadMasterClient)?.CmdRequestConvertDwfToPdf(dwfPath, pdfPath);
        }

        /// <summary>
        /// Called by Export when sheet export fails or is cancelled, so previews that were
        /// requested for those sheets are abandoned instead of awaited.
        /// </summary>
        private static void Previews_Cancel()
        {
            (DorviLin.ServiceClient.Singleton.appMaster as DorviLin.AppCadMasterClient)?.CmdCancelPreview();
        }
        /// <summary>
        /// Blocks the calling thread until the client signals, through the CmdWaitPreview callback,
        /// that every requested thumbnail is done; the initial half-second pause gives the last
        /// requests time to reach the client before waiting starts.
        /// </summary>
        private static void Previews_WaitUntilFinished(ProgressBar progressBar)
        {
            Thread.Sleep(500);
            bool finished = false;
            if (DorviLin.ServiceClient.Singleton.appMaster is DorviLin.AppCadMasterClient appClient)
            {
                appClient.CmdWaitPreview(() =>
                {
                    finished = true;
                });
            }

            // Polls once a second and pushes a "waiting for thumbnails" message to the progress
            // bar on each pass; the loop only ends after the callback has set finished.
            while (!finished)
            {
                Thread.Sleep(1000);
                progressBar.Step(-1, LocResources.Resources.WaitingForThumbnails);
            }
        }
        public static void OnButtonProjectLink()
        {
            (DorviLin.ServiceClient.Singleton.appMaster as DorviLin.AppCadMasterClient)?.CmdProjectLink();
        }
        public static void OnButtonActivate()
        {
            (DorviLin.ServiceClient.Singleton.appMaster as DorviLin.AppCadMasterClient)?.CmdActivate();
        }

        /// <summary>
        /// Creating an issue first needs a switchback link from the client, which arrives
        /// asynchronously; the work is then done on the dispatcher thread, and a busy client or a
        /// non-AppCadMasterClient appMaster makes the button do nothing.
        /// </summary>
        public void OnButtonNewIssue()
        {
            if (!(DorviLin.ServiceClient.Singleton.appMaster is DorviLin.AppCadMasterClient client)) return;
            if (client.isCmdBusy) return;
            client.RequestGetSwitchbackLink(switchbackLink =>
            {
                // The link callback may run on a different thread, and TryCreateNewIssueRequest
                // reads the active view and selection through the Revit API, so it is marshalled
                // through dispatcher.Invoke.
                dispatcher.Invoke(new Action(() =>
                {
                    if (TryCreateNewIssueRequest(switchbackLink, out var issueRequest))
                        client.CommandNewIssueExecuted(issueRequest);
                }));
            });
        }

        #endregion

        /// <summary>
        /// Shows the sheet-selection window for a request from the service: the dialog runs inside
        /// Revit through _viewEvent, and the serialized answer carries the chosen export parameters
        /// plus the cancel and back flags.
        /// </summary>
        public void OnSheets(DorviLin.AppCommon from, byte[] data, Action<byte[]> answer)
        {
            DorviLin.SLog.Write("OnSheets {");

            var args = vim.ExportSheetsDialog.Deserialize(data);

            _viewEvent.Raise((app) => {
                // The log indent pushed here is popped inside the answer callback, so SelectSheets
                // must invoke that callback exactly once on every path, which it does including
                // its error paths.
                amazon.lib.Log.PushIndent(2);
                SelectSheets(args, (exportParams, cancel, prev) =>
                {
                    var ansArgs = new vim.ExportSheetsDialog();
                    ansArgs.export_params = exportParams;
                    ansArgs.is_cancel = cancel;
                    ansArgs.is_prev = prev;
                    amazon.lib.Log.PopIndent();
                    DorviLin.SLog.Write("} OnSheets end");
                    answer(vim.ExportSheetsDialog.SerializeToBytes(ansArgs));
                });
            });
        }
        
        /// <summary>
        /// Reports the newly active view's document to the service as OnOpenDoc; while sheets are
        /// being exported the event only logs, because sheet export activates views and documents
        /// itself and would otherwise flood the service with broadcasts.
        /// </summary>
        private void OnViewActivated(object sender, ViewActivatedEventArgs e)
        {
            var view = e.CurrentActiveView;
            if (_sheetsInProgress)
            {
                DorviLin.SLog.Write("OnViewActivated: " + view.Document.Title + ":'" + (view?.Name ?? "null") + "' ");
                return;
            }

            var docName = CommonUtils.GetDocName(view.Document);
            using (ralveto.Utils.LogStopwatch.New($"OnViewActivated: {docName}:'{view?.Name ?? "null"}' "))
            {
                // The first view activation is the earliest point where a UIApplication is
                // available, so UiApp and CommonUtils.UiApplication are captured here if still
                // unset.
                if (UiApp == null)
                {
                    UiApp = sender as UIApplication;
                    CommonUtils.UiApplication = sender as UIApplication;
                }

                string localPath = null;
                // For cloud (A360) document names a local copy is searched for; when the lookup
                // finds a match, localPath holds it and is sent as file_name instead of the cloud
                // name.
                if (CommonUtils.A360IsPath(docName))
                {
                    CommonUtils.A360SearchingLocalCopyForProject();
                    if (CommonUtils.LinkPathToAbsolutePath.ContainsKey(docName))
                        CommonUtils.LinkPathToAbsolutePath.TryGetValue(docName, out localPath);
                }

                // An empty name falls back to the name recorded when the document was opened, and
                // to "Revit Scene" when the document was never recorded.
                if (string.IsNullOrEmpty(docName))
                {
                    var name = Documents.FirstOrDefault(p => p.Key.Equals(e.CurrentActiveView.Document)).Value ?? "Revit Scene";
                    _appMaster.PostAsBroadcast(new vim.SMarkerApi
                    {
                        code = vim.SMarkerApi.Code.OnOpenDoc,
                        file_name = name,
                        model_name = name,
                        result = 0
                    });
                }
                else
                {
                    _appMaster.PostAsBroadcast(new vim.SMarkerApi
                    {
                        code = vim.SMarkerApi.Code.OnOpenDoc,
                        file_name = string.IsNullOrEmpty(localPath) ? docName : localPath,
                        model_name = docName,
                        result = 0
                    });
                }
            }
        }
        /// <summary>
        /// Broadcasts a newly created document with OnCreateDoc, using its name for both file and
        /// model name.
        /// </summary>
        private void OnDocumentCreated(object sender, Autodesk.Revit.DB.Events.DocumentCreatedEventArgs e)
        {
            var docName = CommonUtils.GetDocName(e.Document);
            DorviLin.SLog.Write("OnDocumentCreated: {0}", docName);
            _appMaster.PostAsBroadcast(new vim.SMarkerApi
            {
                code = vim.SMarkerApi.Code.OnCreateDoc,
                file_name = docName,
                model_name = docName,
                result = 0
            });
        }

        /// <summary>
        /// Opened documents are also broadcast as OnCreateDoc; for a workshared document the model
        /// name is the central model's user-visible path, so local copies of the same central model
        /// report the same model name.
        /// </summary>
        private void OnDocumentOpened(object sender, Autodesk.Revit.DB.Events.DocumentOpenedEventArgs e)
        {
            if (e.Document == null)
                return;

            var docName = CommonUtils.GetDocName(e.Document);
            ModelPath centralModelPath = null;
            // Reading the central path can throw for some documents; the exception is swallowed
            // and the model name then falls back to the document name.
            try {
                if (e.Document.IsWorkshared) {
                    centralModelPath = e.Document.GetWorksharingCentralModelPath();
                }
            }
            catch (Exception) {
                // ignored
            }
            var modelName = (centralModelPath is null) ? docName: ModelPathUtils.ConvertModelPathToUserVisiblePath(centralModelPath);

            DorviLin.SLog.Write("OnDocumentOpened: {0}, Model Name: {1}", docName, modelName);
            // Logged before this check so documents opened during sheet export still appear in the
            // log, but they are neither recorded in Documents nor broadcast.
            if (_sheetsInProgress)
                return;

            if (!Documents.ContainsKey(e.Document))
                Documents.Add(e.Document, docName);

            _appMaster.PostAsBroadcast(new vim.SMarkerApi
            {
                code = vim.SMarkerApi.Code.OnCreateDoc,
                file_name = docName,
                model_name = modelName,
                result = 0
            });
        }
        /// <summary>
        /// Keeps the name for OnDocumentClosed and removes the document from the name cache so a
        /// reused Document object is not given a stale name.
        /// </summary>
        private void OnDocumentClosing(object sender, Autodesk.Revit.DB.Events.DocumentClosingEventArgs e)
        {
            var docName = CommonUtils.GetDocName(e.Document);
            DorviLin.SLog.Write("OnDocumentClosing: {0}", docName);
            _currentClosingDocPath = docName;
            CommonUtils.RemoveDocFromNameCache(e.Document);
        }
        /// <summary>
        /// Only a successful close is broadcast; a cancelled or failed close leaves the service
        /// thinking the document is still open, which matches Revit's state.
        /// </summary>
        private void OnDocumentClosed(object sender, Autodesk.Revit.DB.Events.DocumentClosedEventArgs e)
        {
            if (_sheetsInProgress)
                return;
            if (e.Status.Equals(Autodesk.Revit.DB.Events.RevitAPIEventStatus.Succeeded))
            {
                DorviLin.SLog.Write("OnDocumentClosed: {0}", _currentClosingDocPath);
                _appMaster.PostAsBroadcast(new vim.SMarkerApi
                {
                    code = vim.SMarkerApi.Code.OnCloseDoc,
                    file_name = _currentClosingDocPath,
                    model_name = _currentClosingDocPath,
                    result = 0
                });
            }
        }

        /// <summary>
        /// Enabling worksharing changes how the document is named, so the cached name is dropped
        /// first and the fresh name is broadcast as an OnDocumentSavedAs rename from the old name;
        /// OnIdling subscribes this handler.
        /// </summary>
        private void OnDocumentWorkSharedEnabled(Object sender, Autodesk.Revit.DB.Events.DocumentWorksharingEnabledEventArgs e)
        {
            CommonUtils.RemoveDocFromNameCache(e.GetDocument());
            var docName = CommonUtils.GetDocName(e.GetDocument());
            if (UiApp == null)
            {
                UiApp = sender as UIApplication;
                CommonUtils.UiApplication = sender as UIApplication;
            }

            string localPath = null;
            if (CommonUtils.A360IsPath(docName))
            {
                CommonUtils.A360SearchingLocalCopyForProject();
                if (CommonUtils.LinkPathToAbsolutePath.ContainsKey(docName))
                    CommonUtils.LinkPathToAbsolutePath.TryGetValue(docName, out localPath);
            }

            // The log line shows "local path not found" whenever no local copy was resolved,
            // including for documents that are not cloud paths at all.
            DorviLin.SLog.Write($"OnDocumentWorksharedEnabled: {docName} -> {localPath ?? "local path not found"}");
            _appMaster.PostAsBroadcast(new vim.SMarkerApi
            {
                code = vim.SMarkerApi.Code.OnDocumentSavedAs,
                file_name_prev = docName,
                file_name = string.IsNullOrEmpty(localPath) ? docName : localPath,
                model_name = docName,
                result = 0
            });
        }
        /// <summary>
        /// Same flow as the worksharing handler, but the previous name comes from e.OriginalPath,
        /// so the service can match the old file to the renamed one.
        /// </summary>
        private void OnDocumentSavedAs(object sender, Autodesk.Revit.DB.Events.DocumentSavedAsEventArgs e)
        {
            CommonUtils.RemoveDocFromNameCache(e.Document);
            var docName = CommonUtils.GetDocName(e.Document);
            if (UiApp == null)
            {
                UiApp = sender as UIApplication;
                CommonUtils.UiApplication = sender as UIApplication;
            }

            string localPath = null;
            if (CommonUtils.A360IsPath(docName))
            {
                CommonUtils.A360SearchingLocalCopyForProject();
                if (CommonUtils.LinkPathToAbsolutePath.ContainsKey(docName))
                    CommonUtils.LinkPathToAbsolutePath.TryGetValue(docName, out localPath);
            }

            DorviLin.SLog.Write("OnDocumentSavedAs: {0} -> {1}", e.OriginalPath, docName);
            _appMaster.PostAsBroadcast(new vim.SMarkerApi
            {
                code = vim.SMarkerApi.Code.OnDocumentSavedAs,
                file_name_prev = e.OriginalPath,
                file_name = string.IsNullOrEmpty(localPath) ? docName : localPath,
                model_name = docName,
                result = 0
            });
        }
        public void ExitApp(bool isOk)
        {
        }

        /// <summary>
        /// Returns true, after a warning box, when there is no active document or it has never been
        /// saved (empty PathName); any exception while checking also returns true but without a
        /// message.
        /// </summary>
        private bool IsDocumentUnsaved()
        {
            try
            {
                if (UiApp.ActiveUIDocument == null || string.IsNullOrEmpty(UiApp.ActiveUIDocument.Document.PathName))
                {
                    System.Windows.Forms.MessageBox.Show(string.Format(LocResources.Resources.Warning_UntitledProject, "revit"), @"Evvirel Warning", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                    return true;
                }
            }
            catch (Exception)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// The active document's name is captured at click time so OnExport can refuse to run if
        /// the user switches documents before the export request comes back.
        /// </summary>
        public void OnButtonExport()
        {
            if (IsDocumentUnsaved())
                return;

            _documentForExport = _appMaster.documentActive;
            (DorviLin.ServiceClient.Singleton.appMaster as DorviLin.AppCadMasterClient)?.CmdExport(null);
        }
        private string _documentForExport;

        /// <summary>
        /// Stored settings are read by TrySetCamera and SetSectionBox when a BCF viewpoint is
        /// applied; until this is called both treat BCF as "camera position not used" and size
        /// multiplier 1.
        /// </summary>
        public void OpBcfSettings(float bcfSectionBoxSizeMultiplicator, bool useCameraPositionFromBcfEnabled)
        {
            _bcfSettings = new BcfSettings
            {
                BcfSectionBoxSizeMultiplicator = bcfSectionBoxSizeMultiplicator,
                UseCameraPositionFromBcfEnabled = useCameraPositionFromBcfEnabled
            };
        }

        /// <summary>
        /// Answers with the active project location measured at the internal origin; when there is
        /// no document or no active location, answer is never called.
        /// </summary>
        private void OpProjectLocation(Action<vim.SMarkerApi> answer)
        {
            var revitApp = UiApp;
            if (revitApp?.ActiveUIDocument?.Document == null)
                return;

            var document = revitApp.ActiveUIDocument.Document;
            if (document.ActiveProjectLocation == null)
                return;

            var originInt = new XYZ(0, 0, 0);
            var position = document.ActiveProjectLocation.GetProjectPosition(originInt);
            var position5 = new vim.MProjectLocation()
            {
                EastWest = position.EastWest,
                NorthSouth = position.NorthSouth,
                Angle = position.Angle,
                Elevation = position.Elevation
            };
            answer(new vim.SMarkerApi()
            {
                code = vim.SMarkerApi.Code.OnGetProjectLocation,
                project_location = position5,
                result = 0
            });
        }

        /// <summary>
        /// Set by NightExport; while true, OnDialogBoxShowing auto-answers the long list of known
        /// dialogs so an unattended run never stops at a prompt.
        /// </summary>
        private bool _unresolvedReferences;
        /// <summary>
        /// JSON text that NightExport parses into vim.ExportNightEnv.
        /// </summary>
        private string _envVar;
        /// <summary>
        /// True while Export is collecting docs and exporting sheets; document and view event
        /// handlers return early while it is set.
        /// </summary>
        private bool _sheetsInProgress;
        /// <summary>
        /// One-shot handler: it unsubscribes itself on the first idle tick, which is the first
        /// moment a UIApplication is available for the worksharing-enabled subscription, logs
        /// loaded add-ins and, for a night run, schedules StartNightExport.
        /// </summary>
        private void OnIdling(object sender, IdlingEventArgs e)
        {
            DorviLin.SLog.Write("OnIdling");
            CommonUtils.UiApplication = sender as UIApplication;
            CommonUtils.UiApplication.Application.DocumentWorksharingEnabled += OnDocumentWorkSharedEnabled;
            if (_uiControlledApplication != null)
                _uiControlledApplication.Idling -= OnIdling;

            using (ralveto.Utils.LogStopwatch.New("loaded apps:", null, true, false))
            {
                foreach (var application in CommonUtils.UiApplication.LoadedApplications)
                {
                    var path = application.GetType().Assembly.ToString();
                    var fileLocation = application.GetType().Assembly.Location;

                    // Add-ins loaded from outside Revit's own directory are logged with their file
                    // location; built-in ones only with their assembly name.
                    if (!fileLocation.StartsWith(AppDomain.CurrentDomain.BaseDirectory))
                        amazon.lib.Log.Write(path + " " + fileLocation);
                    else
                        amazon.lib.Log.Write(path ?? "");
                }
            }
            if (!CommonUtils.IsNightExport)
                return;
            var d = MarkersApp.Instance.dispatcher;
            // call Start outside Idling handler
            d.BeginInvoke(DispatcherPriority.Normal, new Action(InternalInstance.StartNightExport));
        }

        /// <summary>
        /// Runs the night export through its RevitEvent so it executes in API context; any
        /// exception is logged and then ends the Revit process with the message recorded for the
        /// caller.
        /// </summary>
        internal void StartNightExport()
        {
            _nightExportStartEvent.Raise(app =>
            {
                try
                {
                    using (new ralveto.Utils.LogStopwatch("StartNightExport from OnIdling", null, false))
                    {
                        NightExport(CommonUtils.UiApplication.Application);
                    }
                }
                catch (Exception exception)
                {
                    amazon.lib.Log.WriteError(nameof(StartNightExport), exception);
                    ExitFromRevit(exception.Message);
                }
            });
        }

        /// <summary>
        /// Prepares for an unattended run before opening anything: dialog auto-answers on, popup
        /// suppression from the env, a fresh window hook, links operation off and macro security
        /// set, then opens and activates the project described by env.
        /// </summary>
        private void NightExport(Autodesk.Revit.ApplicationServices.Application application)
        {
            _unresolvedReferences = true;
            QuitOpeningWorksetsDialog = true;
            var app = new UIApplication(application);
            var env = JsonMapper.ToObject<vim.ExportNightEnv>(_envVar);
            RevitToBeldelin.WindowInterceptor.HookManager.m_force_suppress_enabled = env.suppress_popups;
            CommonUtils.UiApplication = app;
            CommonUtils.HookManager = new RevitToBeldelin.WindowInterceptor.HookManager();
            CommonUtils.LinksOperation(false);
            UIMacroManager.SetUIDocumentMacroSecurityOptions(app, UIDocumentMacroOptions.DefaultLevel_Yes);

            // When specific worksets are requested, opening is attempted a second time after an
            // exception; if either attempt leaves no active document, the process is told to exit.
            if (env.worksetUUIDs != null && env.worksetUUIDs.Count > 0)
            {
                using (new ralveto.Utils.LogStopwatch("Open night project"))
                using (new ralveto.Utils.LogStopwatch("GetUserWorksetInfo"))
                {
                    try
                    {
                        RevitToBeldelin.Sheets.SheetUtils.OpenAndActivate(env, app);
                        if (app.ActiveUIDocument == null)
                        {
                            ExitFromRevit("Can't open the project: " + env.path);
                        }
                    }
                    catch (Exception ex)
                    {
                        amazon.lib.Log.Write("Exception occurred during GetUserWorksetInfo: {0}", ex);
                        RevitToBeldelin.Sheets.SheetUtils.OpenAndActivate(env, app);
                        if (app.ActiveUIDocument == null)
                        {
                            ExitFromRevit("Can't open the project: " + env.path);
                        }
                    }
                }
            }
            else if (RevitToBeldelin.Sheets.SheetUtils.OpenAndActivate(env, app) == null)
            {
                ExitFromRevit("Can not open and activate document. Exit");
            }


            // An optional env.view_uuid names a 3D view to activate after opening; anything other
            // than a View3D is only logged.
            if (string.IsNullOrEmpty(env.view_uuid))
                return;

            if (app.ActiveUIDocument?.Document == null)
                return;

            var uiDocument = app.ActiveUIDocument;

            if (!(uiDocument.Document.GetElement(env.view_uuid) is View3D view3d))
            {
                DorviLin.SLog.Write("Set Active View: not found");
                return;
            }

            uiDocument.RequestViewChange(view3d);
            uiDocument.RefreshActiveView();
        }

        /// <summary>
        /// Common exit path for unattended runs: removes the window hook, writes the error to an
        /// export state file in the log directory, hands the active document to
        /// CommonUtils.RelinquishDocument, then posts WM_CLOSE to the main window. Failures are
        /// only logged.
        /// </summary>
        private void ExitFromRevit(string errorMessage)
        {
            try
            {
                if (CommonUtils.HookManager != null)
                    CommonUtils.HookManager.UnHook();

                if (!string.IsNullOrEmpty(errorMessage))
                    new vimexp.ExportStateFile(ralveto.Utils.MakeLogDirPath()).SetErrorMessage(errorMessage);
                if (UiApp?.ActiveUIDocument != null)
                    CommonUtils.RelinquishDocument(UiApp.ActiveUIDocument.Document);
                SendMessage(Process.GetCurrentProcess().MainWindowHandle, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
            }
            catch (Exception e)
            {
                DorviLin.SLog.Write(e.ToString());
            }
        }

        public static void OnButtonNightExport()
        {
            (DorviLin.ServiceClient.Singleton.appMaster as DorviLin.AppCadMasterClient)?.CmdNight(null);
        }

        /// <summary>
        /// Answers Revit dialogs programmatically according to the current flags; each override
        /// picks the button Revit should behave as if clicked, and dialogs not matched here are
        /// shown normally.
        /// </summary>
        private void OnDialogBoxShowing(object sender, DialogBoxShowingEventArgs e)
        {
            var taskDialogArgs = e as TaskDialogShowingEventArgs;
            // The whole block below only runs during night export; dialog ids are compared exactly
            // except for a few matched with Contains, and dialogs without an id are matched by
            // their English message text.
            if (_unresolvedReferences)
            {
                if (e.DialogId != null)
                    DorviLin.SLog.Write("OnDialogBoxShowing: {0}", e.DialogId);

                if (string.IsNullOrEmpty(e.DialogId) && taskDialogArgs != null && taskDialogArgs.Message.Contains("The linked model could not be found"))
                {
                    e.OverrideResult((int)TaskDialogResult.Ok);
                    return;
                }
                if (string.Equals(e.DialogId, "TaskDialog_Graphics_Options_Cannot_Use_Hardware_Acceleration"))
                {
                    e.OverrideResult((int)TaskDialogResult.Close);
                    return;
                }
                if (string.Equals(e.DialogId, "Dialog_LinkTopography"))
                {
                    e.OverrideResult((int)TaskDialogResult.Close);
                    return;
                }
                if (string.Equals(e.DialogId, "Dialog_Revit_DocWarnDialog"))
                {
                    e.OverrideResult((int)TaskDialogResult.Ok);
                    return;
                }
                if (string.Equals(e.DialogId, "TaskDialog_Virtual_Memory_High_Usage"))
                {
                    e.OverrideResult((int)TaskDialogResult.Close);
                    return;
                }
                if (string.Equals(e.DialogId, "TaskDialog_Project_Not_Saved_Recently"))
                {
                    e.OverrideResult((int)TaskDialogResult.Cancel);
                    return;
                }
                if (e.DialogId != null && e.DialogId.Contains("TaskDialog_Circular_Link_Conflict"))
                {
                    e.OverrideResult((int)TaskDialogResult.Close);
                    return;
                }
                if (string.Equals(e.DialogId, "TaskDialog_External_Resource_Missing_Addins"))
                {
                    e.OverrideResult((int)TaskDialogResult.Close);
                    return;
                }
                if (string.Equals(e.DialogId, "TaskDialog_External_Resource_Missing_Addins_Vendors_Unknown"))
                {
                    e.OverrideResult((int)TaskDialogResult.Close);
                    return;
                }
                // These matches do not return, so a dialog matched here can still receive another
                // override further down, for example TaskDialog_Unresolved_References again under
                // QuitOpeningWorksetsDialog.
                if (string.Equals(e.DialogId, "TaskDialog_Changes_Not_Synchronized_With_Central"))
                    e.OverrideResult((int)TaskDialogResult.CommandLink2);
                if (string.Equals(e.DialogId, "TaskDialog_Unresolved_References"))
                    e.OverrideResult((int)TaskDialogResult.CommandLink2);
                if (e.DialogId != null && e.DialogId.Contains("TaskDialog_Schema_Conflict"))
                {
                    e.OverrideResult((int)TaskDialogResult.CommandLink2);
                    return;
                }
                if (string.Equals(e.DialogId, "TaskDialog_Unsubmitted_Changes"))
                    e.OverrideResult((int)TaskDialogResult.CommandLink1);
                if (string.Equals(e.DialogId, "TaskDialog_Audit_Warning"))
                    e.OverrideResult((int)TaskDialogResult.Yes);
                if (string.Equals(e.DialogId, "TaskDialog_External_Tools_External_Tool_Failure"))
                    e.OverrideResult((int)TaskDialogResult.Close);
                if (string.Equals(e.DialogId, "TaskDialog_External_Tools_Duplicate_ClientId"))
                    e.OverrideResult((int)TaskDialogResult.Close);
                if (string.Equals(e.DialogId, "TaskDialog_Local_File_Incompatible_With_Central_Model"))
                    e.OverrideResult((int)TaskDialogResult.Close);
                if (string.Equals(e.DialogId, "TaskDialog_External_Tools_Duplicate_ClientId"))
                    e.OverrideResult((int)TaskDialogResult.Close);
                if (string.Equals(e.DialogId, "TaskDialog_Missing_Third_Party_Updater"))
                    e.OverrideResult((int)TaskDialogResult.CommandLink1);
                if (string.Equals(e.DialogId, "TaskDialog_Missing_Third_Party_Updaters"))
                    e.OverrideResult((int)TaskDialogResult.CommandLink1);
                if (string.Equals(e.DialogId, "TaskDialog_Default_Family_Template_File_Invalid"))
                    e.OverrideResult((int)TaskDialogResult.Close);
                if (taskDialogArgs != null && string.IsNullOrEmpty(e.DialogId) && taskDialogArgs.Message.Contains("Geometry in the file") && taskDialogArgs.Message.Contains("has extents greater than"))
                    e.OverrideResult((int)TaskDialogResult.Ok);
                if (string.Equals(e.DialogId, "TaskDialog_Elements_Lost_On_Import"))
                    e.OverrideResult((int)TaskDialogResult.Close);
            }

            // Applies in every mode, not only night export.
            if (string.Equals(e.DialogId, "TaskDialog_Update_Resources"))
            {
                e.OverrideResult((int)TaskDialogResult.CommandLink1);
                return;
            }

            if (taskDialogArgs != null)
            {
                // Declines saving when Revit asks during night export so an automated run does not
                // write to the opened model.
                if (taskDialogArgs.DialogId.Equals("TaskDialog_Save_File") && _unresolvedReferences)
                {
                    taskDialogArgs.OverrideResult((int)TaskDialogResult.No);
                    return;
                }
                if (QuitOpeningWorksetsDialog && taskDialogArgs.DialogId.Equals("TaskDialog_Unresolved_References"))
                {
                    taskDialogArgs.OverrideResult((int)TaskDialogResult.Cancel);
                    return;
                }
            }

            // Cancels the worksets dialog shown while opening a workshared model, so the model
            // opens without the user choosing worksets.
            if (QuitOpeningWorksetsDialog && string.Equals(e.DialogId, "Dialog_Revit_Partitions"))
            {
                e.OverrideResult((int)TaskDialogResult.Cancel);
                return;
            }

            // Reached by any dialog not handled above, so while the flag is set every such dialog
            // is answered Ok regardless of its id.
            if (IgnoreIncompatiblePrinterSettingMessage)
            {
                e.OverrideResult((int)TaskDialogResult.Ok);
                return;
            }

            if (!IgnorePrintingSettingsChangedForShadedViewsMessage)
                return;
            if (taskDialogArgs == null)
                return;
            if (!taskDialogArgs.DialogId.Equals("TaskDialog_Printing_Setting_Changed_For_Shaded_Views"))
                return;
            taskDialogArgs.OverrideResult((int)TaskDialogResult.Ok);
        }

        /// <summary>
        /// Converts a GDI bitmap into a WPF BitmapSource by way of an HBITMAP, with no cropping and
        /// default size options.
        /// </summary>
        private static System.Windows.Media.Imaging.BitmapSource LoadBitmap(System.Drawing.Bitmap source)
        {
            return System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(source.GetHbitmap(), IntPtr.Zero, System.Windows.Int32Rect.Empty, System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
        }

        #region Switchback

        /// <summary>
        /// Builds the issue request in a fixed order: validate the active view, refresh project
        /// locations, attach the positioning transform if the link asks for one, fill snapshot and
        /// selection, then add camera or sheet data according to the kind of view. Returns false
        /// only for the two validation failures.
        /// </summary>
        private bool TryCreateNewIssueRequest(vim.SwitchbackLink switchbackLink, out vim.Switchback.ToIssue_Request result)
        {
            DorviLin.SLog.Write($"CreateNewIssueRequest");
            result = null;

            var revitApp = UiApp;
            var uiDocument = revitApp?.ActiveUIDocument;
            var document = uiDocument?.Document;

            if (document == null)
            {
                DorviLin.SLog.Write($"TryCreateNewIssueRequest uiApp?.ActiveUIDocument?.Document == null. cancel");
                return false;
            }

            var activeView = document.ActiveView;
            // Views that cannot be printed and view templates are rejected; this admits 2D and 3D
            // model views and sheets but excludes, for example, browser-only views.
            if (activeView == null || !activeView.CanBePrinted || activeView.IsTemplate)
            {
                DorviLin.SLog.Warning("TryCreateNewIssueRequest You must be in a 2D or 3D view to create a new issue. cancel");
                return false;
            }

            UpdateVimProjectLocation();

            amazon.lib.Log.Write("Selected SwitchbackLink type: " + switchbackLink.Type);
            // Only Positioning links get a world-to-local transform; for other link types, or if
            // the transform cannot be computed, WorldToLocal is left as received.
            if (switchbackLink.Type == vim.SwitchbackLink.LinkType.Positioning && TryGetPositioningTransform((vim.PositioningType)switchbackLink.Positioning, out var positioningTransform))
            {
                switchbackLink.WorldToLocal = positioningTransform;
                amazon.lib.Log.Write($"Successfully got transform: {positioningTransform}");
            }

            result = new vim.Switchback.ToIssue_Request
            {
                CadHostAppId = (int)vim.HostApp.Id.Revit,
                Guid = Guid.NewGuid().ToString(),
                Version = 1,
                Snapshot = CommonUtils.GetSnapshot(uiDocument, document),
                VisualOperations = CreateVisualOperations(uiDocument, switchbackLink),
                SwitchbackLink = switchbackLink
            };

            if (activeView is View3D view3D)
            {
                ProcessView3D(uiDocument, view3D, ref result);
                return true;
            }

            if (activeView is ViewSheet viewSheet)
            {
                ProcessViewSheet(viewSheet, null, ref result);
                return true;
            }

            // A plain view that is placed on a sheet is reported through that sheet, with the view
            // passed along so its zoom can be mapped into sheet coordinates.
            if ((viewSheet = FindViewSheet(document, activeView)) != null)
            {
                ProcessViewSheet(viewSheet, activeView, ref result);
                return true;
            }

            ProcessView(activeView, ref result);
            return true;
        }

        /// <summary>
        /// Turns a (link data, element id) pair into a LIILS selection item that identifies the
        /// element for the receiving side.
        /// </summary>
        private readonly Evvirel.LIILS.ISelectionStorageItemLIILSProviderFactory<RevitToBeldelin.LIILS.SwitchbackLinkData, ElementId> _liilsFactory = new RevitToBeldelin.LIILS.ProviderFactory();

        /// <summary>
        /// Packs the current selection into one VisualOperation holding one Add condition whose
        /// storage slot carries the serialized LIILS items, their count and a hash of the bytes;
        /// returns null when nothing is selected or any step throws.
        /// </summary>
        private List<vim.SearchProto.VisualOperation> CreateVisualOperations(
            UIDocument uiDocument,
            vim.SwitchbackLink switchbackLink)
        {
            try
            {
                var selectedIds = uiDocument.Selection.GetElementIds();
                if (selectedIds == null || selectedIds.Count == 0)
                    return null;

                var sceneIdData = new RevitToBeldelin.LIILS.SwitchbackLinkData(switchbackLink);
                // Select is lazy, so each element is converted when ToList runs inside the
                // serialize call; a conversion failure there is caught below and yields null.
                var selection = selectedIds.Select(element => _liilsFactory.From(sceneIdData, element).Get());
                var bytes = vim.SearchProto.SelectionStorageItemsLIILS.SerializeToBytes(new vim.SearchProto.SelectionStorageItemsLIILS { items = selection.ToList() });

                var result = new List<vim.SearchProto.VisualOperation>
                {
                    new vim.SearchProto.VisualOperation
                    {
                        selection = new vim.SearchProto.SmartSelectionCondition
                        {
                            items = new List<vim.SearchProto.Condition>
                            {
                                new vim.SearchProto.Condition
                                {
                                    selection_cond = new vim.SearchProto.SelectionCondition
                                    {
                                        operaion = (int)vim.SearchProto.SelectionCondition.OperationEnum.Add,
                                        storage_slot = new vim.SearchProto.SelectionStorageSlot
                                        {
                                            storage_format = (int)vim.SearchProto.SelectionStorageSlot.FormatEnum.LIILS,
                                            count = selectedIds.Count,
                                            storage = bytes,
                                            storage_hash = (long)vim.Hash.Long(bytes)
                                        }
                                    }
                                }
                            }
                        }
                    }
                };

                return result;
            }
            catch (Exception e)
            {
                DorviLin.SLog.Write("{0}", e);
                return null;
            }
        }

        /// <summary>
        /// Returns false only when there is no active document; otherwise computes the model's
        /// absolute location for the requested positioning type from the document's base points.
        /// </summary>
        private bool TryGetPositioningTransform(vim.PositioningType type, out vim.Transform_d transform)
        {
            transform = null;
            var document = UiApp?.ActiveUIDocument?.Document;
            if (document == null)
            {
                DorviLin.SLog.Write($"TryGetPositioningTransform uiApp?.ActiveUIDocument?.Document == null. cancel");
                return false;
            }
            transform = ralveto.Utils.GetModelAbsoluteLocation(CommonUtils.GetModelBasePoints(document), type);
            return true;
        }

        /// <summary>
        /// All three slots are cleared first so a missing document leaves nulls instead of values
        /// from a previous document.
        /// </summary>
        private void UpdateVimProjectLocation()
        {
            _projectLocations[0] = null;
            _projectLocations[1] = null;
            _projectLocations[2] = null;
            var doc = UiApp?.ActiveUIDocument?.Document;
            if (doc == null)
                return;

            var position = CommonUtils.GetProjectPosition(doc);
            if (position != null)
            {
                _projectLocations[0] = new vim.ProjectLocation(position.EastWest, position.NorthSouth, position.Angle, position.Elevation);
            }

            _projectLocations[1] = new vim.ProjectLocation(0, 0, 0, 0);

            var basePoint = CommonUtils.GetProjectBasePoint(doc);
            // The base point is negated with zero angle; for example a base point at (10, 20, 3)
            // gives a location of (-10, -20, 0, -3).
            _projectLocations[2] = new vim.ProjectLocation(-basePoint.X, -basePoint.Y, 0, -basePoint.Z);
        }

        /// <summary>
        /// Returns the first sheet, among those CommonUtils.GetDocsSheets collects, whose placed
        /// views include the given view, or null when the view is not placed on any.
        /// </summary>
        private static ViewSheet FindViewSheet(Document document, View activeView)
        {
            var sheets = new List<ViewSheet>();
            CommonUtils.GetDocsSheets(document, sheets, true, null, null);

            return sheets.FirstOrDefault(s => s.GetAllPlacedViews().Contains(activeView.Id));
        }

        /// <summary>
        /// Camera data for a 3D view combines the derived eye position and scale with the mass
        /// center of the selection, which is null when nothing is selected, and adds the view's
        /// section cuts.
        /// </summary>
        private static void ProcessView3D(UIDocument uiDocument, View3D view3D, ref vim.Switchback.ToIssue_Request result)
        {
            var (position, viewToWorldScale) = GetPositionAndViewToWorldScale(uiDocument, view3D);

            var selectedIds = uiDocument.Selection.GetElementIds();
            var massCenter = GetMassCenter(uiDocument.Document, view3D, selectedIds);
            result.Camera = CommonUtils.GetCameraTransform(view3D, position, viewToWorldScale, massCenter);
            result.SectionCuts = CommonUtils.GetSectionCuts(view3D);
        }

        /// <summary>
        /// Perspective views return their origin and a scale of 0. For orthographic views the scale
        /// is half the visible height, and the position is moved from the zoom center to just in
        /// front of the nearest surface found by ray casts spreading outward from the screen
        /// center.
        /// </summary>
        private static (XYZ position, float viewToWorldScale) GetPositionAndViewToWorldScale(UIDocument uiDocument, View3D view3D)
        {
            if (view3D.IsPerspective)
                return (view3D.Origin, 0);

            var corners = CommonUtils.GetActiveUiView(uiDocument).GetZoomCorners();
            var point = 0.5 * (corners[0] + corners[1]);
            var diag = corners[1] - corners[0];
            var forwardVec = view3D.ViewDirection;
            var rightVec = view3D.RightDirection * diag.DotProduct(view3D.RightDirection);
            var upVec = view3D.UpDirection * diag.DotProduct(view3D.UpDirection);
            // For example, a zoom rectangle 8 units tall gives a viewToWorldScale of 4, so the
            // later offset of 3 scales is 12 units.
            var viewToWorldScale = (float)(0.5 * upVec.GetLength());

            // A 15 by 15 grid of sample points at sixteenths of the visible rectangle, (h + 1) /
            // 16 for h from 0 to 14; testedPoints stops inner cells from being cast again as the
            // search ring grows.
            var testedPoints = new bool[15, 15];
            var h1 = 8;
            var h2 = 8;

            // The first pass tests only cell (7, 7), which is the exact center; each following
            // pass widens the square by one cell on every side, and the eighth covers all 0 to 14.
            for (var i = 8; i > 0; --i)
            {
                for (var h = h1 - 1; h < h2; ++h)
                for (var k = h1 - 1; k < h2; ++k)
                    if (!testedPoints[h, k])
                    {
                        // Each ray starts 10000 units out along forwardVec and is cast back along
                        // -forwardVec, so it crosses the whole model in front of the sample point.
                        var position = corners[0] + 0.0625 * (h + 1) * rightVec + 0.0625 * (k + 1) * upVec + 10000 * forwardVec;
                        var referenceWithContext = new ReferenceIntersector(view3D).FindNearest(position, -forwardVec);
                        testedPoints[h, k] = true;

                        if (referenceWithContext != null)
                        {
                            var reference = referenceWithContext.GetReference();
                            var distVector = reference.GlobalPoint - point;
                            var depth = forwardVec.DotProduct(distVector);
                            var thick = 3f * viewToWorldScale;
                            // The center point is shifted along forwardVec until it sits 3 scales
                            // beyond the hit surface in that direction.
                            var diffVector = (depth + thick) * forwardVec;

                            point += diffVector;
                            // Setting both grid indices and i past their limits leaves all three
                            // loops after the first hit; with no hit at all the point stays at the
                            // zoom center.
                            h = h2;
                            k = h2;
                            i = 0;
                        }
                    }

                --h1;
                ++h2;
            }

            return (position: point, viewToWorldScale: viewToWorldScale);
        }
        /// <summary>
        /// Weighted average of the selected elements' bounding-box centers; for a 2x2x2 box
        /// centered at (0,0,0) with weight 8 and a 1x1x1 box at (3,0,0) with weight 1 the result is
        /// (1/3, 0, 0).
        /// </summary>
        private static XYZ GetMassCenter(Document document, View3D view3D, ICollection<ElementId> elementsIds)
        {
            if (elementsIds == null || elementsIds.Count == 0)
                return null;

            XYZ weightedSum = XYZ.Zero;
            double totalWeight = 0.0;

            foreach (var boundingBox in elementsIds.Select(id => GetBoundingBox(document, view3D, id)))
            {
                double mass = GetWeight(boundingBox);
                XYZ center = (boundingBox.Max + boundingBox.Min) / 2.0;

                weightedSum += mass * center;
                totalWeight += mass;
            }

            // A total weight of 0.1 or less is replaced by 0.1 as the divisor, which keeps
            // near-zero weights from producing huge or infinite coordinates.
            return Math.Abs(totalWeight) > 0.1 ? weightedSum / totalWeight : weightedSum / 0.1;
        }
        private static BoundingBoxXYZ GetBoundingBox(Document document, View3D view3D, ElementId elementId)
        {
            var element = document.GetElement(elementId);
            return element.get_BoundingBox(view3D);
        }
        /// <summary>
        /// Weight is the volume; for flat or linear boxes it falls back to the first non-zero face
        /// area or edge length times 0.1, and a point-like box weighs 1. A 4x2x0 box, for instance,
        /// has volume 0 and weighs 4*2*0.1 = 0.8.
        /// </summary>
        private static double GetWeight(BoundingBoxXYZ boundingBox)
        {
            var size = boundingBox.Max - boundingBox.Min;

            var weight = new List<double>
            {
                size.X * size.Y * size.Z,
                size.X * size.Y * 0.1,
                size.X * size.Z * 0.1,
                size.Y * size.Z * 0.1,
                size.X * 0.1,
                size.Y * 0.1,
                size.Z * 0.1
            }.FirstOrDefault(w => w != 0);
            if (weight == 0)
                return 1;
            return weight;
        }

        /// <summary>
        /// Describes the issue position on a sheet: sheet identity is always set first, then the
        /// viewport under the zoom center (or the viewport holding the selected view) supplies a
        /// relative marker position and a zoom ratio, and the camera is derived from that viewport.
        /// </summary>
        private void ProcessViewSheet(ViewSheet viewSheet, View selectedView, ref vim.Switchback.ToIssue_Request result)
        {
            if (viewSheet.Outline == null)
                return;
            
            var sheet = new vim.SMarker.Sheet
            {
                name = GetValidFileName(viewSheet.Name),
                number = viewSheet.SheetNumber,
                id = viewSheet.Id.IntegerValue,
                guid = CommonUtils.GetSheetUuidEx(viewSheet)
            };
            // Assigned before the early returns so that a sheet without a usable viewport still
            // carries its name, number and ids.
            result.Sheet = sheet;

            if (selectedView != null && selectedView.CropBox == null)
                return;

            var uiView = CommonUtils.GetActiveUiView(UiApp.ActiveUIDocument);
            var corners = uiView.GetZoomCorners();
            var uiViewCenter = (corners[0] + corners[1]) / 2;
            var isSheetView = selectedView == null;
            // On a sheet itself the viewport is chosen by the zoom center; for a view opened on
            // its own the viewport is the first one on the sheet that shows that view.
            var viewport = isSheetView ? CommonUtils.GetFocusedViewport(viewSheet, uiViewCenter) : CommonUtils.GetFirstCompatibleViewport(viewSheet, selectedView.Id);
            if (viewport == null)
                return;
            
            sheet.portId = viewport.UniqueId;
            var viewportOutline = viewport.GetBoxOutline();
            var minPoint = viewportOutline.MinimumPoint;
            var maxPoint = viewportOutline.MaximumPoint;

            // A view opened on its own has its zoom center in model coordinates; it is moved into
            // the crop box frame, projected onto the view's right and up axes and divided by the
            // view scale to get paper distances.
            if (!isSheetView)
            {
                uiViewCenter -= selectedView.CropBox.Transform.Origin;
                uiViewCenter = new XYZ(uiViewCenter.DotProduct(selectedView.RightDirection), uiViewCenter.DotProduct(selectedView.UpDirection), 0);
                uiViewCenter /= selectedView.Scale;
                // When the view is not being edited through its viewport, the paper offset is
                // taken relative to the view outline's center and then placed at the viewport box
                // center, giving a point in sheet coordinates.
                if (!ForUi.ActiveViewIsViewPort(selectedView.Document))
                {
                    var outline = selectedView.Outline;
                    var halfCenter = (outline.Max + outline.Min) / 2;
                    uiViewCenter -= new XYZ(halfCenter.U, halfCenter.V, 0);
                    uiViewCenter += (minPoint + maxPoint) / 2;
                }
            }
            
            var viewLowerLeftCorner = XYZ.Zero;
            var viewSize = (maxPoint - minPoint);
            var diff = (uiViewCenter - minPoint);
            // With the zero lower-left corner this is a plain normalization: a viewport from (1,1)
            // to (3,2) with center (2,1.5) gives a marker of (0.5, 0.5).
            var rel = new XYZ((diff.X - viewLowerLeftCorner.X) / (viewSize.X - viewLowerLeftCorner.X), (diff.Y - viewLowerLeftCorner.Y) / (viewSize.Y - viewLowerLeftCorner.Y), 0);
            sheet.viewMarker = new vim.SMarker.Vector2
            {
                x = (float)rel.X,
                y = (float)rel.Y
            };

            var corner1 = corners[1];
            var corner0 = corners[0];
            var zoomSize = corner1 - corner0;

            double h;
            if (!isSheetView)
            {
                zoomSize /= selectedView.Scale;
                h = zoomSize.DotProduct(selectedView.UpDirection);
            }
            else
            {
                h = zoomSize.Y;
            }

            // Ratio of viewport height to visible height; for example a viewport 10 units tall
            // with 5 units visible gives viewScale 2.
            sheet.viewScale = (float)(viewSize.Y / h);
            CommonUtils.CalculateCameraByViewport(UiApp, result, viewport, rel);
            amazon.lib.Log.Write("Fill camera, viewMarker and viewScale from viewport " + sheet.portId);
            result.Sheet = sheet;
        }

        /// <summary>
        /// Replaces every invalid path character and also '/', '\', ':' and '.' with '-', so
        /// "A.1/B" becomes "A-1-B"; Replace changes every occurrence of a found character at once,
        /// and the scan continues from the found index.
        /// </summary>
        private static string GetValidFileName(string name)
        {
            var result = name;
            var replaceChars = "/\\:.".ToCharArray();
            var invalidChars = Path.GetInvalidPathChars().Concat(replaceChars).ToArray();
            int index = 0;
            while ((index = result.IndexOfAny(invalidChars, index)) >= 0)
                result = result.Replace(result[index], '-');
            return result;
        }

        /// <summary>
        /// Builds a projective camera and a six-plane section box from a 2D view's crop box; image
        /// views get neither. The camera height comes from the generating level plus, for plans,
        /// the cut plane offset.
        /// </summary>
        private static void ProcessView(View view, ref vim.Switchback.ToIssue_Request request)
        {
            if (view is ImageView)
                return;

            var min = view.CropBox.Min;
            var halfPoint = (view.CropBox.Max + min) / 2;
            double? elevation = view.GenLevel?.ProjectElevation;

            if (view is ViewPlan viewPlan)
            {
                var viewRange = viewPlan.GetViewRange();
                if (viewRange != null)
                {
                    // A plan without a generating level uses the cut plane offset alone as its
                    // elevation.
                    if (!elevation.HasValue)
                        elevation = viewRange.GetOffset(PlanViewPlane.CutPlane);
                    else
                        elevation += viewRange.GetOffset(PlanViewPlane.CutPlane);

                }
            }

            var transform = view.CropBox.Transform;
            var cameraPos = transform.OfPoint(halfPoint);
            // Without an elevation, target and camera both start at the crop box's intersection
            // along the view direction; with one, both start above the crop center at that
            // elevation.
            var target = elevation == null
                ? CommonUtils.GetIntersectionBoxWithViewVector(halfPoint, view.CropBox, view.ViewDirection)
                : new XYZ(cameraPos.X, cameraPos.Y, elevation.Value);
            
            cameraPos = elevation == null
                ? CommonUtils.GetIntersectionBoxWithViewVector(halfPoint, view.CropBox, view.ViewDirection)
                : new XYZ(cameraPos.X, cameraPos.Y, elevation.Value);

            // Backing off by half the crop height over tan(30 degrees) makes a 60 degree field of
            // view span the crop height; a crop 20 units tall moves the camera back about 17.32
            // units.
            cameraPos += view.ViewDirection * (view.CropBox.Max.Y - view.CropBox.Min.Y) / 2 /
                         Math.Tan(60 / 2 * Math.PI / 180);

            var up = view.UpDirection;
            var forward = view.ViewDirection;
            // Positions, up and target are mapped from Revit's (x, y, z) to (-x, z, -y); forward
            // uses the negated mapping, so Forward points opposite to Revit's ViewDirection in the
            // target space.
            request.Camera = new vim.Switchback.CameraSwitchback
            {
                HasTarget = true,
                Type = vim.CameraTransform5.CameraType.Projective,
                Position = new vim.Vector3d
                {
                    x = -cameraPos.X,
                    y = cameraPos.Z,
                    z = -cameraPos.Y
                },
                Forward = new vim.Vector3
                {
                    x = (float)forward.X,
                    y = (float)-forward.Z,
                    z = (float)forward.Y
                },
                Up = new vim.Vector3
                {
                    x = -(float)up.X,
                    y = (float)up.Z,
                    z = -(float)up.Y
                },
                Target = new vim.Vector3d
                {
                    x = -target.X,
                    y = target.Z,
                    z = -target.Y
                },
                FieldOfView = 60,
                ViewToWorldScale = 1
            };

            var boundingBox = new BoundingBoxXYZ
            {
                Max = view.CropBox.Max,
                Min = view.CropBox.Min,
                Transform = transform
            };

            // With an elevation, the box top is clipped to that height, expressed relative to the
            // crop transform's origin.
            if (elevation.HasValue)
            {
                boundingBox.Max = new XYZ(boundingBox.Max.X, boundingBox.Max.Y, elevation.Value - boundingBox.Transform.Origin.Z);
            }

            var sectionCuts = new List<vim.SPlane5>();
            var toBasisX = boundingBox.Transform.BasisX.Normalize();
            sectionCuts.Add(GetSectionBoxPlane(boundingBox, -toBasisX, -boundingBox.Min.X));
            sectionCuts.Add(GetSectionBoxPlane(boundingBox, toBasisX, boundingBox.Max.X));
            var toBasisY = boundingBox.Transform.BasisY.Normalize();
            sectionCuts.Add(GetSectionBoxPlane(boundingBox, -toBasisY, -boundingBox.Min.Y));
            sectionCuts.Add(GetSectionBoxPlane(boundingBox, toBasisY, boundingBox.Max.Y));
            var toBasisZ = boundingBox.Transform.BasisZ.Normalize();
            sectionCuts.Add(GetSectionBoxPlane(boundingBox, -toBasisZ, -boundingBox.Min.Z));
            sectionCuts.Add(GetSectionBoxPlane(boundingBox, toBasisZ, boundingBox.Max.Z));
            request.SectionCuts = sectionCuts;
        }


        /// <summary>
        /// The plane normal is the negated basis, and the distance adds the origin's offset along
        /// basis; for basis +X, origin (5,0,0) and magnitude 2 the distance is 7.
        /// </summary>
        private static vim.SPlane5 GetSectionBoxPlane(BoundingBoxXYZ boundingBox, XYZ basis, double magnitude)
        {
            return new vim.SPlane5
            {
                normal = CommonUtils.ToSVector3(-basis, true),
                dist = basis.DotProduct(boundingBox.Transform.Origin) + magnitude
            };
        }

        private BcfSettings _bcfSettings;

        /// <summary>
        /// Applies an incoming camera to a 3D view, skipping with a log entry if any input is null.
        /// Coordinates are mapped back with (x, y, z) to (-x, -z, y), the inverse of the position
        /// mapping ProcessView uses.
        /// </summary>
        private void TrySetCamera(vim.Switchback.CameraSwitchback camera, ICollection<string> atids, View3D view, Document document, bool isBcf)
        {
            if (camera == null)
            {
                amazon.lib.Log.Write("TrySetCamera: camera == null, revoking");
                return;
            }

            if (atids == null)
            {
                amazon.lib.Log.Write("TrySetCamera: atids == null, revoking");
                return;
            }

            if (view == null)
            {
                amazon.lib.Log.Write("TrySetCamera: view == null, revoking");
                return;
            }

            if (document == null)
            {
                amazon.lib.Log.Write("TrySetCamera: document == null, revoking");
                return;
            }

            try
            {
                var pos = camera.Position;
                amazon.lib.Log.Write("TrySetCamera: camera position: [" + JsonMapper.ToJson(pos) + "]");
                var upv = camera.Up;
                var forwardv = camera.Forward;

                var pos2 = new XYZ(-pos.x, -pos.z, pos.y);
                var up2 = new XYZ(-upv.x, -upv.z, upv.y);
                var forward2 = new XYZ(-forwardv.x, -forwardv.z, forwardv.y);

                var os2 = new ViewOrientation3D(pos2, up2, forward2);

                // For BCF viewpoints the transmitted camera is used only when the user enabled it;
                // otherwise the view is oriented around the listed elements instead.
                if (isBcf && (_bcfSettings == null || !_bcfSettings.UseCameraPositionFromBcfEnabled))
                {
                    CommonUtils.SetCameraForBcf(document, view, atids);
                }
                else
                {
                    view.SetOrientation(os2);
                }
            }
            catch (Exception e)
            {
                amazon.lib.Log.WriteError(nameof(TrySetCamera), e);
            }
        }

        /// <summary>
        /// Sets or clears the view's section box from incoming cut planes. Outside BCF a missing
        /// box falls back to an isometric box built from the camera; for BCF there is no fallback
        /// and the box can be scaled about its center.
        /// </summary>
        private void SetSectionBox(IReadOnlyList<vim.SPlane5> sectionCuts, vim.Switchback.CameraSwitchback camera, View3D view, Document document, bool enableSectionBox, bool isBcf)
        {
            if (sectionCuts == null)
            {
                amazon.lib.Log.Write("TrySetSectionBox: sectionCuts == null, revoking");
                return;
            }

            if (camera == null)
            {
                amazon.lib.Log.Write("TrySetSectionBox: camera == null, revoking");
                return;
            }

            if (view == null)
            {
                amazon.lib.Log.Write("TrySetSectionBox: view == null, revoking");
                return;
            }

            if (document == null)
            {
                amazon.lib.Log.Write("TrySetSectionBox: document == null, revoking");
                return;
            }

            try
            {
                // The box is switched off first whenever section boxes are not wanted, before the
                // BCF and non-BCF branches return.
                if (!enableSectionBox)
                {
                    view.IsSectionBoxActive = false;
                }

                if (!isBcf)
                {
                    if (!enableSectionBox)
                    {
                        return;
                    }

                    var box = CreateBoundingBox(sectionCuts, document);
                    if (box == null)
                    {
                        box = CreateIsometricBoundingBox(camera, new XYZ(), new XYZ());
                        if (box == null)
                        {
                            view.IsSectionBoxActive = false;
                            return;
                        }
                    }

                    view.SetSectionBox(box);
                    box.Enabled = true;
                    view.IsSectionBoxActive = true;
                }
                else
                {
                    if (!enableSectionBox)
                    {
                        return;
                    }
                    
                    var box = CreateBoundingBox(sectionCuts, document);
                    if (box == null)
                    {
                        view.IsSectionBoxActive = false;
                        return;
                    }

                    // For example a multiplier of 2 on a box from (0,0,0) to (2,2,2) gives center
                    // (1,1,1) and half-size (2,2,2), so the box becomes (-1,-1,-1) to (3,3,3).
                    var sizeMultiplicator = _bcfSettings?.BcfSectionBoxSizeMultiplicator ?? 1;
                    if (_bcfSettings != null && sizeMultiplicator != 1)
                    {
                        var origin = (box.Max + box.Min) * 0.5;
                        var radius = (box.Max - box.Min) * 0.5 * sizeMultiplicator;
                        box.Max = origin + radius;
                        box.Min = origin - radius;
                    }

                    view.SetSectionBox(box);
                    box.Enabled = true;
                    view.IsSectionBoxActive = true;
                }
            }
            catch (Exception e)
            {
                amazon.lib.Log.WriteError(nameof(SetSectionBox), e);
            }
        }

        /// <summary>
        /// Builds a large box from the camera whose local Y axis follows the horizontal view
        /// direction, turned 45 degrees about Z with its corner at the camera, so its 0 to 10000 X
        /// and Y range spreads out in front of the viewer.
        /// </summary>
        private static BoundingBoxXYZ CreateIsometricBoundingBox(vim.Switchback.CameraSwitchback camera, XYZ posRef, XYZ forwardRef)
        {
            try
            {
                var position = (camera != null) ? new XYZ(-camera.Position.x, -camera.Position.z, camera.Position.y) : posRef;
                var forward = (camera != null) ? new XYZ(-camera.Forward.x, -camera.Forward.z, camera.Forward.y) : forwardRef;

                var forward2d = new XYZ(forward.X, forward.Y, 0).Normalize();

                var basisTransform = Transform.Identity;
                basisTransform.BasisX = forward2d.CrossProduct(XYZ.BasisZ);
                basisTransform.BasisY = forward2d;
                basisTransform.BasisZ = XYZ.BasisZ;

                var transform = Transform.CreateRotation(XYZ.BasisZ, Math.PI / 4) * basisTransform;
                transform.Origin = position;

                var dotZ = XYZ.BasisZ.DotProduct(forward);

                // Looking clearly upward (dotZ above 0.3) keeps only 1 unit below the camera,
                // looking clearly downward keeps 1 unit above; otherwise the box reaches 1000
                // units both ways.
                var min = dotZ > 0.3 ? new XYZ(0, 0, -1) : new XYZ(0, 0, -1000);
                var max = dotZ < -0.3 ? new XYZ(10000, 10000, 1) : new XYZ(10000, 10000, 1000);
                var result = new BoundingBoxXYZ
                {
                    Transform = transform,
                    Max = max,
                    Min = min
                };

                return result;
            }
            catch (Exception e)
            {
                DorviLin.SLog.Write("Error creating section box for issue: {0}", e.ToString());
            }

            return null;
        }

        /// <summary>
        /// A single plane is widened to a full box using the active view's extents; exactly six
        /// planes form a box directly; any other count, or null, gives no box.
        /// </summary>
        private static BoundingBoxXYZ CreateBoundingBox(IReadOnlyList<vim.SPlane5> sectionCuts, Document document)
        {
            if (sectionCuts != null && sectionCuts.Count == 1)
                return CreateBoundingBoxFromPlane(sectionCuts, document);
            if (sectionCuts == null || sectionCuts.Count != 6)
                return null;
            return CreateBoundingBox(sectionCuts);
        }

        /// <summary>
        /// Expects the six planes as opposite pairs at indices 0-1, 2-3 and 4-5 using n·p + d = 0;
        /// the center is half the negated sum of n*d, and each half size is |d_a + d_b| / 2.
        /// </summary>
        private static BoundingBoxXYZ CreateBoundingBox(IReadOnlyList<vim.SPlane5> sectionCuts)
        {
            try
            {
                var normals = new XYZ[6];
                var sizes = new double[6];
                var origin = XYZ.Zero;

                for (int i = 0; i < 6; i++)
                {
                    var p = new vim.Plane3d
                    {
                        normal = sectionCuts[i].normal.ToVector3d(),
                        dist = sectionCuts[i].dist
                    };
                    // For example, Revit-axis normals +X with dist -1 and -X with dist 3 bound x
                    // between 1 and 3; their n*d sum is -4X, so the center is 2X and the half size
                    // |(-1) + 3| / 2 = 1.
                    var normal = new XYZ(-p.normal.x, -p.normal.z, p.normal.y).Normalize();
                    normals[i] = normal;
                    sizes[i] = p.dist;
                    origin += normal * sizes[i];
                }

                origin *= -0.5;

                var xIndex = 0;
                var yIndex = 0;
                var zIndex = 0;

                // Each Revit axis is assigned to the pair whose first normal has the largest
                // component along it; the box is then rotated about Z by the heading of the pair
                // assigned to X.
                for (int i = 1; i < 3; i++)
                {
                    if (Math.Abs(normals[i * 2].X) > Math.Abs(normals[xIndex * 2].X))
                        xIndex = i;

                    if (Math.Abs(normals[i * 2].Y) > Math.Abs(normals[yIndex * 2].Y))
                        yIndex = i;

                    if (Math.Abs(normals[i * 2].Z) > Math.Abs(normals[zIndex * 2].Z))
                        zIndex = i;
                }

                var sizeX = Math.Abs(sizes[xIndex * 2] + sizes[xIndex * 2 + 1]) / 2;
                var sizeY = Math.Abs(sizes[yIndex * 2] + sizes[yIndex * 2 + 1]) / 2;
                var sizeZ = Math.Abs(sizes[zIndex * 2] + sizes[zIndex * 2 + 1]) / 2;
                var angle = Math.Atan2(normals[xIndex * 2].Y, normals[xIndex * 2].X);

                var transform = Transform.CreateRotation(new XYZ(0, 0, 1), angle);
                transform.Origin = origin;

                return new BoundingBoxXYZ
                {
                    Transform = transform,
                    Min = new XYZ(-sizeX, -sizeY, -sizeZ),
                    Max = new XYZ(sizeX, sizeY, sizeZ)
                };
            }
            catch (Exception e)
            {
                DorviLin.SLog.Write("Error creating bounding box: {0}", e.ToString());
            }

            return null;
        }

        /// <summary>
        /// Starts from six planes around everything in the active view and replaces one distance
        /// with the incoming plane's, so one cut becomes a box. The incoming normal is mapped (x,
        /// y, z) to (x, z, -y).
        /// </summary>
        private static BoundingBoxXYZ CreateBoundingBoxFromPlane(IReadOnlyList<vim.SPlane5> sectionCuts, Document document)
        {
            try
            {
                var plane = new vim.Plane3d
                {
                    normal = sectionCuts[0].normal.ToVector3d(),
                    dist = sectionCuts[0].dist
                };
                var normal = new XYZ(plane.normal.x, plane.normal.z, -plane.normal.y).Normalize();
                var planes = CommonUtils.CreatePlanesByBoundingBox(GetActiveVieBBox(document));
                XYZ[] normals = new XYZ[6];
                double[] sizes = new double[6];

                for (int p = 0; p < 6; p++)
                {
                    normals[p] = new XYZ(planes[p].normal.x, planes[p].normal.y, planes[p].normal.z);
                    sizes[p] = planes[p].dist;
                }

                var index = -1;
                var dotp = 0.0;

                // A mostly vertical normal replaces the top or bottom plane, whichever of indices
                // 4 and 5 faces most the same way; when none has a positive dot product nothing is
                // replaced.
                if (new XYZ(normal.X, normal.Y, 0).GetLength() < Math.Abs(normal.Z))
                {
                    for (int i = 4; i < 6; i++)
                    {
                        if (normals[i].DotProduct(normal) > dotp)
                        {
                            index = i;
                            dotp = normals[i].DotProduct(normal);
                        }
                    }

                    if (index >= 0)
                    {
                        sizes[index] = plane.dist;
                    }
                }

                // When horizontal and vertical parts are exactly equal, the replacement above is
                // skipped (strict comparison) but the unrotated box is still returned here.
                if (new XYZ(normal.X, normal.Y, 0).GetLength() <= Math.Abs(normal.Z))
                {
                    return new BoundingBoxXYZ()
                    {
                        Max = new XYZ(sizes[0], sizes[2], sizes[4]),
                        Min = new XYZ(sizes[1], sizes[3], sizes[5]),
                    };
                }

                // A mostly horizontal normal rotates the box about Z to the normal's heading and
                // replaces sizes[0], which becomes Max.X.
                var angle = Math.Atan2(normal.Y, normal.X);
                var transform = Transform.CreateRotation(new XYZ(0, 0, 1), angle);

                sizes[0] = plane.dist;
                return new BoundingBoxXYZ()
                {
                    Max = new XYZ(sizes[0], sizes[2], sizes[4]),
                    Min = new XYZ(sizes[1], sizes[3], sizes[5]),
                    Transform = transform
                };
            }
            catch (Exception e)
            {
                DorviLin.SLog.Write("Error creating bounding box from plane: {0}", e.ToString());
            }

            return null;
        }

        /// <summary>
        /// Union of bounding boxes of categorized elements visible in the active view; the first
        /// element's box is widened in place and null is returned when no element has a box.
        /// </summary>
        private static BoundingBoxXYZ GetActiveVieBBox(Document document)
        {
            var activeView = document.ActiveView;
            var elements = new FilteredElementCollector(document, activeView.Id).ToElements().Where(e => e.Category != null);
            var bboxes = elements.Select(e => e.get_BoundingBox(activeView)).Where(b => b != null);

            BoundingBoxXYZ reducedBBox = null;

            foreach (var bbox in bboxes)
            {
                if (reducedBBox == null) reducedBBox = bbox;

                reducedBBox.Max = new XYZ(
                    bbox.Max.X > reducedBBox.Max.X ? bbox.Max.X : reducedBBox.Max.X,
                    bbox.Max.Y > reducedBBox.Max.Y ? bbox.Max.Y : reducedBBox.Max.Y,
                    bbox.Max.Z > reducedBBox.Max.Z ? bbox.Max.Z : reducedBBox.Max.Z);

                reducedBBox.Min = new XYZ(
                    bbox.Min.X < reducedBBox.Min.X ? bbox.Min.X : reducedBBox.Min.X,
                    bbox.Min.Y < reducedBBox.Min.Y ? bbox.Min.Y : reducedBBox.Min.Y,
                    bbox.Min.Z < reducedBBox.Min.Z ? bbox.Min.Z : reducedBBox.Min.Z);
            }

            return reducedBBox;
        }

        /// <summary>
        /// Runs after the view switch: for non-BCF cameras it zooms to a square around the view
        /// origin whose half size comes from GetScale, and for BCF it zooms to fit; the method name
        /// used in the log messages is MagicWithBcfAndCamera.
        /// </summary>
        private static void FitViewToCamera(UIDocument uiDoc, vim.Switchback.CameraSwitchback camera,
            bool changeCamera, bool isBcf)
        {
            if (uiDoc == null)
            {
                amazon.lib.Log.Write("MagicWithBcfAndCamera: uiDoc == null, revoking");
                return;
            }

            if (camera == null)
            {
                amazon.lib.Log.Write("MagicWithBcfAndCamera: camera == null, revoking");
                return;
            }

            if (changeCamera && !isBcf)
            {
                var scale = GetScale(camera);

                // Corners are origin + up*s - right*s and origin - up*s + right*s, the opposite
                // corners of the square to zoom.
                var up = uiDoc.ActiveView.Origin.Add(uiDoc.ActiveView.UpDirection.Multiply(scale))
                    .Subtract(uiDoc.ActiveView.RightDirection.Multiply(scale));
                var down = uiDoc.ActiveView.Origin.Subtract(uiDoc.ActiveView.UpDirection.Multiply(scale))
                    .Add(uiDoc.ActiveView.RightDirection.Multiply(scale));

                uiDoc.GetOpenUIViews().First().ZoomAndCenterRectangle(up, down);
            }
            else if (isBcf)
            {
                CommonUtils.GetActiveUiView(uiDoc).ZoomToFit();
            }
        }

        /// <summary>
        /// A scale of 0 gives 14; below 0.2 the scale is multiplied by 9.8 (7 * 1.4), otherwise by
        /// 1.4, so 0.1 gives 0.98 and 2 gives 2.8.
        /// </summary>
        private static float GetScale(vim.Switchback.CameraSwitchback camera)
        {
            var scale = camera.ViewToWorldScale;
            if (scale == 0)
                return 14;
            if (scale < 0.2)
                return 7 * scale * 1.4f;
            return scale * 1.4f;
        }

        /// <summary>
        /// Applies a 3D switchback to a dedicated isometric view: the view is found or created,
        /// camera and section box are set in one transaction, then the view is activated and the
        /// fit is queued so it runs once the view is on screen.
        /// </summary>
        private void Set3dView(vim.Switchback.CommonArgs commonArgs, IEnumerable<vim.Switchback.Entity> selectedEntities, UIApplication app)
        {
            var uiDocument = app.ActiveUIDocument;
            var document = uiDocument.Document;
            // In a workshared model the view name includes the user's e-mail so each user gets a
            // separate view.
            var viewName = (document.IsWorkshared && !string.IsNullOrEmpty(_appMaster.UserEMail)) ?
            LocResources.Resources.EvvirelIsometric + " (" + _appMaster.UserEMail + ")" : LocResources.Resources.EvvirelIsometric;
            var views = new List<View3D>(new FilteredElementCollector(document)
                .OfClass(typeof(View3D)).Cast<View3D>().Where(v => v.Name.Equals(viewName)));

            using (var trans = new Transaction(document, "Set 3D View"))
            {
                trans.Start();
                var view = GetView(document, views, viewName);
                var atids = selectedEntities?.Select(x => x.AuthoringToolId).ToList();
                TrySetCamera(commonArgs.Camera, atids, view, document, commonArgs.IsBcf);
                // A section box is used when cut planes were sent, or when the camera is
                // projective even without cuts, in which case SetSectionBox returns without
                // changing the view because the cut list is null.
                var enableSectionBox = commonArgs.SectionCuts != null || commonArgs.Camera.Type == vim.CameraTransform5.CameraType.Projective;
                SetSectionBox(commonArgs.SectionCuts, commonArgs.Camera, view, document, enableSectionBox, commonArgs.IsBcf);
                trans.Commit();
                uiDocument.ActiveView = view;
                uiDocument.RefreshActiveView();
            }

            _fitViewEvent.Raise(application =>
            {
                FitViewToCamera(uiDocument, commonArgs.Camera, true, commonArgs.IsBcf);
            });
        }

        /// <summary>
        /// Reuses the first view with the wanted name; otherwise creates an isometric view from the
        /// first 3D view family type, and First throws if the document has none.
        /// </summary>
        private static View3D GetView(Document document, IReadOnlyCollection<View3D> views, string viewName)
        {
            if (views.Any())
                return views.First();

            var viewFamilyType = new FilteredElementCollector(document).OfClass(typeof(ViewFamilyType))
                .Select(elem => new { elem, type = elem as ViewFamilyType })
                .Where(a => a.type.ViewFamily == ViewFamily.ThreeDimensional)
                .Select(a => a.type).First();
            var view = View3D.CreateIsometric(document, viewFamilyType.Id);
            view.Name = viewName;
            return view;
        }

        /// <summary>
        /// Opens the sheet named by the marker: the sheet uuid may carry a document suffix, and a
        /// marker from another document is ignored; the zoom is applied later through
        /// _fit2dViewEvent once the sheet is active.
        /// </summary>
        private void Set2dView(vim.SMarker.Sheet sheet, UIApplication uiApplication)
        {
            var uiDocument = uiApplication.ActiveUIDocument;
            var document = uiDocument.Document;

            var markerSheetUuid = ralveto.Project.SplitSheetUuidEx(sheet.guid, out var markerDocSuffix);
            var curDocSheetId = CommonUtils.GetSheetDocId(document);
            if (!string.IsNullOrEmpty(markerDocSuffix) && curDocSheetId != markerDocSuffix)
            {
                amazon.lib.Log.Write($"curDocSheetId != marker_doc_suffix ('{curDocSheetId}'/'{markerDocSuffix}')");
                return;
            }

            var views = new List<ViewSheet>(new FilteredElementCollector(document)
                .OfClass(typeof(ViewSheet)).Cast<ViewSheet>().Where(v => v.UniqueId.Equals(markerSheetUuid)));
            if (!views.Any())
                return;

            var viewSheet = views.First();
            uiDocument.ActiveView = viewSheet;
            uiDocument.RefreshActiveView();
            _fit2dViewEvent.Raise((app) =>
            {
                OnFit2dViewEvent(uiApplication, viewSheet, sheet);
            });
        }

        /// <summary>
        /// Zooms the sheet so the marker's relative viewCenter is centered and viewScale times the
        /// sheet fills the window, with the height adjusted by the window's aspect ratio.
        /// </summary>
        private static void OnFit2dViewEvent(UIApplication uiApplication, ViewSheet viewSheet, vim.SMarker.Sheet sheet)
        {
            var outline = viewSheet.Outline;
            if (outline == null)
                return;

            var uiView = CommonUtils.GetActiveUiView(uiApplication.ActiveUIDocument);
            var m1 = outline.Min;
            var size = outline.Max - m1;
            var rectangle = uiView.GetWindowRectangle();

            if (rectangle.Right - rectangle.Left == 0)
            {
                amazon.lib.Log.Warning("uiView.GetWindowRectangle() returned empty rectangle");
                return;
            }

            if (sheet.viewScale == 0)
            {
                amazon.lib.Log.Warning("sheet.viewScale is 0");
                return;
            }

            // For a 40 by 30 outline, viewCenter (0.5, 0.5), viewScale 2 and an 800 by 600 window:
            // hCoef 0.75, center (20, 15), half sizes (10, 5.625), zoom rectangle (10, 9.375) to
            // (30, 20.625).
            var hCoef = (double)(rectangle.Bottom - rectangle.Top) / (rectangle.Right - rectangle.Left);
            var centerPoint = new XYZ(
                m1.U + sheet.viewCenter.x * size.U,
                m1.V + sheet.viewCenter.y * size.V,
                0
            );
            var length = new XYZ(size.U / sheet.viewScale, hCoef * size.V / sheet.viewScale, 0) * 0.5;

            var minPoint = centerPoint - length;
            var maxPoint = centerPoint + length;
            uiView.ZoomAndCenterRectangle(minPoint, maxPoint);
        }

        /// <summary>
        /// Shared entry for 3D switchback requests; it rejects a missing document and perspective
        /// views with an error response, otherwise queues the work and returns Ok at once, before
        /// the view has changed.
        /// </summary>
        private vim.Switchback.PlainResponse Set3dInternal(string methodName, vim.Switchback.CommonArgs commonArgs, List<vim.Switchback.Entity> selected, List<vim.Switchback.Entity> isolated, vim.Switchback.VisualOperation visualOperation)
        {
            using (new ralveto.Utils.LogStopwatch("Switchback: " + methodName, null, true, true))
            {
                try
                {
                    if (UiApp?.ActiveUIDocument?.Document == null)
                    {
                        var message = methodName + ": UiApp?.ActiveUIDocument?.Document == null. Cancel";
                        return RevitToBeldelin.Application.Plugin.SwitchbackHelper.ErrorPlainResponse(vim.Switchback.Result.Error, message);
                    }

                    if (UiApp.ActiveUIDocument.Document.ActiveView is View3D view3d && view3d.IsPerspective)
                    {
                        var message = methodName + ": view3d != null && view3d.IsPerspective. Cancel";
                        return RevitToBeldelin.Application.Plugin.SwitchbackHelper.ErrorPlainResponse(vim.Switchback.Result.PerspectiveViewNotSupported, message);
                    }

                    UpdateVimProjectLocation();
                    // While an earlier switchback is still queued, the new request is not queued
                    // but is still answered Ok.
                    if (!_switchbackEvent.IsPending)
                    {
                        _switchbackEvent.Raise(app =>
                        {
                            try
                            {
                                Set3dView(commonArgs, selected, app);
                                // Selection is applied first; the isolation-type operation then
                                // runs only for a non-empty isolated list and an operation other
                                // than Select.
                                _visualOperationsEvent.Raise(application =>
                                {
                                    RevitToBeldelin.Application.Plugin.SwitchbackHelper.ApplyVisualOperation(app, selected, vim.Switchback.VisualOperation.Select);
                                    if (isolated?.Count > 0 && visualOperation != vim.Switchback.VisualOperation.Select)
                                        RevitToBeldelin.Application.Plugin.SwitchbackHelper.ApplyVisualOperation(app, isolated, visualOperation);
                                });
                            }
                            catch (Exception e)
                            {
                                amazon.lib.Log.WriteError(nameof(Set3dInternal), e);
                            }
                        });
                    }
                }
                catch (Exception e)
                {
                    return RevitToBeldelin.Application.Plugin.SwitchbackHelper.ErrorPlainResponse(vim.Switchback.Result.Error, $"Error on {methodName}: {e}");
                }
            }

            return new vim.Switchback.PlainResponse { Result = vim.Switchback.Result.Ok };
        }

        /// <summary>
        /// Same checks as Set3dInternal, followed by queuing Set2dView; errors inside the queued
        /// work are only logged.
        /// </summary>
        private vim.Switchback.PlainResponse Set2dInternal(string methodName, vim.SMarker.Sheet sheet)
        {
            using (new ralveto.Utils.LogStopwatch(methodName, null, true, true))
            {
                try
                {
                    if (UiApp?.ActiveUIDocument?.Document == null)
                    {
                        var message = methodName + ": UiApp?.ActiveUIDocument?.Document == null. Cancel";
                        return RevitToBeldelin.Application.Plugin.SwitchbackHelper.ErrorPlainResponse(vim.Switchback.Result.Error, message);
                    }

                    if (UiApp.ActiveUIDocument.Document.ActiveView is View3D view3d && view3d.IsPerspective)
                    {
                        var message = methodName + ": view3d != null && view3d.IsPerspective. Cancel";
                        return RevitToBeldelin.Application.Plugin.SwitchbackHelper.ErrorPlainResponse(vim.Switchback.Result.PerspectiveViewNotSupported, message);
                    }

                    UpdateVimProjectLocation();
                    if (!_switchbackEvent.IsPending)
                    {
                        _switchbackEvent.Raise(app =>
                        {
                            try
                            {
                                Set2dView(sheet, app);
                            }
                            catch (Exception e)
                            {
                                amazon.lib.Log.WriteError(nameof(Set2dInternal), e);
                            }
                        });
                        return new vim.Switchback.PlainResponse { Result = vim.Switchback.Result.Ok };
                    }
                }
                catch (Exception e)
                {
                    return RevitToBeldelin.Application.Plugin.SwitchbackHelper.ErrorPlainResponse(vim.Switchback.Result.Error, $"Error on {methodName}: {e}");
                }
            }

            return new vim.Switchback.PlainResponse { Result = vim.Switchback.Result.Ok };
        }

        public vim.Switchback.PlainResponse From2d(vim.Switchback.From2d_Request request)
        {
            return Set2dInternal("From2d", request.Sheet);
        }

        public vim.Switchback.PlainResponse From3d(vim.Switchback.From3d_Request request)
        {
            return Set3dInternal("From3d", request.CommonArgs, request.Selected, request.Isolated, request.VisualOperation);
        }

        public vim.Switchback.PlainResponse FromIssue(vim.Switchback.From3d_Request request)
        {
            return Set3dInternal("FromIssue", request.CommonArgs, request.Selected, request.Isolated, request.VisualOperation);
        }

        /// <summary>
        /// Clash requests pass the selected entities as both the selection and the isolation list.
        /// </summary>
        public vim.Switchback.PlainResponse FromClash(vim.Switchback.FromClash_Request request)
        {
            return Set3dInternal("FromClash", request.CommonArgs, request.Selected, request.Selected, request.VisualOperation);
        }

        /// <summary>
        /// The returned transform is null when there is no active document.
        /// </summary>
        public vim.Switchback.GetTransform_Response GetTransformForPositioning(vim.Switchback.GetTransform_Request request)
        {
            return new vim.Switchback.GetTransform_Response
            {
                Transform = TryGetPositioningTransform(request.Positioning, out var transform) ? transform : null
            };
        }

        #endregion

        #region Export

        /// <summary>
        /// Export entry from the service. Checks run in order: document changed since the button,
        /// export already running, request unreadable; each answers res -3. Otherwise the export
        /// runs inside Revit through _viewEvent and its result goes out through exportProgress.End.
        /// </summary>
        public void OnExport(DorviLin.AppCommon from, byte[] data, Action<byte[]> answer, ralveto.ProgressAsyncInterface progress)
        {
            vim.ExportArgs exportArgs;
            DorviLin.SLog.Write("===========================================================");
            DorviLin.SLog.Write("OnExport");
            DorviLin.SLog.Flush();
            if (_documentForExport != null && _documentForExport != _appMaster.documentActive)
            {
                DorviLin.SLog.Write("ActiveDocumentChanged. Export cannot continue.");
                answer(vim.ExportArgs.SerializeToBytes(new vim.ExportArgs
                {
                    res = -3,
                    error_message = "",
                    user_message = string.Format(LocResources.Resources.ActiveDocumentChanged, _documentForExport)
                }));
                return;
            }

            CommonUtils.HookManager = new RevitToBeldelin.WindowInterceptor.HookManager();
            if (exportProgress != null)
            {
                answer(vim.ExportArgs.SerializeToBytes(new vim.ExportArgs { res = -3, error_message = "Protocol conflict" }));
                return;
            }

            try
            {
                exportArgs = vim.ExportArgs.Deserialize(data);
            }
            catch (Exception e)
            {
                var error = e.ToString();
                DorviLin.SLog.Write(error);
                answer(vim.ExportArgs.SerializeToBytes(new vim.ExportArgs { res = -3, error_message = error }));
                return;
            }

            // Interactive exports clear the worksets auto-cancel so users still see that dialog;
            // night exports keep what NightExport set.
            if (!exportArgs.is_night)
                QuitOpeningWorksetsDialog = false;

            exportProgress = new ProgressBar(this, answer, progress);
            _viewEvent.Raise(app =>
            {
                UiApp = app;
                if (!exportArgs.is_night)
                {
                    // On an I/O error while saving, the user is asked through the service whether
                    // to retry, with the drive of branch_folder named in the message; if the drive
                    // cannot be determined an empty name is shown.
                    vim.Vimexp2.Saver.IOExceptionRetryHandler = msg =>
                    {
                        var driveName = "";
                        try
                        {
                            var driveInfo = new DriveInfo(exportArgs.branch_folder);
                            driveName = driveInfo.Name;
                        }
                        catch
                        {
                        }
                        msg = msg + Environment.NewLine + string.Format(LocResources.Resources.FreeDiskSpace, driveName);
                        return ((DorviLin.AppCadMasterClient)DorviLin.ServiceClient.Singleton.appMaster).CmdRequestRetryCancel(from, msg);
                    };
                }

                var result = Export(exportArgs, exportProgress);
                if (CommonUtils.HookManager != null)
                    CommonUtils.HookManager.UnHook();
                DorviLin.SLog.Flush();
                exportProgress?.End(result, null);
            });
        }

        /// <summary>
        /// Answers whether anything is selected in the active document; it reads UiApp directly
        /// rather than through _viewEvent.
        /// </summary>
        public void OnIsSelected(DorviLin.AppCommon from, byte[] data, Action<byte[]> answer)
        {
            DorviLin.SLog.Write("OnIsSelected");
            var isSelected = UiApp.ActiveUIDocument.Selection.GetElementIds().Count > 0;
            answer(DorviLin.MsgArg.SerializeToBytes(new DorviLin.MsgArg { asBool = new DorviLin.MsgArgBool { val = isSelected } }));
        }

        public void OnIsUnsavedChanges(DorviLin.AppCommon from, byte[] data, Action<byte[]> answer)
        {
            DorviLin.SLog.Write("OnIsUnsavedChanges");
            var isModified = UiApp.ActiveUIDocument.Document.IsModified;
            answer(DorviLin.MsgArg.SerializeToBytes(new DorviLin.MsgArg { asBool = new DorviLin.MsgArgBool { val = isModified } }));
        }

        public void OnCheckCurrentView(DorviLin.AppCommon from, byte[] data, Action<byte[]> answer)
        {
            DorviLin.SLog.Write("OnCheckCurrentView");
            var exportArgs = vim.ExportArgs.Deserialize(data);
            _viewEvent.Raise(app =>
            {
                UiApp = app;
                var isValid = CheckCurrentView(exportArgs);
                answer(DorviLin.MsgArg.SerializeToBytes(new DorviLin.MsgArg { asBool = new DorviLin.MsgArgBool { val = isValid } }));
            });
        }

        /// <summary>
        /// GetWorksets must run after GetViews because it picks its 3D view from the views GetViews
        /// just listed.
        /// </summary>
        public void OnGetViews(DorviLin.AppCommon from, byte[] data, Action<byte[]> answer)
        {
            _viewEvent.Raise(app =>
            {
                using (ralveto.Utils.LogStopwatch.New("OnGetViews"))
                {
                    UiApp = app;
                    if (CommonUtils.UiApplication == null)
                        CommonUtils.UiApplication = app;

                    var viewsAndWorksets = new vim.ExportNightViewsAndWorksets();
                    GetViews(viewsAndWorksets);
                    GetWorksets(viewsAndWorksets);
                    answer(vim.ExportNightViewsAndWorksets.SerializeToBytes(viewsAndWorksets));
                }
            });
        }

        public void OnGetFileDesc(DorviLin.AppCommon from, byte[] data, Action<byte[]> answer)
        {
            DorviLin.SLog.Write("OnGetFileDesc");
            _viewEvent.Raise(app =>
            {
                UiApp = app;
                var fileDesc = vim.ObjectDescripData.FromDictionary(RevitToBeldelin.Sheets.SheetUtils.GetA360_ProjectIdentities());
                answer(fileDesc != null ? vim.ObjectDescripData.SerializeToBytes(fileDesc) : null);
            });
        }

        public void OnGetMergeData(DorviLin.AppCommon from, byte[] data, Action<byte[]> answer)
        {
            DorviLin.SLog.Write("OnGetMergeData");
            _viewEvent.Raise(app =>
            {
                UiApp = app;
                var mergeData = GetMergeData();
                answer(mergeData != null ? vim.CadMergeData.SerializeToBytes(mergeData) : null);
            });
        }

        /// <summary>
        /// Sheet export is never multithreaded here; the flag in the request only produces a log
        /// entry.
        /// </summary>
        private static bool IsMtSheetExportAllowed(vim.ExportArgs exportArgs)
        {
            if (exportArgs.export_params.multithreaded_export)
                amazon.lib.Log.Write("multithreaded_export is turned off for revit's prior to 22");
            return false;
        }

        /// <summary>
        /// Adds one scene part per document reached by link traversal, under a chain of parents,
        /// and records in doc2BindNode which part each document id binds to, later used by the
        /// sheet exporter.
        /// </summary>
        private static void CreateLinksHierarchy(Document document, View3D view3d, vimexp.Project vibProject, vim.VimedTreeNode cadParentNode, IDictionary<string, vimexp.Project.SceneStorageDesc> doc2BindNode)
        {
            var parentNode = cadParentNode;
            List<Instance> visLinkedDocs;
            List<Instance> visPointCloudInst;
            if (view3d != null)
            {
                var collector = new FilteredElementCollector(document, view3d.Id).WhereElementIsViewIndependent();
                visLinkedDocs = collector.OfType<RevitLinkInstance>().Cast<Instance>().ToList();
                visPointCloudInst = collector.OfType<PointCloudInstance>().Cast<Instance>().ToList();
            }
            else
            {
                visLinkedDocs = new List<Instance>();
                visPointCloudInst = new List<Instance>();
            }

            var evvirelSceneIdByDocId = new Dictionary<string, string>();
            CommonUtils.TraverseLinkDocsWithParent(null, document, Transform.Identity, parentNode, (linkInstance, doc, transform, parent) =>
            {
                // Point clouds hosted in the main document are invisible when the 3D view does not
                // show them; links are invisible when their instance is not shown; the main
                // document itself, with no instance, is always visible.
                bool invisible;
                if (linkInstance is PointCloudInstance)
                {
                    invisible = document.Equals(doc) && !visPointCloudInst.Any(linkId => linkId.Id == linkInstance.Id);
                }
                else
                {
                    invisible = linkInstance != null && !visLinkedDocs.Any(linkId => linkId.Id == linkInstance.Id);
                }

                string docId;
                string pathName;
                // Unloaded links have no document, so the link file name serves as both id and
                // display name.
                if (doc != null)
                {
                    docId = CommonUtils.GetDocId(doc);
                    pathName = CommonUtils.GetDocName(doc);
                }
                else
                {
                    docId = CommonUtils.GetLinkInstanceFileName(linkInstance);
                    pathName = docId;
                }

                var worldTransform = CommonUtils.GetTransform(transform);
                var linkNum = linkInstance != null ? CommonUtils.GetLinkInstanceNum(linkInstance as RevitLinkInstance) : null;
                var mergeData = linkInstance != null ? RevitLinkMerger.GetLinkInstanceMergeData(linkInstance) : RevitLinkMerger.GetMainMergeData(document);
                var docSceneIdChecker = new Dictionary<ulong, string>();
                var sceneId = GetSceneId(vibProject, docId, docSceneIdChecker).ToString();
                // Later instances of the same document reuse the external uuid of the first one,
                // so repeated links share one identity.
                evvirelSceneIdByDocId.TryGetValue(docId, out var externalUuid);
                var scenePart = vibProject.CreateScenePart(sceneId, pathName, cadParentNode, worldTransform, docId, mergeData, nodeId =>
                {
                    if (!(vibProject.nodesEntities is RevitEntityExport entityExport))
                        throw new InvalidOperationException("Unable obtain nodesEntities from vibProject");
                    entityExport.ExportDocAttributes(nodeId, doc, pathName, linkNum);
                }, invisible, null, externalUuid);

                // The first part per document wins, except that a visible part replaces an
                // invisible one.
                if (doc2BindNode.TryGetValue(docId, out var existing))
                {
                    if (existing.node.invisible && !scenePart.node.invisible)
                        doc2BindNode[docId] = scenePart;
                }
                else
                {
                    doc2BindNode.Add(docId, scenePart);
                }

                if (!evvirelSceneIdByDocId.ContainsKey(docId))
                    evvirelSceneIdByDocId[docId] = scenePart.ExternalUuid;

                vibProject.nodesEntities.DoneEntity();
                return parentNode = scenePart.node;
            }, null);
        }

        /// <summary>
        /// The scene id is a hash of the project id and document id; a collision between different
        /// documents is logged, but the hash is returned anyway.
        /// </summary>
        private static ulong GetSceneId(vimexp.Project project, string documentId, IDictionary<ulong, string> docSceneIdChecker)
        {
            var sceneId = CommonUtils.GetSceneId(project.CadSceneEvvirelId, documentId);
            if (docSceneIdChecker.TryGetValue(sceneId, out var existingDocumentId))
            {
                if (!string.Equals(existingDocumentId, documentId))
                    amazon.lib.Log.WriteError($"GetSceneId : scene '{existingDocumentId}' and '{documentId}' has same hash {sceneId}", null);
            }
            else
            {
                docSceneIdChecker.Add(sceneId, documentId);
            }
            return sceneId;
        }

        /// <summary>
        /// Runs the work on a new thread; an exception there is logged and reported through answer
        /// as Failed with a "PartialExport:" prefix.
        /// </summary>
        private static void StartThread(ThreadStart process, Action<amazon.lib.Result, string> answer)
        {
            var thread = new Thread(() => WrapThread(process, answer));
            thread.Start();
        }

        private static void WrapThread(ThreadStart process, Action<amazon.lib.Result, string> answer)
        {
            try
            {
                process();
            }
            catch (Exception e)
            {
                amazon.lib.Log.Write("{0}", e.ToString());
                answer(amazon.lib.Result.Failed, "PartialExport: " + e.Message);
            }
        }

        /// <summary>
        /// True when the group tree restricts sheets: null means no filtering, a node with no child
        /// list filters, and any descendant of type All or a non-filtering branch disables
        /// filtering.
        /// </summary>
        private static bool IsGroupFiltering(vim.VisGroup sheetGroup)
        {
            if (sheetGroup == null)
                return false;
            if (sheetGroup.childs == null)
                return true;

            foreach (var child in sheetGroup.childs)
            {
                if (child.type == vim.VisGroup.GroupType.All)
                    return false;
                if (!IsGroupFiltering(child))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Returns true when the sheet should be excluded. An unchecked leaf excludes, a checked
        /// category leaf includes, and a checked value leaf includes only sheets whose parameter
        /// named categoryName equals the leaf name; an inner node includes if any child does.
        /// </summary>
        private static bool SheetFiltered(ViewSheet sheet, vim.VisGroup sheetGroup, string categoryName)
        {
            if (sheetGroup == null)
                return false;

            if (sheetGroup.childs == null || sheetGroup.childs.Count == 0)
            {
                if (!sheetGroup.HasFlag(vim.VisGroup.Flags.Checked))
                    return true;
                if (sheetGroup.type == vim.VisGroup.GroupType.Category)
                    return false;
                if (sheet.ParametersMap.Contains(categoryName))
                    return RevitToBeldelin.SheetWindow.Extension.GetSheetCategoryValue(sheet.ParametersMap[categoryName]).Value != sheetGroup.name;
                return true;
            }

            // A category node supplies the parameter name its value children test; for example
            // category "Discipline" with checked child "Architectural" keeps only sheets whose
            // Discipline value is "Architectural".
            if (sheetGroup.type == vim.VisGroup.GroupType.Category)
                categoryName = sheetGroup.name;

            foreach (var child in sheetGroup.childs)
            {
                if (child.type == vim.VisGroup.GroupType.All)
                    return false;
                if (!SheetFiltered(sheet, child, categoryName))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Fills viewSheets from a sheet set, an explicit id list or all sheets, depending on the
        /// parameters. Printer-setting dialogs are muted during collection, and the stopwatch's
        /// dispose callback unmutes them only if they were not muted before.
        /// </summary>
        private static void CollectSheets(Document document, vim.ExportParams exportParams, List<ViewSheet> viewSheets, ProgressBar progressBar)
        {
            var muted = InternalInstance.IgnoreIncompatiblePrinterSettingMessage;
            var stopwatch = new ralveto.Utils.LogStopwatch("collectSheets", () =>
            {
                if (!muted)
                    InternalInstance.IgnoreIncompatiblePrinterSettingMessage = false;
            }, true, true);
            using (stopwatch)
            {
                InternalInstance.IgnoreIncompatiblePrinterSettingMessage = true;
                var isGroupFiltering = IsGroupFiltering(exportParams.sheetGroup);
                if (isGroupFiltering && exportParams.sheetGroup.IsSheetSet)
                {
                    var sheetSets = CommonUtils.GetSheetSets(document).OfType<ViewSheetSet>();
                    // Sheet set names arrive as "prefix : SetName"; the second part must match
                    // exactly, and a name without exactly two parts matches any set whose name
                    // ends it. The first match supplies its sheet views and returns.
                    var nameParts = exportParams.sheetGroup.name.Split(new[] { " : " }, StringSplitOptions.RemoveEmptyEntries);
                    if (nameParts.Length != 2)
                        amazon.lib.Log.Write("Unexpected sheetSet name format " + exportParams.sheetGroup.name);

                    foreach (var sheetSet in sheetSets)
                    {
                        bool isMatch;
                        if (nameParts.Length == 2)
                            isMatch = nameParts[1] == sheetSet.Name;
                        else
                            isMatch = exportParams.sheetGroup.name.EndsWith(sheetSet.Name);

                        if (!isMatch)
                            continue;

                        foreach (View view in sheetSet.Views)
                        {
                            if (view.ViewType == ViewType.DrawingSheet && document.GetElement(view.Id) is ViewSheet viewSheet)
                                viewSheets.Add(viewSheet);
                        }
                        stopwatch.ExtInfo = $"({viewSheets.Count} sheets from '{exportParams.sheetGroup.name}' (name='{sheetSet.Name}'))";
                        return;
                    }
                    // When no sheet set matches, collection falls through to the ordinary paths
                    // below.
                    amazon.lib.Log.Write("No sheet set with name '{0}' found", exportParams.sheetGroup.name);
                }

                CommonUtils.LinkPathToAbsolutePath.Clear();
                var sheetStats = new SheetStats();
                if (!exportParams.all_sheets && !isGroupFiltering)
                {
                    var traversedDocs = new List<Document>();
                    CommonUtils.TraverseDocs(document, d =>
                    {
                        traversedDocs.Add(d);
                        return true;
                    });
                    sheetStats.NumDocs = traversedDocs.Count;
                    // int_sheets_doc_id holds, per sheet, an index into docs_sheets naming the
                    // sheet's document; each id is looked up only in the document whose name
                    // matches case-insensitively.
                    for (var i = 0; i < exportParams.int_sheets.Count; i++)
                    {
                        var sheetDocName = string.Empty;
                        if (exportParams.int_sheets_doc_id.Count > 0)
                        {
                            var docIndex = exportParams.int_sheets_doc_id.ElementAtOrDefault(i);
                            sheetDocName = exportParams.docs_sheets.ElementAtOrDefault(docIndex);
                        }
                        var sheetId = new ElementId(exportParams.int_sheets[i]);
                        foreach (var doc in traversedDocs)
                        {
                            var name = CommonUtils.GetDocName(doc);
                            if (!string.IsNullOrEmpty(sheetDocName) && sheetDocName.Equals(name, StringComparison.OrdinalIgnoreCase) && doc.GetElement(sheetId) is ViewSheet sheet)
                            {
                                // Progress through the requested list; for example the fourth of
                                // 12 sheets (i = 3) reports 25 percent.
                                var percent = 100 * i / exportParams.int_sheets.Count;
                                if (!Filter(exportParams, viewSheets, sheet, sheetStats, stopwatch, progressBar, string.Empty, percent))
                                {
                                    viewSheets.Add(sheet);
                                    break;
                                }
                            }
                        }
                    }
                }
                else
                {
                    CommonUtils.GetDocsSheets(document, viewSheets, !exportParams.sheets_from_linked_docs,
                        (viewSheet, docName, percent) => Filter(exportParams, viewSheets, viewSheet, sheetStats, stopwatch, progressBar, docName, percent), null);
                }

                var info = new StringBuilder();
                info.AppendFormat("({0} sheets from {1} docs)", viewSheets.Count, sheetStats.NumDocs);
                if (sheetStats.SkippedSameUniqueId != 0)
                    info.AppendFormat(" skippedSameUniqueId: {0}", sheetStats.SkippedSameUniqueId);
                if (sheetStats.SkippedSameUuidEx != 0)
                    info.AppendFormat(" skippedSameUuidEx: {0}", sheetStats.SkippedSameUuidEx);
                if (sheetStats.SkippedFiltered != 0)
                    info.AppendFormat(" skippedFiltered: {0}", sheetStats.SkippedFiltered);
                stopwatch.ExtInfo = info.ToString();
            }
        }

        /// <summary>
        /// Returns true to skip a sheet. Checks in order: same UniqueId already collected (only
        /// when overwriting same names), same extended uuid already collected, then group
        /// filtering; each skip is counted in sheetStats.
        /// </summary>
        private static bool Filter(vim.ExportParams exportParams, List<ViewSheet> viewSheets, ViewSheet sheet, SheetStats sheetStats, ralveto.Utils.LogStopwatch stopwatch, ProgressBar progressBar, string docName, int percent)
        {
            if (exportParams.overwrite_sheets_with_same_name)
            {
                var existingSheet = viewSheets.Find(s => s.UniqueId == sheet.UniqueId);
                if (existingSheet != null)
                {
                    var docId = CommonUtils.GetDocId(sheet.Document);
                    var existingDocId = CommonUtils.GetDocId(existingSheet.Document);
                    amazon.lib.Log.Write("skipped '" + docId + "::" + sheet.Name + "'. Already exists sheet with same UniqueId ('" + existingDocId + "::" + existingSheet.Name + "') ");
                    sheetStats.SkippedSameUniqueId++;
                    return true;
                }
            }

            var sheetUidEx = CommonUtils.GetSheetUuidEx(sheet);
            // Progress text is only shown once collection has taken more than five seconds, so
            // quick collections do not flicker the progress bar.
            if (stopwatch.ElapsedMilliseconds > 5000)
                progressBar?.SetInfo($"collectSheets {percent}% from '{docName}'");

            if (viewSheets.Exists(s => CommonUtils.GetSheetUuidEx(s) == sheetUidEx))
            {
                sheetStats.SkippedSameUuidEx++;
                return true;
            }

            if (!IsGroupFiltering(exportParams.sheetGroup))
                return false;

            var filtered = SheetFiltered(sheet, exportParams.sheetGroup, exportParams.sheetGroup.name);
            if (filtered)
                sheetStats.SkippedFiltered++;
            return filtered;
        }

        /// <summary>
        /// Answers with (params, cancel, prev): no document or an error gives (null, true, false),
        /// no sheets (null, false, false), a closed window (null, true, true), and success the
        /// updated params with the window's back flag.
        /// </summary>
        private void SelectSheets(vim.ExportSheetsDialog args, Action<vim.ExportParams, bool, bool> answer)
        {
            try
            {
                var uiDocument = UiApp.ActiveUIDocument;
                if (uiDocument == null)
                {
                    amazon.lib.Log.Write("SelectSheets uiDocument == null cancel");
                    answer(null, true, false);
                    return;
                }

                var document = uiDocument.Document;
                var exportParams = args.export_params;
                var viewSheets = new List<ViewSheet>();
                CommonUtils.GetDocsSheets(document, viewSheets, false, null, null);
                if (viewSheets.Count == 0)
                {
                    amazon.lib.Log.Write("SelectSheets vsheets.Count == 0");
                    answer(null, false, false);
                    return;
                }

                var sheetsWindow = new RevitToBeldelin.SheetWindow.SheetsWindow(viewSheets, uiDocument, exportParams) { RootVis = exportParams.sheetGroup };
                sheetsWindow.SignButton.UpdateProperties(args.is_online, args.avatarUrl);
                var dialogResult = sheetsWindow.ShowDialog();
                if (dialogResult != true)
                {
                    answer(null, true, true);
                    return;
                }

                if (sheetsWindow.CaughtException != null)
                {
                    var errorSb = new StringBuilder();
                    errorSb.AppendLine("SelectSheets exception:");
                    errorSb.AppendLine(sheetsWindow.CaughtException.ToString());
                    SendReport(errorSb, false);
                    answer(null, true, false);
                    return;
                }

                sheetsWindow.MakeResult(args.export_params);
                answer(args.export_params, false, sheetsWindow.Prev);
            }
            catch (Exception e)
            {
                amazon.lib.Log.Write($"Error at {nameof(SelectSheets)}: '{e}'");
                var errorSb = new StringBuilder();
                errorSb.AppendLine("SelectSheets exception:");
                errorSb.AppendLine(e.ToString());
                SendReport(errorSb, false);
                answer(null, true, false);
            }
        }

        /// <summary>
        /// The product string is "Revit " plus the version when readable; a subject is only built
        /// for informational reports, and sending happens on the thread pool so the caller is not
        /// blocked.
        /// </summary>
        private void SendReport(StringBuilder errorSb, bool isInfo)
        {
            var product = "Revit ";
            try
            {
                product += UiApp.Application.VersionNumber;
            }
            catch
            {
            }
            var reportSubject = isInfo ? ralveto.ExceptionSubmit.MakeSubjectString(product, true) : null;
            ThreadPool.QueueUserWorkItem(state =>
            {
                ralveto.ExceptionSubmit.Send(reportSubject, errorSb.ToString(), product, null, null, true);
            });
        }

        /// <summary>
        /// Returns false only when a 3D model export is requested and the active view is not a 3D
        /// view; a missing document or an exception returns true, the latter also reported.
        /// </summary>
        private bool CheckCurrentView(vim.ExportArgs exportArgs)
        {
            try
            {
                var uiDocument = UiApp.ActiveUIDocument;
                if (uiDocument == null)
                {
                    amazon.lib.Log.Write("On CheckCurrentView error: {0}", "Please run this command in an active project document.");
                    return true;
                }

                var view3D = uiDocument.Document.ActiveView as View3D;
                if (!exportArgs.export_params.model3d)
                    return true;
                return view3D != null;
            }
            catch (Exception e)
            {
                amazon.lib.Log.Write("On CheckCurrentView: {0}, stack: {1}", e.Message, e.StackTrace);
                var errorSb = new StringBuilder();
                errorSb.AppendLine("CheckCurrentView exception:");
                errorSb.AppendLine(e.ToString());
                SendReport(errorSb, false);
                return true;
            }
        }

        /// <summary>
        /// Lists printable, non-template 3D views and, when the active view is 3D, marks it as
        /// current; worksets are reset to null here and refilled by GetWorksets.
        /// </summary>
        private void GetViews(vim.ExportNightViewsAndWorksets viewsAndWorksets)
        {
            viewsAndWorksets.views = new List<vim.ExportWorkset>();
            try
            {
                var uiDocument = UiApp.ActiveUIDocument;
                if (uiDocument == null)
                {
                    amazon.lib.Log.Write($"On {nameof(GetViews)} error: {{0}}", "Please run this command in an active project document.");
                    return;
                }

                var document = uiDocument.Document;
                var views = new List<View3D>(new FilteredElementCollector(document).OfClass(typeof(View3D)).Cast<View3D>()
                    .Where(v => v.CanBePrinted && !v.IsTemplate));
                foreach (var view in views)
                {
                    viewsAndWorksets.views.Add(new vim.ExportWorkset { name = view.Name, uuid = view.UniqueId });
                }

                if (document.ActiveView is View3D activeView)
                    viewsAndWorksets.current_view = new vim.ExportWorkset { name = activeView.Name, uuid = activeView.UniqueId };

                viewsAndWorksets.worksets = null;
            }
            catch (Exception e)
            {
                amazon.lib.Log.Write("On GetViews: {0}, stack: {1}", e.Message, e.StackTrace);
                var errorSb = new StringBuilder();
                errorSb.AppendLine("GetViews exception:");
                errorSb.AppendLine(e.ToString());
                SendReport(errorSb, false);
            }
        }

        /// <summary>
        /// Needs a 3D view, taken from the current view or else the first listed one; without it
        /// the worksets list stays empty. Each workset's id is sent as its integer id text.
        /// </summary>
        private void GetWorksets(vim.ExportNightViewsAndWorksets viewsAndWorksets)
        {
            try
            {
                viewsAndWorksets.worksets = new List<vim.ExportWorkset>();
                var uiDocument = UiApp.ActiveUIDocument;
                if (uiDocument == null)
                {
                    amazon.lib.Log.Write($"On {nameof(GetWorksets)} error: {{0}}", "Please run this command in an active project document.");
                    return;
                }

                var document = uiDocument.Document;
                var view3D = viewsAndWorksets.current_view != null
                    ? document.GetElement(viewsAndWorksets.current_view.uuid) as View3D
                    : viewsAndWorksets.views.Count > 0 ? document.GetElement(viewsAndWorksets.views[0].uuid) as View3D : null;
                if (view3D == null)
                {
                    amazon.lib.Log.Write("On GetWorksets: active view is not View3D, Getting worksets failed ");
                    return;
                }

                // A failure while reading worksets is only logged, leaving the list with whatever
                // was added before the failure.
                try
                {
                    var worksets = new FilteredWorksetCollector(document).OfKind(WorksetKind.UserWorkset);
                    var worksetTable = document.GetWorksetTable();
                    foreach (var workset in worksets)
                    {
                        var exportWorkset = new vim.ExportWorkset { name = workset.Name, uuid = workset.Id.IntegerValue.ToString() };
                        var tableWorkset = worksetTable.GetWorkset(workset.UniqueId);
                        if (tableWorkset.IsOpen)
                            exportWorkset.open = true;
                        exportWorkset.owner = tableWorkset.Owner;
                        exportWorkset.kind = (vim.ExportWorkset.Kind)tableWorkset.Kind;
                        viewsAndWorksets.worksets.Add(exportWorkset);
                    }
                }
                catch (Exception e)
                {
                    amazon.lib.Log.Write("On GetWorksets: {0}, stack: {1}", e.Message, e.StackTrace);
                }
            }
            catch (Exception e)
            {
                amazon.lib.Log.Write($"On {nameof(GetWorksets)}: {{0}}, stack: {{1}}", e.Message, e.StackTrace);
                var errorSb = new StringBuilder();
                errorSb.AppendLine("GetWorksets exception:");
                errorSb.AppendLine(e.ToString());
                SendReport(errorSb, false);
            }
        }

        /// <summary>
        /// With no models in the request the merge parameters become null; otherwise the current
        /// model's merge data is matched against the requested models.
        /// </summary>
        private vim.CadMergeData MergeModelDataForScheduledExport(vim.CadMergeData evvirelLinks)
        {
            if (evvirelLinks?.models?.Any() != true)
                return null;

            var mergeData = GetMergeData();
            vim.ScenesMerger.FindMatchesForRevitModel(evvirelLinks, mergeData);
            return mergeData;
        }

        /// <summary>
        /// Main export pipeline: validate document and 3D view, save if requested, open the project
        /// and build link bindings, collect sheets, export the 3D scene, then sheets and plans, and
        /// finally commit. Errors are gathered in errorSb and sent as a report in the outer
        /// finally.
        /// </summary>
        private amazon.lib.ResultInfo Export(vim.ExportArgs exportArgs, ProgressBar progressBar)
        {
            ralveto.Utils.GlobalConfig.ResetLogFlags();
            RevitEntityExport.LoadDefinitionUnitTypes();
            var errorSb = new StringBuilder();
            Exception exception = null;
            CommonUtils.ClearDocNameCache();
            try
            {
                using (new ralveto.Utils.LogStopwatch("Export v5", null, true, true))
                {
                    CommonUtils.UiApplication = UiApp;
                    CommonUtils.UiDocument = UiApp.ActiveUIDocument;
                    var uiDocument = UiApp.ActiveUIDocument;
                    var activeView = uiDocument?.ActiveView;
                    var activeViewId = activeView?.Id;
                    if (uiDocument == null)
                    {
                        amazon.lib.Log.Write("ActiveUIDocument is null. Exit.");
                        var noDocumentResult = new amazon.lib.ResultInfo(amazon.lib.Result.Failed, "Please run this command in an active project document.", null);
                        noDocumentResult.info = "";
                        return noDocumentResult;
                    }

                    var document = uiDocument.Document;
                    ralveto.Utils.PrintCollisionCats($"Revit_{UiApp.Application.Language}", CommonUtils.GetCollisionCategories(document), 0);
                    // Night exports merge scene parameters; interactive exports instead activate
                    // the view chosen in the request when it still exists as a 3D view.
                    if (exportArgs.is_night)
                    {
                        exportArgs.scene_merge_params = MergeModelDataForScheduledExport(exportArgs.scene_merge_params);
                    }
                    else if (!string.IsNullOrEmpty(exportArgs.export_params.view_uuid))
                    {
                        using (new ralveto.Utils.LogStopwatch("activate view: '" + exportArgs.export_params.view + "' uuid: (" + exportArgs.export_params.view_uuid + ")", null, true, true))
                        {
                            if (document.GetElement(exportArgs.export_params.view_uuid) is View3D view)
                            {
                                uiDocument.ActiveView = view;
                                uiDocument.RefreshActiveView();
                            }
                            else
                            {
                                amazon.lib.Log.Write("view not found!");
                            }
                        }
                    }

                    if (exportArgs.export_params.model3d && CommonUtils.Get3DView(document) == null)
                    {
                        amazon.lib.Log.Write("Getting 3D view returned null. Exit.");
                        var noViewResult = new amazon.lib.ResultInfo(amazon.lib.Result.Failed, "Please select the 3D View first.", null);
                        noViewResult.info = "";
                        return noViewResult;
                    }

                    if (!CustomExporter.IsRenderingSupported())
                    {
                        var notSupportedResult = new amazon.lib.ResultInfo(amazon.lib.Result.Failed, "3D view rendering is currently not supported in the running instance of Revit.", null);
                        notSupportedResult.info = "";
                        return notSupportedResult;
                    }

                    // Saving happens before the project is opened so a save failure stops the
                    // export before anything is written.
                    var saveResult = SaveDocument(document, exportArgs);
                    if (!saveResult.IsOk)
                        return saveResult;

                    var view3d = CommonUtils.Get3DView(document);
                    var sceneDesc = SceneDesc.NewProjectDesc(view3d, document);
                    var modelBasePoints = CommonUtils.GetModelBasePoints(document);
                    var treeFlags = (TreeFlags)ralveto.Utils.GlobalConfig.SettingsInstance.RevitTreeFlags.GetValueOrDefault(0);
                    var exportContext = new vimexp.Project.ExportContext
                    {
                        AuthoringToolName = UiApp.Application.VersionName,
                        CadModelFilePath = uiDocument.Document.PathName,
                        CadModelName = uiDocument.Document.Title,
                        ExportArgs = exportArgs,
                        SceneDesc = sceneDesc.data,
                        SiteLocation = CommonUtils.GetSiteLocation(document),
                        modelBasePoints = modelBasePoints,
                        needFixRightId = !treeFlags.HasFlag(TreeFlags.DontFixTree)
                    };
                    // For example a title "Tower" becomes "Tower.rvt", while "Tower.RVT" is left
                    // as it is.
                    if (!exportContext.CadModelName.ToLowerInvariant().EndsWith(".rvt"))
                        exportContext.CadModelName += ".rvt";

                    using (var project = vimexp.Project.OpenProject(exportContext, s => new RevitEntityExport(s), new RevitLinkMergeFactory()))
                    {
                        var referenceNode = exportArgs.sceneReferenceLocation != null ? project.SetReferenceMode() : null;
                        var exportState = new vimexp.ExportStateFile(project.CurrentBranchFolderPath(null));
                        // Binding data is built before sheet collection because PlansExporter
                        // needs it to tie sheets to scene parts.
                        var bindingData = GetBindingDataTree(project, document, view3d, referenceNode, exportState, modelBasePoints);
                        var viewSheets = new List<ViewSheet>();
                        if (exportArgs.export_params.sheets && exportArgs.export_params.int_sheets != null)
                        {
                            CollectSheets(document, exportArgs.export_params, viewSheets, progressBar);
                            amazon.lib.Log.Write("collectSheets: {0}/{1} sheets to export", viewSheets.Count, exportArgs.export_params.int_sheets.Count);
                        }

                        var result = new amazon.lib.ResultInfo(amazon.lib.Result.NotExecuted, null, null);
                        Transaction transaction = null;
                        try
                        {
                            if (exportArgs.export_params.model3d)
                            {
                                IEnumerable<ElementId> selection = !exportArgs.only_selected
                                    ? new List<ElementId>()
                                    : RevitToBeldelin.Export.GetSelection(document, uiDocument);
                                // With phases requested, the view's phase filter is cleared inside
                                // a transaction for the duration of the export and rolled back
                                // afterwards, so the model is not left changed.
                                var phaseFilter = view3d.get_Parameter(BuiltInParameter.VIEW_PHASE_FILTER);
                                if (exportArgs.export_params.phases && !phaseFilter.IsReadOnly)
                                {
                                    transaction = new Transaction(document, "Set phases filter in the current view to NONE");
                                    transaction.Start();
                                    phaseFilter.Set(ElementId.InvalidElementId);
                                    document.Regenerate();
                                }

                                using (var export = new RevitToBeldelin.Export(project, document, selection, exportArgs, progressBar))
                                using (var exporter = new CustomExporter(document, export))
                                {
                                    exporter.Export(view3d);
                                    if (exportArgs.export_params.phases && transaction != null)
                                    {
                                        transaction.RollBack();
                                        transaction = null;
                                    }

                                    amazon.lib.Log.GetErrorsString(errorSb);
                                    result = export.ResultInfo;
                                    if (!export.ResultInfo.IsSucceeded)
                                    {
                                        errorSb.AppendLine(result.ToString());
                                        return export.ResultInfo;
                                    }

                                    if (!progressBar.isCanceled)
                                    {
                                        result = new amazon.lib.ResultInfo(result.res, "Export of 3D scene was finished", null);
                                        if (result.IsSucceeded && exportArgs.export_params.model3d)
                                            exportState.SetModel3D();
                                    }
                                    else
                                    {
                                        result = new amazon.lib.ResultInfo(amazon.lib.Result.Canceled, "Export of 3D scene was canceled", null);
                                    }
                                }

                                // A preview is generated after a successful or not-executed 3D
                                // export; any other result ends the export here, and the finally
                                // below still commits or discards.
                                if (result.IsOk || result.res == amazon.lib.Result.NotExecuted)
                                {
                                    progressBar.Step(-1, "Generating preview...");
                                    CommonUtils.CreatePreview(project);
                                }
                                else
                                {
                                    return result;
                                }
                            }

                            if (exportArgs.export_params.sheets || exportArgs.export_params.views_within_model)
                            {
                                // Interactive sheet exports turn the links operation off here; it
                                // is turned back on in the finally.
                                if (!exportArgs.is_night)
                                    CommonUtils.LinksOperation(false);

                                var plansExporter = new RevitToBeldelin.Sheets.PlansExporter(project, bindingData);
                                _sheetsInProgress = true;
                                // The stopwatch's dispose callback resets _sheetsInProgress, so
                                // document events resume even if sheet export throws.
                                using (new ralveto.Utils.LogStopwatch("getting list of docs", () => _sheetsInProgress = false, true, true))
                                {
                                    // A first run records the progress timings; a resumed run
                                    // restores the saved timings and progress position.
                                    if (exportState.FirstSheetStep)
                                    {
                                        progressBar.Step(project.progressSettings.tm_3d, "getting list of docs");
                                        exportState.StatsSetPSTimes(project.progressSettings.tm_commit, project.progressSettings.tm_sheets);
                                    }
                                    else
                                    {
                                        project.progressSettings.SetTimes(exportState.ProgressTmCommit, exportState.ProgressTmSheets);
                                        exportProgress.Step(exportState.Progress, null);
                                    }

                                    var multithreaded = IsMtSheetExportAllowed(exportArgs);
                                    result = plansExporter.GetListOfPlans2D(exportArgs.export_params, viewSheets, document, progressBar, multithreaded, out _);
                                    if (result.res == amazon.lib.Result.Canceled || !result.IsSucceeded)
                                        Previews_Cancel();
                                    else
                                        Previews_WaitUntilFinished(progressBar);

                                    // Partial sheet results count as success for the rest of the
                                    // pipeline.
                                    if (result.res == amazon.lib.Result.Partial)
                                        result = amazon.lib.ResultInfo.Ok;
                                }

                                project.planesExp = plansExporter;
                                if (!result.IsSucceeded)
                                {
                                    errorSb.AppendLine(result.ToString());
                                    // When a 3D scene was also exported, a sheet failure is
                                    // reported but does not fail the whole export.
                                    if (exportArgs.export_params.model3d)
                                        result = amazon.lib.ResultInfo.Ok;
                                }
                            }
                            else if (exportArgs.export_params.model3d && !exportArgs.export_params.views_within_model)
                            {
                                var plansExporter = new RevitToBeldelin.Sheets.PlansExporter(project, bindingData);
                                plansExporter.AddHomeViewpointIfNotExistInProject(document);
                                project.planesExp = plansExporter;
                            }
                        }
                        finally
                        {
                            if (!CommonUtils.IsNightExport)
                                progressBar.Step(project.progressSettings.tm_export, LocResources.Resources.CommittingScenes);
                            if (!exportArgs.is_night)
                                CommonUtils.LinksOperation(true);
                            if (exportArgs.export_params.phases)
                                transaction?.RollBack();

                            project.OnProgress += progressBar.updateCommitSceneMsg;
                            // Close discards the changes when the result is not Ok; a failed close
                            // only replaces a result that was Ok.
                            var closeResult = project.Close(!result.IsOk, exportArgs.export_params.model3d, progressBar.ProgressAsync);
                            if (result.IsOk && !closeResult.IsOk)
                                result = closeResult;
                            project.OnProgress -= progressBar.updateCommitSceneMsg;
                            exportState.StatsSetProgtess(progressBar.Current);
                            // Reference models are exported and the state file marked committed
                            // only after a successful commit.
                            if (result.IsOk)
                            {
                                ExportReferenceModels(exportArgs);
                                exportState.SetCommited(true);
                            }

                            RestoreActiveView(exportArgs, activeView, activeViewId);
                            amazon.lib.Log.FlushRepeats(null);
                            amazon.lib.Log.ShowWarnings();
                        }

                        if (!result.IsOk && result.res != amazon.lib.Result.Canceled && result.res != amazon.lib.Result.NotExecuted)
                            errorSb.AppendLine(result.ToString());
                        return result;
                    }
                }
            }
            catch (Exception e)
            {
                amazon.lib.Log.Write($"Error during {nameof(Export)}: {e}");
                // An I/O exception recorded by the exporter takes precedence over the exception
                // caught here, and the report gets the Revit version and the tail of the journal,
                // limited by 32768.
                exception = RevitToBeldelin.Export.IoException != null ? RevitToBeldelin.Export.IoException : e;
                errorSb.AppendLine(exception.ToString());
                try
                {
                    errorSb.AppendLine(UiApp.Application.VersionName);
                    errorSb.AppendLine("Journal:");
                    ralveto.ExceptionSubmit.logAppendFile(UiApp.Application.RecordingJournalFilename, 0, errorSb, 32768);
                    errorSb.AppendLine();
                }
                catch
                {
                }
                return amazon.lib.ResultInfo.FromException(exception, "Export 3D");
            }
            finally
            {
                // Reports are sent as informational when no exception occurred, and as error
                // reports otherwise.
                CommonUtils.ClearDocNameCache();
                amazon.lib.Log.ClearErrors();
                if (errorSb.Length != 0)
                    SendReport(errorSb, exception == null);
            }
        }

        /// <summary>
        /// On the first step the link hierarchy is built and stored in DocumentStack; on a resumed
        /// export the previous links are reused, grouped by display name and preferring a visible
        /// node for each name.
        /// </summary>
        private static Dictionary<string, vimexp.BindingData> GetBindingDataTree(vimexp.Project vibProject, Document document, View3D view3d, vim.VimedTreeNode parentNode, vimexp.ExportStateFile exportParamsState, vim.ModelBasePoints modelBasePoints)
        {
            if (exportParamsState.FirstSheetStep)
            {
                vibProject.nodesEntities.SavePositioningsToDb(ralveto.Utils.GetAvailablePositionings(modelBasePoints));
                using (new ralveto.Utils.LogStopwatch("Creating scene hierarchy", null, true, false))
                {
                    var doc2BindNode = new Dictionary<string, vimexp.Project.SceneStorageDesc>();
                    CreateLinksHierarchy(document, view3d, vibProject, parentNode, doc2BindNode);
                    DocumentStack.SetDoc2BindNode(doc2BindNode);
                    return doc2BindNode.ToDictionary(p => p.Key, p => new vimexp.BindingData
                    {
                        bindId = p.Value.bindData,
                        worldTransform = new vim.Transform_d(p.Value.node.worldTransform)
                    });
                }
            }

            amazon.lib.Log.Write("UsePrevLinks");
            var linksByName = vibProject.UsePrevLinks().childs.ToLookup(item => item.display_name);
            var result = new Dictionary<string, vimexp.BindingData>();
            foreach (var group in linksByName)
            {
                var node = group.FirstOrDefault(item => !item.invisible) ?? group.First();
                var bindId = ralveto.Project.PermanentInstanceCadPartId.Create(node.EvvirelId, (long)node.unique_id);
                result[group.Key] = new vimexp.BindingData { bindId = bindId, worldTransform = node.transform };
            }
            return result;
        }

        /// <summary>
        /// Saves only for interactive sheet exports of a modified document when save_changes is
        /// set; failures return Failed with the exception message.
        /// </summary>
        private static amazon.lib.ResultInfo SaveDocument(Document document, vim.ExportArgs exportArgs)
        {
            if (!exportArgs.export_params.sheets || exportArgs.is_night || !document.IsModified || !exportArgs.save_changes)
                return amazon.lib.ResultInfo.Ok;

            try
            {
                document.Save();
                return amazon.lib.ResultInfo.Ok;
            }
            catch (Exception e)
            {
                amazon.lib.Log.Write("On Export document.Save: {0}, stack: {1}", e.Message, e.StackTrace);
                return new amazon.lib.ResultInfo(amazon.lib.Result.Failed, "Exception occurred during of saving the document : " + Environment.NewLine + e.Message, null);
            }
        }

        /// <summary>
        /// Exports one reference IFC file through another CAD instance: the importer path comes
        /// from the registry, the service launches it with the quoted file path (embedded quotes
        /// removed), and PartialExportRequestThread continues once the launch answers.
        /// </summary>
        private void PartialExport(string ifcFile, vim.ExportArgs exportPartArgs, DorviLin.RPC.ProgressAsync progressAsync, Action<amazon.lib.Result, string> answer)
        {
            var importerLocation = GetImporterLocation();
            if (string.IsNullOrEmpty(importerLocation))
            {
                amazon.lib.Log.Write("Location 'ImportIFC' not found");
                answer(amazon.lib.Result.Failed, "Location 'ImportIFC' not found");
                return;
            }

            var launchArgs = new DorviLin.MsgArg
            {
                asStrings = new DorviLin.MsgStrings { list = new List<string>(2) { importerLocation, "\"" + ifcFile.Replace("\"", string.Empty) + "\"" } },
                asBool = new DorviLin.MsgArgBool { val = true }
            };
            DorviLin.ServiceClient.Singleton.appMaster.rpc.request(DorviLin.ServiceClient.Singleton.appMaster.appShare, "rpcRequestLaunchCad", DorviLin.MsgArg.SerializeToBytes(launchArgs), (launchResult, launchData) =>
            {
                PartialExportRequestThread(launchResult, launchData, importerLocation, ifcFile, exportPartArgs, progressAsync, (res, msg) =>
                {
                    amazon.lib.Log.Write(msg);
                    answer(res, msg);
                });
            });
        }

        /// <summary>
        /// Reads the importer's Location from HKEY_CURRENT_USER first and from HKEY_LOCAL_MACHINE
        /// when that is empty, under a key ending with config.custom_id.
        /// </summary>
        private string GetImporterLocation()
        {
            var keyPath = "Software\\Daltalia LLC\\Beldelin\\CADs\\" + _appMaster.config.custom_id;
            var location = ralveto.Utils.RegGetString(ralveto.Utils.HKEY_CURRENT_USER, keyPath, "Location", false);
            if (!string.IsNullOrEmpty(location))
                return location;
            return ralveto.Utils.RegGetString(ralveto.Utils.HKEY_LOCAL_MACHINE, keyPath, "Location", false);
        }

        /// <summary>
        /// On a worker thread, checks the launch result and peer id, finds the mirror client, waits
        /// until it reports the IFC file as its active document (case-insensitive), then starts the
        /// part-export task. The wait fails after 60 minutes or when the client disconnects.
        /// </summary>
        private static void PartialExportRequestThread(DorviLin.RPC.Result launchResult, byte[] launchData, string importerLocation, string ifcFile, vim.ExportArgs exportPartArgs, DorviLin.RPC.ProgressAsync progressAsync, Action<amazon.lib.Result, string> answer)
        {
            StartThread(() =>
            {
                if (launchResult != DorviLin.RPC.Result.Ok)
                {
                    answer(amazon.lib.Result.Failed, "PartialExport: Error launch " + importerLocation + " '" + ifcFile + "'");
                    return;
                }

                var peerId = DorviLin.MsgArgInt.Deserialize(launchData).val;
                if (peerId < 0)
                {
                    answer(amazon.lib.Result.Failed, "PartialExport: Error launch " + importerLocation + " '" + ifcFile + "'");
                    return;
                }

                if (!(DorviLin.ServiceClient.Singleton.GetApp(peerId) is DorviLin.AppCadMirrorClient appCad))
                {
                    answer(amazon.lib.Result.Failed, "PartialExport: Unable get AppCadMirrorClient");
                    return;
                }

                amazon.lib.Log.Write("PartialExport: LoadingCad: {0}", DateTime.Now);
                var startTime = DateTime.Now;
                while (!string.Equals(appCad.documentActive, ifcFile, StringComparison.InvariantCultureIgnoreCase))
                {
                    if (DateTime.Now - startTime > TimeSpan.FromMinutes(60))
                    {
                        answer(amazon.lib.Result.Failed, "PartialExport: Timeout Cad loading scene");
                        return;
                    }

                    if (!appCad.IsConnected)
                    {
                        answer(amazon.lib.Result.Failed, "PartialExport: Cad ended on open scene");
                        return;
                    }
                }

                amazon.lib.Log.Write("PartialExport: LoadedCad: {0}", DateTime.Now);
                appCad.rpc.task("rpcPartExport", vim.ExportArgs.SerializeToBytes(exportPartArgs), (exportRpcResult, exportData) =>
                {
                    PartialExportTaskThread(exportRpcResult, exportData, appCad, importerLocation, ifcFile, progressAsync, answer);
                }, progressAsync, null);
            }, answer);
        }

        /// <summary>
        /// The launched CAD is closed first if still connected; then res 0 means Ok, a cancel
        /// request means Canceled, and any other res is cast to amazon.lib.Result and reported with
        /// its error message.
        /// </summary>
        private static void PartialExportTaskThread(DorviLin.RPC.Result exportRpcResult, byte[] exportData, DorviLin.AppCadMirrorClient appCad, string importerLocation, string ifcFile, DorviLin.RPC.ProgressAsync progressAsync, Action<amazon.lib.Result, string> answer)
        {
            StartThread(() =>
            {
                if (appCad.IsConnected)
                {
                    DorviLin.ServiceClient.Singleton.appMaster.rpc.action("rpcActionCloseCad",
                        DorviLin.MsgArg.SerializeToBytes(new DorviLin.MsgArg { asInt = new DorviLin.MsgArgInt { val = appCad.PeerID } }),
                        DorviLin.ServiceClient.Singleton.appMaster.appShare, false);
                }

                if (exportRpcResult != DorviLin.RPC.Result.Ok)
                {
                    answer(amazon.lib.Result.Failed, $"{nameof(PartialExport)}: {importerLocation} '{ifcFile}' RPC error: {exportRpcResult}");
                    return;
                }

                if (exportData == null)
                {
                    answer(amazon.lib.Result.NullData, "PartialExport: exporter return data == null");
                    return;
                }

                var exportResult = vim.ExportArgs.Deserialize(exportData);
                if (exportResult.res == 0)
                {
                    amazon.lib.Log.Write("PartialExport: EndedCad: {0}", DateTime.Now);
                    answer(amazon.lib.Result.Ok, null);
                    return;
                }

                if (progressAsync.isCancelRequest())
                {
                    answer(amazon.lib.Result.Canceled, "PartialExport: export canceled");
                    return;
                }

                var result = (amazon.lib.Result)exportResult.res;
                amazon.lib.Log.Write("PartialExport: export error {0} '{1}' '{2}'", result, exportResult.error_message, exportResult.user_message);
                answer(result, exportResult.error_message);
            }, answer);
        }

        /// <summary>
        /// Each line of revit_batch.txt in the working folder is a reference file exported one
        /// after another, each waited for by polling a flag every second; reference exports
        /// themselves skip this step because their sceneReferenceLocation is set.
        /// </summary>
        private void ExportReferenceModels(vim.ExportArgs exportArgs)
        {
            if (!exportArgs.export_params.model3d || exportArgs.sceneReferenceLocation != null)
                return;

            var batchFilePath = Path.Combine(ralveto.Utils.GlobalConfig.WorkingFolder, "revit_batch.txt");
            if (!File.Exists(batchFilePath))
                return;

            var references = File.ReadAllLines(batchFilePath);
            if (!references.Any())
                return;

            amazon.lib.Log.Write($"Count of reference models count is: {references.Length}");
            try
            {
                var progressAsync = new DorviLin.RPC.ProgressAsync(null, true);
                foreach (var reference in references)
                {
                    var exportPartArgs = new vim.ExportArgs
                    {
                        project_folder_name = exportArgs.project_folder_name,
                        document_cad_id = exportArgs.document_cad_id,
                        project_revision_id = exportArgs.project_revision_id,
                        sceneReferenceLocation = new vim.SceneReferenceLocation(),
                        export_params = new vim.ExportParams { model3d = true }
                    };
                    var answer = false;
                    System.Threading.Tasks.Task.Factory.StartNew(() =>
                    {
                        PartialExport(reference, exportPartArgs, progressAsync, (_, __) => answer = true);
                    }).ContinueWith(t => { amazon.lib.Log.Write("{0}", t.Exception); answer = true; }, System.Threading.Tasks.TaskContinuationOptions.OnlyOnFaulted);
                    while (!answer)
                        Thread.Sleep(1000);
                }
            }
            catch (Exception e)
            {
                amazon.lib.Log.Warning("Error at ExportReferenceModels: " + e.Message);
            }
        }

        /// <summary>
        /// Returns the user to the view active before the export; night runs skip it, and a view
        /// object that is no longer valid is fetched again by its id.
        /// </summary>
        private void RestoreActiveView(vim.ExportArgs exportArgs, View activeView, ElementId activeViewId)
        {
            if (exportArgs.is_night || UiApp?.ActiveUIDocument == null)
                return;

            var viewName = "n/a";
            try
            {
                if (activeView == null || !activeView.IsValidObject)
                {
                    if (activeViewId != null)
                        activeView = UiApp.ActiveUIDocument.Document.GetElement(activeViewId) as View;
                }

                viewName = activeView.Name;
                UiApp.ActiveUIDocument.ActiveView = activeView;
            }
            catch (Exception e)
            {
                amazon.lib.Log.Write("ERROR restoring activeView [" + viewName + "]: " + e.Message);
            }
        }

        /// <summary>
        /// Lists the main document first, then every link instance and point cloud in it, and for
        /// each loaded link also the point clouds inside that link's document.
        /// </summary>
        private vim.CadMergeData GetMergeData()
        {
            try
            {
                var uiDocument = UiApp.ActiveUIDocument;
                if (uiDocument?.Document == null)
                {
                    amazon.lib.Log.Write("GetMergeData uiDocument == null cancel");
                    return null;
                }

                var document = uiDocument.Document;
                var mergeData = new vim.CadMergeData
                {
                    models = new List<vim.CadModelMergeData> { RevitLinkMerger.GetMainMergeData(document) }
                };
                var linkInstances = new FilteredElementCollector(document).OfClass(typeof(RevitLinkInstance));
                var pointClouds = new FilteredElementCollector(document).OfClass(typeof(PointCloudInstance));
                foreach (var instance in linkInstances.Concat(pointClouds).OfType<Instance>())
                {
                    var instanceMergeData = RevitLinkMerger.GetLinkInstanceMergeData(instance);
                    mergeData.models.Add(instanceMergeData);
                    if (instance is RevitLinkInstance linkInstance)
                    {
                        var linkDocument = linkInstance.GetLinkDocument();
                        if (linkDocument != null)
                        {
                            foreach (var pointCloud in new FilteredElementCollector(linkDocument).OfClass(typeof(PointCloudInstance)).OfType<Instance>())
                            {
                                var pointCloudMergeData = RevitLinkMerger.GetLinkInstanceMergeData(pointCloud);
                                mergeData.models.Add(pointCloudMergeData);
                            }
                        }
                    }
                }
                return mergeData;
            }
            catch (Exception e)
            {
                amazon.lib.Log.Write("On GetMergeData: {0}, stack: {1}", e.Message, e.StackTrace);
                var errorSb = new StringBuilder();
                errorSb.AppendLine("GetMergeData exception:");
                errorSb.AppendLine(e.ToString());
                SendReport(errorSb, false);
                return null;
            }
        }

        #endregion
    }
}
