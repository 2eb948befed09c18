/*
 * Runs one import-to-viewer export through a connected CAD plug-in. It builds export parameters
 * and access rights, runs pre-export checks and optional scene merging, then asks the plug-in over
 * RPC to export and can launch the scene editor. Each callback-based step (requestExportOptions,
 * checkBeforeExport, merge_scenes, requestExport) has a Task wrapper whose TaskCompletionSource is
 * completed by whichever comes first, the step's callback or the cancellation token. The steps
 * share MoveImportToViewerArgs.import_local.export_params, CadScene, Project and ImportApp, so
 * Project and CadScene must be set first, and initExportParams must run before export_params is
 * read. freeResources tears down the plug-in connection, the branch, the project and the lock
 * progress.
 */
using LocResources;
using DorviLin;
using BribeRo.Tabs;
using amazon.lib;
using OkLib = amazon.lib.Result;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using ralveto;
using ralveto.db;
using vim;
using vim.Rpc;
using vim.ViewerRpc;
using BribeRo;
using System.Runtime.InteropServices.ComTypes;
using ProjectParams = ralveto.ProjectParams;
using Utils = ralveto.Utils;
using Rpc = vim.Rpc;

#nullable enable
namespace BribeRo {
public partial class AppShareGUIMaster: AppMasterClient, IDirectImportSupporter, IAsyncImportSupporter {

    internal partial class ExportRegularOrNight : ExportBase {
        /// <summary>
        /// Outcome of the pre-export checks: Continue goes on to export, Back returns to an earlier
        /// step (after a proposed far-scene offset or unsaved changes in the host), and Cancel
        /// stops the flow.
        /// </summary>
        private enum CheckRes { Back, Continue, Cancel, DoSaveChanges }
        /// <summary>
        /// Result carriers for the Task wrappers; each pairs an App.ResultExt with the values its
        /// step produces.
        /// </summary>
        private struct ResultMergeScenes { public App.ResultExt resExt; }
        private struct ResultCheckExportOnlySelected { public App.ResultExt resExt; public bool next, only_selected; }
        private struct ResultSelectScene { public App.ResultExt resExt; public Project.Cad cad;  public bool relink; public bool newCad; }
        private struct ResultExportOptions { public App.ResultExt resExt; public bool? next_step; public bool renew; }
        private struct ResultExportProcess { public App.ResultExt resExt; public ExportParams exportParams; }
        private struct ResultCheckBeforeExport { public App.ResultExt resExt; public CheckRes saveChanges; public bool saveParams; }
        
        #region night
        
        /// <summary>
        /// ok is nullable, so a night export can report success, failure or no decision.
        /// </summary>
        private struct ResultNightExport { public App.ResultExt resExt; public bool? ok; public bool relink;  }
        delegate void NightExportAnswerDelegate(bool? close, bool relink);
        #endregion

        /// <summary>
        /// relink and newCad default to false, so callers reporting only a result or a cad can omit
        /// them.
        /// </summary>
        private delegate void SelectCadCallback(ResultInfo result, Project.Cad cad = null, bool relink = false, bool newCad = false);
        
        /// <summary>
        /// Which export parts the current user may produce, filled by initExportParams. A false
        /// entry forces the matching export_params flag off.
        /// </summary>
        internal struct exportAccessRights
        {
            public bool enable3d;
            public bool enable2d;
            public bool enableView;
        }

        /// <summary>
        /// Named steps of the export flow that a handler can record as its current state.
        /// </summary>
        private enum State {
            RestoreLogin, Login, ReadProjectLink, SelectProjectNewOrExist,
            CreateProject, SelectExportModelPositioning, 
            SelectProjectExist, CheckRegion, CheckLock, UpdateProject, SelectScene, MergeScenes, SelectRegularOrNight, ExportOptions, Export, DirectImport, 
            NightExport, NightOk, End,
            PostExport
        }
    }

    internal partial class MultipleImportHandler : ExportBase
    {
        /// <summary>
        /// Wraps the appCad field; setting it to null in freeResources drops this handler's
        /// reference to the plug-in connection.
        /// </summary>
        private DorviLin.AppCadMirrorClient? ImportApp
        {
            get
            {
                return appCad;
            }

            set
            {
                appCad = value;
            }
        }

        /// <summary>
        /// Read-only view of the cancellation source held in cancelSource.
        /// </summary>
        private CancellationTokenSource CancelSource
        {
            get
            {
                return cancelSource;
            }
        }
        /// <summary>
        /// Starts at the zero value of State.
        /// </summary>
        private State CurrentState = 0;
        /// <summary>
        /// Offset proposed by checkFarScene; it is reset to null before the far-scene dialog and
        /// set only when the user picks Back.
        /// </summary>
        private Vector3d? FarSceneOffset;

