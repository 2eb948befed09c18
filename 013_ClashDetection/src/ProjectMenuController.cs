// New in the build: written from its caller (SuperTopToolbar: Initialize, Refresh, Import and the import hot key)
// and its sibling EditProjectMenuController.
using aux;
using ui.common;
using UnityEngine;

/// <summary>
/// The top toolbar's project menu: its import entry opens the dialog that adds new sources
/// (IFC, FBX, OBJ, RVM, 12d, point clouds) to the loaded project. The entry, and its hot key,
/// work while a project is loaded, its change operations are on and the user is logged in.
/// </summary>
[System.Serializable]
public sealed class ProjectMenuController
{
	[SerializeField]
	private ExpandableComboBox projectMenuComboBox;

	[Space]
	[SerializeField]
	private Element importElement;

	public bool IsImportHotkeyInteractable { get; private set; }

	public void Import()
	{
		if (!IsImportHotkeyInteractable)
			return;
		ProjectHelper.ShowImportNewSourceDialog();
	}

	public void Refresh()
	{
		bool projLoaded = LoadedProject.Instance != null;
		bool opOn = !LoadedProject.AllChangeOperationsDisabled();
		bool login = vim.UserInfo.IsLogin;

		IsImportHotkeyInteractable = projLoaded && opOn && login;
		importElement.Interactable = IsImportHotkeyInteractable;
		projectMenuComboBox.Interactable = IsImportHotkeyInteractable;
	}

	public void Initialize()
	{
		importElement.clickCallback += Import;

		// As with the edit menu, the menu is off in consolidated-binary or forced VR mode.
		projectMenuComboBox.ToggleButon.setEnabled(!config.StartupSettings.IsBinaryConsolidated && !VRManager.VRForced);
	}
}
