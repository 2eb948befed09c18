/*
 * Date filter tab that reports rule choices and calendar calls, and receives the calendar's chosen
 * date, which may be null.
 */
using System;
using Date.Filter;

namespace issue.filter.date {
    public interface IDateFilterMainViewTab : IDateFilterRuleView {
        event Action<IDateFilterRule> OnRuleSelected;
        event Action<DateTime?> OnCalendarCalled;
        void PassDateFromCalendar(DateTime? dateTimeMaybe);

        void Clear();
        void Show();
        void Hide();
    }
}
