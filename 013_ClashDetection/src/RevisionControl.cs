/*
 * A Unity component that fronts the amazon.lib revision-control library. It holds the session
 * ticket and server region, runs login and logout as async processes, and starts project sync,
 * download, conversion and export requests. Most request methods create a fresh ProgressAsync,
 * store it in progressAsync and capture it as myProgress. Their completion callbacks publish
 * Result and Done only while progressAsync still refers to that same object, so a newer request or
 * BreakSynchronization leaves older ones unpublished. A separate background-update path, guarded
 * by lock(this) and volatile fields, moves the loaded project to its head scene.
 */
using amazon.lib;
using aux;
using messagesqueue;
using DorviLin;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using ralveto;
using vim;

/// <summary>
/// Implements IDisposable so Dispose can cancel the current synchronization and reset progress.
/// Other code reaches the component through the static Instance accessor.
/// </summary>
public sealed class RevisionControl : MonoBehaviour, IDisposable
{
    /// <summary>
    /// Server region of the session. It is written only by ReadTicket and RestoreTicket.
    /// </summary>
    public ServerNode Region
    {
        get { return this._region; }
        private set { if (this._region != value) this._region = value; }
    }
    private ServerNode _region;

    /// <summary>
    /// Guards result so that reads and writes from request callbacks and from the main thread do
    /// not interleave.
    /// </summary>
    readonly private object resultLocker = new object();
    /// <summary>
    /// Starts as OK, so before any request NeedAuthorization depends only on the ticket.
    /// </summary>
    private ResultInfo result = new ResultInfo(amazon.lib.Result.OK);
    public ResultInfo Result
    {
        get { lock (this.resultLocker) return this.result; }
        private set
        {
            lock (this.resultLocker) this.result = value;
            //in some fequent case request to server returns not authrozied or denied access user loggout on server side and must receive full logout action on client side too.
            UnityEngine.Debug.Log(nameof(RevisionControl) + " operation result: " + value);
            // The ticket clear is posted through UnityDispatcher.BeginInvoke rather than run
            // inline. This way Ticket and its change events are touched from the dispatcher's
            // context instead of from whichever callback assigned Result.
            UnityDispatcher.BeginInvoke(() => 
            { 
                if (value.res == amazon.lib.Result.ACCESS_NOT_AUTH || value.res == amazon.lib.Result.ACCESS_DENIES)
                {
                    Ticket = null;
                }
            });
        }
    }

    /// <summary>
    /// The session keeps two ticket slots, one permanent and one temporary, and each has its own
    /// change event.
    /// </summary>
    private ITicket _ticket;
    public event Action<ITicket> TicketChanged;
    private ITicket _temporaryTicket;
    public event Action<ITicket> TemporaryTicketChanged;

	/// <summary>
	/// The getter prefers the permanent ticket and falls back to the temporary one. The setter
	/// routes a value into exactly one slot and clears the other. For example, assigning a
	/// temporary ticket T while _ticket holds P clears _ticket and fires TicketChanged(null), then
	/// stores T and fires TemporaryTicketChanged(T). Assigning null clears both slots, firing each
	/// event only for a slot that was non-null.
	/// </summary>
	public ITicket Ticket
    {
        get { return _ticket ?? _temporaryTicket; }
        private set
        {
            void setTicket(ITicket t)
            {
                // The event fires only when the stored reference actually changes, so assigning
                // the same ticket again raises nothing.
                var changed = _ticket != t;
                _ticket = t;
                if (changed)
                    TicketChanged?.Invoke(_ticket);
            }

            void setTemporaryTicket(ITicket t)
            {
                var changed = _temporaryTicket != t;
                _temporaryTicket = t;
                if (changed)
                    TemporaryTicketChanged?.Invoke(_temporaryTicket);
            }

            var uploadTicket = value != null && !value.Temporary ? value : null;
            var currentTicket = value != null && value.Temporary ? value : null;

            setTicket(uploadTicket);
            setTemporaryTicket(currentTicket);
        }
    }

    public bool ReadTicket() => ReadTicket(null);

    public bool ReadTicket(ResultInfo? info)   =>  ReadTicket(info, null);

    /// <summary>
    /// Copies an optional result into Result, updates the region, then reloads the ticket from
    /// UserInfo.CurrentTicket. LoginAsync uses this as its completion step.
    /// </summary>
    public bool ReadTicket (ResultInfo? info, ServerNode region)
    {
        if (info != null)
            Result = (ResultInfo)info;
        // An explicit region wins over the current user's ServerRegion. When both are absent,
        // Region keeps its previous value.
        if (region != null || UserInfo.CurrentUser != null)
            Region = region ?? UserInfo.CurrentUser.ServerRegion;

        Ticket = UserInfo.CurrentTicket;

        // Returns true when either slot holds a ticket, because the getter falls back to the
        // temporary one.
        return Ticket != null;
    }

	/// <summary>
	/// Region is stored before the ticket is created, so it stays set even if creation fails. The
	/// library result goes out through resInfo and is not copied into Result.
	/// </summary>
	public bool RestoreTicket (string value, string email, ServerNode region, out ResultInfo resInfo)
	{
        this.Region = region;
		Ticket = amazon.lib.RevisionControl.CreateTicket(value, false, email, region, out resInfo, true);
        return Ticket != null;
    }

