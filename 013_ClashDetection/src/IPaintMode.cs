/// <summary>
/// Paint mode contract: EnterMode, and ExitMode with a done flag and a callback, plus done, cancel
/// and cursor events.
/// </summary>
public interface IPaintMode
{
    event System.Action onDone;
    event System.Action onCancel;
    event System.Action refreshMyCursor;
    void EnterMode();
    void ExitMode(bool done, System.Action onExit);
    void SetCursor();
}
