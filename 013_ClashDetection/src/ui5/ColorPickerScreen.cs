/*
 * Runs a modal color picker in which the color wheel holds the current color. Wheel changes push
 * their base color and brightness into the brightness, RGB and hex controls, and edits in those
 * controls push back into the wheel. Visibility lives in an evented bool that switches the canvas
 * and the active flag together. Open and OpenWithLastUsedColor set the start color, store the
 * three caller callbacks, keep the window on screen and show it. OK, reset and cancel each hide
 * the dialog before calling their callback, and OK also records the color in the recent list. As
 * an input and gesture blocker, it handles Escape and Return itself and swallows all other input.
 */
using UnityEngine;
using UnityEngine.UI;
using uCP;
using UnityEngine.EventSystems;
using application.logic;
using System.Collections.Generic;
using input2;
using System;

namespace ui5 {
  [RequireComponent(typeof(Selectable))]
  sealed public class ColorPickerScreen : MonoBehaviour, IToggleConsumer {
    static public Color32 ColorNone = new Color32( 0, 0, 0, 1 );
    private EventedProperty<bool> VisibleProp = new EventedProperty<bool>();

    [SerializeField]
    private Canvas canvas;

    [SerializeField]
    private GUIGesturesHandler5 gestureHandler;

    [SerializeField]
    private RectTransform panelElement;

    [SerializeField]
    private RecentColorController recentColorController;

    [SerializeField]
    private UnityEngine.UI.MoveablePanel moveablePanelController;

    [SerializeField]
    private RectTransform recentColorAreaRT;

    [SerializeField]
    private RectTransform bottomLayerRT;

    [SerializeField]
    private RectTransform windowRT;

    [SerializeField]
    private RectTransform verticalScrollbarRT;

    [Header("Buttons")]
    [SerializeField]
    private Button resetColorBtn;

    [SerializeField]
    private Button okBtn;

    [SerializeField]
    private Button cancelBtn;

    [Header("Color wheel")]
    [SerializeField]
    private ColorPickerController pickerController;

    [Header("Brightness")]
    [SerializeField]
    private ColorSliderController brightnessController;

    [SerializeField]
    private ColorInputField brightnessText;

    [Header("RGB")]
    [SerializeField]
    private ColorSliderController rSlider;

    [SerializeField]
    private ColorInputField rText;

    [Space]
    [SerializeField]
    private ColorSliderController gSlider;

    [SerializeField]
    private ColorInputField gText;

    [Space]
    [SerializeField]
    private ColorSliderController bSlider;

    [SerializeField]
    private ColorInputField bText;

    [Space]
    [SerializeField]
    private ColorInputField hexText;


    private bool isActive;
    private Selectable focusHandler;

    /// <summary>
    /// Reads straight from the wheel. Setting it also marks the color as selected in the
    /// recent-colors list.
    /// </summary>
    public Color SelectedColor {
      get {
        return pickerController.Color;
      }

      private set {
        recentColorController.SetSelectedColor( value );
        pickerController.Color = value;
      }
    }

    private Action onCancelCallback;
    private Action onColorResetCallback;
    private Action<Color32> onColorPicked;

    static public ColorPickerScreen Instance { get { return aux.Singleton<ColorPickerScreen>.Instance; } }

    /// <summary>
    /// Heights in pixels for tablet and non-tablet layouts. They are applied only once, in Awake,
    /// by RefreshSizeByPlatform.
    /// </summary>
    private int bottomLayerHeight { get { return GlobalObservers.Is_Tablet.Value ? 49 : 41; } }
    private int recentColorAreaHeight { get { return GlobalObservers.Is_Tablet.Value ? 138 : 146; } }

    public void FocusScreen(GameObject obj) {
      // Selection is skipped when there is no event system and while one is already mid-selection,
      // because the EventSystem rejects a nested SetSelectedGameObject call.
      if ( EventSystem.current != null && !EventSystem.current.alreadySelecting)
        EventSystem.current.SetSelectedGameObject( obj );
    }

    public bool IsActive { get { return isActive; } }

    /// <summary>
    /// After the Escape and Return triggers are matched, all remaining input data is consumed so
    /// nothing behind the picker reacts to it.
    /// </summary>
    public void Consume(IReusableData inputData) {
      Strategy.Consume( inputData, this.hotkeys );
      inputData.ConsumeAllData();
    }

    List<TriggerData> hotkeys = new List<TriggerData>();

