/*
 * Sets up the scene at startup: Start creates the Input2 singleton and then a long list of
 * LSingleton instances for screens, controllers and scene logic. Update and LateUpdate then drive
 * the per-frame ticks of Clicks3D and UndoRedo3D. The Clicks3D instance is cached in Start, so
 * Update relies on Start having run first, and UndoRedo3D.Instance is read every frame after its
 * singleton is created here. On the first LateUpdate the class writes the screen and graphics
 * setup to the log once.
 */
using UnityEngine;
using aux;
using input2;
using System;
using section;
using ui.screens;
using amazon;
using cde;
using RTL;
using tools;
using embedded_viewer;
using ui5;
using login;
using ClashDetection;
using V50;

public class Initializer : MonoBehaviour {
    /// <summary>
    /// Assigned in the Inspector and exposed read-only through zoomGesture; when it is missing,
    /// Start only logs an error and carries on creating singletons.
    /// </summary>
    [SerializeField]
    private ZoomSheetsHandler _zoomGesture;
    public ZoomSheetsHandler zoomGesture {
        get { return this._zoomGesture; }
    }
    /// <summary>
    /// Fetched once in Start from Clicks3D.Instance and ticked from Update every frame.
    /// </summary>
    private Clicks3D clciker;
    void Start()
    {
        if (this._zoomGesture == null) {
            Debug.LogError("Exception _zoomGesture == null");
        }
        
        this.clciker = Clicks3D.Instance;

        // The CreateInstance calls run in the order written, starting with Input2, so a singleton
        // that reads another while it is being created needs that one to appear earlier in this
        // list.
        LSingleton<Input2>.CreateInstance();
        
        LSingleton<section.Manager>.CreateInstance();
        LSingleton<SceneScreenLogic>.CreateInstance();
        LSingleton<SheetFullscreenLogic>.CreateInstance();
        LSingleton<ManageStampsLogic>.CreateInstance();
        LSingleton<SheetsTagsCollector>.CreateInstance();
        LSingleton<SheetSourceFileCollector>.CreateInstance();
        LSingleton<LastSheetRevisionUpdateDatesCollector>.CreateInstance();
        LSingleton<StampsMode3D>.CreateInstance();
        LSingleton<Stamps>.CreateInstance();
        LSingleton<cde.Gallery>.CreateInstance();
        LSingleton<embedded_viewer.Controller>.CreateInstance();
        LSingleton<SimpleWaitingWindowLogic>.CreateInstance();
        LSingleton<SelectLinksForReload3D>.CreateInstance();
        LSingleton<ShowSingleClashTestRevision>.CreateInstance();
        LSingleton<ShowMultiClashTestRevision>.CreateInstance();
        LSingleton<ShowArchivedClashTestsScreen>.CreateInstance();
        LSingleton<SceneAndSchedulerV5>.CreateInstance();
        LSingleton<PropertiesManager>.CreateInstance();
        LSingleton<AppearanceTemplatesController>.CreateInstance();
        LSingleton<UndoRedo3D>.CreateInstance();

        LSingleton<ProjectRevisionsScreenLogic>.CreateInstance();
        LSingleton<TrackingViewRecorderScreenLogic>.CreateInstance();
        
        LSingleton<integration.IntegrationListScreenLogic>.CreateInstance();
        LSingleton<integration.forge.ForgeIntegrationScreenLogic>.CreateInstance();
        LSingleton<integration.procore.ProcoreIntegrationScreenLogic>.CreateInstance();
        LSingleton<integration.box.ConnectBoxFolderScreen>.CreateInstance();

        LSingleton<settings.transfer.import.ImportSettingsScreenLogic>.CreateInstance();
        LSingleton<settings.transfer.export.ExportSettingsScreenLogic>.CreateInstance();

        LSingleton<IssueTagsEditScreenLogic>.CreateInstance();
        LSingleton<ui.screens.SelectNavigationModeScreen.ScreenController>.CreateInstance();
        LSingleton<tools.ConnectionContextWindow.DynamicResourcesController>.CreateInstance();
        LSingleton<SuggesionContextMenu.Controller>.CreateInstance();
        LSingleton<ui.screens.SettingsWindow.Controller>.CreateInstance();
        LSingleton<ui.screens.LoginScreen.Controller>.CreateInstance();
        LSingleton<ui.screens.ProfileScreen.Controller>.CreateInstance();
        LSingleton<ui5.ShareProjectScreen2.Controller>.CreateInstance();
        LSingleton<ui5.UserRightLevelScreen.Controller>.CreateInstance();
        LSingleton<ui5.ManageRightLevelScreen.Controller>.CreateInstance();
        LSingleton<ui5.VisualSettingsScreen.Controller>.CreateInstance();
        LSingleton<ui5.ProjectOptimizationScreen.Controller>.CreateInstance();
        LSingleton<ui5.ProjectPropertiesSettingsScreen.Controller>.CreateInstance();
        LSingleton<ui5.AboutScreen.Controller>.CreateInstance();
        LSingleton<ui5.NewProjectScreen.Controller>.CreateInstance();
        LSingleton<login.DeviceLimitScreen.Controller>.CreateInstance();
        LSingleton<IssueFadeDistanceController>.CreateInstance();
        LSingleton<RuntimeClashViewSettingsController>.CreateInstance();
        LSingleton<ClashDetectionWindowController>.CreateInstance();
    }
    /// <summary>
    /// Per-frame drive: the cached clicker ticks before UndoRedo3D, and both depend on Start having
    /// fetched or created them.
    /// </summary>
    void Update() {
        this.clciker.Tick();
        UndoRedo3D.Instance.Tick();
    }
    /// <summary>
    /// Set once the one-time renderer log has been written; NonSerialized keeps it out of Unity
    /// serialization, so it starts false each run.
    /// </summary>
    [NonSerialized]
    private bool logged;
    /// <summary>
    /// The log runs on the first LateUpdate instead of in Start, so the screen values are read
    /// after Start and the first Update; UndoRedo3D's late tick follows on every frame.
    /// </summary>
    void LateUpdate()
    {
        if (!logged) {
            logged = true;
            Log();
        }
        UndoRedo3D.Instance.LateTick();
    }

    /// <summary>
    /// Puts resolution, window size, fullscreen state and mode, native screen size, graphics API
    /// and target frame rate into a single message; outside play mode nothing is logged.
    /// </summary>
    static void Log() {
        if (Application.isPlaying) {
            Debug.Log(string.Format(@"renderer paramerters:
                    resolution: {0}
                    screen: {1} x {2}
                    fullscreen: {3}
                    fullScreenMode: {4}
                    aux.UnityHelpers.NativeScreen: {5} x {6}
                    _____ graphics
                    API: {7}
                    Target frame rate: {8}
                    ", Screen.currentResolution,
            Screen.width, Screen.height, Screen.fullScreen, Screen.fullScreenMode,
            aux.UnityHelpers.NativeScreenWidth, aux.UnityHelpers.NativeScreenHeight,
            SystemInfo.graphicsDeviceVersion, Application.targetFrameRate));
        }
    }
}
