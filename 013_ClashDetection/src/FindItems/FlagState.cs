/*
 * Tri-state flag summary: NONE, SOME, or ALL.
 */
namespace FindItems
{
	public enum FlagState
	{
		NONE,
		SOME,
		ALL
	}
}
