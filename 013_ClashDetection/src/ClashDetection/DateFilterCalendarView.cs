/*
 * Hosts a calendar picker inside a container that Show and Hide toggle, and keeps a label in step
 * with the picked date. Cancel and Done both end picking through OnFinishedPickingValue, which the
 * owner listens to.
 */
using Date.Filter;
using System;
using System.Diagnostics.CodeAnalysis;
using ui6;
using UnityEngine;
using UnityEngine.UI;

namespace ClashDetection
{
    public class DateFilterCalendarView : MonoBehaviour
    {
        [SerializeField] RectTransform container;

        [SerializeField] Button cancelButton;
        [SerializeField] Button doneButton;
        [SerializeField] ZText dateLabel;
        [SerializeField] DatePickerCalendar datePicker;
        [SerializeField] DatePickerColorScheme datePickerColorScheme;

        public event Action<DateTime?> OnFinishedPickingValue;


        /// <summary>
        /// The label handler is hooked to the picker value here, and the label is also filled once,
        /// so it is correct before the first change arrives.
        /// </summary>
        void Awake()
        {
            datePicker.ApplyColorScheme(datePickerColorScheme);
            datePicker.Value.OnChanged += RefreshDateLabel;

            cancelButton.onClick.AddListener(CancelButton_OnClick);
            doneButton.onClick.AddListener(DoneButton_OnClick);

            RefreshDateLabel(datePicker.Value?.Value);
        }

        #region Public API

        public void Show(DateTime? dateTimeMaybe)
        {
            container.gameObject.SetActive(true);
            datePicker.Show(dateTimeMaybe);
        }


        public void Hide()
        {
            container.gameObject.SetActive(false);
        }

        #endregion

        /// <summary>
        /// The label is built from the picker's current value; the argument is not read. A null
        /// value shows the localized "none" text.
        /// </summary>
        private void RefreshDateLabel(DateTime? dateTimeMaybe)
        {
            DateTime? dt = datePicker.Value.Value;

            if (dt == null)
            {
                dateLabel.text = aux.UserText.None;
            }
            else
            {
                dateLabel.text = DateFilterDateTimeFormatter.ToFilterViewDateString(dt.Value);
            }
        }


        #region Button Events

        void CancelButton_OnClick()
        {
            // Cancel reports null, which a listener receives in the same way as a Done with no
            // date picked.
            OnFinishedPickingValue?.Invoke(null);
        }


        void DoneButton_OnClick()
        {
            DateTime? dateMaybe = datePicker.Value.Value;
            if (dateMaybe != null)
            {
                // Only the calendar day is kept: the time part is cut to midnight before it is
                // reported.
                dateMaybe = dateMaybe.Value.Date;
            }

            OnFinishedPickingValue?.Invoke(dateMaybe);
        }

        #endregion
    }
}
