/*
 * Handles the share-GUI side of direct model import, CAD-to-viewer type mapping, disk-space and
 * point-cloud checks before export, user dialogs for low disk space, CAD link records and clash
 * exchange with a connected CAD mirror client. Incoming RPC handlers deserialize a byte payload,
 * act, and reply through the supplied answer callback. Dialogs and result callbacks are queued on
 * vim.MainThreadActions so they run on the main thread. Clash operations share the
 * answerClashesParts field: each Op* call clears it, rpcAnswerClashes accumulates partial answers
 * into it, and addClashesParts merges it with the final answer and clears it again.
 */
using amazon.lib;
using System;
using System.Linq;
using System.Threading.Tasks;
using static DorviLin.RPC;
using ralveto.db;
using vim;
using vim.Rpc;
using vim.ViewerRpc;
using ralveto;

namespace BribeRo
{
    public partial class AppShareGUIMaster : DorviLin.AppMasterClient, vim.Rpc.IDirectImportSupporter, vim.ViewerRpc.IAsyncImportSupporter
    {
        public DorviLin.Usr usr = new DorviLin.Usr();
        public System.Collections.Generic.List<string> sessionLogFiles = new System.Collections.Generic.List<string>();

        public AppShareGUIMaster(DorviLin.AppConfig config) : base(config)
        {
            // Registers the instance on App.ShareGUI as it is built, so code that reaches the
            // share GUI through App gets the most recently constructed instance.
            App.ShareGUI = this;
        }

        #region RpcHandlers Requests (from app viewer or some third app)

        /// <summary>
        /// Deserializes the request, hands it to ImportModels and serializes the SimpleResponse
        /// back. Any exception, including a malformed payload, still produces an answer with FAILED
        /// and the full exception text, so the RPC caller always gets a reply.
        /// </summary>
        public void RpcRequest_DirectImport_ImportModels(DorviLin.AppCommon from, byte[] data, Action<byte[]> answer)
        {
            try
            {
                var request = ImportModelsRequest.Deserialize(data);
                var result = ImportModels(request);
                answer(SimpleResponse.SerializeToBytes(result));
            }
            catch (Exception e)
            {
                Log.WriteError("RpcRequest_DirectImport_ImportModels", e);
                var result = new SimpleResponse
                {
                    Result = amazon.lib.Result.FAILED,
                    ErrorMessage = e.ToString()
                };
                answer(SimpleResponse.SerializeToBytes(result));
            }
        }

        /// <summary>
        /// Queue of models requested for direct import. It stays null until the first accepted
        /// request, and later requests append rather than replace: two requests of 2 and 3 models
        /// give a list of 5. Duplicate models are kept.
        /// </summary>
        private System.Collections.Generic.List<Model> PathsToImport { get; set; }
        
        /// <summary>
        /// Only queues the requested models and reports OK; no import happens in this method.
        /// Requests that arrive while DirectImportState is None are refused with FAILED and leave
        /// the queue untouched.
        /// </summary>
        public SimpleResponse ImportModels(ImportModelsRequest request)
        {
            if (DirectImportState == DirectImportState.None)
            {
                // don't want risking exporting de-synchronized data by triggering import during exporting gltf's
                return new SimpleResponse
                {
                    Result = amazon.lib.Result.FAILED,
                    ErrorMessage = "DirectImport supposed to be used during regular or scheduled export procedure",
                };
            }

            // Logs each requested path on its own line so the log shows exactly what was queued.
            Log.Write("Direct import of these files was requested:\n" + string.Join("\n", request.Models.Select(m => m.Path)));
            
            if (PathsToImport == null)
            {
                // The first request's own list object becomes the queue, so later AddRange calls
                // extend that same list.
                PathsToImport = request.Models;
            }
            else
            {
                PathsToImport.AddRange(request.Models);
            }

            return new SimpleResponse
            {
                Result = amazon.lib.Result.OK,
            };
        }

        #endregion

        #region OP

        public static bool IsEnabledPositioning(Project project)
        {
            // Positioning needs both Edit3d and AssignObjectProperties enabled; if either is off,
            // the result is false.
            var result = project.IsEnable(vim.Marker.OP.Edit3d, true) && project.IsEnable(vim.Marker.OP.AssignObjectProperties, true);

            // On failure, IsEnable is called again for each flag so that both values appear in the
            // log line.
            if (!result)
                Log.Write(String.Format("{0} == false: Edit3d == {1}; AssignObjectProperties == {2}", "canSetPositioning", project.IsEnable(vim.Marker.OP.Edit3d, true), project.IsEnable(vim.Marker.OP.AssignObjectProperties, true)));

            return result;
        }
        #endregion

