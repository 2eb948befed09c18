/*
 * Shows and edits a loaded project's title, owner and thumbnail, and reports the status of its
 * level, grid and zone settings. ProjectPropertiesTab keeps one ProjectPropertiesModel built from
 * the loaded project while the tab is visible; replacing the model moves the event subscriptions
 * over and requests a repaint. Refresh reads the model, the team manager and the visual tab
 * settings to fill the widgets. The change-owner flow runs through a nested panel whose two combo
 * boxes collect a new owner and a replacement role, and whose proceed action hands both to
 * ProjectTeamManager.ChangeOwner. ProjectThumbnail loads and crops a local image file, and
 * RoleCombobox is the role dropdown used by that panel.
 */
using System;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

using aux;
using input2;
using PropsHelper;
using ralveto;
using ui5;
using amazon.lib;
using static amazon.lib.RevisionControl;
using project.settings;
using static ralveto.Project.Props5;
using UnityEngine.Events;
using Daltalia.Localization;
using @async;

using VisualTabModelImpl = project.settings.VisualTabModelImpl;
using Web = amazon.lib.Web;
using TeamUser = ralveto.Project.TeamUser;

/// <summary>
/// Tab screen that owns the project properties model, wires UI clicks to editing popups and turns
/// model, project and connectivity events into repaint requests.
/// </summary>
public sealed class ProjectPropertiesTab : global::ui5.TabScreen
{
    [Header("Project title")]
    [SerializeField]
    private Text projectNameElement;
    [SerializeField]
    private Area5 changeProjectNameElement;

    [Header("Project owner")]
    [SerializeField]
    private Text ownerNameElement;
    [SerializeField]
    private Text ownerEmailElement;
    [SerializeField]
    private Area5 changeOwnerElement;

    [SerializeField]
    private ChangeOwnerController changeOwnerController;

    [Header("Project thumbnail")]
    [SerializeField]
    private ProjectThumbnail thumbnailController;

    [Header("Levels")]
    [SerializeField]
    private GameObject levelsGroup;
    [SerializeField]
    private GameObject levelsWarningGroup;

    [SerializeField]
    private Area5 changeLevelsElement;
    [SerializeField]
    private Text levelLinksElement;
    [SerializeField]
    private Text levelWayOfTaggingElement;

    [Header("Grids")]
    [SerializeField]
    private GameObject gridsGroup;
    [SerializeField]
    private GameObject gridsWarningGroup;

    [SerializeField]
    private Area5 changeGridsElement;
    [SerializeField]
    private Text gridLinksElement;
    [SerializeField]
    private Text gridWayOfTaggingElement;

    [Header("Zones")]
    [SerializeField]
    private GameObject zonesGroup;
    [SerializeField]
    private GameObject zonesWarningGroup;

    [SerializeField]
    private Area5 changeZonesElement;
    [SerializeField]
    private Text zoneObjectsElement;

    [Header("Warning")]
    [SerializeField]
    private GameObject messageGroup;
    [SerializeField]
    private Text messageElement;

    /// <summary>
    /// Passed as both colour arguments to the CDStateHelper message builders of all three settings
    /// groups.
    /// </summary>
    private const string defaultColor = "FFFFFF";

    /// <summary>
    /// Does nothing while the tab is hidden, so callers must request a refresh again after it
    /// becomes visible (ViewDidAppear does this).
    /// </summary>
    protected override void Refresh()
    {
        if (!IsVisible)
        {
            return;
        }

        base.Refresh();

        // Without a model, for example after the tab disappeared or the loaded project became
        // null, the whole screen is made non-interactive.
        Screen.IsInteractable = Model != null;

        projectNameElement.text = Model != null ? Model.ProjectTitle : string.Empty;

        string ownerName = ProjectTeamManager.Instance != null && ProjectTeamManager.Instance.Owner != null ? ProjectTeamManager.Instance.Owner.FullName : string.Empty;

        // The name label is hidden when no owner name is known, while the email label always stays
        // enabled and may show an empty string.
        ownerNameElement.enabled = !string.IsNullOrEmpty(ownerName);
        ownerNameElement.text = ownerName;

        string ownerEmail = ProjectTeamManager.Instance != null && ProjectTeamManager.Instance.Owner != null ? ProjectTeamManager.Instance.Owner.EMail : string.Empty;

        ownerEmailElement.text = ownerEmail;

        // Changing the owner is allowed only when Web.IsConnected is exactly true, a non-local
        // project is loaded, and the user role has the project-change permission.
        changeOwnerElement.interactable = Web.IsConnected == true
                                          && LoadedProject.Instance != null && !LoadedProject.Instance.IsLocal
                                          && LoadedProject.Instance.Params.Permissions.IsEnable(vim.Marker.PermissionRole.User, vim.Marker.OP.OP_PROJECT_CHANGE);

        string thumbnailFilePath = Model != null ? Model.ThumbnailFilePath : string.Empty;

        // When the path is unchanged only a redraw is requested; otherwise the new path is handed
        // to the thumbnail controller instead.
        if (thumbnailController.ThumbnailFilePath == thumbnailFilePath)
        {
            thumbnailController.Refresh();
        }
        else
        {
            thumbnailController.ThumbnailFilePath = thumbnailFilePath;
        }


        // Going offline closes the owner panel so it cannot stay open while its button is
        // disabled.
        if (!(Web.IsConnected == true))
        {
            changeOwnerController.IsVisible = false;
        }

        // The panel's Refresh returns early when it is closed, so this call is cheap in that case.
        changeOwnerController.Refresh();

        RepaintLevelsGroup();
        RepaintGridsGroup();
        RepaintZonesGroup();

        // The warning strip shows only when ReceiveWarning or ReceiveError left text behind;
        // ClearTrace empties it.
        messageGroup.SetActive(!string.IsNullOrEmpty(messageElement.text));
    }

