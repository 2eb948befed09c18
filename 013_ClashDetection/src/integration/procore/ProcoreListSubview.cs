/*
 * Row in an integrations list that shows the loaded project's Procore link and lets the user
 * connect, edit or disconnect it. Refresh picks the disabled view (connect button, description) or
 * the enabled view (organization, project, modules, edit, disconnect) from the global
 * Procore-active flag. It also greys out any button the attach and detach permissions forbid.
 * Disconnecting asks for confirmation with a warning that matches the active modules, then shows
 * loading until the detach request answers with a refresh or an error. Init must run once before
 * use, because it wires the buttons and the permission observers.
 */
using amazon.lib;
using aux;
using input2;
using UnityEngine;
using UnityEngine.UI;

namespace integration.procore
{
  [System.Serializable]
  public class ProcoreListSubview : IIntegrationListScreenSubview
  {
    // subviews
    [SerializeField]
    private RectTransform _container;

    // disabled
    [Header("Disabled")]
    [SerializeField]
    private GameObject disabledContainer;
    [SerializeField]
    private Button connectButton;
    [SerializeField]
    private ZText descriptionLabel;

    // enabled
    [Header("Enabled")]
    [SerializeField]
    private GameObject enabledContainer;
    [SerializeField]
    private Button editButton;
    [SerializeField]
    private Button disconnectButton;
    [SerializeField]
    private Button retryDisconnectButton;
    [SerializeField]
    private ZText organizationTitleLabel;
    [SerializeField]
    private ZText projectTitleLabel;
    [SerializeField]
    private ZText enabledModulesLabel;
    [SerializeField]
    private GameObject buttonsBlock;
    [SerializeField]
    private GameObject errorBlock;
    [SerializeField]
    private GameObject loadingBlock;
    [SerializeField]
    private ZText errorLabel;
    [SerializeField]
    private ui5.RawImageAnimation loadingAnim;

    // props
    public RectTransform container { get { return _container; } }

    /// <summary>
    /// Read from the global observer on every access, so Refresh uses the current flag.
    /// </summary>
    public bool IsIntegrationActive { get { return GlobalObservers.isProcoreIntegrationActive.Value; } }

    public string IntegrationSortingLabel => ProcoreHelper.GetCde().nn.ProviderReadable();

    // service methods
    public void Init()
    {
      // A change to either permission redraws the row.
      GlobalObservers.canAttachProjectToProcore.OnChanged += (can) => { Refresh(); };
      GlobalObservers.canDetachProjectFromProcore.OnChanged += (can) => { Refresh(); };

      connectButton.onClick.AddListener(OnConnectBtnClick);
      // Edit opens the same Procore screen as connect.
      editButton.onClick.AddListener(OnConnectBtnClick);
      disconnectButton.onClick.AddListener(OnDisconnectBtnClick);
      // Retry repeats the whole disconnect, including the confirmation.
      retryDisconnectButton.onClick.AddListener(OnDisconnectBtnClick);
    }

    public void Refresh()
    {
      disabledContainer.SetActive(!IsIntegrationActive);
      enabledContainer.SetActive(IsIntegrationActive);

      if (IsIntegrationActive)
      {
        // Resets to the buttons view, clearing any earlier loading or error state.
        SetDisconnectable();

        UIHelper.SetPassive(disconnectButton, !GlobalObservers.canDetachProjectFromProcore.Value);
        // Edit stays passive unless both detach and attach are allowed.
        UIHelper.SetPassive(editButton, !GlobalObservers.canDetachProjectFromProcore.Value ||
          !GlobalObservers.canAttachProjectToProcore.Value);

        organizationTitleLabel.text = ProcoreHelper.ProcoreOrganizationTitle;
        projectTitleLabel.text = ProcoreHelper.ProcoreProjectTitle;
        enabledModulesLabel.text = GetEnabledModulesText();
      }
      else
      {
        UIHelper.SetPassive(connectButton, !GlobalObservers.canAttachProjectToProcore.Value);
        descriptionLabel.text = UserText.ProcoreDescription;
      }
    }

    private string GetEnabledModulesText()
    {
      // Example: with CDE and RFI both active, the text is the RFI label, a comma, then the CDE
      // label; with neither active, it is None.
      if (ProcoreHelper.IsCDEIntegrationActive && ProcoreHelper.IsRFIIntegrationActive)
      {
        return UserText.ProcoreRFIModule + ", " + UserText.ProcoreCDEModule;
      }
      if (ProcoreHelper.IsCDEIntegrationActive)
      {
        return UserText.ProcoreCDEModule;
      }
      if (ProcoreHelper.IsRFIIntegrationActive)
      {
        return UserText.ProcoreRFIModule;
      }
      return UserText.None;
    }

    private void OnConnectBtnClick()
    {
      ProcoreIntegrationScreen.Instance.Show();
    }

    private void OnDisconnectBtnClick()
    {
      string warning = null;

      if (ProcoreHelper.IsCDEIntegrationActive && ProcoreHelper.IsRFIIntegrationActive)
      {
        warning = UserText.DisableProcoreIntegrationFullyWarning;
      }
      else if (ProcoreHelper.IsCDEIntegrationActive)
      {
        warning = UserText.DisableProcoreCDEOnlyWarning;
      }
      else if (ProcoreHelper.IsRFIIntegrationActive)
      {
        warning = UserText.DisableProcoreRFIOnlyWarning;
      }

      // With no module active, no warning is chosen and the click does nothing.
      if (warning != null)
      {
        MessageBoxPopup.Instance.ShowConfirmation(warning, UserText.Disconnect, UserText.Cancel,
          OnDisconnectConfirmAttemptDone);
      }
    }

    private void OnDisconnectConfirmAttemptDone(bool isConfirmed)
    {
      if (isConfirmed)
      {
        SetDisconnecting();

        ProcoreHelper.RequestDetachProject(OnDetachProjectRequestDone);
      }
    }

    private void OnDetachProjectRequestDone(ResultInfo info)
    {
      if (info.IsOk)
      {
        // Refresh reads the active flag again and rebuilds the row from it.
        Refresh();
      }
      else
      {
        errorLabel.text = UserText.FailedToDisconnectProcoreProject;
        SetError();
      }
    }

    /// <summary>
    /// Each of the three Set methods activates exactly one of buttons, loading and error; the
    /// animation plays only while disconnecting.
    /// </summary>
    private void SetDisconnectable()
    {
      buttonsBlock.SetActive(true);
      loadingBlock.SetActive(false);
      errorBlock.SetActive(false);
      loadingAnim.Stop();
    }

    private void SetDisconnecting()
    {
      buttonsBlock.SetActive(false);
      loadingBlock.SetActive(true);
      errorBlock.SetActive(false);
      loadingAnim.Play();
    }

    private void SetError()
    {
      buttonsBlock.SetActive(false);
      loadingBlock.SetActive(false);
      errorBlock.SetActive(true);
      loadingAnim.Stop();
    }
  }
}
