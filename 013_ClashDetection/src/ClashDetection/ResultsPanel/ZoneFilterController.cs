/*
 * Connects the zone filter to its presenter. RefreshDataFromClashes gathers the distinct non-empty
 * zone captions from the clashes. It takes them from a group's children rather than from the group
 * itself. It pushes them to the core filter and then refreshes the presenter's items. When the
 * user interacts with the presenter, the zone list is reloaded from the project while a loading
 * state is shown.
 */
using System;
using System.Collections.Generic;
using Date;
using Date.Filter;
using UnityEngine;


namespace ClashDetection.ResultsPanel
{
	public class ZoneFilterController : ClashPropFilterController<string, ZoneCoreFilter, ZoneFilterPresenter>
	{
		protected override FilterClashResultStatType StatType => FilterClashResultStatType.Zone;

		public ZoneFilterController(
			ZoneCoreFilter coreFilter,
			ZoneFilterPresenter presenter)
			: base(coreFilter, presenter)
		{
			presenter.OnInteracted += Presenter_OnInteracted;
		}

		public void RefreshDataFromClashes(IEnumerable<IClashData> clashes)
		{
			var keys = new HashSet<string>();
			foreach (var testClash in clashes)
			{
				if (testClash is IClashGroupData testClashGroup)
				{
					foreach (var clash in testClashGroup.Children)
					{
						if (!string.IsNullOrEmpty(clash.ZoneCaption))
							keys.Add(clash.ZoneCaption);
					}
				}
				else 
				{
					if (!string.IsNullOrEmpty(testClash.ZoneCaption))
						keys.Add(testClash.ZoneCaption);
				}
			}
			coreFilter.RefreshDataFromClashes(keys);
			presenter.RefreshItems(coreFilter.GetAllDatas(), coreFilter.GetSelectedDatas());
		}

		/// <summary>
		/// The loading flag is raised before the project reload and lowered after it, and the item
		/// list is redrawn only once the reload completes.
		/// </summary>
		private async void Presenter_OnInteracted()
		{
			presenter.RefreshLoadingState(true);
			await coreFilter.RefreshDataFromProject();
			presenter.RefreshLoadingState(false);
			presenter.RefreshItems(coreFilter.GetAllDatas(), coreFilter.GetSelectedDatas());
		}
	}
}
