/*
 * Lets the user change which Procore modules, coordination issues and documents, are enabled for a
 * project that is already linked. Activate shows placeholder organization and project names in
 * locked comboboxes, records the current module states, and sets the checkboxes to match them. The
 * Apply button appears only while the checkboxes differ from those recorded states. Pressing it
 * asks for confirmation when a module is being turned off, then sends the change request. A
 * successful change, the success continue button, or any change of the global integration-active
 * flag raises OnHideNeeded.
 */
using System;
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

namespace integration.procore
{
    public class EditMode : IProcoreIntegrationScreenMode
    {
        private OrganizationsBlock organization;
        private ProjectsBlock project;
        private ModesBlock modes;
        private ConnectBlock connect;
        private SuccessBlock success;

        /// <summary>
        /// The module states captured at Activate. They are the baseline for both Apply visibility
        /// and the disable warnings.
        /// </summary>
        private bool wasIssuesEnabled;
        private bool wasCDEEnabled;

        public event Action OnHideNeeded;

        public EditMode(OrganizationsBlock organization, ProjectsBlock project, ModesBlock modes, ConnectBlock connect, SuccessBlock success)
        {
            this.organization = organization;
            this.project = project;
            this.modes = modes;
            this.connect = connect;
            this.success = success;
        }

        public string GetTitleFormat()
        {
            return UserText.EditProjectProcoreModules;
        }

        public void Activate()
        {
            connect.connectBtn.onClick.AddListener(HandleActionBtnClick);
            connect.retryBtn.onClick.AddListener(HandleActionBtnClick);
            success.continueBtn.onClick.AddListener(DispatchHideNeeded);
            modes.coordinationIssueCheck.clickCallback += HandleCoordinationIssueCheckClick;
            modes.documentsCheck.clickCallback += HandleDocumentsCheckClick;
            // Any flip of the integration-active flag closes this mode, because the screen would
            // then need ConnectMode instead.
            GlobalObservers.isProcoreIntegrationActive.OnChanged += HandleIntegrationActiveChanged;

            LocalizationImpl.Instance.OnLanguageWasChanged += RefreshLocale;
            RefreshLocale();

            // Just fill dummies
            organization.comboBox.Refresh(new List<OrganizationWrapper> { new OrganizationWrapper(ProcoreHelper.ProcoreOrganizationTitle) });
            project.comboBox.Refresh(new List<ProjectWrapper> { new ProjectWrapper(ProcoreHelper.ProcoreProjectTitle) });
            organization.comboBox.Interactable = false;
            project.comboBox.Interactable = false;

            // Prepare default state
            wasIssuesEnabled = ProcoreHelper.IsRFIIntegrationActive;
            wasCDEEnabled = ProcoreHelper.IsCDEIntegrationActive;
            modes.coordinationIssueCheck.SetState(wasIssuesEnabled);
            modes.documentsCheck.SetState(wasCDEEnabled);
            organization.SetIdle();
            project.SetIdle();
            modes.SetIdle();
            connect.SetHidden();
            success.SetHidden();
        }

        public void Deactivate()
        {
            connect.connectBtn.onClick.RemoveListener(HandleActionBtnClick);
            connect.retryBtn.onClick.RemoveListener(HandleActionBtnClick);
            success.continueBtn.onClick.RemoveListener(DispatchHideNeeded);
            modes.coordinationIssueCheck.clickCallback -= HandleCoordinationIssueCheckClick;
            modes.documentsCheck.clickCallback -= HandleDocumentsCheckClick;
            GlobalObservers.isProcoreIntegrationActive.OnChanged -= HandleIntegrationActiveChanged;

            LocalizationImpl.Instance.OnLanguageWasChanged -= RefreshLocale;

            OnHideNeeded = null;
        }

        public void ImitateActionBtnClick()
        {
            HandleActionBtnClick();
        }

        #region Locale
        private void RefreshLocale()
        {
            connect.connectBtnText.text = UserText.Apply;
        }
        #endregion

