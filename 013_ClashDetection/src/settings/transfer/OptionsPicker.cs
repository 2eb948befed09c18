/*
 * Drives the panel of transfer-option toggles for one source project and its targets. SetOptions
 * installs an Options object, and LoadRights fetches per-target rights and attaches them to each
 * target project. Refresh runs the rights validator, then repaints every toggle, the three
 * conflict-resolution radio blocks and the select-all control from its results. User clicks change
 * Options, call Refresh and raise OnSelectionStateChanged; clicks on blocked or warning toggles
 * open the shared warning box for that option.
 */
using amazon.lib;
using aux;
using input2;
using loader;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;


namespace settings.transfer {
	public class OptionsPicker : MonoBehaviour, IToggleConsumer {

		[Header("Core")]
		[SerializeField] public CanvasGroup canvasGroup = null;
		[SerializeField] private LoaderView loaderView = null;

		[Header("Options")]
		[SerializeField] private OptionPicker issueTagsPicker = null;
		[SerializeField] private OptionPicker clashSyncPicker = null;
		[SerializeField] private OptionPicker customObjectPropertiesPicker = null;
		[Space]
		[SerializeField] private OptionPicker sharedIssuePresetsPicker = null;
		[SerializeField] private OptionPicker sharedSearchSetsPicker = null;
		[SerializeField] private OptionPicker sharedFavoritePropertiesPicker = null;
		[Space]
		[SerializeField] private OptionPicker reportsPicker = null;
		[SerializeField] private OptionPicker stampsPicker = null;
		[Space]
		[SerializeField] private OptionPicker viewpointsPicker = null;
		[SerializeField] private OptionPicker dashboardsPicker = null;
		[Space]
		[SerializeField] private OptionPicker usersPicker = null;

		[Header("Optional")]
		[SerializeField] private ui5.MultistateArea5 selectAllElement = null;
		[SerializeField] private RadioBlock generalConflictResolutionPicker = null;
		[SerializeField] private RadioBlock roleConflictResolutionPicker = null;
		[SerializeField] private RadioBlock nonExistingUserResolutionPicker = null;

		private TransferOperation transferOp;
		private TransferSettingsScreenContext context = null;

		private Options options = null;
		private ICancelableLoader<List<TransferSettings.Responce>> rightsLoader = null;

		/// <summary>
		/// Filled in Start with eleven option types; Refresh repaints exactly these keys.
		/// </summary>
		private Dictionary<OptionType, OptionPicker> pickersByType = new Dictionary<OptionType, OptionPicker>();
		/// <summary>
		/// Holds the per-type results of the last Refresh, which the repaint, warning, select-all
		/// and readiness code read.
		/// </summary>
		private OptionRightsValidator rightsValidator = new OptionRightsValidator();

		#region Public API
		public event System.Action OnSelectionStateChanged;
		public event System.Action OnUserCanceledLoadingRights;

		#endregion

		#region Setup
		private void Start() {
			pickersByType[OptionType.Tags] = issueTagsPicker;
			pickersByType[OptionType.ClashSyncSettings] = clashSyncPicker;
			pickersByType[OptionType.Reports] = reportsPicker;
			pickersByType[OptionType.SharedIssueFilters] = sharedIssuePresetsPicker;
			pickersByType[OptionType.StampTemplates] = stampsPicker;
			pickersByType[OptionType.Dashboards] = dashboardsPicker;
			pickersByType[OptionType.UsersAndPermissions] = usersPicker;
			pickersByType[OptionType.CustomObjectProperties] = customObjectPropertiesPicker;
			pickersByType[OptionType.SharedSearchSets] = sharedSearchSetsPicker;
			pickersByType[OptionType.SharedFavoriteProperties] = sharedFavoritePropertiesPicker;
			pickersByType[OptionType.Viewpoints] = viewpointsPicker;

			// A radio block may lack its group; then no handler is attached here and its refresh
			// method skips it too.
			if (generalConflictResolutionPicker.radioGroup != null) {
				generalConflictResolutionPicker.radioGroup.OnSelectedItemWasChanged += HandleGeneralConflictResolutionChanged;
			}
			if (roleConflictResolutionPicker.radioGroup != null) {
				roleConflictResolutionPicker.radioGroup.OnSelectedItemWasChanged += HandleUserRoleConflictResolutionChanged;
			}
			if (nonExistingUserResolutionPicker.radioGroup != null) {
				nonExistingUserResolutionPicker.radioGroup.OnSelectedItemWasChanged += HandleUserNotExistsResolutionChanged;
			}

			if (selectAllElement != null) {
				selectAllElement.Area.onPointerClickWasOccurred += (PointerEventData data) => { HandleSelectAllBtnClick(); };
			}

			foreach (KeyValuePair<OptionType, OptionPicker> item in pickersByType) {
				OptionType type = item.Key;
				OptionPicker picker = item.Value;
				picker.OnClicked += () => { HandleToggleClickedForOption(type); };
				picker.OnBlockedClicked += () => { HandleBlockedClickedForOption(type); };
				picker.OnWarningClicked += () => { HandleWarningClickedForOption(type); };
			}
			loaderView.SetHandlers(LoadRights, HandleUserCanceledLoadingRights);

			// The viewpoints picker stays mapped and is still validated and repainted; it is only
			// hidden.
			viewpointsPicker.gameObject.SetActive(false);

			// SetOptions may run before Start, when the map is still empty, so Refresh is repeated
			// here once every picker is mapped.
			if (options != null) {
				Refresh();
			}
		}

