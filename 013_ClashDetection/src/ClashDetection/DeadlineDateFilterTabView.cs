/*
 * Implements the date-filter tab for deadlines, adding not-set, overdue,
 * overdue-by-more-than-N-days and due-within-N-days views beside the custom item and switching the
 * deadline rule set on. Show maps each preset rule to its view and refreshes the day-count views
 * with the rule. WithinLastNDaysRule has no view here, so showing one clears the selection.
 */
namespace ClashDetection
{
    using Date.Filter;
    using UnityEngine;

    public class DeadlineDateFilterTabView : BaseDateFilterTabView
    {
        [SerializeField] private NotSetRuleView notSetItem;
        [SerializeField] private BeforeNowRuleView nowOverdueItem;
        [SerializeField] private MoreThanNDaysAgoRuleView moreThanNDaysOverdueItem;
        [SerializeField] private InNDaysFromNowRuleView dueInNextNDaysItem;
        
        protected override void Init()
        {
            base.Init();
            notSetItem.OnShouldBecomeSelected += () => HandleItemSelectedByUser(notSetItem);
            nowOverdueItem.OnShouldBecomeSelected += () => HandleItemSelectedByUser(nowOverdueItem);
            moreThanNDaysOverdueItem.OnShouldBecomeSelected += () => HandleItemSelectedByUser(moreThanNDaysOverdueItem);
            dueInNextNDaysItem.OnShouldBecomeSelected += () => HandleItemSelectedByUser(dueInNextNDaysItem);
            // The custom item is told it serves deadlines; the created/closed tab passes false to
            // the same call.
            SetUsingDeadlineRuleSet(true);
        }
        
        public override void Clear()
        {
            base.Clear();
            // Only the two views that carry a day count are reset; the not-set and overdue views
            // are only ever selected, never refreshed with a rule.
            moreThanNDaysOverdueItem.Refresh(null);
            dueInNextNDaysItem.Refresh(null);
        }

        public override void Show(NotSetRule notSetRule) => TrySelectItem(notSetItem);
        public override void Show(BeforeNowRule rule) => TrySelectItem(nowOverdueItem);
        
        public override void Show(MoreThanNDaysAgoRule rule)
        {
            moreThanNDaysOverdueItem.Refresh(rule);
            TrySelectItem(moreThanNDaysOverdueItem);
        }
        
        public override void Show(WithinLastNDaysRule rule) => TrySelectItem(null);
        
        public override void Show(InNDaysFromNowRule rule)
        {
            dueInNextNDaysItem.Refresh(rule);
            TrySelectItem(dueInNextNDaysItem);
        }
    }
}
