/*
 * Turns look input from touch, gyro, keyboard, mouse, a SpaceWare device and the wheel into
 * rotation of this transform, one instance per axis. The Inject methods only add to per-frame
 * accumulators. Update applies them once and then zeroes them, so each delta is used exactly once.
 * Game mode smooths yaw and pitch toward stored targets and moves the camera through
 * advancedCamera.Move. Non-game mode turns at once and orbits the transform around
 * Scene.vimRoot.navigatePivot. Start reads sensitivity, inertia and inversion from settings, and
 * the handlers subscribed in Awake keep them current.
 */
using System;
using aux;
using settings;
using UnityEngine;

public class MouseLookAdvanced : MonoBehaviour {
  /// <summary>
  /// MouseX turns around the local Y axis (yaw), and MouseY tilts around the local X axis (pitch);
  /// each instance acts on only its own axis.
  /// </summary>
  public enum RotationAxes { MouseX = 1, MouseY = 2 }
  public RotationAxes axes = RotationAxes.MouseX;

  float keyboardRotationSensivity = 0.18f;
  float commonSensitivity = 0.5f;

  public float minimumX = -360F;
  public float maximumX = 360F;


  /// <summary>
  /// Pitch limits in degrees, applied by ClampRotation after the angle is wrapped into the
  /// -180..180 range.
  /// </summary>
  public float minimumY = -60F;
  public float maximumY = 60F;

  float rotationSensitivity = 0.2f; //почувствительность поворота
  /// <summary>
  /// Together with rotationSensitivity this sets the Slerp step in Smooth; the product 0.12 gives a
  /// step of deltaTime / 0.12.
  /// </summary>
  float rotationInertia = 0.6f; //инерция поворота 

  /// <summary>
  /// Target yaw for game-mode smoothing; it accumulates mouse deltas, and ApplyTransform resets it
  /// to the current rotation.
  /// </summary>
  Quaternion rotationX = Quaternion.identity;

  /// <summary>
  /// Touch and gyro deltas, kept apart from deltaAngles because Update lets them bypass the
  /// navigation-mode checks.
  /// </summary>
  Vector2 touchDeltaAngles = Vector2.zero;
  Vector2 deltaAngles = Vector2.zero;
  Vector2 deltaSpaceWare = Vector2.zero;


  /// <summary>
  /// Pitch in degrees with positive meaning up, which is the negative of the local X Euler angle.
  /// </summary>
  float rotationY = 0F;

  bool inversionY;
  bool inversionX;

  public AdvancedCamera advancedCamera { get; set; }
 

  public void InjectLookAxisByGyro(Vector2 delta)
  {
    // Gyro deltas are added unscaled, unlike touch deltas, which go through commonSensitivity.
    touchDeltaAngles += (delta);
  }

  public void InjectLookAxisByTouch(Vector2 delta)
  {
    touchDeltaAngles += (delta* commonSensitivity);
  }

  public void InjectLookAxisByKeyboard(Vector2 delta)
  {
    // With the default values, a keyboard delta of 1 becomes 0.5 * 0.18 = 0.09 degrees.
    deltaAngles += delta * commonSensitivity * keyboardRotationSensivity;
  }

  public void InjectLookAxisByMouse(Vector2 delta)
  {
    deltaAngles += delta * commonSensitivity;
  }
  public void InjectSpaceWare(Vector2 delta)
  {
    deltaSpaceWare += delta;
  }

  float deltaWheel = 0;
  /// <summary>
  /// The wheel value is overwritten, not summed, so only the last injection before Update counts.
  /// </summary>
  public void InjectMouseWheel(float _deltaWheel) => deltaWheel = _deltaWheel;

  public void Update()
  {
    // Touch or gyro input wins. Mouse and keyboard deltas are used only when the screen has no
    // active touches.
    if (touchDeltaAngles != Vector2.zero)
      UpdateGameMode(touchDeltaAngles);
    else if (Input.touchCount == 0)
    {
      if (currentSettings.IsGameNavigation || advancedCamera.IsGameNavigationCompatible())
        UpdateGameMode(deltaAngles);
      else
        UpdateNonGameMode();
    }

    // Every accumulator is cleared, including any input that was not applied this frame.
    touchDeltaAngles = Vector2.zero;
    deltaAngles = Vector2.zero;
    deltaSpaceWare = Vector2.zero;
    deltaWheel = 0;
  }