        private readonly ProjectReference ProjectReference;
        /// <summary>
        /// Cleared by freeResources.
        /// </summary>
        private ProjectLink DbProjectLinkRec;
        /// <summary>
        /// Progress of the database lock; freeResources cancels it and drops the reference.
        /// </summary>
        private ProgressAsyncInterface? LockDBProgress;
        private Project Project;
        /// <summary>
        /// The cad entry being exported. Several methods dereference it with !, so it must be set
        /// before the checks, the merge and the export run.
        /// </summary>
        private Project.Cad? CadScene;

        private MoveImportToViewerArgs MoveImportToViewerArgs;

        private readonly List<Model> FilesToImport;

        /// <summary>
        /// Order matters: the plug-in is told to exit only while connected, and the branch is
        /// deleted before Project.Dispose because the deletion needs the live project. With
        /// keepBranch true the branch survives and only the project object is disposed.
        /// </summary>
        public override void freeResources(bool keepBranch) {
            if (ImportApp?.IsConnected == true) {
                ImportApp.rpc.action("rpcActionExit", null, ImportApp);
                ImportApp = null;
            }
            DbProjectLinkRec = null;
            if (Project != null) {
                if (!keepBranch) 
                    THIS.doDeleteBranch(Project);
                
                Project.Dispose();
            }
            
            CadScene = null;
            // Cancelling stops any pending lock wait, so it cannot report into a handler whose
            // resources are gone.
            if (LockDBProgress != null) {
                LockDBProgress.CancelRequest();
                LockDBProgress = null;
            }
        }

        /// <summary>
        /// Compares version strings as culture-invariant text, ignoring case. A project whose
        /// version sorts before ProjectParams.ClassVersion gets NotSupported; an equal version in
        /// any letter case passes.
        /// </summary>
        private ResultInfo CheckVersion4Project()
        {
            if (string.Compare(Project.Params.version, ProjectParams.ClassVersion, StringComparison.InvariantCultureIgnoreCase) < 0) {
                return new ResultInfo(OkLib.NotSupported, "Export to Evvirel 4 project is not supported");
            }
            return ResultInfo.Ok;
        }

        /// <summary>
        /// Asks the shared app to launch the editor and reports through doAnswer. The transport
        /// result passed to doAnswer is OK on both branches, so success or failure is carried only
        /// by the ResultInfo.
        /// </summary>
        private void doLaunchSceneProcessor(ExportArgs exportArgs, ProgressAsync progress, Action<RPC.Result, ResultInfo, string> doAnswer, bool low_mem)
        {
            var exportParams = exportArgs.export_params;
            progress.@set(progress.Get(), LocResources.Resources.Status_SecondStage);

            // Example: show_editor true gives "/cad" and false gives "/hide"; low_mem replaces
            // either with "/hide_low_mem".
            string arg = exportParams.show_editor ? "/cad" : "/hide";
            if (low_mem)
            {
                arg = "/hide_low_mem";
                Log.Write("try to run editor in low memory mode");
            }

            THIS.rpc.request(THIS.appShare, "rpcRequestLaunchEditor", MsgArg.SerializeToBytes(new MsgArg { asString = arg }),
                    (RPC.Result result, byte[] answer) => {
                        if (result == RPC.Result.OK)
                        {
                            // The progress is cancelled only to hide it once the editor is
                            // running.
                            progress.CancelRequest(); // hide progress
                            var data = new ResponseParamsProject(exportParams.request_scene_type);
                            Log.Write("finish");
                            // The serialized ResponseParamsProject is sent only when the reply
                            // bytes are non-null; otherwise the payload is null even on success.
                            doAnswer(RPC.Result.OK, ResultInfo.Ok, answer != null ? data.SerializeToString() : null);
                        }
                        else
                        {
                            ResultInfo execResult = new ResultInfo(OkLib.Fail, "error when run editor");
                            // A reply whose first byte is RPC.ANS_TAG_RESULTS carries a Response
                            // after that tag byte. Its Message, when present, replaces the generic
                            // "error when run editor" text.
                            if (answer != null && answer.Length > 0 && answer[0] == RPC.ANS_TAG_RESULTS)
                            {
                                var resAskLaunch = vim.Rpc.Response.Deserialize(new MemoryStream(answer, 1, answer.Length - 1));
                                if (resAskLaunch.Message != null)
                                    execResult = new ResultInfo(OkLib.Fail, resAskLaunch.Message);
                            }                          
                            doAnswer(RPC.Result.OK, execResult, null);
                        }
                    });
        }

        /// <summary>
        /// Nulls the two large nested parameter objects so the JSON log line holds only the
        /// top-level export arguments, then puts them back. The object is briefly altered, so
        /// nothing else should read it during the call.
        /// </summary>
        private void logExportArgs(ExportArgs exportArgs)
        {
            var exp = exportArgs.export_params;
            var scm = exportArgs.scene_merge_params;
            exportArgs.export_params = null;
            exportArgs.scene_merge_params = null;
            SLog.Write("exportArgs : {0}", LitJson.JsonMapper.ToJson(exportArgs));
            exportArgs.export_params = exp;
            exportArgs.scene_merge_params = scm;
        }

