/*
 * Schedules recurring exports for several files that were already imported locally, so that one
 * settings dialog covers all of them. Exec runs a state loop on the UI context: it checks the
 * database lock, updates the project and selects its main revision, maps each file path to its
 * import-only cad, merges those cads' schedule settings for the dialog, and then writes the result
 * into a new import branch for each cad. The stages share state through Project, Mapping,
 * HostAppId, AppType, UpdatedSettings and LockDBProgress. Mapping must be filled before the
 * settings stage, because initExportParams and the dialog read it. freeResources releases the
 * project and the lock progress afterwards.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using vim;
using vim.ViewerRpc;
using System.Linq;
using static DorviLin.AppViewerMirrorClient;
using amazon.lib;
using vim.Rpc;
using ralveto.db;
using Point = System.Windows.Point;
using static DorviLin.RPC.ProgressAsync;
using static ralveto.Utils;
using ralveto;
using System.IO;
using System.Drawing;
using System.Windows.Controls;
using System.Windows;
using DorviLin;
using System.Data;
using System.Linq.Expressions;
using System.Web;
using System.Windows.Documents;
using BribeRo.Positioning;
using static DorviLin.AppType;
using Newtonsoft.Json;

namespace BribeRo {
    public partial class AppShareGUIMaster : AppMasterClient, IDirectImportSupporter, IAsyncImportSupporter {

        /// <summary>
        /// Each step of Exec sets the next CurrentState or returns a Response that ends the whole
        /// flow.
        /// </summary>
        private class MultipleScheduleHandler : ExportBase {

            #region fields

            /// <summary>
            /// Outcome of the scheduler dialog: Status is Ok only when the dialog returned true,
            /// and Settings holds the edited values.
            /// </summary>
            private class SchedulerSettingsResult {
                public ResultStatus Status;
                public ImportLocalLocation Settings;
            }

            /// <summary>
            /// Stages run in the order listed; End makes the loop in Exec stop.
            /// </summary>
            private enum State { CheckLock, UpdateProject, RetrieveImportLocalRecords, ShowSchedulerSettings, SaveSchedulerSettings, End }

            /// <summary>
            /// Set in UpdateProject and null before that, which is why freeResources checks it.
            /// </summary>
            private Project Project;

            #endregion fields 


            ///<summary>Support of multiple imports</summary>
            ///<remarks>Runs in Main thread.</remarks>
            internal async Task<Response> Exec() {
                // Switches to the UI synchronization context first, because later stages open
                // windows owned by markersWindow.
                await App.SynchronizationContextUI;

                var res = InitializeServiceGUI(ExportType.MultiScheduler, LocResources.Resources.NightExport);
                if (!res.IsOk) {
                    return new Response { Status = ResultStatus.Error, Message = res.resInfo.info };
                }

                // The loop always begins with the lock check, whatever state a previous run left
                // behind.
                CurrentState = State.CheckLock;

                while (CurrentState != State.End) {

                    SLog.Write($"Exec{nameof(MultiImport)}.Stage: {CurrentState}");

                    switch (CurrentState) {
                        case State.CheckLock: {
                                // The lock window appears only when the host holds the database
                                // lock. A user cancel ends with Cancel, any other failure ends
                                // with Error, and declining to continue also ends with Cancel.
                                if (THIS.appShare.IsLockHost("LockHostDB", THIS.projectFolder(ProjectReference))) {
                                    var res1 = await App.THIS.markersWindow.show_lockAsync(CancelSource.Token, ProjectReference, "LockHostDB");
                                    if (!res1.resExt.IsOk) {
                                        if (!res1.resExt.resInfo.IsUserCancel)
                                            return new Response { Status = ResultStatus.Error, Message = res1.resExt.resInfo.info };
                                        return new Response { Status = ResultStatus.Cancel };
                                    }
                                    if (!res1.next) {
                                        return new Response { Status = ResultStatus.Cancel };
                                    }
                                    CurrentState = State.UpdateProject;
                                }
                                else {
                                    CurrentState = State.UpdateProject;
                                }
                                break;
                            }
                        case State.UpdateProject: {
                                // Aborts with Error if the update fails or yields no project,
                                // because every later stage works on Project.
                                var upd = await THIS.tryUpdateAsync(CancelSource.Token, ProjectReference, false);
                                if (!upd.resExt.IsOk || upd.project == null) {
                                    return new Response { Status = ResultStatus.Error, Message = "Cannot update project before import" };
                                }

                                // Kept so that freeResources can cancel the lock progress when the
                                // handler is released.
                                LockDBProgress = upd.progress;
                                Project = upd.project;
                                SLog.Write("  projectPath: '" + upd.project.Prj4_FolderPath() + "'");

                                var branchId = Project.Prj4_QueryLastRevision(ProjectBranchType.main);
                                // A revision id of 0 means the main branch has no revision yet, so
                                // one is created; otherwise the latest main revision is selected.
                                if (branchId != 0) {
                                    Project.Prj4_SelectRevisonById(branchId, true);
                                }
                                else {
                                    Project.CreateRevisionBranch(ProjectBranchType.main, true, true);
                                }

                                Project.UserProps.Open(Project, null, true);

                                CurrentState = State.RetrieveImportLocalRecords;
                                break;
                            }
                        case State.RetrieveImportLocalRecords: {
                                var rev = Project.GetRevision(ProjectBranchType.main, Project.currentProjectRev.number);
                                // Only cads the user may edit in 3D or create 2D for are
                                // candidates, so a file whose cad lacks both rights stays
                                // unmapped.
                                var importLocals = Project.Prj5_GetCadsImportOnly(rev).Where(c => Project.IsEnableEdit(c) || Project.IsEnableCreate2d(c)).ToList();

                                Log.Write($"Going to process: \n{string.Join("\n", FilePaths)}");

                                // Empty paths are skipped but still counted in FilePaths, so they
                                // trigger the count check below. A path listed twice makes
                                // Dictionary.Add throw.
                                foreach (var path in FilePaths) {
                                    if (!string.IsNullOrEmpty(path)) {
                                        Project.Cad cad = importLocals.Find(cad => cad.IsLocalImported(path));
                                        if (cad != null) {
                                            Mapping.Add(path, cad);
                                        }
                                        else {
                                            Log.Write($"Could not find cad imported from {path}");
                                        }
                                    }
                                }

                                // Example: three paths with only two matched give 3 != 2, so all
                                // candidate cads are logged for diagnosis and the run stops with
                                // Error.
                                if (FilePaths.Count != Mapping.Count) {
                                    var imp = importLocals.Select(cad => {
                                        if (cad == null)
                                            return "<null cad>";
                                        cad.LoadSceneHierarchyImportOnly(); // Set cad.link.root
                                        return cad.link?.root?.DisplayName + " exported from " + (cad.import_local?.cad_file_path ?? "<null>");
                                    });
                                    Log.Write($"All cads: \n{string.Join("\n", imp)}");

                                    return new Response { Status = ResultStatus.Error, Message = "Some of files could not be mapped to cads" };
                                }

                                // Only the first mapped cad's host app id is read; AppType is
                                // derived from it and decides defaults and dialog options later.
                                HostAppId = (HostApp.Id)Mapping.First().Value.import_local.cad_host_app_id;
                                AppType = ConvertToAppType(HostAppId);

                                CurrentState = State.ShowSchedulerSettings;
                                break;
                            }
                        case State.ShowSchedulerSettings: {
                                // The combined record joins all paths with Path.PathSeparator into
                                // one cad_file_path for display in the dialog.
                                var settings = new ImportLocalLocation {
                                    model_name = $"Multi import",
                                    cad_file_path = string.Join($"{Path.PathSeparator}", Mapping.Select(pair => pair.Key)),
                                    cad_host_app_id = (int)HostAppId,
                                    cad_id = AppType.ToString(),
                                };

                                // The first cad's values are starting guesses. Days and time fall
                                // to 0 once any cad differs, and a value that is already 0 stays
                                // 0. Commit stays true only if every cad commits, and the export
                                // params become null unless all of them match. Example: days 5, 5,
                                // 3 gives 0.
                                int days = Mapping.First().Value.import_local.days_of_week;
                                long time = Mapping.First().Value.import_local.time_of_day;
                                var exportParams = Mapping.First().Value.import_local.export_params;
                                bool commit = true;
                                foreach (var pair in Mapping) {
                                    var newSettings = pair.Value.import_local;
                                    if (days != 0 && newSettings.days_of_week != days) {
                                        days = 0;
                                    }
                                    if (time != 0 && newSettings.time_of_day != time) {
                                        time = 0;
                                    }
                                    if (commit && !newSettings.commit) {
                                        commit = false;
                                    }
                                    if (exportParams != null && (newSettings.export_params == null || !newSettings.export_params.SameAs(exportParams))) {
                                        exportParams = null;
                                    }
                                }

                                settings.days_of_week = days;
                                settings.time_of_day = time;
                                settings.commit = commit;
                                // Builds default params when the merge left null, and switches off
                                // the parts the user has no right to export.
                                initExportParams(ref exportParams, out ExportRegularOrNight.exportAccessRights access);
                                settings.export_params = exportParams;

                                var result = await ShowSchedulerSettingsAsync(settings, access);

                                // A dialog cancel is passed through as the response status, and
                                // nothing is saved.
                                if (result.Status != ResultStatus.Ok) {
                                    return new Response { Status = result.Status };
                                }

                                UpdatedSettings = result.Settings;

                                CurrentState = State.SaveSchedulerSettings;
                                break;
                            }
                        case State.SaveSchedulerSettings: {
                                foreach (var pair in Mapping) {
                                    // The viewer revision is reselected before each branch is
                                    // created, so every cad's branch starts from the same
                                    // revision.
                                    Project.Prj4_selectViewerRevision();

                                    ResultInfo res2 = TryCreateNewImportBranch(Project, out var move);
                                    if (!res2.IsOk) {
                                        return new Response { Status = ResultStatus.Error, Message = res2.info };
                                    }

                                    // The move record carries the cad id and its import settings,
                                    // with the dialog's day, time and commit values written over
                                    // them. Export params are created when missing so that
                                    // SetScheduledParams has a target.
                                    move.imported_cad_id = ((Project.Document)pair.Value).id;
                                    move.import_local = pair.Value.import_local;
                                    move.import_local.days_of_week = UpdatedSettings.days_of_week;
                                    move.import_local.time_of_day = UpdatedSettings.time_of_day;
                                    move.import_local.commit = UpdatedSettings.commit;
                                    move.import_local.export_params ??= new vim.ExportParams();
                                    move.import_local.export_params.SetScheduledParams(UpdatedSettings.export_params);

                                    // Need to enforce import scheduler
                                    res2 = THIS.saveSchedulerSettings(Project, move);
                                    // Stops at the first failure; settings already saved for
                                    // earlier cads are not rolled back.
                                    if (!res2.IsOk) {
                                        return new Response { Status = ResultStatus.Error, Message = res2.info };
                                    }
                                }
                                // Sent once, after all cads are saved; it is skipped when appShare
                                // is null.
                                THIS.appShare?.rpc.action("rpcActionActivateImportSheduler", null, THIS.appShare, false);
                                CurrentState = State.End;
                                break;
                            }
                        default:
                            return new Response { Status = ResultStatus.Error, Message = $"Unknown state: {CurrentState}" };
                    }
                }

                return new Response { Status = ResultStatus.Ok };
            }

            /// <summary>
            /// Its token is passed to the lock window and to the project update, so cancelling it
            /// interrupts those waits.
            /// </summary>
            public CancellationTokenSource CancelSource { get; } = new CancellationTokenSource();

            /// <summary>
            /// Mapping is preallocated to one entry per path, the size it must reach for
            /// RetrieveImportLocalRecords to succeed.
            /// </summary>
            public MultipleScheduleHandler(AppShareGUIMaster THIS, List<string> filePaths, ProjectReference projectReference) : base(THIS, null) {
                FilePaths = filePaths;
                this.ProjectReference = projectReference;
                Mapping = new Dictionary<string, Project.Cad>(filePaths.Count);
            }
            public ProjectReference ProjectReference { get; set; }
            public List<string> FilePaths { get; set; }
            public ProgressAsyncInterface LockDBProgress { get; set; }

            /// <summary>
            /// Maps each file path to the cad imported from it; it is filled in
            /// RetrieveImportLocalRecords and read by every later stage.
            /// </summary>
            public Dictionary<string, Project.Cad> Mapping { get; set; }

            private State CurrentState { get; set; }
            public AppType AppType { get; set; }
            public HostApp.Id HostAppId { get; set; }
            /// <summary>
            /// Holds the settings the dialog returned; SaveSchedulerSettings copies them onto each
            /// cad.
            /// </summary>
            public ImportLocalLocation UpdatedSettings { get; set; }
            /// <summary>
            /// Wraps the callback-based show_night in a Task with a TaskCompletionSource. The task
            /// completes when the callback fires: true maps to Ok, and false or null map to Cancel.
            /// The callback's third argument is ignored.
            /// </summary>
            private Task<SchedulerSettingsResult> ShowSchedulerSettingsAsync(ImportLocalLocation settings, ExportRegularOrNight.exportAccessRights access) {
                var tcs = new TaskCompletionSource<SchedulerSettingsResult>();

                // Point clouds are flagged only for Sketchup. A single point-cloud extension among
                // the paths is enough to set the flag.
                bool isPointCloud = AppType == AppType.Sketchup && FilePaths.Any(path => ralveto.Utils.PointCloud.IsPointCloudExt(Path.GetExtension(path)));

                App.THIS.markersWindow.show_night(new Tabs.NightTab.ShowNightArgs {
                    AppType = AppType,
                    exportTo = Project.Title,
                    night_params = settings,
                    isLocal = Project.IsLocal,
                    exportNightViewsAndWorksets = null,
                    enable3d = access.enable3d,
                    enable2d = access.enable2d,
                    enableView = access.enableView,
                    isPointCloudImport = isPointCloud,
                }, (bool? result, ImportLocalLocation updatedSettings, bool _) => {
                    tcs.SetResult(new SchedulerSettingsResult { Status = result == true ? ResultStatus.Ok : ResultStatus.Cancel, Settings = updatedSettings });
                });
                return tcs.Task;
            }

            private void initExportParams(ref vim.ExportParams exportParams, out ExportRegularOrNight.exportAccessRights access) {
                access = new ();
                // Defaults are built only when no common params survived the merge; params that do
                // exist are kept and only restricted below.
                if (exportParams == null) {
                    switch (AppType) {
                        case Archicad:
                        case Tekla:
                        case SOLIDWORKS_MANAGED or FreeCAD:
                        case Sketchup: {
                                // SOLIDWORKS_MANAGED uses external positioning. The other apps in this
                                // group use the default, and the positioning name is stored as the
                                // enum text.
                                var type = AppType == SOLIDWORKS_MANAGED ? PositioningType.External : PositioningType.Default;
                                // Appearance rendering is turned on only for Sketchup, and the
                                // rotation vector points along +Z.
                                exportParams = new vim.ExportParams {
                                    model3d = true,
                                    render_appearance = AppType == Sketchup,
                                    rotationVector = new Vector3d(0, 0, 1),
                                    positioning_type = type,
                                    positioning_name = type.ToString()
                                };

                                break;
                            }
                        default: {
                                // All other apps start from the shared defaults, with sheets
                                // switched to DWF when the host's plugin supports it.
                                exportParams = ExportRegularOrNight.createDefaultParams();
                                if (HostApp.IsPluginSupportSheetsDwf(AppShareGUIMaster.HostAppId(AppType))) {
                                    exportParams.sheet_format = ExportParams.SheetFormat.DWF;
                                }
                                break;
                            }
                    }
                }

                // 3D and 2D rights require every mapped cad to allow them, so a single restricted
                // cad disables the option for all. View rights depend on the project-wide
                // EditViewpoints permission.
                access.enable3d = Mapping.All(mapped => Project.IsEnableEdit(mapped.Value));
                access.enable2d = Mapping.All(mapped => Project.IsEnableCreate2d(mapped.Value));
                access.enableView = Project.IsEnable(Marker.OP.EditViewpoints, true);

                // Import plugins never get 2D or view export, whatever the user's rights are.
                if (HostApp.IsImportPlugin(AppShareGUIMaster.HostAppId(AppType))) {
                    access.enable2d = false;
                    access.enableView = false;
                }

                // Denied rights clear the matching export flags, so even inherited params cannot
                // request output the dialog keeps disabled.
                if (!access.enable3d) {
                    exportParams.model3d = false;
                }
                if (!access.enable2d) {
                    exportParams.sheets = false;
                }
                if (!access.enableView) {
                    exportParams.views = false;
                }
            }

            /*
            This overriden method allows to delete branch file.
            This will prevent plugins to find the same file to be exported twice: both for upload and scheduled.
             */
            public override void freeResources(bool keepBranch) {
                // The branch is deleted only when keepBranch is false, but the project is disposed
                // in both cases. LockDBProgress is set to null after cancelling, so a second call
                // does not cancel it again.
                if (Project != null) {
                    if (!keepBranch) {
                        THIS.doDeleteBranch(Project);
                    }
                    Project.Dispose();
                }
                if (LockDBProgress != null) {
                    LockDBProgress.CancelRequest();
                    LockDBProgress = null;
                }
            }
        }
    }
}
