using UnityEngine;

namespace ui.clashgroup
{
	using ui.group_list_msgs;
	using ui.group_presenter.cache;

	/// <summary>
	/// List builder binding clash models to clash row views; all behaviour comes from the base
	/// class.
	/// </summary>
	public class ClashGroupListViewBuilder : ListViewBuilder<ClashModel, ClashView>
	{
	}
}
