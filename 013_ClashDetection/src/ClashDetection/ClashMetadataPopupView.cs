/*
 * Holds the widget references that ClashMetadataPopup drives: the collect-all checkbox, six
 * metadata toggles with warning and edit buttons, and the wizard's Next, Back and Skip All
 * buttons.
 */
using ClashDetection.GroupingPopupComponents;
using RTLTMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ClashDetection
{
    public class ClashMetadataPopupView : PopupBaseView
    {
        public EditableToggleWithWarning CheckboxCollectAllMetadata;
        public EditableToggleWithWarning FieldLevel;
        public EditableToggleWithWarning FieldRoom;
        public EditableToggleWithWarning FieldSpace;
        public EditableToggleWithWarning FieldEvvirelZone;
        public EditableToggleWithWarning FieldArea;
        public EditableToggleWithWarning FieldGrids;
		public Button ButtonNext;
        public Button ButtonBack;
        public Button ButtonSkipAll;
    }
}
