/*
 * Three rect kinds: plain rect, text, ellipse.
 */
namespace markup
{
	public enum eRectType
	{
		RECT,
		TEXT,
		ELLIPSE
	}
}
