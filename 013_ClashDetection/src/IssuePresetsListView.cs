/*
 * Mirrors the presets held by an IssuePresetListCore as a list of preset models and keeps the list
 * builder that draws them up to date. Init subscribes to the core's add, change, remove, reorder
 * and reload events. Each handler edits the presets list in place and marks the builder dirty. The
 * header buttons switch the view into delete, export or share mode, in which presets are selected;
 * Apply passes that selection to the marker API, and Cancel returns every model to normal. Import
 * reads a preset file, sorts its presets against personal presets by name, and raises
 * OnImportReady.
 */
using aux;
using iGUI;
using issue;
using issue.filter;
using issue.sorting;
using System;
using System.Collections.Generic;
using System.Linq;
using ui6;
using ui6.generic_search;
using UnityEngine;
using vim;
using Daltalia.Localization;

public class IssuePresetsListView : MonoBehaviour {

	public enum State {
		NORMAL, DELETE, SHARE, EXPORT
	}

	/// <summary>
	/// Anchor for shift-click range selection; it is cleared on a full reload and when the preset
	/// it points to is removed.
	/// </summary>
	public MarkerFilterPresetModel lastClickedPreset { get; private set; }

	public void ResetLastClickedPreset() {
		lastClickedPreset = null;
	}

	/// <summary>
	/// notConflicted holds imported presets with no personal name match, conflicts pairs name
	/// matches whose rules differ, and orderMap maps GUIDs to the order values read from the file.
	/// </summary>
	public delegate void ImportReady(List<MarkerFilterPreset> notConflicted, List<PresetConflict> conflicts, Dictionary<Guid, int> orderMap);

	public State CurrentState { get; private set; }

	[SerializeField]
	public IssuePresetListViewBuilder listBuilder;

	[SerializeField]
	iGUIElement standardHeaderContainer;

	[SerializeField]
	ui.common.Element exportBtn;

	[SerializeField]
	ui.common.Element importBtn;

	[SerializeField]
	ui.common.Element shareBtn;

	[SerializeField]
	ui.common.Element deleteBtn;

	[SerializeField]
	SimpleFilterViewImpl filterView;

	[SerializeField]
	ui.common.Element resortAlphabetical;

	[SerializeField]
	iGUIElement applyModeContainer;

	[SerializeField]
	ui.common.Element modeLabel;

	[SerializeField]
	ui.common.Element applyBtn;

	[SerializeField]
	ui.common.Element cancelBtn;

	public event Action<MarkerFilterPresetModel> OnPresetClicked;
	public event Action<MarkerFilterPresetModel, int> OnPresetDragged;
	public event Action<MarkerFilterPresetModel, string> OnFinishedRename;
	public event ImportReady OnImportReady;

	/// <summary>
	/// The same instance is linked to the builder in Awake, so it is always cleared and refilled,
	/// never reassigned; a new list would leave the builder showing the old one.
	/// </summary>
	List<MarkerFilterPresetModel> presets = new List<MarkerFilterPresetModel>();

	/// <summary>
	/// Text filter driven by filterView; a model's isFiltered is the negation of PassFilter.
	/// </summary>
	FilterImpl<MarkerFilterPresetModel> filter = new FilterImpl<MarkerFilterPresetModel>();

	private const string presetExt = "vimprst";

	public struct PresetCreateData {

		public System.Guid GUID;
		public string captionOrKey;
		public bool localizeCaption;
		public Dictionary<IssueFilterRuleType, issue.filter.FilteringRule> presetRules;

		public PresetCore.pType type;
		public SortingPreset sortingPreset;

		public PresetCreateData(System.Guid GUID, string captionOrKey, Dictionary<IssueFilterRuleType, issue.filter.FilteringRule> presetRules,
            SortingPreset sortingPreset = null, bool localizeCaption = false, PresetCore.pType type = PresetCore.pType.PERSONAL) {

			this.GUID = GUID;
			this.captionOrKey = captionOrKey;
			this.presetRules = presetRules;
			this.localizeCaption = localizeCaption;
			this.type = type;
			this.sortingPreset = sortingPreset;
		}
	}

	/// <summary>
	/// Pairs an existing personal preset with an imported preset of the same name; resolved stays
	/// false until Resolve records the user's choice, and nameStr reports the existing preset's
	/// name.
	/// </summary>
	public class PresetConflict : PresetsImportConflictsMessageBox.IConflict, IGotName {

