/*
 * Holds the search text, its compiled case-insensitive wildcard regex and the include-subfolders
 * option.
 */
namespace cde.maingallery
{
    using aux;
    using System.Text.RegularExpressions;

    public class SearchParams
    {
        /// <summary>
        /// Starts as an empty pattern, which matches any string until ValueStr is set.
        /// </summary>
        public Regex WildcardRegex { get; private set; } = new Regex("", RegexOptions.IgnoreCase); // avoid nulls
        public bool includeSubfolders;

        private string _valueStr;
        public string ValueStr {
            get {
                return _valueStr;
            }
            set {
                // The regex is rebuilt only when the text actually changes.
                if (value == _valueStr)
                    return;
                _valueStr = value;
                WildcardRegex = TypeHelper.WildcardToRegex(value, RegexOptions.IgnoreCase);
            } 
        }

        public static bool IsSame(SearchParams a, SearchParams b)
        {
            if (a == null && b == null)
                return true;

            // Equal when the text and the subfolder option match; the regex is derived from the
            // text, so it is not compared. A single null argument gives false.
            if (a != null && b != null && a.ValueStr == b.ValueStr && a.includeSubfolders == b.includeSubfolders)
                return true;

             return false;
        }
    }
}
