/*
 * Drives the single sign-on panel from an SSOSignInModel by toggling serialized UI parts according
 * to the model's view state, its running request type and whether a request is active. Model
 * events only raise a flag, and Tick both advances the model and performs at most one repaint per
 * call, so Tick must be called regularly. Initialize wires the buttons to model requests.
 * Assigning a model shows the panel; clearing it on success or cancel disposes the old model and
 * hides the panel.
 */
using amazon.lib;
using aux;
using System;
using ui.common;
using UnityEngine;

namespace sso
{
    [Serializable]
    public sealed class SSOSignInController
    {
        #region Common
        [Header("Common")]
        [SerializeField] ui.common.Area holder;

        [SerializeField] ui.common.Area backElement;
        [SerializeField] ui.common.Area contentLayout;
        [SerializeField] ui3ElementLayout bottomLayout;

        [SerializeField, Space] Element errorMessageElement;
        #endregion

        #region Info group
        [Header("Info group")]
        [SerializeField] ui.common.Area infoGroup;
        [SerializeField] Element informationElement;
        #endregion

        #region Sing In | Regions group
        [Header("Sing In | Regions group")]
        [SerializeField] ui.common.Area regionsProgress;

        [SerializeField] ui.common.Area signInGroup;

        [SerializeField, Space] RegionsDropdown regionsComboBox;

        [SerializeField, Space] ui.common.Area requestWebBrowserProgress;
        [SerializeField] ui.common.Area requestWebBrowserElement;
        #endregion

        #region Request status group
        [Header("Request status group")]
        [SerializeField] ui.common.Area statusProgressGroup;
        [SerializeField] Element requestStatusElement;

        [SerializeField, Space] ui.common.Area retryProgress;
        [SerializeField] Element retryElement;
        #endregion

        /// <summary>
        /// Set by model change events and consumed in Tick, so a burst of changes costs one
        /// repaint.
        /// </summary>
        bool _needToBeRepainted;
        bool _isVisible;

        void FireRepaintRequest()
        {
            _needToBeRepainted = true;
        }

        bool IsVisible
        {
            get => _isVisible;
            set
            {
                // Skips redundant toggles of the holder area.
                if (_isVisible == value)
                {
                    return;
                }

                _isVisible = value;
                holder.enabled = _isVisible;
            }
        }

        private void Repaint()
        {
            // The panel is visible exactly when a model is assigned.
            IsVisible = Model != null;

            if (IsVisible)
            {
                RepaintElements();
            }
        }

        private void RepaintElements()
        {
            bool showLocationComboBox = Model?.ViewState.Value == SSOSignInModel.ViewStateEnum.SignInPreparation;
            bool showRequestAccessButton = Model?.ViewState.Value == SSOSignInModel.ViewStateEnum.StatusChecking;

            bool showRetryButton = Model?.ViewState.Value == SSOSignInModel.ViewStateEnum.Retry;

            bool isWaitingResponseFromSSO = Model?.RequestType.Value == SSOSignInModel.RequestTypeEnum.WebUrl;
            // The info area and the bottom layout swap roles: in the Retry state the info group is
            // hidden and the bottom layout is no longer ignored.
            bool showLayout = !showRetryButton;

            infoGroup.enabled = showLayout;
            informationElement.enabled = showLocationComboBox || showRequestAccessButton;
            informationElement.Title = Model?.InformationText;

            // The region spinner shows only while the nearest-region lookup runs in the
            // preparation state.
            regionsProgress.enabled = showLocationComboBox && Model?.RequestType.Value == SSOSignInModel.RequestTypeEnum.NearestLicenseRegion && Model?.IsAnyProcessActive == true;

            regionsComboBox.SelectedItem = Model?.LicenseRegion.Value;

            // The sign-in group stays visible during the web URL request, so its button can be
            // shown passive next to a spinner instead of vanishing.
            signInGroup.enabled = showLocationComboBox && (Model?.IsAnyProcessActive == false || isWaitingResponseFromSSO);

            requestWebBrowserProgress.enabled = showLocationComboBox && isWaitingResponseFromSSO && Model?.IsAnyProcessActive == true;
            requestWebBrowserElement.Passive = isWaitingResponseFromSSO && Model?.IsAnyProcessActive == true;

            bool isSignInStatusCheckRequest = Model?.RequestType.Value == SSOSignInModel.RequestTypeEnum.SignInStatus;

            statusProgressGroup.enabled = showRequestAccessButton && isSignInStatusCheckRequest && Model?.IsAnyProcessActive == true;
            requestStatusElement.enabled = showRequestAccessButton;
            // The Continue button is passive while a status check is running.
            requestStatusElement.Passive = Model?.RequestType.Value == SSOSignInModel.RequestTypeEnum.SignInStatus && Model?.IsAnyProcessActive == true;
            requestStatusElement.Title = UserText.GetLocalizedString("Continue");

            errorMessageElement.Title = Model?.ErrorMessage.Value ?? string.Empty;

            bool showRetry = showRetryButton;
            // Retry is shown but passive while a process is still active.
            bool canRetry = showRetry && Model?.IsAnyProcessActive == false;

            retryElement.enabled = showRetry;
            retryElement.Passive = !canRetry;

            retryProgress.enabled = showRetry && Model?.IsAnyProcessActive == true;

            bottomLayout.ignore = showLayout;
            // Layout is refreshed after all toggles so that sizes match the new visibility.
            contentLayout.refreshRect();
        }

