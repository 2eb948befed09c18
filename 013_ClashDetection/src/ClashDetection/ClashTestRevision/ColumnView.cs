/*
 * A text cell in a revision row. Through IHasWidthAndPosition, row views set its caption and place
 * it horizontally. SetWidth and SetPosition change only the x-axis values and keep the current
 * height and vertical offset.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ClashDetection.ClashTestRevision
{
    public class ColumnView : MonoBehaviour, IHasWidthAndPosition
    {
        [SerializeField] private Text caption;
        [SerializeField] private RectTransform rectTransform;

        public void SetCaption(string value)
        {
            caption.text = value;
        }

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
