/*
 * Header view whose width and horizontal position are set directly on its RectTransform, with a
 * border area used as the resize hit zone. A hover reports HeaderBorder only when the mouse,
 * converted to screen space, falls inside that border rectangle. Without a border RectTransform
 * the header never reports a hit, so it cannot be resized by dragging.
 */
using UnityEngine;
using UnityEngine.UI;
using ClashDetection.ResultsPanel;
using aux;

namespace ClashDetection
{
    public class ResizableHeader : MonoBehaviour
    {
        [SerializeField]
        RectTransform rectTransform, borderRT;

        public float Width => rectTransform.rect.width;

        public eHeaderGestureConsumer GetHoverHandler(Vector2 mousePos)
        {
            if (borderRT == null)
                return eHeaderGestureConsumer.None;

            var screenMousePos = mousePos.AdoptUIToScreen();
            if (!RectTransformUtility.RectangleContainsScreenPoint(borderRT, screenMousePos))
                return eHeaderGestureConsumer.None;
            
            return eHeaderGestureConsumer.HeaderBorder;
        }

        /// <summary>
        /// Changes only the horizontal size and keeps the current height value.
        /// </summary>
        public void SetWidth(float w)
        {
            rectTransform.sizeDelta = new Vector2(w, rectTransform.sizeDelta.y);
        }

        public void SetPosition(float x)
        {
            rectTransform.anchoredPosition = new Vector2(x, rectTransform.anchoredPosition.y);
        }

    }
}