    /// <summary>
    /// The group appears only when the loaded project has a scene, but its texts are always rebuilt
    /// from the current level settings.
    /// </summary>
    private void RepaintLevelsGroup()
    {
        bool loaded = LoadedProject.Instance?.IsExistScene() ?? false;
        levelsGroup.SetActive(loaded);

        LevelModel level = VisualTabModelImpl.Instance.Level;

        // The helper returns a warning flag, the link text and the tagging text; an empty tagging
        // text hides its line below.
        var (hasWarning, levelLinks, wayOfTagging) = CDStateHelper.GetProjectLevelsMessage(level.LinkIdNamed, level.IsUseLevelAbovePoint, defaultColor, defaultColor);
        levelsWarningGroup.SetActive(hasWarning);

        levelLinksElement.text = levelLinks;
        levelWayOfTaggingElement.text = wayOfTagging;
        levelWayOfTaggingElement.gameObject.SetActive(!string.IsNullOrEmpty(levelWayOfTaggingElement.text));
    }

    /// <summary>
    /// Same pattern as the levels group, driven by the grid settings.
    /// </summary>
    private void RepaintGridsGroup()
    {
        bool loaded = LoadedProject.Instance?.IsExistScene() ?? false;
        gridsGroup.SetActive(loaded);

        var (hasWarning, gridLinks, wayOfTagging) = CDStateHelper.GetProjectGridsMessage(VisualTabModelImpl.Instance.Grids, defaultColor);
        gridsWarningGroup.SetActive(hasWarning);

        gridLinksElement.text = gridLinks;
        gridWayOfTaggingElement.text = wayOfTagging;
        gridWayOfTaggingElement.gameObject.SetActive(!string.IsNullOrEmpty(gridWayOfTaggingElement.text));
    }

    /// <summary>
    /// Same pattern for zones, but the helper yields only a warning flag and one text, taken from
    /// the zone search set reference.
    /// </summary>
    private void RepaintZonesGroup()
    {
        bool loaded = LoadedProject.Instance?.IsExistScene() ?? false;
        zonesGroup.SetActive(loaded);

        var (hasWarning, zonesTag) = CDStateHelper.GetProjectZonesMessage(VisualTabModelImpl.Instance.Zones.SearchSetRef, defaultColor);
        zonesWarningGroup.SetActive(hasWarning);

        zoneObjectsElement.text = zonesTag;
    }

    /// <summary>
    /// Clears any old message and builds a fresh model from the loaded project; the Model setter
    /// disposes the previous one.
    /// </summary>
    public override void ViewWillAppear()
    {
        base.ViewWillAppear();

        ClearTrace();

        Model = new ProjectPropertiesModel(LoadedProject.Instance);

    }

    /// <summary>
    /// The refresh is requested only here, after the base appearance, because Refresh ignores calls
    /// while the tab is not visible.
    /// </summary>
    public override void ViewDidAppear()
    {
        base.ViewDidAppear();

        FireReqestToRefresh();
    }

    /// <summary>
    /// Closing the owner panel here runs its own disappear steps, which unsubscribe it from the
    /// license manager and clear its selections.
    /// </summary>
    public override void ViewWillDisappear()
    {
        base.ViewWillDisappear();

        thumbnailController.ResetModel();
        changeOwnerController.IsVisible = false;
    }

