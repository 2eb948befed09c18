/*
 * Unity view for one grouping-rule row. It shows the rule name, the edit, remove and warning
 * controls, and drop lines marking where a dragged row will land. Click events are raised from
 * button listeners wired in Awake, and the warning icon raises the same edit event as the edit
 * button. Hit tests take mouse positions in UI space and convert them with AdoptUIToScreen before
 * checking the rect transforms.
 */
using System;
using aux;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace ClashDetection.GroupingPopupComponents
{
    
    public class GroupsGroupingRuleElement : MonoBehaviour
    {
        /// <summary>
        /// Selects which drop line to show; None hides both.
        /// </summary>
        public enum eDropPosition
        {
            Top,
            Bot,
            None
        }

        
        public event Action OnEditClicked;

        
        public event Action OnRemoveClicked;
        
        
        [SerializeField]
        private RectTransform rectTransform;
        
        [SerializeField]
        private RectTransform dragAndDropArea;

        
        [SerializeField]
        private Text nameCaption;
        
        
        [SerializeField]
        private Button buttonEdit;

        
        [SerializeField]
        private Button iconWarning;
        
        [SerializeField]
        private StaticTooltip warningTooltip;

        
        [SerializeField]
        private Button buttonRemove;

        
        [SerializeField]
        private GameObject topDropLine;

        
        [SerializeField]
        private GameObject bottomDropLine;


        
        /// <summary>
        /// The edit button and the warning icon's interactivity need both this and isEditMode, so
        /// both setters re-run RefreshEditButtonView.
        /// </summary>
        private bool isEditable;

        
        private bool isEditMode;


        
        private void Awake()
        {
            buttonEdit.onClick.AddListener(() => { OnEditClicked?.Invoke(); });
            buttonRemove.onClick.AddListener(() => { OnRemoveClicked?.Invoke(); });
            iconWarning.onClick.AddListener(() => { OnEditClicked?.Invoke(); });
        }

        
        public void SetIsEditable(bool value)
        {
            isEditable = value;
            RefreshEditButtonView();
        }

        
        public void SetIsEditMode(bool value)
        {
            isEditMode = value;
            // The drag handle and remove button show only in edit mode; hiding the handle also
            // makes IsDragStartHandled return false.
            dragAndDropArea.gameObject.SetActive(value);
            buttonRemove.gameObject.SetActive(value);
            RefreshEditButtonView();
        }

        
        public void SetPosition(float x, float y)
        {
            // y is a downward offset from the top, so it is negated to get the anchored position.
            rectTransform.anchoredPosition = new Vector2(x, -y);
        }

        
        public void Refresh(string name)
        {
            nameCaption.text = name;
        }

        
        public void SetIsWarningEnabled(bool value, string tooltipCaption)
        {
            iconWarning.gameObject.SetActive(value);
            warningTooltip.SetText(tooltipCaption);
        }

        
        public void RefreshDropLine(eDropPosition pos)
        {
            bottomDropLine.SetActive(pos == eDropPosition.Bot);
            topDropLine.SetActive(pos == eDropPosition.Top);
        }

        
        public bool IsDragStartHandled(Vector2 mouse)
        {
            // A drag starts only on the visible handle, not anywhere in the row.
            return dragAndDropArea.gameObject.activeSelf
                && RectTransformUtility.RectangleContainsScreenPoint(dragAndDropArea, mouse.AdoptUIToScreen());
        }

        
        public bool IsDragHandled(Vector2 mouse)
        {
            // Tests the whole row rect, unlike the drag-start test, which uses only the handle.
            return RectTransformUtility.RectangleContainsScreenPoint(rectTransform, mouse.AdoptUIToScreen());
        }

        
        public bool IsMouseYHigher(Vector2 mouse)
        {
            // The reference Y is the world position minus half the row height (the bottom edge
            // when the pivot is centred); the result is true when the converted mouse Y is above
            // it.
            var groupY = rectTransform.position.y - rectTransform.rect.height / 2f;
            mouse = mouse.AdoptUIToScreen();
            return mouse.y > groupY;
        }

        
        private void RefreshEditButtonView()
        {
            buttonEdit.gameObject.SetActive(isEditable && isEditMode);
           
            // The warning icon stays visible when set, but clicking it reaches edit only under the
            // same condition that shows the edit button.
            iconWarning.interactable = isEditable && isEditMode;
        }
    }
}
