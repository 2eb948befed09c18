/*
 * Drives the viewer's long project operations: opening a project from a local file or from cloud
 * storage, downloading a full offline cache, syncing local changes back, making an old revision
 * current, saving a copy or exporting, and converting older-format projects. Most public entry
 * points check and set Buzy, often pass through saveProjectChanges so pending edits can be synced
 * first, and then hand an IEnumerable<float> routine to ProgressScreen.Run along with an error
 * handler and a finish callback. The routines report progress from 0 to 1, split into a band per
 * step, and leave their outcome in OperationResult. The error handlers read that result to choose
 * a retry, a folder picker or a return to the projects gallery. State shared between calls lives
 * in three places: the static lastDescriptor, which holds the last requested project and is used
 * for retries; the project that the RevisionControl singleton holds during a sync; and
 * LoadedProject.Instance once a project is ready.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using amazon.lib;
using application.logic;
using aux;
using ClashDetection;
using ClashDetection.TestPanel;
using config;
using fts;
using Evvirel.Clashes;
using ui.screens;
using ui.screens.gallery.mvc;
using ui5;
using UnityEngine;
using ralveto;
using ralveto.db;
using static ralveto.Utils;
using vim;
using @async;
using Vector3 = UnityEngine.Vector3;
using Debug = UnityEngine.Debug;
using Web = amazon.lib.Web;

public sealed partial class ProjectOpener : MonoBehaviour
{
	/// <summary>
	/// Reused by Information to build size strings without a new builder on each progress update;
	/// its length is reset before each use.
	/// </summary>
	private readonly StringBuilder tempStringBuffer = new StringBuilder();

	/// <summary>
	/// PlayerPrefs key of the recently opened projects map; Awake and updateLastReference write the
	/// same text as a literal.
	/// </summary>
	private const string LastOpenProjectsKey = "last_open_projects_serialized";

	/// <summary>
	/// Separator between keys and values in the serialized recent-projects string; Serialize and
	/// Parse write the same character literally, so all three must change together.
	/// </summary>
	private const char saveDelimeter = 'Њ';

	/// <summary>
	/// Backing field of Buzy; true while a long operation of this class owns the progress screen.
	/// </summary>
	private bool _loading;

	/// <summary>
	/// Cancel hook installed by the running step (DownloadMarkers or SyncLoaded) and called by
	/// breakSynchronization; null when no step has installed one.
	/// </summary>
	private System.Action doBreakSynchronization;

	/// <summary>
	/// Raised after a normal project load with the loaded project and whether a 3D load was
	/// started, and by FireAfterLoad with false.
	/// </summary>
	public System.Action<ralveto.Project, bool> AfterLoad;

	/// <summary>
	/// Non-null while a shared-location path conversion started from the folder picker is running,
	/// which tells LoadingHasFinished not to switch screens.
	/// </summary>
	private IEnumerator process_convertPathToSharedLocationPath;

	/// <summary>
	/// The project most recently passed to updateLastReference; TryOpenAgain, the error handlers
	/// and the busy warnings read it. Because it is a struct, a copy taken from it does not follow
	/// later changes.
	/// </summary>
	private static ProjectOpener.ProjectDesctriptor lastDescriptor;

	/// <summary>
	/// Pending iPad folder-selection request, kept so IpadSelectLocalStoragePathCancel can cancel
	/// it; null when no request is pending.
	/// </summary>
	private ProgressAsync ipadSelectLocalStoragePathProgress;

	private string _projectTitle;

	private string _operationTitle;

	/// <summary>
	/// Index of the current dot frame, from 0 to dotsTotal - 1; Dots shows one more dot than this
	/// value.
	/// </summary>
	[NonSerialized]
	private int dotsCounter;

	/// <summary>
	/// Number of dot frames, so the animation cycles through one, two and three dots.
	/// </summary>
	private const int dotsTotal = 3;

	/// <summary>
	/// Time left until the next dot frame; UpdateDots counts it down by the frame delta on each
	/// read of Dots.
	/// </summary>
	[NonSerialized]
	private float animationTime = animationInterval;

	/// <summary>
	/// Seconds between dot frames.
	/// </summary>
	private const float animationInterval = 0.5f;

	public static ProjectOpener Instance => aux.Singleton<ProjectOpener>.Instance;

	/// <summary>
	/// Maps a project URI from ProjectHelper.Uri to the local time it was last requested, written
	/// with the invariant culture; loaded in Awake and saved by updateLastReference.
	/// </summary>
	public static Dictionary<string, string> lastOpenedProjects = new Dictionary<string, string>();

	private void Awake()
	{
		// Restores the recent-projects map before any open can write to it; a missing key gives an
		// empty string and so an empty map.
		lastOpenedProjects = ProjectOpener.Parse(PlayerPrefs.GetString("last_open_projects_serialized", ""));
		// Each progress report becomes the detail line of the progress screen; UpdateProgress is
		// the only raiser here, so the detail text changes only when a routine calls it.
		ProgressChanged += delegate(LoadingStepEnum state, long transferredBytes, long totalBytes)
		{
			DetailInformation = Information(state, transferredBytes, totalBytes);
		};
	}

	private void Start()
	{
		// Lets LoadedProject react to viewer-branch changes of a project.
		ralveto.Project.OnViewerBranchChanged += LoadedProject.onViewerBranchChanged;
		if (!config.StartupSettings.IsBinaryConsolidated)
		{
			// Host-database lock events are only wired up when the binary is not consolidated.
			// This matches the other places that only use DorviLin under the same
			// condition.
			DorviLin.ViewerMaster.OnLockHostDB += LoadedProject.onLockHostDB;
		}
	}

	public event Action<LoadingStepEnum, long, long> ProgressChanged;

	/// <summary>
	/// Reads the current sync statistics from ScoreCounter and raises ProgressChanged with the
	/// matching step and byte counts; routines call it once per progress step while a
	/// RevisionControl request runs.
	/// </summary>
	public void UpdateProgress()
	{
		// With no subscribers there is nothing to update, so the score is not read.
		if (this.ProgressChanged == null)
		{
			return;
		}
		ScoreCounter.ScoreInfo scoreInfo = ScoreCounter.GetScoreInfo();
		// When there is no score yet, the step is reported as a generic Loading step with zero
		// bytes.
		if (scoreInfo == null)
		{
			this.ProgressChanged(LoadingStepEnum.Loading, 0L, 0L);
			return;
		}
		LoadingStepEnum arg = OperationToLoadingStep(scoreInfo.operation);
		this.ProgressChanged(arg, scoreInfo.transferredBytes, scoreInfo.totalBytes);
	}

	/// <summary>
	/// Maps a sync operation to the display step used by Information; any other operation falls
	/// back to Loading, which shows animated dots instead of byte counts.
	/// </summary>
	private static LoadingStepEnum OperationToLoadingStep(SyncOperation operation)
	{
		switch (operation)
		{
		case SyncOperation.Checkout:
			return LoadingStepEnum.Checkout;
		case SyncOperation.Commit:
			return LoadingStepEnum.Commit;
		case SyncOperation.UpdateItems:
			return LoadingStepEnum.UpdateItems;
		case SyncOperation.Update:
			return LoadingStepEnum.Update;
		case SyncOperation.PrepareCommit:
			return LoadingStepEnum.PrepareCommit;
		case SyncOperation.PrepareUpdate:
			return LoadingStepEnum.PrepareUpdate;
		case SyncOperation.UploadingIssues:
			return LoadingStepEnum.UploadingIssues;
		default:
			return LoadingStepEnum.Loading;
		}
	}

	/// <summary>
	/// Opens a project from a project-list entry. Version-5 projects open directly at their latest
	/// revision (-1); older ones go through Convert425Project with notArchive425 false. Returns
	/// false for a null item or when the chosen path refuses to start.
	/// </summary>
	public bool Open(amazon.lib.RevisionControl.ProjectItem item)
	{
		if (item == null)
		{
			return false;
		}
		bool result = false;
		if (ProjectHelper.IsV5Project(item))
		{
			result = Open(item.Title, item.Reference, -1, item.CloudArchived, item.CloudSuspended);
		}
		else
		{
			result = Convert425Project(item, notArchive425: false);
		}
		return result;
	}

	/// <summary>
	/// Same as Open for an item, except that the caller chooses notArchive425 for an older project.
	/// </summary>
	public bool Convert425(amazon.lib.RevisionControl.ProjectItem item, bool notArchive425)
	{
		if (item == null)
		{
			return false;
		}
		bool result = false;
		if (ProjectHelper.IsV5Project(item))
		{
			result = Open(item.Title, item.Reference, -1, item.CloudArchived, item.CloudSuspended);
		}
		else
		{
			result = Convert425Project(item, notArchive425);
		}
		return result;
	}

	/// <summary>
	/// Sets the progress title and starts the open, where revision -1 means the latest revision. A
	/// specific revision is shown one-based: revision 4 is passed to the format as 5.
	/// </summary>
	public bool Open(string title, ProjectReference reference, int revision = -1, bool isArchived = false, bool isSuspended = false)
	{
		if (reference == null)
		{
			return false;
		}
		ProjectTitle = ((revision == -1) ? title : string.Format(UserText.ProjectTitleAndVersion, title, revision + 1));
		return Open(reference, revision, title, isArchived, isSuspended);
	}

	/// <summary>
	/// Repeats the last request stored by updateLastReference; used after the user asks to retry or
	/// picks a new storage path.
	/// </summary>
	private bool TryOpenAgain(bool openCache = false)
	{
		UnityEngine.Debug.Log($"Try open again: {lastDescriptor.reference}");
		return Open(lastDescriptor.reference, lastDescriptor.revision, lastDescriptor.title, lastDescriptor.IsArchived, lastDescriptor.IsSuspended);
	}

	/// <summary>
	/// Records the project as the last one requested and stamps it in the recent-projects map; a
	/// null reference changes nothing. This runs before the open actually starts, so a retry can
	/// repeat a request that failed.
	/// </summary>
	public static void updateLastReference(ProjectReference reference, int revision, string title = null, bool isArchived = false, bool isSuspended = false)
	{
		if (reference == null)
		{
			return;
		}
		lastDescriptor.reference = reference;
		lastDescriptor.revision = revision;
		lastDescriptor.title = title;
		lastDescriptor.IsArchived = isArchived;
		lastDescriptor.IsSuspended = isSuspended;
		// The map write and the PlayerPrefs save are guarded so a storage failure is only logged
		// and does not stop the open.
		try
		{
			lastOpenedProjects[ProjectHelper.Uri(reference)] = DateTime.Now.ToString(CultureInfo.InvariantCulture);
			string value = Serialize(lastOpenedProjects);
			PlayerPrefs.SetString("last_open_projects_serialized", value);
			PlayerPrefs.Save();
		}
		catch (Exception exception)
		{
			UnityEngine.Debug.LogException(exception);
		}
	}

	/// <summary>
	/// Writes each pair as key, delimiter, value, delimiter. For example, entries a→1 and b→2
	/// become a, 1, b and 2, each followed by the delimiter, so the string ends with one.
	/// </summary>
	private static string Serialize(Dictionary<string, string> dict)
	{
		StringBuilder stringBuilder = new StringBuilder();
		foreach (KeyValuePair<string, string> item in dict)
		{
			stringBuilder.Append(item.Key);
			stringBuilder.Append('Њ');
			stringBuilder.Append(item.Value);
			stringBuilder.Append('Њ');
		}
		return stringBuilder.ToString();
	}

	/// <summary>
	/// Reverses Serialize. Splitting the example gives five parts (a, 1, b, 2 and a trailing empty
	/// one), and 5 / 2 = 2 pairs are read, so the trailing part is dropped. An empty string splits
	/// into one part and gives an empty map, and a repeated key keeps its last value.
	/// </summary>
	private static Dictionary<string, string> Parse(string str)
	{
		string[] array = str.Split(new char[1] { 'Њ' });
		Dictionary<string, string> dictionary = new Dictionary<string, string>(array.Length);
		for (int i = 0; i < array.Length / 2; i++)
		{
			dictionary[array[2 * i]] = array[2 * i + 1];
		}
		return dictionary;
	}

	/// <summary>
	/// Common entry for all opens. It rejects null, rejects a cloud project with no local file
	/// while the last connection check failed, and ignores a request for the reference and revision
	/// already loaded. Otherwise it records the request and starts OpenProject; any exception there
	/// is logged, shown to the user and returns false.
	/// </summary>
	private bool Open(ProjectReference reference, int revision = -1, string title = null, bool isArchived = false, bool isSuspended = false)
	{
		if (reference == null)
		{
			return false;
		}
		// Offline, a cloud project can only open from its local file, so one without a file path
		// cannot open at all.
		if (!Web.LastConnected && reference.IsCloudProject() && string.IsNullOrEmpty(reference.FilePath))
		{
			return false;
		}
		// While a project is loaded, asking again for the same reference at the same revision
		// returns false instead of reloading; a different revision of the same project does load.
		if (LoadedProject.Instance != null)
		{
			ProjectDesctriptor projectDesctriptor = lastDescriptor;
			if (projectDesctriptor.reference != null && projectDesctriptor.reference.Equals(reference) && projectDesctriptor.revision == revision)
			{
				return false;
			}
		}
		// Recorded before OpenProject so that ErrorHandler and TryOpenAgain work on this request
		// even when it fails.
		updateLastReference(reference, revision, title, isArchived, isSuspended);
		try
		{
			return OpenProject(reference, revision);
		}
		catch (Exception exception)
		{
			UnityEngine.Debug.LogException(exception);
			aux.Trace.Error(string.Format(UserText.CantOpenProject, ProjectHelper.Uri(reference)));
			return false;
		}
	}

	/// <summary>
	/// True from the start of a long operation until its finish or error callback. New opens,
	/// full-cache loads, copies, exports and make-current refuse to start while it is set, and
	/// saveProjectChanges requires it.
	/// </summary>
	public bool Buzy
	{
		get
		{
			return _loading;
		}
		private set
		{
			if (_loading == value)
			{
				return;
			}
			_loading = value;
		}
	}

	/// <summary>
	/// Starts the open on the progress screen. An explicit revision or a cloud reference goes to
	/// OpenCloud, anything else to OpenLocal. Buzy is set before saveProjectChanges because that
	/// method refuses to run otherwise, and the open routine starts only after the save question is
	/// settled. Returns true once started, before the outcome is known.
	/// </summary>
	private bool OpenProject(ProjectReference reference, int revision)
	{
		string text = ProjectHelper.Uri(reference);
		// A second open while one is running is refused with a warning; nothing is queued.
		if (Buzy)
		{
			UnityEngine.Debug.LogWarning("Can't load " + text + " while " + ((lastDescriptor.reference == null) ? null : ProjectHelper.Uri(lastDescriptor.reference)) + " is loading!");
			return false;
		}
		UnityEngine.Debug.Log($"================================================================================");
		UnityEngine.Debug.Log($"open reference: {reference}, revision: {revision}, url: {text}");
		UnityEngine.Debug.Log($"================================================================================");
		// The operation title is set before saving; saveProjectChanges restores it after its own
		// sync, so the progress screen shows it again for the open.
		OperationTitle = UserText.Opening;
		OperationResult = amazon.lib.ResultInfo.Ok;
		Buzy = true;
		IEnumerable<float> routine;
		// Example: a local file with revision -1 uses OpenLocal; the same file with revision 3, or
		// any cloud reference, uses OpenCloud.
		if ((revision != -1) || reference.IsCloudProject())
		{
			routine = OpenCloud(reference, revision);
		}
		else
		{
			routine = OpenLocal(reference);
		}
		// An open that ends without a loaded project returns to the projects gallery.
		ScreensEnum targetScreen = ScreensEnum.PROJECTS_GALLERY_SCREEN;
		saveProjectChanges(delegate
		{
			// On a terminated run, the sync object and any project it still holds are disposed
			// before LoadingHasFinished picks the next screen.
			ProgressScreen.Run(routine, ErrorHandler, delegate(IEnumerableProcess process)
			{
				if (process != null && process.ExecutionState == ExecutionStateEnum.Terminated)
				{
					Singleton<RevisionControl>.Instance.Dispose();
					DisposeResources();
				}
				LoadingHasFinished(false, targetScreen);
			});
		});
		return true;
	}

	/// <summary>
	/// Runs the action after the end of the current frame, so a retry or reload starts outside the
	/// callback that asked for it.
	/// </summary>
	private IEnumerator runProcessWithDelay(System.Action action)
	{
		yield return new WaitForEndOfFrame();
		action();
	}

	/// <summary>
	/// Clears Buzy and chooses where to go after a routine ends. After a normal load with a
	/// project, DetermineOpenScreen picks 2D sheets, the 3D scene or the default screen, and
	/// AfterLoad is raised. A pending shared-path conversion is left to reopen the project itself;
	/// otherwise, including every full-cache load, targetScreen is shown.
	/// </summary>
	public void LoadingHasFinished(bool loadFullCache, ScreensEnum targetScreen = ScreensEnum.PROJECTS_GALLERY_SCREEN)
	{
		Buzy = false;
		ralveto.Project instance = LoadedProject.Instance;
		if (!loadFullCache && instance != null)
		{
			bool willLoad3d = false;
			StartupMode startupMode = DetermineOpenScreen(instance, Singleton<SettingsService>.Instance.CurrentSettings.StartupMode, StartupSettings.AfterLoadingSceneMode);
			// The one-shot override from StartupSettings is used up here, so it applies to a
			// single load only.
			StartupSettings.AfterLoadingSceneMode = StartupSettings.AfterLoadingSceneModeEnum.None;
			switch (startupMode)
			{
			case StartupMode.Mode2d:
				Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.SHEETS_GALLERY_SCREEN;
				break;
			case StartupMode.Mode3d:
				// willLoad3d tells AfterLoad subscribers that Scene3DHelper.Load3d was started.
				willLoad3d = true;
				Scene3DHelper.Load3d();
				break;
			default:
				OpenDefaultScreen();
				break;
			}
			if (AfterLoad != null)
			{
				AfterLoad(instance, willLoad3d);
			}
		}
		else if (process_convertPathToSharedLocationPath != null)
		{
			process_convertPathToSharedLocationPath = null;
		}
		else
		{
			Singleton<FeaturesController>.Instance.CurrentState = targetScreen;
		}
	}

	/// <summary>
	/// Raises AfterLoad for an already loaded project without touching screens, tells the scene
	/// root that a scene was loaded, and posts the open statistic; AfterLoad receives false for the
	/// 3D flag.
	/// </summary>
	public void FireAfterLoad()
	{
		ralveto.Project instance = LoadedProject.Instance;
		if (AfterLoad != null)
		{
			AfterLoad(instance, arg2: false);
		}
		if (Scene.vimRoot != null)
		{
			Scene.vimRoot.OnSceneWasLoaded();
		}
		amazon.lib.RevisionControl.PostStatisticProjectOpen(instance);
	}

	/// <summary>
	/// Starts from the user setting. A 3D override, forced VR, an active
	/// ViewerIglooControllerBridge or an active SublimeViewerBridge forces 3D; a 2D or
	/// issue-tracker override gives 2D or Default. 3D then drops to Default when there is no
	/// project or scene. Example: setting Mode2d with no override gives Mode2d, and override Mode3d
	/// for a project without a scene gives Default.
	/// </summary>
	private StartupMode DetermineOpenScreen(ralveto.Project project, StartupMode setting, StartupSettings.AfterLoadingSceneModeEnum overrideMode)
	{
		StartupMode startupMode = setting;
		if (overrideMode == StartupSettings.AfterLoadingSceneModeEnum.Mode3d || VRManager.VRForced || Singleton<ViewerIglooControllerBridge>.Instance.iglooModeIsActive || Singleton<SublimeViewerBridge>.Instance.IsActive)
		{
			startupMode = StartupMode.Mode3d;
		}
		else if (overrideMode == StartupSettings.AfterLoadingSceneModeEnum.Mode2d)
		{
			startupMode = StartupMode.Mode2d;
		}
		else if (overrideMode == StartupSettings.AfterLoadingSceneModeEnum.IssueTracker)
		{
			startupMode = StartupMode.Default;
		}
		if (startupMode == StartupMode.Mode3d && (project == null || !LoadedProject.HasScene()))
		{
			startupMode = StartupMode.Default;
		}
		return startupMode;
	}

	/// <summary>
	/// With markers enabled for the view, a selected issue opens its markup and no selection opens
	/// the scene screen; with markers disabled the sheets gallery opens.
	/// </summary>
	private void OpenDefaultScreen()
	{
		MarkerComponent selectedIssue = Singleton<GUIMarkersList>.Instance.selectedIssue;
		bool markersEnabled = Singleton<Markers2>.Instance.IsMarkersEnabledForView();
		if ((selectedIssue != null) && markersEnabled)
		{
			Markers2.OpenSelectedIssueMarkup();
		}
		else if (markersEnabled)
		{
			Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.SCENE_SCREEN;
		}
		else
		{
			Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.SHEETS_GALLERY_SCREEN;
		}
	}

	/// <summary>
	/// Outcome of the last step that ran; routines overwrite it as they go, and the error and
	/// finish callbacks read it after the run.
	/// </summary>
	public ResultInfo OperationResult { get; set; }

	/// <summary>
	/// Markers that the last marker export reported in its error list; reset to an empty list at
	/// the start of each DownloadMarkers call.
	/// </summary>
	public List<vim.Marker> OperationMarkersErr { get; private set; }

	/// <summary>
	/// Calls the cancel hook of the running step, if any; callers pair it with
	/// RevisionControl.BreakSynchronization so that both the sync and the marker or rollback step
	/// stop.
	/// </summary>
	private void breakSynchronization()
	{
		if (doBreakSynchronization != null)
		{
			doBreakSynchronization();
		}
	}

	/// <summary>
	/// Answers the dialog raised by a failed open routine. On Yes, the stored result picks the
	/// follow-up: denied file access retries on iPhone or opens a folder picker elsewhere, Cancel
	/// breaks synchronization, a cleared changelog deletes the local caches, and any other failure
	/// retries the last request a frame later. On No, a pending iPhone file-access request is
	/// cancelled; then an OK result breaks synchronization, and a failure drops the loaded project
	/// and returns to the gallery.
	/// </summary>
	private void ErrorHandler(UserDecisionEnum decision)
	{
		Debug.Log($"decision of loading {lastDescriptor.reference?.BucketName} is: {decision}, OperationResult: {OperationResult}");
		// Buzy is cleared first so that a retry started below is not refused.
		Buzy = false;
		if (decision == UserDecisionEnum.Yes)
		{
			switch (OperationResult.res)
			{
			case Result.FileAccessDenied:
			{
				if (UnityEngine.Application.platform == RuntimePlatform.IPhonePlayer)
				{
					StartCoroutine(runProcessWithDelay(delegate
					{
						TryOpenAgain();
					}));
					break;
				}
				SelectLocalStoragePath();
				break;
			}
			case Result.OK:
				break;
			case Result.Cancel:
				Singleton<RevisionControl>.Instance.BreakSynchronization();
				breakSynchronization();
				break;
			case Result.ChangelogClearedContent:
				// Falls back to ProjectDesctriptor.EmptyReference when no reference was recorded,
				// so DeleteCaches never gets null.
				amazon.lib.RevisionControl.DeleteCaches(lastDescriptor.reference ?? ProjectDesctriptor.EmptyReference);
				break;
			default:
				// Any other result, for example NetworkError after the TryAgain choice offered in
				// OpenCloud, reopens the last request one frame later.
				StartCoroutine(runProcessWithDelay(delegate
				{
					TryOpenAgain();
				}));
				break;
			}
		}
		else if (decision == UserDecisionEnum.No)
		{
			switch (OperationResult.res)
			{
			case Result.FileAccessDenied:
				if (UnityEngine.Application.platform == RuntimePlatform.IPhonePlayer)
				{
					IpadSelectLocalStoragePathCancel();
				}
				break;
			}
			// With an OK result the running sync and step are stopped; with a failure nothing is
			// kept loaded and the gallery is shown.
			if (OperationResult.IsOk)
			{
				Singleton<RevisionControl>.Instance.BreakSynchronization();
				breakSynchronization();
			}
			else
			{
				LoadedProject.Instance = null;
				Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.PROJECTS_GALLERY_SCREEN;
			}
		}
	}

	/// <summary>
	/// Validates a folder chosen by the user as a network share, one frame after the picker closes.
	/// A non-empty result that does not begin with two backslashes is rejected with an error and a
	/// return to the gallery. Any other result, empty included, is saved under the shared-location
	/// preference, the chosen path becomes the local storage path of the last reference, and either
	/// onFinish runs or the open is retried. The coroutine stays alive until the validation
	/// callback has run.
	/// </summary>
	private IEnumerator convertPathToSharedLocationPath(string path, System.Action onFinish)
	{
		yield return new WaitForEndOfFrame();
		bool isDone = false;
		ui5.SharedLocationSettings.ValidateUNC(path, delegate(string unc)
		{
			if (!string.IsNullOrEmpty(unc) && !unc.StartsWith("\\\\"))
			{
				string text = string.Format(UserText.DirectoryIsNotANetworkPath, path);
				MessageBoxPopup.Instance.ShowError(delegate(bool approved)
				{
					Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.PROJECTS_GALLERY_SCREEN;
				}, text);
			}
			else
			{
				// The preference stores the validated result, while the reference gets the path
				// exactly as chosen.
				PlayerPrefs.SetString("NewProjectSharedLocationPathKey", unc);
				PlayerPrefs.Save();
				if (lastDescriptor.reference != null)
				{
					lastDescriptor.reference.LocalStoragePath = path;
				}
				else
				{
					Debug.LogError("last project reference is 'null' while convirting shared location path");
				}
				if (onFinish != null)
				{
					onFinish();
				}
				else
				{
					TryOpenAgain();
				}
			}
			isDone = true;
		});
		while (!isDone)
		{
			yield return new WaitForEndOfFrame();
		}
	}

	/// <summary>
	/// Shows the native folder picker. A cancelled picker does nothing; an approved one starts the
	/// conversion coroutine and keeps it in process_convertPathToSharedLocationPath.
	/// </summary>
	private void SelectLocalStoragePath(System.Action onFinish = null)
	{
		NativeDialogs.ShowSelectFolderDialog(string.Empty, delegate(bool approved, string path)
		{
			if (approved)
			{
				process_convertPathToSharedLocationPath = convertPathToSharedLocationPath(path, onFinish);
				StartCoroutine(process_convertPathToSharedLocationPath);
			}
		});
	}

	/// <summary>
	/// Asks the linked Windows app to show a folder dialog for this project. The ProgressAsync is
	/// stored so the request can be cancelled, and a callback that arrives after cancellation is
	/// ignored. An approved result is stored as the shared-location preference and as the local
	/// storage path and reported as Ok through aux.Trace.EmulateUserAction; a refusal is reported
	/// as No.
	/// </summary>
	private void IpadSelectLocalStoragePathStart(string projectTitle, string path)
	{
		ipadSelectLocalStoragePathProgress = new ProgressAsync(delegate
		{
		}, false);
		// Captured in a local so the callback checks the request it belongs to, even if the field
		// is replaced or cleared in the meantime.
		ProgressAsync progress = ipadSelectLocalStoragePathProgress;
		Ipad2WindowsLink.RequestSelectFolderDialog(projectTitle, path, progress, delegate(bool approved, string unc)
		{
			if (!progress.isCancelRequest())
			{
				ipadSelectLocalStoragePathProgress = null;
				if (approved)
				{
					PlayerPrefs.SetString("NewProjectSharedLocationPathKey", unc);
					PlayerPrefs.Save();
					if (lastDescriptor.reference != null)
					{
						lastDescriptor.reference.LocalStoragePath = unc;
					}
					else
					{
						Debug.LogError("last project reference is 'null' while selecting local storage path in iOS");
					}
					aux.Trace.EmulateUserAction(UserDecisionEnum.Ok);
				}
				else
				{
					aux.Trace.EmulateUserAction(UserDecisionEnum.No);
				}
			}
		});
	}

	/// <summary>
	/// Cancels and forgets a pending iPad folder request; does nothing when none is pending.
	/// </summary>
	private void IpadSelectLocalStoragePathCancel()
	{
		if (ipadSelectLocalStoragePathProgress != null)
		{
			ipadSelectLocalStoragePathProgress.CancelRequest();
			ipadSelectLocalStoragePathProgress = null;
		}
	}

	/// <summary>
	/// Opens a project from its local file. It yields once so the progress screen appears, and
	/// stops early when that file is already loaded. Otherwise it clears the loaded project, waits
	/// for the DorviLin service when the binary is not consolidated, and opens the file. The latest
	/// viewer revision is selected and any scene is built before the project becomes
	/// LoadedProject.Instance; a scene failure closes the project and leaves nothing loaded.
	/// </summary>
	private IEnumerable<float> OpenLocal(ProjectReference reference)
	{
		using (LogStopwatch.New("project.OpenLocal"))
		{
			string url = reference.FilePath;
			yield return 0f;
			ralveto.Project project = null;
			try
			{
				if (LoadedProject.Instance != null && ProjectHelper.Match(LoadedProject.Instance, url))
				{
					yield break;
				}
				// Both the loaded project and the one held by RevisionControl are cleared before
				// opening, so only the new project is kept.
				LoadedProject.Instance = null;
				Singleton<RevisionControl>.Instance.Project = null;
				// If WaitConnect(30) fails, the routine ends with an error and nothing loaded.
				if (!StartupSettings.IsBinaryConsolidated && !DorviLin.ServiceClient.Singleton.WaitConnect(30))
				{
					string text = "DorviLin is unavailable";
					Debug.LogError(text);
					aux.Trace.Error(text);
					yield break;
				}
				project = amazon.lib.RevisionControl.OpenProject(reference);
			}
			catch (Exception exception)
			{
				// A failure while opening is reported as a network error carrying the exception
				// message, and the routine ends with nothing loaded.
				Debug.LogException(exception);
				aux.Trace.Error(NetworkHelper.ToMessage(Result.NetworkError, exception.Message));
				yield break;
			}
			if (project != null)
			{
				// Passes -1, so the latest viewer revision is selected and the project lock is
				// attempted.
				SelectRevison(project, -1);
				if (project.IsExistScene())
				{
					ResultInfo resultInfo = openScene(project);
					if (!resultInfo.IsOk)
					{
						Debug.Log("Open 3D Scene. Error: " + resultInfo.ToString());
						LoadedProject.CloseIfErrOpenScene(project);
						aux.Trace.Error(string.Format(UserText.ProjectError, resultInfo.info));
						yield break;
					}
				}
				LoadedProject.Instance = project;
			}
			yield return 1f;
		}
	}

	/// <summary>
	/// Builds the view-only warning for the last request. The cases are checked in order (archived,
	/// suspended, then open in another viewer), and the first that holds gives the text. Both
	/// strings are empty when none holds, which OpenCloud reads as no prompt needed.
	/// </summary>
	private (string warning, string decisionMsg) FormReadOnlyMessage(ProjectDesctriptor descriptor)
	{
		bool isReadOnyForOtherViewer = DorviLin.ViewerMaster.Instance.IsOtherViewerActive(descriptor.reference);
		string warning = (descriptor.IsArchived ? string.Format(UserText.ArchivedProjectWillBeOpenedInViewonlyMode, descriptor.title) : (descriptor.IsSuspended ? string.Format(UserText.SuspendedProjectWillBeOpenedInViewonlyMode, descriptor.title) : (isReadOnyForOtherViewer ? string.Format(UserText.ProjectIsAlreadyOpenInEvvirelAtTheMoment, descriptor.title) : string.Empty)));
		string decisionMsg = ((descriptor.IsSuspended || descriptor.IsArchived || isReadOnyForOtherViewer) ? UserText.OpenInViewonlyMode : string.Empty);
		return (warning: warning, decisionMsg: decisionMsg);
	}

	/// <summary>
	/// Opens a cloud project, or a specific revision, in steps that share the 0 to 1 progress
	/// range. The update check takes 0.1 to 0.25 and the sync runs from 0.25 (0.35 for an iPhone
	/// local-storage update) to 0.75. After that, either a full cache takes 0.75 to 1, or sheet
	/// metadata takes 0.75 to 0.875 and the head scene 0.875 to 1. A failure leaves its result in
	/// OperationResult, most show a message, and the routine ends with nothing loaded.
	/// </summary>
	private IEnumerable<float> OpenCloud(ProjectReference reference, int revision)
	{
		using (LogStopwatch.New("project.OpenCloud"))
		{
			if (reference == null || string.IsNullOrEmpty(reference.BucketName))
			{
				yield break;
			}
			// Waits while a background update of the RevisionControl singleton is running, since
			// the sync below uses the same singleton.
			while (Singleton<RevisionControl>.Instance.Is_BackgroudUpdateProject())
			{
				yield return 0f;
			}
			LoadedProject.Instance = null;
			(string warning, string decisionMsg) tuple = FormReadOnlyMessage(lastDescriptor);
			// No warning means no choice is needed; otherwise the routine waits until the single
			// view-only choice sets the flag.
			bool viewOnlyModeDecisionRecieved = string.IsNullOrEmpty(tuple.warning);
			if (!viewOnlyModeDecisionRecieved)
			{
				InterruptionViewParams interruptionViewParams = default(InterruptionViewParams);
				interruptionViewParams.iconType = IconTypeEnum.Confirmation;
				interruptionViewParams.DecisionTitle1 = tuple.decisionMsg;
				interruptionViewParams.DecisionReaction1 = delegate
				{
					viewOnlyModeDecisionRecieved = true;
				};
				InterruptionViewParams details = interruptionViewParams;
				aux.Trace.Instance.Confirmation(tuple.warning, details);
			}
			while (!viewOnlyModeDecisionRecieved)
			{
				yield return 0f;
			}
			// Waits until the connection state is known; null means it has not been checked yet.
			while (!Web.IsConnected.HasValue)
			{
				yield return 0f;
			}
			float progressOffset = 0.1f;
			float progressScale;
			int usedRevision = revision;
			// Only a latest-revision open runs the checker, in the band 0.1 to 0.25. If no sync is
			// needed, the sync below uses the revision already on disk. Example: local revision 7,
			// cloud revision 9, and the user answers No, so usedRevision is 7.
			if (revision == -1)
			{
				SynchronizationCheckerProcess synchronizationChecker = new SynchronizationCheckerProcess(reference, revision);
				IEnumerator checkerActivation = synchronizationChecker.Activate();
				progressScale = 0.25f - progressOffset;
				while (checkerActivation.MoveNext())
				{
					DetailInformation = synchronizationChecker.Details;
					yield return progressOffset + synchronizationChecker.Progress * progressScale;
				}
				if (!synchronizationChecker.DoesNeedSynchronization)
				{
					usedRevision = synchronizationChecker.revision;
				}
			}
			progressOffset = 0.25f;
			// On iPhone, a latest-revision open of a project on local storage also downloads the
			// full cache, so its sync band starts at 0.35 instead of 0.25.
			bool updateProject = UnityEngine.Application.platform == RuntimePlatform.IPhonePlayer && revision == -1 && reference.IsLocalStorage;
			if (updateProject)
			{
				progressOffset = 0.35f;
			}
			try
			{
				// When SyncV4 returns null, the loop is skipped and the result counts as OK.
				RevisionControl revisionControl = Singleton<RevisionControl>.Instance.SyncV4(null, reference, usedRevision, true);
				progressScale = 0.75f - progressOffset;
				while (revisionControl != null && !revisionControl.Done)
				{
					UpdateProgress();
					yield return progressOffset + revisionControl.Progress * progressScale;
				}
				OperationResult = ((revisionControl != null) ? revisionControl.Result : amazon.lib.ResultInfo.Ok);
				Debug.Log("Sync project result: " + OperationResult);
				bool isSyncError = false;
				// An undefined revision, with no synced project, a latest-revision request and a
				// local file, falls back to opening that local file; any other undefined revision
				// is an error.
				if (OperationResult.res == Result.UndefinedRevision)
				{
					if ((Singleton<RevisionControl>.Instance.Project == null) && (revision == -1) && (!string.IsNullOrEmpty(reference.FilePath)))
					{
						try
						{
							Singleton<RevisionControl>.Instance.Project = amazon.lib.RevisionControl.OpenProject(reference);
						}
						catch (Exception ex)
						{
							Debug.LogException(ex);
							aux.Trace.Error(NetworkHelper.ToMessage(Result.NetworkError, ex.Message));
							isSyncError = true;
						}
					}
					else
					{
						// Braces in the info text are doubled so that a format call treats them as
						// literal text.
						string warning = OperationResult.info.Replace("{", "{{").Replace("}", "}}");
						aux.Trace.Error(NetworkHelper.ToMessage(OperationResult.res, warning));
						isSyncError = true;
					}
				}
				else if ((OperationResult.res == Result.EncNeedLogin) || (OperationResult.res == Result.EncNotLogined))
				{
					aux.Trace.Error(NetworkHelper.ToMessage(OperationResult.res));
					isSyncError = true;
				}
				else if (OperationResult.res == Result.Cancel)
				{
					isSyncError = true;
				}
				else if (OperationResult.res == Result.NoAccess)
				{
					aux.Trace.Confirmation(NetworkHelper.ToMessage(OperationResult.res), UserText.openLocalCopy, UserText.Cancel);
					isSyncError = true;
				}
				else if (OperationResult.res == Result.NetworkError)
				{
					string warning2 = OperationResult.info.Replace("{", "{{").Replace("}", "}}");
					aux.Trace.Confirmation(NetworkHelper.ToMessage(OperationResult.res, warning2), UserText.TryAgain, UserText.Cancel);
					isSyncError = true;
				}
				else if (OperationResult.res == Result.GateProjectNotFound)
				{
					// For a missing cloud project, the user can make a local copy and open it, or
					// delete the local copy; with a specific revision no error is raised here.
					if (revision == -1)
					{
						Action<bool> action = delegate(bool makeLocal)
						{
							if (makeLocal)
							{
								// Started a frame later through runProcessWithDelay, outside the
								// confirmation callback.
								StartCoroutine(runProcessWithDelay(delegate
								{
									MakeLocalCopyAndOpen(lastDescriptor.reference);
								}));
							}
							else
							{
								amazon.lib.RevisionControl.DeleteCaches(lastDescriptor.reference ?? ProjectDesctriptor.EmptyReference);
							}
						};
						aux.Trace.Confirmation(NetworkHelper.ToMessage(OperationResult.res), UserText.makeLocalAndOpen, UserText.deleteLocalCopy, action);
						isSyncError = true;
					}
				}
				else if (OperationResult.res == Result.ChangelogClearedContent)
				{
					string warning3 = OperationResult.info.Replace("{", "{{").Replace("}", "}}");
					aux.Trace.Confirmation(NetworkHelper.ToMessage(OperationResult.res, warning3), UserText.deleteLocalCopy, UserText.Cancel);
					isSyncError = true;
				}
				else if (OperationResult.res == Result.FileAccessDenied)
				{
					string warning4 = OperationResult.info.Replace("{", "{{").Replace("}", "}}");
					string text = NetworkHelper.ToMessage(OperationResult.res, ProjectTitle, reference.LocalStoragePath, warning4);
					// Denied file access is handled per platform. On iPhone without the Windows
					// link the local copy is tried, and with the link the PC app is asked to
					// choose a folder. Android and macOS only show the error; other platforms
					// offer to specify a different path.
					if (UnityEngine.Application.platform == RuntimePlatform.IPhonePlayer)
					{
						if (!Ipad2WindowsLink.IsConnected)
						{
							// Without a local file, or for a specific revision, there is no local
							// copy to fall back to.
							if (string.IsNullOrEmpty(reference.FilePath) || revision != -1)
							{
								aux.Trace.Error(text, UserText.OK);
								isSyncError = true;
							}
							else
							{
								try
								{
									// The folder check is skipped for this one update and restored
									// in finally, even if the update throws.
									Ipad2WindowsLink.SkipCheckLocalStorageFolder = true;
									Singleton<RevisionControl>.Instance.Project = amazon.lib.RevisionControl.Update(reference, out ResultInfo resInfo, out bool projectUpdated, false, revision, null, true);
									if (!resInfo.IsOk)
									{
										aux.Trace.Error(text, UserText.OK);
										isSyncError = true;
									}
									else
									{
										// A successful local update replaces the full-cache
										// download later in this routine.
										updateProject = false;
										ralveto.Project project = Singleton<RevisionControl>.Instance.Project;
										int localRevNumber = project.ParamAsInt(ProjectParamType.LocalRevNumber);
										int lastViewerRevNumber = project.Prj4_QueryLastRevisionNumber(ProjectBranchType.viewer);
										// The device revision is the lower of the local and last
										// viewer revisions. Example: local 12 and viewer 10 give
										// 10, and a cloud revision of 11 then shows the outdated
										// warning.
										int deviceRevNumber = ((localRevNumber >= lastViewerRevNumber) ? lastViewerRevNumber : localRevNumber);
										amazon.lib.RevisionControl.GetProjectInfo(reference, out ClouderProjectInfo info);
										if ((info != null) && (deviceRevNumber < info.revision.number))
										{
											aux.Trace.Warning(UserText.GetLocalizedString("The project on this iPad is outdated. It is recommended that you download the latest version of the project from the shared location through the PC app."));
										}
									}
								}
								finally
								{
									Ipad2WindowsLink.SkipCheckLocalStorageFolder = false;
								}
							}
						}
						else
						{
							aux.Trace.Error(UserText.GetLocalizedString("Can't connect to the project. Please refer to PC app for instructions"), UserText.Cancel);
							IpadSelectLocalStoragePathStart(ProjectTitle, reference.LocalStoragePath);
							isSyncError = true;
						}
					}
					else if (UnityEngine.Application.platform == RuntimePlatform.Android || UnityEngine.Application.platform == RuntimePlatform.OSXPlayer)
					{
						aux.Trace.Error(text, UserText.OK);
						isSyncError = true;
					}
					else
					{
						aux.Trace.Confirmation(text, UserText.specifyDifferentPath, UserText.Cancel);
						isSyncError = true;
					}
				}
				else if (OperationResult.res == Result.EncNeedRelogin)
				{
					string warning5 = OperationResult.info.Replace("{", "{{").Replace("}", "}}");
					aux.Trace.Confirmation(NetworkHelper.ToMessage(OperationResult.res, warning5), UserText.openLocalCopy, UserText.Cancel);
					isSyncError = true;
				}
				else if (OperationResult.res == Result.StorageChangelogDifferenceChecksum)
				{
					aux.Trace.Error(OperationResult.info);
					isSyncError = true;
				}
				else if ((OperationResult.res != Result.OK && OperationResult.res != Result.Conflict && OperationResult.res != Result.CanceledByUser) || (OperationResult.res == Result.CanceledByUser && revision == -1))
				{
					string warning6 = OperationResult.info.Replace("{", "{{").Replace("}", "}}");
					string errorMessage = NetworkHelper.ToMessage(OperationResult.res, warning6);
					if (!string.IsNullOrEmpty(amazon.lib.RevisionControl.StackTrace))
					{
						Debug.LogErrorFormat("Error: {0}, stack trace:\n{1}", errorMessage, amazon.lib.RevisionControl.StackTrace);
					}
					aux.Trace.Error(errorMessage);
					isSyncError = true;
				}
				// On error the project held by RevisionControl is disposed, and the finally below
				// then disposes the sync itself.
				if (isSyncError)
				{
					DisposeResources();
					yield break;
				}
			}
			finally
			{
				// Runs on every exit from the try, including the yield breaks above, so the sync
				// request is released.
				Singleton<RevisionControl>.Instance.Dispose();
			}
			progressOffset = 0.75f;
			yield return progressOffset;
			if (Singleton<RevisionControl>.Instance.Project == null)
			{
				Debug.Log("After Sync project == null :((");
				yield break;
			}
			// From here on, the reference is the synced project's, so later messages use its
			// storage path.
			reference = Singleton<RevisionControl>.Instance.Project.GetProjectReference();
			string bucketName = Singleton<RevisionControl>.Instance.Project?.Params.bucketName ?? string.Empty;
			Debug.Log(string.Format("Project id: '{0}' has been synchronized to path: {1}! Updated: {2}, bucket1: {3}", reference.BucketName, reference.FilePath, Singleton<RevisionControl>.Instance.ProjectUpdated, bucketName));
			if (updateProject)
			{
				// Example: the full cache gets 0.75 to 1, with fullCacheScale 0.25.
				float fullCacheOffset = progressOffset;
				float fullCacheScale = 1f - progressOffset;
				bool workerEnded = false;
				LinkPreset loadLinks = null;
				// The project's selected link preset is fetched first; its result replaces
				// OperationResult, and the download runs only when it is OK.
				ProjectHelper.RequestSelectedLoadLinks(Singleton<RevisionControl>.Instance.Project.Params.uuid, delegate(amazon.lib.ResultInfo resInfo, LinkPreset _loadLinks)
				{
					OperationResult = resInfo;
					loadLinks = _loadLinks;
					workerEnded = true;
				});
				while (!workerEnded)
				{
					yield return fullCacheOffset;
				}
				if (OperationResult.IsOk)
				{
					IEnumerable<float> enumerable2 = DownloadFullCache(Singleton<RevisionControl>.Instance.Project, fullCacheOffset, fullCacheScale, loadLinks, true, new CommonSkipContext());
					foreach (float item in enumerable2)
					{
						yield return item;
					}
				}
				// A failed preset request or download disposes the synced project; Cancel ends
				// without a message.
				if (!OperationResult.IsOk)
				{
					Singleton<RevisionControl>.Instance.Project.Dispose();
					Singleton<RevisionControl>.Instance.Project = null;
					if (OperationResult.res != Result.Cancel)
					{
						aux.Trace.Error(UserText.cantDownloadProjectContent);
					}
					yield break;
				}
				Ipad2WindowsLink.ActionOnProjectLoaded(Singleton<RevisionControl>.Instance.Project.Title);
			}
			// The project is taken out of RevisionControl here, so DisposeResources no longer
			// disposes it and this routine now owns it.
			ralveto.Project project2 = Singleton<RevisionControl>.Instance.Project;
			Singleton<RevisionControl>.Instance.Project = null;
			if (project2 == null)
			{
				yield break;
			}
			// Uses the requested revision, not usedRevision, so -1 selects the latest viewer
			// revision and a specific revision opens read-only.
			SelectRevison(project2, revision);
			// Garbage collection of the project runs only when change operations are allowed and
			// the viewer master enables it.
			if (!LoadedProject.AllChangeOperationsDisabled() && (DorviLin.ViewerMaster.Instance != null) && DorviLin.ViewerMaster.Instance.IsEnableGC())
			{
				project2.Prj4_GC();
			}
			if (!updateProject)
			{
				// Sheet metadata gets half of what is left: (1 - 0.75) * 0.5 = 0.125.
				progressScale = (1f - progressOffset) * 0.5f;
				using (Singleton<RevisionControl>.Instance.RequestSheetsMetaContent(project2, null, null))
				{
					while (!Singleton<RevisionControl>.Instance.Done)
					{
						UpdateProgress();
						yield return progressOffset + progressScale * Singleton<RevisionControl>.Instance.Progress;
					}
				}
				progressOffset += progressScale;
			}
			if (project2.IsExistScene())
			{
				// After an iPhone full-cache download the head scene content is not requested
				// again; headResult stays OK and the scene is built directly.
				ResultInfo headResult = amazon.lib.ResultInfo.Ok;
				if (!updateProject)
				{
					using (Singleton<RevisionControl>.Instance.RequestHeadSceneContent(project2))
					{
						progressScale = 1f - progressOffset;
						while (!Singleton<RevisionControl>.Instance.Done)
						{
							UpdateProgress();
							yield return progressOffset + progressScale * Singleton<RevisionControl>.Instance.Progress;
						}
						headResult = Singleton<RevisionControl>.Instance.Result;
						if (!headResult.IsOk)
						{
							Debug.Log("Download cad files. Error: " + headResult.ToString());
							LoadedProject.CloseIfErrOpenScene(project2);
							if (headResult.res != Result.Cancel)
							{
								string message = UserText.cantDownloadProjectContent;
								// When the sync had reported denied file access, the head-scene
								// error names the project and its storage path instead of the
								// generic text.
								if (OperationResult.res == Result.FileAccessDenied)
								{
									string warning7 = OperationResult.info.Replace("{", "{{").Replace("}", "}}");
									message = NetworkHelper.ToMessage(OperationResult.res, ProjectTitle, reference.LocalStoragePath, warning7);
								}
								aux.Trace.Error(message);
							}
							yield break;
						}
					}
				}
				if (headResult.IsOk)
				{
					ResultInfo resultInfo = openScene(project2);
					if (!resultInfo.IsOk)
					{
						Debug.Log("Open 3D Scene. Error: " + resultInfo.ToString());
						LoadedProject.CloseIfErrOpenScene(project2);
						aux.Trace.Error(string.Format(UserText.ProjectError, resultInfo.info));
						yield break;
					}
				}
			}
			LoadedProject.Instance = project2;
			amazon.lib.RevisionControl.PostStatisticProjectOpen(LoadedProject.Instance);
		}
	}

	/// <summary>
	/// Disposes the project still held by RevisionControl, if any, and clears the slot; projects
	/// already moved out of it are untouched.
	/// </summary>
	private void DisposeResources()
	{
		if (Singleton<RevisionControl>.Instance.Project != null)
		{
			Singleton<RevisionControl>.Instance.Project.Dispose();
			Singleton<RevisionControl>.Instance.Project = null;
		}
	}

	/// <summary>
	/// Downloads everything needed to work offline on a cloud project, without keeping it loaded.
	/// It requires a cloud reference and a last successful connection, and refuses while Buzy is
	/// set. After saveProjectChanges it records the request and runs the private LoadFullCache
	/// routine. The finish returns to the screen that was current when this was called. Returns
	/// true once started.
	/// </summary>
	public bool LoadFullCache(string title, ProjectReference reference, LinkPreset loadLinks = null)
	{
		if (reference == null || !reference.IsCloudProject() || !Web.LastConnected)
		{
			return false;
		}
		string url = ProjectHelper.Uri(reference);
		if (Buzy)
		{
			Debug.LogWarning("Can't load full cache " + url + " while " + ((lastDescriptor.reference == null) ? null : ProjectHelper.Uri(lastDescriptor.reference)) + " is loading!");
			return false;
		}
		// Captured before any screen change, so the finish returns to where the user started.
		ScreensEnum targetScreen = Singleton<FeaturesController>.Instance.CurrentState;
		Buzy = true;

		// Titles are set here rather than before saveProjectChanges, because its finish restores
		// the titles it saved before calling this; retries call RunLoading again.
		void RunLoading()
		{
			ProjectTitle = title;
			OperationTitle = UserText.DownloadingForField;
			OperationResult = amazon.lib.ResultInfo.Ok;
			ProgressScreen.Run(LoadFullCache(reference, loadLinks), OnLoadingError, OnLoadingFinished);
		}

		// On Yes after denied file access, the download reruns, a frame later on iPhone or after a
		// new folder is chosen elsewhere; other results on Yes do nothing. On No, a pending iPad
		// request is cancelled, then a failure returns to the gallery and an OK result stops the
		// running sync.
		void OnLoadingError(UserDecisionEnum decision)
		{
			Debug.Log($"LoadFullCache: decision of loading {lastDescriptor.reference?.BucketName} is: {decision}, OperationResult: {OperationResult}");
			Buzy = false;
			if (decision == UserDecisionEnum.Yes)
			{
				if (OperationResult.res == Result.FileAccessDenied)
				{
					if (UnityEngine.Application.platform == RuntimePlatform.IPhonePlayer)
					{
						StartCoroutine(runProcessWithDelay(delegate
						{
							RunLoading();
						}));
						return;
					}
					SelectLocalStoragePath(delegate
					{
						RunLoading();
					});
				}
			}
			else if (decision == UserDecisionEnum.No)
			{
				if (OperationResult.res == Result.FileAccessDenied && UnityEngine.Application.platform == RuntimePlatform.IPhonePlayer)
				{
					IpadSelectLocalStoragePathCancel();
				}
				if (!OperationResult.IsOk)
				{
					Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.PROJECTS_GALLERY_SCREEN;
					return;
				}
				Singleton<RevisionControl>.Instance.BreakSynchronization();
				breakSynchronization();
			}
		}

		// Passes loadFullCache true, so LoadingHasFinished shows targetScreen.
		void OnLoadingFinished(IEnumerableProcess process)
		{
			if (process != null && process.ExecutionState == ExecutionStateEnum.Terminated)
			{
				Singleton<RevisionControl>.Instance.Dispose();
				DisposeResources();
			}
			LoadingHasFinished(true, targetScreen);
		}

		// Recorded with revision -1, so a retry repeats a latest-revision request.
		saveProjectChanges(delegate
		{
			updateLastReference(reference, -1, title);
			RunLoading();
		});
		return true;
	}

	/// <summary>
	/// Syncs the latest revision in 0.1 to 0.5, then downloads the full cache in 0.5 to 1 and
	/// disposes the project afterwards, so nothing stays loaded. Sync results are grouped much as
	/// in OpenCloud but without fallbacks: each sync failure except Cancel shows a message and ends
	/// the routine.
	/// </summary>
	private IEnumerable<float> LoadFullCache(ProjectReference reference, LinkPreset loadLinks = null)
	{
		if (reference == null || string.IsNullOrEmpty(reference.BucketName))
		{
			yield break;
		}
		while (Singleton<RevisionControl>.Instance.Is_BackgroudUpdateProject())
		{
			yield return 0f;
		}
		LoadedProject.Instance = null;
		while (!Web.IsConnected.HasValue)
		{
			yield return 0f;
		}
		float loadingProgress = 0.1f;
		// The using disposes the sync request on every exit, including the error exits below.
		using (RevisionControl revisionControl = Singleton<RevisionControl>.Instance.SyncV4(null, reference, -1, true))
		{
			float scale = 0.5f - loadingProgress;
			while (!revisionControl.Done)
			{
				UpdateProgress();
				yield return loadingProgress + revisionControl.Progress * scale;
			}
			OperationResult = revisionControl.Result;
			Debug.Log("LoadFullCache Sync project result: " + OperationResult);
			bool isSyncError = false;
			// Unlike in OpenCloud, CanceledByUser is an error here whatever the revision.
			if (OperationResult.res == Result.UndefinedRevision || OperationResult.res == Result.NetworkError || OperationResult.res == Result.ChangelogClearedContent || OperationResult.res == Result.CanceledByUser || OperationResult.res == Result.EncNeedRelogin)
			{
				string warning = OperationResult.info.Replace("{", "{{").Replace("}", "}}");
				aux.Trace.Error(NetworkHelper.ToMessage(OperationResult.res, warning));
				isSyncError = true;
			}
			else if (OperationResult.res == Result.EncNeedLogin || OperationResult.res == Result.EncNotLogined || OperationResult.res == Result.NoAccess || OperationResult.res == Result.GateProjectNotFound)
			{
				aux.Trace.Error(NetworkHelper.ToMessage(OperationResult.res));
				isSyncError = true;
			}
			else if (OperationResult.res == Result.Cancel)
			{
				isSyncError = true;
			}
			else if (OperationResult.res == Result.FileAccessDenied)
			{
				string warning2 = OperationResult.info.Replace("{", "{{").Replace("}", "}}");
				string text = NetworkHelper.ToMessage(OperationResult.res, ProjectTitle, reference.LocalStoragePath, warning2);
				if (UnityEngine.Application.platform == RuntimePlatform.IPhonePlayer)
				{
					if (!Ipad2WindowsLink.IsConnected)
					{
						aux.Trace.Error(text, UserText.OK);
						isSyncError = true;
					}
					else
					{
						aux.Trace.Error(UserText.GetLocalizedString("Can't connect to the project. Please refer to PC app for instructions"), UserText.Cancel);
						IpadSelectLocalStoragePathStart(ProjectTitle, reference.LocalStoragePath);
						isSyncError = true;
					}
				}
				else if (UnityEngine.Application.platform == RuntimePlatform.Android || UnityEngine.Application.platform == RuntimePlatform.OSXPlayer)
				{
					aux.Trace.Error(text, UserText.OK);
					isSyncError = true;
				}
				else
				{
					aux.Trace.Confirmation(text, UserText.specifyDifferentPath, UserText.Cancel);
					isSyncError = true;
				}
			}
			else if (OperationResult.res == Result.StorageChangelogDifferenceChecksum)
			{
				aux.Trace.Error(OperationResult.info);
				isSyncError = true;
			}
			else if (OperationResult.res != Result.OK && OperationResult.res != Result.Conflict)
			{
				string warning3 = OperationResult.info.Replace("{", "{{").Replace("}", "}}");
				string errorMessage = NetworkHelper.ToMessage(OperationResult.res, warning3);
				if (!string.IsNullOrEmpty(amazon.lib.RevisionControl.StackTrace))
				{
					Debug.LogErrorFormat("Error: {0}, stack trace:\n{1}", errorMessage, amazon.lib.RevisionControl.StackTrace);
				}
				aux.Trace.Error(errorMessage);
				isSyncError = true;
			}
			if (isSyncError)
			{
				DisposeResources();
				yield break;
			}
		}
		loadingProgress = 0.5f;
		yield return loadingProgress;
		if (Singleton<RevisionControl>.Instance.Project == null)
		{
			Debug.Log("After Sync project == null :((");
		}
		else
		{
			ralveto.Project project = Singleton<RevisionControl>.Instance.Project;
			// Garbage collection needs the project lock, which is released right after, since this
			// routine does not keep the project.
			bool locked = false;
			if (DorviLin.ViewerMaster.Instance != null)
			{
				locked = DorviLin.ViewerMaster.Instance.LoadedProjectLock(project, false);
			}
			if (locked)
			{
				if (DorviLin.ViewerMaster.Instance != null && DorviLin.ViewerMaster.Instance.IsEnableGC(project.GetProjectReference()))
				{
					project.Prj4_GC();
				}
				DorviLin.ViewerMaster.Instance.LoadedProjectUnLock();
			}
			// Example: starting at 0.5 with scale 0.5, content takes 0.5 to 0.675, external files
			// 0.675 to 0.75 and markers 0.75 to 0.975.
			IEnumerable<float> enumerable = DownloadFullCache(Singleton<RevisionControl>.Instance.Project, loadingProgress, 1f - loadingProgress, loadLinks, true, new CommonSkipContext());
			foreach (float item in enumerable)
			{
				yield return item;
			}
			// The downloaded project is disposed whatever the outcome; the download result stays
			// in OperationResult.
			DisposeResources();
			if (!OperationResult.IsOk && OperationResult.res != Result.Cancel)
			{
				aux.Trace.Error(UserText.cantDownloadProjectContent);
			}
		}
	}

	/// <summary>
	/// The three providers (Procore, Box, Forge) each get a third of the band. For example, with a
	/// scale of 0.15 each one moves progress by 0.05. A failure stops the later providers and is
	/// left in OperationResult.
	/// </summary>
	/// <summary>
	/// The content step of a full cache: every content of the project (documents and scene parts,
	/// so those of any link preset too) through RevisionControl.RequestAllContent, as the project's
	/// export does. The outcome is in OperationResult.
	/// </summary>
	private IEnumerable<float> DownloadProjectContent(ralveto.Project project, float progressOffset, float progressScale, LinkPreset loadLinks = null, SkipContextBase skipContext = null)
	{
		// A skip context supplies the callback that RevisionControl calls per content item, with
		// its result and a continuation taking the choice; without one, no skip callback is
		// passed.
		Action<ralveto.Project, ralveto.Project.IContent, ItemLocation, ResultInfo, Action<bool?>> contentSkipRequest = null;
		if (skipContext != null)
		{
			contentSkipRequest = skipContext.SkipRequest;
		}
		using (Singleton<RevisionControl>.Instance.RequestAllContent(project, contentSkipRequest, false))
		{
			while (!Singleton<RevisionControl>.Instance.Done)
			{
				UpdateProgress();
				yield return progressOffset + progressScale * Singleton<RevisionControl>.Instance.Progress;
			}
			// The result is copied into OperationResult before the test, so the caller can read it
			// after the loop.
			if (!(OperationResult = Singleton<RevisionControl>.Instance.Result).IsOk)
			{
				Debug.LogErrorFormat("Download project content. Error: {0}", OperationResult.ToString());
			}
		}
	}

	/// <summary>
	/// Each of the three requests takes its own skip callback type, all from the same skip context.
	/// </summary>
	private IEnumerable<float> DownloadCDEs(ralveto.Project project, float progressOffset, float progressScale, SkipContextBase skipContext = null)
	{
		float localOffset = 0f;
		// localOffset moves up by one third after each request succeeds, so the second request
		// reports from progressOffset + progressScale / 3.
		float localScale = progressScale / 3f;
		Action<ralveto.Project, long?, long?, amazon.lib.Procore.File, amazon.lib.Procore.FileVersion, ResultInfo, Action<bool?>> procoreSkipRequest = null;
		if (skipContext != null)
		{
			procoreSkipRequest = skipContext.SkipRequest;
		}
		using (Singleton<RevisionControl>.Instance.RequestProcoreFilesMAO(project, procoreSkipRequest))
		{
			while (!Singleton<RevisionControl>.Instance.Done)
			{
				UpdateProgress();
				yield return progressOffset + localOffset + localScale * Singleton<RevisionControl>.Instance.Progress;
			}
			if (!(OperationResult = Singleton<RevisionControl>.Instance.Result).IsOk)
			{
				Debug.LogErrorFormat("Download procore files. Error: {0}", OperationResult.ToString());
				yield break;
			}
		}
		localOffset += localScale;
		Action<ralveto.Project, amazon.lib.Box.ItemShort, amazon.lib.Box.FileVersionShort, ResultInfo, Action<bool?>> boxSkipRequest = null;
		if (skipContext != null)
		{
			boxSkipRequest = skipContext.SkipRequest;
		}
		using (Singleton<RevisionControl>.Instance.RequestBoxFilesMAO(project, boxSkipRequest))
		{
			while (!Singleton<RevisionControl>.Instance.Done)
			{
				UpdateProgress();
				yield return progressOffset + localOffset + localScale * Singleton<RevisionControl>.Instance.Progress;
			}
			if (!(OperationResult = Singleton<RevisionControl>.Instance.Result).IsOk)
			{
				Debug.LogErrorFormat("Download box files. Error: {0}", OperationResult.ToString());
				yield break;
			}
		}
		localOffset += localScale;
		Action<ralveto.Project, string, string, amazon.lib.Forge.ItemInfo, amazon.lib.Forge.VersionInfo, ResultInfo, Action<bool?>> forgeSkipRequest = null;
		if (skipContext != null)
		{
			forgeSkipRequest = skipContext.SkipRequest;
		}
		using (Singleton<RevisionControl>.Instance.RequestForgeFilesMAO(project, forgeSkipRequest))
		{
			while (!Singleton<RevisionControl>.Instance.Done)
			{
				UpdateProgress();
				yield return progressOffset + localOffset + localScale * Singleton<RevisionControl>.Instance.Progress;
			}
			if (!(OperationResult = Singleton<RevisionControl>.Instance.Result).IsOk)
			{
				Debug.LogErrorFormat("Download forge files. Error: {0}", OperationResult.ToString());
			}
		}
	}

	/// <summary>
	/// Downloads a project's issue data. It optionally opens the marker project, syncs seven marker
	/// lists, downloads the search-set and appearance-set storages, and exports the marker file.
	/// Each failure leaves its result in OperationResult and ends the routine. Only the export
	/// moves progress across progressScale; the earlier waits report progressOffset.
	/// </summary>
	private IEnumerable<float> DownloadMarkers(ralveto.Project project, float progressOffset, float progressScale, bool loadFullCache = false, SkipContextBase skipContext = null, bool openAndClose = true)
	{
		Action<MarkerAPI, ResultInfo, Action<bool?>> skipStoragesRequest = null;
		Action<MarkerAPI, MarkerAPI.TaskExportFile.Operation, ResultInfo, Action<bool?>> skipRequest = null;
		if (skipContext != null)
		{
			skipStoragesRequest = skipContext.SkipRequest;
			skipRequest = skipContext.SkipRequest;
		}
		ProjectReference projectReference = project.GetProjectReference();
		OperationMarkersErr = new List<vim.Marker>();
		amazon.lib.ResultInfo resultInfo = amazon.lib.ResultInfo.Ok;
		// With openAndClose false the marker project is not opened here, and the export's finish
		// does not close it; dublicate passes false.
		if (openAndClose)
		{
			resultInfo = Singleton<RevisionControl>.Instance.MarkesrApi_OpenProject(projectReference, project);
		}
		System.Action<MarkerAPI, ResultInfo, List<vim.Marker>> finish;
		// A failed open ends the routine without syncing; the result reaches the caller through
		// OperationResult.
		if (resultInfo.res != Result.OK)
		{
			Debug.LogWarning($"Can't open markers for: {projectReference}, result: {resultInfo}");
			OperationResult = resultInfo;
		}
		else
		{
			bool breakIssuesExport = false;
			bool workerEnded = false;
			ProgressAsync progress = null;
			// Called by breakSynchronization. Until the first ProgressAsync is created after the
			// list syncs, it only raises a flag checked during those syncs; afterwards it cancels
			// whichever ProgressAsync the variable holds.
			doBreakSynchronization = delegate
			{
				if (progress != null)
				{
					progress.CancelRequest();
				}
				else
				{
					breakIssuesExport = true;
				}
			};
			vim.Marker.api.SyncList();
			vim.Marker.api.Presets.SyncList(null);
			vim.Marker.api.FilterPresets.SyncList(null);
			vim.Marker.api.SearchSets.SyncList(null);
			vim.Marker.api.FavoriteAttribs.SyncList(null);
			vim.Marker.api.LinkPresets.SyncList(null);
			vim.Marker.api.AppearSets.SyncList(null);
			// Waits until all seven list syncs finish; a break request during the wait ends the
			// routine with Cancel.
			while (vim.Marker.api.IsSyncingList() || vim.Marker.api.Presets.IsSyncingList() || vim.Marker.api.FilterPresets.IsSyncingList() || vim.Marker.api.SearchSets.IsSyncingList() || vim.Marker.api.FavoriteAttribs.IsSyncingList() || vim.Marker.api.LinkPresets.IsSyncingList() || vim.Marker.api.AppearSets.IsSyncingList())
			{
				if (breakIssuesExport)
				{
					OperationResult = new ResultInfo(Result.Cancel);
					doBreakSynchronization = null;
					yield break;
				}
				yield return progressOffset;
			}
			progress = new ProgressAsync(delegate
			{
			}, true);
			vim.Marker.api.SearchSets.RequestDownloadAllStorages(skipStoragesRequest, progress, delegate(ResultInfo res)
			{
				OperationResult = res;
				workerEnded = true;
			});
			while (!workerEnded)
			{
				yield return progressOffset;
			}
			if (!OperationResult.IsOk)
			{
				doBreakSynchronization = null;
				yield break;
			}
			// workerEnded is reset and a new ProgressAsync created for each request, since each
			// request completes through its own callback.
			workerEnded = false;
			progress = new ProgressAsync(delegate
			{
			}, true);
			vim.Marker.api.AppearSets.RequestDownloadAllStorages(skipStoragesRequest, progress, delegate(ResultInfo res)
			{
				OperationResult = res;
				workerEnded = true;
			});
			while (!workerEnded)
			{
				yield return progressOffset;
			}
			if (!OperationResult.IsOk)
			{
				doBreakSynchronization = null;
				yield break;
			}
			workerEnded = false;
			progress = new ProgressAsync(delegate
			{
			}, true);
			// The export's finish closes the marker project only if this call opened it, then
			// records the result and the error markers.
			finish = delegate(MarkerAPI api, ResultInfo info, List<vim.Marker> markers_err)
			{
				Debug.Log($"SyncMarkers. finish result: {info}");
				if (openAndClose)
				{
					vim.Marker.api.CloseProject();
				}
				OperationResult = info;
				OperationMarkersErr = markers_err;
				workerEnded = true;
			};
			vim.Marker.api.RequestExportFile(finish, null, null, asUpdateBCF: false, loadFullCache, null, skipRequest, progress);
			while (!workerEnded)
			{
				// The detail line is set on every step, so the markers text with its animated dots
				// replaces any earlier byte-count text.
				DetailInformation = Information(LoadingStepEnum.UpdateMarkers, 0L, 0L);
				yield return progressOffset + progressScale * progress.Get();
			}
			// Once installed, the cancel hook is cleared on every exit from this branch.
			doBreakSynchronization = null;
		}
	}

	/// <summary>
	/// Chains the full offline download: project content takes 35% of the band, external files 15%
	/// and markers 45%, while a full-text index for cached sheets is built alongside the markers. A
	/// failure in the content or external-file step ends the routine before later steps run. Every
	/// step works on the project held by RevisionControl, which is also what both callers pass as
	/// project.
	/// </summary>
	private IEnumerable<float> DownloadFullCache(ralveto.Project project, float progressOffset, float progressScale, LinkPreset loadLinks = null, bool marekersOpenAndClose = true, SkipContextBase skipContext = null)
	{
		ralveto.Project prj = Singleton<RevisionControl>.Instance.Project;
		IEnumerable<float> enumerable = DownloadProjectContent(prj, progressOffset, 0.35f * progressScale, loadLinks, skipContext);
		foreach (float item in enumerable)
		{
			yield return item;
		}
		if (!OperationResult.IsOk)
		{
			yield break;
		}
		// Example: offset 0.75 and scale 0.25 give content 0.75 to 0.8375, external files 0.8375
		// to 0.875 and markers 0.875 to 0.9875.
		progressOffset += 0.35f * progressScale;
		foreach (float item2 in DownloadCDEs(prj, progressOffset, 0.15f * progressScale, skipContext))
		{
			string progressMsg;
			// The external-file requests publish a progress message; when one is present it
			// replaces the detail line, which is cleared after the step.
			if ((progressMsg = Singleton<RevisionControl>.Instance.ProgressMsg) != null)
			{
				DetailInformation = progressMsg;
			}
			yield return item2;
		}
		DetailInformation = null;
		if (!OperationResult.IsOk)
		{
			yield break;
		}
		progressOffset += 0.15f * progressScale;
		// The index task starts before the marker download and runs alongside it; its progress
		// value is added, unscaled, to every marker step and to the waiting steps after.
		SimpleProgress maoFtsUpdateProgress = new SimpleProgress(0.05f);
		Task generateFtsDataTask = FtsManager.Instance.GenerateFtsDataForCachedBoxSheets(prj, maoFtsUpdateProgress);
		IEnumerable<float> enumerable2 = DownloadMarkers(prj, progressOffset, 0.45f * progressScale, loadFullCache: true, skipContext, marekersOpenAndClose);
		foreach (float item3 in enumerable2)
		{
			yield return item3 + maoFtsUpdateProgress.Value;
		}
		progressOffset += 0.45f * progressScale;
		// The routine does not end until the index task has completed, whatever the marker result.
		while (!generateFtsDataTask.IsCompleted)
		{
			yield return progressOffset + maoFtsUpdateProgress.Value;
		}
		// The full-cache date is stamped only when the marker step, the last one to set
		// OperationResult, succeeded.
		if (OperationResult.IsOk)
		{
			Singleton<RevisionControl>.Instance.Project.LastDateLoadFullCache = DateTime.Now;
		}
	}

	/// <summary>
	/// Builds the 3D scene for a project; a project without a scene returns NotFound without
	/// creating a builder.
	/// </summary>
	public ResultInfo openScene(ralveto.Project project)
	{
		if (!project.IsExistScene())
		{
			return new ResultInfo(Result.NotFound);
		}
		SceneBuilder sceneBuilder = new SceneBuilder();
		return sceneBuilder.Open(project);
	}

	/// <summary>
	/// Loads the scene of the current scene builder asynchronously. For a first load it marks the
	/// loader as Loading, frees unused assets, loads, applies the home viewpoint and home
	/// appearance set, and centres the orbit pivot; an already loaded scene is only reloaded.
	/// Failures are stored in OperationResult and shown, and the loader is reset to NotLoaded if
	/// this call had set Loading.
	/// </summary>
	public async Task<ResultInfo> LoadSceneAsync(bool saveHeadsLoadStateForProject, ProgressAsyncInterface progress)
	{
		bool sceneLoaded = SceneBuilder.Instance != null;
		if (!sceneLoaded)
		{
			SceneLoader.Instance.SceneState = SceneLoader.StateEnum.Loading;
		}
		// Undoes the Loading state only if this call set it, so a failed reload leaves the
		// existing state alone.
		System.Action breakAction = delegate
		{
			if (!sceneLoaded)
			{
				SceneLoader.Instance.SceneState = SceneLoader.StateEnum.NotLoaded;
			}
		};
		SceneBuilder sceneBuilder = SceneBuilder.Handle;
		if (sceneBuilder == null)
		{
			aux.Trace.Error(UserText.noSceneInProject2);
			breakAction();
			return new ResultInfo(Result.NotFound);
		}
		// Before a first load, unused assets are unloaded and the garbage collector runs twice,
		// with a yield after each.
		if (!sceneLoaded)
		{
			AsyncOperation op = Resources.UnloadUnusedAssets();
			while (!op.isDone)
			{
				await Task.Yield();
			}
			GC.Collect();
			await Task.Yield();
			GC.Collect();
			await Task.Yield();
		}
		ProgressAsyncChildSet progressLoad = new ProgressAsyncChildSet(null, false);
		// Attached to progress with the range 0 to 0.8 on a first load, or 0 to 1 on a reload; the
		// viewpoint steps below then set 0.9 and 0.95.
		progressLoad.SetParent(progress, 0f, sceneLoaded ? 1f : 0.8f);
		ResultInfo resInfo;
		SceneBuilder.AproximateUseResources resources = default(SceneBuilder.AproximateUseResources);
		try
		{
			(resInfo, resources) = await sceneBuilder.LoadAsync(saveHeadsLoadStateForProject, progressLoad);
		}
		catch (Exception ex)
		{
			Log.Write(ex.ToString());
			resInfo = new ResultInfo(Result.Exception, ex.Message, ex);
		}
		progressLoad.SetParent(null, 0f, 1f);
		if (!resInfo.IsOk)
		{
			OperationResult = resInfo;
			SceneBuilder.AproximateUseResources.StateEnum state = resources.State;
			// A link-limit failure whose resource state is not the enum's zero value gets the
			// reduce-links message; other failures go through showOperationResult.
			if (resInfo.res == Result.GateLinksProjectsLimited && state != 0)
			{
				aux.Trace.Error(UserText.reduceNumberSelectedLinks);
			}
			else
			{
				showOperationResult();
			}
			Debug.LogErrorFormat("Load scene. Error: {0}, Resources: {1}", resInfo.ToString(), state);
			breakAction();
			return resInfo;
		}
		if (!sceneLoaded)
		{
			sceneBuilder.CheckCameraEnable = false;
			Scene.vimRoot.ViewpointsManager.LoadViewpointDescriptors();
			// Waits while the appearance-set and search-set lists are still syncing, since the
			// home appearance set is read from them; a cancel request ends the wait.
			while (!progress.isCancelRequest() && (vim.Marker.api.AppearSets.IsSyncingList() || vim.Marker.api.SearchSets.IsSyncingList()))
			{
				await Task.Yield();
			}
			if (!progress.isCancelRequest())
			{
				// A cancel request on progress is turned into a token cancel for the viewpoint and
				// appearance steps; each listener is removed once its step ends.
				CancellationTokenSource cancelSource = new CancellationTokenSource();
				System.Action cancelListener = delegate
				{
					cancelSource.Cancel();
				};
				progress.AddCancelRequestListener(cancelListener);
				AppearSet homeAT = vim.Marker.api.AppearSets.GetLoaded(vim.Marker.api.AppearSets.GetHomeGuid());
				resInfo = await Scene.vimRoot.ViewpointsManager.ApplyHomeViewPointAsync(cancelSource.Token, homeAT == null);
				progress.set(0.9f);
				SetOrbitPointToTheCenter();
				if (!progress.isCancelRequest() && homeAT != null)
				{
					SceneBuilder.GetVisualOpsResult visual_ops_result = await SceneBuilder.Instance.GetVisualOpsFromAppearSet(cancelSource.Token, homeAT);
					if (visual_ops_result.resInfo.IsOk)
					{
						SceneBuilder.TreeModelCancelToken setVisualCancelToken = new SceneBuilder.TreeModelCancelToken();
						System.Action setVisualCancelListener = delegate
						{
							if (SceneBuilder.Instance != null && SceneBuilder.Instance.TreeModel != null)
							{
								((SceneBuilder.ISceneProps)SceneBuilder.Instance.TreeModel).Cancel(setVisualCancelToken);
							}
						};
						progress.AddCancelRequestListener(setVisualCancelListener);
						await SceneBuilder.Instance.TreeModel.SetVisualOperationsAsync(visual_ops_result.visual_operations, setVisualCancelToken, 0.0);
						progress.RemCancelRequestListener(setVisualCancelListener);
					}
				}
				progress.RemCancelRequestListener(cancelListener);
				// The two one-second delays hold the progress screen at 0.9 and then 0.95 before
				// the state becomes Loaded.
				await Task.Delay(1000);
				progress.set(0.95f);
				await Task.Delay(1000);
			}
			sceneBuilder.CheckCameraEnable = true;
		}
		// Reached on success and also after a cancel, so a cancelled first load still ends in the
		// Loaded state.
		SceneLoader.Instance.SceneState = SceneLoader.StateEnum.Loaded;
		return resInfo;
	}

	/// <summary>
	/// Moves the navigation pivot to the centre of the visible objects' bounding box, or to the
	/// origin when there is none. Example: min (0, 0, 0) and max (10, 4, 2) give (5, 2, 1).
	/// </summary>
	private void SetOrbitPointToTheCenter()
	{
		Vector3 zero = Vector3.zero;
		if (CameraHelper.GetVisibleObjectsAABB(out var outMin, out var outMax))
		{
			zero = (outMax + outMin) / 2f;
		}
		if (Scene.vimRoot != null)
		{
			Scene.vimRoot.navigatePivot = zero;
		}
		else
		{
			Debug.LogError("vimroot is null");
		}
	}

	/// <summary>
	/// Coroutine form of LoadSceneAsync for ProgressScreen: waits for a background update, then
	/// yields progress.Get() until the task completes. The task's result is not returned here;
	/// LoadSceneAsync stores failures in OperationResult itself.
	/// </summary>
	public IEnumerable<float> LoadScene(bool saveHeadsLoadStateForProject, ProgressAsyncInterface progress)
	{
		while (Singleton<RevisionControl>.Instance.Is_BackgroudUpdateProject())
		{
			yield return 0f;
		}
		Task<amazon.lib.ResultInfo> task = LoadSceneAsync(saveHeadsLoadStateForProject, progress);
		while (!task.IsCompleted)
		{
			yield return progress.Get();
		}
	}

	/// <summary>
	/// Shows the stored result. Denied file access is shown with the project title and the storage
	/// path of projectRef (empty when none is given). Any other result except OK, Conflict,
	/// CanceledByUser and Cancel is shown as an error; those four are silent.
	/// </summary>
	public void showOperationResult(ProjectReference projectRef = null)
	{
		Debug.Log("ProjectOpener.OperationResult: " + OperationResult);
		if (OperationResult.res == Result.FileAccessDenied)
		{
			string text = OperationResult.info.Replace("{", "{{").Replace("}", "}}");
			aux.Trace.Error(NetworkHelper.ToMessage(OperationResult.res, ProjectTitle, projectRef?.LocalStoragePath ?? "", text));
			return;
		}
		if (OperationResult.res != Result.OK && OperationResult.res != Result.Conflict && OperationResult.res != Result.CanceledByUser && OperationResult.res != Result.Cancel)
		{
			string escapedInfo = OperationResult.info.Replace("{", "{{").Replace("}", "}}");
			string errorMessage = NetworkHelper.ToMessage(OperationResult.res, escapedInfo);
			if (!string.IsNullOrEmpty(amazon.lib.RevisionControl.StackTrace))
			{
				Debug.LogErrorFormat("Error: {0}, stack trace:\n{1}", errorMessage, amazon.lib.RevisionControl.StackTrace);
			}
			aux.Trace.Error(errorMessage);
		}
	}

	/// <summary>
	/// Public wrapper around saveProjectChanges that holds Buzy while it runs; while another
	/// operation runs, onFinish is called at once without saving.
	/// </summary>
	public void TrySaveProjectChanges(System.Action onFinish)
	{
		if (Buzy)
		{
			Debug.LogWarning("Can't do 'TrySaveProjectChanges' while " + ((lastDescriptor.reference == null) ? null : ProjectHelper.Uri(lastDescriptor.reference)) + " is loading!");
			onFinish?.Invoke();
			return;
		}
		Buzy = true;
		saveProjectChanges(delegate
		{
			Buzy = false;
			if (onFinish != null)
			{
				onFinish();
			}
		});
	}

	/// <summary>
	/// Offers to sync the loaded project before it is replaced or closed. It requires Buzy and
	/// calls onFinish in every case, after restoring the progress titles it found on entry. A save
	/// is offered for unsynced viewer-branch changes of a connected cloud project, or for clash
	/// tests to relinquish, but never while the host database is locked. Accepting runs SyncLoaded
	/// with relinquishing; skipping just finishes.
	/// </summary>
	private void saveProjectChanges(System.Action onFinish)
	{
		using (LogStopwatch.New("saveProjectChanges"))
		{
			// Without Buzy the caller does not hold the progress screen, so the save is refused,
			// but onFinish still runs.
			if (!Buzy)
			{
				Debug.LogError("Can't saveProjectChanges while ProjectOpener is not Buzy");
				if (onFinish != null)
				{
					onFinish();
				}
				return;
			}
			DetailInformation = string.Empty;
			string savedProjectTitle = ProjectTitle;
			string savedOperation = OperationTitle;
			Debug.Log("ProjectOpener.save operation: " + ProjectTitle + " " + OperationTitle);
			// Single exit used by every path; a terminated save also stops the sync and the
			// running step.
			System.Action<IEnumerableProcess> final = delegate(IEnumerableProcess proc)
			{
				if (proc != null && proc.ExecutionState == ExecutionStateEnum.Terminated)
				{
					Singleton<RevisionControl>.Instance.BreakSynchronization();
					breakSynchronization();
				}
				Debug.Log("ProjectOpener.restore operation: " + savedProjectTitle + " " + savedOperation);
				ProjectTitle = savedProjectTitle;
				OperationTitle = savedOperation;
				if (onFinish != null)
				{
					onFinish();
				}
			};
			if (LoadedProject.Instance == null)
			{
				final(null);
				return;
			}
			Debug.Log("ProjectOpener.SaveProjectChanges?");
			bool hasProjectChanges = !LoadedProject.Instance.IsLocal && Web.IsConnected == true && LoadedProject.Instance.IsViewerBranchChanged();
			List<ClashTestDataWrapper> allTestsToRelinquish = ClashTestsManager.Instance.GetAllTestsToRelinquish();
			// A null list from the clash manager counts as no tests.
			bool hasClashTestsChanges = (allTestsToRelinquish?.Count ?? 0) > 0;
			bool offerSave = hasProjectChanges || hasClashTestsChanges;
			if (DorviLin.ViewerMaster.Instance.IsLockHostDB)
			{
				offerSave = false;
			}
			if (offerSave)
			{
				Action<bool> action = delegate(bool saveChanges)
				{
					Debug.Log("ProjectOpener.saveChanges: " + saveChanges);
					if (saveChanges)
					{
						Action<UserDecisionEnum> errorHandless = delegate(UserDecisionEnum result)
						{
							Debug.Log(string.Concat("SaveProjectChanges, OnErrorHandler result: ", result, " OperationResult: ", OperationResult.ToString()));
							if (OperationResult.IsOk)
							{
								Singleton<RevisionControl>.Instance.BreakSynchronization();
								breakSynchronization();
							}
						};
						LoadedProject.Instance.Prj4_DocumentCacheBeforeCloseProject();
						ProgressScreen.Run(SyncLoaded(relinquishClashTests: true), errorHandless, final);
						// Titles are set after Run; final later restores the titles saved on
						// entry.
						OperationTitle = UserText.OperationCloudSaveProjetChanges;
						ProjectTitle = LoadedProject.Instance.Title;
					}
					else
					{
						final(null);
					}
				};
				var (item, item2) = GetQuestionSyncProjectRelinquishTests(LoadedProject.Instance.Title, hasProjectChanges, allTestsToRelinquish?.Count ?? 0);
				aux.Trace.Confirmation(item, item2, UserText.Skip, action);
			}
			else
			{
				Debug.Log("ProjectOpener.noChnages");
				final(null);
			}
		}
	}

	/// <summary>
	/// Chooses the confirmation text and button. Both kinds of change give the sync-and-relinquish
	/// pair with the test count; project changes alone give the save question, and tests alone the
	/// relinquish question. Called with neither, it logs an error and falls back to the plain save
	/// question.
	/// </summary>
	public static (string question, string actionName) GetQuestionSyncProjectRelinquishTests(string projectName, bool hasProjectChanges, int clashTestsCount)
	{
		if (hasProjectChanges && clashTestsCount > 0)
		{
			return (question: string.Format(UserText.QuestionSaveChangesRelinquishProjectTests, projectName, clashTestsCount), actionName: string.Format(UserText.SyncAndRelinquish, clashTestsCount));
		}
		if (hasProjectChanges)
		{
			return (question: string.Format(UserText.QuestionSaveProjetChanges, projectName), actionName: UserText.SyncLocalChanges);
		}
		if (clashTestsCount > 0)
		{
			return (question: string.Format(UserText.QuestionRelinquishProjectTests, projectName, clashTestsCount), actionName: string.Format(UserText.RelinquishNTests, clashTestsCount));
		}
		Debug.LogError("Exception:GetQuestionSyncProjectRelinquishTests  unexpected state");
		return (question: string.Format(UserText.QuestionSaveProjetChanges, projectName), actionName: UserText.SyncLocalChanges);
	}

	/// <summary>
	/// Syncs the loaded project with the cloud. It checks the rights for local changes and, if the
	/// check fails, asks and rolls them back; it can relinquish clash tests; then it syncs the
	/// latest revision. Finally it fetches sheet metadata and head scene content, or, for an iPhone
	/// local-storage project with updates active, the full project content. Document actions sleep
	/// from the sync onward, and every exit after that wakes them with the rollback flag.
	/// </summary>
	private IEnumerable<float> SyncLoaded(bool relinquishClashTests)
	{
		while (Singleton<RevisionControl>.Instance.Is_BackgroudUpdateProject())
		{
			yield return 0f;
		}
		OperationResult = amazon.lib.ResultInfo.Ok;
		bool rollback = false;
		using (Singleton<RevisionControl>.Instance.RightChangesCheck(LoadedProject.Instance))
		{
			while (!Singleton<RevisionControl>.Instance.Done)
			{
				UpdateProgress();
				yield return Singleton<RevisionControl>.Instance.Progress;
			}
			OperationResult = Singleton<RevisionControl>.Instance.Result;
			// A false check result means the changes must be rolled back before the sync.
			rollback = !Singleton<RevisionControl>.Instance.RightChangesCheckResult;
		}
		if (!OperationResult.IsOk)
		{
			showOperationResult();
			yield break;
		}
		if (rollback)
		{
			Action<bool> approveHandless = delegate(bool yes)
			{
				if (!yes)
				{
					OperationResult = new amazon.lib.ResultInfo(Result.Cancel);
				}
			};
			// While the question is open, a break request also counts as Cancel.
			doBreakSynchronization = delegate
			{
				OperationResult = new amazon.lib.ResultInfo(Result.Cancel);
			};
			aux.Trace.Confirmation(UserText.SyncRightChanges, UserText.SyncAnyway, UserText.Cancel, approveHandless);
			// After one step the answer is read: a No or a break has set Cancel, which ends the
			// routine; anything else rolls the changes back through RightChangesRollback.
			yield return 0f;
			doBreakSynchronization = null;
			if (OperationResult.res == Result.Cancel)
			{
				showOperationResult();
				yield break;
			}
			using (Singleton<RevisionControl>.Instance.RightChangesRollback(LoadedProject.Instance))
			{
				while (!Singleton<RevisionControl>.Instance.Done)
				{
					UpdateProgress();
					yield return Singleton<RevisionControl>.Instance.Progress;
				}
				OperationResult = Singleton<RevisionControl>.Instance.Result;
				if (!OperationResult.IsOk)
				{
					showOperationResult();
					yield break;
				}
			}
		}
		if (relinquishClashTests)
		{
			List<ClashTestDataWrapper> allTestsToRelinquish = ClashTestsManager.Instance.GetAllTestsToRelinquish();
			if ((allTestsToRelinquish?.Count ?? 0) > 0)
			{
				// An open clash test is closed first, after switching the window to clash-test
				// mode.
				if (ClashesAPI.Instance?.CurrentTest != null)
				{
					LSingleton<ClashDetectionWindowController>.Instance.EnterClashTestMode();
					ClashesAPI.Instance.CloseTest();
				}
				Debug.Log($"tests to relinquish: {allTestsToRelinquish.Count}");
				// The operation title is swapped for the relinquish step and restored after it.
				string interrupedOperation = OperationTitle;
				OperationTitle = UserText.ClashDetection_RelinquishTests;
				CancellationTokenSource source = new CancellationTokenSource();
				RefNullable<float> relinquishProgress = new RefNullable<float>(0f);
				Statistics.AddStat(StatActionType.OnRelinquishAllTests, "OnQuit", "true");
				Task task = ClashTestsManager.Instance.RelinquishClashTests(allTestsToRelinquish, relinquishProgress, source.Token);
				while (!task.IsCompleted)
				{
					yield return relinquishProgress.Value;
				}
				OperationTitle = interrupedOperation;
				if (source.IsCancellationRequested)
				{
					showOperationResult();
					yield break;
				}
			}
		}
		float progressOffset = 0f;
		float progressScale = 1f;
		bool loadIpadFullCache = false;
		// Example: the iPhone case syncs in 0 to 0.5 and downloads content in 0.5 to 1; otherwise
		// the sync takes 0 to 0.9, sheet metadata 0.9 to 0.95 and the head scene 0.95 to 1.
		if (UnityEngine.Application.platform == RuntimePlatform.IPhonePlayer && LoadedProject.Instance.GetProjectReference().IsLocalStorage && LoadedProject.IsProjectUpdateActive)
		{
			progressScale = 0.5f;
			loadIpadFullCache = true;
		}
		else
		{
			progressScale = 0.9f;
		}
		LoadedProject.Instance.DocumentActionsSleep();
		using (Singleton<RevisionControl>.Instance.SyncV4(LoadedProject.Instance, LoadedProject.Instance.GetProjectReference(), -1, true))
		{
			while (!Singleton<RevisionControl>.Instance.Done)
			{
				UpdateProgress();
				yield return progressOffset + progressScale * Singleton<RevisionControl>.Instance.Progress;
			}
			OperationResult = Singleton<RevisionControl>.Instance.Result;
			showOperationResult(LoadedProject.Instance.GetProjectReference());
		}
		// The synced project stays loaded, so it is only taken out of RevisionControl, not
		// disposed.
		Singleton<RevisionControl>.Instance.Project = null;
		LoadedProject.Instance.UpdateViewerBranchChanges();
		// On failure the result has already been shown above; only the document actions are woken.
		if (!OperationResult.IsSucceeded)
		{
			LoadedProject.Instance.DocumentActionsWakeup(rollback);
			yield break;
		}
		if (loadIpadFullCache)
		{
			progressOffset += progressScale;
			progressScale = 1f - progressOffset;
			bool workerEnded2 = false;
			LinkPreset loadLinks = null;
			ProjectHelper.RequestSelectedLoadLinks(LoadedProject.Instance.Params.uuid, delegate(amazon.lib.ResultInfo resInfo, LinkPreset _loadLinks)
			{
				OperationResult = resInfo;
				loadLinks = _loadLinks;
				workerEnded2 = true;
			});
			while (!workerEnded2)
			{
				yield return progressOffset;
			}
			if (OperationResult.IsOk)
			{
				foreach (float item in DownloadProjectContent(LoadedProject.Instance, progressOffset, progressScale, loadLinks, new CommonSkipContext()))
				{
					yield return item;
				}
			}
			if (!OperationResult.IsOk)
			{
				Debug.Log($"Download project files. Error: {OperationResult}");
				if (OperationResult.res != Result.Cancel)
				{
					aux.Trace.Error(UserText.cantDownloadProjectContent);
				}
				LoadedProject.Instance.DocumentActionsWakeup(rollback);
				yield break;
			}
		}
		else
		{
			progressOffset += progressScale;
			progressScale = (1f - progressOffset) * 0.5f;
			using (Singleton<RevisionControl>.Instance.RequestSheetsMetaContent(LoadedProject.Instance, null, null))
			{
				while (!Singleton<RevisionControl>.Instance.Done)
				{
					UpdateProgress();
					yield return progressOffset + progressScale * Singleton<RevisionControl>.Instance.Progress;
				}
			}
			progressOffset += progressScale;
			progressScale = 1f - progressOffset;
			using (Singleton<RevisionControl>.Instance.RequestHeadSceneContent(LoadedProject.Instance))
			{
				while (!Singleton<RevisionControl>.Instance.Done)
				{
					UpdateProgress();
					yield return progressOffset + progressScale * Singleton<RevisionControl>.Instance.Progress;
				}
				OperationResult = Singleton<RevisionControl>.Instance.Result;
				if (!OperationResult.IsOk)
				{
					Debug.Log($"Download project files. Error: {OperationResult}");
					if (OperationResult.res != Result.Cancel)
					{
						aux.Trace.Error(UserText.cantDownloadProjectContent);
					}
					LoadedProject.Instance.DocumentActionsWakeup(rollback);
					yield break;
				}
			}
		}
		// User properties are refreshed only when they are open.
		if (LoadedProject.Instance.UserProps.IsOpen)
		{
			LoadedProject.Instance.UserProps.Update();
		}
		LoadedProject.Instance.UpdateViewerBranchChanges();
		LoadedProject.Instance.DocumentActionsWakeup(rollback);
		LoadedProject.FireOnProjectPropertiesWereChanged();
		yield return 1f;
	}

	/// <summary>
	/// Entry for a manual sync. It does nothing when change operations are disabled, warns when the
	/// host database is locked, and asks to open a cloud project when none is loaded. A local
	/// project is uploaded and a cloud project is synced.
	/// </summary>
	public void SyncLoadedProject()
	{
		if (LoadedProject.AllChangeOperationsDisabled())
		{
			return;
		}
		if (DorviLin.ViewerMaster.Instance.IsLockHostDB)
		{
			aux.Trace.Warning(UserText.ErrorProjectIsLocked);
		}
		else if (LoadedProject.Instance == null)
		{
			aux.Trace.Error(UserText.OpenProjectFromCloudFirst);
		}
		else if (LoadedProject.Instance.IsLocal)
		{
			UploadToTheCloud();
		}
		else
		{
			SyncOnTheCloud();
		}
	}

	/// <summary>
	/// A local project has no cloud copy to sync with, so it is handed to the new-project screen
	/// for upload.
	/// </summary>
	private void UploadToTheCloud()
	{
		Singleton<NewProjectScreen>.Instance.ProjectToUpload = LoadedProject.Instance;
		Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.NEW_PROJECT_SCREEN;
	}

	/// <summary>
	/// Runs SyncLoaded without relinquishing clash tests. The finish restores the previous screen,
	/// and if a 3D scene was loaded before and has since been unloaded while its handle remains,
	/// loads it again.
	/// </summary>
	private void SyncOnTheCloud()
	{
		Statistics.AddStat(StatActionType.OnProjectSync);
		string title = LoadedProject.Instance.Title;
		ProjectReference url = LoadedProject.Instance.GetProjectReference();
		Debug.Log("SyncLoadedProject, title: " + title + ", reference: " + url);
		Buzy = true;
		bool sceneLoaded = SceneBuilder.Instance != null;
		System.Action<IEnumerableProcess> final = delegate(IEnumerableProcess proc)
		{
			Debug.Log("SyncLoadedProject, OnFinal");
			if (proc != null && proc.ExecutionState == ExecutionStateEnum.Terminated)
			{
				Singleton<RevisionControl>.Instance.BreakSynchronization();
				breakSynchronization();
			}
			Buzy = false;
			Singleton<FeaturesController>.Instance.RevertState();
			if (sceneLoaded && SceneBuilder.Instance == null && SceneBuilder.Handle != null)
			{
				Scene3DHelper.LoadTheSceneIfNotLoaded(null, true);
			}
		};
		Action<UserDecisionEnum> errorHandler = delegate(UserDecisionEnum result)
		{
			Debug.Log(string.Concat("SyncLoadedProject, OnErrorHandler result: ", result, " OperationResult: ", OperationResult.ToString()));
			if (OperationResult.IsOk)
			{
				Singleton<RevisionControl>.Instance.BreakSynchronization();
				breakSynchronization();
			}
		};
		ProgressScreen.Run(SyncLoaded(relinquishClashTests: false), errorHandler, final);
		OperationTitle = UserText.OperationCloudSaveProjetChanges;
		ProjectTitle = LoadedProject.Instance.Title;
	}

	/// <summary>
	/// Syncs the loaded project and relinquishes clash tests before quitting; quit runs after the
	/// sync whatever its result, and at once when nothing is loaded.
	/// </summary>
	public void SyncProjectOnQuit(System.Action quit)
	{
		System.Action callQuit = delegate
		{
			if (quit != null)
			{
				quit();
			}
		};
		if (LoadedProject.Instance == null)
		{
			callQuit();
			return;
		}
		string title = LoadedProject.Instance.Title;
		ProjectReference url = LoadedProject.Instance.GetProjectReference();
		Debug.Log("SyncProjectOnQuit, title: " + title + ", reference: " + url);
		Buzy = true;
		System.Action<IEnumerableProcess> final = delegate(IEnumerableProcess proc)
		{
			Debug.Log("SyncProjectOnQuit, OnFinal");
			Buzy = false;
			callQuit();
		};
		Action<UserDecisionEnum> errorHandler = delegate(UserDecisionEnum result)
		{
			Debug.Log(string.Concat("SyncProjectOnQuit, OnErrorHandler result: ", result, " OperationResult: ", OperationResult.ToString()));
			if (OperationResult.IsOk)
			{
				Singleton<RevisionControl>.Instance.BreakSynchronization();
				breakSynchronization();
			}
		};
		ProgressScreen.Run(SyncLoaded(relinquishClashTests: true), errorHandler, final);
		OperationTitle = UserText.OperationCloudSaveProjetChanges;
		ProjectTitle = LoadedProject.Instance.Title;
	}

	/// <summary>
	/// Makes an old revision the newest one. It syncs the latest state (0 to 0.2), downloads user
	/// properties for the chosen revision (same band), restores the properties and the project to
	/// that revision, and syncs the result up (0.2 to 0.7). It then selects the new latest
	/// revision, fetches sheet metadata (0.7 to 0.85) and head scene content (0.85 to 1), and
	/// builds the scene. Conflict counts as success at each sync step.
	/// </summary>
	private IEnumerable<float> makeCurrent(ProjectReference reference, int revision, string version)
	{
		while (Singleton<RevisionControl>.Instance.Is_BackgroudUpdateProject())
		{
			yield return 0f;
		}
		LoadedProject.Instance = null;
		float progressOffset = 0f;
		float progressScale = 0.2f;
		using (Singleton<RevisionControl>.Instance.SyncV4(null, reference, -1, true))
		{
			while (!Singleton<RevisionControl>.Instance.Done)
			{
				UpdateProgress();
				yield return progressOffset + progressScale * Singleton<RevisionControl>.Instance.Progress;
			}
			if (!(OperationResult = Singleton<RevisionControl>.Instance.Result).IsOk && OperationResult.res != Result.Conflict)
			{
				showOperationResult(reference);
				yield break;
			}
		}
		// Taken out of RevisionControl so this routine owns it; failures below dispose it.
		ralveto.Project project = Singleton<RevisionControl>.Instance.Project;
		Singleton<RevisionControl>.Instance.Project = null;
		project.Prj4_selectViewerRevision();
		using (Singleton<RevisionControl>.Instance.RequestUserPropsContent(project, revision))
		{
			while (!Singleton<RevisionControl>.Instance.Done)
			{
				UpdateProgress();
				yield return progressOffset + progressScale * Singleton<RevisionControl>.Instance.Progress;
			}
			if (!(OperationResult = Singleton<RevisionControl>.Instance.Result).IsOk && OperationResult.res != Result.Conflict)
			{
				showOperationResult();
				yield break;
			}
		}
		// Properties are restored first; if that fails, the project is disposed before its own
		// revision is touched.
		project.UserProps.Open(project, SQLiteIcu.ActionInit, false);
		amazon.lib.ResultInfo resInfo = project.UserProps.RestoreRevision(revision);
		OperationResult = resInfo;
		if (!resInfo.IsOk)
		{
			project.UserProps.Reset();
			project.Dispose();
			showOperationResult();
			yield break;
		}
		resInfo = project.RestoreRevision(revision);
		OperationResult = resInfo;
		if (!resInfo.IsOk)
		{
			project.UserProps.Reset();
			project.Dispose();
			showOperationResult();
			yield break;
		}
		using (Singleton<RevisionControl>.Instance.SyncV4(project, project.GetProjectReference(), -1, false))
		{
			progressOffset += progressScale;
			// 1 - 0.2 - 0.3 = 0.5, so this sync ends at 0.7.
			progressScale = 1f - progressOffset - 0.3f;
			while (!Singleton<RevisionControl>.Instance.Done)
			{
				UpdateProgress();
				yield return progressOffset + progressScale * Singleton<RevisionControl>.Instance.Progress;
			}
			if (!(OperationResult = Singleton<RevisionControl>.Instance.Result).IsOk && OperationResult.res != Result.Conflict)
			{
				ProjectReference by = project.GetProjectReference();
				project.Dispose();
				showOperationResult(by);
				yield break;
			}
		}
		selectRevison(project, -1);
		// A project that cannot be locked opens read-only, unless change operations are disabled
		// anyway.
		if (!LoadedProject.AllChangeOperationsDisabled() && !DorviLin.ViewerMaster.Instance.LoadedProjectLock(project, false))
		{
			LoadedProject.LoadedProjectIsReadOnly = true;
		}
		using (Singleton<RevisionControl>.Instance.RequestSheetsMetaContent(project, null, null))
		{
			progressOffset += progressScale;
			// 1 - 0.7 - 0.15 = 0.15, which leaves 0.85 to 1 for the head scene.
			progressScale = 1f - progressOffset - 0.15f;
			while (!Singleton<RevisionControl>.Instance.Done)
			{
				UpdateProgress();
				yield return progressOffset + progressScale * Singleton<RevisionControl>.Instance.Progress;
			}
		}
		if (project.IsExistScene())
		{
			using (Singleton<RevisionControl>.Instance.RequestHeadSceneContent(project))
			{
				progressOffset += progressScale;
				progressScale = 1f - progressOffset;
				while (!Singleton<RevisionControl>.Instance.Done)
				{
					UpdateProgress();
					yield return progressOffset + progressScale * Singleton<RevisionControl>.Instance.Progress;
				}
				if (!(OperationResult = Singleton<RevisionControl>.Instance.Result).IsOk && OperationResult.res != Result.Conflict)
				{
					LoadedProject.CloseIfErrOpenScene(project);
					showOperationResult();
					yield break;
				}
			}
			amazon.lib.ResultInfo resInfo2 = openScene(project);
			if (!resInfo2.IsOk)
			{
				OperationResult = resInfo2;
				LoadedProject.CloseIfErrOpenScene(project);
				showOperationResult();
				yield break;
			}
		}
		LoadedProject.Instance = project;
	}

	/// <summary>
	/// Starts makeCurrent after offering to save the loaded project. Refuses when busy or when the
	/// host database is locked for this project. The finish goes through LoadingHasFinished when a
	/// project ended up loaded, and to the gallery otherwise; the revision is shown one-based in
	/// the title.
	/// </summary>
	public bool MakeCurrent(ProjectReference reference, string title, int revision, string version)
	{
		if (reference == null || Buzy)
		{
			return false;
		}
		if (DorviLin.ViewerMaster.Instance.IsLockHostDBProject(reference))
		{
			return false;
		}
		OperationTitle = UserText.MakeCurrent;
		OperationResult = amazon.lib.ResultInfo.Ok;
		Buzy = true;
		System.Action<IEnumerableProcess> final = delegate(IEnumerableProcess proc)
		{
			Debug.Log("MakeCurrent, OnFinal: " + OperationResult.ToString());
			if (LoadedProject.Instance == null)
			{
				Buzy = false;
				Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.PROJECTS_GALLERY_SCREEN;
			}
			else
			{
				LoadingHasFinished(false, ScreensEnum.PROJECTS_GALLERY_SCREEN);
			}
		};
		Action<UserDecisionEnum> errorHandler = delegate(UserDecisionEnum result)
		{
			Debug.LogFormat("MakeCurrent, OnErrorHandler result: {0},  OperationResult: {1}", result, OperationResult.ToString());
			if (OperationResult.IsOk)
			{
				Singleton<RevisionControl>.Instance.BreakSynchronization();
				breakSynchronization();
			}
		};
		saveProjectChanges(delegate
		{
			Debug.LogFormat("MakeCurrent, start {0}/{1} {2} -> {3}", title, reference.BucketName, version, revision);
			ProjectTitle = title;
			OperationTitle = string.Format(UserText.GetLocalizedString("Make current revision #{0} for"), revision + 1);
			ProgressScreen.Run(makeCurrent(reference, revision, version), errorHandler, final);
		});
		return true;
	}

	/// <summary>
	/// Saves a copy of the loaded project, or exports it when zipPath is given. A cloud project
	/// first downloads all its content and, with exportIssues, its markers; then RevisionControl
	/// duplicates the database. Without zipPath the copy is opened, renamed and becomes the loaded
	/// project; with zipPath it is exported to the file and its caches are deleted.
	/// </summary>
	private IEnumerable<float> dublicate(string newName, string zipPath = null, bool forOSX = false, bool exportIssues = true, SkipContextBase skipContext = null)
	{
		yield return 0f;
		float progressOffset = 0f;
		float progressScale = 1f;
		float progressZip = 0f;
		// The export takes the last 0.2 of progress when a file path is given.
		if (!string.IsNullOrEmpty(zipPath))
		{
			progressZip = 0.2f;
			progressScale -= progressZip;
		}
		ProjectReference reference = LoadedProject.Instance.GetProjectReference();
		int revision = LoadedProject.Instance.currentProjectRev.number;
		if (!LoadedProject.Instance.IsLocal)
		{
			// Example without zipPath and with issues: scale 0.4, content 0 to 0.4, markers 0.4 to
			// 0.8 and duplication 0.8 to 1. With zipPath: 0.3 each for content and markers,
			// duplication 0.6 to 0.8 and export 0.8 to 1.
			progressScale = 0.8f - progressZip;
			// A background update is cancelled before the content download.
			Singleton<RevisionControl>.Instance.Cancel_BackgroudUpdateProject();
			if (exportIssues)
			{
				progressScale /= 2f;
			}
			Action<ralveto.Project, ralveto.Project.IContent, ItemLocation, ResultInfo, Action<bool?>> contentSkipRequest = null;
			if (skipContext != null)
			{
				contentSkipRequest = skipContext.SkipRequest;
			}
			using (Singleton<RevisionControl>.Instance.RequestAllContent(LoadedProject.Instance, contentSkipRequest, false))
			{
				while (!Singleton<RevisionControl>.Instance.Done)
				{
					UpdateProgress();
					yield return progressScale * Singleton<RevisionControl>.Instance.Progress;
				}
				OperationResult = Singleton<RevisionControl>.Instance.Result;
				if (!OperationResult.IsOk)
				{
					Debug.Log($"Download project files. Error: {OperationResult}");
					if (OperationResult.res != Result.Cancel)
					{
						aux.Trace.Error(UserText.cantDownloadProjectContent);
					}
					yield break;
				}
			}
			progressOffset += progressScale;
			if (exportIssues)
			{
				// With openAndClose false the marker project is neither opened nor closed by
				// DownloadMarkers.
				IEnumerable<float> dublicateIssues = DownloadMarkers(LoadedProject.Instance, progressOffset, progressScale, loadFullCache: false, skipContext, openAndClose: false);
				foreach (float item in dublicateIssues)
				{
					yield return item;
				}
				if (!OperationResult.IsOk)
				{
					Debug.Log($"SyncAndCloseMarkers Error: {OperationResult}");
					showOperationResult();
					LoadedProject.Instance = null;
					yield break;
				}
			}
			progressOffset += progressScale;
			progressScale = 1f - progressZip - progressOffset;
		}
		Action<ralveto.Project.Sheet, ResultInfo, Action<bool>> unlinkRequest = null;
		if (skipContext != null)
		{
			unlinkRequest = skipContext.SkipUnlinkFromCDE;
		}
		using (Singleton<RevisionControl>.Instance.RequestDublicate(reference, revision, exportIssues, unlinkRequest))
		{
			while (!Singleton<RevisionControl>.Instance.Done)
			{
				UpdateProgress();
				yield return progressOffset + progressScale * Singleton<RevisionControl>.Instance.Progress;
			}
		}
		OperationResult = Singleton<RevisionControl>.Instance.Result;
		if (!OperationResult.IsOk)
		{
			Debug.Log($"Dublicate DB. Error: {OperationResult}");
			showOperationResult();
			yield break;
		}
		LoadedProject.disableGC = true;
		LoadedProject.Instance = null;
		if (string.IsNullOrEmpty(zipPath))
		{
			ralveto.Project project = null;
			try
			{
				// RevisionControl.ProjectReference now names the duplicate, which is opened from
				// it.
				project = amazon.lib.RevisionControl.OpenProject(Singleton<RevisionControl>.Instance.ProjectReference);
			}
			catch (Exception ex)
			{
				Debug.Log($"Dublicate. Error open result project: {ex}");
				OperationResult = new amazon.lib.ResultInfo(Result.Exception);
				showOperationResult();
				yield break;
			}
			selectRevison(project, -1);
			project.Prj4_UpdateTitle(newName, true);
			if (!LoadedProject.AllChangeOperationsDisabled() && !DorviLin.ViewerMaster.Instance.LoadedProjectLock(project, false))
			{
				LoadedProject.LoadedProjectIsReadOnly = true;
			}
			// The copy becomes the last request, so a retry reopens the copy rather than the
			// source.
			updateLastReference(project.GetProjectReference(), -1, project.Title);
			if (project.IsExistScene())
			{
				amazon.lib.ResultInfo resultInfo = openScene(project);
				if (!resultInfo.IsOk)
				{
					LoadedProject.CloseIfErrOpenScene(project);
					OperationResult = resultInfo;
					showOperationResult();
					yield break;
				}
			}
			LoadedProject.Instance = project;
			yield return 1f;
			yield break;
		}
		progressOffset = 1f - progressZip;
		progressScale = progressZip;
		using (Singleton<RevisionControl>.Instance.RequestExportToEXE(Singleton<RevisionControl>.Instance.ProjectReference, zipPath, forOSX))
		{
			while (!Singleton<RevisionControl>.Instance.Done)
			{
				UpdateProgress();
				yield return progressOffset + progressScale * Singleton<RevisionControl>.Instance.Progress;
			}
		}
		OperationResult = Singleton<RevisionControl>.Instance.Result;
		// The caches of the intermediate duplicate are deleted whether or not the export
		// succeeded.
		amazon.lib.RevisionControl.DeleteCaches(Singleton<RevisionControl>.Instance.ProjectReference);
		if (!OperationResult.IsOk)
		{
			Debug.Log($"ExportToEXE. Error: {OperationResult}");
			showOperationResult();
		}
		else
		{
			yield return 1f;
		}
	}

	/// <summary>
	/// Starts dublicate on the progress screen for the loaded project; refuses when nothing is
	/// loaded or while busy. After a successful export with zipPath, a completed run selects the
	/// file in the file explorer, and the last requested project is reopened a frame later.
	/// Otherwise the finish goes to the gallery when nothing is loaded, or through
	/// LoadingHasFinished and reports the new project.
	/// </summary>
	public bool Dublicate(string newName, string zipPath, bool forOSX = false, bool exportIssues = true, SkipContextBase skipContext = null)
	{
		if (LoadedProject.Instance == null || Buzy)
		{
			return false;
		}
		OperationTitle = ((string.IsNullOrEmpty(zipPath) ? UserText.ProjectSaveAs : UserText.ExportingStr));
		if (!string.IsNullOrEmpty(newName))
		{
			ProjectTitle = newName;
		}
		OperationResult = amazon.lib.ResultInfo.Ok;
		Buzy = true;
		IEnumerable<float> enumerable = dublicate(newName, zipPath, forOSX, exportIssues, skipContext);
		System.Action<IEnumerableProcess> final = delegate(IEnumerableProcess proc)
		{
			Debug.Log("Dublicate, OnFinal: " + OperationResult.ToString());
			if (OperationResult.IsOk)
			{
				Singleton<RevisionControl>.Instance.BreakSynchronization();
				breakSynchronization();
			}
			if (!string.IsNullOrEmpty(zipPath) && OperationResult.IsOk)
			{
				if (proc != null && proc.ExecutionState == ExecutionStateEnum.Completed)
				{
					try
					{
						// Quotes are removed from the path so it stays inside the quotes of the
						// select argument.
						System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + zipPath.Replace("\"", string.Empty) + "\"");
					}
					catch (Exception ex)
					{
						Log.Write("{0}", ex.ToString());
					}
				}
				Buzy = false;
				StartCoroutine(runProcessWithDelay(delegate
				{
					TryOpenAgain();
				}));
			}
			else if (LoadedProject.Instance == null)
			{
				Buzy = false;
				Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.PROJECTS_GALLERY_SCREEN;
			}
			else
			{
				LoadingHasFinished(false, ScreensEnum.PROJECTS_GALLERY_SCREEN);
				amazon.lib.RevisionControl.OpProjectListProjectCreated(LoadedProject.Instance);
			}
		};
		Action<UserDecisionEnum> errorHandler = delegate(UserDecisionEnum result)
		{
			Debug.Log(string.Concat("Dublicate, OnErrorHandler result: ", result, " OperationResult: ", OperationResult.ToString()));
			if (OperationResult.IsOk)
			{
				Singleton<RevisionControl>.Instance.BreakSynchronization();
				breakSynchronization();
			}
		};
		Debug.Log($"Dublicate, start {LoadedProject.Instance.Title}/{LoadedProject.Instance.Params.bucketName}");
		ProgressScreen.Information = string.Empty;
		ProgressScreen.Run(enumerable, errorHandler, final);
		return true;
	}

	/// <summary>
	/// Exports the loaded scene to IFC. A cloud project first downloads its scene content (0 to
	/// 0.25), and the export then fills the rest of the range. States of objects hidden or unloaded
	/// in the tree model are passed to the export in hiddenObjects.
	/// </summary>
	private IEnumerable<float> ExportToIFCImpl(string path, ArgsExportIFC.IFCType ifc_type, CancellationToken cancellationToken)
	{
		Debug.Log("--- ExportToIFCImpl");
		yield return 0f;
		OperationResult = amazon.lib.ResultInfo.Ok;
		float progressOffset = 0f;
		float progressScale = 1f;
		if (!LoadedProject.Instance.IsLocal)
		{
			Singleton<RevisionControl>.Instance.Cancel_BackgroudUpdateProject();
			using (Singleton<RevisionControl>.Instance.RequestSceneContent(LoadedProject.Instance, null, null))
			{
				while (!Singleton<RevisionControl>.Instance.Done)
				{
					UpdateProgress();
					yield return 0.25f * Singleton<RevisionControl>.Instance.Progress;
				}
				if (!(OperationResult = Singleton<RevisionControl>.Instance.Result).IsOk)
				{
					Debug.Log($"Download project files. Error: {OperationResult}");
					if (OperationResult.res != Result.Cancel)
					{
						aux.Trace.Error(UserText.cantDownloadProjectContent);
					}
					yield break;
				}
			}
			progressOffset += 0.25f;
			progressScale = 1f - progressOffset;
		}
		ArgsExportIFC argsExportIFC = new ArgsExportIFC
		{
			ifc_path = path,
			ifc_type = (int)ifc_type
		};
		if (SceneBuilder.Instance?.TreeModel != null)
		{
			argsExportIFC.hiddenObjects = new List<vim.ArrayStates>();
			foreach (KeyValuePair<int, ralveto.Project.Props5.ArrayStates> hidden_state in SceneBuilder.Instance.TreeModel.GetAllHiddenAndUnloadedStates())
			{
				vim.ArrayStates item = ralveto.Project.Props5.ArrayStates.ConvertToProto(hidden_state.Value, hidden_state.Key);
				argsExportIFC.hiddenObjects.Add(item);
			}
		}
		// A cancelled token skips the export, and the routine then ends with OperationResult still
		// OK.
		if (!cancellationToken.IsCancellationRequested)
		{
			Debug.Log("--- RequestExportToIFC");
			using (Singleton<RevisionControl>.Instance.RequestExportToIFC(LoadedProject.Instance, argsExportIFC, cancellationToken))
			{
				while (!Singleton<RevisionControl>.Instance.Done)
				{
					DetailInformation = Dots;
					yield return progressOffset + progressScale * Singleton<RevisionControl>.Instance.Progress;
				}
			}
			OperationResult = Singleton<RevisionControl>.Instance.Result;
			if (!OperationResult.IsOk)
			{
				Debug.Log($"ExportToIFC1+). Error: {OperationResult}");
				showOperationResult();
			}
			else
			{
				yield return 1f;
			}
		}
	}

	/// <summary>
	/// Starts the IFC export. A terminated run cancels the token and disposes the sync request.
	/// Either way the previous screen is restored, and on success the exported path is shown in the
	/// file explorer.
	/// </summary>
	public bool ExportToIFC(string path, ArgsExportIFC.IFCType ifc_type)
	{
		if (LoadedProject.Instance == null || Buzy)
		{
			return false;
		}
		OperationTitle = UserText.ExportingStr;
		OperationResult = amazon.lib.ResultInfo.Ok;
		Buzy = true;
		CancellationTokenSource cts = new CancellationTokenSource();
		IEnumerable<float> enumerable = ExportToIFCImpl(path, ifc_type, cts.Token);
		Debug.Log("Export to IFC was started " + LoadedProject.Instance.Title + "/" + LoadedProject.Instance.Params.bucketName);
		ProgressScreen.Information = string.Empty;
		ProgressScreen.Run(enumerable, delegate(UserDecisionEnum result)
		{
			Debug.Log($"Export to IFC11, OnErrorHandler result: {result} OperationResult: {OperationResult}");
			if (OperationResult.IsOk)
			{
				Singleton<RevisionControl>.Instance.BreakSynchronization();
				breakSynchronization();
			}
		}, delegate(IEnumerableProcess proc)
		{
			if (proc.ExecutionState == ExecutionStateEnum.Terminated)
			{
				Debug.Log("ExportToIFC has been terminated");
				cts.Cancel();
				Singleton<RevisionControl>.Instance.Dispose();
			}
			Debug.Log($"Export to IFC was finished, OnFinal: {OperationResult}");
			if (OperationResult.IsOk)
			{
				Buzy = false;
				Singleton<FeaturesController>.Instance.RevertState();
				aux.TypeHelper.TryShowPathInExplorer(path);
			}
			else
			{
				Buzy = false;
				Singleton<FeaturesController>.Instance.RevertState();
			}
		});
		return true;
	}

	/// <summary>
	/// Detaches the project from the cloud and opens its file as a plain file-path reference; on
	/// failure it returns to the gallery.
	/// </summary>
	private bool MakeLocalCopyAndOpen(ProjectReference reference)
	{
		if (reference == null)
		{
			return false;
		}
		amazon.lib.ResultInfo resultInfo = amazon.lib.RevisionControl.DetachFromCloud(reference);
		if (resultInfo.res != Result.OK)
		{
			Debug.LogWarning($"Can't detach project from cloud: {reference}, result: {resultInfo}");
			Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.PROJECTS_GALLERY_SCREEN;
			return false;
		}
		ProjectReference reference2 = new ProjectReference(reference.FilePath);
		return Open(reference2);
	}

	/// <summary>
	/// Makes a newly created or uploaded project the loaded one. An uploaded project has its
	/// markers converted to cloud, the latest revision selected and its scene built before
	/// SetLoadedProject. A new local one releases the previous project's lock and takes one on the
	/// new project. Both cases record the project as the last request and start the
	/// property-changed notification; a scene failure returns its result without loading anything.
	/// </summary>
	public amazon.lib.ResultInfo PrepareProjectToUse(ralveto.Project project, bool uploaded)
	{
		if (uploaded)
		{
			vim.Marker.api.ConvertLocalToCloud(project, false);
			selectRevison(project, -1);
			if (project.IsExistScene())
			{
				amazon.lib.ResultInfo resultInfo = openScene(project);
				if (!resultInfo.IsOk)
				{
					return resultInfo;
				}
			}
			LoadedProject.SetLoadedProject(project);
			project.UpdateViewerBranchChanges();
			amazon.lib.RevisionControl.OpProjectListProjectUploaded(project);
		}
		else
		{
			if (LoadedProject.Instance != null)
			{
				DorviLin.ViewerMaster.Instance.LoadedProjectUnLock();
			}
			LoadedProject.Instance = null;
			selectRevison(project, -1);
			DorviLin.ViewerMaster.Instance.LoadedProjectLock(project, false);
			LoadedProject.Instance = project;
			amazon.lib.RevisionControl.OpProjectListProjectCreated(project);
		}
		updateLastReference(LoadedProject.Instance.GetProjectReference(), -1, LoadedProject.Instance.Title);
		StartCoroutine(LoadedProject.OnProjectPropertiesWereChangedRequest());
		return amazon.lib.ResultInfo.Ok;
	}

	/// <summary>
	/// Selects the revision. For a latest-revision open outside consolidated mode, with a logged-in
	/// user and a project that is neither suspended nor archived, it then tries to lock the project
	/// in the viewer master; if the lock fails, the project becomes read-only.
	/// </summary>
	private static void SelectRevison(ralveto.Project project, int revision)
	{
		selectRevison(project, revision);
		if (!config.StartupSettings.IsBinaryConsolidated && !LoadedProject.LoadedProjectIsSuspendedOrArchived() && revision == -1 && vim.UserInfo.IsLogin && !DorviLin.ViewerMaster.Instance.LoadedProjectLock(project, LoadedProject.AllChangeOperationsDisabled()))
		{
			LoadedProject.LoadedProjectIsReadOnly = true;
		}
	}

	/// <summary>
	/// A specific revision is selected by number and opens read-only. For -1 the last viewer
	/// revision is looked up by id; an id of 0 is treated as none, so a viewer revision is created.
	/// In both cases the branch changes are refreshed.
	/// </summary>
	private static void selectRevison(ralveto.Project project, int revision)
	{
		if (revision != -1)
		{
			project.SelectRevisonByNumber(revision, true);
		}
		else
		{
			int lastRevision = project.Prj4_QueryLastRevision(ProjectBranchType.viewer);
			if (lastRevision != 0)
			{
				project.Prj4_SelectRevisonById(lastRevision, true);
			}
			else
			{
				project.Prj4_CreateViewerRevision();
			}
		}
		project.UpdateViewerBranchChanges();
		LoadedProject.LoadedProjectIsReadOnly = revision != -1;
	}

	/// <summary>
	/// Closes the loaded project when the whole GameObject is deactivated, not merely this
	/// component.
	/// </summary>
	private void OnDisable()
	{
		if (!base.gameObject.activeSelf)
		{
			LoadedProject.Close(onApplicatioQuit: true);
		}
	}

	/// <summary>
	/// Setting either title refreshes the progress-screen heading: the operation title, a space,
	/// then the project title.
	/// </summary>
	public string ProjectTitle
	{
		get
		{
			return _projectTitle;
		}
		set
		{
			_projectTitle = value;
			UpdateProcessTitle();
		}
	}

	private string OperationTitle
	{
		get
		{
			return _operationTitle;
		}
		set
		{
			_operationTitle = value;
			UpdateProcessTitle();
		}
	}

	private void UpdateProcessTitle()
	{
		ProgressScreen.OperationName = OperationTitle + " " + ProjectTitle;
	}

	/// <summary>
	/// Write-only; sets the detail line under the progress bar.
	/// </summary>
	private string DetailInformation
	{
		set
		{
			ProgressScreen.Information = value;
		}
	}

	/// <summary>
	/// Chooses the detail text for a step. Preparation, loading, marker and issue-upload steps show
	/// an animated dot suffix; checkout, commit, update and item steps show the transferred and
	/// total sizes. Example: Checkout with 1024 and 4096 bytes passes the two size strings from
	/// Log.appendSizeString to the downloading format.
	/// </summary>
	private string Information(LoadingStepEnum step, long transfered, long total)
	{
		string format = UserText.progressBarProjectLoading;
		switch (step)
		{
		case LoadingStepEnum.Checkout:
			format = UserText.progressBarProjectDownloading;
			break;
		case LoadingStepEnum.PrepareCommit:
			format = UserText.progressBarProjectPrepareCommit;
			return string.Format(format, Dots);
		case LoadingStepEnum.Commit:
			format = UserText.progressBarProjectCommit;
			break;
		case LoadingStepEnum.PrepareUpdate:
			format = UserText.progressBarPrepare;
			return string.Format(format, Dots);
		case LoadingStepEnum.Update:
			format = UserText.progressBarProjectUpdate;
			break;
		case LoadingStepEnum.UpdateItems:
			format = UserText.progressBarProjectUpdateItems;
			break;
		case LoadingStepEnum.Loading:
			format = UserText.progressBarProjectLoading;
			return string.Format(format, Dots);
		case LoadingStepEnum.UpdateMarkers:
			format = UserText.progressBarMarkersDownloading;
			return string.Format(format, Dots);
		case LoadingStepEnum.UploadingIssues:
			format = UserText.progressBarUploadingIssues;
			return string.Format(format, Dots);
		}
		// The shared buffer is emptied before each size string, so the second does not include the
		// first.
		tempStringBuffer.Length = 0;
		string arg = Log.appendSizeString(tempStringBuffer, transfered);
		tempStringBuffer.Length = 0;
		string arg2 = Log.appendSizeString(tempStringBuffer, total);
		return string.Format(format, arg, arg2);
	}

	/// <summary>
	/// Returns one to three dots and advances the animation on each read; for example, dotsCounter
	/// 2 gives three dots.
	/// </summary>
	private string Dots
	{
		get
		{
			UpdateDots();
			return string.Empty.PadLeft(dotsCounter + 1, '.');
		}
	}

	/// <summary>
	/// Counts the interval down by the frame time; once it drops below zero, the counter steps 0,
	/// 1, 2, 0 and the interval restarts at 0.5 seconds.
	/// </summary>
	private void UpdateDots()
	{
		animationTime -= Time.deltaTime;
		if (animationTime < 0f)
		{
			dotsCounter = (dotsCounter + 1) % dotsTotal;
			animationTime = animationInterval;
		}
	}

	/// <summary>
	/// Converts an older project to the current format and opens it. It waits for a background
	/// update, converts using the skip context's callbacks, and takes the result out of
	/// RevisionControl. It then selects and locks the latest revision, collects garbage if enabled,
	/// builds the scene and loads the project. The projects gallery is rebuilt if visible;
	/// skipContext must not be null, since both callbacks come from it.
	/// </summary>
	private IEnumerable<float> Convert425(amazon.lib.RevisionControl.ProjectItem item, bool notArchive425, SkipContextBase skipContext)
	{
		while (Singleton<RevisionControl>.Instance.Is_BackgroudUpdateProject())
		{
			yield return 0f;
		}
		LoadedProject.Instance = null;
		using (RevisionControl revisionControl = Singleton<RevisionControl>.Instance.RequestConvert425(item, notArchive425, skipContext.SkipRequest, skipContext.SkipRequest))
		{
			while (revisionControl != null && !revisionControl.Done)
			{
				UpdateProgress();
				yield return revisionControl.Progress;
			}
			OperationResult = ((revisionControl != null) ? revisionControl.Result : amazon.lib.ResultInfo.Ok);
			Debug.Log("Convert425 project result: " + OperationResult);
			if (!OperationResult.IsOk)
			{
				if (OperationResult.res != Result.Cancel)
				{
					string warning = OperationResult.info.Replace("{", "{{").Replace("}", "}}");
					aux.Trace.Error(NetworkHelper.ToMessage(OperationResult.res, warning));
				}
				yield break;
			}
		}
		if (Singleton<RevisionControl>.Instance.Project == null)
		{
			Debug.Log("After Convert425 project == null :((");
			yield break;
		}
		ralveto.Project project = Singleton<RevisionControl>.Instance.Project;
		Singleton<RevisionControl>.Instance.Project = null;
		SelectRevison(project, -1);
		if (DorviLin.ViewerMaster.Instance != null && DorviLin.ViewerMaster.Instance.IsEnableGC())
		{
			project.Prj4_GC();
		}
		if (project.IsExistScene())
		{
			amazon.lib.ResultInfo resultInfo = openScene(project);
			if (!resultInfo.IsOk)
			{
				LoadedProject.CloseIfErrOpenScene(project);
				OperationResult = resultInfo;
				showOperationResult();
				yield break;
			}
		}
		LoadedProject.Instance = project;
		GalleryScrollView controller = Singleton<ProjectsScreen>.Instance.Controller;
		if (controller.IsVisible)
		{
			controller.Rebuild();
		}
	}

	/// <summary>
	/// Starts Convert425 the way OpenProject starts an open: refuses while busy, offers to save the
	/// loaded project first, records the outcome as a statistic, and shares ErrorHandler and the
	/// finish handling.
	/// </summary>
	private bool Convert425Project(amazon.lib.RevisionControl.ProjectItem item, bool notArchive425)
	{
		string url = ProjectHelper.Uri(item.Reference);
		if (Buzy)
		{
			Debug.LogWarning("Can't load " + url + " while " + ((lastDescriptor.reference == null) ? null : ProjectHelper.Uri(lastDescriptor.reference)) + " is loading!");
			return false;
		}
		Debug.Log($"convert425 reference: {item.Reference}, url: {url}");
		ProjectTitle = item.Title;
		OperationTitle = UserText.Convert425;
		OperationResult = amazon.lib.ResultInfo.Ok;
		Buzy = true;
		IEnumerable<float> convert425Routine = Convert425(item, notArchive425, new CommonSkipContext());
		ScreensEnum targetScreen = ScreensEnum.PROJECTS_GALLERY_SCREEN;
		saveProjectChanges(delegate
		{
			ProgressScreen.Run(convert425Routine, ErrorHandler, delegate(IEnumerableProcess process)
			{
				string value = ((process != null && process.ExecutionState == ExecutionStateEnum.Terminated) ? "failed" : ((process != null && process.ExecutionState == ExecutionStateEnum.Completed) ? "successed" : "unknown"));
				Statistics.AddStat(StatActionType.OnConvertProject, "result", value);
				if (process != null && process.ExecutionState == ExecutionStateEnum.Terminated)
				{
					Singleton<RevisionControl>.Instance.Dispose();
					DisposeResources();
				}
				LoadingHasFinished(false, targetScreen);
			});
		});
		return true;
	}

	/// <summary>
	/// Decides, before a latest-revision cloud open, whether a sync is needed. An explicit
	/// revision, auto update or a missing local file needs one at once. Otherwise the local copy is
	/// read: a missing or cleared copy, or an iPhone copy on local storage, needs a sync; a copy
	/// behind the cloud, or one with no cloud info, makes the checker ask the user. An up-to-date
	/// copy needs no sync, and its revision is left in revision for OpenCloud.
	/// </summary>
	private class SynchronizationCheckerProcess : EnumerableProcess
	{
		private readonly ProjectReference reference;

		public int revision;

		public bool DoesNeedSynchronization { get; private set; }

		public SynchronizationCheckerProcess(ProjectReference reference, int revision)
		{
			DoesNeedSynchronization = false;
			this.reference = reference;
			this.revision = revision;
			Process = ProcessRoutine();
		}

		private IEnumerable<float> ProcessRoutine()
		{
			Progress = 0f;
			if (revision != -1)
			{
				DoesNeedSynchronization = true;
				yield break;
			}
			if (SettingsService.Instance.CurrentSettings.IsAutoUpdateEnabled.Value)
			{
				DoesNeedSynchronization = true;
				yield break;
			}
			if (string.IsNullOrEmpty(reference.FilePath))
			{
				DoesNeedSynchronization = true;
				yield break;
			}
			// CheckingForUpdates runs in full within this step; the loop then waits until a
			// decision sets Progress to 1, which may come only after the user answers.
			yield return 0.35f;
			CheckingForUpdates();
			while (base.Progress < 0.95f)
			{
				yield return base.Progress;
			}
			yield return 0.95f;
			base.Progress = 1f;
		}

		private void CheckingForUpdates()
		{
			base.Details = UserText.GetLocalizedString("Checking for updates");
			ralveto.Project project = ralveto.Project.TryOpen(reference.FilePath, reference.BucketName, readOnly: true);
			if (project == null)
			{
				DoesNeedSynchronization = true;
				base.Progress = 1f;
				return;
			}
			if (project.IsCleared)
			{
				project.Dispose();
				DoesNeedSynchronization = true;
				base.Progress = 1f;
				return;
			}
			// The local revision overwrites the requested -1, so OpenCloud can use it when no sync
			// is needed.
			revision = project.currentProjectRev.number;
			string localStoragePath = project.Params.GetLocalStoragePath();
			project.Dispose();
			if (UnityEngine.Application.platform == RuntimePlatform.IPhonePlayer && !string.IsNullOrEmpty(localStoragePath))
			{
				DoesNeedSynchronization = true;
				base.Progress = 1f;
				return;
			}
			// The cached project info is cleared so the comparison uses fresh cloud data.
			amazon.lib.RevisionControl.ClearProjectInfoCache();
			amazon.lib.RevisionControl.GetProjectInfo(reference, out ClouderProjectInfo info);
			// Example: local 7 against cloud 9 asks the user; 9 against 9 does not.
			if (info == null || revision < info.revision.number)
			{
				Action<bool> approveHandless = delegate(bool yes)
				{
					DoesNeedSynchronization = yes;
					base.Progress = 1f;
				};
				aux.Trace.Confirmation(UserText.GetLocalizedString("The project was updated on the cloud. Do you wish to sync it now?"), UserText.Yes, UserText.No, approveHandless);
			}
			else
			{
				base.Progress = 1f;
			}
		}
	}

	/// <summary>
	/// Snapshot of the last requested open, kept in the static lastDescriptor.
	/// </summary>
	private struct ProjectDesctriptor
	{
		/// <summary>
		/// Non-null fallback passed to DeleteCaches when no reference was recorded.
		/// </summary>
		public static ProjectReference EmptyReference = new ProjectReference(string.Empty, string.Empty, null);

		public ProjectReference reference;

		public string title;

		public int revision;

		public bool IsArchived;

		public bool IsSuspended;
	}

	/// <summary>
	/// Which screen opens after a load; see DetermineOpenScreen.
	/// </summary>
	public enum StartupMode
	{
		Default,
		Mode2d,
		Mode3d
	}

	/// <summary>
	/// Display steps for the progress detail line; Information decides which show byte sizes and
	/// which show dots.
	/// </summary>
	public enum LoadingStepEnum
	{
		Checkout,
		PrepareCommit,
		Commit,
		PrepareUpdate,
		Update,
		UpdateItems,
		Loading,
		UpdateMarkers,
		UploadingIssues
	}
}
