/*
 * Runs the import-settings part of a screen. The user turns on importing project settings, picks a
 * source project, waits for that project's per-option rights, then ticks which settings to import.
 * Each state property's setter compares the value, stores it and calls FireRepaintRequest, which
 * raises a dirty flag and OnWasChanged. Tick then runs one Repaint however many changes came
 * before, pushing all state into the UI. Initialize wires every click and picker event. A rights
 * request starts in FireLoadOptionsRequest and ends in HandleOptionsRightsRequestDone, which
 * either records an error text or stores the rights.
 */
using System;
using System.Collections.Generic;
using amazon.lib;
using aux;
using input2;
using licenses;
using loader;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;
using vim;
using ui5;
using Daltalia.Localization;
using Responce = amazon.lib.TransferSettings.Responce;

namespace settings.transfer.import
{
    [Serializable]
    public sealed class ImportSettingsController
    {
        Options _options = null;
        public Options Options
        {
            get { return _options; }
            private set
            {
                if (_options == value)
                    return;

                _options = value;

                // A new Options object makes earlier rights, any pending request and any error
                // stale. The pending request is cancelled; the other backing fields are cleared
                // directly, so no repaint or state change fires.
                OptionsRightsRequest = null;
                _optionsRights = null;
                _optionsError = string.Empty;

                // With options, the picker is pointed at them and reloads its list. Without them,
                // the picker is emptied and the view drops back to None.
                if (_options != null)
                {
                    projectsPicker.SetOptions(_options);
                    projectsPicker.LoadProjectList();
                }
                else
                {
                    projectsPicker.Clear();
                    VisualState = VisualStateEnum.None;
                }
            }
        }

        /// <summary>
        /// Stages of the import panel, from loading the project list to editing options; Repaint
        /// picks which elements to show from this value. None is -1, so the other values count up
        /// from 0.
        /// </summary>
        public enum VisualStateEnum
        {
            None = -1,
            ProjectListErrorHasOccured,
            LoadingProjectList,
            ProjectListHasLoaded,
            LoadingOptions,
            OptionsHaveLoaded,
            EditingOptions
        }

        VisualStateEnum _visualState = VisualStateEnum.None;
        public VisualStateEnum VisualState
        {
            get { return _visualState; }
            // Only a real change repaints; assigning the current value does nothing.
            set
            {
                if (_visualState == value)
                    return;

                _visualState = value;
                FireRepaintRequest();
            }
        }

        /// <summary>
        /// Per-option rights of the chosen source project. It is null until a rights request
        /// succeeds and is reset when a new project is picked.
        /// </summary>
        Responce _optionsRights = null;
        public Responce OptionsRights
        {
            get { return _optionsRights; }
            private set
            {
                if (_optionsRights == value)
                    return;

                _optionsRights = value;
                FireRepaintRequest();
            }
        }

        bool _doesImportProjectSettings = false;
        public bool DoesImportProjectSettings
        {
            get { return _doesImportProjectSettings; }
            private set
            {
                if (_doesImportProjectSettings == value)
                    return;

                _doesImportProjectSettings = value;
                // Turning import on creates fresh Options, which through the Options setter drops
                // old rights and reloads the picker. Turning it off assigns null, which empties
                // the picker and resets the view.
                Options = _doesImportProjectSettings ? new Options(true) : null;

                // Custom object properties stay unchecked while publishing to a shared location,
                // the same rule that IsPublishToSharedLocation keeps.
                if (_doesImportProjectSettings && IsPublishToSharedLocation)
                    Options.SetOption(OptionType.CustomObjectProperties, false);

                FireRepaintRequest();
            }
        }

        bool _isPublishToSharedLocation = false;
        public bool IsPublishToSharedLocation
        {
            get { return _isPublishToSharedLocation; }
            set
            {
                if (_isPublishToSharedLocation == value)
                    return;

                _isPublishToSharedLocation = value;
                // Keeps the custom object properties option the inverse of shared publishing; for
                // example, switching shared publishing on unchecks it, and Repaint also hides its
                // row.
                if (Options != null)
                    Options.SetOption(OptionType.CustomObjectProperties, !_isPublishToSharedLocation);

                FireRepaintRequest();
            }
        }

