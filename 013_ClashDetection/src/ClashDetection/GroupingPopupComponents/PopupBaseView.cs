/*
 * Holds the inspector-assigned parts every popup uses: the panel rect resized to the screen
 * height, the canvas toggled for visibility, the OK and Cancel buttons, the button layout and the
 * gesture handler.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ClashDetection.GroupingPopupComponents
{
    public class PopupBaseView : MonoBehaviour
    {
        public RectTransform PopupRectTransform;
        public Canvas Canvas;
        public Button ButtonOk;
        public Button ButtonCancel;
        public RectTransform BottomButtonsLayout;
        public GUIGesturesHandler5 GestureHandler;
    }
}
