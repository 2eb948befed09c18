
/*
 * Mode-set options named for ListFilterMode combinations: EMPTY, ANY_NONE, ALL_ANY_NONE.
 */
namespace ClashDetection
{
	public enum ListFilterModeSet
	{
		EMPTY,
		ANY_NONE,
		ALL_ANY_NONE,
	}
}
