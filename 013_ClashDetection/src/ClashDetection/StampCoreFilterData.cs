/*
 * Plain data for one stamp filter entry: its abbreviation, its text and an optional colour.
 */
using markup;

namespace ClashDetection
{
    public class StampCoreFilterData
    {
        public string abbr;
        public string text;
        public ColorTypeEnum? color;
    }
}
