/*
 * Ten aggregate status values; NotReviewed is 0 and Loading is 9.
 */
namespace ClashDetection.ResultsPanel
{
	public enum eAggregateStatus
	{
		NotReviewed,
		Reviewed,
		Approved,
		Open,
		InProgress,
		Solved,
		AutoClosed,
		ManualClosed,
		Deleted,
		Loading,
	}
}