    /// <summary>
    /// Dropping the model unsubscribes and disposes it through the Model setter.
    /// </summary>
    public override void ViewDidDisappear()
    {
        base.ViewDidDisappear();

        Model = null;
    }

    /// <summary>
    /// The model reset is skipped when no model exists.
    /// </summary>
    public override void ResetModel()
    {
        base.ResetModel();

        changeOwnerController.ResetModel();

        Model?.Reset();
    }

    /// <summary>
    /// Event wiring happens once per component lifetime; the project and settings events all end in
    /// a model rebuild or a repaint request.
    /// </summary>
    protected override void Awake()
    {
        base.Awake();

        // Only the new project matters here; the previous one passed by the event is ignored.
        LoadedProject.OnProjectWasChanged += (from, to) =>
        {
            HandleLoadedProjectChanged(to);
        };
        LoadedProject.OnProjectPropertiesWereChanged += HandleLoadedProjectChanged;
        VisualTabModelImpl.Instance.OnModelWasChanged += FireReqestToRefresh;

        changeProjectNameElement.onPointerClickWasOccurred += HandleChangeProjectNameClick;
        changeOwnerElement.onPointerClickWasOccurred += HandleChangeOwnerClick;

        thumbnailController.Initialize();
        // Thumbnail path changes made in the thumbnail controller are written into the model, or
        // dropped when no model exists.
        thumbnailController.OnThumbnailFilePathWasChanged += to =>
        {
            if(Model == null)
            {
                return;
            }

            Model.ThumbnailFilePath = to;
        };

        changeOwnerController.Initialize();
        changeOwnerController.OnCancelClicked += () =>
        {
            changeOwnerController.IsVisible = false;
        };

        changeOwnerController.OnProceedClicked += HandlerOnProccedChangeOwner;

        // The three change buttons only open their customization popups; the resulting settings
        // changes come back through VisualTabModelImpl.OnModelWasChanged.
        this.changeLevelsElement.onPointerClickWasOccurred += (UnityEngine.EventSystems.PointerEventData data) =>
        {
            ProjectHelper.ShowProjectLevelsCustomizationPopup();
        };

        this.changeGridsElement.onPointerClickWasOccurred += (UnityEngine.EventSystems.PointerEventData data) =>
        {
            ProjectHelper.ShowProjectGridsCustomizationPopup();
        };

        this.changeZonesElement.onPointerClickWasOccurred += (UnityEngine.EventSystems.PointerEventData data) =>
        {
            ProjectHelper.ShowProjectEvvirelZonePopup(null);
        };

        // Losing or regaining the notifier connection repaints directly, so the owner button
        // follows connectivity.
        Web.OnNotifierRoomLost += Refresh;
        Web.OnNotifierRoomEstablished += Refresh;
    }

    /// <summary>
    /// Warnings and errors are shown the same way, and the title is not used; the repaint then
    /// shows the strip because the text is non-empty.
    /// </summary>
    protected override void ReceiveWarning(string message, string title)
    {
        messageElement.text = message;
        FireReqestToRefresh();
    }

    protected override void ReceiveError(string message, string title)
    {
        messageElement.text = message;
        FireReqestToRefresh();
    }

    /// <summary>
    /// Called on appearance and on every model change, so a message lasts only until the next edit.
    /// </summary>
    private void ClearTrace()
    {
        this.messageElement.text = string.Empty;
    }

    /// <summary>
    /// Callback of the rename input window; the model then raises its change event, which repaints
    /// the tab.
    /// </summary>
    private void HandleProjectTitleWasChanged(string newTitle)
    {
        if (Model == null)
        {
            return;
        }

        Model.ProjectTitle = newTitle;
    }

    /// <summary>
    /// A new model is built only while the tab is visible; otherwise the model is dropped and
    /// ViewWillAppear builds one on the next showing.
    /// </summary>
    private void HandleLoadedProjectChanged(Project project)
    {
        if (project != null && IsVisible)
        {
            Model = new ProjectPropertiesModel(project);
        }
        else
        {
            Model = null;
        }
    }

    /// <summary>
    /// Opens the rename dialog prefilled with the title currently shown, with
    /// HandleProjectTitleWasChanged as the result callback.
    /// </summary>
    private void HandleChangeProjectNameClick(PointerEventData data)
    {
        if(Model == null)
        {
            return;
        }

        string title = UserText.GetLocalizedString("Rename project");
        string message = string.Empty;
        string label = UserText.GetLocalizedString("Project name");

        InputWindow.Instance.Show(null, title, message, label, null, HandleProjectTitleWasChanged, null, this.projectNameElement.text);
    }