        #region Edit
        /// <summary>
        /// Editing needs both detach and attach permission. A module counts as disabled only if it
        /// was on and is now off; turning a module on needs no warning. For example, if issues were
        /// on and documents off, and the user unchecks issues and checks documents, only the RFI
        /// warning is shown.
        /// </summary>
        private void HandleActionBtnClick()
        {
            if (!GlobalObservers.canDetachProjectFromProcore.Value || !GlobalObservers.canAttachProjectToProcore.Value)
            {
                return;
            }

            bool isIssuesDisabled = wasIssuesEnabled && !modes.coordinationIssueCheck.IsOn;
            bool isCDEDisabled = wasCDEEnabled && !modes.documentsCheck.IsOn;
            string confirmText = null;
            if (isIssuesDisabled && isCDEDisabled)
            {
                confirmText = UserText.DisableProcoreIntegrationFullyWarning;
            }
            else if (isIssuesDisabled)
            {
                confirmText = UserText.DisableProcoreRFICheckWarning;
            }
            else if (isCDEDisabled)
            {
                confirmText = UserText.DisableProcoreCDECheckWarning;
            }

            // With no warning, the change proceeds as if confirmed.
            if (string.IsNullOrEmpty(confirmText))
            {
                HandleConfirmDone(true);
            }
            else
            {
                MessageBoxPopup.Instance.ShowConfirmation(
                    confirmText,
                     UserText.OK, UserText.Cancel,
                      HandleConfirmDone);
            }
        }

        /// <summary>
        /// A declined confirmation leaves everything unchanged. The request sends the full desired
        /// state of both modules, not just the ones that changed.
        /// </summary>
        private void HandleConfirmDone(bool isConfirmed)
        {
            if (isConfirmed)
            {
                modes.SetPassive();
                connect.SetLoading();

                ProcoreHelper.RequestChangeIntegrations(modes.coordinationIssueCheck.IsOn, modes.documentsCheck.IsOn, HandleEditRequestDone);
            }
        }

        /// <summary>
        /// On success, the blocks are hidden and the screen is asked to close directly, without the
        /// success block. On failure, a fixed error text is shown and the checkboxes stay as the
        /// user left them.
        /// </summary>
        private void HandleEditRequestDone(ResultInfo info)
        {
            if (info.IsOk)
            {
                // Start passive state interim to success state
                project.SetHidden();
                organization.SetHidden();
                modes.SetHidden();
                connect.SetHidden();

                // Success - hide EditMode
                DispatchHideNeeded();

            }
            else
            {
                // See fail info
                modes.SetIdle();
                connect.SetError();
                connect.errorLabel.text = UserText.FailedToEditProcoreModules;
            }
        }

        private void HandleCoordinationIssueCheckClick()
        {
            modes.coordinationIssueCheck.SetState(!modes.coordinationIssueCheck.IsOn);
            RefreshApplyVisibility();
        }

        private void HandleDocumentsCheckClick()
        {
            modes.documentsCheck.SetState(!modes.documentsCheck.IsOn);
            RefreshApplyVisibility();
        }
        #endregion

        /// <summary>
        /// Apply is visible only while some checkbox differs from its recorded state. If both
        /// modules were on, unchecking documents shows Apply and checking it again hides Apply.
        /// </summary>
        private void RefreshApplyVisibility()
        {
            if (wasCDEEnabled != modes.documentsCheck.IsOn || wasIssuesEnabled != modes.coordinationIssueCheck.IsOn)
            {
                connect.SetIdle();
            }
            else
            {
                connect.SetHidden();
            }
        }

        /// <summary>
        /// The new value is ignored; every change closes the mode.
        /// </summary>
        private void HandleIntegrationActiveChanged(bool value)
        {
            // If, for some reason, integration become disabled - hide
            DispatchHideNeeded();
        }

        private void DispatchHideNeeded()
        {
            if (OnHideNeeded != null)
            {
                OnHideNeeded.Invoke();
            }
        }
    }
}
