/*
 * Drives the project edit menu. Initialize wires each of the five menu elements to open a settings
 * screen or the scene and scheduler dialog, and sets their starting enabled state. Refresh then
 * works out, from the loaded project, its permissions, the login state and the integration
 * observers, which elements can be used. The combo box can be used only while at least one element
 * can. Refresh keeps no state of its own, so it has to be called again whenever any of those
 * inputs changes.
 */
using System;
using amazon.lib;
using application.logic;
using aux;
using iGUI;
using ui.common;
using UnityEngine;
using ralveto;

[System.Serializable]
public sealed class EditProjectMenuController
{
	[SerializeField]
	private ExpandableComboBox editMenuComboBox;

	[Space]
	[SerializeField]
	private Element projectPropertiesElement;

	[SerializeField]
	private Element sceneAndShedulerElement;

	[SerializeField]
	private Element visualsElement;

	[SerializeField]
	private Element projectOptimizationElement;

	[SerializeField]
	private Element integrationsElement;

	public void Refresh()
	{
		Project activeProject = LoadedProject.Instance;
		bool projLoaded = activeProject != null;
		bool opOn = !LoadedProject.AllChangeOperationsDisabled();
		bool existsCads = projLoaded && GlobalObservers.isExistsCads;
		bool login = vim.UserInfo.IsLogin;
		bool visibleScreen = amazon.lib.RevisionControl.IsSPCoreAvalable();
		// Both permission flags test ChangeMetadata, and each is guarded by projLoaded, so a null
		// project never reaches IsEnable.
		bool changeProjPropEnabled = projLoaded && activeProject.IsEnable(vim.Marker.OP.ChangeMetadata);
		bool changeSchedulerEnabled = projLoaded && activeProject.IsEnable(vim.Marker.OP.ChangeMetadata);

		// This is the shared gate for every element: a project is loaded, change operations are
		// not disabled and the user is logged in. When it is false, the && chains below stop
		// before activeProject is dereferenced.
		bool resetWorkSessionEnabled = projLoaded && opOn && login;

		bool projPropertiesInteractible =
			resetWorkSessionEnabled
			&& activeProject.IsEnable(vim.Marker.OP.ChangeInternalProperties);

		projectPropertiesElement.Interactable = projPropertiesInteractible;

		// Scene and scheduler also need a SceneProps instance and the same SP core check that
		// Initialize uses for setEnabled.
		bool sceneAndShedulerInteractible = SceneProps.Instance != null
			&& resetWorkSessionEnabled
			&& visibleScreen
			&& (changeProjPropEnabled || changeSchedulerEnabled);

		sceneAndShedulerElement.Interactable = sceneAndShedulerInteractible;

		// Visuals and optimization use identical conditions, and both need CAD data to be present.
		bool visualsInteractible = resetWorkSessionEnabled
			&& visibleScreen
			&& existsCads
			&& changeSchedulerEnabled;

		visualsElement.Interactable = visualsInteractible;

		bool projOptimizationInteractible = resetWorkSessionEnabled
			&& visibleScreen
			&& existsCads
			&& changeSchedulerEnabled;

		projectOptimizationElement.Interactable = projOptimizationInteractible;

		// Integrations open if any one of the six attach, detach or shortcut observers is
		// currently true.
		var integrationsInteractible = resetWorkSessionEnabled
			&& (GlobalObservers.canAttachProjectToProcore.Value
				|| GlobalObservers.canDetachProjectFromProcore.Value
				|| GlobalObservers.canAddBoxShortcut.Value
				|| GlobalObservers.canRemoveBoxShortcut.Value
				|| GlobalObservers.canAttachProjectToForge.Value
				|| GlobalObservers.canDetachProjectFromForge.Value);

		integrationsElement.Interactable = integrationsInteractible;

		// Opening the menu is pointless if nothing in it can be used, so the combo box follows the
		// OR of all five element flags.
		editMenuComboBox.Interactable = projPropertiesInteractible
			|| sceneAndShedulerInteractible
			|| visualsInteractible
			|| projOptimizationInteractible
			|| integrationsInteractible;
	}

	public void Initialize()
	{
		projectPropertiesElement.clickCallback += () => Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.PROJECT_PROPERTIES_SETTINGS_SCREEN;
		sceneAndShedulerElement.clickCallback += () => LSingleton<SceneAndSchedulerV5>.Instance.Open();
		visualsElement.clickCallback += () => Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.PROJECT_VISUAL_SETTINGS_SCREEN;
		projectOptimizationElement.clickCallback += () => Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.PROJECT_OPTIMIZATION_SETTINGS_SCREEN;
		integrationsElement.clickCallback += () => Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.INTEGRATION_LIST_SCREEN;

		// The toggle button is disabled outright when the binary is consolidated or VR is forced.
		// This is separate from the Interactable flags that Refresh sets.
		bool isVrForced = VRManager.VRForced;
		bool isBinaryConsolidated = config.StartupSettings.IsBinaryConsolidated;

		editMenuComboBox.ToggleButon.setEnabled(!isBinaryConsolidated && !isVrForced);
		bool visibleScreen = amazon.lib.RevisionControl.IsSPCoreAvalable();

		// setEnabled here and the visibleScreen check in Refresh both rely on IsSPCoreAvalable.
		sceneAndShedulerElement.setEnabled(visibleScreen);
		visualsElement.setEnabled(visibleScreen);
	}
}
