/*
 * Drives a dialog that links the loaded project to a Forge hub and project in steps: login, hub
 * list, project list, connect, success. Entering sets the feature state, wires the buttons and
 * starts a login; a successful login loads hubs, a chosen hub loads its projects, a chosen project
 * shows the connect button, and a successful attach shows the success block. Only one load runs at
 * a time: currentRequestHandler holds the pending cancelable loader, is cancelled before a new
 * load or on exit, and is cleared when a load finishes. Closing through cancel, Escape, continue
 * or a failed login reverts the feature state and raises OnClosedByInternalUserActions.
 */
using static amazon.lib.Forge;
using ResultInfo = amazon.lib.ResultInfo;
using ui.profile;
using application.logic;
using aux;
using input2;
using integration.forge.subviews;
using loader;
using services;
using System;
using System.Collections.Generic;
using UnityEngine;
using Daltalia.Localization;
using UnityEngine.UI;

namespace integration.forge
{
  public class ForgeIntegrationScreen : ui5.Screen5, IToggleConsumer, IConsumer
  {
    public static ForgeIntegrationScreen Instance => Singleton<ForgeIntegrationScreen>.Instance;
    // events
    public event Action OnClosedByInternalUserActions;

    // core
    [Header("Core")]
    [SerializeField]
    private Canvas canvas;

    // header bar
    [Header("Header Bar")]
    [SerializeField]
    private ZText contentTitleLabel;
    [SerializeField]
    private Button cancelBtn;

    // blocks
    [Header("Components")]
    [SerializeField]
    private ForgeIntegrationScreenSubviews.HubBlock hub;
    [SerializeField]
    private ForgeIntegrationScreenSubviews.ProjectsBlock project;
    [SerializeField]
    private ForgeIntegrationScreenSubviews.ConnectBlock connect;
    [SerializeField]
    private ForgeIntegrationScreenSubviews.SuccessBlock success;

    // data
    private ICancelable currentRequestHandler;
    private List<TriggerData> triggers;

    protected override void Awake()
    {
      base.Awake();

      this.forceHideOnStart = false;
    }

    protected override void Start()
    {
      base.Start();

      hub.comboBox.SetDefaultButtonText(UserText.SelectForgeHub, true);
      project.comboBox.SetDefaultButtonText(UserText.SelectForgeProject, true);

      // Both project events refresh the title, which embeds the loaded project's title.
      LoadedProject.OnProjectWasChanged += this.HandleProjectChanged;
      LoadedProject.OnProjectPropertiesWereChanged += this.HandleProjectChanged;
      LocalizationImpl.Instance.OnLanguageWasChanged += RefreshTitleLabel;
      RefreshTitleLabel();

      // Registers this screen as an input consumer; Consume and Fill below serve it.
      Input2.Instance.RegisterMainLogic(this);
      triggers = new List<TriggerData>
      {
        TriggerData.Generate(
          cancelBtn,
          new HotKeyConfig(KeyCode.Escape)
        )
      };
    }

    // service methods
    public void Show()
    {
      Enter();
    }

    public void Enter()
    {
      // IsMinimized is set before the state change, so if that change reaches
      // ForgeIntegrationScreenLogic, the view already counts as visible and Enter is not called a
      // second time.
      IsMinimized = false;
      FeaturesController.Instance.CurrentState = ScreensEnum.FORGE_INTEGRATION_SCREEN;
      ActivateMode();
    }

    public void Exit()
    {
      IsMinimized = true;
      DeactivateMode();
    }

    private void ActivateMode()
    {
      connect.connectBtn.onClick.AddListener(HandleActionBtnClick);
      connect.retryBtn.onClick.AddListener(HandleActionBtnClick);
      success.continueBtn.onClick.AddListener(CloseByInternalUserActions);
      cancelBtn.onClick.AddListener(CloseByInternalUserActions);

      LocalizationImpl.Instance.OnLanguageWasChanged += this.RefreshLocale;
      RefreshLocale();

      // Every block starts hidden and appears only as the login and the loads progress.
      HideAll();

      // The rest of the flow waits on this login callback.
      IntegrationLoginWindow.Instance.LoginToForge(HandleLoginAttemptDone);
    }