		public void FireRepaintRequest() {
			generalConflictResolutionPicker.radioGroup?.FireRepaintRequest();
			roleConflictResolutionPicker.radioGroup?.FireRepaintRequest();
			nonExistingUserResolutionPicker.radioGroup?.FireRepaintRequest();
		}
		#endregion

		public void SetContext(TransferSettingsScreenContext context) {
			this.context = context;
		}

		public void SetOptions(Options options, TransferOperation operation) {
			// Clear cancels a pending rights load and hides the warning box and loader, so nothing
			// from the previous options reaches the new ones.
			Clear();
			transferOp = operation;
			this.options = options;
			Refresh();
		}

		public void LoadRights() {
			if (rightsLoader != null) {
				rightsLoader.Cancel();
				rightsLoader = null;
			}
			loaderView.ShowLoading();

			context.IN.isRightsLoadMessageVisible.Value = true;

			// A non-null rightsLoader marks a load in progress, and IsReadyForTransfer returns
			// false until HandleRightsLoaded clears it. Any earlier loader was cancelled above, so
			// only this request can deliver.
			rightsLoader = new CancelableLoaderWrapper<List<TransferSettings.Responce>>(
				new OptionRightsLoader(options.sourceProject.Reference, options.targetProjects.ConvertAll(x => x.Uuid))
			);
			rightsLoader.Load(HandleRightsLoaded);
		}

		private void HandleUserCanceledLoadingRights() {
			loaderView.Hide();
			OnUserCanceledLoadingRights?.Invoke();
		}

		private void HandleRightsLoaded(List<TransferSettings.Responce> datas) {
			rightsLoader = null;

			// A null or empty list counts as failure: the error is shown, the rights message flag
			// stays set and targets keep their current Rights.
			if (datas == null || datas.Count == 0) {
				loaderView.ShowError(UserText.SettingsTransferFailedToLoadRights, true, null);
				return;
			}

			context.IN.isRightsLoadMessageVisible.Value = false;

			ApplyRightsData(datas);
			loaderView.Hide();

			// New rights can change which checked options are transferable, so listeners are told
			// only when something is checked.
			if (options.AnyChecked()) {
				OnSelectionStateChanged?.Invoke();
			}
		}

		public void ApplyRightsData(List<TransferSettings.Responce> datas) {
			// An empty list resets every target's Rights to null; otherwise responses are matched
			// by UUID, and unmatched targets keep their previous Rights.
			if (datas == null || datas.Count == 0) {
				foreach (ProjectWrapper project in options.targetProjects) {
					project.Rights = null;
				}
			} else {
				var dataByUuid = ListUtil.ConvertToDict(
					datas, (x => x.UUID), (x => x)
				);
				foreach (ProjectWrapper project in options.targetProjects) {
					if (dataByUuid.TryGetValue(project.Uuid, out var responce)) {
						project.Rights = responce;
					}
				}
			}

			Refresh();
		}

