/*
 * Exposes the add-to-favorite state as an evented property. The state is recomputed when the
 * selection flag, the current or selected preset, or the manage-favorite-attributes operation flag
 * changes. These constructor subscriptions are its only triggers, so Value keeps its initial value
 * until one of them fires.
 */
using UnityEngine;
using ralveto;
using static vim.Marker;
using eAddToFavorite = PropsHelper.PropertiesFacade.eAddToFavorite;

namespace PropsHelper
{
	using Marker = vim.Marker;
	class AddToFavStrategy : EventedProperty<eAddToFavorite>
	{
		private EventedProperty<bool> hasAnyPropSelected;

		public AddToFavStrategy(EventedProperty<bool> hasAnyPropSelected)
		{
			this.hasAnyPropSelected = hasAnyPropSelected;

			hasAnyPropSelected.OnChanged += value =>
			{
				Refresh();
			};

			PropertiesPresetController.Instance.OnCurrentPresetChanged += Refresh;
			PropertiesPresetController.Instance.OnPresetSelected += Refresh; ;

			GlobalObservers.isManageFavoriteAttribOperationEnabled.OnChanged += value =>
			{
				Refresh();
			};
		}

		private bool hasRightsToManageFavAttribs
		{
			get
			{
				// A missing project counts as having no rights.
				return (LoadedProject.Instance?.IsEnable(OP.ManageFavoriteAttribs) ?? false) == true;
			}
		}

		private void Refresh()
		{
			eAddToFavorite newVal;

			var currentPreset = PropertiesPresetController.Instance.CurrentPreset;

			Project prj = LoadedProject.Instance;

			// First matching branch wins. Locked changes, no selection, or a missing preset or
			// project give DISABLED. A preset that can't be edited gives
			// CURRENT_IS_DEFAULT__CREATE_NEW. For an editable preset, a local project or a
			// non-shared preset gives OK, and a shared preset gives OK only with rights, otherwise
			// the create-new state.
			if (LoadedProject.AllChangeOperationsDisabled()) newVal = eAddToFavorite.DISABLED;
			else if (!hasAnyPropSelected.Value) newVal = eAddToFavorite.DISABLED;
			else if (currentPreset == null || prj == null) newVal = eAddToFavorite.DISABLED;
			else if (currentPreset.CanBeEdited)
			{
				if (prj.IsLocal || (currentPreset.IsShared && hasRightsToManageFavAttribs) || !currentPreset.IsShared)
					newVal = eAddToFavorite.OK;
				else if (currentPreset.IsShared && !hasRightsToManageFavAttribs)
					newVal = eAddToFavorite.DONT_HAS_RIGHTS_TO_CHANGE_SHARED__CREATE_NEW;
				else
				{
					Debug.LogError("unexpected behaviour");
					newVal = eAddToFavorite.DISABLED;
				}
			}
			else
			{
			 	newVal = eAddToFavorite.CURRENT_IS_DEFAULT__CREATE_NEW;
			}

			Value = newVal;
		}
	}
}
