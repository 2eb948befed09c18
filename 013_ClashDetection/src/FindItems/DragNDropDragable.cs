/*
 * Drag payload: the condition item, its list, and its logical operator and negation.
 */
namespace FindItems
{
	public struct DragNDropDragable
	{
		public IConditionLikeItemPresenter		item;
		public IBaseListDragNDropAPI			list;
		public LogicalOP						logical;
		public bool								isLogicalNot;
	}
}
