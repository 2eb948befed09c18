/*
 * Base for single-marker list fields that collect one text property from the marker's clash data.
 * Subclasses supply three getters. The static GetViewData picks one data source, gathers its
 * distinct non-empty strings into a set and formats them. When clashId is given, only the clash at
 * that index is read. The field redraws when a change list touches this issue's Clash field.
 */
using System;
using System.Collections.Generic;
using vim;
using aux;

namespace info
{
	public abstract class IssueLocationListSingleInfo : GenericBaseInfo<InfoListField.RefreshData, MarkerInfoGuiElements.ListFieldController>, IRespondToIssueFieldChange, ISingleInfoField
	{
		MarkerComponent issue;
		#region Overrides of GenericBaseInfo<MarkerInfoId.RefreshData,MarkerInfoGuiElements.IdFieldController>

		protected vim.Marker data;
		/// <summary>
		/// Null means every clash item is read; a value narrows reading to the one item at its
		/// index.
		/// </summary>
		protected ClashPair? clashId;

		public IssueLocationListSingleInfo (MarkerComponent issue, ClashPair? clashId)
		{
			this.issue = issue;
			data =	issue.data;
			this.clashId = clashId;
			Init ();
		}

		#endregion

		#region Overrides of GenericBaseInfo<MarkerInfoId.RefreshData,MarkerInfoGuiElements.IdFieldController>

		protected override bool HasDataForController ()
		{
			return true;
		}

		#endregion

		public static InfoListField.RefreshData GetViewData (vim.Marker data, ClashPair? clashId, Func<vim.Marker.RClashItem, string> rGet, Func<vim.Marker.ClashItem, string> Get, Func<vim.Marker.Prop, string> mrkGet)
		{
			// A set, so a value repeated across several clashes appears only once.
			HashSet<string> totalValue = new HashSet<string> ();
			// The sources are exclusive and checked in order: rclash wins over clash, and clash
			// wins over prop. For example, a marker with both rclash and prop never has its prop
			// read.
			if (data.rclash != null) {
				var rclash = data.rclash;
				if (rclash.Items != null) {
					if (clashId == null) {
						foreach (var clash in rclash.Items) {
							var val = rGet (clash);
							if (!string.IsNullOrEmpty (val))
								totalValue.Add (val);
						}
					} else {
						var idx = clashId.Value.index;
						// An index out of range yields nothing rather than throwing. For example,
						// index 3 with 2 items leaves the set empty.
						if (0 <= idx && idx < rclash.Items.Count) {
							var clash = rclash.Items [idx];
							var val = rGet (clash);
							if (!string.IsNullOrEmpty (val))
								totalValue.Add (val);
						}
					}
				}
			} else if (data.clash != null) {
				var clashes = data.clash;
				if (clashes.Items != null) {
					if (clashId == null) {
						foreach (var clash in clashes.Items) {
							var val = Get (clash);
							if (!string.IsNullOrEmpty (val))
								totalValue.Add (val);
						}
					} else {
						var idx = clashId.Value.index;
						if (0 <= idx && idx < clashes.Items.Count) {
							var clash = clashes.Items [idx];
							var val = Get (clash);
							if (!string.IsNullOrEmpty (val))
								totalValue.Add (val);
						}
					}
				}
			} else if (data.prop != null) {
				var prop = data.prop;
				var val = mrkGet (prop);
				// Null and empty strings are skipped in every branch.
				if (!string.IsNullOrEmpty (val))
					totalValue.Add (val);
			}
			// If no source is present, the set is empty and FormString receives an empty
			// collection.
			return new InfoListField.RefreshData {
					strText = ListUtil.FormString (totalValue)
				};
		}

		#region IRespondToMarkerChanges implementation

		void IRespondToIssueFieldChange.HandleFieldChanged (List<Markers2.IssueChange> changes)
		{
			if (MarkersHelper.HasChange(changes, issue, vim.Marker.Field.Clash))
				RefreshViewData (true);
		}

		#endregion

	}
}
