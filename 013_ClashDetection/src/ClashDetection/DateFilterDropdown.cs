using aux;
using Date.Filter;
using System;
using System.Collections.Generic;
using ui6;
using UnityEngine;

namespace ClashDetection
{
    /// <summary>
    /// View for Date filter property
    /// </summary>
    public class DateFilterDropdown : DropdownWithCanvas
    {
        [Header("DateFilter Dropdown")]
        [SerializeField] public float maxPossibleHeight;

        [SerializeField] private RectTransform dropdownRT;
        [SerializeField] private DateFilterMainView mainView;
        [SerializeField] private DateFilterCalendarView calendarView;

        private bool isUsingDeadlineRuleSet;


        public RectTransform RectTransform => dropdownRT;

        public float MainViewPreferredHeight => mainView.Height;

        #region EVENTS

        /// <summary>
        /// NOTE: subscribe only once!
        /// </summary>
        public event Action OnClearClick;

        /// <summary>
        /// NOTE: subscribe only once!
        /// </summary>
        public event Action OnUserSelectedInvalidRule;

        /// <summary>
        /// NOTE: subscribe only once!
        /// </summary>
        public event Action<IDateFilterRule> OnUserSelectedRule;

        #endregion

        /// <summary>
        /// On every open, the main view is shown for the current rule set and the calendar is
        /// hidden, so the dropdown never reopens on the calendar. Closing an open dropdown hides
        /// the main view, so its tab handlers come off before the next open adds them again.
        /// </summary>
        public override bool Expanded
        {
            get { return base.Expanded; }
            set
            {
                if (value == true)
                {
                    mainView.Show(isUsingDeadlineRuleSet);
                    calendarView.Hide();
                }
                else if (base.Expanded)
                {
                    mainView.Hide();
                }

                base.Expanded = value;
            }
        }


        protected override void Awake()
        {
            base.Awake();

            mainView.OnClearClicked += MainView_OnClearClicked;
            mainView.OnCalendarCalled += MainView_OnCalendarCalled;
            calendarView.OnFinishedPickingValue += CalendarView_OnFinishedPickingValue;
            mainView.OnInvalidRuleSelected += MainView_OnInvalidRuleSelected;
            mainView.OnRuleSelected += MainView_OnRuleSelected;
            mainView.OnHeightUpdated += MainView_OnHeightUpdated;
        }


        /// <summary>
        /// Stored only. The rule set takes effect the next time the main view is shown, either on
        /// expand or on return from the calendar.
        /// </summary>
        public void SetRuleSet(bool isUsingDeadlineRuleSet)
        {
            this.isUsingDeadlineRuleSet = isUsingDeadlineRuleSet;
        }


        /// <summary>
        /// A null rule clears the main view instead of selecting anything.
        /// </summary>
        public void RefreshSelection(IDateFilterRule selectedRule, bool updateSelectionUI = true)
        {
            if (selectedRule == null)
            {
                mainView.Clear(updateSelectionUI);
                return;
            }

            // Only the from/to views are cleared, so a bound the new rule lacks does not stay on
            // screen. The tabs are left as they are.
            mainView.Clear(false);
            mainView.RefreshSelection(selectedRule, updateSelectionUI);
        }


        public void RefreshHeight(float height)
        {
            dropdownRT.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
        }


        #region  *** PRIVATE ***

        private void MainView_OnClearClicked()
        {
            OnClearClick?.Invoke();
        }


        private void MainView_OnInvalidRuleSelected()
        {
            OnUserSelectedInvalidRule?.Invoke();
        }


        private void MainView_OnRuleSelected(IDateFilterRule rule)
        {
            OnUserSelectedRule?.Invoke(rule);
        }


        /// <summary>
        /// The main view and the calendar are never shown together. The current date is passed in
        /// so the calendar opens on it.
        /// </summary>
        private void MainView_OnCalendarCalled(DateTime? dtMaybe)
        {
            mainView.Hide();

            calendarView.Show(dtMaybe);
        }


        private void MainView_OnHeightUpdated(float newHeight)
        {
            RefreshHeight(newHeight);
        }


        /// <summary>
        /// The main view is shown again before it receives the picked date, which is null on
        /// cancel.
        /// </summary>
        private void CalendarView_OnFinishedPickingValue(DateTime? dtMaybe)
        {
            calendarView.Hide();
            mainView.Show(isUsingDeadlineRuleSet);
            mainView.PassDateFromCalendar(dtMaybe);
        }

        #endregion

        /// <summary>
        /// Adds the dropdown rect only while it is expanded, so gestures are blocked over it only
        /// while it is open.
        /// </summary>
        public void GetActiveGesturesBlockers(List<RectTransform> list)
        {
            if (Expanded)
            {
                list.Add(dropdownRT);
            }
        }

    }
}