		public bool resolved { get; private set; }

		public PresetsImportConflictsMessageBox.State resolution { get; private set; }

		public PresetCore current { get; private set; }
		public MarkerFilterPreset importData { get; private set; }

		public PresetConflict(PresetCore current, MarkerFilterPreset importData) {
			resolved = false;
			this.current = current;
			this.importData = importData;
		}

		public string nameStr { get { return current.nameStr; } }

		public void Resolve(PresetsImportConflictsMessageBox.State state) {
			resolved = true;
			resolution = state;
		}
	}



	void Awake() {
		this.lastClickedPreset = null;
		CurrentState = State.NORMAL;

		listBuilder.LinkList(presets);
		listBuilder.SetDirty();

		listBuilder.OnDragFinished += ListBuilder_OnDragFinished;

		exportBtn.clickCallback += ExportBtn_clickCallback;
		importBtn.clickCallback += ImportBtn_clickCallback;
		shareBtn.clickCallback += ShareBtn_clickCallback;
		deleteBtn.clickCallback += DeleteBtn_clickCallback;
		applyBtn.clickCallback += ApplyBtn_clickCallback;
		cancelBtn.clickCallback += CancelBtn_clickCallback;
		resortAlphabetical.clickCallback += ResortAlphabetical_clickCallback;
	}



	/// <summary>
	/// Dragging is allowed only while neither flag is true, e.g. a visible message box disables
	/// drag even when the area itself is not blocked.
	/// </summary>
	EventedProperty<bool> blockedArea;
	EventedProperty<bool> blockedByMsg;
	AnyTrueProps flagsAnyBlocker;

	public void Init(IssuePresetListCore core) {

		blockedArea = new EventedProperty<bool>();
		blockedByMsg = new EventedProperty<bool>();
		flagsAnyBlocker = new AnyTrueProps(blockedArea, blockedByMsg);
		flagsAnyBlocker.SetHandlerAndRefresh(blockedValue => listBuilder.ToggleDragEnabled(!blockedValue));

		var msgVisibilityObserver = LSingleton<IGUIMsg_VisibilityObserver>.Instance;
		msgVisibilityObserver.OnChanged += IGUIMsg_VisibilityObserver_OnChangedS;
		// Called once with the current value so blockedByMsg starts in sync instead of waiting for
		// the next visibility change.
		IGUIMsg_VisibilityObserver_OnChangedS(msgVisibilityObserver.Value);

		this.core = core;
		core.OnAdded += HandleAdded;
		core.OnChanged += HandleChanged;
		core.OnRemoved += HandleRemoved;
		core.OnReordered += HandleReordered;
		core.OnRightsChanged += RefreshRights;
		core.OnFullReload += FullReload;
		core.OnBrokenChanged += HandleBrokenChanged;
		filter.ConnectRequest(new StringFilterRequest<MarkerFilterPresetModel>(filterView));
		filter.OnFilterChanged += ReFilter;

		// Builds the initial model list from the core's current presets.
		FullReload();
	}

	public void ToggleBlock(bool blocked) {
		blockedArea.Value = blocked;
	}

	public MarkerFilterPresetModel Find(Guid guid) {
		return presets.Find(m => m.GUID == guid);
	}

	private IssuePresetListCore core;

	/// <summary>
	/// Rebuilds every model from the core. CreatePreset returns null for a GUID already in the
	/// list, so a GUID repeated in the core's list is added only once; the result is then sorted by
	/// the models' own ordering.
	/// </summary>
	void FullReload() {
		lastClickedPreset = null;
		listBuilder.Clear();
		presets.Clear();
		foreach (var loadedPreset in core.GetPresetsListLink()) {
			var p = CreatePreset(loadedPreset);
			if (p != null) {
				presets.Add(p);
			}
		}
		presets.Sort();
		listBuilder.SetDirty();
	}

	void IGUIMsg_VisibilityObserver_OnChangedS(bool anyMsgVisible) {
		blockedByMsg.Value = anyMsgVisible;
	}

	void ResortAlphabetical_clickCallback() {
		// The core reorders only if the user confirms; cancelling does nothing.
		Action<bool> cb = yes => { if (yes) core.ApplyAlphabeticalOrder(); };
		MessageBoxPopup.Instance.ShowConfirmation(aux.UserText.PresetsReorder,
			aux.UserText.OK,
			aux.UserText.Cancel,
			cb);
	}

