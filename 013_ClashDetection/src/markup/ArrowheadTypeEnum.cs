/*
 * Arrowhead styles: None, which is 0 and the default, and four numbered types.
 */
namespace markup
{
	public enum ArrowheadTypeEnum
	{
		None,
		Type1,
		Type2,
		Type3,
		Type4,
	}
}
