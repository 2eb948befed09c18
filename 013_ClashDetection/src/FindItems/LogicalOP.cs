/*
 * Logical joiner between conditions: EMPTY, AND, or OR.
 */
namespace FindItems
{
	public enum LogicalOP
	{
		EMPTY,
		AND,
		OR
	}
}