        /// <summary>
        /// Sends rpcExport to the plug-in and reports through answer. Before sending, it checks the
        /// project version, writes the plug-in's cad path, model name and host app id into
        /// CadScene, builds ExportArgs and computes the transform. In the RPC callback, answer is
        /// invoked before the matchlist copy and the statistics report.
        /// </summary>
        private void requestExport(ProgressAsync progress, Action<App.ResultExt, ExportParams> answer)
        {
            var exportParams = MoveImportToViewerArgs.import_local.export_params;

            // Stays -1 unless the host is the Rhino plug-in and the cad file extension differs
            // from the literal "obj"; in that case Utils.PointCloud.GetType supplies the value.
            int numPointsInPointCloud = -1;
            if (ImportApp.config.type == AppType.RhinoPlugin)
            {
                var pointsType = Path.GetExtension(MoveImportToViewerArgs.import_local.cad_file_path);
                if (!string.Equals(pointsType, "obj", StringComparison.OrdinalIgnoreCase))
                {
                    numPointsInPointCloud = Utils.PointCloud.GetType(pointsType);
                }
            }
            var exportStatistics = new ExportStatisticsReporter(ImportApp, exportParams, numPointsInPointCloud, false);

            // The version check runs before CadScene is updated, so a rejected project leaves the
            // cad entry untouched.
            ResultInfo execResult = CheckVersion4Project();
            if (!execResult.IsOk)
            {
                SLog.Write("Export error: {0}", execResult);
                answer(new App.ResultExt(execResult), null);
                return;
            }

            // Must precede building ExportArgs, because the request carries CadScene.id and the
            // plug-in's path and model name must already be stored.
            CadScene!.UpdateCadPath(MoveImportToViewerArgs.import_local.cad_file_path);
            CadScene.UpdateModelNameAndHostAppId(System.IO.Path.GetFileName(ImportApp.ModelName), MoveImportToViewerArgs.import_local.cad_host_app_id);

            // only_selected is always false here, so the whole model is exported.
            var exportArgs = new ExportArgs
            {
                project_folder_name = Project.GetProjectReference().FolderName,
                project_revision_id = Project.currentProjectRev.id,
                document_cad_id = CadScene.id,
                export_params = exportParams,
                bucket_name = Project.GetProjectReference().BucketName,
                only_selected = false,
                scene_merge_params = MoveImportToViewerArgs.import_local.scene_merge_params
            };

            // The transform is computed before serialization so that it travels with the request.
            exportParams.CalculateTransform(1);

            // request
            SLog.Write("RequestExport.Stage: doExport");

            logExportArgs(exportArgs);

            ImportApp.rpc.task("rpcExport", ExportArgs.SerializeToBytes(exportArgs),
                (RPC.Result result, byte[] content) =>
                {
                    // The answer callback fires before the matchlist handling, so the awaiting task
                    // resumes early.
                    if (result == RPC.Result.OK)
                    { // the plug-in answers rpcExport with ExportArgs: res 0 is success
                        // Three outcomes: empty content gives exportRes null and the answer is
                        // UserCancel; a reply with res 0 is success; any other res is passed on
                        // through ResultExt.Create(content). Example: content holding res 2
                        // produces a non-Ok result built from those bytes.
                        ExportArgs exportRes = content != null && content.Length > 0 ? ExportArgs.Deserialize(content) : null;
                        bool ansOk = exportRes != null && exportRes.res == 0;
                        Log.Write("doExport.Stage: rpcExport result {0}, [{1}]", result, exportRes?.error_message);
                        string exportResMsg = "";
                        if (ansOk)
                        {
                            exportResMsg = $"rev {exportRes.branch_folder}/{exportRes.project_revision_id}";
                        }
                        Log.Write("doExport.Stage: {0} {1}", exportResMsg, exportStatistics.exportParams?.exportArgsString);
                        // we have to save information if error or not
                        answer(ansOk ? App.ResultExt.Ok : exportRes != null ? App.ResultExt.Create(content) : App.ResultExt.UserCancel, exportParams);

                        // The answer has already been delivered here, so a file error in the
                        // matchlist copy below cannot change the reported result.
                        Log.Write("Stage exit");
                        if (ansOk)
                        {
                            // Replacement order: copy the template to ".new", move any existing
                            // sc_matchlist to ".old" (removing an older ".old" first), then move
                            // ".new" into place. The target path is free for the final move
                            // whether or not a matchlist existed.
                            if (exportParams.copy_2Points_to_Matchlist)
                            {	//	copy 2Points to Matchlist
                                Log.Write("copy 2Points to Matchlist (doExport)");
                                // The template is read from the Files folder under the application
                                // base directory.
                                string path_2Mat = AppDomain.CurrentDomain.BaseDirectory + "Files/2Points_to_Matchlist.txt";
                                var path_2Mat_new = path_2Mat + ".new";
                                var path_2Mat_old = path_2Mat + ".old";
                                File.Copy(path_2Mat, path_2Mat_new, true);
                                if (File.Exists(exportParams.sc_matchlist))
                                {
                                    if (File.Exists(path_2Mat_old)) File.Delete(path_2Mat_old);
                                    File.Move(exportParams.sc_matchlist, path_2Mat_old);
                                }
                                File.Move(path_2Mat_new, exportParams.sc_matchlist);
                            }
                        }
                        Log.Write("doExport.Stage: display statistics");
                        // Statistics are reported whenever the transport succeeded, even if the
                        // plug-in returned an error.
                        App.THIS.ReportExportStatistics();
                    }
                    else
                    {	
                        //	no answer (timeout, disconnect)
                        answer(new App.ResultExt(result), null);
                    }
                }, progress);
        }

