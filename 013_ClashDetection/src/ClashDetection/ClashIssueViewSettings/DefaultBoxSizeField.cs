/*
 * Edits the default box size and the checkbox for taking the height from neighboring levels.
 * Callers read and write the size in feet, but it is shown in feet or meters. Values are clamped
 * to 1–100 feet when written, and an out-of-range entry is rewritten clamped when editing ends.
 * The checkbox state is owned by the caller, which hears clicks through OnCheckboxClicked and
 * pushes the state back.
 */
using System;
using ui6;
using UnityEngine;
using UnityEngine.UI;

namespace ClashDetection.ClashIssueViewSettings
{
    public class DefaultBoxSizeField : MonoBehaviour
    {
        private const int minFeets = 1;
        private const int maxFeets = 100;

        [SerializeField] private InputField inputField;
        [SerializeField] private Text unitsCaption;
        [SerializeField] private ToggleButton6 checkbox;

        /// <summary>
        /// Both reading and writing convert through this flag, so it must be set before SetValue
        /// for the shown value to be right.
        /// </summary>
        private bool isCurrentUnitsFeets = true;

        /// <summary> Checkbox "Define height by neighboring levels" clicked. </summary>
        public event Action OnCheckboxClicked;

        private void Awake()
        {
            checkbox.OnClick.AddListener(() =>
            {
                OnCheckboxClicked?.Invoke();
            });

            inputField.onEndEdit.AddListener(InputFieldEndEditHandler);
        }

        public void SetIsEditMode(bool value)
        {
            inputField.interactable = value;
            checkbox.SetInteractable(value);
        }

        public void Refresh(float feets, bool isUnitsFeets, bool defineHeightByNeighbors)
        {
            SetValue(feets);
            SetUnits(isUnitsFeets);
            SetIsHeightDefinedByNeigboringLevels(defineHeightByNeighbors);
        }

        public void SetIsHeightDefinedByNeigboringLevels(bool value)
        {
            checkbox.SetState(value);
        }

        /// <summary>
        /// Clamps first, then converts. For example, 150 ft becomes 100 and shows as about 30.48 m,
        /// and 0.5 ft becomes 1.
        /// </summary>
        public void SetValue(float feets)
        {
            feets = Mathf.Clamp(feets, minFeets, maxFeets);
            if (isCurrentUnitsFeets)
            {
                inputField.text = feets.ToString();
            }
            else
            {
                float meters = feets / 3.28084f;
                inputField.text = meters.ToString();
            }
        }

        /// <summary>
        /// The result is not clamped. Empty text gives 0, and in meter mode an entry of 2 gives
        /// about 6.56 ft.
        /// </summary>
        public float GetFeets()
        {
            float value = GetValueAsFloat();
            if (isCurrentUnitsFeets)
            {
                return value;
            }
            else
            {
                return value * 3.28084f;
            }
        }

        private float GetValueAsFloat()
        {
            if (string.IsNullOrWhiteSpace(inputField.text))
            {
                return 0;
            }
            return inputField.text.ParseFloat();
        }

        public void SetUnits(bool feets)
        {
            isCurrentUnitsFeets = feets;

            if (feets)
            {
                unitsCaption.text = "ft";
            }
            else
            {
                unitsCaption.text = "m";
            }
        }

        /// <summary>
        /// Rewrites the text only when the value is out of range, so valid input keeps its typed
        /// form. An empty field reads as 0 and is reset to 1 ft.
        /// </summary>
        private void InputFieldEndEditHandler(string value)
        {
            float feets = GetFeets();
            if (feets < minFeets || feets > maxFeets)
            {
                SetValue(feets);
            }
        }
    }
}
