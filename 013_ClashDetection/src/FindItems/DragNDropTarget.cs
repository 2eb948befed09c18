/*
 * Drop target: screen rectangle, main item presenter, and list.
 */
using UnityEngine;

namespace FindItems
{
	public struct DragNDropTarget
	{
		public Rect								screenRect;
		public IItemPresenter					mainItem;
		public IBaseListDragNDropAPI			list;
	}
}
