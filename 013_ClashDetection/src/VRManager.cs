/*
 * Decides from command-line flags whether the app runs in Oculus or SteamVR (HTC Vive) mode, then
 * switches XR, the VR cameras and the VR UI to match. It also keeps the controllers and the
 * pointing ray in step with the VR GUI. Most setup in Awake and Start is gated on VRForced, and
 * Start launches a coroutine that retries loading the XR device. Visibility events from the VR GUI
 * and the issue tracker, plus a per-frame check of property panels, feed
 * RefreshControllersAndRaycast and UpdateControllersRightPadFunction. These choose which camera
 * draws the controllers, the raycast mode and the right pad function. RayCast and the static
 * screen-position helpers let other code turn cursor or controller input into rays and screen
 * positions that also work in VR.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.Events;
using System.Collections.Generic;
using UnityEngine.EventSystems;
using System.Runtime.CompilerServices;
using UnityEngine.XR;
using aux;

public class VRManager : MonoBehaviour
{
    public static VRManager Instance => Singleton<VRManager>.Instance;

    /// <summary>
    /// Command-line arguments looked up by OculusVRForced and SteamVRForced; passing either one
    /// puts the app into VR mode.
    /// </summary>
    public static string oculusFlag = "-force-oculus";
    public static string viveFlag = "-force-htcvive";

    [SerializeField] private Canvas reticleCanvas;

    [SerializeField] private ViveControllersInput viveControllersInput;

    [SerializeField] private OculusControllersInput oculusControllersInput;

    [SerializeField] private ViewerVRGUI vrGUI;
    [SerializeField] private Camera vriGUICamera;
    [SerializeField] private Camera overlayControllersCamera;
    [SerializeField] private Camera vrUI5Camera;

    public GameObject uiHolder;

    [SerializeField] private OVRInputModule _OVRInputModule;

	public bool forceOculusInEditor = false;
	public bool forceViveInEditor = false;

    /// <summary>
    /// Device names passed to XRSettings.LoadDeviceByName and compared with
    /// XRSettings.loadedDeviceName to tell which runtime is active.
    /// </summary>
    const string oculusString = "Oculus";
    const string viveString = "OpenVR";

    /// <summary>
    /// Camera whose culling mask carries the VRControllers layer bit; ChangeVRControllserCamera
    /// moves the bit from one camera to another.
    /// </summary>
    [NonSerialized] private Camera currentVRControllserCamera;

    /// <summary>
    /// Set by RefreshRaycastMode and read by RayCast to choose where the pointing ray comes from.
    /// </summary>
    private RaycastMode currentRaycastMode = RaycastMode.VRGUI_CURSOR;

    private static bool thisRemoved = false;

    private void Awake()
    {
        // Must be set before any camera switch, because ChangeVRControllserCamera reads this
        // camera's culling mask and logs an error if it is null.
        currentVRControllserCamera = overlayControllersCamera;

        // The OVR input module and XR rendering follow the VR flags, so a run without either flag
        // leaves both off.
        _OVRInputModule.enabled = VRForced;
        _OVRInputModule.useOnlyOVRInput = true;

        XRSettings.enabled = VRForced;


        if (VRForced)
        {
            uiHolder.SetActive(true);
            RoomsInScene5.Instance.gameObject.SetActive(true);

            // Subscriptions are made only in VR mode: the issue tracker affects the right pad
            // function, and VR GUI visibility decides the controller camera and raycast mode.
            IssueTrackerScreen.Instance.OnVisibilityChanged += v => UpdateControllersRightPadFunction();
            vrGUI.OnVRGUIVisibilityChanged += v => RefreshControllersAndRaycast();
        }
    }

    /// <summary>
    /// VRGUI_CURSOR starts at 1, so the others are 2 to 4; the field default stays VRGUI_CURSOR
    /// until RefreshRaycastMode runs.
    /// </summary>
    enum RaycastMode { VRGUI_CURSOR = 1, CENTER_SCREEN_RETICLE, VIVE_CONTROLLER, OCULUS_TOUCH_CONTROLLER }



    private void Start()
    {
        if (VRForced)
        {
            SetGameNavMode();
            // Applies the current GUI state once, because the handlers subscribed in Awake only
            // run on later visibility changes.
            RefreshControllersAndRaycast();
        }

        if (SteamVRActive)
            Debug.LogWarning("HTCVive Active");

        if (OculusVRActive)
            Debug.LogWarning("Oculus Active");

        if (VRForced)
        {
            SetRenderScalyByQuality();
            // Eye resolution is applied again whenever the overall quality setting changes.
            SettingsService.Instance.CurrentSettings.OverallQualityChanged += (settings.QualityLevel obj) => SetRenderScalyByQuality();
        }

		if (VRForced)
		{
            // Oculus is checked first, so if both flags are passed the statistic records Oculus.
            if (OculusVRForced)
                Statistics.AddStat(vim.StatActionType.OpenedInOculusVR);
            else if (SteamVRForced)
                Statistics.AddStat(vim.StatActionType.OpenedInHTCVive);
		}

        if (VRForced)
            StartCoroutine(TryActivateVR());

        // The overlay, UI and GUI cameras are only active in VR mode.
        overlayControllersCamera.gameObject.SetActive(VRForced);
        vrUI5Camera.gameObject.SetActive(VRForced);
        vriGUICamera.gameObject.SetActive(VRForced);
    }

    /// <summary>
    /// The Steam flag is checked before Oculus, so with both flags the Vive input is returned; with
    /// neither flag the result is null, which UpdateControllersRightPadFunction checks for.
    /// </summary>
    public BaseVRControllersInput Controllers
    {
        get
        {
            if (SteamVRForced)
                return viveControllersInput;

            if (OculusVRForced)
                return oculusControllersInput;

            else return null;
        }
    }

    /// <summary>
    /// Priority order: a visible VR GUI takes the cursor, then a present Vive raycast controller,
    /// then an Oculus one, and otherwise the centre-screen reticle. The last three lines switch on
    /// the reticle, the Vive ray or the Oculus ray to match the mode, and none of them in
    /// VRGUI_CURSOR mode.
    /// </summary>
    public void RefreshRaycastMode()
    {
        if (VRGUI.IsGUIVisible())
            currentRaycastMode = RaycastMode.VRGUI_CURSOR;

        else if (SteamVRForced && viveControllersInput.IsRaycastControllerPresent())
            currentRaycastMode = RaycastMode.VIVE_CONTROLLER;

        else if (OculusVRForced && oculusControllersInput.IsRaycastControllerPresent())
            currentRaycastMode = RaycastMode.OCULUS_TOUCH_CONTROLLER;

        else
            currentRaycastMode = RaycastMode.CENTER_SCREEN_RETICLE;

        reticleCanvas.gameObject.SetActive(currentRaycastMode == RaycastMode.CENTER_SCREEN_RETICLE);
        viveControllersInput.ToggleRaycast(currentRaycastMode == RaycastMode.VIVE_CONTROLLER);
        oculusControllersInput.ToggleRaycast(currentRaycastMode == RaycastMode.OCULUS_TOUCH_CONTROLLER);
    }

    public Camera GetUI5Camera()
    {
        return vrUI5Camera;
    }

    public void ToggleControllersOnScreenshot(bool visible)
    {
        ToggleControllersVisible(visible);
    }

    /// <summary>
    /// Moves the VRControllers layer bit from the current camera to the new one and carries over
    /// its on/off state. Example: if the overlay camera shows controllers and the GUI hides, the
    /// overlay camera loses the bit and Camera3d gains it.
    /// </summary>
    private void ChangeVRControllserCamera(Camera camera)
    {
        if (currentVRControllserCamera == camera)
            return;

        if (currentVRControllserCamera == null || camera == null)
        {
            Debug.LogError("controllers camera should not be null");
            return;
        }

        // Turns the layer index into a single-bit mask; for example, layer 9 gives 1 << 9 = 512.
        var otherButtonActiveMask = 1 << LayerMask.NameToLayer("VRControllers");
        bool cullingMaskActive = (currentVRControllserCamera.cullingMask & otherButtonActiveMask) != 0;

        // The old camera's bit is cleared before the switch; otherwise both cameras would keep
        // drawing the controllers.
        ToggleControllersVisible(false);
        currentVRControllserCamera = camera;
        ToggleControllersVisible(cullingMaskActive);
    }

    private void ToggleControllersVisible(bool visible)
    {
        if (currentVRControllserCamera != null)
        {
            var otherButtonActiveMask = 1 << LayerMask.NameToLayer("VRControllers");

            if (visible)
                currentVRControllserCamera.cullingMask |= otherButtonActiveMask;
            else
                currentVRControllserCamera.cullingMask &= ~otherButtonActiveMask;
        }
    }

    private void UpdateControllersRightPadFunction()
    {
        // The right pad switches function only while the VR GUI is shown together with a property
        // panel or the issue tracker.
        bool switchMode = VRGUI.IsGUIVisible() && (GetAnyPropsVisible() || IssueTrackerScreen.Instance.Visible);

        if (Controllers != null)
            Controllers.UpdateRightPadFunction(switchMode);
    }

    private void Update()
    {
		// OVRInput.Update runs every frame only in Oculus mode, and the property-panel poll only
		// in VR mode.
		if(OculusVRForced)
        	OVRInput.Update();

		if(VRForced)
			CheckIfProperiesVisibilityChanged();
    }

    /// <summary>
    /// Last seen property-panel visibility, so the right pad is updated only when it changes and
    /// not every frame.
    /// </summary>
    private bool wasAnyPropsVisible = false;

    private void CheckIfProperiesVisibilityChanged()
    {
        bool anyPropsVisible = GetAnyPropsVisible();

        if (wasAnyPropsVisible != anyPropsVisible)
        {
            wasAnyPropsVisible = anyPropsVisible;
            UpdateControllersRightPadFunction();
        }
    }

    static bool GetAnyPropsVisible()
    {
        return PropsHelper.PropertiesController.Instance.IsAnyFacadeActive;
    }

    void RefreshControllersAndRaycast()
    {
        // Controllers are drawn by the overlay camera while the VR GUI is visible and by the 3D
        // scene camera otherwise.
        ChangeVRControllserCamera(VRGUI.IsGUIVisible() ? overlayControllersCamera : UnityHelpers.Camera3d);

        RefreshRaycastMode();
        UpdateControllersRightPadFunction();
    }

    private void SetRenderScalyByQuality()
    {
        settings.QualityLevel qualityLevel = SettingsService.Instance.CurrentSettings.OverallQuality;

        // Fastest/Fast render eyes at 0.8, Beautiful/Fantastic at 1.5, others at 1.0.
        if (qualityLevel == settings.QualityLevel.Fastest || qualityLevel == settings.QualityLevel.Fast)
            XRSettings.eyeTextureResolutionScale = 0.8f;
        else if (qualityLevel == settings.QualityLevel.Beautiful || qualityLevel == settings.QualityLevel.Fantastic)
            XRSettings.eyeTextureResolutionScale = 1.5f;
        else
            XRSettings.eyeTextureResolutionScale = 1f;
    }

    /// <summary>
    /// Waits one frame and one second, then tries up to seven times to load the XR device named by
    /// the flag. Each try waits 1.5 s before enabling XR and 0.5 s after, about 2 s per try. The
    /// loop ends once the loaded device is reported active, or after the seventh try. Either way,
    /// VRGUI is then asked to refresh its position with 0.5f.
    /// </summary>
    IEnumerator TryActivateVR()
    {
		yield return null;

        int tries = 7;

        yield return new WaitForSeconds(1.0f);

        while (VRForced && !VRActive && tries > 0)
        {

            Debug.Log("VR Activate");

            if (SteamVRForced)
            {
                XRSettings.LoadDeviceByName(viveString);
            }
            else if (OculusVRForced)
            {
                XRSettings.LoadDeviceByName(oculusString);
            }

            yield return new WaitForSeconds(1.5f);

            XRSettings.enabled = true;

            if (SteamVRForced)
            {
                // SteamVR and its renderer are enabled explicitly on each Vive try, in addition to
                // XRSettings.enabled.
                SteamVR.enabled = true;
                SteamVR_Render.instance.enabled = true;

                Debug.Log("SteamVR  " + SteamVR.enabled);
                Debug.Log("SteamVR_Render  " + SteamVR_Render.instance.enabled);
            }

            Debug.Log("VR loadedDeviceName " + XRSettings.loadedDeviceName);

            Debug.Log("VR " + XRSettings.enabled);

            Debug.Log("VR Device " + XRDevice.isPresent + " " + XRDevice.model);

            yield return new WaitForSeconds(0.5f);
            --tries;
        }

        VRGUI.Instance.RefreshGUIPositionIn(0.5f);
    }

    private void OnDisable()
    {
        thisRemoved = true;
    }

    /// <summary>
    /// Caches the lookup: the Set flag records that the argument check ran, so the command line is
    /// parsed only once per process.
    /// </summary>
    static bool _steamVRSet = false;
    static bool _steamVRForcePassed = false;

    public static bool VRForced => OculusVRForced || SteamVRForced;

    public static bool SteamVRForced
    {
        get
        {
            if (!_steamVRSet)
            {
                _steamVRForcePassed = TypeHelper.HasCommandLineArg(viveFlag);
                _steamVRSet = true;
            }
            return _steamVRForcePassed;
        }
    }

    static bool _oculusSet = false;
    static bool _oculusForcePassed = false;

    public static bool OculusVRForced
    {
        get
        {
            if (!_oculusSet)
            {
                _oculusForcePassed = TypeHelper.HasCommandLineArg(oculusFlag);
                _oculusSet = true;
            }

            return _oculusForcePassed;
        }
    }

    static bool VRActive => SteamVRActive || OculusVRActive;

    /// <summary>
    /// Active means XR is enabled and the loaded device matches; the Forced properties only report
    /// that a flag was passed.
    /// </summary>
    public static bool SteamVRActive => XRSettings.enabled && XRSettings.loadedDeviceName == viveString;

    public static bool OculusVRActive => XRSettings.enabled && XRSettings.loadedDeviceName == oculusString;

    void DisableVR()
    {
        XRSettings.enabled = false;
        XRSettings.LoadDeviceByName(string.Empty);

        uiHolder.SetActive(false);
        RoomsInScene5.Instance.gameObject.SetActive(false);
    }

    void SetGameNavMode()
    {
        if (SettingsService.Instance.CurrentSettings.NavigationMode != settings.NavigationModeEnum.Basic)
            SettingsService.Instance.CurrentSettings.NavigationMode = settings.NavigationModeEnum.Game;
    }

    /// <summary>
    /// Returns a default Ray when there is no 3D camera. In cursor mode the ray runs from the
    /// camera through the world-space GUI cursor. Controller modes take the ray from the
    /// controller, and reticle mode points straight ahead from the camera.
    /// </summary>
    public Ray RayCast()
    {
        Camera camera = UnityHelpers.Camera3d;

        if (camera == null)
            return new Ray();

        if (currentRaycastMode == RaycastMode.VRGUI_CURSOR)
        {
            Vector3 point = vrGUI.GetCursorPosition();

            var screenPoint = camera.WorldToScreenPoint(point);
            Vector3 hitPosition = Vector3.one;
            hitPosition.x = screenPoint.x;
            hitPosition.y = screenPoint.y;

            return new Ray(camera.transform.position, point - camera.transform.position);
        }
        else if (currentRaycastMode == RaycastMode.VIVE_CONTROLLER)
            return viveControllersInput.GetRayFromController();
        else if (currentRaycastMode == RaycastMode.OCULUS_TOUCH_CONTROLLER)
            return oculusControllersInput.GetRayFromController();
        else
            return new Ray(camera.transform.position, camera.transform.forward);
    }

    /// <summary>
    /// In VR the test uses the 3D camera and a remapped screen position; outside VR the camera
    /// stays null, which RectTransformUtility treats as a screen-space overlay canvas.
    /// </summary>
    public static bool RectangleContainsScreenPoint(RectTransform rtr, Vector2 screenPos)
    {
        Camera camera = null;

        if (VRForced)
            camera = UnityHelpers.Camera3d;

        return RectTransformUtility.RectangleContainsScreenPoint(rtr, TransformScreenPos2d(screenPos), camera);
    }

    public static void ScreenPointToLocalPointInRectangle(RectTransform rtr, Vector2 screenPos, out Vector2 pos)
    {
        Camera camera = null;

        if (VRForced)
            camera = UnityHelpers.Camera3d;

        RectTransformUtility.ScreenPointToLocalPointInRectangle(rtr, TransformScreenPos2d(screenPos), camera, out pos);
    }

    /// <summary>
    /// The mouse position passed through the same VR remapping as any other screen point.
    /// </summary>
    public static Vector2 mousePosition => TransformScreenPos2d(Input.mousePosition);

    /// <summary>
    /// In VR the 2D position is placed on the VR UI surface in world space, then projected back
    /// through the 3D camera, giving where that UI point appears on screen. The depth from
    /// WorldToScreenPoint is dropped by the Vector2 conversion. Outside VR the position is returned
    /// unchanged.
    /// </summary>
    public static Vector2 TransformScreenPos2d(Vector2 screenPos)
    {
        if (VRForced)
        {
            Vector3 viRCursorPos3d = VR_UI5Transform.Instance.TransformScreenPos3d(screenPos);
            return UnityHelpers.Camera3d.WorldToScreenPoint(viRCursorPos3d);
        }

        return screenPos;
    }
}
