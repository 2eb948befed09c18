/*
 * Runs the GUI export flows that connect a CAD model to a project. ExportMarkersOrClashes.Exec is
 * a state machine. It restores or performs login, then finds the project from the stored link or
 * asks the user to create or choose one, checks the region and the host lock, and updates the
 * project. In its Work stage it either exports clashes or launches the viewer and activates
 * markers there. ExportRegularOrNight keeps the project, CAD scene and import arguments for a
 * model export: initExportParams fills and trims the export parameters, requestExport sends them
 * as an "rpcExport" task, and ExportAsync turns that callback into a Task. Both export classes own
 * their project and lock progress and release them in freeResources.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using LitJson;
using MsgArg = DorviLin.MsgArg;
using amazon.lib;
using LocResources;
using vim;
using DorviLin;
using ralveto;
using db = ralveto.db;
using Log = amazon.lib.Log;
using ResultExt = BribeRo.App.ResultExt;
using ProjectParams = ralveto.ProjectParams;

namespace BribeRo
{
    public partial class AppShareGUIMaster : DorviLin.AppMasterClient, vim.Rpc.IDirectImportSupporter, vim.ViewerRpc.IAsyncImportSupporter
    {
        #region ExportLink

        internal partial class ExportLink : ExportBase
        {
            /// <summary>
            /// Stage names for the link workflow. They add QueryChangeProjectEmptyLink, Linked and
            /// SelectModelPositioning to the stages that ExportMarkersOrClashes uses.
            /// </summary>
            private enum State
            {
                RestoreLogin,
                Login,
                ReadProjectLink,
                QueryChangeProjectEmptyLink,
                SelectProjectNewOrExist,
                CreateProject,
                SelectProjectExist,
                CheckRegion,
                CheckLock,
                UpdateProject,
                Linked,
                SelectModelPositioning,
                End
            }
        }

        #endregion

        #region ExportMarkersOrClashes

        /// <summary>
        /// Drives the marker and clash export through ExportBase, using THIS for the shared GUI
        /// master and appCad for the mirrored CAD client. One instance keeps its project, link
        /// record and lock progress from stage to stage until freeResources releases them.
        /// </summary>
        internal class ExportMarkersOrClashes : ExportBase
        {
            /// <summary>
            /// Exec starts at RestoreLogin and moves between these stages. No branch assigns End,
            /// so every finished run leaves Exec through a return statement.
            /// </summary>
            private enum State
            {
                RestoreLogin,
                Login,
                ReadProjectLink,
                SelectProjectNewOrExist,
                CreateProject,
                SelectProjectExist,
                CheckRegion,
                CheckLock,
                UpdateProject,
                Work,
                End
            }

            /// <summary>
            /// Pairs the outcome of an export with the peer id of the viewer that handled it, so
            /// the caller can talk to that viewer afterwards.
            /// </summary>
            internal struct ResultExport
            {
                public App.ResultExt resExt;
                public int viewer_peer_id;

                public bool IsOk { get { return resExt.IsOk; } }

                /// <summary>
                /// Sets viewer_peer_id to -1 when only a result is known. The success paths in Work
                /// use object initializers instead and set the peer id explicitly.
                /// </summary>
                public ResultExport(App.ResultExt resExt) { this.resExt = resExt; viewer_peer_id = -1; }
            }

            /// <summary>
            /// The current stage of Exec, re-read at the top of every loop pass.
            /// </summary>
            private State state;
            /// <summary>
            /// Set in ReadProjectLink or SelectProjectExist, then read by CheckRegion, CheckLock
            /// and UpdateProject.
            /// </summary>
            private ProjectReference projectReference;
            private db.ProjectLink dbProjectLinkRec;
            /// <summary>
            /// The progress handle returned by tryUpdateAsync. It is kept so that freeResources, or
            /// a retry after re-authentication, can cancel the pending request.
            /// </summary>
            private ProgressAsyncInterface lockDBProgress;
            /// <summary>
            /// The project that is created or opened. This object owns it: freeResources disposes
            /// it and may delete its branch.
            /// </summary>
            private Project project;
            /// <summary>
            /// Sent to the viewer as the bool argument of rpcActivateMarkers when markers are
            /// exported.
            /// </summary>
            public bool ShowCurrentIssue;

            /// <summary>
            /// Clears the link record, disposes the project and cancels any lock request. The
            /// branch is deleted before Dispose because doDeleteBranch still receives the live
            /// project. SelectProjectNewOrExist calls this with false, so returning to project
            /// selection discards the branch of any project opened earlier in the run.
            /// </summary>
            public override void freeResources(bool keepBranch)
            {
                dbProjectLinkRec = null;
                if (project != null)
                {
                    if (!keepBranch)
                        THIS.doDeleteBranch(project);
                    project.Dispose();
                    project = null;
                }
                if (lockDBProgress != null)
                {
                    lockDBProgress.CancelRequest();
                    lockDBProgress = null;
                }
            }
            /// <summary>
            /// InitializeServiceGUI must succeed before any stage runs. After that, each loop pass
            /// runs the current stage, which either sets the next state or returns. All dialogs and
            /// RPC waits share cancelSource.Token, so one cancel ends whichever await is pending.
            /// </summary>
            internal async Task<ResultExport> Exec(ExportType exportType)
            {
                //----- check app must been initialized
                ResultExt resExt = InitializeServiceGUI(exportType);
                if (!resExt.IsOk)
                {
                    return new ResultExport(resExt);
                }

                //----- execute export
                state = State.RestoreLogin;
                while (state != State.End)
                {
                    // Each stage is logged on entry, so a log shows the path taken, including
                    // repeated stages after Back or retry.
                    SLog.Write($"Exec{exportType}.Stage: {state}");
                    switch (state)
                    {
                        case State.RestoreLogin:
                            // The wait window's cancel callback cancels cancelSource. This lets
                            // the user abort the login restore and every later awaited step.
                            App.THIS.markersWindow.show_wait(() => { cancelSource.Cancel(); }, MarkersWindow.WaitMessageId.RestoreLogin);
                            ResultRestoreLogin resRestoreLogin = await RestoreLogin(cancelSource.Token);
                            if (!resRestoreLogin.resExt.IsOk)
                            {
                                return new ResultExport(resRestoreLogin.resExt);
                            }
                            else
                            {
                                // A full login goes straight to the project link. A temporary
                                // login opens the viewer with an empty project reference and ends
                                // as UserCancel. Any other state asks for credentials.
                                if (UserInfo.IsLogin) { state = State.ReadProjectLink; }
                                else
                                {
                                    if (UserInfo.IsLoginTemporaty) 
                                    {
                                        await THIS.launchViewerAsync(cancelSource.Token, new ProjectReference(string.Empty), null);
                                        return new ResultExport(App.ResultExt.UserCancel);
                                    }
                                    state = State.Login;
                                }
                            }
                            break;

                        case State.Login:
                            // A successful login continues to the project link. A failing dialog
                            // returns its own result unless the user cancelled, in which case the
                            // viewer still opens without a project.
                            MarkersWindow.ResultShowLogin resultShowLogin = await App.THIS.markersWindow.show_loginAsync(cancelSource.Token);
                            if (resultShowLogin.resExt.IsOk) { state = State.ReadProjectLink; }
                            else
                            {
                                if (resultShowLogin.resExt.resInfo.res == Result.UserCancel)
                                {
                                    await THIS.launchViewerAsync(cancelSource.Token, new ProjectReference(string.Empty), null);
                                    return new ResultExport(App.ResultExt.UserCancel);
                                }
                                return new ResultExport(resultShowLogin.resExt);
                            }
                            break;

                        case State.ReadProjectLink:
                            // Refreshes the sign-in control first. A stored link for this CAD
                            // document then skips the selection dialogs: the reference is built
                            // from the link's bucket name and folder, and the flow goes to the
                            // region check.
                            App.THIS.markersWindow.updateSignControl();
                            db.ProjectLink dbProjectLink = getProjectLink();
                            if (dbProjectLink == null) { state = State.SelectProjectNewOrExist; }
                            else
                            {
                                projectReference = new ProjectReference(dbProjectLink.bucketName, ProjectReference.MakeFilePath(dbProjectLink.folderName), null);
                                dbProjectLinkRec = dbProjectLink;
                                state = State.CheckRegion;
                            }
                            break;

                        case State.SelectProjectNewOrExist:
                            // Every path back to project selection arrives here: Back, region
                            // renew, DRM or unauthorized renew, reauth ReNew, or missing clash
                            // rights. The project from the earlier attempt is disposed and its
                            // branch deleted before the dialog opens.
                            freeResources(false);
                            MarkersWindow.ResultNewOrExist resNew_or_exist = await App.THIS.markersWindow.show_new_or_existAsync(cancelSource.Token);
                            if (!resNew_or_exist.resExt.IsOk)
                            {
                                return new ResultExport(resNew_or_exist.resExt);
                            }
                            else
                            {
                                // New leads to creation and Exist to the project list. Any other
                                // answer ends the run as a user cancel.
                                switch (resNew_or_exist.answer)
                                {
                                    case MarkersWindow.ResultNewOrExist.Answer.New: state = State.CreateProject; break;
                                    case MarkersWindow.ResultNewOrExist.Answer.Exist: state = State.SelectProjectExist; break;
                                    default: return new ResultExport(App.ResultExt.UserCancel);
                                }
                            }
                            break;

                        case State.CreateProject:
                            // The new project is named after the CAD model file without its
                            // extension. For example, a ModelName of "C:\Models\Tower.rvt" gives
                            // "Tower". "New Project" stays only if Path throws.
                            string defaultName = "New Project";
                            try { defaultName = Path.GetFileNameWithoutExtension(appCad.ModelName); }
                            catch { }
                            ResultCreateProject resCreateProject = await THIS.CreateProjectAsync(cancelSource.Token, defaultName);
                            if (!resCreateProject.resExt.IsOk)
                            {
                                return new ResultExport(resCreateProject.resExt);
                            }
                            else
                            {
                                // Back returns to the new-or-existing choice. No project and no
                                // back counts as cancel. A new project goes straight to Work,
                                // skipping the region, lock and update stages.
                                if (resCreateProject.back) { state = State.SelectProjectNewOrExist; }
                                else if (resCreateProject.project == null)
                                {
                                    SLog.Write("CreateNewProject cancel");
                                    return new ResultExport(ResultExt.UserCancel);
                                }
                                else
                                {
                                    project = resCreateProject.project;
                                    // Stores the CAD-to-project link. When is_offline is null, no
                                    // statistic is recorded. When it is true, both the offline and
                                    // link statistics are recorded. When it is false, only the
                                    // link statistic is recorded.
                                    dbProjectLinkRec = THIS.updateCadLink(
                                        project.GetProjectReference().BucketName,
                                        project.GetProjectReference().FolderName, appCad, out var is_offline);
                                    if (is_offline.HasValue)
                                    {
                                        if (is_offline == true)
                                            amazon.lib.Statistic.Add(vim.StatActionType.setOfflineModel, 0, null);
                                        amazon.lib.Statistic.Add(vim.StatActionType.setLinkModel, 0, null);
                                    }
                                    state = State.Work;
                                }
                            }
                            break;

                        case State.SelectProjectExist:
                            ResultSelectProject resSelectProject = await THIS.SelectProjectAsync(cancelSource.Token);
                            if (!resSelectProject.resExt.IsOk)
                            {
                                return new ResultExport(resSelectProject.resExt);
                            }
                            else
                            {
                                switch (resSelectProject.answer)
                                {
                                    // Ok keeps the chosen item's reference and checks its region.
                                    // Back returns to the new-or-existing choice. Anything else
                                    // cancels.
                                    case ResultSelectProject.Answer.Ok: projectReference = resSelectProject.projectItem.Reference; state = State.CheckRegion; break;
                                    case ResultSelectProject.Answer.Back: state = State.SelectProjectNewOrExist; break;
                                    default: return new ResultExport(ResultExt.UserCancel);
                                }
                            }
                            break;

                        case State.CheckRegion:
                            // Check server and project regions
                            string region = THIS.projectRegion(projectReference);
                            // The dialog appears only when the project's region and the user's
                            // server region are both known and differ. For example, a project
                            // region "eu" and a server region "us" differ. Renew returns to
                            // selection through the inner break, which skips the CheckLock
                            // assignment.
                            if (!string.IsNullOrEmpty(region))
                            {
                                if (UserInfo.CurrentUser?.ServerRegion?.id != null && string.Compare(region, UserInfo.CurrentUser.ServerRegion.id) != 0)
                                {
                                    MarkersWindow.ResultShowRegion resShowRegion = await App.THIS.markersWindow.show_regionAsync(cancelSource.Token, region, UserInfo.CurrentUser.ServerRegion.id);
                                    if (!resShowRegion.resExt.IsOk)
                                    {
                                        return new ResultExport(resShowRegion.resExt);
                                    }
                                    else
                                    {
                                        if (resShowRegion.renew) { state = State.SelectProjectNewOrExist; break; }
                                        else { return new ResultExport(App.ResultExt.UserCancel); }
                                    }
                                }
                            }
                            state = State.CheckLock;
                            break;

                        case State.CheckLock:
                            // Checks whether the "LockHostDB" lock is held on the project folder.
                            // If it is, the user can proceed to the update anyway (next) or
                            // cancel.
                            if (THIS.appShare.IsLockHost("LockHostDB", THIS.projectFolder(projectReference)))
                            {
                                MarkersWindow.ResultShowLock resultShowLock = await App.THIS.markersWindow.show_lockAsync(cancelSource.Token, projectReference, "LockHostDB");
                                if (!resultShowLock.resExt.IsOk)
                                {
                                    return new ResultExport(resultShowLock.resExt);
                                }
                                else
                                {
                                    if (resultShowLock.next) { state = State.UpdateProject; }
                                    else { return new ResultExport(ResultExt.UserCancel); }
                                }
                            }
                            else
                            {
                                state = State.UpdateProject;
                            }
                            break;

                        case State.UpdateProject:
                            // Passed to tryUpdateAsync as true for both of the export types that
                            // Work handles.
                            bool checkRest = exportType == ExportType.Clashes || exportType == ExportType.Markers;
                            ResultTryUpdate res = await THIS.tryUpdateAsync(cancelSource.Token, projectReference, checkRest);
                            // Stored before the result is checked, so the progress is also kept,
                            // and later cancelled, when the update fails.
                            lockDBProgress = res.progress;
                            // An opened project is linked to the CAD document and goes to Work. No
                            // project with an Ok result means the user cancelled the update. No
                            // project with a failed result is classified below.
                            if (res.project != null)
                            {
                                project = res.project;
                                dbProjectLinkRec = THIS.updateCadLink(
                                    projectReference.BucketName, projectReference.FolderName, appCad, out var is_offline);
                                if (is_offline.HasValue)
                                {
                                    if (is_offline == true)
                                        amazon.lib.Statistic.Add(vim.StatActionType.setOfflineModel, 0, null);
                                    amazon.lib.Statistic.Add(vim.StatActionType.setLinkModel, 0, null);
                                }
                                state = State.Work;
                            }
                            else
                            {
                                if (res.resExt.IsOk)
                                {
                                    SLog.Write("RequestExport.Stage: updateProject cancel");
                                    return new ResultExport(ResultExt.UserCancel);
                                }
                                else
                                {
                                    string str = $"rpc: {res.resExt.rpcRes.ToString()}, result: {res.resExt.resInfo}";
                                    SLog.Write("RequestExport.tryUpdate: error: {0}", str);
                                    if (App.THIS.markersWindow != null)
                                    {
                                        // doUpdateProjectErrorRenew turns the failure into a
                                        // message and flags. The flags are checked in this order:
                                        // license, DRM, unauthorized, and otherwise a plain error
                                        // message. A false return ends the run as a user cancel
                                        // without a dialog.
                                        if (doUpdateProjectErrorRenew(projectReference, res.resExt, out var message, out var is_drm, out var is_unauthorized, out var is_license_error))
                                        {
                                            if (is_license_error)
                                            {
                                                // If a re-authentication dialog fails, the original
                                                // update error is returned, not the dialog's own
                                                // result.
                                                MarkersWindow.ResultShowReauth resReauth = await App.THIS.markersWindow.show_reauthAsync(cancelSource.Token);
                                                if (!resReauth.resExt.IsOk)
                                                {
                                                    return new ResultExport(res.resExt);
                                                }
                                                else
                                                {
                                                    switch (resReauth.next)
                                                    {
                                                        case MarkersWindow.ResultShowReauth.Code.Auth:
                                                            // After a successful sign-in, the update is retried
                                                            // with the same project reference.
                                                            MarkersWindow.ResultShowAuth resAuth = await App.THIS.markersWindow.show_authAsync(cancelSource.Token);
                                                            if (!resAuth.resExt.IsOk)
                                                            {
                                                                return new ResultExport(res.resExt);
                                                            }
                                                            else
                                                            {
                                                                if (resAuth.next)
                                                                {
                                                                    // The old lock request is cancelled before the
                                                                    // retry, because the retry's tryUpdateAsync call
                                                                    // overwrites lockDBProgress with a new handle.
                                                                    if (lockDBProgress != null)
                                                                    {
                                                                        lockDBProgress.CancelRequest();
                                                                        lockDBProgress = null;
                                                                    }
                                                                    state = State.UpdateProject;
                                                                }
                                                                else { return new ResultExport(ResultExt.UserCancel); }
                                                            }
                                                            break;

                                                        // ReNew discards the project through
                                                        // SelectProjectNewOrExist, and Cancel ends the run.
                                                        case MarkersWindow.ResultShowReauth.Code.ReNew: state = State.SelectProjectNewOrExist; break;

                                                        case MarkersWindow.ResultShowReauth.Code.Cancel: return new ResultExport(ResultExt.UserCancel);
                                                    }
                                                }
                                            }
                                            else if (is_drm)
                                            {
                                                // A DRM failure shows the message with a renew
                                                // choice. next leads to picking another project, and
                                                // anything else cancels.
                                                MarkersWindow.ResultShowRenew resRenew = await App.THIS.markersWindow.show_renewAsync(cancelSource.Token, message);
                                                if (!resRenew.resExt.IsOk)
                                                {
                                                    return new ResultExport(res.resExt);
                                                }
                                                else
                                                {
                                                    if (resRenew.next) { state = State.SelectProjectNewOrExist; }
                                                    else { return new ResultExport(ResultExt.UserCancel); }
                                                }
                                            }
                                            else if (is_unauthorized)
                                            {
                                                // An unauthorized failure uses the error-renew
                                                // dialog with the same choice as the DRM case.
                                                MarkersWindow.ResultShowErrorRenew resRenew = await App.THIS.markersWindow.show_error_renewAsync(cancelSource.Token, message);
                                                if (!resRenew.resExt.IsOk)
                                                {
                                                    return new ResultExport(res.resExt);
                                                }
                                                else
                                                {
                                                    if (resRenew.next) { state = State.SelectProjectNewOrExist; }
                                                    else { return new ResultExport(ResultExt.UserCancel); }
                                                }
                                            }
                                            else
                                            {
                                                // Any other classified error is shown to the user,
                                                // and the run reports UserCancel rather than the
                                                // error because the message has already been
                                                // displayed.
                                                App.THIS.markersWindow.show_error(message, false);
                                                return new ResultExport(ResultExt.UserCancel);
                                            }
                                        }
                                        else
                                        {
                                            return new ResultExport(App.ResultExt.UserCancel);
                                        }
                                    }
                                    else
                                    {
                                        return new ResultExport(ResultExt.UserCancel);
                                    }
                                }
                            }
                            break;

                        case State.Work:
                            switch (exportType)
                            {
                                case ExportType.Clashes:
                                    // Syncing clashes needs the Edit3d right on the project.
                                    // Without it, the user is told and may choose another project.
                                    if (!project.IsEnable(Marker.OP.Edit3d))
                                    {
                                        string msg = string.Format(Resources.Info_NotEnoughRightsSyncClashes, project.Title);
                                        MarkersWindow.ResultShowRenew resRenew = await App.THIS.markersWindow.show_renewAsync(cancelSource.Token, msg);
                                        if (!resRenew.resExt.IsOk)
                                        {
                                            return new ResultExport(resRenew.resExt);
                                        }
                                        else
                                        {
                                            // continue is needed here. A break would leave only
                                            // the inner switch and fall through to the
                                            // unsupported-type return below.
                                            if (resRenew.next) { state = State.SelectProjectNewOrExist; continue; }
                                            else { return new ResultExport(ResultExt.UserCancel); }
                                        }
                                    }
                                    else
                                    {
                                        // The clash export returns its own result and the viewer
                                        // peer id, and both are copied into the result.
                                        ResultExportClashes resExportClashes = await THIS.doExportClashesAsync(cancelSource.Token, appCad, project);
                                        SLog.Write($"Exec{exportType}.Stage: End");
                                        return new ResultExport() { resExt = resExportClashes.resExt, viewer_peer_id = resExportClashes.viewer_peerid };
                                    }

                                case ExportType.Markers:
                                    // The markers window is closed before the viewer launches for
                                    // the chosen project.
                                    App.THIS.markersWindow?.close();
                                    ResultLaunchViewer resLaunchViewer = await THIS.launchViewerAsync(cancelSource.Token, project.GetProjectReference(), null);
                                    if (!resLaunchViewer.resExt.IsOk)
                                    {
                                        return new ResultExport(resLaunchViewer.resExt);
                                    }
                                    else
                                    {
                                        if (resLaunchViewer.client != null)
                                        {
                                            // The viewer receives the CAD client's peer id as the
                                            // int argument and ShowCurrentIssue as the bool
                                            // argument.
                                            MsgArg msgArg = new MsgArg()
                                            {
                                                asInt = new MsgArgInt() { val = appCad.PeerID },
                                                asBool = new MsgArgBool() { val = ShowCurrentIssue }
                                            };
                                            // rpcActivateMarkers is sent to the launched client as
                                            // an action, and the client's peer id is returned to
                                            // the caller.
                                            resLaunchViewer.client.rpc.action("rpcActivateMarkers", MsgArg.SerializeToBytes(msgArg), resLaunchViewer.client);
                                            SLog.Write($"Exec{exportType}.Stage: End");
                                            return new ResultExport() { viewer_peer_id = resLaunchViewer.client.PeerID };
                                        }
                                        else
                                        {
                                            // A launch that succeeds but yields no client is
                                            // reported as a user cancel.
                                            return new ResultExport(ResultExt.UserCancel);
                                        }
                                    }
                            }
                            // Export types other than Clashes and Markers are logged and end as a
                            // user cancel.
                            SLog.Write($"ExportMarkersOrClashes: unsupported type: {exportType}");
                            return new ResultExport(ResultExt.UserCancel);

                        default:
                            SLog.Write($"Exec{exportType}: unsupported state: {state}");
                            break;
                    }
                }
                return new ResultExport();   // not used
            }

            /// <summary>
            /// ShowCurrentIssue defaults to true when the caller gives no value.
            /// </summary>
            internal ExportMarkersOrClashes(AppShareGUIMaster THIS, AppCadMirrorClient appCad, bool showCurrentIssue = true) : base(THIS, appCad)
            {
                ShowCurrentIssue = showCurrentIssue;
            }
        }

        #endregion

        #region ExportRegularOrNightToHTML
        internal partial class ExportRegularOrNight : ExportBase
        {
            private ProjectReference arg_projectReference;

            private State state;

            private Vector3d? farSceneOffset;

            internal ProjectReference projectReference;

            private db.ProjectLink dbProjectLinkRec;

            private ProgressAsyncInterface lockDBProgress;

            /// <summary>
            /// Disposed by freeResources. Unlike ExportMarkersOrClashes, the field is not cleared
            /// there, so later code may see a disposed project.
            /// </summary>
            internal Project project;

            /// <summary>
            /// The project's entry for this CAD model. initExportParams reads rights and stored
            /// transform data from it, and requestExport updates its path and name and sends its
            /// id.
            /// </summary>
            private Project.Cad cadScene;

            /// <summary>
            /// import_local carries the export parameters, CAD file path, model name and host app
            /// id. initExportParams fills export_params, which requestExport reads, so
            /// initExportParams must run first.
            /// </summary>
            private MoveImportToViewerArgs moveImportToViewerArgs;

            private bool export_only_selected;

            /// <summary>
            /// Together with _selectedPositioningName, this applies only when initExportParams
            /// builds fresh parameters.
            /// </summary>
            private PositioningType? _selectedPositioningType;

            private string _selectedPositioningName;

            /// <summary>
            /// Chooses DWF sheet output and the import-plugin limits in initExportParams.
            /// </summary>
            private readonly HostApp.Id _hostAppId;

            private ResultExportProcess ExportResult;

            /// <summary>
            /// Sent with each export as scene_merge_params.
            /// </summary>
            private vim.CadMergeData _cadMergeData;

            /// <summary>
            /// The IsDisposed check makes a repeated call skip branch deletion and Dispose. It also
            /// clears the import arguments and merge data, so they must be set again before another
            /// export.
            /// </summary>
            public override void freeResources(bool keepBranch)
            {
                dbProjectLinkRec = null;
                if (project?.IsDisposed == false)
                {
                    if (!keepBranch)
                        THIS.doDeleteBranch(project);
                    project.Dispose();
                }
                cadScene = null;
                if (lockDBProgress != null)
                {
                    lockDBProgress.CancelRequest();
                    lockDBProgress = null;
                }
                _cadMergeData = null;
                moveImportToViewerArgs = null;
            }

            /// <summary>
            /// Uses a culture-invariant, case-insensitive string comparison, not a numeric one. A
            /// project whose version sorts below ProjectParams.ClassVersion fails with BadArgument
            /// before anything is sent.
            /// </summary>
            private ResultInfo CheckVersion4Project()
            {
                if (String.Compare(project.Params.version, ProjectParams.ClassVersion, StringComparison.InvariantCultureIgnoreCase) >= 0)
                    return ResultInfo.Ok;
                return new ResultInfo(Result.BadArgument, "Export to Evvirel 4 project is not supported");
            }

            /// <summary>
            /// Full export defaults: 3D model with appearance, all sheets, rooms, areas, grids and
            /// levels, with views off and sheets of the same name overwritten. The rotation vector
            /// points up the Z axis.
            /// </summary>
            internal static ExportParams createDefaultParams()
            {
                return new ExportParams()
                {
                    model3d = true,
                    render_appearance = true,
                    sheets = true,
                    all_sheets = true,
                    views = false,
                    rooms = true,
                    areas = true,
                    grids = true,
                    levels = true,
                    overwrite_sheets_with_same_name = true,
                    rotationVector = new Vector3d(0, 0, 1),
                };
            }

            /// <summary>
            /// Builds export_params only when none were supplied, then always clears the parts the
            /// user has no right to write. Finally, the CAD scene's stored transform overrides
            /// positioning, origin, rotation and units, whichever way the parameters were obtained.
            /// </summary>
            private void initExportParams(out exportAccessRights access)
            {
                access = new exportAccessRights();
                
                if (moveImportToViewerArgs.import_local.export_params == null)
                {
                    AppType appType = appCad.config.type;
                    if (appType == AppType.HtmlObjExport || appType == AppType.RegularCADToSketchfab ||
                        appType == AppType.NativeCADToHTMLExport || appType == AppType.HamsterCAD_HTMLExport ||
                        appType == AppType.HtmlObjExport || appType == AppType.IfcPlanetXR ||
                        appType == AppType.PointCloudPlugin || appType == AppType.AliasPlugin || appType == AppType.MaxonPlugin)
                    {
                        // IfcPlanetXR models get Satellite positioning, and the other listed app
                        // types get IndividualModels. positioning_name is the enum's name, such as
                        // "Satellite".
                        var positioningType = appCad.config.type == AppType.IfcPlanetXR ? PositioningType.Satellite : PositioningType.IndividualModels;
                        
                        moveImportToViewerArgs.import_local.export_params = new ExportParams()
                        {
                            model3d = true,
                            render_appearance = appCad.config.type == AppType.RegularCADToSketchfab,
                            rotationVector = new Vector3d(0, 0, 1),
                            positioning_type = positioningType,
                            positioning_name = positioningType.ToString()
                        };

                    }
                    else
                    {
                        // Other app types get the full defaults. They get DWF sheets instead of
                        // the default sheet format when the host plugin supports them.
                        moveImportToViewerArgs.import_local.export_params = createDefaultParams();

                        if (vim.HostApp.IsPluginSupportSheetsDwf(_hostAppId))
                            moveImportToViewerArgs.import_local.export_params.sheet_format = ExportParams.SheetFormat.DWF;
                    }
                    // A positioning choice made by the user replaces the one just built, but only
                    // on this fresh-build path.
                    if (_selectedPositioningType.HasValue)
                    {
                        Log.Write($"Try set positioning to '{_selectedPositioningType.Value}'");
                        moveImportToViewerArgs.import_local.export_params.positioning_type = _selectedPositioningType.Value;
                        moveImportToViewerArgs.import_local.export_params.positioning_name = _selectedPositioningName;
                    }
                    
                }
                

                // Rights are evaluated against this CAD scene, not the whole project. Only view
                // editing is a project-wide right.
                access.enable3d = project.IsEnableEdit(cadScene);
                access.enable2d = project.IsEnableCreate2d(cadScene);
                access.enableView = project.IsEnable(Marker.OP.EditViewpoints);

                // Import plugins never export sheets or views, whatever the project rights.
                if (vim.HostApp.IsImportPlugin(_hostAppId))
                {
                    access.enable2d = false;
                    access.enableView = false;
                }

                // Rights can only switch parts off. A supplied parameter set that already has
                // model3d false stays false.
                if (!access.enable3d)
                    moveImportToViewerArgs.import_local.export_params.model3d = false;
                if (!access.enable2d)
                    moveImportToViewerArgs.import_local.export_params.sheets = false;
                if (!access.enableView)
                    moveImportToViewerArgs.import_local.export_params.views = false;

                // Stored transform values win because they are applied last. Each value is copied
                // only when present, so missing values keep what the parameters already hold.
                Project.Cad.TransformData positioning = default;
                if (cadScene.TryGetTransformData(out positioning))
                {
                    
                    if (positioning.PositioningType.HasValue)
                        moveImportToViewerArgs.import_local.export_params.positioning_type = positioning.PositioningType.Value;
                    if (!String.IsNullOrEmpty(positioning.PositioningName))
                        moveImportToViewerArgs.import_local.export_params.positioning_name = positioning.PositioningName;
                    if (positioning.OriginVector.HasValue)
                        moveImportToViewerArgs.import_local.export_params.origin_position = positioning.OriginVector.Value;
                    if (positioning.RotationVector.HasValue)
                        moveImportToViewerArgs.import_local.export_params.rotationVector = positioning.RotationVector.Value;
                    if (positioning.RotationAngle.HasValue)
                        moveImportToViewerArgs.import_local.export_params.origin_angle = positioning.RotationAngle.Value;
                    if (positioning.Units.HasValue)
                        moveImportToViewerArgs.import_local.export_params.units = (int)positioning.Units.Value;
                }
            }

            /// <summary>
            /// Starts the scene editor through the share host, then runs the exitCloseEditor task
            /// with the serialized export arguments. doAnswer is called for a failed launch request
            /// or a failed editor result. A successful editor exit does not call it here.
            /// </summary>
            private void doLaunchSceneProcessor(vim.ExportArgs exportArgs, RPC.ProgressAsync progress, Action<RPC.Result, ResultInfo, string> doAnswer, bool low_mem)
            {
                ExportParams exportParams = exportArgs.export_params;
                progress.set(progress.Get(), Resources.Status_SecondStage);

                // "/cad" shows the editor and "/hide" keeps it hidden. Low-memory mode replaces
                // either with "low_mem".
                string command = exportParams.show_editor ? "/cad" : "/hide";
                if (low_mem)
                {
                    command = "low_mem";
                    Log.Write("try to run editor in low memory mode");
                }

                THIS.rpc.request(THIS.appShare, "rpcRequestLaunchEditor", MsgArg.SerializeToBytes(new MsgArg() { asString = command }),
                    (RPC.Result b_res, byte[] p) => 
                    {
                        Debug.WriteLine($"doLaunchSceneProcessor.rpc.request.rr: {p}");

                        if (b_res != RPC.Result.OK)
                        {
                            // A transport failure is reported with an Ok ResultInfo and no
                            // message, so callers must check the RPC result first.
                            doAnswer(b_res, ResultInfo.Ok, null);
                        }

                        // Both tables are keyed by the share host's process id. The entry marks a
                        // synchronous, uncancelled run and stamps the start time that
                        // check_rpc_status uses to track the process.
                        process_tasks[THIS.appShare.ProcessId] = appCad;
                        process_params[THIS.appShare.ProcessId] = new ProcessParams()
                        {
                            user_cancel = false,
                            async_mode = false,
                            export_async = false,
                            import_async = false,
                            last_rpc_started = DateTime.UtcNow
                        };

                        // Records this export object on the process entry.
                        process_tasks[THIS.appShare.ProcessId].process_returned = this;
                        THIS.appShare.task(vim.ViewerRpc.Tasks.exitCloseEditor, vim.ExportArgs.SerializeToBytes(exportArgs), (RPC.Result r_res, byte[] r) =>
                        {
                            Debug.WriteLine($"doLaunchSceneProcessor.task.exitCloseEditor.rr: {r}");
                            // Only a delivered result that is not Ok reaches doAnswer. A transport
                            // error from exitCloseEditor is only logged.
                            if (r_res == RPC.Result.OK)
                            {
                                ResultInfo res = ResultInfo.Deserialize(r);
                                Log.Write("Exec{0}.Stage: exit close editor: {1}", exportParams?.exportArgsString, res);
                                if (!res.IsOk)
                                {
                                    doAnswer(r_res, res, null);
                                }
                            }
                            else
                            {
                                Log.Write("Exec{0}.Stage: exitEditor error: {1}", exportParams?.exportArgsString, r_res);
                            }
                        }, progress, (ref int wait_sec) =>
                        {
                            Debug.WriteLine("doLaunchSceneProcessor.check_rpc_status");
                            // Polled while the task waits. It checks the share host process's
                            // status and may change wait_sec through the ref argument.
                            return check_rpc_status(THIS.appShare.ProcessId, ref wait_sec);
                        });
                    });
            }

            /// <summary>
            /// The export parameters and merge data are removed temporarily so that only the
            /// remaining fields are logged as JSON, then both are put back. The args object is
            /// briefly altered, so nothing else should read it during this call.
            /// </summary>
            private void logExportArgs(ExportArgs exportArgs)
            {
                ExportParams ep = exportArgs.export_params;
                vim.CadMergeData md = exportArgs.scene_merge_params;
                exportArgs.export_params = null;
                exportArgs.scene_merge_params = null;
                SLog.Write("exportArgs : {0}", JsonMapper.ToJson(exportArgs));
                exportArgs.export_params = ep;
                exportArgs.scene_merge_params = md;
            }

            private void requestExport(RPC.ProgressAsync progress, bool only_selected, bool isSaveChanges, Action<ResultExt, vim.ExportParams> answer)
            {
                ExportParams exportParams = moveImportToViewerArgs.import_local.export_params;
                int point_cloud_type = -1;

                // Only AliasPlugin exports derive a point-cloud type from the CAD file extension.
                // Every other app type keeps -1.
                if (appCad.config.type == AppType.AliasPlugin)
                {
                    var ext = Path.GetExtension(moveImportToViewerArgs.import_local.cad_file_path);
                    if (!string.Equals(ext, "obj", StringComparison.OrdinalIgnoreCase))
                    {
                        point_cloud_type = ralveto.Utils.PointCloud.GetType(ext);
                    }
                }

                // The statistics reporter is set up with the final parameters and point-cloud
                // type.
                ExportStatisticsReporter exportStatistics = new ExportStatisticsReporter(appCad, exportParams, point_cloud_type, false);

                // A project version that is too old is answered at once with an OK transport
                // result and the failing ResultInfo, and no rpcExport is sent.
                ResultInfo resCheckVersion = CheckVersion4Project();
                if (!resCheckVersion.IsOk)
                {
                    SLog.Write("Export error: {0}", resCheckVersion);
                    answer(new ResultExt() { rpcRes = RPC.Result.OK, resInfo = resCheckVersion }, exportParams);
                    return;
                }

                // The CAD scene is updated with the current path, model name and host app before
                // its id goes into the arguments.
                cadScene.UpdateCadPath(moveImportToViewerArgs.import_local.cad_file_path);
                cadScene.UpdateModelNameAndHostAppId(moveImportToViewerArgs.import_local.model_name, moveImportToViewerArgs.import_local.cad_host_app_id);

                ExportArgs exportArgs = new ExportArgs()
                {
                    project_folder_name = project.GetProjectReference().FolderName,
                    project_revision_id = project.currentProjectRev.id,
                    document_cad_id = cadScene.id,
                    export_params = exportParams,
                    bucket_name = project.GetProjectReference().BucketName,
                    only_selected = only_selected,
                    save_changes = isSaveChanges,
                    scene_merge_params = _cadMergeData
                };
                SLog.Write("RequestExport.Stage: doExport");
                logExportArgs(exportArgs);
                // An OK transport result is parsed into a ResultExt from the reply bytes. Any
                // other result is wrapped as a transport failure. In both cases the parameters
                // used are passed to answer.
                appCad.rpc.task("rpcExport", ExportArgs.SerializeToBytes(exportArgs), (RPC.Result r_res, byte[] r_arg) =>
                {
                    Log.Write($"Exec{exportParams.exportArgsString}.rpcExport.rr: {r_arg}");
                    if (r_res == RPC.Result.OK)
                    {
                        answer(ResultExt.Create(r_arg), exportParams);
                    }
                    else
                    {
                        answer(new ResultExt(r_res), exportParams);
                    }
                }, progress);
            }


            /// <summary>
            /// Turns the callback of requestExport into a Task. Cancellation and the export answer
            /// both use TrySetResult, so whichever comes first wins and the other is ignored. A
            /// token that is already cancelled completes the task as UserCancel at once, while the
            /// export request is still sent.
            /// </summary>
            private Task<ResultExportProcess> ExportAsync(CancellationToken cancellationToken, RPC.ProgressAsync progress, bool only_selected, bool isSaveChanges)
            {
                var tcs = new TaskCompletionSource<ResultExportProcess>();
                cancellationToken.Register(() => { tcs.TrySetResult(new ResultExportProcess() { resExt = App.ResultExt.UserCancel }); });
                requestExport(progress, only_selected, isSaveChanges, (ResultExt resExt, vim.ExportParams exportParams) =>
                {
                    tcs.TrySetResult(new ResultExportProcess() { resExt = resExt, exportParams = exportParams });
                });
                return tcs.Task;
            }

        }
        #endregion
    }
}
