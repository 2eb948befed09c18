/*
 * Passes scene and project events on to the properties controller singleton. A scene load
 * refreshes the controller. Inserting, updating or deleting user properties sends the user
 * categories to the preset controller and then refreshes entities. A visual-state change updates
 * the last-interacted name and refreshes entities when CanReact allows it. All subscriptions are
 * made in the constructor.
 */
using PropsHelper;


using System.Collections.Generic;
using static ralveto.Project.Props5.Search;

public class PropertiesManager
{
	SceneBuilder.ITreeModel treeModel => SceneBuilder.Instance?.TreeModel;
	PropertiesController propsController => PropertiesController.Instance;

	public PropertiesManager()
	{
		SceneBuilder.OnChangedVisualState += ChangeSelectionStateHandler;
		SceneLoader.Instance.SceneLoaded += Instance_SceneLoaded;

		ralveto.Project.OnUserPropsUpdated += OnUserPropsUpdated;
		ralveto.Project.OnUserPropsInserted += OnUserPropsUpdated;
		ralveto.Project.OnUserPropsDeleted += OnUserPropsUpdated;
		
	}

	void OnUserPropsUpdated()
	{
		// Stays null when the project or its user props are missing; the preset controller is then
		// skipped, but entities are still refreshed.
		List<PropertyCondition.NameType> nameTypes = null;
		LoadedProject.Instance?.UserProps?.GetCategories(out nameTypes);
		if (nameTypes != null)
		{
			PropertiesPresetController.Instance.OnUserPropsRefreshed(nameTypes);			
		}
		
		propsController.RefreshEntities();
	}

	private void Instance_SceneLoaded()
	{
		propsController.RefreshOnSceneLoaded();
	}

	void ChangeSelectionStateHandler(SceneBuilder.ChangedVisualState states)
	{
		if (treeModel != null)
		{
			// The last-interacted name is set before any entity refresh below.
			if (states.LastInteracted)
			{
				RefreshLastInteracted();
			}

			if (states.Selection || states.LastInteracted)
			{
				if (CanReact(states))
				{
					propsController.RefreshEntities();
				}
			}
		}
	}

	void RefreshLastInteracted()
	{
		if (treeModel != null)
		{
			if (treeModel.LastInteracted.HasValue)
			{
				string name = treeModel.GetEvvirelName(treeModel.LastInteracted.Value);
				propsController.SetLastInteractedName(name);
			}
		}
	}

	bool CanReact(SceneBuilder.ChangedVisualState states)
	{
		// Outside Common mode, any selection or last-interacted change causes a refresh. In Common
		// mode, only a selection change or an existing last-interacted item does.
		if (propsController.propDrawMode !=  DrawPropertiesMode.Common)
		{
			return true;
		}

		if (states.Selection)
		{
			return true;
		}

		if (treeModel.LastInteracted.HasValue)
		{
			return true;
		}

		return false;
	}
}