    /// <summary>
    /// Opens the owner panel only when a model exists, which also requires the owner button to be
    /// interactable.
    /// </summary>
    private void HandleChangeOwnerClick(PointerEventData data)
    {
        if (Model == null)
        {
            return;
        }

        changeOwnerController.IsVisible = true;
    }

    /// <summary>
    /// Runs when the model raises OnChangesShouldApplied; a null process from the model means there
    /// was nothing to send, and the user is told so.
    /// </summary>
    private void ApplyChanges()
    {
        if (Model == null)
        {
            return;
        }

        IAsyncProcess asyncProcess = Model.ApplyChanges();

        if(asyncProcess != null)
        {
            ApplyChangesProcess(asyncProcess);
        }
        else
        {
            aux.Trace.Error(aux.UserText.GetLocalizedString("Nothing changed"));
        }
    }

    /// <summary>
    /// The panel closes first, whatever the outcome; missing team manager, owner or role ends the
    /// call silently, and a null process is reported as nothing changed.
    /// </summary>
    private void HandlerOnProccedChangeOwner(TeamUser newOwner, IRightLevelDescriptor replacementRole)
    {
        changeOwnerController.IsVisible = false;

        if (project.settings.ProjectTeamManager.Instance == null || newOwner == null || replacementRole == null)
        {
            return;
        }

        IAsyncProcess asyncProcess = project.settings.ProjectTeamManager.Instance.ChangeOwner(newOwner, replacementRole);

        if (asyncProcess != null)
        {
            ApplyChangesProcess(asyncProcess);
        }
        else
        {
            aux.Trace.Error(aux.UserText.GetLocalizedString("Nothing changed"));
        }
    }

    /// <summary>
    /// Serializable panel embedded in the tab whose visibility is its canvas's enabled flag; while
    /// visible it also acts as an input blocker for hotkeys.
    /// </summary>
    [Serializable]
    private sealed class ChangeOwnerController : IToggleConsumer
    {
        [SerializeField]
        private Canvas canvas;

        [SerializeField]
        private ZText subTitleElement;

        [SerializeField]
        private UsersComboBox ownerSelector;
        [SerializeField]
        private RoleCombobox roleSelector;

        [SerializeField]
        private ui5.MessageController messageController;
        [SerializeField]
        private UnityEngine.UI.Button proceedElement;
        [SerializeField]
        private UnityEngine.UI.Button cancelElement;

        /// <summary>
        /// Selections coming from the two combo boxes; proceeding is possible only when both are
        /// set.
        /// </summary>
        private TeamUser _newOwner;
        private IRightLevelDescriptor _replacementRole;

        public Action<TeamUser, IRightLevelDescriptor> OnProceedClicked;
        public Action OnCancelClicked;

        /// <summary>
        /// Built once by Initialize and used by both the consume and log steps.
        /// </summary>
        private IEnumerable<TriggerData> hotkeys;

        /// <summary>
        /// Skipped while the panel is hidden; it updates the subtitle with the loaded project's
        /// title and enables proceed only when both selections exist.
        /// </summary>
        public void Refresh()
        {
            if(!IsVisible)
            {
                return;
            }

            subTitleElement.text = string.Format(UserText.GetLocalizedString("You are about to change the owner of the project '{0}'"), LoadedProject.Instance != null ? LoadedProject.Instance.Title : string.Empty);

            ownerSelector.Refresh();
            roleSelector.Refresh();

            proceedElement.interactable = NewOwner != null && ReplacementRole != null;
            messageController.Refresh();
        }

        /// <summary>
        /// Must run before the panel is used (the tab's Awake calls it); combo box changes go
        /// through the NewOwner and ReplacementRole setters, which refresh the panel.
        /// </summary>
        public void Initialize()
        {
            proceedElement.onClick.AddListener(ProceedHandler);
            cancelElement.onClick.AddListener(CancelHandler);

            ownerSelector.OnSelectedUserWasChanged += user =>
            {
                NewOwner = user;
            };
            roleSelector.OnSelectedRoleWasChanged += descriptor =>
            {
                ReplacementRole = descriptor;
            };

            this.InitializeHotkeys();
        }

        /// <summary>
        /// Subscribes to license manager changes, asks for fresh users and rights, and fills the
        /// combo boxes at once with whatever data is already there.
        /// </summary>
        private void ViewWillAppear()
        {
            messageController.ViewWillAppear();

            Subscribe();
            ProjectTeamManager.Instance?.requestUpdateUsersAndRights();

            RefreshModel();
        }