        ICancelableLoader<Responce> _optionsRightsRequest = null;
        public ICancelableLoader<Responce> OptionsRightsRequest
        {
            get { return _optionsRightsRequest; }
            private set
            {
                if (_optionsRightsRequest == value)
                    return;

                // A new value, null included, first cancels the running request, so at most one
                // rights request is held. A non-null value starts loading at once, with
                // HandleOptionsRightsRequestDone as the callback.
                if (_optionsRightsRequest != null)
                    _optionsRightsRequest.Cancel();

                _optionsRightsRequest = value;

                if (_optionsRightsRequest != null)
                    _optionsRightsRequest.Load(HandleOptionsRightsRequestDone);
            }
        }

        string _optionsError = string.Empty;
        public string OptionsError
        {
            get { return _optionsError; }
            private set
            {
                if (_optionsError == value)
                    return;

                _optionsError = value;
                // A non-empty error puts the view in LoadingOptions, where Repaint shows the
                // message with retry and cancel buttons instead of the spinner. Clearing the error
                // returns the view to ProjectListHasLoaded.
                VisualState = string.IsNullOrEmpty(_optionsError) ? VisualStateEnum.ProjectListHasLoaded : VisualStateEnum.LoadingOptions;
                FireRepaintRequest();
            }
        }

        /// <summary>
        /// Explanation shown in the warning box; an empty string hides the box.
        /// </summary>
        string _optionDescription = string.Empty;
        public string OptionDescription
        {
            get { return _optionDescription; }
            private set
            {
                if (_optionDescription == value)
                    return;

                _optionDescription = value;
                FireRepaintRequest();
            }
        }

        // Components
        #region Common
        [Header("Common")]
        [SerializeField]
        MultistateArea5 doesImportProjectSettingsElement = null;

        [SerializeField]
        Area5 needAuthenticationWarningElement = null;
        #endregion

        #region Project list
        [Header("Project list")]
        [SerializeField]
        RectTransform projectsComboboxHolder = null;

        [SerializeField]
        NewProjectProjectPicker projectsPicker = null;

        #region Warning message
        [SerializeField]
        RectTransform projectsListIndicatorHolder = null;

        [SerializeField]
        RectTransform messageHolder = null;

        [SerializeField]
        Text messageElement = null;

        [SerializeField]
        Button retryElement = null;

        [SerializeField]
        Button cancelRetryElement = null;
        #endregion
        #endregion

        #region Loading options
        [Header("Loading options")]
        [SerializeField]
        Button editOptionsElement = null;

        [SerializeField]
        RectTransform optionsIndicatorHolder = null;

        [SerializeField]
        Area5 warningIconElement = null;
        #endregion

        #region Options panel
        [Header("Options panel")]
        [SerializeField]
        Canvas editOptionsHolder = null;

        [SerializeField]
        Text titleElement = null;

        [SerializeField]
        Button okElement = null;

