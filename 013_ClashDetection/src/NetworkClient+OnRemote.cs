/*
 * Routes camera-share state changes and server notifications for the network client. At most one
 * of three state objects is alive at a time. OnCameraShare_LocalUser_State swaps masterState,
 * slaveState and freeState. Settings and scene events, along with the public TryMasterPost* calls,
 * reach masterState only while it exists, and incoming master properties reach slaveState. Project
 * and license operations that arrive while ProjectOpener is busy are queued in buzyItems. Update
 * replays them once it is idle, for the project that was loaded when they arrived. A room-ready
 * event triggers a background project update, except the first one after opening a remote project
 * while connected.
 */
using System.Collections.Generic;
using amazon.lib;
using amazon.lib.Notifier;
using Notifier.protocol;
using UnityEngine;
using ralveto;
using ui.screens.gallery.mvc;
using Evvirel.Clashes;
using Web = amazon.lib.Web;

public partial class NetworkClient
{
    private MasterState masterState;
    private SlaveState slaveState;
    private FreeState freeState;

    /// <summary>
    /// Each handler reads masterState when it fires, so one subscription serves every master
    /// session, and the handlers do nothing while the local user is not master.
    /// </summary>
    private void cameraShareSubscribeEvents()
    {
        SettingsService.Instance.CurrentSettings.FOVChanged += (arg) =>
        {
            masterState?.OnFovChanged(arg);
        };
        SettingsService.Instance.CurrentSettings.VisibilityDistanceChanged += (arg) =>
        {
            masterState?.OnVisibilityDistanceChanged(arg);
        };
        SettingsService.Instance.CurrentSettings.CameraHeightChanged += (arg) =>
        {
            masterState?.OnCameraHeightChanged(arg);
        };
        SceneBuilder.ClippingChanging += (arg) =>
        {
            masterState?.OnClippingChanged(arg);
        };
        SceneSheet.Instance.visibleSheetChanged += (arg0, arg1, arg2) =>
        {
            masterState?.OnSheetPortChanged(arg0, arg1, arg2);
        };
        SceneSheet.Instance.positionChanged += (arg) =>
        {
            masterState?.OnSheetPortPositionChanged(arg);
        };
    }
    public void TryMasterPostHeadsLoaded()
    {
        masterState?.OnHeadsLoadedChanged();
    }
    public void TryMasterPostVisualState(SceneBuilder.ChangedVisualState changedVisualState)
    {
        masterState?.TryMasterPostVisualState(changedVisualState);
    }
    public void TryMasterPostClashes(vim.Marker marker, List<SceneBuilder.ClashSingleV50> ui_clashes, bool redIsOpaque)
    {
        masterState?.TryMasterPostClashes(marker, ui_clashes, redIsOpaque);
    }
    public void TryMasterPostClashes(List<ShareClashes.ClashV70> clashes)
    {
        masterState?.TryMasterPostClashes(clashes);
    }
    public void TryMasterPostResetClashes()
    {
        masterState?.TryMasterPostResetClashes();
    }
    public override void OnUpdateMasterProps(Dictionary<int, Obj> properties)
    {
        slaveState?.OnUpdateMasterProps(properties);
    }

    /// <summary>
    /// Closing the previous state first cancels its pending uploads, downloads and tree-model jobs
    /// before the new state starts posting or applying.
    /// </summary>
    protected override void OnCameraShare_LocalUser_State(NetworkUser.CameraShareState state)
    {
        base.OnCameraShare_LocalUser_State(state);
        switch (state)
        {
            case NetworkUser.CameraShareState.Master:
                {
                    // Becoming master discards any free-mode snapshot. Resetting
                    // cameraPostChangedTime opens a two-second camera posting window. PostAllProps
                    // then publishes the full scene state to slaves.
                    slaveState?.Close();
                    slaveState = null;
                    freeState = null;
                    cameraPostChangedTime = Time.realtimeSinceStartup;
                    masterState = new MasterState(this);
                    masterState.PostAllProps();
                    break;
                }
            case NetworkUser.CameraShareState.Slave:
                {
                    masterState?.Close();
                    masterState = null;
                    // A free-mode snapshot is taken only when entering Slave from Free, so that
                    // returning to Free restores the user's own view. Entering from Master leaves
                    // freeState null.
                    if (LocalUser.CameraShare_StatePrev == NetworkUser.CameraShareState.Free)
                    {
                        freeState = new FreeState(this);
                        freeState.Save();
                    }
                    else
                    {
                        freeState = null;
                    }

                    // Any earlier slave state is closed, so its queued work is cancelled before
                    // the new one starts.
                    slaveState?.Close();
                    slaveState = new SlaveState(this);
                    break;
                }
            case NetworkUser.CameraShareState.Free:
                {
                    masterState?.Close();
                    masterState = null;
                    slaveState?.Close();
                    slaveState = null;
                    // Restore runs only on Slave to Free. Example: Free to Slave to Free brings
                    // back the saved FOV, clipping and sheet. Master to Free keeps the current
                    // values, because freeState was nulled on becoming master.
                    if (LocalUser.CameraShare_StatePrev == NetworkUser.CameraShareState.Slave)
                    {
                        freeState?.Restore();
                    }
                    freeState = null;
                    break;
                }
        }
        // Clash display is reset on every state change, whichever branch ran.
        SceneBuilder.Instance?.TreeModel?.ResetClashes();
    }