        private void ViewDidAppear()
        {
            Refresh();
        }

        /// <summary>
        /// Unsubscribes and clears messages before the canvas is hidden; ViewDidDisappear then
        /// clears the selections.
        /// </summary>
        private void ViewWillDisappear()
        {
            Unsubscribe();
            messageController.ClearView();
        }

        private void ViewDidDisappear()
        {
            ResetModel();
            messageController.ViewDidDisappear();
        }

        /// <summary>
        /// Subscribe and Unsubscribe both do nothing when no license manager exists.
        /// </summary>
        private void Subscribe()
        {
            if(ProjectTeamManager.LicenseManagerInstance == null)
            {
                return;
            }

            ProjectTeamManager.LicenseManagerInstance.OnWasChanged += RefreshModel;
        }

        private void Unsubscribe()
        {
            if (ProjectTeamManager.LicenseManagerInstance == null)
            {
                return;
            }

            ProjectTeamManager.LicenseManagerInstance.OnWasChanged -= RefreshModel;
        }

        /// <summary>
        /// Writes the backing fields directly, so neither a refresh nor a change event happens.
        /// </summary>
        public void ResetModel()
        {
            _newOwner = null;
            _replacementRole = null;

            ownerSelector.ResetModel();
            roleSelector.ResetModel();
            messageController.ClearView();
        }

        /// <summary>
        /// Candidate owners are the license users other than the current owner; with no license
        /// manager or user list, both selectors receive null.
        /// </summary>
        private void RefreshModel()
        {
            List<TeamUser> users = null;

            if (ProjectTeamManager.LicenseManagerInstance != null && ProjectTeamManager.LicenseManagerInstance.Users != null)
            {
                users = ProjectTeamManager.LicenseManagerInstance.Users.FindAll(u => u != ProjectTeamManager.Instance.Owner);
            }

            ownerSelector.AvailableUsers = users;
            roleSelector.AvailableRoles = ProjectTeamManager.LicenseManagerInstance != null ? ProjectTeamManager.LicenseManagerInstance.AssignableRights : null;
        }

        /// <summary>
        /// The setter ignores an unchanged value, runs the will-hooks before toggling the canvas
        /// and the did-hooks after. For example, setting true while hidden subscribes and loads
        /// users, enables the canvas, then refreshes the panel.
        /// </summary>
        public bool IsVisible
        {
            get
            {
                return canvas.enabled;
            }
            set
            {
                if (IsVisible == value)
                {
                    return;
                }

                if (value)
                {
                    ViewWillAppear();
                }
                else
                {
                    ViewWillDisappear();
                }

                canvas.enabled = value;

                if (IsVisible)
                {
                    this.ViewDidAppear();
                }
                else
                {
                    this.ViewDidDisappear();
                }
            }
        }

        /// <summary>
        /// An unchanged value is ignored; any other value triggers a refresh so the proceed button
        /// follows the selection.
        /// </summary>
        private TeamUser NewOwner
        {
            get
            {
                return _newOwner;
            }
            set
            {
                if (_newOwner == value)
                {
                    return;
                }

                _newOwner = value;
                Refresh();
            }
        }

        /// <summary>
        /// Same rule as NewOwner: only a real change stores the value and refreshes.
        /// </summary>
        public IRightLevelDescriptor ReplacementRole
        {
            get
            {
                return _replacementRole;
            }
            set
            {
                if (_replacementRole == value)
                {
                    return;
                }

                _replacementRole = value;
                Refresh();
            }
        }

        /// <summary>
        /// Passes the current selections, which may still be null; the tab's handler checks for
        /// that.
        /// </summary>
        private void ProceedHandler()
        {
            if(OnProceedClicked == null)
            {
                return;
            }

            OnProceedClicked(NewOwner, ReplacementRole);
        }

        private void CancelHandler()
        {
            if(OnCancelClicked != null)
            {
                OnCancelClicked();
            }
        }

        /// <summary>
        /// Registers the panel with Input2 as a blocker; it blocks only while
        /// IToggleConsumer.IsActive, that is while visible.
        /// </summary>
        private void InitializeHotkeys()
        {
            Input2.Instance.RegisterBlocker(this);

            this.hotkeys = GetTriggers();
        }

        /// <summary>
        /// Return triggers proceed and Escape triggers cancel.
        /// </summary>
        private IEnumerable<TriggerData> GetTriggers()
        {
            List<TriggerData> table = new List<TriggerData>();

            table.Add(
                     TriggerData.Generate(proceedElement,     new HotKeyConfig(KeyCode.Return, HotkeyOptions.FullMatch_Blocker_NotLetter))
                     );

            table.Add(
                     TriggerData.Generate(cancelElement,     new HotKeyConfig(KeyCode.Escape, HotkeyOptions.FullMatch_Blocker_NotLetter))
                     );

            return table;
        }

