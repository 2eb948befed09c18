/*
 * Intercepts Unity's quit request and, for a logged-in user on Windows or macOS players or
 * Android, may cancel it to ask first about pending issue uploads or about syncing project changes
 * and relinquishing clash tests. Dialog answers either call Application.Quit again, which then
 * passes because confirmationWasShown is set, or reset the flags so the next request asks again.
 * Once a request is allowed, Quitting notifies listeners and the MonoBehaviours it finds, then
 * kills the process.
 */
using System;
using UnityEngine;
using @async;
using aux;
using amazon.lib;
using ralveto;
using vim;

public sealed class ApplicationQuitter : MonoBehaviour
{
	public static ApplicationQuitter Instance { get { return Singleton<ApplicationQuitter>.Instance; } }

	public static bool IsQuitting { get; private set; }

	public event Action OnQuit; /// entry point on application quit

	private bool confirmationWasShown;
	private bool waitingForAnAnswer;

	public bool silentQuit = false;

	private void Start()
	{
		Application.wantsToQuit += HandleApplicationWantsToQuit;
	}
	
	private bool HandleApplicationWantsToQuit()
	{
		// A quit request that arrives while a dialog is open is refused, and the waiting flag is
		// cleared.
		if (waitingForAnAnswer) {
			waitingForAnAnswer = false;
			return false;
		}

		if ((Application.platform == RuntimePlatform.WindowsPlayer || Application.platform == RuntimePlatform.OSXPlayer || Application.platform == RuntimePlatform.Android) && !silentQuit && !confirmationWasShown && UserInfo.IsLogin)
		{
			// The upload warning takes precedence over the sync prompt, which is reached only when
			// no issues are pending or the connection check reports false.
			if (Singleton<IssuesUploadMonitor>.Instance.HasIssuesToUpload && ConnectionStatusMonitor.sEverythingIsConnected)
			{
				ShowIssuesConfirmation(CallAppQuit, ResetState);
				return false;
			}
			
			var testsToRelinquish = ClashDetection.ClashTestsManager.Instance.GetAllTestsToRelinquish();
			var hasProjectChanges = LoadedProject.IsSyncProjectOnApplicationQuit;
			// A null test list counts as zero, since a null count compared with 0 is false.
			if (hasProjectChanges || testsToRelinquish?.Count > 0)
			{
				ShowSyncConfirmation(CallAppQuit, ResetState, hasProjectChanges, testsToRelinquish?.Count ?? 0);
				return false;
			}
		}

		Quitting();

		return true;
	}

	private void Quitting() {
		IsQuitting = true;
		
		Debug.Log("ApplicationQuit: Start");
		
		if (OnQuit != null){
			OnQuit();
		}
		
		Debug.Log("ApplicationQuit: Platform");
		Platform.OnAppQuit();
		
		try {
			// Each MonoBehaviour found gets OnApplicationQuit before the process is killed; any
			// exception in this block is swallowed.
			UnityEngine.Object[] copLe = UnityEngine.Object.FindObjectsOfType(typeof(MonoBehaviour));
			foreach(UnityEngine.Object  element in copLe)
				(element as MonoBehaviour).SendMessage("OnApplicationQuit", SendMessageOptions.DontRequireReceiver);	
			
			System.Diagnostics.Process.GetCurrentProcess().Kill();
		} catch {}
	}

	private void ResetState()
	{
		waitingForAnAnswer = false;
		confirmationWasShown = false;
	}

	private void ShowConfirmation(string message, InterruptionViewParams paramerters)
	{
		waitingForAnAnswer = true;
		confirmationWasShown = true;

		Trace.Instance.Confirmation(message, paramerters);
	}
	
	private void ShowSyncConfirmation(Action continueAction, Action cancelAction, bool hasProjectChanges, int testsToRelinquish)
	{
		var (message, btnText) = ProjectOpener.GetQuestionSyncProjectRelinquishTests(LoadedProject.Instance.Title, hasProjectChanges, testsToRelinquish);

		var paramerters = new InterruptionViewParams {
			iconType = IconTypeEnum.Confirmation,
			
			DecisionTitle1 = btnText,
			DecisionReaction1 = () => Singleton<ProjectOpener>.Instance.SyncProjectOnQuit(continueAction),
			
			DecisionTitle2 = UserText.Skip,
			DecisionReaction2 = continueAction,
			
			DecisionTitle3 = UserText.Cancel,
			DecisionReaction3 =  cancelAction
		};
		
		ShowConfirmation(message, paramerters);
	}
	
	private void ShowIssuesConfirmation(Action continueAction, Action cancelAction)
	{
		var paramerters = new InterruptionViewParams {
			iconType = IconTypeEnum.Confirmation,
			DecisionTitle1 = UserText.QuitAnyway,
			DecisionReaction1 = continueAction,
			DecisionTitle2 = UserText.Cancel,
			DecisionReaction2 =  cancelAction
		};

		string message = UserText.IssuesAreUploading;

		ShowConfirmation(message, paramerters);
	}
	
	private void CallAppQuit()
	{
		// Cleared so that the re-entered wantsToQuit handler does not refuse this request;
		// confirmationWasShown stays true, so no dialog appears again.
		waitingForAnAnswer = false;
		Application.Quit();
	}
}