  void UpdateGameMode(Vector2 delta)
  {
    // In Camera and Helicopter modes, SpaceWare input is treated like mouse look. In the other
    // modes it orbits the camera around the navigation pivot.
    if (deltaSpaceWare != Vector2.zero)
    {
      if (advancedCamera.navigateSpaceWareMode == Navigation3dConnexionModeEnum.Camera ||
          advancedCamera.navigateSpaceWareMode == Navigation3dConnexionModeEnum.Helicopter)
      {
        delta += deltaSpaceWare;
      }
      else
      {
        var navigatePivot = Vector3.zero;
        if (Scene.vimRoot != null)
          navigatePivot = Scene.vimRoot.navigatePivot;

        // The offset from the pivot is stored in local space and turned back into world space
        // after the rotation, so it swings with the new orientation. Moving by the difference
        // keeps the camera the same distance from the pivot.
        Vector3 diffPos = transform.position - navigatePivot;
        diffPos = transform.InverseTransformDirection(diffPos);
        if (axes == RotationAxes.MouseX)
        {
          if (Mathf.Abs(deltaSpaceWare.x) > 0.001f)
          {
            transform.localRotation *= Quaternion.Euler(0, deltaSpaceWare.x, 0);
            diffPos = transform.TransformDirection(diffPos);
            advancedCamera.Move(navigatePivot + diffPos - transform.position);
          }
        }
        else if (axes == RotationAxes.MouseY)
        {
          if (Mathf.Abs(deltaSpaceWare.y) > 0.001f)
          {
            // This transform's local height is removed so the target can be compared with
            // advancedCamera's own position.
            var y = transform.localPosition.y;
            // The pitch is re-read from the transform. A local X of 350 gives -350, which
            // ClampRotation wraps to +10, or 10 degrees up.
            rotationY = -transform.localEulerAngles.x;
            rotationY += deltaSpaceWare.y;
            rotationY = this.ClampRotation(rotationY);
            transform.localRotation = Quaternion.Euler(-rotationY, transform.localEulerAngles.y, 0);

            diffPos = transform.TransformDirection(diffPos);
            var newPosV = navigatePivot + diffPos;
            newPosV.y -= y;
            advancedCamera.Move(newPosV - advancedCamera.transform.position);
          }
        }
        // Re-syncs rotationX and rotationY to the orbit result, so the smoothing below does not
        // pull the rotation back to old targets.
        this.ApplyTransform();
      }
    }

    var viewerIglooBridge = Singleton<ViewerIglooControllerBridge>.Instance;
    // While the Igloo bridge is active and has a controller state, it owns the view and local look
    // input is ignored.
    if (viewerIglooBridge.iglooModeIsActive && viewerIglooBridge.IglooController != ViewerIglooControllerBridge.state.None)
      return;

    if (axes == RotationAxes.MouseX)
    {
      Camera camera3d = UnityHelpers.Camera3d;
      var initialPos = camera3d.transform.position;
      // Camera3d's world position is sampled before and after the yaw, and the camera is moved
      // back by the difference. This cancels any shift caused by turning around an offset pivot.
      rotationX = rotationX * Quaternion.Euler(0, delta.x * (inversionX ? -1 : 1), 0);
      transform.localRotation = Smooth(transform.localRotation, rotationX);
      var newPos = camera3d.transform.position;
      advancedCamera.Move(initialPos - newPos);
    }
    else if (!VRManager.VRForced)
    {
      // The pitch target accumulates here and is not re-read from the transform, so smoothing
      // keeps pulling toward it over later frames.
      rotationY += delta.y * (inversionY ? -1 : 1);
      rotationY = this.ClampRotation(rotationY);
      var currentRot = transform.localRotation;
      var targetRot = Quaternion.Euler(-rotationY, transform.localEulerAngles.y, 0);
      transform.localRotation = Smooth(currentRot, targetRot);

    }
  }

