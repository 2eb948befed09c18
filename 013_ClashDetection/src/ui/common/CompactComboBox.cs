/*
 * Combo box that reorders layers while expanded: decreseLayerElements go to layer 0 and
 * increaseLayerElements to layer 9, and collapsing restores the layers saved in Awake. Subclasses
 * override RefreshExpandButton, which runs on each Refresh and each selection change, to show the
 * selection on the button.
 */
using UnityEngine;

namespace ui.common {
    public class CompactComboBox : ComboBox {
        [SerializeField]
        iGUI.iGUIElement[] decreseLayerElements;
        [System.NonSerialized]
        int[] decreseLayerElementsLayers;
        [SerializeField]
        iGUI.iGUIElement[] increaseLayerElements;
        [System.NonSerialized]
        int[] increaseLayerElementsLayers;

        protected override void Awake() {
            base.Awake();
            Items.OnSelectedItemWasChanged += (item) => {
                RefreshExpandButton();
            };
            // Layers are captured once here; later changes to them are overwritten on collapse.
            decreseLayerElementsLayers = new int[decreseLayerElements.Length];
            for (var i = 0; i < decreseLayerElements.Length; i++)
                decreseLayerElementsLayers[i] = decreseLayerElements[i].layer;
            increaseLayerElementsLayers = new int[increaseLayerElements.Length];
            for (var i = 0; i < increaseLayerElements.Length; i++)
                increaseLayerElementsLayers[i] = increaseLayerElements[i].layer;
        }
        protected override void Start() {
            base.Start();
            // Requests a first refresh so the layers and button match the initial state.
            FireRefreshRequest();
        }

        protected virtual void RefreshExpandButton() {
        }

        protected override void Refresh() {
            base.Refresh();
            for (var i = 0; i < decreseLayerElements.Length; i++) {
                var layer = Expanded ? 0 : decreseLayerElementsLayers[i];
                decreseLayerElements[i].setLayer(layer);
            }
            for (var i = 0; i < increaseLayerElements.Length; i++) {
                var layer = Expanded ? 9 : increaseLayerElementsLayers[i];
                increaseLayerElements[i].setLayer(layer);
            }
            RefreshExpandButton();
        }
    }
}
