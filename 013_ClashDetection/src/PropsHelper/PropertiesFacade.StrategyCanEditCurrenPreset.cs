
/*
 * Boolean evented property that is true only when change operations are not globally disabled, the
 * controller allows managing the current preset, and a property is selected. It is recomputed on
 * selection, preset and manage-favorite-attributes changes.
 */
namespace PropsHelper
{
	class CanEditCurrentPreset : EventedProperty<bool>
	{
		private EventedProperty<bool> hasAnyPropSelected;

		public CanEditCurrentPreset(EventedProperty<bool> hasAnyPropSelected)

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

		private void Refresh()
		{
			bool newVal = !LoadedProject.AllChangeOperationsDisabled()
				&& PropertiesPresetController.Instance.CanManageCurrentPreset
				&& hasAnyPropSelected.Value;

			Value = newVal;
		}
	}
}
