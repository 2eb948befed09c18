/*
 * Drives the integration screen's blocks through linking the loaded project to Procore: log in,
 * load organizations, load the chosen organization's projects, pick modules, then send the attach
 * request. Each step's callback starts the next one. A successful login loads organizations,
 * choosing an organization (or having exactly one) loads its projects, and choosing a project (or
 * having exactly one) shows the module checkboxes and the connect button. Only one load is tracked
 * at a time, in currentRequestHandler, and starting a new load cancels the pending one. Activate
 * and Deactivate must be paired because together they add and remove every UI and locale handler.
 */
using System;
using ui.profile;
using System.Collections.Generic;
using UnityEngine;
using amazon.lib;
using static amazon.lib.Procore;
using ralveto;
using aux;
using loader;
using services;
using integration.procore.subviews;
using application.logic;
using Daltalia.Localization;
using Project = amazon.lib.Procore.Project;

namespace integration.procore
{
    public class ConnectMode : IProcoreIntegrationScreenMode
    {
        /// <summary>
        /// The screen passes these same five block instances to every mode it creates, so whatever
        /// state one mode leaves on them is what the next mode starts from.
        /// </summary>
        private OrganizationsBlock organization;
        private ProjectsBlock project;
        private ModesBlock modes;
        private ConnectBlock connect;
        private SuccessBlock success;

        /// <summary>
        /// The organizations or projects load still in flight, or null. It is cleared when a load
        /// finishes and cancelled before a new load or on Deactivate. The attach request is not
        /// tracked here.
        /// </summary>
        private ICancelable currentRequestHandler;

        /// <summary>
        /// Raised when login fails or when the success block's continue button is pressed.
        /// Deactivate drops all subscribers.
        /// </summary>
        public event Action OnHideNeeded;

        public ConnectMode(OrganizationsBlock organization, ProjectsBlock project, ModesBlock modes, ConnectBlock connect, SuccessBlock success)
        {
            this.organization = organization;
            this.project = project;
            this.modes = modes;
            this.connect = connect;
            this.success = success;
        }

        /// <summary>
        /// The screen fills this format with the loaded project's title through string.Format.
        /// </summary>
        public string GetTitleFormat()
        {
            return UserText.ConnectProjectToProcore;
        }

        /// <summary>
        /// The connect and retry buttons share one handler, so a retry repeats the whole attach
        /// request with the current selections.
        /// </summary>
        public void Activate()
        {
            connect.connectBtn.onClick.AddListener(HandleActionBtnClick);
            connect.retryBtn.onClick.AddListener(HandleActionBtnClick);
            success.continueBtn.onClick.AddListener(DispatchHideNeeded);
            modes.coordinationIssueCheck.clickCallback += HandleCoordinationIssueCheckClick;
            modes.documentsCheck.clickCallback += HandleDocumentsCheckClick;

            // Prepare default state
            modes.coordinationIssueCheck.SetState(true);
            modes.documentsCheck.SetState(true);
            project.SetHidden();
            modes.SetHidden();
            connect.SetHidden();
            success.SetHidden();
            success.SetHidden();

            // Subscribing and then refreshing once gives the button the current language's text
            // immediately.
            LocalizationImpl.Instance.OnLanguageWasChanged += RefreshLocale;
            RefreshLocale();

            // Request login to Procore
            // If succeeded - start load organizations right away
            // If failed, simulate cancel button click
            IntegrationLoginWindow.Instance.LoginToProcore(HandleLoginAttemptDone, false);
        }

        /// <summary>
        /// Clearing OnHideNeeded detaches the screen from this instance. The screen builds a fresh
        /// mode on every Enter or Exit instead of reusing one.
        /// </summary>
        public void Deactivate()
        {
            connect.connectBtn.onClick.RemoveListener(HandleActionBtnClick);
            connect.retryBtn.onClick.RemoveListener(HandleActionBtnClick);
            success.continueBtn.onClick.RemoveListener(DispatchHideNeeded);
            modes.coordinationIssueCheck.clickCallback -= HandleCoordinationIssueCheckClick;
            modes.documentsCheck.clickCallback -= HandleDocumentsCheckClick;

            LocalizationImpl.Instance.OnLanguageWasChanged -= RefreshLocale;
            OnHideNeeded = null;

            // Cancels an organizations or projects load still running when the mode is switched
            // away.
            if (currentRequestHandler != null)
            {
                currentRequestHandler.Cancel();
                currentRequestHandler = null;
            }
        }

        /// <summary>
        /// Lets the screen trigger the connect action from code, as DisableProcoreCDEIntegration
        /// does.
        /// </summary>
        public void ImitateActionBtnClick()
        {
            HandleActionBtnClick();
        }

        #region Locale
        private void RefreshLocale()
        {
            connect.connectBtnText.text = UserText.ConnectToProcore;
        }
        #endregion

