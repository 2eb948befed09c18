/*
 * Line styles: None, which is 0 and the default, and nine numbered types.
 */
namespace markup
{
	public enum LineTypeEnum
	{
		None,
		Type1,
		Type2,
		Type3,
		Type4,
		Type5,
		Type6,
		Type7,
		Type8,
		Type9,
	}
}
