/*
 * Coordinates the issue-marker screen. It wires the markers list, info, chat and filters panels to
 * marker-store, tracker, project and toolbar events, and shows or hides panels through
 * GUIMarkersAnimation. Store events mostly go into markersList first; a selection change then
 * comes back through HandleListStateChanged and refreshes the info and chat panels. The delete,
 * metatag, multi-select and export modes follow one pattern: close the other list mode, disable
 * the top bar and toolbar operations, block the other panels and lock the search field, then undo
 * it all in the matching Hide method. Panel visibility is always read from the animation
 * controller, and RefreshAllButtons copies it into the toggle buttons, whose state
 * OnViewButtonClicked then uses to choose between hide and show.
 */
using vim;
using ralveto;
using System;
using UnityEngine;
using System.Linq;
using System.Collections.Generic;
using Object = UnityEngine.Object;

using iGUI;

using input2.tools;

using aux;
using ui.common;
using services;


using info;
using ClashDetection;


//! GUI for marker issues
/*! GUI of markers panels, conducts top level logic
 * GUIMarkersAnimation controls how markers panels are made visible
*/
[RequireComponent(typeof(iGUIElement))]
[RequireComponent(typeof(GUIMarkersAnimation))]
public class GUIMarkers : MonoBehaviour, input2.IToggleConsumer, input2.IConsumer {
	public static GUIMarkers Instance => Singleton<GUIMarkers>.Instance;
	/// <summary>
	/// Both events start with a no-op handler, so the Invoke calls in Awake never run on a null
	/// delegate.
	/// </summary>
	public event Action<vim.Marker.Comment> OnCommentClicked = a => {};
	public event Action<vim.Marker.MarkupsComment> OnMarkupsImageCommentClicked = a => { };

	/// <summary>
	/// Stays null until SetCurrentToolBar runs, so every use below checks for null first.
	/// </summary>
	IssueTrackerToolbar currentToolbar;
	GUIMarkersAnimation animationController;

	[SerializeField] iGUIElement topBar2;
	[SerializeField] ToggleButton2 filtersButton;
	[SerializeField] ToggleButton2 chatButton;
	[SerializeField] ToggleButton2 infoButton;
	[SerializeField] ToggleButton toggleAllButton;
	
	[SerializeField] iGUIElement markerChatContainer;
	[SerializeField] public GUIMarkerChat markerChatPrefab;
	[NonSerialized] GUIMarkerChat _markerChat;
	/// <summary>
	/// Creates the chat from the prefab under its container on first access and reuses that
	/// instance afterwards. Awake touches it first, so it exists before any handler needs it.
	/// </summary>
	public GUIMarkerChat markerChat { get {
		if (_markerChat == null) {
			_markerChat = Object.Instantiate(markerChatPrefab, markerChatContainer.transform, false);
 
		}
		return _markerChat;
	} }

	[SerializeField] public GUIMarkersList markersList;
	[SerializeField] public iGUIMarkerInfo markerInfo;
	[SerializeField] public IssueFiltersPanel markerFilters;
	/// <summary>
	/// Awake links this to chatPanelVisible. Each panel show or hide then sets that value from the
	/// real CHAT visibility.
	/// </summary>
	public LateInitializationProps chatIsVisibleOnScreen = new LateInitializationProps();
	private EventedProperty<bool> chatPanelVisible = new EventedProperty<bool>();

	[SerializeField] SimpleFilterViewImpl filterInput;

	BaseVRControllersInput vrInput;
	Markers2 _markers2;
	ConsumersQueueAll queue;

	/// <summary>
	/// These extensions are compared with the lowercased extension of a path, without its dot.
	/// </summary>
	const string evvirelExt = "vimmrk";
	const string bcfExt = "bcfzip";
	const string bcf21Ext = "bcf";
	const string xlsxExt = "xlsx";

	/// <summary>
	/// Only INFO, CHAT and FILTERS have buttons. LIST and FILTERS_2 are missing here, so the d-pad
	/// stepping in ShowMoreIssueInfo and ShowLessIssueInfo skips them.
	/// </summary>
	private Dictionary<GUIMarkersAnimation.ePanel, ToggleButton2> panel2btn;

	public int VisiblePanelsCount() => animationController.VisiblePanelsCount();

	/// <summary>
	/// Enables the toolbar's operations and routes its buttons to the mode views and to import and
	/// export. Handlers are only added here.
	/// </summary>
	public void SetCurrentToolBar(IssueTrackerToolbar toolbar) {
		currentToolbar = toolbar;
		currentToolbar.ToggleOperationsActive(true);
		currentToolbar.OnDeleteClicked += ShowDeleteView;
		currentToolbar.OnMetatagClicked += ShowMetatagView;
		currentToolbar.OnMultiSelectClicked += ShowMultiSelectView;
		currentToolbar.OnExportClicked += OnExportClicked;
		currentToolbar.OnImportClicked += OnImportClicked;
		currentToolbar.OnUpdateBCFClicked += OnUpdateBCFClicked;
	}

	public void SetChatFocusAttach(IAttachId attach) {
		markerChat.attachIdToSelect = attach;
	}

	/*
		INIT
	*/

	Markers2 markers2 {
		// Fetches the Markers2 singleton on first use and caches it.
		get {
			if (_markers2 == null) {
				_markers2 = Singleton<Markers2>.Instance;
			}
			return _markers2;
		}
	}

