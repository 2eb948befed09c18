/*
 * Lets the user enter one end of a date rule, either as a relative offset or as an absolute date,
 * by switching between two tabs with a toggle. Value reads from whichever tab the toggle selects,
 * so the toggle alone decides which kind of date is returned. Data comes in through
 * RefreshFromData, where the IDateData picks the matching Refresh overload through ShowIn. Each
 * overload sets the toggle and tab visibility before filling its tab. Relative edits and mode
 * switches surface as OnValueChanged, while the absolute tab only asks for a calendar.
 */
using System;
using aux;
using Date;
using Date.Filter;
using iGUI;
using UnityEngine;
using ui.common;

namespace issue.filter.date
{
    public class DateDataPicker : MonoBehaviour, IDateDataView
    {
        public event Action OnOpenCalendarRequested;
        public event Action OnValueChanged;
        public IDateData Value
        {
            get
            {
                if (!relativeToggle.IsOn)
                    return absoluteTab.Value;

                return relativeTab.Value;
            }
        }

        [SerializeField] Area container;

        [SerializeField] ToggleButton relativeToggle;
        [SerializeField] RelativeDateDataPickerTab relativeTab;
        [SerializeField] AbsoluteDateDataPickerTab absoluteTab;

        private void Awake()
        {
            relativeTab.OnValueChanged += RelativeTab_OnValueChanged;
            absoluteTab.OnOpenCalendarRequested += AbsoluteTab_OnOpenCalendarRequested;
            relativeToggle.clickCallback += RelativeToggle_clickCallback;
            // Relative mode is the starting state, and Clear returns to it.
            relativeToggle.On();
            RefreshTabsVisibility();
        }

        public void SetDefaultRelativeIsPositive(bool isRelativePositiveByDefault)
        {
            relativeTab.SetDefaultPositive(isRelativePositiveByDefault);
        }

        public void Show()
        {
            container.setEnabled(true);
        }

        public void Hide()
        {
            container.setEnabled(false);
        }

        public void RefreshFromData(IDateData data)
        {
            // Double dispatch: the data object calls back the Refresh overload for its own type.
            data.ShowIn(this);
        }

        public void Refresh(AbsoluteDateData data)
        {
            relativeToggle.Off();
            RefreshTabsVisibility();
            absoluteTab.RefreshFromData(data);
        }

        public void Refresh(DerivativeDateData data)
        {
            relativeToggle.On();
            RefreshTabsVisibility();
            relativeTab.RefreshFromData(data);
        }

        public void Clear()
        {
            // Both tabs are reset, so switching modes after a clear shows no stale value.
            relativeToggle.On();
            RefreshTabsVisibility();
            relativeTab.Clear();
            absoluteTab.Clear();
        }

        private void RelativeToggle_clickCallback()
        {
            // The toggle is flipped here before the tabs refresh and listeners are told, because
            // Value now comes from the other tab.
            relativeToggle.Toggle();
            RefreshTabsVisibility();
            DispatchValueChanged();
        }

        private void RefreshTabsVisibility()
        {
            if (relativeToggle.IsOn)
            {
                relativeTab.Show();
                absoluteTab.Hide();
            }
            else
            {
                relativeTab.Hide();
                absoluteTab.Show();
            }
        }

        private void RelativeTab_OnValueChanged()
        {
            DispatchValueChanged();
        }

        private void AbsoluteTab_OnOpenCalendarRequested()
        {
            OnOpenCalendarRequested?.Invoke();
        }

        private void DispatchValueChanged()
        {
            OnValueChanged?.Invoke();
        }
    }
}
