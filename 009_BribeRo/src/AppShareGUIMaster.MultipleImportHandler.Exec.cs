// New in the build: the multi-import state machine, written from its callers (MultiImport in
// AppShareGUIMaster.MultiImport.cs, the DirectImport stages of ImportTask and ExportRegularOrNight) and from
// the steps of MultipleImportHandler (its .Export and .SelectScene pieces), on the pattern of MultipleScheduleHandler.Exec.
using amazon.lib;
using DorviLin;
using System.Collections.Generic;
using System.Threading.Tasks;
using ralveto;
using vim;
using vim.Rpc;
using ProgressAsync = ralveto.ProgressAsync;
using ralveto.db;
using Utils = ralveto.Utils;

namespace BribeRo
{
    public partial class AppShareGUIMaster
    {
        internal partial class MultipleImportHandler
        {
            ///<summary>Imports each file through its importer into the scene it was mapped to, one after another.</summary>
            ///<remarks>Runs in Main thread.</remarks>
            internal async Task<Response> Exec()
            {
                // Switches onto the UI synchronization context before anything else, since the
                // service GUI, the lock prompt and the positioning tab are all shown from the
                // states below, and later awaits resume there.
                await App.SynchronizationContextUI;

                // Prepares the service GUI for a multi-import. If that fails, nothing has been
                // changed yet, and the failure's info comes back as an Error.
                var init = InitializeServiceGUI(ExportType.MultiImport, LocResources.Resources.ImportToEvvirel);
                if (!init.IsOk)
                {
                    return new Response { Status = ResultStatus.Error, Message = init.resInfo.info };
                }

                // A direct import runs inside an export that already holds the updated project.
                CurrentState = Project != null ? State.SelectScene : State.CheckLock;

                // Each pass runs one state and sets the next one. A state leaves Exec by returning
                // on error or cancel, and reaching End is the only way to get Ok. For a new scene
                // the path is CheckLock, UpdateProject, SelectScene, ProcessNewFile,
                // SelectExportModelPositioning, ExportOptions, Export, PostProcess, then back to
                // ProcessNewFile. A file mapped to an existing scene goes through MergeScenes
                // instead of the positioning state.
                while (CurrentState != State.End)
                {
                    // Logs every stage as it is entered, so the log shows how far a failed import
                    // got.
                    SLog.Write($"Exec{nameof(MultiImport)}.Stage: {CurrentState}");

                    switch (CurrentState)
                    {
                        case State.CheckLock:
                            {
                                // The lock prompt is shown only when the project folder holds a
                                // "LockHostDB" lock; otherwise the handler goes straight to
                                // updating.
                                if (THIS.appShare.IsLockHost("LockHostDB", THIS.projectFolder(ProjectReference)))
                                {
                                    var resLock = await App.THIS.markersWindow.show_lockAsync(CancelSource.Token, ProjectReference, "LockHostDB");
                                    // A failure of the prompt itself becomes Error or Cancel
                                    // through ToResponse. A false next means the user chose not to
                                    // go on, which is returned as Cancel.
                                    if (!resLock.resExt.IsOk)
                                    {
                                        return ToResponse(resLock.resExt);
                                    }
                                    if (!resLock.next)
                                    {
                                        return new Response { Status = ResultStatus.Cancel };
                                    }
                                }
                                CurrentState = State.UpdateProject;
                                break;
                            }
                        case State.UpdateProject:
                            {
                                // A failed update or a null project stops with an Error, so
                                // Project is never null past this state.
                                var upd = await THIS.tryUpdateAsync(CancelSource.Token, ProjectReference, false);
                                if (!upd.resExt.IsOk || upd.project == null)
                                {
                                    return new Response { Status = ResultStatus.Error, Message = "Cannot update project before import" };
                                }

                                LockDBProgress = upd.progress;
                                Project = upd.project;
                                SLog.Write("  projectPath: '" + upd.project.Prj4_FolderPath() + "'");

                                // Selects the last main-branch revision when one exists (a
                                // non-zero id), and otherwise creates the main branch. Either way
                                // the project has a current main revision before its user props
                                // are opened.
                                var branchId = Project.Prj4_QueryLastRevision(ProjectBranchType.main);
                                if (branchId != 0)
                                {
                                    Project.Prj4_SelectRevisonById(branchId, true);
                                }
                                else
                                {
                                    Project.CreateRevisionBranch(ProjectBranchType.main, true, true);
                                }
                                Project.UserProps.Open(Project, null, true);

                                CurrentState = State.SelectScene;
                                break;
                            }
                        case State.SelectScene:
                            {
                                // Any status other than Ok, whether Cancel or Error, is passed on
                                // without a message.
                                var resSelect = await SelectSceneAsync(CancelSource.Token, FilesToImport);
                                if (resSelect.Status != ResultStatus.Ok)
                                {
                                    return new Response { Status = resSelect.Status };
                                }
                                // The enumerator is kept in a field because ProcessNewFile is
                                // entered again after each PostProcess, and each entry advances it
                                // by one file.
                                FilesIterator = resSelect.MappedCads.GetEnumerator();
                                CurrentState = State.ProcessNewFile;
                                break;
                            }
                        case State.ProcessNewFile:
                            {
                                // The importer of the previous file is closed before the next one starts.
                                if (ImportApp?.IsConnected == true)
                                {
                                    ImportApp.rpc.action("rpcActionExit", null, ImportApp);
                                }
                                // The fields are cleared on every entry, including the first (when
                                // they are already null) and the last, so End is reached with no
                                // importer held.
                                ImportApp = null;
                                CadScene = null;

                                // When the files run out, the state becomes End and the while
                                // condition ends the loop with Ok. With no mapped files, the first
                                // entry goes straight to End.
                                if (!FilesIterator.MoveNext())
                                {
                                    CurrentState = State.End;
                                    break;
                                }

                                var item = FilesIterator.Current;
                                // Null comes back both when the registry location is missing and
                                // when the service returns no usable peer, and both stop here with
                                // an error naming item.AppId.
                                ImportApp = await launchImporterAsync(item);
                                if (ImportApp == null)
                                {
                                    return new Response { Status = ResultStatus.Error, Message = string.Format(LocResources.Resources.PathToTheCadNotFound, item.AppId) };
                                }

                                // The viewer revision is selected before the import branch is
                                // made. TryCreateNewImportBranch fills MoveImportToViewerArgs,
                                // which ExportOptions, Export and PostProcess then use for this
                                // file.
                                Project.Prj4_selectViewerRevision();
                                ResultInfo ri = TryCreateNewImportBranch(Project, out MoveImportToViewerArgs);
                                if (!ri.IsOk)
                                {
                                    return new Response { Status = ResultStatus.Error, Message = ri.info };
                                }

                                AppType appType = ImportApp.config.type;
                                // the importer's registry id, as ImportTask launches it again for a night import
                                string cadId = item.AppId.ToString();
                                // A file with no mapped scene (no MappedCad, or a null Cad) gets a
                                // new scene and then the positioning choice.
                                if (item.MappedCad?.Cad == null)
                                {
                                    ri = TryCreateCadScene(appType, cadId, item.FilePath, item.FileName, out var cad);
                                    if (!ri.IsOk)
                                    {
                                        return new Response { Status = ResultStatus.Error, Message = ri.info };
                                    }
                                    CadScene = cad;
                                    CurrentState = State.SelectExportModelPositioning;
                                }
                                else
                                {
                                    // A file mapped to an existing scene re-imports into it, from this file.
                                    CadScene = item.MappedCad.Cad;
                                    MoveImportToViewerArgs.imported_cad_id = CadScene.id;
                                    // Reuses the scene's import_local when it has one and creates
                                    // one otherwise. In both cases the host app, importer id, file
                                    // path and model name are then overwritten from this item, so
                                    // a reused record points at the current file.
                                    MoveImportToViewerArgs.import_local = CadScene.import_local ?? CadScene.importLocalCreate((int)HostAppId(appType), cadId, item.FilePath, item.FileName);
                                    MoveImportToViewerArgs.import_local.cad_host_app_id = (int)HostAppId(appType);
                                    MoveImportToViewerArgs.import_local.cad_id = cadId;
                                    MoveImportToViewerArgs.import_local.cad_file_path = item.FilePath;
                                    MoveImportToViewerArgs.import_local.model_name = item.FileName;
                                    CurrentState = State.MergeScenes;
                                }
                                break;
                            }
                        case State.SelectExportModelPositioning:
                            {
                                // The positioning is chosen once, for the first new scene, and kept for the others.
                                var hostAppId = HostAppId(ImportApp.config.type);
                                // The tab is shown only when there is more than one item. With
                                // zero or one item the selection stays null, so the next new scene
                                // asks again.
                                if (SelectedPositioningType == null && HostApp.IsPluginSupportPositioning(hostAppId))
                                {
                                    var items = await Positioning.PositioningHelper.GetPositioningComboBoxItemsAsync(hostAppId, ImportApp);
                                    if (items != null && items.Count > 1)
                                    {
                                        var showArgs = new Tabs.ExportPositioningTab.ShowArgs(items, true);
                                        var resPositioning = await App.THIS.markersWindow.ShowExportPositioningTabAsync(CancelSource.Token, showArgs);
                                        // A cancel in the tab reaches the caller as Cancel through
                                        // ToResponse, and other failures as Error.
                                        if (!resPositioning.ResultExt.IsOk)
                                        {
                                            return ToResponse(resPositioning.ResultExt);
                                        }
                                        SelectedPositioningType = resPositioning.PositioningType;
                                        SelectedPositioningName = resPositioning.PositioningName;
                                    }
                                }
                                CurrentState = State.ExportOptions;
                                break;
                            }
                        case State.MergeScenes:
                            {
                                var resMerge = await MergeScenesAsync(CancelSource.Token);
                                if (resMerge.Status != ResultStatus.Ok)
                                {
                                    return new Response { Status = resMerge.Status };
                                }
                                CurrentState = State.ExportOptions;
                                break;
                            }
                        case State.ExportOptions:
                            {
                                var resOptions = await ExportOptionsAsync(CancelSource.Token);
                                if (resOptions.Status != ResultStatus.Ok)
                                {
                                    return new Response { Status = resOptions.Status };
                                }
                                // Checks the options against the current file's export_params; a
                                // failed check ends the run through ToResponse.
                                var resCheck = await checkBeforeExportAsync(CancelSource.Token, MoveImportToViewerArgs.import_local.export_params);
                                if (!resCheck.resExt.IsOk)
                                {
                                    return ToResponse(resCheck.resExt);
                                }
                                // The multi import shows no options to go back to: Back ends it like Cancel.
                                if (resCheck.saveChanges != CheckRes.Continue)
                                {
                                    return new Response { Status = ResultStatus.Cancel };
                                }
                                CurrentState = State.Export;
                                break;
                            }
                        case State.Export:
                            {
                                // Each file gets a fresh progress. Registering its CancelRequest
                                // on the handler's token lets a cancel of the whole import reach
                                // the export that is running.
                                var progress = new ProgressAsync();
                                CancelSource.Token.Register(progress.CancelRequest);
                                var resExport = await ExportAsync(CancelSource.Token, progress);
                                if (!resExport.resExt.IsOk)
                                {
                                    return ToResponse(resExport.resExt);
                                }
                                // The scene's import record is updated only after a successful
                                // export, from the same import_local the export used.
                                CadScene.ImportLocalUpdate(MoveImportToViewerArgs.import_local);
                                CurrentState = State.PostProcess;
                                break;
                            }
                        case State.PostProcess:
                            {
                                // Moving the import into the viewer completes this file. The
                                // return to ProcessNewFile then closes its importer and takes the
                                // next file.
                                var resMove = await THIS.moveImportToViewerAsync(CancelSource.Token, Project, MoveImportToViewerArgs);
                                if (!resMove.resExt.IsOk)
                                {
                                    return ToResponse(resMove.resExt);
                                }
                                CurrentState = State.ProcessNewFile;
                                break;
                            }
                        default:
                            // Reached only by a state value with no case; End never gets here,
                            // because the loop condition exits first.
                            return new Response { Status = ResultStatus.Error, Message = $"Unknown state: {CurrentState}" };
                    }
                }

                // Ok is returned only after every mapped file has gone through PostProcess.
                return new Response { Status = ResultStatus.Ok };
            }