	/// <summary>
	/// The chat is set up and linked to the visibility value first. Then every event source is
	/// subscribed, and the animation controller and buttons are wired. The hotkey queue is built
	/// last, because it registers the panels configured above.
	/// </summary>
	protected void Awake() {
		markerChat.Init(this.chatIsVisibleOnScreen);
		markerChat.SetChatType(Markers2.eGoBackToChatModes.IssueTracker);
		chatIsVisibleOnScreen.SetSecond(chatPanelVisible);
		
		panel2btn = new Dictionary<GUIMarkersAnimation.ePanel, ToggleButton2> {
			{ GUIMarkersAnimation.ePanel.INFO, infoButton },
			{ GUIMarkersAnimation.ePanel.CHAT, chatButton },
			{ GUIMarkersAnimation.ePanel.FILTERS, filtersButton },
		};

		Singleton<Markers2>.Instance.OnMarkersClosedWhenProjectClosed += HandleMarkersClosedWhenProjectClosed;
		markers2.OnMarkersLoaded += Markers2_OnMarkersLoaded;
		// A marker the user has just created is selected, and the info panel opens if it is
		// hidden. The chat stays as it is.
		markers2.OnMarkerCreatedByUser += m => { OpenMarkersAndPanels(m, openChat: false, openInfo: true); };

		markers2.OnMarkerClicked += Markers2_OnMarkerClicked;
		markers2.OnMarkerDoubleClickedInGUI += HandleMarkerDoubleClickedInGUI;
		markers2.OnMarkerClashGroupIconClickedInGUI += Markers2_OnMarkerClashGroupIconClickedInGUI;
		markers2.OnMarkersDeleted += OnMarkersDeleted;
		markers2.OnMarkersAdded += HandleMarkersAdded;
		markers2.OnMarkersChanged += HandleMarkersChanged;
		LSingleton<CompaniesTracker>.Instance.OnCompaniesChanged += HandleCompaniesTrackerUpdated;
		LSingleton<DepartmentsTracker>.Instance.OnDepartmentsChanged += HandleDepartmentsTrackerUpdated;
		LSingleton<LocationsTracker>.Instance.OnLocationsChanged += HandleLocationsTrackerUpdated;
		LSingleton<MissingAssigneeTracker>.Instance.OnEmailsChanged += HandleAssigneeTrackerUpdated;
		LSingleton<SheetsTagsCollector>.Instance.OnChanged += HandleSheetTagsChanged;
		markers2.OnTagsChanged += HandleTagsChanged;
		markers2.OnCommentsReaded += HandleCommentsReaded;
		markers2.OnMarkersSynced += HandleMarkersSynced;

		Singleton<Markers2>.Instance.OnLoadedProjectChanged += HandleLoadedProjectChanged;
		// Adding, removing or changing any project documents refreshes the filters' sheet lists.
		// The changed list itself is ignored.
		Singleton<ProjectManager>.Instance.Prj4_AddedDocuments += list => markerFilters.HandleSheetsChanged();
		Singleton<ProjectManager>.Instance.Prj4_RemovedDocuments += list => markerFilters.HandleSheetsChanged();
		Singleton<ProjectManager>.Instance.Prj4_ChangedDocuments += list => markerFilters.HandleSheetsChanged();

		markerChat.OnCommentClicked += c => {
			OnCommentClicked.Invoke(c);
		};
		markerChat.OnMarkupsImageCommentClicked += c => {
			OnMarkupsImageCommentClicked.Invoke(c);
		};

		markerChat.OnAttachClicked += MarkerChat_OnAttachImageClicked;
		markerChat.OnCdeAttachClicked += MarkerChat_OnCdeAttachClicked;

		markersList.OnDeleteDone += HideDeleteView;
		markersList.OnMetatagDone += HideMetatagView;
		markersList.OnMultiSelectStartEdit += HandleStartedMultiSelect;
		markersList.OnMultiSelectCancel += HideMultiSelectView;
		markersList.OnStateChanged += HandleListStateChanged;
		// RefreshInfoPanel does nothing while the info panel is hidden, so this costs nothing when
		// it is closed.
		markersList.OnMultiSelectedMarkersChanged += () => RefreshInfoPanel();

		markerInfo.OnTogglingSingleEditGUI += OnSingleInfoEditToggle;
		markerInfo.OnAppliedMultiEdit += HandleAppliedMultiEdit;
		markerInfo.OnCanceledMultiEdit += HandleCanceledMultiEdit;

		// The filters panel is registered as a list filter with order 0. Its clash filter is then
		// connected to the list.
		markerFilters.OrderID = 0;
		AddFilter(markerFilters);
		this.markersList.ConnectClashFilerRequest(this.markerFilters.customClashFilter);
		markerFilters.OnSecondPanelNeedChanged += MarkerFilters_SecondPanelNeedChanged;
		// Each edit of the search box becomes the filters' custom search text.
		filterInput.OnFilterValueChanged += () => {
			markerFilters.SetCustomSearchFilter(filterInput.TextField.Value);
			};

		// The controller is assigned only here. Handlers subscribed earlier in Awake use it only
		// when their events fire later.
		animationController = GetComponent<GUIMarkersAnimation>();
		
		filtersButton.clickCallback += HandleFlitersClicked;
		chatButton.clickCallback += HandleChatClicked;
		infoButton.clickCallback += HandleInfoClicked;
		toggleAllButton.clickCallback += ToggleMarkersClicked;

		vrInput = Singleton<VRManager>.Instance.Controllers;

		animationController.OnPanelShowed += AnimationController_OnPanelShowed;
		animationController.OnPanelHidden += AnimationController_OnPanelHidden;

		GlobalObservers.isProcoreRFIIntegrationActive.OnChanged += HandleProcoreIntegrationActiveChanged;
		// A change in whether integrations can be used refreshes the info panel. The new value is
		// ignored.
		GlobalObservers.canOperateWithIntegrations.OnChanged += new System.Action<bool>(canOperate => RefreshInfoPanel());

		InitHotkeys();
	}

	private void HandleMarkersClosedWhenProjectClosed() {
		markersList.RebuildList();
	}

	/*
		INPUT
	*/

	bool input2.IToggleConsumer.IsActive { get { return true; } }

	/// <summary>
	/// The queue is named "Markers" and registers info, chat and list in that order. The two
	/// explicit interface members below forward all input and logging to it.
	/// </summary>
	void InitHotkeys() {
		queue = new ConsumersQueueAll("Markers", true);
		queue.Register(markerInfo);
		queue.Register(markerChat);
		queue.Register(markersList);
	}

	void input2.IConsumer.Consume(input2.IReusableData inputData) {
		queue.Consume(inputData);
	}

	void input2.IConsumer.Fill(input2.Input2Log log) {
		queue.Fill(log);
	}

	/*
		ACTIONS
	*/

