/*
 * Presenter for one RFI row in a ui6 list. It holds the RFI data and selected/passive properties.
 * It computes the row height up front from the prefab view, redraws the bound view when a property
 * changes, and forwards view clicks as its own OnClicked event.
 */
using System;
using UnityEngine;
using amazon.lib;


namespace rfi.elevating {

    public sealed class RFIPresenter : ui6.Presenter<RFIView>, ui6.IDrawableCustomHeight, ui6.IFilterable {
        public float height { get; private set; }

        public event Action OnClicked;

        private void FireOnClicked() {
            OnClicked?.Invoke();
        }

        public MarkerWebAPI.Rfi RawData { get; private set; }
        private float descriptionHight;
        private RFIView prefab;

        public EventedProperty<bool> IsSelected = new(false);
        public EventedProperty<bool> IsPassive = new(false);

        public RFIPresenter(MarkerWebAPI.Rfi data, RFIView prefab) : base(prefab) {
            RawData = data;
            this.prefab = prefab;

            // Either property change redraws immediately. RefreshView ignores the change while no
            // view is bound.
            IsSelected.OnChanged += (value) => {
                RefreshView();
            };

            IsPassive.OnChanged += (value) => {
                RefreshView();
            };

            // The height is estimated from the prefab, not from a bound view, so the list can size
            // the row before any view exists.
            RefreshHeight();
        }

        protected override void RefreshView() {
            if (View != null && RawData != null) {
                View.Repaint(RawData.id.Value, RawData.number, RawData.subject, descriptionHight, height, IsSelected.Value, IsPassive.Value);
            }
        }

        void RefreshHeight() {
            // Without data, the description height is 0 and only the fixed parts count.
            descriptionHight = RawData != null ? prefab.EstimateDescriptionHeight(RawData.subject) : 0;
            height = prefab.EstimateTotalHeight(descriptionHight);
        }

        protected override void SubscribeForView() {
            View.OnClicked += FireOnClicked;
        }

        protected override void UnsubscribeFromView() {
            View.OnClicked -= FireOnClicked;
        }
    }
}
