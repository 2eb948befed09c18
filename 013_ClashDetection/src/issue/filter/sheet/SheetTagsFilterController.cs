/*
 * Connects a SheetTagsFilter to its accessor. A mode change from the model is stored in the
 * accessor, mirrored back into the model and its switch from the provider, and announced with
 * DispatchFilterChanged. Applying a preset resyncs the mode afterwards.
 */
using static ralveto.Project;
using vim;

namespace issue.filter.sheet
{
	public class SheetTagsFilterController : ListFilterController<LocalizableData>
	{
		private ISheetFilterDataAccessor dataAccessor;

		private SheetTagsFilter filterModel;

		public SheetTagsFilterController(SheetTagsFilter model, ISheetFilterDataAccessor accessor)
			: base(model, accessor)
		{
			filterModel = model;
			dataAccessor = accessor;
			filterModel.UserChangedSheetFilterMode += HandleUserChangedSheetFilterMode;
		}

		private void HandleUserChangedSheetFilterMode(SheetFilterMode mode)
		{
			dataAccessor.SetSheetFilterMode(mode);
			filterModel.RefreshSheetMode();
			DispatchFilterChanged();
		}

		public override void ApplyPreset(IFilteringPreset preset)
		{
			base.ApplyPreset(preset);
			filterModel.RefreshSheetMode();
		}
	}
}
