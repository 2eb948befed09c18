/*
 * Keeps the approved-by filter's user list in step with the shown clashes and the assignee
 * tracker, and handles scope changes. RefreshDataFromClashes gathers distinct non-empty approver
 * emails, passes the set to the core filter and redraws the presenter from the core's lists.
 * ResetData does the same with an empty set. The tracker's change event repeats the core refresh
 * without new input. Scope clicks update the core, redraw, notify listeners, and log usage only
 * when the core is not in its default state.
 */
using System.Collections.Generic;
using aux;

namespace ClashDetection.ResultsPanel
{
	public class IgnoredByFilterController
		: BaseClashResultListFilterController<
			UserCoreFilterData,
			IgnoredByCoreFilter,
			IgnoredByFilterPresenter>

	{
		protected override FilterClashResultStatType StatType => FilterClashResultStatType.ApprovedBy;
		
		
		public IgnoredByFilterController(IgnoredByCoreFilter coreFilter, IgnoredByFilterPresenter presenter)
			: base(coreFilter, presenter)
		{
			LSingleton<global::services.MissingAssigneeTracker>.Instance.OnEmailsChanged += AssigneeTracker_OnChanged;

			presenter.OnScopeClicked += Presenter_OnScopeClicked;
		}

		public void RefreshDataFromClashes(IEnumerable<IClashData> clashes)
		{
			var allMails = new HashSet<string>();
			
			// A group contributes each child's approver, and a plain wrapper contributes its own.
			// The HashSet drops duplicates, so three clashes approved by the same address yield
			// one entry.
			foreach (var clash in clashes)
			{
				if (clash is IClashGroupData clashGroup)
				{
					foreach (ClashBase child in clashGroup.Children)
					{
						var mail = child.ClashData?.ApprovedByEmail;
						if (!string.IsNullOrEmpty(mail))
						{
							allMails.Add(mail);
						}
					}
				}
				else if (clash is ClashDetectionDataWrapper clashDataWrapper)
				{
					string mail = clashDataWrapper.ClashData?.ApprovedByEmail;
					if (!string.IsNullOrEmpty(mail))
					{
						allMails.Add(mail);
					}
				}
			}
			
			coreFilter.RefreshAllUsers(allMails);
			presenter.RefreshItems(coreFilter.GetAllDatas(), coreFilter.GetSelectedDatas());
		}

		public void ResetData()
		{
			coreFilter.RefreshAllUsers(new HashSet<string>());
			presenter.RefreshItems(coreFilter.GetAllDatas(), coreFilter.GetSelectedDatas());
		}
		
		private void AssigneeTracker_OnChanged()
		{
			coreFilter.RefreshAllUsers();
			presenter.RefreshItems(coreFilter.GetAllDatas(), coreFilter.GetSelectedDatas());
		}
		
		public override void Activate(UnityEngine.RectTransform headerHolder, UnityEngine.RectTransform dropdownHolder)
		{
			base.Activate(headerHolder, dropdownHolder);

			presenter.RefreshScope(coreFilter.Scope);
		}
		
		public override void Reset()
		{
			base.Reset();

			presenter.RefreshScope(coreFilter.Scope);
		}

		private void Presenter_OnScopeClicked(ClashResultFilterScope scope)
		{
			coreFilter.SetScope(scope);

			presenter.RefreshScope(coreFilter.Scope);
			
			DispatchSelectionChanged();

			if (!coreFilter.IsDefaultState)
			{
				LogUsageStat();
			}
		}
	}
}
