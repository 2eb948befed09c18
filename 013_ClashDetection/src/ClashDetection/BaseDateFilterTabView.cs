/*
 * Provides the shared logic for a date-filter tab. The tab holds several rule views, keeps the
 * current selection in a toggle holder, and raises events when the user picks a rule, asks for a
 * calendar, or the custom item's height changes. Subclasses wire their own rule views in Init and
 * route each preset Show overload to the matching view. The custom-rule overloads are handled here
 * and select the shared custom item. A user pick flows through HandleItemSelectedByUser, which
 * selects the view first and then reports either a built rule or an invalid choice.
 */
namespace ClashDetection
{
    using System;
    using Date.Filter;
    using RectTransform=UnityEngine.RectTransform;
    using UnityEngine;

    public abstract class BaseDateFilterTabView : MonoBehaviour, IDateFilterMainViewTab, IDateFilterRuleView
    {
        [SerializeField] private RectTransform container;
        /// <summary>
        /// Height of the fixed part of the tab. Height and OnHeightUpdated both add the custom
        /// item's height to it, so 120 plus a custom height of 40 reports 160.
        /// </summary>
        [SerializeField] float staticHeight;
        [SerializeField] private CustomRulesView customItem;
        
        /// <summary>
        /// Tracks the currently selected rule view; passing null to Set is how this class clears
        /// the selection.
        /// </summary>
        private ui6.ToggleHolder<BaseRuleView> toggleHolder = new ui6.ToggleHolder<BaseRuleView>();

        public event Action OnInvalidRuleSelected = delegate { };
        public event Action<IDateFilterRule> OnRuleSelected = delegate { };
        public event Action<DateTime?> OnCalendarCalled = delegate { };
        public event Action<float> OnHeightUpdated = delegate { };
        public float Height => staticHeight + customItem.Height;
        
        /// <summary>
        /// Unity calls Awake once per component instance, so the subscriptions made in Init are set
        /// up once.
        /// </summary>
        void Awake() => Init();

        protected virtual void Init()
        {
            customItem.OnShouldBecomeSelected += () => HandleItemSelectedByUser(customItem);
            customItem.OnCalendarCalled += CustomItem_OnCalendarCalled;
            customItem.OnHeightUpdated += CustomItem_OnHeightUpdated;
        }

        protected void SetUsingDeadlineRuleSet(bool value) => customItem.SetUsingDeadlineRuleSet(value);

        public virtual void Clear()
        {
            customItem.Clear();
            // Clears the selection without raising OnRuleSelected or OnInvalidRuleSelected.
            TrySelectItem(null);
        }

        public void Show() => container.gameObject.SetActive(true);
        public void Hide() => container.gameObject.SetActive(false);

        public void PassDateFromCalendar(DateTime? dateTimeMaybe)
        {
            customItem.PassDateFromCalendar(dateTimeMaybe);
            // The calendar only feeds the custom item, so the result is reported for that item;
            // the toggle selection is not changed here.
            DispatchRuleSelectionUpdated(customItem);
        }

        void CustomItem_OnCalendarCalled(DateTime? dateTimeMaybe)
        {
            OnCalendarCalled(dateTimeMaybe);
        }

        void CustomItem_OnHeightUpdated(float customItemHeight)
        {
            // Same sum that Height returns, but built from the height the custom item just
            // reported.
            var currentHeight = staticHeight + customItemHeight;
            OnHeightUpdated(currentHeight);
        }

        protected void HandleItemSelectedByUser(BaseRuleView item)
        {
            // The view is selected before the dispatch, so the selection is already set when
            // listeners run.
            TrySelectItem(item);
            DispatchRuleSelectionUpdated(item);
        }

        protected void TrySelectItem(BaseRuleView item)
        {
            toggleHolder.Set(item);
        }

        void DispatchRuleSelectionUpdated(BaseRuleView item)
        {
            // A rule is requested only from a view that reports valid data; otherwise listeners
            // get OnInvalidRuleSelected and no rule at all.
            if (item.HasValidData)
            {
                var rule = item.TryGetRule();
                OnRuleSelected(rule);
            }
            else
            {
                OnInvalidRuleSelected();
            }
        }

        #region Implementation of IDateFilterRuleView
        /// <summary>
        /// Each custom-rule overload refreshes the one custom item with the rule and selects it
        /// without raising a selection event, so showing a stored rule is not reported back as a
        /// user choice.
        /// </summary>
        public void Show(EqualCustomRule rule)
        {
            customItem.Refresh(rule);
            TrySelectItem(customItem);
        }

        public void Show(LessCustomRule rule)
        {
            customItem.Refresh(rule);
            TrySelectItem(customItem);
        }

        public void Show(LessOrEqualCustomRule rule)
        {
            customItem.Refresh(rule);
            TrySelectItem(customItem);
        }

        public void Show(MoreCustomRule rule)
        {
            customItem.Refresh(rule);
            TrySelectItem(customItem);
        }

        public void Show(MoreOrEqualCustomRule rule)
        {
            customItem.Refresh(rule);
            TrySelectItem(customItem);
        }

        public void Show(BetweenCustomRule rule)
        {
            customItem.Refresh(rule);
            TrySelectItem(customItem);
        }
        #endregion

        /// <summary>
        /// The preset rule kinds are displayed differently per tab, so each subclass decides which
        /// view, if any, shows them.
        /// </summary>
        public abstract void Show(NotSetRule notSetRule);
        public abstract void Show(BeforeNowRule rule);
        public abstract void Show(MoreThanNDaysAgoRule rule);
        public abstract void Show(WithinLastNDaysRule withinLastNDaysRule);
        public abstract void Show(InNDaysFromNowRule rule);
    }
}
