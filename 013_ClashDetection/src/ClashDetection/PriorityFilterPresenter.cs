/*
 * Implements a list filter over marker priorities, with search, clear and an any/none mode group;
 * mode clicks go out as OnModeClicked. Each item's caption is looked up through that priority's
 * localization key, and each view also receives the priority value itself. The title switches to a
 * "priority not" form in NoneOf mode. It is refreshed after mode, item and selection updates.
 */
namespace ClashDetection
{
    using Marker = vim.Marker;
    using System;
    using System.Collections.Generic;
    using vim;
    
    public class PriorityFilterPresenter : ListFilterPresenter<
        PriorityDropdownItem, 
        Marker.PriorityEnum, 
        PriorityFilterItemPresenter>
    {
        public event Action<ListFilterMode> OnModeClicked = delegate { };
        
        ListFilterModeRadioGroup modeRadioGroup;
        
        public override string Title => aux.UserText.Filters_Priority;
        protected override bool AllowDeactivate => true;
        protected override bool AllowSearchItems => true;
        protected override bool AllowClearSelection => true;
        
        public PriorityFilterPresenter(PriorityDropdownItem itemPrefab, FiltersPanel.Prefabs commonPrefabs) : 
            base(itemPrefab, commonPrefabs)
        {
            modeRadioGroup = new ListFilterModeRadioGroup(
                ListFilterModeSet.ANY_NONE, 
                commonPrefabs.radio.group, 
                commonPrefabs.radio.groupItem);
            modeRadioGroup.OnOptionClicked += (mode) => OnModeClicked(mode);
            AddRadioGroup(modeRadioGroup);
        }
        
        public void RefreshMode(ListFilterMode mode)
        {
            modeRadioGroup.RefreshCurrentOption(mode);
            // GetTitleCaption reads modeRadioGroup.Value, so the option is set before the title
            // refresh.
            RefreshTitleCaption();
        }

        public override void RefreshItems(
            IEnumerable<Marker.PriorityEnum> items, 
            IEnumerable<Marker.PriorityEnum> selectedItems)
        {
            // The base refresh runs first, then the title, matching the order used for selection
            // changes.
            base.RefreshItems(items, selectedItems);
            RefreshTitleCaption();
        }

        public override void RefreshSelection(IEnumerable<Marker.PriorityEnum> selectedItems, bool reGroup)
        {
            base.RefreshSelection(selectedItems, reGroup);
            RefreshTitleCaption();
        }

        protected override PriorityFilterItemPresenter CreatePresenterFor(
            Marker.PriorityEnum item, 
            PriorityDropdownItem itemPrefab)
        {
            return new PriorityFilterItemPresenter(itemPrefab, item);
        }
        
        protected override string GetTitleCaption()
        {
            // Only NoneOf changes the title; any other mode shows the plain priority title whether
            // or not something is selected.
            return modeRadioGroup.Value == ListFilterMode.NoneOf 
                       ? aux.UserText.Filters_PriorityNot 
                       : aux.UserText.Filters_Priority;
        }
    }
    
    public class PriorityFilterItemPresenter : ui6.ListItemPresenter6<PriorityDropdownItem, Marker.PriorityEnum>
    {
        /// <summary>
        /// The enum name from ToString, not its numeric value, is passed as the order key.
        /// </summary>
        public PriorityFilterItemPresenter(PriorityDropdownItem prefab, Marker.PriorityEnum data) : 
            base(prefab, data, data.ToString()) { }

        protected override string GetCaption()
        {
            // The caption is the localized text for the key stored for this priority in
            // MarkersHelper.priorities.
            var localizationKey = MarkersHelper.priorities[data].localizationKey;
            return aux.UserText.GetLocalizedString(localizationKey);
        }
        
        protected override void RefreshView()
        {
            // Unlike the plain items, the priority view also gets the enum value, alongside the
            // caption and selection state.
            if (View != null)
                View.Refresh(
                    data, 
                    Caption, 
                    IsSelected, 
                    IsToggled, 
                    false);
        }
    }
}
