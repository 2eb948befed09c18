/// <summary>
/// Window presenter contracts. The base exposes whether the window is active and its 3D panel view.
/// The 3D variant adds input consumer roles, window state, expand and close events, and getters for
/// gesture handlers.
/// </summary>
public interface IWindowPresenter
{
    bool IsActive { get; }
    ui6.windows.IPanel3D_UI View { get; }
}
public interface IWindowPresenter3D : IWindowPresenter, input2.IInteractableConsumer, input2.IToggleConsumer, input2.IConsumer
{
    ui6.windows.WindowState state { get; }
    void SetState(ui6.windows.WindowState state);
    event System.Action OnExpand;
    event System.Action OnClose;
    IGestureHandler TryGetGestureHandler();
    IGestureHandler TryGetGestureBlockerHandler();
    void RefreshCanvasHack();
}