	private void Markers2_OnMarkersLoaded() {
		// A fresh load rebuilds the list and forces both panels to refresh, even if they are
		// hidden, so they show current data when opened.
		this.markersList.RebuildList();
		this.RefreshInfoPanel(true);
		RefreshChatPanel(true);
	}

	/// <summary>
	/// Runs after Awake, so the animation controller is set. Only the list is shown at start, and
	/// the buttons are synced to that.
	/// </summary>
	void Start() {
		animationController.SetVisibleAsDefault(GUIMarkersAnimation.ePanel.LIST);
		RefreshAllButtons();
	}

	/// <summary>
	/// FILTERS_2 is never left open without FILTERS, so it is hidden whenever FILTERS is gone. The
	/// filters panel is told it has closed whenever FILTERS is not visible, even when another panel
	/// was the one hidden.
	/// </summary>
	private void AnimationController_OnPanelHidden(GUIMarkersAnimation.ePanel panel) {
		chatPanelVisible.Value = animationController.IsVisible(GUIMarkersAnimation.ePanel.CHAT);
		
		if (animationController.IsVisible(GUIMarkersAnimation.ePanel.FILTERS_2) 
			&& !animationController.IsVisible(GUIMarkersAnimation.ePanel.FILTERS)) {
			animationController.Hide(GUIMarkersAnimation.ePanel.FILTERS_2);
		}
		if (!animationController.IsVisible(GUIMarkersAnimation.ePanel.FILTERS)) {
			markerFilters.HandleThisPanelClosed();
		}

		RefreshAllButtons();
	}

	private void AnimationController_OnPanelShowed(GUIMarkersAnimation.ePanel panel) {
		chatPanelVisible.Value = animationController.IsVisible(GUIMarkersAnimation.ePanel.CHAT);

		// If the visible panels need more than 256 each, room is made. Example: width 1000 with 4
		// panels gives 1024 > 1000. Opening a filters panel then hides the chat; opening any other
		// panel collapses the filters' second panel instead.
		if (animationController.VisiblePanelsCount() * 256 > UnityHelpers.ui3ScreenWidth) {
			if (panel == GUIMarkersAnimation.ePanel.FILTERS || panel == GUIMarkersAnimation.ePanel.FILTERS_2) {
				animationController.Hide(GUIMarkersAnimation.ePanel.CHAT);
			} else {
				markerFilters.CollapseCustomFilterSecondPanel();
			}
		}

		RefreshAllButtons();
	}

	/// <summary>
	/// Makes FILTERS_2 visibility match what the filters panel asks for. Nothing is animated when
	/// they already agree. Listeners hear the new panel count only after the animation ends.
	/// </summary>
	private void MarkerFilters_SecondPanelNeedChanged() {
		var firePanelsChanges = new Action(() => FirePanelsChanged());

		var isVisible = animationController.IsVisible(GUIMarkersAnimation.ePanel.FILTERS_2);

		if (markerFilters.NeedSecondPanelOpened != isVisible) {
			if (markerFilters.NeedSecondPanelOpened) {
				animationController.Show(GUIMarkersAnimation.ePanel.FILTERS_2, callback: firePanelsChanges);
			} else {
				animationController.Hide(GUIMarkersAnimation.ePanel.FILTERS_2, callback: firePanelsChanges);
			}
		}
	}

	private void Markers2_OnMarkerClicked(Markers2.IssueClick clickData) {
		// A click in the scene keeps the current clash mode when the issue is already selected.
		// Other clicks pass their own clash mode and clash id.
		if (clickData.inScene) {
			markersList.SelectIssueAndPreserveCurrentClashModeIfTheSame(clickData.issue);
		} else {
			markersList.SelectMarker(clickData.issue, clickData.InClashMode, clickData.clashId);
		}
	}

	private void Markers2_OnMarkerClashGroupIconClickedInGUI(MarkerComponent comp, bool openClashMode) {
		markersList.ToggleClashMode(comp, openClashMode);
	}

	public void AddFilter(FilterRequest<MarkerElement2> filter) {
		markersList.AddFilter(filter);
	}

	public void RemoveFilter(FilterRequest<MarkerElement2> filter) {
		markersList.RemoveFilter(filter);
	}

	/// <summary>
	/// Read through the list on each access. It is null when no issue is selected, and callers
	/// check this.
	/// </summary>
	MarkerComponent selectedIssue { get { return markersList.selectedIssue; } }


	/*
		PUBABLE
	*/

	public string GetFiltersString() {
		// Any non-empty search text makes this return the no-matches text instead of a description
		// of the active filters.
		if (!string.IsNullOrEmpty(filterInput.TextField.Value)) {
			return UserText.NoMatchesFound;
		}
		return markerFilters.GetFiltersString();
	}

	public void OpenMarkersAndPanels(MarkerComponent comp, bool openChat, bool openInfo) {
		// The issue is selected first, so the panel opened below shows it.
		markersList.SelectIssueAndPreserveCurrentClashModeIfTheSame(comp);

		// Only one panel is opened. When both are asked for, an error is logged and the else-if
		// opens only the chat.
		if (openChat && openInfo) {
			Debug.LogError("animation wont work");
		}

		// The visibility checks matter because the Toggle methods would close a panel that is
		// already open.
		if (openChat && !ChatVisible) {
			ToggleChat();
		} else if (openInfo && !InfoVisible) {
			ToggleInfo();
		}
	}

	public void OpenChatPanel(ChatMessageController.Data? inputData = null) {
		// When the chat is hidden, ToggleChat refreshes it and fills the input before opening it.
		// When it is already open, only the input is filled.
		if (!ChatVisible) {
			ToggleChat(inputData);
		} else {
			if (inputData != null) {
				markerChat.FillInputData(inputData.Value);
			}
		}
	}

	public void ClearFilterInput() {
		filterInput.Clear();
	}

	public void HandleCurrentMarkerCommentsAdded(MarkerComponent marker,
		List<vim.Marker.Comment> comments) {
		// Wraps the one marker as a change that does not move any issue positions. The chat then
		// appends the new comments.
		var i = new Markers2.IssueChange(marker);
		this.markersList.HandleMarkersChanged(new List<Markers2.IssueChange> { i }, false); // need update marker last activeTime
		this.markerChat.HandleCurrentMarkerCommentsAdded(marker, comments);
	}

