/*
 * List-filter element for sheets. Search text is matched against the sheet caption as stored, with
 * no localization, and a null regex passes every sheet.
 */
using System.Text.RegularExpressions;

namespace issue.filter
{
    public class SheetElement : BaseFilterElement<SheetData, SheetElementView>
    {
        protected override SheetElementView GetPrefab()
        {
            return prefabs.sheetElementPrefab;
        }

        public override bool PassFilter(Regex wildcardRegex)
        {
            return wildcardRegex == null || wildcardRegex.IsMatch(Data.specificData.caption);
        }
    }
}