    /// <summary>
    /// Returns true when there is no ticket, when only a temporary ticket is held, or when the last
    /// result was an access failure. For example, a permanent ticket combined with a Result of
    /// ACCESS_DENIES still returns true.
    /// </summary>
    public bool NeedAuthorization
        => (Ticket?.Temporary ?? true) || (Result.res == amazon.lib.Result.ACCESS_NOT_AUTH || Result.res == amazon.lib.Result.ACCESS_DENIES);

	/// <summary>
	/// Pushes the build revision number and hash, plus the download message text and timeout, into
	/// static library settings before any request runs.
	/// </summary>
	void Awake ()
	{
		UnityEngine.Debug.Log("Initialize revision control...");

		amazon.lib.RevisionControl.BuildNumber = RevisionHolder.revisionN;
		amazon.lib.RevisionControl.BuildHash = RevisionHolder.revisionHash;

        amazon.lib.Procore.TaskDownloadFilesMAO.GettingInfoMsg = UserText.GettingFileInfoMsg;
        amazon.lib.Procore.TaskDownloadFilesMAO.TimeoutForMessage = 15000;
    }

    /// <summary>
    /// Adapts the callback-based 2FA login to IAsyncProcess. Activate does nothing; the request
    /// starts in Run, and progress jumps from 0 to 1 when the callback arrives.
    /// </summary>
    private sealed class LoginProcess : async.IAsyncProcess
    {
        #region async.IAsyncProcess Members

        public void Activate() { }
        public bool IsCompleted { get; private set; }
        public float Progress { get; private set; }
        public string Operation { get; private set; }
        public string Details { get; private set; }
        public ResultInfo Result { get; private set; }
        public object ResultObject { get; private set; }

        #endregion

        #region IDisposable Members

        public void Dispose() { }

        #endregion

        public LoginProcess(Action<ResultInfo, ServerNode> finalizer)
        {
            IsCompleted = false;
            Progress = 0.0f;
            Result = ResultInfo.Ok;
            Details = string.Empty;
            this.finalizer = finalizer;
        }

        /// <summary>
        /// Stored as a private event so the null-conditional invoke tolerates a null finalizer
        /// passed to the constructor.
        /// </summary>
        event Action<ResultInfo, ServerNode> finalizer;

        public async.IAsyncProcess Run(string login, string password, ServerNode region, bool rememberMe)
        {
            try
            {
                // Null credentials become empty strings so that ToCharArray below does not throw.
                if (login == null) login = "";
                if (password == null) password = "";
                IsCompleted = false;
                Progress = 0.0f;

                // Completion callback. It packs the reported method and key into ResultObject as a
                // KeyValuePair keyed by method. It hands the finalizer the node given by the
                // callback, not the region passed to Run.
                System.Action<ServerNode, string, string, ResultInfo> callback = (node, key, method, info) =>
                {
                    IsCompleted = true;
                    Result = info;
                    Progress = 1.0f;

                    ResultObject = new KeyValuePair<string, string>(method, key);
                    finalizer?.Invoke(Result, node);
                };
                amazon.lib.RevisionControl.RequestLogin2fa(login, password.ToCharArray(), region, rememberMe, callback);
            }
            catch (Exception exc)
            {
                Debug.LogException(exc);
                IsCompleted = true;
                Result = new ResultInfo(amazon.lib.Result.ERROR, ex: exc);
            }

            // Returns at once. Completion is observed through IsCompleted and the finalizer.
            return this;
        }
    }

    /// <summary>
    /// Always asks to be remembered. On completion, ReadTicket stores the result and node and
    /// reloads the ticket.
    /// </summary>
    public async.IAsyncProcess LoginAsync(string login, string password, ServerNode region)
    {
        return new LoginProcess((info, node) =>
        {
            ReadTicket(info, node);
        }).Run(login, password, region, true);
    }

    /// <summary>
    /// Unlike LoginProcess, its Activate calls Run.
    /// </summary>
    private sealed class LogoutProcess : async.IAsyncProcess
    {
        #region async.IAsyncProcess Members

        public void Activate() { Run(); }
        public bool IsCompleted { get; private set; }
        public float Progress { get; private set; }
        public string Operation { get; private set; }
        public string Details { get; private set; }
        public ResultInfo Result { get; private set; }
        public object ResultObject { get { return null; } }

        #endregion

        #region IDisposable Members

        public void Dispose() { }

        #endregion

        public LogoutProcess()
        {
            IsCompleted = false;
            Progress = 0.0f;
            Result = ResultInfo.Ok;
            Details = string.Empty;
        }

        public async.IAsyncProcess Run( )
        {
            try
            {
                // The ticket is cleared whether or not the server logout succeeded, so the client
                // always drops its local session once the callback arrives.
                System.Action<ResultInfo> callback = (result) =>
                {
                    if (!result.IsOk)
                    {
                        Trace.Error(string.Format(UserText.logoutError, result.info));
                        UnityEngine.Debug.LogErrorFormat("Can't logout!\n{0}",result);
                    }
                    else
                        UnityEngine.Debug.Log("Logout successful!");

                    IsCompleted = true;
                    Result = result;
                    // Goes through the singleton because the nested class holds no reference to
                    // the outer instance.
                    RevisionControl.Instance.Ticket = null;
                };
                // The uploader stop is requested with an empty completion and is not waited for
                // before the logout request is sent.
                if(DorviLin.ViewerMaster.Instance != null)
                DorviLin.ViewerMaster.Instance.RequestUploaderStop(false, () => { });
                
                amazon.lib.RevisionControl.RequestLogout( callback);
            }
            catch (Exception exc)
            {
                Result = new ResultInfo(amazon.lib.Result.ERROR, ex: exc);
                Debug.LogException(exc);
            }

            return this;
        }
    }

