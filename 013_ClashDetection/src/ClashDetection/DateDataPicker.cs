/*
 * Holds one date value that is either relative, from the relative tab, or absolute, from the
 * absolute tab. A toggle chooses which tab is shown and which one Value reads. Only the relative
 * tab reports edits; the absolute tab only forwards calendar requests, and its date is set from
 * outside through Refresh. The Refresh overloads switch the toggle to match the data before
 * filling the tab, and Clear returns to the relative tab.
 */
using System;
using ui6;
using UnityEngine;
using UnityEngine.UI;
using Date;

namespace ClashDetection
{
    /// <summary>
    /// <para>Widget that can pick a date or a derivative date. Similar to a
    /// toggle group where one is on at a time.</para>
    /// </summary>
    public class DateDataPicker : MonoBehaviour, IDateDataView
    {
        [SerializeField]
        private RectTransform container;
        [SerializeField]
        private ToggleButton6 relativeToggle;
        [SerializeField]
        private RelativeDateDataPickerTab relativeTab;
        [SerializeField]
        private AbsoluteDateDataPickerTab absoluteTab;

        public event Action OnOpenCalendarRequested;
        public event Action OnValueChanged;

        /// <summary>
        /// Height and Visible read the container's own rect and activeSelf, not the parent chain.
        /// </summary>
        public float Height => container.rect.height;
        public bool Visible => container.gameObject.activeSelf;

        /// <summary>
        /// The hidden tab keeps its own value, so flipping the toggle back restores what that tab
        /// held.
        /// </summary>
        public IDateData Value
        {
            get
            {
                return relativeToggle.IsOn.Value ? 
                    relativeTab.Value :
                    absoluteTab.Value;
            }
        }

        //Lifecycle.
        private void Awake()
        {
            //Tabs.
            relativeTab.OnValueChanged += RelativeTab_OnValueChanged;
            absoluteTab.OnOpenCalendarRequested += AbsoluteTab_OnOpenCalendarRequested;
            
            //Relative toggle.
            relativeToggle.OnClick.AddListener(RelativeToggle_OnClick);
            // The picker starts on the relative tab.
            relativeToggle.SetState(true);
            RefreshTabsVisibility();
        }

        public void SetDefaultRelativeIsPositive(bool isRelativePositiveByDefault)
        {
            relativeTab.SetDefaultPositive(isRelativePositiveByDefault);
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

        //Data.
        public void RefreshFromData(IDateData data) => data.ShowIn(this);

        /// <summary>
        /// Refresh calls set the value without raising OnValueChanged, so the owner must read Value
        /// again itself.
        /// </summary>
        public void Refresh(AbsoluteDateData data)
        {
            relativeToggle.SetState(false);
            RefreshTabsVisibility();

            absoluteTab.RefreshFromData(data);
        }

        public void Refresh(DerivativeDateData data)
        {
            relativeToggle.SetState(true);
            RefreshTabsVisibility();

            relativeTab.RefreshFromData(data);
        }

        public void Clear()
        {
            //Toggle.
            relativeToggle.SetState(true);
            RefreshTabsVisibility();

            //Tabs.
            relativeTab.Clear();
            // After Clear, the absolute tab holds today but the relative tab is empty. Since the
            // relative tab is on, Value is null.
            absoluteTab.Clear();
        }

        //Callback.
        private void RelativeToggle_OnClick()
        {
            //Toggle.
            relativeToggle.SetState(!relativeToggle.IsOn.Value);
            
            //Tabs.
            RefreshTabsVisibility();

            // This is raised on every flip, even if both tabs hold equal data, because the source
            // of Value changes.
            DispatchValueChanged();
        }

        private void RefreshTabsVisibility()
        {
            //Isn't using absolute date.
            if(relativeToggle.IsOn.Value)
            {
                relativeTab.Show();
                absoluteTab.Hide();
            }
            //Is using absolute date.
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