	public void HandleMarkerCommentsAdded(MarkerComponent marker) {
		var i = new Markers2.IssueChange(marker);
		this.markersList.HandleMarkersChanged(new List<Markers2.IssueChange> { i }, false); // need update marker last activeTime

	}

	/// <summary>
	/// Leaves every list mode. Each Hide method does nothing unless its mode is active, and the top
	/// bar is re-enabled in any case.
	/// </summary>
	public void Clean() {
		markerFilters.HandleThisPanelClosed();
		markerInfo.ForceCloseAnyEditPanel();
		this.HideDeleteView();
		HideExportView();
		HideMetatagView();
		HideMultiSelectView();
		topBar2.setEnabled(true);
	}

	private void HandleListStateChanged(GUIMarkersList.ChangeData change) {
		// The panels refresh only when the selection changed. Listeners get every change.
		if (change.SelectedChanged)
			RefreshVisiblePanels();

		OnListStateChanged?.Invoke(change);
	}

	private void HandleMarkersSynced() {
		// The list is sorted only while both the tracker screen and the list are visible. The
		// selected issue's comments are synced in any case.
		if (Singleton<IssueTrackerScreen>.Instance.Visible && this.markersList.isVisible()) {
			this.markersList.SortMarkers();
		}

		if (this.selectedIssue != null) {
			this.markers2.SyncComments(this.selectedIssue.data);
		}
	}

	/// <summary>
	/// Each refresh does nothing for a panel that is not visible.
	/// </summary>
	private void RefreshVisiblePanels() {
		this.RefreshChatPanel();
		this.RefreshInfoPanel();
	}


	private void HandleMarkerDoubleClickedInGUI(MarkerComponent comp) {
		// A double click only opens the chat; it never closes it.
		if (this.ChatVisible == false) {
			this.ToggleChat();
		}
	}

	private void HandleMarkersAdded(List<MarkerComponent> comps) {
		this.markersList.AddNewMarkers(comps);
	}

	public event Action<MarkerComponent, vim.Marker.Field> OnSelectedMarkerPropsChanged;
	public event Action<int> OnOpenedPanelsCountChanged;
	public event Action<GUIMarkersList.ChangeData> OnListStateChanged;

	
	private void HandleMarkersChanged(List<Markers2.IssueChange> changes, bool allIssuesPositionChanged) {
		this.markersList.HandleMarkersChanged(changes, allIssuesPositionChanged);

		// The info panel is rebuilt only when the selected issue's type (stamp or not: its stamp
		// abbreviation) changed. Other field changes are only forwarded to listeners.
		if (selectedIssue != null) {
			var curIssueGuid = selectedIssue.data.GUID;
			// Find returns null when the selected issue is not among the changes. In that case
			// neither a refresh nor the event happens.
			var curChange = changes.Find(ch => ch.issue.data.GUID == curIssueGuid);

			if (curChange != null) {
				// The fields value is a flag set. The info panel is rebuilt only when the
				// StampAbbr bit is among the changed fields.
				if ((curChange.fields & vim.Marker.Field.StampAbbr) != 0) {
					this.RefreshInfoPanel();
				}
				this.OnSelectedMarkerPropsChanged?.Invoke(curChange.issue, curChange.fields);
			}
		}
	}

	private void OnMarkersDeleted(List<MarkerComponent> comps) {
		// When the selected issue is being deleted, the list is asked for the next marker before
		// DeleteMarkers removes the deleted set.
		if (this.selectedIssue != null) {
			var curIssueGuid = selectedIssue.data.GUID;
			var deleted = comps.Exists(m => m.data.GUID == curIssueGuid);
			if (deleted) {
				this.markersList.SelectNextMarker(comps);
			}
		}

		this.markersList.DeleteMarkers(comps);
	}

	/// <summary>
	/// These tracker handlers only forward each change to the filters panel, so it can rebuild the
	/// matching filter choices.
	/// </summary>
	private void HandleAssigneeTrackerUpdated() {
		this.markerFilters.HandleAssigneeTrackerUpdated();
	}

	private void HandleSheetTagsChanged() {
		markerFilters.HandleSheetTagsChanged();
	}

	private void HandleLocationsTrackerUpdated() {
		this.markerFilters.HandleLocationsTrackerUpdated();
	}

	private void HandleDepartmentsTrackerUpdated() {
		this.markerFilters.HandleDepartmentsTrackerUpdated();

	}

	private void HandleCompaniesTrackerUpdated() {
		this.markerFilters.HandleCompaniesTrackerUpdated();
	}

	/// <summary>
	/// A project switch clears the search text, re-enables toolbar operations if a toolbar is set,
	/// and reloads the sheet filters.
	/// </summary>
	private void HandleLoadedProjectChanged(Project obj) {
		filterInput.Clear();

		if (currentToolbar != null) {
			currentToolbar.ToggleOperationsActive(true);
		}
		markerFilters.HandleSheetsChanged();
	}

	private void HandleTagsChanged() { 
		markerFilters.HandleTagsChanged();
	}
	
	private void HandleCommentsReaded(MarkerComponent comp) {
		this.markersList.HandleCommentsReaded(comp);	
	}

	private void MarkerChat_OnAttachImageClicked(MarkerAttach clickData) {
		// The chat state is created in issue-tracker mode and passed with the attachment, so the
		// viewer can go back to this chat.
		GUIMarkerChat.ShowAttachmentInEmbeddedOrExternalViewer(clickData, IssueChatState.Create(clickData, Markers2.eGoBackToChatModes.IssueTracker));
	}

	private void MarkerChat_OnCdeAttachClicked(GUIMarkerChat.CdeAttachClick clickData) {
		GUIMarkerChat.ShowCdeAttachmentInEmbeddedOrExternalViewer(clickData, IssueChatState.Create(clickData, Markers2.eGoBackToChatModes.IssueTracker));
	}
	
