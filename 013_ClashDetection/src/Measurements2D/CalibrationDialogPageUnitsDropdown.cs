/*
 * Page-units dropdown: each ePageUnits value gets a presenter that shows its short caption and
 * passes view hover events up to the base dropdown. Models match by plain equality.
 */
using System;
using aux;
using ui.groups_list;
using ui6;

namespace Measurements2D
{
    public class CalibrationDialogPageUnitsDropdown : CalibrationDialogBaseUnitsDropdown<ePageUnits>
    {

        /// <summary>
        /// Represents presenter for unit item inside dropdown.
        /// </summary>
        public class ItemPresenter : SelectableToggleablePresenter<DropdownItemSimple, ePageUnits>, IItemPresenter
        {
            public event Action OnBeginHover;
            public event Action OnEndHover;

            /// <summary>
            /// The empty group id puts every item in one group, and the caption serves as the order
            /// key within it.
            /// </summary>
            public string groupId { get; set; }
            public string orderInGroup => Caption;
            public string Caption { get; }

            public ItemPresenter(ePageUnits model, DropdownItemSimple prefab) : base(model, prefab, prefab.height)
            {
                this.groupId = string.Empty;
                this.Caption = model.GetShortCaption();
            }

            protected override void RefreshView()
            {
                // View can be absent, so the refresh is skipped until one is attached.
                if (View != null)
                    View.Refresh(Caption, IsSelected, IsToggled);
            }

            protected override void SubscribeForView()
            {
                base.SubscribeForView();
                // Hover subscriptions follow the view's lifetime and are removed in
                // UnsubscribeFromView, so a detached view no longer raises events for this
                // presenter.
                View.OnBeginHover += View_OnBeginHover;
                View.OnEndHover += View_OnEndHover;
            }

            protected override void UnsubscribeFromView()
            {
                base.UnsubscribeFromView();
                View.OnBeginHover -= View_OnBeginHover;
                View.OnEndHover -= View_OnEndHover;
            }

            private void View_OnBeginHover() =>
                OnBeginHover?.Invoke();

            private void View_OnEndHover() =>
                OnEndHover?.Invoke();
        }


        protected override IItemPresenter CreateItemPresenter(ePageUnits model, DropdownItemSimple itemPrefab) =>
            new ItemPresenter(model, itemPrefab);


        protected override bool IsSameModel(ePageUnits model, ePageUnits other) =>
            model == other;
    }
}
