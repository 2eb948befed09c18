/*
 * Two-value scope of info fields: all issues or stamp issues.
 */
namespace info
{
	public enum InfoFieldFilter
	{
		ALL_ISSUES,
		STAMP_ISSUES
	}
}