        #region Connect
        /// <summary>
        /// Nothing happens without attach permission. It reads the selected company and project
        /// from the comboboxes, which assumes both are chosen; the connect button only becomes idle
        /// after a project is selected. The attach request is sent only when at least one module
        /// checkbox is on, and its outcome arrives in HandleAttachRequestDone.
        /// </summary>
        private void HandleActionBtnClick()
        {
            if (GlobalObservers.canAttachProjectToProcore.Value)
            {
                modes.SetPassive();
                connect.SetLoading();

                Company selectedCompany = organization.comboBox.SelectedItem.organization;
                Project selectedProject = project.comboBox.SelectedItem.project;
                bool isRFIModeActive = modes.coordinationIssueCheck.IsOn;
                bool isCDEModeActive = modes.documentsCheck.IsOn;

                if (isRFIModeActive || isCDEModeActive)
                {
                    ProcoreHelper.RequestAttachProject(selectedCompany, selectedProject, isRFIModeActive, isCDEModeActive, HandleAttachRequestDone);
                }
            }
        }
        #endregion

        #region Login
        /// <summary>
        /// A failed or refused login closes the screen through the same event the success continue
        /// button uses.
        /// </summary>
        private void HandleLoginAttemptDone(bool isLoggedIn)
        {
            if (isLoggedIn)
            {
                LoadOrganizations();
            }
            else
            {
                DispatchHideNeeded();
            }
        }
        #endregion

        #region Load Organizations
        /// <summary>
        /// Any pending load is cancelled first so that an older response cannot overwrite the new
        /// one.
        /// </summary>
        private void LoadOrganizations()
        {
            if (currentRequestHandler != null)
            {
                currentRequestHandler.Cancel();
                currentRequestHandler = null;
            }

            // Removing the handler before loading stops a repeated load from adding a second
            // subscription. It also keeps a selection made during loading from starting a project
            // load.
            organization.comboBox.OnUserSelectedItem -= HandleOrganizationSelected;

            ProcoreOrganizationsLoader rawLoader = new ProcoreOrganizationsLoader();
            // The wrapper supplies the ICancelable stored in currentRequestHandler.
            CancelableLoaderWrapper<LoadResult<List<Company>>> loader = new CancelableLoaderWrapper<LoadResult<List<Company>>>(rawLoader);
            currentRequestHandler = loader;
            loader.Load(HandleOrganizationsLoadDone);

            organization.SetLoading();
        }

        /// <summary>
        /// There are three outcomes: a failed request shows the load error; a null or empty list
        /// shows a warning that includes the account email; otherwise the combobox is filled. With
        /// exactly one company, projects load at once, which relies on that sole entry being the
        /// combobox's SelectedItem because LoadProjects reads it. With two or more, the user must
        /// pick one.
        /// </summary>
        private void HandleOrganizationsLoadDone(LoadResult<List<Company>> loadResult)
        {
            if (!loadResult.Result.IsOk)
            {
                organization.errorLabel.text = UserText.FailedProcoreOrganizationLoading;
                organization.SetError();
            }
            else
            {
                List<Company> companies = loadResult.Data;
                if (companies == null || companies.Count == 0)
                {
                    organization.errorLabel.text = string.Format(UserText.NoProcoreOrganizationsWarning, Singleton<AccountController>.Instance.UserEmail);
                    organization.SetError();
                }
                else
                {
                    List<OrganizationWrapper> wrappedData = companies.ConvertAll((x) => new OrganizationWrapper(x));
                    organization.comboBox.Refresh(wrappedData);
                    organization.SetIdle();

                    if (wrappedData.Count == 1)
                    {
                        HandleOrganizationSelected();
                    }
                    else
                    {
                        organization.comboBox.OnUserSelectedItem += HandleOrganizationSelected;
                    }
                }
            }

            // Cleared after the response so that a later cancel is not sent to a finished loader.
            currentRequestHandler = null;
        }

        private void HandleOrganizationSelected()
        {
            LoadProjects();
        }
        #endregion

        #region Load Projects
        /// <summary>
        /// Switching organization while projects are still loading cancels the earlier projects
        /// load here. Modes and connect are hidden because any previous project choice no longer
        /// applies.
        /// </summary>
        private void LoadProjects()
        {
            if (currentRequestHandler != null)
            {
                currentRequestHandler.Cancel();
                currentRequestHandler = null;
            }

            modes.SetHidden();
            connect.SetHidden();

            // Unsubscribed for the same reason as in LoadOrganizations, so a reload never stacks
            // handlers.
            project.comboBox.OnUserSelectedItem -= HandleProjectSelected;

            // The loader is bound to whichever organization is selected now.
            ProcoreProjectsLoader rawLoader = new ProcoreProjectsLoader(organization.comboBox.SelectedItem.organization);
            CancelableLoaderWrapper<LoadResult<List<Project>>> loader = new CancelableLoaderWrapper<LoadResult<List<Project>>>(rawLoader);
            currentRequestHandler = loader;
            loader.Load(HandleProjectsLoadDone);

            project.SetLoading();
        }

