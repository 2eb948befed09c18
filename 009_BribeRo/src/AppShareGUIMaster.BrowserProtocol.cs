/*
 * Handles work that reaches this application from outside: a browser URL launch, and RPC calls for
 * multi-import, sheet previews, script commands, import scheduling, project upload, sync and
 * conversion, and clipboard image reads. Most RPC handlers do not run on the calling thread. They
 * post their work to the WPF dispatcher or to MainThreadActions and reply through the answer
 * callback, sometimes from a later asynchronous completion. Several modes start the host with
 * HostStartup and then hook OnAppDisconnected so that the process exits when its partner app goes
 * away. The fields active, preview_cad_app, viewerMirrorClient and importSheduler carry state from
 * an init call to later calls, so the init request has to arrive first.
 */
using amazon.lib;
using DorviLin;
using SQLite;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ScriptCommands;
using static DorviLin.AppCommon;
using ralveto;
using vim;
using vimexp;
using vim.Rpc;
using vim.ViewerRpc;
using Project = ralveto.Project;
using Guid = System.Guid;
using LitJson;
namespace BribeRo
{
    public partial class AppShareGUIMaster : AppMasterClient, IDirectImportSupporter, IAsyncImportSupporter
    {
        private DirectImportState DirectImportState {get;set;}
        #region Browser protocol
        public bool ExecuteBrowserProtocol(string url)
        {
            SLog.Warning("-browser_protocol {0}", url);
            // The protocol prefix is matched case-insensitively and stripped, so the rest is a
            // slash-separated path such as "viewer/bucket/command".
            if (url.StartsWith(protocolId, StringComparison.InvariantCultureIgnoreCase))
                url = url.Substring(protocolId.Length, url.Length - protocolId.Length);
            // For "viewer/mybucket/open" the split gives ["viewer","mybucket","open"]. Extra
            // segments after the third are allowed and are passed on to the manager with the rest
            // of the array.
            string[] urlComponents = url.Split('/');
            if (urlComponents == null || urlComponents.Length < 3)
            {
                string msg = "wrong number of paramerters (expected 3): " + url;
                SLog.Error(msg);
                MessageBox.Show(msg, "Evvirel");
                return false;
            }
            if (urlComponents[0] != "viewer")
            {
                string msg = "first parameter is not 'viewer': " + url;
                SLog.Error(msg);
                MessageBox.Show(msg, "Evvirel");
                return false;
            }
            if (string.IsNullOrEmpty(urlComponents[1])) //bucket name or file name
            {
                string msg = "bucket name is empty (second paramerter): " + url;
                SLog.Error(msg);
                MessageBox.Show(msg, "Evvirel");
                return false;
            }
            if (string.IsNullOrEmpty(urlComponents[2]))
            {
                string msg = "command is empty (third paramerter): " + url;
                SLog.Error(msg);
                MessageBox.Show(msg, "Evvirel");
                return false;
            }
            // A machine-wide mutex named after the full URL makes a second launch with the
            // identical URL wait and then give up instead of handling it twice. A null result
            // means the mutex could not be taken, and the launch is rejected.
            System.Threading.Mutex mutex = CreateMutex(url);
            if (mutex == null)
                return false;
            SplashScreen splash = new SplashScreen("../pictures/splash_screen.png");
            splash.Show(false, true);
            // The splash is shown before HostStartup so it stays visible during the host startup.
            App.THIS.HostStartup("gui_browser_protocol", false, true);
            // The manager receives the held mutex and the splash, so they stay alive after this
            // method returns.
            var browserProtocolManager = new ViewerBrowserProtocolManager(urlComponents, mutex, splash);
            // Start is queued on the main thread only after the online-state request calls back.
            // Returning true means the handling was scheduled, not that it finished.
            ServiceClient.Singleton.appMaster.webShareOnlineRequestState(() =>
            {
                MainThreadActions.Add(browserProtocolManager.Start); //jump to main thread
            });
            return true;
        }
        private System.Threading.Mutex CreateMutex(string url)
        {
            // The Global prefix puts the name in the machine-wide namespace, and the braces wrap
            // the raw URL. Two URLs that differ only in letter case therefore give different
            // mutexes, even though the prefix check above ignores case.
            string globallyUniqueString = string.Format("Global\\{{{0}}}", url);
            // The access rule grants full control to the World SID, so processes running under
            // other accounts or sessions can open the same named mutex.
            MutexAccessRule rule = new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), MutexRights.FullControl, AccessControlType.Allow);
            MutexSecurity mutexSecurity = new MutexSecurity();
            mutexSecurity.AddAccessRule(rule);
            try
            {
                bool mutexWasCreated = false;
                System.Threading.Mutex mutex = new System.Threading.Mutex(false, globallyUniqueString, out mutexWasCreated, mutexSecurity);
                bool hasHandle = false;
                try
                {
                    try
                    {
                        // Waits at most two seconds for ownership. A timeout leaves hasHandle
                        // false and the method returns null.
                        hasHandle = mutex.WaitOne(2000, false);
                        if (hasHandle == false)
                            SLog.Error("mutex: Timeout waiting for exclusive access");
                    }
                    catch (AbandonedMutexException)
                    {
                        // An abandoned mutex means the previous owner exited without releasing it.
                        // The wait still grants ownership, so this counts as success.
                        hasHandle = true;
                    }
                    catch (Exception)
                    {
                        hasHandle = false;
                    }
                }
                finally
                {
                    if (!hasHandle)
                    {
                        mutex.ReleaseMutex();
                        mutex.Dispose();
                        mutex = null;
                    }
                }
                // On success the caller receives the mutex while this thread still owns it.
                return mutex;
            }
            catch (Exception ex)
            {
                SLog.Error("ex: " + ex.ToString());
                return null;
            }
        }
        #endregion

        /// <summary>
        /// Reads lm_settings.potreeMinSpacing from the editor scene settings JSON. It falls back to
        /// 0.02 when the settings, the section or the key are missing.
        /// </summary>
        private static float getPointCloudMinSpacingV4(Project project)
        {
            LitJson.JsonData sceneSettings = project.Prj4_EditorSceneSettingsJson();
            LitJson.JsonData lmSettings;
            float minSpacing;
            if (sceneSettings != null && sceneSettings.TryGetValue("lm_settings", out lmSettings) && lmSettings.TryGetValue("potreeMinSpacing", out minSpacing))
                return minSpacing;
            return 0.02f;
        }
        /// <summary>
        /// Downloads the project's e_settings content when there is any. The caller's cancellation
        /// is forwarded to a local progress object whose update callback ignores reports. The
        /// result is true only when cancellation was requested on the outer progress. It is false
        /// when no such content exists or the download ran without cancellation.
        /// </summary>
        private static async Task<bool> TryDownloadESettingsV4(Project project, ProgressAsyncBase progress)
        {
            var content = project.GetContent(ralveto.db.ContentType.e_settings, null);
            if (content != null)
            {
                var progressUpdate = new ProgressAsync((ProgressAsyncInterface prs) => { }, false);
                // This listener links the outer cancel request to the inner download. It is
                // removed after the await so later cancels do not touch a finished download.
                Action onCancel = () => progressUpdate.CancelRequest();
                progress.AddCancelRequestListener(onCancel);
                amazon.lib.Log.Write("RequestExport.Stage: request e_settings");
                await RevisionControl.DownloadContentByIndexAsync(content, 0, progressUpdate, -1, 1);
                progress.RemCancelRequestListener(onCancel);
                return progress.isCancelRequest();
            }
            return false;
        }

        #region UploaderUpload
        public void RpcRequest_Import_MultiImport(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            // The request is deserialized on the RPC thread before the background task starts, so
            // malformed data throws here rather than inside the task.
            var request = MultiImportRequest.Deserialize(data);

            System.Threading.Tasks.Task.Run(async () =>
            {
                // The import runs on the thread pool, and the continuation always produces an
                // answer, whether the task succeeded or faulted.
                await MultiImport(request).ContinueWith((t) => AnswerMultiImport(t, answer));
            });
        }
        public void RpcRequest_Import_MultiScheduling(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            var request = MultiImportRequest.Deserialize(data);

            System.Threading.Tasks.Task.Run(async () =>
            {
                // Scheduling uses the same answering path as import, so both calls return the same
                // Response format.
                await MultiScheduling(request).ContinueWith((t) => AnswerMultiImport(t, answer));
            });
        }

        /// <summary>
        /// If the import or scheduling faulted, the error is logged and answered as an error.
        /// </summary>
        static void AnswerMultiImport(System.Threading.Tasks.Task<Response> t, Action<byte[]> answer)
        {
            if (t.IsFaulted)
            {
                SLog.Error(t.Exception.ToString());
                answer.Invoke(new Response() { Status = ResultStatus.Error, Message = t.Exception.ToString() }.Serialize());
                return;
            }
            // A task that did not fault has its Response serialized unchanged, including whatever
            // status the import itself set.
            answer.Invoke(t.Result.Serialize());
        }

        #endregion
        public void rpcPreviewInit(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            // Preview mode: this runs on the WPF dispatcher, starts the host as "preview_render"
            // and sets active, which the later preview calls check before touching the generator.
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                try
                {
                    App.THIS.HostStartup("preview_render", false, false);
                    active = true;
                    if (data != null)
                    {
                        // The optional payload is an integer app id of the hosting CAD client. A
                        // negative value means no host app is tracked.
                        int constId = MsgArgInt.Deserialize(data).val;
                        if (constId >= 0)
                            preview_cad_app = ServiceClient.Singleton.GetApp(constId);
                    }
                    // When the tracked CAD app disconnects, the preview generator is closed and
                    // the process exits with -1. If no host app was set, the comparison never
                    // matches a connected app.
                    Action<AppClient> disconnectFunc = (AppClient app) =>
                    {
                        if (app == preview_cad_app)
                            MainThreadActions.Add(() =>
                            {
                                SLog.Write("preview_render: Host Cad ended");
                                if (active)
                                    VectorSheetPreviewGenerator.CloseInstance();

                                App.OpAppExit(-1);
                            });
                    };
                    OnAppDisconnected += disconnectFunc;
                    // The acknowledgement carries no data. It is also sent on failure, before
                    // exiting, so the caller is not left waiting.
                    answer(null);
                }
                catch (Exception ex)
                {
                    SLog.Write(ex.ToString());
                    answer(null);
                    App.OpAppExit(-1);
                }
            }));
        }
        public void rpcMakePreview(AppCommon from, byte[] data)
        {
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                try
                {
                    var arg = MsgArg.Deserialize(data);
                    // The payload needs at least three strings: project name, sheet name and
                    // output folder. Fewer strings throw an index error, which is caught and
                    // logged. This call has no answer channel, so the sender is not told.
                    string[] values = arg.asStrings.list.ToArray();
                    string projectName = values[0];
                    string sheetName = values[1];
                    string outDir = values[2];
                    SLog.Write("Add to queue (preview): " + projectName + ", " + sheetName);
                    VectorSheetPreviewGenerator.Instance.AddToQueueMakePreview(projectName, sheetName, outDir);
                }
                catch (Exception ex)
                {
                    SLog.Write(ex.ToString());
                }
            }));
        }
        public void rpcConvertToPdfAndMakePreview(AppCommon from, byte[] data)
        {
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                try
                {
                    var arg = MsgArg.Deserialize(data);
                    // The same layout as a preview request, with a fourth string naming the source
                    // PDF.
                    string[] values = arg.asStrings.list.ToArray();
                    string projectName = values[0];
                    string sheetName = values[1];
                    string outputDir = values[2];
                    string sourcePdf = values[3];
                    SLog.Write("Add to queue (convert): " + projectName + ", " + sheetName + ", " + outputDir);
                    VectorSheetPreviewGenerator.Instance.AddToQueueConvertToPdf(projectName, sheetName, outputDir, sourcePdf);
                }
                catch (Exception ex)
                {
                    SLog.Write(ex.ToString());
                }
            }));
        }
        public void rpcClosePreview(AppCommon from, byte[] data)
        {
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                // The generator is closed only if preview mode was started, and the process then
                // exits with code 0 in either case.
                if (active)
                    VectorSheetPreviewGenerator.CloseInstance();
                SLog.Write("Close");
                App.OpAppExit(0);
            }));
        }
        public void rpcCancelPreview(AppCommon from, byte[] data)
        {
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                if (active)
                    VectorSheetPreviewGenerator.CancelInstance();
                SLog.Write("Cancel");
            }));
        }
        public void rpcWaitPreview(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                SLog.Write("Wait until finished");
                // The answer is sent only from the completion callback, so the caller blocks until
                // WaitUntilFinished reports completion. When active is false, no answer is sent at
                // all.
                if (active)
                    VectorSheetPreviewGenerator.WaitUntilFinished(() =>
                    {
                        SLog.Write("Finished");
                        answer(null);
                    });
            }));
        }

        #region ScriptCommands
        /// <summary>
        /// Set once InitScriptCommands has run, even when no viewer was found.
        /// </summary>
        public bool ScriptCommandsModeInitialized { get; private set; }
        /// <summary>
        /// Starts the host in script-command mode and binds to a viewer mirror client. The process
        /// exits with -1 once that viewer disconnects.
        /// </summary>
        public void InitScriptCommands()
        {
            App.THIS.HostStartup("script_commands", false, true);
            Action<AppClient> disconnectFunc = (AppClient app) =>
            {
                if (app == viewerMirrorClient)
                    MainThreadActions.Add(() =>
                    {
                        viewerMirrorClient = null;
                        SLog.Write("script_commands: Viewer app closed");

                        App.OpAppExit(-1);
                    });
            };
            OnAppDisconnected += disconnectFunc;
            // Enumeration is synchronous here, so viewerMirrorClient is already set or still null
            // when the log line below runs.
            ServiceClient.Singleton.EnumerateApps(this.ViewersEnumeratorFunc);
            if(viewerMirrorClient != null)
                SLog.Write($"script_commands: Connected viewer app with peer id {viewerMirrorClient.PeerID}");
            else
                SLog.Write($"script_commands: Error: No viewer apps found");
            ScriptCommandsModeInitialized = true;
        }
        /// <summary>
        /// The enumeration callback returns true to keep scanning and false to stop. The first
        /// AppViewerMirrorClient found is therefore the one used.
        /// </summary>
        private bool ViewersEnumeratorFunc(AppClient app)
        {
            if (!(app is AppViewerMirrorClient mirrorClient))
                return true;
            viewerMirrorClient = mirrorClient;
            return false;
        }
        public void OverlaySheet(string sheetName, int viewportIndex)
        {
            // The request runs on the main thread, where viewerMirrorClient is read and cleared,
            // so the null check and the send see the same value.
            MainThreadActions.Add(() =>
            {
                SLog.Write($"script_commands: Called OverlaySheet {sheetName}, {viewportIndex}");
                if (viewerMirrorClient == null)
                {
                    SLog.Write($"script_commands: Peer viewer not connected");
                    return;
                }
                var args = new OverlaySheet()
                {
                    sheetName = sheetName,
                    viewportIndex = viewportIndex,
                };
                byte[] data = Command.SerializeToBytes(new Command()
                {
                    overlaySheet = args,
                    type = Command.CommandType.OverlaySheet
                });
                // The command is sent as an RPC request named "rpcScriptCommand". The reply
                // callback is empty, so the result is ignored.
                viewerMirrorClient.rpc.request("rpcScriptCommand", data, (result, bytesRes) =>
                {

                });
            });
        }
        #endregion



        #region ImportSheduler
        public void ActivateImportSheduler()
        {
            MainThreadActions.Add(() =>
            {
                // The scheduler is copied to a local so the null check and the calls use the same
                // instance even if the field is cleared later.
                var shed = importSheduler;
                if (shed != null)
                {
                    shed.Activate();
                    if (App.THIS.nightWindow != null)
                    {
                        // The night window's OnActivate is marshalled to the WPF dispatcher
                        // because it is a UI object.
                        Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                        {
                            App.THIS.nightWindow?.OnActivate();
                        }));
                    }
                }
            });
        }
        public void rpcActionActivateImportSheduler(AppCommon from, byte[] data)
        {
            ActivateImportSheduler();
        }


        /// <summary>
        /// Shows the scheduler window once it exists. If the scheduler is running but the night
        /// window has not been created yet, this re-posts itself to the dispatcher and retries
        /// until the window appears. With no scheduler it does nothing.
        /// </summary>
        private void requestActivateImportShedulerGUI()
        {
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                var shed = importSheduler;
                var night = App.THIS.nightWindow;
                if (shed != null)
                {
                    if (night == null)
                        requestActivateImportShedulerGUI();
                    else if (!night.IsVisible)
                        night.Show();
                }
            }));
        }

        public void rpcActionActivateImportShedulerGUI(AppCommon from, byte[] data)
        {
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                SLog.Write("Start ImportSheduler GUI");
                requestActivateImportShedulerGUI();
            }));
        }

        public void rpcRequestImportShedule(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            // Every way out of scheduling goes through here. On the main thread it clears the
            // scheduler, sends the response and ends the process with code 0.
            Action<byte[]> doExit = (byte[] responce) =>
            {
                MainThreadActions.Add(() =>
                {
                    importSheduler = null;
                    answer(responce);
                    App.OpAppExit(0);
                });
            };
            // The request is refused, and the process exits, when it does not come from appShare,
            // when a scheduler already exists or when there is no payload.
            if (from != appShare || importSheduler != null || data == null)
            {
                doExit(null);
                return;
            }
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                try
                {
                    active = true;
                    App.THIS.HostStartup("gui_shedule", true, true);
                    SLog.Write("Start ImportSheduler, workingFolder: '" + ralveto.Utils.GlobalConfig.WorkingFolder + "'");
                    // The payload is a single boolean that says whether Begin should activate the
                    // GUI.
                    bool activateGUI = MsgArg.Deserialize(data).asBool.val;
                    // The scheduler's completion callback leads into doExit, so finishing a
                    // schedule also ends this process.
                    importSheduler = new ImportSheduler(this, (byte[] responce) =>
                    {
                        doExit(responce);
                    });
                    // Begin is deferred until the online-state request calls back. importSheduler
                    // is set before this call.
                    this.webShareOnlineRequestState(() =>
                    {
                        importSheduler.Begin(activateGUI);
                    });
                }
                catch (Exception ex)
                {
                    SLog.Write(ex.ToString());
                    doExit(null);
                }
            }));
        }
        #endregion


        #region Uploader
        public void rpcTaskUploaderUpload(AppCommon from, byte[] data, Action<byte[]> answer, ProgressAsyncInterface progress)
        {
            MainThreadActions.Add(() =>
            {
                try
                {
                    // Without a restored login ticket the request is answered with an
                    // access-denied ResultInfo and nothing is opened.
                    if (!UserInfo.IsLogin)
                    {
                        SLog.Write("UploaderUpload. Not Restored ticket");
                        answer(ResultInfo.SerializeToBytes(new ResultInfo(Result.ERR_ACCESSDENIED, "Not Restored ticket", null)));
                        return;
                    }
                    var arg = UpdaterArgs.Deserialize(data);

                    RevisionControl.CreateProjectParams createParams = new RevisionControl.CreateProjectParams();
                    createParams.name = arg.cr_name;
                    // The license passed to project creation is rebuilt field by field from the
                    // cr_ values in the request. The role is cast from its integer wire form.
                    createParams.license = new UserInfo.License { id = arg.cr_lic_id, name = arg.cr_lic_name, role = (UserInfo.UserRole)arg.cr_lic_role, region = arg.cr_lic_region, frozen = arg.cr_lic_frozen, clashAutomation = arg.cr_lic_clashAutomation, allowClashBCFExport = arg.cr_lic_allowClashBCFExport };
                    createParams.is_cloud = arg.cr_is_cloud;
                    createParams.shared_location_path = arg.cr_shared_location_path;

                    // The local project is opened from the request's folder with no bucket, and
                    // its viewer revision is selected before upload.
                    var project = RevisionControl.OpenProject(new ProjectReference(null, ProjectReference.MakeFilePath(arg.folder), null), false);
                    project.Prj4_selectViewerRevision();

                    RevisionControl.Prj4_RequestUploadProject(createParams, project, (ResultInfo resInfo, Project prj) =>
                    {
                        // When the upload returns a created project, that one is disposed.
                        // Otherwise the project opened here is disposed.
                        if (prj != null)//cr-prj created
                            prj.Dispose();
                        else
                            project.Dispose();
                        answer(ResultInfo.SerializeToBytes(resInfo));
                    }, progress, false);
                }
                catch (Exception ex)
                {
                    SLog.Write(ex.ToString());
                    answer(ResultInfo.SerializeToBytes(new ResultInfo(Result.ERR_OTHER, null, ex)));
                }
            });
        }
        public void rpcTaskUploaderSync(AppCommon from, byte[] data, Action<byte[]> answer, ProgressAsyncInterface progress)
        {
            MainThreadActions.Add(() =>
            {
                try
                {
                    // Unlike the upload handler, sync reports failures in UpdaterArgs form, so the
                    // caller reads one reply type in every case.
                    if (!UserInfo.IsLogin)
                    {
                        SLog.Write("UploaderSync. Not Restored ticket");
                        answer(UpdaterArgs.SerializeToBytes(new UpdaterArgs()
                        {
                            result = (int)Result.ERR_ACCESSDENIED,
                            result_info = "Not Restored ticket",
                        }));
                        return;
                    }
                    var arg = UpdaterArgs.Deserialize(data);
                    ProjectReference prjRef = new ProjectReference(arg.bucket, ProjectReference.MakeFilePath(arg.folder), arg.shared_location_path);
                    Project prj = null;
                    // An existing local project is opened only when a folder is given and
                    // update_only is false. Otherwise SyncV4 receives a null project and works
                    // from the reference alone.
                    if (!string.IsNullOrEmpty(arg.folder) && !arg.update_only)//update revision or update properties
                    {
                        prj = RevisionControl.TryOpenProject(prjRef);
                        // A project that is already cleared is still passed to SyncV4, but without
                        // selecting a revision or opening its user properties.
                        if (prj != null && !prj.IsCleared)
                        {
                            prj.Prj4_selectViewerRevision();
                            prj.UserProps.Open(prj, null);
                        }
                    }

                    // Cached project info is dropped before syncing, so the sync reads fresh
                    // state.
                    RevisionControl.ClearProjectInfoCache();
                    RevisionControl.SyncV4(prj, prjRef, arg.revision, false, (Project script_prj, ResultInfo resInfo, bool updated) =>
                    {
                        UpdaterArgs res = new UpdaterArgs() { result = (int)resInfo.res, result_info = resInfo.info };

                        res.bucket = arg.bucket;
                        // License id and role come from the project the sync returns, when that
                        // project has parameters.
                        if (script_prj != null && script_prj.Params != null)
                        {
                            res.license_id = script_prj.Params.license_id;
                            res.license_role = (int)script_prj.Params.license_role;
                        }

                        // The folder and path in the reply come from the locally opened project if
                        // there was one. Otherwise they come from the project the sync returns,
                        // and only that one is disposed here.
                        if (prj != null)
                        {
                            res.folder = prj.GetProjectReference().FolderName;
                            res.shared_location_path = prj.GetProjectReference().LocalStoragePath;
                            prj.Dispose();
                        }
                        else if (script_prj != null)
                        {
                            res.folder = script_prj.GetProjectReference().FolderName;
                            res.shared_location_path = script_prj.GetProjectReference().LocalStoragePath;
                            script_prj.Dispose();
                        }
                        answer(UpdaterArgs.SerializeToBytes(res));
                    }, progress, true, arg.check_permission);
                }
                catch (Exception ex)
                {
                    SLog.Write(ex.ToString());
                    answer(UpdaterArgs.SerializeToBytes(new UpdaterArgs()
                    {
                        result = (int)Result.ERR_OTHER,
                        result_info = ex.ToString(),
                    }));
                }
            });
        }
        public void rpcTaskUploaderConvert425Step2(AppCommon from, byte[] data, Action<byte[]> answer, ProgressAsyncInterface progress)
        {
            MainThreadActions.Add(() =>
            {
                try
                {
                    if (!UserInfo.IsLogin)
                    {
                        SLog.Write("UploaderUpload. Not Restored ticket");
                        answer(ResultInfo.SerializeToBytes(new ResultInfo(Result.ERR_ACCESSDENIED, "Not Restored ticket", null)));
                        return;
                    }
                    var arg = UpdaterArgs.Deserialize(data);

                    // The same folder is opened twice: once bound to the bucket as the target
                    // project, and once without a bucket as the local CAD project.
                    var cad_folder = ProjectReference.MakeFilePath(arg.folder);
                    var project_prj = RevisionControl.OpenProject(new ProjectReference(arg.bucket, cad_folder, null), false, true);
                    // The license id and bucket from the request overwrite the opened project's
                    // parameters before conversion.
                    project_prj.Params.license_id = arg.cr_lic_id;
                    project_prj.Params.bucketName = arg.bucket;
                    project_prj.Prj4_selectViewerRevision();


                    var cad_project = RevisionControl.OpenProject(new ProjectReference(null, cad_folder), false);
                    cad_project.UserProps.Open(cad_project, null);
                    cad_project.Prj4_selectViewerRevision();


                    RevisionControl.RequestConvert425Step2(project_prj, cad_project, arg.notArchive425, new vimexp.Project.CadsConverter4To5(),
                    (ResultInfo res2, Project project) =>
                    {
                        // A successful conversion answers with UpdaterArgs, while the error paths
                        // in this handler answer with ResultInfo.
                        UpdaterArgs res = new UpdaterArgs() { result = (int)res2.res, result_info = res2.info };
                        if (project != null)
                        {
                            res.bucket = project.GetProjectReference().BucketName;
                            res.folder = project.GetProjectReference().FolderName;
                            res.shared_location_path = project.GetProjectReference().LocalStoragePath;
                            project.Dispose();
                        }
                        answer(UpdaterArgs.SerializeToBytes(res));
                    }, progress);
                }
                catch (Exception ex)
                {
                    SLog.Write(ex.ToString());
                    answer(ResultInfo.SerializeToBytes(new ResultInfo(Result.ERR_OTHER, null, ex)));
                }
            });
        }
        #endregion



        #region Clipboard
        /// <summary>
        /// Returns the size in bytes of the palette that sits between the info header and the
        /// pixels. An 8-bit image with biClrUsed 0 gets 1 &lt;&lt; 8 = 256 entries, which is 1024
        /// bytes. A 24-bit image with biClrUsed 0 gets 0.
        /// </summary>
        private static int DibColorTableSize(BITMAPINFOHEADER h)
        {
            int colors = (int)h.biClrUsed;
            if (colors == 0 && h.biBitCount <= 8)
                colors = 1 << h.biBitCount;
            int size = colors * 4;
            // BI_BITFIELDS with a plain info header stores three colour masks after it.
            if (h.biCompression == 3 && h.biSize == 40)
                size += 12;
            return size;
        }
        /// <summary>
        /// Turns the clipboard's packed DIB into an in-memory BMP file by putting a
        /// BITMAPFILEHEADER in front of it, so that BitmapFrame can decode it. Returns null when
        /// the clipboard holds no DIB.
        /// </summary>
        BitmapFrame ImageFromClipboardDib()
        {
            var dib = System.Windows.Clipboard.GetData("DeviceIndependentBitmap") as System.IO.MemoryStream;
            if (dib != null)
            {
                var dibBuffer = new Byte[dib.Length];
                dib.Read(dibBuffer, 0, dibBuffer.Length);
                var infoHeader = BinaryStructConverter.FromByteArray<BITMAPINFOHEADER>(dibBuffer);
                int fileHeaderSize = Marshal.SizeOf(typeof(BITMAPFILEHEADER));
                int infoHeaderSize = infoHeader.biSize;
                // bfOffBits counts the file header, the info header and the palette. For example,
                // with a 14-byte file header, a 40-byte info header and an 8-bit palette, the
                // pixels start at 14 + 40 + 1024 = 1078.
                int fileSize = fileHeaderSize + infoHeader.biSize + infoHeader.biSizeImage;
                var fileHeader = BinaryStructConverter.ToByteArray(new BITMAPFILEHEADER()
                {
                    bfType = BITMAPFILEHEADER.BM,
                    bfSize = fileSize,
                    bfReserved1 = 0,
                    bfReserved2 = 0,
                    bfOffBits = fileHeaderSize + infoHeaderSize + DibColorTableSize(infoHeader)
                });
                var bitmapStream = new System.IO.MemoryStream();
                bitmapStream.Write(fileHeader, 0, fileHeaderSize);
                bitmapStream.Write(dibBuffer, 0, dibBuffer.Length);
                // The stream is rewound so the decoder reads from the file header.
                bitmapStream.Seek(0, System.IO.SeekOrigin.Begin);
                return BitmapFrame.Create(bitmapStream);
            }
            return null;
        }
        public void rpcRequestClipboardGetImage(AppCommon from, byte[] data, Action<byte[]> answer) //return PNG
        {
            MainThreadActions.Add(() =>
            {
                try
                {
                    // The answer is PNG bytes. It is null when the clipboard has no DIB or when
                    // reading or encoding throws.
                    var bitmapFrame = ImageFromClipboardDib();
                    if (bitmapFrame != null)
                    {
                        using (var ms = new System.IO.MemoryStream())
                        {
                            var encoder = new PngBitmapEncoder();
                            encoder.Frames.Add(bitmapFrame);
                            encoder.Save(ms);
                            ms.Position = 0L;
                            answer(ms.ToArray());//PNG
                        }
                    }
                    else
                        answer(null);
                }
                catch (Exception ex)
                {
                    SLog.Write(ex.ToString());
                    answer(null);
                }
            });
        }
        #endregion
        /// <summary>
        /// Finds the preset with the given abbreviation and returns its parent's title as the
        /// category. A preset with no parent returns "No Category". A missing preset or a missing
        /// parent returns an empty string.
        /// </summary>
        string findStampCategoryByAbbr(vim.MarkerAPI.Cache cache, string abbr)
        {
            var mp = cache.presets.GetByAbbr(abbr);
            if (mp == null)
                return string.Empty;
            if (mp.ParentGUID == Guid.Empty)
                return "No Category";
            var p_mp = cache.presets.Get(mp.ParentGUID);
            if (p_mp == null)
                return string.Empty;
            return p_mp.Title;
        }




    }
}
