/*
 * Match result for a clash's objects: both, any one, or none.
 */
namespace ClashDetection.ResultsPanel
{
	public enum ClashResultEntitiesMatch
	{
		BothObjects,
		AnyObject,
		None
	}
}
