/*
 * Search scope: everywhere, a custom selection, or a search set.
 */
namespace FindItems
{
	public enum SearchWithinScope
	{
		Everywhere,
		CustomSelection,
		SearchSet
	}
}
