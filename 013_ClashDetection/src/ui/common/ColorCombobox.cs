/*
 * Compact combo box that paints its expand button background with the selected
 * ColorRadioGroupItem's color, or black when none is selected.
 */
using vim;
using iGUI;
using UnityEngine;
using Color = UnityEngine.Color;

namespace ui.common {
    public class ColorComboBox : CompactComboBox {
        [SerializeField]
        Element expandButtonBackground;
        protected override void RefreshExpandButton() {
            base.RefreshExpandButton();
            var view = Items.SelectedItemView as ColorRadioGroupItem;
            expandButtonBackground.backgroundColor = view != null ? view.ColorValue : Color.black;
        }
    }
}
