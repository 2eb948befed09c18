/*
 * Combines a day picker tab and a month picker tab into one date picker, and keeps the chosen date
 * in an evented property that outside code reads through Value. Only one tab is visible at a time.
 * Clicking the month header switches to the month picker, focused on the month being viewed.
 * Choosing a year and month switches back to the day grid, focused on the 1st of that month.
 * Picking a day stores it in Value. The color scheme is passed on to both tabs.
 */
using System;
using UnityEngine;

namespace ui6
{
    public class DatePickerCalendar : MonoBehaviour, IDatePickerColorSchemeConsumer
    {
        [SerializeField] MonthPickerCalendarTab monthPicker;
        [SerializeField] DayPickerCalendarTab dayPicker;
        
        /// <summary>
        /// Null means no date is chosen; both tabs then draw without a selection mark.
        /// </summary>
        EventedProperty<DateTime?> prop = new EventedProperty<DateTime?>();
        public EventedPropertyGet<DateTime?> Value => prop;

        void Awake()
        {
            dayPicker.OnDaySelected += HandleDaySelected;
            dayPicker.OnMonthClicked += HandleOnMonthClicked;
            monthPicker.OnYearAndMonthSelected += HandleYearAndMonthSelected;
        }

        public void ApplyColorScheme(DatePickerColorScheme scheme)
        {
            dayPicker.ApplyColorScheme(scheme);
            monthPicker.ApplyColorScheme(scheme);
        }

        public void Show(DateTime? dateTime)
        {
            // The value is set before ShowDayPicker, because that method reads it to decide
            // whether to mark a selected day.
            prop.Value = dateTime;
            // With no date, the grid opens on the current month.
            ShowDayPicker(dateTime ?? DateTime.Today);
        }

        public void Clear()
        {
            // Only resets the stored value; the visible tab is not redrawn here.
            prop.Value = null;
        }
        
        void HandleYearAndMonthSelected(int year, int month)
        {
            // Builds local midnight of the 1st day, e.g. year 2021, month 3 gives 1 March 00:00
            // local, which the day picker uses only to pick the month.
            var dt = new DateTime(year, month, 1, 0, 0, 0, DateTimeKind.Local);
            ShowDayPicker(dt);
        }

        void HandleOnMonthClicked(DateTime day)
        {
            ShowMonthPicker(day);
        }
        
        void HandleDaySelected(DateTime day)
        {
            // Only the value changes; the day tab has already redrawn itself with the new
            // selection before raising the event.
            prop.Value = day;
        }

        void ShowDayPicker(DateTime focusDT)
        {
            dayPicker.Visible = true;
            monthPicker.Visible = false;
                
            // Chooses the overload without a selection when nothing is chosen; otherwise
            // Value.Value.Value unwraps the nullable date for highlighting.
            if (Value.Value == null)
            {
                dayPicker.SetView(focusDT);
            }
            else
            {
                dayPicker.SetView(focusDT, Value.Value.Value);
            }
        }

        void ShowMonthPicker(DateTime focusDT)
        {
            dayPicker.Visible = false;
            monthPicker.Visible = true;
            
            // Same split as ShowDayPicker, so the month picker also marks the chosen date only
            // when one exists.
            if (Value.Value == null)
            {
                monthPicker.Refresh(focusDT);
            }
            else
            {
                monthPicker.Refresh(focusDT, Value.Value.Value);
            }
        }
    }
}