	/// <summary>
	/// While a single issue is being edited, the toolbar operations, top bar, list, filters and
	/// chat are disabled or blocked. List modes other than NORMAL and MULTI_EDIT are closed first.
	/// </summary>
	private void OnSingleInfoEditToggle(bool editEnabled) {
		if (currentToolbar != null) {
			currentToolbar.ToggleOperationsActive(!editEnabled);
		}

		if (editEnabled && markersList.currentMode != MarkerElement2.State.NORMAL
			&& markersList.currentMode != MarkerElement2.State.MULTI_EDIT) {
			markersList.HideCurrentMode();
		}

		topBar2.setEnabled(!editEnabled);

		markersList.ToggleBlock(editEnabled);
		markerFilters.ToggleBlock(editEnabled);
		markerChat.ToggleBlock(editEnabled);
	}

	// import export
	void OnImportClicked() {
		// Each chosen path is handled on its own. Example: "a.BCFZIP" lowercases to "bcfzip" and
		// takes the BCF route; anything else takes the regular route. A statistic is recorded for
		// every path, even when the BCF import waits for a scene or never runs.
		Action<string[]> do_act = paths => {
			foreach (var path in paths) {
				var ext = path.GetFileExtensionNoDot().ToLower();
				var isBcf = ext == bcfExt || ext == bcf21Ext;
				if (isBcf) {
					// BCF import needs the 3D scene. When the project has one that is not loaded,
					// the user is asked first; the import runs only if they agree and the scene
					// reaches Loaded.
					if (LoadedProject.HasScene() && SceneLoader.State == SceneLoader.StateEnum.NotLoaded) {
						Action<bool> afterLoad = yes => {
							if (yes) {
								Scene3DHelper.LoadTheSceneIfNotLoaded(state => {
									if (state == SceneLoader.StateEnum.Loaded) {
										LaunchBCFImport(path);
									}
								}, false);
							}
						};
						Scene3DHelper.ShowBCFActionRequires3D(UserText.BCFImport, afterLoad);
					} else {
						LaunchBCFImport(path);
					}
				} else {
					LaunchRegularImport(path);
				}

				Statistics.AddStat(vim.StatActionType.USER_TAB_AR, "type", isBcf ? "BCF" : "Vimmrk");
			}
		};

		// Cancelling the dialog imports nothing.
		Action<bool, string[]> pre_act = (chosen, paths) => {
			if (chosen == false)
				return;
			do_act(paths);
		};

		// Maps each label shown in the dialog to the semicolon-separated file patterns it accepts.
		var filter = new Dictionary<string, string> {
			{ $"All (*.{evvirelExt}, *.{bcf21Ext}, *.{bcfExt})", $"*.{evvirelExt};*.{bcf21Ext};*.{bcfExt}" },
			{ $"Evvirel (*.{evvirelExt})", "*.vimmrk" },
			{ $"BCF (*.{bcf21Ext}, *.{bcfExt})", $"*.{bcf21Ext};*.{bcfExt}" }
		};

		NativeDialogs.OpenSelectFileDialog(pre_act, filter, true);
	}

	/// <summary>
	/// Each file gets its own importer.
	/// </summary>
	private static void LaunchRegularImport(string path) {
		var importer = new IssuesImporterRegular();
		importer.Import(path);
	}

	private static void LaunchBCFImport(string path) {
		var importer = new IssuesImporterBCF();
		importer.Import(path);
	}

	// api for refresh panels

	void RefreshAllButtons() {
		// A button's state is 1 when its panel is visible and 0 otherwise. OnViewButtonClicked
		// reads these states, so they must be refreshed after every animation.
		filtersButton.CurrentState = animationController.IsVisible(GUIMarkersAnimation.ePanel.FILTERS) ? 1 : 0;
		chatButton.CurrentState = animationController.IsVisible(GUIMarkersAnimation.ePanel.CHAT) ? 1 : 0;
		infoButton.CurrentState = animationController.IsVisible(GUIMarkersAnimation.ePanel.INFO) ? 1 : 0;
		toggleAllButton.CurrentState = animationController.IsVisibleMoreThanOne() ? 1 : 0;
	}

	/// <summary>
	/// With two or more panels open, this hides them all. Otherwise it opens all of them, and
	/// refreshes the chat or info only if that panel was closed before and is open after the
	/// animations. FirePanelsChanged runs right after starting the animations, not from their
	/// callbacks.
	/// </summary>
	void ToggleMarkersClicked() {
		if (animationController.IsVisibleMoreThanOne()) {
			animationController.HideAll(RefreshAllButtons);
		} else {
			var wasChatOpened = this.ChatVisible;
			var wasInfoOpened = this.InfoVisible;

			Action reaction = () => {
				RefreshAllButtons();
				
				if (wasChatOpened == false && this.ChatVisible == true) {
					RefreshChatPanel();
				}

				if (wasInfoOpened == false && this.InfoVisible == true) {
					RefreshInfoPanel();
				}
			};

			ShowAll(reaction);
		}

		FirePanelsChanged();
	}

	/// <summary>
	/// Panels open one after another: each Show starts from the callback of the one before, and
	/// onFinish runs after CHAT.
	/// </summary>
	private void ShowAll(Action onFinish) {
		var filtersNeedSecondPanel = markerFilters.NeedSecondPanelOpened;

		if (filtersNeedSecondPanel == false) {
			this.animationController.Show(GUIMarkersAnimation.ePanel.INFO, callback: () => {
				this.animationController.Show(GUIMarkersAnimation.ePanel.FILTERS, callback: () => {
					this.animationController.Show(GUIMarkersAnimation.ePanel.CHAT, callback: onFinish);
				});
			});
		} else {
			// The second filter panel joins only when the width is at least 1280. Example: at 1024
			// it is collapsed and only INFO, FILTERS and CHAT open.
			var hasMinimalWidthToBeShownSimult = UnityHelpers.ui3ScreenWidth >= 1280;

			if (hasMinimalWidthToBeShownSimult) {
				this.animationController.Show(GUIMarkersAnimation.ePanel.INFO, callback: () => {
					this.animationController.Show(GUIMarkersAnimation.ePanel.FILTERS, callback: () => {
						this.animationController.Show(GUIMarkersAnimation.ePanel.FILTERS_2, callback: () => {
							this.animationController.Show(GUIMarkersAnimation.ePanel.CHAT, callback: onFinish);
						});
					});
				});
			} else {
				markerFilters.CollapseCustomFilterSecondPanel();
				this.animationController.Show(GUIMarkersAnimation.ePanel.INFO, callback: () => {
					this.animationController.Show(GUIMarkersAnimation.ePanel.FILTERS, callback: () => {
						this.animationController.Show(GUIMarkersAnimation.ePanel.CHAT, callback: onFinish);
					});
				});
			}
		}
	}

