/// <summary>
/// Minimized sheet mode marks the view minimized and invisible and forbids creating issues. It also
/// detaches the bottom toolbar handler and resets the cursor, and Exit undoes these steps after
/// unsubscribing.
/// </summary>
public class SheetMinimizedMode : SheetModeBase {
    public override bool IsVisible { get { return false; } }

    public override bool CanCreateIssueFromThisMode { get { return false; } }

    public SheetMinimizedMode(SheetFullscreenLogic.SharedData shared) : base(shared) {
        view.Minimized = true;

        MainBottomToolbar.Instance.DisconnectHandler(view.toolbarConnection);
        CursorManager.SetCursor(CursorManager.CURSOR.eNONE);

        Subscribe();
    }

    public override void Exit() {
        Unsubscribe();

        view.Minimized = false;

        MainBottomToolbar.Instance.ConnectHandler(view.toolbarConnection);
    }
}