	/// <summary>
	/// Inserts each new model at its sorted position instead of re-sorting the whole list; models
	/// whose GUID already exists come back null from CreatePreset and are skipped.
	/// </summary>
	void HandleAdded(List<PresetCore> newPresets) {
		var filterComparer = new IssueFiltersHelper.PresetComparer();
		foreach (var core in newPresets) {
			var view = CreatePreset(core);
			if(view != null) {
				int index = presets.BinarySearch(view, filterComparer);
				// BinarySearch returns the bitwise complement of the insertion point when there is
				// no equal element, e.g. -3 becomes index 2; on an equal match the new model goes
				// in before the found one.
				if(index < 0) {
					index = ~index;
					presets.Insert(index, view);
				} else
					presets.Insert(index, view);
			}
		}
		listBuilder.SetDirty();
	}

	void HandleChanged(List<PresetCore> list) {
		// Only models whose GUID is in the changed list refresh from their core, and filtering is
		// rerun because a change can affect whether a model passes the text filter.
		presets.FindAll(p => list.Exists(p2 => p2.GUID == p.GUID)).ForEach(p => p.HandleCoreChanged());
		ReFilter();
	}

	void HandleBrokenChanged() {
		// Every model refreshes its broken state; filtering is not rerun here.
		presets.ForEach(p => p.HandleCoreChanged());
	}

	/// <summary>
	/// Recomputes isFiltered for every model and marks the builder dirty only if at least one flag
	/// flipped, so filter text that changes no visibility causes no redraw.
	/// </summary>
	void ReFilter() {
		bool atLeastOneFilterChanged = false;
		foreach (var p in presets) {
			var flag = p.isFiltered;
			p.isFiltered = !filter.PassFilter(p);
			atLeastOneFilterChanged |= (flag != p.isFiltered);
		}
		if (atLeastOneFilterChanged) {
			listBuilder.SetDirty();
		}
	}

	void HandleRemoved(List<PresetCore> list) {
		// The anchor is dropped first so a later shift-click never ranges from a removed model.
		if (lastClickedPreset != null && list.Exists(p2 => p2.GUID == lastClickedPreset.GUID)) {
			lastClickedPreset = null;
		}
		// The predicate also removes the model's view from the builder as a side effect, keeping
		// builder and list in step while RemoveAll drops the model.
		Predicate<MarkerFilterPresetModel> predicate = delegate (MarkerFilterPresetModel model) {
			if (list.Exists(p2 => p2.GUID == model.GUID)) {
				listBuilder.RemoveView(model);
				return true;
			}
			return false;
		};
		presets.RemoveAll(predicate);
		listBuilder.SetDirty();
	}

	void RefreshRights() {
		// Export and import stay enabled; sharing needs rights on the core and a loaded project
		// that is not local.
		bool showBtns = true; // use this for hidden buttons!
		exportBtn.setEnabled(showBtns);
		importBtn.setEnabled(showBtns);
		shareBtn.Interactable = core.hasRights && LoadedProject.Instance != null && !LoadedProject.Instance.IsLocal;
	}

	void HandleReordered() {
		presets.Sort();
		listBuilder.SetDirty();
	}

	/// <summary>
	/// Returns null when a model with this GUID already exists. Otherwise it wires each model event
	/// to a handler that captures this model and puts the model into the current mode, so a preset
	/// added mid-mode matches the others.
	/// </summary>
	public MarkerFilterPresetModel CreatePreset(PresetCore newPreset) {
		if (presets.Exists(m => m.GUID == newPreset.GUID)) {
			return null;
		}

		var presetModel = new MarkerFilterPresetModel(newPreset);
		presetModel.isFiltered = !filter.PassFilter(presetModel);
		presetModel.OnClick += () => PresetModel_OnClick(presetModel);
		presetModel.OnSelectForModeClick += () => PresetModel_OnSelectModeClick(presetModel);
		presetModel.OnSelectForModeShiftClick += () => PresetModel_OnSelectModeShiftClick(presetModel);
		presetModel.OnDoubleClick += () => PresetModel_OnDoubleClick(presetModel);
		presetModel.OnInputFinish += () => PresetModel_OnInputFinish(presetModel);
		presetModel.OnBrokenClick += () => PresetModel_OnBrokenClick(presetModel);

		switch (CurrentState) {
			case State.DELETE:
				presetModel.EnterDeleteState(core.hasRights);
				break;
			case State.EXPORT:
				presetModel.EnterExportState(false);
				break;
			case State.SHARE:
				presetModel.EnterShareState();
				break;
		}

		return presetModel;
	}