	void ShowMultiSelectView() {
		// Multi-select, metatag, export and delete are all refused while the list is in
		// clash-group mode.
		if (markersList.isClashGroupMode) {
			return;
		}
		if (!markersList.IsInMultiSelectMode()) {

			markerInfo.ForceCloseAnyEditPanel();
			this.topBar2.setEnabled(false);
			markersList.HideCurrentMode();
			if (currentToolbar != null) {
				currentToolbar.ToggleOperationsActive(false);
				currentToolbar.ToggleMultiselect(true);
			}
			markersList.ShowMultiSelectView();
			// The info panel is opened if its button is off, so it can show the multi-selection.
			// If it is already open, it is only refreshed.
			if (infoButton.IsOff) {
				ToggleInfo();
			} else {
				RefreshInfoPanel(); // it's been visible
			}
			ToggleBlockNoList(true);
			// ReturnFalse rejects every edit of the search field while the mode is on. The guard
			// on IsInMultiSelectMode adds it once per entry, and the Hide method removes it once.
			filterInput.TextField.ShouldChangeValue += ReturnFalse;
		}
	}

	void HideMultiSelectView() {
		if (markersList.IsInMultiSelectMode()) {
			if (currentToolbar != null) {
				currentToolbar.ToggleOperationsActive(true);
				currentToolbar.ToggleMultiselect(false);
			}
			ToggleBlockNoList(false);
			markersList.ToggleBlock(false);
			markersList.HideCurrentMode();
			topBar2.setEnabled(true);
			RefreshInfoPanel();
			filterInput.TextField.ShouldChangeValue -= ReturnFalse;
		}
	}

	/// <summary>
	/// The info panel is unblocked for editing the selection, and the list is blocked with its
	/// multi-select bar hidden. HandleCanceledMultiEdit reverses all three.
	/// </summary>
	private void HandleStartedMultiSelect() {
		markerInfo.ToggleBlock(false);
		markersList.ToggleBlock(true);
		markersList.ToggleMultiSelectBar(false);
	}

	private void HandleCanceledMultiEdit() {
		markerInfo.ToggleBlock(true);
		markersList.ToggleBlock(false);
		markersList.ToggleMultiSelectBar(true);
	}

	/// <summary>
	/// Applying a multi-edit also leaves multi-select mode.
	/// </summary>
	private void HandleAppliedMultiEdit() {
		HideMultiSelectView();
	}



	void ShowMetatagView() {
		// Tagging requires a project with a 3D scene and Evvirel Plus or a local project. The user
		// is told why when either check fails.
		if (!LoadedProject.HasScene()) {
			MessageBoxPopup.Instance.ShowInformation(UserText.MetatagIssuesOnlyOn3d);
			return;
		}
		if (!ClashTestsRightsHelper.IsEvvirelPlusEnabledOrLocalProject()) {
			var caption = string.Format(UserText.IssueLocationTagging_NoEvvirelPlusCaption, "", ClashTestsRightsHelper.NormeraPlusRed);
			MessageBoxPopup.Instance.ShowInformation(caption);
			return;
		}

		// The clash-group check comes after the two messages, so the user learns about a missing
		// scene or right even in clash-group mode.
		if (markersList.isClashGroupMode) {
			return;
		}
	
		if (!markersList.IsInMetatagMode()) {
			markerInfo.ForceCloseAnyEditPanel();
			this.topBar2.setEnabled(false);
			markersList.HideCurrentMode();
			if (currentToolbar != null) {
				currentToolbar.ToggleOperationsActive(false);
				currentToolbar.ToggleMetatag(true);
			}
			markersList.ShowMetatagView();
			ToggleBlockNoList(true);
			filterInput.TextField.ShouldChangeValue += ReturnFalse;
		}
	}

	void HideMetatagView() {
		if (markersList.IsInMetatagMode()) {
			if (currentToolbar != null) {
				currentToolbar.ToggleOperationsActive(true);
				currentToolbar.ToggleMetatag(false);
			}
			ToggleBlockNoList(false);
			markersList.HideCurrentMode();
			topBar2.setEnabled(true);
			filterInput.TextField.ShouldChangeValue -= ReturnFalse;
		}
	}
	
	void OnUpdateBCFClicked() {
		ShowExportView(isUpdateBCF: true);
	}

	void OnExportClicked() {
		ShowExportView(isUpdateBCF: false);
	}

	/// <summary>
	/// One export view serves both plain export and BCF update; the flag decides which toolbar
	/// button lights up and which handler runs.
	/// </summary>
	void ShowExportView(bool isUpdateBCF) {
		if (markersList.isClashGroupMode) {
			return;
		}

		if (!markersList.IsInExportMode()) {
			markerInfo.ForceCloseAnyEditPanel();
			topBar2.setEnabled(false);
			markersList.HideCurrentMode();
			if (currentToolbar != null) {
				currentToolbar.ToggleOperationsActive(false);
				currentToolbar.ToggleUpdateBFF(isUpdateBCF);
				currentToolbar.ToggleExport(!isUpdateBCF);
			}

			// Both handlers are removed before one is added, so exactly one of them reacts to
			// OnExportDone.
			markersList.OnExportDone -= HandleStandardExport;
			markersList.OnExportDone -= HandleBCFExport;
			
			if (isUpdateBCF) {
				markersList.OnExportDone += HandleBCFExport;
			} else {
				markersList.OnExportDone += HandleStandardExport;	
			}

			markersList.ShowExportView();
			ToggleBlockNoList(true);
			filterInput.TextField.ShouldChangeValue += ReturnFalse;
		}
	}