    /// <summary>
    /// Undoes ActivateMode listener by listener; the pairs must match, or each reopen would add
    /// another handler per button.
    /// </summary>
    private void DeactivateMode()
    {
      connect.connectBtn.onClick.RemoveListener(HandleActionBtnClick);
      connect.retryBtn.onClick.RemoveListener(HandleActionBtnClick);
      success.continueBtn.onClick.RemoveListener(CloseByInternalUserActions);
      cancelBtn.onClick.RemoveListener(CloseByInternalUserActions);

      LocalizationImpl.Instance.OnLanguageWasChanged -= this.RefreshLocale;

      // A load still pending on exit is cancelled and forgotten.
      if (currentRequestHandler != null)
      {
        currentRequestHandler.Cancel();
        currentRequestHandler = null;
      }
    }

    // service methods
    private void RefreshLocale()
    {
      connect.connectBtnText.text = UserText.ConnectToForge;
    }

    private void HandleActionBtnClick()
    {
      // The click does nothing without the global attach permission. Both combo boxes must have a
      // selection here, because SelectedItem is read without a check.
      if (GlobalObservers.canAttachProjectToForge.Value)
      {
        connect.SetLoading();

        var hub = this.hub.comboBox.SelectedItem.hub;
        var project = this.project.comboBox.SelectedItem.project;
        ForgeHelper.RequestAttachProject(hub, project, HandleAttachRequestDone);
      }
    }

    private void HandleLoginAttemptDone(bool isLoggedIn)
    {
      if (isLoggedIn)
      {
        LoadHubs();
      }
      else
      {
        // A failed or refused login closes the screen before any block is shown.
        CloseByInternalUserActions();
      }
    }

    private void LoadHubs()
    {
      if (currentRequestHandler != null)
      {
        currentRequestHandler.Cancel();
        currentRequestHandler = null;
      }

      project.SetHidden();
      connect.SetHidden();
      success.SetHidden();
      // Detaching before a reload keeps the hub handler from being subscribed twice; it is added
      // again only when several hubs come back.
      hub.comboBox.OnUserSelectedItem -= HandleHubSelected;

      var loader = new CancelableLoaderWrapper<LoadResult<List<Hub>>>(new ForgeHubsLoader());
      currentRequestHandler = loader;
      loader.Load(this.HandleHubsLoadDone);

      hub.SetLoading();
    }

    private void HandleHubsLoadDone(LoadResult<List<Hub>> loadResult)
    {
      if (loadResult.Result.IsOk == false)
      {
        hub.errorLabel.text = UserText.FailedForgeHubLoading;
        hub.SetError();
      }
      else
      {
        var hubs = loadResult.Data;

        // An empty or missing hub list counts as an error, and the message includes the account
        // e-mail.
        if (hubs == null || hubs.Count == 0)
        {
          hub.errorLabel.text = string.Format(UserText.NoForgeHubsWarning, AccountController.Instance.UserEmail);
          hub.SetError();
        }
        else
        {
          var hubsWrapped = hubs.ConvertAll(x => new HubWrapper(x));
          hub.comboBox.Refresh(hubsWrapped);
          hub.SetIdle();

          // A single hub needs no choice: the combo box preselected index 0, so its projects load
          // at once. With several hubs, loading waits for the user's pick.
          if (hubsWrapped.Count == 1)
          {
            HandleHubSelected();
          }
          else
          {
            hub.comboBox.OnUserSelectedItem += HandleHubSelected;
          }
        }
      }

      // Clearing marks no load as pending, so a later exit has nothing to cancel.
      currentRequestHandler = null;
    }

    private void HandleHubSelected()
    {
      LoadProjects();
    }

    private void LoadProjects()
    {
      if (currentRequestHandler != null)
      {
        currentRequestHandler.Cancel();
        currentRequestHandler = null;
      }

      connect.SetHidden();
      // Same unsubscribe-before-reload rule as for hubs.
      project.comboBox.OnUserSelectedItem -= HandleProjectSelected;

      // The hub id comes from the current hub selection, so a hub must be selected.
      var loader = new CancelableLoaderWrapper<LoadResult<List<Project>>>(new ForgeProjectsLoader(hub.comboBox.SelectedItem.hub.id));
      currentRequestHandler = loader;
      loader.Load(this.HandleProjectsLoadDone);

      project.SetLoading();
    }