    private async.IAsyncProcess LogoutAsync()
    {
        LogoutProcess newLogoutProgress = new LogoutProcess();
        return newLogoutProgress.Run();
    }

    /// <summary>
    /// Hands the logout to TrySaveProjectChanges as a continuation, so the logout starts only if
    /// that method invokes doLogout.
    /// </summary>
    public void LogoutWithSyncQuestion( )
    {
        System.Action doLogout = () => { LogoutAsync(); };

        ProjectOpener.Instance.TrySaveProjectChanges(doLogout);
    }

    /// <summary>
    /// Set to true by request completions. Nothing in the request methods resets it to false; only
    /// Dispose and outside callers using the public setter do.
    /// </summary>
    public bool Done { get; set; }

    public bool ProjectUpdated { get; set; }

    public float Progress { get; set; }

    public string ProgressMsg { get; set; }

    public Project Project { get; set; }

    public ProjectReference ProjectReference { get; set; }
	/// <summary>
	/// Identity token of the current request. Callbacks compare their captured myProgress against
	/// it to decide whether they may still publish results.
	/// </summary>
	ProgressAsync progressAsync = null;

	public ProgressAsync ProgressAsyncImpl
    {
        get { return this.progressAsync; }
    }

    /// <summary>
    /// Drops the current token and sends a cancel request if the task has not ended. Either way,
    /// the pending callback no longer matches progressAsync and does not publish.
    /// </summary>
    public void BreakSynchronization()
    {
        if (this.progressAsync != null)
        {
            if (this.progressAsync.TaskEnded)
                this.progressAsync = null;
            else
            {
                progressAsync.CancelRequest();
                this.progressAsync = null;
            }
        }
    }


	/// <summary>
	/// Builds the path by combining the platform cache path with projectId plus ".vimproj"; for
	/// example, projectId "abc" gives Path.Combine(cache, "abc.vimproj"). Returns an empty string
	/// when the platform has no cache path.
	/// </summary>
	public static string ProjectCachePath(string projectId, int revision)
	{
		if (!string.IsNullOrEmpty(Singleton<Platform>.Instance.CachePath))
			return Path.Combine(Singleton<Platform>.Instance.CachePath, projectId  + ".vimproj");
		else
			return String.Empty;
	}

	#region IDisposable Members

    public void Dispose()
    {
        BreakSynchronization();		
        Done = false;
        Progress = 0.0f;
    }


	/// <summary>
	/// Caches are deleted only after an OK unsubscribe. The finally block publishes the result even
	/// after an exception, and in that case it is still ERROR. Returns true only for OK.
	/// </summary>
	public bool UnsubscribeProject(ProjectReference projectRef)
	{ 
		Result result = amazon.lib.Result.ERROR; 
		try
		{ 
			result = amazon.lib.RevisionControl.UnsubscribeProject(projectRef.BucketName);
			if (result == amazon.lib.Result.OK)
				amazon.lib.RevisionControl.DeleteCaches(projectRef);
		}
		catch (Exception exc) { DebugConsole.LogError("Exception: {0}", exc); }
		finally { Result = new ResultInfo(result, null); }
		if (Result.res != amazon.lib.Result.OK)
            Trace.Error(UserText.Error + ' ' + NetworkHelper.ToMessage(Result.res, Result.info));
		else
			DebugConsole.Log("Unsubscribe {0} successful", projectRef.BucketName);
		return Result.res == amazon.lib.Result.OK;
	}

	public bool RightChangesCheckResult { get; private set; }


    /// <summary>
    /// Returns null for a missing or disposed project, otherwise this. It does not create a
    /// progressAsync token, so its callback always publishes and BreakSynchronization cannot
    /// suppress it.
    /// </summary>
    public IDisposable RightChangesCheck(Project project)
    {
		if (project == null || project.IsDisposed)
			return null;
		Progress = 0.0f;
		
		amazon.lib.RevisionControl.Request_RightChangesCheck(project, (res, resChanges) => 
		{
			Result = res;
            RightChangesCheckResult = resChanges;
            Progress = 1.0f;
            Done = true;
        });
        return this;
    }

    /// <summary>
    /// Follows the same rules as RightChangesCheck: null for a missing or disposed project, and no
    /// progressAsync token.
    /// </summary>
    public IDisposable RightChangesRollback(Project project)
    {
		if (project == null || project.IsDisposed)
			return null;
		Progress = 0.0f;

        System.Action<ResultInfo> callback = (result) =>
        {
            Result = result;
            Progress = 1.0f;
            Done = true;
        };

        amazon.lib.RevisionControl.Request_RightChangesRollback(project, callback);

        return this;
    }

    #endregion

    /// <summary>
    /// Snapshot of the revision the sync starts from, taken before the sync moves
    /// currentProjectRev.
    /// </summary>
    private struct SyncV4args
    {
        public int from_revision;
        public string exclude;
        public bool remoteSync;
    }

