/*
 * Shows the selected ElementRadioGroupItem's texture and title on the expand button when that
 * button is an Element, clearing both otherwise.
 */
using vim;
using iGUI;

namespace ui.common {
    public class ElementComboBox : CompactComboBox {
        protected override void RefreshExpandButton() {
            base.RefreshExpandButton();
            var elem = expandButton as Element;
            if (elem == null)
                return;

            var view = Items.SelectedItemView as ElementRadioGroupItem;
            elem.Style.normal.background = view != null ? view.Texture : null;
            elem.Title = view != null ? view.Title : string.Empty;
        }
    }
}
