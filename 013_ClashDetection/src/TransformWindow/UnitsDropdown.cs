/*
 * Dropdown listing every value of the Units enum with localized captions. Awake spawns one button
 * per enum name and sizes the list. Picking a button closes the dropdown and calls
 * SetSelectedUnits, which updates the caption and selectedValue. No event is raised on selection,
 * so callers read selectedValue. Input reaches the buttons through Consume only while the dropdown
 * is expanded.
 */
using aux;
using input2;
using System;
using ui6;
using UnityEngine;
using vim;

namespace TransformWindow
{
    public class UnitsDropdown : DropdownWithCanvas
    {
        private float verticalOffset = 12f;
        [Header("Units Dropdown")]
        [SerializeField] private RectTransform dropdownRT;
        [SerializeField] private RectTransform content;
        [SerializeField] private UnityEngine.UI.Text selectedUnit;
        [SerializeField] private float maxHeight;
        [SerializeField] private SmartHoverTextButton buttonPrefab;
        private int countButtons = 0;
        private SmartHoverActionList actionList;

        public bool IsActive { get { return Expanded; } }

        protected override void Awake()
        {
            base.Awake();
            actionList = new SmartHoverActionList();
            BuildButtonList();
            RefreshSize();
        }

        /// <summary>
        /// Holds default(Units) until SetSelectedUnits is first called.
        /// </summary>
        public Units selectedValue { get; private set; }

        public override bool Expanded
        {
            get { return base.Expanded; }
            set
            {
                base.Expanded = value;
                if (value) RefreshSize();
            }
        }

        private void RefreshSize()
        {
            // Content height is 12 plus one UIElementHeight per button, and the visible dropdown
            // is capped at maxHeight so a longer list scrolls. Example: with 300 of content and
            // maxHeight 200, the dropdown is 200 tall.
            float totalHeight = verticalOffset + countButtons * HelperV5.UIElementHeight;
            content.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, totalHeight);
            if (totalHeight > maxHeight) totalHeight = maxHeight;
            dropdownRT.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, totalHeight);
        }

        public void SetSelectedUnits(Units units)
        {
            string text = GetUnitsLocalizedString(units);
            selectedUnit.text = text;
            selectedValue = units;
        }

        private void BuildButtonList()
        {
            string[] names = Enum.GetNames(typeof(Units));
            // The pool is sized to the number of names before spawning. Each button's unit is the
            // loop index cast to Units, not the parsed name, so the list covers the values 0 to
            // count - 1.
            buttonPrefab.CreatePool(names.Length);
            for (int i = 0; i < names.Length; i++)
            {
                var unit = (Units)i;

                var newButtonObj = buttonPrefab.Spawn(content);
                newButtonObj.SetCaption(GetUnitsLocalizedString(unit));
                // unit is declared inside the loop, so each lambda captures its own value, and
                // countButtons feeds RefreshSize.
                actionList.Add(newButtonObj, () => { OnDropdownButtonClicked(unit); });
                countButtons++;
            }

        }

        private void OnDropdownButtonClicked(Units unit)
        {
            Expanded = false;
            SetSelectedUnits(unit);
        }

        private string GetUnitsLocalizedString(Units units)
        {
            // Any value without a case gets an empty caption.
            switch (units)
            {
                case Units.CENTIMETERS:
                    return UserText.Transform_Units_Centimeters;
                case Units.FEET:
                    return UserText.Transform_Units_Feet;
                case Units.INCHES:
                    return UserText.Transform_Units_Inches;
                case Units.KILOMETERS:
                    return UserText.Transform_Units_Kilometers;
                case Units.METERS:
                    return UserText.Transform_Units_Meters;
                case Units.MICROINCHES:
                    return UserText.Transform_Units_Microinches;
                case Units.MICROMETERS:
                    return UserText.Transform_Units_Micrometers;
                case Units.MILES:
                    return UserText.Transform_Units_Miles;
                case Units.MILLIMETERS:
                    return UserText.Transform_Units_Millimeters;
                case Units.MILS:
                    return UserText.Transform_Units_Mils;
                case Units.YARDS:
                    return UserText.Transform_Units_Yards;
                default:
                    return string.Empty;
            }
        }

        public void Consume(input2.IReusableData inputData)
        {
            if (IsActive)
            {
                actionList.Consume(inputData);
            }
        }

        public void Fill(input2.Input2Log log)
        {
        }
    }
}
