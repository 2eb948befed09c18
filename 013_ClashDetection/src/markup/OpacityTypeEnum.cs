/*
 * Opacity steps 0 to 10; each value times ten gives the percentage in its name, so Opacity30 is 3.
 */
namespace markup
{
	public enum OpacityTypeEnum
	{
		None = 0,
		Opacity10 = 1,
		Opacity20 = 2,
		Opacity30 = 3,
		Opacity40 = 4,
		Opacity50 = 5,
		Opacity60 = 6,
		Opacity70 = 7,
		Opacity80 = 8,
		Opacity90 = 9,
        Opacity100 = 10,
    }
}
