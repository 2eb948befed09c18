/*
 * Reads both SteamVR controllers by device index and maps their buttons to navigation, GUI and
 * laser actions. The indexes come from the two tracked objects and are refreshed whenever either
 * one reports a change. VRManager is told to refresh its raycast mode when the both-valid status
 * flips. Each frame does nothing until both indexes are valid. After that, the left controller
 * drives movement, fly mode and fast move, and the right one toggles the GUI and can snap-turn or
 * move up and down. The VRLazer built in Start runs the laser from the right controller. The
 * override methods let other code poll right-pad directions and the left grip.
 */
using System;
using UnityEngine;
using aux;
using Valve.VR;
using MotionInput.RayCast;

public class ViveControllersInput : BaseVRControllersInput
{
    /// <summary>
    /// Target of every movement and turn injection, taken from the same GameObject.
    /// </summary>
    AdvancedCamera advancedCamera;

    /// <summary>
    /// -1 marks an index not yet read, and IndexValid rejects it.
    /// </summary>
    int leftIndx = -1;
    int rightIndx = -1;

    [SerializeField] SteamVR_ControllerManager manager;
    [SerializeField] LineRenderer lineRenderer;

    /// <summary>
    /// The UI raycaster feeds the laser's UI hit check. The ruler raycaster is passed to the laser
    /// as its blocker.
    /// </summary>
    MotionInput.RayCast.UIRaycaster _UIRaycaster = new MotionInput.RayCast.UIRaycaster();
    MotionInput.RayCast.RulerRaycaster _laserBlockRaycast = new MotionInput.RayCast.RulerRaycaster();

    [SerializeField] ViveLazerEndpoint reticleCanvasPrefab;

	Transform raycastControllerTransform;

    VRLazer lazerClick;

    private void Awake()
    {
        advancedCamera = GetComponent<AdvancedCamera>();

        // The laser always starts from the right controller.
        raycastControllerTransform = manager.right.transform;
    }

    void Start()
    {
		// The controller objects stay active only in SteamVR mode.
		manager.gameObject.SetActive(VRManager.SteamVRForced);

        // This check runs before the mode test, so a missing prefab throws even when SteamVR is
        // not in use.
        if (reticleCanvasPrefab == null)
            throw new Exception("vive reticle prefab is not set");

        if (VRManager.SteamVRForced)
        {
            // Indexes are read once here. Later changes arrive through OnIndexChange.
            RefreshControllersIndexes();

            manager.left.gameObject.GetComponent<SteamVR_TrackedObject>().OnIndexChange += RefreshControllersIndexes;
            manager.right.gameObject.GetComponent<SteamVR_TrackedObject>().OnIndexChange += RefreshControllersIndexes;

            var lazer = Instantiate(reticleCanvasPrefab);

            // The trigger delegates read rightIndx each time they are invoked, so they follow
            // later index refreshes.
            lazerClick = new VRLazer(lazer, lineRenderer, raycastControllerTransform, () => TriggerDown(rightIndx), () => TriggerPressed(rightIndx), _UIRaycaster, _laserBlockRaycast);
        }

        // Outside SteamVR mode the component is disabled, so Unity skips Update and LateUpdate,
        // which depend on lazerClick having been created above.
        enabled = VRManager.SteamVRForced;
    }

    public bool IsRaycastControllerPresent()
    {
        return IndexValid(leftIndx) && IndexValid(rightIndx);
    }

    public override void ToggleRaycast(bool enabled)
    {
		if (lazerClick != null)
		{
			lazerClick.ToggleRaycast(enabled);
		}
    }

    /// <summary>
    /// Returns a default Ray when the laser was never created.
    /// </summary>
    public Ray GetRayFromController()
    {
		if (lazerClick != null)
		{
            return lazerClick.GetRayFromController();
		}

		return new Ray();
    }

    void RefreshControllersIndexes()
    {
        // Validity before the refresh. It is compared below so that VRManager is notified only on
        // a change.
        bool isValid = IndexValid(leftIndx) && IndexValid(rightIndx);

        SteamVR_TrackedObject trackedObjL = manager.left.gameObject.GetComponent<SteamVR_TrackedObject>();
        SteamVR_TrackedObject trackedObjR = manager.right.gameObject.GetComponent<SteamVR_TrackedObject>();

        leftIndx = (int)trackedObjL.index;
        rightIndx = (int)trackedObjR.index;

        Debug.LogWarning("left: " + leftIndx);
        Debug.LogWarning("right: " + rightIndx);

        bool isValidNow = IndexValid(leftIndx) && IndexValid(rightIndx);
        if (isValid != isValidNow)
            aux.Singleton<VRManager>.Instance.RefreshRaycastMode();
    }