        [Header("options")]
        [SerializeField]
        MultistateArea5 usersPermissionsElement = null;
        [SerializeField]
        Area5 usersPermissionsWarningElement = null;
        [SerializeField]
        StaticTooltip usersPermissionsWarningTooltipElement = null;
        [Space]
        [SerializeField]
        MultistateArea5 issueTagsElement = null;
        [SerializeField]
        Area5 issueTagsWarningElement = null;
        [SerializeField]
        StaticTooltip issueTagsWarningTooltipElement = null;
        [Space]
        [SerializeField]
        MultistateArea5 clashSyncSettingsElement = null;
        [SerializeField]
        Area5 clashSyncSettingsWarningElement = null;
        [SerializeField]
        StaticTooltip clashSyncSettingsWarningTooltipElement = null;
        [Space]
        [SerializeField]
        GameObject customObjectsPropertiesHolder = null;
        [SerializeField]
        MultistateArea5 customObjectsPropertiesElement = null;
        [SerializeField]
        Area5 customObjectsPropertiesWarningElement = null;
        [SerializeField]
        StaticTooltip customObjectsPropertiesWarningTooltipElement = null;
        [Space]
        [SerializeField]
        MultistateArea5 reportsElement = null;
        [SerializeField]
        Area5 reportsWarningElement = null;
        [SerializeField]
        StaticTooltip reportsWarningTooltipElement = null;
        [Space]
        [SerializeField]
        MultistateArea5 sharedIssuePresetsElement = null;
        [SerializeField]
        Area5 sharedIssuePresetsWarningElement = null;
        [SerializeField]
        StaticTooltip sharedIssuePresetsWarningTooltipElement = null;
        [Space]
        [SerializeField]
        MultistateArea5 sharedSearchSetsElement = null;
        [SerializeField]
        Area5 sharedSearchSetsWarningElement = null;
        [SerializeField]
        StaticTooltip sharedSearchSetsWarningTooltipElement = null;
        [Space]
        [SerializeField]
        MultistateArea5 sharedFavoritePropertiesElement = null;
        [SerializeField]
        Area5 sharedFavoritePropertiesWarningElement = null;
        [SerializeField]
        StaticTooltip sharedFavoritePropertiesWarningTooltipElement = null;
        [Space]
        [SerializeField]
        MultistateArea5 stampTemplatesElement = null;
        [SerializeField]
        Area5 stampTemplatesWarningElement = null;
        [SerializeField]
        StaticTooltip stampTemplatesWarningTooltipElement = null;
        [Space]
        [SerializeField]
        MultistateArea5 viewpointsElement = null;
        [SerializeField]
        Area5 viewpointsWarningElement = null;
        [SerializeField]
        StaticTooltip viewpointsWarningTooltipElement = null;
        [Space]
        [SerializeField]
        MultistateArea5 dashboardsElement = null;
        [SerializeField]
        Area5 dashboardsWarningElement = null;
        [SerializeField]
        StaticTooltip dashboardsWarningTooltipElement = null;
        #endregion

        #region Warning message
        [Header("Warning message")]
        [SerializeField]
        Canvas warningHolder = null;

        [SerializeField]
        Text warningElement = null;

        [SerializeField]
        Button closeWarningElement = null;
        #endregion

        /// <summary>
        /// Set by FireRepaintRequest and cleared by Tick after Repaint runs.
        /// </summary>
        bool doesNeedRepaint = false;
        /// <summary>
        /// Read only for the current license uuid in FireLoadOptionsRequest; if it is null, no
        /// rights request is made.
        /// </summary>
        LicensesController licensesController = null;

        public event Action OnWasChanged;

        /// <summary>
        /// Public so outside code can also ask for a repaint; the UI itself changes only on the
        /// next Tick.
        /// </summary>
        public void FireRepaintRequest()
        {
            doesNeedRepaint = true;

            if (OnWasChanged != null)
                OnWasChanged();
        }

        public void Tick()
        {
            if (!doesNeedRepaint)
                return;

            Repaint();
            doesNeedRepaint = false;
        }

