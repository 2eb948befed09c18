/*
 * A dropdown that picks one custom rule type from a serialized list of type and button pairs, and
 * shows the chosen button's caption on its expand button. Hover and click input go through an
 * action list that maps each button to a selection. A user pick closes the dropdown, stores the
 * value and raises OnValueChanged only if the value changed. Opening the dropdown resizes it to
 * fit all elements and raises OnInteracted, while SetValue called from code changes the label and
 * value without raising anything.
 */
using System;
using System.Collections.Generic;
using input2;
using ui6;
using UnityEngine;
using UnityEngine.UI;

namespace ClashDetection
{
    public class CustomRuleTypeDropdown : DropdownWithCanvas, input2.IInteractableConsumer, input2.IToggleConsumer, input2.IConsumer
    {
        [Serializable]
        public struct Data
        {
            public CustomRuleType ruleType;
            public SmartHoverTextButton button;
        }

        [Header("Custom Rule Type Dropdown")]
        [SerializeField]
        private RectTransform dropdownRT;
        [SerializeField]
        private float contentPaddingVertical;
        [SerializeField]
        private ZText expandBtnLabel;
        [SerializeField]
        private List<Data> elements;
        
        private Dictionary<CustomRuleType, SmartHoverTextButton> type2Button;
        private SmartHoverActionList actionList;

        public bool IsActive => Expanded;
        public CustomRuleType Value { get; private set; } = CustomRuleType.NONE;

        public event Action OnInteracted;
        public event Action OnValueChanged;

        //Lifecycle.
        protected override void Awake()
        {
            base.Awake();

            actionList = new SmartHoverActionList();
            type2Button = aux.ListUtil.ConvertToDict(elements, a => a.ruleType, a => a.button);

            foreach(KeyValuePair<CustomRuleType, SmartHoverTextButton> kvp in type2Button)
            {
                // Each foreach iteration has its own kvp, so every button's lambda selects its own
                // rule type.
                actionList.Add(kvp.Value, () => SetToggledItemByUserAction(kvp.Key));
            }
        }

        //Value.
        /// <summary>
        /// True if value was updated.
        /// </summary>
        public bool SetValue(CustomRuleType ruleType)
        {
            bool isNewAssignment = Value != ruleType;

            // When the value is unchanged nothing is touched, not even the label.
            if(isNewAssignment)
            {
                if(ruleType != CustomRuleType.NONE && type2Button.TryGetValue(ruleType, out SmartHoverTextButton btn))//true if were able to retrieve rule type's content
                {
                    expandBtnLabel.text = btn.Caption;
                }
                else
                {
                    // An unknown type or NONE falls back to NONE with the Select label, and the
                    // change flag is recomputed against NONE. For example, when Value is already
                    // NONE, SetValue with an unlisted type returns false but still resets the
                    // label.
                    ruleType = CustomRuleType.NONE;
                    isNewAssignment = Value != ruleType;

                    expandBtnLabel.text = aux.UserText.GetLocalizedString("Select");
                }

                Value = ruleType;
            }

            return isNewAssignment;
        }

        public void Clear()
        {
            SetValue(CustomRuleType.NONE);
        }

        //UI.
        public override bool Expanded
        {
            get => base.Expanded;

            set
            {
                base.Expanded = value;

                if(value)
                {
                    // The height is the padding plus one row per element; with four elements it is
                    // the padding plus four element heights.
                    float dropdownHeight = contentPaddingVertical + (elements.Count * HelperV5.UIElementHeight);
                    dropdownRT.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, dropdownHeight);

                    //Callback.
                    OnInteracted?.Invoke();
                }
                else
                {
                    actionList.ResetSelection(); //Return the main button back to original colors.
                }
            }
        }
        
        private void SetToggledItemByUserAction(CustomRuleType ruleType)
        {
            // The dropdown closes before the value is set, so it also closes when the same type is
            // picked again.
            Expanded = false;                        //Close dropdown.
            if(SetValue(ruleType))       //Refresh label.
            {
                OnValueChanged?.Invoke(); //Callback.
            }
        }

        public void Consume(input2.IReusableData inputData) => actionList.Consume(inputData);

        public void Fill(Input2Log log)
        {
            log.Add("Custom Rule Type Picker");

            actionList?.Fill(log);
        }
    }
}
