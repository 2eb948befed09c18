/*
 * View that holds the category and property picker for the property popup.
 */
namespace ClashDetection {
    public class SelectPropertyPopupView : GroupingPopupComponents.PopupBaseView {

        public CategoryAndPropertyPickers CategoryAndPropPicker;
    }
}
