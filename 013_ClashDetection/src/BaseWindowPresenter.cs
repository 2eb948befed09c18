/// <summary>
/// Presents a 3D window view: it relays the view's expand and close events, tracks a window state
/// whose transitions switch a lazily built gesture handler on or off, and consumes hotkeys. The
/// gesture handler is created on first use from the subclass's TryGetGestureHandler, or from an
/// empty handler if that returns null. It is wrapped in an observer on the view's RectTransform
/// that raises OnInteracted on interaction. Consume and Fill run the subclass's window-specific
/// keys first and then the shared base keys, so the two stay in step. Only VISIBLE_ACTIVE counts as
/// active for input and window purposes.
/// </summary>
public abstract class BaseWindowPresenter<T> : IWindowPresenter3D
  where T : ui6.windows.IPanel3D_UI
{
  protected T view;
  private ToggleableGestureHandler _gestureHandler;
  private UpDownArrowsConsumer baseWindowArrows = new UpDownArrowsConsumer();

  public event System.Action OnInteracted;
  public event System.Action OnExpand;
  public event System.Action OnClose;

  public ui6.windows.WindowState state { get; private set; }

  ui6.windows.IPanel3D_UI IWindowPresenter.View { get { return view; } }

  bool input2.IToggleConsumer.IsActive { get { return state == ui6.windows.WindowState.VISIBLE_ACTIVE; } }
  bool IWindowPresenter.IsActive { get { return state == ui6.windows.WindowState.VISIBLE_ACTIVE; } }

  /// <summary>
  /// Built once on first access and then cached, so every state change and every
  /// TryGetGestureHandler call share the same toggleable wrapper and the same OnInteracted
  /// subscription.
  /// </summary>
  private ToggleableGestureHandler gestureHandler
  {
    get
    {
      if (_gestureHandler == null)
      {
        var handler = TryGetGestureHandler() ?? new EmptyAdvancedGestureHandler();
        var witnessHandler = new ui6.windows.WindowInteractObserver(
          view.RectTransform, handler);
        witnessHandler.OnInteracted += CallOnInteracted;
        _gestureHandler = new ToggleableGestureHandler(witnessHandler);
      }
      return _gestureHandler;
    }
  }

  public BaseWindowPresenter(T view)
  {
    this.view = view;
    view.OnExpand += View_OnExpand;
    view.OnClose += View_OnClose;
  }

  IGestureHandler IWindowPresenter3D.TryGetGestureHandler()
  {
    return gestureHandler;
  }

  protected virtual IAdvancedGestureHandler TryGetGestureHandler()
  {
    return null;
  }

  public virtual IGestureHandler TryGetGestureBlockerHandler()
  {
    return null;
  }

  public void SetState(ui6.windows.WindowState state)
  {
    // Setting the current state again is logged as an error and ignored, so the Enter method for
    // that state is not run a second time.
    if (this.state == state)
    {
      UnityEngine.Debug.LogError(string.Format("Exception: trying to set same state {0} on {1}", state, GetType().ToString()));
      return;
    }

    this.state = state;
    switch (state)
    {
      case ui6.windows.WindowState.CLOSED:
        EnterClosedState();
        break;
      case ui6.windows.WindowState.VISIBLE_DEACTIVATED:
        EnterVisibleDeactivatedState();
        break;
      case ui6.windows.WindowState.VISIBLE_ACTIVE:
        EnterVisibleActiveState();
        break;
    }
  }

  protected virtual void EnterClosedState()
  {
    gestureHandler.IsActive = false;
  }

  protected virtual void EnterVisibleDeactivatedState()
  {
    gestureHandler.IsActive = false;
  }

  protected virtual void EnterVisibleActiveState()
  {
    gestureHandler.IsActive = true;
    CallOnInteracted(); // need for update input consumers
  }

  private void View_OnExpand()
  {
    if (OnExpand != null)
      OnExpand();
  }

  private void View_OnClose()
  {
    if (OnClose != null)
      OnClose();
  }

  protected void CallOnInteracted()
  {
    if (OnInteracted != null)
      OnInteracted();
  }

  public void Consume(input2.IReusableData inputData)
  {
    ConsumeWindowSpecificHotkeys(inputData);
    ConsumeBaseWindowHotkeys(inputData);
  }

  public void Fill(input2.Input2Log log)
  {
    FillWindowSpecificHotkeys(log);
    FillBaseWindowHotkeys(log);
  }

  protected abstract void ConsumeWindowSpecificHotkeys(input2.IReusableData inputData);
  protected abstract void FillWindowSpecificHotkeys(input2.Input2Log log);

  /// <summary>
  /// Consumes Delete, Enter and the left and right arrows unconditionally, and A only while Ctrl is
  /// held, so Ctrl-A is taken but a plain A passes on; up and down arrows go through
  /// baseWindowArrows.
  /// </summary>
  private void ConsumeBaseWindowHotkeys(input2.IReusableData inputData)
  {
    inputData.ConsumeKey(UnityEngine.KeyCode.Delete);
    inputData.ConsumeKey(UnityEngine.KeyCode.Return);
    inputData.ConsumeKey(UnityEngine.KeyCode.LeftArrow);
    inputData.ConsumeKey(UnityEngine.KeyCode.RightArrow);
    if (inputData.AnyCtrlPressed())
      inputData.ConsumeKey(UnityEngine.KeyCode.A);

    baseWindowArrows.Consume(inputData);
  }

  /// <summary>
  /// Lists the same keys that ConsumeBaseWindowHotkeys takes, indented under a heading, with the
  /// arrow consumer's own entries inside that indent.
  /// </summary>
  private void FillBaseWindowHotkeys(input2.Input2Log log)
  {
    log.Add("BaseWindowPresenter");
    log.AddTab();
    log.Add("Delete");
    log.Add("Enter");
    log.Add("Left arrow");
    log.Add("Right arrow");
    log.Add("Ctrl-A");
    baseWindowArrows.Fill(log);
    log.RemoveTab();
  }

  public abstract void RefreshCanvasHack();
}
