/*
 * Filters clashes by an explicit set of clash pairs; an empty set means the filter is off and
 * every clash matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using aux;
using ui.clashgroup;

public class CustomClashFilterRequest : FilterRequest<ClashModel>
{
	public event Action OnFilterValueChanged;

	public bool IsActive => customIds.Any();

	HashSet<ClashPair> customIds = new HashSet<ClashPair>();

	public int OrderID { get; set; }

	public CustomClashFilterRequest(int orderId = 0)
	{
		OrderID = orderId;
	}

	/// <summary>
	/// The set is replaced in place, and OnFilterValueChanged fires only if its contents changed.
	/// </summary>
	public bool Refresh(HashSet<ClashPair> refreshClashIds) {
		var isValueChanged = TypeHelper.ReplaceHashSetInPlace(customIds, refreshClashIds);
		if (isValueChanged && OnFilterValueChanged != null)
			OnFilterValueChanged();

		return isValueChanged;
	}

	public bool MatchFilter(ClashModel item)
	{
		if (!IsActive)
			return true;

		return customIds.Contains(item.id);
	}
}
