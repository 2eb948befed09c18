/*
 * Presents the Zone dropdown filter over plain zone-name strings: each zone gets an item presenter
 * that uses the name as its data, its ordering key and its caption, and the dropdown title follows
 * the current selection and mode.
 */
using UnityEngine;

namespace ClashDetection.ResultsPanel
{
    public class ZoneFilterPresenter : ClashPropFilterPresenter<string, ZoneFilterItemPresenter>
    {
        public override string Title => aux.UserText.Filters_Zone;
        
        public ZoneFilterPresenter(DropdownItemMulti itemPrefab, FiltersPanel.Prefabs commonPrefabs)
            : base(itemPrefab, commonPrefabs)
        {
        }
        
        protected override ZoneFilterItemPresenter CreatePresenterFor(string item, DropdownItemMulti itemPrefab)
        {
            return new ZoneFilterItemPresenter(itemPrefab, item, item);
        }
        
        /// <summary>
        /// Plain zone title with no selection, negated title in NoneOf, and an empty caption
        /// otherwise so the selected zones show as pills.
        /// </summary>
        protected override string GetTitleCaption()
        {
            if (CheckHasAnySelection() == false)
            {
                return aux.UserText.Filters_Zone;
            }
            else if (currentMode == ListFilterMode.NoneOf)
            {
                return aux.UserText.Filters_ZoneNot;
            }
            else
            {
                return string.Empty; // show pills for non-default mode selections
            }
        }
    }
    
    public class ZoneFilterItemPresenter : ui6.ListItemPresenter6<DropdownItemMulti, string>
    {
        public ZoneFilterItemPresenter(DropdownItemMulti prefab, string data, string orderInGroup)
            : base(prefab, data, orderInGroup)
        {
        }
        
        protected override string GetCaption() => data;

        protected override void RefreshView()
        {
            // Skips refreshing while no view is bound to this presenter.
            if (View != null)
            {
                View.Refresh(Caption, IsSelected, IsToggled, false, false);
            }
        }
    }
}
