/*
 * List entry for the Autodesk BIM 360 integration: it shows a connect panel while the integration
 * is off and a panel with hub and project titles and a disconnect button while it is on. Init
 * subscribes Refresh to three global observers and wires the buttons, so Init must run before
 * changes are reflected. Disconnecting asks for confirmation, then switches the enabled panel
 * between its buttons, loading and error blocks as the detach request runs.
 */
using UnityEngine;
using ui5;
using aux;
using System;

namespace integration.forge
{
    [Serializable]
    public class ForgeListSubview : IIntegrationListScreenSubview
    {
        [SerializeField] RectTransform _container;
        public RectTransform container { get { return _container; } }

        [Header("Disabled")]
        [SerializeField] GameObject disabledContainer;
        [SerializeField] UnityEngine.UI.Button connectButton;
        [SerializeField] ZText descriptionLabel;
        [Header("Enabled")]
        [SerializeField] GameObject enabledContainer;
        [SerializeField] UnityEngine.UI.Button disconnectButton;
        [SerializeField] UnityEngine.UI.Button retryDisconnectButton;
        [SerializeField] ZText hubTitleLabel;
        [SerializeField] ZText projectTitleLabel;
        [SerializeField] GameObject buttonsBlock;
        [SerializeField] GameObject errorBlock;
        [SerializeField] GameObject loadingBlock;
        [SerializeField] ZText errorLabel;
        [SerializeField] RawImageAnimation loadingAnim;

        /// <summary>
        /// RectTransform of the disconnect button, cached in Init and returned to callers that
        /// simulate a click.
        /// </summary>
        RectTransform disconnectBtnHolder;

        public bool IsIntegrationActive { get { return GlobalObservers.isForgeIntegrationActive.Value; } }
        public string IntegrationSortingLabel { get { return "Autodesk BIM 360"; } }

        public void Init()
        {
            GlobalObservers.isForgeIntegrationActive.OnChanged += (isActive) => Refresh();
            GlobalObservers.canAttachProjectToForge.OnChanged += (can) => Refresh();
            GlobalObservers.canDetachProjectFromForge.OnChanged += (can) => Refresh();

            connectButton.onClick.AddListener(OnConnectBtnClick);
            disconnectButton.onClick.AddListener(OnDisconnectBtnClick);
            retryDisconnectButton.onClick.AddListener(OnDisconnectBtnClick);

            disconnectBtnHolder = disconnectButton.GetComponent<RectTransform>();
        }

        public void Refresh()
        {
            disabledContainer.SetActive(!IsIntegrationActive);
            enabledContainer.SetActive(IsIntegrationActive);

            if (IsIntegrationActive)
            {
                // Each refresh while active resets the enabled panel to its buttons state, which
                // also clears a previous detach error.
                SetDisconnectable();

                UIHelper.SetPassive(disconnectButton, !GlobalObservers.canDetachProjectFromForge.Value);

                hubTitleLabel.text = ForgeHelper.ForgeHubTitle;
                projectTitleLabel.text = ForgeHelper.ForgeProjectTitle;
            }
            else
            {
                UIHelper.SetPassive(connectButton, !GlobalObservers.canAttachProjectToForge.Value);

                descriptionLabel.text = UserText.ForgeDescription;
            }
        }

        /// <summary>
        /// Runs the same confirmation flow as a real click and returns the button's RectTransform,
        /// which is null if Init has not run.
        /// </summary>
        public RectTransform ImitateOnDisconnectClick()
        {
            OnDisconnectBtnClick();

            return disconnectBtnHolder;
        }

        void OnConnectBtnClick()
        {
            Singleton<ForgeIntegrationScreen>.Instance.Show();
        }

        void OnDisconnectBtnClick()
        {
            MessageBoxPopup.Instance.ShowConfirmation(UserText.DisconnectForgeIntegrationWarning, UserText.Disconnect, UserText.Cancel, OnDisconnectConfirmAttemptDone);
        }

        void OnDisconnectConfirmAttemptDone(bool isConfirmed)
        {
            if (isConfirmed)
            {
                // The loading block is shown before the request starts so a quick reply still
                // replaces it.
                SetDisconnecting();

                ForgeHelper.RequestDetachProject(OnDetachProjectRequestDone);
            }
        }

        void OnDetachProjectRequestDone(amazon.lib.ResultInfo info)
        {
            // Refresh redraws from the observers' current values, switching panels if the
            // integration has become inactive.
            if (info.IsOk)
            {
                Refresh();
            }
            else
            {
                // The error text is set before the error block is shown; retrying goes through
                // OnDisconnectBtnClick again.
                errorLabel.text = UserText.FailedToDisconnectForgeProject;

                SetError();
            }
        }

        /// <summary>
        /// Each of the three Set methods turns on exactly one of the buttons, loading and error
        /// blocks and runs the animation only while loading.
        /// </summary>
        void SetDisconnectable()
        {
            buttonsBlock.SetActive(true);

            loadingBlock.SetActive(false);
            errorBlock.SetActive(false);

            loadingAnim.Stop();
        }

        void SetDisconnecting()
        {
            buttonsBlock.SetActive(false);

            loadingBlock.SetActive(true);
            errorBlock.SetActive(false);

            loadingAnim.Play();
        }

        void SetError()
        {
            buttonsBlock.SetActive(false);

            loadingBlock.SetActive(false);
            errorBlock.SetActive(true);

            loadingAnim.Stop();
        }
    }
}
