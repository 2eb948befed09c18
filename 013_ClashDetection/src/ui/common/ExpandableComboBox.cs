/*
 * Combo box whose expand button is a ToggleButton with state 1 while expanded and 0 while
 * collapsed, titled after the selected item. With disableUi5ClicksOnExpand the expanded state is
 * mirrored into an EventedProperty registered with IGUIMsg_VisibilityObserver, and a
 * RevisionControl background project update collapses the list.
 */
using UnityEngine;
using vim;
using System;

namespace ui.common {
    public class ExpandableComboBox : ComboBox {
        [SerializeField]
        private bool updateExpandButton = true;
        [SerializeField]
        private bool disableUi5ClicksOnExpand;

        Func<string> noneSelectedStringProvider;

        public ToggleButton ToggleButon {
            get {
                return expandButton as ToggleButton;
            }
        }

        protected override void Start() {
            base.Start();
            this.OnExpandedChanged += (expanded) => {
                ToggleButon.CurrentState = expanded ? 1 : 0;
            };
            if (disableUi5ClicksOnExpand) {
                var expandedProp = new EventedProperty<bool>(false);
                IGUIMsg_VisibilityObserver.RegisterS(expandedProp);
                this.OnExpandedChanged += (expanded) => {
                    expandedProp.Value = expanded;
                };
                 RevisionControl.Instance.OnProjectBackgroundUpdateStarted += () => {
                    this.Expanded = false;
                };
            }
            FireRefreshRequest();
        }

        public void SetNoneSelectedStringProvider(Func<string> provider) {
            this.noneSelectedStringProvider = provider;
            FireRefreshRequest();
        }

        void UpdateExpandButton() {
            if (updateExpandButton) {
                // Falls back from the selected title to the provider's text, then to empty; e.g.
                // no selection with a provider returning "None" shows "None".
                ToggleButon.Title = Items.SelectedItemView?.Title ?? noneSelectedStringProvider?.Invoke() ?? string.Empty;
            }
            ToggleButon.CurrentState = Expanded ? 1 : 0;
        }

        protected override void Refresh() {
            base.Refresh();
            UpdateExpandButton();
        }
    }
}
