/*
 * Clash data for a group, adding review-state recalculation and a children-changed handler.
 */
namespace ClashDetection.ResultsPanel
{
	public interface IClashGroupData: IClashData
	{
		void						RecalculateReviewState		( );

		void						ChildrenChangedHandler		( );
	}
}
