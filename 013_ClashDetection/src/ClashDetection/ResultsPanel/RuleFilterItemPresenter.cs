/*
 * Presents one automation rule in the rules filter list, captioned with the rule wrapper's Title.
 */
using ui6;

namespace ClashDetection.ResultsPanel
{
    public class RuleFilterItemPresenter : ListItemPresenter6<DropdownItemMulti, AdvancedAutomationRuleWrapper>
    {
        /// <summary>
        /// orderInGroup is passed straight to the base; the custom view presenter supplies the
        /// wrapper's order number as a string.
        /// </summary>
        public RuleFilterItemPresenter(DropdownItemMulti prefab, AdvancedAutomationRuleWrapper data, string orderInGroup) 
            : base(prefab, data, orderInGroup)
        {
        }

        protected override string GetCaption()
        {
            return data.Title;
        }

        /// <summary>
        /// Both trailing flags are passed as false.
        /// </summary>
        protected override void RefreshView()
        {
            if(View != null)
            {
                View.Refresh(Caption, IsSelected, IsToggled, false, false);
            }
        }
    }
}
