/*
 * Window presenter that ties the appearance templates window's state machine to the appearance
 * templates controller. Entering the visible-active state subscribes to the controller's events
 * and makes it visible. Entering the closed or the visible-but-deactivated state unsubscribes and
 * hides it. Controller interactions and profiler-open requests are re-raised by this presenter,
 * and gesture handling, the gesture blocker and window hotkeys are delegated to the controller.
 */
using JetBrains.Annotations;
using vim;

public class AppearanceTemplatesPresenter : BaseWindowPresenter<AppearanceTemplatesViewer>
{
    /// <summary>
    /// Resolved from the singleton on each access rather than cached.
    /// </summary>
    private AppearanceTemplatesController controller =>
        aux.LSingleton<AppearanceTemplatesController>.Instance;

    public AppearanceTemplatesPresenter()
        : base(aux.Singleton<AppearanceTemplatesViewer>.Instance) { }


    [CanBeNull]
    public AppearSet GetSetToUpdate()
    {
        return controller.GetSetToUpdate();
    }

    protected override void EnterClosedState()
    {
        base.EnterClosedState();
        // Close runs after the base transition in both non-active states, so the handlers are
        // removed whenever the window stops being active.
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
        controller.SetIsVisible(true);
    }

    private void Close()
    {
        Unsubscribe();
        controller.SetIsVisible(false);
    }

    private void Subscribe()
    {
        controller.OnInteracted += Controller_OnInteracted;
        controller.OnOpenAppearanceProfilerRequested += Controller_OnOpenAppearanceProfilerRequestedHandler;
    }

    private void Unsubscribe()
    {
        controller.OnInteracted -= Controller_OnInteracted;
        controller.OnOpenAppearanceProfilerRequested -= Controller_OnOpenAppearanceProfilerRequestedHandler;
    }

    private void Controller_OnInteracted()
    {
        CallOnInteracted();
    }

    public event System.Action OnOpenAppearanceProfilerRequested;
    private void Controller_OnOpenAppearanceProfilerRequestedHandler()
    {
        // Re-raised to this presenter's own subscribers; nothing happens if none are attached.
        OnOpenAppearanceProfilerRequested?.Invoke();
    }

    protected override IAdvancedGestureHandler TryGetGestureHandler()
    {
        return controller;
    }

    public override IGestureHandler TryGetGestureBlockerHandler()
    {
        return controller.GetGestureBlocker();
    }

    protected override void ConsumeWindowSpecificHotkeys(input2.IReusableData inputData)
    {
        controller.Consume(inputData);
    }

    protected override void FillWindowSpecificHotkeys(input2.Input2Log log)
    {
        controller.Fill(log);
    }
}
