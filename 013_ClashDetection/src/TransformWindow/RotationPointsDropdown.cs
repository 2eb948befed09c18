/*
 * Dropdown for choosing whether a transform rotates about the model origin or about a custom
 * point. Awake builds two buttons, origin first and then custom, and sizes the list. A click
 * closes the dropdown, shows the choice's localized caption and raises OnSelectedCustomPoint, with
 * true for the custom point. Input reaches the buttons through Consume only while the dropdown is
 * expanded.
 */
using aux;
using input2;
using System;
using ui6;
using UnityEngine;
using vim;

namespace TransformWindow
{
    public class RotationPointsDropdown : DropdownWithCanvas
    {
        [Header("Units Dropdown")]
        [SerializeField] private RectTransform dropdownRT;
        [SerializeField] private RectTransform content;
        [SerializeField] private UnityEngine.UI.Text selectedUnit;
        [SerializeField] private float maxHeight;
        [SerializeField] private SmartHoverTextButton buttonPrefab;
        private float verticalOffset = 12f;
        private SmartHoverActionList actionList;
        private string customStr = "Custom point";
        private string originStr = "Model origin";

        public bool IsActive { get { return Expanded; } }

        public event Action<bool> OnSelectedCustomPoint;

        protected override void Awake()
        {
            base.Awake();
            actionList = new SmartHoverActionList();
            BuildButtonList();
            RefreshSize();
        }

        public override bool Expanded
        {
            get { return base.Expanded; }
            set
            {
                // Measuring again on every open keeps the height in step with the item count.
                base.Expanded = value;
                if (value)
                {
                    RefreshSize();
                }
            }
        }

        private void BuildButtonList()
        {
            buttonPrefab.CreatePool(1);
            AddButton(false);
            AddButton(true);
        }

        private void AddButton(bool customPoint)
        {
            SmartHoverTextButton newButtonObj = buttonPrefab.Spawn(content);
            newButtonObj.SetCaption(GetLocalizedString(customPoint));
            // The lambda captures the customPoint parameter, so each button reports its own
            // choice.
            actionList.Add(newButtonObj, () => { OnDropdownButtonClicked(customPoint); });
        }

        public void SetSelectedText(bool customPoint)
        {
            string text = GetLocalizedString(customPoint);
            selectedUnit.text = text;
        }

        private void OnDropdownButtonClicked(bool customPoint)
        {
            Expanded = false;
            SetSelectedText(customPoint);
            OnSelectedCustomPoint?.Invoke(customPoint);
        }

        private string GetLocalizedString(bool customPoint)
        {
            // The two fixed strings are passed to UserText, which returns the caption shown for
            // each choice.
            return UserText.GetLocalizedString(customPoint ? customStr : originStr);
        }

        private void RefreshSize()
        {
            // Content height is 12 plus one UIElementHeight per item, and the visible dropdown is
            // capped at maxHeight so taller content scrolls. Example: with maxHeight 50 and an
            // item height of 30, content is 72 and the dropdown is 50.
            float totalHeight = verticalOffset + actionList.GetItemCount() * HelperV5.UIElementHeight;
            content.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, totalHeight);
            if (totalHeight > maxHeight) totalHeight = maxHeight;
            dropdownRT.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, totalHeight);
        }
        public void Consume(IReusableData inputData)
        {
            if (IsActive)
            {
                actionList.Consume(inputData);
            }
        }

        public void Fill(Input2Log log)
        {
        }
    }
}