    public override bool BothControllersIsActive()
    {
        return IndexValid(leftIndx) && IndexValid(rightIndx);
    }

    void Update()
    {
        // All controller input, including the laser update, waits until both indexes are valid.
        // LateUpdate has no such check.
        if (!BothControllersIsActive())
            return;

        if (MenuDown(leftIndx))
            aux.Singleton<FeaturesHlp>.Instance.FlyMode = !aux.Singleton<FeaturesHlp>.Instance.FlyMode;

        if (PadPressed(leftIndx))
        {
            var axis = PadValue(leftIndx);

            float valY = axis.y;
            float valX = axis.x;

            // Movement is 1.8 times stronger outside fly mode.
            float scalar = aux.Singleton<FeaturesHlp>.Instance.FlyMode ? 1f : 1.8f;

            // Only the dominant axis is injected. Vertical needs no dead zone, while horizontal
            // needs more than 0.2. For example, (0.1, 0.5) outside fly mode injects (0, 0.9), and
            // (0.15, 0.1) injects nothing.
            if (Mathf.Abs(valY) > Mathf.Abs(valX))
                advancedCamera.InjectMovementAxis(new Vector2(0.0f, scalar * valY));
            else if (Mathf.Abs(valX) > 0.2f)
                advancedCamera.InjectMovementAxis(new Vector2(scalar * valX, 0.0f));
        }

        if (TriggerPressed(leftIndx))
            advancedCamera.SetFastMove();

        if (MenuDown(rightIndx))
            aux.Singleton<VRGUI>.Instance.ToggleGui();

        if (UseRightPadForNavigation)
        {
            if (PadDown(rightIndx))
            {
                var vec = PadValue(rightIndx);

                float valY = vec.y;
                float valX = vec.x;

                // Snap turn on the pad press edge. When x dominates and exceeds 0.35, the camera's
                // forward rotates 40 degrees about world up, with the sign taken from x; for
                // example, x = -0.6 turns -40 degrees. Position is kept.
                if (Mathf.Abs(valX) > Mathf.Abs(valY) && Mathf.Abs(valX) > 0.35f)
                {
                    var transform = aux.UnityHelpers.Camera3d.transform;
                    var angleStep_axisY = Quaternion.AngleAxis(Mathf.Sign(valX) * 40f, Vector3.up);
                    var rot = angleStep_axisY * transform.forward;
                    aux.UnityHelpers.SetCameraTransformation(transform.position, rot, Vector3.up, false);
                }
            }

            if (PadPressed(rightIndx))
            {
                var vec = PadValue(rightIndx);

                float valY = vec.y;
                float valX = vec.x;

                // While the pad is held, a dominant vertical push beyond 0.2 moves the camera up
                // or down by its sign.
                if (Mathf.Abs(valX) < Mathf.Abs(valY) && Mathf.Abs(valY) > 0.2f)
                {
                    if (valY > 0)
                        advancedCamera.InjectViveControllerUp();
                    else
                        advancedCamera.InjectViveControllerDown();
                }
            }

            // The pad release edge is reported to the camera separately from the press.
            if (PadUp(rightIndx))
                advancedCamera.InjectViveControllerPadUp();
        }

        // The laser updates after navigation input in the same frame.
        lazerClick.Update();
    }

    void LateUpdate()
    {
        lazerClick.LateUpdate();
    }

    /// <summary>
    /// Throughout, Axis1 is read as the trigger and Axis0 as the touchpad. GetPress gives the held
    /// state, while GetPressDown and GetPressUp are single-frame edges.
    /// </summary>
    bool TriggerPressed(int indx)
    {
        return SteamVR_Controller.Input(indx).GetPress(EVRButtonId.k_EButton_Axis1);
    }

    bool TriggerDown(int indx)
    {
        return SteamVR_Controller.Input(indx).GetPressDown(EVRButtonId.k_EButton_Axis1);
    }

    bool MenuDown(int indx)
    {
        return SteamVR_Controller.Input(indx).GetPressDown(EVRButtonId.k_EButton_ApplicationMenu);
    }

    public bool CheckRightDown() 
    {
        // Accepts indexes from 1 up to DevicesCount minus 1, and checks the range before reading
        // any input.
        return rightIndx > 0 && rightIndx < SteamVR_Controller.DevicesCount && MenuDown(rightIndx);
	}

