/*
 * Tab used for created and closed dates. Besides the custom item, it offers "more than N days ago"
 * and "within last N days". Incoming rules it has no item for (not set, before now, in N days)
 * leave nothing selected.
 */
using UnityEngine;
using ui.common;
using ui6;
using Date.Filter;

namespace issue.filter.date
{
	public class CreatedClosedDateFilterTabView : BaseDateFilterTabView
	{
		[SerializeField]
		private MoreThanNDaysAgoItemView moreThanNDaysAgoItem;

		[SerializeField]
		private WithinLastNDaysItemView withinLastNDaysItem;

		protected override void Init()
		{
			base.Init();
			moreThanNDaysAgoItem.OnShouldBecomeSelected += () => HandleItemSelectedByUser(moreThanNDaysAgoItem);
			withinLastNDaysItem.OnShouldBecomeSelected += () => HandleItemSelectedByUser(withinLastNDaysItem);
			// Passes false to both date pickers' SetDefaultRelativeIsPositive; the deadline tab
			// passes true.
			SetUsingDeadlineRuleSet(false);
		}

		// ------- CLEAR-UP ------- //

		public override void Clear()
		{
			base.Clear();
			// Clearing the day fields sets their values to null, so HasValidData becomes false.
			moreThanNDaysAgoItem.Refresh(null);
			withinLastNDaysItem.Refresh(null);
		}

		// ----- PASS ----- //

		public override void Show(NotSetRule notSetRule)
		{
			TrySelectItem(null);
		}

		public override void Show(BeforeNowRule rule)
		{
			TrySelectItem(null);
		}

		public override void Show(MoreThanNDaysAgoRule rule)
		{
			moreThanNDaysAgoItem.Refresh(rule);
			TrySelectItem(moreThanNDaysAgoItem);
		}

		public override void Show(WithinLastNDaysRule rule)
		{
			withinLastNDaysItem.Refresh(rule);
			TrySelectItem(withinLastNDaysItem);
		}

		public override void Show(InNDaysFromNowRule rule)
		{
			TrySelectItem(null);
		}
	}
}
