/*
 * List-filter element whose data is a plain string. Search text is matched against that string
 * directly, and a null regex, from empty search text, passes every entry.
 */
using System.Text.RegularExpressions;

namespace issue.filter
{
    public class SimpleStringElement : BaseFilterElement<string, SimpleStringElementView>
    {
        public override bool PassFilter(Regex wildcardRegex)
        {
            return wildcardRegex == null || wildcardRegex.IsMatch(Data.specificData);
        }

        protected override SimpleStringElementView GetPrefab()
        {
            return prefabs.simpleStringFilterElementPrefab;
        }
    }
}