    bool PadPressed(int indx)
    {
        return SteamVR_Controller.Input(indx).GetPress(EVRButtonId.k_EButton_Axis0);
    }

    bool PadUp(int indx)
    {
        return SteamVR_Controller.Input(indx).GetPressUp(EVRButtonId.k_EButton_Axis0);
    }

    Vector2 PadValue(int indx)
    {
        return SteamVR_Controller.Input(indx).GetAxis(EVRButtonId.k_EButton_Axis0);
    }

    bool PadDown(int indx)
    {
        return SteamVR_Controller.Input(indx).GetPressDown(EVRButtonId.k_EButton_Axis0);
    }

    /// <summary>
    /// The top, bottom, left and right pad queries share the two helpers below. They differ only in
    /// which press test they pass and which half they report.
    /// </summary>
    public override bool RightPadTop_IsDown()
    {
        if (RightPadActionVertical(PadDown, out bool topPart))
        {
            return topPart;
        }

        return false;
    }

    public override bool RightPadBottom_IsDown()
    {
        if (RightPadActionVertical(PadDown, out bool topPart))
        {
            return !topPart;
        }

        return false;
    }

    public override bool RightPadTop_Pressed()
    {
        if (RightPadActionVertical(PadPressed, out bool topPart))
        {
            return topPart;
        }

        return false;
    }

    public override bool RightPadBottom_Pressed()
    {
        if (RightPadActionVertical(PadPressed, out bool topPart))
        {
            return !topPart;
        }

        return false;
    }

    public override bool RightControllerDpadDownRight()
    {
        if (RightPadActionHorizontal(PadDown, out bool rightPart))
        {
            return rightPart;
        }

        return false;
    }

    public override bool RightControllerDpadDownLeft()
    {
        if (RightPadActionHorizontal(PadDown, out bool rightPart))
        {
            return !rightPart;
        }

        return false;
    }

    /// <summary>
    /// Returns the pad's y value while the right pad is held, otherwise 0.
    /// </summary>
    public override float GetRightControllerVertical()
    {
        var indx = rightIndx;
        if (!IndexValid(indx))
        {
            return 0f;
        }

        if (PadPressed(indx))
        {
            return PadValue(indx).y;
        }

        return 0f;
    }

    /// <summary>
    /// Reports a vertical action when the press test passes on the right controller and y dominates
    /// x beyond 0.2; topPart then gives the sign. For example, (0.1, -0.6) returns true with
    /// topPart false. When the method returns false, topPart stays true and means nothing.
    /// </summary>
    bool RightPadActionVertical(Func<int, bool> padPressAct, out bool topPart)
    {
        topPart = true;

        var indx = rightIndx;

        if (!IndexValid(indx))
        {
            return false;
        }

        if (padPressAct(indx))
        {
            var vec = PadValue(indx);
            if (Mathf.Abs(vec.y) > Mathf.Abs(vec.x) && Mathf.Abs(vec.y) > 0.2f)
            {
                topPart = vec.y > 0;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Same test on the x axis. For example, (0.5, 0.3) reports the right half, and (0.15, 0.1)
    /// reports nothing.
    /// </summary>
    bool RightPadActionHorizontal(Func<int, bool> padPressAct, out bool rightPart)
    {
        rightPart = true;

        var indx = rightIndx;

        if (!IndexValid(indx))
        {
            return false;
        }

        if (padPressAct(indx))
        {
            var vec = PadValue(indx);
            if (Mathf.Abs(vec.x) > Mathf.Abs(vec.y) && Mathf.Abs(vec.x) > 0.2f)
            {
                rightPart = vec.x > 0;
                return true;
            }
        }

        return false;
    }

    public override bool RightPadUp()
    {
        var indx = rightIndx;

        if (!IndexValid(indx))
        {
            return false;
        }

        return PadUp(indx);
    }

    /// <summary>
    /// Clash toggling is bound to the left grip's press edge.
    /// </summary>
    public override bool ClashTogglerDown()
    {
        return LeftGripDown();
    }

    public bool LeftGripDown()
    {
        if (!IndexValid(leftIndx))
        {
            return false;
        }

        return GripDown(leftIndx);
    }

    bool GripDown(int indx)
    {
        return SteamVR_Controller.Input(indx).GetPressDown(EVRButtonId.k_EButton_Grip);
    }


    /// <summary>
    /// An index is valid when it is at least zero and below DevicesCount, so the initial -1 fails.
    /// </summary>
    bool IndexValid(int indx)
    {
        if (indx < 0 || indx >= SteamVR_Controller.DevicesCount)
            return false;

        return true;
    }
}