        /// <summary>
        /// After the hotkeys are matched, all remaining input is marked consumed.
        /// </summary>
        void IConsumer.Consume(IReusableData inputData)
        {
            Strategy.Consume(inputData, this.hotkeys);
            inputData.ConsumeAllData();
        }

        /// <summary>
        /// Adds the panel's label and its hotkey table to the input log.
        /// </summary>
        void IConsumer.Fill(Input2Log log)
        {
            log.Add("ChangeOwnerController");
            TriggerData.Fill(log, hotkeys, true);
        }

        bool IToggleConsumer.IsActive
        {
            get
            {
                return IsVisible;
            }
        }
    }

    /// <summary>
    /// The setter ignores an unchanged value, unsubscribes and disposes the outgoing model,
    /// subscribes the incoming one, and requests a repaint even when the new value is null. The tab
    /// therefore owns every model it holds.
    /// </summary>
    private ProjectPropertiesModel _model;
    private ProjectPropertiesModel Model
    {
        get
        {
            return _model;
        }
        set
        {
            if (_model == value)
            {
                return;
            }

            if (_model != null)
            {
                UnSubscribe(_model);
                _model.Dispose();
            }

            _model = value;

            if (_model != null)
            {
                Subscribe(_model);
            }

            FireReqestToRefresh();
        }
    }

    /// <summary>
    /// Model changes repaint the tab and clear the message, an apply request runs ApplyChanges, and
    /// progress changes are forwarded. UnSubscribe must remove the same four handlers.
    /// </summary>
    private void Subscribe(ProjectPropertiesModel model)
    {
        model.OnModelWasChanged += FireReqestToRefresh;
        model.OnModelWasChanged += ClearTrace;
        model.OnChangesShouldApplied += ApplyChanges;
        model.OnIsRequestInProgressWasChanged += FireOnIsRequestInProgressWasChanged;
    }

    private void UnSubscribe(ProjectPropertiesModel model)
    {
        model.OnModelWasChanged -= FireReqestToRefresh;
        model.OnModelWasChanged -= ClearTrace;
        model.OnChangesShouldApplied -= ApplyChanges;
        model.OnIsRequestInProgressWasChanged -= FireOnIsRequestInProgressWasChanged;
    }

    /// <summary>
    /// False when no model exists.
    /// </summary>
    public bool IsRequestInProgress
    {
        get
        {
            return Model != null && Model.IsRequestInProgress;
        }
    }

    /// <summary>
    /// Relays the model's progress change event to listeners of the tab.
    /// </summary>
    public event Action OnIsRequestInProgressWasChanged;
    private void FireOnIsRequestInProgressWasChanged()
    {
        if (OnIsRequestInProgressWasChanged != null)
        {
            OnIsRequestInProgressWasChanged();
        }
    }

    /// <summary>
    /// The tab adds no hotkeys of its own beyond those of the base screen.
    /// </summary>
    protected override IEnumerable<TriggerData> GetTriggers()
    {
        List<TriggerData> table = new List<TriggerData>();

        table.AddRange(base.GetTriggers());

        return table;
    }
}

/// <summary>
/// Thumbnail that loads images from local files itself and remembers the last path loaded, so
/// repeated refreshes of the same file skip reloading.
/// </summary>
[Serializable]
public sealed class ProjectThumbnail : PictureThumbnail
{
    private string lastLoadedThumbnailPath;

    /// <summary>
    /// Clearing the remembered path makes the next RefreshImage load the file again.
    /// </summary>
    public override void ResetModel()
    {
        base.ResetModel();

        lastLoadedThumbnailPath = string.Empty;
    }

    /// <summary>
    /// Reads the whole file, rejects it with a warning when larger than Web.MAX_UPLOAD_SIZE,
    /// decodes it and crops it to the size asked for. Any exception is logged and gives null, and
    /// the remembered path changes only on success.
    /// </summary>
    private Texture2D GetPreview(string previewUrl, int width, int height)
    {
        try
        {
            byte[] preview = System.IO.File.ReadAllBytes(previewUrl);

            if (preview.Length > Web.MAX_UPLOAD_SIZE)
            {
                ShowWarningAboutAttachmentSizeLimitation();
                return null;
            }

            Texture2D data = TextureHelper.CreateFromBytes(preview, "project.thumbnail");
            Texture2D thumbnail = TextureOperations.CropAndResize(data, width, height);

            // The crop may return the decoded texture itself; destroying it only when they differ
            // keeps the result alive.
            if (thumbnail != data)
            {
                TextureHelper.DestroyTexture(data);
            }

            lastLoadedThumbnailPath = previewUrl;

            return thumbnail;
        }
        catch (Exception exception)
        {
            Debug.LogException(exception);
            return null;
        }
    }

