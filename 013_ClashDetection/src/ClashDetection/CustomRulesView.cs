/*
 * Lets the user build a custom date comparison rule. A type dropdown chooses the relation, and one
 * date picker, or two for Between, supply the dates. Any dropdown change, picker change or
 * calendar result rebuilds currentRule, which stays null until the type and every needed date are
 * set, and then raises OnShouldBecomeSelected. Each calendar request remembers which picker asked,
 * so the date passed back later lands in that picker. Each visibility change recomputes Height
 * from the parts that are shown and reports it through OnHeightUpdated.
 */
using System;
using ui6;
using UnityEngine;
using Date.Filter;

namespace ClashDetection
{
    public class CustomRulesView : BaseRuleView
    {
        [Header("Relation picker")]
        [SerializeField]
        private RectTransform ruleTypeDDHolder;
        [SerializeField]
        private CustomRuleTypeDropdown ruleTypeDropdown;

        [Header("Date data pickers")]
        [SerializeField]
        private DateDataPicker mainDateDataPicker;
        [SerializeField]
        private RectTransform datePickerSeparator;
        [SerializeField]
        private DateDataPicker secondaryDateDataPicker;

        /// <summary>
        /// This is the base height of the rule's own radio row, and it is counted even when nothing
        /// else is shown.
        /// </summary>
        [SerializeField]
        private float radioItemHeight = 32f;

        private IDateFilterRule currentRule;
        /// <summary>
        /// Holds the picker that asked for the calendar; CallForCalendar sets it and
        /// PassDateFromCalendar clears it.
        /// </summary>
        private DateDataPicker calendarTarget;

        public event Action<DateTime?> OnCalendarCalled;
        public event Action<float> OnHeightUpdated;

        public override bool HasValidData => currentRule != null;
        public float Height { get; private set; }

        //Lifecycle.
        protected override void Awake()
        {
            base.Awake();

            // Opening the dropdown counts as choosing this rule.
            ruleTypeDropdown.OnInteracted += () => DispatchShouldBecomeSelected();
            ruleTypeDropdown.OnValueChanged += HandleSelectedRuleTypeChanged;

            mainDateDataPicker.OnValueChanged += TryRefreshCurrentRule;
            // Each picker's lambda passes that picker, so the calendar result goes back to the
            // picker that asked.
            mainDateDataPicker.OnOpenCalendarRequested += () => CallForCalendar(mainDateDataPicker);
            
            secondaryDateDataPicker.OnValueChanged += TryRefreshCurrentRule;
            secondaryDateDataPicker.OnOpenCalendarRequested += () => CallForCalendar(secondaryDateDataPicker);

            // Height starts at zero, so the first layout pass runs here.
            if (Mathf.Approximately(Height, 0f))
            {
                UpdateHeightByVisibileElements();
            }
        }

        public void SetUsingDeadlineRuleSet(bool isUsingDeadlineRuleSet)
        {
            // The sign choice only sets what a relative tab resets to on Clear; values that were
            // already entered are kept.
            mainDateDataPicker.SetDefaultRelativeIsPositive(isUsingDeadlineRuleSet);
            secondaryDateDataPicker.SetDefaultRelativeIsPositive(isUsingDeadlineRuleSet);
        }

        //Date filter.
        public override IDateFilterRule TryGetRule() => currentRule;

        /// <summary>
        /// A null date leaves the picker unchanged. The target is forgotten either way, so a later
        /// result that arrives without a new request changes nothing.
        /// </summary>
        public void PassDateFromCalendar(DateTime? dateTimeMaybe)
        {
            //Adjust selection.
            if (dateTimeMaybe.HasValue && calendarTarget != null)
            {
                var date = dateTimeMaybe.Value;
                calendarTarget.Refresh(new Date.AbsoluteDateData(date));
            }

            //Clean up.
            calendarTarget = null;

            // This call is needed because a picker's Refresh does not raise OnValueChanged.
            TryRefreshCurrentRule();
        }

        public void Refresh(EqualCustomRule rule)
        {
            mainDateDataPicker.RefreshFromData(rule.FromDate);
            // The rule type is set after the date, and SetValue does not raise OnValueChanged, so
            // the rule, picker visibility and height are refreshed directly, without raising
            // events: a restore must not report a user selection back to the tab.
            ruleTypeDropdown.SetValue(CustomRuleType.Equal);
            RefreshFromRule(rule);
        }

        public void Refresh(MoreCustomRule rule)
        {
            mainDateDataPicker.RefreshFromData(rule.TargetDate);
            ruleTypeDropdown.SetValue(CustomRuleType.More);
            RefreshFromRule(rule);
        }

        public void Refresh(MoreOrEqualCustomRule rule)
        {
            mainDateDataPicker.RefreshFromData(rule.FromDate);
            ruleTypeDropdown.SetValue(CustomRuleType.MoreOrEqual);
            RefreshFromRule(rule);
        }

        public void Refresh(LessCustomRule rule)
        {
            mainDateDataPicker.RefreshFromData(rule.ToDate);
            ruleTypeDropdown.SetValue(CustomRuleType.Less);
            RefreshFromRule(rule);
        }

        public void Refresh(LessOrEqualCustomRule rule)
        {
            mainDateDataPicker.RefreshFromData(rule.TargetDate);
            ruleTypeDropdown.SetValue(CustomRuleType.LessOrEqual);
            RefreshFromRule(rule);
        }

        public void Refresh(BetweenCustomRule rule)
        {
            // Between is the only overload that fills the secondary picker; the others leave it as
            // it was.
            mainDateDataPicker.RefreshFromData(rule.Date1);
            secondaryDateDataPicker.RefreshFromData(rule.Date2);
            ruleTypeDropdown.SetValue(CustomRuleType.Between);
            RefreshFromRule(rule);
        }