  /// <summary>
  /// Applies rotation at once, with no smoothing, and turns the transform around the navigation
  /// pivot.
  /// </summary>
  void UpdateNonGameMode()
  {
    var navigatePivot = Vector3.zero;
    if (Scene.vimRoot != null)
      navigatePivot = Scene.vimRoot.navigatePivot;

    var diffPos = transform.position - navigatePivot;
    diffPos = transform.InverseTransformDirection(diffPos);

    // In Object and Target modes, SpaceWare input joins the mouse orbit. In Camera and Helicopter
    // modes it is applied in place further down.
    if (deltaSpaceWare != Vector2.zero)
      if (advancedCamera.navigateSpaceWareMode == Navigation3dConnexionModeEnum.Object ||
          advancedCamera.navigateSpaceWareMode == Navigation3dConnexionModeEnum.Target)
        deltaAngles += deltaSpaceWare;

    if (axes == RotationAxes.MouseX)
    {
      if (Mathf.Abs(deltaAngles.x) > 0.001f)
      {
        transform.localRotation *= Quaternion.Euler(0f, deltaAngles.x, 0f);
        diffPos = transform.TransformDirection(diffPos);
        transform.position = navigatePivot + diffPos;
        // Each orbit step calls navigatePivot_trayStartAnimate on the scene root.
        if (Scene.vimRoot != null)
          Scene.vimRoot.navigatePivot_trayStartAnimate();
      }

      // In NavisFly the view keeps turning while the mouse is offset. For example, an offset of
      // 0.5 at a deltaTime of 0.02 turns 2 degrees per frame.
      if (currentSettings.NavigationMode == NavigationModeEnum.Naviswork && advancedCamera.navigateSubMode == AdvancedCamera.SceneNavigationSubModeEnum.NavisFly)
      {
        transform.localRotation *= Quaternion.Euler(0, advancedCamera.normalizedMouseOffset.x * Time.deltaTime * 200, 0);
      }
    }
    else if (axes == RotationAxes.MouseY)
    {
      if (Mathf.Abs(deltaAngles.y) > 0.001f)
      {
        var y = transform.localPosition.y;
        rotationY = -transform.localEulerAngles.x;
        rotationY += deltaAngles.y;
        rotationY = this.ClampRotation(rotationY);
        transform.localRotation = Quaternion.Euler(-rotationY, transform.localEulerAngles.y, 0f);

        diffPos = transform.TransformDirection(diffPos);
        var newLocalPosV = navigatePivot + diffPos;
        newLocalPosV.y -= y;
       // Writes localPosition directly instead of calling advancedCamera.Move, as game mode does.
       advancedCamera.transform.localPosition = newLocalPosV;
        if (Scene.vimRoot != null)
          Scene.vimRoot.navigatePivot_trayStartAnimate();
      }
      // The wheel tilts the view only in Naviswork with no active sub-mode. A wheel value of 0.1
      // lowers the pitch by 5 degrees.
      if (!Mathf.Approximately(0f, deltaWheel))
      {
        if (currentSettings.NavigationMode == NavigationModeEnum.Naviswork && advancedCamera.navigateSubMode == AdvancedCamera.SceneNavigationSubModeEnum.None)
        {
          rotationY = -transform.localEulerAngles.x;
          rotationY += -deltaWheel * 50;
          rotationY = this.ClampRotation(rotationY);
          transform.localRotation = Quaternion.Euler(-rotationY, transform.localEulerAngles.y, 0f);
          
        }
      }
    }

    // These ifs have no braces, so the else pairs with the axes check. SpaceWare turns in place
    // here without moving around the pivot.
    if (deltaSpaceWare != Vector2.zero)
      if (advancedCamera.navigateSpaceWareMode == Navigation3dConnexionModeEnum.Camera ||
          advancedCamera.navigateSpaceWareMode == Navigation3dConnexionModeEnum.Helicopter)
        if (axes == RotationAxes.MouseX)
          transform.localRotation *= Quaternion.Euler(0f, deltaSpaceWare.x, 0f);
        else
        {
          rotationY = -transform.localEulerAngles.x;
          rotationY += deltaSpaceWare.y;
          rotationY = this.ClampRotation(rotationY);
          transform.localRotation = Quaternion.Euler(-rotationY, transform.localEulerAngles.y, 0f);
        }

    ApplyTransform();
  }


  /// <summary>
  /// Wraps the angle only once, so only inputs within 360 degrees of the -180..180 range land
  /// correctly. For example, 200 becomes -160 and is then clamped to minimumY (-60).
  /// </summary>
  float ClampRotation(float rotationY)
  {
    if (rotationY > 180)
      rotationY -= 360f;
    else if (rotationY < -180)
      rotationY += 360f;

    rotationY = Mathf.Clamp(rotationY, minimumY, maximumY);
    return rotationY;
  }

  /// <summary>
  /// Subscribes to settings changes. The initial values are read in Start.
  /// </summary>
  private void Awake()
  {
    currentSettings.MouseInertiaChanged += RotationInertiaChanged;
    currentSettings.MouseInvertionHorizontalChanged += InvertionHorizontalChanged;
    currentSettings.MouseInvertionVerticalChanged += InvertionVerticalChanged;
    currentSettings.MouseSensitivityChanged += CommonSensitivityChanged;
  }

