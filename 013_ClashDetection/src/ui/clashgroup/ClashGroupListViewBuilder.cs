/*
 * Gives the generic list view builder concrete types, so it lays out clash models as clash row
 * views.
 */
using UnityEngine;

namespace ui.clashgroup
{

	public class ClashGroupListViewBuilder : ListViewBuilder<ClashModel, ClashView>
	{
	}
}
