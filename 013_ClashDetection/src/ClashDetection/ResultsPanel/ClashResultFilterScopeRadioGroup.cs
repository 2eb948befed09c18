/*
 * Builds the radio group that picks which clash results a filter applies to, offering every
 * ClashResultFilterScope value with captions from the shared data helper; the clash-property
 * filter presenters add it and forward its clicks.
 */
using System.Collections.Generic;

namespace ClashDetection.ResultsPanel
{
    [System.Serializable] // needed for serializing script's dependencies keeping viable prefab reference
    public class ClashResultFilterScopeRadioGroup : FilterRadioGroupPresenter<ClashResultFilterScope>
    {
        public ClashResultFilterScopeRadioGroup(FilterRadioGroupView groupPrefab, FilterRadioGroupItem itemPrefab)
            : base(groupPrefab, itemPrefab)
        {
            // Options are set once here, one per enum value, and nothing in this class adds or
            // removes options later.
            var options = new List<ClashResultFilterScope>(aux.EnumUtil.GetValues<ClashResultFilterScope>());
            RefreshOptions(options);
        }

        protected override string GetOptionCaption(ClashResultFilterScope option)
        {
            return ClashDetectionDataHelper.GetCaption(option);
        }

        protected override string GetTitleCaption()
        {
            return $"{aux.UserText.Filters_ClashResult_ApplyTo}:";
        }
        
        protected override bool IsSameOption(ClashResultFilterScope option, ClashResultFilterScope other)
        {
            return option == other;
        }
    }
}
