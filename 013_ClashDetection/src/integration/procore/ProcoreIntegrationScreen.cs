/*
 * A Unity screen that hosts the Procore integration panel and hands its behaviour to one
 * IProcoreIntegrationScreenMode at a time. Enter and Exit rebuild the mode through UpdateMode. A
 * visible screen gets EditMode when the integration is already active and ConnectMode otherwise; a
 * hidden one gets HiddenMode. Modes ask to close through OnHideNeeded, which is handled like the
 * cancel button and Escape hotkey: the feature state is reverted and OnClosedByInternalUserActions
 * is raised. The header is a format supplied by the mode, filled with the loaded project's title
 * and refreshed on language and project changes.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Collections.Generic;
using ui5;
using ralveto;
using input2;
using aux;
using services;
using loader;
using integration.procore.subviews;
using application.logic;
using iGUI;
using Daltalia.Localization;

namespace integration.procore
{
    public class ProcoreIntegrationScreen : Screen5, IToggleConsumer
    {
        public static ProcoreIntegrationScreen Instance => Singleton<ProcoreIntegrationScreen>.Instance;
        [Header("Core")]
        [SerializeField] private Canvas canvas;

        [Header("Header Bar")]
        [SerializeField] private ZText contentTitleLabel;
        [SerializeField] private Button cancelBtn;

        [Header("Components")]
        [SerializeField] private OrganizationsBlock organization;
        [SerializeField] private ProjectsBlock project;
        [SerializeField] private ModesBlock modes;
        [SerializeField] private ConnectBlock connect;
        [SerializeField] private SuccessBlock success;

        /// <summary>
        /// Null until the first Enter or Exit.
        /// </summary>
        private IProcoreIntegrationScreenMode currentMode;
        List<TriggerData> triggers;

        public event Action OnClosedByInternalUserActions;

        protected override void Awake()
        {
            base.Awake();

            forceHideOnStart = false;
        }

        protected override void Start()
        {
            base.Start();

            organization.comboBox.SetDefaultButtonText(UserText.SelectProcoreOrganization, true);
            project.comboBox.SetDefaultButtonText(UserText.SelectProcoreProject, true);

            // Both project events end in the one-argument HandleProjectChanged, which refreshes
            // the title.
            LoadedProject.OnProjectWasChanged += HandleProjectChanged;
            LoadedProject.OnProjectPropertiesWereChanged += HandleProjectChanged;

            LocalizationImpl.Instance.OnLanguageWasChanged += RefreshTitleLabel;
            RefreshTitleLabel();

            cancelBtn.onClick.AddListener(HandleCancelBtnClick);


            // Input init 
            LSingleton<Input2>.Instance.RegisterMainLogic(this);

            // Escape is bound to the cancel button; Consume feeds input to these triggers.
            triggers = new List<TriggerData>()
            {
                TriggerData.Generate(cancelBtn, new HotKeyConfig(KeyCode.Escape))
            };
        }

        public void Show()
        {
            Enter();
        }

        /// <summary>
        /// Enters first if the screen is hidden, so that a mode matching the current integration
        /// state exists. It then unchecks documents, shows the action button and presses it. In
        /// EditMode with documents previously on, this leads to the documents-disable confirmation.
        /// </summary>
        public void DisableProcoreCDEIntegration()
        {
            if(!IsVisible)
            {
                Enter();
            }

            modes.documentsCheck.SetState(false);
            connect.SetIdle();
            currentMode.ImitateActionBtnClick();
        }

        /// <summary>
        /// HiddenMode has no OnHideNeeded event, so only the visible modes are wired to close the
        /// screen.
        /// </summary>
        private IProcoreIntegrationScreenMode CreateMode(bool visible)
        {
            if (visible)
            {
                if (GlobalObservers.isProcoreIntegrationActive.Value)
                {
                    var mode = new EditMode(organization, project, modes, connect, success);
                    mode.OnHideNeeded += Mode_HideNeeded;
                    return mode;
                }
                else
                {
                    var mode = new ConnectMode(organization, project, modes, connect, success);
                    mode.OnHideNeeded += Mode_HideNeeded;
                    return mode;
                }
            }
            else
            {
                return new HiddenMode(organization, project, modes, connect, success);
            }
        }

        private void RefreshTitleLabel()
        {
            // The label is cleared if the mode gives no format, as HiddenMode does, or if there is
            // no loaded project or title.
            string fmt = currentMode?.GetTitleFormat();
            if (!string.IsNullOrEmpty(fmt) && LoadedProject.Instance != null && !string.IsNullOrEmpty(LoadedProject.Instance.Title))
            {
                contentTitleLabel.text = string.Format(fmt, LoadedProject.Instance.Title);
            }
            else
            {
                contentTitleLabel.text = string.Empty;
            }
        }

        private void HandleProjectChanged(Project from, Project to)
        {
            HandleProjectChanged(to);
        }

        /// <summary>
        /// A null new project leaves the current title in place.
        /// </summary>
        private void HandleProjectChanged(Project proj)
        {
            if (proj != null)
            {
                RefreshTitleLabel();
            }
        }

        private void HandleCancelBtnClick()
        {
            CloseByInternalUserActions();
        }

        private void Mode_HideNeeded()
        {
            CloseByInternalUserActions();
        }

        /// <summary>
        /// Reverts the feature state before notifying listeners.
        /// </summary>
        private void CloseByInternalUserActions()
        {
            Singleton<FeaturesController>.Instance.RevertState();

            OnClosedByInternalUserActions?.Invoke();
        }

        /// <summary>
        /// IsMinimized is cleared before CurrentState is set. When the state change reaches
        /// ProcoreIntegrationScreenLogic, it compares the target with !IsMinimized and therefore
        /// finds the screen already visible.
        /// </summary>
        public void Enter()
        {
            IsMinimized = false;

            Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.PROCORE_INTEGRATION_SCREEN;
            UpdateMode(true);
        }

        public void Exit()
        {
            IsMinimized = true;

            UpdateMode(false);
        }

        /// <summary>
        /// The old mode is deactivated before the new one is built, so handlers on the shared
        /// blocks never stack. Each call creates a fresh mode, so re-entering in ConnectMode starts
        /// the login again.
        /// </summary>
        private void UpdateMode(bool isVisible)
        {
            currentMode?.Deactivate();
            currentMode = CreateMode(isVisible);
            currentMode.Activate();

            RefreshTitleLabel();
        }

        protected override void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
        {

        }

        #region IConsumer
        public void Consume(IReusableData inputData)
        {
            Strategy.Consume(inputData, triggers);
        }

        public void Fill(Input2Log log)
        {
            log.Add("IntegrationScreen");
            TriggerData.Fill(log, triggers, true);
        }

        /// <summary>
        /// The screen takes input only while it is visible.
        /// </summary>
        bool IToggleConsumer.IsActive => IsVisible;
        #endregion
    }
}
