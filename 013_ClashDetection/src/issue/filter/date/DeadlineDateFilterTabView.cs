/*
 * Tab for deadlines. Besides the custom item, it offers not set, overdue now, more than N days
 * overdue, and due within the next N days. Each incoming rule type selects its own item, except
 * WithinLastNDaysRule, which leaves nothing selected.
 */
using UnityEngine;
using ui.common;
using ui6;
using Date.Filter;

namespace issue.filter.date
{
	public class DeadlineDateFilterTabView : BaseDateFilterTabView
	{
		[SerializeField]
		private NotSetItemView notSetItem;

		[SerializeField]
		private BeforeNowItemView nowOverdueItem;

		[SerializeField]
		private MoreThanNDaysAgoItemView moreThanNDaysOverdueItem;

		[SerializeField]
		private InNDaysFromNowItemView dueInNextNDaysItem;

		protected override void Init()
		{
			base.Init();
			notSetItem.OnShouldBecomeSelected += () => HandleItemSelectedByUser(notSetItem);
			nowOverdueItem.OnShouldBecomeSelected += () => HandleItemSelectedByUser(nowOverdueItem);
			moreThanNDaysOverdueItem.OnShouldBecomeSelected += () => HandleItemSelectedByUser(moreThanNDaysOverdueItem);
			dueInNextNDaysItem.OnShouldBecomeSelected += () => HandleItemSelectedByUser(dueInNextNDaysItem);
			// Passes true to the date pickers' SetDefaultRelativeIsPositive, the opposite of the
			// created/closed tab.
			SetUsingDeadlineRuleSet(true);
		}

		// ------- CLEAR-UP ------- //

		public override void Clear()
		{
			base.Clear();
			moreThanNDaysOverdueItem.Refresh(null);
			// Only the two day-count items hold input, so only they are reset; not set and overdue
			// carry no data.
			dueInNextNDaysItem.Refresh(null);
		}

		// ----- INCOMING RULE ----- //

		public override void Show(NotSetRule notSetRule)
		{
			TrySelectItem(notSetItem);
		}

		public override void Show(BeforeNowRule rule)
		{
			TrySelectItem(nowOverdueItem);
		}

		public override void Show(MoreThanNDaysAgoRule rule)
		{
			moreThanNDaysOverdueItem.Refresh(rule);
			TrySelectItem(moreThanNDaysOverdueItem);
		}

		public override void Show(WithinLastNDaysRule rule)
		{
			TrySelectItem(null);
		}

		public override void Show(InNDaysFromNowRule rule)
		{
			dueInNextNDaysItem.Refresh(rule);
			TrySelectItem(dueInNextNDaysItem);
		}
	}
}
