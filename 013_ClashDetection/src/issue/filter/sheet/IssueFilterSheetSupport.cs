/*
 * Sheet and sheet-tag list filter providers adding a CreatedOn or SeenOn mode, plus an accessor
 * that sets that mode.
 */
namespace issue.filter.sheet
{
	public interface ISheetFilterDataProvider : IListFilterDataProvider<SheetData> {

		SheetFilterMode sheetFilterMode { get; }
		/// <summary>
		/// Single list entry describing the current sheet.
		/// </summary>
		ListFilterData<SheetData> GetCurrentSheetData();
	}
	public interface ISheetTagsFilterDataProvider : IListFilterDataProvider<LocalizableData> {

		SheetFilterMode sheetFilterMode { get; }
	}

	public enum SheetFilterMode
	{
		CreatedOn,
		SeenOn

	}

	public interface ISheetFilterDataAccessor : IListFilterDataAccessor
	{
		void SetSheetFilterMode(SheetFilterMode mode);
	}
}
