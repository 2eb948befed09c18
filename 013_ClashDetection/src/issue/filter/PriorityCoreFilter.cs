/*
 * Filters markers by priority. The ids are priority enum values written as numbers, and a
 * dictionary built in the constructor maps them back. ConvertIds rebuilds the selected set from
 * known ids, and MatchFilter tests a marker's priority against it under the mode. GetDatas lists
 * the priorities from MarkersHelper in reverse numeric order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using vim;

namespace issue.filter;
    using Marker = vim.Marker;

public class PriorityCoreFilter : BaseCoreFilter, IListFilterDataProvider<IssuePriorityData>, IListFilterDataAccessor
{
    /// <summary>
    /// Built from every enum value, so each priority id is known.
    /// </summary>
    private Dictionary<string, Marker.PriorityEnum> priorityIdToEnum;
    private HashSet<Marker.PriorityEnum> selected = new HashSet<Marker.PriorityEnum>();
		
    public PriorityCoreFilter()
    {
        priorityIdToEnum = new Dictionary<string, Marker.PriorityEnum>();
        foreach (Marker.PriorityEnum priorityType in Enum.GetValues(typeof(Marker.PriorityEnum)))
        {
            priorityIdToEnum[ConvertToId(priorityType)] = priorityType;
        }
    }
		
    public IEnumerable<ListFilterData<IssuePriorityData>> GetDatas()
    {
        List<IssuePriorityData> priorities = MarkersHelper.priorities.Values.ToList();
        HashSet<string> selectedIds = GetFoundIds();
        foreach(IssuePriorityData priority in priorities)
        {
            string id = ConvertToId(priority.priority);

            ListFilterData<IssuePriorityData> data = new ListFilterData<IssuePriorityData>
            {
                id = id,
                orderString = (9 - (int)priority.priority).ToString(),
                isSelected = selectedIds.Contains(id),
                specificData = priority
            };
				
            yield return data;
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
            // Only ids in the map count as existing and add their priority to the selection.
            if (priorityIdToEnum.TryGetValue(id, out Marker.PriorityEnum priorityEnum))
            {
                existings.Add(id);
                if (fillSelectedDataFromIds)
                {
                    selected.Add(priorityEnum);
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
        
        bool contains = selected.Contains(data.Priority);
        // OR passes markers whose priority is selected, NOT passes the rest, and any other mode
        // fails every marker while a selection exists.
        bool result = filterMode == IssueFilterMode.OR && contains || 
                      filterMode == IssueFilterMode.NOT && !contains;
        return result;
    }

    public string ConvertToId(Marker.PriorityEnum priorityType)
    {
        return ((int)priorityType).ToString();
    }
}