        public SSOSignInModel Model
        {
            get => _model;

            set
            {
                // An identical assignment returns early, so the current model is not disposed.
                if (_model == value)
                {
                    return;
                }

                // The outgoing model is unhooked and disposed, which drops its request source, and
                // the region dropdown is collapsed.
                if (_model != null)
                {
                    _model.OnChanged -= FireRepaintRequest;
                    _model.OnCanceled -= OnCanceledHandler;

                    _model.Dispose();

                    regionsComboBox.Expanded = false;
                }

                _model = value;

                if (_model != null)
                {
                    _model.OnChanged += FireRepaintRequest;
                    _model.OnCanceled += OnCanceledHandler;

                    // The region list is loaded from the new model before the first repaint.
                    regionsComboBox.UpdateData(Model.Regions);
                    regionsComboBox.Repaint();
                }

                // A repaint is requested even when the model becomes null, so the panel hides on
                // the next Tick.
                FireRepaintRequest();
            }
        }

        private SSOSignInModel _model;

        event Action<ResultInfo> OnLoggedIn;

        void FireOnLoggedIn(ResultInfo info)
        {
            // Hides first, which disposes the model, then reports the result to the caller.
            HidePanel();
            OnLoggedIn?.Invoke(info);
        }

        public event Action OnBackToPreviouse;

        public void Initialize(Action<ResultInfo> successAction)
        {
            // Region picks are pushed into the model, which then raises its own change event.
            regionsComboBox.OnSelectedItemChanged += () =>
            {
                if (Model != null)
                {
                    Model.LicenseRegion.Value = regionsComboBox.SelectedItem;
                }
            };

            requestWebBrowserElement.clickCallback += () => Model?.RequestSignInUrl();
            retryElement.clickCallback += () => Model?.RequestRetry();
            requestStatusElement.clickCallback += () => Model?.RequestSignInStatus(FireOnLoggedIn);
            backElement.clickCallback += OnCanceledHandler;

            // Replaces, rather than adds to, any earlier success handler.
            OnLoggedIn = successAction;
        }

        void HidePanel()
        {
            Model = null;
        }

        void OnCanceledHandler()
        {
            // Back-navigation listeners run before the model is cleared.
            OnBackToPreviouse?.Invoke();
            HidePanel();
        }

        public void Tick()
        {
            // The model advances before the repaint check, so changes from this tick are drawn in
            // the same call.
            Model?.Tick();

            if (_needToBeRepainted)
            {
                Repaint();
                _needToBeRepainted = false;
            }
        }
    }
}