    /// <summary>
    /// Returns null when _reference is null. It works on a copy of the reference so that filling
    /// FilePath does not change the caller's object.
    /// </summary>
    public RevisionControl SyncV4(Project project, ProjectReference _reference, int revision, bool checkPermissions = true)
    {
        if (_reference == null)
            return null;

        ProjectReference reference = new ProjectReference(_reference);
        if (string.IsNullOrEmpty(reference.FilePath))
            reference.FilePath = ProjectCachePath(reference.BucketName, -1);

        Progress = 0.0f;
        progressAsync = new ProgressAsync((ProgressAsyncInterface progress) => { Progress = progress.Get(); });
        ProgressAsync myProgress = progressAsync;

        // With no project, from_revision stays 0, which skips the incremental cache and
        // permissions step later. For example, a project at revision 7 with uuid U gives
        // from_revision 8 and exclude U. After a sync to revision 10,
        // DocumentsCacheApplyChangesAfterUpdate(8, U) runs because 10 >= 8. If the project is
        // still at 7, only permissions are set.
        SyncV4args syncV4args = new SyncV4args { from_revision = 0, exclude = "" };
        if (project != null)
        {
            syncV4args.from_revision = project.currentProjectRev.number + 1;
            syncV4args.exclude = project.currentProjectRev.uuid;
        }
        syncV4args.remoteSync = true;

        DorviLin.ViewerMaster.Instance.RequestSync(project, reference, revision, (Project resProject, ResultInfo resultInfo, bool updated) =>
        {
            // This request was superseded. The produced project is disposed unless it is the
            // loaded one, nothing is published, and only this token is marked ended.
            if (myProgress != progressAsync)
            {
                if (resProject != null && resProject != LoadedProject.Instance)
                    resProject.Dispose();
                myProgress.TaskEnded = true;
                return;
            }
            // On cancel, any outcome becomes CANCEL and a newly produced project is discarded. The
            // currently loaded project is never disposed here.
            if (myProgress.isCancelRequest())
            {
                resultInfo = new ResultInfo(amazon.lib.Result.CANCEL);
                if (resProject != null && resProject != LoadedProject.Instance)
                {
                    resProject.Dispose();
                    resProject = null;
                }
            }
            Result = resultInfo;
            ProjectUpdated = updated;
            myProgress.TaskEnded = true;

            // Project-dependent work runs on the main thread. Done is set only at the end of this
            // action, so a poller sees Done after Project has been assigned.
            vim.MainThreadActions.Add(() =>
            {
                Project = resProject;
                if (Project != null)
                {
                    if (Project.CurrentProjectRevIsStable())
                    {
                        Project.UpdateViewerRevizionBranch(false);
                        Project.Prj4_selectViewerRevisionReNew();
                        Project.GetRevisionParamsLocal(null);
                        // Applies cache changes and permissions only for an incremental sync from
                        // an existing project.
                        if (syncV4args.from_revision > 0)
                        {
                            if (Project.currentProjectRev.number >= syncV4args.from_revision)
                                Project.DocumentsCacheApplyChangesAfterUpdate(syncV4args.from_revision, syncV4args.exclude);
                            vim.Marker.api.SetPermissions(Project.GetProjectReference(), Project.Params.Permissions, false);
                        }
                        if (LoadedProject.Instance != null)
                            StartCoroutine(LoadedProject.OnProjectPropertiesWereChangedRequest());
                    }
                    else
                    {
                        amazon.lib.Log.Write("Viewer branch unstable !!! Force close current project.");
                        Project = null;
                        LoadedProject.Instance = null;
                    }
                }
                Done = true;
            });
        }, myProgress, false, checkPermissions);
        return this;
    }


	public event Action OnProjectBackgroundUpdateStarted;        	

	/// <summary>
	/// These fields are non-null while a background update is in flight.
	/// Cancel_BackgroudUpdateProject sets backgroudUpdateProject to null to tell the pending
	/// callbacks to stop.
	/// </summary>
	volatile ProgressAsync backgroudUpdateProjectProgress = null;
	volatile Project backgroudUpdateProject = null;
	// True while the follow-up action of a background update waits in the main-thread queue.
	volatile bool backgroudUpdateProjectQueued = false;

