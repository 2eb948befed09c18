/*
 * Presents the Level dropdown filter, wrapping each level in an item presenter whose ordering key
 * is a running index formatted with leading zeroes. RefreshAllLevelsCount must run before items
 * are created, because it builds the format string that CreatePresenterFor applies to the running
 * item count.
 */
using UnityEngine;

namespace ClashDetection.ResultsPanel
{
    public class LevelFilterPresenter : ClashPropFilterPresenter<SceneBuilder.LevelMem, LevelFilterItemPresenter>
    {
        private string orderingHelperString; // formatting helper for showing level items in numeric order

        public override string Title => aux.UserText.Filters_Level;
        
        protected override bool AllowDeactivate => false; // always show selection

        public LevelFilterPresenter(DropdownItemMulti itemPrefab, FiltersPanel.Prefabs commonPrefabs)
            : base(itemPrefab, commonPrefabs)
        {
        }

        public void RefreshAllLevelsCount(int allLevelsCount)
        {
            // For example, if the helper returns "00" for a count of 12, the format becomes
            // "{0:00}" and the item created at count 3 gets "03", so string order matches numeric
            // order.
            var countString = aux.TypeHelper.GetZeroesStringForCount(allLevelsCount);
            orderingHelperString = "{0:" + countString + "}";
        }

        protected override LevelFilterItemPresenter CreatePresenterFor(SceneBuilder.LevelMem item, DropdownItemMulti itemPrefab)
        {
            // Uses CurrentItemsCount as the index; without a prior RefreshAllLevelsCount the
            // format is null and string.Format throws ArgumentNullException.
            string orderInGroup = string.Format(orderingHelperString, CurrentItemsCount);
            return new LevelFilterItemPresenter(itemPrefab, item, orderInGroup);
        }
        
        protected override string GetTitleCaption()
        {
            if (CheckHasAnySelection() == false)
            {
                return aux.UserText.Filters_Level;
            }
            else if (currentMode == ListFilterMode.NoneOf)
            {
                return aux.UserText.Filters_LevelNot;
            }
            else
            {
                return string.Empty; // show pills for non-default mode selections
            }
        }
    }
    
    public class LevelFilterItemPresenter : ui6.ListItemPresenter6<DropdownItemMulti, SceneBuilder.LevelMem>
    {
        public LevelFilterItemPresenter(DropdownItemMulti prefab, SceneBuilder.LevelMem data, string orderInGroup)
            : base(prefab, data, orderInGroup)
        {
        }
        
        protected override string GetCaption() => data.name;

        protected override void RefreshView()
        {
            // Refreshing is skipped while no view is bound.
            if (View != null)
            {
                View.Refresh(Caption, IsSelected, IsToggled, false, false);
            }
        }
    }
}
