/*
 * Builds the radio group for choosing how clash results match their entities, offering every value
 * of the ClashResultEntitiesMatch enum and captioning each through the shared data helper.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ClashDetection.ResultsPanel
{
    [System.Serializable] // needed for serializing script's dependencies keeping viable prefab reference
    public class ClashResultEntitiesMatchRadioGroup : FilterRadioGroupPresenter<ClashResultEntitiesMatch>
    {
        public ClashResultEntitiesMatchRadioGroup(FilterRadioGroupView groupPrefab, FilterRadioGroupItem itemPrefab)
            : base(groupPrefab, itemPrefab)
        {
            // Options are fixed once at construction, one per enum value, in the order the enum
            // utility returns them.
            var options = new List<ClashResultEntitiesMatch>(aux.EnumUtil.GetValues<ClashResultEntitiesMatch>());
            RefreshOptions(options);
        }

        protected override string GetOptionCaption(ClashResultEntitiesMatch option)
        {
            return ClashDetectionDataHelper.GetCaption(option);
        }

        protected override string GetTitleCaption()
        {
            return $"{aux.UserText.Filters_ClashResult_Matches}:";
        }
        
        /// <summary>
        /// Enum values compare by value, so the current option matches whichever option holds the
        /// same member.
        /// </summary>
        protected override bool IsSameOption(ClashResultEntitiesMatch option, ClashResultEntitiesMatch other)
        {
            return option == other;
        }
    }
}