    public void Fill(Input2Log log) {
      log.Add( "Color Picker" );
      TriggerData.Fill( log, this.hotkeys, true );
    }

    void InitializeHotkeys() {
      // Escape runs the Cancel handler and Return runs the OK handler, the same ones the buttons
      // use.
      hotkeys.Add( TriggerData.Generate( cancelBtn, new HotKeyConfig( KeyCode.Escape ) ) );
      hotkeys.Add( TriggerData.Generate( okBtn, new HotKeyConfig( KeyCode.Return ) ) );
    }

    #region Base
    void Awake() {
      iGUIHelper.RegisterUI5Msg( VisibleProp );
      // Each visibility change sets isActive and the canvas together, so Update's focus keeping
      // follows what is on screen.
      aux.TypeHelper.SetHandlerAndRefresh( VisibleProp, value => {
        isActive = value;
        canvas.enabled = value;
      }  );

      focusHandler = GetComponent<Selectable>();

      okBtn.onClick.AddListener( ColorPickedHandler );
      resetColorBtn.onClick.AddListener( ColorResetHandler );
      cancelBtn.onClick.AddListener( CancelHandler );

      // Base color, color and brightness changes on the wheel all fan out the same way: first to
      // the brightness controls, then to the RGB and hex controls, then to the recent-color
      // selection.
      pickerController.OnBaseColorWasChanged += wheel2Brightness;
      pickerController.OnBaseColorWasChanged += wheel2rgb;
      pickerController.OnBaseColorWasChanged += () => {
        recentColorController.SetSelectedColor( pickerController.Color );
      };

      pickerController.OnColorWasChanged += wheel2Brightness;
      pickerController.OnColorWasChanged += wheel2rgb;
      pickerController.OnColorWasChanged += () => {
        recentColorController.SetSelectedColor( pickerController.Color );
      };

      pickerController.OnBrightnessWasChanged += wheel2Brightness;
      pickerController.OnBrightnessWasChanged += wheel2rgb;
      pickerController.OnBrightnessWasChanged += () => {
        recentColorController.SetSelectedColor( pickerController.Color );
      };

      // The brightness controls set only the wheel's brightness, while the RGB sliders, RGB fields
      // and hex field set both base color and brightness. The reverse pushes in wheel2Brightness
      // and wheel2rgb use the controls' BaseColor and Brightness setters, which do not raise
      // OnColorWasChanged, so the two directions do not feed into each other.
      brightnessController.OnColorWasChanged += brightness2wheel;
      brightnessText.OnColorWasChanged += brightness2wheel;


      rSlider.OnColorWasChanged += rgb2Wheel;
      gSlider.OnColorWasChanged += rgb2Wheel;
      bSlider.OnColorWasChanged += rgb2Wheel;

      rText.OnColorWasChanged += rgb2Wheel;
      gText.OnColorWasChanged += rgb2Wheel;
      bText.OnColorWasChanged += rgb2Wheel;
      hexText.OnColorWasChanged += rgb2Wheel;

      recentColorController.OnColorSelected += RecentColor_OnSelectColor;

      aux.LSingleton<Input2>.Instance.RegisterBlocker( this );

      //hotkeys
      InitializeHotkeys();

      // size
      RefreshSizeByPlatform();

      // A dragged window is pulled back to the screen centre when its pivot ends up outside the
      // allowed band.
      moveablePanelController.OnEndDragEvent += () => StayInScreenRect( windowRT );

      aux.LSingleton<Panels3D>.Instance.AddGestureBlocker( GetBlocker(), GestureHandlersBuilder.Priority.Blocker, true );
    }

    private void RefreshSizeByPlatform() {
      bottomLayerRT.sizeDelta = new Vector2( bottomLayerRT.sizeDelta.x, bottomLayerHeight );
      recentColorAreaRT.sizeDelta = new Vector2( recentColorAreaRT.sizeDelta.x, recentColorAreaHeight );
      verticalScrollbarRT.offsetMin = new Vector2( verticalScrollbarRT.offsetMin.x, bottomLayerHeight );
    }

    void Update() {
      // While the picker is open, focus is pulled back whenever it leaves the picker's children,
      // so keyboard input keeps going to the dialog.
      if ( !isActive ) return;
      if ( focusHandler != null && !UIHelper.IsElementInChildrenFocused( focusHandler.transform ) )
        FocusScreen( focusHandler.gameObject );
    }
    #endregion Base

