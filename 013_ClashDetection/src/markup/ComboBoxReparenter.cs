// New in the build: written from its caller (CalloutInspector, whose scrolled panel holds combo boxes whose
// lists are drawn outside the panel, and tells them when the panel was resized).
using iGUI;
using UnityEngine;

namespace markup
{
    /// <summary>
    /// Keeps an unfolding part (a combo box's list) that lives outside a scrolled panel right below the
    /// element it belongs to; the panel calls HandleParentResized when its size changed.
    /// </summary>
    public class ComboBoxReparenter : MonoBehaviour
    {
        [SerializeField] iGUIElement anchor;
        [SerializeField] iGUIElement unfolding;

        public void HandleParentResized()
        {
            Rect anchorRect = anchor.getAbsoluteRectNonScaled();
            Rect holderRect = unfolding.container != null ? unfolding.container.getAbsoluteRectNonScaled() : new Rect();
            unfolding.setPosition(new Vector2(anchorRect.x - holderRect.x, anchorRect.yMax - holderRect.y));
        }
    }
}
