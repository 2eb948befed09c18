/*
 * Entry for a user-built date rule. A combo box picks a relation (equal, more, less, between and
 * so on), and one or two date pickers supply the dates. Every change to the relation or a picker
 * rebuilds currentRule, which stays null until the relation and all needed dates are set, and then
 * requests selection. Calendar requests remember which picker asked, so the returned date lands
 * there.
 */
using System;
using aux;
using UnityEngine;
using ui.common;
using Date;
using Date.Filter;

namespace issue.filter.date
{
	public class CustomItemView : BaseItemView
	{

		// ----- INSPECTOR ----- //

		[Header("Relation picker")]
		[SerializeField]
		private Area relationPickerArea;

		[SerializeField]
		private ExpandableComboBox relationComboBox;

		[Header("Date data pickers")]
		[SerializeField]
		private DateDataPicker mainDateDataPicker;

		[SerializeField]
		private Area datePickerSeparator;

		[SerializeField]
		private DateDataPicker secondaryDateDataPicker;

		// ----- LOGIC ----- //

		private IDateFilterRule currentRule;

		/// <summary>
		/// NONE is -1 and the rest count up from 0. The combo box selection index is read and
		/// written as these values, so the combo items are indexed in this order.
		/// </summary>
		private enum Relation
		{
			NONE = -1, Equal, More, MoreOrEqual, Less, LessOrEqual, Between
		}

		// ----- STATE ----- //

		public event Action<DateTime?> OnCalendarCalled;

		public override bool HasValidData
		{
			get { return currentRule != null; }
		}

		// ----- INIT ----- //

		protected override void Awake()
		{
			base.Awake();
			relationComboBox.SetNoneSelectedStringProvider(() => UserText.GetLocalizedString("Select"));
			relationComboBox.Items.OnSelectedItemWasChanged += (v) => HandleSelectedRelationChanged();
			relationComboBox.OnExpandedChanged += (e) => DispatchShouldBecomeSelected();

			mainDateDataPicker.OnValueChanged += TryRefreshCurrentRule;
			mainDateDataPicker.OnOpenCalendarRequested += () => CallForCalendar(mainDateDataPicker);
			secondaryDateDataPicker.OnValueChanged += TryRefreshCurrentRule;
			secondaryDateDataPicker.OnOpenCalendarRequested += () => CallForCalendar(secondaryDateDataPicker);
			// Starts with no relation and runs the change handler directly, which hides the
			// pickers and leaves a null rule. The relation area is then disabled, since the
			// handler enables it.
			HandleRelationPassedFromData(Relation.NONE);
			HandleSelectedRelationChanged();
			relationPickerArea.enabled = false;
		}

		public void SetUsingDeadlineRuleSet(bool isUsingDeadlineRuleSet)
		{
			mainDateDataPicker.SetDefaultRelativeIsPositive(isUsingDeadlineRuleSet);
			secondaryDateDataPicker.SetDefaultRelativeIsPositive(isUsingDeadlineRuleSet);
		}

		// ----- CURRENT RULE ----- //

		public override IDateFilterRule TryGetRule()
		{
			return currentRule;
		}

		// ----- CALENDAR ----- //

		private DateDataPicker calendarTarget;

		/// <summary>
		/// A null date or no pending picker leaves the pickers unchanged, but the target is always
		/// cleared and the rule rebuilt.
		/// </summary>
		public void PassDateFromCalendar(DateTime? dateTimeMaybe)
		{
			if ((dateTimeMaybe != null) && (calendarTarget != null))
			{
				DateTime dateTime = dateTimeMaybe.Value;
				calendarTarget.Refresh(new AbsoluteDateData(dateTime));
			}
			calendarTarget = null;
			TryRefreshCurrentRule();
		}

		private void CallForCalendar(DateDataPicker picker)
		{
			DispatchShouldBecomeSelected();
			calendarTarget = picker;
			// Sends the picker's current date, or null when it has none.
			OnCalendarCalled?.Invoke(picker.Value?.Value);
		}

		// ----- INPUT ----- //

		public void Refresh(EqualCustomRule rule)
		{
			mainDateDataPicker.RefreshFromData(rule.FromDate);
			HandleRelationPassedFromData(Relation.Equal);
		}

		public void Refresh(MoreCustomRule rule)
		{
			mainDateDataPicker.RefreshFromData(rule.TargetDate);
			HandleRelationPassedFromData(Relation.More);
		}

