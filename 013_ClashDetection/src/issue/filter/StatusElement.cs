/*
 * List-filter element for issue statuses. The status text is used as a localization key: search
 * text is matched against its localized form, while a spawned view receives the raw key when the
 * locale is refreshed; a null regex passes every status.
 */
using System.Text.RegularExpressions;
using aux;

namespace issue.filter
{
    public class StatusElement : BaseFilterElement<MarkersHelper.Status, StatusElementView>
    {
        public void RefreshLocale()
        {
            if (IsViewExist)
            {
                View.RefreshLocale(Data.specificData.text);
            }
        }
        public override bool PassFilter(Regex wildcardRegex)
        {
            var text = Data.specificData.text.GetLocalizedString();
            return wildcardRegex == null || wildcardRegex.IsMatch(text);
        }
        
        protected override StatusElementView GetPrefab()
        {
            return prefabs.statusFilterElementPrefab;
        }
    }
}