        /// <summary>
        /// The cancellation callback also cancels the progress. TrySetResult lets only the first
        /// completion win, so a later rpcExport answer after cancellation is ignored, and so is a
        /// cancel after the answer.
        /// </summary>
        private Task<ResultExportProcess> ExportAsync(CancellationToken cancellationToken, ProgressAsync progress)
        {
            var tcs = new TaskCompletionSource<ResultExportProcess>();
            cancellationToken.Register(
                () =>
                {
                    progress.CancelRequest();
                    tcs.TrySetResult(new ResultExportProcess { resExt = App.ResultExt.UserCancel });
                });

            requestExport(progress, (resExt, exportParams) =>
            {
                tcs.TrySetResult(new ResultExportProcess { resExt = resExt, exportParams = exportParams});
            });
            return tcs.Task;
        }

        /// <summary>
        /// Full defaults for hosts without a dedicated preset: 3D with render appearance, all
        /// sheets, views, rooms, areas, grids and levels, with sheets of the same name overwritten
        /// and the rotation axis along +Z.
        /// </summary>
        private ExportParams createDefaultParams()
        {
            return new ExportParams
            {
                model3d = true,
                render_appearance = true,                
                sheets = true,
                all_sheets = true,
                views = true,
                rooms = true,
                areas = true,
                grids = true,
                levels = true,
                overwrite_sheets_with_same_name = true,
                rotationVector = new Vector3d(0, 0, 1)
            };
        }

        /// <summary>
        /// Fills export_params only when it is null, then restricts it by access rights and
        /// overlays the cad's stored transform data. Rights are applied even to parameters supplied
        /// by the caller. enablePositioning is true only when 3D export is allowed and the plug-in
        /// supports positioning.
        /// </summary>
        private void initExportParams(out exportAccessRights access, out bool enablePositioning)
        {
            access = new exportAccessRights();

            if (MoveImportToViewerArgs.import_local.export_params == null)
            {
                switch (ImportApp.config.type)
                {
                    case AppType.Archicad:
                    case AppType.ArchiCAD_NL:
                    case AppType.RhinoPlugin:
                    case AppType.AutocadWithInternalTransport:
                    case AppType.RevitWithInternalTransport:
                        // Example: RevitWithInternalTransport gets Origin positioning, while
                        // Archicad, ArchiCAD_NL, Rhino and AutocadWithInternalTransport get
                        // latlong. Render appearance is enabled only for Archicad, not for
                        // ArchiCAD_NL.
                        PositioningType defPos = ImportApp.config.type == AppType.RevitWithInternalTransport ? PositioningType.Origin : PositioningType.latlong;
                        MoveImportToViewerArgs.import_local.export_params = new ExportParams
                        {
                            model3d = true,
                            render_appearance = ImportApp.config.type == AppType.Archicad,
                            rotationVector = new Vector3d(0, 0, 1),
                            positioning_type = defPos,
                            positioning_name = defPos.ToString()
                        };
                        break;
                    default:
                        MoveImportToViewerArgs.import_local.export_params = createDefaultParams();
                        // Sheets switch to DWF only when the host's plug-in supports DWF sheets;
                        // otherwise the default sheet format is kept.
                        if (HostApp.IsPluginSupportSheetsDwf(HostAppId(ImportApp.config.type)))
                            MoveImportToViewerArgs.import_local.export_params.sheet_format = ExportParams.SheetFormat.DWF;
                        break;
                }
            }

            access.enable3d = Project.IsEnableEdit(CadScene);
            access.enable2d = Project.IsEnableCreate2d(CadScene);
            access.enableView = Project.IsEnable(Marker.OP.EditViewpoints, true);

            // Import plug-ins never get 2D or view export, whatever the project rights allow.
            if (HostApp.IsImportPlugin(HostAppId(ImportApp.config.type)))
            {
                access.enable2d = false;
                access.enableView = false;
            }

            // Example: a user without the create-2d right gets enable2d false, so sheets becomes
            // false even if the caller asked for sheets.
            if (!access.enable3d) {
                MoveImportToViewerArgs.import_local.export_params.model3d = false;
            }
            if (!access.enable2d)
            {
                MoveImportToViewerArgs.import_local.export_params.sheets = false;
            }
            if (!access.enableView)
            {
                MoveImportToViewerArgs.import_local.export_params.views = false;
            }

            Project.Cad.TransformData transformData = default;
            // Only the non-null stored values override, so a cad with saved units but no saved
            // rotation keeps the default rotation vector.
            if (CadScene.TryGetTransformData(out transformData))
            {
                if(transformData.PositioningType != null)
                {
                    MoveImportToViewerArgs.import_local.export_params.positioning_type = (PositioningType)transformData.PositioningType;
                }
                if(!string.IsNullOrEmpty(transformData.PositioningName))
                {
                    MoveImportToViewerArgs.import_local.export_params.positioning_name = transformData.PositioningName;
                }
                if(transformData.OriginVector != null)
                {
                    MoveImportToViewerArgs.import_local.export_params.origin_position = (Vector3d)transformData.OriginVector;
                }
                if(transformData.RotationVector != null)
                {
                    MoveImportToViewerArgs.import_local.export_params.rotationVector = (Vector3d)transformData.RotationVector;
                }
                if(transformData.RotationAngle != null)
                {
                    MoveImportToViewerArgs.import_local.export_params.origin_angle = (float)transformData.RotationAngle;
                }
                if(transformData.Units != null)
                {
                    MoveImportToViewerArgs.import_local.export_params.units = (int)transformData.Units;
                }
            }

            enablePositioning = access.enable3d && HostApp.IsPluginSupportPositioning(HostAppId(ImportApp.config.type));
        }

