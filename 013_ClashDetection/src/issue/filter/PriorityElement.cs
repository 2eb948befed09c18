/*
 * List-filter element for issue priorities. Search text is matched against the localized form of
 * the priority's localization key, and the raw key is pushed to a spawned view when the language
 * changes.
 */
using System.Text.RegularExpressions;
using aux;

namespace issue.filter
{
    public class PriorityElement : BaseFilterElement<IssuePriorityData, PriorityElementView>
    {
        #region Refreshing
        public void RefreshLocale()
        {
            if (IsViewExist)
            {
                View.RefreshLocale(Data.specificData.localizationKey);
            }
        }
        #endregion

        #region Filtering
        /// <summary>
        /// A null regex, from empty search text, passes every priority.
        /// </summary>
        public override bool PassFilter(Regex wildcardRegex)
        {
            return wildcardRegex == null || wildcardRegex.IsMatch(Data.specificData.localizationKey.GetLocalizedString());
        }
        #endregion

        protected override PriorityElementView GetPrefab()
        {
            return prefabs.priorityFilterElementPrefab;
        }
    }
}
