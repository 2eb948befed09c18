/*
 * Static holder of the open project and the state derived from it: cloud project info, the user's
 * access level, read-only and sync flags, and the events other code listens to. Assigning Instance
 * closes the old project through Close; SetLoadedProject then stores the new one and runs
 * _loadedProjectAfterSet. That method refreshes info and access, raises OnBeforeMainChangeEvent,
 * opens markers and raises OnProjectWasChanged. Queries such as AllChangeOperationsDisabled,
 * IsProjectOperationEnabled and the sync and update flags combine startup settings, login state,
 * connectivity and ClouderProjectInfo, so they reflect whatever the last refresh fetched.
 */
using System;
using UnityEngine;
using config;
using ralveto;
using ralveto.db;
using amazon.lib;
using static vim.Marker;
using vim;
using aux;
using System.Collections;
using DorviLin;
using Evvirel.Clashes;
using Web = amazon.lib.Web;

public static class LoadedProject
{
    static ralveto.Project _loadedPrject = null;

    /// <summary>
    /// One-shot switch: when true, the next Close skips the project's Prj4_GC call, and Close
    /// resets it to false.
    /// </summary>
    public static bool disableGC = false;

    public static void SetLoadedProject( ralveto.Project value )
    {
        using (ralveto.Utils.LogStopwatch.New("setLoadedProject", null, true))
        {
            var from = _loadedPrject;
            _loadedPrject = value;
            
            if (_loadedPrject != null)
            {
                // Evaluated before _loadedProjectAfterSet refreshes ClouderProjectInfo, so the
                // suspended or archived check sees whatever info is held at this moment.
                if (AllChangeOperationsDisabled())
                {
                    _loadedPrject.SetReadOnly();
                }
            }
            
            _loadedProjectAfterSet(from);
        }
    }

    public static ralveto.Project Instance
    {
        get
        { return _loadedPrject; }
        set
        {
            // Reassigning the same project, null to null included, does nothing: no close and no
            // reload.
            if (_loadedPrject == value) return;

            string fromTitle =  _loadedPrject != null ? _loadedPrject.Title : string.Empty;
            string toTitle =  value != null ? value.Title : string.Empty;
            Debug.LogWarningFormat("current project will be changed: \"{0}\" => \"{1}\"", fromTitle, toTitle);

            // The old project is closed before the new one is stored; Close returns at once when
            // none is loaded.
            Close();
            SetLoadedProject(value);
        }
    }
    
    public static bool HasScene()
    {
        return Instance != null && Instance.IsExistScene();
    }

    private static void _loadedProjectAfterSet(ralveto.Project from)
    {
        // Info is refreshed first; RefreshProjectAcess then fetches it once more and derives the
        // access level from it.
        RefreshProjectInfo(ResultInfo.Ok);
        RefreshProjectAcess();

        // OnBeforeMainChangeEvent fires before Markers2 opens the project, so cache resets such as
        // the observers' ClearCache run ahead of marker loading; OnProjectWasChanged follows with
        // the old and new projects.
        if (OnBeforeMainChangeEvent != null)
        {
            OnBeforeMainChangeEvent();
        }

        if (_loadedPrject != null)
        {
            Singleton<Markers2>.Instance.OpenProject(_loadedPrject);
        }
        
        if(OnProjectWasChanged != null)
        {
            OnProjectWasChanged(from, _loadedPrject);
        }
        
        ProjectManager.Instance.AsyncRequestToDownloadEditorSettings();

        // The cast to UnityEngine.Object makes the null test use Unity's overloaded equality,
        // which also treats a destroyed component as null.
        if ((UnityEngine.Object)Singleton<NetworkControl>.Instance != null && Singleton<NetworkControl>.Instance.Client != null)
        {
            Singleton<NetworkControl>.Instance.Client.OnLoadedProject(_loadedPrject);
        }
    }


    /// <summary>
    /// Флаг только чтение. Установка этого флага позволит не сохранять все вносимые
    /// в текущий проект изменения
    /// </summary>
    public static bool LoadedProjectIsReadOnly { get; set; }

    /// <summary>
    /// Информация о проекте, полученная по сети
    /// картинка, размер, матрица трансформ, имя и пр.
    /// </summary>
    public static amazon.lib.ClouderProjectInfo ClouderProjectInfo { get; private set; }

