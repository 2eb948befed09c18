/*
 * Connects a SheetFilter model to its data accessor. When the model reports a new sheet filter
 * mode, the controller stores it in the accessor, resyncs the model and its switch from the
 * provider, and dispatches a filter change. After applying a preset, it resyncs the mode the same
 * way.
 */
using static ralveto.Project;
using vim;

namespace issue.filter.sheet
{
	public class SheetFilterController : ListFilterController<SheetData>
	{
		private ISheetFilterDataAccessor dataAccessor;

		private SheetFilter filterModel;

		public SheetFilterController(SheetFilter model, ISheetFilterDataAccessor accessor)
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
