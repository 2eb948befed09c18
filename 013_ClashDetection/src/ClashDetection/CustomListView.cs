/*
 * Unity view for one selectable list. It switches between a normal holder, which has a select-all
 * button and a list builder, and an empty holder with a message, and it reports its preferred
 * height for a count of equally tall items. Presenters push state in through Refresh and hear
 * select-all clicks through OnToggleSelectAllClick.
 */
using System;
using aux;
using UnityEngine;
using UnityEngine.UI;
using ui6;

namespace ClashDetection
{
    public class CustomListView : MonoBehaviour
    {
        public struct RefreshData
        {
            public bool anyItemsVisible;
            public bool anyItemsFilteredOut;

            public bool allowToggleSelectAll;
            public SelectionState selectionState;
        }

        /// <summary>
        /// The numeric values go straight to the button's SetState, so they must line up with the
        /// button's state order.
        /// </summary>
        public enum SelectionState
        {
            Off = 0,
            Multiple = 1,
            On = 2,
        }

        public event Action OnToggleSelectAllClick;

        public IListBuilder ListBuilder => this.listBuilder;

        [Header("Normal view")]
        [SerializeField] private GameObject normalViewHolder;
        [SerializeField] private VerticalLayoutGroup selectAllHolder;
        [SerializeField] private LayoutElement selectAllBtnLayout;
        [SerializeField] private MultiStateButton6 selectAllBtn;
        [SerializeField] private ZText selectAllLabel;
        [SerializeField] private CustomHeightListBuilder5 listBuilder;

        [Header("Empty view")]
        [SerializeField] private GameObject emptyViewHolder;
        [SerializeField] private LayoutElement emptyViewLayout;
        [SerializeField] private ZText noItemsLabel;


        private void Awake()
        {
            this.selectAllBtn.OnClick.AddListener(this.SelectAllBtn_OnClick);
            // The button height is fixed to HelperV5.UIElementHeight, the same constant
            // GetPreferredHeight uses for the select-all row.
            this.selectAllBtnLayout.minHeight = this.selectAllBtnLayout.preferredHeight = HelperV5.UIElementHeight;
        }

        public void Refresh(RefreshData refreshData)
        {
            this.RefreshState(refreshData.anyItemsVisible, refreshData.anyItemsFilteredOut);
            this.RefreshToggleSelectAllState(refreshData.allowToggleSelectAll, refreshData.selectionState);
        }

        public float GetPreferredHeight(int visibleItemCount, float itemHeight)
        {
            if (visibleItemCount == 0)
            {
                return this.emptyViewLayout.preferredHeight;
            }
            else
            {
                // The select-all row counts only while its holder is active: UIElementHeight plus
                // the holder's vertical padding, its spacing and one extra unit. With zero items,
                // only the empty view's preferred height is returned.
                float selectAllHolderHeight = this.selectAllHolder.gameObject.activeSelf ? HelperV5.UIElementHeight + this.selectAllHolder.padding.vertical + this.selectAllHolder.spacing + 1 : 0;
                return this.listBuilder.GetHeightForXElementsSameHeight(visibleItemCount, itemHeight) + selectAllHolderHeight;
            }
        }

        private void RefreshState(bool anyItemsVisible, bool anyItemsFilteredOut)
        {
            normalViewHolder.SetActive(anyItemsVisible);
            emptyViewHolder.SetActive(!anyItemsVisible);
            if (!anyItemsVisible)
            {
                // If items exist but none are visible, the label reads as no matches; otherwise it
                // says there are no items.
                noItemsLabel.text = anyItemsFilteredOut ? UserText.NoMatchesFound : UserText.NoItems;
            }
        }

        private void RefreshToggleSelectAllState(bool isAvailable, SelectionState state)
        {
            this.selectAllHolder.gameObject.SetActive(isAvailable);
            this.selectAllBtn.SetState((int)state);

            // Multiple and On both show the deselect label, matching the presenter, which
            // deselects whenever any visible item is toggled.
            if (state == SelectionState.Off)
            {
                selectAllLabel.text = UserText.SelectAll;
            }
            else
            {
                selectAllLabel.text = UserText.DeselectAll;
            }
        }

        public void Release()
        {
            this.listBuilder.Release();
        }

        private void SelectAllBtn_OnClick()
        {
            OnToggleSelectAllClick?.Invoke();
        }
    }
}
