/*
 * Filters markers by one kind of property, set in the constructor. The ids are the property values
 * that Marker.api.GetProps returns for that kind, and each value serves as id, caption and order
 * string. ConvertIds keeps the currently known values as the selection, and MatchFilter asks the
 * marker whether it has them under the mode.
 */
using System.Collections.Generic;
using vim;
using issue.filter;
using System.Linq;

namespace issue.filter;
    using Marker = vim.Marker;

public class PropertyCoreFilter : BaseCoreFilter, IListFilterDataAccessor, IListFilterDataProvider<string>
{
	/// <summary>
	/// Picks which property list every call reads.
	/// </summary>
	private Marker.PropEnum prop;
	private List<string> selected = new List<string>();

	public PropertyCoreFilter(Marker.PropEnum prop)
	{
		this.prop = prop;
	}
	
	public IEnumerable<ListFilterData<string>> GetDatas()
	{
		List<string> idList = Marker.api.GetProps(prop);
		HashSet<string> selectedIds = GetFoundIds();
		foreach(string id in idList)
		{
			ListFilterData<string> data = new ListFilterData<string>
			{
				id = id,
				orderString = id,
				isSelected = selectedIds.Contains(id),
				specificData = id
			};
			
			yield return data;
		}
	}

	protected override void ConvertIds(HashSet<string> ids, bool fillSelectedDataFromIds, out HashSet<string> existings, out HashSet<string> missings)
	{
		existings = new HashSet<string>();
		missings = new HashSet<string>();

		// Fetched once per conversion; only values in this list count as existing.
		List<string> allExistingProps = Marker.api.GetProps(prop);
		foreach (string id in ids)
		{
			if (allExistingProps.Contains(id))
			{
				existings.Add(id);
			}
			else
			{
				missings.Add(id);
			}
		}

		if (fillSelectedDataFromIds)
		{
			// A copy, so later changes to existings do not touch the selection.
			selected = new List<string>(existings);
		}
	}

	public override bool MatchFilter(Marker data)
	{
		// Filter condition: issue should have at least one property from the selected list (OR mode) 
		// or all selected properties (AND mode)
		
		if (!selected.Any())
		{
			return true;
		}
		
		if (filterMode == IssueFilterMode.AND)
		{
			return data.IsExistAllProps(prop, selected);
		}
		else if(filterMode == IssueFilterMode.OR)
		{
			return data.IsExistOneOfProps(prop, selected);
		}
		else
		{
			// Any other mode, NOT included, passes markers that have none of the selected values.
			return !data.IsExistOneOfProps(prop, selected);
		}
	}
}
