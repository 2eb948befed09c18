/*
 * Shows one fixed date as a formatted label and keeps the matching absolute date data as Value. It
 * has no picking logic of its own: the button only raises OnOpenCalendarRequested, and a date
 * chosen elsewhere arrives through RefreshFromData.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace ClashDetection
{
    public class AbsoluteDateDataPickerTab : MonoBehaviour
    {
        [SerializeField]
        private RectTransform container;
        [SerializeField]
        private ZText selectedDateLabel;
        [SerializeField]
        private Button calendarOpenButton;

        public event Action OnOpenCalendarRequested;

        public Date.IDateData Value { get; private set; }

        //Lifecycle.
        private void Awake()
        {
            calendarOpenButton.onClick.AddListener(CalendarOpenArea_OnClick);
        }

        //UI.
        public void Show()
        {
            container.gameObject.SetActive(true);
        }

        public void Hide()
        {
            container.gameObject.SetActive(false);
        }

        public void RefreshFromData(Date.AbsoluteDateData dateData)
        {
            // The label shows the date in local time, while Value keeps the data exactly as it was
            // passed in.
            DateTime date = dateData.Value.ToLocalTime();

            //Format.
            selectedDateLabel.text = Date.Filter.DateFilterDateTimeFormatter.ToFilterViewDateString(date);

            //Data.
            Value = dateData;
        }

        public void Clear()
        {
            // Clearing resets to today rather than to null, so Value holds today's date data after
            // Clear.
            DateTime today = DateTime.Today;

            //Format.
            selectedDateLabel.text = Date.Filter.DateFilterDateTimeFormatter.ToFilterViewDateString(today);

            //Data.
            Value = new Date.AbsoluteDateData(today);
        }

        //Callback.
        private void CalendarOpenArea_OnClick()
        {
            OnOpenCalendarRequested?.Invoke();
        }
    }
}
