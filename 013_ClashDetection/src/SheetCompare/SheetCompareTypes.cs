/*
 * Defines five colour options for comparing sheets A and B, and which single sheet to show.
 */
namespace SheetCompare
{
    public enum Colors
    {
        A_0_100_B,
        A_50_100_B,
        A_100_100_B,
        A_100_50_B,
        A_100_0_B
    }

    public enum MODE_SINGLE
    {
        FIRST_SHEET,
        SECOND_SHEET
    }
}