        void Repaint()
        {
            // Common
            doesImportProjectSettingsElement.State = DoesImportProjectSettings ? 1 : 0;
            // The authentication warning shows only when authentication is needed and importing is
            // turned on.
            bool doesNeedToShowAuthWarning = LicensesHelper.DoesAuthenticationNeed && DoesImportProjectSettings;
            needAuthenticationWarningElement.gameObject.SetActive(doesNeedToShowAuthWarning);

            // Project picker
            projectsListIndicatorHolder.gameObject.SetActive(VisualState == VisualStateEnum.LoadingProjectList || VisualState == VisualStateEnum.ProjectListErrorHasOccured);

            // Failure controls show for a project-list error or any rights error. For example,
            // with OptionsError set the state is LoadingOptions, so the project list and spinner
            // are hidden while the message, retry and cancel appear. A list error shows retry but
            // no message or cancel.
            bool doesShowFailedToLoadRightsElements = VisualState == VisualStateEnum.ProjectListErrorHasOccured || !string.IsNullOrEmpty(OptionsError);
            messageElement.text = OptionsError;
            messageHolder.gameObject.SetActive(!string.IsNullOrEmpty(OptionsError));
            retryElement.gameObject.SetActive(doesShowFailedToLoadRightsElements);
            cancelRetryElement.gameObject.SetActive(!string.IsNullOrEmpty(OptionsError));

            bool doesShowProjectList = !doesShowFailedToLoadRightsElements &&
                (VisualState == VisualStateEnum.ProjectListHasLoaded || VisualState == VisualStateEnum.LoadingOptions || VisualState == VisualStateEnum.OptionsHaveLoaded);
            projectsComboboxHolder.gameObject.SetActive(doesShowProjectList);

            optionsIndicatorHolder.gameObject.SetActive(VisualState == VisualStateEnum.LoadingOptions && !doesShowFailedToLoadRightsElements);
            editOptionsElement.gameObject.SetActive(VisualState == VisualStateEnum.OptionsHaveLoaded);
            // The warning icon shows once rights are known and any option lacks full ALLOW. Custom
            // object properties are exempt while publishing to a shared location. With no rights
            // loaded, the icon stays hidden.
            bool doesWarningIconRelevant = OptionsRights != null ?
                                                 !(
                                                    OptionsRights.GetRights(OptionType.ClashSyncSettings) == Responce.Right.ALLOW &&
                                                    OptionsRights.GetRights(OptionType.Dashboards) == Responce.Right.ALLOW &&
                                                    OptionsRights.GetRights(OptionType.Reports) == Responce.Right.ALLOW &&
                                                      OptionsRights.GetRights(OptionType.SharedIssueFilters) == Responce.Right.ALLOW &&
                                                    OptionsRights.GetRights(OptionType.StampTemplates) == Responce.Right.ALLOW && OptionsRights.GetRights(OptionType.Tags) == Responce.Right.ALLOW &&
                                                    OptionsRights.GetRights(OptionType.UsersAndPermissions) == Responce.Right.ALLOW &&
                                                    (IsPublishToSharedLocation || OptionsRights.GetRights(OptionType.CustomObjectProperties) == Responce.Right.ALLOW) &&
                                                    OptionsRights.GetRights(OptionType.SharedSearchSets) == Responce.Right.ALLOW &&
                                                    OptionsRights.GetRights(OptionType.SharedFavoriteProperties) == Responce.Right.ALLOW &&
                                                    OptionsRights.GetRights(OptionType.Viewpoints) == Responce.Right.ALLOW
                                                )
                                                : false;
            warningIconElement.gameObject.SetActive(doesWarningIconRelevant);

            // Options panel
            editOptionsHolder.enabled = VisualState == VisualStateEnum.EditingOptions;
            // The panel title carries the source project's name, or an empty name when there are
            // no options or no source project.
            string title = UserText.GetLocalizedString("Select what to import from '{0}'");
            string projectName = Options != null && Options.sourceProject != null ? Options.sourceProject.nameStr : string.Empty;
            titleElement.text = string.Format(title, projectName);

            // Each option row is drawn from its right and from whether Options has it checked.
            Repaint(usersPermissionsElement, usersPermissionsWarningElement, OptionType.UsersAndPermissions);
            Repaint(issueTagsElement, issueTagsWarningElement, OptionType.Tags);
            Repaint(clashSyncSettingsElement, clashSyncSettingsWarningElement, OptionType.ClashSyncSettings);
            Repaint(customObjectsPropertiesElement, customObjectsPropertiesWarningElement, OptionType.CustomObjectProperties);
            Repaint(reportsElement, reportsWarningElement, OptionType.Reports);
            Repaint(sharedIssuePresetsElement, sharedIssuePresetsWarningElement, OptionType.SharedIssueFilters);
            Repaint(sharedSearchSetsElement, sharedSearchSetsWarningElement, OptionType.SharedSearchSets);
            Repaint(sharedFavoritePropertiesElement, sharedFavoritePropertiesWarningElement, OptionType.SharedFavoriteProperties);
            Repaint(stampTemplatesElement, stampTemplatesWarningElement, OptionType.StampTemplates);
            Repaint(viewpointsElement, viewpointsWarningElement, OptionType.Viewpoints);
            Repaint(dashboardsElement, dashboardsWarningElement, OptionType.Dashboards);

            // The custom object properties row is hidden while publishing to a shared location.
            customObjectsPropertiesHolder.SetActive(!IsPublishToSharedLocation);

            // Warning
            RepaintWarningBox();
        }