        /// <summary>
        /// On failure, or when there are no projects, the organization selection is cleared so that
        /// the user picks again.
        /// </summary>
        private void HandleProjectsLoadDone(LoadResult<List<Project>> loadResult)
        {
            if (!loadResult.Result.IsOk)
            {
                project.errorLabel.text = UserText.FailedProcoreProjectLoading;
                project.SetError();
                organization.comboBox.DeselectItem();
            }
            else
            {
                List<Project> projects = loadResult.Data;
                List<ProjectWrapper> wrappedData;
                // As with organizations, a null project list is handled like an empty one.
                if (projects == null || projects.Count == 0)
                {
                    project.errorLabel.text = UserText.NoProcoreProjectWarning;
                    project.SetError();

                    // An empty list is still passed to Refresh so that projects from a previously
                    // chosen organization disappear.
                    wrappedData = new List<ProjectWrapper>();
                    organization.comboBox.DeselectItem();
                }
                else
                {
                    wrappedData = projects.ConvertAll((x) => new ProjectWrapper(x));

                    // With exactly one project, the modes and connect blocks are shown at once.
                    // Unlike the organization path, this happens before the combobox is refreshed.
                    if (wrappedData.Count == 1)
                    {
                        HandleProjectSelected();
                    }
                    else
                    {
                        project.comboBox.OnUserSelectedItem += HandleProjectSelected;
                    }
                }

                // Runs for both the empty and non-empty lists, leaving the project block idle even
                // after SetError was called above.
                project.comboBox.Refresh(wrappedData);
                project.SetIdle();
            }

            currentRequestHandler = null;
        }

        /// <summary>
        /// Shows the connect button without checking the checkboxes. Later toggles go through
        /// RefreshConnectVisibility.
        /// </summary>
        private void HandleProjectSelected()
        {
            modes.SetIdle();
            connect.SetIdle();
        }
        #endregion

        #region Service events
        /// <summary>
        /// On success, every other block is hidden and only the success block remains; its continue
        /// button raises OnHideNeeded. On failure, the modes become editable again and the connect
        /// block shows the error with its retry button.
        /// </summary>
        private void HandleAttachRequestDone(ResultInfo info)
        {
            if (info.IsOk)
            {
                // Start passive state interim to success state
                project.SetHidden();
                organization.SetHidden();
                modes.SetHidden();
                connect.SetHidden();

                // Success
                success.SetIdle();
            }
            else
            {
                // See fail info
                modes.SetIdle();
                connect.SetError();
                connect.errorLabel.text = GetAttachErrorText(info);
            }
        }

        /// <summary>
        /// A PermissionDenied result gets the admin-rights message. Any other result gets a reason
        /// from SkipContextBase.GetReason. Either text fills the same failure format.
        /// </summary>
        private string GetAttachErrorText(ResultInfo info)
        {
            string errorTextFormat = UserText.FailedToConnectProcoreProjectFormat;

            if (info.res == Result.PermissionDenied)
            {
                return string.Format(errorTextFormat, UserText.YouMustHaveAdminRightsOnTargetProcoreProject);
            }

            return string.Format(errorTextFormat,  // General Procore Connection Failure
                SkipContextBase.GetReason(info, ProcoreHelper.GetCde().nn.ProviderReadable()));
        }

        /// <summary>
        /// The handler flips the checkbox from its current IsOn value itself, then recomputes
        /// whether connecting is possible.
        /// </summary>
        private void HandleCoordinationIssueCheckClick()
        {
            modes.coordinationIssueCheck.SetState(!modes.coordinationIssueCheck.IsOn);
            RefreshConnectVisibility();
        }

        private void HandleDocumentsCheckClick()
        {
            modes.documentsCheck.SetState(!modes.documentsCheck.IsOn);
            RefreshConnectVisibility();
        }
        #endregion

        #region Inner
        /// <summary>
        /// Connect is offered only while at least one module is checked. For example, unchecking
        /// both hides the button, so an attach with no modules cannot be requested.
        /// </summary>
        private void RefreshConnectVisibility()
        {
            if (modes.coordinationIssueCheck.IsOn || modes.documentsCheck.IsOn)
            {
                connect.SetIdle();
            }
            else
            {
                connect.SetHidden();
            }
        }
        #endregion

        /// <summary>
        /// The null check covers the case where nothing is subscribed, such as after Deactivate.
        /// </summary>
        private void DispatchHideNeeded()
        {
            if(OnHideNeeded != null)
            {
                OnHideNeeded.Invoke();
            }
        }
    }
}
