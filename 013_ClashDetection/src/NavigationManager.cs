/*
 * Works out each frame which camera navigation sub-mode is active. It uses mouse buttons, modifier
 * keys, movement keys and gamepad input, interpreted by the navigation scheme chosen in settings.
 * The results are published through static properties that raise events only when a value changes.
 * LateUpdate sets SceneNavigationMode first. The change handler then blocks UI input and copies
 * the sub-mode to AdvancedCamera, and IsThisNavigationMode is derived from the same value. The
 * component is enabled only on certain screens, and in Revit mode a selection change moves the
 * navigation pivot to the centre of the selection.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using aux;
using application.logic;
using ui.screens;
using settings;

public sealed class NavigationManager : MonoBehaviour
{
  public const NavigationModeEnum DEFAULT_NAVIGATION = NavigationModeEnum.Hybrid;

  /// <summary>
  /// Returns false while the markup editor is visible. Otherwise the current screen decides, and if
  /// no FeaturesController exists the screen is taken to be SCENE_SCREEN. Screens not listed never
  /// allow navigation.
  /// </summary>
  public static bool IsThisNavigationCompatibleState
  {
    get
    {
      bool allows = true;
      if (LSingleton<MarkupEditor>.IsInstantiated() && MarkupEditor.Instance.Visible)
        return false;

      var featuresController = FeaturesController.Instance;
      ScreensEnum currentScreen = featuresController != null ? featuresController.CurrentState : ScreensEnum.SCENE_SCREEN;
      switch (currentScreen)
      {
        case ScreensEnum.SCENE_SCREEN:
          allows = SceneScreenLogic.Instance.IsAllowsNavigation();
          break;

        case ScreensEnum.RULER_SCREEN:
        case ScreensEnum.SECTION_CUT:
        case ScreensEnum.TRACK_RECORDER_SCREEN:
        case ScreensEnum.POSITION_3D_POINT:
          allows = true;
          break;
        case ScreensEnum.STAMPS_3D_SCREEN:
          allows = !StampsMode3D.Instance.BlocksNavigation();
          break;
        default:
          allows = false;
          break;
      }

      return allows;
    }
  }

  /// <summary>
  /// These static backing fields are shared by every instance and read by other classes through the
  /// properties.
  /// </summary>
  private static bool _isThisNavigationMode;
  private static AdvancedCamera.SceneNavigationSubModeEnum _sceneNavigationMode;

  public static bool IsThisNavigationMode
  {
    get => _isThisNavigationMode;
    // Assigning the same value again raises no event, so LateUpdate can set the value every frame
    // without firing repeatedly.
    private set
    {
      if (_isThisNavigationMode == value)
        return;

      _isThisNavigationMode = value;

      OnIsThisNavigationModeWasChanged?.Invoke();
    }
  }

  public static event System.Action OnIsThisNavigationModeWasChanged;

  public static AdvancedCamera.SceneNavigationSubModeEnum SceneNavigationMode
  {
    get => _sceneNavigationMode; 
    private set
    {
      if (_sceneNavigationMode == value)
        return;

      _sceneNavigationMode = value;

      OnSceneNavigationModeWasChanged?.Invoke();
    }
  }
  public static event System.Action OnSceneNavigationModeWasChanged;

  public static NavigationManager Initialize() => Singleton<NavigationManager>.Instance;

  void Awake()
  {
    // Needs FeaturesController.Instance to exist by the time Awake runs.
    FeaturesController.Instance.CurrentStateChanged += ScreenWasChangedHandler;
    OnSceneNavigationModeWasChanged += SceneNavigationModeWasChangedHandler;
  }

  void Start()
  {
    SceneBuilder.OnChangedVisualState += VisualStateChangeHandler;
  }

  void SceneNavigationModeWasChangedHandler()
  {
    var inNavigationMode = SceneNavigationMode != AdvancedCamera.SceneNavigationSubModeEnum.None;
    // UI input is ignored whenever any sub-mode is active.
    UIHelper.IgnoreInput = inNavigationMode;
    SynchronizeSubNavigation(inNavigationMode);

  }

  void VisualStateChangeHandler(SceneBuilder.ChangedVisualState stateChange)
  {


    // Only selection changes in Revit navigation move the pivot.
    if (stateChange.Selection)
    {
      if (SettingsService.Instance == null || SettingsService.Instance.CurrentSettings.NavigationMode != NavigationModeEnum.Revit)
        return;

      if (Scene.vimRoot != null)
      {
        if (SceneBuilder.Instance?.TreeModel != null)
        {
          SceneBuilder.Instance.TreeModel.GetIsSelectedAABB(out Vector3 min, out Vector3 max);
          // Places the pivot at the centre of the selection's bounding box. For example, min
          // (0,0,0) and max (4,2,6) give (2,1,3).
          Scene.vimRoot.navigatePivot = (min + max)/2f;
          Scene.vimRoot.navigatePivot_trayStartAnimate();
        }
      }
    }
  }

  void ScreenWasChangedHandler(ScreensEnum from, ScreensEnum to)
  {
    switch (to)
    {
      case ScreensEnum.SCENE_SCREEN:
      case ScreensEnum.RULER_SCREEN:
      case ScreensEnum.SECTION_CUT:
      case ScreensEnum.TRACK_RECORDER_SCREEN:
      case ScreensEnum.STAMPS_3D_SCREEN:
      case ScreensEnum.POSITION_3D_POINT:
        // Enabling or disabling the component turns LateUpdate on or off, and disabling also
        // triggers the reset in OnDisable.
        enabled = true;
        break;
      default:
        enabled = false;
        break;
    }
  }


  Vector3 hybridStartRotateMousePos = Vector3.zero;

  void LateUpdate()
  {
    if (Scene.vimRoot == null)
      return;

    var  rX = GamepadRightAnalog.GetXAxis(true);
    var rY = GamepadRightAnalog.GetYAxis(true);
    var horGamepad = InputSystem.Instance.InputGetAxisHorizontalGamepad();
    var verGamepad = InputSystem.Instance.InputGetAxisVerticalGamepad();

    // The left stick uses a 0.1 dead zone and the right stick 0.001. GetButtonUp also counts the
    // frame on which the A button is released.
    var isGamepadUsed = Mathf.Abs(horGamepad) > 0.1f
    || Mathf.Abs(verGamepad) > 0.1f
    || Mathf.Abs(rY) > 0.001f || Mathf.Abs(rX) > 0.001f
    || Input.GetButton("Xbox_A") || Input.GetButtonUp("Xbox_A")
    || Input.GetButton("PS_A") || Input.GetButtonUp("PS_A");


    // The sub-mode must be set first. Its setter runs SynchronizeSubNavigation synchronously, and
    // DetermineIsThisNavigationMode then reads the new value.
    SceneNavigationMode = DetermineSubNavigationMode(isGamepadUsed);
    IsThisNavigationMode = DetermineIsThisNavigationMode(isGamepadUsed); 
  }

  void OnDisable()
  {
    // Re-evaluates once with no gamepad input, so the static flags follow the screen that caused
    // the component to be disabled.
    SceneNavigationMode = DetermineSubNavigationMode(false);
    IsThisNavigationMode = DetermineIsThisNavigationMode(false);
  }


  /// <summary>
  /// In Naviswork, a camera sub-mode other than None overrides the sub-mode chosen from input. That
  /// assignment raises the event again, and the nested call finds the values equal and ends.
  /// Finally the camera receives the resulting sub-mode.
  /// </summary>
  void SynchronizeSubNavigation(bool inNavigationMode)
  {
    var advancedCamera = Singleton<AdvancedCamera>.Instance;
    if (Singleton<SettingsService>.Instance == null || advancedCamera == null)
      return;

    var currentState = SettingsService.Instance.CurrentSettings.NavigationMode;
    if (inNavigationMode)
    {
      if (currentState == NavigationModeEnum.SketchUp)
      {
        // SketchUp rotation refreshes its pivot only when the Rotate sub-mode begins.
        if (SceneNavigationMode == AdvancedCamera.SceneNavigationSubModeEnum.Rotate)
          AdvancedCamera.UpdateSketchUpPivot();
      }
      else if (currentState == NavigationModeEnum.Naviswork)
      {
        if (advancedCamera.navigateSubMode == AdvancedCamera.SceneNavigationSubModeEnum.None)
          advancedCamera.normalizedMouseOffset = Vector2.zero;
        else
          SceneNavigationMode = advancedCamera.navigateSubMode;
      }
    }
    else
    {
      // Leaving navigation in Naviswork clears the mouse offset, which stops NavisFly turning.
      if (currentState == NavigationModeEnum.Naviswork)
        advancedCamera.normalizedMouseOffset = Vector2.zero;
    }


    // The pan speed is recalculated each time Pan is entered.
    if (SceneNavigationMode == AdvancedCamera.SceneNavigationSubModeEnum.Pan)
      advancedCamera.RecalculatePanSpeed();

    advancedCamera.navigateSubMode = SceneNavigationMode;
  }

  bool DetermineIsThisNavigationMode(bool isGamepadUsed)
  {
    // True only when the screen allows navigation and some sub-mode is active.
    if (!IsThisNavigationCompatibleState)
      return false;

    return SceneNavigationMode != AdvancedCamera.SceneNavigationSubModeEnum.None;
  }

  /// <summary>
  /// The guards are checked in order, and any one of them gives None. The hover guard applies only
  /// when navigation is not already running, so a drag that passes over UI elements continues.
  /// </summary>
  AdvancedCamera.SceneNavigationSubModeEnum DetermineSubNavigationMode(bool isGamepadUsed)
  {
    if (!IsThisNavigationCompatibleState)
      return AdvancedCamera.SceneNavigationSubModeEnum.None;
    else if (Singleton<SettingsService>.Instance == null)
      return AdvancedCamera.SceneNavigationSubModeEnum.None;
    else if (!SettingsService.Instance.CurrentSettings.NavigationEnable)
      return AdvancedCamera.SceneNavigationSubModeEnum.None;
    else if (UIHelper.IsSomeInputFieldFocusedLastTwoFrames)
      return AdvancedCamera.SceneNavigationSubModeEnum.None;
    else if (Scene.vimRoot == null)
      return AdvancedCamera.SceneNavigationSubModeEnum.None;
    else if (SceneNavigationMode == AdvancedCamera.SceneNavigationSubModeEnum.None && UIHelper.IsAnyElementFocusedOrHovered && !isGamepadUsed)
      return AdvancedCamera.SceneNavigationSubModeEnum.None;


    else if (SettingsService.Instance.CurrentSettings.IsGameNavigation)
    {
      // In game navigation, the middle button pans. The right button, move keys, V, look keys,
      // Shift without Ctrl, or gamepad input select Game.
      if (Mouse2)
        return AdvancedCamera.SceneNavigationSubModeEnum.Pan;

      var inputSettings = Singleton<AdvancedCamera>.Instance.inputSettings;
      if (Mouse1 || AnyMoveButton || Input.GetKey(KeyCode.V) || AnyLookButton(inputSettings) || (InputHelper.IsAnyShiftPressed && !InputHelper.IsAnyControlPressed) || isGamepadUsed)
        return AdvancedCamera.SceneNavigationSubModeEnum.Game;
    }
    else if (SettingsService.Instance.CurrentSettings.NavigationMode == NavigationModeEnum.Revit)
    {
      // The order matters here: the right button with move keys and Shift is Game, while Shift
      // with the right or middle button and no move keys is Rotate.
      if (Mouse1 && AnyMoveButton && InputHelper.IsAnyShiftPressed)
        return AdvancedCamera.SceneNavigationSubModeEnum.Game;
      else if (Mouse2 && !InputHelper.IsAnyShiftPressed && !InputHelper.IsAnyControlPressed)
        return AdvancedCamera.SceneNavigationSubModeEnum.Pan;
      else if ((Mouse1 || Mouse2) && InputHelper.IsAnyShiftPressed && !InputHelper.IsAnyControlPressed)
        return AdvancedCamera.SceneNavigationSubModeEnum.Rotate;
      else if ((Mouse1 || Mouse2) && !InputHelper.IsAnyShiftPressed && InputHelper.IsAnyControlPressed)
        return AdvancedCamera.SceneNavigationSubModeEnum.Pivot;
      else if (Mouse1 || AnyMoveButton || isGamepadUsed)
        return AdvancedCamera.SceneNavigationSubModeEnum.Game;
    }
    else if (SettingsService.Instance.CurrentSettings.NavigationMode == NavigationModeEnum.SketchUp)
    {
      // In SketchUp, the middle button rotates, or pans when Shift is held.
      if (Mouse2 && !InputHelper.IsAnyShiftPressed)
        return AdvancedCamera.SceneNavigationSubModeEnum.Rotate;
      else if (Mouse2 && InputHelper.IsAnyShiftPressed)
        return AdvancedCamera.SceneNavigationSubModeEnum.Pan;
      else if (Mouse1 || AnyMoveButton || isGamepadUsed)
        return AdvancedCamera.SceneNavigationSubModeEnum.Game;
    }
    else if (SettingsService.Instance.CurrentSettings.NavigationMode == NavigationModeEnum.Hybrid)
    {
      // In Hybrid, the pivot is updated on the frame any mouse button goes down, before the
      // sub-mode is chosen.
      if (Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1) || Input.GetMouseButtonDown(2))
        AdvancedCamera.UpdateHybridPivotByMouse();

      // The right button with move keys is Game. The left button, or the middle button with Ctrl
      // or Shift, is Rotate. The middle button alone is Pan.
      if (Mouse1 && AnyMoveButton)
        return AdvancedCamera.SceneNavigationSubModeEnum.Game;

      else if (Mouse0 || (Mouse2 && (InputHelper.IsAnyControlPressed || InputHelper.IsAnyShiftPressed)))
        return AdvancedCamera.SceneNavigationSubModeEnum.Rotate;
      else if (Mouse2)
        return AdvancedCamera.SceneNavigationSubModeEnum.Pan;
      else if (Mouse1 || AnyMoveButton || isGamepadUsed)
        return AdvancedCamera.SceneNavigationSubModeEnum.Game;
    }
    else if (SettingsService.Instance.CurrentSettings.NavigationMode == NavigationModeEnum.Naviswork)
    {
      // In Naviswork, the left button flies, or moves when Ctrl is held, and the middle button
      // moves.
      if (Mouse0)
      {
        if (InputHelper.IsAnyControlPressed)
          return AdvancedCamera.SceneNavigationSubModeEnum.NavisMove;
        else
          return AdvancedCamera.SceneNavigationSubModeEnum.NavisFly;
      }
      else if (Mouse2)
        return AdvancedCamera.SceneNavigationSubModeEnum.NavisMove;
      else if (Mouse1 || AnyMoveButton || isGamepadUsed)
        return AdvancedCamera.SceneNavigationSubModeEnum.Game;
    }

    // Reached when no button combination matches the active scheme.
    return AdvancedCamera.SceneNavigationSubModeEnum.None;
  }

  bool AnyMoveButton
  {
    get => InputSystem.Instance.IsNavigationPresent;

  }

  /// <summary>
  /// The look keys come from AdvancedCamera's input settings and are checked only in game
  /// navigation.
  /// </summary>
  bool AnyLookButton(AdvancedCamera.InputSettings inputSettings) 
  {
    return
      Input.GetKey(inputSettings.lookLeft) || Input.GetKey(inputSettings.lookRight) ||
      Input.GetKey(inputSettings.lookUp) || Input.GetKey(inputSettings.lookDown);
  }

  /// <summary>
  /// KeyCode.Mouse0, Mouse1 and Mouse2 are the left, right and middle buttons, and these checks
  /// stay true for every frame the button is held.
  /// </summary>
  bool Mouse0 => Input.GetKey(KeyCode.Mouse0);
  bool Mouse1 => Input.GetKey(KeyCode.Mouse1);
  bool Mouse2 => Input.GetKey(KeyCode.Mouse2);
}