    /// <summary>
    /// Runs in stages. Guards come first, then either a manual-update message or a library
    /// background update, then a main-thread follow-up that loads the head scene while document
    /// actions sleep.
    /// </summary>
    public void Request_BackgroudUpdateProject()
	{
		Project project = LoadedProject.Instance;
		if (project == null)
			return;

		if(LoadedProject.AllChangeOperationsDisabled())
			return;

        // For iOS local-storage projects it only clears the info cache and flags an update as
        // active. No request is made.
        if ((Application.platform == RuntimePlatform.IPhonePlayer) && project.GetProjectReference().IsLocalStorage)
        {
            amazon.lib.RevisionControl.ClearProjectInfoCache();
            LoadedProject.IsProjectUpdateActive = true;

            return;
        }

        bool autoUpdate = SettingsService.Instance != null && SettingsService.Instance.CurrentSettings.IsAutoUpdateEnabled.Value;
        // On the link-selection screen automatic updating is forced off, which routes the call to
        // the manual path below.
        if (Singleton<application.logic.FeaturesController>.Instance.CurrentState == application.logic.ScreensEnum.SELECT_LINKS_BEFORE_LOAD_3D)
        {
            autoUpdate = false;
        }
        // Manual path: it queues a SyncMessage whose command runs ProjectHelper.SyncLoadedProject,
        // instead of updating in the background.
        if (SettingsService.Instance == null || !autoUpdate)
        {
            amazon.lib.RevisionControl.ClearProjectInfoCache();
            LoadedProject.IsProjectUpdateActive = true;
            
            var syncMsg = new SyncMessage();
            syncMsg.OnSyncCommand += new Action(ProjectHelper.SyncLoadedProject);
            LSingleton<MessagesQueue>.Instance.AddSyncMessage(syncMsg);
            return;
        }

        // Skipped while progressAsync is non-null. Within this class it becomes null only through
        // BreakSynchronization.
        if (progressAsync != null)
			return;

		lock (this)
		{
			if (backgroudUpdateProjectProgress != null || backgroudUpdateProject != null)
				return;
		}
		backgroudUpdateProjectProgress = new ProgressAsync((ProgressAsyncInterface p) => { });
		backgroudUpdateProject = project;
		amazon.lib.Log.Write("BackgroungUpdateProject start");
		amazon.lib.RevisionControl.Request_BackgroungUpdateProject(project, (res)=>
		{
			amazon.lib.Log.Write(string.Format("Request_BackgroungUpdateProject result: {0}", res));
			// A null backgroudUpdateProject here means Cancel ran, so the progress is cleared and
			// the update stops. Otherwise Queued is set before the lock is released, so Cancel
			// stops waiting for a follow-up that clears the fields itself.
			lock (this)
			{
				if (backgroudUpdateProject == null)
				{
					backgroudUpdateProjectProgress = null;
					amazon.lib.Log.Write("BackgroungUpdateProject canceled");
					return;
				}
				backgroudUpdateProjectQueued = true;
			}
			vim.MainThreadActions.Add(()=>
			{
				backgroudUpdateProjectQueued = false;
				// The head-scene step needs all of these: the same project is still targeted, the
				// update succeeded, a ProjectOpener exists, and the project is still the loaded
				// one.
				if (backgroudUpdateProject == project)
				if (res.IsOk && Singleton<ProjectOpener>.Instance != null)
				if (LoadedProject.Instance == project)
				{
                    if (LoadedProject.Instance != null)
                        LoadedProject.Instance.DocumentActionsSleep();
					project.UpdateViewerRevizionBranch(true);
					OnProjectBackgroundUpdateStarted?.Invoke();
					amazon.lib.RevisionControl.RequestHeadScene(project, (res2) =>
					{
						// A null backgroudUpdateProject means Cancel already woke the document
						// actions, so only the fields are cleared.
						if (backgroudUpdateProject != null)
						{
							if (project.UserProps.IsOpen)//update user props
								project.UserProps.Update();
							backgroudUpdateProject.DocumentActionsWakeup(false);
							StartCoroutine(LoadedProject.OnProjectPropertiesWereChangedRequest());
						}
						
                        backgroudUpdateProject = null;
						backgroudUpdateProjectProgress = null;
						amazon.lib.Log.Write(string.Format("BackgroungUpdateProject ended, RequestHeads result:{0}", res2));
					}, backgroudUpdateProjectProgress, -1, 1);
					return;
				}
				// Logs the four conditions, in the same order as the checks above, so the log
				// shows which one stopped the update.
				amazon.lib.Log.Write(string.Format("BackgroungUpdateProject ended: {0}, {1}, {2}, {3}", backgroudUpdateProject == project, res.IsOk, Singleton<ProjectOpener>.Instance != null, LoadedProject.Instance == project));
				backgroudUpdateProject = null;
				backgroudUpdateProjectProgress = null;
			});
		}, backgroudUpdateProjectProgress);
	}
	/// <summary>
	/// The first loop always makes one pass. It returns at once when no background update is
	/// running; otherwise it cancels, wakes document actions and clears the project. The second
	/// loop blocks the caller, polling every 10 ms until the progress is cleared, a follow-up is
	/// queued, or the user is no longer logged in.
	/// </summary>
	public void Cancel_BackgroudUpdateProject()
	{
		while (true)
		{
			lock (this)
			{
				if (backgroudUpdateProjectProgress != null)
				{
					backgroudUpdateProjectProgress.CancelRequest();
                    backgroudUpdateProject?.DocumentActionsWakeup(false);

                    backgroudUpdateProject = null;
					break;
				}
				else
				{
					backgroudUpdateProject = null;
					return;
				}
			}
		}

		while(true)
		{
			// A queued main-thread follow-up clears the fields itself once it runs, so it is not waited for.
			if (backgroudUpdateProjectProgress == null || backgroudUpdateProjectQueued)
				return;
			Thread.Sleep(10);

			TypeHelper.LogTask("https://tracker.example/browse/REV-13479 Иван Петров обещал отрефакторить");
			if (!UserInfo.IsLogin)
			{
				return;
			}
		}
	}
	/// <summary>
	/// True from the start of a background update until both fields are cleared by completion or
	/// cancel.
	/// </summary>
	public bool Is_BackgroudUpdateProject()
	{
		return backgroudUpdateProjectProgress != null || backgroudUpdateProject != null;
	}
	
	
	/// <summary>
	/// Download requests below share one pattern. A new token is created, Progress mirrors it, and
	/// the callback publishes Result and Done only while the token is current. Each callback always
	/// marks its own token ended.
	/// </summary>
	public IDisposable RequestAllContent(Project project, Action<Project, Project.IContent, ItemLocation, ResultInfo, Action<bool?>> skipRequest = null, bool exclideScene = false)
	{
		if (project == null)
			return null;

		Progress = 0.0f;
		progressAsync = new ProgressAsync((ProgressAsyncInterface progress) => { Progress = progress.Get(); });
		ProgressAsync myProgress = progressAsync;
		amazon.lib.RevisionControl.Prj4_RequestAllContent(project, (ResultInfo result) =>
        {
			if (myProgress == progressAsync)
			{
				Result = result;
				Done = true;
			}
			myProgress.TaskEnded = true;
		}, exclideScene, myProgress, -1, 1, skipRequest);
		return this;
	}
	public IDisposable RequestUserPropsContent(Project project, int revision)
	{
		if (project == null)
			return null;
		Progress = 0.0f;
		progressAsync = new ProgressAsync((ProgressAsyncInterface progress) => { Progress = progress.Get(); });
		ProgressAsync myProgress = progressAsync;
		amazon.lib.RevisionControl.RequestUserProps(project, revision, (ResultInfo result) =>
		{
			if (myProgress == progressAsync)
			{
				Result = result;
				Done = true;
			}
			myProgress.TaskEnded = true;
		}, myProgress, -1, 1);
		return this;
	}

