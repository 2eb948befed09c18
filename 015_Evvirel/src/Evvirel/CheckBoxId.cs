/*
 * One static string shared process-wide; struct instances carry no data.
 */
namespace Evvirel
{
    public struct CheckBoxId
    {
        public static string checkBoxId;
    }
}
