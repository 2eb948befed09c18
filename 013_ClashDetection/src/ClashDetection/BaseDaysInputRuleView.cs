/*
 * Base for rules driven by a typed day count. A digits-only field of at most three characters
 * feeds a nullable value, and every edit asks the owner to select this rule. The field can only be
 * edited while the rule's toggle is on, and clicking the rule focuses it.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ClashDetection
{
    public abstract class BaseDaysInputRuleView : BaseRuleView
    {
        [SerializeField]
        private InputField input;

        /// <summary>
        /// Typed input is capped at three digits, at most 999, which fits a ushort.
        /// </summary>
        private const int MAX_INPUT_DIGITS = 3;

        protected override void Awake()
        {
            base.Awake();

            input.characterLimit = MAX_INPUT_DIGITS;
            input.onValidateInput = Input_OnValidate;
            input.onValueChanged.AddListener(Input_OnValueChanged);

            RefreshInputInteractable();
        }

        /// <summary>
        /// Null means the field is empty; the derived views build no rule while it is null.
        /// </summary>
        protected ushort? value;

        protected void Refresh(ushort? value)
        {
            this.value = value;

            // The field is set without raising onValueChanged, so a restore does not request
            // selection.
            string strValue = value.HasValue ? value.Value.ToString() : null;
            input.SetTextWithoutNotify(strValue);
        }

        //UI.
        public override void Toggle(bool state)
        {
            base.Toggle(state);

            RefreshInputInteractable();
        }

        private void RefreshInputInteractable()
        {
            input.interactable = IsToggled;
        }

        protected override void OnClick()
        {
            base.OnClick();

            //Focus on input.
            if (!input.isFocused)
            {
                input.ActivateInputField();
            }
        }

        //Callback.
        private void Input_OnValueChanged(string strValue)
        {
            //Can be empty.
            if(string.IsNullOrEmpty(strValue))
            {
                value = null;
            }
            else if(ushort.TryParse(strValue, out ushort newUShort))
            {
                value = newUShort;
            }

            // Selection is requested on every edit, including clearing the field; if parsing
            // fails, the previous value stays.
            DispatchShouldBecomeSelected();
        }

        private char Input_OnValidate(string text, int charIndex, char addedChar)
        {
            if(char.IsDigit(addedChar))
            {
                return addedChar;
            }

            //Ignore any chars.
            return '\0';
        }

        public override bool HasValidData => value != null;
    }
}