            /// <summary>
            /// Maps a failed ResultExt: a user cancel becomes Cancel with no message, and anything
            /// else becomes Error carrying resInfo.info, or the ResultExt's ToString when info is
            /// null.
            /// </summary>
            private static Response ToResponse(App.ResultExt resExt)
            {
                if (resExt.resInfo.IsUserCancel)
                    return new Response { Status = ResultStatus.Cancel };
                return new Response { Status = ResultStatus.Error, Message = resExt.resInfo.info ?? resExt.ToString() };
            }

            /// <summary>
            /// Has the service launch the file's importer (its registry Location) with the file, as
            /// ImportTask launches a CAD; 024 answers when the importer is ready, with its peer id.
            /// </summary>
            private Task<AppCadMirrorClient> launchImporterAsync(Windows.ImportFileMappingItem item)
            {
                // The RPC answers through a callback, so a TaskCompletionSource turns that answer
                // into the Task that ProcessNewFile awaits.
                var tcs = new TaskCompletionSource<AppCadMirrorClient>();
                string location = Utils.RegGetCadLocation(item.AppId.ToString());
                // With no registry location the task completes at once with null, and no request
                // is sent.
                if (string.IsNullOrEmpty(location))
                {
                    SLog.Write("MultiImport: location of {0} not found", item.AppId);
                    tcs.SetResult(null);
                    return tcs.Task;
                }
                // Sends the importer location and the file path wrapped in quotes, so a path with
                // spaces stays one argument, together with a true flag.
                var args = new MsgArg
                {
                    asStrings = new MsgStrings { list = new List<string> { location, "\"" + item.FilePath + "\"" } },
                    asBool = new MsgArgBool { val = true }
                };
                THIS.rpc.request(THIS.appShare, "rpcRequestLaunchCad", MsgArg.SerializeToBytes(args), (res, data) =>
                {
                    AppCadMirrorClient app = null;
                    // Only an OK result with data can yield a client. A negative peer id, or a
                    // peer that is not an AppCadMirrorClient, also gives null.
                    if (res == RPC.Result.OK && data != null)
                    {
                        int peer_id = MsgArgInt.Deserialize(data).val;
                        app = peer_id < 0 ? null : ServiceClient.Singleton.GetApp(peer_id) as AppCadMirrorClient;
                    }
                    // TrySetResult is used so that a second callback cannot throw on a task that
                    // is already completed.
                    tcs.TrySetResult(app);
                });
                return tcs.Task;
            }
        }
    }
}