		/// <summary>
		/// Ready only with a source, at least one target, no pending load, and a checked option
		/// that can go to some target. Example: Tags checked with 0 transferable targets and
		/// Reports unchecked with 2 gives false.
		/// </summary>
		public bool IsReadyForTransfer() {
			if (options.sourceProject == null) {
				return false;
			}
			if (options.targetProjects.Count == 0) {
				return false;
			}
			if (rightsLoader != null) {
				return false;
			}

			foreach(var item in rightsValidator.results) {
				OptionType option = item.Key;
				OptionRightsValidationResult result = item.Value;
				
				if (options.IsChecked(option)) {
					if (result.transferableTargetProjects.Count > 0) {
						return true;
					}
				}
			}
			return false;
		}

		private void HandleToggleClickedForOption(OptionType type) {
			bool isOn = !pickersByType[type].IsOn;
			options.SetOption(type, isOn);
			Refresh();
			OnSelectionStateChanged?.Invoke();
		}

		private void HandleGeneralConflictResolutionChanged() {
			// Item 0 sets replace, any other item clears it; the refresh method maps the flag back
			// to 0 or 1.
			options.replaceExistingValuesInGeneralConflicts = (generalConflictResolutionPicker.radioGroup.SelectedItem == 0ul);
			RefreshGeneralConflictResolutionPicker();
			OnSelectionStateChanged?.Invoke();
		}

		private void HandleUserRoleConflictResolutionChanged() {
			// Item 1 sets the flag and the refresh method writes 1 or 0 back. The
			// non-existing-user block below works the same way.
			options.setNewUserRoleOnConflict = (roleConflictResolutionPicker.radioGroup.SelectedItem == 1ul);
			RefreshUserRoleConflictResolutionPicker();
			OnSelectionStateChanged?.Invoke();
		}

		private void HandleUserNotExistsResolutionChanged() {
			options.removeNonExistingUser = (nonExistingUserResolutionPicker.radioGroup.SelectedItem == 1ul);
			RefreshNonExistingUserResolutionPicker();
			OnSelectionStateChanged?.Invoke();
		}

		private void HandleWarningClickedForOption(OptionType type) {
			// Blocked and warning clicks open the same box; ShowForOption picks the message from
			// this option's counts.
			var data = rightsValidator.results[type];
			Singleton<TransferSettingsWarningBox>.Instance.ShowForOption(options.targetProjects.Count, data, transferOp);
		}

		private void HandleBlockedClickedForOption(OptionType type) {
			var data = rightsValidator.results[type];
			Singleton<TransferSettingsWarningBox>.Instance.ShowForOption(options.targetProjects.Count, data, transferOp);
		}

		private void HandleSelectAllBtnClick() {
			// Works as a toggle. If every available option is checked, all are cleared. Otherwise
			// each option is set on exactly when it has a transferable target, which also unchecks
			// options that have none. Example: Tags and Reports transferable, Dashboards not, only
			// Tags checked: the counts 1 and 2 differ, so Tags and Reports end up on and
			// Dashboards off.
			if (CheckAllAvailableOptionsSelected()) {
				options.DeselectAll();
			} else {
				foreach (var item in rightsValidator.results) {
					OptionType type = item.Key;
					OptionRightsValidationResult data = item.Value;
					bool isControllable = data.transferableTargetProjects.Count > 0;
					options.SetOption(type, isControllable);
				}
			}

			Refresh();
			OnSelectionStateChanged?.Invoke();
		}

		#region Interface

		public void Refresh() {
			// Validation must come first because every repaint below reads its results.
			rightsValidator.ValidateOptions(options);

			foreach (OptionType type in pickersByType.Keys) {
				RefreshPicker(type);
			}
			RefreshGeneralConflictResolutionPicker();
			RefreshUserRoleConflictResolutionPicker();
			RefreshNonExistingUserResolutionPicker();
			RefreshSelectAllBtn();
		}

		private void RefreshPicker(OptionType type) {
			OptionRightsValidationResult data = rightsValidator.results[type];
			// With no source or no targets yet, every picker stays controllable. The states are 2
			// blocked, 1 checked and 0 unchecked. Example: with projects chosen and 0 transferable
			// targets, the state is 2 whether or not the option is checked.
			bool isControllable = data.transferableTargetProjects.Count > 0 || options.targetProjects.Count == 0 || options.sourceProject == null;
			bool isChecked = options.IsChecked(type);

			int state = (!isControllable ? 2 
				: isChecked ? 1
				: 0);

			// Flagged only when the option can reach some target while others are limited or
			// restricted.
			bool isWarningImportant = (options.sourceProject != null && data.transferableTargetProjects.Count > 0 && (data.limitedTargetProjects.Count > 0 || data.restrictedTargetProjects.Count > 0));

			pickersByType[type].Repaint(state, isWarningImportant);
		}

