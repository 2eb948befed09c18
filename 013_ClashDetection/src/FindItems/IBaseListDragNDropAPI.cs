/*
 * List side of drag and drop: remove an item, or insert it with a logical operator near a target
 * child, above or below.
 */
namespace FindItems
{
	public interface IBaseListDragNDropAPI
	{
		void				RemoveItemByDragNDrop		( IConditionLikeItemPresenter item );
		void				InsertItemByDragNDrop		( IConditionLikeItemPresenter item, LogicalOP logical, bool isLogicalNot, IItemPresenter targetChild, bool preferBelowChild );
	}
}
