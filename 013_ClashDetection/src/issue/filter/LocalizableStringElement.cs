/*
 * List-filter element for LocalizableData entries. Search text is matched against the caption,
 * localized first when shouldLocalize is set and used raw otherwise; a null regex passes every
 * entry.
 */
using System.Text.RegularExpressions;
using aux;

namespace issue.filter
{
    public class LocalizableStringElement : BaseFilterElement<LocalizableData, LocalizableStringElementView>
    {
        public override bool PassFilter(Regex wildcardRegex)
        {
            var text = Data.specificData.shouldLocalize
                ? UserText.GetLocalizedString(Data.specificData.caption)
                : Data.specificData.caption;

            return wildcardRegex == null || wildcardRegex.IsMatch(text);
        }

        protected override LocalizableStringElementView GetPrefab()
        {
            return prefabs.localizableStringElementPrefab;
        }
        
        /// <summary>
        /// Updates only a spawned view; without one, Create supplies the data when the view is
        /// spawned.
        /// </summary>
        public void RefreshLocale()
        {
            if (IsViewExist)
            {
                View.RefreshLocale(Data.specificData);
            }
        }
    }
}