		private void RefreshGeneralConflictResolutionPicker() {
			if (generalConflictResolutionPicker.radioGroup != null) {
				// A true flag maps to item 0 and a false one to item 1, the inverse of the change
				// handler.
				generalConflictResolutionPicker.radioGroup.SelectedItem = (uint)(options.replaceExistingValuesInGeneralConflicts ? 0 : 1);
				// Usable while projects are unchosen, or once any listed option it applies to is
				// checked.
				generalConflictResolutionPicker.canvasGroup.interactable = (options.sourceProject == null
					|| options.targetProjects.Count == 0	
					|| options.IsChecked(OptionType.SharedIssueFilters)
					|| options.IsChecked(OptionType.Reports)
					|| options.IsChecked(OptionType.StampTemplates)
					|| options.IsChecked(OptionType.Dashboards)
					|| options.IsChecked(OptionType.SharedSearchSets)
					|| options.IsChecked(OptionType.SharedFavoriteProperties)
					|| options.IsChecked(OptionType.Viewpoints));
			}
		}

		private void RefreshUserRoleConflictResolutionPicker() {
			if (roleConflictResolutionPicker.radioGroup != null) {
				roleConflictResolutionPicker.radioGroup.SelectedItem = (uint)(options.setNewUserRoleOnConflict ? 1 : 0);
				// Both user blocks apply only to UsersAndPermissions, with the same
				// unchosen-projects exception.
				roleConflictResolutionPicker.canvasGroup.interactable = (options.sourceProject == null 
					|| options.targetProjects.Count == 0 
					|| options.IsChecked(OptionType.UsersAndPermissions));
			}
		}

		private void RefreshNonExistingUserResolutionPicker() {
			if (nonExistingUserResolutionPicker.radioGroup != null) {
				nonExistingUserResolutionPicker.radioGroup.SelectedItem = (uint)(options.removeNonExistingUser ? 1 : 0);
				nonExistingUserResolutionPicker.canvasGroup.interactable = (options.sourceProject == null 
					|| options.targetProjects.Count == 0 
					|| options.IsChecked(OptionType.UsersAndPermissions));
			}
		}

		private void RefreshSelectAllBtn() {
			if (selectAllElement != null) {
				// State 1 only when source and targets are chosen and all available options are
				// checked.
				selectAllElement.State = (options.targetProjects.Count == 0 || options.sourceProject == null || !CheckAllAvailableOptionsSelected() ? 0 : 1);
			}
		}

		private bool CheckAllAvailableOptionsSelected() {
			// Compares counts only: 3 options with a transferable target and 3 checked in total
			// give true.
			return options.CheckedOptionCount == rightsValidator.results.Count(x => x.Value.transferableTargetProjects.Count > 0);
		}

		public void Clear() {
			if (Singleton<TransferSettingsWarningBox>.IsInstantiated()) {
				Singleton<TransferSettingsWarningBox>.Instance.Hide();
			}
			if (rightsLoader != null) {
				rightsLoader.Cancel();
				rightsLoader = null;
			}
			loaderView.Hide();

			if (context != null) {
				context.IN.isRightsLoadMessageVisible.Value = false;
			}

			// Options stays null until the next SetOptions installs new ones.
			options = null;
		}
		#endregion

		#region IToggleConsumer
		/// <summary>
		/// Activity follows the loader view, and Consume and Fill forward to it as well.
		/// </summary>
		bool IToggleConsumer.IsActive => loaderView.IsActive;
		#endregion

		#region IConsumer
		public void Consume(IReusableData inputData) {
			loaderView.Consume(inputData);
		}

		public void Fill(Input2Log log) {
			loaderView.Fill(log);
		}
		#endregion

		#region Nested
		[System.Serializable]
		private class RadioBlock {
			[SerializeField] public ui5.RadioGroup5 radioGroup = null;
			[SerializeField] public CanvasGroup canvasGroup = null;
		}
		#endregion
	}
}
