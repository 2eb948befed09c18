/*
 * Drives a camera rig from keyboard, mouse, gamepad, touch, VR controller and six-axis device
 * input, in walking, flying, pan, pivot and mouse-driven modes. The Inject* methods only record
 * input into per-frame fields, such as deltaAxis, deltaWheel, mouseMove, spaceWareMoveEvent, flyUp
 * and fastMovement. Update then uses those fields in UpdateGameMode or UpdateNonGameMode and
 * clears them, so input that arrives after Update runs is used on the next frame. Movement goes
 * through one of two character controllers or straight to the transform, and OnPositionChanged
 * reports the new position. The class also animates camera flights in a coroutine, frames bounding
 * boxes, sets the orbit pivot by raycast and estimates pan speed from scene depth. Awake and Start
 * cache components and layers that later calls need.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using aux;
using static Evvirel.Clashes.ClashesAPI;
using UnityEngine;
using Object = UnityEngine.Object;
using UnityEngine.XR;
using settings;
using Camera = UnityEngine.Camera;

[RequireComponent(typeof(CharacterMotorAdvanced))]
public class AdvancedCamera : MonoBehaviour
{
    public static AdvancedCamera Instance => Singleton<AdvancedCamera>.Instance;
    /// <summary>
    /// Starts as an empty lambda, so the update paths can invoke it with no null check; it receives
    /// the rig's world position after they move it.
    /// </summary>
    public Action<Vector3> OnPositionChanged = (a) => { };

    SceneNavigationSubModeEnum _navigateSubMode;

    /// <summary>
    /// Chooses the branch taken in InjectLookAxis, UpdateGameMode and UpdateNonGameMode;
    /// InjectLookAxis tests NavigationManager.SceneNavigationMode, not this field, for Pan.
    /// </summary>
    public SceneNavigationSubModeEnum navigateSubMode
    {
        get
        {
            return _navigateSubMode;
        }
        set
        {
            _navigateSubMode = value;
        }
    }

    /// <summary>
    /// Passed to every raycast here (wheel zoom, pivot, pan speed), so a single setting governs
    /// whether transparent surfaces stop those rays.
    /// </summary>
    public static bool ignoreTransparentForNav
    {
        get
        {
            return SettingsService.ignoreTransparentOnClick;
        }
    }

    /// <summary>
    /// If left unassigned, Start searches the children for a Camera, and _cameraTransform stays
    /// null if none is found.
    /// </summary>
    public Camera controlledCamera;
    public OculusControllersInput oculusTouchInput;

    /// <summary>
    /// Every look input fans out to each element. Awake fills it from child components when the
    /// Inspector leaves it empty.
    /// </summary>
    public MouseLookAdvanced[] mouseLookAdvancedContainer;
    /// <summary>
    /// In fly mode this moves the rig onto the ignore-collisions layer each game-mode frame, and
    /// FixedUpdate then skips the sphere overlap check.
    /// </summary>
    public bool ignoreCollisions;

    public InputSettings inputSettings;

    public bool flyMode = true;
    public CharacterMotorAdvanced.CharacterMotorMovement movementFast;
    public FlySpeeds flySpeedNormal;
    public FlySpeeds flySpeedFast;

    public CollisionPlanePoints collisionPlane;
    public SuperSphereConfig superSphere;

    /// <summary>
    /// Exactly one of these two controllers moves the rig: _characterController2 when
    /// SceneBuilder.Instance exists, otherwise _characterController1.
    /// </summary>
    CharacterController _characterController1;
    KinematicController _characterController2;

    CharacterMotorAdvanced _characterMotor;
    Transform _transform;
    Transform _cameraTransform;

    /// <summary>
    /// Movement settings read from the motor in Start; used whenever fastMovement is off.
    /// </summary>
    CharacterMotorAdvanced.CharacterMotorMovement _normalMovement;

    /// <summary>
    /// Built in Start from collisionPlane. _collisionSide records which side the rig started on,
    /// and UpdateGameMode pushes the rig back whenever it ends up on the other side.
    /// </summary>
    Plane _collisionPlane;
    bool _collisionSide;

    int _defaultLayer;
    int _ignoreCollisionsLayer;
    /// <summary>
    /// Layer mask for the FixedUpdate sphere check: all layers except the ignore-collisions layer
    /// and the rig's own starting layer.
    /// </summary>
    int _superSphereCastMask;

    /// <summary>
    /// One-frame flag. UpdateGameMode and the mouse-driven branch of UpdateNonGameMode reset it, so
    /// input must set it again every frame to keep fast speed.
    /// </summary>
    public bool fastMovement = false;

    /// <summary>
    /// Set by input and cleared after the fly branch of UpdateGameMode uses them.
    /// </summary>
    bool flyUp = false;
    bool flyDown = false;

    /// <summary>
    /// Latest messages only; Update drops both at the end of each frame.
    /// </summary>
    MouseMove mouseMove = null;
    SpaceWareEvent spaceWareMoveEvent = null;

    public string ignoreCollisionsLayerName = "Ignore Collisions";

    /// <summary>
    /// Deltas summed over one frame by the Inject* methods and zeroed at the end of Update.
    /// </summary>
    Vector3 touchDeltaAxis = Vector3.zero;
    Vector3 deltaAxis = Vector3.zero;
    Vector2 mouseMoveAxis = Vector2.zero;
    Vector3 deltaWheel = Vector3.zero;

    /// <summary>
    /// Held increment or decrement keys multiply or divide the factor on every call; three calls
    /// while held give 1.7^3 ≈ 4.91.
    /// </summary>
    public float constantSpeedIncrement = 1.7f;
    /// <summary>
    /// UpdateGameMode clamps the stored factor into this range.
    /// </summary>
    public float minSpeedFactor = 0.001f;
    public float maxSpeedFactor = 1000f;

    /// <summary>
    /// ClampSpeed bounds for per-axis fly speeds after they are scaled by the speed factor.
    /// </summary>
    public float minSpeed = 1f;
    public float maxSpeed = 500f;

    private const float gamepadLookSensitivity = 1.5f;

    /// <summary>
    /// Raw keyboard speed factor. The ConstantSpeedFactor getter may return a smaller capped value.
    /// </summary>
    float _constantSpeedFactor = 1f;

    /// <summary>
    /// Non-null exactly while a camera flight coroutine is considered running; see
    /// IsFlyCoroutineRunning.
    /// </summary>
    Coroutine flyCameraRoutine;


    FeaturesHlp features;
    /// <summary>
    /// Offset summed from mouse deltas in the mouse-driven fly and move submodes. Nothing in this
    /// class resets it.
    /// </summary>
    [System.NonSerialized]
    public Vector2 normalizedMouseOffset = Vector2.zero;
    const float navisFlyMultiplier = 70f;

    /// <summary>
    /// True when the rotate axes were idle on the last device event, so the pivot is refreshed only
    /// once at the start of each rotation burst.
    /// </summary>
    bool _updateSketchUpPivot = true;

    /// <summary>
    /// In VR, leaving fly mode recenters only if the headset sits more than this far above or below
    /// the rig origin.
    /// </summary>
    float recenterHeightMetersThreshold = 0.2f;

    /// <summary>
    /// Cached world distance per unit of pan input for x and y; null until a ray hits the scene.
    /// usingPreviousPanSpeed marks a cached value kept after a later search failed.
    /// </summary>
    Vector2? currentPanSpeed;
    Vector2 defaultPanSpeed = Vector2.one * 0.05f;
    bool usingPreviousPanSpeed = false;

    /// <summary>
    /// Static cache shared by all instances, filled on first use by MouseLookAdvancedArray.
    /// </summary>
    private static MouseLookAdvanced[] _mouseLookAdvancedArray;

    /// <summary>
    /// Vertical speed of the active profile, chosen by fastMovement at call time.
    /// </summary>
    public float FlySpeed()
    {
        if (fastMovement)
            return flySpeedFast.maxVerticalSpeed;

        return flySpeedNormal.maxVerticalSpeed;
    }

    public static int caveCamerasExcludes
    {
        get
        {
            // Bitmask that joins the four named layers. LayerMask.NameToLayer returns -1 for an
            // unknown name, and in C# 1 << -1 sets bit 31 because the shift count is masked.
            return (1 << LayerMask.NameToLayer("UI") | 1 << LayerMask.NameToLayer("UI5") | 1 << LayerMask.NameToLayer("VR_iGUI") | 1 << LayerMask.NameToLayer("360view"));
        }
    }

    public settings.Navigation3dConnexionModeEnum navigateSpaceWareMode
    {
        get
        {
            // Reads and writes the shared settings object, so a mode change here persists beyond
            // this component.
            return SettingsService.Instance.CurrentSettings.Navigation3dConnexionMode;
        }
        set
        {
            SettingsService.Instance.CurrentSettings.Navigation3dConnexionMode = value;
        }
    }

    [Serializable]
    public class InputSettings
    {
        /// <summary>
        /// Fast movement is on while any one of these keys is held.
        /// </summary>
        public KeyCode[] fastMovementKeys = { KeyCode.LeftShift, KeyCode.LeftControl };
        /// <summary>
        /// When true, fly-up and fly-down follow the camera's up vector; otherwise they follow
        /// world up.
        /// </summary>
        public bool upDirectionInLocalSpace = true;

        public bool enableConstantSpeedFactorKeys = true;
        public KeyCode incrementKey = KeyCode.KeypadPlus;
        public KeyCode decrementKey = KeyCode.KeypadMinus;

        public bool enableNavigationKeys = true;
        public KeyCode lookRight = KeyCode.H;
        public KeyCode lookLeft = KeyCode.F;
        public KeyCode lookUp = KeyCode.T;
        public KeyCode lookDown = KeyCode.G;
        /// <summary>
        /// Multiplies both the look axes in game navigation and the look-key steps in
        /// InjectKeyboardButtonsHolded.
        /// </summary>
        public float sensitivityX = 30f;
        public float sensitivityY = 30f;
    }

    [Serializable]
    public class CollisionPlanePoints
    {
        /// <summary>
        /// All three default points share y = 100, so the default plane is horizontal at that
        /// height.
        /// </summary>
        public Vector3 p1 = new Vector3(10, 100, 10);
        public Vector3 p2 = new Vector3(10, 100, -10);
        public Vector3 p3 = new Vector3(-10, 100, 0);

        public bool collisionPlaneEabled = true;

        public bool showControlsInScene = true;
    }

    /// <summary>
    /// Base speeds in units per second. UpdateGameMode multiplies them by ConstantSpeedFactor and
    /// clamps them with ClampSpeed.
    /// </summary>
    [Serializable]
    public class FlySpeeds
    {
        public float maxForwardSpeed = 10;
        public float maxSidewaysSpeed = 10;
        public float maxBackwardsSpeed = 10;
        public float maxVerticalSpeed = 10;
    }

    [Serializable]
    public class SuperSphereConfig
    {
        /// <summary>
        /// Written on every FixedUpdate from a sphere overlap around the rig; it is true when some
        /// solid geometry is within sphereRadius.
        /// </summary>
        public bool isCollidesWithAny = false;
        public string playerLayer = "Player";
        public float sphereRadius = 5;
        public float maxSpeedFactorWithCollisions = 2;
    }

    public float ConstantSpeedFactor
    {
        get
        {
            // Caps the factor only while collisions are on and the sphere touches something. For
            // example, a raw 5 with a cap of 2 returns 2, and the stored value stays 5.
            if (!ignoreCollisions && superSphere.isCollidesWithAny && _constantSpeedFactor > superSphere.maxSpeedFactorWithCollisions)
                return superSphere.maxSpeedFactorWithCollisions;
            else
                return _constantSpeedFactor;
        }
        set
        {
            _constantSpeedFactor = value;
        }
    }

    /// <summary>
    /// Adds to deltaAxis, so several calls in one frame sum. Only x and y change here; z stays zero
    /// unless set elsewhere.
    /// </summary>
    public void InjectMovementAxis(Vector2 axis)
    {
        deltaAxis.x += axis.x;
        deltaAxis.y += axis.y;
    }

    /// <summary>
    /// Touch movement has its own buffer because Update gives it priority over deltaAxis.
    /// </summary>
    public void InjectTouchMovement(Vector2 axis)
    {
        touchDeltaAxis.x += axis.x;
        touchDeltaAxis.y += axis.y;
    }

    public void InjectLookAxisGamepad(Vector2 axis)
    {
        // Gamepad look is pre-scaled by 1.5, and the normal sensitivity scaling in InjectLookAxis
        // then applies on top.
        InjectLookAxis(gamepadLookSensitivity * axis);
    }

    public enum SceneNavigationSubModeEnum
    {
        None,
        Pan,
        Rotate,
        Pivot,
        NavisFly,
        NavisMove,
        Game
    }

    public void InjectLookAxis(Vector2 axis)
    {
        // With no look components, nothing can rotate, so the input is dropped.
        if (mouseLookAdvancedContainer == null)
            return;

        if (NavigationManager.SceneNavigationMode == SceneNavigationSubModeEnum.Pan)
        {
            // In Pan the axis replaces, rather than adds to, the stored value, and PanMoving uses
            // it as a translation.
            mouseMoveAxis = axis;
            return;
        }

        // Game navigation
        if (IsGameOrCompatableNavigation())
        {
            // Game navigation scales by the configured sensitivities, 30 by default, so an input
            // of 0.1 becomes 3.
            axis.x *= inputSettings.sensitivityX;
            axis.y *= inputSettings.sensitivityY;

            foreach (var item in mouseLookAdvancedContainer)
            {
                item.InjectLookAxisByMouse(axis);
            }
        }
        else if (navigateSubMode == SceneNavigationSubModeEnum.Rotate) // Other mode navigation
        {
            // Outside game navigation only Rotate turns the camera, with a fixed gain of 10; other
            // submodes drop look input.
            axis.x *= 10f;
            axis.y *= 10f;

            foreach (var item in mouseLookAdvancedContainer)
            {
                item.InjectLookAxisByMouse(axis);
            }
        }
    }

    public bool IsGameOrCompatableNavigation()
    {
        // True for full game navigation, or for the Game submode inside one of the four navigation
        // modes listed in IsGameNavigationCompatible.
        return SettingsService.Instance.CurrentSettings.IsGameNavigation || IsGameNavigationCompatible();
    }

    public bool IsGameNavigationCompatible()
    {
        NavigationModeEnum navigationMode = SettingsService.Instance.CurrentSettings.NavigationMode;
        return (navigateSubMode == SceneNavigationSubModeEnum.Game &&
                (navigationMode == NavigationModeEnum.Revit || navigationMode == NavigationModeEnum.SketchUp || navigationMode == NavigationModeEnum.Naviswork || navigationMode == NavigationModeEnum.Hybrid));
    }

    float clamp(float f, float min, float max)
    {
        if (f < min)
            return min;
        if (f > max)
            return max;
        return f;
    }

    /// <summary>
    /// Look components receive the raw wheel value first. The rest turns the wheel into a
    /// translation along a ray, summed in deltaWheel and applied by Update. Zoom speed is 0.6 × hit
    /// distance, clamped to [3, 90], and stays 90 when nothing is hit within 30 units. For example,
    /// a hit 20 units away gives 12, so one wheel step moves 12 units; a hit 2 units away gives
    /// 1.2, clamped to 3.
    /// </summary>
    public void InjectMouseWheel(float _deltaWheel)
    {
        float zoomSpeed = 90;
        foreach (var item in mouseLookAdvancedContainer)
        {
            item.InjectMouseWheel(_deltaWheel);
        }

        if (SettingsService.Instance.CurrentSettings.IsGameNavigation || SettingsService.Instance.CurrentSettings.NavigationMode == NavigationModeEnum.Hybrid)
        {
            Ray ray;
            // VR uses the controller ray, keyboard-style navigation uses the screen-center forward
            // ray, and other cases follow the mouse.
            if (VRManager.VRForced == true)
            {
                ray = VRManager.Instance.RayCast();
            }
            else if (NavigationManager.IsThisNavigationMode)
            {
                ray = UnityHelpers.GetCameraForwardRay().Value;
            }
            else
            {
                ray = UnityHelpers.GetRayFromMouse();
            }

            Vector3 hitPoint;
            bool isHit = UnityHelpers.Raycast(ray, out hitPoint, 30, Clicks3DHelper.maskOnlyScene, ignoreTransparentForNav);

            if (isHit)
            {
                zoomSpeed = clamp((hitPoint - _cameraTransform.position).magnitude * 3f * 0.2f, 3f, 90);
            }

            Vector3 dWheel = ray.direction * (zoomSpeed * _deltaWheel);
            deltaWheel += dWheel;
        }
        else if (SettingsService.Instance.CurrentSettings.NavigationMode == NavigationModeEnum.Revit || SettingsService.Instance.CurrentSettings.NavigationMode == NavigationModeEnum.SketchUp)
        {
            // These two modes always zoom toward the mouse cursor, whatever the VR or navigation
            // state.
            Ray ray = UnityHelpers.GetRayFromMouse();
            Vector3 hitPoint;
            bool isHit = UnityHelpers.Raycast(ray, out hitPoint, 30, Clicks3DHelper.maskOnlyScene, ignoreTransparentForNav);

            if (isHit)
            {
                zoomSpeed = clamp((hitPoint - _cameraTransform.position).magnitude * 3f * 0.2f, 3f, 90);
            }

            deltaWheel += ray.direction * (zoomSpeed * _deltaWheel);
        }
    }

    public void InjectMouseMove(MouseMove message)
    {
        // Only the latest message is kept; UpdateNonGameMode reads it and Update clears it.
        mouseMove = message;
    }

    public void InjectGamepadButtonsUp(HashSet<GamepadButtons> buttons)
    {
        // Releases are ignored unless the Game submode is active in a compatible navigation mode;
        // the release then ends the jump when walking.
        if (!IsGameNavigationCompatible())
        {
            return;
        }

        if (!flyMode)
        {
            _characterMotor.inputJump = false;
        }
    }

    public void InjectGamepadButtonsHolded(HashSet<GamepadButtons> holdedButtons)
    {
        // While the touch controller input is active, this method leaves fastMovement alone, and
        // InjectOculusFastMovement sets it instead.
        if (!oculusTouchInput.IsActive)
        {
            fastMovement = holdedButtons.Contains(GamepadButtons.RT);
        }
        if (!flyMode)
        {
            _characterMotor.inputJump = holdedButtons.Contains(GamepadButtons.A);
        }
        else
        {
            // The right stick drives fly-up and fly-down only when the input system maps it to
            // movement instead of looking.
            if (InputSystem.MoveCameraInsteadOfLookingOnGamepadRight())
            {
                flyUp = holdedButtons.Contains(GamepadButtons.RightAxisUp);
                flyDown = holdedButtons.Contains(GamepadButtons.RightAxisDown);
            }
        }
    }

    public void InjectOculusFastMovement()
    {
        fastMovement = true;
    }

    public void InjectViveControllerUp()
    {
        // The jump flag is cleared before the game-navigation check, so a release always ends a
        // jump. In game navigation the same press then flies up or starts a jump.
        _characterMotor.inputJump = false;

        if (!SettingsService.Instance.CurrentSettings.IsGameNavigation) return;

        if (flyMode)
            flyUp = true;
        else
            _characterMotor.inputJump = true;
    }

    public void InjectViveControllerPadUp()
    {
        if (!SettingsService.Instance.CurrentSettings.IsGameNavigation) return;

        if (!flyMode)
        {
            _characterMotor.inputJump = false;
        }
    }

    public void InjectViveControllerDown()
    {
        if (!SettingsService.Instance.CurrentSettings.IsGameNavigation) return;

        if (flyMode)
            flyDown = true;
    }

    public void InjectKeyboardButtonsUp(KeyboardButtonsUp message)
    {
        if (!IsGameOrCompatableNavigation())
        {
            return;
        }

        if (!flyMode)
        {
            _characterMotor.inputJump = false;
        }
    }

    public void InjectKeyboardButtonsHolded(KeyboardButtonsHolded message)
    {
        HashSet<KeyCode> holdedButtons = message.buttons;
        // Computed before the navigation check, so fast movement also applies to the mouse-driven
        // branch of UpdateNonGameMode.
        fastMovement = holdedButtons.Any(button => inputSettings.fastMovementKeys.Contains(button));
        if (!IsGameOrCompatableNavigation())
        {
            return;
        }
   
        if (inputSettings.enableConstantSpeedFactorKeys)
        {
            // Runs on every held-keys message, so holding a key keeps compounding the factor until
            // UpdateGameMode clamps it.
            if (holdedButtons.Contains(inputSettings.incrementKey))
            {
                _constantSpeedFactor *= constantSpeedIncrement;
            }

            if (holdedButtons.Contains(inputSettings.decrementKey))
            {
                _constantSpeedFactor /= constantSpeedIncrement;
            }
        }

        if (flyMode)
        {
            var keyMapping = InputSystem.Instance.CurrentMapping;
            // A fly key counts only when Shift and Control are not both held.
            flyUp = Input.GetKey(keyMapping.FlyUp) && (!InputHelper.IsAnyShiftPressed || !InputHelper.IsAnyControlPressed);
            flyDown = Input.GetKey(keyMapping.FlyDown) && (!InputHelper.IsAnyShiftPressed || !InputHelper.IsAnyControlPressed);
        }

        if (mouseLookAdvancedContainer != null && inputSettings.enableNavigationKeys && !InputHelper.IsAnyControlPressed)
        {

            // The same look-key vector is built for each component, and
            // HandleUserMovedCameraWithKeys is called once per component even when no look key is
            // held.
            foreach (var item in mouseLookAdvancedContainer)
            {
                Vector2 movementAxisKeyboard = Vector2.zero;
                if (holdedButtons.Any(button => inputSettings.lookRight == button))
                {
                    // Opposite keys cancel, so each axis is -1, 0 or +1 before the sensitivity is
                    // applied.
                    movementAxisKeyboard.x++;
                }
                if (holdedButtons.Any(button => inputSettings.lookLeft == button))
                {
                    movementAxisKeyboard.x--;
                }
                if (holdedButtons.Any(button => inputSettings.lookUp == button))
                {
                    movementAxisKeyboard.y++;
                }
                if (holdedButtons.Any(button => inputSettings.lookDown == button))
                {
                    movementAxisKeyboard.y--;
                }

                movementAxisKeyboard.x *= inputSettings.sensitivityX;
                movementAxisKeyboard.y *= inputSettings.sensitivityY;

                Clicks3D.Instance.HandleUserMovedCameraWithKeys();
                item.InjectLookAxisByKeyboard(movementAxisKeyboard);
            }
        }
    }

    public void InjectSpaceWare(SpaceWareEvent message)
    {
        spaceWareMoveEvent = message;
        // Rotation axes become a look delta swapped into screen order: (-rotate.y, rotate.x) × 100
        // × deltaTime. For example, rotate (0.5, 0) at deltaTime 0.02 gives (0, 1). Camera mode
        // flips the sign.
        if (message.rotate.x != 0 || message.rotate.y != 0)
        {
            float speed = 100f * Time.deltaTime;
            Vector2 rotateDt = new Vector2(
                -message.rotate.y * speed,
                message.rotate.x * speed
            );

            if (navigateSpaceWareMode == Navigation3dConnexionModeEnum.Camera)
                rotateDt *= -1;

            if (navigateSpaceWareMode == Navigation3dConnexionModeEnum.Camera || navigateSpaceWareMode == Navigation3dConnexionModeEnum.Target)
            {
                // In Camera and Target modes the pivot moves to the screen-center hit once per
                // rotation burst, not every frame.
                if (_updateSketchUpPivot)
                {
                    AdvancedCamera.UpdateSketchUpPivot();
                    _updateSketchUpPivot = false;
                }
            }

            foreach (var item in mouseLookAdvancedContainer)
            {
                item.InjectSpaceWare(rotateDt);
            }

        }
        else
        {
            // Idle rotation axes re-arm the pivot refresh for the next burst.
            _updateSketchUpPivot = true;
        }

        // int.MinValue is the sign bit (bit 31). Each bit is tested on its own, so several actions
        // can run from one message.
        if ((message.buttons & int.MinValue) != 0)
        {
            CameraHelper.ZoomToFit(this, true);
        }

        if ((message.buttons & 32) != 0)
        {
            CameraHelper.Camera2Front(this);
        }

        if ((message.buttons & 64) != 0)
        {
            CameraHelper.Camera2Right(this);
        }

        if ((message.buttons & 8) != 0)
        {
            CameraHelper.Camera2Top(this);
        }

        if ((message.buttons & 8192) != 0)
        {
            // When several mode bits are set together, the last test that matches wins, so
            // Helicopter overrides the rest.
            navigateSpaceWareMode = Navigation3dConnexionModeEnum.Object;
        }

        if ((message.buttons & 16384) != 0)
        {
            navigateSpaceWareMode = Navigation3dConnexionModeEnum.Camera;
        }

        if ((message.buttons & 32768) != 0)
        {
            navigateSpaceWareMode = Navigation3dConnexionModeEnum.Target;
        }

        if ((message.buttons & 65536) != 0)
        {
            navigateSpaceWareMode = Navigation3dConnexionModeEnum.Helicopter;
        }
    }

    public static void UpdateHybridPivotByScreenCenter()
    {
        var forwardRay = UnityHelpers.GetCameraForwardRay();
        if (forwardRay.HasValue) {
            UpdatePivotByRay(forwardRay.Value);
        }
    }

    public static void UpdateHybridPivotByMouse()
    {
        // Follows the cursor and skips the pivot animation, unlike the screen-center variants.
        UpdatePivotByRay(UnityHelpers.GetRayFromMouse(), false);
    }

    public static void UpdateSketchUpPivot()
    {
        var forwardRay = UnityHelpers.GetCameraForwardRay();
        if (forwardRay.HasValue)
        {
            UpdatePivotByRay(forwardRay.Value);
        }
    }

    /// <summary>
    /// Casts up to the 3D camera's far clip plane against scene-only layers. A miss, a missing
    /// camera or a missing scene root leaves the pivot unchanged.
    /// </summary>
    static void UpdatePivotByRay(Ray ray, bool animate = true)
    {
        Camera camera3d = UnityHelpers.Camera3d;
        if (camera3d != null && Scene.vimRoot != null)
        {
            Vector3? result = null;
            Vector3 hitPoint;

            if (!result.HasValue && UnityHelpers.Raycast(ray, out hitPoint, camera3d.farClipPlane, Clicks3DHelper.maskOnlyScene, ignoreTransparentForNav)) {
                result = hitPoint;
            }

            if (result.HasValue) {
                Scene.vimRoot.navigatePivot = result.Value;
                if (animate) {
                    Scene.vimRoot.navigatePivot_trayStartAnimate();
                }
            }
        }
    }




    //Fly camera

    public void FlyCamera(Vector3 toPos, Vector3 forward, Vector3 up, bool immediately = false, Action possibleCallback = null)
    {
        // A target up with negative y, meaning an upside-down camera, is replaced by an upright up
        // vector derived from forward.
        if (up.y < 0)
        {
            up = CalculateUp(forward);
        }

        // Any running flight stops first, so at most one flight coroutine drives the camera at a
        // time.
        StopCameraFlyRoutine();

        if (immediately || !SettingsService.Instance.CurrentSettings.IsSmoothCameraTeleportationEnabled)
        {
            // The immediate path sets the pose, notifies undo/redo and runs the callback within
            // this call.
            UnityHelpers.SetCameraTransformation(toPos, forward, up, false);
            V50.UndoRedo3D.Instance.NotifyCameraChanged(false);
            possibleCallback?.Invoke();
        }
        else
        {
            CreateAndStartCameraEnumerator(toPos, forward, up, callback: possibleCallback);
        }
    }

    void CreateAndStartCameraEnumerator(Vector3 toPos, Vector3 toForward, Vector3 toUp, float toFOV = float.PositiveInfinity, Action callback = null)
    {
        // The accumulator is started here and ended in StopCameraFlyRoutine or at the end of
        // FlyCameraEnumerator.
        aux.LSingleton<FlyCameraAccumulator>.Instance.Accumulate();
        flyCameraRoutine = StartCoroutine(FlyCameraEnumerator(toPos, toForward, toUp, toFOV, callback));
    }

    public void StopCameraFlyRoutine()
    {
        // Does nothing when no flight is tracked, so calling it twice is harmless.
        if (IsFlyCoroutineRunning)
        {
            StopCoroutine(flyCameraRoutine);
            flyCameraRoutine = null;
            aux.LSingleton<FlyCameraAccumulator>.Instance.DisposeIfExists();
        }
    }

    public bool IsFlyCoroutineRunning
    {
        get
        {
            return flyCameraRoutine != null;
        }
    }

    IEnumerator FlyCameraEnumerator(Vector3 toPos, Vector3 toForward, Vector3 toUp, float toFOV = float.PositiveInfinity, Action callback = null)
    {
        // another_callback clears the routine handle before the caller's callback runs, and the
        // ActionDisposer holds it for the span of the flight.
        Action another_callback = () =>
        {
            flyCameraRoutine = null;
            callback?.Invoke();
        };

        using (new ActionDisposer(another_callback))
        {
            if (controlledCamera == null)
            {
                yield break;
            }
            var transform = controlledCamera.transform;
            //From
            Vector3 startingPos = transform.position;
            Vector3 fromForward = transform.forward;
            Vector3 fromUp = transform.up;


            // Duration grows with distance^0.4 and is clamped to 0.5–2 s. For example, 100 units
            // gives 6.31 / 4 ≈ 1.58 s, 1 unit gives 0.25 → 0.5 s, and 1000 units gives ≈ 3.96 → 2
            // s.
            float travelTime = Mathf.Pow(((toPos - startingPos).magnitude), 0.4f) / 4f;
            travelTime = Mathf.Clamp(travelTime, 0.5f, 2f);
            float timeLeft = travelTime;

            Quaternion startingRotation = transform.rotation;
            Quaternion toRotation = Quaternion.LookRotation(toForward, toUp);

            float coef;
            while (timeLeft > 0)
            {
                timeLeft -= Time.deltaTime;
                coef = easeInOutCubic(0, 1, 1 - (timeLeft / travelTime));

                // Once the eased progress reaches 1, the loop stops, and the exact target pose is
                // applied after it, so frame-time overshoot cannot leave the camera short.
                if (!(coef < 1))
                    break;

                Vector3 movePos = Vector3.Lerp(startingPos, toPos, coef);
                Quaternion moveRotate = Quaternion.Slerp(startingRotation, toRotation, coef);
                var viewerIglooController = aux.Singleton<ViewerIglooControllerBridge>.Instance;
                // When the controller bridge reports its mode active with a controller other than
                // Head, the camera keeps its starting rotation during the flight, and only the
                // final pose after the loop rotates it.
                if (viewerIglooController.iglooModeIsActive && viewerIglooController.IglooController != ViewerIglooControllerBridge.state.Head)
                {
                    moveRotate = startingRotation;
                }
                // PositiveInfinity means leave the field of view alone. When a target is set, each
                // frame blends from the current value, not the starting one.
                if (toFOV != float.PositiveInfinity)
                {
                    float moveFOV = Mathf.Lerp(controlledCamera.fieldOfView, toFOV, coef);
                    controlledCamera.fieldOfView = moveFOV;
                }

                UnityHelpers.SetCameraTransformation(movePos, moveRotate);

                yield return null;
            }
            UnityHelpers.SetCameraTransformation(toPos, toForward, toUp, false);
        }
        // Reached only when the flight completes; the yield break for a missing camera ends the
        // iterator before this line.
        V50.UndoRedo3D.Instance.NotifyCameraChanged(false);
        aux.LSingleton<FlyCameraAccumulator>.Instance.DisposeIfExists();
    }

    /// <summary>
    /// Cubic ease-in-out over [0, 1]: 0.25 → 0.0625, 0.5 → 0.5, 0.75 → 0.9375.
    /// </summary>
    private static float easeInOutCubic(float start, float end, float value)
    {
        value /= .5f;
        end -= start;
        if (value < 1) return end / 2 * value * value * value + start;
        value -= 2;
        return (float)(end / 2f * (value * value * value + 2) + start);
    }

    public void FitCameraByAABB(Vector3 min, Vector3 max, bool immediately, float zoomFactor01 = 0.5f)
    {
        // Keeps the current view direction and moves the camera back until the box fits.
        var forward = _cameraTransform.forward;
        var pos = GetCameraByAABB(forward, min, max, zoomFactor01);
        FlyCamera(pos, forward, CalculateUp(forward), immediately);
    }

    public Evvirel.Clashes.ClashesAPI.Camera GetCameraByAABB(Vector3 min, Vector3 max, float zoomFactor01)
    {
        var forward = _cameraTransform.forward;
        // Same framing position, wrapped together with the current forward as a clash camera
        // record instead of flying there.
        return ClashCameraHelper.GetClashCamera(GetCameraByAABB(forward, min, max, zoomFactor01), forward);
    }

    public void FitCameraByAABB(Vector3 forward, Vector3 min, Vector3 max, bool immediately)
    {
        var pos = GetCameraByAABB(forward, min, max);
        FlyCamera(pos, forward, CalculateUp(forward), immediately);
    }

    /// <summary>
    /// Builds an orthonormal basis from forward, then uses the eight box corners. Their mean
    /// distance from the plane through the box center gives the depth term. Their projected x and y
    /// extents give the frame size: 0.55 × width or the full height, whichever is larger. The sum
    /// is scaled by the zoom factor. Example: a cube of side 2 viewed along +z has corners at depth
    /// ±1, so the mean is 1; its width term is 1.1 and its height 2, so the distance is 3, and zoom
    /// 0.5 places the camera 3 units behind the center.
    /// </summary>
    public Vector3 GetCameraByAABB(Vector3 forward, Vector3 min, Vector3 max, float zoomFactor01 = 0.5f)
    {
        forward = forward.normalized;

        Vector3 up = CalculateUp(forward);
        Vector3 right = Vector3.Cross(up, forward);

        // Matrix4x4's constructor takes columns, so the inverse maps world vectors into
        // right/up/forward coordinates. The Vector3 goes in with w = 0 and no translation, which
        // matches the pure rotation here.
        Matrix4x4 m = new Matrix4x4(right, up, forward, new Vector4(0, 0, 0, 1));
        Matrix4x4 m_inv = m.inverse;

        Vector3 d = max - min;
        Vector3 center = 0.5f * (min + max);
        var points = new List<Vector3>(8);
        points.Add(min);
        points.Add(min + new Vector3(d.x, 0, 0));
        points.Add(min + new Vector3(0, d.y, 0));
        points.Add(min + new Vector3(0, 0, d.z));
        points.Add(max);
        points.Add(max - new Vector3(d.x, 0, 0));
        points.Add(max - new Vector3(0, d.y, 0));
        points.Add(max - new Vector3(0, 0, d.z));

        // Calculate distance from center to plane
        Plane plane = new Plane(forward, center);
        float distance = 0;

        for (int i = 0; i < points.Count; i++)
        {
            float dist = Mathf.Abs(plane.GetDistanceToPoint(points[i]));
            distance += dist;
        }

        distance /= points.Count;

        // Rotate points into plane space
        for (int i = 0; i < points.Count; i++)
        {
            points[i] = m_inv * points[i];
        }

        // Find highest/lowest x, y values
        float maxX = float.MinValue;
        float minX = float.MaxValue;
        float maxY = float.MinValue;
        float minY = float.MaxValue;

        for (int i = 0; i < points.Count; i++)
        {
            if (points[i].x > maxX)
                maxX = points[i].x;
            if (points[i].x < minX)
                minX = points[i].x;
            if (points[i].y > maxY)
                maxY = points[i].y;
            if (points[i].y < minY)
                minY = points[i].y;
        }

        // Create rectangle and include a distance offset
        float width = 0.55f * (maxX - minX);
        float height = maxY - minY;
        distance = Mathf.Max(width, height) + distance;

        distance = GetDistanceByZoomFator(distance, zoomFactor01);
        Vector3 pos = center - distance * forward;
        return pos;
    }

    /// <summary>
    /// Linear in the zoom factor with k = 0.4: a factor of 0 gives 0.4 × distance, 0.5 gives 1.0 ×,
    /// and 1 gives 1.6 ×.
    /// </summary>
    public static float GetDistanceByZoomFator(float distance, float zoomFactor01)
    {
        var k = 0.4f;
        return distance * (k + (1 - k) * (2 * zoomFactor01));
    }

    void Awake()
    {
        // Components set in the Inspector win; otherwise every MouseLookAdvanced under this object
        // is used.
        if (mouseLookAdvancedContainer == null || mouseLookAdvancedContainer.Length == 0)
            mouseLookAdvancedContainer = transform.GetComponentsInChildren<MouseLookAdvanced>();

        features = aux.Singleton<FeaturesHlp>.Instance;
        features.FlyModeChanged += HandleFlyModeChanged;

        foreach (var item in mouseLookAdvancedContainer)
        {
            // Back-reference so each look component can reach this camera.
            item.advancedCamera = this;
        }

        SettingsService.Instance.CurrentSettings.KeyboardSensitivityChanged += (value) =>
        {
            ConstantSpeedFactor = value;
        };

        // Switching into the navigation mode checked here re-applies each look component's
        // transform; HandleFlyModeChanged skips that mode for the same step.
        SettingsService.Instance.CurrentSettings.NavigationModeChanged += (from, to) =>
        {
            if (to == NavigationModeEnum.Revit)
            {
                foreach (var item in mouseLookAdvancedContainer)
                {
                    item.ApplyTransform();
                }
            }
        };
    }

    public void Start()
    {
        // Seeds the speed factor from settings; Awake keeps it in sync through the sensitivity
        // event.
        ConstantSpeedFactor = SettingsService.Instance.CurrentSettings.KeyboardSensitivity;
        List<string> layers = GetLayerNames();

        if (!layers.Contains(ignoreCollisionsLayerName))
        {
            DebugConsole.Log("Ignore collisions layer with name \"" + ignoreCollisionsLayerName + "\" not found!");
            // A missing layer falls back to the rig's own layer, so switching layers in
            // ignore-collisions fly mode then changes nothing.
            _ignoreCollisionsLayer = gameObject.layer;
        }
        else
        {
            _ignoreCollisionsLayer = LayerMask.NameToLayer(ignoreCollisionsLayerName);
        }

        _defaultLayer = gameObject.layer;

        if (!layers.Contains(superSphere.playerLayer))
        {
            DebugConsole.Log("Camera layer with name \"" + superSphere.playerLayer + "\" not found!");
        }
        else if (LayerMask.LayerToName(gameObject.layer) != superSphere.playerLayer)
        {
            DebugConsole.Log("Camera layer must be \"" + superSphere.playerLayer + "\"!");
        }

        // Starts from all bits and clears the two rig layers. For example, with a default layer of
        // 8 and an ignore layer of 9, every layer except 8 and 9 counts for the sphere check.
        _superSphereCastMask = -1;
        _superSphereCastMask &= ~(1 << _ignoreCollisionsLayer);
        _superSphereCastMask &= ~(1 << _defaultLayer);

        _characterController1 = GetComponent<CharacterController>();
        _characterController2 = GetComponent<KinematicController>();
        _characterMotor = GetComponent<CharacterMotorAdvanced>();
        _transform = transform;

        _normalMovement = _characterMotor.movement;

        if (controlledCamera == null)
        {
            controlledCamera = GetComponentInChildren<Camera>();
            if (controlledCamera == null)
                DebugConsole.Log("AdvancedCamera.controlledCamera not set!");
        }

        if (controlledCamera != null)
        {
            _cameraTransform = controlledCamera.transform;
        }

        _collisionPlane = new Plane(collisionPlane.p1, collisionPlane.p2, collisionPlane.p3);
        // Must run after _transform is cached; the recorded side is the one the rig is kept on.
        _collisionSide = _collisionPlane.GetSide(_transform.position);
    }

    void HandleFlyModeChanged(bool flyMode)
    {
        // Leaving fly mode re-applies look transforms, except in the navigation mode that the
        // NavigationModeChanged handler in Awake covers.
        if (!flyMode && SettingsService.Instance.CurrentSettings.NavigationMode != NavigationModeEnum.Revit)
        {
            foreach (var item in mouseLookAdvancedContainer)
            {
                item.ApplyTransform();
            }
        }

        if (VRManager.VRForced)
        {
            // In VR a walking rig is recentered only if the headset sits more than 0.2 m above or
            // below the rig origin.
            if (!flyMode && Mathf.Abs(controlledCamera.transform.localPosition.y) > recenterHeightMetersThreshold)
            {
                RecenterVR();
            }
        }
    }

    void RecenterVR()
    {
        if (controlledCamera == null)
            return;

        // Converts the headset's local offset to a world vector and moves the rig by it, then
        // turns the rig by the headset's yaw. Only yaw-axis look components are refreshed before
        // tracking is recentered.
        Vector3 deltaPosition = controlledCamera.transform.parent.TransformVector(controlledCamera.transform.localPosition);
        float cameraHeadsetRotationAngle = controlledCamera.transform.localRotation.eulerAngles.y;

        transform.position += deltaPosition;
        transform.Rotate(Vector3.up, cameraHeadsetRotationAngle);

        foreach (var item in mouseLookAdvancedContainer)
        {
            if (item.axes == MouseLookAdvanced.RotationAxes.MouseX)
                item.ApplyTransform();
        }

        InputTracking.Recenter();
    }

    public void MoveToCenter(Vector3 a, Vector3 b)
    {
        // Sets the midpoint in local space, so a and b are treated as parent-space points.
        _transform.localPosition = (a + b) / 2;
    }

    public static List<string> GetLayerNames()
    {
        List<string> layers = new List<string>();

        // Unity has 32 layers; unnamed ones are skipped, so the list holds only names that can be
        // looked up.
        for (int i = 0; i < 32; i++)
        {
            if (!string.IsNullOrEmpty(LayerMask.LayerToName(i)))
            {
                layers.Add(LayerMask.LayerToName(i));
            }
        }

        return layers;
    }

    public void FixedUpdate()
    {
        if (ignoreCollisions)
        {
            superSphere.isCollidesWithAny = false;
        }
        else
        {
            // Runs once per physics step; the result caps ConstantSpeedFactor until the next step.
            superSphere.isCollidesWithAny = Physics.CheckSphere(_transform.position, superSphere.sphereRadius, _superSphereCastMask);
        }
    }

    public void Update()
    {
        // The accumulator is ticked every frame with the flight state, before any movement.
        aux.LSingleton<FlyCameraAccumulator>.Instance.Tick(IsFlyCoroutineRunning);

        // Touch movement takes priority. While fingers are down with no touch delta, neither
        // update path runs, but the buffers are still cleared.
        if (touchDeltaAxis != Vector3.zero)
        {
            UpdateGameMode(touchDeltaAxis);
        }
        else
        {
            if (Input.touchCount == 0)
            {
                if (IsGameOrCompatableNavigation())
                {
                    UpdateGameMode(deltaAxis);
                }
                else
                {
                    UpdateNonGameMode();
                }
            }
        }

        // Every input buffer is cleared here, so each frame acts only on input received since the
        // last Update.
        deltaAxis = Vector3.zero;
        touchDeltaAxis = Vector3.zero;
        mouseMove = null;
        mouseMoveAxis = Vector2.zero;
        deltaWheel = Vector3.zero;
        spaceWareMoveEvent = null;
    }

    private void UpdateGameMode(Vector3 dMovement)
    {
        // Wheel zoom goes through the character controller, so it is subject to collisions in this
        // path.
        if (deltaWheel != Vector3.zero)
        {
            Move(deltaWheel);
        }

        if (spaceWareMoveEvent != null)
        {
            // The device moves at 30 units per second, or 90 in Helicopter mode. Helicopter uses
            // the rig's axes, which stay level; the other modes use the camera's, which include
            // pitch.
            float speed = 30f * (navigateSpaceWareMode == Navigation3dConnexionModeEnum.Helicopter ? 3 : 1) * Time.deltaTime;
            Vector3 moveDt = new Vector3(
                speed * spaceWareMoveEvent.move.x,
                speed * spaceWareMoveEvent.move.y,
                speed * spaceWareMoveEvent.move.z);

            if (navigateSpaceWareMode == Navigation3dConnexionModeEnum.Camera)
            {
                moveDt *= -1;
            }

            if (navigateSpaceWareMode == Navigation3dConnexionModeEnum.Helicopter)
            {
                moveDt = _transform.TransformDirection(moveDt);
            }
            else
            {
                moveDt = _cameraTransform.TransformDirection(moveDt);
            }

            Move(moveDt);
        }

        // The motor runs only when walking; flying moves the controller directly.
        if (flyMode == _characterMotor.enabled)
        {
            _characterMotor.enabled = !flyMode;
        }

        var currentMoveMode = fastMovement ? movementFast : _normalMovement;
        var currentFlyMode = fastMovement ? flySpeedFast : flySpeedNormal;

        fastMovement = false;

        // Carries velocity and hit state into the chosen profile, so switching between normal and
        // fast speed does not reset motion.
        currentMoveMode.collisionFlags = _characterMotor.movement.collisionFlags;
        currentMoveMode.velocity = _characterMotor.movement.velocity;
        currentMoveMode.frameVelocity = _characterMotor.movement.frameVelocity;
        currentMoveMode.hitPoint = _characterMotor.movement.hitPoint;
        currentMoveMode.lastHitPoint = _characterMotor.movement.lastHitPoint;
        _characterMotor.movement = currentMoveMode;

        if (flyMode && ignoreCollisions)
        {
            gameObject.layer = _ignoreCollisionsLayer;
        }
        else
        {
            gameObject.layer = _defaultLayer;
        }

        // Clamps the stored factor, which is separate from the collision cap in the
        // ConstantSpeedFactor getter.
        if (_constantSpeedFactor < minSpeedFactor)
        {
            _constantSpeedFactor = minSpeedFactor;
        }
        else if (_constantSpeedFactor > maxSpeedFactor)
        {
            _constantSpeedFactor = maxSpeedFactor;
        }

        if (!flyMode)
        {
            Vector3 move = new Vector3(dMovement.x, 0, dMovement.y);
            if (move != Vector3.zero)
            {
                // Normalizes the input, then scales it by the square of its length capped at 1.
                // Input (0.5, 0) walks at 0.25 of full speed, and (2, 0) walks at full speed.
                float gain = move.magnitude;
                move /= gain;
                gain = Mathf.Min(1, gain);
                gain = gain * gain;
                move *= gain;
            }

            _characterMotor.inputMoveDirection = _cameraTransform.rotation * move;
        }
        else
        {
            if (navigateSubMode == SceneNavigationSubModeEnum.Pan)
            {
                PanMoving();
            }
            else
            {
                Vector3 dMoveFwd = _cameraTransform.forward;
                Vector3 dMoveRgt = _cameraTransform.right;
                Vector3 dMove = Vector3.zero;
                // Backward input uses the backwards speed. For example, a forward speed of 10 ×
                // factor 1, clamped to [1, 500], at deltaTime 0.02 with full input moves 0.2
                // units.
                dMove += dMoveFwd * dMovement.y * ClampSpeed((dMovement.y < 0 ? currentFlyMode.maxBackwardsSpeed : currentFlyMode.maxForwardSpeed) * ConstantSpeedFactor) * Time.deltaTime;
                dMove += dMoveRgt * dMovement.x * ClampSpeed(currentFlyMode.maxSidewaysSpeed * ConstantSpeedFactor) * Time.deltaTime;

                Vector3 direction = Vector3.up;
                if (inputSettings.upDirectionInLocalSpace)
                    direction = _cameraTransform.up;

                if (InputSystem.MoveCameraInsteadOfLookingOnGamepadRight())
                {
                    // In stick-as-movement mode the y part of the planar motion is dropped, so
                    // pitch does not change height; explicit vertical input is added after this.
                    dMove.y = 0;
                }

                // Vertical input has a set priority: flyUp wins over flyDown, and both win over
                // the z axis.
                if (flyUp)
                {
                    dMove += direction * ClampSpeed(currentFlyMode.maxVerticalSpeed * ConstantSpeedFactor) * Time.deltaTime;
                }
                else if (flyDown)
                {
                    dMove -= direction * ClampSpeed(currentFlyMode.maxVerticalSpeed * ConstantSpeedFactor) * Time.deltaTime;
                }
                else if (dMovement.z != 0)
                {
                    dMove.y += dMovement.z * ClampSpeed(currentFlyMode.maxVerticalSpeed * ConstantSpeedFactor) * Time.deltaTime;
                }

                flyUp = false;
                flyDown = false;

                if (SceneBuilder.Instance != null)
                    _characterController2.Move(dMove);
                else
                    _characterController1.Move(dMove);

                OnPositionChanged(_transform.position);
            }
        }

        dMovement = Vector3.zero;

        // Moving by -normal × signed distance puts the rig back on the plane when it crosses.
        // Because it goes through the controller, collisions can stop it short.
        if (collisionPlane.collisionPlaneEabled && _collisionPlane.GetSide(_transform.position) != _collisionSide)
        {
            Vector3 p = -_collisionPlane.normal;

            float distance = _collisionPlane.GetDistanceToPoint(_transform.position);

            if (SceneBuilder.Instance != null)
                _characterController2.Move(p * distance);
            else
                _characterController1.Move(p * distance);

            OnPositionChanged(_transform.position);
        }
    }

    private void UpdateNonGameMode()
    {
        // The motor stays off in these modes; position changes go straight to the transform.
        if (_characterMotor.enabled)
        {
            _characterMotor.enabled = false;
        }

        if (navigateSubMode == SceneNavigationSubModeEnum.Pan)
        {
            PanMoving();
        }
        else if (navigateSubMode == SceneNavigationSubModeEnum.Pivot)
        {
            UpdatePivotByRay(UnityHelpers.GetRayFromMouse());
        }

        if (SettingsService.Instance.CurrentSettings.NavigationMode == NavigationModeEnum.Naviswork)
        {
            if (mouseMove != null)
            {
                if (navigateSubMode == AdvancedCamera.SceneNavigationSubModeEnum.NavisFly || navigateSubMode == SceneNavigationSubModeEnum.NavisMove)
                {
                    // The offset keeps growing from frame to frame, so the mouse acts like a
                    // joystick away from its start point, not like a drag.
                    normalizedMouseOffset.x += mouseMove.normalizedDelta.x;
                    normalizedMouseOffset.y += mouseMove.normalizedDelta.y;
                }
            }

            float speed = fastMovement ? navisFlyMultiplier * 3f : navisFlyMultiplier;
            fastMovement = false;

            if (navigateSubMode == AdvancedCamera.SceneNavigationSubModeEnum.NavisFly)
            {
                // Forward motion is flattened to the horizontal plane. For example, an offset y of
                // 0.5 at deltaTime 0.02 and speed 70 moves 0.7 units.
                Vector3 deltaTransform = CameraHelper.FlattenVectorByYAndNormalize(_cameraTransform.TransformDirection(Vector3.forward)) * normalizedMouseOffset.y * Time.deltaTime * speed;
                _transform.position += deltaTransform;
                OnPositionChanged(_transform.position);
            }
            else if (navigateSubMode == SceneNavigationSubModeEnum.NavisMove)
            {
                // Vertical motion always uses the base multiplier; only the sideways part gets the
                // tripled fast speed.
                Vector3 deltaTransformY = Vector3.up * normalizedMouseOffset.y * Time.deltaTime * navisFlyMultiplier;
                Vector3 deltaTransformX = _cameraTransform.TransformDirection(Vector3.right) * normalizedMouseOffset.x * Time.deltaTime * speed;
                _transform.position += deltaTransformY + deltaTransformX;
                OnPositionChanged(_transform.position);
            }
        }
        else
        {
            // Wheel input is ignored unless the summed move exceeds 0.1 units in length, since
            // sqrMagnitude 0.01 equals 0.1².
            if (deltaWheel.sqrMagnitude > 0.01f)
            {
                _transform.position += deltaWheel;
                OnPositionChanged(_transform.position);
            }
        }

        if (spaceWareMoveEvent != null)
        {
            float speed = 30f * (navigateSpaceWareMode == Navigation3dConnexionModeEnum.Helicopter ? 3 : 1) * Time.deltaTime;
            Vector3 moveDt = new Vector3(
                speed * spaceWareMoveEvent.move.x,
                speed * spaceWareMoveEvent.move.y,
                speed * spaceWareMoveEvent.move.z);

            if (navigateSpaceWareMode == Navigation3dConnexionModeEnum.Camera)
                moveDt *= -1;

            if (navigateSpaceWareMode == Navigation3dConnexionModeEnum.Helicopter)
                moveDt = _transform.TransformDirection(moveDt);
            else
                moveDt = _cameraTransform.TransformDirection(moveDt);

            // Unlike UpdateGameMode, device motion here bypasses the controllers, so no collision
            // stops it.
            _transform.position += moveDt;
            OnPositionChanged(_transform.position);
        }
    }

    /// <summary>
    /// Yields the mouse ray, then the camera-center ray, then three batches of cone rays from
    /// SceneBinding.EnumerateRaysInCone. The sequence is lazy, so callers stop casting once one ray
    /// gives a speed.
    /// </summary>
    IEnumerable<Ray> GetRaysToCheckForPan()
    {
        Ray mouseRay = UnityHelpers.GetRayFromMouse();
        yield return mouseRay;

        Ray cameraRay = UnityHelpers.GetCameraForwardRay().Value;
        yield return cameraRay;

        int raysAmount = 4;
        foreach (var ray in SceneBinding.EnumerateRaysInCone(mouseRay.origin, mouseRay.direction, raysAmount, 15, 00))
        {
            yield return ray;
        }

        raysAmount = 3;
        foreach (var ray in SceneBinding.EnumerateRaysInCone(cameraRay.origin, cameraRay.direction, raysAmount, 15, 20))
        {
            yield return ray;
        }

        raysAmount = 3;
        foreach (var ray in SceneBinding.EnumerateRaysInCone(mouseRay.origin, mouseRay.direction, raysAmount, 30, 30))
        {
            yield return ray;
        }
    }

    IEnumerable<Ray> GetLessRaysToCheckForPan()
    {
        Ray mouseRay = UnityHelpers.GetRayFromMouse();
        yield return mouseRay;

        Ray cameraRay = UnityHelpers.GetCameraForwardRay().Value;
        yield return cameraRay;

        // Cone angle and spread change with the frame count, so successive frames probe different
        // directions with only two extra rays. At frame 10, for example, the angle is 70 and the
        // spread 25; the spread always falls in 15–29.
        float slowedAngle = (Time.frameCount * 7) % 360;
        float slowedAngularLen = 15 + (Time.frameCount * 4) % 15;

        int raysAmount = 2;
        foreach (var ray in SceneBinding.EnumerateRaysInCone(cameraRay.origin, cameraRay.direction, raysAmount, slowedAngularLen, slowedAngle))
        {
            yield return ray;
        }
    }

    public void RecalculatePanSpeed()
    {
        // The old value is kept so that a search with no hits can fall back to it.
        Vector2? tempPanSpeed = currentPanSpeed;
        currentPanSpeed = null;

        int raysCount = 0;
        foreach (var ray in GetRaysToCheckForPan())
        {
            raysCount++;

            // The break is tested before the next cast, so the search stops at the first ray that
            // hits.
            if (currentPanSpeed.HasValue)
            {
                break;
            }

            currentPanSpeed = GetPanKoefficient(ray);
        }

        if (!currentPanSpeed.HasValue)
        {
            if (tempPanSpeed.HasValue)
            {
                //re-set to the pan speed that was before script called to update it
                currentPanSpeed = tempPanSpeed.Value;
                usingPreviousPanSpeed = true;
            }
            else
            {
                usingPreviousPanSpeed = false;
            }
        }
        else
        {
            usingPreviousPanSpeed = false;
        }
    }

    private void PanMoving()
    {
        if (mouseMoveAxis != Vector2.zero)
        {
            float speedMultiplier = 20f;
            mouseMoveAxis *= speedMultiplier;

            // Searches again, with the cheaper ray set, when no speed is known or the known one is
            // stale. A hit clears the stale flag, which ends the loop on the next ray.
            if (!currentPanSpeed.HasValue || usingPreviousPanSpeed)
            {
                int it = 0;
                foreach (var ray in GetLessRaysToCheckForPan())
                {
                    it++;

                    if (currentPanSpeed.HasValue && !usingPreviousPanSpeed)
                    {
                        break;
                    }

                    Vector2? newPanSpeed = GetPanKoefficient(ray);
                    if (newPanSpeed.HasValue)
                    {
                        currentPanSpeed = newPanSpeed.Value;
                        usingPreviousPanSpeed = false;
                    }
                }
            }

            Vector2 panSpeed;

            if (currentPanSpeed.HasValue)
            {
                panSpeed = currentPanSpeed.Value;
            }
            else
            {
                panSpeed = defaultPanSpeed;
            }

            // Motion runs opposite to the input so the scene follows the cursor. For example, an
            // axis of 0.1 becomes 2 after × 20, and with pan speed 0.05 the rig moves 0.1 left.
            Vector3 transformDirection = new Vector3(-mouseMoveAxis.x * panSpeed.x, -mouseMoveAxis.y * panSpeed.y, 0);
            Vector3 cameraTransformDirection = _cameraTransform.TransformDirection(transformDirection);
            _transform.position += cameraTransformDirection;
            OnPositionChanged(_transform.position);
        }
    }

    public static Vector3 CalculateUp(Vector3 forward) {
        return CalculateUp(forward, Vector3.up);
    }

    /// <summary>
    /// Example: forward (0, 0, 1) gives uBasis (1, 0, 0) and up (0, 1, 0). Forward straight up
    /// makes the cross product zero, so uBasis is (-1, 0, 0) and up becomes (0, 0, 1).
    /// </summary>
    public static Vector3 CalculateUp(Vector3 forward, Vector3 helper)
    {
        // Uses the helper vector (for example always pointing world up - Vector3.up
        // to calculate the appropriate up vector for a camera given its forward vector
        // 
        // @param forward - normalized forward vector of the camera
        // @returns up - normalized up vector of the camera
        // returns helper vector if the value of the calculated up vector is zero
        // should be checked for avoiding NaNs of too small values

        Vector3 uBasis = Vector3.Cross(helper, forward);

        // degenerate case where forward vector = Vector3.up
        // using -Vector3.right as the uBasis
        if (uBasis == Vector3.zero) {
            uBasis = -Vector3.right;
        }

        // using the found u-basis to deduce the complementary v-basis (normalized)
        // the helper vector is used here to preserve rotations about the up-vector
        helper = Vector3.Cross(forward, uBasis);

        // always make sure this up-vector is pointing up
        helper.y = Mathf.Abs(helper.y);

        // this makes sure that the helper vector is not zero 
        if (helper == Vector3.zero) {
            helper = Vector3.up;
        }

        // normalize the up vector here
        helper.Normalize();

        // invert the vector if it's not pointing up
        if (helper.y < 0) {
            helper = -helper;
        }

        // return the calculated up vector
        return helper;
    }

    /// <summary>
    /// Pan speed is proportional to the distance from the camera to the hit point, so near surfaces
    /// pan slowly and far ones quickly; null when nothing is hit.
    /// </summary>
    Vector2? GetPanKoefficient(Ray ray)
    {
        Vector3 farPoint;

        Camera camera = UnityHelpers.Camera3d;
        bool isHit = UnityHelpers.Raycast(ray, out farPoint, controlledCamera.farClipPlane, Clicks3DHelper.maskOnlyScene, ignoreTransparentForNav);
        if (isHit)
        {
            //|                                                                  |
            //+ - - - - -                                                        |
            //|           - - - -                                                |
            //|                   - - - - - - -                                  |
            //|                                 - - - - -                        |
            //H                                             - - - - - - - - - - +
            //|                                                                  |
            //v              mouse pointer                                       v
            //   screen_center(w/2,h/2)


            //H inverted projection of (w,h,?) camera point
            var mat = camera.projectionMatrix * camera.worldToCameraMatrix;
            var mat_inversed = mat.inverse;

            //rayLen
            var distance = (_cameraTransform.position - farPoint).magnitude;

            return GetPanKoefficient(distance, mat_inversed);
        }

        return null;
    }

    Vector2? GetPanKoefficient(float len, Matrix4x4 mat_inversed)
    {
        // MultiplyVector applies only the 3×3 part of the inverse view-projection, giving the
        // world vector that matches one unit along clip-space x or y. Its length × 2 × distance,
        // divided by the screen size in pixels, gives the world shift per pixel along that axis.
        var diffCameraPoint = mat_inversed.MultiplyVector(new Vector3(1f, 0, 0));

        var scaleCameraPoint = mat_inversed.MultiplyVector(new Vector3(0, 1, 0));

        var xOffsetAtCanvasDistance = (diffCameraPoint.magnitude * 2 * len) / Screen.width;
        var yOffsetAtCanvasDistance = (scaleCameraPoint.magnitude * 2 * len) / Screen.height;

        // The returned x component comes from the screen's x axis and y from its y axis.
        var verticalOffset = Mathf.Abs(xOffsetAtCanvasDistance);
        var horizontalOffset = Mathf.Abs(yOffsetAtCanvasDistance);
        return new Vector2(verticalOffset, horizontalOffset);
    }

    public float ClampSpeed(float speed)
    {
        return Mathf.Clamp(speed, minSpeed, maxSpeed);
    }

    public void Move(Vector3 moveDelta)
    {
        // Same controller choice as the fly path, so collisions apply to wheel and device moves in
        // game mode.
        if (SceneBuilder.Instance != null)
            _characterController2.Move(moveDelta);
        else
            _characterController1.Move(moveDelta);
    }

    public static MouseLookAdvanced[] MouseLookAdvancedArray
    {
        get
        {
            // Once filled, the cache is never refreshed. An empty search is not cached, so it is
            // tried again on the next access.
            if (_mouseLookAdvancedArray != null)
            {
                return _mouseLookAdvancedArray;
            }

            var type = typeof(MouseLookAdvanced);
            var structs = FindObjectsOfType(type);

            if (structs == null || structs.Length == 0)
            {
                DebugConsole.LogWarning($"Can't find camera as type {type}!");
                return null;
            }

            _mouseLookAdvancedArray = new MouseLookAdvanced[structs.Length];

            int i = -1;
            MouseLookAdvanced o = null;
            foreach (var _o in structs)
            {
                o = _o as MouseLookAdvanced;
                if (o == null)
                {
                    DebugConsole.LogWarning($"Can't find camera as type {typeof(MouseLookAdvanced)}!");
                }

                // Entries that fail the cast stay null in the array; SetCameraRotation skips them
                // with ?.
                _mouseLookAdvancedArray[++i] = o;
            }

            return _mouseLookAdvancedArray;
        }
    }

    public static void SetCameraRotation(Vector3 forward, Vector3 up)
    {
        MouseLookAdvanced[] m = AdvancedCamera.MouseLookAdvancedArray;

        if (m != null)
        {
            foreach (var mouseLookAdvanced in m)
            {
                // Every look component in the scene receives the rotation, not just those on this
                // rig.
                mouseLookAdvanced?.ApplyRotation(forward, up);
            }
        }
    }

    public void SetFastMove()
    {
        // Fast speed for one frame only, since the update paths reset the flag.
        fastMovement = true;
    }
}
