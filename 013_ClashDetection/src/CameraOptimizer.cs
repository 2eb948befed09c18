/*
 * Switches the attached Unity camera on and off to follow which screen or window is showing, so
 * the scene stops rendering while something opaque covers it. Start subscribes to screen changes,
 * settings-window state, visuals-tab state, movie export and an explicit disabling request. Every
 * path ends in the IsCameraEnabled setter, the one place that touches the camera. Disabling
 * usually goes through a 0.5-second coroutine held in disableEnumerator, and enabling stops that
 * coroutine, so a quick switch away and back never blanks the view. A nested disposable counter
 * lets callers keep the camera running on the progress screen.
 */
using System.Collections;
using UnityEngine;
using aux;
using ui5;
using static ui.screens.SettingsWindow;
using ui.screens;

[RequireComponent(typeof(Camera))]
public class CameraOptimizer : MonoBehaviour
{
    public static CameraOptimizer Instance => Singleton<CameraOptimizer>.Instance;
    /// <summary>
    /// Number of open KeepCameraOnProgressScreen scopes. While it is above zero, entering the
    /// progress screen schedules no disable.
    /// </summary>
    int keepCameraOnProgressScreen = 0;

    Camera targetCamera;

    /// <summary>
    /// The setter does nothing while VR is forced or when the value is unchanged. Otherwise it
    /// toggles the camera and passes the same state to the controller bridge singleton. On
    /// disabling it also asks Unity to unload assets no longer referenced, freeing memory while
    /// nothing renders.
    /// </summary>
    public bool IsCameraEnabled
    {
        get
        {
            return _isCameraEnabled;
        }
        private set
        {
            if (VRManager.VRForced)
                return;
            if (_isCameraEnabled == value)
                return;
            _isCameraEnabled = value;
            targetCamera.enabled = _isCameraEnabled;
            
            Singleton<ViewerIglooControllerBridge>.Instance.SetEnableCameras(_isCameraEnabled);

            if (!_isCameraEnabled)
            {
                Resources.UnloadUnusedAssets();
            }
        }
    }
    bool _isCameraEnabled;

    private void Start()
    {
        // This must be assigned before any handler can run, because the IsCameraEnabled setter
        // writes targetCamera.enabled.
        targetCamera = GetComponent<Camera>();
        Singleton<VideoTrackExporter>.Instance.OnStartExportMovie += OnStartMoviewExport;
        Singleton<VideoTrackExporter>.Instance.OnEndExportMovie += OnEndMoviewExport;
        Controller.Instance.OnWindowStateWasChanged += OnWindowStateWasChangedHandler;
        Controller.Instance.OnCameraDisablingNeedWasChanged += OnCameraDisablingNeedWasChangedHandler;
        // The visuals tab exists only after the settings screen is instantiated, so its handler is
        // attached then. The camera stays on only while the tab is visible and in the Transparent
        // state; any other combination turns it off at once, without the delay.
        Singleton<VisualSettingsScreen>.OnInstantiated += () =>
        {
            ProjectVisualsTab.Instance.OnVisualStateWasChanged += () =>
            {
                var tab = ProjectVisualsTab.Instance;
                IsCameraEnabled = tab.IsVisible && tab.VisualState == ProjectVisualsTab.VisualStateEnum.Transparent;
            };
        };  
        application.logic.FeaturesController.Instance.CurrentStateChanged += (application.logic.ScreensEnum from,
            application.logic.ScreensEnum to) =>
        {
            // Modal and message boxes are overlays, so returning early leaves the camera as the
            // screen underneath set it.
            if (to == application.logic.ScreensEnum.MODAL_BOX ||
                to == application.logic.ScreensEnum.MEASSAGE_BOX)
            {
                return;
            }
            switch (to)
            {
                // The settings screen defers to its window state: Opaque schedules a delayed
                // disable, and any other state enables the camera.
                case application.logic.ScreensEnum.SETTINGS_SCREEN:
                    OnWindowStateWasChangedHandler(SettingsWindow.Instance.WindowState);
                    break;
                // Each screen listed here leads to a delayed disable. Any pending coroutine is
                // stopped first so only one timer runs; for example, two such screens 0.3 s apart
                // switch the camera off 0.5 s after the second.
                case application.logic.ScreensEnum.INITIALIZATiON:
                case application.logic.ScreensEnum.AUTHENTIFICATION_DEVICE_LIMIT_SCREEN:
                case application.logic.ScreensEnum.MODAL_SCREEN:
                case application.logic.ScreensEnum.PROJECTS_GALLERY_SCREEN:
                case application.logic.ScreensEnum.PROJECT_REVISINS_SCREEN:
                case application.logic.ScreensEnum.SELECT_NAVIGATION_MODE_SCREEN:
                case application.logic.ScreensEnum.SCREENSHOTS_GALLERY_SCREEN:
                case application.logic.ScreensEnum.SCREENSHOT_FULLVIEW_SCREEN:
                case application.logic.ScreensEnum.TRACKS_GALLERY_SCREEN:
                case application.logic.ScreensEnum.EMBEDDED_VIEWER:
                case application.logic.ScreensEnum.NEW_PROJECT_SCREEN:
                case application.logic.ScreensEnum.PROJECT_SHARE_SETTINGS_SCREEN:
                case application.logic.ScreensEnum.PROJECT_SHARE_USER_RIGHT_LEVEL_INFO_SCREEN:
                case application.logic.ScreensEnum.PROJECT_SHARE_MANAGE_RIGHT_LEVEL_SCREEN:
                case application.logic.ScreensEnum.PROJECT_SCENES_AND_SCHEDULER_SETTINGS_SCREEN:
                case application.logic.ScreensEnum.PROJECT_SCENES_AND_SCHEDULER_SETTINGS_SCREEN_V5:
                case application.logic.ScreensEnum.PROJECT_PROPERTIES_SETTINGS_SCREEN:
                case application.logic.ScreensEnum.PROJECT_VISUAL_SETTINGS_SCREEN:
                case application.logic.ScreensEnum.PROJECT_OPTIMIZATION_SETTINGS_SCREEN:
                case application.logic.ScreensEnum.TUTORIAL_SCREEN:
                case application.logic.ScreensEnum.SHEETS_GALLERY_SCREEN:
                case application.logic.ScreensEnum.SHEET_FULLVIEW_SCREEN:
                case application.logic.ScreensEnum.INTEGRATION_LIST_SCREEN:
                case application.logic.ScreensEnum.CDE_GALLERY:
                case application.logic.ScreensEnum.CONNECT_BOX_FOLDER_SCREEN:
                case application.logic.ScreensEnum.PROCORE_INTEGRATION_SCREEN:
                case application.logic.ScreensEnum.FORGE_INTEGRATION_SCREEN:
                case application.logic.ScreensEnum.SELECT_LINKS_BEFORE_LOAD_3D:
                case application.logic.ScreensEnum.SELECT_LINKS_FOR_RELOAD_3D:
                    if (disableEnumerator != null)
                        StopCoroutine(disableEnumerator);
                    disableEnumerator = DisableCamera();
                    StartCoroutine(disableEnumerator);
                    break;
                // The progress screen disables the camera only when no KeepCameraOnProgressScreen
                // scope is open. With the counter at 1 the camera keeps whatever state it had.
                case application.logic.ScreensEnum.PROGRESS_SCREEN:
                    if (keepCameraOnProgressScreen == 0)
                    {
                        if (disableEnumerator != null)
                            StopCoroutine(disableEnumerator);
                        disableEnumerator = DisableCamera();
                        StartCoroutine(disableEnumerator);
                    }
                    break;
                // Any screen not listed turns the camera on straight away and cancels a pending
                // disable.
                default:
                    EnableCamera();
                    break;
            }
        };
        // Syncs the backing field with the camera's real state, because the field starts false and
        // the setter skips equal values.
        _isCameraEnabled = targetCamera.enabled;
    }

