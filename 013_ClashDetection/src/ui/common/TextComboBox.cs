/*
 * Copies the selected item's title onto the expand button when it is an Element, or an empty title
 * when nothing is selected.
 */
using vim;
using iGUI;

namespace ui.common {
    public class TextComboBox : CompactComboBox {
        protected override void RefreshExpandButton() {
            base.RefreshExpandButton();
            var elem = expandButton as Element;
            if (elem == null)
                return;

            var view = Items.SelectedItemView;
            elem.Title = view?.Title ?? string.Empty;
        }
    }
}
