/*
 * A single text cell in a row: it sets the cell's text, alignment, horizontal position and width
 * on its own RectTransform, and tints it through a color multistate chosen from the hover and
 * selected flags.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ui.screens.SceneAndScheduler
{
    public class SceneAddElement : MonoBehaviour
    {
        [SerializeField] Text Text;
        [SerializeField] ui5.ColorMultistate5 colorMultistate;

        /// <summary>
        /// Cached in Awake, so SetPosition, SetWidth and width only work after Awake has run.
        /// </summary>
        RectTransform rectTransform;

        bool isHover;
        bool isSelected;

        public float width => rectTransform.rect.width;


        void Awake()
        {
            rectTransform = transform as RectTransform;
        }
        public void SetTextAlign(bool leftSide)
        {
            Text.alignment = leftSide ? TextAnchor.MiddleLeft : TextAnchor.MiddleRight;
        }
        public void SetPosition(float x)
        {
            rectTransform.anchoredPosition = new Vector2(x, 0);
        }
        public void SetText(string str)
        {
            Text.text = str;
        }

        /// <summary>
        /// The width comes from the caller, while the height is always reset to
        /// HelperV5.UIElementHeight.
        /// </summary>
        public void SetWidth(float w)
        {
            var sd = rectTransform.sizeDelta;
            sd.x = w;
            sd.y = HelperV5.UIElementHeight;
            rectTransform.sizeDelta = sd;
        }
        public void SetIsHover(bool hover)
        {
            isHover = hover;
            RefreshState();
        }
        public void SetIsSelected(bool selected)
        {
            isSelected = selected;
            RefreshState();
        }

        /// <summary>
        /// Hover wins over selection. For example, hovered and selected gives state 2, selected
        /// only gives 1, and neither gives 0.
        /// </summary>
        void RefreshState()
        {
            colorMultistate.State = isHover ? 2 : isSelected ? 1 : 0;
        }
    }
}
