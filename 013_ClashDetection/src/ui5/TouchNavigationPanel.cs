/*
 * Touch panel with two gyroscope controls backed by the gyroscope controller's activation flag.
 * One button toggles activation, the other turns it on only while held down, and any screen change
 * turns both activation and hold off. The panel's canvas is hidden in Start, and Refresh updates
 * the two toggle visuals only while the panel is visible. Listeners on the gyroscope and features
 * controllers are added in Start and removed in OnDestroy, each removal guarded against a missing
 * instance.
 */
using aux;
using application.logic;
using UnityEngine;
using UnityEngine.EventSystems;
using Menu.Scripts.Gyroscope;

namespace ui5 {
  sealed public class TouchNavigationPanel : MonoBehaviour {

    static public TouchNavigationPanel Instance { get { return Singleton<TouchNavigationPanel>.Instance; } }

    [System.NonSerialized]
    Canvas canvas;

    [SerializeField]
    Toggle5 gyroStateElement;

    [SerializeField]
    Area5 gyroStateButton;


    [SerializeField]
    Toggle5 gyroHoldElement;

    [SerializeField]
    Area5 gyroHoldButton;
    
    
    public bool IsVisible {
      get {
        return canvas.enabled;
      }
      private set {
        if ( canvas.enabled == value  ) return;
        
        canvas.enabled = value;
      }
    }

    public bool IsGyroActivated {
      get {
        return GyroscopeController.Instance.IsActivated;
      }
      private set {
        GyroscopeController.Instance.IsActivated = value;
      } 
    }


    bool _isGyroHolded = false;
    public bool IsGyroHolded {
      get {
        return _isGyroHolded;
      }
      private set {
        if ( _isGyroHolded == value ) return;
        _isGyroHolded =  value;
      } 
    }


    void Awake() {
     
    }

    void Start() {
      canvas = GetComponent<Canvas>();
      IsVisible = false;

      gyroStateButton.onPointerClickWasOccurred += GyroStateButtonClickHanlder;

      gyroHoldButton.onPointerDownWasOccurred += GyroHoldButtonDownHanlder;
      gyroHoldButton.onPointerUpWasOccurred += GyroHoldButtonUpHanlder;

      GyroscopeController.Instance.OnIsActivatedWasChanged +=  Refresh ;

      Singleton<FeaturesController>.Instance.CurrentStateChanged += OnScreenWasChanged;

      Refresh();
    }


    void OnDestroy() {
      if ( GyroscopeController.Instance != null ) GyroscopeController.Instance.OnIsActivatedWasChanged -= Refresh;
      if ( Singleton<FeaturesController>.Instance != null ) Singleton<FeaturesController>.Instance.CurrentStateChanged -= OnScreenWasChanged;
    }

   

    void GyroStateButtonClickHanlder(PointerEventData eventData) {
      IsGyroActivated = !IsGyroActivated;
      // A tap on the state button always ends any hold.
      IsGyroHolded = false;
    }

    void GyroHoldButtonDownHanlder(PointerEventData eventData) {
      // The right-hand assignment runs first, so the hold flag is already set by the time
      // activation changes.
      IsGyroActivated = IsGyroHolded = true;
    }

    void GyroHoldButtonUpHanlder(PointerEventData eventData) {
      IsGyroActivated = IsGyroHolded = false;
    }

    void OnScreenWasChanged(ScreensEnum from, ScreensEnum to) {
      IsGyroActivated = IsGyroHolded = false;
    }

    void Refresh() {
      if ( !IsVisible ) return;
      RefreshElements();
    }


    void RefreshElements() {
      // At most one toggle shows as on: the state toggle while activated without holding, and the
      // hold toggle while activated by holding.
      gyroStateElement.SetState(IsGyroActivated && !IsGyroHolded);
      gyroHoldElement.SetState(IsGyroActivated && IsGyroHolded);
    }

  }
}
