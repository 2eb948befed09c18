/*
 * Implements the date-filter tab for created or closed dates. It adds a "more than N days ago"
 * view and a "within last N days" view next to the shared custom item, switches the deadline rule
 * set off, and clears the selection for rule kinds it has no view for.
 */
namespace ClashDetection
{
    using Date.Filter;
    using UnityEngine;

    public class CreatedClosedDateFilterTabView : BaseDateFilterTabView
    {
        [SerializeField] private MoreThanNDaysAgoRuleView moreThanNDaysAgoItem;
        [SerializeField] private WithinLastNDaysRuleView withinLastNDaysItem;
        
        protected override void Init()
        {
            base.Init();
            moreThanNDaysAgoItem.OnShouldBecomeSelected += () => HandleItemSelectedByUser(moreThanNDaysAgoItem);
            withinLastNDaysItem.OnShouldBecomeSelected += () => HandleItemSelectedByUser(withinLastNDaysItem);
            SetUsingDeadlineRuleSet(false);
        }

        public override void Clear()
        {
            base.Clear();
            // Both day-count views are refreshed with a null rule, so no earlier day count remains
            // after a clear.
            moreThanNDaysAgoItem.Refresh(null);
            withinLastNDaysItem.Refresh(null);
        }

        /// <summary>
        /// Not-set, before-now and in-N-days rules have no view on this tab, so showing one leaves
        /// nothing selected.
        /// </summary>
        public override void Show(NotSetRule notSetRule) => TrySelectItem(null);
        public override void Show(BeforeNowRule rule) => TrySelectItem(null);
        
        public override void Show(MoreThanNDaysAgoRule rule)
        {
            moreThanNDaysAgoItem.Refresh(rule);
            TrySelectItem(moreThanNDaysAgoItem);
        }
        
        public override void Show(WithinLastNDaysRule rule)
        {
            withinLastNDaysItem.Refresh(rule);
            TrySelectItem(withinLastNDaysItem);
        }
        
        public override void Show(InNDaysFromNowRule rule) => TrySelectItem(null);
    }
}
