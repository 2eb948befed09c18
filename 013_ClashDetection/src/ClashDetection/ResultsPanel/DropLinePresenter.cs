/*
 * Moves a top and a bottom line together along x, keeping each line's own y, and shows or hides
 * both at once.
 */
using UnityEngine;

namespace ClashDetection.ResultsPanel
{
    public class DropLinePresenter
    {
        RectTransform topLine;
        RectTransform botLine;
        bool isActive;

        public DropLinePresenter(RectTransform topLine, RectTransform botLine)
        {
            this.topLine = topLine;
            this.botLine = botLine;
        }

        public void SetPosition(float x)
        {
            topLine.anchoredPosition = new Vector2(x, topLine.anchoredPosition.y);
            botLine.anchoredPosition = new Vector2(x, botLine.anchoredPosition.y);
        }
        public void SetIsActive(bool value)
        {
            // The cached flag, which starts false, skips SetActive calls when it already matches
            // the requested state.
            if (isActive != value)
            {
                isActive = value;
                botLine.gameObject.SetActive(value);
                topLine.gameObject.SetActive(value);
            }
        }
    }
}
