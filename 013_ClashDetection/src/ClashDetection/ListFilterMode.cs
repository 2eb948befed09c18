
/*
 * How list selections match: All, Any, or NoneOf; All is 0.
 */
namespace ClashDetection
{
	public enum ListFilterMode
	{
		All,
		Any,
		NoneOf,
	}
}
