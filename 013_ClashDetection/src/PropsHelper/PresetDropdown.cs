/*
 * Drives the properties viewer's two preset dropdowns: a list for switching presets and a context
 * menu of actions on the current one. The constructor hooks both buttons' BeforeOpening events, so
 * each menu is rebuilt from live controller state just before it opens. Actions read the current
 * preset through PropertiesPresetController.Instance when they run, not when the menu was built.
 * The constructor also stores itself in a static Instance, which the static BuildPresetList needs
 * for the shared icon.
 */
using System;
using System.Collections.Generic;
using aux;
using AppProfiler;
using UnityEngine;
using UnityEngine.UI;
using static SceneBuilder;
using vim;

namespace PropsHelper
{
    public class PresetDropdown
    {
		/// <summary>
		/// Set by the most recent constructor; BuildPresetList returns early while it is null.
		/// </summary>
		private static PresetDropdown Instance;

		private PropertiesSelection selection;
		private Text currentPresetLabel;
		private Sprite sharedIcon;

		private AppProfiler.Dropdown contextMenuDropdown;
		private AppProfiler.Dropdown presetListDropdown;
		private DropdownElement dropdownButtonWithUnderline;
		private List<DropdownOptions> contextMenuOptions;
		private PresetEditorController.Connector presetEditorConnector;
		private InputWindow.Connector inputWindowConnector;

		/// <summary>
		/// These are evaluated on each access, so after the selection changes they point at the new
		/// preset.
		/// </summary>
		private PropertiesPresetData CurrentPreset => PropertiesPresetController.Instance.CurrentPreset;
		private PropertiesPresetController presetController => PropertiesPresetController.Instance;

		public PresetDropdown(PresetEditorController.Connector presetEditorConnector, InputWindow.Connector inputWindowConnector, PropertiesViewer viewer, PropertiesSelection selection)
        {
			contextMenuOptions = new List<DropdownOptions>();

			currentPresetLabel = viewer.CurrentPresetLabel;

			contextMenuDropdown = viewer.PresetContextmenu;
			presetListDropdown = viewer.PresetsDropdown;
			sharedIcon = viewer.SharedIcon;
			dropdownButtonWithUnderline = viewer.PresetContextMenuMainBtn;

			viewer.PresetBtn.BeforeOpening += OpenPresetDropdown;
			viewer.PresetContextMenuBtn.BeforeOpening += BuildContextMenu;

			this.selection = selection;

			Instance = this;

			this.presetEditorConnector = presetEditorConnector;
			this.inputWindowConnector = inputWindowConnector;
        }

		private void BuildContextMenu()
		{
			contextMenuOptions.Clear();

			// Management options need change operations to be allowed for the loaded project, an
			// editable preset and CanManageCurrentPreset. Sharing also needs CanShareCurrentPreset
			// and is offered only inside the management branch.
			bool allowManagementOfPresets = !LoadedProject.AllChangeOperationsDisabled();

			bool canManage = allowManagementOfPresets && CurrentPreset.CanBeEdited && presetController.CanManageCurrentPreset;
			bool canShare = allowManagementOfPresets && CurrentPreset.CanBeEdited && presetController.CanShareCurrentPreset;

			if (canManage)
			{
				contextMenuOptions.Add(new DropdownOptions(UserText.CreateNewPreset, null, dropdownButtonWithUnderline, StartCreatingNewPreset));
				contextMenuOptions.Add(new DropdownOptions(UserText.Properties_PresetContext_Edit, null, null, delegate
				{
					PresetEditorPresenter.Instance.OpenWindowWithSelectedPreset(presetEditorConnector, CurrentPreset);
				}));
				if (canShare)
					contextMenuOptions.Add(new DropdownOptions(CurrentPreset.IsShared ? UserText.Unshare : UserText.Share, null, null, delegate
					{
						ChangeIsCurrentPresetShared(!CurrentPreset.IsShared);
					}));
				contextMenuOptions.Add(new DropdownOptions(UserText.Rename, null, null, RenameCurrentPreset));
				contextMenuOptions.Add(new DropdownOptions(UserText.Duplicate, null, null, DuplicateCurrentPreset));
				contextMenuOptions.Add(new DropdownOptions(UserText.Delete, null, null, RemovePreset));
			}
			else
			{
				// Without management rights, only creating and duplicating are offered.
				contextMenuOptions.Add(new DropdownOptions(UserText.CreateNewPreset, null, dropdownButtonWithUnderline, StartCreatingNewPreset));
				contextMenuOptions.Add(new DropdownOptions(UserText.Duplicate, null, null, DuplicateCurrentPreset));
			}

			contextMenuDropdown.SetOptions(contextMenuOptions);
		}

