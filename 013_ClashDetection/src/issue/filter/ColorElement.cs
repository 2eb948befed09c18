/*
 * List-filter element for markup colors. The color value is looked up in
 * MarkersHelper.markupColorsLocalization to get a key; the key is localized for search matching
 * and passed raw to a spawned view on locale refresh. A null regex, from empty search text, passes
 * every color.
 */
using System.Text.RegularExpressions;
using aux;
using markup;

namespace issue.filter
{
    public class ColorElement : BaseFilterElement<ColorTypeEnum, ColorElementView>
    {
        protected override ColorElementView GetPrefab()
        {
            return prefabs.colorFilterElementPrefab;
        }
        public override bool PassFilter(Regex wildcardRegex)
        {
            string localized = UserText.GetLocalizedString(MarkersHelper.markupColorsLocalization[Data.specificData]);
            return wildcardRegex == null || wildcardRegex.IsMatch(localized);
        }
        public void RefreshLocale()
        {
            if (IsViewExist)
            {
                View.RefreshLocale(MarkersHelper.markupColorsLocalization[Data.specificData]);
            }
        }
    }
}