        /// <summary>
        /// Runs initExportParams first, so the user-selected positioning type and name win over
        /// both the defaults and the stored transform data. It then answers synchronously with
        /// next_step true and renew false, without showing a dialog.
        /// </summary>
        private void requestExportOptions(OnRequestExportOptionsFinished answer)
        {
            initExportParams(out exportAccessRights access, out bool enablePositioning);

            if(SelectedPositioningType != null)
            {
                MoveImportToViewerArgs.import_local.export_params.positioning_type = (PositioningType)SelectedPositioningType;
            }
            if(!string.IsNullOrEmpty(SelectedPositioningName))
            {
                MoveImportToViewerArgs.import_local.export_params.positioning_name = SelectedPositioningName;
            }
            SLog.Write("RequestExport.Stage: requestExportOptions");
            answer(true, false);
        }

        /// <summary>
        /// requestExportOptions answers inside this call, so the callback completes the task unless
        /// the token is already cancelled; Register then runs the cancel callback immediately and
        /// that result wins.
        /// </summary>
        private Task<ResultExportOptions> ExportOptionsAsync(CancellationToken cancellationToken)
        {
            var tcs = new TaskCompletionSource<ResultExportOptions>();
            cancellationToken.Register(
                () =>
                {
                    tcs.TrySetResult(new ResultExportOptions { Status = Rpc.ResultStatus.Cancel });
                });

            requestExportOptions((next_step, renew) =>
            {
                tcs.TrySetResult(new ResultExportOptions { Status = Rpc.ResultStatus.Ok });
            });
            return tcs.Task;
        }