    /// <summary>
    /// Обработать событие закрытия проекта
    /// </summary>
    public static void Close(bool onApplicatioQuit = false)
    {
        if (Instance == null)
            return;

        using (ralveto.Utils.LogStopwatch.New("closing project", null))
        {
            try
            {
                // These steps run while the project is still Instance, because several of them and
                // the OnProjectWillUnloaded listeners read it.
                LoadedProject.Instance.Prj4_DocumentCacheBeforeCloseProject();
                ralveto.Utils.GlobalConfig.ResetLogFlags();

                ClashDetection.ClashTestsManager.Instance.ProjectClosedHandler();
                
                ClashesAPI.Instance?.CloseProject();
                
                SceneLoader.Instance.CloseLoadedScene();

                if (OnProjectWillUnloaded != null)
                {
                    OnProjectWillUnloaded(Instance, onApplicatioQuit);
                }

                if((UnityEngine.Object)Singleton<RevisionControl>.Instance != null) Singleton<RevisionControl>.Instance.Cancel_BackgroudUpdateProject();
                UserInfo.ProjectClose();
                // The project's own GC runs only when disableGC is off, changes are allowed and
                // ViewerMaster reports GC enabled.
                if(!disableGC && !AllChangeOperationsDisabled() && ViewerMaster.Instance != null && ViewerMaster.Instance.IsEnableGC()) Instance.Prj4_GC();
                disableGC = false;
                if (api.IsOpen())
                {
                    api.CloseProject();
                }

                if (!StartupSettings.IsBinaryConsolidated)
                {
                    ViewerMaster.Instance.LoadedProjectUnLock();
                }
            }
            catch (Exception ex)
            {
                // A failure in any teardown step is logged and the steps after it are skipped, but
                // the finally block still runs.
                Debug.LogException(ex);
            }
            finally
            {
                // Dispose always runs. The static reference is cleared only on application quit;
                // otherwise it stays until SetLoadedProject replaces it. Read-only is set, so
                // AllChangeOperationsDisabled returns true until something clears the flag.
                Instance.Dispose();
                if(onApplicatioQuit) _loadedPrject = null;
                ClouderProjectInfo = null;
                LoadedProjectIsReadOnly = true;
                if (OnProjectDidUnloaded != null)
                {
                    OnProjectDidUnloaded();
                }
            }
            // A full garbage collection is forced after a normal close but skipped while quitting.
            if(!onApplicatioQuit) GC.Collect();
        }
    }

    /// <summary>
    /// Lighter cleanup for a project whose scene failed to open. It leaves the stored Instance
    /// alone, raises no close events, and handles only logout of the project, the viewer lock and
    /// disposal.
    /// </summary>
    public static void CloseIfErrOpenScene(ralveto.Project project)
    {
        try
        {
            UserInfo.ProjectClose();
            
            if (!StartupSettings.IsBinaryConsolidated)
            {
                ViewerMaster.Instance.LoadedProjectUnLock();
            }
        }
        catch (Exception ex)
        {
            Debug.LogException(ex);
        }
        finally
        {
            project.Dispose();
            ClouderProjectInfo = null;
            LoadedProjectIsReadOnly = true;
        }
    }

    /// <summary>
    /// Проект приостановлен или в архиве, по уже полученной ClouderProjectInfo
    /// </summary>
    /// <returns>Suspended</returns>
    public static bool LoadedProjectIsSuspendedOrArchived()
    {
        // With no fetched info the project is treated as neither suspended nor archived.
        if (ClouderProjectInfo == null)
            return false;
        return ClouderProjectInfo.suspended || ClouderProjectInfo.archived; //suspended
    }

    /// <summary>
    /// Current loaded project user access level
    /// </summary>
    public static ProjectAccess ProjectAccess
    {
        get
        {
            return _projectAccess;
        }
        private set
        {
            // Listeners receive the old and new access only when the level actually changes.
            if (_projectAccess == value) return;
            var from = _projectAccess;
            _projectAccess = value;
            if (OnProjectAccessChanged != null)
            {
                OnProjectAccessChanged(from, _projectAccess);
            }
        }
    }

    public static event Action<ProjectAccess, ProjectAccess> OnProjectAccessChanged; /// current project user access was changed

    public static event Action<ralveto.Project> OnProjectPropertiesWereChanged;

    public static void FireOnProjectPropertiesWereChanged()
    {
        if (OnProjectPropertiesWereChanged != null)
        {
            OnProjectPropertiesWereChanged(Instance);
        }
    }
    
