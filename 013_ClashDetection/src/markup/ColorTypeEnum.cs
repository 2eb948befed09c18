/*
 * Markup palette with fixed values 0 to 10; White is 0 and therefore the default.
 */
namespace markup
{
	public enum ColorTypeEnum
	{
		White = 0,
		Red = 1,
		Orange = 2,
		Yellow = 3,
		LightGreen = 4,
		Green = 5,
		LightBlue = 6,
		Blue = 7,
		Purple = 8,
		Pink = 9,
		Black = 10,
	}
}
