/*
 * Lets the user choose one of two automation action types, creating an issue or creating none, and
 * shows the current choice in a label. In Awake, the two hover buttons are put into a
 * SmartHoverActionList, and their callbacks raise OnUserSelectedItem. The owner then pushes the
 * chosen value back through RefreshValueView, so the label changes only when told to. Opening the
 * dropdown repositions it and raises OnInteracted, and closing it resets the list's selection.
 * While open, it reports itself active and passes input and log output to the action list.
 */
using System;
using aux;
using ui6;
using UnityEngine;
using UnityEngine.UI;
using input2;

namespace ClashDetection.IssueAutomation.Advanced {
    public class ActionTypePickerDropdown : DropdownWithCanvas, IInteractableConsumer, IToggleConsumer {
        [Header("ActionTypePicker Dropdown")] 
        [SerializeField] RectTransform buttonAreaRT = default;
        [SerializeField] RectTransform dropdownRT = default;
        [SerializeField] RectTransform constraintRT = default;

        [SerializeField] SmartHoverTextButton createIssueBtn = default;
        [SerializeField] SmartHoverTextButton dontCreateIssueBtn = default;

        [SerializeField] ZText valueLabel = default;

        public event Action<AdvancedAutomationActionType> OnUserSelectedItem;
        SmartHoverActionList actionList;

        /// <summary>
        /// base.Awake runs first, then InitButtons creates actionList, which Expanded, Consume and
        /// Fill all use afterwards.
        /// </summary>
        protected override void Awake() {
            base.Awake();
            InitButtons();
        }

        private void InitButtons() {
            actionList = new SmartHoverActionList();

            // The "don't create issue" button maps to AdvancedAutomationActionType.Empty, so "no
            // issue" and "empty action" are the same value for callers.
            actionList.Add(createIssueBtn, () => OnUserSelectedItem?.Invoke(AdvancedAutomationActionType.CreateIssue));
            actionList.Add(dontCreateIssueBtn, () => OnUserSelectedItem?.Invoke(AdvancedAutomationActionType.Empty));
        }

        /// <summary>
        /// Only Empty and CreateIssue have texts; any other value leaves valueText null, and the
        /// label is set to null as is.
        /// </summary>
        public void RefreshValueView(AdvancedAutomationActionType value) {
            string valueText = null;

            switch(value) {
                case AdvancedAutomationActionType.Empty:
                    valueText = UserText.IssueAutomation_DontCreateIssue;
                    break;
                case AdvancedAutomationActionType.CreateIssue:
                    valueText = UserText.IssueAutomation_CreateIssue;
                    break;
            }

            valueLabel.text = valueText;
        }

        public override bool Expanded {
            get => base.Expanded;
            set {
                base.Expanded = value;
                if(value) {
                    // Positioning is recomputed on every open, preferring a place below the button
                    // area and kept within constraintRT, so it follows the button's current layout
                    // position.
                    RefreshDropdownPosition();
                    OnInteracted?.Invoke();
                } else {
                    // Closing clears the list's selection, so a reopened dropdown starts with no
                    // item preselected.
                    actionList.ResetSelection();
                }
            }
        }

        void RefreshDropdownPosition() {
            DropdownOpener.UpdatePositionByRectButtonPreferBottom(dropdownRT, buttonAreaRT, constraintRT);
        }

        #region IInteractableConsumer implementation

        public event Action OnInteracted;

        #endregion IInteractableConsumer implementation

        #region IToggleConsumer implementation

        /// <summary>
        /// Active only while expanded, so the closed dropdown does not ask for input.
        /// </summary>
        public bool IsActive => Expanded;

        public void Consume(IReusableData inputData) {
            // The null check covers calls that arrive before Awake has created actionList.
            actionList?.Consume(inputData);
        }

        public void Fill(Input2Log log) {
            log.Add("ActionTypePicker Dropdown");
            actionList?.Fill(log);
        }

        #endregion IToggleConsumer implementation
    }
}
