// New in the build: written from its callers (013 ClashingTypePopup, TypeFieldController, ClashesAPI customization).
namespace Evvirel.Clashes
{
	/// <summary>
	/// Which surfaces of the two objects a "directly above/below" clash test measures between (SClashesTestRule.SurfaceType).
	/// The second names are those the viewer's other generation of code uses (surface of B to surface of A).
	/// </summary>
	public enum SurfaceType
	{
		TopToTop = 0, TopB_To_TopA = TopToTop,
		TopToBottom = 1, TopB_To_BottomA = TopToBottom,
		BottomToTop = 2, BottomB_To_TopA = BottomToTop,
		BottomToBottom = 3, BottomB_To_BottomA = BottomToBottom,
	}
}
