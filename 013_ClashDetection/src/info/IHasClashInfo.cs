/*
 * Clash data source for an issue: looks up new and old clash items by a nullable ClashPair, maps
 * an index to a pair, and gives red ids, old status and two colors.
 */
using System.Collections.Generic;
using ui.clashgroup;
using UnityEngine;
using vim;

namespace info
{
	using Marker = vim.Marker;
	public interface IHasClashInfo
	{
		Marker.RClashItem GetNewClashItem(ClashPair? clashId);
		Marker.ClashItem GetOldClashItem(ClashPair? clashId);
		ClashPair? GetClashIDs(int indx);
		HashSet<ClashId5> DetermineClashRedIds();
		ClashView.Status GetOldClashStatusData(Marker.ClashItem clashItem);
		void Colors(out Color32 colorA, out Color32 colorB);
	}
}
