/*
 * Clash review status: NotReviewed 0, Reviewed 1, Approved 2.
 */
using Evvirel.Clashes;

namespace ClashDetection.ResultsPanel
{
	public enum eReviewStatus
	{
		NotReviewed,
		Reviewed,
		Approved,
	}
}