    private void HandleProjectsLoadDone(LoadResult<List<Project>> loadResult)
    {
      if (loadResult.Result.IsOk == false)
      {
        project.errorLabel.text = UserText.FailedForgeProjectLoading;
        project.SetError();
        // Clearing the hub selection sends the user back to choosing a hub.
        hub.comboBox.DeselectItem();
      }
      else
      {
        var projects = loadResult.Data;
        List<ProjectWrapper> projectsWrapped;

        // A null or empty list, as with the hub list, shows an error and
        // clears the hub.
        if (projects == null || projects.Count == 0)
        {
          project.errorLabel.text = UserText.NoForgeProjectWarning;
          project.SetError();
          // The empty list still goes to Refresh below, replacing the previous hub's projects.
          projectsWrapped = new List<ProjectWrapper>();
          hub.comboBox.DeselectItem();
        }
        else
        {
          projectsWrapped = projects.ConvertAll(x => new ProjectWrapper(x));

          if (projectsWrapped.Count == 1)
          {
            // One project shows the connect button at once. HandleProjectSelected reads no
            // selection, so running it before the Refresh below does not matter.
            HandleProjectSelected();
          }
          else
          {
            project.comboBox.OnUserSelectedItem += HandleProjectSelected;
          }
        }
        
        project.comboBox.Refresh(projectsWrapped);
        project.SetIdle();
      }

      currentRequestHandler = null;
    }

    private void HandleProjectSelected()
    {
      connect.SetIdle();
    }

    private void HandleAttachRequestDone(ResultInfo info)
    {
      if (info.IsOk)
      {
        // Only the success block remains; its continue button closes the screen.
        project.SetHidden();
        hub.SetHidden();
        connect.SetHidden();
        success.SetIdle();
      }
      else
      {
        // Retry is wired to the same handler as connect, so it repeats the attach with the current
        // selections.
        connect.SetError();
        connect.errorLabel.text = UserText.FailedToConnectForgeProject;
      }
    }

    // service methods
    private void RefreshTitleLabel()
    {
      var titleFormat = UserText.ConnectProjectToForge;

      // Example: a format "Link {0}" and project title "Tower" give "Link Tower". A missing
      // format, project or title leaves the label empty.
      if (!string.IsNullOrEmpty(titleFormat) && 
           LoadedProject.Instance != null &&
          !string.IsNullOrEmpty(LoadedProject.Instance.Title))
      {
        contentTitleLabel.text = string.Format(titleFormat, LoadedProject.Instance.Title);
      }
      else
      {
        contentTitleLabel.text = string.Empty;
      }
    }

    /// <summary>
    /// Adapter for OnProjectWasChanged, which passes the old and the new project; only the new one
    /// matters.
    /// </summary>
    void HandleProjectChanged(ralveto.Project from, ralveto.Project to)
    {
      HandleProjectChanged(to);
    }

    void HandleProjectChanged(ralveto.Project proj)
    {
      // A null project leaves the title as it was.
      if (proj != null)
      {
        RefreshTitleLabel();
      }
    }

    private void CloseByInternalUserActions()
    {
      // The state is reverted first. If it moves away from this screen,
      // ForgeIntegrationScreenLogic calls Exit, which removes the listeners; after that,
      // subscribers such as ForgeIntegrationLinkTask are told.
      FeaturesController.Instance.RevertState();
      OnClosedByInternalUserActions?.Invoke();
    }

    private void HideAll()
    {
      hub.SetHidden();
      project.SetHidden();
      connect.SetHidden();
      success.SetHidden();
    }

    // application' methods
    protected override void ProcessStateChanging(ScreensEnum from, ScreensEnum to)
    {

    }

    // IConsumer' methods
    bool IToggleConsumer.IsActive => this.IsVisible;

    public void Consume(IReusableData inputData)
    {
      // Escape is matched against the cancel trigger while this consumer is active.
      Strategy.Consume(inputData, triggers);
    }

    public void Fill(Input2Log log)
    {
      // Adds this screen and its triggers to the input log.
      log.Add("Forge Integration Screen");
      TriggerData.Fill(log, triggers);
    }
  }
}
