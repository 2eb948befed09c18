/*
 * Drives a screen that either creates a new project or uploads the currently loaded one. The user
 * picks a destination (cloud, shared location or local), a license, project settings to import and
 * integrations. Input flows through property setters that check the destination against the
 * current license and raise OnModelWasChanged, which only flags a repaint; Update then repaints at
 * most once per frame while the screen is visible. The create button leads to ProcessProject,
 * after the shared-location panel accepts a path when that destination is chosen, and its callback
 * queues a PostProcess that imports settings and then moves on to the next screen. The nested
 * Controller shows, minimizes and resets the screen as the global screen state changes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using amazon.lib;
using application.logic;
using async;
using DorviLin;
using settings.transfer;
using UnityEngine;
using UnityEngine.UI;
using ralveto;
using aux;
using fts;
using ui.screens;
using UserInfo = vim.UserInfo;
using Web = amazon.lib.Web;

namespace ui5
{
    public class NewProjectScreen: Screen5, input2.IToggleConsumer, input2.IConsumer
    {
        [Header("Common")]
        [SerializeField]
        private Button close;
        [SerializeField]
        private RawImageAnimation indicator;
        [SerializeField]
        private Button createProjectButton;
        [SerializeField]
        private Text createProjectButtonTitle;
        [SerializeField]
        private Text titleElement;
        /// <summary>
        /// Made non-interactable while a create or upload request is running and while the
        /// shared-location panel is visible; ProcessProject's callback turns it back on.
        /// </summary>
        [SerializeField]
        private CanvasGroup allBlocker;
        
        [Header("New project")]
        [SerializeField]
        private InputField projectNameElement;
        [SerializeField]
        private RadioGroup5 publishToGroup;
        /// <summary>
        /// Hidden in upload mode, because ValidatePublishToByLicence never keeps Local while a
        /// project is being uploaded.
        /// </summary>
        [SerializeField]
        private GameObject localRadioItem;
        
        [Header("Cloud")]
        [SerializeField]
        private CanvasGroup cloudUploadBlocker;
        [SerializeField]
        private GameObject cloudUploadBlockerInfo;
        [SerializeField]
        private CanvasGroup shareUploadBlocker;
        [SerializeField]
        private GameObject shareUploadBlockerInfo;
        /// <summary>
        /// Shown only on iPhone and Android players (see RepaintLayout), which also decides whether
        /// shareUploadBlocker gets updated.
        /// </summary>
        [SerializeField]
        private GameObject shareRadioItem;
        [SerializeField]
        private CanvasGroup licenseListBlocker;
        [SerializeField]
        private licenses.LicensesController licensesController;
        
        [Header("Shared settings")]
        [SerializeField]
        private SharedLocationSettings sharedLocationSettings;

        [Header("Project settings")]
        [SerializeField]
        private CanvasGroup projectSettingsBlocker;
        [SerializeField]
        private settings.transfer.import.ImportSettingsController importProjectSettingsController;
        
        [Header("Integrations")]
        [SerializeField]
        private CanvasGroup integrationsBlocker;
        /// <summary>
        /// Each of the three toggles flips one bit of Integrations, and RepaintLayout shows them as
        /// off whenever cloud settings are blocked, whatever the flags hold.
        /// </summary>
        [SerializeField]
        private ButtonToggle5 procoreElement;
        [SerializeField]
        private ButtonToggle5 boxElement;
        [SerializeField]
        private ButtonToggle5 a360Element;

        /// <summary>
        /// Process an actions, that causes changing a model
        /// </summary>
        private event Action OnModelWasChanged;
        
        private bool _isBackgroundTaskInProgress = false;
        /// <summary>
        /// The indicator is started or stopped only when the value actually flips, so setting the
        /// same value again doesn't restart the animation.
        /// </summary>
        public bool IsBackgroundTaskInProgress
        {
            get
            {
                return this._isBackgroundTaskInProgress;
            }
            set
            {
                if (this._isBackgroundTaskInProgress == value)
                {
                    return;
                }
                
                this._isBackgroundTaskInProgress = value;
                
                if (this._isBackgroundTaskInProgress)
                {
                    this.indicator.Play();
                }
                else
                {
                    this.indicator.Stop();
                }
            }
        }
        
        private Project _projectToUpload;
        /// <summary>
        /// Setting a project switches the screen to upload mode. The name is taken from the
        /// project's title, and a Local or None destination is moved to Cloud, which then passes
        /// through license validation, because Local can't be kept for uploads. Setting null clears
        /// the name but leaves the destination as it is.
        /// </summary>
        public Project ProjectToUpload
        {
            get
            {
                return this._projectToUpload;
            }
            set
            {
                if (this._projectToUpload == value)
                {
                    return;
                }
                
                this._projectToUpload = value;
                this._projectName = (this._projectToUpload != null) ? this._projectToUpload.Title : string.Empty;

                if (this.PublishToSelectedByUser == PublishToEnum.Local || this.PublishToSelectedByUser == PublishToEnum.None)
                {
                    if (this._projectToUpload != null)
                    {
                        this.PublishToSelectedByUser = PublishToEnum.Cloud;
                    }
                }
                
                this.FireOnModelWasChanged();
            }
        }
        
        //variable, contains a user's choice
        private PublishToEnum _publishToSelectedByUser = PublishToEnum.None;
        /// <summary>
        /// PlayerPrefs key under which the last non-None destination is kept as its int value
        /// between sessions.
        /// </summary>
        private const string NewProjectScreenPublishToKey = "NewProjectScreenPublishToKey";
        /// <summary>
        /// Stores through the validating silent setter and raises a model change only when the
        /// stored value ends up different. Example: with a license that disallows cloud, picking
        /// Cloud stores SharedLocation; if SharedLocation was already stored, no change is raised.
        /// </summary>
        private PublishToEnum PublishToSelectedByUser
        {
            get
            {
                return this.PublishToSelectedByUserSilent;
            }
            set
            {
                PublishToEnum beforeChanging = this.PublishToSelectedByUserSilent;
                this.PublishToSelectedByUserSilent = value;
                
                if (beforeChanging != this.PublishToSelectedByUser)
                {
                    this.FireOnModelWasChanged();
                }
            }
        }
        
        /// <summary>
        /// Stores a validated destination without raising a model change. It also keeps the import
        /// controller's shared-location flag in step and saves each non-None value to PlayerPrefs.
        /// Assigning the current value to itself re-runs validation, which Start relies on when the
        /// license model changes.
        /// </summary>
        private PublishToEnum PublishToSelectedByUserSilent
        {
            get
            {
                return this._publishToSelectedByUser;
            }
            set
            {
                PublishToEnum newValue = this.ValidatePublishToByLicence(value);

                if (this._publishToSelectedByUser == newValue)
                {
                    return;
                }

                this._publishToSelectedByUser = newValue;
                this.importProjectSettingsController.IsPublishToSharedLocation = newValue == PublishToEnum.SharedLocation;
                
                if (this._publishToSelectedByUser != PublishToEnum.None)
               {
                   int value2 = (int)this._publishToSelectedByUser;
                   PlayerPrefs.SetInt(NewProjectScreenPublishToKey, value2);
               }
            }
        }

        /// <summary>
        /// Rules are applied in order. None becomes Cloud, and Local becomes Cloud while uploading.
        /// Without a valid license model the value is returned as it is. Otherwise a forbidden
        /// Cloud falls to SharedLocation, and a forbidden SharedLocation falls to Local for a new
        /// project or None for an upload. Example: a license that disallows both, while uploading,
        /// turns Cloud into SharedLocation and then None.
        /// </summary>
        private PublishToEnum ValidatePublishToByLicence(PublishToEnum value)
        {
            if (value == PublishToEnum.None)
            {
                value = PublishToEnum.Cloud;
            } 
            
            if (value == PublishToEnum.Local && this.ProjectToUpload != null)
            {
                value = PublishToEnum.Cloud;
            }

            if (this.licensesController.Model == null || !this.licensesController.Model.IsValid)
            {
                return value;
            }
            
            if (this.licensesController.Model.CurrentLicense.disallowCloud && value == PublishToEnum.Cloud)
            {
                value = PublishToEnum.SharedLocation;
            }
            
            if (this.licensesController.Model.CurrentLicense.disallowShared && value == PublishToEnum.SharedLocation)
            {
                return this.ProjectToUpload == null ? PublishToEnum.Local : PublishToEnum.None;
            }
            
            return value;
        }

        /// <summary>
        /// Values are cast directly to and from the radio group's item ids, so Cloud,
        /// SharedLocation and Local are 0, 1 and 2. None is -1 and is never saved to PlayerPrefs.
        /// </summary>
        private enum PublishToEnum
        {
            None = -1,
            Cloud,
            SharedLocation,
            Local,
        }

        /// <summary>
        /// Effective destination. It is the user's choice only when online with a present, valid
        /// license model, and Local otherwise; while uploading, Local then becomes None. Example:
        /// uploading while offline gives Local and then None, which blocks cloud settings and,
        /// through RepaintLayout, the create button.
        /// </summary>
        private PublishToEnum PublishTo
        {
            get
            {
                PublishToEnum temp = ((Web.IsConnected == true) && (this.licensesController.Model != null) && (this.licensesController.Model.IsValid)) ? this.PublishToSelectedByUser: PublishToEnum.Local;
                return ((this.ProjectToUpload != null) && (temp == PublishToEnum.Local) ? PublishToEnum.None : temp);
            }
        }

        /// <summary>
        /// True for Local or None. It drives the license, project-settings and integration blockers
        /// and the is_cloud flag sent by ProcessProject.
        /// </summary>
        private bool IsCloudSettingsBlocked
        {
            get
            {
                return this.PublishTo == PublishToEnum.Local || this.PublishTo == PublishToEnum.None;
            }
        }

        private string _projectName = string.Empty;
        /// <summary>
        /// An unchanged value is ignored. This keeps RepaintLayout's write to the input field,
        /// which raises onValueChanged, from looping back into another model change. Null is stored
        /// as empty.
        /// </summary>
        private string ProjectName
        {
            get
            {
                return this._projectName;
            }
            set
            {
                if (this._projectName == value)
                {
                    return;
                }

                this._projectName = value == null ? string.Empty : value;
                this.FireOnModelWasChanged();
            }
        }
        
        private integration.IntegrationFlags _integrations;
        /// <summary>
        /// Set by the toggle callbacks with XOR, and cleared straight through the field in
        /// ResetModel so that no event is raised there.
        /// </summary>
        private integration.IntegrationFlags Integrations
        {
            get
            {
                return this._integrations;
            }
            set
            {
                if (this._integrations == value)
                {
                    return;
                }
                
                this._integrations = value;
                this.FireOnModelWasChanged();
            }
        }

        /// <summary>
        /// Progress-screen process that runs after a project was created or uploaded. It imports
        /// project settings into the project when that is needed, and its Dispose moves the app on
        /// to the next screen.
        /// </summary>
        internal class PostProcess : EnumerableProcess
        {
            private readonly Project project;
            private readonly integration.IntegrationFlags integrations;
            private readonly Options options;
            private readonly TransferSettings.Responce rights;
            /// <summary>
            /// Limits resends after ERROR_WRONG_EXTERNAL_STATE; with 3, at most four import
            /// requests go out for one process.
            /// </summary>
            const int maxAttemptNumber = 3;
            int attemptCounter;
            
            /// <summary>
            /// When the project is null or local, or options or rights are missing, there is
            /// nothing to import, so the process starts as Completed at progress 1. Otherwise
            /// ProcessRoutine becomes the body that the progress screen enumerates.
            /// </summary>
            public PostProcess(Project project, integration.IntegrationFlags integrations, Options options, TransferSettings.Responce rights)
            {
                this.project = project;
                this.integrations = integrations;
                this.options = options;
                this.rights = rights;

                if (!this.DoesNeedShowProgress)
                {
                    this.Progress = 1.0f;
                    this.ExecutionState = ExecutionStateEnum.Completed;
                }
                else
                {
                    Process = ProcessRoutine();
                }
            }
            
            private bool DoesNeedShowProgress
            {
                get
                {
                    return this.project != null && !this.project.IsLocal && options != null  && rights != null;
                }
            }

            /// <summary>
            /// Navigation happens here, both when the process ends and when ProcessProject disposes
            /// it because the queue refused it. Local projects finish loading back to the gallery.
            /// Cloud projects link their integrations first when any flag is set, then open the
            /// share settings screen.
            /// </summary>
            public override void Dispose()
            {
                base.Dispose();
                
                if (this.project.IsLocal)
                {
                    ProjectOpener.Instance.LoadingHasFinished(false, ScreensEnum.PROJECTS_GALLERY_SCREEN);
                }
                else if (integrations != 0) 
                {
                    this.ShowIntegrations();
                }
                else
                {
                    this.ShowShareScreen();
                }
            }
            
            /// <summary>
            /// ImportSettings sends the request and sets progress to 0.30, then this loop keeps
            /// yielding until ImportSettingsResponceHandler raises progress to 0.75, which each
            /// non-retry path of the handler does; the process then finishes at 1.
            /// </summary>
            private IEnumerable<float> ProcessRoutine()
            {
                this.Progress = 0.0f;

                if (options != null && rights != null)
                {
                    ImportSettings();
                }
                else
                {
                    this.Progress = 0.75f;
                }

                while (this.Progress < 0.75f)
                {
                    yield return this.Progress;
                }

                this.Progress = 1.0f;
            }

            private void ImportSettings()
            {
                this.Progress = 0.30f;
                this.Operation = string.Empty;
                this.Details = UserText.GetLocalizedString("Importing settings");
                FireImportSettingsRequest(rights);
            }

            /// <summary>
            /// Network and server errors are reported to the user. ERROR_WRONG_EXTERNAL_STATE with
            /// at least one returned response resends using the first response's rights, up to
            /// maxAttemptNumber times, and leaves progress alone so the routine keeps waiting. A
            /// non-OK result that isn't retried is also logged with its info as an unknown error.
            /// </summary>
            private void ImportSettingsResponceHandler(ResultInfo result, List<TransferSettings.Responce> responces)
            {
                if (result.res == amazon.lib.Result.ERROR_CONNECT || result.res == amazon.lib.Result.ERROR_CONNECTION_NO_INTERNET)
                {
                    Trace.Error(UserText.SettingsTransferFailedNetworkError);
                    this.Progress = 0.75f;
                }
                else if (result.res == amazon.lib.Result.kError_DataBase || result.res == amazon.lib.Result.ERROR_WRONG_DATA_TYPE)
                {
                    Trace.Error(UserText.SettingsTransferFailedServerError);
                    this.Progress = 0.75f;
                }
                else if (result.res == amazon.lib.Result.ERROR_WRONG_EXTERNAL_STATE && responces != null && responces.Count > 0 && attemptCounter < maxAttemptNumber)
                {
                    attemptCounter++;
                    FireImportSettingsRequest(responces[0]);
                    return;
                }
                
                if (result.IsOk)
                {
                    this.Progress = 0.75f;
                    return;
                }

                string errorMessage = string.Format("{0}: {1}", UserText.UnknownError, result.info);
                Debug.LogError(errorMessage);
                Trace.Error(errorMessage);
                this.Progress = 0.75f;
            }

            /// <summary>
            /// Makes the project, paired with the given rights, the only target of the shared
            /// options. It then builds the transfer requests from those options and sends them
            /// against the source project; the answer arrives in ImportSettingsResponceHandler.
            /// </summary>
            private void FireImportSettingsRequest(TransferSettings.Responce newRights)
            {
                ProjectWrapper target = new ProjectWrapper(project, newRights);
                options.SetTargetProjects(new List<ProjectWrapper>() { target });
                List<TransferSettings.Request> srequest = TransferRequestHandler.GetRequestsForTargets(options);
                TransferSettings.RequestRequest(options.sourceProject.Reference, srequest, ImportSettingsResponceHandler);
            }

            /// <summary>
            /// The share screen opens from the linker's callback, so it follows the linking step
            /// instead of running next to it.
            /// </summary>
            private void ShowIntegrations()
            {
                integration.IntegrationLinker integrationLinker = new integration.IntegrationLinker();
                integrationLinker.LinkIntegrations(integrations, ShowShareScreen);
            }

            /// <summary>
            /// Switches the global state to the share settings screen, then tells ProjectOpener
            /// that loading is done.
            /// </summary>
            private void ShowShareScreen()
            {
                FeaturesController.Instance.CurrentState = ScreensEnum.PROJECT_SHARE_SETTINGS_SCREEN;
                ProjectOpener.Instance.FireAfterLoad();
            }
        }
        
        #region Events
        /// <summary>
        /// Awake attaches FireRepaintRequest to OnModelWasChanged, so a model change only marks the
        /// screen for repainting on the next Update.
        /// </summary>
        private void FireOnModelWasChanged()
        {
            if (this.OnModelWasChanged != null)
            {
                this.OnModelWasChanged();
            }
        }

        #endregion

        #region Unity lifecycle
        /// <summary>
        /// Wires the UI callbacks once. The close button reverts the global state only while this
        /// screen is the current one, so a click that arrives after another screen took over leaves
        /// that screen's state alone.
        /// </summary>
        protected override void Awake()
        {
            base.Awake();

            UnityEngine.Events.UnityAction closeActionCallback = new UnityEngine.Events.UnityAction(() =>
            {
                if (FeaturesController.Instance.CurrentState == ScreensEnum.NEW_PROJECT_SCREEN)
                {
                    FeaturesController.Instance.RevertState();
                }
            });

            this.close.onClick.AddListener(closeActionCallback);

            //create project button
            this.createProjectButton.onClick.AddListener(this.HandleCreateProject);

            //shared settings
            this.sharedLocationSettings.OnSharedLocationPathAccepted += ProcessProject;
            // While the shared-location panel is open, the rest of the screen can't be used.
            this.sharedLocationSettings.OnVisibleWasChanged += (bool visible) => this.allBlocker.interactable = !visible;

            //radio group
            this.publishToGroup.OnItemWasClicked += (ulong id) => this.PublishToSelectedByUser = (PublishToEnum) id;

            //new project name editting
            this.projectNameElement.onValueChanged.AddListener(this.HandleProjectNameWasChanged);
            // Ending an edit, for example with Return, drops input focus; the text itself is
            // already stored through onValueChanged.
            this.projectNameElement.onEndEdit.AddListener(this.HandleProjectNameEditingWasEnded);
 
            // XOR with a flag clears it when it is set and sets it otherwise; the Integrations
            // setter then raises a model change.
            this.procoreElement.clickCallback += () => this.Integrations ^= integration.IntegrationFlags.Procore;
            this.boxElement.clickCallback += () => this.Integrations ^= integration.IntegrationFlags.Box;
            this.a360Element.clickCallback += () => this.Integrations ^= integration.IntegrationFlags.Forge;

            this.OnModelWasChanged += this.FireRepaintRequest;
            
            this.forceHideOnStart = false;
        }
        
        /// <summary>
        /// Restores the saved destination straight into the field, with no validation and no
        /// events; the default 0 gives Cloud when nothing was saved. The license controller is
        /// initialized first because the import controller receives it.
        /// </summary>
        protected override void Start()
        {
            base.Start();
            
            this._publishToSelectedByUser = (PublishToEnum)PlayerPrefs.GetInt(NewProjectScreenPublishToKey, 0);
            Web.OnConnectionChanged += (isConnected) => this.FireRepaintRequest();

            this.licensesController.Initialize();
            this.importProjectSettingsController.Initialize(this.licensesController, this._publishToSelectedByUser == PublishToEnum.SharedLocation);
            this.importProjectSettingsController.OnWasChanged += FireRepaintRequest;
            
            this.licensesController.Model.OnRequestWasSend += this.RepaintLicenseGroup;
            // After a license change, assigning the destination to itself checks it again against
            // the new license. The repaint is requested directly because the silent setter raises
            // no model change.
            this.licensesController.Model.OnModelWasChanges += () =>
            {
                this.PublishToSelectedByUserSilent = this.PublishToSelectedByUserSilent;
                this.FireRepaintRequest();
            };

            this.InitializeHotkeys();
            this.FireRepaintRequest();
        }

        private bool doesNeedRepaint = false;
        /// <summary>
        /// Work happens only while the screen is visible. Any number of repaint requests within a
        /// frame collapse into one Repaint, and the two controllers are ticked on each visible
        /// frame.
        /// </summary>
        private void Update()
        {
            if (!this.IsVisible)
            {
                return;
            }
            
            if (this.doesNeedRepaint)
            {
                this.Repaint();
                this.doesNeedRepaint = false;
            }
            
            this.licensesController.Tick();
            this.importProjectSettingsController.Tick();
        }

        /// <summary>
        /// Asks the license model to refresh only when a user is logged in.
        /// </summary>
        private void UpdateUserTeam()
        {
            if (!vim.UserInfo.IsLogin)
            {
                return;
            }
            
            this.licensesController.Model.FierRequestToUpdate();
        }

        /// <summary>
        /// Name and integrations are cleared through their fields, so they raise no change.
        /// ProjectToUpload goes through its setter, which also empties the name and raises a change
        /// when a project had been set. The chosen destination is kept.
        /// </summary>
        private void ResetModel()
        {
            this._projectName = string.Empty;
            this.ProjectToUpload = null;
            this.licensesController.ResetModel();
            this.importProjectSettingsController.ResetModel();
            this._integrations = integration.IntegrationFlags.None;
        }
        #endregion //#region Unity lifecycle

        #region Life cycle
        /// <summary>
        /// Trace errors, warnings and decisions reach this screen only while it is shown;
        /// ViewWillDisappear removes the same handlers.
        /// </summary>
        protected override void ViewWillAppear()
        {
            base.ViewWillAppear();
            Trace.ErrorReceiver += this.ReceiveMessage;
            Trace.WarningReceiver += this.ReceiveMessage;
            Trace.DecisionReceiver += this.ReceiveDecision;
            this.UpdateUserTeam();
            this.FireRepaintRequest();
        }

        protected override void ViewDidAppear()
        {
            base.ViewDidAppear();
            this.SetFocus();
        }

        protected override void ViewWillDisappear()
        {
            base.ViewWillDisappear();
            Trace.ErrorReceiver -= this.ReceiveMessage;
            Trace.WarningReceiver -= this.ReceiveMessage;
            Trace.DecisionReceiver -= this.ReceiveDecision;
        }
        
        protected override void ViewDidDisappear()
        {
            base.ViewDidDisappear();
        }
        
        /// <summary>
        /// Closes the shared-location panel and resets both the model and the view of the import
        /// controller, along with the license view.
        /// </summary>
        protected override void ResetView()
        {
            base.ResetView();
            this.sharedLocationSettings.IsVisible = false;
            this.licensesController.ResetView();
            this.importProjectSettingsController.ResetModel();
            this.importProjectSettingsController.ResetView();
        }

        protected override void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
        {
        }
        #endregion //#region Life cycle

        #region Repaint
        /// <summary>
        /// Copies the model into the controls. Writing the input field's text raises
        /// onValueChanged, which the ProjectName setter ignores because the value is unchanged.
        /// </summary>
        private void RepaintLayout()
        {
            this.titleElement.text = this._projectToUpload == null ? UserText.CreateProjectWindowTitle : UserText.UploadToCloudWindowTitle;
            
            this.projectNameElement.text = this.ProjectName;
            this.publishToGroup.SelectedItem = (ulong)this.PublishTo;
            this.localRadioItem.gameObject.SetActive(this.ProjectToUpload == null);

            // The share radio item is shown on iPhone and Android players only, and the
            // shared-location blocker below is updated only while that item is active.
            this.shareRadioItem.SetActive(Application.platform == RuntimePlatform.IPhonePlayer || Application.platform == RuntimePlatform.Android);
            
            bool isInternetConnected = (Web.IsConnected == true);
            UserInfo.License modelLicense = this.licensesController.Model.CurrentLicense;
            bool canUseCloud = this.licensesController.Model.IsValid && !modelLicense.disallowCloud;
            bool canUseSharedLocation = this.licensesController.Model.IsValid && !modelLicense.disallowShared;
            this.cloudUploadBlocker.interactable = isInternetConnected && canUseCloud;
            // The cloud info panel shows when a valid license disallows cloud. The shared one
            // shows only when cloud is allowed but shared isn't, so at most one of them is
            // visible.
            bool isCloudBlocked = this.licensesController.Model.IsValid && this.licensesController.Model.CurrentLicense.disallowCloud;
            bool isSharedLocationBlocked = !isCloudBlocked && this.licensesController.Model.IsValid && this.licensesController.Model.CurrentLicense.disallowShared;
            this.cloudUploadBlockerInfo.SetActive(isCloudBlocked);
            this.shareUploadBlockerInfo.SetActive(isSharedLocationBlocked); 
            
            if (this.shareRadioItem.activeInHierarchy)//shareRadioItem activeInHierarchy== true when build is compiled for iPhone
            {
                this.shareUploadBlocker.interactable = isInternetConnected && canUseSharedLocation;
            }
            
            this.RepaintLicenseGroup();

            this.RepaintProjectSettingsGroup();
            this.integrationsBlocker.interactable = !this.IsCloudSettingsBlocked;
            this.procoreElement.SetState(
                this.Integrations.HasFlag(integration.IntegrationFlags.Procore) &&
                !this.IsCloudSettingsBlocked);
            this.boxElement.SetState(this.Integrations.HasFlag(integration.IntegrationFlags.Box) &&
                                     !this.IsCloudSettingsBlocked);
            this.a360Element.SetState(this.Integrations.HasFlag(integration.IntegrationFlags.Forge) &&
                                       !this.IsCloudSettingsBlocked);

            this.createProjectButtonTitle.text = this._projectToUpload == null ? UserText.CreateTitle : UserText.UploadOnTheCloudTitle;
            // All four conditions must hold: a non-empty name; Local or an authorized license; a
            // new project with cloud settings blocked, or a valid license with a destination other
            // than None; and either cloud settings unblocked or a source project chosen for import
            // (or, when uploading, import switched off). Example: uploading with PublishTo None
            // fails the third condition.
            this.createProjectButton.interactable = !string.IsNullOrEmpty(this.ProjectName)
                && (this.PublishTo == PublishToEnum.Local || modelLicense.isValidAuth)
                && ((this.IsCloudSettingsBlocked && this.ProjectToUpload == null) || (this.licensesController.Model.IsValid  && this.PublishTo != PublishToEnum.None))
                && (!this.IsCloudSettingsBlocked || this.ProjectToUpload == null && this.importProjectSettingsController.Options.sourceProject != null  || this.ProjectToUpload != null && !this.importProjectSettingsController.DoesImportProjectSettings ||  this.ProjectToUpload != null && this.importProjectSettingsController.Options.sourceProject != null);
        }
        
        /// <summary>
        /// Also called by the license model each time it sends a request. The list can be used only
        /// when cloud settings are unblocked, the license model is valid and the app is online.
        /// </summary>
        private void RepaintLicenseGroup()
        {
            this.licenseListBlocker.interactable = !this.IsCloudSettingsBlocked && this.licensesController.Model.IsValid && Web.IsConnected == true;
            this.licensesController.FireRepaintRequest();
        }
        
        /// <summary>
        /// Project settings can be edited only when cloud settings are unblocked and the app is
        /// online.
        /// </summary>
        private void RepaintProjectSettingsGroup()
        {
            this.projectSettingsBlocker.interactable = !this.IsCloudSettingsBlocked && Web.IsConnected == true;
            this.importProjectSettingsController.FireRepaintRequest();
        }
        
        /// <summary>
        /// Only sets a flag; Update performs the actual repaint on the next visible frame.
        /// </summary>
        private void FireRepaintRequest()
        {
            this.doesNeedRepaint = true;
        }

        /// <summary>
        /// While the shared-location panel is open, only that panel and the license view are
        /// refreshed and the main layout is left alone.
        /// </summary>
        private void Repaint()
        {
            if (this.sharedLocationSettings.IsVisible)
            {
                this.sharedLocationSettings.Refresh();
                this.licensesController.ResetView();
            }
            else
            {
                this.RepaintLayout();
            }
        }

        private void SetFocus()
        {
            this.projectNameElement.ActivateInputField();
        }
        #endregion //#region Repaint
        
        #region Handlers
        private void HandleProjectNameWasChanged(string value)
        {
            this.ProjectName = value;
        }

        private void HandleProjectNameEditingWasEnded(string value)
        {
            this.projectNameElement.DeactivateInputField();
        }
        
        /// <summary>
        /// A shared-location destination first opens the panel to get a path; the panel's
        /// OnSharedLocationPathAccepted, wired in Awake, then calls ProcessProject. Every other
        /// destination starts right away.
        /// </summary>
        private void HandleCreateProject()
        {
            if (this.PublishTo == PublishToEnum.SharedLocation)
            {
                this.ShowSharedLocationSettings();
            }
            else
            {
                this.ProcessProject();
            }
        }

        private void ShowSharedLocationSettings()
        {
            this.sharedLocationSettings.Message = string.Empty;
            this.sharedLocationSettings.IsVisible = true;
            this.FireRepaintRequest();
        }
        
        /// <summary>
        /// Errors and warnings are shown only inside the open shared-location panel; while it is
        /// closed, this handler drops them.
        /// </summary>
        private void ReceiveMessage(string message, string title)
        {
            if (this.sharedLocationSettings.IsVisible)
            {
                this.sharedLocationSettings.Message = message;
            }
        }
        
        
        private void ReceiveDecision(UserDecisionEnum decision)
        {
            Debug.LogError("receive decision is not supported");
        }
        #endregion //#region Handlers

        /// <summary>
        /// Integrations, import options and rights are read before the request starts. The
        /// PostProcess built in the callback therefore uses the values from the moment of the
        /// click, even if ResetModel runs in the meantime.
        /// </summary>
        private void ProcessProject()
        {
            integration.IntegrationFlags newIntegrations = this.Integrations;
            Options saveOptions = this.importProjectSettingsController.Options;
            TransferSettings.Responce rights = this.importProjectSettingsController.OptionsRights;
            
            // Runs when the create or upload request ends. It re-enables the screen, prepares the
            // project for use (passing true for an uploaded project), and on success queues a
            // PostProcess; when the queue refuses it, Dispose still carries out the navigation.
            // After a failed upload, the previously loaded project is reopened, because the upload
            // path closed it, and the result is then shown as an error message.
            Action<ResultInfo, Project, bool> answer = (info ,project, isNewProject) => {
                this.IsBackgroundTaskInProgress = false;
                this.allBlocker.interactable = true;

                if (info.res == Result.OK)
                {
                    info = ProjectOpener.Instance.PrepareProjectToUse(project, !isNewProject);
                }

                if (info.res == Result.OK)
                {
                    PostProcess postProcess = new PostProcess(project, newIntegrations, saveOptions, rights);
                    if (!ProgressScreenController.Instance.QueueProcess(postProcess))
                    {
                        postProcess.Dispose();
                    }
                }
                else
                {
                    if (!isNewProject)
                    {
                        ProjectOpener.Instance.openScene(LoadedProject.Instance);
                        LoadedProject.Instance.UpdateViewerBranchChanges();
                        Singleton<Markers2>.Instance.OpenProject(LoadedProject.Instance);
                    }
                    
                    if (info.res == Result.ERROR_PROJECT_EXISTS)
                    {
                        Trace.Error(NetworkHelper.ToMessage(info.res));
                        return;
                    }

                    if (info.res == Result.ERROR_WRONG_NAME || info.res == Result.ERROR_SHADOW_NAME_EXISTS || info.res == Result.INVALIDDATA || info.res == Result.ERROR_NOT_SUPPORTED || info.res == Result.ERROR_NOT_EXISTS)
                    {
                        Trace.Error(NetworkHelper.ToMessage(info.res));
                        return;
                    }

                    if (info.res == Result.ERROR_UPLOAD)
                    {
                        Trace.Error(NetworkHelper.ToMessage(info.res));
                        return;
                    }
                        
                    if (info.res == Result.ERROR_FILE_IS_TOO_BIG)
                    {
                        Trace.Error(NetworkHelper.ToMessage(info.res, info.info));
                        return;
                    }

                    if (info.res == Result.ERROR_RETURNED_STATUS)
                    {
                        Trace.Error(NetworkHelper.ToMessage(info.res, info.info));
                        return;
                    }
                        
                    Debug.LogWarning("ProcessProject: " + info.res + " isNewProject: " + isNewProject);
                    Trace.Error(string.IsNullOrEmpty(info.info) ? UserText.CantCreateNewProject : string.Format("{0} {1}", UserText.Error, info.info));
                }
            };
            
            this.IsBackgroundTaskInProgress = true;
            this.allBlocker.interactable = false;

            // is_cloud is true for Cloud and SharedLocation, and a shared path is sent only for
            // SharedLocation. The statistic's project_type follows the same split: Cloud gives
            // "cloud", SharedLocation with a path gives "shared_location", and Local gives
            // "local".
            bool isCloud = !this.IsCloudSettingsBlocked;
            amazon.lib.RevisionControl.CreateProjectParams projectParams = new amazon.lib.RevisionControl.CreateProjectParams
            {
                name = this.ProjectName,
                is_cloud = isCloud,
                license = this.licensesController.Model.CurrentLicense,
                shared_location_path = this.PublishTo == PublishToEnum.SharedLocation ? this.sharedLocationSettings.SharedLocationPath : string.Empty,
            };

            if (this.ProjectToUpload == null)
            {
                var param = new Dictionary<string, string>()
                {
                    {"project_type", projectParams.is_cloud ? !string.IsNullOrEmpty(projectParams.shared_location_path) ? "shared_location" : "cloud" : "local"}
                };
                
                Statistics.AddStat(vim.StatActionType.CREATE_PROJECT_MENU, param);
                // A new project takes the direct create request; its answer is passed on with
                // isNewProject set to true.
                amazon.lib.RevisionControl.Prj4_RequestCreateProject(projectParams, (info2, project2) =>
                {
                    answer(info2, project2, true);
                }, true);
            }
            else
            {
                var param = new Dictionary<string, string>()
                {
                    {"project_type", projectParams.is_cloud ? (!string.IsNullOrEmpty(projectParams.shared_location_path) ? "shared_location" : "cloud") : "local"}
                };
                
                Statistics.AddStat(vim.StatActionType.UPLOAD_FILE_TO_CLOUD, param);
                // Uploading closes the loaded project and its scene before anything is sent, which
                // is why the answer callback reopens them when the upload fails.
                vim.Marker.api.CloseProject();
                LoadedProject.Instance.Prj4_DocumentCacheBeforeCloseProject();
                SceneLoader.Instance.CloseLoadedScene();
                ProgressAsync progressAsync = new ProgressAsync(prs => { }, false);
                IEnumerable<float> process = this.UploadProjectImpl(projectParams, progressAsync, (info2, project2) =>
                {
                    answer(info2, project2, false);
                });

                // Cancels the upload request and returns to this screen. It serves as the progress
                // screen's error handler and is also called by finishCallback, but only when the
                // process ended as Terminated.
                Action<UserDecisionEnum> errorHandler = (result) =>
                {
                    progressAsync.CancelRequest();
                    FeaturesController.Instance.CurrentState = ScreensEnum.NEW_PROJECT_SCREEN;
                };

                ProgressScreen.OperationName = string.Format(!string.IsNullOrEmpty(projectParams.shared_location_path) ? UserText.UploadProjectOnTheSharedLocation : UserText.UploadProjectOnTheCloud, this.ProjectName);
                ProgressScreen.Information = string.Format(UserText.progressBarPrepare, "");
                Action<IEnumerableProcess> finishCallback = (process2) =>
                {
                    if (process2 != null && process2.ExecutionState == ExecutionStateEnum.Terminated)
                    {
                        errorHandler(UserDecisionEnum.Terminate);
                    }
                };
                ProgressScreen.Run(process, errorHandler, finishCallback, true);
            }
        }

        /// <summary>
        /// Because this is an iterator, nothing in it runs until the progress screen first advances
        /// it; only then does it subscribe to progress updates and start the upload. Each step
        /// yields the latest reported progress, until the upload's callback sets isCompleted and
        /// hands the result to answer.
        /// </summary>
        private IEnumerable<float> UploadProjectImpl(amazon.lib.RevisionControl.CreateProjectParams projectParams, ProgressAsync progressAsync, Action<ResultInfo, Project> answer)
        {
            float progress = 0.0f;
            progressAsync.update += (context) =>
            {
                progress = context.Get();
            };
         
            bool isCompleted = false;
            Action<ResultInfo, Project> finishProjectCreation = (info, project) => 
            {
                isCompleted = true;
                answer(info, project);
            };

            ViewerMaster.Instance.RequestUploadProject(projectParams, this.ProjectToUpload, finishProjectCreation, progressAsync, true);
            ProgressScreen.Information = UserText.OperationUploading;
            
            while (!isCompleted)
            {
                ProjectOpener.Instance.UpdateProgress();
                yield return progress;
            }

            float beforePause = Time.realtimeSinceStartup;
            while (Time.realtimeSinceStartup - beforePause > 5)
            {
                yield return 0.75f;
            }
        }

        /// <summary>
        /// Listens to global screen-state changes and shows, minimizes or resets the singleton
        /// screen. Its finalizer unsubscribes, provided FeaturesController still exists.
        /// </summary>
        public sealed class Controller
        {
            public NewProjectScreen View
            {
                get
                {
                    return Singleton<NewProjectScreen>.Instance;
                }
            }

            public bool IsViewInstantiated
            {
                get
                {
                    return Singleton<NewProjectScreen>.IsInstantiated();
                }
            }

            public Controller()
            {
                FeaturesController.Instance.CurrentStateChanged += this.ProcessStateChanging;
            }

            ~Controller()
            {
                if (FeaturesController.Instance != null)
                {
                    FeaturesController.Instance.CurrentStateChanged -= this.ProcessStateChanging;
                }
            }

            /// <summary>
            /// Moves to message and modal boxes leave the screen untouched. Entering this screen
            /// picks an animation and may ask for login first; leaving it minimizes the screen.
            /// </summary>
            private void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
            {
                if (to == ScreensEnum.MEASSAGE_BOX || to == ScreensEnum.MODAL_BOX)
                {
                    return;
                }
                if (to == ScreensEnum.NEW_PROJECT_SCREEN)
                {
                    // Returning from the progress or modal screen appears without animation; any
                    // other entry uses the view's initial animation.
                    this.View.AnimationType = 
                        from == ScreensEnum.PROGRESS_SCREEN
                        || from == ScreensEnum.MODAL_SCREEN
                    ? AnimationEnum.None
                    : this.View.InitialAnimationType;
                    // When authorization is needed, the login screen is shown first. Its callback
                    // un-minimizes this screen if it is still current, or otherwise switches back
                    // to it, which runs this handler again.
                    if (RevisionControl.Instance.NeedAuthorization)
                    {
                        Action callback = () =>
                        {
                            if (FeaturesController.Instance.CurrentState == ScreensEnum.NEW_PROJECT_SCREEN)
                            {
                                this.View.StopAllCoroutines();
                                this.View.IsMinimized = false;
                            }
                            else
                            {
                                FeaturesController.Instance.CurrentState = ScreensEnum.NEW_PROJECT_SCREEN;
                            }
                        };
                        
                        LoginScreen.Instance.ShowNextFrame(callback);
                    }
                    else
                    {
                        // Stopping coroutines cancels a MinimizeWithDelay still pending from a
                        // move to the progress or modal screen, so the screen stays open.
                        this.View.StopAllCoroutines();
                        this.View.IsMinimized = false;
                    }
                }
                else if (this.IsViewInstantiated)
                {
                    // Moves to the progress or modal screen minimize after 0.3 seconds and keep
                    // the model, so the entered values are still there on return. Any other
                    // destination minimizes at once and resets the model.
                    if (to == ScreensEnum.PROGRESS_SCREEN || to == ScreensEnum.MODAL_SCREEN)
                    {
                        IEnumerator minimizeProcess = this.View.MinimizeWithDelay(0.3f);
                        this.View.StartCoroutine(minimizeProcess);
                    }
                    else
                    {
                        this.View.IsMinimized = true;
                        this.View.ResetModel();
                    }
                }
            }
        }

        #region Hotkeys
        /// <summary>
        /// Hotkeys stay active while either the screen or its shared-location panel is visible.
        /// </summary>
        bool input2.IToggleConsumer.IsActive { get => this.IsVisible || this.sharedLocationSettings.IsVisible; }
        private List<input2.TriggerData> hotkeys = new List<input2.TriggerData>();
        /// <summary>
        /// Matches the input against this screen's hotkey list, then marks all of the input data as
        /// consumed.
        /// </summary>
        void input2.IConsumer.Consume(input2.IReusableData inputData)
        {
            input2.Strategy.Consume(inputData, this.hotkeys);
            inputData.ConsumeAllData();
        }
        void input2.IConsumer.Fill(input2.Input2Log log)
        {
            log.Add(UnityHelpers.FullName(this));
            input2.TriggerData.Fill(log, this.hotkeys, true);
        }
        /// <summary>
        /// Called once from Start. The import controller's and shared panel's hotkeys are added
        /// first, then Escape for the close button and Return for the create button, and the screen
        /// registers itself with the input system.
        /// </summary>
        private void InitializeHotkeys()
        {
            this.hotkeys.AddRange(this.importProjectSettingsController.Hotkeys);
            this.hotkeys.AddRange(this.sharedLocationSettings.Hotkeys);
            this.hotkeys.Add(input2.TriggerData.Generate(this.close, new input2.HotKeyConfig(KeyCode.Escape, input2.HotkeyOptions.FullMatch_Blocker_NotLetter)));
            this.hotkeys.Add(input2.TriggerData.Generate(this.createProjectButton, new input2.HotKeyConfig(KeyCode.Return, input2.HotkeyOptions.FullMatch_Blocker_NotLetter)));
            input2.Input2.Instance.RegisterMainLogic(this);
        }
        #endregion
    }
}