		public void Refresh(MoreOrEqualCustomRule rule)
		{
			mainDateDataPicker.RefreshFromData(rule.FromDate);
			HandleRelationPassedFromData(Relation.MoreOrEqual);
		}

		public void Refresh(LessCustomRule rule)
		{
			mainDateDataPicker.RefreshFromData(rule.ToDate);
			HandleRelationPassedFromData(Relation.Less);
		}

		public void Refresh(LessOrEqualCustomRule rule)
		{
			mainDateDataPicker.RefreshFromData(rule.TargetDate);
			HandleRelationPassedFromData(Relation.LessOrEqual);
		}

		/// <summary>
		/// Between uses both pickers: Date1 goes in the main one and Date2 in the secondary one.
		/// </summary>
		public void Refresh(BetweenCustomRule rule)
		{
			mainDateDataPicker.RefreshFromData(rule.Date1);
			secondaryDateDataPicker.RefreshFromData(rule.Date2);
			HandleRelationPassedFromData(Relation.Between);
		}

		public void Clear()
		{
			mainDateDataPicker.Clear();
			secondaryDateDataPicker.Clear();
			HandleRelationPassedFromData(Relation.NONE);
			// Ends with the relation area disabled, as after Awake.
			relationPickerArea.enabled = false;
		}

		private void HandleSelectedRelationChanged()
		{
			RefreshDateDataPickersVisibility();
			TryRefreshCurrentRule();
			// Each relation change enables the relation area, which Awake and Clear then switch
			// off again.
			relationPickerArea.enabled = true;
		}

		private void HandleRelationPassedFromData(Relation relation)
		{
			relationComboBox.Items.SelectedItem = (int)relation;
			relationComboBox.FireRefreshRequest();
		}

		private void TryRefreshCurrentRule()
		{
			Relation relation = GetCurrentRelation();
			// The rule is null when no relation is chosen, the main date is missing, or Between
			// lacks its second date. For example, Between with only the first date gives null, and
			// HasValidData is false.
			if ((relation == Relation.NONE) || (mainDateDataPicker.Value == null) || 
				((relation == Relation.Between) && (secondaryDateDataPicker.Value == null)))
			{
				currentRule = null;
			}
			else
			{
				switch (relation)
				{
					case Relation.Equal:
						currentRule = new EqualCustomRule(mainDateDataPicker.Value);
						break;
					case Relation.Less:
						currentRule = new LessCustomRule(mainDateDataPicker.Value);
						break;
					case Relation.LessOrEqual:
						currentRule = new LessOrEqualCustomRule(mainDateDataPicker.Value);
						break;
					case Relation.More:
						currentRule = new MoreCustomRule(mainDateDataPicker.Value);
						break;
					case Relation.MoreOrEqual:
						currentRule = new MoreOrEqualCustomRule(mainDateDataPicker.Value);
						break;
					case Relation.Between:
						currentRule = new BetweenCustomRule(mainDateDataPicker.Value, secondaryDateDataPicker.Value);
						break;
					default:
						currentRule = null;
						break;
				}
			}
			// Selection is requested even when the rule ends up null, so an incomplete edit still
			// selects this item and the tab dispatches null.
			DispatchShouldBecomeSelected();
		}

		private Relation GetCurrentRelation()
		{
			// Any relation past Between is treated as Equal.
			Relation relation = EnumUtil.FromInt(relationComboBox.Items.SelectedItem, Relation.NONE);
			if ((int)relation > (int)Relation.Between)
			{
				relation = Relation.Equal;
			}
			return relation;
		}

		private void RefreshDateDataPickersVisibility()
		{
			Relation relation = GetCurrentRelation();
			// The pickers stay hidden while this item is not toggled, even if a relation is
			// chosen; Toggle calls this again to show them.
			if ((relation == Relation.NONE) || (!IsToggled))
			{
				mainDateDataPicker.Hide();
				datePickerSeparator.setEnabled(false);
				secondaryDateDataPicker.Hide();
			}
			else
			{
				if (relation == Relation.Between)
				{
					mainDateDataPicker.Show();
					datePickerSeparator.setEnabled(true);
					secondaryDateDataPicker.Show();
				}
				else
				{
					mainDateDataPicker.Show();
					datePickerSeparator.setEnabled(false);
					secondaryDateDataPicker.Hide();
				}
			}
		}

		// ----- TOGGLE ----- //

		public override void Toggle(bool state)
		{
			base.Toggle(state);
			relationPickerArea.enabled = state;
			RefreshDateDataPickersVisibility();
		}
	}
}