    /// <summary>
    /// Coroutine that delays the properties-changed event until the end of the current frame.
    /// </summary>
    public static IEnumerator OnProjectPropertiesWereChangedRequest()
    {
        yield return new WaitForEndOfFrame();
        FireOnProjectPropertiesWereChanged();
    }
    
    public static event Action<ralveto.Project, bool> OnProjectWillUnloaded; /// project will close, let's prepare.

    public static event Action OnProjectDidUnloaded; /// all close, do final house keeping 

    public static event Action OnBeforeMainChangeEvent;

    public static event Action<ralveto.Project, ralveto.Project> OnProjectWasChanged; /// project change event
    
    public static bool AllChangeOperationsDisabled()
    {
        if(ralveto.Utils.GlobalConfig.IsDoNotDisturbMode)
        {
            return true;
        }

        return allChangeOperationsDisabled();
    }

    public static bool allChangeOperationsDisabled()
    {
        // Changes are off for a consolidated binary build, a suspended or archived project, the
        // read-only flag, or a logged-out user.
        return StartupSettings.IsBinaryConsolidated || LoadedProjectIsSuspendedOrArchived() || LoadedProjectIsReadOnly
                || !UserInfo.IsLogin;
    }
    
    public static bool IsProjectOperationEnabled(OP operation)
    {
        // Only SET_ROLE escapes the change lock; any other operation needs changes enabled and
        // then passes the project's own IsEnable check. With no project loaded the answer is
        // false.
        if (IsChangeOperation(operation) && AllChangeOperationsDisabled()) return false;

        if (Instance != null)
        {
            return Instance.IsEnable(operation);
        }

        return false;
    }

    public static bool IsChangeOperation(OP operation)
    {
        if (operation == OP.SET_ROLE)
        {
            return false;
        }

        return true;
    }
    
    public static bool IsProjectSyncActive
    {
        get
        {
            // Offline always means no sync. While online, a local project counts as syncing and a
            // cloud project uses the stored flag.
            if (!Web.LastConnected) return false;
            
            if ((Instance != null) && Instance.IsLocal)
            {
                return true;
            }
            
            return _isProjectSyncActive;
        }
        set
        {
            // Listeners are called only when the stored flag actually changes.
            if (_isProjectSyncActive == value) return;
            _isProjectSyncActive = value;

            if (OnProjectSyncActiveWasChanged != null)
            {
                OnProjectSyncActiveWasChanged();
            }
        }
    }

    public static bool IsSyncProjectOnApplicationQuit
    {
        get
        {
            if (!Web.LastConnected) return false;
            
            // Unlike IsProjectSyncActive, a local project never reports true here.
            return !(Instance == null || Instance.IsLocal) && _isProjectSyncActive;
        }
    }

    public static bool IsProjectUpdateActive
    {
        get
        {
            if (!Web.LastConnected) return false;
            if (Instance == null || Instance.IsLocal) return false;
            if (StartupSettings.IsBinaryConsolidated) return false;
            if (ViewerMaster.Instance != null && ViewerMaster.Instance.IsLockHostDB) return false;

            var project = Instance;

            int branchRevision = project.ParamAsInt(ProjectParamType.ViewerBranchCurrentRevisionNum);
            int revision = project.Prj4_QueryLastRevisionNumber(ProjectBranchType.Main);
            // Takes the lower of the viewer branch revision and the main branch's last revision:
            // branch 12 and main 15 give 12, and a cloud revision of 14 then makes the getter
            // true.
            int currentRevision = branchRevision < revision ? branchRevision : revision;

            amazon.lib.ClouderProjectInfo projectInfo;
            // Project info is fetched on every read of this property.
            amazon.lib.RevisionControl.GetProjectInfo(Instance.GetProjectReference(), out projectInfo);
            if (projectInfo == null) return false;

            return currentRevision < projectInfo.revision.number;
        }
        set
        {
            // Assignment only raises OnProjectUpdateActiveWasChanged; the value is not stored, and
            // the getter always recomputes.
            if( OnProjectUpdateActiveWasChanged != null )
            {
                OnProjectUpdateActiveWasChanged();
            }
        }
    }