	void HideExportView() {
		if (markersList.IsInExportMode()) {
			if (currentToolbar != null) {
				currentToolbar.ToggleOperationsActive(true);
				currentToolbar.ToggleUpdateBFF(false);
				currentToolbar.ToggleExport(false);
			}
			ToggleBlockNoList(false);
			markersList.HideCurrentMode();
			topBar2.setEnabled(true);
			filterInput.TextField.ShouldChangeValue -= ReturnFalse;
		}
	}

	void HandleBCFExport() {
		// The selection is read before the view closes. With nothing selected, no dialog opens.
		// paths[0] is used only when the user chose a file.
		var selected = GetSelectedMarkersAndCloseExportView();
		if (selected.Any()) {
			Action<bool, string[]> did_choose = (chosen, paths) =>
				OnExportFileChosen(chosen, chosen ? paths[0] : null, selected, true);
			var filter = new Dictionary<string, string> {
				{ "BCF (*.bcf)", "*.bcf" }
			};
			NativeDialogs.OpenSelectFileDialog(did_choose, filter, false);
		}
	}

	void HandleStandardExport() {
		var selected = GetSelectedMarkersAndCloseExportView();
		if (selected.Any()) {
			Action<bool, string> did_choose = (chosen, path) => OnExportFileChosen(chosen, path, selected, false);
			var suggest_name = string.Empty;
			// Example: 3 selected in a project titled "Tower" suggests "Tower_issues"; one issue
			// with Id 42 suggests "issue_42". The dialog offers three formats and defaults to the
			// first.
			if (selected.Count > 1) {
				suggest_name = $"{LoadedProject.Instance.Title}_issues";
			} else {
				suggest_name = "issue_" + selected.First().Id.ToString();
			}

			var filter = string.Empty;
			filter = NativeDialogs.MakeExtensionFilterString(new List<NativeDialogs.ExtensionFilter> {
				new NativeDialogs.ExtensionFilter(evvirelExt, "Evvirel"),
				new NativeDialogs.ExtensionFilter(bcf21Ext, "BCF"),
				new NativeDialogs.ExtensionFilter(xlsxExt, "Excel")
			});
			var current_extension = evvirelExt;
			NativeDialogs.ShowSaveFileDialog(did_choose, suggest_name, filter, current_extension);
		}
	}

	/// <summary>
	/// A new exporter writes the markers only when the user picked a path.
	/// </summary>
	void OnExportFileChosen(bool chosen, string path, List<vim.Marker> selected, bool isBCF) {
		if (chosen) {
			var exporter = new IssuesExporter();
			exporter.Export(path, selected, isBCF);
		}
	}

	/// <summary>
	/// Turns the selected list elements into marker data, then leaves export mode.
	/// </summary>
	List<vim.Marker> GetSelectedMarkersAndCloseExportView() {
		var selected = markersList.GetSelected().ConvertAll(m => m.markerComponent.data);
		HideExportView();
		return selected;
	}

	void Update() {
		// Controller input is polled only while the tracker screen is visible.
		if (Singleton<IssueTrackerScreen>.Instance.Visible == false) {
			return;
		}

		TogglePanelsWithXboxUpdate();
		TogglePanelsWithViveUpdate();
	}

	void TogglePanelsWithViveUpdate() {
		// Works only when the right pad is used for GUI scrolling. Pushing right closes a panel;
		// pushing left opens one.
		if (vrInput != null && vrInput.UseRightPadForGuiScroll) {
			if (vrInput.RightControllerDpadDownRight()) {
				ShowLessIssueInfo();
			} else if (vrInput.RightControllerDpadDownLeft()) {
				ShowMoreIssueInfo();
			}
		}
	}

	/// <summary>
	/// Remembers whether the d-pad was held on the last frame, so one push toggles just once.
	/// </summary>
	bool wasDpadX;
	void TogglePanelsWithXboxUpdate() {
		var dpadX = 0f;
		// While IsSpinningBugPresent is true, the axis is never read and stays 0.
		if (!InputSpaceWare.IsSpinningBugPresent) {
			dpadX = Input.GetAxis("360DpadX");

		}
		// Example: holding left at -1 for ten frames opens one panel on the first frame. A value
		// under 0.01 counts as released and re-arms the d-pad.
		if (Mathf.Abs(dpadX) < 0.01) {
			// so not to toggle accidentally
			wasDpadX = false;
			return;
		}
		if (!wasDpadX) {
				if (dpadX < 0) {
					ShowMoreIssueInfo();
				} else {
					ShowLessIssueInfo();
				}
		}
		
		wasDpadX = true;
	}


	/// <summary>
	/// Opens the first hidden panel in openOrder that has a button: chat, then info, then filters.
	/// Nothing happens when the controller says the most panels are already shown. The chat is
	/// refreshed after it finishes animating in.
	/// </summary>
	private void ShowMoreIssueInfo() {
		if (animationController.IsMaximumPanelsVisible() == false) {
			foreach (var curPanel in openOrder) {
				if (!animationController.IsVisible(curPanel) && panel2btn.ContainsKey(curPanel)) {
					if (curPanel == GUIMarkersAnimation.ePanel.CHAT) {
						OnViewButtonClicked(panel2btn[curPanel], curPanel,
							onAnimationFinish: () => RefreshChatPanel());
					} else {
						OnViewButtonClicked(panel2btn[curPanel], curPanel);
					}
					break;
				}
			}
		}
	}

	private void ShowLessIssueInfo() {
		// Walks openOrder backwards, so filters close first, then info, then chat. Only the first
		// visible panel found is hidden.
		for (var i = openOrder.Count - 1; i >= 0; i--) {
			var curPanel = openOrder[i];
			if (animationController.IsVisible(curPanel) 
				&& panel2btn.ContainsKey(curPanel)) {
				OnViewButtonClicked(panel2btn[curPanel], curPanel);
				break;
			}
		}
	}