    public Camera GetCamera()
    {
        return targetCamera;
    }

    /// <summary>
    /// Handle to the pending delayed-disable coroutine, or null when none is running; it is kept so
    /// the coroutine can be stopped.
    /// </summary>
    IEnumerator disableEnumerator;
    /// <summary>
    /// Cancelling first matters: otherwise a disable scheduled within the last 0.5 s would switch
    /// the camera back off after this enables it.
    /// </summary>
    void EnableCamera()
    {
        if (disableEnumerator != null)
            StopCoroutine(disableEnumerator);
        IsCameraEnabled = true;
    }
    /// <summary>
    /// Waits 0.5 s of scaled time, then disables the camera and clears the handle so later callers
    /// don't stop a finished coroutine.
    /// </summary>
    IEnumerator DisableCamera()
    {
        yield return new WaitForSeconds(0.5f);
        IsCameraEnabled = false;
        disableEnumerator = null;
    }

    /// <summary>
    /// Movie export needs this camera rendering, so it is forced on when the export starts.
    /// </summary>
    void OnStartMoviewExport()
    {
        if (IsCameraEnabled == false)
        {
            IsCameraEnabled = true;
        }
    }

    /// <summary>
    /// Turns the camera off when export ends, whatever result and counts are reported.
    /// </summary>
    void OnEndMoviewExport(bool result, int exportCount, int errorCount)
    {
        if (IsCameraEnabled)
        {
            IsCameraEnabled = false;
        }
    }

    /// <summary>
    /// Also called directly for the settings screen. Opaque replaces any pending disable with a
    /// fresh 0.5 s one.
    /// </summary>
    void OnWindowStateWasChangedHandler(WindowStateEnum state)
    {
        if (state == WindowStateEnum.Opaque)
        {
            if (disableEnumerator != null)
                StopCoroutine(disableEnumerator);
            disableEnumerator = DisableCamera();
            StartCoroutine(disableEnumerator);
        }
        else
        {
            EnableCamera();
        }
    }

    /// <summary>
    /// Applies the requested state at once. A delayed disable already pending is not cancelled
    /// here, so it still runs when its 0.5 s elapse.
    /// </summary>
    private void OnCameraDisablingNeedWasChangedHandler(bool doesCameraNeed)
    {
        IsCameraEnabled = doesCameraNeed;
    }

    /// <summary>
    /// Scope object for a using block: the constructor increments the owner's counter and Dispose
    /// decrements it. If no CameraOptimizer singleton exists, both steps do nothing.
    /// </summary>
    public class KeepCameraOnProgressScreen : System.IDisposable
    {
        CameraOptimizer THIS;

        public KeepCameraOnProgressScreen()
        {
            THIS = Singleton<CameraOptimizer>.Instance;

            if (THIS == null)
                return;

            // Locks on the optimizer so that scopes opened on different threads don't lose
            // increments.
            lock (THIS)
            {
                ++THIS.keepCameraOnProgressScreen;
            }
        }

        bool onlyBlockUpdateAndEvents;

        public void Dispose()
        {
            if (THIS == null)
                return;

            lock (THIS)
                --THIS.keepCameraOnProgressScreen;
        }
    }
}
