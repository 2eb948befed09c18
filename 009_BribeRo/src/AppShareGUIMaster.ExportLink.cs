/*
 * Runs the link export as a state machine inside an endless loop. Each pass logs the current state
 * and runs one step, which usually awaits a dialog or a service call. The step then either sets
 * the next state or returns a ResultExport. The usual path restores the login, reads or chooses a
 * project, checks its region and host lock, opens and updates it, and ends at the link tab;
 * several dialogs can send the user back to the new-or-existing project choice. Steps share state
 * through members such as projectReference, project, Mode, positioningType, the switchback link
 * records and lockDBProgress, and every await here receives the token of cancelSource.
 */
using vim;
using amazon.lib;
using ralveto.db;
using DorviLin;
using _st = LocResources.Localize;
using ralveto;
using System.Collections.Generic;
using BribeRo.Tabs;
using BribeRo.Positioning;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using System;

namespace BribeRo
{
    public partial class AppShareGUIMaster : AppMasterClient
    {
    internal partial class ExportLink : ExportBase
    {
        /// <summary>
        /// Returns a ResultExport that holds a step's failure or a user cancel, or, once End is
        /// reached, a switchback link. When collectSwitchbackLink is true, Mode is acted on
        /// directly and the link tab is never shown.
        /// </summary>
        internal async Task<ResultExport> ExecLink(bool collectSwitchbackLink)
        {
            {
                {
                    // Setup must succeed before any state runs; its failure is returned unchanged,
                    // wrapped in a ResultExport.
                    App.ResultExt res = InitializeServiceGUI(ExportType.Link, LocResources.Resources.LinkSettings);
                    if (!res.IsOk)
                        return new ResultExport(res);

                    // Every run starts by restoring the login, whatever state was left from an
                    // earlier call.
                    state = State.RestoreLogin;
                }
                // The loop has no exit condition of its own; it ends only through a return, either
                // inside a case or from the End check after the switch.
                for (; ; )
                {
                    // Logs each state as it is entered, so the log shows the path taken through
                    // the machine.
                    SLog.Write($"ExecLink.Stage: {state}");
                {
                    switch (state)
                    {
                        case State.RestoreLogin:
                            {
                                // The wait dialog's cancel action cancels cancelSource, and that
                                // same token is passed to every later await in this method.
                                App.THIS.markersWindow.show_wait(() => 
                                {
                                    cancelSource.Cancel();
                                },
                                MarkersWindow.WaitMessageId.RestoreLogin);

                                // A full login moves on to reading the stored link. A temporary
                                // login only opens the viewer with an empty project reference and
                                // ends the export as a user cancel. No login leads to the login
                                // dialog.
                                ResultRestoreLogin resRL = await RestoreLogin(cancelSource.Token);
                                if (!resRL.resExt.IsOk)
                                    return new ResultExport(resRL.resExt);

                                if (UserInfo.IsLogin)
                                {
                                    state = State.ReadProjectLink;
                                }
                                else if (UserInfo.IsLoginTemporaty)
                                {
                                    await THIS.launchViewerAsync(cancelSource.Token, new ProjectReference(string.Empty), null);
                                    return new ResultExport(App.ResultExt.UserCancel);
                                }
                                else
                                {
                                    state = State.Login;
                                }

                            }
                            break;

                        case State.Login:
                            {
                                // A successful login continues with the stored link. An Offline
                                // result is not passed back as an error: the viewer is launched
                                // with an empty reference and the export ends as a user cancel.
                                // Any other failure is returned as it is.
                                MarkersWindow.ResultShowLogin result = await App.THIS.markersWindow.show_loginAsync(cancelSource.Token);

                                if (result.resExt.IsOk)
                                {
                                    state = State.ReadProjectLink;
                                }
                                else
                                {
                                    if (result.resExt.resInfo.res == amazon.lib.Result.Offline)
                                    {
                                        await THIS.launchViewerAsync(cancelSource.Token, new ProjectReference(string.Empty), null);
                                        return new ResultExport(App.ResultExt.UserCancel);
                                    }
                                    return new ResultExport(result.resExt);
                                }
                            }
                            break;

                        case State.ReadProjectLink:
                            {
                                App.THIS.markersWindow.updateSignControl();

                                // With no stored link record, the user is asked whether to choose
                                // a project. Otherwise the record's bucket and folder become
                                // projectReference, and the region check follows. This record
                                // lives only in this block and is not the dbProjectLinkRec
                                // assigned in UpdateProject.
                                ralveto.db.ProjectLink dbProjectLinkRec = getProjectLink();
                                if (dbProjectLinkRec == null)
                                {
                                    state = State.QueryChangeProjectEmptyLink;
                                }
                                else
                                {
                                    projectReference = new ProjectReference(dbProjectLinkRec.bucketName, ProjectReference.MakeFilePath(dbProjectLinkRec.folderName));
                                    state = State.CheckRegion;
                                }
                            }
                            break;

                        case State.QueryChangeProjectEmptyLink:
                            // Choosing to change goes to project selection; declining ends as a
                            // user cancel, so no export goes ahead without a project.
                            MarkersWindow.ResultEmptyLink resEmptyLink = await App.THIS.markersWindow.show_emptylinkAsync(cancelSource.Token);

                            if (!resEmptyLink.resExt.IsOk)
                                return new ResultExport(resEmptyLink.resExt);

                            if (resEmptyLink.change)
                                state = State.SelectProjectNewOrExist;
                            else
                                return new ResultExport(App.ResultExt.UserCancel);
                            break;

                        case State.SelectProjectNewOrExist:
                            {
                                // Every return to project selection first drops both switchback
                                // link records and frees resources, so a newly chosen project does
                                // not inherit a record from an earlier one. SelectModelPositioning
                                // rebuilds them when they are null.
                                switchbackLinkLocal = null;
                                switchbackLinkLocalRecord = null;
                                freeResources(false);

                                // New leads to project creation, Exist leads to picking a project,
                                // and any other answer ends as a user cancel.
                                MarkersWindow.ResultNewOrExist res = await App.THIS.markersWindow.show_new_or_existAsync(cancelSource.Token);
                                if (!res.resExt.IsOk)
                                    return new ResultExport(res.resExt);

                                switch (res.answer)
                                {
                                    case MarkersWindow.ResultNewOrExist.Answer.New:
                                        state = State.CreateProject;
                                        break;

                                    case MarkersWindow.ResultNewOrExist.Answer.Exist:
                                        state = State.SelectProjectExist;
                                        break;

                                    default:
                                        return new ResultExport(App.ResultExt.UserCancel);
                                }
                            }
                            break;

                        case State.CreateProject:
                            {
                                // The new project is named after the CAD model's file name without
                                // its extension; for example, a model named Tower.rvt gives Tower.
                                // If that call throws, the fixed default title stays.
                                string projectTitle = "New Project";
                                try { projectTitle = Path.GetFileNameWithoutExtension(appCad.ModelName); }
                                catch { }

                                // Back returns to the new-or-existing choice. A missing project
                                // without back means the user cancelled.
                                ResultCreateProject resCreateProject = await THIS.CreateProjectAsync(cancelSource.Token, projectTitle);
                                if (!resCreateProject.resExt.IsOk)
                                    return new ResultExport(resCreateProject.resExt);

                                if (resCreateProject.back)
                                    state = State.SelectProjectNewOrExist;

                                else if (resCreateProject.project == null)
                                {
                                    SLog.Write($"CreateNewProject cancel");
                                    return new ResultExport(App.ResultExt.UserCancel);
                                }
                                else
                                {
                                    // Only the reference is kept, and the created project is
                                    // disposed right away; UpdateProject gets a project object
                                    // from tryUpdateAsync using this reference.
                                    projectReference = resCreateProject.project.GetProjectReference();
                                    resCreateProject.project.Dispose();

                                    state = State.CheckRegion;
                                }
                            }
                            break;

                        case State.SelectProjectExist:
                            {
                                // Ok sends the picked item's reference to the region check, Back
                                // returns to the new-or-existing choice, and anything else
                                // cancels.
                                ResultSelectProject resSelectProject = await THIS.SelectProjectAsync(cancelSource.Token);
                                if (!resSelectProject.resExt.IsOk)
                                    return new ResultExport(resSelectProject.resExt);

                                switch (resSelectProject.answer)
                                {
                                    case ResultSelectProject.Answer.Ok:

                                        projectReference = resSelectProject.projectItem.Reference;

                                        state = State.CheckRegion;
                                        break;

                                    case ResultSelectProject.Answer.Back:
                                        state = State.SelectProjectNewOrExist;
                                        break;

                                    default:
                                        return new ResultExport(App.ResultExt.UserCancel);
                                }
                            }
                            break;

                        case State.CheckRegion:
                            {
                                // The check passes when the project has no region, when the
                                // current user or its server region id is missing, or when both
                                // ids compare equal. String.Compare here is case-sensitive and
                                // uses the current culture. These null checks also guard the use
                                // of ServerRegion.id in the dialog call below.
                                string projectRegion = THIS.projectRegion(projectReference);
                                if (String.IsNullOrEmpty(projectRegion) ||
                                    UserInfo.CurrentUser?.ServerRegion?.id == null ||
                                    String.Compare(projectRegion, UserInfo.CurrentUser.ServerRegion.id) == 0
                                    )
                                    state = State.CheckLock;
                                else
                                {
                                    // On a region mismatch the user can only pick another project
                                    // or cancel; this step never exports to a project in another
                                    // region.
                                    var resRegion = await App.THIS.markersWindow.show_regionAsync(cancelSource.Token, projectRegion, UserInfo.CurrentUser.ServerRegion.id);
                                    if (!resRegion.resExt.IsOk)
                                        return new ResultExport(resRegion.resExt);
                                    else if (resRegion.renew)
                                        state = State.SelectProjectNewOrExist;
                                    else
                                        return new ResultExport(App.ResultExt.UserCancel);
                                }

                            }
                            break;

                        case State.CheckLock:
                            {
                                // If the host holds the LockHostDB lock on the project's folder,
                                // the lock dialog lets the user continue anyway or cancel. An
                                // unlocked folder goes straight to the update.
                                if (THIS.appShare.IsLockHost("LockHostDB", THIS.projectFolder(projectReference)))
                                {
                                    MarkersWindow.ResultShowLock resLcok = await App.THIS.markersWindow.show_lockAsync(cancelSource.Token, projectReference, "LockHostDB");
                                    if (!resLcok.resExt.IsOk)
                                        return new ResultExport(resLcok.resExt);
                                    else if (resLcok.next)
                                        state = State.UpdateProject;
                                    else
                                        return new ResultExport(App.ResultExt.UserCancel);
                                }
                                else
                                    state = State.UpdateProject;
                            }
                            break;

                        case State.UpdateProject:
                            {
                                // The progress is kept in lockDBProgress even when no project
                                // comes back, so the reauth path can cancel its request before
                                // retrying.
                                ResultTryUpdate resCreate = await THIS.tryUpdateAsync(cancelSource.Token, projectReference, false);
                                lockDBProgress = resCreate.progress;
                                if (resCreate.project != null)
                                {
                                    project = resCreate.project;
                                    // Selects the viewer revision, then the latest Main revision.
                                    // A revision id of 0 means Main has none yet, so a Main branch
                                    // is created instead.
                                    project.Prj4_selectViewerRevision();
                                    int revisionId = project.Prj4_QueryLastRevision(ProjectBranchType.Main);
                                    if (revisionId != 0)
                                        project.Prj4_SelectRevisonById(revisionId);
                                    else
                                        project.CreateRevisionBranch(ProjectBranchType.Main);

                                    project.UserProps.Open(project, null);

                                    // Records the link between this project and the CAD model. If
                                    // addOK is null, no statistics are added; true counts an add
                                    // and an open; false counts only an open.
                                    // SelectModelPositioning reads the CAD file path from the
                                    // record returned here.
                                    dbProjectLinkRec = THIS.updateCadLink(projectReference.BucketName, projectReference.FolderName, appCad, out bool? addOK);
                                    if (addOK != null)
                                    {
                                        if (addOK == true)
                                            Statistic.Add(vim.StatActionType.switchback_link_add);
                                        Statistic.Add(vim.StatActionType.switchback_link_open);
                                    }

                                    // An opened project always goes to Linked, where Mode decides
                                    // the rest.
                                    state = State.Linked;
                                }
                                else
                                {
                                    // No project together with a successful result is read as the
                                    // user cancelling the update, not as an error.
                                    if (resCreate.resExt.IsOk)
                                    {
                                        SLog.Write($"RequestExport.Stage: updateProject cancel");
                                        return new ResultExport(App.ResultExt.UserCancel);
                                    }

                                    {
                                        // The error text combines the RPC result and the result
                                        // info, and it is used only for the log.
                                        string sError = $"rpc: {resCreate.resExt.rpcRes.ToString()}, result: {resCreate.resExt.resInfo}";

                                        SLog.Write("RequestExport.tryUpdate: error: {0}", sError);
                                        // Without the markers window no dialog can be shown, so
                                        // the error ends as a user cancel.
                                        if(App.THIS.markersWindow == null)
                                            return new ResultExport(App.ResultExt.UserCancel);
                                        // doUpdateProjectErrorRenew sorts the error into reauth,
                                        // renew or offline and supplies the text to show. The
                                        // flags are checked in that order, and a false return ends
                                        // as a user cancel.
                                        if (doUpdateProjectErrorRenew(projectReference, resCreate.resExt, out string showError, out bool offline, out bool renew, out bool reauth))
                                        {
                                            if (reauth)
                                            {
                                                MarkersWindow.ResultShowReauth res = await App.THIS.markersWindow.show_reauthAsync(cancelSource.Token);
                                                // If the reauth or auth dialog itself fails, the
                                                // update's own error is returned, not the dialog's.
                                                if (!res.resExt.IsOk)
                                                    return new ResultExport(resCreate.resExt);
                                                
                                                switch (res.next)
                                                {
                                                    case MarkersWindow.ResultShowReauth.Code.Auth:
                                                        MarkersWindow.ResultShowAuth resAuth = await App.THIS.markersWindow.show_authAsync(cancelSource.Token);
                                                        if (!resAuth.resExt.IsOk)
                                                            return new ResultExport(resCreate.resExt);
                                                        else if (!resAuth.next)
                                                            return new ResultExport(App.ResultExt.UserCancel);

                                                        // After a successful authentication, the pending
                                                        // lock progress from the failed update is cancelled
                                                        // and cleared. The update is then tried again with
                                                        // the same projectReference.
                                                        if (lockDBProgress != null)
                                                        {
                                                            lockDBProgress.CancelRequest();
                                                            lockDBProgress = null;
                                                        }
                                                        state = State.UpdateProject;
                                                        break;

                                                    case MarkersWindow.ResultShowReauth.Code.ReNew:
                                                        state = State.SelectProjectNewOrExist;
                                                        break;

                                                    case MarkersWindow.ResultShowReauth.Code.Cancel:
                                                        return new ResultExport(App.ResultExt.UserCancel);
                                                }
                                            }
                                            else if (renew)
                                            {
                                                // For renew and offline errors, the dialog offers
                                                // going back to project selection; declining ends as
                                                // a user cancel.
                                                MarkersWindow.ResultShowRenew res = await App.THIS.markersWindow.show_renewAsync(cancelSource.Token, showError);
                                                if (!res.resExt.IsOk)
                                                    return new ResultExport(resCreate.resExt);
                                                else if (!res.next)
                                                    return new ResultExport(App.ResultExt.UserCancel);

                                                state = State.SelectProjectNewOrExist;
                                            }
                                            else if (offline)
                                            {
                                                MarkersWindow.ResultShowErrorRenew res = await App.THIS.markersWindow.show_error_renewAsync(cancelSource.Token, showError);
                                                if (!res.resExt.IsOk)
                                                    return new ResultExport(resCreate.resExt);
                                                else if (!res.next)
                                                    return new ResultExport(App.ResultExt.UserCancel);

                                                state = State.SelectProjectNewOrExist;
                                            }
                                            else
                                            {
                                                // Any other sorted error is shown to the user, and
                                                // the export ends as a user cancel.
                                                App.THIS.markersWindow.show_error(showError);
                                                return new ResultExport(App.ResultExt.UserCancel);
                                            }
                                        }
                                        else
                                            return new ResultExport(App.ResultExt.UserCancel);
                                    }
                                }
                            }
                            break;

                        case State.SelectModelPositioning:
                            {
                                // Positioning choices are looked up by the host application id
                                // taken from the CAD configuration type.
                                List<PositioningComboBoxItem> positioningComboBoxItems 
                                    = await PositioningHelper.GetPositioningComboBoxItemsAsync(HostAppId(appCad.config.type), appCad);

                                // Don't show dialog if there is only one usable positioning type and user did not select it from Switchback link dialog 
                                MarkersWindow.ResultShowModelPositioning resModelPositioning;
                                if (positioningComboBoxItems.Count == 1 && (Cads == null || Cads.Count == 0)) {
                                    // The synthesized result picks UseThisModelsCoordinates with
                                    // that single type and an empty LIIL selection, as if the user
                                    // had confirmed it. With zero items, the tab is still shown.
                                    resModelPositioning = new MarkersWindow.ResultShowModelPositioning(
                                        ModelPositioningTab.Mode.UseThisModelsCoordinates,
                                        positioningComboBoxItems[0].PositioningType, new vim.SearchProto.SelectionStorageItemLIIL());
                                }
                                else {
                                    // The tab opens in the current Mode, converted to the tab's
                                    // own enum, with the current positioningType, the items and
                                    // Cads.
                                    ModelPositioningTab.ShowArgs showArgs = new ModelPositioningTab.ShowArgs(
                                        ModelPositioningTab.ConvertMode(this.Mode),
                                        positioningType, positioningComboBoxItems, Cads);

                                    resModelPositioning = await App.THIS.markersWindow.ShowModelPositioningTabAsync(cancelSource.Token, showArgs);
                                }

                                App.ResultExt resModelPositioningExt = resModelPositioning.resExt;
                                if (!resModelPositioningExt.IsOk)
                                    return new ResultExport(resModelPositioning.resExt);

                                // Missing records are created fresh here: the record with no
                                // CadGuid, and the local link with the CAD file path from the
                                // record stored in UpdateProject.
                                if (switchbackLinkLocalRecord == null)
                                    switchbackLinkLocalRecord = new SwitchbackLinkLocalRecord() { CadGuid = null };

                                if (switchbackLinkLocal == null)
                                    switchbackLinkLocal = new ralveto.db.SwitchbackLinkLocal() { CadFilePath = dbProjectLinkRec.cad_file_path };

                                // Mode None cancels. UseThisModelsCoordinates stores the chosen
                                // positioning in both positioningType and the record.
                                // AlignWithExistingModel stores the LIIL selection instead and
                                // leaves positioningType as it was.
                                switch (resModelPositioning.selectedMode)
                                {
                                    case ModelPositioningTab.Mode.None:
                                        return new ResultExport(App.ResultExt.UserCancel);

                                    case ModelPositioningTab.Mode.UseThisModelsCoordinates:
                                        positioningType = resModelPositioning.positioning;
                                        switchbackLinkLocalRecord.SetPositioning((int) resModelPositioning.positioning);
                                        break;

                                    case ModelPositioningTab.Mode.AlignWithExistingModel:
                                        switchbackLinkLocalRecord.SetLIIL(resModelPositioning.liil);
                                        break;
                                }

                                // Mode is converted back to the link tab's enum, so Linked acts on
                                // the positioning tab's answer.
                                Mode = LinkTab.ConvertMode(resModelPositioning.selectedMode);
                                Log.Write($"Converted link mode: {Mode}");

                                // The record is stored as serialized bytes in the local link and
                                // written to the project; a failed write is returned as the
                                // result.
                                switchbackLinkLocal.SwitchbackLinkLocalRecord = SwitchbackLinkLocalRecord.SerializeToBytes(switchbackLinkLocalRecord);
                                
                                ResultInfo resInfo = project.InsertOrReplaceSwitchbackLinkLocal(switchbackLinkLocal);
                                if (!resInfo.IsOk) {
                                    return new ResultExport(new App.ResultExt(resInfo));
                                }

                                // Returns to Linked, which acts on the new Mode.
                                state = State.Linked;
                            }
                            break;

                        case State.Linked:
                            {
                                // sceneFileName stays null unless getModeAndState below launches a
                                // scene project.
                                string? sceneFileName = null;
                                HostApp.Id cadHostId = HostAppId(appCad.config.type);

                                // Maps Mode to either a next state or a finished result, never
                                // both. Scene modes launch the scene project: an empty launch
                                // string means success and moves to End, and any other string
                                // becomes an ExecuteCommandError result carrying that text.
                                // ConnectedScene goes back to project selection,
                                // UseThisModelsCoordinates goes to positioning, and any other mode
                                // sets neither output.
                                void getModeAndState(out State? newstate, out ResultExport? resExp) {
                                    newstate = null; resExp = null;
                                    switch (Mode)
                                    {
                                        case LinkTab.Mode.NewScene:
                                        case LinkTab.Mode.LinkedScene:
                                            Log.Write($"Opened switchback SC.");
                                            // The switchback link passed to the scene launch is
                                            // built from the stored record and Cads.
                                            string launchResult = THIS.launchOpenSceneProject(THIS.projectFolder(projectReference), appCad.config.type, 
                                                ConvertToSwitchbackLink(switchbackLinkLocalRecord, Cads), resourcePath(),
                                                out sceneFileName);
                                            if (launchResult != String.Empty)
                                            {
                                                resExp = new ResultExport(new App.ResultExt($"{_st._1("Open in") + appCad.config.type}", 
                                                    new ResultInfo(Result.ExecuteCommandError), launchResult));
                                            }
                                            else
                                                newstate = State.End;
                                            break;

                                        case LinkTab.Mode.ConnectedScene:
                                            newstate = State.SelectProjectNewOrExist;
                                            break;

                                        case LinkTab.Mode.UseThisModelsCoordinates:
                                            newstate = State.SelectModelPositioning;
                                            break;
                                    }
                                }

                                State? linkedState = null;
                                ResultExport? linkedResult = null;
                                // Mode is acted on here only in collect mode; otherwise both
                                // outputs stay null and the flow goes on to the link tab.
                                if (collectSwitchbackLink)
                                    getModeAndState(out linkedState, out linkedResult);
                                Log.Write($"Retrieved switchback mode: {Mode}");
                                // This break leaves the switch, not the loop, so the End check
                                // below runs before the next pass.
                                if (linkedState != null) {
                                    state = linkedState.Value;
                                    break;
                                }
                                else if (linkedResult != null) {
                                    return linkedResult.Value;
                                }

                                // The preview bitmap arrives through the callback, which assigns
                                // it to bitmapImage. A failed title and preview fetch ends the
                                // export with that failure.
                                BitmapImage bitmapImage = null;
                                ResultGetProjectTitleAndPreview res = await THIS.GetProjectTitleAndPreviewAsync(cancelSource.Token, projectReference,
                                    bitmap => bitmapImage = bitmap);
                                if (!res.resExt.IsOk)
                                    return new ResultExport(res.resExt);

                                // The scene change button is shown when there are Cads, or when
                                // the host does not have exactly one plugin positioning.
                                LinkTab.ShowArgs linkTabArgs = new LinkTab.ShowArgs
                                {
                                    appCad = appCad,
                                    exportTo = res.title,
                                    mode = Mode,
                                    positioningType = positioningType,
                                    bitmapImage = bitmapImage,
                                    sceneFileName = sceneFileName,
                                    showSceneChangeButton = (Cads != null && Cads.Count != 0) || !(HostApp.PluginPositioningEnum(cadHostId).Count() == 1)
                                };
                                // In collect mode, a mode that getModeAndState did not handle ends
                                // here without showing the link tab.
                                if (collectSwitchbackLink) {
                                    state = State.End;
                                    break;
                                }

                                // changeLink goes back to project selection, changeScene depends
                                // on Mode, and anything else means the user accepted the link.
                                MarkersWindow.ResultShowLink resShowLink = await App.THIS.markersWindow.show_linkAsync(cancelSource.Token, linkTabArgs);
                                if (!resShowLink.resExt.IsOk)
                                    return new ResultExport(resShowLink.resExt);
                                else if (resShowLink.changeLink)
                                {
                                    state = State.SelectProjectNewOrExist;
                                }
                                else if (resShowLink.changeScene)
                                {
                                    switch (Mode)
                                    {
                                        case LinkTab.Mode.LinkedScene:
                                            state = State.SelectProjectNewOrExist;
                                            break;

                                        case LinkTab.Mode.UseThisModelsCoordinates:
                                        case LinkTab.Mode.AlignWithExistingModel:
                                            // For positioning modes, the index chosen in the tab
                                            // selects an entry from the host's plugin
                                            // positionings, and the positioning tab is shown
                                            // again.
                                            positioningType = HostApp.PluginPositioningEnum(
                                                HostAppId(appCad.config.type)).ElementAt(resShowLink.selectedPositioningTypeIndex);
                                            state = State.SelectModelPositioning;
                                            break;

                                        // Any other mode asking for a scene change ends as a user
                                        // cancel.
                                        default:
                                            return new ResultExport(App.ResultExt.UserCancel);
                                    }
                                }
                                else
                                {
                                    // The record is rewritten only when the positioning chosen in
                                    // the link tab differs from the stored one. The tab lists the
                                    // plugin's positionings, then the CAD's custom ones.
                                    var pluginPositionings = HostApp.PluginPositioningEnum(cadHostId);
                                    // For example, with three plugin positionings, index 1 gives
                                    // the second of them and index 3 gives PositioningType.Custom.
                                    int selectedPositioning = (int) (resShowLink.selectedPositioningTypeIndex < pluginPositionings.Count()
                                        ? pluginPositionings.ElementAt(resShowLink.selectedPositioningTypeIndex) : PositioningType.Custom);
                                    // Only UseThisModelsCoordinates with an existing record is
                                    // updated here, and the re-serialized record is written back
                                    // to the project.
                                    if (Mode == LinkTab.Mode.UseThisModelsCoordinates
                                        && switchbackLinkLocalRecord != null
                                        && switchbackLinkLocalRecord.Positioning != selectedPositioning)
                                    {
                                        Log.Write($"Update positioning in SwitchbackLink: {switchbackLinkLocalRecord.Positioning} -> {selectedPositioning}");
                                        switchbackLinkLocalRecord.SetPositioning(selectedPositioning);

                                        switchbackLinkLocal.SwitchbackLinkLocalRecord = SwitchbackLinkLocalRecord.SerializeToBytes(switchbackLinkLocalRecord);
                                        project.InsertOrReplaceSwitchbackLinkLocal(switchbackLinkLocal);
                                    }

                                    // The CAD link is recorded again on accept, with the same
                                    // statistics rule as in UpdateProject.
                                    THIS.updateCadLink(projectReference.BucketName, projectReference.FolderName, appCad, out bool? addOK);
                                    if (addOK != null)
                                    {
                                        if (addOK == true)
                                            Statistic.Add(vim.StatActionType.switchback_link_add);

                                        Statistic.Add(vim.StatActionType.switchback_link_open);
                                    }

                                    SLog.Write("Check opened viewer");
                                    // Looks for a viewer already open on this project.
                                    // OpenedViewerPeerId holds its peer id, or -1 when none is
                                    // found.
                                    var viewerPeer = await THIS.requestFindViewerAsync(projectReference);
                                    SLog.Write($"Viewer found = {viewerPeer != null}");
                                    OpenedViewerPeerId = viewerPeer != null ? viewerPeer.peer_id : -1;
                                    state = State.End;
                                    // End is logged here because the loop returns before it
                                    // reaches its next log line.
                                    SLog.Write($"ExecLink.Stage: {state}");
                                }
                            }
                            break;

                        default:
                            {
                                // An unknown state is only logged and left unchanged.
                                SLog.Write($"ExecLink: unsupported state: {state}");
                            }
                            break;
                    }
                }
                    // Every pass ends with this check, so any case that sets End returns on the
                    // same pass.
                    if (state == State.End)
                    {
                        // In collect mode the result carries the switchback link built from the
                        // record and Cads. Otherwise it carries a null link, and the cast selects
                        // the SwitchbackLink constructor of ResultExport.
                        return collectSwitchbackLink ? new ResultExport(ConvertToSwitchbackLink(switchbackLinkLocalRecord, Cads)) : new ResultExport((SwitchbackLink)null);
                    }

                }
            }
        }
        }
    }
}
