/*
 * Horizontal text alignment with fixed values: Left 0, Center 1, Right 2.
 */
namespace markup
{
	public enum TextAlignmentEnum
	{
		Left = 0,
		Center = 1,
		Right = 2,
	}
}
