/*
 * Holds the serialized references of the transform window and exposes them through a singleton
 * Instance. Visibility is switched by enabling the canvas, and each Unity Update is passed on
 * through OnUpdate so that a non-MonoBehaviour controller can do per-frame work.
 */
using System;
using aux;
using UnityEngine;
using UnityEngine.Rendering;
using V50;
using Debug = UnityEngine.Debug;
using TransformWindow;
using UnityEngine.UI;

using Object = UnityEngine.Object;

public class TransformViewer : MonoBehaviour {

  // buttons
  public Button BtnApply;
  public Button BtnCancel;
  public Button BtnClose;

  // window control
  [SerializeField] Canvas canvas;
  public GUIGesturesHandler5 gestureHandler;

  // scene name
  [Header( "Scene Name" )]
  public Text TextSceneName;
  public LayoutElement SceneNameLayout;

  // units
  [Header( "Units" )]
  public GameObject UnitsLayout;
  public UnitsDropdown UnitsDropdown;

  // coordsystem
  [Header( "Coordinate System" )]
  public GameObject CoordinateSystemLayout;
  public CoordinateSystemDropdown CoordinateSystemDropdown;

  // origin
  [Header( "Origin" )]
  public Text TextOrigin;
  public InputField OriginInputX;
  public InputField OriginInputY;
  public InputField OriginInputZ;

  // rotation
  [Header( "Rotation" )]
  public Text TextAboutVector;
  public RotationPointsDropdown rotationAroundPointDropdown;
  public InputField RotationInputDegrees;
  public InputField RotationInputX;
  public InputField RotationInputY;
  public InputField RotationInputZ;

  // scale
  [Header( "Scale" )] 
  public InputField ScaleInput;
  
  
  

  public static TransformViewer Instance { get { return Singleton<TransformViewer>.Instance; } }

  public event Action OnUpdate;

  // methods
  public void SetIsVisible(bool value) {
    // Only the canvas is switched, so the GameObject stays active and Update keeps raising
    // OnUpdate while hidden; TransformController checks its own IsActive.
    canvas.enabled = value;
  }
  


  void Update() {
    OnUpdate?.Invoke();
  }
}