	void Start() {
		// Sets the header for the initial NORMAL state and applies the current rights.
		RefreshTopBarVisibility();
		RefreshRights();
	}

	/// <summary>
	/// Every mode change goes through here so the header swaps between the standard container and
	/// the apply-mode container.
	/// </summary>
	void ChangeCurrentState(State state) {
		this.CurrentState = state;
		RefreshTopBarVisibility();
	}

	void RefreshTopBarVisibility() {
		standardHeaderContainer.setEnabled(CurrentState == State.NORMAL);
		applyModeContainer.setEnabled(CurrentState != State.NORMAL);
		standardHeaderContainer.container.refreshRect();
	}

	void PresetModel_OnClick(MarkerFilterPresetModel presetModel) {
		lastClickedPreset = presetModel;
		// OnPresetClicked is raised only when the model's header is not selected, but the anchor
		// is updated either way.
		if (!presetModel.headerSelected) {
			if (OnPresetClicked != null)
				OnPresetClicked(presetModel);
		}
	}

	void PresetModel_OnSelectModeClick(MarkerFilterPresetModel presetModel) {
		presetModel.ToggleSelectedForModeState();
		lastClickedPreset = presetModel;
	}

	void PresetModel_OnSelectModeShiftClick(MarkerFilterPresetModel presetModel) {
		// Toggles the range between the previous anchor and this model, then makes this model the
		// new anchor.
		UIHelper.ShiftToggle(presets, lastClickedPreset, presetModel);
		lastClickedPreset = presetModel;
	}

	void PresetModel_OnDoubleClick(MarkerFilterPresetModel presetModel) {
		// Rename starts only from the model's normal state, for personal presets, or shared ones
		// when the core has rights.
		if (presetModel.CurrentState == MarkerFilterPresetModel.State.NORMAL) {
			if(presetModel.type == PresetCore.pType.PERSONAL || (presetModel.type == PresetCore.pType.SHARED && core.hasRights)) {
				presetModel.EnterRenameState(presetModel.nameStr);
			}
		}
	}

	void PresetModel_OnBrokenClick(MarkerFilterPresetModel presetModel) {
		var preset = presetModel.core;
		// True when the user has rights or the preset is personal; confirming sends the preset to
		// the core's removal of missing items, and cancelling does nothing.
		var flag = core.hasRights || preset.type == PresetCore.pType.PERSONAL;
		Singleton<BrokenPresetMessage>.Instance.Show(presetModel.core,
			() => HandleUserWantsToRemoveMissings(preset), HandleCancel, flag);
	}

	void HandleUserWantsToRemoveMissings(PresetCore presetCore) {
		core.HandleUserWantsToRemoveMissings(presetCore);
	}

	void HandleCancel() { }

	void PresetModel_OnInputFinish(MarkerFilterPresetModel presetModel) {
		// The new name is read before FinishRename runs, and that captured string is passed to
		// OnFinishedRename; nothing is raised unless the model was renaming.
		if (presetModel.CurrentState == MarkerFilterPresetModel.State.RENAME) {
			var newName = presetModel.currentRenameString;
			presetModel.FinishRename();
			if (OnFinishedRename != null)
				OnFinishedRename(presetModel, newName);
		}
	}

	void ShareBtn_clickCallback() {
		// Clicking the button of the active mode does nothing; the same holds for export and
		// delete.
		if (CurrentState != State.SHARE) {
			ChangeCurrentState(State.SHARE);
			modeLabel.Title = aux.UserText.Sharing;
			presets.ForEach(p => p.EnterShareState());
		}
	}

	void ExportBtn_clickCallback() {
		if (CurrentState != State.EXPORT) {
			ChangeCurrentState(State.EXPORT);
			modeLabel.Title = aux.UserText.ExportingStr;
			// Models that are not personal enter export state with true.
			presets.ForEach(p => p.EnterExportState(p.type != PresetCore.pType.PERSONAL));
		}
	}

	void DeleteBtn_clickCallback() {
		if (CurrentState != State.DELETE) {
			ChangeCurrentState(State.DELETE);
			modeLabel.Title = aux.UserText.Remove;
			presets.ForEach(p => p.EnterDeleteState(core.hasRights));
		}
	}

