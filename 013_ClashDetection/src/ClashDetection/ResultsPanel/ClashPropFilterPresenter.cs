using System;
using System.Collections;
using System.Collections.Generic;
using aux;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace ClashDetection.ResultsPanel
{
    /// <summary>
    /// A helper presenter for handling DropdownItem with filter that can:
    /// 1) be clicked on actual item to select/unselect it for current clash data
    /// 2) be toggled temporarily to peek how the clash data will look like if this item was selected
    ///
    /// templated to IClashPropFilterPresenter to allow creating/disabling DropdownItem instances and handling all item clicks
    /// (templated to DATA type RoomData)
    /// </summary>
    public abstract class ClashPropFilterPresenter<DATA, PRESENTER> : ListFilterPresenter<DropdownItemMulti, DATA, PRESENTER>, IClashPropFilterPresenter<DATA>
        where PRESENTER : class, ui6.IListItemPresenter6<DATA>
    {
        /// <summary>
        /// Clicks are only forwarded here; the owner must update the filter and then call
        /// RefreshScope or RefreshMode to move the radio.
        /// </summary>
        public event System.Action<ClashResultFilterScope> OnScopeClicked;
        public event System.Action<ListFilterMode> OnModeClicked;

        private ClashResultFilterScopeRadioGroup scopeRadioGroup;
        private ListFilterModeRadioGroup modeRadioGroup;
        
        protected override bool AllowDeactivate => true;
        protected override bool AllowSearchItems => true;
        protected override bool AllowClearSelection => true; // show "Clear Selection" action
        
        /// <summary>
        /// Reads the mode shown on the radio group, which lags behind the filter until RefreshMode
        /// is called.
        /// </summary>
        protected ListFilterMode currentMode => modeRadioGroup.Value;

        public ClashPropFilterPresenter(DropdownItemMulti itemPrefab, FiltersPanel.Prefabs commonPrefabs)
            : base(itemPrefab, commonPrefabs)
        {
            scopeRadioGroup = new ClashResultFilterScopeRadioGroup(commonPrefabs.radio.group, commonPrefabs.radio.groupItem);
            scopeRadioGroup.OnOptionClicked += ScopeRadioGroup_OnOptionClicked;
            AddRadioGroup(scopeRadioGroup);
            
            // Offers only Any and NoneOf, matching the modes the property core filters handle.
            modeRadioGroup = new ListFilterModeRadioGroup(ListFilterModeSet.ANY_NONE, commonPrefabs.radio.group, commonPrefabs.radio.groupItem);
            modeRadioGroup.OnOptionClicked += ModeRadioGroup_OnOptionClicked;
            AddRadioGroup(modeRadioGroup);
        }

        public override void RefreshItems(IEnumerable<DATA> items, IEnumerable<DATA> selectedItems)
        {
            // The base refresh must run first so the caption sees the new selection.
            base.RefreshItems(items, selectedItems);
            RefreshTitleCaption();
        }
        
        public override void RefreshSelection(IEnumerable<DATA> selectedItems, bool reGroup) 
        {
            base.RefreshSelection(selectedItems, reGroup);
            RefreshTitleCaption();
        }
        
        public void RefreshScope(ClashResultFilterScope scope)
        {
            // Scope does not affect the caption, so no caption refresh is needed here.
            scopeRadioGroup.RefreshCurrentOption(scope);
        }

        public void RefreshMode(ListFilterMode mode)
        {
            // The radio is updated first because the caption reads currentMode.
            modeRadioGroup.RefreshCurrentOption(mode);
            RefreshTitleCaption();
        }
        
        private void ScopeRadioGroup_OnOptionClicked(ClashResultFilterScope scope)
        {
            OnScopeClicked?.Invoke(scope);
        }
        
        private void ModeRadioGroup_OnOptionClicked(ListFilterMode mode)
        {
            OnModeClicked?.Invoke(mode);
        }
    }
}