        #region AppType
        /// <summary>
        /// Maps a DorviLin.AppType to its HostApp.Id. Any type without a case returns Unknown.
        /// ExportIFC has a case in ConvertToAppType but none here, so HostApp.Id.ExportIFC comes
        /// back as Unknown after a round trip.
        /// </summary>
        public static HostApp.Id HostAppId(DorviLin.AppType appType)
        {
            switch (appType)
            {
                case DorviLin.AppType.Revit: return HostApp.Id.REVIT;
                case DorviLin.AppType.Sketchup: return HostApp.Id.Sketchup;
                case DorviLin.AppType.SOLIDWORKS_MANAGED: return HostApp.Id.SOLIDWORKS;
                case DorviLin.AppType.BIMPLUS_MANAGED: return HostApp.Id.BIMPLUS;
                case DorviLin.AppType.Autocad: return HostApp.Id.Autocad;
                case DorviLin.AppType.POINT_CLOUD_SERVICE: return HostApp.Id.POINTCLOUD;
                case DorviLin.AppType.CUBICO_SERVICE: return HostApp.Id.CUBICO;
                case DorviLin.AppType.Navisworks: return HostApp.Id.Navisworks;
                case DorviLin.AppType.CIVIL3D_CS: return HostApp.Id.CIVIL3D;
                case DorviLin.AppType.REVITLT_CS: return HostApp.Id.REVITLT;
                case DorviLin.AppType.ARCHICAD64_CS: return HostApp.Id.ARCHICAD64;
                case DorviLin.AppType.Archicad: return HostApp.Id.Archicad;
                case DorviLin.AppType.Bentley: return HostApp.Id.Bentley;
                case DorviLin.AppType.VectorWorks: return HostApp.Id.VectorWorks;
                case DorviLin.AppType.ARCHICAD_C_CS: return HostApp.Id.ARCHICAD_C;
                case DorviLin.AppType.Tekla: return HostApp.Id.Tekla;
                case DorviLin.AppType.GLDFT_CS: return HostApp.Id.GLDFT;
                case DorviLin.AppType.Rhino: return HostApp.Id.Rhino;
                case DorviLin.AppType.NWCADSIMPORT: return HostApp.Id.NWCADSIMPORT;
                case DorviLin.AppType.OPENROOMS_MANAGED: return HostApp.Id.OPENROOMS;
                case DorviLin.AppType.OPENSPACES_MANAGED: return HostApp.Id.OPENSPACES;
                case DorviLin.AppType.NCM_S3_CS: return HostApp.Id.NCM_S3;
            }

            return HostApp.Id.Unknown;
        }

        /// <summary>
        /// Reverse of HostAppId. An unmatched id returns the cast value -1 rather than a named
        /// member, so callers have to test for that value explicitly.
        /// </summary>
        public static DorviLin.AppType ConvertToAppType(vim.HostApp.Id appId)
        {
            switch (appId)
            {
                case HostApp.Id.REVIT: return DorviLin.AppType.Revit;
                case HostApp.Id.Sketchup: return DorviLin.AppType.Sketchup;
                case HostApp.Id.SOLIDWORKS: return DorviLin.AppType.SOLIDWORKS_MANAGED;
                case HostApp.Id.BIMPLUS: return DorviLin.AppType.BIMPLUS_MANAGED;
                case HostApp.Id.Autocad: return DorviLin.AppType.Autocad;
                case HostApp.Id.POINTCLOUD: return DorviLin.AppType.POINT_CLOUD_SERVICE;
                case HostApp.Id.CUBICO: return DorviLin.AppType.CUBICO_SERVICE;
                case HostApp.Id.Navisworks: return DorviLin.AppType.Navisworks;
                case HostApp.Id.CIVIL3D: return DorviLin.AppType.CIVIL3D_CS;
                case HostApp.Id.REVITLT: return DorviLin.AppType.REVITLT_CS;
                case HostApp.Id.ARCHICAD64: return DorviLin.AppType.ARCHICAD64_CS;
                case HostApp.Id.Archicad: return DorviLin.AppType.Archicad;
                case HostApp.Id.Bentley: return DorviLin.AppType.Bentley;
                case HostApp.Id.VectorWorks: return DorviLin.AppType.VectorWorks;
                case HostApp.Id.ARCHICAD_C: return DorviLin.AppType.ARCHICAD_C_CS;
                case HostApp.Id.Tekla: return DorviLin.AppType.Tekla;
                case HostApp.Id.GLDFT: return DorviLin.AppType.GLDFT_CS;
                case HostApp.Id.Rhino: return DorviLin.AppType.Rhino;
                case HostApp.Id.NWCADSIMPORT: return DorviLin.AppType.NWCADSIMPORT;
                case HostApp.Id.OPENROOMS: return DorviLin.AppType.OPENROOMS_MANAGED;
                case HostApp.Id.OPENSPACES: return DorviLin.AppType.OPENSPACES_MANAGED;
                case HostApp.Id.ExportIFC: return DorviLin.AppType.ExportIFC;
                case HostApp.Id.NCM_S3: return DorviLin.AppType.NCM_S3_CS;
            }
               
            return (DorviLin.AppType)(-1);
        }
        #endregion