        private void RefreshFromRule(IDateFilterRule rule)
        {
            // The given rule is stored as it is, not rebuilt from the pickers.
            currentRule = rule;
            // If this view is not toggled on, the pickers stay hidden even though the dropdown
            // holder is shown.
            RefreshDateDataPickersVisibility();
            ruleTypeDDHolder.gameObject.SetActive(true);
            UpdateHeightByVisibileElements();
        }

        public void Clear()
        {
            mainDateDataPicker.Clear();
            secondaryDateDataPicker.Clear();
            
            // Resets the dropdown to NONE and its label to Select without raising OnValueChanged.
            ruleTypeDropdown.Clear();

            ruleTypeDDHolder.gameObject.SetActive(false);

            UpdateHeightByVisibileElements();
        }

        //UI.
        private void CallForCalendar(DateDataPicker picker)
        {
            // Selection is requested first. Then the target is stored, and the Value of the
            // picker's current date data, or null when it has none, goes out with the calendar
            // request.
            DispatchShouldBecomeSelected();

            calendarTarget = picker;
            OnCalendarCalled?.Invoke(picker.Value?.Value);
        }

        private void HandleSelectedRuleTypeChanged()
        {
            RefreshDateDataPickersVisibility();
            TryRefreshCurrentRule();

            // Picking a type also shows the dropdown holder, and the height then follows the new
            // picker layout.
            ruleTypeDDHolder.gameObject.SetActive(true);

            UpdateHeightByVisibileElements();
        }
        /// <summary>
        /// Raises OnShouldBecomeSelected at the end, whether or not a rule was built.
        /// </summary>
        private void TryRefreshCurrentRule()
        {
            // Example: Between with only the main date set gives a null rule, so HasValidData
            // turns false.
            CustomRuleType targetRuleType = ruleTypeDropdown.Value;

            //If it's not valid, stop early.
            if (targetRuleType == CustomRuleType.NONE ||
                mainDateDataPicker.Value == null ||
                targetRuleType == CustomRuleType.Between && secondaryDateDataPicker.Value == null)
            {
                currentRule = null;
            }
            else
            {
                switch (targetRuleType)
                {
                    case CustomRuleType.Equal:
                    {
                        currentRule = new EqualCustomRule(mainDateDataPicker.Value);
                        break;
                    }
                    case CustomRuleType.More:
                    {
                        currentRule = new MoreCustomRule(mainDateDataPicker.Value);
                        break;
                    }
                    case CustomRuleType.MoreOrEqual:
                    {
                        currentRule = new MoreOrEqualCustomRule(mainDateDataPicker.Value);
                        break;
                    }
                    case CustomRuleType.Less:
                    {
                        currentRule = new LessCustomRule(mainDateDataPicker.Value);
                        break;
                    }
                    case CustomRuleType.LessOrEqual:
                    {
                        currentRule = new LessOrEqualCustomRule(mainDateDataPicker.Value);
                        break;
                    }
                    case CustomRuleType.Between:
                    {
                        currentRule = new BetweenCustomRule(mainDateDataPicker.Value, secondaryDateDataPicker.Value);
                        break;
                    }
                    default:
                    {
                        currentRule = null;
                        
                        break;
                    }
                }
            }

            //Update.
            DispatchShouldBecomeSelected();
        }

        private void RefreshDateDataPickersVisibility()
        {
            CustomRuleType ruleType = ruleTypeDropdown.Value;

            // Pickers are shown only while this view is toggled on and a type is chosen. Between
            // shows both pickers with the separator, and any other type shows only the main
            // picker.
            if (ruleType == CustomRuleType.NONE || !IsToggled)//isn't one of the tabs.
            {
                mainDateDataPicker.Hide();
                datePickerSeparator.gameObject.SetActive(false);
                secondaryDateDataPicker.Hide();
            }
            else if (ruleType == CustomRuleType.Between)
            {
                mainDateDataPicker.Show();
                datePickerSeparator.gameObject.SetActive(true);
                secondaryDateDataPicker.Show();
            }
            else
            {
                mainDateDataPicker.Show();
                datePickerSeparator.gameObject.SetActive(false);
                secondaryDateDataPicker.Hide();
            }
        }

        private void UpdateHeightByVisibileElements()
        {
            // Example: a base height of 32, with the holder at 40 and the main picker at 60 shown,
            // gives 132; Between also adds the separator and the secondary picker.
            float currHeight = radioItemHeight;

            // activeSelf is checked, so a part counts even if one of its parents is inactive.
            if (ruleTypeDDHolder.gameObject.activeSelf)
            {
                currHeight += ruleTypeDDHolder.rect.height;
            }

            if (mainDateDataPicker.Visible)
            {
                currHeight += mainDateDataPicker.Height;
            }

            if (datePickerSeparator.gameObject.activeSelf)
            {
                currHeight += datePickerSeparator.rect.height;
            }

            if (secondaryDateDataPicker.Visible)
            {
                currHeight += secondaryDateDataPicker.Height;
            }

            Height = currHeight;
            OnHeightUpdated?.Invoke(currHeight);
        }

        public override void Toggle(bool state)
        {
            base.Toggle(state);

            // The holder follows the toggle state, and the pickers refresh because their
            // visibility depends on IsToggled.
            ruleTypeDDHolder.gameObject.SetActive(state);
            RefreshDateDataPickersVisibility();

            UpdateHeightByVisibileElements();
        }
    }
}
