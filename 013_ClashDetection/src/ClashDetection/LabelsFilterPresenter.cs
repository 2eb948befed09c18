/*
 * Implements a list filter over label strings, with search, clear and an all/any/none mode group;
 * it cannot be deactivated. Mode clicks are forwarded as OnModeClicked. The mode shown only
 * changes on RefreshMode, and the title caption is refreshed after mode, item and selection
 * updates.
 */
namespace ClashDetection
{
    using System;
    using System.Collections.Generic;

    public class LabelsFilterPresenter : ListFilterPresenter<DropdownItemMulti, string, LabelsFilterItemPresenter>
    {
        public event Action<ListFilterMode> OnModeClicked = delegate { };
        
        ListFilterModeRadioGroup modeRadioGroup;
        
        public override string Title => aux.UserText.Filters_Labels;
        protected override bool AllowDeactivate => false;
        protected override bool AllowSearchItems => true;
        protected override bool AllowClearSelection => true;
        
        public LabelsFilterPresenter(DropdownItemMulti itemPrefab, FiltersPanel.Prefabs commonPrefabs) : base(itemPrefab, commonPrefabs)
        {
            modeRadioGroup = new ListFilterModeRadioGroup(
                ListFilterModeSet.ALL_ANY_NONE, 
                commonPrefabs.radio.group, 
                commonPrefabs.radio.groupItem);
            modeRadioGroup.OnOptionClicked += (mode) => OnModeClicked(mode);
            AddRadioGroup(modeRadioGroup);
        }
        
        public void RefreshMode(ListFilterMode mode)
        {
            modeRadioGroup.RefreshCurrentOption(mode);
            // GetTitleCaption reads modeRadioGroup.Value, so the option must be set before the
            // title refresh.
            RefreshTitleCaption();
        }

        public override void RefreshItems(IEnumerable<string> items, IEnumerable<string> selectedItems)
        {
            // The title is refreshed after the base, so it is computed from the updated items and
            // selection.
            base.RefreshItems(items, selectedItems);
            RefreshTitleCaption();
        }

        public override void RefreshSelection(IEnumerable<string> selectedItems, bool reGroup)
        {
            base.RefreshSelection(selectedItems, reGroup);
            RefreshTitleCaption();
        }

        protected override LabelsFilterItemPresenter CreatePresenterFor(string item, DropdownItemMulti itemPrefab)
        {
            // The label text serves as the data, the caption and the order key.
            return new LabelsFilterItemPresenter(itemPrefab, item, item);
        }

        /// <summary>
        /// The title depends on selection and mode. No selection gives the labels title, NoneOf
        /// gives the "labels not" title, and All gives the "all of" title. Any other mode with a
        /// selection gives an empty title. For example, two labels selected in All mode show the
        /// "all of" title.
        /// </summary>
        protected override string GetTitleCaption()
        {
            if (!CheckHasAnySelection())
                return aux.UserText.Filters_Labels;
                
            if (modeRadioGroup.Value == ListFilterMode.NoneOf)
                return aux.UserText.Filters_LabelsNot;
                
            if (modeRadioGroup.Value == ListFilterMode.All)
                return aux.UserText.Filters_AllOf;
            
            return String.Empty;
        }
    }
    
    public class LabelsFilterItemPresenter : ui6.ListItemPresenter6<DropdownItemMulti, string>
    {
        public LabelsFilterItemPresenter(DropdownItemMulti prefab, string data, string orderInGroup) : 
            base(prefab, data, orderInGroup) { }

        protected override string GetCaption() => data;
        protected override void RefreshView()
        {
            // The refresh is skipped while no view is attached.
            if (View != null)
                View.Refresh(Caption, IsSelected, IsToggled, false);
        }
    }
}
