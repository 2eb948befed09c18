/*
 * Base for a date-filter tab that holds several item views, selects one through a ToggleHolder,
 * and raises OnRuleSelected with the rule built from the chosen item. Incoming rules take the
 * opposite path: each Show overload refreshes the matching item and selects it. The custom item
 * also forwards calendar requests out and takes the picked date back in.
 */
using System;
using UnityEngine;
using ui.common;
using ui6;
using Date.Filter;

namespace issue.filter.date
{
	public abstract class BaseDateFilterTabView : MonoBehaviour, IDateFilterMainViewTab, IDateFilterRuleView
	{
		[SerializeField]
		private Area container;

		[SerializeField]
		private CustomItemView customItem;

		/// <summary>
		/// Receives null from Clear and from subclass Show overloads that have no matching item.
		/// </summary>
		private ToggleHolder<BaseItemView> toggleHolder = new ToggleHolder<BaseItemView>();

		// ----- INIT ----- //

		public event Action<IDateFilterRule> OnRuleSelected;
		public event Action<DateTime?> OnCalendarCalled;

		private void Awake()
		{
			Init();
		}

		/// <summary>
		/// Subclasses override this to wire their own items and must call base so the custom item
		/// stays wired.
		/// </summary>
		protected virtual void Init()
		{
			customItem.OnShouldBecomeSelected += () => HandleItemSelectedByUser(customItem);
			customItem.OnCalendarCalled += CustomItem_OnCalendarCalled;
		}

		protected void SetUsingDeadlineRuleSet(bool value)
		{
			customItem.SetUsingDeadlineRuleSet(value);
		}

		// ------- CLEAR-UP ------- //

		public virtual void Clear()
		{
			customItem.Clear();
			TrySelectItem(null);
		}

		// ----- SHOW ----- //

		public void Show()
		{
			container.setEnabled(true);
		}

		// ----- HIDE ----- //

		public void Hide()
		{
			container.setEnabled(false);
		}

		// ----- CALENDAR ----- //

		public void PassDateFromCalendar(DateTime? dateTimeMaybe)
		{
			// Once the date lands in the custom item, the rule is dispatched again so listeners
			// see the updated custom rule, or null if it is still incomplete.
			customItem.PassDateFromCalendar(dateTimeMaybe);
			DispatchRuleSelected(customItem);
		}

		private void CustomItem_OnCalendarCalled(DateTime? dateTimeMaybe)
		{
			OnCalendarCalled?.Invoke(dateTimeMaybe);
		}

		// ----- INPUT ----- //

		protected void HandleItemSelectedByUser(BaseItemView item)
		{
			TrySelectItem(item);
			// The selection is updated before the rule is sent out.
			DispatchRuleSelected(item);
		}

		protected void TrySelectItem(BaseItemView item)
		{
			toggleHolder.Set(item);
		}

		private void DispatchRuleSelected(BaseItemView item)
		{
			// Items without valid data dispatch null without calling TryGetRule, for example a
			// days input left empty.
			IDateFilterRule rule = item.HasValidData ? item.TryGetRule() : null;
			OnRuleSelected?.Invoke(rule);
		}

		// ----- INCOMING RULE ----- //

		public abstract void Show(NotSetRule notSetRule);

		public abstract void Show(BeforeNowRule rule);

		public abstract void Show(MoreThanNDaysAgoRule rule);

		public abstract void Show(WithinLastNDaysRule withinLastNDaysRule);

		public abstract void Show(InNDaysFromNowRule rule);

		/// <summary>
		/// The custom-rule overloads are the same for every tab, so they live here; the abstract
		/// ones above depend on which fixed items a subclass has.
		/// </summary>
		public void Show(EqualCustomRule rule)
		{
			customItem.Refresh(rule);
			TrySelectItem(customItem);
		}

		public void Show(LessCustomRule rule)
		{
			customItem.Refresh(rule);
			TrySelectItem(customItem);
		}

		public void Show(LessOrEqualCustomRule rule)
		{
			customItem.Refresh(rule);
			TrySelectItem(customItem);
		}

		public void Show(MoreCustomRule rule)
		{
			customItem.Refresh(rule);
			TrySelectItem(customItem);
		}

		public void Show(MoreOrEqualCustomRule rule)
		{
			customItem.Refresh(rule);
			TrySelectItem(customItem);
		}

		public void Show(BetweenCustomRule rule)
		{
			customItem.Refresh(rule);
			TrySelectItem(customItem);
		}
	}
}
