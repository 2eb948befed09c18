/*
 * A panel that hosts one of two filter tabs, the deadline one or the created/closed one, and
 * relays the active tab's events outward. Show picks the tab and subscribes to it. Hide
 * unsubscribes from that same tab and hides it, so the two calls must alternate and Hide must come
 * after a Show. RefreshSelection shows a rule's from and to dates in the header views and can also
 * push the rule back into the active tab. Height is the fixed panel height plus the active tab's
 * height.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using Date.Filter;

namespace ClashDetection
{
    public class DateFilterMainView : MonoBehaviour
    {
        [SerializeField]
        private RectTransform container;
        [SerializeField]
        private float staticHeight;
        [SerializeField]
        private Button clearButton;
        [SerializeField]
        private RectTransform fromToHeaderPanel;
        [SerializeField]
        private DateDataView fromDateView;
        [SerializeField]
        private DateDataView toDateView;
        [SerializeField]
        private DeadlineDateFilterTabView deadlineTabView;
        [SerializeField]
        private CreatedClosedDateFilterTabView createdClosedTabView;

        public event Action OnClearClicked;
        public event Action OnInvalidRuleSelected;
        public event Action<IDateFilterRule> OnRuleSelected;
        public event Action<DateTime?> OnCalendarCalled;
        public event Action<float> OnHeightUpdated;

        /// <summary>
        /// Until a tab has been shown, only the static height counts.
        /// </summary>
        public float Height { get => staticHeight + (activeTab?.Height ?? 0f); }

        /// <summary>
        /// Show sets this field, and Hide does not reset it.
        /// </summary>
        private IDateFilterMainViewTab activeTab;

        //Lifecycle.
        private void Awake()
        {
            clearButton.onClick.AddListener(ClearButton_OnClick);
        }

        //UI.
        public void Show(bool isUsingDeadlineRuleSet)
        {
            container.gameObject.SetActive(true);//Panel.

            if(isUsingDeadlineRuleSet)
            {
                deadlineTabView.Show();//Initializes it.
                activeTab = deadlineTabView;
            }
            else
            {
                createdClosedTabView.Show();//Initializes it.
                activeTab = createdClosedTabView;
            }

            // Each Show adds handlers that only the next Hide removes; two Shows in a row would
            // relay every event twice.
            activeTab.OnInvalidRuleSelected += ActiveTab_OnInvalidRuleSelected;
            activeTab.OnRuleSelected += ActiveTab_OnRuleSelected;
            activeTab.OnCalendarCalled += ActiveTab_OnCalendarCalled;
            activeTab.OnHeightUpdated += ActiveTab_OnHeightUpdated;
        }

        public void Hide()
        {
            activeTab.OnInvalidRuleSelected -= ActiveTab_OnInvalidRuleSelected;
            activeTab.OnRuleSelected -= ActiveTab_OnRuleSelected;
            activeTab.OnCalendarCalled -= ActiveTab_OnCalendarCalled;
            activeTab.OnHeightUpdated -= ActiveTab_OnHeightUpdated;
            activeTab.Hide();

            container.gameObject.SetActive(false);//Panel.
        }

        public void RefreshSelection(IDateFilterRule selectedRule, bool updateSelectionUI = true)
        {
            //From to panel.
            bool isFromToPanelVisible = selectedRule != null && (selectedRule.FromDate != null || selectedRule.ToDate != null);
            // The header shows when the rule has at least one of its two dates; a null rule hides
            // it.
            fromToHeaderPanel.gameObject.SetActive(isFromToPanelVisible);

            selectedRule?.FromDate?.ShowIn(fromDateView);
            selectedRule?.ToDate?.ShowIn(toDateView);

            //Tabs.
            if(updateSelectionUI && selectedRule != null)
            {
                // The rule shows itself in the active tab; with updateSelectionUI false, only the
                // header above changes.
                selectedRule.ShowIn(activeTab);
            }
        }

        public void Clear(bool clearSelectionUI = true)
        {
            fromDateView.Clear();
            toDateView.Clear();

            // Both tabs are cleared, not just the active one.
            if(clearSelectionUI)
            {
                deadlineTabView.Clear();
                createdClosedTabView.Clear();
            }
        }

        public void PassDateFromCalendar(DateTime? dateTimeMaybe)
        {
            // Before any Show there is no tab, so the date is dropped.
            activeTab?.PassDateFromCalendar(dateTimeMaybe);
        }

        //Callback.
        private void ActiveTab_OnInvalidRuleSelected() => OnInvalidRuleSelected?.Invoke();
        
        private void ActiveTab_OnRuleSelected(IDateFilterRule rule) => OnRuleSelected?.Invoke(rule);

        private void ActiveTab_OnCalendarCalled(DateTime? dateTimeMaybe) => OnCalendarCalled?.Invoke(dateTimeMaybe);

        private void ActiveTab_OnHeightUpdated(float tabHeight)
        {
            // This uses the same sum as Height, but with the height the tab just reported.
            float totalHeight = staticHeight + tabHeight;
            OnHeightUpdated?.Invoke(totalHeight);
        }

        private void ClearButton_OnClick()
        {
            OnClearClicked?.Invoke();
        }
    }
}