        /// <summary>
        /// Checkbox state 2 marks a denied option, 1 a checked one and 0 an unchecked one. DENY
        /// wins over the checked flag; for example, ALLOW with the option checked gives 1, and DENY
        /// with it checked gives 2.
        /// </summary>
        void Repaint(MultistateArea5 checkboxElement, MonoBehaviour warningElement, OptionType type)
        {
            Responce.Right right = OptionsRights.GetRights(type);
            checkboxElement.State = right == Responce.Right.DENY ? 2 : (Options != null && Options.IsChecked(type) ? 1 : 0);
            // The warning shows only for partial rights (ALLOW_ONLY_YOURS or ALLOW_ONLY_PUBLIC);
            // DENY shows the disabled checkbox instead.
            warningElement.gameObject.SetActive(right == Responce.Right.ALLOW_ONLY_YOURS || right == Responce.Right.ALLOW_ONLY_PUBLIC);
        }

        /// <summary>
        /// The warning box is open exactly while OptionDescription has text.
        /// </summary>
        void RepaintWarningBox()
        {
            warningHolder.enabled = !string.IsNullOrEmpty(OptionDescription);
            warningElement.text = OptionDescription;
        }

        /// <summary>
        /// Stores the license controller and the starting shared-location flag. The flag goes
        /// straight to the backing field, so no option changes and no repaint fires. Every UI and
        /// picker event is then wired.
        /// </summary>
        public void Initialize(LicensesController licensesController, bool isPublishToSharedLocation)
        {
            this.licensesController = licensesController;
            this._isPublishToSharedLocation = isPublishToSharedLocation;

            doesImportProjectSettingsElement.Area.onPointerClickWasOccurred += (PointerEventData data) => DoesImportProjectSettings = !DoesImportProjectSettings;
            needAuthenticationWarningElement.onPointerClickWasOccurred += (PointerEventData data) =>
                 LicensesHelper.ShowAuthWarning(UserText.ProjectsAuthWarning, null);
            // The picker's load lifecycle maps onto the visual states: started, loaded or failed.
            projectsPicker.OnLoaded += () => VisualState = VisualStateEnum.ProjectListHasLoaded;
            projectsPicker.OnLoadStarted += () => VisualState = VisualStateEnum.LoadingProjectList;
            projectsPicker.OnLoadError += () => VisualState = VisualStateEnum.ProjectListErrorHasOccured;

            // Picking a source project drops the old rights and asks for new ones.
            projectsPicker.OnProjectsSelected += () =>
            {
                OptionsRights = null;
                FireLoadOptionsRequest();
            };

            retryElement.onClick.AddListener(Retry);
            cancelRetryElement.onClick.AddListener(CancelRetry);

            // The edit button and the warning icon both open the options panel, and OK returns to
            // OptionsHaveLoaded, which closes it.
            editOptionsElement.onClick.AddListener(() => VisualState = VisualStateEnum.EditingOptions);
            warningIconElement.onPointerClickWasOccurred += (PointerEventData data) => VisualState = VisualStateEnum.EditingOptions;
            okElement.onClick.AddListener(() => VisualState = VisualStateEnum.OptionsHaveLoaded);

            // One call per option row wires its checkbox click, warning click and tooltip text.
            Initialize(usersPermissionsElement.Area, usersPermissionsWarningElement, usersPermissionsWarningTooltipElement, OptionType.UsersAndPermissions);
            Initialize(issueTagsElement.Area, issueTagsWarningElement, issueTagsWarningTooltipElement, OptionType.Tags);
            Initialize(clashSyncSettingsElement.Area, clashSyncSettingsWarningElement, clashSyncSettingsWarningTooltipElement, OptionType.ClashSyncSettings);
            Initialize(customObjectsPropertiesElement.Area, customObjectsPropertiesWarningElement, customObjectsPropertiesWarningTooltipElement, OptionType.CustomObjectProperties);
            Initialize(reportsElement.Area, reportsWarningElement, reportsWarningTooltipElement, OptionType.Reports);
            Initialize(sharedIssuePresetsElement.Area, sharedIssuePresetsWarningElement, sharedIssuePresetsWarningTooltipElement, OptionType.SharedIssueFilters);
            Initialize(sharedSearchSetsElement.Area, sharedSearchSetsWarningElement, sharedSearchSetsWarningTooltipElement, OptionType.SharedSearchSets);
            Initialize(sharedFavoritePropertiesElement.Area, sharedFavoritePropertiesWarningElement, sharedFavoritePropertiesWarningTooltipElement, OptionType.SharedFavoriteProperties);
            Initialize(stampTemplatesElement.Area, stampTemplatesWarningElement, stampTemplatesWarningTooltipElement, OptionType.StampTemplates);
            Initialize(viewpointsElement.Area, viewpointsWarningElement, viewpointsWarningTooltipElement, OptionType.Viewpoints);
            Initialize(dashboardsElement.Area, dashboardsWarningElement, dashboardsWarningTooltipElement, OptionType.Dashboards);

            // Closing the warning empties the description, which hides the box on the next
            // repaint.
            closeWarningElement.onClick.AddListener(() => OptionDescription = string.Empty);

            // Hides the parent of the viewpoints row; the row is still wired and repainted but is
            // not visible.
            viewpointsElement.transform.parent.gameObject.SetActive(false);

            InitializeHotkeys();
        }

