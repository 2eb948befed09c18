/*
 * MonoBehaviour for one rule card. It shows the title either as a label or as an input field,
 * hosts the condition views and the action view, and turns button and input events into the title
 * and remove events its controllers consume. Title cancellation is detected by checking each frame
 * for a click outside the edit area, not through a UI callback.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

namespace ClashDetection.IssueAutomation.Advanced
{
    public class AdvancedAutomationRuleView : MonoBehaviour, IAdvancedAutomationRuleTitleView
    {
        #region Event `OnEditTitleRequested`
        public event Action OnEditTitleRequested;
        
        private void TitleEdit_OnClick()
        {
            OnEditTitleRequested?.Invoke();
        }
        #endregion

        #region Event `OnEditTitleCompleted`
        public event Action<string> OnEditTitleCompleted;
        
        private void TitleEdit_OnCompleted(string text)
        {
            OnEditTitleCompleted?.Invoke(text);
        }
        #endregion

        #region Event `OnEditTitleCanceled`
        /// <summary>
        /// Raised only by CancelTitleEditWithDelay, after a click outside the title edit area.
        /// </summary>
        public event Action OnEditTitleCanceled;
        #endregion

        #region Event `OnRemoveRuleRequested`
        public event Action OnRemoveRuleRequested;
        
        private void RemoveRuleBtn_OnClick()
        {
            OnRemoveRuleRequested?.Invoke();
        }

        #endregion
        
        [Header("Base")]
        [SerializeField]
        public RectTransform holder;
        [SerializeField] 
        private RectTransform otherwiseLabelHolder;
        [SerializeField]
        public RectTransform dragElement;
        [SerializeField]
        private VerticalLayoutGroup mainContainerLayout;
        
        [Header("Title - regular view")]
        [SerializeField]
        private GameObject titleHolderNormal;
        [SerializeField]
        private ZText titleLabel;
        [SerializeField]
        private Button titleEditBtn;
        [SerializeField]
        private Button removeRuleBtn;
        
        [Header("Title - edit view")]
        [SerializeField]
        private RectTransform titleHolderEdit;
        [SerializeField]
        private InputField titleInputField;
        [SerializeField]
        private Button titleEditOKBtn;
        
        [Header("Conditions")]
        [SerializeField]
        private RectTransform conditionsHolder;
        [SerializeField]
        private AdvancedAutomationConditionView conditionPrefab;
        
        [Header("Action")]
        [SerializeField] 
        public AdvancedAutomationActionView actionView;

        /// <summary>
        /// Listeners are wired once when the object awakes.
        /// </summary>
        private void Awake()
        {
            titleEditBtn.onClick.AddListener(TitleEdit_OnClick);
            titleEditOKBtn.onClick.AddListener(TitleEdit_OnOkClick);
            titleInputField.onEndEdit.AddListener(TitleEdit_OnCompleted);
            removeRuleBtn.onClick.AddListener(RemoveRuleBtn_OnClick);
        }

        /// <summary>
        /// The main layout's horizontal padding is subtracted. For example, 600 with 16 padding on
        /// each side leaves 568 for the action view.
        /// </summary>
        public void SetTotalAvailableWidth(float totalAvailableWidth)
        {
            var realAvailableWidth = totalAvailableWidth - mainContainerLayout.padding.horizontal;
            actionView.SetTotalAvailableWidth(realAvailableWidth);
        }
        
        /// <summary>
        /// The otherwise label shows on every rule except the one at position 0.
        /// </summary>
        public void RefreshIndexBasedViews(int index)
        {
            otherwiseLabelHolder.gameObject.SetActive(index > 0);
        }
        
        /// <summary>
        /// Edit visibility is read before it changes, so focus is requested only on the switch into
        /// editing, not on every refresh. SetTextWithoutNotify keeps the field's value-change
        /// listeners silent while the text is synced.
        /// </summary>
        public void RefreshTitleView(string title, bool isViewOnly, bool isEditingNow)
        {
            var wasTitleEditingVisible = titleHolderEdit.gameObject.activeSelf;
            
            titleHolderNormal.SetActive(!isEditingNow);
            titleLabel.text = title;

            titleEditBtn.gameObject.SetActive(!isViewOnly);
            removeRuleBtn.gameObject.SetActive(!isViewOnly);
            
            titleHolderEdit.gameObject.SetActive(isEditingNow);
            titleInputField.SetTextWithoutNotify(title);
            titleInputField.interactable = !isViewOnly;

            UIHelper.SetPassive(titleEditOKBtn, isViewOnly);
            
            dragElement.gameObject.SetActive(!isViewOnly);

            if (isEditingNow && !wasTitleEditingVisible)
                TryFocusTitleEditInput();
        }
        
        /// <summary>
        /// Does not report the text itself. It deactivates the field and leaves completion to the
        /// field's end-edit handling registered in Awake.
        /// </summary>
        private void TitleEdit_OnOkClick()
        {
            titleInputField.DeactivateInputField();
        }

        /// <summary>
        /// The sibling index places the new view at the given position among the holder's children.
        /// </summary>
        public AdvancedAutomationConditionView SpawnConditionView(int index)
        {
            var conditionView = conditionPrefab.Spawn(conditionsHolder);
            conditionView.RectTransform.SetSiblingIndex(index);
            return conditionView;
        }
        
        private void TryFocusTitleEditInput()
        {
            if (titleHolderEdit.gameObject.activeSelf && !titleInputField.isFocused)
                titleInputField.ActivateInputField();
        }

        #region Title edit cancel event handling
        
        /// <summary>
        /// Checked every frame while the object is active, and each qualifying click starts its own
        /// delayed cancel.
        /// </summary>
        private void LateUpdate()
        {
            if (IsTitleExternalClick)
                StartCoroutine(CancelTitleEditWithDelay());
        }
        
        private bool IsTitleExternalClick
        {
            get
            {
                // if the text edit UI is not on screen, there is nothing for us to cancel
                if (!titleHolderEdit.gameObject.activeSelf)
                    return false;
                
                // we need to know that the user is clicking the mouse
                var isClickingMouse = (Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1)) && !Input.GetMouseButtonDown(2);
                if (!isClickingMouse)
                    return false;
                
                // if we clicked within the title editing fields area, that should not be a cancel
                var rectContainsMouse = RectTransformUtility.RectangleContainsScreenPoint(titleHolderEdit, Input.mousePosition);
                if (rectContainsMouse)
                    return false;
                
                return true;
            }
        }

        /// <summary>
        /// Using a delay just in case, because actually processing the next mouse click otherwise captures the mouse and the standard
        /// EventSystem callbacks don't get called.
        /// </summary>
        private IEnumerator CancelTitleEditWithDelay()
        {
            yield return new WaitForSeconds(0.1f);
            OnEditTitleCanceled?.Invoke();
        }

        #endregion Title edit cancel event handling
    }
}