    public static void onViewerBranchChanged(bool changed)
    {

        // Consolidated binary builds ignore branch changes; while the host DB is locked, sync is
        // forced off whatever changed says.
        if (!StartupSettings.IsBinaryConsolidated)
        {
            if (ViewerMaster.Instance != null && ViewerMaster.Instance.IsLockHostDB)
            {
                IsProjectSyncActive = false;
                return;
            }
            IsProjectSyncActive = changed;
        }
    }

    public static void onLockHostDB(bool locked)
    {
        if (Instance != null)
        {
            // Locking switches sync off; unlocking asks the project to recompute its viewer branch
            // changes. With no project loaded, both do nothing.
            if (locked)
            {
                IsProjectSyncActive = false;
            }
            else
            {
                Instance.UpdateViewerBranchChanges();
            }
        }
    }

    public static Action OnProjectSyncActiveWasChanged = null;
    public static Action OnProjectUpdateActiveWasChanged = null;

    public static ResultInfo RefreshProjectInfo(ResultInfo defaultResult)
    {
        // Cleared first, so a null or local project, or a request that is not OK_, leaves
        // ClouderProjectInfo null. For a null or local project the default result is returned
        // without any request.
        ClouderProjectInfo = null;
            
        if (Instance == null) return defaultResult;
        
        if (Instance.IsLocal) return defaultResult;

        ClouderProjectInfo projectInfo = null;

        ResultInfo res = amazon.lib.RevisionControl.GetProjectInfo(_loadedPrject.GetProjectReference(),out projectInfo);

        if (res.res == Result.OK_)
        {
            ClouderProjectInfo = projectInfo;
        }

        return res;
    }

    public static void CheckPermission()
    {
        if ((Instance == null) || Instance.IsLocal) return;
        
        ResultInfo ri = RefreshProjectAcess();
        
        // A suspended-project result still passes. Any other error, or NONE access, unloads a
        // cloud project through the Instance setter, which runs Close and then
        // SetLoadedProject(null).
        if ((ri.res != Result.OK_ && ri.res != Result.NETWORK_ERROR_BAD_PROJECT_IS_SUSPENDED) || (ProjectAccess == amazon.lib.ProjectAccess.NONE))
        {
            if (Instance != null && !Instance.IsLocal)
            {
                Instance = null;
            }
            
            return;
        }

        // Pushes the fetched permissions for this project, then requests a team update.
        api.SetPermissions(Instance.GetProjectReference(), ClouderProjectInfo.Permisions);
        api.TeamUpdate();
    }

    public static ResultInfo RefreshProjectAcess()
    {
        var access = default(ProjectAccess);
        
        // The lambda captures the local access variable, so the value assigned on whichever path
        // returns below is what reaches ProjectAccess. A null Instance gives the default and a
        // local project gives EDIT.
        using (new ActionDisposer(() => ProjectAccess = access))
        {
            if (Instance == null) return ResultInfo.Ok;

            if (Instance.IsLocal)
            {
                access = amazon.lib.ProjectAccess.EDIT;
                return ResultInfo.Ok;
            }
        
            var result = RefreshProjectInfo(ResultInfo.Ok);
            
            if (ClouderProjectInfo != null)
            {
                access = ClouderProjectInfo.accessLevel;
            }

            return result;
        }
    }
    
    public static void CheckPermissionAsync()
    {
        if ((Instance == null) || Instance.IsLocal) return;

        // The project is captured so that a reply arriving after the project changed is ignored.
        var inst = Instance;
            
        amazon.lib.RevisionControl.RequestGetProjectInfo(inst.GetProjectReference(), true,
            (ResultInfo res, ClouderProjectInfo header) =>
            {
                // Security-policy errors also trigger the synchronous permission check, which can
                // unload the project.
                if (res.IsOk || (res.res == Result.NETWORK_ERROR_BAD_SECURITY_POLICY) || (res.res == Result.NETWORK_ERROR_BAD_SECURITY_POLICY_PPL))
                {
                    if (inst == LoadedProject.Instance)       
                    {
                        LoadedProject.CheckPermission();
                    }
                }

                // Project properties are updated only on success and only if the same project is
                // still loaded.
                if (res.IsOk && inst == Instance) // validate, if q changed
                {
                    amazon.lib.RevisionControl.TryUpdateProjectProps(inst, header); 
                }
            });
    }
    
    public static void CheckTeamAsync()
    {
        if ((Instance == null) || Instance.IsLocal) return;

        api.TeamUpdate();
    }
    
    private static amazon.lib.ProjectAccess _projectAccess;
    private static  bool         _isProjectSyncActive;
}
