/*
 * Two text styles: Regular, which is the default, and CondensedBold.
 */
namespace markup
{
	public enum TextStyleEnum
	{
		Regular,
		CondensedBold
	}
}