        /// <summary>
        /// Wires one option row. A checkbox click goes to ProccessOptionClick, and a warning click
        /// puts the limited-rights text into OptionDescription. Only Reports and Dashboards have
        /// such a text; other types get an empty string, which leaves the warning box closed.
        /// </summary>
        void Initialize(Area5 checkboxArea, Area5 warningArea, StaticTooltip tooltipElement, OptionType type)
        {
            checkboxArea.onPointerClickWasOccurred += (PointerEventData data) => ProccessOptionClick(type);

            Func<OptionType, string> type2warning = (_type) =>
            {
                switch (_type)
                {
                    case OptionType.Reports: return UserText.SettingsImportReportsLimitedNeedAllRights;
                    case OptionType.Dashboards: return UserText.SettingsImportDashboardsLimitedNeedAllRights;
                    default: return string.Empty;
                }
            };

            Action repaintTooltipStr = () =>
            {
                string text = type2warning(type);
                tooltipElement.SetText(text);
            };

            warningArea.onPointerClickWasOccurred += (PointerEventData data) =>
            {
                OptionDescription = type2warning(type);
            };

            // The tooltip text is set now and set again on every language change, so it follows
            // the current language.
            LocalizationImpl.Instance.OnLanguageWasChanged += repaintTooltipStr;
            repaintTooltipStr();
        }

        /// <summary>
        /// Each appearance starts the panel from None, whatever state it was left in.
        /// </summary>
        public void ViewDidAppear()
        {
            VisualState = VisualStateEnum.None;
        }

        public void ResetModel()
        {
            // The backing fields are reset with no repaint, and a running request is cancelled.
            // Options and shared-location publishing are left as they are.
            _doesImportProjectSettings = false;
            _optionsRights = null;
            OptionsRightsRequest = null;
            _optionsError = string.Empty;
            _optionDescription = string.Empty;
        }

        /// <summary>
        /// Resets only the visual state; model values stay, so pair it with ResetModel for a full
        /// reset.
        /// </summary>
        public void ResetView()
        {
            VisualState = VisualStateEnum.None;
        }

        /// <summary>
        /// Clears any old error and cancels a running request before deciding whether to start a
        /// new one. It stops silently without Options or without a license uuid, leaving the state
        /// where clearing the error put it.
        /// </summary>
        void FireLoadOptionsRequest()
        {
            OptionsError = string.Empty;

            OptionsRightsRequest = null;

            if (Options == null)
                return;

            string sourceServerUuid = licensesController != null ? licensesController.Model.CurrentLicense.uuid : string.Empty;

            if (string.IsNullOrEmpty(sourceServerUuid))
                return;

            // Asks for rights on the source project's reference under the current license.
            // Assigning the loader starts it, and the view then shows the spinner.
            OptionsRightsRequest = new CancelableLoaderWrapper<Responce>(new ImportSettingsForNewProjectRightsLoader(Options.sourceProject.Reference, sourceServerUuid));
            VisualState = VisualStateEnum.LoadingOptions;
        }

