/*
 * Unity view for one additional column header, holding the caption, sort click area, right border
 * and tooltip. It also answers hit tests for hover, resize and drop placement. Width and name
 * changes only set a flag, and the caption's minimum width is recalculated on the next Update, so
 * several changes in one frame cost one measurement. Position is read and written as the anchored
 * position.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ClashDetection.ResultsPanel
{
    public class Header : MonoBehaviour
    {
        private const float SortButtonWidth = 24;
        
        [SerializeField] private RectTransform RectTransform;        
        [SerializeField] private Text NameCaption;
        [SerializeField] private LayoutElement NameCaptionLayoutElement;
        [SerializeField] private Button SortClickArea;
        [SerializeField] private RectTransform RightBorderRT;        
        [SerializeField] private StaticTooltip staticTooltip;

        /// <summary>
        /// Set by SetWidth and SetName and cleared in Update once the caption size has been
        /// recalculated.
        /// </summary>
        private bool needRefreshCaption;

        public event Action OnSortAreaClicked;

        public float PositionX => RectTransform.anchoredPosition.x;

        private void Awake()
        {
            SortClickArea.onClick.AddListener(() => OnSortAreaClicked?.Invoke());            
        }
        
        private void Update()
        {
            if (needRefreshCaption)
            {
                needRefreshCaption = false;
                RefreshCaptionSize();
            }
        }

        public void SetPosition(Vector2 pos)
        {
            RectTransform.anchoredPosition = pos;
        }

        public void SetWidth(float value)
        {
            RectTransform.sizeDelta = new Vector2(value, RectTransform.sizeDelta.y);
            needRefreshCaption = true;
        }

        public void SetName(string value)
        {
            NameCaption.text = value;
            needRefreshCaption = true;
        }

        public void SetTooltip(string caption)
        {
            // A null or empty caption disables the tooltip component, but the text is still passed
            // on.
            staticTooltip.enabled = !string.IsNullOrEmpty(caption);
            staticTooltip.SetText(caption);
        }

        private void RefreshCaptionSize()
        {
            var sortButtonWidth = 32f;
            var myWidth = GetCaptionWidth();
            var parentWidth = RectTransform.rect.width;
            // The caption keeps its measured width when that width plus a 32-unit sort button fits
            // inside the header; otherwise it is capped to the space that remains. Example: a
            // header 100 wide with an 80-wide caption gives 80 + 32 ≥ 100, so minWidth becomes 68.
            if (myWidth + sortButtonWidth < parentWidth)
            {                
                NameCaptionLayoutElement.minWidth = myWidth;                
            }
            else
            {
                NameCaptionLayoutElement.minWidth = parentWidth - sortButtonWidth;
            }
        }

        private float GetCaptionWidth()
        {
            return HelperV5.CalculateCaptionWidth(NameCaption, NameCaption.text);
        }

        public eHeaderGestureConsumer GetHoverHandler(Vector2 mousePos)
        {
            // The mouse position is converted from UI to screen space first. The border is tested
            // before the body, so a point inside both reports HeaderBorder.
            mousePos = aux.UnityHelpers.AdoptUIToScreen(mousePos);
            
            if (RectTransformUtility.RectangleContainsScreenPoint(RightBorderRT, mousePos))
            {
                return eHeaderGestureConsumer.HeaderBorder;
            }

            if (RectTransformUtility.RectangleContainsScreenPoint(RectTransform, mousePos))
            {
                return eHeaderGestureConsumer.HeaderBody;
            }

            return eHeaderGestureConsumer.None;
        }

        public eHeaderDropSide GetDropSide(Vector2 pos)
        {
            // Unlike GetHoverHandler, pos is used as given, without conversion. Inside the rect, a
            // point right of position.x plus half the rect width drops Right, and any other point
            // drops Left.
            if (RectTransformUtility.RectangleContainsScreenPoint(RectTransform, pos))
            {
                if (RectTransform.position.x + RectTransform.rect.width / 2 < pos.x)
                {
                    return eHeaderDropSide.Right;
                }

                return eHeaderDropSide.Left;
            }

            return eHeaderDropSide.None;
        }
    }
}