    public override void Update()
    {
        base.Update();
        if (!ProjectOpener.Instance.Buzy && buzyItems.Count > 0)
        {
            // The list is swapped out before iterating, so handlers that queue again land in a
            // fresh list. If one item throws, the exception is logged and the rest of that batch
            // is not replayed.
            var items = buzyItems;
            buzyItems = new List<BuzyItem>();
            try
            {
                foreach (var item in items)
                {
                    // Items queued for a project that is no longer loaded are dropped.
                    if (item.prj == LoadedProject.Instance)
                    {
                        if (item.op is ProjectOperation op)
                        {
                            _OnProject_Operation(op);
                        }
                        else if (item.op is LicenseOperation licOp)
                        {
                            OnLicense_Operation(licOp);
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                amazon.lib.Log.Write(ex.ToString());
            }
        }
    }

    private void _OnProject_Operation(ProjectOperation op)
    {
        // Handles four operation codes: 1 requests a background project update, 2 rechecks
        // permissions, 3 refreshes team and permissions and the open team UI, and 4 moves the
        // loaded project to the new license id. Other codes are ignored.
        switch (op.code)
        {
            case 1:
                {
                    RevisionControl.Instance.Request_BackgroudUpdateProject();
                    break;
                }
            case 2:
                {
                    LoadedProject.CheckPermissionAsync();
                    break;
                }
            case 3:
                {
                    vim.Marker.api.TeamAndPermissionUpdate();

                    //update user ui
                    if (project.settings.ProjectTeamManager.IsActive)
                    {
                        project.settings.ProjectTeamManager.Instance.requestUpdateUsers();
                    }

                    break;
                }
            case 4:
                {
                    // Replaced only when the loaded project still belongs to the old license. The
                    // null-conditional makes this false when no project is loaded.
                    if (LoadedProject.Instance?.Params?.license_id == op.oldLicense)
                    {
                        LoadedProject.Instance.Params.license_id = op.newLicense;
                        if (project.settings.ProjectTeamManager.IsActive)
                        {
                            project.settings.ProjectTeamManager.Instance.requestUpdateUsersAndRights();
                        }
                    }
                    break;
                }
        }
    }
    /// <summary>
    /// Calls the base handler first, then either queues the operation while ProjectOpener is busy
    /// or handles it at once through _OnProject_Operation.
    /// </summary>
    protected override void OnProject_Operation(ProjectOperation op)
    {
        base.OnProject_Operation(op);
        if (ProjectOpener.Instance.Buzy)
        {
            buzyItems.Add(new NetworkClient.BuzyItem { prj = LoadedProject.Instance, op = op });
        }
        else
        {
            _OnProject_Operation(op);
        }
    }
    /// <summary>
    /// Queued like project operations while the opener is busy. Unlike OnProject_Operation, the
    /// base handler is not called here.
    /// </summary>
    protected override void OnLicense_Operation(LicenseOperation op)
    {
        if (ProjectOpener.Instance.Buzy)
        {
            buzyItems.Add(new NetworkClient.BuzyItem { prj = LoadedProject.Instance, op = op });
        }
        else
        {
            // False when no project or parameters are loaded, because the lifted comparison with
            // null yields false.
            bool isProjectFromLicense = LoadedProject.Instance?.Params?.license_id == op.license_id;
            switch (op.code)
            {
                case 1:
                    {
                        if (isProjectFromLicense)
                        {
                            if (project.settings.ProjectTeamManager.IsActive)
                            {
                                project.settings.ProjectTeamManager.Instance.requestUpdateRights();
                            }
                        }
                        break;
                    }
                case 2:
                case 3:
                    {
                        if (isProjectFromLicense)
                        {
                            if (vim.Marker.api.IsOpen())
                            {
                                vim.Marker.api.PermissionUpdate();
                            }

                            if (project.settings.ProjectTeamManager.IsActive)
                            {
                                project.settings.ProjectTeamManager.Instance.requestUpdateRights();
                            }
                        }
                        break;
                    }
                case 4:
                    {
                        var ctrl = ProjectsScreen.Instance.Controller;
                        if (ctrl.IsVisible)
                        {
                            ctrl.Rebuild();
                        }
                        break;
                    }
                case 5:
                    {
                        var ctrl = ProjectsScreen.Instance.Controller;
                        if (ctrl.IsVisible)
                        {
                            ctrl.Rebuild();
                        }

                        if (isProjectFromLicense && vim.Marker.api.IsOpen())
                        {
                            vim.Marker.api.PermissionUpdate();
                        }
                        break;
                    }
                case 8:
                    {
                        // The previous license is read before the refresh, so the clashAutomation
                        // value can be compared afterwards.
                        var prevLicense = vim.UserInfo.CurrentUser?.GetLicenseById((int)op.license_id);

                        var ctrl = ProjectsScreen.Instance.Controller;
                        if (ctrl.IsVisible)
                        {
                            ctrl.Rebuild();
                        }

                        // The current project is captured so the callback ignores results when the
                        // user has switched or closed the project during the refresh.
                        var prj = LoadedProject.Instance;
                        amazon.lib.RevisionControl.RequestUpdateUserLicenses((resInfo) =>
                        {
                            if (isProjectFromLicense && prj == LoadedProject.Instance && prj != null)
                            {
                                if (resInfo.IsOk)
                                {
                                    var license = vim.UserInfo.CurrentUser?.GetLicenseById((int)op.license_id);
                                    if (license != null)
                                    {
                                        // A frozen license closes the loaded project.
                                        if (license.Value.frozen)
                                        {
                                            LoadedProject.Instance = null;
                                        }
                                        else
                                        {
                                            if (prevLicense != null && license.Value.clashAutomation != prevLicense.Value.clashAutomation)
                                            {
                                                prj.Params.clashAutomation = license.Value.clashAutomation;
                                                prj.updateProjectClashAutomation();

                                                //UI
                                                ClashesAPI.Instance?.PostOnChangedAccessEvvirelPlus();
                                            }
                                        }
                                    }
                                }
                                // The permission check runs whether or not the license refresh
                                // succeeded, as long as the same project is still open.
                                LoadedProject.CheckPermissionAsync();
                            }
                        });

                        break;
                    }
                default:
                    {
                        break;
                    }
            }


        }
    }

    protected override void OnMail_Operation(MailOperation op)
    {
        // Mail code 1 only rebuilds the projects screen, and only if it is visible.
        switch (op.code)
        {
            case 1:
                {
                    var ctrl = ProjectsScreen.Instance.Controller;
                    if (ctrl.IsVisible)
                    {
                        ctrl.Rebuild();
                    }
                    break;
                }
        }
    }



    /// <summary>
    /// For a remote project opened while the web connection was up, the next room-ready event is
    /// skipped. Otherwise the flag is cleared so the next event triggers an update.
    /// </summary>
    public void OnLoadedProject(Project project)
    {
        if (project != null && !project.IsLocal)
        {
            if (Web.LastConnected)
            {
                ignoteFirstOnRoomReadyEstablished = true;
            }
            else
            {
                ignoteFirstOnRoomReadyEstablished = false;
            }
        }
    }

    private bool ignoteFirstOnRoomReadyEstablished = false;
    private void onRoomReadyEstablished()
    {
        // Consumes the one-time skip set by OnLoadedProject.
        if (ignoteFirstOnRoomReadyEstablished)
        {
            ignoteFirstOnRoomReadyEstablished = false;
        }
        else
        {
            vim.MainThreadActions.Add(() =>
            {
                // Busy is checked again when the queued action runs on the main thread, not when
                // the event arrives.
                if (!ProjectOpener.Instance.Buzy)
                {
                    RevisionControl.Instance.Request_BackgroudUpdateProject();
                }
            });
        }
    }
}