    /// <summary>
    /// An existing local file is loaded here unless it is the one already shown; an empty or
    /// missing path clears the remembered path and falls back to the base behaviour.
    /// </summary>
    protected override void RefreshImage(string previewUrl)
    {
        if (!string.IsNullOrEmpty(previewUrl) && System.IO.File.Exists(previewUrl))
        {
            if (previewUrl == lastLoadedThumbnailPath)
            {
                return;
            }

            // Fixed target size of the cropped thumbnail.
            int width = 208;
            int height = 160;

            Texture2D texture = GetPreview(previewUrl, width, height);
            // The texture may be null when reading failed or the size limit was exceeded.
            ReplaceTexture(loadedSmallImg, texture);
        }
        else
        {
            lastLoadedThumbnailPath = string.Empty;
            base.RefreshImage(previewUrl);
        }
    }
}

/// <summary>
/// Dropdown of roles with expand and collapse buttons over a filtered picker; the list always ends
/// with an extra "Has no access" entry, and picks raise OnSelectedRoleWasChanged.
/// </summary>
public sealed class RoleCombobox : UIBehaviour
{
    [SerializeField]
    private TextButton5 expandElement;
    [SerializeField]
    private TextButton5 collapseElement;

    [SerializeField]
    private Canvas dropDownCanvas;
    /// <summary>
    /// Upper bound, in rows, for the height of the dropdown content.
    /// </summary>
    [SerializeField]
    private int maxVisibleElements = 6;

    [SerializeField]
    private RectTransform clickArea;

    [SerializeField]
    private FilteredScrollPicker picker;

    [Header("layout")]
    [SerializeField]
    private LayoutElement scrollContentLayout;

    private IRightLevelDescriptor _selectedRole;

    public Action<IRightLevelDescriptor> OnSelectedRoleWasChanged;

    private List<IRightLevelDescriptor> _availableRoles;

    /// <summary>
    /// Skipped while the combo box is not visible.
    /// </summary>
    public void Refresh()
    {
        if (!UIHelper.IsVisible(this))
        {
            return;
        }

        RefreshDropDown();
        RefreshText();
    }

    private void RefreshDropDown()
    {
        picker.listBuilder.SetDirty();
    }

    /// <summary>
    /// Shows the selected role's name; without a selection it shows a loading text while no roles
    /// are known, otherwise a prompt.
    /// </summary>
    private void RefreshText()
    {
        string absentData = AvailableRoles == null || AvailableRoles.Count == 0
                            ? UserText.Loading
                            : UserText.GetLocalizedString("Select a replacement role...");

        string text = SelectedRole == null ? absentData : SelectedRole.Name;

        expandElement.text = text;
        collapseElement.text = text;
    }

    /// <summary>
    /// Opening activates the picker; closing deactivates it and releases its list items.
    /// </summary>
    private bool AreItemsVisible
    {
        get
        {
            return dropDownCanvas.enabled;
        }
        set
        {
            if (dropDownCanvas.enabled == value)
            {
                return;
            }

            dropDownCanvas.enabled = value;

            picker.IsActive = value;

            if (!picker.IsActive)
            {
                picker.listBuilder.Release();
            }
        }
    }

    /// <summary>
    /// Only picks from the list set the role, and the event fires only on a real change.
    /// </summary>
    public IRightLevelDescriptor SelectedRole
    {
        get
        {
            return _selectedRole;
        }
        private set
        {
            if (_selectedRole == value)
            {
                return;
            }

            _selectedRole = value;

            if (OnSelectedRoleWasChanged != null)
            {
                OnSelectedRoleWasChanged(_selectedRole);
            }
        }
    }

    /// <summary>
    /// Items are rebuilt only when a different list object is assigned; changing the contents of
    /// the same list does not rebuild them.
    /// </summary>
    public List<IRightLevelDescriptor> AvailableRoles
    {
        get
        {
            return _availableRoles;
        }
        set
        {
            if (_availableRoles == value)
            {
                return;
            }

            _availableRoles = value;
            this.UpdateItems(this.AvailableRoles);
        }
    }