    /// <summary>
    /// A null sheets argument means every sheet in the project. The optional callback runs even
    /// when the request was superseded, unlike the Result and Done updates.
    /// </summary>
    public IDisposable RequestSheetsMetaContent(Project project, IEnumerable<ralveto.Project.IDocument> sheets = null /* all if not setted */, Action<ResultInfo> callback = null)
    {
        if (project == null)
            return null;
        Progress = 0.0f;
        progressAsync = new ProgressAsync((ProgressAsyncInterface progress) => { Progress = progress.Get(); });
        ProgressAsync myProgress = progressAsync;

        sheets = sheets ?? project.GetListSheets();

        amazon.lib.RevisionControl.RequestSheetsMeta(project, sheets, (ResultInfo requestRes) =>
        {
            if (myProgress == progressAsync)
            {
                Result = requestRes;
                Done = true;
            }
            myProgress.TaskEnded = true;
            callback?.Invoke(requestRes);
        }, myProgress, -1, 1);
        return this;
    }

    public IDisposable RequestHeadSceneContent(Project project)
	{
		if (project == null)
			return null;
		Progress = 0.0f;
		progressAsync = new ProgressAsync((ProgressAsyncInterface progress) => { Progress = progress.Get(); });
		ProgressAsync myProgress = progressAsync;
		amazon.lib.RevisionControl.RequestHeadScene(project, (ResultInfo result) => { if (myProgress == progressAsync) { Result = result; Done = true; } myProgress.TaskEnded = true; }, myProgress, -1, 1);
		return this;
	}
	/// <summary>
	/// When progress_cancel is given, cancelling it forwards a cancel request to this request's
	/// token.
	/// </summary>
	public IDisposable RequestSceneContent(Project project, List<Project.CadPart> cadParts, ProgressAsyncInterface progress_cancel = null)
	{
		if (project == null)
			return null;
		Progress = 0.0f;
		progressAsync = new ProgressAsync((ProgressAsyncInterface progress) => { Progress = progress.Get(); });
		ProgressAsync myProgress = progressAsync;
		if(progress_cancel !=null)
			progress_cancel.AddCancelRequestListener(() => { myProgress.CancelRequest(); });

		//8192 = sufficient min memory limit for all revit exported cad meshes.
		bool reqGLTF = (Application.platform == RuntimePlatform.WindowsPlayer || Application.platform == RuntimePlatform.WindowsEditor) && SystemInfo.maxTextureSize >= 8192;
		amazon.lib.RevisionControl.RequestScene(project, cadParts, reqGLTF, (ResultInfo result) => { if (myProgress == progressAsync) { Result = result; Done = true; } myProgress.TaskEnded = true; }, myProgress, -1, 1);
		return this;
	}
	public IDisposable RequestProcoreFilesMAO(Project project, Action<Project, long?, long?, amazon.lib.Procore.File, amazon.lib.Procore.FileVersion, ResultInfo, Action<bool?>> skipRequest = null)
	{
		if (project == null)
			return null;
		Progress = 0.0f;
		// Also copies the library's progress message into ProgressMsg, which the other download
		// requests leave untouched.
		progressAsync = new ProgressAsync((ProgressAsyncInterface progress) => { string prog; Progress = progress.Get(out prog); ProgressMsg = prog; });
		ProgressAsync myProgress = progressAsync;
		amazon.lib.Procore.RequestDownloadFilesMAO(project, (prj, result) => { if (myProgress == progressAsync) { Result = result; Done = true; } myProgress.TaskEnded = true; }, skipRequest, myProgress);
		return this;
	}
	public IDisposable RequestBoxFilesMAO(Project project, Action<Project, amazon.lib.Box.ItemShort, amazon.lib.Box.FileVersionShort, ResultInfo, Action<bool?>> skipRequest = null)
	{
		if (project == null)
			return null;
		Progress = 0.0f;
		progressAsync = new ProgressAsync((ProgressAsyncInterface progress) => { Progress = progress.Get(); });
		ProgressAsync myProgress = progressAsync;
		amazon.lib.Box.RequestDownloadFilesMAO(project, (prj, result) => { if (myProgress == progressAsync) { Result = result; Done = true; } myProgress.TaskEnded = true; }, skipRequest, myProgress);
		return this;
	}
	public IDisposable RequestForgeFilesMAO(Project project, Action<Project, string/*bucket*/, string/*path*/, amazon.lib.Forge.ItemInfo, amazon.lib.Forge.VersionInfo, ResultInfo, Action<bool?>> skipRequest = null)
	{
		if (project == null)
			return null;
		Progress = 0.0f;
		progressAsync = new ProgressAsync((ProgressAsyncInterface progress) => { Progress = progress.Get(); });
		ProgressAsync myProgress = progressAsync;
		amazon.lib.Forge.RequestDownloadFilesMAO(project, (prj, result) => { if (myProgress == progressAsync) { Result = result; Done = true; } myProgress.TaskEnded = true; }, skipRequest, myProgress);
		return this;
	}

