/*
 * Drives the main top toolbar: its visibility, the states and interactability of its mode and
 * project buttons, its hotkeys and its click handlers. Awake creates the per-reason hide flags and
 * the hotkey triggers. Start wires the button callbacks and subscribes Refresh and
 * RefreshVisibility to app-state, project, marker and link events. RefreshVisibility enables the
 * container from IsVisible, while Refresh recomputes button states only when the toolbar is
 * visible. A Connection passed to ConnectHandler can replace the buttons with a text message until
 * that same connection is disconnected, and Update may redirect to login or the projects gallery
 * when no project is loaded.
 */
using System;
using System.Collections.Generic;
using amazon.lib;
using application.logic;
using aux;
using cde;
using embedded_viewer;
using iGUI;
using input2;
using DorviLin;
using ui;
using ui.common;
using UnityEngine;
using config;
using ui.screens;
using ui5;
using ralveto;
using vim;
using Project = ralveto.Project;
using Marker = vim.Marker;

    /// <summary>
    /// Awake stores the required iGUIElement as container, and that element's enabled state is the
    /// toolbar's visibility.
    /// </summary>
    [RequireComponent(typeof(iGUIElement))]
    public class SuperTopToolbar : MonoBehaviour, IToggleConsumer, IConsumer {
        public const int height = 33;

        [SerializeField] iGUIContainer defaultModeContainer;
        [SerializeField] Element textModeElement;

        [SerializeField] Area about;
        
        [SerializeField] ProjectMenuController projectMenuController;
        [SerializeField] EditProjectMenuController editProjectMenuController;
        
        [SerializeField]
        ToggleButton shareProjectElement;

        [SerializeField] MultistateButton syncButton;

        [SerializeField] ToggleButton mode2d;

        [SerializeField] ToggleButton mode3d;

        [SerializeField] ToggleButton modeIssueTracker;

        [SerializeField] Element notification;

        [SerializeField] ToggleButton modeDocs;

        [SerializeField] ToggleButton preferences;

        [SerializeField] Area helpElement;

        [SerializeField] Area newProjectElement;

        [UnityEngine.SerializeField] public List<iGUIElement> gestureBlockers;

        /// <summary>
        /// Registered through ConnectHandler. A non-null CustomMessageProvider makes Refresh show
        /// its text instead of the default buttons, and the text is re-read on every Refresh.
        /// </summary>
        public class Connection {
            public Func<string> CustomMessageProvider { get; }

            public Connection(Func<string> customMessageProvider = null) {
                CustomMessageProvider = customMessageProvider;
            }
        }

        public static SuperTopToolbar Instance {
            get {
                return Singleton<SuperTopToolbar>.Instance;
            }
        }

        public iGUIElement container { get; private set; }

        /// <summary>
        /// Each member indexes one slot of forceHideFlags. COUNT is not a reason; it sizes the flag
        /// set in Awake.
        /// </summary>
        public enum ForceHideReasons {
            SETTINGS_CONFIRMATION, // [X.1]: Settings: Show confirm dialog
            FULLSCREEN, // sheets fullscreen mode contraditcs with this toolbar. there is sheets sourceId selector instead in fullscreen mode.
            SHEET_SUB_MODE, // Arrows, cursor, etc
            SHEET_SET_3D_POS, // Set 3D point by free selection on sheet, before go to 3D
            RULER_PROGRESS, // In the middle of sheet ruler
            PROPERTIES_SCREEN_MODE, // Properties Marup Group editing
            SHOW_SELECTED_BY_ISSUE_MODE, // In the "show selected marker in the scene camera oriented" mode
            SELECT_LINKS_BEFORE_LOAD_3D,
            POSITION_POINT_IN_3D, // While positioning a point for an issue in 3D
            COUNT
        }

        /// <summary>
        /// One slot per ForceHideReasons entry. IsVisible is false while its Value is true, and its
        /// OnChanged, subscribed in Start, reruns RefreshVisibility.
        /// </summary>
        public FlagsAnyTrue forceHideFlags;

        public event Action OnVisibilityCouldOfChanged;

        /// <summary>
        /// Each of these write-only setters toggles only its own reason slot, so callers hiding for
        /// different reasons do not overwrite each other's flags.
        /// </summary>
        public bool forceHideOnSettingsConfirmation {
            set {
                forceHideFlags.Set((int)ForceHideReasons.SETTINGS_CONFIRMATION, value);
            }
        }

        public bool forceHideOnFullScreen {
            set {
                forceHideFlags.Set((int)ForceHideReasons.FULLSCREEN, value);
            }
        }

        public bool forceHideOnSheetSubMode {
            set {
                forceHideFlags.Set((int)ForceHideReasons.SHEET_SUB_MODE, value);
            }
        }

        public bool forceHideOnPositionSheetIn3D {
            set {
                forceHideFlags.Set((int)ForceHideReasons.SHEET_SET_3D_POS, value);
            }
        }

        public bool forceHideOnRulerProgress {
            set {
                forceHideFlags.Set((int)ForceHideReasons.RULER_PROGRESS, value);
            }
        }

        public bool forceHideOnPropertiesScreenMode {
            set {
                forceHideFlags.Set((int)ForceHideReasons.PROPERTIES_SCREEN_MODE, value);
            }
        }

        public bool forceHideByShowSelectedByIssueMode {
            set {
                forceHideFlags.Set((int)ForceHideReasons.SHOW_SELECTED_BY_ISSUE_MODE, value);
            }
        }

        public bool forceHideBySelectLinksBeforeLoad3D {
            set {
                forceHideFlags.Set((int)ForceHideReasons.SELECT_LINKS_BEFORE_LOAD_3D, value);
            }
        }

        public bool forceHideByPositionPointIn3D {
            set {
                forceHideFlags.Set((int)ForceHideReasons.POSITION_POINT_IN_3D, value);
            }
        }

        /// <summary>
        /// Static, so properties registered through RegisterUI5Popup are shared by all instances.
        /// Its OnChanged toggles the click blocker set up in InitPopusBlocker.
        /// </summary>
        static DynamicAnyPropsObserver observerUI5PopupsVisibility = new DynamicAnyPropsObserver();

        bool _forceHideOnScreenShot = false;

        /// <summary>
        /// Unlike the reason flags, screen-shot and new-issue hiding disable the container
        /// directly, because RefreshVisibility returns early while either is set and would not
        /// apply them.
        /// </summary>
        public bool forceHideOnScreenShot {
            get {
                return _forceHideOnScreenShot;
            }
            set {
                // Writing the same value again does no refresh work.
                if (_forceHideOnScreenShot == value)
                    return;

                _forceHideOnScreenShot = value;

                if (_forceHideOnScreenShot) {
                    container.enabled = false;
                    return;
                }

                // On clearing, the container is re-enabled only if nothing else still hides it;
                // otherwise it stays disabled.
                if (IsVisible)
                    RefreshVisibility();
            }
        }

        bool _forceHideOnNewIssue = false;
        public bool forceHideOnNewIssue
        {
            get {
                return _forceHideOnNewIssue;
            }
            set {
                if (_forceHideOnNewIssue == value)
                    return;

                _forceHideOnNewIssue = value;

                if (_forceHideOnNewIssue)
                {
                    container.enabled = false;
                }
                else {
                    // Unlike forceHideOnScreenShot, clearing this always calls RefreshVisibility,
                    // which also raises OnVisibilityCouldOfChanged.
                    RefreshVisibility();
                }
            }
        }

        FeaturesController featuresController;
        
        IGetEventedProperty<bool> issueTrackerToggled;
        
        IGetEventedProperty<bool> cdeDocsToggled;

      private List<TriggerData> triggers;
      
      /// <summary>
      /// Reports active only while the toolbar is visible and shows its buttons rather than a
      /// connection message.
      /// </summary>
      bool IToggleConsumer.IsActive => IsVisible && defaultModeContainer.enabled;
      
        void Awake() {
            container = GetComponent<iGUIElement>();

            // Sized by COUNT so every reason index has a slot. The explicit false sets start those
            // reasons cleared.
            forceHideFlags = new FlagsAnyTrue((int)ForceHideReasons.COUNT);
            forceHideFlags.Set((int)ForceHideReasons.FULLSCREEN, false);
            forceHideFlags.Set((int)ForceHideReasons.SHEET_SUB_MODE, false);
            forceHideFlags.Set((int)ForceHideReasons.SHEET_SET_3D_POS, false);
            forceHideFlags.Set((int)ForceHideReasons.RULER_PROGRESS, false);
            forceHideFlags.Set((int)ForceHideReasons.SETTINGS_CONFIRMATION, false);
            forceHideFlags.Set((int)ForceHideReasons.PROPERTIES_SCREEN_MODE, false);
            forceHideFlags.Set((int)ForceHideReasons.SHOW_SELECTED_BY_ISSUE_MODE, false);

            InitHotkeys();
        }
      
      void IConsumer.Consume(IReusableData inputData) {
        // Incoming input is matched against the hotkey triggers built in InitHotkeys.
        Strategy.Consume(inputData, triggers);
      }

      void IConsumer.Fill(Input2Log log) {
        log.Add("Top Toolbar");
        TriggerData.Fill(log, triggers, true);
      }

      private void InitHotkeys() {
        triggers = new List<TriggerData>();
        triggers.Add(GetTrigger_2D());
        triggers.Add(GetTrigger_3D());
        triggers.Add(GetTrigger_IssueTracker());
        triggers.Add(GetTrigger_Docs());
        triggers.Add(GetTrigger_Import());
        triggers.Add(GetTrigger_OpenProject());
        triggers.Add(GetTrigger_Sheets());
      }

      private TriggerData GetTrigger_2D() {
        var hk1 = new HotKeyConfig(KeyCode.Alpha2);
        return TriggerData.TryGenerateWithTooltip(mode2d, hk1);
      }

      private TriggerData GetTrigger_3D() {
        var hk1 = new HotKeyConfig(KeyCode.Alpha3);
        return TriggerData.TryGenerateWithTooltip(mode3d, hk1);
      }

      private TriggerData GetTrigger_IssueTracker() {
        var hk1 = new HotKeyConfig(KeyCode.Alpha4);
        var hk2 = new HotKeyConfig(KeyCode.I, KeyCode.LeftControl);
        return TriggerData.TryGenerateWithTooltip(modeIssueTracker, hk1, hk2);
      }

      private TriggerData GetTrigger_Docs() {
        var hk1 = new HotKeyConfig(KeyCode.Alpha5);
        return TriggerData.Generate(modeDocs, hk1);
      }

      private TriggerData GetTrigger_Import() {
        var hkConfig = new HotKeyConfig(KeyCode.O, KeyCode.LeftControl, KeyCode.LeftShift);
        // Read through the project menu each time, so the Ctrl+Shift+O import shortcut follows
        // that menu's own enabled state. Plain Ctrl+O opens the projects gallery instead.
        bool IsInteractable() {
          return projectMenuController.IsImportHotkeyInteractable;
        }
        return new TriggerData("Import Project", projectMenuController.Import, IsInteractable, hkConfig);
      }

      private TriggerData GetTrigger_OpenProject() {
        var hkConfig = new HotKeyConfig(KeyCode.O, KeyCode.LeftControl);
        return new TriggerData("Open Project", OpenProjectsGallery, hkConfig);
      }

      private TriggerData GetTrigger_Sheets() {
        var hkConfig = new HotKeyConfig(KeyCode.E, KeyCode.LeftControl);
        return new TriggerData("Go To Sheets", ShowSheetsGallery, hkConfig);
      }

      private void OpenProjectsGallery() {
        Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.PROJECTS_GALLERY_SCREEN;
      }

      private void ShowSheetsGallery() {
        // In forced VR the sheets gallery is not opened by hotkey, matching Start disabling the 2D
        // button there.
        if (!VRManager.VRForced) {
          Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.SHEETS_GALLERY_SCREEN;
        }
      }
      
        /// <summary>
        /// Adds the property to the shared observer, whose change handler shows the blocker while
        /// any registered popup is visible.
        /// </summary>
        public static void RegisterUI5Popup(IGetEventedProperty<bool> visibilityProp) {
            observerUI5PopupsVisibility.AddToAnyFlags(visibilityProp);
        }

        void InitPopusBlocker() {

            blocker.clickCallback += () => {};

            // sheet popup blicker
            observerUI5PopupsVisibility.OnChanged += (bool anyPopupVisible) => {
                blocker.setEnabled(anyPopupVisible);
            };
        }

        [SerializeField] Element blocker;

        void Start() {
            InitPopusBlocker();

            // Subscribed here rather than in Awake, so reason-flag changes made before Start do
            // not call RefreshVisibility.
            forceHideFlags.OnChanged += (bool state) => {
                RefreshVisibility();
            };

            // Forced VR disables sharing and the 2D mode button.
            if (VRManager.VRForced) {
                shareProjectElement.setEnabled(false);
                mode2d.setEnabled(false);
            }

            about.clickCallback += HandleAboutClick;
            shareProjectElement.clickCallback += HandleShareProjectClick;
            syncButton.clickCallback += ProjectHelper.SyncLoadedProject;
            mode2d.clickCallback += Handle2d;
            mode3d.clickCallback += Handle3d;
            modeIssueTracker.clickCallback += HandleIssueTracker;
            modeDocs.clickCallback += HandleDocs;
            preferences.clickCallback += HandlePreferencesClick;
            helpElement.clickCallback += UnityHelpers.ViewHelp;
            newProjectElement.clickCallback += HandleNewProject;

            featuresController = Singleton<FeaturesController>.Instance;
            featuresController.CurrentStateChanged += ProcessStateChanging;

            // Re-enabling the container recomputes the button states, since Refresh does nothing
            // while the toolbar is hidden.
            container.enableCallback += (e) => { Refresh(); };

            Singleton<IssueTrackerScreen>.Instance.OnVisibilityChanged += (bool b) => { Refresh(); };

            LoadedProject.OnProjectAccessChanged += (ProjectAccess from, ProjectAccess to) => { Refresh(); };
            LoadedProject.OnProjectPropertiesWereChanged += (Project project) => { Refresh(); };
            LoadedProject.OnProjectSyncActiveWasChanged += Refresh;
            LoadedProject.OnProjectUpdateActiveWasChanged += Refresh;
            Singleton<Markers2>.Instance.OnNotifiactionsChanged += UpdateMarkersNotifications;
            Singleton<Markers2>.Instance.OnPermissionsChanged += Refresh;
            Singleton<ProjectManager>.Instance.Prj4_ChangedViewerScene += Refresh;

            // Only iPhone player builds react to link changes, which feed the local-storage
            // condition in Refresh.
            if (Application.platform == RuntimePlatform.IPhonePlayer) {
                Ipad2WindowsLink.OnConnectChanged += Refresh;
            }

            // Binary-consolidated builds disable sync and share. The && with the current enabled
            // value keeps a button disabled if it was already off, as share is under forced VR.
            var isBinaryConsolidated = config.StartupSettings.IsBinaryConsolidated;
            syncButton.setEnabled(!isBinaryConsolidated && syncButton.enabled);
            shareProjectElement.setEnabled(!isBinaryConsolidated && shareProjectElement.enabled);

            // The issue tracker button is in state 1 while either the embedded viewer shows issue
            // attachments or the tracker screen is visible.
            issueTrackerToggled = new AnyTrueProps(LSingleton<embedded_viewer.Controller>.Instance.IsViewingIssueAttachesProp, Singleton<IssueTrackerScreen>.Instance.VisibleProp);
            issueTrackerToggled.SetHandlerAndRefresh(val => modeIssueTracker.CurrentState = val ? 1 : 0);
            
            // Likewise, the docs button is in state 1 while the embedded viewer shows docs or the
            // app is in the CDE gallery state.
            cdeDocsToggled = new AnyTrueProps(LSingleton<embedded_viewer.Controller>.Instance.IsViewingDocsProp, new StateObserver(ScreensEnum.CDE_GALLERY));
            cdeDocsToggled.SetHandlerAndRefresh(val => modeDocs.CurrentState = val ? 1 : 0);

            projectMenuController.Initialize();
            editProjectMenuController.Initialize();
        }

        void Update() {
            // While a modal screen, message box or modal box is up, the open-project check is
            // skipped so it cannot redirect behind the dialog.
            if (this.featuresController.CurrentState == ScreensEnum.MODAL_SCREEN ||
              this.featuresController.CurrentState == ScreensEnum.MEASSAGE_BOX ||
              this.featuresController.CurrentState == ScreensEnum.MODAL_BOX) {

              return;
            }

            CheckToShowOpenProjectWindow();
        }

        /// <summary>
        /// Runs every frame. Once the platform is ready and no project is loaded, outside the
        /// excluded screens, it sends the user to sign in, or to the projects gallery if already
        /// signed in.
        /// </summary>
        void CheckToShowOpenProjectWindow() {
            if (!Singleton<Platform>.Instance.Initialized) {
                return;
            }

            if (StartupSettings.IsBinaryConsolidated) {
                return;
            }

            if (featuresController.CurrentState == ScreensEnum.PROGRESS_SCREEN ||
              featuresController.CurrentState == ScreensEnum.SETTINGS_SCREEN ||
              featuresController.CurrentState == ScreensEnum.NEW_PROJECT_SCREEN ||
              featuresController.CurrentState == ScreensEnum.ABOUT_SCREEN ||
              featuresController.CurrentState == ScreensEnum.AUTHENTIFICATION_DEVICE_LIMIT_SCREEN ||
              featuresController.CurrentState == ScreensEnum.PROJECT_REVISINS_SCREEN)
                return;

            if (LoadedProject.Instance != null)
                return;

            if (UserInfo.CurrentUser == null) {
                ShowLoginWindow();
                return;
            }

            ShowOpenProjectWindow();
        }

        protected void ProcessStateChanging(ScreensEnum from, ScreensEnum to) {
            // Moving to a modal box or message box leaves the toolbar as it was beneath the
            // dialog.
            if (to == ScreensEnum.MODAL_BOX || to == ScreensEnum.MEASSAGE_BOX)
                return;

            RefreshVisibility();
            Refresh();
        }

        public bool IsVisible {
            get {
                var state = Singleton<FeaturesController>.Instance.CurrentState;
                // Hidden when the reason flags' Value, the screen-shot hide or the new-issue hide
                // is set, or when the app is in one of these listed states.
                return !(forceHideFlags.Value || forceHideOnNewIssue || forceHideOnScreenShot || state == ScreensEnum.INITIALIZATiON ||
                         state == ScreensEnum.OBSERVER_SCREEN ||
                         state == ScreensEnum.ABOUT_SCREEN ||
                         state == ScreensEnum.MODAL_SCREEN ||
                         state == ScreensEnum.PROGRESS_SCREEN ||
                         state == ScreensEnum.SHEETS_IMPORT_SCREEN ||
                         state == ScreensEnum.NEW_PROJECT_SCREEN ||
                         state == ScreensEnum.DOCUMENT_REVISIONS_SCREEN ||
                         state == ScreensEnum.SELECT_NAVIGATION_MODE_SCREEN ||
                         state == ScreensEnum.SELECT_LINKS_BEFORE_LOAD_3D ||
                         state == ScreensEnum.AUTHENTIFICATION_DEVICE_LIMIT_SCREEN);
            }
        }

        void RefreshVisibility() {
            // Under these two hides their setters have already disabled the container, so it is
            // left untouched and no visibility event is raised.
            if (forceHideOnScreenShot == true ||
                forceHideOnNewIssue == true)
                return;

            container.setEnabled(IsVisible);

            // Raised on every pass, not only when visibility actually changed.
            if (OnVisibilityCouldOfChanged != null)
                OnVisibilityCouldOfChanged();
        }

        void Refresh() {
            // A hidden toolbar skips the work; the container's enableCallback calls Refresh again
            // when it is shown.
            if (!IsVisible)
                return;

            // A connection with a message replaces all the buttons with its text and skips the
            // button logic below.
            if (currentConnection != null && currentConnection.CustomMessageProvider != null) {
                defaultModeContainer.setEnabled(false);
                textModeElement.setEnabled(true);
                textModeElement.Title = currentConnection.CustomMessageProvider();
                return;
            }

            defaultModeContainer.setEnabled(true);
            textModeElement.setEnabled(false);

            Project loadedProject = LoadedProject.Instance;

            bool active = loadedProject != null;
            bool loadedProjectWrite = !LoadedProject.AllChangeOperationsDisabled();

            ScreensEnum currentStateOfApp = Singleton<FeaturesController>.Instance.CurrentState;

            // On iPhone player, a project in local storage is usable only while the link is
            // connected. Because the check on active short-circuits, loadedProject is never
            // dereferenced when it is null.
            bool applicationInterationConditions =
                active
                && (!(Application.platform == RuntimePlatform.IPhonePlayer && loadedProject.GetProjectReference().IsLocalStorage)
                    || Ipad2WindowsLink.IsConnected);

            // Sync needs a loaded project, write access, the condition above, and either an active
            // sync or an active update.
            syncButton.Interactable = active
                && loadedProjectWrite
                && applicationInterationConditions
                && (LoadedProject.IsProjectSyncActive || LoadedProject.IsProjectUpdateActive);
            // State 1 marks an active sync button on a non-local project; otherwise the state is
            // 0.
            syncButton.CurrentState = syncButton.Active && loadedProject != null && !loadedProject.IsLocal ? 1 : 0;

            shareProjectElement.CurrentState = currentStateOfApp == ScreensEnum.PROJECT_SHARE_SETTINGS_SCREEN
                                               || currentStateOfApp == ScreensEnum.PROJECT_SHARE_USER_RIGHT_LEVEL_INFO_SCREEN
                                               || currentStateOfApp == ScreensEnum.PROJECT_SHARE_MANAGE_RIGHT_LEVEL_SCREEN
                                               ? 1
                                               : 0;
            // Sharing needs write access and either a local project, which the share click turns
            // into an upload, or modify permission.
            shareProjectElement.Interactable = active
                                               && (loadedProjectWrite
                                                   && (loadedProject.IsLocal || loadedProject.IsEnable(vim.Marker.OP.modify, true)));

            var ISSUE_TRACK_VISIBLE = Singleton<IssueTrackerScreen>.Instance.Visible;

            // Docs need a loaded project that is not local.
            modeDocs.Interactable = active && !loadedProject.IsLocal;
            modeIssueTracker.Interactable = active;
            mode2d.Interactable = active;

            // State 2 means plain 2D is current, and 1 means a 2D screen with the issue tracker
            // over it. For example, the sheets gallery with a visible tracker gives 1, sheet full
            // view alone gives 2, and any other screen gives 0; Handle2d ignores clicks in state
            // 2.
            if (currentStateOfApp == ScreensEnum.SHEETS_GALLERY_SCREEN || currentStateOfApp == ScreensEnum.SHEET_FULLVIEW_SCREEN) {
                mode2d.CurrentState = ISSUE_TRACK_VISIBLE ? 1 : 2;
            }
            else {
                mode2d.CurrentState = 0;
            }

            var HAVE_3D_PROJECT = active && loadedProject.IsExistScene();

            mode3d.Interactable = HAVE_3D_PROJECT;

            // 3D uses the same scheme: on any listed 3D screen with a built scene, the state is 1
            // with the tracker visible and 2 without it, otherwise 0.
            mode3d.CurrentState = SceneBuilder.Instance != null && (
                currentStateOfApp == ScreensEnum.SCENE_SCREEN
                || currentStateOfApp == ScreensEnum.RULER_SCREEN
                || currentStateOfApp == ScreensEnum.MAP_SCREEN
                || currentStateOfApp == ScreensEnum.SECTION_CUT
                || currentStateOfApp == ScreensEnum.STAMPS_3D_SCREEN
                || currentStateOfApp == ScreensEnum.TRACK_VIEWER_SCREEN
                || currentStateOfApp == ScreensEnum.TRACK_RECORDER_SCREEN
                || currentStateOfApp == ScreensEnum.TRACKS_GALLERY_SCREEN
                || currentStateOfApp == ScreensEnum.TRACK_FULLVIEW_SCREEN
                || currentStateOfApp == ScreensEnum.POSITION_3D_POINT
                ) ? ISSUE_TRACK_VISIBLE ? 1 : 2 : 0;
            preferences.CurrentState = currentStateOfApp == ScreensEnum.SETTINGS_SCREEN ? 1 : 0;

            // Re-applies the last known notification count together with the other states.
            UpdateMarkersNotifications(Singleton<Markers2>.Instance.lastNotificationsCount);

            projectMenuController.Refresh();
            editProjectMenuController.Refresh();
        }

        void OpenLastSheetOrGallery() {
            // to load opening and loading stuff
            if (string.IsNullOrEmpty(SheetFullscreenLogic.lastSheetUUID)) {
                Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.SHEETS_GALLERY_SCREEN;
                return;
            }

            var d = new SheetOpenData(SheetFullscreenLogic.lastSheetUUID, SheetOpenData.Mode.NORMAL);

            LSingleton<SheetFullscreenLogic>.Instance.Open(d);
        }

        void UpdateMarkersNotifications(int num) {
            // Zero or negative counts hide the badge, and counts above 99 show the infinity
            // character. For example, 150 shows that character with tooltip 150, while 42 shows
            // 42.
            notification.setEnabled(num > 0);
            notification.Title = num <= 0 ? string.Empty : (num > 99 ? UserText.InfinityChar : num.ToString());
            notification.Tooltip = num.ToString();
        }

        void HandleNewProject() {
            featuresController.CurrentState = ScreensEnum.NEW_PROJECT_SCREEN;
        }

        void ShowOpenProjectWindow() {
            featuresController.CurrentState = ScreensEnum.PROJECTS_GALLERY_SCREEN;
        }

        void ShowLoginWindow() {
            LoginScreen.Instance.Show(LoginScreen.InternalVisibilityState.SignIn);
        }

        void HandleShareProjectClick() {
            Project project = LoadedProject.Instance;
            if (project == null)
                return;

            // A local project whose host database is locked cannot be shared, so an error is
            // reported instead.
            if (project.IsLocal && DorviLin.ViewerMaster.Instance != null &&
                DorviLin.ViewerMaster.Instance.IsLockHostDB) {
                Trace.Error(UserText.ErrorProjectIsLocked);
                return;
            }

            // Sharing a local project means uploading it, so the project is handed to the
            // new-project screen; remote projects go to share settings.
            if (project.IsLocal) {
                Singleton<NewProjectScreen>.Instance.ProjectToUpload = LoadedProject.Instance;
                Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.NEW_PROJECT_SCREEN;
                return;
            }

            featuresController.CurrentState = ScreensEnum.PROJECT_SHARE_SETTINGS_SCREEN;
        }

        void Handle2d() {
            // In state 2, already plain 2D, a click does nothing. Otherwise the issue tracker
            // closes, and a sheet or the gallery opens unless full view is already showing.
            if (mode2d.CurrentState == 2)
                return;

            Singleton<IssueTrackerScreen>.Instance.CallCloseOnHandler();

            if (!LSingleton<SheetFullscreenLogic>.Instance.IsVisible) {
                OpenLastSheetOrGallery();
            }
        }

        void Handle3d() {
            // State 2 means 3D without the tracker is already current, so the click is ignored.
            if (mode3d.CurrentState == 2)
                return;

            Scene3DHelper.Load3d();
        }

        void HandleIssueTracker() {
            // State 1 means the tracker is already showing.
            if (modeIssueTracker.CurrentState == 1)
                return;

            // When markers cannot be viewed, a locked message is shown and nothing opens.
            if (!Singleton<Markers2>.Instance.IsMarkersEnabledForView()) {
                Singleton<Markers2>.Instance.ShowMarkersLockedMessage();
                return;
            }

            // Markers are sorted before any of the branches below opens the tracker.
            markersList.SortMarkers(true);

            // Sheet full view and the 3D scene have their own handling. Elsewhere, a selected
            // issue opens its markup; with no selection, markup mode is switched on and the scene
            // opens with the tracker.
            if (featuresController.CurrentState == ScreensEnum.SHEET_FULLVIEW_SCREEN) {
                LSingleton<SheetFullscreenLogic>.Instance.HandleIssueTrackerBtn();
                return;
            }

            if (featuresController.CurrentState == ScreensEnum.SCENE_SCREEN) {
                HandleIssueTrackerBtn();
                return;
            }

            if (markersList.selectedIssue != null) {
                Markers2.OpenSelectedIssueMarkup();
                return;
            }

            issueModes.ToggleOn(ToggleIssueModes.Mode.ModeMarkup);
            LSingleton<SceneScreenLogic>.Instance.OpenWithIssueTracker();
        }

        static IssueTrackerScreen issueTracker {
            get {
                return Singleton<IssueTrackerScreen>.Instance;
            }
        }

        static GUIMarkersList markersList {
            get {
                return IssueTrackerScreen.markersList;
            }
        }

        static ToggleIssueModes issueModes {
            get {
                return IssueTrackerScreen.issueModes;
            }
        }

        /// <summary>
        /// Decides whether the selected issue stays selected before opening the scene with the
        /// tracker.
        /// </summary>
        public static void HandleIssueTrackerBtn() {
            bool gotoscenemode = false;

            var selIssue = markersList.selectedIssue;

            if (selIssue != null) {
                // A sheet-created issue with a camera switches to 3D mode, and one not created on
                // a sheet gets markup mode only when no mode is set. A sheet issue without a
                // camera matches neither branch, so its selection is cleared below.
                if (selIssue.selectedData.Camera != null && MarkersHelper.IsMarkerCreatedOnSheet(selIssue.data)) {
                    if (issueModes.current != ToggleIssueModes.Mode.Mode3D) {
                        issueModes.ToggleOn(ToggleIssueModes.Mode.Mode3D);
                    }

                    gotoscenemode = true;
                }
                else if (!MarkersHelper.IsMarkerCreatedOnSheet(selIssue.data)) {
                    if (issueModes.current == default(ToggleIssueModes.Mode)) {
                        issueModes.ToggleOn(ToggleIssueModes.Mode.ModeMarkup);
                    }

                    gotoscenemode = true;
                }
            }

            if (!gotoscenemode) {
                markersList.ClearSelectedMarker();
            }

            LSingleton<SceneScreenLogic>.Instance.OpenWithIssueTracker();
        }

        void HandleDocs() {
            // State 1 means docs are already open; otherwise the gallery shows its history or
            // default view.
            if (modeDocs.CurrentState == 1)
                return;

            LSingleton<Gallery>.Instance.ShowHistoryOrDefault();
        }

        void HandleAboutClick() {
            featuresController.CurrentState = ScreensEnum.ABOUT_SCREEN;
        }
        
        void HandlePreferencesClick() {
            featuresController.ChangeCurrentState(ScreensEnum.SETTINGS_SCREEN);
        }

        Connection currentConnection;

        public void ConnectHandler(Connection connection) {
            // possible that first connect another connection (so, we keep the connection).
            // and one more: very likely that we use last connection (so, we connect only needed connection).
            currentConnection = connection;
            // Visibility and buttons are refreshed at once, so a connection's message appears
            // immediately.
            RefreshVisibility();
            Refresh();
        }

        public void DisconnectHandler(Connection connection) {
            // Only the current connection can disconnect. A stale or different connection is
            // ignored, so an earlier owner cannot clear a newer one's message.
            if (currentConnection == null) {
                return;
            }

            if (currentConnection != connection) {
                return;
            }

            currentConnection = null;
            RefreshVisibility();
            Refresh();
        }
    }
