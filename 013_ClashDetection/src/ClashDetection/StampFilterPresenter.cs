/*
 * Implements a list filter over stamps, with search, clear and an any/none mode group; mode clicks
 * go out as OnModeClicked. Search matches a stamp's full text as well as whatever the base check
 * matches. Each item shows its abbreviation with a color taken from the stamp or a default. The
 * title switches to a "stamp not" form in NoneOf mode and is refreshed on RefreshMode.
 */
namespace ClashDetection
{
    using System;
    using System.Text.RegularExpressions;
    using UnityEngine;
    
    public class StampFilterPresenter : ListFilterPresenter<
        StampDropdownItem, 
        StampCoreFilterData, 
        StampFilterItemPresenter>
    {
        public event Action<ListFilterMode> OnModeClicked = delegate { };
        
        ListFilterModeRadioGroup modeRadioGroup;
        
        public override string Title => aux.UserText.Filters_Stamp;
        protected override bool AllowDeactivate => true;
        protected override bool AllowSearchItems => true;
        protected override bool AllowClearSelection => true;
        
        public StampFilterPresenter(StampDropdownItem itemPrefab, FiltersPanel.Prefabs commonPrefabs) : 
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
            // GetTitleCaption reads modeRadioGroup.Value, so the title is refreshed after the
            // option is set.
            RefreshTitleCaption();
        }
        
        /// <summary>
        /// A null regex means no search is active, and every stamp matches. Otherwise a stamp
        /// matches if the base check or its full text matches. For example, a pattern found only in
        /// the text and not in the abbreviation still keeps the stamp.
        /// </summary>
        protected override bool CheckPresenterMatchesSearch(StampFilterItemPresenter presenter, Regex wildcardRegex)
        {
            return wildcardRegex == null || 
                   base.CheckPresenterMatchesSearch(presenter, wildcardRegex) || 
                   wildcardRegex.IsMatch(presenter.data.text);
        }

        protected override StampFilterItemPresenter CreatePresenterFor(StampCoreFilterData item, StampDropdownItem itemPrefab)
        {
            return new StampFilterItemPresenter(itemPrefab, item);
        }

        protected override string GetTitleCaption()
        {
            return modeRadioGroup.Value == ListFilterMode.NoneOf 
                       ? aux.UserText.Filters_StampNot 
                       : aux.UserText.Filters_Stamp;
        }
    }
    
    public class StampFilterItemPresenter : ui6.ListItemPresenter6<StampDropdownItem, StampCoreFilterData>
    {
        /// <summary>
        /// The abbreviation serves as both the order key and the caption.
        /// </summary>
        public StampFilterItemPresenter(StampDropdownItem prefab, StampCoreFilterData data) : 
            base(prefab, data, data.abbr) { }

        protected override string GetCaption()
        {
            return data.abbr;
        }
        
        protected override void RefreshView()
        {
            if (View != null)
            {
                // A stamp without a color falls back to ColorsDef.wb_def; otherwise its stored
                // color value is converted.
                var colors = data.color.HasValue 
                                 ? ColorsDef.ConvertToColor(data.color.Value) 
                                 : ColorsDef.wb_def;
                // The view receives the full text as well as the abbreviation and color.
                View.Refresh(
                    data.abbr, 
                    colors, 
                    data.text, 
                    IsSelected, 
                    IsToggled, 
                    false);
            }
        }
    }
}