    /// <summary>
    /// Adapts a role descriptor to the picker, exposing its numeric Id as a string and its name.
    /// </summary>
    private class RoleWrapper : IUniqueData, IGotName
    {
        public IRightLevelDescriptor Descriptor
        {
            get;
            private set;
        }

        public string Id
        {
            get
            {
                return Descriptor.Id.ToString();
            }
        }

        public string nameStr
        {
            get
            {
                return Descriptor.Name;
            }
        }

        public RoleWrapper(IRightLevelDescriptor role)
        {
            Descriptor = role;
        }
    }

    protected override void Awake()
    {
        base.Awake();

        this.expandElement.onClick.AddListener(this.HandleToggleList);
        this.collapseElement.onClick.AddListener(this.HandleToggleList);

        this.picker.Init();
        this.picker.OnElementPicked += this.HandleItemPicked;

    }

    /// <summary>
    /// Creates the "Has no access" entry with id -1 and keeps its name in step with the current
    /// language, refreshing the box after each change.
    /// </summary>
    protected override void Start()
    {
        base.Start();

        this.HasNoAccessDescriptor = new RightLevelDescriptor(new EdAccessRoleHeader(-1, UserText.GetLocalizedString("Has no access")));
        Daltalia.Localization.LocalizationImpl.Instance.OnLanguageWasChanged += () =>
        {
            this.HasNoAccessDescriptor.ed.Name = UserText.GetLocalizedString("Has no access");
            Refresh();
        };
        this.UpdateContentHeight(this.maxVisibleElements);
    }

    /// <summary>
    /// Clears the fields without raising the change event, closes the dropdown and resets the
    /// picker.
    /// </summary>
    public void ResetModel()
    {
        _availableRoles = null;
        _selectedRole = null;

        AreItemsVisible = false;
        picker.ResetModel();
    }

    public RightLevelDescriptor HasNoAccessDescriptor { get; private set; }


    /// <summary>
    /// The height covers the roles plus the extra entry, capped at maxVisibleElements: 3 roles give
    /// 4 rows, 10 roles give 6. The selected role is matched by Id, so a fresh descriptor with the
    /// same Id stays selected. A null or empty list only closes the dropdown.
    /// </summary>
    private void UpdateItems(List<IRightLevelDescriptor> items)
    {
        if (items != null && items.Count > 0)
        {
            this.UpdateContentHeight(Mathf.Min(this.maxVisibleElements, items.Count + 1));

            var result = new List<IUniqueData>();

            IUniqueData selectedData = null;

            foreach (var role in items)
            {
                var data = new RoleWrapper(role);

                if ((this.SelectedRole != null) && (role.Id == this.SelectedRole.Id))
                {
                    selectedData = data;
                }

                result.Add(data);
            }
            result.Add(new RoleWrapper(this.HasNoAccessDescriptor));

            picker.Refresh(result, selectedData);
        }
        else
        {
            AreItemsVisible = false;
        }
    }

    private void UpdateContentHeight(int elements)
    {
        scrollContentLayout.minHeight = picker.listBuilder.GetHeightForXElements(elements);
    }

    /// <summary>
    /// Closes the list before storing the pick; every picker item is a RoleWrapper built by
    /// UpdateItems.
    /// </summary>
    private void HandleItemPicked(IUniqueData data)
    {
        AreItemsVisible = false;
        SelectedRole = (data as RoleWrapper).Descriptor;
    }

    /// <summary>
    /// Checked once per frame so that a click outside the open list closes it.
    /// </summary>
    private void LateUpdate()
    {
        if (!UIHelper.IsVisible(this))
        {
            return;
        }

        if (IsExternalClick)
        {
            this.OnExternalClick();
        }
    }

    private void OnExternalClick()
    {
        AreItemsVisible = false;
    }

    /// <summary>
    /// True only when the list is open, a left or right button went down this frame without the
    /// middle one, and the pointer is outside clickArea. A left click outside gives true; a left
    /// and middle click together give false.
    /// </summary>
    private bool IsExternalClick
    {
        get
        {
            if (!AreItemsVisible)
            {
                return false;
            }

            if ((!Input.GetMouseButtonDown(0) && !Input.GetMouseButtonDown(1)) || Input.GetMouseButtonDown(2))
            {
                return false;
            }

            if (RectTransformUtility.RectangleContainsScreenPoint(clickArea, Input.mousePosition))
            {
                return false;
            }

            return true;
        }
    }

    /// <summary>
    /// The expand and collapse buttons share this toggle.
    /// </summary>
    private void HandleToggleList()
    {
        AreItemsVisible = !AreItemsVisible;
    }
}
