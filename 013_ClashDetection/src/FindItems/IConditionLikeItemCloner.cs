/*
 * Clone visitor with one overload per condition presenter kind plus CloneGroup for a
 * BaseConditionList, each returning an IConditionLikeItemPresenter;
 * IConditionLikeItemPresenter.CreateCloneIn takes such a cloner.
 */
namespace FindItems
{
	public interface IConditionLikeItemCloner
	{
		IConditionLikeItemPresenter		Clone			( SelectionConditionPresenter selectionConditionPresenter );
		IConditionLikeItemPresenter		Clone			( SectionBoxConditionPresenter sectionBoxConditionPresenter );
		IConditionLikeItemPresenter		Clone			( PropertyConditionPresenter propertyConditionPresenter );
		IConditionLikeItemPresenter		Clone			( SearchSetConditionPresenter searchSetConditionPresenter );
		IConditionLikeItemPresenter		CloneGroup		( BaseConditionList conditionList );
	}
}