	void ApplyBtn_clickCallback() {
		// The selection and the mode are captured before the view and all models return to normal,
		// and only then does the chosen action run; in delete mode the selection is first narrowed
		// to presets CanRemovePreset allows.
		if (CurrentState != State.NORMAL) {
			var selectedForDeleteOrExport = presets.FindAll(p => p.selectedForCurrentMode);
			var tempSelectedMode = CurrentState;
			ChangeCurrentState(State.NORMAL);

			presets.ForEach(p => p.ResumeNormalMode());

			switch (tempSelectedMode) {
				case State.DELETE:
					selectedForDeleteOrExport = selectedForDeleteOrExport.FindAll(pr => MarkerFilterPresetView.CanRemovePreset(pr, core.hasRights));
					HandlePresetsSelectedForDelete(selectedForDeleteOrExport);
					break;
				case State.EXPORT:
					HandlePresetsSelectedForExport(selectedForDeleteOrExport);
					break;
				case State.SHARE:
					HandlePresetsSelectedForShare(selectedForDeleteOrExport);
					break;
			}
		}
	}

	void CancelBtn_clickCallback() {
		CancelAnyMode();
	}

	public void CancelAnyMode() {
		if (CurrentState != State.NORMAL) {
			ChangeCurrentState(State.NORMAL);
			presets.ForEach(p => p.ResumeNormalMode());
		}
	}

	/// <summary>
	/// Walks all models, not just the selected ones: selected presets become shared and unselected
	/// ones personal. Only presets whose type would change and that the API has loaded are sent, in
	/// a single Change call; e.g. a shared preset left unselected becomes Personal.
	/// </summary>
	void HandlePresetsSelectedForShare(List<MarkerFilterPresetModel> mpresets) {
		var changedPresets = new List<MarkerFilterPreset>();
		foreach (var model in presets) {
			var nextShared = mpresets.Contains(model);
			if (nextShared != (model.type == PresetCore.pType.SHARED)) {

				var apiPreset = vim.Marker.api.FilterPresets.GetLoaded(model.GUID);
				if (apiPreset != null) {
					apiPreset.Share = nextShared ? MarkerFilterPreset.ShareEnum.Everyone : MarkerFilterPreset.ShareEnum.Personal;
					changedPresets.Add(apiPreset);
				}
			}
		}
		if (changedPresets.Any()) {
			Debug.LogWarning("vim.Marker.api.FilterPresets.Change() " + changedPresets.Count);
			vim.Marker.api.FilterPresets.Change(changedPresets);
		}
	}

	void HandlePresetsSelectedForDelete(List<MarkerFilterPresetModel> mpresets) {
		var apiPresets = IssueFiltersHelper.GetApiPresets(mpresets);
		Debug.LogWarning("vim.Marker.api.FilterPresets.Delete() " + apiPresets.Count);
		vim.Marker.api.FilterPresets.Delete(apiPresets);
		// The current order is saved after the delete request.
		core.SaveCurrentOrder();
	}

	void ListBuilder_OnDragFinished(int dragingElementIndex, int insertAt) {
		// An out-of-range drag index is ignored and raises nothing.
		if (dragingElementIndex >= 0 && dragingElementIndex < presets.Count) {
			OnPresetDragged?.Invoke(presets[dragingElementIndex], insertAt);
		}
	}

	void HandlePresetsSelectedForExport(List<MarkerFilterPresetModel> mpresets) {
		var apiPresets = IssueFiltersHelper.GetApiPresets(mpresets);
		// Only the order entries of the exported presets are kept for the file.
		var orderMap = vim.Marker.api.FilterPresets.GetOrderMap();
		var orderMapToSave = new Dictionary<Guid, int>();
		foreach (var preset in apiPresets) {
			if (orderMap.TryGetValue(preset.GUID, out int order)) {
				orderMapToSave[preset.GUID] = order;
			}
		}

		// With no presets selected, no dialog opens. Several presets are named after the project
		// title plus "_presets", a single one after its own name plus "_preset".
		if (apiPresets.Count > 0) {
			string fileName = string.Empty;

			if (apiPresets.Count > 1) {
				fileName = string.Format("{0}_presets", LoadedProject.Instance.Title);
			} else {
				fileName = string.Format("{0}_preset", apiPresets[0].Name);
			}

			Action<bool, string> dialogResult = delegate (bool ok, string path) {
				// Export and the statistic happen only when the user confirms the save dialog.
				if (ok) {
					vim.Marker.api.FilterPresets.Export(path, apiPresets, orderMapToSave);
					Statistics.AddStat(StatActionType.ExportMarkersPresets);
				}
			};

			var formatString = NativeDialogs.MakeExtensionFilterString(new NativeDialogs.ExtensionFilter(presetExt, "Preset"));
			NativeDialogs.ShowSaveFileDialog(dialogResult, fileName, formatString, presetExt); // On OSX extension is not added automatically			
		}
	}

