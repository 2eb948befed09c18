/*
 * Wraps a DatePicker, built from a prefab, in a panel with Cancel and Done buttons and reports the
 * outcome through OnFinishedPickingValue. Cancel reports null. Done reports the picker's value
 * truncated to midnight, or null when nothing is picked. The label follows the picker's value on
 * every change and reads None while it is empty. Show enables the panel and hands the starting
 * date to the picker.
 */
using System;
using Date;
using Date.Filter;
using UnityEngine;

namespace issue.filter.date
{
    public class DateFilterCalendarView : MonoBehaviour
    {
        [SerializeField] ui.common.Area container;
        [SerializeField] ui.common.Element cancelButton;
        [SerializeField] ui.common.Element doneButton;
        [SerializeField] ui.common.Element dateLabel;
        [SerializeField] Transform datePickerContainer;
        [SerializeField] DatePicker datePickerPrefab;
        [SerializeField] DatePickerColorScheme datePickerColorScheme;

        DatePicker datePicker;

        public event Action<DateTime?> OnFinishedPickingValue;

        private void Awake()
        {
            // The picker is built once per view here and reused on every Show.
            datePicker = Instantiate(datePickerPrefab, datePickerContainer);
            datePicker.ApplyColorScheme(datePickerColorScheme);
            datePicker.Value.OnChanged += HandleDatePickerValueChanged;

            cancelButton.clickCallback += CancelButton_clickCallback;
            doneButton.clickCallback += DoneButton_clickCallback;

            // Fills the label before any change event, so it never starts blank.
            RefreshDateLabel();
        }

        public void Show(DateTime? dateTimeMaybe)
        {
            container.setEnabled(true);
            datePicker.Show(dateTimeMaybe);
        }

        public void Hide()
        {
            container.setEnabled(false);
        }

        private void HandleDatePickerValueChanged(DateTime? dateTimeMaybe)
        {
            RefreshDateLabel();
        }

        private void RefreshDateLabel()
        {
            var dateTime = datePicker.Value.Value;
            if (!dateTime.HasValue)
            {
                dateLabel.Title = aux.UserText.None;
                return;
            }

            dateLabel.Title = DateFilterDateTimeFormatter.ToFilterViewDateString(dateTime.Value);
        }

        private void CancelButton_clickCallback()
        {
            OnFinishedPickingValue?.Invoke(null);
        }

        private void DoneButton_clickCallback()
        {
            var dateTime = datePicker.Value.Value;
            // The Date part is null only when no date is picked; a pick at 14:30 becomes 00:00 on
            // the same day.
            if (dateTime?.Date != null)
                dateTime = dateTime.Value.Date;
            OnFinishedPickingValue?.Invoke(dateTime);
        }
    }
}
