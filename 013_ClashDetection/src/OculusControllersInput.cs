/*
 * Oculus Touch implementation of the controller input base. Start creates the laser only when
 * VRManager.OculusVRForced is set, and otherwise disables the component so Update and LateUpdate
 * never run. IsActive is evaluated by Update and by every input query. Each time its value
 * changes, it asks VRManager to refresh its raycast mode and shows or hides the avatar. While
 * active, Update drives the laser and injects fast camera movement while the left trigger is held.
 * It also moves the avatar's controller models onto the avatar's layer. Every input query returns
 * false or 0 when inactive.
 */
using aux;
using MotionInput;
using MotionInput.RayCast;
using System;
using UnityEngine;

public class OculusControllersInput : BaseVRControllersInput
{
    [SerializeField]
    private AdvancedCamera advancedCamera;

    [SerializeField]
    private LineRenderer lineRenderer;

    [SerializeField]
    private ViveLazerEndpoint reticleCanvasPrefab;

    [SerializeField]
    private Transform raycastControllerTransform;

    private UIRaycaster _UIRaycaster = new UIRaycaster();
    private RulerRaycaster _laserBlockRaycast = new RulerRaycaster();

    // Avatar
    [SerializeField]
    private OvrAvatar avatar;

    private VRLazer lazerClick;
    private bool lastIsActive;

    /// <summary>
    /// Grace period counted down in Update. While it is positive, SomeTouchControllerActive reports
    /// true without checking the active controller, so two connected Touch controllers count as
    /// active for the first 8 seconds.
    /// </summary>
    private float showControllersTimeLeft = showControllersFirstXSeconds; // in seconds
    private const float showControllersFirstXSeconds = 8f;
    /// <summary>
    /// Latches true the first time a Touch controller is reported active, after which the
    /// active-controller check is skipped for good.
    /// </summary>
    private bool controllersWereActiveThisSession;

    void Start()
    {
        bool forced = VRManager.OculusVRForced;

        if (forced)
        {
            var reticlePos = Instantiate(reticleCanvasPrefab);
            lazerClick = new VRLazer(reticlePos, lineRenderer, raycastControllerTransform, RightTriggerDown, RightTriggerHold, _UIRaycaster, _laserBlockRaycast);
        }

        enabled = forced;
    }

    public override void ToggleRaycast(bool enabled)
    {
        if (lazerClick != null)
        {
            lazerClick.ToggleRaycast(enabled);
        }
    }

    public Ray GetRayFromController()
    {
        if (lazerClick != null)
        {
            return lazerClick.GetRayFromController();
        }

        // Outside forced Oculus mode there is no laser, so this returns a default Ray with zero
        // origin and zero direction.
        return new Ray();
    }

    public bool IsActive
    {
        get
        {
            bool active = VRManager.OculusVRForced && BothControllersIsActive();
            // Side effects fire only on transitions. For example, lastIsActive false and active
            // true refreshes the raycast mode and shows the avatar once, and later calls with the
            // same value do nothing extra. Because lastIsActive starts false, a component that is
            // inactive from the start never triggers them.
            if (lastIsActive != active)
            {
                Singleton<VRManager>.Instance.RefreshRaycastMode();
                avatar.gameObject.SetActive(active);
            }
            lastIsActive = active;
            return active;
        }
    }

    public override bool BothControllersIsActive()
    {
        // Both Touch controllers must be connected; the third check adds the grace period and the
        // session latch.
        return OVRInput.IsControllerConnected(OVRInput.Controller.LTouch) && OVRInput.IsControllerConnected(OVRInput.Controller.RTouch) && SomeTouchControllerActive();
    }

    public bool IsRaycastControllerPresent()
    {
        return BothControllersIsActive();
    }

    private bool SomeTouchControllerActive()
    {
        if (controllersWereActiveThisSession)
            return true;
        if (showControllersTimeLeft > 0f)
            return true;
        OVRInput.Controller activeController = OVRInput.GetActiveController();
        // Touch stands for both hands together, so any of the three Touch values counts.
        bool active = activeController == OVRInput.Controller.LTouch || activeController == OVRInput.Controller.RTouch || activeController == OVRInput.Controller.Touch;
        if (active)
            controllersWereActiveThisSession = true;
        return active;
    }

