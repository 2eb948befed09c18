/*
 * Ties the base window state machine to the appearance profiler viewer singleton. Entering the
 * visible-active state subscribes to view and controller events and shows the view; entering the
 * closed or visible-deactivated state unsubscribes and hides it. While subscribed it re-raises
 * test-selection, set-to-update refresh and open-search-set requests as its own events. Hotkey
 * input and gesture blocking are delegated to the controller singleton.
 */
using aux;
using input2;
using System;
using static ralveto.Project.Props5.Search;
using vim;

public class AppearanceProfilerPresenter : BaseWindowPresenter<AppearanceProfilerViewer>
{
	private AppearanceProfilerController controller => AppearanceProfilerController.Instance;

	public event Action<ralveto.Project.Props5.Search.Condition> OnTestSelection;

	public event Action RefreshAppearanceSetToUpdateRequested;

	public event Action<MarkerSearchSet> OnOpenSearchSetInFindObjectsRequest;

	public AppearanceProfilerPresenter()
		: base(Singleton<AppearanceProfilerViewer>.Instance)
	{
	}

	public void SetAppearanceSetAsSetToUpdate(AppearSet presenter)
	{
		controller.SetAppearanceSetAsSetToUpdate(presenter);
	}

	protected override void EnterClosedState()
	{
		base.EnterClosedState();
		Close();
	}

	protected override void EnterVisibleDeactivatedState()
	{
		base.EnterVisibleDeactivatedState();
		Close();
	}

	protected override void EnterVisibleActiveState()
	{
		base.EnterVisibleActiveState();
		Show();
	}

	public override void RefreshCanvasHack()
	{
		view.layoutElement.RefreshCanvasHack();
	}

	private void Show()
	{
		Subscribe();
		view.SetVisible(value: true);
	}

	/// <summary>
	/// Close runs from two different states; removing handlers that are not attached has no effect
	/// on C# events, so a repeated Close changes nothing.
	/// </summary>
	private void Close()
	{
		Unsubscribe();
		view.SetVisible(value: false);
	}

	private void Subscribe()
	{
		view.OnTestSelection += View_OnTestSelection;
		controller.OnInteract += base.CallOnInteracted;
		controller.RefreshAppearanceSetToUpdateRequested += Controller_RefreshSetToUpdateRequested;
		controller.OnOpenSearchSetInFindObjectsRequest += Controller_OnOpenSearchSetInFindObjectsRequested;
	}

	private void Unsubscribe()
	{
		view.OnTestSelection -= View_OnTestSelection;
		// A delegate built from the same target and method compares equal, so this removes the
		// handler added in Subscribe.
		controller.OnInteract -= base.CallOnInteracted;
		controller.RefreshAppearanceSetToUpdateRequested -= Controller_RefreshSetToUpdateRequested;
		controller.OnOpenSearchSetInFindObjectsRequest -= Controller_OnOpenSearchSetInFindObjectsRequested;
	}

	private void Controller_OnOpenSearchSetInFindObjectsRequested(MarkerSearchSet set)
	{
		this.OnOpenSearchSetInFindObjectsRequest?.Invoke(set);
	}

	private void Controller_RefreshSetToUpdateRequested()
	{
		this.RefreshAppearanceSetToUpdateRequested?.Invoke();
	}

	private void View_OnTestSelection(ralveto.Project.Props5.Search.Condition cond)
	{
		this.OnTestSelection?.Invoke(cond);
	}

	public override IGestureHandler TryGetGestureBlockerHandler()
	{
		return AppearanceProfilerController.Instance.GetGestureBlocker();
	}

	protected override void ConsumeWindowSpecificHotkeys(IReusableData inputData)
	{
		AppearanceProfilerController.Instance.Consume(inputData);
	}

	/// <summary>
	/// Adds no window-specific hotkeys to the log.
	/// </summary>
	protected override void FillWindowSpecificHotkeys(Input2Log log)
	{
	}
}
