/*
 * Picks element or geometry on side A or B; ElementA is 0.
 */
namespace ClashDetection.GroupingPopupComponents
{
	public enum eSelectionABValue
	{
		ElementA,
		ElementB,
		GeometryA,
		GeometryB
	}

}
