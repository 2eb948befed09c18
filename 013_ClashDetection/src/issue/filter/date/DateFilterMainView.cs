/*
 * Top panel of the date filter, showing the from/to summary, a clear button and one of two tab
 * views: the deadline tab or the created/closed tab. Show chooses the tab and subscribes to its
 * rule and calendar events, and Hide unsubscribes from that same tab, so Show must come before
 * Hide. RefreshSelection updates the summary and lets the rule push itself into the active tab
 * through ShowIn. Calendar results come back through PassDateFromCalendar to the active tab.
 */
using System;
using Date;
using Date.Filter;
using iGUI;
using ui.common;
using UnityEngine;

namespace issue.filter.date
{
    public class DateFilterMainView : MonoBehaviour
    {
        [SerializeField] Area container;
        [SerializeField] Element clearButton;

        [SerializeField] iGUIPanel fromToHeaderPanel;
        [SerializeField] DateDataView fromDateView;
        [SerializeField] DateDataView toDateView;

        [SerializeField] DeadlineDateFilterTabView deadlineTabView;
        [SerializeField] CreatedClosedDateFilterTabView createdClosedTabView;

        IDateFilterMainViewTab activeTab;

        public event Action OnClearClicked;
        public event Action<IDateFilterRule> OnRuleSelected;
        public event Action<DateTime?> OnCalendarCalled;

        private void Awake()
        {
            // Both tabs start hidden, and Show reveals only one of them.
            fromToHeaderPanel.enabled = false;
            deadlineTabView.Hide();
            createdClosedTabView.Hide();

            clearButton.clickCallback += ClearButton_clickCallback;
        }

        public void Show(bool isUsingDeadlineRuleSet)
        {
            container.setEnabled(true);

            if (isUsingDeadlineRuleSet)
            {
                deadlineTabView.Show();
                activeTab = deadlineTabView;
            }
            else
            {
                createdClosedTabView.Show();
                activeTab = createdClosedTabView;
            }
            // Each Show adds these handlers, and the next Hide removes them.
            activeTab.OnRuleSelected += ActiveTab_OnRuleSelected;
            activeTab.OnCalendarCalled += ActiveTab_OnCalendarCalled;
        }

        public void Hide()
        {
            activeTab.OnRuleSelected -= ActiveTab_OnRuleSelected;
            activeTab.OnCalendarCalled -= ActiveTab_OnCalendarCalled;
            activeTab.Hide();
            container.setEnabled(false);
        }

        public void RefreshSelection(IDateFilterRule selectedRule)
        {
            // The summary row appears only when a rule has at least one bound.
            fromToHeaderPanel.enabled = selectedRule != null && (selectedRule.FromDate != null || selectedRule.ToDate != null);
            fromDateView.Refresh(selectedRule?.FromDate);
            toDateView.Refresh(selectedRule?.ToDate);

            // With no rule, the active tab keeps its current state.
            selectedRule?.ShowIn(activeTab);
        }

        public void Clear()
        {
            fromToHeaderPanel.enabled = false;
            fromDateView.Refresh(null);
            toDateView.Refresh(null);

            // Both tabs are cleared, not only the active one.
            deadlineTabView.Clear();
            createdClosedTabView.Clear();
        }

        public void PassDateFromCalendar(DateTime? dateTimeMaybe)
        {
            if (activeTab != null)
                activeTab.PassDateFromCalendar(dateTimeMaybe);
        }

        private void ActiveTab_OnRuleSelected(IDateFilterRule rule)
        {
            OnRuleSelected?.Invoke(rule);
        }

        private void ActiveTab_OnCalendarCalled(DateTime? dateTimeMaybe)
        {
            OnCalendarCalled?.Invoke(dateTimeMaybe);
        }

        private void ClearButton_clickCallback()
        {
            OnClearClicked?.Invoke();
        }
    }
}
