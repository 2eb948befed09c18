/*
 * Four history overview kinds: sheet, image, 3D position, 2D sheet pin.
 */
namespace markup
{
	public enum HistoryOverView
	{
		SHEET,
		IMAGE,
		POSITION_3D,
		SHEET_PIN_2D,
	}
}
