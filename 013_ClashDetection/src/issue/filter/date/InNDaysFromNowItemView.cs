/*
 * Day-count entry with an extra include-now toggle, which is interactable only while the entry
 * itself is toggled on. Together with the day count, the toggle builds an InNDaysFromNowRule.
 */
using UnityEngine;
using ui.common;
using ui;
using Date.Filter;

namespace issue.filter.date
{
	public class InNDaysFromNowItemView : BaseDaysInputView
	{
		[SerializeField]
		private ToggleButton includeNowToggle;

		// ----- INIT ----- //

		protected override void Awake()
		{
			base.Awake();
			includeNowToggle.clickCallback += IncludeNowToggle_clickCallback;
			RefreshToggleInteractable();
		}

		public void Refresh(InNDaysFromNowRule rule)
		{
			// A null rule yields a null count and an off toggle, which is how Clear resets this
			// item.
			Refresh((ushort?)rule?.DaysOffset);
			if ((rule != null) && rule.IncludeNow)
			{
				includeNowToggle.On();
			}
			else
			{
				includeNowToggle.Off();
			}
		}

		// ----- INTERACTABLE ----- //

		public override void Toggle(bool state)
		{
			base.Toggle(state);
			RefreshToggleInteractable();
		}

		// ----- RULE ----- //

		public override IDateFilterRule TryGetRule()
		{
			if (value.HasValue)
			{
				return new InNDaysFromNowRule(value.Value, includeNowToggle.IsOn);
			}
			return null;
		}

		// ----- INCLUDE TODAY TOGGLE ----- //

		private void IncludeNowToggle_clickCallback()
		{
			// The click flips the toggle, then requests selection so the tab dispatches a rule
			// with the new flag.
			includeNowToggle.Toggle();
			DispatchShouldBecomeSelected();
		}

		private void RefreshToggleInteractable()
		{
			includeNowToggle.Interactable = IsToggled;
		}
	}
}