        /// <summary>
        /// Finds whether the exported scene lies far from every other import-only scene in the
        /// current viewer revision, and offers the user an offset if it does. Without sceneInfo, or
        /// when no other scene could be measured, it continues at once. One near scene also means
        /// Continue; only when every measured scene is far is the dialog shown.
        /// </summary>
        private void checkFarScene(ExportParams exportParams, bool saveParams, Action<CheckRes, bool> answer)
        {
            using (var stopwatch = Utils.LogStopwatch.New("checkFarScene", null, true, true))
            {
                if (exportParams.file_descrip?.sceneInfo == null)
                {
                    SLog.Write("no exportParams.file_descrip.sceneInfo");
                    // export without offset
                    answer(CheckRes.Continue, saveParams);
                    return;
                }

                Project.Cad.TransformData transformData = default;
                // Built from the cad link's coordinate system and used twice: to place the
                // exported centre in viewer coordinates, and later to map the offset back into the
                // loaded model's space.
                var cscm2ToCsvRight = CoordinateSystem.BuildTransform(CadScene!.link?.coordinate_system);
                Vector3d exportedCenter = default;
                using (Utils.LogStopwatch.New("get current cad data"))
                {
                    // When the cad has no stored transform data, the data is derived from the
                    // export parameters and written into both the cad matrix and the user matrix,
                    // so CombinedMatrix below reflects this export.
                    if (!CadScene.TryGetTransformData(out transformData))
                    {
                        transformData = Project.Cad.TransformData.FromExportParams(exportParams);
                        UnitTransform transform2 = UnitTransform.DefaultValue;
                        transformData.FillUnitTransform(ref transform2);
                        CadScene.UpdateCadMatrix(transform2);
                        CadScene.UpdateUserMatrix(transform2);
                    }
                    var cloud3shCurrentTransform = CadScene.CombinedMatrix;

                    var voff = exportParams.file_descrip.sceneInfo.center;
                    var nodeTransform = Utils.BuildNodeTransform(Transform_d.CreateIdentity(), new Vector3d(voff.x, voff.y, voff.z));
                    var cscm2ToCsv = new Transform_d(Utils.BuildSceneWorldMatrix(cscm2ToCsvRight, cloud3shCurrentTransform, nodeTransform), true, false);

                    // The scene centre reported by the plug-in is pushed through the coordinate
                    // system, the cad's combined matrix and a node transform; the origin of the
                    // result is the centre in viewer coordinates.
                    exportedCenter = cscm2ToCsv.Orig;
                }

                SLog.Write($"current scene center: {exportedCenter} (viewer CS)");

                var currentViewerBranchRev = Project.GetRevision(ProjectBranchType.viewer, Project.currentProjectRev.number);
                int numScenes = 0;
                bool farFromAll = true;
                double minFarDist = double.MaxValue;
                Vector3d nearestSceneCenter = default;

                // Reads the other cads through the database connection inside
                // Project.try_transaction_rollback. The counters and the nearest centre are
                // captured by the lambda and read after it returns.
                Project.try_transaction_rollback(dbc =>
                {
                    Project.Cad.TransformData finalTransformData = default;
                    foreach (var cad in Project.Prj5_GetCadsImportOnlyEnumerator(dbc, currentViewerBranchRev))
                    {
                        // skip current import cad
                        if (cad.id == CadScene!.id) continue;
                        using var stopwatchCad = Utils.LogStopwatch.New($"cad: '{cad.GetModelName()}'");

                        cad.LoadSceneHierarchyImportOnly();

                        var cadModelMatrixTmp = CoordinateSystem.BuildTransform(cad!.link!.coordinate_system);
                        cad.TryGetTransformData(out finalTransformData);

                        var combinedMatrix = cad.CombinedMatrix;

                        cad!.link!.traverseNodes((VimedTreeNode node) =>
                        {
                            // check only evvirel-cad parts
                            var cadPart = Project.Prj5_GetCadPart(node.ExternalUuid);
                            // Only nodes whose cad part has a scene definition are measured;
                            // returning true moves on to the next node.
                            if (cadPart?.scene_definition == null) return true; // continue

                            try
                            {
                                // Only the first stored file of the scene definition (index 0) is
                                // opened.
                                var rawscenedef = FolderStorage3.Open(cadPart.scene_definition!.FullLocalPathByIndex(0));
                                var scene3Def = rawscenedef.scene3Def!;

                                var boxRaw = scene3Def.scene_box;
                                Vector3d boundingBox = default;
                                // Fewer than three box values means the node is not counted. With
                                // exactly six values, the last three form the box vector;
                                // otherwise it stays zero and the far distance equals the centre
                                // distance.
                                if (boxRaw.Count >= 3)
                                {
                                    Vector3d center = new Vector3d(boxRaw[0], boxRaw[1], boxRaw[2]);
                                    if (boxRaw.Count == 6)
                                        boundingBox = new Vector3d(boxRaw[3], boxRaw[4], boxRaw[5]);

                                    numScenes++;
                                    var currentTransform = Transform_d.CreateIdentity();
                                    if (node.transform != null)
                                        currentTransform = Transform_d.RelToAbs(Transform_d.CreateIdentity(), node.transform);
                                    var sceneTransform = Utils.BuildNodeTransform(currentTransform, center);
                                    var cscm2ToCsv = new Transform_d(Utils.BuildSceneWorldMatrix(cadModelMatrixTmp, combinedMatrix, sceneTransform), true, false);
                                    // The box vector is transformed as a direction, without
                                    // translation, before its length is subtracted.
                                    boundingBox = cscm2ToCsv.TransformVector(boundingBox);

                                    SLog.Write($"scene: '{node.DisplayName}', center:{cscm2ToCsv.Orig} (viewer CS)");
                                    var distToCenter = (cscm2ToCsv.Orig - exportedCenter).Lengh();
                                    // Example: centres 250000 apart with a box vector of length
                                    // 50000 give farDist 200000, which exceeds 100000, so the
                                    // scene counts as far and becomes the nearest candidate if no
                                    // smaller far distance has been seen.
                                    var farDist = distToCenter - boundingBox.Lengh();
                                    if (farDist > 100000)
                                    {
                                        // far
                                        if (minFarDist > farDist)
                                        {
                                            minFarDist = farDist;
                                            nearestSceneCenter = cscm2ToCsv.Orig;
                                        }
                                    }
                                    else
                                    {
                                        // near
                                        SLog.Write("near scene found");
                                        farFromAll = false;
                                        // Returning false stops this cad's traversal; the outer
                                        // loop then breaks on farFromAll, so no more cads are
                                        // examined.
                                        return false; // break
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                // A node whose scene definition fails to load is logged and
                                // skipped; if the failure comes before the counter increments, it
                                // is not counted as a scene.
                                SLog.Write($"error at scenedef ({e.Message})");
                                // error ignore
                            }

                            return true;
                        }, 99999);

                        if (!farFromAll)
                            break;
                    }
                    return ResultInfo.Ok;
                });

                // Scenes that could not be measured do not count, so a revision with only
                // unreadable definitions continues without an offset.
                if (numScenes == 0)
                {
                    SLog.Write("no scenes info");
                    // no scenes require offset
                    answer(CheckRes.Continue, saveParams);
                    return;
                }
                if (!farFromAll)
                {
                    // near ok
                    answer(CheckRes.Continue, saveParams);
                    return;
                }

                // current offset
                var loadedToTransform = cscm2ToCsvRight;
                // The offset moves the exported centre onto the nearest far scene. It is mapped
                // back into model space, the stored origin vector is added when present, and the
                // result is converted from feet into the displayed units.
                var offsetViewerCS = nearestSceneCenter - exportedCenter;
                var offset = loadedToTransform.TransformVector(offsetViewerCS);
                if (transformData.OriginVector != null)
                    offset = offset + (Vector3d)transformData.OriginVector;
                offset = ImportOptionsTab.ConvertFromFeets(offset);

                var unitsCaption = ImportOptionsTab.GetLinearUnitsCaption();
                var minFarDistF = ImportOptionsTab.ConvertFromFeets(minFarDist);
                // The distance is converted with the same feet conversion and truncated to a whole
                // number before formatting.
                var text = string.Format(LocResources.Resources.SceneIsTooFar, $"~{((long)minFarDistF).Humanize()} {unitsCaption})", $"{offset} {unitsCaption}", Environment.NewLine);
                FarSceneOffset = null;
                App.THIS.markersWindow.show_retrycancel(text,
                    res => {
                        // Cancel stops the export, Back keeps the offset in FarSceneOffset and
                        // returns to an earlier step, and Proceed (the default case) exports
                        // without an offset.
                        switch (res)
                        {
                            case MarkersWindow.OutOfMemoryRes.Cancel: 
                                answer(CheckRes.Cancel, saveParams);
                                break;
                            case MarkersWindow.OutOfMemoryRes.Back:
                                // build offset
                                FarSceneOffset = offset;
                                answer(CheckRes.Back, saveParams);
                                break;
                            default:
                                answer(CheckRes.Continue, saveParams);
                                break;
                        }
                    } , LocResources.Resources.Proceed, true);
            } // using
        }

        /// <summary>
        /// Chains the checks: far scene, then point-cloud support, then disk size and unsaved
        /// changes. Any result other than Continue from the far-scene check is passed straight out.
        /// </summary>
        private void checkBeforeExport(ExportParams exportParams, Action<CheckRes, bool> answer)
        {
            checkFarScene(exportParams, false, (CheckRes continueExport, bool saveParams) =>
            {
                if(continueExport != CheckRes.Continue)
                {
                    answer(continueExport, saveParams);
                    return;
                }
                // When point clouds are supported, saveParams stays false because the parameters
                // are unchanged.
                if (AppShareGUIMaster.checkPointCloudSupport(ImportApp, exportParams))
                {
                    checkExportDiskSizeAndUnsavedChanges(exportParams, false, answer);
                    return;
                }
                var warningMessage = LocResources.Resources.Warning_PointCloudRecapMissing;
                var buttonText = LocResources.Resources.ExportWithoutPointCloud;
                App.THIS.markersWindow.show_retrycancel(warningMessage,
                    res => {
                        if (res == MarkersWindow.OutOfMemoryRes.Cancel)
                        {
                            answer(CheckRes.Cancel, false);
                        }
                        else
                        {
                            // Choosing to export without the point cloud changes the parameters,
                            // so saveParams becomes true for the following check.
                            exportParams.point_cloud = false;
                            checkExportDiskSizeAndUnsavedChanges(exportParams, true, answer);
                        }
                    }, buttonText, false);
            });
        }

        /// <summary>
        /// On normal completion only saveChanges and saveParams are set and resExt keeps its
        /// default value; a cancellation sets UserCancel instead.
        /// </summary>
        private Task<ResultCheckBeforeExport> checkBeforeExportAsync(CancellationToken cancellationToken, ExportParams exportParams)
        {
            var tcs = new TaskCompletionSource<ResultCheckBeforeExport>();
            cancellationToken.Register(
                () =>
                {
                    tcs.TrySetResult(new ResultCheckBeforeExport { resExt = App.ResultExt.UserCancel });
                });

            checkBeforeExport(exportParams, (CheckRes saveChanges, bool saveParams) =>
            {
                tcs.TrySetResult(new ResultCheckBeforeExport { saveChanges = saveChanges, saveParams = saveParams });
            });
            return tcs.Task;
        }

        /// <summary>
        /// Three cases: a non-null disk-size message shows a dialog and then always cancels;
        /// exports without sheets from linked documents continue at once; otherwise the plug-in is
        /// asked whether the host has unsaved changes.
        /// </summary>
        private void checkExportDiskSizeAndUnsavedChanges(ExportParams exportParams, bool saveParams, Action<CheckRes, bool> answer)
        {
            string msg = AppShareGUIMaster.checkDiskSize(Project.Name, exportParams);
            if (msg != null) {
                App.THIS.markersWindow.show_disk_space(msg, closeApp => answer(CheckRes.Cancel, saveParams));
            }
            else if (!exportParams.sheets || !exportParams.sheets_from_linked_docs)
            {
                answer(CheckRes.Continue, saveParams);
            }
            else
            {            
                ImportApp.rpc.request("rpcRequestIsUnsavedChanges", null, (result, content) =>
                {
                    // Only the reply content decides: an empty reply or a zero first byte means no
                    // unsaved changes. The RPC result code is not consulted.
                    bool isOpened = content != null && content.Length > 0 ? content[0] != 0 : false;
                    if (!isOpened)
                    {
                        answer(CheckRes.Continue, saveParams);
                        return;
                    }

                    var unsavedChangesText = string.Format(LocResources.Resources.Confirmation_UnsavedChanges, ImportApp!.config.type);
                    // Answer 1 cancels the export and any other answer goes Back. Both reset
                    // saveParams to false.
                    this.showQuestionDialog(unsavedChangesText, (int answerYesNo) =>
                    {
                        if (answerYesNo == 1)
                        {
                            answer(CheckRes.Cancel, false);
                            return;
                        }

                        answer(CheckRes.Back, false);
                    });
                });

            }
        }

        /// <summary>
        /// Fetches merge data from the plug-in and decides whether the user must match cad models
        /// to links. The markers window stays disabled while the data is fetched and is re-enabled
        /// in the callback before any decision is made.
        /// </summary>
        private void merge_scenes(Action<bool> merge_answer)
        {
            SLog.Write("RequestExport.Stage: requestGetMergeData");

            if(App.THIS.markersWindow != null)
            {
                App.THIS.markersWindow.IsEnabled = false;
            }

            var cadHostAppId = (HostApp.Id)MoveImportToViewerArgs.import_local.cad_host_app_id;
            AppShareGUIMaster.GetMergeData(ImportApp,
                (CadMergeData cadMergeData) =>
                {
                    if(App.THIS.markersWindow != null)
                    {
                        App.THIS.markersWindow.IsEnabled = true;
                    }

                    // If there are no main group (models-can happen by error export) no merging is required and nothing to worry 
                    if (CadScene!.link?.root == null)
                    {
                        SLog.Write("Merge scenes: No root VimedTreeNode");
                        MoveImportToViewerArgs.import_local.scene_merge_params = null;
                        merge_answer(true);
                        return;
                    }
                    var sceneMerger = cadMergeData != null ? ScenesMerger.FindMatches(CadScene, cadMergeData, cadHostAppId) : null;
                    // If merge data is null, no merger is built and the null data is stored; a
                    // merger with no unmatched links stores the data unchanged. Neither case shows
                    // a dialog.
                    if (sceneMerger == null || !sceneMerger.HasUnmatchedLinks)
                    {
                        MoveImportToViewerArgs.import_local.scene_merge_params = cadMergeData;
                        merge_answer(true);
                        return;
                    }

                    SLog.Write("Merge scenes: Some cad models are unmatched to evvirel links, showing dialog...");

                    var showArgs = new MergeTab.ShowArgs
                    {
                        evvirelLinks = sceneMerger.EvvirelLinks,
                        cadToEvvirelMap = sceneMerger.Cad2EvvirelMap
                    };
                    App.THIS.markersWindow.show_merge(showArgs, (bool resMergeAccept) =>
                    {
                        if (!resMergeAccept) // user cancelled
                        {
                            merge_answer(false);
                        }
                        else
                        {
                            // The merger is applied before the data is stored, so the stored merge
                            // parameters reflect the user's accepted matching.
                            sceneMerger.Merge();
                            MoveImportToViewerArgs.import_local.scene_merge_params = cadMergeData;
                            merge_answer(true);
                        }
                    });
                });
        }

        /// <summary>
        /// Completes on the first of cancellation or the merge answer; a false answer from
        /// merge_scenes is treated the same as a cancellation.
        /// </summary>
        private Task<ResultMergeScenes> MergeScenesAsync(CancellationToken cancellationToken)
        {
            var tcs = new TaskCompletionSource<ResultMergeScenes>();
            cancellationToken.Register(
                () =>
                {
                    tcs.TrySetResult(new ResultMergeScenes { Status = Rpc.ResultStatus.Cancel });
                });

            merge_scenes((bool result) =>
            {
                tcs.TrySetResult(new ResultMergeScenes { Status = result ? Rpc.ResultStatus.Ok : Rpc.ResultStatus.Cancel });                
            });
            return tcs.Task;
        }

    }
}
}
