/*
 * Filters markers by visibility, offering only the public (All) and private (Watchers) choices.
 * ConvertIds maps the chosen numeric ids to visibility values and, on a refresh, rebuilds the
 * selected set. MatchFilter checks a marker's visibility against that set, and GetDatas marks
 * entries from the same set.
 */
using System.Collections.Generic;
using aux;
using System.Linq;
using vim;

namespace issue.filter;
    using Marker = vim.Marker;

public class PrivacyCoreFilter : BaseCoreFilter, IListFilterDataAccessor, IListFilterDataProvider<string>
{
    private HashSet<Marker.VisibilityEnum> selected = new HashSet<Marker.VisibilityEnum>();

    /// <summary>
    /// Only All and Watchers have ids here; the id of any other visibility value is reported as
    /// missing.
    /// </summary>
    private Dictionary<string, Marker.VisibilityEnum> idToEnum = new Dictionary<string, Marker.VisibilityEnum>
    {
        {ConvertToId(Marker.VisibilityEnum.All), Marker.VisibilityEnum.All},
        {ConvertToId(Marker.VisibilityEnum.Watchers), Marker.VisibilityEnum.Watchers}
    };
	
    /// <summary>
    /// isSelected is read from the selected value set rather than from the found ids; after a
    /// refresh both hold the same choices.
    /// </summary>
    public IEnumerable<ListFilterData<string>> GetDatas()
    {
        {
            string id = ConvertToId(Marker.VisibilityEnum.All);
            // The captions come from UserText.Public and UserText.Private.
            yield return new ListFilterData<string> {
                id = id,
                orderString = id,
                isSelected = selected.Contains(Marker.VisibilityEnum.All),
                specificData = UserText.Public
            };
        }
        {
            string id = ConvertToId(Marker.VisibilityEnum.Watchers);
            yield return new ListFilterData<string> {
                id = id,
                orderString = id,
                isSelected = selected.Contains(Marker.VisibilityEnum.Watchers),
                specificData = UserText.Private
            };
        }
    }

    protected override void ConvertIds(HashSet<string> ids, bool fillSelectedDataFromIds, out HashSet<string> existings, out HashSet<string> missings)
    {
        existings = new HashSet<string>();
        missings = new HashSet<string>();

        if (fillSelectedDataFromIds)
        {
            selected.Clear();
        }
        
        foreach (string id in ids)
        {
            if (idToEnum.TryGetValue(id, out Marker.VisibilityEnum visibilityEnum))
            {
                existings.Add(id);
                if (fillSelectedDataFromIds)
                {
                    selected.Add(visibilityEnum);
                }
            }
            else
            {
                missings.Add(id);
            }
        }
    }
    
    public override bool MatchFilter(Marker data)
    {
        if (!selected.Any())
        {
            return true;
        }

        bool contains = selected.Contains(data.Visibility);
        // Any mode other than OR passes the markers whose visibility is not selected.
        bool result = filterMode == IssueFilterMode.OR && contains || 
                      filterMode != IssueFilterMode.OR && !contains;
        return result;
    }

    public static string ConvertToId(Marker.VisibilityEnum visibility)
    {
        return ((int)visibility).ToString();
    }
}