	/// <summary>
	/// Same pattern as the other modes. The list's own delete flow ends it through OnDeleteDone,
	/// which calls HideDeleteView.
	/// </summary>
	void ShowDeleteView() {
		if (markersList.isClashGroupMode) {
			return;
		}
		
		if (!markersList.IsInDeleteMode()) {
			markerInfo.ForceCloseAnyEditPanel();
			this.topBar2.setEnabled(false);
			markersList.HideCurrentMode();
			if (currentToolbar != null) {
				currentToolbar.ToggleOperationsActive(false);
				currentToolbar.ToggleDelete(true);
			}
			
			markersList.ShowDeleteView();
			ToggleBlockNoList(true);
			filterInput.TextField.ShouldChangeValue += ReturnFalse;
		}
	}

	/// <summary>
	/// Matches the search field's ShouldChangeValue signature and refuses every change.
	/// </summary>
	private bool ReturnFalse(string arg1, string arg2) => false;

	void HideDeleteView() {
		if (markersList.IsInDeleteMode()) {
			if (currentToolbar != null) {
				currentToolbar.ToggleOperationsActive(true);
				currentToolbar.ToggleDelete(false);
			}
			ToggleBlockNoList(false);
			markersList.HideCurrentMode();
			topBar2.setEnabled(true);
			filterInput.TextField.ShouldChangeValue -= ReturnFalse;
		}
	}

	/// <summary>
	/// Blocks every panel except the list, which stays usable in the active mode.
	/// </summary>
	void ToggleBlockNoList(bool block) {
		markerFilters.ToggleBlock(block);
		markerInfo.ToggleBlock(block);
		markerChat.ToggleBlock(block);
	}

	// panel events

	void HandleFlitersClicked() {
		OnViewButtonClicked(filtersButton, GUIMarkersAnimation.ePanel.FILTERS);
	}

	void HandleChatClicked() {
		ToggleChat();
	}

	void ToggleChat(ChatMessageController.Data? inputData = null) {
		// The chat is filled before the toggle, so it shows current content while animating in.
		// After a hide, the second refresh does nothing because the chat is no longer visible.
		RefreshChatPanel(forceIfNotVisible: true, inputData);
		OnViewButtonClicked(chatButton, GUIMarkersAnimation.ePanel.CHAT, onAnimationFinish: () => RefreshChatPanel());
		
	}

	void HandleInfoClicked() {
		ToggleInfo();
	}

	void ToggleInfo() {
		// Filled while still hidden, so the panel is current as it appears.
		RefreshInfoPanel(evenIfHidden: true);
		OnViewButtonClicked(infoButton, GUIMarkersAnimation.ePanel.INFO);
	}

	void RefreshInfoPanel(bool evenIfHidden = false) {
		if (evenIfHidden || InfoVisible) {
			
			// In multi-select mode the panel shows all selected markers. Otherwise it shows the
			// selected issue with the list's clash id, or an empty view when nothing is selected.
			if (markersList.IsInMultiSelectMode()) {
				markerInfo.RefreshMultipleView(
					this.markersList.GetSelected().ConvertAll(m => m.markerComponent));
			} else if (selectedIssue != null) {
				markerInfo.RefreshSingleView(selectedIssue, markersList.selectedClashId);
			} else {
				markerInfo.RefreshSingleView(null, null);
			}
		}
	}

	void RefreshChatPanel(bool forceIfNotVisible = false, ChatMessageController.Data? inputData = null) {
		if (forceIfNotVisible || ChatVisible) {
			// With no issue selected, the chat is cleared and any input data is dropped.
			if (selectedIssue != null) {
				markerChat.Refresh(selectedIssue, markersList.selectedClashId);
				if (inputData != null) {
					markerChat.FillInputData(inputData.Value);
				}
			} else {
				markerChat.Clear();
			}
		}
	}

	private void HandleProcoreIntegrationActiveChanged(bool active) {
		RefreshInfoPanel();
	}

	/// <summary>
	/// Both come from the animation controller, not from button states, so they are right even
	/// mid-toggle.
	/// </summary>
	bool ChatVisible { get { return animationController.IsVisible(GUIMarkersAnimation.ePanel.CHAT); } }
	bool InfoVisible { get { return animationController.IsVisible(GUIMarkersAnimation.ePanel.INFO); } }

	/// <summary>
	/// The button state decides the direction: 1 hides and 0 shows. Hiding FILTERS also hides
	/// FILTERS_2 afterwards, and showing FILTERS adds FILTERS_2 when the filters need it. onFinish
	/// then syncs the buttons, runs the caller's callback and reports the new panel count.
	/// </summary>
	void OnViewButtonClicked(ToggleButton2 button,
		GUIMarkersAnimation.ePanel view, 
		Action onAnimationFinish = null) {
		Action onFinish = () => {
			RefreshAllButtons();
			onAnimationFinish?.Invoke();
			FirePanelsChanged();
		};

		if (button.CurrentState == 1) {
			if (view == GUIMarkersAnimation.ePanel.FILTERS) {
				animationController.Hide(view, () => animationController.Hide(GUIMarkersAnimation.ePanel.FILTERS_2, onFinish));
			} else {
				animationController.Hide(view, onFinish);
			}
		} else {
			if (view == GUIMarkersAnimation.ePanel.FILTERS && markerFilters.NeedSecondPanelOpened) {
				animationController.Show(view, callback: () => {
					animationController.Show(GUIMarkersAnimation.ePanel.FILTERS_2, onFinish);
				});
			} else {
				animationController.Show(view, onFinish);
			}
		}
	}

	/// <summary>
	/// Reports how many panels are visible now. It does nothing when no one listens.
	/// </summary>
	private void FirePanelsChanged() {
		if (OnOpenedPanelsCountChanged != null) {
			OnOpenedPanelsCountChanged(animationController.VisiblePanelsCount());
		}
	}

	/// <summary>
	/// The order in which the d-pad opens panels; ShowLessIssueInfo closes them in reverse.
	/// </summary>
	private List<GUIMarkersAnimation.ePanel> openOrder = new List<GUIMarkersAnimation.ePanel>() {
		GUIMarkersAnimation.ePanel.CHAT,
		GUIMarkersAnimation.ePanel.INFO,
		GUIMarkersAnimation.ePanel.FILTERS
    };
}