	void ImportBtn_clickCallback() {
		bool useOriginalFileName = false;
		Action<bool, string[]> dialogResult = delegate (bool chosen, string[] paths) {
			if (chosen) {
				List<MarkerFilterPreset> apiPresets = new List<MarkerFilterPreset>();
				Dictionary<Guid, int> orderMap = new Dictionary<Guid, int>();
				// Only a single file is imported; several paths log an error and Import then runs
				// with an empty list. Null outputs become empty collections, and a failed result
				// adds nothing.
				if (paths.Length == 1) {
					var result = vim.Marker.api.FilterPresets.Import(paths[0], out List<MarkerFilterPreset> presets, out Dictionary<Guid, int> orderMap1);
					if (orderMap1 == null) {
						orderMap1 = new Dictionary<Guid, int>();
					}
					if (presets == null) {
						presets = new List<MarkerFilterPreset>();
					}
					if (result.IsOk) {
						apiPresets.AddRange(presets);
						foreach (var pair in orderMap1)
							orderMap[pair.Key] = pair.Value;
					}
				} else if (paths.Length > 1) {
					Debug.LogError("multiple files import is not supported");
				}

				Import(apiPresets, orderMap);
			}
		};
		var extFilters = new Dictionary<string, string> { { string.Format("Preset (*.{0})", presetExt), "*.vimprst" } };
		NativeDialogs.OpenSelectFileDialog(dialogResult, extFilters, useOriginalFileName);
	}

	/// <summary>
	/// Names are first made unique within the imported batch. Each preset is then matched by name
	/// against personal presets: identical rules are skipped and only counted, different rules
	/// become conflicts, and no match means it imports directly. With conflicts, the message box
	/// opens and runs processImport when done; otherwise it runs at once.
	/// </summary>
	void Import(List<MarkerFilterPreset> apiPresets, Dictionary<Guid, int> orderMap) {
		foreach (var apiPreset in apiPresets) {
			IssueFiltersHelper.AssignUniqueName(apiPreset, apiPresets);
		}

		List<PresetCore> presetCores = core.GetPresetsListLink().FindAll(p => p.type == PresetCore.pType.PERSONAL);

		int skippedAsTheSame = 0;
		List<PresetsImportConflictsMessageBox.IConflict> conflicts = new List<PresetsImportConflictsMessageBox.IConflict>();
		List<MarkerFilterPreset> notConflictedImportPresets = new List<MarkerFilterPreset>();
		for (int i = 0; i < apiPresets.Count; i++) {
			var apiPreset = apiPresets[i];
			var oldPreset = presetCores.Find(p => p.nameStr == apiPreset.Name);
			if (oldPreset != null) {
				var rules = IssueFiltersHelper.CreateApiRulesFromLocal(oldPreset.filteringPreset);
				if (IssueFiltersHelper.IsSame(apiPreset.notNullRules(), rules)) {
					Debug.LogWarning("found same rule: " + apiPreset.Name);
					++skippedAsTheSame;
				} else {
					conflicts.Add(new PresetConflict(oldPreset, apiPreset));
				}
			} else {
				notConflictedImportPresets.Add(apiPreset);
			}
		}

		Action processImport = delegate () {
			if (OnImportReady != null) {
				OnImportReady.Invoke(notConflictedImportPresets, conflicts.ConvertAll(p => p as PresetConflict), orderMap);
			}
		};

		Debug.LogWarning("total: " + apiPresets.Count + " conflicts: " + conflicts.Count + " skippedAsTheSame: " + skippedAsTheSame);
		if (conflicts.Count > 0) {
			Singleton<PresetsImportConflictsMessageBox>.Instance.Open(conflicts, processImport);
		} else {
			processImport();
		}
	}
}