    void Update()
    {
        if (showControllersTimeLeft > 0f)
            showControllersTimeLeft -= Time.deltaTime;

        // Read every frame, so activity changes are noticed even when nothing else queries input.
        if (IsActive)
        {
            lazerClick.Update();

            if (LeftTriggerHold())
            {
                advancedCamera.InjectOculusFastMovement();
            }

            // Assigning GUI layer
            int childrenCountLeft = avatar.ControllerLeft.transform.childCount;
            // Child count serves as a change signal. When the avatar adds or removes controller
            // model children, the whole subtree is moved to the avatar's layer. The counters start
            // at 0, so the first active frame with any children triggers it.
            if (childrenCountLeft != lastLeftControllerChildren)
            {
                lastLeftControllerChildren = childrenCountLeft;
                SetLayerRecursively(avatar.ControllerLeft.gameObject, avatar.gameObject.layer);
            }

            int childrenCountRight = avatar.ControllerRight.transform.childCount;
            if (childrenCountRight != lastRightControllerChildren)
            {
                lastRightControllerChildren = childrenCountRight;
                SetLayerRecursively(avatar.ControllerRight.gameObject, avatar.gameObject.layer);
            }
        }
    }

    private int lastLeftControllerChildren = 0;
    private int lastRightControllerChildren = 0;

    /// <summary>
    /// Depth-first: sets the layer on obj, then recurses into every descendant.
    /// </summary>
    private void SetLayerRecursively(GameObject obj, int newLayer)
    {
        obj.layer = newLayer;

        foreach (Transform child in obj.transform)
        {
            SetLayerRecursively(child.gameObject, newLayer);
        }
    }

    void LateUpdate()
    {
        lazerClick.LateUpdate();
    }

    private Boolean RightTriggerHold()
    {
        return OVRInput.Get(OVRInput.Button.PrimaryIndexTrigger, OVRInput.Controller.RTouch);
    }

    private Boolean RightTriggerDown()
    {
        return OVRInput.GetDown(OVRInput.Button.PrimaryIndexTrigger, OVRInput.Controller.RTouch);
    }

    private Boolean LeftTriggerHold()
    {
        return OVRInput.Get(OVRInput.Button.PrimaryIndexTrigger, OVRInput.Controller.LTouch);
    }

    private Boolean RightGripDown()
    {
        return OVRInput.GetDown(OVRInput.Button.PrimaryHandTrigger, OVRInput.Controller.RTouch);
    }

    /// <summary>
    /// Left grip, true only on the frame it goes down.
    /// </summary>
    public override bool ClashTogglerDown()
    {
        return IsActive && OVRInput.GetDown(OVRInput.Button.PrimaryHandTrigger, OVRInput.Controller.LTouch);
    }

    /// <summary>
    /// The _IsDown and Dpad queries use GetDown, which is true only on the frame a direction is
    /// first pushed. The _Pressed queries use Get and stay true while the direction is held.
    /// </summary>
    public override bool RightPadBottom_IsDown()
    {
        return IsActive && OVRInput.GetDown(OVRInput.Button.PrimaryThumbstickDown, OVRInput.Controller.RTouch);
    }

    public override bool RightPadBottom_Pressed()
    {
        if (!IsActive)
            return false;
        return OVRInput.Get(OVRInput.Button.PrimaryThumbstickDown, OVRInput.Controller.RTouch);
    }

    public override bool RightPadTop_IsDown()
    {
        if (!IsActive)
            return false;
        return OVRInput.GetDown(OVRInput.Button.PrimaryThumbstickUp, OVRInput.Controller.RTouch);
    }

    public override bool RightPadTop_Pressed()
    {
        if (!IsActive)
            return false;
        return OVRInput.Get(OVRInput.Button.PrimaryThumbstickUp, OVRInput.Controller.RTouch);
    }

    public override bool RightPadUp()
    {
        if (!IsActive)
            return false;
        // True when the right thumbstick's vertical deflection is under 0.1 either way, i.e. near
        // centre. For example, y = 0.05 gives true and y = -0.3 gives false.
        return Mathf.Abs(OVRInput.Get(OVRInput.Axis2D.PrimaryThumbstick, OVRInput.Controller.RTouch).y) < 0.1f;
    }

    public override bool RightControllerDpadDownRight()
    {
        if (!IsActive)
            return false;
        return OVRInput.GetDown(OVRInput.Button.PrimaryThumbstickRight, OVRInput.Controller.RTouch);
    }

    public override bool RightControllerDpadDownLeft()
    {
        if (!IsActive)
            return false;
        return OVRInput.GetDown(OVRInput.Button.PrimaryThumbstickLeft, OVRInput.Controller.RTouch);
    }

    public override float GetRightControllerVertical()
    {
        if (!IsActive)
            return 0f;
        // Raw vertical thumbstick axis, roughly -1 to 1.
        return OVRInput.Get(OVRInput.Axis2D.PrimaryThumbstick, OVRInput.Controller.RTouch).y;
    }
}