    void wheel2Brightness() {
      brightnessController.BaseColor = pickerController.BaseColor;
      brightnessController.Brightness = pickerController.Brightness;

      brightnessText.BaseColor = pickerController.BaseColor;
      brightnessText.Brightness = pickerController.Brightness;
    }

    void wheel2rgb() {

      rSlider.BaseColor = pickerController.BaseColor;
      rSlider.Brightness = pickerController.Brightness;

      gSlider.BaseColor = pickerController.BaseColor;
      gSlider.Brightness = pickerController.Brightness;

      bSlider.BaseColor = pickerController.BaseColor;
      bSlider.Brightness = pickerController.Brightness;

      rText.BaseColor = pickerController.BaseColor;
      rText.Brightness = pickerController.Brightness;

      gText.BaseColor = pickerController.BaseColor;
      gText.Brightness = pickerController.Brightness;

      bText.BaseColor = pickerController.BaseColor;
      bText.Brightness = pickerController.Brightness;

      hexText.BaseColor = pickerController.BaseColor;
      hexText.Brightness = pickerController.Brightness;

    }

    void brightness2wheel(ColorPropertyController controller) {
      pickerController.Brightness = controller.Brightness;
    }


    void rgb2Wheel(ColorPropertyController controller) {
      // Each RGB or hex edit arrives split into base color and brightness, the split made by
      // ColorPropertyController's Color setter, and the wheel takes both at once.
      pickerController.SetColor( controller.BaseColor, controller.Brightness );
    }

    public void Open(Color32 color, Action OnCancel, Action OnColorReset, Action<Color32> OnColorPicked) {
      SelectedColor = color;
      Show( OnCancel, OnColorReset, OnColorPicked );
    }

    public void OpenWithLastUsedColor(Action OnCancel, Action OnColorReset, Action<Color32> OnColorPicked) {
      SelectedColor = recentColorController.GetRecentColor();
      Show( OnCancel, OnColorReset, OnColorPicked );
    }

    private void Show(Action OnCancel, Action OnColorReset, Action<Color32> OnColorPicked) {
      HelperV5.HackRefreshCanvasPixelPerfect( gameObject );
      recentColorController.OnOpen();
      onCancelCallback = OnCancel;
      onColorResetCallback = OnColorReset;
      this.onColorPicked = OnColorPicked;
      StayInScreenRect( windowRT );
      SetIsVisible( true );
    }

    /// <summary>
    /// The window pivot, in screen pixels, must lie inside a band that leaves 33 scaled pixels free
    /// at the bottom and at the top. On a 1080-pixel-high screen at scale 1 the band spans y 33 to
    /// 1047, so a pivot at y 1060 is moved to the band centre, (width/2, 540). In forced VR mode
    /// the position is left untouched.
    /// </summary>
    void StayInScreenRect(RectTransform rectTrasnform) {
      if ( VRManager.VRForced ) return;
      Vector2 screenPoint = RectTransformUtility.WorldToScreenPoint( aux.UnityHelpers.UICamera, rectTrasnform.position );
      Rect screenRect = new Rect();
      screenRect.x = 0;
      screenRect.y = 33 * aux.UnityHelpers.ui3Scale;
      screenRect.width = Screen.width;
      screenRect.height = Screen.height - 33 * aux.UnityHelpers.ui3Scale - 33 * aux.UnityHelpers.ui3Scale;
      if ( !screenRect.Contains( screenPoint ) ) {
        screenPoint = screenRect.center;
      }
      rectTrasnform.position = screenPoint;
    }

    private void RecentColor_OnSelectColor(Color color) {
      SelectedColor = color;
    }

    private void CancelHandler() {
      // The dialog hides before the callback runs, so a callback that reopens the picker is not
      // undone by this hide.
      SetIsVisible( false );
      onCancelCallback?.Invoke();
    }

    private void ColorResetHandler() {
      SetIsVisible( false );
      onColorResetCallback?.Invoke();
    }

    private void ColorPickedHandler() {
      // OK is the only path that records the color in the recent list; reset and cancel leave that
      // list unchanged.
      recentColorController.AddColor( SelectedColor );
      SetIsVisible( false );
      onColorPicked?.Invoke( SelectedColor );
    }

    private void SetIsVisible(bool value) {
      VisibleProp.Value = value;
    }

    public IGestureHandler GetBlocker() {
      return gestureHandler;
    }
  }
}
