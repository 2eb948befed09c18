// New in the build: written from its callers (ListItemPresenter6 implements it; CustomListPresenter, ListFilterPresenter,
// ClashPropFilterPresenter and ListInfoSinglePickerPresenter take their rows through it).
namespace ui6
{
	/// <summary>
	/// A list row in a group: toggled, selected, filtered and hovered, with its data and its
	/// localized caption.
	/// </summary>
	public interface IListItemPresenter6<DATA> : ui.groups_list.IToggleablePresenterInGroup, ISelectable, IHasSelectedState,
		IHasToggleState, IFilterable, IClickable, IHoverable
	{
		DATA data { get; }
		string Caption { get; }
		void RefreshLocale();
	}
}
