/*
 * List-filter element for stamps. It draws its view from the abbreviation prefab and matches
 * search text against either the stamp's text or its abbreviation.
 */
using System.Text.RegularExpressions;

namespace issue.filter
{
    public class StampElement : BaseFilterElement<StampData, StampElementView>
    {
        protected override StampElementView GetPrefab()
        {
            return prefabs.abbreviationFilterElementPrefab;
        }

        public void RefreshLocale()
        {
            if (IsViewExist)
            {
                View.TryRefreshLocale(Data.specificData.text);
            }
        }

        /// <summary>
        /// With a null regex every stamp passes. With search text, a stamp whose abbr equals the
        /// fixed constant below is excluded even when its text would match.
        /// </summary>
        public override bool PassFilter(Regex wildcardRegex)
        {
            return wildcardRegex == null || (Data.specificData.abbr != "78f63fa3-0bfa-44ec-928f-5c92bab647f2" &&
                                             (wildcardRegex.IsMatch(Data.specificData.text)
                                             || wildcardRegex.IsMatch(Data.specificData.abbr)));
        }
    }
}