        /// <summary>
        /// The request field is emptied first, then the result is handled. A null response counts
        /// as a failure: the error text is set, which moves the state to LoadingOptions, and the
        /// rights are left unchanged. Otherwise the rights are stored and the view moves to
        /// OptionsHaveLoaded.
        /// </summary>
        void HandleOptionsRightsRequestDone(Responce responce)
        {
            OptionsRightsRequest = null;
            bool doesFailed = responce == null;
            OptionsError = doesFailed ? UserText.SettingsTransferFailedToLoadRights : string.Empty;

            if (doesFailed)
                return;

            OptionsRights = responce;
            VisualState = VisualStateEnum.OptionsHaveLoaded;
        }

        /// <summary>
        /// What retry does depends on which failure is showing. A project-list error reloads the
        /// list, a rights error (LoadingOptions with a message) reissues the rights request, and
        /// any other state does nothing.
        /// </summary>
        void Retry()
        {
            if (VisualState == VisualStateEnum.ProjectListErrorHasOccured)
            {
                projectsPicker.LoadProjectList();
                return;
            }

            if (VisualState == VisualStateEnum.LoadingOptions && !string.IsNullOrEmpty(OptionsError))
            {
                FireLoadOptionsRequest();
                return;
            }
        }

        /// <summary>
        /// Cancelling only acts on a rights error; clearing the text returns the view to
        /// ProjectListHasLoaded.
        /// </summary>
        void CancelRetry()
        {
            if (VisualState == VisualStateEnum.LoadingOptions && !string.IsNullOrEmpty(OptionsError))
            {
                OptionsError = string.Empty;
                return;
            }
        }

        /// <summary>
        /// Does nothing without Options. A denied option is not toggled; its explanation goes to
        /// OptionDescription instead, which opens the warning box. For example, a denied Tags
        /// option shows the create-tag rights text. Types with no listed text give an empty string,
        /// so no box is left open.
        /// </summary>
        void ProccessOptionClick(OptionType type)
        {
            if (Options == null)
                return;

            if (OptionsRights.GetRights(type) == Responce.Right.DENY)
            {
                Func<OptionType, string> type2warning = (_type) =>
                {
                    switch (_type)
                    {
                        case OptionType.Tags: return UserText.SettingsTransferImpossibleNeedCreateTagRightsOnProject;
                        case OptionType.SharedIssueFilters: return UserText.SettingsTransferImpossibleNeedManageIssueFiltersRightsOnProject;
                        case OptionType.StampTemplates: return UserText.SettingsTransferImpossibleNeedManageStampTemplatesRightsOnProject;
                        case OptionType.UsersAndPermissions: return UserText.SettingsTransferImpossibleNeedAdminRightsAndSameLicenseOnProject;
                        case OptionType.Dashboards: return UserText.SettingsTransferImpossibleNeedAdminRightsOnProject;
                        default: return string.Empty;
                    }
                };

                OptionDescription = type2warning(type);

                return;
            }

            // Options has no setter here to signal the change, so the repaint is requested
            // explicitly.
            Options.SetOption(type, !Options.IsChecked(type));
            FireRepaintRequest();
        }

        /// <summary>
        /// Escape closes the warning box. The OK button answers both Return and Escape.
        /// </summary>
        public List<TriggerData> Hotkeys { get; private set; }
        void InitializeHotkeys()
        {
            Hotkeys = new List<TriggerData>
            {
                TriggerData.Generate(closeWarningElement, new HotKeyConfig(KeyCode.Escape)),
                TriggerData.Generate(okElement, new HotKeyConfig(KeyCode.Return), new HotKeyConfig(KeyCode.Escape))
            };
        }
    }
}
