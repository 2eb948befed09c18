/*
 * Side of a header that GetDropSide reports; None means neither side.
 */
namespace ClashDetection.ResultsPanel
{
	public enum eHeaderDropSide
	{
		None,
		Left,
		Right,
	}
}