	/// <summary>
	/// Has no null check on srcRef. On a current completion, the new project's reference is
	/// published in ProjectReference together with Result.
	/// </summary>
	public IDisposable RequestDublicate(ProjectReference srcRef, int revision, bool exportIssues, Action<Project.Sheet, ResultInfo, Action<bool>> skipSheetsUnlinkFromCDE = null)
	{
		Progress = 0.0f;
		progressAsync = new ProgressAsync((ProgressAsyncInterface progress) => { Progress = progress.Get(); });
		ProgressAsync myProgress = progressAsync;

		var new_imple = new SheetsHelper.TaskUnlinkFromCDE(null, skipSheetsUnlinkFromCDE, LoadedProject.Instance);
		amazon.lib.RevisionControl.Prj4_RequestDublicate(srcRef, revision, exportIssues, (ResultInfo result, ProjectReference resRef)=> { if (myProgress == progressAsync) { ProjectReference = resRef; Result = result; Done = true; } myProgress.TaskEnded = true; }, myProgress, true, new_imple);
		return this;
	}

	public IDisposable RequestExportToEXE( ProjectReference projectReference, string zipPath, bool forOSX )
    {
        Progress = 0.0f;
        progressAsync = new ProgressAsync((ProgressAsyncInterface progress) => { Progress = progress.Get(); });
        ProgressAsync myProgress = progressAsync;
        amazon.lib.RevisionControl.Prj4_RequestExportToEXE(projectReference, zipPath, forOSX, (ResultInfo result) =>
        {
            if( myProgress == progressAsync )
            {
                Result = result;
                Done = true;
            }
            
            myProgress.TaskEnded = true;
        }, myProgress, true );
        return this;
    }

    public IDisposable RequestExportToIFC(Project project, ArgsExportIFC exportArgs, CancellationToken cancellationToken)
    {
        Progress = 0.0f;
        progressAsync = new ProgressAsync((ProgressAsyncInterface progress) => { Progress = progress.Get(); });
        ProgressAsync myProgress = progressAsync;

        // A cancelled token only requests cancellation. Result and Done still come from the export
        // callback.
        cancellationToken.Register(() =>
        {
            myProgress.CancelRequest();
            amazon.lib.Log.Write("ExportToIFC has been cancelled");
        });

        UnityEngine.Debug.Log("amazon.lib.RevisionControl.ExportToIFC");

        amazon.lib.RevisionControl.ExportToIFC(project, exportArgs, exportResult =>
        {
            UnityEngine.Debug.Log("ExportToIFC onExportEnd");
            if (myProgress == progressAsync)
            {
                Result = exportResult;
                Done = true;
            }

            myProgress.TaskEnded = true;
        }, myProgress);

        return this;
    }

    /// <summary>
    /// Opens the marker API either through the viewer master or directly through vim.Marker.api,
    /// depending on IsBinaryConsolidated.
    /// </summary>
    public ResultInfo MarkesrApi_OpenProject(ProjectReference projectReference, Project project, bool enable_events = true, bool read_only = false)
    {
        if(!config.StartupSettings.IsBinaryConsolidated)
        {
            return DorviLin.ViewerMaster.Instance.DoMarkersApi_OpenProject(projectReference, project, enable_events, read_only);
        }
        
        return vim.Marker.api.OpenProject(projectReference: projectReference, project: project, enable_events: enable_events, is_read_only: read_only);
    }

