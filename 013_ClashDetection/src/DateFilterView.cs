/*
 * Hosts a date filter panel with two subviews shown one at a time: a main view for picking rules
 * and a calendar view for picking a date. Activate shows the main view and subscribes to both
 * subviews, and Release hides them and unsubscribes, so each Activate needs a matching Release
 * before the next one. Asking for a calendar swaps to the calendar view, and finishing there swaps
 * back and hands the picked date to the main view.
 */
using Date.Filter;
using System;
using issue.filter.date;
using ui.common;
using UnityEngine;

public class DateFilterView : MonoBehaviour
{
    [SerializeField]
    private Area container;

    [SerializeField]
    private DateFilterMainView mainView;

    [SerializeField]
    private DateFilterCalendarView calendarView;

    /// <summary>
    /// Kept from Activate so the main view can be shown again with the same rule set after the
    /// calendar closes.
    /// </summary>
    private bool isUsingDeadlineRuleSet;

    public event Action OnClearClicked;

    public event Action<IDateFilterRule> OnUserSelectedRule;

    public void Activate(bool isUsingDeadlineRuleSet)
    {
        this.isUsingDeadlineRuleSet = isUsingDeadlineRuleSet;

        container.setEnabled(true);

        mainView.Show(isUsingDeadlineRuleSet);
        calendarView.Hide();

        mainView.OnClearClicked += MainView_OnClearClicked;
        mainView.OnCalendarCalled += MainView_OnCalendarCalled;
        calendarView.OnFinishedPickingValue += CalendarView_OnFinishedPickingValue;
        mainView.OnRuleSelected += MainView_OnRuleSelected;
    }

    public void Release()
    {
        mainView.Hide();
        calendarView.Hide();

        mainView.OnClearClicked -= MainView_OnClearClicked;
        mainView.OnCalendarCalled -= MainView_OnCalendarCalled;
        calendarView.OnFinishedPickingValue -= CalendarView_OnFinishedPickingValue;
        mainView.OnRuleSelected -= MainView_OnRuleSelected;

        mainView.Clear();

        container.setEnabled(false);
    }

    public void RefreshSelection(IDateFilterRule selectedRule)
    {
        // A null rule means nothing is selected, so the main view is cleared rather than
        // refreshed.
        if (selectedRule == null)
        {
            mainView.Clear();
            return;
        }

        mainView.RefreshSelection(selectedRule);
    }

    private void MainView_OnClearClicked()
    {
        OnClearClicked?.Invoke();
    }

    private void MainView_OnRuleSelected(IDateFilterRule rule)
    {
        OnUserSelectedRule?.Invoke(rule);
    }

    private void MainView_OnCalendarCalled(DateTime? dtMaybe)
    {
        mainView.Hide();
        calendarView.Show(dtMaybe);
    }

    private void CalendarView_OnFinishedPickingValue(DateTime? dtMaybe)
    {
        calendarView.Hide();
        mainView.Show(isUsingDeadlineRuleSet);
        mainView.PassDateFromCalendar(dtMaybe);
    }
}