		/// <summary>
		/// Sets the shared flag on the preset, then pushes that single preset through
		/// TryUpdatePresets.
		/// </summary>
		private void ChangeIsCurrentPresetShared(bool value)
		{
			CurrentPreset.IsShared = value;
			presetController.TryUpdatePresets(new List<PropertiesPresetData> { CurrentPreset });
		}

		/// <summary>
		/// Does nothing for a non-editable preset; otherwise the preset is removed only after the
		/// user confirms.
		/// </summary>
		private void RemovePreset()
		{
			if (!CurrentPreset.CanBeEdited)
				return;
			var msg = string.Format(UserText.Properties_WantToRemove, CurrentPreset.Name);
			MessageBoxPopup.Instance.ShowConfirmation(msg, UserText.OK, UserText.Cancel, callback:  delegate (bool b)
			{
				if (b)
				{
					// CurrentPreset is read again here at confirmation time, not when the dialog
					// opened.
					PropertiesPresetController.Instance.RemovePresets(new List<PropertiesPresetData> { CurrentPreset });
				}
			});
		}

		private void DuplicateCurrentPreset()
		{
			// The controller produces the copy, which is then added as a one-item list.
			var copy = presetController.GetCopyOfPreset(CurrentPreset);
			presetController.AddPresets(new List<PropertiesPresetData>() { copy }, true);
		}

		private void RenameCurrentPreset()
		{
			if (!CurrentPreset.CanBeEdited)
				return;
			var caption = UserText.Properites_RenamePreset;
			var prompt = UserText.Properites_EnterCurrentPresetName;
			// The GUID is captured so that if the current preset changes while the input window is
			// open, the rename is dropped rather than applied to a different preset.
			var presetID = CurrentPreset.GUID;
			InputWindow.Instance.Show(inputWindowConnector, caption, prompt, "", onEdit: delegate (string str) { }, onSuccess: delegate (string str)
			{
				if (CurrentPreset.GUID == presetID)
				{
					CurrentPreset.Name = str;
					// The label is updated directly along with the data.
					currentPresetLabel.text = str;
					presetController.TryUpdatePresets(new List<PropertiesPresetData> { CurrentPreset });
				}
			});
			// Pre-fills the input with the existing name after the window is shown.
			InputWindow.Instance.SetInputText(CurrentPreset.Name);
		}

		private void StartCreatingNewPreset()
		{
			// The new preset is based on the controller's default preset, with NONE as its caption
			// basis.
			presetController.CreateNewPreset(PropertiesPresetController.eNewSetBasedOnCaption.NONE, presetController.DefaultPreset);
		}

		private void OpenPresetDropdown()
		{
			List<DropdownOptions> list = new List<DropdownOptions>();
			// Each choice from this list also records a statistic after selecting the preset.
			BuildPresetList(list, () =>
			{
				Statistics.AddStat(StatActionType.SetFieldSwitched);
			});
			presetListDropdown.SetOptions(list);
		}

		/// <summary>
		/// Fills the given list with one option per preset, in the controller's order, and marks
		/// shared presets with the shared icon; a null list is replaced locally.
		/// </summary>
		public static void BuildPresetList(List<DropdownOptions> list, Action onSelectPresetAdditionalAction)
		{
			if (Instance == null)
				return;

			if (list == null)
				list = new List<DropdownOptions>();
			list.Clear();
			foreach (var preset in PropertiesPresetController.Instance.PresetList)
			{
				// Each delegate selects its own preset with the second argument true, then runs
				// the extra action.
				var p = preset;
				Sprite icon = null;
				if (preset.IsShared)
					icon = Instance.sharedIcon;
				list.Add(new DropdownOptions(preset.Name, icon, null, () =>
				{
					PropertiesPresetController.Instance.SelectPreset(p, true);
					onSelectPresetAdditionalAction?.Invoke();
				}, list.Count == 0 ? 0 : 1));
			}
		}
	}
}
