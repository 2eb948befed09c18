/*
 * Window presenter for the search-set view that forwards to the SearchSetController singleton.
 * Entering the visible active state shows the controller and subscribes to its events. Entering
 * the closed or visible-deactivated state hides the controller and unsubscribes, so controller
 * events reach this presenter's subscribers only while the window is active. The handlers re-raise
 * the controller's add-to-find-items and apply events unchanged, and hotkeys and gestures are also
 * handed to the controller.
 */
using System.Collections.Generic;
using static ralveto.Project.Props5.Search;
using Debug = UnityEngine.Debug;

public class SearchSetPresenter : BaseWindowPresenter<SearchSetViewer>
{
    public event System.Action<List<vim.MarkerSearchSet>> AddSetsToFindItemsAndOpenRequested;
    public event System.Action<List<vim.MarkerSearchSet>> OnUserRequested_AddSetsToFindItems;
    public event System.Action<Condition> OnApplyClicked;

    /// <summary>
    /// This is read on every use, so each call goes to whatever SearchSetController.Instance is at
    /// that moment.
    /// </summary>
    SearchSetController controller => SearchSetController.Instance;

    public SearchSetPresenter() : base(SearchSetViewer.Instance) {}

    public string GetTopLevelSearchSetUniqName(string name)
    {
        return controller.GetUniqName(name, null);
    }

    public vim.MarkerSearchSet GetSelectedSetToUpdate()
    {
        return controller.GetSelectedSetToUpdate();
    }

    public override void RefreshCanvasHack()
    {
        view.layoutElement.RefreshCanvasHack();
    }

    protected override void EnterClosedState()
    {
        base.EnterClosedState();
        // Close can run without an earlier Show; removing handlers that were never added is
        // allowed for C# events.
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

    private void Show()
    {
        controller.SetVisible(true);
        SubscribeToEvents();
    }

    private void Close()
    {
        controller.SetVisible(false);
        UnsubscribeFromEvents();
    }

    void SubscribeToEvents()
    {
        controller.AddSetsToFindItemsAndOpenRequested += Controller_AddSetsToFindItemsAndOpenRequested;
        controller.OnUserRequested_AddSetsToFindItems += Controller_OnUserRequested_AddSetsToFindItems;
        controller.OnApplyClicked += Controller_OnApplyClicked;
        // OnInteracted is passed to CallOnInteracted rather than to a local handler that re-raises
        // it.
        controller.OnInteracted += CallOnInteracted;
    }

    void UnsubscribeFromEvents()
    {
        controller.AddSetsToFindItemsAndOpenRequested -= Controller_AddSetsToFindItemsAndOpenRequested;
        controller.OnUserRequested_AddSetsToFindItems -= Controller_OnUserRequested_AddSetsToFindItems;
        controller.OnApplyClicked -= Controller_OnApplyClicked;
        controller.OnInteracted -= CallOnInteracted;
    }
    
    protected override IAdvancedGestureHandler TryGetGestureHandler() { return controller; }
    public override IGestureHandler TryGetGestureBlockerHandler() { return controller.GetGestureBlocker(); }
    private void Controller_OnApplyClicked(Condition condition)
    {
        OnApplyClicked?.Invoke(condition);
    }

    private void Controller_AddSetsToFindItemsAndOpenRequested(List<vim.MarkerSearchSet> list)
    {
        AddSetsToFindItemsAndOpenRequested?.Invoke(list);
    }

    void Controller_OnUserRequested_AddSetsToFindItems(List<vim.MarkerSearchSet> list)
    {
        OnUserRequested_AddSetsToFindItems?.Invoke(list);
    }

    protected override void ConsumeWindowSpecificHotkeys(input2.IReusableData inputData)
    {
        // Hotkey input goes straight to the controller singleton, and FillWindowSpecificHotkeys
        // adds nothing to the log.
        SearchSetController.Instance.Consume(inputData); 
    }

    protected override void FillWindowSpecificHotkeys(input2.Input2Log log)
    {
        
    }
}
