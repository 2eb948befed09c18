/*
 * Finds the sheet body's item whose content subtype matches by first getting its index, then
 * returns that item's location.
 */
using vim;
using ralveto;
using static ralveto.Project;

namespace fts
{
    public static class FtsSheetExtension
    {
        public static ItemLocation GetLocation(this IDocument sheet, ContentSubtype contentSubtype)
        {
            return sheet.Body.GetLocation(sheet.Body.GetIndexBySubtype(contentSubtype));
        }
    }
}