	/// <summary>
	/// Runs a pipeline: an optional thumbnail download, then step 1 (progress 0 to 0.8), then step
	/// 2, then marker sync and upload (progress 0.8 to 1.0). Each stage passes control to the next
	/// from its callback.
	/// </summary>
	public RevisionControl RequestConvert425(amazon.lib.RevisionControl.ProjectItem projectItem, bool NotArchive425, Action<MarkerAPI, MarkerAPI.TaskExportFile.Operation, ResultInfo, Action<bool?>> skipMarkerRequest = null, Action<Project, Project.IContent, ItemLocation, ResultInfo, Action<bool?>> skipContentRequest = null)
	{
		Progress = 0.0f;
		progressAsync = new ProgressAsync((ProgressAsyncInterface progress) => { Progress = progress.Get(); });
		ProgressAsync myProgress = progressAsync;

		// A cancel check used inside the upload loops. It returns true after closing the marker
		// project, disposing the project and ending the token. Result and Done are published only
		// if the token is still current.
		Func<Project,bool> uploadMarkers = (Project project) =>
		{
			if (myProgress.isCancelRequest())
			{
				vim.Marker.api.CloseProject();
				project.Dispose();
				if (myProgress == progressAsync)
				{
					Result = new ResultInfo(amazon.lib.Result.CANCEL); Done = true;
				}

				myProgress.TaskEnded = true;
				return true;
			}
			return false;
		};

        // An async lambda run fire-and-forget. It yields once per loop pass instead of blocking,
        // first until all seven list syncs finish and then until uploading ends.
        Action<Project> uploadProjectMarkers = async (Project project) =>
        {
            ResultInfo res = vim.Marker.api.OpenProject(projectReference: project.GetProjectReference(), project: project, is_read_only: false, enable_events: false);
            if (!res.IsOk)
            {
                project.Dispose();
                Result = res; Done = true;
                myProgress.TaskEnded = true;
                amazon.lib.Log.Write("Convert425.UploadMarkers: Cancel");
                return;
            }

            amazon.lib.ScoreCounter.SetScoreInfo(amazon.lib.SyncOperation.MARKERS_DOWNLOADED, 0, 0);

            myProgress.set(0.8f);
            vim.Marker.api.SyncList(null, true);
            vim.Marker.api.Presets.SyncList(null, true);
            vim.Marker.api.FilterPresets.SyncList(null, true);
            vim.Marker.api.SearchSets.SyncList(null, true);
            vim.Marker.api.FavoriteAttribs.SyncList(null, true);
            vim.Marker.api.LinkPresets.SyncList(null, true);
            vim.Marker.api.AppearSets.SyncList(null, true);
            while (vim.Marker.api.IsSyncingList() ||
                   vim.Marker.api.Presets.IsSyncingList() ||
                   vim.Marker.api.FilterPresets.IsSyncingList() ||
                   vim.Marker.api.SearchSets.IsSyncingList() ||
                   vim.Marker.api.FavoriteAttribs.IsSyncingList() ||
                   vim.Marker.api.LinkPresets.IsSyncingList() ||
                   vim.Marker.api.AppearSets.IsSyncingList()
                  )
            {
                if (uploadMarkers(project))
                    return;
                await Task.Yield();
            }

            vim.Marker.api.ForceUpload();
            await Task.Yield();

            while (vim.Marker.api.IsUploading())
            {
                if (uploadMarkers(project))
                    return;
                int lastLogChangedCur = vim.Marker.api.LastLogChangedCur;
                int lastLogChangedMax = vim.Marker.api.LastLogChangedMax;
                // Progress rises as fewer changes remain. For example, LastLogChangedCur 25 with
                // LastLogChangedMax 100 gives 0.8 + 0.2 × 0.75 = 0.95. The guard avoids dividing
                // by zero when Max is 0.
                if (lastLogChangedMax > 0)
                    myProgress.set(0.8f + 0.2f * (1.0f - lastLogChangedCur * 1.0f / lastLogChangedMax));
                await Task.Yield();
            }

            vim.Marker.api.CloseProject();

            this.Project = project;
            Result = ResultInfo.Ok;
            Done = true;
            myProgress.TaskEnded = true;
            amazon.lib.Log.Write("Convert425.UploadMarkers: Ok");
        };
        Action<Stream, string, bool> onTrumb = (trumb_stream, trumb_contentType, notArchive425) =>
         {
             // Child progress maps the conversion steps onto 0 to 0.8 of the parent gauge.
             ProgressAsyncChildSet progressConvert = new ProgressAsyncChildSet(null);
             progressConvert.SetParent(myProgress, 0.0f, 0.8f);
             amazon.lib.RevisionControl.RequestConvert425Step1(projectItem, trumb_stream, trumb_contentType, delegate(ResultInfo result1, Project prj4, Project prj5)
             {
                 if (myProgress != progressAsync)
                 {
                     // Detaching the child from its parent stops a superseded or failed conversion
                     // from moving the gauge.
                     progressConvert.SetParent( null/*prevent change progress gauge*/ );
                     myProgress.TaskEnded = true;
                     return;
                 }
                 if (!result1.IsOk)
                 {
                     progressConvert.SetParent(null/*prevent change progress gauge*/);
                     Result = result1; Done = true;
                     myProgress.TaskEnded = true;
                     return;
                 }
                 DorviLin.ViewerMaster.Instance.RequestConvert425Step2(prj4, prj5, notArchive425, (ResultInfo result2, Project project) =>
                 {
                    progressConvert.SetParent(null/*prevent change progress gauge*/);
                    if (myProgress != progressAsync)
                     {
                         myProgress.TaskEnded = true;
                         return;
                     }
                     if (!result2.IsOk)
                     {
                         Result = result2; Done = true;
                         myProgress.TaskEnded = true;
                         return;
                     }

                    uploadProjectMarkers(project);

                 }, progressConvert);
             }, progressConvert, skipMarkerRequest, skipContentRequest);
         };


		string trumb_url = projectItem.SmallPreviewLink;
		if (!string.IsNullOrEmpty(trumb_url))
        {
			 // A failed download (null bytes) continues without a thumbnail. The content type
			 // comes from the URL's ending: "preview.JPG" lowercases to ".jpg" and gives
			 // image/jpeg, and any other ending is sent as image/png.
			 ProjectHelper.RequestToDownloadImage(trumb_url, true, FilterMode.Point, (bytes) =>
             {
                 Stream trumb_stream = null;
                 string trumb_contentType = null;

                 if (bytes != null)
                 {
                     trumb_stream = new MemoryStream(bytes);
                     string ext = trumb_url.ToLower();
                     
                     trumb_contentType = (ext.EndsWith(".jpg") || ext.EndsWith(".jpeg")) ? "image/jpeg" : "image/png";
                 }

                 onTrumb(trumb_stream, trumb_contentType, NotArchive425);

             });
         }
        else
        {
            onTrumb(null, null, NotArchive425);
        }
            

        return this;
	}

	#region UMITYENTRY

	/// <summary>
	/// Resolves through Singleton&lt;RevisionControl&gt;, so every caller shares one component.
	/// </summary>
	public static RevisionControl Instance
    {
        get { return Singleton<RevisionControl>.Instance; }
    }
	#endregion
}
