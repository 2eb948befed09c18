/*
 * Filters stamp markers by the category of their stamp type. The ids are category names taken from
 * Stamps. MatchFilter in the base gets a marker's id by looking its stamp type up by abbreviation.
 */
using System.Collections.Generic;
using vim;

namespace issue.filter;
    using Marker = vim.Marker;

public sealed class CategoryCoreFilter : BaseStampCoreFilter, IListFilterDataAccessor, IListFilterDataProvider<string>
{
    public IEnumerable<ListFilterData<string>> GetDatas()
    {
        List<StampsCategory> allCategories = StampsRef.GetCategories();
        HashSet<string> selectedIds = GetFoundIds();
        
        // i records each category's position and becomes its order string.
        int i = 0;
        foreach (StampsCategory category in allCategories)
        {
            ListFilterData<string> data = new ListFilterData<string>
            {
                id = category.nameStr,
                orderString = i.ToString(),
                isSelected = selectedIds.Contains(category.nameStr),
                specificData = category.nameStr
            };
            yield return data;
            i++;
        }
    }

    protected override string GetIdFromMarker(Marker marker)
    {
        // An abbreviation with no stamp type yields NoCategoryCaption, which matches only if a
        // chosen category has that name.
        StampType stampType = StampsRef.GetStampByABR(marker.StampAbbr);
        if (stampType != null)
        {
            return stampType.category.nameStr;
        }
        
        return StampNoCategory.NoCategoryCaption;
    }

    protected override void FillProjectIds(ref HashSet<string> projectIds)
    {
        List<StampsCategory> allCategories = StampsRef.GetCategories();
        foreach (StampsCategory category in allCategories)
        {
            projectIds.Add(category.nameStr);
        }
    }
}