        #region Exports

        /// <summary>
        /// Reports whether the sheet list that matters for this CAD type is empty, treating null
        /// and zero items alike. Autocad checks int_sheets, the listed types check string_sheets,
        /// and every other type returns false even when it has no sheets.
        /// </summary>
        public static bool IsNullOrEmptySheetArray(vim.ExportParams exportParams, DorviLin.AppCadMirrorClient appCad)
        {
            switch (appCad.config.type)
            {
                case DorviLin.AppType.Autocad:
                    return exportParams.int_sheets == null || exportParams.int_sheets.Count == 0;
                case DorviLin.AppType.CUBICO_SERVICE:
                case DorviLin.AppType.Navisworks:
                case DorviLin.AppType.CIVIL3D_CS:
                case DorviLin.AppType.GLDFT_CS:
                case DorviLin.AppType.NWCADSIMPORT:
                case DorviLin.AppType.OPENSPACES_MANAGED:
                    return exportParams.string_sheets == null || exportParams.string_sheets.Count == 0;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Estimates the export size from the earlier export's folders: the size of .scene when
        /// model3d is set plus the size of .sheets when sheets is set. A missing project directory
        /// gives 0.
        /// </summary>
        private static long estimateNeededSize(string projectDir, vim.ExportParams export_params)
        {
            if (!System.IO.Directory.Exists(projectDir))
                return 0;

            long result = 0;

            if (export_params.model3d)
            {
                string dir3d = System.IO.Path.Combine(projectDir, ".scene");
                // Assignment rather than +=; this matches a sum because result is still 0 here.
                result = ralveto.Utils.DirectorySize(dir3d);
            }

            if (export_params.sheets)
            {
                string dir2d = System.IO.Path.Combine(projectDir, ".sheets");
                result += ralveto.Utils.DirectorySize(dir2d);
            }

            return result;
        }

        /// <summary>
        /// Returns a localized warning when free space looks too low and null otherwise. Any
        /// exception is logged and also yields null, so a failed check never blocks the export.
        /// </summary>
        private static string checkDiskSize(string project_folder_name, vim.ExportParams export_params)
        {
            try
            {
                string project_dir = ProjectReference.MakeProjectDir(project_folder_name);

                var needed_size = estimateNeededSize(project_dir, export_params);

                System.IO.DriveInfo disk = new System.IO.DriveInfo(project_dir);

                long disk_avail = disk.AvailableFreeSpace;

                // Adds 50% headroom to the estimate. For example, a 200 MB previous project
                // becomes 300 MB; with 250 MB free, need_more_size is 50 MB.
                needed_size = needed_size * 3 / 2; // more growth + copy mirror during 3d edit in sketchup + 10 mb to spare

                long need_more_size = needed_size - disk_avail;

                // Logs RAM figures on a separate thread, and its exceptions are swallowed so they
                // cannot affect the disk check. The thread is never joined, so its log line may
                // come after the disk line.
                System.Threading.Thread rx_mem_log = new System.Threading.Thread(() =>
                {
                    try
                    {
                        var hi = ralveto.Utils.GetHardwareInfo();
                        DorviLin.SLog.Write($"RAM: {hi.system_memory} MB total, {DorviLin.DeviceInfo.GetAvailMem().ToMBString()} avail");
                    }
                    catch { }
                });
                rx_mem_log.Start();

                // The value logged as "prev project size" is the estimate after the 1.5 scaling.
                DorviLin.SLog.Write($"{disk_avail.ToMBString()} available on {disk.Name}, prev project size : {needed_size.ToSizeString()}");

                // need_more_size is negative when there is enough space. The warning fires only
                // when the shortfall exceeds POSSIBLY_LOW_DISK_SPACE, and the message shows the
                // scaled needed size, not the shortfall.
                if (need_more_size > POSSIBLY_LOW_DISK_SPACE)
                {
                    DorviLin.SLog.Write("Possible low disk space.");

                    return String.Format(LocResources.Resources.InsufficientDiskSpace, needed_size.ToMBString(), disk.Name);
                }
            }
            catch (Exception ex)
            {
                DorviLin.SLog.Write("Exception at checkDiskSize: " + ex.Message);
            }

            return null;
        }

        
        /// <summary>
        /// Returns false only when a point cloud export is requested and the host app's point-cloud
        /// plugin is disabled. Types that HostAppId maps to Unknown are judged by
        /// IsPluginEnabledPointCloud(Unknown).
        /// </summary>
        private static bool checkPointCloudSupport(DorviLin.AppCadMirrorClient appCad, vim.ExportParams exportParams)
        {
            if (!exportParams.point_cloud) return true;

            var appId = HostAppId(appCad.config.type);
            if (HostApp.IsPluginEnabledPointCloud(appId)) return true;

            DorviLin.SLog.Write($"==== Point cloud export for hostApp '{appId}' disabled. Recap not installed?");

            return false;
        }

        #endregion

        #region Low Disk Space Warning

        /// <summary>
        /// Shows a retry/cancel dialog with the caller's out-of-space message and answers with a
        /// serialized bool. The answer is true only for Retry; any other dialog result gives false.
        /// The reply is deferred until the user chooses, so the RPC caller waits on the dialog.
        /// </summary>
        public void rpcRequestRetryCancel(DorviLin.AppCommon from, byte[] data, Action<byte[]> answer)
        {
            try
            {
                var arg = DorviLin.MsgArg.Deserialize(data);

                var outofspace = arg.asString;

                vim.MainThreadActions.Add(new Action(() =>
                {
                    // The progress title is read before the dialog replaces the view, so the
                    // progress view restored afterwards is in the same import or non-import mode.
                    // The check compares against the localized ImportInProgress text.
                    string title = App.THIS.markersWindow?.progress_title.Content as String;
                    bool isImport = !string.IsNullOrEmpty(title) && title == LocResources.Resources.ImportInProgress;

                    App.THIS.markersWindow?.show_retrycancel(outofspace, res_dlg =>
                    {
                        bool res = false;

                        if (res_dlg == MarkersWindow.OutOfMemoryRes.Retry)
                            res = true;

                        // hide retrycancel window we need to get focus back to app window
                        App.THIS.markersWindow?.show_progress(null, isImport);

                        DorviLin.MsgArg resArg = new DorviLin.MsgArg();
                        resArg.asBool = new DorviLin.MsgArgBool { val = res };

                        // The answer is sent from inside the dialog callback, after the progress
                        // view has been restored.
                        answer(DorviLin.MsgArg.SerializeToBytes(resArg));

                    }, null, false);
                }));
            }
            catch (Exception ex)
            {
                // The catch covers only deserialization and queuing, because the dialog runs later
                // on the main thread. On failure it answers null and exits the app with code -1.
                DorviLin.SLog.Write(ex.ToString());
                answer(null);
                App.OpAppExit(-1);
            }
        }

        /// <summary>
        /// Builds a localized low-disk message from the requested extra bytes and the string
        /// carried in the arg, which fills the drive slot of InsufficientDiskSpace. It shows the
        /// message on the main thread and answers with a bool once the user closes the dialog.
        /// </summary>
        public void rpcShowLowDiskSpace(DorviLin.AppCommon from, byte[] data, Action<byte[]> answer)
        {
            try
            {
                var arg = DorviLin.MsgArg.Deserialize(data);

                // A UInt64 above long.MaxValue turns negative under C#'s default unchecked
                // conversion.
                var needMoreSpace = (long)arg.asUInt64.val;

                var lowSpaceMsg = string.Format(LocResources.Resources.InsufficientDiskSpace, needMoreSpace.ToMBString(), arg.asString);

                vim.MainThreadActions.Add( new Action(() =>
                {
                    string title = App.THIS.markersWindow?.progress_title.Content as String;
                    bool isImport = !string.IsNullOrEmpty(title) && title == LocResources.Resources.ImportInProgress;

                    App.THIS.markersWindow?.show_disk_space(lowSpaceMsg, res_dlg =>
                    {
                        bool res = false;
                        
                        // The dialog result is inverted: a false from show_disk_space is answered
                        // as true, and a true is answered as false.
                        if (!res_dlg) 
                            res = true;

                        // hide retrycancel window we need to get focus back to app window
                        App.THIS.markersWindow?.show_progress(null, isImport);

                        DorviLin.MsgArg res_arg = new DorviLin.MsgArg();
                        res_arg.asBool = new DorviLin.MsgArgBool { val = res };

                        answer(DorviLin.MsgArg.SerializeToBytes(res_arg));
                    });
                }));
            }
            catch (Exception ex)
            {
                // As in rpcRequestRetryCancel, a failure before the dialog is queued answers null
                // and exits the app with -1.
                DorviLin.SLog.Write( ex.ToString());
                answer(null);
                App.OpAppExit(-1);
            }
        }
        #endregion

        #region RPC Handlers LinkImport

        // ---------------------------

        Task<ResultTryUpdate> tryUpdateAsync(System.Threading.CancellationToken cancellationToken, ProjectReference projectReference, bool isClashesOrMarkers)
        {
            // This wraps the callback-based update (requestUpdateProject: lock, open, sync) in a
            // Task. TrySetResult ignores any second callback, so the task completes only once.
            var tcs = new TaskCompletionSource<ResultTryUpdate>();
            requestUpdateProject(projectReference, isClashesOrMarkers, 
                (DorviLin.RPC.Result rpcRes, amazon.lib.ResultInfo resInfo, ralveto.ProgressAsyncInterface progress, Project project) =>
            {
                // The task carries the project and the progress interface together with the
                // result, so an awaiting caller gets all three from one await.
                tcs.TrySetResult(new ResultTryUpdate { resExt = new App.ResultExt(rpcRes, resInfo), 
                                                project = project, progress = progress });
            });
            return tcs.Task;
        }

        /// <summary>
        /// Chooses the local folder name for a project. Without a bucket, it is derived from
        /// FilePath. With a bucket, it is derived from FilePath when one is set; otherwise the
        /// bucket name itself is used, so a bucket "b1" with no file path maps to folder "b1".
        /// </summary>
        public string projectFolder(ProjectReference projectReference)
        {
            string folderName;
            if (string.IsNullOrEmpty(projectReference.BucketName) )
            {
                // local file
                folderName = ProjectReference.GetFolderName(projectReference.FilePath);
            }
            else
            {
                // url
                folderName = string.IsNullOrEmpty(projectReference.FilePath) ? 
                                        projectReference.BucketName:// no project was exported from this filepath so nit folder-name, 
                                        ProjectReference.GetFolderName(projectReference.FilePath);
            }
            return folderName;
        }

        /// <summary>
        /// Keeps at most one import branch: every existing import branch is deleted before a new
        /// one is created. Returns null when creation fails; otherwise it returns args holding the
        /// id of currentProjectRev as read after creation.
        /// </summary>
        static vim.MoveImportToViewerArgs CreateNewImportBranch(Project project)
        {
            project.DeleteBranches(ProjectBranchType.import);
            if (project.CreateRevisionBranch(ProjectBranchType.import, true, true) == false)
                return null;

            return new MoveImportToViewerArgs { import_revision_id = project.currentProjectRev.id };
        }

        /// <summary>
        /// Turns the null from CreateNewImportBranch into a FAILED_CREATE_REV_BRANCH result;
        /// mivArgs is null in that case.
        /// </summary>
        static amazon.lib.ResultInfo TryCreateNewImportBranch(Project project, out MoveImportToViewerArgs mivArgs)
        {
            mivArgs = CreateNewImportBranch(project);
            if (mivArgs == null)
                return new amazon.lib.ResultInfo(amazon.lib.Result.FAILED_CREATE_REV_BRANCH, "Can't create Import branch");
            return amazon.lib.ResultInfo.Ok;
        }

        /// <summary>
        /// Deletes the current revision only when it is an import branch, so calling this outside
        /// an import leaves the project unchanged.
        /// </summary>
        private void doDeleteBranch(Project project)
        {
            ProjectRev rev = project.currentProjectRev;
            if (rev != null && rev.branch_type == ProjectBranchType.import)
            {
                project.DeleteBranch(rev, true);
            }
        }

        /// <summary>
        /// Opens a WorkingFolderDB for the single lookup and disposes it through the using block.
        /// Any exception is logged and turned into a null result.
        /// </summary>
        private ralveto.db.ProjectLink findCadLink(string cad_id, string cad_file_path)
        {
            try
            {
                using (WorkingFolderDB db = new WorkingFolderDB())
                {
                    return db.FindCadLink(cad_id, cad_file_path);
                }
            }
            catch (Exception e)
            {
                DorviLin.SLog.Write(e.ToString());
            }
            return null;
        }

        /// <summary>
        /// Builds the link key for the active CAD document, stores it, and tells the CAD to clear
        /// its link when the database reports a relink or a new insert. With a custom_id the active
        /// document path is used unchanged. Without one, the path depends on the CAD type: some
        /// types keep documentActive, many use cad.application, Archicad types append ".pln",
        /// several use an empty string, and Navisworks looks it up in its export history. Types
        /// with no case keep documentActive.
        /// </summary>
        private ProjectLink updateCadLink(string bucketName, string folderName, DorviLin.AppCadMirrorClient cad, out bool? relink)
        {
            string cad_id = cad.config.custom_id;

            string cad_file_path = cad.documentActive; 
            
            if(cad_id == null)
            {
                switch (cad.config.type)
                {
                    case DorviLin.AppType.Revit:// local path
                        break;
                    case DorviLin.AppType.Sketchup:
                        cad_file_path = cad.application;
                        break;
                    case DorviLin.AppType.SOLIDWORKS_MANAGED:
                        cad_file_path = cad.application;
                        break;
                    case DorviLin.AppType.BIMPLUS_MANAGED:
                        cad_file_path = cad.application;
                        break;
                    case DorviLin.AppType.Autocad:
                        cad_file_path = "";
                        break;
                    case DorviLin.AppType.POINT_CLOUD_SERVICE:
                        cad_file_path = "";
                        break;
                    case DorviLin.AppType.CUBICO_SERVICE:
                        cad_file_path = "";
                        break;
                    case DorviLin.AppType.Navisworks:
                        cad_file_path = "";

                        // If the history cannot be read, the path stays empty and the error text
                        // is logged when present.
                        var histories = DorviLin.XLatestHistory.readAndLoad(out string error);
                        if (histories == null)
                        {
                            if (!string.IsNullOrEmpty(error))
                                DorviLin.SLog.Write(error);
                        }
                        else
                        {
                            // sync export path with ID to ui cad mirror
                            var idafter = ProjectReference.GetFolderName(cad.application).ParseHex(-1);
                            // The first history entry whose parsed id equals the parsed folder
                            // name of cad.application supplies the full file name. With no match,
                            // the path stays empty.
                            foreach (var history in histories)
                            {
                                var idbefore = history.id.ParseHex(-2);
                                if (idbefore == idafter)
                                {
                                    cad_file_path = history.full_filename;
                                    break;
                                }
                            }
                        }
                        break;
                    case DorviLin.AppType.CIVIL3D_CS:
                        cad_file_path = cad.application;
                        break;
                    case DorviLin.AppType.REVITLT_CS:
                        break;// local path                        
                    case DorviLin.AppType.ARCHICAD64_CS:
                        // For example, an application value of "House" gives the path "House.pln".
                        cad_file_path = cad.application + ".pln";
                        break;
                    case DorviLin.AppType.Archicad:
                        cad_file_path = cad.application + ".pln";
                        break;
                    case DorviLin.AppType.ARCHICAD_C_CS:
                        cad_file_path = cad.application + ".pln";
                        break;
                    case DorviLin.AppType.Tekla:
                        cad_file_path = cad.application;
                        break;
                    case DorviLin.AppType.GLDFT_CS:
                        break;
                    case DorviLin.AppType.Rhino:
                        cad_file_path = cad.application;
                        break;
                    case DorviLin.AppType.NWCADSIMPORT:
                        cad_file_path = cad.application;
                        break;
                    case DorviLin.AppType.OPENROOMS_MANAGED:
                        cad_file_path = cad.application;
                        break;
                    case DorviLin.AppType.OPENSPACES_MANAGED:
                        cad_file_path = cad.application;
                        break;
                    case DorviLin.AppType.NCM_S3_CS:
                        cad_file_path = cad.application;
                        break;
                }
            }

            // The stored link is keyed by bucket, folder, cad_id and file path, and it is
            // normalised before it is written.
            var import = new ProjectLink { bucketName = bucketName, folderName = folderName, 
                cad_id = cad_id, cad_file_path = cad_file_path };

            import.Normalise();

            updateCadLink(import, out relink, out var inserted);
            // relink is a nullable bool, and only an explicit true counts. Null, which is left
            // when the database write throws, does not trigger the broadcast.
            if (relink == true || inserted )
            {
                cad.rpc.actionBroadcast("rpcActionClearLink", null);
            }

            return import;
        }

        /// <summary>
        /// The out values are set to null and false before the try, so a database exception reports
        /// neither an update nor an insert; the exception is logged, not rethrown.
        /// </summary>
        void updateCadLink(ProjectLink import, out bool? updated, out bool inserted)
        {
            updated = null;
            inserted = false;
            try
            {
                using (WorkingFolderDB db = new WorkingFolderDB())
                {
                    db.UpdateCadLink(import, out updated, out inserted);
                }
            }
            catch (Exception e)
            {
                DorviLin.SLog.Write(e.ToString());
            }
        }

        private void updateCadLink(ProjectLink import)
        {
            // Convenience overload for callers that do not need to know whether the link changed.
            updateCadLink(import, out _, out _);
        }

        /// <summary>
        /// Removes the stored link in its own short-lived database; failures are logged and
        /// swallowed.
        /// </summary>
        private void deleteCadLink(ProjectLink import)
        {
            try
            {
                using (WorkingFolderDB db = new WorkingFolderDB())
                {
                    db.DeleteCadLink(import);
                }
            }
            catch (Exception e)
            {
                DorviLin.SLog.Write(e.ToString());
            }
        }

        /// <summary>
        /// Supplies merge data through the callback. When the host plugin supports link merging,
        /// the CAD is asked over RPC and the answer arrives later on the main thread; it is null if
        /// deserialization throws. Otherwise the callback runs at once, on the caller's thread,
        /// with a single default CadModelMergeData model.
        /// </summary>
        private static void GetMergeData(DorviLin.AppCadMirrorClient appCad, Action<vim.CadMergeData> answer)
        {
            if (HostApp.IsPluginSupportLinksMerge(HostAppId(appCad.config.type)))
            {
                appCad.rpc.request("rpcRequestGetMergeData", null, (res, data) =>
                {
                    vim.CadMergeData cadMergeData = null;
                    try
                    {
                        cadMergeData = vim.CadMergeData.Deserialize(data);
                    }
                    catch (Exception e)
                    {
                        DorviLin.SLog.Write(e.ToString());
                    }

                    vim.MainThreadActions.Add(() => answer(cadMergeData));
                });
                return;
            }

            var mergeData = new vim.CadMergeData
            {
                models = new System.Collections.Generic.List<vim.CadModelMergeData> { new vim.CadModelMergeData() }
            };
            answer(mergeData);
        }
        #endregion

        #region RPC Handlers Clashes

        /// <summary>
        /// Receives the partial clash answers sent before the final reply. On the main thread, the
        /// first part becomes the accumulator and later parts append their clash_tests and markers
        /// to it. Other fields, such as result, stay as they were in the first part. Each part is
        /// acknowledged with a null answer.
        /// </summary>
        public void rpcAnswerClashes(DorviLin.AppCommon from, byte[] data, Action<byte[]> answer)
        {
            vim.MainThreadActions.Add(new Action(() =>
            {
                // fix for split answers when trying to parse a huge amount of data e.g. 2k clashes gives a +13mb answer
                var dat = vim.SMarkerApi.Deserialize(data);
                if (answerClashesParts == null)
                {
                    answerClashesParts = dat;
                }
                else 
                {
                    if(dat.clash_tests != null)
                    {
                        if (answerClashesParts.clash_tests == null) answerClashesParts.clash_tests = dat.clash_tests;
                        else answerClashesParts.clash_tests.AddRange(dat.clash_tests);
                    }

                    if (dat.markers != null)
                    {
                        if (answerClashesParts.markers == null) answerClashesParts.markers = dat.markers;
                        else answerClashesParts.markers.AddRange(dat.markers);
                    }
                }
                
                answer(null);
            }));
        }

        /// <summary>
        /// Takes the accumulated parts and resets the field, so the next operation starts empty.
        /// With no parts, the final answer is returned as is. Otherwise the final answer's lists
        /// are appended to the accumulated object and that object is returned, so its result field
        /// comes from the first part. For example, two parts of 1000 markers plus a final 500 give
        /// 2500 markers in arrival order.
        /// </summary>
        vim.SMarkerApi addClashesParts(vim.SMarkerApi In)
        {
            var ret = answerClashesParts;
            answerClashesParts = null;
            if (ret == null) // single part no answer clashes part
            {
                ret = In;
            }
            else
            {
                // merge answer parts
                if (In.clash_tests != null)
                {
                    if (ret.clash_tests == null)
                        ret.clash_tests = In.clash_tests;
                    else
                        ret.clash_tests.AddRange(In.clash_tests);
                }

                if (In.markers != null)
                {
                    if (ret.markers == null)
                        ret.markers = In.markers;
                    else
                        ret.markers.AddRange(In.markers);
                }
            }
            return ret;
        }

        /// <summary>
        /// Clears any leftover parts, then asks the CAD for a clash preview. The reply is handled
        /// on the main thread. An RPC error or null data closes the markers window and reports
        /// false with null lists. Otherwise the merged answer is reported, with success meaning its
        /// result is OK.
        /// </summary>
        public void OpClashesGetPreview(DorviLin.AppCadMirrorClient appCad,Action<bool, System.Collections.Generic.List<vim.ClashTest>, System.Collections.Generic.List<vim.SMarker>> opEnded)
        {
            answerClashesParts = null;
            appCad.rpc.request("rpcRequestClashes", vim.SMarkerApi.SerializeToBytes(new vim.SMarkerApi()
            {
                code = vim.SMarkerApi.Code.ClashesGetPreview
            }), (rpcRes, data) =>
            {
                vim.MainThreadActions.Add(() =>
                {
                    if (rpcRes != DorviLin.RPC.Result.OK)
                    {
                        DorviLin.SLog.Write("OpClashesGetPreview rpc error: " + rpcRes.ToString());
                        App.THIS.markersWindow?.close();
                        opEnded(false, null, null);
                        return;
                    }

                    if( data == null)
                    {
                        DorviLin.SLog.Write("OpClashesGetPreview return null");
                        App.THIS.markersWindow?.close();
                        opEnded(false, null, null);
                        return;
                    }

                    var dat = vim.SMarkerApi.Deserialize(data);
                    var fixDat = addClashesParts(dat);
                    opEnded(fixDat.result == ResultCode.OK, fixDat.clash_tests, fixDat.markers); // tests to iteration

                });
            });
        }

        /// <summary>
        /// Same flow as OpClashesGetPreview, but it sends the chosen clash markers and import
        /// options.
        /// </summary>
        public void OpClashesGet(DorviLin.AppCadMirrorClient appCad, System.Collections.Generic.List<vim.SMarker> clashes, bool import_xml, bool box_height_as_level, int clash_box_scale, Action<bool, System.Collections.Generic.List<vim.ClashTest>, System.Collections.Generic.List<vim.SMarker>> opEnded)
        {
            answerClashesParts = null;
            // clash_box_scale is taken as a percentage and sent as a factor: 150 becomes 1.5f.
            appCad.rpc.request("rpcRequestClashes", vim.SMarkerApi.SerializeToBytes(new vim.SMarkerApi()
            {
                code = vim.SMarkerApi.Code.ClashesGet,
                markers = clashes,
                clash_import_xml = import_xml,
                clash_box_height_as_level = box_height_as_level,
                clash_box_scale = clash_box_scale * 0.01f
            }), (rpcRes, data) =>
            {
                vim.MainThreadActions.Add(() =>
                {
                    if (rpcRes != DorviLin.RPC.Result.OK)
                    {
                        DorviLin.SLog.Write("OpClashesGet rpc error: " + rpcRes.ToString());
                        App.THIS.markersWindow?.close();
                        opEnded(false, null, null);
                        return;
                    }

                    if (data == null)
                    {
                        DorviLin.SLog.Write("OpClashesGet return null");
                        App.THIS.markersWindow?.close();
                        opEnded(false, null, null);
                        return;
                    }

                    var dat = vim.SMarkerApi.Deserialize(data);
                    var fixDat = addClashesParts(dat);
                    opEnded(fixDat.result == ResultCode.OK, fixDat.clash_tests, fixDat.markers);

                });
            });
        }

        /// <summary>
        /// Same flow as the other clash operations, but it sends the current markers and clash
        /// tests so the CAD can return updated ones.
        /// </summary>
        public void OpClashesUpdate(DorviLin.AppCadMirrorClient appCad, System.Collections.Generic.List<vim.SMarker> clashes, System.Collections.Generic.List<vim.ClashTest> tests, Action<bool, System.Collections.Generic.List<vim.ClashTest>, System.Collections.Generic.List<vim.SMarker>> opEnded)
        {
            answerClashesParts = null;
            appCad.rpc.request("rpcRequestClashes", vim.SMarkerApi.SerializeToBytes(new vim.SMarkerApi()
            {
                code = vim.SMarkerApi.Code.ClashesUpdate,
                markers = clashes,
                clash_tests = tests
            }), (rpcRes, data) =>
            {
                vim.MainThreadActions.Add(() =>
                {
                    if (rpcRes != DorviLin.RPC.Result.OK)
                    {
                        DorviLin.SLog.Write($"OpClashesUpdate rpc error: {rpcRes}");
                        App.THIS.markersWindow?.close();
                        opEnded(false, null, null);
                        return;
                    }

                    if (data == null)
                    {
                        DorviLin.SLog.Write("OpClashesUpdate return null");
                        App.THIS.markersWindow?.close();
                        opEnded(false, null, null);
                        return;
                    }

                    var dat = vim.SMarkerApi.Deserialize(data);
                    var fixDat = addClashesParts(dat);
                    opEnded(fixDat.result == ResultCode.OK, fixDat.clash_tests, fixDat.markers);

                });
            });
        }
        #endregion

        #region Request switchback link

        /// <summary>
        /// Copies Type, LIIL and Positioning from the local record into a new link; a null record
        /// gives null. For Model links, it searches for a cad whose UUID hash, cast to int, equals
        /// LIIL.cad_id. If no cad matches, it only logs, and the link is returned either way. The
        /// cads sequence is enumerated only for Model links.
        /// </summary>
        private static vim.SwitchbackLink ConvertToSwitchbackLink(vim.SwitchbackLinkLocalRecord record, System.Collections.Generic.IEnumerable<ralveto.Project.Cad> cads)
        {
            if (record == null)
            {
                return null;
            }

            var ret = new vim.SwitchbackLink
            {
                Type = record.Type,
                LIIL = record.LIIL,
                Positioning = record.Positioning
            };

            if (ret.Type == vim.SwitchbackLink.LinkType.Model && cads.FirstOrDefault(cad => (int)vim.Hash.Int(cad.UUID) == ret.LIIL.cad_id) == null)
            {
                amazon.lib.Log.Write($"Not found cad with uuid {ret.LIIL.cad_id}");
                return ret;
            }

            return ret;
        }
        #endregion
    }
}