  SettingsService settings => Singleton<SettingsService>.Instance;
  settings.Paramerters currentSettings => Singleton<SettingsService>.Instance.CurrentSettings;

  void Start()
  {
    // Make the rigid body not change rotation
    if (GetComponent<Rigidbody>())
      GetComponent<Rigidbody>().freezeRotation = true;
    // Seeds the yaw and pitch targets from the rotation set in the scene, so the first game-mode
    // frame does not snap toward identity.
    this.ApplyTransform();

    rotationInertia = currentSettings.MouseInertia;
    inversionY = currentSettings.MouseInvertionVertical;
    inversionX = currentSettings.MouseInvertionHorizontal;
    commonSensitivity = currentSettings.MouseSensitivity;
  }

  /// <summary>
  /// Call this after any direct write to the rotation, because the game-mode targets would
  /// otherwise pull the view back.
  /// </summary>
  public void ApplyTransform()
  {
    rotationX = transform.localRotation;
    rotationY = -transform.localEulerAngles.x;
  }

  /// <summary>
  /// For unit quaternions, a Dot above 0.999 means they are less than about 5.1 degrees apart. In
  /// that case q1 is returned unchanged and smoothing stops inside that band.
  /// </summary>
  Quaternion Smooth(Quaternion q1, Quaternion q2)
  {
    if (Quaternion.Dot(q1, q2) > smoothEpsilon)
      return q1;

    // With the defaults at 60 fps, progress is 0.0167 / 0.12, or about 0.14 of the remaining angle
    // per frame; a large deltaTime clamps it to 1.
    float progress = Mathf.Clamp(Time.deltaTime / (rotationSensitivity * rotationInertia), 0f, 1f);
    return Quaternion.Slerp(q1, q2, progress);
  }

  /// <summary>
  /// A public field, so the smoothing dead band can be tuned in the Inspector.
  /// </summary>
  public float smoothEpsilon = 0.999f;

  void RotationInertiaChanged(float value) => this.rotationInertia = value;
  void InvertionVerticalChanged(bool enabled) => this.inversionY = enabled;
  void InvertionHorizontalChanged(bool enabled) => this.inversionX = enabled;
  void CommonSensitivityChanged(float value) => this.commonSensitivity = value;
 
  /// <summary>
  /// Aims this transform along forward and up, each instance taking only its own axis. An up vector
  /// that points downward is replaced by CalculateUp(forward).
  /// </summary>
  public void ApplyRotation(Vector3 forward, Vector3 up)
  {
    if (up.y < 0)
      up = AdvancedCamera.CalculateUp(forward);

    forward.Normalize();
    up.Normalize();

    if (axes == RotationAxes.MouseX)
    {
      // In forced VR, forward is turned in the horizontal plane by the yaw difference between
      // Camera3d and this transform, so the extra headset yaw is taken into account.
      if (VRManager.VRForced)
      {
        Vector3 maincamForward = UnityHelpers.Camera3d.transform.forward;
        maincamForward.y = 0f;

        Vector3 currentcamForward = transform.forward;
        currentcamForward.y = 0f;

        Quaternion fromToInPlane = Quaternion.FromToRotation(maincamForward, currentcamForward);
        forward = fromToInPlane * forward;
      }

      // Only the yaw of the look rotation is kept; pitch and roll are zeroed.
      Vector3 worldEuler = Quaternion.LookRotation(forward, up).eulerAngles;
      worldEuler.x = 0;
      worldEuler.z = 0;
      transform.eulerAngles = worldEuler;
    }
    else if (axes == RotationAxes.MouseY)
    {
      if (!VRManager.VRForced)
      {
        Vector3 localEulerAngles = transform.localEulerAngles;
        float dotUpY = Vector3.Dot(up, Vector3.up);
        float dotFwdY = Vector3.Dot(forward, Vector3.up);

        // The tilt is the angle between up and world up. A forward vector 30 degrees above the
        // horizon gives 30, which is negated to -30 because a negative Euler X in Unity pitches
        // up.
        localEulerAngles.x = Mathf.Acos(dotUpY) * Mathf.Rad2Deg;
        if (dotFwdY > 0) // forward & up point to other Y direction
          localEulerAngles.x *= -1;

        transform.localEulerAngles = localEulerAngles;
      }
    }

    // Re-syncs the smoothing targets so game mode does not undo this orientation.
    ApplyTransform();
  }



}
